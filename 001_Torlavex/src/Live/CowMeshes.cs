/*
 * Builds the cow's Unity meshes out of superellipsoid blobs and capped tubes, all gathered by the
 * private Builder. Each public method creates a Builder from a CowRig rest offset (NeckRoot,
 * HeadRest, TailRoot, LegRoot, JointOffset, or zero for body pieces) and adds shapes in
 * coordinates relative to that root. ToMesh then packs the shapes into one mesh. Builder's Frame
 * and Face are read as each shape is added, so they must be set before the shapes they affect and
 * reset afterwards. Every vertex carries shading light in red, the face flag in green and a part
 * value in blue, plus its rest-pose position scaled by RestScale in UV0 (x, z) and UV1 (y).
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    // The cow, built from smooth round blobs and tubes:
    //   * BODY   one static piece.
    //   * NECK   its own piece, rooted at NeckRoot.
    //   * HEAD   its own piece, tilted by FaceAngle about HeadRest.
    //   * EARS   one piece per side, hung off the head.
    //   * TAIL   upper and lower piece, the lower carrying the switch.
    //   * LEGS   upper and lower piece per leg, rooted at the hip and at the
    //            knee/hock joint.
    //   * FAR    one cheap mesh for distance, standing or lying.
    public static class CowMeshes
    {
        // scale of the rest-pose position written into the UVs
        private const float RestScale = 0.6f;


        // part values, stored in the vertex colour's blue channel
        private const float Hide = 0f;
        private const float Pink = 0.12f; // mouth, udder, inner ear
        private const float Dark = 0.67f; // nose, eyes, hooves

        /// <summary>
        /// Degrees of pitch about x for the head frame; Face * (0, 0, 1) is about (0, -0.77, 0.64),
        /// so geometry modelled along +z ends up pointing forward and down.
        /// </summary>
        public const float FaceAngle = 50f;

        /// <summary>
        /// The offset is zero, so all centres are in model space and the rest-pose UVs are simply
        /// those positions times RestScale.
        /// </summary>
        public static Mesh Body()
        {
            var b = new Builder(Vector3.zero);
            // belly 0.5 darkens only the lower half, rising from 0 red at the equator to 0.5 at
            // the bottom.
            b.Blob(new Vector3(0f, 1.03f, -0.1f), new Vector3(0.34f, 0.41f, 0.72f), Hide, 0.85f,
                   segments: 18, rings: 11, belly: 0.5f);              // barrel
            b.Blob(new Vector3(0f, 0.76f, -0.16f), new Vector3(0.30f, 0.18f, 0.46f), Hide, 0.9f,
                   rings: 8, belly: 1f); // brisket
            b.Blob(new Vector3(0f, 1.04f, 0.46f), new Vector3(0.27f, 0.4f, 0.36f), Hide, 0.85f, belly: 0.4f); // under the neck
            // Each side loop adds a pair of blobs mirrored in x by multiplying by -1 and 1.
            foreach (float side in new float[] { -1, 1 })
                b.Blob(new Vector3(side * 0.17f, 1.12f, 0.52f),
                       new Vector3(0.11f, 0.26f, 0.19f), Hide, 0.9f, 10, 7);
            b.Blob(new Vector3(0f, 1.38f, 0.42f), new Vector3(Pink, 0.07f, 0.22f), Hide, 0.9f, 10, 6);
            b.Blob(new Vector3(0f, 1.16f, -0.64f), new Vector3(0.30f, 0.30f, 0.30f), Hide, 0.8f);
            foreach (float side in new float[] { -1, 1 })
            {
                b.Blob(new Vector3(side * 0.27f, 1.40f, -0.48f),
                       new Vector3(0.075f, 0.07f, 0.09f), Hide, 1f, 8, 6);
                b.Blob(new Vector3(side * 0.11f, 1.32f, -0.90f),
                       new Vector3(0.05f, 0.05f, 0.05f), Hide, 1f, 8, 6);
            }
            b.Blob(new Vector3(0f, 1.43f, -0.83f), new Vector3(0.06f, 0.05f, 0.11f), Hide, 1f, 8, 6);
            b.Blob(new Vector3(0f, 0.76f, 0.66f),
                   new Vector3(0.18f, 0.13f, 0.20f), Hide, 0.9f, 12, 8, belly: RestScale);
            b.Blob(new Vector3(0f, 0.84f, 0.88f),
                   new Vector3(0.05f, 0.22f, 0.17f), Hide, 1f, 10, 8, belly: RestScale);
            return b.ToMesh("Cow body");
        }

        public static Mesh Udder()
        {
            var b = new Builder(Vector3.zero);
            // belly 1 gives full red at the bottom of this blob.
            b.Blob(new Vector3(0f, 0.58f, -0.44f),
                   new Vector3(0.15f, 0.11f, 0.19f), Hide, 0.9f, 10, 7, belly: 1f);
            // Four tubes at x = ±0.07 and z = -0.35 or -0.52, each dropping 0.06 in y and tapering
            // from radius 0.020 to 0.017; the tuple fields are read as Item1 and Item2.
            foreach (var t in new[] { (-0.07f, -0.35f), (0.07f, -0.35f),
                                      (-0.07f, -0.52f), (0.07f, -0.52f) })
            {
                float x = t.Item1, z = t.Item2;
                b.Tube(new Vector3(x, 0.50f, z), new Vector3(x, 0.44f, z), 0.020f, 0.017f, Pink, 6);
            }
            return b.ToMesh("Cow udder");
        }

        public static Mesh Neck()
        {
            // Coordinates here are relative to NeckRoot; Vertex adds NeckRoot back, so the UVs
            // still hold body-space rest positions.
            var b = new Builder(CowRig.NeckRoot);
            b.Blob(new Vector3(0f, 0.02f, 0.06f), new Vector3(0.24f, 0.33f, 0.24f), Hide, 0.85f, 12, 8);
            b.Blob(new Vector3(0f, 0.03f, 0.28f), new Vector3(0.19f, 0.27f, 0.20f), Hide, 0.85f, 12, 8);
            b.Blob(new Vector3(0f, 0f, 0.44f), new Vector3(0.15f, 0.2f, 0.13f), Hide, 0.9f, 10, 7);
            b.Blob(new Vector3(0f, -0.22f, 0.28f), new Vector3(0.05f, 0.13f, 0.19f), Hide, 1f, 8, 6,
                   belly: RestScale);
            return b.ToMesh("Cow neck");
        }

        // the head is modelled in its own tilted frame; EarRoot follows the same tilt
        static Quaternion Face => Quaternion.Euler(FaceAngle, 0f, 0f);
        /// <summary>
        /// Uses the same tilt as Head, so the ear root lands on the tilted head surface; side is -1
        /// or 1 and mirrors x.
        /// </summary>
        public static Vector3 EarRoot(int side) => Face * new Vector3(side * 0.13f, -0.02f, 0.06f);

        public static Mesh Head()
        {
            // Frame rotates every blob's centre and normal, so these coordinates run along the
            // head's own axis with +z toward the muzzle.
            var b = new Builder(CowRig.HeadRest) { Frame = Face };
            b.Blob(new Vector3(0f, 0f, 0.03f), new Vector3(Pink, 0.08f, 0.08f), Hide, 0.8f, 10, 7);  // crown
            b.Blob(new Vector3(0f, -0.10f, 0.17f), new Vector3(Pink, 0.10f, 0.16f), Hide, 0.85f, 12, 8);

            // Face = 1 writes 1 into the green channel for each blob added until it is set back to
            // 0.
            b.Face = 1;
            b.Blob(new Vector3(0f, 0f, 0.16f), new Vector3(0.135f, 0.11f, 0.15f), Hide, 0.7f);
            b.Blob(new Vector3(0f, -0.03f, 0.33f), new Vector3(0.10f, 0.09f, Pink), Hide, 0.8f, 12, 8);
            b.Blob(new Vector3(0f, -0.06f, 0.46f), new Vector3(0.115f, 0.095f, 0.075f), Hide, 0.65f, 12, 8);
            b.Blob(new Vector3(0f, -0.14f, 0.44f), new Vector3(0.065f, 0.04f, 0.065f), Hide, 1f, 8, 6);

            // nose and eyes
            b.Face = 0;
            // Dark in the blue channel marks these blobs; Face is already back to 0 here.
            b.Blob(new Vector3(0f, -0.02f, 0.522f), new Vector3(0.088f, 0.06f, 0.024f), Dark, 0.8f, 10, 6);
            foreach (float side in new float[] { -1, 1 })
                b.Blob(new Vector3(side * 0.13f, 0.04f, 0.18f),
                       new Vector3(0.024f, 0.028f, 0.028f), Dark, 1f, 8, 6);
            return b.ToMesh("Cow head");
        }

        public static Mesh Ear(int side)
        {
            // Frame is left at identity, so the ear blobs keep body orientation and only their
            // root follows the head tilt.
            var b = new Builder(CowRig.HeadRest + EarRoot(side));
            b.Blob(new Vector3(side * 0.11f, 0f, 0f),
                   new Vector3(Pink, 0.065f, 0.024f), Hide, 1f, 8, 6);
            // A thinner blob set slightly outward and forward of the first, marked with the Pink
            // part value.
            b.Blob(new Vector3(side * 0.115f, 0f, 0.013f),
                   new Vector3(0.095f, 0.046f, 0.015f), Pink, 1f, 6, 4);
            return b.ToMesh(side < 0 ? "Cow ear left" : "Cow ear right");
        }

        public static Mesh TailUpper()
        {
            var b = new Builder(CowRig.TailRoot);
            // Runs 0.44 down and 0.05 back from the tail root.
            b.Tube(Vector3.zero, new Vector3(0f, -0.44f, -0.05f), 0.045f, 0.028f, Hide, 6);
            return b.ToMesh("Cow tail");
        }

        public static Mesh TailLower()
        {
            // The root sits 0.42 down and 0.06 back, next to where TailUpper ends at (0, -0.44,
            // -0.05), so the two pieces overlap.
            var b = new Builder(CowRig.TailRoot + new Vector3(0f, -0.42f, -0.06f));
            b.Tube(Vector3.zero, new Vector3(0f, -0.36f, 0f), 0.026f, 0.020f, Hide, 6);
            // The blob is centred 0.10 below the tube's end at -0.36 and overlaps it.
            b.Blob(new Vector3(0f, -0.46f, 0f), new Vector3(0.045f, 0.13f, 0.045f), Hide, 1f, 8, 6,
                   belly: 1f);
            return b.ToMesh("Cow tail switch");
        }

        // Upper leg: from the hip down to the knee/hock joint.
        public static Mesh UpperLeg(bool hind)
        {
            // Fore uses leg 1 and hind uses leg 3 for the rest offset, so the rest-pose UVs follow
            // those legs' positions.
            var b = new Builder(CowRig.LegRoot(hind ? 3 : 1));
            // The tube ends exactly at this joint, which is where LowerLeg places its own root.
            Vector3 joint = CowRig.JointOffset(hind);

            if (hind)
            {
                b.Blob(new Vector3(0f, -0.14f, 0.05f), new Vector3(0.15f, 0.28f, 0.20f),
                       Hide, 0.9f, 10, 7);
                // light 0.4 is written to every vertex of this tube, caps included.
                b.Tube(new Vector3(0f, -0.30f, 0.02f), joint, 0.095f, 0.062f, Hide, 8, light: 0.4f);
                // hock ball
                b.Blob(joint + new Vector3(0f, 0.01f, -0.035f),
                       new Vector3(0.055f, 0.065f, 0.06f), Hide, 1f, 8, 6, belly: RestScale);
            }
            else
            {
                b.Blob(new Vector3(0f, -0.17f, 0.02f), new Vector3(Pink, 0.22f, 0.15f),
                       Hide, 0.9f, 10, 7);
                b.Tube(new Vector3(0f, -0.30f, 0.02f), joint, 0.088f, 0.058f, Hide, 8, light: 0.4f);
                b.Blob(joint, new Vector3(0.062f, 0.058f, 0.064f), Hide, 1f, 8, 6, belly: RestScale);
            }

            return b.ToMesh(hind ? "Cow thigh" : "Cow forearm");
        }

        // Lower leg: rigid between knee/hock and foot, hoof included.
        public static Mesh LowerLeg(bool hind)
        {
            // Rooted at the joint, so every coordinate below is measured from the knee or hock.
            var b = new Builder(CowRig.LegRoot(hind ? 3 : 1) + CowRig.JointOffset(hind));
            float length = hind ? 0.55f : 0.45f;

            // For hind, length 0.55 gives towards = (0, -0.39, 0.045); for fore, length 0.45 gives
            // (0, -0.29, 0.012).
            Vector3 towards = new Vector3(0f, -(length - 0.16f), hind ? 0.045f : 0.012f);
            // from the joint's own centre
            b.Tube(Vector3.zero, towards, 0.047f, 0.040f, Hide, 8, light: 1f);
            b.Blob(towards, new Vector3(0.05f, 0.045f, 0.055f), Hide, 1f, 8, 6, belly: 1f);
            // For hind, ankle = (0, -0.46, 0.08).
            Vector3 ankle = towards + new Vector3(0f, -0.07f, 0.035f);
            b.Tube(towards, ankle, 0.042f, 0.044f, Hide, 8, light: 1f);
            // The hoof tube, marked Dark, widens from 0.052 to 0.063 and ends at y = -length; for
            // hind that point is (0, -0.55, 0.11).
            b.Tube(ankle, new Vector3(0f, -length, ankle.z + 0.03f), 0.052f, 0.063f, Dark, 8);

            return b.ToMesh(hind ? "Cow hind shin" : "Cow fore shin");
        }

        // One coarse mesh for distance: standing with legs, or lowered onto the
        // ground without them.
        public static Mesh Far(bool lying)
        {
            var b = new Builder(Vector3.zero);
            // Lying lowers the whole body by 0.58; the neck and head drop by 0.8 × dy (0.464), and
            // the tail end by 0.4 × dy (0.232).
            float dy = lying ? 0.58f : 0f;
            b.Blob(new Vector3(0f, 1.03f - dy, -0.1f), new Vector3(0.33f, 0.41f, 0.74f),
                   Hide, 0.85f, segments: 10, rings: 6, belly: 0.5f);
            b.Blob(new Vector3(0f, 0.78f - dy, -0.16f), new Vector3(0.28f, 0.17f, 0.44f), Hide, 0.9f, segments: 8, rings: 4, belly: 1f);
            b.Blob(new Vector3(0f, 1.04f - dy, 0.46f), new Vector3(0.27f, 0.4f, 0.36f), Hide, 0.85f, segments: 8, rings: 5);
            b.Blob(new Vector3(0f, 1.16f - dy, -0.64f), new Vector3(0.30f, 0.30f, 0.30f), Hide, 0.8f, segments: 8, rings: 5);
            // With fewer segments and rings than Body, this mesh has far fewer vertices.
            b.Blob(new Vector3(0f, 1.12f - dy * 0.8f, 0.86f),
                   new Vector3(0.20f, 0.27f, 0.26f), Hide, 0.85f, segments: 8, rings: 5);

            // head, in the tilted face frame
            {
                Vector3 headRoot = CowRig.HeadRest + new Vector3(0f, -dy * 0.8f, 0f);
                b.Frame = Face;
                b.Face = 1;
                // With Frame = Face, the vertex is Face × (Inverse(Face) × headRoot + offset +
                // shape), which equals headRoot + Face × (offset + shape). The head is thus
                // centred on headRoot and only its offset and shape are tilted.
                b.Blob(Quaternion.Inverse(Face)
                           * headRoot + new Vector3(0f, -0.04f, 0.26f),
                       new Vector3(Pink, Pink, 0.28f), Hide, 0.75f, segments: 8, rings: 5);
                b.Face = 0;
                // Resetting Frame keeps the legs and tail untilted.
                b.Frame = Quaternion.identity;
            }

            if (!lying)
            {
                // Indices 2 and 3 count as hind for JointOffset.
                for (int i = 0; i < 4; i++)
                {
                    Vector3 root = CowRig.LegRoot(i);
                    Vector3 joint = root + CowRig.JointOffset(i >= 2);
                    // The foot is set at y = 0, 0.05 forward of the joint.
                    Vector3 foot = new Vector3(joint.x, 0f, joint.z + 0.05f);
                    // The upper tube starts 0.25 below the leg root. The light value is passed
                    // positionally as RestScale.
                    b.Tube(root + Vector3.down * 0.25f, joint, 0.09f, 0.06f, Hide, 4, RestScale);
                    b.Tube(joint, foot, 0.05f, 0.055f, Hide, 4, 1f);
                }
            }

            // The tail root drops by the full dy while its end drops by only 0.4 × dy.
            b.Tube(CowRig.TailRoot + new Vector3(0f, -dy, 0f),
                   new Vector3(0f, 0.6f - dy * 0.4f, -0.96f), 0.035f, 0.020f, Hide, 4);
            return b.ToMesh(lying ? "Cow far lying" : "Cow far");
        }

        // Builds several parts into one mesh with shared vertex colours, instead of CombineMeshes.
        sealed class Builder
        {
            /// <summary>
            /// These lists run in parallel: index k in each describes vertex k.
            /// </summary>
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<Color> colors = new List<Color>();
            readonly List<Vector2> uv0 = new List<Vector2>(), uv1 = new List<Vector2>();
            readonly List<int> triangles = new List<int>();

            /// <summary>
            /// Added to each vertex position before the UVs are written, which turns part-local
            /// coordinates into body-space rest positions.
            /// </summary>
            readonly Vector3 restOffset;
            public float Face;       // written to the vertex colour's green channel
            public Quaternion Frame = Quaternion.identity; // rotation applied to everything added

            public Builder(Vector3 restOffset) => this.restOffset = restOffset;

            /// <summary>
            /// Alpha is always 0.5.
            /// </summary>
            void Vertex(Vector3 p, Vector3 n, float part, float light)
            {
                vertices.Add(p);
                normals.Add(n.normalized);
                colors.Add(new Color(light, Face, part, 0.5f));
                // For a neck vertex at local p, r = (p + NeckRoot) × 0.6; UV0 gets (r.x, r.z) and
                // UV1 gets (r.y, 0).
                Vector3 r = (p + restOffset) * RestScale;
                uv0.Add(new Vector2(r.x, r.z));
                uv1.Add(new Vector2(r.y, 0));
            }

            // superellipsoid; belly shades its lower half
            public void Blob(Vector3 center, Vector3 radii, float part,
                             float power = 1f, int segments = 14, int rings = 9, float belly = 0f)
            {
                // Grid of (rings + 1) × (segments + 1) vertices; the seam column is duplicated so
                // the first and last columns coincide.
                int first = vertices.Count;
                for (int r = 0; r <= rings; r++)
                {
                    // phi runs from 0 (top) to PI (bottom), so unit.y = cos(phi) is 1 at the top
                    // pole and -1 at the bottom.
                    float phi = (float)r / rings * Mathf.PI; // 0 = top, PI = bottom
                    for (int s = 0; s <= segments; s++)
                    {
                        float theta = (float)s / segments * Mathf.PI * 2f;
                        float sp = Mathf.Sin(phi), cp = Mathf.Cos(phi);
                        float st = Mathf.Sin(theta), ct = Mathf.Cos(theta);

                        // superellipsoid: power < 1 squares the sides off, so legs
                        // and the snout don't read as perfect oranges
                        Vector3 unit = new Vector3(sp * ct, cp, sp * st);
                        // A power below 1 pushes each component toward ±1, so the shape gets
                        // boxier. For example, 0.5 ^ 0.7 ≈ 0.62. The sign is restored afterwards,
                        // because Pow works on magnitudes.
                        Vector3 shaped = new Vector3(
                            Sign(unit.x) * Mathf.Pow(Mathf.Abs(unit.x), power),
                            Sign(unit.y) * Mathf.Pow(Mathf.Abs(unit.y), power),
                            Sign(unit.z) * Mathf.Pow(Mathf.Abs(unit.z), power));

                        Vector3 p = Frame * (center + Vector3.Scale(shaped, radii));
                        // unit / radii is the exact ellipsoid surface normal when power is 1 and
                        // an approximation otherwise. Vertex normalizes it, and Frame rotates it
                        // together with the position.
                        Vertex(p, Frame * new Vector3(unit.x / radii.x, unit.y / radii.y, unit.z / radii.z),
                               part, belly * Mathf.Clamp01(-unit.y));
                    }
                }
                // Every vertex in row 0 sits on the top pole and every vertex in the last row on
                // the bottom pole, so the triangle that would collapse there is skipped.
                for (int r = 0; r < rings; r++)
                {
                    for (int s = 0; s < segments; s++)
                    {
                        // The row stride is segments + 1 because of the duplicated seam column; j
                        // is the vertex directly below i.
                        int i = first + r * (segments + 1) + s;
                        int j = i + segments + 1;
                        if (r > 0) Triangle(i, i + 1, j);
                        if (r < rings - 1) Triangle(i + 1, j + 1, j);
                    }
                }
            }

            // capped tube from one point to another, radii given at each end
            public void Tube(Vector3 from, Vector3 to, float r0, float r1, float part,
                             int sides = 8, float light = 0f)
            {
                // Endpoints are rotated by Frame first; from and to must differ, or the axis and
                // the ring basis have no direction.
                from = Frame * from;
                to = Frame * to;
                Vector3 axisv = to - from;
                Vector3 axis = axisv.normalized;
                // Up is avoided when the axis is within about 25° of vertical, because its cross
                // product with the axis would then be near zero.
                Vector3 seed = Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right;
                Vector3 across = Vector3.Cross(axis, seed).normalized;
                Vector3 perp = Vector3.Cross(axis, across);

                int first = vertices.Count;
                for (int end = 0; end <= 1; end++)
                {
                    for (int s = 0; s <= sides; s++)
                    {
                        float t = s * Mathf.PI * 2f / sides;
                        Vector3 n = across * Mathf.Cos(t) + perp * Mathf.Sin(t);
                        // The first ring sits at from with radius r0 and the second at from +
                        // axisv with radius r1. The normals are purely radial and ignore the
                        // taper.
                        Vertex(from + axisv * end + n * (end == 0 ? r0 : r1), n, part, light);
                    }
                }
                for (int s = 0; s < sides; s++)
                {
                    // a runs along the first ring and b along the second; each pair makes one quad
                    // split into two triangles.
                    int a = first + s, b = first + sides + 1 + s;
                    Triangle(a, a + 1, b);
                    Triangle(a + 1, b + 1, b);
                }
                // The caps get their own vertices, so their flat normals don't blend with the side
                // normals.
                Cap(from, -axis, r0, across, perp, sides, part, light);
                Cap(to, axis, r1, across, perp, sides, part, light);
            }

            void Cap(Vector3 center, Vector3 normal, float radius, Vector3 side, Vector3 other,
                     int sides, float part, float light)
            {
                // A centre vertex plus sides + 1 rim vertices, joined as a triangle fan around the
                // centre.
                int first = vertices.Count;
                Vertex(center, normal, part, light);
                for (int s = 0; s <= sides; s++)
                {
                    float t = s * Mathf.PI * 2f / sides;
                    Vertex(center + (side * Mathf.Cos(t) + other * Mathf.Sin(t)) * radius,
                           normal, part, light);
                }
                for (int s = 0; s < sides; s++)
                    Triangle(first, first + 1 + s, first + 2 + s);
            }

            /// <summary>
            /// Zero counts as positive; Pow(0, power) is 0 anyway, so the sign chosen there has no
            /// effect.
            /// </summary>
            static float Sign(float v) => v < 0 ? -1 : 1;

            /// <summary>
            /// Callers can pass vertices in either order: if the face's cross product points
            /// against the summed stored normals, b and c are swapped. The kept triangle then faces
            /// outward under back-face culling.
            /// </summary>
            void Triangle(int a, int b, int c)
            {
                // outward by the stored normals, so Cull Back shows the outside
                if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]),
                                normals[a] + normals[b] + normals[c]) < 0) { (b, c) = (c, b); }

                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(c);
            }

            /// <summary>
            /// The index format is left at Unity's 16-bit default, so a single Builder must stay
            /// below 65,536 vertices.
            /// </summary>
            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetColors(colors);
                mesh.SetUVs(0, uv0);
                mesh.SetUVs(1, uv1);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
