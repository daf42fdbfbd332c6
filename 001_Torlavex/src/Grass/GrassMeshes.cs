/*
 * Generates deterministic grass clump meshes for four clump kinds, each at several detail levels
 * plus a Sward close-up. Each kind's generator fills a list of blade and plume descriptions from a
 * fixed-seed random stream. The build method for that kind filters the list by tier, chooses how
 * many rows to sample along each arc, and feeds the survivors to one Builder. The Builder bends
 * each description along a drooping arc and emits a two-vertex-wide strip per row, packing width,
 * tier, part and root data into tangent and UV channels, then turns everything into a Unity Mesh.
 * Every level draws the whole list from the same seed before filtering, so a coarser level keeps a
 * subset of the finer level's blades with identical shapes. The order of draws on the shared
 * stream is part of the output: adding a draw or reordering calls reshapes every later blade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Grass
{
    /// <summary>
    /// Procedural grass LOD meshes — radial arcs that stand, lean and nod in the wind.
    /// Everything grows from the root.
    ///
    /// Buffel: mounded spiky turf with the flowering plumes kept on the mound.
    /// Tussock: tall fans of grass paired with a plume. Tuft: low turf with whorls.
    ///
    /// Vertex contract for the grass shader:
    ///   Position ; Normal = face normal ; Tangent = (width direction, half width)
    ///   Uv0  = (s 0..1, side -1|1, tier, part)
    ///   Uv1  = (rand, length, radial, role)
    ///   Uv2  = (root x, root height, root z, close-up flag)
    /// </summary>
    public static class GrassMeshes
    {
        /// <summary>
        /// The enum's order is the index into LevelCount and TierBlades, so both arrays must follow
        /// it, and KindCount must equal the number of values.
        /// </summary>
        public enum Kind { Tussock, Tuft, Buffel, Sward }
        public const int KindCount = 4;

        // LOD levels per kind.
        public static readonly int[] LevelCount = { 3, 2, 3, 3 };

        // Blade count per tier per kind: (tier 0, tier 1, tier 2 and beyond).
        public static readonly Vector3[] TierBlades =
        {
            new Vector3(18f, 22f, 56f),
            new Vector3(6f, 6f, 24f),
            new Vector3(BuffelTier0, BuffelTier1, BuffelTier2 + BuffelTier3),
            new Vector3(SwardTier0, SwardTier1, SwardTier2)
        };

        /// <summary>
        /// Buffel tiers by blade index: the first 40 are tier 0, the next 50 tier 1, the next 60
        /// tier 2 and the last 50 tier 3, which sums to the 200 blades BuffelBlades makes;
        /// TierBlades folds the last two into 110, and TussockBlades also uses BuffelTier0 as its
        /// tier-1 limit.
        /// </summary>
        const int BuffelTier0 = 40;
        const int BuffelTier1 = 50;
        const int BuffelTier2 = 60;
        const int BuffelTier3 = 50;
        /// <summary>
        /// Sward tiers: the first 18 stems are tier 0, the next 22 tier 1, and the rest tier 2,
        /// which sums to the 64 stems in SwardBlades; BuffelCore also loops SwardTier2 times,
        /// giving 24 core leaves.
        /// </summary>
        const int SwardTier0 = 18;
        const int SwardTier1 = 22;
        const int SwardTier2 = 24;
        /// <summary>
        /// Matches the blades TuftBlades flags as closeUp, indices 18 to 35.
        /// </summary>
        public const int TuftCloseUp = 18; // the last tuft blades: fronds for the close-up lane

        /// <summary>
        /// Half widths at the root row, in the same units as positions; AddBlade tapers them toward
        /// the tip and stores them in tangent.w, and AddPlume does the same through its width
        /// functions.
        /// </summary>
        const float TussockHalfWidth = 0.011f;
        const float TuftHalfWidth = 0.009f;
        const float CoreHalfWidth = 0.028f;
        const float StemHalfWidth = 0.005f;
        const float PlumeHalfWidth = 0.024f;
        const float BuffelHalfWidth = 0.0045f;
        const float BuffelCoreHalfWidth = 0.03f;
        const float SpikeHalfWidth = 0.014f;
        const float SwardCanopyHalfWidth = 0.0046f;
        const float SwardBaseHalfWidth = 0.006f;
        const float SwardWispHalfWidth = 0.0028f;
        const float SwardSeedHalfWidth = 0.0052f;

        // ---------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------

        public static Mesh Build(Kind kind, int level, bool readable = false)
        {
            // A Builder only accumulates vertices and indices, so each mesh needs a fresh one;
            // reusing it would merge two meshes' geometry.
            var builder = new Builder();
            // Buffel and Sward have their own layouts and seeds, so they leave before the shared
            // Tussock/Tuft path.
            if (kind == Kind.Buffel) return BuildBuffel(builder, level, readable);
            if (kind == Kind.Sward) return BuildSward(builder, level, readable);

            // The fixed seeds make every call for the same kind and level return identical
            // geometry.
            var random = new System.Random(kind == Kind.Tussock ? 7331 : 9127);
            // The full blade list is generated whatever the level, so the random stream, and thus
            // every blade's shape, is the same at each level; levels differ only by filtering.
            var blades = kind == Kind.Tussock ? TussockBlades(random) : TuftBlades(random);

            // Level 0 keeps tiers up to 3 (everything), level 1 up to 1, level 2 only tier 0; for
            // a Tussock that means 96, 40 and 18 blades.
            int maxTier = level == 0 ? 3 : 2 - level;
            // Row values are arc fractions along each blade; AddBlade needs them ascending,
            // starting at 0 and ending at 1, with at least two entries, because the last row
            // becomes the zero-width tip.
            float[] rows = kind == Kind.Tussock
                ? (level == 0 ? new[] { 0f, 0.22f, 0.45f, 0.7f, 1f }
                   : level == 1 ? new[] { 0f, 0.5f, 1f } : new[] { 0f, 1f })
                : (level == 0 ? new[] { 0f, 0.45f, 1f } : new[] { 0f, 1f });
            float halfWidth = kind == Kind.Tussock ? TussockHalfWidth : TuftHalfWidth;
            foreach (var blade in blades)
            {
                // Filtering after generation keeps the random draws identical across levels.
                if (blade.tier > maxTier) continue;
                builder.AddBlade(blade, rows, halfWidth);
            }

            if (kind == Kind.Tussock)
            {
                // Plumes are drawn after the blades on the same stream; their tiers 0, 0, 0, 1, 1,
                // 1, 2 leave 7, 6 and 3 plumes at levels 0, 1 and 2.
                foreach (var plume in TussockPlumes(random))
                {
                    if (plume.tier > maxTier) continue;
                    builder.AddPlume(plume, level, 0.7f, PlumeHalfWidth);
                }
                // Plumes stand only ~70% of the way up -- the crown of mixed blade
                // tips and plume tops above them is what makes a clump. Broader
                // core leaves rise from the middle underneath the plumes.
                float[] coreRows = level == 0 ? new[] { 0f, 0.4f, 0.75f, 1f } : new[] { 0f, 0.55f, 1f };
                // Core leaves are all tier 0 and never filtered, so every level gets the same 14,
                // tagged as part 3 with the broader CoreHalfWidth.
                foreach (var leaf in CoreLeaves(random))
                {
                    builder.AddBlade(leaf, coreRows, CoreHalfWidth, 3);
                }
            }

            // The mesh name encodes kind and level, for example "Grass Tussock 1".
            var mesh = builder.ToMesh($"Grass {kind} {level}", readable);
            return mesh;
        }

        // ---------------------------------------------------------------
        // Buffel: a mounded tussock of layered upright stems, its flowering
        // plumes kept on the mound as a few separate stalks.
        // ---------------------------------------------------------------

        static Mesh BuildBuffel(Builder builder, int level, bool readable)
        {
            // This is the Buffel's own seed, so its layout is unaffected by the other kinds.
            var random = new System.Random(5813);
            // The level-to-tier mapping is the same as Build's: level 0 keeps all 200 mound
            // blades, level 1 keeps 90 (tiers 0 and 1), level 2 keeps 40.
            int maxTier = level == 0 ? 3 : 2 - level;
            // Four rows at level 0, three at level 1 and two beyond; fewer rows mean a coarser
            // bend per blade.
            float[] rows = level == 0 ? new[] { 0f, 0.3f, 0.62f, 1f }
                : level == 1 ? new[] { 0f, 0.5f, 1f } : new[] { 0f, 1f };

            foreach (var blade in BuffelBlades(random))
            {
                if (blade.tier > maxTier) continue;
                builder.AddBlade(blade, rows, BuffelHalfWidth);
            }

            // A few flowering stalks poke through the mound -- fewer than a
            // Tussock's plumes, since buffel is mostly the bush itself.
            foreach (var plume in BuffelSpikes(random))
            {
                // Spike tiers are 0, 1, 2, so the mound carries 3, 2 and 1 flowering stalks at
                // levels 0, 1 and 2; the bare stem runs to 82% of the arc before the head.
                if (plume.tier > maxTier) continue;
                builder.AddPlume(plume, level, 0.82f, SpikeHalfWidth);
            }

            float[] coreRows = level == 0 ? new[] { 0f, 0.4f, 0.75f, 1f } : new[] { 0f, 0.55f, 1f };
            // The 24 core leaves are tier 0 and added at every level after the spikes, so their
            // shapes depend on all earlier draws.
            foreach (var leaf in BuffelCore(random))
            {
                builder.AddBlade(leaf, coreRows, BuffelCoreHalfWidth, 3);
            }

            // The builder was created by Build for this call, so this mesh holds only Buffel
            // geometry.
            return builder.ToMesh($"Grass {Kind.Buffel} {level}", readable);
        }

        // ---------------------------------------------------------------
        // Sward: 64 stems stood in loose clusters, with a seed head over the
        // crown at the nearer levels, tall enough that the wind catches the
        // whole crown.
        // ---------------------------------------------------------------

        public static Mesh BuildSwardCloseUp(bool readable = false) => BuildSward(new Builder(), -1, readable);

        /// <summary>
        /// Level -1 marks the close-up, which builds 13 rows per stem and is reached only through
        /// BuildSwardCloseUp.
        /// </summary>
        static Mesh BuildSward(Builder builder, int level, bool readable)
        {
            var random = new System.Random(4219);
            // Unlike Build, level 0 keeps only tiers up to 2; for Sward that is already all 64
            // stems, while level 1 keeps 40 and level 2 keeps 18.
            bool closeUp = level < 0;
            int maxTier = closeUp ? 2 : (2 - level);
            // The close-up rows crowd toward the tip (steps of 0.1 down to 0.03) so drooping ends
            // bend smoothly.
            float[] rows = closeUp
                ? (new[] { 0f, 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.69f, 0.78f, 0.86f, 0.92f, 0.97f, 1f })
                : level == 0 ? new[] { 0f, 0.22f, 0.47f, 0.73f, 1f }
                : level == 1 ? new[] { 0f, 0.48f, 1f } : new[] { 0f, 1f };
            // The short base tillers get fewer rows than the canopy stems.
            float[] baseRows = closeUp ? new[] { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f }
                : level == 0 ? new[] { 0f, 0.48f, 1f } : new[] { 0f, 1f };

            // Each stem picks both its row set and its width from its role.
            foreach (var blade in SwardBlades(random))
            {
                if (blade.tier > maxTier) continue;
                // Roles are stored as floats, so they are tested by ranges: between 0.5 and 1.5 is
                // a base tiller (1), above 1.5 is a wisp (2), anything else is canopy (0).
                bool baseRow = blade.role > 0.5f && blade.role < 1.5f;
                // Wisps are narrowest (0.0028), base tillers widest (0.006), canopy stems in
                // between (0.0046).
                float halfWidth = blade.role > 1.5f ? SwardWispHalfWidth
                    : baseRow ? SwardBaseHalfWidth : SwardCanopyHalfWidth;
                // Base tillers take the sparser baseRows, so a short tiller doesn't spend as many
                // vertices as a tall canopy stem.
                builder.AddBlade(blade, baseRow ? baseRows : rows, halfWidth);
            }

            // A single seed-head accent over the crown, only at the nearer
            // levels and in the close-up.
            if (level <= 1)
            {
                // The accent is drawn from the stream after all 64 stems, so any change in
                // SwardBlades' draws also moves and reshapes the accent; the level <= 1 test
                // includes the close-up level -1.
                var accent = new Plume
                {
                    azimuth = (float)random.NextDouble() * Mathf.PI * 2f,
                    lean = 0.22f + 0.24f * (float)random.NextDouble(),
                    droop = 0.32f + 0.28f * (float)random.NextDouble(),
                    // Over the blade crown but kept well under the close-up
                    // largest blade, so no accent reaches past the crown.
                    length = 0.76f + 0.1f * (float)random.NextDouble(),
                    rand = (float)random.NextDouble(),
                    tier = 0
                };
                // The close-up builds the plume at full detail. The seed is the
                // high part of the plant: the stem grows bare up to 74% of the
                // length, the seed head sits above it.
                builder.AddPlume(accent, closeUp ? 0 : level, 0.74f, SwardSeedHalfWidth);
            }

            // The close-up gets its own name, since its level number is -1.
            return builder.ToMesh(closeUp ? $"Grass {Kind.Sward} CloseUp" : $"Grass {Kind.Sward} {level}", readable);
        }

        /// <summary>
        /// Stems in loose clusters: short base tillers bowing outward, canopy
        /// stems angling gently inside them, and leaning wisps filling the
        /// gaps between clusters.
        ///
        /// Each stem scatters independently of the others (different azimuths,
        /// heights, lean), so stems wobble differently, fall differently, and
        /// grow taller or shorter than the others.
        /// </summary>
        static List<Blade> SwardBlades(System.Random random)
        {
            var blades = new List<Blade>();
            // Five cluster centres share the root area; scattered stems get cluster index 5, which
            // is never used to index these arrays, only to set radial.
            const int clusterCount = 5;
            var centers = new Vector2[clusterCount];
            var arcs = new float[clusterCount];
            for (int k = 0; k < clusterCount; k++)
            {
                // Low-discrepancy around the root, jittered so the clusters
                // don't line up.
                float cx = ((0.37f + 0.754877666f * (k + 1)) % 1f * 2f - 1f) * 0.62f + (Rand(random) - 0.5f) * 0.18f;
                float cz = ((0.61f + 0.569840291f * (k + 1)) % 1f * 2f - 1f) * 0.62f + (Rand(random) - 0.5f) * 0.18f;
                // Centres are kept within radius 0.68 so clustered roots stay inside the clump.
                centers[k] = Vector2.ClampMagnitude(new Vector2(cx, cz), 0.68f);
                // Each cluster gets one shared facing offset in ±1.05 rad, so its stems fan the
                // same way.
                arcs[k] = (Rand(random) - 0.5f) * 2.1f;
            }

            const int bladeCount = 64;
            for (int i = 0; i < bladeCount; i++)
            {
                // Each stem's default spot comes from the same stepping scheme as the cluster
                // centres; for i = 0, u is about 0.255 and v about 0.070 before jitter.
                float u = (0.5f + 0.754877666f * (i + 1)) % 1f;
                float v = (0.5f + 0.569840291f * (i + 1)) % 1f;
                // Adding 1 before the modulo keeps u non-negative, since C#'s % keeps the sign of
                // the dividend and the jitter of ±0.07 can push u below zero.
                u = (u + (Rand(random) - 0.5f) * 0.14f + 1f) % 1f;
                v = (v + (Rand(random) - 0.5f) * 0.14f + 1f) % 1f;
                float px = u * 2f - 1f, pz = v * 2f - 1f;

                // Indices with i % 7 of 0 or 3 (0, 3, 7, 10, ...) are scattered, 19 stems in all;
                // every other stem joins cluster i % 5.
                bool scatter = i % 7 == 0 || i % 7 == 3; // decorrelated: stands on its own
                int cluster = scatter ? 5 : i % 5;
                Vector2 root;
                float arc;
                if (scatter)
                {
                    // Scattered roots spread over a square of half size 0.86 and get their own
                    // facing offset in ±1.2 rad.
                    root = new Vector2(px, pz) * 0.86f;
                    arc = (Rand(random) - 0.5f) * 2.4f;
                }
                else
                {
                    // Clustered roots sit 0.08 to 0.30 from their centre and are clamped to radius
                    // 0.88.
                    Vector2 offset = RandomDisc(random) * (0.08f + 0.22f * Rand(random));
                    root = Vector2.ClampMagnitude(centers[cluster] + offset, 0.88f);
                    arc = arcs[cluster];
                }

                // Role: 0 = canopy (and cover), 1 = base tiller, 2 = wisp
                // (the setter stems: straight, reaching far).
                bool setter = i % 17 == 5;
                // Setters are i = 5, 22, 39 and 56; base tillers are the other indices with i % 3
                // == 1 (for example i = 1); a stem can't be both.
                bool baseBlade = !setter && i % 3 == 1;
                float role = setter ? 2f : baseBlade ? 1f : 0f;
                // Cover stems are the remaining canopy stems with i % 5 == 2; they keep role 0 and
                // differ only in their random ranges.
                bool cover = !setter && !baseBlade && i % 5 == 2;
                // Enough spread in azimuth to set the blade profile out from
                // under the crown, but not so much that stems crisscross.
                float lean = arc + (Rand(random) - 0.5f) * (baseBlade ? 2.9f : cover ? 2.6f : 1.75f);
                // Only the chosen branch of each conditional draws a number, so changing a stem's
                // role also shifts every later draw.
                float curvature = setter ? 0.18f + 0.24f * Rand(random)
                    : baseBlade ? 0.34f + 0.52f * Rand(random)
                    : cover ? 0.28f + 0.44f * Rand(random)
                    : 0.16f + 0.38f * Rand(random);
                float droop = setter ? 0.32f + 0.30f * Rand(random)
                    : baseBlade ? 0.38f + 0.46f * Rand(random)
                    : cover ? 0.62f + 0.58f * Rand(random)
                    : 0.46f + 0.56f * Rand(random);
                // Varietal growth vigor: some stems put on height, some stay low.
                float length = setter ? 0.8f + 0.16f * Rand(random)
                    : baseBlade ? 0.26f + 0.26f * Rand(random)
                    : cover ? 1.02f + 0.24f * Rand(random)
                    : 0.54f + 0.58f * Mathf.Pow(Rand(random), 0.85f);

                // Initializer fields are evaluated in textual order, so reordering them reassigns
                // which draw feeds which field; radial runs from 0.083 for cluster 0 to 0.917 for
                // scattered stems, and the -0.04 root height sinks roots slightly below ground.
                blades.Add(new Blade
                {
                    azimuth = lean,
                    lean = curvature,
                    droop = droop,
                    length = length,
                    rand = Rand(random),
                    radial = (cluster + 0.5f) / 6f,
                    root = root,
                    rootHeight = -0.04f,
                    curl = setter ? 0f : (0.06f + 0.11f * Rand(random)) * (Rand(random) < 0.5f ? -1f : 1f),
                    waves = 1.25f + 1.15f * Rand(random),
                    tier = i < SwardTier0 ? 0 : (i < SwardTier0 + SwardTier1 ? 1 : 2),
                    role = role
                });
            }

            // The list is in index order, which the tier thresholds rely on.
            return blades;
        }

        // Buffel, mounded and spiky like a porcupine: the blades bow up and
        // out of a dome-shaped crown of dense clipped spikes — crisp not
        // feathery, a hedgehog back rather than a grain sheaf. The mound
        // rises to ~0.55 at the center.
        static List<Blade> BuffelBlades(System.Random random)
        {
            // The dome gives 1.0 at the centre and about 0.917 at the 0.45 rim; times 0.55 this
            // caps root height at 0.55 in the middle.
            float Dome(float r) => 0.3f + 0.7f * Mathf.Sqrt(Mathf.Max(0f, 1f - r * r / (0.95f * 0.95f)));
            var blades = new List<Blade>();
            // ONE coherent mound under the flowering spikes: a sunflower field,
            // every spike its own inclination so none splay out as a brush of
            // straight spears. The Lod1 bush keeps its detail by drawing only
            // this mesh's stem tiers, not by building a sparse copy.
            const int buffelBlades = 200;
            // One random rotation of the whole spiral field, drawn once before the loop.
            float fieldOffsetA = Rand(random) * Mathf.PI * 2f;
            for (int i = 0; i < buffelBlades; i++)
            {
                // Each root steps 2.39996 rad further around, with up to ±0.25 rad jitter, so
                // successive roots never line up.
                float golden = fieldOffsetA + i * 2.39996f + (Rand(random) - 0.5f) * 0.5f;
                // Sunflower disc packing (Vogel's): the sqrt radii make every
                // equal-area slice of the disc equally populated, right to the rim.
                float radius = Mathf.Sqrt(Rand(random)) * 0.45f;
                // Heights hug the mound.
                float height = Mathf.Pow(Rand(random), 1.5f) * Dome(radius) * 0.55f;
                // The outer spikes lean wider than the ones at the core.
                float azimuth = golden + (Rand(random) - 0.5f) * 2.4f;
                // Lean grows with distance from the centre, from 0.2 at the core to 0.85 at the
                // rim, plus ±0.25 jitter; the following length shrinks from 1.1 to 0.8 times its
                // base as root height goes from 0 to 0.55.
                float lean = Mathf.Lerp(0.2f, 0.85f, radius / 0.45f) + (Rand(random) - 0.5f) * 0.5f;
                // Spikes rooted high up the mound stay shorter.
                float length = (0.32f + 0.3f * Rand(random)) * Mathf.Lerp(1.1f, 0.8f, height / 0.55f);
                // The root sits at the spiral angle but the blade faces that angle ±1.2 rad;
                // radial mixes rim distance and height, for example a blade at the rim at height
                // 0.2 gets 0.7 + 0.1 = 0.8.
                blades.Add(new Blade
                {
                    azimuth = azimuth,
                    lean = lean,
                    droop = 0.3f + 0.6f * Rand(random),
                    length = length,
                    rand = Rand(random),
                    radial = Mathf.Clamp01(radius / 0.45f * 0.7f + height * 0.5f),
                    root = new Vector2(Mathf.Cos(golden), Mathf.Sin(golden)) * radius,
                    rootHeight = height,
                    curl = (0.15f + 0.2f * Rand(random)) * (Rand(random) < 0.5f ? -1f : 1f),
                    waves = 1.5f + 1.5f * Rand(random),
                    tier = i < BuffelTier0 ? 0 : (i < BuffelTier0 + BuffelTier1 ? 1 : (i < BuffelTier0 + BuffelTier1 + BuffelTier2 ? 2 : 3))
                });
            }
            return blades;
        }

        // The broader core leaves, clustered in a tight crown at the very
        // middle of the bush and mostly buried inside it.
        static List<Blade> BuffelCore(System.Random random)
        {
            var blades = new List<Blade>();
            // The core's own spiral rotation, drawn after all 200 mound blades.
            float offset = Rand(random) * Mathf.PI * 2f;
            // The loop runs SwardTier2 times, 24 leaves.
            for (int i = 0; i < SwardTier2; i++)
            {
                // The root uses the unjittered spiral angle, while the leaf's facing gets ±0.6 rad
                // on top.
                float azimuth = offset + i * 2.39996f;
                float radius = Mathf.Sqrt(Rand(random)) * 0.3f; // same even disc fill
                // Lean rises from about 0.45 at the core centre to 1.2 at the 0.3 rim (±0.15), and
                // root heights stay between 0 and 0.25, so these leaves splay out low inside the
                // mound.
                blades.Add(new Blade
                {
                    azimuth = azimuth + (Rand(random) - 0.5f) * 1.2f,
                    lean = 0.45f + 0.75f * (radius / 0.3f) + (Rand(random) - 0.5f) * 0.3f,
                    droop = 0.4f + 0.6f * Rand(random),
                    length = 0.45f + 0.25f * Rand(random),
                    rand = Rand(random),
                    radial = 0.2f + 0.3f * Rand(random),
                    root = new Vector2(Mathf.Cos(azimuth), Mathf.Sin(azimuth)) * radius,
                    rootHeight = Rand(random) * 0.25f,
                    curl = (0.06f + 0.08f * Rand(random)) * (Rand(random) < 0.5f ? -1f : 1f),
                    waves = 1f + Rand(random),
                    tier = 0
                });
            }
            return blades;
        }

        static List<Plume> BuffelSpikes(System.Random random)
        {
            var plumes = new List<Plume>();
            float offset = Rand(random) * Mathf.PI * 2f;
            // Three stalks, one per tier, so each coarser level drops one.
            int count = 3;
            for (int i = 0; i < count; i++)
            {
                // Stalks 1.02 to 1.17 long stand above mound blades that reach about 0.35 to 0.68.
                plumes.Add(new Plume
                {
                    // Spread the few stalks around the mound rather than bunching
                    // them up the middle.
                    azimuth = offset + i * 2.39996f + (Rand(random) - 0.5f) * 0.8f,
                    lean = 0.25f + 0.45f * Rand(random),
                    droop = 0.2f + 0.4f * Rand(random),
                    length = 1.02f + 0.15f * Rand(random),
                    rand = Rand(random),
                    tier = i < 1 ? 0 : (i < 2 ? 1 : 2)
                });
            }
            return plumes;
        }

        // ---------------------------------------------------------------
        // Blade generation
        // ---------------------------------------------------------------

        /// <summary>
        /// Tussock: a fountain of long grassy blades. The blades are the star
        /// (green, gold towards the tips) — the plumes are a feature, not the
        /// plant.
        /// </summary>
        static List<Blade> TussockBlades(System.Random random)
        {
            // The first two blades are fixed near-upright ones; the rest get a
            // random phase that sets how far they lean, droop and shorten.
            var blades = new List<Blade>();
            // The spiral rotation is the first draw from the Tussock stream.
            float offset = Rand(random) * Mathf.PI * 2f;
            // 96 blades split into tiers of 18, 22, 24 and 32.
            for (int i = 0; i < 96; i++)
            {
                // Switch arms are evaluated only when matched, so blades 0 and 1 skip the phase
                // draw and the stream advances one step less for each.
                float phase = i switch
                {
                    0 => 0.05f,
                    1 => 0.3f,
                    _ => Mathf.Pow(Rand(random), 0.85f)
                };
                // Phase drives the shape: phase 0.3 gives lean 0.225 to 0.325, droop about 0.90 to
                // 1.18 and length 1.06 times 0.85 to 1.25; roots stay within 0.08 of centre, and
                // curl, root height and role keep their default of 0.
                blades.Add(new Blade
                {
                    azimuth = offset + i * 2.39996f + (Rand(random) - 0.5f) * 0.5f,
                    lean = 0.06f + 0.55f * phase + Rand(random) * 0.1f,
                    // Characteristically drooping blades: the further a blade
                    // leans, the more it hangs.
                    droop = 0.5f + 1.9f * phase * (0.7f + 0.5f * Rand(random)),
                    length = (0.85f + 0.4f * Rand(random)) * (1.15f - 0.3f * phase),
                    rand = Rand(random),
                    radial = phase,
                    root = RandomDisc(random) * 0.08f,
                    // GPU tier mask: 0 base, 1 first cap, 2 secondary cap, 3 extra blades.
                    tier = i < 18 ? 0 : (i < BuffelTier0 ? 1 : (i < 64 ? 2 : 3))
                });
            }
            return blades;
        }

        static List<Blade> CoreLeaves(System.Random random)
        {
            var blades = new List<Blade>();
            float offset = Rand(random) * Mathf.PI * 2f;
            // Fourteen leaves, all tier 0.
            for (int i = 0; i < 14; i++)
            {
                // Radial stays below 0.15 and roots within 0.06, marking these leaves as central.
                blades.Add(new Blade
                {
                    azimuth = offset + i * 2.39996f + (Rand(random) - 0.5f) * 0.4f,
                    lean = 0.12f + 0.45f * Rand(random),
                    droop = 0.25f + 0.5f * Rand(random),
                    length = 0.42f + 0.2f * Rand(random),
                    rand = Rand(random),
                    radial = 0.15f * Rand(random),
                    root = RandomDisc(random) * 0.06f,
                    tier = 0
                });
            }
            return blades;
        }

        /// <summary>
        /// Tuft: mostly clean, slender linear blades that hold themselves
        /// as an upright-ish cone.
        /// </summary>
        static List<Blade> TuftBlades(System.Random random)
        {
            var blades = new List<Blade>();
            float offset = Rand(random) * Mathf.PI * 2f;
            // 36 blades in 4 tiers: 6 base blades, 6 mid, 6 high, then
            // 18 flowerless close-up stems.
            for (int i = 0; i < 36; i++)
            {
                // NextDouble here is the same draw Rand makes; blade 0's fixed phase skips it.
                float phase = (i == 0 ? 0.1f : (float)random.NextDouble());
                // Tiers are 6, 6, 6 and 18 blades, so level 0 keeps all 36 including the close-up
                // fronds and level 1 keeps 12; AddBlade reads closeUp into uv2.w only for part 0.
                blades.Add(new Blade
                {
                    azimuth = offset + i * 2.39996f + (Rand(random) - 0.5f) * 0.6f,
                    // The first blade stands nearly upright; the rest lean out with
                    // their phase.
                    lean = 0.1f + 0.6f * phase + Rand(random) * 0.1f,
                    droop = 0.2f + 0.9f * phase * Rand(random),
                    length = (0.75f + 0.45f * Rand(random)) * (1.08f - 0.2f * phase),
                    rand = Rand(random),
                    radial = phase,
                    root = RandomDisc(random) * 0.05f,
                    // GPU tier mask: cumulative base / +mid / +high / +flowerless.
                    tier = i < 6 ? 0 : (i < 12 ? 1 : (i < 18 ? 2 : 3)),
                    // The last eighteen tuft blades are flagged as close-up fronds.
                    closeUp = i >= TuftCloseUp
                });
            }
            return blades;
        }

        // Tussock seed heads: tall stalks standing clear of the blade fountain.
        static List<Plume> TussockPlumes(System.Random random)
        {
            var plumes = new List<Plume>();
            float offset = Rand(random) * Mathf.PI * 2f;
            // Seven plumes in tiers of 3, 3 and 1.
            for (int i = 0; i < 7; i++)
            {
                // Lengths of 1.35 to 1.75 put plume tops above blades that reach about 0.85 to
                // 1.44.
                plumes.Add(new Plume
                {
                    azimuth = offset + i * 2.39996f + (Rand(random) - 0.5f) * 0.8f,
                    lean = 0.06f + 0.35f * Rand(random),
                    droop = 0.2f + 0.45f * Rand(random),
                    // Clear of the blade fountain, no longer the dominant feature.
                    length = 1.35f + 0.4f * Rand(random),
                    rand = Rand(random),
                    tier = i < 3 ? 0 : (i < 6 ? 1 : 2)
                });
            }
            return plumes;
        }

        // ---------------------------------------------------------------
        // Geometry helpers
        // ---------------------------------------------------------------

        struct Blade
        {
            /// <summary>
            /// Azimuth is the facing angle in radians around the vertical; lean, droop and length
            /// feed Arc; rand and radial pass to uv1.
            /// </summary>
            public float azimuth, lean, droop, length, rand, radial;
            /// <summary>
            /// A horizontal offset whose y component becomes world z.
            /// </summary>
            public Vector2 root;
            /// <summary>
            /// Tier runs from 0 to 3, but AddBlade stores it clamped to 2.
            /// </summary>
            public int tier;
            public bool closeUp;
            // Wind personality: a signed sideways curl, the number of
            // half-waves of that curl along the blade, the stem's root height,
            // and the sward role (0 canopy, 1 base tiller, 2 wisp).
            public float curl, waves, rootHeight, role;
        }

        /// <summary>
        /// Plumes have no root offset, so every plume strip grows from the mesh origin.
        /// </summary>
        struct Plume
        {
            public float azimuth, lean, droop, length, rand;
            public int tier;
        }

        /// <summary>
        /// Returns a float in [0, 1) and advances the stream by one draw.
        /// </summary>
        static float Rand(System.Random random) => (float)random.NextDouble();

        /// <summary>
        /// Square-root radius spreads points evenly by area over the unit disc; each call takes two
        /// draws.
        /// </summary>
        static Vector2 RandomDisc(System.Random random)
        {
            float angle = (float)random.NextDouble() * Mathf.PI * 2f;
            float radius = Mathf.Sqrt((float)random.NextDouble());
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }

        // Arc in the blade plane (x = outward, y = up): tangent angle starts at
        // `lean` from vertical and turns at `droop` rad per unit arc length.
        // Returns position and unit tangent at arc fraction s.
        static (Vector2 position, Vector2 tangent) Arc(float lean, float droop, float length, float s)
        {
            var position = Vector2.zero;
            // Integration steps scale with s, at most 16 per full arc: s = 0.5 takes 8 and s = 1
            // takes 16, while s = 0 takes one step of length zero and returns the root.
            int steps = Mathf.Max(1, Mathf.CeilToInt(s * 16f));
            float ds = s / steps;
            for (int i = 0; i < steps; i++)
            {
                // Midpoint rule: each step uses the angle at its centre.
                float angle = lean + droop * ((i + 0.5f) * ds);
                position += new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * (ds * length);
            }
            // Droop multiplies the arc fraction, not distance, so the total turn to the tip is
            // droop radians whatever the length; with lean 0 and droop π/2 the tip is horizontal
            // at about (0.637, 0.637) times length.
            float endAngle = lean + droop * s;
            var tangent = new Vector2(Mathf.Sin(endAngle), Mathf.Cos(endAngle));
            return (position, tangent);
        }

        // ---------------------------------------------------------------
        // Mesh assembly
        // ---------------------------------------------------------------

        sealed class Builder
        {
            /// <summary>
            /// The seven lists run in parallel: each index in the six vertex lists describes the
            /// same vertex, which Vertex keeps by always appending to all six together.
            /// </summary>
            readonly List<Vector3> positions = new List<Vector3>();
            readonly List<Vector3> normals = new List<Vector3>();
            readonly List<Vector4> tangents = new List<Vector4>();
            readonly List<Vector4> uv0 = new List<Vector4>();
            readonly List<Vector4> uv1 = new List<Vector4>();
            readonly List<Vector4> uv2 = new List<Vector4>();
            readonly List<int> indices = new List<int>();

            /// <summary>
            /// Returns the index of the new vertex, for use in triangles.
            /// </summary>
            int Vertex(Vector3 position, Vector3 normal, Vector4 tangent, Vector4 a, Vector4 b, Vector4 root)
            {
                positions.Add(position);
                normals.Add(normal);
                tangents.Add(tangent);
                uv0.Add(a);
                uv1.Add(b);
                uv2.Add(root);
                return positions.Count - 1;
            }

            // part packs into uv0.w alongside tier: 0 blade, 1 plume stem,
            // 2 seed head, 3 core leaf. A blade's tip row is a single vertex
            // with zero width.

            const int PlumeSerrations = 12;

            /// <summary>
            /// Each row up to the last adds a pair of vertices at the same position with side -1
            /// and +1, and the last row adds a single tip vertex, so the strip widens through data
            /// rather than through positions.
            /// </summary>
            public void AddBlade(Blade blade, float[] rows, float halfWidth, int part = 0)
            {
                // Outward is the horizontal facing from azimuth; the arc's x runs along it and its
                // y runs straight up.
                var outward = new Vector3(Mathf.Cos(blade.azimuth), 0f, Mathf.Sin(blade.azimuth));
                // The blade's width runs across its azimuth, so the flat faces
                // look along it — not radially.
                var spine = new Vector3(-outward.z, 0f, outward.x);
                // Root anchoring: every vertex carries its blade's root, so the
                // wind ramps from the root up; w flags the close-up fronds.
                var rootData = new Vector4(blade.root.x, blade.rootHeight, blade.root.y, part == 0 && blade.closeUp ? 1f : 0f);

                // Holds the two vertex indices of the last row so the next row can close a quad
                // with them.
                int[] previousEnd = new int[2];
                for (int row = 0; row < rows.Length; row++)
                {
                    float s = rows[row];
                    var (position2d, tangent2d) = Arc(blade.lean, blade.droop, blade.length, s);
                    // The arc is offset by the root, including its height, so the curve starts at
                    // the blade's base.
                    var p = new Vector3(blade.root.x, blade.rootHeight, blade.root.y) + outward * position2d.x + Vector3.up * position2d.y;
                    var tangent = outward * tangent2d.x + Vector3.up * tangent2d.y;
                    // Signed sine sweep: the blade curls sideways in `waves`
                    // half-waves along its length, growing toward the tip.
                    if (blade.curl != 0f)
                    {
                        // The sideways offset is zero at the root and grows with s; with waves 1.5
                        // and s = 1, sin(1.5π) is -1, so the tip sits curl times length to the
                        // other side.
                        float phase = Mathf.PI * blade.waves * s;
                        p += spine * (blade.curl * blade.length * Mathf.Sin(phase) * s);
                        tangent = (tangent + spine * (blade.curl * Mathf.PI * blade.waves * Mathf.Cos(phase) * s)).normalized;
                    }
                    // Removes the tangent component from the spine so the width direction stays
                    // perpendicular to the bent blade.
                    var side = (spine - tangent * Vector3.Dot(spine, tangent)).normalized;
                    if (blade.curl != 0f)
                    {
                        // AngleAxis takes degrees: curl 0.1 twists the tip 15 degrees about its
                        // own tangent.
                        side = Quaternion.AngleAxis(blade.curl * 150f * s, tangent) * side;
                    }
                    // The normal is perpendicular to both width and length, that is, the blade
                    // face.
                    var normal = Vector3.Cross(side, tangent).normalized;
                    // The width tapers to zero at the tip: at s = 0.5 it is about 0.670 × 0.9 ≈
                    // 0.603 of halfWidth.
                    float width = halfWidth * (1f - Mathf.Pow(s, 1.6f)) * (0.8f + 0.2f * (1f - s));
                    var data = new Vector4(blade.rand, blade.length, blade.radial, blade.role);

                    // With rows ending at 1, the last row's width is zero anyway, so one vertex
                    // replaces the pair and a single triangle closes the strip.
                    if (row == rows.Length - 1)
                    {
                        // The tip gets side 0 and width 0, so nothing widens it.
                        int tip = Vertex(p, normal, new Vector4(side.x, side.y, side.z, 0f),
                            new Vector4(s, 0f, Mathf.Min(blade.tier, 2), part),
                            data, rootData);
                        indices.Add(previousEnd[0]); indices.Add(previousEnd[1]); indices.Add(tip);
                    }
                    else
                    {
                        int nextStart = Vertex(p, normal, new Vector4(side.x, side.y, side.z, width),
                            new Vector4(s, -1f, Mathf.Min(blade.tier, 2), part),
                            data, rootData);
                        int nextEndPair = Vertex(p, normal, new Vector4(side.x, side.y, side.z, width),
                            new Vector4(s, 1f, Mathf.Min(blade.tier, 2), part),
                            data, rootData);

                        // The first row has nothing behind it; every later row closes a quad with
                        // the previous pair as two triangles that share the same winding.
                        if (row > 0)
                        {
                            indices.Add(previousEnd[0]); indices.Add(previousEnd[1]); indices.Add(nextEndPair);
                            indices.Add(previousEnd[0]); indices.Add(nextEndPair); indices.Add(nextStart);
                        }
                        previousEnd[0] = nextStart;
                        previousEnd[1] = nextEndPair;
                    }
                }
            }

            // Seed plume: a bare stem up to plumeStart, then a seed head along
            // the rest of the arc whose width follows PlumeProfile, serrated at
            // the nearest level.
            public void AddPlume(Plume plume, int level, float plumeStart = 0.7f, float plumeHalfWidth = PlumeHalfWidth)
            {
                // Stem and head share this facing, and both strips are built from the same Arc, so
                // the head continues the stem's curve.
                var outward = new Vector3(Mathf.Cos(plume.azimuth), 0f, Mathf.Sin(plume.azimuth));

                // The stem's rows stop at plumeStart; level 0 adds a midpoint at 0.4, which
                // assumes plumeStart is above 0.4, as in every call here (0.7, 0.74, 0.82).
                float[] stemRows = level == 0 ? (new[] { 0f, 0.4f, plumeStart }) : (new[] { 0f, plumeStart });
                // The stem's half width goes from 1.2 to 0.8 times StemHalfWidth between the base
                // and plumeStart.
                AddPath(stemRows, s => StemHalfWidth * (1.2f - 0.4f * s / plumeStart), part: 1);
                // The seed column is the plant's high end (part 2): it starts
                // partway up the plume arc, not at the stem base.
                float offset = plumeStart;
                // Level 0 samples the head at 13 evenly spaced rows for serration; level 1 uses
                // {0, 0.4, 1}, and coarser levels use {0, 0.5, 1}.
                float[] rachisRows = level == 0 ? (System.Linq.Enumerable.Range(0, PlumeSerrations + 1).Select(i => i / (float)PlumeSerrations).ToArray()) : (level == 1 ? new[] { 0f, 0.4f, 1f } : new[] { 0f, 0.5f, 1f });
                // The head's width is PlumeProfile times plumeHalfWidth, multiplied by Serration
                // only at level 0.
                AddPath(rachisRows, t => plumeHalfWidth * PlumeProfile(t) * (level == 0 ? Serration(t) : 1f), part: 2, start: offset);

                // A camera-facing strip along the plume arc.
                void AddPath(float[] rows, System.Func<float, float> width, int part, float start = 0f)
                {
                    // The head's first row repeats the stem's last position as separate vertices,
                    // so the two strips touch but share no triangles.
                    var previous = new int[2];
                    for (int i = 0; i < rows.Length; i++)
                    {
                        // Head rows are remapped into the upper arc: with start 0.7, row 0.5 lands
                        // at s = 0.85.
                        float s = part == 2 ? start + rows[i] * (1f - start) : rows[i];
                        var (position2d, tangent2d) = Arc(plume.lean, plume.droop, plume.length, s);
                        var p = outward * position2d.x + Vector3.up * position2d.y;
                        var tangent = (outward * tangent2d.x + Vector3.up * tangent2d.y).normalized;
                        // The stem stores its arc fraction in uv0.x, while the head stores its own
                        // 0-to-1 fraction.
                        float t = part == 2 ? rows[i] : s;
                        // Plume vertices get radial 1 and role 0 in uv1, whatever the kind.
                        var ride = new Vector4(plume.rand, plume.length, 1f, 0f);
                        // Unlike blades, tangent.xyz here is the direction along the arc rather
                        // than across it, the normal is straight up, and uv2 is zero, so root data
                        // points to the origin and the close-up flag is off.
                        int vertexA = Vertex(p, Vector3.up, new Vector4(tangent.x, tangent.y, tangent.z, width(rows[i])),
                            new Vector4(t, -1f, plume.tier, part),
                            ride, Vector4.zero);
                        int vertexB = Vertex(p, Vector3.up, new Vector4(tangent.x, tangent.y, tangent.z, width(rows[i])),
                            new Vector4(t, 1f, plume.tier, part),
                            ride, Vector4.zero);
                        if (i > 0)
                        {
                            indices.Add(previous[0]); indices.Add(previous[1]); indices.Add(vertexB);
                            indices.Add(previous[0]); indices.Add(vertexB); indices.Add(vertexA);
                        }
                        previous[0] = vertexA;
                        previous[1] = vertexB;
                    }
                }
            }

            static float Serration(float t)
            {
                // Rows alternate: with t = i / 12, odd rows narrow to 0.6 and even rows widen to
                // 1.15, giving a notched edge.
                int step = Mathf.RoundToInt(t * PlumeSerrations);
                return step % 2 != 0 ? 0.6f : 1.15f;
            }

            /// <summary>
            /// The profile starts at 0.08, is capped at 1 through the middle (t = 0.5 gives about
            /// 0.85 after the taper) and falls to about 0.032 at t = 1.
            /// </summary>
            static float PlumeProfile(float t) => Mathf.Clamp01(Mathf.Sin(Mathf.PI * Mathf.Pow(Mathf.Clamp01(t), 0.8f)) * 1.15f + 0.08f) * (1f - 0.6f * t * t);

            public Mesh ToMesh(string name, bool readable)
            {
                var mesh = new Mesh { name = name };
                // 16-bit indices can address only 65,536 vertices, so larger meshes switch to
                // 32-bit indices.
                mesh.indexFormat = positions.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(positions);
                mesh.SetNormals(normals);
                mesh.SetTangents(tangents);
                mesh.SetUVs(0, uv0);
                mesh.SetUVs(1, uv1);
                mesh.SetUVs(2, uv2);
                mesh.SetIndices(indices, MeshTopology.Triangles, 0);
                // The bounds are a fixed 4-unit cube around the origin rather than computed from
                // the vertices.
                mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
                // Unless readable is requested, UploadMeshData(true) releases the CPU-side copy
                // after upload, so the mesh data can no longer be read or edited from script.
                mesh.UploadMeshData(!readable);
                return mesh;
            }
        }
    }
}
