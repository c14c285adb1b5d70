/*
 * Adds growth, regrowth, taming and fermentation timers to the hover text of plants, pickables,
 * tameable creatures and fermenters. Four Harmony postfixes, one per type, target the GetHoverText
 * methods that Reflect.Methods returns. Each passes the game's text to the matching
 * GrowthTimersHook method and turns any exception into a debug log entry, leaving the game's text
 * in place. The hook methods read networked ZDO values and non-public members through AccessTools
 * delegates and field refs. They hand the raw numbers to GrowthTimers for arithmetic and span
 * formatting and build lines from format strings in settings. A single cache entry shared by all
 * four keeps per-frame cost low.
 */
using System;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons
{
    /// <summary>
    /// Real "time remaining" on planting, regrowing, taming and fermenting hover text, read from the
    /// game's own networked state.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthTimersPlantPatch
    {
        /// <summary>
        /// Every method that Reflect.Methods returns under that name is patched, so the postfix
        /// runs for each one.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Plant), "GetHoverText");
        }

        private static void Postfix(Plant __instance, ref string __result)
        {
            // An exception is only logged, and __result stays as the game produced it.
            try { __result = GrowthTimersHook.ForPlant(__instance, __result); }
            catch (Exception e) { Core.Log.Debug.Invoke("Growth timers: " + e.Message); }
        }
    }

    /// <summary>
    /// A picked pickable has no hover text of its own; then its name and the time until it grows back
    /// are shown.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthTimersPickablePatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Pickable), "GetHoverText");
        }

        private static void Postfix(Pickable __instance, ref string __result)
        {
            try { __result = GrowthTimersHook.ForPickable(__instance, __result); }
            catch (Exception e) { Core.Log.Debug.Invoke("Growth timers: " + e.Message); }
        }
    }

    /// <summary>
    /// Appends taming progress to the hover text of creatures that are not yet tamed.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthTimersTameablePatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Tameable), "GetHoverText");
        }

        private static void Postfix(Tameable __instance, ref string __result)
        {
            try { __result = GrowthTimersHook.ForTameable(__instance, __result); }
            catch (Exception e) { Core.Log.Debug.Invoke("Growth timers: " + e.Message); }
        }
    }

    /// <summary>
    /// Appends the time left to a fermenter's hover text.
    /// </summary>
    [HarmonyPatch]
    internal static class GrowthTimersFermenterPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Fermenter), "GetHoverText");
        }

        private static void Postfix(Fermenter __instance, ref string __result)
        {
            try { __result = GrowthTimersHook.ForFermenter(__instance, __result); }
            catch (Exception e) { Core.Log.Debug.Invoke("Growth timers: " + e.Message); }
        }
    }

    internal static class GrowthTimersHook
    {
        /// <summary>
        /// One cache slot shared by all four hooks. Hovering a different object, or a change in its
        /// base text, replaces the entry.
        /// </summary>
        private static object s_lastTarget;
        private static string s_lastBase;
        private static string s_lastText;
        private static int s_lastRevision;

        /// <summary>
        /// Both the master switch and the GrowthTimers setting must be on. Otherwise each hook
        /// returns the game's text unchanged.
        /// </summary>
        private static bool Active
        {
            get { return Runtime.Settings.Enabled && Runtime.Settings.GrowthTimers; }
        }

        /// <summary>
        /// Hover text is asked for every frame, so the result is cached per target and recomputed at
        /// most once a second or when the base text or the settings revision changes.
        /// </summary>
        private static bool Cached(object target, string baseText, out string text)
        {
            // Uses whole seconds of game time, so 12.3 and 12.9 share a cache entry while 13.0
            // recomputes.
            var second = (int)Time.time;
            if (target == s_lastTarget && second == s_lastSecond && s_lastRevision == Runtime.Settings.Revision
                && string.Equals(baseText, s_lastBase, StringComparison.Ordinal))
            {
                text = s_lastText;
                return true;
            }
            text = null;
            return false;
        }

        /// <summary>
        /// Stores the new entry and returns the text, so a hook can cache and return its result in
        /// one expression.
        /// </summary>
        private static string Remember(object target, string baseText, string text)
        {
            s_lastTarget = target;
            s_lastBase = baseText;
            s_lastText = text;
            s_lastSecond = (int)Time.time;
            s_lastRevision = Runtime.Settings.Revision;
            return text;
        }

        public static string ForPlant(Plant plant, string text)
        {
            if (!Active || plant == null || string.IsNullOrEmpty(text)) return text;
            // Only healthy plants get a timer. Any other status keeps the game's text.
            if (plant.GetStatus() != Plant.Status.Healthy) return text;
            var view = s_plantView(plant);
            if (view == null || !view.IsValid() || ZNet.instance == null) return text;
            // The cache check follows the validity checks, so an invalid view never returns text
            // cached earlier.
            if (Cached(plant, text, out var cached)) return cached;

            // The time left comes from the time since planting and the grow time. It is formatted
            // into GrowthReadyFormat on a new line after the original text.
            var left = GrowthTimers.PlantLeft(s_sincePlanted(plant), s_growTime(plant));
            return Remember(plant, text, text + "\n" + string.Format(Runtime.Settings.GrowthReadyFormat, GrowthTimers.Span(left)));
        }

        public static string ForPickable(Pickable pickable, string text)
        {
            // Unlike the other hooks, this one acts only when the game's text is empty.
            if (!Active || pickable == null || !string.IsNullOrEmpty(text)) return text;
            // A pickable that is not picked, or whose m_enabled field reads 0, keeps its text.
            if (!pickable.GetPicked() || s_pickEnabled(pickable) == 0) return text;
            var view = s_pickView(pickable);
            if (view == null || !view.IsValid() || ZNet.instance == null) return text;
            if (Cached(pickable, text, out var cached)) return cached;

            // Regrowth is computed from the ZDO's picked time in ticks, the current network time
            // in ticks and the respawn minutes. A NaN result is cached as the unchanged text.
            var back = GrowthTimers.RegrowLeft(view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L),
                ZNet.instance.GetTime().Ticks, pickable.m_respawnTimeMinutes);
            if (double.IsNaN(back)) return Remember(pickable, text, text);
            // The empty base text is replaced by the localized name followed by a GrowthBackFormat
            // line.
            var name = Localization.instance.Localize(pickable.GetHoverName());
            return Remember(pickable, text, name + "\n" + string.Format(Runtime.Settings.GrowthBackFormat, GrowthTimers.Span(back)));
        }

        public static string ForTameable(Tameable tameable, string text)
        {
            // Creatures that are already tamed keep their text.
            if (!Active || tameable == null || string.IsNullOrEmpty(text) || tameable.IsTamed()) return text;
            var view = s_tameView(tameable);
            if (view == null || !view.IsValid()) return text;
            if (Cached(tameable, text, out var cached)) return cached;

            // The time left is read from the ZDO and defaults to the full m_tamingTime when the
            // value is absent.
            var left = view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime);
            var percent = GrowthTimers.TamePercent(left, tameable.m_tamingTime);
            // TamingFormat receives two arguments: {0} is the percent and {1} is the formatted
            // time left.
            return Remember(tameable, text, text + "\n" + string.Format(Runtime.Settings.TamingFormat, percent, GrowthTimers.Span(left)));
        }

        public static string ForFermenter(Fermenter fermenter, string text)
        {
            if (!Active || fermenter == null || string.IsNullOrEmpty(text) || ZNet.instance == null) return text;
            var view = s_fermView(fermenter);
            // A fermenter inside a ward the player cannot access keeps its text.
            if (view == null || !view.IsValid() || !PrivateArea.CheckAccess(fermenter.transform.position, 0f, false)) return text;
            // Only roofed, unexposed fermenters with content get a timer. These checks run before
            // the cache, so a change in any of them takes effect at once.
            if (!s_fermRoof(fermenter) || s_fermExposed(fermenter) || s_fermContent(fermenter) == 0) return text;
            if (Cached(fermenter, text, out var cached)) return cached;

            var left = GrowthTimers.FermentLeft(s_fermTime(fermenter), fermenter.m_fermentationDuration);
            // A NaN or non-positive time left is cached as the unchanged text.
            if (double.IsNaN(left) || left <= 0) return Remember(fermenter, text, text);
            return Remember(fermenter, text, text + "\n" + string.Format(Runtime.Settings.GrowthReadyFormat, GrowthTimers.Span(left)));
        }

        /// <summary>
        /// These delegates and field refs to non-public Plant, Pickable, Tameable and Fermenter
        /// members are bound once, when the type is initialised.
        /// </summary>
        private static readonly System.Func<Plant, float> s_growTime =
            AccessTools.MethodDelegate<System.Func<Plant, float>>(AccessTools.Method(typeof(Plant), "GetGrowTime"));
        private static readonly System.Func<Plant, double> s_sincePlanted =
            AccessTools.MethodDelegate<System.Func<Plant, double>>(AccessTools.Method(typeof(Plant), "TimeSincePlanted"));
        private static readonly AccessTools.FieldRef<Plant, ZNetView> s_plantView = AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> s_pickView = AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Pickable, int> s_pickEnabled = AccessTools.FieldRefAccess<Pickable, int>("m_enabled");
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> s_tameView = AccessTools.FieldRefAccess<Tameable, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> s_fermView = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fermenter, bool> s_fermRoof = AccessTools.FieldRefAccess<Fermenter, bool>("m_hasRoof");
        private static readonly AccessTools.FieldRef<Fermenter, bool> s_fermExposed = AccessTools.FieldRefAccess<Fermenter, bool>("m_exposed");
        private static readonly System.Func<Fermenter, double> s_fermTime =
            AccessTools.MethodDelegate<System.Func<Fermenter, double>>(AccessTools.Method(typeof(Fermenter), "GetFermentationTime"));
        private static readonly System.Func<Fermenter, int> s_fermContent =
            AccessTools.MethodDelegate<System.Func<Fermenter, int>>(AccessTools.Method(typeof(Fermenter), "GetContent"));

        /// <summary>
        /// Starts at int.MinValue, so no real time matches it before the first Remember.
        /// </summary>
        private static int s_lastSecond = int.MinValue;
    }
}
