/*
 * Plans a herding dog's run as a list of per-frame states at a fixed 30 updates per second,
 * carrying pace and heading from one scripted step into the next. Small static helpers sit
 * alongside it: invariant-culture number parsing with a fallback, fixed two-place formatting, a
 * clamped smoothstep, a yaw for a fallen trunk's line, a check for pre-existing residents of a
 * species, and a stump placement summary. A nested view record holds a camera position, target,
 * field of view and figures, and a ramp tracker records the top speed and the largest
 * single-update jump.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Each step runs round(seconds × 30) frames. On each frame the pace moves toward the
        /// step's target by acceleration/30, the heading turns by turn/30, and the dog advances
        /// pace/30 along it. Pace starts at zero and carries over between steps, so the step (2, 4,
        /// 2, 0) reaches a pace of 4 exactly on frame 60. An empty script returns an empty list.
        /// </summary>
        internal static List<Torlavex.Live.DogState> DogPath(Vector2 origin, Vector2 heading,
            (float seconds, float pace, float acceleration, float turn)[] script)
        {
            var states = new List<Torlavex.Live.DogState>();
            var position = origin;
            // A zero heading normalizes to zero, so the dog would never leave the origin.
            var forward = heading.normalized;
            var pace = 0f;
            foreach (var (seconds, target, acceleration, turn) in script)
            {
                var frames = Mathf.RoundToInt(seconds * 30f);
                for (var f = 0; f < frames; f++)
                {
                    pace = Mathf.MoveTowards(pace, target, acceleration / 30f);
                    forward = Torlavex.Live.DogSchedule.Rotate(forward, turn / 30f);
                    var next = position + forward * pace / 30f;
                    // Turn is taken in degrees and converted to radians for turnRate, and the dog
                    // pants only above a pace of 3.
                    states.Add(new Torlavex.Live.DogState
                    {
                        position = next,
                        forward = forward,
                        velocity = forward * pace,
                        turnRate = turn * Mathf.Deg2Rad,
                        // The dog looks six metres ahead along its run.
                        look = next + forward * 6f,
                        activity = "review",
                        pant = pace > 3f ? 1 : 0,
                    });
                    position = next;
                }
            }
            return states;
        }

        /// <summary>
        /// Computes 3t² − 2t³ after clamping: 0.25 maps to 0.15625, 0.5 to 0.5, and anything past 1
        /// to 1.
        /// </summary>
        internal static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        // The parse never assumes the host's decimal separator, and a
        // value that does not parse falls back rather than failing.
        internal static float MetresFromSay(string text, float fallback)
        {
            // NumberStyles.Float accepts "1.5" and "2e3" but allows no thousands separator, so
            // "1,5" returns the fallback.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        // The bearing of a fallen trunk's line, turned half a circle when it
        // points towards positive x.
        internal static float ForestBearing(string id)
        {
            var fallen = FallenTrees.Direction(FallenTrees.Bearing(id));
            var yaw = Mathf.Atan2(fallen.Item2, fallen.Item1);
            // The sum equals cos(yaw − π) = −cos(yaw), which is negative exactly when the x part
            // is positive. So (1, 0) gives yaw 0 and becomes π, while (−1, 1) keeps 3π/4.
            if (Mathf.Sin(yaw) * Mathf.Sin(Mathf.PI) + Mathf.Cos(yaw) * Mathf.Cos(Mathf.PI) < 0f)
            {
                yaw += Mathf.PI;
            }
            return yaw;
        }

        internal static float CrossfadeTime(string text, float fallback)
        {
            // Uses the same invariant parse: "0.75" gives 0.75, while an empty string or "0,75"
            // gives the fallback.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        internal static bool HasPreExisting(JToken state, string species)
        {
            // A resident with no preExisting value casts to null and does not count, and the
            // species must match exactly, case included.
            return SiteRules.Residents(state).Any(p => (bool?)p["preExisting"] == true && (string)p["species"] == species);
        }

        internal static string TwoPlaces(double value)
        {
            // Always uses a dot and two decimals whatever the host culture: 3.14159 gives "3.14"
            // and 0.5 gives "0.50".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static float NumberFromSay(string text, float fallback)
        {
            // Only surrounding whitespace is allowed, so a value with a unit such as "3 m" returns
            // the fallback.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }

        /// <summary>
        /// Reports variant, stage, the matrix's translation column, its yaw in degrees and only the
        /// x axis of its scale.
        /// </summary>
        internal static string StumpSummary(Torlavex.Live.PlantVisual visual)
        {
            if (visual == null || !visual.StumpFrame(out var variant, out var stage, out var frame))
            {
                return "none";
            }
            return string.Format("v{0} s{1} at {2:0.00} yaw {3:0.0} scale {4:0.00}",
                variant, stage, (Vector3)frame.GetColumn(3), frame.rotation.eulerAngles.y, frame.lossyScale.x);
        }

        private readonly struct SitePhotoView
        {
            public readonly string name;
            public readonly string structure;
            public readonly float cx;
            public readonly float cz;
            public readonly float cy;
            public readonly float tx;
            public readonly float tz;
            public readonly float ty;
            public readonly float fieldOfView;
            public readonly (float, float, float)[] figures;

            /// <summary>
            /// The camera and target coordinates are taken in x, z, y order.
            /// </summary>
            public SitePhotoView(string name, string structure, float cx, float cz, float cy, float tx, float tz, float ty, float fieldOfView, params (float, float, float)[] figures)
            {
                this.name = name;
                this.structure = structure;
                this.cx = cx;
                this.cz = cz;
                this.cy = cy;
                this.tx = tx;
                this.tz = tz;
                this.fieldOfView = fieldOfView;
                this.figures = figures;
                this.ty = ty;
            }
        }

        /// <summary>
        /// Fed one speed per update, it keeps the highest speed and the largest change between
        /// consecutive speeds.
        /// </summary>
        private sealed class HenRamp
        {
            private readonly string name;
            private readonly string unit;
            private float top;
            private float step;
            private float last = float.NaN;

            public HenRamp(string name, string unit) { this.name = name; this.unit = unit; }

            public void Add(float speed)
            {
                // Because last starts as NaN, the first speed sets no step. Speeds 2, 5, 4 give a
                // step of 3 and a top of 5.
                if (!float.IsNaN(last)) step = Mathf.Max(step, Mathf.Abs(speed - last));
                last = speed;
                top = Mathf.Max(top, speed);
            }

            /// <summary>
            /// Those speeds report 60 %. A top of zero reports 0 % instead of dividing by zero, and
            /// since top starts at zero, only positive speeds raise it.
            /// </summary>
            public override string ToString() =>
                string.Format(CultureInfo.InvariantCulture,
                    "{0}: top {1:0.00} {2}, largest change in one update {3:0.00} {2} ({4:0} % of the top)",
                    name, top, unit, step, top > 0f ? 100f * step / top : 0f);
        }
    }
}
