/*
 * Turns a builder name into a list of primitive parts, then turns those parts into child objects
 * of a given transform that share one material. Separately, it lays a flat ground band under a
 * decoration: a circle by radius, or one or more closed outlines given in centimetres. Band meshes
 * are built once and kept in two static dictionaries, keyed by radius in centimetres or by a
 * caller-chosen string. A cached mesh is rebuilt only when it has been destroyed. RingOf picks
 * which band to draw from an entry: the leg outlines, then the floor outline, then the circle.
 */
using System.Collections.Generic;
using static Torlavex.Play.Decor;
using UnityEngine;
using UnityEngine.Rendering;
namespace Torlavex.Live
{
    // Built-in decorations as lists of primitive parts, built in code rather than loaded from assets.
    public static class DecorParts
    {
        /// <summary>
        /// MeshOf maps each value to a primitive mesh, and any value it does not match gets a cube.
        /// </summary>
        public enum Shape { Cube, Sphere, Cylinder }

        /// <summary>
        /// Holds plain data. Position, Rotation and Scale become the child's local transform under
        /// the parent passed to Instantiate.
        /// </summary>
        public sealed class Part
        {
            public Shape Shape;
            public Vector3 Position;
            public Vector3 Scale = Vector3.one;
            public Quaternion Rotation = Quaternion.identity;
            /// <summary>
            /// Instantiate names the child "slot" plus this number, except when Fixed is set.
            /// </summary>
            public int Slot;
            public Color? Fixed; // the part's own colour rather than its slot's
            /// <summary>
            /// Set only through P. In the flower, each head and the stem that carries it share one
            /// value from 1 to 4, and unrelated parts keep 0.
            /// </summary>
            public int Bloom;
        }

        /// <summary>
        /// Leaf and Stem are passed as Fixed colours for the flower and orchid; Wood is not used
        /// here.
        /// </summary>
        private static readonly Color Leaf = new Color(0.23f, 0.45f, 0.18f);
        private static readonly Color Stem = new Color(0.30f, 0.50f, 0.20f);
        private static readonly Color Wood = new Color(0.35f, 0.24f, 0.15f);

        /// <summary>
        /// Height of every ground band above the parent's origin. It also doubles as a plain 0.06
        /// size or offset in several parts below, so changing it reshapes the lantern, flower and
        /// orchid too.
        /// </summary>
        public const float RingHeight = 0.06f;

