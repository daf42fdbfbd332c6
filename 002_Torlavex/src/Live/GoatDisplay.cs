/*
 * Turns view distance or on-screen density into a scale factor from 1 to 2, each through a
 * smoothstep ramp.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The goat's display scale: a little larger the further off it
    /// is, so it stays recognisable from the farm overview.</summary>
    public static class GoatDisplay
    {
        public const float FullSizeAt = 120f;
        public const float DoubleAt = 30f;

        public static float DistanceBoost(float distance, float cameraHeightAboveGround)
        {
            // Ramps from distance 30 (factor 1) to 150 (factor 2) and applies fully only when the
            // camera is 12 m or more above ground. At distance 90 and height 12 the result is 1.5.
            var distanceAmount = Mathf.Clamp01((distance - DoubleAt) / FullSizeAt);
            var heightAmount = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3f, 12f, cameraHeightAboveGround));
            return 1f + distanceAmount * distanceAmount * (3f - 2f * distanceAmount) * heightAmount;
        }

        public static float ScreenBoost(float screenPixelsPerMetre)
        {
            // Full boost at 30 pixels per metre or fewer, none at 120 or more; 75 gives 1.5.
            var amount = Mathf.Clamp01((FullSizeAt - screenPixelsPerMetre) / 90f);
            return 1f + amount * amount * (3f - 2f * amount);
        }
    }
}
