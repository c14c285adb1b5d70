using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace IxraRio.Addons
{
    // After the game's ghost update, the farm grid adjusts the placement ghost and its preview.
    [HarmonyPatch]
    internal static class FarmGridPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "UpdatePlacementGhost");

        /// <summary>
        /// Any error is swallowed, so a fault in the grid never breaks the game's own ghost update.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try
            {
                using var _ = Perf.Measure(Perf.Feature.FarmGrid);
                FarmGrid.AfterUpdateGhost(__instance);
                FarmGrid.UpdatePreview(__instance);
            }
            catch (Exception ex)
            {
                Log.Debug.Invoke("Farm grid: " + ex.Message);
            }
        }
    }

    // A fill-only press is handed to the farm grid and the game's own placing is skipped; after a successful place the grid fills in from it.
    [HarmonyPatch]
    internal static class FarmGridPlantAllPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Player), "TryPlacePiece");

        /// <summary>
        /// This reads the game's private ghost field through a reference, which avoids reflection
        /// on every placement.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> s_ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static bool Prefix(Player __instance, Piece piece, ref bool __result, out Vector3 __state)
        {
            __state = Vector3.zero;
            try
            {
                var ghost = s_ghost.Invoke(__instance);
                // The ghost position is taken before the original method runs, and both the prefix
                // and the postfix fill from it.
                if (ghost != null) __state = ghost.transform.position; // captured before the game rewrites it
                if (FarmGrid.WantsFillOnly(__instance, piece))
                {
                    using (Perf.Measure(Perf.Feature.FarmGrid)) { FarmGrid.AfterPlaced(__instance, piece, __state); }
                    // Setting the result to false and skipping the original means the game places
                    // nothing itself, and the grid does all of the filling.
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex) { Log.Warn.Invoke("Farm grid (plant all): " + ex.Message); }
            // After an error the game's own placing runs as normal.
            return true;
        }

        static void Postfix(Player __instance, Piece piece, bool __result, Vector3 __state)
        {
            // The grid fills in only after a placement the game reports as successful.
            if (!__result) return;
            try
            {
                using (Perf.Measure(Perf.Feature.FarmGrid)) { FarmGrid.AfterPlaced(__instance, piece, __state); }
            }
            catch (Exception ex) { Log.Warn.Invoke("Farm grid (plant all): " + ex.Message); }
        }
    }
}
