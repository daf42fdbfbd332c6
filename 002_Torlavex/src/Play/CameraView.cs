/*
 * Bundles one camera placement as an immutable value, a look-at point plus distance, pitch and
 * yaw, which the site camera takes for guided moves and returns from view fitting.
 */
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>A camera placement: what it looks at, from how far, and at which angles.</summary>
    public readonly struct CameraView
    {
        public readonly Vector3 Target;
        public readonly float Distance;
        public readonly float Pitch;
        public readonly float Yaw;

        public CameraView(Vector3 target, float distance, float pitch, float yaw)
        {
            Target = target;
            Distance = distance;
            Pitch = pitch;
            Yaw = yaw;
        }
    }
}
