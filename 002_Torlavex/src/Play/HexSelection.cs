/*
 * Answers selection questions over a hex site's cell graph: how large a selection or brush a queue
 * allowance permits, which cells a brush ring or a matching flood reaches, which holes to close,
 * where a fence runs around a selection, and where the selection's outline edges lie. Cells are
 * found by index through site.CellsByIndex and linked by their neighbour index lists, while fence
 * lines are pairs of post indices. FenceAround and FenceAroundSkipping both call FillHoles, which
 * calls Brush, and then share RingLines; their line pairs can be fed to LinePaths. Outline relies
 * on Across, whose per-cell results are cached per site object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// Hex-selection geometry: how many brush sizes and "add hexes" steps a player's queue allowance opens, the brush balls and similar-area flood that
    /// grow a land selection, how a fence is laid around it, and where its border runs — outline or line chains. A null allowance reads as unlimited.
    /// </summary>
    public static class HexSelection
    {
        /// <summary>The most hexes a single selection may hold.</summary>
        public const int MaxHexes = 5000;

        /// <summary>How close to a fence line a hex's centre may be and still count as standing on it.</summary>
        private const float OnFenceMeters = 0.25f;

        /// <summary>The queue limit clamped to between one and <see cref="MaxHexes"/>; a null limit gives the full cap.</summary>
        public static int SelectionCap(long? queueLimit)
        {
            if (queueLimit == null)
            {
                return MaxHexes;
            }
            // The clamp runs before the narrowing cast, so a limit of 0 or below gives 1 and a
            // limit of 12000 gives 5000, with no overflow from the long.
            return (int)Math.Max(1, Math.Min(queueLimit.Value, MaxHexes));
        }

        /// <summary>How many leading entries of BrushHexes the queue limit opens (at least the 1-hex brush).</summary>
        public static int BrushSizesOpen(long? queueLimit)
        {
            if (queueLimit == null)
            {
                return BrushHexes.Length;
            }
            // A limit below 1 still opens one size, because n starts at 1 and the 1-hex brush is
            // never checked.
            var open = (long)queueLimit;
            var n = 1;
            // Sizes open in order and stop at the first that doesn't fit; a limit of 10 passes 7
            // (n becomes 2) and stops at 19, giving 2.
            while (n < BrushHexes.Length && BrushHexes[n] <= open)
            {
                n++;
            }
            return n;
        }

        /// <summary>Whether the add-these-hexes step, which always queues more than one hex, is open (a null limit always is).</summary>
        public static bool AddHexesOpen(long? queueLimit) => queueLimit == null || queueLimit > 1;

        /// <summary>
        /// The cells within a given number of rings around a centre, found by walking the site graph. Radius 0 is the centre alone.
        /// </summary>
        public static List<SiteData.Cell> Brush(SiteData.Cell center, int rings, SiteData site)
        {
            var result = new List<SiteData.Cell> { center };
            // Indices are marked seen before they are looked up, so an index missing from
            // CellsByIndex is tried once and then skipped for good.
            var seen = new HashSet<string> { center.index };
            var front = new List<SiteData.Cell> { center };
            // Each pass expands only the previous ring, so on a full grid rings 1 and 2 add 6 and
            // 12 cells, giving the 1, 7 and 19 of BrushHexes; near the site's edge there are
            // fewer.
            for (var ring = 0; ring < rings; ring++)
            {
                var next = new List<SiteData.Cell>();
                foreach (var cell in front)
                {
                    // A cell with a null neighbour list just adds nothing to the next ring.
                    foreach (var neighborIndex in cell.neighbors ?? new List<string>())
                    {
                        if (seen.Add(neighborIndex) && site.CellsByIndex.TryGetValue(neighborIndex, out var neighbor))
                        {
                            next.Add(neighbor);
                            result.Add(neighbor);
                        }
                    }
                }
                front = next;
            }
            // Cells come back ring by ring, nearest first, and each appears only once.
            return result;
        }

        /// <summary>
        /// Flood from a start hex, adding each neighbouring cell that passes match, until the selection reaches the limit.
        /// </summary>
        public static List<SiteData.Cell> Similar(SiteData.Cell start, Func<SiteData.Cell, bool> match, SiteData site, int limit = MaxHexes)
        {
            // The start is always in the result, even if match would reject it, so the result is
            // never empty.
            var result = new List<SiteData.Cell> { start };
            var seen = new HashSet<string> { start.index };
            var front = new Queue<SiteData.Cell>();
            front.Enqueue(start);
            // With a limit of 1 or less the loop never runs and only the start comes back.
            while (front.Count > 0 && result.Count < limit)
            {
                foreach (var neighborIndex in front.Dequeue().neighbors ?? new List<string>())
                {
                    // A cell that fails match is still marked seen, so it isn't tested again when
                    // it is reached from another side.
                    if (seen.Add(neighborIndex) && site.CellsByIndex.TryGetValue(neighborIndex, out var neighbor) && match(neighbor))
                    {
                        result.Add(neighbor);
                        front.Enqueue(neighbor);
                        // This break only leaves the neighbour loop; the outer condition then
                        // stops the flood, so the result holds exactly limit cells when it is
                        // reached.
                        if (result.Count >= limit)
                        {
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The bound for the similar-area flood: a cell matches if it has pasture or the tutorial does not close it, and, where drawn fences enclose the
        /// start hex, only if it lies in the same fenced area.
        /// </summary>
        public static Func<SiteData.Cell, bool> SimilarBound(SiteData.Cell start, Tutorial tutorial, IEnumerable<string> posts, IEnumerable<string> segments, SiteData site)
        {
            var fenced = FencedArea(start, posts, segments, site);
            // Without a tutorial nothing counts as closed; a pasture cell passes even when the
            // tutorial closes it, and the fence test is added only when FencedArea found an area.
            return c => (c.pasture != null || !(tutorial?.Closed(c.index) ?? false)) && (fenced == null || fenced(c));
        }

        /// <summary>
        /// The area of the drawn fences the start hex lies in, as a membership test over hexes: a hex belongs when it lies inside the same set of closed
        /// fence rings as the start and does not stand on a line. Null when there is no start, no closed ring, or the start lies on a line or outside every ring.
        /// </summary>
        public static Func<SiteData.Cell, bool> FencedArea(SiteData.Cell start, IEnumerable<string> posts, IEnumerable<string> segments, SiteData site)
        {
            if (start == null)
            {
                return null;
            }
            // Nulls are read as no posts and no lines.
            var postSet = new HashSet<string>(posts ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var segmentList = (segments ?? Enumerable.Empty<string>()).ToList();
            var rings = SiteRules.ClosedFencePolygons(postSet, segmentList, site.CellsByIndex)
                .Select(ring => ring.Select(p => ((double)p.x, (double)p.y)).ToList()).ToList();
            if (rings.Count == 0)
            {
                return null;
            }
            var segmentEnds = new List<(Vector2 a, Vector2 b)>();
            foreach (var id in segmentList)
            {
                // A line id is two post indices joined by '|'; an id with another shape, an end
                // that isn't a post or an end with no cell is left out of the on-line test.
                var ends = id.Split('|');
                if (ends.Length == 2 && postSet.Contains(ends[0]) && postSet.Contains(ends[1])
                    && site.CellsByIndex.TryGetValue(ends[0], out var a) && site.CellsByIndex.TryGetValue(ends[1], out var b))
                {
                    segmentEnds.Add((new Vector2(a.x, a.z), new Vector2(b.x, b.z)));
                }
            }
            // Each hex's key lists the rings it lies inside, null when it stands on a post or a line.
            var keys = new Dictionary<string, string>(StringComparer.Ordinal);
            // Key is a local function that keeps its cache across later calls, so each hex is
            // worked out only once however often the returned test is used.
            string Key(SiteData.Cell cell)
            {
                if (keys.TryGetValue(cell.index, out var cached))
                {
                    return cached;
                }
                string key = null;
                var middle = new Vector2(cell.x, cell.z);
                // A hex on a post, or whose centre is less than OnFenceMeters from a line, gets a
                // null key and so never matches any area.
                if (!postSet.Contains(cell.index) && !segmentEnds.Any(line => DistanceToLine(middle, line.a, line.b) < OnFenceMeters))
                {
                    var sb = new StringBuilder();
                    for (var i = 0; i < rings.Count; i++)
                    {
                        if (SiteRules.PointInPolygon(cell.x, cell.z, rings[i]))
                        {
                            // The key names the rings holding the hex; a hex inside rings 0 and 2
                            // gets "0,2,", so hexes match only when they sit inside exactly the
                            // same rings.
                            sb.Append(i).Append(',');
                        }
                    }
                    key = sb.ToString();
                }
                keys[cell.index] = key;
                return key;
            }
            var area = Key(start);
            // An empty key means the start is inside no ring and a null key means it stands on the
            // fence; either way the flood is left unbounded.
            if (string.IsNullOrEmpty(area))
            {
                return null;
            }
            return cell => cell != null && Key(cell) == area;
        }

        private static float DistanceToLine(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // The projection is clamped to the segment so the distance is to its nearest point,
            // ends included; a line whose ends are nearly the same point is measured from its
            // first end.
            var t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// A fence laid around a selection: the selection with its holes filled is enclosed, and the fence runs along the ring of hexes just outside it,
        /// one line per pair of ring hexes that share exactly one enclosed neighbour. Fails when the enclosure touches the site's edge or its surroundings.
        /// </summary>
        public static (List<string> posts, List<(string a, string b)> segments, string error) FenceAround(IReadOnlyCollection<string> selection, SiteData site)
        {
            var posts = new List<string>();
            var segments = new List<(string, string)>();
            if (selection.Count == 0)
            {
                // Error returns hand back empty lists, since nothing has been added to them yet.
                return (posts, segments, "empty-selection");
            }
            var enclosed = FillHoles(selection, site);
            var ring = new HashSet<string>();
            foreach (var id in enclosed)
            {
                if (site.CellsByIndex.TryGetValue(id, out var cell))
                {
                    var neighbors = cell.neighbors ?? new List<string>();
                    // Fewer than six neighbours marks a hex on the site's edge.
                    if (neighbors.Count < 6)
                    {
                        return (posts, segments, "fence-leaves-site"); // a hex on the site's edge cannot be fenced around
                    }
                    foreach (var n in neighbors)
                    {
                        if (!enclosed.Contains(n))
                        {
                            // An outside neighbour that has no cell, or that is drawn as
                            // surroundings, makes the whole call fail at once, so no partial fence
                            // is returned.
                            if (!site.CellsByIndex.TryGetValue(n, out var out_) || site.DrawnAsSurroundings(out_))
                            {
                                return (posts, segments, "fence-leaves-site");
                            }
                            ring.Add(n);
                        }
                    }
                }
            }
            var into = new HashSet<string>();
            // For a single hex with six full neighbours, the ring is those six, and each adjacent
            // pair shares only that hex inside, so six lines close a hexagon around it.
            foreach (var (a, b) in RingLines(ring, enclosed, site))
            {
                segments.Add((a, b));
                into.Add(a);
                into.Add(b);
            }
            // Posts are just the line ends, sorted by ordinal order so that the same selection
            // always gives the same list.
            posts.AddRange(into.OrderBy(id => id, StringComparer.Ordinal));
            return (posts, segments, null);
        }

        /// <summary>
        /// A fence around a selection that skips blocked hexes: the same hole fill as <see cref="FenceAround"/>, with the ring hexes that are blocked
        /// returned as skipped and left out of the lines, and a flag telling whether the enclosure touches the site's edge or surroundings. The names come back sorted.
        /// </summary>
        public static (List<string> posts, List<(string a, string b)> segments, List<string> skipped, bool blocked, string error) FenceAroundSkipping(
            IReadOnlyCollection<string> selection, SiteData site, Func<string, bool> blocked)
        {
            var posts = new List<string>();
            var segments = new List<(string, string)>();
            var skipped = new List<string>();
            if (selection.Count == 0)
            {
                return (posts, segments, skipped, false, "empty-selection");
            }
            // Unlike FenceAround, edge and surrounding contacts don't stop here; they only set the
            // flag, and those neighbours are kept out of the ring.
            var enclosed = FillHoles(selection, site);
            var outside = new HashSet<string>();
            var touchesBoundary = false;
            foreach (var id in enclosed)
            {
                if (site.CellsByIndex.TryGetValue(id, out var cell))
                {
                    var neighbors = cell.neighbors ?? new List<string>();
                    if (neighbors.Count < 6)
                    {
                        touchesBoundary = true;
                    }
                    foreach (var n in neighbors)
                    {
                        if (!enclosed.Contains(n))
                        {
                            if (!site.CellsByIndex.TryGetValue(n, out var out_) || site.DrawnAsSurroundings(out_))
                            {
                                touchesBoundary = true;
                            }
                            else
                            {
                                outside.Add(n);
                            }
                        }
                    }
                }
            }
            // Skipped names are the blocked ring hexes, sorted, and blocked is called on each ring
            // hex here and again in the next line.
            skipped.AddRange(outside.Where(blocked).OrderBy(id => id, StringComparer.Ordinal));
            var ring = new HashSet<string>(outside.Where(id => !blocked(id)));
            var into = new HashSet<string>();
            // Lines are found over the whole ring, blocked hexes included, so a gap left by a
            // blocked hex doesn't create new lines across it; any line that touches a blocked hex
            // is then dropped.
            foreach (var (a, b) in RingLines(outside, enclosed, site))
            {
                if (ring.Contains(a) && ring.Contains(b))
                {
                    segments.Add((a, b));
                    into.Add(a);
                    into.Add(b);
                }
            }
            posts.AddRange(into.OrderBy(id => id, StringComparer.Ordinal));
            return (posts, segments, skipped, touchesBoundary, null);
        }

        /// <summary>The lines between two ring hexes that share exactly one inside hex, each yielded once in its ascending direction.</summary>
        private static IEnumerable<(string a, string b)> RingLines(HashSet<string> ring, HashSet<string> inside, SiteData site)
        {
            // Every ring index came from a successful CellsByIndex lookup in the callers, so the
            // direct indexing here finds a cell.
            foreach (var id in ring.OrderBy(id => id, StringComparer.Ordinal))
            {
                var aNeighbors = site.CellsByIndex[id].neighbors ?? new List<string>();
                foreach (var o in aNeighbors)
                {
                    // The ordinal test keeps only one direction of each pair, so each line is
                    // yielded once with its smaller name first.
                    if (string.CompareOrdinal(id, o) < 0 && ring.Contains(o))
                    {
                        var bNeighbors = site.CellsByIndex[o].neighbors ?? new List<string>();
                        // Two adjacent ring hexes are joined only when exactly one of their common
                        // neighbours is inside; a pair with none inside, or with more than one,
                        // gets no line.
                        if (aNeighbors.Count(n => bNeighbors.Contains(n) && inside.Contains(n)) == 1)
                        {
                            yield return (id, o);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The lines joined into walkable chains of posts: each chain starts at the lowest-named post with an odd number of unused lines (or, when none
        /// has, the lowest-named post with any), and follows the lowest-named unused line from each post until it runs out. Every line ends up in one chain.
        /// </summary>
        public static List<List<string>> LinePaths(IReadOnlyList<(string a, string b)> lines)
        {
            // Each post maps to the posts it still has an unused line to; a SortedSet keeps them
            // in ordinal order for Min and merges duplicate lines into one.
            var unused = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            void AddLink(string a, string b)
            {
                if (!unused.TryGetValue(a, out var set))
                {
                    unused[a] = set = new SortedSet<string>(StringComparer.Ordinal);
                }
                set.Add(b);
            }
            foreach (var (a, b) in lines)
            {
                AddLink(a, b);
                AddLink(b, a);
            }
            var paths = new List<List<string>>();
            // Each pass takes one chain, and every step removes one line from both ends, so the
            // loop ends once every line is used.
            while (unused.Any(kv => kv.Value.Count > 0))
            {
                // Chains start at posts with an odd number of unused lines; a closed border has none, and its chain starts anywhere.
                var start = unused.Where(kv => kv.Value.Count % 2 == 1).Select(kv => kv.Key).OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault()
                    ?? unused.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).OrderBy(id => id, StringComparer.Ordinal).First();
                var path = new List<string> { start };
                var current = start;
                // The walk is greedy and ends at the first post with no unused line, so lines it
                // passes by stay behind for later chains; lines A-B and B-C give [A, B, C], and a
                // triangle A-B, B-C, A-C gives [A, B, C, A].
                while (unused[current].Count > 0)
                {
                    var next = unused[current].Min;
                    unused[current].Remove(next);
                    // The line is removed from both ends, so the walk cannot go back along it from
                    // the other side.
                    unused[next].Remove(current);
                    path.Add(next);
                    current = next;
                }
                paths.Add(path);
            }
            return paths;
        }

        /// <summary>
        /// The selection's border: for each hex edge that faces no selected hex, the two corners it runs between and the centre of the selected hex it belongs to.
        /// </summary>
        public static List<(Vector2 a, Vector2 b, Vector2 inside)> Outline(IReadOnlyCollection<string> selection, SiteData site)
        {
            var result = new List<(Vector2, Vector2, Vector2)>();
            // A HashSet passed in is used as it is, and any other collection is copied once so the
            // membership tests stay fast.
            var set = selection as HashSet<string> ?? new HashSet<string>(selection);
            foreach (var id in set)
            {
                // Hexes with no cell or no boundary add no edges.
                if (!site.CellsByIndex.TryGetValue(id, out var cell) || cell.boundary == null)
                {
                    continue;
                }
                var center = new Vector2(cell.x, cell.z);
                var across = Across(site, cell);
                // Edge i runs from corner i to the next corner, wrapping to corner 0 after the
                // last.
                for (var i = 0; i < cell.boundary.Count; i++)
                {
                    var neighbor = across[i];
                    // An edge with no neighbour across it, as on the site's edge, counts as border
                    // as well.
                    if (neighbor == null || !set.Contains(neighbor))
                    {
                        var a = new Vector2(cell.boundary[i].x, cell.boundary[i].z);
                        var b = new Vector2(cell.boundary[(i + 1) % cell.boundary.Count].x, cell.boundary[(i + 1) % cell.boundary.Count].z);
                        // Each edge carries the centre of the selected hex it belongs to, which
                        // marks which side of the edge is selected.
                        result.Add((a, b, center));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The neighbour beyond each of a cell's edges — the neighbour closest to the cell's centre reflected through that edge's midpoint — or null where
        /// none is close enough. One entry per boundary edge, in boundary order; computed once per cell and cached per site.
        /// </summary>
        public static string[] Across(SiteData site, SiteData.Cell cell)
        {
            // The cache is keyed weakly on the site object, so it lasts as long as that site does,
            // and within it by cell index.
            var cache = AcrossTable.GetValue(site, _ => new Dictionary<string, string[]>(StringComparer.Ordinal));
            if (cache.TryGetValue(cell.index, out var cached))
            {
                return cached;
            }
            var center = new Vector2(cell.x, cell.z);
            // A cell with no boundary gets an empty array, and Outline skips such cells before it
            // asks.
            var result = new string[cell.boundary?.Count ?? 0];
            for (var i = 0; i < result.Length; i++)
            {
                var a = new Vector2(cell.boundary[i].x, cell.boundary[i].z);
                var b = new Vector2(cell.boundary[(i + 1) % cell.boundary.Count].x, cell.boundary[(i + 1) % cell.boundary.Count].z);
                result[i] = NeighborAcross(cell, center, (a + b) / 2f, site);
            }
            // The result is stored before it is returned, so later calls for this cell get the
            // same array.
            return cache[cell.index] = result;
        }

        private static string NeighborAcross(SiteData.Cell cell, Vector2 center, Vector2 midpoint, SiteData site)
        {
            // The centre reflected through the edge midpoint: with the centre at (0,0) and the
            // midpoint at (0.5,0), beyond is (1,0), where the neighbour's centre lies on a regular
            // grid.
            var beyond = 2f * midpoint - center;
            string best = null;
            var bestDist = float.MaxValue;
            foreach (var n in cell.neighbors ?? new List<string>())
            {
                if (site.CellsByIndex.TryGetValue(n, out var other))
                {
                    // Squared distances are enough to rank the neighbours, and on a tie the first
                    // one in the list wins.
                    var d = (new Vector2(other.x, other.z) - beyond).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = n;
                    }
                }
            }
            // The squared distance is held under a quarter of the squared centre-to-beyond
            // distance, so with beyond 1 away the neighbour must be within 0.5 of it.
            return best != null && bestDist < (beyond - center).sqrMagnitude * OnFenceMeters ? best : null;
        }

        /// <summary>Hex counts of the brush sizes: 1, 7 and 19.</summary>
        public static readonly int[] BrushHexes = { 1, 7, 19 };

        /// <summary>
        /// Holds the Across result for each cell, per site.
        /// </summary>
        private static readonly ConditionalWeakTable<SiteData, Dictionary<string, string[]>> AcrossTable = new();

        /// <summary>
        /// The selection joined with its holes: of the unselected hexes within two rings of the selection, those that cannot reach the site's edge or
        /// any hex further out without passing through the selection are added to it.
        /// </summary>
        public static HashSet<string> FillHoles(IReadOnlyCollection<string> selection, SiteData site)
        {
            var filled = new HashSet<string>(selection);
            var near = new HashSet<string>();
            foreach (var id in selection)
            {
                if (site.CellsByIndex.TryGetValue(id, out var cell))
                {
                    // Only unselected hexes within two rings of some selected hex are checked, so
                    // a hole that reaches deeper than that stays open, because its near hexes
                    // touch hexes beyond the near set.
                    foreach (var c in Brush(cell, 2, site))
                    {
                        if (!filled.Contains(c.index))
                        {
                            near.Add(c.index);
                        }
                    }
                }
            }
            var escapes = new HashSet<string>();
            var front = new Queue<string>();
            foreach (var id in near)
            {
                var neighbors = site.CellsByIndex[id].neighbors ?? new List<string>();
                // Seeds are near hexes on the site's edge or next to an unselected hex outside the
                // near set; both of these can reach open ground.
                if (neighbors.Count < 6 || neighbors.Any(n => !filled.Contains(n) && !near.Contains(n)))
                {
                    escapes.Add(id);
                    front.Enqueue(id);
                }
            }
            while (front.Count > 0)
            {
                var id = front.Dequeue();
                // The flood only moves through near hexes, so the selection acts as a wall; a near
                // index always has a cell because Brush returns only cells it found.
                foreach (var n in site.CellsByIndex[id].neighbors ?? new List<string>())
                {
                    if (near.Contains(n) && escapes.Add(n))
                    {
                        front.Enqueue(n);
                    }
                }
            }
            foreach (var id in near)
            {
                // Near hexes the flood never reached are sealed in by the selection; an unselected
                // hex whose six neighbours are all selected is filled this way.
                if (!escapes.Contains(id))
                {
                    filled.Add(id);
                }
            }
            return filled;
        }
    }
}
