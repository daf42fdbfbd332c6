/*
 * Builds the meshes for site props into a BuildingMesh. Add calls Begin, which makes the prop's
 * Frame from its site position, its heading and the ground height plus floorMeters, and resets the
 * mesh's ground, top, seed and pattern state. Add then switches on prop.Type to one builder, which
 * places parts in frame coordinates through Block, Beam, Cylinder and the smooth helpers Lathe,
 * Tube and Sheet. Beam, Cylinder, Face and the smooth helpers take no colour, so the latest m.Use
 * call decides their paint, and the order of Use and draw calls matters. Each builder has a cheap
 * path of a few boxes or cards and a fuller detailed one, and random layouts are seeded from the
 * hash of the prop's Id. Size, GateLayout and the length helpers share the builders' clamps and
 * defaults, so footprints, the hinges from GateLeaves and the drawn parts agree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.World.Buildings
{
    /// Meshes for the site props: vehicles, tanks, signs, garden furniture and the like, each built in its own
    /// frame: x along the main axis, y up, z across, centred on the ground.
    public static class PropDesigns
    {
        /// <summary>
        /// The square section of each gate post in metres. GateLayout starts the leaves just inside
        /// it and WoodenGate draws the posts with it, so changing it moves both the drawn posts and
        /// the hinge points that GateLeaves reports.
        /// </summary>
        public const float GatePost = .14f;
        /// <summary>
        /// The thickness of a gate board. The boards are centred on z 0, so their faces sit at
        /// ±0.011, and GateLeaves and the coarse leaf slab both use that -0.011 front face.
        /// </summary>
        const float GateBoard = .022f;
        /// <summary>
        /// The depth of the ledgers behind the boards. Centred at z 0.026, a ledger spans 0.011 to
        /// 0.041, which touches the back face of the boards exactly.
        /// </summary>
        const float GateLedgeDepth = .03f;
        /// <summary>
        /// The smallest clear height, in centimetres, at which a decor frame counts as walk-in.
        /// WalkInShape(entry) returns null for lower frames.
        /// </summary>
        public const int StandingRoomCm = 165;

        /// Stroke letters on a 4×6 cell grid (x across, y up), each a list of polylines.
        static readonly Dictionary<char, float[][]> Glyphs = new Dictionary<char, float[][]>
        {
            ['A'] = new float[][] { new float[] { 0, 0, 2, 6, 4, 0 }, new float[] { .7f, 2, 3.3f, 2 } },
            ['B'] = new float[][] { new float[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3 }, new float[] { 3, 3, 4, 2, 4, 1, 3, 0, 0, 0 } },
            ['C'] = new float[][] { new float[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 1, 1, 0, 3, 0, 4, 1 } },
            ['D'] = new float[][] { new float[] { 0, 0, 0, 6, 2.5f, 6, 4, 4.5f, 4, 1.5f, 2.5f, 0, 0, 0 } },
            ['E'] = new float[][] { new float[] { 4, 6, 0, 6, 0, 0, 4, 0 }, new float[] { 0, 3, 3, 3 } },
            ['F'] = new float[][] { new float[] { 4, 6, 0, 6, 0, 0 }, new float[] { 0, 3, 3, 3 } },
            ['G'] = new float[][] { new float[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 1, 1, 0, 3, 0, 4, 1, 4, 3, 2.2f, 3 } },
            ['H'] = new float[][] { new float[] { 0, 0, 0, 6 }, new float[] { 4, 0, 4, 6 }, new float[] { 0, 3, 4, 3 } },
            ['I'] = new float[][] { new float[] { .8f, 0, .8f, 6 } },
            ['K'] = new float[][] { new float[] { 0, 0, 0, 6 }, new float[] { 4, 6, 0, 2 }, new float[] { 1.3f, 3.3f, 4, 0 } },
            ['L'] = new float[][] { new float[] { 0, 6, 0, 0, 4, 0 } },
            ['M'] = new float[][] { new float[] { 0, 0, 0, 6, 2, 3, 4, 6, 4, 0 } },
            ['N'] = new float[][] { new float[] { 0, 0, 0, 6, 4, 0, 4, 6 } },
            ['O'] = new float[][] { new float[] { 1, 0, 3, 0, 4, 1, 4, 5, 3, 6, 1, 6, 0, 5, 0, 1, 1, 0 } },
            ['P'] = new float[][] { new float[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3 } },
            ['R'] = new float[][] { new float[] { 0, 0, 0, 6, 3, 6, 4, 5, 4, 4, 3, 3, 0, 3 }, new float[] { 2, 3, 4, 0 } },
            ['S'] = new float[][] { new float[] { 4, 5, 3, 6, 1, 6, 0, 5, 0, 4, 1, 3, 3, 3, 4, 2, 4, 1, 3, 0, 1, 0, 0, 1 } },
            ['T'] = new float[][] { new float[] { 0, 6, 4, 6 }, new float[] { 2, 6, 2, 0 } },
            ['U'] = new float[][] { new float[] { 0, 6, 0, 1, 1, 0, 3, 0, 4, 1, 4, 6 } },
            ['V'] = new float[][] { new float[] { 0, 6, 2, 0, 4, 6 } },
            ['W'] = new float[][] { new float[] { 0, 6, 1, 0, 2, 4, 3, 0, 4, 6 } },
            ['Y'] = new float[][] { new float[] { 0, 6, 2, 3, 4, 6 }, new float[] { 2, 3, 2, 0 } },
        };

        /// <summary>
        /// The default post wood for the clothesline. It is also the wood of the garden tap's post.
        /// </summary>
        static readonly Color WeatheredWood = new Color(0.8f, 0.74f, 0.66f);

        // --- Furniture ---
        static readonly Color Teak = new Color(0.8f, 0.6f, 0.42f);
        /// <summary>
        /// The rocking chair's default wood when the prop carries no colour.
        /// </summary>
        static readonly Color ChairWood = new Color(0.72f, 0.5f, 0.33f);
        /// The wheelbarrow's handles; lighter than the bench and the chair.
        static readonly Color HandleWood = new Color(0.76f, 0.6f, 0.44f);

        // --- Plants and washing ---
        static readonly Color Terracotta = new Color(0.8f, 0.46f, 0.31f);
        /// <summary>
        /// The coarse potted plant's default strap-leaf green. The detailed leaves pick their own
        /// greens unless a leafColor is given.
        /// </summary>
        static readonly Color StrapLeaf = new Color(0.28f, 0.5f, 0.2f);
        /// <summary>
        /// The coarse potted plant's default green for round leaves.
        /// </summary>
        static readonly Color RoundLeaf = new Color(0.24f, 0.46f, 0.18f);
        /// <summary>
        /// The default towel palette, used when the prop's "colors" list is missing or holds no
        /// valid triplet. Clothesline walks through it from a random start.
        /// </summary>
        static readonly Color[] TowelColors =
        {
            new Color(0.64f, 0.78f, 0.88f), new Color(0.95f, 0.91f, 0.8f), new Color(0.7f, 0.82f, 0.68f),
            new Color(0.95f, 0.76f, 0.74f), new Color(0.97f, 0.88f, 0.6f), new Color(0.93f, 0.93f, 0.91f),
            new Color(0.62f, 0.84f, 0.8f),
        };
        /// <summary>
        /// The peg colours. Each detailed cloth picks one of them at random for both of its pegs.
        /// </summary>
        static readonly Color[] PegColors =
        {
            new Color(0.62f, 0.5f, 0.36f), new Color(0.9f, 0.55f, 0.55f), new Color(0.55f, 0.7f, 0.88f), new Color(0.95f, 0.85f, 0.45f),
        };

        // --- Shared paint ---
        static readonly Color Tyre = new Color(0.1f, 0.1f, 0.1f);
        /// <summary>
        /// The window colour of the vehicle glasshouse block.
        /// </summary>
        static readonly Color Glass = new Color(0.14f, 0.18f, 0.21f);
        /// <summary>
        /// The default body paint for the UTV, the tractor and the mower.
        /// </summary>
        static readonly Color TractorGreen = new Color(0.2f, 0.42f, 0.22f);
        /// <summary>
        /// The wheel-hub colour of the farm machines and the forklift's default body paint.
        /// </summary>
        static readonly Color TractorYellow = new Color(0.9f, 0.72f, 0.14f);
        /// <summary>
        /// The hub colour of the car and trailer wheels and the steel of lean-to posts and nursery
        /// frames.
        /// </summary>
        static readonly Color Steel = new Color(0.55f, 0.56f, 0.55f);
        /// <summary>
        /// The default colour of the storage bins.
        /// </summary>
        static readonly Color BinYellow = new Color(0.86f, 0.78f, 0.36f);

        /// <summary>
        /// Built once when the class initialises. Both WalkInShape overloads hand out this same
        /// instance.
        /// </summary>
        public static readonly WalkIn OctagonGazebo = BuildOctagonGazebo();
        /// <summary>
        /// Built once at class initialisation, like the gazebo. WalkInShape(entry) returns it for
        /// the "hale" id.
        /// </summary>
        public static readonly WalkIn Hale = BuildHale();

        // --- Signs ---
        static readonly Color SignSteel = new Color(.58f, .6f, .6f);
        /// <summary>
        /// The yellow face of the warning diamond.
        /// </summary>
        static readonly Color SignYellow = new Color(.96f, .78f, .1f);
        /// <summary>
        /// The black border and legend strokes of the warning sign.
        /// </summary>
        static readonly Color SignBlack = new Color(.05f, .05f, .05f);
        /// <summary>
        /// The white face of the prohibition plate.
        /// </summary>
        static readonly Color SignWhite = new Color(.93f, .93f, .91f);
        /// <summary>
        /// The red ring and bar of the prohibition plate.
        /// </summary>
        static readonly Color SignRed = new Color(.78f, .1f, .1f);

        // --- Sizes ---
        static Color? ColorOf(JToken token)
        {
            // Accepts only a three-element JArray. A missing token, a non-array or a wrong count
            // gives null, so callers fall back with ??. The components are read as 0..1 floats,
            // unlike House's Srgb, which divides by 255; for example [0.9, 0.3, 0.5] gives exactly
            // that colour.
            if (!(token is JArray rgb) || rgb.Count != 3)
            {
                return null;
            }

            return new Color((float)rgb[0], (float)rgb[1], (float)rgb[2]);
        }

        /// <summary>
        /// The clothesline span. With exactly two "points" it is their distance, so (0,0) and (3,4)
        /// give 5 m; otherwise it is lengthMeters, default 5. It is floored at 1 m. Both
        /// Clothesline and Size use it, so the footprint tracks the drawn line.
        /// </summary>
        public static float ClotheslineSpan(SiteProp prop)
        {
            List<Vector2> pts = prop.Points("points");
            return Mathf.Max(1f, pts.Count == 2 ? Vector2.Distance(pts[0], pts[1]) : prop.Get("lengthMeters", 5f));
        }

        static float PotDiameter(SiteProp prop)
        {
            // The pot diameter: sizeMeters with a default of 0.34, kept in 0.1–1.5 m. Size makes
            // the footprint 1.8 times this, leaving room for the leaves.
            return Mathf.Clamp(prop.Get("sizeMeters", .34f), .1f, 1.5f);
        }

        static float BenchLength(SiteProp prop)
        {
            // The bench length: default 1.5 m, clamped to 0.6–4 m. Bench draws to it and Size adds
            // 0.1 for the footprint.
            return Mathf.Clamp(prop.Get("lengthMeters", 1.5f), .6f, 4f);
        }

        static float SurfboardLength(SiteProp prop)
        {
            // The surfboard length: default 2.75 m, clamped to 1.5–3.5 m.
            return Mathf.Clamp(prop.Get("lengthMeters", 2.75f), 1.5f, 3.5f);
        }

        static float SurfboardLean(SiteProp prop)
        {
            // The surfboard's lean back from vertical, read in degrees (default 14, clamped to
            // 3–40) and returned in radians for Surfboard and Size.
            return Mathf.Clamp(prop.Get("leanDegrees", 14f), 3f, 40f) * Mathf.Deg2Rad;
        }

        static float GateLength(SiteProp prop)
        {
            // The full gate length from post to post: default 2.4 m, clamped to 0.8–5 m.
            // GateLayout, WoodenGate and Size all read it.
            return Mathf.Clamp(prop.Get("lengthMeters", 2.4f), .8f, 5f);
        }

        // --- Smooth surfaces ---

        /// One triangle, wound to face the way its vertex normals point; slivers are dropped.
        static void AddFacing(List<int> faces, IReadOnlyList<Vector3> p, IReadOnlyList<Vector3> n, int a, int b, int c)
        {
            // Takes the geometric normal from the cross product of two edges. A triangle whose
            // normal has squared length under 1e-16 adds nothing, so collapsed rings and
            // coincident points leave no degenerate faces.
            Vector3 normal = Vector3.Cross(p[b] - p[a], p[c] - p[a]);
            if (normal.sqrMagnitude < 1e-16f)
            {
                return;
            }

            // When the winding disagrees with the summed vertex normals, swapping b and c reverses
            // it. Callers can therefore supply vertices in any order and only keep the normals
            // right.
            if (Vector3.Dot(normal, n[a] + n[b] + n[c]) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }

            // Appends three indices into the caller's shared list. Nothing is returned.
            faces.Add(a);
            faces.Add(b);
            faces.Add(c);
        }

        /// Triangles joining successive closed rings of `perRing` points.
        static List<int> RingFaces(IReadOnlyList<Vector3> p, IReadOnlyList<Vector3> n, int rings, int perRing)
        {
            // Expects p to hold the rings one after another, perRing points each. With fewer than
            // two rings the list stays empty.
            List<int> faces = new List<int>();
            for (int r = 0; r + 1 < rings; r++)
            {
                for (int k = 0; k < perRing; k++)
                {
                    // Joins point k of ring r to point k+1. The modulo wraps the last point back
                    // to the first, so every ring closes into a loop.
                    int a = r * perRing + k;
                    int b = r * perRing + (k + 1) % perRing;
                    // Two triangles per quad between this ring and the next, one perRing further
                    // on. AddFacing decides their winding from the normals.
                    AddFacing(faces, p, n, a, b, b + perRing);
                    AddFacing(faces, p, n, a, b + perRing, a + perRing);
                }
            }

            return faces;
        }

        /// A smooth sheet over a grid of points, columns j0..j1; the normals turn toward `toward`, and `back`
        /// paints a reversed copy for the other side.
        static void Sheet(BuildingMesh m, Vector3[,] p, Color? back = null, Vector3 toward = default, bool wrapI = false, int j0 = 0, int j1 = -1)
        {
            // The grid runs i along the first axis (optionally wrapping round) and j along the
            // columns. Only columns j0..j1 become vertices.
            int ni = p.GetLength(0);
            int nj = p.GetLength(1);

            // The vertex normal is the central difference along i crossed with the central
            // difference along j. At open edges the index is clamped, so the difference becomes
            // one-sided there.
            Vector3 GridNormal(int i, int j)
            {
                int next = wrapI ? (i + 1) % ni : Mathf.Min(i + 1, ni - 1);
                int prev = wrapI ? (i + ni - 1) % ni : Mathf.Max(i - 1, 0);
                return Vector3.Cross(p[next, j] - p[prev, j], p[i, Mathf.Min(j + 1, nj - 1)] - p[i, Mathf.Max(j - 1, 0)]);
            }

            // A negative j1 means up to the last column.
            if (j1 < 0)
            {
                j1 = nj - 1;
            }

            // Points are stored row by row: vertex (i, j) lands at i*cols + (j - j0).
            int cols = j1 - j0 + 1;
            Vector3[] points = new Vector3[ni * cols];
            Vector3[] normals = new Vector3[ni * cols];
            float facing = 0f;
            for (int i = 0; i < ni; i++)
            {
                for (int j = j0; j <= j1; j++)
                {
                    // The normal is taken on the whole grid even when only a band of columns is
                    // drawn. Bands that share a column, like the towel's hem stripe, therefore get
                    // identical normals on the seam and shade without a crease.
                    Vector3 n = GridNormal(i, j);
                    // A collapsed spot, such as a tip where all points of a column meet, gives a
                    // zero normal. The search widens one step at a time in the four grid
                    // directions until a neighbour has a usable one.
                    for (int reach = 1; n.sqrMagnitude < 1e-14f && reach < Mathf.Max(ni, nj); reach++)
                    {
                        foreach (var (di, dj) in new[] { (0, reach), (0, -reach), (reach, 0), (-reach, 0) })
                        {
                            int a = i + di;
                            int b = j + dj;
                            if (n.sqrMagnitude < 1e-14f && a >= 0 && a < ni && b >= 0 && b < nj)
                            {
                                n = GridNormal(a, b);
                            }
                        }
                    }

                    // If nothing nearby has a normal, the vertex gets world up.
                    n = n.sqrMagnitude < 1e-14f ? Vector3.up : n.normalized;
                    points[i * cols + j - j0] = p[i, j];
                    normals[i * cols + j - j0] = n;
                    // Sums how far the normals agree with `toward`. With the default zero vector
                    // the sum stays 0 and nothing is flipped.
                    facing += Vector3.Dot(n, toward);
                }
            }

            // When most normals point away from `toward`, all of them are flipped. This happens
            // before triangulation, so AddFacing winds the faces the new way too.
            if (facing < 0f)
            {
                for (int k = 0; k < normals.Length; k++)
                {
                    normals[k] = -normals[k];
                }
            }

            List<int> faces = new List<int>();
            // With wrapI the loop adds one more row, joining the last i back to the first, which
            // closes tubes such as the cushion and the tray.
            for (int i = 0; i < (wrapI ? ni : ni - 1); i++)
            {
                for (int j = 0; j + 1 < cols; j++)
                {
                    int a = i * cols + j;
                    // (i + 1) % ni is the wrap; without wrapI the loop stops before i reaches ni -
                    // 1, so the index never wraps.
                    int b = (i + 1) % ni * cols + j;
                    AddFacing(faces, points, normals, a, b, b + 1);
                    AddFacing(faces, points, normals, a, b + 1, a + 1);
                }
            }

            // The front surface uses whatever paint the mesh currently holds.
            m.Smooth(points, normals, faces, null);
            if (back == null)
            {
                return;
            }

            // The back copy uses negated normals and reverses each triangle's second and third
            // index, so it shows from the other side over the same vertices.
            Vector3[] backNormals = new Vector3[normals.Length];
            for (int k = 0; k < normals.Length; k++)
            {
                backNormals[k] = -normals[k];
            }

            List<int> backFaces = new List<int>(faces.Count);
            for (int k = 0; k < faces.Count; k += 3)
            {
                backFaces.Add(faces[k]);
                backFaces.Add(faces[k + 2]);
                backFaces.Add(faces[k + 1]);
            }

            // Swaps in the back colour for this one call and restores the previous paint, so draw
            // calls after Sheet still get the caller's colour.
            Color paint = m.Paint;
            m.Paint = back.Value;
            m.Smooth(points, backNormals, backFaces, null);
            m.Paint = paint;
        }

        /// A turned solid: the profile (x out, y up) swept round the upright at (x, z).
        static void Lathe(BuildingMesh m, Frame f, float x, float z, IReadOnlyList<Vector2> profile, int segments)
        {
            // Each profile point (x is the radius, y the height) becomes a ring of `segments`
            // points round the vertical axis through frame point (x, z). The rings are left open
            // at both ends, so a profile closes a cap only by ending at radius 0.
            List<Vector3> points = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            int count = profile.Count;
            for (int i = 0; i < count; i++)
            {
                // The slope is a central difference, one-sided at the ends. Rotating it to (y, -x)
                // points outward for a profile listed from bottom to top. For example, the pot's
                // step from (0.88r, h) down to (0.86r, 0.9h) gets a normal facing the axis, which
                // is right for the pot's inside wall.
                Vector2 slope = profile[Mathf.Min(i + 1, count - 1)] - profile[Mathf.Max(i - 1, 0)];
                Vector2 outward = new Vector2(slope.y, -slope.x).normalized;
                for (int k = 0; k < segments; k++)
                {
                    float angle = k * Mathf.PI * 2f / segments;
                    // The ring is built on the frame's F and S, so a prop's heading turns the
                    // seams with it.
                    Vector3 radial = f.F * Mathf.Cos(angle) + f.S * Mathf.Sin(angle);
                    points.Add(f.P(x, profile[i].y, z) + radial * profile[i].x);
                    // The normal blends the radial direction with world up, taken from the
                    // profile's outward direction.
                    normals.Add((radial * outward.x + Vector3.up * outward.y).normalized);
                }
            }

            // Points that sit at radius 0 collapse their ring to one spot; AddFacing then drops
            // those triangles.
            m.Smooth(points, normals, RingFaces(points, normals, count, segments), null);
        }

        /// A round tube along a path.
        static void Tube(BuildingMesh m, IReadOnlyList<Vector3> path, float radius, int sides)
        {
            // Fewer than two points make no tube.
            int count = path.Count;
            if (count < 2)
            {
                return;
            }

            List<Vector3> points = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            Vector3 side = Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                // The tangent is the central difference, one-sided at the ends. Two equal
                // consecutive points give no usable tangent.
                Vector3 tangent = (path[Mathf.Min(i + 1, count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                if (i == 0)
                {
                    // The first ring's side axis is perpendicular to the tangent. It is taken
                    // against world up unless the tangent is nearly vertical, in which case world
                    // right is used.
                    side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < .9f ? Vector3.up : Vector3.right);
                }

                // Each later ring reuses the previous side axis with its tangent part removed.
                // This carries the ring's orientation along the path, so the tube does not twist
                // from one point to the next.
                side = (side - tangent * Vector3.Dot(side, tangent)).normalized;
                Vector3 other = Vector3.Cross(side, tangent);
                for (int k = 0; k < sides; k++)
                {
                    float angle = k * Mathf.PI * 2f / sides;
                    Vector3 radial = side * Mathf.Cos(angle) + other * Mathf.Sin(angle);
                    points.Add(path[i] + radial * radius);
                    // Vertex normals are the plain radial directions. The tube's ends are left
                    // open.
                    normals.Add(radial);
                }
            }

            m.Smooth(points, normals, RingFaces(points, normals, count, sides), null);
        }

        static void TwoSided(BuildingMesh m, IReadOnlyList<Vector3> points, Vector3 normal, Vector3 uAxis)
        {
            // The same outline is drawn twice with opposite normals, for thin cards seen from both
            // sides such as far cloths, the far surfboard and its fin.
            m.Face(points, normal, uAxis);
            m.Face(points, -normal, uAxis);
        }

        /// The ground under a frame point, as a height in the frame.
        static float GroundAt(Frame f, SiteProp prop, Func<float, float, float> groundY, float x, float z)
        {
            // Converts the frame point to site coordinates, samples the ground there and subtracts
            // the frame's origin height. Origin.y already holds floorMeters (see PropFrame), so
            // adding it again leaves the terrain's rise from the prop's centre: centre ground 10,
            // ground here 10.3 gives 0.3.
            var (siteX, siteZ) = SiteFrame.FromUnity(f.P(x, 0f, z));
            return groundY(siteX, siteZ) + prop.Get("floorMeters", 0f) - f.Origin.y;
        }

        static System.Random RandomFor(SiteProp prop)
        {
            // Seeded from the hash of the prop's Id, so the same prop makes the same sequence
            // every time it is built.
            return new System.Random((int)BuildingDesigns.Hash(prop.Id));
        }

        // --- Washing ---

        /// Two T-posts with lines between them and towels hung on the lines; one may be a printed pareo.
        static void Clothesline(BuildingMesh m, Frame f, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            // Every random choice for posts, colours and cloths comes from this one stream in a
            // fixed order, so inserting a new Next() call reshuffles all later items.
            System.Random random = RandomFor(prop);
            float span = ClotheslineSpan(prop);
            float half = span / 2f;
            // Between one and four lines.
            int lines = Mathf.Clamp((int)prop.Get("lines", 3f), 1, 4);

            float Next()
            {
                return (float)random.NextDouble();
            }

            Color wood = prop.Color ?? WeatheredWood;
            // Ground heights under the two posts, relative to the frame. The posts stand on their
            // own ground, not on the centre's.
            float[] ground = { GroundAt(f, prop, groundY, -half, 0f), GroundAt(f, prop, groundY, half, 0f) };
            // Each post leans by up to ±0.015 m at its top, on a random draw.
            float[] lean = { (Next() - .5f) * .03f, (Next() - .5f) * .03f };
            // The top is the higher post's top at 1.9 m above its own ground.
            m.TopY = f.Origin.y + Mathf.Max(ground[0], ground[1]) + 1.9f;
            for (int n = 0; n < 2; n++)
            {
                float x = n == 0 ? -half : half;
                float g = ground[n];
                float tilt = lean[n];

                // A point on post n at height y above that post's ground. The lean offset grows
                // with height, reaching `tilt` at the 1.9 m top.
                Vector3 Post(float y, float z)
                {
                    return f.P(x + tilt * y / 1.9f, g + y, z);
                }

                // Set for each post while it is drawn, then reset below to the lower post's ground
                // for the lines and cloths.
                m.GroundY = f.Origin.y + g;
                m.Use(wood, Surface.StainedWood, .8f);
                // The detailed post runs 0.4 m below ground; the coarse one starts at ground
                // level.
                m.Beam(Post(detailed ? -.4f : 0f, 0f), Post(1.9f, 0f), .09f, .09f, f.S, BoxFace.None);
                // The cross-arm at 1.78 m, spanning ±0.42 across, carries the lines.
                m.Beam(Post(1.78f, -.42f), Post(1.78f, .42f), .07f, .06f, Vector3.up, BoxFace.None);
                if (detailed)
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        // Two diagonal braces from the post up to each arm end.
                        m.Beam(Post(1.42f, .035f * side), Post(1.745f, .3f * side), .045f, .04f, f.F, BoxFace.None);
                    }

                    m.Use(wood * .92f, Surface.StainedWood, .8f);
                    // A slightly darker cap block on the post top.
                    m.Beam(Post(1.9f, 0f), Post(1.925f, 0f), .11f, .11f, f.S, BoxFace.None);
                }
            }

            m.GroundY = f.Origin.y + Mathf.Min(ground[0], ground[1]);
            // The sag grows with the span: 5 m gives 0.02 + 0.06 = 0.08 m at mid-span.
            float sag = .02f + .012f * span;

            float LineY(float along)
            {
                // t runs 0..1 from the first post to the second; it is clamped so points past the
                // posts stay at the end heights.
                float t = Mathf.Clamp01((along + half) / span);
                // The height is linear between the two posts' grounds, plus the arm height and
                // 0.035, minus a parabola 4t(1−t) that reaches the full sag at t = 0.5.
                return Mathf.Lerp(ground[0], ground[1], t) + 1.78f + .035f - sag * 4f * t * (1f - t);
            }

            float LineZ(int line)
            {
                // Lines spread evenly across ±0.34 (0.08 in from the arm ends); one line sits at z
                // 0. Three lines give -0.34, 0 and 0.34.
                return lines == 1 ? 0f : Mathf.Lerp(-(.42f - .08f), .42f - .08f, (float)line / (lines - 1));
            }

            if (detailed)
            {
                m.Use(new Color(.88f, .87f, .83f), Surface.Paint, .2f);
                // Only the detailed build draws the lines, each as a thin tube through 11 points
                // along the sag.
                for (int k = 0; k < lines; k++)
                {
                    List<Vector3> path = new List<Vector3>();
                    for (int i = 0; i <= 10; i++)
                    {
                        float x = -half + span * i / 10f;
                        path.Add(f.P(x, LineY(x), LineZ(k)));
                    }

                    Tube(m, path, .004f, 4);
                }
            }

            // Between 0 and 12 hung items.
            int items = Mathf.Clamp((int)prop.Get("items", 5f), 0, 12);
            List<Color> palette = new List<Color>();
            // Only valid triplets from "colors" enter the palette. Bad entries are skipped
            // quietly.
            if (prop.Data["colors"] is JArray colors)
            {
                foreach (JToken token in colors)
                {
                    if (ColorOf(token) is Color listed)
                    {
                        palette.Add(listed);
                    }
                }
            }

            if (palette.Count == 0)
            {
                palette.AddRange(TowelColors);
            }

            // The pareo is on unless the data holds a "pareo" key that is false.
            bool pareo = !prop.Data.ContainsKey("pareo") || prop.Flag("pareo");
            Color pareoColor = ColorOf(prop.Data["pareoColor"]) ?? new Color(.92f, .28f, .46f);
            // One list of (pareo, width, drop, colour) per line. Items are assigned first and laid
            // out afterwards, so a line's spacing can depend on everything hung on it.
            List<(bool Pareo, float Width, float Drop, Color Paint)>[] hung = new List<(bool, float, float, Color)>[lines];
            for (int k = 0; k < lines; k++)
            {
                hung[k] = new List<(bool, float, float, Color)>();
            }

            // The palette is walked from a random start, so neighbouring props don't all begin
            // with the same colour.
            int nextColor = random.Next(palette.Count);
            for (int i = 0; i < items; i++)
            {
                // The pareo takes item 1, or item 0 when there is only one item. With no items the
                // loop doesn't run.
                if (pareo && i == Mathf.Min(1, items - 1))
                {
                    hung[i % lines].Add((true, 1.05f, .85f, pareoColor));
                }
                else
                {
                    Color towel = palette[nextColor++ % palette.Count];
                    // About a quarter of towels are small 0.4 × 0.38 cloths; the rest are
                    // 0.55–0.75 m each way.
                    hung[i % lines].Add(Next() < .25f ? (false, .4f, .38f, towel) : (false, .55f + .2f * Next(), .55f + .2f * Next(), towel));
                }
            }

            for (int k = 0; k < lines; k++)
            {
                var row = hung[k];
                // The usable length keeps 0.3 m clear of each post.
                float room = span - .6f;
                float used = 0f;
                foreach (var piece in row)
                {
                    used += piece.Width;
                }

                // Trailing items are dropped until the rest fit, which can drop the pareo too. A
                // line whose items all drop is skipped.
                while (row.Count > 0 && used > room)
                {
                    used -= row[row.Count - 1].Width;
                    row.RemoveAt(row.Count - 1);
                }

                if (row.Count == 0)
                {
                    continue;
                }

                float[] gaps = new float[row.Count + 1];
                float total = 0f;
                for (int i = 0; i < gaps.Length; i++)
                {
                    // Each gap gets a random weight of 0.4–1.4. There is one more gap than items,
                    // so the last one is the slack after the final cloth.
                    total += gaps[i] = .4f + Next();
                }

                // Starts 0.3 m in from the first post.
                float at = -half + .3f;
                for (int i = 0; i < row.Count; i++)
                {
                    // Each gap takes its share of the free length (room − used). With 2 m free and
                    // weights summing to 4, a weight of 1 leaves a 0.5 m gap.
                    at += gaps[i] / total * (room - used);
                    var item = row[i];
                    // LineY is passed in, so each cloth's top follows the line's sag.
                    Cloth(m, f, at, at + item.Width, LineZ(k), item.Drop, item.Paint, item.Pareo, LineY, random, detailed);
                    at += item.Width;
                }
            }
        }

        /// One cloth hanging from the line between x0 and x1, rippled and folded over the line at the top.
        static void Cloth(BuildingMesh m, Frame f, float x0, float x1, float z, float drop, Color color, bool pareo, Func<float, float> lineY, System.Random random, bool detailed)
        {
            float Next()
            {
                return (float)random.NextDouble();
            }

            float width = x1 - x0;
            // These five draws happen in both builds, before the coarse card returns.
            float phase = Next() * 6.28f;
            float phase2 = Next() * 6.28f;
            float tilt = (Next() - .5f) * .05f;
            float bulge = (Next() - .5f) * .04f;
            // About one ripple per 0.26 m of width and at least one, so 0.55 m gives round(2.12) =
            // 2.
            float waves = Mathf.Max(1f, Mathf.Round(width / .26f));
            float amplitude = .02f + .015f * Next();

            // u runs 0..1 across from x0 to x1, and v runs 0 at the line to 1 at the hem.
            Vector3 At(float u, float v)
            {
                float x = Mathf.Lerp(x0, x1, u);
                // The top sits just under the line and dips by up to 0.015 mid-width, where the
                // cloth pulls between the pegs.
                float y = lineY(x) - .008f - .015f * Mathf.Sin(Mathf.PI * u);
                // The drop varies by ±3% across the width, and the tilt makes one side hang
                // slightly longer.
                float hang = drop * (1f + .03f * Mathf.Sin(u * 5.3f + phase2)) + tilt * (u - .5f);
                // The sideways ripple is 30% of its amplitude at the line and full at the hem, so
                // the top stays nearly straight.
                float ripple = amplitude * Mathf.Sin(u * waves * Mathf.PI * 2f + phase) * (.3f + .7f * v);
                return f.P(x, y - v * hang, z + ripple + bulge * v * Mathf.Sin(Mathf.PI * u));
            }

            m.Use(color, Surface.Paint, 0f);
            // The coarse build is one two-sided quad through the four corners.
            if (!detailed)
            {
                TwoSided(m, new[] { At(0f, 0f), At(1f, 0f), At(1f, 1f), At(0f, 1f) }, f.S, f.F);
                return;
            }

            // Nine columns across for the wider pareo, six for towels.
            float[] us = new float[pareo ? 9 : 6];
            for (int i = 0; i < us.Length; i++)
            {
                us[i] = i / (us.Length - 1f);
            }

            // The towel's rows are spaced unevenly so that rows 4 and 5 (v 0.78 to 0.87) bound a
            // narrow strip near the hem for the woven band.
            float[] vs = pareo ? new[] { 0f, .14f, .28f, .42f, .56f, .7f, .85f, 1f } : new[] { 0f, .2f, .42f, .62f, .78f, .87f, 1f };
            Vector3[,] grid = new Vector3[us.Length, vs.Length];
            for (int i = 0; i < us.Length; i++)
            {
                for (int j = 0; j < vs.Length; j++)
                {
                    grid[i, j] = At(us[i], vs[j]);
                }
            }

            if (pareo)
            {
                // The pareo shows its colour on both faces, then gets its print.
                Sheet(m, grid, color);
                PareoPrint(m, f, At, width, drop, random);
            }
            else if (Next() < .65f)
            {
                // A towel with a woven band near its hem.
                Color band = color.grayscale < .8f ? Color.Lerp(color, new Color(.98f, .97f, .94f), .6f) : Color.Lerp(color, new Color(.45f, .62f, .78f), .5f);
                // Three bands over rows 0–4, 4–5 and 5–6 share their boundary rows, so they meet
                // without a gap. The back of each band is painted with that band's colour.
                Sheet(m, grid, color, default, false, 0, 4);
                m.Use(band, Surface.Paint, 0f);
                Sheet(m, grid, band, default, false, 4, 5);
                m.Use(color, Surface.Paint, 0f);
                Sheet(m, grid, color, default, false, 5, 6);
            }
            else
            {
                Sheet(m, grid, color);
            }

            // A slightly darker tube along the line forms the cloth's fold over the top.
            m.Use(color * .95f, Surface.Paint, 0f);
            List<Vector3> fold = new List<Vector3>();
            for (int n = 0; n <= 4; n++)
            {
                float x = Mathf.Lerp(x0, x1, n / 4f);
                fold.Add(f.P(x, lineY(x) - .002f, z));
            }

            Tube(m, fold, .01f, 5);
            // One peg colour per cloth, with pegs at 7% and 93% of its width reaching from above
            // the line to below it.
            m.Use(PegColors[random.Next(PegColors.Length)], Surface.Paint, .1f);
            foreach (float t in new[] { .07f, .93f })
            {
                float x = Mathf.Lerp(x0, x1, t);
                m.Beam(f.P(x, lineY(x) + .025f, z), f.P(x, lineY(x) - .045f, z), .012f, .022f, f.F, BoxFace.None);
            }
        }

        /// Leaves and flowers printed on a pareo, lying on both faces of the cloth.
        static void PareoPrint(BuildingMesh m, Frame f, Func<float, float, Vector3> at, float width, float drop, System.Random random)
        {
            float Next()
            {
                return (float)random.NextDouble();
            }

            // The cloth's normal is taken by finite differences on the cloth function itself,
            // clamped inside 0..1, so the print follows the ripples.
            Vector3 Normal(float u, float v)
            {
                return Vector3.Cross(at(Mathf.Min(u + .01f, 1f), v) - at(Mathf.Max(u - .01f, 0f), v), at(u, Mathf.Min(v + .01f, 1f)) - at(u, Mathf.Max(v - .01f, 0f))).normalized;
            }

            // The outline is in metres: x across and y toward the line. Offsets become u and v by
            // dividing by width and drop, and are clamped to 0.01–0.99 so shapes stay on the
            // cloth.
            void Shape(float u, float v, IReadOnlyList<Vector2> outline, float lift)
            {
                Vector3[] front = new Vector3[outline.Count];
                Vector3[] back = new Vector3[outline.Count];
                for (int i = 0; i < outline.Count; i++)
                {
                    float su = Mathf.Clamp(u + outline[i].x / width, .01f, .99f);
                    float sv = Mathf.Clamp(v - outline[i].y / drop, .01f, .99f);
                    Vector3 p = at(su, sv);
                    Vector3 n = Normal(su, sv);
                    // Each vertex is pushed off the cloth along the local normal by `lift`, on
                    // both sides, so the print sits just proud of each face of the two-sided
                    // sheet.
                    front[i] = p + n * lift;
                    back[i] = p - n * lift;
                }

                // The face normal comes from the shape's centre, not from each vertex.
                Vector3 normal = Normal(u, v);
                m.Face(front, normal, f.F);
                m.Face(back, -normal, f.F);
            }

            Vector2 Polar(float angle, float radius)
            {
                // Turns an angle and radius into an (x, y) offset.
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }

            Color[] leaves = { new Color(.12f, .55f, .36f), new Color(.1f, .52f, .58f) };
            // Six leaves at random spots in the middle 76% of the cloth, each a six-point lozenge
            // 0.16–0.22 m long and 0.06 m wide, alternating between two greens.
            for (int i = 0; i < 6; i++)
            {
                float u = .12f + .76f * Next();
                float v = .12f + .76f * Next();
                float angle = Next() * Mathf.PI;
                float length = .16f + .06f * Next();
                Vector2 along = Polar(angle, length / 2f);
                Vector2 across = Polar(angle + Mathf.PI / 2f, .03f);
                m.Use(leaves[i % 2], Surface.Paint, 0f);
                // Leaves sit 0.003 off the cloth, petals 0.005 and flower centres 0.006, so
                // overlapping layers stack without flickering.
                Shape(u, v, new[] { -along, -along * .4f + across, along * .4f + across, along, along * .4f - across, -along * .4f - across }, .003f);
            }

            Color[] petals = { new Color(.99f, .84f, .22f), new Color(.97f, .95f, .9f), new Color(.98f, .55f, .2f) };
            int petal = 0;
            // Flowers go on a 3 × 3 grid, jittered by up to a quarter cell. About 22% of the cells
            // stay empty.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (Next() < .22f)
                    {
                        continue;
                    }

                    float u = (i + .5f + (Next() - .5f) * .5f) / 3f;
                    float v = (j + .5f + (Next() - .5f) * .5f) / 3f;
                    float size = .06f + .035f * Next();
                    float turn = Next() * 6.28f;
                    // The petal colour cycles flower by flower through three colours.
                    m.Use(petals[petal++ % petals.Length], Surface.Paint, 0f);
                    for (int k = 0; k < 5; k++)
                    {
                        float a = turn + k * Mathf.PI * 2f / 5f;
                        // Each petal is a five-point fan from the flower's centre, turned by a
                        // random start angle.
                        Shape(u, v, new[] { Vector2.zero, Polar(a - .5f, size * .55f), Polar(a - .22f, size), Polar(a + .22f, size), Polar(a + .5f, size * .55f) }, .005f);
                    }

                    m.Use(new Color(.72f, .12f, .18f), Surface.Paint, 0f);
                    Vector2[] heart = new Vector2[6];
                    for (int k = 0; k < 6; k++)
                    {
                        // A hexagonal centre, 22% of the flower's size across.
                        heart[k] = Polar(k * Mathf.PI / 3f, size * .22f);
                    }

                    Shape(u, v, heart, .006f);
                }
            }
        }

        // --- Plants ---

        static void PottedPlant(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            // The random stream is used only by the detailed leaves.
            System.Random random = RandomFor(prop);
            float size = PotDiameter(prop);
            float r = size / 2f;
            // The pot's height is 0.85 of its diameter: 0.34 m gives 0.289 m.
            float h = size * .85f;
            bool glazed = prop.Flag("glazed");
            Color paint = prop.Color ?? (glazed ? new Color(.3f, .54f, .74f) : Terracotta);
            Surface surface = glazed ? Surface.Paint : Surface.Plain;
            float weathering = glazed ? 0f : .08f;
            // Any leaf value other than "round" gives strap leaves.
            bool round = (string)prop.Data["leaf"] == "round";
            Color? leaf = ColorOf(prop.Data["leafColor"]);
            // A rough top: the pot plus 1.1 diameters of foliage.
            m.TopY = f.Origin.y + h + size * 1.1f;
            m.Use(paint, surface, weathering);
            if (!detailed)
            {
                // The coarse pot is a six-sided lathe that ends at radius 0 at rim height, which
                // closes its top.
                Lathe(m, f, 0f, 0f, new[] { new Vector2(.72f * r, 0f), new Vector2(1.04f * r, h), new Vector2(0f, h) }, 6);
                m.Use(leaf ?? (round ? RoundLeaf : StrapLeaf), Surface.Paint, 0f);
                // The coarse foliage is a second six-sided lathe: a rounded mound for round
                // leaves, a tall cone for straps.
                Lathe(m, f, 0f, 0f, round
                    ? new[] { new Vector2(.9f * r, h), new Vector2(1.1f * r, h + .4f * size), new Vector2(.7f * r, h + .75f * size), new Vector2(0f, h + .85f * size) }
                    : new[] { new Vector2(.6f * r, h), new Vector2(1.3f * r, h + .45f * size), new Vector2(0f, h + 1.1f * size) }, 6);
                return;
            }

            // The detailed pot uses 16 segments with its ledge at 78% of the height.
            PotBody(m, f, r, h, 16, .78f);
            if (round)
            {
                RoundLeaves(m, f, h, size, leaf, random);
                return;
            }

            StrapLeaves(m, f, r, h, size, leaf, random);
        }

        /// A pot standing at `foot`; returns the middle of its soil and the soil's radius.
        public static (Vector3, float) Pot(BuildingMesh m, Vector3 foot, Vector3 facing, float rim, float height, Color paint, bool glazed)
        {
            // Used for pots outside the prop switch. Facing is flattened by the Frame constructor,
            // so only its horizontal heading matters.
            Frame f = new Frame(foot, facing);
            // TopY is set outright, not raised, so calling this after other parts on the same mesh
            // replaces the earlier top.
            m.TopY = foot.y + height;
            m.Use(paint, glazed ? Surface.Glaze : Surface.Plain, glazed ? 0f : .08f);
            PotBody(m, f, rim / 2f, height, 32, .74f);
            // Returns the soil disc's centre at 0.9 of the height and its radius, 0.86 of half the
            // rim, which matches what PotBody draws. A 0.4 m rim and 0.3 m height give a centre
            // 0.27 m up and a radius of 0.172 m.
            return (f.P(0f, .9f * height, 0f), .86f * rim / 2f);
        }

        static void PotBody(BuildingMesh m, Frame f, float r, float h, int segments, float ledge)
        {
            // Five separate lathes, each starting where the last ends: the tapering body from just
            // below ground, an outward flare, the lip, the rim top turning inward, and the inner
            // wall down to the soil. Separate calls keep hard edges at the ledge and rim, where
            // one profile would smooth the normals across them.
            Lathe(m, f, 0f, 0f, new[] { new Vector2(.72f * r, -.01f), new Vector2(.82f * r, .4f * h), new Vector2(.92f * r, ledge * h) }, segments);
            Lathe(m, f, 0f, 0f, new[] { new Vector2(.92f * r, ledge * h), new Vector2(1.04f * r, .785f * h) }, segments);
            Lathe(m, f, 0f, 0f, new[] { new Vector2(1.04f * r, .785f * h), new Vector2(1.05f * r, h) }, segments);
            Lathe(m, f, 0f, 0f, new[] { new Vector2(1.05f * r, h), new Vector2(.88f * r, h) }, segments);
            Lathe(m, f, 0f, 0f, new[] { new Vector2(.88f * r, h), new Vector2(.86f * r, .9f * h) }, segments);
            // PotBody switches the paint to soil, so callers must set their own paint again before
            // drawing more.
            m.Use(new Color(.24f, .16f, .11f), Surface.Paint, 0f);
            Vector3[] soil = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                soil[i] = f.P(Mathf.Cos(angle) * .86f * r, .9f * h, Mathf.Sin(angle) * .86f * r);
            }

            // The soil is a flat disc facing up at 0.9 of the height.
            m.Face(soil, Vector3.up, f.F);
        }

        /// Long arching strap leaves rising from the soil in a spiral.
        static void StrapLeaves(BuildingMesh m, Frame f, float r, float h, float d, Color? paint, System.Random random)
        {
            float Next()
            {
                return (float)random.NextDouble();
            }

            // 12 to 17 leaves.
            int count = 12 + random.Next(6);
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                // Each leaf turns about 137.5 degrees from the last, plus up to 0.4 rad of jitter,
                // so the leaves spread round the pot without lining up in rows.
                float angle = i * 2.39996f + Next() * .4f;
                Vector3 direction = f.F * Mathf.Cos(angle) + f.S * Mathf.Sin(angle);
                Vector3 side = Vector3.Cross(Vector3.up, direction);
                // The first leaves rise at 80° and the last at 48°. Later leaves are also up to
                // 22% shorter and droop more, from 0.15 to 0.45 of their length.
                float elevation = Mathf.Lerp(80f, 48f, t) * Mathf.Deg2Rad + (Next() - .5f) * .15f;
                float length = d * 1.25f * Mathf.Lerp(1f, .78f, t) * (.9f + .2f * Next());
                float droop = Mathf.Lerp(.15f, .45f, t) * length;
                float leafWidth = d * (.11f + .04f * Next());
                // Each leaf starts at the soil, up to 15% of the radius off centre.
                Vector3 start = f.P(0f, .9f * h, 0f) + direction * (r * .15f * Next());

                Vector3 Spine(float w)
                {
                    // The spine rises along its elevation and falls by droop·w², so the leaf
                    // arches and bends down toward the tip.
                    return start + direction * (length * w * Mathf.Cos(elevation)) + Vector3.up * (length * w * Mathf.Sin(elevation) - droop * w * w);
                }

                // Three points across (edge, midrib, edge) at six stations along the leaf.
                Vector3[,] grid = new Vector3[3, 6];
                for (int k = 0; k < 6; k++)
                {
                    float s = k / 5f;
                    // The width starts at 35%, widens to full by 15% along, then tapers to nothing
                    // at the tip.
                    float w = leafWidth * (s < .15f ? Mathf.Lerp(.35f, 1f, s / .15f) : Mathf.Pow(1f - (s - .15f) / .85f, .8f));
                    Vector3 tangent = Spine(Mathf.Min(1f, s + .02f)) - Spine(Mathf.Max(0f, s - .02f));
                    Vector3 up = Vector3.Cross(tangent.normalized, side).normalized;
                    Vector3 p = Spine(s);
                    // The edges sit a quarter of the width below the midrib, which gives the leaf
                    // a V-shaped channel.
                    grid[0, k] = p - side * (w / 2f) - up * (.25f * w);
                    grid[1, k] = p;
                    grid[2, k] = p + side * (w / 2f) - up * (.25f * w);
                }

                Color color = paint ?? Color.Lerp(new Color(.26f, .48f, .18f), new Color(.46f, .66f, .28f), Next());
                m.Use(color, Surface.Paint, 0f);
                // The leaf faces up; its back is a paler mix of the same green.
                Sheet(m, grid, Color.Lerp(color, new Color(.62f, .7f, .45f), .3f), Vector3.up);
            }
        }

        /// A rounded bush: a dark core with many small leaves set over it.
        static void RoundLeaves(BuildingMesh m, Frame f, float h, float d, Color? paint, System.Random random)
        {
            float Next()
            {
                return (float)random.NextDouble();
            }

            // The bush radius is 0.6 of the pot diameter, with its centre a little above the rim.
            float radius = d * .6f;
            float centre = h + radius * .3f;
            // The core is darker: the leaf colour at 70% when one is given, otherwise a fixed dark
            // green.
            m.Use(paint.HasValue ? paint.Value * .7f : new Color(.18f, .36f, .14f), Surface.Paint, 0f);
            List<Vector2> core = new List<Vector2>();
            // The core profile sweeps an ellipse from −50° to 90°; its last point is at radius 0
            // and closes the top.
            for (int i = 0; i <= 5; i++)
            {
                float a = Mathf.Lerp(-50f, 90f, i / 5f) * Mathf.Deg2Rad;
                core.Add(new Vector2(i == 5 ? 0f : radius * .88f * Mathf.Cos(a), centre + radius * .78f * Mathf.Sin(a)));
            }

            Lathe(m, f, 0f, 0f, core, 10);
            // 72 leaves are laid on a spiral over an ellipsoid, from near the top (y 0.97) down to
            // below the middle (y −0.35).
            for (int i = 0; i < 72; i++)
            {
                float angle = i * 2.39996f + Next() * .5f;
                float y = Mathf.Lerp(.97f, -.35f, (i + Next() * .8f) / 72f);
                float ring = Mathf.Sqrt(1f - y * y);
                Vector3 outward = (f.F * (Mathf.Cos(angle) * ring) + f.S * (Mathf.Sin(angle) * ring) + Vector3.up * y).normalized;
                Vector3 at = f.P(0f, centre, 0f) + new Vector3(outward.x * radius * .9f, outward.y * radius * .8f, outward.z * radius * .9f);
                // Each leaf tilts upward from the outward direction, so the leaves shingle over
                // one another.
                Vector3 normal = (outward + Vector3.up * .7f).normalized;
                // The leaf's length axis is the outward direction with its normal part removed.
                // Near the top, where outward almost equals the normal, it falls back to the
                // horizontal heading.
                Vector3 along = outward - normal * Vector3.Dot(outward, normal);
                if (along.sqrMagnitude < .0001f)
                {
                    along = f.F * Mathf.Cos(angle) + f.S * Mathf.Sin(angle);
                }

                along.Normalize();
                Vector3 across = Vector3.Cross(normal, along);
                float length = radius * (.3f + .12f * Next());
                float width = length * .6f;
                // The stalk starts slightly inside the surface, so leaves look rooted in the core.
                Vector3 stalk = at - along * (.15f * length);
                Vector3[] leaf =
                {
                    stalk,
                    stalk + along * (.25f * length) + across * (.5f * width),
                    stalk + along * (.65f * length) + across * (.48f * width),
                    stalk + along * length,
                    stalk + along * (.65f * length) - across * (.48f * width),
                    stalk + along * (.25f * length) - across * (.5f * width),
                };
                Color color = paint ?? Color.Lerp(new Color(.24f, .48f, .18f), new Color(.48f, .68f, .28f), Next());
                m.Use(color, Surface.Paint, 0f);
                // Each leaf is drawn twice, the back in a paler mix.
                m.Face(leaf, normal, along);
                m.Use(Color.Lerp(color, new Color(.62f, .7f, .45f), .3f), Surface.Paint, 0f);
                m.Face(leaf, -normal, along);
            }
        }

        /// A garden tap on a post with a hose coiled loosely on the ground beside it.
        static void GardenHose(BuildingMesh m, Frame f, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            System.Random random = RandomFor(prop);

            float Next()
            {
                return (float)random.NextDouble();
            }

            float Ground(float x, float z)
            {
                return GroundAt(f, prop, groundY, x, z);
            }

            Color hoseColor = prop.Color ?? new Color(.18f, .48f, .26f);
            // Tap and hose are both on unless their keys are present and false.
            bool tap = !prop.Data.ContainsKey("tap") || prop.Flag("tap");
            bool hose = !prop.Data.ContainsKey("hose") || prop.Flag("hose");
            // The tap post stands at x −0.5, and its ground height is the reference for the whole
            // piece.
            float post = Ground(-.5f, 0f);
            m.TopY = f.Origin.y + post + .72f;
            if (tap)
            {
                // The tap's wooden post runs from 0.3 m below ground to 0.72 m above it. It is
                // drawn in both builds.
                Block(m, f, -.605f, -.545f, post - .3f, post + .72f, -.03f, .03f, WeatheredWood, Surface.StainedWood, .8f);
            }

            if (!detailed)
            {
                return;
            }

            // The path is in frame-local coordinates, converted to world points only once it is
            // complete.
            List<Vector3> path = new List<Vector3>();
            if (tap)
            {
                Color brass = new Color(.72f, .56f, .28f);
                m.Use(Palette.Galvanized, Surface.Metal, .5f);
                // The riser pipe, two clamps, the brass tap body, its spout and a red handle.
                m.Cylinder(f.P(-.5f, post - .2f, 0f), f.P(-.5f, post + .62f, 0f), .016f, 8, true, false);
                m.Use(new Color(.3f, .3f, .3f), Surface.Metal, .6f);
                foreach (float y in new[] { .2f, .5f })
                {
                    Block(m, f, -.61f, -.48f, post + y, post + y + .02f, -.035f, .035f, new Color(.3f, .3f, .3f), Surface.Metal, .6f);
                }

                m.Use(brass, Surface.Metal, .2f);
                m.Cylinder(f.P(-.5f, post + .6f, 0f), f.P(-.425f, post + .6f, 0f), .014f, 8, true, false);
                m.Cylinder(f.P(-.435f, post + .61f, 0f), f.P(-.435f, post + .52f, 0f), .015f, 8, true, true);
                m.Cylinder(f.P(-.465f, post + .6f, 0f), f.P(-.465f, post + .625f, 0f), .006f, 6, true, false);
                m.Use(new Color(.7f, .14f, .1f), Surface.Paint, .2f);
                m.Cylinder(f.P(-.465f, post + .625f, 0f), f.P(-.465f, post + .64f, 0f), .028f, 10, true, true);
                if (!hose)
                {
                    return;
                }

                // The spout and the landing point are frame-local vectors, not world points.
                Vector3 spout = new Vector3(-.435f, post + .53f, 0f);
                Vector3 landing = new Vector3(-.26f, Ground(-.26f, .05f) + .011f, .05f);
                for (int i = 0; i < 8; i++)
                {
                    // Eight samples at t = 0 to 7/8 of a curve that drops from the spout and lands
                    // on the ground. The landing itself is left for the coil to begin from.
                    path.Add(Bezier(spout, spout + Vector3.down * .35f, landing + new Vector3(-.12f, 0f, 0f), landing, i / 8f));
                }
            }
            else
            {
                if (!hose)
                {
                    return;
                }

                // Without a tap, the hose ends in a brass coupling on the ground.
                Vector3 end = new Vector3(-.3f, Ground(-.3f, .05f) + .011f, .05f);
                m.Use(new Color(.72f, .56f, .28f), Surface.Metal, .2f);
                m.Cylinder(f.P(end.x - .05f, end.y, end.z), f.P(end.x + .005f, end.y, end.z), .016f, 8, true, true);
            }

            // The coil on the ground: a wandering spiral, then a run out to the nozzle.
            int lying = path.Count;
            // Everything from `lying` on lies on the ground. Only that part is lifted over
            // crossings; the hanging run from the spout is left alone.
            float loops = Mathf.Clamp(prop.Get("loops", 3f), 1f, 5f);
            float wobble1 = Next() * 6.28f;
            float wobble2 = Next() * 6.28f;
            float drift1 = Next() * 6.28f;
            float drift2 = Next() * 6.28f;
            // The coil runs from angle π through `loops` full turns, one to five.
            float last = Mathf.PI + Mathf.PI * 2f * loops;
            // A step of 0.214 rad gives about 29 samples per turn.
            for (float a = Mathf.PI; a <= last; a += .2142857f)
            {
                float turns = (a - Mathf.PI) / (Mathf.PI * 2f);
                // The radius wobbles by up to 14% and grows 0.02 m per turn, so successive turns
                // don't lie exactly on top of each other.
                float radius = .28f * (1f + .09f * Mathf.Sin(a * .5f + wobble1) + .05f * Mathf.Sin(a * 1.6f + wobble2)) + .02f * turns;
                // The coil's centre drifts slowly, and z is squashed to 92%, so the loops are
                // uneven.
                float cx = .18f + .04f * Mathf.Sin(a / 3f + drift1);
                float cz = .04f * Mathf.Cos(a / 2.7f + drift2);
                float x = cx + radius * Mathf.Cos(a);
                float z = cz + radius * Mathf.Sin(a) * .92f;
                // Lifted by 0.011, the tube's radius, so the hose rests on the ground instead of
                // sinking into it.
                path.Add(new Vector3(x, Ground(x, z) + .011f, z));
            }

            // After the coil, a curve carries on from the last heading to the nozzle at (0.48,
            // 0.42).
            Vector3 tail = path[path.Count - 1];
            Vector3 heading = (path[path.Count - 1] - path[path.Count - 2]).normalized;
            Vector3 nozzle = new Vector3(.48f, Ground(.48f, .42f) + .011f, .42f);
            for (int i = 1; i <= 8; i++)
            {
                Vector3 p = Bezier(tail, tail + heading * .2f, nozzle - Vector3.right * .2f, nozzle, i / 8f);
                path.Add(new Vector3(p.x, Ground(p.x, p.z) + .011f, p.z));
            }

            // Where the hose crosses an earlier turn, it rides over it.
            for (int i = lying; i < path.Count; i++)
            {
                // Points at least six steps back are compared. Nearer neighbours are always close
                // along the hose and would lift it everywhere.
                float y = path[i].y;
                for (int k = lying; k < i - 5; k++)
                {
                    float dx = path[i].x - path[k].x;
                    float dz = path[i].z - path[k].z;
                    float dd = dx * dx + dz * dz;
                    // 0.000484 is 0.022² (two hose radii). Within that horizontal distance the
                    // point rises to sit on the earlier strand: straight over it that means 0.022
                    // above, and 0.011 to the side about 0.019 above.
                    if (dd < .000484f)
                    {
                        y = Mathf.Max(y, path[k].y + Mathf.Sqrt(.000484f - dd));
                    }
                }

                // Writing each raised point back means later points are tested against lifted
                // strands, so a third crossing stacks on top of two.
                path[i] = new Vector3(path[i].x, y, path[i].z);
            }

            // And it slopes gently on and off each crossing, both ways along.
            for (int pass = 0; pass < 2; pass++)
            {
                // Each point is kept no lower than its neighbour minus half the horizontal step, a
                // slope of at most 1:2. The forward pass shapes the descent after each crossing
                // and the backward pass the climb before it.
                for (int i = 1; i < path.Count - lying; i++)
                {
                    // The second pass walks the ground-lying part from the end back toward
                    // `lying`.
                    int at = pass == 0 ? lying + i : path.Count - 1 - i;
                    int prev = pass == 0 ? at - 1 : at + 1;
                    if (at >= lying && prev >= lying && prev < path.Count)
                    {
                        float floor = path[prev].y - .5f * Vector2.Distance(new Vector2(path[at].x, path[at].z), new Vector2(path[prev].x, path[prev].z));
                        if (path[at].y < floor)
                        {
                            path[at] = new Vector3(path[at].x, floor, path[at].z);
                        }
                    }
                }
            }

            // Converts the finished local path to world points through the frame.
            List<Vector3> world = path.ConvertAll(p => f.P(p.x, p.y, p.z));
            m.GroundY = f.Origin.y + post;
            m.Use(hoseColor, Surface.Paint, .15f);
            Tube(m, world, .011f, 6);
            Vector3 nozzleEnd = world[world.Count - 1];
            m.Use(new Color(.95f, .76f, .16f), Surface.Paint, .1f);
            // The nozzle points along the frame's F, whatever the hose's last heading.
            m.Cylinder(nozzleEnd - f.F * .01f, nozzleEnd + f.F * .08f, .016f, 8, true, true);
            m.Use(new Color(.12f, .12f, .12f), Surface.Paint, .1f);
            m.Cylinder(nozzleEnd + f.F * .08f, nozzleEnd + f.F * .1f, .012f, 8, true, false);
        }

        static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            // A cubic Bézier: t 0 gives a, t 1 gives d, and b and c pull the curve toward
            // themselves.
            float u = 1f - t;
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        // --- Furniture ---

        /// A slatted garden bench with a raked back.
        static void Bench(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float BackX(float y)
            {
                // The back's line rakes from x −0.2 at the ground to −0.29 at 0.88 m.
                return -.2f - .09f * y / .88f;
            }

            float length = BenchLength(prop);
            float half = length / 2f;
            Color wood = prop.Color ?? Teak;
            if (detailed)
            {
                // The sitting spot is registered only in the detailed build, at seat height,
                // facing F.
                m.AddSeat(f.P(-.02f, .43f, 0f), f.F, half);
            }

            m.TopY = f.Origin.y + .88f;
            // The end frames stand 0.06 m in from each end of the seat.
            float[] ends = { -half + .06f, half - .06f };
            if (!detailed)
            {
                // Coarse: a seat slab, a back board and two end frames.
                Block(m, f, -.23f, .25f, .37f, .43f, -half, half, wood, Surface.StainedWood, .7f);
                m.Use(wood, Surface.StainedWood, .7f);
                m.Beam(f.P(-.24f, .45f, 0f), f.P(-.29f, .86f, 0f), length - .1f, .03f, f.F, BoxFace.None);
                foreach (float z in ends)
                {
                    Block(m, f, -.24f, .24f, 0f, .64f, z - .03f, z + .03f, wood * .9f, Surface.StainedWood, .7f);
                }

                return;
            }

            // The back slats face F tilted slightly upward.
            Vector3 backFace = (f.F + Vector3.up * .1f).normalized;
            m.Use(wood * .9f, Surface.StainedWood, .7f);
            // Each end has a front leg, a raked back leg, a seat rail, a low stretcher and a
            // lighter armrest. The paint switches back to the darker wood at the end of each pass,
            // so the next end starts with the leg colour.
            foreach (float z in ends)
            {
                m.Beam(f.P(.22f, 0f, z), f.P(.22f, .64f, z), .055f, .055f, f.F, BoxFace.None);
                m.Beam(f.P(BackX(0f), 0f, z), f.P(BackX(.88f), .88f, z), .055f, .055f, f.F, BoxFace.None);
                m.Beam(f.P(-.23f, .355f, z), f.P(.25f, .355f, z), .04f, .06f, Vector3.up, BoxFace.None);
                m.Beam(f.P(-.21f, .12f, z), f.P(.23f, .12f, z), .035f, .04f, Vector3.up, BoxFace.None);
                m.Use(wood, Surface.StainedWood, .7f);
                m.Beam(f.P(-.27f, .655f, z), f.P(.28f, .655f, z), .07f, .025f, Vector3.up, BoxFace.None);
                m.Use(wood * .9f, Surface.StainedWood, .7f);
            }

            foreach (float x in new[] { .21f, -.2f })
            {
                // Two long rails under the seat join the end frames.
                m.Beam(f.P(x, .355f, ends[0]), f.P(x, .355f, ends[1]), .04f, .06f, Vector3.up, BoxFace.None);
            }

            m.Use(wood, Surface.StainedWood, .7f);
            foreach (float x in new[] { -.1775f, -.0525f, .0725f, .1975f })
            {
                // Four seat slats 0.105 m wide, 0.125 apart, running the full length.
                m.Beam(f.P(x, .413f, -half), f.P(x, .413f, half), .105f, .028f, Vector3.up, BoxFace.None);
            }

            foreach (float y in new[] { .55f, .66f, .77f })
            {
                // Three back slats follow the rake, 0.035 in front of the leg line.
                m.Beam(f.P(BackX(y) + .035f, y, ends[0]), f.P(BackX(y) + .035f, y, ends[1]), .075f, .022f, backFace, BoxFace.None);
            }

            // The top rail stops 0.02 short of each end.
            m.Beam(f.P(BackX(.86f) + .01f, .86f, -half + .02f), f.P(BackX(.86f) + .01f, .86f, half - .02f), .09f, .03f, backFace, BoxFace.None);
        }

        /// A surfboard leaning back against a wall, tail on the ground.
        static void Surfboard(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float Ends(float t)
            {
                // Ramps to zero over the first 3.5% (tail) and the last 6% (nose), so both ends
                // close to a point.
                return Mathf.Sqrt(Mathf.Clamp01(t / .035f)) * Mathf.Sqrt(Mathf.Clamp01((1f - t) / .06f));
            }

            float Thickness(float t)
            {
                // The thickness peaks at 0.075 m mid-board and falls to 30% toward the ends before
                // Ends takes it to zero.
                return .075f * (.3f + .7f * Mathf.Sqrt(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(t))))) * Ends(t);
            }

            float Rocker(float t)
            {
                // The nose lifts up to 0.1 m over its last 32% and the tail kicks up 0.03 m over
                // its first 15%, both rising as squares.
                return .1f * Mathf.Pow(Mathf.Max(0f, (t - .68f) / .32f), 2f) + .03f * Mathf.Pow(Mathf.Max(0f, (.15f - t) / .15f), 2f);
            }

            float length = SurfboardLength(prop);
            float width = prop.Get("widthMeters", .56f);
            float lean = SurfboardLean(prop);
            Color deck = prop.Color ?? new Color(.97f, .86f, .58f);
            Color stripe = ColorOf(prop.Data["stripeColor"]) ?? new Color(.24f, .6f, .64f);
            // `along` runs up the board, leaning back toward −F by the lean; `normal` is the
            // deck's facing. The two are perpendicular and both lie in the F–up plane.
            Vector3 along = Vector3.up * Mathf.Cos(lean) - f.F * Mathf.Sin(lean);
            Vector3 normal = Vector3.up * Mathf.Sin(lean) + f.F * Mathf.Cos(lean);
            m.TopY = f.Origin.y + length * Mathf.Cos(lean);
            // Samples the hull bottom 101 times to find its furthest point back along F, relative
            // to the tail. The value is zero or negative.
            float reach = 0f;
            for (int i = 0; i <= 100; i++)
            {
                float t = i / 100f;
                reach = Mathf.Min(reach, -t * length * Mathf.Sin(lean) + (Rocker(t) - .32f * Thickness(t)) * Mathf.Cos(lean));
            }

            // The tail is placed so the hull's back-most point sits 0.01 inside the back edge of
            // the footprint from Size. With the defaults that footprint is 2.75·sin 14° + 0.17,
            // about 0.84 m deep.
            Vector3 tail = f.P(-Size(prop).Item1 / 2f + .01f - reach, .012f, 0f);

            float HalfWidth(float t)
            {
                // The half-width swells from 62% at the ends to full a little before mid-board,
                // then is trimmed to zero at the tips by Ends.
                return width / 2f * (.62f + .38f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, .85f))) * Ends(t);
            }

            Vector3 At(float t, float s, bool top)
            {
                // s runs −1..1 across the board. The thickness falls off as √(1 − s²), so deck and
                // hull meet at the rails.
                float round = Mathf.Sqrt(Mathf.Max(0f, 1f - s * s));
                // The deck sits half the thickness above the rocker line and the hull 0.32 of it
                // below.
                return tail + along * (t * length) + f.S * (s * HalfWidth(t)) + normal * (Rocker(t) + (top ? .5f : -.32f) * Thickness(t) * round);
            }

            m.Use(deck, Surface.Metal, 0f);
            if (!detailed)
            {
                List<Vector3> outline = new List<Vector3>();
                for (int i = 0; i <= 8; i++)
                {
                    // The coarse card follows one rail nose-ward and the other back. Cosine
                    // spacing puts more samples near the nose and tail.
                    outline.Add(At((1f - Mathf.Cos(Mathf.PI * i / 8f)) / 2f, -1f, true));
                }

                for (int i = 7; i >= 1; i--)
                {
                    outline.Add(At((1f - Mathf.Cos(Mathf.PI * i / 8f)) / 2f, 1f, true));
                }

                TwoSided(m, outline, normal, along);
                return;
            }

            // Uneven columns across: the narrow columns near the middle hold a stripe, then the
            // stringer, then a stripe, separately from the two wide deck bands.
            float[] across = { -1f, -.8f, -.45f, -.13f, -.012f, .012f, .13f, .45f, .8f, 1f };
            Vector3[,] deckGrid = new Vector3[24, across.Length];
            Vector3[,] hullGrid = new Vector3[24, across.Length];
            for (int i = 0; i < 24; i++)
            {
                // 24 rows along the board, spaced by cosine so the rounded ends get more of them.
                float t = (1f - Mathf.Cos(Mathf.PI * i / 23f)) / 2f;
                for (int k = 0; k < across.Length; k++)
                {
                    deckGrid[i, k] = At(t, across[k], true);
                    hullGrid[i, k] = At(t, across[k], false);
                }
            }

            // The deck with two stripes either side of a wooden stringer.
            Sheet(m, deckGrid, null, normal, false, 0, 3);
            // The deck is drawn band by band, each a separate Sheet facing `normal`, with the
            // paint changing between them.
            Sheet(m, deckGrid, null, normal, false, 6, 9);
            m.Use(stripe, Surface.Metal, 0f);
            Sheet(m, deckGrid, null, normal, false, 3, 4);
            Sheet(m, deckGrid, null, normal, false, 5, 6);
            m.Use(new Color(.62f, .45f, .28f), Surface.Metal, 0f);
            Sheet(m, deckGrid, null, normal, false, 4, 5);
            m.Use(Color.Lerp(deck, Color.white, .25f), Surface.Metal, 0f);
            // The hull, a lighter shade of the deck, facing away from the deck.
            Sheet(m, hullGrid, null, -normal);
            m.Use(stripe * .8f, Surface.Metal, 0f);
            // The fin stands on the centreline near the tail and is drawn two-sided in the board's
            // S plane.
            Vector3 finRoot = At(.03f, 0f, false);
            Vector3 finTip = At(.13f, 0f, false);
            TwoSided(m, new[] { finRoot, finTip, finTip - normal * .08f - along * .06f, finRoot - normal * .19f - along * .01f }, f.S, along);
        }

        /// A rocking chair on curved runners, with spindles to a bowed crest rail and an optional cushion.
        static void RockingChair(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float RockerY(float x)
            {
                // The rockers are an arc of a 1.1 m circle whose lowest point touches the ground
                // at x −0.04. The ends at x −0.5 and 0.42 sit symmetrically about 0.1 m up.
                return 1.1f - Mathf.Sqrt(1.21f - (x + .04f) * (x + .04f));
            }

            float BackX(float y)
            {
                // The back line leans 0.14 back for every 0.66 of rise above seat height.
                return -.22f - .14f * (y - .42f) / .66f;
            }

            float CrestX(float z)
            {
                // 0.055225 is 0.235², the half-spacing of the legs. The crest rail bows 0.04 back
                // and 0.025 up at the middle and meets the back posts at z ±0.235.
                return BackX(1.04f) - .04f * (1f - z * z / .055225f);
            }

            float CrestY(float z)
            {
                return 1.04f + .025f * (1f - z * z / .055225f);
            }

            Color wood = prop.Color ?? ChairWood;
            Color? cushion = ColorOf(prop.Data["cushionColor"]);
            if (detailed)
            {
                // The sitting spot is registered only in the detailed build.
                m.AddSeat(f.P(-.05f, .44f, 0f), f.F, .32f);
            }

            // The back parts face F tilted up by 0.21 rad.
            Vector3 backFace = (f.F + Vector3.up * Mathf.Tan(.21f)).normalized;
            m.TopY = f.Origin.y + 1.1f;
            m.Use(wood * .9f, Surface.StainedWood, .6f);
            // The rockers are chains of straight pieces: ten in detail, or two split at the arc's
            // lowest point.
            int pieces = detailed ? 10 : 2;
            foreach (float z in new[] { -.235f, .235f })
            {
                for (int i = 0; i < pieces; i++)
                {
                    float x0 = Mathf.Lerp(-.5f, .42f, (float)i / pieces);
                    float x1 = Mathf.Lerp(-.5f, .42f, (i + 1f) / pieces);
                    if (!detailed)
                    {
                        x0 = i == 0 ? -.5f : -.04f;
                        x1 = i == 0 ? -.04f : .42f;
                    }

                    Vector3 a = f.P(x0, RockerY(x0) + .025f, z);
                    Vector3 b = f.P(x1, RockerY(x1) + .025f, z);
                    // Each piece overruns its ends by 0.006 so the joints between pieces don't
                    // open.
                    Vector3 overlap = (b - a).normalized * .006f;
                    m.Beam(a - overlap, b + overlap, .028f, .05f, Vector3.up, BoxFace.None);
                }
            }

            if (!detailed)
            {
                // Coarse: two side frames, a seat slab, one back panel and two arms.
                Block(m, f, -.24f, .27f, .05f, .45f, -.255f, -.215f, wood * .9f, Surface.StainedWood, .6f);
                Block(m, f, -.24f, .27f, .05f, .45f, .215f, .255f, wood * .9f, Surface.StainedWood, .6f);
                Block(m, f, -.24f, .27f, .42f, .45f, -.235f, .235f, wood, Surface.StainedWood, .6f);
                m.Use(wood, Surface.StainedWood, .6f);
                m.Beam(f.P(BackX(.45f), .45f, 0f), f.P(BackX(1.06f), 1.06f, 0f), .48f, .04f, backFace, BoxFace.None);
                foreach (float z in new[] { -.27f, .27f })
                {
                    m.Beam(f.P(BackX(.65f), .65f, z), f.P(.32f, .64f, z), .07f, .025f, Vector3.up, BoxFace.None);
                }

                return;
            }

            foreach (float z in new[] { -.235f, .235f })
            {
                // A turned front leg, the back leg running on up into the back post, and a stretcher.
                float foot = RockerY(.2f) + .045f;
                // The front leg's turning profile uses heights 0–0.6 rescaled to run from the
                // rocker top up to the 0.64 m arm height.
                List<Vector2> profile = new List<Vector2>();
                foreach (var (radius, height) in new[] { (.02f, 0f), (.022f, .12f), (.017f, .2f), (.025f, .25f), (.017f, .3f), (.02f, .4f), (.021f, .5f), (.016f, .6f) })
                {
                    profile.Add(new Vector2(radius, foot + height * (.64f - foot) / .6f));
                }

                m.Use(wood * .9f, Surface.StainedWood, .6f);
                Lathe(m, f, .2f, z, profile, 8);
                // The back leg runs from the rocker up to the seat, then on up as the back post to
                // the crest.
                m.Cylinder(f.P(-.2f, RockerY(-.2f) + .04f, z), f.P(BackX(.42f), .42f, z), .021f, 8, true, false);
                m.Cylinder(f.P(BackX(.42f), .42f, z), f.P(BackX(1.06f), 1.06f, z), .021f, 8, true, false);
                m.Cylinder(f.P(-.2f, .2f, z), f.P(.2f, .2f, z), .012f, 6, true, false);
                m.Use(wood, Surface.StainedWood, .6f);
                // Each arm flares out to 1.12 times the leg spacing at its front end.
                m.Beam(f.P(BackX(.65f), .66f, z), f.P(.31f, .64f, z * 1.12f), .07f, .025f, Vector3.up, BoxFace.None);
            }

            m.Use(wood * .9f, Surface.StainedWood, .6f);
            // The front stretcher, the seat frame, the seat board and a rounded front edge.
            m.Cylinder(f.P(.2f, .22f, -.235f), f.P(.2f, .22f, .235f), .012f, 6, true, false);
            Block(m, f, -.24f, .25f, .37f, .42f, -.235f, .235f, wood * .9f, Surface.StainedWood, .6f);
            Block(m, f, -.25f, .26f, .42f, .445f, -.25f, .25f, wood, Surface.StainedWood, .6f);
            m.Use(wood, Surface.StainedWood, .6f);
            m.Cylinder(f.P(.26f, .432f, -.25f), f.P(.26f, .432f, .25f), .013f, 6, true, true);
            m.Beam(f.P(BackX(.52f), .52f, -.235f), f.P(BackX(.52f), .52f, .235f), .05f, .025f, backFace, BoxFace.None);
            // Five spindles rise from the low back rail to just under the bowed crest.
            foreach (float z in new[] { -.16f, -.08f, 0f, .08f, .16f })
            {
                m.Cylinder(f.P(BackX(.54f), .54f, z), f.P(CrestX(z), CrestY(z) - .03f, z), .011f, 6, true, false);
            }

            // The crest is six overlapping pieces following the bow.
            for (int i = 0; i < 6; i++)
            {
                float z0 = Mathf.Lerp(-.265f, .265f, i / 6f);
                float z1 = Mathf.Lerp(-.265f, .265f, (i + 1) / 6f);
                Vector3 a = f.P(CrestX(z0), CrestY(z0), z0);
                Vector3 b = f.P(CrestX(z1), CrestY(z1), z1);
                Vector3 overlap = (b - a).normalized * .004f;
                m.Beam(a - overlap, b + overlap, .075f, .03f, backFace, BoxFace.None);
            }

            // The cushion is drawn only when cushionColor is a valid triplet.
            if (cushion == null)
            {
                return;
            }

            m.Use(cushion.Value, Surface.Paint, 0f);
            // The cushion sits on the seat board's top at 0.445.
            Pillow(m, f, -.22f, .25f, .21f, .445f, .055f);
        }

        /// A soft cushion with rounded corners lying on a seat at height y.
        static void Pillow(BuildingMesh m, Frame f, float x0, float x1, float halfZ, float y, float thickness)
        {
            (float Spread, float Rise)[] profile = { (1f, 0f), (1.01f, .45f), (.95f, .8f), (.75f, .97f), (.4f, 1f), (0f, 1f) };
            // Twenty points round a squared-off oval: raising cos and sin to the power 0.35 pushes
            // them toward the corners, so cos 45° ≈ 0.707 becomes about 0.886.
            Vector3[,] grid = new Vector3[20, profile.Length];
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI * 2f / 20f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                float sx = Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), .35f);
                float sz = Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), .35f);
                for (int k = 0; k < profile.Length; k++)
                {
                    // The profile bulges 1% past the footprint at 45% height and closes to the
                    // centre at the top. The bottom is left open on the seat.
                    var (spread, rise) = profile[k];
                    grid[i, k] = f.P((x0 + x1) / 2f + (x1 - x0) / 2f * sx * spread, y + thickness * rise, halfZ * sz * spread);
                }
            }

            // wrapI closes the ring of points round the cushion.
            Sheet(m, grid, null, Vector3.up, true);
        }

        /// A wheelbarrow: a pressed tray on a frame, two handles and one wheel in front.
        static void Wheelbarrow(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Vector3 Handle(float t, float side)
            {
                // t runs from the axle end (x 0.71, low and close together) to the grips (x −0.86,
                // 0.52 m up, 0.29 m out).
                return f.P(Mathf.Lerp(.71f, -.86f, t), Mathf.Lerp(.2f, .52f, t), side * Mathf.Lerp(.07f, .29f, t));
            }

            Vector3[] Outline(float x0, float x1, float halfZ, float y, int count)
            {
                Vector3[] ring = new Vector3[count];
                for (int i = 0; i < count; i++)
                {
                    float angle = i * Mathf.PI * 2f / count;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    // The square-root exponent makes a rounded rectangle. Every outline is shifted
                    // 0.09 m forward.
                    float sx = Mathf.Sign(cos) * Mathf.Sqrt(Mathf.Abs(cos));
                    float sz = Mathf.Sign(sin) * Mathf.Sqrt(Mathf.Abs(sin));
                    ring[i] = f.P((x0 + x1) / 2f + (x1 - x0) / 2f * sx + .09f, y, halfZ * sz);
                }

                return ring;
            }

            Color tray = prop.Color ?? new Color(.36f, .46f, .4f);
            Color inside = new Color(.34f, .25f, .19f);
            Color iron = new Color(.28f, .28f, .27f);
            m.TopY = f.Origin.y + .75f;
            m.Use(HandleWood, Surface.StainedWood, .7f);
            foreach (float side in new[] { -1f, 1f })
            {
                // In detail the wooden handle stops at 91%, leaving the last part to the grips.
                m.Beam(Handle(0f, side), Handle(detailed ? .91f : 1f, side), .04f, .05f, Vector3.up, BoxFace.None);
            }

            if (!detailed)
            {
                // Coarse: one tray block and a flat block for the wheel.
                Block(m, f, -.29f, .49f, .45f, .72f, -.3f, .3f, tray, Surface.Metal, .9f);
                Block(m, f, .71f - .2f, .71f + .2f, 0f, .4f, -.04f, .04f, Tyre, Surface.Paint, .3f);
                return;
            }

            // Three nested outlines: the tray floor at 0.43, a middle ring at 0.6 and the lip at
            // 0.73, each larger than the last.
            Vector3[][] rims = { Outline(-.24f, .1f, .18f, .43f, 20), Outline(-.36f, .33f, .27f, .6f, 20), Outline(-.43f, .47f, .32f, .73f, 20) };
            Vector3[,] grid = new Vector3[20, rims.Length];
            for (int i = 0; i < 20; i++)
            {
                for (int k = 0; k < rims.Length; k++)
                {
                    grid[i, k] = rims[k][i];
                }
            }

            m.Use(tray, Surface.Metal, .9f);
            // The tray's walls are one wrapped sheet, tray paint on the side its normals favour
            // and `inside` on the other.
            Sheet(m, grid, inside, default, true);
            // The floor is drawn twice, facing down in tray paint and up in the inside colour.
            m.Face(rims[0], Vector3.down, f.F);
            m.Use(inside, Surface.Metal, .9f);
            m.Face(rims[0], Vector3.up, f.F);
            m.Use(tray, Surface.Metal, .9f);
            // The first point is repeated so the lip tube closes its loop.
            List<Vector3> lip = new List<Vector3>(rims[2]) { rims[2][0] };
            Tube(m, lip, .013f, 6);
            m.Use(iron, Surface.Metal, .8f);
            foreach (float side in new[] { -1f, 1f })
            {
                // Iron stays run from the handles to under the tray.
                m.Beam(Handle(.33f, side), f.P(.22f, .43f, side * .16f), .025f, .012f, f.F, BoxFace.None);
            }

            foreach (float side in new[] { -1f, 1f })
            {
                // Each leg runs from the handle down to a short runner on the ground.
                Vector3 top = Handle(.585f, side);
                Vector3 foot = f.P(-.26f, .012f, side * .24f);
                m.Beam(top, foot, .03f, .012f, f.F, BoxFace.None);
                m.Beam(f.P(-.36f, .012f, side * .24f), f.P(-.16f, .012f, side * .24f), .03f, .024f, Vector3.up, BoxFace.None);
            }

            m.Use(new Color(.15f, .13f, .12f), Surface.Paint, .3f);
            foreach (float side in new[] { -1f, 1f })
            {
                // Grips cover the last 11% of each handle, overlapping where the wood stops.
                m.Cylinder(Handle(.89f, side), Handle(1f, side), .022f, 8, true, false);
            }

            m.Use(Tyre, Surface.Paint, .3f);
            List<Vector3> tyre = new List<Vector3>();
            // The tyre is a tube round 19 points whose first and last coincide, which closes the
            // ring.
            for (int i = 0; i <= 18; i++)
            {
                float angle = i * Mathf.PI * 2f / 18f;
                tyre.Add(f.P(.71f + .16f * Mathf.Cos(angle), .2f + .16f * Mathf.Sin(angle), 0f));
            }

            Tube(m, tyre, .04f, 8);
            m.Use(new Color(.62f, .17f, .12f), Surface.Metal, .6f);
            // A red wheel disc and an axle through it.
            m.Cylinder(f.P(.71f, .2f, -.025f), f.P(.71f, .2f, .025f), .14f, 14, true, true);
            m.Use(iron, Surface.Metal, .6f);
            m.Cylinder(f.P(.71f, .2f, -.08f), f.P(.71f, .2f, .08f), .012f, 6, true, true);
        }

        // --- Gates ---

        /// The gate's leaf count, the first leaf's start, each leaf's width and the gap between two leaves.
        static (int Leaves, float Start, float LeafWidth, float Gap) GateLayout(SiteProp prop)
        {
            float length = GateLength(prop);
            // A gate of 1.8 m or more defaults to two leaves; "leaves" is rounded and kept at one
            // or two.
            int leaves = Mathf.Clamp(Mathf.RoundToInt(prop.Get("leaves", length >= 1.8f ? 2f : 1f)), 1, 2);
            float half = length / 2f;
            // The leaves span between the inner faces of the posts with 0.012 clearance at each
            // end.
            float start = -half + GatePost + .012f;
            float end = half - GatePost - .012f;
            float gap = leaves == 2 ? .016f : 0f;
            // Two leaves share the span minus a 0.016 gap. At 2.4 m: start −1.048, end 1.048, each
            // leaf (2.096 − 0.016)/2 = 1.04 m.
            return (leaves, start, (end - start - gap) / leaves, gap);
        }

        /// Where each leaf of a wooden gate hinges, and which way it opens.
        public static GateLeaf[] GateLeaves(SiteProp prop, Func<float, float, float> groundY)
        {
            if (prop.Type != "wooden-gate")
            {
                // Only wooden gates have leaves; anything else throws.
                throw new ArgumentException("Props: GateLeaves is for wooden gates; " + prop.Id + " is a " + prop.Type + ".");
            }

            // Uses the same frame as Begin, so the hinges line up with the drawn gate.
            Frame f = PropFrame(prop, groundY);
            var (count, start, width, gap) = GateLayout(prop);
            // +1 when the gate's origin lies on the +S side of the site origin, −1 otherwise.
            float open = Vector3.Dot(f.Origin - SiteFrame.ToUnity(0f, f.Origin.y, 0f), f.S) >= 0f ? 1f : -1f;
            // On the +S side the hinge is the outer face of the iron straps (0.026 + 0.015 + 0.006
            // = 0.047). On the other side it is the front face of the boards at −0.011. In both
            // cases the hinge is on the face the leaf swings toward.
            float hingeZ = open > 0f ? .026f + .015f + .006f : -.011f;
            GateLeaf[] leaves = new GateLeaf[count];
            for (int i = 0; i < count; i++)
            {
                float x = start + i * (width + gap);
                // The first leaf hinges at its start edge. The second hinges at its far edge with
                // the opposite sign, so a pair opens like double doors.
                leaves[i] = i == 0 ? new GateLeaf(f.P(x, 0f, hingeZ), open) : new GateLeaf(f.P(x + width, 0f, hingeZ), -open);
            }

            return leaves;
        }

        /// A wooden gate with its posts in `m` and each leaf in its own mesh, so the leaves can swing.
        public static void AddGate(BuildingMesh m, BuildingMesh[] leaves, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            if (prop.Type != "wooden-gate")
            {
                throw new ArgumentException("Props: AddGate draws wooden gates; " + prop.Id + " is a " + prop.Type + ".");
            }

            int count = GateLayout(prop).Leaves;
            // The caller must pass exactly one leaf mesh per leaf from GateLayout, or the call
            // throws.
            if (leaves == null || leaves.Length != count)
            {
                throw new ArgumentException($"Props: the gate {prop.Id} has {count} leaves, but AddGate was given {leaves?.Length ?? 0} leaf meshes.");
            }

            // Every leaf mesh is reset with the same frame and seed as the post mesh, so leaf
            // parts line up with the posts.
            Frame f = Begin(m, prop, groundY);
            foreach (BuildingMesh leaf in leaves)
            {
                Begin(leaf, prop, groundY);
            }

            WoodenGate(m, f, prop, detailed, leaves);
        }

        static void WoodenGate(BuildingMesh m, Frame f, SiteProp prop, bool detailed, BuildingMesh[] leafMeshes = null)
        {
            float length = GateLength(prop);
            // The gate height defaults to 1 m and is kept in 0.6–1.8 m.
            float height = Mathf.Clamp(prop.Get("heightMeters", 1f), .6f, 1.8f);
            var (count, start, width, gap) = GateLayout(prop);
            Color wood = prop.Color ?? new Color(.62f, .6f, .56f);
            Color iron = new Color(.16f, .14f, .13f);
            float half = length / 2f;
            // Allows for the post caps 0.12–0.15 above the gate height.
            m.TopY = f.Origin.y + height + .15f;
            // The post centres sit half a post in from each end, and the posts are sunk 0.4 m into
            // the ground.
            foreach (float x in new[] { -half + .07f, half - .07f })
            {
                if (detailed)
                {
                    m.Use(wood * .85f, Surface.StainedWood, .8f);
                    m.Beam(f.P(x, -.4f, 0f), f.P(x, height + .12f, 0f), GatePost, GatePost, f.S, BoxFace.None);
                    Block(m, f, x - .085f, x + .085f, height + .12f, height + .15f, -.085f, .085f, wood * .75f, Surface.StainedWood, .8f);
                }
                else
                {
                    Block(m, f, x - .07f, x + .07f, -.4f, height + .12f, -.07f, .07f, wood * .85f, Surface.StainedWood, .8f);
                }
            }

            // Masked to a non-negative seed.
            System.Random random = new System.Random((int)BuildingDesigns.Hash(prop.Id) & int.MaxValue);
            // The post mesh is remembered; when leaf meshes are given, m is rebound to each leaf
            // in turn, and each leaf's top is copied from the posts. When Add calls this without
            // leaf meshes, everything goes into the one mesh.
            BuildingMesh posts = m;
            for (int i = 0; i < count; i++)
            {
                if (leafMeshes != null)
                {
                    m = leafMeshes[i];
                    m.TopY = posts.TopY;
                }

                float x0 = start + i * (width + gap);
                float x1 = x0 + width;
                bool first = i == 0;
                if (!detailed)
                {
                    // The coarse leaf is one slab from the board front (−0.011) to the ledger back
                    // (0.041).
                    Block(m, f, x0, x1, .07f, height, -.011f, .041f, wood * .9f, Surface.StainedWood, .8f);
                    continue;
                }

                // Boards are about 0.13 m wide, at least three, with 0.012 gaps: a 1.04 m leaf
                // gets 8 boards of (1.04 − 0.084)/8 ≈ 0.12 m.
                int boards = Mathf.Max(3, Mathf.RoundToInt(width / .13f));
                float board = (width - (boards - 1) * .012f) / boards;
                for (int k = 0; k < boards; k++)
                {
                    float x = x0 + board / 2f + k * (board + .012f);
                    float shade = .88f + .16f * (float)random.NextDouble();
                    // Each board's shade and top vary slightly, its top dropping by up to 2 cm.
                    float top = height - .02f * (float)random.NextDouble();
                    m.Use(wood * shade, Surface.StainedWood, .8f);
                    m.Beam(f.P(x, .07f, 0f), f.P(x, top, 0f), board, GateBoard, f.S, BoxFace.None);
                }

                // Ledgers and a brace on the back, then the iron straps and latch.
                float z = .026f;
                // Ledgers sit 0.2 m up and 0.18 below the top, behind the boards.
                float low = .2f;
                float high = height - .18f;
                m.Use(wood * .92f, Surface.StainedWood, .8f);
                m.Beam(f.P(x0 + .02f, low, z), f.P(x1 - .02f, low, z), .09f, GateLedgeDepth, f.S, BoxFace.None);
                m.Beam(f.P(x0 + .02f, high, z), f.P(x1 - .02f, high, z), .09f, GateLedgeDepth, f.S, BoxFace.None);
                // The brace climbs from the hinge side at the low ledger to the free side at the
                // high one.
                float braceFrom = first ? x0 + .07f : x1 - .07f;
                float braceTo = first ? x1 - .07f : x0 + .07f;
                m.Beam(f.P(braceFrom, low + .045f, z), f.P(braceTo, high - .045f, z), .08f, .025f, f.S, BoxFace.None);
                float strap = Mathf.Min(.38f, width * .4f);
                foreach (float y in new[] { low, high })
                {
                    // Straps start 0.01 past the hinge edge and run 0.38 m or 40% of the leaf,
                    // whichever is shorter.
                    float s0 = first ? x0 - .01f : x1 - strap;
                    float s1 = first ? x0 + strap : x1 + .01f;
                    Block(m, f, s0, s1, y - .022f, y + .022f, z + .015f, z + .015f + .006f, iron, Surface.Metal, .7f);
                }

                // The latch goes on the last leaf's free edge: x1 on a single leaf, x0 of the
                // second leaf where the pair meets.
                if (i == count - 1)
                {
                    float latch = first ? x1 : x0;
                    Block(m, f, latch - .06f, latch + .06f, high - .03f, high + .03f, z + .015f, z + .015f + .012f, iron, Surface.Metal, .7f);
                }
            }
        }

        // --- Footprints ---

        /// A prop's length and width on the ground.
        public static (float, float) Size(SiteProp prop)
        {
            // Returns the length along F and the width along S. The defaults and clamps match the
            // builders' own, so a 1.2 m water tank gives 2.4 × 2.4 and a trailer adds 1.2 m for
            // its drawbar. Types not listed, such as lean-to or warning-sign, get 2 × 2.
            switch (prop.Type)
            {
                case "pickup": return (5.8f, 2f);
                case "car": return (4.7f, 1.85f);
                case "suv": return (4.8f, 1.95f);
                case "utv": return (3f, 1.55f);
                case "tractor": return (prop.Flag("loader") ? 4.3f : 3.4f, 1.9f);
                case "mower": return (1.9f, 1.25f);
                // The trailer deck plus room for its drawbar.
                case "trailer": return (prop.Get("lengthMeters", 4.5f) + 1.2f, prop.Get("widthMeters", 2f));
                case "forklift": return (2.6f, 1.2f);
                case "container": return (prop.Get("lengthMeters", 6.06f), prop.Get("widthMeters", 2.44f));
                case "bins": return (prop.Get("columns", 3f) * 1.2f, prop.Get("rows", 2f) * 1.05f);
                case "house": return (prop.Get("lengthMeters", 11f), prop.Get("widthMeters", 8f));
                case "crosstrek": return (4.48f, 1.8f);
                case "ridgeline": return (5.33f, 2f);
                case "prius": return (4.575f, 1.76f);
                case "ranger-ev": return (2.79f, 1.47f);
                case "fusion": return (4.84f, 1.83f);
                case "charger-post": return (.3f, .3f);
                case "water-tank": return (2f * prop.Get("radiusMeters", 1.2f), 2f * prop.Get("radiusMeters", 1.2f));
                case "ibc-tote": return (1.2f, 1f);
                case "equipment-skid": return (1.4f, .9f);
                case "sign": return (.12f, prop.Get("widthMeters", .45f));
                case "portable-toilet": return (1.17f, 1.12f);
                case "clothesline": return (ClotheslineSpan(prop) + .3f, 1f);
                // 1.8 pot diameters, so the spreading leaves fit inside.
                case "potted-plant": return (1.8f * PotDiameter(prop), 1.8f * PotDiameter(prop));
                case "garden-hose": return (1.3f, 1.1f);
                case "bench": return (.62f, BenchLength(prop) + .1f);
                // The surfboard's reach along the ground from wall to tail, plus 0.17 m.
                case "surfboard": return (SurfboardLength(prop) * Mathf.Sin(SurfboardLean(prop)) + .17f, prop.Get("widthMeters", .56f) + .04f);
                case "rocking-chair": return (1.05f, .64f);
                case "wheelbarrow": return (1.85f, .7f);
                case "wooden-gate": return (GateLength(prop), .18f);
                case "slippers": return (.3f, .4f);
                case "gazebo": return (3.66f, 3.66f);
                default: return (2f, 2f);
            }
        }

        // --- Walk-in shapes ---

        /// One gate leaf's hinge on its post face and the side it opens toward.
        public readonly struct GateLeaf
        {
            /// <summary>
            /// The hinge in world space at the frame's ground height, on the face the leaf swings
            /// toward.
            /// </summary>
            public readonly Vector3 Hinge;
            /// <summary>
            /// +1 or −1: the side, relative to the gate frame's S, toward which this leaf opens.
            /// </summary>
            public readonly float OpenSign;

            public GateLeaf(Vector3 hinge, float openSign)
            {
                Hinge = hinge;
                OpenSign = openSign;
            }
        }

        /// A shape that can be walked into: wall footprints, a floor at a height, and a roof outline with its
        /// eave and apex heights.
        public sealed class WalkIn
        {
            /// <summary>
            /// Wall outlines as closed polygons in metres, in the shape's own plane.
            /// </summary>
            public readonly Vector2[][] Walls;
            public readonly Vector2[] Floor;
            /// <summary>
            /// The height of the walkable floor above the shape's base.
            /// </summary>
            public readonly float FloorHeight;
            public readonly WalkMaterial FloorMaterial;
            /// The roof outline; empty when there is none.
            public readonly Vector2[] Roof;
            /// <summary>
            /// The eave and apex heights of the roof outline. Frame-built shapes use the clear
            /// height for both.
            /// </summary>
            public readonly float RoofEave;
            public readonly float RoofApex;

            public WalkIn(Vector2[][] walls, Vector2[] floor, float floorHeight, WalkMaterial floorMaterial, Vector2[] roof = null, float roofEave = 0, float roofApex = 0)
            {
                Walls = walls;
                Floor = floor;
                FloorHeight = floorHeight;
                FloorMaterial = floorMaterial;
                // A null roof becomes an empty array, so readers can test its length instead of
                // checking for null.
                Roof = roof ?? System.Array.Empty<Vector2>();
                RoofEave = roofEave;
                RoofApex = roofApex;
            }
        }

        public static WalkIn WalkInShape(SiteProp prop)
        {
            // A null prop gives null through the null-conditional, as does any other model.
            return prop?.Model == "octagon-gazebo" ? OctagonGazebo : null;
        }

        /// An octagonal gazebo: seven wall panels with the eighth side open, a post at each corner, a wooden
        /// floor and an octagonal roof.
        static WalkIn BuildOctagonGazebo()
        {
            Vector2 Turn(float degrees, float x, float y)
            {
                // Rotates (x, y) counterclockwise by the given degrees.
                float a = degrees * Mathf.Deg2Rad;
                return new Vector2(x * Mathf.Cos(a) - y * Mathf.Sin(a), x * Mathf.Sin(a) + y * Mathf.Cos(a));
            }

            // The half-length of an octagon side per unit of apothem: at 1.6 the half-side is
            // about 0.663.
            float slope = Mathf.Tan(22.5f * Mathf.Deg2Rad);
            List<Vector2[]> walls = new List<Vector2[]>();
            // Panels on sides 1 through 7; side 0 (pointing along +x) stays open as the way in.
            // Each panel runs from apothem 1.6 to 1.68, so it is 8 cm thick.
            for (int i = 1; i < 8; i++)
            {
                float a = 45f * i;
                walls.Add(new[] { Turn(a, 1.6f, -1.6f * slope), Turn(a, 1.68f, -1.68f * slope), Turn(a, 1.68f, 1.68f * slope), Turn(a, 1.6f, 1.6f * slope) });
            }

            // Posts 13 cm square at the eight corners (22.5° + 45°·i), just outside the panels.
            for (int i = 0; i < 8; i++)
            {
                float a = 22.5f + 45f * i;
                walls.Add(new[] { Turn(a, 1.688f, -.065f), Turn(a, 1.688f + .13f, -.065f), Turn(a, 1.688f + .13f, .065f), Turn(a, 1.688f, .065f) });
            }

            Vector2[] floor = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                float inner = 22.5f + 45f * i;
                // Corner radius = apothem / cos 22.5°, so the floor's flat sides sit 1.83 m out
                // (corners about 1.98 m).
                floor[i] = Turn(inner, 1.83f / Mathf.Cos(22.5f * Mathf.Deg2Rad), 0);
            }

            Vector2[] roof = new Vector2[8];
            for (int i = 0; i < 8; i++)
            {
                // The roof outline is the same octagon at a 1.92 m apothem, overhanging the floor.
                roof[i] = Turn(22.5f + 45f * i, 1.92f / Mathf.Cos(22.5f * Mathf.Deg2Rad), 0);
            }

            // A wooden floor 0.075 m up; eave 2.45 m, apex 3.4 m.
            return new WalkIn(walls.ToArray(), floor, .075f, WalkMaterial.Wood, roof, 2.45f, 3.4f);
        }

        public static WalkIn WalkInShape(Torlavex.Play.Decor.Entry entry)
        {
            // A null entry gives null.
            if (entry is null)
            {
                return null;
            }

            if (entry.Id == "gazebo")
            {
                return OctagonGazebo;
            }

            if (entry.Id == "hale")
            {
                return Hale;
            }

            // Other frames qualify only with a clear height, legs and an outline, and the
            // clearance must reach StandingRoomCm.
            if (entry.ClearCm is int clear && entry.LegsCm != null && entry.OutlineCm != null && clear >= StandingRoomCm)
            {
                // The clear height in centimetres becomes metres: 180 cm gives 1.8 m.
                return FrameWalkIn(entry.LegsCm, entry.OutlineCm, clear / 100f);
            }

            return null;
        }

        /// A walk-in from a decor frame measured in centimetres: its legs as walls, its outline as the roof.
        static WalkIn FrameWalkIn(int[][][] legs, int[][] outline, float room)
        {
            Vector2 Corner(int[] corner)
            {
                // Reads index 1 as x and index 0 as y, and converts centimetres to metres.
                return new Vector2(corner[1] / 100f, corner[0] / 100f);
            }

            // Legs become walls and the outline becomes the roof. The floor is empty at height 0
            // on path material, and eave and apex both equal the clear height.
            return new WalkIn(System.Array.ConvertAll(legs, leg => System.Array.ConvertAll<int[], Vector2>(leg, Corner)), System.Array.Empty<Vector2>(), 0f, WalkMaterial.Path, System.Array.ConvertAll<int[], Vector2>(outline, Corner), room, room);
        }

        /// The hale: two end walls and two door posts on a raised stone floor, under a roof.
        static WalkIn BuildHale()
        {
            // P swaps its arguments, so u runs along Vector2.y and v along x.
            Vector2 P(float u, float v) => new Vector2(v, u);
            Vector2[] Box(float u0, float u1, float v0, float v1) => new[] { P(u0, v0), P(u1, v0), P(u1, v1), P(u0, v1) };
            // Two end walls between u 1.15 and 1.92 across the full v width, and two 14 cm door
            // posts near v ±1.
            return new WalkIn(new[]
            {
                Box(1.15f, 1.92f, -1.44f, 1.44f),
                Box(-1.92f, -1.15f, -1.44f, 1.44f),
                Box(-.07f, .07f, .93f, 1.07f), Box(-.07f, .07f, -1.07f, -.93f),
            }, Box(-1.69f, 1.69f, -1.38f, 1.38f), .19f, WalkMaterial.Stone, Box(-1.15f, 1.15f, -1.44f, 1.44f), 1.84f, 2.88f);
        }

        // --- Parts ---
        static void Block(BuildingMesh m, Frame f, float x0, float x1, float y0, float y1, float z0, float z1, Color paint, Surface surface, float weathering = -1f)
        {
            // The block is aligned to the frame and given by its ranges along F, up and S.
            m.Use(paint, surface, weathering);
            // Raises the mesh's top to this block's top if it is higher; it never lowers it.
            m.TopY = Mathf.Max(m.TopY, f.Origin.y + y1);
            // Box takes the centre and three half-extent vectors along F, up and S.
            m.Box(f.P((x0 + x1) / 2f, (y0 + y1) / 2f, (z0 + z1) / 2f), f.F * (x1 - x0) / 2f, Vector3.up * (y1 - y0) / 2f, f.S * (z1 - z0) / 2f);
        }

        static void Wheel(BuildingMesh m, Frame f, float x, float z, float radius, float width, Color rim, bool detailed)
        {
            m.Use(Tyre, Surface.Paint, .3f);
            // The wheel's centre is one radius up, so the tyre touches the frame's ground.
            Vector3 centre = f.P(x, radius, z);
            // The half-width points toward the wheel's own side of the centreline, so the hub
            // below goes on the outer face; z 0 counts as the + side.
            Vector3 half = f.S * (width / 2f) * Mathf.Sign(z == 0 ? 1 : z);
            m.Cylinder(centre - half, centre + half, radius, detailed ? 12 : 6, true, true);
            if (!detailed)
            {
                return;
            }

            m.Use(rim, Surface.Metal, .3f);
            // The hub sticks out 8% of the half-width past the tyre.
            m.Cylinder(centre + half, centre + half * 1.08f, radius * .55f, 10, true, false);   // the hub proud
        }

        static Frame PropFrame(SiteProp prop, Func<float, float, float> groundY)
        {
            // The origin sits at the ground under the prop's position plus floorMeters, with F
            // from the heading.
            return new Frame(prop.Position, prop.Heading, groundY(prop.Position.x, prop.Position.y) + prop.Get("floorMeters", 0f));
        }

        static Frame Begin(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY)
        {
            // Resets the per-prop mesh state that builders rely on before any part is drawn.
            Frame f = PropFrame(prop, groundY);
            float y = f.Origin.y;
            m.GroundY = y;
            m.TopY = y;
            // Hash modulo 997, divided by 997, gives a seed in [0, 1) that stays the same for the
            // same Id.
            m.Seed = (BuildingDesigns.Hash(prop.Id) % 997u) / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            // The default weathering; builders pass their own to Use.
            m.Weathering = .3f;
            return f;
        }

        /// Adds the mesh for one prop by its type; unknown types add nothing.
        public static void Add(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            // Types with no case still reset the mesh through Begin but add no geometry.
            Frame f = Begin(m, prop, groundY);
            switch (prop.Type)
            {
                case "pickup":
                    Vehicle(m, f, prop, 5.8f, 2f, 1.9f, .1f, .55f, true, detailed);
                    break;
                case "car":
                    Vehicle(m, f, prop, 4.7f, 1.85f, 1.45f, .25f, .8f, false, detailed);
                    break;
                case "suv":
                    Vehicle(m, f, prop, 4.8f, 1.95f, 1.75f, .1f, .72f, false, detailed);
                    break;
                case "utv":
                    Utv(m, f, prop, detailed);
                    break;
                case "tractor":
                    Tractor(m, f, prop, detailed);
                    break;
                case "mower":
                    Mower(m, f, prop, detailed);
                    break;
                case "trailer":
                    Trailer(m, f, prop, detailed);
                    break;
                case "forklift":
                    Forklift(m, f, prop, detailed);
                    break;
                case "container":
                    // Container, house, lean-to and nursery sample the ground themselves and don't
                    // use the frame.
                    ContainerProp(m, prop, groundY, detailed);
                    break;
                case "bins":
                    Bins(m, f, prop, detailed);
                    break;
                case "house":
                    House(m, prop, groundY, detailed);
                    break;
                case "crosstrek":
                    Vehicle(m, f, prop, 4.48f, 1.8f, 1.55f, .12f, .74f, false, detailed);
                    // The rails use the same dimensions as the body call above, so they sit on its
                    // roof.
                    RoofRails(m, f, 4.48f, 1.8f, 1.55f, .12f, .74f, detailed);
                    break;
                case "ridgeline":
                    Vehicle(m, f, prop, 5.33f, 2f, 1.8f, .3f, .72f, true, detailed);
                    break;
                case "prius":
                    Vehicle(m, f, prop, 4.575f, 1.76f, 1.47f, .2f, .76f, false, detailed);
                    break;
                case "ranger-ev":
                    Utv(m, f, prop, detailed);
                    break;
                case "fusion":
                    Vehicle(m, f, prop, 4.84f, 1.83f, 1.45f, .22f, .76f, false, detailed);
                    break;
                case "charger-post":
                    ChargerPost(m, f, detailed);
                    break;
                case "water-tank":
                    WaterTank(m, f, prop, detailed);
                    break;
                case "ibc-tote":
                    Tote(m, f, detailed);
                    break;
                case "equipment-skid":
                    Skid(m, f, prop, detailed);
                    break;
                case "sign":
                    Sign(m, f, prop, detailed);
                    break;
                case "portable-toilet":
                    PortableToilet(m, f, prop, detailed);
                    break;
                case "lean-to":
                    LeanTo(m, prop, groundY, detailed);
                    break;
                case "nursery-benches":
                    Nursery(m, prop, groundY, detailed);
                    break;
                case "warning-sign":
                    WarningSign(m, f, prop, detailed);
                    break;
                case "prohibition-sign":
                    ProhibitionSign(m, f, prop, detailed);
                    break;
                case "marker-post":
                    MarkerPost(m, f, prop, detailed);
                    break;
                case "root-plate":
                    RootPlate(m, f, prop, detailed);
                    break;
                case "clothesline":
                    Clothesline(m, f, prop, groundY, detailed);
                    break;
                case "potted-plant":
                    PottedPlant(m, f, prop, detailed);
                    break;
                case "garden-hose":
                    GardenHose(m, f, prop, groundY, detailed);
                    break;
                case "bench":
                    Bench(m, f, prop, detailed);
                    break;
                case "surfboard":
                    Surfboard(m, f, prop, detailed);
                    break;
                case "rocking-chair":
                    RockingChair(m, f, prop, detailed);
                    break;
                case "wheelbarrow":
                    Wheelbarrow(m, f, prop, detailed);
                    break;
                case "wooden-gate":
                    WoodenGate(m, f, prop, detailed);
                    break;
            }
        }

        // --- Signs ---

        /// A point on a sign face: x out from the face, s across it, t up.
        static Vector3 OnFace(Frame f, float x, float s, float t)
        {
            // For someone facing the sign (looking back along −F), s grows to their right, which
            // is why s goes in as −z. Legends therefore read left to right.
            return f.P(x, t, -s);
        }

        /// A straight stroke `width` wide between two points on a sign face.
        static void Stroke(BuildingMesh m, Frame f, float x, Vector2 a, Vector2 b, float width)
        {
            // A zero-length stroke still draws a small square aligned across the face.
            Vector2 d = b - a;
            if (d.sqrMagnitude < 1e-10f)
            {
                d = Vector2.right;
            }

            // The rectangle runs half a stroke width past both ends, so polyline segments overlap
            // at their joints.
            Vector2 u = d.normalized * (width / 2f);
            Vector2 n = new Vector2(-u.y, u.x);
            Vector2 p0 = a - u - n;
            Vector2 p1 = b + u - n;
            Vector2 p2 = b + u + n;
            Vector2 p3 = a - u + n;
            m.Quad(OnFace(f, x, p0.x, p0.y), OnFace(f, x, p1.x, p1.y), OnFace(f, x, p2.x, p2.y), OnFace(f, x, p3.x, p3.y), f.F, Vector3.up);
        }

        /// Advance widths on the 4×6 cell (in cells).
        static float GlyphWidth(char c)
        {
            if (c == 'I')
            {
                return 1.6f;
            }

            return c == ' ' ? 2.6f : 4f;
        }

        /// A line of text `height` tall, centred across the face, whose middle sits at `middle`.
        static void Legend(BuildingMesh m, Frame f, float x, string text, float middle, float height)
        {
            // One cell is a sixth of the height, because glyphs are six cells tall. Strokes are
            // 15% of the height and letters are 1.4 cells apart.
            float cell = height / 6f;
            float gap = 1.4f;
            float stroke = height * .15f;
            // Starting at −gap removes the gap after the last letter. "NO" needs 4 + 1.4 + 4 = 9.4
            // cells.
            float advance = -gap;
            foreach (char c in text)
            {
                advance += GlyphWidth(c) + gap;
            }

            // Centres the line across the face: at 0.1 m tall, "NO" is about 0.157 m wide and
            // starts at −0.078.
            float left = -advance * cell / 2f;
            foreach (char c in text)
            {
                Vector2 origin = new Vector2(left, middle - height / 2f);
                if (Glyphs.TryGetValue(c, out float[][] strokes))
                {
                    foreach (float[] chain in strokes)
                    {
                        // Each chain is a polyline; consecutive pairs of coordinates make one
                        // stroke.
                        for (int i = 0; i + 3 < chain.Length; i += 2)
                        {
                            Stroke(m, f, x, origin + new Vector2(chain[i], chain[i + 1]) * cell, origin + new Vector2(chain[i + 2], chain[i + 3]) * cell, stroke);
                        }
                    }
                }
                else if (c != ' ')
                {
                    // Unmapped letters read as a dash.
                    Stroke(m, f, x, origin + new Vector2(0.5f, 3f) * cell, origin + new Vector2(3.5f, 3f) * cell, stroke);
                }

                // Moves to the next character by its width plus the gap, for mapped and dash
                // characters alike.
                left += (GlyphWidth(c) + gap) * cell;
            }
        }

        /// A yellow diamond on a post, with a black border and black legends on its face.
        static void WarningSign(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            // `side` is the diamond's edge length.
            float side = prop.Get("sizeMeters", .76f);
            float bottom = prop.Get("bottomMeters", 1.5f);
            // The half-diagonal of a square with edge `side`: 0.76 gives about 0.537.
            float d = side * .7071f;
            // The centre is one half-diagonal above bottomMeters, so the bottom corner sits at
            // that height; the defaults put the centre about 2.04 m up.
            float middle = bottom + d;

            // The post, the diamond panel, and its steel back.
            Vector3[] Panel(float x, float u)
            {
                // Corners top, right, bottom, left, with u as the half-diagonal, at distance x out
                // from the face.
                return new Vector3[] { OnFace(f, x, 0, middle + u), OnFace(f, x, u, middle), OnFace(f, x, 0, middle - u), OnFace(f, x, -u, middle) };
            }

            // The post stands behind the panel and stops 0.15 below the top corner.
            Block(m, f, -.068f, -.018f, -.5f, middle + d - .15f, -.025f, .025f, SignSteel, Surface.Metal, .35f);
            Vector2[] B = { new Vector2(0, d), new Vector2(d, 0), new Vector2(0, -d), new Vector2(-d, 0) };
            m.Use(SignYellow, Surface.Paint, .15f);
            // The yellow face at x 0 and a steel back 0.012 behind it; the coarse build stops
            // here.
            m.Face(Panel(0f, d), f.F, Vector3.up);
            m.Use(SignSteel, Surface.Metal, .3f);
            m.Face(Panel(-.012f, d), -f.F, Vector3.up);
            if (!detailed)
            {
                return;
            }

            Vector3[] front = Panel(0f, d);
            Vector3[] back = Panel(-.012f, d);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                // Each edge's normal points from the centre toward that edge's midpoint.
                Vector3 normal = OnFace(f, 0f, B[i].x + B[j].x, middle + B[i].y + B[j].y) - OnFace(f, 0f, 0, middle);
                m.Quad(front[i], front[j], back[j], back[i], normal, f.F);
            }

            // The border and the legends between.
            m.Use(SignBlack, Surface.Paint, .15f);
            // The border is the band between two insets of the diamond, laid 0.002 proud of the
            // face.
            Vector3[] outer = Panel(.002f, d - .025455598f);
            Vector3[] inner = Panel(.002f, d - .050911196f);
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                m.Quad(outer[i], outer[j], inner[j], inner[i], f.F, Vector3.up);
            }

            JArray legends = prop.Data["legend"] as JArray;
            // A missing or empty "legend" leaves the sign without text.
            if (legends == null || legends.Count == 0)
            {
                return;
            }

            float height = side * .13f;
            float gap = height * 1.45f;
            // The lines stack 1.45 heights apart, centred on the diamond's middle; two lines sit
            // half a step above and below it.
            for (int i = 0; i < legends.Count; i++)
            {
                // Null entries become empty lines, and text is upper-cased to match the glyph
                // table.
                Legend(m, f, .003f, ((string)legends[i] ?? "").ToUpperInvariant(), middle + (legends.Count - 1) * gap / 2f - i * gap, height);
            }
        }

        /// A white plate on a post with a red no-entry ring and bar, and two dark text lines beneath.
        static void ProhibitionSign(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            // The plate's width, height and top edge, with defaults 0.3, 0.45 and 2.1 m.
            float width = prop.Get("widthMeters", .3f);
            float height = prop.Get("heightMeters", .45f);
            float top = prop.Get("topMeters", 2.1f);
            Block(m, f, -.058f, -.014f, -.5f, top - .03f, -.022f, .022f, SignSteel, Surface.Metal, .4f);
            Block(m, f, -.012f, 0f, top - height, top, -width / 2f, width / 2f, SignSteel, Surface.Metal, .3f);
            m.Use(SignWhite, Surface.Paint, .2f);
            // The white face sits 0.001 in front of the steel plate.
            m.Quad(OnFace(f, .001f, -width / 2f, top - height), OnFace(f, .001f, width / 2f, top - height), OnFace(f, .001f, width / 2f, top), OnFace(f, .001f, -width / 2f, top), f.F, Vector3.up);
            if (!detailed)
            {
                return;
            }

            // The symbol's centre is 0.55 widths below the top. The ring's outer radius is 0.38 of
            // the width and its inner 0.3.
            Vector2 centre = new Vector2(0f, top - width * .55f);
            float outer = width * .38f;
            float inner = width * .3f;
            m.Use(SignRed, Surface.Paint, .2f);
            for (int i = 0; i < 20; i++)
            {
                float a0 = i * Mathf.PI * 2f / 20f;
                float a1 = (i + 1) * Mathf.PI * 2f / 20f;
                Vector2 d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                Vector2 d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                Vector2 p0 = centre + d0 * outer;
                Vector2 p1 = centre + d1 * outer;
                Vector2 p2 = centre + d1 * inner;
                Vector2 p3 = centre + d0 * inner;
                // Twenty quads make the ring, 0.002 proud of the face.
                m.Quad(OnFace(f, .002f, p0.x, p0.y), OnFace(f, .002f, p1.x, p1.y), OnFace(f, .002f, p2.x, p2.y), OnFace(f, .002f, p3.x, p3.y), f.F, Vector3.up);
            }

            // The bar runs from upper left to lower right and reaches just past the inner radius
            // into the ring. Its width equals the ring's thickness.
            Vector2 bar = new Vector2(.7071f, -.7071f) * (inner + .004f);
            Stroke(m, f, .003f, centre - bar, centre + bar, outer - inner);
            m.Use(new Color(.15f, .15f, .15f), Surface.Paint, .2f);
            // Two dark lines under the ring, 0.035 below it and 0.04 apart, the lower one shorter.
            float line = centre.y - outer - .035f;
            Stroke(m, f, .002f, new Vector2(-width * .33f, line), new Vector2(width * .33f, line), .02f);
            Stroke(m, f, .002f, new Vector2(-width * .26f, line - .04f), new Vector2(width * .26f, line - .04f), .02f);
        }

        /// A thin marker post with a coloured top; with no top, a plain steel tube.
        static void MarkerPost(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float height = prop.Get("heightMeters", 1.2f);
            // topMeters is the length of the coloured top, default 0.3.
            float sign = prop.Get("topMeters", 0.3f);
            if (sign <= 0f)
            {
                // A plain service post: the tube alone, every other attribute ignored.
                Block(m, f, -.025f, .025f, -.4f, height, -.025f, .025f, SignSteel, Surface.Metal, .45f);
                // The plain post is a 5 cm square tube sunk 0.4 m.
                return;
            }

            // With a top, the post is a thin blade 1.2 cm by 8 cm: grey below, and the prop's
            // colour (orange by default) on the top `sign` metres.
            Block(m, f, -.006f, .006f, -.4f, height - sign, -.04f, .04f, new Color(.62f, .63f, .62f), Surface.Paint, .45f);
            Block(m, f, -.006f, .006f, height - sign, height, -.04f, .04f, prop.Color ?? new Color(.96f, .47f, .08f), Surface.Paint, .25f);
        }

        // --- Hoses and hedges ---

        /// Splits a hose path into runs of about a metre each.
        public static List<(Vector2, Vector2)> HoseRuns(SiteProp hose)
        {
            // Fewer than two points give no runs.
            List<Vector2> pts = hose.Points("points");
            List<(Vector2, Vector2)> runs = new List<(Vector2, Vector2)>();
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // Each segment is split into equal parts of at most 1 m, at least one part: 2.3 m
                // gives three runs of about 0.77 m.
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(pts[i], pts[i + 1])));
                for (int k = 0; k < parts; k++)
                {
                    runs.Add((Vector2.Lerp(pts[i], pts[i + 1], (float)k / parts), Vector2.Lerp(pts[i], pts[i + 1], (float)(k + 1) / parts)));
                }
            }

            return runs;
        }

        /// One run of hose: a straight tube lying just above the ground between two points.
        public static void AddHose(BuildingMesh m, SiteProp hose, Vector2 from, Vector2 to, Func<float, float, float> groundY)
        {
            // radiusMeters is the tube radius, default 0.017.
            float height = hose.Get("radiusMeters", .017f);
            // Each end rests 0.03 m plus 0.8 of the radius above the ground under it, so the run
            // is a straight tube between two raised ends.
            float y0 = groundY(from.x, from.y) + .03f + height * .8f;
            float y1 = groundY(to.x, to.y) + .03f + height * .8f;
            // Sets the mesh state itself rather than going through Begin, with ground and top a
            // radius beyond the ends.
            m.GroundY = Mathf.Min(y0, y1) - height;
            m.TopY = Mathf.Max(y0, y1) + height;
            m.Seed = BuildingDesigns.Hash(hose.Id) % 997u / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            m.Use(hose.Color ?? new Color(.07f, .07f, .07f), Surface.Paint, .15f);
            // Site (x, y) points become Unity positions through SiteFrame.ToUnity, with the height
            // in between.
            m.Cylinder(SiteFrame.ToUnity(from.x, y0, from.y), SiteFrame.ToUnity(to.x, y1, to.y), height, 6, false, false);
        }

        /// Splits a hedge into runs of up to four metres each.
        public static List<(Vector2, Vector2)> HedgeRuns(SiteHedge hedge)
        {
            // Segments are split into equal parts of at most 4 m: a 9 m side gives three 3 m runs.
            List<(Vector2, Vector2)> runs = new List<(Vector2, Vector2)>();
            for (int i = 0; i + 1 < hedge.Points.Count; i++)
            {
                Vector2 a = hedge.Points[i];
                Vector2 b = hedge.Points[i + 1];
                int parts = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 4f));
                for (int k = 0; k < parts; k++)
                {
                    runs.Add((Vector2.Lerp(a, b, (float)k / parts), Vector2.Lerp(a, b, (float)(k + 1) / parts)));
                }
            }

            return runs;
        }

        /// One run of hedge: a clipped box, or in detail a staggered row of irregular bushes.
        public static void AddHedge(BuildingMesh m, SiteHedge hedge, Vector2 from, Vector2 to, Func<float, float, float> groundY, bool detailed)
        {
            float length = Vector2.Distance(from, to);
            // Runs shorter than 5 cm add nothing.
            if (length < .05f)
            {
                return;
            }

            Vector2 mid = (from + to) / 2f;
            float heading = Mathf.Atan2(to.y - from.y, to.x - from.x);
            // The seed mixes the hedge's Id with the run's midpoint, so each run differs from the
            // others but repeats on a rebuild.
            System.Random random = new System.Random((int)(BuildingDesigns.Hash(hedge.Id) ^ (uint)(mid.x * 131f + mid.y * 17f)) & int.MaxValue);

            float R(float lo, float hi)
            {
                return lo + (float)random.NextDouble() * (hi - lo);
            }

            m.Seed = BuildingDesigns.Hash(hedge.Id) % 997u / 997f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            // The kind picks colour, weathering and surface: "clipped" and "croton" have their
            // own, and every other kind gets pale foliage.
            var (leaf, weathering, surface) = hedge.Kind switch
            {
                "clipped" => (new Color(.3f, .4f, .2f), .05f, Surface.Foliage),
                "croton" => (new Color(.4f, .45f, .18f), .4f, Surface.Foliage),
                _ => (new Color(.5f, .56f, .38f), .5f, Surface.PaleFoliage),
            };
            bool clipped = hedge.Kind == "clipped";
            // In detail a clipped hedge is split into 2 m blocks; other kinds get a bush about
            // every 0.7 m, in rows of about 1.1 m across the width.
            int along = detailed ? Mathf.Max(1, Mathf.RoundToInt(length / (clipped ? 2f : .7f))) : 1;
            int across = detailed && !clipped ? Mathf.Max(1, Mathf.RoundToInt(hedge.Width / 1.1f)) : 1;
            Vector2 side = new Vector2(-(to.y - from.y), to.x - from.x).normalized;
            for (int n = 0; n < along * across; n++)
            {
                int i = n / across;
                int k = n % across;
                // Bushes are centred in their slot along the run. Odd rows shift half a slot,
                // except in the last slot so they stay inside the run, and rows spread evenly
                // across the width. With three slots and two rows, the second row's first bush
                // sits a third of the way along.
                Vector2 at = Vector2.Lerp(from, to, (i + .5f + k % 2 * .5f * (i + 1 < along ? 1 : 0)) / along) + side * ((k + .5f) / across - .5f) * hedge.Width;
                // Each block overruns its slot by 0.12 m in detail (0.05 coarse), so neighbours
                // and adjacent runs overlap without gaps.
                float halfL = length / along / 2f + (detailed ? .12f : .05f);
                float height = hedge.Height;
                float halfW = hedge.Width / 2f / across;
                Color color = leaf;
                float turn = 0f;
                if (detailed && !clipped)
                {
                    // Informal bushes vary in size, turn and colour. Multiplying a colour also
                    // scales its alpha, so alpha is set back to 1.
                    height *= R(.75f, 1.15f);
                    halfW *= R(.75f, 1.1f);
                    halfL *= R(.9f, 1.3f);
                    turn = R(-.4f, .4f);
                    at += side * R(-.25f, .25f) * halfW;
                    color *= R(.85f, 1.15f);
                    color.a = 1f;
                    // About one croton bush in eight turns reddish-brown.
                    if (hedge.Kind == "croton" && random.NextDouble() < .12)
                    {
                        color = new Color(.5f, .28f, .2f);
                    }
                }

                float ground = groundY(at.x, at.y);
                m.GroundY = ground;
                // The frame sits 0.15 below the ground, so blocks sink in on slopes; the block
                // heights add 0.15 to make up for it.
                Frame f = new Frame(at, heading + turn, ground - .15f);
                m.TopY = ground + height;
                m.Weathering = weathering;
                if (!detailed || clipped)
                {
                    // A clipped or coarse hedge is a body to 85% of the height and a slightly
                    // narrower, lighter top.
                    Block(m, f, -halfL, halfL, 0f, height * .85f + .15f, -halfW, halfW, color, surface, weathering);
                    Block(m, f, -halfL, halfL, height * .85f + .15f, height + .15f, -halfW * .8f, halfW * .8f, color * 1.05f, surface, weathering);
                }
                else
                {
                    // An informal bush is a narrow dark base, a wide middle and a crown block
                    // turned 45° (0.785 rad).
                    Block(m, f, -halfL * .7f, halfL * .7f, 0f, height * .35f + .15f, -halfW * .7f, halfW * .7f, color * .8f, surface, weathering * .6f);
                    Block(m, f, -halfL, halfL, height * .35f + .15f, height * .8f + .15f, -halfW, halfW, color, surface, weathering);
                    Frame turned = new Frame(at, heading + turn + .785f, ground - .15f);
                    float crown = Mathf.Min(halfL, halfW) * .8f;
                    Block(m, turned, -crown, crown, height * .8f + .15f, height + .15f, -crown, crown, color * 1.05f, surface, weathering);
                }
            }
        }

        // --- Fallen tree ---

        /// The upturned root plate of a fallen tree: a fan of root wedges round the base of the trunk, the trunk
        /// lying back from it with a cut end, and in detail a tangle of root strands over the plate.
        static void RootPlate(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            // The plate's size is diameterMeters, default 3.2.
            float radius = prop.Get("diameterMeters", 3.2f) / 2f;
            Color wood = prop.Color ?? new Color(.3f, .2f, .15f);
            System.Random random = new System.Random((int)BuildingDesigns.Hash(prop.Id));

            float Next()
            {
                return (float)random.NextDouble();
            }

            // A point on the plate: x out of its face, s across, t up; the plate leans back as it rises.
            Vector3 F(float x, float s, float t)
            {
                // x is out of the plate's face, s across and t up. The plate leans back 0.21 m for
                // every metre of height.
                return f.P(x - t * .21f, t, -s);
            }

            // collar is the centre height of the plate; stem is the plate's thickness.
            float collar = radius * .62f;   // the height of the trunk's base on the plate
            float stem = radius * .18f;
            int buttressCount = detailed ? 22 : 9;
            Vector2[] bulge = new Vector2[buttressCount];
            Vector2[] root = new Vector2[buttressCount];
            float[] depth = new float[buttressCount];
            for (int i = 0; i < buttressCount; i++)
            {
                // Wedges are spaced round the plate with jittered angles. Their reach is 62–100%
                // of the radius on an ellipse 1.1 wide and 0.75 tall.
                float angle = (i + .3f * Next()) * Mathf.PI * 2f / buttressCount;
                float reach = radius * (.62f + .38f * Next());
                Vector2 d = new Vector2(Mathf.Cos(angle) * 1.1f, Mathf.Sin(angle) * .75f);
                bulge[i] = new Vector2(0f, collar) + d * reach;
                // Each wedge has an outer rim point, an inner root point 45–60% of the way out,
                // and a forward depth.
                root[i] = new Vector2(0f, collar) + d * reach * (.45f + .15f * Next());
                depth[i] = stem / 2f + radius * (.04f + .04f * Next());
            }

            // A point in front of the plate centre that all wedge faces slope toward.
            Vector3 face = F(stem / 2f + radius * .07f, 0f, collar);
            m.TopY = f.Origin.y + collar + radius;
            for (int i = 0; i < buttressCount; i++)
            {
                int j = (i + 1) % buttressCount;
                Vector3 bA = F(stem / 2f, bulge[i].x, bulge[i].y), bB = F(stem / 2f, bulge[j].x, bulge[j].y);
                Vector3 rA = F(depth[i], root[i].x, root[i].y), rB = F(depth[j], root[j].x, root[j].y);
                Vector3 sA = F(-stem / 2f, bulge[i].x * .9f, collar + (bulge[i].y - collar) * .9f), sB = F(-stem / 2f, bulge[j].x * .9f, collar + (bulge[j].y - collar) * .9f);
                m.Use(wood, Surface.Gravel, .8f);
                // The front face of each wedge runs from the centre point to the root ring, then
                // out to the rim.
                m.Triangle(face, rA, rB, f.F, f.S);
                m.Quad(rA, rB, bB, bA, f.F, f.S);
                // The plate's rim and its back, darker.
                m.Use(wood * .75f, Surface.Gravel, .8f);
                // The rim band faces outward from the plate's centre.
                Vector3 toward = bA + bB - 2f * F(0f, 0f, collar);
                m.Quad(bA, bB, sB, sA, toward, f.F);
                // The back is a fan to a point just behind the centre.
                m.Triangle(F(-stem / 2f - .1f, 0f, collar), sA, sB, -f.F, f.S);
            }

            Color bark = new Color(.42f, .32f, .26f);
            float trunk = radius * .28f;
            Vector3 stemFace = F(-stem / 2f, 0f, collar);
            // The trunk runs 1 m back and 0.25 down from the back of the plate.
            Vector3 stemEnd = F(-stem / 2f - 1f, 0f, collar - .25f);
            m.Use(bark, Surface.Planks, .6f);
            m.Cylinder(stemFace, stemEnd, trunk, detailed ? 12 : 6, false, false);
            m.Use(new Color(.72f, .58f, .42f), Surface.Planks, .4f);
            // A lighter disc 0.01 thick caps the trunk's sawn end.
            m.Cylinder(stemEnd, stemEnd + (stemEnd - stemFace).normalized * .01f, trunk, detailed ? 12 : 6, true, false);
            if (!detailed)
            {
                return;
            }

            // Root strands: thick ones hanging off the rim, thin ones sprouting from the face.
            for (int i = 0; i < 70; i++)
            {
                // The first 22 strands are thick ones off the rim. Low rim points are mirrored
                // about the collar height, so these strands hang from the upper part.
                bool rim = i < 22;
                Vector2 p = bulge[random.Next(buttressCount)];
                if (rim && p.y < collar - radius * .2f)
                {
                    p = new Vector2(p.x, 2f * collar - p.y);
                }

                // Thin strands start between the centre and a random rim point and stick out of
                // the face.
                Vector2 point = rim ? p : Vector2.Lerp(new Vector2(0f, collar), bulge[random.Next(buttressCount)], .2f + .75f * Next());
                Vector2 dir = (point - new Vector2(0f, collar)).normalized;
                Vector3 start = F(rim ? (Next() - .5f) * stem : stem / 2f + radius * .06f, point.x, point.y);
                float length = rim ? .15f + .3f * Next() : .12f + .25f * Next();
                Vector3 end = rim
                    ? F((Next() - .4f) * .3f, point.x + dir.x * length * .6f, point.y + dir.y * length * .6f - .08f)
                    : F(stem / 2f + length * .5f, point.x + dir.x * length * .25f, point.y - .1f * Next());
                // Each strand is two pieces, the second continuing past the first and bending
                // down.
                Vector3 dip = rim
                    ? end + (end - start) * .4f + Vector3.down * (.08f + .12f * Next())
                    : end + (end - start) * .2f + Vector3.down * (.12f + .18f * Next());
                float thickness = rim ? .025f + .03f * Next() : .008f + .012f * Next();
                m.Use(new Color(.36f, .3f, .25f) * (.75f + .4f * Next()), Surface.Planks, .7f);
                m.Cylinder(start, end, thickness, 5, true, false);
                m.Cylinder(end, dip, thickness * .7f, 4, true, false);
            }
        }

        // --- Vehicles and machines ---

        /// A car or pickup: body, glasshouse with pillars, wheels, bumpers and lights; `bed` adds a pickup bed.
        static void Vehicle(BuildingMesh m, Frame f, SiteProp prop, float L, float W, float H, float cabFrom, float cabTo, bool bed, bool detailed)
        {
            // cabFrom and cabTo are fractions of the length from the rear end at −L/2, where the
            // red lights go. For the pickup, 0.1 and 0.55 of 5.8 m put the cab from −2.32 to 0.29.
            Color body = prop.Color ?? new Color(.85f, .85f, .83f);
            float halfL = L / 2f;
            float halfW = W / 2f;
            // A pickup's belt line sits higher: 1.05 m against 0.95 m.
            float belt = bed ? 1.05f : .95f;
            float cab0 = -halfL + L * cabFrom;
            float cab1 = -halfL + L * cabTo;
            if (!detailed)
            {
                // Coarse: a body block and a narrower, darker cab block.
                Block(m, f, -halfL, halfL, .3f, belt, -halfW, halfW, body, Surface.Metal, .3f);
                Block(m, f, cab0, cab1, belt, H, -halfW + .1f, halfW - .1f, body * .8f, Surface.Metal, .3f);
                return;
            }

            foreach (float x in new[] { -halfL + .95f, halfL - .95f })
            {
                foreach (float z in new[] { -halfW + .14f, halfW - .14f })
                {
                    // Wheels 0.95 m in from each end and 0.14 in from each side.
                    Wheel(m, f, x, z, .38f, .26f, Steel, true);
                }
            }

            // The body, then a dark skirt over the wheels and underside.
            Block(m, f, -halfL, halfL, .43f, belt, -halfW, halfW, body, Surface.Metal, .3f);
            Block(m, f, -halfL + .1f, halfL - .1f, .25f, .45f, -halfW + .05f, halfW - .05f, new Color(.15f, .15f, .15f), Surface.Paint, .3f);
            float roof = H - .12f;
            // Glass fills the cab up to the roof, with the roof cap overhanging it by 0.05 m front
            // and back.
            Block(m, f, cab0, cab1, belt, roof, -halfW + .12f, halfW - .12f, Glass, Surface.VehicleGlass, .1f);
            Block(m, f, cab0 - .05f, cab1 + .05f, roof, H, -halfW + .08f, halfW - .08f, body, Surface.Metal, .3f);
            foreach (float x in new[] { cab0, cab1 })
            {
                foreach (float z in new[] { -halfW + .1f, halfW - .1f })
                {
                    // A pillar at each corner of the cab.
                    Block(m, f, x - .05f, x + .05f, belt, roof, z - .04f, z + .04f, body * .9f, Surface.Metal, .3f);
                }
            }

            if (bed)
            {
                // A bed floor and two side rails behind the cab.
                Block(m, f, -halfL + .1f, cab0 - .08f, belt - .4f, belt - .38f, -halfW + .12f, halfW - .12f, new Color(.12f, .12f, .12f), Surface.Paint, .3f);
                Block(m, f, -halfL, cab0 - .05f, belt, belt + .04f, -halfW, -halfW + .1f, body, Surface.Metal, .3f);
                Block(m, f, -halfL, cab0 - .05f, belt, belt + .04f, halfW - .1f, halfW, body, Surface.Metal, .3f);
            }

            // Bumpers at both ends. Pale headlights are at +L/2 and red tail lights at −L/2.
            Block(m, f, halfL - .02f, halfL + .06f, .45f, .62f, -halfW + .1f, halfW - .1f, new Color(.3f, .3f, .3f), Surface.Metal, .2f);
            Block(m, f, -halfL - .06f, -halfL + .02f, .45f, .6f, -halfW + .1f, halfW - .1f, new Color(.3f, .3f, .3f), Surface.Metal, .2f);
            foreach (float z in new[] { -halfW + .25f, halfW - .25f })
            {
                Block(m, f, halfL - .01f, halfL + .02f, .75f, .88f, z - .15f, z + .15f, new Color(.95f, .93f, .85f), Surface.Paint, .1f);
                Block(m, f, -halfL - .02f, -halfL + .01f, .8f, .95f, z - .1f, z + .1f, new Color(.6f, .08f, .06f), Surface.Paint, .1f);
            }
        }

        static void RoofRails(BuildingMesh m, Frame f, float L, float W, float H, float cabFrom, float cabTo, bool detailed)
        {
            if (!detailed)
            {
                return;
            }

            // Rails run over the cab, 0.1 m in from its ends and 0.2 m in from the sides, on top
            // of the roof at H.
            float x0 = -L / 2f + L * cabFrom + .1f;
            float x1 = -L / 2f + L * cabTo - .1f;
            foreach (float z in new[] { -W / 2f + .2f, W / 2f - .2f })
            {
                Block(m, f, x0, x1, H, H + .06f, z - .03f, z + .03f, new Color(.12f, .12f, .12f), Surface.Metal, .2f);
            }
        }

        /// A round water tank with a conical lid: corrugated steel, or painted with hoops.
        static void WaterTank(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float radius = prop.Get("radiusMeters", 1.2f);
            float height = prop.Get("heightMeters", 2.6f);
            // Corrugated only when the data's "corrugated" is true; missing or null counts as
            // painted.
            bool corrugated = prop.Data != null && prop.Data.Value<bool?>("corrugated") == true;
            Color paint = prop.Color ?? (corrugated ? new Color(.62f, .64f, .64f) : new Color(.17f, .3f, .24f));
            if (corrugated)
            {
                m.Use(paint, Surface.TankWall, .35f);
            }
            else
            {
                m.Use(paint, Surface.TankPaint, .25f);
            }

            m.TopY = f.Origin.y + height + radius * .25f;
            Vector3 foot = f.P(0f, 0f, 0f);
            // The wall runs from 0.1 m below the ground to the lid; the tank is round, so heading
            // doesn't change it.
            m.Cylinder(foot + Vector3.down * .1f, foot + Vector3.up * height, radius, detailed ? 20 : 8, false, false);
            if (corrugated)
            {
                m.Use(paint * .92f, Surface.Metal, .35f);
            }

            int sides = detailed ? 20 : 8;
            Vector3 apex = foot + Vector3.up * (height + radius * .22f);
            // The lid is a cone of triangles from the rim to an apex 0.22 radii above, each facing
            // outward from the tank's axis.
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides;
                float a1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 p = foot + Vector3.up * height + new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0)) * radius;
                Vector3 q = foot + Vector3.up * height + new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1)) * radius;
                m.Triangle(p, q, apex, (p + q) / 2f - foot, q - p);
            }

            if (!detailed)
            {
                return;
            }

            if (corrugated)
            {
                // A corrugated tank gets a rim band and a small brown bracket sticking out low
                // down.
                m.Cylinder(foot + Vector3.up * (height - .05f), foot + Vector3.up * (height + .05f), radius + .04f, 20, false, false);
                m.Use(new Color(.55f, .42f, .25f), Surface.Metal, .3f);
                m.Beam(f.P(radius - .02f, .25f, 0f), f.P(radius + .18f, .25f, 0f), .05f, .05f, Vector3.up, BoxFace.None);
                return;
            }

            m.Use(paint * .85f, Surface.TankPaint, .25f);
            foreach (float y in new[] { height * .33f, height * .66f })
            {
                // A painted tank gets two hoops at a third and two thirds of its height and a
                // hatch on the apex.
                m.Cylinder(foot + Vector3.up * (y - .04f), foot + Vector3.up * (y + .04f), radius + .03f, 20, false, false);
            }

            m.Use(paint * .8f, Surface.Paint, .25f);
            m.Cylinder(apex + Vector3.down * .08f, apex + Vector3.up * .08f, .25f, 10, true, false);
        }

        /// An IBC tote: a white tank on a pallet inside a steel cage, with a tap.
        static void Tote(BuildingMesh m, Frame f, bool detailed)
        {
            // A pallet and the tank on it. The coarse build stops here.
            Block(m, f, -.6f, .6f, 0f, .15f, -.5f, .5f, new Color(.2f, .2f, .2f), Surface.Metal, .4f);
            Block(m, f, -.56f, .56f, .15f, 1.12f, -.46f, .46f, new Color(.92f, .92f, .9f), Surface.Paint, .3f);
            if (!detailed)
            {
                return;
            }

            m.Use(new Color(.12f, .12f, .12f), Surface.Metal, .3f);
            // The cage: uprights at four stations along each long side and three rings of rails.
            foreach (float x in new[] { -.6f, -.2f, .2f, .6f })
            {
                foreach (float z in new[] { -.5f, .5f })
                {
                    m.Beam(f.P(x, .15f, z), f.P(x, 1.16f, z), .03f, .03f, f.F, BoxFace.None);
                }
            }

            foreach (float y in new[] { .5f, .85f, 1.16f })
            {
                m.Beam(f.P(-.6f, y, -.5f), f.P(.6f, y, -.5f), .03f, .03f, Vector3.up, BoxFace.None);
                m.Beam(f.P(-.6f, y, .5f), f.P(.6f, y, .5f), .03f, .03f, Vector3.up, BoxFace.None);
                m.Beam(f.P(.6f, y, -.5f), f.P(.6f, y, .5f), .03f, .03f, Vector3.up, BoxFace.None);
                m.Beam(f.P(-.6f, y, -.5f), f.P(-.6f, y, .5f), .03f, .03f, Vector3.up, BoxFace.None);
            }

            // The tap at the front, low down.
            Block(m, f, .6f, .72f, .2f, .3f, -.08f, .08f, new Color(.55f, .35f, .1f), Surface.Metal, .3f);
        }

        /// A vehicle charger on a post over a concrete pad, with two holstered connectors.
        static void ChargerPost(BuildingMesh m, Frame f, bool detailed)
        {
            Color post = new Color(.62f, .64f, .64f);
            Color unit = new Color(.55f, .57f, .58f);
            // The concrete pad is flush with the ground, the post 1.3 m tall, and the unit's box
            // is on the +F face.
            Block(m, f, -.14f, .14f, -.05f, .06f, -.14f, .14f, new Color(.62f, .61f, .58f), Surface.Concrete, .4f);
            Block(m, f, -.045f, .045f, .06f, 1.3f, -.045f, .045f, post, Surface.Metal, .3f);
            Block(m, f, .045f, .165f, .92f, 1.22f, -.115f, .115f, unit, Surface.Paint, .2f);
            if (!detailed)
            {
                return;
            }

            Block(m, f, -.055f, .055f, 1.3f, 1.32f, -.055f, .055f, post * .9f, Surface.Metal, .3f);
            foreach (float z in new[] { -.055f, .055f })
            {
                // Two connector holsters side by side on the unit's face.
                Block(m, f, .165f, .215f, .98f, 1.16f, z - .045f, z + .045f, unit * .92f, Surface.Paint, .2f);
            }

            m.Use(new Color(.3f, .3f, .32f), Surface.Metal, .3f);
            // The cable runs down the post's front to the ground.
            m.Cylinder(f.P(.075f, 0f, -.07f), f.P(.075f, .92f, -.07f), .012f, 8, true, false);
            Block(m, f, .165f, .168f, .94f, .97f, -.06f, .06f, new Color(.85f, .7f, .12f), Surface.Paint, .2f);
        }

        /// A board on a wooden post; in detail with a red border round the face.
        static void Sign(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float width = prop.Get("widthMeters", .45f);
            float height = prop.Get("heightMeters", .3f);
            float top = prop.Get("topMeters", 1.4f);
            // The post is on unless the data holds a "post" key that is false.
            if (!prop.Data.ContainsKey("post") || prop.Flag("post"))
            {
                Block(m, f, -.05f, .03f, -.3f, top - .02f, -.04f, .04f, new Color(.45f, .4f, .33f), Surface.Planks, .5f);
            }

            Color border = new Color(.72f, .12f, .1f);
            // Coarse: the board in the prop's colour, or white. In detail the board becomes the
            // red border and the face is inset 0.03 and set 0.005 proud.
            Block(m, f, .03f, .045f, top - height, top, -width / 2f, width / 2f, detailed ? border : (prop.Color ?? Color.white), Surface.Paint, .25f);
            if (detailed)
            {
                Block(m, f, .045f, .05f, top - height + .03f, top - .03f, -width / 2f + .03f, width / 2f - .03f, prop.Color ?? new Color(.93f, .92f, .88f), Surface.Paint, .2f);
            }
        }

        static void PortableToilet(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color shell = prop.Color ?? new Color(.24f, .42f, .3f);
            // A base, the shell and a light roof. The detailed build adds a door, a vent and a
            // handle on the +F side.
            Block(m, f, -.585f, .585f, 0f, .1f, -.56f, .56f, new Color(.45f, .46f, .46f), Surface.Paint, .4f);
            Block(m, f, -.56f, .56f, .1f, 2.12f, -.54f, .54f, shell, Surface.Paint, .3f);
            Block(m, f, -.6f, .6f, 2.12f, 2.3f, -.58f, .58f, new Color(.88f, .88f, .86f), Surface.Paint, .3f);
            if (!detailed)
            {
                return;
            }

            Block(m, f, .56f, .585f, .15f, 2f, -.36f, .36f, shell * .92f, Surface.Paint, .3f);
            Block(m, f, .585f, .6f, 1.75f, 1.9f, -.2f, .2f, shell * .7f, Surface.Paint, .3f);
            Block(m, f, .585f, .61f, 1f, 1.12f, .24f, .3f, new Color(.75f, .75f, .74f), Surface.Metal, .3f);
        }

        /// An equipment skid: a base frame with two tanks and a cabinet.
        static void Skid(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color paint = prop.Color ?? new Color(.13f, .32f, .7f);
            // A base frame with a cabinet over its +F half.
            Block(m, f, -.7f, .7f, 0f, .12f, -.45f, .45f, paint, Surface.Metal, .3f);
            Block(m, f, .1f, .7f, .12f, 1.9f, -.45f, .45f, paint, Surface.Metal, .3f);
            if (!detailed)
            {
                // Coarse: one block stands in for the two tanks.
                Block(m, f, -.7f, .1f, .12f, 1.1f, -.4f, .4f, new Color(.55f, .56f, .56f), Surface.Metal, .3f);
                return;
            }

            m.Use(new Color(.55f, .56f, .56f), Surface.Metal, .3f);
            foreach (float z in new[] { -.2f, .2f })
            {
                // Two upright tanks on the −F half, a dark unit under them and a white panel on
                // the cabinet.
                m.Cylinder(f.P(-.35f, .12f, z), f.P(-.35f, 1.15f, z), .16f, 10, true, false);
            }

            Block(m, f, -.65f, -.05f, .12f, .45f, -.42f, .42f, new Color(.15f, .15f, .16f), Surface.Metal, .3f);
            Block(m, f, .12f, .16f, 1f, 1.6f, -.3f, .3f, new Color(.88f, .88f, .86f), Surface.Paint, .2f);
        }

        /// A side-by-side utility vehicle with a roll cage.
        static void Utv(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color paint = prop.Color ?? TractorGreen;
            if (!detailed)
            {
                // Coarse: one block for the whole vehicle.
                Block(m, f, -1.5f, 1.5f, .3f, 1.9f, -.75f, .75f, paint, Surface.Metal, .3f);
                return;
            }

            foreach (float x in new[] { -1f, 1f })
            {
                foreach (float z in new[] { -.62f, .62f })
                {
                    Wheel(m, f, x, z, .32f, .24f, TractorYellow, true);
                }
            }

            // Tub, front hood, rear bed and dark seats.
            Block(m, f, -1.5f, 1.5f, .4f, .75f, -.72f, .72f, paint, Surface.Metal, .3f);
            Block(m, f, .7f, 1.5f, .75f, 1f, -.7f, .7f, paint, Surface.Metal, .3f);
            Block(m, f, -1.45f, -.35f, .75f, 1f, -.72f, .72f, paint * .8f, Surface.Metal, .3f);
            Block(m, f, -.2f, .4f, .75f, 1.1f, -.6f, .6f, new Color(.15f, .15f, .15f), Surface.Paint, .3f);
            m.Use(new Color(.2f, .2f, .2f), Surface.Metal, .3f);
            foreach (float z in new[] { -.68f, .68f })
            {
                // Each side of the roll cage has a rear post, a raked front post and a top rail,
                // with a roof panel over them.
                m.Beam(f.P(-.35f, .75f, z), f.P(-.3f, 1.9f, z), .05f, .05f, f.F, BoxFace.None);
                m.Beam(f.P(.7f, .95f, z), f.P(.5f, 1.9f, z), .05f, .05f, f.F, BoxFace.None);
                m.Beam(f.P(-.3f, 1.9f, z), f.P(.5f, 1.9f, z), .05f, .05f, Vector3.up, BoxFace.None);
            }

            Block(m, f, -.35f, .55f, 1.9f, 1.94f, -.72f, .72f, paint, Surface.Metal, .3f);
        }

        /// A tractor with big rear wheels and a roll bar; `loader` adds a front loader and bucket.
        static void Tractor(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color paint = prop.Color ?? TractorGreen;
            bool loader = prop.Flag("loader");
            if (!detailed)
            {
                // Coarse: a body block, a dark block for the rear wheels and, with a loader, a
                // block for the bucket ahead of the nose.
                Block(m, f, -1.4f, 1.6f, .4f, 1.5f, -.6f, .6f, paint, Surface.Metal, .3f);
                Block(m, f, -1.6f, -.4f, 0f, 1.5f, -.95f, .95f, Tyre, Surface.Paint, .3f);
                if (loader)
                {
                    Block(m, f, 1.9f, 2.4f, 0f, .7f, -.95f, .95f, paint, Surface.Metal, .3f);
                }

                return;
            }

            foreach (float z in new[] { -.78f, .78f })
            {
                // Big rear wheels at x −1; small front ones at 1.1, slightly further in.
                Wheel(m, f, -1f, z, .72f, .4f, TractorYellow, true);
                Wheel(m, f, 1.1f, z * .9f, .42f, .28f, TractorYellow, true);
            }

            // The hood and engine with a grille at the +F end, then fenders over the rear wheels,
            // the seat and the roll bar.
            Block(m, f, -.4f, 1.75f, .55f, 1.3f, -.42f, .42f, paint, Surface.Metal, .3f);
            Block(m, f, 1.6f, 1.8f, .6f, 1.25f, -.4f, .4f, new Color(.15f, .15f, .15f), Surface.Louver, .3f);
            Block(m, f, -1.35f, -.4f, .55f, .85f, -.55f, .55f, new Color(.2f, .2f, .2f), Surface.Metal, .3f);
            foreach (float z in new[] { -.78f, .78f })
            {
                Block(m, f, -1.6f, -.45f, 1.35f, 1.42f, z - .25f, z + .25f, paint, Surface.Metal, .3f);
            }

            Block(m, f, -1.25f, -.8f, .85f, 1.4f, -.3f, .3f, new Color(.15f, .15f, .15f), Surface.Paint, .3f);
            m.Use(new Color(.18f, .18f, .18f), Surface.Metal, .3f);
            foreach (float z in new[] { -.5f, .5f })
            {
                m.Beam(f.P(-1.45f, .85f, z), f.P(-1.45f, 2.3f, z), .08f, .08f, f.F, BoxFace.None);
            }

            m.Beam(f.P(-1.45f, 2.3f, -.5f), f.P(-1.45f, 2.3f, .5f), .08f, .08f, Vector3.up, BoxFace.None);
            // The steering column.
            m.Beam(f.P(-.55f, .9f, 0f), f.P(-.65f, 1.5f, 0f), .05f, .05f, f.S, BoxFace.None);
            if (!loader)
            {
                return;
            }

            m.Use(paint, Surface.Metal, .3f);
            foreach (float z in new[] { -.62f, .62f })
            {
                // Loader arms run from the roll-bar height down to the bucket at the front.
                m.Beam(f.P(-.35f, 1.45f, z), f.P(1.2f, 1.3f, z), .12f, .12f, f.S, BoxFace.None);
                m.Beam(f.P(1.2f, 1.3f, z), f.P(2.05f, .45f, z), .12f, .12f, f.S, BoxFace.None);
            }

            // The bucket and its cutting edge; together with the arms they are why Size gives 4.3
            // m instead of 3.4.
            Block(m, f, 2f, 2.35f, .08f, .65f, -.95f, .95f, paint, Surface.Metal, .3f);
            Block(m, f, 2.3f, 2.45f, .05f, .12f, -.95f, .95f, new Color(.3f, .3f, .3f), Surface.Metal, .3f);
        }

        /// A ride-on mower with its deck underneath.
        static void Mower(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color paint = prop.Color ?? TractorGreen;
            if (!detailed)
            {
                // Coarse: one block.
                Block(m, f, -.95f, .95f, .1f, 1.1f, -.62f, .62f, paint, Surface.Metal, .3f);
                return;
            }

            foreach (float z in new[] { -.5f, .5f })
            {
                // Larger rear wheels, smaller front ones set further in.
                Wheel(m, f, -.55f, z, .3f, .22f, TractorYellow, true);
                Wheel(m, f, .65f, z * .8f, .2f, .14f, TractorYellow, true);
            }

            // The cutting deck under the body, then the hood, the seat and the steering column.
            Block(m, f, -.3f, .5f, .1f, .25f, -.62f, .62f, new Color(.2f, .25f, .2f), Surface.Metal, .4f);
            Block(m, f, -.85f, .9f, .3f, .6f, -.4f, .4f, paint, Surface.Metal, .3f);
            Block(m, f, .35f, .9f, .6f, .8f, -.35f, .35f, paint, Surface.Metal, .3f);
            Block(m, f, -.75f, -.35f, .6f, 1.05f, -.25f, .25f, new Color(.15f, .15f, .15f), Surface.Paint, .3f);
            Block(m, f, .1f, .15f, .8f, 1.05f, -.03f, .03f, new Color(.15f, .15f, .15f), Surface.Metal, .3f);
        }

        /// A flatbed trailer with a drawbar; `sideHeightMeters` adds steel sides.
        static void Trailer(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            float length = prop.Get("lengthMeters", 4.5f);
            float halfW = prop.Get("widthMeters", 2f) / 2f;
            float sides = prop.Get("sideHeightMeters", 0f);
            Color paint = prop.Color ?? new Color(.25f, .25f, .24f);
            // The deck is shifted 0.6 m back so the 1.1 m drawbar ends at L/2 + 0.5, inside Size's
            // L + 1.2 length.
            float x0 = -length / 2f - .6f;
            float x1 = length / 2f - .6f;
            if (!detailed)
            {
                // Coarse: one block whose height includes any sides.
                Block(m, f, x0, x1, .3f, .7f + sides, -halfW, halfW, paint, Surface.Metal, .3f);
                return;
            }

            foreach (float z in new[] { -(halfW - .08f), halfW - .08f })
            {
                // One axle at the deck's middle.
                Wheel(m, f, (x0 + x1) / 2f, z, .34f, .22f, Steel, true);
            }

            if (sides > 0f)
            {
                // With sides: a floor, two long sides and two ends, each 6 cm thick.
                Block(m, f, x0, x1, .5f, .6f, -halfW, halfW, paint, Surface.Metal, .8f);
                Block(m, f, x0, x1, .6f, .6f + sides, -halfW, -halfW + .06f, paint, Surface.Metal, .8f);
                Block(m, f, x0, x1, .6f, .6f + sides, halfW - .06f, halfW, paint, Surface.Metal, .8f);
                Block(m, f, x0, x0 + .06f, .6f, .6f + sides, -halfW + .06f, halfW - .06f, paint, Surface.Metal, .8f);
                Block(m, f, x1 - .06f, x1, .6f, .6f + sides, -halfW + .06f, halfW - .06f, paint, Surface.Metal, .8f);
            }
            else
            {
                // Without sides: a plank deck on two steel side rails.
                Block(m, f, x0, x1, .55f, .65f, -halfW, halfW, new Color(.42f, .34f, .26f), Surface.Planks, .5f);
                Block(m, f, x0, x1, .45f, .55f, -halfW, -halfW + .1f, paint, Surface.Metal, .3f);
                Block(m, f, x0, x1, .45f, .55f, halfW - .1f, halfW, paint, Surface.Metal, .3f);
            }

            m.Use(paint, Surface.Metal, .3f);
            // The two drawbar arms meet at the hitch on the centreline.
            m.Beam(f.P(x1, .5f, -(halfW - .2f)), f.P(x1 + 1.1f, .45f, 0f), .08f, .08f, Vector3.up, BoxFace.None);
            m.Beam(f.P(x1, .5f, halfW - .2f), f.P(x1 + 1.1f, .45f, 0f), .08f, .08f, Vector3.up, BoxFace.None);
        }

        /// A forklift with mast, overhead guard and forks.
        static void Forklift(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            Color paint = prop.Color ?? TractorYellow;
            if (!detailed)
            {
                // Coarse: one block.
                Block(m, f, -1.3f, 1.3f, .2f, 2.1f, -.6f, .6f, paint, Surface.Metal, .3f);
                return;
            }

            foreach (float x in new[] { -.7f, .55f })
            {
                foreach (float z in new[] { -.5f, .5f })
                {
                    Wheel(m, f, x, z, .3f, .2f, Steel, true);
                }
            }

            // The body, then the counterweight at the −F end.
            Block(m, f, -1.1f, .8f, .3f, 1.1f, -.55f, .55f, paint, Surface.Metal, .4f);
            Block(m, f, -1.25f, -.8f, .4f, 1.2f, -.5f, .5f, new Color(.25f, .25f, .25f), Surface.Metal, .4f);
            m.Use(new Color(.2f, .2f, .2f), Surface.Metal, .3f);
            foreach (float z in new[] { -.45f, .45f })
            {
                // The overhead guard's posts, the mast at the +F end and two forks.
                m.Beam(f.P(-.8f, 1.1f, z), f.P(-.8f, 2.1f, z), .06f, .06f, f.F, BoxFace.None);
                m.Beam(f.P(.3f, 1.1f, z), f.P(.2f, 2.1f, z), .06f, .06f, f.F, BoxFace.None);
                m.Beam(f.P(.95f, .1f, z), f.P(.95f, 2.2f, z), .08f, .1f, f.F, BoxFace.None);
                m.Beam(f.P(.95f, .12f, z * .6f), f.P(1.9f, .12f, z * .6f), .1f, .05f, Vector3.up, BoxFace.None);
            }

            // The guard's roof.
            Block(m, f, -.85f, .25f, 2.1f, 2.15f, -.5f, .5f, new Color(.2f, .2f, .2f), Surface.Metal, .3f);
        }

        // --- Buildings ---

        /// A simple house on the lowest ground under its footprint, with a hip, gable or low roof; "dome" builds a dome.
        static void House(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            Color Srgb(string key, Color fallback)
            {
                // Reads a 0–255 triplet; anything else gives the fallback.
                if (!(prop.Data[key] is JArray rgb) || rgb.Count != 3)
                {
                    return fallback;
                }

                return new Color((float)rgb[0] / 255f, (float)rgb[1] / 255f, (float)rgb[2] / 255f);
            }

            float length = prop.Get("lengthMeters", 11f);
            float width = prop.Get("widthMeters", 8f);
            // The roof defaults to "hip". Any other value except "dome" and "low" draws as a
            // gable.
            string roof = (string)prop.Data["roof"] ?? "hip";
            if (roof == "dome")
            {
                Dome(m, prop, groundY, detailed);
                return;
            }

            Color roofColor = Srgb("roofSrgb", new Color(.55f, .55f, .53f));
            Color wallColor = Srgb("wallSrgb", new Color(.86f, .85f, .8f));
            bool low = roof == "low";
            // The eaves overhang 0.3 m on a low roof, otherwise 8% of the width up to 0.6 m. The
            // walls are inset by that amount from the given size.
            float eaves = low ? .3f : Mathf.Min(.6f, width * .08f);
            float halfL = length / 2f - eaves;
            float halfW = width / 2f - eaves;
            Frame level = new Frame(prop.Position, prop.Heading, 0f);
            float baseY = float.MaxValue;
            // The house stands on the lowest ground among the four wall corners and the centre.
            foreach (var (u, v) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f), (0f, 0f) })
            {
                var (siteX, siteZ) = SiteFrame.FromUnity(level.P(u * halfL, 0f, v * halfW));
                baseY = Mathf.Min(baseY, groundY(siteX, siteZ));
            }

            Frame f = new Frame(prop.Position, prop.Heading, baseY);
            // The floor is measured from that base: centre ground 0.3 above the lowest corner
            // gives a floor 0.75 up (0.4 on a low building).
            float floor = groundY(prop.Position.x, prop.Position.y) - baseY + (low ? .1f : .45f);
            float eave = floor + prop.Get("wallHeightMeters", low ? 5f : 2.8f);
            // The pitch defaults to 22° (10° low) and is kept in 3–45°.
            float pitch = Mathf.Tan(Mathf.Clamp(prop.Get("roofPitchDegrees", low ? 10f : 22f), 3f, 45f) * Mathf.Deg2Rad);
            // The rise is capped at 3.2 m (2.2 m low): 8 m wide at 22° gives about 1.62 m.
            float rise = Mathf.Min(width / 2f * pitch, low ? 2.2f : 3.2f);
            m.GroundY = baseY;
            m.Weathering = .35f;
            if (detailed && !low)
            {
                // A dark plinth fills the gap from below ground up to the raised floor.
                Block(m, f, -halfL, halfL, -.3f, floor, -halfW, halfW, new Color(.3f, .29f, .27f), Surface.Paint, .5f);
            }

            // A low building's walls start 0.3 m below the base and use plain paint instead of
            // stucco.
            Block(m, f, -halfL, halfL, low ? -.3f : floor, eave, -halfW, halfW, wallColor, low ? Surface.Paint : Surface.Stucco, .35f);
            if (detailed)
            {
                // Windows along both long sides, with the door in the middle of one.
                int bays = Mathf.Max(1, Mathf.FloorToInt(halfL * 2f / 3.2f));
                // One bay per 3.2 m of wall, at least one. The door takes the middle bay on the +S
                // side; windows fill the others on both sides.
                if (!low)
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        for (int i = 0; i < bays; i++)
                        {
                            float x = -halfL + (i + .5f) * halfL * 2f / bays;
                            bool door = side > 0f && i == bays / 2;
                            float y0 = door ? floor : floor + .9f;
                            float y1 = door ? floor + 2.05f : floor + 2f;
                            float w = door ? .45f : .55f;
                            // Door and window tops are held 0.15 m under the eave.
                            Block(m, f, x - w, x + w, y0, Mathf.Min(y1, eave - .15f), side * halfW - .02f, side * halfW + .02f, door ? new Color(.35f, .26f, .2f) : new Color(.12f, .14f, .16f), door ? Surface.Door : Surface.Glass, .2f);
                        }
                    }
                }

                if (low)
                {
                    // A low building gets one louvered door, 3.6 m wide, on its +S wall.
                    Block(m, f, -1.8f, 1.8f, floor, floor + Mathf.Min(3.6f, eave - floor - .4f), halfW - .02f, halfW + .02f, new Color(.62f, .62f, .6f), Surface.Louver, .4f);
                }
                else
                {
                    foreach (float end in new[] { -1f, 1f })
                    {
                        // Gable-end windows on other buildings.
                        Block(m, f, end * halfL - .02f, end * halfL + .02f, floor + .9f, Mathf.Min(floor + 2f, eave - .15f), -.5f, .5f, new Color(.12f, .14f, .16f), Surface.Glass, .2f);
                    }
                }
            }

            m.Use(roofColor, Surface.CorrugatedRoof, .35f);
            float outL = length / 2f;
            float outW = width / 2f;
            // A hip roof's ridge is shortened by half the width so its ends slope too; when the
            // width is greater than the length it collapses to a point. Gables keep a full-length
            // ridge.
            float ridge = roof == "hip" ? Mathf.Max(0f, outL - outW) : outL;
            float top = eave + rise;
            m.TopY = f.Origin.y + top;

            Vector3 E(float x, float z)
            {
                // The eave line is lowered by the overhang times the pitch, so the roof plane
                // carries straight on past the wall top.
                return f.P(x, eave - eaves * pitch, z);
            }

            Vector3 R(float x)
            {
                return f.P(x, top, 0f);
            }

            foreach (float side in new[] { -1f, 1f })
            {
                // The two long roof faces, from the eave edges to the ridge.
                m.Face(new[] { E(-outL, side * outW), E(outL, side * outW), R(ridge), R(-ridge) }, f.S * side + Vector3.up, f.F);
            }

            foreach (float end in new[] { -1f, 1f })
            {
                if (roof == "hip")
                {
                    m.Face(new[] { E(end * outL, -outW), E(end * outL, outW), R(end * ridge) }, f.F * end + Vector3.up, f.S);
                }
                else
                {
                    m.Use(wallColor, Surface.LapSiding, .35f);
                    // Gable ends are siding triangles in the wall plane, reaching to 0.1 below the
                    // ridge; the roof paint is set again afterwards.
                    m.Face(new[] { f.P(end * halfL, eave, -halfW), f.P(end * halfL, eave, halfW), f.P(end * halfL, top - .1f, 0f) }, f.F * end, f.S);
                    m.Use(roofColor, Surface.CorrugatedRoof, .35f);
                }
            }

            if (detailed)
            {
                m.Use(new Color(.25f, .24f, .22f), Surface.Paint, .4f);
                // In detail, the soffit closes the underside of the overhang.
                m.Face(new[] { E(-outL, -outW), E(-outL, outW), E(outL, outW), E(outL, -outW) }, Vector3.down, f.F);
            }
        }

        /// A dome: a spherical cap on the lowest ground round its rim, with a short skirt in detail.
        static void Dome(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            // The base circle uses half the smaller of length and width.
            float radius = Mathf.Min(prop.Get("lengthMeters", 11f), prop.Get("widthMeters", 8f)) / 2f;
            // The height defaults to 0.6 radii and is kept between 0.5 m and one radius, so the
            // cap is at most a hemisphere.
            float height = Mathf.Clamp(prop.Get("heightMeters", radius * .6f), .5f, radius);
            Color paint = prop.Data["roofSrgb"] is JArray rgb && rgb.Count == 3
                ? new Color((float)rgb[0] / 255f, (float)rgb[1] / 255f, (float)rgb[2] / 255f)
                : new Color(.86f, .86f, .84f);
            float baseY = groundY(prop.Position.x, prop.Position.y);
            // The dome stands on the lowest ground among the centre and eight points at 95% of the
            // radius.
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                baseY = Mathf.Min(baseY, groundY(prop.Position.x + Mathf.Cos(a) * radius * .95f, prop.Position.y + Mathf.Sin(a) * radius * .95f));
            }

            Frame f = new Frame(prop.Position, prop.Heading, baseY);
            // The radius of the sphere through the rim and apex: r 4, h 2.4 gives (16 + 5.76)/4.8
            // ≈ 4.53.
            float rho = (radius * radius + height * height) / (2f * height);
            // The cap's half-angle; in that example about 62°.
            float thetaMax = Mathf.Asin(Mathf.Clamp01(radius / rho));
            int sides = detailed ? 20 : 8;
            int rings = detailed ? 5 : 2;

            Vector3 Ring(int ring, int side)
            {
                // Ring 0 is the apex and ring `rings` the rim. A side index equal to `sides` wraps
                // to the same point as 0, which closes each ring.
                float theta = thetaMax * ring / rings;
                float angle = side * Mathf.PI * 2f / sides;
                float r = rho * Mathf.Sin(theta);
                return f.P(r * Mathf.Cos(angle), height - rho * (1f - Mathf.Cos(theta)), r * Mathf.Sin(angle));
            }

            m.GroundY = baseY;
            m.TopY = baseY + height;
            m.Use(paint, Surface.Paint, .3f);
            Vector3 apex = f.P(0f, height, 0f);
            Vector3 centre = f.P(0f, height - rho, 0f);
            for (int i = 0; i < sides; i++)
            {
                Vector3 a = Ring(1, i);
                Vector3 b = Ring(1, i + 1);
                // A fan of triangles round the apex, then quads between rings, with normals from
                // the sphere's centre.
                m.Triangle(apex, a, b, (a + b) / 2f - centre, b - a);
                for (int k = 1; k < rings; k++)
                {
                    Vector3 p0 = Ring(k, i);
                    Vector3 p1 = Ring(k, i + 1);
                    Vector3 p2 = Ring(k + 1, i);
                    Vector3 p3 = Ring(k + 1, i + 1);
                    m.Quad(p0, p1, p3, p2, (p0 + p1 + p2 + p3) / 4f - centre, p1 - p0);
                }
            }

            if (!detailed)
            {
                return;
            }

            for (int i = 0; i < sides; i++)
            {
                Vector3 a = Ring(rings, i);
                Vector3 b = Ring(rings, i + 1);
                // In detail a 0.4 m skirt hangs below the rim to hide the ground underneath.
                m.Quad(a, b, b + Vector3.down * .4f, a + Vector3.down * .4f, (a + b) / 2f - f.P(0f, 0f, 0f), b - a);
            }
        }

        /// A shipping container; `cargo: tank` puts a tank and a unit on its roof.
        static void ContainerProp(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            // The dimensions come from Size, so the footprint and the drawn box agree.
            var (length, width) = Size(prop);
            float height = prop.Get("heightMeters", 2.59f);
            Color paint = prop.Color ?? new Color(.25f, .38f, .4f);
            Vector2 along = new Vector2(Mathf.Cos(prop.Heading), Mathf.Sin(prop.Heading));
            Vector2 across = new Vector2(-along.y, along.x);
            Vector2 at = prop.Position;
            float y = groundY(at.x, at.y);
            if (!detailed)
            {
                Frame f = new Frame(at, prop.Heading, y);
                Block(m, f, -length / 2f, length / 2f, 0f, height, -width / 2f, width / 2f, paint, Surface.ContainerWall, .4f);
                return;
            }

            List<SiteData.Point> corners = new List<SiteData.Point>();
            // In detail the four corners are passed as site points (x, z) to
            // BuildingDesigns.AddContainer, which builds the container.
            foreach (var (u, v) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
            {
                Vector2 corner = at + along * u * length / 2f + across * v * width / 2f;
                corners.Add(new SiteData.Point { x = corner.x, z = corner.y });
            }

            BuildingDesigns.AddContainer(m, corners, height, paint, prop.Get("weathering", .5f), groundY, (int)BuildingDesigns.Hash(prop.Id) & 32767);
            if ((string)prop.Data["cargo"] == "tank")
            {
                // Roof cargo uses a frame at the ground under the centre plus the container's
                // height.
                Frame roof = new Frame(at, prop.Heading, y + height);
                m.Use(new Color(.92f, .92f, .9f), Surface.Paint, .3f);
                m.Cylinder(roof.P(-.8f, 0f, 0f), roof.P(-.8f, 1.1f, 0f), .85f, 14, true, false);
                Block(m, roof, 1f, 1.9f, 0f, .6f, -.6f, .4f, new Color(.62f, .62f, .6f), Surface.Metal, .4f);
            }
        }

        /// Stacked storage bins in columns, rows and levels.
        static void Bins(BuildingMesh m, Frame f, SiteProp prop, bool detailed)
        {
            // Columns, rows and levels are read as floats and truncated.
            int columns = (int)prop.Get("columns", 3f);
            int rows = (int)prop.Get("rows", 2f);
            int levels = (int)prop.Get("levels", 2f);
            Color paint = prop.Color ?? BinYellow;
            // Bins are 1.15 m along, 1 m across and 0.8 m tall, centred on the frame.
            float x0 = -columns * 1.15f / 2f;
            float z0 = -rows * 1f / 2f;
            if (!detailed)
            {
                // Coarse: one block over the whole stack.
                Block(m, f, x0, -x0, 0f, levels * .8f, z0, -z0, paint, Surface.Louver, .4f);
                return;
            }

            for (int i = 0; i < columns; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    for (int k = 0; k < levels; k++)
                    {
                        float x = x0 + (i + .5f) * 1.15f;
                        float z = z0 + (j + .5f) * 1f;
                        float y = k * .8f;
                        // Each bin is inset 0.03 from its cell and has a darker 0.1 m base.
                        Block(m, f, x - .575f + .03f, x + .575f - .03f, y + .1f, y + .8f - .02f, z - .5f + .03f, z + .5f - .03f, paint, Surface.Louver, .4f);
                        Block(m, f, x - .575f + .03f, x + .575f - .03f, y, y + .1f, z - .5f + .03f, z + .5f - .03f, paint * .75f, Surface.Paint, .4f);
                        // Only the top level gets a lid.
                        if (k == levels - 1)
                        {
                            Block(m, f, x - .575f + .1f, x + .575f - .1f, y + .8f - .03f, y + .8f - .01f, z - .5f + .1f, z + .5f - .1f, paint * .45f, Surface.Paint, .4f);
                        }
                    }
                }
            }
        }

        /// A lean-to on a four-corner footprint: a mono-pitch roof falling from the first side to the third, open
        /// on posts or walled, and freestanding or against a building.
        static void LeanTo(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            // Only a four-corner footprint is drawn; any other count adds nothing. Side 0→1 is the
            // high back and side 3→2 the low front.
            List<Vector2> fp = prop.Points("footprint");
            if (fp.Count != 4)
            {
                return;
            }

            float high = prop.Get("heightHigh", 3f);
            float lowH = prop.Get("heightLow", 2.5f);
            Color roofColor = prop.Color ?? new Color(.8f, .82f, .84f);
            // Reads the wall colour as 0..1 floats.
            Color wallColor = prop.Data["wallColor"] is JArray rgb ? new Color((float)rgb[0], (float)rgb[1], (float)rgb[2]) : new Color(.8f, .74f, .66f);
            bool open = prop.Flag("open");
            bool freestanding = prop.Flag("freestanding");
            // Assigned just before the walls are drawn. Wall reads it, so every Wall call must
            // come after that assignment.
            float roofInset;
            // The structure stands on the lowest corner's ground.
            float baseY = Mathf.Min(groundY(fp[0].x, fp[0].y), groundY(fp[1].x, fp[1].y), groundY(fp[2].x, fp[2].y), groundY(fp[3].x, fp[3].y));
            m.GroundY = baseY;
            m.TopY = baseY + high;

            Vector3 U(Vector2 p, float y)
            {
                return SiteFrame.ToUnity(p.x, baseY + y, p.y);
            }

            // The unit direction of the high edge, used as the orientation for posts, faces and
            // walls.
            Vector3 along = (U(fp[1], 0f) - U(fp[0], 0f)).normalized;

            void Posts(Vector2 p0, Vector2 p1, float y)
            {
                m.Use(Steel, Surface.Metal, .3f);
                // Posts at about 3 m spacing, at least one span, running from 0.2 m below the
                // local ground up to y.
                int count = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(p0, p1) / 3f));
                for (int i = 0; i <= count; i++)
                {
                    Vector2 p = Vector2.Lerp(p0, p1, (float)i / count);
                    float ground = groundY(p.x, p.y);
                    m.Beam(SiteFrame.ToUnity(p.x, ground - .2f, p.y), SiteFrame.ToUnity(p.x, baseY + y, p.y), .09f, .09f, along, BoxFace.None);
                }
            }

            void Wall(Vector2 p0, Vector2 p1, float h0, float h1, Vector3 normal)
            {
                Vector3 a = U(p0, 0f);
                Vector3 b = U(p1, 0f);
                // Each wall runs from 0.2 m below the base up to just under the roof, short by
                // roofInset.
                m.Quad(a - Vector3.up * .2f, b - Vector3.up * .2f, U(p1, h1 - roofInset), U(p0, h0 - roofInset), normal, (b - a).normalized);
            }

            // Horizontal, from the high side toward the low front.
            Vector3 outward = U(fp[3], 0f) - U(fp[0], 0f);
            outward.y = 0f;
            outward.Normalize();
            Vector3 r0 = U(fp[0], high);
            Vector3 r1 = U(fp[1], high);
            // The low edge overhangs the footprint by 0.3 m, measured along the two side edges.
            Vector3 r2 = U(fp[2] + (fp[2] - fp[1]).normalized * .3f, lowH);
            Vector3 r3 = U(fp[3] + (fp[3] - fp[0]).normalized * .3f, lowH);
            m.Use(roofColor, detailed ? Surface.CorrugatedRoof : Surface.Paint, .3f);
            m.Quad(r0, r1, r2, r3, Vector3.up + outward * .2f, along);
            if (!detailed)
            {
                m.Use(roofColor * .7f, Surface.Metal, .3f);
                // Coarse: a dark copy of the same quad facing down closes the underside.
                m.Quad(r0, r1, r2, r3, -Vector3.up, along);
            }
            else
            {
                m.Use(new Color(.5f, .5f, .5f), Surface.Metal, .3f);
                // In detail the underside is 0.08 below the top, giving the roof a thickness.
                m.Quad(r0 - Vector3.up * .08f, r1 - Vector3.up * .08f, r2 - Vector3.up * .08f, r3 - Vector3.up * .08f, -Vector3.up, along);
            }

            // The roof's height over the footprint's low side, short of the overhang.
            float depth = .5f * (Vector2.Distance(fp[0], fp[3]) + Vector2.Distance(fp[1], fp[2]));
            // The roof falls from high to lowH over the footprint's depth plus the 0.3 overhang,
            // so at the front line it is a little above lowH: depth 3, heights 3 and 2.5 give
            // about 2.55.
            float frontH = depth > .001f ? Mathf.Lerp(high, lowH, depth / (depth + .3f)) : lowH;
            if (open)
            {
                // A coarse lean-to against a building shows only its roof.
                if (!detailed && !freestanding)
                {
                    return;
                }

                // Front posts carry the roof at the front line; a freestanding one also gets back
                // posts at full height.
                Posts(fp[3], fp[2], frontH);
                if (freestanding)
                {
                    Posts(fp[0], fp[1], high);
                }

                // The slab is drawn only in detail, and on a freestanding lean-to only when "slab"
                // is set.
                if (!detailed || freestanding && !prop.Flag("slab"))
                {
                    return;
                }

                m.Use(Palette.Concrete, Surface.Concrete, .5f);
                m.Face(new[] { U(fp[0], .06f), U(fp[1], .06f), U(fp[2], .06f), U(fp[3], .06f) }, Vector3.up, along);
                return;
            }

            if (!detailed && !freestanding)
            {
                return;
            }

            m.Use(wallColor, detailed ? Surface.LapSiding : Surface.Paint, .35f);
            roofInset = detailed ? .03f : .01f;
            // The front wall, the two sloping sides and, when freestanding, a back wall. An
            // attached lean-to uses the building for its back.
            Wall(fp[3], fp[2], frontH, frontH, outward);
            Wall(fp[0], fp[3], high, frontH, -along);
            Wall(fp[1], fp[2], high, frontH, along);
            if (freestanding)
            {
                Wall(fp[1], fp[0], high, high, -outward);
            }

            if (!detailed)
            {
                return;
            }

            Vector2 mid = (fp[2] + fp[3]) / 2f;
            // The door is centred on the front, 40% of its width up to 2.6 m, and 0.5 m short of
            // lowH.
            float doorWidth = Mathf.Min(2.6f, Vector2.Distance(fp[2], fp[3]) * .4f);
            Vector3 door = U(mid, .05f) + outward * .03f;
            m.Use(new Color(.84f, .84f, .8f), Surface.Louver, .3f);
            m.Box(door + Vector3.up * (lowH - .5f) / 2f, along * doorWidth / 2f, Vector3.up * (lowH - .5f) / 2f, outward * .03f);
        }

        /// Rows of plant-nursery benches on a four-corner footprint; in detail with legs and hoop arches.
        static void Nursery(BuildingMesh m, SiteProp prop, Func<float, float, float> groundY, bool detailed)
        {
            List<Vector2> fp = prop.Points("footprint");
            if (fp.Count != 4)
            {
                return;
            }

            // The whole area stands on the ground at the footprint's centre.
            float baseY = groundY((fp[0].x + fp[2].x) / 2f, (fp[0].y + fp[2].y) / 2f);

            Vector3 U(Vector2 p, float y)
            {
                return SiteFrame.ToUnity(p.x, baseY + y, p.y);
            }

            m.GroundY = baseY;
            m.TopY = baseY + 2.2f;
            Vector2 length = fp[1] - fp[0];
            Vector2 depth = fp[3] - fp[0];
            // Rows default to one per 1.8 m of depth, at least two.
            int rows = (int)prop.Get("rows", Mathf.Max(2, Mathf.FloorToInt(depth.magnitude / 1.8f)));
            Vector3 along = (U(fp[1], 0f) - U(fp[0], 0f)).normalized;
            for (int r = 0; r < rows; r++)
            {
                float t = (r + .5f) / rows;
                Vector2 a = fp[0] + depth * t + length.normalized * .4f;
                Vector2 b = fp[0] + depth * t + length - length.normalized * .4f;
                // Each bench is centred in its strip, stops 0.4 m short of each end, and is up to
                // 1.2 m wide with 0.6 m left between benches: 5.4 m deep gives 3 rows and 1.2 m
                // benches.
                float benchWidth = Mathf.Min(1.2f, depth.magnitude / rows - .6f);
                Vector2 half = depth.normalized * benchWidth / 2f;
                m.Use(new Color(.1f, .1f, .1f), Surface.Paint, .3f);
                // A black top at 0.8 m, with plants on it at 0.9 (coarse) or 0.93 (detailed).
                m.Face(new[] { U(a - half, .8f), U(b - half, .8f), U(b + half, .8f), U(a + half, .8f) }, Vector3.up, along);
                if (!detailed)
                {
                    m.Use(new Color(.28f, .42f, .18f), Surface.Paint, .2f);
                    m.Face(new[] { U(a - half, .9f), U(b - half, .9f), U(b + half, .9f), U(a + half, .9f) }, Vector3.up, along);
                    continue;
                }

                m.Use(new Color(.3f, .45f, .2f), Surface.Foliage, .15f);
                m.Face(new[] { U(a - half * .95f, .93f), U(b - half * .95f, .93f), U(b + half * .95f, .93f), U(a + half * .95f, .93f) }, Vector3.up, along);
                m.Use(Steel, Surface.Metal, .3f);
                // Legs and hoops at about 2 m bays, at least two.
                int bays = Mathf.Max(2, Mathf.RoundToInt(Vector2.Distance(a, b) / 2f));
                for (int i = 0; i <= bays; i++)
                {
                    Vector2 p = Vector2.Lerp(a, b, (float)i / bays);
                    foreach (float side in new[] { -1f, 1f })
                    {
                        m.Beam(U(p + half * side * .9f, 0f), U(p + half * side * .9f, .8f), .04f, .04f, along, BoxFace.None);
                    }

                    // Each hoop starts 10% beyond the bench's edges and rises from 1.3 m to 2 m at
                    // its crown, in six segments plus a last one down to the far foot.
                    Vector3 foot0 = U(p - half * 1.1f, 0f);
                    Vector3 foot1 = U(p + half * 1.1f, 0f);
                    Vector3 prev = foot0;
                    for (int k = 1; k <= 6; k++)
                    {
                        float angle = Mathf.PI * k / 6f;
                        Vector3 q = Vector3.Lerp(foot0, foot1, (1f - Mathf.Cos(angle)) / 2f) + Vector3.up * (1.3f + .7f * Mathf.Sin(angle));
                        m.Beam(prev, q, .03f, .03f, along, BoxFace.None);
                        prev = q;
                    }

                    m.Beam(prev, foot1, .03f, .03f, along, BoxFace.None);
                }
            }
        }

        /// A prop's own frame: origin on the ground, F forward, S across.
        readonly struct Frame
        {
            /// <summary>
            /// A point at the ground under the prop's position, plus floorMeters when built by
            /// PropFrame.
            /// </summary>
            public readonly Vector3 Origin;
            public readonly Vector3 F;
            public readonly Vector3 S;

            public Frame(Vector2 at, float heading, float y)
            {
                Origin = SiteFrame.ToUnity(at.x, y, at.y);
                // Heading 0 gives F = (1, 0, 0) and S = (0, 0, −1); F stays horizontal for any
                // heading.
                F = new Vector3(Mathf.Cos(heading), 0f, -Mathf.Sin(heading));
                // S is always horizontal and square to F.
                S = Vector3.Cross(Vector3.up, F);
            }

            public Frame(Vector3 origin, Vector3 forward)
            {
                Origin = origin;
                // The given direction is flattened to the horizontal, so frames never tilt.
                F = new Vector3(forward.x, 0f, forward.z).normalized;
                S = Vector3.Cross(Vector3.up, F);
            }

            public Vector3 P(float x, float y, float z)
            {
                // y always runs along world up, whatever the heading.
                return Origin + F * x + Vector3.up * y + S * z;
            }
        }
    }
}
