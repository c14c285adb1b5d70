/*
 * Works out and formats health readouts for world objects. MaxHealth scales a base value by world
 * level. TryParseAreaHealth and SumPositive turn a saved per-area health string into one total.
 * Numbers renders current/max with an optional colour band, and Combine inserts that text into
 * existing hover text. PrettyName turns prefab names into readable labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace IxraRio.Core
{
    public static class ObjectHealth
    {
        public static float MaxHealth(float baseHealth, int worldLevel, float worldLevelMultiplier)
        {
            // With base 100, level 2 and multiplier 0.5 this gives 100 + 2·100·0.5 = 200. Level 0
            // leaves the base unchanged.
            return baseHealth + worldLevel * baseHealth * worldLevelMultiplier;
        }
        public static bool TryParseAreaHealth(string saved, out float[] areas)
        {
            areas = null;
            if (string.IsNullOrEmpty(saved)) return false;
            try {
                // The data is base64 for a 4-byte count followed by that many 4-byte floats, read
                // by BitConverter in the machine's byte order. Invalid base64 is caught as
                // FormatException and returns false.
                byte[] b = Convert.FromBase64String(saved);
                if (b.Length < 4) return false;
                int n = BitConverter.ToInt32(b, 0);
                // The count must fit the bytes present: 12 bytes allow at most (12−4)/4 = 2
                // floats. Extra trailing bytes are ignored.
                if (n < 0 || n > (b.Length - 4) / 4) return false;
                areas = new float[n];
                for (int i = 0; i < n; i++) areas[i] = BitConverter.ToSingle(b, 4 + i * 4);
                return true;
            }
            catch (FormatException) { return false; }
        }
        public static float SumPositive(float[] values)
        {
            float total = 0f;
            // Null gives 0. Zero, negative and NaN entries add nothing.
            if (values != null) foreach (float a in values) { if (a > 0f) total += a; }
            return total;
        }
        public static string Numbers(float current, float max, bool colour)
        {
            // Subtracting 0.001 before rounding up stops float noise from adding a point, so
            // 9.0004 shows 9 while 9.2 shows 10.
            int c = Math.Max(0, (int)Math.Ceiling(current - 0.001f));
            int m = Math.Max(1, (int)Math.Round(max));
            // max is rounded and kept at least 1, then raised to current if needed, so 120 of 100
            // shows 120/120.
            if (c > m) m = c;
            string cs = c.ToString(CultureInfo.InvariantCulture);
            string ms = m.ToString(CultureInfo.InvariantCulture);
            if (!colour) return cs + "/" + ms;
            float f = (float)c / m;
            // Only the current number is coloured, chosen by its share of max. For example, 45/100
            // = 0.45 falls in the middle band.
            string co = f > 0.6f ? "#B8E07A" : (f > 0.3f ? "#FFD27F" : "#FF8A7A");
            return "<color=" + co + ">" + cs + "</color>/" + ms;
        }
        public static string Combine(string hoverText, string name, string numbers)
        {
            string part = "<size=+2>" + numbers + "</size>";
            if (string.IsNullOrEmpty(hoverText)) return string.IsNullOrEmpty(name) ? part : name + "\n" + part;
            int nl = hoverText.IndexOf('\n');
            // Substring(nl) keeps the newline, so "Oak\n[E] Use" becomes
            // "Oak\n<size=+2>…</size>\n[E] Use". With no hover text, the name goes on the line
            // above the numbers.
            return nl >= 0 ? hoverText.Substring(0, nl) + "\n" + part + hoverText.Substring(nl) : hoverText + "\n" + part;
        }

        /// <summary>
        /// This table is checked, ignoring case, before any of the rules below are applied.
        /// </summary>
        static readonly Dictionary<string, string> s_names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "FirTree", "Fir" }, { "FirTree_small", "Small fir" }, { "FirTree_small_dead", "Dead fir" }, { "FirTree_oldLog", "Old log" },
            { "Pinetree_01", "Pine" },
            { "Beech1", "Beech" }, { "Beech_small1", "Small beech" }, { "Beech_small2", "Small beech" },
            { "Birch1", "Birch" }, { "Birch2", "Birch" }, { "Birch1_aut", "Birch" }, { "Birch2_aut", "Birch" },
            { "Oak1", "Oak" },
            { "SwampTree1", "Ancient tree" }, { "SwampTree2", "Swamp tree" }, { "SwampTree2_darkland", "Swamp tree" },
            { "YggaShoot1", "Yggdrasil shoot" }, { "YggaShoot2", "Yggdrasil shoot" }, { "YggaShoot3", "Yggdrasil shoot" }, { "YggaShoot_small1", "Small Yggdrasil shoot" }
        };

        public static string PrettyName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            if (s_names.TryGetValue(prefab, out string known)) return known;
            string l = prefab.ToLowerInvariant();
            foreach ((string suffix, string repl) in new[] { ("_log_half", " log"), ("_log", " log"), ("_stub", " stump") })
                if (l.EndsWith(suffix)) return PrettyName(prefab.Substring(0, prefab.Length - suffix.Length)) + repl;
            // Only the part before the first underscore is used; digits are dropped and a space
            // goes in at each lower-to-upper change, so "SwampTreeX_2" becomes "Swamp tree x".
            string head = prefab.Split('_')[0];
            var sb = new StringBuilder(head.Length + 4);
            for (int i = 0; i < head.Length; i++) {
                char c = head[i];
                if (char.IsDigit(c)) continue;
                // The check looks at the raw previous character, so a digit in between blocks the
                // space: "Tree1Big" gives "Treebig".
                if (i > 0 && char.IsUpper(c) && sb.Length > 0 && char.IsLower(head[i - 1])) sb.Append(' ');
                sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : char.ToLowerInvariant(c));
            }
            // If the head has no letters, as with "123", the prefab name comes back unchanged.
            return sb.Length > 0 ? sb.ToString() : prefab;
        }
    }
}