        /// <summary>
        /// Returns a freshly built array on every call, so callers may change it freely. A null or
        /// unknown name falls through to the default block.
        /// </summary>
        public static DecorParts.Part[] Build(string builder)
        {
            switch (builder)
            {
                // Two squashed spheres; the second one uses slot 1.
                case "boulder":
                    return new[]
                    {
                        P(Shape.Sphere, 0, 0.22f, 0, 1.15f, 0.62f, 0.95f, turn: 15),
                        P(Shape.Sphere, 0.38f, 0.14f, -0.20f, 0.55f, 0.36f, 0.48f, slot: 1, turn: -30),
                    };
                // Seat and tilted backrest on slot 0, and four legs on slot 1. The back legs are
                // 0.76 tall and centred at 0.38, so they rise from the ground to the height of the
                // backrest.
                case "bench":
                    return new[]
                    {
                        P(Shape.Cube, 0, 0.44f, 0, 1.50f, 0.07f, 0.42f),
                        P(Shape.Cube, 0, 0.74f, -0.20f, 1.50f, 0.30f, 0.05f, tilt: -10),
                        P(Shape.Cube, -0.65f, 0.21f, 0.14f, 0.07f, 0.42f, 0.07f, slot: 1), P(Shape.Cube, 0.65f, 0.21f, 0.14f, 0.07f, 0.42f, 0.07f, slot: 1),
                        P(Shape.Cube, -0.65f, 0.38f, -0.17f, 0.07f, 0.76f, 0.07f, slot: 1), P(Shape.Cube, 0.65f, 0.38f, -0.17f, 0.07f, 0.76f, 0.07f, slot: 1),
                    };
                // For cylinders, the y position here equals the y scale (the base at 0.06 over
                // 0.06, the post at 0.36 over 0.26 sits above it), and the parts stack upward.
                // Only the cube at 0.84 takes slot 1.
                case "lantern":
                    return new[]
                    {
                        P(Shape.Cylinder, 0, RingHeight, 0, 0.5f, RingHeight, 0.5f),
                        P(Shape.Cylinder, 0, 0.36f, 0, 0.18f, 0.26f, 0.18f),
                        P(Shape.Cube, 0, 0.66f, 0, 0.38f, RingHeight, 0.38f),
                        P(Shape.Cube, 0, 0.84f, 0, 0.30f, 0.28f, 0.30f, slot: 1),
                        P(Shape.Cube, 0, 1.03f, 0, 0.62f, 0.07f, 0.62f, turn: 45),
                        P(Shape.Sphere, 0, 1.12f, 0, 0.14f, 0.14f, 0.14f),
                    };
                // Stems and leaves carry Fixed colours. The unfixed heads are coloured by slot,
                // with the small centre at 0.39 on slot 1. Parameters here are positional: slot,
                // Fixed, then Bloom.
                case "flower":
                    return new[]
                    {
                        P(Shape.Cylinder, 0, 0.18f, 0, 0.025f, 0.18f, 0.025f, 0, Stem),
                        P(Shape.Sphere, 0.07f, RingHeight, 0.02f, 0.16f, 0.03f, 0.07f, 0, Leaf, turn: 20),
                        P(Shape.Sphere, -0.06f, 0.08f, -0.03f, 0.15f, 0.03f, 0.07f, 0, Leaf, turn: -35),
                        P(Shape.Sphere, 0, 0.37f, 0, 0.16f, 0.05f, 0.16f, 0, null, 1),
                        P(Shape.Sphere, 0, 0.39f, 0, RingHeight, 0.04f, RingHeight, 1, null, 1),
                        P(Shape.Cylinder, 0.10f, 0.15f, 0.05f, 0.02f, 0.15f, 0.02f, 0, Stem, 2, tilt: 12),
                        P(Shape.Sphere, 0.13f, 0.30f, 0.07f, 0.14f, 0.045f, 0.14f, 0, null, 2),
                        P(Shape.Cylinder, -0.09f, 0.14f, RingHeight, 0.02f, 0.14f, 0.02f, 0, Stem, 3, tilt: -10),
                        P(Shape.Sphere, -0.12f, 0.28f, 0.08f, 0.13f, 0.045f, 0.13f, 0, null, 3),
                        P(Shape.Cylinder, 0.02f, 0.13f, -0.10f, 0.02f, 0.13f, 0.02f, 0, Stem, 4, tilt: 10),
                        P(Shape.Sphere, 0.02f, 0.26f, -0.13f, 0.13f, 0.045f, 0.13f, 0, null, 4),
                    };
                // RingHeight is used here as a z offset, not a height. The stem's positional 25 is
                // its tilt, and each petal's -60 is a tilt as well.
                case "orchid":
                    return new[]
                    {
                        P(Shape.Sphere, 0.08f, 0, RingHeight, 0.22f, 0.03f, 0.08f, 0, Leaf, tilt: -20, turn: 30),
                        P(Shape.Sphere, -0.08f, -0.02f, RingHeight, 0.20f, 0.03f, 0.08f, 0, Leaf, tilt: -20, turn: -30),
                        P(Shape.Cylinder, 0, 0.10f, 0.10f, 0.012f, 0.12f, 0.012f, 0, Stem, 0, 25),
                        P(Shape.Sphere, 0, 0.22f, 0.16f, 0.09f, 0.09f, 0.03f, 0, null, 1, -60),
                        P(Shape.Sphere, 0, 0.21f, 0.18f, 0.035f, 0.035f, 0.02f, 1, null, 1),
                        P(Shape.Sphere, 0.07f, 0.16f, 0.15f, 0.08f, 0.08f, 0.03f, 0, null, 2, -60),
                        P(Shape.Sphere, -0.07f, 0.13f, 0.14f, 0.08f, 0.08f, 0.03f, 0, null, 3, -60),
                        P(Shape.Sphere, 0.02f, 0.29f, 0.13f, 0.07f, 0.07f, 0.03f, 0, null, 4, -60),
                    };
                default: // anything else: a plain block
                    // A half-unit cube centred at 0.25, so its base rests at y 0.
                    return new[] { P(Shape.Cube, 0, 0.25f, 0, 0.5f, 0.5f, 0.5f) };
            }
        }

