/*
 * Writes timestamped startup milestones to the log and to MemoryReport. Engine hooks mark script
 * start and scene load. Game code calls FirstWorld and Interactive, which each mark only their
 * first call, and Finished turns true once Interactive has run.
 */
using System;
using Diagnostics = System.Diagnostics;
using Debug = UnityEngine.Debug;
using RuntimeInitializeOnLoadMethodAttribute = UnityEngine.RuntimeInitializeOnLoadMethodAttribute;
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;
using Time = UnityEngine.Time;

namespace Torlavex
{
    /// The stretches of the startup, each marked in the log with the engine's real time since launch.
    public static class StartupTimeline
    {
        static bool firstWorld, interactive;

        /// Marks what just ended and how long the whole has taken by then, in the log and in the memory report.
        public static void Mark(string what)
        {
            Debug.Log($"Timeline: {Time.realtimeSinceStartupAsDouble:0.00} s, {what}.");
            MemoryReport.Mark(what);
        }

        /// The first world snapshot applied.
        public static void FirstWorld()
        {
            if (firstWorld) return;
            firstWorld = true;
            Mark("first world snapshot applied");
        }

        public static bool Finished => interactive;
        public static void Interactive(string how)
        {
            if (interactive) return;
            interactive = true;
            Mark("interactive (" + how + ")");
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void EngineStarted()
        {
            // Resets the once-only flags at each engine start so the two milestones can be marked
            // again.
            firstWorld = interactive = false;
            var elapsed = "";
            try
            {
                var started = Diagnostics.Process.GetCurrentProcess().StartTime;
                // This is the wall-clock age of the process minus the engine clock: a process
                // started 5.00 s ago, with the engine reading 3.20 s, gives 1.80 s. If the start
                // time cannot be read, the suffix stays empty.
                elapsed = $"; the process started {(DateTime.Now - started).TotalSeconds - Time.realtimeSinceStartupAsDouble:0.00} s before the engine clock";
            }
            catch (Exception) { }
            Mark("scripts start" + elapsed);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void SceneLoaded() => Mark("scene loaded");
    }
}
