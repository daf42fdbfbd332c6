/*
 * Builds the frame's outline as one closed, clockwise list of sections, each pairing an inner
 * point on the border's inner edge with an outer point just past the shape's rim. Build makes all
 * four corners first through Corner, which traces the shape's corner arc or falls back to
 * ButtJoint. It then walks corner, side, corner, and so on, appending to a single list; only the
 * housing side adds sections, sampled from Swell. The first section is repeated at the end, and
 * Fringes runs last because it reads each section's neighbours. HousingSwell repeats the corner
 * work to expose the swell alone, and LeafCorner places the cut by bisection, apart from the
 * outline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.UI
{
    // The outline of a display's frame, as a closed run of sections round its
    // four borders. Each corner is traced along the shape's rounded corner, and
    // the side that carries the housing swells above the border around it.
    public static class FrameOutline
    {
        /// <summary>
        /// The declared order matches the clockwise walk that Build and Side follow.
        /// </summary>
        public enum Edge { Top, Right, Bottom, Left }

        /// <summary>
        /// Per-border widths and fringe widths; Width and Fringe pick one by edge, and any value
        /// other than Top, Right or Bottom reads the Left field.
        /// </summary>
        public struct Bands
        {
            public float Top;
            public float Right;
            public float Bottom;
            public float Left;
            public float FringeTop;
            public float FringeRight;
            public float FringeBottom;
            public float FringeLeft;

            public float Width(Edge e) =>
                e == Edge.Top ? Top : e == Edge.Right ? Right : e == Edge.Bottom ? Bottom : Left;
            public float Fringe(Edge e) =>
                e == Edge.Top ? FringeTop : e == Edge.Right ? FringeRight : e == Edge.Bottom ? FringeBottom : FringeLeft;
        }

        /// <summary>
        /// One cross-section of the frame: Inner lies on the border's inner edge and Outer beyond
        /// the rim. Fringe is set by Fringes, or by ButtJoint for sections marked Cut, which
        /// Fringes leaves alone. Along is the section's position on its own edge: x for Top and
        /// Bottom, y for Left and Right.
        /// </summary>
        public struct Section
        {
            public Vector2 Outer;
            public Vector2 Fringe;
            public Vector2 Inner;
            public float FringeWidth;
            public Edge Edge;
            public float Along;
            public bool Cut;
        }

        // How quickly a housing swell falls off either side of the housing.
        const float SwellRadius = 22f;

        // How wide the blend is where a swell meets the border's own width.
        const float SwellFoot = 12f;

        // Structure grows this much outside the shape's rim.
        public const float Overhang = 1.5f;

        // A corner's arc is traced in about this many sections.
        const int CornerSteps = 40;

        // A corner with less room than this beyond a border is treated as
        // having none on that side.
        public const float MinCornerRoom = 4f;

        // The crystal leaf's cut, in display points scaled with the display.
        public const float LeafCutInsetH = 0.006f;
        public const float LeafCutInsetV = 0.088f;

        // How far the cut's ends carry, as fractions of the size.
        public const float LeafCutEndH = 0.82f;
        public const float LeafCutEndV = 0.78f;

        // How far the cut stands back from the hidden region, in display points.
        const float LeafCutMargin = 0.5f;

        // How far a housing stands proud of the border's fringe.
        public static float HousingMargin(Bands bands, Edge edge)
        {
            // Swell adds this to the housing's depth to get the crest of the swell.
            return bands.Fringe(edge) + 8f;
        }

        // The whole outline, clockwise from the top-right corner: each corner
        // followed by the side that leaves it, closed on its first section.
        public static List<Section> Build(
            float width, float height, DisplayShape shape,
            Bands bands, Edge? housing)
        {
            // Corner swaps each arc point's x and y when this is set.
            bool landscape = width > height;

            // Each pair names the corner between two borders; run i's corner is followed by the
            // side runs[i].to, which leads into corner i + 1.
            var runs = new[]
            {
                (from: Edge.Top, to: Edge.Right),
                (from: Edge.Right, to: Edge.Bottom),
                (from: Edge.Bottom, to: Edge.Left),
                (from: Edge.Left, to: Edge.Top),
            };

            // All corners are built before any side, because each side needs the first inner point
            // of the corner that follows it.
            var corners = new List<Section>[runs.Length];
            for (var i = 0; i < runs.Length; i++)
            {
                corners[i] = new List<Section>();
                Corner(
                    width, height, shape, landscape, bands,
                    runs[i].from, runs[i].to, corners[i]);
            }

            // And the sides between them, walking round the way the corners do.
            var outline = new List<Section>();
            for (var i = 0; i < runs.Length; i++)
            {
                // For i = 0 this is the top-right corner followed by the Right side, ending where
                // the right-bottom corner begins.
                var piece = runs[i].to;
                outline.AddRange(corners[i]);
                // Side is given this corner's last inner point and the next corner's first inner
                // point, and adds sections only strictly between them.
                Side(
                    width, height, shape, bands, piece,
                    housing == piece, corners[i][corners[i].Count - 1].Inner,
                    corners[(i + 1) % runs.Length][0].Inner, outline);
            }

            // Back where the walk began, so that the two ends of the run are
            // always the same.
            outline.Add(outline[0]);

            // Fringes treats the final section as a copy of the first and rewrites it once the
            // first is done.
            Fringes(outline);
            return outline;
        }

        // --- corners --------------------------------------------------------------

        // One corner, from one side of it to the other, handed over as sections of
        // the run that crosses it. Where the corner has no room beyond one of its
        // borders the two borders butt together; otherwise the sections follow the
        // shape's arc, drawn in by the border widths.
        static void Corner(
            float width, float height, DisplayShape shape, bool landscape,
            Bands bands, Edge from, Edge to, List<Section> sections)
        {
            // The border each side belongs to, by the corner's own names.
            var whichX = from == Edge.Top || from == Edge.Bottom ? from : to;
            // For the Top→Right corner, whichX is Top and whichY is Right, so thickX takes the
            // Right border's width and thickY the Top's.
            var whichY = from == Edge.Left || from == Edge.Right ? from : to;
            float thickX = bands.Width(whichY);
            float thickY = bands.Width(whichX);

            // The corner's shape, traversed from the piece being come off to the
            // one going on.
            var points = new List<Vector2>();
            var arc = shape.Corner;
            // An empty arc leaves a single point at the origin, so both extents are zero and the
            // corner always ends up as a butt joint.
            if (arc.Length == 0)
            {
                points.Add(Vector2.zero);
            }
            else
            {
                // With 100 arc points the stride is 2, giving 50 samples; arcs of fewer than 80
                // points are sampled at every point.
                var stride = Mathf.Max(1, arc.Length / CornerSteps);
                for (var i = 0; i < arc.Length; i += stride)
                {
                    points.Add(landscape ? new Vector2(arc[i].y, arc[i].x) : arc[i]);
                }

                // Always down to the arc's last point, whatever the stride.
                var last = landscape
                    ? new Vector2(arc[arc.Length - 1].y, arc[arc.Length - 1].x)
                    : arc[arc.Length - 1];
                if (points[points.Count - 1] != last)
                {
                    points.Add(last);
                }

                // Reversing restores the order that the reads below rely on: points[0] carries the
                // horizontal extent and the last point the vertical one.
                if (landscape)
                {
                    points.Reverse();
                }
            }

            // These are the arc's extents in corner-local space, measured inward from the screen
            // corner.
            float cornerX = points[0].x;
            float cornerY = points[points.Count - 1].y;

            // Too little room beyond a border counts as none.
            if (cornerX - thickX > 0f && cornerX - thickX < MinCornerRoom)
            {
                // With cornerX 10 and thickX 7 the 3 points left are under MinCornerRoom, so
                // thickX becomes 10, diagonalX becomes 0, and the corner is butted.
                thickX = cornerX;
            }
            if (cornerY - thickY > 0f && cornerY - thickY < MinCornerRoom)
            {
                thickY = cornerY;
            }

            // These scale factors squeeze the arc into the room beyond the borders: with cornerX
            // 20 and thickX 5, diagonalX is 0.75. A sample x of 0 then lands at 5, and a sample x
            // of 20 stays at 20.
            float diagonalX = cornerX > thickX ? (cornerX - thickX) / cornerX : 0f;
            float diagonalY = cornerY > thickY ? (cornerY - thickY) / cornerY : 0f;

            // right and bottom tell Cw which way to mirror; forward means the run arrives on the
            // horizontal border, Top or Bottom.
            bool right = whichY == Edge.Right;
            bool bottom = whichX == Edge.Bottom;
            bool forward = from == whichX;

            // Note that ButtJoint takes thickY as its horizontal-border depth h and thickX as the
            // vertical one v.
            if (diagonalX == 0f || diagonalY == 0f)
            {
                ButtJoint(
                    bands, whichX, whichY, thickY, thickX, forward,
                    local => Cw(local, width, height, right, bottom),
                    sections);
                return;
            }

            int count = points.Count;

            // The arc's point nearest the diagonal, where the two borders mitre.
            var deepest = 0;
            // This finds the sample where |x − y| is smallest, the one closest to the corner's 45°
            // line.
            for (var i = 1; i < count; i++)
            {
                if (Mathf.Abs(points[i].x - points[i].y) < Mathf.Abs(points[deepest].x - points[deepest].y))
                {
                    deepest = i;
                }
            }
            // The mitre is counted in walk order, so a backward walk mirrors the index.
            int mitre = forward ? deepest : count - 1 - deepest;

            // first marks where this corner starts in the shared list, so the AlongTheCurve calls
            // below can index its sections.
            int first = sections.Count;
            for (var step = 0; step < count; step++)
            {
                var index = forward ? step : count - 1 - step;
                var sample = points[index];

                var local = new Vector2(thickX + sample.x * diagonalX, thickY + sample.y * diagonalY);
                var outerLocal = sample;
                // lifted points from the inner point to the arc point; when the two coincide, (-1,
                // -1) points out toward the screen corner in local space.
                var lifted = outerLocal - local;

                if (lifted.sqrMagnitude > 1e-6f)
                {
                    lifted = outerLocal - local;
                }
                else lifted = new Vector2(-1f, -1f); // the corner and its outer point coincide

                // Outer always ends Overhang (1.5) beyond the arc point, along that direction.
                outerLocal += lifted.normalized * Overhang;

                // The fringe width eases from the arriving border's value to the leaving one's
                // over the run; a single-point run uses the halfway value.
                var fringeWidth = Mathf.Lerp(
                    bands.Fringe(from), bands.Fringe(to),
                    Mathf.SmoothStep(0f, 1f, count > 1 ? step / (float)(count - 1) : 0.5f));

                // Sections before the mitre belong to the arriving border; the mitre and
                // everything after it belong to the leaving border.
                var section = new Section
                {
                    Outer = Cw(outerLocal, width, height, right, bottom),
                    Inner = Cw(local, width, height, right, bottom),
                    Edge = step < mitre ? from : to,
                    FringeWidth = fringeWidth,
                };

                // At the mitre the section is written twice, once for the border
                // the run arrives on and once for the one it leaves on.
                if (step == mitre)
                {
                    // Because of this copy the corner adds count + 1 sections: first through first
                    // + mitre make the arriving half, and first + mitre + 1 through first + count
                    // make the leaving half.
                    var arrival = section;
                    arrival.Edge = from;
                    sections.Add(arrival);
                }

                sections.Add(section);
            }

            // Measure each border's half of the corner along the curve.
            AlongTheCurve(sections, first, first + mitre, from);
            // Each half is measured from its outer end inward to its own copy of the mitre, so
            // both copies get an Along on their own edge.
            AlongTheCurve(sections, first + count, first + mitre + 1, to);
        }

        /// <summary>
        /// Local points are measured inward from the nearest corner; with width 400 and right set,
        /// a local x of 10 becomes 390.
        /// </summary>
        static Vector2 Cw(Vector2 local, float width, float height, bool right, bool bottom)
        {
            return new Vector2(right ? width - local.x : local.x, bottom ? height - local.y : local.y);
        }

        static float Coordinate(Edge piece, Vector2 point)
        {
            return piece == Edge.Top || piece == Edge.Bottom ? point.x : point.y;
        }

        // Gives the sections from the end of a corner's run to its mitre their
        // distance along the border, starting from the end's own coordinate and
        // following the curve towards the mitre.
        static void AlongTheCurve(List<Section> sections, int end, int mitre, Edge piece)
        {
            // The walk can run up or down the list. sign makes Along rise or fall the same way the
            // edge's screen coordinate does, so the arc length continues from the end's own
            // coordinate. The loop stops only on reaching mitre.
            var step = mitre >= end ? 1 : -1;
            float sign = Coordinate(piece, sections[mitre].Inner)
                       >= Coordinate(piece, sections[end].Inner) ? 1f : -1f;
            var along = Coordinate(piece, sections[end].Inner);
            for (var k = end; ; k += step)
            {
                if (k != end)
                {
                    along += sign * Vector2.Distance(sections[k].Inner, sections[k - step].Inner);
                }

                var s = sections[k];
                s.Along = along;
                sections[k] = s;

                if (k == mitre)
                {
                    break;
                }
            }
        }

        // A corner with no room for the diagonal on one axis butts its two borders
        // together instead, with each border's fringe capped at what the butt
        // leaves room for.
        static void ButtJoint(
            Bands bands, Edge horizontal, Edge vertical, float h, float v, bool forward,
            System.Func<Vector2, Vector2> screen, List<Section> sections)
        {
            // The cap keeps the seam at h − fringeH no nearer the screen edge than −Overhang: with
            // h 3 and a fringe of 6, fringeH becomes 4.5 and the seam lies at −1.5.
            float fringeH = Mathf.Min(bands.Fringe(horizontal), h + Overhang);
            float fringeV = Mathf.Min(bands.Fringe(vertical), v + Overhang);

            // The seam is shared: it is the lip's fringe point, the stile's outer point, and the
            // whole of the zero-width end section.
            var seam = screen(new Vector2(-Overhang, h - fringeH));
            var lip = new Section
            {
                Outer = screen(new Vector2(-Overhang, -Overhang)),
                Fringe = seam,
                Inner = screen(new Vector2(-Overhang, h)),
                Edge = horizontal,
                FringeWidth = fringeH,
                Cut = true,
            };
            lip.Along = Coordinate(horizontal, lip.Inner);

            var stile = new Section
            {
                Outer = seam,
                Fringe = screen(new Vector2(v - fringeV, h - fringeH)),
                Inner = screen(new Vector2(v, h - fringeH)),
                Edge = vertical,
                FringeWidth = fringeV,
                Cut = true,
            };
            stile.Along = Coordinate(vertical, stile.Inner);

            // A forward run arrives on the horizontal border, so the zero-width end piece between
            // lip and stile is labelled with the vertical border it leaves on.
            var edge = forward ? vertical : horizontal;
            var end = new Section
            {
                Outer = seam,
                Fringe = seam,
                Inner = seam,
                Edge = edge,
                Along = Coordinate(edge, seam),
                Cut = true,
            };

            if (forward)
            {
                sections.Add(lip);
                sections.Add(end);
                sections.Add(stile);
            }
            else
            {
                sections.Add(stile);
                sections.Add(end);
                sections.Add(lip);
            }
        }

        // Where the crystal leaf's cut stands in a corner: the deepest point that
        // is still hidden under the shape along both arms, found by bisection,
        // then set back by the insets and the margin.
        public static Vector2 LeafCorner(DisplayShape shape, bool landscape, float size)
        {
            float runH = 0.732f * size;
            float runV = 0.774f * size;

            // Depth of the shape along each of the two arms.
            float FromHorizontal(float p) => landscape ? shape.SideDepth(p) : shape.CornerDepth(p);
            float FromVertical(float q) => landscape ? shape.CornerDepth(q) : shape.SideDepth(q);

            // A depth t counts as hidden only if it is no deeper than the shape along both arms,
            // each read at t plus that arm's run.
            bool Hidden(float t) =>
                t <= FromHorizontal(t + runH)
                && t <= FromVertical(t + runV);

            // This bisects between 0 and the larger reach. After 24 halvings lo is the last depth
            // found hidden, or 0 if none was. It relies on Hidden holding below some depth and
            // failing above it.
            var lo = 0f;
            var hi = Mathf.Max(shape.ReachTop, shape.ReachSide);
            for (var i = 0; i < 24; i++)
            {
                var mid = (lo + hi) / 2f;
                if (Hidden(mid)) lo = mid; else hi = mid;
            }

            // The insets scale with size and the margin is fixed, so a small lo can give negative
            // coordinates.
            return new Vector2(
                lo - LeafCutInsetV * size - LeafCutMargin, 
                lo - LeafCutInsetH * size - LeafCutMargin);
        }

        // --- borders --------------------------------------------------------------

        // The side between two corners. A plain border needs no sections of its
        // own; the side with the housing gets one wherever its swell rises above
        // the border, walking the same way round as the corners.
        static void Side(
            float width, float height, DisplayShape shape, Bands bands, Edge edge,
            bool housing, Vector2 start, Vector2 end, List<Section> sections)
        {
            // On a plain side the outline runs straight from one corner's last section to the next
            // corner's first.
            if (!housing)
            {
                return;
            }

            bool horizontal = edge == Edge.Top || edge == Edge.Bottom;
            float length = horizontal ? width : height;
            float border = bands.Width(edge);
            float from = horizontal ? start.x : start.y;
            float to = horizontal ? end.x : end.y;
            float lo = Mathf.Min(from, to);
            float hi = Mathf.Max(from, to);

            var swell = Swell(width, height, shape, bands, edge, lo, hi);
            if (swell == null)
            {
                return;
            }

            int count = swell.Length;
            // A sample swells when it lies in range and stands more than 0.001 above the border;
            // out-of-range indices never swell.
            bool Swells(int i) => i >= 0 && i < count && swell[i] > border + 0.001f;

            // Top and Right are walked toward increasing coordinates, Bottom and Left toward
            // decreasing ones, keeping the clockwise order.
            bool ascending = edge == Edge.Top || edge == Edge.Right;
            for (var step = 0; step < count; step++)
            {
                var index = ascending ? step : count - 1 - step;
                // Samples fall on whole display points, except that the last is clamped: with a
                // length of 100.4 there are 102 samples, and index 101 sits at 100.4.
                float along = Mathf.Min(index, length);

                Vector2 inner, outer;
                switch (edge)
                {
                    case Edge.Top:
                        inner = new Vector2(along, swell[index]);
                        outer = new Vector2(along, -Overhang);
                        break;
                    case Edge.Right:
                        inner = new Vector2(width - swell[index], along);
                        outer = new Vector2(width + Overhang, along);
                        break;
                    case Edge.Bottom:
                        inner = new Vector2(along, height - swell[index]);
                        outer = new Vector2(along, height + Overhang);
                        break;
                    default:
                        inner = new Vector2(swell[index], along);
                        outer = new Vector2(-Overhang, along);
                        break;
                }

                // Keeping samples next to a swelling one adds a flat section at each foot. Only
                // samples strictly between the two corners' ends are kept.
                if ((Swells(index) || Swells(index - 1) || Swells(index + 1))
                    && along > lo && along < hi)
                {
                    sections.Add(new Section
                    {
                        Outer = outer,
                        Inner = inner,
                        Edge = edge,
                        FringeWidth = bands.Fringe(edge),
                        Along = along,
                    });
                }
            }
        }

        // The inner edge of a side's border, one value per display point along
        // it, with the housing's swell in; null where the shape has no housing.
        public static float[] HousingSwell(
            float width, float height, DisplayShape shape, Bands bands, Edge edge)
        {
            if (!shape.HasHousing)
            {
                return null;
            }

            var runs = new[]
            {
                (from: Edge.Top, to: Edge.Right),
                (from: Edge.Right, to: Edge.Bottom),
                (from: Edge.Bottom, to: Edge.Left),
                (from: Edge.Left, to: Edge.Top),
            };

            // index is the corner that arrives on this edge, and next is the corner that leaves
            // it, the same pair Build hands to Side.
            int index = System.Array.FindIndex(runs, run => run.to == edge);
            var next = runs[(index + 1) % runs.Length];

            var before = new List<Section>();
            var after = new List<Section>();
            bool landscape = width > height;
            // These corners are built into throwaway lists only to find the span's two ends.
            Corner(width, height, shape, landscape, bands, runs[index].from, edge, before);
            Corner(width, height, shape, landscape, bands, next.from, next.to, after);

            bool horizontal = edge == Edge.Top || edge == Edge.Bottom;
            float start = horizontal ? before[before.Count - 1].Inner.x : before[before.Count - 1].Inner.y;
            float end = horizontal ? after[0].Inner.x : after[0].Inner.y;
            return Swell(width, height, shape, bands, edge, Mathf.Min(start, end), Mathf.Max(start, end));
        }

        // The border's inner edge along a side, raised round the housing and
        // faded back to the border's width towards the corners at lo and hi
        // wherever the swell would otherwise still stand there.
        static float[] Swell(
            float width, float height, DisplayShape shape, Bands bands, Edge edge,
            float lo, float hi)
        {
            float length = edge == Edge.Top || edge == Edge.Bottom ? width : height;
            float border = bands.Width(edge);
            float margin = HousingMargin(bands, edge);
            // There is one sample per display point, both ends included: a length of 300 gives 301
            // samples.
            int count = Mathf.CeilToInt(length) + 1;

            var crest = new float[count];
            var housed = new List<int>();
            for (var i = 0; i < count; i++)
            {
                float at = Mathf.Min(i, length);
                // The position along the frame is rescaled to the shape's own width before the
                // housing depth is read.
                float depth = shape.HousingDepth(at * shape.Width / length);
                // Samples outside the housing get negative infinity, so they never win the peak
                // below.
                crest[i] = depth > 0f ? depth + margin : float.NegativeInfinity;
                if (depth > 0f)
                {
                    housed.Add(i);
                }
            }

            if (housed.Count == 0)
            {
                return null;
            }

            var swell = new float[count];
            for (var i = 0; i < count; i++)
            {
                float peak = float.NegativeInfinity;
                foreach (var h in housed)
                {
                    // Each housed point casts a parabola: 10 points away its crest drops by 100 /
                    // 44, about 2.27.
                    peak = Mathf.Max(peak, crest[h] - (i - h) * (i - h) / (2f * SwellRadius));
                }
                // SmoothMax rounds the join where the swell meets the border's own width.
                swell[i] = SmoothMax(border, peak, SwellFoot);
            }

            int firstHoused = housed[0];
            int lastHoused = housed[housed.Count - 1];
            // A fade is applied only on a side where the swell still stands above the border at
            // the corner's end.
            bool fadeStart = swell[Mathf.Clamp(Mathf.FloorToInt(lo), 0, count - 1)] > border + 0.001f;
            bool fadeEnd = swell[Mathf.Clamp(Mathf.CeilToInt(hi), 0, count - 1)] > border + 0.001f;

            for (var i = 0; i < count; i++)
            {
                float t = 1f;
                if (fadeStart && i < firstHoused)
                {
                    // t eases from 0 at lo to 1 at the first housed sample; InverseLerp clamps, so
                    // samples before lo fall all the way to the border.
                    t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(lo, firstHoused, i));
                }
                if (fadeEnd && i > lastHoused)
                {
                    t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hi, lastHoused, i));
                }
                swell[i] = border + (swell[i] - border) * t;
            }

            return swell;
        }

        // Sets each uncut section's fringe point: off its inner point, across the
        // run its neighbours make, by its fringe width but never past its outer
        // point. The closing section repeats the first.
        static void Fringes(List<Section> sections)
        {
            // count leaves out the closing copy, so the neighbours wrap around the open run.
            int count = sections.Count - 1;
            for (var i = 0; i < count; i++)
            {
                var section = sections[i];
                if (section.Cut)
                {
                    continue;
                }

                int previous = (i - 1 + count) % count;
                int next = (i + 1) % count;
                // A neighbour at the same inner point, such as a mitre's duplicate, is skipped
                // once to reach one further along.
                if ((sections[previous].Inner - section.Inner).sqrMagnitude < 1e-8f)
                {
                    previous = (previous - 1 + count) % count;
                }
                if ((sections[next].Inner - section.Inner).sqrMagnitude < 1e-8f)
                {
                    next = (next + 1) % count;
                }

                var tangent = sections[next].Inner - sections[previous].Inner;
                // The fringe direction is perpendicular to the line through the two neighbours; if
                // that line has no length, it falls back to the direction from inner to outer.
                var normal = tangent.sqrMagnitude > 1e-8f
                    ? new Vector2(tangent.y, -tangent.x).normalized
                    : (section.Outer - section.Inner).normalized;
                float reach = Vector2.Distance(section.Outer, section.Inner);
                // Limiting the offset to the inner-to-outer distance keeps the fringe point from
                // passing the outer point's distance.
                section.Fringe = section.Inner + normal * Mathf.Min(section.FringeWidth, reach);
                sections[i] = section;
            }

            // Section 0 has just been given its fringe point, so the closing copy is refreshed
            // from it.
            sections[count] = sections[0];
        }

        // The larger of a and b, rounded off over a blend of width k; a when b
        // is negative infinity.
        public static float SmoothMax(float a, float b, float k)
        {
            if (float.IsNegativeInfinity(b))
            {
                return a;
            }

            // With a = 10, b = 16 and k = 12, blend is 0.5 and the result is 16 + 0.25 · 3 =
            // 16.75. Once |a − b| ≥ k, the result is the plain maximum, and equal inputs gain k /
            // 4.
            float blend = Mathf.Max(k - Mathf.Abs(a - b), 0f) / k;
            return Mathf.Max(a, b) + blend * blend * k / 4f;
        }
    }
}
