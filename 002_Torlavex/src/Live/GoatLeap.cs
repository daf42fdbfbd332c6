/*
 * Computes a goat's vault pose from a JSON route and the distance travelled along it. Over the
 * span the body rises in a parabola, pitches with half the arc's slope and tucks its legs near the
 * top, and a progress fraction tracks the whole move. Carry-over zones before and after the span
 * ease the pitch in and out, so the pose is continuous at the span's ends. RootLift and Seconds
 * turn a pose or a speed into root height and jump duration, and Jumping only checks whether the
 * scene's goat object carries a jump.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>One moment of the goat's vault over a fence.
    /// Everything is pure: building the pose from a route and a distance
    /// and reporting whether a jump is under way involve no Unity object.</summary>
    public readonly struct GoatLeap
    {
        public readonly float Lift;
        // Body pitch in radians.
        public readonly float Pitch;
        public readonly float Tuck;
        public readonly float Progress;

        public const float Lever = 0.28f;
        public const float ClearTop = 1.5699999f;
        public const float FoldedSole = 0.08f;
        private const float HalfSpan = 1.5f;
        // Length, in half-spans, of the carry-over beyond either end of the span.
        private const float Ramp = 0.4f;
        // Reach of a jump, used for its duration.
        public const float Reach = 2.1f;
        // Fraction of the arc's slope angle the body takes on as pitch.
        private const float PitchFollow = 0.5f;

        public GoatLeap(float lift, float pitch, float tuck, float progress = 0f)
        {
            Lift = lift;
            Pitch = pitch;
            Tuck = tuck;
            Progress = progress;
        }

        /// <summary>
        /// A pose counts as active whenever it raises the body or tilts it; the default value is
        /// inactive.
        /// </summary>
        public bool Active => Lift > 0f || Pitch != 0f;

        /// <summary>How much to raise the root above its ground level: the
        /// lift, plus the lever arm of the body's pitch at the given
        /// scale.</summary>
        public float RootLift(float scale)
        {
            // With lift 0 and pitch 0.5 rad at scale 1: sin 0.5 ≈ 0.48, times Lever 0.28, raises
            // the root by about 0.13.
            return Lift + Mathf.Abs(Mathf.Sin(Pitch)) * Lever * scale;
        }

        /// <summary>How long a jump at `speed` metres per second takes:
        /// twice the reach divided by the speed.</summary>
        public static float Seconds(float speed)
        {
            // A speed of 2.1 gives 2 seconds; a speed of zero gives infinity under float division.
            return 2f * Reach / speed;
        }

        /// <summary>Whether the goat is currently vaulting, taken from what
        /// the scene sent alone.</summary>
        public static bool Jumping(JObject goat)
        {
            // A null goat, or a motion that is missing or not an object, gives false.
            return goat?["motion"] is JObject motion && motion["jump"] != null;
        }

        /// <summary>The pose at `distance` along a route. Returns inactive
        /// when the route has no jump, fewer than three points or no
        /// distances, or when the distance lies beyond the carry-over at
        /// either end. The first two points span the fence gap; the last
        /// distance is the route's full length.
        ///
        /// Within the span the body lifts in an arc and pitches along it;
        /// over the carry-over of Ramp half-spans at either end the pitch
        /// eases in and out. `Progress` runs 0..1 from the start of the
        /// leading carry-over to the end of the trailing one.</summary>
        public static GoatLeap At(JObject route, double distance, float scale)
        {
            if (route?["jump"] == null
                || !(route["points"] is JArray points) || points.Count < 3
                || !(route["distances"] is JArray distances) || distances.Count == 0)
            {
                return default;
            }
            if (!(points[0] is JArray start) || !(points[1] is JArray end)
                || start.Count < 2 || end.Count < 2)
            {
                return default;
            }
            var a0 = (float)start[0];
            var a1 = (float)start[1];
            var b0 = (float)end[0];
            var b1 = (float)end[1];
            // gap is the length between the first two points, each read as a two-element array; t
            // is 0 where the distance equals gap.
            var gap = Mathf.Sqrt((b0 - a0) * (b0 - a0) + (b1 - a1) * (b1 - a1));
            var fieldSpan = (float)distances[distances.Count - 1] - gap;
            // half is the span's half-width: the smaller of gap and the route length beyond it,
            // held within 0.3..1.5. For gap 2 and total length 5 it is 1.5, so t = 1 at distance
            // 3.5.
            var half = Mathf.Max(0.3f, Mathf.Min(HalfSpan, Mathf.Min(gap, fieldSpan)));
            var t = ((float)distance - gap) / half;
            // Beyond either end of the carry-over span nothing is jumping.
            if (Mathf.Abs(t) >= 1f + Ramp)
            {
                return default;
            }
            // The apex height shrinks with scale by FoldedSole and is floored at 0.5; scale 1
            // gives 1.49.
            var clear = Mathf.Max(0.5f, ClearTop - FoldedSole * scale);
            // Take-off pitch is half the arc's slope angle at t = ±1, capped at MaxPitch. It
            // equals the span's pitch at those ends, so the carry-over joins the span without a
            // jump. With clear 1.49 and half 1.5 it is about 0.55 rad.
            var slopeAngle = Mathf.Min(MaxPitch, Mathf.Atan(2f * clear / half) * PitchFollow);
            // Maps t from -1.4..1.4 onto 0..1, so t = 0 gives 0.5.
            var progress = (t + 1f + Ramp) / (2f * (1f + Ramp));
            if (t <= -1f)
            {
                // Carry-over before the span: the pitch eases in up to the
                // take-off angle.
                return new GoatLeap(0f, slopeAngle * Smooth((t + 1f + Ramp) / Ramp), 0f, progress);
            }
            if (t >= 1f)
            {
                // Carry-over after the span: the reversed pitch eases back
                // to rest.
                return new GoatLeap(0f, -slopeAngle * (1f - Smooth((t - 1f) / Ramp)), 0f, progress);
            }
            // The slope of clear*(1 - t²) with respect to distance is -2*clear*t/half, so pitch is
            // positive while rising and negative while falling.
            var pitch = Mathf.Clamp(Mathf.Atan(-2f * clear * t / half) * PitchFollow, -MaxPitch, MaxPitch);
            // The tuck rises from 0 at t = -1 to full at t = -0.45, holds until t = 0.35 and is
            // gone by t = 0.9.
            var tuck = Smooth((t + 1f) / (0.35f + 0.2f)) * (1f - Smooth((t - 0.35f) / (0.35f + 0.2f)));
            // Lift equals clear at t = 0 and falls to 0 at t = ±1, where the carry-over begins.
            return new GoatLeap(clear * (1f - t * t), pitch, tuck, progress);
        }

        private static float Smooth(float t)
        {
            // Clamped smoothstep: 0 at or below 0, 1 at or above 1, with zero slope at both ends.
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // A jump's pitch never exceeds 35 degrees.
        private static readonly float MaxPitch = 35f * Mathf.Deg2Rad;
    }
}
