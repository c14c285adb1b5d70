/*
 * Builds a map from shared item names to prefab names and a set of named item groups from the
 * loaded item database, then hands the groups to the pull rules. EnsureBuilt does the work only
 * when the database instance or its item count changes, so Runtime.EnsureFresh can call it on
 * every refresh. Reset clears the build markers, which forces the next call to rebuild.
 * BuildGroups sorts each item by its shared data, using the smelter recipes for the ore, metal and
 * wood sets and the cultivator's pieces for crops and seeds. One item can be in several groups,
 * such as All, Fish and Food.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    /// <summary>
    /// Predefined pull groups derived from the game's prefabs, so groups track game updates
    /// instead of going stale: Food/Potion/Fish/Trophy/Equipment from item data, smelting sets from
    /// the smelter recipes, "All" as a catch-all.
    /// </summary>
    public static class ItemCatalog
    {
        /// <summary>Shared item name -> prefab name. Smelter recipes and pickables reference items by
        /// shared name, while pull rules are keyed by prefab name.</summary>
        private static readonly Dictionary<string, string> s_prefabByName = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The database instance and item count from the last build; null and -1 mean nothing has
        /// been built yet.
        /// </summary>
        private static ObjectDB s_builtFor;
        private static int s_builtCount = -1;

        public static bool EnsureBuilt(PullRules rules)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) return false;
            // The map is rebuilt for a new ObjectDB instance or a different item count. If both
            // are the same, the call returns false and leaves the map as it is.
            if (db == s_builtFor && db.m_items.Count == s_builtCount) return false; // rebuilt only when the item database changes
            s_prefabByName.Clear();
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                string disp = go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                // First registration wins when several prefabs share a name.
                if (!string.IsNullOrEmpty(disp) && !s_prefabByName.ContainsKey(disp)) s_prefabByName[disp] = Utils.GetPrefabName(go);
            }
            s_builtFor = db;
            s_builtCount = db.m_items.Count;

            // The build markers are already set at this point. If building the groups throws, the
            // warning is logged and nothing is retried until the database changes or Reset runs. A
            // null rules object still gets the name map built.
            try { rules?.SetPredefinedGroups(BuildGroups(db)); }
            catch (Exception e) { Log.Warn("Could not build predefined groups: " + e.Message); }
            return true;
        }

        /// <summary>Prefab name for a game item (shared name); falls through unchanged.</summary>
        public static string PrefabFor(string sharedName)
        {
            // A null or unknown name comes back as given, so a shared name with no registered
            // prefab is used unchanged as the rule key.
            return sharedName != null && s_prefabByName.TryGetValue(sharedName, out string p) ? p : sharedName;
        }

        /// <summary>Forget all derived data; groups rebuild on the next refresh.</summary>
        public static void Reset() { s_prefabByName.Clear(); s_builtFor = null; s_builtCount = -1; }

        private static Dictionary<string, HashSet<string>> BuildGroups(ObjectDB db)
        {
            var groups = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // The local helper creates a group's set on first use, so groups with no members never
            // appear. The sets also drop repeated prefabs.
            void Add(string g, string prefab)
            {
                if (!groups.TryGetValue(g, out HashSet<string> set)) groups[g] = set = new HashSet<string>(StringComparer.Ordinal);
                set.Add(prefab);
            }

            // Derive the smelting sets from the smelter recipes (three-way split: ores are the smelter
            // inputs, charcoal-kiln inputs are wood, metals are the smelter outputs) instead of a
            // hardcoded name list that drifts when a content update adds or renames a material.
            var smeltInputs = new HashSet<string>(StringComparer.Ordinal);
            var smeltOutputs = new HashSet<string>(StringComparer.Ordinal);
            // This set starts with one fixed shared name, so that item counts as wood even if no
            // kiln recipe lists it.
            var kilnInputs = new HashSet<string>(StringComparer.Ordinal) { "$item_elderbark" };
            // Without a scene, the recipe sets stay empty, so Ores and Metals get no members, and
            // Woods gets only the seeded name.
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
                foreach (string smelter in new[] { "smelter", "blastfurnace", "charcoal_kiln" })
                {
                    Smelter s = scene.GetPrefab(smelter)?.GetComponent<Smelter>();
                    if (s?.m_conversion == null) continue;
                    foreach (Smelter.ItemConversion c in s.m_conversion)
                    {
                        string from = c?.m_from?.m_itemData?.m_shared?.m_name;
                        string to = c?.m_to?.m_itemData?.m_shared?.m_name;
                        // Smelter and blast furnace recipes fill both the input and output sets,
                        // while the kiln fills only the wood set. An item that is one recipe's
                        // output and another recipe's input ends up in both Ores and Metals.
                        if (smelter == "charcoal_kiln")
                        {
                            if (from != null) kilnInputs.Add(from);
                        }
                        else
                        {
                            if (from != null) smeltInputs.Add(from);
                            if (to != null) smeltOutputs.Add(to);
                        }
                    }
                }

            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null) continue;
                ItemDrop.ItemData.SharedData sh = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (sh == null) continue;
                string p = Utils.GetPrefabName(prefab);

                Add("All", p);
                // Food needs both food and stamina above zero. Food above zero with stamina at
                // zero counts as Potion. Food at 0, or negative stamina, puts the item in neither
                // group.
                if (sh.m_food > 0 && sh.m_foodStamina > 0) Add("Food", p);
                else if (sh.m_food > 0 && sh.m_foodStamina == 0) Add("Potion", p);
                if (sh.m_itemType == ItemDrop.ItemData.ItemType.Fish) Add("Fish", p);

                switch (sh.m_itemType)
                {
                    // The recipe sets hold shared names, so membership is tested on m_name while
                    // the group stores the prefab name.
                    case ItemDrop.ItemData.ItemType.Material:
                        if (smeltInputs.Contains(sh.m_name)) Add("Ores", p);
                        if (smeltOutputs.Contains(sh.m_name)) Add("Metals", p);
                        if (kilnInputs.Contains(sh.m_name)) Add("Woods", p);
                        break;
                    case ItemDrop.ItemData.ItemType.Trophy:
                        bool boss = false;
                        // This is a case-insensitive suffix match on the shared name: a trophy
                        // whose name ends with one of the listed strings goes to Boss Trophy
                        // instead of Trophy.
                        foreach (string b in s_bossTrophies)
                            if (sh.m_name.EndsWith(b, StringComparison.OrdinalIgnoreCase)) { boss = true; break; }
                        Add(boss ? "Boss Trophy" : "Trophy", p);
                        break;
                    case ItemDrop.ItemData.ItemType.Torch:
                        Add("Equipment", p);
                        break;
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                        // Weapons are grouped by skill. A skill with no mapping returns null, and
                        // the weapon then joins no weapon group.
                        string wg = SkillGroup(sh.m_skillType);
                        if (wg != null) Add(wg, p);
                        break;
                }
            }

            AddCropsAndSeeds(db, Add);
            return groups;
        }

        /// <summary>Cultivator plants grouped by their seed item: Crops when a harvest yields several,
        /// Seeds otherwise.</summary>
        private static void AddCropsAndSeeds(ObjectDB db, Action<string, string> add)
        {
            PieceTable cultivator = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (cultivator?.m_pieces == null) return;
            foreach (GameObject go in cultivator.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                // Only pieces built from exactly one resource are used, and that resource is taken
                // as the seed.
                if (piece?.m_resources == null || piece.m_resources.Length != 1) continue;
                ItemDrop seed = piece.m_resources[0].m_resItem;
                if (seed == null) continue;
                Plant plant = go.GetComponent<Plant>();
                // Only the first grown prefab is checked. A plant with none, or whose grown form
                // has no Pickable, is skipped.
                GameObject grown = plant?.m_grownPrefabs != null && plant.m_grownPrefabs.Length > 0 ? plant.m_grownPrefabs[0] : null;
                Pickable pickable = grown != null ? grown.GetComponent<Pickable>() : null;
                if (pickable == null) continue;
                // The seed item's prefab name goes into the group, not the plant's. A pickable
                // amount of 3 puts the seed in Crops, and an amount of 1 puts it in Seeds.
                add(pickable.m_amount > 1 ? "Crops" : "Seeds", Utils.GetPrefabName(seed.gameObject));
            }
        }

        private static string SkillGroup(Skills.SkillType t)
        {
            switch (t)
            {
                case Skills.SkillType.Swords: return "Swords";
                case Skills.SkillType.Bows: return "Bows";
                case Skills.SkillType.Crossbows: return "Crossbows";
                case Skills.SkillType.Axes: return "Axes";
                case Skills.SkillType.Clubs: return "Clubs";
                case Skills.SkillType.Knives: return "Knives";
                case Skills.SkillType.Pickaxes: return "Pickaxes";
                case Skills.SkillType.Polearms: return "Polearms";
                case Skills.SkillType.Spears: return "Spears";
                default: return null;
            }
        }

        private static readonly string[] s_bossTrophies = { "eikthyr", "elder", "bonemass", "dragonqueen", "goblinking", "seekerqueen" };

    }
}
