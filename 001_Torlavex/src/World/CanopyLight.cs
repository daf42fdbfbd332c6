/*
 * Builds the canopy-light settings once, when the class is first used, and publishes them as
 * global shader vectors each time Apply runs. Requested reads -canopyLight, and Launch reads
 * -canopyLightTune, passing each pair through Settings.Set for clamping. Active combines the
 * request with the tier and art style. Apply zeroes the light and floor vectors when inactive but
 * always sends both tint colours, and it logs only when the state it last logged changes.
 */
using System;
using Torlavex.Grass;
using UnityEngine;

namespace Torlavex.World
{
    // Sunlight that falls through the leaves to the forest floor. Active only on the
    // photoreal tier with the real art style: Glow gives a gentle overall rise, Tint a
    // green for the leaf light, Bounce the light thrown back from the floor, and Moss
    // where the moss begins over the slope. -canopyLight off turns it off, and the
    // light and floor terms are then zero.
    //
    // Crown (0-1) weights the direct sun on a tree's crown; -canopyLightTune
    // key=value,... tunes each value for a run.
    public static class CanopyLight
    {
        public static readonly Settings Current = Launch();

        /// <summary>
        /// Recomputed on every read, so the tier and style are checked again at each Apply; only
        /// the request is fixed when the class initialises.
        /// </summary>
        public static bool Active
        {
            get { return requested && QualityTier.Photoreal && ArtStyle.Current.Real; }
        }

        static readonly bool requested = Requested();
        /// <summary>
        /// Null until the first Apply, so that call always logs; after that a line is logged only
        /// when Active flips.
        /// </summary>
        static bool? shown;

        static bool Requested()
        {
            string value = LaunchArguments.Value("-canopyLight");
            if (!string.IsNullOrEmpty(value) && value != "on" && value != "off")
            {
                Debug.LogError("-canopyLight " + value + ": use -canopyLight on or -canopyLight off.");
            }
            // A missing or empty switch leaves the light on. Only the exact lowercase "off"
            // disables it, so a value such as "OFF" logs the error and still leaves it on.
            return value != "off";
        }

        static Settings Launch()
        {
            Settings settings = new Settings();
            string tune = LaunchArguments.Value("-canopyLightTune");
            if (string.IsNullOrEmpty(tune))
            {
                return settings;
            }
            // Each pair is handled on its own: a bad one logs and is skipped while the rest still
            // apply, and a key given twice keeps its last value. A trailing comma yields an empty
            // pair, which logs as malformed.
            foreach (string pair in tune.Split(',')) {
                string[] kv = pair.Split('=');
                float value;
                // Exactly one '=' is allowed, and the value is parsed with the invariant culture,
                // so 0.5 reads the same on every locale.
                if (kv.Length != 2
                    || !float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out value)
                    || !settings.Set(kv[0].Trim().ToLowerInvariant(), value))
                {
                    Debug.LogError("-canopyLightTune " + pair + ": use key=value with a key of glow, bounce, crown, reach, tint, grass, moss, floortint, flooralbedo.");
                }
            }
            return settings;
        }

        // Where the moss begins over the slope, from the scene's own share:
        // below it the grass carries the floor, above it the rock does.
        public static float MossThreshold(float share)
        {
            if (share <= 0f)
            {
                return 2f; // every normal (y < 2) below the range: no moss at all
            }
            if (share >= 1f)
            {
                return -1f; // every normal at or above it: no rock at all
            }
            // A cubic around the midpoint that falls steadily as share rises. The default 0.3
            // gives s = -0.2 and 0.4994 + 0.0808 + 0.0064 ≈ 0.587; 0.5 gives 0.4994; shares just
            // inside 0 and 1 approach about 0.802 and 0.197.
            float s = share - 0.5f;
            return 0.4994f - 0.4039f * s - 0.8049f * s * s * s;
        }

        // A colour blended from white by saturation and scaled to unit luminance.
        static readonly Vector3 LeafGreen = new Vector3(0.55f, 1.00f, 0.35f);
        static readonly Vector3 FloorBounce = new Vector3(0.80f, 1.00f, 0.50f);

