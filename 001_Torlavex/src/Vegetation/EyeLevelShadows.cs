/*
 * Each call to Update blends the URP pipeline asset's shadow distance between a far range and a
 * shorter eye-level range. The blend uses the camera controller's eye-level weight, faded out as
 * the sun gets low. The same weight picks two cascades near eye level and three farther out,
 * unless -shadowCascades fixes the count and splits for the whole session. Launch options can also
 * turn the blend off and force the shadow-map size. Each asset property is written only when its
 * value differs, and the final distance is also published as a global shader float. Update ends by
 * calling SsaoTuning.Apply, which acts only on its first call.
 */
using System.Globalization;
using Torlavex.CameraControl;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Vegetation
{
    // Moves the shadow distance and cascade split with the camera: a short range
    // with a close cascade at eye level, the full range farther out.
    public static class EyeLevelShadows
    {
        private static readonly float EyeDistance = QualityTier.ShadowEye;
        public static float FarDistance = QualityTier.ShadowFar;

        // Eye-level weight at and above which two cascades are used.
        private const float TwoCascadesAbove = 0.9f;

        // And go back to three cascades once the weight drops below this.
        private const float ThreeCascadesBelow = 0.85f;

        private static readonly int ShadowDistanceId = Shader.PropertyToID("_TorlavexShadowDistance");

        /// <summary>
        /// Any value other than exactly "off", compared case-sensitively, leaves the blend on.
        /// </summary>
        public static bool Enabled = Argument("-eyeShadows") != "off";

        // Multiplies the blended shadow distance; 1 leaves it unchanged.
        public static float DistanceScale = 1f;

        // -shadowCascades N:a,b,c fixes the cascade count and splits for the whole
        // session instead of the eye-level blend in Update.
        private static bool twoCascades = false;
        public static (int, Vector3)? CascadeOverride = ParseCascades(Argument("-shadowCascades"));

        // The three-cascade split used away from eye level.
        private static readonly Vector2 DefaultSplits = new Vector2(0.04f, 0.2f);

        // -shadowMapSize: override the shadow-map resolution for every tier. Unset uses
        // the tier's resolution.
        private static readonly int MapSize = int.TryParse(Argument("-shadowMapSize"), out int size) ? size : 0;

        // Parses N:a,b,c into the cascade count and the split fractions; null for an
        // unset, invalid, or out-of-range value.
        public static (int, Vector3)? ParseCascades(string text)
        {
            // Example: "3:0.1,0.3" gives a count of 3 and splits (0.1, 0.3, 0); "2" on its own
            // gives a count of 2 with all splits at 0.
            if (string.IsNullOrEmpty(text)) return null;
            string[] colon = text.Split(':');
            if (!int.TryParse(colon[0], out int count) || count < 1 || count > 4)
            {
                Debug.LogError($"-shadowCascades: '{text}' is not N:a,b,c with N 1 to 4.");
                return null;
            }

            var splits = Vector3.zero;
            string[] fractions = colon.Length > 1 ? colon[1].Split(',') : System.Array.Empty<string>();
            // At most three fractions are read: extra ones are ignored and missing ones stay 0.
            // Only the count is range-checked; the fractions are used as given.
            for (int i = 0; i < Mathf.Min(3, fractions.Length); i++)
            {
                // Invariant, so a locale with a comma decimal separator reads the same numbers.
                if (!float.TryParse(fractions[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
                {
                    Debug.LogError($"-shadowCascades: '{text}' has a split that is not a number.");
                    return null;
                }

                splits[i] = fraction;
            }

            return (count, splits);
        }

        /// <summary>
        /// Writes only the split that matches the count: x for two cascades, x and y for three, all
        /// three values for four. A count of 1 sets no split.
        /// </summary>
        private static void SetCascades(UniversalRenderPipelineAsset pipeline, int count, Vector3 splits)
        {
            if (pipeline.shadowCascadeCount != count) pipeline.shadowCascadeCount = count;
            if (count == 2 && !Mathf.Approximately(pipeline.cascade2Split, splits.x)) pipeline.cascade2Split = splits.x;
            if (count == 3 && pipeline.cascade3Split != (Vector2)splits) pipeline.cascade3Split = splits;
            if (count == 4 && pipeline.cascade4Split != splits) pipeline.cascade4Split = splits;
        }

        private static string Argument(string name) => LaunchArguments.Value(name);

        public static void Update(Camera camera)
        {
            if (GraphicsSettings.currentRenderPipeline is not UniversalRenderPipelineAsset pipeline || camera == null) return;

            // 1 at eye level, 0 away from it.
            SiteCameraController controller = camera.GetComponent<SiteCameraController>();
            // When the blend is disabled, or the camera has no SiteCameraController, the weight is
            // 0 and the far range is used.
            float weight = Enabled && controller != null ? EyeLevel.Weight(controller.Distance) : 0f;

            // The eye-level weight fades out as the sun drops from 35 to 15 degrees.
            Light sun = RenderSettings.sun;
            // For a light pointing down, -forward.y is the sine of the sun's elevation, and the
            // clamp keeps Asin within its domain against rounding. With no sun, the height counts
            // as 90 degrees, which leaves the weight unchanged.
            float sunHeight = sun != null ? Mathf.Asin(Mathf.Clamp(-sun.transform.forward.y, -1f, 1f)) * Mathf.Rad2Deg : 90f;
            // Example: at a sun height of 25 degrees, InverseLerp gives 0.5 and SmoothStep keeps
            // it at 0.5, halving the weight. At 15 degrees or below, the weight becomes 0.
            weight *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(15f, 35f, sunHeight));

            // The Min keeps the eye-level range from exceeding the far one. Example: with
            // FarDistance 100, EyeDistance 30 and a weight of 0.5, the distance is 65 before
            // DistanceScale is applied.
            float distance = Mathf.Lerp(FarDistance, Mathf.Min(EyeDistance, FarDistance), weight) * DistanceScale;

            // Switched with hysteresis so the cascade count doesn't flicker near the threshold.
            if (weight >= TwoCascadesAbove)
            {
                // A weight from 0.85 up to just below 0.9 runs neither branch, so the previous
                // call's choice stands. The flag is static and shared by every camera passed in.
                twoCascades = true;
            }
            else if (weight < ThreeCascadesBelow)
            {
                twoCascades = false;
            }

            if (!Mathf.Approximately(pipeline.shadowDistance, distance)) pipeline.shadowDistance = distance;

            // A MapSize of 0 or less, which is what an unset or unparsable option gives, leaves
            // the tier's resolution in place.
            if (MapSize > 0 && pipeline.mainLightShadowmapResolution != MapSize) pipeline.mainLightShadowmapResolution = MapSize;

            // A launch override, when set, replaces the blended cascade split.
            if (CascadeOverride is var launchOverride && launchOverride.HasValue)
            {
                var (count, splits) = launchOverride.Value;
                SetCascades(pipeline, count, splits);
            }
            else if (twoCascades)
            {
                if (pipeline.shadowCascadeCount != 2) pipeline.shadowCascadeCount = 2;
                // The eye-level split gives the first cascade 10% of the shadow distance.
                if (!Mathf.Approximately(pipeline.cascade2Split, 0.1f)) pipeline.cascade2Split = 0.1f;
            }
            else
            {
                if (pipeline.shadowCascadeCount != 3) pipeline.shadowCascadeCount = 3;
                if (pipeline.cascade3Split != DefaultSplits) pipeline.cascade3Split = DefaultSplits;
            }

            // Published on every call, even when the asset's value did not change.
            Shader.SetGlobalFloat(ShadowDistanceId, distance);

            SsaoTuning.Apply();
        }
    }
}
