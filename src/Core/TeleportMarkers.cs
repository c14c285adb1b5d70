namespace IxraRio.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A named spot, saved per player per world. Position is the player's own feet; the
/// rotation is stored with it.
/// </summary>
public sealed class TeleportMarker
{
    public string Name;
    public long PlayerId;
    public long WorldId;
    public float X, Y, Z;
    /// <summary>
    /// RotW defaults to 1 so that a new marker has the identity rotation.
    /// </summary>
    public float RotX, RotY, RotZ, RotW = 1f;
    public long CreatedUnix;
}

/// <summary>
/// Parses and serializes the markers file - one tab-separated marker per line after a
/// comment header - and does the pure logic of the registry: name cleanup, per-world
/// caps, and name resolution.
/// </summary>
public sealed class TeleportMarkerStore
{
    public const int MaxNameLength = 40;

    private const string Header = "# IxraRio teleport markers: player id, world id, name, x, y, z, rotation x y z w, created (unix)";

    private readonly List<TeleportMarker> _all = new();
    public IReadOnlyList<TeleportMarker> All => _all;

    /// <summary>This player's markers in this world, alphabetically by name.</summary>
    public List<TeleportMarker> For(long playerId, long worldId) =>
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Where(_all, m => m.PlayerId == playerId && m.WorldId == worldId),
            m => m.Name, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Save a marker: an existing marker with the same name (case- and accent-insensitive) is
    /// overwritten, otherwise the cap applies. Returns false with the failure reason for chat
    /// in error.
    /// </summary>
    public bool Set(TeleportMarker m, int maxPerWorld, out string error)
    {
        error = null;
        m.Name = CleanName(m.Name);
        // The name is checked after cleanup, so an all-whitespace name counts as empty.
        if (m.Name.Length == 0) { error = "Give the marker a name: /tp create <name>"; return false; }
        if (m.Name.Length > MaxNameLength) { error = $"Marker names are at most {MaxNameLength} characters."; return false; }
        // exactOnly keeps a new name from overwriting a marker it only prefixes or contains.
        var existing = Find(m.PlayerId, m.WorldId, m.Name, exactOnly: true);
        // Overwriting never meets the cap; only a new name does, so a player already at the cap
        // can still update a marker.
        if (existing == null && For(m.PlayerId, m.WorldId).Count >= maxPerWorld)
        { error = $"You already have {maxPerWorld} markers in this world. Delete one first (/tp delete <name>)."; return false; }
        if (existing != null) _all.Remove(existing);
        _all.Add(m);
        return true;
    }

    public bool Delete(long playerId, long worldId, string name, out TeleportMarker removed)
    {
        // Takes the full fuzzy resolution, so "/tp delete ho" can remove a marker named "home"
        // when it is the only one starting with "ho".
        removed = Find(playerId, worldId, name);
        return removed != null && _all.Remove(removed);
    }

    /// <summary>This player's marker in this world by name, resolved as in Match.</summary>
    public TeleportMarker Find(long playerId, long worldId, string name, bool exactOnly = false) =>
        Match(For(playerId, worldId), m => m.Name, name, exactOnly);

    /// <summary>
    /// The shared name-resolution rule: exact, else a unique case- and accent-insensitive
    /// match, else a unique prefix match, else a unique substring match - null when absent
    /// or ambiguous. With <paramref name="exactOnly"/>, an exact match or else the first
    /// case- and accent-insensitive one.
    /// </summary>
    public static T Match<T>(IList<T> items, Func<T, string> nameOf, string query,
        bool exactOnly = false) where T : class
    {
        var q = CleanName(query);
        // An empty or whitespace-only query matches nothing, not the first item.
        if (q.Length == 0) return null;
        var exact = System.Linq.Enumerable.FirstOrDefault(
            items, m => string.Equals(nameOf(m), q, StringComparison.Ordinal));
        // With exactOnly, an ambiguous fold returns the first item in list order rather than null.
        if (exact != null || exactOnly) return exact ?? System.Linq.Enumerable.FirstOrDefault(
            items, m => Fold(nameOf(m)) == Fold(q));
        var folded = Fold(q);
        var folds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            items, m => Fold(nameOf(m)) == folded));
        // Several names folding alike make the query ambiguous, and the weaker prefix and
        // substring rules are never tried.
        if (folds.Count == 1) return folds[0]; if (folds.Count > 1) return null;
        var prefixes = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            items, m => Fold(nameOf(m)).StartsWith(folded, StringComparison.Ordinal)));
        if (prefixes.Count == 1) return prefixes[0]; if (prefixes.Count > 1) return null;
        var matches = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            items, m => Fold(nameOf(m)).Contains(folded)));
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>The folded name matching uses: case-insensitive, diacritics stripped
    /// (so Áce matches ace).</summary>
    public static string Fold(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits an accented letter into base letter and combining mark; dropping the marks
        // leaves the base.
        var d = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    // ---- file format ----------------------------------------------------

    public static string CleanName(string s) =>
        Regex.Replace((s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '), @"\s+", " ").Trim();

    public string Serialize()
    {
        var sb = new StringBuilder(Header).Append('\n');
        foreach (var m in System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenBy(
            System.Linq.Enumerable.OrderBy(_all, m => m.PlayerId), m => m.WorldId),
            m => m.Name, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append(m.PlayerId).Append('\t').Append(m.WorldId).Append('\t').Append(m.Name);
            foreach (float p in new[] { m.X, m.Y, m.Z, m.RotX, m.RotY, m.RotZ, m.RotW })
                sb.Append('\t').Append(p.ToString("R", CultureInfo.InvariantCulture));
            sb.Append('\t').Append(m.CreatedUnix).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Lenient: a broken line is skipped (and noted), never fatal.</summary>
    public static TeleportMarkerStore Parse(string text, List<string> warnings = null)
    {
        var store = new TeleportMarkerStore();
        int lineNo = 0;
        foreach (var raw in (text ?? "").Split('\n'))
        {
            lineNo++;
            var line = raw.TrimEnd('\r');
            if (line.Length == 0 || line.StartsWith("#")) continue;
            var f = line.Split('\t');
            // Eleven fields: player, world, name, seven position and rotation floats, and created.
            if (f.Length < 11 || !long.TryParse(f[0], out long playerId) || !long.TryParse(f[1], out long worldId))
            { warnings?.Add($"line {lineNo} ignored"); continue; }
            var nums = new float[7];
            bool ok = true;
            for (int i = 0; i < 7 && ok; i++)
                ok &= float.TryParse(f[3 + i], NumberStyles.Float, CultureInfo.InvariantCulture, out nums[i]);
            if (!ok) { warnings?.Add($"line {lineNo} ignored"); continue; }
            // A bad created field leaves 0 rather than dropping the marker.
            long.TryParse(f[10], out long created);
            store._all.Add(new TeleportMarker
            {
                PlayerId = playerId, WorldId = worldId, Name = CleanName(f[2]),
                X = nums[0], Y = nums[1], Z = nums[2],
                RotX = nums[3], RotY = nums[4], RotZ = nums[5], RotW = nums[6],
                CreatedUnix = created,
            });
        }
        return store;
    }
}
