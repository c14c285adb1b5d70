using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons
{
    // Interact on a pickable: the shift harvest takes the press when it wants it, otherwise the game's own interact runs.
    [HarmonyPatch]
    internal static class ShiftHarvestPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Pickable), "Interact");

        static bool Prefix(Pickable __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            try
            {
                using (Perf.Measure(Perf.Feature.ShiftHarvest))
                {
                    // When TryHarvest declines the press, the game's interact runs unchanged.
                    if (!ShiftHarvest.TryHarvest(__instance, character, repeat, alt, out var result)) return true;
                    // When the press is taken, the harvest result is handed back as the result of
                    // Interact.
                    __result = result;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Warn.Invoke("Shift harvest failed: " + ex.Message);
                return true; // the game still has the right answer
            }
        }
    }
}
