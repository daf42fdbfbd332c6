// Stands in for Unity: placeholders the UI helper needs until the owning helpers' files land on main. Deleted after merge.
using System;
namespace UnityEngine
{
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public static Vector2 zero => default; public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y); public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y); public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d); public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d); public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0); public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y); public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y; public static bool operator !=(Vector2 a, Vector2 b) => !(a == b); public static Vector2 one => new Vector2(1, 1); }
    public struct Vector3 { public float x, y, z; public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; } public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; } public static Vector3 zero => default; public static Vector3 one => new Vector3(1, 1, 1); public static Vector3 forward => new Vector3(0, 0, 1); public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z; public static bool operator !=(Vector3 a, Vector3 b) => !(a == b); }
    public struct Vector4 { public float x, y, z, w; }
    public struct Vector2Int { public int x, y; public Vector2Int(int x, int y) { this.x = x; this.y = y; } }
    public struct Matrix4x4 { }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color clear => default; public static Color black => new Color(0, 0, 0, 1); public static Color white => new Color(1, 1, 1, 1); public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a; public static bool operator !=(Color x, Color y) => !(x == y); public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    public struct Color32 { public byte r, g, b, a; public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; } }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float w, float h) { this.x = x; this.y = y; width = w; height = h; } public Rect(Vector2 p, Vector2 s) : this(p.x, p.y, s.x, s.y) { } public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } } public Vector2 size => new Vector2(width, height); public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height; public Vector2 center => new Vector2(x + width / 2, y + height / 2); public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax; public static Rect zero => default; public Vector2 min => new Vector2(x, y); public Vector2 max => new Vector2(xMax, yMax); public static Rect MinMaxRect(float a, float b, float c, float d) => new Rect(a, b, c - a, d - b); public bool Overlaps(Rect o, bool allowInverse) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax; public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height; public static bool operator !=(Rect a, Rect b) => !(a == b); }
    public class Object { public string name { get; set; } public static implicit operator bool(Object o) => o is not null; }
    public class Component : Object { }
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Camera : Behaviour { public Vector3 WorldToScreenPoint(Vector3 p) => p; }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public class Event { public EventType type; public Vector2 mousePosition; public Vector2 delta; public int button; public int clickCount; public EventModifiers modifiers; }
    public static class Screen { public static int width => 1920; public static int height => 1080; public static float dpi => 96; }
    public static class Time { public static float realtimeSinceStartup => 0; }
    public static class Debug { public static void LogException(Exception e) { } }
    public class TextAsset : Object { }
}
