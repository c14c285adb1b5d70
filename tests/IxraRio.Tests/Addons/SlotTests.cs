/*
 * Checks the extra equipment cells shown below the player's grid. These cells take only their kind
 * of item and cost no inventory room. They equip what lies in them and keep their items through
 * death, row changes and an import from another mod's layout. Give creates and places items,
 * DropOn moves them through the open window, and Effect makes named status effects. In the cells
 * used here, row 4 holds consumables, row 5 ammo and utility items, and row 6 head gear, while the
 * inventory itself keeps a height of 4. Hooks and hotkeys a test changes are put back in finally
 * blocks.
 */
using System.Linq;
using BepInEx.Configuration;
using IxraRio.Integration;
using UnityEngine;
using Xunit;

namespace IxraRio.Tests.Addons
{
    public class SlotTests
    {
        private static ItemDrop.ItemData Give(World w, string prefab, ItemDrop.ItemData.ItemType type, int x = -1, int y = -1)
        {
            // Materials come as a stack of 50; everything else comes as one item.
            ItemDrop drop = w.Item(prefab, type == ItemDrop.ItemData.ItemType.Material ? 50 : 1, type);
            // A consumable with no effect becomes a drink with an effect named SE_ plus the prefab
            // name; the hotkey test checks for that effect after drinking.
            if (type == ItemDrop.ItemData.ItemType.Consumable && drop.m_itemData.m_shared.m_consumeStatusEffect == null)
            {
                drop.m_itemData.m_shared.m_isDrink = true;
                drop.m_itemData.m_shared.m_consumeStatusEffect = Effect("SE_" + prefab);
            }
            // The inventory gets a clone of the drop's data, with its drop prefab looked up in
            // ObjectDB.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            w.Player.GetInventory().AddItem(item);
            // The cell is written to m_gridPos after AddItem, which places the item without going
            // through the window.
            if (x >= 0) item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        private static StatusEffect Effect(string name)
        {
            // Creates a bare status effect; the tests find it on the player by the NameHash of
            // this name.
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name;
            return effect;
        }

        /// <summary>Picks the item up from its cell and puts it down on cell (x, y) of the open window.</summary>
        private static void DropOn(World w, ItemDrop.ItemData item, int x, int y)
        {
            // Picks the item up, then clicks the target cell. A refused drop leaves the item in
            // its old cell, as the sword check shows.
            w.Step();
            World.Click(InventoryGui.instance.m_playerGrid, item.m_gridPos.x, item.m_gridPos.y);
            World.Click(InventoryGui.instance.m_playerGrid, x, y);
        }

        [Fact]
        public void TheSlotPanelShowsBesideTheInventory()
        {
            using var w = new World();
            InventoryGui.instance.Show(null, 1);
            w.Step();
            Transform panel = InventoryGui.instance.m_player.Find("NCH_SlotsPanel");
            // Opening the window shows the slot panel. Cell (0,6) is labelled Head and shows a
            // hint image while it is empty.
            Assert.True(panel.gameObject.activeSelf);
            var cells = InventoryGui.instance.m_playerGrid.m_gridRoot.GetComponentsInChildren<InventoryElement>();
            InventoryElement head = cells.Single(e => e.m_pos == new Vector2i(0, 6));
            Assert.Equal("Head", head.transform.Find("binding").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(head.transform.Find("NCH_SlotHint").GetComponent<UnityEngine.UI.Image>().enabled);
            // The extra cells exist only in the window: the inventory height stays 4.
            Assert.Equal(4, InventoryGui.instance.m_playerGrid.GetInventory().GetHeight());

            System.Func<bool> before = Runtime.OtherModOwnsSlots;
            // When another mod owns the slots, the panel hides after a 0.6 s step. The static hook
            // is put back in finally.
            Runtime.OtherModOwnsSlots = () => true;
            try
            {
                w.Step(0.6f);
                Assert.False(panel.gameObject.activeSelf);
            }
            finally { Runtime.OtherModOwnsSlots = before; }
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void CellsTakeOnlyTheirKindAndSlotItemsTakeNoRoom()
        {
            using var w = new World();
            ItemDrop.ItemData sword = Give(w, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop.ItemData helmet = Give(w, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet);
            ItemDrop.ItemData arrows = Give(w, "Arrows", ItemDrop.ItemData.ItemType.Ammo);
            ItemDrop.ItemData belt = Give(w, "Belt", ItemDrop.ItemData.ItemType.Utility);
            InventoryGui.instance.Show(null, 1);
            // A sword dropped on the head cell is refused and stays at (0,0).
            DropOn(w, sword, 0, 6);
            Assert.Equal(new Vector2i(0, 0), sword.m_gridPos);
            DropOn(w, helmet, 0, 6);
            Assert.Equal(new Vector2i(0, 6), helmet.m_gridPos);
            DropOn(w, arrows, 0, 5);
            Assert.Equal(new Vector2i(0, 5), arrows.m_gridPos);
            DropOn(w, belt, 6, 5);
            Assert.Equal(new Vector2i(6, 5), belt.m_gridPos);

            Inventory inv = w.Player.GetInventory();
            // Three of the four items sit in slot cells, so only the sword uses grid room. That
            // leaves 31 of 32 cells empty and 1/32 used, which is 100/32 percent.
            Assert.Equal(31, inv.GetEmptySlots());
            Assert.Equal(100f / 32, inv.SlotsUsedPercentage());
            // 30 stone stacks bring the grid to 31 used cells, so one cell is still free and a
            // further stack fits.
            for (int i = 0; i < 30; i++) inv.AddItem(w.Stack("Stone", 50));
            Assert.True(inv.HaveEmptySlot());
            Assert.True(inv.CanAddItem(w.Stack("Stone", 50)));

            InventoryGui.instance.Hide();
            // The helmet lying in the head cell is worn once the window closes.
            Assert.True(helmet.m_equipped);
        }

        [Fact]
        public void GearIsWornWhileInItsCellAndExtraUtilityCellsGiveTheirEffects()
        {
            using var w = new World();
            ItemDrop.ItemData helmet = Give(w, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet);
            // Equipping moves the helmet into the head cell; unequipping puts it back in a grid
            // row below 4.
            w.Player.EquipItem(helmet);
            Assert.Equal(new Vector2i(0, 6), helmet.m_gridPos);
            w.Player.UnequipItem(helmet);
            Assert.True(helmet.m_gridPos.y < 4);

            // A belt written straight into cell (6,5), an extra utility cell, gives its equip
            // effect within 0.2 s without being equipped by hand.
            ItemDrop.ItemData belt = Give(w, "Belt", ItemDrop.ItemData.ItemType.Utility, 6, 5);
            belt.m_shared.m_equipStatusEffect = Effect("SE_Strength");
            w.Step(0.2f);
            Assert.True(w.Player.GetSEMan().HaveStatusEffect(belt.m_shared.m_equipStatusEffect.NameHash()));
            // Moving it to a grid cell removes the effect on the next step.
            belt.m_gridPos = new Vector2i(1, 0);
            w.Step(0.2f);
            Assert.False(w.Player.GetSEMan().HaveStatusEffect(belt.m_shared.m_equipStatusEffect.NameHash()));
        }

        [Fact]
        public void TheGraveKeepsEachSlotItemsCell()
        {
            using var w = new World();
            ItemDrop.ItemData helmet = Give(w, "HelmetBronze", ItemDrop.ItemData.ItemType.Helmet);
            w.Player.EquipItem(helmet);
            Give(w, "MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 0, 4);
            Give(w, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // Death moves every item into one grave, where all of them sit in grid rows. Taking
            // the grave back below still returns the mead to its (0,4) cell.
            w.Player.SetHealth(0);
            Assert.Equal(0, w.Player.GetInventory().NrOfItems());
            TombStone grave = Object.FindObjectsOfType<TombStone>().Single();
            Assert.True(grave.GetComponent<Container>().GetInventory().GetAllItems().All(i => i.m_gridPos.y < 4));

            // Another peer takes the sword: the grave reloads from its saved data.
            ZDO saved = grave.GetComponent<ZNetView>().GetZDO();
            var copy = new Inventory("Grave", null, 8, 4);
            copy.Load(new ZPackage(saved.GetString("items")));
            copy.RemoveItem(copy.GetAllItems().Single(i => i.m_shared.m_name == "$item_swordiron"));
            var written = new ZPackage();
            copy.Save(written);
            saved.Set("items", written.GetBase64());
            // The step comes after the ZDO rewrite and before the player takes the grave.
            w.Step();

            w.Player.SetHealth(100);
            w.Use(grave.gameObject);
            Inventory inv = w.Player.GetInventory();
            Assert.Equal("$item_meadhealthminor", inv.GetItemAt(0, 4).m_shared.m_name);
            // Only the helmet and the mead come back, since the sword was removed from the saved
            // items. The emptied grave is destroyed, so the Unity object compares false.
            Assert.Equal(2, inv.NrOfItems());
            Assert.False(grave);

            Container chest = w.Chest(new Vector3(2, 0, 0), ("MeadHealthMinor", 1));
            w.Use(chest.gameObject);
            // Stack All from a chest holding one more mead adds it to the mead already in cell
            // (0,4). The ?. turns an empty cell into a failed assert instead of an exception.
            InventoryGui.instance.m_stackAllButton.onClick.Invoke();
            Assert.Equal("$item_meadhealthminor", inv.GetItemAt(0, 4)?.m_shared.m_name);
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void RowChangesAndTheOtherModsLayoutMoveSlotItemsAndKeepWhatHasNoRoom()
        {
            using var w = new World();
            ItemDrop.ItemData potion = Give(w, "MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 0, 4);
            // With 5 grid rows the slot rows move down one, so the potion goes from (0,4) to
            // (0,5). It moves back when the grid returns to 4 rows.
            w.Player.SetInventoryRows(5);
            Assert.Equal(new Vector2i(0, 5), potion.m_gridPos);
            w.Player.SetInventoryRows(4);
            Assert.Equal(new Vector2i(0, 4), potion.m_gridPos);

            // The potion is moved to row 6 and a resin stack put in the consumable cell (3,4);
            // then 32 stone stacks fill the whole grid.
            potion.m_gridPos = new Vector2i(0, 6);
            ItemDrop.ItemData clash = Give(w, "Resin", ItemDrop.ItemData.ItemType.Material, 3, 4);
            for (int i = 0; i < 32; i++) Give(w, "Stone", ItemDrop.ItemData.ItemType.Material, i % 8, i / 8).m_stack = 50;
            // The ExtraSlotsInventoryBackup entry with extraRows 2 is read on load as another
            // mod's layout.
            w.Player.m_customData["ExtraSlotsInventoryBackup"] = "{\"extraRows\": 2}";
            var pkg = new ZPackage();
            // Save, then Load from position 0, runs the import. The potion ends in cell (0,4), the
            // resin finds no room and leaves the inventory, and NCH_SlotsImported is set to "1".
            w.Player.Save(pkg);
            pkg.SetPos(0);
            w.Player.Load(pkg);

            Inventory inv = w.Player.GetInventory();
            Assert.Equal("$item_meadhealthminor", inv.GetItemAt(0, 4).m_shared.m_name);
            Assert.Equal(0, inv.CountItems("$item_resin"));
            Assert.Equal("1", w.Player.m_customData["NCH_SlotsImported"]);

            // Freeing grid cell (7,3) and opening the window lets the kept resin come back after a
            // 0.6 s step.
            inv.RemoveItem(inv.GetItemAt(7, 3));
            InventoryGui.instance.Show(null, 1);
            w.Step(0.6f);
            Assert.Equal(1, inv.CountItems("$item_resin"));
            InventoryGui.instance.Hide();
        }

        [Fact]
        public void SlotHotkeysUseTheirCellAndBarsShowBesideThePower()
        {
            using var w = new World();
            // Keys is a public static array on the SlotBars type, read through reflection. keys[0]
            // drives the first consumable cell, and since the array is shared, finally clears it.
            var keys = (KeyboardShortcut[])typeof(Runtime).Assembly.GetType("IxraRio.Addons.SlotBars").GetField("Keys").GetValue(null);
            // The hotkey shares its key with Use.
            keys[0] = new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt);
            ItemDrop.ItemData potion = Give(w, "MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 0, 4);
            // A stack of 3 with room for 10, so a single use shows as 2.
            potion.m_shared.m_maxStackSize = 10;
            potion.m_stack = 3;
            Container chest = w.Chest(new Vector3(2, 0, 0));
            w.Step(0.2f);
            // After a 0.2 s step, the bars exist under the HUD root.
            Assert.NotNull(Hud.instance.m_rootObject.transform.Find("NCH_SlotBars"));

            try
            {
                // With LeftAlt held, E uses the slot item instead of the chest: one potion is
                // drunk, its effect is applied and the chest stays closed.
                Input.Press(KeyCode.LeftAlt);
                w.Use(chest.gameObject);
                Input.Release(KeyCode.LeftAlt);
                Assert.Equal(2, potion.m_stack);
                Assert.True(w.Player.GetSEMan().HaveStatusEffect(potion.m_shared.m_consumeStatusEffect.NameHash()));
                Assert.False(InventoryGui.instance.IsContainerOpen(chest));

                // E alone is Use again: it opens the chest, and the potion stack stays at 2.
                w.Use(chest.gameObject);
                Assert.Equal(2, potion.m_stack);
                Assert.True(InventoryGui.instance.IsContainerOpen(chest));
            }
            finally
            {
                keys[0] = KeyboardShortcut.Empty;
                InventoryGui.instance.Hide();
            }
        }
    }
}
