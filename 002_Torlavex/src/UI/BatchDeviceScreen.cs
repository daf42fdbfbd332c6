/*
 * Lets a batch-mode self test see the screen as a phone would. When Active holds, AdoptPanel
 * points a panel at a render texture with the launch profile's aspect, and AdoptCamera confines
 * the world camera to the same top-left part of the screen. PixelRect works that part out from the
 * screen and the profile on every read, and the texture is made again whenever its size changes.
 * Outside an active self test, every call leaves panels and cameras as they are.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// A simulator-shaped window of the screen, for batch-mode
    /// self tests: the panels draw into a texture the shape of
    /// the launch profile, and the world camera into the same
    /// part of the screen. Every ordinary run keeps its buffer
    /// untouched.
    /// </summary>
    public static class BatchDeviceScreen
    {
        static RenderTexture texture;

        /// <summary>Whether this run draws its panels into the
        /// window texture: a batch-mode self test with a launch
        /// profile, in an app that uses the canvas but not a
        /// fixed one. Checked when something adopts the texture,
        /// not baked in at load.</summary>
        public static bool Active =>
            Application.isBatchMode
            && InterfaceLayout.LaunchProfile != null
            && !FixedCanvas.Active && FixedCanvas.AppUsesCanvas
            && System.Array.IndexOf(LaunchArguments.All, "-selfTest") >= 0;

        /// <summary>Sets the camera to draw the whole texture, and
        /// returns the rect it had.</summary>
        public static Rect WholeTexture(Camera camera)
        {
            // A caller can hand the returned rect back to camera.rect to undo this.
            var view = camera.rect; camera.rect = new Rect(0, 0, 1, 1); return view;
        }

        /// <summary>The window inside the screen: the profile's
        /// aspect, at the screen's top left; the whole screen
        /// when there is no profile.</summary>
        public static RectInt PixelRect
        {
            get
            {
                var extra = InterfaceLayout.LaunchProfile;
                if (!extra.HasValue || extra.Value.Width <= 0 || extra.Value.Height <= 0)
                    return new RectInt(0, 0, Screen.width, Screen.height);
                // With a 1920 × 1080 screen and a 1000 × 2000 profile, w = min(1920, 540) = 540
                // and h = min(1080, 3840) = 1080, a 540 × 1080 window.
                int w = Mathf.Min(Screen.width, Mathf.RoundToInt(Screen.height
                    * extra.Value.Width / extra.Value.Height));
                int h = Mathf.Min(Screen.height, Mathf.RoundToInt(Screen.width
                    * extra.Value.Height / extra.Value.Width));
                // Screen y counts up from the bottom, so Screen.height − h puts the window's top
                // at the screen's top.
                return new RectInt(0, Screen.height - h, w, h);
            }
        }

        /// <summary>
        /// The width panels lay out in: the window's when Active, else the whole screen's.
        /// </summary>
        public static int PanelPixelsWide => Active ? PixelRect.width : Screen.width;

        public static void AdoptPanel(PanelSettings panel)
        {
            if (!Active || panel == null) return;
            panel.targetTexture = Texture;
        }

        public static void AdoptCamera(Camera camera)
        {
            if (!Active || camera == null) return;
            var r = PixelRect;
            // PixelRect again, as the fractions of the screen that Camera.rect takes.
            camera.rect = new Rect(0, (float)r.y / Screen.height,
                (float)r.width / Screen.width, (float)r.height / Screen.height);
        }

        static RenderTexture Texture
        {
            get
            {
                var r = PixelRect;
                // Reused while the window keeps its size; otherwise a new texture with a 24-bit
                // depth buffer is made and logged.
                if (texture != null && texture.width == r.width && texture.height == r.height) return texture;
                if (texture != null) { texture.Release(); Object.Destroy(texture); }
                texture = new RenderTexture(r.width, r.height, 24, RenderTextureFormat.ARGB32)
                    { name = "BatchDeviceScreen" };
                Debug.Log($"Batch device screen: {InterfaceLayout.LaunchProfile?.Name} in batch mode's " +
                    $"{Screen.width} × {Screen.height} screen: the panels draw into " +
                    $"{r.width} × {r.height} pixels at its top left, and the world camera into the same part.");
                return texture;
            }
        }
    }
}
