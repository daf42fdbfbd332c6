// Stands in for Unity: placeholders the UI helper needs until the render and input helpers' files land on main. Delete then.
namespace UnityEngine
{
    public class Texture : Object { public virtual int width { get; set; } public virtual int height { get; set; } }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel }
    [System.Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }
    public class Event { public EventType type { get; set; } public Vector2 mousePosition { get; set; } public Vector2 delta { get; set; } public int button { get; set; } public int clickCount { get; set; } public EventModifiers modifiers { get; set; } }
}
