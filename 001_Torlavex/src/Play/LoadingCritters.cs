/*
 * Draws small walking animals over a loading screen, or hands them to a compositor, and shares one
 * sprite page among every instance by counting holds on it. A screen calls Show each frame. With
 * on set, Show takes a hold, picks up the finished asynchronous load, and then either passes a
 * layout plan to LoadingCritterCompositor.Tick or steps its own CritterScene and asks for a
 * repaint. The repaint runs Draw, which writes one mesh of shadow quads and one of sprite quads
 * through the shared corners buffer. With on cleared, Show drops the scene, ends the compositor's
 * use and releases the hold, and the last release passes the page to Unload.
 */
using System;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>The small pixel animals walking past the loading screen's card. This element draws them as quads with
    /// their shadows, unless the loading picture's compositor takes them over.</summary>
    public sealed partial class LoadingCritters : VisualElement
    {
        public const string Folder = "LoadingCritters";
        public const string PageName = "critters";

        /// <summary>
        /// Shared by every instance: the parsed sheet is kept once made, while page and request
        /// live only while holders is above zero.
        /// </summary>
        static CritterSheet sheet;
        static ResourceRequest request;
        static Texture2D page;
        static int holders;

        /// <summary>Unloads the sheet's page once the last loading screen has released it.</summary>
        public static Action<Texture2D> Unload;

        /// <summary>
        /// Null while hidden and whenever the compositor draws, so Draw then emits nothing.
        /// </summary>
        CritterScene scene;
        bool holding;
        /// <summary>
        /// Fixed on the first hand-off to the compositor, so repeated Ticks keep one plan until
        /// Show(false) clears it.
        /// </summary>
        int? planSeed;

        public CritterScene Scene => scene;

        /// <summary>Overrides the seed the loading screen would otherwise pick at random. Set from the
        /// `-loadingCrittersSeed` launch argument.</summary>
        public int? Seed;

        /// <summary>The frame on which this element last stepped its scene.</summary>
        public static int LastStepFrame { get; private set; }

        static Texture2D shadow;
        const int ShadowWidth = 64, ShadowHeight = 32;
        /// <summary>
        /// When above zero, each step advances the scene by exactly this amount instead of the real
        /// elapsed time.
        /// </summary>
        static readonly float fixedStep = CaptureStep();

        /// <summary>
        /// The `-loadingCrittersStep` launch argument, in seconds of scene time per step, else the
        /// fixed frame step of a capture run (Time.captureDeltaTime); 0 in ordinary play.
        /// </summary>
        static float CaptureStep() =>
            float.TryParse(LaunchArguments.Value("-loadingCrittersStep"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var step) && step > 0f ? step
            : Time.captureDeltaTime > 0f ? Time.captureDeltaTime : 0f;
        /// <summary>
        /// Scratch buffer shared by Draw and Quad: Quad reads the four entries just filled, so
        /// every fill must come right before its Quad call.
        /// </summary>
        static readonly Vector2[] corners = new Vector2[4];

        /// <summary>True when the screen need not wait for the animals: nothing is held or loading, the scene has run its
        /// first 0.6 seconds, or the compositor draws them.</summary>
        public bool Settled => !holding || (page == null && request == null) || scene is { Time: >= 0.6f } || LoadingCritterCompositor.Draws(this);

        public LoadingCritters()
        {
            name = "loading-critters";
            // The overlay never takes pointer events from the card beneath it.
            pickingMode = PickingMode.Ignore;

            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0;

            // Draw runs on each repaint that Show or Compositor asks for.
            generateVisualContent += Draw;

            // An absent or non-numeric argument leaves Seed null, so each new scene picks its own
            // seed.
            if (int.TryParse(LaunchArguments.Value("-loadingCrittersSeed") ?? "", out var seed))
            {
                Seed = seed;
            }
        }

        /// <summary>The sheet's frame data: parsed once, then kept.</summary>
        public static CritterSheet Sheet
        {
            get
            {
                if (sheet != null)
                {
                    return sheet;
                }

                var file = Resources.Load<TextAsset>(Folder + "/" + PageName);
                // A missing asset returns null without caching anything, so later calls try again,
                // and Show treats null as not ready.
                if (file == null)
                {
                    return null;
                }

                sheet = CritterSheet.Parse(file.text);
                // Only the parsed sheet is kept; the text asset is unloaded at once.
                Resources.UnloadAsset(file);
                return sheet;
            }
        }

        /// <summary>
        /// Called every frame: on=false tears everything down, and on=true loads, hands off or
        /// steps; time is used only to measure the step.
        /// </summary>
        public void Show(bool on, float time, VisualElement card)
        {
            if (!on)
            {
                if (scene != null)
                {
                    // Draw returns early on a null scene, so this repaint clears the last frame it
                    // drew.
                    MarkDirtyRepaint();
                }

                scene = null;
                LoadingCritterCompositor.End(this);
                planSeed = null;
                Release();
                // A negative lastTime makes the next step zero long.
                lastTime = -1;
                return;
            }

            // Hold counts an instance once, however many frames call it.
            Hold();

            // A finished request that yields no texture leaves both page and request null, and no
            // new load starts while this instance keeps its hold.
            if (page == null && request != null && request.isDone)
            {
                page = request.asset as Texture2D;
                request = null;
            }

            if (page == null || Sheet == null)
            {
                return;
            }

            var width = layout.width;
            var height = layout.height;
            // Nothing is stepped until layout gives the element a size.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            // The card in this element's own space; a card without a panel gives an empty rect.
            var cardRect = card == null || card.panel == null
                ? default
                : this.WorldToLocal(card.worldBound);

            // The compositor draws the animals when it can; then this element draws none of its own.
            var unitsPerPixel = 1 / Mathf.Max(0.01f, panel?.scaledPixelsPerPoint ?? 1);
            var window = FixedCanvas.WindowRect;
            // Cut when a window rect is set and is narrower than the screen by two pixels or more:
            // a 1918-wide window on a 1920 screen is cut, a 1919-wide one is not.
            var cut = window.width > 0 && window.width < Screen.width - 1;
            if (Compositor(width, height, cardRect, unitsPerPixel, cut))
            {
                return;
            }

            // Made only after the compositor declines; after a hand-off it starts fresh with a new
            // seed unless Seed is set.
            scene ??= new CritterScene(Sheet, Seed ?? Environment.TickCount);

            // One fixed step per frame when a fixed step is set, else the elapsed time.
            var delta = lastTime < 0 ? 0 : (fixedStep > 0 ? fixedStep : time - lastTime);
            // First step after creation or reset: lastTime is -1, so delta is 0; later, with no
            // fixed step, time 2.50 after 2.48 gives 0.02.
            scene.Step(delta, CritterScene.Layout(width, height, cardRect, unitsPerPixel), cut);
            lastTime = time;

            // LoadingFilm captures a frame only when this equals Time.frameCount.
            LastStepFrame = Time.frameCount;
            MarkDirtyRepaint();
        }

        /// <summary>Asks the compositor to fade the picture out over the given seconds.</summary>
        public void FadeOut(float seconds) => LoadingCritterCompositor.Fade(this, seconds);

        /// <summary>Hands the animals to the compositor. False when it is off or does not take them.</summary>
        bool Compositor(float width, float height, Rect cardRect, float unitsPerPixel, bool cut)
        {
            // Falls back to self-drawing when detached, when the compositor is switched off, or
            // when no window corners are found.
            if (panel == null || LoadingCritterCompositor.Off != null || !LoadingPictureCompositor.WindowCorners(panel, out var topLeft, out var topRight))
            {
                return false;
            }

            // Panel units of the window per screen pixel: corners 0 and 960 on a 1920 screen give
            // 0.5, so pixelsPerUnit is 2; the Max guards a zero screen width.
            var scale = (topRight.x - topLeft.x) / Mathf.Max(1, Screen.width);
            if (scale <= 0)
            {
                return false;
            }

            // The ??= keeps the first seed for every later Tick.
            var seed = planSeed ??= Seed ?? Environment.TickCount;
            var layout = new CritterPlan.Layout
            {
                bands = CritterScene.Layout(width, height, cardRect, unitsPerPixel),
                edgeFade = cut,
                origin = topLeft - worldBound.position,
                pixelsPerUnit = 1 / scale,
            };

            // False means the compositor does not take the animals this frame, and the element
            // draws them itself.
            if (!LoadingCritterCompositor.Tick(this, page, Sheet, seed, layout))
            {
                return false;
            }

            // Clears what the element last drew now that the compositor owns the picture.
            if (scene != null)
            {
                MarkDirtyRepaint();
            }

            scene = null;
            lastTime = -1;
            return true;
        }

        void Hold()
        {
            if (holding)
            {
                return;
            }

            holding = true;
            // Only the first holder starts the load, and only when none is loaded or pending.
            holders++;
            if (page == null && request == null)
            {
                request = Resources.LoadAsync<Texture2D>(Folder + "/" + PageName);
            }
        }

        void Release()
        {
            if (!holding)
            {
                return;
            }

            holding = false;
            // Only the last release frees the page; earlier releases just drop the count.
            if (--holders > 0)
            {
                return;
            }

            holders = 0;
            if (page != null)
            {
                Unload.Invoke(page);
            }

            // Dropping the request forgets a pending load, so the next Hold starts a new one.
            page = null;
            request = null;
        }

        /// <summary>The alpha of the soft elliptical shadow at one pixel: a squared falloff from the centre.</summary>
        static byte ShadowAlpha(int x, int y)
        {
            // Pixel centres mapped to -1..1: x 31 gives about -0.016, y 15 about -0.031, so t is
            // near 1 and alpha 254; corner pixel 0,0 lands outside the unit ellipse and gets 0.
            var outX = (x + 0.5f) / ShadowWidth * 2 - 1;
            var outY = (y + 0.5f) / ShadowHeight * 2 - 1;
            var t = Mathf.Clamp01(1 - (outX * outX + outY * outY));
            return (byte)(255 * t * t);
        }

        /// <summary>The shadow bitmap as RGBA bytes with only the alpha set, and its size.</summary>
        internal static byte[] ShadowPixels(out int width, out int height)
        {
            width = ShadowWidth;
            height = ShadowHeight;
            // Row-major RGBA with red, green and blue left at zero.
            var pixels = new byte[ShadowWidth * ShadowHeight * 4];
            for (var y = 0; y < ShadowHeight; y++)
            {
                for (var x = 0; x < ShadowWidth; x++)
                {
                    pixels[(y * ShadowWidth + x) * 4 + 3] = ShadowAlpha(x, y);
                }
            }

            return pixels;
        }

        static Texture2D Shadow()
        {
            if (shadow != null)
            {
                return shadow;
            }

            // Built once and kept for the process; DontSave keeps it out of saved scenes.
            shadow = new Texture2D(ShadowWidth, ShadowHeight, TextureFormat.RGBA32, false)
            {
                name = "Loading critter shadow",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };

            // White colour channels, so the vertex tint alone colours the shadow.
            var pixels = new Color32[ShadowWidth * ShadowHeight];
            for (var y = 0; y < ShadowHeight; y++)
            {
                for (var x = 0; x < ShadowWidth; x++)
                {
                    pixels[y * ShadowWidth + x] = new Color32(255, 255, 255, ShadowAlpha(x, y));
                }
            }

            shadow.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is dropped once uploaded.
            shadow.Apply(false, true);
            return shadow;
        }

        /// <summary>The shadows first, then the animals over them.</summary>
        void Draw(MeshGenerationContext context)
        {
            // Nothing to draw while hidden, while the page is unloaded, or while the compositor
            // owns the animals.
            if (scene == null || page == null)
            {
                return;
            }

            var shadows = scene.Shadows;
            if (shadows.Count > 0)
            {
                // One allocation for all shadows: four vertices and six indices per quad.
                var shadowMesh = context.Allocate(4 * shadows.Count, 6 * shadows.Count, Shadow());
                // The texture may sit in an atlas, so UVs are mapped into this region.
                var cloth = shadowMesh.uvRegion;
                for (var i = 0; i < shadows.Count; i++)
                {
                    var drop = shadows[i];
                    var tint = new Color(0, 0, 0, drop.alpha);
                    var half = new Vector2(drop.width / 2, drop.height / 2);
                    corners[0] = drop.centre + new Vector2(-half.x, -half.y);
                    corners[1] = drop.centre + new Vector2(half.x, -half.y);
                    corners[2] = drop.centre + new Vector2(half.x, half.y);
                    corners[3] = drop.centre + new Vector2(-half.x, half.y);

                    // The whole shadow texture, with v 1 at the top corners.
                    Quad(shadowMesh, i, cloth, tint, 0, 1, 1, 0);
                }
            }

            var list = scene.Sprites;
            if (list.Count == 0)
            {
                return;
            }

            var mesh = context.Allocate(4 * list.Count, 6 * list.Count, page);
            var region = mesh.uvRegion;
            var width = page.width;
            var height = page.height;

            for (var i = 0; i < list.Count; i++)
            {
                var sprite = list[i];
                // Fills the shared corners buffer for this sprite.
                CritterScene.Corners(sprite, corners);

                // Frame rects run top-down on the page; a mirrored sprite swaps its u coordinates.
                var frame = sprite.frame.rect;
                var left = frame.xMin / width;
                var right = frame.xMax / width;
                // A frame from y 0 to 16 on a 256-tall page gives top 1 and bottom 0.9375.
                var top = 1 - frame.yMin / height;
                var bottom = 1 - frame.yMax / height;
                Quad(mesh, i, region, new Color(1, 1, 1, sprite.alpha), sprite.mirror ? right : left, sprite.mirror ? left : right, top, bottom);
            }
        }

        static void Quad(MeshWriteData mesh, int index, Rect region, Color tint, float uLeft, float uRight, float vTop, float vBottom)
        {
            // Maps a 0..1 texture coordinate into the mesh's UV region.
            Vector2 Uv(float u, float v) => new Vector2(region.x + u * region.width, region.y + v * region.height);

            mesh.SetNextVertex(new Vertex { position = new Vector3(corners[0].x, corners[0].y, Vertex.nearZ), tint = tint, uv = Uv(uLeft, vTop) });
            mesh.SetNextVertex(new Vertex { position = new Vector3(corners[1].x, corners[1].y, Vertex.nearZ), tint = tint, uv = Uv(uRight, vTop) });
            mesh.SetNextVertex(new Vertex { position = new Vector3(corners[2].x, corners[2].y, Vertex.nearZ), tint = tint, uv = Uv(uRight, vBottom) });
            mesh.SetNextVertex(new Vertex { position = new Vector3(corners[3].x, corners[3].y, Vertex.nearZ), tint = tint, uv = Uv(uLeft, vBottom) });

            // Each quad owns four vertices from 4 × index, split into triangles 0-1-2 and 2-3-0.
            var start = (ushort)(4 * index);
            mesh.SetNextIndex(start);
            mesh.SetNextIndex((ushort)(start + 1));
            mesh.SetNextIndex((ushort)(start + 2));
            mesh.SetNextIndex((ushort)(start + 2));
            mesh.SetNextIndex((ushort)(start + 3));
            mesh.SetNextIndex(start);
        }

        /// <summary>
        /// Negative means there has been no step since the last reset.
        /// </summary>
        float lastTime = -1;
    }
}
