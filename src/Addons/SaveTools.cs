using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;

namespace IxraRio.Addons;

internal static class SaveTools
{
    /// <summary>
    /// SaveSystem.Copy is looked up by reflection; if the game renames or changes it this stays
    /// null and every backup reports failure instead of throwing.
    /// </summary>
    private static readonly MethodInfo s_copy =
        AccessTools.Method(typeof(SaveSystem), "Copy",
            new[] { typeof(SaveFile), typeof(string), typeof(FileHelpers.FileSource) });

    private static Terminal s_reporter;
    /// <summary>
    /// Non-null while a host save is waiting for ZNet.WorldSaveFinished; it blocks a second
    /// /saveall and is cleared by OnWorldSaved or by the three-minute timeout in Tick.
    /// </summary>
    private static string s_pendingStamp;
    private static float s_pendingSince;
    private static bool s_hooked;
    /// <summary>
    /// Set by /loadall just before logging out and read once by RestorePending when the main menu
    /// starts again; static so it survives the scene change.
    /// </summary>
    private static Snapshot s_restore;
    /// <summary>
    /// True only when the host restores a snapshot that has a world part; guests restore just their
    /// character.
    /// </summary>
    private static bool s_restoreWorld;

    /// <summary>
    /// One plain-text index of all snapshots for every world and character, kept under the BepInEx
    /// config folder.
    /// </summary>
    private static string IndexPath =>
        Path.Combine(Path.Combine(Paths.ConfigPath, "IxraRio"), "snapshots.txt");

    private static void Say(Terminal t, string text) => t?.AddString("<color=#FFD27F>IxraRio</color> " + text);

    public static void Register()
    {
        new Terminal.ConsoleCommand("saveall",
            "save the world and every character now, plus a snapshot of the world and your character that /loadall can bring back",
            _ => SaveAll(_.Context));
        new Terminal.ConsoleCommand("loadall",
            "[n] [yes] - list the /saveall snapshots, or bring the world and your character back to snapshot n together",
            _ => LoadAll(_.Context, _.Args));
        new Terminal.ConsoleCommand("pause",
            "[now] - pause the game for everyone: alone at once, with others by vote (1 = pause, 2 = keep playing); 'now' = host pauses without a vote; paused = resume",
            _ => SaveAndPause.Toggle(_.Context, _.Args.Length > 1 && _.Args[1].Equals("now", StringComparison.OrdinalIgnoreCase)));
        new Terminal.ConsoleCommand("resume",
            "end the pause for everyone after a short countdown", _ => SaveAndPause.Resume(_.Context));
    }

    /// <summary>
    /// Both the master switch and the SaveAndPause feature must be on; every command checks this
    /// first.
    /// </summary>
    private static bool On => Runtime.Settings.Enabled && Runtime.Settings.SaveAndPause;

