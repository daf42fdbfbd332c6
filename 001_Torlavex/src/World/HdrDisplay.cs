/*
 * Asks Unity for HDR output once, on a Mac player with the fixed canvas, and each frame publishes
 * a headroom (the screen's peak over paper white), which the shaders use to stretch the tone curve
 * above its pivot. Start reads the launch options lazily on the first Apply or PaperWhite read,
 * Goal turns the output state into a target headroom, and Apply eases toward that target. FitHdr,
 * Encode and Decode are pure functions of a value and a headroom.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// Turns the display HDR on and decides what the image does with the light it is given.
    /// The fitted ACES curve maps light at or below <see cref="PivotInput"/> exactly as on SDR; only the
    /// light above that pivot is stretched so that it fills the headroom measured on this screen. The
    /// result reaches the shaders through <see cref="Shader.SetGlobalVector"/>.
    /// </summary>
    public static class HdrDisplay
    {
        /// <summary>Light at or below this is on the standard curve.</summary>
        public const float PivotInput = 0.6f;
        /// <summary>The highest headroom used, and the one assumed when the screen reports no peak.</summary>
        public const float MacCap = 4f;
        /// <summary>Nits of paper white unless -hdrPaperWhite gives another value.</summary>
        public const float DefaultPaperWhite = 100f;
        /// <summary>
        /// The value Fit approaches as its input grows: the ratio of the leading terms of its
        /// numerator and denominator.
        /// </summary>
        public const float FitLimit = 1f / 0.983729f;

        private static readonly int HdrId = Shader.PropertyToID("_TorlavexHdr");
        private static readonly int PatchId = Shader.PropertyToID("_TorlavexHdrPatch");
        private const float RiseSeconds = 0.5f;

        private static bool started;
        /// <summary>
        /// requested is cleared whenever the platform, the canvas or the screen rules HDR out, or
        /// the request throws, so Goal never reports active output after that.
        /// </summary>
        private static bool requested, flatPatch;
        private static bool wasActive;
        /// <summary>
        /// Comes from -hdrHeadroom and is clamped to 1..16, so it may be above MacCap; while it is
        /// set it is the goal even with HDR output off.
        /// </summary>
        private static float? forced;
        public static float Headroom { get; private set; } = 1f;
        private static float paperWhite = DefaultPaperWhite;
        public static float PaperWhite { get { Start(); return paperWhite; } }

        /// <summary>The fitted ACES curve.</summary>
        public static float Fit(float v) =>
            (v * (v + 0.0245786f) - 9.0537e-05f) / (v * (0.983729f * v + 0.432951f) + 0.238081f);

        /// <summary>How far the fit is stretched for this headroom; 1 is the SDR curve.</summary>
        public static float Scale(float headroom) => 1f + (headroom - 1f) / (FitLimit - Fit(PivotInput));

        /// <summary>The curve for HDR: the fit up to the pivot, and above it the fit stretched by
        /// <see cref="Scale"/> so that it meets the SDR curve at the pivot.</summary>
        public static float FitHdr(float v, float headroom)
        {
            // Below the pivot the curve is untouched. The stretched branch meets it there with
            // equal value and slope, because the inner argument moves 1/scale as fast and the rise
            // is multiplied back by scale.
            if (v <= PivotInput) { return Fit(v); }
            var scale = Scale(headroom);
            var at = Fit(PivotInput);
            // As v grows the result tends to at + scale·(FitLimit − at), which equals headroom +
            // FitLimit − 1. Example, headroom 4: Fit(0.6) ≈ 0.44 and scale ≈ 1 + 3/0.577 ≈ 6.2, so
            // the curve tops out near 4.02 instead of 1.02.
            return at + scale * (Fit(PivotInput + (v - PivotInput) / scale) - at);
        }

        /// <summary>x: headroom, y: pivot input, z: Fit(pivot input), w: scale.</summary>
        public static Vector4 ShaderVector(float headroom) =>
            headroom > 1f ? new Vector4(headroom, PivotInput, Fit(PivotInput), Scale(headroom))
                          : Vector4.zero;

        /// <summary>Leaves light below Fit(pivot) as it is and maps the range from there up to the
        /// headroom into the range up to 1; <see cref="Decode"/> undoes it.</summary>
        public static float Encode(float c, float headroom)
        {
            if (headroom <= 1f) { return c; }
            var at = Fit(PivotInput);
            // Light above the headroom is first cut to it, so [at, headroom] maps linearly onto
            // [at, 1]. Example, headroom 4 and at ≈ 0.44: 2.22 encodes to about 0.44 + 1.78 ×
            // 0.157 ≈ 0.72, and 4 or more encodes to 1.
            return c < at ? c : at + (Mathf.Min(c, headroom) - at) * ((1f - at) / (headroom - at));
        }

        public static float Decode(float e, float headroom)
        {
            if (headroom <= 1f) { return e; }
            var at = Fit(PivotInput);
            // There is no clamp here, so light that Encode cut at the headroom does not come back;
            // with no headroom, both functions pass values through unchanged.
            return e < at ? e : at + (e - at) * ((headroom - at) / (1f - at));
        }

        /// <summary>
        /// Moves the headroom toward its goal, falling at once and rising gradually, and publishes it
        /// together with the flat-patch flag to the shaders.
        /// </summary>
        public static void Apply(float deltaTime)
        {
            Start();
            var target = Goal();
            // A forced headroom, or a goal at or below the current value, is taken at once;
            // otherwise the value climbs by at most 3 per RiseSeconds, which is 6 per second, and
            // stops at the goal.
            Headroom = forced.HasValue || target <= Headroom ? target
                : Mathf.Min(target, Headroom + 3f * deltaTime / RiseSeconds);
            Shader.SetGlobalVector(HdrId, ShaderVector(Headroom));
            Shader.SetGlobalFloat(PatchId, flatPatch ? 1f : 0f);
        }

        /// <summary>
        /// Leaves the flat-patch float and the output mode as they are; the next Apply recomputes
        /// Headroom from Goal.
        /// </summary>
        public static void Off() { Headroom = 1f; Shader.SetGlobalVector(HdrId, Vector4.zero); }

        private static void Start()
        {
            if (started) { return; }
            started = true;
            requested = LaunchArguments.Value("-hdr") == "on";
            flatPatch = LaunchArguments.Has("-hdrFlatPatch");
            // Parsed with the invariant culture, so a decimal point reads the same in every
            // locale; an unparsable value leaves the option unset.
            if (float.TryParse(LaunchArguments.Value("-hdrHeadroom"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
            { forced = Mathf.Clamp(h, 1f, 16f); }
            if (float.TryParse(LaunchArguments.Value("-hdrPaperWhite"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p > 0f)
            { paperWhite = p; }
            if (!requested && !forced.HasValue && !flatPatch) { return; }
            var macPlayer = Application.platform == RuntimePlatform.OSXPlayer
                         || Application.platform == RuntimePlatform.OSXEditor;
            Debug.Log($"HDR: -hdr {(requested ? "on" : "off")}, forced headroom "
                      + (forced.HasValue ? forced.Value.ToString("0.##", CultureInfo.InvariantCulture) : "none")
                      + $", paper white {paperWhite:0} nits, flat patch {(flatPatch ? "on" : "off")}; support {SystemInfo.hdrDisplaySupportFlags}, "
                      + $"available {HDROutputSettings.main.available}, fixed canvas {UI.FixedCanvas.Active}, Mac {macPlayer}.");
            if (!requested) { return; }
            // Each failed check clears the request and logs why, and the image stays SDR.
            if (!macPlayer || !UI.FixedCanvas.Active)
            {
                Debug.LogWarning("HDR: this version shows HDR only on a Mac player with the fixed canvas; the image stays SDR.");
                requested = false; return;
            }
            if (!HDROutputSettings.main.available)
            {
                Debug.LogWarning("HDR: this screen offers no HDR output (no EDR headroom); the image stays SDR.");
                requested = false; return;
            }
            try
            {
                // Unity's automatic HDR tone mapping is turned off before the mode change is
                // requested, and the change is requested only if output is not already active.
                HDROutputSettings.main.automaticHDRTonemapping = false;
                if (!HDROutputSettings.main.active) { HDROutputSettings.main.RequestHDRModeChange(true); }
            }
            catch (Exception failure)
            {
                Debug.LogWarning($"HDR: the request to turn HDR output on failed ({failure.Message}); the image stays SDR.");
                requested = false;
            }
        }

        private static float Goal()
        {
            // Written to the fixed canvas on every call, so the canvas follows the system if it
            // turns HDR output off or on later.
            var active = requested && HDROutputSettings.main.available && HDROutputSettings.main.active;
            UI.FixedCanvas.HdrOutput = active;
            if (active != wasActive)
            {
                wasActive = active;
                if (active)
                {
                    var settings = HDROutputSettings.main;
                    Debug.Log($"HDR: output on: gamut {settings.displayColorGamut}, format {settings.graphicsFormat}, "
                              + $"paper white {settings.paperWhiteNits:0} nits (URP is given {paperWhite:0}), "
                              + $"tone-map luminance {settings.minToneMapLuminance:0.###}–{settings.maxToneMapLuminance:0} nits, "
                              + $"full frame {settings.maxFullFrameToneMapLuminance:0} nits.");
                }
                else { Debug.Log("HDR: output off."); }
            }
            // A forced headroom wins before the active check, so the shaders receive it even while
            // output is SDR.
            if (forced.HasValue) { return forced.Value; }
            if (!active) { return 1f; }
            var peak = HDROutputSettings.main.maxToneMapLuminance;
            // Example: a peak of 1600 nits over a paper white of 100 gives 16, which is cut to
            // MacCap 4; a peak of 250 nits gives 2.5; a peak of zero or less falls back to MacCap.
            return Mathf.Clamp(peak > 0 ? peak / paperWhite : MacCap, 1f, MacCap);
        }
    }
}
