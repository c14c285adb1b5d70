/*
 * Builds the tooltip text that lists a container's items when the local player hovers it. Describe
 * checks the settings, another mod, access and wards, then looks the container up in
 * ContainerRegistry. It returns cached text while the source's data revision, the settings object
 * and the settings revision are all unchanged. On a miss, Build groups the inventory by item
 * token, sorts the groups, and formats the entry, overflow and capacity lines through Format,
 * which falls back to default formats. The grouping map, sorted list and builder are shared static
 * buffers, so calls must run one at a time; Reset drops the cache and re-arms the one-time
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    // Chest/container contents shown on hover.
    public static class ContainerContents
    {
        /// <summary>
        /// Keyed by object identity; it holds at most a little over 512 entries because Describe
        /// clears it wholesale past that size.
        /// </summary>
        private static readonly Dictionary<Container, Cached> s_cache = new Dictionary<Container, Cached>(ReferenceComparer<Container>.Instance);
        /// <summary>
        /// Scratch map from item token to its running totals, cleared at the start of every Build.
        /// </summary>
        private static readonly Dictionary<string, Entry> s_byName = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private static readonly List<Entry> s_sorted = new List<Entry>();
        private static readonly StringBuilder s_sb = new StringBuilder(256);
        /// <summary>
        /// Each warning is logged only once until Reset.
        /// </summary>
        private static bool s_warnedFormat;
        private static bool s_warnedOtherMod;
        /// <summary>
        /// When this delegate is null, Describe shows nothing.
        /// </summary>
        private static readonly Func<Container, long, bool> s_checkAccess = Reflect.InstanceFunc<Container, long, bool>("CheckAccess");

        /// <summary>
        /// Totals for one item token across all its stacks; Label is the localized name used both
        /// for display and for sorting by name.
        /// </summary>
        private sealed class Entry
        {
            public string Name;
            public string Label;
            public int Amount;
            public float Weight;
            public int Value;
        }

        /// <summary>
        /// Settings is compared by reference, so a replaced settings object invalidates the entry
        /// even when its Revision matches.
        /// </summary>
        private struct Cached
        {
            public uint Revision;
            public int SettingsRevision;
            public ModSettings Settings;
            public string Text;
        }

        public static string Describe(Container container)
        {
            ModSettings s = Runtime.Settings;
            if (!s.Enabled || !s.ShowContentsOnHover) return null;
            if (container == null) return null;

            // When another mod already lists chest contents, nothing is returned, so the tooltip
            // carries only one list.
            if (Runtime.OtherModShowsChestContents())
            {
                if (!s_warnedOtherMod)
                {
                    s_warnedOtherMod = true;
                    Log.Warn("AzuHoverStats is also listing chest contents; IxraRio' list is skipped. " +
                             "Turn off 'Show Chest Contents' in AzuHoverStats (or remove it) to use ours.");
                }
                return null;
            }

            Player player = Player.m_localPlayer;
            if (player == null) return null;
            if (s_checkAccess == null || !s_checkAccess(container, player.GetPlayerID())) return null;
            // Guard stone checked with a radius of 0.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false)) return null;

            // Only registered containers with a live net view get a list; the registry's source
            // also supplies the data revision used by the cache.
            if (!ContainerRegistry.TryGet(container, out ContainerSource source) || !source.IsAlive) return null;

            // Recomputed only when the items or the settings change.
            Inventory inv = container.GetInventory();
            uint dataRev = source.Revision;
            // Example: revision 7 was cached and is still 7 with the same settings, so the cached
            // text is returned, which may be null for an empty container.
            if (s_cache.TryGetValue(container, out Cached c) && c.Revision == dataRev &&
                ReferenceEquals(c.Settings, s) && c.SettingsRevision == s.Revision)
            {
                return c.Text;
            }

            // Size bound: once more than 512 containers are cached, every cached text is dropped
            // and rebuilt on demand.
            if (s_cache.Count > 512) s_cache.Clear();
            Perf.Enter();
            // Perf.Exit runs in finally, so the counter stays balanced even if Build throws.
            try
            {
                string text = Build(inv, s);
                s_cache[container] = new Cached { Revision = dataRev, Settings = s, SettingsRevision = s.Revision, Text = text };
                return text;
            }
            finally { Perf.Exit(); }
        }

        /// <summary>
        /// Returns null for an inventory with no named items; otherwise every line, including the
        /// first, starts with a newline.
        /// </summary>
        private static string Build(Inventory inv, ModSettings s)
        {
            s_byName.Clear();
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData it = items[i];
                string name = it?.m_shared?.m_name;
                if (string.IsNullOrEmpty(name)) continue;
                // The label is localized once per token, when the token is first seen.
                if (!s_byName.TryGetValue(name, out Entry e)) s_byName[name] = e = new Entry { Name = name, Label = Localize(name) };
                e.Amount += it.m_stack;
                // Weight and value scale with stack size: 4 items weighing 2.5 each add 10.
                e.Weight += it.m_shared.m_weight * it.m_stack;
                e.Value += it.m_shared.m_value * it.m_stack;
            }
            if (s_byName.Count == 0) return null;

            s_sorted.Clear();
            s_sorted.AddRange(s_byName.Values);
            // Numeric keys descending, names ascending (flipped when ascending is set); ties by name.
            s_sorted.Sort((a, b) =>
            {
                int c;
                switch (s.HoverSortBy)
                {
                    case ContentsSort.Name: c = string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase); break;
                    case ContentsSort.Weight: c = a.Weight.CompareTo(b.Weight); break;
                    case ContentsSort.Value: c = a.Value.CompareTo(b.Value); break;
                    default: c = a.Amount.CompareTo(b.Amount); break;
                }
                // Negating numeric keys makes descending the default; amounts 5 and 3 compare to
                // 1, which is flipped to -1, so 5 comes first. The ascending flag flips any key
                // once more.
                if (s.HoverSortBy != ContentsSort.Name) c = -c;
                if (s.HoverSortAscending) c = -c;
                return c != 0 ? c : string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase);
            });

            s_sb.Clear();
            // A negative maximum shows all entries, and 0 is raised to 1. With 10 groups and a
            // maximum of 4, four lines are shown and the overflow line reports 6.
            int shown = s.HoverMaxItems < 0 ? s_sorted.Count : Math.Min(Math.Max(1, s.HoverMaxItems), s_sorted.Count);
            for (int i = 0; i < shown; i++)
            {
                s_sb.Append('\n').Append(Format(s.HoverEntryFormat,
                    ModSettings.DefaultEntryFormat, s_sorted[i].Amount, s_sorted[i].Label));
            }
            if (s_sorted.Count > shown && !string.IsNullOrEmpty(s.HoverOverflowFormat))
                s_sb.Append('\n').Append(Format(s.HoverOverflowFormat, ModSettings.DefaultOverflowFormat, s_sorted.Count - shown));
            // The capacity line compares used slots with the grid size; an 8x4 grid gives 32.
            if (!string.IsNullOrEmpty(s.HoverCapacityFormat))
            {
                s_sb.Append('\n').Append(Format(s.HoverCapacityFormat, ModSettings.DefaultCapacityFormat,
                    inv.NrOfItems(), inv.GetWidth() * inv.GetHeight()));
            }
            return s_sb.ToString();
        }

        /// <summary>
        /// Formats with up to two arguments; a malformed user format falls back to the default
        /// format, with a warning only the first time.
        /// </summary>
        private static string Format(string format, string fallback, object a, object b = null)
        {
            try { return string.Format(format, a, b); }
            catch (FormatException)
            {
                if (!s_warnedFormat)
                {
                    s_warnedFormat = true;
                    Log.Warn("Invalid hover format '" + format + "': using the default.");
                }
                return string.Format(fallback, a, b);
            }
        }

        /// <summary>
        /// Falls back to the raw token when localization is unavailable or throws.
        /// </summary>
        private static string Localize(string token)
        {
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        /// <summary>
        /// s_byName and s_sorted are left as they are, since Build clears them before use.
        /// </summary>
        public static void Reset()
        {
            s_cache.Clear();
            s_warnedFormat = false;
            s_warnedOtherMod = false;
        }
    }
}