        /// <summary>
        /// Tilt and turn are Euler degrees about x and y, fed to Quaternion.Euler; z rotation is
        /// always 0 for built-in parts.
        /// </summary>
        private static Part P(
            Shape shape,
            float x, float y, float z,
            float sx, float sy, float sz,
            int slot = 0, Color? fixedColor = null, int bloom = 0,
            float tilt = 0, float turn = 0
        ) =>
            new Part
            {
                Shape = shape,
                Position = new Vector3(x, y, z),
                Scale = new Vector3(sx, sy, sz),
                Slot = slot,
                Fixed = fixedColor,
                Bloom = bloom,
                Rotation = Quaternion.Euler(tilt, turn, 0),
            };

        /// <summary>
        /// These caches are static and never pruned. The `mesh == null` checks below use Unity's
        /// object equality, so a destroyed mesh is treated as missing and rebuilt.
        /// </summary>
        private static readonly Dictionary<int, Mesh> rings = new Dictionary<int, Mesh>();
        private static readonly Dictionary<string, Mesh> outlines = new Dictionary<string, Mesh>();

        /// <summary>
        /// Returns shared primitive meshes, which every child of that shape references through
        /// sharedMesh.
        /// </summary>
        private static Mesh MeshOf(Shape shape)
        {
            switch (shape)
            {
                case Shape.Sphere:
                    return Torlavex.Primitives.Mesh(PrimitiveType.Sphere);
                case Shape.Cylinder:
                    return Torlavex.Primitives.Mesh(PrimitiveType.Cylinder);
                default:
                    return Torlavex.Primitives.Mesh(PrimitiveType.Cube);
            }
        }

        // One child per part, each renderer on the shared material.
        public static Renderer[] Instantiate(Transform parent, DecorParts.Part[] parts, Material material)
        {
            // Index i of the result is the renderer for parts[i], so callers can match them up.
            var renderers = new Renderer[parts.Length];
            for (var index = 0; index < parts.Length; index++)
            {
                var part = parts[index];
                var node = new GameObject(part.Fixed != null ? "fixed" + index : "slot" + part.Slot);
                // worldPositionStays is false, so the part values are read as local to the parent.
                node.transform.SetParent(parent, false);
                node.transform.localPosition = part.Position;
                node.transform.localRotation = part.Rotation;
                node.transform.localScale = part.Scale;
                node.AddComponent<MeshFilter>().sharedMesh = MeshOf(part.Shape);
                var renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderers[index] = renderer;
            }
            return renderers;
        }

        // A flat band of quads on the ground at the given radius; meshes are cached per centimetre
        // of radius.
        public static GameObject Ring(Transform parent, float radius, Material material)
        {
            // Radii that round to the same centimetre share one mesh: 0.731 and 0.734 both give
            // key 73, and both get the geometry of whichever was built first.
            var key = Mathf.RoundToInt(radius * 100);
            if (!rings.TryGetValue(key, out var mesh) || mesh == null)
            {
                // 48 segments of 7.5 degrees each, with an inner and an outer vertex at each step.
                const int N = 48;
                var vertices = new Vector3[N * 2];
                var triangles = new int[N * 6];
                for (var index = 0; index < N; index++)
                {
                    var angle = index * Mathf.PI * 2 / N;
                    // Sin feeds x and cos feeds z, so step 0 points along +z.
                    var outward = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    // The band is 4 cm wide. The inner radius is clamped so tiny radii still make
                    // a band: radius 0.01 gives inner 0.02 and outer 0.03.
                    vertices[index * 2] = outward * Mathf.Max(0.02f, radius - 0.02f);
                    vertices[index * 2 + 1] = outward * (radius + 0.02f);
                    // Wraps the last segment back to step 0, closing the loop.
                    var next = (index + 1) % N;
                    triangles[index * 6] = index * 2;
                    triangles[index * 6 + 1] = index * 2 + 1;
                    triangles[index * 6 + 2] = next * 2;
                    triangles[index * 6 + 3] = index * 2 + 1;
                    triangles[index * 6 + 4] = next * 2 + 1;
                    triangles[index * 6 + 5] = next * 2;
                }

                mesh = new Mesh { name = "decor ring " + key, vertices = vertices, triangles = triangles };
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                rings[key] = mesh;
            }

            var node = new GameObject("ring");
            node.transform.SetParent(parent, false);
            // Raised by RingHeight so the band sits just above the parent's ground level.
            node.transform.localPosition = new Vector3(0, RingHeight, 0);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; // flat, and about the ground below it
            return node;
        }

        // A flat band along one outline given in centimetres of (x, z).
        public static GameObject OutlineRing(Transform parent, string key, int[][] outlineCm, Material material) =>
            OutlineRing(parent, key, new[] { outlineCm }, material);

