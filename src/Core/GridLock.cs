using System;

namespace IxraRio.Core
{
    /// <summary>
    /// The planter's memory of a line it has taken: where it starts, which way
    /// it runs, and the rotation it was last built for.
    /// </summary>
    public sealed class GridLock
    {
        /// <summary>
        /// Furthest the next press may be from the last one, in metres.
        /// </summary>
        public const float MaxDistance = 15f;

        /// <summary>
        /// Idle lock expiry, in seconds: once the player has stopped planting
        /// for a while, a new row elsewhere can take over.
        /// </summary>
        public const float Timeout = 30f;

        private float _ghostRadius;
        private float _lastX, _lastZ;
        private float _lastUsed;
        private float _rotX, _rotZ;
        private bool _fromRotation;

        public bool Active { get; private set; }
        public float OriginX { get; private set; }
        public float OriginZ { get; private set; }
        public float DirX { get; private set; }
        public float DirZ { get; private set; }
        public float Spacing { get; private set; }

        /// <summary>
        /// Whether the line still holds for what the player is looking at. The
        /// rotation check keeps a turned ghost from following the old row.
        /// </summary>
        public bool CanReuse(float ghostRadius, float x, float z,
            float rotX, float rotZ, float now)
        {
            if (!Active)
                return false;

            // A new ghost size changes the spacing, so the old line is dropped.
            if (Math.Abs(ghostRadius - _ghostRadius) > 0.001f)
                return false;

            if (now - _lastUsed > Timeout)
                return false;

            float dx = x - _lastX, dz = z - _lastZ;
            // The comparison is on squared distance, so 15 m becomes 225.
            if (dx * dx + dz * dz > MaxDistance * MaxDistance)
                return false;

            // The rotation is compared only when the line came from the ghost's rotation; a line
            // taken from an existing row ignores turning.
            if (_fromRotation &&
                (Math.Abs(rotX - _rotX) > 0.001f ||
                 Math.Abs(rotZ - _rotZ) > 0.001f))
            {
                return false;
            }

            return true;
        }

        public void Set(float originX, float originZ, float dirX, float dirZ,
            float spacing, float ghostRadius, bool fromRotation,
            float rotX, float rotZ)
        {
            // This does not reset the last press or its time; Used must follow or the timeout is
            // measured from a stale press.
            Active = true;
            OriginX = originX;
            OriginZ = originZ;
            DirX = dirX;
            DirZ = dirZ;
            Spacing = spacing;
            _ghostRadius = ghostRadius;
            _fromRotation = fromRotation;
            _rotX = rotX;
            _rotZ = rotZ;
        }

        /// <summary>
        /// Records a press, which renews the timeout and the place the next
        /// press is measured from.
        /// </summary>
        public void Used(float x, float z, float now)
        {
            _lastX = x;
            _lastZ = z;
            _lastUsed = now;
        }

        /// <summary>
        /// The stored values are kept, but CanReuse rejects them while the lock is inactive.
        /// </summary>
        public void Clear() => Active = false;
    }
}
