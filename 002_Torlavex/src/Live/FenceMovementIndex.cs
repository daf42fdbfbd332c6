/*
 * Keeps the current fence as a set of post cell ids and a list of segments between cell pairs,
 * both resolved through a shared id-to-cell dictionary. It answers three questions: whether a
 * one-cell step is blocked, how far a point lies from the nearest post or segment, and which
 * border cells can host a spawn. Update replaces the whole fence, bumps Version and drops the
 * memoised step crossings, so a changed fence must go through Update before it is queried. Blocked
 * tests the cells' x/z positions and the spawn check tests ExactX/ExactZ, with the same
 * orientation-based intersection and a small tolerance for both.
 */
using System;
using System.Collections.Generic;
using static Torlavex.World.SiteData;

namespace Torlavex.Live
{
    /// <summary>Fence posts and segments, indexed for movement and clearance checks.</summary>
    public sealed class FenceMovementIndex
    {
        /// <summary>
        /// Only the reference is stored, so every query sees later changes the owner makes to the
        /// dictionary. A segment whose ends were missing at Update time stays dropped until the
        /// next Update.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Cell> cells;
        private readonly HashSet<string> posts = new HashSet<string>();
        private readonly List<(Cell First, Cell Second)> segments =
            new List<(Cell First, Cell Second)>();
        /// <summary>
        /// Memo of step-against-fence results, keyed by the step's two cells in ordinal id order.
        /// It is only valid for the current segments, which is why Update clears it.
        /// </summary>
        private readonly Dictionary<(Cell First, Cell Second), bool> crossings =
            new Dictionary<(Cell First, Cell Second), bool>();

        public FenceMovementIndex(IReadOnlyDictionary<string, Cell> cells)
        {
            this.cells = cells;
        }

        public IReadOnlyCollection<string> Posts => posts;

        public bool IsPost(string id)
        {
            return id != null && posts.Contains(id);
        }

        /// <summary>
        /// Incremented on every Update, even one that leaves the fence unchanged, so comparing a
        /// stored value with it reveals any rebuild.
        /// </summary>
        public int Version { get; private set; }

        public void Update(
            IReadOnlyCollection<string> postIds,
            IReadOnlyCollection<string> segmentKeys)
        {
            Version++;
            posts.Clear();
            posts.UnionWith(postIds);
            segments.Clear();
            foreach (var key in segmentKeys)
            {
                // Each segment key is two cell ids joined by '|'. A key with more or fewer parts,
                // or one naming a cell absent from the dictionary, is skipped without error.
                var parts = key.Split('|');
                if (parts.Length == 2
                    && cells.TryGetValue(parts[0], out var first)
                    && cells.TryGetValue(parts[1], out var second))
                {
                    segments.Add((first, second));
                }
            }
            // Cleared last, because the cached crossings refer to the segments just replaced.
            crossings.Clear();
        }

        /// <summary>
        /// A step is blocked if either end is a post, either id is null or unknown, or to is not
        /// listed among from's neighbours. Only then is the straight step between the two cells
        /// tested against every segment, and touching a segment counts as crossing it. The
        /// neighbour check reads only from's list, yet both directions share one memo entry.
        /// </summary>
        public bool Blocked(string from, string to)
        {
            if (posts.Contains(from) || posts.Contains(to))
            {
                return true;
            }
            if (from == null || to == null
                || !cells.TryGetValue(from, out var start)
                || !cells.TryGetValue(to, out var end)
                || start.neighbors == null
                || !start.neighbors.Contains(to))
            {
                return true;
            }
            // Crossings are memoised per undirected edge until the next
            // index update (normalised so both directions share one entry).
            var key = string.CompareOrdinal(from, to) <= 0
                ? (start, end)
                : (end, start);
            if (crossings.TryGetValue(key, out var crosses))
            {
                return crosses;
            }
            // A single intersecting segment is enough to block; with no segments at all, the step
            // is open.
            crosses = false;
            foreach (var (first, second) in segments)
            {
                if (SegmentsIntersect(key.Item1, key.Item2, first, second))
                {
                    crosses = true;
                    break;
                }
            }
            return crossings[key] = crosses;
        }

