/*
 * Holds where a decoration sits on the plant and how it is oriented, along with its outward
 * distance and stage point, which RingLevels reads for the vertical band.
 */
using UnityEngine;

namespace Torlavex.Live
{
    public readonly struct DecorSeat
    {
        public readonly Vector3 Position;
        public readonly Quaternion Rotation;
        public readonly Vector3 Point;
        public readonly Vector3 Normal;
        public readonly float Bearing;
        public readonly float Y;
        public readonly float Left;
        public readonly float Out;
        public readonly Vector3 Stage;
        /// <summary>
        /// Leaves Out at 0 and Stage at zero, so RingLevels always rejects a seat built this way.
        /// </summary>
        public DecorSeat(Vector3 position, Quaternion rotation, Vector3 point, Vector3 normal,
                         float bearing, float y, float left)
            : this(position, rotation, point, normal, bearing, y, left, 0f, default) { }
        public DecorSeat(Vector3 position, Quaternion rotation, Vector3 point, Vector3 normal,
                         float bearing, float y, float left, float outMeters, Vector3 stage)
        {
            Position = position; Rotation = rotation; Point = point;
            Normal = normal; Bearing = bearing; Y = y; Left = left; Out = outMeters; Stage = stage;
        }
    }
}
