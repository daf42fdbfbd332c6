/*
 * Turns a site's vertex bounds into a grid of one-metre texels whose values say how strongly
 * seeded noise may raise or lower the ground there. Roughness fills the grid from an edge fade,
 * rockiness and washes. Compute then multiplies it down around structures, pads, roads, fences,
 * trees and mapped ground areas, packs it to bytes and attaches the hard-surface keep. Finish,
 * Restore and Adopt publish the result as Current. Offset multiplies the bilinear mask by
 * amplitude and the analytic Shape noise, and shaders receive the seed, area and a lazily created
 * R8 texture through Bind or BindGlobals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
    /// <summary>
    /// The ground's fine roughness. The ground mesh gives broad hill forms, while this bounded
    /// height field adds sharper patchwork on top of them. It is generated per site from the
    /// seed, kept flat around the site's structures, pads, roads, fences and trees, uploaded as
    /// one single-channel mask texture and read by the ground shaders; the same offset reaches
    /// the coarse mesh and its collider through CoarseOffset.
    /// </summary>
    public sealed class GroundRelief
    {
        /// <summary>
        /// Texel i covers minX + i * Texel up to the next texel and is sampled at its centre.
        /// </summary>
        public const float Texel = 1f;
        /// <summary>
        /// Distance in metres over which the mask rises from zero at the vertex bounds to full
        /// strength.
        /// </summary>
        private const float EdgeFade = 80f;

        private readonly uint seed;
        private readonly float amplitude;
        /// <summary>
        /// Row-major, index j * width + i, one byte per texel mapping 0..255 to 0..1.
        /// </summary>
        private readonly byte[] mask;
        private readonly int width;
        private readonly int depth;
        private readonly float minX;
        private readonly float minZ;
        private Texture2D texture;
        /// <summary>
        /// Set only by Compute, so reliefs from Restore or the disabled constructor apply no extra
        /// hard-surface flattening in CoarseOffset.
        /// </summary>
        private HardKeep hard;

        // Per-stream warp strengths and the warp knob.
        public const float WarpR1 = 0.15f;
        /// <summary>
        /// Shape uses these directly as multipliers on the shared warp, and WarpShare reports the
        /// same shares per stream.
        /// </summary>
        public const float WarpR2 = 0.2f;
        public const float WarpR3 = 0.2f;
        public const float WarpKnob = 0.2f;
        public const float WarpReach = 3f;

        private GroundRelief(uint seed, float amplitude, byte[] mask, int width, int depth,
            float minX, float minZ)
        {
            this.seed = seed;
            this.amplitude = amplitude;
            this.mask = mask;
            this.width = width;
            this.depth = depth;
            this.minX = minX;
            this.minZ = minZ;
        }

        /// <summary>
        /// With zero amplitude or no mask, Offset, Parameters, Area and Texture all give their zero
        /// forms.
        /// </summary>
        public bool Enabled => amplitude > 0 && mask != null;

        // Read access for serializing the relief into a runtime site archive.
        internal uint Seed => seed;
        internal float Amplitude => amplitude;
        internal byte[] Mask => mask;
        internal int Width => width;
        internal int Depth => depth;
        internal float MinX => minX;
        internal float MinZ => minZ;

        /// <summary>Rebuilds a loaded site's relief from its archive, and makes it current.</summary>
        internal static GroundRelief Restore(uint seed, float amplitude, byte[] mask,
            int width, int depth, float minX, float minZ)
        {
            // A null mask yields the same disabled relief as the default Current, whatever the
            // other arguments are.
            var relief = mask == null ? new GroundRelief(0, 0f, null, 0, 0, 0f, 0f)
                : new GroundRelief(seed, amplitude, mask, width, depth, minX, minZ);
            Current = relief;
            return relief;
        }

        /// <summary>The height offset this relief gives the ground at a point, metres. Zero where
        /// the terrain stays smooth, so roads, buildings and pads stay flat.</summary>
        public float Offset(float x, float z)
        {
            if (!Enabled) return 0f;
            // The mask scales the amplitude while Shape supplies sign and detail, so the ground
            // can move up or down; a mask of zero gives exactly zero.
            return MaskAt(x, z) * amplitude * Shape(seed, x, z);
        }

        /// <summary>The coarse mesh's offset, flattened further around the site's hard surfaces
        /// (pads and road ribbons): what reaches the mesh and the collider.</summary>
        public float CoarseOffset(float x, float z)
        {
            float offset = Offset(x, z);
            // Skips the Factor walk when the offset is already zero, since the product would be
            // zero anyway.
            return hard != null && offset != 0f ? offset * hard.Factor(x, z) : offset;
        }

        /// <summary>The mask at a point, 0..1, bilinear between texels.</summary>
        public float MaskAt(float x, float z)
        {
            if (mask == null) return 0f;
            // Subtracting half a texel puts whole numbers on texel centres: x = minX + 1.5 gives
            // fx = 1 and tx = 0, so texel 1 is returned unblended.
            float fx = (x - minX) / Texel - 0.5f, fz = (z - minZ) / Texel - 0.5f;
            int ix = Mathf.FloorToInt(fx), iz = Mathf.FloorToInt(fz);
            float tx = fx - ix, tz = fz - iz;
            float a = Mathf.Lerp(Get(ix, iz), Get(ix + 1, iz), tx);
            float b = Mathf.Lerp(Get(ix, iz + 1), Get(ix + 1, iz + 1), tx);
            return Mathf.Lerp(a, b, tz);
        }

        private float Get(int i, int j)
            => i < 0 || j < 0 || i >= width || j >= depth ? 0f : mask[j * width + i] / 255f;

        // The relief's shape: several lattice noise streams, each turned around its own
        // direction so the pattern is not axis-aligned.
        public static float Shape(uint seed, float x, float z)
        {
            // A knob field warps the streams; each stream takes its own share of that warp.
            float warpX = (Turned(seed, x, z, 5f, 26) - 0.5f) * 6f;
            // Both warp fields share one coarse scale; centring on 0.5 and multiplying by 6 gives
            // offsets of up to ±3 m when Turned stays in 0..1.
            float warpZ = (Turned(seed, x, z, 5f, 27) - 0.5f) * 6f;
            // Folding the noise about its midpoint makes ridges where it crosses 0.5, and the
            // power of 1.6 narrows them.
            float fracture1 = Mathf.Pow(1f - Mathf.Abs(2f * Turned(seed,
                x + WarpR1 * warpX, z + WarpR1 * warpZ, 8f, 21) - 1f), 1.6f);
            float fracture2 = 1f - Mathf.Abs(2f * Turned(seed,
                x + WarpR2 * warpX, z + WarpR2 * warpZ, 3.2f, 22) - 1f);
            float ripple = Turned(seed,
                x + WarpR2 * warpX, z + WarpR2 * warpZ, 1.8f, 24);
            // The swell, at full warp, is terraced into three soft steps.
            float swell = Turned(seed,
                x + warpX, z + warpZ, 9f, 23) * 3f;
            // Within each unit of swell the step holds at its floor until 0.72 of the way up, then
            // rises smoothly to the next by 0.95. Swell 1.8 gives fraction 0.8, smoothstep about
            // 0.28, and a band of about 0.43.
            float floor = Mathf.Floor(swell);
            float band = (floor + Smooth(0.72f, 0.95f, swell - floor)) / 3f;
            // A holdout field decides where the terraces show and where the swell stays smooth.
            float holdout = Smooth(0.5f, 0.75f, Turned(seed, x, z, 4f, 28));
            // Holdout 0 keeps the unterraced swell / 3, and holdout 1 the full terrace.
            band = Mathf.Lerp(swell / 3f, band, holdout);
            float hill = Smooth(0.6f, 0.85f, Turned(seed,
                x + WarpR3 * warpX, z + WarpR3 * warpZ, 4.5f, 25));
            // The weights sum to 2.25, so with every term in 0..1 the result spans -1 to 1.25 and
            // centres near zero instead of only lifting the ground.
            return 0.35f * fracture1 + 0.35f * fracture2 + 0.3f * ripple + 0.9f * band + 0.35f * hill - 1f;
        }

        /// <summary>A stream's warp share, from straight (zero) to full warp (one).</summary>
        public static float WarpShare(uint stream)
        {
            // Mirrors the multipliers in Shape: 21 uses WarpR1, 22 and 24 use WarpR2, 25 uses
            // WarpR3, 23 takes the full warp, and the unwarped fields 26, 27 and 28 get none.
            switch (stream)
            {
                case 25:
                    return WarpR3;
                case 24:
                    return WarpR2;
                case 22:
                    return WarpR2;
                case 21:
                    return WarpR1;
                case 23:
                    return 1f;
                default:
                    return 0f;
            }
        }

        /// <summary>Each stream's turn, (cos, sin). Shared so every reader samples the same
        /// lattice the same way.</summary>
        public static readonly (uint stream, float cos, float sin)[] Turns =
        {
            (21, 0.406737f, 0.913545f), (22, 0.933580f, 0.358368f), (24, 0.544639f, 0.838671f),
            (26, 0.669131f, 0.743145f), (27, 0.978148f, 0.207912f), (23, 0.866025f, 0.500000f),
            (28, 0.258819f, 0.965926f), (25, 0.777146f, 0.629320f)
        };

        /// <summary>A stream's turn as (cos, sin) — no turn (1, 0) for an unknown stream.</summary>
        public static Vector2 TurnOf(uint stream)
        {
            // A linear scan over the eight entries, done on every Turned call.
            foreach (var (s, cos, sin) in Turns)
                if (s == stream)
                    return new Vector2(cos, sin);
            return new Vector2(1f, 0f);
        }

        private static float Turned(uint seed, float x, float z, float scale, uint stream)
        {
            var turn = TurnOf(stream);
            // Rotates the point by the stream's angle and then divides by scale, so a larger scale
            // gives broader features; the stream number also selects the lattice.
            return RockLayout.LatticeNoise(seed,
                (turn.x * x - turn.y * z) / scale, (turn.y * x + turn.x * z) / scale, stream);
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep: 0 at or below a, 1 at or above b, with zero slope at both ends.
            var t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Builds the site's relief from the current wash field and ground profile,
        /// at the launch-argument scale, and makes it current.</summary>
        public static GroundRelief Build(SiteData site, float[] positions, IReadOnlyList<SitePad> pads)
            => Finish(Roughness(site, positions, WashField.Current, GroundProfile.Current, ScaleArgument),
                site, pads);

        /// <summary>The relief scale from the "-reliefScale" launch argument, 1 when absent.</summary>
        public static float ScaleArgument
            => float.TryParse(LaunchArguments.Value("-reliefScale"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var scale) ? scale : 1f;

        /// <summary>Phase one: the eligibility values over the site's own bounds at the profile's
        /// amplitude — faded at the edges, weighted by rockiness and eased in washes. Returns null
        /// where the relief is off.</summary>
        public static Rough Roughness(SiteData site, float[] positions,
            WashField washes, GroundProfile profile, float scale)
        {
            // The relief is off when rocks are disabled or when the launch scale is zero or
            // negative.
            var amplitude = profile.rocks.enabled ? profile.relief.amplitude * scale : 0f;
            // Fewer than nine floats means fewer than three xyz vertices.
            if (amplitude <= 0f || positions.Length < 9 || site == null) return null;
            var watch = Stopwatch.StartNew();

            var minX = float.MaxValue; var maxX = float.MinValue;
            var minZ = float.MaxValue; var maxZ = float.MinValue;
            // Positions are packed x, y, z per vertex, and only x and z set the grid's bounds.
            for (int i = 0; i < positions.Length / 3; i++)
            {
                minX = Mathf.Min(minX, positions[i * 3]); maxX = Mathf.Max(maxX, positions[i * 3]);
                minZ = Mathf.Min(minZ, positions[i * 3 + 2]); maxZ = Mathf.Max(maxZ, positions[i * 3 + 2]);
            }

            // A 200.3 m span gives ceil(200.3) + 1 = 202 texels; each side is capped at 4096.
            int width = Mathf.Min(4096, Mathf.CeilToInt((maxX - minX) / Texel) + 1);
            int depth = Mathf.Min(4096, Mathf.CeilToInt((maxZ - minZ) / Texel) + 1);
            uint seed = GroundRandom.SiteSeed(site.siteId);
            var values = new float[width * depth];
            var rocks = profile.rocks;
            var softening = profile.relief.washSoftening;
            // Rows are independent, so each worker fills whole rows of values.
            Workers.For(0, depth, j =>
            {
                float z = minZ + (j + 0.5f) * Texel;
                for (int i = 0; i < width; i++)
                {
                    float x = minX + (i + 0.5f) * Texel;
                    // Distance to the nearest side of the bounding box, not to the site's outline.
                    float dist = Mathf.Min(Mathf.Min(x - minX, maxX - x), Mathf.Min(z - minZ, maxZ - z));
                    float fade = Smooth(0f, EdgeFade, dist);
                    float riding = RockLayout.RockinessOf(seed, x, z, rocks);
                    // Rockiness lifts the weight from 0.55 to 1, and a full wash at softening 1
                    // removes it. Fade 0.5 with rockiness 0 and no wash gives 0.275.
                    values[j * width + i] = fade * (0.55f + 0.45f * riding)
                        * (1f - softening * washes.At(x, z));
                }
            });

            return new Rough
            {
                Values = values, Width = width, Depth = depth, MinX = minX, MinZ = minZ,
                Amplitude = amplitude, Seed = seed, Ms = watch.Elapsed.TotalMilliseconds,
            };
        }

        /// <summary>Phase two: the site's objects keep the ground flat, then the relief is
        /// built and made current.</summary>
        public static GroundRelief Finish(Rough rough, SiteData site, IReadOnlyList<SitePad> pads)
        {
            // Unlike Compute alone, Finish publishes the result as Current.
            var relief = Compute(rough, site, pads);
            Current = relief;
            return relief;
        }

        /// <summary>Makes an already built relief the shared Current, without recomputation.</summary>
        public static GroundRelief Adopt(GroundRelief relief)
        {
            Current = relief;
            return relief;
        }

        /// <summary>Keeps the ground flat around the site's objects, softens its mapped ground
        /// areas, and packs the mask into bytes.</summary>
        public static GroundRelief Compute(Rough rough, SiteData site,
            IReadOnlyList<SitePad> pads)
        {
            // Crown 10 m gives 0.25 + 0.6 = 0.85 m, inside the clamp.
            float TrunkRadius(float crown)
                => Mathf.Clamp(0.25f + crown * 0.06f, 0.4f, 1.2f);
            // A null rough, meaning the relief is off, gives the disabled relief without reading
            // the site's lists.
            if (rough == null) return new GroundRelief(0, 0f, null, 0, 0, 0f, 0f);
            var watch = Stopwatch.StartNew();
            var steps = new LoadSteps();
            var values = rough.Values;
            int width = rough.Width, depth = rough.Depth;
            float minX = rough.MinX, minZ = rough.MinZ;
            float amplitude = rough.Amplitude;
            uint seed = rough.Seed;

            // Polygon, Line and Disc only queue shapes, and values change only once Run is called.
            var flat = new KeepFlat(values, width, depth, minX, minZ);
            foreach (var structure in site.infrastructure ?? new List<SiteData.Structure>())
            {
                if (structure.footprint == null || structure.footprint.Count < 3) continue;
                flat.Polygon(structure.footprint.ConvertAll(p => new Vector2(p.x, p.z)), 2.5f, 4f);
            }
            // The procedural parts' own footprints, mirrored into the ground's frame.
            foreach (var clearing in BuildingDesigns.ExtraClearings(site, false, true, true, true))
                flat.Polygon(clearing.ConvertAll(p => new Vector2(p.x, -p.y)),
                    1.5f, 3f);
            foreach (var building in site.surroundings?.buildings ?? new List<SiteData.Building>())
            {
                if (building.polygon == null || building.polygon.Count < 3) continue;
                flat.Polygon(building.polygon.ConvertAll(p => new Vector2(p.x, p.z)),
                    2f, 3f);
            }
            foreach (var pad in pads ?? Array.Empty<SitePad>())
                flat.Polygon(pad.Outline, 2.5f, 4f);
            // Roads and fences load by site id, separately from SiteData's own road lists.
            foreach (var road in SiteRoad.Load(site.siteId))
                flat.Line(road.Points, road.Width / 2f + 1f, 2.5f);
            foreach (var road in site.surroundings?.roads ?? new List<SiteData.Road>())
            {
                if (road.points == null) continue;
                flat.Line(road.points.ConvertAll(p => new Vector2(p.x, p.z)),
                    Mathf.Max(road.widthMeters, 3f) / 2f + 1f, 2.5f);
            }
            foreach (var fence in SiteFences.Load(site.siteId))
                flat.Line(fence.Points, 0.8f, 1.5f);
            // Every tree's trunk stays on flat ground.
            foreach (var canopy in site.mappedCanopies ?? new List<SiteData.MappedCanopy>())
                flat.Disc(new Vector2(canopy.x, canopy.z), TrunkRadius(canopy.crownDiameterMeters) + 1f, 2f);
            foreach (var tree in site.surroundingTrees ?? new List<SiteData.ContextTree>())
                flat.Disc(new Vector2(tree.x, tree.z), TrunkRadius(tree.crownDiameterMeters) + 1f, 2f);
            foreach (var tree in site.surroundings?.trees ?? new List<SiteData.SourceTree>())
                flat.Disc(new Vector2(tree.x, tree.z), TrunkRadius(tree.crownDiameterMeters) + 1f, 2f);
            steps.Mark("flat areas");
            // Applies every queued shape in one pass; a shape added after this would never apply.
            flat.Run();

            // The mapped ground-surface areas ease the relief by their soft edges' own factor.
            foreach (var area in SiteGroundArea.Load(site.siteId, site.mappedCanopies))
            {
                // Areas without soft edges leave the mask unchanged.
                var soft = SiteSoftEdges.Area(site.siteId, area.Id, area.Polygon);
                if (soft == null) continue;
                var min = soft.Polygon[0];
                var max = soft.Polygon[0];
                foreach (var p in soft.Polygon) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                // The texel window is grown by the soft reach and clamped to the grid, so Coverage
                // is evaluated only where it can be non-zero.
                int i0 = Mathf.Max(0, Mathf.FloorToInt((min.x - soft.Reach - minX) / Texel));
                int i1 = Mathf.Min(width - 1, Mathf.CeilToInt((max.x + soft.Reach - minX) / Texel));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((min.y - soft.Reach - minZ) / Texel));
                int j1 = Mathf.Min(depth - 1, Mathf.CeilToInt((max.y + soft.Reach - minZ) / Texel));
                Workers.For(j0, j1 + 1, j =>
                {
                    for (int i = i0; i <= i1; i++)
                    {
                        float coverage = soft.Coverage(new Vector2(
                            minX + (i + 0.5f) * Texel, minZ + (j + 0.5f) * Texel));
                        if (coverage <= 0f) continue;
                        // Coverage 0.5 with an edge relief of 0.2 multiplies the texel by 0.6.
                        values[j * width + i] *= Mathf.Lerp(1f, soft.Edge.Relief, coverage);
                    }
                });
            }
            steps.Mark("keep flat");

            // Each texel's byte is independent of every other, so the workers split the
            // field by rows.
            var bytes = new byte[values.Length];
            Workers.For(0, depth, j =>
            {
                for (int i = j * width; i < (j + 1) * width; i++)
                    bytes[i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(values[i]) * 255f);
            });
            var relief = new GroundRelief(seed, amplitude, bytes, width, depth, minX, minZ);
            // Built beside the mask, so CoarseOffset flattens hard surfaces per sample without
            // writing them into the bytes the shaders read.
            relief.hard = HardKeep.For(site, pads);
            steps.Mark("bytes");
            // Reports the grid size and the time spent in each phase, with the named steps from
            // LoadSteps.
            UnityEngine.Debug.Log($"Ground relief: {width} × {depth} mask texels, " +
                $"amplitude {amplitude} m; rough ground {rough.Ms:F0} ms, " +
                $"then {watch.Elapsed.TotalMilliseconds:F0} ms ({steps}).");
            return relief;
        }

        /// <summary>The hard surfaces the fine keep reads, serialised as one string per site,
        /// so a changed keep list is noticed.</summary>
        internal static string HardSurfaceDefinitionText(string siteId)
            => HardKeep.DefinitionText(siteId);

        /// <summary>
        /// The float field passed between phases: Roughness fills Values and Compute multiplies
        /// into that same array, so passing one Rough to Compute twice flattens an already
        /// flattened field.
        /// </summary>
        public sealed class Rough
        {
            internal float[] Values;
            internal int Width, Depth;
            internal float MinX, MinZ;
            internal float Amplitude;
            internal uint Seed;
            internal double Ms;

            /// <summary>A rough ground of one constant value everywhere.</summary>
            public static Rough Uniform(float minX, float minZ, int width, int depth,
                float amplitude, uint seed)
            {
                var values = new float[width * depth];
                // Full eligibility everywhere; only the shapes applied in Compute lower it.
                for (int i = 0; i < values.Length; i++) values[i] = 1f;
                return new Rough { Values = values, Width = width, Depth = depth,
                    MinX = minX, MinZ = minZ, Amplitude = amplitude, Seed = seed };
            }
        }

        /// <summary>Collects flat shapes and runs them over the mask in one pass: full flat
        /// within the inner distance, easing back to the relief at the outer one.</summary>
        private sealed class KeepFlat
        {
            private readonly float[] values;
            private readonly int width;
            private readonly int depth;
            private readonly float minX;
            private readonly float minZ;
            /// <summary>
            /// Each entry holds the texel box, the inner and outer distances, and the distance
            /// function of one shape.
            /// </summary>
            private readonly List<(int i0, int i1, int j0, int j1, float inner, float outer, Func<Vector2, float> distance)> features
                = new List<(int, int, int, int, float, float, Func<Vector2, float>)>();

            public KeepFlat(float[] values, int width, int depth, float minX, float minZ)
            {
                this.values = values;
                this.width = width;
                this.depth = depth;
                this.minX = minX;
                this.minZ = minZ;
            }

            private void Apply(Vector2 min, Vector2 max, float outer, Func<Vector2, float> distance, float inner)
            {
                // An outer distance inside the inner one is raised to it, so everything within
                // inner stays fully flat.
                outer = Mathf.Max(outer, inner);
                // The box is grown by outer, since texels beyond outer are left untouched.
                int i0 = Mathf.Max(0, Mathf.FloorToInt((min.x - outer - minX) / Texel));
                int i1 = Mathf.Min(width - 1, Mathf.CeilToInt((max.x + outer - minX) / Texel));
                int j0 = Mathf.Max(0, Mathf.FloorToInt((min.y - outer - minZ) / Texel));
                int j1 = Mathf.Min(depth - 1, Mathf.CeilToInt((max.y + outer - minZ) / Texel));
                // A shape that falls wholly outside the grid is dropped.
                if (i0 <= i1 && j0 <= j1)
                    features.Add((i0, i1, j0, j1, inner, outer, distance));
            }

            public void Run()
            {
                // Feature indices are bucketed by row first, so the parallel pass gives each row
                // to one worker and no two workers write the same texel.
                var rows = new List<int>[depth];
                for (int f = 0; f < features.Count; f++)
                    for (int j = features[f].j0; j <= features[f].j1; j++)
                        (rows[j] ?? (rows[j] = new List<int>())).Add(f);
                Workers.For(0, depth, j =>
                {
                    if (rows[j] == null) return;
                    foreach (int f in rows[j])
                    {
                        var feature = features[f];
                        for (int i = feature.i0; i <= feature.i1; i++)
                        {
                            var point = new Vector2(minX + (i + 0.5f) * Texel, minZ + (j + 0.5f) * Texel);
                            float distance = feature.distance(point);
                            if (distance >= feature.outer) continue;
                            int index = j * width + i;
                            // Since Smooth is at most one, this multiplies the texel by the ease
                            // factor, and overlapping shapes multiply together. With inner 2 and
                            // outer 3, a texel 2.5 m away keeps half its value.
                            values[index] = Mathf.Min(values[index],
                                values[index] * Smooth(feature.inner, feature.outer, distance));
                        }
                    }
                });
            }

            public void Polygon(List<Vector2> polygon, float inner, float outer)
            {
                // Fewer than three points cannot bound an area and are ignored.
                if (polygon == null || polygon.Count < 3) return;
                var min = polygon[0]; var max = polygon[0];
                foreach (var p in polygon) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                // Distance is zero anywhere inside, so the whole interior becomes flat.
                Apply(min, max, outer,
                    p => RockLayout.Inside(polygon, p) ? 0f : RockLayout.EdgeDistance(polygon, p), inner);
            }

            public void Line(List<Vector2> points, float inner, float outer)
            {
                // Each segment becomes its own shape; the last point pairs with itself, so a
                // single-point line flattens a disc.
                if (points == null || points.Count == 0) return;
                for (int i = 0; i < points.Count; i++)
                {
                    var a = points[i];
                    var b = i + 1 < points.Count ? points[i + 1] : a;
                    Apply(Vector2.Min(a, b), Vector2.Max(a, b), outer, p =>
                    {
                        var ab = b - a;
                        // Projects onto the segment clamped to its ends; a near-zero-length
                        // segment measures from a.
                        float t = ab.sqrMagnitude < 1e-6f ? 0f
                            : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                        return (p - (a + ab * t)).magnitude;
                    }, inner);
                }
            }

            public void Disc(Vector2 center, float inner, float outer)
                => Apply(center, center, outer, p => (p - center).magnitude, inner);
        }

        /// <summary>The site's hard surfaces as one queryable function: pads and road ribbons,
        /// answered per sample without a second mask pass.</summary>
        private sealed class HardKeep
        {
            /// <summary>
            /// Pads are flat to 5.5 m beyond their outline and back to full by 9.5 m; a 6 m ribbon
            /// with core 3 is flat within 8.5 m of its centreline and full at 12.5 m.
            /// </summary>
            public const float Reach = 5.5f;
            public const float Ramp = 4f;

            /// <summary>
            /// Pads set Ring and measure from the outline; road chunks leave Ring null and measure
            /// from the Points polyline.
            /// </summary>
            private struct Feature { public Vector2[] Points; public List<Vector2> Ring; public float Core; public Vector2 Min, Max; }
            private readonly List<Feature> features = new List<Feature>();
            /// <summary>
            /// Consecutive chunks share an end point so no gap opens between them. A 30-point
            /// centreline gives chunks 0–12, 12–24 and 24–29, each with its own tight box.
            /// </summary>
            private const int Chunk = 12; // 13 vertices = 12 segments per chunk

            public static string DefinitionText(string siteId)
            {
                var text = new System.Text.StringBuilder();
                foreach (var ribbon in SiteRoad.Load(siteId))
                    if (BuildingDesigns.IsRibbon(ribbon))
                    {
                        // The round-trip "R" format in invariant culture keeps the string stable
                        // across locales and changes it on any change of id, width or point.
                        text.Append(ribbon.Id).Append(':').Append(ribbon.Width.ToString("R", CultureInfo.InvariantCulture));
                        foreach (var p in ribbon.Points) text.Append(';').Append(p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(p.y.ToString("R", CultureInfo.InvariantCulture));
                        text.Append('|');
                    }
                return text.ToString();
            }

            public static HardKeep For(SiteData site, IReadOnlyList<SitePad> pads)
            {
                var keep = new HardKeep();
                foreach (var pad in pads ?? Array.Empty<SitePad>())
                    if (pad.Outline != null && pad.Outline.Count >= 3)
                        keep.Add(pad.Outline.ToArray(), pad.Outline, 0f);
                // Ribbons' smoothed centrelines only.
                if (site != null)
                    foreach (var road in SiteRoad.Load(site.siteId))
                        if (BuildingDesigns.IsRibbon(road))
                        {
                            var smooth = road.Smoothed(Texel);
                            for (int i = 0; i + 1 < smooth.Count; i += Chunk)
                                keep.Add(smooth.GetRange(i, Mathf.Min(Chunk + 1, smooth.Count - i)).ToArray(),
                                    null, road.Width / 2f);
                        }
                return keep;
            }

            private void Add(Vector2[] points, List<Vector2> ring, float core)
            {
                var min = points[0]; var max = points[0];
                foreach (var p in points) { min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
                // The box is grown by the full distance at which Factor reaches 1, so points
                // outside it can skip the feature.
                float reach = core + Reach + HardKeep.Ramp;
                features.Add(new Feature { Points = points, Ring = ring, Core = core,
                    Min = min - Vector2.one * reach, Max = max + Vector2.one * reach });
            }

            /// <summary>The keeps' product at a point: 0 within the core plus the reach, ramping
            /// back to 1 over the next four metres.</summary>
            public float Factor(float x, float z)
            {
                float factor = 1f;
                foreach (var feature in features)
                {
                    // Outside a feature's grown box its factor would be 1, so skipping it leaves
                    // the minimum unchanged.
                    if (x < feature.Min.x || x > feature.Max.x
                        || z < feature.Min.y || z > feature.Max.y) continue;
                    var point = new Vector2(x, z);

                    // distance from the outline, or from the centreline
                    float dist;
                    if (feature.Ring != null)
                    {
                        dist = RockLayout.Inside(feature.Ring, point) ? 0f
                            : RockLayout.EdgeDistance(feature.Ring, point);
                    }
                    else
                    {
                        dist = float.MaxValue;
                        for (int i = 0; i + 1 < feature.Points.Length; i++)
                        {
                            var a = feature.Points[i];
                            var ab = feature.Points[i + 1] - a;
                            float t = ab.sqrMagnitude < 1e-6f ? 0f
                                : Mathf.Clamp01(Vector2.Dot(point - a, ab) / ab.sqrMagnitude);
                            dist = Mathf.Min(dist, (point - (a + ab * t)).magnitude);
                        }
                    }
                    // The strongest keep wins, and once any feature reaches zero nothing can raise
                    // the result, so the walk stops.
                    factor = Mathf.Min(factor,
                        Smooth(feature.Core + Reach, feature.Core + Reach + HardKeep.Ramp, dist));
                    if (factor <= 0f) return 0f;
                }
                return factor;
            }
        }

        /// <summary>Binds the relief's parameters, area and mask to a compute shader.</summary>
        public void Bind(CommandBuffer commands, ComputeShader shader, int kernel)
        {
            // Recorded into the command buffer, so the values take effect when it executes.
            commands.SetComputeVectorParam(shader, ReliefId, Parameters);
            commands.SetComputeVectorParam(shader, AreaId, Area);
            commands.SetComputeTextureParam(shader, kernel, MaskId, Texture);
        }

        /// <summary>
        /// The seed is split into 16-bit halves so each survives as an exact float in the shader; w
        /// = 1 marks an enabled relief.
        /// </summary>
        public Vector4 Parameters => Enabled
            ? new Vector4(seed & 0xffff, seed >> 16, amplitude, 1f)
            : Vector4.zero;
        /// <summary>
        /// z and w are reciprocal extents, so (x - minX) * z maps world x to texture u in 0..1.
        /// </summary>
        public Vector4 Area => Enabled
            ? new Vector4(minX, minZ, 1f / (width * Texel), 1f / (depth * Texel))
            : Vector4.zero;
        public Texture Texture
        {
            get
            {
                // The black texture samples as zero, so shaders read a flat mask while the relief
                // is disabled.
                if (!Enabled) return Texture2D.blackTexture;
                if (texture != null) return texture;
                // R8 with linear set, so bytes are read as stored without sRGB conversion, and no
                // mipmaps are made.
                texture = new Texture2D(width, depth, TextureFormat.R8, false, true)
                {
                    name = "Ground relief mask",
                    wrapMode = TextureWrapMode.Clamp, // nothing past the site's own bounds
                    filterMode = FilterMode.Bilinear,
                };
                // The mask's row-major order by j matches the texture's rows.
                texture.SetPixelData(mask, 0);
                // Uploads and drops the CPU copy; the cached texture is reused on later reads.
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                return texture;
            }
        }

        private static readonly int ReliefId = Shader.PropertyToID("_GroundRelief");
        private static readonly int MaskId = Shader.PropertyToID("_GroundReliefMask");
        private static readonly int AreaId = Shader.PropertyToID("_GroundReliefArea");

        /// <summary>Sets the relief as shader globals for every ground material.</summary>
        public void BindGlobals()
        {
            // Globals reach every material that reads these names, with no per-material binding.
            Shader.SetGlobalVector(ReliefId, Parameters);
            Shader.SetGlobalVector(AreaId, Area);
            Shader.SetGlobalTexture(MaskId, Texture);
        }

        /// <summary>The current relief, disabled until a site makes it real, so a shader can
        /// bind the globals before any site is loaded.</summary>
        public static GroundRelief Current { get; private set; } = new GroundRelief(0, 0f, null, 0, 0, 0f, 0f);
    }
}
