/*
 * Draws soft ground shadows of tree crowns and building roofs, projected along the sun, into a
 * square mask texture, and a blurred sky-occlusion field from the same crowns. Attach builds the
 * mask, the roof sources and the sky targets, then registers PrepareWorld with snapshot
 * preparation; PrepareWorld fills a weak table of plant footprints keyed by plant index. Each
 * LateUpdate checks the world stamp and, when it has moved, Refresh signs the plants and mapped
 * canopies with an FNV-1a hash. A changed hash starts a time-sliced rebuild, or leaves the list
 * waiting if one is running. When a rebuild finishes it writes the mesh once and swaps in the ease
 * records. UpdateSky and Render then redraw only when content, blend or sun projection changed,
 * and footprintGate serialises every footprint read between the two threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.Live
{
    // Broad shadow masses below the trees, and what the same trees do to the sky's light. The two
    // read one projection: each treetop or roof falling one height along the sun, a circle or its
    // outline, soft at its edge.
    public sealed class CanopyShadows : MonoBehaviour
    {
        /// <summary>
        /// Ids are looked up once; the _Canopy* ones and _MaskFlip's neighbours split into globals
        /// set through Shader, values set on the mask material, and per-roof values set through
        /// property blocks.
        /// </summary>
        static readonly int MaskId = Shader.PropertyToID("_CanopyMask");
        static readonly int BoundsId = Shader.PropertyToID("_CanopyBounds");
        static readonly int StrengthId = Shader.PropertyToID("_CanopyStrength");
        static readonly int MaskBoundsId = Shader.PropertyToID("_MaskBounds");
        static readonly int MaskFlipId = Shader.PropertyToID("_MaskFlip");
        static readonly int ProjectionId = Shader.PropertyToID("_Projection");
        static readonly int BlendId = Shader.PropertyToID("_Blend");
        static readonly int ExtentId = Shader.PropertyToID("_Extent");
        static readonly int PointCountId = Shader.PropertyToID("_PointCount");
        static readonly int PointsId = Shader.PropertyToID("_Points");
        static readonly int SkyId = Shader.PropertyToID("_CanopySky");
        static readonly int SkyBoundsId = Shader.PropertyToID("_CanopySkyBounds");
        static readonly int SkyParamsId = Shader.PropertyToID("_CanopySkyParams");
        static readonly int SkySourceId = Shader.PropertyToID("_CanopySkySource");
        static readonly int SkyStepId = Shader.PropertyToID("_CanopySkyStep");
        static readonly int SkyTexelId = Shader.PropertyToID("_SkyTexel");
        static readonly int SkyShowId = Shader.PropertyToID("_CanopySkyShow");
        static readonly int SkySideId = Shader.PropertyToID("_CanopySkySide");
        /// <summary>
        /// The mask is always 2048 square however large the site is, so an 800 m wide rectangle
        /// gives texels of about 0.39 m; MaskMargin also serves as the divisor in the sky field's
        /// size rule.
        /// </summary>
        const int MaskSize = 2048;
        const float MaskMargin = 64f;
        const float GrowthBlendSeconds = 1.5f;   // the height/spread ease a freshly grown canopy shows
        const float SkyTexelMetres = 2f;         // the sky field is sampled coarser than the mask
        const float SkyBlurMetres = 4f;          // and softened over about this far
        const float SkyRedrawSeconds = 0.1f;     // a field drawn this long ago is redrawn while the canopies ease
        const int SkyMinSize = 256;
        const int SkyMaxSize = 1024;
        const int SkyMaxTaps = 24;               // the kernel's most taps from one centre when the field is at its largest
        /// <summary>
        /// Render draws tree quads with pass 0 and roof hulls with pass 1 of the same material.
        /// </summary>
        public const int SkyPass = 2;            // the mask shader's passes
        public const int SkyBlurPass = 3;
        /// <summary>
        /// Used as the fallback when -canopySkyStrength is absent or refused; accepted values lie
        /// between 0 and 4.
        /// </summary>
        public const float DefaultSkyStrength = 1.6f;
        /// <summary>
        /// Also used by CrownRadius as the smallest crown radius any footprint draws with.
        /// </summary>
        public const float DefaultSkyFloor = 0.15f;
        /// <summary>
        /// Sent as the w component of _CanopySkyParams.
        /// </summary>
        public const float SkyCrownDepth = 0.6f;
        /// <summary>
        /// Fallback for -canopySkySide, published as _CanopySkySide; accepted values lie between 0
        /// and 40.
        /// </summary>
        public const float DefaultSkySideMeters = 6f;
        /// <summary>
        /// Read through ApplySkyParams on every UpdateSky, so setting it zeroes the sky strength
        /// from the next frame on without releasing or redrawing the field.
        /// </summary>
        public static bool SkyOff;                // a measurement's switch, not a launch option
        /// <summary>
        /// Bypasses both the dirty flag and the blend checks in UpdateSky.
        /// </summary>
        public static bool SkyDrawEveryFrame;     // a test's switch: the field is redrawn every frame
        /// <summary>
        /// Counts every sky field draw; the trace log reports it.
        /// </summary>
        public static long SkyRedraws;

        // What a canopy shadow would make of the sky's light: a field texture draws every crown
        // again into a coarser buffer, a separable Gaussian spreads that over about SkyBlurMetres,
        // and the shader reads it through _CanopySky to take the sky's light away under the crowns.
        RenderTexture sky, skyBlur;  // the field and its blur buffer over the mask's rectangle
        /// <summary>
        /// Reused for every field draw and cleared at the start of each one.
        /// </summary>
        CommandBuffer skyCommands;
        /// <summary>
        /// A strength of zero means the field is off; BuildSky forces it to zero when no half-float
        /// format exists.
        /// </summary>
        float skyStrength, skyFloor; // strength: the sky's loss under a crown; floor: the share of the sky that is never covered
        Vector4 skyStepX, skyStepZ;  // one blur pass's step per axis: texel uv, taps and the Gaussian's 1/(2 sigma squared)

        SiteData site;
        WorldView view;
        MappedCanopies canopies;
        SiteLighting lighting;
        RenderTexture mask;
        Material material;
        Vector4 bounds;              // the mask's x z rectangle: min x, min z, width, depth
        Mesh trees, quad;
        CommandBuffer commands;
        /// <summary>
        /// Null until the first Refresh, so the first signature always differs and always starts a
        /// rebuild.
        /// </summary>
        ulong? signature;
        /// <summary>
        /// True after a rebuild only when some record's shape differs from its target; while false
        /// the render blend is fixed at 1.
        /// </summary>
        bool blending;

        /// <summary>
        /// The 64-bit FNV-1a offset basis, and so also the hash of an empty footprint list.
        /// </summary>
        const ulong FnvStart = 14695981039346656037UL;
        // Footprints are read off the main thread while a snapshot is prepared, and kept by plant index.
        Action<Newtonsoft.Json.Linq.JObject> prepareStep;
        /// <summary>
        /// The index ReadPlants last read; a later index whose Base is this one takes the
        /// incremental path.
        /// </summary>
        PlantIndex footprintIndex;
        /// <summary>
        /// Returned unchanged when the content did not change, so its Hash, and with it the
        /// signature, stays the same.
        /// </summary>
        PlantFootprints lastFootprints;
        /// <summary>
        /// Keyed by plant object and touched only under footprintGate, since ReadPlants runs from
        /// both PrepareWorld and Refresh.
        /// </summary>
        readonly Dictionary<PlantIndex.Plant, (string Id, Vector2 Position, float Seed, Vector4 Shape)> footprintCache =
            new Dictionary<PlantIndex.Plant, (string Id, Vector2 Position, float Seed, Vector4 Shape)>();
        readonly object footprintGate = new object();
        (long, long) refreshedStamp = Torlavex.Net.WorldStamp.None;

        /// <summary>
        /// Footprints in index.Plants order, with the hash folded over them in that same order;
        /// Refresh starts from this Hash to sign the mapped canopies on top of it.
        /// </summary>
        sealed class PlantFootprints {
            public readonly List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> List = new List<(string, Vector2, float, Vector4)>();
            public ulong Hash = FnvStart;
        }
        // A footprint list that arrives while one is rebuilding waits for the current one to finish;
        // the next then starts with the newest instead of queueing every stale one.
        (List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> Plants,
            List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> Mapped)? waiting;

        // A rebuild rewrites every footprint's vertices, so it runs in bounded slices across frames --
        // RebuildsStarted counts one per refresh that finds the signature changed, RebuildsFinished
        // the ones whose slices ran to completion, RebuildsDeferred the lists that had to wait.
        public static long RebuildsStarted, RebuildsFinished, RebuildsDeferred;
        /// <summary>
        /// Null while no rebuild is running; Refresh uses that to choose between starting one and
        /// filling waiting.
        /// </summary>
        Rebuild rebuild;
        int rebuildFrames;
        /// <summary>
        /// The slice checks the clock only every 64 footprints, so a slice can run past 0.8 ms by
        /// the work of up to 63 footprints.
        /// </summary>
        const double RebuildSliceMs = 0.8;
        Rebuild spare;           // a finished rebuild's buffers, kept for the next one

        /// <summary>
        /// Plants and then Mapped form one index sequence that Next walks. Vertices, Uv, Tree,
        /// Shapes and Previous stay parallel, with four entries per kept footprint.
        /// </summary>
        sealed class Rebuild {
            public List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> Plants, Mapped;
            public float Blend;
            public int Next;

            public int Count { get { return Plants.Count + Mapped.Count; } }
            public (string Id, Vector2 Position, float Seed, Vector4 Shape) this[int i] {
                // With 10 plants and 3 mapped footprints, index 11 reads Mapped[1].
                get { return i < Plants.Count ? Plants[i] : Mapped[i - Plants.Count]; }
            }

            /// <summary>
            /// Clearing rather than reallocating keeps the lists' capacity from the last rebuild,
            /// and the clear also drops any records left in Updated by the last swap.
            /// </summary>
            public static Rebuild Start(Rebuild reuse,
                List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> plants,
                List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> mapped, float blend) {
                Rebuild r = reuse ?? new Rebuild();
                r.Plants = plants;
                r.Mapped = mapped;
                // The blend at start decides how far each old record has eased, and so the shape
                // every kept footprint eases from.
                r.Blend = blend;
                r.Next = 0;
                r.Vertices.Clear();
                r.Uv.Clear();
                r.Tree.Clear();
                r.Shapes.Clear();
                r.Previous.Clear();
                r.Triangles.Clear();
                r.Updated.Clear();
                return r;
            }
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<Vector4> Tree = new List<Vector4>();
            public readonly List<Vector4> Shapes = new List<Vector4>();
            public readonly List<Vector4> Previous = new List<Vector4>();
            public readonly List<int> Triangles = new List<int>();
            /// <summary>
            /// After the finishing swap this holds the previous records dictionary, which the next
            /// Start clears.
            /// </summary>
            public Dictionary<string, (Vector4 Shape, Vector4 Target)> Updated =
                new Dictionary<string, (Vector4, Vector4)>();
        }

        // Each record keeps the two shapes the ease goes between by the shape they reach over, so
        // a record written after the ease started keeps easing from where the last one got to.
        Dictionary<string, (Vector4 Shape, Vector4 Target)> records = new Dictionary<string, (Vector4, Vector4)>();
        /// <summary>
        /// Starting ten seconds in the past makes BlendAmount return 1 until the first rebuild
        /// finishes.
        /// </summary>
        float blendStarted = -10f;
        /// <summary>
        /// True so the first LateUpdate renders the mask.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// NaN compares unequal to any projection, so the first frame never counts as unchanged.
        /// </summary>
        Vector2 lastProjection = new Vector2(float.NaN, float.NaN);
        float lastBlend = -1f;
        /// <summary>
        /// Entries vanish once their PlantIndex is collected; Refresh takes a prepared result from
        /// here instead of reading on the main thread.
        /// </summary>
        readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlantIndex, PlantFootprints> prepared =
            new System.Runtime.CompilerServices.ConditionalWeakTable<PlantIndex, PlantFootprints>();

        /// <summary>
        /// Fields must be set before Build, which reads site, and the delegate is kept so OnDestroy
        /// can remove the same instance it added.
        /// </summary>
        public static CanopyShadows Attach(Transform parent, SiteData site, WorldView view,
                                           MappedCanopies canopies, SiteLighting lighting) {
            var shadows = new GameObject("Canopy shadows").AddComponent<CanopyShadows>();
            shadows.transform.SetParent(parent, false);
            shadows.site = site;
            shadows.view = view;
            shadows.canopies = canopies;
            shadows.lighting = lighting;
            shadows.Build();
            // Called with an empty species for their effect only; both results are discarded.
            view.MatureHeight("");
            view.MatureSpread("");
            shadows.prepareStep = shadows.PrepareWorld;
            Torlavex.Net.SnapshotPreparation.Add("canopy shadows", shadows.prepareStep);
            return shadows;
        }

        /// <summary>
        /// The rectangle covers only cells inside the field, padded by MaskMargin on every side.
        /// Min and Max throw InvalidOperationException when no cell is inside.
        /// </summary>
        void Build() {
            var inside = site.cells.Where(c => !site.OutsideField(c)).ToList();
            float minX = inside.Min(c => c.x) - MaskMargin, maxX = inside.Max(c => c.x) + MaskMargin;
            float minZ = inside.Min(c => c.z) - MaskMargin, maxZ = inside.Max(c => c.z) + MaskMargin;
            // Cells from x 100 to 900 give minX 36, maxX 964 and a width of 928.
            bounds = new Vector4(minX, minZ, maxX - minX, maxZ - minZ);
            mask = new RenderTexture(MaskSize, MaskSize, 0, RenderTextureFormat.R8) {
                name = "Canopy shadow mask", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            mask.Create();
            material = new Material(Shader.Find("Hidden/Torlavex/CanopyShadowMask")) { name = "Canopy shadow mask" };
            material.SetVector(MaskBoundsId, bounds);
            // Writing into a render target flips v where the platform's uv starts at the top.
            material.SetFloat(MaskFlipId, SystemInfo.graphicsUVStartsAtTop ? -1f : 1f);

            quad = new Mesh { name = "Shadow quad" };
            quad.SetVertices(new[] { Vector3.zero, Vector3.right, new Vector3(1f, 1f), Vector3.up });
            quad.SetUVs(0, new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
            quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            // The vertices are placed by the shader, so these bounds are made huge to keep Unity
            // from culling the quad.
            quad.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000f);
            // The mesh is rewritten whole when a rebuild finishes.
            trees = new Mesh { name = "Shadow trees", indexFormat = IndexFormat.UInt32 };
            commands = new CommandBuffer { name = "Canopy shadow mask" };
            // Every building's own roof, drawn as the hull of its footprint raised one height
            // along the sun.
            foreach (var feature in site.infrastructure ?? new List<SiteData.Structure>()) {
                // Structures without a usable footprint return null and cast no roof shadow.
                var source = BuildingSource(feature);
                if (source != null) {
                    var (points, heights) = source.Value;
                    // Each building keeps its own property block, so all roofs can be queued in
                    // one command buffer with their own points.
                    buildings.Add((points, heights, new MaterialPropertyBlock()));
                }
            }
            // The globals are published, and bounds and material are set, before BuildSky, which
            // reads both.
            Shader.SetGlobalTexture(MaskId, mask);
            Shader.SetGlobalVector(BoundsId, bounds);
            BuildSky();
        }

        // -canopySky off|on|show picks the condition the site's soft overhead light is measured at;
        // -canopySkyStrength, -canopySkyFloor and -canopySkySide set its numbers. With no argument
        // the defaults hold, and a malformed value is refused loudly rather than guessed at.
        // show additionally sets _CanopySkyShow for the shader's diagnostic view.
        static (float Strength, float Floor) SkyRequested() {
            // An absent argument gives the fallback; an unparsable value or one outside 0 to most
            // is logged and also gives the fallback, so -canopySkyFloor 1.5 yields 0.15. A parsed
            // NaN fails the range test and is refused too.
            float Number(string name, float fallback, float most) {
                string value = LaunchArguments.Value(name);
                if (value == null)
                    return fallback;
                float amount;
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                        && amount >= 0f && amount <= most)
                    return amount;
                Debug.LogError(name + " " + value + ": use a number from 0 to " + most.ToString(CultureInfo.InvariantCulture) + ".");
                return fallback;
            }
            string mode = LaunchArguments.Value("-canopySky");
            // Off returns before the show and side globals are set.
            if (mode == "off")
                return (0f, DefaultSkyFloor);
            // An unknown mode is logged and then treated like on.
            if (mode != null && mode != "on" && mode != "show")
                Debug.LogError("-canopySky " + mode + ": use on, off or show.");
            Shader.SetGlobalFloat(SkyShowId, mode == "show" ? 1f : 0f);
            Shader.SetGlobalFloat(SkySideId, Number("-canopySkySide", DefaultSkySideMeters, 40f));
            return (Number("-canopySkyStrength", DefaultSkyStrength, 4f), Number("-canopySkyFloor", DefaultSkyFloor, 1f));
        }

        /// <summary>
        /// The black texture is bound first, so the shader reads an empty field whenever the sky
        /// light ends up off.
        /// </summary>
        void BuildSky() {
            var (strength, floor) = SkyRequested();
            skyStrength = strength;
            skyFloor = floor;
            Shader.SetGlobalVector(SkyBoundsId, bounds);
            Shader.SetGlobalTexture(SkyId, Texture2D.blackTexture);
            if (skyStrength <= 0f) {
                ApplySkyParams();
                Debug.Log("Canopy sky light: off (-canopySky).");
                return;
            }
            // RGHalf is preferred and ARGBHalf is the fallback; LogSkyField reads two or four
            // channels per pixel to match.
            var format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf)
                ? RenderTextureFormat.RGHalf
                : SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
                    ? RenderTextureFormat.ARGBHalf : (RenderTextureFormat?)null;
            if (format == null) {
                skyStrength = 0f;
                ApplySkyParams();
                Debug.LogWarning("Canopy sky light: off, this GPU has no half-float render texture.");
                return;
            }
            // About one texel per SkyTexelMetres, rounded up to a multiple of 64 and kept between
            // SkyMinSize and SkyMaxSize; past that the texel grows and the blur keeps SkyMaxTaps.
            int size = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(bounds.z, bounds.w) / 2f / MaskMargin) * 64, SkyMinSize, SkyMaxSize);
            sky = Target("Canopy sky field");
            skyBlur = Target("Canopy sky blur");
            // A rectangle that is not square gives different texel sizes on the two axes, so each
            // axis gets its own blur step.
            float texelX = bounds.z / size;
            float texelZ = bounds.w / size;
            // The field draw is given the coarser of the two texel sizes.
            material.SetFloat(SkyTexelId, Mathf.Max(texelX, texelZ));
            skyStepX = Step(new Vector2(1f / size, 0f), texelX);
            skyStepZ = Step(new Vector2(0f, 1f / size), texelZ);
            skyCommands = new CommandBuffer { name = "Canopy sky field" };
            // The field is bound globally at once, before its first draw.
            Shader.SetGlobalTexture(SkyId, sky);
            ApplySkyParams();
            Debug.Log($"Canopy sky light: a {size} × {size} field ({texelX:0.0} × {texelZ:0.0} m texels), " +
                $"strength {skyStrength:0.##}, floor {skyFloor:0.##} (-canopySky off turns it off).");

            // The size and format come from the enclosing method; the texture is linear, has no
            // depth buffer and clamps at its edges.
            RenderTexture Target(string name) {
                var texture = new RenderTexture(size, size, 0, format.Value, RenderTextureReadWrite.Linear) {
                    name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                };
                texture.Create();
                return texture;
            }

            // A Gaussian over about SkyBlurMetres in this axis's texels, cut at three times that
            // radius and at SkyMaxTaps taps.
            Vector4 Step(Vector2 texelUv, float texel) {
                // A 100 m site has 256 texels of about 0.39 m, so the radius is about 10 texels, 3
                // × radius gives 31, and SkyMaxTaps cuts that to 24.
                float radius = SkyBlurMetres / texel;
                int taps = Mathf.Min(SkyMaxTaps, Mathf.CeilToInt(3f * radius));
                return new Vector4(texelUv.x, texelUv.y, taps, 1f / (2f * radius * radius));
            }
        }

        /// <summary>
        /// Called from BuildSky and from every UpdateSky, so the strength follows SkyOff and
        /// whether the field exists, frame by frame.
        /// </summary>
        void ApplySkyParams() {
            // Strength (none while the field is off), floor, a fixed 1/32 and the crown depth.
            Shader.SetGlobalVector(SkyParamsId, new Vector4(
                sky != null && !SkyOff ? skyStrength : 0f, skyFloor, 1f / 32f, SkyCrownDepth));
        }

        // The sky field is grid-aligned, so it is redrawn only when the canopies change -- and,
        // while a fresh tree's height/spread ease runs, every SkyRedrawSeconds, since the sky loss
        // must track the same ease the circles do; a settled rebuild then stops the redraws.
        bool skyDirty = true;
        /// <summary>
        /// A start of -1 never equals a real blend, so the first call always draws.
        /// </summary>
        float skyBlend = -1f, skyDrawnAt = -10f;
        void UpdateSky(float blend) {
            if (sky == null)
                return;
            ApplySkyParams();
            // A render texture can lose its contents; both targets are recreated and the field is
            // marked for a redraw.
            if (!sky.IsCreated() || !skyBlur.IsCreated()) {
                sky.Create();
                skyBlur.Create();
                skyDirty = true;
            }
            // A draw is skipped when the blend is unchanged, or while easing it was drawn under
            // 0.1 s ago. Blend 0.4 drawn 0.05 s earlier is skipped, but reaching 1 after 0.97
            // always draws, since the ease test needs blend < 1.
            if (!skyDirty && !SkyDrawEveryFrame
                && (blend == skyBlend || (blend < 1f && Time.time - skyDrawnAt < SkyRedrawSeconds)))
                return;
            // The field draw and Render share the material, so each sets its own blend before
            // drawing.
            material.SetFloat(BlendId, blend);
            var commands = skyCommands;
            commands.Clear();
            commands.SetRenderTarget(sky);
            // Cleared to zero, so texels no crown reaches carry no sky loss.
            commands.ClearRenderTarget(false, true, Color.clear);
            if (trees.vertexCount > 0)     // a world's mesh lands a frame late
                commands.DrawMesh(trees, Matrix4x4.identity, material, 0, SkyPass);
            // A separable blur: the horizontal pass reads sky into skyBlur, and the vertical pass
            // reads skyBlur back into sky, so the result lands in the texture bound as _CanopySky.
            commands.SetGlobalTexture(SkySourceId, sky);
            commands.SetGlobalVector(SkyStepId, skyStepX);
            commands.SetRenderTarget(skyBlur);
            commands.DrawMesh(quad, Matrix4x4.identity, material, 0, SkyBlurPass);
            commands.SetGlobalTexture(SkySourceId, skyBlur);
            commands.SetGlobalVector(SkyStepId, skyStepZ);
            commands.SetRenderTarget(sky);
            commands.DrawMesh(quad, Matrix4x4.identity, material, 0, SkyBlurPass);
            // The commands run immediately rather than at a camera event.
            Graphics.ExecuteCommandBuffer(commands);
            skyDirty = false;
            skyBlend = blend;
            skyDrawnAt = Time.time;
            SkyRedraws++;
            // Only a settled field is summarised; each footprint is four vertices, which gives the
            // crown count.
            if (Trace && blend >= 1f)
                LogSkyField(trees.vertexCount / 4);
        }

        // With -canopyTrace a settled field is read back and summarised: how much of it lies under
        // crowns, the crown layers' quantiles there, and how much of it sees under half the sky.
        void LogSkyField(int crowns) {
            // The readback holds every channel per pixel; only the first is examined.
            int channels = sky.format == RenderTextureFormat.RGHalf ? 2 : 4;
            // Captured now because the readback callback runs on a later frame.
            float strength = skyStrength;
            AsyncGPUReadback.Request(sky, 0, request => {
                if (request.hasError) {
                    Debug.LogWarning("Canopy sky: the field could not be read back.");
                    return;
                }
                var ramp = request.GetData<ushort>(0);
                var layers = new List<float>();
                int covered = 0, total = ramp.Length / channels;
                for (int i = 0; i < total; i++) {
                    float head = Mathf.HalfToFloat(ramp[i * channels]);
                    // Pixels with a first channel under 0.02 are treated as beyond every crown and
                    // stay out of both counts.
                    if (head < 0.02f)
                        continue;        // a pixel no drawn crown reaches
                    layers.Add(head);
                    // A pixel counts as covered when exp(-strength × value) < 0.5, that is when
                    // the value exceeds ln 2 / strength, about 0.43 at the default strength of
                    // 1.6.
                    if (Mathf.Exp(-strength * head) < 0.5f)
                        covered++;
                }
                layers.Sort();
                float Quantile(float share) {   // the share-th quantile of the crown layers
                    // With 10 layers, share 0.9 reads index 9 and share 1 is clamped to index 9 as
                    // well.
                    return layers.Count == 0 ? 0f : layers[Mathf.Min(layers.Count - 1, (int)(share * layers.Count))];
                }
                Debug.Log($"Canopy sky: field drawn with {crowns} crowns ({SkyRedraws} draws so far); " +
                    $"{layers.Count * 100f / total:0.0} % of it under trees, " +
                    $"crown layers there p50 {Quantile(0.5f):0.00}, p90 {Quantile(0.9f):0.00}, max {Quantile(1f):0.00}; " +
                    $"{covered * 100f / total:0.00} % of it sees under half the sky.");
            });
        }

        // The drawn plants and the mapped canopies, signed together; a changed signature starts a
        // rebuild, or waits for the running one.
        void Refresh() {
            // Without cells there is no index and no plants, and the hash starts from the empty
            // basis.
            var cells = Torlavex.Net.WorldCells.Of(view.World);
            var index = cells == null ? null : view.Ecology.Index(cells);
            // Prefers the prepared result. Otherwise it reads on the main thread, where Footprint
            // never gives up, so the read returns a list.
            var plants = index == null ? null : prepared.TryGetValue(index, out var ready) ? ready : ReadPlants(index, mainThread: true);
            var mapped = new List<(string Id, Vector2 Position, float Seed, Vector4 Shape)>();
            // A copy of the plants' hash: folding the mapped canopies in below leaves the stored
            // PlantFootprints untouched.
            ulong hash = plants != null ? plants.Hash : FnvStart;
            foreach (var footprint in canopies?.VisibleFootprints() ?? Enumerable.Empty<MappedCanopies.Footprint>()) {
                // The prefix keeps mapped ids apart from plant ids in both the hash and the ease
                // records.
                string id = "mapped:" + footprint.Id;
                var shape = Shape(footprint.Species, footprint.Radius, footprint.Height);
                mapped.Add((id, new Vector2(footprint.X, footprint.Z), Seed(id), shape));
                hash = MixFootprint(hash, id, new Vector2(footprint.X, footprint.Z), shape);
            }
            // An unchanged signature leaves the running or finished mesh as it is.
            if (signature == hash)
                return;
            signature = hash;
            var list = plants?.List ?? NoTrees;
            // The signature is stored before deferring, so the same content arriving again is not
            // queued twice. A newer list overwrites the waiting one, and only the newest survives.
            if (rebuild != null) {
                waiting = (list, mapped);
                RebuildsDeferred++;
                return;
            }
            StartRebuild(list, mapped);
        }

        void StartRebuild(List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> plants,
                          List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> mapped) {
            // The spare buffers pass to the new job and are cleared from spare, so two jobs never
            // share lists.
            rebuild = Rebuild.Start(spare, plants, mapped, BlendAmount());
            rebuildFrames = 0;
            spare = null;
            RebuildsStarted++;
            if (Trace)
                Debug.Log("Canopy shadows: a rebuild started with " + rebuild.Count +
                    " footprints; " + RebuildsDeferred + " newer footprint lists waited so far.");
        }

        void Recycle(Rebuild job) {
            // Drops the footprint lists so a parked job does not keep them alive.
            job.Plants = job.Mapped = null;
            spare = job;
        }

        /// <summary>
        /// Read once per run, when the class is first initialised.
        /// </summary>
        static readonly bool Trace = LaunchArguments.Has("-canopyTrace");

        // Advances a slice of the current rebuild: footprints whose shadow cannot reach the mask are
        // skipped, the rest add one quad each, and the slice gives up past its time budget.
        void ContinueRebuild() {
            if (rebuild == null)
                return;
            var job = rebuild;
            // The budget in Stopwatch ticks: at 10 MHz, 0.8 ms is 8000 ticks.
            long deadline = System.Diagnostics.Stopwatch.GetTimestamp() + (long)(RebuildSliceMs * 0.001 * System.Diagnostics.Stopwatch.Frequency);
            rebuildFrames++;
            while (job.Next < job.Count) {
                var (tree, footprint, seed, shape) = job[job.Next++];
                // A crown of radius 3 and height 5 reaches 3 × 1.45 + 5 × 3 + 1 = 20.35 m, and
                // that padded square is tested against the mask rectangle.
                float extent = shape.x * 1.45f + shape.y * 3f + 1f;   // the shader's own shadow reach
                bool overlaps = !(footprint.x + extent < bounds.x || footprint.x - extent > bounds.x + bounds.z ||
                    footprint.y + extent < bounds.y || footprint.y - extent > bounds.y + bounds.w);
                if (overlaps) {
                    Vector4 prev;
                    // An existing record is eased to the job's start blend: radius 2 going to 3 at
                    // blend 0.5 starts from 2.5.
                    if (records.TryGetValue(tree, out var record))
                        prev = Vector4.Lerp(record.Shape, record.Target, job.Blend);
                    else
                        prev = shape;          // a new tree starts where it stands, no ease
                    // Keyed by id, so a later footprint with the same id replaces an earlier one.
                    // Footprints outside the mask write no record, and their old records are
                    // dropped at the swap.
                    job.Updated[tree] = (prev, shape);
                    int index = job.Vertices.Count;
                    // Four zero vertices per footprint; Corners in uv 0 tells the shader which
                    // corner each one is.
                    foreach (var corner in Corners) {
                        job.Vertices.Add(Vector3.zero);
                        job.Uv.Add(corner);
                        job.Tree.Add(new Vector4(footprint.x, footprint.y, seed, 0f));
                        job.Shapes.Add(shape);
                        job.Previous.Add(prev);
                    }
                    // Two triangles, 0-1-2 and 0-2-3, follow the order of Corners.
                    job.Triangles.Add(index);
                    job.Triangles.Add(index + 1);
                    job.Triangles.Add(index + 2);
                    job.Triangles.Add(index);
                    job.Triangles.Add(index + 2);
                    job.Triangles.Add(index + 3);
                }
                // The clock is read only when Next is a multiple of 64, so the loop resumes at
                // Next on the next frame.
                if ((job.Next & 63) == 0 && System.Diagnostics.Stopwatch.GetTimestamp() > deadline)
                    return;
            }
            rebuild = null;
            RebuildsFinished++;
            // The new records become what the next ease starts from, and the mesh is written once.
            if (Trace)
                Debug.Log("Canopy shadows: a rebuild finished with " + job.Count +
                    " footprints after " + rebuildFrames + " frames.");
            (records, job.Updated) = (job.Updated, records);
            Recycle(job);
            // The mesh changes only here, in one write after all slices ran, so a partly built
            // list is never drawn.
            trees.Clear();
            trees.SetVertices(job.Vertices);
            trees.SetUVs(0, job.Uv);
            trees.SetUVs(1, job.Tree);
            trees.SetUVs(2, job.Shapes);
            trees.SetUVs(3, job.Previous);
            trees.SetTriangles(job.Triangles, 0);
            trees.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000f);
            blending = false;
            // Vector4 inequality is approximate in Unity, so shapes that differ only by rounding
            // do not start an ease.
            foreach (var record in records.Values)
                if (record.Shape != record.Target) {
                    blending = true;
                    break;
                }
            // Restarting the clock makes BlendAmount run from 0 again, easing each quad from
            // Previous toward its shape.
            blendStarted = Time.time;
            dirty = true;
            skyDirty = true;
            // The waiting list starts right away, reusing the buffers Recycle just parked.
            if (waiting is { } next) {
                waiting = null;
                StartRebuild(next.Plants, next.Mapped);
            }
        }

        /// <summary>
        /// A smoothstep over GrowthBlendSeconds: 0.75 s in gives t 0.5 and 0.5, while 0.3 s in
        /// gives t 0.2 and about 0.104.
        /// </summary>
        float BlendAmount() {
            float t = Mathf.Clamp01((Time.time - blendStarted) / GrowthBlendSeconds);
            return t * t * (3f - 2f * t);
        }

        void LateUpdate() {
            using var perf = PerfMarkers.CanopyShadows.Auto();
            var stamp = Torlavex.Net.WorldStamp.Of(view.World);
            // Refresh runs only when the world's stamp moves; slices and redraws below run every
            // frame.
            if (stamp != refreshedStamp) {
                refreshedStamp = stamp;
                Refresh();
            }
            ContinueRebuild();
            float daylight = lighting != null ? lighting.Daylight : 1f;
            // The shadow strength scales with daylight, up to 0.42.
            float strength = 0.42f * daylight;
            Shader.SetGlobalFloat(StrengthId, strength);
            // Without lighting a fixed sun stands in, giving a projection of (0, -0.22): shadows
            // fall about 0.22 m per metre of height toward -z.
            Vector3 sun = lighting != null ? lighting.SunPosition : new Vector3(0f, 1350f, 300f);
            // The height floor of 350 bounds the projection: a sun at (700, 200, 0) counts as 350
            // high and gives (-2, 0), two metres of shadow per metre of height.
            float height = Mathf.Max(350f, sun.y);
            var projection = new Vector2(-sun.x / height, -sun.z / height);
            float renderBlend = blending ? BlendAmount() : 1f;
            // The sky field is updated before the strength check, so it keeps following the
            // canopies even when the mask is not redrawn.
            UpdateSky(renderBlend);
            // At zero strength, or with nothing changed, the mask keeps its last content and is
            // not redrawn.
            if (strength <= 0f || (!dirty && projection == lastProjection && Mathf.Approximately(renderBlend, lastBlend)))
                return;
            Render(projection, renderBlend);
            lastProjection = projection;
            lastBlend = renderBlend;
            dirty = false;
        }

        void Render(Vector2 projection, float blend) {
            material.SetVector(ProjectionId, projection);
            material.SetFloat(BlendId, blend);
            commands.Clear();
            commands.SetRenderTarget(mask);
            // The mask is cleared to zero before the trees and roofs are drawn into it.
            commands.ClearRenderTarget(false, true, Color.black);
            // The quads' vertices all sit at the origin; the shader places each from its uv channels.
            if (trees.vertexCount > 0)     // a world's mesh lands a frame late
                commands.DrawMesh(trees, Matrix4x4.identity, material, 0, 0);
            // Roofs: one projected convex hull per property-block draw. Scratch arrays are reused;
            // a hull is packed two points per vector, at most 128 points.
            var packed = renderPacked;
            var projected = renderProjected;
            foreach (var (points, heights, block) in buildings) {
                // Each point moves by projection × its own height, so base points stay put and
                // roof points slide along the sun.
                projected.Clear();
                for (int i = 0; i < points.Length; i++)
                    projected.Add(points[i] + projection * heights[i]);
                // Hull sorts projected in place and writes into the reused renderHull.
                var hull = Hull(projected, renderHull);
                if (hull.Count < 3)
                    continue;
                // Cleared so points left by a larger earlier hull cannot leak into this one.
                Array.Clear(packed, 0, packed.Length);
                // Even indices fill xy and odd ones zw: point 5 lands in packed[2].zw.
                for (int i = 0; i < hull.Count && i < 128; i++) {
                    if ((i & 1) == 0) {
                        packed[i >> 1].x = hull[i].x;
                        packed[i >> 1].y = hull[i].y;
                    } else {
                        packed[i >> 1].z = hull[i].x;
                        packed[i >> 1].w = hull[i].y;
                    }
                }
                block.SetVectorArray(PointsId, packed);
                block.SetInt(PointCountId, Mathf.Min(hull.Count, 128));
                // The quad is drawn over the hull's box padded by 2 m on every side.
                float minX = hull[0].x, minZ = hull[0].y, maxX = hull[0].x, maxZ = hull[0].y;
                foreach (var p in hull) {
                    minX = Mathf.Min(minX, p.x);
                    minZ = Mathf.Min(minZ, p.y);
                    maxX = Mathf.Max(maxX, p.x);
                    maxZ = Mathf.Max(maxZ, p.y);
                }
                block.SetVector(ExtentId, new Vector4(minX - 2f, minZ - 2f, maxX + 2f, maxZ + 2f));
                // Pass 1 with this roof's block, so every roof keeps its own points within one
                // buffer.
                commands.DrawMesh(quad, Matrix4x4.identity, material, 0, 1, block);
            }
            Graphics.ExecuteCommandBuffer(commands);
        }

        /// <summary>
        /// Filled once in Build; roof sources never change afterwards.
        /// </summary>
        readonly List<(Vector2[], float[], MaterialPropertyBlock)> buildings = new List<(Vector2[], float[], MaterialPropertyBlock)>();
        /// <summary>
        /// 64 vectors hold the 128 points one roof draw can carry.
        /// </summary>
        Vector4[] renderPacked = new Vector4[64];
        List<Vector2> renderProjected = new List<Vector2>(), renderHull = new List<Vector2>();

        // Footprint outlines: every corner casts from its roof height and, unless the structure is
        // a solar panel or a pavilion, from its base too; a tank casts from its height itself, the
        // rest slightly above it, and a four-cornered hip roof adds its ridge over the centre.
        static (Vector2[] Points, float[] Heights)? BuildingSource(SiteData.Structure feature) {
            var footprint = feature.footprint;
            // 63 corners at most, each with a base and a roof point plus a possible ridge, give at
            // most 127 points, within the 128 a draw can pack.
            if (footprint == null || footprint.Count < 3 || footprint.Count > 63)
                return null;
            var points = new List<Vector2>();
            var heights = new List<float>();
            // solar panels and pavilions cast only their roof
            bool hull = feature.kind == "solar" || feature.kind == "pavilion";
            foreach (var point in footprint) {
                if (!hull) {
                    points.Add(new Vector2(point.x, point.z));   // the base, so the shadow reaches the wall's foot
                    heights.Add(0f);
                }
                points.Add(new Vector2(point.x, point.z));
                // Tanks cast from their stated height; other kinds add 0.04 m.
                heights.Add(feature.heightMeters + (feature.kind == "tank" ? 0f : 0.04f));
            }
            // The ridge point sits 1.5 m above the roof over the centre and only on four-cornered
            // hip roofs.
            if (feature.kind == "hip-roof" && footprint.Count == 4) {
                points.Add(new Vector2(feature.center.x, feature.center.z));
                heights.Add(feature.heightMeters + 1.5f);
            }
            return (points.ToArray(), heights.ToArray());
        }

        /// <summary>
        /// Allocates a fresh output list on every call.
        /// </summary>
        static List<Vector2> Hull(List<Vector2> points) {
            return Hull(points, new List<Vector2>());
        }

        // Monotone chain into a scratch list that is reused across draws.
        static List<Vector2> Hull(List<Vector2> points, List<Vector2> hull) {
            float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
            // Sorts the caller's list in place.
            points.Sort(ByXThenY);
            hull.Clear();
            foreach (var p in points) {
                // A cross product of zero or less removes the last point, so collinear points are
                // dropped and the hull runs counter-clockwise in the x–z plane.
                while (hull.Count > 1 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // The upper chain may pop back only to the end of the lower chain.
            int lower = hull.Count;
            for (int i = points.Count - 2; i >= 0; i--) {
                while (hull.Count > lower && Cross(hull[hull.Count - 2], hull[hull.Count - 1], points[i]) <= 0f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(points[i]);
            }
            // The last point repeats the first and is removed. Degenerate input, such as all
            // points equal, leaves fewer than three points, which Render skips.
            if (hull.Count > 1)
                hull.RemoveAt(hull.Count - 1);
            return hull;
        }

        static readonly Comparison<Vector2> ByXThenY = (a, b) =>
            a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);

        // Per species, the two factors a canopy's height is scaled by in its footprint's shape.
        static readonly Dictionary<string, (float R, float H)> Shapes =
            new Dictionary<string, (float, float)> { { "wiliwili", (0.43f, 0.035f) }, { "koaia", (0.42f, 0.024f) }, { "aalii", (0.16f, 0.018f) }, { "kiawe", (0.28f, 0.03f) } };
        /// <summary>
        /// One shared empty list stands for no plants; rebuilds only read it.
        /// </summary>
        static readonly List<(string Id, Vector2 Position, float Seed, Vector4 Shape)> NoTrees =
            new List<(string, Vector2, float, Vector4)>();
        /// <summary>
        /// Corner order matches the triangle order in ContinueRebuild.
        /// </summary>
        static readonly Vector2[] Corners = { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };

        // The crown radius a footprint draws with: the recorded radius for the pose where there is
        // one, half the mature spread scaled otherwise, never under DefaultSkyFloor.
        public static float CrownRadius(float[] drawn, int pose, float matureSpread, float scale) {
            // With no recorded radii, a spread of 8 at scale 0.5 gives 2; a pose outside the
            // recorded range is clamped to the nearest entry.
            return Mathf.Max(DefaultSkyFloor, drawn != null
                ? drawn[Mathf.Clamp(pose, 0, drawn.Length - 1)]
                : matureSpread * 0.5f * scale);
        }

        // A proportional scale eased in between pose 1 and pose 2.
        static float ProportionalScale(float scale, float pose) {
            // Pose 1 or less gives 1, pose 2 or more gives the full scale, and a scale of 2 at
            // pose 1.5 gives 1.5.
            float u = Mathf.Clamp01(pose - 1f);
            return 1f + (scale - 1f) * u * u * (3f - 2f * u);
        }

        // Reads a snapshot's plants off the main thread and keeps their footprints by plant index.
        void PrepareWorld(Newtonsoft.Json.Linq.JObject world) {
            // A snapshot without cells is skipped.
            var cell = Torlavex.Net.WorldCells.Of(world);
            if (cell == null)
                return;
            var index = view.Ecology.Index(cell);
            // Each index is read at most once; GetValue keeps an entry another caller already
            // added instead of throwing as Add would.
            if (!prepared.TryGetValue(index, out _)) {
                var computed = ReadPlants(index, mainThread: false);
                // A null read stores nothing, and Refresh then reads on the main thread.
                if (computed != null)
                    prepared.GetValue(index, key => computed);
            }
        }

        bool Draws(PlantIndex.Plant plant) {
            // Only trees that have a cell and are not pre-existing cast shadows.
            return plant.Cell != null && plant.Tree && !plant.PreExisting;
        }

        // The drawn plants' footprints. An index on the last one's base reads only its added plants
        // and drops its removed ones; any other index is read whole, reusing cached footprints. Off
        // the main thread a plant whose heights are not known yet gives up with null.
        PlantFootprints ReadPlants(PlantIndex index, bool mainThread) {
            // Both paths return null before touching footprintCache, so a read that gives up
            // leaves the cache as it was.
            lock (footprintGate) {
                bool contentChanged = false;
                if (footprintIndex != null && index.Base == footprintIndex && lastFootprints != null) {
                    // Incremental: an identical footprint value neither changes content nor the signature.
                    var inBounds = new List<(PlantIndex.Plant Plant, (string Id, Vector2 Position, float Seed, Vector4 Shape) Footprint)>();
                    foreach (var plant in index.Added) {
                        if (!Draws(plant))
                            continue;
                        if (Footprint(plant, mainThread) is not { } footprint)
                            return null;
                        inBounds.Add((plant, footprint));
                    }
                    // Removed footprints are kept by id, so a plant removed and added again with
                    // an equal footprint counts as unchanged.
                    var removedByHeader = new Dictionary<string, (string Id, Vector2 Position, float Seed, Vector4 Shape)>();
                    foreach (var plant in index.Removed)
                        if (footprintCache.TryGetValue(plant, out var footprint)) {
                            footprintCache.Remove(plant);
                            removedByHeader[footprint.Id] = footprint;
                        }
                    foreach (var (plant, footprint) in inBounds) {
                        footprintCache[plant] = footprint;
                        // Equal id, position, seed and shape means no change; anything else marks
                        // the content changed.
                        if (removedByHeader.Remove(footprint.Id, out var same) && same.Equals(footprint))
                            continue;
                        contentChanged = true;
                    }
                    // A removal with no matching addition also changes the content.
                    if (removedByHeader.Count > 0)
                        contentChanged = true;
                }
                else {
                    // First time, or a new base: read every drawn plant, reusing cached footprints;
                    // the content then counts as changed.
                    var newLocalMax = new Dictionary<PlantIndex.Plant, (string, Vector2, float, Vector4)>();
                    // Cached footprints are reused, and only plants missing from the cache are
                    // computed.
                    foreach (var plant in index.Plants)
                        if (Draws(plant)) {
                            if (!footprintCache.TryGetValue(plant, out var footprint)) {
                                if (Footprint(plant, mainThread) is not { } read)
                                    return null;
                                footprint = read;
                            }
                            newLocalMax[plant] = footprint;
                        }
                    // The cache is replaced whole, dropping plants that are absent from this
                    // index.
                    footprintCache.Clear();
                    foreach (var kvp in newLocalMax)
                        footprintCache[kvp.Key] = kvp.Value;
                    contentChanged = true;
                }
                footprintIndex = index;
                // The list is rebuilt in index.Plants order. When nothing changed, the same
                // instance comes back with the same Hash.
                if (contentChanged || lastFootprints == null) {
                    var rebuilt = new PlantFootprints();
                    rebuilt.List.Capacity = footprintCache.Count;
                    foreach (var plant in index.Plants)
                        if (footprintCache.TryGetValue(plant, out var footprint)) {
                            rebuilt.List.Add(footprint);
                            rebuilt.Hash = MixFootprint(rebuilt.Hash, footprint.Id, footprint.Position, footprint.Shape);
                        }
                    lastFootprints = rebuilt;
                }
                return lastFootprints;
            }
        }

        // A plant's footprint: its grown height and crown from the recorded heights and radii where
        // known, from the mature size otherwise, scaled by its proportional scale when it has one.
        (string Id, Vector2 Position, float Seed, Vector4 Shape)? Footprint(PlantIndex.Plant plant, bool mainThread) {
            var species = plant.Species;
            var name = plant.Id ?? plant.Hex;
            // Growth 1 gives u 0 and growth 5 gives 1; growth 3 gives u 0.5, h 0.56 and pose 2.
            float u = Mathf.Clamp01((plant.Growth - 1) / 4f);
            float h = Mathf.Lerp(0.12f, 1f, u);
            int pose = Mathf.RoundToInt(u * 4f);
            // Known heights are needed off the main thread; on it, authored heights stand in for
            // them.
            if (!view.TryKnownHeights(species, out var measured)) {
                if (!mainThread)
                    return null;                   // heights not known yet off the main thread
                measured = view.AuthoredHeights(species);
            }
            // The proportional scale eases in over poses 1 to 2 through ProportionalScale.
            float? scale = plant.ProportionalScale.HasValue
                ? ProportionalScale(plant.ProportionalScale.Value, u * 4f) : (float?)null;
            // With a scale, the recorded or mature height is multiplied by it. Without one, a
            // recorded height is multiplied by HeightFactor from pose 2 up, and a mature height
            // only by h.
            float top = scale.HasValue
                ? (measured != null ? measured[pose] : view.MatureHeight(species) * h) * scale.Value
                : measured != null
                    ? measured[pose] * (pose > 1 ? plant.HeightFactor ?? 1f : 1f)
                    : view.MatureHeight(species) * h;
            // The crown radius is scaled by h only when no radii are recorded, then by the
            // proportional scale.
            float structural = CrownRadius(view.KnownCrownRadii(species), pose, view.MatureSpread(species), h) * (scale ?? 1f);
            return (name, new Vector2(plant.WorldX, plant.WorldZ), Seed(name),
                Shape(species, structural, top, scale ?? 1f));
        }

        static float Seed(string id) {
            // Deterministic per plant: an FNV-1a hash of its id turned into an angle.
            uint h = 2166136261u;
            // 32-bit FNV-1a over the id's UTF-16 characters, mapped to an angle from 0 to 2π.
            foreach (char c in id) h = (h ^ c) * 16777619u;
            return (h / 4294967295f) * Mathf.PI * 2f;
        }

        static Vector4 Shape(string species, float radius, float height, float proportionalScale = 1f) {
            var shape = Shapes.TryGetValue(species ?? "", out var measured) ? measured : (R: 0.4f, H: 0.025f);
            // The shape holds radius, height, height × R and the larger of 0.035 × scale and
            // height × H: a wiliwili 5 m high gives z 2.15 and w 0.175.
            return new Vector4(radius, height, height * shape.R, Mathf.Max(0.035f * proportionalScale, height * shape.H));
        }

        static ulong Mix(ulong hash, long value) {
            // One FNV-1a step with the 64-bit prime; a negative value is mixed as its
            // two's-complement bits.
            return (hash ^ (ulong)value) * 1099511628211UL;
        }

        // FNV-1a over the id's characters and the rounded position and size.
        static ulong MixFootprint(ulong hash, string id, Vector2 position, Vector4 shape) {
            foreach (char c in id)
                hash = Mix(hash, c);
            // Positions are rounded to centimetres and radius and height to millimetres, so
            // smaller moves leave the signature unchanged; the shape's z and w are not signed.
            hash = Mix(hash, Mathf.RoundToInt(position.x * 100f));
            hash = Mix(hash, Mathf.RoundToInt(position.y * 100f));
            hash = Mix(hash, Mathf.RoundToInt(shape.x * 1000f));
            return Mix(hash, Mathf.RoundToInt(shape.y * 1000f));
        }

        void OnDestroy() {
            // Removes the same delegate instance Attach registered.
            if (prepareStep != null)
                Torlavex.Net.SnapshotPreparation.Remove(prepareStep);
            if (mask != null) {
                mask.Release();
                Destroy(mask);
            }
            commands?.Release();
            if (material != null)
                Destroy(material);
            if (trees != null)
                Destroy(trees);
            if (quad != null)
                Destroy(quad);
            // The globals are reset so the shader sees no canopy shadow or sky loss once this
            // component is gone.
            Shader.SetGlobalFloat(StrengthId, 0f);
            if (sky != null) {
                sky.Release();
                Destroy(sky);
            }
            if (skyBlur != null) {
                skyBlur.Release();
                Destroy(skyBlur);
            }
            skyCommands?.Release();
            Shader.SetGlobalVector(SkyParamsId, Vector4.zero);
            Shader.SetGlobalFloat(SkyShowId, 0f);
            Shader.SetGlobalTexture(SkyId, Texture2D.blackTexture);
        }
    }
}
