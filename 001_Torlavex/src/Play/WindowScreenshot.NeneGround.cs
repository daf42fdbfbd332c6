/*
 * Measures how nēnē and goslings sit on the drawn ground during a captured walk, for a test run.
 * Add is called once per frame with that frame's posed creatures. It folds each bird's foot gap,
 * body-point clearance and slope into running extremes and sums that persist across calls. Every
 * 40th frame it also appends one readable log line. Summary turns the accumulated values into one
 * closing sentence and relies only on that shared state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.Live;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        // A nēnē's feet measured against the drawn ground, per frame of a captured walk. The exact
        // field the bird was meant to be on is reported alongside so a run shows how close the two
        // surfaces are.
        private sealed partial class NeneGround
        {
            public void Add(IReadOnlyList<Wildlife.NearCreature> poses, int frame, float t, List<string> log)
            {
                // Lines are collected only when frame is a multiple of 40 and something is posed,
                // so frame 80 gets a list and frame 81 gets null, which makes the later lines?.Add
                // a no-op.
                var lines = frame % 40 == 0 && poses.Count > 0
                    ? new List<string>() : null;
                foreach (var c in poses)
                {
                    var gosling = c.species == 21u; // the gosling (20 is the nēnē)
                    // Other species are skipped entirely and never count toward samples.
                    if (!gosling && c.species != 20u) continue;

                    var (x, z) = SiteFrame.FromUnity(c.position);
                    var footY = c.position.y;
                    var drawnY = drawn(x, z);
                    // A positive gap means the feet are above the drawn ground and a negative one
                    // means they have sunk into it; exactGap is how far the exact ground lies
                    // above the drawn one.
                    var gap = footY - drawnY;
                    var exactGap = exact(x, z) - drawnY;

                    // the slope of the drawn ground under the bird
                    var slopeX = (drawn(x + 0.1f, z) - drawn(x - 0.1f, z)) / 0.2f;
                    // Central differences 0.1 units either side give the gradient. Its magnitude
                    // becomes an angle, so slopeX 0.1763 with slopeZ 0 gives about 10°.
                    var slopeZ = (drawn(x, z + 0.1f) - drawn(x, z - 0.1f)) / 0.2f;
                    var slope = Mathf.Atan(Mathf.Sqrt(slopeX * slopeX + slopeZ * slopeZ))
                                * Mathf.Rad2Deg;

                    // The footprint half-widths and toe reach are smaller for goslings, and all
                    // three scale with the creature's scale.
                    var radiusX = (gosling ? 0.022f : 0.045f) * c.scale;
                    var radiusZ = (gosling ? 0.02f : 0.045f) * c.scale;
                    var reach = (gosling ? 0.045f : 0.09f) * c.scale;

                    var fwd = new Vector3(Mathf.Sin(c.yaw), 0f, Mathf.Cos(c.yaw));
                    // side is fwd turned a quarter turn in the horizontal plane, so yaw 0 gives
                    // fwd (0,0,1) and side (1,0,0).
                    var side = new Vector3(fwd.z, 0f, -fwd.x);
                    var tilt = WildlifeFlight.UnpackGround(c.ground);

                    // every point of the body, rump, toe and flanks, at the height the body now
                    // draws it, and what the drawn ground is at that foot
                    float worstPoint = float.NegativeInfinity, behind = float.NegativeInfinity,
                          worstPointGap = float.NegativeInfinity;
                    // The loops test six points: each flank crossed with rump, middle and toe.
                    foreach (var out_ in new[] { -radiusX, radiusX })
                    foreach (var ahead in new[] { -radiusZ, 0f, reach })
                    {
                        var (qx, qz) = SiteFrame.FromUnity(c.position + side * out_ + fwd * ahead);
                        // The point's height follows the body tilt, so tilt.x 0.5 at a toe reach
                        // of 0.09 puts it 0.045 above footY.
                        var qY = footY + tilt.x * ahead + tilt.y * out_;
                        // A positive worstPoint means the ground pokes above a posed point.
                        // worstPointGap ignores sign, and behind measures against the untilted
                        // foot height.
                        worstPoint = Mathf.Max(worstPoint, drawn(qx, qz) - qY);
                        worstPointGap = Mathf.Max(worstPointGap, Mathf.Abs(drawn(qx, qz) - qY));
                        behind = Mathf.Max(behind, drawn(qx, qz) - footY);
                    }

                    worstLevel = Mathf.Max(worstLevel, behind);
                    worstGap = Mathf.Max(worstGap, worstPointGap);
                    samples++;
                    sumGap += Mathf.Abs(gap);
                    sumExact += Mathf.Abs(exactGap);
                    worstSink = Mathf.Min(worstSink, gap);
                    worstFloat = Mathf.Max(worstFloat, gap);
                    worstExactSink = Mathf.Min(worstExactSink, exactGap);
                    worstExactFloat = Mathf.Max(worstExactFloat, exactGap);
                    // The slope is stored together with the worst point so the summary reports the
                    // slope where that worst case happened.
                    if (worstPoint > worstToe) { worstToe = worstPoint; worstToeSlope = slope; }
                    steepest = Mathf.Max(steepest, slope);
                    // The 10° cut matches the wording of the summary.
                    if (slope >= 10f)
                    {
                        sloped++;
                        worstToeSloped = Mathf.Max(worstToeSloped, worstPoint);
                    }

                    lines?.Add(Invariant(
                        $"{(gosling ? "gosling" : "adult")} feet {gap * SearchRadius:0.0} cm ") +
                        Invariant($"(exact ground {exactGap * SearchRadius:0.0} cm), slope {slope:0}°, ") +
                        Invariant($"ground over a foot point {worstPoint * SearchRadius:0.0} cm ") +
                        Invariant($"({behind * SearchRadius:0.0} cm with level feet)"));
                }

                // Even with poses present, no line is logged if none of them were nēnē.
                if (lines != null && lines.Count > 0)
                    log.Add($"frame {frame} ({t:0.00} s): nēnē over the drawn ground: {string.Join("; ", lines)}");
            }

            /// <summary>
            /// Invariant culture keeps the decimal separator a dot whatever the machine's locale.
            /// </summary>
            private static string Invariant(FormattableString text)
            {
                return FormattableString.Invariant(text);
            }

            public string Summary()
            {
                // This early return also keeps the mean divisions from dividing by zero.
                if (samples == 0) return "nēnē ground check: no bird was posed";
                return
                    Invariant($"nēnē ground check over {samples} bird frames: feet over the drawn ground from {worstSink * SearchRadius:0.00} to {worstFloat * SearchRadius:0.00} cm (mean |gap| {sumGap / samples * 100d:0.00} cm); ") +
                    Invariant($"the exact ground, where they stood before, from {worstExactSink * SearchRadius:0.00} to {worstExactFloat * SearchRadius:0.00} cm (mean |gap| {sumExact / samples * 100d:0.00} cm); ") +
                    Invariant($"the drawn ground at most {worstToe * SearchRadius:0.00} cm over a posed foot point (slope {worstToeSlope:0}°; {worstLevel * SearchRadius:0.00} cm with level feet), and at most {worstGap * SearchRadius:0.00} cm off one; steepest {steepest:0}°; ") +
                    (sloped == 0
                        ? "no bird frame on a slope of 10° or more"
                        : Invariant($"{sloped} bird frames on slopes of 10° or more, ground at most {worstToeSloped * SearchRadius:0.00} cm over a foot point there"));
            }
        }

        // What the drop between two captures is, from the instrument's own fields: when contact
        // happened, how low the body sank past it, and how far it had risen before.
        private sealed class FallReading
        {
            public float rise;
            /// <summary>
            /// The value -1 marks a moment that has not happened yet.
            /// </summary>
            public float touchAt = -1f;
            public float crashAt = -1f;
            /// <summary>
            /// lowest starts at float.MaxValue so that the first height compared against it
            /// replaces it.
            /// </summary>
            public float lowest = float.MaxValue;
            public int touchFrame = -1;
            public int crashFrame = -1;
        }
    }
}
