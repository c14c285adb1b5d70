/*
 * Lets one hammer press repair the damaged building pieces around the piece that was pressed. The
 * Harmony prefix on the two-argument Player.Repair overloads calls BeforeRepair. BeforeRepair uses
 * RepairAround to gather every piece in the game's static list within the radius and flag which of
 * them ward and station allow. It then repairs the indices that AreaRepairPlan.Select yields, for
 * as long as stamina lasts. When the pressed piece is undamaged, the game's repair is skipped and
 * feedback is given here. Otherwise the count travels through __state to the postfix, which
 * reports it. The static flag and lists are reused across presses.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons
{
    // Repairing with the hammer also repairs the pieces around the one pressed on, as far as
    // stamina, wards and crafting stations allow, at most MaxPiecesPerPress per press.
    internal static class AreaRepair
    {
        /// <summary>
        /// Passed to AreaRepairPlan.Select as its limit for one press.
        /// </summary>
        public const int MaxPiecesPerPress = 200;

        /// <summary>
        /// Set when the stamina check ends a press early, and read afterwards by both messages, so
        /// RepairAround clears it at the start of every press.
        /// </summary>
        private static bool s_stoppedForStamina;

        /// <summary>
        /// Null when the accessor could not be built; Active then returns false, so RepairAround
        /// never invokes a null accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<WearNTear>> s_all = StaticListRef();
        /// <summary>
        /// May be null, in which case RepairAround uses a stamina cost of 0 per piece.
        /// </summary>
        private static readonly MethodInfo s_buildStamina = AccessTools.Method(typeof(Player), "GetBuildStamina");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> s_zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        /// <summary>
        /// s_pieces and s_objects are filled in step, so an index yielded for s_pieces names the
        /// same piece in s_objects.
        /// </summary>
        private static readonly List<AreaRepairPlan.Piece> s_pieces = new List<AreaRepairPlan.Piece>(512);
        private static readonly List<WearNTear> s_objects = new List<WearNTear>(512);

        private static AccessTools.FieldRef<List<WearNTear>> StaticListRef()
        {
            try
            {
                // Any exception while building the accessor is caught below, leaving area repair
                // off for the session.
                return AccessTools.StaticFieldRefAccess<List<WearNTear>>(AccessTools.Field(typeof(WearNTear), "s_allInstances"));
            }
            catch (Exception)
            {
                Log.Warn.Invoke("Area repair: the game's list of building pieces was not found; area repair is off.");
                return null;
            }
        }

        /// <summary>
        /// Only the local player's presses are extended, and nothing happens while another mod
        /// reports that it repairs areas.
        /// </summary>
        public static bool Active(Player player) =>
            Runtime.Settings.Enabled && Runtime.Settings.AreaRepair && s_all != null &&
            player != null && player == Player.m_localPlayer && !Runtime.OtherModRepairsArea.Invoke();

        // Pressed on an undamaged piece: the pieces around it are repaired here and the game's repair is skipped.
        // Pressed on a damaged piece: the game repairs that one as always, and the postfix reports the rest.
        public static bool BeforeRepair(Player player, ItemDrop.ItemData tool, out int repaired)
        {
            repaired = 0;
            // Returning true lets the game's own repair run unchanged.
            if (!Active(player) || !player.InPlaceMode()) return true;

            var piece = player.GetHoveringPiece();
            // Without ward access at the pressed piece, nothing around it is repaired either.
            if (piece == null || !PrivateArea.CheckAccess(piece.transform.position, 0f, false, false)) return true;

            var wear = piece.GetComponent<WearNTear>();
            // Below 0.999 counts as damaged, so a piece at 99.95% health is treated as whole.
            var pressedDamaged = wear != null && wear.GetHealthPercentage() < 0.999f;
            // pressedDamaged becomes gameCharges, so the tool loses durability once per press
            // rather than twice when the game also charges.
            repaired = RepairAround(player, piece, tool, pressedDamaged);
            // A damaged pressed piece still goes through the game's repair, and the count reaches
            // the postfix through __state.
            if (repaired == 0 || pressedDamaged) return true;

            // With the game's repair skipped, the swing animation, place effect and message for
            // the press are supplied here.
            player.FaceLookDirection();
            s_zanim?.Invoke(player)?.SetTrigger(tool.m_shared.m_attack.m_attackAnimation);
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, player.GetZDOID());
            player.Message(MessageHud.MessageType.TopLeft,
                string.Format("Repaired {0} {1} around it{2}", repaired, repaired == 1 ? "piece" : "pieces",
                    s_stoppedForStamina ? " (out of stamina)" : ""));
            // Skips the original; the postfix then sees __runOriginal false and stays silent.
            return false;
        }

        public static void AfterRepair(Player player, ItemDrop.ItemData tool, int repaired)
        {
            if (repaired <= 0) return;
            player.Message(MessageHud.MessageType.TopLeft,
                string.Format("+ {0} {1} around it{2}", repaired, repaired == 1 ? "piece" : "pieces",
                    s_stoppedForStamina ? " (out of stamina)" : ""));
        }

        private static int RepairAround(Player player, Piece center, ItemDrop.ItemData tool, bool gameCharges)
        {
            // Cleared first so that a stop from an earlier press does not show in this press's
            // message.
            s_stoppedForStamina = false;
            var all = s_all.Invoke();
            if (all == null || all.Count == 0) return 0;

            // A setting of 50 becomes 30, and 0.5 becomes 1.
            var radius = Mathf.Clamp(Runtime.Settings.AreaRepairRadius, 1f, 30f);
            var centre = center.transform.position;
            s_pieces.Clear();
            s_objects.Clear();

            var inRange = 0;
            var damaged = 0;
            var noStation = 0;
            var warded = 0;
            foreach (var wear in all)
            {
                // The pressed piece is left out, since the game either repairs it or it is already
                // whole.
                if (wear == null || wear.gameObject == center.gameObject) continue;
                var pos = wear.transform.position;
                // Squared distances avoid a square root; with a radius of 10, pieces more than 100
                // away in squared distance are skipped.
                if ((pos - centre).sqrMagnitude > radius * radius) continue;

                inRange++;
                if (wear.GetHealthPercentage() < 0.999f)
                {
                    damaged++;
                    // The ward is checked first and the station only for reachable pieces, so each
                    // damaged piece adds to at most one of warded and noStation.
                    var wardedAway = !PrivateArea.CheckAccess(pos, 0f, false, false);
                    var stationMissing = !wardedAway && !StationInRange(player, wear, pos);
                    if (wardedAway) warded++;
                    else if (stationMissing) noStation++;
                    s_pieces.Add(new AreaRepairPlan.Piece(pos.x, pos.y, pos.z, true, !wardedAway && !stationMissing));
                    s_objects.Add(wear);
                }
                else
                {
                    // Undamaged pieces are listed too, with both flags false, so the plan sees
                    // every piece in range.
                    s_pieces.Add(new AreaRepairPlan.Piece(pos.x, pos.y, pos.z, false, false));
                    s_objects.Add(wear);
                }
            }

            Log.Debug.Invoke(string.Format(
                "Area repair: in {0:0} m of {1}: {2} pieces, {3} damaged, {4} without their station in range, {5} warded away.",
                radius, center.name, inRange, damaged, noStation, warded));

            var repaired = 0;
            var free = player.NoCostCheat();
            // A cost of 0 (free building or a missing method) also disables the stamina check
            // below.
            var stamina = !free && s_buildStamina != null ? (float)s_buildStamina.Invoke(player, null) : 0f;
            var chargePerPiece = Runtime.Settings.AreaRepairChargePerPiece;
            foreach (var index in AreaRepairPlan.Select(s_pieces, centre.x, centre.y, centre.z, radius, MaxPiecesPerPress))
            {
                // The check runs before each piece, so no piece is repaired without the stamina to
                // pay for it.
                if (!free && stamina > 0f && !player.HaveStamina(stamina))
                {
                    s_stoppedForStamina = true;
                    break;
                }

                var target = s_objects[index];
                // A piece whose Repair returns false is neither counted nor charged.
                if (!target.Repair()) continue;

                repaired++;
                if (!free)
                {
                    player.UseStamina(stamina);
                    player.UseEitr(tool.m_shared.m_attack.m_attackEitr);
                    // With charge-per-piece off, durability drains only once a press: on the first
                    // repaired piece, unless the game's repair of the pressed piece charges it.
                    if (tool.m_shared.m_useDurability && (chargePerPiece || (repaired == 1 && !gameCharges)))
                        tool.m_durability -= tool.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                }
                PlayRepairEffect(target);
            }

            if (repaired > 0)
            {
                Log.Debug.Invoke(string.Format("Area repair: {0} piece(s) within {1:0} m of {2}{3}",
                    repaired, radius, center.name, s_stoppedForStamina ? " (stopped: out of stamina)" : ""));
            }
            return repaired;
        }

        private static void PlayRepairEffect(WearNTear wear)
        {
            try
            {
                var piece = wear.GetComponent<Piece>();
                // The effect only plays when the piece has a place effect with at least one
                // prefab.
                var effect = piece != null && piece.m_placeEffect != null && piece.m_placeEffect.m_effectPrefabs.Length != 0
                    ? piece.m_placeEffect
                    : null;
                effect?.Create(wear.transform.position, wear.transform.rotation, null, 1f, -1, default(ZDOID));
            }
            catch (Exception)
            {
                // the effect is cosmetic
            }
        }

        private static bool StationInRange(Player player, WearNTear wear, Vector3 pos)
        {
            var piece = wear.GetComponent<Piece>();
            // Pieces with no station requirement, and players using the no-cost cheat, need no
            // station.
            if (piece == null || piece.m_craftingStation == null || player.NoCostCheat()) return true;
            // The NoWorkbench global key lifts the station requirement for every piece.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
            return CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, pos) != null;
        }
    }

    [HarmonyPatch]
    internal static class AreaRepairPatch
    {
        /// <summary>
        /// Patches each Repair overload whose two parameters start with the tool item.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() =>
            Reflect.Methods(typeof(Player), "Repair",
                m => m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData));

        static bool Prefix(Player __instance, ItemDrop.ItemData toolItem, out int __state)
        {
            // __state carries the repaired count from the prefix to the postfix; any exception
            // falls back to the game's own repair.
            __state = 0;
            try
            {
                using (Perf.Measure(Perf.Feature.AreaRepair))
                {
                    return AreaRepair.BeforeRepair(__instance, toolItem, out __state);
                }
            }
            catch (Exception ex)
            {
                Log.Warn.Invoke("Area repair failed: " + ex.Message);
                return true;
            }
        }

        static void Postfix(Player __instance, ItemDrop.ItemData toolItem, int __state, bool __runOriginal)
        {
            // Nothing is reported when the prefix skipped the original, because its own message
            // already went out, or when no pieces were repaired.
            if (!__runOriginal || __state <= 0) return;
            try
            {
                using (Perf.Measure(Perf.Feature.AreaRepair))
                {
                    AreaRepair.AfterRepair(__instance, toolItem, __state);
                }
            }
            catch (Exception ex)
            {
                Log.Debug.Invoke("Area repair: " + ex.Message);
            }
        }
    }
}
