/*
 * Turns the game's day fraction into a minute from 0 to 1439, formats it either as clock text or
 * as a named period, and reads the HUD position from a settings string. MinuteOfDay feeds Text.
 * Position falls back to half the screen width and 3% of the screen height.
 */
using System;
using System.Globalization;

namespace IxraRio.Core
{
    /// <summary>
    /// Minute-of-day arithmetic, the clock text and its HUD position.
    /// </summary>
    public static class WorldClock
    {
        public const string Fuzzy = "fuzzy";

        /// <summary>
        /// There are 24 names, so Text picks one per hour: minute 390 (06:30) gives 390 * 24 / 1440
        /// = 6, which is "Morning".
        /// </summary>
        public static readonly string[] DefaultFuzzyNames =
        {
            "Midnight", "Night", "Night", "Before dawn", "Dawn", "Dawn",
            "Morning", "Morning", "Morning", "Late morning", "Late morning", "Midday",
            "Midday", "Afternoon", "Afternoon", "Afternoon", "Late afternoon", "Evening",
            "Evening", "Dusk", "Night", "Night", "Late night", "Midnight",
        };

        public static int MinuteOfDay(float dayFraction)
        {
            // Only the fractional part is kept, so a fraction of -0.25 becomes 0.75, which is
            // minute 1080.
            var f = dayFraction - (float)Math.Floor(dayFraction);
            // The Min keeps a fraction that rounds up to 1440 at 1439.
            return Math.Min(1439, (int)(f * 1440f));
        }

        /// <summary>The template gets {0} the time, {1} the period name, {2} the day and
        /// {3} a smaller font size, three quarters of fontSize. A bad template gives the time alone.</summary>
        public static string Text(int minuteOfDay, int day, string timeFormat, string template,
            string[] fuzzyNames, int fontSize = 24)
        {
            var names = fuzzyNames != null && fuzzyNames.Length > 0 ? fuzzyNames : DefaultFuzzyNames;
            // With 5 names, minute 1439 gives 1439 * 5 / 1440 = 4, and the Min keeps the index in
            // range.
            var period = names[Math.Min(names.Length - 1, minuteOfDay * names.Length / 1440)];
            string time;
            if (string.Equals(timeFormat, Fuzzy, StringComparison.OrdinalIgnoreCase))
            {
                time = period;
            }
            else
            {
                DateTime dt;
                // An invalid custom format throws a FormatException and is retried with "HH:mm".
                try { dt = new DateTime(2000, 1, 1).AddMinutes(minuteOfDay); time = dt.ToString(string.IsNullOrEmpty(timeFormat) ? "HH:mm" : timeFormat, CultureInfo.InvariantCulture); }
                catch (FormatException) { dt = new DateTime(2000, 1, 1).AddMinutes(minuteOfDay); time = dt.ToString("HH:mm", CultureInfo.InvariantCulture); }
            }

            // A font size of 24 gives 18, while 8 gives 6; the result never goes below 6.
            var smallFont = Math.Max(6, (int)Math.Round(fontSize * 0.75f));
            // A template that refers to a placeholder beyond {3}, or that is malformed, throws and
            // yields the time alone.
            try { return string.Format(string.IsNullOrEmpty(template) ? "{0}" : template, time, period, day, smallFont); }
            catch (FormatException) { return time; }
        }

        /// <summary>"x,y" in pixels, or "x%,y%".
        /// Bad input keeps the default position - it is a HUD, a bad value must not make it vanish.</summary>
        public static void Position(string text, float screenW, float screenH, out float x, out float y)
        {
            x = screenW * 0.5f;
            y = screenH * 0.03f;
            if (string.IsNullOrEmpty(text)) return;
            var parts = text.Split(',');
            // Input such as "10,20,30" keeps the default position.
            if (parts.Length != 2) return;
            // Both coordinates must parse, otherwise neither one replaces the default.
            if (TryCoord(parts[0], screenW, out var px) && TryCoord(parts[1], screenH, out var py))
            {
                x = px;
                y = py;
            }
        }

        private static bool TryCoord(string s, float size, out float v)
        {
            s = s.Trim();
            var percent = s.EndsWith("%", StringComparison.Ordinal);
            if (percent) s = s.Substring(0, s.Length - 1);
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            // A value of "25%" on a 1920-pixel width gives 480.
            if (percent) v = size * v / 100f;
            return true;
        }
    }
}
