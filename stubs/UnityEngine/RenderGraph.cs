// Stands in for Unity: the SRP core package (render graph, volumes, RTHandles, core utilities). Not the engine; only what Torlavex calls.
// Passes are recorded as data and never executed: nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = Write | Discard, ReadWrite = Read | Write }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public struct TextureHandle
    {
        internal RenderGraph graph;
        internal int index;
        public static TextureHandle nullHandle => default;
        public bool IsValid() => graph != null && index > 0;
        internal RTHandle Imported => IsValid() ? graph.textures[index - 1].imported : null;
        public static implicit operator RTHandle(TextureHandle handle) => handle.Imported;
        /// <summary>
        /// A handle from CreateTexture has no imported RTHandle, so it converts to null here,
        /// whereas Unity's graph backs it with a real texture while the pass runs.
        /// </summary>
        public static implicit operator Texture(TextureHandle handle) => handle.Imported?.rt;
        /// <summary>
        /// Always the default identifier here, not one naming the texture as in Unity, and
        /// RTHandle's conversion to RenderTargetIdentifier does the same.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(TextureHandle handle) => default;
    }

    public struct BufferHandle
    {
        internal GraphicsBuffer buffer;
        public bool IsValid() => buffer != null;
        public static implicit operator GraphicsBuffer(BufferHandle handle) => handle.buffer;
    }

    public struct RendererListHandle
    {
        internal bool valid;
        public bool IsValid() => valid;
    }

    public struct TextureDesc
    {
        public int width;
        public int height;
        public GraphicsFormat format;
        public DepthBits depthBufferBits;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public bool clearBuffer;
        public Color clearColor;
        public string name;

        /// <summary>
        /// dynamicResolution and xrReady are ignored here, whereas Unity's constructor stores them
        /// in the description.
        /// </summary>
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false)
        {
            this = default;
            this.width = width;
            this.height = height;
            filterMode = FilterMode.Point;
            wrapMode = TextureWrapMode.Repeat;
        }
    }

    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }

    public enum TextureUVOrigin { BottomLeft, TopLeft }

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
        public TextureUVOrigin GetTextureUVOrigin(in TextureHandle handle) => TextureUVOrigin.BottomLeft;
    }

    public class UnsafeGraphContext
    {
        public UnsafeCommandBuffer cmd { get; } = new UnsafeCommandBuffer(new CommandBuffer());
    }

    public class ComputeGraphContext
    {
        public ComputeCommandBuffer cmd { get; } = new ComputeCommandBuffer();
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void UseAllGlobalTextures(bool enable);
        BufferHandle UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read);
        void UseRendererList(in RendererListHandle input);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }

    public interface IComputeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        internal sealed class TextureEntry
        {
            public TextureDesc desc;
            public RTHandle imported;
        }

        internal sealed class Pass : IRasterRenderGraphBuilder, IUnsafeRenderGraphBuilder, IComputeRenderGraphBuilder
        {
            public string name;
            public object data;
            public Delegate renderFunc;
            public bool allowCulling = true, globalState, allGlobalTextures;
            public readonly List<(TextureHandle texture, AccessFlags flags)> textures = new List<(TextureHandle, AccessFlags)>();
            public readonly List<(BufferHandle buffer, AccessFlags flags)> buffers = new List<(BufferHandle, AccessFlags)>();
            public readonly List<(TextureHandle texture, int index, AccessFlags flags)> attachments = new List<(TextureHandle, int, AccessFlags)>();
            public readonly List<(TextureHandle texture, int id)> globalsAfter = new List<(TextureHandle, int)>();
            public (TextureHandle texture, AccessFlags flags) depth;

            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) => textures.Add((input, flags));
            public void UseAllGlobalTextures(bool enable) => allGlobalTextures = enable;
            public BufferHandle UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read) { buffers.Add((input, flags)); return input; }
            public void UseRendererList(in RendererListHandle input) { }
            public void AllowPassCulling(bool value) => allowCulling = value;
            public void AllowGlobalStateModification(bool value) => globalState = value;
            public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId) => globalsAfter.Add((input, propertyId));
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) => attachments.Add((tex, index, flags));
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) => depth = (tex, flags);
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() => this.renderFunc = renderFunc;
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new() => this.renderFunc = renderFunc;
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> renderFunc) where PassData : class, new() => this.renderFunc = renderFunc;
            /// <summary>
            /// Disposing does nothing here, whereas in Unity disposing the builder ends the setup
            /// of the pass.
            /// </summary>
            public void Dispose() { }
        }

        internal readonly List<TextureEntry> textures = new List<TextureEntry>();
        internal readonly List<Pass> passes = new List<Pass>();

        TextureHandle Add(TextureEntry entry)
        {
            textures.Add(entry);
            return new TextureHandle { graph = this, index = textures.Count };
        }

        public TextureHandle CreateTexture(in TextureDesc desc) => Add(new TextureEntry { desc = desc });

        public TextureHandle ImportTexture(RTHandle rt)
        {
            if (rt == null) return TextureHandle.nullHandle;
            var desc = new TextureDesc(rt.rt != null ? rt.rt.width : 0, rt.rt != null ? rt.rt.height : 0) { name = rt.name };
            return Add(new TextureEntry { desc = desc, imported = rt });
        }

        public BufferHandle ImportBuffer(GraphicsBuffer buffer) => new BufferHandle { buffer = buffer };

        public TextureDesc GetTextureDesc(in TextureHandle texture)
        {
            if (!texture.IsValid() || texture.graph != this) throw new ArgumentException("The texture handle does not belong to this render graph.");
            return textures[texture.index - 1].desc;
        }

        public RendererListHandle CreateRendererList(in RendererListParams desc) => new RendererListHandle { valid = true };

        Pass AddPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new Pass { name = passName, data = passData };
            passes.Add(pass);
            return pass;
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler = null) where PassData : class, new()
            => AddPass(passName, out passData);

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData, ProfilingSampler sampler = null) where PassData : class, new()
            => AddPass(passName, out passData);

        public IComputeRenderGraphBuilder AddComputePass<PassData>(string passName, out PassData passData, ProfilingSampler sampler = null) where PassData : class, new()
            => AddPass(passName, out passData);
    }
}