    public static void SaveAll(Terminal t)
    {
        if (!On) { Say(t, "saveall is switched off (0 - Features → SaveAndPause)."); return; }
        var net = ZNet.instance;
        if (net == null || Game.instance == null || Player.m_localPlayer == null)
        {
            Say(t, "saveall works once you are in a world.");
            return;
        }
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DontSaveCharacter))
            Say(t, "WARNING: this session is set not to save characters.");
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DontSaveWorld))
            Say(t, "WARNING: this session is set not to save the world.");
        // IsSaving covers a save the game started itself, and the pending stamp covers our own
        // save whose report hasn't come back yet.
        if (net.IsSaving() || s_pendingStamp != null)
        {
            Say(t, "a save is already running; wait for \"snapshot saved\" and try again.");
            return;
        }
        var me = Game.instance.GetPlayerProfile();
        // Second resolution, so two /saveall in the same second share a stamp; Remember replaces
        // the earlier entry with the same stamp, world and character.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // A guest cannot write the world, so only the character is saved and copied at once; the
        // snapshot has an empty World, which marks it as a guest snapshot everywhere else.
        if (!net.IsServer())
        {
            // The profile is written before the copy so the snapshot holds the current character
            // rather than the last autosave.
            Game.instance.SavePlayerProfile(false, false);
            bool ok = Backup(SaveDataType.Character, me.GetFilename(), stamp, out string why);
            if (ok)
                Remember(new Snapshot
                {
                    Stamp = stamp, World = "", Character = me.GetFilename(), CharacterName = me.GetName(),
                    Day = Day(), Note = "guest in " + net.GetWorldName()
                });
            net.SaveWorldAndPlayerProfiles();
            Say(t, ok
                ? "saved " + me.GetName() + " and made a snapshot of your character (" + stamp + "). Asked the host to save the world (works if you are on its admin list)."
                : "saved " + me.GetName() + ", but the snapshot failed: " + why);
            return;
        }
        // Subscribe once per session; a second subscription would run OnWorldSaved twice per save.
        if (!s_hooked)
        {
            ZNet.WorldSaveFinished += OnWorldSaved;
            s_hooked = true;
        }
        s_reporter = t;
        s_pendingStamp = stamp;
        // The world save takes a while; the snapshot - and the report - follow only once the game
        // has written it (ZNet.WorldSaveFinished).
        s_pendingSince = Time.realtimeSinceStartup;
        // Collected before saving so the report can name the peers asked to save; peers without an
        // RPC yet are skipped.
        var askedForTheirs = net.GetPeers().Where(p => p.m_rpc != null)
            .Select(p => string.IsNullOrEmpty(p.m_playerName) ? p.m_socket.GetEndPointString() : p.m_playerName)
            .ToList();
        net.SaveWorldAndPlayerProfiles();
        // Only when someone is connected are guests told the stamp, so they make matching
        // character snapshots (see OnHostSnapshot).
        if (askedForTheirs.Count > 0) SaveAndPause.TellSnapshot(stamp);
        Say(t, "saving world \"" + net.GetWorldName()
                                  + "\" and characters: " + me.GetName()
                                  + (askedForTheirs.Count > 0 ? ", and asked " + string.Join(", ", askedForTheirs) + " to save theirs" : "") + ".");
        Say(t, "the world is written in the background; \"snapshot saved\" follows here when it is done.");
    }

    public static void Tick()
    {
        // Gives up after 180 s of real time; without it a save that never reports would block
        // /saveall for the rest of the session.
        if (s_pendingStamp == null || Time.realtimeSinceStartup - s_pendingSince < 180f) return;
        Say(s_reporter, "the world save didn't report back in 3 minutes; no snapshot made. Look at the game's log, then try /saveall again.");
        s_pendingStamp = null;
        s_reporter = null;
    }

    private static void OnWorldSaved()
    {
        // A world save that /saveall did not start also fires this event; with no pending stamp it
        // is ignored.
        string stamp = s_pendingStamp;
        if (stamp == null) return;
        // Cleared before the copying, so an exception below still releases the block on the next
        // /saveall.
        s_pendingStamp = null;
        var t = s_reporter;
        s_reporter = null;
        try
        {
            var net = ZNet.instance;
            var me = Game.instance?.GetPlayerProfile();
            if (net == null || me == null) return;
            string world = net.GetWorldName();
            float seconds = Time.realtimeSinceStartup - s_pendingSince;
            bool worldOk = Backup(SaveDataType.World, world, stamp, out string whyWorld);
            // The world and the host's character are both copied under the same stamp; the
            // snapshot is only listed if both copies succeeded.
            bool hisOk = Backup(SaveDataType.Character, me.GetFilename(), stamp, out string whyHis);
            if (worldOk && hisOk)
            {
                Remember(new Snapshot
                    { Stamp = stamp, World = world, Character = me.GetFilename(), CharacterName = me.GetName(), Day = Day() });
                Say(t, $"world saved ({seconds:0.0} s) and snapshot saved: {world} + {me.GetName()}, day " + Day()
                          + ", " + stamp + ". /loadall lists the snapshots.");
                Log.Info("Save & load: snapshot " + stamp + " of " + world + " + " + me.GetFilename() + " saved.");
            }
            else
            {
                Say(t, $"world saved ({seconds:0.0} s), but the snapshot failed: "
                          + (worldOk ? "" : "world: " + whyWorld + " ")
                          + (hisOk ? "" : "character: " + whyHis));
            }
        }
        catch (Exception e)
        {
            Say(t, "world saved, but the snapshot failed: " + e.Message);
            Log.Warn($"Save & load: snapshot failed: {e}");
        }
    }

    /// <summary>
    /// Runs on a guest when the host announces a snapshot; the stamp is reused so that the guest's
    /// character copy lines up with the host's world copy.
    /// </summary>
    public static void OnHostSnapshot(long sender, string stamp)
    {
        var net = ZNet.instance;
        if (!On || net == null || net.IsServer() || Game.instance == null
            || Player.m_localPlayer == null || string.IsNullOrEmpty(stamp)) return;
        var me = Game.instance.GetPlayerProfile();
        Game.instance.SavePlayerProfile(false, false);
        bool ok = Backup(SaveDataType.Character, me.GetFilename(), stamp, out string why);
        if (ok)
        {
            Remember(new Snapshot
                { Stamp = stamp, World = "", Character = me.GetFilename(), CharacterName = me.GetName(),
                  Day = Day(), Note = "guest in " + net.GetWorldName() });
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "The host saved: snapshot of your character made");
        }
        else
        {
            Log.Warn("Save & load: the host's snapshot " + stamp + ": our character couldn't be copied (" + why + ").");
        }
    }

    private static int Day()
    {
        // Gives 0 when there is no environment yet, so a snapshot still gets listed.
        try { return EnvMan.instance != null ? EnvMan.instance.GetDay() : 0; }
        catch (Exception) { return 0; }
    }

    /// Copies the current save of <paramref name="name"/> as a backup named after <paramref name="stamp"/>,
    /// through the game's own SaveSystem.Copy.
    private static bool Backup(SaveDataType type, string name, string stamp, out string why)
    {
        why = "";
        if (s_copy == null) { why = "the game's copy function wasn't found (game update?)"; return false; }
        // A save made moments ago may not be in the cached list yet, so the cache is refreshed
        // once before giving up.
        if (!SaveSystem.TryGetSaveByName(name, type, out var save) || save.IsDeleted)
        {
            SaveSystem.ForceRefreshCache();
            if (!SaveSystem.TryGetSaveByName(name, type, out save) || save.IsDeleted)
            {
                why = "no " + type.ToString().ToLowerInvariant() + " save called " + name;
                return false;
            }
        }
        var file = save.PrimaryFile;
        bool cloud = file.m_source == FileHelpers.FileSource.Cloud;
        // The copy always goes to local storage; BackupName gets the cloud flag because the name
        // of a backup of a cloud save differs from a local one.
        if (!(bool)s_copy.Invoke(null, new object[] { file, SnapshotList.BackupName(name, stamp, cloud), FileHelpers.FileSource.Local }))
        {
            why = "the game couldn't copy it";
            return false;
        }
        return true;
    }

    // ---- the list of snapshots -------------------------------------------

    private static List<Snapshot> Load()
    {
        // An unreadable or missing index counts as empty; the backup files themselves stay in
        // place.
        try { return File.Exists(IndexPath) ? SnapshotList.Parse(File.ReadAllText(IndexPath)) : new List<Snapshot>(); }
        catch (Exception e) { Log.Warn("Save & load: snapshots.txt couldn't be read: " + e.Message); return new List<Snapshot>(); }
    }

    private static void Store(List<Snapshot> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IndexPath));
            File.WriteAllText(IndexPath, SnapshotList.Serialize(list));
        }
        catch (Exception e) { Log.Warn("Save & load: snapshots.txt couldn't be written: " + e.Message); }
    }

    private static void Remember(Snapshot s)
    {
        var list = Load();
        // Drops an entry with the same stamp, world and character before adding the new one, so a
        // repeat keeps only one line.
        list.RemoveAll(x => x.Stamp == s.Stamp && x.World == s.World && x.Character == s.Character);
        list.Add(s);
        // Prunes only snapshots of this same world and character pair beyond SnapshotsToKeep,
        // deleting their backup files as well as their index lines.
        foreach (var old in SnapshotList.Beyond(list, s.World, s.Character, Runtime.Settings.SnapshotsToKeep))
        {
            // Guest snapshots have no world copy to delete.
            if (old.World.Length > 0) DeleteBackup(SaveDataType.World, old.World, old.Stamp);
            DeleteBackup(SaveDataType.Character, old.Character, old.Stamp);
            list.Remove(old);
        }
        Store(list);
    }

    // ---- copies of one snapshot ------------------------------------------

    private static SaveFile FindBackup(SaveDataType type, string name, string stamp)
    {
        if (!SaveSystem.TryGetSaveByName(name, type, out var save)) return null;
        string local = SnapshotList.BackupName(name, stamp, false);
        string cloud = SnapshotList.BackupName(name, stamp, true);
        // Either name is accepted, since the source could have been local or cloud when the copy
        // was made.
        return save.BackupFiles.FirstOrDefault(b => b.Name == local || b.Name == cloud);
    }

    private static void DeleteBackup(SaveDataType type, string name, string stamp)
    {
        try
        {
            var b = FindBackup(type, name, stamp);
            if (b != null && SaveSystem.Delete(b))
                Log.Info("Save & load: old snapshot " + stamp + " of " + name + " deleted (SnapshotsToKeep).");
        }
        catch (Exception e) { Log.Debug("Save & load: deleting old snapshot " + stamp + " of " + name + ": " + e.Message); }
    }

    // ---- /loadall ---------------------------------------------------------

    private static void LoadAll(Terminal t, string[] args)
    {
        if (!On) { Say(t, "loadall is switched off (0 - Features → SaveAndPause)."); return; }
        var net = ZNet.instance;
        if (net == null || Game.instance == null || Player.m_localPlayer == null)
        {
            Say(t, "loadall works in a world: start the world you want to bring back, then /loadall.");
            return;
        }
        bool host = net.IsServer();
        string world = net.GetWorldName();
        string me = Game.instance.GetPlayerProfile().GetFilename();
        // The host sees the snapshots of this world with this character; a guest sees only its
        // world-less character snapshots.
        var mine = Load().Where(s => s.Character == me && (host ? s.World == world : s.World.Length == 0)).ToList();
        string arg = args.Length > 1 ? args[1] : "";
        bool yes = args.Length > 2 && args[2].Equals("yes", StringComparison.OrdinalIgnoreCase);
        if (mine.Count == 0)
        {
            Say(t, "no snapshots of " + (host ? world + " with " : "") + "this character yet: /saveall makes one.");
            return;
        }
        // Pick gives null for a missing or unusable number, and then the list is shown instead.
        var chosen = SnapshotList.Pick(mine, arg);
        if (chosen == null)
        {
            // No number given: list them.
            Say(t, "snapshots of " + (host ? world + " + " : "") + Game.instance.GetPlayerProfile().GetName() + " (newest first):");
            for (int i = 0; i < mine.Count && t != null; i++)
                t.AddString($"  {i + 1}. {mine[i].When:yyyy-MM-dd HH:mm:ss}   day {mine[i].Day}{(mine[i].Note.Length > 0 ? "   " + mine[i].Note : "")}");
            Say(t, "/loadall <number> to bring one back.");
            return;
        }
        bool both = host && chosen.World.Length > 0;
        // Both backups are checked before anything happens, so a restore is not left with only one
        // half done.
        if (both && FindBackup(SaveDataType.World, chosen.World, chosen.Stamp) == null)
        {
            Say(t, "the world backup of " + chosen.Stamp + " is gone (deleted in Manage saves?).");
            return;
        }
        if (FindBackup(SaveDataType.Character, chosen.Character, chosen.Stamp) == null)
        {
            Say(t, "the character backup of " + chosen.Stamp + " is gone (deleted in Manage saves?).");
            return;
        }
        string what = both ? "the world " + chosen.World + " and " + chosen.CharacterName : chosen.CharacterName;
        // Without "yes" this only explains the consequences; the command has to be typed again
        // with "yes".
        if (!yes)
        {
            Say(t, $"this brings {what} back to {chosen.When:yyyy-MM-dd HH:mm:ss} (day {chosen.Day}). You go back to the main menu"
                      + (host && net.GetPeerConnections() > 0 ? ", everyone connected is disconnected" : "")
                      + "; what is there now is kept as a \"_backup_restore\" in Manage saves.");
            Say(t, "type /loadall " + arg + " yes to do it.");
            return;
        }
        // Put the files in place only after the game has closed the current world's saves.
        s_restore = chosen;
        s_restoreWorld = both;
        Log.Info("Save & load: bringing back " + what + " to " + chosen.Stamp + "; logging out first.");
        Say(t, "going to the main menu to bring the snapshot back...");
        // The files are replaced only once the menu is up and nothing holds the world or the
        // character open.
        Game.instance.Logout(true, true);
    }

    /// Called once the main menu is up again (patch on FejdStartup.Start).
    public static void RestorePending()
    {
        var want = s_restore;
        if (want == null) return;
        // Cleared first so that a failure, or a later menu start, never repeats the restore.
        s_restore = null;
        var done = new List<string>();
        try
        {
            // Refreshed before and after: before so the backups made during the session are found,
            // and after so the menu lists the restored saves.
            SaveSystem.ForceRefreshCache();
            if (s_restoreWorld) done.Add(Restore(SaveDataType.World, want.World, want.Stamp));
            done.Add(Restore(SaveDataType.Character, want.Character, want.Stamp));
        }
        finally
        {
            SaveSystem.ForceRefreshCache();
            SaveSystem.ClearWorldListCache(true);
        }
        string msg = "Snapshot " + want.Stamp + ": " + string.Join("; ", done);
        Log.Info("Save & load: " + msg);
        // The console can be gone during the scene change; the log line above already holds the
        // result.
        try { Console.instance?.Print("IxraRio " + msg); }
        catch (Exception) { }
    }

    private static string Restore(SaveDataType type, string name, string stamp)
    {
        var b = FindBackup(type, name, stamp);
        if (b == null) return name + ": backup not found";
        var result = SaveSystem.RestoreBackup(b);
        return name + ": " + (result == SaveSystem.RestoreBackupResult.Success ? "restored" : result.ToString());
    }
}

