/*
 * Reads two launch options once, on first use of the class, into a variety vector plus blade and
 * clump variation vectors, and writes them as shader globals each time Apply is called. Launch
 * runs as the initializer of Vector and fills blades and clumps along the way, so Blades and
 * Clumps hold the launch values because reading any static member first runs that initializer.
 * Apply picks how much of these values a weave receives and logs the applied values once.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Torlavex.Grass
{
    /// <summary>
    /// Launch-time variety of a world's grass, shared system-wide through
    /// shader globals. On is the default; -grassVariety off zeroes the
    /// variety vector and the blade and clump variations.
    ///
    /// -grassVarietyTune sets single axes as key=value pairs, comma separated:
    ///   group, shape, canopy, mat        0..1, the variety vector
    ///   wide, tall, yellow, dark         0..2, blade variations
    ///   upright, clump, hollow, scale    0..2, clump variations
    /// </summary>
    public static class GrassVariety
    {
        /// <summary>
        /// Property IDs are looked up once, so Apply does not hash the names on every call.
        /// </summary>
        static readonly int Id = Shader.PropertyToID("_GrassVariety");
        static readonly int BladesId = Shader.PropertyToID("_GrassBladeVariety");
        static readonly int ClumpsId = Shader.PropertyToID("_GrassClumps");

        /// <summary>
        /// Set by the first Apply for a photoreal or Meadow weave, so the summary is logged once
        /// per run.
        /// </summary>
        static bool logged;
        static Vector4 blades, clumps;

        /// <summary>
        /// The blade variations, all 1 by default.
        /// </summary>
        public static Vector4 Blades => blades;

        /// <summary>
        /// The clump variations, all 1 by default.
        /// </summary>
        public static Vector4 Clumps => clumps;

        /// <summary>
        /// The variety vector: group, shape, canopy and mat.
        /// </summary>
        public static Vector4 Vector { get; } = Launch();

        static Vector4 Launch()
        {
            // An absent option counts as on; any value other than on or off is reported but also
            // treated as on, since only the exact text off gives the zero vector.
            var on = LaunchArguments.Value("-grassVariety");
            if (!string.IsNullOrEmpty(on) && on != "on" && on != "off")
                Debug.LogError($"-grassVariety {on}: use -grassVariety on or -grassVariety off.");
            var value = on == "off" ? Vector4.zero : Vector4.one;

            // Off zeroes the blade and clump variations too.
            blades = value;
            clumps = value;

            // Tuning is applied after the on/off choice, so with -grassVariety off a pair such as
            // tall=2 still raises blades.y from 0 to 2.
            var tune = LaunchArguments.Value("-grassVarietyTune");
            if (string.IsNullOrEmpty(tune)) return value;

            // blades.x wide, .y tall, .z yellow, .w dark.
            foreach (var pair in tune.Split(','))
            {
                // A pair without exactly one '=' or with an unreadable number leaves key empty,
                // which matches no case and reaches the error log; keys are trimmed and
                // lower-cased, and NumberStyles.Float accepts spaces around the number.
                var parts = pair.Split('=');
                var amount = 0f;
                var key = parts.Length == 2
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                        ? parts[0].Trim().ToLowerInvariant() : "";
                // Each parsed number is clamped twice, once for each range: tall=3 gives factor 2,
                // group=1.5 gives amount 1, and any negative value gives 0.
                var factor = Mathf.Clamp(amount, 0f, 2f);
                amount = Mathf.Clamp01(amount);
                switch (key)
                {
                    // Each matched case continues the loop, so only unmatched pairs reach the
                    // error log; a key repeated later in the list overwrites the earlier value.
                    case "wide": blades.x = factor; continue;
                    case "tall": blades.y = factor; continue;
                    case "yellow": blades.z = factor; continue;
                    case "dark": blades.w = factor; continue;
                    case "upright": clumps.x = factor; continue;
                    case "clump": clumps.y = factor; continue;
                    case "hollow": clumps.z = factor; continue;
                    case "scale": clumps.w = factor; continue;
                    case "group": value.x = amount; continue;
                    case "shape": value.y = amount; continue;
                    case "canopy": value.z = amount; continue;
                    case "mat": value.w = amount; continue;
                }
                Debug.LogError($"-grassVarietyTune {pair}: use key=value, a key of group, shape, canopy or mat and a value from 0 to 1, or of wide, tall, yellow, dark, upright, clump, hollow or scale and a value from 0 to 2.");
            }
            return value;
        }

        /// <summary>
        /// Binds the variety globals. Photoreal gets the full vector, the Meadow
        /// the vector without its canopy component, any other weave zero.
        /// </summary>
        public static void Apply(bool photoreal, bool meadow = false)
        {
            // For a Meadow weave with the default vector (1,1,1,1) the mix is (1,1,0,1); photoreal
            // wins when both flags are true.
            var mix = photoreal ? Vector
                         : meadow ? new Vector4(Vector.x, Vector.y, 0f, Vector.w) : Vector4.zero;
            Shader.SetGlobalVector(Id, mix);
            Shader.SetGlobalVector(BladesId, photoreal || meadow ? blades : Vector4.zero);
            Shader.SetGlobalVector(ClumpsId, photoreal || meadow ? clumps : Vector4.zero);
            // Read as (!photoreal && !meadow) || logged: a weave that received zeros never logs
            // and never sets the flag.
            if (!photoreal && !meadow || logged) return;
            logged = true;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Grass variety: group {0}, shape {1}, canopy {2}, mat {3}; blades wide {4}, tall {5}, yellow {6}, dark {7}; clumps upright {8}, clump {9}, hollow {10}, scale {11}; -grassVariety off turns it off.",
                mix.x, mix.y, mix.z, mix.w, blades.x, blades.y, blades.z, blades.w, clumps.x, clumps.y, clumps.z, clumps.w));
        }
    }
}
