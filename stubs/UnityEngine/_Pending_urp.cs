// Stands in for Unity: placeholders of types owned by other helpers, deleted once main has them.
using System;
namespace UnityEngine
{
    public class MaterialPropertyBlock { }
    public class ComputeShader : Object { }
    public class ComputeBuffer { }
    public class Light : Behaviour { }
    public class Renderer : Component { }
    public class Shader : Object { }
    public class Material : Object { public Material(Shader s) { } }
    public class Mesh : Object { }
    public class Texture : Object { public int width { get; set; } public int height { get; set; } }
    public class Texture2D : Texture { }
    public class Cubemap : Texture { }
    public class RenderTexture : Texture { public RenderTexture(int w, int h, int d) { width = w; height = h; } }
    public struct RenderTextureDescriptor { public int width, height; public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; } }
    public class GraphicsBuffer : Object { }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum MeshTopology { Triangles }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
}
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public class CommandBuffer { }
    public abstract class RenderPipelineAsset : ScriptableObject { }
    public static class GraphicsSettings { public static RenderPipelineAsset currentRenderPipeline { get; set; } }
    public struct RenderTargetIdentifier { }
    public struct ShaderTagId { }
    public struct CullingResults { }
    public struct DrawingSettings { }
    public struct FilteringSettings { }
    public struct RendererListParams { }
    public struct VisibleLight { }
    public struct ShadowSplitData { }
    public struct GlobalKeyword { }
    public enum SortingCriteria { None = 0, CommonOpaque = 59, CommonTransparent = 23 }
}
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0 }
}
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct { public T this[int i] { get => default; set { } } public int Length => 0; }
}
