using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// Which plants a grid planting would add, and whether a position is
    /// already taken. Pure: the game's colliders and its stamina arrive as
    /// plain numbers, so the avoidance rule holds without it.
    /// </summary>
    public static class GridPlanting
    {
        /// <summary>A cell of the lattice, in whole spacings from its anchor.</summary>
        public readonly struct Point
        {
            public readonly int I, J;

            public Point(int i, int j)
            {
                I = i;
                J = j;
            }
        }

        /// <summary>
        /// The lattice cells around the anchor, nearest first.
        /// </summary>
        /// <remarks>
        /// <paramref name="lines"/> is the radius in spacings, clamped to ten so
        /// a bad request stays bounded. The anchor is not in the list: it is
        /// already planted.
        /// </remarks>
        public static List<Point> Points(int lines)
        {
            // Example: lines 2 gives a 5×5 block minus the anchor, which is 24 cells. A negative
            // value gives none.
            int r = Math.Max(0, Math.Min(10, lines));
            var points = new List<Point>((2 * r + 1) * (2 * r + 1) - 1);

            for (int i = -r; i <= r; i++)
            {
                for (int j = -r; j <= r; j++)
                {
                    if (i == 0 && j == 0)
                        continue;

                    points.Add(new Point(i, j));
                }
            }

            points.Sort((a, b) =>
            {
                int da = a.I * a.I + a.J * a.J;
                int db = b.I * b.I + b.J * b.J;
                if (da != db) return da.CompareTo(db);
                if (a.I != b.I) return a.I.CompareTo(b.I);
                return a.J.CompareTo(b.J);
            });

            return points;
        }

        /// <summary>
        /// A cell's world position along the planting axis.
        /// </summary>
        public static void Position(Point p, float originX, float originZ,
            float dirX, float dirZ, float spacing,
            out float x, out float z)
        {
            float perpX = -dirZ;
            float perpZ = dirX;

            // Example: on an axis of (1, 0) the perpendicular is (0, 1), so cell (2, -1) with
            // spacing 1.5 lies at origin + (3, -1.5).
            x = originX + (p.I * dirX + p.J * perpX) * spacing;
            z = originZ + (p.I * dirZ + p.J * perpZ) * spacing;
        }

        /// <summary>
        /// How many plants the stamina left can still pay for.
        /// </summary>
        /// <remarks>
        /// A cost of zero or less is free, so there is no limit.
        /// </remarks>
        public static int AffordableByStamina(float stamina, float perPlant)
        {
            if (perPlant <= 0f)
                return int.MaxValue;
            return stamina < perPlant
                ? 0
                : (int)Math.Floor(stamina / perPlant + 0.0001f);
        }

        /// <summary>
        /// Whether a candidate cell is occupied by a known crop.
        /// </summary>
        /// <remarks>
        /// A crop closer than 0.45 spacings takes the cell.
        /// </remarks>
        public static bool TooClose(float x, float z,
            float cropX, float cropZ, float spacing)
        {
            // Just under half a spacing: anything nearer stands on this cell
            // rather than on a neighbouring one.
            float threshold = spacing * 0.45f;
            float dx = cropX - x, dz = cropZ - z;
            return dx * dx + dz * dz < threshold * threshold;
        }
    }
}
