namespace IxraRio.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Caches the nearby, usable storage set and answers Count/Take across it, so
/// the HUD can re-check stock and perform user-initiated routing pulls every
/// frame without rescanning containers each time.
/// Pure C#: the source list and the pull allow-list are injected.
/// </summary>
public sealed class StorageIndex
{
    private readonly List<IStorageSource> _nearby = new List<IStorageSource>(32);
    private readonly List<float> _nearbyDistSq = new List<float>(32);
    private readonly Dictionary<CountKey, int> _counts = new Dictionary<CountKey, int>(64);
    private readonly Dictionary<CountKey, int> _shownCounts = new Dictionary<CountKey, int>(64);
    private Vec3 _origin;
    private float _range = -1f;
    private double _lastRefresh = double.NegativeInfinity;
    private bool _dirty = true;
    private ulong _signature;
    private int _signatureFrame = int.MinValue;

    /// <summary>Whether a storage's prefab may be pulled from for a given input prefab.</summary>
    public Func<string, string, bool> CanPull = (storePrefab, itemPrefab) => true;
    /// <summary>Minimum seconds between nearby-set rescans. Default 0.5 (2 Hz).</summary>
    public float RefreshInterval = 0.5f;
    /// <summary>Player movement beyond this distance forces a rescan.</summary>
    public float MoveThreshold = 1f;
    /// <summary>Refreshes so far (diagnostics / tests).</summary>
    public int RefreshCount { get; private set; }

    public IReadOnlyList<IStorageSource> Nearby => _nearby;

    /// <summary>Call when sources' usability or stock may have changed: forces a rescan and
    /// drops the cached counts.</summary>
    public void Invalidate()
    {
        _dirty = true;
        _counts.Clear();
        _shownCounts.Clear();
    }

    /// <summary>
    /// Recompute the nearby set if it is stale (invalidated, due by throttle,
    /// range changed, or the player moved). Otherwise no-op.
    /// </summary>
    public void Update(in Vec3 origin, float range, double now,
        IReadOnlyList<IStorageSource> candidates)
    {
        // A range change within 0.001 counts as unchanged.
        bool sameRange = Math.Abs(range - _range) < 0.001f;
        bool due = now - _lastRefresh >= RefreshInterval;
        bool moved = origin.DistanceSq(in _origin) >= MoveThreshold * MoveThreshold;
        // The first call always refreshes: _dirty starts true and _range starts at -1.
        if (!_dirty && sameRange && !due && !moved) return;
        Refresh(in origin, range, now, candidates);
    }

    /// <summary>Diagnostics: refreshes whose nearby set came out unchanged from the previous one.</summary>
    public int UnchangedRefreshes { get; private set; }

    private readonly List<IStorageSource> _previous = new List<IStorageSource>(32);

    private void Refresh(in Vec3 origin, float range, double now, IReadOnlyList<IStorageSource> candidates)
    {
        _previous.Clear();
        _previous.AddRange(_nearby);
        _nearby.Clear();
        _nearbyDistSq.Clear();
        float r2 = range * range;
        for (int i = 0; i < candidates.Count; i++)
        {
            IStorageSource s = candidates[i];
            if (s == null || !s.IsAlive) continue;
            float d = s.Position.DistanceSq(in origin);
            // The distance check runs before IsUsable, so far containers are never asked.
            if (d > r2) continue;
            if (!s.IsUsable) continue;
            InsertSorted(s, d);
        }
        // When the nearby set is unchanged, keep the per-item count caches; stock changes
        // are still caught by the signature check in ValidateCounts.
        if (_previous.Count > 0 && SameAsPrevious())
        {
            UnchangedRefreshes++;
        }
        else
        {
            _counts.Clear();
            _shownCounts.Clear();
            _signature = ComputeSignature();
        }
        _origin = origin;
        _range = range;
        _lastRefresh = now;
        _dirty = false;
        // Makes the next Count or CountShown recompute the signature even within the same frame.
        _signatureFrame = int.MinValue;
        RefreshCount++;
    }

    /// <summary>Identity comparison only: a full refresh found the same containers in the same order.</summary>
    private bool SameAsPrevious()
    {
        if (_previous.Count != _nearby.Count) return false;
        for (int i = 0; i < _nearby.Count; i++)
            if (!ReferenceEquals(_previous[i], _nearby[i])) return false;
        return true;
    }

    /// <summary>Keep insertion order ascending by distance (stable for ties).</summary>
    private void InsertSorted(IStorageSource s, float d)
    {
        int i = _nearbyDistSq.Count;
        while (i > 0 && _nearbyDistSq[i - 1] > d) i--;
        _nearby.Insert(i, s);
        _nearbyDistSq.Insert(i, d);
    }

