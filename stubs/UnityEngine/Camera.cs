// Stands in for Unity: Camera with its projection math, CameraClearFlags, CameraType, the IMGUI types
// (Event, EventType, EventModifiers, GUI, GUIUtility, GUIStyle) and GL. Not the engine; only what Torlavex
// calls. Nothing is drawn: Render and the GUI calls do nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        static readonly List<Camera> made = new List<Camera>();
        float? aspectSet;
        Matrix4x4? projectionSet, worldToCameraSet;
        Rect viewport = new Rect(0f, 0f, 1f, 1f);

        public Camera() { lock (made) made.Add(this); }

        // Cameras that render: enabled, in an active object and not destroyed.
        static List<Camera> Live()
        {
            lock (made)
            {
                made.RemoveAll(c => c == null);
                return made.FindAll(c => c.isActiveAndEnabled);
            }
        }

        public static Camera main
        {
            get
            {
                lock (made)
                {
                    foreach (var c in made)
                        if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                    return null;
                }
            }
        }

        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            var live = Live();
            var n = Math.Min(live.Count, cameras.Length);
            for (var i = 0; i < n; i++) cameras[i] = live[i];
            return n;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>
        /// This stub always returns zero, whereas Unity gives the camera's velocity as it moves
        /// between frames.
        /// </summary>
        public Vector3 velocity => Vector3.zero;

        public Rect rect
        {
            get => viewport;
            set
            {
                float x0 = Mathf.Clamp01(value.xMin), y0 = Mathf.Clamp01(value.yMin);
                float x1 = Mathf.Clamp01(value.xMax), y1 = Mathf.Clamp01(value.yMax);
                viewport = new Rect(x0, y0, Mathf.Max(0f, x1 - x0), Mathf.Max(0f, y1 - y0));
            }
        }

        // The target's size: the render texture when there is one, else the screen.
        Vector2 TargetSize => targetTexture != null
            ? new Vector2(targetTexture.width, targetTexture.height)
            : new Vector2(Screen.width, Screen.height);

        public Rect pixelRect
        {
            get
            {
                var size = TargetSize;
                return new Rect(viewport.x * size.x, viewport.y * size.y, viewport.width * size.x, viewport.height * size.y);
            }
            set
            {
                var size = TargetSize;
                rect = new Rect(value.x / size.x, value.y / size.y, value.width / size.x, value.height / size.y);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        public float aspect
        {
            get
            {
                if (aspectSet is float set) return set;
                var r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set => aspectSet = value;
        }

        public void ResetAspect() => aspectSet = null;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (projectionSet is Matrix4x4 set) return set;
                if (orthographic)
                {
                    var h = orthographicSize;
                    var w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
            set => projectionSet = value;
        }

        public void ResetProjectionMatrix() => projectionSet = null;

        // View space as OpenGL has it: the camera looks down -Z, while in the world it looks down its +Z.
        public Matrix4x4 worldToCameraMatrix
        {
            get => worldToCameraSet ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => worldToCameraSet = value;
        }

        public void ResetWorldToCameraMatrix() => worldToCameraSet = null;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        public void Render() { }

        public void CopyFrom(Camera other)
        {
            if (other == null) throw new NullReferenceException("Camera.CopyFrom: the other camera is null");
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            cameraType = other.cameraType;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling;
            viewport = other.viewport;
            aspectSet = other.aspectSet;
            projectionSet = other.projectionSet;
            worldToCameraSet = other.worldToCameraSet;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // Screen and viewport points carry in z the distance in front of the camera, in world units.
        public Vector3 WorldToViewportPoint(Vector3 position) => WorldToViewportPoint(position, MonoOrStereoscopicEye.Mono);

        /// <summary>
        /// The eye argument is ignored here and in the ray and frustum-corner methods, so every eye
        /// uses the one view and projection. When rendering in stereo, Unity uses that eye's own
        /// matrices.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position, MonoOrStereoscopicEye eye)
        {
            var view = worldToCameraMatrix.MultiplyPoint(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            var w = Mathf.Abs(clip.w) > 1e-20f ? clip.w : 1e-20f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => ViewportToScreenPoint(WorldToViewportPoint(position, eye));

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var r = pixelRect;
            return new Vector3(r.width != 0f ? (position.x - r.x) / r.width : 0f, r.height != 0f ? (position.y - r.y) / r.height : 0f, position.z);
        }

        // The view-space point at the given viewport point whose distance in front of the camera is depth.
        Vector3 ViewPoint(Vector3 viewportPoint, float depth)
        {
            var unproject = projectionMatrix.inverse;
            float x = viewportPoint.x * 2f - 1f, y = viewportPoint.y * 2f - 1f;
            var a = Unproject(unproject, x, y, -1f);
            var b = Unproject(unproject, x, y, 1f);
            var dz = b.z - a.z;
            var t = Mathf.Abs(dz) > 1e-20f ? (-depth - a.z) / dz : 0f;
            return a + (b - a) * t;
        }

        static Vector3 Unproject(Matrix4x4 inverse, float x, float y, float z)
        {
            var v = inverse * new Vector4(x, y, z, 1f);
            var w = Mathf.Abs(v.w) > 1e-20f ? v.w : 1e-20f;
            return new Vector3(v.x / w, v.y / w, v.z / w);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position) => cameraToWorldMatrix.MultiplyPoint(ViewPoint(position, position.z));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        // Rays start on the near plane.
        public Ray ViewportPointToRay(Vector3 position)
        {
            var toWorld = cameraToWorldMatrix;
            var near = toWorld.MultiplyPoint(ViewPoint(position, nearClipPlane));
            var far = toWorld.MultiplyPoint(ViewPoint(position, farClipPlane));
            return new Ray(near, far - near);
        }

        public Ray ViewportPointToRay(Vector3 position, MonoOrStereoscopicEye eye) => ViewportPointToRay(position);
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector3 position, MonoOrStereoscopicEye eye) => ScreenPointToRay(position);

        // Corners in the camera's local space (+Z forward): bottom-left, top-left, top-right, bottom-right.
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            if (outCorners == null || outCorners.Length < 4) throw new ArgumentException("outCorners minimum size is 4", nameof(outCorners));
            var corners = new[]
            {
                new Vector3(viewport.xMin, viewport.yMin), new Vector3(viewport.xMin, viewport.yMax),
                new Vector3(viewport.xMax, viewport.yMax), new Vector3(viewport.xMax, viewport.yMin),
            };
            for (var i = 0; i < 4; i++)
            {
                var p = ViewPoint(corners[i], z);
                outCorners[i] = new Vector3(p.x, p.y, -p.z);
            }
        }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7,
        Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14,
        DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21, TouchDown = 30, TouchUp = 31,
        TouchMove = 32, TouchEnter = 33, TouchLeave = 34, TouchStationary = 35
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    // The legacy input manager: the game reads input through the Input System and names this class only
    // in an alias.
    public static class Input { }

    public class Event
    {
        public Event() { }
        public Event(int displayIndex) { this.displayIndex = displayIndex; }
        public Event(Event other)
        {
            type = other.type; mousePosition = other.mousePosition; delta = other.delta; button = other.button;
            clickCount = other.clickCount; modifiers = other.modifiers; pressure = other.pressure;
            character = other.character; displayIndex = other.displayIndex;
        }

        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public float pressure { get; set; }
        public char character { get; set; }
        public int displayIndex { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag or EventType.ContextClick;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    /// <summary>
    /// In this stub systemCopyBuffer is a plain string held by the process. Unity's
    /// systemCopyBuffer reads and writes the operating system's clipboard, which other programs
    /// share.
    /// </summary>
    public static class GUIUtility
    {
        // The clipboard of this process: what is copied can be pasted back.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GL
    {
        // The stand-in's device keeps OpenGL's clip space, so the projection passes through unchanged.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
        /// <summary>
        /// The body is empty in this stub, so the callback is never run. Unity calls the native
        /// plugin callback with the event ID on the render thread.
        /// </summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : new Vector2(worldPoint.x, worldPoint.y);
    }
}
