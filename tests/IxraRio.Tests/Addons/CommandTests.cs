/*
 * Runs chat commands and network handlers through the test World: a test types a command, steps
 * the clock, then checks the reply, the marker file, the calls in ZNet.Sent and the player's
 * position. The marker test also clears the cached marker store and locks the file, to check what
 * a failed read does to the markers on disk. Teleports to remote players fake the other game: the
 * test reads the question from ZNet.Sent and delivers a reply package by hand. Runtime.Settings
 * values are changed partway through some tests, so the asserts after such a change depend on it.
 */
using System.IO;
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class CommandTests
    {
        [Fact]
        public void TeleportMarkersAreSavedListedUsedAndDeleted()
        {
            using var w = new World();
            w.Step(3f);
            w.Player.transform.position = new Vector3(10, 0, 0);
            Assert.EndsWith("marker <b>Harbour</b> saved here (1/50).", w.Type("/tp create Harbour"));
            string file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "IxraRio", "teleport-markers.txt"));
            // The saved line holds the marker's name and the player's x, y and z at that moment,
            // separated by tabs.
            Assert.Contains("1\t4242\tHarbour\t10\t0\t0\t", file);

            w.Player.transform.position = new Vector3(40, 0, 0);
            // From 40 on the x axis, the marker at 10 is 30 m away, and the listing shows that
            // distance.
            Assert.EndsWith("  Harbour  <color=#AAAAAA>30 m</color>", w.Type("/tp list"));
            Assert.Contains("create", Terminal.commands["tp"].GetTabOptions());
            Assert.Contains("Harbour", Terminal.commands["tp"].GetTabOptions());
            // A lower-case prefix is enough to pick the marker, and the player only moves after
            // the clock is stepped.
            Assert.EndsWith("teleporting to <b>Harbour</b>.", w.Type("/tp harb"));
            w.Step(1f);
            Assert.Equal(new Vector3(10, 0, 0), w.Player.transform.position);
            // Teleporting again straight away is refused with a message about waiting.
            Assert.Contains("wait", w.Type("/tp Harbour"));

            // A new game session whose first read of the file fails, as it is locked, saves
            // nothing over the markers in it.
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "IxraRio", "teleport-markers.txt");
            // Setting the private cached store to null makes the next command read the marker file
            // again.
            HarmonyLib.AccessTools.Field(HarmonyLib.AccessTools.TypeByName("IxraRio.Addons.TeleportCommands"), "s_store").SetValue(null, null);
            // While the exclusive lock is held, that read fails and the listing reports no
            // markers.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.EndsWith("no markers in this world yet: /tp create <name>", w.Type("/tp list"));
            }
            // Once the lock is gone, the count 2/50 shows that Harbour was read back before Camp
            // was added, and the file still holds Harbour.
            Assert.EndsWith("marker <b>Camp</b> saved here (2/50).", w.Type("/tp create Camp"));
            Assert.Contains("Harbour", File.ReadAllText(path));

            Runtime.Settings.MaxMarkersPerWorld = 1;
            // Two markers are stored and the limit is now 1, so creating another is refused.
            Assert.EndsWith("You already have 1 markers in this world. Delete one first (/tp delete <name>).", w.Type("/tp create Mine"));
            // Deleting matches the name regardless of case and also removes the marker's line from
            // the file.
            Assert.EndsWith("marker <b>Harbour</b> deleted.", w.Type("/tp delete harbour"));
            Assert.DoesNotContain("Harbour", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "IxraRio", "teleport-markers.txt")));
        }

        [Fact]
        public void TeleportToPlayersNearbyOrByAskingTheirGame()
        {
            using var w = new World();
            w.Step(3f);
            GameObject bob = w.Make("Bob", new Vector3(20, 0, 0));
            bob.AddComponent<ZNetView>();
            bob.AddComponent<Player>().SetPlayerID(2, "Bob");
            w.Type("/tp player bob");
            w.Step(1f);
            // Bob stands at 20, and the player ends 1.5 m short of him.
            Assert.Equal(new Vector3(18.5f, 0, 0), w.Player.transform.position);

            w.Step(3f);
            // Eve is only a network peer with no Player in this scene, so the command has to ask
            // her game where she is.
            ZNet.instance.m_peers.Add(new ZNetPeer(7, "Eve"));
            ZNet.Sent.Clear();
            Assert.EndsWith("asking <b>Eve</b> where they are...", w.Type("/tp Eve"));
            ZNet.SentCall ask = ZNet.Sent.Single();
            // The question goes to peer 7 alone and carries our own player name.
            Assert.Equal(("IxraRio_TpWhere", 7L, "Tester"), (ask.Method, ask.Target, (string)ask.Args[0]));
            var answer = new ZPackage();
            answer.Write(true);
            answer.Write(new Vector3(100, 0, 0));
            answer.Write("Eve");
            // The reply holds a flag, a position and a name; rewinding to 0 lets the handler read
            // it from the start.
            answer.SetPos(0);
            ZRoutedRpc.instance.Deliver(7, "IxraRio_TpHere", answer);
            w.Step(3f);
            // The player again lands 1.5 m short, this time of the reported 100.
            Assert.Equal(new Vector3(98.5f, 0, 0), w.Player.transform.position);

            ZNet.Sent.Clear();
            Assert.EndsWith("bringing <b>Eve</b> to you (their game shows the loading screen first).", w.Type("/tp bring all"));
            // Bringing sends a teleport RPC aimed at Eve's object, ZDOID(7, 1), followed by a
            // message to show.
            Assert.Equal(new[] { "RPC_TeleportTo", "ShowMessage" }, ZNet.Sent.Select(c => c.Method));
            Assert.Equal(new ZDOID(7, 1), ZNet.Sent[0].Object);
        }

        [Fact]
        public void OtherPlayersAskingWhereWeAreGetAnAnswer()
        {
            using var w = new World();
            ZNet.Sent.Clear();
            ZRoutedRpc.instance.Deliver(7, "IxraRio_TpWhere", "Eve");
            ZNet.SentCall answer = ZNet.Sent.Single();
            // The reply is read from a new package built from its bytes. Its first bool is true
            // while OthersCanTeleportToMe is on and false once it is off.
            var pkg = new ZPackage(((ZPackage)answer.Args[0]).GetArray());
            Assert.True(pkg.ReadBool());
            Assert.Equal("Eve is teleporting to you.", MessageHud.Shown.Last());

            Runtime.Settings.OthersCanTeleportToMe = false;
            ZRoutedRpc.instance.Deliver(7, "IxraRio_TpWhere", "Eve");
            Assert.False(new ZPackage(((ZPackage)ZNet.Sent.Last().Args[0]).GetArray()).ReadBool());
        }

        [Fact]
        public void PortalItemsLetOresThroughPortals()
        {
            using var w = new World();
            ItemDrop.ItemData ore = w.Stack("CopperOre", 3);
            ore.m_shared.m_teleportable = false;
            w.Player.GetInventory().AddItem(ore);
            // The ore stack is marked as not teleportable, yet the player counts as teleportable
            // while PortalItems is on, and not once it is off.
            Assert.True(w.Player.IsTeleportable());
            Runtime.Settings.PortalItems = false;
            Assert.False(w.Player.IsTeleportable());
        }

        [Fact]
        public void FindMakesTheContainersHoldingAnItemGlow()
        {
            using var w = new World();
            Container near = w.Chest(new Vector3(5, 0, 0), ("CopperOre", 3));
            Container far = w.Chest(new Vector3(30, 0, 0), ("CopperOre", 4), ("Wood", 2));
            Container locked = w.Chest(new Vector3(6, 0, 0), ("CopperOre", 9));
            // This chest is private and its creator id is 5, so its 9 ore are left out of the
            // count and it gets no glow.
            locked.m_privacy = Container.PrivacySetting.Private;
            locked.GetComponent<ZNetView>().GetZDO().Set("creator", 5L);
            Localization.instance.m_translations["item_copperore"] = "Copper ore";

            // The search matches the translated name. 3 + 4 gives 7 ore in the two open chests,
            // and the nearest of them is 5 m away.
            Assert.EndsWith("<b>Copper ore</b>: 7 in 2 containers, nearest 5 m (glowing for 5 s).", w.Type("/find copper"));
            int tint = Shader.PropertyToID("_Color");
            w.Step(0.2f);
            // The glow shows up as a _Color override in MaterialMan after a short step.
            Assert.True(MaterialMan.instance.TryGetValue(near.gameObject, tint, out _));
            Assert.True(MaterialMan.instance.TryGetValue(far.gameObject, tint, out _));
            Assert.False(MaterialMan.instance.TryGetValue(locked.gameObject, tint, out _));
            // 5.4 s in total is past the 5 s glow, so the override has been removed.
            w.Step(5.2f);
            Assert.False(MaterialMan.instance.TryGetValue(near.gameObject, tint, out _));

            Assert.EndsWith("no item called 'gold bars'.", w.Type("/find gold bars"));
        }
    }
}
