using System;

namespace IxraRio.Core
{
    /// <summary>
    /// The timer strings every hover prints. Pure: the callers pass game ticks
    /// or seconds as plain numbers and keep the reads guarded.
    /// </summary>
    /// <remarks>
    /// A value that cannot be read is NaN, and a finished one is zero or less;
    /// <see cref="Span"/> prints both as <see cref="Soon"/>.
    /// </remarks>
    public static class GrowthTimers
    {
        /// <summary>Below half a second nothing finer than this is worth printing.</summary>
        public const string Soon = "0m 00s";

        /// <summary>
        /// A span as the hovers print it: minutes under an hour, hours and
        /// minutes past it.
        /// </summary>
        public static string Span(double seconds)
        {
            if (double.IsNaN(seconds) || seconds <= 0.5)
                return Soon;

            // Rounding up means 59.2 s reads as 1m 00s and never as finished too early.
            long total = (long)Math.Ceiling(seconds);
            if (total >= 3600)
                return $"{total / 3600}h {(total % 3600) / 60:00}m";

            return $"{total / 60}m {total % 60:00}s";
        }

        /// <summary>
        /// What a crop has left, from the seconds since it was planted and its
        /// grow time. A finished crop gives zero or less, which reads as soon.
        /// </summary>
        public static double PlantLeft(double secondsSincePlanted,
            double growSeconds)
        {
            return growSeconds - secondsSincePlanted;
        }

        /// <summary>
        /// The remaining taming runs a fraction of its own length: the
        /// percentage tamed is its complement, clamped to 0..100.
        /// </summary>
        public static int TamePercent(float secondsLeft, float tamingSeconds)
        {
            if (tamingSeconds <= 0f)
                return 100;
            double left = secondsLeft / tamingSeconds;
            if (left < 0d) left = 0d;
            if (left > 1d) left = 1d;
            // Example: 30 s left of 120 gives 75. A length of zero or less reads as fully tamed.
            return (int)((1d - left) * 100d);
        }

        /// <summary>
        /// What a fermenter has left, from the seconds it has been fermenting.
        /// NaN when that is negative, which means there is nothing to read.
        /// </summary>
        public static double FermentLeft(double secondsFermenting,
            float durationSeconds)
        {
            if (secondsFermenting < 0d)
                return double.NaN;
            return durationSeconds - secondsFermenting;
        }

        /// <summary>
        /// What a picked harvest has left, or NaN when it has none. A picked
        /// time of one tick or less means it was never picked.
        /// </summary>
        public static double RegrowLeft(long pickedTicks, long nowTicks,
            float respawnMinutes)
        {
            if (respawnMinutes <= 0f || pickedTicks <= 1L)
                return double.NaN;
            // Example: with a respawn of 5 minutes, picked 100 s ago, this gives 200 s left. Ticks
            // are 100 ns TimeSpan ticks.
            return respawnMinutes * 60d -
                TimeSpan.FromTicks(nowTicks - pickedTicks).TotalSeconds;
        }
    }
}
