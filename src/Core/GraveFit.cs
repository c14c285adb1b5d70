using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// Whether a grave's loot fits into its owner's inventory: the free cells there, and the
    /// weight the loot would add on top of what the owner carries.
    /// </summary>
    /// <remarks>
    /// Pure, so it is tested without the game.
    /// </remarks>
    public static class GraveFit
    {
        /// <summary>One item of the loot, as the container would place it.</summary>
        /// <param name="slot">Where it lands; negative when it does not fit.</param>
        /// <param name="stacks">It joins a stack already placed there.</param>
        public readonly struct Item
        {
            public readonly int Slot;
            public readonly bool Stacks;

            public Item(int slot, bool stacks)
            {
                Slot = slot;
                Stacks = stacks;
            }
        }

        public static bool Fits(int freeCells, IEnumerable<Item> items,
            float carried, float graveWeight, float maxCarry)
        {
            var cells = new HashSet<int>();
            int needed = 0;

            foreach (var item in items)
            {
                // The first item to land in a cell claims it. A second item in the same cell, or
                // one with no slot, needs a new cell unless it stacks.
                if (item.Slot >= 0 && cells.Add(item.Slot))
                    continue;

                // A stack that joined an occupied cell needs no new cell.
                if (item.Stacks)
                    continue;

                needed++;
            }

            // Both checks must hold. The weight check uses the owner's current load plus the loot.
            return needed <= freeCells && carried + graveWeight <= maxCarry;
        }
    }
}
