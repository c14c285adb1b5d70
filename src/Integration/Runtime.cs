using System;
using System.Collections.Generic;
using HarmonyLib;
using IxraRio.Core;

namespace IxraRio.Integration
{
    /// <summary>
    /// Process-wide state that integration code reads every frame from tooltip/inventory patches:
    /// current settings, the storage snapshot, the ledger, pull rules and the runtime toggle. All
    /// rarely-changing data is snapshot here instead of being re-read per item per frame.
    /// </summary>
    public static class Runtime
    {
        public static ModSettings Settings = new ModSettings();
        public static readonly StorageIndex Index = new StorageIndex();
        public static readonly ConsumptionLedger Ledger = new ConsumptionLedger();
        public static PullRules Rules = PullRules.Empty();
        public static bool ToggledOff;
        private static int s_lastNearbyLogged = -1;

        /// <summary>Set when another installed mod already provides the matching feature.</summary>
        public static Func<bool> OtherModShowsChestContents = () => false;
        public static Func<bool> OtherModShowsItemTypeAndTier = () => false;
        public static Func<bool> OtherModShowsClock = () => false;
        public static Func<bool> OtherModGridsCrops = () => false;
        public static Func<bool> OtherModRepairsArea = () => false;
        public static Func<bool> OtherModOwnsTeleportCommand = () => false;
        public static Func<bool> OtherModOwnsSlots = () => false;
        public static Func<bool> OtherModKeepsFiresLit = () => false;
        public static Func<bool> OtherModPlantsPickables = () => false;
        public static Func<bool> OtherModRecycles = () => false;

        /// <summary>
        /// The lambda reads the Rules field at call time rather than capturing one instance.
        /// </summary>
        static Runtime()
        {
            // The filter reads the current rules, so replacing the rules takes effect immediately.
            Index.CanPull = (container, item) => Rules.CanPull(container, item);
        }

        /// <summary>True when the mod affects gameplay right now.</summary>
        public static bool Active => Settings.Enabled && !ToggledOff && Player.m_localPlayer != null;

        /// <summary>True when crafting/building routing should kick in.</summary>
        public static bool CraftActive => Active && Settings.CraftFromContainers;

        /// <summary>
        /// A null rules object becomes the empty rules; the catalog and index are reset so groups
        /// and counts reflect the new rules.
        /// </summary>
        public static void SetRules(PullRules rules)
        {
            Rules = rules ?? PullRules.Empty();
            ItemCatalog.Reset();
            Index.Invalidate();
        }

        public static bool IsLocalPlayerInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            return p != null && inv != null && p.GetInventory() == inv;
        }

        /// <summary>Refresh catalog + storage index for the current player position.</summary>
        public static void EnsureFresh()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            ItemCatalog.EnsureBuilt(Rules);
            Index.RefreshInterval = Settings.RefreshInterval;
            UnityEngine.Vector3 v = p.transform.position;
            int before = Index.RefreshCount;
            Index.Update(new Vec3(v.x, v.y, v.z), Settings.Range, UnityEngine.Time.time, ContainerRegistry.Sources);
            // The refresh count changes only when Update actually rescanned; work below runs once
            // per rescan, not per call.
            if (Index.RefreshCount != before)
            {
                Perf.Rescans++;
                ContainerRegistry.Compact(); // the registry has no unregister; only a fresh scan can say what is gone
                // Logged only when the nearby count changes, to avoid repeating the same line on
                // every rescan.
                if (Settings.DebugLogging && Index.Nearby.Count != s_lastNearbyLogged)
                {
                    s_lastNearbyLogged = Index.Nearby.Count;
                    Log.Debug(string.Format("Nearby storages: {0} (of {1} loaded)", Index.Nearby.Count, ContainerRegistry.Count));
                }
            }
        }

        /// <summary>Materials available right now across available storages. itemName is the game item name,
        /// converted to the prefab name used by pull rules.</summary>
        public static int CountNearby(string itemName, int quality)
        {
            if (!Active) return 0;
            Perf.Enter();
            try
            {
                EnsureFresh();
                // Both names are passed: the game name for matching stacks and the prefab name for
                // pull rules.
                return Index.Count(itemName, ItemCatalog.PrefabFor(itemName), quality, UnityEngine.Time.frameCount);
            }
            finally
            {
                Perf.Exit();
            }
        }

        /// <summary>Tooltip-facing count of the item in nearby storages.</summary>
        public static int CountNearbyShown(string itemName)
        {
            if (!Active) return 0;
            Perf.Enter();
            try
            {
                EnsureFresh();
                return Index.CountShown(itemName, ItemCatalog.PrefabFor(itemName), UnityEngine.Time.frameCount);
            }
            finally
            {
                Perf.Exit();
            }
        }

        /// <summary>Withdraw from own containers, which the items leave for good; returns how much was actually taken.</summary>
        public static int TakeFromOwnContainers(string itemName, int amount, int quality)
        {
            // No Active check, so fallback takes still finish after the mod is toggled off while
            // the player exists.
            if (amount <= 0 || Player.m_localPlayer == null) return 0;
            EnsureFresh();
            // The final true selects the own-container path, used by deferred fallbacks.
            return Index.Take(itemName, ItemCatalog.PrefabFor(itemName), amount, quality, true);
        }

        /// <summary>Before counting: ask remote owners to load their containers that could supply this item.</summary>
        public static void PrepareFor(string itemName)
        {
            if (!Active) return;
            EnsureFresh();
            string prefab = ItemCatalog.PrefabFor(itemName);
            IReadOnlyList<IStorageSource> nearby = Index.Nearby;
            for (int i = 0; i < nearby.Count; i++)
            {
                IStorageSource c = nearby[i];
                // Quality -1 counts any quality; only containers that could actually supply the
                // item are asked to prepare.
                if (c.IsAlive && !c.IsReady && Rules.CanPull(c.PrefabName, prefab) && c.Count(itemName, -1) > 0)
                    c.Prepare();
            }
        }

        /// <summary>Per-frame update of deferred takes and shared containers.</summary>
        public static void Tick()
        {
            // Deferred takes run before shared containers in each tick.
            DeferredTakes.Tick();
            SharedContainers.Tick();
        }

        /// <summary>Withdraw from nearby storages, which the items leave for good; returns how much was actually taken.</summary>
        public static int TakeNearby(string itemName, int amount, int quality)
        {
            if (!Active || amount <= 0) return 0;
            Perf.Enter();
            try
            {
                EnsureFresh();
                return Index.Take(itemName, ItemCatalog.PrefabFor(itemName), amount, quality, false);
            }
            finally
            {
                Perf.Exit();
            }
        }

        /// <summary>Amount of the item currently stacked in the specific inventory.</summary>
        public static int CountInInventory(Inventory inv, string itemName, int quality)
        {
            if (inv == null) return 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                if (it?.m_shared == null || it.m_shared.m_name != itemName) continue;
                // A negative quality matches any quality.
                if (quality >= 0 && it.m_quality != quality) continue;
                if (it.m_worldLevel < Game.m_worldLevel) continue; // stacks below the current world level don't count
                total += it.m_stack;
            }
            return total;
        }
    }
}
