using System;

namespace IxraRio.Core
{
    /// <summary>
    /// The wait between teleports: Start sets the time of the next allowed one, Ready
    /// tells whether it has come and how long is left.
    /// </summary>
    public sealed class TeleportCooldown
    {
        /// <summary>
        /// Starting at float.MinValue makes the first Ready true at any clock value, with a wait of
        /// zero.
        /// </summary>
        private float _next = float.MinValue;

        public bool Ready(float now, out float wait)
        {
            wait = Math.Max(0f, _next - now);
            return now >= _next;
        }

        /// <summary>
        /// A negative cooldown counts as zero, so Start never leaves the next teleport allowed
        /// earlier than now.
        /// </summary>
        public void Start(float now, float seconds) => _next = now + Math.Max(0f, seconds);
    }
}
