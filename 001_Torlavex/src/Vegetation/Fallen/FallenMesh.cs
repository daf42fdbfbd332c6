/*
 * Collects fallen-timber geometry in parallel vertex lists and an index list, then copies it into
 * a Unity Mesh in ToMesh. Begin sets the transform applied to every later vertex. Callers add
 * vertices with Vertex and join them with Tri, or add whole convex polygons with Face, which picks
 * the normal and winding itself. Meshes built separately can be joined with Append. Mix, Rand and
 * Seed give deterministic hash noise that FallenMaterials also uses for its detail texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>Vertex streams for fallen timber. Every face normal is forced toward the shape's
    /// outward side, so a wrong corner order cannot turn a face inside out.
    ///   COLOR_0.rgba = part, radial, rand, cavity
    ///   TEXCOORD1    = grain direction, w = flags</summary>
    public sealed class FallenMesh
    {
        /// <summary>
        /// Values are spaced 51 apart, so the red byte read as 0..1 gives 0, 0.2, 0.4, 0.6, 0.8 and
        /// 1.
        /// </summary>
        public enum Part : byte
        {
            Bark = 0,       // outer, weathering surface
            InnerBark = 51, // the cambium face left on a split
            Wood = 102, RootBark = 153, Soil = 204, Stone = 255,
            // The root plate's names: roots wear root bark, torn root ends show wood, and the
            // plate is the soil the roots hold.
            Root = RootBark, Torn = Wood, Plate = Soil
        }

        /// <summary>
        /// These are distinct powers of two, so any sum of them stays distinguishable.
        /// </summary>
        public const float Crushed = 2f, Sawn = 8f, Pit = 4f;

        /// <summary>
        /// Each vertex adds one entry to each of the six vertex lists, so they always have the same
        /// length.
        /// </summary>
        public readonly List<Vector3> positions = new List<Vector3>();
        public readonly List<Vector3> normals = new List<Vector3>();
        public readonly List<Vector4> tangents = new List<Vector4>();
        public readonly List<Vector3> uv0 = new List<Vector3>();
        public readonly List<Vector4> uv1 = new List<Vector4>();
        public readonly List<Color32> colors = new List<Color32>();
        public readonly List<int> indices = new List<int>();

        Matrix4x4 m = Matrix4x4.identity;
        Matrix4x4 normalM = Matrix4x4.identity;
        /// <summary>True when the current transform mirrors: winding and tangent sign flip.</summary>
        bool mirrored;
        readonly List<Vector3> uv3 = new List<Vector3>();

        public void Begin(Matrix4x4 toTarget)
        {
            // Normals use the inverse transpose so they stay perpendicular under non-uniform
            // scale. A negative determinant means the transform mirrors.
            m = toTarget; normalM = toTarget.inverse.transpose; mirrored = toTarget.determinant < 0f;
        }

        public int VertexCount => positions.Count;
        public int TriangleCount => indices.Count / 3;

        /// <summary>Vector2 builds write a zero third channel.</summary>
        public int Vertex(Vector3 p, Vector3 n, Vector3 tangent, Vector2 uv,
                          Vector3 grain, float flags, Part part, float radial, float rand, float cavity)
            => Vertex(p, n, tangent, (Vector3)uv, grain, flags, part, radial, rand, cavity);

        /// <summary>Transforms into the target space set by Begin; tangent w is -1 when that
        /// transform mirrors, otherwise +1.</summary>
        public int Vertex(Vector3 p, Vector3 n, Vector3 tangent, Vector3 uv,
                          Vector3 grain, float flags, Part part, float radial, float rand, float cavity)
        {
            positions.Add(m.MultiplyPoint3x4(p));
            var worldNormal = normalM.MultiplyVector(n);
            // A normal that vanishes after transform falls back to up, and a tangent to right.
            normals.Add(worldNormal.sqrMagnitude > 1e-20f ? worldNormal.normalized : Vector3.up);
            var worldTangent = m.MultiplyVector(tangent);
            worldTangent = worldTangent.sqrMagnitude > 1e-20f ? worldTangent.normalized : Vector3.right;
            tangents.Add(new Vector4(worldTangent.x, worldTangent.y, worldTangent.z, mirrored ? -1f : 1f));
            uv0.Add(uv);
            var worldGrain = m.MultiplyVector(grain);
            worldGrain = worldGrain.sqrMagnitude > 1e-20f ? worldGrain.normalized : Vector3.up;
            uv1.Add(new Vector4(worldGrain.x, worldGrain.y, worldGrain.z, flags));
            // Part goes in as its raw byte. The other three values are clamped and rounded from
            // 0..1 to 0..255.
            colors.Add(new Color32((byte)part, Byte(radial), Byte(rand), Byte(cavity)));
            return positions.Count - 1;
        }

        static byte Byte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255); }

        public void Tri(int a, int b, int c)
        {
            indices.Add(a);
            // A mirroring transform reverses triangle order, so swapping b and c keeps faces
            // front-facing.
            if (mirrored) { indices.Add(c); indices.Add(b); } else { indices.Add(b); indices.Add(c); }
        }

        /// <summary>Emits a planar convex polygon (fan from the first corner); the Newell normal is
        /// flipped to face <paramref name="outside"/> as seen from the centroid, and the winding
        /// follows it.</summary>
        public void Face(IReadOnlyList<Vector3> corners, IReadOnlyList<Vector2> uvs,
                         IReadOnlyList<float> radials, IReadOnlyList<float> cavities,
                         Vector3 outside, Vector3 tangent, Vector3 grain, float flags, Part part, float rand)
        {
            // Reuses one buffer to widen the 2D uvs, so no new list is allocated.
            uv3.Clear();
            foreach (var u in uvs) uv3.Add(u);
            Face(corners, uv3, radials, cavities, outside, tangent, grain, flags, part, rand);
        }
        public void Face(IReadOnlyList<Vector3> corners, IReadOnlyList<Vector3> uvs,
                         IReadOnlyList<float> radials, IReadOnlyList<float> cavities,
                         Vector3 outside, Vector3 tangent, Vector3 grain, float flags, Part part, float rand)
        {
            // Newell's method sums edge terms into a vector normal to the polygon. It also holds
            // for a polygon that is not perfectly flat.
            var area = Vector3.zero; var centroid = Vector3.zero;
            for (var i = 0; i < corners.Count; i++)
            {
                var a = corners[i]; var b = corners[(i + 1) % corners.Count];
                area.x += (a.y - b.y) * (a.z + b.z);
                area.y += (a.z - b.z) * (a.x + b.x);
                area.z += (a.x - b.x) * (a.y + b.y);
                centroid += a;
            }
            centroid /= corners.Count;
            // Degenerate polygons, fewer than three distinct corners included, add nothing.
            if (area.sqrMagnitude < 1e-20f) return;
            area.Normalize();
            // When the normal points away from the outside point as seen from the centroid, both
            // the normal and the winding flip.
            var intoward = Vector3.Dot(area, outside - centroid) < 0f;
            if (intoward) area = -area;
            var first = positions.Count;
            for (var i = 0; i < corners.Count; i++)
                Vertex(corners[i], area, tangent, uvs[i], grain, flags, part, radials[i], rand, cavities[i]);
            // Fans from corner 0. A pentagon gives triangles (0,1,2), (0,2,3) and (0,3,4).
            for (var i = 1; i + 1 < corners.Count; i++)
            {
                if (intoward) Tri(first, first + i + 1, first + i);
                else Tri(first, first + i, first + i + 1);
            }
        }

        /// <summary>Appends another mesh (already transformed, already outward).</summary>
        public void Append(FallenMesh other)
        {
            var at = positions.Count;
            positions.AddRange(other.positions); normals.AddRange(other.normals); tangents.AddRange(other.tangents);
            uv0.AddRange(other.uv0); uv1.AddRange(other.uv1); colors.AddRange(other.colors);
            // The other mesh's indices are shifted past the vertices already here. Its transform
            // state is not used.
            foreach (var i in other.indices) indices.Add(i + at);
        }

        public void Clear()
        {
            positions.Clear(); normals.Clear(); tangents.Clear(); uv0.Clear(); uv1.Clear(); colors.Clear(); indices.Clear();
            // Also resets the transform to identity and clears the mirrored flag.
            Begin(Matrix4x4.identity);
        }

        /// <summary><paramref name="into"/> is reused when given; otherwise a fresh Mesh is made.</summary>
        public Mesh ToMesh(string name, Mesh into = null)
        {
            var mesh = into != null ? into : new Mesh();
            // Clearing first stops old index data from referring to vertices that no longer exist.
            mesh.Clear();
            mesh.name = name;
            // 16-bit indices cover at most 65536 vertices; above that, 32-bit indices are used.
            mesh.indexFormat = positions.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                       : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(positions); mesh.SetNormals(normals); mesh.SetTangents(tangents);
            mesh.SetUVs(0, uv0); mesh.SetUVs(1, uv1);
            mesh.SetColors(colors); mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- hash noise ----
        public static uint Mix(uint h, uint salt)
        {
            // Scrambles the seed with the salt through xor-shifts and multiplies, so neighbouring
            // salts give unrelated outputs.
            h ^= salt * 2654435769u; h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h;
        }
        /// <summary>
        /// Keeps 24 bits and divides by 2^24, giving values in [0,1) that a float holds exactly.
        /// </summary>
        public static float Rand(uint seed, uint salt) { return (Mix(seed, salt) & 0xFFFFFF) / 16777216f; }
        /// <summary>
        /// Hashes each character into the running value; the same text always gives the same seed.
        /// </summary>
        public static uint Seed(string text) { uint h = 2166136261u; foreach (var c in text) h = (h ^ c) * 16777619u; return h; }
    }
}
