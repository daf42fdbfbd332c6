/*
 * Generates every rock mesh procedurally from a per-shape seed, so a given shape index always
 * yields the same geometry. Faceted shapes (indices below 7) go through Shape: planes cut a convex
 * hull out of a box, corners and edges are chipped, and then either a roughened sphere is
 * shrink-wrapped over the hull plus pillars and lumps (boulders, clinkers) or wedges are carved
 * into the faces (slabs). Each level is emitted as a coloured triangle soup. Rounded shapes go
 * through Rounded, which bends an icosphere with noise and soft plane limits. Public entry points
 * build lazily and cache per shape in static dictionaries, and TopMap rasterizes a rounded shape's
 * levels into a height grid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
    /// <summary>
    /// Gameplay rock meshes, built procedurally: three boulders, two clinkers,
    /// two slabs and two rounded outcrops, each at three quality levels.
    ///
    /// The first seven shapes are faceted, cut from convex hulls with chips,
    /// facets and cracks carved into them. The last two are rounded outcrops,
    /// displaced spheres.
    /// </summary>
    public static class RockMeshes
    {
        /// <summary>
        /// First index of the three boulder shapes; indices 0 to 2 take the boulder branches in
        /// Shape's constructor and share one Family entry.
        /// </summary>
        public const int Boulder0 = 0;

        /// <summary>
        /// First of the two clinkers, indices 3 and 4, the range IsClinker tests.
        /// </summary>
        public const int Clinker0 = 3;

        /// <summary>
        /// First of the two slabs, indices 5 and 6; only these reach the wedge carving in Break and
        /// the top ripples in Displace.
        /// </summary>
        public const int Slab0 = 5;

        /// <summary>
        /// First rounded outcrop; every index from here up is routed to Rounded, as IsRounded
        /// decides.
        /// </summary>
        public const int Outcrop0 = 7;

        /// <summary>
        /// Number of shape indices; UnitTop sizes its table by it, so valid shapes run from 0 to
        /// Count - 1.
        /// </summary>
        public const int Count = 9;

        /// <summary>Quality levels a rock is built at: 0 is the finest, 2 the
        /// coarsest.</summary>
        public const int Levels = 3;

        public const float FootprintFactor = 1f;

        /// <summary>
        /// Floor height every shape is scaled to stand on; with the normalized height of 1.55 the
        /// unbroken top lands at -0.55 + 1.55 = 1.0, which is why UnitTop reports 1 for rounded
        /// shapes.
        /// </summary>
        const float Base = -0.55f;
        /// <summary>
        /// Share of the crag shell radius its roughness can remove, weighted by the crag value in
        /// Crag.
        /// </summary>
        const float CragDepth = 0.25f;
        /// <summary>
        /// Blend weight between the worn noise and the ridged noise at a crag shell point; at 0.4
        /// the worn term weighs more.
        /// </summary>
        const float CragFine = 0.4f;
        /// <summary>
        /// Share of the crag radius the low-frequency dent noise can remove.
        /// </summary>
        const float LobeDepth = 0.2f;
        /// <summary>
        /// Farthest exit distance a crag ray accepts; a solid exited at or beyond it is ignored for
        /// that direction.
        /// </summary>
        const float CragSmall = 4f;
        /// <summary>
        /// Largest share of an outcrop's radius the facet noise removes inside its side band.
        /// </summary>
        const float OutcropFacet = 0.25f;
        /// <summary>
        /// Frequency multiplier for sampling FacetAt on outcrops; larger values give smaller
        /// facets.
        /// </summary>
        const float OutcropFacetSize = 2.2f;
        /// <summary>
        /// Share of the radius the ridged crag noise removes inside an outcrop's side band.
        /// </summary>
        const float OutcropCrag = 0.15f;

        /// <summary>
        /// Built faceted shapes keyed by index, filled by ShapeOf so each Shape's constructor runs
        /// once per index.
        /// </summary>
        static readonly Dictionary<int, Shape> shapes = new Dictionary<int, Shape>();
        /// <summary>
        /// Guards the one-time fill of unitTops.
        /// </summary>
        static readonly System.Object unitTopsLock = new object();

        // The rounded shapes' build state, one per shape.
        static readonly Dictionary<int, Rounded> rounded = new Dictionary<int, Rounded>();

        /// <summary>
        /// Per-shape top heights, null until the first UnitTop call fills every entry at once.
        /// </summary>
        static float[] unitTops;

        /// <summary>The highest point of each shape's finest mesh; a rounded
        /// shape counts as 1.</summary>
        public static float UnitTop(int shape)
        {
            // The whole table is computed inside the lock on the first call, so simultaneous first
            // callers wait for one build instead of each making their own; later calls only read
            // the array.
            lock (unitTopsLock)
            {
                if (unitTops == null)
                {
                    var tops = new float[Count];
                    for (int s = 0; s < Count; s++)
                    {
                        if (IsRounded(s))
                        {
                            tops[s] = 1f;
                            continue;
                        }
                        // A faceted top is measured on the finished level-0 triangle soup, so
                        // chips, crag shell, lumps and displacement all count; a fresh Shape is
                        // built here rather than taken from the shapes cache.
                        var top = float.MinValue;
                        foreach (var v in new Shape(s).Triangles(Subdivisions(s, 0)).Item1)
                            top = Mathf.Max(top, v.y);
                        tops[s] = top;
                    }
                    unitTops = tops;
                }

                return unitTops[shape];
            }
        }

        /// <summary>Whether a shape is one of the rounded outcrops rather than
        /// a faceted rock.</summary>
        public static bool IsRounded(int shape)
        {
            // Any index at or above 7 is treated as rounded, so indices past Count also go to
            // Rounded.
            return shape >= 7;
        }

        static bool IsClinker(int shape)
        {
            return shape >= 3 && shape < 5;
        }

        public static bool IsSlab(int shape)
        {
            return shape >= 5 && shape < 7;
        }

        /// <summary>The alpha channel of a shape's vertex colours.</summary>
        public static float ScanOf(int shape)
        {
            // Shapes 1, 5, 6 and 7 return 0 and every other index 1; both Triangles and
            // Rounded.Build write the value into every vertex they emit.
            switch (shape)
            {
                case 1:
                case 5:
                case 6:
                case 7:
                    return 0f;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Maps a faceted level to the value Triangles reads: level 0 gives 1 (the fine crag or
        /// broken faces plus all lumps), level 1 gives 0 (the middle crag or faces plus only lumps
        /// marked both), level 2 gives -1 and is paired with the coarsest flag.
        /// </summary>
        static int Subdivisions(int shape, int level)
        {
            // The coarsest level is drawn from the coarse hull.
            if (level == 2)
                return -1;

            int floor = shape < 7 ? 0 : 1;

            return floor + (1 - level);
        }

        // Cellular facet noise: the value of the nearest feature point's
        // tilted plane at p.
        static float FacetAt(uint seed, Vector3 p)
        {
            // Searches the 3×3×3 block of unit cells around the cell holding p; each cell holds
            // one feature point placed by hashing its integer coordinates with the seed, so the
            // same cell always gives the same point.
            int x = Mathf.FloorToInt(p.x);
            int y = Mathf.FloorToInt(p.y);
            int z = Mathf.FloorToInt(p.z);

            float nearest = float.MaxValue;
            float facet = 0f;

            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                // Per-cell hash built from the three cell coordinates; the seed is folded in last,
                // so each shape gets its own pattern for the same cells.
                uint hash = GroundRandom.Mix(seed ^ GroundRandom.Mix((uint) ((x + dx) * -1640531535)
                    ^ GroundRandom.Mix((uint) ((y + dy) * -2048144777 ^ (z + dz) * -1028477379)) ^ 6270007u));

                // Next advances this cell's hash chain, and draws are taken in a fixed order
                // (three for the point, then one level and three tilt components), so a cell
                // always yields the same point and plane.
                float Next()
                {
                    hash = GroundRandom.Mix(hash + 2654435769u);
                    return (hash >> 8) * 5.9604645e-08f;
                }

                var offset = p - new Vector3(x + dx + Next(), y + dy + Next(), z + dz + Next());
                var distance = offset.sqrMagnitude;
                // Only a strictly nearer point replaces the current facet; on an exact tie the
                // earlier cell in loop order wins.
                if (distance >= nearest) continue;

                nearest = distance;
                var level = Next();
                var tilt = new Vector3(Next() - 0.5f, Next() - 0.5f, Next() - 0.5f);
                // The facet is a tilted plane through the feature point: its level plus 1.2 times
                // the offset along the tilt, clamped to 0..1. For example level 0.4 and
                // offset·tilt of 0.25 give 0.4 + 0.3 = 0.7. Neighbouring cells carry different
                // planes, so the value jumps at cell borders and reads as flat facets.
                facet = Mathf.Clamp01(level + 1.2f * Vector3.Dot(offset, tilt));
            }

            return facet;
        }

        static Shape ShapeOf(int shape)
        {
            // Constructs the Shape on first ask; the constructor does all the cutting, chipping,
            // carving and wrapping, so this is the expensive step.
            lock (shapes)
            {
                if (!shapes.TryGetValue(shape, out var built))
                    shapes[shape] = built = new Shape(shape);

                return built;
            }
        }

        static Rounded RoundedOf(int shape)
        {
            // Locks on the dictionary itself; the Rounded constructor runs inside this lock and
            // takes the icosphere lock in turn.
            lock (rounded)
            {
                if (!rounded.TryGetValue(shape, out var built))
                    rounded[shape] = built = new Rounded(shape);

                return built;
            }
        }

        /// <summary>A shape's mesh at a quality level, flat shaded.</summary>
        public static Mesh Build(int shape, int level, bool readable = false)
        {
            // Rounded shapes build their own mesh with shared or split vertices; the faceted path
            // below always works from a triangle soup.
            if (IsRounded(shape))
                return RoundedOf(shape).Build(level, readable);

            // Positions come three per triangle with nothing shared, so each triangle can carry
            // its own normal.
            var (positions, colors) = ShapeOf(shape).Triangles(Subdivisions(shape, level), level == 2);
            var normals = new Vector3[positions.Length];
            var indices = new int[positions.Length];

            for (int i = 0; i < positions.Length; i += 3)
            {
                // Face normal from the two edges out of the first corner; Triangles has already
                // wound each triangle to agree with its face's outward normal, so this points out.
                var normal = Vector3.Cross(positions[i + 1] - positions[i], positions[i + 2] - positions[i]);
                // A near-zero cross product means a sliver triangle; it gets straight up instead
                // of the NaN normalizing would give.
                normal = normal.sqrMagnitude > 1e-14f ? normal.normalized : Vector3.up;

                normals[i] = normals[i + 1] = normals[i + 2] = normal;
                // Indices are just 0 to n-1 because every vertex belongs to one triangle.
                indices[i] = i;
                indices[i + 1] = i + 1;
                indices[i + 2] = i + 2;
            }

            var mesh = new Mesh { name = $"Rock {shape} level {level}" };

            // A 16-bit index buffer cannot address more than 65535 vertices, so large soups switch
            // to 32-bit indices.
            if (positions.Length > 65000)
                mesh.indexFormat = IndexFormat.UInt32;

            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            // Passing true to UploadMeshData releases the CPU-side copy, so the mesh can only be
            // read from script when readable was asked for.
            mesh.UploadMeshData(!readable);

            return mesh;
        }

        /// <summary>A shape's bounding sphere, as centre and radius, about the
        /// middle of its vertical extent over the finest and coarsest
        /// levels.</summary>
        public static Vector4 Sphere(int shape)
        {
            // Rounded shapes measure only their finest level.
            if (IsRounded(shape))
                return RoundedOf(shape).Sphere();

            var source = ShapeOf(shape);
            // Vertices of the finest and coarsest levels are pooled, so the sphere encloses both
            // even though the coarse hull is displaced differently.
            var points = new List<Vector3>(source.Triangles(Subdivisions(shape, 0)).positions);
            points.AddRange(source.Triangles(Subdivisions(shape, 2), true).positions);

            float lo = float.MaxValue;
            float hi = float.MinValue;

            foreach (var v in points)
            {
                lo = Mathf.Min(lo, v.y);
                hi = Mathf.Max(hi, v.y);
            }

            // The centre stays on the vertical axis at the middle of the combined height range: y
            // from -0.55 to 1.05 puts it at 0.25.
            var center = new Vector3(0f, (lo + hi) / 2f, 0f);
            float radius = 0f;

            foreach (var v in points)
                radius = Mathf.Max(radius, (v - center).magnitude);

            // The 2% margin keeps vertices lying exactly at the measured radius inside the sphere.
            return new Vector4(center.x, center.y, center.z, radius * 1.02f);
        }

        /// <summary>Each shape's finest picture as positions and triangle
        /// indices, built on first ask and cached.</summary>
        public static (Vector3[] positions, int[] triangles) FinestMesh(int shape)
        {
            // The whole build runs under the lock, so each shape is computed once and every caller
            // gets the same cached arrays.
            lock (finestMeshes)
            {
                if (finestMeshes.TryGetValue(shape, out var cached))
                    return cached;

                (Vector3[] positions, int[] triangles) mesh;

                if (IsRounded(shape))
                {
                    // Rounded positions are indexed by the shared icosphere triangle list, which
                    // is copied into an array here.
                    var (positions, triangles) = RoundedOf(shape).Positions(0);
                    mesh = (positions, triangles.ToArray());
                }
                else
                {
                    // Faceted positions are a triangle soup, so the index list is simply the
                    // identity.
                    var positions = ShapeOf(shape).Triangles(Subdivisions(shape, 0)).positions;
                    var indices = new int[positions.Length];
                    for (int i = 0; i < indices.Length; i++)
                        indices[i] = i;
                    mesh = (positions, indices);
                }

                finestMeshes[shape] = mesh;

                return mesh;
            }
        }

        /// <summary>
        /// Cache for FinestMesh, keyed by shape index.
        /// </summary>
        static readonly Dictionary<int, (Vector3[] positions, int[] triangles)> finestMeshes =
            new Dictionary<int, (Vector3[] positions, int[] triangles)>();

        /// <summary>
        /// Cache for FinestTop, kept apart from tops because a finest-only map can differ from the
        /// all-levels map.
        /// </summary>
        static readonly Dictionary<int, TopMap> finestTops = new Dictionary<int, TopMap>();

        /// <summary>An outcrop's top height map from its finest level only.</summary>
        public static TopMap FinestTop(int shape)
        {
            // Height maps exist only for rounded shapes; a faceted index throws before any lock is
            // taken.
            if (!IsRounded(shape))
                throw new ArgumentException($"Rock shape {shape} is not an outcrop.");

            lock (finestTops)
            {
                // Built inside the lock, rasterizing only level 0.
                if (!finestTops.TryGetValue(shape, out var map))
                    finestTops[shape] = map = new TopMap(RoundedOf(shape), true);

                return map;
            }
        }

        /// <summary>An outcrop's top height map: at each post, the lowest of
        /// the tops its levels reach there.</summary>
        public static TopMap Top(int shape)
        {
            if (!IsRounded(shape))
                throw new ArgumentException($"Rock shape {shape} is not an outcrop.");

            lock (tops)
            {
                // Built with all three levels, so each post holds the lowest level top, and a post
                // counts only when every level covers it.
                if (!tops.TryGetValue(shape, out var map))
                    tops[shape] = map = new TopMap(RoundedOf(shape), false);

                return map;
            }
        }

        /// <summary>
        /// Cache for Top, keyed by shape index.
        /// </summary>
        static readonly Dictionary<int, TopMap> tops = new Dictionary<int, TopMap>();

        // Icosphere vertices and triangles, cached by subdivision count.
        static readonly Dictionary<int, (List<Vector3> vertices, List<int> triangles)> spheres =
            new Dictionary<int, (List<Vector3> vertices, List<int> triangles)>();

        static (List<Vector3> vertices, List<int> triangles) Icosphere(int subdivisions)
        {
            // All cache reads and generation happen under this lock; IcosphereLocked relies on the
            // caller holding it.
            lock (spheres)
                return IcosphereLocked(subdivisions);
        }

        static (List<Vector3> vertices, List<int> triangles) IcosphereLocked(int subdivisions)
        {
            // Cached lists are copied on the way out, so a caller that changes its lists leaves
            // the cached ones intact.
            if (spheres.TryGetValue(subdivisions, out var cached))
            {
                return (new List<Vector3>(cached.vertices),
                        new List<int>(cached.triangles));
            }

            // The twelve icosahedron corners, built from phi; they are normalized below onto the
            // unit sphere.
            var phi = (1f + Mathf.Sqrt(5f)) / 2f;
            var vertices = new List<Vector3>
            {
                new Vector3(-1f,  phi, 0f), new Vector3(1f,  phi, 0f),
                new Vector3(-1f, -phi, 0f), new Vector3(1f, -phi, 0f),
                new Vector3(0f, -1f,  phi), new Vector3(0f,  1f,  phi),
                new Vector3(0f, -1f, -phi), new Vector3(0f,  1f, -phi),
                new Vector3( phi, 0f, -1f), new Vector3( phi, 0f,  1f),
                new Vector3(-phi, 0f, -1f), new Vector3(-phi, 0f,  1f),
            };

            // The twenty icosahedron faces as index triples.
            var triangles = new List<int>
            {
                 0, 11, 5,  0, 5, 1,  0, 1, 7,  0, 7, 10,  0, 10, 11,
                 1, 5, 9,  5, 11, 4, 11, 10, 2, 10, 7, 6,  7, 1, 8,
                 3, 9, 4,   3, 4, 2,  3, 2, 6,  3, 6, 8,   3, 8, 9,
                 4, 9, 5,   2, 4, 11, 6, 2, 10, 8, 6, 7,   9, 8, 1,
            };

            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = vertices[i].normalized;

            // Each pass splits every triangle into four, so k passes give 20 × 4^k triangles: 1
            // pass gives 80, 3 give 1280, 4 give 5120.
            for (int s = 0; s < subdivisions; s++)
            {
                var next = new List<int>(triangles.Count * 4);
                // Midpoints are keyed per edge and reset each pass, so the two triangles sharing
                // an edge reuse one new vertex and the sphere stays closed.
                var midpoints = new Dictionary<long, int>();

                int Mid(int a, int b)
                {
                    // The smaller index goes in the high 32 bits, so edge (a, b) and edge (b, a)
                    // produce the same key.
                    long key = a < b ? ((long) a << 32) | (uint) b : ((long) b << 32) | (uint) a;

                    if (midpoints.TryGetValue(key, out var existing)) return existing;

                    // The midpoint is pushed back out onto the unit sphere.
                    vertices.Add(((vertices[a] + vertices[b]) / 2f).normalized);

                    return midpoints[key] = vertices.Count - 1;
                }

                for (int i = 0; i < triangles.Count; i += 3)
                {
                    int a = triangles[i];
                    int b = triangles[i + 1];
                    int c = triangles[i + 2];

                    int ab = Mid(a, b);
                    int bc = Mid(b, c);
                    int ca = Mid(c, a);

                    // Three corner triangles and one middle triangle, each listed in the parent's
                    // turning order, so winding carries through every pass.
                    next.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
                }

                triangles = next;
            }

            // The cache keeps these lists and hands out copies.
            spheres[subdivisions] = (vertices, triangles);

            return (new List<Vector3>(vertices), new List<int>(triangles));
        }

        /// <summary>A rounded shape's top heights on a 128 by 128 grid of
        /// posts.</summary>
        public sealed class TopMap
        {
            /// <summary>
            /// Posts per side; the grid holds 128 × 128 = 16384 heights.
            /// </summary>
            const int Size = 128;

            /// <summary>
            /// Posts cover -Reach to +Reach on x and z; a coordinate u maps to post (u + Reach) /
            /// Cell.
            /// </summary>
            const float Reach = 1.1f;

            /// <summary>
            /// Spacing between posts: 127 × 0.017322835 ≈ 2.2, so the last post sits at about +1.1,
            /// matching Reach.
            /// </summary>
            const float Cell = 0.017322835f;

            /// <summary>
            /// Row-major by z then x; negative infinity marks a post the map treats as off the
            /// rock.
            /// </summary>
            readonly float[] heights = new float[Size * Size];

            internal TopMap(Rounded shape, bool finest = false)
            {
                // Running minimum across levels, started at MaxValue so the first level's tops
                // replace it.
                var raster = new float[Size * Size];
                Array.Fill(raster, float.MaxValue);

                // Per-level maximum, reset to negative infinity each level; a post this level
                // leaves uncovered stays at negative infinity and pulls the running minimum there
                // too.
                var tops = new float[raster.Length];
                int levels = finest ? 1 : Levels;

                for (int level = 0; level < levels; level++)
                {
                    Array.Fill(tops, float.NegativeInfinity);
                    // Positions uses the same scaled points as the drawn mesh, so the map follows
                    // what is rendered at that level.
                    var (points, triangles) = shape.Positions(level);

                    for (int i = 0; i < triangles.Count; i += 3)
                        Raster(points[triangles[i]], points[triangles[i + 1]], points[triangles[i + 2]], tops);

                    // At each post the running minimum keeps the lowest top among the levels
                    // rasterized so far.
                    for (int i = 0; i < raster.Length; i++)
                        raster[i] = Mathf.Min(raster[i], tops[i]);
                }

                for (int i = 0; i < raster.Length; i++)
                    heights[i] = raster[i] == float.MaxValue ? float.NegativeInfinity : raster[i];
            }

            /// <summary>
            /// Writes the highest point of triangle abc over every post it covers, working in the
            /// x–z plane. The denominator is twice the signed area of the projected triangle; near
            /// zero means the triangle stands edge-on from above and adds no top, so it is skipped.
            /// </summary>
            static void Raster(Vector3 a, Vector3 b, Vector3 c, float[] top)
            {
                var denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(denominator) < 1e-9f) return;

                // Post window covering the triangle's x and z extent, clamped to the grid so
                // triangles reaching past ±Reach are cut off.
                int left = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) + Reach) / Cell));
                int right = Mathf.Min(Size - 1,
                    Mathf.CeilToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) + Reach) / Cell));
                int low = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) + Reach) / Cell));
                int high = Mathf.Min(Size - 1,
                    Mathf.CeilToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) + Reach) / Cell));

                for (int row = low; row <= high; row++)
                {
                    for (int column = left; column <= right; column++)
                    {
                        var x = column * Cell - Reach;
                        var z = row * Cell - Reach;

                        // Barycentric weights of the post in the projected triangle; all three
                        // non-negative means the post is inside or on an edge, whatever the
                        // winding, since numerator and denominator flip sign together.
                        var alpha = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / denominator;
                        var beta = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / denominator;
                        var gamma = 1f - alpha - beta;
                        if (alpha < 0f || beta < 0f || gamma < 0f) continue;

                        var y = alpha * a.y + beta * b.y + gamma * c.y;
                        // Keeping the largest y over triangles picks the upper surface where the
                        // closed mesh covers a post from above and below.
                        if (y > top[row * Size + column]) top[row * Size + column] = y;
                    }
                }
            }

            /// <summary>Bilinear between four posts, so a contact's height gives
            /// a plane rather than stair-stepping at a cell.</summary>
            public float Between(float u, float v)
            {
                // Fractional post coordinates: u = 0 gives 1.1 / 0.017322835 = 63.5, halfway
                // between posts 63 and 64.
                float x = (u + Reach) / Cell;
                float y = (v + Reach) / Cell;

                int column = Mathf.FloorToInt(x);
                int row = Mathf.FloorToInt(y);

                // The post and its +1 neighbours on both axes must be on the grid, otherwise the
                // point is off the map.
                if (column < 0 || row < 0 || column + 1 >= Size || row + 1 >= Size)
                    return float.NegativeInfinity;

                var a = heights[row * Size + column];
                var b = heights[row * Size + column + 1];
                var c = heights[(row + 1) * Size + column];
                var d = heights[(row + 1) * Size + column + 1];

                // If any of the four posts is uncovered the result is negative infinity rather
                // than a blend toward it.
                if (float.IsNegativeInfinity(Mathf.Min(Mathf.Min(a, b), Mathf.Min(c, d))))
                    return float.NegativeInfinity;

                float weight_x = x - column;
                float weight_y = y - row;

                // Blends along x on both rows, then along z between them.
                return Mathf.Lerp(Mathf.Lerp(a, b, weight_x), Mathf.Lerp(c, d, weight_x), weight_y);
            }

            /// <summary>The least of the surrounding neighbourhood.</summary>
            public float At(float u, float v)
            {
                // center and ring are the column and row of the post at or below u and v.
                int center = Mathf.FloorToInt((u + Reach) / Cell);
                int ring = Mathf.FloorToInt((v + Reach) / Cell);

                // The 4×4 block reaches one post before and two after on each axis, so all of them
                // must fit on the grid.
                if (center < 1 || ring < 1 || center + 2 >= Size || ring + 2 >= Size)
                    return float.NegativeInfinity;

                var result = float.MaxValue;

                // The minimum of sixteen posts around the cell gives a low estimate; one uncovered
                // post in the block makes the result negative infinity.
                for (int dr = -1; dr <= 2; dr++)
                for (int dc = -1; dc <= 2; dc++)
                    result = Mathf.Min(result, heights[(ring + dr) * Size + center + dc]);

                return result;
            }
        }

        /// <summary>
        /// Build state for a rounded shape: seeded soft limiting planes and a scale measured once,
        /// used to turn icosphere directions into surface points at any level.
        /// </summary>
        internal sealed class Rounded
        {
            readonly int shape;
            /// <summary>
            /// Drives all of this shape's noise and plane draws; it is derived differently from the
            /// faceted seed for the same index.
            /// </summary>
            readonly uint seed;
            readonly bool outcrop;
            /// <summary>
            /// Lowest y of the unscaled, unbroken surface; Point subtracts it so that surface's
            /// bottom sits on Base.
            /// </summary>
            float minY;

            /// <summary>
            /// Limiting planes as normal, reach from the origin, and SoftMin blend width.
            /// </summary>
            readonly List<(Vector3 normal, float reach, float sharpness)> planes =
                new List<(Vector3 normal, float reach, float sharpness)>();

            /// <summary>
            /// Stays at one until the constructor has measured the surface.
            /// </summary>
            Vector3 scale = Vector3.one;

            public Rounded(int shape)
            {
                this.shape = shape;
                outcrop = shape >= 7;
                seed = GroundRandom.Mix((uint) (3903975 + shape * -1640531527));

                var random = new GroundRandom(seed);

                // A unit vector with its y drawn in the given band and a random heading around the
                // vertical axis; r is the horizontal length that keeps it unit.
                Vector3 Direction(float lowY, float highY)
                {
                    var y = random.Range(lowY, highY);
                    var turn = random.Next() * Mathf.PI * 2f;
                    var r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                    return new Vector3(Mathf.Cos(turn) * r, y, Mathf.Sin(turn) * r);
                }

                // Low cheeks round the sides, then four planes across the top.
                int cheeks = 10 + random.Int(4);
                // Side cheeks with shallow upward normals and reaches drawn by Range(0.74, 0.95);
                // each caps the radius in its direction.
                for (int i = 0; i < cheeks; i++)
                {
                    planes.Add((Direction(0.05f, 0.55f), random.Range(0.74f, 0.95f), 0.03f));
                }

                // Four steep top planes drawn with smaller reach arguments than the cheeks, so the
                // crown is cut flatter than the sides.
                for (int i = 0; i < 4; i++)
                {
                    planes.Add((Direction(0.75f, 0.98f), random.Range(0.4f, 0.58f), 0.03f));
                }

                // Measured unbroken, then scaled to unit spread and the same
                // height the faceted shapes are normalized to.
                float spread = 0f;
                // outcrop and planes are set before this loop because Raw and Subdivisions read
                // them; the sample uses broken = false, so the side-band carving does not shift
                // the scale.
                float top = float.MinValue;
                minY = float.MaxValue;

                foreach (var v in Icosphere(Subdivisions(0)).vertices)
                {
                    var q = Raw(v, false).position;
                    spread = Mathf.Max(spread, new Vector2(q.x, q.z).magnitude);
                    top = Mathf.Max(top, q.y);
                    minY = Mathf.Min(minY, q.y);
                }

                // Horizontal scale brings the widest point to radius 1 and vertical scale brings
                // the height to 1.55; the 0.001 floors avoid dividing by zero. For example spread
                // 1.25 and height 1.24 give scales 0.8 and 1.25.
                scale = new Vector3(
                    1f / Mathf.Max(spread, 0.001f),
                    1.55f / Mathf.Max(top - minY, 0.001f),
                    1f / Mathf.Max(spread, 0.001f));
            }

            int Subdivisions(int level)
            {
                // Outcrops get one extra pass on top of the level count: level 0 gives 4
                // subdivisions (5120 triangles), level 1 gives 2 (320), level 2 gives 1 (80).
                return (outcrop ? 1 : 0) + (level == 0 ? 3 : level == 1 ? 1 : 0);
            }

            (Vector3 position, float hardness, float cavity) Raw(Vector3 d, bool broken = true)
            {
                // Sample point in noise space: the direction scaled by 1.6 and shifted by seed
                // remainders, so each shape reads a different region of the same lattice noise.
                var p = d * 1.6f + new Vector3(seed % 97u, seed % 89u, seed % 83u) * 0.37f;
                var roundness = Fbm(p * 0.8f, 3) - 0.5f;
                var teeth = Fbm(p * 3.2f, 2) - 0.5f;
                // Radius starts at 1 and is moved by low-frequency roundness and higher-frequency
                // teeth, both centred on zero by the -0.5.
                var radius = 1f + roundness * 0.3f
                             + teeth * (outcrop ? 0.12f : 0.07f);

                foreach (var (normal, reach, sharpness) in planes)
                {
                    var depth = Vector3.Dot(d, normal);
                    // A plane nearly side-on to d would cap the radius only at a huge distance,
                    // and one behind d not at all, so both are skipped.
                    if (depth <= 0.05f) continue;

                    // The ray along d meets the plane n·x = reach at distance reach / (d·n);
                    // SoftMin pulls the radius down to it with a rounded join. For reach 0.8 and
                    // d·n 0.9 the cap is about 0.89.
                    radius = SoftMin(radius, reach / depth, sharpness);
                }

                // An outcrop's side band gets facets and ridged crags.
                var crag = 0f;
                if (outcrop && broken)
                {
                    // Band weight: 0 at d.y 0.7 rising to 1 by 0.35, times 0 at -0.1 rising to 1
                    // by 0.1, so it is full for d.y between 0.1 and 0.35.
                    var fringe = Mathf.SmoothStep(0f, 1f, (0.7f - d.y) / 0.35f)
                                 * Mathf.SmoothStep(0f, 1f, (d.y + 0.1f) / 0.2f);
                    crag = Ridged(p * 6.1f) * fringe;
                    // In the band the radius loses OutcropFacet times the facet value and
                    // OutcropCrag times the ridged value; full band, facet 0.6 and crag 0.5 give 1
                    // - 0.15 - 0.075 = 0.775 of the radius.
                    radius *= 1f - fringe * OutcropFacet * FacetAt(seed, p * OutcropFacetSize) - OutcropCrag * crag;
                }

                var position = d * radius;

                // Heights above the origin are squashed by 0.55 plus 0.35 times an Fbm sample,
                // giving uneven flattened tops.
                if (outcrop && position.y > 0f)
                    position.y *= 0.55f + 0.35f * Fbm(p * 1.9f + new Vector3(3f, 7f, 1f), 2);

                // Heights below the origin are halved, so the underside stays shallow.
                if (position.y < 0f)
                    position.y *= 0.5f;

                // Hardness falls with negative teeth and in cragged parts, where crag 1 takes it
                // down a further 30%.
                var hardness = Mathf.Clamp01(0.82f + teeth * 1.6f) * Mathf.Lerp(1f, 0.7f, crag);

                return (position, hardness, Noise(p * 1.3f));
            }

            (Vector3 position, float hardness, float cavity) Point(Vector3 d)
            {
                var (position, hardness, cavity) = Raw(d, true);

                // Scaled to the measured spread and height and shifted so the measured bottom
                // lands on Base.
                return (new Vector3(position.x * scale.x, Base + (position.y - minY) * scale.y, position.z * scale.z),
                    hardness, cavity);
            }

            /// <summary>The positions and triangles of a level.</summary>
            public (Vector3[] positions, List<int> triangles) Positions(int level)
            {
                // A surface point depends only on its direction, so shared icosphere vertices keep
                // the surface closed at every level.
                var (points, triangles) = Icosphere(Subdivisions(level));
                var positions = new Vector3[points.Count];

                for (int i = 0; i < points.Count; i++)
                    positions[i] = Point(points[i]).position;

                return (positions, triangles);
            }

            public Mesh Build(int level, bool readable)
            {
                var (points, triangles) = Icosphere(Subdivisions(level));

                var vertices = new Vector3[points.Count];
                var colors = new Color[points.Count];

                for (int i = 0; i < points.Count; i++)
                {
                    var (position, hardness, cavity) = Point(points[i]);
                    vertices[i] = position;
                    // Colour channels: hardness, height above Base as a share of 1.55 clamped to
                    // 0..1, the cavity noise, and the ScanOf value.
                    colors[i] = new Color(hardness, Mathf.Clamp01((position.y - Base) / 1.55f), cavity,
                        ScanOf(shape));
                }

                var mesh = new Mesh { name = $"Rock {shape} level {level}" };

                // An outcrop's finer levels are split per triangle, so they
                // shade flat.
                if (outcrop && level < 2)
                {
                    // Each triangle gets its own three vertices copied from the shared ones, so
                    // RecalculateNormals has no neighbours to average and the facets shade flat.
                    // Level 0 has 5120 triangles, giving 15360 vertices, within 16-bit indices.
                    var planar = new Vector3[triangles.Count];
                    var coloured = new Color[triangles.Count];
                    var indices = new int[triangles.Count];

                    for (int i = 0; i < triangles.Count; i++)
                    {
                        planar[i] = vertices[triangles[i]];
                        coloured[i] = colors[triangles[i]];
                        indices[i] = i;
                    }

                    mesh.indexFormat = planar.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                    mesh.SetVertices(planar);
                    mesh.SetColors(coloured);
                    mesh.SetTriangles(indices, 0);
                }
                else
                {
                    // Shared vertices keep averaged normals, so this path shades smoothly.
                    mesh.SetVertices(vertices);
                    mesh.SetColors(colors);
                    mesh.SetTriangles(triangles, 0);
                }

                // Normals and bounds are recomputed after the vertex data is set on either path.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                mesh.UploadMeshData(!readable);

                return mesh;
            }

            /// <summary>The finest level's bounding sphere about the middle of
            /// its vertical extent.</summary>
            public Vector4 Sphere()
            {
                // Measures the finest level only; the coarser levels are not included.
                var (points, _) = Icosphere(Subdivisions(0));

                float lo = float.MaxValue;
                float hi = float.MinValue;
                var vertices = new List<Vector3>(points.Count);

                foreach (var d in points)
                {
                    var v = Point(d).position;
                    vertices.Add(v);
                    lo = Mathf.Min(lo, v.y);
                    hi = Mathf.Max(hi, v.y);
                }

                var center = new Vector3(0f, (lo + hi) / 2f, 0f);
                float radius = 0f;

                foreach (var v in vertices)
                    radius = Mathf.Max(radius, (v - center).magnitude);

                return new Vector4(center.x, center.y, center.z, radius * 1.02f);
            }

            /// <summary>
            /// Polynomial smooth minimum: when a and b differ by at least k it returns the smaller,
            /// otherwise it blends and dips a little below both. For a = b = 1 and k = 0.03, t =
            /// 0.5 and the result is 1 - 0.03 × 0.25 = 0.9925.
            /// </summary>
            static float SoftMin(float a, float b, float k)
            {
                var t = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);

                return Mathf.Lerp(b, a, t) - k * t * (1f - t);
            }

            float Noise(Vector3 p)
            {
                // Value noise: a hashed value at each integer lattice corner, blended trilinearly
                // across the cell holding p.
                int x = Mathf.FloorToInt(p.x);
                int y = Mathf.FloorToInt(p.y);
                int z = Mathf.FloorToInt(p.z);

                float Lattice(int dx, int dy, int dz) =>
                    (GroundRandom.Mix(seed ^ GroundRandom.Mix((uint) ((x + dx) * -1640531535)
                        ^ GroundRandom.Mix((uint) ((y + dy) * -2048144777 ^ (z + dz) * -1028477379)))) >> 8)
                    * 5.9604645e-08f;

                float fx = p.x - x;
                float fy = p.y - y;
                float fz = p.z - z;
                // The 3t² - 2t³ fade has zero slope at the lattice planes, so the noise shows no
                // creases along them.
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                fz = fz * fz * (3f - 2f * fz);

                return Mathf.Lerp(
                    Mathf.Lerp(Mathf.Lerp(Lattice(0, 0, 0), Lattice(1, 0, 0), fx),
                        Mathf.Lerp(Lattice(0, 1, 0), Lattice(1, 1, 0), fx), fy),
                    Mathf.Lerp(Mathf.Lerp(Lattice(0, 0, 1), Lattice(1, 0, 1), fx),
                        Mathf.Lerp(Lattice(0, 1, 1), Lattice(1, 1, 1), fx), fy),
                    fz);
            }

            float Ridged(Vector3 p)
            {
                // Two octaves of folded noise: 1 - |2n - 1| peaks where the noise crosses its
                // middle and squaring sharpens those peaks into ridges. Dividing by the amplitude
                // total 0.75 keeps the range of a single octave.
                float sum = 0f;
                float amplitude = 0.5f;
                float total = 0f;

                for (int octave = 0; octave < 2; octave++)
                {
                    float ridge = 1f - Mathf.Abs(Noise(p) * 2f - 1f);
                    sum += ridge * ridge * amplitude;
                    total += amplitude;
                    p *= 2.1f;
                    amplitude *= 0.5f;
                }

                return sum / total;
            }

            float Fbm(Vector3 p, int octaves)
            {
                // Octaves step in frequency by 2.03 with halving amplitude, and the sum is divided
                // by the amplitude total; three octaves weigh 0.5, 0.25 and 0.125 over 0.875.
                float sum = 0f;
                float amplitude = 0.5f;
                float total = 0f;

                for (int octave = 0; octave < octaves; octave++)
                {
                    sum += Noise(p) * amplitude;
                    total += amplitude;
                    p *= 2.03f;
                    amplitude *= 0.5f;
                }

                return sum / total;
            }
        }

        /// <summary>One faceted shape: its convex hull, coarse and fine face
        /// lists, chips, carved facets and cracks, and crag meshes.</summary>
        sealed class Shape
        {
            /// <summary>
            /// Shape index, read for branch choices, colour alpha and the slab ripple test.
            /// </summary>
            readonly int shape;
            /// <summary>
            /// Seed for every draw and noise lookup of this shape; Gather and Break mix it further
            /// into their own streams.
            /// </summary>
            readonly uint seed;
            /// <summary>
            /// Fine hull faces after chipping and normalizing; Break turns them into hull planes
            /// and the starting surface.
            /// </summary>
            readonly List<List<Vector3>> faces;
            /// <summary>
            /// Faces for the coarsest level, cut from fewer planes and without chips.
            /// </summary>
            readonly List<List<Vector3>> coarse;
            /// <summary>
            /// Surface after the first carving pass, drawn at level 1 when the shape has no crag.
            /// </summary>
            List<(List<Vector3> face, int id, Vector3 normal)> middle;
            /// <summary>
            /// Surface after both carving passes, drawn at level 0 when the shape has no crag.
            /// </summary>
            List<(List<Vector3> face, int id, Vector3 normal)> broken;
            /// <summary>
            /// Displacement amplitude for the coarsest level; Displace doubles it.
            /// </summary>
            readonly float roughness;
            /// <summary>
            /// Blend weight between smooth and ridged noise inside Rough.
            /// </summary>
            readonly float ridged;
            readonly Family family;
            /// <summary>
            /// Horizontal direction the slab top ripples run along.
            /// </summary>
            readonly Vector2 ropeDirection;
            /// <summary>
            /// Crag shell triangles for level 0, three entries per triangle; they stay null for
            /// slabs, which never run Crag.
            /// </summary>
            List<(Vector3 position, float hardness, int id)> cragFine;
            List<(Vector3 position, float hardness, int id)> cragMiddle;

            /// <summary>
            /// A chip is kept only if its new face is at most 2% of the surface measured before
            /// chipping.
            /// </summary>
            const float MaxChipShare = 0.02f;
            /// <summary>
            /// Draws each chip gets before it is given up.
            /// </summary>
            const int ChipTries = 4;
            /// <summary>
            /// Wedges anchored below this height are rejected, and Facets measures faces only above
            /// it.
            /// </summary>
            const float GroundLine = -0.05f;
            /// <summary>
            /// Added to crack wall ids; Cavity darkens any id at or above it.
            /// </summary>
            const int CrackId = 1048576;
            /// <summary>
            /// Draws each TryCarve gets before giving up.
            /// </summary>
            const int BreakTries = 8;
            /// <summary>
            /// Lump ids start here, above the face and wedge ids Break hands out.
            /// </summary>
            const int LumpId = 65536;
            /// <summary>
            /// Crag triangle ids are this plus solid × 64 + plane index, from Crag.
            /// </summary>
            const int CragId = 262144;
            /// <summary>
            /// Height of the ring Gather measures reach at and stands pillar feet on.
            /// </summary>
            const float GroundY = 0.35f;
            const float Buried = 0f;

            /// <summary>
            /// Reference point for outward normals and displacement, set at the end of the
            /// constructor.
            /// </summary>
            public Vector3 Center { get; private set; }

            /// <summary>
            /// The fine hull's planes, inside where n·p ≤ offset; filled by Break and read by
            /// Carve, Cavity, Gather and Crag.
            /// </summary>
            readonly List<(Vector3 normal, float offset)> hull = new List<(Vector3 normal, float offset)>();

            /// <summary>
            /// Faces of the unmerged lumps with id, outward normal and whether they also appear at
            /// the middle level.
            /// </summary>
            readonly List<(List<Vector3> face, int id, Vector3 normal, bool both)> lumps =
                new List<(List<Vector3> face, int id, Vector3 normal, bool both)>();

            /// <summary>
            /// Plane sets of the merged pillars; Crag wraps them together with the hull.
            /// </summary>
            readonly List<List<(Vector3 normal, float offset)>> solids = new List<List<(Vector3 normal, float offset)>>();

            public Shape(int shape)
            {
                this.shape = shape;
                seed = GroundRandom.Mix((uint) (8010769 + shape * -1640531527));

                var random = new GroundRandom(seed);
                // fine and surface are captured by SmallChip before they hold real values;
                // SmallChip is only called after both are filled further down.
                List<(Vector3 normal, float offset)> fine = null;
                float surface = 0f;

                Vector3 Direction(float minY, float maxY)
                {
                    var y = random.Range(minY, maxY);
                    var turn = random.Next() * Mathf.PI * 2f;
                    var r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                    return new Vector3(Mathf.Cos(turn) * r, y, Mathf.Sin(turn) * r);
                }

                // A ring of side planes, evenly spread with some jitter.
                List<(Vector3 normal, float offset)> Ring(int count, float minY, float maxY, float minOffset,
                    float maxOffset, float steepest = 0f)
                {
                    // count side planes spread evenly by angle from a random start, each turned
                    // off its slot by a drawn fraction of a step.
                    var result = new List<(Vector3 normal, float offset)>(count);
                    var start = random.Next() * Mathf.PI * 2f;

                    for (int i = 0; i < count; i++)
                    {
                        var turn = start + (i + random.Range(-0.35f, 0.35f)) * Mathf.PI * 2f / count;
                        // The absolute value keeps every ring normal level or tilting up, so the
                        // ring never overhangs. Below steepest, y is reflected up by half the gap:
                        // steepest 0.16 and y 0.1 give 0.19.
                        var y = Mathf.Abs(random.Range(minY, maxY));
                        if (y < steepest)
                            y = steepest + (steepest - y) * 0.5f;
                        var r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                        result.Add((new Vector3(Mathf.Cos(turn) * r, y, Mathf.Sin(turn) * r),
                            random.Range(minOffset, maxOffset)));
                    }

                    return result;
                }

                Vector3 Jitter(float j) =>
                    new Vector3(random.Range(-j, j), random.Range(-j, j), random.Range(-j, j));

                Vector3 Tilt(Vector3 mean)
                {
                    // A jittered direction around the mean; a downward result has its y flipped
                    // and halved, so chip planes never face the floor. For example (0.6, -0.4,
                    // 0.7) becomes (0.6, 0.2, 0.7) before normalizing.
                    var tilted = (mean.normalized + Jitter(0.35f)).normalized;

                    return tilted.y < 0f ? new Vector3(tilted.x, -tilted.y * 0.5f, tilted.z).normalized : tilted;
                }

                // A chip is kept only when it cuts a face small against the
                // whole surface.
                bool SmallChip((Vector3 normal, float offset) chip)
                {
                    // Recuts the current fine planes with the chip added; the chip's face is the
                    // one whose corners all lie on its plane within 0.0001.
                    var candidates = new List<(Vector3 normal, float offset)>(fine);
                    candidates.Add(chip);

                    foreach (var face in Cut(candidates))
                    {
                        if (face.TrueForAll(p => Mathf.Abs(Vector3.Dot(chip.normal, p) - chip.offset) < 0.0001f))
                            return Area(face) <= MaxChipShare * surface;
                    }

                    // A chip plane that leaves no face of its own, because it misses the rock, is
                    // rejected.
                    return false;
                }

                List<(Vector3 normal, float offset)> body;
                var chips = new List<(Vector3 normal, float offset)>();
                int dents;

                // Each group gets its own plane ring, crown, dent count, roughness and ridged
                // weight; everything drawn here sets the rock's outline before any chipping.
                if (shape == 0)
                {
                    body = Ring(13 + random.Int(4), -0.2f, 0.32f, 0.68f, 0.95f);
                    Crown(chips, ref random, 4, Vector2.zero, 0.68f, 0.4f, 0.9f, 0.99f);
                    dents = 3;
                    roughness = 0.05f;
                    ridged = 0.45f;
                }
                else if (shape == 1)
                {
                    body = Ring(7 + random.Int(3), -0.2f, 0.35f, 0.52f, 0.9f);
                    Crown(chips, ref random, 3, Vector2.zero, 0.55f, 0.32f, 0.88f, 0.98f);
                    dents = 3;
                    roughness = 0.045f;
                    ridged = 0.6f;
                }
                else if (shape < 3)
                {
                    body = Ring(16 + random.Int(5), -0.2f, 0.3f, 0.8f, 0.95f);
                    Crown(chips, ref random, 3, Vector2.zero, 0.78f, 0.45f, 0.9f, 0.99f);
                    dents = 2;
                    roughness = 0.055f;
                    ridged = 0.35f;
                }
                else if (shape < 5)
                {
                    body = Ring(17 + random.Int(6), -0.3f, 0.38f, 0.45f, 0.95f);
                    Crown(chips, ref random, 2, Vector2.zero, 0.5f, 0.3f, 0.84f, 0.97f);
                    dents = 2;
                    roughness = 0.085f;
                    ridged = 0.8f;
                }
                else if (shape < 7)
                {
                    // Slabs get one nearly flat top plane at 0.22 instead of a crown, and side
                    // normals kept at least 0.16 steep.
                    chips.Add((Direction(0.96f, 0.995f), 0.22f));
                    body = Ring(8 + random.Int(4), -0.45f, 0.5f, 0.72f, 1f, 0.16f);
                    dents = 2;
                    roughness = 0.02f;
                    ridged = 0.3f;
                }
                else
                {
                    body = Ring(9 + random.Int(4), -0.3f, 0.6f, 0.78f, 1f);
                    for (int n = 0; n < 4; n++)
                        chips.Add((Direction(0.8f, 0.97f), random.Range(0.4f, 0.58f)));
                    dents = 0;
                    roughness = 0.06f;
                    ridged = 0.5f;
                }

                // The flat floor the rock stands on.
                var floor = (normal: Vector3.down, offset: 0.6f);
                var planes = new List<(Vector3 normal, float offset)>(body);
                planes.AddRange(chips);
                planes.Add(floor);

                var corners = new List<Vector3>();
                // Collects distinct corners above y 0.1 from the plain cut; these are the
                // candidates for dents.
                foreach (var piece in Cut(planes))
                foreach (var p in piece)
                {
                    if (p.y > 0.1f && !corners.Exists(q => (q - p).sqrMagnitude < 1e-6f))
                        corners.Add(p);
                }

                // Dents: planes cut near upper corners.
                for (int s = 0; s < dents && corners.Count > 0; s++)
                {
                    // A dent plane faces roughly along the corner's direction from the origin and
                    // sits a drawn depth inside the corner, so it shaves that corner off.
                    var corner = corners[random.Int(corners.Count)];
                    var dent = (corner.normalized + new Vector3(
                        random.Range(-0.3f, 0.3f), random.Range(-0.3f, 0.3f),
                        random.Range(-0.3f, 0.3f))).normalized;

                    planes.Add((dent, Vector3.Dot(dent, corner) - random.Range(0.08f, 0.16f)));
                }

                // The coarse picture keeps only five of the side planes for the
                // first three shapes.
                if (shape < 3)
                {
                    // Five side planes picked evenly by index: with 14 in the ring it keeps 0, 2,
                    // 5, 8 and 11.
                    var thin = new List<(Vector3 normal, float offset)>();
                    for (int x = 0; x < 5; x++)
                        thin.Add(body[x * body.Count / 5]);
                    thin.AddRange(chips);
                    thin.Add(floor);

                    coarse = CutWithoutBox(thin);
                }
                else
                {
                    coarse = CutWithoutBox(planes);
                }

                // Normalize scales each face list on its own, so the coarse hull also ends with
                // radius 1 and height 1.55 above Base.
                Normalize(coarse);

                // Drawn for every shape; only the slab ripples in Displace read it.
                var ropeAngle = random.Next() * Mathf.PI * 2f;
                ropeDirection = new Vector2(Mathf.Cos(ropeAngle), Mathf.Sin(ropeAngle));

                family = Family.Of(shape);

                // Upper corners with the summed normals of their faces, and
                // long upper edges with the summed normals of both faces.
                fine = new List<(Vector3 normal, float offset)>(planes);
                // Distinct upper corners, each with the sum of the outward normals of the faces
                // meeting there.
                var edged = new List<(Vector3 surface, Vector3 inside)>();
                // Upper edges longer than 0.15 (squared 0.0225), each with the summed normals of
                // the faces that share it.
                var crossed = new List<(Vector3 near, Vector3 far, Vector3 inside)>();

                foreach (var piece in Cut(fine))
                {
                    // Outward is judged against the origin, taken as a point inside the cut hull.
                    var outward = OutwardNormal(piece, Vector3.zero);

                    for (int k = 0; k < piece.Count; k++)
                    {
                        var a = piece[k];
                        var b = piece[(k + 1) % piece.Count];

                        if (a.y > 0.1f)
                        {
                            int at = edged.FindIndex(o => (o.surface - a).sqrMagnitude < 1e-6f);
                            if (at < 0)
                                edged.Add((a, outward));
                            else
                                edged[at] = (a, edged[at].inside + outward);
                        }

                        if (a.y > 0.1f && b.y > 0.1f && (a - b).sqrMagnitude > 0.0225f)
                        {
                            // An edge met again with its ends swapped comes from the neighbouring
                            // face, so that face's normal is added to the stored one.
                            int at = crossed.FindIndex(o =>
                                (o.near - b).sqrMagnitude < 1e-6f && (o.far - a).sqrMagnitude < 1e-6f);

                            if (at < 0)
                                crossed.Add((a, b, outward));
                            else
                                crossed[at] = (crossed[at].near, crossed[at].far, crossed[at].inside + outward);
                        }
                    }
                }

                // Total surface area before any chips; SmallChip compares every chip against this
                // fixed value.
                surface = 0f;

                foreach (var piece in Cut(fine))
                    surface += Area(piece);

                // Corner chips.
                for (int k = 0; k < family.cornerChips && edged.Count > 0; k++)
                for (int tries = 0; tries < ChipTries; tries++)
                {
                    // Up to family.cornerChips chips, each given ChipTries draws; a draw that
                    // fails SmallChip is redrawn and one that passes ends the tries.
                    var edge = edged[random.Int(edged.Count)];

                    var normal = Tilt(edge.inside);
                    // The offset is the corner's own value along the tilted normal minus a drawn
                    // depth, so the plane cuts just under the corner.
                    var chip = (normal, Vector3.Dot(normal, edge.surface) - random.Range(0.05f, 0.12f));

                    if (SmallChip(chip))
                    {
                        fine.Add(chip);
                        break;
                    }
                }

                // Edge chips, skewed along the edge.
                for (int k = 0; k < family.edgeChips && crossed.Count > 0; k++)
                for (int tries = 0; tries < ChipTries; tries++)
                {
                    var (near, far, inside) = crossed[random.Int(crossed.Count)];

                    // The chip centres on a drawn point along the middle of the edge, with its
                    // normal skewed along the edge toward one end, so the chip is lopsided.
                    var along = Vector3.Lerp(near, far, random.Range(0.25f, 0.75f));
                    var skew = (far - near).normalized
                               * ((random.Next() < 0.5f ? -1 : 1) * random.Range(0.3f, 0.6f));
                    var normal = Tilt(inside.normalized + skew);

                    var chip = (normal, Vector3.Dot(normal, along) - random.Range(0.03f, 0.08f));

                    if (SmallChip(chip))
                    {
                        fine.Add(chip);
                        break;
                    }
                }

                // CutWithoutBox bevels any face still lying on the cutting box, then Normalize
                // fits the result to the unit footprint.
                faces = CutWithoutBox(fine);
                Normalize(faces);

                // Break runs first because it fills hull, which Gather and Crag read.
                Break();

                // Boulders and clinkers get lumps and a crag shell; slabs keep their carved faces.
                if (shape < 5)
                {
                    Gather();
                    Crag();
                }

                // Set last; Triangles and Displace read it afterwards.
                Center = new Vector3(0f, 0.1f, 0f);
            }

            // Crown planes: count planes around a middle, through points at
            // the given height.
            static void Crown(List<(Vector3 normal, float offset)> into, ref GroundRandom random, int count,
                Vector2 middle, float height, float reach, float minY, float maxY)
            {
                // Spreads count planes evenly by angle around middle, whose y is used as z, each
                // with a steep upward normal drawn between minY and maxY.
                var start = random.Next() * Mathf.PI * 2f;

                for (int i = 0; i < count; i++)
                {
                    var turn = start + (i + random.Range(-0.3f, 0.3f)) * Mathf.PI * 2f / count;
                    var y = random.Range(minY, maxY);
                    var r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                    var normal = new Vector3(Mathf.Cos(turn) * r, y, Mathf.Sin(turn) * r);
                    // The through point lies a drawn share of reach out from middle along the
                    // plane's heading and up to 0.08 below height, so each plane slopes down away
                    // from the centre.
                    var distance = reach * random.Range(0.3f, 1f);
                    var through = new Vector3(middle.x + Mathf.Cos(turn) * distance,
                        height - random.Range(0f, 0.08f), middle.y + Mathf.Sin(turn) * distance);

                    // Offset n·through puts the plane through that point.
                    into.Add((normal, Vector3.Dot(normal, through)));
                }
            }

            // Pillars merged into the crag's solids, and lumps standing round
            // the foot of the rock.
            void Gather()
            {
                // Own random stream, so draws here leave the constructor's and Break's draws
                // unchanged.
                var random = new GroundRandom(GroundRandom.Mix(seed ^ 5359523u));
                var body = hull;
                // A lump face is dropped only when every corner lies more than 0.46 inside every
                // hull plane.
                const float margin = 0.46f;
                var id = LumpId;

                // How far out the hull reaches in a direction at ground height.
                float Reach(float angle)
                {
                    // Solves n·(t·dir + (0, GroundY, 0)) = offset for t on each plane facing the
                    // direction; the nearest t is where the hull ends. Starts at 2 when no plane
                    // faces that way, then clamps to 0.15..1.
                    var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    float best = 2f;

                    foreach (var (normal, offset) in body)
                    {
                        var facing = Vector3.Dot(normal, direction);
                        if (facing > 1e-6f)
                            best = Mathf.Min(best, (offset - normal.y * GroundY) / facing);
                    }

                    return Mathf.Clamp(best, 0.15f, 1f);
                }

                bool Inside(Vector3 p) =>
                    body.TrueForAll(b => Vector3.Dot(b.normal, p) < b.offset - margin);

                void Pillar(Vector2 at, float radius, float top, int sideCount, int crown, bool both, bool merge)
                {
                    // Builds a prism from sideCount side planes round a foot at GroundY, a crown
                    // and a floor, then either keeps the planes for Crag (merge) or cuts them into
                    // lump faces.
                    var planes = new List<(Vector3 normal, float offset)>();
                    var turn = random.Next() * Mathf.PI * 2f;
                    var squashAngle = random.Next() * Mathf.PI;
                    var squash = random.Range(0.7f, 1f);
                    var foot = new Vector3(at.x, GroundY, at.y);
                    // Small pillars lean less: radius 0.15 gives lean 0.2, and radius 0.3 or more
                    // gives 0.4; the side normals' y is drawn up to lean.
                    var lean = 0.4f * Mathf.Min(1f, radius / 0.3f);

                    for (int side = 0; side < sideCount; side++)
                    {
                        var angle = turn + (side + random.Range(-0.22f, 0.22f)) * Mathf.PI * 2f / sideCount;
                        var y = Mathf.Abs(random.Range(-0.4f * lean, lean));
                        var r = Mathf.Sqrt(1f - y * y);
                        var normal = new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
                        // The extent is squashed across one random axis: full where the side faces
                        // along squashAngle, scaled by squash where it faces across it.
                        var extent = radius * random.Range(0.75f, 1f)
                                     * Mathf.Lerp(squash, 1f, Mathf.Abs(Mathf.Cos(angle - squashAngle)));

                        // The offset puts the plane extent × r out from the foot horizontally, r
                        // being the normal's horizontal length.
                        planes.Add((normal, Vector3.Dot(normal, foot) + extent * r));
                    }

                    Crown(planes, ref random, crown, at, top, radius * 0.5f, 0.84f, 0.98f);
                    // Floor plane keeping y ≥ -0.55, the same height as Base.
                    planes.Add((Vector3.down, 0.55f));

                    if (merge)
                    {
                        solids.Add(planes);
                        return;
                    }

                    // Centre halfway up the pillar, used only to orient the cut faces outward.
                    var centre = new Vector3(at.x, (top + Base) / 2f, at.y);

                    foreach (var piece in Cut(planes))
                    {
                        var normal = OutwardNormal(piece, centre);
                        // The id advances for every piece, kept or not, so each lump face id is
                        // unique.
                        id++;

                        // Bottom faces and faces buried deep in the hull are never seen and are
                        // skipped.
                        if (normal.y < -0.9f || piece.TrueForAll(Inside)) continue;

                        // Corners are pulled into the narrowing footprint after the cut.
                        for (int s = 0; s < piece.Count; s++)
                            piece[s] = Within(piece[s]);

                        lumps.Add((piece, id, normal, both));
                    }
                }

                // pillars is 2 plus random.Int(3); each stands near the hull's reach in its
                // direction, capped so distance plus radius stays within 0.98: reach 0.6 and a
                // drawn share of 0.4 give radius 0.24 and a distance of at most 0.74.
                int pillars = 2 + random.Int(3);
                var start = random.Next() * Mathf.PI * 2f;

                for (int i = 0; i < pillars; i++)
                {
                    var angle = start + (i + random.Range(-0.4f, 0.4f)) * Mathf.PI * 2f / pillars;
                    var reach = Reach(angle);
                    var radius = reach * random.Range(0.3f, 0.55f);
                    var distance = Mathf.Min(reach * random.Range(0.8f, 1.1f), 0.98f - radius);

                    // Merged pillars reach GroundY plus 0.65 times a drawn factor and go into
                    // solids for the crag shell.
                    Pillar(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance, radius,
                        GroundY + 0.65f * random.Range(0.25f, 0.75f), 6 + random.Int(3), 3, true, true);
                }

                int lumpCount = 3 + random.Int(4);

                for (int i = 0; i < lumpCount; i++)
                {
                    var angle = random.Next() * Mathf.PI * 2f;
                    var reach = Reach(angle);
                    // Lumps stand at or past the reach; a drawn share of at least 0.14 marks the
                    // lump both, so it also appears at the middle level.
                    var share = random.Range(0.08f, 0.2f);
                    var radius = reach * share;
                    var distance = Mathf.Min(reach * random.Range(0.95f, 1.45f), 0.98f - radius);

                    Pillar(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance, radius,
                        GroundY + radius * random.Range(0.6f, 1.4f), 5 + random.Int(2), 3, share >= 0.14f, false);
                }
            }

            // Pulls a point in to a footprint that narrows with height.
            static Vector3 Within(Vector3 q)
            {
                // The allowed radius is 1 up to y 0.05 and shrinks by 0.3 per unit above: at y
                // 1.05 it is 0.7. Points beyond it move straight in toward the axis, keeping their
                // height.
                var limit = Mathf.Min(1f, 1f - 0.3f * (q.y - 0.05f));
                var distance = Mathf.Sqrt(q.x * q.x + q.z * q.z);

                if (distance <= limit)
                    return q;

                return new Vector3(q.x * limit / distance, q.y, q.z * limit / distance);
            }

            // The crag meshes: a sphere shrink-wrapped onto the hull and the
            // merged pillars, roughened.
            void Crag()
            {
                // Rays start at core, 0.25 above the origin, and every solid is measured from
                // there.
                var core = new Vector3(0f, 0.25f, 0f);
                var all = new List<List<(Vector3 normal, float offset)>> { hull };
                all.AddRange(solids);
                // Same seed shift as Rough and Rounded.Raw, so the shell's noise differs per
                // shape.
                var shift = new Vector3(seed % 97u, seed % 89u, seed % 83u) * 0.37f;
                // The hit distance is grown by this factor before the roughness pulls it back in.
                const float grow = 1.225f;

                List<(Vector3 position, float hardness, int id)> Shell(int subdivisions)
                {
                    var (points, triangles) = Icosphere(subdivisions);
                    var shell = new (Vector3 position, float hardness, int id)[points.Count];

                    for (int i = 0; i < points.Count; i++)
                    {
                        // Directions are biased upward by adding 0.3 to y before normalizing, so
                        // more shell vertices land on the upper part.
                        var direction = (points[i].normalized + new Vector3(0f, 0.3f, 0f)).normalized;
                        // best starts at 0.05, the radius used when no solid is hit.
                        var best = 0.05f;
                        var hit = 0;

                        for (int s = 0; s < all.Count; s++)
                        {
                            // Slab test against one convex solid: far is the nearest exit plane
                            // along the ray and near the latest entry; a ray parallel to a plane
                            // with core outside it misses the solid.
                            var near = 0f;
                            var far = float.MaxValue;
                            var face = -1;

                            for (int t = 0; t < all[s].Count; t++)
                            {
                                var (normal, offset) = all[s][t];
                                var facing = Vector3.Dot(normal, direction);
                                var room = offset - Vector3.Dot(normal, core);

                                if (facing > 1e-6f)
                                {
                                    var x = room / facing;
                                    if (x < far)
                                    {
                                        far = x;
                                        face = t;
                                    }
                                }
                                else if (facing < -1e-6f)
                                {
                                    near = Mathf.Max(near, room / facing);
                                }
                                else if (room < 0f)
                                {
                                    far = -1f;
                                    break;
                                }
                            }

                            // The ray is inside the solid when far exceeds near; across solids the
                            // farthest exit wins, so the shell wraps the union of hull and merged
                            // pillars as seen from core. hit packs solid and plane, e.g. solid 2
                            // plane 5 gives 133.
                            if (far > near && far > best && far < CragSmall)
                            {
                                best = far;
                                hit = s * 64 + face;
                            }
                        }

                        var point = core + direction * best;
                        // worn is high where Rough is low; crag then leans toward it by CragFine.
                        var worn = Mathf.Clamp01(0.5f - 0.65f * Rough(point));
                        var ridge = Ridged(point * 4f + shift);
                        var crag = Mathf.Lerp(worn, ridge, CragFine);
                        var dent = Noise(point * 1.4f + shift * 1.7f);

                        // The radius grows by 1.225 then shrinks by crag and dent: crag 0.5 and
                        // dent 0.5 give 1.225 × (1 - 0.125 - 0.1) ≈ 0.95 of the hit distance.
                        // Within then pulls the point into the footprint, and hardness drops
                        // toward 0.55 with crag.
                        shell[i] = (Within(core + direction * (best * grow * (1f - CragDepth * crag - LobeDepth * dent))),
                            Mathf.Lerp(1f, 0.55f, crag), CragId + hit);
                    }

                    var result = new List<(Vector3 position, float hardness, int id)>(triangles.Count);

                    for (int i = 0; i < triangles.Count; i += 3)
                    {
                        int a = triangles[i];
                        int b = triangles[i + 1];
                        int c = triangles[i + 2];

                        // Triangles with all three corners below y 0 are dropped.
                        if (Mathf.Max(shell[a].position.y, Mathf.Max(shell[b].position.y, shell[c].position.y)) < 0f)
                            continue;

                        // Swaps b and c when the triangle faces toward core, comparing its cross
                        // product with the offset of its centroid from core (the corner sum minus
                        // 3 × core).
                        if (Vector3.Dot(Vector3.Cross(shell[b].position - shell[a].position,
                                    shell[c].position - shell[a].position),
                                shell[a].position + shell[b].position + shell[c].position - 3f * core) < 0f)
                            (b, c) = (c, b);

                        result.Add(shell[a]);
                        result.Add(shell[b]);
                        result.Add(shell[c]);
                    }

                    return result;
                }

                // Two shells: 2 subdivisions (320 triangles) for the middle level and 3 (1280) for
                // the finest, before low triangles are dropped.
                cragMiddle = Shell(2);
                cragFine = Shell(3);
            }

            static Vector3 NeverDown(Vector3 n)
            {
                // Removes any downward component, so wedge planes never face down; a vector left
                // near zero becomes straight up.
                if (n.y < 0f)
                    n.y = 0f;

                return n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
            }

            // The part of a polygon on the inner side of a plane.
            static List<Vector3> Clip(List<Vector3> polygon, Vector3 normal, float offset)
            {
                // Keeps the part where n·p ≤ offset, walking each edge once: the start corner is
                // kept if inside, and the crossing is added when the edge changes side.
                var result = new List<Vector3>(polygon.Count + 1);

                for (int i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Count];
                    var da = Vector3.Dot(normal, a) - offset;
                    var db = Vector3.Dot(normal, b) - offset;

                    if (da <= 0f)
                        result.Add(a);

                    // The crossing comes from interpolating the signed distances: da 0.2 and db
                    // -0.6 put it a quarter of the way from a to b.
                    if ((da <= 0f) != (db <= 0f))
                        result.Add(a + (b - a) * (da / (da - db)));
                }

                return result;
            }

            static bool Solid(List<Vector3> polygon)
            {
                // At least three corners and area above 1e-6, so slivers left by clipping count as
                // empty.
                return polygon.Count >= 3 && Area(polygon) > 1e-6f;
            }

            // The pieces of a polygon outside a wedge.
            static void Outside(List<Vector3> polygon, Wedge wedge, List<List<Vector3>> pieces)
            {
                // A wedge is the region where n·p ≥ offset for all its planes; clipping with the
                // negated plane keeps that side.
                var cut = polygon;

                foreach (var (normal, offset) in wedge.planes)
                {
                    cut = Clip(cut, -normal, -offset);
                    if (cut.Count < 3)
                        break;
                }

                // No solid overlap: the polygon passes through whole, as the same list instance.
                if (!Solid(cut))
                {
                    pieces.Add(polygon);
                    return;
                }

                // Peels the polygon plane by plane: the part outside each wedge plane is one
                // convex piece, and the part inside goes on to the next plane, so the pieces cover
                // everything outside the wedge without overlap.
                var rest = polygon;

                foreach (var (normal, offset) in wedge.planes)
                {
                    var outside = Clip(rest, normal, offset);
                    if (Solid(outside))
                        pieces.Add(outside);

                    rest = Clip(rest, -normal, -offset);
                    if (!Solid(rest))
                        return;
                }
            }

            // Cuts a wedge out of the surface: the surface outside it, plus the
            // wedge's own walls inside the hull and outside earlier wedges.
            (List<(List<Vector3> face, int id, Vector3 normal)> surface, float area) Carve(
                List<(List<Vector3> face, int id, Vector3 normal)> surface, List<Wedge> earlier, Wedge wedge, int id)
            {
                var result = new List<(List<Vector3> face, int id, Vector3 normal)>(surface.Count + 16);
                var pieces = new List<List<Vector3>>();

                // Every current face keeps only its parts outside the new wedge, with its id and
                // normal.
                foreach (var (face, faceId, normal) in surface)
                {
                    pieces.Clear();
                    Outside(face, wedge, pieces);

                    foreach (var piece in pieces)
                        result.Add((piece, faceId, normal));
                }

                // area sums only the new wall faces; TryCarve bounds it.
                float area = 0f;

                for (int h = 0; h < wedge.planes.Count; h++)
                {
                    var (normal, offset) = wedge.planes[h];
                    // An in-plane basis; the 8-by-8 square around the plane's point nearest the
                    // origin is larger than the ±1.4 box the rock lies in.
                    var u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    var v = Vector3.Cross(normal, u);
                    var origin = normal * offset;

                    var wall = new List<Vector3>
                    {
                        origin - 4f * u - 4f * v, origin + 4f * u - 4f * v,
                        origin + 4f * u + 4f * v, origin - 4f * u + 4f * v,
                    };

                    // Trimmed to the wedge by each of its other planes, keeping n·p ≥ offset.
                    for (int q = 0; q < wedge.planes.Count && wall.Count >= 3; q++)
                    {
                        if (q != h)
                            wall = Clip(wall, -wedge.planes[q].normal, -wedge.planes[q].offset);
                    }

                    // Then to the current hull, so wall parts outside the rock are cut away.
                    foreach (var (hullNormal, hullOffset) in hull)
                    {
                        if (wall.Count < 3)
                            break;

                        wall = Clip(wall, hullNormal, hullOffset);
                    }

                    if (!Solid(wall))
                        continue;

                    var kept = new List<List<Vector3>> { wall };

                    // Wall parts inside earlier wedges are rock already removed and are dropped.
                    foreach (var other in earlier)
                    {
                        var next = new List<List<Vector3>>();
                        foreach (var piece in kept)
                            Outside(piece, other, next);
                        kept = next;
                    }

                    foreach (var piece in kept)
                    {
                        // Walls get id + plane index, plus CrackId for cracks, and carry the wedge
                        // plane's normal, which points away from the rock that remains.
                        result.Add((piece, id + h + (wedge.crack ? CrackId : 0), normal));
                        area += Area(piece);
                    }
                }

                return (result, area);
            }

            // Carves facets, cracks and edge chips into the surface of the
            // slabs; the other shapes keep their plain faces.
            void Break()
            {
                // Own random stream for all carving draws.
                var random = new GroundRandom(GroundRandom.Mix(seed ^ 49734321u));
                var surface = new List<(List<Vector3> face, int id, Vector3 normal)>();
                var areas = new List<float>();
                var wedges = new List<Wedge>();
                float total = 0f;
                float whole = 0f;
                float volume = 0f;
                // keep is the least volume the rock may be left with after each wedge.
                float keep = 0f;
                int nextId = 0;

                // Divergence-theorem volume: each face adds (p0·n) × area / 3 with outward n. For
                // a unit cube from the origin only the three far faces add 1 each, giving 3 / 3 =
                // 1.
                float Volume(List<(List<Vector3> face, int id, Vector3 normal)> of)
                {
                    var sum = 0f;

                    foreach (var (face, _, normal) in of)
                        sum += Vector3.Dot(face[0], normal) * Area(face);

                    return sum / 3f;
                }

                Vector3 Jitter(Vector3 n, float j) =>
                    NeverDown((n + new Vector3(random.Range(-j, j), random.Range(-j, j), random.Range(-j, j))).normalized);

                // A face picked at random, weighted by area.
                int PickFace()
                {
                    // Subtracts face areas from a random pick until it is used up; zero-area
                    // entries, the downward faces, are never chosen. The fallback covers rounding
                    // leaving the pick just above zero at the end.
                    var pick = random.Next() * total;

                    for (int c = 0; c < areas.Count; c++)
                    {
                        pick -= areas[c];
                        if (pick <= 0f && areas[c] > 0f)
                            return c;
                    }

                    return areas.FindLastIndex(a => a > 0f);
                }

                Wedge EdgeWedge(Vector3 a, Vector3 b, Vector3 first, Vector3 second, float t, float s)
                {
                    // c is a point along the ridge; the wedge around it has two planes leaning off
                    // the two faces and two end caps along the edge.
                    var c = Vector3.Lerp(a, b, t);
                    if (c.y < GroundLine)
                        return null;

                    var along = (b - a).normalized;
                    var mid = (first + second).normalized;
                    // Half the notch length along the edge, a drawn multiple of s.
                    var half = s * random.Range(0.6f, 1.3f);

                    var wedge = new Wedge();
                    // Each side plane leans from its face normal toward the mean normal and passes
                    // a drawn depth inside c along that face normal.
                    wedge.Add(Jitter((first + mid * random.Range(0.3f, 0.9f)).normalized, 0.25f),
                        c - first * (s * random.Range(0.4f, 0.9f)), c, 0.02f);
                    wedge.Add(Jitter((second + mid * random.Range(0.3f, 0.9f)).normalized, 0.25f),
                        c - second * (s * random.Range(0.4f, 0.9f)), c, 0.02f);
                    // End caps face along the edge and sit about half a drawn length either side
                    // of c, bounding the notch's length.
                    wedge.Add(NeverDown((along + mid * random.Range(0.5f, 1.2f)).normalized), c - along * half, c,
                        0.3f * half);
                    wedge.Add(NeverDown((-along + mid * random.Range(0.5f, 1.2f)).normalized), c + along * half, c,
                        0.3f * half);

                    return wedge;
                }

                // A random point on a face, lifted above the ground line where
                // the face reaches that high.
                Vector3 FacePoint(List<Vector3> face)
                {
                    // A randomly weighted average of the corners, each weight at least 0.5, so the
                    // point lies inside the convex face.
                    var sum = Vector3.zero;
                    var weight = 0f;
                    var top = face[0];

                    foreach (var p in face)
                    {
                        var w = 0.5f + random.Next();
                        sum += p * w;
                        weight += w;
                        if (p.y > top.y)
                            top = p;
                    }

                    sum /= weight;

                    // An average below 0.05 on a face rising above 0.15 is slid toward the top
                    // corner until it passes 0.05, plus a drawn extra: sum.y 0 and top.y 0.5 give
                    // t = 0.1 plus that extra.
                    if (sum.y < 0.05f && top.y > 0.15f)
                        sum = Vector3.Lerp(sum, top,
                            Mathf.Clamp01((0.05f - sum.y) / (top.y - sum.y)) + random.Range(0.05f, 0.3f));

                    return sum;
                }

                Wedge FacetWedge(List<Vector3> face, Vector3 normal, float size)
                {
                    var point = FacePoint(face);
                    if (point.y < GroundLine)
                        return null;

                    // u is horizontal (the normal crossed with up) and v lies in the face; on tops
                    // any heading is drawn, on sides it stays within 0.6 radians of ±u.
                    var u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    var v = Vector3.Cross(normal, u);
                    var angle = normal.y > 0.8f
                        ? random.Next() * Mathf.PI * 2f
                        : (random.Next() < 0.5f ? 0f : Mathf.PI) + random.Range(-0.6f, 0.6f);
                    var direction = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                    var tilt = random.Range(0.28f, 0.66f);

                    point += direction * (size * random.Range(0.1f, 0.45f));
                    // The cut plane is the face normal tilted by tilt radians toward the heading,
                    // with any downward part removed.
                    var cut = NeverDown(normal * Mathf.Cos(tilt) + direction * Mathf.Sin(tilt));

                    var wedge = new Wedge();
                    // A single-plane wedge removes everything beyond it, slicing a thin piece off
                    // just under the face.
                    wedge.Add(cut, point - normal * (size * random.Range(0.01f, 0.05f)), point, 0.005f);

                    return wedge;
                }

                Wedge CrackWedge(List<Vector3> face, Vector3 normal, float depth, bool crack, bool through)
                {
                    // Faces pointing clearly downward get no cracks.
                    if (normal.y < -0.3f)
                        return null;

                    var point = FacePoint(face);
                    if (point.y < GroundLine)
                        return null;

                    var u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                    var v = Vector3.Cross(normal, u);
                    // On side faces the groove runs within 0.6 radians of v, roughly up the face.
                    var angle = normal.y > 0.8f
                        ? random.Next() * Mathf.PI * 2f
                        : Mathf.PI / 2f + random.Range(-0.6f, 0.6f);
                    var direction = u * Mathf.Cos(angle) + v * Mathf.Sin(angle);
                    var side = Vector3.Cross(normal, direction).normalized;
                    // The groove floor lies depth below the point along the normal.
                    var bottom = point - normal * depth;

                    var wedge = new Wedge { crack = crack };
                    // Two walls lean from ±side toward the normal and meet along the floor;
                    // smaller normal weights make steeper walls, so crack weights (0.5 to 1.3)
                    // give narrower grooves than cleave weights (0.9 to 1.8).
                    wedge.Add(NeverDown((side + normal * (crack ? random.Range(0.5f, 0.9f) : random.Range(0.9f, 1.8f)))
                        .normalized), bottom, point, 0.01f);
                    wedge.Add(NeverDown((-side + normal * (crack ? random.Range(0.8f, 1.3f) : random.Range(0.9f, 1.8f)))
                        .normalized), bottom, point, 0.01f);

                    // A through groove stays open across the face; otherwise a third plane closes
                    // one end, chosen at random, a drawn length from the point.
                    if (!through)
                    {
                        if (random.Next() < 0.5f)
                            direction = -direction;

                        var length = depth * random.Range(1f, 2f);
                        wedge.Add(NeverDown((direction + normal * 0.6f).normalized), point - direction * length, point,
                            0.3f * length);
                    }

                    return wedge;
                }

                // Draws wedges until one carves an area within bounds, loses no
                // more than its share of volume, keeps enough, and leaves the
                // rock tall and wide enough.
                bool TryCarve(Func<Wedge> draw, float least, float largest, float share)
                {
                    // Each try draws a fresh wedge, which comes back null when its anchor point is
                    // too low.
                    for (int tries = 0; tries < BreakTries; tries++)
                    {
                        var wedge = draw();
                        if (wedge == null)
                            continue;

                        var (carved, area) = Carve(surface, wedges, wedge, nextId);
                        if (area < least || area > largest)
                            continue;

                        var left = Volume(carved);
                        // Two volume rules: this wedge removes at most share of the original
                        // volume, and the total left stays at or above keep.
                        if (volume - left > share * whole || left < keep)
                            continue;

                        var top = float.MinValue;
                        var spread = 0f;

                        foreach (var (face, _, _) in carved)
                        foreach (var p in face)
                        {
                            top = Mathf.Max(top, p.y);
                            spread = Mathf.Max(spread, p.x * p.x + p.z * p.z);
                        }

                        // The rock must keep a top of at least 0.8 and some point at least 0.85
                        // from the axis (0.85² = 0.7225).
                        if (top < 0.8f || spread < 0.7225f)
                            continue;

                        surface = carved;
                        volume = left;
                        wedges.Add(wedge);
                        // Ids step by four, one per possible wedge plane.
                        nextId += 4;

                        return true;
                    }

                    return false;
                }

                // Cleaves or facets the largest faces above the ground line.
                void Facets(float cap, int count, float share)
                {
                    // tried holds faces that failed, compared by list instance; a face Carve
                    // passes through uncut keeps its instance, so it stays skipped.
                    var tried = new HashSet<List<Vector3>>();
                    int done = 0;

                    while (done < count)
                    {
                        int best = -1;
                        // Only faces whose area above the ground line beats cap are considered,
                        // and the largest wins.
                        var bestArea = cap;

                        for (int f = 0; f < surface.Count; f++)
                        {
                            var (candidate, _, facing) = surface[f];
                            if (facing.y < -0.5f || tried.Contains(candidate))
                                continue;

                            // Clipping with the down normal at 0.05 keeps y ≥ -0.05, the part
                            // above GroundLine.
                            var above = Clip(candidate, Vector3.down, 0.05f);
                            var area = above.Count >= 3 ? Area(above) : 0f;

                            if (area > bestArea)
                            {
                                best = f;
                                bestArea = area;
                            }
                        }

                        if (best < 0)
                            break;

                        var (face, _, normal) = surface[best];
                        var size = Mathf.Sqrt(bestArea);
                        // A cleave is an open groove across the face, otherwise a single facet
                        // plane; area bounds scale with the face's area, and a failure marks the
                        // face tried so the loop ends once no face is left.
                        var cleave = random.Next() < 0.6f;
                        var depth = size * random.Range(0.1f, 0.2f);

                        if (cleave
                                ? TryCarve(() => CrackWedge(face, normal, depth, false, true), 0.2f * bestArea,
                                    2.5f * bestArea, share)
                                : TryCarve(() => FacetWedge(face, normal, size), 0.12f * bestArea, 1.5f * bestArea,
                                    share))
                            done++;
                        else
                            tried.Add(face);
                    }
                }

                // Chips the longest convex upper edges.
                void Edges(float longer, int count, float low, float high, float share)
                {
                    // seen maps each directed edge to its face's normal and centre; the neighbour
                    // walks the shared edge the other way, so lookups use the reversed key.
                    var seen = new Dictionary<(Vector3, Vector3), (Vector3 normal, Vector3 center)>();
                    var ridges = new List<(Vector3 a, Vector3 b, Vector3 first, Vector3 second)>();

                    // Conform runs first so shared corners are identical values and edges split at
                    // T-junctions match segment by segment.
                    foreach (var (face, _, normal) in Conform(surface))
                    {
                        var center = Vector3.zero;
                        foreach (var p in face)
                            center += p / face.Count;

                        for (int j = 0; j < face.Count; j++)
                        {
                            var k = face[j];
                            var l = face[(j + 1) % face.Count];

                            // Convex test: across a convex edge the normals part toward their face
                            // centres, so (n - n_other)·(c - c_other) is positive; the edge must
                            // also reach above 0.1 and neither face may point steeply down.
                            if (!seen.TryGetValue((l, k), out var other))
                            {
                                seen[(k, l)] = (normal, center);
                            }
                            else if (Vector3.Dot(normal - other.normal, center - other.center) > 0.05f
                                     && Mathf.Max(k.y, l.y) > 0.1f && normal.y > -0.5f && other.normal.y > -0.5f)
                            {
                                if ((l - k).magnitude >= longer)
                                    ridges.Add((l, k, other.normal, normal));
                            }
                        }
                    }

                    // Longest ridges first.
                    ridges.Sort((x, y) => (y.b - y.a).sqrMagnitude.CompareTo((x.b - x.a).sqrMagnitude));

                    for (int o = 0; o < count && o < ridges.Count; o++)
                    {
                        var (a, b, first, second) = ridges[o];
                        var t = random.Range(0.3f, 0.7f);
                        var s = random.Range(low, high);

                        // Area bounds scale with the drawn notch size: s 0.1 allows 0.0025 to
                        // 0.07.
                        TryCarve(() => EdgeWedge(a, b, first, second, t, s), 0.25f * s * s, 7f * s * s, share);
                    }
                }

                void Cracks(int count, float low, float high, bool through, float share)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var depth = random.Range(low, high);

                        TryCarve(() =>
                            {
                                var pick = PickFace();
                                // Cracks are placed on the original hull faces, picked by area,
                                // not on the carved surface.
                                return CrackWedge(faces[pick], hull[pick].normal, depth, true, through);
                            }, through ? 0.8f * depth : 0.6f * depth * depth,
                            through ? 0.2f * total : 12f * depth * depth, share);
                    }
                }

                // Hull planes and the starting surface come from the final fine faces; the surface
                // gets copies so carving leaves faces itself untouched, and downward faces get
                // zero weight in areas.
                for (int c = 0; c < faces.Count; c++)
                {
                    var face = faces[c];
                    var normal = OutwardNormal(face, Center);
                    hull.Add((normal, Vector3.Dot(normal, face[0])));
                    surface.Add((new List<Vector3>(face), c, normal));
                    areas.Add(normal.y > -0.5f ? Area(face) : 0f);
                }

                // Shapes below 5 skip carving but still need hull, and both level lists are the
                // plain surface.
                if (shape < 5)
                {
                    middle = broken = surface;
                    return;
                }

                foreach (var area in areas)
                    total += area;

                whole = Volume(surface);
                volume = whole;
                // For the slabs that reach here loss is 0.35: the first pass must keep 1 - 0.35 ×
                // 0.8 = 72% of the volume, the second 65%.
                var loss = shape < 3 ? 0.45f : 0.35f;
                keep = (1f - loss * 0.8f) * whole;
                nextId = faces.Count;

                // First pass: large facets and through cracks at 3% per wedge, then a snapshot as
                // middle.
                Facets(0.2f, family.facets, 0.03f);
                Cracks(family.cracks, 0.2f, 0.32f, true, 0.03f);
                middle = Conform(surface);

                keep = (1f - loss) * whole;
                // Second pass continues on the same surface with smaller facets, edge notches and
                // short cracks, so broken keeps every middle cut.
                Facets(0.05f, family.fineFacets, 0.006f);
                Edges(0.3f, 12, 0.07f, 0.13f, 0.004f);
                Cracks(family.shortCracks, 0.1f, 0.16f, false, 0.006f);
                broken = Conform(surface);
            }

            // Welds near-equal vertices and inserts every welded vertex lying
            // on a face's edge, so neighbouring faces share their edges.
            static List<(List<Vector3> face, int id, Vector3 normal)> Conform(
                List<(List<Vector3> face, int id, Vector3 normal)> surface)
            {
                // Welds within about 0.0001 (squared 1e-8) using points sorted by x, so each
                // search scans only a narrow x window.
                var points = new List<Vector3>();

                foreach (var (face, _, _) in surface)
                    points.AddRange(face);

                points.Sort((p, q) => p.x.CompareTo(q.x));

                var pool = new List<Vector3>();

                // Lower bound: the first pool index whose x is at least the given value.
                int From(float x)
                {
                    int lo = 0;
                    int hi = pool.Count;

                    while (lo < hi)
                    {
                        int mid = (lo + hi) / 2;
                        if (pool[mid].x < x)
                            lo = mid + 1;
                        else
                            hi = mid;
                    }

                    return lo;
                }

                // Returns the first pool point within the weld radius, else the point itself; the
                // pool stays in x order because points were sorted.
                Vector3 Welded(Vector3 p)
                {
                    for (int i = From(p.x - 0.0001f); i < pool.Count && pool[i].x <= p.x + 0.0001f; i++)
                    {
                        if ((pool[i] - p).sqrMagnitude < 9.999999e-09f)
                            return pool[i];
                    }

                    return p;
                }

                // A point joins the pool only if no pool point within 0.0001 in x lies within the
                // radius; scanning back from the end stops once x is too small.
                foreach (var point in points)
                {
                    bool found = false;

                    for (int j = pool.Count - 1; j >= 0 && pool[j].x >= point.x - 0.0001f; j--)
                    {
                        if ((pool[j] - point).sqrMagnitude < 9.999999e-09f)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                        pool.Add(point);
                }

                var result = new List<(List<Vector3> face, int id, Vector3 normal)>(surface.Count);
                var onEdge = new List<(float along, Vector3 point)>();

                foreach (var (face, id, normal) in surface)
                {
                    var welded = new List<Vector3>(face.Count);

                    foreach (var p in face)
                    {
                        var w = Welded(p);
                        // Consecutive corners welded to the same point collapse and a closing
                        // duplicate is removed; faces left with fewer than three corners are
                        // dropped.
                        if (welded.Count == 0 || welded[welded.Count - 1] != w)
                            welded.Add(w);
                    }

                    if (welded.Count > 1 && welded[0] == welded[welded.Count - 1])
                        welded.RemoveAt(welded.Count - 1);

                    if (welded.Count < 3)
                        continue;

                    var ring = new List<Vector3>(welded.Count + 4);

                    for (int r = 0; r < welded.Count; r++)
                    {
                        var s = welded[r];
                        var t = welded[(r + 1) % welded.Count];
                        ring.Add(s);

                        var edge = t - s;
                        var lengthSq = edge.sqrMagnitude;
                        onEdge.Clear();

                        // Any pool point strictly inside an edge and within about 0.0002 of it is
                        // inserted in order along the edge, so an edge gains the corners its
                        // neighbours have on it.
                        for (int w = From(Mathf.Min(s.x, t.x) - 0.0001f);
                             w < pool.Count && pool[w].x <= Mathf.Max(s.x, t.x) + 0.0001f;
                             w++)
                        {
                            var z = pool[w];
                            var along = Vector3.Dot(z - s, edge) / lengthSq;

                            if (along <= 0f || along >= 1f || z == s || z == t)
                                continue;

                            if ((s + edge * along - z).sqrMagnitude < 3.9999996e-08f)
                                onEdge.Add((along, z));
                        }

                        if (onEdge.Count > 1)
                            onEdge.Sort((x, y) => x.along.CompareTo(y.along));

                        foreach (var (_, z) in onEdge)
                            ring.Add(z);
                    }

                    result.Add((ring, id, normal));
                }

                return result;
            }

            static float Area(List<Vector3> face)
            {
                float area = 0f;

                // Fan from the first corner; exact for planar convex polygons.
                for (int i = 1; i + 1 < face.Count; i++)
                    area += Vector3.Cross(face[i] - face[0], face[i + 1] - face[0]).magnitude / 2f;

                return area;
            }

            // Newell's normal, turned away from the inside point.
            static Vector3 OutwardNormal(List<Vector3> face, Vector3 inside)
            {
                // Newell's sum stays valid with collinear or nearly collinear corners, where a
                // single cross product could vanish.
                var normal = Vector3.zero;
                var sum = Vector3.zero;

                for (int i = 0; i < face.Count; i++)
                {
                    var a = face[i];
                    var b = face[(i + 1) % face.Count];
                    normal += new Vector3((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
                    sum += a;
                }

                // Flipped when it points from the centroid back toward the inside point.
                if (Vector3.Dot(normal, sum / face.Count - inside) < 0f)
                    normal = -normal;

                return normal.sqrMagnitude > 1e-14f ? normal.normalized : Vector3.up;
            }

            static float Unit(uint hash, uint stream)
            {
                return (GroundRandom.Mix(hash + stream * 1663821227u) >> 8) * 5.9604645e-08f;
            }

            // Cut, with a bevel plane added on every side where a whole face
            // still lies on the bounding box.
            static List<List<Vector3>> CutWithoutBox(List<(Vector3 normal, float offset)> planes)
            {
                var pieces = Cut(planes);
                var capped = new List<(Vector3 normal, float offset)>(planes);
                var axes = new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back, Vector3.up };

                foreach (var axis in axes)
                {
                    // A face with every corner beyond 1.39 along an axis still lies on the ±1.4
                    // box wall, so no plane closed that side.
                    if (pieces.Exists(face => face.TrueForAll(p => Vector3.Dot(p, axis) > 1.39f)))
                    {
                        // Bevel plane at 0.9 along the axis tilted 0.21 up for sides or 0.21
                        // toward +z for the top: right becomes about (0.98, 0.21, 0).
                        capped.Add(((axis + new Vector3(0f, axis.y == 0f ? 0.21f : 0f, axis.y == 0f ? 0f : 0.21f))
                            .normalized, 0.9f));
                    }
                }

                // Recuts only when a bevel was added.
                return capped.Count != planes.Count ? Cut(capped) : pieces;
            }

            // The faces of a box cut by each plane in turn, capped by the
            // polygon each cut leaves.
            static List<List<Vector3>> Cut(List<(Vector3 normal, float offset)> planes)
            {
                // Starts from a box 2.8 wide centred on the origin, its six faces as quads.
                var corners = new[]
                {
                    new Vector3(-1.4f, -1.4f, -1.4f), new Vector3(1.4f, -1.4f, -1.4f),
                    new Vector3(1.4f, 1.4f, -1.4f), new Vector3(-1.4f, 1.4f, -1.4f),
                    new Vector3(-1.4f, -1.4f, 1.4f), new Vector3(1.4f, -1.4f, 1.4f),
                    new Vector3(1.4f, 1.4f, 1.4f), new Vector3(-1.4f, 1.4f, 1.4f),
                };

                var pieces = new List<List<Vector3>>
                {
                    new List<Vector3> { corners[0], corners[3], corners[2], corners[1] },
                    new List<Vector3> { corners[4], corners[5], corners[6], corners[7] },
                    new List<Vector3> { corners[0], corners[1], corners[5], corners[4] },
                    new List<Vector3> { corners[3], corners[7], corners[6], corners[2] },
                    new List<Vector3> { corners[0], corners[4], corners[7], corners[3] },
                    new List<Vector3> { corners[1], corners[2], corners[6], corners[5] },
                };

                // Each plane keeps the n·p ≤ offset part of every face and gathers the crossing
                // points; since the solid stays convex, those crossings outline one cap polygon in
                // the plane.
                foreach (var (normal, offset) in planes)
                {
                    var next = new List<List<Vector3>>();
                    var crossings = new List<Vector3>();

                    foreach (var face in pieces)
                    {
                        var kept = new List<Vector3>();

                        for (int i = 0; i < face.Count; i++)
                        {
                            var a = face[i];
                            var b = face[(i + 1) % face.Count];
                            var da = Vector3.Dot(normal, a) - offset;
                            var db = Vector3.Dot(normal, b) - offset;

                            if (da <= 0f)
                                kept.Add(a);

                            if ((da <= 0f) != (db <= 0f))
                            {
                                var crossing = a + (b - a) * (da / (da - db));
                                kept.Add(crossing);
                                crossings.Add(crossing);
                            }
                        }

                        if (kept.Count >= 3)
                            next.Add(kept);
                    }

                    var cap = new List<Vector3>();

                    foreach (var p in crossings)
                    {
                        // Two faces share each crossing edge, so crossings come in near-duplicate
                        // pairs and are merged.
                        if (!cap.Exists(q => (q - p).sqrMagnitude < 1e-10f))
                            cap.Add(p);
                    }

                    // A plane that crosses nothing adds no cap; one with the whole solid beyond it
                    // leaves no faces.
                    if (cap.Count >= 3)
                    {
                        var center = Vector3.zero;
                        foreach (var w in cap)
                            center += w;
                        center /= cap.Count;

                        var u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                        var v = Vector3.Cross(normal, u);

                        // Cap corners are sorted by angle around their centroid in the plane's u,
                        // v basis, which orders a convex polygon's corners.
                        cap.Sort((p, q) => Mathf.Atan2(Vector3.Dot(p - center, v), Vector3.Dot(p - center, u))
                            .CompareTo(Mathf.Atan2(Vector3.Dot(q - center, v), Vector3.Dot(q - center, u))));

                        next.Add(cap);
                    }

                    pieces = next;
                }

                return pieces;
            }

            // Scales the faces to unit spread and a height of 1.55 standing
            // on Base.
            static void Normalize(List<List<Vector3>> faces)
            {
                // Measures the largest horizontal distance from the y axis and the y range over
                // every face.
                float spread = 0f;
                float lo = float.MaxValue;
                float hi = float.MinValue;

                foreach (var face in faces)
                foreach (var p in face)
                {
                    spread = Mathf.Max(spread, new Vector2(p.x, p.z).magnitude);
                    lo = Mathf.Min(lo, p.y);
                    hi = Mathf.Max(hi, p.y);
                }

                var across = 1f / Mathf.Max(spread, 0.001f);
                var up = 1.55f / Mathf.Max(hi - lo, 0.001f);

                foreach (var face in faces)
                {
                    for (int i = 0; i < face.Count; i++)
                    {
                        var p = face[i];
                        // A corner at y = lo lands at Base and one at y = hi at Base + 1.55 = 1.0;
                        // the widest corner ends at radius 1.
                        face[i] = new Vector3(p.x * across, Base + (p.y - lo) * up, p.z * across);
                    }
                }
            }

            /// <summary>The shape as a triangle soup with vertex colours:
            /// cavity, height, a per-face random value and the scan flag.</summary>
            public (Vector3[] positions, Color[] colors) Triangles(int subdivisions, bool coarsest = false)
            {
                var positions = new List<Vector3>();
                var colors = new List<Color>();

                // Colour channels: cavity or hardness, height above Base as a share of 1.55, the
                // per-face random value, and ScanOf.
                void Add(Vector3 p, float cavity, float faceRandom)
                {
                    positions.Add(p);
                    colors.Add(new Color(cavity, Mathf.Clamp01((p.y - Base) / 1.55f), faceRandom, ScanOf(shape)));
                }

                // Hashes the face id with the seed, so every vertex of one face gets the same
                // value.
                float FaceRandom(int id) => (GroundRandom.Mix(seed ^ (uint) (id * 7919 + 13)) >> 8) * 5.9604645e-08f;

                // The coarsest level fans the coarse hull, winds each triangle to face away from
                // Center and displaces every vertex; no lumps are added.
                if (coarsest)
                {
                    // The coarse hull, fanned and displaced.
                    for (int f = 0; f < coarse.Count; f++)
                    {
                        var piece = coarse[f];
                        var faceRandom = FaceRandom(f);
                        var normal = OutwardNormal(piece, Center);

                        for (int i = 1; i + 1 < piece.Count; i++)
                        {
                            var q = piece[0];
                            var x = piece[i];
                            var y = piece[i + 1];

                            if (Vector3.Dot(Vector3.Cross(x - q, y - q), normal) < 0f)
                                (x, y) = (y, x);

                            foreach (var point in new[] { q, x, y })
                            {
                                // Each corner is displaced on its own, but Displace depends only
                                // on position, so corners shared between triangles move to the
                                // same place.
                                var (p, cavity) = Displace(point);
                                Add(p, cavity, faceRandom);
                            }
                        }
                    }

                    return (positions.ToArray(), colors.ToArray());
                }

                // subdivisions above 0 means the finest level.
                var crag = subdivisions > 0 ? cragFine : cragMiddle;

                // Shapes with a crag draw its shell; slabs draw their carved faces.
                if (crag != null)
                {
                    for (int f = 0; f < crag.Count; f += 3)
                    {
                        var faceRandom = FaceRandom(crag[f].id);

                        for (int i = 0; i < 3; i++)
                            Add(crag[f + i].position, crag[f + i].hardness, faceRandom);
                    }
                }
                else
                {
                    foreach (var (piece, id, normal) in subdivisions > 0 ? broken : middle)
                    {
                        var faceRandom = FaceRandom(id);
                        var count = piece.Count;

                        // Fan from the first corner that actually turns.
                        int start = 0;
                        // Conform leaves points in the middle of edges; fanning from one would
                        // give zero-area triangles, so the fan starts at the first corner whose
                        // neighbours are not in line.
                        for (int s = 0; s < count; s++)
                        {
                            if (Vector3.Cross(piece[(s + count - 1) % count] - piece[s],
                                    piece[(s + 1) % count] - piece[s]).sqrMagnitude > 1e-10f)
                            {
                                start = s;
                                break;
                            }
                        }

                        for (int i = 1; i + 1 < count; i++)
                        {
                            var a = piece[start];
                            var b = piece[(start + i) % count];
                            var c = piece[(start + i + 1) % count];

                            var cross = Vector3.Cross(b - a, c - a);
                            // Triangles still degenerate are skipped; the rest are wound to match
                            // the face normal.
                            if (cross.sqrMagnitude < 1e-12f) continue;

                            if (Vector3.Dot(cross, normal) < 0f)
                                (b, c) = (c, b);

                            Add(a, Cavity(a, id), faceRandom);
                            Add(b, Cavity(b, id), faceRandom);
                            Add(c, Cavity(c, id), faceRandom);
                        }
                    }
                }

                // Lumps at the foot: all of them on the finer levels, only the
                // larger ones otherwise.
                foreach (var (piece, id, normal, both) in lumps)
                {
                    // Level 1 shows only lumps marked both, level 0 all of them.
                    if (subdivisions <= 0 && !both) continue;

                    var faceRandom = FaceRandom(id);
                    // One cavity value per lump face, taken at its first corner.
                    var cavity = Cavity(piece[0], id);

                    for (int i = 1; i + 1 < piece.Count; i++)
                    {
                        var a = piece[0];
                        var b = piece[i];
                        var c = piece[i + 1];

                        var cross = Vector3.Cross(b - a, c - a);
                        if (cross.sqrMagnitude < 1e-12f) continue;

                        if (Vector3.Dot(cross, normal) < 0f)
                            (b, c) = (c, b);

                        Add(a, cavity, faceRandom);
                        Add(b, cavity, faceRandom);
                        Add(c, cavity, faceRandom);
                    }
                }

                return (positions.ToArray(), colors.ToArray());
            }

            float Rough(Vector3 p)
            {
                // Samples squashed vertically (y × 0.8) and shifted per seed; ridged sets the
                // blend between smooth and ridged noise, and a finer octave is added at half
                // weight.
                var q = new Vector3(p.x, p.y * 0.8f, p.z) * 3.1f
                        + new Vector3(seed % 97u, seed % 89u, seed % 83u) * 0.37f;

                return Mathf.Lerp(Noise(q) - 0.5f, Ridged(q * 1.7f) - 0.5f, ridged) + 0.5f * (Noise(q * 3.3f) - 0.5f);
            }

            // A per-face shade, darkened inside cracks by depth below the hull.
            float Cavity(Vector3 p, int id)
            {
                // Shade hashed from the id with other multipliers than FaceRandom, so it varies
                // independently of the face random value.
                var shade = 0.55f + 0.45f * ((GroundRandom.Mix(seed ^ (uint) (id * 2749 + 71)) >> 8) * 5.9604645e-08f);

                if (id < CrackId)
                    return shade;

                float depth = float.MaxValue;

                // Depth below the hull is the smallest distance inside any hull plane.
                foreach (var (normal, offset) in hull)
                    depth = Mathf.Min(depth, offset - Vector3.Dot(normal, p));

                // Up to 70% darker, reached at depth 0.2: depth 0.1 gives shade × 0.65.
                return shade * (1f - 0.7f * Mathf.Clamp01(depth / 0.2f));
            }

            (Vector3 position, float cavity) Displace(Vector3 p)
            {
                var rough = Rough(p);
                // Pushes outward from a vertical axis through Center, with the vertical part
                // weighted 0.6.
                var direction = new Vector3(p.x, (p.y - Center.y) * 0.6f, p.z);
                direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.up;
                // fade is 0 at Base and 1 from Base + 0.25 up, so the foot stays on the floor.
                var fade = Mathf.Clamp01((p.y - Base) / 0.25f);
                // With rough 0.2, roughness 0.05 and fade 1 the point moves 0.02 outward.
                var moved = p + direction * (rough * roughness * 2f * fade);

                // Slabs get ripples across their tops.
                if (IsSlab(shape) && p.y > 0.8f)
                {
                    var q = new Vector3(p.x, p.y * 0.8f, p.z) * 3.1f
                            + new Vector3(seed % 97u, seed % 89u, seed % 83u) * 0.37f;
                    // Ripples are a sine along ropeDirection bent by noise, 0.05 high, fading in
                    // from y 0.8 to 1.0.
                    var along = p.x * ropeDirection.x + p.z * ropeDirection.y;
                    moved.y += Mathf.Sin(along * 17f + Noise(q * 0.7f) * 5f) * 0.05f
                               * Mathf.Clamp01((p.y - 0.8f) * 5f);
                }

                // The colour value grows with rough: rough 0 gives 0.78, rough 0.1 gives 0.92.
                return (moved, Mathf.Clamp01(0.78f + rough * 1.4f));
            }

            float Noise(Vector3 p)
            {
                // The same value noise as in Rounded, with this shape's seed.
                int x = Mathf.FloorToInt(p.x);
                int y = Mathf.FloorToInt(p.y);
                int z = Mathf.FloorToInt(p.z);

                float Lattice(int dx, int dy, int dz) =>
                    (GroundRandom.Mix(seed ^ GroundRandom.Mix((uint) ((x + dx) * -1640531535)
                        ^ GroundRandom.Mix((uint) ((y + dy) * -2048144777 ^ (z + dz) * -1028477379)))) >> 8)
                    * 5.9604645e-08f;

                float fx = p.x - x;
                float fy = p.y - y;
                float fz = p.z - z;
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                fz = fz * fz * (3f - 2f * fz);

                return Mathf.Lerp(
                    Mathf.Lerp(Mathf.Lerp(Lattice(0, 0, 0), Lattice(1, 0, 0), fx),
                        Mathf.Lerp(Lattice(0, 1, 0), Lattice(1, 1, 0), fx), fy),
                    Mathf.Lerp(Mathf.Lerp(Lattice(0, 0, 1), Lattice(1, 0, 1), fx),
                        Mathf.Lerp(Lattice(0, 1, 1), Lattice(1, 1, 1), fx), fy),
                    fz);
            }

            float Ridged(Vector3 p)
            {
                // Two folded octaves squared into ridges and divided by the amplitude total, as in
                // Rounded.
                float sum = 0f;
                float amplitude = 0.5f;
                float total = 0f;

                for (int octave = 0; octave < 2; octave++)
                {
                    float ridge = 1f - Mathf.Abs(Noise(p) * 2f - 1f);
                    sum += ridge * ridge * amplitude;
                    total += amplitude;
                    p *= 2.1f;
                    amplitude *= 0.5f;
                }

                return sum / total;
            }

            // How much chipping and carving each family of shapes gets.
            readonly struct Family
            {
                /// <summary>
                /// Carving counts per group: corner chips, edge chips, through cracks, short
                /// cracks, facets and fine facets.
                /// </summary>
                Family(
                    int cornerChips, int edgeChips, int cracks, int shortCracks,
                    int facets, int fineFacets)
                {
                    this.cornerChips = cornerChips;
                    this.edgeChips = edgeChips;
                    this.cracks = cracks;
                    this.shortCracks = shortCracks;
                    this.facets = facets;
                    this.fineFacets = fineFacets;
                }

                public static Family Of(int shape)
                {
                    // Boulders (below 3), clinkers (3 and 4), then all others; the last group gets
                    // twice the edge chips and no through cracks.
                    return shape switch
                    {
                        < 3 => new Family(2, 3, 1, 2, 20, 28),
                        < 5 => new Family(3, 3, 0, 2, 16, 24),
                        _ => new Family(3, 6, 0, 2, 16, 24)
                    };
                }

                public readonly int cornerChips;
                public readonly int edgeChips;
                public readonly int cracks;
                public readonly int shortCracks;
                public readonly int facets;
                public readonly int fineFacets;
            }

            /// <summary>A wedge cut into a shape's faces, as the planes that
            /// bound it.</summary>
            sealed class Wedge
            {
                /// <summary>
                /// Bounding planes; the wedge interior is where n·p ≥ offset for every plane.
                /// </summary>
                public readonly List<(Vector3 normal, float offset)> planes = new List<(Vector3 normal, float offset)>();
                /// <summary>
                /// Marks crack walls with CrackId so Cavity shades them by depth.
                /// </summary>
                public bool crack;

                public void Add(Vector3 normal, Vector3 through, Vector3 inside, float margin)
                {
                    // The offset is the smaller of n·through and n·inside - margin, so the plane
                    // passes through or before through and the inside point stays at least margin
                    // inside: n·through 0.3, n·inside 0.5 and margin 0.02 give 0.3.
                    planes.Add((normal, Mathf.Min(Vector3.Dot(normal, through), Vector3.Dot(normal, inside) - margin)));
                }
            }
        }
    }
}
