using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// Lattice maths for the grid planter. Pure: the game's Pickable,
    /// ghost and focus are mapped to plain values at the call site, so the
    /// snapping and the row detection hold independently of the game's
    /// version.
    /// </summary>
    public static class FarmGridMath
    {
        /// <summary>
        /// Centre-to-centre distance between adjacent crop colliders.
        /// </summary>
        /// <remarks>
        /// Adjacent colliders must not overlap, so the larger radius governs.
        /// </remarks>
        public static float Spacing(float radiusA, float radiusB, float extra)
        {
            // Example: radii of 0.5 and 0.3 with an extra of 0.1 give 2×0.5+0.1 = 1.1. A negative
            // extra is treated as zero.
            return 2f * Math.Max(radiusA, radiusB) + Math.Max(0f, extra);
        }

        /// <summary>
        /// Index of the crop nearest to a point, in horizontal distance.
        /// </summary>
        /// <remarks>
        /// Returns -1 for an empty list. Ties keep the first.
        /// </remarks>
        public static int Nearest(IReadOnlyList<Crop> crops, float x, float z)
        {
            int best = -1;
            float bestD2 = float.MaxValue;

            for (int i = 0; i < crops.Count; i++)
            {
                float dx = crops[i].X - x;
                float dz = crops[i].Z - z;
                float d2 = dx * dx + dz * dz;
                if (d2 < bestD2)
                {
                    bestD2 = d2;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The grid direction: towards the crop lying at one spacing from the
        /// anchor, which is how a row is recognised.
        /// </summary>
        /// <remarks>
        /// Without one the direction follows the fallback, so an isolated
        /// first plant opens its lines the way the caller points.
        /// </remarks>
        public static void Direction(IReadOnlyList<Crop> crops, int anchor,
            float ghostRadius, float extra,
            float fallbackX, float fallbackZ,
            out float dirX, out float dirZ)
        {
            Direction(crops, anchor, ghostRadius, extra,
                fallbackX, fallbackZ, out dirX, out dirZ, out _);
        }

        /// <summary>
        /// As <see cref="Direction"/>, and whether the direction came from an
        /// existing row rather than the fallback.
        /// </summary>
        public static void Direction(IReadOnlyList<Crop> crops, int anchor,
            float ghostRadius, float extra,
            float fallbackX, float fallbackZ,
            out float dirX, out float dirZ, out bool fromRow)
        {
            // The anchor must be a valid index, because no bounds check is made here.
            var a = crops[anchor];
            float best = float.MaxValue;
            dirX = fallbackX;
            dirZ = fallbackZ;
            fromRow = false;

            for (int i = 0; i < crops.Count; i++)
            {
                if (i == anchor)
                    continue;

                float dx = crops[i].X - a.X;
                float dz = crops[i].Z - a.Z;
                // Unlike the check in Nearest, this needs the true distance, to compare with the
                // spacing and to normalise the direction.
                float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                float expected = Spacing(Math.Max(a.Radius, crops[i].Radius),
                    ghostRadius, extra);

                float off = Math.Abs(dist - expected);

                // Only a crop at one spacing counts as a neighbour: a diagonal
                // one in a lattice lies further out, and the caller's fallback
                // does the steering instead.
                if (dist > 0.001f && off < 0.1f * expected && off < best)
                {
                    best = off;
                    dirX = dx / dist;
                    dirZ = dz / dist;
                    fromRow = true;
                }
            }

            // A zero fallback becomes (0, 1) here, so the direction always has unit length.
            Normalize(ref dirX, ref dirZ);
        }

        /// <summary>
        /// The lattice cell nearest a point, in world coordinates.
        /// </summary>
        /// <remarks>
        /// Because it works relative to the anchor rather than in absolute
        /// world coordinates, the snap is invariant under translating both the
        /// anchor and the pressed point together.
        /// </remarks>
        public static void Snap(float x, float z,
            float anchorX, float anchorZ,
            float dirX, float dirZ,
            float spacing,
            out float snapX, out float snapZ)
        {
            Normalize(ref dirX, ref dirZ);

            // Perpendicular to the row.
            float perpX = -dirZ;
            float perpZ = dirX;

            float relX = x - anchorX;
            float relZ = z - anchorZ;
            float along = relX * dirX + relZ * dirZ;
            float cross = relX * perpX + relZ * perpZ;

            // Example: with spacing 1 and along 2.4, this snaps to 2. A spacing of zero would
            // divide by zero.
            float snappedAlong = (float)Math.Round(along / spacing);
            float snappedCross = (float)Math.Round(cross / spacing);

            // A hit on the anchor itself would duplicate instead of extending,
            // so the lattice never rounds onto its own centre even if the ray
            // landed dead on it. One step along the dominant axis of the
            // remainder keeps the motion toward wherever the player aimed.
            if (snappedAlong == 0f && snappedCross == 0f)
            {
                if (Math.Abs(along) >= Math.Abs(cross))
                    snappedAlong = along >= 0f ? 1f : -1f;
                else
                    snappedCross = cross >= 0f ? 1f : -1f;
            }

            snapX = anchorX + (snappedAlong * dirX + snappedCross * perpX)
                * spacing;
            snapZ = anchorZ + (snappedAlong * dirZ + snappedCross * perpZ)
                * spacing;
        }

        private static void Normalize(ref float x, ref float z)
        {
            float len = (float)Math.Sqrt(x * x + z * z);
            // A near-zero vector has no direction, so +Z is used in its place.
            if (len < 0.00001f)
            {
                x = 0f;
                z = 1f;
                return;
            }
            x = x / len;
            z = z / len;
        }

        /// <summary>
        /// One existing crop: where it stands and how wide its collider is.
        /// </summary>
        public readonly struct Crop
        {
            public readonly float X, Z, Radius;

            public Crop(float x, float z, float radius)
            {
                X = x;
                Z = z;
                Radius = radius;
            }
        }
    }
}
