namespace IxraRio.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Defines the slot panel below the player's inventory: forty cells in five rows of Width,
/// placed after PlayerRows rows of ordinary inventory:
///   Quick x6 | Misc x2 | Ammo x3 | Food x3 | Extra Utility x2
///   Helmet | Chest | Legs | Shoulder | Utility | Extra Utility x2 | Trinket
///   Custom (unused) up to forty cells
/// Every cell accepts only its own kind of item (see SlotRules).
/// </summary>
public static class SlotLayout
{
    /// <summary>Inventory columns.</summary>
    public const int Width = 8;
    /// <summary>Rows of plain inventory above the slot rows until the player's setting is read.</summary>
    public const int DefaultRows = 4;
    /// <summary>Upper bound for PlayerRows.</summary>
    public const int MaxRows = 9;
    /// <summary>
    /// Forty cells over eight columns is exactly SlotRows (5) rows; changing one of SlotCount,
    /// Width or SlotRows without the others breaks IndexAt and Position.
    /// </summary>
    public const int SlotCount = 40;
    /// <summary>Rows of slot cells below the player's inventory.</summary>
    public const int SlotRows = 5;
    /// <summary>Empty space between the equipment / quickslot group and the food and ammo
    /// columns of the panel.</summary>
    public const float GroupGap = 0.25f;

    /// <summary>Inventory height: PlayerRows of inventory, then the slot rows beneath them.</summary>
    public static int FullHeight => PlayerRows + SlotRows;

    /// <summary>Rows of the player's own inventory. Slot cells exist only in the rows at and
    /// below PlayerRows.</summary>
    public static int PlayerRows { get; private set; } = DefaultRows;

    /// <summary>Called from the inventory-height patch.</summary>
    public static void SetPlayerRows(int rows) => PlayerRows = ClampRows(rows);

    /// <summary>
    /// Always between 1 and MaxRows, so 0 or negative becomes 1 and 12 becomes 9.
    /// </summary>
    public static int ClampRows(int rows) => Math.Max(1, Math.Min(MaxRows, rows));

    /// <summary>The row an item previously at row y occupies in a newly-built inventory of
    /// newRows player rows: player rows stay where they are, slot rows move with the change.</summary>
    public static int ShiftedRow(int y, int oldRows, int newRows) =>
        y >= oldRows ? y + (newRows - oldRows) : y;

    /// <summary>
    /// IsShown and Accepts switch on these values; a new kind falls to their default branches
    /// unless it is added there.
    /// </summary>
    public enum Kind
    {
        // Every cell accepts only its own thing, so an occupied cell makes its function
        // plain.
        Quick,
        Misc,
        Ammo,
        Food,
        /// <summary>The utility cell and the extra utility cells.</summary>
        Utility,
        Helmet,
        Chest,
        Legs,
        Shoulder,
        Trinket,
        Unused,
    }

    public readonly struct Slot
    {
        public readonly int Index;
        public readonly string Id;
        public readonly Kind Kind;

        public Slot(int index, string id, Kind kind)
        {
            Index = index;
            Id = id;
            Kind = kind;
        }
    }

    /// <summary>
    /// Built once at type load; the Index of every slot equals its array position, which the fixed
    /// numbers elsewhere (6, 8, 11, 14-23) depend on.
    /// </summary>
    private static readonly Slot[] s_slots = Build();
    public static IReadOnlyList<Slot> All => s_slots;

    /// <summary>Everything about the slot panel that the user can configure: how many
    /// quickslots show (0-3), how many extra utility cells show (0-3), and whether the
    /// optional rows - ammo, food, misc - appear.</summary>
    public readonly struct Options
    {
        public readonly int QuickSlots;
        public readonly int ExtraUtilitySlots;
        public readonly bool Ammo;
        public readonly bool Food;
        public readonly bool Misc;

        public Options(int quick, int extraUtility, bool ammo, bool food, bool misc)
        {
            QuickSlots = Math.Max(0, Math.Min(3, quick));
            ExtraUtilitySlots = Math.Max(0, Math.Min(3, extraUtility));
            Ammo = ammo;
            Food = food;
            Misc = misc;
        }
    }

