/*
 * Gathers roads, dirt-track strips, wall footprints, ground-area polygons and ground-cover rings
 * on the main thread, grows one world-space box around them, paints byte buffers on a worker
 * thread, and uploads them as global shader textures with the surface colours. ApplyOverFrames
 * drives everything. It destroys the previous textures, fills a RasterWork with polylines tagged
 * by half-width, strip ID, blend, variation and taper, then sizes the grid from the box plus a 4 m
 * margin. It then runs RasterWork.Run off-thread, yielding a frame at a time until that finishes.
 * Run paints strips, then ground areas, then cover classes and the edge map; Plot keeps only the
 * strongest coverage per texel. The static texture fields hold the live result, so each call
 * replaces the last.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    /// <summary>
    /// The road + ground-cover mask that the terrain's ground shader reads for roads, tracks, wall footprints,
    /// ground areas and ground cover.
    ///
    /// One world-spanning RGBA texture, one texel per MetersPerTexel, painted on a worker thread:
    ///   - Red   = coverage, how much of the strip's surface lies there.
    ///   - Green = across the strip, 0 at the left edge to 255 at the right, centre = 128.
    ///   - Blue  = strip ID: 30 x the surface's index, and 240 for a wall's footprint.
    ///   - Alpha = the ground cover's class, 30 x its code.
    /// </summary>
    public static class RoadMask
    {
        /// <summary>One texel's side in metres.</summary>
        public const float MetersPerTexel = 0.25f;

        /// <summary>The across-the-strip edge, in metres.</summary>
        public const float Feather = 0.5f;

        /// <summary>
        /// Property IDs are resolved once; every ID here names a global that ApplyOverFrames sets
        /// for the ground shaders.
        /// </summary>
        static readonly int MaskId = Shader.PropertyToID("_TorlavexRoadMask");
        static readonly int BoundsId = Shader.PropertyToID("_TorlavexRoadBounds");
        static readonly int GravelId = Shader.PropertyToID("_TorlavexGravel");
        static readonly int DirtId = Shader.PropertyToID("_TorlavexDirt");
        static readonly int RutsId = Shader.PropertyToID("_TorlavexRuts");

        /// <summary>The ruts' sRGB default where the site picks none.</summary>
        public static readonly Color RutSrgb = new Color(0.33f, 0.25f, 0.2f);
        /// <summary>
        /// Holds the mask's width and height in texels in x and y, or all zeros when nothing is
        /// painted.
        /// </summary>
        static readonly int SizeId = Shader.PropertyToID("_TorlavexRoadMaskSize");

        /// <summary>
        /// How far the ground cover's edge map reaches from its rings: 0 on a ring's boundary, ramping to 254 at
        /// <see cref="CoverEdgeReach"/> metres either side, 255 beyond.
        /// </summary>
        public const float CoverEdgeReach = 1f;

        /// <summary>
        /// When there is no ground cover, the white texture is bound here, so every texel reads as
        /// beyond any ring's reach.
        /// </summary>
        static readonly int CoverEdgeId = Shader.PropertyToID("_TorlavexCoverEdge");
        static readonly int LawnId = Shader.PropertyToID("_TorlavexLawn");
        static readonly int LawnStripesId = Shader.PropertyToID("_TorlavexLawnStripes");
        /// <summary>The ground cover's blades: x = blade classes, y and z = the blade height range.</summary>
        public static readonly int CoverBladesId = Shader.PropertyToID("_TorlavexCoverBlades");
        /// <summary>
        /// Set to 1 only when ground cover exists and asks for soft grid ink; otherwise 0.
        /// </summary>
        static readonly int GridInkSoftId = Shader.PropertyToID("_TorlavexGridInkSoft");
        static readonly int GravelOverlayId = Shader.PropertyToID("_TorlavexGravelOverlay");

        /// <summary>
        /// The coverage of the overlay ground areas, one byte a texel, kept apart from the mask. Null where no
        /// area is an overlay; the shader binds black there.
        /// </summary>
        public static Texture2D GravelOverlay => gravelOverlay;
        /// <summary>
        /// Destroyed and rebuilt by each ApplyOverFrames call; stays null when no area is an
        /// overlay.
        /// </summary>
        static Texture2D gravelOverlay;

        /// <summary>The mask itself; null until Apply.</summary>
        public static Texture2D Texture => texture;

        /// <summary>
        /// Destroyed at the start of every ApplyOverFrames call, so Texture is null while a new
        /// mask is being painted.
        /// </summary>
        static Texture2D texture;
        /// <summary>
        /// The RG16 edge map, created only when ground cover is passed; it is bound globally but
        /// not exposed.
        /// </summary>
        static Texture2D coverEdge;

        /// <summary>The strip ID a wall's footprint is painted with.</summary>
        public const byte WallFootCode = 240;

        /// <summary>
        /// The ruts' strip ID - the dirt track's: its strips get a narrower, noisy profile and taper off at both
        /// ends.
        /// </summary>
        const byte RutCode = 210;

        /// <summary>
        /// Every wall's footprint as a polyline with its half-width: the site's rock walls, and the walled edges of
        /// gravel pads.
        /// </summary>
        public static List<(List<Vector2> Line, float Thickness)> WallFeet(string siteId,
            IReadOnlyList<SitePad> pads)
        {
            // Each rock wall's half-width is half its thickness plus 0.35 m, so the footprint
            // reaches past the wall's face; a 0.6 m wall paints 0.65 m either side of its middle
            // line.
            var walls = new List<(List<Vector2> Line, float Thickness)>();
            foreach (var wall in SiteGardenFeatures.LoadRockWalls(siteId))
                walls.Add((wall.MiddleLine(), wall.Thickness / 2f + 0.35f));
            // Null pads count as none. The loop stops at whichever is shorter, the outline or the
            // walled-edge flags, so edges without a flag are never walled.
            foreach (var pad in pads ?? new List<SitePad>())
                for (var i = 0; i < pad.Outline.Count && i < pad.WalledEdges.Length; i++)
                    if (pad.WalledEdges[i])
                    {
                        // Edge i runs from vertex i to the next one, and the modulo closes the
                        // ring: in a four-point outline, edge 3 joins vertex 3 back to vertex 0.
                        var a = pad.Outline[i];
                        var b = pad.Outline[(i + 1) % pad.Outline.Count];
                        // Only gravel pads turn a walled edge into a footprint, always as a
                        // two-point line with a fixed 0.7 m half-width.
                        if (pad.Surface == "gravel")
                            walls.Add((new List<Vector2> { a, b }, 0.7f));
                    }
            return walls;
        }

        /// <summary>
        /// A surface's strip ID, 30 x its index. Unknown names get gravel's, 30.
        /// </summary>
        public static byte SurfaceCode(string surface) => (byte)(30 * surface switch
        {
            "gravel" => 1,
            "dirt" => 2,
            "streambed" => 3,
            "asphalt" => 4,
            "mulch" => 5,
            "weedmat" => 6,
            "dirt-track" => 7,
            _ => 1,
        });

        /// <summary>
        /// Paints the mask and installs it: one global texture whose UV bounds are <c>_TorlavexRoadBounds</c>,
        /// and the surface colours in the shader's linear space (sRGB passed in is converted here). Null
        /// <paramref name="areas"/> means a site with no ground areas; an empty list too.
        /// </summary>
        public static void Apply(IReadOnlyList<SiteRoad> roads, IReadOnlyList<SiteGroundArea> areas = null,
            SiteGroundCover cover = null, IReadOnlyList<SiteHedge> hedges = null,
            Color? gravelSrgb = null, Color? dirtSrgb = null,
            IReadOnlyList<(List<Vector2>, float)> wallFeet = null, string siteId = null)
        {
            // Drains the coroutine on the calling thread. While the worker runs, each MoveNext
            // returns at once, so this spins until the task completes, and any worker exception
            // surfaces here.
            var it = ApplyOverFrames(roads, areas, cover, hedges, gravelSrgb, dirtSrgb, wallFeet, siteId);
            while (it.MoveNext()) { }
        }

        /// <summary>Offsets a polyline sideways, for drawing a road's separate tracks.</summary>
        static List<Vector2> Offset(List<Vector2> line, float offset)
        {
            var result = new List<Vector2>(line.Count);
            for (int i = 0; i < line.Count; i++)
            {
                // The tangent comes from the neighbours on either side, or a one-sided difference
                // at the ends. Rotating it a quarter turn anticlockwise gives the left normal, so
                // a positive offset moves points left. For a line heading +x, an offset of 0.5
                // adds 0.5 to y.
                var tangent = (line[Mathf.Min(line.Count - 1, i + 1)] - line[Mathf.Max(0, i - 1)]).normalized;
                result.Add(line[i] + new Vector2(-tangent.y, tangent.x) * offset);
            }
            return result;
        }

        /// <summary>Even-odd ray crossing test against a ring.</summary>
        static bool Inside(List<Vector2> ring, Vector2 p)
        {
            // Each edge whose endpoints lie on opposite sides of p's horizontal line toggles the
            // result when its crossing lies right of p. Horizontal edges never straddle the line,
            // so the division never sees a zero denominator.
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].y > p.y) != (ring[j].y > p.y) &&
                    p.x < (ring[j].x - ring[i].x) * (p.y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                    inside = !inside;
            return inside;
        }

        /// <summary>Distance from a point to the ring's boundary.</summary>
        static float EdgeDistance(List<Vector2> ring, Vector2 p)
        {
            // Starts at float.MaxValue, so an empty ring returns that value and never counts as
            // near.
            float best = float.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var ab = ring[(i + 1) % ring.Count] - a;
                // Projects p onto the edge and clamps to the segment. The Max guard keeps a
                // zero-length edge from dividing by zero; there t falls to 0 and the distance is
                // measured to the vertex.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
            }
            return best;
        }

        /// <summary>The mask's texels and what is painted into them, worked off the main thread.</summary>
        sealed class RasterWork
        {
            /// <summary>
            /// World bounds in metres; a Vector2's y always carries world z here.
            /// </summary>
            public float minX;
            public float minZ;
            public float maxX;
            public float maxZ;
            /// <summary>
            /// Grid size in texels, fixed in ApplyOverFrames before Run is called.
            /// </summary>
            public int width;
            /// <summary>
            /// RGBA bytes, row-major with z as the row: texel (x, z) starts at (z * width + x) * 4.
            /// </summary>
            public byte[] pixels;
            /// <summary>
            /// Per strip: polyline, half-width, strip ID, blend, variation, taper, in the order Run
            /// deconstructs them.
            /// </summary>
            public List<(List<Vector2>, float, byte, float, float, float)> painted;
            public int height;
            /// <summary>
            /// True when the site's dirt look is "cleared"; dirt strips then store their variation
            /// in green instead of their position across the strip.
            /// </summary>
            public bool cleared;
            public byte dirtCode;
            public IReadOnlyList<SiteGroundArea> areas;
            public string siteId;
            /// <summary>
            /// One coverage byte per texel for overlay areas, or null when no area is an overlay.
            /// </summary>
            public byte[] overlay;
            public SiteGroundCover cover;
            public IReadOnlyList<SiteHedge> hedges;
            /// <summary>
            /// Two bytes per texel, distance then tag; allocated in Run only when ground cover
            /// exists.
            /// </summary>
            public byte[] edges;

            /// <summary>Grows the bounds to take in a point.</summary>
            internal void Include(Vector2 p)
            {
                // Bounds start inverted at MaxValue and MinValue, so the first point included sets
                // all four.
                minX = Mathf.Min(minX, p.x);
                minZ = Mathf.Min(minZ, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxZ = Mathf.Max(maxZ, p.y);
            }

            /// <summary>
            /// Texel (0, 0) spans minX to minX + 0.25 m, so its centre sits at minX + 0.125.
            /// </summary>
            Vector2 TexelCentre(int x, int z) =>
                new Vector2(minX + (x + 0.5f) * MetersPerTexel, minZ + (z + 0.5f) * MetersPerTexel);

            /// <summary>Paints the strips, the ground areas and the ground cover.</summary>
            internal void Run()
            {
                foreach (var (line, half, code, blend, variation, taper) in painted)
                {
                    // A soft-edged strip uses its blend as the feather width; other strips use the
                    // 0.5 m default.
                    float feather = blend > 0f ? blend : Feather;
                    // Texels farther than this from the centreline are never touched. With half 2
                    // and feather 0.5, reach is 2.75 m.
                    float reach = half + feather * 1.5f;
                    // Cumulative arc length at each vertex, which the rut taper needs; length is
                    // the whole polyline's.
                    var along = new float[line.Count];
                    for (int i = 1; i < line.Count; i++)
                        along[i] = along[i - 1] + Vector2.Distance(line[i - 1], line[i]);
                    float length = along[line.Count - 1];
                    for (int s = 0; s + 1 < line.Count; s++)
                    {
                        var a = line[s];
                        var b = line[s + 1];
                        var ab = b - a;
                        float segment = ab.magnitude;
                        // Zero-length segments are skipped to avoid dividing by their length; the
                        // neighbouring segments still cover that point.
                        if (segment < 0.0001f) continue;
                        var dir = ab / segment;
                        var side = new Vector2(-dir.y, dir.x);
                        // Texel window of the segment's box grown by reach, clamped to the grid.
                        int x0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, b.x) - reach - minX) / MetersPerTexel));
                        int x1 = Mathf.Min(width - 1, Mathf.CeilToInt((Mathf.Max(a.x, b.x) + reach - minX) / MetersPerTexel));
                        int z0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, b.y) - reach - minZ) / MetersPerTexel));
                        int z1 = Mathf.Min(height - 1, Mathf.CeilToInt((Mathf.Max(a.y, b.y) + reach - minZ) / MetersPerTexel));
                        for (int z = z0; z <= z1; z++)
                            for (int x = x0; x <= x1; x++)
                            {
                                var p = TexelCentre(x, z);
                                // Clamping the projection to the segment gives round caps.
                                // Neighbouring segments overlap at joints, and Plot's keep-the-max
                                // rule hides the seam.
                                float t = Mathf.Clamp(Vector2.Dot(p - a, dir), 0f, segment);
                                float distance = Vector2.Distance(p, a + dir * t);
                                if (distance > reach) continue;
                                // Soft edges shift the distance by a noise value scaled by the
                                // blend, making the boundary ragged.
                                if (blend > 0f) distance -= SiteSoftEdges.Ragged(p) * blend;
                                // Full coverage out to half - 0.1, easing to zero at half +
                                // feather. With half 2 and feather 0.5, a texel 2.2 m out sits
                                // halfway, so SmoothStep gives 0.5 and coverage is 0.5.
                                float coverage = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(half - 0.1f, half + feather, distance));
                                // RutCode equals SurfaceCode("dirt-track"), so every dirt-track
                                // strip takes this branch.
                                if (code == RutCode)
                                {
                                    // Ruts replace the profile above: full within 0.55 x half,
                                    // zero at half + 0.15. With half 0.2, that is full inside 0.11
                                    // m and gone at 0.35 m.
                                    coverage = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(half * 0.55f, half + 0.15f, distance));
                                    // Perlin noise, sampled at 0.9 x the world position with fixed
                                    // offsets, scales coverage to roughly 0.72..1 along the rut.
                                    coverage *= 0.72f + 0.28f * Mathf.PerlinNoise(p.x * 0.9f + 17.3f, p.y * 0.9f + 3.1f);
                                    if (taper > 0f)
                                    {
                                        // The taper uses the arc length of the projected point.
                                        // With length 20 and taper 2, a point 1 m from the start
                                        // gets SmoothStep(0.5) = 0.5 at that end and 1 at the far
                                        // end, so coverage halves.
                                        float at = along[s] + t;
                                        coverage *= Mathf.SmoothStep(0f, 1f, at / taper) * Mathf.SmoothStep(0f, 1f, (length - at) / taper);
                                    }
                                }
                                // On the cleared look, dirt strips store their variation. Every
                                // other strip stores its signed distance along the left normal:
                                // 0.5 on the centreline and 0 or 1 at distance half either side,
                                // clamped beyond that by Plot.
                                Plot(x, z, coverage,
                                    cleared && code == dirtCode ? variation : 0.5f + 0.5f * Vector2.Dot(p - a, side) / half, code);
                            }
                    }
                }

                // Null areas count as none. Areas are painted after all strips, so at equal
                // coverage a strip keeps its texel.
                foreach (var area in areas ?? new List<SiteGroundArea>())
                {
                    byte code = SurfaceCode(area.Surface);
                    var ring = area.Polygon;
                    // A null soft profile means a hard-edged area with the default 0.5 m reach.
                    var soft = SiteSoftEdges.Area(siteId, area.Id, ring);
                    float reach = soft?.Reach ?? Feather;
                    float ringMinX = float.MaxValue, ringMinZ = float.MaxValue;
                    float ringMaxX = float.MinValue, ringMaxZ = float.MinValue;
                    foreach (var p in ring)
                    {
                        ringMinX = Mathf.Min(ringMinX, p.x);
                        ringMinZ = Mathf.Min(ringMinZ, p.y);
                        ringMaxX = Mathf.Max(ringMaxX, p.x);
                        ringMaxZ = Mathf.Max(ringMaxZ, p.y);
                    }
                    // The area's window is padded by 1.5 x reach on every side of its polygon's
                    // box.
                    float pad = reach * 1.5f;
                    int x0 = Mathf.Max(0, Mathf.FloorToInt((ringMinX - pad - minX) / MetersPerTexel));
                    int x1 = Mathf.Min(width - 1, Mathf.CeilToInt((ringMaxX + pad - minX) / MetersPerTexel));
                    int z0 = Mathf.Max(0, Mathf.FloorToInt((ringMinZ - pad - minZ) / MetersPerTexel));
                    int z1 = Mathf.Min(height - 1, Mathf.CeilToInt((ringMaxZ + pad - minZ) / MetersPerTexel));
                    for (int z = z0; z <= z1; z++)
                        for (int x = x0; x <= x1; x++)
                        {
                            var p = TexelCentre(x, z);
                            bool inside = Inside(ring, p);
                            float distance = EdgeDistance(ring, p);
                            // Positive inside the ring and negative outside; texels more than
                            // reach outside are skipped.
                            float signedDistance = inside ? distance : -distance;
                            if (signedDistance < -reach) continue;
                            // Without a soft profile, coverage rises from 0 at reach outside to 1
                            // at 0.1 m inside. With reach 0.5, a texel on the boundary gets
                            // InverseLerp = 1/6, SmoothStep about 0.074, so coverage is about
                            // 0.93.
                            float coverage = soft?.Coverage(p)
                                ?? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, -reach, signedDistance));
                            // Zero coverage writes nothing, so it never overwrites a strip's green
                            // or blue.
                            if (coverage <= 0f) continue;
                            // Overlay areas never touch the RGBA mask. ApplyOverFrames allocates
                            // the overlay whenever any area is an overlay, and overlapping
                            // overlays keep the higher byte.
                            if (area.Overlay)
                            {
                                int i = z * width + x;
                                overlay[i] = (byte)Mathf.Max(overlay[i], Mathf.RoundToInt(Mathf.Clamp01(coverage) * 255f));
                            }
                            else
                                Plot(x, z, coverage, soft != null ? soft.Edge.Variation : 0.5f, code);
                        }
                }

                if (cover != null)
                {
                    // The cover writes one class code per texel. Alpha is overwritten as code x 30
                    // on every texel, not maxed like coverage.
                    var classes = new byte[width * height];
                    cover.Rasterize(classes, width, height, minX, minZ, MetersPerTexel, hedges);
                    for (int i = 0; i < classes.Length; i++)
                        pixels[i * 4 + 3] = (byte)(classes[i] * 30);
                    // Distance bytes start at 255, meaning beyond every ring; tag bytes stay 0,
                    // meaning a hard edge.
                    edges = new byte[width * height * 2];
                    for (int i = 0; i < width * height; i++)
                        edges[i * 2] = 255;

                    // A ring's tag: its cover class times 32, plus its soft edge's blend in 1..31 (0 = hard).
                    static byte Tag(string kind, float blend)
                    {
                        // The blend is capped at 0.9 m, then mapped over CoverEdgeReach to 1..31.
                        // A 0.5 m blend gives 16, so the tag is 32 x class + 16; a zero blend
                        // always gives tag 0 whatever the class.
                        blend = Mathf.Min(blend, 0.9f);
                        return blend > 0f
                            ? (byte)(32 * SiteGroundCover.Code(kind) + Mathf.Clamp(Mathf.RoundToInt(blend / CoverEdgeReach * 31f), 1, 31))
                            : (byte)0;
                    }

                    // The cover's outer extent comes first and takes the default kind with the
                    // "groundCover" soft edge; then each cover area ring takes its own kind and
                    // soft edge.
                    var rings = new List<(List<Vector2>, byte)>
                    {
                        (cover.Extent, Tag(cover.Default, SiteSoftEdges.Of(siteId, "groundCover")?.Blend ?? 0f)),
                    };
                    foreach (var (id, kind, ring) in cover.Areas)
                        rings.Add((ring, Tag(kind, SiteSoftEdges.Of(siteId, id)?.Blend ?? 0f)));

                    foreach (var (ring, tag) in rings)
                    {
                        float ringMinX = float.MaxValue, ringMinZ = float.MaxValue;
                        float ringMaxX = float.MinValue, ringMaxZ = float.MinValue;
                        foreach (var p in ring)
                        {
                            ringMinX = Mathf.Min(ringMinX, p.x);
                            ringMinZ = Mathf.Min(ringMinZ, p.y);
                            ringMaxX = Mathf.Max(ringMaxX, p.x);
                            ringMaxZ = Mathf.Max(ringMaxZ, p.y);
                        }
                        // Ring window grown by CoverEdgeReach and clamped to the grid; each edge's
                        // window below is clipped to it.
                        int x0 = Mathf.Max(0, Mathf.FloorToInt((ringMinX - CoverEdgeReach - minX) / MetersPerTexel));
                        int x1 = Mathf.Min(width - 1, Mathf.CeilToInt((ringMaxX + CoverEdgeReach - minX) / MetersPerTexel));
                        int z0 = Mathf.Max(0, Mathf.FloorToInt((ringMinZ - CoverEdgeReach - minZ) / MetersPerTexel));
                        int z1 = Mathf.Min(height - 1, Mathf.CeilToInt((ringMaxZ + CoverEdgeReach - minZ) / MetersPerTexel));
                        for (int i = 0; i < ring.Count; i++)
                        {
                            var a = ring[i];
                            var b = ring[(i + 1) % ring.Count];
                            var ab = b - a;
                            int sx0 = Mathf.Max(x0, Mathf.FloorToInt((Mathf.Min(a.x, b.x) - CoverEdgeReach - minX) / MetersPerTexel));
                            int sx1 = Mathf.Min(x1, Mathf.CeilToInt((Mathf.Max(a.x, b.x) + CoverEdgeReach - minX) / MetersPerTexel));
                            int sz0 = Mathf.Max(z0, Mathf.FloorToInt((Mathf.Min(a.y, b.y) - CoverEdgeReach - minZ) / MetersPerTexel));
                            int sz1 = Mathf.Min(z1, Mathf.CeilToInt((Mathf.Max(a.y, b.y) + CoverEdgeReach - minZ) / MetersPerTexel));
                            for (int z = sz0; z <= sz1; z++)
                                for (int x = sx0; x <= sx1; x++)
                                {
                                    var p = TexelCentre(x, z);
                                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                                    float distance = Vector2.Distance(p, a + ab * t);
                                    // Only texels within 1 m of an edge are written. Their
                                    // distance maps linearly to 0..254, so 0.5 m becomes 127.
                                    if (distance >= CoverEdgeReach) continue;
                                    byte value = (byte)Mathf.RoundToInt(distance / CoverEdgeReach * 254f);
                                    int k = (z * width + x) * 2;
                                    // The nearest edge wins. The comparison is strict, so at equal
                                    // distance the ring written first, starting with the extent,
                                    // keeps its tag.
                                    if (value < edges[k])
                                    {
                                        edges[k] = value;
                                        edges[k + 1] = tag;
                                    }
                                }
                        }
                    }
                }
            }

            /// <summary>Writes a texel where the new coverage beats what is already there.</summary>
            internal void Plot(int x, int z, float coverage, float across, byte code)
            {
                // The red byte doubles as the priority: a texel is only rewritten when its new
                // coverage is strictly higher.
                int i = (z * width + x) * 4;
                byte value = (byte)Mathf.RoundToInt(Mathf.Clamp01(coverage) * 255f);
                // On equal coverage the first writer keeps green and blue. Painting goes roads,
                // then wall footprints, then ground areas, so where two reach full coverage the
                // earlier one wins.
                if (value <= pixels[i]) return;
                pixels[i] = value;
                // Across is clamped to 0..1 before the byte conversion, so texels beyond the
                // strip's half-width store 0 or 255.
                pixels[i + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(across) * 255f);
                pixels[i + 2] = code;
            }
        }

        /// <summary>As <see cref="Apply"/>, yielding frames while the mask is painted off the main thread.</summary>
        public static IEnumerator ApplyOverFrames(IReadOnlyList<SiteRoad> roads, IReadOnlyList<SiteGroundArea> areas = null,
            SiteGroundCover cover = null, IReadOnlyList<SiteHedge> hedges = null,
            Color? gravelSrgb = null, Color? dirtSrgb = null,
            IReadOnlyList<(List<Vector2>, float)> wallFeet = null, string siteId = null)
        {
            // Collects the inputs the worker needs, so Run reads nothing but this object.
            var work = new RasterWork { areas = areas, siteId = siteId, cover = cover, hedges = hedges };
            // The clipmap's cache was built from the old mask.
            Torlavex.Ground.GroundClipmap.Invalidate();

            // Play mode uses Destroy; edit mode needs DestroyImmediate. Each field is nulled so a
            // call that exits early leaves no stale texture behind.
            if (texture != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
                else UnityEngine.Object.DestroyImmediate(texture);
                texture = null;
            }
            if (coverEdge != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(coverEdge);
                else UnityEngine.Object.DestroyImmediate(coverEdge);
                coverEdge = null;
            }
            if (gravelOverlay != null)
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(gravelOverlay);
                else UnityEngine.Object.DestroyImmediate(gravelOverlay);
                gravelOverlay = null;
            }
            work.painted = new List<(List<Vector2>, float, byte, float, float, float)>(); // polyline, half-width, ID byte, blend, variation, taper
            // Cached so the worker compares a bool instead of calling back into SiteRoad.
            work.cleared = SiteRoad.LoadDirtLook(work.siteId) == "cleared";
            work.dirtCode = SurfaceCode("dirt");
            // Bounds start inverted. If nothing is included they stay that way, which is why the
            // empty case below returns before sizing the grid.
            work.minX = work.minZ = float.MaxValue;
            work.maxX = work.maxZ = float.MinValue;
            foreach (var road in roads ?? new List<SiteRoad>())
            {
                // Roads not flagged for painting add neither strips nor bounds.
                if (!road.Painted) continue;
                var line = road.Smoothed(0.5f);
                if (road.Surface == "dirt-track")
                {
                    // Two separate tracks, not one ribbon filled in between.
                    var blend = SiteSoftEdges.Of(work.siteId, road.Id)?.Blend ?? 0f;
                    // Each strip from Strips gives a sideways offset and a full width, halved here
                    // into a half-width.
                    foreach (var (offset, width) in road.Strips())
                    {
                        var track = Offset(line, offset);
                        // The soft-edge blend goes into the taper slot and the blend slot is 0.
                        // These strips therefore keep the default feather and no ragged edge, and
                        // their ends fade over the blend length.
                        work.painted.Add((track, width / 2, SurfaceCode(road.Surface), 0f, 0.5f, blend));
                        foreach (var p in track) work.Include(p);
                    }
                }
                else
                {
                    // Other roads take blend and variation from their soft edge, defaulting to 0
                    // and 0.5, with no taper.
                    work.painted.Add((line, road.Width / 2, SurfaceCode(road.Surface), SiteSoftEdges.Of(work.siteId, road.Id)?.Blend ?? 0f, SiteSoftEdges.Of(work.siteId, road.Id)?.Variation ?? 0.5f, 0f));
                    foreach (var p in line) work.Include(p);
                }
            }
            // Wall footprints are painted with their own strip ID.
            foreach (var (line, half) in wallFeet ?? new List<(List<Vector2>, float)>())
                if (line.Count >= 2)
                {
                    work.painted.Add((line, half, WallFootCode, 0f, 0.5f, 0f));
                    foreach (var p in line) work.Include(p);
                }
            // Areas and cover rings widen the bounds but are not strips; Run paints them from
            // work.areas and work.cover.
            foreach (var area in work.areas ?? new List<SiteGroundArea>())
                foreach (var p in area.Polygon)
                    work.Include(p);
            if (work.cover != null)
            {
                foreach (var p in work.cover.Extent)
                    work.Include(p);
                foreach (var (_, _, ring) in work.cover.Areas)
                    foreach (var p in ring)
                        work.Include(p);
            }
            // Set before the empty check, so every call resets it.
            Shader.SetGlobalFloat(GridInkSoftId, work.cover != null && work.cover.SoftGridInk ? 1f : 0f);

            // With nothing to draw, neutral globals are bound: a black mask means no coverage, and
            // a white edge map means no ring nearby. No buffers are allocated.
            if (work.painted.Count == 0 && (work.areas == null || work.areas.Count == 0) && work.cover == null)
            {
                Shader.SetGlobalVector(BoundsId, Vector4.zero);
                Shader.SetGlobalVector(SizeId, Vector4.zero);
                Shader.SetGlobalTexture(MaskId, Texture2D.blackTexture);
                Shader.SetGlobalTexture(CoverEdgeId, Texture2D.whiteTexture);
                Shader.SetGlobalTexture(GravelOverlayId, Texture2D.blackTexture);
                Shader.SetGlobalVector(CoverBladesId, Vector4.zero);
                yield break;
            }

            const float margin = 4; // a few metres past every edge, so a gradient never reads the border pixel's own edge
            work.minX -= margin; work.minZ -= margin;
            work.maxX += margin; work.maxZ += margin;
            // A 10 m span plus 4 m margin on each side is 18 m, or 72 texels at 0.25 m.
            work.width = Mathf.CeilToInt((work.maxX - work.minX) / MetersPerTexel);
            work.height = Mathf.CeilToInt((work.maxZ - work.minZ) / MetersPerTexel);
            // Four bytes per texel, all zero: no coverage, no strip, cover class 0.
            work.pixels = new byte[work.width * work.height * 4];
            // Reset because Run allocates edges only when ground cover is given.
            work.edges = null;
            work.overlay = null;
            // Overlay areas go to a second, one-byte mask of their own.
            foreach (var area in work.areas ?? new List<SiteGroundArea>())
                if (area.Overlay && work.overlay == null)
                    work.overlay = new byte[work.width * work.height];

            // The lawn's colour and mowing stripes, drawn by the shader.
            var lawn = default(Vector4);
            var stripes = default(Vector4);
            if (work.cover != null)
            {
                // The lawn colour is converted to linear and scaled by its albedo factor; w
                // carries the stripe contrast.
                var lawnLinear = work.cover.LawnSrgb.linear * work.cover.LawnAlbedoScale;
                lawn = new Vector4(lawnLinear.r, lawnLinear.g, lawnLinear.b, work.cover.StripeContrast);
                var heading = work.cover.StripeHeadingDegrees * Mathf.Deg2Rad;
                // xy is the stripe direction from the heading in radians, z is the reciprocal of
                // twice the stripe width (2 m gives 0.25), and w is the patch variation.
                stripes = new Vector4(-Mathf.Sin(heading), Mathf.Cos(heading),
                    // Width is across the stripes.
                    1f / (2 * work.cover.StripeWidth), work.cover.PatchVariation);
            }

            // The work runs on a worker while this coroutine yields null each frame, so the main
            // thread only polls.
            var task = Torlavex.Workers.Run(work.Run);
            while (!task.IsCompleted) yield return null;
            // Task.Exception is an AggregateException; rethrowing its base exception hands the
            // caller the worker's own error.
            if (task.Exception != null) throw task.Exception.GetBaseException();

            // The marker covers every upload and global assignment below.
            using var _ = Torlavex.PerfMarkers.Load("RoadMaskUpload").Auto();
            if (work.cover != null) Shader.SetGlobalVector(LawnId, lawn);
            if (work.cover != null) Shader.SetGlobalVector(LawnStripesId, stripes);
            // Two bytes a texel: the distance to the nearest ring and that ring's tag.
            if (work.cover != null)
            {
                // Linear, point-filtered and without mips, so neighbouring tag bytes are never
                // blended into a different class or blend.
                coverEdge = new Texture2D(work.width, work.height, TextureFormat.RG16, false, true)
                    { name = "Cover edges", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
                coverEdge.SetPixelData(work.edges, 0);
                // Dropping the CPU copy after upload leaves only the GPU texture.
                coverEdge.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            // Bound on every call, so a site without cover replaces an earlier edge map with
            // white.
            Shader.SetGlobalTexture(CoverEdgeId, coverEdge != null ? coverEdge : Texture2D.whiteTexture);
            Shader.SetGlobalVector(CoverBladesId, work.cover != null
                ? new Vector4(work.cover.BladeClasses, work.cover.BladeHeight.x, work.cover.BladeHeight.y, 0)
                : Vector4.zero);
            if (work.overlay != null)
            {
                // One linear byte per texel, mipmapped and trilinear so overlay coverage blends
                // smoothly at a distance.
                gravelOverlay = new Texture2D(work.width, work.height, TextureFormat.R8, true, true)
                    { name = "Gravel overlay", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                gravelOverlay.SetPixelData(work.overlay, 0);
                gravelOverlay.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            }
            Shader.SetGlobalTexture(GravelOverlayId, gravelOverlay != null ? gravelOverlay : Texture2D.blackTexture);
            // Linear RGBA with mips and anisotropic filtering, so coverage and across values fade
            // smoothly along roads seen at grazing angles.
            texture = new Texture2D(work.width, work.height, TextureFormat.RGBA32, true, true)
            {
                name = "Road mask",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            texture.SetPixelData(work.pixels, 0);
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Shader.SetGlobalTexture(MaskId, texture);
            // xy is the world origin and zw the reciprocal world size, so UV = (position - origin)
            // x zw. A 72-texel width gives zw.x = 1/18.
            Shader.SetGlobalVector(BoundsId, new Vector4(work.minX, work.minZ,
                1f / (work.width * MetersPerTexel), 1f / (work.height * MetersPerTexel)));
            Shader.SetGlobalVector(SizeId, new Vector4(work.width, work.height, 0, 0));
            // A missing gravel colour falls back to the sRGB default; either way it is converted
            // to linear.
            Shader.SetGlobalColor(GravelId, (gravelSrgb ?? GravelSrgb).linear);
            // The dirt default is already linear, so only a passed-in colour is converted.
            var dirt = dirtSrgb?.linear ?? DirtLinear;
            // Alpha 2 tells the shader the site's dirt look is "cleared".
            dirt.a = SiteRoad.LoadDirtLook(work.siteId) == "cleared" ? 2f : 1f;
            Shader.SetGlobalColor(DirtId, dirt);
            // A site's own rut colour, when it has one, replaces the default; both are converted
            // to linear.
            Shader.SetGlobalColor(RutsId, (SiteRoad.LoadRutColor(work.siteId) ?? RutSrgb).linear);
            // Reports the strip count, which includes wall footprints and each dirt-track strip
            // separately.
            Debug.Log($"Road mask: {work.painted.Count} painted roads, {work.areas?.Count ?? 0} ground areas, " +
                $"ground cover {(work.cover != null ? "on" : "off")}, gravel overlay {(work.overlay != null ? "on" : "off")}, {work.width}x{work.height} texels.");
        }

        /// <summary>The dirt's default colour, already linear.</summary>
        public static readonly Color DirtLinear = new Color(0.2f, 0.11f, 0.065f);

        /// <summary>The gravel's sRGB default for the inspector field.</summary>
        public static readonly Color GravelSrgb = new Color(0.55f, 0.51f, 0.47f);
    }
}
