/*
 * Appends the health of the object under the crosshair to the hover name that Hud.UpdateCrosshair
 * has just filled, as a Harmony postfix on each method that Reflect.Methods returns for that name.
 * Postfix checks the settings and the hover text, then Describe finds the object's network view
 * and saved data and takes the first kind that matches: a multi-part rock, a building piece, a
 * tree, a log or another destructible. Each kind has its own switch in the settings. When Describe
 * returns false, nothing is added. Errors are caught and sent to the debug log, so they never
 * leave the game's crosshair update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons
{
    // After the game fills the text under the crosshair, the health of the tree, log, stump, rock,
    // ore deposit, other breakable thing or damaged building piece there is added to it.
    [HarmonyPatch]
    internal static class ObjectHealthPatch
    {
        static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Hud), "UpdateCrosshair");

        static void Postfix(Hud __instance, Player player)
        {
            try
            {
                ModSettings s = Runtime.Settings;
                if (!s.Enabled || !s.ShowObjectHealth || player == null || __instance.m_hoverName == null) return;
                using (Perf.Measure(Perf.Feature.ObjectHealth))
                {
                    GameObject hover = player.GetHoverObject();
                    // When Describe returns false, the game's text stays as it was, and name,
                    // current and max go unused.
                    if (hover == null || !Describe(hover, s, out string name, out float current, out float max)) return;
                    __instance.m_hoverName.text = ObjectHealth.Combine(__instance.m_hoverName.text, name,
                        ObjectHealth.Numbers(current, max, s.ObjectHealthColours));
                }
            }
            catch (Exception ex) { Log.Debug.Invoke("Object health: " + ex.Message); }
        }

        // The name and health of what the crosshair is on, when its kind is switched on.
        private static bool Describe(GameObject hover, ModSettings s, out string name, out float current, out float max)
        {
            name = null;
            current = max = 0f;
            ZNetView view = hover.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            string prefab = Utils.GetPrefabName(view.gameObject);
            // With no Game instance, the multiplier handed to MaxHealth is 0.
            float multiplier = Game.instance != null ? Game.instance.m_worldLevelMineHPMultiplier : 0f;

            // Rocks are tested before pieces and trees, so an object that also carries WearNTear
            // or a tree part is shown as a rock.
            MineRock5 rock = hover.GetComponentInParent<MineRock5>();
            if (rock != null)
            {
                // The saved area health holds every piece of the rock; a rock never hit has none.
                if (!s.ObjectHealthRocks || !ObjectHealth.TryParseAreaHealth(zdo.GetString("health", ""), out float[] areas)) return false;
                // All areas share one base health, so the rock's maximum is one area's maximum
                // times the area count; if MaxHealth gives 50 and there are 3 areas, max is 150.
                max = ObjectHealth.MaxHealth(rock.m_health, Game.m_worldLevel, multiplier) * areas.Length;
                current = ObjectHealth.SumPositive(areas);
                name = ObjectHealth.PrettyName(prefab);
                return current > 0f;
            }

            WearNTear wear = hover.GetComponentInParent<WearNTear>();
            if (wear != null)
            {
                // A piece at 99.9 % health or more shows nothing; only damaged pieces get a line.
                if (!s.ObjectHealthPieces || wear.GetHealthPercentage() >= 0.999f) return false;
                Piece piece = wear.GetComponent<Piece>();
                name = piece != null ? Localization.instance.Localize(piece.m_name) : ObjectHealth.PrettyName(prefab);
                max = wear.m_health;
                // A piece with no saved health counts as whole. Its maximum is the plain m_health,
                // without the world-level scaling used for the other kinds.
                current = zdo.GetFloat("health", max);
                return true;
            }

            float baseHealth;
            bool tree;
            if (hover.GetComponentInParent<TreeBase>() is TreeBase treeBase) { baseHealth = treeBase.m_health; tree = true; }
            else if (hover.GetComponentInParent<TreeLog>() is TreeLog log) { baseHealth = log.m_health; tree = true; }
            else if (hover.GetComponentInParent<Destructible>() is Destructible thing)
            {
                baseHealth = thing.m_health;
                // A destructible whose prefab name ends in "_stub", in any letter case, counts as
                // a tree, so the trees switch covers it too.
                tree = prefab.EndsWith("_stub", StringComparison.OrdinalIgnoreCase);
            }
            else return false;
            // Trees, logs and such stumps follow ObjectHealthTrees; every other destructible
            // follows ObjectHealthOther.
            if (tree ? !s.ObjectHealthTrees : !s.ObjectHealthOther) return false;
            max = ObjectHealth.MaxHealth(baseHealth, Game.m_worldLevel, multiplier);
            // An object that has not been hit has no saved health and reads as full, with current
            // equal to max.
            current = zdo.GetFloat("health", max);
            name = ObjectHealth.PrettyName(prefab);
            return current > 0f;
        }
    }
}
