/*
 * Harmony patches that let crafting and building requirement checks count items in nearby
 * containers, and take any missing part from them when resources are consumed. Player and
 * InventoryGui requirement methods raise Scope.Augment; while Scope.Augmenting is set, the
 * CountItems and HaveItem postfixes add Runtime.CountNearby for the local player's inventory.
 * ConsumeResources raises Scope.Consume and starts Runtime.Ledger. During consumption those
 * postfixes stand aside, and the RemoveItem postfix takes what the inventory lacked through
 * TakeNearby and records it. The remaining patches feed stations, extend hover and tooltip text,
 * and log their own failures so vanilla behaviour carries on.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Patches
{
    [HarmonyPatch]
    internal static class AugmentScopePatch
    {
        /// <summary>
        /// Yields every overload that Reflect.Methods finds for the three requirement methods, so
        /// one Prefix/Finalizer pair wraps all of them.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in Reflect.Methods(typeof(Player), "HaveRequirements"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(Player), "HaveRequirementItems"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "SetupRequirement"))
            {
                yield return method;
            }
        }

        /// <summary>
        /// __0 binds to the first argument of whichever target is running. __state records whether
        /// Augment was raised, so the Finalizer undoes exactly the increment made here and nothing
        /// more.
        /// </summary>
        private static void Prefix(object __0, out bool __state)
        {
            // The combined have-all / have-one wrapper must keep its literal view.
            Recipe recipe = __0 as Recipe;
            // Example: a Piece or any non-Recipe first argument gives recipe == null and __state
            // true; a Recipe with m_requireOnlyOneIngredient set gives __state false, so nearby
            // items are not added for it.
            __state = recipe == null || !recipe.m_requireOnlyOneIngredient;

            if (__state)
            {
                // A counter rather than a flag, so nested targets each add and remove their own
                // level without closing an outer scope early.
                Scope.Augment++;
            }
        }

        /// <summary>
        /// Harmony runs the Finalizer whether or not the original threw. Returning __exception
        /// passes any error on unchanged, while the scope counter is still lowered.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state)
            {
                Scope.Exit(ref Scope.Augment);
            }

            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class SuppressScopePatch
    {
        /// <summary>
        /// Wraps every Player.UpdateKnownRecipesList overload in Scope.Suppress for the whole call.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Player), "UpdateKnownRecipesList");
        }

        private static void Prefix()
        {
            Scope.Suppress++;
        }

        private static Exception Finalizer(Exception __exception)
        {
            // No state check is needed because the Prefix always increments; a throw in the
            // original still lowers the counter.
            Scope.Exit(ref Scope.Suppress);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class CountItemsPatch
    {
        /// <summary>
        /// Keeps only overloads whose first parameter is a string and that return int, to match the
        /// Postfix's name, quality and ref int __result bindings.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Inventory), "CountItems",
                delegate(MethodInfo m)
                {
                    return Reflect.FirstParamIs<string>(m) && m.ReturnType == typeof(int);
                });
        }

        /// <summary>
        /// Adds nearby stock to the inventory's own count. Example: the inventory holds 3 Wood and
        /// CountNearby("Wood", quality) returns 7, so the caller sees 10.
        /// </summary>
        private static void Postfix(Inventory __instance, string name, int quality, ref int __result)
        {
            // While Scope.Consuming, the result stays the inventory's own count; a null name also
            // leaves it untouched.
            if (!Scope.Augmenting || Scope.Consuming || name == null)
            {
                return;
            }

            // Only the local player's inventory is augmented, and only while Runtime.CraftActive
            // is set. Counts for chests and other inventories stay unchanged.
            if (!Runtime.CraftActive || !Runtime.IsLocalPlayerInventory(__instance))
            {
                return;
            }

            __result += Runtime.CountNearby(name, quality);
        }
    }

    [HarmonyPatch]
    internal static class HaveItemPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Inventory), "HaveItem",
                delegate(MethodInfo m)
                {
                    // Matches string-first HaveItem overloads returning bool, matching the
                    // Postfix's name and ref bool __result.
                    return Reflect.FirstParamIs<string>(m) && m.ReturnType == typeof(bool);
                });
        }

        private static void Postfix(Inventory __instance, string name, ref bool __result)
        {
            // Only a false result can change, so a true result returns before any nearby lookup is
            // made.
            if (__result || !Scope.Augmenting || Scope.Consuming || name == null)
            {
                return;
            }

            if (!Runtime.CraftActive || !Runtime.IsLocalPlayerInventory(__instance))
            {
                return;
            }

            // Passes -1 as the quality to CountNearby. Any positive nearby count turns false into
            // true; the result is never turned back to false.
            if (Runtime.CountNearby(name, -1) > 0)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch]
    internal static class ConsumeScopePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Player), "ConsumeResources");
        }

        /// <summary>
        /// Only the local player's consumption is tracked, and only when NoCostCheat is off.
        /// __state lets the Finalizer skip cleanup when nothing was entered here.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = __instance == Player.m_localPlayer && !__instance.NoCostCheat();
            if (!__state)
            {
                return;
            }

            Scope.Consume++;
            // The ledger starts before vanilla issues any RemoveItem calls, so every shortfall
            // recorded during this consumption belongs to it. The nearby index is invalidated so
            // lookups made during consumption are rebuilt.
            Runtime.Ledger.Begin();
            Runtime.Index.Invalidate();
        }

        private static Exception Finalizer(Player __instance, Exception __exception, bool __state)
        {
            if (__state)
            {
                // The scope closes before logging, so it is lowered even if formatting or logging
                // fails.
                Scope.Exit(ref Scope.Consume);

                // Each unsatisfied entry is a removal that nearby containers could not fully
                // cover. Example: Provided 3 and Shortfall 5 for Wood logs "3/5 of Wood".
                foreach (ConsumptionLedger.Entry shortfall in Runtime.Ledger.Unsatisfied())
                {
                    Log.Warn(string.Format(
                        "Could only provide {0}/{1} of {2} from nearby containers (another player may have taken them).",
                        shortfall.Provided, shortfall.Shortfall, shortfall.Item));
                }
            }

            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class RemoveItemPatch
    {
        /// <summary>
        /// Carries the inventory count from Prefix to Postfix. Before == -1 means the call is not
        /// tracked.
        /// </summary>
        internal struct State
        {
            public int Before;
            public int Amount;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Accepts overloads whose parameters begin (string, int). The Prefix and Postfix also
            // bind itemQuality by name.
            return Reflect.Methods(typeof(Inventory), "RemoveItem",
                delegate(MethodInfo m)
                {
                    ParameterInfo[] p = m.GetParameters();
                    return p.Length >= 2 && p[0].ParameterType == typeof(string) && p[1].ParameterType == typeof(int);
                });
        }

        private static void Prefix(Inventory __instance, string name, int amount, int itemQuality, out State __state)
        {
            // Starts as untracked and keeps the requested amount, so any gate that fails below
            // leaves the Postfix with nothing to do.
            __state = new State { Before = -1, Amount = amount };

            if (!Scope.Consuming || name == null || !Runtime.CraftActive ||
                !Runtime.IsLocalPlayerInventory(__instance))
            {
                return;
            }

            // Measured before vanilla removes anything; the Postfix subtracts the count taken
            // after removal.
            __state.Before = Runtime.CountInInventory(__instance, name, itemQuality);
        }

        private static void Postfix(Inventory __instance, string name, int itemQuality, State __state)
        {
            // Untracked calls leave the removal to vanilla alone.
            if (__state.Before < 0)
            {
                return;
            }

            int requested = __state.Amount;
            int quality = itemQuality;
            // Example: requested 10, Before 4, and 0 left afterwards gives removed 4 and shortfall
            // 6.
            int removed = __state.Before - Runtime.CountInInventory(__instance, name, quality);
            int shortfall = requested - removed;
            // A shortfall of zero or less means the inventory covered the whole request, so
            // nothing is taken from nearby.
            if (shortfall <= 0)
            {
                return;
            }

            // Continuing the example, TakeNearby("Wood", 6, quality) might return 5.
            // Ledger.Record("Wood", 6, 5) then keeps the gap for the ConsumeScopePatch Finalizer
            // to report.
            int taken = Runtime.TakeNearby(name, shortfall, quality);
            Runtime.Ledger.Record(name, shortfall, taken);
        }
    }

    [HarmonyPatch]
    internal static class FreshnessPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(InventoryGui), "DoCrafting");
        }

        private static void Prefix()
        {
            // Clears the nearby index before DoCrafting, so requirement checks made while crafting
            // build it fresh instead of reusing an earlier snapshot.
            Runtime.Index.Invalidate();
        }
    }

    [HarmonyPatch]
    internal static class BuildRevalidatePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Player), "TryPlacePiece");
        }

        /// <summary>
        /// Re-tests the build requirements against a freshly invalidated nearby-container index;
        /// if they are not met, placement is refused without running vanilla.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            // In any of these cases the Prefix returns true and vanilla placement runs unchanged.
            if (__instance != Player.m_localPlayer || !Runtime.CraftActive ||
                piece == null || __instance.NoCostCheat())
            {
                return true;
            }

            Runtime.Index.Invalidate();
            // HaveRequirements is itself a target of AugmentScopePatch, so this check counts
            // nearby containers against the index invalidated just above.
            if (__instance.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class OwnershipResponsePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Container), "RPC_StackResponse");
        }

        private static bool Prefix(Container __instance, object[] __args)
        {
            // Responses for containers that OwnershipRequests.Consume does not claim go to vanilla
            // untouched. Claimed ones are handled here, and vanilla's handler is skipped.
            if (!OwnershipRequests.Consume(__instance))
            {
                return true;
            }

            // The second RPC argument is read as the grant flag. A missing or non-bool argument
            // counts as a denial, which hands the container to DeferredTakes.OnDenied.
            bool granted = __args.Length > 1 && __args[1] is bool && (bool)__args[1];

            if (!granted)
            {
                DeferredTakes.OnDenied(__instance);
            }

            Log.Debug(granted ? "Owner handed over " + __instance.name : "Owner kept " + __instance.name + " (open by someone)");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class CookingTimerPatch
    {
        /// <summary>
        /// Static, so only the first failure in the process is logged as a warning; later failures
        /// are dropped silently.
        /// </summary>
        private static bool warned;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(CookingStation), "HoverText",
                delegate(MethodInfo m)
                {
                    // Only parameterless HoverText overloads returning string are patched.
                    return m.ReturnType == typeof(string) && m.GetParameters().Length == 0;
                });
        }

        private static void Postfix(CookingStation __instance, ref string __result)
        {
            try
            {
                using (Perf.Measure(Perf.Feature.CookingTimers))
                {
                    // If Append throws, the assignment never happens and the original hover text
                    // is kept.
                    __result = CookingTimers.Append(__instance, __result);
                }
            }
            catch (Exception ex)
            {
                if (warned)
                {
                    return;
                }

                warned = true;
                Log.Warn("Cooking timers: " + ex.Message + " (check the formats in '8 - Cooking Timers')");
            }
        }
    }

    [HarmonyPatch]
    internal static class StationFeedPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every station entry point that adds items or fuel shares this Prefix, Postfix and
            // Finalizer. __originalMethod.Name tells StationCapacity and StationSupply which
            // action is running.
            foreach (MethodBase method in Reflect.Methods(typeof(Smelter), "OnAddOre"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(Smelter), "OnAddFuel"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(CookingStation), "OnInteract"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(CookingStation), "OnAddFuelSwitch"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(Fermenter), "Interact"))
            {
                yield return method;
            }
        }

        // Carries across the call whether the station limit is being tracked, the fill level
        // before the use, and the supply loan to return afterwards.
        internal sealed class Use
        {
            /// <summary>
            /// Given back through StationSupply.AfterUse in the Finalizer, including when the
            /// original throws.
            /// </summary>
            public StationSupply.Loan Loan;
            public bool Counted;
            public float UsedBefore;
        }

        /// <summary>
        /// If the station counts as full once pending sends are included, the use is refused
        /// without running vanilla and __result is false. Otherwise a supply loan is taken and
        /// vanilla runs.
        /// </summary>
        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod,
            ref bool __result, out Use __state)
        {
            __state = null;

            try
            {
                bool counted;
                float usedBefore;

                if (StationCapacity.FullWithPending(__instance, __originalMethod.Name, out counted, out usedBefore))
                {
                    // When the second argument is a bool true, no message is shown. Otherwise the
                    // first Humanoid found among the arguments gets the centre "$msg_itsfull"
                    // message.
                    bool user = __args.Length > 1 && __args[1] is bool && (bool)__args[1];

                    foreach (object arg in __args)
                    {
                        Humanoid humanoid = arg as Humanoid;
                        if (humanoid != null && !user)
                        {
                            humanoid.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                            break;
                        }
                    }

                    __result = false;
                    return false;
                }

                // Counted and UsedBefore are kept so the Postfix can report a successful send
                // against the fill level read before the use.
                __state = new Use { Counted = counted, UsedBefore = usedBefore,
                    Loan = StationSupply.BeforeUse(__instance, __originalMethod.Name, __args) };
            }
            catch (Exception ex)
            {
                // On failure __state may stay null, vanilla still runs, and the Postfix and
                // Finalizer treat the call as untracked.
                Log.Warn("Station supply failed: " + ex.Message);
            }

            return true;
        }

        private static void Postfix(object __instance, MethodBase __originalMethod, bool __result, Use __state)
        {
            // Reports only tracked uses that the original reported as successful.
            if (__state == null || !__state.Counted || !__result)
            {
                return;
            }

            try
            {
                StationCapacity.Sent(__instance, __originalMethod.Name, __state.UsedBefore);
            }
            catch (Exception ex)
            {
                Log.Debug("Station limit tracking: " + ex.Message);
            }
        }

        private static Exception Finalizer(Exception __exception, Use __state)
        {
            // Runs even when the original throws. It passes null when the Prefix created no Use.
            StationSupply.AfterUse(__state == null ? null : __state.Loan);
            return __exception;
        }
    }

    [HarmonyPatch]
    internal static class ContainerHoverPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Container), "GetHoverText");
        }

        private static void Postfix(Container __instance, ref string __result)
        {
            try
            {
                // A null summary leaves the hover text unchanged. Exceptions are logged only at
                // debug level, so hovering keeps working.
                string summary = ContainerContents.Describe(__instance);
                if (summary != null)
                {
                    __result += summary;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("ContainerHoverPatch: " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    internal static class ItemTooltipPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(ItemDrop.ItemData), "GetTooltip",
                delegate(MethodInfo m)
                {
                    // Only static GetTooltip overloads whose first parameter is ItemData, so the
                    // Postfix can bind item, crafting and appending.
                    return m.IsStatic && Reflect.FirstParamIs<ItemDrop.ItemData>(m);
                });
        }

        private static void Postfix(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            try
            {
                // Text is added only when appending is false.
                if (appending)
                {
                    return;
                }

                string description;

                using (Perf.Measure(Perf.Feature.ItemTooltip))
                {
                    description = ItemTooltip.Describe(item, crafting);
                }

                if (description != null)
                {
                    __result += description;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("ItemTooltipPatch: " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    internal static class StationFillPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Switch), "Interact");
        }

        private static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Only alternate, non-hold interactions are candidates; every other interaction goes
            // straight to vanilla.
            if (!alt || hold)
            {
                return true;
            }

            try
            {
                bool handled;
                // If TryFill returns false, vanilla runs. If it returns true, vanilla is skipped
                // and handled becomes the interaction result.
                if (!StationSupply.TryFill(__instance, character, out handled))
                {
                    return true;
                }

                __result = handled;
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("Station fill failed: " + ex.Message);
                // After a failure, vanilla runs as if the patch were absent.
                return true;
            }
        }
    }

    [HarmonyPatch]
    internal static class StationHoverPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in Reflect.Methods(typeof(Smelter), "OnHoverAddOre"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(Smelter), "OnHoverAddFuel"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(CookingStation), "GetHoverText"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(CookingStation), "OnHoverFuelSwitch"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(Fermenter), "GetHoverText"))
            {
                yield return method;
            }
        }

        /// <summary>
        /// Each hover on these stations calls StationSupply.Warm with the hovered method's name.
        /// Failures are logged at debug level and the hover text is left as it was.
        /// </summary>
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            try
            {
                StationSupply.Warm(__instance, __originalMethod.Name);
            }
            catch (Exception ex)
            {
                Log.Debug("StationHoverPatch: " + ex.Message);
            }
        }
    }
}
