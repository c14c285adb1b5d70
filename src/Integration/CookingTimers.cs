/*
 * Appends per-slot lines to a cooking station's hover text: time until ready, time until burnt,
 * done or burnt, with a paused marker. Append returns cached text while the station's data
 * revision, the settings revision and the incoming base text are unchanged and the entry is under
 * half a second old; the age limit keeps countdowns moving. Build reads each slot's item and
 * cooked time from the station's ZDO, finds its conversion, and keeps a Watch per slot to tell
 * whether progress has stalled. Reset clears both the watches and the cache.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using IxraRio.Core;
using UnityEngine;

namespace IxraRio.Integration
{
    // Ready and burn timers appended to a cooking station's hover text.
    public static class CookingTimers
    {
        /// <summary>
        /// Slot status values as read from the station's ZDO.
        /// </summary>
        private const int NotDone = 0;
        private const int Done = 1;
        private const int Burnt = 2;
        // Progress unchanged for this long: shown as paused.
        private const float PausedAfter = 2.5f;
        // A cached hover text is reused for this long.
        private const float RefreshEvery = 0.5f;

        /// <summary>
        /// Direct accessor to the station's private net view field.
        /// </summary>
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> s_nview = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        /// <summary>
        /// Key strings for the first 16 slots are built once and reused; higher slots build a new
        /// string on every call.
        /// </summary>
        private static readonly string[] s_slotKeys = new string[16];
        private static readonly string[] s_statusKeys = new string[16];
        private static readonly Dictionary<CookingStation, Watch[]> s_watch = new Dictionary<CookingStation, Watch[]>(ReferenceComparer<CookingStation>.Instance);
        private static readonly StringBuilder s_sb = new StringBuilder(256);
        private static readonly Dictionary<CookingStation, Cached> s_cache = new Dictionary<CookingStation, Cached>(ReferenceComparer<CookingStation>.Instance);

        /// <summary>
        /// Cooked starts at -1, so the first reading counts as a change.
        /// </summary>
        private sealed class Watch { public float Cooked = -1f; public float ChangedAt; }

        private struct Cached
        {
            public uint DataRevision;
            public int SettingsRevision;
            public string Base;
            public string Text;
            public float At;
        }

        public static bool Active
        {
            get { ModSettings s = Runtime.Settings; return s.Enabled && s.ShowCookingTimers; }
        }

        public static void Reset()
        {
            s_watch.Clear();
            s_cache.Clear();
        }

        private static string SlotKey(int i) { return i < s_slotKeys.Length ? s_slotKeys[i] ?? (s_slotKeys[i] = "slot" + i) : "slot" + i; }
        private static string StatusKey(int i) { return i < s_statusKeys.Length ? s_statusKeys[i] ?? (s_statusKeys[i] = "slotstatus" + i) : "slotstatus" + i; }

        public static string Append(CookingStation station, string text)
        {
            if (!Active || station == null || station.m_slots == null) return text;
            ZNetView net = s_nview(station);
            if (net == null || !net.IsValid()) return text;

            ZDO zdo = net.GetZDO();
            float now = Time.time;
            ModSettings s = Runtime.Settings;
            if (s_cache.TryGetValue(station, out Cached c) && c.DataRevision == zdo.DataRevision &&
                c.SettingsRevision == s.Revision && now - c.At < RefreshEvery && c.Base == text)
            {
                return c.Text;
            }

            string result = Build(station, zdo, text, now, s);
            // Once more than 256 stations are cached, every cached text is dropped.
            if (s_cache.Count > 256) s_cache.Clear();
            s_cache[station] = new Cached { DataRevision = zdo.DataRevision, SettingsRevision = s.Revision, Base = text, Text = result, At = now };
            return result;
        }

        private static string Build(CookingStation station, ZDO zdo, string text, float now, ModSettings s)
        {
            Watch[] watch = WatchFor(station);
            s_sb.Length = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                // Slot state as the station stores it in its ZDO.
                string itemName = zdo.GetString(SlotKey(i), "");
                if (string.IsNullOrEmpty(itemName)) continue;
                // The item name and the cooked time share one key name and are read by type.
                float cooked = zdo.GetFloat(SlotKey(i), 0f);
                int status = zdo.GetInt(StatusKey(i), NotDone);

                Watch w = i < watch.Length ? watch[i] : null;
                bool paused = false;
                if (w != null)
                {
                    // Changes of 0.001 or less count as unchanged; after 2.5 s without a change
                    // the slot is shown as paused.
                    if (Math.Abs(cooked - w.Cooked) > 0.001f) { w.Cooked = cooked; w.ChangedAt = now; }
                    else paused = now - w.ChangedAt > PausedAfter;
                }

                // A slot with no matching conversion is shown like a burnt one.
                CookingStation.ItemConversion conversion = Conversion(station, itemName);
                if (status == Burnt || conversion == null)
                {
                    s_sb.Append('\n').AppendFormat(s.CookingBurntFormat, ItemName(station.m_overCookedItem, itemName));
                    continue;
                }
                string ready = ItemName(conversion.m_to, itemName);
                if (status == Done)
                {
                    // The burn point is taken as twice the cook time: with cookTime 25 and cooked
                    // 30, it burns in 20 s, shown as 0:20.
                    if (!station.m_canOvercookItems || !s.CookingShowBurnTime)
                        s_sb.Append('\n').AppendFormat(s.CookingDoneFormat, ready);
                    else
                        s_sb.Append('\n').AppendFormat(s.CookingBurnsFormat, ready, Clock(conversion.m_cookTime * 2f - cooked));
                }
                else
                {
                    // With cookTime 25 and cooked 10, 15 s remain, shown as 0:15.
                    s_sb.Append('\n').AppendFormat(s.CookingReadyInFormat, ready, Clock(conversion.m_cookTime - cooked));
                }
                if (paused) s_sb.Append(' ').Append(s.CookingPausedText);
            }
            // With no slot lines, the base text is returned unchanged.
            if (s_sb.Length == 0) return text;
            return text + s_sb.ToString();
        }

        private static Watch[] WatchFor(CookingStation station)
        {
            // A changed slot count replaces the watches; new ones count from now, so no slot shows
            // as paused in its first 2.5 s.
            if (!s_watch.TryGetValue(station, out Watch[] watch) || watch.Length != station.m_slots.Length)
            {
                if (s_watch.Count > 256) s_watch.Clear();
                watch = new Watch[station.m_slots.Length];
                for (int i = 0; i < watch.Length; i++) watch[i] = new Watch { ChangedAt = Time.time };
                s_watch[station] = watch;
            }
            return watch;
        }

        private static CookingStation.ItemConversion Conversion(CookingStation station, string itemName)
        {
            // Matches the slot's item against both the input and the output prefab names.
            foreach (CookingStation.ItemConversion c in station.m_conversion)
            {
                if ((c.m_from != null && c.m_from.gameObject.name == itemName) || (c.m_to != null && c.m_to.gameObject.name == itemName)) return c;
            }
            return null;
        }

        // Localized item name, or the fallback.
        private static string ItemName(ItemDrop drop, string fallback)
        {
            string token = drop != null ? drop.m_itemData.m_shared.m_name : null;
            // Falls back to the slot's prefab name when the drop or its token is missing.
            return !string.IsNullOrEmpty(token) ? Localization.instance.Localize(token) : fallback;
        }

        public static string Clock(float seconds)
        {
            // Rounds up and clamps at zero: 61.2 s becomes 62, shown as 1:02, and negative times
            // show 0:00.
            int total = Math.Max(0, (int)Math.Ceiling(seconds));
            return (total / 60) + ":" + (total % 60).ToString("00");
        }
    }
}
