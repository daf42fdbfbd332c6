/*
 * Rasterises walkable surfaces into a sparse grid of 20 cm cells in browser coordinates, where
 * each cell holds a list of heights in whole centimetres so that stacked storeys survive. Mesh
 * faces, flat floor polygons and dry-stone wall tops all end in Put. They get there either through
 * AddTriangle's barycentric fill or through AddWall's own per-cell height, and Put merges a height
 * into a layer already within MergeCm. Clip trims the grid to circles around given centres,
 * CellsDifferingFrom compares it with a stored record, and Runs and ToJson flatten it into row
 * runs per height for the browser map. Active and LastBaked are shared static slots for the bake
 * being filled and the last one written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Torlavex.Play.Decor;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// The walkable tops of built decor, rasterised into 20 cm cells. A cell can hold
    /// several heights (one per storey). The browser map reads the result as runs.
    /// </summary>
    public sealed class DecorTopsBake
    {
        /// <summary>
        /// Cell edge in centimetres; Index and Centre convert metres to cell indices through it,
        /// and ToJson writes it out so the reader knows the scale.
        /// </summary>
        public const int CellCm = 20;
        /// <summary>
        /// Steepest face Add keeps, as the angle between the face normal and straight up; Add
        /// compares against its cosine, about 0.34.
        /// </summary>
        public const float MaxSlopeDegrees = 70f;
        /// <summary>
        /// Least width in metres for a face Add keeps, measured as the triangle's height over its
        /// longest side.
        /// </summary>
        public const float MinWidth = 0.25f;
        /// <summary>
        /// A face whose centre is less than this above the ground under it adds nothing.
        /// </summary>
        public const float GroundRise = 0.08f;
        /// <summary>
        /// Two heights of one cell within this many centimetres are the same surface.
        /// </summary>
        const int MergeCm = 2;

        /// <summary>The bake being filled, or null when nothing is being built.</summary>
        public static DecorTopsBake Active { get; set; }

        /// <summary>The bake written by the last run.</summary>
        public static DecorTopsBake LastBaked { get; set; }

        /// <summary>Surfaces added so far.</summary>
        public int Faces { get; private set; }

        /// <summary>
        /// Keyed by (iz, ix); each list holds heights in centimetres in the order they were first
        /// added, and a new height joins the first layer within MergeCm instead of adding one.
        /// </summary>
        readonly Dictionary<ValueTuple<int, int>, List<int>> cells = new();

        /// <summary>
        /// Counts occupied cells, not heights, so a cell with three storeys counts once.
        /// </summary>
        public int Cells => cells.Count;

        /// <summary>
        /// Adds the walkable faces of a finished mesh. `ground` is the ground's height in
        /// browser coordinates; a face too steep, too narrow, or on the ground under it
        /// contributes nothing. Foliage never counts.
        /// </summary>
        public int Add(BuildingMesh mesh, Func<float, float, float> ground)
        {
            IReadOnlyList<Vector3> p = mesh.Positions;
            IReadOnlyList<int> idx = mesh.Indices;
            // Uv0's z carries the surface kind per vertex; only each triangle's first vertex is
            // read.
            IReadOnlyList<Vector4> uv = mesh.Uv0;
            // The slope test compares normal.y with this cosine times the normal's length, so no
            // face normal needs normalising.
            float cos = Mathf.Cos(MaxSlopeDegrees * Mathf.Deg2Rad);
            int added = 0;
            // Steps one triangle at a time; indices past the last full triple are ignored.
            for (int i = 0; i + 2 < idx.Count; i += 3)
            {
                var surface = (Surface)Mathf.RoundToInt(uv[idx[i]].z);
                if (surface == Surface.Foliage || surface == Surface.PaleFoliage)
                {
                    continue;
                }
                Vector3 a = p[idx[i]], b = p[idx[i + 1]], c = p[idx[i + 2]];
                // The cross product's length is twice the triangle's area, and its y part gives
                // the tilt; a face wound so its normal points down has negative y and fails the
                // slope test.
                Vector3 normal = Vector3.Cross(b - a, c - a);
                float twice = normal.magnitude;
                // Near-zero-area faces are dropped here, so the longest side divided by below is
                // never zero.
                if (twice < 1e-6f || normal.y < cos * twice)
                {
                    continue;
                }
                // The face's width: twice its area over its longest side.
                float longest = Mathf.Max((b - a).magnitude, Mathf.Max((c - b).magnitude, (a - c).magnitude));
                // Example: a right triangle with legs 1 m and 0.2 m has twice its area 0.2 and a
                // longest side of about 1.02, so its width is near 0.196, below MinWidth, and it
                // is skipped.
                if (twice / longest < MinWidth)
                {
                    continue;
                }
                // A face lying on the ground under it is not a top.
                Vector3 centre = (a + b + c) / 3f;
                (float sx, float sz) = SiteFrame.FromUnity(centre);
                // The ground is read at the centre's browser coordinates but compared with the
                // centre's Unity height, which Browser keeps unchanged.
                if (centre.y - ground(sx, sz) < GroundRise)
                {
                    continue;
                }
                // Vertices move to browser coordinates here, so every cell index in the grid is in
                // the browser's frame.
                AddTriangle(Browser(a), Browser(b), Browser(c));
                added++;
            }
            // Faces counts each kept triangle here, but only one per call in AddFloor and AddWall.
            Faces += added;
            return added;
        }

        /// <summary>
        /// A flat polygon, fanned from its first point.
        /// </summary>
        public void AddFloor(IReadOnlyList<Vector3> floor)
        {
            // Points go to AddTriangle unconverted, so they must already be in browser
            // coordinates; the fan covers the polygon when every point is visible from the first,
            // and fewer than three points add no cells but still count as a face.
            for (int i = 1; i + 1 < floor.Count; i++)
            {
                AddTriangle(floor[0], floor[i], floor[i + 1]);
            }
            Faces++;
        }

        /// <summary>
        /// The top of a dry-stone wall: every cell inside each segment's footprint gets the
        /// wall's ground there plus `rise`, interpolated between the steps of the segment.
        /// </summary>
        public void AddWall(DryStoneWall.Line line, float thickness, float rise,
                            Func<float, float, float> ground)
        {
            // Horizontal unity (x, z) to browser coordinates.
            Vector2 Flat(Vector2 unity)
            {
                (float u, float v) = SiteFrame.FromUnity(new Vector3(unity.x, 0, unity.y));
                return new Vector2(u, v);
            }
            // The ground at a unity (x, z), read in browser coordinates.
            float GroundUnder(float cx, float cz)
            {
                (float u, float v) = SiteFrame.FromUnity(new Vector3(cx, 0, cz));
                return ground(u, v);
            }
            // Segment s runs from Points[s] to Points[s + 1], so Points and Miters need one more
            // entry than Lengths; near-zero segments are skipped.
            for (int s = 0; s < line.Lengths.Length; s++)
            {
                float run = line.Lengths[s];
                if (run < 1e-3f)
                {
                    continue;
                }
                Vector2 at = line.Points[s], to = line.Points[s + 1];
                // The footprint quad is the centre line's two ends, then the same ends pushed out
                // along their miter directions by the thickness, in ring order for Inside and in
                // browser coordinates.
                Vector2[] ends = new[] { Flat(at), Flat(to), Flat(to + line.Miters[s + 1] * thickness),
                                         Flat(at + line.Miters[s] * thickness) };
                // Bounding box of the quad, scanned cell by cell below.
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (Vector2 e in ends)
                {
                    minX = Mathf.Min(minX, e.x); maxX = Mathf.Max(maxX, e.x);
                    minZ = Mathf.Min(minZ, e.y); maxZ = Mathf.Max(maxZ, e.y);
                }
                // co is the length of one step along the segment; the ground is sampled at step
                // boundaries and interpolated between them.
                float co = 2 * line.Scales[s];
                for (int iz = Index(minZ); iz <= Index(maxZ); iz++)
                {
                    for (int ix = Index(minX); ix <= Index(maxX); ix++)
                    {
                        float x = Centre(ix), z = Centre(iz);
                        // A cell counts only when its centre falls inside the quad, the same
                        // centre rule AddTriangle uses.
                        if (!Inside(ends, x, z))
                        {
                            continue;
                        }
                        // The cell centre goes back to Unity so it can be projected onto the
                        // segment's direction, which is in Unity (x, z).
                        Vector3 u = SiteFrame.ToUnity(x, 0, z);
                        float along = Mathf.Clamp(Vector2.Dot(new Vector2(u.x, u.z) - at,
                                                              line.Directions[s]), 0, run);
                        // Example: Scales[s] = 0.5 gives co = 1, and along = 2.3 gives k = 2,
                        // blending 30% from the ground at 2 toward that at 3; k is capped at
                        // Counts[s] - 1, and past that step Mathf.Lerp clamps its fraction to 1,
                        // so the height holds at the next boundary.
                        float k = Mathf.Min(Mathf.FloorToInt(along / co), line.Counts[s] - 1);
                        float hereG = DryStoneWall.GroundAt(line, s, k * co, thickness, GroundUnder);
                        float thereG = DryStoneWall.GroundAt(line, s, (k + 1) * co, thickness, GroundUnder);
                        // Put rounds to centimetres, so where segments overlap at a miter, two
                        // heights within MergeCm keep the higher one.
                        Put(iz, ix, Mathf.Lerp(hereG, thereG, along / co - k) + rise);
                    }
                }
            }
            Faces++;
        }

        /// <summary>
        /// Keeps only the cells whose centre lies within `radius` of one of the centres.
        /// </summary>
        public void Clip(IEnumerable<Vector2> centres, float radius)
        {
            // A cell survives if its centre is within radius of any centre; each circle's bounding
            // box of cells is scanned, and empty centres remove every cell.
            var keep = new HashSet<ValueTuple<int, int>>();
            foreach (Vector2 at in centres)
            {
                for (int iz = Index(at.y - radius); iz <= Index(at.y + radius); iz++)
                {
                    for (int ix = Index(at.x - radius); ix <= Index(at.x + radius); ix++)
                    {
                        Vector2 d = new Vector2(Centre(ix), Centre(iz)) - at;
                        if (d.sqrMagnitude <= radius * radius)
                        {
                            keep.Add(ValueTuple.Create(iz, ix));
                        }
                    }
                }
            }
            // The keys are copied first because removing from a Dictionary while enumerating it
            // throws.
            foreach (var remove in new List<(int, int)>(cells.Keys))
            {
                if (!keep.Contains(remove))
                {
                    cells.Remove(remove);
                }
            }
        }

        /// <summary>
        /// The number of cells that differ from a stored record: cells only one side has,
        /// and shared cells whose heights do not all match within `toleranceCm`.
        /// </summary>
        public int CellsDifferingFrom(Tops stored, int toleranceCm = MergeCm)
        {
            int differ = 0;
            int paired = 0;
            // Each cell is looked up in the stored record by its lower corner in centimetres, (ix
            // * CellCm, iz * CellCm).
            foreach (((int iz, int ix), List<int> ours) in cells)
            {
                IReadOnlyList<long> theirs = stored?.At(ix * CellCm, iz * CellCm);
                if (theirs == null || theirs.Count == 0)
                {
                    differ++;
                    continue;
                }
                paired++;
                // A shared cell matches only when every height of ours has a stored height within
                // toleranceCm and every stored height has one of ours, so an extra storey on
                // either side is a difference.
                if (!ours.TrueForAll(level => theirs.Any(other => Math.Abs(other - level) <= toleranceCm))
                 || !theirs.All(level => ours.Any(other => Math.Abs(level - other) <= toleranceCm)))
                {
                    differ++;
                }
            }
            // Stored cells never paired are added: with 10 cells of ours, 7 found in a stored
            // record of 9, and 1 of those 7 differing, the result is 3 + 1 + (9 - 7) = 6; a null
            // record makes every cell of ours count.
            return differ + (stored?.CellCount ?? 0) - paired;
        }

        /// <summary>
        /// Rasterises one triangle: every cell whose centre it covers gets the triangle's
        /// height there. Triangles with no horizontal extent claim nothing.
        /// </summary>
        void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // det is twice the signed area of the triangle projected on the horizontal plane; near
            // zero means a vertical face with no plan extent.
            float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(det) < 1e-9f)
            {
                return;
            }
            Vector2 lo = new(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), Mathf.Min(a.z, Mathf.Min(b.z, c.z)));
            Vector2 hi = new(Mathf.Max(a.x, Mathf.Max(b.x, c.x)), Mathf.Max(a.z, Mathf.Max(b.z, c.z)));
            for (int iz = Index(lo.y); iz <= Index(hi.y); iz++)
            {
                for (int ix = Index(lo.x); ix <= Index(hi.x); ix++)
                {
                    float x = Centre(ix), z = Centre(iz);
                    // u and v are the barycentric weights of a and b at the cell centre, and 1 - u
                    // - v is that of c; a centre exactly on an edge counts as covered.
                    float u = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
                    float v = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
                    if (u < 0 || v < 0 || u + v > 1)
                    {
                        continue;
                    }
                    // The height uses the same weights, so a sloped face gives each cell the
                    // height under its centre.
                    Put(iz, ix, u * a.y + v * b.y + (1 - u - v) * c.y);
                }
            }
        }

        void Put(int iz, int ix, float height)
        {
            // Example: with a layer at 150 cm, 1.52 m (152) merges and raises it to 152, while
            // 1.55 m (155) is more than MergeCm away and becomes a new storey.
            int cm = Mathf.RoundToInt(height * 100f);
            if (!cells.TryGetValue((iz, ix), out var layers))
            {
                cells[(iz, ix)] = layers = new List<int> { cm };
                return;
            }
            for (int i = 0; i < layers.Count; i++)
            {
                // The first layer within MergeCm takes the height and keeps the higher of the two.
                if (Mathf.Abs(layers[i] - cm) <= MergeCm)
                {
                    layers[i] = Mathf.Max(layers[i], cm);
                    return;
                }
            }
            layers.Add(cm);
        }

        /// <summary>
        /// Floors, so negative coordinates map to the right cell: 0.39 m gives 1 and -0.05 m gives
        /// -1.
        /// </summary>
        static int Index(float meters) => Mathf.FloorToInt(meters * 100f / CellCm);
        /// <summary>
        /// Centre of a cell in metres: index 1 gives 0.3.
        /// </summary>
        static float Centre(int index) => (index + 0.5f) * CellCm / 100f;

        /// <summary>
        /// Whether (x, z) lies inside a horizontal ring (even-odd rule).
        /// </summary>
        static bool Inside(IReadOnlyList<Vector2> ring, float x, float z)
        {
            bool inside = false;
            // Casts a ray toward +x and flips on each edge it crosses; the first condition keeps
            // horizontal edges out of the division.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].y > z) != (ring[j].y > z)
                    && x < (ring[j].x - ring[i].x) * (z - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// A unity point in browser coordinates, keeping its height.
        /// </summary>
        static Vector3 Browser(Vector3 unity)
        {
            (float u, float v) = SiteFrame.FromUnity(unity);
            // FromUnity's two values go into x and z, so the grid indexes x and z as in Unity
            // while y stays the height.
            return new(u, unity.y, v);
        }

        /// <summary>
        /// The picture as runs: for every row and height, the runs of neighbouring cells
        /// that have it (iz, ix, length, level in cm).
        /// </summary>
        public IEnumerable<(int iz, int ix, int count, int level)> Runs()
        {
            // Rows are sorted by iz and heights within a row by level, so runs come out ordered by
            // row, then height, then column.
            var rows = new SortedDictionary<int, SortedDictionary<int, List<int>>>();
            foreach (((int iz, int ix), List<int> layers) in cells)
            {
                foreach (int cm in layers)
                {
                    if (!rows.TryGetValue(iz, out var row))
                    {
                        rows[iz] = row = new();
                    }
                    if (!row.TryGetValue(cm, out var level))
                    {
                        row[cm] = level = new List<int>();
                    }
                    level.Add(ix);
                }
            }
            foreach ((int iz, var row) in rows)
            {
                foreach ((int level, List<int> columns) in row)
                {
                    columns.Sort();
                    int start = 0;
                    // A run breaks where a column is not one more than the one before: columns 3,
                    // 4, 5, 8 give runs (3, 3) and (8, 1).
                    for (int i = 1; i <= columns.Count; i++)
                    {
                        if (i == columns.Count || columns[i] != columns[i - 1] + 1)
                        {
                            yield return (iz, columns[start], i - start, level);
                            start = i;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The record as JSON: {"cellCm":20,"runs":[[iz,ix,n,levelCm],...]}.
        /// </summary>
        public string ToJson()
        {
            // Only integers are written, so nothing needs escaping; for the runs above at row 0
            // and 150 cm it reads {"cellCm":20,"runs":[[0,3,3,150],[0,8,1,150]]}.
            var sb = new StringBuilder("{\"cellCm\":").Append(CellCm).Append(",\"runs\":[");
            bool first = true;
            foreach ((int iz, int ix, int count, int level) in Runs())
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('[').Append(iz).Append(',').Append(ix).Append(',').Append(count).Append(',').Append(level).Append(']');
            }
            return sb.Append("]}").ToString();
        }
    }
}
