/*
 * Combines the player's chosen fraction, stored in DevicePrefs and snapped to 100, 75 or 50 %,
 * with thermal and per-visit scales into one effective factor. Apply pushes that factor either to
 * the fixed canvas as a pixel size or into URP's renderScale. applied remembers which factor is
 * already inside renderScale so it can be divided out on the next call, and PipelineReset sets it
 * back to 1 after the asset is rebuilt.
 */
using System;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    /// <summary>
    /// One size that every tier renders the world at, as a fraction of its own usual size: 100 % is
    /// exactly what that tier did before, 75 % softens it and saves GPU time, 50 % cuts nearly four
    /// times of the work - and the UI stays sharp, because the picture is upscaled rather than the
    /// controls.
    /// </summary>
    public static class RenderSizeSetting
    {
        const string Key = "renderSize.fraction";
        public static readonly float[] Choices = { 1f, 0.75f, 0.5f };

        /// <summary>
        /// The stored fraction is read lazily, on the first access to Fraction.
        /// </summary>
        static float? fraction;
        /// <summary>
        /// The effective factor currently multiplied into urp.renderScale.
        /// </summary>
        static float applied = 1f;
        /// <summary>A further scale for thermal conditions; 1 while nothing binds.</summary>
        public static float ThermalScale { get; private set; } = 1f;
        /// <summary>A further scale for the loaded world during a visit; 1 while nothing binds.</summary>
        public static float VisitScale { get; private set; } = 1f;
        /// <summary>
        /// For example, 0.75 × 0.5 × 1 gives 0.375.
        /// </summary>
        static float Effective => Fraction * ThermalScale * VisitScale;

        public static void SetVisitScale(float scale)
        {
            // The value is clamped to 25–100 %, and an unchanged value skips Apply.
            scale = Mathf.Clamp(scale, 0.25f, 1f);
            if (Mathf.Approximately(scale, VisitScale)) return;
            VisitScale = scale;
            Apply();
            Debug.Log($"Render size: {scale * 100f:0} % of the chosen size for this visit.");
        }

        public static float Fraction => fraction ?? (fraction = Snap(DevicePrefs.GetFloat(Key, 1f))).Value;

        public static void SetThermalScale(float scale)
        {
            scale = Mathf.Clamp(scale, 0.25f, 1f);
            if (Mathf.Approximately(scale, ThermalScale)) return;
            ThermalScale = scale;
            Apply();
        }

        public static event Action Changed;

        public static float Snap(float value)
        {
            // Matching is within 0.01, so 0.745 becomes 0.75, while 0.6 matches nothing and
            // becomes 1.
            foreach (float choice in Choices) if (Mathf.Abs(choice - value) < 0.01f) return choice;
            return 1f;
        }

        public static void Set(float value)
        {
            value = Snap(value);
            // Writing, applying and the Changed event happen only when the snapped value differs.
            if (Mathf.Approximately(value, Fraction)) return;
            fraction = value;
            DevicePrefs.SetFloat(Key, value);
            DevicePrefs.Save();
            Apply();
            Debug.Log($"Render size: {value * 100f:0} %.");
            // Changed fires only for the player's fraction; thermal and visit scales do not raise
            // it.
            Changed?.Invoke();
        }

        public static void Apply()
        {
            if (FixedCanvas.Active)
            {
                // The canvas renders the world at its usual size times the effective fraction.
                Vector2Int usual = FixedCanvas.UsualRenderSize;
                // A usual size of 3072×1728 at an effective 0.75 gives 2304×1296.
                FixedCanvas.SetRenderSize(new Vector2Int(
                    Mathf.RoundToInt(usual.x * Effective),
                    Mathf.RoundToInt(usual.y * Effective)));
                applied = Effective;
                return;
            }
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                // With renderScale 1.2, applied 0.75 and effective 0.5, the result is 1.2 / 0.75 ×
                // 0.5 = 0.8.
                float baseScale = urp.renderScale / applied;
                urp.renderScale = Mathf.Clamp(baseScale * Effective, 0.1f, 2f);
                applied = urp.renderScale / baseScale;
                TemporalAntialiasing.ApplyPipeline(urp);
                return;
            }
            // applied is updated even when no URP asset is current.
            applied = Effective;
        }

        /// <summary>The pipeline asset was just (re)built at its own scale, so the next Apply starts
        /// from 1 rather than dividing out the previous fraction.</summary>
        public static void PipelineReset() => applied = 1f;

        /// <summary>Whether to suggest a smaller render size: the world is still slow, the suggestion
        /// has not been shown, this is not a self-test, and the size is above 50 %.</summary>
        public static bool ShouldSuggest(bool stillSlow, float fraction, bool shown, bool selfTest)
            => stillSlow && !shown && !selfTest && fraction > 0.51f;

        /// <summary>
        /// At 100 % the suggestion is 75 %, and at 75 % it is 50 %.
        /// </summary>
        public static string Suggestion(float fraction) =>
            $"Running slow here. Settings › Render size: {(fraction > 0.76f ? 75 : 50)} %.";
    }
}
