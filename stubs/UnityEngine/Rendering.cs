// Stands in for Unity: drawing entry points, render and quality settings, command buffers and the render pipeline hooks. Not the engine; only what Torlavex calls. Nothing is drawn: draws, blits and command buffers do nothing, pipeline events never fire; settings keep what is set.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            layer = 0;
            renderingLayerMask = GraphicsSettings.defaultRenderingLayerMask;
            rendererPriority = 0;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            camera = null;
            motionVectorMode = MotionVectorGenerationMode.Camera;
            reflectionProbeUsage = ReflectionProbeUsage.Off;
            shadowCastingMode = ShadowCastingMode.Off;
            receiveShadows = false;
            lightProbeUsage = LightProbeUsage.Off;
        }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public int rendererPriority { get; set; }
        public Bounds worldBounds { get; set; }
        public Camera camera { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public bool overrideSceneCullingMask { get; set; }
        public ulong sceneCullingMask { get; set; }
        public int instanceID { get; set; }
    }

    public static class Graphics
    {
        public static RenderTexture activeColorBuffer => RenderTexture.active;

        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass, int destDepthSlice) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
        public static void Blit(Texture source, RenderTexture dest, int sourceDepthSlice, int destDepthSlice) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public static void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) { if (source?.bytes != null && dest?.bytes != null) Buffer.BlockCopy(source.bytes.data, 0, dest.bytes.data, 0, Math.Min(source.bytes.data.Length, dest.bytes.data.Length)); }
        public static void ExecuteCommandBuffer(CommandBuffer buffer) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
        public static void SetRandomWriteTarget(int index, ComputeBuffer uav, bool preserveCounterValue = false) { }
        public static void SetRandomWriteTarget(int index, GraphicsBuffer uav, bool preserveCounterValue = false) { }
        public static void SetRandomWriteTarget(int index, RenderTexture uav) { }
        public static void ClearRandomWriteTargets() { }

        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, bool useLightProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0) { }
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) { }

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : struct { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : struct { }
        public static void RenderMeshInstanced<T>(RenderParams rparams, Mesh mesh, int submeshIndex, NativeArray<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : struct { }
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }
        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount = 1) { }
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1) { }
        public static void RenderPrimitivesIndexed(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer, int indexCount, int startIndex = 0, int instanceCount = 1) { }
        public static void RenderPrimitivesIndirect(in RenderParams rparams, MeshTopology topology, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }
        public static void RenderPrimitivesIndexedIndirect(in RenderParams rparams, MeshTopology topology, GraphicsBuffer indexBuffer, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }
    }

    public struct RenderingLayerMask
    {
        public uint value { get; set; }
        public static RenderingLayerMask defaultRenderingLayerMask => new RenderingLayerMask { value = GraphicsSettings.defaultRenderingLayerMask };
        public static implicit operator uint(RenderingLayerMask mask) => mask.value;
        public static implicit operator RenderingLayerMask(uint v) => new RenderingLayerMask { value = v };
        public static implicit operator int(RenderingLayerMask mask) => (int)mask.value;
        public static implicit operator RenderingLayerMask(int v) => new RenderingLayerMask { value = (uint)v };
    }

    // The display of this stand-in has no HDR output (SystemInfo.hdrDisplaySupportFlags is None).
    public class HDROutputSettings
    {
        public static HDROutputSettings[] displays { get; } = { new HDROutputSettings() };
        public static HDROutputSettings main => displays[0];
        public bool available => false;
        public bool active { get; private set; }
        public bool automaticHDRTonemapping { get; set; }
        public ColorGamut displayColorGamut => ColorGamut.sRGB;
        public GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;
        public float paperWhiteNits { get; set; } = 160f;
        public int maxFullFrameToneMapLuminance => -1;
        public int maxToneMapLuminance => -1;
        public int minToneMapLuminance => -1;
        public bool HDRModeChangeRequested { get; private set; }
        public void RequestHDRModeChange(bool enabled) { HDRModeChangeRequested = enabled && available; }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }
        public static float ambientIntensity { get; set; } = 1f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Color subtractiveShadowColor { get; set; } = new Color(0.42f, 0.478f, 0.627f, 1f);
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
        public static int defaultReflectionResolution { get; set; } = 128;
        public static Texture customReflectionTexture { get; set; }
        public static Material skybox { get; set; }
        public static float haloStrength { get; set; } = 0.5f;
        public static float flareStrength { get; set; } = 1f;
        public static float flareFadeSpeed { get; set; } = 3f;
    }

    public static class QualitySettings
    {
        static readonly string[] levelNames = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = levelNames.Length - 1;
        static readonly Dictionary<string, TextureMipmapLimitSettings> mipmapLimits = new Dictionary<string, TextureMipmapLimitSettings>();

        public static string[] names => (string[])levelNames.Clone();
        public static int count => levelNames.Length;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index < 0 || index >= levelNames.Length) return;
            level = index;
            activeQualityLevelChanged?.Invoke(level, index);
        }
        public static event Action<int, int> activeQualityLevelChanged;
        public static RenderPipelineAsset renderPipeline { get; set; }
        /// <summary>
        /// The index is ignored and the single shared asset is returned for every quality level,
        /// unlike Unity, which returns the asset assigned to the quality level at that index.
        /// </summary>
        public static RenderPipelineAsset GetRenderPipelineAssetAt(int index) => renderPipeline;
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float meshLodThreshold { get; set; } = 1f;
        public static int globalTextureMipmapLimit { get; set; }
        public static int asyncUploadBufferSize { get; set; } = 16;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static bool asyncUploadPersistentBuffer { get; set; } = true;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        /// <summary>
        /// Fixed at Linear in this stub, whatever is set elsewhere, unlike Unity, which takes the
        /// colour space from the project's player settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => ColorSpace.Linear;
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static bool softParticles { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool billboardsFaceCameraPosition { get; set; } = true;
        public static int maxQueuedFrames { get; set; } = 2;
        public static bool streamingMipmapsActive { get; set; }
        public static float resolutionScalingFixedDPIFactor { get; set; } = 1f;
        public static void SetTextureMipmapLimitSettings(string groupName, TextureMipmapLimitSettings textureMipmapLimitSettings) => mipmapLimits[groupName] = textureMipmapLimitSettings;
        public static TextureMipmapLimitSettings GetTextureMipmapLimitSettings(string groupName) => mipmapLimits.TryGetValue(groupName, out var s) ? s : default;
        public static void IncreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(Math.Min(level + 1, levelNames.Length - 1), applyExpensiveChanges);
        public static void DecreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(Math.Max(level - 1, 0), applyExpensiveChanges);
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screen holds opaque black pixels of the screen's size.
        static Texture2D Screen()
        {
            int w = Math.Max(1, UnityEngine.Screen.width), h = Math.Max(1, UnityEngine.Screen.height);
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var black = new Color32[w * h];
            for (int i = 0; i < black.Length; i++) black[i] = new Color32(0, 0, 0, 255);
            t.SetPixels32(black);
            t.Apply(false);
            return t;
        }

        public static Texture2D CaptureScreenshotAsTexture() => Screen();
        /// <summary>
        /// superSize is ignored, so the texture always has the screen's size, unlike Unity, which
        /// scales the capture resolution by that factor.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize) => Screen();
        /// <summary>
        /// Leaves the render texture untouched, unlike Unity, which copies the current screen
        /// contents into it.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        /// <summary>
        /// Writes the PNG at once and ignores superSize, unlike Unity, which captures at the end of
        /// the frame at the screen resolution multiplied by superSize.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            var t = Screen();
            var dir = System.IO.Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(filename, t.EncodeToPNG());
        }
    }

    public static class ImageConversion
    {
        public static bool EnableLegacyPngGammaRuntimeLoadBehavior { get; set; }

        public static byte[] EncodeToPNG(this Texture2D tex) => ImageCodec.Png(tex.GetPixels32(), tex.width, tex.height);
        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => ImageCodec.Jpeg(tex.GetPixels32(), tex.width, tex.height, quality);
        /// <summary>
        /// Throws for every texture, unlike Unity, which returns the texture encoded as TGA.
        /// </summary>
        public static byte[] EncodeToTGA(this Texture2D tex) => throw new NotSupportedException("EncodeToTGA is not part of the stand-in");

        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
            => ImageCodec.Png(ImageCodec.Pixels(array, format, (int)width, (int)height, (int)rowBytes), (int)width, (int)height);
        public static byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
            => ImageCodec.Jpeg(ImageCodec.Pixels(array, format, (int)width, (int)height, (int)rowBytes), (int)width, (int)height, quality);
        public static byte[] EncodeNativeArrayToPNG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0) where T : struct
            => EncodeArrayToPNG(input.ToArray(), format, width, height, rowBytes);
        public static byte[] EncodeNativeArrayToJPG<T>(NativeArray<T> input, GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75) where T : struct
            => EncodeArrayToJPG(input.ToArray(), format, width, height, rowBytes, quality);

        // Reads the width and height from a PNG or JPEG header and resizes the texture to them. Pixels are
        // decoded for PNG images this stand-in wrote itself (8-bit RGBA); other images load blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !ImageCodec.Size(data, out int w, out int h)) return false;
            var fmt = tex.format == TextureFormat.RGB24 || tex.format == TextureFormat.RGBA32 || tex.format == TextureFormat.ARGB32 ? tex.format : TextureFormat.RGBA32;
            tex.Reinitialize(w, h, fmt, tex.mipmapCount > 1);
            var pixels = ImageCodec.DecodePng(data);
            if (pixels != null) tex.SetPixels32(pixels);
            tex.Apply(true, markNonReadable);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
    public enum ColorGamut { sRGB = 0, Rec709 = 1, Rec2020 = 2, DisplayP3 = 3, HDR10 = 4, DolbyHDR = 5, P3D65G22 = 6 }
    public enum RenderBufferStoreAction { Store = 0, Resolve = 1, StoreAndResolve = 2, DontCare = 3 }
    public enum BuiltinRenderTextureType { CurrentActive = -1, None = 0, CameraTarget = 2, Depth = 3, DepthNormals = 4, PropertyName = -4, BufferPtr = -3, RenderTexture = -2 }
    [Flags] public enum SortingCriteria { None = 0, SortingLayer = 1, RenderQueue = 2, BackToFront = 4, QuantizedFrontToBack = 8, OptimizeStateChanges = 16, CanvasOrder = 32, RendererPriority = 64, CommonOpaque = 59, CommonTransparent = 23 }
    [Flags] public enum PerObjectData { None = 0, LightProbe = 1, ReflectionProbes = 2, LightProbeProxyVolume = 4, Lightmaps = 8, LightData = 16, MotionVectors = 32, LightIndices = 64, ReflectionProbeData = 128, OcclusionProbe = 256, OcclusionProbeProxyVolume = 512, ShadowMask = 1024 }

    public readonly struct RenderQueueRange
    {
        public RenderQueueRange(int lowerBound, int upperBound) { this.lowerBound = lowerBound; this.upperBound = upperBound; }
        public int lowerBound { get; }
        public int upperBound { get; }
        public static RenderQueueRange all => new RenderQueueRange(0, 5000);
        public static RenderQueueRange opaque => new RenderQueueRange(0, 2500);
        public static RenderQueueRange transparent => new RenderQueueRange(2501, 5000);
        public static int minimumBound => 0;
        public static int maximumBound => 5000;
    }

    public struct FilteringSettings
    {
        public FilteringSettings(RenderQueueRange? renderQueueRange = null, int layerMask = -1, uint renderingLayerMask = uint.MaxValue, int excludeMotionVectorObjects = 0) : this()
        {
            this.renderQueueRange = renderQueueRange ?? RenderQueueRange.all;
            this.layerMask = layerMask;
            this.renderingLayerMask = renderingLayerMask;
            this.excludeMotionVectorObjects = excludeMotionVectorObjects != 0;
        }
        public static FilteringSettings defaultValue => new FilteringSettings(RenderQueueRange.all);
        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
        public uint renderingLayerMask { get; set; }
        public bool excludeMotionVectorObjects { get; set; }
        public int batchLayerMask { get; set; }
    }

    public struct SortingSettings
    {
        /// <summary>
        /// The camera is ignored, so worldToCameraMatrix and cameraPosition stay at their defaults,
        /// unlike Unity, which fills them from the camera.
        /// </summary>
        public SortingSettings(Camera camera) : this() { criteria = SortingCriteria.CommonOpaque; }
        public SortingCriteria criteria { get; set; }
        public Matrix4x4 worldToCameraMatrix { get; set; }
        public Vector3 cameraPosition { get; set; }
    }

    public struct DrawingSettings
    {
        readonly ShaderTagId[] passes;
        public DrawingSettings(ShaderTagId shaderPassName, SortingSettings sortingSettings) : this()
        {
            passes = new ShaderTagId[16];
            passes[0] = shaderPassName;
            this.sortingSettings = sortingSettings;
            enableDynamicBatching = false;
            enableInstancing = true;
            mainLightIndex = -1;
        }
        public SortingSettings sortingSettings { get; set; }
        public PerObjectData perObjectData { get; set; }
        public bool enableDynamicBatching { get; set; }
        public bool enableInstancing { get; set; }
        public Material overrideMaterial { get; set; }
        public int overrideMaterialPassIndex { get; set; }
        public int mainLightIndex { get; set; }
        public ShaderTagId GetShaderPassName(int index) => passes != null ? passes[index] : default;
        public void SetShaderPassName(int index, ShaderTagId shaderPassName) { if (passes != null) passes[index] = shaderPassName; }
    }

    public struct VisibleLight
    {
        public Light light { get; set; }
        public LightType lightType { get; set; }
        public Color finalColor { get; set; }
        public Rect screenRect { get; set; }
        public Matrix4x4 localToWorldMatrix { get; set; }
        public float range { get; set; }
        public float spotAngle { get; set; }
    }

    public struct ShadowSplitData
    {
        public Vector4 cullingSphere { get; set; }
    }

    public struct CullingResults : IEquatable<CullingResults>
    {
        /// <summary>
        /// Any two CullingResults compare equal and share one hash code in this stub, unlike Unity,
        /// which compares the underlying culling data they refer to.
        /// </summary>
        public bool Equals(CullingResults o) => true;
        public override bool Equals(object o) => o is CullingResults;
        public override int GetHashCode() => 0;
    }

    public struct RendererListParams
    {
        public RendererListParams(CullingResults cullingResults, DrawingSettings drawSettings, FilteringSettings filteringSettings) : this()
        {
            this.cullingResults = cullingResults;
            this.drawSettings = drawSettings;
            this.filteringSettings = filteringSettings;
        }
        public static readonly RendererListParams Invalid = new RendererListParams();
        public CullingResults cullingResults;
        public DrawingSettings drawSettings;
        public FilteringSettings filteringSettings;
        public ShaderTagId[] tagValues;
        public bool isPassTagName;
        public bool isValid => true;
    }

    public struct RendererList
    {
        public static readonly RendererList nullRendererList = new RendererList();
        public bool isValid => false;
    }

    public readonly struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        readonly BuiltinRenderTextureType type;
        readonly int nameId;
        readonly Texture texture;
        public const int AllDepthSlices = -1;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; nameId = -1; texture = null; }
        public RenderTargetIdentifier(string name) { type = BuiltinRenderTextureType.PropertyName; nameId = Shader.PropertyToID(name); texture = null; }
        public RenderTargetIdentifier(int nameID) { type = BuiltinRenderTextureType.PropertyName; nameId = nameID; texture = null; }
        public RenderTargetIdentifier(Texture tex) { type = tex == null ? BuiltinRenderTextureType.None : BuiltinRenderTextureType.RenderTexture; nameId = -1; texture = tex; }
        /// <summary>
        /// The mip level, cube face and depth slice are dropped, so the result equals rt, unlike
        /// Unity, which keeps them in the identifier.
        /// </summary>
        public RenderTargetIdentifier(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubeFace = CubemapFace.Unknown, int depthSlice = 0) { this = rt; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public bool Equals(RenderTargetIdentifier o) => type == o.type && nameId == o.nameId && ReferenceEquals(texture, o.texture);
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => ((int)type * 397) ^ nameId ^ (texture?.GetHashCode() ?? 0);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        public virtual Material defaultMaterial => null;
        public virtual Shader defaultShader => null;
        public virtual Type pipelineType => null;
        public virtual string renderPipelineShaderTag => "";
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset renderPipelineAsset { get => defaultRenderPipeline; set => defaultRenderPipeline = value; }
        public static bool logWhenShaderIsCompiled { get; set; }
        public static bool lightsUseLinearIntensity { get; set; } = true;
        public static bool lightsUseColorTemperature { get; set; } = true;
        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
        public static uint defaultRenderingLayerMask => 1;
        public static Vector3 transparencySortAxis { get; set; } = new Vector3(0, 0, 1);
        public static bool videoShadersIncludeInBuild { get; set; }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action activeRenderPipelineTypeChanged;
        public static event Action activeRenderPipelineCreated;
        public static event Action activeRenderPipelineDisposed;

        // The render loop's events for one frame: the context around every active camera, by depth, each
        // camera's begin and end in turn. Nothing is drawn; a handler that throws is logged and the rest still run.
        internal static void RenderFrame()
        {
            var cameras = Camera.allCameras.OrderBy(c => c.depth).ToList();
            var context = new ScriptableRenderContext();
            Raise(beginContextRendering, h => h(context, cameras));
            foreach (var camera in cameras)
            {
                Raise(beginCameraRendering, h => h(context, camera));
                Raise(endCameraRendering, h => h(context, camera));
            }
            Raise(endContextRendering, h => h(context, cameras));
        }

        static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T handler in handlers.GetInvocationList())
                try { call(handler); } catch (Exception e) { Debug.LogException(e); }
        }
    }

    public struct ScriptableRenderContext : IEquatable<ScriptableRenderContext>
    {
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        public void Submit() { }
        /// <summary>
        /// Always returns the null list, whose isValid is false, unlike Unity, which builds a list
        /// of the renderers that pass the given filtering and drawing settings.
        /// </summary>
        public RendererList CreateRendererList(ref RendererListParams param) => RendererList.nullRendererList;
        public bool Equals(ScriptableRenderContext o) => true;
        public override bool Equals(object o) => o is ScriptableRenderContext;
        public override int GetHashCode() => 0;
    }

    // Third-order spherical harmonics per colour channel (real basis, 9 coefficients), with real projection and evaluation.
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float[] c;
        float[] C => c ?? (c = new float[27]);

        public float this[int rgb, int coefficient]
        {
            get => c == null ? 0f : c[rgb * 9 + coefficient];
            set { if (c == null) c = new float[27]; c[rgb * 9 + coefficient] = value; }
        }

        static void Basis(Vector3 d, float[] y)
        {
            float x = d.x, yy = d.y, z = d.z;
            y[0] = 0.2820948f;
            y[1] = 0.4886025f * yy; y[2] = 0.4886025f * z; y[3] = 0.4886025f * x;
            y[4] = 1.0925484f * x * yy; y[5] = 1.0925484f * yy * z; y[6] = 0.3153916f * (3f * z * z - 1f);
            y[7] = 1.0925484f * x * z; y[8] = 0.5462742f * (x * x - yy * yy);
        }

        public void Clear() => c = new float[27];

        public void AddAmbientLight(Color color)
        {
            var a = Own();
            a[0] += color.r / 0.2820948f; a[9] += color.g / 0.2820948f; a[18] += color.b / 0.2820948f;
        }

        // The light is convolved with the clamped cosine lobe, so evaluating gives the diffuse response to it.
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            var a = Own();
            var y = new float[9];
            Basis(direction.normalized, y);
            float[] band = { 1f, 2f / 3f, 2f / 3f, 2f / 3f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };
            for (int i = 0; i < 9; i++)
            {
                float k = y[i] * band[i] * intensity;
                a[i] += color.r * k; a[9 + i] += color.g * k; a[18 + i] += color.b * k;
            }
        }

        float[] Own() { var a = new float[27]; if (c != null) Array.Copy(c, a, 27); c = a; return a; }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            if (directions == null || results == null) throw new ArgumentNullException();
            var y = new float[9];
            var a = C;
            for (int n = 0; n < directions.Length && n < results.Length; n++)
            {
                Basis(directions[n], y);
                float r = 0, g = 0, b = 0;
                for (int i = 0; i < 9; i++) { r += a[i] * y[i]; g += a[9 + i] * y[i]; b += a[18 + i] * y[i]; }
                results[n] = new Color(r, g, b, 1f);
            }
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 l, SphericalHarmonicsL2 r) { var s = new SphericalHarmonicsL2(); var a = s.C; for (int i = 0; i < 27; i++) a[i] = l[i / 9, i % 9] + r[i / 9, i % 9]; return s; }
        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 l, float f) { var s = new SphericalHarmonicsL2(); var a = s.C; for (int i = 0; i < 27; i++) a[i] = l[i / 9, i % 9] * f; return s; }
        public static SphericalHarmonicsL2 operator *(float f, SphericalHarmonicsL2 l) => l * f;
        public static bool operator ==(SphericalHarmonicsL2 l, SphericalHarmonicsL2 r) => l.Equals(r);
        public static bool operator !=(SphericalHarmonicsL2 l, SphericalHarmonicsL2 r) => !l.Equals(r);
        public bool Equals(SphericalHarmonicsL2 o) { for (int i = 0; i < 27; i++) if (this[i / 9, i % 9] != o[i / 9, i % 9]) return false; return true; }
        public override bool Equals(object o) => o is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() { int h = 17; for (int i = 0; i < 27; i++) h = h * 31 + this[i / 9, i % 9].GetHashCode(); return h; }
    }

    // Records nothing: every command is dropped, since nothing is drawn or dispatched.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public int sizeInBytes => 0;
        public void Clear() { }
        public void Release() { }
        public void Dispose() { }

        public void BeginSample(string name) { }
        public void EndSample(string name) { }
        public void BeginSample(UnityEngine.Profiling.CustomSampler sampler) { }
        public void EndSample(UnityEngine.Profiling.CustomSampler sampler) { }

        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalFloat(string name, float value) { }
        public void SetGlobalInt(int nameID, int value) { }
        public void SetGlobalInteger(int nameID, int value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalColor(int nameID, Color value) { }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { }
        public void SetGlobalMatrix(string name, Matrix4x4 value) { }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void SetGlobalBuffer(int nameID, ComputeBuffer value) { }
        public void SetGlobalBuffer(int nameID, GraphicsBuffer value) { }
        public void SetGlobalFloatArray(int nameID, float[] values) { }
        public void SetGlobalVectorArray(int nameID, Vector4[] values) { }
        public void SetGlobalVectorArray(int nameID, List<Vector4> values) { }
        public void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) { }
        public void SetGlobalMatrixArray(int nameID, List<Matrix4x4> values) { }
        public void SetGlobalDepthBias(float bias, float slopeBias) { }
        public void EnableShaderKeyword(string keyword) { }
        public void DisableShaderKeyword(string keyword) { }
        public void EnableKeyword(in GlobalKeyword keyword) { }
        public void DisableKeyword(in GlobalKeyword keyword) { }
        public void SetKeyword(in GlobalKeyword keyword, bool value) { }
        public void SetKeyword(Material material, in LocalKeyword keyword, bool value) { }
        public void SetKeyword(ComputeShader computeShader, in LocalKeyword keyword, bool value) { }

        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { }
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) { }
        public void SetComputeFloatParams(ComputeShader computeShader, int nameID, params float[] values) { }
        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values) { }
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, int nameID, Vector4[] values) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) { }
        public void SetComputeMatrixArrayParam(ComputeShader computeShader, int nameID, Matrix4x4[] values) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt, int mipLevel) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetComputeConstantBufferParam(ComputeShader computeShader, int nameID, GraphicsBuffer buffer, int offset, int size) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, ComputeBuffer indirectBuffer, uint argsOffset) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, GraphicsBuffer indirectBuffer, uint argsOffset) { }
        /// <summary>
        /// This and the next three overloads write the data to the buffer at once, unlike Unity,
        /// which records the copy and applies it only when the command buffer is executed.
        /// </summary>
        public void SetBufferData(ComputeBuffer buffer, Array data) => buffer?.SetData(data);
        public void SetBufferData(GraphicsBuffer buffer, Array data) => buffer?.SetData(data);
        public void SetBufferData<T>(GraphicsBuffer buffer, NativeArray<T> data) where T : struct => buffer?.SetData(data);
        public void SetBufferData<T>(ComputeBuffer buffer, NativeArray<T> data) where T : struct => buffer?.SetData(data);
        /// <summary>
        /// Copies nothing, unlike the other SetBufferData overloads here and unlike Unity, which
        /// copies count elements starting at the given indices when the buffer is executed.
        /// </summary>
        public void SetBufferData(GraphicsBuffer buffer, Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) { }
        public void SetBufferCounterValue(ComputeBuffer buffer, uint counterValue) { }
        public void SetBufferCounterValue(GraphicsBuffer buffer, uint counterValue) { }
        /// <summary>
        /// Copies at once through Graphics.CopyBuffer, unlike Unity, which records the copy for
        /// when the command buffer runs.
        /// </summary>
        public void CopyBuffer(GraphicsBuffer source, GraphicsBuffer dest) => Graphics.CopyBuffer(source, dest);
        public void CopyCounterValue(GraphicsBuffer src, GraphicsBuffer dst, uint dstOffsetBytes) { }
        /// <summary>
        /// These overloads start the readback at once through AsyncGPUReadback, unlike Unity, which
        /// queues it to start when the command buffer is executed.
        /// </summary>
        public void RequestAsyncReadback(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, callback);
        public void RequestAsyncReadback(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, callback);
        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, size, offset, callback);
        public void RequestAsyncReadback(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, size, offset, callback);
        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, 0, callback);
        public void RequestAsyncReadback(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, mipIndex, callback);
        public void RequestAsyncReadback(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) => AsyncGPUReadback.Request(src, mipIndex, dstFormat, callback);
        public void WaitAllAsyncReadbackRequests() { }

        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth, int mipLevel) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth, int mipLevel, CubemapFace cubemapFace, int depthSlice) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth, uint stencil) { }
        public void SetViewport(Rect pixelRect) { }
        public void EnableScissorRect(Rect scissor) { }
        public void DisableScissorRect() { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetProjectionMatrix(Matrix4x4 proj) { }
        public void SetViewMatrix(Matrix4x4 view) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter = FilterMode.Point) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point, RenderTextureFormat format = RenderTextureFormat.Default) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Vector2 scale, Vector2 offset) { }
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) { }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, RenderTargetIdentifier dst, int dstElement) { }
        public void CopyTexture(RenderTargetIdentifier src, int srcElement, int srcMip, RenderTargetIdentifier dst, int dstElement, int dstMip) { }
        public void GenerateMips(RenderTargetIdentifier rt) { }
        public void GenerateMips(RenderTexture rt) { }
        public void ResolveAntiAliasedSurface(RenderTexture rt, RenderTexture target = null) { }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(GraphicsBuffer indexBuffer, Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int indexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawProceduralIndirect(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawRendererList(RendererList rendererList) { }
    }

}
