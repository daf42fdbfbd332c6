/*
 * Draws numbered plan flags as meshes standing on the terrain and scales them with distance from
 * an eye point. Apply takes the plan's flag list and keeps a flag that still stands on the same
 * known cell. It rebuilds flags that moved and drops numbers that are gone, tracking each flag's
 * cell, object and mesh by its number. Build makes a flag's mesh from its number alone: a pin, a
 * subdivided cloth whose UVs carry position along the cloth and a per-flag phase, and the number
 * stroked on both faces. Follow rescales every flag through GrowthAt, and Destroy releases all
 * objects and meshes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>Plan flags, out in the grass where they were put down.</summary>
    /// <remarks>
    /// <para>Each flag is its own mesh: a thin pin, a cloth in the flag's colour, and its
    /// number drawn in strokes on both faces of the cloth. It stands on the ground at its
    /// cell, and grows with its distance from the eye so it stays readable.</para>
    /// </remarks>
    public sealed class PlanFlagsView
    {
        /// <summary>
        /// Pin and cloth sizes are in the mesh's units. NumberHeight is a digit stroke width in
        /// glyph units, which Number multiplies by its glyph scale.
        /// </summary>
        public const float PinHeight = 2.3f, PinRadius = 0.022f, ClothLength = 0.6f, ClothHeight = 0.42f, NumberHeight = 0.26f;

        /// <summary>Inside a few metres a flag holds the size it always had:</summary>
        public const float TrueSizeWithin = 8, FullGrowthAt = 40, MaxGrowth = 2.4f;

        readonly Transform root;
        readonly SiteData site;
        /// <summary>
        /// Takes site x and z and returns the height the flag's foot is placed at.
        /// </summary>
        readonly Func<float, float, float> groundY;
        readonly Material material;

        /// <summary>The shown flags, by number: the cell each stands on, its object and its
        /// mesh.</summary>
        readonly Dictionary<int, (string cell, GameObject flag, Mesh mesh)> shown = new();

        /// <param name="parent">Parent that should receive the flags.</param>
        /// <param name="site">Static site data.</param>
        /// <param name="groundY">World ground height sampler.</param>
        /// <param name="material">Optional material used by every flag.</param>
        public PlanFlagsView(Transform parent, SiteData site, Func<float, float, float> groundY, Material material = null)
        {
            this.site = site;
            this.groundY = groundY;
            // Unity's overloaded null check also treats a destroyed material as absent, so that
            // case falls back to the Resources material too.
            this.material = material != null ? material : Resources.Load<Material>("Creatures/Ribbon");
            root = new GameObject("Plan flags").transform;
            root.SetParent(parent, false);
            // The root, and later each flag, copies the parent's layer, so layer-based camera and
            // light settings treat flags like their parent.
            root.gameObject.layer = parent.gameObject.layer;
        }

        /// <summary>How many flags are standing.</summary>
        public int Count => shown.Count;

        /// <summary>The game object a flag is drawn on, or null while the flag is not shown.</summary>
        public GameObject FlagObject(int n) => shown.TryGetValue(n, out var flag) ? flag.flag : null;

        /// <param name="list">The plan's <c>flags</c> array, or null while nothing is put down.</param>
        public void Apply(JArray list)
        {
            // The list is wrapped as a flags property for PlanFlags.Of, and a null list is passed
            // on as null.
            var wanted = PlanFlags.Of(list is null ? null : new JObject { ["flags"] = list });
            var numbers = new HashSet<int>();
            foreach (var flag in wanted)
            {
                // A flag on a cell the site does not know is skipped. Its number is not recorded
                // either, so an older flag with that number is removed below.
                if (!site.CellsByIndex.TryGetValue(flag.cell, out var cell)) continue;

                numbers.Add(flag.n);
                // A flag already standing on its cell is left as it is:
                if (shown.TryGetValue(flag.n, out var standing) && standing.cell == flag.cell) continue;
                // When the number was not shown, standing is the default tuple with a null flag,
                // so only a flag that moved to another cell is dropped before rebuilding. If the
                // list repeats a number on different cells, the later one ends up shown.
                if (standing.flag != null) Drop(flag.n);

                var mesh = Build(flag.n);
                var object_ = new GameObject("Flag " + flag.n, typeof(MeshFilter), typeof(MeshRenderer));
                object_.layer = root.gameObject.layer;
                object_.transform.SetParent(root, false);
                // The mesh's pivot is the foot of the pin, so placing the object at the sampled
                // ground height stands the pin on the ground.
                object_.transform.localPosition = SiteFrame.ToUnity(cell.x, groundY(cell.x, cell.z), cell.z);
                object_.GetComponent<MeshFilter>().sharedMesh = mesh;

                var renderer = (Renderer)object_.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.On;

                shown[flag.n] = (flag.cell, object_, mesh);
            }

            var gone = new List<int>();
            // Numbers are collected first because Drop removes entries, and the dictionary cannot
            // change while it is being enumerated.
            foreach (var n in shown.Keys) if (!numbers.Contains(n)) gone.Add(n);
            foreach (var n in gone) Drop(n);
        }

        void Drop(int n)
        {
            if (!shown.TryGetValue(n, out var flag)) return;
            if (flag.flag != null) UnityEngine.Object.Destroy(flag.flag);
            // The mesh was made by Build and is not destroyed along with the object, so it is
            // destroyed on its own.
            if (flag.mesh != null) UnityEngine.Object.Destroy(flag.mesh);
            shown.Remove(n);
        }

        /// <summary>Grows every shown flag with its distance from the eye, so far flags stay
        /// readable; a scale is only written when it changed.</summary>
        public void Follow(Vector3? eye)
        {
            // Without an eye position, flags keep the scale they last had.
            if (!eye.HasValue || shown.Count == 0) return;
            foreach (var (_, shown_) in shown)
            {
                if (shown_.flag == null) continue;
                var transform = shown_.flag.transform;
                // The scale is uniform about the flag's foot, so the flag grows without leaving
                // the ground. At 24 the factor is 1 + 1.4 × 16 / 32 = 1.7.
                var scale = Vector3.one * GrowthAt(Vector3.Distance(eye.Value, transform.position));
                if (transform.localScale != scale) transform.localScale = scale;
            }
        }

        /// <summary>The growth a flag holds at a distance in meters from the eye: true size
        /// inside <see cref="TrueSizeWithin"/>, growing to <see cref="MaxGrowth"/> at
        /// <see cref="FullGrowthAt"/> and beyond.</summary>
        /// <param name="distance">Distance in meters.</param>
        public static float GrowthAt(float distance)
            => 1 + (MaxGrowth - 1) * Mathf.Clamp01((distance - TrueSizeWithin) / (FullGrowthAt - TrueSizeWithin));

        public void Destroy()
        {
            // Keys are copied because Drop removes entries during the loop; destroying the root
            // last takes any remaining children with it.
            foreach (var n in new List<int>(shown.Keys)) Drop(n);
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        }

        /// <summary>One flag's mesh, around a pivot at the foot of its pin: an eight-sided pin,
        /// the cloth in the flag's colour, and its number on both faces of the cloth.</summary>
        public static Mesh Build(int n)
        {
            // Phase is the fractional part of n times 0.137, so flag 3 gets 0.411. It goes into
            // every vertex's UV y, giving flags with different numbers different phases.
            var builder = new Builder { Phase = n * 0.137f % 1 };

            // The pin, in a translucent warm white:

            var pin = new Color(0.93f, 0.92f, 0.88f, 0.4f).linear;
            pin.a = 0.4f;
            // Eight facets, 45 degrees each, rising from the foot to PinHeight. Flutter 0 pins
            // their UV x at 0, the same value as the cloth's edge at the pin.
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4; var b = (i + 1) * Mathf.PI / 4;
                var rim0 = new Vector3(Mathf.Cos(a) * PinRadius, 0, Mathf.Sin(a) * PinRadius);
                var rim1 = new Vector3(Mathf.Cos(b) * PinRadius, 0, Mathf.Sin(b) * PinRadius);
                var top = Vector3.up * PinHeight;

                // Each facet faces out from the pin's axis:

                var outward = new Vector3(Mathf.Cos((a + b) / 2), 0, Mathf.Sin((a + b) / 2));
                // Quad sets the winding from the normal, so this vertex order does not decide
                // which way the facet faces.
                builder.Quad(rim1, rim0, rim0 + top, rim1 + top, outward, pin, 0);
            }

            // The cloth, six columns by three rows in the flag's colour, then its number on
            // both faces:

            var cloth = (Color)PlanFlagColours.ColourOf(n);
            cloth = cloth.linear; cloth.a = 0.8f;
            const float centre = 2.28f;
            // centre is the cloth's top edge, so the cloth spans 1.86 to 2.28, just under the 2.3
            // pin top.
            const float bottom = centre - ClothHeight;
            // The grid gives the cloth interior vertices along its length. Flutter -1 makes Quad
            // store each vertex's fraction of ClothLength from the pin in UV x: 0 at the pin and 1
            // at the free end.
            for (var column = 0; column < 6; column++)
                for (var row = 0; row < 3; row++)
                {
                    // Columns start at PinRadius, so the cloth begins at the pin's surface rather
                    // than its axis.
                    var x0 = PinRadius + ClothLength * column / 6;
                    var x1 = PinRadius + ClothLength * (column + 1) / 6;
                    var y0 = bottom + ClothHeight * row / 3;
                    var y1 = bottom + ClothHeight * (row + 1) / 3;
                    builder.Quad(new Vector3(x0, y0, 0), new Vector3(x1, y0, 0), new Vector3(x1, y1, 0), new Vector3(x0, y1, 0),
                        Vector3.forward, cloth, -1);
                }

            var ink = ((Color)PlanFlagColours.NumberColour(n)).linear; ink.a = 0.2f;
            // Centred at x 0.31 within the cloth's 0.022 to 0.622 span, and at y 2.07, halfway up
            // the cloth.
            var middle = new Vector2(0.31f, (centre + bottom) / 2);
            // The two copies sit 0.01 in front of and behind the cloth plane and face opposite
            // ways, so each lies just off the cloth on its own side.
            Number(builder, n, middle, 0.01f, false, ink);
            Number(builder, n, middle, -0.01f, true, ink);

            var mesh = new Mesh { name = "Plan flag " + n };
            mesh.SetVertices(builder.Vertices);
            mesh.SetNormals(builder.Normals);
            mesh.SetColors(builder.Colors);
            mesh.SetUVs(0, builder.Uvs);
            mesh.SetTriangles(builder.Triangles, 0);
            mesh.RecalculateBounds();

            // Some room around the mesh, so a cloth moved in the shader is not culled:
            var bounds = mesh.bounds; bounds.Expand(0.2f); mesh.bounds = bounds;
            return mesh;
        }

        /// <summary>A number drawn in strokes across the cloth around <paramref name="middle"/>
        /// at depth <paramref name="z"/>, mirrored for the back face so it reads the right way
        /// from either side, in <paramref name="ink"/>.</summary>
        static void Number(Builder b, int n, Vector2 middle, float z, bool back, Color ink)
        {
            // Each character is looked up in Glyphs by its digit value.
            var text = n.ToString();
            const float scale = 0.1625f; // A digit is 1 unit wide and 1.6 tall on the matrix
            // Each character is 1 unit wide with 0.45 between characters. For 12 that is 2.45
            // units, or 0.398 scaled, so the number starts 0.199 left of the middle.
            float Width(string text) => (text.Length * 1 + (text.Length - 1) * 0.45f) * scale;
            var offset = -Width(text) / 2;
            var dir = back ? Vector3.back : Vector3.forward;

            for (var character = 0; character < text.Length; character++)
            {
                // Each character advances 1.45 units: one width plus one gap.
                var left = offset + character * 1.45f * scale;
                Vector3 At(Vector2 glyphPoint)
                {
                    // Mirrored between the two faces, so each reads the right way round:
                    var file = left + glyphPoint.x * scale;
                    // Glyph y is shifted down by 0.8, half the 1.6 height, so the digit is centred
                    // on middle.y.
                    return new Vector3(middle.x + (back ? file : -file), middle.y + (glyphPoint.y - 0.8f) * scale, z);
                }

                // Each consecutive pair of points in a polyline becomes one stroke, 0.26 × 0.1625,
                // about 0.042, wide.
                foreach (var stroke in Glyphs[text[character] - '0'])
                    for (var segment = 0; segment + 1 < stroke.Length; segment++)
                        b.Stroke(At(stroke[segment]), At(stroke[segment + 1]), NumberHeight * scale, dir, ink);
            }
        }

        /// <summary>
        /// Pairs a flat x, y, x, y list into points; a trailing unpaired value is dropped.
        /// </summary>
        static Vector2[] P(params float[] xy)
        {
            var points = new Vector2[xy.Length / 2];
            for (var i = 0; i < points.Length; i++) points[i] = new Vector2(xy[2 * i], xy[2 * i + 1]);
            return points;
        }

        /// <summary>The digits 0 to 9 as strokes, 1 wide by 1.6 tall, origin at the lower
        /// left:</summary>
        static readonly Vector2[][][] Glyphs = {
            new[] { P(0.3f,0, 0.7f,0, 1,0.3f, 1,1.3f, 0.7f,1.6f, 0.3f,1.6f, 0,1.3f, 0,0.3f, 0.3f,0) },
            new[] { P(0.15f,1.25f, 0.55f,1.6f, 0.55f,0), P(0.15f,0, 0.95f,0) },
            new[] { P(0,1.25f, 0.3f,1.6f, 0.7f,1.6f, 1,1.3f, 1,1, 0,0, 1,0) },
            new[] { P(0,1.6f, 1,1.6f, 0.45f,0.95f, 0.7f,0.95f, 1,0.7f, 1,0.3f, 0.7f,0, 0.3f,0, 0,0.25f) },
            new[] { P(0.75f,0, 0.75f,1.6f, 0,0.5f, 1,0.5f) },
            new[] { P(1,1.6f, 0.08f,1.6f, 0,0.9f, 0.65f,0.95f, 1,0.65f, 1,0.3f, 0.7f,0, 0.3f,0, 0,0.25f) },
            new[] { P(0.95f,1.5f, 0.6f,1.6f, 0.3f,1.5f, 0,1.05f, 0,0.3f, 0.3f,0, 0.7f,0, 1,0.3f, 1,0.6f, 0.7f,0.9f, 0.3f,0.9f, 0,0.6f) },
            new[] { P(0,1.6f, 1,1.6f, 0.35f,0) },
            new[] { P(0.5f,0.88f, 0.15f,1.05f, 0.15f,1.42f, 0.38f,1.6f, 0.62f,1.6f, 0.85f,1.42f, 0.85f,1.05f, 0.5f,0.88f,
                0.05f,0.65f, 0,0.3f, 0.3f,0, 0.7f,0, 1,0.3f, 0.95f,0.65f, 0.5f,0.88f) },
            new[] { P(0.05f,0.1f, 0.4f,0, 0.7f,0.1f, 1,0.55f, 1,1.3f, 0.7f,1.6f, 0.3f,1.6f, 0,1.3f, 0,1, 0.3f,0.7f, 0.7f,0.7f, 1,1) },
        };

        sealed class Builder
        {
            /// <summary>
            /// Written into every vertex's UV y; Build sets it once per mesh.
            /// </summary>
            public float Phase;
            public readonly List<Vector3> Vertices = new(), Normals = new();
            public readonly List<Color> Colors = new();
            public readonly List<Vector2> Uvs = new();
            public readonly List<int> Triangles = new();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color colour, float flutter)
            {
                // Index of the first of the four vertices appended below, which the triangles
                // refer to.
                var vertex = Vertices.Count;
                foreach (var point in new[] { a, b, c, d })
                {
                    Vertices.Add(point);
                    Normals.Add(normal);
                    Colors.Add(colour);
                    // x across the flag, 0 at the pin to 1 at the free end, y the phase:
                    Uvs.Add(new Vector2(flutter >= 0 ? flutter : Mathf.Clamp01((point.x - PinRadius) / ClothLength), Phase));
                }
                // The sign of the cross product against the normal picks the winding, so either
                // vertex order gives triangles facing the normal. The points must run in order
                // around the quad, because both triangles share the a to c diagonal.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), normal) > 0)
                    Triangles.AddRange(new[] { vertex, vertex + 1, vertex + 2, vertex, vertex + 2, vertex + 3 });
                else Triangles.AddRange(new[] { vertex, vertex + 2, vertex + 1, vertex, vertex + 3, vertex + 2 });
            }

            /// <summary>A flat stroke of the given width from p to q, facing
            /// <paramref name="normal"/>, its ends extended by half the width.</summary>
            public void Stroke(Vector3 p, Vector3 q, float width, Vector3 normal, Color colour)
            {
                var along = (q - p).normalized;
                // rise lies across the stroke in the plane that faces normal and is half the width
                // long. Both ends are also extended by half the width, so strokes meeting at a
                // glyph corner overlap instead of leaving a notch.
                var rise = Vector3.Cross(normal, along).normalized * (width / 2);
                var end = along * (width / 2);
                Quad(p - end - rise, q + end - rise, q + end + rise, p - end + rise, normal, colour, -1);
            }
        }
    }
}
