/*
 * The fixed canvas: on a desktop the game can draw into a canvas of its own size instead of the
 * window's pixels (-canvas fixed, the desktop default; -canvas native turns it off). The world
 * camera renders into WorldTexture at RenderSize (the URP render scale carries the ratio), the
 * interface panels into InterfaceTexture, and a presenter camera shows both in WindowRect, the
 * largest rectangle of the canvas's aspect that fits the window, centred; the margins around it
 * take the loading picture's backdrop. Pointer maps window pixels into canvas pixels and ToWindow
 * maps back. Without the canvas every size is the window's own and both maps are the identity.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public static class FixedCanvas
    {
        /// <summary>The canvas size a fixed canvas opens at.</summary>
        public static readonly Vector2Int DefaultCanvasSize = new Vector2Int(1920, 1080);

        /// <summary>Whether the app can use a canvas at all: every desktop player, never a phone or tablet.</summary>
        public static bool AppUsesCanvas => !Application.isMobilePlatform;

        /// <summary>Whether the fixed canvas is on, from OpenDefaultWindow onward.</summary>
        public static bool Active { get; private set; }

        static Vector2Int canvas = DefaultCanvasSize;

        /// <summary>The canvas's width and height in pixels; the window's without the canvas.</summary>
        public static int Width => Active ? canvas.x : Screen.width;
        public static int Height => Active ? canvas.y : Screen.height;

        /// <summary>The height pointer positions are measured in (Pointer's space): the canvas's, or the window's.</summary>
        public static float PointerHeight => Height;

        /// <summary>The world render size the usual settings give: -renderSize WxH when given, else DefaultRenderSize.</summary>
        public static Vector2Int DefaultRenderSize { get; set; } = DefaultCanvasSize;

        /// <summary>The render size before the player's render size setting scales it.</summary>
        public static Vector2Int UsualRenderSize => ParseSize(LaunchArguments.Value("-renderSize")) ?? DefaultRenderSize;

        static Vector2Int? renderSize;
        /// <summary>The size the world renders at: the size last set, else the usual one.</summary>
        public static Vector2Int RenderSize => renderSize ?? (Active ? UsualRenderSize : new Vector2Int(Screen.width, Screen.height));

        /// <summary>What chose the render size, for the performance chip and reports; null when nothing did.</summary>
        public static string RenderChoice { get; set; }

        /// <summary>Whether the presenter outputs HDR.</summary>
        public static bool HdrOutput { get; set; }

        /// <summary>The render scale asked for above full size (-superSample), 1 when none.</summary>
        public static float SuperSample => float.TryParse(LaunchArguments.Value("-superSample"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) && s > 1f ? s : 1f;

        /// <summary>The textures the world camera and the interface panels draw into while the canvas is on.</summary>
        public static RenderTexture WorldTexture { get; private set; }
        public static RenderTexture InterfaceTexture { get; private set; }

        /// <summary>The interface texture's size, and the scale of the panel last adopted.</summary>
        public static Vector2Int InterfaceSize => new Vector2Int(Width, Height);
        public static float InterfaceScale { get; private set; } = 1f;

        static Camera presenter;
        static Camera world;

        /// <summary>Whether the camera is the one that shows the canvas in the window.</summary>
        public static bool IsPresenter(Camera camera) => camera != null && camera == presenter;

        /// <summary>
        /// Where the canvas sits in the window, in window pixels from the bottom left: the largest
        /// rectangle of the canvas's aspect, centred. The whole window without the canvas.
        /// </summary>
        public static Rect WindowRect
        {
            get
            {
                if (!Active || canvas.x <= 0 || canvas.y <= 0) return new Rect(0, 0, Screen.width, Screen.height);
                float scale = Mathf.Min(Screen.width / (float)canvas.x, Screen.height / (float)canvas.y);
                float w = canvas.x * scale, h = canvas.y * scale;
                return new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            }
        }

        /// <summary>A window pixel as a canvas pixel (both from the bottom left).</summary>
        public static Vector2 Pointer(Vector2 window)
        {
            if (!Active) return window;
            Rect rect = WindowRect;
            if (rect.width <= 0f || rect.height <= 0f) return window;
            return new Vector2((window.x - rect.x) * canvas.x / rect.width, (window.y - rect.y) * canvas.y / rect.height);
        }

        /// <summary>A canvas pixel as a window pixel; the inverse of Pointer.</summary>
        public static Vector2 ToWindow(Vector2 point)
        {
            if (!Active || canvas.x <= 0 || canvas.y <= 0) return point;
            Rect rect = WindowRect;
            return new Vector2(rect.x + point.x * rect.width / canvas.x, rect.y + point.y * rect.height / canvas.y);
        }

        /// <summary>Whether the mouse is over the canvas (any mouse position counts without the canvas or a mouse).</summary>
        public static bool MouseInside
        {
            get
            {
                if (Mouse.current == null) return true;
                Vector2 at = Mouse.current.position.ReadValue();
                return !Active ? at.x >= 0 && at.y >= 0 && at.x <= Screen.width && at.y <= Screen.height : WindowRect.Contains(at);
            }
        }

        /// <summary>Canvas pixels per panel point: the panel's own scale, as the interface texture is canvas-sized.</summary>
        public static float LayoutScale(PanelSettings panel) => panel != null && panel.scale > 0f ? panel.scale : 1f;

        /// <summary>The URP render scale that renders @width canvas pixels at RenderSize.</summary>
        public static float RenderScaleFor(int width) => width > 0 ? RenderSize.x / (float)width : 1f;

        /// <summary>Sets the pipeline's render scale for a target @width pixels wide.</summary>
        public static void ConfigurePipeline(UniversalRenderPipelineAsset asset, int width)
        {
            if (asset != null) asset.renderScale = RenderScaleFor(width);
        }

        /// <summary>Sets the world's render size and the pipeline's scale for it.</summary>
        public static void SetRenderSize(Vector2Int size)
        {
            renderSize = new Vector2Int(Mathf.Max(1, size.x), Mathf.Max(1, size.y));
            if (Active) ConfigurePipeline(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset, Width);
        }

        /// <summary>
        /// Opens the canvas as the launch asks: on a desktop unless -canvas native, at the default
        /// canvas size, with its two textures and the presenter camera.
        /// </summary>
        public static void OpenDefaultWindow()
        {
            if (Active || !AppUsesCanvas || LaunchArguments.Value("-canvas") == "native") return;
            canvas = DefaultCanvasSize;
            WorldTexture = new RenderTexture(canvas.x, canvas.y, 24) { name = "Fixed canvas world" };
            InterfaceTexture = new RenderTexture(canvas.x, canvas.y, 0) { name = "Fixed canvas interface" };
            var holder = new GameObject("Fixed canvas presenter");
            Object.DontDestroyOnLoad(holder);
            presenter = holder.AddComponent<Camera>();
            presenter.clearFlags = CameraClearFlags.SolidColor;
            presenter.backgroundColor = Color.black;
            presenter.cullingMask = 0;
            presenter.depth = 100;
            Active = true;
            if (world != null) AdoptCamera(world);
        }

        /// <summary>Points the world camera at the canvas's world texture and sets the render scale for it.</summary>
        public static void AdoptCamera(Camera camera)
        {
            world = camera;
            if (!Active || camera == null) return;
            camera.targetTexture = WorldTexture;
            ConfigurePipeline(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset, Width);
        }

        /// <summary>Hands a camera a capture had redirected back to the canvas (or to the window without it).</summary>
        public static void RestoreCamera(Camera camera)
        {
            if (camera == null) return;
            camera.targetTexture = Active && camera == world ? WorldTexture : null;
        }

        /// <summary>Draws a panel into the canvas's interface texture and keeps its scale.</summary>
        public static void AdoptPanel(PanelSettings panel)
        {
            if (panel == null) return;
            InterfaceScale = LayoutScale(panel);
            if (Active) panel.targetTexture = InterfaceTexture;
        }

        static Color backdropColour;
        static Texture backdropTexture;
        static Rect backdropPlace;
        static float backdropOpacity;

        /// <summary>Whether the window has margins around the canvas for a backdrop to fill.</summary>
        public static bool BackdropOn
        {
            get
            {
                if (!Active) return false;
                Rect rect = WindowRect;
                return rect.width < Screen.width - 0.5f || rect.height < Screen.height - 0.5f;
            }
        }

        /// <summary>The colour and picture (placed in window pixels) the presenter draws in the margins.</summary>
        public static void SetBackdrop(Color colour, Texture texture, Rect place, float opacity)
        {
            backdropColour = colour;
            backdropTexture = texture;
            backdropPlace = place;
            backdropOpacity = opacity;
            if (presenter != null) presenter.backgroundColor = colour;
        }

        /// <summary>Forgets the backdrop picture when it is this texture, so it may be destroyed.</summary>
        public static void DropBackdrop(Texture texture)
        {
            if (texture == null || backdropTexture != texture) return;
            backdropTexture = null;
            backdropPlace = default;
            backdropOpacity = 0f;
        }

        static Vector2Int? ParseSize(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.ToLowerInvariant().Split('x');
            return parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h) && w > 0 && h > 0
                ? new Vector2Int(w, h) : (Vector2Int?)null;
        }
    }
}
