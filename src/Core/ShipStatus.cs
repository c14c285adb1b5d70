using System;
using System.Globalization;

namespace IxraRio.Core
{
    /// <summary>
    /// The ship status panel's readout, as pure functions (no Unity): course bearing, the
    /// sail setting's wording, the wind verdict and the text shown. The bearing is measured
    /// clockwise from north (+Z), so it is Atan2(x, z).
    /// </summary>
    public static class ShipStatus
    {
        private static readonly string[] s_points =
            { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>Clockwise-from-north bearing, 0-360. Values that would print as
        /// "360" snap to 0.</summary>
        public static float Heading(float dirX, float dirZ)
        {
            // Atan2(x, z) gives a clockwise bearing from +Z, e.g. (1, 0) gives 90.
            double bearing = Math.Atan2(dirX, dirZ) * 180d / Math.PI;
            if (bearing < 0d) bearing += 360d;
            // Anything from 359.5 up would round to "360" in the "000" format, so it is shown as
            // 0.
            return (float)(bearing >= 359.5d ? 0d : bearing); // wrapped edge: never print 360
        }

        /// <summary>Nearest of the eight points, "N" must cover +-22.5 degrees.</summary>
        public static string Compass(float heading)
        {
            // The double modulo also maps negative headings into 0..360. Adding 22.5 centres each
            // point, so 350 gives floor(372.5 / 45) = 8, which % 8 turns into 0, "N".
            int p = (int)Math.Floor((((heading % 360f) + 360f) % 360f + 22.5f) / 45f) % 8;
            return s_points[p];
        }

        /// <summary>The wording for the sail setting 0..4; any other number yields an empty string.</summary>
        public static string Sail(int setting)
        {
            switch (setting)
            {
                case 0: return "Stopped";
                case 1: return "Oars back";
                case 2: return "Oars";
                case 3: return "Half sail";
                case 4: return "Full sail";
                default: return "";
            }
        }

        /// <summary>The wind verdict for a 0..1 alignment factor.</summary>
        public static string Wind(float factor)
        {
            if (factor >= 0.85f) return "fair wind";
            if (factor >= 0.5f) return "side wind";
            return "headwind";
        }

        /// <summary>The panel text: sail setting, speed, heading and compass point, optionally
        /// the wind factor and the world position.</summary>
        /// <param name="x">World X.</param>
        /// <param name="z">World Z.</param>
        public static string Text(float speed, int sail, float heading, float windFactor,
            bool showWind, float x, float z, bool showPosition)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the player's locale.
            var inv = CultureInfo.InvariantCulture;
            string text = "<b>" + Sail(sail) + "</b>\n"
                + Math.Abs(speed).ToString("0.0", inv) + " m/s  ·  "
                + Math.Round(heading).ToString("000", inv) + "° "
                + Compass(heading);
            if (showWind)
                text += "\nWind " + Math.Round(Math.Max(0f, Math.Min(1f, windFactor)) * 100f)
                                            .ToString(inv) + "% (" + Wind(windFactor) + ")";
            if (showPosition)
                text += "\nX " + Math.Round(x).ToString(inv)
                      + "  Z " + Math.Round(z).ToString(inv);
            return text;
        }
    }
}
