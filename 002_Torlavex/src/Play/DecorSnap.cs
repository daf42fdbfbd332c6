/*
 * Works out where a ghost trim piece should sit so that it closes onto a piece already placed,
 * using only plain numbers. FreeEnds turns each placed piece's joints into world-space ends, and
 * drops any end whose outer slab lies within two units of another piece. Catch then takes the
 * nearest remaining end in reach and asks Place for the ghost's origin and yaw. The result is
 * either a straight butt joint, or, for two cornering pieces, an inside corner found by sliding
 * the ghost until it touches the target and, when both have cut channels, until those channels are
 * far enough apart. Round turns that snap into whole squares, and every polygon helper treats
 * outlines as convex.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.Play
{
    /// <summary>
    /// The attachment calculation behind building trim. It works entirely in unit squares:
    /// nothing here knows about furnishing, cells, or rendering, and everything it returns
    /// is plain numbers. A snap is an offset applied to the ghost piece — or, for an inside
    /// corner, a yaw as well.
    /// </summary>
    public static class DecorSnap
    {
        /// <summary>How close, in centimetres, another piece's end has to be before the ghost
        /// is pulled to it.</summary>
        public const double ReachCm = 30;

        /// <summary>How far a snap may push the ghost past the end it just joined.</summary>
        public const double PastCm = 30;

        /// <summary>Screen points of travel at which the ghost is considered still.</summary>
        public const float ReachPoints = 24;

        /// <summary>How deep the ghost is pushed into the wall it joins.</summary>
        public const double EndDepthCm = 2.5;

        /// <summary>The same push for an inside corner meeting a wall's miter.</summary>
        public const double CornerDepthCm = 1.2;

        /// <summary>How much open air a clean cut leaves between two channel sides, so the two
        /// pieces do not touch there.</summary>
        public const double CutGapCm = 0.8;

        /// <summary>A junction reads as straight through when the pieces meet within this much
        /// of squared in either direction.</summary>
        public const int StraightDegrees = 45;

        /// <summary>How close a new piece has to come to something already there to be turned
        /// away.</summary>
        public const double TakenCm = 2;

        /// <summary>How much Across the seam counts against Along, when scoring candidate
        /// offsets.</summary>
        private const double AcrossWeight = 0.1;

        /// <summary>
        /// A joint in a piece's local square: U and V are fed to At as the along and across offsets
        /// from the piece origin, and AngleOf subtracts Dir from the piece yaw to give the joint's
        /// outward direction in world degrees.
        /// </summary>
        public readonly struct Join
        {
            public readonly int U;
            public readonly int V;
            public readonly int Dir;

            public Join(int u, int v, int dir)
            {
                U = u;
                V = v;
                Dir = dir;
            }
        }

        /// <summary>
        /// A placed or ghost piece; X, Z and Yaw carry the local Outline, Cut and Joins into the
        /// world through At. Each outline or cut vertex must hold at least two numbers, of which
        /// only the first two are read. Key identifies the piece when End.Same compares ends.
        /// </summary>
        public sealed class Piece
        {
            public ValueTuple<string, long> Key;
            public double X;
            public double Z;
            public int Yaw;
            public int[][] Outline;

            /// <summary>The channel the bevel cuts of this piece open up, in the same square
            /// as the outline — null for anything without one.</summary>
            public int[][] Cut;
            public Join[] Joins;

            /// <summary>Whether its ends miter into an inside corner instead of meeting another
            /// profile at a cut — the frame of a door or a window.</summary>
            public bool Corners;
        }

        /// <summary>
        /// A free joint in world space: the piece, the index Join into its Joins, the joint's world
        /// position, and its outward angle from AngleOf.
        /// </summary>
        public readonly struct End
        {
            public readonly Piece Piece;
            public readonly int Join;
            public readonly double X;
            public readonly double Z;

            /// <summary>The join's outward direction in degrees.</summary>
            public readonly int Angle;

            public End(Piece piece, int join, double x, double z, int angle)
            {
                Piece = piece;
                Join = join;
                X = x;
                Z = z;
                Angle = angle;
            }

            /// <summary>
            /// Matches by the two key parts and the joint index rather than by reference, so ends
            /// built from separate Piece objects with equal keys count as the same; a default End
            /// with no piece never matches anything, itself included.
            /// </summary>
            public bool Same(End other) => Piece != null && other.Piece != null
                && Piece.Key.Item1 == other.Piece.Key.Item1
                && Piece.Key.Item2 == other.Piece.Key.Item2
                && Join == other.Join;
        }

        /// <summary>
        /// Result of Place: the end closed onto, the index of the ghost joint that faces it, and X,
        /// Z as the world position the ghost's origin must take, which Round later measures from a
        /// caller's origin.
        /// </summary>
        public readonly struct Snap
        {
            public readonly End Target;
            public readonly int Join;

            /// <summary>The ghost's piece yaw after the snap.</summary>
            public readonly int Yaw;
            public readonly bool Corner;
            public readonly double X;
            public readonly double Z;

            /// <summary>Unit vectors: along the seam between cells for a straight closing,
            /// across it for a corner.</summary>
            public readonly double AxisX;
            public readonly double AxisZ;

            public Snap(End target, int join, int yaw, bool corner, double x, double z, double axisX, double axisZ)
            {
                Target = target;
                Join = join;
                Yaw = yaw;
                Corner = corner;
                X = x;
                Z = z;
                AxisX = axisX;
                AxisZ = axisZ;
            }
        }

        /// <summary>
        /// Brings any int into 0..359, with the second remainder keeping negatives in range: -90
        /// gives 270 and 725 gives 5.
        /// </summary>
        public static int Degrees(int value) => ((value % 360) + 360) % 360;

        /// <summary>
        /// Keeps every angle in this class in degrees right up to the trig call.
        /// </summary>
        private static double Cos(double degrees) => Math.Cos(degrees * Math.PI / 180.0);

        private static double Sin(double degrees) => Math.Sin(degrees * Math.PI / 180.0);

        /// <summary>
        /// <paramref name="u"/> along the yawed axis, <paramref name="v"/> across it.
        /// </summary>
        public static (double x, double z) At(double x, double z, int yaw, double u, double v)
        {
            // Rotates the local offset by yaw: u runs along (cos, sin) and v along (sin, -cos). At
            // yaw 0, u 2 and v 1 land at (x + 2, z - 1); at yaw 90 the same offsets land at (x +
            // 1, z + 2).
            double c = Cos(yaw);
            double s = Sin(yaw);
            return (x + u * c + v * s, z + u * s - v * c);
        }

        /// <summary>
        /// Facing inverts this by adding Dir to a wanted angle, so the chosen joint then points
        /// exactly at that angle.
        /// </summary>
        public static int AngleOf(int yaw, int dir) => Degrees(yaw - dir);

        /// <summary>How far apart two directions are, in degrees.</summary>
        public static int Turn(int a, int b)
        {
            // Folds the wrapped difference into 0..180; for 350 and 10 the difference 340 becomes
            // 20.
            int d = Degrees(a - b);
            return d <= 180 ? d : 360 - d;
        }

        /// <summary>
        /// The piece's outline in world space, one vertex per outline entry, in the same order and
        /// winding.
        /// </summary>
        private static List<(double x, double z)> Corners(Piece piece) =>
            Polygon(piece.Outline, piece.X, piece.Z, piece.Yaw);

        private static List<(double x, double z)> Polygon(int[][] outline, double x, double z, int yaw)
        {
            var cells = new List<(double, double)>(outline.Length);
            foreach (int[] v in outline)
            {
                cells.Add(At(x, z, yaw, v[0], v[1]));
            }

            return cells;
        }

        /// <summary>
        /// How far a point lies outside a polygon, and zero for one on or in it, whichever
        /// winding it came in.
        /// </summary>
        public static double Distance(IReadOnlyList<(double x, double z)> polygon, double x, double z)
        {
            // A point counts as inside or on the polygon when no edge sees it strictly on one side
            // while another sees it strictly on the other, with 1e-9 allowing for points lying on
            // an edge; this matches the interior only for a convex polygon.
            int n = polygon.Count;
            int side = 0;
            int others = 0;
            double distance = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var (x0, z0) = polygon[i];
                var (x1, z1) = polygon[(i + 1) % n];
                double dx = x1 - x0;
                double dz = z1 - z0;
                double cross = dx * (z - z0) - dz * (x - x0);

                if (cross > 1e-9)
                {
                    side++;
                }
                else if (cross < -1e-9)
                {
                    others++;
                }

                double length = dx * dx + dz * dz;
                // t clamps the projection to the segment, so the nearest point may be an endpoint;
                // a zero-length edge falls back to its first vertex.
                double t = length <= 0 ? 0 : Math.Min(1, Math.Max(0, ((x - x0) * dx + (z - z0) * dz) / length));
                double ex = (x0 + t * dx) - x;
                double ez = (z0 + t * dz) - z;
                distance = Math.Min(distance, Math.Sqrt(ex * ex + ez * ez));
            }

            // Mixed sides mean the point is outside, so the nearest-segment distance is returned;
            // an empty polygon counts no edges and also gives zero.
            return side != 0 && others != 0 ? distance : 0;
        }

        /// <summary>
        /// The joints nothing else has taken.
        /// </summary>
        public static List<End> FreeEnds(IReadOnlyList<Piece> pieces)
        {
            // World outlines are built once, in the same order as pieces, so polygons[o] always
            // belongs to pieces[o] in the checks below.
            var polygons = new List<List<(double, double)>>(pieces.Count);
            foreach (Piece other in pieces)
            {
                polygons.Add(Corners(other));
            }

            var ends = new List<End>();
            for (int p = 0; p < pieces.Count; p++)
            {
                Piece piece = pieces[p];
                for (int j = 0; j < piece.Joins.Length; j++)
                {
                    Join join = piece.Joins[j];
                    var (x, z) = At(piece.X, piece.Z, piece.Yaw, join.U, join.V);
                    int angle = AngleOf(piece.Yaw, join.Dir);
                    double nx = Cos(angle);
                    double nz = Sin(angle);

                    // own is the outline's farthest reach along the joint's outward normal, and
                    // left and right bound the outline across that normal, so right - left is the
                    // piece's width seen from that end.
                    double own = double.MinValue;
                    double left = double.MaxValue;
                    double right = double.MinValue;
                    foreach (var (cornerX, cornerZ) in polygons[p])
                    {
                        own = Math.Max(own, cornerX * nx + cornerZ * nz);
                        left = Math.Min(left, cornerZ * nx - cornerX * nz);
                        right = Math.Max(right, cornerZ * nx - cornerX * nz);
                    }

                    // The footprint is the slab of the piece's own outline lying within one width
                    // of its outermost face in the joint's direction; for a 10 by 2 piece whose
                    // joint faces +x, it keeps the last 2 units of length. Only the joint's
                    // direction shapes it, not its position.
                    var footprint = Clip(polygons[p], nx, nz, own - (right - left));

                    bool taken = false;
                    for (int o = 0; o < pieces.Count && !taken; o++)
                    {
                        // The end is taken when any other piece's outline is 2 units or less from
                        // that slab, overlap included, and the loop stops at the first such piece;
                        // every joint is tested against every piece.
                        taken = o != p && Apart(footprint, polygons[o]) <= TakenCm;
                    }

                    if (!taken)
                    {
                        ends.Add(new End(piece, j, x, z, angle));
                    }
                }
            }

            return ends;
        }

        /// <summary>
        /// The part of the polygon lying at or beyond <paramref name="least"/> along
        /// <paramref name="nx"/>, <paramref name="nz"/>.
        /// </summary>
        private static List<(double x, double z)> Clip(
            List<(double x, double z)> polygon, double nx, double nz, double least)
        {
            // One half-plane pass of polygon clipping: each edge keeps its start when that start
            // is on the kept side, and adds the crossing point when the edge changes side. A
            // convex input stays convex, and an input wholly short of least comes back empty.
            var kept = new List<(double, double)>();
            for (int i = 0; i < polygon.Count; i++)
            {
                var (x0, z0) = polygon[i];
                var (x1, z1) = polygon[(i + 1) % polygon.Count];

                double s0 = x0 * nx + z0 * nz - least;
                double s1 = x1 * nx + z1 * nz - least;

                if (s0 >= 0)
                {
                    kept.Add((x0, z0));
                }

                if ((s0 >= 0) != (s1 >= 0))
                {
                    // The crossing sits s0 / (s0 - s1) of the way along the edge: with s0 = 1 and
                    // s1 = -3 it is a quarter of the way from the first vertex.
                    kept.Add((x0 + (x1 - x0) * s0 / (s0 - s1), z0 + (z1 - z0) * s0 / (s0 - s1)));
                }
            }

            return kept;
        }

        /// <summary>
        /// How much open air separates two polygons: zero when they share any.
        /// </summary>
        private static double Apart(List<(double x, double z)> a, List<(double x, double z)> b)
        {
            // An empty polygon, such as a footprint clipped away entirely, reports unlimited
            // separation, so it can never mark an end taken or a cut too close.
            if (a.Count == 0 || b.Count == 0)
            {
                return double.MaxValue;
            }

            if (Meet(a, b))
            {
                return 0;
            }

            // For disjoint convex polygons the shortest gap always runs from a vertex of one to an
            // edge of the other, so checking every vertex against the other polygon, both ways,
            // gives the exact separation.
            double distance = double.MaxValue;
            foreach (var (x, z) in a)
            {
                distance = Math.Min(distance, Distance(b, x, z));
            }

            foreach (var (x, z) in b)
            {
                distance = Math.Min(distance, Distance(a, x, z));
            }

            return distance;
        }

        /// <summary>
        /// Whether two convex polygons meet — the separating axis theorem, over edge normals.
        /// </summary>
        private static bool Meet(List<(double x, double z)> a, List<(double x, double z)> b)
        {
            // Each edge normal (z1 - z0, x0 - x1) is left unscaled, since only the order of
            // projections matters; projections that merely touch still count as meeting, because
            // the gap test is strict.
            foreach (var shape in new[] { a, b })
            {
                for (int i = 0; i < shape.Count; i++)
                {
                    var (x0, z0) = shape[i];
                    var (x1, z1) = shape[(i + 1) % shape.Count];
                    double axisX = z1 - z0;
                    double axisZ = x0 - x1;
                    double aMin = double.MaxValue;
                    double aMax = double.MinValue;
                    double bMin = double.MaxValue;
                    double bMax = double.MinValue;
                    foreach (var (x, z) in a)
                    {
                        double s = x * axisX + z * axisZ;
                        aMin = Math.Min(aMin, s);
                        aMax = Math.Max(aMax, s);
                    }

                    foreach (var (x, z) in b)
                    {
                        double s = x * axisX + z * axisZ;
                        bMin = Math.Min(bMin, s);
                        bMax = Math.Max(bMax, s);
                    }

                    if (aMax < bMin || bMax < aMin)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// How far a ghost's nearest joint is from the free end under the pointer.
        /// </summary>
        public static double EndDistance(Piece ghost, End end)
        {
            // With no joints the ghost reports unlimited distance, so Catch never snaps it.
            double distance = double.MaxValue;
            foreach (Join join in ghost.Joins)
            {
                var (x, z) = At(ghost.X, ghost.Z, ghost.Yaw, join.U, join.V);
                distance = Math.Min(distance, Math.Sqrt((x - end.X) * (x - end.X) + (z - end.Z) * (z - end.Z)));
            }

            return distance;
        }

        /// <summary>
        /// The snap to the free end nearest the ghost's joints within <paramref name="reachCm"/>.
        /// Null when nothing in reach can be snapped to.
        /// </summary>
        public static Snap? Catch(Piece ghost, IReadOnlyList<End> ends, double reachCm)
        {
            Snap? best = null;
            double score = double.MaxValue;
            foreach (End end in ends)
            {
                double distance = EndDistance(ghost, end);
                // An end is skipped when it is out of reach or not strictly nearer than the best
                // snap so far, so Place runs only for ends that could win, and ties keep the
                // earlier end. A null from Place leaves the score unchanged, so a farther end can
                // still win.
                if (distance > reachCm || distance >= score)
                {
                    continue;
                }

                if (Place(ghost, end) is Snap snap)
                {
                    best = snap;
                    score = distance;
                }
            }

            return best;
        }

        /// <summary>
        /// Where the ghost has to sit to close onto a free end, or null when nothing fits
        /// and the piece should stay where it was left.
        /// </summary>
        public static Snap? Place(Piece ghost, End end)
        {
            // The straightness test and Facing both read Joins[0], so a ghost with no joints
            // cannot snap.
            if (ghost.Joins.Length == 0)
            {
                return null;
            }

            int shared = end.Angle;
            int deviation = Turn(AngleOf(ghost.Yaw, ghost.Joins[0].Dir), shared);
            // The join counts as straight when the ghost's first joint points within 45 degrees of
            // the end's direction or of its opposite: a deviation of 150 folds to 30 and is
            // straight, while 90 is a corner.
            bool straight = Math.Min(deviation, 180 - deviation) <= StraightDegrees;
            (int join, int yaw) = Facing(ghost, shared + 180);

            // The ghost has already been turned so that a joint faces back against the end, with
            // the least turn from its current yaw.
            if (straight)
            {
                // The anchor sits EndDepthCm behind the end point, inside the target piece,
                // because the end's angle points outward from it.
                double ax = end.X - (Cos(shared) * EndDepthCm);
                double az = end.Z - (Sin(shared) * EndDepthCm);
                // Subtracting the joint's rotated local offset from the anchor gives the ghost
                // origin that puts that joint on the anchor; the snap axis is the end's outward
                // direction.
                var (jx, jz) = At(0, 0, yaw, ghost.Joins[join].U, ghost.Joins[join].V);

                return new Snap(end, join, yaw, false, ax - jx, az - jz, Cos(shared), Sin(shared));
            }

            // Any other angle is an inside corner, which both pieces must allow; otherwise there
            // is no snap.
            if (!ghost.Corners || !end.Piece.Corners)
            {
                return null;
            }

            // The signed distance of the ghost's origin from the end, measured across the end's
            // direction, picks whichever perpendicular, shared + 90 or shared - 90, points to the
            // ghost's side; a ghost exactly on the line takes +90.
            double side = ((ghost.X - end.X) * Cos(shared + 90))
                + ((ghost.Z - end.Z) * Sin(shared + 90));
            int angle = shared + (side >= 0 ? 90 : -90);
            (join, yaw) = Facing(ghost, angle + 180);

            // reach and Sin(shared) form the unit vector of the end's outward direction.
            double reach = Cos(shared);
            double nx = Cos(angle);
            double nz = Sin(angle);

            var target = Corners(end.Piece);
            double wide = double.MinValue;
            double own = double.MinValue;
            foreach (var (pointX, pointZ) in target)
            {
                wide = Math.Max(wide, pointX * reach + pointZ * Sin(shared));
            }

            foreach (int[] vertex in ghost.Outline)
            {
                var (pointX, pointZ) = At(0, 0, yaw, vertex[0], vertex[1]);
                own = Math.Max(own, pointX * reach + pointZ * Sin(shared));
            }

            // offset moves the ghost along the end's direction until its farthest vertex lines up
            // with the target's farthest vertex, so the two outer faces are flush. The start point
            // lies on the line through the world origin along that direction, so the across
            // position comes only from the push below.
            double offset = wide - own;
            double cornerX = reach * offset;
            double cornerZ = Sin(shared) * offset;

            // Contact gives the push along the perpendicular at which the ghost, sliding from that
            // start, leaves the target on the ghost's side, and the ghost is then set
            // CornerDepthCm back into it. If no push along that line overlaps them at all, there
            // is no snap.
            if (Contact(Polygon(ghost.Outline, cornerX, cornerZ, yaw), target, nx, nz) is double along)
            {
                along -= CornerDepthCm;
            }
            else
            {
                return null;
            }

            double axisX = nx;
            double axisZ = nz;

            // When both pieces carry cut channels, the push grows until the two channels are at
            // least CutGapCm apart.
            if (ghost.Cut != null && end.Piece.Cut != null)
            {
                var cut = Polygon(end.Piece.Cut, end.Piece.X, end.Piece.Z, end.Piece.Yaw);

                // The separation between the target's world channel and the ghost's channel with
                // the ghost at the given push and its yaw already chosen.
                double CutApart(double push)
                {
                    return Apart(
                        Polygon(ghost.Cut, cornerX + (nx * push), cornerZ + (nz * push), yaw),
                        cut);
                }

                if (CutApart(along) < CutGapCm)
                {
                    // holds starts one unit out and its distance from along doubles (1, 2, 4, up
                    // to 128) until the channels clear or that distance reaches 100, so holds ends
                    // at most 128 past along.
                    double falls = along;
                    double holds = along + 1;
                    while (CutApart(holds) < CutGapCm && holds - along < 100)
                    {
                        holds += holds - along;
                    }

                    // Each of forty halvings moves falls to a push that is still too close, or
                    // holds to one that clears, which narrows a 128-unit span below a billionth of
                    // a unit before the clear side is taken. If no step cleared, holds stays at
                    // the far cap and that becomes the push.
                    for (int search = 0; search < 40; search++)
                    {
                        double middle = (falls + holds) / 2;
                        if (CutApart(middle) < CutGapCm)
                        {
                            falls = middle;
                        }
                        else
                        {
                            holds = middle;
                        }
                    }

                    along = holds;
                }

                // The snap axis becomes the unit direction across the nearest gap from the
                // target's channel to the ghost's, so Round holds that clearance; if the channels
                // touch or overlap, the axis stays the perpendicular.
                var (ox, oz) = Toward(
                    cut,
                    Polygon(ghost.Cut, cornerX + (nx * along), cornerZ + (nz * along), yaw));
                if (ox != 0 || oz != 0)
                {
                    axisX = ox;
                    axisZ = oz;
                }
            }

            return new Snap(end, join, yaw, true, cornerX + (nx * along), cornerZ + (nz * along), axisX, axisZ);
        }

        /// <summary>
        /// The push along <paramref name="nx"/>, <paramref name="nz"/> at which
        /// <paramref name="moving"/> meets <paramref name="fixedPolygon"/> — or null when no
        /// push in that direction brings them together.
        /// </summary>
        private static double? Contact(
            List<(double x, double z)> moving, List<(double x, double z)> fixedPolygon, double nx, double nz)
        {
            // Every vertex of either polygon gives the range of pushes for which it lies inside
            // the other, and the largest upper end among them is the last push at which the two
            // still overlap. A fixed vertex is tested against moving with the direction reversed,
            // since pushing moving forward is the same as pushing that vertex back.
            double? found = null;

            foreach (var (x, z) in moving)
            {
                // Interval's second item is the upper end of its range, the last push at which
                // this vertex is still inside.
                if (Interval(fixedPolygon, x, z, nx, nz) is { } limit && (found is null || limit.gap > found))
                {
                    found = limit.gap;
                }
            }

            foreach (var (x, z) in fixedPolygon)
            {
                if (Interval(moving, x, z, -nx, -nz) is { } limit && (found is null || limit.gap > found))
                {
                    found = limit.gap;
                }
            }

            return found;
        }

        /// <summary>
        /// The range of pushes along <paramref name="dx"/>, <paramref name="dz"/> for which the
        /// point at <paramref name="x"/>, <paramref name="z"/> lies within the polygon, or null
        /// when there is none.
        /// </summary>
        private static (double push, double gap)? Interval(
            List<(double x, double z)> polygon, double x, double z, double dx, double dz)
        {
            // Inside the polygon rather than outside it, whichever the winding comes in.
            double doubled = 0;
            // Twice the signed area; a zero or positive value sets side to 1, and a clockwise
            // outline flips every cross product so that inside always reads as non-negative.
            for (int i = 0; i < polygon.Count; i++)
            {
                var (x0, z0) = polygon[i];
                var (x1, z1) = polygon[(i + 1) % polygon.Count];
                doubled += (x0 * z1) - (x1 * z0);
            }

            double side = doubled >= 0 ? 1 : -1;

            double low = double.MinValue;
            double high = double.MaxValue;

            for (int i = 0; i < polygon.Count; i++)
            {
                var (x0, z0) = polygon[i];
                var (x1, z1) = polygon[(i + 1) % polygon.Count];
                double ex = x1 - x0;
                double ez = z1 - z0;

                // cross + rate * t is the pushed point's signed inside measure against this edge
                // and is linear in t, so each edge bounds t from one side only.
                double cross = side * ((ex * (z - z0)) - (ez * (x - x0)));
                double rate = side * ((ex * dz) - (ez * dx));

                // An edge parallel to the direction cannot change the measure; a point that starts
                // outside it stays outside for every push, so there is no range.
                if (Math.Abs(rate) < 1e-12)
                {
                    if (cross < -1e-9)
                    {
                        return null;
                    }
                }
                else if (rate > 0)
                {
                    // rate > 0 means the push enters across this edge, which gives a lower bound;
                    // rate < 0 means it leaves, which gives an upper bound.
                    low = Math.Max(low, -cross / rate);
                }
                else
                {
                    high = Math.Min(high, -cross / rate);
                }
            }

            // The bounds from every edge intersect, with 1e-9 of slack for a point that only
            // grazes a corner; the tuple holds low first and high second. A unit square from 0 to
            // 1 with the point (-2, 0.5) pushed along +x gives 2 to 3.
            return low <= high + 1e-9 ? (low, high) : null;
        }

        /// <summary>
        /// The direction in which moving outline <paramref name="a"/> is still short of
        /// meeting fixed <paramref name="b"/> — along the nearest pair of their edges — or
        /// zero when they already meet.
        /// </summary>
        private static (double x, double z) Toward(
            List<(double x, double z)> a, List<(double x, double z)> b)
        {
            // Tests every vertex of either outline against every edge of the other and keeps the
            // shortest nonzero gap with its unit direction; the second pass is negated, so the
            // result always points from a toward b.
            double best = double.MaxValue;
            var vector = (x: 0.0, z: 0.0);

            // Each pair is seen once from either side, negated.
            var pairs = new[] { (from: a, to: b, sign: 1.0), (from: b, to: a, sign: -1.0) };

            foreach (var (me, other, sign) in pairs)
            {
                foreach (var (x, z) in me)
                {
                    for (int i = 0; i < other.Count; i++)
                    {
                        var (x0, z0) = other[i];
                        var (x1, z1) = other[(i + 1) % other.Count];

                        // Projected onto the edge rather than its line.
                        double ex = x1 - x0;
                        double ez = z1 - z0;
                        double length = (ex * ex) + (ez * ez);
                        double t = length <= 0
                            ? 0
                            : Math.Max(0, Math.Min(1, (((x - x0) * ex) + ((z - z0) * ez)) / length));

                        double gapX = (x0 + (t * ex)) - x;
                        double gapZ = (z0 + (t * ez)) - z;
                        double gap = Math.Sqrt((gapX * gapX) + (gapZ * gapZ));

                        // Gaps of 1e-9 or less are skipped, so a touching vertex never sets the
                        // direction; if every gap is that small, the vector stays zero.
                        if (gap <= 1e-9 || gap >= best)
                        {
                            continue;
                        }

                        best = gap;
                        vector = (sign * gapX / gap, sign * gapZ / gap);
                    }
                }
            }

            // Overlapping outlines give zero, whatever the search found.
            return Meet(a, b) ? (0, 0) : vector;
        }

        /// <summary>
        /// The joint and yaw that face <paramref name="angle"/> with the least turn from the
        /// ghost's current yaw.
        /// </summary>
        private static (int join, int yaw) Facing(Piece ghost, int angle)
        {
            (int join, int yaw) best = (0, Degrees(angle + ghost.Joins[0].Dir));
            // Needs at least one joint, and ties keep the lower index. With angle 180, joints
            // whose Dir is 0 and 180, and ghost yaw 10, the candidate yaws 180 and 0 turn by 170
            // and 10, so joint 1 at yaw 0 wins.
            for (int j = 1; j < ghost.Joins.Length; j++)
            {
                int candidate = Degrees(angle + ghost.Joins[j].Dir);
                if (Turn(candidate, ghost.Yaw) < Turn(best.yaw, ghost.Yaw))
                {
                    best = (j, candidate);
                }
            }

            return best;
        }

        /// <summary>
        /// The translation that carries the final snap to whole squares, measured from the
        /// given origin.
        /// </summary>
        public static (long x, long z) Round(Snap snap, double originX, double originZ)
        {
            // Both offsets are taken from the caller's origin, so the grid of whole squares is
            // anchored there.
            double reachX = snap.X - originX;
            double reachZ = snap.Z - originZ;

            // All four square corners, because the two coordinates round independently.
            var best = (x: 0L, z: 0L);
            double score = double.MaxValue;
            for (int point = 0; point < 4; point++)
            {
                // Bit 0 of point picks floor or floor + 1 in x, and bit 1 does the same in z; the
                // four candidates are tried in order and an earlier one wins a tie, so a
                // whole-number offset still tries the next square up.
                double x = Math.Floor(reachX) + (point & 1);
                double z = Math.Floor(reachZ) + (point >> 1);
                double gapX = x - reachX;
                double gapZ = z - reachZ;
                // along is the rounding error along the snap axis and across is the error
                // perpendicular to it; across costs a tenth as much, so staying on the axis comes
                // first.
                double along = Math.Abs((gapX * snap.AxisX) + (gapZ * snap.AxisZ));
                double across = Math.Abs((gapZ * snap.AxisX) - (gapX * snap.AxisZ));
                double penalty = along + (AcrossWeight * across);
                // With axis (1, 0) and offset (2.3, 5.6), the four candidates score 0.36, 0.76,
                // 0.34 and 0.74, so (2, 6) wins.
                if (penalty < score)
                {
                    score = penalty;
                    best = ((long)x, (long)z);
                }
            }

            return best;
        }

        /// <summary>
        /// How far the joint <paramref name="joinB"/> of piece <paramref name="b"/> lies from
        /// the joint <paramref name="joinA"/> of piece <paramref name="a"/>, along
        /// <paramref name="b"/>'s own outward axis.
        /// </summary>
        public static double Overlap(Piece a, int joinA, Piece b, int joinB)
        {
            // Positive when b's joint lies farther out than a's along b's outward direction, and
            // negative when it lies behind; with b facing 0 degrees, b's joint at (5, 0) and a's
            // joint at (3, 0), the result is 2. Any sideways offset is ignored.
            var (ax, az) = At(a.X, a.Z, a.Yaw, a.Joins[joinA].U, a.Joins[joinA].V);
            var (bx, bz) = At(b.X, b.Z, b.Yaw, b.Joins[joinB].U, b.Joins[joinB].V);
            int bDir = AngleOf(b.Yaw, b.Joins[joinB].Dir);
            return ((bx - ax) * Cos(bDir)) + ((bz - az) * Sin(bDir));
        }
    }
}
