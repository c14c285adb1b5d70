/*
 * Adds rows of rule-bound cells below the local player's normal inventory rows, and keeps items,
 * worn gear, graves and the inventory UI consistent with them. The public methods take the game's
 * arguments or results around its own inventory, equip, death, grave and drawing code. Free-room
 * counts consider only the normal rows. Placements and drops into slot rows are checked against
 * SlotRules through Fits. Equipping moves gear into the cell of its slot. For drawing, the
 * inventory height is raised to SlotLayout.FullHeight so the slot rows get elements; AfterDrawGrid
 * lowers it again, arranges those elements in a separate panel and adds hint pictures. Items that
 * die with the player keep their slot through a custom-data tag, and items with nowhere to go are
 * serialized into the player's custom data until Tidy finds room. The shared static counters and
 * flags mean each Begin call needs its matching End call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using IxraRio.Core;
using IxraRio.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IxraRio.Addons
{
    /// <summary>
    /// All state is static and concerns the one local player; most methods return early when the
    /// inventory is not that player's or Active is false, leaving the game's own result in place.
    /// </summary>
    internal static class InventorySlots
    {
        // Slot cells below the player's normal inventory rows, shown in a panel of their own next
        // to the player panel. Each cell only takes the items its rules allow; worn gear sits in
        // the cell of its equipment slot.
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> s_elements =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Delegate bound once, by name, to the inventory's non-public Changed method. Each place
        /// here that rewrites m_gridPos or the item list directly calls it with (false, false)
        /// afterwards, so the inventory's change handling runs even though no public add or move
        /// method was used.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> s_changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));

        /// <summary>
        /// Column count the slot layout assumes; the row-size, drop-invalid and load methods leave
        /// inventories of any other width untouched.
        /// </summary>
        private const int GridWidth = 8;
        /// <summary>
        /// Number of slot cells. It sizes the position and hint arrays, bounds slot indices read
        /// back from grave tags, and is how many grid elements after the normal cells AfterDrawGrid
        /// expects.
        /// </summary>
        private const int SlotCount = 40;
        /// <summary>
        /// Row count used when a character has no saved or parsable row value; in Layout it is also
        /// the row count at which the panel's minimum height equals the inventory background's
        /// height.
        /// </summary>
        private const int DefaultRows = 4;

        /// <summary>
        /// Nesting depth of BeginPlacing/EndPlacing; BeforeAddAt only lets an item into a slot row
        /// while this is above zero.
        /// </summary>
        private static int s_placing;
        /// <summary>
        /// True between BeginGui and EndGui. While it is set, AfterEquip and AfterUnequip leave
        /// positions alone, and EndGui reconciles worn state with positions once the flag is
        /// cleared.
        /// </summary>
        private static bool s_inGui;
        /// <summary>
        /// Set between BeginDying and EndDying, so AfterUnequip moves nothing in that span.
        /// </summary>
        private static bool s_dying;
        /// <summary>
        /// Nesting depth of BeginEquip/EndEquip; AfterUnequip does nothing while it is above zero,
        /// so an item taken off inside an equip span is not moved out of its cell.
        /// </summary>
        private static int s_equipping;

        /// <summary>
        /// Starting at -1, which no revision or row count takes, so the first AfterDrawGrid lays
        /// out the cells; s_layoutRows works the same way.
        /// </summary>
        private static int s_layoutRevision = -1;
        private static int s_layoutRows = -1;
        /// <summary>
        /// Per slot index, the panel column (s_x) and row (s_y) that SlotLayout.PanelCells fills;
        /// Layout treats a negative column as a hidden cell.
        /// </summary>
        private static readonly float[] s_x = new float[SlotCount];
        private static readonly float[] s_y = new float[SlotCount];
        private static RectTransform s_panel;
        /// <summary>
        /// The element at the first slot index when the layout last ran; a different object there
        /// means the grid recreated its elements.
        /// </summary>
        private static InventoryElement s_laidOut;
        /// <summary>
        /// Unscaled time before which BeforeDrawGrid skips Tidy; each run moves it half a second
        /// ahead, so quick successive redraws tidy at most once per half second.
        /// </summary>
        private static float s_nextTidy;
        private const string PanelName = "NCH_SlotsPanel";
        private const string GraveKey = "NCH_Slot";
        private const string RowsKey = "NCH_SlotRows";
        /// <summary>
        /// Gap in UI units between the player panel and the slot cells; the same 100 also serves as
        /// the reference font size in ApplyLabelSize and as the pixels-per-unit in HintSprite.
        /// </summary>
        private const float PanelGapX = 100f;
        /// <summary>
        /// Room kept free on each side of a label when its font is sized, and the points taken off
        /// the computed size afterwards.
        /// </summary>
        private const float LabelPadding = 4f;
        private const float LabelSmaller = 2f;

        // Status effects applied for the utility cells, and those removed again when no longer
        // wanted unless the character's equipment provides them.
        private static readonly HashSet<StatusEffect> s_utilityEffects = new HashSet<StatusEffect>();
        /// <summary>
        /// Rebuilt from scratch on every SyncUtilityEffects call, while s_utilityEffects persists
        /// between calls as the record of what this class added.
        /// </summary>
        private static readonly HashSet<StatusEffect> s_wanted = new HashSet<StatusEffect>();
        /// <summary>
        /// Scratch list, so effects can be removed from s_utilityEffects without changing that set
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<StatusEffect> s_leaving = new List<StatusEffect>();
        /// <summary>
        /// Accessor for the Humanoid's m_equipmentStatusEffects set, read so an effect that worn
        /// equipment also grants is not removed with the cell item.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> s_equipmentEffects =
            AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");

        // Inventory.AddItem at an explicit position, looked up by reflection
        private static readonly MethodInfo s_addAt = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) });

        // Visible hints in the empty equipment cells, so the column is not just a bare block of
        // cells. Owned by this class; the game clears the elements whenever the grid is redrawn.
        private static readonly Image[] s_hints = new Image[SlotCount];
        /// <summary>
        /// Sprites built from pictograms, keyed by pictogram name and kept for the session, so each
        /// picture is rasterized once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_hintSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Black at 40% alpha; the Image multiplies it with the white pictogram, giving a dark
        /// translucent silhouette.
        /// </summary>
        private static readonly Color HintColor = new Color(0f, 0f, 0f, 0.4f);
        private const float HintScale = 0.45f;
        /// <summary>
        /// Side length in pixels of each pictogram texture, also passed to Pictograms.Get as the
        /// resolution to produce.
        /// </summary>
        internal const int HintPixels = 96;

        /// <summary>
        /// Index of the first slot element in the grid's element list: with 4 player rows, 8 × 4 =
        /// 32.
        /// </summary>
        private static int NormalCells { get { return GridWidth * SlotLayout.PlayerRows; } }

        public static bool Active
        {
            get
            {
                // Read on every access, so a settings change is seen by the next call without any
                // cached state.
                ModSettings settings = Runtime.Settings;
                return settings.Enabled && settings.ExtraSlots && !Runtime.OtherModOwnsSlots();
            }
        }

        /// <summary>
        /// Player messages appended by Notify and separated by line breaks; this class only appends
        /// to it and never clears it.
        /// </summary>
        public static string PendingMessage;

        private static bool IsPlayerInventory(Inventory inv)
        {
            // Reference comparison with the local player's inventory; false whenever there is no
            // local player.
            return inv != null
                && Player.m_localPlayer != null
                && inv == Player.m_localPlayer.GetInventory();
        }

        private static SlotRules.ItemFacts Facts(ItemDrop.ItemData item)
        {
            // Reduces an item to what SlotRules decides on: the item type as an integer, the quest
            // flag, food (any positive health, stamina or eitr value) and drink (a consume status
            // effect or the drink flag). An item can count as both food and drink.
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            bool food = shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f;
            bool drink = shared.m_consumeStatusEffect != null || shared.m_isDrink;
            return new SlotRules.ItemFacts((int)shared.m_itemType, shared.m_questItem, food, drink);
        }

        private static bool Fits(int index, ItemDrop.ItemData item)
        {
            // Null items and cells hidden by the current settings never fit.
            if (item == null || !SlotLayout.IsShown(index, Runtime.Settings.Slots))
            {
                return false;
            }

            // Extra utility cells (ExtraUtilityNumber above zero) use their own acceptance rule
            // instead of the per-kind rule of the cell's layout entry.
            return SlotLayout.ExtraUtilityNumber(index) > 0
                ? SlotRules.AcceptsExtraUtility(Facts(item))
                : SlotRules.Accepts(SlotLayout.All[index].Kind, Facts(item));
        }

        private static int SlotAt(Vector2i pos)
        {
            // Negative when the position is not a slot cell; callers test for < 0.
            return SlotLayout.IndexAt(pos.x, pos.y);
        }

        private static Vector2i SlotPos(int index)
        {
            // Inverse of SlotAt: grid coordinates of a slot index.
            int x, y;
            SlotLayout.Position(index, out x, out y);
            return new Vector2i(x, y);
        }

        private static int NormalCount(Inventory inv)
        {
            // Counts items whose row lies within the current height. While the height equals the
            // player rows, items in slot rows lie at or past it and are left out.
            int count = 0;
            int height = inv.GetHeight();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_gridPos.y < height)
                {
                    count++;
                }
            }
            return count;
        }

        private static Vector2i EmptyNormalCell(Inventory inv)
        {
            // Bottom row first
            for (int y = SlotLayout.PlayerRows - 1; y >= 0; y--)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        return new Vector2i(x, y);
                    }
                }
            }

            // Every normal cell is taken; callers detect this through x < 0.
            return new Vector2i(-1, -1);
        }

        public static void FixEmptySlots(Inventory inv, ref int result)
        {
            if (IsPlayerInventory(inv) && Active)
            {
                // Free cells are all cells within the current height minus the items counted
                // there, so slot-row items neither take room nor add to it. Example: 8 × 4 = 32
                // cells and 30 normal items give 2.
                result = inv.GetWidth() * inv.GetHeight() - NormalCount(inv);
            }
        }

        public static void FixHaveEmptySlot(Inventory inv, ref bool result)
        {
            if (IsPlayerInventory(inv) && Active)
            {
                // There is an empty cell exactly while fewer items than cells sit within the
                // current height.
                result = NormalCount(inv) < inv.GetWidth() * inv.GetHeight();
            }
        }

        public static void FixUsedPercentage(Inventory inv, ref float result)
        {
            if (IsPlayerInventory(inv) && Active)
            {
                // Share of occupied normal cells in percent: 30 items in 32 cells give 93.75. The
                // cast to float comes before the division, so integer division does not truncate
                // it to 0.
                result = (float)NormalCount(inv) / (inv.GetWidth() * inv.GetHeight()) * 100f;
            }
        }

        public static void FixCanAddItem(Inventory inv, ItemDrop.ItemData item, int stack, ref bool result)
        {
            if (item == null || !IsPlayerInventory(inv) || !Active)
            {
                return;
            }

            // A stack of zero or less means the item's whole stack.
            if (stack <= 0)
            {
                stack = item.m_stack;
            }

            // Only the normal cells count as free room
            int empty = inv.GetWidth() * inv.GetHeight() - NormalCount(inv);
            // Room is the spare space in existing stacks of the same name and world level plus one
            // full stack per empty normal cell. Example: 5 spare units, 2 empty cells and a
            // maximum stack of 50 give 105, which must be at least the stack. Free slot cells
            // never add to it.
            result = inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + empty
                * item.m_shared.m_maxStackSize >= stack;
        }

        public static void BeforeAddAt(Inventory inv, ItemDrop.ItemData item, int x, int y,
            ref bool skipValidPositionCheck)
        {
            // Leaves the flag as the game set it unless a BeginPlacing span is open, the row is at
            // or past the inventory height, the inventory is the player's and the feature is on; a
            // flag that is already true is not touched.
            if (skipValidPositionCheck || s_placing == 0 || y < inv.GetHeight() || !IsPlayerInventory(inv)
                || !Active)
            {
                return;
            }

            // Placement below the normal grid is only allowed into a cell that accepts the item
            int index = SlotLayout.IndexAt(x, y);
            // Only a slot cell that exists and accepts the item skips the game's position check;
            // anything else keeps the normal check, which rejects rows past the height.
            if (index >= 0 && Fits(index, item))
            {
                skipValidPositionCheck = true;
            }
        }

        private static bool WouldSwap(ItemDrop.ItemData at, ItemDrop.ItemData item, int amount)
        {
            // True when this check treats the drop as a swap: the names differ, or the item has
            // several quality levels and the qualities differ, or the target item has a maximum
            // stack of 1. In addition, the whole stack must be dragged (amount equals m_stack); a
            // partial drag never counts as a swap here.
            return (at.m_shared.m_name != item.m_shared.m_name
                    || ((item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
                        || at.m_shared.m_maxStackSize == 1))
                && item.m_stack == amount;
        }

        public static bool AllowDrop(InventoryGrid grid, Inventory from, ItemDrop.ItemData item,
            int amount, Vector2i pos)
        {
            // Returns false to reject the drop; a null item or an inactive feature allows it.
            if (item == null || !Active)
            {
                return true;
            }

            Inventory to = grid.GetInventory();
            bool toPlayer = IsPlayerInventory(to);
            bool fromPlayer = IsPlayerInventory(from);
            // Drops between two inventories that are not the player's are not this class's
            // concern.
            if (!toPlayer && !fromPlayer)
            {
                return true;
            }

            // Target in a slot row of the player grid: a position with no slot there (index < 0)
            // is rejected as well as a cell that does not accept the item.
            if (toPlayer && SlotLayout.IsSlotRow(pos.y))
            {
                int index = SlotAt(pos);
                if (index < 0 || !Fits(index, item))
                {
                    return false;
                }
            }

            // A swap moves what is in the cell to the dragged item's old place; if that is a slot
            // cell, the swapped item has to fit there
            ItemDrop.ItemData at = to.GetItemAt(pos.x, pos.y);
            // Only checked when the dragged item comes from a slot row of the player's inventory;
            // at != item skips dropping an item back onto itself. If the item at pos would end up
            // in a cell that does not accept it, the whole drop is refused.
            if (fromPlayer && at != null && at != item && SlotLayout.IsSlotRow(item.m_gridPos.y)
                && WouldSwap(at, item, amount))
            {
                int back = SlotAt(item.m_gridPos);
                if (back < 0 || !Fits(back, at))
                {
                    return false;
                }
            }

            return true;
        }

        public static void BeginPlacing()
        {
            // Opens a span in which BeforeAddAt may let items into slot rows; spans nest, and each
            // is closed by one EndPlacing.
            s_placing++;
        }

        public static void EndPlacing()
        {
            // Never goes below zero, so an extra EndPlacing cannot cancel a later BeginPlacing.
            if (s_placing > 0)
            {
                s_placing--;
            }
        }

        public static void BeginGui()
        {
            s_inGui = true;
        }

        // A slot cell is the item's own equipment point: gear is worn exactly while it sits there.
        // Once the inventory closes, gear in its slot's cell is equipped and equipped gear
        // elsewhere is unequipped.
        public static void EndGui()
        {
            // Cleared first, so the EquipItem and UnequipItem calls below reach AfterEquip and
            // AfterUnequip; items equipped in the first loop already sit in their slot's cell, so
            // AfterEquip returns at its position check for them.
            s_inGui = false;

            Player player = Player.m_localPlayer;
            if (player == null || !Active)
            {
                return;
            }

            // A copy, so the loops are not disturbed if an equip or unequip call changes the
            // inventory's own item list.
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData item in all)
            {
                int slot = SlotLayout.EquipmentSlotFor((int)item.m_shared.m_itemType);
                // First pass: gear sitting in the cell of its own equipment slot that is not worn
                // yet gets equipped.
                if (slot >= 0 && SlotAt(item.m_gridPos) == slot && !item.m_equipped)
                {
                    player.EquipItem(item, false);
                }
            }

            // Runs only after every equip of the first pass, so it sees their result: gear that is
            // worn but not in its slot's cell is taken off.
            foreach (ItemDrop.ItemData item in all)
            {
                int slot = SlotLayout.EquipmentSlotFor((int)item.m_shared.m_itemType);
                if (slot >= 0 && item.m_equipped && SlotAt(item.m_gridPos) != slot)
                {
                    player.UnequipItem(item, false);
                }
            }
        }

        public static void BeginEquip()
        {
            // Opens a span in which AfterUnequip moves nothing; spans nest and each needs one
            // EndEquip.
            s_equipping++;
        }

        public static void EndEquip()
        {
            // Floored at zero like EndPlacing.
            if (s_equipping > 0)
            {
                s_equipping--;
            }
        }

        // Equipping an item moves it into the cell of its slot. Whatever sat there takes the
        // item's old place, or a spare utility cell, or a normal cell if it does not fit the
        // old place.
        public static void AfterEquip(Humanoid who, ItemDrop.ItemData item, bool equipped)
        {
            // Reacts only to a completed equip (equipped true) by the local player while the
            // inventory GUI is not open; calls with equipped false do nothing here.
            if (!equipped || s_inGui || item == null || !(who is Player player)
                || player != Player.m_localPlayer || !Active)
            {
                return;
            }

            int slot = SlotLayout.EquipmentSlotFor((int)item.m_shared.m_itemType);
            // Items without an equipment slot keep their position.
            if (slot < 0)
            {
                return;
            }

            Inventory inv = player.GetInventory();
            // An item that is not in the player's inventory is not repositioned.
            if (!inv.ContainsItem(item))
            {
                return;
            }

            Vector2i target = SlotPos(slot);
            // Already in its slot's cell: nothing moves, so a repeated call changes nothing.
            if (item.m_gridPos == target)
            {
                return;
            }

            ItemDrop.ItemData displaced = inv.GetItemAt(target.x, target.y);
            if (displaced != null)
            {
                // Default destination for the occupant of the slot cell: the cell the equipped
                // item is leaving.
                Vector2i spot = item.m_gridPos;
                int from = SlotAt(spot);
                // Trace: a new item comes from normal cell (3,2) while its slot cell holds another
                // item. from is -1; if a spare utility cell accepts the occupant and is free, the
                // occupant goes there, and since (3,2) is not a slot row it otherwise takes (3,2).
                Vector2i extra = SpareExtraSlot(inv, displaced, spot);
                // A spare utility cell is not used when the equipped item came from an extra
                // utility cell itself; then the occupant can take that vacated cell, if it fits
                // there.
                if (extra.x >= 0 && SlotLayout.ExtraUtilityNumber(from) == 0)
                {
                    spot = extra;
                }
                else if (SlotLayout.IsSlotRow(spot.y) && (from < 0 || !Fits(from, displaced)))
                {
                    // Items that do not fit the vacated cell go to a normal cell instead
                    spot = EmptyNormalCell(inv);
                    // No normal cell is free: return before either position changes, so the equip
                    // leaves all positions as they were.
                    if (spot.x < 0)
                    {
                        return;
                    }
                }

                // Positions are written directly; s_changed below notifies the inventory once for
                // both moves.
                displaced.m_gridPos = spot;
            }

            item.m_gridPos = target;
            s_changed(inv, false, false);
        }

        // The spare utility cells
        private static readonly int[] s_extraUtility = new[] { 14, 15, 21 };

        private static Vector2i SpareExtraSlot(Inventory inv, ItemDrop.ItemData item, Vector2i vacating)
        {
            // Cells are tried in array order and the first one that accepts the item and is empty
            // or is the vacating position wins; the vacating position counts as free because its
            // occupant is about to leave. Returns (-1,-1) when none qualifies.
            foreach (int index in s_extraUtility)
            {
                if (!Fits(index, item))
                {
                    continue;
                }

                Vector2i spot = SlotPos(index);
                if (spot == vacating || inv.GetItemAt(spot.x, spot.y) == null)
                {
                    return spot;
                }
            }

            return new Vector2i(-1, -1);
        }

        // An item unequipped while it sits in a worn slot's cell leaves that cell: into a free
        // spare utility cell it fits, otherwise into a normal cell.
        public static void AfterUnequip(Humanoid who, ItemDrop.ItemData item)
        {
            // Does nothing while the GUI is open, during death, inside an equip span, or while the
            // item is still worn.
            if (s_inGui || s_dying || s_equipping > 0 || item == null || item.m_equipped
                || !(who is Player player) || player != Player.m_localPlayer || !Active)
            {
                return;
            }

            // Only items in a worn slot's cell move; taking off something in a spare utility cell
            // or a normal cell leaves it in place.
            if (!SlotLayout.IsWornSlot(SlotAt(item.m_gridPos)))
            {
                return;
            }

            Inventory inv = player.GetInventory();
            if (!inv.ContainsItem(item))
            {
                return;
            }

            // Spare utility cells are tried in array order; the first that accepts the item and is
            // empty takes it.
            foreach (int index in s_extraUtility)
            {
                if (!Fits(index, item))
                {
                    continue;
                }

                Vector2i spot = SlotPos(index);
                if (inv.GetItemAt(spot.x, spot.y) == null)
                {
                    item.m_gridPos = spot;
                    s_changed(inv, false, false);
                    return;
                }
            }

            // Otherwise the first free normal cell; with none free the item keeps its cell.
            Vector2i pos = EmptyNormalCell(inv);
            if (pos.x < 0)
            {
                return;
            }

            item.m_gridPos = pos;
            s_changed(inv, false, false);
        }

        // Brings the character's status effects in line with the wanted utility effects: those
        // no longer wanted are removed unless the equipment provides them, wanted ones are added.
        public static void SyncUtilityEffects(Player player)
        {
            // Only the local player's effects are managed.
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }

            // The effects wanted are those of the items in the shown extra utility cells.
            s_wanted.Clear();
            // With the feature off nothing is wanted, so every effect in the record is taken off
            // below unless the equipment supplies it.
            if (Active)
            {
                Inventory inv = player.GetInventory();
                foreach (int index in s_extraUtility)
                {
                    if (!SlotLayout.IsShown(index, Runtime.Settings.Slots))
                    {
                        continue;
                    }
                    Vector2i pos = SlotPos(index);
                    // Only an item's equip status effect counts; an empty cell or an item without
                    // one adds nothing, and two cells with the same effect add it once, since
                    // s_wanted is a set.
                    StatusEffect effect = inv.GetItemAt(pos.x, pos.y)?.m_shared.m_equipStatusEffect;
                    if (effect != null)
                    {
                        s_wanted.Add(effect);
                    }
                }
            }
            SEMan se = player.GetSEMan();

            // Nothing to do while the character already has every wanted effect
            if (s_wanted.SetEquals(s_utilityEffects))
            {
                bool synced = true;
                foreach (StatusEffect effect in s_wanted)
                {
                    if (se.GetStatusEffect(effect.NameHash()) == null)
                    {
                        synced = false;
                        break;
                    }
                }

                if (synced)
                {
                    return;
                }
            }

            // May be null; then no leaving effect counts as supplied by the equipment.
            HashSet<StatusEffect> equipmentEffects = s_equipmentEffects(player);
            s_leaving.Clear();
            foreach (StatusEffect effect in s_utilityEffects)
            {
                if (!s_wanted.Contains(effect))
                {
                    s_leaving.Add(effect);
                }
            }

            // Example: effect E of a cell item was recorded and the item leaves the cell; E leaves
            // the record and is removed from the character unless the equipment set contains it.
            foreach (StatusEffect effect in s_leaving)
            {
                s_utilityEffects.Remove(effect);
                if (equipmentEffects == null || !equipmentEffects.Contains(effect))
                {
                    se.RemoveStatusEffect(effect.NameHash());
                }
            }

            // Each wanted effect is recorded even when the character already had it, so it is
            // taken off when it stops being wanted.
            foreach (StatusEffect effect in s_wanted)
            {
                s_utilityEffects.Add(effect);
                if (se.GetStatusEffect(effect.NameHash()) == null)
                {
                    se.AddStatusEffect(effect);
                }
            }
        }

        // While the game drops invalid items, the inventory is held tall enough for the slot rows
        // and every item, so no slot item is cut off; the old height is returned for restoring.
        public static int BeforeDropInvalid(Humanoid who)
        {
            // -1 means nothing changed; AfterDropInvalid restores only a value of zero or more.
            if (!(who is Player player) || Runtime.OtherModOwnsSlots())
            {
                return -1;
            }

            Inventory inv = player.GetInventory();
            if (inv == null || inv.GetWidth() != GridWidth)
            {
                return -1;
            }

            // At least the full height including slot rows, and deeper if an item lies further
            // down; an item at row 12 needs 13 rows.
            int rows = SlotLayout.FullHeight;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                rows = Math.Max(rows, item.m_gridPos.y + 1);
            }

            int height = inv.GetHeight();
            // Already tall enough: -1, so no restore takes place.
            if (height >= rows)
            {
                return -1;
            }

            // The raised height holds until AfterDropInvalid receives the returned old height.
            inv.SetHeight(rows);
            return height;
        }

        public static void AfterDropInvalid(Humanoid who, int height)
        {
            // A non-negative height is an earlier height from BeforeDropInvalid and is set back.
            if (height >= 0 && who is Player player)
            {
                player.GetInventory()?.SetHeight(height);
            }
        }

        // The inventory's row count changed: items in the slot rows move along with their rows.
        // The row count is kept per character.
        public static void AfterSetInventorySize(Player player, int rows)
        {
            // Only for the local player, and only while no other mod controls the slots.
            if (player == null || player != Player.m_localPlayer || Runtime.OtherModOwnsSlots())
            {
                return;
            }

            Inventory inv = player.GetInventory();
            if (inv == null || inv.GetWidth() != GridWidth)
            {
                return;
            }

            // Both counts are clamped; the previous one comes from RowsKey, or DefaultRows when
            // that is missing or not a number.
            int clamped = SlotLayout.ClampRows(rows);
            int previous;
            if (!player.m_customData.TryGetValue(RowsKey, out string saved)
                || !int.TryParse(saved, out int parsed))
            {
                previous = DefaultRows;
            }
            else
            {
                previous = SlotLayout.ClampRows(parsed);
            }

            int carried = 0;
            if (clamped != previous)
            {
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    // ShiftedRow maps a row from the old count to the new one; items whose row
                    // comes back unchanged are not counted as carried.
                    int row = SlotLayout.ShiftedRow(item.m_gridPos.y, previous, clamped);
                    if (row != item.m_gridPos.y)
                    {
                        item.m_gridPos = new Vector2i(item.m_gridPos.x, row);
                        carried++;
                    }
                }
            }

            // Saved and applied on every call, also when unchanged, so the next call compares
            // against this count.
            player.m_customData[RowsKey] = clamped.ToString();
            SlotLayout.SetPlayerRows(clamped);

            if (clamped != previous)
            {
                Log.Info($"Extra slots: inventory rows {previous} -> {clamped}"
                    + $"; {carried} slot item(s) moved with their slots.");
                // The inventory is only notified when the count changed.
                s_changed(inv, false, false);
            }
        }

        public static void BeginDying()
        {
            // Paired with EndDying; while set, AfterUnequip moves nothing.
            s_dying = true;
        }

        public static void EndDying()
        {
            s_dying = false;
        }

        // Items that came into the grave from below its normal rows are tagged with their slot
        // and moved into free cells of the grave, which grows as needed.
        public static void AfterMoveToGrave(Inventory grave, Inventory original)
        {
            if (!IsPlayerInventory(original) || !Active)
            {
                return;
            }

            // The height is read once, before anything moves; rows at or past it are those that
            // came from the player's slot rows.
            int width = grave.GetWidth();
            int height = grave.GetHeight();
            int rows = height;
            List<ItemDrop.ItemData> moved = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                if (item.m_gridPos.y >= height)
                {
                    moved.Add(item);
                }
            }

            if (moved.Count == 0)
            {
                return;
            }

            // Occupied cells of the grave's own rows, stored as linear indices y * width + x.
            HashSet<int> taken = new HashSet<int>();
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
            {
                if (item.m_gridPos.y < height)
                {
                    taken.Add(item.m_gridPos.y * width + item.m_gridPos.x);
                }
            }

            // Free cells are filled from index 0 upward: with width 8, index 10 is (2,1). An index
            // past the grave's size raises rows, e.g. index 41 with width 8 needs 6 rows.
            int cell = 0;
            foreach (ItemDrop.ItemData item in moved)
            {
                int slot = SlotAt(item.m_gridPos);
                if (slot >= 0)
                {
                    // The tag is the slot index as decimal text; items from positions without a
                    // slot are moved but not tagged.
                    item.m_customData[GraveKey] = slot.ToString();
                }

                while (taken.Contains(cell))
                {
                    cell++;
                }

                taken.Add(cell);
                item.m_gridPos = new Vector2i(cell % width, cell / width);
                rows = Math.Max(rows, cell / width + 1);
            }

            if (rows > height)
            {
                grave.SetHeight(rows);
            }

            s_changed(grave, false, false);
        }

        // A loaded grave grows to hold every item it contains.
        public static void AfterContainerLoad(Container c)
        {
            // Only containers with a TombStone component are handled.
            if (Runtime.OtherModOwnsSlots() || c.GetComponent<TombStone>() == null)
            {
                return;
            }

            Inventory inv = c.GetInventory();
            if (inv == null)
            {
                return;
            }

            // Height only grows, to the deepest item's row plus one; it never shrinks here.
            int rows = inv.GetHeight();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                rows = Math.Max(rows, item.m_gridPos.y + 1);
            }

            if (rows > inv.GetHeight())
            {
                inv.SetHeight(rows);
            }
        }

        // Items carrying a grave tag go back into their tagged cell when it is free and fits;
        // the tag is removed either way.
        public static void RestoreFromGrave(Inventory inv)
        {
            if (!IsPlayerInventory(inv) || !Active)
            {
                return;
            }

            // Set when any tag was found, even if no item could go back, so the inventory is
            // notified after the tags were removed too.
            bool returned = false;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (item.m_customData == null || !item.m_customData.TryGetValue(GraveKey, out string slotText))
                {
                    continue;
                }

                item.m_customData.Remove(GraveKey);
                returned = true;

                // Unparsable or out-of-range tags, cells that no longer accept the item and worn
                // slots drop the tag without moving the item; worn cells are left to the equip
                // logic.
                if (!int.TryParse(slotText, out int index) || index < 0 || index >= SlotCount
                    || !Fits(index, item) || SlotLayout.IsWornSlot(index))
                {
                    continue;
                }

                Vector2i pos = SlotPos(index);
                // An occupied cell leaves the item where it is.
                if (inv.GetItemAt(pos.x, pos.y) == null)
                {
                    item.m_gridPos = pos;
                }
            }

            if (returned)
            {
                s_changed(inv, false, false);
            }
        }

        private static int GraveSlot(Inventory inv, ItemDrop.ItemData item)
        {
            // Same checks as RestoreFromGrave, but read-only: the tag stays and the result is the
            // tagged index when that cell is free in inv, otherwise -1.
            if (item.m_customData == null
                || !item.m_customData.TryGetValue(GraveKey, out string slotText)
                || !int.TryParse(slotText, out int index)
                || index < 0 || index >= SlotCount || !Fits(index, item))
            {
                return -1;
            }

            if (SlotLayout.IsWornSlot(index))
            {
                return -1;
            }

            Vector2i pos = SlotPos(index);
            return inv.GetItemAt(pos.x, pos.y) == null ? index : -1;
        }

        // Whether a grave's content fits into the player's inventory, counting items that go back
        // into their free slot cells besides the normal free cells and stack space.
        public static bool GraveFits(Container grave, Player player)
        {
            Inventory player_inv = player.GetInventory();
            Inventory grave_inv = grave.GetInventory();
            // With slots off or a foreign inventory, every grave item is treated as having no slot
            // cell.
            bool slots = Active && IsPlayerInventory(player_inv);

            int placed = 0;
            List<GraveFit.Item> items = new List<GraveFit.Item>();
            foreach (ItemDrop.ItemData item in grave_inv.GetAllItems())
            {
                int cell = slots ? GraveSlot(player_inv, item) : -1;
                if (cell >= 0)
                {
                    placed++;
                }

                // Per item: its free slot cell or -1, and whether existing stacks in the player's
                // inventory could take its whole stack.
                items.Add(new GraveFit.Item(cell,
                    player_inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= item.m_stack));
            }

            int empty = player_inv.GetEmptySlots();
            // The combined weight only feeds the log line; GraveFit.Fits gets the two weights
            // separately.
            float moving = player_inv.GetTotalWeight() + grave_inv.GetTotalWeight();
            float limit = player.GetMaxCarryWeight();
            // The decision is left to GraveFit.Fits, from the free cells, the per-item facts, both
            // weights and the carry limit.
            bool fits = GraveFit.Fits(empty, items, player_inv.GetTotalWeight(), grave_inv.GetTotalWeight(),
                limit);
            Log.Debug($"Grave: {items.Count} items, {placed} back to their slots, {empty} free cells"
                + $", weight {moving:0} of {limit:0}: " + (fits ? "taking it all." : "doesn't fit, opening it."));
            return fits;
        }

        // Taking all from a grave: tagged items go back into their slot cells first, then gear
        // goes into normal cells (not worn); the game moves the rest.
        public static void BeforeMoveAll(Inventory to, Inventory from)
        {
            // Runs only for a take-all into the player's inventory from something IsGrave
            // recognizes, with the setting on and the positioned AddItem found.
            if (from == null || s_addAt == null || !Runtime.Settings.Enabled
                || !Runtime.Settings.GraveTakeAll || !IsPlayerInventory(to) || !IsGrave(from))
            {
                return;
            }

            int kept = 0, overflow = 0, blocked = 0;
            if (Active)
            {
                // First pass, only with slots active: each tagged item whose cell is free and
                // accepts it is added there with the position check skipped (last argument true).
                // The copy lets items be removed from the grave during the loop.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
                {
                    int index = GraveSlot(to, item);
                    if (index < 0)
                    {
                        continue;
                    }

                    Vector2i pos = SlotPos(index);
                    // The item leaves the grave only when the add succeeded; otherwise the game's
                    // own move handles it later.
                    if ((bool)s_addAt.Invoke(to, new object[] { item, item.m_stack, pos.x, pos.y, true }))
                    {
                        from.RemoveItem(item);
                        // The tag only served the trip back
                        to.GetItemAt(pos.x, pos.y)?.m_customData.Remove(GraveKey);
                        kept++;
                    }
                }
            }

            // Second pass over what is left: each item with an equipment slot goes into the first
            // free normal cell with the normal position check, and is not equipped. Without a free
            // cell or with a refused add it is counted as blocked and stays in the grave.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
            {
                if (SlotLayout.EquipmentSlotFor((int)item.m_shared.m_itemType) < 0)
                {
                    continue;
                }

                Vector2i pos = EmptyNormalCell(to);
                // The position check is not skipped here (false), as the target is a normal cell.
                if (pos.x < 0 || !(bool)s_addAt.Invoke(to, new object[] { item, item.m_stack, pos.x, pos.y, false }))
                {
                    blocked++;
                    continue;
                }

                from.RemoveItem(item);
                // The tag is removed from whatever now sits at the target cell, so gear placed in
                // normal cells does not keep it.
                to.GetItemAt(pos.x, pos.y)?.m_customData.Remove(GraveKey);
                overflow++;
            }

            Log.Debug($"Grave take all: {kept} back to their slots, {overflow} pieces of gear first"
                + $" into the inventory (not worn), {blocked} gear without room; the game takes the"
                + $" rest ({from.NrOfItems()} items).");
        }

        private static bool IsGrave(Inventory inv)
        {
            // A name containing "tomb" or "grave" in any letter case, or any item still carrying
            // the slot tag, marks a grave.
            string name = inv.GetName() ?? "";
            if (name.IndexOf("tomb", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("grave", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item.m_customData != null && item.m_customData.ContainsKey(GraveKey))
                {
                    return true;
                }
            }

            return false;
        }

        // Takes the items in the slot rows out of the player's inventory list for the duration of
        // a move-all; the caller puts them back with ShowSlotItems.
        public static List<ItemDrop.ItemData> HideSlotItems(Inventory from)
        {
            if (!IsPlayerInventory(from) || !Active)
            {
                // Null means nothing was hidden, and ShowSlotItems ignores null.
                return null;
            }

            // The list from GetAllItems is edited in place, and ShowSlotItems later appends to the
            // list GetAllItems returns.
            List<ItemDrop.ItemData> all = from.GetAllItems();
            List<ItemDrop.ItemData> hidden = null;
            // Walked backwards, so RemoveAt does not shift entries not yet visited; the hidden
            // list ends up in reverse order.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (SlotLayout.IsSlotRow(all[i].m_gridPos.y))
                {
                    (hidden ?? (hidden = new List<ItemDrop.ItemData>())).Add(all[i]);
                    all.RemoveAt(i);
                }
            }

            return hidden;
        }

        public static void ShowSlotItems(Inventory from, List<ItemDrop.ItemData> hidden)
        {
            if (hidden == null)
            {
                return;
            }

            // The hidden items are appended at the end of the list, not at their old indices;
            // their grid positions stay as they were.
            from.GetAllItems().AddRange(hidden);
            s_changed(from, false, false);
        }

        // The player grid is drawn with the slot rows included; the height is set back right
        // after drawing.
        public static bool BeforeDrawGrid(InventoryGrid grid)
        {
            // False leaves the drawing to the game: any grid other than the player grid, or an
            // inventory that is not the local player's.
            if (InventoryGui.instance == null || grid != InventoryGui.instance.m_playerGrid)
            {
                return false;
            }

            Inventory inv = grid.GetInventory();
            if (!IsPlayerInventory(inv))
            {
                return false;
            }

            if (!Active)
            {
                // Rather hidden than a stale arrangement until the next redraw
                if (s_panel != null && s_panel.gameObject.activeSelf)
                {
                    s_panel.gameObject.SetActive(false);
                }

                return false;
            }

            // Tidy runs at most every half second, before the height is raised.
            if (Time.unscaledTime >= s_nextTidy)
            {
                s_nextTidy = Time.unscaledTime + 0.5f;
                Tidy(Player.m_localPlayer, inv);
            }

            // Raised so the game creates elements for the slot rows too; AfterDrawGrid sets it
            // back to the player rows.
            inv.SetHeight(SlotLayout.FullHeight);
            return true;
        }

        public static void AfterDrawGrid(InventoryGrid grid)
        {
            // The height and the grid root's height go back to the normal rows only; the slot
            // elements are placed outside that area by Layout.
            grid.GetInventory().SetHeight(SlotLayout.PlayerRows);
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                SlotLayout.PlayerRows * grid.m_elementSpace);

            List<InventoryElement> els = s_elements(grid);
            // Fewer elements than normal plus slot cells: the grid was not drawn with the slot
            // rows, so there is nothing to arrange.
            if (els == null || els.Count < NormalCells + SlotCount)
            {
                return;
            }

            // Laid out again when the elements were recreated, the settings changed or the row
            // count changed
            if (s_laidOut != els[NormalCells] || s_layoutRevision != Runtime.Settings.Revision
                || s_layoutRows != SlotLayout.PlayerRows || s_panel == null)
            {
                // On failure the keys stay unchanged, so the next draw tries the layout again.
                if (!Layout(grid, els))
                {
                    return;
                }

                s_laidOut = els[NormalCells];
                s_layoutRevision = Runtime.Settings.Revision;
                s_layoutRows = SlotLayout.PlayerRows;
            }

            // Hints are updated on every draw, as cells fill and empty between layouts.
            UpdateHints(grid.GetInventory(), els);
        }

        // Places the slot cells beside the player panel and sizes the panel behind them.
        // False until the grid exists, so the caller tries again.
        private static bool Layout(InventoryGrid grid, List<InventoryElement> els)
        {
            // Fails when the grid root or the player panel does not exist yet.
            RectTransform player_panel = InventoryGui.instance.m_player;
            if (grid.m_gridRoot == null || player_panel == null)
            {
                return false;
            }

            float space = grid.m_elementSpace;
            SlotLayout.PanelCells(Runtime.Settings.Slots, s_x, s_y, out float panelCols, out float panelRows);
            // Cells start PanelGapX to the right of the player panel's width, and each cell is
            // offset by whole element spacings from there.
            Vector2 origin = new Vector2(player_panel.rect.width + PanelGapX, 0f);
            for (int i = 0; i < SlotCount; i++)
            {
                InventoryElement el = els[NormalCells + i];
                if (el == null)
                {
                    continue;
                }

                RectTransform rt = (RectTransform)el.transform;
                // A negative column marks a hidden cell: it is deactivated and moved far off to
                // the left.
                bool shown = s_x[i] >= 0f;
                if (el.gameObject.activeSelf != shown)
                {
                    el.gameObject.SetActive(shown);
                }

                if (!shown)
                {
                    rt.anchoredPosition = new Vector2(-100000f, 0f);
                    continue;
                }

                // Column and row in cells, to the right of the player panel
                rt.anchoredPosition = origin + new Vector2(
                    s_x[i] * space, -s_y[i] * space);

                // The element's slot label shows the cell's name
                Transform binding = rt.Find("binding");
                TMP_Text label = binding != null ? binding.GetComponent<TMP_Text>() : null;
                if (label != null)
                {
                    // An empty label text disables the label; others stretch over the element with
                    // a 4-unit inset, bottom-left aligned, without wrapping or auto sizing.
                    string text = SlotLayout.Label(i);
                    label.enabled = text.Length > 0;
                    label.text = text;
                    label.enableAutoSizing = false;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Overflow;
                    label.color = Color.white;
                    label.alignment = TextAlignmentOptions.BottomLeft;
                    RectTransform lrt = label.rectTransform;
                    lrt.anchorMin = Vector2.zero;
                    lrt.anchorMax = Vector2.one;
                    lrt.pivot = new Vector2(0.5f, 0.5f);
                    lrt.offsetMin = new Vector2(4f, 4f);
                    lrt.offsetMax = new Vector2(-4f, -4f);
                }
            }

            // Runs after all texts are set, since it measures them.
            ApplyLabelSize(els);

            RectTransform panel = Panel(player_panel);
            if (panel == null)
            {
                return true;
            }

            // A panel with no shown columns stays hidden, and no size is computed.
            panel.gameObject.SetActive(panelCols > 0f);
            if (panelCols <= 0f)
            {
                return true;
            }

            // The inventory background's insets around the first normal cell give the panel's
            // margins; the helmet cell anchors its position.
            Rect bkg = InventoryBackground(player_panel);
            // The helmet element serves as the reference cell; SlotLayout.ById("Helmet") has to
            // exist in the layout.
            RectTransform frame = (RectTransform)els[NormalCells + SlotLayout.ById("Helmet").Index].transform;
            Rect bRect = LocalRect(player_panel, (RectTransform)els[0].transform);
            Rect gRect = LocalRect(player_panel, frame);
            // Insets measured between the background and the first normal cell: insetL between
            // their left edges, insetB between their top edges; negatives become 0.
            float insetL = Mathf.Max(0f, bRect.xMin - bkg.xMin);
            float insetB = Mathf.Max(0f, bkg.yMax - bRect.yMax);
            // Subtracting the helmet's own column and row offsets gives the top-left corner of the
            // panel's cell grid.
            float helmetX = gRect.xMin - s_x[SlotLayout.ById("Helmet").Index] * space;
            float helmetY = gRect.yMax + s_y[SlotLayout.ById("Helmet").Index] * space;
            // The remaining columns at element spacing plus one element's width: 3 columns,
            // spacing 70 and an element 64 wide give 204, and insets of 10 on both sides make the
            // width 224.
            float panelW = (panelCols - 1f) * space + bRect.width;
            float panelH = (panelRows - 1f) * space + bRect.height;
            panel.pivot = new Vector2(0f, 1f);
            // At least as high as the inventory background of four rows
            float backpack = bkg.height - (SlotLayout.PlayerRows - DefaultRows) * space;
            panel.sizeDelta = new Vector2(panelW + insetL * 2f,
                Mathf.Max(backpack, panelH + insetB * 2f));
            Log.Debug($"Extra slots: panel {panel.sizeDelta.x:0} x {panel.sizeDelta.y:0}"
                + $" (inventory box {bkg.height:0} high, {SlotLayout.PlayerRows} rows).");

            // Anchored at the player panel's top left corner
            Rect pr = player_panel.rect;
            // The panel's anchors and pivot sit at top left, so anchoredPosition is the offset
            // from the player panel's top-left corner, hence the subtraction of pr.xMin and
            // pr.yMax.
            panel.anchoredPosition = new Vector2(
                helmetX - insetL - pr.xMin,
                helmetY + insetB - pr.yMax);
            return true;
        }

        // One font size for every label: the largest at which each shown label fits the width of
        // its element, a little smaller and rounded down to tenths.
        private static void ApplyLabelSize(List<InventoryElement> els)
        {
            // Start value that any measurement lowers; if it remains, no label could be measured
            // and nothing changes.
            float best = float.MaxValue;
            List<TMP_Text> shown = new List<TMP_Text>();
            for (int i = 0; i < SlotCount; i++)
            {
                InventoryElement el = els[NormalCells + i];
                if (el == null || !el.gameObject.activeSelf)
                {
                    continue;
                }

                Transform t = el.transform.Find("binding");
                TMP_Text label = t != null ? t.GetComponent<TMP_Text>() : null;
                if (label == null || !label.enabled || string.IsNullOrEmpty(label.text))
                {
                    continue;
                }

                shown.Add(label);
                Rect r = ((RectTransform)el.transform).rect;
                float width = r.width - LabelPadding * 2f;
                // Each label is measured at size 100 (PanelGapX) and the size is scaled by width
                // over measured width: width 56 and a measured 160 give 35.
                label.fontSize = PanelGapX;
                Vector2 need = label.GetPreferredValues(label.text);
                if (need.x > 0f)
                {
                    best = Mathf.Min(best, PanelGapX * width / need.x);
                }
            }

            if (shown.Count == 0 || best == float.MaxValue)
            {
                return;
            }

            // Rounded down to tenths, then LabelSmaller taken off: 35.37 becomes 35.3 − 2 = 33.3.
            best = Mathf.Floor(best * 10f) / 10f - LabelSmaller;
            foreach (TMP_Text label in shown)
            {
                label.fontSize = best;
            }
        }

        // Each shown cell carries a faint picture of what belongs there, visible while the cell
        // is empty.
        private static void UpdateHints(Inventory inv, List<InventoryElement> els)
        {
            SlotLayout.Options opts = Runtime.Settings.Slots;
            for (int i = 0; i < SlotCount; i++)
            {
                if (!SlotLayout.IsShown(i, opts))
                {
                    continue;
                }

                InventoryElement el = els[NormalCells + i];
                if (el == null)
                {
                    continue;
                }

                // Null when there is no pictogram for the slot kind or the element has no icon.
                Image hint = HintFor(i, el);
                if (hint == null)
                {
                    continue;
                }

                SlotLayout.Position(i, out int x, out int y);
                bool empty = inv.GetItemAt(x, y) == null;
                // The flag is written only when it differs.
                if (hint.enabled != empty)
                {
                    hint.enabled = empty;
                }
            }
        }

        private static Image HintFor(int index, InventoryElement el)
        {
            Image hint = s_hints[index];
            // A cached image is reused only while it still sits under this element; a redraw that
            // recreates the elements makes the parent differ, and a new image is built.
            if (hint != null && hint.transform.parent == el.transform)
            {
                return hint;
            }

            Sprite sprite = HintSprite(Pictograms.ForSlot(SlotLayout.All[index].Kind));
            if (sprite == null || el.m_icon == null)
            {
                return null;
            }

            GameObject go = new GameObject("NCH_SlotHint", typeof(RectTransform), typeof(Image))
            {
                layer = el.gameObject.layer
            };
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(el.transform, false);
            // Drawn just below the item icon
            rt.SetSiblingIndex(el.m_icon.transform.GetSiblingIndex());
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            Rect r = ((RectTransform)el.transform).rect;
            // 45% of the element's shorter side: a 64 × 64 element gets a 28.8 × 28.8 hint.
            float side = Mathf.Min(r.width, r.height) * HintScale;
            rt.sizeDelta = new Vector2(side, side);
            hint = go.GetComponent<Image>();
            hint.sprite = sprite;
            hint.preserveAspect = true;
            // The hint takes no pointer events, so clicks and drags go through to the cell.
            hint.raycastTarget = false;
            hint.color = HintColor;
            return s_hints[index] = hint;
        }

        // Pictograms as sprites, created once per picture.
        private static Sprite HintSprite(string name)
        {
            if (name == null)
            {
                return null;
            }

            if (s_hintSprites.TryGetValue(name, out Sprite sprite))
            {
                return sprite;
            }

            // One coverage value per pixel; null when the pictogram cannot be produced, and then
            // nothing is cached.
            float[] coverage = Pictograms.Get(name, HintPixels);
            if (coverage == null)
            {
                return null;
            }

            Texture2D tex = new Texture2D(HintPixels, HintPixels, TextureFormat.RGBA32, false)
            {
                name = "NCH_" + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] px = new Color32[coverage.Length];
            for (int i = 0; i < coverage.Length; i++)
            {
                // Pixels are white, with coverage becoming alpha: coverage 0.25 gives alpha 64;
                // HintColor on the Image gives the tint.
                px[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(coverage[i] * 255f));
            }

            tex.SetPixels32(px);
            // No mipmaps, and the texture is made no longer readable, dropping its CPU-side copy.
            tex.Apply(false, true);
            // Centered pivot and PanelGapX pixels per unit.
            sprite = Sprite.Create(tex, new Rect(0f, 0f, HintPixels, HintPixels),
                new Vector2(0.5f, 0.5f), PanelGapX);
            sprite.name = "NCH_" + name;
            return s_hintSprites[name] = sprite;
        }

        // The rectangle of rt in the local space of another transform.
        private static Rect LocalRect(RectTransform space, RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            // GetWorldCorners yields bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 are opposite; min and max keep the rect valid if the transform flips an axis.
            rt.GetWorldCorners(c);
            Vector2 a = space.InverseTransformPoint(c[0]);
            Vector2 b = space.InverseTransformPoint(c[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private static Rect InventoryBackground(RectTransform player)
        {
            // Without a child named Bkg, the player panel's whole rect stands in.
            RectTransform bkg = player.Find("Bkg") as RectTransform;
            if (bkg == null)
            {
                return player.rect;
            }

            return LocalRect(player, bkg);
        }

        private static RectTransform Panel(RectTransform player)
        {
            // Created once and cached; an object with PanelName already under the player panel is
            // taken up instead of making a second one.
            if (s_panel != null)
            {
                return s_panel;
            }

            Transform found = player.Find(PanelName);
            if (found != null)
            {
                return s_panel = (RectTransform)found;
            }

            Transform bkg = player.Find("Bkg");
            // Without a Bkg child, no panel is made and Layout leaves the cells without a
            // background.
            if (bkg == null)
            {
                return null;
            }

            RectTransform rt = (RectTransform)new GameObject(PanelName,
                typeof(RectTransform)) { layer = bkg.gameObject.layer }.transform;
            rt.SetParent(player, false);
            // Placed right after Bkg, so it draws above the inventory background.
            rt.SetSiblingIndex(bkg.GetSiblingIndex() + 1);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);

            // A copy of the inventory's own background, filling the panel
            Transform copy = UnityEngine.Object.Instantiate(bkg, rt);
            // The copy keeps the name Bkg and is stretched to fill the panel.
            copy.name = "Bkg";
            if (copy is RectTransform crt)
            {
                crt.anchorMin = Vector2.zero;
                crt.anchorMax = Vector2.one;
                crt.offsetMin = crt.offsetMax = Vector2.zero;
            }

            Image image = copy.GetComponent<Image>();
            if (image != null)
            {
                // The copied background takes pointer events over the panel's area.
                image.raycastTarget = true;
            }

            return s_panel = rt;
        }

        private static void Tidy(Player player, Inventory inv)
        {
            // Tagged items are put back first, so the checks below already see them in their slot
            // cells.
            RestoreFromGrave(inv);

            bool changed = false;
            List<ItemDrop.ItemData> displaced = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (SlotLayout.IsSlotRow(item.m_gridPos.y))
                {
                    int index = SlotAt(item.m_gridPos);
                    // Out of place means no slot at the position, a slot that does not accept the
                    // item, or GetOtherItemAt finding a second item in the cell; such items go to
                    // the first free normal cell, or are collected when none is free.
                    if (index < 0 || !Fits(index, item) || inv.GetOtherItemAt(item.m_gridPos.x, item.m_gridPos.y, item) != null)
                    {
                        Vector2i spot = EmptyNormalCell(inv);
                        if (spot.x >= 0)
                        {
                            item.m_gridPos = spot;
                            changed = true;
                        }
                        else
                        {
                            displaced.Add(item);
                        }
                    }
                }
                else if (item.m_equipped)
                {
                    int slot = SlotLayout.EquipmentSlotFor((int)item.m_shared.m_itemType);
                    if (slot >= 0)
                    {
                        Vector2i spot = SlotPos(slot);
                        if (inv.GetItemAt(spot.x, spot.y) == null)
                        {
                            item.m_gridPos = spot;
                            changed = true;
                        }
                    }
                }
            }

            // Items out of place with no free normal cell are kept in the safe store, unequipped
            // and taken out of the inventory, until there is room again
            if (displaced.Count > 0 && Store(player, displaced))
            {
                foreach (ItemDrop.ItemData item in displaced)
                {
                    if (item.m_equipped)
                    {
                        player.UnequipItem(item, false);
                    }

                    inv.GetAllItems().Remove(item);
                }

                changed = true;
                Notify($"{displaced.Count} item(s) from your slots are kept safe until there is room in your inventory; they come back by themselves.");
            }

            // Runs on every Tidy, so stored items come back as soon as a normal cell is free.
            int came = DrainStore(player, inv);
            if (came > 0)
            {
                Notify($"{came} item(s) kept safe are back in your inventory.");
            }

            if (changed || came > 0)
            {
                s_changed(inv, false, false);
            }
        }

        // Messages for the player, collected until they are shown
        private static void Notify(string text)
        {
            // New messages are appended after a line break.
            PendingMessage = PendingMessage == null ? text : PendingMessage + "\n" + text;
        }

        public static void AfterLoad(Player player)
        {
            if (player == null)
            {
                return;
            }

            // The row count is read from the local character's data
            if (player == Player.m_localPlayer || Player.m_localPlayer == null)
            {
                // SetPlayerRows clamps the saved count.
                int rows = player.m_customData.TryGetValue(RowsKey, out string saved)
                    && int.TryParse(saved, out int value)
                    ? value : DefaultRows;
                SlotLayout.SetPlayerRows(rows);
            }

            if (!Active)
            {
                return;
            }

            Inventory inv = player.GetInventory();
            // Other widths are left alone, as in the other row-based methods.
            if (inv == null || inv.GetWidth() != GridWidth)
            {
                return;
            }

            Dictionary<string, string> data = player.m_customData;
            // The import runs only while ImportedKey is missing; it is written at the end of this
            // block whatever the import achieved.
            if (!data.ContainsKey(SlotImport.ImportedKey))
            {
                data.TryGetValue(SlotImport.BackupKey, out string backup);
                // Number of extra rows the backup describes; zero or less skips the row remapping.
                int extra = SlotImport.ExtraRows(backup);
                List<ItemDrop.ItemData> odd = new List<ItemDrop.ItemData>();
                if (extra > 0)
                {
                    // Rows left by ExtraSlots are remapped; items whose rows have no place here go
                    // to a normal cell, or into the safe store when there is no room
                    List<ItemDrop.ItemData> lost = new List<ItemDrop.ItemData>();
                    // Items without a row after remapping are collected from their original rows
                    // first, as the next loop changes those rows.
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        if (SlotImport.RemapRow(item.m_gridPos.y, extra) < 0)
                        {
                            lost.Add(item);
                        }
                    }

                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        int row = SlotImport.RemapRow(item.m_gridPos.y, extra);
                        if (row >= 0)
                        {
                            item.m_gridPos = new Vector2i(item.m_gridPos.x, row);
                        }
                    }

                    foreach (ItemDrop.ItemData item in lost)
                    {
                        Vector2i pos = EmptyNormalCell(inv);
                        if (pos.x >= 0)
                        {
                            item.m_gridPos = pos;
                        }
                        else
                        {
                            odd.Add(item);
                        }
                    }

                    if (odd.Count > 0)
                    {
                        // Items without a normal cell go to the store; only on success are they
                        // unequipped and removed from the inventory.
                        if (Store(player, odd))
                        {
                            foreach (ItemDrop.ItemData item in odd)
                            {
                                if (item.m_equipped)
                                {
                                    player.UnequipItem(item, false);
                                }

                                inv.GetAllItems().Remove(item);
                            }
                        }
                        else
                        {
                            foreach (ItemDrop.ItemData item in odd)
                            {
                                // If storing fails, they are put at row FullHeight, just past the
                                // last slot row.
                                item.m_gridPos = new Vector2i(item.m_gridPos.x, SlotLayout.FullHeight);
                            }
                        }
                    }
                }

                int keptHere = 0, keptThere = 0;
                if (data.TryGetValue(SlotImport.DeferredKey, out string deferred) && !string.IsNullOrEmpty(deferred))
                {
                    // Null when the data cannot be read; then the deferred entry is kept.
                    List<ItemDrop.ItemData> recovered = ReadDeferred(deferred);
                    if (recovered != null)
                    {
                        // Items ExtraSlots kept aside go into normal cells, the rest into the
                        // safe store
                        List<ItemDrop.ItemData> noRoom = new List<ItemDrop.ItemData>();
                        List<ItemDrop.ItemData> placed = new List<ItemDrop.ItemData>();
                        foreach (ItemDrop.ItemData item in recovered)
                        {
                            // Recovered items are never worn on arrival.
                            item.m_equipped = false;
                            Vector2i pos = EmptyNormalCell(inv);
                            if (pos.x >= 0)
                            {
                                item.m_gridPos = pos;
                                inv.GetAllItems().Add(item);
                                placed.Add(item);
                            }
                            else
                            {
                                noRoom.Add(item);
                            }
                        }

                        // All or nothing: if the leftovers cannot be stored, the items already
                        // placed are taken out again and the deferred data stays.
                        if (noRoom.Count == 0 || Store(player, noRoom))
                        {
                            keptHere = recovered.Count;
                            keptThere = noRoom.Count;
                            data.Remove(SlotImport.DeferredKey);
                        }
                        else
                        {
                            foreach (ItemDrop.ItemData item in placed)
                            {
                                inv.GetAllItems().Remove(item);
                            }
                        }
                    }
                }

                // The import runs once per character
                data[SlotImport.ImportedKey] = "1";

                // Items in the store from both sources, for the log and the message.
                int held = odd.Count + keptThere;
                Log.Info($"Extra slots: taken over from ExtraSlots (extra rows {extra}, {keptHere} item(s) it"
                    + $" kept aside, {held} kept safe for lack of room).");
                if (held > 0)
                {
                    Notify($"{held} item(s) from ExtraSlots are kept safe until there is room in your inventory;"
                        + " they come back by themselves.");
                }
            }

            if (Runtime.Settings.DebugLogging)
            {
                // Only with debug logging, and before Tidy changes anything.
                SelfCheckStore(inv);
            }

            // Tidy runs last, after any import.
            Tidy(player, inv);
        }

        // Writes the last inventory item through the safe store's format and reads it back,
        // logging whether it survived unchanged.
        private static void SelfCheckStore(Inventory inv)
        {
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            if (all.Count == 0)
            {
                return;
            }

            // The last item in the list is the probe; the round trip compares only name, stack and
            // quality.
            ItemDrop.ItemData probe = all[all.Count - 1];
            try
            {
                List<ItemDrop.ItemData> back = ReadItems(
                    WriteItems(new List<ItemDrop.ItemData> { probe }), false);
                bool clean = back != null && back.Count == 1
                    && back[0].m_shared.m_name == probe.m_shared.m_name
                    && back[0].m_stack == probe.m_stack
                    && back[0].m_quality == probe.m_quality;
                Log.Info($"Extra slots: safe store self-check with {probe.m_shared.m_name} x{probe.m_stack}: "
                    + (clean ? "ok." : "MISMATCH."));
            }
            catch (Exception e)
            {
                Log.Warn("Extra slots: safe store self-check failed: " + e.Message);
            }
        }

        // Items that cannot be placed are kept in the player's custom data and come back once
        // there is room. Format 1: a version, a count, then per item a base64 package holding a
        // compressed one-item inventory.
        private const string StashKey = "NCH_SlotsStash";

        /// <summary>
        /// Only format version 1 is read; other versions return null. Malformed data throws, and
        /// the callers catch it.
        /// </summary>
        private static List<ItemDrop.ItemData> ReadItems(string base64, bool extraSlotsFormat)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            ZPackage file = new ZPackage(base64);
            if (file.ReadInt() != 1)
            {
                return null;
            }

            int outer = file.ReadInt();
            for (int i = 0; i < outer; i++)
            {
                if (extraSlotsFormat)
                {
                    // ExtraSlots' per-entry header, skipped
                    file.ReadString();
                    file.ReadString();
                    file.ReadBool();
                    file.ReadInt();
                }

                string blob = file.ReadString();
                // Each entry is loaded into a throwaway 1 × 1 inventory, and its items are taken
                // over.
                Inventory holder = new Inventory("NCH_SlotsStore", null, 1, 1);
                holder.Load(new ZPackage(blob).ReadCompressedPackage());
                items.AddRange(holder.GetAllItems());
            }

            return items;
        }

        private static List<ItemDrop.ItemData> ReadDeferred(string payload)
        {
            try
            {
                return ReadItems(payload, true);
            }
            catch (Exception e)
            {
                Log.Warn("Extra slots: ExtraSlots' kept-aside items could not be read and were left"
                    + " untouched (" + e.Message + ").");
                return null;
            }
        }

        private static string WriteItems(List<ItemDrop.ItemData> items)
        {
            // Written as the format version 1, the count, then one base64 string per item.
            ZPackage file = new ZPackage();
            file.Write(1);
            file.Write(items.Count);
            foreach (ItemDrop.ItemData item in items)
            {
                // Stored copies sit at the first cell and are not equipped
                ItemDrop.ItemData saved = item.Clone();
                saved.m_gridPos = new Vector2i(0, 0);
                saved.m_equipped = false;
                Inventory holder = new Inventory("NCH_SlotsStore", null, 1, 1);
                holder.GetAllItems().Add(saved);
                ZPackage package = new ZPackage();
                holder.Save(package);
                ZPackage outer = new ZPackage();
                outer.WriteCompressed(package);
                file.Write(outer.GetBase64());
            }

            return file.GetBase64();
        }

        private static List<ItemDrop.ItemData> ReadStore(Player player)
        {
            // No entry or an empty one is an empty store; unreadable data returns null, which
            // callers treat as leaving the store untouched.
            if (!player.m_customData.TryGetValue(StashKey, out string payload) || string.IsNullOrEmpty(payload))
            {
                return new List<ItemDrop.ItemData>();
            }

            try
            {
                return ReadItems(payload, false) ?? new List<ItemDrop.ItemData>();
            }
            catch (Exception e)
            {
                Log.Warn("Extra slots: the safe store could not be read (" + e.Message + "); it is left as"
                    + " it is.");
                return null;
            }
        }

        // The new items are appended to what is already kept; the result is read back and
        // compared before it replaces the stored data.
        private static bool Store(Player player, List<ItemDrop.ItemData> items)
        {
            try
            {
                // Null from ReadStore aborts, so existing data that cannot be read is never
                // overwritten.
                List<ItemDrop.ItemData> all = ReadStore(player);
                if (all == null)
                {
                    return false;
                }

                all.AddRange(items);
                string payload = WriteItems(all);
                List<ItemDrop.ItemData> back = ReadItems(payload, false);
                if (back == null || back.Count != all.Count)
                {
                    return false;
                }

                // Each entry must match in name, stack and quality, in order, or nothing is
                // written.
                for (int i = 0; i < all.Count; i++)
                {
                    if (back[i].m_shared.m_name != all[i].m_shared.m_name
                        || back[i].m_stack != all[i].m_stack
                        || back[i].m_quality != all[i].m_quality)
                    {
                        return false;
                    }
                }

                // The stored data is replaced only after the check passed.
                player.m_customData[StashKey] = payload;
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Extra slots: could not keep items safe (" + e.Message + "); they stay where they are.");
                return false;
            }
        }

        private static int DrainStore(Player player, Inventory inv)
        {
            if (!player.m_customData.ContainsKey(StashKey))
            {
                return 0;
            }

            // With no free normal cell the store is not even read.
            if (EmptyNormalCell(inv).x < 0)
            {
                return 0;
            }

            List<ItemDrop.ItemData> items = ReadStore(player);
            if (items == null)
            {
                return 0;
            }

            int placed = 0;
            // Items come back in stored order, each into the next free normal cell.
            while (placed < items.Count)
            {
                Vector2i pos = EmptyNormalCell(inv);
                if (pos.x < 0)
                {
                    break; // no free cell left
                }

                ItemDrop.ItemData item = items[placed++];
                item.m_gridPos = pos;
                inv.GetAllItems().Add(item);
            }

            // Example: 5 stored items and 2 free cells place 2; the remaining 3 are written back,
            // and the entry is removed only when all were placed.
            if (placed == items.Count)
            {
                player.m_customData.Remove(StashKey);
            }
            else
            {
                player.m_customData[StashKey] = WriteItems(items.GetRange(placed, items.Count - placed));
            }

            return placed;
        }
    }
}
