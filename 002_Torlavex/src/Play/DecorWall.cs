/*
 * Validates a drawn low-wall path and height, then turns the accepted points into geometry: a
 * millimetre solid of boxes and octagons, a Line of legs and joints, samples along the legs, and a
 * bounding reach. Callers check the raw JSON with ValidPathForm and ValidHeight, build points with
 * Points, then call ShapeRefusal before any geometry method, because those methods divide by leg
 * lengths and assume legs do not cross. Join and Steep compare two Lines built by LineOf. Outlines
 * caches each site's hexes, and Holding uses that table to find the hex under a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// The low stone wall: the limits on its drawn path and height, the solid
    /// it stands as, where its legs join, and the site hexes it lies in.
    public static class DecorWall
    {
        public const string Item = "low-stone-wall";
        public const long LowestCm = 40;
        public const long HighestCm = 120;
        public const long HeightCm = 80;
        /// At most this many points, the origin included; a path holds one
        /// fewer.
        public const int MaxPoints = 128;
        public const long MaxLengthCm = 6000;
        /// Each leg runs from 10 cm to 10 m; each path coordinate lies within
        /// `MaxOffsetCm` of the origin on each axis.
        public const long SegmentLowestCm = 10;
        public const long SegmentHighestCm = 1000;
        /// <summary>
        /// Also serves as the 100000 divisor in OctagonAt.
        /// </summary>
        private const long MaxOffsetCm = 100000;
        /// The wall's height in cm from the record's `heightCm`, 80 when the
        /// record lacks one or it is not an integer.
        public static long Height(JToken item)
        {
            // A missing heightCm or a non-integer one, such as 80.5 or a string, falls back to 80;
            // the range is checked only by ValidHeight.
            var h = item["heightCm"];
            return h != null && h.Type == JTokenType.Integer ? (long)h : HeightCm;
        }
        /// The wall's width in cm: nine tenths of its height, rounded up.
        public static long Width(long heightCm) => (heightCm * 9 + 9) / SegmentLowestCm;
        /// The solid's top in cm: eight fifths of the height, rounded up.
        public static long Top(long heightCm) => (heightCm * 8 + 4) / 5;
        /// Three tenths of the wall's height.
        public static long HoldsHalf(long heightCm) => heightCm * 3 / SegmentLowestCm;
        /// The wall's standing heights: `HoldsHalf`, the ground and the full
        /// height.
        public static int[] Holds(long heightCm) =>
            new[] { (int)HoldsHalf(heightCm), 0, (int)heightCm };
        /// Whether a foot of radius `r` at (x, z) stands wholly on the wall's
        /// top: within `half - r` of a leg and, on an open path, at least `r`
        /// from either end.
        public static bool FootOn(long[][] points, long half, long x, long z, long r)
        {
            // A foot wider than the half-width can never fit, so the test fails at once;
            // NearestOnTop instead clamps this to zero.
            long inner = half - r;
            if (inner < 0) return false;
            bool loop = Loop(points);
            // n is the index of the last leg, which the open-end test below needs.
            int n = points.Length - 2;
            for (int i = 0; i <= n; i++)
            {
                long x0 = points[i][0], z0 = points[i][1];
                long x1 = points[i + 1][0], z1 = points[i + 1][1];
                // A cheap box test skips legs whose box, widened by half, cannot contain the
                // point; points and half must share the same units.
                if (x < Math.Min(x0, x1) - half || x > Math.Max(x0, x1) + half ||
                    z < Math.Min(z0, z1) - half || z > Math.Max(z0, z1) + half) continue;
                long dx = x1 - x0, dz = z1 - z0, lx = x - x0, lz = z - z0;
                long lenSq = dx * dx + dz * dz;
                // cross is the perpendicular distance times the leg length, and along is the
                // projection times the length, so squares can be compared without a square root.
                long cross = dx * lz - dz * lx;
                long along = dx * lx + dz * lz;
                long alongRest = lenSq - along;
                // Example: with leg (0,0)-(1000,0), half 360, r 60 and point (500,250), inner is
                // 300, cross² is 6.25e10 and not above 9e10, and along is 500000 in [0, 1e6], so
                // the point passes.
                if (cross * cross > inner * inner * lenSq || along < 0 || alongRest < 0) continue;
                // On an open path the foot must also keep r from the free start and the free end;
                // a loop has no free ends.
                if (i == 0 && !loop && along * along < r * r * lenSq) continue;
                if (i == n && !loop && alongRest * alongRest < r * r * lenSq) continue;
                return true;
            }
            return false;
        }
        /// The point of the wall's top nearest (x, z) where a foot of radius
        /// `r` fits, or null when no leg has room for it.
        public static (double x, double z)? NearestOnTop(long[][] points, long half, double x, double z, long r)
        {
            // Even when the foot is wider than the wall, the centre line is still offered, so this
            // can return a point where FootOn says false.
            long inner = Math.Max(0, half - r);
            bool loop = Loop(points);
            (double x, double z)? best = null;
            double bestD = double.MaxValue;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                double x0 = points[i][0], z0 = points[i][1];
                double dx = points[i + 1][0] - x0, dz = points[i + 1][1] - z0;
                double len = Math.Sqrt(dx * dx + dz * dz);
                // On an open path the first leg loses r at its start and the last leg loses r at
                // its end, so the foot stays clear of the free ends.
                double from = i == 0 && !loop ? r : 0;
                double to = i + 2 == points.Length && !loop ? len - r : len;
                // Zero-length legs, and end legs shorter than r (or shorter than 2r when a single
                // leg carries both ends), are skipped; if every leg is skipped the result is null.
                if (len < 1e-9 || from > to) continue;
                double ux = dx / len, uy = dz / len;
                double t = Math.Clamp((x - x0) * ux + (z - z0) * uy, from, to);
                // Signed sideways distance from the leg, clamped to the band where the foot stays
                // on the top.
                double side = Math.Clamp((z - z0) * ux - (x - x0) * uy, -inner, inner);
                double qx = x0 + t * ux - side * uy, qz = z0 + t * uy + side * ux;
                double d = (qx - x) * (qx - x) + (qz - z) * (qz - z);
                // Strict less-than means an earlier leg wins a tie.
                if (d < bestD) { best = (qx, qz); bestD = d; }
            }
            return best;
        }
        private static bool IsInt(JToken token, out long value) => Decor.IsInt(token, out value);
        /// Whether a path is an array of 1 to 127 points, each two integer
        /// offsets within `MaxOffsetCm`, optionally followed by a third
        /// number 1 that flags the joint.
        public static bool ValidPathForm(JToken path)
        {
            // At most 127 path points, because the origin is added later to make up to MaxPoints.
            if (!(path is JArray arr) || arr.Count < 1 || arr.Count > MaxPoints - 1) return false;
            foreach (var p in arr)
            {
                // A third element is allowed only as the integer 1, the joint flag; any other
                // length is refused.
                if (!(p is JArray pair) || (pair.Count != 2 && (pair.Count != 3 || !IsInt(pair[2], out var flag) || flag != 1)))
                    return false;
                if (!IsInt(pair[0], out var x) || !IsInt(pair[1], out var z) ||
                    Math.Abs(x) > MaxOffsetCm || Math.Abs(z) > MaxOffsetCm) return false;
            }
            return true;
        }
        /// Whether `heightCm` is an integer in 40 to 120.
        public static bool ValidHeight(JToken heightCm)
        {
            return IsInt(heightCm, out var h) && h >= LowestCm && h <= HighestCm;
        }
        /// The origin followed by the path's points, each with its flag
        /// (1 where the point carried a third number, else 0).
        public static long[][] Points(long x, long z, JToken path)
        {
            // The origin never carries a flag, so whether a loop's closing joint is flagged comes
            // from the last path point.
            var points = new List<long[]> { new[] { x, z, 0L } };
            foreach (JToken p in (JArray)path)
            {
                // The casts expect a path that has already passed ValidPathForm.
                points.Add(new[] { (long)p[0], (long)p[1], ((JArray)p).Count == 3 ? 1L : 0L });
            }
            return points.ToArray();
        }
        // Exact segment tests, used to refuse paths whose legs cross.
        private static int Orient(long[] a, long[] b, long[] c) =>
            Math.Sign((b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]));
        /// <summary>
        /// Only meaningful when c is already known to be collinear with a and b, so it checks just
        /// the bounding box.
        /// </summary>
        private static bool OnSegment(long[] a, long[] b, long[] c) =>
            Math.Min(a[0], b[0]) <= c[0] && c[0] <= Math.Max(a[0], b[0]) &&
            Math.Min(a[1], b[1]) <= c[1] && c[1] <= Math.Max(a[1], b[1]);
        private static bool SegmentsMeet(long[] a, long[] b, long[] c, long[] d)
        {
            // Each orientation is the sign of a cross product; the legs cross when each leg's ends
            // lie on opposite sides of the other.
            int o1 = Orient(a, b, c), o2 = Orient(a, b, d), o3 = Orient(c, d, a), o4 = Orient(c, d, b);
            if (o1 != o2 && o3 != o4) return true;
            // Collinear or touching cases count as meeting when an end lies on the other leg.
            if (o1 == 0 && OnSegment(a, b, c)) return true;
            if (o2 == 0 && OnSegment(a, b, d)) return true;
            if (o3 == 0 && OnSegment(c, d, a)) return true;
            return o4 == 0 && OnSegment(c, d, b);
        }
        /// <summary>
        /// A loop needs at least four points, such as the origin, two corners and the origin again;
        /// a flag on the last point is ignored here.
        /// </summary>
        private static bool Loop(long[][] points) =>
            points.Length >= 4 &&
            points[points.Length - 1][0] == points[0][0] && points[points.Length - 1][1] == points[0][1];
        /// Why the ordered points don't make an allowed wall, or null: a flag
        /// on the last point only where the path closes, every leg 10 cm to
        /// 10 m, at most 60 m in all, flagged joints not doubling back
        /// sharply, other joints turning forward with room for the wall's
        /// width, and no two legs crossing.
        public static string ShapeRefusal(long[][] points, long heightCm)
        {
            int n = points.Length;
            bool closed = Loop(points);
            // A flag on the last point is the closing joint's flag, so it is refused on an open
            // path.
            if (points[n - 1][2] == 1 && !closed) return "decor-wall-shape";
            double chest = 0;
            for (int i = 1; i < n; i++)
            {
                long sx = points[i][0] - points[i - 1][0], sz = points[i][1] - points[i - 1][1];
                long sq = sx * sx + sz * sz;
                // Squared lengths are compared, so a leg must be 100 to 1000000 cm² squared, or 10
                // cm to 10 m long.
                if (sq < SegmentLowestCm * SegmentLowestCm || sq > SegmentHighestCm * SegmentHighestCm) return "decor-wall-shape";
                chest += Math.Sqrt(sq);
            }
            // The total of all leg lengths, held in chest, may not exceed 60 m.
            if (chest > MaxLengthCm) return "decor-wall-shape";
            // overhang is the wall's width in cm.
            long overhang = Width(heightCm);
            // Each joint: a flagged one may not turn back by more than 150
            // degrees; any other must turn by less than a right angle, with
            // the chord across it long enough for the wall's width.
            for (int i = closed ? 0 : 1; i < n - 1; i++)
            {
                // For a loop, joint 0 is the origin; the leg into it starts at points[n-2],
                // because points[n-1] repeats the origin.
                long[] a = points[i == 0 ? n - 2 : i - 1], b = points[i], cc = points[i + 1];
                // The closing joint's flag is read from the last point, because the origin itself
                // never carries one.
                bool flat = i == 0 ? points[n - 1][2] == 1 : b[2] == 1;
                long inX = b[0] - a[0], inZ = b[1] - a[1], outX = cc[0] - b[0], outZ = cc[1] - b[1];
                long dot = inX * outX + inZ * outZ, inSq = inX * inX + inZ * inZ, outSq = outX * outX + outZ * outZ;
                if (flat)
                {
                    // dot < 0 with 4·dot² > 3·|in|²·|out|² means the cosine is below −√3/2, which
                    // is a turn of more than 150 degrees.
                    if (dot < 0 && 4 * dot * dot > 3 * inSq * outSq) return "decor-wall-shape";
                }
                else
                {
                    // A turn of 90 degrees or more (dot ≤ 0) is refused on an unflagged joint.
                    if (dot <= 0) return "decor-wall-shape";
                    long chordX = cc[0] - a[0], chordZ = cc[1] - a[1];
                    long cross = inX * outZ - inZ * outX;
                    // Since cross² = |in|²|out|²sin²θ, this requires chord ≥ 4·overhang·|sinθ|.
                    // Example: in (100,0) and out (100,100) at height 80 give 1e13 against
                    // 8.29e12, so the joint is accepted.
                    if (inSq * outSq * (chordX * chordX + chordZ * chordZ) < 16 * overhang * overhang * cross * cross)
                        return "decor-wall-shape";
                }
            }
            // No two legs that don't share a point may meet; a loop's first
            // and last legs share the closing point.
            for (int i = 0; i + 1 < n; i++) for (int j = i + 2; j + 1 < n; j++)
                if (!(closed && i == 0 && j == n - 2) && SegmentsMeet(points[i], points[i + 1], points[j], points[j + 1]))
                    return "decor-wall-shape";
            // Every refusal returns the same reason string; null means the shape is allowed.
            return null;
        }
        // An octagon about (x, z) with its flat sides `r` out.
        private static long[][] OctagonAt(long x, long z, long r)
        {
            // d is r·41422/100000 rounded up; for example r 360 gives 150, so each flat side runs
            // from −150 to 150 about the centre.
            long d = (r * 41422 + MaxOffsetCm - 1) / MaxOffsetCm;
            return new[] { new[] { x + r, z - d }, new[] { x + r, z + d }, new[] { x + d, z + r }, new[] { x - d, z + r },
                           new[] { x - r, z + d }, new[] { x - r, z - d }, new[] { x - d, z - r }, new[] { x + d, z - r } };
        }
        // Division rounding away from zero.
        private static long AwayDiv(long n, double d) =>
            n >= 0 ? (long)Math.Ceiling(n / d) : -(long)Math.Ceiling(-n / d);
        /// The wall's solid in millimetres: a box along every leg and an
        /// octagon at every joint, each with its bottom and top.
        internal static List<(long[][], long, long)> Solid(long[][] points, long heightCm)
        {
            // half is the half-width in millimetres (width in cm × 10 / 2); at height 80 it is
            // 360.
            long half = Width(heightCm) * 5, top = Top(heightCm);
            var pieces = new List<(long[][], long, long)>();
            int n = points.Length;
            bool loop = Loop(points);
            for (int i = 1; i < n; i++)
            {
                long x0 = points[i - 1][0] * SegmentLowestCm,
                     z0 = points[i - 1][1] * SegmentLowestCm,
                     x1 = points[i][0] * SegmentLowestCm,
                     z1 = points[i][1] * SegmentLowestCm;
                long dx = x1 - x0, dz = z1 - z0;
                double len = Math.Sqrt(dx * dx + dz * dz);
                // The offset is the leg's perpendicular scaled to half, rounded away from zero so
                // the box is never narrower. Example: leg (0,0)-(1000,0) cm gives dx 10000 and dz
                // 0, so ox is 0, oz is 360, and the corners sit at z = ±360.
                long ox = AwayDiv(-dz * half, len), oz = AwayDiv(dx * half, len);
                pieces.Add((new[] { new[] { x0 + ox, z0 + oz }, new[] { x1 + ox, z1 + oz },
                                    new[] { x1 - ox, z1 - oz }, new[] { x0 - ox, z0 - oz } }, 0L, top));
                // An octagon fills each interior joint; on a loop the last leg's end, which is the
                // origin, also gets one.
                if (i < n - 1 || loop) pieces.Add((OctagonAt(x1, z1, half), 0L, top));
            }
            return pieces;
        }
        /// The wall as a line in millimetres: its points, half its width,
        /// whether it closes, and its pieces (each leg, and each joint with
        /// the leg after it).
        internal static Line LineOf(long[][] points, long heightCm)
        {
            int n = points.Length;
            bool loop = Loop(points);
            var pieces = new List<int[]>();
            for (int i = 1; i < n; i++)
            {
                // Pieces follow the same order as Solid's list, leg then joint, so indices into
                // either match.
                pieces.Add(new[] { i - 1, i - 1 });
                if (i < n - 1) pieces.Add(new[] { i - 1, i });
                else if (loop) pieces.Add(new[] { i - 1, 0 });
            }
            return new Line
            {
                Points = points.Select(p => new[] { p[0] * SegmentLowestCm, p[1] * SegmentLowestCm }).ToArray(),
                Half = Width(heightCm) * 5,
                Loop = loop,
                Pieces = pieces.ToArray()
            };
        }
        private static long FloorDivide(long n, long d)
        {
            // Floors for a positive divisor: −7/2 gives q = −3 with a remainder, so the result is
            // −4.
            long q = n / d;
            return n % d != 0 && n < 0 ? q - 1 : q;
        }
        /// Where leg `s` of one line meets leg `t` of another, or null: two
        /// open ends on the same point join there unless the legs run nearly
        /// the same way; otherwise legs crossing steeply enough join at their
        /// crossing, rounded down to whole centimetres.
        internal static long[] Join(Line a, int s, Line b, int t)
        {
            long[] a0 = a.Points[s], a1 = a.Points[s + 1];
            long[] b0 = b.Points[t], b1 = b.Points[t + 1];
            // The legs must touch at all before either join rule applies.
            if (!SegmentsMeet(a0, a1, b0, b1)) return null;
            foreach (var (endA, nextA) in Ends(a, s, a0, a1))
                foreach (var (endB, nextB) in Ends(b, t, b0, b1))
                {
                    // Only an open end of a that sits exactly on an open end of b joins at that
                    // end.
                    if (endA[0] != endB[0] || endA[1] != endB[1]) continue;
                    long ux = (nextA[0] - endA[0]) / SegmentLowestCm, uz = (nextA[1] - endA[1]) / SegmentLowestCm;
                    long wx = (nextB[0] - endB[0]) / SegmentLowestCm, wz = (nextB[1] - endB[1]) / SegmentLowestCm;
                    long dot = ux * wx + uz * wz;
                    // Directions are taken leaving the shared point; a join is refused when they
                    // are within 30 degrees of each other, and in that case no crossing is tried.
                    return dot <= 0 || 4 * dot * dot <= 3 * (ux * ux + uz * uz) * (wx * wx + wz * wz)
                        ? new[] { endA[0], endA[1] }
                        : null;
                }
            // Steep also guarantees the cross product is non-zero for legs of non-zero length, so
            // den below is positive.
            if (!Steep(a, s, b, t)) return null;
            long gx = (a1[0] - a0[0]) / SegmentLowestCm, gz = (a1[1] - a0[1]) / SegmentLowestCm;
            long hx = (b1[0] - b0[0]) / SegmentLowestCm, hz = (b1[1] - b0[1]) / SegmentLowestCm;
            // The sign is folded into numerator and denominator so that den > 0, which FloorDivide
            // needs in order to floor.
            long sign = gx * hz - gz * hx > 0 ? 1 : -1;
            long den = sign * (gx * hz - gz * hx);
            long num = sign * ((b0[0] - a0[0]) / SegmentLowestCm * hz - (b0[1] - a0[1]) / SegmentLowestCm * hx);
            // The divisions by SegmentLowestCm are exact only for points in whole centimetres.
            // Example: g (100,0) and h (0,100) with b0 (500,−500) mm give num 5000 and den 10000,
            // so the join is at (500,0).
            return new[] { (a0[0] / SegmentLowestCm + FloorDivide(num * gx, den)) * SegmentLowestCm,
                           (a0[1] / SegmentLowestCm + FloorDivide(num * gz, den)) * SegmentLowestCm };
        }
        /// Whether two legs cross at 30 degrees or more.
        internal static bool Steep(Line a, int s, Line b, int t)
        {
            long[] a0 = a.Points[s], a1 = a.Points[s + 1];
            long[] b0 = b.Points[t], b1 = b.Points[t + 1];
            long ux = (a1[0] - a0[0]) / SegmentLowestCm, uz = (a1[1] - a0[1]) / SegmentLowestCm;
            long wx = (b1[0] - b0[0]) / SegmentLowestCm, wz = (b1[1] - b0[1]) / SegmentLowestCm;
            long cross = ux * wz - uz * wx;
            // 4·cross² ≥ |u|²|w|² means sin²θ ≥ 1/4, so the angle lies between 30 and 150 degrees.
            return 4 * cross * cross >= (ux * ux + uz * uz) * (wx * wx + wz * wz);
        }
        // The open ends leg `i` carries, each with the leg's other point; a
        // loop has none.
        private static IEnumerable<(long[], long[])> Ends(Line line, int i, long[] from, long[] to)
        {
            // A loop's legs have no free ends.
            if (line.Loop) yield break;
            if (i == 0) yield return (from, to);
            // A single-leg path yields both of its ends.
            if (i == line.Points.Length - 2) yield return (to, from);
        }
        /// <summary>
        /// Outlines caches one table per SiteData instance; an entry lives as long as that site
        /// object, and later changes to its cells are not seen.
        /// </summary>
        private static readonly ConditionalWeakTable<SiteData, Dictionary<string, DecorWall.Hex>> outlines = new ConditionalWeakTable<SiteData, Dictionary<string, Hex>>();
        /// A wall as a line in millimetres: its points, half its width,
        /// whether it closes, and its pieces as pairs of leg indices.
        internal sealed class Line
        {
            /// <summary>
            /// Point coordinates in millimetres; LineOf makes them multiples of 10.
            /// </summary>
            public long[][] Points;
            public long Half;
            /// Whether the chain closes back to its start.
            public bool Loop;
            /// Each leg as a pair of its own index, and each joint as the
            /// pair of legs it joins.
            public int[][] Pieces;
            /// <summary>
            /// The copy shares the same Pieces array; Join needs dx and dz in whole centimetres.
            /// </summary>
            public Line Shifted(long dx, long dz) =>
                new Line { Points = Points.Select(p => new[] { p[0] + dx, p[1] + dz }).ToArray(), Half = Half, Loop = Loop, Pieces = Pieces };
        }
        /// One site hex in millimetres: its centre, its corners, the sign of
        /// their winding, its bounding box, and its neighbours' indices.
        public sealed class Hex
        {
            public string Index;
            public Torlavex.World.SiteData.Cell Cell;
            public long X, Z;
            public long[][] Corners;
            /// <summary>
            /// Turn is the sign of the corners' winding about the centre, or 0 when there are no
            /// corners.
            /// </summary>
            public int Turn;
            /// <summary>
            /// Box holds min x, min z, max x, max z.
            /// </summary>
            public long[] Box;
            public string[] Around;
        }
        /// <summary>
        /// Metres become centimetres through Decor.RoundJs and are then scaled by 10, so results
        /// are multiples of 10 mm.
        /// </summary>
        private static long Millimetres(double metres) => Decor.RoundJs(metres * 100) * SegmentLowestCm;
        /// The site's hexes without a pasture, by index, computed once per
        /// site.
        public static Dictionary<string, DecorWall.Hex> Outlines(Torlavex.World.SiteData site)
        {
            // The factory runs only when the site has no cached table yet.
            return outlines.GetValue(site, s =>
            {
                var by = new Dictionary<string, Hex>(StringComparer.Ordinal);
                foreach (var c in s.cells ?? new List<Torlavex.World.SiteData.Cell>())
                {
                    // Cells with a pasture never enter the table, so Holding skips neighbour ids
                    // that point at them.
                    if (c.pasture != null) continue;
                    long x = Millimetres(c.ExactX), z = Millimetres(c.ExactZ);
                    var corners = (c.boundary ?? new List<Torlavex.World.SiteData.Point>())
                        .Select(p => new[] { Millimetres(p.ExactX), Millimetres(p.ExactZ) }).ToArray();
                    // The sum of cross products about the centre is twice the signed area, so its
                    // sign gives the winding.
                    long sum = 0;
                    for (int i = 0; i < corners.Length; i++)
                    {
                        var pe = corners[i];
                        var nx = corners[(i + 1) % corners.Length];
                        sum += (pe[0] - x) * (nx[1] - z) - (nx[0] - x) * (pe[1] - z);
                    }
                    // A hex with no corners gets a box that is only its centre point.
                    long[] box = corners.Length == 0
                        ? new[] { x, z, x, z }
                        : new[] { corners.Min(cn => cn[0]), corners.Min(cn => cn[1]),
                                  corners.Max(cn => cn[0]), corners.Max(cn => cn[1]) };
                    // Neighbour ids are deduplicated, stripped of the cell's own index and sorted,
                    // so Holding checks them in a fixed order.
                    var bonded = (c.neighbors ?? new List<string>()).Distinct()
                        .Where(id => id != c.index).OrderBy(id => id, StringComparer.Ordinal).ToArray();
                    by[c.index] = new Hex
                    {
                        Index = c.index, Cell = c, X = x, Z = z, Corners = corners,
                        Turn = Math.Sign(sum),
                        Box = box,
                        Around = bonded
                    };
                }
                // A repeated cell index overwrites the earlier hex.
                return by;
            });
        }
        /// Whether a point in millimetres lies in the hex: inside its box and
        /// on the inner side of every edge.
        private static bool Holds(DecorWall.Hex hex, long x, long z)
        {
            // Points on the box's edge count as inside.
            if (x < hex.Box[0] || x > hex.Box[2] || z < hex.Box[1] || z > hex.Box[3]) return false;
            var corners = hex.Corners;
            for (int i = 0; i < corners.Length; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Length];
                // Multiplying by Turn makes the test work for either winding; a point exactly on
                // an edge passes.
                if (hex.Turn * ((b[0] - a[0]) * (z - a[1]) - (b[1] - a[1]) * (x - a[0])) < 0) return false;
            }
            return true;
        }
        /// The hex a point in millimetres lies in: `from` itself or one of
        /// its neighbours, else null.
        public static DecorWall.Hex Holding(Dictionary<string, DecorWall.Hex> table, DecorWall.Hex from, long x, long z)
        {
            // Only from and its direct neighbours are searched, so a point farther away gives
            // null.
            if (Holds(from, x, z)) return from;
            foreach (var id in from.Around)
                if (table.TryGetValue(id, out var to) && Holds(to, x, z)) return to;
            return null;
        }
        private static long RoundDiv(long n, long d)
        {
            // Division rounding half up.
            long x = 2 * n + d, dd = 2 * d, q = x / dd;
            // Rounds half up for a positive d: 5/2 gives x 12, dd 4 and q 3, and −5/2 gives −2.
            return x % dd != 0 && x < 0 ? q - 1 : q;
        }
        /// Sample points in millimetres along each leg, at most 10 cm apart:
        /// on the centre line and on either side at half the wall's width.
        internal static List<long[]>[] Samples(long[][] points, long heightCm)
        {
            // a is the same half-width in millimetres that Solid uses.
            long a = Width(heightCm) * 5;
            var blocks = new[] { new List<long[]>(), new List<long[]>(), new List<long[]>() };
            for (int i = 1; i < points.Length; i++)
            {
                long x = points[i - 1][0] * SegmentLowestCm,
                     z = points[i - 1][1] * SegmentLowestCm,
                     dx = points[i][0] * SegmentLowestCm - x,
                     dz = points[i][1] * SegmentLowestCm - z;
                double lenC = Math.Sqrt(dx * dx + dz * dz);
                // The offset is rounded away from zero, as in Solid.
                long al = AwayDiv(-dz * a, lenC), aw = AwayDiv(dx * a, lenC);
                // Steps are at most 100 mm apart; a 10 m leg (10000 mm) gives 100 steps and 101
                // points.
                long steps = (long)Math.Ceiling(lenC / 100.0);
                var halves = new[] { new long[2], new[] { al, aw }, new[] { -al, -aw } };
                // Both ends of each leg are sampled, so a joint shared by two legs appears twice.
                for (int h = 0; h < 3; h++) for (long t = 0; t <= steps; t++)
                    blocks[h].Add(new[] { x + halves[h][0] + RoundDiv(dx * t, steps),
                                          z + halves[h][1] + RoundDiv(dz * t, steps) });
            }
            // Lists are centre line, then one side, then the other.
            return blocks;
        }
        /// The wall's centre and reach in millimetres: the middle of its
        /// points' box, and the box's largest half plus half the wall's
        /// width.
        internal static (long, long, long) Reach(long[][] points, long heightCm)
        {
            // Coordinates are scaled from cm to mm while the box is built.
            long x0 = long.MaxValue, z0 = long.MaxValue, x1 = long.MinValue, z1 = long.MinValue;
            foreach (var p in points)
            {
                x0 = Math.Min(x0, p[0] * SegmentLowestCm);
                z0 = Math.Min(z0, p[1] * SegmentLowestCm);
                x1 = Math.Max(x1, p[0] * SegmentLowestCm);
                z1 = Math.Max(z1, p[1] * SegmentLowestCm);
            }
            // Flooring the midpoint leaves the larger side to the max below. Example: (0,0) and
            // (1000,0) cm give a centre of (5000,0) and, at height 80, a reach of 5000 + 360 =
            // 5360.
            long cx = (long)Math.Floor((x0 + x1) / 2.0), cz = (long)Math.Floor((z0 + z1) / 2.0);
            return (cx, cz,
                Math.Max(Math.Max(x1 - cx, cx - x0), Math.Max(z1 - cz, cz - z0)) + Width(heightCm) * 5);
        }
    }
}
