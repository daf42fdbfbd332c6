/*
 * Decides whether developer debug labels are drawn: the harness must set Available and the stored
 * device preference must be on.
 */
using System;

namespace Torlavex.Presentation
{
    /// <summary>
    /// The developer test harness's debug information. Whether it is shown is a device
    /// preference.
    /// </summary>
    public static class DebugInfo
    {
        private const string PreferenceKey = "Torlavex.Dev.showDebugInfo";

        /// <summary>
        /// Null until first read or set; after that it is cached for the run.
        /// </summary>
        private static bool? preference;

        /// <summary>The debug labels are drawn only in the harness scene.</summary>
        public static bool Available { get; set; }

        public static bool Preference
        {
            get
            {
                if (preference.HasValue) return preference.Value;
                // Any failure reading the preference counts as off, and that result is cached.
                try { preference = DevicePrefs.GetInt(PreferenceKey, 0) != 0; }
                catch (Exception) { preference = false; }
                return preference.Value;
            }
            set
            {
                preference = value;
                // The cache is updated first, so a failed save still changes the value for this
                // run.
                try { DevicePrefs.SetInt(PreferenceKey, value ? 1 : 0); DevicePrefs.Save(); }
                catch (Exception) { }
            }
        }

        /// <summary>Whether the debug labels are drawn now.</summary>
        public static bool Shown => Available && Preference;
    }
}
