/*
 * Works out the patches a site's chickens may use and the seeded loops they walk over them. The
 * constructor does all the work in one pass. It snaps, sorts and de-duplicates tree crowns and
 * turns them into small trunk discs held in a 4 m grid. It keeps the home ranges as the first
 * patches, then adds a disc round each in-site trunk near a home range, unless that disc lies
 * wholly inside a bigger one or is mostly blocked. Patches within gap of each other are linked,
 * and each band gets a seeded spanning-tree walk over those links with per-step linger times.
 * After construction the state is only read: by PatchAt, TourBlocks, Trunk and PathBetween.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed class ChickenCover
    {
        /// <summary>
        /// Side in metres of the trunk grid's cells; also the smallest cell size the patch grid may
        /// take.
        /// </summary>
        private const float TrunkCell = 4f;

        // Millimetres: snaps positions and radii onto a 1 mm grid.
        private static float Mm(float v)
        {
            // Example: 1.23456 becomes 1234.56, rounds to 1235 and gives 1.235.
            return Mathf.Round(v * 1000f) / 1000f;
        }

        public ChickenCover(AmbientAnimalsConfig config,
            IEnumerable<(Vector2 pos, float crownRadius)> crowns,
            Func<Vector2, bool> inSite,
            Func<Vector2, bool> blocked)
        {
            var cover = config.cover ?? throw new ArgumentException(
                "The site's chickens have no cover rules.", nameof(config));
            gap = cover.gap;

            var trunkList = new List<(Vector2 pos, float crownRadius)>();
            if (crowns != null)
                foreach (var (pos, crownRadius) in crowns)
                    trunkList.Add((new Vector2(Mm(pos.x), Mm(pos.y)), Mm(Mathf.Max(0, crownRadius))));
            // The full x, y, radius key makes the order depend only on the values, not on the
            // order the crowns arrived in.
            trunkList.Sort((a, b) => a.pos.x != b.pos.x ? a.pos.x.CompareTo(b.pos.x)
                : a.pos.y != b.pos.y ? a.pos.y.CompareTo(b.pos.y) : a.crownRadius.CompareTo(b.crownRadius));
            var distinct = new List<(Vector2 pos, float crownRadius)>(trunkList.Count);
            // Sorting puts identical entries side by side, so comparing with the last kept one
            // drops exact duplicates; two crowns at one spot with different radii both stay.
            foreach (var t in trunkList)
                if (distinct.Count == 0 || distinct[distinct.Count - 1].pos != t.pos
                    || !distinct[distinct.Count - 1].crownRadius.Equals(t.crownRadius))
                    distinct.Add(t);

            trunkList = distinct;
            this.trunkList = new (Vector2 pos, float crownRadius)[trunkList.Count];
            for (int i = 0; i < trunkList.Count; i++)
            {
                var (pos, crownRadius) = trunkList[i];
                // A crown of 3 gives 0.24 + 0.12 = 0.36, a crown of 0 gives 0.2, and a crown of 10
                // gives 0.4 + 0.12 = 0.52.
                float radius = Mathf.Clamp(0.08f * crownRadius, 0.08f, 0.4f) + 0.12f;
                this.trunkList[i] = (pos, radius);
                AddTrunk(pos, radius);
            }

            // Home ranges go first in config order, so indices below HomeCount always mean a home
            // range.
            foreach (var r in config.chickenRanges)
                Patches.Add(r);
            HomeCount = Patches.Count;

            var offered = new List<(Vector2 pos, float r)>();
            // The local list read here still holds crown radii, not the trunk radii stored in the
            // field.
            foreach (var t in trunkList)
            {
                if (inSite != null && !inSite(t.pos)) continue;
                float dist = float.MaxValue;
                for (int i = 0; i < HomeCount; i++)
                    dist = Mathf.Min(dist, Vector2.Distance(t.pos, Patches[i].pos) - Patches[i].radius);
                if (dist > cover.reach) continue;
                offered.Add((t.pos, t.crownRadius + cover.margin));
            }
            // Largest first, so a smaller disc lying inside a larger one is the one dropped; x and
            // y break ties.
            offered.Sort((a, b) => b.r != a.r ? b.r.CompareTo(a.r)
                : a.pos.x != b.pos.x ? a.pos.x.CompareTo(b.pos.x) : a.pos.y.CompareTo(b.pos.y));
            var paths = new List<(Vector2 pos, float radius)>();
            var placed = new Dictionary<(int, int), List<int>>();
            float placedMax = 0f;
            // Trunk discs count as blocked ground, so a candidate crowded with trunks can fail the
            // openness test.
            Func<Vector2, bool> footprint = p => blocked(p) || Trunk(p);
            foreach (var o in offered)
            {
                bool clash = false;
                // A placed disc can contain the candidate only if their centres are at most
                // placedMax - o.r apart, so only 8 m cells within that distance are searched.
                if (placedMax >= o.r)
                {
                    // Example: placedMax 6 and o.r 2 give ceil(4 / 8) = 1, a 3 by 3 block; equal
                    // radii give 0, the own cell only, since containment then needs the same
                    // centre.
                    int cells = Mathf.CeilToInt((placedMax - o.r) / 8f);
                    int ccx = Mathf.FloorToInt(o.pos.x / 8f);
                    int ccy = Mathf.FloorToInt(o.pos.y / 8f);
                    for (int gy = -cells; gy <= cells && !clash; gy++)
                        for (int gx = -cells; gx <= cells && !clash; gx++)
                            if (placed.TryGetValue((ccx + gx, ccy + gy), out var indices))
                                foreach (int index in indices)
                                {
                                    var q = paths[index];
                                    // Only full containment in a placed path clashes; partial
                                    // overlaps, and overlaps with home ranges, are kept.
                                    if (q.radius >= o.r && Vector2.Distance(o.pos, q.pos) + o.r <= q.radius)
                                    { clash = true; break; }
                                }
                }
                if (clash || MostlyBlocked(o.pos, o.r, footprint)) continue;
                int index2 = paths.Count;
                paths.Add((o.pos, o.r));
                if (o.r > placedMax) placedMax = o.r;
                // Each path is filed under its centre's cell only; the widened search above covers
                // discs reaching into other cells.
                var cell = (Mathf.FloorToInt(o.pos.x / 8f), Mathf.FloorToInt(o.pos.y / 8f));
                if (!placed.TryGetValue(cell, out var at)) placed[cell] = at = new List<int>();
                at.Add(index2);
            }
            paths.Sort((a, b) => a.pos.x != b.pos.x ? a.pos.x.CompareTo(b.pos.x)
                : a.pos.y != b.pos.y ? a.pos.y.CompareTo(b.pos.y) : a.radius.CompareTo(b.radius));
            foreach (var path in paths) Patches.Add(path);

            maxPatchRadius = 0f;
            foreach (var patch in Patches)
                if (patch.radius > maxPatchRadius) maxPatchRadius = patch.radius;
            // With cells at least maxPatchRadius + gap wide, Neighbors scans only a few cells.
            patchCell = Mathf.Max(TrunkCell, maxPatchRadius + gap);
            for (int i = 0; i < Patches.Count; i++)
            {
                var pos = Patches[i].pos;
                var cell = (Mathf.FloorToInt(pos.x / patchCell), Mathf.FloorToInt(pos.y / patchCell));
                if (!patchGrid.TryGetValue(cell, out var in_cell)) patchGrid[cell] = in_cell = new List<int>();
                in_cell.Add(i);
            }

            // With no home ranges there is no root, so no bands are built; otherwise at least one
            // is.
            int bands = HomeCount == 0 ? 0 : Math.Max(1, cover.bands);
            tours = new int[bands][];
            ends = new int[bands][];
            offsets = new long[bands];
            var touchedPaths = new HashSet<int>();
            for (int band = 0; band < bands; band++)
            {
                // Each band walks its own spanning tree over the patch graph, rooted at the
                // home ranges round-robin.
                var verts = Tour(band % HomeCount, band, config.seed);
                var cum = new int[verts.Length];
                int total = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    double linger = AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(
                        config.seed ^ 0xC0BEu, (uint)band, (uint)i, 1));
                    // Home ranges hold the chicken 2 or 3 blocks and paths 1 or 2, set by a draw
                    // hashed from seed, band and step, so the same inputs repeat.
                    total += verts[i] < HomeCount ? (linger < 0.5 ? 2 : 3) : (linger < 0.67 ? 1 : 2);
                    // cum[i] is the block at which step i ends: lingers 2, 1, 3 give cum [2, 3,
                    // 6], a loop of 6 blocks.
                    cum[i] = total;
                    if (verts[i] >= HomeCount) touchedPaths.Add(verts[i]);
                }
                tours[band] = verts;
                ends[band] = cum;
                // A seeded offset scaled by the loop length sets where each band's loop starts.
                offsets[band] = (long)(AmbientAnimalsConfig.Unit(AmbientAnimalsConfig.Hash(
                    config.seed ^ 0xC0BEu, (uint)band, ushort.MaxValue, 2)) * total);
            }
            TreesReached = touchedPaths.Count;
        }

        // Whether the other cover has the same patches and trunks.
        public bool SameAs(ChickenCover other)
        {
            // Only patches and trunks are compared, in order, which works because construction
            // sorts everything by value; bands and walks are not compared.
            if (ReferenceEquals(this, other)) return true;
            if (other == null || HomeCount != other.HomeCount || Patches.Count != other.Patches.Count
                || trunkList.Length != other.trunkList.Length) return false;
            for (int i = 0; i < Patches.Count; i++)
                if (Patches[i].pos != other.Patches[i].pos || !Patches[i].radius.Equals(other.Patches[i].radius))
                    return false;
            for (int i = 0; i < trunkList.Length; i++)
                if (trunkList[i].pos != other.trunkList[i].pos
                    || !trunkList[i].crownRadius.Equals(other.trunkList[i].crownRadius)) return false;
            return true;
        }

        // Which patch a band's chicken is at `block` into its own walk: wrapped into the loop,
        // then a binary search into the cumulative lingers.
        public int PatchAt(int band, long block)
        {
            var cum = ends[band];
            int length = cum[cum.Length - 1];
            // The double modulo keeps negative blocks in range: length 10, offset 3 and block -5
            // give -2 % 10 = -2, then 8.
            int blocks = (int)(((block + offsets[band]) % length) + length) % length;
            // Finds the first step whose end is past blocks: with cum [2, 3, 6], blocks 0 and 1
            // give step 0, 2 gives step 1, and 3 to 5 give step 2.
            int lo = 0, hi = cum.Length - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (cum[mid] > blocks) hi = mid;
                else lo = mid + 1;
            }
            return tours[band][lo];
        }

        /// <summary>
        /// The sum of the band's lingers; PatchAt repeats with this period.
        /// </summary>
        public int TourBlocks(int band) { var cum = ends[band]; return cum[cum.Length - 1]; }

        // Whether a point (xz, in metres) lies inside a trunk's disc.
        public bool Trunk(Vector2 p)
        {
            // One cell lookup suffices because AddTrunk files each disc in every cell its bounding
            // square touches.
            var cell = ((int)Mathf.Floor(p.x / TrunkCell), (int)Mathf.Floor(p.y / TrunkCell));
            if (!trunks.TryGetValue(cell, out var list)) return false;
            foreach (var (pos, radius) in list)
                if ((p - pos).sqrMagnitude < radius * radius) return true;
            return false;
        }

        // A breadth-first chain of patches from the patch nearest `from` to `targetPatch`.
        // Empty when already there or unreachable.
        public int[] PathBetween(Vector2 from, int targetPatch)
        {
            int n = Patches.Count;
            if (n == 0 || targetPatch < 0 || targetPatch >= n) return Array.Empty<int>();
            int start = 0;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                // Nearest by edge, not centre; inside a patch the value is negative, so the patch
                // the point lies furthest inside wins.
                float d = Vector2.Distance(from, Patches[i].pos) - Patches[i].radius;
                if (d < best) { best = d; start = i; }
            }
            if (start == targetPatch) return Array.Empty<int>();

            var prev = new int[n];
            // -2 marks unvisited and -1 marks the start, which ends the trace back along prev.
            for (int i = 0; i < n; i++) prev[i] = -2;
            prev[start] = -1;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            var into = new List<int>();
            while (queue.Count > 0)
            {
                int a = queue.Dequeue();
                // Breadth-first order gives the target its prev at first enqueue along a chain
                // with the fewest hops, so stopping here loses nothing.
                if (a == targetPatch) break;
                // Sorted neighbours make the same chain win among equally short ones.
                Neighbors(a, into);
                foreach (int b in into)
                    if (prev[b] == -2)
                    { prev[b] = a; queue.Enqueue(b); }
            }
            if (prev[targetPatch] == -2) return Array.Empty<int>();

            var path = new List<int>();
            // The chain includes both the start and the target patch.
            for (int at = targetPatch; at >= 0; at = prev[at]) path.Add(at);
            path.Reverse();
            return path.ToArray();
        }

        // The patches within `gap` of patch `a`, xz, sorted.
        private void Neighbors(int a, List<int> into)
        {
            into.Clear();
            var (pos, radius) = Patches[a];
            // Any linked patch's centre lies within radius + otherRadius + gap, never more than
            // this reach, so scanning these cells misses none.
            float reach = radius + maxPatchRadius + gap;
            int minx = Mathf.FloorToInt((pos.x - reach) / patchCell), maxx = Mathf.FloorToInt((pos.x + reach) / patchCell);
            int minz = Mathf.FloorToInt((pos.y - reach) / patchCell), maxz = Mathf.FloorToInt((pos.y + reach) / patchCell);
            for (int cy = minz; cy <= maxz; cy++)
                for (int cx = minx; cx <= maxx; cx++)
                    if (patchGrid.TryGetValue((cx, cy), out var in_cell))
                        foreach (int i in in_cell)
                        {
                            if (i == a) continue;
                            var (otherPos, otherRadius) = Patches[i];
                            if (Vector2.Distance(pos, otherPos) - radius - otherRadius <= gap) into.Add(i);
                        }
            into.Sort();
        }

        // Register a trunk in every grid cell its disc touches.
        private void AddTrunk(Vector2 at, float radius)
        {
            int x0 = (int)Mathf.Floor((at.x - radius) / TrunkCell), x1 = (int)Mathf.Floor((at.x + radius) / TrunkCell);
            int z0 = (int)Mathf.Floor((at.y - radius) / TrunkCell), z1 = (int)Mathf.Floor((at.y + radius) / TrunkCell);
            for (int cy = z0; cy <= z1; cy++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    var cell = (cx, cy);
                    if (!trunks.TryGetValue(cell, out var in_cell)) trunks[cell] = in_cell = new List<(Vector2 pos, float radius)>();
                    in_cell.Add((at, radius));
                }
        }

        // Mostly blocked: fewer than half of the whole-metre sample points in the disc are open.
        private static bool MostlyBlocked(Vector2 center, float radius, Func<Vector2, bool> blocked)
        {
            int open = 0, total = 0;
            // Samples step 1 m from -radius, so radius 2.5 samples -2.5, -1.5 up to 2.5 per axis;
            // when no sample falls inside, total is 0 and the disc does not count as blocked.
            for (float x = -radius; x <= radius; x++)
                for (float z = -radius; z <= radius; z++)
                {
                    if (x * x + z * z > radius * radius) continue;
                    total++;
                    if (!blocked(center + new Vector2(x, z))) open++;
                }
            // Exactly half open is not blocked: 3 open of 6 gives 6 < 6, false.
            return open * 2 < total;
        }

        // A walk around a breadth-first spanning tree rooted at `root`, each patch's children in
        // seeded hash order; the final return to the root is dropped.
        private int[] Tour(int root, int band, uint seed)
        {
            // Only patches linked to the root through the gap graph join the tree; the rest never
            // appear in the walk.
            var parent = new int[Patches.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = -2;
            parent[root] = -1;
            var queue = new Queue<int>();
            queue.Enqueue(root);
            var children = new List<int>[Patches.Count];
            var into = new List<int>();
            while (queue.Count > 0)
            {
                int a = queue.Dequeue();
                Neighbors(a, into);
                foreach (int b in into)
                    if (parent[b] == -2)
                    {
                        parent[b] = a;
                        (children[a] ??= new List<int>()).Add(b);
                        queue.Enqueue(b);
                    }
            }
            uint Ash(int patch) => AmbientAnimalsConfig.Hash(seed ^ 0x70BEu, (uint)band, (uint)patch, 3u);
            foreach (var ch in children)
                ch?.Sort((x, y) => Ash(x) == Ash(y) ? x.CompareTo(y) : Ash(x).CompareTo(Ash(y)));
            var walk = new List<int>();
            void Visit(int patch)
            {
                walk.Add(patch);
                if (children[patch] == null) return;
                // After each child the walk steps back to the parent, so every move is between
                // linked patches: root 0 with children 1 and 2 gives 0, 1, 0, 2, 0.
                foreach (int child in children[patch]) { Visit(child); walk.Add(patch); }
            }
            Visit(root);
            // Dropping the last return leaves 0, 1, 0, 2, which wraps back to 0 when PatchAt
            // loops.
            if (walk.Count > 1) walk.RemoveAt(walk.Count - 1);
            return walk.ToArray();
        }

        // The home ranges, then the paths.
        public readonly List<(Vector2 pos, float radius)> Patches = new List<(Vector2 pos, float radius)>();

        // How many paths any band's walk reaches.
        public int TreesReached { get; private set; }
        /// <summary>
        /// Number of leading home-range entries in Patches.
        /// </summary>
        public readonly int HomeCount;
        public int Bands => tours.Length;

        /// <summary>
        /// Per band, the walk's patch indices and, in ends, the cumulative block at which each step
        /// ends.
        /// </summary>
        private readonly int[][] tours, ends;
        private readonly long[] offsets;
        /// <summary>
        /// The second value holds the trunk disc radius computed in the constructor, not the crown
        /// radius; only SameAs reads this array.
        /// </summary>
        private readonly (Vector2 pos, float crownRadius)[] trunkList;
        private readonly Dictionary<(int, int), List<(Vector2 pos, float radius)>> trunks = new Dictionary<(int, int), List<(Vector2 pos, float radius)>>();
        /// <summary>
        /// gap is the largest edge-to-edge distance at which two patches link.
        /// </summary>
        private readonly float patchCell, maxPatchRadius, gap;
        private readonly Dictionary<(int, int), List<int>> patchGrid = new Dictionary<(int, int), List<int>>();
    }
}
