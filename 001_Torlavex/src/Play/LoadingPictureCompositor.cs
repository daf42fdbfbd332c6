/*
 * Mirrors the loading picture in a native compositor layer that draws the same pan around a
 * rounded hole at the card, and leaves the picture to the game's own frames when that layer is
 * unavailable. Off decides once per run whether the layer is used. LoadingPicture.Show calls Tick
 * every frame: Tick opens the layer for the current entry with the JPEG bytes and the pan's age,
 * then Place sends the picture's box, the hole and a sampled pan table in top-left window pixels.
 * All state is static: one owning picture at a time, the last values sent so unchanged ones are
 * not sent again, and a failed flag that keeps the layer off for the rest of the run once it is
 * set.
 */
using System;
using System.Runtime.InteropServices;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// The system compositor's end of the loading picture: a native layer that draws the
    /// picture's pan around a hole where the card sits, placed from the card's measured bounds.
    /// </summary>
    public static class LoadingPictureCompositor
    {
        /// <summary>
        /// Decide requires TFPicture_Version to return exactly this value.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// The pan table has PanSamples + 1 rows, the extra row closing the loop.
        /// </summary>
        public const int PanSamples = 240;
        /// <summary>
        /// Number of recent frames whose card positions the hole must cover.
        /// </summary>
        public const int HoleFrames = 3;
        /// <summary>
        /// Added on every side of the card's hole and to its corner radius, in pixels.
        /// </summary>
        public const float HoleMargin = 1f;
        /// <summary>
        /// Seconds the native pan's age may differ from the game's before Tick opens the layer
        /// again.
        /// </summary>
        public const float AgeTolerance = 0.5f;
        /// <summary>
        /// Number of calls without a layer that Waiting counts before its single warning.
        /// </summary>
        public const int WaitFrames = 30;

        /// <summary>
        /// The cached result of Decide; decided marks it as computed, since null is itself a valid
        /// answer.
        /// </summary>
        static string off;
        /// <summary>
        /// logged makes Log write once per run; failed is set by Fail and never cleared.
        /// </summary>
        static bool decided, logged, failed;
        static bool fading;
        static bool waitLogged;
        static Rect loggedBox;
        static int waited;
        /// <summary>
        /// The one picture whose layer is open, and the entry that layer was opened with.
        /// </summary>
        static LoadingPicture owner;
        static string ownerEntry;
        /// <summary>
        /// The last values passed to TFPicture_Place; they are reset when a layer opens so its
        /// first Place always sends.
        /// </summary>
        static Rect sentBox;
        static Rect sentHole;
        static float sentRadius;
        static Vector2Int sentScreen;
        /// <summary>
        /// The pan table, built once on the first Place.
        /// </summary>
        static float[] keys;

        /// <summary>
        /// Decide checks this first; while it is false, Off returns the no-plugin reason and Tick
        /// opens no layer.
        /// </summary>
        static readonly bool Built = false;
        /// <summary>
        /// A ring of hole rects indexed by frame % HoleFrames, with holeFrames recording which
        /// frame each slot belongs to.
        /// </summary>
        static readonly Rect[] holes = new Rect[HoleFrames];
        static readonly int[] holeFrames = new int[HoleFrames];

        // Where no plugin is built, the calls answer as a plugin that draws nothing.
        static int TFPicture_Version() => 0;

        static int TFPicture_Open(byte[] jpeg, int length, double age, float fadeInSeconds, float r, float g, float b, float a) => 0;

        static int TFPicture_Place(float x, float y, float w, float h, float holeX, float holeY, float holeW, float holeH,
            float radius, int width, int height, float[] keys, int count, float loopSeconds) => 0;

        static int TFPicture_State() => 0;

        static double TFPicture_Age() => -1d;

        static void TFPicture_Fade(float seconds) { }

        static void TFPicture_Close(int immediate) { }

        static IntPtr TFPicture_Info() => IntPtr.Zero;

        static IntPtr TFCritters_Problem() => IntPtr.Zero;

        // Why the compositor is not used in this run, or null when it is.
        public static string Off
        {
            get
            {
                if (decided)
                    return off;
                decided = true;
                off = Decide();
                return off;
            }
        }

        // Whether the compositor's layer is drawing this picture now.
        public static bool Draws(LoadingPicture picture)
        {
            return picture != null && owner == picture && TFPicture_State() == 2;
        }

        static string Decide()
        {
            if (!Built)
                return "no compositor plugin on this platform (iOS and macOS players have one)";

            string argument = LaunchArguments.Value("-loadingPictureCompositor");
            if (argument == "off")
                return "-loadingPictureCompositor off";
            // Any other value than on or off is warned about and treated as on.
            if (argument != null && argument != "on")
                Debug.LogWarning("-loadingPictureCompositor takes on or off, not " + argument + "; using the default.");

            if (Application.isBatchMode)
                return "batch mode draws no window";

            try
            {
                int version = TFPicture_Version();
                if (version != Version)
                    return string.Format("the plugin's picture speaks version {0}, not {1}", version, Version);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return "the plugin did not load: " + e.Message;
            }
            return null;
        }

        // The pan sampled evenly over one period, scale and drifts per row; the last row
        // closes the loop at the first row's position.
        public static float[] PanKeys()
        {
            // Each row holds three floats: scale, x and y.
            var table = new float[(PanSamples + 1) * 3];
            for (int i = 0; i <= PanSamples; i++)
            {
                // Rows are 60 / 240 = 0.25 s apart; row 120 is t = 30 with scale 1.16, and the
                // last row reuses t = 0 so it equals the first.
                var (scale, x, y) = LoadingPicture.Pan(i == PanSamples ? 0f : i * LoadingPicture.PanSeconds / PanSamples);
                table[i * 3] = scale;
                table[i * 3 + 1] = x;
                table[i * 3 + 2] = y;
            }
            return table;
        }

        public static Rect ToPixels(Rect units, Vector2 near, Vector2 far, int screenWidth, int screenHeight)
        {
            // across is the span of panel units over the whole window; X and Y map units to pixels
            // linearly.
            var across = new Vector2(far.x - near.x, far.y - near.y);
            float X(float u) => (u - near.x) * screenWidth / across.x;
            float Y(float u) => (u - near.y) * screenHeight / across.y;

            // A zero span would divide by zero, so an empty rect is returned.
            if (across.x == 0f || across.y == 0f)
                return default(Rect);

            // Min and Max keep the rect positive even if an axis maps reversed. With near (0,0),
            // far (960,540) on 1920×1080, the units (100,50)-(200,100) become pixels
            // (200,100)-(400,200).
            return Rect.MinMaxRect(
                Mathf.Min(X(units.xMin), X(units.xMax)),
                Mathf.Min(Y(units.yMin), Y(units.yMax)),
                Mathf.Max(X(units.xMin), X(units.xMax)),
                Mathf.Max(Y(units.yMin), Y(units.yMax)));
        }

        // The panel's units at the window's top left and bottom right corners.
        public static bool WindowCorners(IPanel panel, out Vector2 near, out Vector2 far)
        {
            near = far = default(Vector2);
            if (panel == null || Screen.width <= 0 || Screen.height <= 0)
                return false;

            Rect window = FixedCanvas.Active
                ? FixedCanvas.WindowRect
                : new Rect(0f, 0f, Screen.width, Screen.height);
            // Points at a quarter and three quarters of the canvas are mapped into panel units,
            // and Extend extrapolates that linear mapping out to the full window's corners.
            var a = new Vector2(window.x + window.width / 4f, Screen.height - window.y - window.height * 3f / 4f);
            var b = new Vector2(window.x + window.width * 3f / 4f, Screen.height - window.y - window.height / 4f);
            return Extend(a, RuntimePanelUtils.ScreenToPanel(panel, a), b, RuntimePanelUtils.ScreenToPanel(panel, b),
                new Vector2(Screen.width, Screen.height), out near, out far);
        }

        public static bool Extend(Vector2 a, Vector2 atA, Vector2 b, Vector2 atB, Vector2 window, out Vector2 near, out Vector2 far)
        {
            near = far = default(Vector2);
            // Units per pixel on each axis; it must be positive, and NaN from equal points fails
            // the test as well.
            var perPixel = new Vector2((atB.x - atA.x) / (b.x - a.x), (atB.y - atA.y) / (b.y - a.y));
            if (!(perPixel.x > 0f) || !(perPixel.y > 0f))
                return false;

            // Extrapolates back to pixel (0,0) and forward to the window size. If a = (100,100)
            // maps to (50,50) and b = (300,300) maps to (150,150), the scale is 0.5, near is
            // (0,0), and far for 1920×1080 is (960,540).
            near = atA - a * perPixel;
            far = atA + (window - a) * perPixel;
            return true;
        }

        public static Rect Union(Rect a, Rect b)
        {
            // Rects that are empty or NaN-sized are ignored, so the union of an empty rect with a
            // real one is the real one.
            if (!(a.width > 0f) || !(a.height > 0f))
                return b;
            if (!(b.width > 0f) || !(b.height > 0f))
                return a;
            return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        internal static void Tick(LoadingPicture picture, string entry, float seconds, VisualElement card)
        {
            // When the compositor is off or has failed, the reason is logged once and the picture
            // is left to the game's frames.
            if (Off != null || failed)
            {
                Log(Off ?? "the compositor refused it earlier in this run");
                return;
            }

            // If another picture owns the layer, this one yields while the other is still in a
            // panel, and takes over only after closing the other's layer.
            if (owner != null && owner != picture)
            {
                if (owner.panel != null)
                    return;
                End(owner);
            }

            Rect box, hole;
            float radius;
            if (picture.panel == null || card == null || card.panel != picture.panel
                || !Measure(picture, card, out box, out hole, out radius))
            {
                // Without a measurable card in the same panel, this picture's layer is closed and
                // a waiting call is counted.
                End(picture);
                Waiting(picture, card, null);
                return;
            }

            // Adds how far real time has run ahead of the frame's unscaled time, so the native pan
            // starts at the present moment rather than at the frame's start.
            float age = seconds + Mathf.Max(0f, Time.realtimeSinceStartup - Time.unscaledTime);
            // The drift check applies only to an open, non-fading layer for the same entry; a
            // mismatch closes the layer so that the block below opens it again.
            if (owner == picture && ownerEntry == entry && !fading && Math.Abs(TFPicture_Age() - age) > AgeTolerance)
            {
                Debug.Log(string.Format("Loading picture: the compositor's pan was {0:0.00} s against the game's {1:0.00} s; starting it again.",
                    TFPicture_Age(), age));
                End(picture);
            }

            // A new owner or a new entry opens the layer again from this picture's JPEG.
            if (owner != picture || ownerEntry != entry)
            {
                if (owner == picture)
                    End(picture);

                byte[] jpeg = LoadingPicture.Jpeg(entry);
                if (jpeg == null)
                {
                    Waiting(picture, card, "no JPEG for " + entry);
                    return;
                }

                // The parent's background colour is passed as the layer's ground, or clear when
                // there is no parent.
                Color ground = picture.parent != null ? picture.parent.resolvedStyle.backgroundColor : Color.clear;
                // Open must return 1; anything else disables the compositor for the run.
                if (TFPicture_Open(jpeg, jpeg.Length, age, LoadingPicture.FadeInSeconds, ground.r, ground.g, ground.b, ground.a) != 1)
                {
                    Fail("the layer");
                    return;
                }

                owner = picture;
                ownerEntry = entry;
                fading = false;
                // Clearing the sent values and the hole history makes the next Place send
                // everything afresh.
                sentBox = sentHole = default(Rect);
                Array.Clear(holeFrames, 0, HoleFrames);
                waited = 0;
                // Log(null) writes the in-use message, unless a message was already logged this
                // run.
                Log(null);
            }

            // A negative state from the plugin counts as a failure.
            if (TFPicture_State() < 0)
            {
                Fail("the picture");
                return;
            }

            Place(box, hole, radius);
        }

        internal static void Replace(LoadingPicture picture, VisualElement card)
        {
            Rect box, hole;
            float radius;
            // Layout changes re-place the layer only for the current, non-fading owner; Tick
            // handles every other case.
            if (owner != picture || fading || card == null || !Measure(picture, card, out box, out hole, out radius))
                return;
            Place(box, hole, radius);
        }

        internal static void Fade(LoadingPicture picture, float seconds)
        {
            // Only the owner can fade the layer, and only once; repeated calls are ignored.
            if (owner != picture || fading)
                return;
            fading = true;
            TFPicture_Fade(seconds);
        }

        internal static void End(LoadingPicture picture)
        {
            if (owner == null || owner != picture)
                return;
            // A fading layer closes with 0 instead of immediately, which lets its fade continue;
            // otherwise it closes at once.
            TFPicture_Close(fading ? 0 : 1);
            owner = null;
            ownerEntry = null;
            fading = false;
        }

        static bool Measure(LoadingPicture picture, VisualElement card, out Rect box, out Rect hole, out float radius)
        {
            box = hole = default(Rect);
            radius = 0f;
            if (!WindowCorners(picture.panel, out Vector2 near, out Vector2 far))
                return false;

            // Both the picture's and the card's bounds are converted to window pixels from the top
            // left.
            box = ToPixels(picture.worldBound, near, far, Screen.width, Screen.height);
            Rect cardBox = ToPixels(card.worldBound, near, far, Screen.width, Screen.height);
            if (!(box.width > 0f) || !(box.height > 0f) || !(cardBox.width > 0f) || !(cardBox.height > 0f))
                return false;

            // Pixels per panel unit across the window. For example, 1920 px over 960 units gives
            // 2, so a 12-unit corner becomes 12 × 2 + 1 = 25 px.
            float pixelsPerUnit = Screen.width / Mathf.Abs(far.x - near.x);
            hole = new Rect(cardBox.x - HoleMargin, cardBox.y - HoleMargin,
                cardBox.width + 2f * HoleMargin, cardBox.height + 2f * HoleMargin);
            // The card's top-left radius stands for all four corners of the hole.
            radius = card.resolvedStyle.borderTopLeftRadius * pixelsPerUnit + HoleMargin;
            return true;
        }

        // The hole covers where the card was in the last few frames, so a moving card
        // never shows the layer beneath it.
        static void Place(Rect box, Rect hole, float radius)
        {
            int frame = Time.frameCount;
            int slot = frame % HoleFrames;
            // A second Place in the same frame widens that frame's slot instead of replacing it.
            holes[slot] = holeFrames[slot] == frame ? Union(holes[slot], hole) : hole;
            holeFrames[slot] = frame;

            Rect covered = hole;
            for (int i = 0; i < HoleFrames; i++)
            {
                // Only slots from the last HoleFrames frames are joined; at frame 10 these are the
                // slots of frames 8, 9 and 10.
                if (holeFrames[i] > frame - HoleFrames && holeFrames[i] <= frame)
                    covered = Union(covered, holes[i]);
            }

            var screen = new Vector2Int(Screen.width, Screen.height);
            // Nothing is sent while the screen size is unchanged and every value is within 0.25 px
            // of what was last sent.
            if (screen == sentScreen && Near(box, sentBox) && Near(covered, sentHole) && Mathf.Abs(radius - sentRadius) < 0.25f)
                return;

            if (keys == null)
                keys = PanKeys();

            if (TFPicture_Place(box.x, box.y, box.width, box.height, covered.x, covered.y, covered.width, covered.height,
                    radius, screen.x, screen.y, keys, PanSamples + 1, LoadingPicture.PanSeconds) != 1)
            {
                Fail("a place");
                return;
            }

            sentBox = box;
            sentHole = covered;
            sentRadius = radius;
            sentScreen = screen;

            // The placement is logged only when the box has moved beyond 0.25 px from the last
            // logged one.
            if (Near(box, loggedBox))
                return;
            loggedBox = box;
            string canvas = FixedCanvas.Active
                ? string.Format(", the fixed canvas at {0} from its bottom left", FixedCanvas.WindowRect)
                : "";
            Debug.Log(string.Format("Loading picture: the layer's box {0}, the card's hole {1} with radius {2:0.#}, in game pixels of a {3} x {4} window from its top left{5}.",
                box, covered, radius, screen.x, screen.y, canvas));
        }

        static bool Near(Rect a, Rect b)
        {
            return Mathf.Abs(a.x - b.x) < 0.25f && Mathf.Abs(a.y - b.y) < 0.25f
                && Mathf.Abs(a.width - b.width) < 0.25f && Mathf.Abs(a.height - b.height) < 0.25f;
        }

        static void Fail(string what)
        {
            // The plugin is asked for its reason before the layer closes; failed then keeps Tick
            // from trying again this run.
            string problem = Marshal.PtrToStringAnsi(TFCritters_Problem());
            Debug.LogWarning("Loading picture: the compositor refused " + what + " (" + problem + "); it draws only in the game's frames from now on.");
            failed = true;
            TFPicture_Close(1);
            owner = null;
            ownerEntry = null;
            fading = false;
        }

        static void Waiting(LoadingPicture picture, VisualElement card, string why)
        {
            // Warns once per run after WaitFrames counted calls; waited is shared by all pictures
            // and resets whenever a layer opens.
            if (waitLogged || ++waited < WaitFrames)
                return;
            waitLogged = true;

            if (why == null)
            {
                why = picture.panel == null ? "the picture is in no panel"
                    : card == null ? "no card"
                    : card.panel != picture.panel ? "the card is in another panel"
                    : Sizes(picture, card);
            }
            Debug.LogWarning(string.Format("Loading picture: no compositor layer after {0} frames ({1}); the game's frames draw it alone meanwhile.",
                waited, why));
        }

        static string Sizes(LoadingPicture picture, VisualElement card)
        {
            if (!WindowCorners(picture.panel, out Vector2 near, out Vector2 far))
            {
                return string.Format("the panel maps no window pixels to its units (window {0} x {1})",
                    Screen.width, Screen.height);
            }
            return string.Format("picture {0}, card {1}, window {2} x {3} at panel {4} to {5}",
                picture.worldBound, card.worldBound, Screen.width, Screen.height, near, far);
        }

        static void Log(string reason)
        {
            // Only the first call in a run writes a message, whether it is the in-use message or a
            // reason.
            if (logged)
                return;
            logged = true;
            Debug.Log(reason == null
                ? "Loading picture: drawn by the system's compositor (Core Animation) over the game's own (" + Marshal.PtrToStringAnsi(TFPicture_Info()) + ")."
                : "Loading picture: drawn in the game's frames only (" + reason + ").");
        }
    }
}
