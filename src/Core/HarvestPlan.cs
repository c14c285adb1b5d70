using System;

namespace IxraRio.Core
{
    /// <summary>
    /// How many mature crops a stamina budget can still harvest. Pure: the game's
    /// stamina and maturity reads arrive here as numbers.
    /// </summary>
    public static class HarvestPlan
    {
        /// <summary>
        /// Crops to pick.
        /// </summary>
        /// <remarks>
        /// A <paramref name="costPerCrop"/> of zero or less is free, so only the
        /// caps apply; it is checked before dividing. A negative budget affords
        /// nothing.
        /// </remarks>
        public static int Count(float stamina, float costPerCrop,
            int available, int maxCrops)
        {
            int cap = Math.Min(available, Math.Max(0, maxCrops));
            if (costPerCrop <= 0f)
                return cap;
            return Math.Min(cap,
                (int)Math.Floor(Math.Max(0f, stamina) / costPerCrop + 0.0001f));
        }
    }
}