        /// <summary>
        /// Smallest straight-line distance in the x-z plane from (x, z) to any post cell or any
        /// segment, or positive infinity when there are neither. Post ids with no cell are ignored.
        /// </summary>
        public double Distance(double x, double z)
        {
            double best = double.PositiveInfinity;
            foreach (var id in posts)
            {
                if (!cells.TryGetValue(id, out var cell))
                {
                    continue;
                }
                best = Math.Min(best, Math.Sqrt((x - cell.x) * (x - cell.x) + (z - cell.z) * (z - cell.z)));
            }
            foreach (var (first, second) in segments)
            {
                double ax = second.x - first.x;
                double az = second.z - first.z;
                double length = ax * ax + az * az;
                // Projects the point onto the segment and clamps the result to its ends. For
                // segment (0,0)-(4,0), point (2,3) gives t = 0.5 and distance 3, while (6,0)
                // clamps to t = 1 and gives 2. A zero-length segment is measured from its first
                // cell.
                double t = length > 0 ? Math.Clamp(((x - first.x) * ax + (z - first.z) * az) / length, 0, 1) : 0;
                double dx = first.x + t * ax - x;
                double dz = first.z + t * az - z;
                best = Math.Min(best, Math.Sqrt(dx * dx + dz * dz));
            }
            return best;
        }

        /// <summary>
        /// Two segments intersect when each one's endpoints fall on opposite sides of the other.
        /// They also intersect when an endpoint lies, within tolerance, on the other's line and
        /// inside its bounding box, so touching at an end or overlapping collinearly both count.
        /// </summary>
        private static bool SegmentsIntersect(Cell firstStart, Cell firstEnd, Cell secondStart, Cell secondEnd)
        {
            double ab = Orientation(firstStart, firstEnd, secondStart);
            double ac = Orientation(firstStart, firstEnd, secondEnd);
            double cd = Orientation(secondStart, secondEnd, firstStart);
            double ce = Orientation(secondStart, secondEnd, firstEnd);
            const double epsilon = 0.0001;
            if (ab * ac < -epsilon && cd * ce < -epsilon)
            {
                return true;
            }
            return Math.Abs(ab) <= epsilon && PointOnSegment(firstStart, secondStart, firstEnd)
                || Math.Abs(ac) <= epsilon && PointOnSegment(firstStart, secondEnd, firstEnd)
                || Math.Abs(cd) <= epsilon && PointOnSegment(secondStart, firstStart, secondEnd)
                || Math.Abs(ce) <= epsilon && PointOnSegment(secondStart, firstEnd, secondEnd);
        }

        /// <summary>
        /// Twice the signed area of the triangle: zero when the three cells are collinear,
        /// otherwise its sign tells which side of first-to-second the third lies on.
        /// </summary>
        private static double Orientation(Cell first, Cell second, Cell third)
        {
            return ((double)second.z - first.z) * ((double)third.x - second.x) - ((double)second.x - first.x) * ((double)third.z - second.z);
        }

        /// <summary>
        /// Only a bounding-box test; it means "on the segment" because callers reach it only after
        /// an orientation check has found the point collinear.
        /// </summary>
        private static bool PointOnSegment(Cell first, Cell point, Cell second)
        {
            const double epsilon = 0.0001;
            return point.x <= Math.Max(first.x, second.x) + epsilon
                && point.x >= Math.Min(first.x, second.x) - epsilon
                && point.z <= Math.Max(first.z, second.z) + epsilon
                && point.z >= Math.Min(first.z, second.z) - epsilon;
        }

