namespace IxraRio.Core
{
    /// <summary>
    /// The override plane's scope counters and accessors. Unity-free.
    /// </summary>
    public static class Scope
    {
        // Augment: the augmenting window. Suppress: while it is open, readers see vanilla.
        // Consume: the consuming window.
        public static int Augment, Suppress, Consume;

        // Augmenting only while nothing suppresses it.
        public static bool Augmenting => Augment > 0 && Suppress == 0;
        public static bool Consuming  => Consume > 0;

        public static void Reset() { Augment = 0; Suppress = 0; Consume = 0; }

        // Leaves a scope: decrements the counter, never below zero.
        public static void Exit(ref int counter)
        {
            // An unbalanced Exit leaves the counter at zero rather than going negative.
            if (counter > 0) counter--;
        }
    }
}
