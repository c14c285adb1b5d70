/*
 * Keeps the known containers as storage sources: a list for iteration and a reference-keyed map
 * for lookup by container, which Register, Unregister, Compact and Clear keep in step. Clear also
 * empties the pending ownership requests and deferred takes.
 */
using System.Collections.Generic;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    public static class ContainerRegistry
    {
        /// <summary>
        /// Register is the only method that adds to this list, so every entry is a ContainerSource;
        /// Compact relies on that for its cast.
        /// </summary>
        private static readonly List<IStorageSource> s_sources = new List<IStorageSource>(256);
        private static readonly Dictionary<Container, ContainerSource> s_byContainer = new Dictionary<Container, ContainerSource>(256, ReferenceComparer<Container>.Instance);

        public static IReadOnlyList<IStorageSource> Sources { get { return s_sources; } }
        public static int Count { get { return s_sources.Count; } }

        public static void Register(Container c)
        {
            // Null and already-registered containers are ignored, so a container never gets two
            // sources.
            if (c == null || s_byContainer.ContainsKey(c)) return;
            ContainerSource src = new ContainerSource(c);
            s_byContainer[c] = src;
            s_sources.Add(src);
        }

        public static bool TryGet(Container c, out ContainerSource src)
        {
            src = null;
            return c != null && s_byContainer.TryGetValue(c, out src);
        }

        public static void Unregister(Container c)
        {
            if (c == null || !s_byContainer.TryGetValue(c, out ContainerSource src)) return;
            s_byContainer.Remove(c);
            // List.Remove scans the sources linearly.
            s_sources.Remove(src);
        }

        // Drops the entries whose container has been destroyed.
        public static void Compact()
        {
            // Compacts in place and keeps order: with [A, destroyed, B], A stays at 0, B moves to
            // 1, and everything from index 2 on is removed.
            int write = 0;
            for (int read = 0; read < s_sources.Count; read++)
            {
                ContainerSource src = (ContainerSource)s_sources[read];
                // Unity's == null is true for a container that has been destroyed.
                if (src.Container == null)
                {
                    s_byContainer.Remove(src.Container);
                    continue;
                }
                s_sources[write++] = src;
            }
            if (write < s_sources.Count) s_sources.RemoveRange(write, s_sources.Count - write);
        }

        public static void Clear()
        {
            s_sources.Clear();
            s_byContainer.Clear();
            OwnershipRequests.Clear();
            DeferredTakes.Clear();
        }
    }
}
