using UnityEngine;

namespace Torlavex
{
    /// <summary>The CPU time this process has spent. This build has no clock for it: every
    /// reading is NaN and Available is false, so a capture must say so instead of publishing
    /// rows of NaN under CPU headers.</summary>
    public static class CpuTime
    {
        /// <summary>Whether a clock answers.</summary>
        public static bool Available => false;

        /// <summary>CPU time of the calling thread.</summary>
        public static double ThreadSeconds() => double.NaN;

        /// <summary>CPU time of the whole process, every thread included.</summary>
        public static double ProcessSeconds() => double.NaN;
    }
}
