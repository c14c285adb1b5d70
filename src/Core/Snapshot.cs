namespace IxraRio.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>One backup taken by /saveall: its stamp, world, character file and name, the
/// world day at the moment it was taken, and a note.</summary>
public sealed class Snapshot
{
    public string Stamp = ""; // yyyyMMdd-HHmmss, the backup folder's name
    public string World = "";
    public string Character = ""; // character file name
    public string CharacterName = "";
    public int Day;               // world day at the moment of the backup
    public string Note = "";

    public const string StampFormat = "yyyyMMdd-HHmmss";

    /// <summary>
    /// MinValue marks an unparseable stamp, so such an entry sorts as the oldest.
    /// </summary>
    public DateTime When =>
        DateTime.TryParseExact(Stamp, StampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime stamp) ? stamp : DateTime.MinValue;
}

/// <summary>
/// Parses and serializes the snapshot log - one tab-separated backup per line after a
/// comment header, so one broken line costs nothing else.
/// </summary>
public static class SnapshotList
{
    private const string Header = "# IxraRio snapshots (/saveall): stamp, world, character file, character name, day, note";

    public static List<Snapshot> Parse(string text)
    {
        var list = new List<Snapshot>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var f = line.Split('\t');
            // A first field of the wrong length cannot be a stamp; the line is skipped rather than
            // failing the whole log.
            if (f.Length < 5 || f[0].Length != Snapshot.StampFormat.Length) continue;
            // A bad day field leaves day 0 instead of dropping the entry.
            int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day);
            list.Add(new Snapshot
            {
                Stamp = f[0], World = f[1], Character = f[2], CharacterName = f[3],
                Day = day, Note = f.Length > 5 ? f[5] : "",
            });
        }
        // Callers may index the result by Pick, which assumes newest first.
        return Newest(list);
    }

    public static string Serialize(IEnumerable<Snapshot> list)
    {
        var sb = new System.Text.StringBuilder(Header).Append('\n');
        foreach (var s in Newest(list))
            sb.Append(s.Stamp).Append('\t').Append(Clean(s.World)).Append('\t').Append(Clean(s.Character))
              .Append('\t').Append(Clean(s.CharacterName)).Append('\t')
              .Append(s.Day.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(Clean(s.Note)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Newest first - stamps are zero-padded, so a plain reverse string sort is a
    /// chronological sort.</summary>
    public static List<Snapshot> Newest(IEnumerable<Snapshot> list) => System.Linq.Enumerable.ToList(
        System.Linq.Enumerable.OrderByDescending(list, s => s.Stamp, System.StringComparer.Ordinal));

    /// <summary>Entries beyond the newest `keep` (at least one) for one world and character.</summary>
    public static List<Snapshot> Beyond(IEnumerable<Snapshot> list, string world, string character, int keep) =>
        System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Skip(
                Newest(System.Linq.Enumerable.Where(
                    list, s => s.World == world && s.Character == character)),
                Math.Max(1, keep)));

    /// <summary>Resolve an arg: 1-based index into the newest-first list, or an exact stamp.</summary>
    public static Snapshot Pick(IList<Snapshot> forHere, string arg)
    {
        if (forHere.Count == 0 || string.IsNullOrEmpty(arg)) return null;
        if (int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            return n >= 1 && n <= forHere.Count ? forHere[n - 1] : null;
        return System.Linq.Enumerable.FirstOrDefault(forHere, s => s.Stamp == arg);
    }

    public static string BackupName(string saveName, string stamp, bool cloud) =>
        saveName + (cloud ? "_backup_cloud-" : "_backup_") + stamp;

    private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
}
