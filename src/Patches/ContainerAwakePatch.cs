/*
 * Harmony patches that register every container on Awake and let SharedContainers change how
 * chests are opened, viewed, loaded and edited. Awake registers each container with
 * ContainerRegistry and SharedContainers. Prefixes on the open response, Load and inventory-GUI
 * actions then defer to SharedContainers. A transpiler replaces the ownership test in
 * InventoryGui.UpdateContainer with SharedContainers.CanView.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Patches
{
    [HarmonyPatch]
    internal static class ContainerAwakePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Container), "Awake");
        }

        private static void Postfix(Container __instance)
        {
            // Registry registration sits outside the try, so its exceptions are not caught here.
            // Only shared-chest setup failures are logged and skipped per container.
            ContainerRegistry.Register(__instance);

            try
            {
                SharedContainers.Register(__instance);
            }
            catch (Exception ex)
            {
                Log.Warn("Shared chest setup failed for " + __instance.name + ": " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    internal static class SharedOpenPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Container), "RPC_OpenResponse");
        }

        private static bool Prefix(Container __instance, bool granted)
        {
            // A granted open always runs vanilla. On refusal, OnVanillaOpenRefused's return
            // decides whether vanilla's handler still runs.
            return granted || SharedContainers.OnVanillaOpenRefused(__instance);
        }
    }

    [HarmonyPatch]
    internal static class SharedViewPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(InventoryGui), "UpdateContainer");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo isOwner = AccessTools.Method(typeof(Container), "IsOwner");
            MethodInfo canView = AccessTools.Method(typeof(SharedContainers), "CanView");

            var code = new List<CodeInstruction>(instructions);
            int replaced = 0;

            // Edits each matching instruction in place, so labels and surrounding IL stay where
            // they were.
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode != OpCodes.Callvirt && instruction.opcode != OpCodes.Call)
                {
                    continue;
                }

                // Container.IsOwner is an instance method; CanView takes the container as an argument.
                if (!object.Equals(instruction.operand, isOwner))
                {
                    continue;
                }

                // A static method must be reached with Call, not Callvirt. The container already
                // on the stack becomes CanView's argument, so its signature must consume exactly
                // what IsOwner did.
                instruction.opcode = OpCodes.Call;
                instruction.operand = canView;
                replaced++;
            }

            // Throwing makes this patch fail; PatchInstaller.Apply catches the exception, logs it
            // and disables only this patch.
            if (replaced == 0)
            {
                throw new InvalidOperationException("Container.IsOwner check not found in InventoryGui.UpdateContainer");
            }

            return code;
        }
    }

    [HarmonyPatch]
    internal static class SharedLoadPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return Reflect.Methods(typeof(Container), "Load");
        }

        private static void Prefix(Container __instance)
        {
            // Runs before vanilla Load, so SharedContainers sees the container before its contents
            // are reloaded.
            SharedContainers.BeforeLoad(__instance);
        }
    }

    [HarmonyPatch]
    internal static class SharedEditPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "OnSelectedItem"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "OnRightClickItem"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "OnTakeAll"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "OnStackAll"))
            {
                yield return method;
            }

            foreach (MethodBase method in Reflect.Methods(typeof(InventoryGui), "OnDropOutside"))
            {
                yield return method;
            }
        }

        /// <summary>
        /// Returns BeforeGuiAction's answer, so SharedContainers decides whether the vanilla GUI
        /// action runs.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, MethodBase __originalMethod, object[] __args)
        {
            try
            {
                SharedContainers.GuiAction action;
                switch (__originalMethod.Name)
                {
                    case "OnSelectedItem":
                        action = SharedContainers.GuiAction.Select;
                        break;
                    case "OnRightClickItem":
                        action = SharedContainers.GuiAction.RightClick;
                        break;
                    case "OnTakeAll":
                        action = SharedContainers.GuiAction.TakeAll;
                        break;
                    case "OnStackAll":
                        action = SharedContainers.GuiAction.StackAll;
                        break;
                    default:
                        // Only OnDropOutside remains among the targets, so it is the default.
                        action = SharedContainers.GuiAction.DropOutside;
                        break;
                }

                InventoryGrid grid = null;
                ItemDrop.ItemData item = null;
                Vector2i pos = default(Vector2i);
                InventoryGrid.Modifier mode = default(InventoryGrid.Modifier);

                // Arguments are matched by type rather than position, so differing overload
                // signatures work. Any kind not found stays null or default.
                foreach (object arg in __args)
                {
                    if (arg is InventoryGrid)
                    {
                        grid = (InventoryGrid)arg;
                    }
                    else if (arg is ItemDrop.ItemData)
                    {
                        item = (ItemDrop.ItemData)arg;
                    }
                    else if (arg is Vector2i)
                    {
                        pos = (Vector2i)arg;
                    }
                    else if (arg is InventoryGrid.Modifier)
                    {
                        mode = (InventoryGrid.Modifier)arg;
                    }
                }

                return SharedContainers.BeforeGuiAction(__instance, action, grid, item, pos, mode);
            }
            catch (Exception ex)
            {
                Log.Warn("Shared chest click failed: " + ex.Message);
                // After a failure, vanilla runs unless the GUI is showing a chest owned by someone
                // else, in which case the action is blocked.
                return !SharedContainers.ShowsChestOwnedByOther(__instance);
            }
        }
    }
}
