/*
 * Decides once per run whether the loading animals go to a native compositor layer and, if so,
 * drives that layer from the loading screen's per-frame Tick. A screen's first Tick opens the
 * layer, starts a CritterPlan and reads the page back asynchronously. Once page and shadow are
 * accepted, each Tick plans samples against the layer's clock and submits chunks. One screen owns
 * the layer until its End, and any refusal goes through Fail, after which screens draw the animals
 * themselves.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Torlavex;

namespace Torlavex.Play
{
    /// The loading sprites, handed to the system's compositor (Core Animation)
    /// where a plugin for it is built, on the 60 Hz the sprites run
    /// (CritterPlan); otherwise they draw in the game's frames.
    ///
    /// 5 + 30 * (SPRITES * 11 + SHADOWS * 7) floats a chunk, 8 s of samples
    /// ahead, the page's pixels as plain RGBA and a named error.
    public static class LoadingCritterCompositor
    {
        /// <summary>The plugin's interface version; the plugin has to report
        /// exactly this.</summary>
        public const int Version = 2;

        /// <summary>Null, or why the pipeline is not on.</summary>
        public static string Off {
            get {
                // Worked out on the first read and cached, a null answer included, so the
                // arguments and the plugin are consulted once per run.
                if (decided) return off;
                decided = true;
                off = Decide();
                return off;
            }
        }
        static string off;
        static bool decided;

        static string Decide() {
            if (!Built) return "no compositor plugin on this platform (iOS and macOS players have one)";
            var choice = LaunchArguments.Value("-loadingCompositor");
            if (choice == "off") return "-loadingCompositor off";
            // An unknown value only warns and then acts as if no choice were given, so a capture
            // argument can still turn the compositor off.
            if (choice != null && choice != "on")
                UnityEngine.Debug.LogWarning("-loadingCompositor takes on or off, not " + choice + "; using the default.");
            // Arguments that capture the game's own frames need the sprites
            // drawn in them, unless the compositor was asked for outright.
            if (choice != "on")
                foreach (string argument in new[] { "-loadingScreenShot", "-loadingFilm", "-loadingCrittersStep", "-loadingBarShots" })
                    if (LaunchArguments.Value(argument) != null)
                        return argument + " captures the game's own frames";
            // The page is read back without waiting for the GPU.
            if (!SystemInfo.supportsAsyncGPUReadback)
                return "this GPU cannot read textures back without waiting";
            // Only a missing library or entry point becomes an off reason; any other exception
            // reaches whoever first reads Off.
            try {
                int version = TFCritters_Version();
                if (version != Version) return "the plugin speaks version " + version + ", not " + Version;
            } catch (Exception cause) when (cause is DllNotFoundException || cause is EntryPointNotFoundException) {
                return "the plugin did not load: " + cause.Message;
            }
            return null;
        }

        /// <summary>The screen that opened the layer. Only it draws, advances, ends.</summary>
        static LoadingCritters owner;
        static Art art;
        static CritterPlan plan;
        /// <summary>
        /// Bumped by every opening and every End; a readback callback compares it with the value it
        /// captured, to drop results from an opening that has ended.
        /// </summary>
        static int serial;
        /// <summary>
        /// A fade that came while the art was being read; that opening then stays hidden until its
        /// End.
        /// </summary>
        static bool fadedEarly;
        static LoadingCritters fadedUnopened;

        /// <summary>
        /// Failed outlives End, so after one refusal no later screen opens the layer again.
        /// </summary>
        enum Art { None, Reading, Ready, Failed }

        static int TFCritters_Version() => 0;
        static int TFCritters_Open(int samplesPerSecond) => 0;
        static int TFCritters_ImageRows(int id, int width, int height, byte[] data, int firstRow, int rows, int bottomUp) => 0;
        static int TFCritters_ImageDone(int id) => 0;
        static int TFCritters_Submit(float[] data, int length, int width, int height) => 0;
        static double TFCritters_Clock() => -1;

        /// <summary>Now and thereafter, frames the game does not make.</summary>
        static bool Fail(string what) {
            // Logs the plugin's own account of the problem, marks the art Failed and closes the
            // layer at once. The owner is kept, so the failed screen holds the layer until its
            // End. Returning false lets callers pass the result straight on.
            string why = Marshal.PtrToStringAnsi(TFCritters_Problem());
            UnityEngine.Debug.LogWarning("Loading animals: the compositor refused " + what + " (" + why
                + "); they draw in the game's frames from now on.");
            art = Art.Failed;
            TFCritters_Close(1);
            return false;
        }
        static void TFCritters_Fade(float seconds) { }
        static void TFCritters_Close(int immediate) { }
        static void TFCritters_Reset() { }
        static nint TFCritters_Problem() => IntPtr.Zero;

        static void Log(string reason) {
            if (logged) return;
            logged = true;
            // Once: how the sprites are drawn.
            UnityEngine.Debug.Log(reason == null
                ? "Loading animals: drawn by the system's compositor (Core Animation)."
                : "Loading animals: drawn in the game's frames (" + reason + ").");
        }
        static bool logged;

        /// <summary>True while this screen owns the layer and its art has been
        /// handed over.</summary>
        public static bool Draws(LoadingCritters critters) => critters != null && owner == critters && art == Art.Ready;

        /// <summary>True if the compositor has the sprites (or holds them back),
        /// so the screen does not draw its own; false if the screen draws them.</summary>
        internal static bool Tick(LoadingCritters critters, Texture2D page, CritterSheet sheet, int seed, CritterPlan.Layout layout) {
            if (Off != null || page == null || sheet == null) { Log(Off ?? "the page is not loaded"); return false; }
            if (owner != null && owner != critters) return false;
            // Unopened: a failure is not retried, and a screen that faded before
            // it opened stays held back.
            if (owner == null) {
                if (art == Art.Failed) return false;
                if (fadedUnopened == critters) return true;
                // Taken before Open, so when Open fails the failure still belongs to this screen,
                // whose End then releases the layer.
                owner = critters;
                fadedEarly = false;
                if (TFCritters_Open(CritterPlan.Rate) != 1) return Fail("the layer");
                plan = new CritterPlan(sheet, seed);
                // the page is read back once per opening
                SendArt(page, ++serial);
            }
            if (art == Art.Failed) return false;
            // Not stepping (the page is still being read, or faded early): hide
            if (art != Art.Ready || fadedEarly) return true;
            Log(null);
            double clock = TFCritters_Clock();
            // Behind: a hitch on the game's side has outrun the samples planned
            // ahead; start a fresh plan at now
            if (plan.Behind(clock)) {
                // Example: with 600 samples planned and the clock at 661, Behind holds (661 > 600
                // + 60). The layer drops what it queued and a plan with seed + 1 starts, and the
                // clock of -1 makes it plan from its own sample zero.
                TFCritters_Reset();
                plan = new CritterPlan(sheet, seed + 1);
                clock = -1;
            }
            plan.Tick(layout, clock, submit);
            // A chunk refused during this Tick has set art to Failed through submit, so the screen
            // draws its own sprites from this frame on.
            return art == Art.Ready;
        }
        static readonly Func<float[], int, bool> submit = (data, length) =>
            TFCritters_Submit(data, length, Screen.width, Screen.height) == 1 || Fail("a chunk");

        static readonly bool Built = false;

        /// <summary>Hands over <paramref name="page"/> as RGBA rows, then the
        /// shadow. The readback runs apart from the tick; a reading that belongs
        /// to an earlier opening is dropped.</summary>
        static void SendArt(Texture2D page, int session) {
            art = Art.Reading;
            // The page is copied into a temporary 8-bit RGBA target so that the readback yields 4
            // bytes a pixel, whatever the page's own format.
            int width = page.width, height = page.height;
            // A pooled 8-bit RGBA target, the format the plugin reads the page in.
            var target = RenderTexture.GetTemporary(new RenderTextureDescriptor(
                width, height, GraphicsFormat.R8G8B8A8_SRGB, 0));
            Graphics.Blit(page, target);
            AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, request => {
                RenderTexture.ReleaseTemporary(target);
                // The temporary is already released on every path; a changed serial means this
                // reading belongs to an ended opening, so it is dropped without touching art.
                if (session != serial) return;
                if (request.hasError) { Fail("the page (the GPU read failed)"); return; }
                var pixels = request.GetData<byte>(0);
                // Rows go over in bands of 32 through one reused buffer. For a 100-row page the
                // bands start at rows 0, 32, 64 and 96, the last carrying 4 rows, and the row
                // count tells the plugin how much of the buffer is meant.
                var region = new byte[width * 4 * 32];
                for (int first = 0; first < height; first += 32) {
                    int rows = Math.Min(32, height - first);
                    NativeArray<byte>.Copy(pixels, first * width * 4, region, 0, rows * width * 4);
                    if (TFCritters_ImageRows(0, width, height, region, first, rows, 1) != 1) { Fail("the page"); return; }
                }
                if (TFCritters_ImageDone(0) != 1) { Fail("the page"); return; }
                int shadowWidth, shadowHeight;
                var dark = LoadingCritters.ShadowPixels(out shadowWidth, out shadowHeight);
                if (TFCritters_ImageRows(1, shadowWidth, shadowHeight, dark, 0, shadowHeight, 0) != 1
                    || TFCritters_ImageDone(1) != 1) { Fail("the shadow"); return; }
                art = Art.Ready;
            });
        }

        /// <summary>
        /// A fade that comes before any screen has opened is kept against that screen, so its first
        /// Tick holds it back instead of opening. When Off names a reason nothing is kept, as the
        /// screen draws its own.
        /// </summary>
        internal static void Fade(LoadingCritters critters, float seconds) {
            // a fade that arrived before the screen opened holds it back
            if (owner == null && critters != null && Off == null) fadedUnopened = critters;
            if (owner != critters) return;
            if (art == Art.Ready) { TFCritters_Fade(seconds); return; }
            // a fade that arrived before the first reading finished
            if (art == Art.Reading) fadedEarly = true;
        }
        /// <summary>
        /// Clears a held-back screen, then acts only for the owner: it closes the layer without the
        /// immediate flag, drops the plan and bumps serial so a reading still in flight is ignored.
        /// Failed is kept.
        /// </summary>
        internal static void End(LoadingCritters critters) {
            if (fadedUnopened == critters) fadedUnopened = null;
            if (owner != critters || critters == null) return;
            TFCritters_Close(0);
            owner = null;
            plan = null;
            if (art != Art.Failed) art = Art.None;
            serial++;
        }
    }
}
