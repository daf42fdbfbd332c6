/*
 * Finds ground heights under trees from the island mesh. FieldTriangles holds the mesh as flat
 * float triples, with some triangles swapped for separately stored corners. Its Overlapping method
 * returns every triangle whose bounds reach an xz box. FallField.Sample gets the triangles around
 * a foot point, buckets them into a coarse Index grid and reads the foot height. It then fills a
 * square grid of heights relative to the foot, using the foot height wherever nothing lies under a
 * cell. Inside tests use exact 128-bit products of raw values, so rounding never decides which
 * triangle a point falls in.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// Triangles of the ground mesh, some of them replaced by stored values, searched by area.
    /// </summary>
    public sealed class FieldTriangles
    {
        /// <summary>
        /// Drawn mesh positions, nine floats per triangle: x, y and z of each corner in turn.
        /// </summary>
        private readonly float[] positions;
        /// <summary>
        /// Number of triangles read; positions past storedVertices are never used.
        /// </summary>
        public readonly int Count;

        // Replaced triangles, ascending, and their nine stored floats each.
        private readonly int[] graded;
        private readonly float[] stored;

        /// <param name="gradedVertexStarts">First stored vertex of each replaced triangle, ascending and unique.</param>
        /// <param name="storedGraded">Nine values per listed triangle: corner x, y, z in turn.</param>
        public FieldTriangles(float[] positions, int storedVertices, int[] gradedVertexStarts,
            float[] storedGraded)
        {
            this.positions = positions ?? throw new ArgumentNullException("positions");
            // storedVertices must be whole triangles, and its three floats per vertex must fit in
            // positions; 6 vertices need 18 floats.
            if (storedVertices % 3 != 0 || storedVertices * 3 > positions.Length)
            {
                throw new ArgumentException(
                    "The stored field must be whole triangles within the drawn positions.");
            }
            Count = storedVertices / 3;

            // A null start list means nothing is replaced; storedGraded must then be null or
            // empty.
            int[] starts = gradedVertexStarts ?? Array.Empty<int>();
            if ((storedGraded != null ? storedGraded.Length : 0) != starts.Length * 9)
            {
                throw new ArgumentException("Nine stored values for each graded triangle.");
            }

            // Sorted into the same ascending order a linear pass reads the positions in,
            // so a values array built in list order still lines up entry for entry.
            int[] entries = new int[starts.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i] = i;
            }
            // Sorting a copy of the starts carries the entries along as items, leaving entries as
            // list positions in ascending start order; starts {9, 0} give entries {1, 0}.
            Array.Sort((int[])starts.Clone(), entries);

            graded = new int[starts.Length];
            stored = new float[starts.Length * 9];
            for (int i = 0; i < entries.Length; i++)
            {
                // Each start must be the first vertex of a triangle inside the stored range.
                int start = starts[entries[i]];
                if (start % 3 != 0 || start < 0 || start >= storedVertices)
                {
                    throw new ArgumentException(
                        string.Format("Graded triangle start {0} is not a stored triangle.", start));
                }
                // Kept as a triangle index, with its nine floats copied to the matching slot, so
                // graded[i] pairs with stored[i*9] onward.
                graded[i] = start / 3;
                Array.Copy(storedGraded, entries[i] * 9, stored, i * 9, 9);
            }
            // Repeats sit next to each other after sorting, so one pass catches a start given
            // twice.
            for (int i = 1; i < graded.Length; i++)
            {
                if (graded[i] == graded[i - 1])
                {
                    throw new ArgumentException(
                        string.Format("Graded triangle {0} is listed twice.", graded[i]));
                }
            }
        }

        /// <summary>Every triangle read straight from the positions, none replaced.</summary>
        public static FieldTriangles Stored(float[] positions)
        {
            // Whole triangles only: floor(length / 9) triangles, times 3 vertices. For example, 20
            // floats give 2 triangles, or 6 vertices, and the spare floats are ignored.
            return new FieldTriangles(positions, positions.Length / 9 * 3, null, null);
        }

        /// <summary>
        /// Takes the replaced triangles' values from an exported byte stream.
        /// </summary>
        /// <param name="positionOffset">Byte offset of the position stream in <paramref name="export"/>.</param>
        public static FieldTriangles FromGrading(float[] drawn, int storedVertices,
            int[] gradedVertexStarts, byte[] export, int positionOffset)
        {
            int[] starts = gradedVertexStarts ?? Array.Empty<int>();
            float[] values = new float[starts.Length * 9];
            for (int i = 0; i < starts.Length; i++)
            {
                // Each vertex is three 4-byte floats, 12 bytes, so one triangle is 36 bytes. The
                // starts are unsorted here; the constructor reorders the values along with them.
                // BlockCopy takes the bytes in the machine's own byte order.
                Buffer.BlockCopy(export, positionOffset + starts[i] * 12,
                    values, i * 36, 36);
            }
            return new FieldTriangles(drawn, storedVertices, starts, values);
        }

        public int ExtraBytes
        {
            // 4 bytes per index and per stored float; 2 replaced triangles give 8 + 72 = 80.
            get { return graded.Length * 4 + stored.Length * 4; }
        }

        public int GradedCount
        {
            get { return graded.Length; }
        }

        /// <summary>Copies a triangle's nine floats, the stored ones where it is replaced.</summary>
        public void CopyTriangle(int t, float[] into)
        {
            if (t < 0 || t >= Count) throw new ArgumentOutOfRangeException("t");
            // graded is ascending, so binary search finds the replacement slot; a negative result
            // means the triangle is read from positions.
            int entry = Array.BinarySearch(graded, t);
            if (entry >= 0) Array.Copy(stored, entry * 9, into, 0, 9);
            else Array.Copy(positions, t * 9, into, 0, 9);
        }

        /// <summary>
        /// Triangles reaching the box, with indices in triangle order.
        /// </summary>
        public List<(int index, FV3 a, FV3 b, FV3 c)> Overlapping(F minX, F maxX, F minZ, F maxZ)
        {
            var found = new List<(int, FV3, FV3, FV3)>();
            // The box is widened by one unit for the float test, so rounding near the edges cannot
            // drop a triangle; the exact bounds are checked after conversion.
            float lo = (minX - F.One).ToFloat();
            float hi = (maxX + F.One).ToFloat();
            float lz = (minZ - F.One).ToFloat();
            float hz = (maxZ + F.One).ToFloat();

            // next walks graded in step with t, which works only because graded is ascending; this
            // avoids a search per triangle.
            int next = 0;
            for (int t = 0; t < Count; t++)
            {
                float[] v = positions;
                int o = t * 9;
                if (next < graded.Length && graded[next] == t)
                {
                    v = stored;
                    o = next * 9;
                    next++;
                }

                // A cheap float rejection with a unit of slack before converting.
                float xa = v[o], xb = v[o + 3], xc = v[o + 6];
                if (xa < lo && xb < lo && xc < lo) continue;
                if (xa > hi && xb > hi && xc > hi) continue;
                float za = v[o + 2], zb = v[o + 5], zc = v[o + 8];
                if (za < lz && zb < lz && zc < lz) continue;
                if (za > hz && zb > hz && zc > hz) continue;

                FV3 a = FV3.FromFloats(xa, v[o + 1], za);
                FV3 b = FV3.FromFloats(xb, v[o + 4], zb);
                FV3 c = FV3.FromFloats(xc, v[o + 7], zc);
                // Exact test on converted values: skipped only when all three corners lie past one
                // side of the box.
                if (F.Max(a.x, F.Max(b.x, c.x)) < minX) continue;
                if (F.Min(a.x, F.Min(b.x, c.x)) > maxX) continue;
                if (F.Max(a.z, F.Max(b.z, c.z)) < minZ) continue;
                if (F.Min(a.z, F.Min(b.z, c.z)) > maxZ) continue;
                // Bounds overlap only, so a listed triangle may still miss the box itself.
                found.Add((t, a, b, c));
            }
            return found;
        }
    }

    public static class FallField
    {
        /// <summary>Spacing of the sampled ground grid.</summary>
        public static readonly F Cell = F.Half;
        /// <summary>
        /// Side of an Index bucket, in the same units as Cell.
        /// </summary>
        private static readonly F Bucket = F.Int(4);

        /// <summary>
        /// Samples the ground around a foot point into a grid of heights relative to it;
        /// null where nothing lies under the foot.
        /// </summary>
        public static FallGround Sample(FieldTriangles field, F footX, F footZ, F half,
            out F footY)
        {
            footY = F.Zero;
            // The grid spans 2·half plus margin. For example, half = 2 gives reach 8, cells 10 and
            // origin −2.25, so it runs from foot − 2.25 to foot + 2.25.
            F reach = half * 2 / Cell;
            int cells = reach.FloorToInt() + 2;
            F origin = -(Cell * (cells - 1)) / 2;
            F minX = footX + origin;
            // origin is negative, so the box is symmetric about the foot.
            F maxX = footX - origin;
            F minZ = footZ + origin;
            F maxZ = footZ - origin;

            Index index = new Index(field.Overlapping(minX, maxX, minZ, maxZ),
                minX, minZ, maxX, maxZ);
            // With no triangle under the foot itself the whole sample is null and footY stays
            // zero.
            F? at = index.Height(footX, footZ);
            if (!at.HasValue) return null;
            footY = at.Value;

            F[] heights = new F[cells * cells];
            for (int r = 0; r < cells; r++)
            {
                for (int c = 0; c < cells; c++)
                {
                    // Columns run from the low x edge upward, while rows run from the high z edge
                    // down: row 0 sits at footZ − origin.
                    F px = footX + origin + Cell * c;
                    F pz = footZ - (origin + Cell * r);
                    F? h = index.Height(px, pz);
                    // Cells over gaps in the mesh read as level with the foot and give zero.
                    heights[r * cells + c] = (h.HasValue ? h.Value : at.Value) - at.Value;
                }
            }
            return new FallGround(origin, origin, Cell, cells, cells, heights);
        }

        /// <summary>One height on the island, or none where no triangle reaches the point.</summary>
        public static F? HeightAt(FieldTriangles field, F x, F z)
        {
            // A one-point box, so only triangles whose bounds hold the point are listed, all in a
            // single bucket.
            return new Index(field.Overlapping(x, x, z, z), x, z, x, z).Height(x, z);
        }

        /// <summary>Which side of an edge a point is on, signed. Exact in integers.</summary>
        private static int Orient(FV3 a, FV3 b, F px, F pz)
        {
            // Sign of the 2D cross product (b − a) × (p − a) in the xz plane, compared as full
            // 128-bit products of the raw values so it cannot overflow.
            return Compare(Mul(b.x.raw - a.x.raw, pz.raw - a.z.raw),
                Mul(b.z.raw - a.z.raw, px.raw - a.x.raw));
        }

        private static int Orient(FV3 a, FV3 b, FV3 c)
        {
            return Orient(a, b, c.x, c.z);
        }

        /// <summary>Height on a triangle at a point; a degenerate triangle gives its first corner's height.</summary>
        private static F Interpolate(FV3 a, FV3 b, FV3 c, F x, F z)
        {
            F ab = b.x - a.x;
            F ac = b.z - a.z;
            F ad = c.x - a.x;
            F ae = c.z - a.z;
            F af = x - a.x;
            F ag = z - a.z;
            // Solves p − a = u(b − a) + v(c − a) in xz by Cramer's rule; at corner b, u = 1 and v
            // = 0, giving b.y.
            F det = ab * ae - ac * ad;
            if (det.raw == 0) return a.y;
            F u = (af * ae - ag * ad) / det;
            F v = (ab * ag - ac * af) / det;
            return a.y + (b.y - a.y) * u + (c.y - a.y) * v;
        }

        /// <summary>Full product of two longs, split as signed high and unsigned low.</summary>
        private static (long hi, ulong lo) Mul(long a, long b)
        {
            // Each operand is split into 32-bit halves and the four partial products are summed,
            // carrying the middle column into hi.
            ulong ua = (ulong)a;
            ulong ub = (ulong)b;
            ulong x = ua & 0xFFFFFFFFUL;
            ulong ah = ua >> 32;
            ulong y = ub & 0xFFFFFFFFUL;
            ulong bh = ub >> 32;
            ulong p0 = x * y;
            ulong p1 = x * bh;
            ulong p2 = ah * y;
            ulong p3 = ah * bh;
            ulong mid = (p0 >> 32) + (p1 & 0xFFFFFFFFUL) + (p2 & 0xFFFFFFFFUL);
            ulong lo = (p0 & 0xFFFFFFFFUL) | (mid << 32);
            ulong hi = p3 + (p1 >> 32) + (p2 >> 32) + (mid >> 32);
            // The unsigned product counts a negative operand as 2^64 too large, so the other
            // operand is taken off hi. For example, −1 × 1 gives unsigned hi 0 with lo all ones;
            // taking off ub = 1 leaves hi −1, which is signed −1.
            if (a < 0) hi -= ub;
            if (b < 0) hi -= ua;
            return ((long)hi, lo);
        }

        private static int Compare((long hi, ulong lo) p, (long hi, ulong lo) q)
        {
            // High words compare signed and low words unsigned, which orders two's-complement
            // 128-bit values.
            if (p.hi != q.hi) return p.hi < q.hi ? -1 : 1;
            if (p.lo != q.lo) return p.lo < q.lo ? -1 : 1;
            return 0;
        }

        /// <summary>
        /// Coarse grid of Bucket-sized cells over the search box; each cell lists the triangles
        /// whose bounds touch it.
        /// </summary>
        private sealed class Index
        {
            private readonly List<(int index, FV3 a, FV3 b, FV3 c)> triangles;
            private readonly F minX, minZ;
            private readonly int columns, rows;
            private readonly List<int>[] buckets;

            public Index(List<(int, FV3, FV3, FV3)> triangles, F minX, F minZ, F maxX, F maxZ)
            {
                this.triangles = triangles;
                this.minX = minX;
                this.minZ = minZ;
                // Always at least one column and row; a box 4.5 wide gives 2 columns.
                columns = ((maxX - minX) / Bucket).FloorToInt() + 1;
                rows = ((maxZ - minZ) / Bucket).FloorToInt() + 1;
                buckets = new List<int>[columns * rows];
                for (int i = 0; i < triangles.Count; i++)
                {
                    var t = this.triangles[i];
                    // Bounds outside the box clamp to the edge cells, so triangles that are only
                    // partly inside still land in border buckets.
                    int c0 = Column(F.Min(t.a.x, F.Min(t.b.x, t.c.x)));
                    int c1 = Column(F.Max(t.a.x, F.Max(t.b.x, t.c.x)));
                    int r0 = Row(F.Min(t.a.z, F.Min(t.b.z, t.c.z)));
                    int r1 = Row(F.Max(t.a.z, F.Max(t.b.z, t.c.z)));
                    for (int r = r0; r <= r1; r++)
                    {
                        for (int c = c0; c <= c1; c++)
                        {
                            List<int> b = buckets[r * columns + c];
                            if (b == null) b = buckets[r * columns + c] = new List<int>();
                            b.Add(i);
                        }
                    }
                }
            }

            private int Column(F x)
            {
                return Math.Max(0, Math.Min(columns - 1, ((x - minX) / Bucket).FloorToInt()));
            }

            private int Row(F z)
            {
                return Math.Max(0, Math.Min(rows - 1, ((z - minZ) / Bucket).FloorToInt()));
            }

            public F? Height(F x, F z)
            {
                // Points outside the box also clamp to an edge bucket; the bounds tests below keep
                // such points from matching a far triangle.
                List<int> candidates = buckets[Row(z) * columns + Column(x)];
                if (candidates == null) return null;
                foreach (int listed in candidates)
                {
                    var t = triangles[listed];
                    if (x < F.Min(t.a.x, F.Min(t.b.x, t.c.x))) continue;
                    if (x > F.Max(t.a.x, F.Max(t.b.x, t.c.x))) continue;
                    if (z < F.Min(t.a.z, F.Min(t.b.z, t.c.z))) continue;
                    if (z > F.Max(t.a.z, F.Max(t.b.z, t.c.z))) continue;
                    // Winding of the triangle; zero means collinear corners, which are skipped.
                    int side = Orient(t.a, t.b, t.c);
                    if (side == 0) continue;
                    int s0 = Orient(t.a, t.b, x, z);
                    int s1 = Orient(t.b, t.c, x, z);
                    int s2 = Orient(t.c, t.a, x, z);
                    // A point counts as inside, or on an edge, when no edge test has the sign
                    // opposite to the winding, so either winding works. On a shared edge the first
                    // listed triangle wins.
                    if (s0 == -side || s1 == -side || s2 == -side) continue;
                    return Interpolate(t.a, t.b, t.c, x, z);
                }
                return null;
            }
        }
    }
}
