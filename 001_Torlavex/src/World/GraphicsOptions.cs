/*
 * Builds the catalogue of graphics menu options and hands it to GraphicsMenu as its source through
 * Register. Register runs at subsystem registration and again from every public entry point, and
 * it never replaces a source that is already set. Each option wraps a read, a write and a default
 * as floats: toggles write true as 1 and read anything above .5 as on. Also holds settings read at
 * startup, namely the sun's shadow settings applied by ApplyToSun and the ground-detail switch
 * taken from the launch argument.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Torlavex.Live;
namespace Torlavex.World
{
    /// <summary>
    /// The catalogue the graphics menu is drawn from: one entry per switch and slider, with the
    /// matching launch argument, its default, and the read and write the menu uses.
    /// </summary>
    public static class GraphicsOptions
    {
        /// <summary>
        /// The sun's shadows and soft-shadow quality, applied by <see cref="ApplyToSun"/>.
        /// </summary>
        public static LightShadows SunShadows = QualityTier.SunShadows;
        public static SoftShadowQuality SoftShadows = QualityTier.SoftShadows;

        public static void ApplyToSun(Light sun)
        {
            if (sun == null) return;
            sun.shadows = SunShadows;
            // The soft-shadow setting passes through AutoQuality.SunFilter before it reaches the
            // light.
            sun.GetUniversalAdditionalLightData().softShadowQuality =
                Torlavex.World.AutoQuality.SunFilter(SoftShadows);
        }

        /// <summary>Launch-only: '-groundDetail off' turns ground detail off.</summary>
        public static bool GroundDetail = !string.Equals(LaunchArguments.Value("-groundDetail"), "off", StringComparison.OrdinalIgnoreCase);

        /// <summary>Which site the next Play builds, kept by the graphics menu.</summary>
        public static string SiteId
        {
            get => GraphicsMenu.SiteId;
            set => GraphicsMenu.SiteId = value;
        }

        /// <summary>
        /// Makes this class's catalogue the menu's source, unless one is set already.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            // Because All, Find and RestoreDefaults call this too, the catalogue is in place even
            // before the runtime hook has run.
            if (GraphicsMenu.Source == null) GraphicsMenu.Source = Build;
        }

        public static IReadOnlyList<GraphicsOption> All { get { Register(); return GraphicsMenu.All; } }
        public static GraphicsOption Find(string id) { Register(); return GraphicsMenu.Find(id); }

        public static void RestoreDefaults()
        {
            Register();
            GraphicsMenu.RestoreDefaults();
        }

        static float On(bool value) => value ? 1f : 0f;
        static bool IsOn(float value) => value > .5f;

        static GraphicsOption Toggle(string heading, string id, string label, string argument,
            string tooltip, Func<bool> get, Action<bool> set, Func<bool> fallback)
            => new GraphicsOption
            {
                Heading = heading, Id = id, Label = label, Argument = argument,
                Tooltip = tooltip, Type = GraphicsOption.Kind.Toggle,
                Get = () => On(get()),
                Set = set == null ? null : value => set(IsOn(value)),
                Default = () => On(fallback()),
            };

        static GraphicsOption Slider(string heading, string id, string label, string argument,
            string tooltip, float min, float max, float step, Func<float, string> format,
            Func<float> get, Action<float> set, Func<float> fallback)
            => new GraphicsOption
            {
                Heading = heading, Id = id, Label = label, Argument = argument,
                Tooltip = tooltip, Type = GraphicsOption.Kind.Slider,
                Min = min, Max = max, Step = step, Format = format,
                Get = get, Set = set, Default = fallback,
            };

        static List<GraphicsOption> Build()
        {
            var options = new List<GraphicsOption>
            {
                Toggle("Anti-aliasing", "taa", "Temporal anti-aliasing",
                    "-taa off|taa|stp",
                    "Temporal anti-aliasing: smooth edges and plant fades · off: SMAA" +
                    " · default: on in a window",
                    () => TemporalAntialiasing.Current != TemporalAntialiasing.Mode.Off,
                    value => TemporalAntialiasing.Set(
                        value ? LaunchArguments.Value("-taa") == "stp"
                            ? TemporalAntialiasing.Mode.Stp : TemporalAntialiasing.Mode.Taa
                            : TemporalAntialiasing.Mode.Off,
                        log: true),
                    () => TemporalAntialiasing.DefaultMode != TemporalAntialiasing.Mode.Off),

                Toggle("Wind", "wind-follows", "Wind follows the weather",
                    "-windLevel X", "Wind follows weather · off: hold the level below · no GPU cost",
                    () => SiteWind.Pinned == null, value => SiteWind.Pinned = value ? (float?)null : SiteWind.Level,
                    () => true),
            };

            // Ranges from 0 to 2.5 in steps of .05 and shows two decimals. It reads the pin when
            // set, or else the live level, and any write sets the pin.
            var wind = Slider("Wind", "wind-level", "Wind level", "-windLevel 0–2.5",
                "Wind now: 0 still, 1 trade wind, 2.5 gale · moving it pins the wind",
                0f, 2.5f, .05f, value => $"{value:0.00}",
                () => SiteWind.Pinned ?? SiteWind.Level,
                value => SiteWind.Pinned = value,
                () => SiteWind.Level);
            // Restoring defaults leaves the wind level alone; the toggle above is what clears the pin.
            wind.Restore = () => { };
            options.Add(wind);
            return options;
        }
    }
}
