/*
 * Changes the URP ScreenSpaceAmbientOcclusion features returned by
 * AmbientOcclusionRange.WorldFeatures through reflection. It reads their private m_Settings field,
 * edits a named public field on it, and writes it back to the feature. The asset's own values are
 * captured once, before the first override, so in-app settings can restore them by passing null or
 * by reading the Asset methods. Apply reads the launch arguments on its first call only; the other
 * setters serve in-app settings. When no feature has a field, the getters fall back to defaults:
 * quality 1 and falloff 250.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    // Overrides the URP SSAO renderer feature's settings (samples, blur, the
    // after-opaque flag, falloff and strength) through reflection, from launch
    // arguments and in-app settings.
    public static class SsaoTuning
    {
        /// <summary>
        /// Set on Apply's first call, before any early return, so later calls do nothing even when
        /// no option was given.
        /// </summary>
        private static bool applied;

        // The asset's AfterOpaque value, captured once before SetAfterOpaque
        // first overrides it, so passing null restores exactly what the asset
        // shipped.
        private static bool? assetAfterOpaque;

        // The asset's intensity, captured once, so the scale always applies to what
        // the asset shipped rather than to an earlier change.
        private static float? assetIntensity;

        // Scales the intensity while AfterOpaque is explicitly turned on.
        public static float AfterOpaqueScale = 1f;

        // Null restores the asset's value; true and false turn AfterOpaque on and
        // off, refreshing the contact shading right away.
        public static void SetAfterOpaque(bool? afterOpaque)
        {
            SetAfterOpaque(afterOpaque, AfterOpaqueScale);
        }

        // Same as above, with the intensity scale given instead of read from
        // AfterOpaqueScale.
        public static void SetAfterOpaque(bool? afterOpaque, float scale)
        {
            // Every world feature gets the same value. The asset values come from the first
            // feature that has the fields, because ??= captures only once.
            foreach (var feature in AmbientOcclusionRange.WorldFeatures())
            {
                var field = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", BindingFlags.NonPublic | BindingFlags.Instance);
                object settings = field?.GetValue(feature);
                FieldInfo info = settings?.GetType().GetField("AfterOpaque", BindingFlags.Public | BindingFlags.Instance);
                if (info is null) continue;
                assetAfterOpaque ??= (bool)info.GetValue(settings);
                bool on = afterOpaque ?? assetAfterOpaque.Value;
                info.SetValue(settings, on);

                // The intensity is scaled only while AfterOpaque is explicitly on.
                var intensity = settings.GetType().GetField("Intensity", BindingFlags.Public | BindingFlags.Instance);
                if (intensity != null)
                {
                    assetIntensity ??= (float)intensity.GetValue(settings);
                    // Example: an asset intensity of 0.5 with scale 1.5 gives 0.75 after
                    // SetAfterOpaque(true); passing false or null puts back 0.5.
                    intensity.SetValue(settings, on && afterOpaque.HasValue ? assetIntensity.Value * scale : assetIntensity.Value);
                }

                // The edited settings are written back to the feature, so the change lands whether
                // GetValue handed out a shared object or a boxed copy.
                field.SetValue(feature, settings);
                // The flag is flipped and flipped back, so the feature ends in the same active
                // state it had before the settings changed.
                bool active = feature.isActive;
                feature.SetActive(!active);
                feature.SetActive(active);
            }

            // If no feature carried the field, the asset value was never captured, and a null
            // request then reports false.
            AfterOpaque = afterOpaque ?? assetAfterOpaque.GetValueOrDefault();
            ArtStyle.RefreshContact();
        }

        // The value the last SetAfterOpaque left the features in.
        public static bool AfterOpaque { get; private set; }

        // Whether SSAO was last turned on or off through SetEnabled.
        public static bool Enabled { get; private set; }

        // -ssao (on or off) wins; otherwise SSAO is on except on the mobile tier.
        private static bool LaunchEnabled()
        {
            // Any -ssao value other than off, in any letter case, counts as on.
            string ssao = Argument("-ssao");
            if (ssao is not null)
                return !string.Equals(ssao, "off", StringComparison.OrdinalIgnoreCase);
            return !QualityTier.Mobile;
        }

        // Turns the SSAO features on or off, refreshing the contact shading. The editor
        // only records the choice.
        public static void SetEnabled(bool on)
        {
            Enabled = on;
            ArtStyle.RefreshContact();
            if (Application.isEditor) return;
            // Turning off first calls AmbientOcclusionRange.Reset and then deactivates every world
            // feature; turning on only activates them.
            if (!on) AmbientOcclusionRange.Reset();
            foreach (var feature in AmbientOcclusionRange.WorldFeatures()) feature.SetActive(on);
        }

        /// <summary>
        /// Asset values keyed by field name and filled by CaptureAsset; only fields found on some
        /// feature get an entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, object> asset = new();

        // Captured once, before the first in-app override, so reverting to the asset's
        // own value doesn't depend on rebuilding the asset by hand.
        private static void CaptureAsset()
        {
            // Any entry counts as captured. If no feature exists yet, the dictionary stays empty
            // and the next call tries again.
            if (asset.Count > 0) return;
            foreach (string name in new[] { "Samples", "BlurQuality", "Falloff", "Radius", "DirectLightingStrength" })
            {
                var info = SettingInfo(name, out _, out var settings);
                if (info is not null) asset[name] = info.GetValue(settings);
            }
        }

        /// <summary>
        /// Returns the named field from the first world feature whose settings have it, with that
        /// feature and its settings as out values. All three are null when no feature has the
        /// field.
        /// </summary>
        private static FieldInfo SettingInfo(string name, out ScreenSpaceAmbientOcclusion feature, out object settings)
        {
            foreach (var world in AmbientOcclusionRange.WorldFeatures())
            {
                var field = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", BindingFlags.NonPublic | BindingFlags.Instance);
                object current = field?.GetValue(world);
                var info = current?.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (info is null) continue;
                feature = world;
                settings = current;
                return info;
            }

            feature = null;
            settings = null;
            return null;
        }

        private static void SetSetting(string name, Func<Type, object> value)
        {
            // Captured before the first write, so the dictionary holds the shipped values rather
            // than an override.
            CaptureAsset();
            foreach (var feature in AmbientOcclusionRange.WorldFeatures())
            {
                var field = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", BindingFlags.NonPublic | BindingFlags.Instance);
                object settings = field?.GetValue(feature);
                var info = settings?.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (info is null) continue;
                // value receives the field's type, so an enum field can be built with the right
                // enum type, as SetQualityIndex does.
                info.SetValue(settings, value(info.FieldType));
                field.SetValue(feature, settings);
                bool active = feature.isActive;
                feature.SetActive(!active);
                feature.SetActive(active);
            }
        }

        // 0 low, 1 medium, 2 high; URP's own enums run the other way (Low = 2).
        public static int QualityIndex(string name)
        {
            var info = SettingInfo(name, out var _, out var settings);
            // Example: a stored enum value of 2 reads as index 0, and a stored 0 reads as 2. With
            // no feature, the index is 1.
            return info is null ? 1 : 2 - Convert.ToInt32(info.GetValue(settings));
        }

        public static void SetQualityIndex(string name, int index)
        {
            // The index is clamped first, so an index of 5 stores enum value 0 and an index of -1
            // stores 2.
            SetSetting(name, type => Enum.ToObject(type, 2 - Mathf.Clamp(index, 0, 2)));
        }

        // The asset's value, captured before the first override.
        public static int AssetQualityIndex(string name)
        {
            CaptureAsset();
            // Uses the same reversal as QualityIndex, applied to the captured asset value; returns
            // 1 when nothing was captured.
            return asset.TryGetValue(name, out var value) ? 2 - Convert.ToInt32(value) : 1;
        }

        public static float Falloff()
        {
            var info = SettingInfo("Falloff", out _, out var settings);
            // Returns 250 when no feature has a Falloff field.
            return info is null ? 250f : (float)info.GetValue(settings);
        }

        public static void SetFalloff(float meters)
        {
            SetSetting("Falloff", _ => meters);
        }

        // The radius and direct lighting strength of the occlusion; null restores the
        // asset's value.
        public static void SetStyle(float? radius, float? direct)
        {
            CaptureAsset();
            // A field missing from the captured values is left as it is, even when a radius or
            // strength is given.
            if (asset.TryGetValue("Radius", out var assetRadius)) SetSetting("Radius", _ => radius ?? (float)assetRadius);
            if (asset.TryGetValue("DirectLightingStrength", out var assetDirect)) SetSetting("DirectLightingStrength", _ => direct ?? (float)assetDirect);
        }

        public static float AssetFalloff()
        {
            CaptureAsset();
            return asset.TryGetValue("Falloff", out var value) ? (float)value : 250f;
        }

        public static void Apply()
        {
            if (applied) return;
            applied = true;

            // Captured before the launch overrides, so the in-app restore paths later see the
            // shipped values.
            CaptureAsset();
            string samples = Argument("-ssaoSamples");
            string blur = Argument("-ssaoBlur");
            string afterOpaque = Argument("-ssaoAfterOpaque");
            string falloff = Argument("-ssaoFalloff");
            string ssao = Argument("-ssao");
            // The mobile tier defaults to SSAO off unless -ssao is given.
            if (ssao == null && QualityTier.Mobile)
                ssao = "off";
            // On the mobile tier, ssao is already "off" at this point, so that tier always counts
            // as overridden.
            bool overridden = samples != null || blur != null || afterOpaque != null || falloff != null || ssao != null;
            // With no option given, nothing is changed or logged.
            if (!overridden) return;

            // Every override lands on each world SSAO feature.
            foreach (var feature in AmbientOcclusionRange.WorldFeatures())
            {
            var field = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", BindingFlags.NonPublic | BindingFlags.Instance);
            object settings = field?.GetValue(feature);
            if (settings is null) continue;

            void Set(string fieldName, string value)
            {
                var info = settings.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
                // An option that was not given, or is empty, leaves its field at the asset value.
                if (info is null || string.IsNullOrEmpty(value)) return;
                // Normalizes letter case, so "HIGH" and "high" both become "High". A name that
                // matches no enum member leaves the field at the asset value.
                string name = char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
                if (Enum.TryParse(info.FieldType, name, out object parsed))
                    info.SetValue(settings, parsed);
            }

            Set("Samples", samples);
            Set("BlurQuality", blur);
            if (afterOpaque != null)
            {
                // Written back first so that SetAfterOpaque, which reads each feature's settings
                // itself, sees the samples and blur set above. The settings are read again
                // afterwards, so the final write carries the AfterOpaque and intensity that
                // SetAfterOpaque set rather than the earlier copy.
                field.SetValue(feature, settings);
                // Only "1" turns AfterOpaque on; any other value restores the asset's value.
                // SetAfterOpaque covers every world feature, so with several features it runs once
                // per feature here.
                SetAfterOpaque(afterOpaque == "1" ? true : null);
                settings = field.GetValue(feature);
            }
            // A falloff that does not parse as an invariant-culture number is skipped without a
            // message.
            if (falloff != null && float.TryParse(falloff, NumberStyles.Float, CultureInfo.InvariantCulture, out float falloffMeters))
                (settings.GetType().GetField("Falloff", BindingFlags.Public | BindingFlags.Instance))?.SetValue(settings, falloffMeters);

            field.SetValue(feature, settings);

            // Only "off", in any letter case, deactivates the feature; other values leave its
            // active state as it was.
            if (string.Equals(ssao, "off", StringComparison.OrdinalIgnoreCase))
                feature.SetActive(false);

            // Logged once per feature, with "(asset)" shown for each option left at the asset
            // value.
            Debug.Log($"SSAO: samples {samples ?? "(asset)"}, blur {blur ?? "(asset)"}, after opaque {afterOpaque ?? "(asset)"}, falloff {falloff ?? "(asset)"}, {ssao ?? "on"}.");
            }
        }

        private static string Argument(string name)
        {
            return Torlavex.LaunchArguments.Value(name);
        }
    }
}
