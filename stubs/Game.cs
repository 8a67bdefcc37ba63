// Stand-in for the game's types that the plug-in resolves by name: a chest (Container) on a game object
// with a network view (ZNetView) whose world record (ZDO) holds the chest's items and stored ints.
// In the global namespace, as the game declares them. No networking, items or UI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public Vector2i m_gridPos;
    }
}

public class Inventory
{
    public int m_width;
    public int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }
}

public class ZDO
{
    public readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    public List<Vector2i> m_items = new List<Vector2i>();

    public int GetInt(string key, int defaultValue)
    {
        int value;
        return m_ints.TryGetValue(key, out value) ? value : defaultValue;
    }

    public void Set(string key, int value)
    {
        m_ints[key] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    /// <summary>
    /// False on a peer that does not own the chest.
    /// </summary>
    public bool m_owner = true;

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_owner;
    }
}

public class Container : MonoBehaviour
{
    // Every stand-in prefab's vanilla size.
    public int m_width = 5;
    public int m_height = 2;
    public Inventory m_inventory;

    // Awake, Load and Save are patched: kept from inlining, since a patch on a method that the JIT
    // inlined into its caller never runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
        Load();
    }

    /// <summary>
    /// Refills the inventory from the world; an item whose slot lies outside the grid is lost.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        var items = m_inventory.GetAllItems();
        items.Clear();
        foreach (var slot in ((ZNetView)GetComponent(typeof(ZNetView))).GetZDO().m_items)
        {
            if (slot.x >= 0 && slot.y >= 0 && slot.x < m_inventory.m_width && slot.y < m_inventory.m_height)
                items.Add(new ItemDrop.ItemData { m_gridPos = slot });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ((ZNetView)GetComponent(typeof(ZNetView))).GetZDO().m_items = m_inventory.GetAllItems().ConvertAll(item => item.m_gridPos);
    }
}
