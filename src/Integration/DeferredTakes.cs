using System.Collections.Generic;
using IxraRio.Core;

namespace IxraRio.Integration
{
    /// <summary>Takes from containers that are not ready yet. Each take completes once its container
    /// becomes ready, or falls back to the player's own containers.</summary>
    public static class DeferredTakes
    {
        /// <summary>
        /// Seconds of game time a take waits for its container to become ready before falling back
        /// to the player's own containers.
        /// </summary>
        public const float Timeout = 5f;
        private sealed class Entry { public ContainerSource Source; public string Name; public int Quality; public int Amount; public float Deadline; public bool Denied; }
        private static readonly List<Entry> s_entries = new List<Entry>();

        public static int Pending { get { return s_entries.Count; } }

        public static void Add(ContainerSource source, string itemName, int quality, int amount)
        {
            s_entries.Add(new Entry
                { Source = source, Name = itemName, Quality = quality, Amount = amount, Deadline = UnityEngine.Time.time + Timeout });
        }

        /// <summary>Amount reserved for (source, item, quality).</summary>
        public static int Reserved(ContainerSource source, string itemName, int quality)
        {
            int n = 0;
            foreach (Entry e in s_entries)
                if (e.Source == source && e.Name == itemName && (quality < 0 || e.Quality < 0 || e.Quality == quality)) n += e.Amount;
            return n;
        }

        /// <summary>Marks every take from this container as denied, so the next tick falls back.</summary>
        public static void OnDenied(Container container)
        {
            foreach (Entry e in s_entries)
                if (e.Source.Container == container) e.Denied = true;
        }

        /// <summary>Completes takes whose container is ready; denied, gone or timed-out takes fall back
        /// to the player's own containers.</summary>
        public static void Tick()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be visited.
            for (int i = s_entries.Count - 1; i >= 0; i--)
            {
                Entry e = s_entries[i];
                // A ready container may hold less than was reserved; the shortfall is taken from
                // own containers before the entry is dropped.
                if (e.Source.IsAlive && e.Source.IsReady) { e.Amount -= e.Source.Take(e.Name, e.Amount, e.Quality); if (e.Amount > 0) Fallback(e); }
                else if (e.Denied || !e.Source.IsAlive || UnityEngine.Time.time > e.Deadline) Fallback(e);
                else continue;
                s_entries.RemoveAt(i);
            }
        }

        private static void Fallback(Entry e)
        {
            int taken = Runtime.TakeFromOwnContainers(e.Name, e.Amount, e.Quality);
            // Fallback can also come up short; the rest is only logged, never re-queued.
            if (taken < e.Amount)
                Log.Warn(string.Format("Could only collect {0}/{1} {2}: a chest near another player was opened before it could be used.", taken, e.Amount, e.Name));
        }

        public static void Clear() { s_entries.Clear(); }
    }
}
