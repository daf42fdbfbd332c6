/*
 * Reads the optional -mossTune launch argument once, parses its comma-separated key=value tokens
 * into five vectors, and pushes them to the shaders as global vectors. A key's position in Keys
 * fixes both the global it goes to and the component it fills. Tokens that are malformed, have an
 * unknown key or a value not above zero are logged and skipped. Every global is set, to zero when
 * the argument is missing.
 */
using System.Globalization;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The moss layer's tuning knobs.  The launch argument `-mossTune=key=value,key=value` sets named values above 0; every value not given stays 0, which the shaders read as their default.  The values are passed to the shaders as global vectors, four keys to a vector.</summary>
    public static class MossLayer
    {
        // The key tables - `Keys` packed four a Vector4 into `Globals`, in the same order; a token with an unknown key or a value not above 0 is reported and skipped.
        static readonly string[][] Keys = {
            new[] { "spread", "soft", "depth", "damp" },
            new[] { "bright", "sat", "sheen", "upLo" },
            new[] { "relief", "root", "toneScale", "dry" },
            new[] { "cover", "patch", "patchScale", "stoneSlope" },
            new[] { "tuft", "fringe", "rim", "lift" },
        };
        /// <summary>
        /// Entry g names the global that receives row g of Keys, so both tables must keep the same
        /// length and order.
        /// </summary>
        static readonly string[] Globals = { "_TorlavexMossTune", "_TorlavexMossLook", "_TorlavexMossLook2", "_TorlavexMossLook3", "_TorlavexMossLook4" };
        /// <summary>
        /// The flag is static, so later calls do nothing for the rest of the session.
        /// </summary>
        static bool applied;

        /// <summary>Push the tune globals once.</summary>
        public static void Apply()
        {
            if (applied) return;
            applied = true;
            var t = new Vector4[Globals.Length];
            var args = LaunchArguments.Value("-mossTune");
            if (args != null)
            {
                // Empty entries are dropped, so a trailing or doubled comma does not produce an
                // error.
                foreach (var token in args.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = token.Split('=');
                    var flat = -1;
                    // A match sets flat to g*4+k; for example, "sheen" gives 6, which fills
                    // t[1].z, the third component of _TorlavexMossLook.
                    for (var g = 0; g < Keys.Length && flat < 0; g++)
                        for (var k = 0; k < 4; k++)
                            if (kv.Length == 2 && string.Equals(Keys[g][k], kv[0].Trim(), System.StringComparison.OrdinalIgnoreCase)) { flat = g * 4 + k; break; }
                    // kv[1] is read only after a key has matched, and a match requires exactly two
                    // parts.
                    if (flat < 0 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0f)
                        Debug.LogError("-mossTune: \"" + token + "\" is not key=value with a value above 0 (0 means the default; a small value such as 0.0001 turns a term nearly off); keys: " + string.Join(", ", System.Array.ConvertAll(Keys, k => string.Join(", ", k))) + ".");
                    else t[flat / 4][flat % 4] = v;
                }
                Debug.Log("Moss layer tuning (-mossTune): " + args + ".");
            }
            for (var g = 0; g < Globals.Length; g++) Shader.SetGlobalVector(Globals[g], t[g]);
        }
    }
}
