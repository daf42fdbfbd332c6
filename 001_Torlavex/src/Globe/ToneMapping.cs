/*
 * Converts a display colour to linear scene light by linearising it, optionally dividing by camera
 * scale, applying a matrix, inverting the curve per channel, and converting back. It can then
 * compress luminance above a threshold before dividing by exposure and re-encoding to gamma. The x
 * components of Camera and Day switch their stages on.
 */
using UnityEngine;

namespace Torlavex.Globe
{
    public static class ToneMapping
    {
        public static Vector3 Day;
        public static Color Untonemapped(Color srgb, float exposure)
        {
            // Returns the positive root of l·x² + m·x + n = 0. Capping the input at 0.999 keeps l
            // positive, and the discriminant is floored at zero.
            float Solve(float value)
            {
                value = Mathf.Min(value, 0.999f);
                float l = 1 - 0.983729f * value;
                float m = 0.0245786f - 0.432951f * value;
                float n = -9.0537e-5f - 0.238081f * value;
                return (-m + Mathf.Sqrt(Mathf.Max(m * m - 4 * l * n, 0f))) / (2 * l);
            }
            Color rec2020 = srgb.linear;
            if (Camera.x > 0)
            {
                rec2020 = new Color(rec2020.r / Camera.y, rec2020.g / Camera.y, rec2020.b / Camera.y, rec2020.a);
            }
            Vector3 aces2015 = new Vector3(
                0.643038f * rec2020.r + 0.311187f * rec2020.g + 0.045775f * rec2020.b,
                0.059269f * rec2020.r + 0.931436f * rec2020.g + 0.009295f * rec2020.b,
                0.005962f * rec2020.r + 0.063929f * rec2020.g + 0.930118f * rec2020.b);
            Vector3 unflattened = new Vector3(
                Solve(aces2015.x),
                Solve(aces2015.y),
                Solve(aces2015.z));
            Vector3 reverted = new Vector3(
                1.76474075f * unflattened.x - 0.675777799f * unflattened.y - 0.0889629105f * unflattened.z,
                -0.147028001f * unflattened.x + 1.16025198f * unflattened.y - 0.0132240271f * unflattened.z,
                -0.0363369994f * unflattened.x -0.162436005f * unflattened.y + 1.19877303f * unflattened.z);
            // The floor keeps the final divisions away from zero.
            float normalizedExposure = Mathf.Max(exposure / 0.6f * (Camera.x > 0 ? Camera.x : 1), 0.0001f);
            // Negative channels left by the matrix are zeroed before luminance is taken.
            reverted = Vector3.Max(reverted, Vector3.zero);
            if (Day.x > 0)
            {
                float luminance = 0.2126f * reverted.x + 0.7152f * reverted.y + 0.0722f * reverted.z;
                // Only the excess over Day.z is reshaped, into the root of a·d² + b·d −
                // excess·Day.y = 0. For example, with Day (1,1,0.5) and luminance 1.5, the excess
                // is 1, a is 2 and b is 0, so d ≈ 0.707 and luminance becomes about 1.207.
                float modifier = luminance - Day.z;
                if (modifier > 0)
                {
                    float a = 1 + Day.x;
                    float b = Day.y - modifier;
                    float delta = (-b + Mathf.Sqrt(b * b + 4 * a * modifier * Day.y)) / (2 * a);
                    reverted *= (Day.z + delta) / luminance;
                }
            }
            return new Color(reverted.x / normalizedExposure, reverted.y / normalizedExposure, reverted.z / normalizedExposure, 1).gamma;
        }
        /// <summary>
        /// Defaults to (0,1), which leaves camera scaling off.
        /// </summary>
        public static Vector2 Camera = Vector2.up;
    }
}
