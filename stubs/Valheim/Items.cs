// Stand-in for Valheim's items, pieces and prefab databases (ObjectDB, ItemDrop, Inventory, Piece, EffectList...): plain data lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

/// <summary>
/// Keeps prefab lookups, inventory contents and effect lists as plain lists: lookups scan by name
/// or hash, inventory changes fire m_onChanged, and effects spawn by instantiating each enabled
/// prefab at one point.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(NoInlining)] void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public PieceTable m_buildPieces;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // Adds a new stack made from the prefab's ItemDrop data.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        // Unlike the game's grid inventory, there is no size limit and no merging into an existing
        // stack: each successful call appends a new entry.
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        m_inventory.Add(item);
        m_onChanged?.Invoke();
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; public bool m_recover = true; }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }

public class ZSFX : MonoBehaviour { }

public class EffectList
{
    public class EffectData { public GameObject m_prefab; public bool m_enabled = true, m_attach; }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns every enabled prefab at the position; m_attach ones are parented to baseParent.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> spawned = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            spawned.Add(go);
        }
        return spawned.ToArray();
    }
}
