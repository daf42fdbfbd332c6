/*
 * Decides once per run whether the old flight controls are in use, from the launch flag unless
 * code sets the choice first; On combines that choice with the touch-layout hook. FromLaunch does
 * the parsing and can be called without touching the cached choice.
 */
using System;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>Which flight controls are in use: the old ones or the new ones.</summary>
    public static class FlightControls
    {
        /// <summary>The launch flag.</summary>
        public const string LaunchFlag = "-flightControls";

        /// <summary>
        /// Null means not decided yet; the getter fills it on the first read and never parses
        /// again.
        /// </summary>
        static bool? old;

        /// <summary>Whether the old controls are picked; read once from the launch flag unless set.</summary>
        public static bool Old
        {
            get
            {
                if (old.HasValue) return old.Value;
                // Parses whatever LaunchArguments.Value returns for the flag: "old" gives true,
                // "new" gives false, and null gives null with no problem.
                old = FromLaunch(LaunchArguments.Value(LaunchFlag), out var problem);
                // Logged only on the first read, since the result is cached below.
                if (problem != null) Debug.LogError(problem);
                // A missing or misunderstood value falls back to false, the new controls, and is
                // stored, so "-flightControls sideways" logs once and then reads false.
                return old ??= false;
            }
            // Setting this before the first read skips the launch flag entirely.
            set => old = value;
        }

        /// <summary>Whether the new controls are in use: not the old ones, and no touch layout.</summary>
        public static bool On => !Old && !TouchLayout();

        /// <summary>The flag's answer, with a problem text when the value is not understood.</summary>
        public static bool? FromLaunch(string value, out string problem)
        {
            problem = null;
            if (value == null) return null;
            // These are exact, case-sensitive matches, so "Old" or " old" count as not understood.
            if (value == "old") return true;
            if (value == "new") return false;
            problem = LaunchFlag + " " + value + ": the value must be old or new. The flight controls apply.";
            return null;
        }

        /// <summary>Whether a touch layout is under the build.</summary>
        public static Func<bool> TouchLayout = () => false;
    }
}