        static Vector4 LumaOne(Vector3 colour, float saturation)
        {
            Vector3 hue = Vector3.Lerp(Vector3.one, colour, saturation);
            // Rec. 709 luma weights; dividing by the luma brings the result's own luma to exactly
            // 1. LeafGreen at full saturation has luma ≈ 0.857 and becomes about (0.64, 1.17,
            // 0.41), while saturation 0 gives plain white (1, 1, 1).
            float luma = 0.2126f * hue.x + 0.7152f * hue.y + 0.0722f * hue.z;
            return new Vector4(hue.x / luma, hue.y / luma, hue.z / luma, 0f);
        }

        static readonly int LightId = Shader.PropertyToID("_CanopyLight");
        static readonly int TintId = Shader.PropertyToID("_CanopyLightTint");
        static readonly int BounceId = Shader.PropertyToID("_CanopyLightBounce");
        static readonly int FloorId = Shader.PropertyToID("_CanopyLightFloor");

        public static void Apply()
        {
            bool active = Active;
            Settings s = Current;
            Shader.SetGlobalVector(LightId, active
                ? new Vector4(s.Glow, s.Bounce, s.Crown, s.Reach)
                : Vector4.zero);
            // Both tints are sent even when inactive; only the light and floor vectors carry the
            // off state.
            Shader.SetGlobalVector(TintId, LumaOne(LeafGreen, s.Tint));
            Shader.SetGlobalVector(BounceId, LumaOne(FloorBounce, s.Tint));
            Shader.SetGlobalVector(FloorId, active
                ? new Vector4(s.Grass, MossThreshold(s.Moss), s.FloorTint, s.FloorAlbedo)
                : Vector4.zero);
            // Keyed on tier and style alone, not on the -canopyLight request, so that switch does
            // not reach this call.
            GrassVariety.Apply(QualityTier.Photoreal && ArtStyle.Current.Real, GrassRenderer.MeadowActive);
            if (shown != active)
            {
                shown = active;
                Debug.Log(active
                    ? "Canopy light: on (" + s + "); -canopyLight off turns it off."
                    : "Canopy light: off (the photoreal look on the photoreal tier only, and not with -canopyLight off).");
            }
        }

        public sealed class Settings
        {
            public float Glow = 0.04f;
            public float Bounce = 0.02f;
            public float Crown = 1.0f;
            public float Reach = 0.10f;
            public float Tint = 1.0f;
            public float Grass = 0.8f;
            public float Moss = 0.3f;
            public float FloorTint = 0.3f;
            public float FloorAlbedo = 0.82f;

            public bool Set(string key, float value)
            {
                switch (key)
                {
                    case "glow": Glow = Mathf.Clamp(value, 0f, 1f); return true;
                    case "bounce": Bounce = Mathf.Clamp(value, 0f, 1f); return true;
                    case "crown": Crown = Mathf.Clamp01(value); return true;
                    case "reach": Reach = Mathf.Clamp(value, 0f, 1f); return true;
                    case "tint": Tint = Mathf.Clamp01(value); return true;
                    case "grass": Grass = Mathf.Clamp01(value); return true;
                    case "moss": Moss = Mathf.Clamp01(value); return true;
                    case "floortint": FloorTint = Mathf.Clamp01(value); return true;
                    // Albedo stops at 0.05 rather than 0, while every other value lies in 0 to 1.
                    // Unknown keys return false so that Launch can report them.
                    case "flooralbedo": FloorAlbedo = Mathf.Clamp(value, 0.05f, 1f); return true;
                    default: return false;
                }
            }

            public override string ToString()
            {
                // The invariant culture prints decimals with a dot, the form -canopyLightTune
                // parses.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "glow {0}, bounce {1}, crown {2}, reach {3}, tint {4}, grass {5}, moss {6}, floortint {7}, flooralbedo {8}",
                    Glow, Bounce, Crown, Reach, Tint, Grass, Moss, FloorTint, FloorAlbedo);
            }
        }
    }
}
