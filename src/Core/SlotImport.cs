using System.Text.RegularExpressions;

namespace IxraRio.Core
{
    /// <summary>
    /// The pure arithmetic of absorbing an inventory expansion. No engine references.
    /// <para>The slot key maps untouched; only the y axis moves per the expansion's extra-row
    /// count.</para></summary>
    public static class SlotImport
    {
        // Keys in the player's custom-data map, prefixed NCH_ so no other mod's keys collide.
        public const string StashKey = "NCH_SlotsStash";
        public const string ImportedKey = "NCH_SlotsImported";

        // The expansion's own keys on the same map. Read-only here.
        public const string BackupKey = "ExtraSlotsInventoryBackup";
        public const string DeferredKey = "ExtraSlotsDeferredInventory";

        // Manifest line: "extraRows" : N
        private static readonly Regex s_extraRows = new Regex(
            @"""extraRows""\s*:\s*(\d+)",
            RegexOptions.CultureInvariant);

        /// <summary>The expansion's declared extra-row count (1..31), or 0 if the manifest is
        /// absent or garbled.</summary>
        public static int ExtraRows(string backupJson)
        {
            if (string.IsNullOrEmpty(backupJson)) return 0;
            var m = s_extraRows.Match(backupJson);
            // Only digits match, and a number too large for int fails TryParse. Either way,
            // anything outside 1..31 gives 0.
            return m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > 0 && n < 32
                ? n : 0;
        }

        /// <summary>The y remap: a row below 4 stays, rows 4..4+extra-1 collide with an expanded
        /// row (-1), and a row at or past 4+extra moves back by the extra count.</summary>
        public static int RemapRow(int y, int extraRows)
        {
            // With 2 extra rows, row 3 stays 3, rows 4 and 5 become -1, and row 6 becomes 4.
            if (extraRows <= 0 || y < 4) return y;
            return y < 4 + extraRows ? -1 : y - extraRows;
        }
    }
}
