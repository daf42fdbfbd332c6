/*
 * Measures and resolves overlaps between interface boxes and the frame ring as pure geometry.
 * Triangles splits the ring into two triangles for each pair of neighbouring sections. Overlap and
 * MoveAlongX both clip those triangles to a box's padded strip through XSpan or YSpan, which rely
 * on Clip. Clear searches vertical offsets one point at a time up to Reach, asks MoveAlongX for
 * the horizontal shift needed at each, and keeps the pair with the smallest sum. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // Keeps the menu's interface off the frame's wood: anything lying over the frame is moved by
    // the smallest step that finds clear space.
    //
    // The perimeter is the frame's ring of sections (FrameOutline), each pair of neighbouring
    // sections drawn as two triangles, so whether a box touches the frame is an exact question:
    // does it overlap any of those triangles.
    //
    // Kept apart from VisualElement so the rules can run under Edit Mode NUnit tests.
    public static class FrameClear
    {
        // How close a slot may come to the frame, and how far it may be nudged down or up.
        public const float Gap = 8f;                        // pt between a slot and the frame
        const float Reach = 200f;                           // the furthest a slot is moved vertically

        // The frame as triangles, two per pair of neighbouring sections, each with the wall its
        // first section lies along; the first section's outer corner comes first in each.
        public static List<(Vector2 outer, Vector2 a, Vector2 b, FrameOutline.Edge edge)> Triangles(
            IReadOnlyList<FrameOutline.Section> sections)
        {
            // A null ring yields no triangles, so Overlap returns null and Clear returns the box
            // unchanged.
            var triangles = new List<(Vector2 outer, Vector2 a, Vector2 b, FrameOutline.Edge edge)>();
            if (sections == null) return triangles;

            for (int i = 0; i + 1 < sections.Count; i++)
            {
                var from = sections[i];
                var to = sections[i + 1];
                // The quad between two sections is split along the diagonal from this section's
                // outer corner to the next section's inner corner; n sections give 2(n - 1)
                // triangles.
                triangles.Add((from.Outer, to.Outer, to.Inner, from.Edge));
                triangles.Add((from.Outer, to.Inner, from.Inner, from.Edge));
            }
            return triangles;
        }

        // The deepest overlap between a box (padded by gap) and the frame, with the wall it lies
        // along, or null when it overlaps none.
        public static (FrameOutline.Edge wall, float overlap)? Overlap(
            IReadOnlyList<FrameOutline.Section> sections, Rect box, float gap = 0f)
        {
            // Padding the box by gap on every side makes a box lying within gap of the wood count
            // as overlapping.
            var expanded = Rect.MinMaxRect(box.xMin - gap, box.yMin - gap,
                box.xMax + gap, box.yMax + gap);
            (FrameOutline.Edge wall, float overlap)? worst = null;

            foreach (var (outer, a, b, edge) in Triangles(sections))
            {
                // The overlap's depth is the smaller of its horizontal and vertical extents;
                // slivers of half a point or less are ignored.
                var width = XSpan(outer, a, b, expanded.yMin, expanded.yMax);
                if (width == null) continue;
                // The triangle's x extent inside the box's rows, intersected with the box's own x
                // range.
                float across = Mathf.Min(width.Value.hi, expanded.xMax)
                    - Mathf.Max(width.Value.lo, expanded.xMin);
                if (across <= 0.5f) continue;

                var height = YSpan(outer, a, b, expanded.xMin, expanded.xMax);
                // The same, measured vertically inside the box's columns; the depth is the
                // narrower of the two.
                float down = height == null ? 0f
                    : Mathf.Min(height.Value.hi, expanded.yMax) - Mathf.Max(height.Value.lo, expanded.yMin);
                float depth = Mathf.Min(across, down);
                if (depth <= 0.5f) continue;

                // Keeps the single deepest triangle and its wall rather than summing overlaps.
                if (worst == null || depth > worst.Value.overlap) worst = (edge, depth);
            }
            return worst;
        }

        // The box moved along a direction to the nearest spot clear of the frame, counting the
        // vertical and horizontal moves together, or the box as given when no spot is found
        // within Reach.
        public static Rect Clear(IReadOnlyList<FrameOutline.Section> sections, Rect box,
            Vector2 direction, float gap = Gap)
        {
            var triangles = Triangles(sections);
            // With no frame there is nothing to clear.
            if (triangles.Count == 0) return box;

            float furthest = float.MaxValue;
            Rect answer = box;

            // Step vertically one point at a time, and at each step find the horizontal move that
            // clears the box; keep the smallest combined move.
            float down = direction.y == 0 ? 0f : Reach;
            // Stops early once the vertical step alone reaches the best total, since no later step
            // can beat it. Worked example: needing 12 across at step 0 but 0 at step 5 gives
            // answer 5.
            for (float along = 0f; along <= down && along < furthest; along++)
            {
                var dropped = box;
                // Mathf.Sign returns 1 for zero, so a zero direction applies the move downward or
                // rightward.
                dropped.y += Mathf.Sign(direction.y) * along;

                float? across = MoveAlongX(triangles, dropped, direction.x, gap);
                // Ties keep the earlier, smaller vertical step.
                if (across == null || across.Value + along >= furthest) continue;

                furthest = across.Value + along;
                answer = dropped;
                answer.x += Mathf.Sign(direction.x) * across.Value;
            }

            return answer;
        }

        // How far a box must move along x, in the direction of sign, before it no longer overlaps
        // any triangle across its depth; null when it overlaps and has no direction to move in.
        // The box is padded by `gap`, so it comes to rest the gap off the wood.
        static float? MoveAlongX(
            List<(Vector2 outer, Vector2 a, Vector2 b, FrameOutline.Edge edge)> triangles,
            Rect box, float sign, float gap)
        {
            var expanded = Rect.MinMaxRect(box.xMin - gap, box.yMin - gap, box.xMax + gap, box.yMax + gap);
            var free = new List<(float lo, float hi)>();
            foreach (var (outer, a, b, _) in triangles)
            {
                var span = XSpan(outer, a, b, expanded.yMin, expanded.yMax);
                if (span == null) continue;

                // Converts each triangle's span into the range of shifts t over which the padded
                // box still overlaps it: moving right, span.lo < xMax + t and span.hi > xMin + t,
                // so t lies between span.lo - xMax and span.hi - xMin.
                if (sign >= 0) free.Add((span.Value.lo - expanded.xMax, span.Value.hi - expanded.xMin));
                else free.Add((expanded.xMin - span.Value.hi, expanded.xMax - span.Value.lo));
            }

            // Sorted by start so a single sweep can chain overlapping blocked ranges.
            free.Sort((p, q) => p.lo.CompareTo(q.lo));
            float reached = 0f;
            foreach (var run in free)
            {
                if (run.hi - run.lo <= 0.5f) continue;                  // a sliver, or nothing
                // A range covering the current shift pushes the shift to its end. Worked example:
                // (-10, 6), (4, 15), (20, 30) move reached to 6, then 15, then stop at 20 and
                // return 15.
                if (run.lo < reached - 0.25f && run.hi > reached + 0.25f)
                {
                    // With no direction, being blocked at the current position is final.
                    if (sign == 0f) return null;                        // blocked, with nowhere to go
                    reached = run.hi;
                }
                else if (run.lo >= reached + 0.25f) break;              // a clear gap to rest in
            }
            return reached;
        }

        // The range of x over which a triangle covers a horizontal strip.
        static (float lo, float hi)? XSpan(Vector2 a, Vector2 b, Vector2 c, float y0, float y1)
        {
            // The triangle clipped to the strip between y0 and y1; its vertices' x range is the
            // covered span.
            var inside = Clip(new[] { a, b, c }, p => p.y, y0, y1);
            if (inside.Count == 0) return null;

            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var p in inside)
            {
                lo = Mathf.Min(lo, p.x);
                hi = Mathf.Max(hi, p.x);
            }
            return (lo, hi);
        }

        /// <summary>
        /// The vertical counterpart of XSpan, clipping to the columns between x0 and x1.
        /// </summary>
        static (float lo, float hi)? YSpan(Vector2 a, Vector2 b, Vector2 c, float x0, float x1)
        {
            var inside = Clip(new[] { a, b, c }, p => p.x, x0, x1);
            if (inside.Count == 0) return null;

            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var p in inside)
            {
                lo = Mathf.Min(lo, p.y);
                hi = Mathf.Max(hi, p.y);
            }
            return (lo, hi);
        }

        // Sutherland-Hodgman against one axis-aligned range, for the covering range of a triangle.
        static List<Vector2> Clip(IReadOnlyList<Vector2> polygon, Func<Vector2, float> value,
            float lo, float hi)
        {
            var result = new List<Vector2>(polygon);
            // Two passes: first keeps points at or above lo, then keeps those at or below hi.
            foreach (var (limit, keepAbove) in new[] { (lo, true), (hi, false) })
            {
                var source = result;
                result = new List<Vector2>();
                for (int i = 0; i < source.Count; i++)
                {
                    var from = source[i];
                    var to = source[(i + 1) % source.Count];
                    bool fromIn = keepAbove ? value(from) >= limit : value(from) <= limit;
                    bool toIn = keepAbove ? value(to) >= limit : value(to) <= limit;
                    if (fromIn) result.Add(from);
                    if (fromIn != toIn)
                    {
                        // Where the edge crosses the limit; reached only when one endpoint is
                        // inside and the other is not, so their values differ.
                        float t = (limit - value(from)) / (value(to) - value(from));
                        result.Add(Vector2.Lerp(from, to, t));
                    }
                }
                // Once everything has been clipped away, the second pass would find nothing to
                // keep.
                if (result.Count == 0) break;
            }
            return result;
        }
    }
}
