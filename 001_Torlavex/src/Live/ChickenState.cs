/*
 * One moment of a chicken, as ChickenFlock samples it from her plan, the scene adjusts it and
 * ChickenVisual draws it: where she is on the ground plane, how high and on what, and what she is
 * doing with her feet, beak and voice.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A chicken at one moment, on the ground plane (x, z as Vector2 x, y).</summary>
    public struct ChickenState
    {
        public Vector2 position, forward, velocity;
        /// <summary>Metres above the ground: on a perch, a wall or in a flutter.</summary>
        public float height;
        /// <summary>Standing on a perch; wall when the perch is the top of a wall.</summary>
        public bool perched, wall;
        public bool running, flapping;
        /// <summary>Out of the scene (gone off on her own schedule), not drawn in flight.</summary>
        public bool away;
        /// <summary>Peck and scratch: seconds into the motion, 0 when not doing it.</summary>
        public float peck, scratch;
        /// <summary>Shares from 0 to 1: crouched, alert, sitting, drowsing at night.</summary>
        public float crouch, alert, sit, drowse;
        /// <summary>A crow: seconds from its start (negative before), its length (0 for none),
        /// whether it begins with a wing clap, and the voice's loudness now.</summary>
        public float crowAt, crowLength, crowVoice;
        public bool crowClap;
    }
}
