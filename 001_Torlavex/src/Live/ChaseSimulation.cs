/*
 * Precomputes a seeded dog-and-chicken chase as a list of fixed-step frames, then answers playback
 * queries by interpolating between stored frames. Run advances both bodies together each Step
 * until the chicken has settled and the dog's bow has finished, or a time cap is reached. Every
 * random choice comes from hashing the seed with a salt, so the same inputs give the same frames.
 * Walk, Slide, Avoid and FlapClear all consult the one blocked predicate. SampleDog and
 * SampleChicken read frames through FrameAt, so they need an instance built by Run, which always
 * stores at least one frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// The dog's one-off chase. Everything here is deterministic: the same seed always plays out
    /// the same.
    ///
    /// Both bodies are simulated against the same world query, so the walls that stop the dog
    /// stop the chicken too.
    /// </summary>
    public sealed class ChaseSimulation
    {
        /// <summary>
        /// The chicken's mode only moves forward, Calm to Run to Flap to Settle, and never returns
        /// to an earlier mode.
        /// </summary>
        public enum ChickenMode { Calm, Run, Flap, Settle }

        /// <summary>
        /// Speeds are per second and multiplied by Step, but some MoveTowards deltas below are per
        /// step, so 0.3 per step at 30 Hz is 9 units/s².
        /// </summary>
        public const float Step = 1f / 30f;
        public const float DogTopSpeed = 6.8f;
        public const float ChickenTopSpeed = 3.6f;

        public const float CatchDistance = 0.75f;
        public const float FlapSeconds = 0.85f;
        public const float FlapHeight = 1.25f;
        public const float FlapReach = 3.6f;
        public const float PersonalSpace = 0.7f;

        public int Target { get; private set; }
        /// <summary>
        /// With N frames the last sample sits at (N-1)*Step, so 541 frames give exactly 18 seconds.
        /// </summary>
        public float Duration => (frames.Count - 1) * Step;
        public float CatchTime { get; private set; }
        /// <summary>
        /// Run sets this to when the bow starts rising, which is 1.5 s before bowAt, or to -1 if
        /// the dog never slowed below 0.6.
        /// </summary>
        public float BowTime { get; private set; } = -1f;
        public Vector2 DogEnd => frames[frames.Count - 1].dog;
        /// <summary>Which way the dog is facing at the end.</summary>
        public Vector2 DogEndForward { get; private set; }
        public Vector2 ChickenEnd => frames[frames.Count - 1].chicken;

        /// <summary>
        /// One simulated step; chickenHeight stays zero outside Flap, and the pose fields stay at
        /// their defaults until a bow is scheduled.
        /// </summary>
        struct Frame
        {
            public Vector2 dog, dogVelocity, dogHeading;
            public Vector2 chicken, chickenVelocity;
            public float chickenHeight;
            public ChickenMode mode;
            public DogPose dogPose;
            public float dogPoseWeight;
        }
        readonly List<Frame> frames = new List<Frame>();

        /// <summary>
        /// target is only stored; blocked returns true for positions no body may occupy.
        /// </summary>
        public static ChaseSimulation Run(Vector2 dogStart, Vector2 dogForward, Vector2 chickenStart,
            int target, AmbientAnimalsConfig config, uint seed, Func<Vector2, bool> blocked)
        {
            // A given salt always returns the same draw for a seed, so each salt acts as its own
            // independent roll.
            float U(uint salt) => (float)AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, salt, 0u, 0u));
            var sim = new ChaseSimulation { Target = target };

            Vector2 dog = dogStart, dogVelocity = Vector2.zero;
            Vector2 chicken = chickenStart, chickenVelocity = Vector2.zero;
            // A forward shorter than 0.1 falls back to facing negative y.
            Vector2 dogHeading = dogForward.sqrMagnitude > 0.01f ? dogForward.normalized : new Vector2(0, -1);
            ChickenMode mode = ChickenMode.Calm;
            float time = 0f;
            float flapStart = -1, catchTime = -1;
            Vector2 flapFrom = Vector2.zero, flapDirection = Vector2.zero;

            // phase is an angle over roughly one full turn, frequency counts weave cycles per
            // second, and sway picks which side the chicken flaps to.
            float phase = U(1) * 6.283f;
            float frequency = 1.4f + U(2) * 0.9f;
            float sway = (U(3) < 0.5f ? -1f : 1f);
            // An uncaught chicken is forced to flap at limit-4 = 14 s, and the loop never runs
            // past limit+4 = 22 s.
            float limit = 18f;
            float bowAt = -1f;

            do
            {
                var frame = new Frame();
                var away = chicken - dog;
                float distance = away.magnitude;

                if (mode == ChickenMode.Calm)
                {
                    // This is checked before the Run branch, so the chicken starts running on the
                    // same frame it notices.
                    if (distance < 7.5f || time > 0.6f)
                        mode = ChickenMode.Run;
                }

                if (mode == ChickenMode.Run)
                {
                    // Flees straight away from the dog, weaving, and is pulled back once outside the field.
                    var fleeing = distance > 0.01f ? away / distance : dogHeading;
                    // weave is an angle in radians: a sine swing of amplitude CatchDistance plus a
                    // jitter whose salt 10+floor(time*2) changes every half second, e.g. salt 16
                    // at time 3.2.
                    float weave = Mathf.Sin(phase + time * frequency * 6.283f) * CatchDistance
                                  + (U(10u + (uint)(time * 2f)) - 0.5f) * 0.5f;
                    var direction = DogSchedule.Rotate(fleeing, weave * Mathf.Rad2Deg);
                    var fromCenter = chicken - config.fieldCenter;
                    float outside = fromCenter.magnitude - config.fieldRadius;
                    // Three units beyond the radius subtracts 0.5*1.6 = 0.8 of the outward normal
                    // before renormalising; six or more units subtracts the full 1.6.
                    if (outside > 0f)
                        direction = (direction - fromCenter.normalized * Mathf.Clamp01(outside / 6f) * 1.6f).normalized;
                    direction = Avoid(chicken, direction, blocked, 1.5f);
                    // From rest the chicken reaches 3.6 in twelve steps.
                    chickenVelocity = Vector2.MoveTowards(chickenVelocity, direction * ChickenTopSpeed, 0.3f);
                    chicken = Walk(chicken, ref chickenVelocity, blocked);

                    // distance was measured at the top of the step, before either body moved this
                    // frame.
                    if (distance < CatchDistance || time > limit - 4f)
                    {
                        mode = ChickenMode.Flap;
                        flapStart = time;
                        // A non-negative catchTime switches the dog to its slowing branch on this
                        // same frame.
                        catchTime = time;
                        flapFrom = chicken;
                        // Flaps out sideways of the dog's run, turned until the arc is clear.
                        var dogDirection = dogVelocity.sqrMagnitude > 0.01f ? dogVelocity.normalized : dogHeading;
                        // Adding 0.55 of the dog's direction to the sideways unit vector aims the
                        // flap about 61° off the dog's run, forward-leaning.
                        flapDirection = (new Vector2(-dogDirection.y, dogDirection.x) * sway + dogDirection * 0.55f).normalized;
                        var preferred = flapDirection;
                        // Tries +30°, -30°, +60°, -60° and so on up to ±210° from the preferred
                        // direction; the inner break only leaves the sign loop, and the outer
                        // condition then stops on the clear direction. If nothing is clear, the
                        // preferred direction is kept.
                        for (int step = 0; step <= 6 && !FlapClear(chicken, flapDirection, blocked); step++)
                        {
                            for (int sign = 1; sign >= -1; sign -= 2)
                            {
                                var turned = DogSchedule.Rotate(preferred, sign * 30f * (step + 1));
                                if (FlapClear(chicken, turned, blocked))
                                {
                                    flapDirection = turned;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (mode == ChickenMode.Flap)
                {
                    // eased = p(2-p) eases out, and the velocity below is its exact time
                    // derivative: at p=0 the speed is 2*3.6/0.85 ≈ 8.5, falling to 0 at p=1.
                    float progress = Mathf.Clamp01((time - flapStart) / FlapSeconds);
                    float eased = progress * (2f - progress);
                    chicken = flapFrom + flapDirection * (FlapReach * eased);
                    chickenVelocity = flapDirection * (FlapReach * (2f - 2f * progress) / FlapSeconds);
                    // A parabola peaking at FlapHeight when progress is 0.5: 4*1.25*0.25 = 1.25.
                    frame.chickenHeight = 4f * FlapHeight * progress * (1f - progress);
                    if (progress >= 1f)
                    {
                        mode = ChickenMode.Settle;
                        // Landing restarts her at 2.6 along the flap, and Settle's 0.0733 per step
                        // (2.2 units/s²) brings her to rest in about 36 steps.
                        chickenVelocity = flapDirection * 2.6f;
                    }
                }
                else if (mode == ChickenMode.Settle)
                {
                    chickenVelocity = Vector2.MoveTowards(chickenVelocity, Vector2.zero, 0.07333334f);
                    chicken = Walk(chicken, ref chickenVelocity, blocked);
                }

                frame.chicken = chicken;
                frame.chickenVelocity = chickenVelocity;
                frame.mode = mode;

                // The dog chases only until a catch is recorded.
                if (catchTime < 0f)
                {
                    // The dog aims a little ahead of the chicken, turns at a rate that narrows
                    // with speed, and eases off while the heading is still swinging round.
                    float lead = Mathf.Clamp(distance / DogTopSpeed, 0f, 0.8f);
                    var toward = chicken + chickenVelocity * lead - dog;
                    var desired = toward.sqrMagnitude > 0.0001f ? toward.normalized : dogHeading;
                    // The look-ahead grows with speed, from 1.2 at rest to about 4.26 at top
                    // speed.
                    desired = Avoid(dog, desired, blocked, 1.2f + dogVelocity.magnitude * 0.45f);
                    float speed = dogVelocity.magnitude;
                    // The turn rate falls from 9 rad/s at rest to 2.6 rad/s at top speed, about
                    // 0.3 and 0.087 rad per step.
                    float maxTurn = Mathf.Lerp(9f, 2.6f, Mathf.Clamp01(speed / DogTopSpeed)) * Step;
                    float turn = Mathf.Clamp(Vector2.SignedAngle(dogHeading, desired) * Mathf.Deg2Rad, -maxTurn, maxTurn);
                    dogHeading = DogSchedule.Rotate(dogHeading, turn * Mathf.Rad2Deg);
                    // The target speed falls linearly to 55% of top speed (3.74) once the
                    // remaining heading error reaches 90°.
                    float targetSpeed = DogTopSpeed * Mathf.Lerp(1f, 0.55f,
                        Mathf.Clamp01(Mathf.Abs(Vector2.SignedAngle(dogHeading, desired)) / 90f));
                    if (distance < 2.2f)
                        targetSpeed = Mathf.Min(targetSpeed, 5.2f);
                    // Accelerates at 5.5 units/s² and brakes at 7 units/s².
                    speed = Mathf.MoveTowards(speed, targetSpeed, (speed < targetSpeed ? 5.5f : 7f) * Step);
                    dogVelocity = KeepClear(dog, dogHeading * speed, chicken);
                    dogVelocity = Slide(dog, dogVelocity, blocked);
                    if (dogVelocity.sqrMagnitude > 1e-6f)
                        dogHeading = Vector2.Lerp(dogHeading, dogVelocity.normalized, 0.5f).normalized;
                    dog += dogVelocity * Step;
                }
                else
                {
                    // After the catch the dog slows down, turns to face the chicken and bows.
                    float slowing = Mathf.MoveTowards(dogVelocity.magnitude, 0f, 0.25f);
                    dogVelocity = dogVelocity.sqrMagnitude > 1e-6f ? dogVelocity.normalized * slowing : Vector2.zero;
                    dogVelocity = KeepClear(dog, dogVelocity, chicken);
                    var next = dog + dogVelocity * Step;
                    // A blocked step leaves the dog in place without zeroing its velocity, which
                    // keeps decaying anyway.
                    if (!blocked(next))
                        dog = next;
                    if (slowing < 0.6f)
                    {
                        var look = chicken - dog;
                        if (look.sqrMagnitude > 0.01f)
                        {
                            // Limits the turn to 6.67° per step, 200° per second.
                            float turn = Mathf.Clamp(Vector2.SignedAngle(dogHeading, look.normalized), -6.666667f, 6.666667f);
                            dogHeading = DogSchedule.Rotate(dogHeading, turn);
                        }
                        // bowAt is set only once, 1.5 s after the speed first drops below 0.6.
                        if (bowAt < 0f)
                            bowAt = time + 1.5f;
                    }
                }

                frame.dog = dog;
                frame.dogVelocity = dogVelocity;
                frame.dogHeading = dogHeading;
                if (bowAt > 0f)
                {
                    // The weight ramps from 0 to 1 over 0.35 s from the bow's start, holds at 1,
                    // and ramps back to 0 over the 0.35 s ending at bowAt.
                    var rise = Mathf.Clamp01((time - (bowAt - 1.5f)) / 0.35f);
                    var fall = Mathf.Clamp01((bowAt - time) / 0.35f);
                    frame.dogPose = DogPose.Bow;
                    frame.dogPoseWeight = Mathf.Min(rise, fall);
                }
                sim.frames.Add(frame);
                time += Step;

                // Ends early once the bow has been over for 0.6 s and the chicken is settling;
                // otherwise the while condition caps the run.
                if (catchTime >= 0f && bowAt > 0f && time > bowAt + 0.6f && mode == ChickenMode.Settle)
                    break;
            } while (time <= limit + 4f);
            sim.CatchTime = catchTime;
            sim.BowTime = bowAt > 0f ? bowAt - 1.5f : -1f;
            sim.DogEndForward = dogHeading;
            return sim;
        }

        /// <summary>Keeps the dog from walking into the chicken once she is within personal space.</summary>
        static Vector2 KeepClear(Vector2 dog, Vector2 velocity, Vector2 chicken)
        {
            // Only a dog within PersonalSpace is affected, and coincident positions are skipped to
            // avoid dividing by zero.
            var toward = chicken - dog; float distance = toward.magnitude;
            if (distance is > PersonalSpace or < 0.0001f) return velocity;
            var direction = toward / distance;
            float inward = Vector2.Dot(velocity, direction);
            // Removes just the component toward the chicken: velocity (2,0) with her straight
            // ahead becomes (0,0), while sideways and retreating motion pass through.
            return inward > 0f ? velocity - direction * inward : velocity;
        }

        /// <summary>A flap is clear of geometry along its whole arc, not only where it lands.</summary>
        static bool FlapClear(Vector2 from, Vector2 direction, Func<Vector2, bool> blocked)
            => !blocked(from + direction * FlapReach) && !blocked(from + direction * (FlapReach * 0.6f)) &&
               !blocked(from + direction * 4.2f);

        /// <summary>
        /// Moves one step, or stays put and zeroes the caller's velocity through ref.
        /// </summary>
        static Vector2 Walk(Vector2 at, ref Vector2 velocity, Func<Vector2, bool> blocked)
        {
            var next = at + velocity * Step;
            if (!blocked(next)) return next;
            // A body that stops against a wall drops its velocity, or it keeps pressing into it.
            velocity = Vector2.zero;
            return at;
        }

        /// <summary>Turns and slows a step rather than stopping dead against a wall.</summary>
        static Vector2 Slide(Vector2 at, Vector2 velocity, Func<Vector2, bool> blocked)
        {
            // A near-zero velocity counts as clear; otherwise the landing point and a spot 0.3
            // further along must both be free.
            bool Clear(Vector2 v) => v.sqrMagnitude < 1e-8f
                || (!blocked(at + v * Step) && !blocked(at + v * Step + v.normalized * 0.3f));
            if (Clear(velocity)) return velocity;
            // Tries ±30°, ±60° and ±90° at 85%, 70% and 55% speed, and stops outright if none is
            // clear.
            for (int step = 1; step <= 3; step++)
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                var turned = DogSchedule.Rotate(velocity, sign * 30f * step) * (1f - 0.15f * step);
                if (Clear(turned)) return turned;
            }
            return Vector2.zero;
        }

        /// <summary>Turns a heading until the footprint ahead of it is clear of geometry.</summary>
        static Vector2 Avoid(Vector2 at, Vector2 direction, Func<Vector2, bool> blocked, float ahead = 1.5f)
        {
            // Both the full look-ahead point and the halfway point must be free.
            bool Clear(Vector2 g) => !blocked(at + g * ahead) && !blocked(at + g * (ahead * 0.5f));
            if (Clear(direction)) return direction;
            // Alternates sides in 30° steps up to 180°, then falls back to reversing the
            // direction.
            for (int step = 1; step <= 6; step++)
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                var turned = DogSchedule.Rotate(direction, sign * 30f * step);
                if (Clear(turned)) return turned;
            }
            return -direction;
        }

        Frame FrameAt(float tau, out Frame next, out float blend)
        {
            // For tau 0.05, position is 1.5, so frames 1 and 2 blend half and half; past the end
            // both are the last frame with blend 0, and negative tau gives frame 0.
            float position = Mathf.Clamp(tau / Step, 0f, frames.Count - 1);
            int index = Mathf.Min((int)position, frames.Count - 1);
            next = frames[Mathf.Min(index + 1, frames.Count - 1)];
            blend = position - index;
            return frames[index];
        }

        public void SampleDog(double tau, ref DogState state)
        {
            var frame = FrameAt((float)tau, out var next, out var blend);
            state.position = Vector2.Lerp(frame.dog, next.dog, blend);
            state.velocity = Vector2.Lerp(frame.dogVelocity, next.dogVelocity, blend);
            var heading = Vector2.Lerp(frame.dogHeading, next.dogHeading, blend);
            // Opposite headings can blend to near zero, so the final heading stands in.
            state.forward = heading.sqrMagnitude > 0.01f ? heading.normalized : DogEndForward;
            // The pose switches at frame boundaries, while its weight is interpolated.
            state.pose = frame.dogPose;
            state.poseWeight = Mathf.Lerp(frame.dogPoseWeight, next.dogPoseWeight, blend);
            // The dog always looks at the chicken's interpolated position.
            state.look = Vector2.Lerp(frame.chicken, next.chicken, blend);
            state.alert = 1f; state.pant = 1f;
            // Wags once he has caught her.
            state.wag = CatchTime >= 0f && tau > CatchTime ? 1f : 0.4f;
        }

        public void SampleChicken(double tau, out Vector2 position, out Vector2 velocity, out float height, out ChickenMode mode)
        {
            var frame = FrameAt((float)tau, out var next, out var blend);
            position = Vector2.Lerp(frame.chicken, next.chicken, blend);
            velocity = Vector2.Lerp(frame.chickenVelocity, next.chickenVelocity, blend);
            height = Mathf.Lerp(frame.chickenHeight, next.chickenHeight, blend);
            // Mode comes from the earlier frame, so a change shows only once tau reaches the frame
            // that recorded it.
            mode = frame.mode;
        }
    }
}
