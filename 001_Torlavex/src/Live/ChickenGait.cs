/*
 * Converts a chicken's speed and size into stride timing, and supplies eased curves that map a
 * 0..1 phase, or elapsed seconds, to foot lift, toe angle, head offset, peck depth and a whole
 * ground-scratch pose. For picks a gait, and its frequency, duty and hold then drive HeadPhase and
 * HeadOffset. Every curve clamps its input, so phases slightly out of range are harmless. The only
 * state carried between calls is the speed that RampTo updates through its ref parameter.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Chicken strides come from a phase and stance, not from leg angles.</summary>
    public static class ChickenGait
    {
        /// <summary>
        /// frequency is in cycles per second. duty is the fraction of a stride a foot stays down.
        /// stanceLength is the ground covered during that stance. hold is the fraction of each head
        /// cycle the head stays fixed.
        /// </summary>
        public readonly struct Gait
        {
            public readonly float frequency;
            public readonly float duty;
            public readonly float stanceLength;
            public readonly float clearance;
            public readonly float lean;
            public readonly float bob;
            public readonly float hold;

            public Gait(float frequency, float duty, float stanceLength, float clearance, float lean, float bob, float hold)
            {
                this.frequency = frequency;
                this.duty = duty;
                this.stanceLength = stanceLength;
                this.clearance = clearance;
                this.lean = lean;
                this.bob = bob;
                this.hold = hold;
            }

            /// <summary>
            /// This is the distance covered in half a stride. For example, speed 0.5 at frequency
            /// 2.5 gives 0.1.
            /// </summary>
            public float StepLength(float speed) => speed / (2f * frequency);
        }

        public const float HeadHold = 0.56f;
        public const float ThrustSeconds = 0.13f;
        public const float LookAcceleration = 12000f;
        public const float LookTiltAcceleration = LookAcceleration * 0.3f;
        public const float TurnSpeed = 343.7747f;
        public const float TurnAcceleration = TurnSpeed * 10f;
        public const float HeadRange = 0.075f;
        public const float WalkStanceMax = 0.14f;
        public const float RunStanceMax = 0.2f;
        public const float PeckSeconds = 0.19f;
        public const float ScratchSeconds = 2.6f;
        public const float ScratchStepBack = 0.12f;

        /// <summary>
        /// Both branches raise frequency above its speed-linear base whenever stanceLength would
        /// otherwise exceed the stance cap times size. size is floored at 0.2 and speed at 0.
        /// </summary>
        public static Gait For(float speed, bool running, float size)
        {
            speed = Mathf.Max(0f, speed);
            size = Mathf.Max(RunStanceMax, size);
            float duty, stance;
            if (!running)
            {
                // Example with speed 0.5 and size 1: duty is 0.70, frequency is max(1.585,
                // 0.35/0.14) = 2.5, stanceLength is 0.14, flight is 0.65 and hold is 0.35. hold
                // fades to zero between speeds 0.6 and 0.9.
                duty = Mathf.Clamp(0.79f - 0.18f * speed, 0.6f, 0.79f);
                float frequency = Mathf.Max(1.51f * speed + 0.83f, speed * duty / (WalkStanceMax * size));
                float flight = Mathf.Max(0.44f, ThrustSeconds * Mathf.Sqrt(size) * 2f * frequency);
                float hold = Mathf.Max(0f, 1f - flight) * (1f - Mathf.Clamp01((speed - 0.6f) / 0.3f));
                return new Gait(frequency, duty, speed * duty / frequency,
                                0.025f * size, 2f + 6f * Mathf.Clamp01(speed / 0.9f), 0.003f * size, hold);
            }
            // Here `stance` is passed as the duty and `duty` as the frequency. Example with speed
            // 2 and size 1: duty is 0.41, frequency is max(3.85, 4.1) = 4.1, and stanceLength is
            // 0.2.
            stance = Mathf.Clamp(0.57f - (speed - 1.2f) * RunStanceMax, 0.41f, 0.6f);
            duty = Mathf.Max(1.51f * speed + 0.83f, speed * stance / (RunStanceMax * size));
            return new Gait(duty, stance, speed * stance / duty,
                            0.035f * size, 28f, 0.008f * size, 0f);
        }

        /// <summary>
        /// Eases from 0 to 1 with zero velocity and acceleration at both ends.
        /// </summary>
        public static float MinJerk(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * u * (10f + u * (-15f + 6f * u));
        }

        /// <summary>
        /// Leaves 0 more gently than MinJerk but still arrives at 1 at rest, which makes the head
        /// thrust late and quick.
        /// </summary>
        public static float ThrustEase(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * u * u * (15f + u * (-24f + 10f * u));
        }

        /// <summary>Closed-form bang-bang ramp: stop exactly at target, neither ceiling exceeded.</summary>
        public static float RampTo(float value, ref float speed, float target,
                                   float maxSpeed, float acceleration, float dt)
        {
            if (dt <= 0f || acceleration <= 0f) return value;
            float error = target - value;
            float distance = Mathf.Abs(error);
            // brakingSpeed is the positive root of v*dt/2 + v²/(2*acceleration) = distance, the
            // fastest speed that can still stop in time when speed is applied once per dt. Capping
            // at distance/dt keeps a single step from passing the target.
            float brakingSpeed = acceleration * (Mathf.Sqrt(dt * dt * 0.25f + 2f * distance / acceleration) - dt * 0.5f);
            float wanted = Mathf.Sign(error) * Mathf.Min(maxSpeed, Mathf.Min(brakingSpeed, distance / dt));
            speed = Mathf.MoveTowards(speed, wanted, acceleration * dt);
            return value + speed * dt;
        }

        /// <summary>
        /// Zero at both ends of the swing and 1 at mid-swing; the power of 1.5 narrows the arc.
        /// </summary>
        public static float SwingLift(float u)
        {
            float lift = Mathf.Max(0f, Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI));
            return lift * Mathf.Sqrt(lift);
        }

        /// <summary>Toes flex at lift-off, lock for mid-stance, and spring off at the end.</summary>
        public static float ToeCurl(float u, float atLiftOff)
        {
            u = Mathf.Clamp01(u);
            // The 0.2 window reuses RunStanceMax as a phase fraction.
            if (u < RunStanceMax)
                return Mathf.Lerp(atLiftOff, 40f, MinJerk(u / RunStanceMax));
            if (u < 0.5f) return 40f;
            if (u < 0.85f)
                return Mathf.Lerp(40f, -6f, MinJerk((u - 0.5f) / 0.35f));
            return Mathf.Lerp(-6f, 0f, MinJerk((u - 0.85f) / 0.15f));
        }

        public static float RollOff(float u) => 22f * MinJerk(u);

        /// <summary>
        /// While phase is below hold, the head is still in the world, so the offset shrinks by
        /// stepLength per unit of phase. After that it thrusts forward by stepLength and ends at
        /// ahead, so phase 1 matches phase 0. Example with hold 0.35, stepLength 0.1 and ahead
        /// 0.05: phase 0.2 gives 0.03.
        /// </summary>
        public static float HeadOffset(float phase, float stepLength, float hold, float ahead)
        {
            phase = Mathf.Repeat(phase, 1f);
            if (hold <= 0f) return ahead - stepLength * 0.5f;
            if (phase < hold) return ahead - stepLength * phase;
            float flight = (phase - hold) / (1f - hold);
            return ahead - stepLength * phase + stepLength * ThrustEase(flight);
        }

        /// <summary>
        /// The head cycles twice per stride. At a stride phase equal to duty, the head phase equals
        /// hold, which is where the thrust starts.
        /// </summary>
        public static float HeadPhase(float stridePhase, float duty, float hold)
            => Mathf.Repeat(2f * (stridePhase - duty) + hold, 1f);

        /// <summary>
        /// The head goes down in 0.077 s, holds for 0.03 s and comes up in 0.083 s, finishing at
        /// PeckSeconds. After that MinJerk clamps the result to 0.
        /// </summary>
        public static float Peck(float seconds)
        {
            if (seconds <= 0f) return 0f;
            if (seconds < 0.077f) return MinJerk(seconds / 0.077f);
            if (seconds < 0.107f) return 1f;
            return 1f - MinJerk((seconds - 0.077f - 0.03f) / 0.083f);
        }

        public struct Scratch
        {
            public int foot;
            public float footForward;
            public float footUp;
            public float toes;
            public float back;
            public float peck;
            public float lookDown;
            public float glance;
        }

        public static Scratch ScratchAt(float t)
        {
            // foot stays -1 whenever no foot is raking.
            var game = new Scratch { foot = -1 };
            t = Mathf.Clamp01(t);
            // t is the fraction of the scratch elapsed. Two 0.2-long rakes set foot to 1 and then
            // 0. Each rake reaches forward on a small arc, drags back to -0.11 and returns.
            if (t >= 0.08f && t < 0.48f)
            {
                bool left = t < 0.28f;
                float u = left ? (t - 0.08f) / RunStanceMax : (t - 0.28f) / RunStanceMax;
                game.foot = left ? 1 : 0;
                if (u < 0.35f)
                {
                    float m = MinJerk(u / 0.35f);
                    game.footForward = 0.06f * m;
                    game.footUp = 0.04f * Mathf.Max(0f, Mathf.Sin(m * Mathf.PI));
                    game.toes = Mathf.Lerp(30f, -6f, m);
                }
                else if (u < 0.7f)
                {
                    float m = MinJerk((u - 0.35f) / 0.35f);
                    game.footForward = Mathf.Lerp(0.06f, -0.11f, m);
                    game.toes = Mathf.Lerp(-6f, 18f, m);
                }
                else
                {
                    float m = MinJerk((u - 0.7f) / 0.3f);
                    game.footForward = Mathf.Lerp(-0.11f, 0f, m);
                    game.footUp = 0.03f * Mathf.Max(0f, Mathf.Sin(m * Mathf.PI));
                    game.toes = Mathf.Lerp(18f, 0f, m);
                }
            }
            // The bird steps back over 0.5..0.64, pecks until 0.86, then steps forward again by
            // 0.98.
            if (t >= 0.5f && t < 0.64f)
                game.back = ScratchStepBack * MinJerk((t - 0.5f) / WalkStanceMax);
            else if (t >= 0.64f && t < 0.86f)
            {
                game.back = ScratchStepBack;
                // local is the time in seconds. Subtracting cycle - PeckSeconds makes the start of
                // each cycle negative, and Peck returns 0 there, so each cycle is a pause followed
                // by one full peck.
                float local = (t - 0.64f) * ScratchSeconds;
                const float cycle = 0.28599998f;
                game.peck = Peck(Mathf.Repeat(local, cycle) - (cycle - PeckSeconds));
            }
            else if (t >= 0.86f)
                game.back = ScratchStepBack * (1f - MinJerk(Mathf.Clamp01((t - 0.86f) / ScratchStepBack)));
            game.lookDown = t < 0.5f ? 0f : t < 0.86f ? MinJerk((t - 0.5f) / WalkStanceMax)
                                                      : 1f - MinJerk(Mathf.Clamp01((t - 0.86f) / 0.08f));
            // Rises over 0.01..0.06, stays at 1 until 0.47 and falls to 0 by 0.52, so the glance
            // covers the raking.
            game.glance = Mathf.Clamp01(Mathf.Min((t - 0.01f) / 0.05f, (0.52f - t) / 0.05f));
            return game;
        }
    }
}
