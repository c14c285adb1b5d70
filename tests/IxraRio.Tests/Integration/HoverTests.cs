/*
 * Checks the text the plug-in adds to a chest's hover and to item tooltips, through the game
 * classes in the World fixture.
 */
using IxraRio.Core;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Integration
{
    public class HoverTests
    {
        [Fact]
        public void ChestHoverListsItsContents()
        {
            using var w = new World();
            // Only wood has a translation, so the other items show their raw tokens.
            Localization.instance.m_translations["item_wood"] = "Wood";
            Container chest = w.Chest(new Vector3(5, 0, 0), ("Wood", 30), ("Stone", 5), ("Flint", 12));
            Runtime.Settings.HoverMaxItems = 2;
            Runtime.Settings.HoverEntryFormat = "{1} x{0}";

            // With a limit of 2, Wood 30 and flint 12 are listed. Stone 5 is summed up as +1 more,
            // and 3 of the chest's 8 slots are in use. In the format, {0} is the count and {1} the
            // name.
            Assert.Equal("Chest\nWood x30\n$item_flint x12\n<color=#AAAAAAFF>+1 more</color>\n<color=#AAAAAAFF>3/8 slots</color>", w.Hover(chest.gameObject));

            Runtime.Settings.HoverSortBy = ContentsSort.Name;
            Runtime.Settings.HoverSortAscending = true;
            Runtime.Settings.HoverEntryFormat = "{9}";
            // Revision is bumped after the sort and format settings change.
            Runtime.Settings.Revision++;
            Assert.StartsWith("Chest\n<color=#FFFFAAFF>30</color> <color=#AAFFAAFF>Wood</color>\n<color=#FFFFAAFF>5</color> <color=#AAFFAAFF>$item_stone</color>\n", w.Hover(chest.gameObject));

            Runtime.Settings.ShowContentsOnHover = false;
            // Turning the contents off leaves only the chest's name.
            Assert.Equal("Chest", w.Hover(chest.gameObject));
        }

        [Fact]
        public void ItemTooltipsGetTheExtraLines()
        {
            using var w = new World();
            w.Chest(new Vector3(5, 0, 0), ("Wood", 30));
            w.Player.GetInventory().AddItem(w.Stack("Wood", 7));
            Runtime.Settings.ShowPrefabName = true;
            // The grid is shown and one step is run before the first cell's tooltip text is read.
            InventoryGui.instance.Show(null, 1);
            w.Step();
            string tip = World.Cell(InventoryGui.instance.m_playerGrid, 0, 0).m_tooltip.m_text;
            InventoryGui.instance.Hide();
            Assert.EndsWith("\nType: <color=orange>Material</color>\nStack: <color=orange>7/50</color>" +
                "\nIn nearby chests: <color=orange>30</color>\nRules name: <color=orange>Wood</color>", tip);

            ItemDrop.ItemData axe = w.Item("AxeBronze", 1, ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft).m_itemData;
            axe.m_shared.m_toolTier = 2;
            // The enum value TwoHandedWeaponLeft is shown split into words, and the tool tier
            // follows.
            Assert.Contains("Type: <color=orange>Two Handed Weapon Left</color>\nTool tier: <color=orange>2</color>", ItemDrop.ItemData.GetTooltip(axe, 1, true, 0));
            // With appending set, the Type line is left out.
            Assert.DoesNotContain("Type:", ItemDrop.ItemData.GetTooltip(axe, 1, true, 0, appending: true));
        }
    }
}
