// Stands in for Unity: the Universal Render Pipeline package (UnityEngine.Rendering.Universal). Not the engine; only what Torlavex calls.
// Settings are data holders; no pipeline renders, so enqueued passes are kept but never recorded.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal.Internal;

namespace UnityEngine.Rendering.Universal
{
    public enum SoftShadowQuality { UsePipelineSettings, Low, Medium, High }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum TemporalAAQuality { VeryLow, Low, Medium, High, VeryHigh }
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
    public enum DepthPrimingMode { Disabled, Auto, Forced }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    [Flags]
    public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingGbuffer = 210,
        AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000,
    }

    public abstract class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public bool fsrOverrideSharpness { get; set; }
        public float fsrSharpness { get; set; } = 0.92f;
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public GPUResidentDrawerMode gpuResidentDrawerMode { get; set; }
        public bool gpuResidentDrawerEnableOcclusionCullingInCameras { get; set; }
        public ScriptableRendererData[] rendererDataList { get; set; } = new ScriptableRendererData[0];

        ScriptableRenderer[] renderers;
        internal ScriptableRenderer GetRenderer(int index)
        {
            int count = Math.Max(1, rendererDataList.Length);
            if (renderers == null || renderers.Length != count) renderers = new ScriptableRenderer[count];
            if (index < 0 || index >= count) index = 0;
            // Every slot gets a new UniversalRenderer, whatever renderer data sits at that index,
            // and an index of -1 or one out of range falls back to slot 0. URP builds each
            // renderer from its renderer data and maps -1 to the asset's default renderer index,
            // which need not be 0.
            return renderers[index] ??= new UniversalRenderer();
        }
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    [Serializable]
    public class TemporalAA
    {
        [Serializable]
        public struct Settings
        {
            public TemporalAAQuality quality;
            public float baseBlendFactor;
            public float jitterScale;
            public float varianceClampScale;
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public Transform volumeTrigger { get; set; }
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public bool resetHistory { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public ref TemporalAA.Settings taaSettings => ref taa;
        TemporalAA.Settings taa;

        int rendererIndex = -1;
        public void SetRenderer(int index) => rendererIndex = index;

        public ScriptableRenderer scriptableRenderer => UniversalRenderPipeline.asset?.GetRenderer(rendererIndex);
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public SoftShadowQuality softShadowQuality { get; set; }
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public static class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            var data = light.GetComponent<UniversalAdditionalLightData>();
            return data != null ? data : light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        protected internal ProfilingSampler profilingSampler { get; set; }
        internal ScriptableRenderPassInput input { get; private set; }

        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        readonly List<ScriptableRenderPass> activeRenderPassQueue = new List<ScriptableRenderPass>();
        int queuedFrame = -1;

        // The queue holds the passes of the current frame only, as a rendered frame would clear it.
        public void EnqueuePass(ScriptableRenderPass pass)
        {
            if (queuedFrame != Time.frameCount) activeRenderPassQueue.Clear();
            queuedFrame = Time.frameCount;
            activeRenderPassQueue.Add(pass);
        }

        /// <summary>
        /// This does nothing here. In URP it sets the camera's shader properties, such as its view
        /// and projection matrices, for passes recorded into the render graph.
        /// </summary>
        internal void SetupRenderGraphCameraProperties(RenderGraph renderGraph, TextureHandle target) { }
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        MainLightShadowCasterPass m_MainLightShadowCasterPass = new MainLightShadowCasterPass();

        public DepthPrimingMode depthPrimingMode { get; set; }

        public static TextureHandle CreateRenderGraphTexture(RenderGraph renderGraph, RenderTextureDescriptor desc, string name, bool clear,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Clamp)
        {
            // Only the width, height and graphics format carry over from the descriptor. URP's
            // version also copies descriptor settings such as MSAA samples and dimension, so here
            // those keep whatever TextureDesc starts with.
            return renderGraph.CreateTexture(new TextureDesc(desc.width, desc.height)
            {
                format = desc.graphicsFormat,
                name = name,
                clearBuffer = clear,
                filterMode = filterMode,
                wrapMode = wrapMode,
            });
        }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
        ScreenSpaceAmbientOcclusionSettings m_Settings = new ScreenSpaceAmbientOcclusionSettings();
    }

    [Serializable]
    internal class ScreenSpaceAmbientOcclusionSettings
    {
        internal enum BlurQualityOptions { High, Medium, Low }
        internal enum AOSampleOption { High, Medium, Low }

        public bool AfterOpaque;
        public float Intensity = 3f;
        public float DirectLightingStrength = 0.25f;
        public float Radius = 0.035f;
        public float Falloff = 100f;
        internal BlurQualityOptions BlurQuality = BlurQualityOptions.High;
        internal AOSampleOption Samples = AOSampleOption.Medium;
    }

    public struct ShadowSliceData
    {
        public Matrix4x4 viewMatrix;
        public Matrix4x4 projectionMatrix;
        public Matrix4x4 shadowTransform;
        public int offsetX;
        public int offsetY;
        public int resolution;
        public ShadowSplitData splitData;
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; internal set; }
        public TextureHandle activeDepthTexture { get; internal set; }
        public TextureHandle cameraDepthTexture { get; internal set; }
        public TextureHandle mainShadowsTexture { get; internal set; }
        public TextureHandle additionalShadowsTexture { get; internal set; }
        public TextureHandle ssaoTexture { get; internal set; }
        public bool isActiveTargetBackBuffer { get; internal set; }
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public ScriptableRenderer renderer;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public SortingCriteria defaultOpaqueSortFlags = SortingCriteria.CommonOpaque;
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => camera != null ? camera.worldToCameraMatrix : Matrix4x4.identity;
        public Matrix4x4 GetProjectionMatrix(int viewIndex = 0) => camera != null ? camera.projectionMatrix : Matrix4x4.identity;
    }

    public class UniversalLightData : ContextItem
    {
        public int mainLightIndex = -1;
        public Unity.Collections.NativeArray<VisibleLight> visibleLights;
    }

    public class UniversalShadowData : ContextItem
    {
        public bool supportsMainLightShadows;
        public int mainLightShadowCascadesCount;
    }

    public class UniversalRenderingData : ContextItem
    {
        public CullingResults cullResults;
    }

    public static class ShadowUtils
    {
        public static Vector4 GetShadowBias(ref VisibleLight shadowLight, int shadowLightIndex, UniversalShadowData shadowData, Matrix4x4 lightProjectionMatrix, float shadowResolution)
            => Vector4.zero;

        public static bool ShadowRTReAllocateIfNeeded(ref RTHandle handle, int width, int height, int bits, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            // Only width and height decide whether to reallocate here, and the result is a plain
            // RenderTexture with the given depth bits. The anisoLevel and mipMapBias arguments are
            // ignored. URP allocates a shadow-map texture that uses those filter settings.
            if (handle != null && handle.rt != null && handle.rt.width == width && handle.rt.height == height) return false;
            handle?.Release();
            handle = RTHandles.Alloc(new RenderTexture(width, height, bits) { name = name });
            return true;
        }
    }

    public static class RenderingUtils
    {
        public static DrawingSettings CreateDrawingSettings(ShaderTagId shaderTagId, UniversalRenderingData renderingData, UniversalCameraData cameraData,
            UniversalLightData lightData, SortingCriteria sortingCriteria) => default;
    }

    public class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public class MotionBlur : VolumeComponent
    {
        public MotionBlurModeParameter mode = new MotionBlurModeParameter(MotionBlurMode.CameraOnly);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
        public BoolParameter detectPaperWhite = new BoolParameter(false);
        public ClampedFloatParameter paperWhite = new ClampedFloatParameter(300f, 0f, 400f);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
    }

    public class DepthOfField : VolumeComponent
    {
        public DepthOfFieldModeParameter mode = new DepthOfFieldModeParameter(DepthOfFieldMode.Off);
        public MinFloatParameter focusDistance = new MinFloatParameter(10f, 0.1f);
        public ClampedFloatParameter aperture = new ClampedFloatParameter(5.6f, 1f, 32f);
        public ClampedFloatParameter focalLength = new ClampedFloatParameter(50f, 1f, 300f);
    }

    public sealed class MotionBlurModeParameter : VolumeParameter<MotionBlurMode>
    {
        public MotionBlurModeParameter(MotionBlurMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class DepthOfFieldModeParameter : VolumeParameter<DepthOfFieldMode>
    {
        public DepthOfFieldModeParameter(DepthOfFieldMode value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine
{
    // Only the URP camera data's volume mask uses it.
    public struct LayerMask
    {
        public int value { get; set; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    public class MainLightShadowCasterPass : ScriptableRenderPass
    {
        ShadowSliceData[] m_CascadeSlices = new ShadowSliceData[4];
    }
}
