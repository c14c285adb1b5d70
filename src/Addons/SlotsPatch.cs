using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons;

[HarmonyPatch]
internal static class PortalItemsPatch
{
    /// <summary>
    /// Only the overload that takes a single GlobalKeys value.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(GlobalKeys));

    private static bool Prefix(GlobalKeys key, ref bool __result)
    {
        // While portal items are on, the game's teleport-everything key reads as set.
        if (key != GlobalKeys.TeleportAll || !TeleportCommands.PortalItemsOn)
        {
            return true;
        }

        // Skips the original and reports the key as set. Only the returned value changes.
        __result = true;
        return false;
    }
}

[HarmonyPatch]
internal static class TeleportRpcPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Game), "Start");

    private static void Postfix()
    {
        // A failure is logged rather than thrown, so game start goes on.
        try
        {
            TeleportCommands.RegisterRpcs();
        }
        catch (Exception ex)
        {
            Log.Warn("/tp player messages could not be set up: " + ex.Message);
        }
    }
}

[HarmonyPatch]
internal static class TeleportCommandsPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Terminal), "InitTerminal");

    private static void Postfix()
    {
        try
        {
            TeleportCommands.Register();
        }
        catch (Exception ex)
        {
            Log.Warn("Teleport markers could not be set up: " + ex.Message);
        }

        // Each registration has its own try, so one failing does not stop the other.
        try
        {
            FindCommand.Register();
        }
        catch (Exception ex)
        {
            Log.Warn("/find could not be set up: " + ex.Message);
        }
    }
}
