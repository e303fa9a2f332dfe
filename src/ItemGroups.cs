/*
 * Holds the item groups read from config and decides whether a container already holds something
 * related to an item being routed. The related item may share a configured group, a configured
 * name prefix or postfix, a broad type category, or the exact item type. ParseConfig fills the
 * shared `Groups` dictionary and the prefix and postfix sets, and Clear empties them. Every test
 * scans the container inventory through HaveMatchingItem. Each test skips container items whose
 * short name equals the candidate's, so a container matches only when it holds a different related
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace SmartContainers
{
    public static class ItemGroups
    {
        /// <summary>
        /// Group key to set of short item names. It is filled only by ParseConfig and read by the
        /// dialog code and the group tests.
        /// </summary>
        public static readonly IDictionary<string, ISet<string>> Groups = new Dictionary<string, ISet<string>>();
        static ICollection<string> prefixItemGroups = new HashSet<string>();
        static ICollection<string> postfixItemGroups = new HashSet<string>();
    

        /// <summary>
        /// Must run after Clear when reloading, because Groups.Add throws on a key that is already
        /// present.
        /// </summary>
        public static void ParseConfig()
        {
            // Orphaned entries in the "ItemGroup" section are bound as real config entries,
            // lowercased and with underscores removed. The Keys loop below can then find them.
            foreach (var c in Mod.ConfigOrphanedEntries().ToList())
            {
                if (c.Key.Section.Equals("ItemGroup"))
                {
                    Mod.config.Bind<string>(c.Key.Section, c.Key.Key, c.Value.ToLower().Replace("_", String.Empty),
                        Mod.groupDescr("user-added items-group based on item-names list"));
                }
            }

            ConfigEntry<string> customPrefixesGroups;
            // A missing or empty entry leaves the previous prefix set in place.
            if (Mod.config.TryGetEntry<string>("PrefixedItemGroups", "prefixes", out customPrefixesGroups) && customPrefixesGroups.Value.Length > 0)
            {
                prefixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(customPrefixesGroups);
                Mod.log.LogInfo(String.Format("parsed PrefixedItemGroups : [{0}] ({1})", string.Join(",", prefixItemGroups), prefixItemGroups.Count));
            }

            ConfigEntry<string> customPostfixesGroups;
            if (Mod.config.TryGetEntry<string>("PostfixedItemGroups", "posfixes", out customPostfixesGroups) && customPostfixesGroups.Value.Length > 0)
            {
                postfixItemGroups = ItemGroupUtils.ParseGroupConfigEntry(customPostfixesGroups);
                Mod.log.LogInfo(string.Format("parsed PostfixedItemGroups: [{0}] ({1})", string.Join(",", postfixItemGroups), postfixItemGroups.Count));
            }

            // Groups are read in key order, and empty values are skipped, so those keys never
            // appear in Groups.
            foreach (var groupDefinition in Mod.config.Keys.Where(itemKey => itemKey.Section.Equals("ItemGroup")).OrderBy(c => c.Key))
            {
                ConfigEntry<string> customGroupValue;
                if (Mod.config.TryGetEntry<string>(groupDefinition.Section, groupDefinition.Key, out customGroupValue) && customGroupValue.Value.Length > 0)
                {
                    ISet<string> itemNamesList = ItemGroupUtils.ParseGroupConfigEntry(customGroupValue);
                    Groups.Add(groupDefinition.Key, itemNamesList);
                    Mod.log.LogInfo(string.Format("parsed items group '{0}': [{1}] ({2})", groupDefinition.Key, string.Join(",", itemNamesList), itemNamesList.Count));
                }
            }

        }

        /// <summary>
        /// Returns the user-defined group, excluding system groups, that links the item to
        /// something in the container, or null if none does. When several groups match, a warning
        /// is logged and the greatest key by default string comparison wins. For example, matches
        /// {"armor","food"} return "food".
        /// </summary>
        public static string FindMatchingUserGroup(Container container, ItemDrop.ItemData item)
        {
            // Names shorter than 7 characters are rejected before SCName is called.
            if (item.m_shared.m_name.Length < 7)
            {
                Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
                return null;
            }
            var matchingUserGroups = FindMatchingGroups(container, ItemDataMethods.SCName(item), item,
                    Groups.Keys.Except(Mod.systemGroupKeys).ToList());
            if (matchingUserGroups.Count > 1)
            {
                Mod.log.LogWarning("Ambiguous item-groups [" + string.Join(",", matchingUserGroups) + "] found for " + item.m_dropPrefab.name + " item in single container.");
            }
            if (!matchingUserGroups.Any())
            {
                return null;
            }
            return matchingUserGroups.Max(c => c);
        }

        /// <summary>
        /// Same group test as FindMatchingUserGroup, limited to Mod.systemGroupKeys. It returns at
        /// the first system group that matches.
        /// </summary>
        public static bool ContainerHasSame_SystemGroupItems(Container container, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_name.Length < 7)
            {
                Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
                return false;
            }
            return TestConfiguredGroups(container, ItemDataMethods.SCName(item), item, Mod.systemGroupKeys);
        }

        /// <summary>
        /// Prefix rules are tried before postfix rules, and either one is enough.
        /// </summary>
        public static bool ContainerHasSame_NamePatternItems(Container container, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_name.Length < 7)
            {
                Mod.log.LogWarning("Cant process Unexpected Item " + item.m_shared.m_name);
                return false;
            }

            string shortItemName = ItemDataMethods.SCName(item);
            return ItemGroups.TestItemNamePrefix(container, shortItemName, item)
                || ItemGroups.TestItemNamePostfix(container, shortItemName, item);

        }

        /// <summary>
        /// Matches on broad categories. Armor covers helmet, chest, legs, shoulder and utility, and
        /// weapon covers one- and two-handed weapons, bows and shields. For example, a helmet
        /// matches a container holding any legs item with a different short name. Item types
        /// outside these five categories never match here.
        /// </summary>
        public static bool ContainerHasSameItemType(Container container, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_name.Length < 7) return false;

            var candidateItemType = item.m_shared.m_itemType;
            var shortItemName = ItemDataMethods.SCName(item);

            bool sameType = (IsTrophie(candidateItemType) 
                && HaveMatchingItem(container, (c) => IsTrophie(c.m_shared.m_itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                || (IsTool(candidateItemType) 
                && HaveMatchingItem(container, (c) => IsTool(c.m_shared.m_itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                || (IsAmmo(candidateItemType) 
                && HaveMatchingItem(container, (c) => IsAmmo(c.m_shared.m_itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                || (IsArmor(candidateItemType) 
                && HaveMatchingItem(container, (c) => IsArmor(c.m_shared.m_itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                || (IsWeapon(candidateItemType) 
                && HaveMatchingItem(container, (c) => IsWeapon(c.m_shared.m_itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName)));

            if (sameType)
            {
                Console.instance.Print(string.Format("{0} routed because target container has same item type {1}", Localization.instance.Localize(item.m_shared.m_name), item.m_shared.m_itemType));
            }
            return sameType;
        }

        /// <summary>
        /// Stricter than ContainerHasSameItemType: the container item must have exactly the same
        /// item type. Items of type None never match.
        /// </summary>
        public static bool ContainerHasSimilarGroupItems(Container container, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_name.Length < 7) return false;
            string shortItemName = ItemDataMethods.SCName(item.m_shared.m_name);
            var itemType = item.m_shared.m_itemType;

            bool similar = itemType != ItemDrop.ItemData.ItemType.None 
                && HaveMatchingItem(container, (c) => (c.m_shared.m_itemType == itemType) 
                    && !ItemDataMethods.SCName(c).Equals(shortItemName));
            if (similar)
            {
                Console.instance.Print(string.Format("{0} routed because target container has same item type (fuzzy) {1}", Localization.instance.Localize(item.m_shared.m_name), item.m_shared.m_itemType));
            }
            return similar;
        }

        /// <summary>
        /// The candidate's short name must start with the prefix. The container item is tested on
        /// its full name against "$item_" plus that prefix. The first prefix that matches returns
        /// true.
        /// </summary>
        private static bool TestItemNamePrefix(Container container, String shortItemName, ItemDrop.ItemData item)
        {
            foreach (var prefix in prefixItemGroups)
            {
                if (shortItemName.StartsWith(prefix))
                {
                    if (HaveMatchingItem(container, (c) => c.m_shared.m_name.StartsWith("$item_" + prefix) 
                                && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                    {
                        Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item with Prefix " + prefix);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the prefix test, the container item's full name is checked with EndsWith
        /// directly, with nothing prepended.
        /// </summary>
        private static bool TestItemNamePostfix(Container container, String shortItemName, ItemDrop.ItemData item)
        {
            foreach (var postfix in postfixItemGroups)
            {
                if (shortItemName.EndsWith(postfix))
                {
                    if (HaveMatchingItem(container, (c) => c.m_shared.m_name.EndsWith(postfix) 
                               && !ItemDataMethods.SCName(c).Equals(shortItemName)))
                    {
                        Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item with Postfix " + postfix);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null key list means every key in Groups. Listed keys missing from Groups are skipped.
        /// It stops and prints at the first group that matches.
        /// </summary>
        private static bool TestConfiguredGroups(Container container, String shortItemName, ItemDrop.ItemData item, ICollection<String> grKeys = null)
        {
            foreach (var groupKey in (grKeys ?? Groups.Keys))
            {
                if (Groups.ContainsKey(groupKey))
                {
                    ISet<string> group = Groups[groupKey];
                    if (TestGroup(shortItemName, container, group))
                    {
                        Console.instance.Print(Localization.instance.Localize(item.m_shared.m_name) + " routed because target container has item from group " + groupKey + " : [" + string.Join(",", group) + "]");
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Same test as TestConfiguredGroups, but collects every matching key instead of stopping
        /// at the first one. The result is empty when nothing matches.
        /// </summary>
        private static ICollection<String> FindMatchingGroups(Container container, String shortItemName, ItemDrop.ItemData item, ICollection<String> grKeys = null)
        {
            var grKeysList = grKeys ?? Groups.Keys;
            List<String> ret = new List<string>();
            foreach (var groupKey in grKeysList)
            {
                if (Groups.ContainsKey(groupKey))
                {
                    ISet<string> group = Groups[groupKey];
                    if (TestGroup(shortItemName, container, group))
                    {
                        ret.Add(groupKey);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// True only if the candidate is a member of the group and the container holds another
        /// member. Example: group {a,b,c} with candidate a matches a container holding b, but not
        /// one holding only a.
        /// </summary>
        private static bool TestGroup(String shortItemName, Container container, ICollection<String> group)
        {
            if (group.Contains(shortItemName))
            {
                foreach (string iname in group)
                {
                    if (!iname.Equals(shortItemName)
                        && HaveMatchingItem(container, (c) => ItemDataMethods.SCName(c).Equals(iname)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan that stops at the first item satisfying the predicate. An empty inventory
        /// gives false.
        /// </summary>
        private static bool HaveMatchingItem(Container container, Func<ItemDrop.ItemData, bool> predicate)
        {
            foreach (ItemDrop.ItemData inItem in container.GetInventory().m_inventory)
            {
                if (predicate(inItem))
                    return true;
            }
            return false;
        }
        static private bool IsArmor(ItemDrop.ItemData.ItemType c)
        {
            return c == ItemDrop.ItemData.ItemType.Helmet
            || c == ItemDrop.ItemData.ItemType.Chest
            || c == ItemDrop.ItemData.ItemType.Legs
            || c == ItemDrop.ItemData.ItemType.Shoulder
            || c == ItemDrop.ItemData.ItemType.Utility;
        }

        static private bool IsWeapon(ItemDrop.ItemData.ItemType c)
        {
            return c == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || c == ItemDrop.ItemData.ItemType.Bow
            || c == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || c == ItemDrop.ItemData.ItemType.Shield;
        }

        static private bool IsTrophie(ItemDrop.ItemData.ItemType c)
        {
            return c == ItemDrop.ItemData.ItemType.Trophie;
        }
        static private bool IsTool(ItemDrop.ItemData.ItemType c)
        {
            return c == ItemDrop.ItemData.ItemType.Tool;
        }
        static private bool IsAmmo(ItemDrop.ItemData.ItemType c)
        {
            return c == ItemDrop.ItemData.ItemType.Ammo;
        }

        /// <summary>
        /// Empties the prefix set, the postfix set and Groups, so that ParseConfig can add the same
        /// group keys again.
        /// </summary>
        public static void Clear()
        {
            prefixItemGroups.Clear();
            postfixItemGroups.Clear();
            Groups.Clear();
        }
    }

}
