/*
 * Measures each frame's main-thread time by inserting two extra systems into the engine's player
 * loop. Begin goes right after the presentation wait in TimeUpdate and records a Stopwatch
 * timestamp; End is appended to PostLateUpdate and turns that timestamp into a frame time. Install
 * runs once after the first scene loads: it edits a copy of the current loop and then hands that
 * copy back to the engine. Begin and End share frameStart, and End clears it, so each End needs a
 * fresh Begin. End uses the per-thread CPU reading and falls back to the timestamp span when that
 * reading is NaN.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using Debug = UnityEngine.Debug;

namespace Torlavex
{
    /// <summary>Main-thread work per frame.
    /// The span runs from the Begin point, right after the wait for the last presentation in TimeUpdate,
    /// to the End point at the end of PostLateUpdate.
    /// Installed on demand: only when perf logging is wanted, and not in the Editor.</summary>
    public static class MainThreadWork
    {
        // The engine's wait for the last presentation; the Begin point goes right after it.
        const string WaitSystem = "WaitForLastPresentationAndUpdateTime";

        /// <summary>
        /// Stopwatch timestamp set by Begin; zero means no Begin is pending.
        /// </summary>
        static long frameStart;
        static double lastMs;
        /// <summary>
        /// Stays NaN until the first CPU reading, so the first End only seeds it.
        /// </summary>
        static double lastCpu = double.NaN;

        public static bool Installed { get; private set; }

        /// <summary>The main-thread time of the last measured frame, in milliseconds. This is the difference of the per-thread CPU clock
        /// between consecutive End points. Where that clock is unavailable, it is the wall-clock span from Begin to End.</summary>
        public static double LastMs => lastMs;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The standalone player measures the frames; the Editor renders through the scene view cameras, and its "frames" mean nothing.
            if (!Application.isPlaying || Application.isEditor)
                return;

            // Only when perf logging is wanted (no per-frame cost while off).
            if (!PerfLog.Wanted)
                return;

            var root = PlayerLoop.GetCurrentPlayerLoop();
            var phases = root.subSystemList;
            var instrumented = false;

            for (var i = 0; i < phases.Length; i++)
            {
                var phase = phases[i];
                var subsystems = phase.subSystemList ?? Array.Empty<PlayerLoopSystem>();
                var name = phase.type?.Name;

                if (name == "TimeUpdate")
                {
                    // First after the wait for the last presentation: the measured span starts where the frame's work begins.
                    var wait = Array.FindIndex(subsystems, s => s.type?.Name == WaitSystem);
                    // If the wait system is absent, FindIndex gives -1 and the insert index
                    // becomes 0, so Begin runs first in TimeUpdate.
                    var updated = new List<PlayerLoopSystem>(subsystems);
                    updated.Insert(wait + 1, new PlayerLoopSystem { type = typeof(MainThreadWork), updateDelegate = Begin });
                    phase.subSystemList = updated.ToArray();
                    instrumented = true;
                }
                else if (name == "PostLateUpdate")
                {
                    // Last in PostLateUpdate: after the rest of the frame's work.
                    var updated = new List<PlayerLoopSystem>(subsystems) { new PlayerLoopSystem { type = typeof(MainThreadWork), updateDelegate = End } };
                    phase.subSystemList = updated.ToArray();
                }

                // PlayerLoopSystem is a struct, so the edited copy must be written back into the
                // array.
                phases[i] = phase;
            }

            // Without Begin there would be no timestamps, so the engine's loop is left untouched.
            if (!instrumented)
            {
                Debug.LogWarning("Main-thread work: the player loop has no TimeUpdate phase; frame work is not measured.");
                return;
            }

            root.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(root);
            Installed = true;
        }

        static void Begin() => frameStart = Stopwatch.GetTimestamp();

        static void End()
        {
            // An End with no Begin since the previous End is ignored.
            if (frameStart == 0)
                return;

            // Ticks are in Stopwatch units; with a Frequency of 10,000,000, a span of 160,000
            // ticks is 16 ms.
            var ticks = Stopwatch.GetTimestamp() - frameStart;
            frameStart = 0;
            var cpu = CpuTime.ThreadSeconds();

            if (!double.IsNaN(cpu))
            {
                // The per-thread CPU clock is differenced between consecutive End points:
                // what the thread burns - preemption by other threads (which wall clock adds in) does not count.
                if (!double.IsNaN(lastCpu))
                    lastMs = (cpu - lastCpu) * 1000.0;
                // For example, readings of 2.500 s and then 2.516 s give LastMs = 16 ms; the first
                // reading only seeds lastCpu and leaves LastMs at 0.
                lastCpu = cpu;
            }
            else
            {
                // Without a per-thread clock, the wall-clock span from Begin to End.
                lastMs = ticks * 1000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>The clock behind LastMs: CPU time where it is available, otherwise wall clock.</summary>
        public static string Source => CpuTime.Available ? "CPU time" : "wall clock";
    }
}
