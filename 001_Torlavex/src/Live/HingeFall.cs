/*
 * Simulates a felled tree or shrub tipping over about its base and builds its pose matrix, and
 * separately measures native plant cover around a point. Call Start or StartShrub, then Advance
 * every frame; Strike may end free fall early, and the returned share plus Off feed Between or
 * Turn, which rebuild a pose from the standing and lying matrices using Decompose and a
 * swing–twist split. LandSound is driven by Tick, whose sample delegate would typically call
 * Measure; Tick eases Share toward each sample until Pin freezes it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// A log falling from standing to lying about its base, like a rod tipping over about one end, then
    /// braking against the ground, settling with a small bounce and finally rolling off into its lying pose.
    public struct HingeFall
    {
        public float Angle;      // θ so far, StartAngle → EndAngle
        public float Speed;      // angular speed, rad/s
        public float Seconds;    // time fallen
        /// <summary>
        /// Start and StartShrub set this to -1; it restarts at 0 on landing, and Advance counts it
        /// up only while not yet Turned.
        /// </summary>
        public float SinceLanding; // seconds lying there, for the gentle bounce

        /// <summary>
        /// Brake is 0 after a natural landing when Feel is off, which selects the bounce path in
        /// Advance and Turned.
        /// </summary>
        public bool Landed;      // came to rest on the ground
        public float Brake;        // > 0 once struck: the down speed is clamped to v = √(2·a·(θ_max − θ)),
                                   // so the tip decelerates instead of stopping abruptly

        public bool Shrub;
        /// <summary>
        /// Start leaves this at 0 only when there is a cut drop to roll off; otherwise it is 1, so
        /// Done follows straight from Turned.
        /// </summary>
        public float Off;        // 0 → 1 once turned: the log rolled off into its lying pose
        public float OffSeconds;

        public const float Gravity = 9.81f;      // m/s²
        public const float EndAngle = 1.5707964f; // π/2: lying
        public const float Bounce = 0.035f;      // depth of the gentle bounce after landing
        public const float BounceSeconds = 0.5f;
        public const float CatchSeconds = 0.4f;   // base time the brake takes to stop the log
        public const float CatchSecondsPerMeter = 0.02f; // plus per metre of height: a taller tree is caught longer
        public const float ShrubStartSpeed = 0.3f;    // a shrub starts already moving
        public const float ShrubCatchSeconds = 0.7f;  // a shrub catches on its own branches, so it is decelerated over longer
        /// <summary>
        /// Read once when the type is initialised; it selects StartAngle, the Share mapping and
        /// whether a natural landing counts as braked.
        /// </summary>
        public static readonly bool Feel = DeadTreeView.FeelOn;

        /// <summary>
        /// Nonzero because at θ = 0 the sin θ term in Advance is 0 and the log would never start to
        /// fall.
        /// </summary>
        public static readonly float StartAngle =  Feel ? 0.026f : 0.04f;

        public const float MaxSeconds = 12f;    // the fall ends by EndAngle alone; this is only a guard
        /// <summary>
        /// A frame's dt, capped at 0.1 s, is cut into at most ten of these steps.
        /// </summary>
        const float Step = 0.01f;                // fixed integration step

        /// Lying on the ground and either braked all the way down or done bouncing.
        public bool Turned => Landed && (Brake > 0f ? Angle >= EndAngle : SinceLanding >= BounceSeconds);

        /// Turned and fully rolled off.
        public bool Done => Turned && Off >= 1f;

        /// The time the roll-off takes for a drop of `cut` metres: the free-fall time, at least 0.15 s.
        public static float OffTime(float cut) => cut > 0f ? Mathf.Max(0.15f, Mathf.Sqrt(2f * cut / Gravity)) : 0f;

        public static HingeFall Start(float cut = 0f)
        {
            // `cut` is the drop in metres. A cut of 1 gives OffSeconds = √(2/9.81) ≈ 0.45 s; a cut
            // of 0.05 gives about 0.10 s, raised to the 0.15 s floor.
            return new HingeFall { Angle = StartAngle, SinceLanding = -1f, OffSeconds = OffTime(cut), Off = cut > 0 ? 0 : 1 };
        }

        /// The shrub starts already moving, without any roll-off afterwards.
        public static HingeFall StartShrub()
        {
            return new HingeFall { Angle = StartAngle, Speed = ShrubStartSpeed, SinceLanding = -1f, Shrub = true, Off = 1 };
        }

        /// The log hits the ground now, wherever it is: the brake is set from the remaining angle and speed.
        public void Strike(float height)
        {
            // Only the first strike counts; a call after a natural landing does nothing either.
            if (Landed) return;
            Landed = true;
            SinceLanding = 0;
            // The floor keeps the division below finite when the log is already at or past
            // EndAngle.
            var rest = Mathf.Max(EndAngle - Angle, 1.0e-3f);
            float wait = Shrub ? ShrubCatchSeconds : CatchSeconds + CatchSecondsPerMeter * height;
            // The largest of three decelerations: the one that stops within the remaining angle,
            // the one that stops within `wait` seconds, and 0.5 rad/s². Example: Speed 2, Angle
            // 1.0, height 10 gives 4/1.14 ≈ 3.50, 2/0.6 ≈ 3.33 and 0.5, so Brake ≈ 3.50.
            Brake = Mathf.Max(new[] { Speed * Speed / (2 * rest), Speed / wait, 0.5f });
        }
        /// Advances the fall by the frame's time and returns the share of the fall, 0 standing → 1 lying.
        ///
        /// The integration runs in fixed steps regardless of the frame rate, so the fall looks the same at
        /// every frame rate.
        public float Advance(float dt, float height)
        {
            // A stalled frame advances at most 0.1 s, and a negative dt advances nothing.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            Seconds += dt;

            if (!Landed)
            {
                // angular acceleration of a rod tipping about its end: 3g/(2L)·sin θ
                float potential = 29.43f / (2f * Mathf.Max(1f, height));
                // 29.43 is 3g, with height floored at 1 m; a 10 m tree gets 1.47·sin θ rad/s². dt
                // 0.035 runs as steps of 0.01, 0.01, 0.01 and 0.005, and the speed is updated
                // before the angle uses it.
                for (float rest = dt; rest > 0; rest -= Step)
                {
                    float frac = Mathf.Min(Step, rest);
                    Speed += potential * Mathf.Sin(Angle) * frac;
                    Angle += Speed * frac;
                }
                // On either end condition the angle snaps flat. With Brake 1 the log counts as
                // Turned at once, because Angle already equals EndAngle; with Brake 0 it must
                // first bounce for BounceSeconds.
                if (Angle >= EndAngle || Seconds >= MaxSeconds)
                {
                    Angle = EndAngle;
                    Landed = true;
                    SinceLanding = 0;
                    Brake = Feel ? 1f : 0f;
                }
                return Share(Angle);
            }

            // Once Turned, only Off advances and the share stays 1; OffSeconds 0.45 with dt 0.016
            // takes about 29 frames.
            if (Turned)
                Off = OffSeconds > 0 ? Mathf.Min(1f, Off + dt  / OffSeconds) : 1f;
            else
            {
                SinceLanding += dt;
                if (Brake > 0f)
                {
                    var potential = 29.43f / (2f * Mathf.Max(1f, height));
                    // The loop also ends as soon as the angle reaches EndAngle, leaving the rest
                    // of dt unused.
                    for (float rest = dt; rest > 0 && Angle < EndAngle; rest -= Step)
                    {
                        float frac  = Mathf.Min(Step, rest);
                        // the speed from which the brake still stops the log exactly at EndAngle
                        float headSpeed = Mathf.Sqrt(2f * Brake * Mathf.Max(0f, EndAngle - Angle));
                        // Gravity still accelerates the log, but the cap shrinks towards 0 as the
                        // angle nears EndAngle. With Brake 3.5 and 0.1 rad left, the speed cannot
                        // exceed √0.7 ≈ 0.84 rad/s.
                        Speed = Mathf.Min(Speed + potential * Mathf.Sin(Angle) * frac, headSpeed);
                        Angle += Speed * frac;
                        // snap flat once close enough
                        if (EndAngle - Angle < 2.0e-3f) Angle = EndAngle;
                    }
                    // A struck log gets no bounce; its share only climbs to 1.
                    return Share(Angle);
                }
                if (SinceLanding >= BounceSeconds) return 1f;
                // Example: 0.125 s after landing, size is 0.25, so the share is 1 −
                // 0.035·0.707·0.75 ≈ 0.981. The share dips just below 1 and returns to 1 at 0.5 s.
                float size = Mathf.Clamp01(SinceLanding / BounceSeconds);
                return 1f - Bounce * Mathf.Sin(size * Mathf.PI) * (1f - size);
            }
            return 1f;
        }

        /// <summary>
        /// With Feel on, StartAngle maps to 0; with it off, the share starts at 0.04/π·2 ≈ 0.025.
        /// </summary>
        static float Share(float angle) => Feel
            ? (angle - StartAngle) / (EndAngle - StartAngle)
            : angle / EndAngle;

        /// The pose between standing and lying at the given share of the fall: the log's axis turned from its
        /// standing to its lying direction, the remaining swing and twist about the axis blended alongside,
        /// the stem point moved in a straight line and then lowered by `drop`.
        public static Matrix4x4 Between(Matrix4x4 standing, Matrix4x4 lying, float share, float drop, Vector3 stem = default, Vector3? line = null)
        {
            share = Mathf.Clamp01(share);
            var (pA, qA, sA) = Decompose(standing);
            var (_,  qB, sB) = Decompose(lying);

            // the log's own axis, from the stem towards its tip
            Vector3 axis = Along(sA, stem, line);
            // Shortest-arc rotation carrying the world-space standing axis onto the lying one.
            var axle = Quaternion.FromToRotation(qA * axis, qB * axis);
            // the orientation left once the axis is aligned, split into swing and twist about the axis
            var (around, twist) = SwingTwist(Quaternion.Inverse(axle * qA) * qB, axis);

            // Composed in this order, the three slerps at share 1 give axle·qA·swing·twist = qB,
            // because SwingTwist returns swing·twist equal to its input. At share 0 they give qA.
            var q = Quaternion.Slerp(Quaternion.identity, axle, share) * qA
                  * Quaternion.Slerp(Quaternion.identity, around, share)
                  * Quaternion.Slerp(Quaternion.identity, twist, share);
            // The stem point travels in a straight world-space line, and the rotation turns about
            // it.
            var position = Vector3.Lerp(standing.MultiplyPoint3x4(stem), lying.MultiplyPoint3x4(stem), share);
            // The trailing Translate(−stem) makes the TRS rotate and scale about the stem, so the
            // stem lands on `position`.
            var m = Matrix4x4.TRS(position, q, Vector3.Lerp(sA, sB, share)) * Matrix4x4.Translate(-stem);

            // m13 is the translation's y, so `drop` lowers the finished pose in world y.
            m.m13 -= drop;
            return m;
        }

        /// The log swinging about the hinge point as it falls, then, once `off` runs, rolling into the lying
        /// pose: the remaining swing eased in quadratically, the twist about the axis by Roll.
        public static Matrix4x4 Turn(Matrix4x4 standing, Matrix4x4 lying, float share, float off, Vector3 hinge, Vector3 stem = default, Vector3? line = null)
        {
            share = Mathf.Clamp01(share);
            off = Mathf.Clamp01(off);
            var (p, qA, s) = Decompose(standing);
            var (_,  qB, sB) = Decompose(lying);

            Vector3 axis = Along(s, stem, line);
            Vector3 laidAxis = qB * axis;
            // The axis alone swings, eased by share; the twist about the axis is left for the
            // roll-off.
            var swung = Quaternion.Slerp(Quaternion.identity, Tip(qA * axis, laidAxis), share) * qA;

            var scale = Vector3.Lerp(s, sB, share);
            // the hinge point stays where it is while the log swings about it
            var position = standing.MultiplyPoint3x4(hinge) - swung * Vector3.Scale(scale, hinge - stem);
            var rotation = swung;

            // At off 0 the pose is the pure swing; the roll-off blends in only once Off starts to
            // advance.
            bool rolling = off > 0;
            float rolled = Roll(off);

            if (rolling)
            {
                // Swing, scale and position ease quadratically while the twist uses the
                // smoothstep. At off 0.5 seat is 0.25 and rolled is 0.5.
                float seat = off * off;
                // The rotation still needed from the swung pose to qB; at off 1 both parts apply
                // fully, so rotation equals qB and the stem sits at its lying point.
                var (swing, twist) = SwingTwist(Quaternion.Inverse(rotation) * qB, axis);
                rotation = rotation
                    * Quaternion.Slerp(Quaternion.identity, swing, seat)
                    * Quaternion.Slerp(Quaternion.identity, twist, rolled);
                scale = Vector3.Lerp(scale, sB, seat);
                position = Vector3.Lerp(position, lying.MultiplyPoint3x4(stem), seat);
            }
            return Matrix4x4.TRS(position, rotation, scale) * Matrix4x4.Translate(-stem);
        }

        /// The rotation that brings the standing axis to the lying one, with the target never pointing below
        /// the horizon.
        public static Quaternion Tip(Vector3 standingAxis, Vector3 laidAxis)
        {
            var target = laidAxis;
            // A downward lying axis is flattened onto the horizontal, so the swing stops at ground
            // level: (0.6, −0.8, 0) becomes (0.6, 0, 0).
            if (target.y < 0f)
            {
                target.y = 0f;
                if (target.sqrMagnitude < 1e-10f) target = laidAxis; // standing straight down: any direction
            }
            return Quaternion.FromToRotation(standingAxis, target);
        }

        /// The roll-off's smoothstep ease.
        public static float Roll(float off) => off * off * (3f - 2f * off);

        /// How far the log rolls about its own axis between standing and lying, in signed degrees.
        public static float RollLeft(Matrix4x4 standing, Matrix4x4 lying, Vector3 stem = default, Vector3? line = null)
        {
            var (pA, qA, sA) = Decompose(standing);
            var (_,  qB, _) = Decompose(lying);
            Vector3 axis = Along(sA, stem, line);
            // Uses Tip, like Turn, rather than Between's plain FromToRotation, so the twist
            // measured is the one Turn rolls through.
            var (_, roll) = SwingTwist(Quaternion.Inverse(Tip(qA * axis, qB * axis) * qA) * qB, axis);
            roll.ToAngleAxis(out var angle, out var around);
            // ToAngleAxis gives 0–360 degrees; 270 becomes −90.
            if (angle > 180f) angle -= 360f;
            // The sign follows whether the twist's own axis points along or against the log's
            // axis.
            return Vector3.Dot(around, axis) < 0f ? -angle : angle;
        }

        /// Splits a rotation into its swing and its twist about `axis`.
        static (Quaternion swing, Quaternion twist) SwingTwist(Quaternion rotation, Vector3 axis)
        {
            // Projects the quaternion's vector part onto `axis`, which Along always returns as a
            // unit vector.
            var twistPart = Vector3.Dot(new Vector3(rotation.x, rotation.y, rotation.z), axis) * axis;
            var length = Mathf.Sqrt(twistPart.sqrMagnitude + rotation.w * rotation.w);
            // The length is near zero only for a half-turn about an axis perpendicular to `axis`;
            // then the whole rotation is swing.
            if (length < 1e-6f) return (rotation, Quaternion.identity); // a half-turn: no twist to speak of
            var twist = new Quaternion(twistPart.x / length, twistPart.y / length, twistPart.z / length, rotation.w / length);
            // The swing is the rotation with the twist removed, so swing·twist reproduces
            // `rotation`.
            return (rotation * Quaternion.Inverse(twist), twist);
        }

        // The log's own axis in the standing tree's local frame: from the stem to the tip, scaled, or up if
        // there is no tip
        static Vector3 Along(Vector3 scale, Vector3 stem, Vector3? line) =>
            line is { } tip && Vector3.Scale(scale, tip - stem) is var axis && axis.sqrMagnitude > 1e-8f ? axis.normalized : Vector3.up;

        /// Splits a transform matrix back into position, orientation and scale — the inverse of TRS. It
        /// assumes the matrix has no shear.
        public static (Vector3 position, Quaternion rotation, Vector3 scale) Decompose(Matrix4x4 m)
        {
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            // The column lengths give the scale, which is never negative.
            var scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            // Built from the normalised z and y columns only; a near-zero y or z scale falls back
            // to identity.
            var rotation = scale.y > 1e-9f && scale.z > 1e-9f
                ? Quaternion.LookRotation(z / scale.z, y / scale.y)
                : Quaternion.identity;
            // Column 3 is the translation; converting the Vector4 to Vector3 drops w.
            return (m.GetColumn(3), rotation, scale);
        }
    }

    /// A 0 → 1 measure of how much native vegetation grows around a point, weighted by distance and growth
    /// stage, sampled every SampleSeconds and eased towards each sample.
    public sealed class LandSound
    {
        // full weight within FullRadius, none beyond Radius
        public const float FullRadius = 20f;
        public const float Radius = 35f;
        /// <summary>
        /// The minimum spacing between two Tick samples.
        /// </summary>
        public const float SampleSeconds = 0.5f;
        /// <summary>
        /// The time constant of Tick's exponential ease.
        /// </summary>
        public const float EaseSeconds = 1.5f;

        // how much ground cover counts next to the overstory
        public const float GroundCoverShare = 0.4f;
        // the number of native species for the full mix bonus
        public const int FullMix = 5;

        /// <summary>
        /// Starts at 0, so the first Tick at time ≥ 0 samples at once.
        /// </summary>
        float nextSample;
        /// <summary>
        /// Stays false until a sample returns a value; Share is not eased before then.
        /// </summary>
        bool sampled;
        /// <summary>
        /// Set only by Pin and never cleared.
        /// </summary>
        bool pinned;

        /// Where the measure stands now, 0 → 1, eased.
        public float Share { get; private set; }
        /// The last sample taken, the value Share is easing toward.
        public float Sampled { get; private set; }

        /// <summary>
        /// Cover from the last Measure, before the species bonus.
        /// </summary>
        public float Cover { get; private set; }
        public int NativeSpecies { get; private set; }
        /// <summary>
        /// Cells in range, including those without plants.
        /// </summary>
        public int Hexes { get; private set; }
        // Per-sample cost, ms
        public double SampleMs { get; private set; }
        /// <summary>
        /// The highest SampleMs seen since construction.
        /// </summary>
        public double SampleMsMax { get; private set; }
        /// <summary>
        /// Counts only samples that returned a value.
        /// </summary>
        public int Samples { get; private set; }

        /// 1 within FullRadius, falling linearly to 0 at Radius.
        public static float DistanceWeight(float meters) => meters <= FullRadius ? 1f
            : meters >= Radius ? 0f
            : (Radius - meters) / (Radius - FullRadius);

        /// How much a plant counts by its growth stage.
        public static float StageWeight(int stage) => stage switch
        {
            >= 5 => 1f,
            4 => 0.8f,
            3 => 0.5f,
            2 => 0.25f,
            1 => 0.1f,
            _ => 0f,
        };

        /// The area of a hexagonal cell with the given spacing.
        public static float HexArea(float spacing) => (float)(Math.Sqrt(3) / 2 * spacing * spacing);

        /// The distance weight integrated over the plane: π·(Radius² + Radius·FullRadius + FullRadius²)/3.
        public static float WeightedArea => (float)(Math.PI * (Radius * Radius + Radius * FullRadius + FullRadius * FullRadius) / 3);

        // native species seen in the current measure
        readonly HashSet<string> species = new(StringComparer.Ordinal);

        /// The measure around (x, z): the distance-weighted cover of every cell in range, over the weighted
        /// area in cells, with a bonus for the number of native species.
        public float Measure(IEnumerable<Torlavex.World.SiteData.Cell> cells, Func<string, IReadOnlyList<PlantIndex.Plant>> inHex, Func<PlantIndex.Plant, int> stageOf, float x, float z, float hexArea)
        {
            // Cleared per call, so NativeSpecies reflects only this measure.
            species.Clear();
            double sum = 0;
            int count = 0;
            foreach (var cell in cells)
            {
                var dx = cell.x - x;
                var dz = cell.z - z;
                // Distance is measured in the x–z plane only.
                var weight = DistanceWeight((float)System.Math.Sqrt(dx * dx + dz * dz));
                if (weight <= 0) continue;
                // Counted before the plant lookup, so empty cells still count.
                count++;
                var hex = inHex(cell.index);
                // A missing or empty plant list adds nothing to the sum.
                if (hex is null || hex.Count == 0) continue;
                sum += weight * HexCover(hex, stageOf, species);
            }

            // The weighted cell count if every cell were fully covered. WeightedArea is about 2435
            // m²; with spacing 5 a hex is about 21.65 m², giving roughly 112.5 cells. hexArea is
            // floored at 0.5.
            var full = WeightedArea / System.Math.Max(0.5f, hexArea);
            Cover = (float)System.Math.Min(1d, sum / full);
            NativeSpecies = species.Count;
            Hexes = count;
            // Example: Cover 0.6 with 3 species gives 0.6·(0.8 + 0.2·2/4) = 0.54.
            return Mixed(Cover, NativeSpecies);
        }

        /// One hex: cover = min(1, overstory + GroundCoverShare·ground), counting native plants only; the
        /// native species seen are added to `seen`.
        public static float HexCover(IReadOnlyList<PlantIndex.Plant> plants, Func<PlantIndex.Plant, int> stageOf, HashSet<string> seen)
        {
            float overstory = 0, ground = 0;
            for (int i = 0; i < plants.Count; i++)
            {
                var plant = plants[i];
                // Only plants whose Status is exactly "native" count.
                if (plant.Status != "native") continue;
                var share = StageWeight(stageOf(plant));
                if (share <= 0) continue;
                // A species counts only when it is native and its stage weight is above zero.
                if (plant.Species is not null) seen?.Add(plant.Species);
                // The single most-grown tree sets the overstory, and likewise for ground cover;
                // they do not add up. A stage 3 tree with stage 5 ground cover gives 0.5 + 0.4 =
                // 0.9.
                if (plant.Tree) overstory = Math.Max(overstory, share);
                else ground = Math.Max(ground, share);
            }
            return Math.Min(1f, overstory + GroundCoverShare * ground);
        }

        /// Cover scaled from 0.8 with a single native species up to 1 with FullMix of them.
        public static float Mixed(float cover, int nativeSpecies) => cover <= 0
            ? 0
            : Math.Min(1f, cover * (0.8f + 0.2f * Math.Min(1f, Math.Max(0, nativeSpecies - 1) / (FullMix - 1f))));

        /// One tick: takes a fresh sample every SampleSeconds and eases Share toward it.
        public void Tick(float time, float dt, Func<float?> sample)
        {
            // Once pinned, both sampling and easing stop.
            if (pinned) return;
            if (time >= nextSample)
            {
                // Set from the current time rather than incremented, so a long frame does not
                // trigger catch-up samples.
                nextSample = time + SampleSeconds;
                var start = System.Diagnostics.Stopwatch.GetTimestamp();
                // A null sample leaves Sampled and Share as they are but still restarts the
                // interval and updates the timing.
                var taken = sample();
                if (taken is float value)
                {
                    Sampled = value;
                    if (!sampled) Share = value; // the first reading is taken as it is
                    sampled = true;
                    Samples++;
                }
                SampleMs = (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d / System.Diagnostics.Stopwatch.Frequency;
                if (SampleMs > SampleMsMax) SampleMsMax = SampleMs;
            }
            // Closes 1 − e^(−dt/1.5) of the gap, which does not depend on how dt is split: one 0.1
            // s frame and two 0.05 s frames both close about 6.45%.
            if (sampled) Share += (Sampled - Share) * (float)(1 - System.Math.Exp(-dt / EaseSeconds));
        }

        /// Sets a fixed value and pins it, so further ticks no longer change it.
        public void Pin(float share)
        {
            // Share and the target are both clamped to 0–1.
            Share = Sampled = Math.Clamp(share, 0f, 1f);
            sampled = pinned = true;
        }
    }
}
