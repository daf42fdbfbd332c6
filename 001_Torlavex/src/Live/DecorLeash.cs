/*
 * The state DecorSpace.Step keeps for one leashed follower between frames.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A follower's leash around decor: its offset from home and home's last place.</summary>
    public struct DecorLeash
    {
        /// <summary>Where the follower is relative to its home mark; zero on bare ground.</summary>
        public Vector2 Offset;
        /// <summary>Home at the previous step, once seen is set.</summary>
        public Vector2 lastHome;
        public bool seen;
    }
}
