/*
 * Turns a per-frame mood into eyelid, brow and ear values by easing internal bases toward targets
 * derived from the mood, then laying blinks and random glances over them. Update must run once a
 * frame with that frame's dt before the public values are read, because it advances the face's own
 * clock and its random stream. The seed and the draw counter make blinks and glances repeat for
 * the same seed and the same series of calls.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The dog's face: <see cref="Update"/> once a frame, then read
    /// <see cref="Upper"/> / <see cref="Lower"/> / <see cref="BrowRaise"/> /
    /// <see cref="BrowFurrow"/>.
    ///
    /// Two eyelid lines (upper and lower) that ease toward a target set by the
    /// MOOD the simulation supplies every frame; a blink is the upper line closing
    /// and the lower one rising toward it and back; brows raised when looking at
    /// the viewer or alert, furrowed in a stare or in the sun; ears laid back when
    /// relaxed or asleep; small random glances.</summary>
    public sealed class DogFace
    {
        /// <summary>Test poses: Neutral = rest geometry; Blink = rest geometry, a
        /// blink brought forward; the rest force a simulation mood.</summary>
        public enum Expression { Neutral, Blink, Relaxed, Alert, InnerBrow, Sleeping }

        /// <summary>The simulation's per-update face mood (weights 0-1).</summary>
        public struct Mood
        {
            public float alert;
            public float relaxed;
            public float sleeping;
            public float lookingAtViewer;
            public float stare;
            public float sun;
        }

        /// <summary>
        /// When set, each Update replaces the supplied mood with a fixed pose.
        /// </summary>
        public Expression? Forced;

        public float Upper { get; private set; }
        public float Lower { get; private set; }
        public float BrowRaise { get; private set; }
        public float BrowFurrow { get; private set; }

        /// <summary>The current glance offset.</summary>
        public Vector2 Saccade { get; private set; }
        public float EarsBack { get; private set; }
        public int Blinks { get; private set; }

        private float time;
        private float nextBlink;
        private float nextSaccade;
        private float upperBase;
        private float lowerBase;
        private float raise, furrow, ears;
        /// <summary>
        /// Start far in the past, so BlinkCurve returns 0 until the first blink.
        /// </summary>
        private float blinkAt = -10f;
        /// <summary>The bonus blink directly after one (one in six).</summary>
        private float secondBlinkAt = -10f;
        /// <summary>
        /// Number of values drawn so far; each Next hashes it, so the order of calls fixes every
        /// value.
        /// </summary>
        private int draw;
        private readonly uint seed;

        public DogFace(uint seed)
        {
            this.seed = seed;
            // The first blink comes 1 to 4 s in, the first glance at 0.5 s.
            nextBlink = 1f + 3f * Next();
            nextSaccade = 0.5f;
        }

        /// <summary>The face's own deterministic stream, on the simulation's hash
        /// (AmbientAnimalsConfig.Hash).</summary>
        private float Next() { return (float)AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(seed, (uint)draw++, 64206u, 11u)); }

        /// <summary>The blink's envelope (0-1): a smoothstep close over 0.07 s and
        /// reopen over 0.1 s, both scaled by <paramref name="slow"/>.</summary>
        public static float BlinkCurve(float since, float slow)
        {
            // Rises to 1 over closeT and falls back over holdT; with slow 1, at 0.035 s the phase
            // is 0.5 and the curve gives 0.5, and after 0.17 s it is 0.
            var closeT = 0.070f * slow;
            var holdT = 0.100f * slow;
            if (since < 0 || since > closeT + holdT) return 0;
            var phase = since < closeT ? since / closeT : 1f - (since - closeT) / holdT;
            return phase * phase * (3f - 2f * phase);
        }

        public void Update(float dt, Mood mood)
        {
            // Exponential approach that does not depend on how dt is split: after `seconds` of
            // time about 63% of the gap is closed.
            float Ease(float current, float target, float seconds)
            { return current + (target - current) * (1f - Mathf.Exp(-dt / seconds)); }

            time += dt;
            Mood effective = mood;
            if (Forced.HasValue) switch (Forced.Value)
            {
                case Expression.Neutral: effective = default; break;
                case Expression.Blink: effective = default;
                    // Brings the next blink forward to 1.2 s after the last one.
                    nextBlink = Mathf.Min(nextBlink, blinkAt + 1.2f); break;
                case Expression.Relaxed: effective = new Mood { relaxed = 1 }; break;
                case Expression.Alert: effective = new Mood { alert = 1 }; break;
                case Expression.InnerBrow: effective = new Mood { lookingAtViewer = 1 }; break;
                case Expression.Sleeping: effective = new Mood { sleeping = 1, relaxed = 1 }; break;
            }

            // eyelid targets from relaxed/alert/stare/sun, closing fully in sleep
            float upperTarget = 0.42f * effective.relaxed * (1f - effective.alert)
                                - 0.32f * effective.alert + 0.22f * effective.stare
                                + 0.30f * effective.sun * (1f - effective.relaxed)
                                - 0.12f * effective.lookingAtViewer;
            // Sleep pulls the lid toward fully closed; with relaxed 1 and sleeping 1 the target
            // moves from 0.42 to 1.
            if (effective.sleeping > 0) upperTarget = Mathf.Lerp(upperTarget, 1f, effective.sleeping);
            float lowerTarget = 0.22f * effective.relaxed * (1f - effective.alert)
                                - 0.15f * effective.alert + 0.30f * effective.stare
                                + 0.25f * effective.sun * (1f - effective.relaxed);
            if (effective.sleeping > 0) lowerTarget = Mathf.Lerp(lowerTarget, 1f, effective.sleeping);

            // The lids ease more slowly, over 0.8 s, once sleep is above one half.
            upperBase = Ease(upperBase, upperTarget, effective.sleeping > 0.5f ? 0.8f : 0.25f);
            lowerBase = Ease(lowerBase, lowerTarget, effective.sleeping > 0.5f ? 0.8f : 0.25f);

            raise = Ease(raise, Mathf.Clamp01(Mathf.Max(effective.lookingAtViewer, 0.6f * effective.alert)), 0.2f);
            // sun-furrow, suppressed while relaxed
            furrow = Ease(furrow, Mathf.Clamp01(effective.stare + 0.6f * effective.sun * (1f - effective.relaxed)), 0.3f);
            ears = Ease(ears, Mathf.Clamp01(Mathf.Max(effective.relaxed * (1f - effective.alert), effective.sleeping)), 0.6f);

            // A relaxed mood stretches the blink envelope by up to 1.8 times and also delays the
            // second blink.
            float sleepySlow = 1f + 0.8f * effective.relaxed;
            // No new blink starts while sleeping is 0.5 or more, but a pending second blink still
            // fires.
            if (effective.sleeping < 0.5f && time >= nextBlink)
            {
                blinkAt = time;
                Blinks++;
                // one-in-six bonus blink shortly after this one
                secondBlinkAt = Next() < 1f / 6f ? time + 0.250f * sleepySlow : -10f;
                // The next regular blink comes 3 to 8 s later.
                nextBlink = time + 3f + 5f * Next();
            }
            if (secondBlinkAt > 0 && time >= secondBlinkAt)
            {
                blinkAt = time;
                secondBlinkAt = -10f;
                Blinks++;
            }
            float blink = BlinkCurve(time - blinkAt, sleepySlow);

            // A blink pulls the upper lid toward 1 and the lower toward 0.55, weighted by the
            // envelope, and both stay within -0.35 to 1.
            Upper = Mathf.Clamp(Mathf.Lerp(upperBase, 1f, blink), -0.35f, 1f);
            Lower = Mathf.Clamp(Mathf.Lerp(lowerBase, 0.55f, blink), -0.35f, 1f);
            BrowRaise = Mathf.Clamp01(raise);
            // Raised brows cancel the furrow: with a raise of 1 the furrow is 0.
            BrowFurrow = Mathf.Clamp01(furrow) * (1f - BrowRaise);
            EarsBack = Mathf.Clamp01(ears);

            if (time >= nextSaccade)
            {
                // The glance spread runs from 4 with no stare down to 1 at full stare; x spans ±n,
                // y spans ±0.6n, and the next glance comes 0.3 to 1.5 s later.
                float n = Mathf.Lerp(4f, 1f, effective.stare);
                Saccade = new Vector2((Next() - 0.5f) * 2f * n, (Next() - 0.5f) * 1.2f * n);
                nextSaccade = time + 0.3f + 1.2f * Next();
            }
        }
    }
}
