/*
 * Holds one crow: the chicken, the crow number, when it starts and how long it lasts. The clip
 * name comes from RoosterVoice.ClipName for that number.
 */
using System;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    public struct Crow
    {
        public int chicken, number;
        public double start;
        public float length;
        public bool clap;
        public string why;
        public bool local;
        public string Clip => RoosterVoice.ClipName(number);
        /// <summary>
        /// Matches on chicken, number and start only; length, clap, why and local are ignored.
        /// </summary>
        public bool Same(Crow other)
            => chicken == other.chicken && number == other.number && Math.Abs(start - other.start) < 1e-6;
        /// <summary>
        /// Start 10 and length 2 give the window [8.8, 12.5).
        /// </summary>
        public bool Showing(double t) => t >= start - 1.2f && t < start + length + 0.5;
    }
}
