/*
 * Keeps decor bodies in three indexes, by key, by hex and by a 2 m grid, which Add and Remove keep
 * in step, and answers spatial questions from them. Add lists each body in every grid cell its
 * segments reach, padded by its radius plus MaxClearance, so a point query only has to read the
 * one cell the point falls in. Inside, ClearWalk, Covered and NearestPerch read the grid, while
 * Collect reads the hex lists. Step moves a leashed follower and writes its state back into the
 * DecorLeash passed by reference. Version rises on every change, so a consumer can compare it to
 * tell that the set has changed since it last looked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The decor objects the animals have to reckon with, registered per
    /// hex and kept on a grid of <see cref="CellMeters"/> cells.  Each body is a
    /// segment or polyline widened by its radius, with a height that decides who
    /// it blocks; its flat tops are perches.  Consumers query it for footprints,
    /// clear walks, perches and a leash that keeps a follower out of the bodies.</summary>
    public sealed class DecorSpace
    {
        public const float BirdMinWidth = 0.16f;
        public const float ChickenMinWidth = 0.2f;
        public const float ChickenMaxHeight = 1.2f;
        private const float SlideSpeed = 1.2f;
        /// <summary>
        /// Grid cell side in metres: a point (x, z) falls in cell (floor(x/2), floor(z/2)), so
        /// (3.1, -0.5) lands in cell (1, -1).
        /// </summary>
        private const float CellMeters = 2f;
        /// <summary>
        /// The grid padding covers clearances up to this value, and Inside and Step only read the
        /// point's own cell, so a larger clearance could miss a body whose cells stop short of the
        /// point.
        /// </summary>
        public const float MaxClearance = 1f;

        /// <summary>
        /// A process-wide instance, created empty; assigning a new one swaps the whole set at once.
        /// </summary>
        public static DecorSpace Active { get; set; } = new DecorSpace();

        /// <summary>Something an animal may stand on: a benchtop, a chair seat, a
        /// picnic tabletop, a broad branch.</summary>
        public sealed class Perch
        {
            /// <summary>
            /// World position of the standing surface; its y is the top's height.
            /// </summary>
            public Vector3 Top;
            /// <summary>The height of the ground beneath it.</summary>
            public float Ground;
            public float Width;

            /// <summary>The body it belongs to.</summary>
            public Body Owner;


            /// <summary>Whether it is occupied, and whether <see cref="ShareTops"/>
            /// marked it with the narrower half.</summary>
            public bool Taken, Birds;

            /// <summary>The top's position on the ground plane, in the (x, -z) frame
            /// the bodies use.</summary>
            public Vector2 Site => new Vector2(Top.x, -Top.z);

            /// <summary>Metres above the ground it stands on.</summary>
            public float Height => Top.y - Ground;
        }

        /// <summary>One registered decor object: its footprint, widened by
        /// <see cref="Radius"/>, and how tall it stands (<see cref="Height"/>).</summary>
        public sealed class Body
        {
            public string Key;
            /// <summary>The hex the entry spawned under.</summary>
            public string Cell;
            /// <summary>
            /// Segment ends in the same ground frame as Perch.Site, used when Line has fewer than
            /// two points.
            /// </summary>
            public Vector2 A, B;

            /// <summary>Every hex it is listed under; the spawn hex when null.</summary>
            public string[] Hexes;
            /// <summary>The centreline.  When it has fewer than two points the
            /// segment from <see cref="A"/> to <see cref="B"/> is used.</summary>
            public Vector2[] Line;
            /// <summary>
            /// Half-width around the centreline: a point closer than Radius plus the caller's
            /// clearance counts as inside.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Compared with each query's height threshold; a body counts only when it is strictly
            /// taller.
            /// </summary>
            public float Height;
            /// <summary>
            /// A fresh one-element array of Cell when Hexes is null, so Add and Remove walk the
            /// same hexes as long as neither field changes between them.
            /// </summary>
            internal string[] InHexes => Hexes ?? new[] { Cell };

            /// <summary>The nearest point of the body to a world point.</summary>
            public Vector2 Nearest(Vector2 p)
            {
                // Falls back to the A–B segment; otherwise it keeps the closest projection over
                // all consecutive pairs, and on a tie the earlier pair wins.
                if (Line == null || Line.Length < 2) return OnSegment(A, B, p);
                var best = Line[0];
                float bestSq = float.MaxValue;
                for (var i = 1; i < Line.Length; i++)
                {
                    var q = OnSegment(Line[i - 1], Line[i], p);
                    var sq = (p - q).sqrMagnitude;
                    if (sq < bestSq) { best = q; bestSq = sq; }
                }
                return best;
            }

            private static Vector2 OnSegment(Vector2 a, Vector2 b, Vector2 p)
            {
                var ab = b - a;
                // The projection parameter is clamped to [0, 1], and a degenerate segment returns
                // a; for a=(0,0), b=(2,0), p=(3,1), t=1.5 clamps to 1, giving (2,0).
                float t = ab.sqrMagnitude > 1e-8f
                    ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                return a + ab * t;
            }

            public Perch[] Perches = Array.Empty<Perch>();
            /// <summary>
            /// The grid keys Add listed the body under, so Remove can unlink it without recomputing
            /// the footprint.
            /// </summary>
            internal readonly List<long> cells = new List<long>();
        }

        // The grid lists, per cell, every body whose footprint widened by its
        // radius and MaxClearance reaches it; the other two look bodies up by
        // key and by hex.
        private readonly Dictionary<long, List<Body>> grid = new Dictionary<long, List<Body>>();
        private readonly Dictionary<string, Body> bodies = new Dictionary<string, Body>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Body>> byCell = new Dictionary<string, List<Body>>(StringComparer.Ordinal);

        /// <summary>
        /// Puts the x index in the high 32 bits and the z index, through uint, in the low 32; Add
        /// and the scans build the same key inline.
        /// </summary>
        private static long CellOf(float x, float z)
        { return ((long)Mathf.FloorToInt(x / CellMeters) << 32) ^ (uint)Mathf.FloorToInt(z / CellMeters); }

        /// <summary>Raised whenever something is added, removed or cleared.</summary>
        public int Version { get; private set; }
        public int Count { get { return bodies.Count; } }

        /// <summary>Every registered body.</summary>
        public IReadOnlyCollection<Body> Bodies { get { return bodies.Values; } }
        /// <summary>
        /// Replaces any body under the same key first, so adding again acts as an update. For each
        /// segment it grows the two points' box by Radius + MaxClearance and lists the body in
        /// every cell the box touches. For example, segment (0,0)-(3,0) with radius 0.5 reaches 1.5
        /// m and covers x cells -1..2 and z cells -1..0.
        /// </summary>
        public void Add(Body body)
        {
            Remove(body.Key);
            bodies[body.Key] = body;
            foreach (var hex in body.InHexes)
            {
                if (!byCell.TryGetValue(hex, out var at)) byCell[hex] = at = new List<Body>();
                at.Add(body);
            }
            float reach = body.Radius + MaxClearance;
            var points = body.Line != null && body.Line.Length >= 2 ? body.Line : new[] { body.A, body.B };
            var patch = new HashSet<long>();
            for (var i = 1; i < points.Length; i++)
            {
                var lo = Vector2.Min(points[i - 1], points[i]);
                var hi = Vector2.Max(points[i - 1], points[i]);
                for (int cx = Mathf.FloorToInt((lo.x - reach) / CellMeters);
                     cx <= Mathf.FloorToInt((hi.x + reach) / CellMeters); cx++)
                    for (int cz = Mathf.FloorToInt((lo.y - reach) / CellMeters);
                         cz <= Mathf.FloorToInt((hi.y + reach) / CellMeters); cz++)
                    {
                        var k = ((long)cx << 32) ^ (uint)cz;
                        // A cell touched by the boxes of two segments is listed only once.
                        if (!patch.Add(k)) continue;
                        if (!grid.TryGetValue(k, out var cell)) grid[k] = cell = new List<Body>(2);
                        cell.Add(body);
                        body.cells.Add(k);
                    }
            }
            Version++;
        }

        /// <summary>
        /// An unknown key does nothing and leaves Version alone. Emptied hex lists and grid cells
        /// are dropped, so the grid holds only cells some body reaches, which Step's early exit
        /// depends on.
        /// </summary>
        public void Remove(string key)
        {
            if (!bodies.Remove(key, out var body)) return;
            foreach (var hex in body.InHexes)
            {
                if (!byCell.TryGetValue(hex, out var at)) continue;
                at.Remove(body);
                if (at.Count == 0) byCell.Remove(hex);
            }
            foreach (var k in body.cells)
                if (grid.TryGetValue(k, out var cell))
                {
                    cell.Remove(body);
                    if (cell.Count == 0) grid.Remove(k);
                }
            body.cells.Clear();
            Version++;
        }

        /// <summary>
        /// True only when this exact instance is the one registered under its key; a different body
        /// added later under the same key makes it false.
        /// </summary>
        public bool Has(Body body)
        { return body != null && bodies.TryGetValue(body.Key, out var at) && ReferenceEquals(at, body); }

        /// <summary>The decor bodies listed under the given hexes, handed to the
        /// obstacle fields - one per segment, each body counted once.</summary>
        public void Collect(IReadOnlyCollection<string> hexes, LiveObstacles.Builder into)
        {
            // seen stops a body that is listed under several of the requested hexes from being
            // handed over twice; hexes with no bodies are skipped.
            var seen = new HashSet<Body>();
            foreach (var hex in hexes)
            {
                if (!byCell.TryGetValue(hex, out var here)) continue;
                foreach (var body in here)
                {
                    if (!seen.Add(body)) continue;
                    var points = body.Line;
                    if (points != null && points.Length >= 2)
                        for (var i = 1; i < points.Length; i++)
                            into.Decor(points[i - 1], points[i], body.Radius, body.Height);
                    else
                        into.Decor(body.A, body.B, body.Radius, body.Height);
                }
            }
        }

        /// <summary>The line segments of every body listed in the grid cells within
        /// <paramref name="radius"/> of <paramref name="center"/>, each body once;
        /// bodies no taller than 5 cm and bodies without a line are skipped.</summary>
        public void CollectNear(Vector2 center, float radius, Action<Vector2, Vector2, float, float> visit)
        {
            // Scans the square of cells around the circle and runs no distance test on the
            // segments, so bodies a little beyond radius can be visited too; unlike Collect, a
            // body with only A and B is skipped.
            var seen = new HashSet<Body>();
            int x0 = Mathf.FloorToInt((center.x - radius) / CellMeters), x1 = Mathf.FloorToInt((center.x + radius) / CellMeters);
            int z0 = Mathf.FloorToInt((center.y - radius) / CellMeters), z1 = Mathf.FloorToInt((center.y + radius) / CellMeters);
            for (int cx = x0; cx <= x1; cx++)
                for (int cz = z0; cz <= z1; cz++)
                {
                    if (!grid.TryGetValue(((long)cx << 32) ^ (uint)cz, out var cell)) continue;
                    foreach (var body in cell)
                    {
                        if (!seen.Add(body)) continue;
                        // Flat floor-level decor is walked across, not around.
                        if (body.Height <= 0.05f) continue;
                        var points = body.Line;
                        if (points == null || points.Length < 2) continue;
                        for (var j = 1; j < points.Length; j++)
                            visit(points[j - 1], points[j], body.Radius, body.Height);
                    }
                }
        }

        /// <summary>Whether a point lies within <paramref name="clearance"/> of a
        /// registered footprint, bodies no taller than <paramref name="height"/> not
        /// counted.</summary>
        public bool Inside(Vector2 p, float clearance, float height = 0, Body except = null)
        {
            // A point with an empty cell is open ground; the padding Add applied means the own
            // cell holds every body that could reach it.
            if (!grid.TryGetValue(CellOf(p.x, p.y), out var here)) return false;
            foreach (var body in here)
            {
                if (ReferenceEquals(body, except)) continue;
                // Strictly taller, so with the default 0 any body of positive height blocks.
                if (body.Height <= height) continue;
                var limit = body.Radius + clearance;
                // Nearest point of the line, not a bounding circle of the bent body.
                if ((p - body.Nearest(p)).sqrMagnitude < limit * limit) return true;
            }
            return false;
        }

        /// <summary>Whether the straight walk from <paramref name="a"/> to
        /// <paramref name="b"/>, sampled every 25 cm, stays out of every footprint
        /// by <paramref name="clearance"/>.</summary>
        public bool ClearWalk(Vector2 a, Vector2 b, float clearance, Body except)
        {
            // Tests steps+1 points including both ends; a 1 m walk gives 4 steps, sampled at 0,
            // 0.25, 0.5, 0.75 and 1 m, and when a equals b only b is tested.
            int steps = Mathf.CeilToInt((b - a).magnitude / 0.25f);
            for (var i = 0; i <= steps; i++)
                if (Inside(Vector2.Lerp(a, b, steps == 0 ? 1f : (float)i / steps), clearance, 0, except))
                    return false;
            return true;
        }

        /// <summary>Whether something taller than the perch, other than its own
        /// body, reaches over it.</summary>
        public bool Covered(Perch perch)
        {
            // Tests the top's own site with no clearance, skipping the owner and anything no more
            // than 2 cm above the perch; a 0.45 m seat under a 0.75 m tabletop is covered, a
            // neighbour of equal height is not.
            return Inside(perch.Site, 0, perch.Height + 0.02f, perch.Owner);
        }

        /// <summary>Sorts a body's tops by width and marks the narrower half with
        /// <see cref="Perch.Birds"/>.</summary>
        public static void ShareTops(Perch[] perches)
        {
            // Widest first; with five tops the first two (5/2) stay open and the narrowest three
            // are marked, a single top is marked, and tops of equal width may fall on either side.
            var order = new List<Perch>(perches);
            order.Sort((a, b) => b.Width.CompareTo(a.Width));
            for (var i = 0; i < order.Count; i++) order[i].Birds = i >= order.Count / 2;
        }

        /// <summary>The nearest top within <paramref name="reach"/> of
        /// <paramref name="p"/> that is at least <paramref name="width"/> wide, no
        /// higher than <paramref name="highest"/>, untaken, not marked
        /// <see cref="Perch.Birds"/> and open to the sky.</summary>
        public Perch NearestPerch(Vector2 p, float reach, float width, float highest)
        {
            // Starting bestSq at reach squared admits only tops strictly inside reach, and each
            // later one must be strictly nearer. A top is found through any cell its owner's
            // footprint is listed in, so a body spanning several cells only repeats comparisons.
            // Covered runs only for tops that pass the cheaper tests.
            Perch best = null;
            float bestSq = reach * reach;
            for (int cx = Mathf.FloorToInt((p.x - reach) / CellMeters);
                 cx <= Mathf.FloorToInt((p.x + reach) / CellMeters); cx++)
                for (int cz = Mathf.FloorToInt((p.y - reach) / CellMeters);
                     cz <= Mathf.FloorToInt((p.y + reach) / CellMeters); cz++)
                {
                    if (!grid.TryGetValue(((long)cx << 32) ^ (uint)cz, out var cell)) continue;
                    foreach (var body in cell)
                        foreach (var top in body.Perches)
                        {
                            if (top.Birds || top.Taken || top.Width < width) continue;
                            var sq = (top.Site - p).sqrMagnitude;
                            if (sq >= bestSq || top.Height > highest || Covered(top)) continue;
                            best = top;
                            bestSq = sq;
                        }
                }
            return best;
        }

        /// <summary>Where the follower currently is relative to its home mark.  The
        /// offset eases back toward home at <see cref="SlideSpeed"/> (faster while
        /// home itself moves fast), is pushed out of every body taller than
        /// <paramref name="height"/>, and slides sideways round a body that stands
        /// between it and home.</summary>
        public Vector2 Step(ref DecorLeash leash, Vector2 home,
            float clearance, float dt, float height = 0)
        {
            // Home's speed since the last call in m/s; it is zero on the first call or when dt is
            // near zero, and lastHome is stored before any early return so the next call measures
            // from here.
            var swing = leash.seen && dt > 0.0001f ? (home - leash.lastHome).magnitude / dt : 0f;
            leash.lastHome = home;
            leash.seen = true;
            // On bare ground with nothing pulling, no body is near and none of this runs.
            if (leash.Offset == Vector2.zero && !grid.ContainsKey(CellOf(home.x, home.y)))
                return Vector2.zero;
            // The offset may close by SlideSpeed*dt, or by 1.25 times home's speed if that is
            // more: at dt 0.02 with home still that is 2.4 cm, and with home moving at 4 m/s it is
            // 10 cm.
            var maxStep = Mathf.Max(SlideSpeed, swing * 1.25f) * dt;
            var target = home + leash.Offset;
            // The spot eased toward home; up to three passes then push it out of bodies in its
            // cell, since one push can land it inside another body.
            var next = Vector2.MoveTowards(target, home, maxStep);
            for (var pass = 0; pass < 3; pass++)
            {
                if (!grid.TryGetValue(CellOf(next.x, next.y), out var cell)) break;
                bool moved = false;
                foreach (var body in cell)
                {
                    if (body.Height <= height) continue;
                    var limit = body.Radius + clearance;
                    var onBody = body.Nearest(next);
                    var away = next - onBody;
                    var distance = away.magnitude;
                    // Already at least limit from the centreline, within 0.1 mm, so this body does
                    // not push.
                    if (distance >= limit - 1e-4f) continue;
                    moved = true;
                    // A point on the centreline has no direction away, so it is pushed along +x.
                    var outward = distance > 1e-4f ? away / distance : Vector2.right;
                    // Measured from the previous spot (target), not from the eased one.
                    var leashFrom = target - body.Nearest(target);
                    if (leashFrom.sqrMagnitude < (limit - 0.01f) * (limit - 0.01f))
                    {
                        // Already inside the ring: walk back out toward the side it
                        // came from, by no more than one step.
                        var back = leashFrom.sqrMagnitude > 1e-8f ? leashFrom.normalized : Vector2.right;
                        // With limit 0.8, a previous distance of 0.5 and maxStep 0.024, it moves
                        // out 0.024 m and stops handling bodies in this pass.
                        next = target + back * Mathf.Min(maxStep, limit - leashFrom.magnitude);
                        break;
                    }
                    // Otherwise it is set exactly onto the ring at distance limit, on the side it
                    // was pushed toward.
                    next = onBody + outward * limit;
                    var toHome = home - next;
                    // Home lies on the far side of the body: slide round it.
                    if (Vector2.Dot(toHome, outward) < -0.9f * toHome.magnitude
                        && (home - body.Nearest(home)).sqrMagnitude >= limit * limit)
                    {
                        // The slide needs home more than about 154 degrees from outward (cosine
                        // below -0.9) and home itself outside the ring. The perpendicular turns
                        // outward a quarter-turn anticlockwise, so the slide always goes the same
                        // way round, and the slid point is projected back onto the ring.
                        var slid = next + new Vector2(-outward.y, outward.x) * maxStep;
                        var onSlid = body.Nearest(slid);
                        next = onSlid + (slid - onSlid).normalized * limit;
                    }
                }
                // No body moved it in this pass, so the spot is settled.
                if (!moved) break;
            }
            // Offsets under 1 mm snap to zero, so the early exit can fire on the next call.
            leash.Offset = (next - home).sqrMagnitude < 1e-6f ? Vector2.zero : next - home;
            return leash.Offset;
        }

        /// <summary>
        /// Empties all three indexes together and raises Version.
        /// </summary>
        public void Clear()
        {
            grid.Clear();
            bodies.Clear();
            byCell.Clear();
            Version++;
        }
    }
}
