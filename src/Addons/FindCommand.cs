/*
 * Handles a console command that searches nearby containers for an item and makes the ones holding
 * it glow. Run matches the typed words against a catalogue built from ObjectDB, scans registered
 * container sources within a clamped range, and passes the nearest hits to Glow, which records
 * them in a shared list. Tick must keep being called from elsewhere, because it applies, pulses
 * and later resets the material colours. A glow only shows while Tick runs. Options supplies tab
 * completion from the localized names of items found in nearby containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons
{
    /// <summary>
    /// /find: `/find copper ore` makes every container within FindRange holding it glow for
    /// FindGlowSeconds. Items are matched by their internal, localized and prefab names; containers
    /// you may not look into are skipped.
    /// </summary>
    internal static class FindCommand
    {
        /// <summary>
        /// Shader property IDs are looked up once and reused. Tick sets both through MaterialMan
        /// for each glowing object and resets both when the glow ends.
        /// </summary>
        private static readonly int s_emission = Shader.PropertyToID("_EmissionColor");
        private static readonly int s_tint = Shader.PropertyToID("_Color");
        /// <summary>
        /// Delegate to the container's non-public access check. It can be null, and MayLookInside
        /// then lets the container through.
        /// </summary>
        private static readonly System.Func<Container, long, bool> s_checkAccess =
            Reflect.InstanceFunc<Container, long, bool>("CheckAccess");
        /// <summary>
        /// Holds each glowing object with the unscaled times its glow began and ends. Glow adds or
        /// refreshes entries, and Tick removes entries that have expired or whose object is
        /// destroyed.
        /// </summary>
        private static readonly List<(GameObject go, float start, float until)> s_glowing =
            new List<(GameObject go, float start, float until)>();
        /// <summary>
        /// Earliest unscaled time for the next Tick update. Run sets it to zero so a new glow
        /// appears on the next Tick instead of waiting up to 0.1 s.
        /// </summary>
        private static float s_nextPulse;
        /// <summary>
        /// Stops the console command from being created twice if Register is called again.
        /// </summary>
        private static bool s_registered;

        /// <summary>
        /// Caps how many containers one search lights. Hits are sorted by distance first, so the
        /// nearest 64 glow.
        /// </summary>
        public const int MaxGlowing = 64;

        // --- command ------------------------------------------------------------------------------
        public static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            new Terminal.ConsoleCommand("find", "<item> - containers around you holding that item glow for a few seconds (e.g. /find copper ore)",
                Run, optionsFetcher: Options, alwaysRefreshTabOptions: true);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            var term = args.Context;
            // Every reply is prefixed with the command name. With a null terminal context the
            // output is dropped.
            void Say(string text) { term?.AddString("<color=#FFD27F>/find</color> " + text); }

            var s = Runtime.Settings;
            var me = Player.m_localPlayer;
            if (!s.Enabled || !s.FindItems) { Say("is switched off (0 - Features → FindItems)."); return; }
            if (me == null || ObjectDB.instance == null) { Say("works once you are in a world."); return; }

            // Args[0] is the command word, so the rest is joined back into the phrase: '/find
            // copper ore' gives 'copper ore'.
            var wanted = string.Join(" ", args.Args.Skip(1));
            var found = ItemSearch.Match(Catalogue(), wanted);
            if (wanted.Trim().Length == 0) { Say("which item? e.g. /find copper ore"); return; }
            if (found.Count == 0) { Say("no item called '" + wanted.Trim() + "'."); return; }

            var origin = me.transform.position;
            // The configured range is held to 5..300 m, so a setting of 1000 searches 300 m.
            var range = Mathf.Clamp(s.FindRange, 5f, 300f);
            // The player ID falls back to 0 when there is no Game instance.
            var player = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

            var hits = new List<(Container c, float dist, int count)>();
            var byName = new Dictionary<string, (int count, int containers)>();
            foreach (var source in ContainerRegistry.Sources)
            {
                // Only live ContainerSource entries are searched. Other source kinds in the
                // registry are skipped.
                if (!(source is ContainerSource cs) || !cs.IsAlive) continue;
                var c = cs.Container;
                var dist = Vector3.Distance(origin, c.transform.position);
                if (dist > range) continue;
                if (!MayLookInside(c, player)) continue;

                var inv = c.GetInventory();
                var count = 0;
                // One phrase can match several catalogue items. Their counts are summed per
                // container, while byName keeps each item's total and how many times it was found
                // in a container.
                foreach (var item in found)
                {
                    var n = inv.CountItems(item.SharedName, -1, false);
                    if (n <= 0) continue;
                    count += n;
                    byName.TryGetValue(item.Display, out var agg);
                    byName[item.Display] = (agg.count + n, agg.containers + 1);
                }
                if (count > 0) hits.Add((c, dist, count));
            }

            // A single match is shown by its display name. Otherwise the phrase is quoted with the
            // match count, so 'ore' matching 5 items reads "'ore' (5 items)".
            var what = found.Count == 1 ? found[0].Display : $"'{wanted.Trim()}' ({found.Count} items)";
            if (hits.Count == 0) { Say($"no container within {range:0} m holds <b>{what}</b>."); return; }

            // Sorted nearest first, so hits[0] supplies the reported nearest distance and the glow
            // cap keeps the closest containers.
            hits.Sort((a, b) => a.dist.CompareTo(b.dist));
            var now = Time.unscaledTime;
            // The glow lasts the configured seconds held to 1..30. It uses unscaled time, so
            // pausing or changing the time scale does not change its length.
            var until = now + Mathf.Clamp(s.FindGlowSeconds, 1f, 30f);
            foreach (var h in hits.Take(MaxGlowing)) Glow(GlowTarget(h.c), now, until);
            s_nextPulse = 0f;

            var total = hits.Sum(h => h.count);
            Say($"<b>{what}</b>: {total} in {hits.Count} {(hits.Count == 1 ? "container" : "containers")}, " +
                $"nearest {hits[0].dist:0} m (glowing for {s.FindGlowSeconds:0} s).");
            // When several items matched, a breakdown of up to six items with the largest totals
            // follows the summary.
            if (found.Count > 1)
            {
                foreach (var row in byName.OrderByDescending(t => t.Value.count).Take(6))
                    term?.AddString($"  {row.Key}: {row.Value.count} <color=#AAAAAA>in {row.Value.containers}</color>");
            }
        }

        /// <summary>
        /// Inside someone else's guard-stone ward the contents cannot be taken, so they are not listed.
        /// </summary>
        private static bool MayLookInside(Container c, long me)
        {
            // A container that checks guard stones is hidden when the player lacks ward access at
            // its position. This runs before the container's own access check.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false)) return false;
            return s_checkAccess == null || s_checkAccess(c, me);
        }

        /// <summary>The object to light up: the container's root override when it has one.</summary>
        private static GameObject GlowTarget(Container c)
        {
            return c.m_rootObjectOverride != null ? c.m_rootObjectOverride.gameObject : c.gameObject;
        }

        // --- glow ---------------------------------------------------------------------------------
        private static void Glow(GameObject go, float start, float until)
        {
            // Nothing is queued if the object is gone or MaterialMan is missing, since Tick could
            // not colour it.
            if (go == null || MaterialMan.instance == null) return;
            // Finding an object that is already glowing restarts its timer instead of adding a
            // second entry.
            for (var i = 0; i < s_glowing.Count; i++)
                if (s_glowing[i].go == go) { s_glowing[i] = (go, start, until); return; }
            s_glowing.Add((go, start, until));
        }

        /// <summary>Pulse the glow colour; throttled to ~10 Hz.</summary>
        public static void Tick()
        {
            using var perf = Perf.Measure(Perf.Feature.Find);
            // The early return still sits inside the perf measurement scope.
            if (s_glowing.Count == 0 || MaterialMan.instance == null) return;

            var now = Time.unscaledTime;
            if (now < s_nextPulse) return;
            // Colours are updated at most once per 0.1 s of unscaled time.
            s_nextPulse = now + 0.1f;

            var color = ParseColor(Runtime.Settings.FindGlowColor);
            // The loop walks backwards so RemoveAt does not skip the entry that follows.
            for (var i = s_glowing.Count - 1; i >= 0; i--)
            {
                var (go, start, until) = s_glowing[i];
                if (go == null) { s_glowing.RemoveAt(i); continue; }
                if (now >= until)
                {
                    // On expiry both properties are reset, so the object returns to its normal
                    // look before it leaves the list.
                    MaterialMan.instance.ResetValue(go, s_tint);
                    MaterialMan.instance.ResetValue(go, s_emission);
                    s_glowing.RemoveAt(i);
                    continue;
                }
                // Swells over the glow's lifetime and dims towards its end.
                var t = Mathf.Clamp01((now - start) / Mathf.Max(0.01f, until - start));
                // t runs from 0 to 1 over the glow, and pulse goes 0.65 → 1.0 at t=0.5 → 0.65. The
                // 1−0.4t factor fades it, giving a strength of 0.65 at the start, 0.8 at the
                // middle and 0.39 at the end.
                var pulse = 0.65f + 0.35f * Mathf.Sin(t * Mathf.PI);
                var strength = pulse * (1f - 0.4f * t);
                // The tint always uses the full colour, and only the emission is scaled by
                // strength.
                MaterialMan.instance.SetValue(go, s_tint, color, false);
                MaterialMan.instance.SetValue(go, s_emission, color * strength, false);
            }
        }

        private static Color ParseColor(string hex)
        {
            // Accepts the setting with or without a leading '#', and also a null setting. If
            // parsing fails it falls back to a fixed colour.
            return ColorUtility.TryParseHtmlString("#" + (hex ?? "").TrimStart('#'), out var c) ? c : new Color(1f, 0.16f, 0.1f);
        }

        // --- item catalogue -----------------------------------------------------------------------
        private static IEnumerable<ItemSearch.Item> Catalogue()
        {
            // Lazily yields one entry for each ObjectDB prefab that has an ItemDrop. Each entry
            // carries the shared name, which CountItems later matches, its localized form and the
            // prefab name.
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                var shared = drop.m_itemData.m_shared.m_name;
                yield return new ItemSearch.Item(shared, Localization.instance.Localize(shared), go.name);
            }
        }

        private static List<string> Options()
        {
            // A case-insensitive sorted set, so names differing only in case appear once and the
            // list comes out in alphabetical order.
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var me = Player.m_localPlayer;
                if (me == null) return names.ToList();
                var range = Mathf.Clamp(Runtime.Settings.FindRange, 5f, 300f);
                foreach (var source in ContainerRegistry.Sources)
                {
                    if (!(source is ContainerSource cs) || !cs.IsAlive) continue;
                    if (Vector3.Distance(me.transform.position, cs.Container.transform.position) > range) continue;
                    foreach (var it in cs.Container.GetInventory().GetAllItems())
                    {
                        names.Add(Localization.instance.Localize(it.m_shared.m_name));
                        // Collection stops at 200 names to keep the tab-completion list bounded.
                        if (names.Count >= 200) return names.ToList();
                    }
                }
            }
            catch (Exception) { /* tab-complete must never throw at the console */ }
            return names.ToList();
        }
    }
}
