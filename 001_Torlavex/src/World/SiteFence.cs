/*
 * Measures a fence polyline by distance along its chain and cuts it into drawn runs around gate
 * gaps. Project turns a ground point into that distance via the nearest point on any segment. At
 * turns a distance back into a point and unit direction. Openings projects each gate and spreads
 * it by half its width either way. Runs turns those intervals into cut distances and builds each
 * fenced stretch from At endpoints plus the vertices between. Nothing is cached, so each call
 * walks Points and Gates afresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    /// A property boundary: a polyline of `Points` (ground XZ) drawn as a fence of
    /// `Height` metres on posts `Spacing` apart. `Gates` are openings - position (the
    /// point on the line) and width - so a path to the house can pass through.
    public sealed class SiteFence
    {
        /// Styles the renderer knows: how a run of fence is drawn, between its posts.
        public static readonly string[] Styles = { "post-and-wire", "chain-link", "hog-wire", "post-and-rail", "board", "barbed-wire" };
        public string Style = "post-and-wire";

        public const string PostAndWire = "post-and-wire";
        public const string ChainLink = "chain-link";
        public const string HogWire = "hog-wire";
        public const string PostAndRail = "post-and-rail";
        public const string Board = "board";
        public const string BarbedWire = "barbed-wire";
        /// Rendered at all.
        public bool Rendered = true;

        public string Id;
        public List<Vector2> Points;
        public bool Closed;
        public float Height = 1.8f;
        /// Distance between posts, metres.
        public float Spacing = 3f;

        /// Openings. Each is the point *on the line* and the gap's width, in metres.
        /// A point that isn't on the line snaps to the nearest spot that is.
        public List<(Vector2 point, float width)> Gates = new List<(Vector2, float)>();

        /// The leaves. `leaf` indexes `Gates`; `open` is the swing.
        public List<(int leaf, float open)> GateLeaves = new List<(int, float)>();

        // Gate structure, metres.
        public const float GatePostSize = 0.16f;
        public const float GatePostHeight = 1.5f;
        public const float GateHeight = 1.25f;
        public const float BraceLength = 2.4f;
        public const float BraceRail = 1.25f;

        /// Where a point on the world is, as a distance measured along the fence
        /// chain - the one coordinate every opening is expressed in.
        public float Project(Vector2 p)
        {
            // best starts at MaxValue so the first segment always wins; with fewer than two points
            // the loop never runs and the result is 0.
            float best = float.MaxValue, bestD = 0, d = 0;
            var pts = Chain();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector2 a = pts[i], b = pts[i + 1];
                float len = Vector2.Distance(a, b);
                // t is the foot of the perpendicular, clamped to the segment, and a zero-length
                // segment takes t = 0 instead of dividing by zero. Example: a=(0,0), b=(4,0),
                // p=(1,3) gives dot 4, len² 16, t 0.25, foot (1,0), distance 3.
                float t = len > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, b - a) / (len * len)) : 0f;
                float dist = Vector2.Distance(p, a + (b - a) * t);
                // Strict < keeps the earlier segment on a tie, such as a point nearest a shared
                // vertex.
                if (dist < best) { best = dist; bestD = d + t * len; }
                d += len;
            }
            return bestD;
        }

        /// The point and unit direction at a distance along the fence chain.
        public (Vector2 point, Vector2 dir) At(float distance)
        {
            float d = 0;
            var pts = Chain();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector2 a = pts[i], b = pts[i + 1];
                float len = Vector2.Distance(a, b);
                // The last segment also takes distances past the chain's end, and the clamp pins
                // them to its final point; negative distances likewise clamp to the first point.
                if (distance <= d + len || i + 2 == pts.Count)
                    return (a + (b - a) * Mathf.Clamp01(len > 0 ? (distance - d) / len : 0), len > 0 ? (b - a) / len : Vector2.right);
                d += len;
            }
            // Reached only with fewer than two points; an empty list makes Points[0] throw.
            return (Points[0], Vector2.right);
        }

        /// Gap intervals along the chain, by distance, in ascending order.
        public List<(float from, float to)> Openings()
        {
            var raw = new List<(float, float)>();
            foreach ((Vector2 point, float width) in Gates)
            {
                float d = Project(point);
                // Example: a gate projecting to 10 with width 2 becomes the gap (9, 11).
                raw.Add((d - width / 2, d + width / 2));
            }
            // Sorting by gap start lets Runs pair cuts in order.
            raw.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return raw;
        }

        /// The runs of fence between and around the gaps - the dash pattern the renderer
        /// draws: from the chain's start to the first gap, gap to gap, the last gap to
        /// its end. No gaps is one run, the whole chain. Each run is its own polyline.
        /// A run shorter than a tenth of a metre is no run at all.
        public List<List<Vector2>> Runs()
        {
            var runs = new List<List<Vector2>>();
            // Cuts alternate fence-start, gap-start, gap-end, and so on, ending at the chain
            // length. Example: length 20 with gap (9, 11) gives 0, 9, 11, 20, and stepping by two
            // yields runs 0–9 and 11–20.
            var cuts = new List<float> { 0f };
            foreach ((float from, float to) in Openings()) { cuts.Add(from); cuts.Add(to); }
            float end = 0;
            var pts = Chain();
            for (int i = 0; i + 1 < pts.Count; i++) end += Vector2.Distance(pts[i], pts[i + 1]);
            cuts.Add(end);
            for (int i = 0; i + 1 < cuts.Count; i += 2)
            {
                float from = cuts[i], to = cuts[i + 1];
                // The same test skips inverted stretches, as when gaps overlap.
                if (to - from < 0.1f) continue;
                var run = new List<Vector2> { At(from).point };
                float d = 0;
                for (int k = 0; k + 1 < pts.Count; k++)
                {
                    d += Vector2.Distance(pts[k], pts[k + 1]);
                    // Strict bounds leave out vertices exactly at a cut, which At already supplies
                    // as endpoints.
                    if (d > from && d < to) run.Add(pts[k + 1]);
                }
                run.Add(At(to).point);
                runs.Add(run);
            }
            return runs;
        }

        /// The chain as walked: Points, plus the first point again when a closed
        /// loop does not already end where it began.
        private List<Vector2> Chain()
        {
            if (!Closed || Points.Count < 3 || Points[0] == Points[Points.Count - 1]) return Points;
            return new List<Vector2>(Points) { Points[0] };
        }
    }
}