namespace UnityEngine.Rendering
{
    using UnityEngine.Rendering.RenderGraphModule;

    public enum GPUResidentDrawerMode { Disabled, InstancedDrawing }

    /// <summary>
    /// Every command on this buffer is dropped, whereas in Unity each call is recorded for the pass
    /// to execute.
    /// </summary>
    public class RasterCommandBuffer
    {
        public void SetKeyword(in GlobalKeyword keyword, bool value) { }
        public void SetGlobalVector(int nameID, Vector4 value) { }
        public void SetGlobalFloat(int nameID, float value) { }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { }
        public void SetGlobalDepthBias(float bias, float slopeBias) { }
        public void SetViewport(Rect pixelRect) { }
        public void DisableScissorRect() { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawRendererList(RendererListHandle rendererList) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, GraphicsBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
    }

    public class UnsafeCommandBuffer
    {
        internal readonly CommandBuffer native;
        internal UnsafeCommandBuffer(CommandBuffer native) { this.native = native; }
    }

    public class ComputeCommandBuffer
    {
        public void SetBufferData(GraphicsBuffer buffer, Array data) { }
        public void SetBufferData(ComputeBuffer buffer, Array data) { }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { }
        public void SetComputeIntParams(ComputeShader computeShader, string name, params int[] values) { }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, int nameID, Vector4[] values) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, TextureHandle rt) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public static class CommandBufferHelpers
    {
        public static CommandBuffer GetNativeCommandBuffer(UnsafeCommandBuffer baseBuffer) => baseBuffer.native;
    }

    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, float mipLevel, bool bilinear) { }
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }
        public string name { get; }
    }

    public abstract class ContextItem { }

    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();

        /// <summary>
        /// Get creates the item on first use here, whereas Unity's Get throws when the item was not
        /// created beforehand.
        /// </summary>
        public T Get<T>() where T : ContextItem, new()
        {
            if (!items.TryGetValue(typeof(T), out var item)) items[typeof(T)] = item = new T();
            return (T)item;
        }
    }

    public class RTHandle
    {
        public RenderTexture rt { get; internal set; }
        public string name { get; internal set; }
        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
        public static implicit operator RenderTargetIdentifier(RTHandle handle) => default;
        public void Release()
        {
            if (rt != null) Object.Destroy(rt);
            rt = null;
        }
    }

    public static class RTHandles
    {
        public static int maxWidth { get; private set; } = 1;
        public static int maxHeight { get; private set; } = 1;

        public static RTHandle Alloc(RenderTexture texture, bool transferOwnership = false)
            => new RTHandle { rt = texture, name = texture != null ? texture.name : "" };

        public static void SetReferenceSize(int width, int height)
        {
            maxWidth = Math.Max(maxWidth, width);
            maxHeight = Math.Max(maxHeight, height);
        }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null) return null;
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public readonly int min, max;
        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override int value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public readonly float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Mathf.Max(value, min); }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public readonly float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector3Parameter : VolumeParameter<Vector3>
    {
        public Vector3Parameter(Vector3 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class AnimationCurveParameter : VolumeParameter<AnimationCurve>
    {
        public AnimationCurveParameter(AnimationCurve value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var component = (T)CreateInstance(typeof(T));
            component.name = typeof(T).Name;
            if (overrides)
            {
                foreach (var field in typeof(T).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (field.GetValue(component) is VolumeParameter parameter) parameter.overrideState = true;
            }
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T found) { component = found; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        VolumeProfile instance;
        public VolumeProfile profile
        {
            get
            {
                if (instance == null && sharedProfile != null)
                {
                    instance = ScriptableObject.CreateInstance<VolumeProfile>();
                    instance.name = sharedProfile.name + " (Instance)";
                    // Only the list is copied, so the instance shares its VolumeComponent objects
                    // with sharedProfile, and any change made through profile also reaches the
                    // shared asset, whereas Unity copies each component.
                    instance.components = new List<VolumeComponent>(sharedProfile.components);
                }
                return instance ?? sharedProfile;
            }
            set => instance = value;
        }
    }

    public sealed class VolumeManager
    {
        static VolumeManager current;
        public static VolumeManager instance => current ??= new VolumeManager();
    }
}
