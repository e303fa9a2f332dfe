/*
 * Moves unequipped player items into nearby containers when they pass filters read from string
 * config entries on Mod. ParseConfig fills five static sets from those entries, and UnloadAllItems
 * reads the sets to choose which items to move. An empty entry leaves its set unchanged. The two
 * Add methods pass an inventory's unique item names to ItemGroupUtils and store the entry it
 * returns back on Mod, and Clear empties every set.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartContainers {
    public static class UnloadItems {
        /// <summary>
        /// Exact short item names that qualify an item for unloading; an empty set matches nothing.
        /// </summary>
        static ISet<string> unloadAllItemsList = new HashSet<string>();

        /// <summary>
        /// Short names that are never unloaded; this test runs before every category and list test,
        /// so it overrides them all.
        /// </summary>
        static ISet<string> unloadAllItemsSkipList = new HashSet<string>();

        /// <summary>
        /// Group ids used as keys into ItemGroups.Groups; an item qualifies when its short name
        /// equals a name in any listed group.
        /// </summary>
        public static ICollection<string> unloadAllGroupsList = new HashSet<string>();

        /// <summary>
        /// Strings that a short name must start with to qualify.
        /// </summary>
        static ICollection<string> unloadAllPrefixItemGroups = new HashSet<string>();

        /// <summary>
        /// Strings that a short name must end with to qualify.
        /// </summary>
        static ICollection<string> unloadAllPostfixItemGroups = new HashSet<string>();

        /// <summary>
        /// Each set is replaced, not merged, and only when its entry is non-empty.
        /// </summary>
        public static void ParseConfig() {
            if (Mod.unloadAllPrefixItemGroups.Value.Length > 0) {
                unloadAllPrefixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllPrefixItemGroups);
            }

            if (Mod.unloadAllPostfixItemGroups.Value.Length > 0) {
                unloadAllPostfixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllPostfixItemGroups);
            }

            if (Mod.unloadAllItemsList.Value.Length > 0) {
                unloadAllItemsList = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllItemsList);
            }

            if (Mod.unloadAllSkipList.Value.Length > 0) {
                unloadAllItemsSkipList = ItemGroupUtils.ParseGroupConfigEntry(Mod.unloadAllSkipList);
            }

            // Spaces are stripped before splitting on commas, so "a, b" gives the ids a and b.
            if (Mod.unloadAllGroupsList.Value.Length > 0) {
                // Group ids keep their case, as the keys of ItemGroups.Groups do.
                unloadAllGroupsList = new HashSet<string>(Mod.unloadAllGroupsList.Value.Replace(" ", "").Split(','));
            }
        }

        public static void UnloadAllItems(Inventory playerInv) {
            // The candidates are collected with ToList before anything moves, so removing items
            // from m_inventory in the loop below does not disturb this enumeration.
            var candidateItems =
                playerInv.m_inventory
                .Filter(i => !i.m_equiped)
                .Map(i => (i, shortName: i.m_shared.m_name.SCName()))
                .Filter(tuple => !Mod.onlyStackableItems.Value || tuple.i.m_shared.m_maxStackSize > 1)
                .Filter(tuple => !unloadAllItemsSkipList.Contains(tuple.shortName))
                .Filter(tuple =>
                {
                    // Category switches accept an item outright before any name list is checked;
                    // with materials filtering on, every unequipped, non-skipped material
                    // qualifies even if no list names it.
                    if (Mod.unloadAllMaterialsFiltering.Value && tuple.i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material) return true;
                    if (Mod.unloadAllTrophiesFiltering.Value && tuple.i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophie) return true;
                    if (Mod.unloadAllConsumableFiltering.Value && tuple.i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return true;

                    // The Any() guards only skip empty collections; an item that matches no
                    // category, list or group stays in the player's inventory.
                    if (unloadAllItemsList.Any() && unloadAllItemsList.Contains(tuple.shortName)) return true;
                    if (unloadAllPrefixItemGroups.Any() && TestList(c => tuple.shortName.StartsWith(c), unloadAllPrefixItemGroups)) return true;
                    if (unloadAllPostfixItemGroups.Any() && TestList(c => tuple.shortName.EndsWith(c), unloadAllPostfixItemGroups)) return true;
                    // Group matching uses String.Equals, which is exact and case-sensitive.
                    return unloadAllGroupsList.Any() &&
                        unloadAllGroupsList.Any(groupId =>
                        TestList(c => tuple.shortName.Equals(c), ItemGroups.Groups[groupId])
                        );
                })
                .Map(tuple => tuple.i)
                .ToList();

            var playedEffect = false;
            foreach (var itemData in candidateItems) {
                // When TryAddToNearBy returns false, the item is left in the player's inventory
                // untouched.
                if (!Inventory_Patch.TryAddToNearBy(itemData, true, Mod.unloadForceGrouping.Value)) {
                    continue;
                }

                // Removal follows only a successful add, so an item that could not be placed is
                // never lost.
                playerInv.RemoveItem(itemData);

                if (playedEffect) {
                    continue;
                }

                // Only play effect once when unloading, regardless of container count
                Mod.PlayEffect(Mod.audioFeedbackEnabled.Value, "sfx_lootspawn", Player.m_localPlayer.GetCenterPoint());
                playedEffect = true;
            }
        }

        public static void AddToUnloadAllItemsFilter(Inventory inventory) {
            // The returned entry replaces the one on Mod that ParseConfig reads.
            Mod.unloadAllItemsList = AddToItemListConfig(
                inventory,
                unloadAllItemsList,
                Mod.unloadAllItemsList,
                "Added {0} items to unload-items filter"
            );
        }

        public static void AddToUnloadAllItemsSkipList(Inventory inventory) {
            Mod.unloadAllSkipList = AddToItemListConfig(
                inventory,
                unloadAllItemsSkipList,
                Mod.unloadAllSkipList,
                "Added {0} items to unload-skip-items list"
            );
        }

        static ConfigEntry<string> AddToItemListConfig(
            Inventory inventory, ISet<string> targetSet, ConfigEntry<string> configEntry, string uiMessage
        ) {
            // An inventory with no item names returns the entry unchanged without calling
            // ItemGroupUtils.
            var uniqueItemNames = ItemGroupUtils.ExtractUniqueItemNames(inventory);
            if (uniqueItemNames.Count < 1) {
                return configEntry;
            }

            return ItemGroupUtils.AddToItemListConfig(uniqueItemNames, targetSet, configEntry, uiMessage);
        }

        /// <summary>
        /// Returns true at the first candidate the predicate accepts; an empty group gives false.
        /// </summary>
        static bool TestList(Func<string, bool> predicate, ICollection<string> group) {
            foreach (var candidate in group) {
                if (predicate(candidate)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Empties the sets in place and leaves the config entries on Mod untouched, so a later
        /// ParseConfig can refill the sets from the entries that are non-empty.
        /// </summary>
        public static void Clear() {
            unloadAllItemsList.Clear();
            unloadAllItemsSkipList.Clear();
            unloadAllGroupsList.Clear();
            unloadAllPrefixItemGroups.Clear();
            unloadAllPostfixItemGroups.Clear();
        }
    }
}
