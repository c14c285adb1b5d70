/*
 * Harmony postfix on every InventoryGui.SetupRequirement overload; it rewrites a requirement's
 * count text as available over needed, counting nearby containers as well as the player's
 * inventory. The text component is found by reflection, so any component type with a writable
 * string text property works. The text turns red when the available amount falls short.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Patches
{
    [HarmonyPatch]
    internal static class RequirementTextPatch
    {
        /// <summary>
        /// Per-type cache of the text property, including null for types without one, so reflection
        /// runs once per component type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo> s_textProps = new Dictionary<Type, PropertyInfo>();

        /// <summary>
        /// Harmony patches every method this returns.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(InventoryGui), "SetupRequirement");
        }

        // elementRoot: the requirement element, whose child "res_amount" holds the count text.
        private static void Postfix(Transform elementRoot, Piece.Requirement req, bool craft)
        {
            try
            {
                // Nothing changes unless the option and crafting integration are on and some
                // nearby container holds the item.
                if (!Runtime.Settings.ShowAvailableInUi || !Runtime.CraftActive) return;
                Transform root = elementRoot;
                string itemName = req?.m_resItem?.m_itemData?.m_shared?.m_name;
                if (root == null || itemName == null) return;

                int fromChests = Runtime.CountNearby(itemName, -1);
                if (fromChests <= 0) return;

                Transform resAmount = root.Find("res_amount");
                if (resAmount == null) return;

                Component textComp = FindTextComponent(resAmount.gameObject, out PropertyInfo prop);
                if (textComp == null) return;

                string vanilla = prop.GetValue(textComp, null) as string;
                // Text that already contains '/' is left as it is, so the count is never prefixed
                // twice; empty text is skipped as well.
                if (string.IsNullOrEmpty(vanilla) || vanilla.IndexOf('/') >= 0) return;

                // "available/needed", red when not enough.
                int total = Available(itemName, req, craft, fromChests);
                prop.SetValue(textComp, string.Format("{0}/{1}", total, vanilla), null);

                // Turns red only when the game's text parses as a number: 5 needed with 3
                // available turns red.
                if (int.TryParse(vanilla, out int needed) && total < needed)
                {
                    System.Reflection.PropertyInfo colorProp = textComp.GetType().GetProperty("color", typeof(Color));
                    colorProp?.SetValue(textComp, Color.red, null);
                }
            }
            catch (Exception e) { Log.Debug.Invoke("RequirementTextPatch: " + e.Message); }
        }

        /// <summary>
        /// For crafting items with quality levels, the best single quality counts: 3 in the
        /// inventory plus 2 nearby at quality 1, and 4 plus 0 at quality 2, give 5.
        /// fromChestsAnyQuality is used only on the unfiltered path.
        /// </summary>
        private static int Available(string itemName, Piece.Requirement req, bool craft, int fromChestsAnyQuality)
        {
            Inventory inv = Player.m_localPlayer.GetInventory();
            int maxQuality = req.m_resItem.m_itemData.m_shared.m_maxQuality;

            // Repair: no quality filter.
            if (!craft || maxQuality <= 1)
            {
                return Runtime.CountInInventory(inv, itemName, -1) + fromChestsAnyQuality;
            }

            int best = 0;
            for (int q = 1; q <= maxQuality; q++)
                best = Math.Max(best, Runtime.CountInInventory(inv, itemName, q) + Runtime.CountNearby(itemName, q));
            return best;
        }

        // Any component whose type name contains "Text" and that has a writable "text" property.
        private static Component FindTextComponent(GameObject go, out PropertyInfo prop)
        {
            Component[] all = go.GetComponents<Component>();
            for (int i = 0; i < all.Length; i++)
            {
                Component c = all[i];
                if (c == null) continue;
                Type t = c.GetType();
                if (!s_textProps.TryGetValue(t, out prop))
                {
                    prop = t.Name.IndexOf("Text", StringComparison.Ordinal) >= 0
                        ? t.GetProperty("text", typeof(string))
                        : null;
                    s_textProps[t] = prop;
                }
                // The first component with a writable text property is used.
                if (prop != null && prop.CanWrite) return c;
            }
            prop = null;
            return null;
        }
    }
}
