/*
 * Each test here first makes a chest owned by the other peer, then plays the replies the tests
 * expect that peer to send through ZNetView.Deliver and advances time with Step and Runtime.Tick.
 */
using System.Linq;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Integration
{
    /// <summary>Chests owned by another peer (id 2): taking from them waits for the owner's answer.</summary>
    public class NetworkTests
    {
        /// <summary>
        /// Id of the other peer. It owns the remote chests and sends the replies that are
        /// delivered.
        /// </summary>
        private const long Other = 2;

        /// <summary>Takes 4 wood from a chest of the other peer's, then puts 10 wood in a chest of the player's own.</summary>
        private static (Container remote, Container own) Setup(World w)
        {
            Container remote = w.Chest(new Vector3(3, 0, 0), ("Wood", 10));
            remote.GetComponent<ZNetView>().GetZDO().SetOwner(Other);
            // Sent is cleared, so the assertions see only calls made by the consume below.
            ZNet.Sent.Clear();
            w.Player.ConsumeResources(new[] { w.Needs("Wood", 4) }, 1);
            // The chest owned by the player is created only after the request, so it was not part
            // of that take.
            Container own = w.Chest(new Vector3(6, 0, 0), ("Wood", 10));
            w.Step(1f);
            return (remote, own);
        }

        [Fact]
        public void AGrantedRequestLetsTheDeferredTakeComplete()
        {
            using var w = new World();
            var (remote, own) = Setup(w);
            // Exactly one stack request was sent, to the owner. The remote chest still holds 10,
            // because nothing is taken before the answer.
            ZNet.SentCall ask = Assert.Single(ZNet.Sent, c => c.Method == "RPC_RequestStack");
            Assert.Equal(Other, ask.Target);
            Assert.Equal(10, remote.GetInventory().CountItems("$item_wood"));

            ZNetView nview = remote.GetComponent<ZNetView>();
            // Ownership passes to the local session before the grant arrives, so the tick can take
            // the 4 from the chest directly.
            nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
            nview.Deliver(Other, "RPC_StackResponse", true);
            Runtime.Tick();

            Assert.Equal(6, remote.GetInventory().CountItems("$item_wood"));
            // The remote chest drops to 6 and the player's own chest keeps its 10.
            Assert.Equal(10, own.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void ARefusalOrATimeOutFallsBackToOwnChests()
        {
            using var w = new World();
            var (remote, own) = Setup(w);
            remote.GetComponent<ZNetView>().Deliver(Other, "RPC_StackResponse", false);
            Runtime.Tick();
            // After the refusal, the tick takes the 4 from the player's own chest instead: 10
            // becomes 6.
            Assert.Equal(6, own.GetInventory().CountItems("$item_wood"));

            // 12 are reported taken. Only the own chest's 6 can be taken at once, so the other 6
            // are still awaited from the remote chest.
            Assert.Equal(12, Runtime.TakeNearby("$item_wood", 12, -1));
            Assert.Equal(0, own.GetInventory().CountItems("$item_wood"));
            own.GetInventory().AddItem(w.Stack("Wood", 10));
            w.Step(4f);
            Runtime.Tick();
            // 4 s after the refill, the pending take has not fallen back yet.
            Assert.Equal(10, own.GetInventory().CountItems("$item_wood"));
            w.Step(1.5f);
            Runtime.Tick();
            Assert.Equal(10, remote.GetInventory().CountItems("$item_wood"));
            // At 5.5 s it has. The remote chest is untouched and 6 come from the refilled own
            // chest, leaving 4.
            Assert.Equal(4, own.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void SharedChestsOpenThroughTheOwnerAndReplayClicks()
        {
            using var w = new World();
            Container chest = w.Chest(new Vector3(3, 0, 0), ("Wood", 10));
            ZNetView nview = chest.GetComponent<ZNetView>();
            nview.GetZDO().SetOwner(Other);
            ZNet.Sent.Clear();

            w.Use(chest.gameObject);
            nview.Deliver(Other, "OpenResponse", false);
            // The refused open is followed by an NCH_SharedOpen request to the owner, and no
            // message is shown to the player.
            Assert.Equal(new[] { "RequestOpen", "NCH_SharedOpen" }, ZNet.Sent.Select(c => c.Method));
            Assert.Empty(MessageHud.Shown);
            nview.Deliver(Other, "NCH_SharedOpenReply", true);
            w.Step();
            // A granted shared open, then one step, shows the chest's inventory.
            Assert.True(InventoryGui.instance.IsContainerOpen(chest));

            ItemDrop.ItemData wood = chest.GetInventory().GetAllItems()[0];
            w.Hold(KeyCode.LeftControl);
            World.Click(InventoryGui.instance.m_containerGrid, wood.m_gridPos.x, wood.m_gridPos.y);
            // The ctrl-click is sent as an NCH_SharedEdit request, and no wood moves until it is
            // answered.
            Assert.Equal("NCH_SharedEdit", ZNet.Sent.Last().Method);
            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_wood"));

            nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
            nview.Deliver(Other, "NCH_SharedEditReply", true);
            // After the granted edit the click is replayed: all 10 wood move to the player and the
            // chest is left empty.
            Assert.Equal(10, w.Player.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, chest.GetInventory().NrOfItems());
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void ASharedOpenThatGetsNoAnswerSaysInUse()
        {
            using var w = new World();
            Container chest = w.Chest(new Vector3(3, 0, 0), ("Wood", 10));
            chest.GetComponent<ZNetView>().GetZDO().SetOwner(Other);
            w.Use(chest.gameObject);
            chest.GetComponent<ZNetView>().Deliver(Other, "OpenResponse", false);
            w.Step(2f);
            Runtime.Tick();
            // The shared open went unanswered for 2 s, so the in-use message shows and the chest
            // stays closed.
            Assert.Equal(new[] { "$msg_inuse" }, MessageHud.Shown);
            Assert.False(InventoryGui.instance.IsContainerOpen(chest));
        }
    }
}
