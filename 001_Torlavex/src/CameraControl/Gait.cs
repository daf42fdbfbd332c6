/*
 * Maps ground speed to step timing by looking up a fixed speed-sorted table, with straight-line
 * interpolation between rows and clamping beyond its ends. StepLength divides speed by cadence and
 * is what GroundWalk.Stride uses to space foot plants. Flight is always zero at walking speeds.
 * Level and Pitch are separate two-piece curves for visuals.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// How a step is laid out by how fast the body is travelling: a table of speed (m/s), cadence
    /// (steps per second) and the share of a cycle each foot is on the ground, interpolated by
    /// speed. Below WalkTop the body walks; at and above it, it runs.
    /// </summary>
    public static class Gait
    {
        public const float WalkTop = 2.0f;  // m/s - the walk tops out here

        // speed (m/s), cadence (steps/s), contact ground time (share of a cycle), slowest first.
        static readonly (float s, float cad, float contact)[] Rows =
        {
            (1.20f, 1.90f, 0.620f),
            (1.40f, 1.95f, 0.600f),
            (2.00f, 2.20f, 0.320f),
            (3.00f, 2.80f, 0.289f),
            (4.00f, 2.98f, 0.258f),
            (5.00f, 3.23f, 0.236f),
            (7.50f, 4.57f, 0.134f),
            (8.00f, 4.65f, 0.114f),
            (9.71f, 4.71f, 0.097f),
            (12.40f, 4.49f, 0.091f),
        };

        /// <summary>
        /// The rows must stay sorted by speed. For example, 2.5 m/s falls between the 2.0 and 3.0
        /// rows with t = 0.5, giving a cadence of 2.5. Speeds past either end take that end row's
        /// value.
        /// </summary>
        static float At(float speed, System.Func<(float s, float cad, float contact), float> col)
        {
            if (speed <= Rows[0].s) return col(Rows[0]);
            for (int i = 1; i < Rows.Length; i++)
            {
                if (speed <= Rows[i].s)
                {
                    float t = (speed - Rows[i - 1].s) / (Rows[i].s - Rows[i - 1].s);
                    return Mathf.Lerp(col(Rows[i - 1]), col(Rows[i]), t);
                }
            }
            return col(Rows[Rows.Length - 1]);
        }

        /// <summary>Cadence (steps per second) at this pace (m/s), interpolated from the table.</summary>
        public static float Cadence(float speed) => At(speed, r => r.cad);

        /// <summary>Ground travelled between one foot plant and the next.</summary>
        public static float StepLength(float speed) { float v = Mathf.Max(speed, Rows[0].s); return v / Cadence(v); }

        /// <summary>Each foot's share of the cycle on the ground (the rest is the other foot's step).</summary>
        public static float Contact(float speed) => At(speed, r => r.contact);

        /// <summary>Both feet in the air between plants, from the cadence and the ground time.</summary>
        public static float Flight(float speed)
        {
            // At 3 m/s this gives 1/2.8 − 0.289 ≈ 0.068.
            if (speed < WalkTop) return 0f;
            return Mathf.Max(0f, 1f / Cadence(speed) - Contact(speed));
        }

        /// <summary>
        /// The same threshold Flight uses, so a speed of exactly 2.0 already counts as running.
        /// </summary>
        public static bool Running(float speed) => speed >= WalkTop;

        /// <summary>Visual jump height factor for a given speed: 0.65 at a slow walk, rising to 1 at
        /// 4 m/s, then on to 1.35 at a sprint.</summary>
        public static float Level(float speed)
        {
            // InverseLerp clamps, so speeds below 1.4 give 0.65 and speeds above 12 give 1.35. At
            // 2.7 m/s, t = 0.5 gives 0.825. Both pieces meet at 1.0 at 4 m/s.
            if (speed < 4f) return Mathf.Lerp(0.65f, 1.00f, Mathf.InverseLerp(1.4f, 4f, speed));
            return Mathf.Lerp(1.00f, 1.35f, Mathf.InverseLerp(4f, 12f, speed));
        }

        /// <summary>Visual animation-clip pitch for a given speed: 1 at a slow walk, easing to 0.94
        /// at 4 m/s and on to 0.88 at a sprint.</summary>
        public static float Pitch(float speed)
        {
            // Clamped the same way as Level. At 8 m/s, t = 0.5 gives 0.91.
            if (speed < 4f) return Mathf.Lerp(1.00f, 0.94f, Mathf.InverseLerp(1.4f, 4f, speed));
            return Mathf.Lerp(0.94f, 0.88f, Mathf.InverseLerp(4f, 12f, speed));
        }
    }
}
