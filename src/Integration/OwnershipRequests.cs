using System.Collections.Generic;

namespace IxraRio.Integration
{
    /// <summary>
    /// Containers whose ownership was requested, with the time of the request. Entries for
    /// destroyed containers or requests older than the expiry are pruned as the set grows.
    /// </summary>
    internal static class OwnershipRequests
    {
        /// <summary>
        /// Seconds after which a request is dropped on the next prune.
        /// </summary>
        private const float Forget = 300f;

        /// <summary>
        /// Keyed by reference, so Unity's overridden equality for destroyed objects does not merge
        /// or lose entries.
        /// </summary>
        private static readonly Dictionary<Container, float> s_pending = new Dictionary<Container, float>(ReferenceComparer<Container>.Instance);

        public static void Add(Container c)
        {
            // Pruning runs only once more than 64 entries exist, keeping Add cheap in the common
            // case.
            if (s_pending.Count > 64) Prune();
            // Re-adding a container refreshes its request time.
            s_pending[c] = UnityEngine.Time.time;
        }

        public static bool IsPending(Container c)
        {
            return s_pending.ContainsKey(c);
        }

        /// <summary>
        /// True only if a request was pending; the entry is removed either way.
        /// </summary>
        public static bool Consume(Container c)
        {
            return s_pending.Remove(c);
        }

        public static void Clear()
        {
            s_pending.Clear();
        }

        private static readonly List<Container> s_scratch = new List<Container>();

        private static void Prune()
        {
            s_scratch.Clear();
            foreach (var kv in s_pending)
                if (kv.Key == null || UnityEngine.Time.time - kv.Value > Forget) s_scratch.Add(kv.Key);
            // Removal is done after the loop because the dictionary cannot change while it is
            // enumerated.
            foreach (Container c in s_scratch) s_pending.Remove(c);
            s_scratch.Clear();
        }
    }
}
