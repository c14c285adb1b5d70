/*
 * Drives the inventory window, the HUD and the settings through a simulated World to check the HUD
 * add-ons: recycling a dragged item with the trash button or the Delete key, the recipe search
 * field, the world clock and the ship status panel. Each test builds its own World in a using
 * block. The helpers Drag, Sword and Shown pick an item up, register a recipe and read a HUD
 * label. Runtime.Settings and the Runtime hook delegates are shared statics, so a test that swaps
 * a hook puts the old one back in a finally block.
 */
using System.Linq;
using IxraRio.Integration;
using TMPro;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class HudTests
    {
        /// <summary>Picks the item up from its cell of the open window.</summary>
        private static void Drag(World w, ItemDrop.ItemData item)
        {
            // One frame is stepped before the click. A single click on the item's cell picks it up
            // and leaves it held for the trash button or the Delete key.
            w.Step();
            World.Click(InventoryGui.instance.m_playerGrid, item.m_gridPos.x, item.m_gridPos.y);
        }

        private static Recipe Sword(World w)
        {
            // Registers a recipe in ObjectDB: 8 Bronze and 2 Wood make one bronze sword, and these
            // are the materials the trash button is expected to give back.
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = w.Item("SwordBronze", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            recipe.m_resources = new[] { w.Needs("Bronze", 8), w.Needs("Wood", 2) };
            ObjectDB.instance.m_recipes.Add(recipe);
            return recipe;
        }

        [Fact]
        public void TheTrashButtonTurnsTheDraggedItemBackIntoItsMaterials()
        {
            using var w = new World();
            Sword(w);
            ItemDrop.ItemData sword = w.Stack("SwordBronze", 1);
            w.Player.GetInventory().AddItem(sword);
            // The sword plus 31 full stone stacks fill all 32 cells. After recycling, only the
            // sword's freed cell is left: the 8 bronze take it, and the 2 wood have to go to the
            // chest placed next.
            for (int i = 0; i < 31; i++) w.Player.GetInventory().AddItem(w.Stack("Stone", 50));
            Container chest = w.Chest(new Vector3(3, 0, 0));
            InventoryGui.instance.Show(null, 1);
            // The trash control is found by name under the player panel and carries a label and an
            // icon.
            Transform trash = InventoryGui.instance.m_player.Find("NCH_Trash");
            Assert.Equal("Trash", trash.Find("ac_text").GetComponent<TMP_Text>().text);
            Assert.NotNull(trash.Find("armor_icon").GetComponent<UnityEngine.UI.Image>().sprite);

            Drag(w, sword);
            // Invoking onClick acts on the held item, which is the sword picked up by Drag.
            trash.Find("hit").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();

            Assert.Equal(0, w.Player.GetInventory().CountItems("$item_swordbronze"));
            Assert.Equal(8, w.Player.GetInventory().CountItems("$item_bronze"));
            Assert.Equal(2, chest.GetInventory().CountItems("$item_wood"));
            // The message lists each material with its count and adds the overflow note because
            // the wood found no room.
            Assert.Equal("Recycled $item_swordbronze: 8 $item_bronze, 2 $item_wood (no room: some went to a chest or your feet)", MessageHud.Shown.Last());
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void ItemsWithoutARecipeFollowTheSetting()
        {
            using var w = new World();
            ItemDrop.ItemData stone = w.Stack("Stone", 5);
            w.Player.GetInventory().AddItem(stone);
            InventoryGui.instance.Show(null, 1);

            // With Never, Delete on an item that has no recipe only shows a message and leaves the
            // stack in place.
            Runtime.Settings.RecycleWithoutRecipe = IxraRio.Core.ModSettings.NoRecipe.Never;
            Drag(w, stone);
            w.Hold(KeyCode.Delete);
            w.Step();
            Assert.Equal("$item_stone can't be recycled.", MessageHud.Shown.Last());
            // Delete is released and a frame stepped before the next Press, so the second press
            // starts from the key-up state.
            Input.Release(KeyCode.Delete);
            w.Step();

            // With Ask, the same key opens a yes/no popup that offers to delete the whole stack
            // (x5); Yes empties the inventory and closes the popup.
            Runtime.Settings.RecycleWithoutRecipe = IxraRio.Core.ModSettings.NoRecipe.Ask;
            Input.Press(KeyCode.Delete);
            w.Step();
            var ask = Assert.IsType<YesNoPopup>(UnifiedPopup.Current);
            Assert.Equal("$item_stone can't be recycled. Delete $item_stone x5?", ask.m_text);
            ask.Yes();
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
            Assert.Null(UnifiedPopup.Current);
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void TheSearchFieldShowsOnlyMatchingRecipesAndHoldsTheGameKeys()
        {
            using var w = new World();
            Sword(w);
            var axe = ScriptableObject.CreateInstance<Recipe>();
            axe.m_item = w.Item("AxeBronze", 1, ItemDrop.ItemData.ItemType.Tool);
            ObjectDB.instance.m_recipes.Add(axe);
            w.Player.m_knownRecipes.UnionWith(new[] { "$item_swordbronze", "$item_axebronze" });
            Localization.instance.m_translations["item_axebronze"] = "Bronze axe";
            InventoryGui.instance.Show(null, 1);
            // The search field is the input field found under the recipe list's grandparent.
            TMP_InputField field = InventoryGui.instance.m_recipeListRoot.parent.parent.GetComponentInChildren<TMP_InputField>();
            Assert.Equal(2, InventoryGui.instance.m_availableRecipes.Count);

            field.ActivateInputField();
            // Setting the text filters at once, with no step: "bronze a" matches only the axe,
            // through its translated name "Bronze axe".
            field.text = "bronze a";
            Assert.Same(axe, InventoryGui.instance.m_availableRecipes.Single());
            // While the field has focus, the game's Use button reads as not held even though it is
            // held.
            w.Hold("Use");
            Assert.False(ZInput.GetButton("Use"));

            // Hiding the window gives the game keys back and clears the search text.
            InventoryGui.instance.Hide();
            Assert.True(ZInput.GetButton("Use"));
            Assert.Equal("", field.text);
        }

        /// <summary>
        /// Returns the text of the "text" child under the named HUD object, or null when no object
        /// by that name exists; the tests read null as hidden.
        /// </summary>
        private static string Shown(string hud)
        {
            GameObject root = GameObject.Find(hud);
            return root != null ? root.transform.Find("text").GetComponent<TMP_Text>().text : null;
        }

        [Fact]
        public void TheWorldClockShowsDayAndTime()
        {
            using var w = new World();
            // Counting 1200 seconds per day, 615 seconds into day 3 is 0.5125 of 24 hours, which
            // is 12.3 hours and shows as 12:18.
            ZNet.instance.SetNetTime(3 * 1200 + 615);
            w.Step();
            Assert.Equal("<size=18>Day 3</size>\n<b>12:18</b>", Shown("NCH_WorldClock"));
            Assert.Equal(new Vector2(960, -21.6f), ((RectTransform)GameObject.Find("NCH_WorldClock").transform).anchoredPosition);

            // The template "{1}" shows only the second value, the period name, here "Midday". The
            // Revision bump follows the change and comes before the step that checks it.
            Runtime.Settings.ClockTemplate = "{1}";
            Runtime.Settings.Revision++;
            w.Step();
            Assert.Equal("Midday", Shown("NCH_WorldClock"));

            // While OtherModShowsClock returns true, the clock object is gone. The original hook
            // is restored in finally because it is static.
            System.Func<bool> before = Runtime.OtherModShowsClock;
            Runtime.OtherModShowsClock = () => true;
            try
            {
                w.Step();
                Assert.Null(Shown("NCH_WorldClock"));
            }
            finally { Runtime.OtherModShowsClock = before; }
        }

        [Fact]
        public void ShipStatusShowsWhileOnABoat()
        {
            using var w = new World();
            GameObject boat = w.Make("Boat", new Vector3(100, 30, -50));
            var ship = boat.AddComponent<Ship>();
            // Half sail at 4.24 m/s along +Z. Speed shows rounded to one decimal, and the X and Z
            // figures come from the boat's position (100, 30, -50) without its height.
            ship.m_speed = Ship.Speed.Half;
            ship.m_velocity = new Vector3(0, 0, 4.24f);
            w.Step();
            // With no player aboard, the panel object does not exist.
            Assert.Null(Shown("NCH_ShipStatus"));

            ship.m_players.Add(w.Player);
            // Once the player is in the ship's player list and 0.3 s pass, the panel shows sail,
            // speed, heading, wind and position.
            w.Step(0.3f);
            Assert.Equal("<b>Half sail</b>\n4.2 m/s  ·  000° N\nWind 100% (fair wind)\nX 100  Z -50", Shown("NCH_ShipStatus"));
        }
    }
}
