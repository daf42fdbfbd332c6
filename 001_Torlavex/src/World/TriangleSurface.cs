/*
 * Answers ground height at a point in the x,z plane from triangles held in two bucket-grid layers:
 * a fine 8-unit field and a coarser 40-unit land. Triangles are copied into a layer's flat store,
 * and that layer's grid is built once, either lazily at the first lookup, by BuildIndex, or from
 * cached data through ImportIndex. After that, adding triangles throws. Sample tries the field,
 * then the land, and adds the current relief model's offset. SampleFar and SampleNear instead
 * spread relief over the field triangle under the point, and SampleNear keeps model values at a
 * 3x3 subdivision in a table tied to one relief instance. ForEachDrawnTriangleNear walks the same
 * subdivision to hand nearby triangles to a visitor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Torlavex.Ground;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// The ground as triangles in two layers: the refine field and the coarser land. Sampling finds the triangle under a
    /// point through a bucket grid per layer.
    /// </summary>
    public sealed class TriangleSurface
    {
        /// <summary>Whether near sampling keeps computed corner relief in a per-triangle table instead of recomputing it.</summary>
        public static bool KeepCorners { get; set; } = LaunchArguments.Value("-reliefCorners") != "off";
        /// <summary>
        /// Read once at type initialisation. When set, every kept corner that SampleNear reads is
        /// also recomputed and compared, and the result is counted in CornerChecks and
        /// CornerMismatches.
        /// </summary>
        private static readonly bool CheckCorners = LaunchArguments.Has("-perfCacheCheck");

        /// <summary>
        /// Key divides x and z by this, so a point at x = 17 falls in field column key 2.
        /// </summary>
        private const float FieldBucket = 8f; // metres per bucket
        /// <summary>
        /// The same point at x = 17 falls in land column key 0, since floor(17 / 40) = 0.
        /// </summary>
        private const float LandBucket = 40f;
        /// <summary>
        /// Only ForEachDrawnTriangleNear reads this. SampleNear's factor of 3, CornerSlot and
        /// CornersPerTriangle are written for a split of three on their own.
        /// </summary>
        public const int NearSplit = 3;

        private readonly Layer field = new Layer(FieldBucket);
        private readonly Layer land = new Layer(LandBucket);
        /// <summary>
        /// Three values per field triangle, indexed as triangle * 3 + vertex in a, b, c order. It
        /// stays null until SetFieldRelief is called, and its length is not checked against the
        /// field count.
        /// </summary>
        private float[] fieldRelief;

        /// <summary>One triangle by vertex indices into positions (x,y,z per vertex).</summary>
        public void Add(float[] positions, int a, int b, int c) => field.Add(positions, a, b, c);
        /// <summary>
        /// Copies the three vertices into the land layer. Like every add, it throws once that layer
        /// is indexed.
        /// </summary>
        public void AddLand(float[] positions, int a, int b, int c) => land.Add(positions, a, b, c);
        /// <summary>Whole meshes at once: a triangle soup in positions, or indices over one vertex array.</summary>
        public void AddTriangles(float[] positions) => field.AddAll(positions);
        /// <summary>
        /// Each three entries of indices form one triangle. Shared vertices are copied into every
        /// triangle that uses them.
        /// </summary>
        public void AddLandTriangles(float[] positions, uint[] indices) => land.AddIndexed(positions, indices);

        /// <summary>Builds both layers' indices now, in parallel, instead of at the first sample.</summary>
        public void BuildIndex() => Workers.For(0, 2, i => (i == 0 ? field : land).Index(), -1);
        /// <summary>Both layers' grids, for writing to the cache instead of re-deriving them.</summary>
        public (int[] field, int[] land) ExportIndex() { BuildIndex(); return (field.Export(), land.Export()); }
        /// <summary>
        /// Both layers must accept for true. If the field refuses, the land is not tried. If the
        /// land refuses after the field accepted, the field keeps its imported grid and the land
        /// indexes lazily.
        /// </summary>
        public bool ImportIndex(int[] fieldIndex, int[] landIndex) => field.Import(fieldIndex) && land.Import(landIndex);

        /// <summary>
        /// <see cref="SampleTerrain"/> under (x,z) — the field first, the land otherwise — plus the model's relief offset;
        /// null where no surface is.
        /// </summary>
        public float? Sample(float x, float z)
        {
            // Height of the flat triangles alone. Null means neither layer's grid has a containing
            // triangle here.
            float? terrain = SampleTerrain(x, z);
            if (!terrain.HasValue) return null;
            // The relief offset comes from GroundRelief.Current at call time and is added
            // whichever layer answered.
            return terrain + GroundRelief.Current.Offset(x, z);
        }

        /// <summary>
        /// Relief per field triangle vertex (three values per triangle), read by <see cref="SampleFar"/> and the near
        /// triangle walk.
        /// </summary>
        public void SetFieldRelief(float[] vertexRelief) => fieldRelief = vertexRelief;

        /// <summary>
        /// <see cref="Sample"/> for far terrain: the kept field relief interpolated at the triangle's own vertex values,
        /// falling back to <see cref="Sample"/> where nothing kept exists.
        /// </summary>
        public float? SampleFar(float x, float z)
        {
            // Taken only when relief is on, kept relief is set and a field triangle contains the
            // point. Weights (0.2, 0.5, 0.3) over kept values (1, 2, 4) add 0.2 + 1 + 1.2 = 2.4 to
            // the flat height. Land-only points go to Sample.
            if (GroundRelief.Current.Enabled && fieldRelief != null && field.Locate(x, z, out int triangle, out var w) is { } heights)
                return heights + w.x * fieldRelief[triangle * 3] + w.y * fieldRelief[triangle * 3 + 1] + w.z * fieldRelief[triangle * 3 + 2];
            return Sample(x, z);
        }

        /// <summary>
        /// <see cref="Sample"/> for the near terrain: each field triangle is split into a 3x3 grid of subtriangles, the model's
        /// relief is measured at the grid corners and interpolated across the subtriangle under the point. Falls back to
        /// <see cref="Sample"/> when relief is off or no field triangle is there.
        /// </summary>
        public float? SampleNear(float x, float z)
        {
            // Captured once so every corner of this lookup measures the same relief instance and
            // keys the same table.
            var relief = GroundRelief.Current;
            // The weights come back as w.x for vertex a, w.y for b and w.z for c, clamped to be
            // non-negative.
            if (!relief.Enabled || field.Locate(x, z, out int t, out var w) is not { } heights) return Sample(x, z);
            // Position in thirds along edges ab and ac. With weights (0.3, 0.5, 0.2), u = 1.5 and
            // v = 0.6.
            float u = w.y * 3f, v = w.z * 3f;
            // With u = 1.5 and v = 0.6, ci = 1 and cj = 0. The clamps keep ci + cj ≤ 2, so the
            // cell stays inside the triangle even at u = 3 on the far edge.
            int ci = Mathf.Clamp(Mathf.FloorToInt(u), 0, 2), cj = Mathf.Clamp(Mathf.FloorToInt(v), 0, 2 - ci);
            // Local coordinates inside cell (1, 0) are lu = 0.5 and lv = 0.6 in the running
            // example.
            float lu = u - ci, lv = v - cj;
            // With KeepCorners off every corner is recomputed.
            var table = KeepCorners ? CornersFor(relief) : null;
            // Grid corner (ci, cj) lies at barycentric (1 − (ci+cj)/3, ci/3, cj/3). Its relief is
            // read from the table when kept, and otherwise measured and stored.
            float Corner(int ci, int cj)
            {
                // Each triangle owns CornersPerTriangle consecutive slots, laid out by CornerSlot.
                int slot = t * CornersPerTriangle + CornerSlot(ci, cj);
                // NaN marks a slot not yet computed, so any stored number, including zero, counts
                // as kept.
                if (table != null && table[slot] is var kept && !float.IsNaN(kept)) { if (CheckCorners) CheckCorner(relief, t, ci, cj, kept); return kept; }
                // PointOf returns (x, z) as a Vector2, so at.y below is the z coordinate.
                var at = field.PointOf(t, 1 - (ci + cj) / 3f, ci / 3f, cj / 3f);
                float value = relief.Offset(at.x, at.y);
                // Counts every table miss, and every corner at all when KeepCorners is off.
                Interlocked.Increment(ref CornersComputed);
                // Two threads missing the same slot both measure it and both write, so the last
                // write stays.
                if (table != null) table[slot] = value;
                return value;
            }
            // The lower subtriangle uses corners (ci,cj), (ci+1,cj) and (ci,cj+1). Cells with ci +
            // cj = 2 touch the far edge and only have that one. Otherwise, lu + lv > 1 picks the
            // upper one. For lu = 0.5 and lv = 0.6 its weights are 0.1 on (2,1), 0.5 on (1,1) and
            // 0.4 on (2,0), which sum to 1.
            float d = lu + lv <= 1f || ci + cj >= 2
                ? (1 - lu - lv) * Corner(ci, cj) + lu * Corner(ci + 1, cj) + lv * Corner(ci, cj + 1)
                : (1 - (1 - lu) - (1 - lv)) * Corner(ci + 1, cj + 1) + (1 - lu) * Corner(ci, cj + 1) + (1 - lv) * Corner(ci + 1, cj);
            // Heights is the flat interpolated height, so only the relief comes from the
            // subdivision.
            return heights + d;
        }

        /// <summary>
        /// The corner table for the current relief basis, replaced when the basis instance changes; <see cref="ForgetCorners"/>
        /// drops it.
        /// </summary>
        private volatile CornerRelief corners;

        /// <summary>Corner relief values computed rather than read from a kept table.</summary>
        public static long CornersComputed;

        /// <summary>
        /// -perfCacheCheck only: re-derivations that disagree with the kept corner. Identical code paths cannot disagree, so
        /// a count above zero is a real determinism break.
        /// </summary>
        public static long CornerMismatches;
        /// <summary>
        /// Counts kept corners re-derived under -perfCacheCheck, whether or not they matched.
        /// </summary>
        public static long CornerChecks;

        /// <summary>Corner relief values of one basis, in blocks of slots allocated on first write; NaN marks a slot not yet
        /// computed.</summary>
        private sealed class CornerRelief
        {
            /// <summary>
            /// Blocks hold 4096 slots. Slot 5000 lives in block 5000 &gt;&gt; 12 = 1 at offset 5000
            /// &amp; 4095 = 904.
            /// </summary>
            private const int BlockShift = 12, BlockSlots = 1 << BlockShift;
            /// <summary>
            /// The relief instance these values were measured from. CornersFor compares it by
            /// reference to decide whether the table still applies.
            /// </summary>
            public readonly GroundRelief Relief;
            /// <summary>
            /// Outer array sized once, with each block left null until a write reaches it.
            /// </summary>
            private readonly float[][] blocks;
            public CornerRelief(GroundRelief relief, int triangles)
            {
                // The block count rounds up. 1000 triangles need 10000 slots, giving (10000 +
                // 4095) / 4096 = 3 blocks.
                Relief = relief; blocks = new float[(triangles * CornersPerTriangle + BlockSlots - 1) / BlockSlots][];
            }
            public float this[int slot]
            {
                // A block never written reads as NaN, the same as an uncomputed slot.
                get { var b = blocks[slot >> BlockShift]; return b == null ? float.NaN : b[slot & (BlockSlots - 1)]; }
                set
                {
                    int i = slot >> BlockShift;
                    var block = blocks[i];
                    if (block == null)
                    {
                        // Filled with NaN so the other slots of a new block still read as not
                        // computed.
                        var fresh = new float[BlockSlots]; Array.Fill(fresh, float.NaN);
                        // The new block is installed only if the entry is still null. If another
                        // thread got there first, its block is used and this one is dropped, so no
                        // write lands in a block nobody keeps.
                        block = Interlocked.CompareExchange(ref blocks[i], fresh, null) ?? fresh;
                    }
                    block[slot & (BlockSlots - 1)] = value;
                }
            }
        }

        /// <summary>The height under (x,z): the field layer first, else the land layer; null where neither covers it.</summary>
        public float? SampleTerrain(float x, float z) => field.Sample(x, z) ?? land.Sample(x, z);

        /// <summary>
        /// Visit the drawn triangles overlapping the circle's box, in Unity space. Each field triangle is split into a 3x3 grid
        /// whose corners blend the kept vertex relief toward the model's relief by the near share; without relief the triangle
        /// is visited as stored. Land triangles are visited, with relief added at their vertices, only where no field triangle
        /// lies under the centre.
        /// </summary>
        public void ForEachDrawnTriangleNear(float x, float z, float radius, Vector4 circle, Action<Vector3, Vector3, Vector3> visit)
        {
            // One relief instance is used for the whole walk, both layers included.
            var relief = GroundRelief.Current;
            // Each field triangle arrives once, already filtered to those whose x,z box meets the
            // query box.
            field.ForEachNear(x, z, radius, (tIndex, a, b, c) =>
            {
                // Without relief, the stored triangle is passed through undivided and its vertices
                // are converted as they are.
                if (!relief.Enabled) { visit(SiteFrame.ToUnity(a.x, a.y, a.z), SiteFrame.ToUnity(b.x, b.y, b.z), SiteFrame.ToUnity(c.x, c.y, c.z)); return; }
                // The table is fetched again per triangle, but it is the same one unless the
                // relief instance changed.
                var table = KeepCorners ? CornersFor(relief) : null;
                // Baked per-vertex relief from the kept array when present; otherwise the model
                // offset is measured at each vertex.
                float r0 = fieldRelief != null ? fieldRelief[tIndex * 3] : relief.Offset(a.x, a.z),
                      r1 = fieldRelief != null ? fieldRelief[tIndex * 3 + 1] : relief.Offset(b.x, b.z),
                      r2 = fieldRelief != null ? fieldRelief[tIndex * 3 + 2] : relief.Offset(c.x, c.z);
                // Site-space bounds of the query. InCircle compares them with the converted
                // points' x and negated z.
                float minX = x - radius, maxX = x + radius, minZ = z - radius, maxZ = z + radius;
                // Uses the same barycentric placement and slot layout as SampleNear, so a value
                // kept by one is reused by the other.
                Vector3 Corner(int ci, int cj)
                {
                    float wb = ci / 3f, wc = cj / 3f, wa = 1f - wb - wc;
                    // cys is the flat height at the grid point, before any relief.
                    float cx = wa * a.x + wb * b.x + wc * c.x, cys = wa * a.y + wb * b.y + wc * c.y, cz = wa * a.z + wb * b.z + wc * c.z;
                    // Linear blend of the three vertex relief values at this grid point.
                    float baked = wa * r0 + wb * r1 + wc * r2;
                    int slot = tIndex * CornersPerTriangle + CornerSlot(ci, cj);
                    float value;
                    // A kept value is reused. Otherwise the model is measured and the slot filled.
                    if (table != null && !float.IsNaN(table[slot])) value = table[slot];
                    else
                    {
                        value = relief.Offset(cx, cz);
                        if (table != null) table[slot] = value;
                    }
                    // Mathf.Lerp clamps its factor to [0, 1], so a share of 0 keeps the baked
                    // value and 1 takes the model's. Baked 2, model 4 and share 0.25 give 2.5.
                    float blend = Mathf.Lerp(baked, value, DrawnGround.NearShare(circle, cx, cz));
                    return SiteFrame.ToUnity(cx, cys + blend, cz);
                }
                const int n = NearSplit;
                // Row i runs along c and has n − i upward triangles and n − i − 1 downward ones.
                // With n = 3 that is 6 + 3 = 9 subtriangles.
                for (int i = 0; i < n; i++) for (int j = 0; j < n - i; j++)
                {
                    // Corner takes (along b, along c), so j comes first. p, q and s follow the
                    // same winding as a, b and c.
                    var p = Corner(j, i); var q = Corner(j + 1, i); var s = Corner(j, i + 1);
                    // The test is only a box overlap, so subtriangles outside the radius but
                    // inside its box are still visited.
                    if (InCircle(p, q, s, ref minX, ref maxX, ref minZ, ref maxZ)) visit(p, q, s);
                    // The last cell of each row touches the far edge and has no downward triangle.
                    if (j + i < n - 1)
                    {
                        // o is the cell's far corner. (o, s, q) keeps the same winding as (p, q,
                        // s).
                        var o = Corner(j + 1, i + 1);
                        if (InCircle(o, s, q, ref minX, ref maxX, ref minZ, ref maxZ)) visit(o, s, q);
                    }
                }
            });
            // Sampling reads the field where it covers the centre, so the land is walked only where it does not.
            if (field.Locate(x, z, out _, out _) != null) return;
            // Land triangles get no subdivision or blending. Relief is added only at their three
            // vertices.
            land.ForEachNear(x, z, radius, (_, a, b, c) =>
            {
                // a, b and c are Vector3 values passed into the lambda, so these additions change
                // local copies, not the stored triangle.
                if (relief.Enabled) { a.y += relief.Offset(a.x, a.z); b.y += relief.Offset(b.x, b.z); c.y += relief.Offset(c.x, c.z); }
                visit(SiteFrame.ToUnity(a.x, a.y, a.z), SiteFrame.ToUnity(b.x, b.y, b.z), SiteFrame.ToUnity(c.x, c.y, c.z));
            });
        }

        /// <summary>
        /// An axis-aligned box overlap on x and negated z of the points. The ref bounds are only
        /// read.
        /// </summary>
        private static bool InCircle(Vector3 a, Vector3 b, Vector3 c, ref float minX, ref float maxX, ref float minZ, ref float maxZ)
            => Mathf.Max(a.x, Mathf.Max(b.x, c.x)) >= minX && Mathf.Min(a.x, Mathf.Min(b.x, c.x)) <= maxX
            && Mathf.Max(-a.z, Mathf.Max(-b.z, -c.z)) >= minZ && Mathf.Min(-a.z, Mathf.Min(-b.z, -c.z)) <= maxZ;

        /// <summary>
        /// Floors instead of truncating, so −0.5 with size 8 gives key −1 rather than 0 and
        /// negative coordinates get their own buckets.
        /// </summary>
        private static int Key(float value, float size) => (int)Math.Floor(value / size);

        /// <summary>
        /// Rows ci = 0 to 3 hold 4, 3, 2 and 1 points and start at slots 0, 4, 7 and 9. For
        /// example, (2,1) maps to 8 − 1 + 1 = 8.
        /// </summary>
        private static int CornerSlot(int ci, int cj) => ci * 4 - ci * (ci - 1) / 2 + cj;

        /// <summary>
        /// 4 + 3 + 2 + 1 points of a triangle split into thirds, matching CornerSlot's range 0 to
        /// 9.
        /// </summary>
        private const int CornersPerTriangle = 10; // grid points of a triangle split into thirds

        /// <summary>Drops the kept corner table; the next use starts a fresh one.</summary>
        public void ForgetCorners() => corners = null;

        /// <summary>
        /// The current basis's table, allocating a fresh one when the basis instance is new.
        /// </summary>
        private CornerRelief CornersFor(GroundRelief relief)
        {
            // The volatile field is read once so the check and the return use the same table.
            var table = corners;
            // Matches by reference, so a new relief instance starts a new table even if it gives
            // equal offsets.
            if (table != null && ReferenceEquals(table.Relief, relief)) return table;
            // Both callers reach this after the field has been indexed, so field.Count can no
            // longer grow past this size.
            table = new CornerRelief(relief, field.Count);
            // Concurrent callers may each install a table. The one overwritten loses its values,
            // which are measured again on later use.
            corners = table;
            return table;
        }

        /// <summary>-perfCacheCheck: recompute one kept corner and count disagreements.</summary>
        private void CheckCorner(GroundRelief relief, int t, int ci, int cj, float kept)
        {
            // Places the corner exactly as SampleNear does, so a matching relief gives an
            // identical value.
            var at = field.PointOf(t, 1 - (ci + cj) / 3f, ci / 3f, cj / 3f);
            Interlocked.Increment(ref CornerChecks);
            // float.Equals compares bit-exact values, so any rounding difference counts as a
            // mismatch.
            if (!relief.Offset(at.x, at.y).Equals(kept)) Interlocked.Increment(ref CornerMismatches);
        }

        /// <summary>One size of bucket grid over triangle bounding boxes. Triangle vertices are stored as written: the sample
        /// is uniform-grid bucket lookup plus a point-in-triangle test per candidate, and writes must precede the build.</summary>
        private sealed class Layer
        {
            /// <summary>
            /// Bucket edge length in x and z, the same units as the stored positions.
            /// </summary>
            private readonly float size;
            /// <summary>
            /// Starts room for 64 triangles. A triangle soup passed to AddAll may replace it
            /// outright.
            /// </summary>
            private float[] store = new float[64 * 9]; // x,y,z of the three vertices per triangle
            /// <summary>
            /// Stored triangles. Floats past count * 9 in store are unused capacity.
            /// </summary>
            private int count;
            /// <summary>Set last, under the build lock, once every index field (start, entries, columns/rows/origin) is in
            /// place; readers that see it skip the lock.</summary>
            private volatile bool indexed;
            /// <summary>
            /// Grid origin in bucket keys, not in world units. Columns and rows are zero for an
            /// empty layer.
            /// </summary>
            private int originX, originZ, columns, rows;
            private int[] start; // per bucket: index into entries (the run's end is the next bucket's; start has columns*rows+1 long)
            /// <summary>
            /// Triangle indices grouped by bucket. A triangle appears once in every bucket its box
            /// covers.
            /// </summary>
            private int[] entries;
            /// <summary>
            /// Serialises Index and Import. Readers that see indexed already set never take it.
            /// </summary>
            private readonly object gate = new object();

            public Layer(float size) => this.size = size;
            public int Count => count;

            /// <summary>
            /// Growth at least doubles. With 576 floats (64 triangles) and one more triangle, the
            /// store grows to max(1152, 585) = 1152.
            /// </summary>
            private void Reserve(int triangles)
            {
                if (indexed) throw new InvalidOperationException("TriangleSurface: add every triangle before the first sample.");
                if (store.Length >= (count + triangles) * 9) return;
                Array.Resize(ref store, Math.Max(store.Length * 2, (count + triangles) * 9));
            }

            /// <summary>
            /// p holds x,y,z per vertex, and a, b and c index vertices. Values are copied, so later
            /// changes to p do not reach the layer.
            /// </summary>
            public void Add(float[] p, int a, int b, int c)
            {
                Reserve(1);
                int o = count * 9;
                foreach (int v in new[] { a, b, c })
                {
                    store[o++] = p[v * 3]; store[o++] = p[v * 3 + 1]; store[o++] = p[v * 3 + 2];
                }
                count++;
            }
            /// <summary>A triangle soup (nine floats per triangle), adopted without a copy when the layer is still empty.</summary>
            public void AddAll(float[] positions)
            {
                // Floats past the last whole triangle are ignored when copying.
                int triangles = positions.Length / 9;
                // When adopted, the layer holds the caller's array itself, so writing to it
                // afterwards changes the stored triangles.
                if (count == 0 && positions.Length == triangles * 9 && !indexed) { store = positions; count = triangles; return; }
                Reserve(triangles);
                Array.Copy(positions, 0, store, count * 9, triangles * 9);
                count += triangles;
            }
            /// <summary>An index-triangle mesh, expanded to the soup the index is built over (positions are site-space x,y,z).</summary>
            public void AddIndexed(float[] positions, uint[] indices)
            {
                int triangles = indices.Length / 3;
                Reserve(triangles);
                int o = count * 9;
                foreach (uint index in indices) { store[o++] = positions[index * 3]; store[o++] = positions[index * 3 + 1]; store[o++] = positions[index * 3 + 2]; }
                count += triangles;
            }

            /// <summary>
            /// The triangle's x,z bounding box turned into inclusive bucket key ranges. Height
            /// plays no part.
            /// </summary>
            private (int x0, int x1, int z0, int z1) Range(int t)
            {
                int o = t * 9;
                float minX = Mathf.Min(store[o], Mathf.Min(store[o + 3], store[o + 6]));
                float maxX = Mathf.Max(store[o], Mathf.Max(store[o + 3], store[o + 6]));
                float minZ = Mathf.Min(store[o + 2], Mathf.Min(store[o + 5], store[o + 8]));
                float maxZ = Mathf.Max(store[o + 2], Mathf.Max(store[o + 5], store[o + 8]));
                return (Key(minX, size), Key(maxX, size), Key(minZ, size), Key(maxZ, size));
            }

            /// <summary>Build the lookup (first sample after the last write): count the buckets each triangle's box covers,
            /// prefix-sum the counts, then fill one flat array of triangle indices per bucket run.</summary>
            public void Index()
            {
                // Fast path without the lock. The volatile flag is set only after every index
                // field is written.
                if (indexed) return;
                lock (gate)
                {
                    // Checked again under the lock so two first samplers build only once.
                    if (indexed) return;
                    // An empty layer gets a one-entry start and no columns, so every lookup falls
                    // outside the grid and returns null.
                    if (count == 0) { start = new int[1]; entries = Array.Empty<int>(); (columns, rows) = (0, 0); indexed = true; return; }
                    // Union of every triangle's key ranges. Keys −2 to 5 in x give originX −2 and
                    // 8 columns.
                    int x0 = int.MaxValue, x1 = int.MinValue, z0 = int.MaxValue, z1 = int.MinValue;
                    for (int t = 0; t < count; t++)
                    {
                        var r = Range(t);
                        x0 = Math.Min(x0, r.x0); x1 = Math.Max(x1, r.x1); z0 = Math.Min(z0, r.z0); z1 = Math.Max(z1, r.z1);
                    }
                    originX = x0; originZ = z0; columns = x1 - x0 + 1; rows = z1 - z0 + 1;
                    // The product is taken as long so an oversized grid is refused instead of
                    // overflowing the array length.
                    if ((long)columns * rows > 64_000_000) throw new InvalidOperationException($"TriangleSurface: {columns} × {rows} buckets is too many.");
                    // The count for bucket b goes at b + 1, so after the prefix sum begins[b] is
                    // b's first entry and begins[b + 1] its end.
                    var begins = new int[columns * rows + 1];
                    for (int t = 0; t < count; t++)
                    {
                        var (cx0, cx1, cz0, cz1) = Range(t);
                        for (int k = cz0; k <= cz1; k++)
                            for (int i = cx0; i <= cx1; i++)
                                begins[(k - originZ) * columns + (i - originX) + 1]++;
                    }
                    // Counts [0, 2, 0, 1] become [0, 2, 2, 3], and the last value is the total
                    // number of entries.
                    for (int i = 1; i < begins.Length; i++) begins[i] += begins[i - 1];
                    var items = new int[begins[^1]];
                    // Cursor advances within each bucket's run while filling, leaving begins
                    // intact as the final start array.
                    var cursor = (int[])begins.Clone();
                    // The second pass repeats Range, so each bucket lists its triangles in
                    // ascending index order.
                    for (int t = 0; t < count; t++)
                    {
                        var (cx0, cx1, cz0, cz1) = Range(t);
                        for (int k = cz0; k <= cz1; k++)
                            for (int i = cx0; i <= cx1; i++)
                                items[cursor[(k - originZ) * columns + (i - originX)]++] = t;
                    }
                    // Written before the flag below, which readers rely on.
                    start = begins; entries = items;
                    indexed = true; // last: readers skip the lock only once every index field is in place
                }
            }

            /// <summary>
            /// Layout: count, originX, originZ, columns, rows, then start, then entries.
            /// ExportIndex builds the grid first, so start is present.
            /// </summary>
            public int[] Export()
            {
                var data = new int[5 + start.Length + entries.Length];
                data[0] = count; data[1] = originX; data[2] = originZ; data[3] = columns; data[4] = rows;
                Array.Copy(start, 0, data, 5, start.Length);
                Array.Copy(entries, 0, data, 5 + start.Length, entries.Length);
                return data;
            }
            /// <summary>Seed the index from cached data. Mismatched geometry (triangle count or layout) is refused and the
            /// layer indexes lazily as before, so a stale cache degrades to today's cost instead of wrong answers.</summary>
            public bool Import(int[] data)
            {
                // The triangle count must equal what this layer already holds, so triangles must
                // be added before importing.
                if (data == null || data.Length < 5 || data[0] != count) return false;
                // An empty layer exported a one-entry start, so only one cell is expected here.
                int c = data[3], r = data[4], cells = count == 0 ? 1 : c * r + 1;
                if (data.Length < 5 + cells) return false;
                var begins = new int[cells];
                Array.Copy(data, 5, begins, 0, cells);
                int total = begins[^1];
                // Start's last value is the entry count, so the array must end exactly after that
                // many entries.
                if (data.Length != 5 + cells + total) return false;
                var items = new int[total];
                Array.Copy(data, 5 + cells, items, 0, total);
                lock (gate)
                {
                    // Columns and rows are forced to zero for an empty layer, as Index does.
                    originX = data[1]; originZ = data[2]; columns = count == 0 ? 0 : c; rows = count == 0 ? 0 : r;
                    start = begins; entries = items;
                    indexed = true;
                }
                return true;
            }

            /// <summary>
            /// Blends the triangle's vertex x and z by weights a, b and c, which should sum to 1.
            /// The result is (x, z).
            /// </summary>
            public Vector2 PointOf(int t, float a, float b, float c)
            {
                int o = t * 9;
                return new Vector2(a * store[o] + b * store[o + 3] + c * store[o + 6], a * store[o + 2] + b * store[o + 5] + c * store[o + 8]);
            }

            /// <summary>
            /// Works like Sample but also reports the triangle and its weights. The height uses the
            /// unclamped weights, while the reported weights are clamped.
            /// </summary>
            public float? Locate(float x, float z, out int triangle, out Vector3 weights)
            {
                triangle = -1; weights = default;
                if (!indexed) Index();
                int i = Key(x, size) - originX, k = Key(z, size) - originZ;
                if (i < 0 || k < 0 || i >= columns || k >= rows) return null;
                int bucket = k * columns + i;
                // Candidates come in ascending triangle order and the first hit wins, so on a
                // shared edge the lower-indexed triangle answers.
                for (int next = start[bucket]; next < start[bucket + 1]; next++)
                {
                    int t = entries[next] * 9;
                    float ax = store[t], ay = store[t + 1], az = store[t + 2];
                    float bx = store[t + 3], by = store[t + 4], bz = store[t + 5];
                    float cx = store[t + 6], cy = store[t + 7], cz = store[t + 8];
                    // Twice the signed x,z area. Near-zero areas are skipped as degenerate.
                    float d = (bz - cz) * (ax - cx) + (cx - bx) * (az - cz);
                    if (Mathf.Abs(d) < 1e-9f) continue;
                    // For a = (0,0), b = (4,0), c = (0,4) in x,z and a point at (1,1): d = 16, wa
                    // = 8/16 = 0.5, wb = 4/16 = 0.25, wc = 0.25.
                    float wa = ((bz - cz) * (x - cx) + (cx - bx) * (z - cz)) / d;
                    float wb = ((cz - az) * (x - cx) + (ax - cx) * (z - cz)) / d;
                    float wc = 1 - wa - wb;
                    // A small negative slack is accepted; the reported weights are clamped non-negative.
                    if (wa >= -1e-5f && wb >= -1e-5f && wc >= -1e-5f)
                    {
                        triangle = entries[next]; weights = new Vector3(Mathf.Max(0, wa), Mathf.Max(0, wb), Mathf.Max(0, wc));
                        return wa * ay + wb * by + wc * cy;
                    }
                }
                // No candidate in this bucket contains the point, for example in a gap between
                // triangles.
                return null;
            }

            /// <summary>
            /// The same bucket search and containment test as Locate, returning only the height.
            /// </summary>
            public float? Sample(float x, float z)
            {
                if (!indexed) Index();
                int i = Key(x, size) - originX, k = Key(z, size) - originZ;
                if (i < 0 || k < 0 || i >= columns || k >= rows) return null;
                int bucket = k * columns + i;
                for (int n = start[bucket]; n < start[bucket + 1]; n++)
                {
                    int t = entries[n] * 9;
                    float ax = store[t], ay = store[t + 1], az = store[t + 2];
                    float bx = store[t + 3], by = store[t + 4], bz = store[t + 5];
                    float cx = store[t + 6], cy = store[t + 7], cz = store[t + 8];
                    float d = (bz - cz) * (ax - cx) + (cx - bx) * (az - cz);
                    if (Mathf.Abs(d) < 1e-9f) continue;
                    float wa = ((bz - cz) * (x - cx) + (cx - bx) * (z - cz)) / d;
                    float wb = ((cz - az) * (x - cx) + (ax - cx) * (z - cz)) / d;
                    float wc = 1 - wa - wb;
                    // A small negative slack is accepted so points on shared edges find a triangle.
                    if (wa >= -1e-5f && wb >= -1e-5f && wc >= -1e-5f) return wa * ay + wb * by + wc * cy;
                }
                return null;
            }

            /// <summary>Visit every triangle whose box overlaps the circle's box, deduplicated: a triangle straddling bucket
            /// edges is stored in each of them, and a caller counting touched triangles must see each once.</summary>
            public void ForEachNear(float x, float z, float radius, Action<int, Vector3, Vector3, Vector3> visit)
            {
                if (!indexed) Index();
                if (count == 0) return;
                // The square around the circle. Only this box is tested, never the radius itself.
                float x0 = x - radius, x1 = x + radius, z0 = z - radius, z1 = z + radius;
                // The key range is clamped to the grid. A box wholly outside it leaves i0 > i1 or
                // k0 > k1 and returns early.
                int i0 = Math.Max(0, Key(x0, size) - originX), i1 = Math.Min(columns - 1, Key(x1, size) - originX);
                int k0 = Math.Max(0, Key(z0, size) - originZ), k1 = Math.Min(rows - 1, Key(z1, size) - originZ);
                if (i0 > i1 || k0 > k1) return;
                // The first 64 distinct triangles are remembered on the stack with a linear scan,
                // and any beyond that in a HashSet.
                Span<int> stack = stackalloc int[64];
                int stackCount = 0;
                HashSet<int> overflow = null;
                for (int k = k0; k <= k1; k++)
                    for (int i = i0; i <= i1; i++)
                    {
                        int bucket = k * columns + i;
                        for (int n = start[bucket]; n < start[bucket + 1]; n++)
                        {
                            int t = entries[n];
                            bool seen = false;
                            for (int s = 0; s < stackCount; s++) if (stack[s] == t) { seen = true; break; }
                            if (!seen && overflow != null) seen = overflow.Contains(t);
                            if (seen) continue;
                            // Recorded before the box test, so a triangle rejected in one bucket
                            // is not tested again in the next.
                            if (stackCount < stack.Length) stack[stackCount++] = t; else (overflow ??= new HashSet<int>()).Add(t);

                            int o = t * 9;
                            float ax = store[o], ay = store[o + 1], az = store[o + 2];
                            float bx = store[o + 3], by = store[o + 4], bz = store[o + 5];
                            float cx = store[o + 6], cy = store[o + 7], cz = store[o + 8];
                            // Bucket membership is coarse, so each triangle's own x,z box is
                            // checked against the query box.
                            if (Mathf.Max(ax, Mathf.Max(bx, cx)) < x0 || Mathf.Min(ax, Mathf.Min(bx, cx)) > x1) continue;
                            if (Mathf.Max(az, Mathf.Max(bz, cz)) < z0 || Mathf.Min(az, Mathf.Min(bz, cz)) > z1) continue;
                            // Vertices are passed in stored site space, with y as height.
                            visit(t, new Vector3(ax, ay, az), new Vector3(bx, by, bz), new Vector3(cx, cy, cz));
                        }
                    }
            }
        }
    }
}
