// Stands in for Unity: placeholders of core and render members the input helper's files use until
// Objects.cs, Runtime.cs, Coroutines.cs and Rendering.cs land on main. Delete then.
using System;
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Array.Empty<T>();
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !ReferenceEquals(a, b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => 0;
        public static implicit operator bool(Object o) => o is object;
    }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public class GameObject : Object
    {
        public SceneManagement.Scene scene => default;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
    }
    public class Component : Object
    {
        public GameObject gameObject { get; }
        public Transform transform { get; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => this.tag == tag;
    }
    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 lossyScale { get; }
        public Matrix4x4 localToWorldMatrix { get; }
    }
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }
    public class MonoBehaviour : Behaviour { }
    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        internal virtual bool Finished() => false;
        public bool isDone => Finished();
        public event Action<AsyncOperation> completed;
    }
    public static class Time
    {
        public static int frameCount => 0;
        public static double realtimeSinceStartupAsDouble => 0;
    }
    public static class Application
    {
        public static string companyName => "";
        public static string productName => "";
    }
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
    public class Texture : Object { public int width { get; set; } public int height { get; set; } }
    public class Texture2D : Texture { public Texture2D(int width, int height) { } }
    public class RenderTexture : Texture { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
}
