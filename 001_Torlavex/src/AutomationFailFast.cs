/*
 * Watches the log during unattended player runs and quits with exit code 3 when an exception shows
 * the run is broken. Configure attaches a log listener only in a built player started with one of
 * the mode flags, and hands each exception to FatalReason. FatalReason keeps a process-wide count
 * per message header and top stack frame, so the same failure recurring is recognised. The
 * quitting flag makes the first fatal reason the only one acted on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex
{
    /// <summary>Stops an automated run the moment something it depends on breaks, instead of
    /// letting a per-frame exception fill the log until the run times out.</summary>
    public static class AutomationFailFast
    {
        /// <summary>Count of the same exception before stopping. Enough to recognise a breakage,
        /// small enough that a run cannot bury its log under repetition.</summary>
        public const int RepeatLimit = 20;

        static readonly string[] Modes = { "-windowCapture", "-captureViews", "-selfTest", "-flythrough", "-benchmark" };
        /// <summary>
        /// Occurrences per header-and-frame key, kept for the whole process until Reset clears
        /// them.
        /// </summary>
        static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        static bool quitting;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Configure()
        {
            if (Application.isEditor) return;
            string mode = null;
            foreach (var arg in Modes) if (LaunchArguments.Has(arg)) { mode = arg; break; }
            if (mode == null) return;
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                // Errors and warnings are ignored, including the fail-fast LogError below, so the
                // listener never reacts to its own message.
                if (type != LogType.Exception || quitting) return;
                string why = FatalReason(condition, stackTrace);
                if (why == null) return;
                quitting = true;
                Debug.LogError($"Automation fail-fast ({mode}): {why} Quitting with exit code 3.");
                Application.Quit(3);
            };
        }

        /// <summary>Why this exception stops the run, or null when it is not one.
        /// A missing file stops at once. RepeatLimit identical exceptions with the same top
        /// frame stop too: a per-frame loop fills the log without changing.</summary>
        public static string FatalReason(string condition, string stackTrace)
        {
            var header = (condition ?? "").Split('\n')[0];
            if (header.StartsWith("FileNotFoundException")) return "a required file is missing: " + header;
            // The top frame keeps the same message from different call sites apart: one
            // NullReferenceException thrown in two methods makes two keys.
            var frame = (stackTrace ?? "").Split('\n')[0];
            var key = header + "|" + frame;
            counts.TryGetValue(key, out int seen);
            counts[key] = seen + 1;
            // seen is 0 for a new key; the 20th identical exception brings seen + 1 up to
            // RepeatLimit and returns the reason.
            if (seen + 1 < RepeatLimit) return null;
            return $"the same exception repeated {seen + 1} times: {header} at {frame.Trim()}";
        }

        /// <summary>Clears the repeat counter.</summary>
        public static void Reset() => counts.Clear();
    }
}