    /// <summary>Whether cell index is enabled by the current options. Unused cells are never
    /// enabled (and never shown).</summary>
    public static bool IsShown(int index, Options o)
    {
        if (index < 0 || index >= SlotCount) return false;
        switch (s_slots[index].Kind)
        {
            // Quick cells are indices 0-5, so the index doubles as the quickslot number: with
            // QuickSlots 2 only cells 0 and 1 show, and cells 3-5 never do since QuickSlots is at
            // most 3.
            case Kind.Quick: return index < o.QuickSlots;
            case Kind.Misc: return o.Misc;
            case Kind.Ammo: return o.Ammo;
            case Kind.Food: return o.Food;
            case Kind.Unused: return false;
            case Kind.Utility:
                // The plain Utility cell (20) gives 0 and is always shown; ExtraUtility4 (22)
                // gives 4 and can never show, as ExtraUtilitySlots is at most 3.
                int extra = ExtraUtilityNumber(index);
                return extra == 0 || extra <= o.ExtraUtilitySlots;
            default: return true; // equipment rows never disappear
        }
    }

    /// <summary>1-4 on the extra utility cells (14, 15, 21, 22), in that order; 0 on every
    /// other cell.</summary>
    public static int ExtraUtilityNumber(int index) => index switch
    {
        14 => 1,
        15 => 2,
        21 => 3,
        22 => 4,
        _ => 0,
    };

    /// <summary>The built equipment cell that holds items of an item-type code, or -1.</summary>
    public static int EquipmentSlotFor(int itemType) => itemType switch
    {
        6 => 16,
        7 => 17,
        11 => 18,
        17 => 19,
        18 => 20,
        24 => 23,
        _ => -1,
    };

    /// <summary>The cells whose item is worn: Helmet, Chest, Legs, Shoulder, Utility and Trinket.</summary>
    public static bool IsWornSlot(int index) => index is >= 16 and <= 20 or 23;

    /// <summary>The wear label for an equipment cell; "" for every other cell.</summary>
    public static string Label(int index) => index switch
    {
        16 => "Head",
        17 => "Chest",
        18 => "Legs",
        19 => "Back",
        20 => "Utility",
        23 => "Trinket",
        _ => s_slots[index].Kind == Kind.Utility ? "Utility" : "",
    };

    /// <summary>
    /// The order of the add calls fixes every index: Quick 0-5, Misc 6-7, Ammo 8-10, Food 11-13,
    /// extra utility 14-15, Helmet 16 to Utility 20, extra utility 21-22, Trinket 23, Custom 24-39.
    /// </summary>
    private static Slot[] Build()
    {
        var list = new System.Collections.Generic.List<Slot>(SlotCount);
        // Index is taken from the list count before adding, so each slot's Index is its final
        // array position.
        void add(string id, Kind kind) => list.Add(new Slot(list.Count, id, kind));

        for (int i = 1; i <= 6; i++) add($"Quick{i}", Kind.Quick);
        add("Misc1", Kind.Misc);
        add("Misc2", Kind.Misc);
        for (int i = 1; i <= 3; i++) add($"Ammo{i}", Kind.Ammo);
        for (int i = 1; i <= 3; i++) add($"Food{i}", Kind.Food);
        add("ExtraUtility1", Kind.Utility);
        add("ExtraUtility2", Kind.Utility);
        add("Helmet", Kind.Helmet);
        add("Chest", Kind.Chest);
        add("Legs", Kind.Legs);
        add("Shoulder", Kind.Shoulder);
        add("Utility", Kind.Utility);
        add("ExtraUtility3", Kind.Utility);
        add("ExtraUtility4", Kind.Utility);
        add("Trinket", Kind.Trinket);
        while (list.Count < SlotCount) add($"Custom{list.Count - 23}", Kind.Unused);
        return list.ToArray();
    }

    public static Slot ById(string id)
    {
        foreach (var s in s_slots)
            if (string.Equals(s.Id, id, StringComparison.Ordinal)) return s;
        // Throws rather than returning a default slot, since a default would read as cell 0
        // (Quick1).
        throw new ArgumentException($"No slot {id}");
    }