        // A flat band along each outline, all in one mesh cached under the key.
        public static GameObject OutlineRing(
            Transform parent,
            string key,
            int[][][] outlinesCm,
            Material material
        )
        {
            // Cached by key alone, so two different outline sets given the same key both get
            // whichever mesh was built first.
            if (!outlines.TryGetValue(key, out var mesh) || mesh == null)
            {
                var vertices = new List<Vector3>();
                var triangles = new List<int>();
                // Unit perpendicular to the edge from w to x. Duplicate consecutive corners make a
                // zero-length edge, which gives a zero vector.
                static Vector2 Out(Vector2 w, Vector2 x) => new Vector2(x.y - w.y, w.x - x.x).normalized;
                foreach (var outlineCm in outlinesCm)
                {
                    var corners = outlineCm.Length;
                    // Wraps any index into range, so -1 reads the last corner. It also converts
                    // centimetres to metres. An empty outline never runs the loop, so no modulo by
                    // zero happens.
                    Vector2 Corner(int i) =>
                        new Vector2(outlineCm[((i % corners) + corners) % corners][0] / 100f,
                                    outlineCm[((i % corners) + corners) % corners][1] / 100f);
                    // Two centimetres to each side of every corner, along the mean of its two
                    // edge normals, widened at sharp turns.
                    var baseIndex = vertices.Count;
                    // baseIndex keeps each outline's triangles on its own vertices, so separate
                    // outlines stay separate loops within one mesh.
                    for (var index = 0; index < corners; index++)
                    {
                        // Walking corners from last to first reverses the order of vertex pairs,
                        // and so the triangle winding, compared with the outline's given order.
                        var it = corners - 1 - index; // corners walked in reverse
                        var corner = Corner(it);
                        var inNormal = Out(Corner(it - 1), corner);
                        var outNormal = Out(corner, Corner(it + 1));
                        var inward = (inNormal + outNormal).normalized;
                        // Lengthens the offset along the bisector so each edge keeps about 2 cm on
                        // each side. At a right angle the dot is 0.707, giving 0.0283. The 0.3
                        // floor caps very sharp turns at 0.0667. A full reversal gives a zero
                        // bisector, so both vertices collapse onto the corner.
                        var spread = 0.02f / Mathf.Max(0.3f, Vector2.Dot(inward, inNormal));
                        vertices.Add(new Vector3(corner.x - inward.x * spread, 0, corner.y - inward.y * spread));
                        vertices.Add(new Vector3(corner.x + inward.x * spread, 0, corner.y + inward.y * spread));
                        // Wraps to corner 0 so each outline closes on itself.
                        var next = (index + 1) % corners;
                        triangles.AddRange(
                            new[]
                            {
                                baseIndex + index * 2,
                                baseIndex + index * 2 + 1,
                                baseIndex + next * 2,
                                baseIndex + index * 2 + 1,
                                baseIndex + next * 2 + 1,
                                baseIndex + next * 2,
                            }
                        );
                    }
                }

                mesh = new Mesh
                {
                    name = "decor outline " + key,
                    vertices = vertices.ToArray(),
                    triangles = triangles.ToArray(),
                };
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                outlines[key] = mesh;
            }

            var node = new GameObject("ring");
            node.transform.SetParent(parent, false);
            // Same height and shadow settings as the circular band.
            node.transform.localPosition = new Vector3(0, RingHeight, 0);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = node.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return node;
        }

        // The legs' outlines when the entry has enough clearance and has legs, else the entry's
        // own floor outline, else a circle of the given radius.
        public static GameObject RingOf(Transform parent, Entry entry, float radius, Material material)
        {
            // A null entry makes the lifted comparison false and the later OutlineCm null, so it
            // ends at the circle. Legs win only with ClearCm at least 100 and a non-empty LegsCm.
            // The "/legs" suffix keeps their cached mesh apart from the floor outline stored under
            // the bare Id.
            if (entry?.ClearCm >= LegsRingRoomCm && entry.LegsCm is { Length: > 0 } legs)
                return OutlineRing(parent, entry.Id + "/legs", legs, material);
            return entry?.OutlineCm is { } outline
                ? OutlineRing(parent, entry.Id, outline, material)
                : Ring(parent, radius, material);
        }

        /// <summary>
        /// For example, ClearCm 99 skips the legs and falls back to the floor outline or the
        /// circle.
        /// </summary>
        public const int LegsRingRoomCm = 100;
    }
}
