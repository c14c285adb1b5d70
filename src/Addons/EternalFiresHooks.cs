using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons
{
    internal static class EternalFiresHook
    {
        private const float AskEverySeconds = 60f;

        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> s_nview =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        /// <summary>
        /// Caches the classification per Fireplace instance. The reference comparer matches by
        /// identity, not by any custom equality.
        /// </summary>
        private static readonly Dictionary<Fireplace, EternalFires.Kind> s_kinds =
            new Dictionary<Fireplace, EternalFires.Kind>(ReferenceComparer<Fireplace>.Instance);

        private static readonly AccessTools.FieldRef<Smelter, ZNetView> s_tubView =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        private static readonly Dictionary<ZDOID, float> s_asked = new Dictionary<ZDOID, float>();

        // At most one ask per fire per minute.
        private static bool MayAsk(ZDO zdo)
        {
            float now = UnityEngine.Time.time;
            // Example: a fire asked at time 100 may be asked again from time 160.
            if (s_asked.TryGetValue(zdo.m_uid, out float retryAt) && now < retryAt)
            {
                return false;
            }
            // Caps memory. After a clear, any fire may be asked again at once.
            if (s_asked.Count > 4096)
            {
                s_asked.Clear();
            }
            s_asked[zdo.m_uid] = now + AskEverySeconds;
            return true;
        }

        /// <summary>
        /// Stays off when another mod already keeps fires lit, so the two don't both act.
        /// </summary>
        private static bool On(ModSettings s)
            => s.Enabled && s.EternalFires && !Runtime.OtherModKeepsFiresLit();

        // Makes the fire infinite only when this client owns it; otherwise asks the
        // owner for a refill.
        public static bool Before(Fireplace fire)
        {
            ModSettings settings = Runtime.Settings;
            if (!On(settings))
            {
                return false;
            }
            // A fire that is already infinite returns false, so After never clears a flag this
            // hook did not set.
            if (fire.m_infiniteFuel)
            {
                return false; // infinite already -- nothing to write
            }

            ZNetView netView = s_nview(fire);
            if (netView == null || !netView.IsValid())
            {
                return false;
            }

            if (!s_kinds.TryGetValue(fire, out EternalFires.Kind kind))
            {
                // Wholesale clear bounds growth. Cleared fires are simply classified again.
                if (s_kinds.Count > 4096)
                {
                    s_kinds.Clear();
                }
                kind = EternalFires.Classify(Utils.GetPrefabName(fire.gameObject));
                s_kinds[fire] = kind;
            }
            if (!EternalFires.Applies(kind, settings.EternalTorches, settings.EternalCampfires))
            {
                return false;
            }

            ZDO zdo = netView.GetZDO();
            if (zdo.GetLong("creator", 0L) == 0L)
            {
                return false; // not built by a player
            }

            float fuel = zdo.GetFloat("fuel", 0f);
            // A fire with no fuel is left out rather than relit.
            if (fuel <= 0f)
            {
                return false; // out of fuel
            }

            // Only the owner writes the ZDO. Other clients keep burning normally and request a
            // refill at most once per interval.
            if (!netView.IsOwner())
            {
                // Another game has the fire. Writing fuel from here would
                // fight it for the ZDO, so ask for a refill and burn until it comes.
                if (EternalFires.OwnerBurned(fuel, fire.m_maxFuel) && MayAsk(zdo))
                {
                    netView.InvokeRPC("RPC_SetFuelAmount", new object[] { fire.m_maxFuel });
                    Log.Debug.Invoke($"Eternal fires: {Utils.GetPrefabName(fire.gameObject)} is "
                        + $"controlled by another game and burned to {fuel:0.0}/{fire.m_maxFuel:0}; asked it to fill up.");
                }
                return false;
            }

            if (EternalFires.NeedsTopUp(fuel, fire.m_maxFuel))
            {
                // Only on the owner.
                zdo.Set("fuel", fire.m_maxFuel);
            }
            // The flag is set only for this UpdateFireplace call. Returning true tells After to
            // reset it.
            fire.m_infiniteFuel = true;
            return true;
        }

        // Runs from a finalizer, so on every exit path.
        public static void After(Fireplace fire, bool changed)
        {
            if (changed)
            {
                fire.m_infiniteFuel = false;
            }
        }

        // The fire under a hot tub is a smelter that takes fuel but no ore: keep its
        // fuel topped up the same way.
        public static void AfterTub(Smelter tub)
        {
            ModSettings settings = Runtime.Settings;
            if (!On(settings) || !settings.EternalCampfires)
            {
                return;
            }
            // Only smelters with no ore slot and a positive fuel capacity qualify.
            if (tub.m_maxOre != 0 || tub.m_maxFuel <= 0)
            {
                return; // only a smelter that burns fuel alone
            }

            ZNetView netView = s_tubView(tub);
            if (netView == null || !netView.IsValid())
            {
                return;
            }
            ZDO zdo = netView.GetZDO();
            if (zdo.GetLong("creator", 0L) == 0L)
            {
                return; // not built by a player
            }
            float fuel = zdo.GetFloat("fuel", 0f);
            if (fuel <= 0f)
            {
                return; // out of fuel
            }

            if (netView.IsOwner())
            {
                if (EternalFires.NeedsTopUp(fuel, tub.m_maxFuel))
                {
                    // The cast selects the float overload of Set, matching the GetFloat read
                    // above.
                    zdo.Set("fuel", (float)tub.m_maxFuel);
                    return;
                }
            }
            else if (EternalFires.OwnerBurned(fuel, tub.m_maxFuel) && MayAsk(zdo))
            {
                // Not ours to write: ask the owner to add fuel.
                netView.InvokeRPC("RPC_AddFuel");
            }
        }
    }

    [HarmonyPatch]
    internal static class EternalTubsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Smelter), "UpdateSmelter", null);
        }

        private static void Postfix(Smelter __instance)
        {
            // Exceptions are logged and swallowed so the smelter update still completes.
            try
            {
                EternalFiresHook.AfterTub(__instance);
            }
            catch (Exception ex)
            {
                Log.Debug.Invoke("Eternal fires (hot tub): " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    internal static class EternalFiresPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Fireplace), "UpdateFireplace", null);
        }

        private static void Prefix(Fireplace __instance, out bool __state)
        {
            // Defaults to false, so if Before throws, After leaves the flag alone.
            __state = false;
            try
            {
                __state = EternalFiresHook.Before(__instance);
            }
            catch (Exception ex)
            {
                Log.Debug.Invoke("Eternal fires: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony runs finalizers even when UpdateFireplace throws, so the temporary infinite flag
        /// is always cleared after the update.
        /// </summary>
        private static void Finalizer(Fireplace __instance, bool __state)
        {
            EternalFiresHook.After(__instance, __state);
        }
    }
}
