namespace IxraRio.Core;

/// <summary>
/// Decides which slot cell an item belongs on, and whether a drop or a sort is allowed.
/// Item-type codes are the game's ItemDrop.ItemData.ItemType values. Pure data, no Unity.
/// </summary>
public static class SlotRules
{
    /// <summary>
    /// These must equal the game's ItemType values; the numbers are duplicated in EquipmentSlotFor.
    /// </summary>
    public const int Consumable = 2;
    public const int Helmet = 6;
    public const int Chest = 7;
    public const int Ammo = 9;
    public const int Legs = 11;
    public const int Trophy = 13;
    public const int Misc = 16;
    public const int Shoulder = 17;
    public const int Utility = 18;
    public const int Fish = 21;
    public const int Trinket = 24;

    // Whether an item fits an extra utility cell: utility and trinket items.
    public static bool AcceptsExtraUtility(ItemFacts item) => item.ItemType is Utility or Trinket;

    public readonly struct ItemFacts
    {
        public readonly int ItemType;
        public readonly bool QuestItem;
        public readonly bool Food;
        public readonly bool Potion;

        public ItemFacts(int itemType, bool questItem, bool food, bool potion)
        {
            ItemType = itemType;
            QuestItem = questItem;
            Food = food;
            Potion = potion;
        }
    }

    /// <summary>Whether a slot cell accepts an item. Food includes edible potions.</summary>
    public static bool Accepts(SlotLayout.Kind kind, ItemFacts item) => kind switch
    {
        SlotLayout.Kind.Quick => item.ItemType == Consumable && item.Potion && !item.Food,
        SlotLayout.Kind.Misc => item.QuestItem || item.ItemType == Misc,
        SlotLayout.Kind.Ammo => item.ItemType == Ammo,
        SlotLayout.Kind.Food => item.ItemType == Consumable && item.Food,
        SlotLayout.Kind.Utility => item.ItemType == Utility,
        SlotLayout.Kind.Helmet => item.ItemType == Helmet,
        SlotLayout.Kind.Chest => item.ItemType == Chest,
        SlotLayout.Kind.Legs => item.ItemType == Legs,
        SlotLayout.Kind.Shoulder => item.ItemType == Shoulder,
        SlotLayout.Kind.Trinket => item.ItemType == Trinket,
        _ => false,
    };
}
