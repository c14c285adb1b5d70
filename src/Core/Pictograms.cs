/*
 * Renders named glyphs as square grids of coverage values from 0 to 1, stored row by row. Each
 * glyph is a list of shapes in the unit square. For each texel, Render tests 4×4 sample points
 * against those shapes in list order. Get first looks in a concurrent cache keyed by name and size
 * and renders only on a miss; PrepareInBackground fills the same cache from a thread-pool thread.
 * ForSlot turns a slot kind into one of the glyph names used as cache keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace IxraRio.Core
{
    /// <summary>
    /// Procedural item-slot pictograms: a flat glyph per slot category.
    /// Supersampled coverage per texel, cached per size.
    /// </summary>
    public static class Pictograms
    {
        // ---------- glyph definition (unit square, y down, matching the texture rows) ----------

        private abstract class Shape
        {
            /// <summary>
            /// When set, a point inside this shape is cleared instead of filled. Render lets the
            /// last matching shape decide, so a cut only removes what earlier shapes filled, and a
            /// later shape can fill it again; in "belt", the box at x 0.49..0.63 comes after the
            /// cut.
            /// </summary>
            public bool Cut;
            public abstract bool Inside(float x, float y);
        }

        private sealed class Circle : Shape
        {
            private readonly float _x, _y, _r, _minY;
            // minY clips the circle to points at or below the line y = minY.
            public Circle(float x, float y, float r, float minY = float.MinValue)
            { _x = x; _y = y; _r = r; _minY = minY; }
            /// <summary>
            /// For example, "helmet" uses centre y 0.42 with minY 0.42, so only the half with y
            /// &gt;= 0.42 counts.
            /// </summary>
            public override bool Inside(float x, float y)
                => y >= _minY && (x - _x) * (x - _x) + (y - _y) * (y - _y) <= _r * _r;
        }

        private sealed class Box : Shape
        {
            private readonly float _x0, _y0, _x1, _y1;
            public Box(float x0, float y0, float x1, float y1) { _x0 = x0; _y0 = y0; _x1 = x1; _y1 = y1; }
            public override bool Inside(float x, float y) => x >= _x0 && x <= _x1 && y >= _y0 && y <= _y1;
        }

        private sealed class Capsule : Shape  // a thick segment
        {
            private readonly float _ax, _ay, _bx, _by, _r;
            public Capsule(float ax, float ay, float bx, float by, float width)
            { _ax = ax; _ay = ay; _bx = bx; _by = by; _r = width / 2f; }
            public override bool Inside(float x, float y)
            {
                var dx = _bx - _ax; var dy = _by - _ay;
                var len2 = dx * dx + dy * dy;
                // Projects the point onto segment AB and clamps t to 0..1, so the ends are
                // rounded. A zero-length segment acts as a circle around A. For A(0,0), B(1,0) and
                // point (2,0.1), t = 2 clamps to 1, and the distance is measured to (1,0).
                var t = len2 <= 0 ? 0 : Math.Max(0f, Math.Min(1f, ((x - _ax) * dx + (y - _ay) * dy) / len2));
                var px = _ax + t * dx - x; var py = _ay + t * dy - y;
                return px * px + py * py <= _r * _r;
            }
        }

        private sealed class Poly : Shape  // an arbitrary polygon (ray casting)
        {
            private readonly float[] _p; // x y x y ...
            public Poly(params float[] points) => _p = points;
            public override bool Inside(float x, float y)
            {
                bool inside = false;
                int n = _p.Length / 2;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    var xi = _p[2 * i]; var yi = _p[2 * i + 1];
                    var xj = _p[2 * j]; var yj = _p[2 * j + 1];
                    // Even-odd crossing test on a ray to the right. The (yi > y) != (yj > y) check
                    // skips horizontal edges, so the division never sees yj == yi.
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
                }
                return inside;
            }
        }

        /// <summary>
        /// Sets the flag on the same instance and returns it, so it can be used inline in the table
        /// below.
        /// </summary>
        private static T Cut<T>(T s) where T : Shape { s.Cut = true; return s; }

        /// <summary>
        /// Shape order is significant because Render takes the last shape that contains a sample.
        /// </summary>
        private static readonly Dictionary<string, Shape[]> s_shapes = new Dictionary<string, Shape[]>
        {
            ["key"] = new Shape[] { new Circle(0.26f, 0.5f, 0.19f), Cut(new Circle(0.26f, 0.5f, 0.08f)), new Box(0.4f, 0.45f, 0.92f, 0.55f), new Box(0.7f, 0.3f, 0.77f, 0.46f), new Box(0.84f, 0.34f, 0.92f, 0.46f) },
            ["arrow"] = new Shape[] { new Capsule(0.16f, 0.16f, 0.74f, 0.74f, 0.07f), new Poly(0.92f, 0.92f, 0.62f, 0.84f, 0.84f, 0.62f), new Poly(0.10f, 0.28f, 0.22f, 0.22f, 0.28f, 0.10f, 0.16f, 0.16f, 0.30f, 0.36f), new Poly(0.28f, 0.1f, 0.22f, 0.22f, 0.36f, 0.3f) },
            ["potion"] = new Shape[] { new Circle(0.5f, 0.36f, 0.56f * 0.5f), new Box(0.41f, 0.56f, 0.59f, 0.8f), new Box(0.36f, 0.8f, 0.64f, 0.9f) },
            ["food"] = new Shape[] { new Circle(0.6f, 0.6f, 0.27f), new Capsule(0.44f, 0.44f, 0.2f, 0.2f, 0.11f), new Circle(0.14f, 0.24f, 0.075f), new Circle(0.24f, 0.14f, 0.075f) },
            ["helmet"] = new Shape[] { new Circle(0.5f, 0.42f, 0.17f * 2f, 0.42f), new Box(0.1f, 0.34f, 0.9f, 0.44f), new Box(0.45f, 0.14f, 0.55f, 0.36f) },
            ["chest"] = new Shape[] {
                new Poly(0.3f, 0.88f, 0.42f, 0.88f, 0.5f, 0.78f, 0.58f, 0.88f, 0.7f, 0.88f, 0.92f, 0.68f,
                         0.81f, 0.54f, 0.71f, 0.62f, 0.71f, 0.12f, 0.29f, 0.12f, 0.29f, 0.62f, 0.19f, 0.54f, 0.08f, 0.68f)
            },
            ["legs"] = new Shape[] { new Poly(0.26f, 0.9f, 0.74f, 0.9f, 0.78f, 0.1f, 0.56f, 0.1f, 0.5f, 0.58f, 0.44f, 0.1f, 0.22f, 0.1f) },
            ["cape"] = new Shape[] { new Poly(0.34f, 0.84f, 0.66f, 0.84f, 0.86f, 0.12f, 0.68f, 0.18f, 0.5f, 0.12f, 0.32f, 0.18f, 0.14f, 0.12f), new Circle(0.5f, 0.84f, 0.07f) },
            ["belt"] = new Shape[] { new Box(0.06f, 0.41f, 0.94f, 0.59f), new Box(0.33f, 0.3f, 0.67f, 0.7f), Cut(new Box(0.42f, 0.39f, 0.58f, 0.61f)), new Box(0.49f, 0.44f, 0.63f, 0.56f) },
            ["trinket"] = new Shape[] { new Capsule(0.28f, 0.9f, 0.5f, 0.58f, 0.05f), new Capsule(0.72f, 0.9f, 0.5f, 0.58f, 0.05f), new Poly(0.5f, 0.62f, 0.68f, 0.4f, 0.5f, 0.1f, 0.32f, 0.4f) },
        };

        // ---------- public API ----------

        /// <summary>The pictogram for an inventory <see cref="SlotLayout.Kind"/>, or null.</summary>
        public static string ForSlot(SlotLayout.Kind kind)
        {
            switch (kind)
            {
                case SlotLayout.Kind.Quick:   return "potion";
                case SlotLayout.Kind.Misc:    return "key";
                case SlotLayout.Kind.Ammo:    return "arrow";
                case SlotLayout.Kind.Food:    return "food";
                case SlotLayout.Kind.Utility: return "belt";
                case SlotLayout.Kind.Helmet:  return "helmet";
                case SlotLayout.Kind.Chest:   return "chest";
                case SlotLayout.Kind.Legs:    return "legs";
                case SlotLayout.Kind.Shoulder: return "cape";
                case SlotLayout.Kind.Trinket: return "trinket";
                default:                      return null;
            }
        }

        public static IEnumerable<string> Names => s_shapes.Keys;

        /// <summary>
        /// Key is name + "@" + size. The stored array itself is what Get hands to every caller.
        /// </summary>
        private static readonly ConcurrentDictionary<string, float[]> s_ready = new ConcurrentDictionary<string, float[]>();

        /// <summary>Fill the cache on a background thread (pure math — no engine calls).</summary>
        public static void PrepareInBackground(int size)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // TryAdd keeps any entry that Get has already stored for the same key.
                    foreach (var name in s_shapes.Keys)
                        s_ready.TryAdd(name + "@" + size, Render(name, size));
                }
                catch (Exception)
                {
                    // the Get fallback covers it
                }
            });
        }

        /// <summary>The pictogram as a coverage field (0..1 per pixel),
        /// null for an unknown name. Cached per size.</summary>
        public static float[] Get(string name, int size)
        {
            if (name == null) return null;
            // On a miss, two threads may both render; TryAdd keeps the first array, but each
            // caller returns the one it rendered.
            if (s_ready.TryGetValue(name + "@" + size, out var cached)) return cached;
            var field = Render(name, size);
            // A null result (unknown name or size <= 0) is never cached, so each such call reaches
            // Render again, which returns early.
            if (field != null) s_ready.TryAdd(name + "@" + size, field);
            return field;
        }

        /// <summary>Pure math (no engine calls — safe on any thread).</summary>
        public static float[] Render(string name, int size)
        {
            // Returns null for a null or unknown name and for size <= 0, before anything is
            // allocated.
            if (name == null || !s_shapes.TryGetValue(name, out var shapes) || size <= 0) return null;
            var pixels = new float[size * size];
            const int n = 4; // 4×4 supersampled coverage per texel
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < n; sy++)
                        for (int sx = 0; sx < n; sx++)
                        {
                            // Sample centres sit at (sx + 0.5) / n inside the texel and are then
                            // scaled to the unit square. With size 32, px 0 and sx 0: (0 + 0.125)
                            // / 32 = 0.00390625.
                            var x = (px + (sx + 0.5f) / n) / size;
                            var y = (py + (sy + 0.5f) / n) / size;
                            // union of shapes; cut shapes subtract
                            bool inside = false;
                            foreach (var s in shapes)
                                if (s.Inside(x, y)) inside = !s.Cut;
                            if (inside) hits++;
                        }
                    // Coverage is the fraction of 16 samples hit; for example, 8 hits give 0.5.
                    pixels[py * size + px] = hits / (float)(n * n);
                }
            return pixels;
        }
    }
}
