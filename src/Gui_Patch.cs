/*
 * Adds two buttons to the container inventory screen and a merge-prompt dialog for building item
 * groups from a container's contents. The Harmony postfix on InventoryGui.Show builds everything
 * once, the first time a container is open, and sets `initialized`. Button clicks fill the static
 * `containersUniqueItems` and `intersectedGroups`, which the dialog's three actions read back
 * later. Clean destroys the created objects and clears `initialized` so the next Show rebuilds
 * them. It runs on a build failure and at Game.Start. Hiding the inventory also hides the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace SmartContainers
{
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    public static class Gui_Patch
    {
        /// <summary>
        /// Guards one-time construction. It is set only after every enabled button is built, and
        /// reset by Clean. Gui_Hide_Patch also reads it before touching the dialog.
        /// </summary>
        public static bool initialized = false;

        /// <summary>
        /// Created by AddCreateGroupBtn and destroyed by Clean; it stays null when that button is
        /// disabled.
        /// </summary>
        static Transform createGroupButton;
        static Transform storeAllButton;
        /// <summary>
        /// Built only when grouping, the create-group button and the merge prompt are all enabled.
        /// InitMergePromptDlg fills and shows it, and its three actions hide it again.
        /// </summary>
        public static GameObject groupsDialogObj;
        /// <summary>
        /// Pairs of group key and that group's item names, as returned by FindIntersections for the
        /// last clicked container. The dialog actions read it after the click handler has returned.
        /// </summary>
        private static List<Tuple<string, List<string>>> intersectedGroups;
        /// <summary>
        /// Distinct item names of the last clicked container. Fewer than two names stops the click
        /// before any group work starts.
        /// </summary>
        private static List<string> containersUniqueItems;

        /// <summary>
        /// Kept across calls and passed to GuiFactory.FillResList each time the target-group list
        /// is filled.
        /// </summary>
        private static readonly ICollection<UnityEngine.Object> groupSelectorItems = new List<UnityEngine.Object>();

        private static void Postfix(InventoryGui __instance)
        {
            if (!Mod.modEnabled.Value) return;
            if (!Mod.groupingEnabled.Value) return;
            if (__instance == null || Player.m_localPlayer == null) return;
            // Once built, later Show calls do nothing until Clean resets the flag.
            if (initialized) return;

            // Building waits for a Show with a container open, so a plain inventory open leaves
            // the flag unset and a later container open still builds.
            if (!__instance.IsContainerOpen()) return;

            InitButtons(__instance);
        }

        static void InitButtons(InventoryGui __instance)
        {
            if (!Mod.modEnabled.Value) return;

            try
            {
                // The create-group button is also built when only unloading is enabled. Its
                // modifier-key branches then add the container's items to the unload filter or the
                // skip list.
                if (Mod.groupingEnabled.Value || Mod.unloadAllEnabled.Value)
                {
                    // add "Create group button"
                    if (Mod.createGroupBtnEnabled.Value)
                    {
                        AddCreateGroupBtn(__instance);

                        if (Mod.groupingEnabled.Value && Mod.mergePromptEnabled.Value)
                        {
                            // The three callbacks run later, from the dialog. They read the
                            // statics captured by the last create-group click and the target
                            // chosen in the selector. Each callback hides the dialog afterwards.
                            GuiFactory.CreateMrgDialog(
                                out groupsDialogObj,
                                dlgUid: "mrgToGroupDialog",
                                label1: "Extend",
                                label2: "Extend&Merge",
                                label3: "Merge All",
                                onFirst: () =>
                                {
                                    if (containersUniqueItems != null && intersectedGroups != null)
                                        ItemGroupUtils.ExtendGroup(
                                            targetGroupId: Gui_Patch.SelectedTargetGroupId(),
                                            groupIds: intersectedGroups.Select(c => c.Item1).ToList(),
                                            newItems: containersUniqueItems);
                                    groupsDialogObj.gameObject.SetActive(false);
                                },
                                onSecond: () => {
                                    if (containersUniqueItems != null)
                                        ItemGroupUtils.ExtendAndMerge(
                                            targetGroupId: Gui_Patch.SelectedTargetGroupId(),
                                            groupIds: intersectedGroups.Select(c => c.Item1).ToList(),
                                            newItems: containersUniqueItems);
                                    groupsDialogObj.gameObject.SetActive(false);
                                },
                                onThird: () => {
                                    if (containersUniqueItems != null && intersectedGroups != null)
                                        ItemGroupUtils.MergeAllToSingleGroup(
                                            targetGroupId: Gui_Patch.SelectedTargetGroupId(),
                                            groupIds: intersectedGroups.Select(c => c.Item1).ToList(),
                                            newItems: containersUniqueItems);
                                    groupsDialogObj.gameObject.SetActive(false);
                                }
                            );
                        }
                    }
                }

                // The store-all button depends only on the unload setting, independent of the
                // create-group branch above.
                if (Mod.unloadAllEnabled.Value)
                    AddStoreAllBtn(__instance);

                // Reached only if no step above threw, so a partial build is undone by Clean in
                // the catch block.
                initialized = true;
            }
            catch (Exception e)
            {
                Mod.log.LogError("Failed to properly patch GUI with additional buttons: " + e);
                // Destroys whatever was created before the exception and leaves `initialized`
                // false, so the next qualifying Show tries again.
                Clean();
            }
            finally
            {
                Mod.log.LogInfo("Initialized UI extensions.");
            }
        }

        /// <summary>
        /// The click handler captures this InventoryGui instance, so the grids it checks are the
        /// ones present when the button was built.
        /// </summary>
        private static void AddCreateGroupBtn(InventoryGui __instance)
        {
            createGroupButton = GuiFactory.AddContainerGuiButton(btnObjName: "createGroupBtn", text: "☼", size: new Vector2(45, 30),
                pos: Mod.createGroupBtnPos.Value);
            GuiFactory.InitJoyKey(createGroupButton, "JoyRStick", "(R)");
            createGroupButton.GetComponent<Button>().onClick.AddListener(delegate ()
            {

                // Clicks while either grid is missing or while the player is teleporting are
                // ignored.
                if (__instance.m_playerGrid == null || __instance.m_containerGrid == null) return;
                if (Player.m_localPlayer.IsTeleporting()) return;

                Inventory inventory = __instance.m_containerGrid.GetInventory();

                // The filter modifier is tested first. If both the filter and skip modifiers are
                // held, only the filter branch runs. Without either modifier, the grouping branch
                // runs only when grouping is enabled.
                if (Mod.unloadAllEnabled.Value && (Mod.unloadAllItemsGroupKeyModifier.Value.IsPressed() || ZInput.GetButton("JoyRTrigger")))
                {
                    UnloadItems.AddToUnloadAllItemsFilter(inventory);
                }
                else if (Mod.unloadAllEnabled.Value && (Mod.unloadAllSkipItemsGroupKeyModifier.Value.IsPressed() || ZInput.GetButton("JoyLTrigger")))
                {
                    UnloadItems.AddToUnloadAllItemsSkipList(inventory);
                }
                else if (Mod.groupingEnabled.Value)
                {
                    containersUniqueItems = ItemGroupUtils.ExtractUniqueItemNames(inventory);
                    // A container with fewer than two distinct item names cannot form a group, so
                    // nothing happens.
                    if (containersUniqueItems.Count < 2) return;
                    // Without the prompt, the group is registered directly and no conflict check
                    // against existing groups is made.
                    if (Mod.mergePromptEnabled.Value)
                    {
                        InitMergePromptDlg(inventory);
                    }
                    else
                    {
                        ItemGroupUtils.RegisterNewGroup(inventory);
                    }
                }
    });
        }

        /// <summary>
        /// Fills the dialog text and the target selector from the container's item names and the
        /// existing groups that share items with it, then shows the dialog. It expects
        /// `containersUniqueItems` to be set and `groupsDialogObj` to exist.
        /// </summary>
        private static void InitMergePromptDlg(Inventory inventory)
        {
            intersectedGroups = ItemGroupUtils.FindIntersections(containersUniqueItems);
            // No overlap with existing groups means no choice is needed, so a new group is
            // registered straight away and the dialog stays hidden.
            if (!intersectedGroups.Any())
            {
                ItemGroupUtils.RegisterNewGroup(inventory);
                return;
            }

            List<string> intersectedGrKeys = intersectedGroups
                .Select(c => c.Item1)
                .ToList();

            // Union of every item in every overlapping group, not only the items found in this
            // container.
            var intersectedItemNames = intersectedGroups
                    .FlatMap(c => c.Item2).ToHashSet();

            // Example: container {a,b,c}, overlapping group g1 {a,x} gives intersectedItemNames
            // {a,x} and nonGroupedItems {b,c}. Later, a is shown red and b and c green.
            var nonGroupedItems = containersUniqueItems
                .Filter(c => !intersectedItemNames.Contains(c)).ToList();

            var nameLabel = groupsDialogObj.transform.Find("win_bkg/TextArea/ScrollArea/Content/Name").GetComponent<Text>();
            var description = groupsDialogObj.transform.Find("win_bkg/TextArea/ScrollArea/Content/Description").GetComponent<Text>();

            if (intersectedGroups.Count == 1)
            {
                // With a single overlapping group and no new items, nothing can be extended, so
                // only a centre message is shown and the dialog stays closed.
                if (!nonGroupedItems.Any())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Group {intersectedGroups[0].Item1} already contains these items");
                    return;
                }
                // Collects localized display names of this container's items that belong to the
                // one overlapping group, with duplicates removed.
                List<string> includedItems = inventory.m_inventory
                    .Filter(i => intersectedGroups[0].Item2.Contains(ItemDataMethods.SCName(i)))
                    .Map(c => Localization.instance.Localize(c.m_shared.m_name)).Distinct().ToList();

                // Example: 4 included names show the first 3 followed by "and others are already
                // members". A single name gives "is already a member". The group size comes from
                // the full group in ItemGroups.Groups.
                nameLabel.text = String.Join(",", includedItems.Take(3)) + " " + (includedItems.Count > 3 ? "and others " : "") + (includedItems.Count > 1 ? "are already members" : "is already a member")
                                 + $" of an existing group of {ItemGroups.Groups[intersectedGroups[0].Item1].Count} items. ";
            }
            else
            {
                nameLabel.text = $"Items from {intersectedGroups.Count} different groups are already presented in this container.";
            }

            description.text = " Please review info bellow, select target-group & action.\n You can: \n • <color=#FFA13CB7>'Extend'</color>: add previously non-grouped items \n(colored in <color=green>green</color>) to a selected  target-group.\n";
            description.text += " • <color=#FFA13CB7>'Extend & merge'</color>: add all items from this container to a selected target-group. All conflicting items (colored in <color=red>red</color>) would be removed from their current groups.\n";
            description.text += " • <color=#FFA13CB7>'Merge all'</color>: (Not recommended) move all items (from this container) & all conflicting group items to a target group.All members of all listed bellow groups will be moved to a target group. \n<color=grey>(target-group could be a new or an existing group)</color>\n";

            // Overlapping groups that also appear in the unload groups list get an extra warning
            // line, shown only while unloading is enabled.
            var unLoadConflictGroups = UnloadItems.unloadAllGroupsList.Intersect(intersectedGrKeys).ToList();
            if (Mod.unloadAllEnabled.Value && unLoadConflictGroups.Any())
            {
                description.text += " \n<color=orange> ! Please note that groups [" + String.Join(",", unLoadConflictGroups) + "] are used for 'Unloading' filtering. Changing them will affect it's behaviour.</color>\n";
            }

            // Green marks items not in any overlapping group, red marks items already grouped
            // elsewhere.
            var containerContainsLabels = containersUniqueItems.Map((itemName) => "<color=" + (nonGroupedItems.Contains(itemName) ? "green" : "red") + ">" + itemName + "</color>");
            description.text += "\n Items in the container: " + containerContainsLabels.Join(null, ",") + ".\n";
            description.text += "\n Detected groups: \n";
            // Lists each overlapping group with all its members, and marks in red any member found
            // in intersectedItemNames.
            var detectedGroupsLabels = intersectedGroups.Map(c => c.Item1).Map(gKey =>
            {
                var groupNamesLabels = ItemGroups.Groups[gKey].Map(c => (intersectedItemNames.Contains(c) ? $"<color=red>{c}</color>" : c));
                return $"<color=yellow>{gKey}</color>: [{String.Join(", ", groupNamesLabels)}] \n";
                });
            description.text += detectedGroupsLabels.Join(null, "");

            nameLabel.GetComponent<Text>().resizeTextForBestFit = false;
            description.GetComponent<Text>().resizeTextForBestFit = false;

            var selectorBtn = groupsDialogObj.transform.Find("win_bkg/TextArea/Selector").GetComponent<RectTransform>();
            var itemsListRoot = groupsDialogObj.transform.Find("win_bkg/SelectorDlg/Recipes/ListRoot").GetComponent<RectTransform>();

            // The selector offers "--new Group--" first, then each overlapping group key.
            var groupSelectorEntries = intersectedGroups
                .Map(c => c.Item1)
                .Prepend("--new Group--").ToList();
            // Choosing an entry copies its text onto the selector button and closes the list.
            // SelectedTargetGroupId later reads that text back.
            GuiFactory.FillResList(itemsListRoot, groupSelectorEntries, Gui_Patch.groupSelectorItems, (string selection) =>
            {
                selectorBtn.GetComponentInChildren<Text>().text = selection;
                groupsDialogObj.transform
                    .Find("win_bkg/SelectorDlg").gameObject.SetActive(false);
            });
            // The default target is the only overlapping group when there is exactly one,
            // otherwise a new group.
            selectorBtn.GetComponentInChildren<Text>().text =
                intersectedGroups.Count == 1 ? intersectedGroups[0].Item1 : "--new Group--";
            // Resets the list scroll position and closes the list, so every opening starts with
            // the selector collapsed.
            groupsDialogObj.transform.Find("win_bkg/SelectorDlg/RecipeScroll").GetComponent<Scrollbar>().value = 1;
            groupsDialogObj.transform.Find("win_bkg/SelectorDlg").gameObject.SetActive(false);
            groupsDialogObj.SetActive(true);
        }

        /// <summary>
        /// Returns the selector button's current caption, which is "--new Group--" or one of the
        /// overlapping group keys.
        /// </summary>
        private static string SelectedTargetGroupId()
        {
            return groupsDialogObj.transform
                    .Find("win_bkg/TextArea/Selector").GetComponentInChildren<Text>().text;
        }

        private static void AddStoreAllBtn(InventoryGui __instance)
        {
            storeAllButton = GuiFactory.AddContainerGuiButton(btnObjName: "storeAllButton", text: "⇓⇓⇓", size: new Vector2(45, 36),
            pos: Mod.unloadAllBtnPos.Value);
            GuiFactory.InitJoyKey(storeAllButton, "JoyMenu", "(☰)");
            storeAllButton.GetComponent<Button>().onClick.AddListener(delegate ()
            {
                if (__instance.m_playerGrid == null || __instance.m_containerGrid == null) return;
                if (Player.m_localPlayer.IsTeleporting()) return;

                // Unloads from the player's own inventory, not from the open container's.
                UnloadItems.UnloadAllItems(Player.m_localPlayer.GetInventory());
            });
        }

        /// <summary>
        /// Builds the buttons directly from the InventoryGui singleton when one exists. It does not
        /// apply the enabled, initialized and container-open checks that Postfix performs.
        /// </summary>
        public static void Init()
        {
            if (InventoryGui.instance != null)
            {
                InitButtons(InventoryGui.instance);
            }
        }

        /// <summary>
        /// Each object is destroyed only if it was created. Fields are not nulled, so later calls
        /// rely on Unity's destroyed-object null comparison.
        /// </summary>
        public static void Clean()
        {
            if (createGroupButton != null)
            {
                UnityEngine.Object.Destroy(createGroupButton.gameObject);
            }
            if (storeAllButton != null)
            {
                UnityEngine.Object.Destroy(storeAllButton.gameObject);
            }
            if (groupsDialogObj != null)
            {
                UnityEngine.Object.Destroy(groupsDialogObj);
            }
            // Lets the next qualifying Show build the UI again.
            initialized = false;

            Mod.log.LogInfo("Cleaned up UI extensions.");
        }
    }

    /// <summary>
    /// Removes UI left from an earlier session whenever a game starts.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class Game_Start_Patch
    {

        static void Postfix(Game __instance)
        {
            Gui_Patch.Clean();
        }
    }


    /// <summary>
    /// Closes the merge dialog together with the inventory, so it does not stay on screen. Nothing
    /// happens when the UI was never built.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    public static class Gui_Hide_Patch
    {
        static void Postfix(InventoryGui __instance)
        {
            if (!Gui_Patch.initialized) return;
            Gui_Patch.groupsDialogObj?.SetActive(false);
        }
    }
}
