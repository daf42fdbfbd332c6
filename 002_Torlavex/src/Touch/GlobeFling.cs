using UnityEngine;

namespace Torlavex.Touch
{
    /// <summary>How the globe eases to a stop after a drag lets go.</summary>
    public static class GlobeFling
    {
        /// <summary>How long the settling takes, from whatever speed the drag let go at to a standstill.</summary>
        public const float Seconds = 0.25f;
        /// <summary>Below this speed, in degrees of arc in either axis, the settling counts as done.</summary>
        public const float StopSpeed = 20f;
        /// <summary>The fastest a drag's last few frames are allowed to have been, per axis.</summary>
        public const float MaxSpeed = 1500f;
        /// <summary>How long a drag's last frames are averaged over to find the release speed.</summary>
        public const float LiftSeconds = 0.08f;
    }
}
