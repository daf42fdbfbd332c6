/*
 * Animates a camera turn in thirds of a circle and, each tick, returns how much more to turn.
 * Press adds thirds to whatever is still outstanding and restarts a single eased curve over the
 * whole amount, starting at the current rate so the motion does not jolt. Step advances that curve
 * by the frame time, and Stop drops the rest. Curve and Slope are the position and its time
 * derivative, so they must change together.
 */
using UnityEngine;

namespace Torlavex.CameraControl
{
    /// <summary>
    /// The third person camera's turn by a third, played out as a short
    /// animation. A press while one is underway carries the current rate
    /// into the new turn.
    /// </summary>
    public sealed class ThirdTurn
    {
        /// <summary>One press, in radians: a third around.</summary>
        public const float Third = 2.0943952f;

        /// <summary>Seconds for one press, to settle.</summary>
        public const float Seconds = 0.7f;

        /// <summary>Seconds for one press when another is already underway.</summary>
        public const float QueuedSeconds = 0.4f;

        /// <summary>The most thirds that can be outstanding at once.</summary>
        public const int MostThirds = 3;

        /// <summary>
        /// total is the full turn of the current curve, launch its starting rate in radians per
        /// second, length its duration, clock the time spent, and done how much of total has been
        /// handed out.
        /// </summary>
        float total;
        float launch;
        float length;
        float clock;
        float done;

        /// <summary>Still turning.</summary>
        public bool Active { get { return length > 0f; } }

        /// <summary>What is not yet turned through.</summary>
        public float Left { get { return Active ? total - done : 0f; } }

        /// <summary>The current rate, read in the same measure as Left.</summary>
        public float Speed
        {
            // In radians per second; at the start of a curve it equals launch.
            get { return Active ? Slope(Mathf.Clamp01(clock / length)) : 0f; }
        }

        /// <summary>From 0 to 1, leaving and arriving at rest.</summary>
        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            float c = 1f - t;
            // 0 at t=0 and 1 at t=1, with rate 12·t·(1−t)², which is zero at both ends; at t=0.5
            // the value is 0.6875.
            return 1f - c * c * c * (1f + 3f * t);
        }

        /// <summary>The carry of a rate handed over, 0 at both ends.</summary>
        public static float Fade(float t)
        {
            t = Mathf.Clamp01(t);
            float c = 1f - t;
            // t·(1−t)³ starts with rate 1 and ends at 0 with rate 0, so a carried rate fades out
            // without moving the end point.
            return t * c * c * c;
        }

        /// <summary>
        /// Another third in that direction, added on to what is left; false
        /// when it would go past MostThirds.
        /// </summary>
        public bool Press(int steps)
        {
            if (steps == 0) return false;
            // The new target is what remains plus the press. From rest, steps 1 gives one third;
            // with half a third left and steps -1, the target is minus half a third.
            float turn = Left + (steps * Third);
            // At most three thirds, with a small tolerance for float error. A refused press leaves
            // the current turn untouched.
            if (Mathf.Abs(turn) > MostThirds * Third + 0.001f) return false;
            bool moving = Active;
            float release = Speed;                        // carried into a change
            // Non-zero only when the current rate runs against the new direction; turning back
            // lengthens the curve.
            float queued = Mathf.Max(0f, -release * Mathf.Sign(turn));
            // From rest, one third lasts 0.7 seconds and three thirds 1.2 seconds (0.4 per third);
            // a press while moving has a floor of 0.4.
            length = Mathf.Max(moving ? QueuedSeconds : Seconds,
                QueuedSeconds * (Mathf.Abs(turn) + queued * QueuedSeconds) / Third);
            total = turn;
            launch = release;
            // The remaining turn is folded into total and the curve restarts from zero, so the
            // angle stays continuous and nothing Step already handed out is counted twice.
            clock = done = 0f;
            return true;
        }

        /// <summary>How much turning this tick adds on; 0 when there is none.</summary>
        public float Step(float delta)
        {
            if (!Active || delta <= 0f) return 0f;
            clock += delta;
            float at;
            if (clock >= length)
            {
                // At the end the exact total is used, so the handed-out amounts always add up to
                // the whole turn without drift.
                at = total;
                length = 0f;
            }
            else
            {
                at = Curve(clock / length);
            }
            float add = at - done;
            done = at;
            // Once finished, the counters are cleared so Left reads 0.
            if (!Active) total = done = 0f;
            return add;
        }

        /// <summary>What is turned so far stands; the rest is dropped.</summary>
        public void Stop()
        {
            total = launch = length = clock = done = 0f;
        }

        /// <summary>How far the turning has got: the eased turn plus the carried rate.</summary>
        float Curve(float t)
        {
            return total * Ease(t) + launch * length * Fade(t);
        }

        /// <summary>The rate of Curve over time.</summary>
        float Slope(float t)
        {
            float c = 1f - t;
            return total * 12f * t * c * c / length + launch * c * c * (1f - 4f * t);
        }
    }
}
