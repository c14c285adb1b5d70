using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// The recycling accountant's arithmetic, kept out of Unity:
    /// what recycling gives back, and how the shares split.
    /// </summary>
    public static class RecycleMath
    {
        public readonly struct Requirement
        {
            public readonly string Item;
            public readonly int Amount;
            public readonly int AmountPerLevel;
            public readonly bool Recover;
            public readonly bool IsUpgrader;

            public Requirement(string item, int amount, int amountPerLevel, bool recover, bool isUpgrader)
            {
                Item = item; Amount = amount; AmountPerLevel = amountPerLevel;
                Recover = recover; IsUpgrader = isUpgrader;
            }
        }

        /// <summary>
        /// One craft at a given quality: (level > 1 ? amountPerLevel : amount).
        /// </summary>
        public static int AmountForLevel(Requirement r, int level)
            => level > 1 ? r.AmountPerLevel : r.Amount;

        /// <summary>How many times the refund recipe fits in a stack.
        /// Zero (a half-loaded recipe) yields nothing rather than dividing by zero.</summary>
        public static int Crafts(int stack, int perCraft)
            => perCraft <= 0 ? 0 : stack / perCraft;

        /// <summary>
        /// What recycling a stack returns: every recoverable ingredient, scaled by the share and
        /// rounded away from zero.
        /// <para>Quality walks n = 1..quality; upgrader entries count only for <c>n &gt; 4</c>.</para>
        /// </summary>
        public static List<KeyValuePair<string, int>> Returns(
            IReadOnlyList<Requirement> recipe, int quality, int crafts, float percent)
        {
            var totals = new List<KeyValuePair<string, int>>();
            if (recipe == null || crafts <= 0 || percent <= 0f) return totals;

            // The share is capped at 1, so percentages above 100 refund no more than the recipe.
            float share = Math.Min(1f, percent / 100f);

            foreach (var r in recipe)
            {
                if (string.IsNullOrEmpty(r.Item) || !r.Recover) continue;

                int perCraft = 0;
                var levelsToWalk = Math.Max(1, quality);
                // For example, amount 2, per-level 1 and quality 3 give 2 + 1 + 1 = 4 per craft.
                // With 2 crafts at 50%, that returns 4.
                for (int n = 1; n <= levelsToWalk; n++)
                {
                    // An upgrader at quality 4 or below contributes 0, and the check below then
                    // skips it.
                    if (r.IsUpgrader && n <= 4)
                        continue;
                    perCraft += AmountForLevel(r, n);
                }

                // Rounding is away from zero, so 2.5 becomes 3.
                int given = (int)Math.Round(perCraft * crafts * share,
                    MidpointRounding.AwayFromZero);
                if (given <= 0) continue;

                // The same item appearing in several requirements is merged into one total.
                int at = totals.FindIndex(kv => kv.Key == r.Item);
                if (at >= 0) totals[at] = new KeyValuePair<string, int>(r.Item, totals[at].Value + given);
                else totals.Add(new KeyValuePair<string, int>(r.Item, given));
            }
            return totals;
        }
    }
}
