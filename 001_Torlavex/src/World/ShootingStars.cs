/*
 * Schedules meteors at random gaps while the night sky is visible enough, and keeps at most one on
 * screen at a time. Tick must be called every frame on the same clock as Meteor.start; it expires
 * the current meteor, keeps the next fall time, and calls Spawn when that time comes. Spawn picks
 * a start direction in the upper part of the camera view and rotates it down and sideways to an
 * end direction. Streak then turns the current meteor and the time into a head, a tail and a
 * brightness for drawing.
 */
using System;
using UnityEngine;

namespace Torlavex.World
{
    // Meteors crossing the night sky. They are switchable with
    // -meteors off / on / often.
    public sealed class ShootingStars
    {
        // average gap between falls, and the floor.
        public const float MeanGap = 75f;
        public const float MinGap = 10f;
        public const float FromVisibility = 0.6f;

        // -meteors off / on / often — read once at launch.
        public enum Mode
        {
            On,   // MeanGap .. MinGap, exponential
            Off,  // no falls at all
            Often // much shorter gaps
        }

        /// <summary>
        /// Read once when the type is first used; any value other than "off" or "often", or no
        /// argument at all, gives On.
        /// </summary>
        public static readonly Mode Launch = Torlavex.LaunchArguments.Value("-meteors") switch
        {
            "off" => Mode.Off,
            "often" => Mode.Often,
            _ => Mode.On,
        };

        private readonly System.Random random;
        private readonly Mode mode;

        public ShootingStars(int seed, Mode mode = Mode.On)
        {
            random = new System.Random(seed);
            this.mode = mode;
        }

        public struct Meteor
        {
            public double start;              // same clock as Tick's now
            public float seconds;             // the whole crossing
            public float trail;               // trail, as a fraction of it
            public float brightness;
            public Vector3 from, to;
        }

        public Meteor? Current { get; private set; }
        public int Count { get; private set; }

        // the time of the next fall (NaN: none scheduled yet).
        private double next = double.NaN;

        /// <summary>
        /// Uniform value in [min, max); every random draw goes through the one seeded generator, so
        /// the same seed and call order repeat the same sky.
        /// </summary>
        private float Range(float min, float max) => min + (max - min) * (float)random.NextDouble();
        private double Gap()
        {
            double mean = mode == Mode.Often ? 3 : MeanGap;
            double floor = mode == Mode.Often ? 1 : MinGap;
            // An exponential gap shifted by the floor; since 1 - NextDouble is in (0, 1], the log
            // is finite and the gap is never below the floor, and its mean is exactly mean. With a
            // draw of 0.5: On gives 10 + 65 × 0.693 ≈ 55 s, Often gives 1 + 2 × 0.693 ≈ 2.4 s.
            return floor + (mean - floor) * -Math.Log(1 - random.NextDouble());
        }

        public void Tick(double now, float visibility, Camera camera)
        {
            // Expire first, so a finished meteor is cleared even on frames that return early
            // below.
            if (Current is Meteor current && now > current.start + current.seconds) Current = null;
            // Clearing the schedule means that when the sky becomes visible again, the first fall
            // is a full gap away rather than immediate.
            if (mode == Mode.Off || visibility < FromVisibility || camera == null) { next = double.NaN; return; }
            if (double.IsNaN(next)) next = now + Gap();
            if (Current != null || now < next) return;
            // Rescheduled before Spawn, so a failed spawn still waits a whole gap, and Count only
            // grows on success.
            next = now + Gap();
            if (Spawn(now, camera) is Meteor made) { Current = made; Count++; }
        }

        // six tries over a band of the view that stands at least 8° above
        // the horizon and ends above it.
        private Meteor? Spawn(double now, Camera camera)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Direction through a random point in the middle 80% of the width and the 0.45 to
                // 0.92 band of the height; the loop rejects it when it is less than 8° above the
                // horizon.
                Vector3 view = camera.ViewportPointToRay(new Vector3(Range(0.1f, 0.9f), Range(0.45f, 0.92f), 0)).direction.normalized;
                if (view.y < Mathf.Sin(8 * Mathf.Deg2Rad)) continue;
                // About one in ten is a long streak: a longer arc, a slower crossing and a
                // brighter light.
                bool streak = random.NextDouble() < 0.1;
                float angle = streak ? Range(14f, 24f) : Range(6f, 16f);
                // A horizontal direction at right angles to the view, made by rotating its x and z
                // by 90°.
                Vector3 toward = new Vector3(-view.z, 0, view.x).normalized;
                Vector3 around = Vector3.Cross(view, toward).normalized;
                // Flipped so that around always points downward, and meteors fall rather than
                // rise.
                if (around.y > 0) around = -around;
                float spin = Range(-70f, 70f) * Mathf.Deg2Rad;
                // Tilts the fall up to 70° either way toward the sideways direction.
                Vector3 turned = (Mathf.Cos(spin) * around + Mathf.Sin(spin) * toward).normalized;
                // Rotating the view about this axis moves it toward turned by the chosen angle.
                Vector3 axis = Vector3.Cross(view, turned).normalized;
                Vector3 end = Quaternion.AngleAxis(angle, axis) * view;
                if (end.y < 0.02f) continue;
                return new Meteor
                {
                    start = now, from = view, to = end,
                    trail = Range(0.25f, 0.4f),
                    seconds = streak ? Range(0.8f, 1.3f) : Range(0.35f, 0.9f),
                    brightness = streak ? Range(1.4f, 2f) : Range(0.5f, 1f),
                };
            }
            // All six tries missed; Tick has already scheduled the next fall, so nothing shows
            // until then.
            return null;
        }

        // head, tail and how strong: a quick rise, then it burns out a
        // little sooner than the crossing ends.
        public bool Streak(double now, out Vector3 head, out Vector3 tail, out float light)
        {
            head = tail = Vector3.up; light = 0;
            if (Current is not Meteor meteor) return false;
            // Fraction of the crossing done, clamped to 0 .. 1, so a late call holds the meteor at
            // its end.
            float t = Mathf.Clamp01((float)((now - meteor.start) / meteor.seconds));
            head = Vector3.Slerp(meteor.from, meteor.to, t);
            // The tail lags the head by the trail fraction and stops at the start point. With t =
            // 0.5 and trail = 0.3, the tail sits at 0.2.
            tail = Vector3.Slerp(meteor.from, meteor.to, Mathf.Max(0, t - meteor.trail));
            // Full strength is reached after 15% of the crossing, then it fades to zero at t = 1.
            // With brightness 1 and t = 0.5: 1 × 1 × 0.5^0.6 ≈ 0.66.
            light = meteor.brightness * Mathf.Clamp01(t / 0.15f) * Mathf.Pow(1 - t, FromVisibility);
            // False at t = 0 and once the fade drops light to 0.001 or less; Current stays set
            // until Tick clears it.
            return light > 0.001f;
        }
    }
}
