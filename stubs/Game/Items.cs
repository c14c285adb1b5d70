// Stand-in for the game's items, inventories, recipes and pieces (ItemDrop, Inventory, ObjectDB,
// Recipe, Piece, PieceTable, Skills, Vector2i, Utils, Localization): plain data, and an inventory
// that really stacks, counts and removes items on a width x height grid.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => (x, y).GetHashCode();
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Drops a stack of the item into the world.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        /// <summary>The game's numbers, which the plug-in's slot rules use as they are.</summary>
        public enum ItemType
        {
            /// <summary>
            /// The game's enum has more types than this stub, such as Customization (10) and Hands
            /// (12), so casting one of those numbers gives an unnamed value here.
            /// </summary>
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Legs = 11, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19,
            Fish = 21, TwoHandedWeaponLeft = 22, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Attack m_attack = new Attack();
            public float m_useDurabilityDrain = 1f;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public bool m_teleportable = true;
            public bool m_isDrink;
            /// <summary>Given while the item is worn.</summary>
            public StatusEffect m_equipStatusEffect;
            /// <summary>Given when the item is eaten or drunk.</summary>
            public StatusEffect m_consumeStatusEffect;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            public int m_toolTier;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// Quality is ignored here, and the maximum is always the shared m_maxDurability; the
        /// game's version adds the shared durability-per-level amount for each quality level above
        /// 1.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetDurabilityPercentage() => m_shared.m_maxDurability <= 0f ? 1f : m_durability / m_shared.m_maxDurability;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Min(m_variant, m_shared.m_icons.Length - 1)] : null;
        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>The item's description and weight.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, bool appending = false) =>
            Localization.instance.Localize(item.m_shared.m_description) + "\nWeight: " + item.GetWeight().ToString("0.0");
    }
}

/// <summary>Items on a width x height grid.</summary>
public class Inventory
{
    private readonly string m_name;
    private int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;

    /// <summary>A new item made from its prefab, at the world's level.</summary>
    public static ItemDrop.ItemData NewItem(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_worldLevel = Game.m_worldLevel;
        return item;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop.ItemData item = NewItem(prefab);
        return CanAddItem(item, stack < 0 ? item.m_stack : stack);
    }

    /// <summary>Adds a new stack of the item whose prefab has that name.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = NewItem(prefab);
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    /// <summary>Room for the whole stack: free space on stacks of the same kind plus empty cells.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData it in m_inventory)
            if (SameKind(it, item)) room += Math.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
        return room >= stack;
    }

    /// <summary>Adds the whole stack onto stacks of the same kind, then into empty cells; all or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left == 0) break;
            if (it == item || !SameKind(it, item)) continue;
            int n = Math.Min(left, it.m_shared.m_maxStackSize - it.m_stack);
            if (n <= 0) continue;
            it.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            Vector2i cell = FindEmptySlot().Value;
            ItemDrop.ItemData stack = left == item.m_stack ? item : item.Clone();
            stack.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            stack.m_gridPos = cell;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    /// <summary>Removes up to amount of an item by name, quality -1 meaning any.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData it in m_inventory.ToList())
        {
            if (amount <= 0) break;
            if (!Matches(it, name, itemQuality, worldLevelBased)) continue;
            int n = Math.Min(amount, it.m_stack);
            it.m_stack -= n;
            amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed(false, false);
    }

    private static bool Matches(ItemDrop.ItemData it, string name, int quality, bool worldLevelBased) =>
        it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && (!worldLevelBased || it.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed(false, false);
    }

    /// <summary>Tells whoever shows or saves the inventory that it changed.</summary>
    public void Changed(bool updateIcons, bool updateWeight) => m_onChanged?.Invoke();

    public void SetHeight(int height) => m_height = height;
    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public ItemDrop.ItemData GetOtherItemAt(int x, int y, ItemDrop.ItemData ignore) =>
        m_inventory.FirstOrDefault(i => i != ignore && i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>Room left on the stacks of that item.</summary>
    public int FindFreeStackSpace(string name, int worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == worldLevel).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    /// <summary>Puts amount of the item at a cell: into the cell when empty, onto a stack of the same kind there.
    /// The cell must be inside the grid unless skipValidPositionCheck.</summary>
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == null && m_inventory.Contains(item) && amount == item.m_stack)
        {
            // The whole stack moves to another cell of this inventory.
            item.m_gridPos = new Vector2i(x, y);
            Changed(true, true);
            return true;
        }
        if (at != null)
        {
            if (!SameKind(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed(true, true);
        return true;
    }

    /// <summary>Moves every item of the other inventory that fits into this one.</summary>
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            if (AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    /// <summary>Moves the other inventory's items of kinds this one already holds into this one.</summary>
    public void StackAll(Inventory fromInventory, bool message = false)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
            if (HaveItem(item.m_shared.m_name, false) && AddItem(item.Clone())) fromInventory.RemoveItem(item);
    }

    /// <summary>Takes over a dead player's inventory, each item in its cell.</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.m_inventory)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_equipped = false;
            m_inventory.Add(copy);
        }
        original.m_inventory.Clear();
        original.Changed(true, true);
        Changed(true, true);
    }

    public void Save(ZPackage pkg)
    {
        // This stub always writes a fixed format version of 1, and Load reads it back without
        // checking it; the game's Load branches on the version it reads to decide which fields
        // follow.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Reads back what Save wrote; items whose prefab is unknown are left out.</summary>
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) custom[pkg.ReadString()] = pkg.ReadString();
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null) continue;
            ItemDrop.ItemData item = NewItem(go);
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed(true, true);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

/// <summary>What using an item costs: its animation, stamina and eitr.</summary>
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina;
    public float m_attackEitr;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>A station of that name whose build range reaches the point.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        m_allStations.FirstOrDefault(s => s && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public Heightmap.Biome m_onlyInBiome;
    public bool m_cultivatedGroundOnly, m_groundOnly, m_clipGround, m_canBeRemoved = true, m_targetNonPlayerBuilt = true;
    public bool m_notOnWood, m_notOnTiltingSurface, m_notOnFloor, m_noInWater, m_allowedInDungeons;
    public EffectList m_placeEffect = new EffectList();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid);
    }
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
    /// <summary>The world key that makes this piece cost nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The amount at a quality level: the base amount at level 1, then per level.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Skills
{
    /// <summary>
    /// Only a few skills are listed here, numbered in order from 0. The game's enum has more
    /// skills, such as Blocking, Unarmed and WoodCutting, and gives Axes, Bows, Pickaxes and
    /// Crossbows other numbers, so an int cast to SkillType maps differently here.
    /// </summary>
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Pickaxes, Crossbows }
}

public static class Utils
{
    /// <summary>The prefab's name: the object's name without a "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

/// <summary>Turns $tokens into text through a plain table; an unknown token shows as itself.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // A token with no entry is left as written, including its $. The game's Localize shows a
        // missing token in square brackets instead.
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$[A-Za-z0-9_]+",
            m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }
}

