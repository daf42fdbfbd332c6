/*
 * Finds, for each tree at least 10 m tall on a site, the middle of the widest tree-free arc around
 * it, and maps trunk positions to that lean azimuth. Compute gathers the tall trees from the
 * mapped, context and surrounding sources. OpenAzimuths sorts each tree's neighbours into 24
 * compass sectors and picks the centre of the longest clear run, and the result is keyed by
 * centimetre-rounded position. The map is cached per SiteData in a weak table, so Prepare can
 * build it ahead of time and TryOpenYaw reads it later; the "-windbreakEdges off" launch argument
 * turns both into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Torlavex;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// Where a tall tree stands on the *edge* of its stand, and which way it should lean because of
    /// that.
    ///
    /// It is computed over the whole plot at once:
    ///
    ///   - For each tall tree, find the directions that have no tree between 1.5 and 12 metres away.
    ///     A gap counts only with company around (at least three trees within twelve metres), and
    ///     only when it is a real arc.
    ///
    ///   - The open direction is the middle of the widest such arc, and only an arc of at least a
    ///     hundred and fifty degrees counts at all.
    ///
    /// Trees named in the canonical mapping are passed in as well as the site's context canopies and
    /// the surrounding trees.
    /// </summary>
    public static class WindbreakEdges
    {
        /// <summary>How far out a tree counts as a neighbour; a direction with none this close counts as open.</summary>
        public const float Radius = 12f;
        /// <summary>
        /// Only a tree at least this tall is measured.
        /// </summary>
        public const float MinHeight = 10f;
        /// <summary>
        /// A tree counts as a neighbour from here; closer than this it is taken for a twin trunk on a
        /// shared canopy, not a separate tree standing at its edge.
        /// </summary>
        public const float TwinDistance = 1.5f;
        /// <summary>Fewer neighbours than this and no lean is given.</summary>
        public const int MinNeighbours = 3;
        /// <summary>
        /// A direction with no tree in it counts only if it lies in a clear arc at least this wide.
        /// </summary>
        public const float OpenArcDegrees = 150f;

        /// <summary>
        /// Directions are counted in this many whole bins of 15° each.
        /// </summary>
        private const int Bins = 24;

        /// <summary>
        /// For each point, the middle of its widest clear arc as an azimuth in radians, measured
        /// clockwise from north (+y) as an x/z offset's angle is; NaN where the point stands at no
        /// edge. Bin <c>i</c> holds directions from <c>i·15°</c> to <c>(i+1)·15°</c>.
        /// </summary>
        public static float[] OpenAzimuths(IReadOnlyList<Vector2> points)
        {
            // Every entry is set to NaN at the top of the second loop, so a point that fails any
            // later test keeps NaN.
            float[] yaw = new float[points.Count];
            // Spatial hash with cells Radius wide: any neighbour within Radius lies in the point's
            // own cell or one of the eight around it, which is why the search below scans only a
            // 3×3 block.
            var grid = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < points.Count; i++)
            {
                var key = Cell(points[i]);
                if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
                list.Add(i);
            }

            bool[] blocked = new bool[Bins];
            for (int i = 0; i < points.Count; i++)
            {
                yaw[i] = float.NaN;
                // The same array is reused for every point, so it must be cleared each time.
                System.Array.Clear(blocked, 0, Bins);
                Vector2 p = points[i];
                var c = Cell(p);
                int neighbours = 0;
                for (int gx = -1; gx <= 1; gx++)
                for (int gz = -1; gz <= 1; gz++)
                {
                    if (!grid.TryGetValue((c.Item1 + gx, c.Item2 + gz), out var cell)) continue;
                    foreach (int j in cell)
                    {
                        Vector2 d = points[j] - p;
                        float dist = d.magnitude;
                        // The point itself is skipped by index; another point at exactly the same
                        // spot is dropped as closer than TwinDistance.
                        if (j == i || dist < TwinDistance || dist > Radius) continue;
                        neighbours++;
                        // Atan2(x, y) gives the angle clockwise from +y in (-π, π], and Repeat
                        // moves it into [0, 2π); for example, an offset of (1, 0) gives π/2, which
                        // falls in bin 6.
                        float azimuth = Mathf.Repeat(Mathf.Atan2(d.x, d.y), 2f * Mathf.PI);
                        // Min clamps the index to 23 in case float rounding yields exactly 2π.
                        blocked[Mathf.Min(Bins - 1, (int)(azimuth / (2f * Mathf.PI) * Bins))] = true;
                    }
                }

                // Points with fewer than three neighbours keep NaN before any arc is measured.
                if (neighbours < MinNeighbours) continue;

                // The widest run of directions with no tree in it, wrapping round north. A run that
                // reaches all the way round cannot happen here: with neighbours counted, at least one
                // bin is blocked.
                int bestStart = -1, bestLength = 0;
                for (int b = 0; b < Bins; b++)
                {
                    // Only bins that begin a clear run (clear, with the previous bin blocked) are
                    // measured, so each run is counted once; the while loop ends because at least
                    // one bin is blocked. On ties the earliest start wins.
                    if (blocked[b] || !blocked[(b + Bins - 1) % Bins]) continue;
                    int length = 0;
                    while (length < Bins && !blocked[(b + length) % Bins]) length++;
                    if (length > bestLength) { bestLength = length; bestStart = b; }
                }
                // bestStart stays -1 when all 24 bins are blocked. The width test needs at least
                // 10 clear bins (10 × 15° = 150°). For example, a run from bin 20 through bin 5
                // has length 10 and passes; its middle is (20 + 5) × 15° = 375°, which Repeat
                // wraps to 15°.
                if (bestStart < 0 || bestLength * 360f / Bins < OpenArcDegrees) continue;

                // The middle of the clear arc, as a whole azimuth: its first bin starts at
                // bestStart·15°, and the arc is bestLength bins wide.
                yaw[i] = Mathf.Repeat((bestStart + bestLength / 2f) * 2f * Mathf.PI / Bins, 2f * Mathf.PI);
            }
            // The returned array lines up index for index with points.
            return yaw;
        }

        /// <summary>
        /// Floor rather than truncation keeps negative coordinates in their own cells: x = -3 falls
        /// in cell -1, not 0.
        /// </summary>
        private static (int, int) Cell(Vector2 p) =>
            (Mathf.FloorToInt(p.x / Radius), Mathf.FloorToInt(p.y / Radius));

        /// <summary>
        /// Weak keys drop a site's map once the SiteData is collected; the Lazy wrapper defers
        /// Compute to the first .Value and runs it once for the stored entry.
        /// </summary>
        private static readonly ConditionalWeakTable<SiteData, Lazy<Dictionary<(int, int), float>>>
            edges = new ConditionalWeakTable<SiteData, Lazy<Dictionary<(int, int), float>>>();

        /// <summary>
        /// Computed once per site and kept with it for as long as the site lives.
        /// </summary>
        private static Dictionary<(int, int), float> EdgesOf(SiteData site) =>
            edges.GetValue(site, s => new Lazy<Dictionary<(int, int), float>>(() => Compute(s)))
                 .Value;

        /// <summary>Compute a site's edge map now, so it is in hand when a crown is placed.</summary>
        public static void Prepare(SiteData site)
        {
            // Discarding the result still fills the cache.
            if (site != null && !Off) _ = EdgesOf(site);
        }

        /// <summary>
        /// The azimuth (radians, clockwise from north) an edge tree should lean along, or false when
        /// it is not on the edge of its stand.
        /// </summary>
        public static bool TryOpenYaw(SiteData site, float x, float z, out float yaw)
        {
            // The out parameter needs a value for the early return.
            yaw = 0f;
            if (site == null || Off) return false;
            // This hits only when x and z round to the same centimetre as the trunk Compute
            // stored; a tree under MinHeight or with no open arc is absent, so the call returns
            // false.
            return EdgesOf(site).TryGetValue(Key(x, z), out yaw);
        }

        /// <summary>The trunk position an edge tree is entered under, rounded to whole centimetres.</summary>
        private static (int, int) Key(float x, float z) =>
            (Mathf.RoundToInt(x * 100f), Mathf.RoundToInt(z * 100f));

        /// <summary>
        /// The stand's edge-tree leans, keyed by trunk position to the centimetre, as azimuths in
        /// radians clockwise from north. What TryOpenYaw reads.
        /// </summary>
        public static Dictionary<(int, int), float> Compute(SiteData site)
        {
            var points = new List<Vector2>();
            void Add(float x, float z, float height)
            {
                // The height filter applies before OpenAzimuths runs, so trees under MinHeight
                // count neither as measured trees nor as neighbours.
                if (height >= MinHeight) points.Add(new Vector2(x, z));
            }
            // A null list is read as empty.
            foreach (var m in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
                Add(m.x, m.z, m.heightMeters);
            foreach (var c in site.contextCanopies ?? new List<SiteData.MappedCanopy>())
                Add(c.x, c.z, c.heightMeters);
            // Surrounding trees that stand inside a tree clearing are left out as neighbours.
            var clearings = Surroundings.TreeClearings(site.siteId);
            // Clearings are fetched once by site id and then tested for each tree.
            foreach (var u in Surroundings.SurroundingTrees(site))
                if (!Surroundings.InClearing(clearings, u.x, u.z)) Add(u.x, u.z, u.heightMeters);

            float[] yaws = OpenAzimuths(points);
            var result = new Dictionary<(int, int), float>();
            for (int i = 0; i < points.Count; i++)
                if (!float.IsNaN(yaws[i])) result[Key(points[i].x, points[i].y)] = yaws[i];
            // This logs each time a site's map is actually computed, not on cached reads.
            Debug.Log($"Windbreak edges: {result.Count} of {points.Count} tall trees on {site.siteId} stand at a stand's edge.");
            return result;
        }

        /// <summary>
        /// Read once when the class initialises; when the argument is "off", Prepare does nothing
        /// and TryOpenYaw always returns false.
        /// </summary>
        private static readonly bool Off =
            LaunchArguments.Value("-windbreakEdges") == "off";
    }
}
