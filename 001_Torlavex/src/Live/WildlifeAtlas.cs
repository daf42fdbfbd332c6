/*
 * Bakes every frame listed by Frames into two texture-array atlases: one for most species, and a
 * half-size one for the species that Small picks out. The constructor packs the poses of all
 * frames into one GPU buffer, and poseStart gives each frame's offset into it. Step then renders
 * one pose per call: seventy-two views go into a supersampled sheet, optionally summed with weight
 * one over the pose count, then halved repeatedly through a chain whose levels are copied into the
 * mips of the frame's slice. Ready turns true after the last frame, and the bake targets are freed
 * at that point. Save reads the finished atlases back, and Dispose frees everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>
    /// The whole animal population, baked once into impostor atlases.
    ///
    /// Each pose of each species is rendered as a contact sheet Around x Heights:
    /// one column per compass direction, one row per height band between the poles.
    /// The sheet is drawn at <see cref="Supersample"/> times the atlas resolution,
    /// reduced by 2x2 steps and copied into the mip levels of one slice of a texture
    /// array. Butterflies go into their own atlas at half the tile size.
    ///
    /// A pose with several phases is drawn once per phase, summed into the same targets
    /// with a weight of one over the phase count, so its slice holds the average.
    ///
    /// <see cref="Step"/> renders one phase per call, so the bake is spread over frames.
    /// </summary>
    public sealed class WildlifeAtlas : IDisposable
    {
        /// <summary>
        /// View spaces these directions 360 / Around = 30 degrees apart.
        /// </summary>
        public const int Around   = 12;
        /// <summary>Pixels per cell side in the main atlas.</summary>
        public static readonly int Tile = QualityTier.Lite ? 16 : 32;
        /// <summary>Mip count of the main atlas.</summary>
        public static readonly int Mips = Tile == 32 ? 6 : 5;
        /// <summary>The height bands between the poles.</summary>
        public const int Heights = 6;
        /// <summary>Bake pixels per atlas pixel along each axis.</summary>
        public const int Supersample = 4;
        /// <summary>Phases a beat average is taken over.</summary>
        public const int AveragePhases = 16;
        /// <summary>
        /// Depth of the main atlas array. Species 0, 1, 5, 6, 7 and 8 take eight slices each (0-15
        /// and 24-55), species 2 takes 16-23, and species 20 and 21 take four each (56-63), so all
        /// 64 are used.
        /// </summary>
        public const int Slices = 64;
        /// <summary>
        /// Depth of the butterfly atlas. Each species Small accepts takes six consecutive slices
        /// from its FirstSlice entry: five wing openings and a beat average.
        /// </summary>
        public const int SmallSlices = 78;

        /// <summary>
        /// One atlas slice: which species' mesh to draw, where the result goes, and the poses to
        /// render. More than one pose means the slice stores their average.
        /// </summary>
        public readonly struct Frame
        {
            public readonly int species;
            /// <summary>The atlas slice this frame is copied into.</summary>
            public readonly int slice;
            public readonly Wildlife.NearCreature[] poses;
            public readonly string name;

            public Frame(int species, int slice, string name, params Wildlife.NearCreature[] poses)
            {
                this.species = species;
                this.slice = slice;
                this.name = name;
                this.poses = poses;
            }
        }

        /// <summary>
        /// First slice of each species, indexed by species number; a species' frames occupy
        /// consecutive slices from here, in the atlas that Small chooses.
        /// </summary>
        public static readonly int[] FirstSlice =
        {
            0, 8, 16, 0, 6, 24, 32, 40, 48, 12, 18, 24, 30, 36, 42, 48, 54, 60, 66, 72, 56, 60,
        };

        /// <summary>
        /// Decides the atlas, tile size and mip count for a species; Frames, Step and Save all
        /// branch on it.
        /// </summary>
        public static bool Small(int species) => WildlifeFlight.IsButterfly((uint)species);
        /// <summary>
        /// Both atlases end with one pixel per cell at their last mip: Tile 32 / 2^(6-1) = 1 and
        /// SmallTile 16 / 2^(5-1) = 1, and likewise 16 and 8 when Tile is 16.
        /// </summary>
        public static readonly int SmallTile = Tile / 2;
        /// <summary>Mip count of the butterfly atlas, one short of <see cref="Mips"/>.</summary>
        public static readonly int SmallMips = Mips - 1;

        /// <summary>Reductions of the contact sheet, one more than <see cref="Mips"/>.</summary>
        private static readonly int ChainLevels = Mips + 1;

        /// <summary>
        /// Built once per instance; its index is the frame cursor that Step and poseStart both use.
        /// </summary>
        private readonly List<Frame> frames = Frames();
        private readonly Mesh[]          meshes;
        private readonly Material        bake, copy;
        /// <summary>
        /// Pass indices found by name in the constructor. Bake draws a creature, AtlasCopy reduces
        /// or copies a texture in blocks, and AtlasAdd accumulates a weighted texture.
        /// </summary>
        private readonly int             bakePass, copyPass, addPass;
        /// <summary>
        /// Reused for every draw and cleared before each, so values set for one draw are not
        /// carried into the next.
        /// </summary>
        private readonly MaterialPropertyBlock block = new();
        private readonly CommandBuffer   commands = new() { name = "Wildlife atlas" };
        /// <summary>
        /// Holds the poses of all frames in frame order; index poseStart[f] + phase selects one
        /// phase of frame f.
        /// </summary>
        private readonly GraphicsBuffer  poses;
        private readonly int[]           poseStart;

        /// <summary>
        /// Bake targets: null until the first Step, and null again after the last, when
        /// ReleaseSheets frees them.
        /// </summary>
        private RenderTexture   sheetAlbedo, sheetNormal, sheetDepth, sumAlbedo, sumNormal;
        private RenderTexture[] chainAlbedo, chainNormal;
        /// <summary>
        /// Cursor of the bake: frame indexes frames, and phase indexes that frame's poses. Step
        /// advances phase first, then frame.
        /// </summary>
        private int             frame, phase;

        /// <summary>
        /// Shader property ids read by the Bake, AtlasCopy and AtlasAdd passes.
        /// </summary>
        private static readonly int IndexId  = Shader.PropertyToID("_WildBakeIndex");
        private static readonly int ViewId   = Shader.PropertyToID("_WildBakeView");
        private static readonly int RightId  = Shader.PropertyToID("_WildBakeRight");
        private static readonly int UpId     = Shader.PropertyToID("_WildBakeUp");
        private static readonly int HalfId   = Shader.PropertyToID("_WildBakeHalf");
        private static readonly int CreaturesId = Shader.PropertyToID("_Creatures");
        private static readonly int SourceId = Shader.PropertyToID("_WildSource");
        private static readonly int BlockId  = Shader.PropertyToID("_WildBlock");
        private static readonly int WeightId = Shader.PropertyToID("_WildWeight");

        /// <summary>
        /// A neutral pose at full scale and fade; Frames starts from it and sets only the fields a
        /// frame varies.
        /// </summary>
        internal static Wildlife.NearCreature Pose(int species) => new()
        {
            species = species, scale = 1f, fade = 1f,
        };

        /// <summary>
        /// Birds get perched, bound, glide, four single beat phases and a beat average. Species 2
        /// gets glide, six beat phases and perched. Species 20 and 21 get four ground poses, and
        /// each Small species gets five wing openings and a beat average.
        /// </summary>
        public static List<Frame> Frames() {
            // Samples a beat at the midpoints of AveragePhases equal steps, (i + 0.5) / 16, i.e.
            // 0.03125, 0.09375 up to 0.96875, so no sample sits on phase 0 or 1.
            Wildlife.NearCreature[] Beat(int z, Func<float, Wildlife.NearCreature> at) {
                var p = new Wildlife.NearCreature[AveragePhases];
                for (int i = 0; i < AveragePhases; i++) p[i] = at((i + 0.5f) / AveragePhases);
                return p; }
            // Flapping pose of species 2 at the given phase.
            Wildlife.NearCreature Flap(float phase) {
                var flap = Pose(2); flap.flap = 1f; flap.phase = phase; return flap; }
            var v = new List<Frame>();
            foreach (int z in new[] { 0, 1, 5, 6, 7, 8 }) {
                Wildlife.NearCreature Beating(float phase) {
                    var flap = Pose(z); flap.flap = 1f; flap.phase = phase; return flap; }
                int first = FirstSlice[z];
                // Perched pose; the tail is 0.3 for species 0 and 0.12 for the others.
                var land  = Pose(z); land.wing = 1f; land.legs = 1f; land.posture = WildlifeFlight.Posture[z];
                                     land.fluff = 0.15f; land.resting = 1f; land.tail = z == 0 ? 0.3f : 0.12f;
                v.Add(new Frame(z, first, "perched", land));
                var bound = Pose(z); bound.wing = 1f;
                v.Add(new Frame(z, first + 1, "bound", bound));
                v.Add(new Frame(z, first + 2, "glide", Pose(z)));
                // Four phases a quarter beat apart (0, 0.25, 0.5 and 0.75) in slices first+3 to
                // first+6.
                for (int k = 0; k < 4; k++) v.Add(new Frame(z, first + 3 + k, $"beat {k}/4", Beating(k / 4f)));
                // Sixteen poses in one frame, so Step sums them into the single slice first+7.
                v.Add(new Frame(z, first + 7, "beat average", Beat(z, Beating)));
            }
            // Species 2 places glide at bi, six beat phases k/6 (k from 0 to 5) at bi+1 to bi+6,
            // and perched at bi+7.
            int bi = FirstSlice[2];
            v.Add(new Frame(2, bi, "glide", Pose(2)));
            for (int k = 0; k < 6; k++) v.Add(new Frame(2, bi + 1 + k, $"beat {k}/6", Flap(k / 6f)));
            var hbit = Pose(2); hbit.wing = 1f; hbit.legs = 1f; hbit.resting = 1f; hbit.posture = -1f;
            hbit.fluff = 0.25f;
            v.Add(new Frame(2, bi + 7, "perched", hbit));
            // Ground poses with nod 0, 0.5 and 1 plus a crouched pose, in four consecutive slices
            // per species.
            foreach (int z in new[] { 20, 21 }) {
                Wildlife.NearCreature Bit(float nod, float crouch) {
                    var pose = Pose(z);
                    pose.wing    = 1f;
                    pose.legs    = 1f;
                    pose.resting = 1f;
                    pose.fluff   = 0.1f;
                    pose.nod     = nod;
                    pose.crouch  = crouch;
                    return pose; }
                int first = FirstSlice[z];
                v.Add(new Frame(z, first, "standing", Bit(0f, 0f)));
                v.Add(new Frame(z, first + 1, "neck half down", Bit(0.5f, 0f)));
                v.Add(new Frame(z, first + 2, "grazing", Bit(1f, 0f)));
                v.Add(new Frame(z, first + 3, "sitting", Bit(0f, 1f)));
            }
            // Scans every species index in FirstSlice and adds frames only for those Small
            // accepts.
            for (int species = 0; species < FirstSlice.Length; species++) {
                if (!Small(species)) continue;
                int first = FirstSlice[species];
                for (int p = 0; p < 5; p++) {
                    // Wing openings step by 0.475 rad: p from 0 to 4 gives -0.45, 0.025, 0.5,
                    // 0.975 and 1.45.
                    var open = Pose(species); open.wing = -0.45f + 0.475f * p;
                    v.Add(new Frame(species, first + p, $"wings {open.wing:0.00} rad", open));
                }
                // Flapping with the wing held at 0.5, averaged over the same sixteen midpoint
                // phases.
                v.Add(new Frame(species, first + 5, "beat average", Beat(species, phase => {
                    var n = Pose(species); n.flap = 1f; n.wing = 0.5f; n.phase = phase; return n; })));
            }
            return v;
        }

        public RenderTexture Albedo { get; }
        public RenderTexture Normal { get; }
        public RenderTexture SmallAlbedo { get; }
        public RenderTexture SmallNormal { get; }

        /// <summary>True once every frame is baked.</summary>
        public bool Ready { get; private set; }

        /// <summary>
        /// meshes is indexed by species number, so it needs an entry for every species that appears
        /// in Frames.
        /// </summary>
        public WildlifeAtlas(Mesh[] meshes, Material meshMaterial, Material impostorMaterial)
        {
            this.meshes = meshes;
            bake = meshMaterial;
            copy = impostorMaterial;

            bakePass = bake.FindPass("Bake");
            copyPass = copy.FindPass("AtlasCopy");
            addPass  = copy.FindPass("AtlasAdd");
            // Throws at construction when a pass is missing, since FindPass returns a negative
            // index and Step would otherwise draw with it.
            if (bakePass < 0 || copyPass < 0 || addPass < 0)
                throw new InvalidOperationException("The wildlife shaders have no Bake, AtlasCopy or AtlasAdd pass.");

            Albedo = Atlas(true,  "Wildlife atlas albedo");
            Normal = Atlas(false, "Wildlife atlas normal");
            SmallAlbedo = Atlas(true,  "Wildlife atlas albedo (butterflies)", true);
            SmallNormal = Atlas(false, "Wildlife atlas normal (butterflies)", true);
            // Flattens poses frame by frame. For example, if the first three frames hold 1, 1 and
            // 16 poses, poseStart begins 0, 1, 2 and the fourth frame starts at 18.
            var all = new List<Wildlife.NearCreature>();
            poseStart = new int[frames.Count];
            for (int f = 0; f < frames.Count; f++)
            {
                poseStart[f] = all.Count;
                all.AddRange(frames[f].poses);
            }
            // Each element is 112 bytes wide; the Bake pass indexes this buffer with
            // _WildBakeIndex.
            poses = new GraphicsBuffer(GraphicsBuffer.Target.Structured, all.Count, 112)
            {
                name = "Wildlife atlas poses",
            };
            poses.SetData(all);
        }

        /// <summary>
        /// Also frees the bake targets when it runs before the bake has finished.
        /// </summary>
        public void Dispose()
        {
            ReleaseSheets();
            poses.Dispose();
            commands.Dispose();
            foreach (var a in new[] { Albedo, Normal, SmallAlbedo, SmallNormal })
            {
                a.Release();
                UnityEngine.Object.Destroy(a);
            }
        }

        /// <summary>Frees the contact sheets and their reducing chains once every
        /// frame is baked. What stays resident is the atlas and the pose buffer.</summary>
        private void ReleaseSheets()
        {
            // The null checks let this run when the targets were never allocated or were already
            // freed.
            foreach (var a in new[] { sheetAlbedo, sheetNormal, sheetDepth, sumAlbedo, sumNormal })
                if (a != null) { a.Release(); UnityEngine.Object.Destroy(a); }
            sheetAlbedo = sheetNormal = sheetDepth = sumAlbedo = null; sumNormal = null;
            foreach (var chain in new[] { chainAlbedo, chainNormal })
                if (chain != null)
                    foreach (var a in chain)
                        if (a != null) { a.Release(); UnityEngine.Object.Destroy(a); }
            chainAlbedo = chainNormal = null;
        }

        private static RenderTexture Sheet(string name)
        {
            // With Tile 32 the sheet is 12 * 32 * 4 = 1536 by 6 * 32 * 4 = 768 pixels, a 128-pixel
            // square per cell; ARGBHalf holds colour and summed phases as 16-bit floats.
            var sheet = new RenderTexture(Around * Tile * Supersample, 6 * Tile * Supersample, 0,
                RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name, filterMode = FilterMode.Point,
            };
            sheet.Create();
            return sheet;
        }

        /// <summary>The bake camera's view direction and axes for one cell of the sheet.</summary>
        /// <param name="around">Compass direction; the sheet's width is [0, Around).</param>
        /// <param name="height">Height band; bands run bottom-up between the poles.</param>
        public static (Vector3 direction, Vector3 right, Vector3 up) View(int around, int height)
        {
            // Centres each column in its 30-degree slice: around 0 gives -165 degrees, and around
            // 11 gives 165.
            float yaw   = (around + 0.5f) / Around * Mathf.PI * 2 - Mathf.PI;
            // Bands sit at -75, -45, -15, 15, 45 and 75 degrees, so pitch never reaches ±90 and
            // cos(pitch) stays above zero.
            float pitch = (-75f + 30f * height) * Mathf.Deg2Rad;
            var direction = new Vector3(
                Mathf.Cos(pitch) * Mathf.Sin(yaw), Mathf.Sin(pitch),
                Mathf.Cos(pitch) * Mathf.Cos(yaw));
            // Because the direction is never vertical, its cross product with world up is non-zero
            // and can be normalised, and right stays horizontal.
            var right = Vector3.Cross(Vector3.up, direction).normalized;
            // The cross product of two perpendicular unit vectors, so up is unit length without
            // normalising.
            return (direction, right, Vector3.Cross(direction, right));
        }

        internal static RenderTexture Atlas(bool srgb, string name, bool small = false)
        {
            int tile = small ? SmallTile : Tile;
            // With Tile 32 each slice is 384 by 192 in the main atlas and 192 by 96 in the
            // butterfly atlas. Mips are not generated automatically because Step writes every
            // level, and only albedo is sRGB.
            var tex = new RenderTexture(new RenderTextureDescriptor(
                Around * tile, 6 * tile, RenderTextureFormat.ARGB32, 0)
            {
                dimension = TextureDimension.Tex2DArray, volumeDepth = small ? SmallSlices : Slices,
                useMipMap = true, autoGenerateMips = false, mipCount = small ? SmallMips : Mips,
                sRGB = srgb,
            })
            {
                name = name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.Create();
            return tex;
        }

        /// <summary>Renders one phase of one frame per call; sets <see cref="Ready"/>
        /// and frees the bake targets after the last.</summary>
        public void Step()
        {
            // Calls after the bake has finished do nothing.
            if (Ready) return;

            // Allocated on the first call, then reused for every frame until the last.
            if (sheetAlbedo == null)
            {
                sheetAlbedo = Sheet("Wildlife bake albedo");
                sheetNormal = Sheet("Wildlife bake normal");
                sumAlbedo   = Sheet("Wildlife bake albedo sum");
                sumNormal   = Sheet("Wildlife bake normal sum");
                sheetDepth  = new RenderTexture(sheetAlbedo.width, sheetAlbedo.height, 24,
                    RenderTextureFormat.Depth)
                {
                    name = "Wildlife bake depth",
                };
                sheetDepth.Create();
                chainAlbedo = Chain("Wildlife bake albedo level");
                chainNormal = Chain("Wildlife bake normal level");
            }

            var f = frames[frame];
            bool multi = f.poses.Length > 1;
            commands.Clear();
            // Albedo and normal are written together as two colour targets sharing one depth
            // buffer, which is cleared fresh for each phase.
            commands.SetRenderTarget(new RenderTargetIdentifier[] { sheetAlbedo, sheetNormal }, sheetDepth);
            commands.ClearRenderTarget(true, true, Color.clear, 1f);
            var mesh = meshes[f.species];
            // Half of the species' tile size in meters, passed as _WildBakeHalf.
            float radius = WildlifeFlight.TileMeters[f.species] * 0.5f;
            for (int height = 0; height < Heights; height++)
                for (int around = 0; around < Around; around++)
                {
                    var (direction, right, up) = View(around, height);
                    // Cell (around, height) covers a Tile * Supersample square; with Tile 32,
                    // around 3 and height 2 start at pixel (384, 256).
                    commands.SetViewport(new Rect(
                        around * Tile * Supersample, height * Tile * Supersample, Tile * Supersample, Tile * Supersample));
                    block.Clear();
                    block.SetBuffer(CreaturesId, poses);
                    // Selects this frame's current phase from the pose buffer.
                    block.SetInt(IndexId, poseStart[frame] + phase);
                    block.SetVector(ViewId,  direction);
                    block.SetVector(RightId, right);
                    block.SetVector(UpId,    up);
                    block.SetFloat(HalfId,   radius);
                    // One procedural instance per submesh, each drawn with the Bake pass.
                    for (int s = 0; s < mesh.subMeshCount; s++)
                        commands.DrawMeshInstancedProcedural(mesh, s, bake, bakePass, 1, block);
                }
            if (multi)
            {
                // The sums persist across Step calls, so they are cleared only before the first
                // phase; this clear leaves depth untouched.
                if (phase == 0)
                {
                    commands.SetRenderTarget(new RenderTargetIdentifier[] { sumAlbedo, sumNormal }, sheetDepth);
                    commands.ClearRenderTarget(false, true, Color.clear);
                }
                // Each phase adds a 1/N share, so with 16 phases the sum ends as the mean of the
                // sixteen sheets.
                Add(sheetAlbedo, sumAlbedo, 1f / f.poses.Length);
                Add(sheetNormal, sumNormal, 1f / f.poses.Length);
            }
            // A single-pose frame finishes on its one call; a multi-pose frame finishes on its
            // last phase, after that phase's share was added.
            bool done = !multi || phase == f.poses.Length - 1;
            if (done)
            {
                // Averaged frames are reduced from the sum, and other frames straight from the
                // sheet.
                var avgAlbedo = multi ? sumAlbedo : sheetAlbedo;
                var avgNormal = multi ? sumNormal : sheetNormal;
                bool small = Small(f.species);
                Reduce(avgAlbedo, chainAlbedo);
                Reduce(avgNormal, chainNormal);
                // Chain entry level - 1 is the sheet halved level times. Main mip 0 reads level 2
                // (a quarter size, matching Supersample 4), and butterfly mip 0 reads level 3.
                // With Mips 6 these run to level 7, which is why ChainLevels is Mips + 1.
                for (int m = 0; m < (small ? SmallMips : Mips); m++)
                {
                    int level = (small ? m + 1 : m) + 2;
                    CopyBlock(chainAlbedo[level - 1], small ? SmallAlbedo : Albedo, f.slice, m, 1);
                    CopyBlock(chainNormal[level - 1], small ? SmallNormal : Normal, f.slice, m, 1);
                }
            }
            // Submits everything recorded above at once; the cursor advances only after
            // submission.
            Graphics.ExecuteCommandBuffer(commands);
            // Multi-pose frames return here until their last phase.
            if (!done) { phase++; return; }
            phase = 0;
            frame++;
            // After the final frame the bake targets are freed, while the atlases and pose buffer
            // stay.
            if (frame < frames.Count) return;
            Ready = true;
            ReleaseSheets();
            return;
        }

        /// <summary>Adds <paramref name="source"/>, scaled by <paramref name="weight"/>,
        /// onto <paramref name="target"/>.</summary>
        private void Add(RenderTexture source, RenderTexture target, float weight)
        {
            // Binds the sum alone, without depth, and draws three procedural vertices with
            // AtlasAdd, which reads source and weight from the block.
            commands.SetRenderTarget(target);
            block.Clear();
            block.SetTexture(SourceId, source);
            block.SetFloat(WeightId, weight);
            commands.DrawProcedural(Matrix4x4.identity, copy, addPass, MeshTopology.Triangles, 3, 1, block);
        }

        private void CopyBlock(RenderTexture source, RenderTexture atlas, int slice, int mip,
            int blockSize)
        {
            // Targets one mip of one array slice; a blockSize of 1 copies without reducing.
            commands.SetRenderTarget(atlas, mip, CubemapFace.Unknown, slice);
            block.Clear();
            block.SetTexture(SourceId, source);
            block.SetInt(BlockId, blockSize);
            commands.DrawProcedural(Matrix4x4.identity, copy, copyPass, MeshTopology.Triangles, 3, 1, block);
        }

        /// <summary>2x2 downsamples the sheet through every level of the chain.</summary>
        private void Reduce(RenderTexture sheet, RenderTexture[] chain)
        {
            var source = sheet;
            // Each level reads the one before it, so the order is fixed. With Tile 32 and Mips 6
            // the widths run 768, 384, 192, 96, 48, 24 and 12.
            foreach (var level in chain)
            {
                commands.SetRenderTarget(level);
                block.Clear();
                block.SetTexture(SourceId, source);
                block.SetInt(BlockId, 2);
                commands.DrawProcedural(Matrix4x4.identity, copy, copyPass,
                    MeshTopology.Triangles, 3, 1, block);
                source = level;
            }
        }

        /// <summary>
        /// Level l is the sheet size shifted right by l; ARGBFloat keeps precision through the
        /// repeated halving.
        /// </summary>
        private static RenderTexture[] Chain(string name)
        {
            var chain = new RenderTexture[ChainLevels];
            for (int level = 1; level <= ChainLevels; level++)
            {
                chain[level - 1] = new RenderTexture(
                    Around * Tile * Supersample >> level, 6 * Tile * Supersample >> level, 0,
                    RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
                {
                    name = $"{name} {level}", filterMode = FilterMode.Point,
                };
                chain[level - 1].Create();
            }
            return chain;
        }

        /// <summary>Writes each species' slices, albedo beside normal, and the mip chain
        /// of one slice, composited onto grey, for inspection.</summary>
        public void Save(string folder)
        {
            // Does nothing before the bake has finished.
            if (!Ready) return;
            Directory.CreateDirectory(folder);

            for (int species = 0; species < FirstSlice.Length; species++)
            {
                bool small = Small(species);
                int tile = small ? SmallTile : Tile;
                int width = Around * tile, height = 6 * tile;
                var render = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                var cell  = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear);
                var tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // The number of slices is the species' frame count in Frames, read from its first
                // slice onward.
                int slices = frames.FindAll(f => f.species == species).Count;
                // Albedo fills the left half and normal the right, with one band of rows per
                // slice.
                var sheet = new Texture2D(width * 2, height * slices, TextureFormat.RGB24, false);

                for (int slice = 0; slice < slices; slice++)
                {
                    // Copies mip 0 of the slice into 2D targets whose sRGB setting matches each
                    // atlas.
                    Graphics.CopyTexture(small ? SmallAlbedo : Albedo, FirstSlice[species] + slice, 0, render, 0, 0);
                    Graphics.CopyTexture(small ? SmallNormal : Normal, FirstSlice[species] + slice, 0, cell, 0, 0);
                    foreach (var (source, column) in new[] { (render, 0), (cell, width) })
                    {
                        RenderTexture.active = source;
                        tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                        tex.Apply();
                        var pixels = tex.GetPixels();
                        for (int i = 0; i < pixels.Length; i++)
                        {
                            var c = pixels[i];
                            // Adds half grey wherever alpha is below one, which composites onto
                            // 50% grey when colour is premultiplied by alpha; alpha then becomes
                            // 1.
                            pixels[i] = new Color(c.r + 0.5f * (1 - c.a), c.g + 0.5f * (1 - c.a),
                                                  c.b + 0.5f * (1 - c.a), 1);
                        }
                        // A row origin of height * (slices - 1 - slice) puts slice 0 at the top of
                        // the PNG, since texture rows count from the bottom.
                        sheet.SetPixels(column, height * (slices - 1 - slice), width, height, pixels);
                    }
                }
                RenderTexture.active = null;
                sheet.Apply();
                File.WriteAllBytes(Path.Combine(folder, $"atlas-species{species}.png"),
                    sheet.EncodeToPNG());
                UnityEngine.Object.Destroy(sheet);
                render.Release(); UnityEngine.Object.Destroy(render);
                cell.Release(); UnityEngine.Object.Destroy(cell);
                UnityEngine.Object.Destroy(tex);
            }

            // Mip mosaic of the main albedo atlas at species 0's slice 3, its first single beat
            // phase.
            int W = Around * Tile, H = 6 * Tile;
            var mosaic = new Texture2D(W, H * Mips, TextureFormat.RGB24, false);
            for (int level = 0; level < Mips; level++)
            {
                int w = W >> level, h = H >> level;
                var render = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                Graphics.CopyTexture(Albedo, FirstSlice[0] + 3, level, render, 0, 0);
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                RenderTexture.active = render;
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                // Each level is scaled back up to W by H by point lookup at x >> level, so all
                // levels line up. Level 0 is stacked at the top.
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        var c = tex.GetPixel(x >> level, y >> level);
                        mosaic.SetPixel(x, H * (Mips - 1 - level) + y,
                            new Color(c.r + 0.5f * (1 - c.a), c.g + 0.5f * (1 - c.a),
                                      c.b + 0.5f * (1 - c.a)));
                    }
                UnityEngine.Object.Destroy(tex);
                render.Release();
                UnityEngine.Object.Destroy(render);
            }
            mosaic.Apply();
            File.WriteAllBytes(Path.Combine(folder, "atlas-mips.png"), mosaic.EncodeToPNG());
            UnityEngine.Object.Destroy(mosaic);
        }
    }
}
