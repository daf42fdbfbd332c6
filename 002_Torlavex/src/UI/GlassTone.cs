/*
 * Turns probe readings into the glyph white level: Read smooths and gates the brightness, Step
 * moves the level toward that goal over time, and Level and Goal both stay 1 until the first
 * reading arrives.
 */
using UnityEngine;

namespace Torlavex.UI
{
    // How lively the white in the glyphs is, from how bright the world behind them reads. Readings are smoothed, the smoothed
    // value is only taken up once it has moved past a dead band, and the level then walks towards its goal at a fixed rate.
    public struct GlassTone
    {
        public const float Floor = 0.62f;//The level on the darkest ground.
        public const float Dark = 0.12f;//At or below this brightness the level is Floor.
        public const float Bright = 0.42f;//At or above this brightness the level is full.
        public const float DeadBand = 0.06f;
        public const float Rate = 0.05f;//Level a second.
        public const float Smooth = 3f;//Seconds.
        float mean;
        float held;
        bool read;
        float level;

        public float Level { get { return read ? level : 1; } }
        public float Goal { get { return read ? Target(held) : 1; } }

        public static float Target(float brightness)
        {
            // A brightness of 0.27, halfway from Dark to Bright, gives 0.62 + 0.5 × 0.38 = 0.81.
            return Mathf.Lerp(Floor, 1, Mathf.InverseLerp(Dark, Bright, brightness));
        }

        public void Read(float brightness, float seconds)
        {
            brightness = Mathf.Clamp01(brightness);
            if (!read)
            {
                read = true;
                // The first reading is taken up at once, with no smoothing or walk.
                mean = held = brightness;
                level = Target(held);
                return;
            }
            // Half a second between readings moves the mean about 15 percent of the way to the new
            // value, since 1 − e^(−0.5 / 3) ≈ 0.15.
            mean += (brightness - mean) * (1 - Mathf.Exp(-Mathf.Max(0, seconds) / Smooth));
            if (Mathf.Abs(mean - held) > DeadBand) held = mean;
        }

        public void Step(float seconds)
        {
            // At 0.05 a second, the walk from Floor to full takes about 7.6 seconds.
            if (read) level = Mathf.MoveTowards(level, Target(held), Rate * Mathf.Max(0, seconds));
        }

        public static float Stepped(float level)
        {
            // Rounds to steps of 0.02; for example, 0.813 becomes 0.82.
            return Mathf.Round(level * 50) / 50;
        }
    }
}
