/*
 * Reports the device's thermal level on a scale from 0 (nominal) to 3 (critical). The level is
 * fixed once, when the class first initializes, from the -thermalState launch argument; without
 * that argument every read gives nominal. FromAndroid converts Android's status codes to the same
 * scale.
 */
using System;
using UnityEngine;

namespace Torlavex
{
    /// How hard the device says it is working. -thermalState forces a level for a run, since a cool device never gets there on demand; without it the
    /// game answers nominal.
    public static class ThermalState
    {
        /// The launch argument's words, in the order these levels are numbered.
        public static readonly string[] Names = { "nominal", "fair", "serious", "critical" };

        /// The level named on the command line, or none; a name that is not known is logged and refused.
        public static readonly int? Forced = Parse(LaunchArguments.Value("-thermalState"));

        /// <summary>
        /// Tries a level name first, trimmed and lowercased, so " Serious " gives 2. Then it tries
        /// a plain number from 0 to 3, so "3" gives 3. Anything else, such as "5" or "hot", is
        /// logged and gives null.
        /// </summary>
        public static int? Parse(string value)
        {
            if (value == null) return null;
            var level = Array.IndexOf(Names, value.Trim().ToLowerInvariant());
            if (level >= 0) return level;

            if (int.TryParse(value, out level) && level >= 0 && level <= Names.Length - 1) return level;

            Debug.LogError($"Thermal state: unknown -thermalState {value}. Use nominal, fair, serious or critical. Reading the device instead.");
            return null;
        }

        /// Android's own numbering: none and light are nominal, moderate is fair, severe is serious, and critical and above are critical.
        public static int FromAndroid(int status) => status <= 1 ? Nominal : status == 2 ? 1 : status == 3 ? 2 : Critical;

        /// Where a shown reading comes from: a run that named its level, or none.
        public static string Source => Forced != null ? "-thermalState" : "none on this platform (nominal)";

        /// The forced level, or nominal.
        public static int Read() => Forced ?? Nominal;

        const int Nominal = 0;
        const int Critical = 3;
    }
}
