// Stand-in for the game's items (ItemDrop, Inventory, ObjectDB, recipes, cooking stations, effects), written for
// this project: items have their shared data, inventories really hold, stack, weigh and save them.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Helmet = 6, Chest = 7, Customization = 10, Legs = 11, Misc = 16, Shoulder = 17,
            TwoHandedWeaponLeft = 22, Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_value;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public bool m_useDurability;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_armor, m_armorPerLevel;
            public float m_movementModifier;
            public float m_maxAdrenaline;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetArmor() => m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>
        /// The crafting and worldLevel arguments are ignored here, and the lines are fixed English
        /// text, unlike the game's tooltip, which is localized and far fuller.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showValue = true)
        {
            SharedData s = item.m_shared;
            string text = s.m_description;
            if (s.m_foodBurnTime > 0f)
                text += "\nHealth: " + s.m_food + "\nStamina: " + s.m_foodStamina + (s.m_foodEitr > 0f ? "\nEitr: " + s.m_foodEitr : "")
                    + "\nDuration: " + Mathf.CeilToInt(s.m_foodBurnTime / 60f) + "m";
            if (s.m_useDurability) text += "\nDurability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel));
            if (s.m_armor > 0f) text += "\nArmor: " + item.GetArmor();
            text += "\nWeight: " + item.GetWeight();
            if (showValue && s.m_value > 0) text += "\nValue: " + s.m_value * (stackOverride > 0 ? stackOverride : item.m_stack);
            return text;
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride, true);
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject)) ?? gameObject;
    }

    /// <summary>Puts the item into the world as its own prefab, carrying the given stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The background sprite is ignored here, unlike the game's Inventory, which keeps it for the
    /// inventory's grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData i in m_inventory) w += i.GetWeight();
        return w;
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    /// <summary>Tops up stacks of the same item first, then takes the first free slot; false when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (left == 0) break;
            if (i == item || i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality) continue;
            int take = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            if (take > 0) { i.m_stack += take; left -= take; }
        }
        if (left == 0) return true;
        Vector2i? slot = FindEmptySlot();
        if (slot == null) { item.m_stack = left; return false; }
        item.m_stack = left;
        return AddItem(item, slot.Value.x, slot.Value.y);
    }

    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (i.m_shared.m_name != name) continue;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack == 0) m_inventory.Remove(i);
        }
    }

    /// <summary>
    /// Unlike the game's Inventory, no format version is written ahead of the count, so these bytes
    /// do not follow the game's save layout and only this stub's Load reads them back.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Reads back what Save wrote; items whose prefab the ObjectDB does not know are left out.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(go => go != null && go.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect at the point, attached to the parent where the effect asks for it.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // The scale and variant arguments are ignored here; the game's EffectList scales what it
        // spawns and skips effects meant for another variant.
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
