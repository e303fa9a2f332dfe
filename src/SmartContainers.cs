/*
 * A BepInEx plugin for Valheim that routes items between nearby containers and keeps user-editable
 * item groups in its config. At Start, Mod moves renamed orphaned keys, binds every setting, and,
 * when enabled, parses groups through ItemGroups and UnloadItems, subscribes HandleConfigUpdate
 * and applies the Harmony patches. ItemGroupUtils edits the sets in ItemGroups.Groups in memory
 * and then writes each changed group back to its "ItemGroup" config entry. Before most such writes
 * it sets Mod.ignoreUpdate, so the next SettingChanged is skipped instead of rebuilding everything
 * from config. Item names are compared in the SCName form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
    /// <summary>
    /// Creates, merges and trims item groups, keeping ItemGroups.Groups and the config entries in
    /// step and telling the local player the outcome.
    /// </summary>
    public static class ItemGroupUtils
    {
        /// <summary>
        /// Registers a group only when the inventory holds more than one distinct supported name.
        /// An empty or single-kind inventory does nothing and shows no message.
        /// </summary>
        public static void RegisterNewGroup(Inventory inventory)
        {
            var names = ExtractUniqueItemNames(inventory);
            if (names.Count > 1) RegisterNewGroup(names);
        }

        /// <summary>
        /// An empty collection only shows a HUD message. Otherwise a fresh userGroup key is bound,
        /// and its parsed items are added to ItemGroups.Groups and announced.
        /// </summary>
        public static void RegisterNewGroup(ICollection<string> names)
        {
            if (!names.Any())
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No new items to create a group from.");

                return;
            }

            // Set before Bind so that HandleConfigUpdate skips the next SettingChanged instead of
            // clearing and re-parsing the group added below.
            Mod.ignoreUpdate = true;
            // The key is made unique with the current Unix time in seconds, moved on to the next
            // free second when a group created within the same second already holds it, so Bind
            // always makes a new entry.
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            while (Mod.config.Keys.Contains(new ConfigDefinition("ItemGroup", "userGroup" + stamp))) stamp++;
            var configDefinition = new ConfigDefinition("ItemGroup", "userGroup" + stamp);

            // The names are stored comma-joined, which is the form ParseGroupConfigEntry reads
            // back.
            Mod.config.Bind(configDefinition, string.Join(",", names), Mod.groupDescr("user-added items-group based on item-names list"));
            var success = Mod.config.TryGetEntry(configDefinition, out ConfigEntry<string> configEntry);
            // Reading the value back from the entry and parsing it normalizes the names the same
            // way groups loaded at startup are normalized.
            if (success && configEntry.Value.Length > 0)
            {
                var newItemIds = ParseGroupConfigEntry(configEntry);
                ItemGroups.Groups.Add(configDefinition.Key, newItemIds);

                Mod.log?.LogInfo($"parsed items group '{configDefinition.Key}': [{string.Join(",", newItemIds)}] ({newItemIds.Count})");
                NotifyPlayer(newItemIds.Count,"Registered new group of {0} items.");
            }
        }

        /// <summary>
        /// Moves every item of the other listed groups, plus newItems, into the target group, then
        /// empties those other groups. Every id in groupIds other than the target must be a key in
        /// ItemGroups.Groups.
        /// </summary>
        public static void MergeAllToSingleGroup(string targetGroupId, List<string> groupIds, List<string> newItems)
        {
            // Example: target A={wood,finewood}, other B={stone}, newItems [flint] gives
            // {stone,flint}. The target's own items are left out here and handled below.
            var allItems = EnumerableMethods.FlatMap(EnumerableMethods.Filter(groupIds, c => !c.Equals(targetGroupId)), c => ItemGroups.Groups[c]).ToList()
                .Concat(newItems).ToHashSet();

            if (!ItemGroups.Groups.ContainsKey(targetGroupId))
            {
                // A missing target is not created under targetGroupId; RegisterNewGroup picks its
                // own timestamped userGroup key.
                RegisterNewGroup(allItems);
            } else
            {
                // Only items the target lacks are added. With the example above, both stone and
                // flint are added to A.
                allItems = allItems.Except(ItemGroups.Groups[targetGroupId]).ToHashSet();
                if (!allItems.Any())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Existing group already contained all items");
                } else
                {
                    AddToItemsGroup(targetGroupId, allItems);
                    NotifyPlayer(allItems.Count, "Added {0} new items to existing group.");
                }
            }

            // The emptied groups keep their keys both in ItemGroups.Groups and in config; only
            // their contents become empty.
            foreach (var flattenedGroupId in EnumerableMethods.Filter(groupIds, c => !c.Equals(targetGroupId)))
            {
                Mod.log.LogInfo($"flattened group : {flattenedGroupId}");
                ClearItemsGroup(flattenedGroupId);
            }
        }

        /// <summary>
        /// Adds to the target only those newItems that are found in none of the listed groups, and
        /// leaves every listed group otherwise unchanged.
        /// </summary>
        public static void ExtendGroup(string targetGroupId, List<string> groupIds, List<string> newItems)
        {
            // allItems holds the newItems already present in some listed group. Example: groupIds
            // [A], A={wood,finewood}, newItems [wood,stone] gives [wood], so addedItems is
            // {stone}.
            var allItems = EnumerableMethods.FlatMap(groupIds, c => ItemGroups.Groups[c]).Intersect(newItems).ToList();
            var addedItems = newItems.Except(allItems).ToHashSet();

            if (!ItemGroups.Groups.ContainsKey(targetGroupId))
            {
                // When addedItems is empty, this path ends in RegisterNewGroup's "No new items"
                // message.
                RegisterNewGroup(addedItems);
            } else
            {
                if (!addedItems.Any())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Existing group already contained all items");
                } else
                {
                    AddToItemsGroup(targetGroupId, addedItems);
                    NotifyPlayer(addedItems.Count, "Added {0} new items to existing group.");
                }
            }
        }

        /// <summary>
        /// Moves newItems out of every other listed group and into the target, so that each item
        /// ends up in only one of these groups.
        /// </summary>
        public static void ExtendAndMerge(string targetGroupId, List<string> groupIds, List<string> newItems)
        {
            foreach (var flattenedGroupId in EnumerableMethods.Filter(groupIds, c => !c.Equals(targetGroupId)))
            {
                // Removal comes first and is saved per group, even when the target step below adds
                // nothing.
                var toRemove = newItems.Intersect(ItemGroups.Groups[flattenedGroupId]).ToList();
                RemoveFromItemsGroup(flattenedGroupId, toRemove);
            }
            if (!ItemGroups.Groups.ContainsKey(targetGroupId))
            {
                RegisterNewGroup(newItems);
            } else
            {
                // Example: target A={wood}, newItems [wood,stone] gives toAdd {stone}.
                var toAdd = newItems.Except(ItemGroups.Groups[targetGroupId]).ToHashSet();
                if (!toAdd.Any())
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Existing group already contained all items");
                } else
                {
                    AddToItemsGroup(targetGroupId, toAdd);
                    NotifyPlayer(toAdd.Count, "Added {0} new items to existing group.");
                }
            }
        }

        /// <summary>
        /// Adds names to targetSet, then writes the whole set comma-joined into configEntry. The
        /// count shown to the player is names.Count, which includes names that were already in the
        /// set.
        /// </summary>
        public static ConfigEntry<string> AddToItemListConfig(ICollection<string> names, ISet<string> targetSet, ConfigEntry<string> configEntry, string uiMessage)
        {
            foreach (var name in names)
            {
                targetSet.Add(name);
            }

            // An unchanged value raises no SettingChanged, so the flag is set only for a change.
            var value = string.Join(",", targetSet);
            Mod.ignoreUpdate = value != configEntry.Value;
            configEntry.Value = value;
            NotifyPlayer(names.Count, uiMessage);

            return configEntry;
        }

        /// <summary>
        /// uiMessage is a format string whose {0} receives count. The level-up effect is placed at
        /// the currently open container, so InventoryGui must have a current container when the
        /// effect setting is on.
        /// </summary>
        private static void NotifyPlayer(int count, string uiMessage)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, string.Format(uiMessage, count));

            if (Mod.effectFeedbackEnabled.Value)
            {
                var pos = InventoryGui.instance.m_currentContainer.gameObject.transform.position;
                Player.m_localPlayer.m_skillLevelupEffects.Create(pos, Quaternion.identity, null, 1, -1);
            }
        }

        /// <summary>
        /// findIntersections will return list of tuples of groupKey to item-names from the input that intersect, sorted by their count descending
        /// </summary>
        public static List<Tuple<string, List<string>>> FindIntersections(List<string> names)
        {
            var intersections = new List<Tuple<string, List<string>>>();
            // The keys are copied to a list before the loop walks the dictionary.
            foreach (var groupKey in ItemGroups.Groups.Keys.ToList())
            {
                var intersection = ItemGroups.Groups[groupKey].Intersect(names).ToList();
                // Groups that share no name with the input produce no entry. An empty input
                // therefore returns an empty list.
                if (intersection.Any())
                    intersections.Add(new Tuple<string, List<string>>(groupKey, intersection));
            }
            // Example: A shares 3 names and B shares 1, so A comes first. Ties keep the order in
            // which the keys were visited.
            return intersections.OrderByDescending(tt => tt.Item2.Count).ToList();
        }

        /// <summary>
        /// Returns the normalized names of the inventory's items. Names without the "$item_" prefix
        /// are logged as warnings and left out.
        /// </summary>
        public static List<string> ExtractUniqueItemNames(Inventory inventory)
        {
            EnumerableMethods.Filter(EnumerableMethods.Map(inventory.m_inventory, invi => invi.m_shared.m_name), c => !c.StartsWith("$item_"))
                .ToList().ForEach(c => Mod.log.LogWarning($"Unsupported item name {c}"));
            // Distinct runs on the raw names before SCName. Raw names that differ only in case or
            // underscores, such as "$item_Wood" and "$item_wood", both become "wood" and both stay
            // in the result.
            return EnumerableMethods.Map(EnumerableMethods.Filter(EnumerableMethods.Map(inventory.m_inventory, invi => invi.m_shared.m_name), c => c.StartsWith("$item_")).Distinct(), c => c.SCName()).ToList();
        }

        /// <summary>
        /// Splits the value on commas, normalizes each part and strips spaces. Example: "Mushroom,
        /// MushroomBlue" gives {"mushroom","mushroomblue"}.
        /// </summary>
        public static ISet<string> ParseGroupConfigEntry(ConfigEntry<string> configEntry)
        {
            return new HashSet<string>(EnumerableMethods.Map(configEntry.Value.Split(','), c => c.SCName().Replace(" ", "")));
        }

        /// <summary>
        /// Changes the live set in ItemGroups.Groups in place, then writes it back. The group id
        /// must already be a key there.
        /// </summary>
        private static void AddToItemsGroup(string groupId, ICollection<string> items)
        {
            foreach (var name in items)
            {
                ItemGroups.Groups[groupId].Add(name);
            }

            SaveItemsGroup(groupId, ItemGroups.Groups[groupId]);
        }

        /// <summary>
        /// Changes the set in place; removing a name that is not present does nothing. The result
        /// is saved even when nothing changed.
        /// </summary>
        private static void RemoveFromItemsGroup(string groupId, ICollection<string> items)
        {
            foreach (var name in items)
            {
                ItemGroups.Groups[groupId].Remove(name);
            }
            SaveItemsGroup(groupId, ItemGroups.Groups[groupId]);
        }

        /// <summary>
        /// Empties the set but keeps the key, so the config entry is written with an empty value.
        /// </summary>
        private static void ClearItemsGroup(string flattenedGroupId)
        {
            ItemGroups.Groups[flattenedGroupId].Clear();
            SaveItemsGroup(flattenedGroupId, ItemGroups.Groups[flattenedGroupId]);
        }

        /// <summary>
        /// Writes only when an "ItemGroup" entry with this key exists. Otherwise the in-memory
        /// change stays unsaved.
        /// </summary>
        private static void SaveItemsGroup(string groupId, ICollection<string> groupItems)
        {
            var success = Mod.config.TryGetEntry(new ConfigDefinition("ItemGroup", groupId), out ConfigEntry<string> configEntry);
            if (success)
            {
                Mod.ignoreUpdate = true;
                configEntry.Value = string.Join(",", groupItems);
            }
        }
    }

    /// <summary>
    /// This is a mod for Valheim
    /// Lets player manage items in nearby containers within certain range.
    /// </summary>
    [BepInPlugin("ralnodex.SmartContainers", "Smart Containers Mod", "1.6.0")]
    public class Mod : BaseUnityPlugin
    {
        // For BepInEx
        internal readonly Harmony harmony;
        internal readonly System.Reflection.Assembly assembly;

        /// <summary>
        /// log and config are filled in the constructor so static code can use them before Start
        /// runs.
        /// </summary>
        public static ManualLogSource log;
        public static ConfigFile config;
        public static ConfigEntry<bool> modEnabled;

        public static ConfigEntry<bool> groupingEnabled;
        public static ConfigEntry<bool> itemTypeGroupsEnabled;
        public static ConfigEntry<bool> fuzzyGroupingEnabled;

        public static ConfigEntry<bool> onlyStackableItems;

        public static ConfigEntry<ConcurrentChestModificationWorkaround> concurrencyWorkaround;

        public static ConfigEntry<bool> hudMessageEnabled;
        public static ConfigEntry<bool> audioFeedbackEnabled;
        public static ConfigEntry<bool> effectFeedbackEnabled;
        public static ConfigEntry<string> hudMessageText;
        public static ConfigEntry<int> range;

        public static ConfigEntry<KeyboardShortcut> keyModifier;
        public static ConfigEntry<KeyboardShortcut> groupingKeyModifier;

        public static ConfigEntry<bool> createGroupBtnEnabled;
        public static ConfigEntry<bool> mergePromptEnabled;
        public static ConfigEntry<Vector2> createGroupBtnPos;

        public static ConfigEntry<bool> unloadAllEnabled;
        public static ConfigEntry<Vector2> unloadAllBtnPos;
        public static ConfigEntry<KeyboardShortcut> unloadAllItemsGroupKeyModifier;
        public static ConfigEntry<KeyboardShortcut> unloadAllSkipItemsGroupKeyModifier;
        public static ConfigEntry<bool> unloadForceGrouping;

        public static ConfigEntry<string> unloadAllItemsList;
        public static ConfigEntry<string> unloadAllSkipList;
        public static ConfigEntry<string> unloadAllGroupsList;
        public static ConfigEntry<string> unloadAllPrefixItemGroups;
        public static ConfigEntry<string> unloadAllPostfixItemGroups;
        public static ConfigEntry<bool> unloadAllMaterialsFiltering;
        public static ConfigEntry<bool> unloadAllTrophiesFiltering;
        public static ConfigEntry<bool> unloadAllConsumableFiltering;

        /// <summary>
        /// One-shot flag: set just before a programmatic config write, and cleared by the first
        /// SettingChanged that HandleConfigUpdate receives.
        /// </summary>
        public static bool ignoreUpdate = false;
        public Mod()
        {
            harmony = new Harmony("ralnodex.SmartContainers");
            assembly = System.Reflection.Assembly.GetExecutingAssembly();
            config = Config;
            log = Logger;
        }

        /// <summary>
        /// Order matters here. Orphaned keys are migrated before the Grouping entries are bound,
        /// because Bind takes an orphaned value stored under the same definition. When the mod is
        /// disabled, every entry is still bound, but nothing is parsed, subscribed or patched.
        /// </summary>
        public void Start()
        {
            Config.Bind("General", "NexusID", 332, "Nexus mod ID");
            modEnabled = Config.Bind("General", "enabled", true, "Enables this mod");

            MigrateConfig(ConfigOrphanedEntries());
            onlyStackableItems = Config.Bind("General", "onlyStackableItems", true, "Rearranges only stackable items");

            hudMessageEnabled = Config.Bind("General", "hudMessageEnabled", true, "Enables hud message indicating that item was routed & placed to some other chest");
            hudMessageText = Config.Bind("General", "hudMessageText", "Routed to another Chest", "HUD message consists of Icon, item-name plus this text.");
            // The range setting only accepts values from 5 to 99.
            range = Config.Bind("General", "range", 14, new ConfigDescription("Range within which containers will participate in resources arrangement.", new AcceptableValueRange<int>(5, 99)));

            keyModifier = Config.Bind("General", "hkeyModifier", new KeyboardShortcut(KeyCode.LeftControl), "Change only if you wish to have even longer than ctrl+click combination (holding ctrl is mandatory since it's a 'move-stack' ingame key)");

            audioFeedbackEnabled = Config.Bind("General", "audioFeedbackEnabled", true, "Enables playing of sound on successful items transfer");
            effectFeedbackEnabled = Config.Bind("General", "effectFeedbackEnabled", true, "Enables highlighting of end-target chests where items have been transferred.");
            concurrencyWorkaround = Config.Bind("General", "concurrentChestModificationWorkaround", ConcurrentChestModificationWorkaround.ExcludeContainersOpenedByOthers, "There are rare possibility of items loss if two players simultaneously (within a ~second) modify same containers inventory. Options are: ignore possible issue; ignore 'opened' chests; block mod if any other nearby player opened a chest");

            groupingEnabled = Config.Bind("Grouping", "enabled", true, "Enables distributing items to containers with 'same-kinded' items (used if no nearby containers contain 'same item')");
            itemTypeGroupsEnabled = Config.Bind("Grouping", "itemTypeGroupsEnabled", true, "Enable grouping by item-types (Trophie, Tool, Ammo, Armor, Weapon).");
            fuzzyGroupingEnabled = Config.Bind("Grouping", "fuzzyGroupingEnabled", false, "Enable grouping by more broad criteria.");

            groupingKeyModifier = Config.Bind("Grouping", "groupingKeyModifier", new KeyboardShortcut(KeyCode.LeftControl), " Change to 'LeftControl + LeftShift' if you want to trigger grouping with a separate hotkey (ctrl+shift+click)(holding ctrl is mandatory since it's a 'move-stack' ingame key)");

            createGroupBtnEnabled = Config.Bind("Grouping", "createGroupBtnEnabled", true, "Adds to the chest UI button [☼] which creates items-group based on the current items set in the chest.");
            mergePromptEnabled = Config.Bind("Grouping", "mergePromptEnabled", true, "In case when createGroupBtn clicked and chest already contains some members of one ore more groups - dialog showed with option to merge items & groups into a single group.");
            createGroupBtnPos = Config.Bind("Grouping", "createGroupBtnPos", new Vector2(1.5f, 10.7f), "Adjusts btn position on inventory ui. →x:1.5..-10 ↓y:0.4..10.7  bottom-left: (1.5f, 10.7f) top-right:(-10f, 0.4f) bottom-right:(-10f, 10.7f)");
            Config.Bind("PrefixedItemGroups", "prefixes", "trophy,mead,arrow,armor,cape,helmet,atgeir,bow,battleaxe,knife,mace,shield,sledge,spear,sword,tankard,club,mushroom,arrow", groupDescr("If both item names start with same 'prefix' - they are considered to have same group. I.e. arrowFire & arrowFlint"));
            Config.Bind("PostfixedItemGroups", "posfixes", "cone,seeds,pelt,hide,berries", groupDescr("If both item names end with same 'postfix' - they are considered to have same group. I.e. carrotSeeds & turnipSeeds"));

            Config.Bind("ItemGroup", "valuables", "ruby,coins,amber,amberpearl", groupDescr());
            Config.Bind("ItemGroup", "ore", "copperore,flametalore,ironore,silverore,tinore,ironscrap,blackmetalscrap", groupDescr());
            Config.Bind("ItemGroup", "rock", "stone,flint,obsidian", groupDescr());
            Config.Bind("ItemGroup", "ingots", "copper,bronze,flametal,iron,silver,tin,blackmetal", groupDescr());
            Config.Bind("ItemGroup", "wood", "wood,finewood,corewood,elderbark,roundlog", groupDescr());
            Config.Bind("ItemGroup", "mushrooms", "Mushroom,MushroomBlue,MushroomYellow,mushroomcommon", groupDescr());
            Config.Bind("ItemGroup", "berries", "Blueberries,raspberries,cloudberries,honey", groupDescr());
            Config.Bind("ItemGroup", "vegetables", "Carrot,Turnip", groupDescr());
            Config.Bind("ItemGroup", "cookedMeat", "CookedLoxMeat,NeckTailGrilled,MeatCooked,FishCooked,SerpentMeatCooked", groupDescr());
            Config.Bind("ItemGroup", "food", "CarrotSoup,Sausages,QueensJam,SerpentStew,TurnipStew,BloodPudding", groupDescr());

            unloadAllEnabled = Config.Bind("Unload", "enabled", false, "Enabled Unload-all option & UI button [⇓⇓⇓]. Allows to batch-unload all eligible items from players inventory to their corresponding stacks & groups in nearby chests.");
            unloadAllBtnPos = Config.Bind("Unload", "btnPos", new Vector2(1.5f, 8.15f));
            unloadAllItemsGroupKeyModifier = Config.Bind("Unload", "addToItemsFilterKeyModifier", new KeyboardShortcut(KeyCode.LeftShift), "If pressed - overrides createGroupBtn behaviour by passing item-names to unload 'itemsList' instead of creating new items group");
            unloadForceGrouping = Config.Bind("Unload", "alwaysGrouping", true, "If enabled - check for groupingKeyModifier pressed is ignored for 'unload' button");
            unloadAllSkipItemsGroupKeyModifier = Config.Bind("Unload", "addToSkipItemsFilterKeyModifier", new KeyboardShortcut(KeyCode.LeftControl), "If pressed - overrides createGroupBtn behaviour by passing item-names to unload 'itemsSkipList' instead of creating new items group");
            unloadAllItemsList = Config.Bind("Unload", "itemsList", "", groupDescr("List of item-names allowed to be 'unloaded'"));
            unloadAllSkipList = Config.Bind("Unload", "itemsSkipList", "", groupDescr("List of item-names to exclude from being 'unloaded'"));
            unloadAllGroupsList = Config.Bind("Unload", "groupsList", "valuables,ore,wood,mushrooms", "List of items group-ids from [ItemGroup] config section allowed to be 'unloaded'");
            unloadAllPrefixItemGroups = Config.Bind("Unload", "prefixItemGroups", "trophy");
            unloadAllPostfixItemGroups = Config.Bind("Unload", "postfixItemGroups", "seeds");

            unloadAllMaterialsFiltering = Config.Bind("Unload", "materialsFiltering", true, "allow all Materials to be 'unloaded'");
            unloadAllTrophiesFiltering = Config.Bind("Unload", "trophiesFiltering", true, "allow all Trophies to be 'unloaded'");
            unloadAllConsumableFiltering = Config.Bind("Unload", "consumableFiltering", false, "allow all Consumables to be 'unloaded'");

            if (!modEnabled.Value) return;

            // Groups and unload lists are parsed before the handler is attached, so it only reacts
            // to changes made after startup.
            ItemGroups.ParseConfig();
            UnloadItems.ParseConfig();
            ContainersTracker.Init();
            Gui_Patch.Init();
            Config.SettingChanged += HandleConfigUpdate;
            harmony.PatchAll(assembly);
        }

        /// <summary>
        /// Attaches a custom drawer so the configuration manager UI edits long comma-separated
        /// lists in a multi-line text area.
        /// </summary>
        public static ConfigDescription groupDescr(string descr = "Items-group based on item-names list")
        {
            return new ConfigDescription(descr, null, new ConfigurationManagerAttributes
            {
                CustomDrawer = TextAreaDrawer
            });
        }

        /// <summary>
        /// Assigning BoxedValue goes through the entry's setter, so editing in the text area can
        /// raise SettingChanged.
        /// </summary>
        private static void TextAreaDrawer(ConfigEntryBase entry)
        {
            GUILayout.ExpandHeight(true);
            GUILayout.ExpandWidth(true);
            entry.BoxedValue = GUILayout.TextArea((string)entry.BoxedValue, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        }

        /// <summary>
        /// A change that follows an ignoreUpdate write is only logged. Any other change rebuilds
        /// the GUI and re-parses both groups and unload lists from config.
        /// </summary>
        private void HandleConfigUpdate(object sender, SettingChangedEventArgs e)
        {
            if (ignoreUpdate)
            {
                ignoreUpdate = false;
                log.LogInfo($"SettingChangedEventArgs (ignored) {e.ChangedSetting.Definition}");

                return;
            }

            // Each component is cleaned before it is initialized, and each store is cleared before
            // it is parsed again, so nothing from the previous parse is left over.
            Gui_Patch.Clean();
            Gui_Patch.Init();
            ItemGroups.Clear();
            ItemGroups.ParseConfig();

            UnloadItems.Clear();
            UnloadItems.ParseConfig();
        }

        /// <summary>
        /// Removes the patches, re-reads the config file from disk, and empties all shared static
        /// state.
        /// </summary>
        private void OnDestroy()
        {
            harmony.UnpatchSelf();
            Config.Reload();

            Gui_Patch.Clean();
            ItemGroups.Clear();
            UnloadItems.Clear();
            ContainersTracker.containerList.Clear();
        }


        /// <summary>
        /// Holds the same ten keys that Start binds in the "ItemGroup" section, which sets them
        /// apart from timestamped userGroup keys.
        /// </summary>
        public static readonly ICollection<string> systemGroupKeys = new HashSet<string> { "valuables", "ore", "rock", "ingots", "wood", "mushrooms", "berries", "vegetables", "cookedMeat", "food" };

        public static bool isSystemGroup(string groupId)
        {
            return systemGroupKeys.Contains(groupId);
        }

        /// <summary>
        /// Spawns the named prefab at pos when allowed. A name that ZNetScene cannot find is
        /// logged, and nothing is spawned.
        /// </summary>
        public static void PlayEffect(bool allowed, string prefabName, Vector3 pos)
        {
            if (allowed)
            {
                var gameObject = ZNetScene.instance.GetPrefab(prefabName);
                if (gameObject != null)
                {
                    Instantiate(gameObject, pos, Quaternion.identity);
                } else
                {
                    log.LogWarning($"Failed to locate FeedbackEffect {prefabName} prefab");
                }
            }
        }

        /// <summary>
        /// Reads the non-public OrphanedEntries property through Harmony's Traverse. The returned
        /// dictionary is the config's own, so changing it changes what later Bind calls find.
        /// </summary>
        public static Dictionary<ConfigDefinition, string> ConfigOrphanedEntries()
        {
            return Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
        }

        /// <summary>
        /// Migrates the config file after an in-place config key change, or manual key change by user.
        /// This walks the orphaned config entries and checks whether any of these can be mapped into new entries.
        /// If more exist, they have to be added to this function.
        /// </summary>
        private static void MigrateConfig(Dictionary<ConfigDefinition, string> orphans)
        {
            if (orphans.ContainsKey(new ConfigDefinition("ItemGroup", "coockedMeat"))) orphans.Remove(new ConfigDefinition("ItemGroup", "coockedMeat"));
            ChangeKey<bool>(orphans, new ConfigDefinition("General", "groupingEnabled"), new ConfigDefinition("Grouping", "enabled"));
            ChangeKey<bool>(orphans, new ConfigDefinition("General", "itemTypeGroupsEnabled"), new ConfigDefinition("Grouping", "itemTypeGroupsEnabled"));
            ChangeKey<bool>(orphans, new ConfigDefinition("General", "fuzzyGroupingEnabled"), new ConfigDefinition("Grouping", "fuzzyGroupingEnabled"));
            ChangeKey<bool>(orphans, new ConfigDefinition("General", "createGroupBtnEnabled"), new ConfigDefinition("Grouping", "createGroupBtnEnabled"));
            ChangeKey<Vector2>(orphans, new ConfigDefinition("General", "createGroupBtnPos"), new ConfigDefinition("Grouping", "createGroupBtnPos"));
        }

        /// <summary>
        /// Moves the stored string from the old definition to the new one. Add throws
        /// ArgumentException if the new definition is already an orphan.
        /// </summary>
        private static void ChangeKey<T>(Dictionary<ConfigDefinition, string> orphans, ConfigDefinition dkey, ConfigDefinition dkeyNew)
        {
            if (orphans.ContainsKey(dkey))
            {
                orphans.Add(dkeyNew, orphans[dkey]);
                orphans.Remove(dkey);
            }
        }
    }

    /// <summary>
    /// Maps each workaround option to a yes/no question; each method tests for exactly one enum
    /// value.
    /// </summary>
    internal static class ConcurrentChestModificationWorkaroundMethods
    {
        public static bool SkipOpenedOthers(this ConcurrentChestModificationWorkaround option)
        {
            return option == ConcurrentChestModificationWorkaround.ExcludeContainersOpenedByOthers;
        }

        public static bool Ignore(this ConcurrentChestModificationWorkaround option)
        {
            return option == ConcurrentChestModificationWorkaround.None;
        }

        public static bool BlockIfAnyOtherOpened(this ConcurrentChestModificationWorkaround option)
        {
            return option == ConcurrentChestModificationWorkaround.BlockIfOtherContainersAreOpened;
        }
    }

    internal static class KeyboardShortcutMethods
    {
        /// <summary>
        /// A shortcut with no main key counts as pressed, so an unset modifier never blocks the
        /// action.
        /// </summary>
        public static bool IsPressedOrNone(this KeyboardShortcut shortcut)
        {
            return shortcut.IsPressed() || shortcut.MainKey == KeyCode.None;
        }

        /// <summary>
        /// Checks only the main key and ignores the shortcut's modifier keys.
        /// </summary>
        public static bool MainPressed(this KeyboardShortcut shortcut)
        {
            return Input.GetKey(shortcut.MainKey);
        }
    }

    internal static class ItemDataMethods
    {
        /// <summary>
        /// Lower-cases the name, then removes "$item_" and every underscore. Example:
        /// "$item_Carrot_Soup" gives "carrotsoup".
        /// </summary>
        public static string SCName(this string itemName)
        {
            return itemName.ToLower().Replace("$item_", "").Replace("_", "");
        }

        public static string SCName(this ItemDrop.ItemData itemDrop)
        {
            return SCName(itemDrop.m_shared.m_name);
        }
    }
}
