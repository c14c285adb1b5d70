using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// What a refused activation was still owed, once the containers have been
    /// searched. Pure, so the accounting is tested without the game.
    /// </summary>
    public sealed class ConsumptionLedger
    {
        public struct Entry
        {
            /// <summary>The display name the game asked for.</summary>
            public string Item;

            /// <summary>How many it still needed.</summary>
            public int Shortfall;

            /// <summary>How many the containers could still have provided.</summary>
            public int Provided;
        }

        public readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// Call this before each refused activation so that entries from the one before are not
        /// reported again.
        /// </summary>
        public void Begin() => Entries.Clear();

        public void Record(string item, int shortfall, int provided)
            => Entries.Add(new Entry { Item = item, Shortfall = shortfall, Provided = provided });

        /// <summary>Entries the containers could not fully cover.</summary>
        public IEnumerable<Entry> Unsatisfied()
        {
            foreach (var entry in Entries)
            {
                // Example: Shortfall 3 with Provided 2 is reported, while Provided 3 is not.
                if (entry.Provided < entry.Shortfall)
                    yield return entry;
            }
        }
    }
}
