/*
 * Holds the loader's current step name and optional progress count as static state for the loading
 * screen. Set marks every change of step on the startup timeline, and Worked keeps a thread-safe
 * counter of work that neither field shows.
 */
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex
{
    /// <summary>
    /// What the loader is waiting on right now, as one short line for the loading
    /// screen, so "stalled" can say what on.
    /// </summary>
    public static class LoadingStatus
    {
        public static string Step { get; private set; }

        /// <summary>
        /// How far through <see cref="Step"/> it is, in whatever unit makes sense
        /// there - most steps have no total and name themselves without one.
        /// </summary>
        public static long? Progress { get; private set; }

        public static void Set(string step) => Set(step, null);

        public static void Set(string step, long? progress)
        {
            // Progress is updated even when the step is unchanged, but only a new step name is
            // marked on the timeline.
            Progress = progress;
            if (step == Step) return;
            Step = step;

            // Every loading stage edge goes on the startup timeline.
            if (step != null) StartupTimeline.Mark("loading: " + step);
        }

        public static void Clear()
        {
            // Clearing marks nothing on the timeline.
            Step = null;
            Progress = null;
        }

        /// <summary>Work done that did not move <see cref="Progress"/> or
        /// <see cref="Step"/>, such as a decode. Incremented from worker threads,
        /// so a watchdog can see work that shows nowhere else.
        /// </summary>
        static long work;
        /// <summary>
        /// Interlocked.Read returns a whole 64-bit value even where reads of a long are not atomic.
        /// </summary>
        public static long Work => Interlocked.Read(ref work);
        public static void Worked(long units = 1)
        {
            // Zero and negative amounts are ignored, so the counter only grows.
            if (units > 0) Interlocked.Add(ref work, units);
        }
    }
}
