/*
 * Turns a wall's drawn points into a Line whose edges are split into whole modules with mitred
 * corners. Layout then picks joint heights by drawing many random orders from a seed and keeping
 * the one RepeatScore rates least repetitive. Each placement is either rigid or bent. A rigid
 * placement reuses the library mesh through a sheared transform built by RigidMatrix and
 * ApplyMatrix. A bent placement gets its own copy of the vertices, moved onto the mitre and the
 * ground by Deform. BuildOverFrames runs this for each wall as a coroutine: it copies the bent
 * modules' source vertices on the main thread, deforms them on a worker, then creates LOD groups
 * that share one cached look material per wall.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// Dry-stone walls built from modules laid end to end along a drawn line. Each module runs
    /// between two joints at three heights. Modules on straight runs share the library's meshes.
    /// Modules next to a corner are bent onto the corner's mitre.
    /// </summary>
    public static class DryStoneWall
    {
        /// <summary>
        /// Library module sizes in mesh units: a module runs 2 along -x, 1 up y and 0.6 across z.
        /// Deform and RigidMatrix divide the wall's height and thickness by these to get scales,
        /// and Line uses the same 2 when it splits edges.
        /// </summary>
        public const float ModuleLength = 2f;
        public const float ModuleHeight = 1f;
        public const float ModuleThickness = 0.6f;

        /// <summary>
        /// The joint heights a module can start and end at. A module is named by its two joints.
        /// </summary>
        public const string Joints = "ABC";

        /// <summary>
        /// Every ordered pair of different joints, so six modules. No module has the same joint at
        /// both ends, which is why DrawJoints never repeats a joint.
        /// </summary>
        public static readonly string[] Modules = Joints.SelectMany(a =>
            Joints.Where(b => b != a).Select(b => $"{a}{b}")).ToArray();

        /// <summary>Tumbled start and end pieces, one for each joint.</summary>
        public static readonly string[] TumbledEnds = Joints.Select(j => $"TS{j}")
            .Concat(Joints.Select(j => $"TE{j}")).ToArray();

        public const float TumbleLength = 1.5f;
        public const float TumbleReach = 2.2f;

        public static readonly string[] Piers = { "P1", "P2" };

        /// <summary>
        /// Every piece name: the six modules, a start and an end piece for each joint, the tumbled
        /// ends and the piers. IsStart and IsEnd match only two-letter names, so the three-letter
        /// tumbled ends count as neither.
        /// </summary>
        public static readonly string[] Pieces = Modules.Concat(Joints.Select(j => $"S{j}"))
            .Concat(Joints.Select(j => $"E{j}")).Concat(TumbledEnds).Concat(Piers).ToArray();

        /// <summary>Three detail levels, named {piece}_LOD0 to {piece}_LOD2.</summary>
        public const int Levels = 3;

        /// <summary>
        /// The number of random joint orders that <see cref="JointOrder"/> draws for each wall. It
        /// keeps the order with the lowest <see cref="RepeatScore"/>.
        /// </summary>
        public const int LayoutDraws = 256;

        /// <summary>The screen heights at which each detail level hands over to the next.</summary>
        internal static readonly float[] Switches = { 0.15f, 0.045f, 0.0015f };

        /// <summary>
        /// Colours and strengths for one named stone, which LookMaterial writes into a material
        /// copy.
        /// </summary>
        public readonly struct Look
        {
            public readonly Color Fresh, Weathered, Lichen;
            public readonly float LichenCover;
            /// <summary>Scales how deep the pores and detail shade (the shader's _DetailDark, _PoreDark and _PoreDepth).</summary>
            public readonly float Pores;
            /// <summary>
            /// pores defaults to 1, which leaves _DetailDark, _PoreDark and _PoreDepth at their
            /// tuned values; the lighter stones in Looks pass 0.15 or 0.3.
            /// </summary>
            public Look(Color fresh, Color weathered, Color lichen, float lichenCover, float pores = 1f)
            {
                Fresh = fresh; Weathered = weathered; Lichen = lichen; LichenCover = lichenCover;
                Pores = pores;
            }
        }

        /// <summary>Cached for each (source material, look, bend) combination.</summary>
        private static readonly Dictionary<(int, string, bool), Material> lookMaterials = new();

        /// <summary>The shader's _ToneWeathering.</summary>
        public const float ToneWeathering = 1f;

        /// <summary>The shader's _ToneBrightness.</summary>
        public const float ToneBrightness = 0.4f;

        /// <summary>The shader's tuning parameters. They are copied onto every look material.</summary>
        [Tune] public static float DetailContrast = 0.45f, ReliefStrength = TumbleLength, DetailDark = ModuleThickness,
            PoreShadow = 1f, BumpLift = 0.15f, Matte = 0.8f, PoreSpan = TumbleLength, PoreGain = 6f, PoreDark = 0.5f, PoreDepth = 0.3f, AmbientRelief = 0.5f, AmbientPore = 0.5f, ScreenOcclusion = ToneBrightness, Specular = 1f,
            JointShade = 1f, JointDepth = 3f, JointSkyDepth = TumbleLength;

        /// <summary>The soil that heaps up in the courses.</summary>
        [Tune] public static float SoilCover = 0.85f, SoilHeight = 0.25f;
        /// <summary>
        /// Each component is divided by 255 to give a 0 to 1 colour, as Srgb does.
        /// </summary>
        [Tune] public static Color SoilColour = new(138 / 255f, 116 / 255f, 96 / 255f);

        /// <summary>
        /// RepeatScore penalties. RunWeight is added for each extra match once a periodic repeat
        /// keeps going, and TripleWeight for each repeat beyond the first inside an eight-module
        /// window.
        /// </summary>
        private const float RunWeight = 6f;
        private const float TripleWeight = 10f;

        /// <summary>
        /// Wall centreline data in the Unity ground plane, with x and z held as a Vector2. Arrays
        /// of length n - 1 hold one value per edge, while Points and Miters hold one value per
        /// point.
        /// </summary>
        public sealed class Line
        {
            public readonly Vector2[] Points;
            public readonly Vector2[] Directions;
            /// <summary>
            /// Inward is each direction turned clockwise, so it lies on the right of travel. The
            /// constructor orders the points so that this side faces away from outward.
            /// </summary>
            public readonly Vector2[] Inward;
            public readonly Vector2[] Miters;
            /// <summary>
            /// Scales[e] is half a module's length on edge e, so each module there is 2 × Scales[e]
            /// long and Counts[e] modules fill Lengths[e] exactly.
            /// </summary>
            public readonly float[] Lengths, Scales;
            public readonly int[] Counts;
            /// <summary>The first and last points coincide. This needs four points or more.</summary>
            public readonly bool Closed;
            /// <summary>The module scale used to divide the line. Each edge is then stretched to a whole number of modules.</summary>
            public readonly float ModuleScale;

            public Line(IReadOnlyList<Vector2> face, Vector2 outward, float moduleScale = 1f)
            {
                // Clamped to at least 0.1 so the edge division below can neither divide by zero
                // nor produce a huge module count.
                ModuleScale = Mathf.Max(0.1f, moduleScale);
                int n = face.Count;
                if (n < 2) throw new ArgumentException("A wall line needs two points or more.", nameof(face));
                var pts = new List<Vector2>(face);
                // Face order: the inward side is on the right of travel.
                var d = pts[1] - pts[0];
                var t = d.normalized;
                // Only the first section decides the order: if its right-hand normal points along
                // outward, the whole list is reversed. If the first two points coincide, t is
                // zero, the test gives 0 and the order is kept.
                if (Vector2.Dot(new Vector2(t.y, -t.x), outward) > 0) pts.Reverse();
                Points = pts.ToArray();
                // At least four points are needed, which is a triangle of three corners plus the
                // repeated first point. A shorter list with matching ends is treated as open.
                Closed = n >= 4 && (Points[0] - Points[n - 1]).sqrMagnitude < 1e-4f;
                Directions = new Vector2[n - 1];
                Inward = new Vector2[n - 1];
                Lengths = new float[n - 1];
                Scales = new float[n - 1];
                Counts = new int[n - 1];
                for (int i = 0; i + 1 < n; i++)
                {
                    var span = Points[i + 1] - Points[i];
                    Lengths[i] = span.magnitude;
                    // A repeated point leaves a section of length 0. That section takes the previous section's direction.
                    Directions[i] = Lengths[i] > 1e-5f ? span / Lengths[i] : (i > 0 ? Directions[i - 1] : Vector2.right);
                    Inward[i] = new Vector2(Directions[i].y, -Directions[i].x);
                    // Example: an edge 7.4 long with module scale 1 gives 7.4 / 2 = 3.7, which
                    // rounds to 4 modules, and a scale of 7.4 / 8 = 0.925, so each module is 1.85
                    // long. A zero-length edge still gets one module with scale 0, and Layout
                    // skips it.
                    Counts[i] = Mathf.Max(1, Mathf.RoundToInt(Lengths[i] / (2f * ModuleScale)));
                    Scales[i] = Lengths[i] / (Counts[i] * 2f);
                }
                // The mitre at each inner point has length 1 / cos(half the turn), so faces offset
                // along it stay parallel to both sections.
                Miters = new Vector2[n];
                // Open ends keep the plain normal so the first and last modules end square; the
                // closed case below overwrites both.
                Miters[0] = Inward[0];
                Miters[n - 1] = Inward[n - 2];
                // For unit normals meeting at angle θ, a + b has length 2cos(θ/2) and 1 + a·b
                // equals 2cos²(θ/2), so the quotient has length 1/cos(θ/2). A right-angle corner
                // gives a + b, of length √2, and parallel normals return the normal itself.
                for (int i = 1; i + 1 < n; i++) Miters[i] = Miter(Inward[i - 1], Inward[i]);
                // On a closed line the first and last points are the same corner, so both get the
                // single mitre between the last section and the first.
                if (Closed) Miters[n - 1] = Miters[0] = Miter(Inward[n - 2], Inward[0]);
            }

            /// <summary>The divisor is capped at 0.18 so a hairpin turn stays finite.</summary>
            private static Vector2 Miter(Vector2 a, Vector2 b) => (a + b) / Mathf.Max(0.18f, 1f + Vector2.Dot(a, b));

            /// <summary>
            /// The offset direction at distance s along an edge. It starts at the corner mitres at
            /// the ends and eases into the inward normal within one module of each end. An edge with
            /// a single module blends from one end to the other.
            /// </summary>
            public Vector2 MiterAt(int edge, float s)
            {
                var a = Miters[edge];
                var b = Miters[edge + 1];
                var n = Inward[edge];
                float l = Mathf.Max(1e-5f, Lengths[edge]);
                // Lerp clamps its parameter, so any s beyond either end keeps the end mitre.
                if (Counts[edge] == 1) return Vector2.Lerp(a, b, s / l);
                // reach is one module on this edge, so only the first and last modules of an edge
                // lean into the corners.
                float reach = 2f * Scales[edge];
                if (s < reach) return Vector2.Lerp(a, n, s / reach);
                // Example with three modules of 2 on an edge of 6: s = 1 is halfway from the first
                // mitre to the normal, s from 2 to 4 gives the plain normal, and s = 5 is halfway
                // to the second mitre.
                if (s > l - reach) return Vector2.Lerp(n, b, (s - (l - reach)) / reach);
                return n;
            }

            /// <summary>Whether the offset is the edge's plain inward normal at both s0 and s1.</summary>
            public bool Straight(int edge, float s0, float s1) =>
                (MiterAt(edge, s0) - Inward[edge]).sqrMagnitude < 1e-8f && (MiterAt(edge, s1) - Inward[edge]).sqrMagnitude < 1e-8f;
        }

        /// <summary>
        /// One piece of the layout: its name, the edge it sits on, where along that edge it starts
        /// and the length scale of its module unit.
        /// </summary>
        public readonly struct Placement
        {
            public readonly string Module;
            public readonly int Edge;
            public readonly float Offset, Scale;

            /// <summary>The offset is measured along the edge from its first point, at the edge's module scale.</summary>
            public Placement(string module, int edge, float offset, float scale)
            {
                Module = module; Edge = edge; Offset = offset; Scale = scale;
            }

            /// <summary>
            /// The stretch of edge the piece covers. Start pieces take half a module before their
            /// offset, end pieces half a module after it, and modules a full module after it. With
            /// scale 1.1, a module at offset 2.2 covers 2.2 to 4.4 and a start piece at 0 covers
            /// -1.1 to 0.
            /// </summary>
            public (float, float) Span =>
                DryStoneWall.IsStart(Module) ? (Offset - ModuleLength / 2f * Scale, Offset)
                : DryStoneWall.IsEnd(Module) ? (Offset, Offset + ModuleLength / 2f * Scale)
                : (Offset, Offset + ModuleLength * Scale);
        }

        /// <summary>
        /// A wall as loaded from the site, in site coordinates; Line() converts it for building.
        /// </summary>
        public sealed class Wall
        {
            public string Id;
            public string Model;
            /// <summary>
            /// A key into Looks. LookMaterial falls back to dark-basalt for null or unknown names.
            /// </summary>
            public string Rocks = "dark-basalt";
            public List<Vector2> Points;
            /// <summary>
            /// Only x and z reach Line, which uses them to keep or reverse the point order.
            /// </summary>
            public Vector3 Outward;
            public float Height;
            public float Thickness;

            public DryStoneWall.Line Line()
            {
                var unityPoints = new List<Vector2>();
                foreach (var point in Points)
                {
                    // Site points are converted to Unity space and flattened to (x, z); height
                    // plays no part here.
                    var unity = SiteFrame.ToUnity(point.x, 0f, point.y);
                    unityPoints.Add(new Vector2(unity.x, unity.z));
                }
                // The module scale is the height over a module's height, so a wall 1.5 high aims
                // for modules 3 long before each edge is rounded to whole modules.
                return new DryStoneWall.Line(unityPoints, new Vector2(Outward.x, Outward.z), Height / ModuleHeight);
            }
        }

        /// <summary>
        /// Modules can never match these tests, because their names start with a joint letter from
        /// A, B or C.
        /// </summary>
        public static bool IsStart(string piece) => piece.Length == 2 && piece[0] == 'S';
        public static bool IsEnd(string piece) => piece.Length == 2 && piece[0] == 'E';

        private static UnityEngine.Color Srgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f);

        /// <summary>
        /// Returns a copy of <paramref name="source"/> coloured with the named look. Copies are
        /// cached for each (source, rocks, bend) combination.
        ///
        /// If <paramref name="bend"/> is set, the material turns on the shader's
        /// <c>_WALL_BEND</c> keyword.
        /// </summary>
        public static Material LookMaterial(Material source, string rocks, bool bend = false)
        {
            // A null or unknown name becomes dark-basalt before the cache key is formed, so both
            // share the dark-basalt copy.
            if (rocks == null || !Looks.ContainsKey(rocks)) rocks = "dark-basalt";
            var key = (source.GetInstanceID(), rocks, bend);
            // Unity's null check fails on a cached material that has been destroyed, so a fresh
            // copy replaces it.
            if (lookMaterials.TryGetValue(key, out var existing) && existing != null) return existing;
            var look = Looks[rocks];
            // The copy keeps the source's shader, textures and other properties; the lines below
            // override the colour and tuning properties.
            var material = new Material(source) { name = $"{source.name} ({rocks}{(bend ? ", bent" : "")})" };
            if (bend) material.EnableKeyword("_WALL_BEND");
            material.SetColor("_FreshColor", look.Fresh);
            material.SetColor("_WeatheredColor", look.Weathered);
            // The tuning fields are read only here, so a change to them reaches only materials
            // created afterwards; cached copies keep the old values.
            material.SetFloat("_Detail", DetailContrast);
            material.SetFloat("_Relief", ReliefStrength);
            // The look's pores scale its own depth.
            material.SetFloat("_DetailDark", DetailDark * look.Pores);
            material.SetFloat("_PoreShadow", PoreShadow);
            material.SetFloat("_BumpLift", BumpLift);
            material.SetFloat("_Matte", Matte);
            material.SetFloat("_AmbientRelief", AmbientRelief);
            material.SetFloat("_AmbientPore", AmbientPore);
            material.SetFloat("_ScreenOcclusion", ScreenOcclusion);
            material.SetFloat("_PoreSpan", PoreSpan);
            material.SetFloat("_PoreGain", PoreGain);
            material.SetFloat("_PoreDark", PoreDark * look.Pores);
            material.SetFloat("_PoreDepth", PoreDepth * look.Pores);
            material.SetFloat("_Specular", Specular);
            material.SetFloat("_JointShade", JointShade);
            material.SetFloat("_JointDepth", JointDepth);
            material.SetFloat("_JointSkyDepth", JointSkyDepth);
            material.SetColor("_LichenColor", look.Lichen);
            material.SetFloat("_Lichen", look.LichenCover);
            material.SetFloat("_ToneWeathering", ToneWeathering);
            material.SetFloat("_ToneBrightness", ToneBrightness);
            material.SetColor("_SoilColor", SoilColour);
            material.SetFloat("_Soil", SoilCover);
            material.SetFloat("_SoilHeight", SoilHeight);
            lookMaterials[key] = material;
            return material;
        }

        // Fresh is the colour of the cavities, Weathered the colour of the faces, and Lichen the colour of the caps.
        public static readonly IReadOnlyDictionary<string, Look> Looks = new Dictionary<string, Look>
        {
            ["red-brown"] = new(Srgb(60, 50, 43), Srgb(131, 94, 71), Srgb(168, 164, 140), 0.06f),
            ["dark-basalt"] = new(Srgb(60, 55, 51), Srgb(118, 86, 65), Srgb(160, 160, 140), 0.05f),
            ["mossy-grey"] = new(Srgb(62, 62, 61), Srgb(96, 90, 82), Srgb(84, 104, 52), 0.45f),
            ["light-granite"] = new(Srgb(92, 94, 98), Srgb(120, 121, 124), Srgb(150, 152, 132), 0.08f, 0.3f),
            ["sandstone"] = new(Srgb(120, 92, 60), Srgb(150, 118, 80), Srgb(140, 140, 112), 0.05f, 0.15f),
            ["limestone"] = new(Srgb(112, 110, 100), Srgb(138, 134, 120), Srgb(84, 86, 76), 0.2f, 0.15f),
            ["coral-block"] = new(Srgb(140, 118, 88), Srgb(172, 148, 112), Srgb(150, 146, 120), 0.04f, 0.15f),
        };

        /// <summary>
        /// Lays the line out as one start piece, the modules of every edge, and one end piece. A
        /// closed line has no start or end piece. Consecutive modules share their joints.
        /// </summary>
        public static List<Placement> Layout(Line line, int seed)
        {
            // Counts only edges of at least 0.001, as the loop below does, so the joint array has
            // exactly one entry per module boundary that gets placed.
            int count = 0;
            for (int e = 0; e < line.Lengths.Length; e++)
            {
                if (line.Lengths[e] >= 0.001f) count += line.Counts[e];
            }
            // Seeded, so the same line and seed always give the same layout.
            var joints = JointOrder(count, line.Closed, seed);
            var placements = new List<Placement>();
            // The start piece takes the first joint so it meets the first module's start. It is
            // sized by the line's module scale, not by an edge's scale.
            if (!line.Closed)
                placements.Add(new Placement($"S{Joints[joints[0]]}", 0, 0f, line.ModuleScale));
            int next = 0;
            for (int e = 0; e < line.Lengths.Length; e++)
            {
                if (line.Lengths[e] < 0.001f) continue;
                // next runs over all of the wall's modules across edges, so joints carry over
                // corners: the last module of one edge ends on the joint where the next edge's
                // first module starts.
                for (int m = 0; m < line.Counts[e]; m++, next++)
                {
                    // Offsets step by one module on this edge: with a scale of 0.925, the modules
                    // start at 0, 1.85, 3.7 and 5.55.
                    placements.Add(new Placement($"{Joints[joints[next]]}{Joints[joints[next + 1]]}", e,
                        m * ModuleLength * line.Scales[e], line.Scales[e]));
                }
            }
            int last = line.Lengths.Length - 1;
            // The end piece sits at the far end of the last edge and takes the final joint. A
            // closed line gets no end piece, and its final joint equals the first.
            if (!line.Closed)
                placements.Add(new Placement($"E{Joints[joints[count]]}", last, line.Lengths[last], line.ModuleScale));
            return placements;
        }

        /// <summary>
        /// The joint at each of the wall's <paramref name="count"/> + 1 module boundaries. The
        /// method draws several random orders and keeps the one with the fewest repeats.
        /// </summary>
        public static int[] JointOrder(int count, bool closed, int seed)
        {
            // A closed wall with one module would need a module that starts and ends on the same
            // joint, and no such module exists.
            if (closed && count < 2)
                throw new ArgumentException($"A closed dry-stone wall needs at least two modules; this one has {count}.");
            // One generator feeds every draw, so the result depends only on count, closed and
            // seed.
            var random = new System.Random(seed);
            int[] best = null;
            float bestScore = float.MaxValue;
            for (int draw = 0; draw < LayoutDraws; draw++)
            {
                var joints = DrawJoints(count, closed, random);
                float score = RepeatScore(joints);
                // The comparison is strictly less, so on a tie the earliest draw wins. The first
                // draw always beats MaxValue, so best is never null.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = joints;
                }
            }
            return best;
        }

        /// <summary>
        /// Draws count + 1 joint indices in which each joint differs from the one before, so every
        /// adjacent pair names a real module. On a closed wall the last joint is forced to equal
        /// the first, so the seam module links back to the start.
        /// </summary>
        private static int[] DrawJoints(int count, bool closed, System.Random random)
        {
            int kinds = Joints.Length;
            var joints = new int[count + 1];
            joints[0] = random.Next(kinds);
            var allowed = new int[kinds];
            for (int i = 1; i <= count; i++)
            {
                if (closed && i == count)
                {
                    joints[i] = joints[0];
                    break;
                }
                // On a closed wall, the joint before the seam must also differ from the first joint.
                int avoid = closed && i == count - 1 ? joints[0] : joints[i - 1];
                int options = 0;
                for (int j = 0; j < kinds; j++)
                {
                    // Three joints minus at most two exclusions always leave one or two options.
                    // Before the seam only one remains when the previous joint differs from the
                    // first.
                    if (j != joints[i - 1] && j != avoid) allowed[options++] = j;
                }
                joints[i] = allowed[random.Next(options)];
            }
            return joints;
        }

        /// <summary>
        /// Scores how repetitive a joint order looks. Short periods of the same module cost the
        /// most, and each run of repeats costs more the longer it lasts. A module that comes back
        /// twice or more within a few places also adds to the score.
        /// </summary>
        public static float RepeatScore(IReadOnlyList<int> joints)
        {
            // Compares module x with module y, where each module is a pair of consecutive joints.
            bool Same(int x, int y) => joints[x] == joints[y] && joints[x + 1] == joints[y + 1];

            int modules = joints.Count - 1;
            float score = 0f;
            // Period 1 is skipped because neighbouring modules can never match, which would need
            // two equal consecutive joints. The cap of 40 bounds the work on long walls.
            for (int period = 2; period <= Mathf.Min(modules - 1, 40); period++)
            {
                // Periods above 3 add nothing for a single match and cost only through the run
                // penalty.
                float weight = period switch { 2 => 4f, 3 => 2f, _ => 0f };
                int run = 0;
                for (int i = 0; i + period < modules; i++)
                {
                    if (!Same(i, i + period))
                    {
                        run = 0;
                    }
                    else
                    {
                        run++;
                        // Example with joints A B A B A, giving modules AB BA AB BA. At period 2,
                        // i = 0 matches for 4 and i = 1 continues the run for 4 + 6, making 14.
                        // Period 3 matches nothing and the window below finds only one repeat, so
                        // the total is 14.
                        score += weight + RunWeight * Mathf.Max(0, run - 1);
                    }
                }
            }
            for (int i = 0; i < modules; i++)
            {
                int repeats = 0;
                // Looks at the seven modules after i. Only two or more matches there count, and
                // each match beyond the first adds TripleWeight.
                for (int j = i + 1; j < modules && j < i + 8; j++)
                {
                    if (Same(i, j)) repeats++;
                }
                if (repeats >= 2) score += TripleWeight * (repeats - 1);
            }
            return score;
        }

        /// <summary>
        /// Whether a placement can reuse the shared mesh. Start and end pieces always can, and so
        /// can any module that lies where the edge is straight.
        /// </summary>
        public static bool IsRigid(Line line, Placement placement)
        {
            // Start and end pieces are never deformed, whatever the corner.
            if (IsStart(placement.Module) || IsEnd(placement.Module)) return true;
            var (s0, s1) = placement.Span;
            // Module spans line up with MiterAt's one-module blend zones, so the offset is plain
            // across a module exactly when it is plain at both ends.
            return line.Straight(placement.Edge, s0, s1);
        }

        /// <summary>The ground height under the middle of the wall's thickness, at distance s along an edge.</summary>
        public static float GroundAt(Line line, int edge, float s, float thickness, Func<float, float, float> groundAtUnity)
        {
            // The sample point is offset half the thickness along the mitre, which puts it in the
            // middle of the wall. Only the mitre's s is clamped to the edge, so a start piece's
            // negative s samples before the edge's first point.
            var at = line.Points[edge] + line.Directions[edge] * s
                + line.MiterAt(edge, Mathf.Clamp(s, 0f, line.Lengths[edge])) * (thickness / 2f);
            return groundAtUnity(at.x, at.y);
        }

        /// <summary>
        /// Bends a module's vertices onto the line. The module's -x runs along the edge and its z
        /// runs along the local mitre. Each vertex stands on the ground beneath it.
        /// </summary>
        public static void Deform(Vector3[] vertices, Vector3[] normals, Vector3[] outVertices, Vector3[] outNormals,
            Line line, Placement placement, float height, float thickness, Func<float, float, float> groundAtUnity)
        {
            int edge = placement.Edge;
            var origin = line.Points[edge];
            var along = line.Directions[edge];
            var inward = line.Inward[edge];
            // Both scales turn library units into the wall's size: a wall height of 1.5 gives 1.5,
            // and a thickness of 0.9 over 0.6 also gives 1.5.
            float heightScale = height / ModuleHeight;
            float thicknessScale = thickness / ModuleThickness;
            for (int i = 0; i < vertices.Length; i++)
            {
                var vertex = vertices[i];
                // Module x runs negative along the edge, so x = 0 maps to the offset and x = -2 to
                // the far end of the module.
                float s = placement.Offset + -vertex.x * placement.Scale;
                var onLine = origin + along * s;
                var miter = line.MiterAt(edge, Mathf.Clamp(s, 0f, line.Lengths[edge]));
                // The across position follows the local mitre, which is longer than 1 near
                // corners, so the faces of both sections meet along the mitre line.
                var flat = onLine + miter * (vertex.z * thicknessScale);
                // Each vertex stands on the ground sampled at its own distance along the edge, so
                // the foot follows the terrain under the module rather than a straight slope.
                outVertices[i] = new Vector3(flat.x, GroundAt(line, edge, s, thickness, groundAtUnity) + vertex.y * heightScale, flat.y);
                var normal = normals[i];
                // Dividing each component by its axis scale is the inverse transpose of the
                // stretch. The normal is then rebuilt on the edge's plain along and inward axes.
                float alongPart = -normal.x / placement.Scale;
                float inwardPart = normal.z / thicknessScale;
                var bentNormal = new Vector3(along.x * alongPart + inward.x * inwardPart, normal.y / heightScale,
                    along.y * alongPart + inward.y * inwardPart);
                // A normal that cancels to near zero is replaced by straight up, so normalising
                // never divides by zero.
                outNormals[i] = bentNormal.sqrMagnitude > 1e-12f ? bentNormal.normalized : Vector3.up;
            }
        }

        /// <summary>
        /// The transform of a rigid placement. A module is sheared so its foot follows the ground
        /// from one end to the other. Start and end pieces stay level.
        /// </summary>
        public static Matrix4x4 RigidMatrix(Line line, Placement placement, float height, float thickness, Func<float, float, float> groundAtUnity)
        {
            int edge = placement.Edge;
            var along = line.Directions[edge];
            var inward = line.Inward[edge];
            float heightScale = height / ModuleHeight;
            float thicknessScale = thickness / ModuleThickness;
            // Ground is sampled at the placement's offset; start and end pieces use only this
            // height, so they stay level.
            float ground = GroundAt(line, edge, placement.Offset, thickness, groundAtUnity);
            float slope = 0f;
            if (!IsStart(placement.Module) && !IsEnd(placement.Module))
            {
                float length = ModuleLength * placement.Scale;
                // Example: a scale of 1.1 gives a length of 2.2. Ground at 10 under the start and
                // 10.4 under the end gives a slope of 0.4 / 2.2.
                slope = (GroundAt(line, edge, placement.Offset + length, thickness, groundAtUnity) - ground) / length;
            }
            var at = line.Points[edge] + along * placement.Offset;
            var matrix = Matrix4x4.identity;
            // Module x maps to -along, and the -slope term lifts the foot as x goes negative. In
            // the example, vertex x = -2 rises by 2 × slope × 1.1 = 0.4 and meets the ground at
            // the far end.
            matrix.SetColumn(0, new Vector4(-along.x * placement.Scale, -slope * placement.Scale, -along.y * placement.Scale, 0f));
            matrix.SetColumn(1, new Vector4(0f, heightScale, 0f, 0f));
            matrix.SetColumn(2, new Vector4(inward.x * thicknessScale, 0f, inward.y * thicknessScale, 0f));
            // The origin is the centreline point at the offset, at the ground height sampled in
            // the middle of the thickness.
            matrix.SetColumn(3, new Vector4(at.x, ground, at.y, 1f));
            return matrix;
        }

        /// <summary>
        /// Puts a sheared matrix onto two transforms. A transform cannot shear by itself, so the
        /// vertical shear is split into a rotation, a scale and a second rotation. The outer
        /// transform takes the first rotation and the scale. The inner transform takes the second rotation.
        /// </summary>
        public static void ApplyMatrix(Transform outer, Transform inner, Matrix4x4 m, Transform parent)
        {
            Vector3 along = m.GetColumn(0);
            Vector3 up = m.GetColumn(1);
            Vector3 across = m.GetColumn(2);
            // Local z becomes the inward direction, and local x (up × forward) comes out as
            // -along. Seen in this frame, column 0 is (length, shear) and column 1 is (0, height).
            var facing = Quaternion.LookRotation(across.normalized, Vector3.up);
            float length = new Vector2(along.x, along.z).magnitude;
            float shear = along.y;
            float height = up.y;
            // These steps give the closed-form singular value decomposition of the 2×2 block
            // [[length, 0], [shear, height]]. The block equals a rotation by outerAngle, times a
            // scale by scaleX and scaleY, times a rotation by innerAngle, all about local z. With
            // no shear and a length of at least the height, both angles are 0.
            float sumHalf = (length + height) / 2f;
            float differenceHalf = (length - height) / 2f;
            float shearLow = shear / 2f;
            float shearHigh = shear / 2f;
            float outerRadius = Mathf.Sqrt(sumHalf * sumHalf + shearHigh * shearHigh);
            float innerRadius = Mathf.Sqrt(differenceHalf * differenceHalf + shearLow * shearLow);
            float scaleX = outerRadius + innerRadius;
            float scaleY = outerRadius - innerRadius;
            float lowAngle = Mathf.Atan2(shearLow, differenceHalf);
            float highAngle = Mathf.Atan2(shearHigh, sumHalf);
            float innerAngle = (highAngle - lowAngle) / 2f;
            float outerAngle = (highAngle + lowAngle) / 2f;
            outer.SetParent(parent, false);
            outer.localPosition = m.GetColumn(3);
            outer.localRotation = facing * Quaternion.Euler(0f, 0f, outerAngle * Mathf.Rad2Deg);
            // The z scale is the length of column 2, which is the thickness scale; rotations about
            // z leave it untouched.
            outer.localScale = new Vector3(scaleX, scaleY, across.magnitude);
            // The inner transform carries the rotation that applies to the mesh first, so the
            // renderers must hang below it.
            inner.SetParent(outer, false);
            inner.localPosition = Vector3.zero;
            inner.localRotation = Quaternion.Euler(0f, 0f, innerAngle * Mathf.Rad2Deg);
            inner.localScale = Vector3.one;
        }

        /// <summary>
        /// The site's rock walls that have a model in the library. A wall whose model is missing
        /// is logged and left to the mortared wall.
        /// </summary>
        public static List<Wall> Walls(string siteId, ModelLibrary library)
        {
            var walls = new List<Wall>();
            foreach (var rockWall in SiteGardenFeatures.LoadRockWalls(siteId))
            {
                // Walls without a model are left out without a log entry.
                if (rockWall.Model == null) continue;
                // A missing library or model is logged and the wall is skipped, so BuildOverFrames
                // can read the model's Value without a check.
                if (library == null || !library.Wall(rockWall.Model).HasValue)
                {
                    Debug.LogError($"Rock walls: {rockWall.Id} has model '{rockWall.Model}', which the model library does not have, so it draws as the mortared wall. Run unity/tools/gb.sh setup (and git lfs pull) and build again.");
                    continue;
                }
                // Only the first segment's third item is kept, as the wall's outward direction for
                // Line.
                var segments = rockWall.Segments();
                walls.Add(new Wall
                {
                    Id = rockWall.Id,
                    Model = rockWall.Model,
                    Rocks = rockWall.Rocks,
                    Points = rockWall.Points,
                    Outward = segments[0].Item3,
                    Height = rockWall.Height,
                    Thickness = rockWall.Thickness,
                });
            }
            return walls;
        }

        /// <summary>
        /// Builds the walls under <paramref name="parent"/> over several frames. For each wall, the
        /// bent modules are deformed on a worker thread. Then every placement gets its LOD group,
        /// yielding after every 24 placements.
        /// </summary>
        public static IEnumerator BuildOverFrames(List<Wall> walls, ModelLibrary library, Func<float, float, float> groundY, Transform parent)
        {
            // Deform and RigidMatrix sample in Unity x and z; this converts back to site
            // coordinates before calling groundY.
            float GroundAtUnity(float x, float z)
            {
                var (siteX, siteZ) = SiteFrame.FromUnity(new Vector3(x, 0f, z));
                return groundY(siteX, siteZ);
            }

            // With no walls, no root object is created.
            if (walls.Count == 0) yield break;
            var root = new GameObject("Dry stone walls");
            root.transform.SetParent(parent, false);
            // Collected across all walls, so ReleaseTextureCopies runs once for each source, after
            // every wall has been built.
            var sourceMaterials = new HashSet<Material>();
            int rigidCount = 0;
            int bentCount = 0;
            foreach (var wall in walls)
            {
                var model = library.Wall(wall.Model).Value;
                sourceMaterials.Add(model.material);
                // Every piece of the wall, rigid or bent, uses this one copy, made with bend
                // false.
                var material = LookMaterial(model.material, wall.Rocks, false);
                var meshes = new Dictionary<string, Mesh>();
                foreach (var mesh in model.meshes)
                {
                    if (mesh != null) meshes[mesh.name] = mesh;
                }
                var line = wall.Line();
                // The hash is masked to a non-negative int, so a wall's Id always gives the same
                // layout.
                var placements = Layout(line, (int)BuildingDesigns.Hash(wall.Id) & int.MaxValue);

                // Mesh data can only be read on the main thread, so the sources are copied out first.
                var bentSources = new Dictionary<string, (Vector3[] vertices, Vector3[] normals)>();
                // Each source is copied once per name, so placements that share a module share one
                // copy of its vertices and normals.
                for (int i = 0; i < placements.Count; i++)
                {
                    if (IsRigid(line, placements[i])) continue;
                    for (int level = 0; level < Levels; level++)
                    {
                        string name = $"{placements[i].Module}_LOD{level}";
                        if (!bentSources.ContainsKey(name) && meshes.TryGetValue(name, out var sourceMesh))
                            bentSources[name] = (sourceMesh.vertices, sourceMesh.normals);
                    }
                }
                // One slot for each placement and level. Rigid placements and missing sources
                // leave their slots empty.
                var bent = new (Vector3[] vertices, Vector3[] normals)[placements.Count, Levels];
                // The worker reads only the copied arrays, the line and the placements, and it
                // calls GroundAtUnity, so groundY also runs on the worker thread.
                var work = Workers.Run(() =>
                {
                    for (int i = 0; i < placements.Count; i++)
                    {
                        if (IsRigid(line, placements[i])) continue;
                        for (int level = 0; level < Levels; level++)
                        {
                            if (!bentSources.TryGetValue($"{placements[i].Module}_LOD{level}", out var source)) continue;
                            var vertices = new Vector3[source.vertices.Length];
                            var normals = new Vector3[source.vertices.Length];
                            Deform(source.vertices, source.normals, vertices, normals, line, placements[i], wall.Height, wall.Thickness, GroundAtUnity);
                            bent[i, level] = (vertices, normals);
                        }
                    }
                });
                while (!work.IsCompleted) yield return null;
                // The coroutine waits one frame at a time. A worker failure is rethrown here and
                // ends the coroutine before this wall's objects are created.
                if (work.Exception != null) throw work.Exception.GetBaseException();

                var wallObject = new GameObject(wall.Id);
                wallObject.transform.SetParent(root.transform, false);
                for (int i = 0; i < placements.Count; i++)
                {
                    var placement = placements[i];
                    bool rigid = IsRigid(line, placement);
                    // The index suffix keeps piece names unique within a wall.
                    var piece = new GameObject($"{placement.Module}{i}");
                    Transform holder;
                    if (rigid)
                    {
                        // A rigid piece needs two transforms. The piece holds the first rotation
                        // and the scale, the shear child holds the second rotation, and the LOD
                        // objects hang under the shear child.
                        var shear = new GameObject("shear").transform;
                        ApplyMatrix(piece.transform, shear, RigidMatrix(line, placement, wall.Height, wall.Thickness, GroundAtUnity), wallObject.transform);
                        holder = shear;
                        rigidCount++;
                    }
                    else
                    {
                        // Bent vertices are already in the line's coordinates, so the piece sits
                        // at the wall object's origin with no transform of its own.
                        piece.transform.SetParent(wallObject.transform, false);
                        holder = piece.transform;
                        bentCount++;
                    }
                    var lods = new List<LOD>();
                    for (int level = 0; level < Levels; level++)
                    {
                        string name = $"{placement.Module}_LOD{level}";
                        // A level the library lacks is left out, so a piece can have fewer than
                        // three LODs, while Switches is still indexed by level.
                        if (!meshes.TryGetValue(name, out var source)) continue;
                        Mesh mesh;
                        if (rigid)
                        {
                            mesh = source;
                        }
                        else
                        {
                            // An empty slot means no source was copied for this level, so the
                            // level is skipped.
                            if (bent[i, level].vertices == null) continue;
                            mesh = new Mesh { name = $"{wall.Id} {i} {name}" };
                            // Vertices are set before triangles so that every index is in range
                            // when the triangles are assigned.
                            mesh.vertices = bent[i, level].vertices;
                            mesh.normals = bent[i, level].normals;
                            mesh.uv = source.uv;
                            mesh.colors32 = source.colors32;
                            mesh.triangles = source.triangles;
                            mesh.RecalculateBounds();
                            // Outside the editor, the CPU copy is released after upload and the
                            // mesh is no longer readable.
                            if (!Application.isEditor) mesh.UploadMeshData(true);
                        }
                        var levelObject = new GameObject($"LOD{level}");
                        levelObject.transform.SetParent(holder, false);
                        levelObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var renderer = levelObject.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = material;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                        // Each level is drawn until the piece's screen height falls below that
                        // level's entry in Switches. Below the last entry, 0.0015, the piece is
                        // culled.
                        lods.Add(new LOD(Switches[level], new Renderer[] { renderer }));
                    }
                    var group = piece.AddComponent<LODGroup>();
                    group.fadeMode = LODFadeMode.CrossFade;
                    group.animateCrossFading = true;
                    group.SetLODs(lods.ToArray());
                    group.RecalculateBounds();
                    // Yields after the 24th, 48th and later placements of each wall; the count
                    // restarts with every wall.
                    if (i % 24 == 23) yield return null;
                }
            }
            foreach (var sourceMaterial in sourceMaterials) ModelLibrary.ReleaseTextureCopies(sourceMaterial);
            // Rigid counts pieces on shared library meshes; bent counts pieces that got their own
            // deformed meshes.
            Debug.Log($"Dry stone walls: {walls.Count} walls, {rigidCount} modules on shared meshes, {bentCount} bent at corners.");
        }
    }
}
