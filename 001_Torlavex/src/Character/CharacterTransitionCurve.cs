/*
 * Maps motion ids to a small set of motion kinds and, for any pair of kinds, picks how long the
 * cross-fade lasts and which easing curve shapes its weight. Callers classify both motions, size
 * the blend with DurationSeconds, and pass elapsed time divided by that duration into EvaluateEase
 * each frame.
 */
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Transition timing and easing between character motions.
    ///
    /// The ease is a time reparameterisation <c>x = from + (to - from) * e(t)</c>
    /// with <c>e(0)=0, e(1)=1</c>: total displacement is preserved, only when the
    /// blend happens changes.
    /// </summary>
    public static class CharacterTransitionCurve
    {
        public static CharacterMotionKind ClassifyMotion(string motionId)
        {
            // A null or empty id is treated as standing still.
            if (string.IsNullOrEmpty(motionId))
            {
                return CharacterMotionKind.Idle;
            }

            switch (motionId.Trim().ToLowerInvariant())
            {
                case "idle":
                    return CharacterMotionKind.Idle;
                case "sit":
                    return CharacterMotionKind.Sit;
                case "walk":
                    return CharacterMotionKind.Walk;
                case "run":
                    return CharacterMotionKind.Run;
                case "jump":
                    return CharacterMotionKind.Jump;
                // Any unrecognised id, such as "dig", counts as Work, so it gets held-pose timing
                // and smoothstep easing.
                default:
                    return CharacterMotionKind.Work;
            }
        }

        /// <summary>
        /// Jump counts as locomotion, so a Jump-to-Idle stop uses the spring ease even though
        /// DurationSeconds gives it the 0.2 s airborne timing.
        /// </summary>
        public static bool IsLocomotion(CharacterMotionKind kind) =>
            kind == CharacterMotionKind.Walk || kind == CharacterMotionKind.Run || kind == CharacterMotionKind.Jump;

        public static bool IsStationary(CharacterMotionKind kind) =>
            kind == CharacterMotionKind.Idle || kind == CharacterMotionKind.Sit || kind == CharacterMotionKind.Work;

        /// <summary>
        /// Rules run in order and the first match wins: Sit to Jump returns 0.2 from the airborne
        /// rule before the held-pose rules, Run to Sit returns 0.5, and Walk to Run falls through
        /// to 0.26.
        /// </summary>
        public static float DurationSeconds(CharacterMotionKind from, CharacterMotionKind to)
        {
            // Same continuous state; a held Work pose gets the longer blend.
            if (from == to)
            {
                return from == CharacterMotionKind.Work ? 0.38f : 0.2f;
            }

            // Airborne transitions are snappy in both directions.
            if (to == CharacterMotionKind.Jump || from == CharacterMotionKind.Jump)
            {
                return 0.2f;
            }

            // Entering a held pose gets the full smooth ease.
            if (to == CharacterMotionKind.Work || to == CharacterMotionKind.Sit)
            {
                return 0.5f;
            }

            // Leaving a held pose for any non-jump motion that is not another held pose.
            if (from == CharacterMotionKind.Work || from == CharacterMotionKind.Sit)
            {
                return 0.4f;
            }

            // Stopping from locomotion into Idle is a fast, decisive stop.
            if (from == CharacterMotionKind.Run && to == CharacterMotionKind.Idle)
            {
                return 0.42f;
            }

            if (from == CharacterMotionKind.Walk && to == CharacterMotionKind.Idle)
            {
                return 0.36f;
            }

            // Departing from standing snaps to the gait.
            if (from == CharacterMotionKind.Idle && (to == CharacterMotionKind.Walk || to == CharacterMotionKind.Run))
            {
                return 0.22f;
            }

            return 0.26f;
        }

        /// <summary>
        /// Eased blend weight in [0,1]. Transitions into or out of Work and Sit
        /// use smoothstep; stops from locomotion into Idle use an eased spring;
        /// departures from Idle mix smootherstep with the spring; everything else
        /// uses smootherstep.
        /// </summary>
        public static float EvaluateEase(float t, CharacterMotionKind from, CharacterMotionKind to)
        {
            // Out-of-range t is clamped, so overshooting the duration holds the weight at 1.
            var normalized = Mathf.Clamp01(t);
            // The spring 1-(1-t)² is front-loaded; at t = 0.5, spring is 0.75, spring2 is 0.84375,
            // and smooth and smoother are both 0.5. Every curve is 0 at t = 0 and 1 at t = 1.
            var spring = normalized * (2f - normalized);
            var spring2 = spring * spring * (3f - 2f * spring);
            var smooth = normalized * normalized * (3f - 2f * normalized);
            var smoother = normalized * normalized * normalized * (normalized * (6f * normalized - 15f) + 10f);

            // Checked first, so any transition touching Work or Sit uses smoothstep, even Jump
            // into Sit.
            if (from == CharacterMotionKind.Work || to == CharacterMotionKind.Work || from == CharacterMotionKind.Sit || to == CharacterMotionKind.Sit)
            {
                return smooth;
            }

            if (IsLocomotion(from) && to == CharacterMotionKind.Idle)
            {
                return spring2;
            }

            if (from == CharacterMotionKind.Idle && IsLocomotion(to))
            {
                // Adds 30% of the spring: at t = 0.5 this gives 0.5 + 0.3 × 0.34375 ≈ 0.603.
                return Mathf.Lerp(smoother, spring2, 0.3f);
            }

            return smoother;
        }
    }
}
