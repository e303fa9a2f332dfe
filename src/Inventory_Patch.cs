using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SmartContainers
{
    /// <summary>
    /// Routes a stack that the player ctrl+clicks into the open chest on to a nearby chest that holds
    /// the same item or a member of its group; the game's move stands when none takes it.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis))]
    public static class Inventory_Patch
    {
        private static bool Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            if (!Mod.modEnabled.Value) return true;
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()) return true;
            // Only the player's own stacks are routed; a move out of a chest stays the game's.
            if (fromInventory != Player.m_localPlayer.GetInventory()) return true;
            if (!Mod.keyModifier.Value.IsPressedOrNone()) return true;
            if (Mod.onlyStackableItems.Value && item.m_shared.m_maxStackSize <= 1) return true;
            // An open chest that already holds the item keeps it.
            if (__instance.HaveItem(item.m_shared.m_name)) return true;

            if (!TryAddToNearBy(item, false, false)) return true;

            fromInventory.RemoveItem(item);
            Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
            return false;
        }

        /// <summary>
        /// Adds the whole stack to a nearby chest: first one that holds the same item, else, with
        /// grouping, the first chest that matches a group rule, rule by rule. True when it went in;
        /// the caller then takes it out of the player's inventory.
        /// </summary>
        public static bool TryAddToNearBy(ItemDrop.ItemData item, bool includeOpened, bool forceGrouping)
        {
            var opened = InventoryGui.instance.m_currentContainer;
            var nearby = ContainersTracker.FindNearby(Player.m_localPlayer.transform.position, Mod.range.Value);
            var workaround = Mod.concurrencyWorkaround.Value;
            if (workaround.BlockIfAnyOtherOpened() && nearby.Any(c => c != opened && c.IsInUse())) return false;

            var candidates = nearby
                .Filter(c => includeOpened || c != opened)
                .Filter(c => !workaround.SkipOpenedOthers() || c == opened || !c.IsInUse())
                .ToList();

            var target = candidates.FirstOrDefault(c => c.GetInventory().HaveItem(item.m_shared.m_name) && c.GetInventory().CanAddItem(item));
            if (target != null)
            {
                Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has same item");
            }
            else if (Mod.groupingEnabled.Value && (forceGrouping || Mod.groupingKeyModifier.Value.IsPressedOrNone()))
            {
                var rules = new List<Func<Container, ItemDrop.ItemData, bool>>
                {
                    (c, i) => ItemGroups.FindMatchingUserGroup(c, i) != null,
                    ItemGroups.ContainerHasSame_SystemGroupItems,
                    ItemGroups.ContainerHasSame_NamePatternItems
                };
                if (Mod.itemTypeGroupsEnabled.Value) rules.Add(ItemGroups.ContainerHasSameItemType);
                if (Mod.fuzzyGroupingEnabled.Value) rules.Add(ItemGroups.ContainerHasSimilarGroupItems);

                target = rules
                    .Map(rule => candidates.FirstOrDefault(c => c.GetInventory().CanAddItem(item) && rule(c, item)))
                    .FirstOrDefault(c => c != null);
            }

            if (target == null || !target.GetInventory().AddItem(item)) return false;

            if (target != opened && Mod.hudMessageEnabled.Value)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(item.m_shared.m_name) + " " + Mod.hudMessageText.Value, item.m_stack, item.GetIcon());
            }
            if (Mod.effectFeedbackEnabled.Value)
            {
                Player.m_localPlayer.m_skillLevelupEffects.Create(target.transform.position, Quaternion.identity, null, 1, -1);
            }
            return true;
        }
    }
}
