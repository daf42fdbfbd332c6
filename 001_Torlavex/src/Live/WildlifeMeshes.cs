/*
 * The procedural meshes of the wildlife kinds, one per kind in MeshMakers order: small tree birds
 * from a shape each, the owl, butterflies and the geese, plus the chicken's wing template. Every
 * mesh has two submeshes, the body (0) and the wings (1), which Wildlife draws apart and blurs apart.
 * Vertex colours carry the albedo; UV0.x is how far out along its wing a vertex lies, signed by
 * side (0 on the body), and UV0.y its share of the wing's chord, which the flap reads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    public static class WildlifeMeshes
    {
        /// <summary>A small bird's build and colours, in metres.</summary>
        public sealed class BirdShape
        {
            public float Length, Span, Tail, Bill, BillCurve;
            public Color Back, Belly, Head, Beak, Wing, Eye = new Color(0.05f, 0.04f, 0.03f);
            public bool EyeRing;
        }

        /// <summary>A goose's build and colours, and the length of its walking step.</summary>
        public sealed class GooseShape
        {
            public float Length, Neck, Span, step;
            public Color Back, Belly, Neck0, Head, Beak, Legs;
        }

        /// <summary>A butterfly's wing span and the colours of its fore and hind wings and margins.</summary>
        public sealed class ButterflySpec
        {
            public string Name;
            public float Span;
            public Color Fore, Hind, Margin, Body;
        }

        public static readonly BirdShape ApapaneShape = new BirdShape { Length = 0.13f, Span = 0.2f, Tail = 0.04f, Bill = 0.018f, BillCurve = 0.3f,
            Back = new Color(0.72f, 0.08f, 0.08f), Belly = new Color(0.8f, 0.12f, 0.1f), Head = new Color(0.72f, 0.08f, 0.08f), Beak = new Color(0.05f, 0.05f, 0.05f), Wing = new Color(0.06f, 0.05f, 0.05f) };
        public static readonly BirdShape AmakihiShape = new BirdShape { Length = 0.11f, Span = 0.18f, Tail = 0.035f, Bill = 0.016f, BillCurve = 0.35f,
            Back = new Color(0.45f, 0.55f, 0.15f), Belly = new Color(0.78f, 0.8f, 0.3f), Head = new Color(0.5f, 0.6f, 0.18f), Beak = new Color(0.2f, 0.2f, 0.2f), Wing = new Color(0.35f, 0.42f, 0.15f) };
        public static readonly BirdShape WhiteEyeShape = new BirdShape { Length = 0.1f, Span = 0.17f, Tail = 0.03f, Bill = 0.01f, EyeRing = true,
            Back = new Color(0.45f, 0.55f, 0.2f), Belly = new Color(0.85f, 0.85f, 0.75f), Head = new Color(0.55f, 0.65f, 0.2f), Beak = new Color(0.15f, 0.15f, 0.15f), Wing = new Color(0.38f, 0.45f, 0.18f) };
        public static readonly BirdShape DoveShape = new BirdShape { Length = 0.2f, Span = 0.26f, Tail = 0.08f, Bill = 0.012f,
            Back = new Color(0.55f, 0.5f, 0.45f), Belly = new Color(0.75f, 0.65f, 0.6f), Head = new Color(0.6f, 0.62f, 0.68f), Beak = new Color(0.45f, 0.45f, 0.5f), Wing = new Color(0.5f, 0.45f, 0.4f) };
        public static readonly BirdShape FinchShape = new BirdShape { Length = 0.14f, Span = 0.2f, Tail = 0.04f, Bill = 0.012f,
            Back = new Color(0.8f, 0.7f, 0.1f), Belly = new Color(0.95f, 0.85f, 0.15f), Head = new Color(0.95f, 0.5f, 0.1f), Beak = new Color(0.7f, 0.6f, 0.4f), Wing = new Color(0.55f, 0.5f, 0.2f) };
        public static readonly BirdShape CardinalShape = new BirdShape { Length = 0.17f, Span = 0.23f, Tail = 0.06f, Bill = 0.013f,
            Back = new Color(0.3f, 0.3f, 0.32f), Belly = new Color(0.92f, 0.92f, 0.9f), Head = new Color(0.8f, 0.05f, 0.08f), Beak = new Color(0.95f, 0.8f, 0.2f), Wing = new Color(0.2f, 0.2f, 0.22f) };

        public static readonly GooseShape NeneShape = new GooseShape { Length = 0.6f, Neck = 0.22f, Span = 0.9f, step = 0.16f,
            Back = new Color(0.45f, 0.38f, 0.3f), Belly = new Color(0.7f, 0.65f, 0.58f), Neck0 = new Color(0.85f, 0.78f, 0.6f), Head = new Color(0.08f, 0.07f, 0.06f),
            Beak = new Color(0.06f, 0.06f, 0.06f), Legs = new Color(0.08f, 0.08f, 0.08f) };
        public static readonly GooseShape GoslingShape = new GooseShape { Length = 0.28f, Neck = 0.09f, Span = 0.2f, step = 0.08f,
            Back = new Color(0.55f, 0.5f, 0.38f), Belly = new Color(0.75f, 0.7f, 0.55f), Neck0 = new Color(0.7f, 0.65f, 0.5f), Head = new Color(0.5f, 0.45f, 0.35f),
            Beak = new Color(0.12f, 0.12f, 0.12f), Legs = new Color(0.15f, 0.15f, 0.15f) };

        /// <summary>The goose of a species: 20 the nēnē, 21 its gosling.</summary>
        public static GooseShape GooseOf(int species) => species == 21 ? GoslingShape : NeneShape;

        /// <summary>The butterflies of kinds 9 to 19, commonest first.</summary>
        static readonly ButterflySpec[] butterflies =
        {
            new ButterflySpec { Name = "Cabbage white", Span = 0.05f, Fore = new Color(0.95f, 0.95f, 0.92f), Hind = new Color(0.93f, 0.93f, 0.85f), Margin = new Color(0.2f, 0.2f, 0.2f), Body = new Color(0.2f, 0.2f, 0.2f) },
            new ButterflySpec { Name = "Pea blue", Span = 0.03f, Fore = new Color(0.55f, 0.55f, 0.8f), Hind = new Color(0.5f, 0.5f, 0.75f), Margin = new Color(0.6f, 0.55f, 0.5f), Body = new Color(0.3f, 0.3f, 0.35f) },
            new ButterflySpec { Name = "Fiery skipper", Span = 0.03f, Fore = new Color(0.9f, 0.55f, 0.1f), Hind = new Color(0.85f, 0.5f, 0.1f), Margin = new Color(0.3f, 0.2f, 0.1f), Body = new Color(0.5f, 0.35f, 0.15f) },
            new ButterflySpec { Name = "Gulf fritillary", Span = 0.07f, Fore = new Color(0.95f, 0.45f, 0.05f), Hind = new Color(0.92f, 0.42f, 0.05f), Margin = new Color(0.1f, 0.08f, 0.05f), Body = new Color(0.4f, 0.25f, 0.1f) },
            new ButterflySpec { Name = "Monarch", Span = 0.1f, Fore = new Color(0.95f, 0.5f, 0.05f), Hind = new Color(0.93f, 0.48f, 0.05f), Margin = new Color(0.05f, 0.05f, 0.05f), Body = new Color(0.05f, 0.05f, 0.05f) },
            new ButterflySpec { Name = "Painted lady", Span = 0.06f, Fore = new Color(0.9f, 0.5f, 0.3f), Hind = new Color(0.88f, 0.55f, 0.35f), Margin = new Color(0.1f, 0.1f, 0.1f), Body = new Color(0.3f, 0.25f, 0.2f) },
            new ButterflySpec { Name = "Red admiral", Span = 0.06f, Fore = new Color(0.1f, 0.1f, 0.1f), Hind = new Color(0.12f, 0.1f, 0.1f), Margin = new Color(0.85f, 0.25f, 0.1f), Body = new Color(0.1f, 0.1f, 0.1f) },
            new ButterflySpec { Name = "Orange sulphur", Span = 0.05f, Fore = new Color(0.98f, 0.75f, 0.15f), Hind = new Color(0.96f, 0.8f, 0.25f), Margin = new Color(0.2f, 0.15f, 0.05f), Body = new Color(0.5f, 0.45f, 0.2f) },
            new ButterflySpec { Name = "Citrus swallowtail", Span = 0.09f, Fore = new Color(0.1f, 0.1f, 0.1f), Hind = new Color(0.12f, 0.12f, 0.1f), Margin = new Color(0.95f, 0.9f, 0.6f), Body = new Color(0.1f, 0.1f, 0.1f) },
            new ButterflySpec { Name = "Long-tailed blue", Span = 0.035f, Fore = new Color(0.5f, 0.45f, 0.75f), Hind = new Color(0.5f, 0.48f, 0.7f), Margin = new Color(0.55f, 0.5f, 0.45f), Body = new Color(0.3f, 0.3f, 0.3f) },
            new ButterflySpec { Name = "Lantana scrub-hairstreak", Span = 0.025f, Fore = new Color(0.45f, 0.42f, 0.38f), Hind = new Color(0.5f, 0.46f, 0.4f), Margin = new Color(0.8f, 0.4f, 0.2f), Body = new Color(0.3f, 0.28f, 0.25f) },
        };

        /// <summary>The butterfly of a kind from 9 to 19.</summary>
        public static ButterflySpec ButterflyOf(int kind) => butterflies[Mathf.Clamp(kind - 9, 0, butterflies.Length - 1)];

        /// <summary>The two native butterflies: the Kamehameha (true) and Blackburn's blue (false).</summary>
        public static Mesh Butterfly(bool kamehameha) => Butterfly(kamehameha
            ? new ButterflySpec { Name = "Kamehameha", Span = 0.07f, Fore = new Color(0.1f, 0.07f, 0.05f), Hind = new Color(0.85f, 0.35f, 0.08f), Margin = new Color(0.95f, 0.9f, 0.85f), Body = new Color(0.15f, 0.1f, 0.08f) }
            : new ButterflySpec { Name = "Blackburn's blue", Span = 0.025f, Fore = new Color(0.3f, 0.55f, 0.3f), Hind = new Color(0.35f, 0.6f, 0.32f), Margin = new Color(0.25f, 0.3f, 0.6f), Body = new Color(0.2f, 0.22f, 0.2f) });

        /// <summary>A butterfly: a slim body and four flat wings, fore and hind, each fading to its margin.</summary>
        public static Mesh Butterfly(ButterflySpec spec)
        {
            var b = new Builder();
            float half = spec.Span * 0.5f, body = spec.Span * 0.35f;
            b.Blob(Vector3.zero, new Vector3(body * 0.08f, body * 0.08f, body * 0.5f), spec.Body, 0, 6, 4);
            foreach (var side in new[] { -1f, 1f })
            {
                // Fore wings reach out and forward, hind wings out and back.
                b.Vane(new Vector3(side * body * 0.05f, 0f, body * 0.1f), new Vector3(side, 0f, 0.35f).normalized * half, Vector3.forward * half * 0.55f, spec.Fore, spec.Margin, side);
                b.Vane(new Vector3(side * body * 0.05f, 0f, -body * 0.05f), new Vector3(side, 0f, -0.45f).normalized * half * 0.8f, Vector3.back * half * 0.5f, spec.Hind, spec.Margin, side);
            }
            return b.ToMesh(spec.Name);
        }

        /// <summary>A small bird: body, head, bill, tail and two wings, from its shape.</summary>
        public static Mesh Bird(BirdShape shape, string name)
        {
            var b = new Builder();
            float l = shape.Length;
            b.Blob(new Vector3(0f, 0f, 0f), new Vector3(l * 0.2f, l * 0.2f, l * 0.35f), shape.Back, 0, 10, 6, shape.Belly);
            var head = new Vector3(0f, l * 0.14f, l * 0.3f);
            b.Blob(head, Vector3.one * l * 0.13f, shape.Head, 0, 8, 6);
            b.Bill(head + Vector3.forward * l * 0.12f, shape.Bill, shape.BillCurve, l * 0.025f, shape.Beak);
            foreach (var side in new[] { -1f, 1f })
            {
                var eye = head + new Vector3(side * l * 0.11f, l * 0.03f, l * 0.05f);
                if (shape.EyeRing) b.Blob(eye, Vector3.one * l * 0.03f, Color.white, 0, 6, 4);
                b.Blob(eye + new Vector3(side * l * 0.008f, 0f, 0f), Vector3.one * l * 0.02f, shape.Eye, 0, 6, 4);
                b.Vane(new Vector3(side * l * 0.15f, l * 0.06f, l * 0.05f), new Vector3(side, 0f, -0.15f).normalized * shape.Span * 0.45f,
                    Vector3.back * l * 0.35f, shape.Wing, shape.Wing * 0.8f, side);
            }
            // The tail: a flat fan behind the body.
            b.Fan(new Vector3(0f, l * 0.02f, -l * 0.3f), Vector3.back * (shape.Tail + l * 0.05f), l * 0.12f, shape.Wing);
            return b.ToMesh(name);
        }

        /// <summary>The pueo: a stout brown body with a round pale face and broad wings.</summary>
        public static Mesh Owl()
        {
            var b = new Builder();
            var brown = new Color(0.55f, 0.42f, 0.28f);
            var buff = new Color(0.85f, 0.75f, 0.55f);
            b.Blob(Vector3.zero, new Vector3(0.09f, 0.1f, 0.17f), brown, 0, 12, 8, buff);
            var head = new Vector3(0f, 0.09f, 0.13f);
            b.Blob(head, new Vector3(0.08f, 0.075f, 0.07f), brown, 0, 10, 8);
            b.Blob(head + new Vector3(0f, 0f, 0.045f), new Vector3(0.065f, 0.06f, 0.02f), buff, 0, 10, 6);
            foreach (var side in new[] { -1f, 1f })
            {
                b.Blob(head + new Vector3(side * 0.025f, 0.01f, 0.062f), Vector3.one * 0.012f, new Color(0.9f, 0.8f, 0.2f), 0, 6, 4);
                b.Vane(new Vector3(side * 0.07f, 0.04f, 0.02f), new Vector3(side, 0f, -0.1f).normalized * 0.48f, Vector3.back * 0.2f, brown, buff, side);
            }
            b.Bill(head + new Vector3(0f, -0.01f, 0.07f), 0.015f, 0.6f, 0.008f, new Color(0.15f, 0.13f, 0.1f));
            b.Fan(new Vector3(0f, 0.01f, -0.15f), Vector3.back * 0.1f, 0.07f, brown);
            return b.ToMesh("Pueo");
        }

        /// <summary>A goose: body, long neck, head and bill, legs, and folded-out wings.</summary>
        public static Mesh Goose(GooseShape shape, string name)
        {
            var b = new Builder();
            float l = shape.Length;
            var hip = l * 0.35f;
            b.Blob(new Vector3(0f, hip + l * 0.12f, 0f), new Vector3(l * 0.22f, l * 0.2f, l * 0.45f), shape.Back, 0, 12, 8, shape.Belly);
            var neckFoot = new Vector3(0f, hip + l * 0.25f, l * 0.35f);
            var neckTop = neckFoot + new Vector3(0f, shape.Neck * 1.6f, shape.Neck * 0.3f);
            b.Tube(neckFoot, neckTop, l * 0.07f, l * 0.05f, shape.Neck0, 0);
            b.Blob(neckTop, new Vector3(l * 0.06f, l * 0.06f, l * 0.08f), shape.Head, 0, 8, 6);
            b.Bill(neckTop + Vector3.forward * l * 0.08f, l * 0.07f, 0f, l * 0.025f, shape.Beak);
            foreach (var side in new[] { -1f, 1f })
            {
                b.Tube(new Vector3(side * l * 0.08f, hip, 0f), new Vector3(side * l * 0.08f, 0f, 0.02f), l * 0.02f, l * 0.015f, shape.Legs, 0);
                b.Vane(new Vector3(side * l * 0.18f, hip + l * 0.2f, l * 0.05f), new Vector3(side, 0f, -0.2f).normalized * shape.Span * 0.45f,
                    Vector3.back * l * 0.45f, shape.Back * 0.9f, shape.Back * 0.6f, side);
            }
            b.Fan(new Vector3(0f, hip + l * 0.15f, -l * 0.42f), Vector3.back * l * 0.12f, l * 0.12f, shape.Head);
            return b.ToMesh(name);
        }

        /// <summary>The chicken's wing template: feathers in rows over a covert base, both wings.</summary>
        public sealed class WingVertices
        {
            internal readonly List<Vector3> open = new List<Vector3>();
            internal readonly List<Vector3> shoulder = new List<Vector3>();
            internal readonly List<int> kinds = new List<int>();
            internal readonly List<Vector2> onFeather = new List<Vector2>();
            internal readonly List<float> sides = new List<float>();
            public int[] triangles;

            public int Count => open.Count;
            /// <summary>0–2 coverts, 3–5 flight feathers (primaries, secondaries, tertials), 6 the base.</summary>
            public int Kind(int i) => kinds[i];
            /// <summary>x: the share along the feather; y: how many vertices back its root lies.</summary>
            public Vector2 OnFeather(int i) => onFeather[i];
            /// <summary>Which side the vertex is on, +1 or −1.</summary>
            public float Side(int i) => sides[i];
        }

        /// <summary>Both wings of a chicken whose shoulders are given, sized by the chord (20 cm the template).</summary>
        public static WingVertices ChickenWings(Vector3 shoulderA, Vector3 shoulderB, float chord)
        {
            var wing = new WingVertices();
            var triangles = new List<int>();
            float scale = chord / 0.2f;
            foreach (var shoulder in new[] { shoulderA, shoulderB })
            {
                float side = shoulder.x >= 0f ? 1f : -1f;
                // The base: a strip along the leading edge, 0.16 out and 0.06 deep.
                Strip(wing, triangles, shoulder, side, 6, Vector3.zero, new Vector3(side * 0.16f, 0f, 0f) * scale, new Vector3(0f, 0f, -0.06f) * scale, 1);
                // Flight feathers: tertials near the body, secondaries, then primaries at the tip.
                for (int f = 0; f < 12; f++)
                {
                    float out01 = (f + 0.5f) / 12f;
                    int kind = out01 < 0.25f ? 5 : out01 < 0.6f ? 4 : 3;
                    float length = (kind == 3 ? 0.2f : 0.15f) * scale;
                    var root = new Vector3(side * out01 * 0.16f * scale, -0.002f * scale, -0.04f * scale);
                    var along = new Vector3(side * (kind == 3 ? 0.4f : 0.15f) * out01, 0f, -1f).normalized * length;
                    Strip(wing, triangles, shoulder, side, kind, root, new Vector3(side * 0.018f * scale, 0f, 0f), along, 2);
                }
                // Coverts in three rows over the feathers' roots.
                for (int row = 0; row < 3; row++)
                    for (int f = 0; f < 8; f++)
                    {
                        float out01 = (f + 0.5f) / 8f;
                        var root = new Vector3(side * out01 * 0.15f * scale, 0.002f * (row + 1) * scale, (-0.015f - 0.015f * row) * scale);
                        Strip(wing, triangles, shoulder, side, row, root, new Vector3(side * 0.022f * scale, 0f, 0f), new Vector3(0f, 0f, -0.05f) * scale, 2);
                    }
            }
            wing.triangles = triangles.ToArray();
            return wing;
        }

        /// A two-column strip of rows+1 vertex pairs from root along, the columns spread by across.
        static void Strip(WingVertices wing, List<int> triangles, Vector3 shoulder, float side, int kind, Vector3 root, Vector3 across, Vector3 along, int rows)
        {
            int start = wing.Count;
            for (int r = 0; r <= rows; r++)
                for (int c = 0; c < 2; c++)
                {
                    wing.open.Add(root + across * c + along * (r / (float)rows));
                    wing.shoulder.Add(shoulder);
                    wing.kinds.Add(kind);
                    wing.onFeather.Add(new Vector2(r / (float)rows, 2 * r));
                    wing.sides.Add(side);
                }
            for (int r = 0; r < rows; r++)
            {
                int a = start + 2 * r;
                triangles.AddRange(new[] { a, a + 2, a + 1, a + 1, a + 2, a + 3 });
            }
        }

        /// <summary>One template vertex posed at spread k (1 open, 0 folded): folded, the wing
        /// swings back along the body, rolls by <paramref name="roll"/> radians onto the flank and
        /// shifts by foldShift; its normal turns with it.</summary>
        public static Vector3 PoseWing(WingVertices wing, int i, float k, float roll, Vector3 foldShift, out Vector3 normal)
        {
            float side = wing.sides[i];
            float fold = 1f - Mathf.Clamp01(k);
            // Folding swings the wing back about the shoulder's vertical axis by up to 80°, then
            // rolls it about the body's length.
            var turn = Quaternion.AngleAxis(roll * Mathf.Rad2Deg * side, Vector3.forward) * Quaternion.AngleAxis(80f * fold * side, Vector3.up);
            var local = wing.open[i];
            normal = turn * Vector3.up;
            return wing.shoulder[i] + turn * local + new Vector3(foldShift.x * side, foldShift.y, foldShift.z) * fold;
        }

        /// The shared mesh maker: body triangles to submesh 0, wing triangles to submesh 1.
        sealed class Builder
        {
            readonly List<Vector3> positions = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<Color> colors = new List<Color>();
            readonly List<Vector2> uvs = new List<Vector2>();
            readonly List<int>[] parts = { new List<int>(), new List<int>() };

            int Add(Vector3 position, Vector3 normal, Color color, Vector2 uv)
            {
                positions.Add(position); normals.Add(normal); colors.Add(color); uvs.Add(uv);
                return positions.Count - 1;
            }

            /// An ellipsoid; with a belly colour, its underside takes it.
            public void Blob(Vector3 centre, Vector3 radii, Color color, int part, int columns, int rows, Color? belly = null)
            {
                int start = positions.Count;
                for (int r = 0; r <= rows; r++)
                {
                    float polar = Mathf.PI * r / rows;
                    for (int c = 0; c <= columns; c++)
                    {
                        float around = 2f * Mathf.PI * c / columns;
                        var unit = new Vector3(Mathf.Sin(polar) * Mathf.Cos(around), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(around));
                        var tint = belly is { } under ? Color.Lerp(color, under, Mathf.Clamp01(-unit.y * 1.5f)) : color;
                        Add(centre + Vector3.Scale(unit, radii), new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z).normalized, tint, Vector2.zero);
                    }
                }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        int a = start + r * (columns + 1) + c, b = a + columns + 1;
                        parts[part].AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                    }
            }

            /// A tapered tube from one point to another.
            public void Tube(Vector3 from, Vector3 to, float radiusFrom, float radiusTo, Color color, int part)
            {
                const int sides = 6;
                var axis = (to - from).normalized;
                var across = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                var up = Vector3.Cross(across, axis);
                int start = positions.Count;
                for (int s = 0; s <= sides; s++)
                {
                    float around = 2f * Mathf.PI * s / sides;
                    var ring = across * Mathf.Cos(around) + up * Mathf.Sin(around);
                    Add(from + ring * radiusFrom, ring, color, Vector2.zero);
                    Add(to + ring * radiusTo, ring, color, Vector2.zero);
                }
                for (int s = 0; s < sides; s++)
                {
                    int a = start + 2 * s;
                    parts[part].AddRange(new[] { a, a + 1, a + 2, a + 1, a + 3, a + 2 });
                }
            }

            /// A bill: a cone forward from its base, bending down by curve.
            public void Bill(Vector3 at, float length, float curve, float width, Color color)
            {
                var tip = at + Vector3.forward * length + Vector3.down * length * curve;
                Tube(at, tip, width, width * 0.1f, color, 0);
            }

            /// A flat fan (a tail) from its root along a direction, spread sideways.
            public void Fan(Vector3 root, Vector3 along, float width, Color color)
            {
                int a = Add(root, Vector3.up, color, Vector2.zero);
                int b = Add(root + along + Vector3.left * width * 0.5f, Vector3.up, color, Vector2.zero);
                int c = Add(root + along + Vector3.right * width * 0.5f, Vector3.up, color, Vector2.zero);
                parts[0].AddRange(new[] { a, b, c, a, c, b });
            }

            /// A wing: a flat vane out from its root with a chord, fading to its margin colour,
            /// in the wing submesh, both faces.
            public void Vane(Vector3 root, Vector3 span, Vector3 chord, Color inner, Color margin, float side)
            {
                const int columns = 4, rows = 2;
                int start = positions.Count;
                for (int r = 0; r <= rows; r++)
                    for (int c = 0; c <= columns; c++)
                    {
                        float out01 = c / (float)columns, back = r / (float)rows;
                        // The outer wing narrows to half its chord.
                        var at = root + span * out01 + chord * back * (1f - 0.5f * out01);
                        Add(at, Vector3.up, Color.Lerp(inner, margin, Mathf.Max(out01, back) * out01), new Vector2(side * out01, back));
                    }
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        int a = start + r * (columns + 1) + c, b = a + columns + 1;
                        parts[1].AddRange(new[] { a, a + 1, b, a + 1, b + 1, b, a, b, a + 1, a + 1, b, b + 1 });
                    }
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                if (positions.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(positions);
                mesh.SetNormals(normals);
                mesh.SetColors(colors);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = 2;
                mesh.SetTriangles(parts[0], 0);
                mesh.SetTriangles(parts[1], 1);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
