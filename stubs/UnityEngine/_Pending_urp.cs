// Stands in for Unity: placeholders of types owned by other helpers, deleted once main has them.
using System;
namespace UnityEngine
{
    public class Object { public string name { get; set; } public HideFlags hideFlags { get; set; } public static implicit operator bool(Object o) => o is not null; public static void Destroy(Object o) { } public static void DestroyImmediate(Object o) { } }
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public class MaterialPropertyBlock { }
    public class ComputeShader : Object { }
    public static class Mathf { public static float Clamp(float v, float a, float b) => Math.Min(Math.Max(v, a), b); public static int Clamp(int v, int a, int b) => Math.Min(Math.Max(v, a), b); public static float Max(float a, float b) => Math.Max(a, b); }
    public class Component : Object { public GameObject gameObject => null; public Transform transform => null; public T GetComponent<T>() => default; }
    public class GameObject : Object { public T AddComponent<T>() where T : Component, new() => new T(); }
    public class Transform : Component { }
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); public static ScriptableObject CreateInstance(System.Type t) => (ScriptableObject)System.Activator.CreateInstance(t); }
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector3 { public static Vector3 operator +(Vector3 a, Vector3 b) => a; public static Vector3 operator *(Vector3 a, float b) => a; public float x, y, z; public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } public static Vector3 zero => default; }
        public struct Vector4 { public static Vector4 zero => default; public float x, y, z, w; public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; } }
    public struct Vector2Int { public int x, y; }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color white => new Color(1, 1, 1); public static Color black => new Color(0, 0, 0); public static Color clear => new Color(0, 0, 0, 0); }
    public struct Matrix4x4 { public static Matrix4x4 identity => default; }
    public struct Quaternion { public static Quaternion identity => default; }
    public struct Rect { public Rect(float x, float y, float w, float h) { } }
    public struct Keyframe { }
    public class AnimationCurve { }
    public class Gradient { }
    public class Camera : Behaviour { }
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
    public struct Color32 { public byte r, g, b, a; public static implicit operator Color32(Color c) => default; }
    public static class Time { public static float time => 0f; public static float realtimeSinceStartup => 0f; }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponentAttribute : System.Attribute { public RequireComponentAttribute(System.Type t) { } }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth }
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
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
}
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0 }
}
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct { public T this[int i] { get => default; set { } } public int Length => 0; }
}
