/*
 * Builds weather and render settings from the "weather" section of a site's override document. It
 * chooses a preset by the requested name or by the document default, and copies each preset value
 * through reflection into the public float field of the same name. Set applies NAME=NUMBER nudges
 * afterwards, and Describe lists the float fields that differ from a fresh instance, so the
 * defaults live only in the field initialisers. Every public float field is at once a legal preset
 * key, a Set target and a Describe entry. PresetsFor lists a site's preset names and default,
 * cached per site.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// The day's weather and render settings: the cloud layer, the light, the
    /// sky ground colour and the haze. A site's override document carries its
    /// weather presets; a site without them gets the default values.
    /// </summary>
    public sealed class SiteWeather
    {
        /// <summary>The hour of day to arrive at, when the document sets one.</summary>
        public float? ArrivalHour;

        /// <summary>
        /// Being a public float, this field can be set by presets and by Set, and it defaults to 0.
        /// </summary>
        public float morningWarmth;

        /// <summary>The default values: the look a site naming no preset gets.</summary>
        public static SiteWeather Default => new();

        /// <summary>
        /// The three-argument Color constructor gives alpha 1.
        /// </summary>
        public Color DayHaze => new(hazeRed, hazeGreen, hazeBlue);

        public Color SkyGround => new(skyGroundRed, skyGroundGreen, skyGroundBlue);

        /// <summary>
        /// A site's own presets, or the default values with a log line when the
        /// site has none: a -weather flag should not be silently ignored.
        /// </summary>
        public static SiteWeather Load(string siteId, string requested = null)
        {
            // This is the same path SiteOverrides.PathOf builds, and reading it through
            // SiteOverrides.Read shares that file's cached parse.
            var file = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", siteId + ".json");
            if (string.IsNullOrEmpty(siteId) || !File.Exists(file)) return Fallback(siteId, requested);
            return FromJson(SiteOverrides.Read(file), file, requested);
        }

        static SiteWeather Fallback(string siteId, string requested)
        {
            // No warning is logged when nothing or "default" was asked for, since the default
            // values are then the expected result.
            if (!string.IsNullOrEmpty(requested) && requested != "default")
                Debug.LogWarning($"Weather: {siteId} has no weather presets, so -weather {requested} does nothing.");
            return Default;
        }

        /// <summary>
        /// A document's preset by name, or its default, or the default values
        /// when it has no "weather" key at all. Every value in a preset is a
        /// render setting this class knows, as a number: a key it does not
        /// recognise is almost always a typo that would otherwise fall back with
        /// nothing said.
        /// </summary>
        public static SiteWeather FromJson(JObject document, string path, string requested = null)
        {
            // A document with no weather section reports its own siteId field, which may be
            // absent, in the warning.
            if (document["weather"] is not JObject weather) return Fallback((string)document["siteId"], requested);
            var presets = weather["presets"] as JObject
                ?? throw new InvalidDataException($"{path}: \"weather\" needs a \"presets\" object.");
            // With no request, the document's default is used. An explicit "default" is also
            // mapped to it, so if the document default is "storm", requesting "default" gives
            // "storm".
            var name = string.IsNullOrEmpty(requested) ? (string)weather["default"] : requested;
            if (name == "default") name = (string)weather["default"];
            if (name == null || presets[name] is not JObject preset)
            {
                var names = string.Join(", ", PresetNames(presets));
                if (!string.IsNullOrEmpty(requested))
                {
                    // Not silence, and not a crash during a session that may be
                    // generating a season's photos.
                    Debug.LogWarning($"Weather: no preset '{requested}' in {path}. Presets: {names}. Using the site default.");
                    // This retry runs with no request, so it either returns the document default
                    // or throws below. The recursion is therefore at most one level deep.
                    return FromJson(document, path, null);
                }
                throw new InvalidDataException($"{path}: the weather default '{name}' is not one of the presets ({names}).");
            }
            // The name is kept so that Describe and the log can say which preset the values came
            // from.
            var day = new SiteWeather { name = name };
            // Integer and float tokens are both accepted. Mathf.Repeat wraps the value into 0 to
            // 24, so 25 becomes 1 and -1 becomes 23.
            if (weather["arrivalHour"] is JValue { Type: JTokenType.Integer or JTokenType.Float } hour)
                day.ArrivalHour = Mathf.Repeat((float)hour, 24f);
            else if (weather["arrivalHour"] != null)
                throw new InvalidDataException($"{path}: \"weather\" \"arrivalHour\" must be a number of hours.");
            foreach (var property in preset.Properties())
            {
                // The keys "note" and "source" are free text in the preset and are never treated
                // as settings.
                if (property.Name is "note" or "source") continue;
                var field = typeof(SiteWeather).GetField(property.Name, BindingFlags.Public | BindingFlags.Instance);
                // The name field is a string and ArrivalHour is a float?, so neither passes this
                // check and neither can be set from a preset.
                if (field == null || field.FieldType != typeof(float))
                    throw new InvalidDataException($"{path}: weather preset '{name}' has an unknown setting '{property.Name}'.");
                field.SetValue(day, (float)property.Value);
            }
            return day;
        }

        /// <summary>
        /// NAME=NUMBER pairs for any public float field - a fine tune without
        /// editing the preset, applied in order.
        /// </summary>
        public void Set(string text)
        {
            // Empty or blank text changes nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(text)) return;
            // Pairs are separated by commas, for example "sunScale=1.2,cloudDensity=0.6". The
            // number is parsed with the invariant culture, so its decimal point is always '.'.
            foreach (var pair in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=');
                var field = parts.Length == 2 ? typeof(SiteWeather).GetField(parts[0].Trim(), BindingFlags.Public | BindingFlags.Instance) : null;
                // Text such as "a=1=2" or a pair without '=' is rejected by the length check, and
                // parts[1] is only read once that check has passed. The name is trimmed, and
                // NumberStyles.Float allows spaces around the number.
                if (field == null || field.FieldType != typeof(float) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    throw new ArgumentException($"-weatherSet: '{pair}' is not NAME=NUMBER for a weather setting.");
                // Pairs apply left to right, so a later pair naming the same field wins.
                field.SetValue(this, value);
            }
            // The log lists every value that differs from the defaults, not only the values nudged
            // here.
            Debug.Log($"Weather after -weatherSet: {Describe()}");
        }

        static IEnumerable<string> PresetNames(JObject presets)
        {
            // Names come out in the order the document lists them.
            foreach (var property in presets.Properties()) yield return property.Name;
        }

        /// <summary>
        /// One site's preset names, cached so the override document is not
        /// looked up on every call.
        /// </summary>
        static readonly Dictionary<string, (string[] names, string fallback)> presetLists = new();

        public static (string[] names, string fallback) PresetsFor(string siteId)
        {
            // A null id shares the empty-string entry. Nothing shown clears this cache, and unlike
            // SiteOverrides.Read it does not notice a changed file.
            var key = siteId ?? "";
            if (presetLists.TryGetValue(key, out var list)) return list;
            var value = (new[] { "default" }, "default");
            var file = Path.Combine(StreamingFiles.Root, "Torlavex", "SiteOverrides", key + ".json");
            // A weather section without a presets object yields the single "default" entry here,
            // whereas FromJson throws for the same document.
            if (!string.IsNullOrEmpty(siteId) && File.Exists(file)
                && SiteOverrides.Read(file)["weather"] is JObject weather && weather["presets"] is JObject presets)
                value = (new List<string>(PresetNames(presets)).ToArray(), (string)weather["default"] ?? "default");
            return presetLists[key] = value;
        }

        /// <summary>Every value that differs from the defaults: the log's answer to "what changed".</summary>
        public string Describe()
        {
            // A fresh instance holds the initialiser values, which are what every field is
            // compared against.
            var baseline = Default;
            var changed = new List<string>();
            foreach (var field in typeof(SiteWeather).GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.FieldType == typeof(float) && !Mathf.Approximately((float)field.GetValue(this), (float)field.GetValue(baseline)))
                    changed.Add($"{field.Name}={((float)field.GetValue(this)).ToString("0.###", CultureInfo.InvariantCulture)}");
            // The result reads, for example, "storm: cloudDensity=0.8, sunScale=1.2".
            return name + (changed.Count > 0
                ? ": " + string.Join(", ", changed)
                : " (the game's original weather)");
        }

        // The preset the values came from; a -weatherSet nudge keeps it.
        public string name = "default";

        /// <summary>
        /// These and all the floats below are preset keys, and each initialiser is the default that
        /// Describe compares against.
        /// </summary>
        public float dayKey = 1;
        public float sunScale = 1f;
        public float shadowStrength = 0.9f;
        public float ambientBoost = 1f;

        // Cloud layer. density/shape/erosion set the coverage-driven look,
        // cloudBottom/Range the band height. cloudShadowOpacity darkens the
        // shadow the clouds cast, cloudAmbient the ambient sky scattering,
        // cloudMultiScattering the self-shading.
        public float cloudDensity = 0.4f, cloudShape = 0.93f, cloudShapeScale = 5.5f, cloudErosion = 0.8f;
        public float cloudBottom = 800, cloudRange = 1800, cloudShadowOpacity = 0.45f, cloudAmbient = 1.5f;
        public float cloudMultiScattering = 0.85f, cloudSpeed = 18;
        public float cloudSunLight = 1;

        /// <summary>The sky's ground colour.</summary>
        public float skyGroundRed = 0.12f;
        public float skyGroundGreen = 0.1f;
        public float skyGroundBlue = 0.09f;

        // Depth haze.
        public float hazeMeanFreePath = 18000, hazeMaxHeight = 1800;

        /// <summary>Where the graded haze starts and how far it runs.</summary>
        public float gradeHazeStart = 600, gradeHazeLength = 9000;

        /// <summary>How strong the graded haze is, near and far.</summary>
        public float gradeHazeAmount = 0.35f, gradeHazeFar = 0.25f;

        /// <summary>The haze colour.</summary>
        public float hazeRed = 0.5f, hazeGreen = 0.62f, hazeBlue = 0.78f;
    }
}