    /// <summary>Grid coordinates of a slot, for editing any Inventory's Grid arrays. Slot
    /// cells live only in the rows at and below PlayerRows, so every index maps straight
    /// through.</summary>
    public static void Position(int index, out int x, out int y)
    {
        x = index % Width;
        // Cell 9 with PlayerRows 4 gives x = 1, y = 5.
        y = PlayerRows + index / Width;
    }

    /// <summary>The slot cell at an inventory grid position, or -1.</summary>
    public static int IndexAt(int x, int y)
    {
        // Rows above PlayerRows are the player's own inventory and map to no cell.
        if (x < 0 || x >= Width || y < PlayerRows || y >= FullHeight) return -1;
        return (y - PlayerRows) * Width + x;
    }

    /// <summary>Whether a row belongs to the slot panel (rather than the player's own rows).</summary>
    public static bool IsSlotRow(int y) => y >= PlayerRows;

    /// <summary>Panel positions, in cell units, of every shown cell for an options
    /// combination; hidden cells get -1. Equipment and extra utility cells stand in columns
    /// of three, the quickslots in a row beneath them, food and ammo in columns to the right
    /// after GroupGap, and misc beside the quickslots.</summary>
    public static void PanelCells(Options o, float[] x, float[] y, out float width, out float height)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            x[i] = -1f;
            y[i] = -1f;
        }
        // Equipment first and the extra utility cells after, so with three or fewer shown cells
        // only equipment forms the first column.
        var rigShown = new List<int>();
        foreach (int index in new[] { 16, 17, 18, 19, 20, 23, 14, 15, 21, 22 })
            if (IsShown(index, o)) rigShown.Add(index);
        int quickShown = 0;
        for (int i = 0; i < 6; i++) if (IsShown(i, o)) quickShown++;
        bool food = IsShown(11, o);
        bool ammo = IsShown(8, o);
        // Cells 11, 8 and 6 stand for their whole group, since IsShown gives the same answer for
        // every cell of a kind.
        bool misc = IsShown(6, o);
        // Extra columns beyond the first, three cells per column: six equipment cells and two
        // extra utility cells give (8 - 1) / 3 = 2.
        int extraColumns = (rigShown.Count - 1) / 3;
        // Food and ammo columns are three tall, so the rig takes all three rows whenever either
        // shows.
        int rigRows = rigShown.Count > 3 || food || ammo ? 3 : rigShown.Count;
        // Centres the rig over the quickslot row: three quickslots under one column give an offset
        // of 1.0.
        float rigOffset = Math.Max(quickShown - 1 - extraColumns, 0) * 0.5f;
        for (int i = 0; i < rigShown.Count; i++)
        {
            x[rigShown[i]] = i / 3 + rigOffset;
            y[rigShown[i]] = i % 3;
        }
        float quickRow = rigRows;
        for (int i = 0; i < quickShown; i++)
        {
            x[i] = i;
            y[i] = quickRow;
        }
        // Side columns start after whichever is wider, rig or quickslot row, plus the gap: a width
        // of 3 gives 3.25.
        float sideColumn = Math.Max(extraColumns + 1, quickShown) + GroupGap;
        for (int i = 0; i < 3; i++)
        {
            if (food)
            {
                x[11 + i] = sideColumn;
                y[11 + i] = i;
            }
            if (ammo)
            {
                // Ammo moves one column right when food shows, so food stays nearest the rig.
                x[8 + i] = sideColumn + (food ? 1f : 0f);
                y[8 + i] = i;
            }
        }
        if (misc)
        {
            for (int i = 0; i < 2; i++)
            {
                x[6 + i] = sideColumn + i;
                y[6 + i] = quickRow;
            }
        }
        // Misc is left out here; it lies beside the quickslots from sideColumn on, so with misc
        // shown and no food or ammo it can reach past this width.
        width = Math.Max(quickShown, extraColumns + 1) + (food || ammo ? GroupGap : 0f) + (food ? 1f : 0f) + (ammo ? 1f : 0f);
        height = (quickShown > 0 || misc ? 1f : 0f) + rigRows;
    }
}
