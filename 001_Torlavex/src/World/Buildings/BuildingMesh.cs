/*
 * Accumulates a building's geometry in six parallel vertex lists plus an index list, then copies
 * them into a Unity mesh in ToMesh. Use and the public fields (paint, surface, weathering, seed,
 * height span, pattern anchor and scale) act as shared state that every later face reads at write
 * time, so the order of Use calls and face calls decides what each face carries. Face is the one
 * place flat geometry is written: it finds a normal, turns the panel outward, builds a tangent
 * frame and projects pattern coordinates. Quad, Triangle, Skirt, Box, Beam, Post and Cylinder all
 * reduce to Face, while Smooth writes caller-shaped vertices directly. Seats, planters and hung
 * strands are only collected in lists for callers to read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// A building's mesh, built face by face. Each vertex's main UVs (<see cref="BuildingMesh.Uv0"/>)
    /// carry xy = the face's world-anchored pattern coordinates, z = the surface and w = the seed.
    /// World-anchored patterns can't live in a vertex colour: a painted seam is staircased, one
    /// pixel by the quad it lies in.
    /// </summary>
    public sealed class BuildingMesh
    {
        /// <summary>What every face added from now on is made of.</summary>
        public Surface Surface;
        /// <summary>Whether glass faces are written as lit glass.</summary>
        public bool WindowsLit;

        /// <summary>
        /// Glass becomes LitGlass only while WindowsLit is set; this value goes into uv0.z, so
        /// flipping WindowsLit between faces changes only the faces written after it.
        /// </summary>
        private Surface Written =>
            Surface == Surface.Glass && WindowsLit ? Surface.LitGlass : Surface;
        /// <summary>
        /// Written into uv0.w of every vertex as each face is added, so changing it mid-build
        /// affects only later faces.
        /// </summary>
        public float Seed;
        /// <summary>The mesh's vertical extent, shared by every part the way <see cref="Seed"/> is —
        /// so the shader can read a gradient from the real bottom of the building.</summary>
        public float GroundY;
        /// <summary>
        /// With GroundY it fills uv1 as (height above GroundY, full span): GroundY 2 and TopY 12
        /// give a vertex at y 7 the value (5, 10).
        /// </summary>
        public float TopY;
        /// <summary>The world-anchor the pattern coordinates are measured from — <i>not</i>
        /// the mesh's own origin. A building is several meshes built around several transforms, and
        /// anchored on its own coordinates a part's pattern does not start where the wall it meets
        /// did. A part that knows a better anchor sets it.</summary>
        public Vector3 PatternOrigin;
        /// <summary>How many metres one unit of the pattern coordinates spans, along u and v.</summary>
        public Vector2 PatternScale = Vector2.one;

        /// <summary>
        /// Weight of straight up against the outward direction in a skirt's normal: outward (1,0,0)
        /// becomes normalize(1,2,0), about (0.447, 0.894, 0).
        /// </summary>
        private const float SkirtNormalUp = 2f;

        /// <summary>
        /// Entry i of each of the six vertex lists describes the same vertex; every writer appends
        /// to all six together so their counts stay equal and indices can point into them.
        /// </summary>
        private readonly List<Vector3> positions = new();
        private readonly List<Vector3> normals = new();
        private readonly List<Vector4> tangents = new();
        private readonly List<Color> colors = new();
        private readonly List<Vector4> uv0 = new();
        private readonly List<Vector2> uv1 = new();
        private readonly List<int> indices = new();

        /// <summary>
        /// Colours every face added from now on; <see cref="Weathering"/> goes into the colour's alpha.
        /// </summary>
        public Color Paint = Color.white;
        /// <summary>
        /// Goes into the colour's alpha of each face written after it is set.
        /// </summary>
        public float Weathering = 0.4f;

        /// <summary>
        /// Builds everything after this call in <paramref name="paint"/> on <paramref name="surface"/>,
        /// and returns itself.
        /// </summary>
        public BuildingMesh Use(Color paint, Surface surface, float weathering = -1f)
        {
            Paint = paint;
            Surface = surface;
            // The negative default means "keep the current weathering", so Use(paint, surface)
            // carries the previous value forward.
            if (weathering >= 0f) Weathering = weathering;
            return this;
        }

        /// <summary>
        /// A bed where plants grow: where its soil is, how wide it is, what grows there, how many,
        /// and how large they may get.
        /// </summary>
        public readonly struct Planter
        {
            public readonly Vector3 Soil;
            public readonly float SoilRadius;
            public readonly string Species;
            public readonly int Count;
            public readonly float MaxHeight;
            public readonly float MaxRadius;

            public Planter(Vector3 soil, float soilRadius, string species, int count,
                float maxHeight, float maxRadius)
            {
                Soil = soil;
                SoilRadius = soilRadius;
                Species = species;
                Count = count;
                MaxHeight = maxHeight;
                MaxRadius = maxRadius;
            }
        }

        /// <summary>Where the building can be sat on, which way the seat faces, and half its length.</summary>
        public readonly List<(Vector3 top, Vector3 facing, float halfLength)> Seats = new();

        /// <summary>
        /// A strand hung from the building, placed by its origin and rotation.
        /// </summary>
        public readonly struct HungStrand
        {
            public readonly Vector3 Origin;
            public readonly Quaternion Rotation;
            public HungStrand(Vector3 origin, Quaternion rotation) { Origin = origin; Rotation = rotation; }
        }
        public readonly List<HungStrand> HungStrands = new();
        public void AddHungStrand(Vector3 origin, Quaternion rotation)
        {
            HungStrands.Add(new HungStrand(origin, rotation));
        }

        public readonly List<Planter> Planters = new();

        public void AddPlanter(Vector3 soil, float soilRadius, string species, int count,
            float maxHeight, float maxRadius)
        {
            Planters.Add(new Planter(soil, soilRadius, species, count, maxHeight, maxRadius));
        }
        /// <summary>
        /// Records a seat: its top, the way it faces and half its length.
        /// </summary>
        public void AddSeat(Vector3 top, Vector3 facing, float halfLength)
        {
            Seats.Add((top, facing, halfLength));
        }

        /// <summary>
        /// IsEmpty counts indices, not vertices: a Smooth call whose keep rejects every triangle
        /// adds vertices yet leaves the mesh empty.
        /// </summary>
        public int VertexCount => positions.Count;
        public int TriangleCount => indices.Count / 3;
        public bool IsEmpty => indices.Count == 0;
        public IReadOnlyList<Vector3> Positions => positions;
        public IReadOnlyList<int> Indices => indices;
        public IReadOnlyList<Vector4> Uv0 => uv0;

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh
            {
                name = name,
                indexFormat = positions.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            };
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flat panel, its vertices in whatever order the points came in. Orientation is forced
        /// outward; without explicit <paramref name="triangles"/> the panel is fanned from its
        /// first point.
        /// </summary>
        public void Face(IReadOnlyList<Vector3> points, Vector3 outward, Vector3 uAxis,
            IReadOnlyList<int> triangles = null)
        {
            // Fewer than three points write nothing at all.
            if (points.Count < 3) return;
            var normal = Vector3.zero;
            // Newell's method: summing over the edges gives a normal whose length is twice the
            // area, for either winding. The square (0,0,0),(1,0,0),(1,1,0),(0,1,0) sums to
            // (0,0,2), since only the edge from (1,1,0) to (0,1,0) adds (1)(1+1).
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                normal.x += (a.y - b.y) * (a.z + b.z);
                normal.y += (a.z - b.z) * (a.x + b.x);
                normal.z += (a.x - b.x) * (a.y + b.y);
            }
            // A zero-area or collinear outline is dropped whole, before any vertex is written.
            if (normal.sqrMagnitude < 1e-10f) return;
            normal.Normalize();
            // When the points wind away from outward, the normal is flipped here and the triangles
            // are wound the other way below; the points themselves keep the caller's order.
            var reverse = Vector3.Dot(normal, outward) < 0f;
            if (reverse) normal = -normal;

            // The caller's uAxis projected into the face plane; if it lies along the normal, any
            // in-plane direction is taken instead, crossing with up or, for a near-level face,
            // with right.
            var u = uAxis - Vector3.Dot(uAxis, normal) * normal;
            if (u.sqrMagnitude < 1e-8f) u = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right);
            u.Normalize();
            var v = Vector3.Cross(normal, u);
            var uSign = 1f;
            // Keeps v pointing up the face (on level faces toward +z, then +x), so pattern v rises
            // on every wall. A wall facing +z with uAxis +x gets v (0,1,0) and w 1; facing -z it
            // gets v (0,-1,0), flipped here to up, and w -1.
            if (v.y < -0.001f || (Mathf.Abs(v.y) <= 0.001f && v.z + v.x * 0.01f < 0f))
            {
                // glTF's handedness bit says which way bitangent = cross(normal, tangent.xyz)
                // runs; the shader reconstructs bitangent = cross(tangent.xyz, normal) * w.
                v = -v;
                uSign = -1f;
            }

            // Offset that turns the caller's point-local triangle indices into mesh indices.
            var baseIndex = positions.Count;
            var seed = Seed;
            foreach (var point in points)
            {
                positions.Add(point);
                normals.Add(normal);
                tangents.Add(new Vector4(u.x, u.y, u.z, uSign));
                // Paint is stored in linear space.
                var linear = Paint.linear;
                colors.Add(new Color(linear.r, linear.g, linear.b, Weathering));
                // The world-space projection: identical for every face along one wall line,
                // which is what makes the pattern run through the seam between two faces.
                var anchor = PatternOrigin;
                // Pattern coordinates are the point's offset from PatternOrigin along u and v,
                // divided by PatternScale: with origin at zero, u (1,0,0), v up and scale (2,1),
                // the point (5,3,0) gets (2.5, 3). z is the written surface as a number, w the
                // seed.
                uv0.Add(new Vector4(Vector3.Dot(point - anchor, u) / PatternScale.x,
                    Vector3.Dot(point - anchor, v) / PatternScale.y,
                    (int)Written,
                    seed));
                uv1.Add(new Vector2(point.y - GroundY, TopY - GroundY));
            }

            // Explicit triangles are read in triples of indices into points and get the same
            // winding flip; the default fan from the first point only covers a convex outline.
            if (triangles != null)
                for (var i = 0; i < triangles.Count; i += 3)
                    AddTriangle(baseIndex + triangles[i], baseIndex + triangles[i + 1], baseIndex + triangles[i + 2], reverse);
            else
                for (var i = 1; i + 1 < points.Count; i++)
                    AddTriangle(baseIndex, baseIndex + i, baseIndex + i + 1, reverse);
        }

        /// <summary>
        /// A surface whose faces do not share a plane, written with the caller's own per-vertex
        /// normals. Vertices are written directly, one per point; the main UVs carry the point's
        /// x and y. <paramref name="keep"/>, when given, decides which triangles are kept.
        /// </summary>
        public void Smooth(IReadOnlyList<Vector3> points, IReadOnlyList<Vector3> vertexNormals,
            IReadOnlyList<int> faces, System.Func<int, bool> keep = null)
        {
            // Unlike Face, nothing here flips normals or winding and no pattern anchor or scale is
            // applied: uv0.xy is the raw point x and y.
            var first = positions.Count;
            var paint = Paint.linear;
            for (var i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var n = vertexNormals[i];
                // A tangent per vertex, across the up direction; straight up falls back to x.
                var t = Vector3.Cross(Vector3.up, n);
                if (t.sqrMagnitude < 1e-6f) t = Vector3.right;
                t.Normalize();
                positions.Add(p);
                normals.Add(n);
                tangents.Add(new Vector4(t.x, t.y, t.z, 1f));
                colors.Add(new Color(paint.r, paint.g, paint.b, Weathering));
                uv0.Add(new Vector4(p.x, p.y, (int)Written, Seed));
                uv1.Add(new Vector2(p.y - GroundY, TopY - GroundY));
            }
            // A trailing incomplete triple in faces is ignored.
            for (var i = 0; i + 2 < faces.Count; i += 3)
            {
                // keep is asked by triangle number, so faces[6..8] is triangle 2.
                if (keep != null && !keep(i / 3)) continue;
                indices.Add(first + faces[i]);
                indices.Add(first + faces[i + 1]);
                indices.Add(first + faces[i + 2]);
            }
        }

        /// <summary>
        /// reverse swaps the last two corners, turning the triangle's winding around.
        /// </summary>
        private void AddTriangle(int a, int b, int c, bool reverse)
        {
            indices.Add(a);
            if (reverse) { indices.Add(c); indices.Add(b); }
            else { indices.Add(b); indices.Add(c); }
        }

        // Overwrites the second channel of the last uv1 entries, one per value.
        public void SetLastUv1Y(params float[] values)
        {
            // Amends the vertices written last, so it must follow directly the face it corrects;
            // after a Quad, four values set its corners in the order the points were given.
            var start = uv1.Count - values.Length;
            for (var i = 0; i < values.Length; i++) uv1[start + i] = new Vector2(uv1[start + i].x, values[i]);
        }

        /// <summary>
        /// Overwrites the x of the last main UVs written, one per value.
        /// </summary>
        public void SetLastUvX(params float[] values)
        {
            // Same rule: values map onto the last entries in write order.
            var start = uv0.Count - values.Length;
            for (var i = 0; i < values.Length; i++)
            {
                var t = uv0[start + i];
                t.x = values[i];
                uv0[start + i] = t;
            }
        }
        /// <summary>
        /// A strip hanging <paramref name="depth"/> below <paramref name="a"/>–<paramref name="b"/>,
        /// facing <paramref name="outward"/>.
        /// </summary>
        public void Skirt(Vector3 a, Vector3 b, Vector3 outward, float depth)
        {
            var drop = Vector3.down * depth;
            // Marks where the strip's vertices begin so only they get the tilted normal; if Face
            // drops the strip as degenerate, the loop below touches nothing.
            var first = positions.Count;
            // Corner order is a, b, then the two dropped points, so a fan from a covers the strip.
            Face(new[] { a, b, b + drop, a + drop }, outward, b - a);
            // The strip's normals are tilted up, so it is lit more like a floor than a wall.
            var tint = (outward.normalized + Vector3.up * SkirtNormalUp).normalized;
            for (var i = first; i < positions.Count; i++) normals[i] = tint;
        }

        /// <summary>One four-cornered face, turned to face <paramref name="outward"/>.</summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outward, Vector3 uAxis)
        {
            // Fanned from a into (a,b,c) and (a,c,d).
            Face(new[] { a, b, c, d }, outward, uAxis);
        }

        /// <summary>A face across three corners — a chamfer between two faces, where a slope's
        /// bevel meets the face it bevels to.</summary>
        public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 outward, Vector3 uAxis)
        {
            Face(new[] { a, b, c }, outward, uAxis);
        }

        /// <summary>
        /// A box by its centre and three half-axis vectors, each face its own quad; the faces in
        /// <paramref name="skip"/> are left out.
        /// </summary>
        public void Box(Vector3 center, Vector3 ax, Vector3 ay, Vector3 az, BoxFace skip = BoxFace.None)
        {
            // Maps corner signs to points: P(1,-1,1) is center + ax - ay + az. Each face writes
            // its own four corners, so edges are duplicated and every face keeps its flat normal.
            Vector3 P(float x, float y, float z) => center + ax * x + ay * y + az * z;
            var ux = ax.normalized; var uy = ay.normalized; var uz = az.normalized;
            // Corner order need not wind outward; Face turns each quad by the outward vector
            // given.
            if ((skip & BoxFace.PosX) == 0) Quad(P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), ux, uz);
            if ((skip & BoxFace.NegX) == 0) Quad(P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), P(-1, -1, 1), -ux, uz);
            if ((skip & BoxFace.PosY) == 0) Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), uy, ux);
            if ((skip & BoxFace.NegY) == 0) Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), -uy, ux);
            if ((skip & BoxFace.PosZ) == 0) Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), uz, ux);
            if ((skip & BoxFace.NegZ) == 0) Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), -uz, ux);
        }

        /// <summary>
        /// A bar from <paramref name="a"/> to <paramref name="b"/> in whatever section faces the
        /// way given, so a member need not be horizontal.
        /// </summary>
        public void Beam(Vector3 a, Vector3 b, float width, float depth, Vector3 up,
            BoxFace skip = BoxFace.None)
        {
            // A zero-length bar writes nothing.
            var run = b - a;
            if (run.sqrMagnitude < 1e-8f) return;
            var axis = run.normalized;
            // edge is across both the bar and up; when the bar runs along up, forward is used
            // instead.
            var edge = Vector3.Cross(up, axis);
            if (edge.sqrMagnitude < 1e-6f) edge = Vector3.Cross(Vector3.forward, axis);
            edge.Normalize();
            // From a (0,0,0) to b (4,0,0) with up (0,1,0): axis (1,0,0), edge (0,0,-1), wide
            // (0,1,0), so depth is measured vertically and width along z.
            var wide = Vector3.Cross(axis, edge).normalized;
            Box((a + b) * 0.5f, run * 0.5f, wide * depth * 0.5f, edge * width * 0.5f, skip);
        }

        /// <summary>A square post from <paramref name="bottom"/> up, its sides turned to
        /// <paramref name="facing"/>.</summary>
        public void Post(Vector3 bottom, float height, float size, Vector3 facing)
        {
            // facing is flattened to the horizontal; size is the full side, halved for the box's
            // half-axis.
            var u = new Vector3(facing.x, 0f, facing.z).normalized * size * 0.5f;
            // u turned a quarter about the vertical.
            var v = new Vector3(-u.z, 0f, u.x);
            Box(bottom + Vector3.up * height * 0.5f, u, Vector3.up * height * 0.5f, v);
        }

        public void Cylinder(Vector3 bottom, Vector3 top, float radius, int segments,
            bool capTop = true, bool capBottom = false)
        {
            var axis = (top - bottom).normalized;
            var side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var through = Vector3.Cross(axis, side);
            var ring = new Vector3[segments];
            for (var i = 0; i < segments; i++)
            {
                // Corners are offset by half a segment: six segments place them at 30°, 90°, 150°
                // and so on.
                var angle = (i + 0.5f) * Mathf.PI * 2f / segments;
                ring[i] = side * Mathf.Cos(angle) * radius + through * Mathf.Sin(angle) * radius;
            }
            for (var i = 0; i < segments; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % segments];
                var mid = (a + b) * 0.5f;
                // Each side is turned toward its own chord midpoint, and its u runs around the
                // axis.
                Quad(bottom + a, bottom + b, top + b, top + a, mid, Vector3.Cross(axis, mid));
            }
            if (capTop)
            {
                var con = new Vector3[segments];
                for (var i = 0; i < segments; i++) con[i] = top + ring[i];
                // The cap is the ring polygon, fanned from its first corner by Face.
                Face(con, axis, side);
            }
            if (capBottom)
            {
                var con = new Vector3[segments];
                for (var i = 0; i < segments; i++) con[i] = bottom + ring[i];
                Face(con, -axis, side);
            }
        }

    }
}
