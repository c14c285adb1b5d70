using System;
using System.Collections.Generic;

namespace IxraRio.Core
{
    /// <summary>
    /// Which pieces, among the candidates, a bulk repair is allowed to mend, and
    /// in what order. Pure: tested without the game.
    /// </summary>
    public static class AreaRepairPlan
    {
        /// <summary>Candidate piece, as the host sees it.</summary>
        /// <param name="X">World position of the piece.</param>
        /// <param name="Y">World height of the piece.</param>
        /// <param name="Z">World position of the piece.</param>
        /// <param name="Damaged">Health below maximum and repairable.</param>
        /// <param name="Allowed">Build checks pass and the player may repair it.</param>
        public readonly struct Piece
        {
            public readonly float X, Y, Z;
            public readonly bool Damaged, Allowed;

            public Piece(float x, float y, float z, bool damaged, bool allowed)
            {
                X = x;
                Y = y;
                Z = z;
                Damaged = damaged;
                Allowed = allowed;
            }
        }

        /// <summary>Indices of the pieces to repair, nearest first.</summary>
        /// <remarks>
        /// Height is taken as-is: the radius bounds the sphere around the centre.
        /// </remarks>
        public static List<int> Select(IReadOnlyList<Piece> pieces,
            float cx, float cy, float cz, float radius, int maxPieces)
        {
            var inRange = new List<(float Distance, int Index)>();
            // Squared distances avoid a square root; the comparison keeps the same ordering.
            float r2 = radius * radius;

            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                // Pieces that are undamaged or not allowed are dropped before the distance is
                // computed.
                if (!p.Damaged || !p.Allowed) continue;

                float dx = p.X - cx, dy = p.Y - cy, dz = p.Z - cz;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 > r2) continue;

                inRange.Add((d2, i));
            }

            // List.Sort is not stable, so pieces at equal distance may come out in any order.
            inRange.Sort((a, b) => a.Distance.CompareTo(b.Distance));

            // The capacity is clamped, so a negative maxPieces gives an empty list and does not
            // throw.
            var selected = new List<int>(Math.Min(inRange.Count,
                Math.Max(0, maxPieces)));
            for (int i = 0; i < inRange.Count && selected.Count < maxPieces; i++)
                selected.Add(inRange[i].Index);

            return selected;
        }
    }
}
