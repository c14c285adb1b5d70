using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Integration
{
    public class StationTests
    {
        private static Smelter Smelter(World w, int maxOre = 10)
        {
            GameObject go = w.Make("smelter", new Vector3(2, 0, 0));
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var smelter = go.AddComponent<Smelter>();
            smelter.m_maxOre = maxOre;
            smelter.m_fuelItem = w.Item("Coal");
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = w.Item("CopperOre"), m_to = w.Item("Copper") });
            smelter.m_addOreSwitch = w.Make("add_ore").AddComponent<Switch>();
            go.SetActive(true);
            return smelter;
        }

        private static int Queued(Smelter s) => (int)World.Call(s, "GetQueueSize");

        [Fact]
        public void StationsAreFedFromNearbyChestsWhenThePlayerCarriesNone()
        {
            using var w = new World();
            Smelter smelter = Smelter(w, maxOre: 1);
            Container chest = w.Chest(new Vector3(4, 0, 0), ("CopperOre", 3));

            Assert.True(smelter.m_addOreSwitch.Interact(w.Player, false, false));
            Assert.Equal(1, Queued(smelter));
            Assert.Equal(2, chest.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());

            Assert.False(smelter.m_addOreSwitch.Interact(w.Player, false, false));
            Assert.Equal("$msg_itsfull", MessageHud.Shown[^1]);
            Assert.Equal(2, chest.GetInventory().CountItems("$item_copperore"));

            Runtime.Settings.UseForStations = false;
            Smelter other = Smelter(w);
            Assert.False(other.m_addOreSwitch.Interact(w.Player, false, false));
        }

        [Fact]
        public void AnUnusedLoanGoesBackToItsChest()
        {
            using var w = new World();
            GameObject go = w.Make("piece_cookingstation", new Vector3(2, 0, 0));
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<CookingStation>();
            station.m_useFuel = true;
            station.m_fuelItem = w.Item("Wood");
            Container chest = w.Chest(new Vector3(4, 0, 0), ("Wood", 3));
            Runtime.Settings.Revision++;

            Assert.True((bool)World.Call(station, "OnAddFuelSwitch", null, w.Player, null));
            Assert.Equal(2, chest.GetInventory().CountItems("$item_wood"));
            World.Call(station, "OnInteract", w.Player);
            Assert.Equal(2, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
        }

        [Fact]
        public void ShiftUseFillsAStationWithAllItTakes()
        {
            using var w = new World();
            Smelter smelter = Smelter(w, maxOre: 5);
            w.Player.GetInventory().AddItem(w.Stack("CopperOre", 2));
            Container chest = w.Chest(new Vector3(4, 0, 0), ("CopperOre", 10));

            Assert.True(smelter.m_addOreSwitch.Interact(w.Player, false, true));
            Assert.Equal(5, Queued(smelter));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
            Assert.Equal(7, chest.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void CookingStationsShowACountdownPerSlot()
        {
            using var w = new World();
            GameObject go = w.Make("piece_cookingstation", new Vector3(2, 0, 0));
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<CookingStation>();
            station.m_slots = new[] { w.Make("slot0").transform, w.Make("slot1").transform };
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = w.Item("RawMeat"), m_to = w.Item("CookedMeat"), m_cookTime = 20f });
            station.m_overCookedItem = w.Item("Coal");
            go.SetActive(true);
            w.Player.GetInventory().AddItem(w.Stack("RawMeat", 2));
            Runtime.Settings.CookingReadyInFormat = "{0} in {1}";
            Runtime.Settings.CookingBurnsFormat = "{0} burns in {1}";
            Runtime.Settings.CookingBurntFormat = "{0} burnt";

            World.Call(station, "OnInteract", w.Player);
            w.Step(4.5f);
            World.Call(station, "OnInteract", w.Player);
            Assert.Equal("Cooking station\n$item_cookedmeat in 0:16\n$item_cookedmeat in 0:20", station.GetHoverText());

            station.m_useFuel = true;
            w.Step(3f);
            Assert.EndsWith("0:20 <color=#AAAAAAFF>(no heat)</color>", station.GetHoverText());
            station.m_useFuel = false;
            w.Step(20.3f);
            Assert.Equal("Cooking station\n$item_cookedmeat burns in 0:16\n$item_cookedmeat burns in 0:20", station.GetHoverText());
            w.Step(20f);
            Assert.Equal("Cooking station\n$item_coal burnt\n$item_coal burnt", station.GetHoverText());
        }
    }
}