        /// <summary>The cells worth spawning a goat kid on: a border cell
        /// (with a neighbour beyond the site) that holds no infrastructure
        /// and no post, and whose way outside is not sealed by the fence.
        /// Returned in the order of <paramref name="siteCells"/>.</summary>
        public List<Cell> SpawnCells(IReadOnlyList<Cell> siteCells)
        {
            var result = new List<Cell>();
            if (siteCells == null)
            {
                return result;
            }
            foreach (var cell in siteCells)
            {
                if (cell == null)
                {
                    continue;
                }
                // A cell carrying any infrastructure entry is excluded; a null list counts as
                // none.
                if (cell.infrastructure != null && cell.infrastructure.Count > 0)
                {
                    continue;
                }
                if (posts.Contains(cell.index) || cell.neighbors == null)
                {
                    continue;
                }
                // A cell is on the border when some neighbour id is missing from the site
                // dictionary, that is, when the neighbour leads off the site.
                var border = false;
                foreach (var neighbor in cell.neighbors)
                {
                    if (!cells.ContainsKey(neighbor))
                    {
                        border = true;
                        break;
                    }
                }
                // The costlier fence test runs only for cells already known to be on the border.
                if (!border || !HasOpenOutsideStep(cell))
                {
                    continue;
                }
                result.Add(cell);
            }
            return result;
        }

        /// <summary>Whether at least one of the cell's outside steps can be
        /// reached without crossing a fence segment. Cells without outside
        /// steps, or a site without segments, count as open.</summary>
        private bool HasOpenOutsideStep(Cell cell)
        {
            // With no segments to block, or no outside steps to test, the cell counts as open.
            if (segments.Count == 0 || cell.outsideSteps == null || cell.outsideSteps.Count == 0)
            {
                return true;
            }
            // Measured between the ExactX/ExactZ positions of the cell, each step and each
            // segment's cells, not the x/z fields that Blocked uses.
            double x = cell.ExactX;
            double z = cell.ExactZ;
            foreach (var step in cell.outsideSteps)
            {
                bool crossed = false;
                foreach (var (first, second) in segments)
                {
                    if (SegmentsIntersect(x, z, step.ExactX, step.ExactZ,
                        first.ExactX, first.ExactZ, second.ExactX, second.ExactZ))
                    {
                        crossed = true;
                        break;
                    }
                }
                // The first step clear of every segment settles the answer; the result is false
                // only when every step crosses some segment.
                if (!crossed)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same test as the Cell overload, on raw coordinates: segment a-b against segment c-d.
        /// </summary>
        private static bool SegmentsIntersect(double ax, double az, double bx, double bz, double cx, double cz, double dx, double dz)
        {
            double ab = Orientation(ax, az, bx, bz, cx, cz);
            double ac = Orientation(ax, az, bx, bz, dx, dz);
            double cd = Orientation(cx, cz, dx, dz, ax, az);
            double ce = Orientation(cx, cz, dx, dz, bx, bz);
            const double epsilon = 0.0001;
            if (ab * ac < -epsilon && cd * ce < -epsilon)
            {
                return true;
            }
            return Math.Abs(ab) <= epsilon && PointOnSegment(ax, az, cx, cz, bx, bz)
                || Math.Abs(ac) <= epsilon && PointOnSegment(ax, az, dx, dz, bx, bz)
                || Math.Abs(cd) <= epsilon && PointOnSegment(cx, cz, ax, az, dx, dz)
                || Math.Abs(ce) <= epsilon && PointOnSegment(cx, cz, bx, bz, dx, dz);
        }

        private static double Orientation(double ax, double az, double bx, double bz, double cx, double cz)
        {
            return (bz - az) * (cx - bx) - (bx - ax) * (cz - bz);
        }

        private static bool PointOnSegment(double ax, double az, double px, double pz, double bx, double bz)
        {
            const double epsilon = 0.0001;
            return px <= Math.Max(ax, bx) + epsilon && px >= Math.Min(ax, bx) - epsilon
                && pz <= Math.Max(az, bz) + epsilon && pz >= Math.Min(az, bz) - epsilon;
        }
    }
}
