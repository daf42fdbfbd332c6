/*
 * Decides once per run whether the fence line mark aid is on. The launch flag is checked first,
 * then the saved preference, and otherwise the aid is on. The result is cached in on. The setter
 * also saves the value, while SetForRun only replaces the cached value.
 */
using System;
using UnityEngine;
namespace Torlavex.UI
{
    /// <summary>
    /// Whether the fence line mark aid is shown.
    /// 
    /// The launch flag wins when it is given; otherwise the saved choice applies, and it is on
    /// by default. The value is read once and kept for the rest of the run.
    /// </summary>
    public static class FenceLineMark
    {
        const string PreferenceKey = "Torlavex.Dev.fenceLineMark";
        public const string LaunchFlag = "-fenceLineMark";
        static bool? on;
        public static bool On
        {
            get
            {
                if (on.HasValue) return on.Value;
                // A missing or invalid flag yields null, and an invalid one also logs the reason.
                on = FromLaunch(LaunchArguments.Value(LaunchFlag), out var problem);
                if (problem != null) UnityEngine.Debug.LogError(problem);
                if (!on.HasValue)
                {
                    // With no saved value the default is 1, so the aid is on. A preference read
                    // that throws also leaves it on.
                    try { on = DevicePrefs.GetInt(PreferenceKey, 1) != 0; }
                    catch (Exception) { on = true; }
                }
                return on.Value;
            }
            set
            {
                on = value;
                // A failed save is ignored, and the cached value still holds for this run.
                try { DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0); DevicePrefs.Save(); }
                catch (Exception) { }
            }
        }
        /// <summary>
        /// Latches the aid for the whole run without saving it, and the next read takes it even
        /// when the flag was absent.
        /// </summary>
        public static void SetForRun(bool value) { on = value; }
        /// <summary>
        /// Null when the flag is absent, so the saved choice applies. A wrong value is absent as
        /// far as this goes, with a problem for anyone who wanted a different one.
        /// </summary>
        public static bool? FromLaunch(string value, out string problem)
        {
            problem = null;
            if (value == null) return null;
            // Matching is exact, so On or ON is reported as a problem and the saved choice
            // applies.
            if (value == "on") return true;
            if (value == "off") return false;
            problem = LaunchFlag + " " + value + ": the value must be on or off. The saved choice applies.";
            return null;
        }
    }
}
