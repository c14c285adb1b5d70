using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;

namespace IxraRio.Addons;

/// <summary>
///     Skip intro video: stops the intro cinematic the game plays at start.
/// </summary>
/// <remarks>
///     Before the start screen comes up, the platform pref <c>SkipIntroCinematic</c>
///     is set so the game skips the cinematic; right after, the previous value is
///     put back, or the pref is removed again if it did not exist.
/// </remarks>
[HarmonyPatch]
internal static class SkipIntroPatch
{
    private const string Key = "SkipIntroCinematic";

    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(FejdStartup), "Start");

    private static void Prefix(out int __state)
    {
        // -1: nothing changed; -2: pref did not exist; >= 0: previous value
        __state = -1;
        try
        {
            // If the pref is already true, nothing is changed and nothing is put back afterwards.
            if (!Runtime.Settings.Enabled || !Runtime.Settings.SkipIntroVideo || PlatformPrefs.GetBool(Key)) return;

            // GetInt keeps the exact previous value; -2 marks a missing key, which is deleted
            // again afterwards.
            __state = PlatformPrefs.HasKey(Key) ? PlatformPrefs.GetInt(Key) : -2;
            PlatformPrefs.SetBool(Key, true);
            Log.Info("Skip intro video: the intro cinematic is skipped.");
        }
        catch (Exception e)
        {
            Log.Debug("Skip intro video: " + e.Message);
        }
    }

    /// <summary>
    /// A finalizer runs even if Start throws, so the player's pref is always put back.
    /// </summary>
    private static void Finalizer(int __state)
    {
        try
        {
            if (__state == -2) PlatformPrefs.DeleteKey(Key);
            else if (__state >= 0) PlatformPrefs.SetInt(Key, __state);
        }
        catch (Exception e)
        {
            Log.Debug("Skip intro video: " + e.Message);
        }
    }
}
