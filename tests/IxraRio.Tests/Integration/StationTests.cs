/*
 * Checks feeding smelters and cooking stations from nearby chests, loans that go back when
 * refused, filling a station with the alternate use, and the per-slot cooking countdown in the
 * hover text.
 */
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Integration
{
    public class StationTests
    {
        private static Smelter Smelter(World w, int maxOre = 10)
        {
            // The object stays inactive while its fields are set. Unity runs the components' Awake
            // only on SetActive(true), and by then the fields are filled in.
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

        /// <summary>
        /// Reads the smelter's queue size through World.Call.
        /// </summary>
        private static int Queued(Smelter s) => (int)World.Call(s, "GetQueueSize");

        [Fact]
        public void StationsAreFedFromNearbyChestsWhenThePlayerCarriesNone()
        {
            using var w = new World();
            Smelter smelter = Smelter(w, maxOre: 1);
            Container chest = w.Chest(new Vector3(4, 0, 0), ("CopperOre", 3));

            w.Use(smelter.m_addOreSwitch.gameObject);
            // The player carries no ore, so one ore is queued from the chest (3 becomes 2) and
            // none is left with the player.
            Assert.Equal(1, Queued(smelter));
            Assert.Equal(2, chest.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());

            w.Use(smelter.m_addOreSwitch.gameObject);
            // A full smelter refuses the next use and takes nothing more from the chest.
            Assert.Equal("$msg_itsfull", MessageHud.Shown[^1]);
            Assert.Equal(2, chest.GetInventory().CountItems("$item_copperore"));

            Runtime.Settings.UseForStations = false;
            Smelter other = Smelter(w);
            w.Use(other.m_addOreSwitch.gameObject);
            // With UseForStations off, the new smelter gets nothing from the chest.
            Assert.Equal(0, Queued(other));
        }

        private static CookingStation Grill(World w)
        {
            GameObject go = w.Make("piece_cookingstation", new Vector3(2, 0, 0));
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var station = go.AddComponent<CookingStation>();
            station.m_slots = new[] { w.Make("slot0").transform, w.Make("slot1").transform };
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = w.Item("RawMeat"), m_to = w.Item("CookedMeat"), m_cookTime = 20f });
            station.m_overCookedItem = w.Item("Coal");
            station.m_addFoodSwitch = w.Make("add_food").AddComponent<Switch>();
            go.SetActive(true);
            return station;
        }

        [Fact]
        public void AnUnusedLoanGoesBackToItsChest()
        {
            using var w = new World();
            CookingStation station = Grill(w);
            station.m_useFuel = true;
            Container chest = w.Chest(new Vector3(4, 0, 0), ("RawMeat", 3));

            // The player carries no meat: the station is offered a piece from the chest and refuses it.
            w.Use(station.m_addFoodSwitch.gameObject);
            Assert.Equal("Needs fire", MessageHud.Shown[^1]);
            // The refused meat is back in the chest, which still holds 3.
            Assert.Equal(3, chest.GetInventory().CountItems("$item_rawmeat"));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
        }

        [Fact]
        public void ShiftUseFillsAStationWithAllItTakes()
        {
            using var w = new World();
            Smelter smelter = Smelter(w, maxOre: 5);
            w.Player.GetInventory().AddItem(w.Stack("CopperOre", 2));
            Container chest = w.Chest(new Vector3(4, 0, 0), ("CopperOre", 10));

            // The alternate use fills the capacity of 5: first the player's 2, then 3 from the
            // chest, whose 10 become 7.
            w.Use(smelter.m_addOreSwitch.gameObject, alt: true);
            Assert.Equal(5, Queued(smelter));
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
            Assert.Equal(7, chest.GetInventory().CountItems("$item_copperore"));
        }

        [Fact]
        public void CookingStationsShowACountdownPerSlot()
        {
            using var w = new World();
            CookingStation station = Grill(w);
            GameObject food = station.m_addFoodSwitch.gameObject;
            w.Player.GetInventory().AddItem(w.Stack("RawMeat", 2));
            Runtime.Settings.CookingReadyInFormat = "{0} in {1}";
            Runtime.Settings.CookingBurnsFormat = "{0} burns in {1}";
            Runtime.Settings.CookingBurntFormat = "{0} burnt";

            w.Use(food);
            w.Step(4.5f);
            w.Use(food);
            // The first meat had cooked 4.5 s of its 20, and 15.5 s left is shown as 0:16. The
            // meat added second shows the full 0:20.
            Assert.Equal("Cooking station\n$item_cookedmeat in 0:16\n$item_cookedmeat in 0:20", w.Hover(food));

            station.m_useFuel = true;
            w.Step(3f);
            // Once fuel is needed and there is no heat, the countdown stays at 0:20 and is marked
            // (no heat).
            Assert.EndsWith("0:20 <color=#AAAAAAFF>(no heat)</color>", w.Hover(food));
            station.m_useFuel = false;
            w.Step(20.3f);
            // After 20.3 s more, both pieces are cooked and show their time left before burning.
            // The numbers fit the 3 s without heat not counting toward cooking.
            Assert.Equal("Cooking station\n$item_cookedmeat burns in 0:16\n$item_cookedmeat burns in 0:20", w.Hover(food));
            w.Step(20f);
            // 20 s later both slots hold the overcooked item. The station's own object shows the
            // same text as the food switch.
            Assert.Equal("Cooking station\n$item_coal burnt\n$item_coal burnt", w.Hover(station.gameObject));
        }
    }
}
