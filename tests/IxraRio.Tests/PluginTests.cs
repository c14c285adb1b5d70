/*
 * Exercises the loaded plug-in from the outside by driving a shared World, reading its log, its
 * settings and rules files, and the state it exposes through Runtime. File changes reach the
 * plug-in on another thread, so tests poll with StepUntil and finish with World.Settle so no
 * pending reload runs into the next test. The plug-in instance lives across tests, so any setting,
 * file or plug-in registration a test changes is put back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Both paths sit under the temporary config folder that World sets up once per process.
        /// </summary>
        private static string ConfigFile => Path.Combine(Paths.ConfigPath, "bravario.ralriliaboxes.cfg");
        private static string RulesFile => Path.Combine(Paths.ConfigPath, "bravario.IxraRio.yml");

        /// <summary>Steps frames until the condition holds (file changes arrive on another thread), at most 3 s of real time.</summary>
        private static bool StepUntil(World w, Func<bool> done)
        {
            // Polls at most 150 times with 20 ms sleeps, about 3 s of real time, stepping one
            // frame after each sleep so the plug-in can pick up the change.
            for (int i = 0; i < 150 && !done(); i++)
            {
                Thread.Sleep(20);
                w.Step();
            }
            // Rechecks the condition once more, so a condition met on the 150th step still counts
            // as success.
            return done();
        }

        private static bool WasLogged(string text)
        {
            // The log handler adds lines under the same lock, so reading it here cannot race a
            // write.
            lock (World.Logged) return World.Logged.Any(l => l.Contains(text));
        }

        [Fact]
        public void ThePluginLoadsWithEveryPatchGroupAndItsSettingsFile()
        {
            using var w = new World();
            // Reads PatchInstaller.PatchTypes by reflection; with 12 groups the expected line
            // reads "12/12 patch groups active", so every group must have hooked in.
            int groups = ((Type[])typeof(Runtime).Assembly.GetType("IxraRio.Patches.PatchInstaller").GetField("PatchTypes").GetValue(null)).Length;
            Assert.True(WasLogged($"IxraRio 1.9.1 loaded ({groups}/{groups} patch groups active)."));
            Assert.False(WasLogged("hooked into nothing"));
            Assert.False(WasLogged("not in PatchInstaller.PatchTypes"));
            // Counts only lines that assign a value, leaving out comments and section headers, so
            // every config entry must appear in the file exactly once.
            string[] rows = File.ReadAllLines(ConfigFile).Where(l => l.Contains(" = ") && !l.StartsWith("#")).ToArray();
            Assert.Equal(World.Plugin.Config.Count, rows.Length);
            Assert.Contains("SkipIntroVideo = true", rows);
        }

        [Fact]
        public void AnOldSettingsFileIsImportedAndItsOldDefaultsUpgraded()
        {
            using var w = new World();
            // Captured before World reset Range and the two feature flags, so these rows hold the
            // values imported from the old file.
            string[] rows = World.ImportedConfig;
            Assert.True(WasLogged("Imported settings from bravario.craftystorage.cfg."));
            Assert.Contains("Range = 60", rows);
            Assert.Contains("FeedStations = false", rows);
            Assert.Contains("AvailableAmountText = false", rows);
            // The old keys must be gone, renamed to FeedStations and AvailableAmountText with
            // their false values carried over.
            Assert.DoesNotContain(rows, r => r.StartsWith("UseForStations") || r.StartsWith("ShowAvailableAmount"));
            // The old file said FontSize = 22, so this old default must come out as 24.
            Assert.Contains("FontSize = 24", rows);
            Assert.Contains("ConfigVersion = 4", rows);
        }

        [Fact]
        public void EditingTheSettingsFileReloadsIt()
        {
            using var w = new World();
            string text = File.ReadAllText(ConfigFile);
            try
            {
                // World forced Range to 100 at load, so this edit turns that row into 75.
                File.WriteAllText(ConfigFile, text.Replace("Range = 100", "Range = 75"));
                Assert.True(StepUntil(w, () => Runtime.Settings.Range == 75f));
                Assert.True(WasLogged("Settings reloaded: Range = 75 m."));
            }
            finally
            {
                // Restores the file and waits until Range is back to 100, then settles so the
                // reload does not reach the next test.
                File.WriteAllText(ConfigFile, text);
                StepUntil(w, () => Runtime.Settings.Range == 100f);
                World.Settle();
            }
        }

        [Fact]
        public void TheRulesFileIsWrittenReadAndReloaded()
        {
            using var w = new World();
            Assert.StartsWith("# IxraRio rules: per-container restrictions for pulling items.", File.ReadAllText(RulesFile));
            w.Chest(new Vector3(5, 0, 0), ("Wood", 7));
            // The chest's wood counts as "$item_wood", the shared name World builds from the
            // prefab name.
            Assert.Equal(7, Runtime.CountNearby("$item_wood", -1));

            // The unknown field 'keep' is reported, but the exclusion still applies and drops the
            // count to 0.
            File.WriteAllText(RulesFile, "piece_chest_wood:\n  exclude:\n    - Wood\n  keep: x\n");
            Assert.True(StepUntil(w, () => Runtime.CountNearby("$item_wood", -1) == 0));
            Assert.True(WasLogged("bravario.IxraRio.yml: 'piece_chest_wood': unknown field 'keep'"));

            // Tab indentation is not valid YAML, so the parse fails and the previous exclusion
            // stays in force.
            File.WriteAllText(RulesFile, "piece_chest_wood:\n\t- Wood\n");
            Assert.True(StepUntil(w, () => WasLogged("keeping previous rules")));
            Assert.Equal(0, Runtime.CountNearby("$item_wood", -1));

            // With the current rules file moved away, the file under the old name is copied over
            // unchanged, and its empty rules let the 7 wood count again.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "bravario.RalriLiaBoxes.yml"), "# old rules\n");
            File.Move(RulesFile, RulesFile + ".bak");
            Assert.True(StepUntil(w, () => WasLogged("Imported your existing rules from bravario.RalriLiaBoxes.yml.")));
            Assert.Equal("# old rules\n", File.ReadAllText(RulesFile));
            Assert.True(StepUntil(w, () => Runtime.CountNearby("$item_wood", -1) == 7));
            World.Settle();
        }

        private static void Set<T>(string section, string key, T value)
        {
            // Settling after each change lets any file rewrite or reload it triggers finish before
            // the test goes on.
            World.Plugin.Config[new ConfigDefinition(section, key)].BoxedValue = value;
            World.Settle();
        }

        [Fact]
        public void TheKeysToggleCraftingAndTheClockAndEnabledTurnsEverythingOff()
        {
            using var w = new World();
            w.Chest(new Vector3(5, 0, 0), ("Wood", 7));
            // F7 is bound only for this block; each press lasts a single frame and flips crafting
            // from containers.
            Set("1 - General", "ToggleKey", new KeyboardShortcut(KeyCode.F7));
            try
            {
                Input.Press(KeyCode.F7);
                w.Step();
                Input.Release(KeyCode.F7);
                Assert.Equal("Crafting from containers: OFF", MessageHud.Shown.Last());
                Assert.Equal(0, Runtime.CountNearby("$item_wood", -1));
                Input.Press(KeyCode.F7);
                w.Step();
                Input.Release(KeyCode.F7);
                Assert.Equal("Crafting from containers: ON", MessageHud.Shown.Last());
                Assert.Equal(7, Runtime.CountNearby("$item_wood", -1));
            }
            finally { Set("1 - General", "ToggleKey", KeyboardShortcut.Empty); }

            // Home is pressed without rebinding any setting, and each press hides or shows the
            // NCH_WorldClock object.
            w.Step();
            Assert.NotNull(GameObject.Find("NCH_WorldClock"));
            Input.Press(KeyCode.Home);
            w.Step();
            Input.Release(KeyCode.Home);
            w.Step();
            Assert.Null(GameObject.Find("NCH_WorldClock"));
            Input.Press(KeyCode.Home);
            w.Step();
            Input.Release(KeyCode.Home);
            w.Step();
            Assert.NotNull(GameObject.Find("NCH_WorldClock"));

            // Turning Enabled off both removes the clock and stops container items from being
            // counted.
            Set("1 - General", "Enabled", false);
            try
            {
                w.Step();
                Assert.Null(GameObject.Find("NCH_WorldClock"));
                Assert.Equal(0, Runtime.CountNearby("$item_wood", -1));
            }
            finally { Set("1 - General", "Enabled", true); }
        }

        [Fact]
        public void CustomFormatsAreKeptWhenTheyFitTheirArguments()
        {
            using var w = new World();
            try
            {
                Set("M - Growth Timers", "TamingFormat", "Tamed {0}% - {1} left");
                Assert.Equal("Tamed {0}% - {1} left", Runtime.Settings.TamingFormat);
                // "Back in {1}" needs a second argument that this format lacks, so the value stays
                // the built-in default.
                Set("M - Growth Timers", "GrowsBackFormat", "Back in {1}");
                Assert.Equal("Grows back in <color=#AAFFAAFF>{0}</color>", Runtime.Settings.GrowthBackFormat);
            }
            finally
            {
                Set("M - Growth Timers", "TamingFormat", IxraRio.Core.ModSettings.DefaultTaming);
                Set("M - Growth Timers", "GrowsBackFormat", IxraRio.Core.ModSettings.DefaultGrowthBack);
            }
        }

        /// <summary>
        /// A bare plug-in registered under the recycler's GUID, so the conflict check finds it in
        /// Chainloader.PluginInfos.
        /// </summary>
        [BepInPlugin("TastyChickenLegs.RecyclePlus", "RecyclePlus", "1.0.0")]
        private sealed class OtherRecycler : BaseUnityPlugin { }

        [Fact]
        public void AFeatureStaysOffWhileAnotherPluginOffersIt()
        {
            using var w = new World();
            w.Step(5.1f);
            InventoryGui.instance.Show(null, 1);
            Assert.True(InventoryGui.instance.m_player.Find("NCH_Trash").gameObject.activeSelf);
            InventoryGui.instance.Hide();

            Chainloader.PluginInfos["TastyChickenLegs.RecyclePlus"] = new PluginInfo { Instance = w.Make("other").AddComponent<OtherRecycler>() };
            try
            {
                w.Step(5.1f);
                InventoryGui.instance.Show(null, 1);
                Assert.False(InventoryGui.instance.m_player.Find("NCH_Trash").gameObject.activeSelf);
                InventoryGui.instance.Hide();
                // The message must be logged exactly once, even though the plug-in was checked
                // again over several seconds.
                lock (World.Logged) Assert.Single(World.Logged, l => l.Contains("IxraRio recycling stays off: RecyclePlus has its own Trash button"));
            }
            finally
            {
                // Removing the registration and stepping again turns recycling back on for later
                // tests, since the plug-in instance outlives this World.
                Chainloader.PluginInfos.Remove("TastyChickenLegs.RecyclePlus");
                w.Step(5.1f);
            }
        }
    }
}
