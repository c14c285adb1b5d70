using System;
using System.Collections.Generic;
using System.Linq;

namespace IxraRio.Core
{
    /// <summary>
    /// Matching the item catalogue against a typed query.
    /// </summary>
    public static class ItemSearch
    {
        public readonly struct Item
        {
            public readonly string SharedName;
            public readonly string Display;
            public readonly string Prefab;

            public Item(string sharedName, string display, string prefab)
            {
                SharedName = sharedName;
                Display = display;
                Prefab = prefab;
            }
        }

        /// <summary>Matches shown at once.</summary>
        public const int MaxItems = 12;

        /// <summary>
        /// The catalogue entries the query names.
        /// </summary>
        /// <remarks>
        /// An exact display or prefab name returns only its exact matches.
        /// Otherwise the entries whose display or prefab name contains the
        /// query are returned, those whose display name starts with it first,
        /// then by display name, one per shared name and at most
        /// <see cref="MaxItems"/>.
        /// </remarks>
        public static List<Item> Match(IEnumerable<Item> catalogue, string query)
        {
            // Quote characters are stripped so that a pasted quoted name still matches.
            string q = TeleportMarkerStore.Fold(TeleportMarkerStore.CleanName(query).Trim('"', '\''));
            if (q.Length == 0)
                return new List<Item>();

            var types = catalogue.Where(i => !string.IsNullOrEmpty(i.SharedName)).ToList();
            // Only entries with a shared name take part, because Distinct groups by it.
            var exact = types.Where(i => TeleportMarkerStore.Fold(i.Display) == q ||
                                         TeleportMarkerStore.Fold(i.Prefab)  == q).ToList();
            if (exact.Count > 0)
                return Distinct(exact);

            // Distinct runs after sorting, so the first-ranked entry for each shared name is kept
            // before the cap of twelve.
            return Distinct(types.Where(i => TeleportMarkerStore.Fold(i.Display).Contains(q) ||
                                TeleportMarkerStore.Fold(i.Prefab).Contains(q))
                    .OrderBy(i => TeleportMarkerStore.Fold(i.Display).StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
                    .ThenBy(i => i.Display, StringComparer.OrdinalIgnoreCase)
                    .ToList())
                    .Take(MaxItems)
                    .ToList();
        }

        private static List<Item> Distinct(List<Item> items)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // HashSet.Add is false for a repeat, so only the first of each shared name passes.
            return items.Where(i => seen.Add(i.SharedName)).ToList();
        }
    }
}
