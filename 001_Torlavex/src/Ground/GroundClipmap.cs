/*
 * Bakes the ground shader's output for the terrain around the main camera into texture arrays with
 * one slice per level, and tells the shaders which tiles hold current data. Attach finds the field
 * meshes, and Build allocates the albedo, cover and layers arrays. Each LateUpdate re-centres
 * every level slightly ahead of the camera's motion and queues tiles whose slot is empty or holds
 * another tile. It then bakes the nearest of them within a per-frame budget through one command
 * buffer. Publish runs every frame and packs each level's placement and a per-tile valid bitmask
 * into global shader arrays. A static instance lets the On switch republish, and Invalidate forces
 * a full rebake on the next frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Torlavex.Ground
{
    // The terrain's close shell: every ground texel baked once, for tiles the viewer reaches.
    //
    // Levels are aligned stacks of square tile textures, tile k of a level spanning
    // [k * TileTexels * texel, (k + 1) * TileTexels * texel) meters.
    public sealed class GroundClipmap : MonoBehaviour
    {
        /// <summary>
        /// A slot's viewport is TileTexels square, placed at column * TileTexels, row * TileTexels
        /// inside its level's slice.
        /// </summary>
        public const int TileTexels = 64;

        public const int TilesPerFrame = 8;

        // The loading screen draws nearly nothing else, so its queue is much deeper than the refresh trickle.
        public const int LoadingTilesPerFrame = 96;

        public const float PrefetchSeconds = 0.5f;

        /// <summary>
        /// Meters per texel for each level, finest first; with 64-texel tiles and 16 tiles per
        /// axis, the desktop levels cover 51.2, 204.8 and 819.2 meters a side.
        /// </summary>
        private static readonly float[] DesktopTexels = { 0.05f, 0.20f, 0.80f };

        /// <summary>
        /// With 8 tiles per axis these give 6.4 m and 25.6 m tiles and regions of 51.2 m and 204.8
        /// m.
        /// </summary>
        private static readonly float[] MobileTexels = { 0.10f, 0.40f };

        public static int Resolution => QualityTier.Mobile ? 512 : 1024;
        /// <summary>
        /// 16 tiles per axis on desktop (1024 / 64), 8 on mobile.
        /// </summary>
        public static int TilesPerAxis => Resolution / TileTexels;
        public static float[] TexelMeters => QualityTier.Mobile ? MobileTexels : DesktopTexels;

        // -groundClipmap: on (default), off; debug marks the baked level in the feature's own debug view.
        public static bool Enabled = LaunchArguments.Value("-groundClipmap") != "off";
        private static readonly bool Debugging = LaunchArguments.Value("-groundClipmap") == "debug";

        private static readonly int AlbedoId = Shader.PropertyToID("_GroundClipmapAlbedo");
        private static readonly int LevelsId = Shader.PropertyToID("_GroundClipmapLevel");
        private static readonly int ValidId = Shader.PropertyToID("_GroundClipmapValid");
        private static bool on = true;
        private static readonly int OnId = Shader.PropertyToID("_GroundClipmapOn");
        private static readonly int CountId = Shader.PropertyToID("_GroundClipmapCount");
        private static readonly int BakeMatrixId = Shader.PropertyToID("_GroundClipmapBakeMatrix");
        private static readonly int TilesId = Shader.PropertyToID("_GroundClipmapTiles");
        private static readonly int ResolutionId = Shader.PropertyToID("_GroundClipmapResolution");
        private static readonly int CoverId = Shader.PropertyToID("_GroundClipmapCover");
        private static readonly int LayersId = Shader.PropertyToID("_GroundClipmapLayers");
        private static readonly int BakeFootprintId = Shader.PropertyToID("_GroundClipmapBakeFootprint");

        // A change of what the bake computes calls Invalidate; the next frame drops every baked tile.
        public static int InputsVersion { get; private set; }

        /// <summary>
        /// This only bumps the version; LateUpdate compares it with bakedVersion and clears every
        /// SlotBaked flag when they differ.
        /// </summary>
        public static void Invalidate() => InputsVersion++;

        public static bool On
        {
            get => on;
            set
            {
                on = value;
                // Republishes at once so the shaders see the switch before the next LateUpdate;
                // skipped while no built clipmap exists, since levels stays null when Build found
                // no bake pass.
                if (instance != null && instance.levels != null) instance.Publish();
            }
        }

        /// <summary>
        /// SlotTile records which world tile each atlas slot last received, and SlotBaked records
        /// whether that bake is finished; a slot counts only when both match the tile asked for.
        /// </summary>
        private sealed class Level
        {
            public float Texel;
            public float TileMeters => Texel * TileTexels;
            public Vector2Int[] SlotTile;
            public bool[] SlotBaked;
            /// <summary>
            /// A placeholder until the first LateUpdate sets the real origin; before then every
            /// SlotBaked is false, so Publish reports nothing valid.
            /// </summary>
            public Vector2Int Origin = new Vector2Int(int.MinValue, 0);
        }

        private Level[] levels;
        private RenderTexture albedo;
        private RenderTexture cover;
        private RenderTexture layers;
        private CommandBuffer commands;
        private readonly RenderTargetIdentifier[] targets = new RenderTargetIdentifier[3];
        private Camera viewer;
        private Vector3 lastEye;
        private bool hasLastEye;
        /// <summary>
        /// Mesh renderers under the site ground root; each is drawn with bakeMaterial whenever it
        /// overlaps a tile being baked.
        /// </summary>
        private readonly List<Renderer> field = new List<Renderer>();
        private Material bakeMaterial;
        private int bakePass = -1;

        // What the bake has been compiled against.
        private int bakedVersion = -1;
        /// <summary>
        /// Stale tiles queued this frame as (distance in tiles of their own level, level index,
        /// tile).
        /// </summary>
        private readonly List<(float, int, Vector2Int)> pending = new List<(float, int, Vector2Int)>();
        private bool wasLoading = true;

        // Tiles baked since the site loaded.
        public static long TilesBaked;

        // A log line every half minute.
        private float nextReport = 10f;

        /// <summary>
        /// Scratch space reused by Publish, holding one (texel, origin x, origin y, span) per
        /// level; sized for three desktop levels, so on mobile the last entry stays zero.
        /// </summary>
        private readonly Vector4[] levelData = new Vector4[3];
        /// <summary>
        /// Four Vector4s of valid-bit words per level.
        /// </summary>
        private readonly Vector4[] validBits = new Vector4[12];
        /// <summary>
        /// 16 words of 16 bits cover the 256 tiles of a 16-by-16 region; keeping each word to 16
        /// bits lets it pass through a float component without loss.
        /// </summary>
        private readonly int[] words = new int[16];

        public static GroundClipmap Attach(Transform worldRoot)
        {
            // Cleared first, so the shaders read the clipmap as off whenever Attach returns null.
            Shader.SetGlobalFloat(OnId, 0);
            if (!Enabled || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32)) return null;
            var root = worldRoot.Find("Site ground");
            if (root == null)
            {
                Debug.LogWarning("Ground clipmap: no site field to bake; off.");
                return null;
            }

            var clipmap = root.gameObject.AddComponent<GroundClipmap>();
            clipmap.Build(root);
            return clipmap;
        }

        private void Build(Transform fieldRoot)
        {
            // Set before the checks below, so On's setter can see this instance even if Build
            // returns early; the setter tests levels for that case.
            instance = this;
            foreach (var renderer in fieldRoot.GetComponentsInChildren<MeshRenderer>())
                field.Add(renderer);
            // Every field renderer is later drawn with the first renderer's shared material, using
            // its GroundClipmapBake pass.
            bakeMaterial = field.Count > 0 ? field[0].sharedMaterial : null;
            bakePass = bakeMaterial != null ? bakeMaterial.FindPass("GroundClipmapBake") : -1;
            if (bakePass < 0)
            {
                Debug.LogWarning("Ground clipmap: the ground shader has no bake pass; off.");
                // This stops LateUpdate, and levels stays null as well.
                enabled = false;
                return;
            }

            var texelMeters = TexelMeters;
            levels = new Level[texelMeters.Length];
            int tileCount = TilesPerAxis * TilesPerAxis;
            for (int level = 0; level < levels.Length; level++)
                levels[level] = new Level { Texel = texelMeters[level], SlotTile = new Vector2Int[tileCount], SlotBaked = new bool[tileCount] };

            // One array slice per level and no depth buffer (GraphicsFormat.None); only albedo is
            // 8-bit sRGB, and cover and layers switch to half floats below.
            var descriptor = new RenderTextureDescriptor(Resolution, Resolution,
                GraphicsFormat.R8G8B8A8_SRGB, GraphicsFormat.None)
            {
                dimension = TextureDimension.Tex2DArray, volumeDepth = levels.Length, useMipMap = false,
                msaaSamples = 1
            };
            // Repeat wrap fits the wrapped slot layout from SlotOf, in which a region can straddle
            // the atlas edge.
            albedo = new RenderTexture(descriptor) { name = "Ground clipmap albedo", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            albedo.Create();
            descriptor.graphicsFormat = GraphicsFormat.R16G16B16A16_SFloat;
            cover = new RenderTexture(descriptor) { name = "Ground clipmap cover", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            cover.Create();
            layers = new RenderTexture(descriptor) { name = "Ground clipmap layers", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            layers.Create();

            Shader.SetGlobalTexture(CoverId, cover);
            Shader.SetGlobalTexture(LayersId, layers);
            commands = new CommandBuffer { name = "Ground clipmap bake" };
            Shader.SetGlobalTexture(AlbedoId, albedo);
            Shader.SetGlobalFloat(CountId, levels.Length);
            // The size counts 20 bytes a texel (4 albedo, 8 cover, 8 layers): 1024² × 3 levels ×
            // 20 gives 60 MB on desktop, and 512² × 2 × 20 gives 10 MB on mobile.
            Debug.Log($"Ground clipmap: {levels.Length} levels of {Resolution}² texels ({string.Join(", ", System.Array.ConvertAll(texelMeters, t => $"{t * 100f:0} cm"))}), "
                + $"{(long)albedo.width * albedo.height * levels.Length * 20 / 1_048_576f:0} MB, {field.Count} field meshes.");
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
            // The shaders are told to stop sampling before the arrays are released.
            Shader.SetGlobalFloat(OnId, 0);
            // Objects this instance created must not outlive it.
            if (albedo != null) { albedo.Release(); Destroy(albedo); }
            if (cover != null) { cover.Release(); Destroy(cover); }
            if (layers != null) { layers.Release(); Destroy(layers); }
            commands?.Release();
        }

        /// <summary>
        /// Lowest tile of a tilesPerAxis-square region whose centre column holds center. For center
        /// x 10 m with 3.2 m tiles: floor(3.125) = 3, minus 8 gives -5, so the region spans tiles
        /// -5 to 10 and tile 3 sits at column 8.
        /// </summary>
        public static Vector2Int RegionOrigin(Vector2 center, float tileMeters, int tilesPerAxis) => new Vector2Int(
            Mathf.FloorToInt(center.x / tileMeters) - tilesPerAxis / 2,
            Mathf.FloorToInt(center.y / tileMeters) - tilesPerAxis / 2);

        /// <summary>
        /// Row-major slot for a tile, with both axes wrapped into 0..tilesPerAxis-1; the extra
        /// add-and-modulo is there because C# % keeps the sign for negative tiles. Tile (-1, 2) at
        /// 16 per axis: x wraps to 15, slot 2 * 16 + 15 = 47. Tiles within one region always get
        /// distinct slots, so a moving region reuses slots without shifting data.
        /// </summary>
        public static int SlotOf(Vector2Int tile, int tilesPerAxis) =>
            ((tile.y % tilesPerAxis) + tilesPerAxis) % tilesPerAxis * tilesPerAxis + ((tile.x % tilesPerAxis) + tilesPerAxis) % tilesPerAxis;

        /// <summary>
        /// Orthographic top-down view of a square of map space, where map y is world -z, mapping
        /// min..min+size to clip -1..1 on both axes. Height has no term, so every vertex lands at
        /// depth 0.5 with w 1; GL.GetGPUProjectionMatrix then adapts this to the platform's
        /// render-texture conventions.
        /// </summary>
        public static Matrix4x4 BakeMatrix(Vector2 min, float size)
        {
            var half = size * 0.5f;
            var center = min + new Vector2(half, half);
            var ortho = Matrix4x4.zero;
            ortho.m00 = 1f / half;
            ortho.m03 = -center.x / half;
            ortho.m12 = -1f / half;   // world z runs opposite to clip y
            ortho.m13 = -center.y / half;
            ortho.m23 = 0.5f;         // the 0/1 near/far clip range
            ortho.m33 = 1f;
            return GL.GetGPUProjectionMatrix(ortho, true);
        }

        private void LateUpdate()
        {
            using var _ = PerfMarkers.ClipmapBake.Auto();
            if (levels == null) return;
            // The main camera is read again each frame, so the clipmap follows a camera switch.
            viewer = Camera.main;
            if (viewer == null) return;
            var eye = viewer.transform.position;

            // The floor on dt avoids dividing by a zero-length frame; a speed above 200 m/s is
            // taken as a jump and ignored.
            float dt = Mathf.Max(Time.unscaledDeltaTime, 0.001f);
            var velocity = hasLastEye ? (eye - lastEye) / dt : Vector3.zero;
            if (velocity.magnitude > 200f) velocity = Vector3.zero;
            lastEye = eye;
            hasLastEye = true;

            // Sample the center where the camera will be in half a second, so a surface is baked before it
            // enters the view rather than as it arrives.
            var center = eye + velocity * PrefetchSeconds;
            // Map space is (x, -z), which BakeMatrix and the culling rect in Bake also use. At 20
            // m/s along +x, the centre leads the eye by 10 m.
            var center2 = new Vector2(center.x, -center.z);
            var eye2 = new Vector2(eye.x, -eye.z);

            bool loading = LoadingStatus.Step != null;
            // bakedVersion starts at -1, so the first frame always clears the slots and opens the
            // faster one-second window, as does the frame on which loading ends.
            if (bakedVersion != InputsVersion || (wasLoading && !loading))
            {
                bakedVersion = InputsVersion;
                // The slots hold stale terrain, so the whole shell is stale now; the queue below re-reads it at once.
                foreach (var level in levels) System.Array.Clear(level.SlotBaked, 0, level.SlotBaked.Length);
                rebakeUntil = Time.unscaledTime + 1f;
            }
            wasLoading = loading;
            // 96 tiles a frame while loading, 32 for one second after a reset, then 8.
            int budget = loading ? LoadingTilesPerFrame
                : Time.unscaledTime < rebakeUntil ? SteadyTilesPerFrame : TilesPerFrame;
            commands.Clear();
            pending.Clear();
            for (int index = 0; index < levels.Length; index++)
            {
                var level = levels[index];
                var origin = RegionOrigin(center2, level.TileMeters, TilesPerAxis);
                level.Origin = origin;
                for (int row = 0; row < TilesPerAxis; row++)
                    for (int column = 0; column < TilesPerAxis; column++)
                    {
                        var tile = new Vector2Int(origin.x + column, origin.y + row);
                        int slot = SlotOf(tile, TilesPerAxis);
                        // Bakes are queued and drained nearest first, a few a frame, which is what spreads the
                        // first fill over a second rather than a stall.
                        bool stale = !level.SlotBaked[slot] || level.SlotTile[slot] != tile;
                        if (!stale) continue;
                        var middle = (new Vector2(tile.x, tile.y) + Vector2.one * 0.5f) * level.TileMeters;
                        // Priority uses the eye, not the shifted centre, and counts distance in
                        // tiles of the tile's own level. A 3.2 m tile 16 m away scores 5, while a
                        // 51.2 m tile at the same distance scores 0.31, so coarse cover near the
                        // eye comes early.
                        pending.Add(((middle - eye2).magnitude / level.TileMeters, index, tile));
                    }
            }

            // List.Sort is not stable, so tiles with equal scores have no fixed order.
            pending.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            int baked = 0;
            foreach (var task in pending)
            {
                // Tiles past the budget stay stale and are found again next frame, since the queue
                // is rebuilt from scratch.
                if (baked >= budget) break;
                Bake(task.Item2, levels[task.Item2], task.Item3);
                baked++;
            }
            // Submits the recorded bakes before Publish flags their slots as valid.
            if (baked > 0) Graphics.ExecuteCommandBuffer(commands);
            TilesBaked += baked;
            Publish();
        }

        /// <summary>
        /// End of the faster-bake window set on a reset.
        /// </summary>
        private float rebakeUntil;
        /// <summary>
        /// The one live clipmap that the static On setter reaches; set in Build and cleared in
        /// OnDestroy.
        /// </summary>
        private static GroundClipmap instance;

        // The rate for the second after a content change or the end of loading.
        private const int SteadyTilesPerFrame = 32;

        /// <summary>
        /// Records one tile's bake without running it. It claims the slot, targets the level's
        /// slice of all three arrays at the slot's viewport, sets the matrix and footprint, and
        /// draws each field mesh that overlaps the tile. LateUpdate executes the buffer.
        /// </summary>
        private void Bake(int index, Level level, Vector2Int tile)
        {
            int slot = SlotOf(tile, TilesPerAxis);
            level.SlotTile[slot] = tile;
            level.SlotBaked[slot] = false;
            var tileMeters = level.TileMeters;
            // The tile's lower corner in map space; in world z the tile spans -min.y - tileMeters
            // to -min.y, so tile y 2 with 3.2 m tiles covers z -9.6 to -6.4.
            var min = new Vector2(tile.x * tileMeters, tile.y * tileMeters);
            // The tile in world x/z, for culling the field meshes.
            var bounds = new Rect(min.x, -min.y - tileMeters, tileMeters, tileMeters);
            // All three targets in one draw.
            targets[0] = albedo; targets[1] = cover; targets[2] = layers;
            // The last argument is the depth slice, which selects the level's array layer;
            // targets[0] fills the depth argument even though albedo has no depth buffer.
            commands.SetRenderTarget(targets, targets[0], 0, CubemapFace.Unknown, index);
            // Half a texel in meters, which is 2.5 cm on the finest desktop level.
            commands.SetGlobalFloat(BakeFootprintId, level.Texel * 0.5f);
            // The slot's fixed place inside the level atlas (x/y), NOT the world tile coordinate: tile * 64
            // goes negative at -X/-Y and Viewport clamps the negative part to an empty rect.
            int column = ((tile.x % TilesPerAxis) + TilesPerAxis) % TilesPerAxis;
            int row = ((tile.y % TilesPerAxis) + TilesPerAxis) % TilesPerAxis;
            // Slot column 15, row 2 gives a viewport at x 960, y 128.
            commands.SetViewport(new Rect(column * TileTexels, row * TileTexels, TileTexels, TileTexels));
            commands.SetGlobalMatrix(BakeMatrixId, BakeMatrix(min, tileMeters));
            foreach (var renderer in field)
            {
                var b = renderer.bounds;
                // Compares renderer bounds with the tile in x/z; bounds that only touch an edge
                // still count as overlapping.
                if (b.max.x < bounds.xMin || b.min.x > bounds.xMax || b.max.z < bounds.yMin || b.min.z > bounds.yMax) continue;
                commands.DrawRenderer(renderer, bakeMaterial, 0, bakePass);
            }
            // Flagged as soon as the draws are recorded, since the buffer is submitted before the
            // next Publish.
            level.SlotBaked[slot] = true;
        }

        /// <summary>
        /// Packs each level for the shaders as a Vector4 of texel size, region origin x and y in
        /// map meters, and region span, plus a valid bitmask. Bits are indexed by row and column
        /// within the region, not by slot, and a tile counts only if its slot holds that exact
        /// tile, baked.
        /// </summary>
        private void Publish()
        {
            for (int index = 0; index < levels.Length; index++)
            {
                var level = levels[index];
                levelData[index] = new Vector4(level.Texel, level.Origin.x * level.TileMeters, level.Origin.y * level.TileMeters, level.TileMeters * TilesPerAxis);
                System.Array.Clear(words, 0, words.Length);
                for (int row = 0; row < TilesPerAxis; row++)
                    for (int column = 0; column < TilesPerAxis; column++)
                    {
                        var tile = new Vector2Int(level.Origin.x + column, level.Origin.y + row);
                        int slot = SlotOf(tile, TilesPerAxis);
                        if (!level.SlotBaked[slot] || level.SlotTile[slot] != tile) continue;
                        int bit = row * TilesPerAxis + column;
                        // At 16 per axis, row 3, column 5 is bit 53: word 3, bit 5, which lands in
                        // validBits[index * 4].w.
                        words[bit >> 4] |= 1 << (bit & 15);
                    }
                for (int w = 0; w < 4; w++)
                    validBits[index * 4 + w] = new Vector4(words[w * 4], words[w * 4 + 1], words[w * 4 + 2], words[w * 4 + 3]);
            }
            Shader.SetGlobalVectorArray(LevelsId, levelData);
            Shader.SetGlobalVectorArray(ValidId, validBits);
            Shader.SetGlobalFloat(TilesId, TilesPerAxis);
            Shader.SetGlobalFloat(ResolutionId, Resolution);
            // 2 selects the debug view, 1 normal use, and 0 off.
            Shader.SetGlobalFloat(OnId, On ? (Debugging ? 2 : 1) : 0);

            // The first report comes at ten seconds of unscaled time, then every thirty.
            if (Time.unscaledTime >= nextReport)
            {
                nextReport = Time.unscaledTime + 30f;
                Debug.Log($"Ground clipmap: {TilesBaked} tiles baked since the site loaded.");
            }
        }
    }
}
