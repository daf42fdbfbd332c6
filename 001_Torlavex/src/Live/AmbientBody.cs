/*
 * A moving body the ambient animals keep clear of: a capsule on the ground plane, a segment
 * halfLength to each side of position along forward, widened by radius. Dogs, cows and goats
 * report one each frame to AmbientSpace, under key.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A capsule body on the ground plane (x, z as Vector2 x, y).</summary>
    public struct AmbientBody
    {
        public Vector2 position, forward;
        public float halfLength, radius;
        /// <summary>Whether the body is a dog or a cow, which the chickens and the dog treat apart.</summary>
        public bool dog, cow;
        /// <summary>Who reported it (AmbientSpace.Report sets it).</summary>
        public object key;
    }
}
