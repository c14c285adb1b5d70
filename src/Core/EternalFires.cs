using System;

namespace IxraRio.Core
{
    /// <summary>
    /// Which burning prefabs a declared owner keeps from ever going out.
    /// </summary>
    /// <remarks>
    /// A fireplace and a torch are both Fireplace instances; the prefab name is
    /// what tells a torch from a campfire. The watch is opt-in and each kind
    /// has its own switch.
    /// </remarks>
    public static class EternalFires
    {
        public enum Kind { None, Torch, Fire }

        /// <summary>
        /// Torches, braziers, sconces and lanterns count as torches; everything
        /// else that burns is a fire.
        /// </summary>
        public static Kind Classify(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return Kind.None;

            // The match is a case-insensitive substring, so "TorchHolder" and "iron_sconce" both
            // count as torches.
            var n = prefabName.ToLowerInvariant();
            return n.Contains("torch") || n.Contains("brazier") ||
                n.Contains("sconce") || n.Contains("lantern")
                ? Kind.Torch : Kind.Fire;
        }

        public static bool Applies(Kind kind, bool torches, bool fires)
        {
            // None is never kept burning, whatever the switches say.
            return kind switch
            {
                Kind.Torch => torches,
                Kind.Fire => fires,
                _ => false,
            };
        }

        /// <summary>
        /// Whether a lit fire is still below its limit.
        /// </summary>
        public static bool NeedsTopUp(float fuel, float maxFuel)
        {
            // An unlit fire, at zero, is not refuelled. The tolerance keeps a full fire from
            // flickering between states through float error.
            return fuel > 0f && fuel < maxFuel - 0.001f;
        }

        /// <summary>
        /// The fire is still lit and has burned at least one unit below its
        /// limit.
        /// </summary>
        public static bool OwnerBurned(float fuel, float maxFuel) =>
            fuel > 0f && fuel <= maxFuel - 1f;
    }
}