    private ulong ComputeSignature()
    {
        // FNV-1a 64-bit offset basis and prime.
        ulong h = 14695981039346656037UL;
        for (int i = 0; i < _nearby.Count; i++)
        {
            var s = _nearby[i];
            // A not-ready source hashes to the complement of its revision, so a store going ready
            // or not-ready changes the signature even when its revision stays put.
            uint v = !s.IsAlive ? uint.MaxValue : s.IsReady ? s.Revision : ~s.Revision;
            h = (h ^ v) * 1099511628211UL;
            // The position in the list counts too, so equal revisions in another order differ.
            h = (h ^ (uint)i) * 1099511628211UL;
        }
        return h;
    }

    private void ValidateCounts(int frame)
    {
        // At most one signature check per frame number, however many items are counted.
        if (frame == _signatureFrame) return;
        _signatureFrame = frame;
        ulong current = ComputeSignature();
        if (current == _signature) return;
        _signature = current;
        _counts.Clear();
        _shownCounts.Clear();
    }

    /// <summary>Total count of an exact item across all nearby storage it may be pulled from.</summary>
    public int Count(string itemName, string itemPrefab, int quality, int frame)
    {
        if (string.IsNullOrEmpty(itemName) || _nearby.Count == 0) return 0;
        ValidateCounts(frame);
        var key = new CountKey(itemName, quality);
        if (_counts.TryGetValue(key, out int cached)) return cached;
        int total = 0;
        for (int i = 0; i < _nearby.Count; i++)
        {
            var s = _nearby[i];
            if (!s.IsAlive) continue;
            if (!CanPull(s.PrefabName, itemPrefab)) continue;
            // Counts sources that are not usable too, unlike Take; CanPull is tried per source for
            // each uncached item.
            total += s.Count(itemName, quality);
        }
        _counts[key] = total;
        return total;
    }

    /// <summary>
    /// Displayed demand, aggregated across every quality.
    /// </summary>
    public int CountShown(string itemName, string itemPrefab, int frame)
    {
        if (string.IsNullOrEmpty(itemName) || _nearby.Count == 0) return 0;
        ValidateCounts(frame);
        // Quality -1 stands for every quality, in its own cache apart from the per-quality counts.
        var key = new CountKey(itemName, -1);
        if (_shownCounts.TryGetValue(key, out int cached)) return cached;
        int total = 0;
        for (int i = 0; i < _nearby.Count; i++)
        {
            var s = _nearby[i];
            if (!s.IsAlive) continue;
            if (!CanPull(s.PrefabName, itemPrefab)) continue;
            total += s.Count(itemName, -1);
        }
        _shownCounts[key] = total;
        return total;
    }

    /// <summary>Pull up to `amount` of an item from nearby allowed storage; returns amount actually taken.</summary>
    public int Take(string itemName, string itemPrefab, int amount, int quality, bool readyOnly = false)
    {
        if (amount <= 0 || string.IsNullOrEmpty(itemName)) return 0;
        int taken = 0;
        // Ready stores first; then, unless readyOnly, the not-yet-ready ones through
        // TakeLater. Within each phase, nearest-first ordering remains stable.
        for (int phase = 0; phase < (readyOnly ? 1 : 2) && taken < amount; phase++)
        {
            for (int i = 0; i < _nearby.Count && taken < amount; i++)
            {
                var s = _nearby[i];
                // Phase 0 takes only ready stores, phase 1 only not-ready ones, so no store is
                // asked twice.
                if (!s.IsAlive || !s.IsUsable || s.IsReady != (phase == 0)
                    || !CanPull(s.PrefabName, itemPrefab)) continue;
                int got = phase == 0 ? s.Take(itemName, amount - taken, quality)
                                     : s.TakeLater(itemName, amount - taken, quality);
                if (got > 0) taken += got;
            }
        }
        // Every count is dropped after any take, even one that took nothing, and the next count
        // rehashes.
        _counts.Clear();
        _shownCounts.Clear();
        _signatureFrame = int.MinValue;
        return taken;
    }

    private readonly struct CountKey : IEquatable<CountKey>
    {
        private readonly string _name;
        private readonly int _quality;
        public CountKey(string name, int quality) { _name = name; _quality = quality; }
        public bool Equals(CountKey o) => _quality == o._quality
            && string.Equals(_name, o._name, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is CountKey k && Equals(k);
        public override int GetHashCode()
            => StringComparer.Ordinal.GetHashCode(_name) * 397 ^ _quality;
    }
}
