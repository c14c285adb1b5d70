namespace IxraRio.Core
{
    /// <summary>
    /// Three-component vector with no Unity dependency, so distance logic can be
    /// tested without the game loaded.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Vec3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float DistanceSq(in Vec3 o)
        {
            float dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z;
            // The result is squared to avoid a root, so compare it with a squared radius.
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// One decimal is shown for logs only; the value stored is exact.
        /// </summary>
        public override string ToString() => $"({X:0.0}, {Y:0.0}, {Z:0.0})";
    }
}
