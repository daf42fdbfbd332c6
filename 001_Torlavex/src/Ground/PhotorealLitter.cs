/*
 * Adds a leaf-litter layer to terrain under the photoreal look and feeds the terrain shaders its
 * textures and tuning. Launch switches are read once, at class load, into a requested flag and a
 * Settings object. Each frame Apply checks whether the feature is active, loads the three textures
 * on first need, and publishes a feature vector, the maps' means and a shape vector as shader
 * globals. A log line is written on the first frame and whenever the on or off state changes.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Torlavex.Ground
{
    /// <summary>The litter ground. Under the photoreal look the terrain draws a leaf-litter layer from three
    ///                            maps in Resources/PhotorealLitter (albedo, normal and data), with its tiling,
    ///                            depth, shadow and hue published to the shaders once a frame.</summary>
    public static class PhotorealLitter
    {
        // The feature, published once a frame: x switches it, y is the metres of texture per repeat, z the depth
        // in metres and w the trace's reach. Zero turns it off.
        static readonly int LitterId = Shader.PropertyToID("_PhotorealLitter");

        // The slope variance the ground's micro-normals carry the litter's normal with.
        const float SlopeVariance = 0.187f;

        /// <summary>The tuner's values, from -photorealLitterTune
        ///                            size=0.6,depth=0.04,reach=12,shadow=0.8,steps=12,hue=0.35 - the metres of
        ///                            texture per repeat, the depth in metres, the trace's reach, the shadow floor,
        ///                            the trace's step count and the shadow's hue. The defaults are those values.</summary>
        public sealed class Settings
        {
            /// <summary>A key and value of the tune string, clamped to its range, or false for a key it does
            ///                            not know.</summary>
            public bool Set(string key, float value)
            {
                // Keys arrive trimmed and lower-cased from Launch. Each value is clamped rather
                // than rejected, so size=10 is stored as 4.
                switch (key)
                {
                    case "size": Size = Mathf.Clamp(value, 0.1f, 4f); return true;
                    case "depth": Depth = Mathf.Clamp(value, 0f, 0.2f); return true;
                    case "reach": Reach = Mathf.Clamp(value, 1f, 60f); return true;
                    case "shadow": Shadow = Mathf.Clamp01(value); return true;
                    // Steps is rounded before clamping: 12.6 becomes 13, and 40 becomes 32.
                    case "steps": Steps = Mathf.Clamp(Mathf.Round(value), 2f, 32f); return true;
                    case "hue": Hue = Mathf.Clamp01(value); return true;
                    default: return false;
                }
            }

            /// <summary>
            /// Invariant culture keeps decimal points in the log line whatever the system locale.
            /// </summary>
            public override string ToString()
                => string.Format(CultureInfo.InvariantCulture,
                    "size {0} m, depth {1} m, reach {2} m, shadow {3}, steps {4}, hue {5}",
                    Size, Depth, Reach, Shadow, Steps, Hue);

            public float Size = 0.6f, Depth = 0.04f, Reach = 12f, Shadow = 0.8f, Steps = 12f, Hue = 0.35f;
        }

        // The maps' means, published beside the feature.
        static readonly Vector4 Mean = new Vector4(0.0654f, 0.0353f, 0.0113f, 0.775f);

        /// <summary>-photorealLitterTune size=0.6,depth=0.04,reach=12,shadow=0.8,steps=12,hue=0.35: the tuner's
        ///                            knobs, read once at load.</summary>
        public static readonly Settings Current = Launch();

        /// <summary>On unless -photorealLitter off.</summary>
        static readonly bool requested = Requested();

        /// <summary>
        /// Both flags cache the load result. After one failure, missing stops any retry for the
        /// rest of the run.
        /// </summary>
        static bool loaded, missing;
        /// <summary>
        /// Null until the first Apply, so the first frame always logs the state.
        /// </summary>
        static bool? shown;

        /// <summary>True when requested, on the photoreal tier and under a real art style.</summary>
        public static bool Active => requested && QualityTier.Photoreal && World.ArtStyle.Current.Real;

        static readonly int MeanId = Shader.PropertyToID("_PhotorealLitterMean");
        static readonly int ShapeId = Shader.PropertyToID("_PhotorealLitterShape");
        static readonly int AlbedoId = Shader.PropertyToID("_PhotorealLitterAlbedo");
        static readonly int NormalId = Shader.PropertyToID("_PhotorealLitterNormal");
        static readonly int DataId = Shader.PropertyToID("_PhotorealLitterData");
        static bool Requested()
        {
            string choice = LaunchArguments.Value("-photorealLitter");
            // An unknown value is reported but still counts as on, because only "off" disables the
            // feature.
            if (!string.IsNullOrEmpty(choice) && choice != "on" && choice != "off")
                UnityEngine.Debug.LogError($"-photorealLitter {choice}: use -photorealLitter on or "
                    + "-photorealLitter off.");
            return choice != "off";
        }

        /// <summary>Reads -photorealLitterTune; a part that is not key=value with a known key logs an error
        ///                            and is skipped.</summary>
        static Settings Launch()
        {
            var settings = new Settings();
            string tune = LaunchArguments.Value("-photorealLitterTune");
            if (string.IsNullOrEmpty(tune)) return settings;
            // Each comma-separated part is handled on its own, so one bad part does not discard
            // the others: "size=1.2,foo=3" keeps size 1.2 and logs foo.
            foreach (string part in tune.Split(','))
            {
                var pair = part.Split('=');
                // A part with no equals sign, an unparsable number or an unknown key all take this
                // error path. Keys are case-insensitive.
                if (pair.Length != 2
                    || !float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                        out float value) || !settings.Set(pair[0].Trim().ToLowerInvariant(), value))
                    UnityEngine.Debug.LogError($"-photorealLitterTune {part}: use key=value with a key of "
                        + "size, depth, reach, shadow, steps or hue.");
            }
            return settings;
        }


        static bool Load()
        {
            if (loaded) return true;
            if (missing) return false;
            var albedo = Resources.Load<Texture2D>("PhotorealLitter/moist-leaves-albedo");
            var normal = Resources.Load<Texture2D>("PhotorealLitter/moist-leaves-normal");
            var data = Resources.Load<Texture2D>("PhotorealLitter/moist-leaves-data");
            // All three maps are needed. If any is absent, none are set as globals.
            if (albedo == null || normal == null || data == null)
            {
                missing = true;
                UnityEngine.Debug.LogError("Photoreal litter: a map in Resources/PhotorealLitter is "
                    + "missing; the litter draws as on the other tiers.");
                return false;
            }
            // The textures are set as shader globals once and are not re-published on later
            // frames.
            Shader.SetGlobalTexture(AlbedoId, albedo);
            Shader.SetGlobalTexture(NormalId, normal);
            Shader.SetGlobalTexture(DataId, data);
            loaded = true;
            return true;
        }

        /// <summary>Publishes the feature to the shaders; called once a frame.</summary>
        public static void Apply()
        {
            // Load runs only when Active is true, so no texture is loaded while the feature is
            // off.
            bool on = Active && Load();
            var settings = Current;
            Shader.SetGlobalVector(LitterId,
                on ? new Vector4(1f, settings.Size, settings.Depth, settings.Reach) : Vector4.zero);
            // The mean and shape vectors are published every frame, whether or not the feature is
            // on.
            Shader.SetGlobalVector(MeanId, Mean);
            Shader.SetGlobalVector(ShapeId, new Vector4(SlopeVariance, settings.Shadow,
                settings.Steps, settings.Hue));
            // A log line is written only when the on state differs from the last one logged.
            if (shown != null && on == shown.Value) return;
            shown = on;
            UnityEngine.Debug.Log(on
                ? $"Photoreal litter: on ({settings}); -photorealLitter off turns it off."
                : "Photoreal litter: off (the photoreal look on the photoreal tier only, and not with "
                  + "-photorealLitter off).");
        }
    }
}
