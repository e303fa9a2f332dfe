// Stand-in for the game's items and inventories (ItemDrop.ItemData, Inventory): plain data and the
// game's stacking rules, with the ctrl+click move that the plugin patches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Trophie, TwoHandedWeapon, Shoulder, Utility, Tool }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
            public Sprite m_icon;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equiped;
        public GameObject m_dropPrefab;

        public Sprite GetIcon() => m_shared.m_icon;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    readonly int m_width;
    readonly int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);

    /// <summary>
    /// True when the whole stack fits into the stacks of the same item and the free slots.
    /// </summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        var room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
            + (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= item.m_stack;
    }

    /// <summary>
    /// Fills the stacks of the same item, then free slots; adds nothing when the whole stack does not
    /// fit.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        var left = item.m_stack;
        foreach (var stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            var moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var slot = item.Clone();
            slot.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>
    /// The game's move of a ctrl+clicked stack into this inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
}