[HarmonyPatch]
internal static class SaveCommandsPatch
{
    private static bool s_done;
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Terminal), "InitTerminal");

    private static void Postfix()
    {
        // InitTerminal runs for every terminal (console and chat); registering the commands twice
        // is avoided.
        if (s_done) return;
        s_done = true;
        try { SaveTools.Register(); }
        catch (Exception e) { Log.Warn("saveall / loadall / pause could not be set up: " + e.Message); }
    }
}

/// Pause vote by chat: while a vote is open, a chat line that is exactly "1" (pause) or "2" (keep
/// playing) is the vote instead of something said; anything else goes through.
[HarmonyPatch]
internal static class PauseVoteChatPatch
{
    private static readonly FieldInfo s_input = AccessTools.Field(typeof(Terminal), "m_input");
    private static PropertyInfo s_text;

    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Chat), "InputText");

    private static bool Prefix(Chat __instance)
    {
        try
        {
            if (!SaveAndPause.VoteOpen || s_input == null) return true;
            var input = s_input.GetValue(__instance);
            if (input == null) return true;
            // The input component is found by reflection, and its "text" property is looked up
            // once and cached.
            s_text ??= input.GetType().GetProperty("text");
            string said = (s_text?.GetValue(input) as string)?.Trim();
            if (said != "1" && said != "2") return true;
            // Clearing the input and returning false keeps the vote digit out of the chat.
            s_text.SetValue(input, "");
            SaveAndPause.CastLocal(said == "1");
            return false;
        }
        catch (Exception e)
        {
            Log.Debug("Pause vote (chat): " + e.Message);
            return true;
        }
    }
}

/// While the pause is held, the game counts as paused for the local player, also where the game
/// itself would not pause.
[HarmonyPatch]
internal static class HoldPausePatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(Game), "IsPaused");

    private static void Postfix(ref bool __result)
    {
        // Can only turn a false result into true, never unpause what the game itself paused, and
        // only while in a world.
        if (!__result && SaveAndPause.Held && Player.m_localPlayer != null) __result = true;
    }
}

/// Bring-back of a /loadall snapshot: after the back-to-menu (world and players closed), the snapshot
/// copies are put over the current saves while nothing has them loaded; the login screen that comes
/// next sees them.
[HarmonyPatch]
internal static class RestoreOnMenuPatch
{
    private static IEnumerable<MethodBase> TargetMethods() => Reflect.Methods(typeof(FejdStartup), "Start");

    /// <summary>
    /// This Prefix runs before the menu reads the save lists, so they already show the restored
    /// files.
    /// </summary>
    private static void Prefix()
    {
        try { SaveTools.RestorePending(); }
        catch (Exception e) { Log.Warn($"Save & load: restoring the snapshot failed: {e}"); }
    }
}
