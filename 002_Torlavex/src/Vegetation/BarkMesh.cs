/*
 * Bakes the triangles of a grown bark surface into a compact mesh, then answers geometric queries
 * against it. The bake stores one spine centre and one girth per 0.02 m row. It also stores vertex
 * positions quantised to 16 bits against one origin and step, and triangle corner indices, both
 * packed as zigzag varint deltas. The first query decodes these once into plain arrays, a uniform
 * 0.06 m cell grid and a per-grid-row triangle list, behind a lock and a volatile flag. Ray, Outer
 * and Closest walk that grid, while Rings, InsideCut and the shared level cache slice triangles at
 * one height and join the pieces into loops. Scratch buffers and small caches are per thread, so
 * queries on different threads never share working state; only the cross-mesh level queue is
 * shared, under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// The shell as one mesh, baked once when a tree is grown and then read at any height.
    ///
    ///     axis and girth                set the wood, 0.02 m rows
    ///     vertices and corners          the surface: 16-bit positions with one global step,
    ///                                   zigzag varint deltas, normals from the winding
    /// </summary>
    [Serializable]
    public sealed class BarkMesh
    {
        /// <summary>A mesh baked under another version is not <see cref="Usable"/>.</summary>
        public const int BakeVersion = 8;

        /// <summary>Rows reach at most this height, metres.</summary>
        public const float MaxTop = 3.6f;

        /// <summary>
        /// Height between rows of axis and girth, in metres. Row k stands at k * RowStep, so Top is
        /// (Rows - 1) * RowStep, and a mesh with 51 rows reaches 1.0 m.
        /// </summary>
        public const float RowStep = 0.02f;

        /// <summary>Grid cell in metres.</summary>
        private const float CellStep = 0.06f;

        /// <summary>The grid sits a hair outside the shell: a point read a fraction outside the bounds,
        /// through float rounding, is still the shell's point.</summary>
        private const float CellSlack = 0.0001f;

        /// <summary>How far the tops elsewhere come down between two attempts at a bake, metres.</summary>
        private const float ShorterBy = 0.2f;

        /// <summary>How far past the top row triangles are kept, metres.</summary>
        private const float KeepBeyond = 0.3f;

        /// <summary>How far above the shell's top the spine eases off the shell's middle line, metres.</summary>
        private const float Above = 0.3f;

        /// <summary>The least share of the trunk's radius a loop beside it has to reach to count as a limb.</summary>
        private const float LimbShare = 0.2f;

        /// <summary>The least ring measure a triangle outside the wood needs to be kept.</summary>
        public const float ThinnestRing = 0.035f;

        private const float Ease = 0.3f;

        /// <summary>
        /// Tolerance on the barycentric coordinates in Meets, so that a ray through a shared edge
        /// or vertex still counts as a hit on one neighbour. It also widens the height band for
        /// level rays and the candidate box in Closest.
        /// </summary>
        private const float EdgeSlack = 0.0001f;

        /// <summary>
        /// Compared against BakeVersion by Usable, so a mesh stored by a different bake is never
        /// read.
        /// </summary>
        public int version;
        /// <summary>
        /// Spine centre per row as (x, z). Above the shell's top it is smoothed loop centres eased
        /// onto the shell's middle line. AxisAt interpolates between rows.
        /// </summary>
        public Vector2[] axis = Array.Empty<Vector2>();
        /// <summary>
        /// Per-row trunk measure: the value BarkShell.Centre returns for the trunk loop, divided by
        /// 2π. It has the same length as axis.
        /// </summary>
        public float[] girth = Array.Empty<float>();
        /// <summary>
        /// Minimum corner of all kept points. Every quantised coordinate is an offset from here.
        /// </summary>
        public Vector3 origin;
        /// <summary>
        /// Metres per quantisation unit: the largest extent of the kept points divided by 65535,
        /// and never below 1e-6.
        /// </summary>
        public float pointStep = 0.0001f;
        public int vertexCount;
        /// <summary>
        /// Vertex coordinates as zigzag varints, each a delta against the same coordinate of the
        /// previous vertex (stride 3), vertexCount vertices long.
        /// </summary>
        public byte[] points = Array.Empty<byte>();
        /// <summary>
        /// Triangle corner indices as zigzag varint deltas against the previous index (stride 1), 3
        /// * triangleCount entries. The array also serves as the lock object in Decode.
        /// </summary>
        public byte[] corners = Array.Empty<byte>();
        public int triangleCount;
        /// <summary>
        /// Height where branches start. When none were found, it is the top of the kept rows.
        /// </summary>
        public float branch;
        /// <summary>
        /// Largest horizontal distance of a trunk triangle's centre from the spine, plus 0.25 m.
        /// Outer starts its inward rays this far out.
        /// </summary>
        public float reach;
        /// <summary>
        /// Number of trunk triangles. They come first in index order, so Ray with this bound tests
        /// only the trunk.
        /// </summary>
        public int stemTriangles;
        /// <summary>
        /// Highest point of any kept triangle, capped at the height where other parts were cut off
        /// and never below the top row.
        /// </summary>
        public float woodTop;

        /// <summary>
        /// Decoded and derived state, built by Decode on first use and never serialised. A freshly
        /// deserialised mesh rebuilds it.
        /// </summary>
        [NonSerialized] private Vector3[] vertices;
        [NonSerialized] private ushort[] index;
        [NonSerialized] private Vector3 gridMin;
        [NonSerialized] private int gridX, gridY, gridZ;
        /// <summary>
        /// Offsets in CSR form. Cell c lists its triangles in cellList[cellStart[c]] up to, but not
        /// including, cellList[cellStart[c + 1]]. A triangle appears in every cell its slightly
        /// widened box overlaps.
        /// </summary>
        [NonSerialized] private int[] cellStart;
        [NonSerialized] private ushort[] cellList;
        /// <summary>
        /// The same layout per grid y-row, but each triangle appears only once per row. InsideCut
        /// and Cut scan one row instead of all of its cells.
        /// </summary>
        [NonSerialized] private int[] rowStart;
        [NonSerialized] private ushort[] rowList;
        /// <summary>
        /// Lowest and highest y of each triangle. Height-slicing queries use them to reject
        /// triangles before any vertex is read.
        /// </summary>
        [NonSerialized] private float[] triMinY;
        [NonSerialized] private float[] triMaxY;
        /// <summary>
        /// Read without the lock on the fast path. It is set only after every array above is
        /// assigned, so a thread that sees true also sees complete arrays.
        /// </summary>
        [NonSerialized] private volatile bool ready;

        /// <summary>
        /// False for a default, empty or other-version mesh. Most public queries check it first, so
        /// Decode never runs on empty data.
        /// </summary>
        public bool Usable
        {
            get
            {
                return version == BakeVersion
                    && axis != null && axis.Length >= 2
                    && girth != null && girth.Length == axis.Length
                    && corners != null && triangleCount >= 1
                    && points != null && vertexCount >= 3;
            }
        }

        public int Rows => axis?.Length ?? 0;

        public int Triangles => corners == null ? 0 : triangleCount;

        /// <summary>
        /// Height of the last row. Two rows give 0.02 m, and AxisAt and GirthAt clamp to the range
        /// from 0 to here.
        /// </summary>
        public float Top => (Rows - 1) * RowStep;

        public float WoodTop => Mathf.Max(Top, woodTop);

        /// <summary>
        /// A stored count of zero means no split between trunk and other parts was recorded.
        /// int.MaxValue then lets Ray test every triangle.
        /// </summary>
        private int StemCount => stemTriangles > 0 ? stemTriangles : int.MaxValue;

        /// <summary>
        /// Stored size in bytes: the packed arrays, plus 8 per Vector2 axis row and 4 per girth
        /// float.
        /// </summary>
        public long Bytes => points.Length + corners.Length + axis.Length * 8L + girth.Length * 4L;

        /// <summary>
        /// Clamps y into the row range and interpolates between the two rows around it. For y =
        /// 0.05, step is 2.5 and i is 2, so the result lies halfway between axis[2] and axis[3].
        /// Above Top, i stays at Length - 2 with a fraction of 1, giving the last row. It needs at
        /// least two rows.
        /// </summary>
        public Vector2 AxisAt(float y)
        {
            float step = Mathf.Clamp(y / RowStep, 0f, axis.Length - 1);
            int i = Mathf.Min((int)step, axis.Length - 2);
            return Vector2.LerpUnclamped(axis[i], axis[i + 1], step - i);
        }

        /// <summary>
        /// Works the same way as AxisAt but on girth. For example, y = 0.01 gives the mean of
        /// girth[0] and girth[1].
        /// </summary>
        public float GirthAt(float y)
        {
            float step = Mathf.Clamp(y / RowStep, 0f, girth.Length - 1);
            int i = Mathf.Min((int)step, girth.Length - 2);
            return Mathf.LerpUnclamped(girth[i], girth[i + 1], step - i);
        }

        /// <summary>
        /// Unpacks 3 * vertexCount numbers with stride 3, so x, y and z each chain their own
        /// deltas, then scales by pointStep from origin. With pointStep 0.0001, the values (100, 0,
        /// 20000) become origin + (0.01, 0, 2.0).
        /// </summary>
        public Vector3[] ReadPoints()
        {
            int[] values = Unpack(points, vertexCount * 3, 3);
            var all = new Vector3[vertexCount];
            for (int i = 0; i < all.Length; i++)
                all[i] = origin + new Vector3(values[i * 3], values[i * 3 + 1], values[i * 3 + 2]) * pointStep;
            return all;
        }

        /// <summary>
        /// Double-checked initialisation. The unlocked check returns at once once ready; the second
        /// check inside the lock stops two threads from both building. All derived arrays come from
        /// the decoded vertices and indices.
        /// </summary>
        private void Decode()
        {
            if (ready) return;
            lock (corners)
            {
                if (ready) return;
                vertices = ReadPoints();
                var low = Vector3.positiveInfinity;
                var high = Vector3.negativeInfinity;
                for (int i = 0; i < vertices.Length; i++)
                {
                    low = Vector3.Min(low, vertices[i]);
                    high = Vector3.Max(high, vertices[i]);
                }
                int[] corner = Unpack(corners, triangleCount * 3, 1);
                index = new ushort[corner.Length];
                for (int i = 0; i < index.Length; i++) index[i] = (ushort)corner[i];

                // The grid starts CellSlack below the lowest point. Each count rounds up after
                // adding CellSlack again, so the highest point falls inside the last cell. For an
                // x extent of 0.13 m, that is ceil(0.1302 / 0.06) = 3 cells.
                gridMin = low - Vector3.one * CellSlack;
                // Counts are at least 1, so a flat mesh still has one cell layer on that axis.
                gridX = Mathf.Max(1, Mathf.CeilToInt((high.x - gridMin.x + CellSlack) / CellStep));
                gridY = Mathf.Max(1, Mathf.CeilToInt((high.y - gridMin.y + CellSlack) / CellStep));
                gridZ = Mathf.Max(1, Mathf.CeilToInt((high.z - gridMin.z + CellSlack) / CellStep));
                // One extra entry: the first pass counts into slot cell + 1, and the prefix sum
                // then turns counts into start offsets with slot 0 fixed at 0.
                cellStart = new int[gridX * gridY * gridZ + 1];
                rowStart = new int[gridY + 1];
                int triangles = index.Length / 3;
                triMinY = new float[triangles];
                triMaxY = new float[triangles];

                // Two passes over the triangles: the first counts each one into the cells it
                // overlaps, the second fills them. Each grid row then lists its triangles once.
                int[] fill = null;
                // The second pass reads cellStart as offsets and fill as per-cell cursors. Both
                // passes must visit triangles and cells in the same order for the counts to match
                // the writes.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int t = 0; t < triangles; t++)
                    {
                        Vector3 a = vertices[index[t * 3]];
                        Vector3 b = vertices[index[t * 3 + 1]];
                        Vector3 c = vertices[index[t * 3 + 2]];
                        float yLow = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                        float yHigh = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                        if (pass == 0)
                        {
                            triMinY[t] = yLow;
                            triMaxY[t] = yHigh;
                        }
                        // Each triangle's box is widened by CellSlack. A triangle lying on a cell
                        // face is listed in the cells on both sides, so a query near that face
                        // still finds it.
                        Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)) - Vector3.one * CellSlack;
                        Vector3 hi = Vector3.Max(a, Vector3.Max(b, c)) + Vector3.one * CellSlack;
                        int y0 = Along(lo.y, gridMin.y, gridY);
                        int y1 = Along(hi.y, gridMin.y, gridY);
                        int z0 = Along(lo.z, gridMin.z, gridZ);
                        int z1 = Along(hi.z, gridMin.z, gridZ);
                        int x0 = Along(lo.x, gridMin.x, gridX);
                        int x1 = Along(hi.x, gridMin.x, gridX);
                        for (int y = y0; y <= y1; y++)
                        {
                            // Counted once per grid y-row the triangle spans, not once per cell.
                            // This equals the number of entries the de-duplicating fill below
                            // writes for that row.
                            if (pass == 0) rowStart[y + 1]++;
                            for (int z = z0; z <= z1; z++)
                                for (int x = x0; x <= x1; x++)
                                {
                                    int cell = Cell(x, y, z);
                                    if (pass == 0) cellStart[cell + 1]++;
                                    else cellList[cellStart[cell] + fill[cell]++] = (ushort)t;
                                }
                        }
                    }
                    if (pass == 1) break;
                    // Prefix sum: counts [0, 2, 0, 3] become [0, 2, 2, 5], so cell 0 owns entries
                    // 0 and 1, cell 1 none, and cell 2 entries 2 to 4.
                    for (int i = 0; i + 1 < cellStart.Length; i++) cellStart[i + 1] += cellStart[i];
                    cellList = new ushort[cellStart[cellStart.Length - 1]];
                    fill = new int[cellStart.Length - 1];
                }
                for (int i = 0; i + 1 < rowStart.Length; i++) rowStart[i + 1] += rowStart[i];
                rowList = new ushort[rowStart[rowStart.Length - 1]];
                // Stamps use y + 1 as the row's mark. The zero-filled array never matches, and a
                // triangle listed in several cells of one row is written to rowList only once.
                int[] stamp = new int[triangles];
                for (int y = 0; y < gridY; y++)
                {
                    int time = y + 1;
                    int at = rowStart[y];
                    for (int z = 0; z < gridZ; z++)
                        for (int x = 0; x < gridX; x++)
                        {
                            int cell = Cell(x, y, z);
                            for (int q = cellStart[cell]; q < cellStart[cell + 1]; q++)
                            {
                                ushort t = cellList[q];
                                if (stamp[t] == time) continue;
                                stamp[t] = time;
                                rowList[at++] = t;
                            }
                        }
                }
                // Set last, after every array is assigned, so the volatile write publishes a
                // complete state to threads on the unlocked path.
                ready = true;
            }
        }

        /// <summary>
        /// Flattened index with y outermost, then z, then x. Ray and Closest repeat this formula
        /// inline, so all three must agree.
        /// </summary>
        private int Cell(int x, int y, int z) => (y * gridZ + z) * gridX + x;

        /// <summary>
        /// Cell index of a coordinate, clamped so that points outside the grid map to the edge
        /// cell. For example, 0.13 m above the start gives floor(2.17) = 2.
        /// </summary>
        private static int Along(float value, float from, int count)
        {
            return Mathf.Clamp(Mathf.FloorToInt((value - from) / CellStep), 0, count - 1);
        }

        /// <summary>
        /// Per-thread visit marks indexed by triangle. The size 65536 covers every ushort index,
        /// and round is the current query's mark.
        /// </summary>
        [ThreadStatic] private static int[] seen;
        [ThreadStatic] private static int round;

        /// <summary>
        /// Returns a mark not used before on this thread, so any triangle stamped with it has been
        /// tested in this query. Only when the counter would overflow are all marks cleared and
        /// counting restarted.
        /// </summary>
        private static int Mark()
        {
            if (seen == null) seen = new int[65536];
            if (round == int.MaxValue)
            {
                Array.Clear(seen, 0, seen.Length);
                round = 0;
            }
            return ++round;
        }

        /// <summary>
        /// Walks the cells the ray crosses and tests nothing not in one of them — Möller–Trumbore,
        /// edges included. Triangles from <paramref name="below"/> on are left out.
        /// </summary>
        public bool Ray(Vector3 from, Vector3 direction, float length, out float distance, out Vector3 normal, int below = int.MaxValue)
        {
            // Distances are parameters along direction, so they are in metres only when direction
            // has unit length. Length limits both the clip and the accepted hits.
            distance = 0f;
            normal = default;
            if (!Usable) return false;
            Decode();

            // Slab clip against the grid's box: entry and exit are the parameters where the ray
            // enters and leaves every slab, starting from the range 0 to length.
            Vector3 highest = gridMin + new Vector3(gridX, gridY, gridZ) * CellStep;
            float ox = from.x, oy = from.y, oz = from.z;
            float dx = direction.x, dy = direction.y, dz = direction.z;
            float lowX = gridMin.x, lowY = gridMin.y, lowZ = gridMin.z;
            float entry = 0f;
            float exit = length;
            // A near-zero component counts as parallel. The ray then misses unless its origin
            // already lies inside that slab, and the slab does not narrow the range.
            bool parallelX = Mathf.Abs(dx) < 1e-9f;
            bool parallelY = Mathf.Abs(dy) < 1e-9f;
            bool parallelZ = Mathf.Abs(dz) < 1e-9f;
            if (parallelX) { if (ox < lowX || ox > highest.x) return false; }
            else
            {
                float a = (lowX - ox) / dx, b = (highest.x - ox) / dx;
                entry = Mathf.Max(entry, Mathf.Min(a, b));
                exit = Mathf.Min(exit, Mathf.Max(a, b));
            }
            if (parallelY) { if (oy < lowY || oy > highest.y) return false; }
            else
            {
                float a = (lowY - oy) / dy, b = (highest.y - oy) / dy;
                entry = Mathf.Max(entry, Mathf.Min(a, b));
                exit = Mathf.Min(exit, Mathf.Max(a, b));
            }
            if (parallelZ) { if (oz < lowZ || oz > highest.z) return false; }
            else
            {
                float a = (lowZ - oz) / dz, b = (highest.z - oz) / dz;
                entry = Mathf.Max(entry, Mathf.Min(a, b));
                exit = Mathf.Min(exit, Mathf.Max(a, b));
            }
            // An empty range means the ray misses the box within length, or the box lies behind
            // it.
            if (entry > exit) return false;

            Vector3 enter = from + direction * entry;
            int cx = Along(enter.x, lowX, gridX);
            int cy = Along(enter.y, lowY, gridY);
            int cz = Along(enter.z, lowZ, gridZ);
            int stepX, stepY, stepZ;
            float boundX, boundY, boundZ, spanX, spanY, spanZ;
            // Cell walk in three dimensions. bound is the parameter of the next wall crossing on
            // each axis, and span is the parameter per cell. For dx = 1 with the origin 0.01 m
            // into cell 0, boundX = 0.05 and spanX = 0.06.
            if (parallelX) { stepX = 0; boundX = spanX = float.PositiveInfinity; }
            else
            {
                stepX = dx > 0 ? 1 : -1;
                boundX = (lowX + (cx + (dx > 0 ? 1 : 0)) * CellStep - ox) / dx;
                spanX = CellStep / Mathf.Abs(dx);
            }
            if (parallelY) { stepY = 0; boundY = spanY = float.PositiveInfinity; }
            else
            {
                stepY = dy > 0 ? 1 : -1;
                boundY = (lowY + (cy + (dy > 0 ? 1 : 0)) * CellStep - oy) / dy;
                spanY = CellStep / Mathf.Abs(dy);
            }
            if (parallelZ) { stepZ = 0; boundZ = spanZ = float.PositiveInfinity; }
            else
            {
                stepZ = dz > 0 ? 1 : -1;
                boundZ = (lowZ + (cz + (dz > 0 ? 1 : 0)) * CellStep - oz) / dz;
                spanZ = CellStep / Mathf.Abs(dz);
            }

            // Starts at length, so hits beyond the allowed length are rejected by the comparison
            // below.
            float best = length;
            bool hit = false;
            int bestAt = -1;
            int serial = Mark();
            var points = vertices;
            var corner = index;
            var grid = cellStart;
            var list = cellList;
            var stamp = seen;
            var lowerY = triMinY;
            var higherY = triMaxY;
            int gx = gridX, gy = gridY, gz = gridZ;
            // Height band for a ray with no y component. Only triangles whose y span reaches
            // within EdgeSlack of the ray's height can be met.
            float rayBelow = oy - EdgeSlack, rayAbove = oy + EdgeSlack;

            while (true)
            {
                int cell = (cy * gz + cz) * gx + cx;
                int first = grid[cell], last = grid[cell + 1];
                for (int i = first; i < last; i++)
                {
                    ushort t = list[i];
                    // Triangles at index below or later are skipped before stamping. This limits
                    // the test to the first block of triangles, such as the trunk when StemCount
                    // is passed.
                    if (stamp[t] == serial || t >= below) continue;
                    stamp[t] = serial;
                    // A level ray can only meet triangles whose height span holds its own height.
                    if (parallelY && (lowerY[t] > rayAbove || higherY[t] < rayBelow)) continue;
                    int a = t * 3;
                    Vector3 pa = points[corner[a]], pb = points[corner[a + 1]], pc = points[corner[a + 2]];
                    if (!Meets(from, direction, pa, pb, pc, out float hitAt)) continue;
                    // Equal distances replace the earlier hit, so among exact ties the triangle
                    // tested last wins.
                    if (hitAt > best) continue;
                    best = hitAt;
                    hit = true;
                    bestAt = t;
                }

                // Steps across the nearest wall. The axis with the smallest bound is crossed
                // first.
                if (boundX <= boundY && boundX <= boundZ)
                {
                    // A hit nearer than this cell's wall cannot be beaten by later cells: any
                    // triangle reaching closer was listed here too. The walk stops.
                    if (hit && best <= boundX) break;
                    if (boundX > exit) break;
                    cx += stepX;
                    if (cx < 0 || cx >= gx) break;
                    boundX += spanX;
                }
                else if (boundY <= boundZ)
                {
                    if (hit && best <= boundY) break;
                    if (boundY > exit) break;
                    cy += stepY;
                    if (cy < 0 || cy >= gy) break;
                    boundY += spanY;
                }
                else
                {
                    if (hit && best <= boundZ) break;
                    if (boundZ > exit) break;
                    cz += stepZ;
                    if (cz < 0 || cz >= gz) break;
                    boundZ += spanZ;
                }
            }
            // The normal comes from the hit triangle's winding, then is turned to face against the
            // ray, so it points back toward the ray's origin side.
            if (!hit) return false;

            distance = best;
            int d = bestAt * 3;
            Vector3 perimeter0 = points[corner[d]], perimeter1 = points[corner[d + 1]], perimeter2 = points[corner[d + 2]];
            normal = Vector3.Cross(perimeter1 - perimeter0, perimeter2 - perimeter0).normalized;
            if (Vector3.Dot(normal, direction) > 0f) normal = -normal;
            return true;
        }

        /// <summary>
        /// Möller–Trumbore. along is the determinant, across and down are the barycentric
        /// coordinates, and distance is the ray parameter. With corners (0,0,0), (1,0,0) and
        /// (0,1,0), and a ray from (0.25,0.25,1) along (0,0,-1), it gives 1 for along, 0.25 for
        /// across, 0.25 for down and a distance of 1.
        /// </summary>
        private static bool Meets(Vector3 from, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            distance = 0f;
            Vector3 near = b - a, far = c - a;
            Vector3 front = Vector3.Cross(direction, far);
            float along = Vector3.Dot(near, front);
            // A determinant this close to zero means the ray runs in the triangle's plane. It
            // counts as a miss.
            if (along > -1e-12f && along < 1e-12f) return false;
            float scale = 1f / along;
            Vector3 standoff = from - a;
            float across = Vector3.Dot(standoff, front) * scale;
            // The barycentric bounds are widened by EdgeSlack, so a hit exactly on an edge or
            // corner is kept.
            if (across < -EdgeSlack || across > 1f + EdgeSlack) return false;
            Vector3 side = Vector3.Cross(standoff, near);
            float down = Vector3.Dot(direction, side) * scale;
            if (down < -EdgeSlack || across + down > 1f + EdgeSlack) return false;
            distance = Vector3.Dot(far, side) * scale;
            // Hits behind the origin are rejected; a hit at the origin itself counts.
            return distance >= 0f;
        }

        /// <summary>The shell's own surface at a height: the wall a ray travelling inward meets first.</summary>
        public bool Outer(float bearing, float y, out Vector3 point, out Vector3 normal)
        {
            normal = point = default;
            // Works only from 0 to Top, since the spine from AxisAt is clamped there.
            if (!Usable || y < 0f || y > Top) return false;
            Vector2 spine = AxisAt(y);
            var outward = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
            // The bearing is in radians from +x toward +z, matching BearingOf. The ray starts
            // reach metres out, past every trunk triangle, and runs inward for reach metres, so it
            // ends at the spine and tests only the first StemCount triangles.
            Vector3 outside = new Vector3(spine.x, y, spine.y) + outward * reach;
            if (!Ray(outside, -outward, reach, out float distance, out normal, StemCount))
                return false;
            point = outside - outward * distance;
            return true;
        }

        /// <summary>
        /// The three decoded corners of triangle t in stored winding. It decodes first, so it works
        /// before any other query has run.
        /// </summary>
        public void Corners(int t, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            Decode();
            a = vertices[index[t * 3]];
            b = vertices[index[t * 3 + 1]];
            c = vertices[index[t * 3 + 2]];
        }

        /// <summary>
        /// Two piece ends within this many metres count as joined. It is also the cell size of the
        /// hash used to find nearby ends.
        /// </summary>
        private const float RingJoin = 0.004f;
        private const int CutsKept = 64;
        /// <summary>
        /// Per-thread ring buffer of recent cuts as mesh, exact height and rings. Rings hands back
        /// the same BarkRing objects on every hit, so callers on one thread share ring instances.
        /// </summary>
        [ThreadStatic] private static (BarkMesh, float, BarkRing[])[] cutsKept;
        [ThreadStatic] private static int cutNext;
        /// <summary>
        /// Per-thread scratch for Cut and InsideCut. It is enlarged by Grow and reinitialised by
        /// each call, never shrunk.
        /// </summary>
        [ThreadStatic] private static List<Vector2> cutFrom;
        [ThreadStatic] private static List<Vector2> cutTo;
        [ThreadStatic] private static List<Vector3> cutNormals;
        [ThreadStatic] private static int[] cutParent;
        [ThreadStatic] private static int[] cutHead;
        [ThreadStatic] private static int[] cutCellX;
        [ThreadStatic] private static int[] cutCellZ;
        [ThreadStatic] private static int[] cutEndNext;
        [ThreadStatic] private static int[] cutRingOf;
        [ThreadStatic] private static bool[] cutMet;
        [ThreadStatic] private static bool[] cutCross;
        [ThreadStatic] private static bool[] cutOpen;
        [ThreadStatic] private static bool[] cutOdd;

        /// <summary>
        /// The rings the shell's own triangles make where they cross one height, each loop
        /// joined from its pieces; the last few cuts are kept per thread.
        /// </summary>
        public void Rings(float y, List<BarkRing> into)
        {
            into.Clear();
            // Above WoodTop + KeepBeyond no kept triangle reaches, so nothing is cut.
            if (!Usable || y < 0f || y > WoodTop + KeepBeyond) return;
            var kept = cutsKept ?? (cutsKept = new (BarkMesh, float, BarkRing[])[CutsKept]);
            // Matches on the same mesh and the bitwise-equal height only. Any other height,
            // however close, is cut afresh.
            foreach ((BarkMesh mesh, float height, BarkRing[] rings) in kept)
                if (ReferenceEquals(mesh, this) && height == y)
                {
                    into.AddRange(rings);
                    return;
                }
            // into was cleared first, so it holds exactly this height's rings. The cache stores a
            // copy of the list in the next slot, overwriting the oldest of the 64.
            Cut(y, into);
            kept[cutNext] = (this, y, into.ToArray());
            cutNext = (cutNext + 1) % CutsKept;
        }

        /// <summary>
        /// Whether a point lies inside the shell's cut at its own height: behind the nearest
        /// piece's face, or inside a closed ring the point's crossing count marks as odd.
        /// </summary>
        public bool InsideCut(Vector3 stage)
        {
            if (!Usable || stage.y < 0f || stage.y > WoodTop + KeepBeyond) return false;
            Decode();
            // The cut plane sits CellSlack above the asked height, just as in Cut, so the two
            // agree on which triangles a height crosses.
            int row = Along(stage.y, gridMin.y, gridY);
            float cut = stage.y + CellSlack;
            var self = new Vector2(stage.x, stage.z);
            var starts = cutFrom ?? (cutFrom = new List<Vector2>());
            var ends = cutTo ?? (cutTo = new List<Vector2>());
            // An end id is the piece number times two plus 0 for the start or 1 for the end. For
            // example, id 5 is the end of piece 2.
            Vector2 EndOf(int id) => (id & 1) != 0 ? ends[id >> 1] : starts[id >> 1];
            starts.Clear();
            ends.Clear();
            var best = float.PositiveInfinity;
            var near = self;
            var winding = Vector3.zero;
            bool crossing = false;
            int first = rowStart[row], last = rowStart[row + 1];
            // One crossing flag per candidate piece. Its size is the row's triangle count, which
            // is at least the number of pieces.
            var parity = Grow(ref cutCross, last - first);
            for (int i = first; i < last; i++)
            {
                ushort t = rowList[i];
                if (cut < triMinY[t] || cut > triMaxY[t]) continue;
                int a = t * 3;
                Vector3 c = vertices[index[a]];
                Vector3 n = vertices[index[a + 1]];
                Vector3 j = vertices[index[a + 2]];
                if (!BarkShell.Cut(c, n, j, cut, out Vector2 s, out Vector2 e)) continue;
                Vector3 cross = Vector3.Cross(n - c, j - c);
                if (cross.sqrMagnitude < 1e-20f) continue;
                int id = starts.Count;
                starts.Add(s);
                ends.Add(e);
                Vector2 span = e - s;
                float span2 = span.sqrMagnitude;
                // Projects the point onto the piece and clamps to its ends. A piece of near-zero
                // length uses its start.
                float amount = span2 > 1e-12f ? Mathf.Clamp01(Vector2.Dot(self - s, span) / span2) : 0f;
                Vector2 nearHere = s + span * amount;
                float far = (nearHere - self).sqrMagnitude;
                // Remembers the unnormalised normal of the nearest piece's triangle. Its
                // horizontal part decides which side of that piece counts as inside.
                if (far < best) { best = far; near = nearHere; winding = cross; }
                // Crossing test for a ray from the point along +x in the x–z plane: the piece must
                // straddle the point's z, and the crossing must lie to its right.
                bool across = s.y > self.y != e.y > self.y
                    && s.x + (self.y - s.y) / (e.y - s.y) * (e.x - s.x) > self.x;
                parity[id] = across;
                if (across) crossing = true;
            }
            int pieces = starts.Count;
            if (pieces == 0) return false;
            winding = winding.normalized;
            // A point on or behind the nearest piece's face, against the normal's horizontal part,
            // is inside at once.
            if (Vector2.Dot(self - near, new Vector2(winding.x, winding.z)) <= 0f) return true;
            // Without any crossing, the point cannot lie inside a closed ring, so no loop joining
            // is needed.
            if (!crossing) return false;
            var sets = Grow(ref cutParent, pieces);
            for (int i = 0; i < pieces; i++) sets[i] = i;
            // The hash table size is a power of two and at least four times the piece count, so
            // linear probing always finds a free slot. For 10 pieces it grows 16, 32, 64.
            int slots = 16;
            while (slots < 4 * pieces) slots <<= 1;
            var head = Grow(ref cutHead, slots);
            var column = Grow(ref cutCellX, slots);
            var deck = Grow(ref cutCellZ, slots);
            // Union–find with path halving: every step on the way to the root points a node at its
            // grandparent.
            int Find(int a) { while (sets[a] != a) a = sets[a] = sets[sets[a]]; return a; }
            int Slot(int inX, int inZ)
            {
                // Hashes the cell coordinates into the table and probes linearly until it finds
                // that cell's slot or an empty one.
                int at = ((inX * 73856093) ^ (inZ * 19349663)) & (slots - 1);
                while (head[at] != -1 && (column[at] != inX || deck[at] != inZ))
                    at = (at + 1) & (slots - 1);
                return at;
            }
            for (int i = 0; i < slots; i++) head[i] = -1;
            var next = Grow(ref cutEndNext, 2 * pieces);
            var meets = Grow(ref cutMet, 2 * pieces);
            Array.Clear(meets, 0, 2 * pieces);
            for (int e = 0; e < 2 * pieces; e++)
            {
                Vector2 end = EndOf(e);
                int p = e >> 1;
                int jx = Mathf.FloorToInt(end.x / RingJoin);
                int jz = Mathf.FloorToInt(end.y / RingJoin);
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        int o = head[Slot(jx + x, jz + z)];
                        while (o != -1)
                        {
                            // Any end in the 3×3 neighbouring cells joins its piece's set,
                            // whatever the distance, including the piece's own other end.
                            sets[Find(o >> 1)] = Find(p);
                            // An end counts as met only when a different piece's end lies within
                            // RingJoin.
                            if ((o >> 1) != p && (EndOf(o) - end).sqrMagnitude <= RingJoin * RingJoin)
                                meets[e] = meets[o] = true;
                            o = next[o];
                        }
                    }
                int slot = Slot(jx, jz);
                if (head[slot] == -1) { column[slot] = jx; deck[slot] = jz; }
                // Ends in one hash cell form a chain through next, newest first. head holds -1 for
                // an empty slot.
                next[e] = head[slot];
                head[slot] = e;
            }

            var through = Grow(ref cutOpen, pieces);
            var odd = Grow(ref cutOdd, pieces);
            Array.Clear(through, 0, pieces);
            Array.Clear(odd, 0, pieces);
            for (int i = 0; i < pieces; i++)
            {
                int k = Find(i);
                // A set with any piece missing a partner at either end is open. Its crossings are
                // not used for the inside test.
                if (!(meets[2 * i] && meets[2 * i + 1])) through[k] = true;
                // Each crossing flips the set's parity. An odd number of crossings of a closed
                // loop puts the point inside it.
                if (parity[i]) odd[k] = !odd[k];
            }
            for (int i = 0; i < pieces; i++)
                if (sets[i] == i && !through[i] && odd[i]) return true;
            return false;
        }

        /// <summary>
        /// Gathers one segment and one unit normal per triangle crossing the plane. It joins them
        /// into sets as InsideCut does and appends one BarkRing per set to into, with the height y.
        /// </summary>
        private void Cut(float y, List<BarkRing> into)
        {
            Decode();
            int row = Along(y, gridMin.y, gridY);
            float cut = y + CellSlack;
            var starts = cutFrom ?? (cutFrom = new List<Vector2>());
            var ends = cutTo ?? (cutTo = new List<Vector2>());
            var winding = cutNormals ?? (cutNormals = new List<Vector3>());
            starts.Clear();
            ends.Clear();
            winding.Clear();
            for (int i = rowStart[row], last = rowStart[row + 1]; i < last; i++)
            {
                ushort t = rowList[i];
                if (cut < triMinY[t] || cut > triMaxY[t]) continue;
                int a = t * 3;
                Vector3 c = vertices[index[a]];
                Vector3 n = vertices[index[a + 1]];
                Vector3 j = vertices[index[a + 2]];
                if (!BarkShell.Cut(c, n, j, cut, out Vector2 s, out Vector2 e)) continue;
                Vector3 cross = Vector3.Cross(n - c, j - c);
                if (cross.sqrMagnitude < 1e-20f) continue;
                starts.Add(s);
                ends.Add(e);
                winding.Add(cross.normalized);
            }
            int pieces = starts.Count;
            if (pieces == 0) return;

            var sets = Grow(ref cutParent, pieces);
            for (int i = 0; i < pieces; i++) sets[i] = i;
            int slots = 16;
            while (slots < 4 * pieces) slots <<= 1;
            var head = Grow(ref cutHead, slots);
            var column = Grow(ref cutCellX, slots);
            var deck = Grow(ref cutCellZ, slots);
            int Find(int a) { while (sets[a] != a) a = sets[a] = sets[sets[a]]; return a; }
            int Slot(int inX, int inZ)
            {
                int at = ((inX * 73856093) ^ (inZ * 19349663)) & (slots - 1);
                while (head[at] != -1 && (column[at] != inX || deck[at] != inZ))
                    at = (at + 1) & (slots - 1);
                return at;
            }
            Vector2 EndOf(int id) => (id & 1) != 0 ? ends[id >> 1] : starts[id >> 1];
            for (int i = 0; i < slots; i++) head[i] = -1;
            var next = Grow(ref cutEndNext, 2 * pieces);
            var meets = Grow(ref cutMet, 2 * pieces);
            Array.Clear(meets, 0, 2 * pieces);
            for (int e = 0; e < 2 * pieces; e++)
            {
                Vector2 end = EndOf(e);
                int p = e >> 1;
                int jx = Mathf.FloorToInt(end.x / RingJoin);
                int jz = Mathf.FloorToInt(end.y / RingJoin);
                for (int x = -1; x <= 1; x++)
                    for (int z = -1; z <= 1; z++)
                    {
                        int o = head[Slot(jx + x, jz + z)];
                        while (o != -1)
                        {
                            sets[Find(o >> 1)] = Find(p);
                            if ((o >> 1) != p && (EndOf(o) - end).sqrMagnitude <= RingJoin * RingJoin)
                                meets[e] = meets[o] = true;
                            o = next[o];
                        }
                    }
                int slot = Slot(jx, jz);
                if (head[slot] == -1) { column[slot] = jx; deck[slot] = jz; }
                next[e] = head[slot];
                head[slot] = e;
            }

            // Maps each set root to its ring's position in into. Rings are created in the order of
            // their lowest-numbered piece.
            var owner = Grow(ref cutRingOf, pieces);
            for (int i = 0; i < pieces; i++) owner[i] = -1;
            int first = into.Count;
            for (int i = 0; i < pieces; i++)
            {
                int k = Find(i);
                if (owner[k] < 0)
                {
                    owner[k] = into.Count;
                    into.Add(new BarkRing { Y = y });
                }
                BarkRing ring = into[owner[k]];
                ring.Add(starts[i], ends[i], winding[i]);
                // A ring with any unmatched piece end is marked open; the others stay as BarkRing
                // makes them.
                if (!meets[2 * i] || !meets[2 * i + 1]) ring.Open = true;
            }
            for (int i = first; i < into.Count; i++) into[i].Finish();
        }

        /// <summary>
        /// Makes the array at least count long, at least doubling when it grows. The old contents
        /// are not copied, so every caller initialises what it reads. For example, length 16 and
        /// count 20 give a new array of 32.
        /// </summary>
        private static T[] Grow<T>(ref T[] array, int count)
        {
            if (array == null || array.Length < count)
                array = new T[Math.Max(count, 2 * (array?.Length ?? 0))];
            return array;
        }

        /// <summary>
        /// Shared across all meshes and threads, oldest first. Every access holds its lock, and it
        /// bounds how many levels exist at once.
        /// </summary>
        private static readonly Queue<(BarkMesh mesh, int k)> levelsMade = new();
        [ThreadStatic] private static List<BarkRing> ringsNear;

        /// <summary>
        /// Nearest first; among rings equally near, the one with more perimeter.
        /// </summary>
        public BarkRing RingNear(float y, Vector2 near, float within = float.PositiveInfinity)
        {
            // Per-thread list, filled through the Rings cache and cleared before returning.
            ringsNear ??= new List<BarkRing>();
            Rings(y, ringsNear);
            BarkRing best = null;
            float bar = within;
            foreach (BarkRing ring in ringsNear)
            {
                float distance = ring.Distance(near);
                if (distance > bar) continue;
                // A ring exactly at within is never taken. Among equal distances, a later ring
                // replaces the best only if it has more perimeter.
                if (distance == bar && (best == null || ring.Perimeter <= best.Perimeter)) continue;
                best = ring;
                bar = distance;
            }
            ringsNear.Clear();
            return best;
        }

        /// <summary>Whether the levels <see cref="MakeLevels"/> would cut between two heights are made.</summary>
        public bool LevelsMade(float low, float high)
        {
            Level[] made = levels;
            if (made == null || !Usable) return false;
            int first = Mathf.Max(0, Mathf.FloorToInt(low / LevelStep));
            // Checks one level past the upper height, since Blend also reads level k + 1.
            int last = Mathf.Min(made.Length - 1, Mathf.FloorToInt(Mathf.Min(high, WoodTop) / LevelStep) + 1);
            for (int k = first; k <= last; k++)
                if (Volatile.Read(ref made[k]) == null) return false;
            return true;
        }

        /// <summary>Cuts the levels between two heights ahead of their use.</summary>
        public void MakeLevels(float low, float high)
        {
            if (!Usable) return;
            int first = Mathf.Max(0, Mathf.FloorToInt(low / LevelStep));
            // The last index is not clamped here; LevelAt returns null for indices beyond the
            // array.
            int last = Mathf.FloorToInt(Mathf.Min(high, WoodTop) / LevelStep) + 1;
            for (int k = first; k <= last; k++)
                LevelAt(k);
        }

        /// <summary>Forget what <see cref="MakeLevels"/> made, oldest first.</summary>
        public static void ForgetLevels()
        {
            // Clears every queued slot on every mesh. The level arrays stay, so later reads cut
            // again.
            lock (levelsMade)
                while (levelsMade.Count > 0)
                {
                    (BarkMesh mesh, int k) = levelsMade.Dequeue();
                    Volatile.Write(ref mesh.levels[k], null);
                }
        }

        /// <summary>
        /// Height step of the kept levels, metres; at most <see cref="LevelsKept"/> levels are
        /// kept at once across all meshes, the oldest forgotten first.
        /// </summary>
        public const float LevelStep = 0.005f;
        private const int LevelsKept = 768;
        /// <summary>
        /// Slot k holds the cut at k * LevelStep. It is allocated on the first LevelAt call and
        /// filled lazily.
        /// </summary>
        [NonSerialized] private Level[] levels;
        /// <summary>
        /// One cut height's rings, each with its x–z bounding box: x and y hold the minimum x and
        /// z, z and w hold the maximum x and z.
        /// </summary>
        private sealed class Level
        {
            public BarkRing[] Rings;
            public Vector4[] Boxes;

            /// <summary>
            /// Finds the ring nearest the point within the given distance, using the same tie rule
            /// as RingNear. When nothing qualifies, distance comes back equal to within.
            /// </summary>
            public BarkRing Near(Vector2 near, float within, out float distance)
            {
                BarkRing best = null;
                float bar = within;
                for (int i = 0; i < Rings.Length; i++)
                {
                    Vector4 b = Boxes[i];
                    // Distance from the point to the box on each axis, zero when inside. It is a
                    // lower bound that skips rings too far off before the exact test.
                    float dx = Mathf.Max(0f, Mathf.Max(b.x - near.x, near.x - b.z));
                    float dz = Mathf.Max(0f, Mathf.Max(b.y - near.y, near.y - b.w));
                    if (dx * dx + dz * dz > bar * bar) continue;
                    BarkRing ring = Rings[i];
                    // A point inside the box and inside the ring is at distance 0. Otherwise the
                    // exact distance comes from the ring's nearest point.
                    float far = dx == 0f && dz == 0f && ring.Contains(near)
                        ? 0f : (ring.Nearest(near, out _, out _) - near).magnitude;
                    if (far > bar) continue;
                    if (far == bar && (best == null || ring.Perimeter <= best.Perimeter)) continue;
                    best = ring;
                    bar = far;
                }
                distance = bar;
                return best;
            }
        }

        /// <summary>
        /// The level at one step, cut out if it has not already been, each ring with its box.
        /// </summary>
        private Level LevelAt(int k)
        {
            // Only one array is ever installed. A thread that loses the compare-exchange drops its
            // own and uses the winner's. The size is floor((WoodTop + 0.3) / 0.005) + 1 slots.
            if (levels == null)
                Interlocked.CompareExchange(ref levels, new Level[Mathf.FloorToInt((WoodTop + KeepBeyond) / LevelStep) + 1], null);
            Level[] made = levels;
            if (k < 0 || k >= made.Length) return null;
            Level level = Volatile.Read(ref made[k]);
            if (level != null) return level;

            var rings = new List<BarkRing>();
            Cut(k * LevelStep, rings);
            var boxes = new Vector4[rings.Count];
            for (int i = 0; i < rings.Count; i++)
            {
                var box = new Vector4(float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity);
                // The box covers every piece start and end of the ring.
                foreach (List<Vector2> ends in new[] { rings[i].From, rings[i].To })
                    foreach (Vector2 p in ends)
                        box = new Vector4(Mathf.Min(box.x, p.x), Mathf.Min(box.y, p.y), Mathf.Max(box.z, p.x), Mathf.Max(box.w, p.y));
                boxes[i] = box;
            }
            level = new Level { Rings = rings.ToArray(), Boxes = boxes };
            // Publishes only if the slot is still empty. A thread that loses returns the other
            // level and queues nothing, so each made level is queued once.
            Level other = Interlocked.CompareExchange(ref made[k], level, null);
            if (other != null) return other;
            // Queues the new level and forgets the oldest ones across all meshes once more than
            // 768 are kept. A forgotten slot is cut again on its next use.
            lock (levelsMade)
            {
                levelsMade.Enqueue((this, k));
                while (levelsMade.Count > LevelsKept)
                {
                    (BarkMesh mesh, int old) = levelsMade.Dequeue();
                    Volatile.Write(ref mesh.levels[old], null);
                }
            }
            return level;
        }

        /// <summary>
        /// The two neighbouring levels' rings at one height and point, blended rather than chosen.
        /// </summary>
        public bool Blend(float y, Vector2 near, float within, out BarkRingBlend blend)
        {
            blend = default;
            if (!Usable || y < 0f || y > WoodTop) return false;
            // For y = 0.0123, y / 0.005 = 2.46, so k is 2 and t is 0.46, and the levels at 0.010 m
            // and 0.015 m are read.
            int k = Mathf.FloorToInt(y / LevelStep);
            float t = Mathf.Clamp01(y / LevelStep - k);
            float below = 0f, above = 0f;
            BarkRing a = LevelAt(k)?.Near(near, within, out below);
            // When y falls exactly on a level, t is 0 and only that level is read.
            BarkRing b = t > 0f ? LevelAt(k + 1)?.Near(near, within, out above) : null;
            if (a == null && b == null) return false;
            // When both levels find a ring, one clearly nearer the point wins alone.
            if (a != null && b != null)
            {
                // A gap over 0.01 m decides. For example, 0.005 against 0.02 drops the upper ring,
                // while 0.01 against 0.015 keeps both.
                if (above > below + 0.01f) b = null;
                else if (below > above + 0.01f) a = null;
            }
            blend = new BarkRingBlend(a, b, t);
            return true;
        }

        /// <summary>The bearing of a point on the surface about its own spine.</summary>
        public float BearingOf(Vector3 point)
        {
            // Uses the spine at the point's own height, with the same angle convention as Outer,
            // so Outer at this bearing and height meets the surface near the point again.
            Vector2 spine = AxisAt(point.y);
            return Mathf.Atan2(point.z - spine.y, point.x - spine.x);
        }

        /// <summary>
        /// How far past the best distance a triangle still counts as a tie, metres.
        /// </summary>
        private const float TieMeters = 1e-5f;

        /// <summary>The scan's own buffer, one per thread.</summary>
        [ThreadStatic] private static List<(float d2, int t, Vector3 p)> ties;

        /// <summary>The squared distance up to which a triangle ties with the best so far.</summary>
        public static float TieHigh(float best)
        {
            // Works on the distance rather than its square. A best of 0.0004, which is 0.02 m,
            // gives (0.02001)², about 0.0004004.
            float bar = Mathf.Sqrt(best) + TieMeters;
            return bar * bar;
        }

        /// <summary>
        /// Finds the nearest surface point within within metres, the normal of the chosen triangle,
        /// and a distance signed by the side of that normal the point lies on. It searches the
        /// point's own cell first, then shells of cells outward.
        /// </summary>
        public bool Closest(Vector3 point, float within, out Vector3 on, out Vector3 normal, out float signed)
        {
            on = normal = default;
            signed = 0f;
            if (!Usable) return false;
            Decode();

            // A point farther than this from the grid box on any axis cannot have a surface within
            // reach, so the call returns at once.
            float tolerance = within + TieMeters;
            float px = point.x, py = point.y, pz = point.z;
            float gx = gridMin.x, gy = gridMin.y, gz = gridMin.z;
            int nx = gridX, ny = gridY, nz = gridZ;
            Vector3 high = gridMin + new Vector3(nx, ny, nz) * CellStep;
            if (px < gx - tolerance || py < gy - tolerance || pz < gz - tolerance ||
                px > high.x + tolerance || py > high.y + tolerance || pz > high.z + tolerance)
                return false;

            // prune is the squared tie bound: entries up to it are kept as ties, and whole cells
            // beyond it are skipped.
            float bestD2 = within * within;
            float prune = TieHigh(bestD2);
            // The box around the point on each axis. Triangles lying wholly outside it on x, y or
            // z are rejected before the exact test, and the box shrinks with every better find.
            float margin = tolerance + EdgeSlack;
            float boxX0 = px - margin, boxX1 = px + margin;
            float boxY0 = py - margin, boxY1 = py + margin;
            float boxZ0 = pz - margin, boxZ1 = pz + margin;
            bool found = false;
            var keep = ties ?? (ties = new List<(float d2, int t, Vector3 p)>());
            keep.Clear();

            int cx0 = Along(px - tolerance, gx, nx), cx1 = Along(px + tolerance, gx, nx);
            int cy0 = Along(py - tolerance, gy, ny), cy1 = Along(py + tolerance, gy, ny);
            int cz0 = Along(pz - tolerance, gz, nz), cz1 = Along(pz + tolerance, gz, nz);
            int ox = Along(px, gx, nx), oy = Along(py, gy, ny), oz = Along(pz, gz, nz);

            var points = vertices;
            var corner = index;
            int[] grid = cellStart;
            ushort[] list = cellList;
            float[] lowerY = triMinY, higherY = triMaxY;

            // The point's own cell comes first, because an early close find shrinks prune and the
            // box before any other cell is read.
            int first = (oy * nz + oz) * nx + ox;
            {
                int start = grid[first], stop = grid[first + 1];
                for (int i = start; i < stop; i++)
                {
                    ushort t = list[i];
                    // The y span check uses the precomputed per-triangle bounds, so no vertex is
                    // read for triangles out of height.
                    if (lowerY[t] > boxY1 || higherY[t] < boxY0) continue;
                    int a = t * 3;
                    Vector3 pa = points[corner[a]], pb = points[corner[a + 1]], pc = points[corner[a + 2]];
                    if (pa.x > boxX1 && pb.x > boxX1 && pc.x > boxX1) continue;
                    if (pa.x < boxX0 && pb.x < boxX0 && pc.x < boxX0) continue;
                    if (pa.z > boxZ1 && pb.z > boxZ1 && pc.z > boxZ1) continue;
                    if (pa.z < boxZ0 && pb.z < boxZ0 && pc.z < boxZ0) continue;
                    Vector3 near = ClosestOnTriangle(point, pa, pb, pc);
                    float d2 = (point - near).sqrMagnitude;
                    if (d2 > prune) continue;
                    keep.Add((d2, t, near));
                    if (d2 < bestD2)
                    {
                        bestD2 = d2;
                        prune = TieHigh(bestD2);
                        margin = Mathf.Sqrt(bestD2) + TieMeters + EdgeSlack;
                        boxX0 = px - margin; boxX1 = px + margin;
                        boxY0 = py - margin; boxY1 = py + margin;
                        boxZ0 = pz - margin; boxZ1 = pz + margin;
                    }
                    found = true;
                }
            }

            // A find in the point's own cell nearer than any of its walls ends the search there.
            bool search = true;
            if (found)
            {
                // Shortest distance from the point to any wall of its own cell, less TieMeters. If
                // even that exceeds the tie bound, no other cell can hold anything as near.
                float gap = Mathf.Min(
                    Mathf.Min(px - (gx + ox * CellStep), gx + (ox + 1) * CellStep - px),
                    Mathf.Min(Mathf.Min(py - (gy + oy * CellStep), gy + (oy + 1) * CellStep - py),
                              Mathf.Min(pz - (gz + oz * CellStep), gz + (oz + 1) * CellStep - pz)))
                    - TieMeters;
                if (gap > 0f && gap * gap > prune) search = false;
            }
            if (search)
            {
                // How many cells the search range reaches from the point's own cell along any
                // axis.
                int reach = Mathf.Max(Mathf.Max(ox - cx0, cx1 - ox), Mathf.Max(Mathf.Max(oy - cy0, cy1 - oy), Mathf.Max(oz - cz0, cz1 - oz)));
                if (reach >= 1)
                {
                    int serial = Mark();
                    var stamp = seen;

                    {
                        int start = grid[first], stop = grid[first + 1];
                        // Stamps the own-cell triangles so the outer shells skip them instead of
                        // testing them twice.
                        for (int i = start; i < stop; i++) stamp[list[i]] = serial;
                    }

                    // Shells of cells outward from the point's own, until one lies wholly beyond the best.
                    for (int layer = 1; layer <= reach; layer++)
                    {
                        if (found && layer >= 2)
                        {
                            // Every cell of shell L is at least (L - 1) cell widths from the
                            // point. Once that exceeds the tie bound, no further shell can
                            // contribute.
                            float edge = (layer - 1) * CellStep - TieMeters;
                            if (edge > 0f && edge * edge > prune) break;
                        }

                        int yLow = Mathf.Max(cy0, oy - layer), yHigh = Mathf.Min(cy1, oy + layer);
                        int zLow = Mathf.Max(cz0, oz - layer), zHigh = Mathf.Min(cz1, oz + layer);
                        int xLow = Mathf.Max(cx0, ox - layer), xHigh = Mathf.Min(cx1, ox + layer);

                        for (int y = yLow; y <= yHigh; y++)
                        {
                            float bandFloor = gy + y * CellStep, bandRoof = bandFloor + CellStep;
                            // Distance from the point to this row of cells along y, less TieMeters
                            // and floored at 0. It is a lower bound that skips the whole row when
                            // already too far.
                            float gapY = py < bandFloor ? bandFloor - py : (py > bandRoof ? py - bandRoof : 0f);
                            gapY = gapY > TieMeters ? gapY - TieMeters : 0f;
                            float gapY2 = gapY * gapY;
                            if (gapY2 > prune) continue;
                            // On the top or bottom face of the shell, every cell is new. Elsewhere
                            // only cells on the x or z faces are.
                            bool firstBand = y == oy - layer || y == oy + layer;

                            for (int z = zLow; z <= zHigh; z++)
                            {
                                float columnFloor = gz + z * CellStep, columnRoof = columnFloor + CellStep;
                                float gapZ = pz < columnFloor ? columnFloor - pz : (pz > columnRoof ? pz - columnRoof : 0f);
                                gapZ = gapZ > TieMeters ? gapZ - TieMeters : 0f;
                                float gapYZ = gapY2 + gapZ * gapZ;
                                if (gapYZ > prune) continue;
                                bool firstColumns = firstBand || z == oz - layer || z == oz + layer;
                                int row = (y * nz + z) * nx;

                                for (int x = xLow; x <= xHigh; x++)
                                {
                                    // Cells inside the shell were covered by earlier shells, so x
                                    // jumps to the far face. For ox = 5 and layer 1 on an inner
                                    // row, x runs 4, then 5 jumps to 6.
                                    if (!firstColumns && x != ox - layer && x != ox + layer) { x = ox + layer - 1; continue; }
                                    int cell = row + x;
                                    int start = grid[cell], stop = grid[cell + 1];
                                    if (start == stop) continue;
                                    float wallFloor = gx + x * CellStep, wallRoof = wallFloor + CellStep;
                                    float gapX = px < wallFloor ? wallFloor - px : (px > wallRoof ? px - wallRoof : 0f);
                                    gapX = gapX > TieMeters ? gapX - TieMeters : 0f;
                                    if (gapYZ + gapX * gapX > prune) continue;
                                    for (int i = start; i < stop; i++)
                                    {
                                        ushort t = list[i];
                                        if (stamp[t] == serial) continue;
                                        stamp[t] = serial;
                                        if (lowerY[t] > boxY1 || higherY[t] < boxY0) continue;
                                        int a = t * 3;
                                        Vector3 pa = points[corner[a]], pb = points[corner[a + 1]], pc = points[corner[a + 2]];
                                        if (pa.x > boxX1 && pb.x > boxX1 && pc.x > boxX1) continue;
                                        if (pa.x < boxX0 && pb.x < boxX0 && pc.x < boxX0) continue;
                                        if (pa.z > boxZ1 && pb.z > boxZ1 && pc.z > boxZ1) continue;
                                        if (pa.z < boxZ0 && pb.z < boxZ0 && pc.z < boxZ0) continue;
                                        Vector3 near = ClosestOnTriangle(point, pa, pb, pc);
                                        float d2 = (point - near).sqrMagnitude;
                                        if (d2 > prune) continue;
                                        keep.Add((d2, t, near));
                                        if (d2 < bestD2)
                                        {
                                            bestD2 = d2;
                                            prune = TieHigh(bestD2);
                                            margin = Mathf.Sqrt(bestD2) + TieMeters + EdgeSlack;
                                            boxX0 = px - margin; boxX1 = px + margin;
                                            boxY0 = py - margin; boxY1 = py + margin;
                                            boxZ0 = pz - margin; boxZ1 = pz + margin;
                                        }
                                        found = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (!found) return false;

            // Among the ties, the triangle whose own plane lies most squarely across the offset
            // gives the normal; equal ones go to the lower triangle index.
            int chosen = -1;
            float chosenError = -1f;
            Vector3 chosenNormal = default;
            // Ties are every kept entry still within the final bound. Among them, the triangle
            // whose unit normal lies most nearly along the offset to the point wins; on equal
            // scores, the lower index.
            for (int i = 0; i < keep.Count; i++)
            {
                (float d2, int t, Vector3 near) = keep[i];
                // Entries kept before the bound tightened can lie beyond the final tie bound and
                // are skipped here.
                if (d2 > prune) continue;
                int a = t * 3;
                Vector3 va = points[corner[a]], vb = points[corner[a + 1]], vc = points[corner[a + 2]];
                Vector3 n = Vector3.Cross(vb - va, vc - va).normalized;
                float error = Mathf.Abs(Vector3.Dot(point - near, n));
                if (chosen >= 0 && (error < chosenError || (error == chosenError && t > keep[chosen].t)))
                    continue;
                chosen = i;
                chosenError = error;
                chosenNormal = n;
            }

            on = keep[chosen].p;
            normal = chosenNormal;
            float distance = Mathf.Sqrt(bestD2);
            // Positive when the point lies on the side the chosen normal faces, negative behind
            // it. The size is the best distance found.
            signed = Vector3.Dot(point - on, normal) >= 0f ? distance : -distance;
            return true;
        }

        /// <summary>
        /// Closest point on a triangle by region tests: the three corner regions, then the three
        /// edges, then the face by barycentric weights. For corners (0,0,0), (1,0,0) and (0,1,0)
        /// and p = (2,-1,0), d3 = 1 and d4 = -1, so it returns b.
        /// </summary>
        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // p lies in a's corner region: both edges from a point away from it.
            if (d1 <= 0f && d2 <= 0f) return a;

            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;

            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));

            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;

            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));

            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

            // Inside the face: vb and vc are the unnormalised barycentric weights of b and c.
            float scale = 1f / (va + vb + vc);
            return a + ab * (vb * scale) + ac * (vc * scale);
        }

        /// <summary>One axis, one girth per 0.02 m of height, from the surface's own triangles at each row.</summary>
        public static BarkMesh Bake(IReadOnlyList<Vector3> triangles, BarkShell shell, float stageHeight)
        {
            if (shell == null || !shell.Usable) return null;
            // Rows reach the lower of stage height and MaxTop. A 1 m stage gives 51 rows, and less
            // than one row step gives null.
            int rowCount = Mathf.FloorToInt(Mathf.Min(MaxTop, stageHeight) / RowStep) + 1;
            if (rowCount < 2) return null;

            var row = new List<(Vector2, Vector2)>[rowCount];
            var touching = new List<int>[rowCount];
            for (int k = 0; k < rowCount; k++)
            {
                row[k] = new List<(Vector2, Vector2)>();
                touching[k] = new List<int>();
            }
            // Cut at the heights the shell's own rows use.
            for (int t = 0; t + 2 < triangles.Count; t += 3)
            {
                Vector3 a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                float yLow = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                float yHigh = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                // Tries every row from one below the triangle's low row to one past its top.
                // BarkShell.Cut decides whether that row's height actually crosses the triangle.
                for (int k = Mathf.Max(0, Mathf.FloorToInt(yLow / RowStep) - 1);
                     k < rowCount && (k - 1) * RowStep <= yHigh; k++)
                    if (BarkShell.Cut(a, b, c, BarkShell.RowHeight(k, RowStep), out Vector2 from, out Vector2 to))
                    {
                        row[k].Add((from, to));
                        touching[k].Add(t / 3);
                    }
            }

            var loops = new List<List<(Vector2, Vector2)>>[rowCount];
            var circles = new List<(Vector2 centre, float radius, float area)>[rowCount];
            var ring = new float[triangles.Count / 3];
            var stands = new bool[ring.Length];
            for (int k = 0; k < rowCount; k++)
            {
                loops[k] = BarkShell.Loops(row[k]);
                circles[k] = new List<(Vector2, float, float)>(loops[k].Count);
                // Maps each piece of the row to the measure of the loop that holds it.
                var depth = new Dictionary<(Vector2, Vector2), float>(row[k].Count);
                foreach (var loop in loops[k])
                {
                    var (centre, area) = BarkShell.Centre(loop);
                    circles[k].Add((centre, area / (2f * Mathf.PI), area));
                    foreach (var piece in loop)
                        depth[piece] = area;
                }
                for (int j = 0; j < row[k].Count; j++)
                {
                    int t = touching[k][j];
                    // A triangle cut at several rows keeps the largest loop measure among them.
                    // This is later compared with ThinnestRing.
                    ring[t] = Mathf.Max(ring[t], depth[row[k][j]]);
                    stands[t] = true;
                }
            }
            // A triangle in no row lay between two rows: it takes the loop nearest its middle
            // at the row its middle stands at or the one above.
            for (int t = 0; t < ring.Length; t++)
                if (!stands[t])
                {
                    // The triangle's middle decides both its row and the point measured from.
                    var middle = (triangles[3 * t] + triangles[3 * t + 1] + triangles[3 * t + 2]) / 3f;
                    var point = new Vector2(middle.x, middle.z);
                    int k = Mathf.Clamp(Mathf.FloorToInt(middle.y / RowStep), 0, rowCount - 1);
                    float bar = float.PositiveInfinity;
                    for (int r = k; r <= Mathf.Min(rowCount - 1, k + 1); r++)
                        foreach (var (near, span, depth) in circles[r])
                        {
                            // Distance from the middle to the loop's circle edge, that is the
                            // centre distance less the measure over 2π. The nearest edge gives the
                            // triangle its measure.
                            float d = (point - near).magnitude - span;
                            if (d < bar) { bar = d; ring[t] = depth; }
                        }
                }
            var raw = new Vector2[rowCount];
            var radius = new float[rowCount];
            int end = 0;
            float branch = -1f;
            var previous = new List<(Vector2 centre, float radius)>();
            float reached = 0f;
            for (int k = 0; k < rowCount; k++)
            {
                var loop = loops[k];
                List<(Vector2, Vector2)> wood = null;
                Vector2 centre = Vector2.zero;
                float area = -1f;
                // Up to the shell's top, the trunk is the loop whose circle edge lies nearest the
                // shell's middle line. It must be within 2.5 shell row steps, and the value is
                // negative when the spine lies inside the circle.
                bool spine = k * RowStep <= shell.Top;
                Vector2 spinePoint = spine ? shell.MiddleAt(k * RowStep) : Vector2.zero;
                float near = 2.5f * shell.rowStep;
                foreach (var candidate in loop)
                {
                    var (found, depth) = BarkShell.Centre(candidate);
                    if (spine)
                    {
                        // A limb overtakes the trunk and leaves the spine where it is, so the
                        // loop holding the spine is the trunk even when the limb's is wider.
                        float reach = (found - spinePoint).magnitude - depth / (2f * Mathf.PI);
                        // Each accepted loop tightens near, so the last one kept is the nearest
                        // overall.
                        if (reach >= near) continue;
                        near = reach;
                    }
                    else
                    {
                        // Above the spine the trunk is the widest loop still within reach
                        // of the last row's centre.
                        if (k > 0 && (found - raw[k - 1]).magnitude > reached) continue;
                        // Above the spine, among loops within reach of the row below, the largest
                        // measure wins.
                        if (depth <= area) continue;
                    }
                    wood = candidate;
                    centre = found;
                    area = depth;
                }
                // The first row without a trunk loop ends the trunk. end counts the rows before
                // it.
                if (wood == null) break;
                raw[k] = centre;
                radius[k] = area / (2f * Mathf.PI);
                end = k + 1;
                // Drift the next row's centre may make: the measure over π, that is twice the
                // circle radius, plus 2.5 steps of the coarser row grid.
                reached = area / Mathf.PI + 2.5f * Mathf.Max(RowStep, shell.rowStep);
                // The other loops of this row not inside the trunk; the first one from 0.3 m up
                // that is thick enough, close to the trunk, and new against the row below,
                // marks where the branches start.
                var others = new List<(Vector2 centre, float radius)>();
                foreach (var other in loop)
                {
                    if (ReferenceEquals(other, wood)) continue;
                    var (there, far) = BarkShell.Centre(other);
                    float stem = far / (2f * Mathf.PI);
                    // Loops whose circle lies wholly inside the trunk's circle are neither kept as
                    // other loops nor tested as limbs.
                    if ((there - centre).magnitude + stem <= radius[k]) continue;
                    others.Add((there, stem));
                    // Limb rules in order: no branch found yet, at least 0.3 m up, and a radius at
                    // least LimbShare but less than half the trunk's. For a trunk radius of 0.1,
                    // that is 0.02 up to but not including 0.05. It must also lie within 0.05 m of
                    // the trunk pieces and not meet any loop of the row below.
                    if (branch >= 0f || k * RowStep < 0.3f) continue;
                    if (stem >= radius[k] * 0.5f) continue;
                    if (stem < radius[k] * LimbShare) continue;
                    if (Gap(other, wood) > 0.05f) continue;
                    bool aside = false;
                    foreach (var (before, stem2) in previous)
                        if ((before - there).magnitude <= stem + stem2 + 0.049999997f)
                        { aside = true; break; }
                    if (!aside) branch = k * RowStep;
                }
                previous = others;
            }
            // A branch height found here is never below the shell's own.
            if (branch >= 0f) branch = Mathf.Max(branch, shell.BranchHeight);
            float settledTop = (rowCount - 1) * RowStep;
            // Rows dropped per step when the trunk itself must shrink. ShorterBy of 0.2 m gives 10
            // rows.
            int every = Mathf.Max(1, Mathf.RoundToInt(ShorterBy / RowStep));
            // First the tops elsewhere come down a step at a time; when the mesh is still too
            // large without any of them, the rows themselves.
            for (float othersTop = settledTop; othersTop >= 0f; othersTop -= ShorterBy)
            {
                // A result, or a failure for any reason other than size, ends the bake at once.
                // Only a mesh too large for 16-bit indices tries again lower.
                var made = Try(end, othersTop, out bool tooMuch);
                if (made != null || !tooMuch) return made;
            }
            // With -1 no other parts are kept at all. Only the trunk rows are cut back, 10 at a
            // time, down to two.
            for (int count = end; count >= 2; count -= every)
            {
                var made = Try(count, -1f, out bool tooMuch);
                if (made != null || !tooMuch) return made;
            }
            // Reached only when even two trunk rows are too large, or no attempt was made.
            return null;

            // One attempt at the first rows with the tops elsewhere at othersTop, or null;
            // tooMuch says the shape was too large for 16-bit indices.
            BarkMesh Try(int rows, float othersTop, out bool tooMuch)
            {
                // Without a row and triangle limit overrun, a null result ends the bake outright.
                tooMuch = false;
                var mesh = new BarkMesh { version = BakeVersion, axis = new Vector2[rows], girth = new float[rows] };
                // Top height of the rows in this attempt. With 31 rows it is 0.6 m.
                float topOfRows = (rows - 1) * RowStep;
                mesh.branch = branch >= 0f ? Mathf.Min(branch, topOfRows) : topOfRows;
                // Rows that fall more than one row short of the shell's top, or of the full height
                // if lower, are refused.
                if (topOfRows < Mathf.Min(shell.Top, (rowCount - 1) * RowStep) - RowStep) return null;
                Array.Copy(radius, mesh.girth, rows);

                // Above the shell's top the spine is the loops' own centres over five rows,
                // eased onto the shell's middle line where the two meet.
                var middle = new Vector2[rows];
                for (int k = 0; k < rows; k++)
                {
                    var sum = Vector2.zero;
                    int n = 0;
                    // Centre of five rows, k - 2 to k + 2. Near the ends the window is cut short
                    // and n shrinks to match.
                    for (int i = Mathf.Max(0, k - 2); i <= Mathf.Min(rows - 1, k + 2); i++) { sum += raw[i]; n++; }
                    middle[k] = sum / n;
                }

                // Up to the last row at or below the shell's top, the axis is the shell's middle
                // line. Above it, the smoothed centres carry the offset at that row, fading
                // linearly to zero over Above. For example, five rows up the offset is 1 - 0.1 /
                // 0.3, two thirds of it.
                int top = Mathf.Min(rows - 1, Mathf.FloorToInt(shell.Top / RowStep));
                Vector2 gap = shell.MiddleAt(top * RowStep) - middle[top];
                // Past Above the offset factor stays at zero, so the axis is the smoothed loop
                // centre alone.
                for (int k = 0; k < rows; k++)
                    mesh.axis[k] = k <= top
                        ? shell.MiddleAt(k * RowStep)
                        : middle[k] + gap * Mathf.Max(0f, 1f - (k - top) * RowStep / Above);

                var keep = new List<Vector3>();
                var kept = new List<Vector3>();
                for (int t = 0; t + 2 < triangles.Count; t += 3)
                {
                    Vector3 a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
                    float yLow = Mathf.Min(a.y, Mathf.Min(b.y, c.y));
                    Vector3 middle3 = (a + b + c) / 3f;
                    int k = Mathf.Clamp(Mathf.RoundToInt(middle3.y / RowStep), 0, rows - 1);
                    // Trunk triangles start no higher than KeepBeyond above the top row, and their
                    // middle lies within the row radius plus KeepBeyond of that row's raw centre.
                    if (yLow <= topOfRows + KeepBeyond
                        && (new Vector2(middle3.x, middle3.z) - raw[k]).magnitude <= radius[k] + KeepBeyond)
                    {
                        keep.Add(a);
                        keep.Add(b);
                        keep.Add(c);
                        continue;
                    }
                    // Other triangles are kept only when othersTop is set, they start below it
                    // plus KeepBeyond, and their ring measure reaches ThinnestRing.
                    if (othersTop >= 0f && yLow <= othersTop + KeepBeyond && ring[t / 3] >= ThinnestRing)
                    {
                        kept.Add(a);
                        kept.Add(b);
                        kept.Add(c);
                    }
                }
                if (keep.Count < 3) return null;
                // The trunk triangles come first, so the count where others begin becomes
                // stemTriangles.
                int wood = keep.Count;
                keep.AddRange(kept);
                // More than 65535 triangles would overflow the ushort triangle ids in the grid
                // lists, so a smaller attempt is needed.
                if (keep.Count / 3 > 65535)
                {
                    tooMuch = true;
                    return null;
                }

                Vector3 low = keep[0], high = keep[0];
                foreach (Vector3 p in keep)
                {
                    low = Vector3.Min(low, p);
                    high = Vector3.Max(high, p);
                }
                mesh.origin = low;
                // The largest extent maps onto 65535 units, so every coordinate fits 16 bits. A 2
                // m extent gives about 3.05e-5 m per unit.
                mesh.pointStep = Mathf.Max(1e-6f,
                    Mathf.Max(high.x - low.x, Mathf.Max(high.y - low.y, high.z - low.z)) / 65535f);

                // Corners with the same quantised code share one vertex. Vertices are numbered in
                // order of first sight.
                var key = new Dictionary<(ushort, ushort, ushort), int>();
                var values = new List<int>();
                var corners = new List<int>();
                float crownArea = 0f;
                int stemTriangles = -1;
                float woodTop = topOfRows;
                for (int i = 0; i < keep.Count; i++)
                {
                    // Taken when the first non-trunk corner arrives. It counts only the trunk
                    // corners that survived the degenerate check.
                    if (i == wood) stemTriangles = corners.Count;
                    Vector3 scaled = (keep[i] - low) / mesh.pointStep;
                    var code = ((ushort)Mathf.Clamp(Mathf.RoundToInt(scaled.x), 0, 65535),
                        (ushort)Mathf.Clamp(Mathf.RoundToInt(scaled.y), 0, 65535),
                        (ushort)Mathf.Clamp(Mathf.RoundToInt(scaled.z), 0, 65535));
                    if (!key.TryGetValue(code, out int at))
                    {
                        key[code] = at = key.Count;
                        values.Add(code.Item1);
                        values.Add(code.Item2);
                        values.Add(code.Item3);
                    }
                    corners.Add(at);
                    if (i % 3 != 2) continue;
                    int grew = corners[corners.Count - 3];
                    int second = corners[corners.Count - 2];
                    int third = corners[corners.Count - 1];
                    // Quantisation can merge two corners into one vertex; such a triangle is
                    // dropped.
                    if (grew == second || second == third || grew == third)
                    {
                        // Quantisation can fuse two corners the bake kept apart; such a triangle is dropped.
                        corners.RemoveRange(corners.Count - 3, 3);
                        continue;
                    }
                    // woodTop takes every surviving triangle, trunk and others alike, before it is
                    // capped below.
                    woodTop = Mathf.Max(woodTop, Mathf.Max(keep[i - 2].y, Mathf.Max(keep[i - 1].y, keep[i].y)));
                    // Only trunk triangles count toward the winding sum and reach.
                    if (i >= wood) continue;
                    Vector3 centre = (keep[i - 2] + keep[i - 1] + keep[i]) / 3f;
                    Vector2 spine = mesh.AxisAt(centre.y);
                    // Sums each triangle's unnormalised normal dotted with its horizontal offset
                    // from the spine. A negative total means the stored winding faces inward, and
                    // the corners are then swapped.
                    crownArea += Vector3.Dot(Vector3.Cross(keep[i - 1] - keep[i - 2], keep[i] - keep[i - 2]),
                        new Vector3(centre.x - spine.x, 0f, centre.z - spine.y));
                    mesh.reach = Mathf.Max(mesh.reach, (new Vector2(centre.x, centre.z) - spine).magnitude);
                }
                mesh.stemTriangles = (stemTriangles < 0 ? corners.Count : stemTriangles) / 3;
                mesh.woodTop = Mathf.Min(othersTop >= 0f ? othersTop : topOfRows, woodTop);
                if (mesh.woodTop < topOfRows) mesh.woodTop = topOfRows;
                if (key.Count > 65535)
                {
                    tooMuch = true;
                    return null;
                }
                // The margin keeps Outer's starting point outside every trunk triangle.
                mesh.reach += 0.25f;
                mesh.points = Pack(values, 3);
                mesh.vertexCount = key.Count;

                // Wound so the wood's surface faces away from the spine.
                bool faces = crownArea < 0f;
                // Swapping the second and third corners flips every triangle, so all normals built
                // from the winding face away from the spine.
                var indices = new int[corners.Count];
                for (int i = 0; i + 2 < corners.Count; i += 3)
                {
                    indices[i] = corners[i];
                    indices[i + 1] = faces ? corners[i + 2] : corners[i + 1];
                    indices[i + 2] = faces ? corners[i + 1] : corners[i + 2];
                }
                mesh.corners = Pack(indices, 1);
                mesh.triangleCount = indices.Length / 3;
                return mesh;
            }
        }

        /// <summary>
        /// Closest approach of one loop's piece starts to another loop's pieces, in metres.
        /// </summary>
        private static float Gap(List<(Vector2, Vector2)> from, List<(Vector2, Vector2)> to)
        {
            // Works in squared distances and takes one square root at the end. With no pieces, the
            // result is the square root of float.MaxValue.
            float near = float.MaxValue;
            foreach (var (w0, _) in from)
                foreach (var (c0, c1) in to)
                {
                    Vector2 along = c1 - c0;
                    float lengthA = along.sqrMagnitude;
                    float amount = lengthA > 0f ? Mathf.Clamp01(Vector2.Dot(w0 - c0, along) / lengthA) : 0f;
                    near = Mathf.Min(near, (w0 - (c0 + along * amount)).sqrMagnitude);
                }
            return Mathf.Sqrt(near);
        }

        /// <summary>Zigzag deltas a stride apart, then 7-bit varints, low first.</summary>
        public static byte[] Pack(IReadOnlyList<int> numbers, int stride)
        {
            // Each number becomes a delta against the number stride places back, or against 0 for
            // the first stride numbers. It is zigzag mapped, so small negatives stay small, then
            // written seven bits at a time with the high bit marking more. For [5, 3] with stride
            // 1, the deltas 5 and -2 become 10 and 3, one byte each.
            var output = new List<byte>(numbers.Count * 2);
            for (int i = 0; i < numbers.Count; i++)
            {
                int delta = numbers[i] - (i >= stride ? numbers[i - stride] : 0);
                // Zigzag sends 0, -1, 1, -2 to 0, 1, 2, 3. A value of 600 takes two bytes, 0xD8
                // then 0x04.
                uint zigzag = (uint)((delta << 1) ^ (delta >> 31));
                while (zigzag >= 0x80)
                {
                    output.Add((byte)(zigzag | 0x80));
                    zigzag >>= 7;
                }
                output.Add((byte)zigzag);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Reads exactly count numbers and must be given the stride used by Pack. The byte array
        /// must hold at least that many complete varints.
        /// </summary>
        public static int[] Unpack(byte[] bytes, int count, int stride)
        {
            var values = new int[count];
            int at = 0;
            for (int i = 0; i < count; i++)
            {
                uint zigzag = 0;
                int shift = 0;
                while (true)
                {
                    byte b = bytes[at++];
                    zigzag |= (uint)(b & 0x7F) << shift;
                    if (b < 0x80) break;
                    shift += 7;
                }
                // Undoes the zigzag mapping: 3 becomes 1 ^ -1 = -2. It then adds the value stride
                // places back, which is already decoded.
                values[i] = ((int)(zigzag >> 1) ^ -(int)(zigzag & 1)) + (i >= stride ? values[i - stride] : 0);
            }
            return values;
        }
    }
}
