/*
 * One goat that may call, as WorldView collects them around the listener for GoatChorus and
 * Ambience.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A goat within hearing, at one moment.</summary>
    public struct GoatCaller
    {
        public IGoatCaller goat;
        public string id;
        /// <summary>The goat's voice key, which fixes its pitch and its call timings.</summary>
        public uint key;
        /// <summary>Where the goat is and its distance from the listener.</summary>
        public Vector3 at;
        public float meters;
        public bool kid, buck, eating;
        /// <summary>A kid's mother's id, and its birth in seconds.</summary>
        public string parent;
        public double born;
        public float pitch;
    }
}
