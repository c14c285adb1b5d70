/*
 * Checks the pause, vote and save-snapshot add-ons through chat commands typed into a simulated
 * World, RPCs delivered by hand, and files under the save and config paths. Alone, /pause or the P
 * key pause at once; with peers, /pause starts a chat vote, and a guest asks the host instead.
 * /saveall writes backup copies of the world and character plus a line in snapshots.txt. /loadall
 * picks a snapshot, asks for confirmation, logs out and restores the files once the main menu
 * starts. Tests that may leave the game paused end with Resume.
 */
using System.IO;
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class SaveTests
    {
        private static void Resume(World w)
        {
            // Does nothing when the game is running; otherwise it types /resume and steps half a
            // second past the resume countdown so the game is running again.
            if (!Game.IsPaused()) return;
            w.Type("/resume");
            w.Step(Runtime.Settings.PauseResumeSeconds + 0.5f);
        }

        [Fact]
        public void AloneTheKeyOrPausePausesAtOnceAndResumeCountsDown()
        {
            using var w = new World();
            Assert.Equal("Game paused. /resume or P resumes.", w.Type("/pause"));
            w.Step();
            Assert.True(Game.IsPaused());
            // A pause sets Time.timeScale to 0 and draws the paused banner.
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("PAUSED - /resume to continue", GUI.Drawn);

            w.Type("/resume");
            // Resume counts down: the game is still paused after 1 s and running after 3.5 s in
            // all with the default setting.
            w.Step(1f);
            Assert.True(Game.IsPaused());
            w.Step(2.5f);
            Assert.False(Game.IsPaused());

            // Holding P alone pauses again at once, with no vote.
            w.Hold(KeyCode.P);
            w.Step();
            Assert.True(Game.IsPaused());
            Resume(w);
        }

        [Fact]
        public void WithOthersPauseIsVotedOn()
        {
            using var w = new World();
            // Two peers make three players, so /pause starts a vote instead of pausing.
            ZNet.instance.m_peers.Add(new ZNetPeer(7, "Eve"));
            ZNet.instance.m_peers.Add(new ZNetPeer(8, "Bob"));
            w.Type("/pause");
            w.Step();
            Assert.False(Game.IsPaused());
            Assert.Contains("Tester asks to pause the game: type 1 (pause) or 2 (keep playing) in chat", MessageHud.Shown);

            // Typing 1 casts the local vote, and the chat input is emptied, so the digit is not
            // sent as a message.
            w.Type("1");
            Assert.Empty(Chat.instance.m_input.text);
            ZNet.Sent.Clear();
            // Eve's yes plus the local one is enough to pause; Bob never votes. The host then
            // sends IxraRio_Pause true to the others.
            ZRoutedRpc.instance.Deliver(7, "IxraRio_VoteCast", true);
            w.Step();
            Assert.True(Game.IsPaused());
            Assert.Contains(ZNet.Sent, c => c.Method == "IxraRio_Pause" && (bool)c.Args[0]);
            Resume(w);
        }

        [Fact]
        public void AGuestAsksTheHostToPause()
        {
            using var w = new World();
            w.Step();
            // Turns the game into a guest whose server peer is 9.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_serverPeerID = 9;
            ZNet.instance.m_peers.Add(new ZNetPeer(9, "Host"));
            ZNet.Sent.Clear();
            // A guest can't force a pause with "now". Plain /pause sends exactly one RPC,
            // IxraRio_VoteAsk, to the host peer.
            Assert.Equal("Only the host can pause without a vote; /pause starts a vote.", w.Type("/pause now"));
            w.Type("/pause");
            Assert.Equal(("IxraRio_VoteAsk", 9L), (ZNet.Sent.Single().Method, ZNet.Sent.Single().Target));
            // On a guest, the pause state follows the host's IxraRio_Pause RPC; the false delivery
            // at the end leaves the game running.
            ZRoutedRpc.instance.Deliver(9, "IxraRio_Pause", true);
            Assert.True(Game.IsPaused());
            ZRoutedRpc.instance.Deliver(9, "IxraRio_Pause", false);
        }

        /// <summary>
        /// Path of the live world save, which the snapshot restore overwrites.
        /// </summary>
        private static string WorldFile => Path.Combine(SaveSystem.SavesPath, "worlds_local", "World.db");

        [Fact]
        public void SaveAllMakesSnapshotsAndLoadAllBringsThemBack()
        {
            using var w = new World();
            // Five full days plus 10 seconds, so the snapshot is labelled day 5.
            ZNet.instance.SetNetTime(5 * 1200 + 10);
            w.Player.m_customData["note"] = "before";
            string said = w.Type("/saveall");
            Assert.Contains("snapshot saved: World + Tester, day 5", said);
            // The stamp is the first tab-separated field on the second line of snapshots.txt, and
            // it names both backup files.
            string stamp = File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "IxraRio", "snapshots.txt"))[1].Split('\t')[0];
            Assert.True(File.Exists(Path.Combine(SaveSystem.SavesPath, "worlds_local", "World_backup_" + stamp + ".db")));
            Assert.True(File.Exists(Path.Combine(SaveSystem.SavesPath, "characters_local", "tester_backup_" + stamp + ".fch")));
            byte[] saved = File.ReadAllBytes(WorldFile);

            Assert.Contains("  1. ", w.Type("/loadall"));
            // Choosing a snapshot only asks for confirmation; only the trailing "yes" acts.
            Assert.EndsWith("type /loadall 1 yes to do it.", w.Type("/loadall 1"));
            // Time is moved ahead before loading, so the save written on logout differs from the
            // snapshot.
            ZNet.instance.SetNetTime(9 * 1200);
            w.Type("/loadall 1 yes");
            Assert.True(Game.m_loggedOut);
            Assert.NotEqual(saved, File.ReadAllBytes(WorldFile));

            // The restore runs once the main menu object exists and a frame passes. The world file
            // then matches the snapshot again, and the replaced file is kept as
            // World_backup_restore.db.
            new GameObject("_Menu").AddComponent<FejdStartup>();
            MonoBehaviour.StepFrame();
            Assert.Equal(saved, File.ReadAllBytes(WorldFile));
            Assert.True(File.Exists(Path.Combine(SaveSystem.SavesPath, "worlds_local", "World_backup_restore.db")));
            // Reset because m_loggedOut is static and would otherwise carry into later tests.
            Game.m_loggedOut = false;
        }

        [Fact]
        public void AGuestKeepsASnapshotOfItsCharacterWhenTheHostSavesAll()
        {
            using var w = new World();
            w.Step();
            ZNet.instance.m_isServer = false;
            // A guest that receives IxraRio_Snapshot from the host copies only its character under
            // the given stamp. It logs a line whose world field is empty.
            ZRoutedRpc.instance.Deliver(9, "IxraRio_Snapshot", "20260102-030405");
            Assert.True(File.Exists(Path.Combine(SaveSystem.SavesPath, "characters_local", "tester_backup_20260102-030405.fch")));
            Assert.Contains("20260102-030405\t\ttester\tTester", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "IxraRio", "snapshots.txt")));
        }

        [Fact]
        public void TheIntroIsSkippedAndThePlayersOwnValueIsPutBack()
        {
            using var w = new World();
            var menu = w.Make("_Menu").AddComponent<FejdStartup>();
            // With the default setting the intro is skipped, and no SkipIntroCinematic key is left
            // in the player's prefs afterwards.
            w.Step();
            Assert.False(menu.m_introPlayed);
            Assert.False(PlatformPrefs.HasKey("SkipIntroCinematic"));

            // With SkipIntroVideo off, a new menu plays the intro.
            Runtime.Settings.SkipIntroVideo = false;
            var again = w.Make("_Menu2").AddComponent<FejdStartup>();
            w.Step();
            Assert.True(again.m_introPlayed);
        }
    }
}
