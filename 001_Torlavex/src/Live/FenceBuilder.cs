/*
 * Generates repeatable fence geometry. Build turns site cells and "a|b" segment keys into two
 * meshes: a posts mesh holding log corner posts plus two split line posts per segment, and a wires
 * mesh of panel strips. When plain is set it hands off to BuildPreview, which makes cylinders for
 * viewing from far away. LineFence, PastureWires, AnchorPost and BrokenSegment reuse the same
 * LogPost, SplitPost and Panel builders for other fence forms. Every builder appends into a
 * FenceMesh, which keeps parallel vertex channels, orients triangles by their stored normals and
 * mirrors z when it writes the Unity Mesh. All random draws come from generators seeded by hashing
 * an id or key, so reordering any draw changes every rebuilt fence.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// Builds the fence as TWO meshes: posts and wires.  Variation comes
    /// from each post's id hash, so the same fence rebuilds identically.
    public static class FenceBuilder
    {
        /// <summary>
        /// Nominal log post height above ground; LogPostHeight scales it by 0.94 to 1.06 for draws
        /// of 0 to 1.
        /// </summary>
        public const float PostHeight = 1.7f;
        private const float PostRadius = 0.095f;
        /// The log is longer than it shows: set into the ground.
        private const float PostBury = 0.25f;
        /// <summary>
        /// Base line post height, scaled by 0.95 plus 0.08 times the seed in SplitPost;
        /// LinePostRadius also sets the amplitude of the log wobble in LogPost.
        /// </summary>
        private const float LinePostHeight = 1.45f;
        private const float LinePostRadius = 0.07f;
        /// <summary>
        /// Values for data.w: split post vertices write Split, and log post vertices write Log.
        /// </summary>
        private const float Log = 0f;
        private const float Split = 0.5f;

        /// <summary>
        /// posts are cell ids and segments are two cell ids joined by '|'; ids or keys whose cells
        /// are missing from CellsByIndex are skipped, so an empty or stale set yields empty meshes
        /// rather than an error.
        /// </summary>
        public static (Mesh posts, Mesh wires) Build(SiteData site,
            IEnumerable<string> posts, IEnumerable<string> segments,
            Func<float, float, float> groundY, bool plain = false,
            float previewPixel = 0f, float previewDistance = 0f,
            float previewScale = 1f, float previewWiden = 0f)
        {
            // With plain set, the preview parameters are used and nothing else here runs; without
            // it they are ignored.
            if (plain) return BuildPreview(site, posts, segments, groundY,
                previewPixel, previewDistance, previewScale, previewWiden);
            // Split posts from the segments loop below go into this same posts mesh, so one mesh
            // holds both post kinds.
            FenceMesh postMesh = new();
            foreach (string id in posts)
            {
                if (!site.CellsByIndex.TryGetValue(id, out SiteData.Cell cell))
                    continue;
                // Only the tone from Variation is used, as a grey in rgb; for example hash % 101 =
                // 40 gives 0.95. Alpha 0 marks a log post, against 0.5 on split posts.
                float ao = FenceBuilder.Variation(id).tone;
                LogPost(postMesh, cell.x, cell.z, groundY, id,
                    Vector3.one, new Color(ao, ao, ao, 0f));
            }
            FenceMesh wireMesh = new();
            foreach (string key in segments)
            {
                string[] cells = key.Split('|');
                // Keys that do not hold exactly two known ids are skipped.
                if (cells.Length != 2 ||
                    !site.CellsByIndex.TryGetValue(cells[0], out SiteData.Cell a) ||
                    !site.CellsByIndex.TryGetValue(cells[1], out SiteData.Cell b))
                    continue;
                Vector2 start = new(a.x, a.z), end = new(b.x, b.z);
                // The generator is seeded from the whole key, so a segment always gets the same
                // line posts and wire.
                uint hash = GoatLook.Hash(key);
                PresentationRandom random = new(hash);
                // Two line posts go at about one and two thirds along the span, each jittered by
                // up to 0.025 of its length; on a 6 m span the first lands between 1.85 and 2.15
                // m.
                for (int i = 1; i <= 2; i++)
                {
                    Vector2 p = Vector2.Lerp(start, end, i / 3f +
                        random.Range(-0.025f, 0.025f));
                    // Draw order is Range then Next for each post, then Next for the panel;
                    // BrokenSegment repeats this order to place its posts at the same spots.
                    SplitPost(postMesh, p, groundY, random.Next());
                }
                // One panel spans the full segment between the corner cells and runs past the line
                // posts without a break.
                Panel(wireMesh, start, end, groundY, random.Next());
            }
            return (postMesh.ToMesh("Fence posts"), wireMesh.ToMesh("Fence wires"));
        }

        /// The distant stand-in: plain cylinders for posts and three rails
        /// per segment, thickened to stay at least a few pixels wide.
        private static (Mesh posts, Mesh wires) BuildPreview(SiteData site,
            IEnumerable<string> posts, IEnumerable<string> segments,
            Func<float, float, float> groundY, float pixel, float distance,
            float scale, float widen)
        {
            // far ramps from 0 at a distance of 40 to 1 at 450, and stretch eases up to 2.4; for
            // example, a distance of 245 gives far 0.5 and stretch 2.05, so far fences get taller
            // posts and higher rails.
            float far = Mathf.Clamp01((distance - 40f) / 410f);
            float stretch = 1f + 1.4f * far * (2f - far);
            // Radii keep a floor of 2.5 and 1.75 pixel widths; with pixel 0.06 a post is at least
            // 0.15 before scale, and widen is added after scaling.
            float postRadius = Mathf.Max(PostRadius, pixel * 2.5f) * scale + widen;
            float railRadius = Mathf.Max(PreviewRailRadius, pixel * 1.75f) * scale + widen;
            FenceMesh postMesh = new();
            foreach (string id in posts)
            {
                if (!site.CellsByIndex.TryGetValue(id, out SiteData.Cell cell))
                    continue;
                // Preview posts are nine-sided capped cylinders standing on the ground at the
                // cell; their height grows with stretch and widen too.
                postMesh.Cylinder(new Vector3(cell.x, groundY(cell.x, cell.z), cell.z),
                    Vector3.up * (PostHeight * stretch + widen), postRadius, 9);
            }
            FenceMesh wireMesh = new();
            foreach (string key in segments)
            {
                string[] cells = key.Split('|');
                if (cells.Length != 2 ||
                    !site.CellsByIndex.TryGetValue(cells[0], out SiteData.Cell a) ||
                    !site.CellsByIndex.TryGetValue(cells[1], out SiteData.Cell b))
                    continue;
                Vector3 start = new(a.x, groundY(a.x, a.z), a.z);
                Vector3 end = new(b.x, groundY(b.x, b.z), b.z);
                // Three straight rails per segment, raised from each end's ground by the rail
                // height times stretch; between the ends they follow the straight line, not the
                // terrain.
                foreach (float rail in PreviewRails)
                    wireMesh.Cylinder(start + Vector3.up * rail * stretch,
                        end - start, railRadius, 6);
            }
            return (postMesh.ToMesh("Fence preview posts"),
                wireMesh.ToMesh("Fence preview wires"));
        }

        /// A fence along polyline runs: the same panel build, split posts
        /// only, no tones or corner logs.
        public static (Mesh posts, Mesh wires) LineFence(
            IReadOnlyList<List<Vector2>> runs, float spacing,
            Func<float, float, float> groundY, uint seed,
            IReadOnlyList<FenceClearance.Trunk> trunks = null,
            ISet<string> cutBy = null)
        {
            // One generator serves every run in turn, so the result depends on the order of the
            // runs as well as on the seed.
            FenceMesh postMesh = new();
            FenceMesh wireMesh = new();
            PresentationRandom random = new(seed);
            // A buffer reused for every span and handed to FenceClearance.Pieces; the (from, to)
            // pairs in it are read as fractions along that span.
            List<(float, float)> pieces = new();
            foreach (List<Vector2> run in runs)
            {
                for (int i = 0; i + 1 < run.Count; i++)
                {
                    // Each polyline leg is cut into spans no longer than spacing, which is floored
                    // at 0.5. A 5 m leg with spacing 2 gives ceil(2.5) = 3 spans of about 1.67 m,
                    // and a zero-length leg still gives one span.
                    int pieces_ = Mathf.Max(1, Mathf.CeilToInt(
                        Vector2.Distance(run[i], run[i + 1]) /
                        Mathf.Max(0.5f, spacing)));
                    for (int k = 0; k < pieces_; k++)
                    {
                        Vector2 start = Vector2.Lerp(run[i], run[i + 1], k / (float)pieces_);
                        Vector2 end = Vector2.Lerp(run[i], run[i + 1], (k + 1) / (float)pieces_);
                        // Both draws happen before the trunk test, so a post skipped inside a
                        // trunk does not shift the draws of later spans.
                        float scatter = random.Next();
                        float gap = random.Next();
                        // A post goes at the start of every span; each leg's end is the next leg's
                        // start, so only the run's final point needs its own post below.
                        if (!FenceClearance.InTrunk(start, LinePostRadius, trunks))
                            SplitPost(postMesh, start, groundY, scatter);
                        FenceClearance.Pieces(start, end, trunks, pieces, cutBy);
                        foreach ((float from, float to) in pieces)
                            Panel(wireMesh, start, end, groundY, gap, from, to);
                    }
                }
                // This guards run[^1] for an empty run; a one-point run skips the span loop and
                // gets a single post.
                if (run.Count == 0) continue;
                float last = random.Next();
                if (!FenceClearance.InTrunk(run[^1], LinePostRadius, trunks))
                    SplitPost(postMesh, run[^1], groundY, last);
            }
            return (postMesh.ToMesh("Site fence posts"), wireMesh.ToMesh("Site fence wires"));
        }

        /// Pasture wire alone, without posts: one panel per span, cut
        /// around trunks.
        public static Mesh PastureWires(
            IReadOnlyList<(Vector2 a, Vector2 b)> spans,
            Func<float, float, float> groundY, uint seed,
            IReadOnlyList<FenceClearance.Trunk> trunks = null,
            ISet<string> cutBy = null)
        {
            FenceMesh wireMesh = new();
            PresentationRandom random = new(seed);
            List<(float, float)> pieces = new();
            foreach ((Vector2 a, Vector2 b) in spans)
            {
                // One draw is made per span, even when clearance leaves no pieces, so the seeds of
                // later spans stay fixed.
                float psi = random.Next();
                // Trunks are cut out of the span; each remaining piece becomes its own panel,
                // flagged as pasture, which skips Panel's top strand.
                FenceClearance.Pieces(a, b, trunks, pieces, cutBy);
                foreach ((float from, float to) in pieces)
                    Panel(wireMesh, a, b, groundY, psi, from, to, pasture: true);
            }
            return wireMesh.ToMesh("Site pasture fence wires");
        }

        /// A single enlarged, gold-tinted log post at one cell.
        public static Mesh AnchorPost(SiteData site, string id,
            Func<float, float, float> groundY)
        {
            // Returns null rather than an empty mesh when the cell is unknown, so callers must
            // check the result.
            if (!site.CellsByIndex.TryGetValue(id, out SiteData.Cell cell))
                return null;
            FenceMesh postMesh = new();
            // Using the same id as the ordinary log keeps its height draw, lean and knot. Scale
            // widens it by 1.65 and heightens it by 1.15, and the tint replaces the grey tone.
            LogPost(postMesh, cell.x, cell.z, groundY, id, AnchorScale,
                new Color(AnchorColor.r,AnchorColor.g,AnchorColor.b,0f));
            return postMesh.ToMesh("Fence anchor post");
        }

        /// One hash, four values: an angle, two fractions and a tone.
        public static (float lean, float lay, float offset, float tone)
            Variation(string id)
        {
            // Each char is folded in by xor and then multiply, wrapping in 32 bits, so the result
            // depends on the order of the chars.
            uint hash = 2166136261;
            foreach (char letter in id)
                hash = (hash ^ letter) * 16777619u;
            // Three 10-bit fields give lean as an angle from 0 to just under 2π, and lay and
            // offset as fractions below 1. Tone is 0.85 plus hash % 101 over 400, which spans 0.85
            // to 1.1.
            return ((hash & 1023) / 1024f * Mathf.PI * 2f,
                (hash >> 10 & 1023) / 1024f, (hash >> 20 & 1023) / 1024f,
                0.85f + (hash % 101) / 400f);
        }

        /// <summary>
        /// Filled lazily by PostMaterial and WireMaterial on their first call.
        /// </summary>
        private static Material postMaterial, wireMaterial;
        private static readonly Vector3 AnchorScale = new(1.65f, 1.15f, 1.65f);
        /// <summary>
        /// The tint is converted to linear space and then multiplied by 1.6, so its channels can
        /// exceed 1; AnchorPost keeps only rgb and sets alpha 0.
        /// </summary>
        private static readonly Color AnchorColor =
            ((Color)new Color32(255, 242, 163, 255)).linear * 1.6f;
        /// <summary>
        /// Rail heights for the preview, multiplied by stretch in BuildPreview.
        /// </summary>
        private static readonly float[] PreviewRails = { 0.35f, 0.8f, 1.3f };
        /// <summary>
        /// Distances along a fallen post at which its height is compared with the ground below it.
        /// </summary>
        private static readonly float[] BrokenChecks = { 0.7f, 1.45f };
        /// <summary>
        /// The Unity != test treats a destroyed material as missing too, so a destroyed cache entry
        /// is loaded again instead of being returned.
        /// </summary>
        public static Material PostMaterial() =>
            postMaterial != null ? postMaterial : postMaterial = Load("FencePost");
        public static Material WireMaterial() =>
            wireMaterial != null ? wireMaterial : wireMaterial = Load("FenceWire");
        /// Fail loud, here, rather than with missing materials later.
        private static Material Load(string name) =>
            Resources.Load<Material>("Creatures/" + name)
            ?? throw new InvalidOperationException("Material Resources/Creatures/"
                + name + ".mat is missing. Run Torlavex ▸ Setup Project and "
                + "rebuild the player.");

        /// The log's height as the post builds it.
        private static float LogPostHeight(ref PresentationRandom random)
        {
            // Consumes the generator's first draw; a draw of 0.5 gives 1.7 × 1.0 = 1.7. Both
            // LogPost and PostTopHeight rely on this being the first draw.
            return PostHeight * (0.94f + 0.12f * random.Next());
        }
        /// The same height from this post's id, drawn from the same seed
        /// as LogPost: retuning one random start desyncs them.
        public static float PostTopHeight(string id)
        {
            // Returns the unscaled height above ground, so neither the ground height nor the
            // anchor's 1.15 y scale is included.
            PresentationRandom random = new(GoatLook.Hash(id) ^ 0x68E31DA4u);
            return LogPostHeight(ref random);
        }

        /// A standing log: height, lean, bend and knot drawn from the
        /// post's id.
        private static void LogPost(FenceMesh mesh, float x, float z,
            Func<float, float, float> groundY, string id, Vector3 scale,
            Color color)
        {
            // The draw order is height, radius, lean angle and direction, bend, knot height, angle
            // and size, seed, then the slope of the cut; adding a draw anywhere shifts all the
            // shape values after it.
            PresentationRandom profile = new(GoatLook.Hash(id) ^ 0x68E31DA4u);
            float ground = groundY(x, z);
            float height = LogPostHeight(ref profile) * scale.y;
            // For draws of 0 to 1 the radius is 0.88 to 1.13 of PostRadius, then scale.x widens
            // it.
            float radius = PostRadius * (0.88f + PostBury * profile.Next()) * scale.x;
            float leanAngle = profile.Range(0f, 2.5f) * Mathf.Deg2Rad;
            float leanDirection = profile.Range(0f, Mathf.PI * 2f);
            // Up to 2.5° of lean toward any direction; tan turns the angle into horizontal offset
            // per unit of height.
            Vector2 lean = new Vector2(Mathf.Cos(leanDirection),
                Mathf.Sin(leanDirection)) * Mathf.Tan(leanAngle);
            // Bend shifts the middle of the log by up to 0.025 on each axis; its sine weight is
            // zero at the ground and at the top.
            Vector2 bend = new Vector2(profile.Range(-1f, 1f),
                profile.Range(-1f, 1f)) * 0.025f;
            float knotHeight = profile.Range(0.4f, 1.3f);
            float knotAngle = profile.Range(0f, 360f);
            float knotSize = profile.Range(0.1f, PostBury);
            float seed = profile.Range(0f, 100f);
            // Below ground along is negative and t clamps to 0, so the lean term carries the
            // buried part on along the same straight line.
            Vector3 Axis(float along)
            {
                float t = Mathf.Clamp01(along / height);
                Vector2 offset = lean * along + bend * Mathf.Sin(t * Mathf.PI);
                return new Vector3(x + offset.x, ground + along,
                    z + offset.y);
            }
            // The radius tapers from 1.08 of radius at the base to 0.86 at the top and wobbles
            // through two sines. It also swells at the knot: 60° around it, or about 0.105 above
            // or below it, each shrink the bump by exp(-1).
            float Radius(float along, float angle)
            {
                float wobble = 1f + LinePostRadius *
                    Mathf.Sin(angle * 2f + seed + along * 3.1f) +
                    0.05f * Mathf.Sin(angle * 3f - seed * PostHeight + along * 7.3f);
                float size = radius * (1.08f - 0.22f * Mathf.Clamp01(along / height)) * wobble;
                float around = Mathf.Abs(Mathf.DeltaAngle(
                    angle * Mathf.Rad2Deg, knotAngle)) / 60f;
                return size * (1f + knotSize * Mathf.Exp(
                    -around * around - (along - knotHeight) * (along - knotHeight) * 90f));
            }
            /// The top is cut at a random slant, so the cap is where the
            /// log actually stops.
            Vector2 slope = new Vector2(profile.Range(-1f, 1f),
                profile.Range(-1f, 1f)).normalized * PreviewRailRadius;
            // Rings are at most 0.12 apart over the log, including its 0.25 buried length; a 1.7
            // log gives ceil(1.95 / 0.12) = 17 rings and 18 rows.
            int rings = Mathf.CeilToInt((height + PostBury) / 0.12f);
            int first = mesh.Count;
            for (int ring = 0; ring <= rings; ring++)
            {
                // along runs from -0.25 under the ground up to height; only the last row takes the
                // slanted cut, which moves the top by up to 0.035 up or down.
                float along = -0.25f + (height + PostBury) * ring / rings;
                // Eleven vertices per row: side 10 repeats side 0's position with u = 1 so the
                // texture seam closes.
                for (int side = 0; side <= 10; side++)
                {
                    float angle = side * Mathf.PI * 2f / 10f;
                    Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    float cut = ring == rings ? along + direction.x * slope.x
                        + direction.z * slope.y : along;
                    Vector3 center = Axis(cut);
                    float size = Radius(cut, angle);
                    // pattern holds u, height and a cap flag of 0; data holds height, radius and
                    // seed; the axis channel holds the centre's xz.
                    mesh.Add(center + direction * size, direction,
                        new Vector4(side / 10f, cut, 0f, 0f),
                        new Vector4(cut, size, seed, Log),
                        new Vector2(center.x, center.z), color);
                }
            }
            for (int ring = 0; ring < rings; ring++)
                for (int side = 0; side < 10; side++)
                {
                    // Rows are 11 vertices apart, so v + 11 and v + 12 are the same sides one row
                    // up.
                    int v = first + ring * 11 + side;
                    mesh.Quad(v, v + 1, v + 10 + 2, v + 10 + 1);
                }
            // The cap fan repeats the slanted rim positions with an up normal and a cap flag of 1,
            // so it needs vertices of its own rather than the top row's sideways normals.
            Vector3 topCenter = Axis(height);
            int top = mesh.Count;
            mesh.Add(topCenter, Vector3.up,
                new Vector4(0f, height, 1f, 0f),
                new Vector4(height, 0f, seed, Log),
                new Vector2(topCenter.x, topCenter.z), color);
            for (int side = 0; side <= 10; side++)
            {
                float angle = side * Mathf.PI * 2f / 10f;
                Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float cut = height + direction.x * slope.x +
                    direction.z * slope.y;
                float size = Radius(cut, angle);
                mesh.Add(Axis(cut) + direction * size, Vector3.up,
                    new Vector4(1f, cut, 1f, 0f),
                    new Vector4(cut, size, seed, Log),
                    new Vector2(topCenter.x, topCenter.z), color);
            }
            // A fan from the centre through the eleven rim vertices; Triangle turns each face to
            // match the up normals.
            for (int side = 0; side < 10; side++)
                mesh.Triangle(top, top + 1 + side, top + 2 + side);
        }

        /// Split line posts: a five-sided barrel and a slanted cap.
        private static void SplitPost(FenceMesh mesh, Vector2 at,
            Func<float, float, float> groundY, float seed, float bury = PostBury)
        {
            // seed is one draw, reused through the fractions of different multiples, so each look
            // comes from it without further draws.
            float ground = groundY(at.x, at.y);
            // For seeds of 0 to 1 the height is 0.95 to 1.03 of LinePostHeight.
            float height = LinePostHeight * (0.95f + 0.08f * seed);
            float turn = seed * 6.28f;
            // The wood colour lies between white and a tan, up to 85% of the way; brightness eye
            // then runs from 0.9 to 1.08, and alpha 0.5 marks a split post.
            Color white = Color.Lerp(Color.white,
                new Color(0.8f, 0.6f, 0.42f), 0.85f * Mathf.Repeat(seed * 7.13f, 1f));
            float eye = PanelStep + 0.18f * Mathf.Repeat(seed * 13.7f, 1f);
            Color color = new Color(white.r * eye, white.g * eye, white.b * eye, 0.5f);
            const int sides = 5;
            int first = mesh.Count;
            /// A slight random lean, up to 2°.
            float Tilt = Mathf.Repeat(seed * 3.71f, 1f) * 2f * Mathf.Deg2Rad;
            // Lean direction; Tilt above sets the lean angle, and tan turns the pair into offset
            // per unit of height.
            float Tilt_ = Mathf.Repeat(seed * 5.37f, 1f) * Mathf.PI * 2f;
            Vector2 lean = new Vector2(Mathf.Cos(Tilt_), Mathf.Sin(Tilt_)) * Mathf.Tan(Tilt);
            // Slant tips the cap plane by 0.03 at the rim, in a direction taken from turn times
            // PostHeight.
            Vector2 slant = new Vector2(Mathf.Cos(turn * PostHeight),
                Mathf.Sin(turn * PostHeight)) * 0.03f;
            Vector3 Axis(float y) => new Vector3(at.x + lean.x * y, ground + y, at.y + lean.y * y);
            Vector2 Around(float z) => new Vector2(at.x + lean.x * z, at.y + lean.y * z);
            // Base radius is 0.058; the top ring is 15% thinner, and each of the five sides varies
            // by up to 18%.
            float Radius(int side, int ring) => 0.058f * (1f - 0.15f * ring) *
                (1f + 0.18f * Mathf.Sin(side % 5 * 2.3f + seed * 11f));
            float TopHeight(Vector3 direction) => height +
                direction.x * slant.x + direction.z * slant.y;
            // Only two rings: the buried bottom at -bury and the slanted top, with side 5
            // repeating side 0 to close the texture seam.
            for (int ring = 0; ring <= 1; ring++)
                for (int side = 0; side <= sides; side++)
                {
                    float angle = turn + side * Mathf.PI * 2f / sides;
                    Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    float cut = ring == 0 ? -bury : TopHeight(direction);
                    float size = Radius(side, ring);
                    mesh.Add(Axis(cut) + direction * size, direction,
                        new Vector4(side / (float)sides, cut, 0f, 0f),
                        new Vector4(cut, size, seed * 100f, Split),
                        Around(cut), color);
                }
            // Row stride is sides + 1 = 6 vertices.
            for (int side = 0; side < sides; side++)
                mesh.Quad(first + side, first + side + 1,
                    first + sides + 2 + side, first + sides + 1 + side);
            // The cap normal tips against slant; dividing by 0.05 turns the rise at the rim into a
            // slope over roughly the post's radius.
            Vector3 normal = new Vector3(-slant.x / 0.05f, 1f, -slant.y / 0.05f).normalized;
            int top = mesh.Count;
            mesh.Add(Axis(height), normal,
                new Vector4(0f, height, 1f, 0f),
                new Vector4(height, 0f, seed * 100f, Split),
                Around(height), color);
            // The rim vertices are repeated with the cap normal so the slanted top shades flat.
            for (int side = 0; side <= sides; side++)
            {
                float angle = turn + side * Mathf.PI * 2f / sides;
                Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float cut = TopHeight(direction);
                float size = Radius(side, 1);
                mesh.Add(Axis(cut) + direction * size, normal,
                    new Vector4(1f, cut, 1f, 0f),
                    new Vector4(cut, size, seed * 100f, Split),
                    Around(cut), color);
            }
            for (int side = 0; side < sides; side++)
                mesh.Triangle(top, top + 1 + side, top + 2 + side);
        }

        /// <summary>
        /// Builds a vertical strip from PanelBottom to PanelTop over the fraction from..to of
        /// start→end, following the ground at every column; a top strand is added unless pasture is
        /// set.
        /// </summary>
        private static void Panel(FenceMesh mesh, Vector2 start, Vector2 end,
            Func<float, float, float> groundY, float seed,
            float from = 0f, float to = 1f, bool pasture = false)
        {
            ///0 = fence wire, 1 = pasture wire.
            float kind = pasture ? 1f : 0f;
            float length = Vector2.Distance(start, end);
            // Degenerate spans and empty pieces add nothing, which also avoids dividing by a zero
            // length below.
            if (length < 0.01f || to - from < 1e-4f) return;
            // Columns are at most 0.9 apart over the piece; a 4 m span with from 0 and to 1 gives
            // ceil(4.44) = 5 panels and 6 columns.
            int panels = Mathf.Max(1, Mathf.CeilToInt(length * (to - from) / PanelStep));
            Vector2 along = (end - start) / length;
            // The horizontal perpendicular of the span, used as the normal of every vertex.
            Vector3 across = new(-along.y, 0f, along.x);
            int first = mesh.Count;
            for (int i = 0; i <= panels; i++)
            {
                float t = Mathf.Lerp(from, to, i / (float)panels);
                Vector2 p = Vector2.Lerp(start, end, t);
                float ground = groundY(p.x, p.y);
                // pattern.x is the distance from the span start, not the piece start, so cut
                // pieces carry on the same pattern along the wire.
                mesh.Add(new Vector3(p.x, ground + PanelBottom, p.y), across,
                    new Vector4(t * length, PanelBottom, 0f, 0f),
                    new Vector4(PanelBottom, kind, seed * 100f, length),
                    p, Color.white);
                mesh.Add(new Vector3(p.x, ground + PanelTop, p.y), across,
                    new Vector4(t * length, PanelTop, 0f, 0f),
                    new Vector4(PanelTop, kind, seed * 100f, length),
                    p, Color.white);
            }
            // Each column adds a bottom and then a top vertex, so column i sits at first + 2i and
            // first + 2i + 1.
            for (int i = 0; i < panels; i++)
                mesh.Quad(first + i * 2, first + i * 2 + 2,
                    first + i * 2 + 3, first + i * 2 + 1);
            if (pasture) return;
            /// The top strand: a second strip whose two edges both sit at
            /// the top height, flagged -1 and +1.
            int second = mesh.Count;
            // Both vertices of each column sit at the same point, so this strip has zero area
            // until the flip in pattern.w tells them apart. Triangle keeps the given order for
            // such faces because their cross product is zero.
            for (int i = 0; i <= panels; i++)
            {
                float t = Mathf.Lerp(from, to, i / (float)panels);
                Vector2 p = Vector2.Lerp(start, end, t);
                float ground = groundY(p.x, p.y);
                foreach (float flip in new[] { -1f, 1f })
                    mesh.Add(new Vector3(p.x, ground + PanelTop, p.y), across,
                        new Vector4(t * length, PanelTop, 1f, flip),
                        new Vector4(PanelTop, 0f, seed * 100f, length),
                        p, Color.white);
            }
            for (int i = 0; i < panels; i++)
                mesh.Quad(second + i * 2, second + i * 2 + 2,
                    second + i * 2 + 3, second + i * 2 + 1);
        }

        /// <summary>
        /// Greatest lean of a fallen stretch in degrees, reached at the free end when fallen is 1.
        /// </summary>
        public const float BrokenLean = 68f;
        /// The gap the broken wire leaves at its free end.
        private const float BrokenGap = 0.35f;
        /// <summary>
        /// Wire top above the ground; top strands sit at this height too.
        /// </summary>
        public const float PanelTop = 1.42f;
        private const float PanelBottom = 0.04f;
        /// <summary>
        /// Longest panel step; SplitPost also uses it as the lowest brightness factor.
        /// </summary>
        private const float PanelStep = 0.9f;
        /// The wire step along a fallen stretch.
        private const float BrokenStep = 0.45f;
        /// Fallen posts are barely buried.
        private const float BrokenBury = 0.02f;
        /// <summary>
        /// Floor on the preview rail radius; LogPost also uses it as the size of its slanted top
        /// cut.
        /// </summary>
        private const float PreviewRailRadius = 0.035f;

        /// A fallen stretch of a broken fence: its two split posts lean
        /// over toward `side` by `fallen`, and the wire between them leans
        /// with them, eased from the held end.
        public static (Mesh posts, Mesh wires) BrokenSegment(
            SiteData.Cell a, SiteData.Cell b, string key,
            Func<float, float, float> groundY, float side, float fallen)
        {
            Vector2 start = new(a.x, a.z), end = new(b.x, b.z);
            // Length is floored at 0.01 so along stays finite when both cells coincide.
            float length = Mathf.Max(Vector2.Distance(start, end), 0.01f);
            Vector2 along = (end - start) / length;
            // across points toward the falling side: the left perpendicular of the run, flipped
            // when side is negative.
            Vector3 across = new Vector3(-along.y, 0f, along.x) * (side < 0f ? -1 : 1);
            uint hash = GoatLook.Hash(key);
            PresentationRandom random = new(hash);
            // Bit 17 of the key hash picks which end stays held; the other end falls furthest.
            bool heldAtStart = (hash >> 17 & 1u) == 0;
            /// The lean in degrees, eased from the held end and backed off
            /// in 2° steps until the leaning post clears the ground.
            float Lean(Vector2 at, float s)
            {
                // s is the fraction along the segment, and eased = e(2 - e) rises from 0 at the
                // held end to 1 at the free end. Held at start with s = 2/3 and fallen 1: e =
                // 0.667, eased = 0.889, desired ≈ 60°.
                float eased = Mathf.Clamp01(heldAtStart ? s : 1f - s);
                eased = eased * (2f - eased);
                float desired = BrokenLean * Mathf.Clamp01(fallen) * eased;
                float ground = groundY(at.x, at.y);
                /// The ground is sampled under two points along the post.
                for (; desired > 0f; desired -= 2f)
                {
                    // Each pass tests one angle and, on failure, drops it by 2°. If every angle
                    // fails, the loop ends at or below zero, which Max returns as 0.
                    float lean = desired * Mathf.Deg2Rad;
                    float sinLean = Mathf.Sin(lean), cosLean = Mathf.Cos(lean);
                    bool passable = true;
                    foreach (float chord in BrokenChecks)
                    {
                        // The point chord along the leaned post moves sideways by chord·sin; its
                        // height, the base ground plus chord·cos, must stay 0.06 above the ground
                        // beneath it.
                        float px = at.x + across.x * chord * sinLean;
                        float py = at.y + across.z * chord * sinLean;
                        if (ground + chord * cosLean <
                            groundY(px, py) + 0.06f)
                            passable = false;
                    }
                    if (passable) break;
                }
                return Mathf.Max(0f, desired);
            }
            Vector3 Axis(Vector2 at, float s)
            {
                float lean = Lean(at, s) * Mathf.Deg2Rad;
                // Unit direction of a post leaned toward across; every call reruns Lean, so each
                // vertex repeats the ground search.
                return Vector3.up * Mathf.Cos(lean) + across * Mathf.Sin(lean);
            }
            FenceMesh postMesh = new();
            // Same draws and placement as Build's line posts, so for the same key the fallen posts
            // start where the upright ones stood.
            for (int i = 1; i <= 2; i++)
            {
                float s = i / 3f + random.Range(-0.025f, 0.025f);
                Vector2 at = Vector2.Lerp(start, end, s);
                int first = postMesh.Count;
                // Buried only 0.02, so the bottom ring stays close to the pivot when the post is
                // tilted.
                SplitPost(postMesh, at, groundY, random.Next(), BrokenBury);
                // Tilt rotates only the vertices added since first, so it must follow SplitPost
                // before anything else is added; the pivot is the post's ground point.
                postMesh.Tilt(first, new Vector3(at.x, groundY(at.x, at.y), at.y),
                    Quaternion.FromToRotation(Vector3.up, Axis(at, s)));
            }
            float twist = random.Next();
            FenceMesh wireMesh = new();
            /// The wire stops short of the free end.
            float step = Mathf.Min(FenceBuilder.BrokenGap / length, 0.2f);
            float first_ = heldAtStart ? 0f : step;
            float last_ = heldAtStart ? 1f - step : 1f;
            // At least two panels, each at most 0.45 along the wire.
            int panels = Mathf.Max(2, Mathf.CeilToInt(length * (last_ - first_) / BrokenStep));
            Vector3 forward = new Vector3(along.x, 0f, along.y);
            Vector3 inward = new Vector3(-along.y, 0f, along.x);
            for (int i = 0; i <= panels; i++)
            {
                float s = Mathf.Lerp(first_, last_, i / (float)panels);
                Vector2 at = Vector2.Lerp(start, end, s);
                Vector3 direction = Axis(at, s);
                // The normal is perpendicular to both the run and the leaned axis, so the wire
                // faces turn with the lean.
                Vector3 normal = Vector3.Cross(forward, direction).normalized;
                Vector3 bottom = new Vector3(at.x, groundY(at.x, at.y), at.y);
                // Five vertices per column go from PanelBottom to PanelTop along the leaned
                // direction, so the fallen wire stays straight like the posts.
                for (int v = 0; v <= 4; v++)
                {
                    float height = Mathf.Lerp(PanelBottom, PanelTop, v / 4f);
                    // data.x holds the vertical height after leaning, so at 60° of lean the wire
                    // top reaches half its upright height.
                    wireMesh.Add(bottom + direction * height, normal,
                        new Vector4(s * length, height, 0f, 0f),
                        new Vector4(height * direction.y, 0f,
                            twist * 100f, length),
                        at, Color.white);
                }
            }
            for (int i = 0; i < panels; i++)
                for (int v = 0; v < 4; v++)
                {
                    // Columns are five vertices apart; indices start at 0 because this wireMesh
                    // was empty before the loop.
                    int q = i * 5 + v;
                    wireMesh.Quad(q, q + 4 + 1, q + 4 + 2, q + 1);
                }
            /// The top strand, as in Panel.
            int inner = wireMesh.Count;
            for (int i = 0; i <= panels; i++)
            {
                float s = Mathf.Lerp(first_, last_, i / (float)panels);
                Vector2 at = Vector2.Lerp(start, end, s);
                // The top strand follows the leaned top edge, with a zero-area strip separated by
                // flip as in Panel.
                Vector3 top = Axis(at, s) * PanelTop +
                    new Vector3(at.x, groundY(at.x, at.y), at.y);
                foreach (float flip in new[] { -1f, 1f })
                    wireMesh.Add(top, inward,
                        new Vector4(s * length, PanelTop, 1f, flip),
                        new Vector4(PanelTop * Axis(at, s).y, 0f,
                            twist * 100f, length),
                        at, Color.white);
            }
            for (int i = 0; i < panels; i++)
                wireMesh.Quad(inner + i * 2, inner + i * 2 + 2,
                    inner + i * 2 + 3, inner + i * 2 + 1);
            return (postMesh.ToMesh("Broken fence posts"),
                wireMesh.ToMesh("Broken fence wire"));
        }

        /// Collects vertices with their pattern, data and axis channels,
        /// then writes them out as one mesh.
        private sealed class FenceMesh
        {
            /// <summary>
            /// Parallel channel lists indexed by vertex; Add keeps them all the same length.
            /// </summary>
            private readonly List<Vector3> vertices = new();
            private readonly List<Vector3> normals = new();
            private readonly List<Vector4> uv0 = new();
            private readonly List<Vector4> uv1 = new();
            private readonly List<Vector2> uv2 = new();
            private readonly List<Color> colors = new();
            private readonly List<int> triangles = new();

            /// <summary>
            /// Callers record Count before adding a shape and use it as that shape's base index.
            /// </summary>
            public int Count => vertices.Count;

            public void Add(Vector3 position, Vector3 normal,
                Vector4 pattern, Vector4 data, Vector2 axis, Color color)
            {
                vertices.Add(position);
                normals.Add(normal);
                uv0.Add(pattern);
                uv1.Add(data);
                uv2.Add(axis);
                colors.Add(color);
            }

            public void Triangle(int a, int b, int c)
            {
                /// Outward along the stored normals, whatever order the
                /// corners came in.
                Vector3 cross = Vector3.Cross(
                    vertices[b] - vertices[a], vertices[c] - vertices[a]);
                // Summing the three normals means one skewed normal does not decide the winding; a
                // zero cross product keeps the given order.
                if (Vector3.Dot(cross, normals[a] + normals[b] + normals[c]) < 0f)
                    (b, c) = (c, b);
                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(c);
            }

            public void Quad(int a, int b, int c, int d)
            {
                // Split along a–c, and each half is oriented on its own.
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            public void Tilt(int first, Vector3 pivot, Quaternion rotation)
            {
                // Rotates every vertex from first to the end about pivot, together with its
                // normal.
                for (int i = first; i < vertices.Count; i++)
                {
                    vertices[i] = pivot + rotation * (vertices[i] - pivot);
                    normals[i] = rotation * normals[i];
                    /// The post's axis point at this vertex's height turns
                    /// with it.
                    Vector3 fallen = pivot + rotation * (
                        new Vector3(uv2[i].x, pivot.y + uv1[i].x, uv2[i].y) - pivot);
                    // uv1.x is read as the vertex's height above pivot, which holds for
                    // SplitPost's data.x; the rotated axis point's xz replaces the axis channel.
                    uv2[i] = new Vector2(fallen.x, fallen.z);
                }
            }

            /// A capped cylinder from bottom along axis, wound outward.
            public void Cylinder(Vector3 bottom, Vector3 axis,
                float radius, int sides)
            {
                // A near-zero axis adds nothing, as for a rail between two cells at the same
                // point.
                if (axis.sqrMagnitude < 1e-8f) return;
                Vector3 up = axis.normalized;
                // Crossing with world up fails near the vertical, so right is used instead when
                // |up.y| is 0.9 or more.
                Vector3 tangent = Vector3.Cross(up, Mathf.Abs(up.y) < 0.9f
                    ? Vector3.up : Vector3.right).normalized;
                Vector3 bitangent = Vector3.Cross(up, tangent);
                int first = Count;
                // Side rings repeat side 0 at side == sides; these vertices carry zero pattern,
                // data and axis channels and a white colour.
                for (int cap = 0; cap <= 1; cap++)
                    for (int side = 0; side <= sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / sides;
                        Vector3 direction = tangent * Mathf.Cos(angle) +
                            bitangent * Mathf.Sin(angle);
                        Add(bottom + axis * cap + direction * radius,
                            direction, Vector4.zero, Vector4.zero,
                            Vector2.zero, Color.white);
                    }
                for (int side = 0; side < sides; side++)
                    Quad(first + side, first + side + 1,
                        first + sides + 2 + side, first + sides + 1 + side);
                /// Flat caps: fans with their own outward normals.
                for (int cap = 0; cap <= 1; cap++)
                {
                    Vector3 outward = cap == 0 ? -up : up;
                    int hub = Count;
                    Add(bottom + axis * cap, outward,
                        Vector4.zero, Vector4.zero, Vector2.zero, Color.white);
                    int ring = Count;
                    for (int side = 0; side <= sides; side++)
                    {
                        float angle = side * Mathf.PI * 2f / sides;
                        Vector3 direction = tangent * Mathf.Cos(angle) +
                            bitangent * Mathf.Sin(angle);
                        Add(bottom + axis * cap + direction * radius,
                            outward, Vector4.zero, Vector4.zero,
                            Vector2.zero, Color.white);
                    }
                    for (int side = 0; side < sides; side++)
                        Triangle(hub, ring + side, ring + side + 1);
                }
            }

            /// Writes the mesh mirrored in z: positions, normals and the
            /// axis channel negate z, and the winding is reversed.
            public Mesh ToMesh(string name)
            {
                Mesh mesh = new()
                {
                    name = name
                };
                // Past 65535 vertices the default 16-bit index buffer cannot reach them all, so
                // 32-bit indices are used.
                if (vertices.Count > 65535)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                List<Vector3> verticesYUp = new(vertices.Count);
                foreach (Vector3 point in vertices) verticesYUp.Add(new Vector3(point.x, point.y, -point.z));
                List<Vector3> normalsYUp = new(normals.Count);
                foreach (Vector3 normal in normals) normalsYUp.Add(new Vector3(normal.x, normal.y, -normal.z));
                List<int> trianglesYUp = new(triangles.Count);
                // Mirroring z flips handedness, so swapping each triangle's last two indices keeps
                // faces outward after the flip.
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    trianglesYUp.Add(triangles[i]);
                    trianglesYUp.Add(triangles[i + 2]);
                    trianglesYUp.Add(triangles[i + 1]);
                }
                List<Vector2> secondaryUvYUp = new(uv2.Count);
                // uv2 stores x and z, so its second component is the one negated.
                foreach (Vector2 point in uv2) secondaryUvYUp.Add(new Vector2(point.x, -point.y));
                mesh.SetVertices(verticesYUp);
                mesh.SetNormals(normalsYUp);
                mesh.SetUVs(0, uv0);
                mesh.SetUVs(1, uv1);
                mesh.SetUVs(2, secondaryUvYUp);
                mesh.SetColors(colors);
                mesh.SetTriangles(trianglesYUp, 0);
                // Bounds are recomputed from the mirrored positions.
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
