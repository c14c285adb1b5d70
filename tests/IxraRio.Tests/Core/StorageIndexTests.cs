/*
 * Drives StorageIndex with fake storage sources. Checks the order in which it takes items across
 * ready and not-ready sources, when it refreshes cached counts, and how a CanPull filter keeps a
 * container's items in place.
 */
using System.Collections.Generic;
using IxraRio.Core;
using Xunit;

namespace IxraRio.Tests.Core
{
    public class StorageIndexTests
    {
        /// <summary>
        /// A fake IStorageSource that ignores quality and counts items by name. Every removal is
        /// logged as the call that made it and the amount taken, so tests can see which path
        /// drained each source.
        /// </summary>
        private sealed class Store : IStorageSource
        {
            public Dictionary<string, int> Items = new Dictionary<string, int>();
            public readonly List<string> Calls = new List<string>();
            public bool IsAlive { get; set; } = true;
            public bool IsUsable { get; set; } = true;
            public bool IsReady { get; set; } = true;
            public Vec3 Position { get; set; }
            public string PrefabName { get; set; } = "piece_chest_wood";
            public uint Revision { get; set; }
            public int Count(string itemName, int quality) => Items.TryGetValue(itemName, out int n) ? n : 0;
            public int Take(string itemName, int amount, int quality) => Remove("Take", itemName, amount);
            public int TakeLater(string itemName, int amount, int quality) => Remove("TakeLater", itemName, amount);
            public void Prepare() { }
            /// <summary>
            /// Takes at most what is held. It bumps Revision on every removal, as the index watches
            /// this value for changes.
            /// </summary>
            private int Remove(string how, string itemName, int amount)
            {
                int got = System.Math.Min(amount, Count(itemName, -1));
                Items[itemName] = Count(itemName, -1) - got;
                Revision++;
                Calls.Add(how + " " + got);
                return got;
            }
        }

        /// <summary>
        /// Places a store on the x axis, so x is its distance from the origin used in Update.
        /// </summary>
        private static Store At(float x, int wood, bool ready = true) =>
            new Store { Position = new Vec3(x, 0, 0), Items = { ["Wood"] = wood }, IsReady = ready };

        [Fact]
        public void TakesFromReadySourcesBeforeNotReadyOnesNearestFirst()
        {
            var index = new StorageIndex();
            // The not-ready store is the nearest at distance 1 and holds 10. The ready ones hold 2
            // at distance 2 and 3 at distance 4.
            Store remote = At(1, 10, ready: false), second = At(4, 3), first = At(2, 2);
            index.Update(new Vec3(0, 0, 0), 20f, 0, new List<IStorageSource> { second, remote, first });
            // Taking 8 gives 2 from the nearer ready store, then 3 from the farther one. The
            // remaining 3 come from the not-ready store through TakeLater, although that store is
            // the closest.
            Assert.Equal(8, index.Take("Wood", "Wood", 8, -1));
            Assert.Equal(new[] { "Take 2" }, first.Calls);
            Assert.Equal(new[] { "Take 3" }, second.Calls);
            Assert.Equal(new[] { "TakeLater 3" }, remote.Calls);
            // The ready stores are empty now and readyOnly skips the not-ready one, so nothing is
            // taken.
            Assert.Equal(0, index.Take("Wood", "Wood", 1, -1, readyOnly: true));
        }

        [Fact]
        public void CountsRefreshWhenASourceRevisionChanges()
        {
            var index = new StorageIndex();
            Store store = At(1, 4);
            index.Update(new Vec3(0, 0, 0), 20f, 0, new List<IStorageSource> { store });
            Assert.Equal(4, index.Count("Wood", "Wood", -1, 1));
            store.Items["Wood"] = 9;
            // The contents changed without a Revision change, so the index still reports its
            // cached 4.
            Assert.Equal(4, index.Count("Wood", "Wood", -1, 2));
            store.Revision++;
            // The bumped Revision makes the next count read the store again and see 9.
            Assert.Equal(9, index.Count("Wood", "Wood", -1, 3));
        }

        [Fact]
        public void RulesKeepItemsInTheirContainers()
        {
            // CanPull receives the container's prefab name and the item name. It refuses every
            // item in the private chest here.
            var index = new StorageIndex { CanPull = (store, item) => store != "piece_chest_private" };
            Store open = At(1, 4), kept = At(2, 6);
            kept.PrefabName = "piece_chest_private";
            index.Update(new Vec3(0, 0, 0), 20f, 0, new List<IStorageSource> { open, kept });
            // Only the open store's 4 wood can be taken out of the 10 asked for. The private chest
            // keeps its 6.
            Assert.Equal(4, index.Take("Wood", "Wood", 10, -1));
            Assert.Equal(6, kept.Items["Wood"]);
        }
    }
}
