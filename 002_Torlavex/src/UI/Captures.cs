/*
 * Captures parts of the game window for feedback reports, either as PNG screenshots or as MP4
 * recordings built frame by frame through NativeCapture. The public static methods clamp the
 * requested area and hand the work to one hidden CaptureRunner, which is created on first use and
 * runs the coroutines. Each capture waits for the end of a frame, copies the screen into a reused
 * window texture, blits the area into a smaller texture, and reads it back asynchronously.
 * Screenshots are encoded and written in a Task, and their result is queued back to the main
 * thread. Recordings pass pixel buffers from readback callbacks through a bounded queue to an
 * encoder thread, and Stop then Finish drain that pipeline before the file is closed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Torlavex.UI
{
    /// <summary>Screenshots and screen recordings of the game (the feedback dialog's buttons).</summary>
    /// <remarks>
    /// What is captured is an area of the game window, by default the whole window as the interface fits it
    /// (<see cref="FixedCanvas.WindowRect"/>). The window is copied into a render texture, the area is copied
    /// out of it and read back from the graphics card with <see cref="AsyncGPUReadback"/>.
    ///
    /// A screenshot hides the dialog for a couple of frames (so it does not photograph itself) and shows it again.
    /// A recording grabs the area at most <see cref="VideoFps"/> times a second, queues the pixels for a background
    /// thread to encode, and finishes when the length cap is reached or the player stops.
    /// </remarks>
    public static class Captures
    {
        /// <summary>The recording length cap, also shown in the dialog.</summary>
        public const int MaxRecordingSeconds = 120;

        /// <summary>The largest side of a recording, in pixels. The cap is on the longer side and both axes are scaled together.</summary>
        public const int MaxVideoSide = 1920;

        /// <summary>Frames per second a recording is captured at, at most.</summary>
        public const int VideoFps = 30;

        /// <summary>Where screenshots and recordings are saved instead of the default folder (a test's).</summary>
        public static string FolderOverride;

        /// <summary>Where screenshots and recordings are saved.</summary>
        /// <remarks><c>-capturesFolder</c> on the command line says where tests put the pictures they look at; otherwise a folder in the device's data folder.</remarks>
        public static string Folder => FolderOverride ?? LaunchArguments.Value("-capturesFolder") ?? Path.Combine(DevicePrefs.DataFolder, "Captures");

        /// <summary>Instead of opening the folder, call back with it (a test's).</summary>
        public static Action<string> OpenFolderOverride;

        /// <summary>Frames of extra delay before a readback is completed (a test's; makes two readbacks complete out of order).</summary>
        public static int ReadbackDelayFramesForTest;

        /// <summary>
        /// The single runner for the process, built by the Runner getter. Unity's null comparison
        /// also treats a destroyed host as missing, so Recording and Finishing read false and the
        /// getter builds a new host.
        /// </summary>
        static CaptureRunner runner;
        /// <summary>
        /// Screen-sized copy of the window, shared by screenshots and recordings and reused between
        /// calls; GrabWindow replaces it only when the screen size changes.
        /// </summary>
        static RenderTexture windowImage;

        /// <summary>
        /// The folder is created first so there is always a directory to open. The trailing
        /// separator makes the Uri a directory, and AbsoluteUri gives an escaped file URI.
        /// </summary>
        public static void OpenFolder()
        {
            Directory.CreateDirectory(Folder);
            if (OpenFolderOverride != null) { OpenFolderOverride(Folder); return; }
            Application.OpenURL(new Uri(Folder + Path.DirectorySeparatorChar).AbsoluteUri);
        }

        /// <summary>
        /// Same as the overload below, using the current Folder.
        /// </summary>
        public static string NewPath(string kind, string extension, DateTime? at = null) => NewPath(Folder, kind, extension, at);

        /// <summary>The next free file for a capture of this kind, named with the kind and the time.</summary>
        public static string NewPath(string folder, string kind, string extension, DateTime? at = null)
        {
            Directory.CreateDirectory(folder);
            // The time uses dots rather than colons because colons are not allowed in Windows file
            // names, so a name reads like "Screenshot <year>-<month>-<day> at
            // <hour>.<minute>.<second>.png".
            var stamp = (at ?? DateTime.Now).ToString("yyyy-MM-dd 'at' HH.mm.ss", CultureInfo.InvariantCulture);
            var path = Path.Combine(folder, kind + " " + stamp + extension);
            // The stamp only resolves to the second, so a second capture in the same second
            // becomes "... (2).png", then "(3)", and so on until a name is free.
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{kind} {stamp} ({n}){extension}");
            return path;
        }

        /// <summary>The whole game window, in device pixels, top left first.</summary>
        public static RectInt WholeWindow()
        {
            // Uses the canvas rectangle when FixedCanvas is active, otherwise the full screen, and
            // rounds it to whole pixels before clamping.
            var area = FixedCanvas.Active ? FixedCanvas.WindowRect : new Rect(0, 0, Screen.width, Screen.height);
            return Clamp(new RectInt(Mathf.RoundToInt(area.x), Mathf.RoundToInt(area.y),
                                     Mathf.RoundToInt(area.width), Mathf.RoundToInt(area.height)));
        }

        /// <summary>A rectangle kept inside the screen and wide and tall enough to capture.</summary>
        public static RectInt Clamp(RectInt rect)
        {
            // x and y stop two pixels short of the right and bottom edges, so the width and height
            // clamps below can always allow at least 2 pixels.
            var x = Mathf.Clamp(rect.x, 0, Mathf.Max(0, Screen.width - 2));
            var y = Mathf.Clamp(rect.y, 0, Mathf.Max(0, Screen.height - 2));
            // Example on a 1920×1080 screen: (1950, -10, 500, 0) becomes x 1918 and y 0, width
            // clamped between 2 and 2 gives 2, and height 0 is raised to 2.
            var width = Mathf.Clamp(rect.width, 2, Screen.width - x);
            var height = Mathf.Clamp(rect.height, 2, Screen.height - y);
            return new RectInt(x, y, width, height);
        }

        // --- Screenshots --------------------------------------------------

        /// <summary>Takes a screenshot: hides, waits, reads the area back, shows again, writes the PNG off the main thread, and calls back on it.</summary>
        public static void Screenshot(RectInt area, Action hide, Action show, Action<string, string> done)
            => Runner.StartCoroutine(Runner.Screenshot(Clamp(area), hide, show, done));

        /// <summary>Hides the dialog, copies the area from the window image, shows the dialog again, and delivers the pixels (top-left, RGBA32).</summary>
        public static void Grab(RectInt area, Action hide, Action show, Action<byte[], RectInt, string> done)
            => Runner.StartCoroutine(Runner.Grab(Clamp(area), hide, show, done));

        /// <summary>PNG bytes of a top-left RGBA32 area. The alpha is made opaque first.</summary>
        public static byte[] EncodePng(byte[] pixels, int width, int height)
        {
            // RGBA32 puts alpha in every fourth byte, starting at index 3. It is forced to 255 so
            // whatever alpha the rendering left does not show as transparency in the PNG. The
            // caller's array is changed in place.
            for (var i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            return ImageConversion.EncodeArrayToPNG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                                                    (uint)width, (uint)height);
        }

        // --- Recordings ---------------------------------------------------

        public static bool Recording => runner != null && runner.Recording;
        /// <summary>
        /// Reports 0 when not recording, so the dialog never shows the time of a recording that has
        /// ended.
        /// </summary>
        public static float RecordingSeconds => Recording ? runner.Elapsed : 0;
        public static bool Finishing => runner != null && runner.Finishing;
        /// <summary>
        /// Written by Finish only after the file has been closed, so it describes the most recent
        /// finished recording.
        /// </summary>
        public static (int Frames, int Dropped) LastCounts { get; internal set; }

        /// <summary>Why the recorder is unavailable on this device (null when it is not).</summary>
        public static string RecordingProblem => NativeCapture.Problem;

        /// <summary>Starts recording the area; <paramref name="done"/> is called when it ends (by the player or the length cap).</summary>
        public static string StartRecording(RectInt area, Action<string, string> done) => Runner.StartRecording(Clamp(area), done);

        public static void StopRecording()
        {
            // A null reason means the player stopped it: Finish logs "stopped" and passes null as
            // the second argument to the callback.
            if (Recording) runner.Stop(null);
        }

        /// <summary>The video size: scaled by one factor so the longer side fits <see cref="MaxVideoSide"/>, each side rounded down to even and at least 16.</summary>
        public static Vector2Int VideoSize(int width, int height)
        {
            // The scale never exceeds 1, so small areas are not enlarged. Example: 2560×1440 gives
            // scale 0.75 and 1920×1080. 1001×500 keeps scale 1 and rounds down to 1000×500. 10×10
            // becomes 16×16.
            var scale = Mathf.Min(1f, (float)MaxVideoSide / Mathf.Max(width, height));
            return new Vector2Int(Mathf.Max(16, Mathf.RoundToInt(width * scale) & ~1),
                                  Mathf.Max(16, Mathf.RoundToInt(height * scale) & ~1));
        }

        /// <summary>The video bit rate: 0.06 bits per pixel per frame, kept between one and six megabits a second.</summary>
        public static int BitsPerSecond(Vector2Int size) => Mathf.Clamp(Mathf.RoundToInt(size.x * size.y * VideoFps * 0.06f), 1000000, 6000000);

        // --- Capturing ----------------------------------------------------

        static bool Flipped => SystemInfo.graphicsUVStartsAtTop;

        /// <summary>The capturing coroutines' home — one object per run.</summary>
        static CaptureRunner Runner
        {
            get
            {
                if (runner != null) return runner;
                // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes.
                // DontDestroyOnLoad keeps a scene load from ending a capture's coroutines midway.
                var host = new GameObject("Feedback captures") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(host);
                return runner = host.AddComponent<CaptureRunner>();
            }
        }

        /// <summary>Copies the area from the window image into a small temporary image (flipped, so <see cref="AsyncGPUReadback"/> delivers it top left first).</summary>
        internal static void CopyArea(RenderTexture window, RectInt area, RenderTexture target)
        {
            var width = window.width;
            var height = window.height;
            // Scale and offset are the area's share of the window in texture coordinates. Example:
            // area (0, 0, 960, 540) of 1920×1080 gives scale (0.5, 0.5) and offset (0, 0).
            var scale = new Vector2((float)area.width / width, (float)area.height / height);
            var offset = new Vector2((float)area.x / width, (float)area.y / height);
            // When texture coordinates start at the top, the vertical direction is reversed. For
            // the same example, offset.y becomes 1 and scale.y becomes -0.5, so rows are sampled
            // from v 1 down to 0.5.
            if (Flipped) { scale.y = -scale.y; offset.y = 1 - (float)area.y / height; }
            Graphics.Blit(window, target, scale, offset);
        }

        /// <summary>A copy of the game window in a retained render texture the size of the screen.</summary>
        internal static RenderTexture GrabWindow()
        {
            // Released before being replaced, so a resize does not leave the old GPU texture
            // allocated.
            if (windowImage == null || windowImage.width != Screen.width || windowImage.height != Screen.height)
            {
                if (windowImage != null) windowImage.Release();
                windowImage = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.ARGB32) { name = "Feedback window capture" };
            }
            // Both callers yield a WaitForEndOfFrame first, so the finished frame is the one
            // copied.
            ScreenCapture.CaptureScreenshotIntoRenderTexture(windowImage);
            return windowImage;
        }

        sealed class CaptureRunner : MonoBehaviour
        {
            /// <summary>
            /// Work done off the main thread puts its callbacks here. Update runs them, so done
            /// callbacks and Stop always run on the main thread.
            /// </summary>
            readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();
            /// <summary>
            /// Pixel buffers passed between the readback callbacks and the encoder thread, so
            /// recording does not allocate a new array every frame.
            /// </summary>
            readonly ConcurrentBag<byte[]> spare = new ConcurrentBag<byte[]>();
            /// <summary>
            /// Real time, so pausing the game with timeScale neither pauses the length cap nor
            /// changes frame times.
            /// </summary>
            float started;
            RectInt area;
            Vector2Int size;
            RenderTexture frame;
            Action<string, string> recordingDone;
            string recordingPath;
            /// <summary>
            /// Set by the encoder thread on the first failed Append. Later frames are then skipped,
            /// and Finish reports this message.
            /// </summary>
            string failure;
            /// <summary>
            /// Readbacks requested but not yet called back. It is capped at 3 while recording, and
            /// Finish waits for it to reach 0.
            /// </summary>
            int inFlight;
            /// <summary>
            /// Bounded to 4 frames. When it is full, TryAdd fails and that frame is dropped rather
            /// than blocking the main thread.
            /// </summary>
            BlockingCollection<(byte[] Pixels, double Time)> frames;
            Thread encoder;

            /// <summary>The screen size when the recording's first frame was captured; a change stops the recording.</summary>
            Vector2Int frameWindow;

            /// <summary>
            /// Drains every queued action each frame, then enforces the cap. With 120 seconds,
            /// integer division names a 2-minute limit.
            /// </summary>
            void Update()
            {
                while (mainThread.TryDequeue(out var action)) action();
                if (Recording && Elapsed >= MaxRecordingSeconds) Stop($"The recording stopped at the {MaxRecordingSeconds / 60}-minute limit.");
            }

            internal IEnumerator Screenshot(RectInt area, Action hide, Action show, Action<string, string> done)
            {
                byte[] pixels = null;
                string problem = null;
                // Runs Grab as a nested coroutine. Its callback only stores the result, so this
                // coroutine goes on once Grab has finished.
                yield return Grab(area, hide, show, (read, _, error) => { pixels = read; problem = error; });
                if (pixels == null) { done?.Invoke(null, problem); yield break; }
                // The path is chosen and its file created on the main thread before the Task
                // starts, so a later screenshot gets the next free name and the Task only
                // encodes and writes.
                var path = NewPath("Screenshot", ".png");
                File.Create(path).Dispose();
                Task.Run(() =>
                {
                    try
                    {
                        File.WriteAllBytes(path, EncodePng(pixels, area.width, area.height));
                        // Queued rather than called directly, so the callback runs on the main
                        // thread in Update.
                        mainThread.Enqueue(() => done?.Invoke(path, null));
                    }
                    catch (Exception error) { mainThread.Enqueue(() => done?.Invoke(null, "The screenshot was not saved: " + error.Message)); }
                });
            }

            internal IEnumerator Grab(RectInt area, Action hide, Action show, Action<byte[], RectInt, string> done)
            {
                // Two rendered frames after hiding, so the dialog is out of the window before it is copied.
                hide?.Invoke();
                // Two rendered frames after hiding, so the dialog is gone from the picture, then
                // the end of the third frame, as ScreenCapture requires.
                yield return null;
                yield return null;
                yield return new WaitForEndOfFrame();
                var window = GrabWindow();
                // Shown again right after the window copy, since the dialog does not appear in the
                // copy taken before it.
                show?.Invoke();
                var copy = RenderTexture.GetTemporary(area.width, area.height, 0, RenderTextureFormat.ARGB32);
                CopyArea(window, area, copy);
                var request = AsyncGPUReadback.Request(copy, 0, TextureFormat.RGBA32);
                RenderTexture.ReleaseTemporary(copy);
                while (!request.done) yield return null;
                if (request.hasError) { done?.Invoke(null, area, "The screenshot could not be read from the graphics card."); yield break; }
                // ToArray copies the readback into a managed array the callback can keep.
                var pixels = request.GetData<byte>(0).ToArray();
                for (var i = 0; i < ReadbackDelayFramesForTest; i++) yield return null;   // a test's: makes two readbacks complete out of order
                done?.Invoke(pixels, area, null);
            }

            public bool Recording { get; private set; }
            /// <summary>True while the writer is closing the file after the length cap or the player's stop — a new recording cannot start.</summary>
            public bool Finishing { get; private set; }
            /// <summary>
            /// Only meaningful while recording; `started` is set when a recording starts.
            /// </summary>
            public float Elapsed => Time.realtimeSinceStartup - started;

            internal string StartRecording(RectInt captureArea, Action<string, string> done)
            {
                // Finishing also refuses a start, because the previous run's fields and encoder
                // are still in use until Finish ends.
                if (Recording || Finishing) return "A recording is already running.";
                area = captureArea;
                size = VideoSize(area.width, area.height);
                var path = NewPath("Recording", ".mp4");
                // The native writer is started before anything is allocated, so a returned error
                // leaves no texture, queue or thread behind.
                var error = NativeCapture.Start(path, size.x, size.y, VideoFps, BitsPerSecond(size));
                if (error != null) return error;
                // The frame texture already has the video size, so the blit in CopyArea scales the
                // area to that size.
                frame = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32) { name = "Feedback video frame" };
                frames = new BlockingCollection<(byte[], double)>(4);
                recordingPath = path;
                recordingDone = done;
                failure = null;
                inFlight = 0;
                Recording = true;
                started = Time.realtimeSinceStartup;
                var queue = frames;                    // the thread's queue, not the next run's
                encoder = new Thread(() => Encode(queue)) { IsBackground = true, Name = "Feedback video encoder" };
                encoder.Start();
                StartCoroutine(Frames());
                Debug.Log($"Feedback captures: recording {size.x}×{size.y} from window area {area} to {path}.");
                return null;
            }

            /// <summary>
            /// GetConsumingEnumerable blocks until a frame arrives and ends after CompleteAdding.
            /// Every buffer goes back to spare, appended or not, and after a failure the queue is
            /// still drained so callbacks never find it stuck.
            /// </summary>
            void Encode(BlockingCollection<(byte[] Pixels, double Time)> queue)
            {
                foreach (var (pixels, time) in queue.GetConsumingEnumerable())
                {
                    if (failure == null && NativeCapture.Append(pixels, size.x, size.y, time, out var error) < 0)
                    {
                        failure = error;
                        // Stop starts a coroutine, so it is queued for the main thread instead of
                        // being called from this thread.
                        mainThread.Enqueue(() => Stop("The recording stopped: " + error));
                    }
                    spare.Add(pixels);
                }
            }

            IEnumerator Frames()
            {
                // Frames are spaced about 0.0333 seconds apart, measured in real time.
                var interval = 1.0 / VideoFps;
                var next = Time.realtimeSinceStartupAsDouble;
                var end = new WaitForEndOfFrame();
                while (Recording)
                {
                    yield return end;
                    var now = Time.realtimeSinceStartupAsDouble;
                    if (!Recording || now < next) continue;
                    // Keeps a hitch from producing a burst of catch-up frames. Example: a frame
                    // taken at 10.0 with next at 9.8 sets next to max(9.8333, 9.9667) = 9.9667, so
                    // at most one frame follows early.
                    next = Math.Max(next + interval, now - interval);
                    if (inFlight >= 3) continue;                    // the card and the writer cannot keep up: this frame is dropped
                    if (Screen.width != frameWindow.x || Screen.height != frameWindow.y)
                    {
                        // frameWindow is (0, 0) until the first frame of a run. After that, any
                        // change of screen size ends the recording, because the area was clamped
                        // to the old size.
                        if (frameWindow != default) { Stop("The recording stopped because the window changed size."); yield break; }
                        frameWindow = new Vector2Int(Screen.width, Screen.height);
                    }
                    CopyArea(GrabWindow(), area, frame);
                    inFlight++;
                    // The frame's capture time in real seconds since startup is copied into a
                    // local for the callback. It is passed on to Append as the frame time.
                    var seconds = now;
                    AsyncGPUReadback.Request(frame, 0, TextureFormat.RGBA32, request =>
                    {
                        inFlight--;
                        // Decremented before any early return, so Finish's wait still ends. Frames
                        // that arrive after Stop are discarded.
                        if (request.hasError || !Recording) return;
                        var data = request.GetData<byte>(0);
                        // A spare buffer is reused only when its length matches; otherwise a new
                        // array is allocated.
                        if (!spare.TryTake(out var pixels) || pixels.Length != data.Length) pixels = new byte[data.Length];
                        data.CopyTo(pixels);
                        // When the queue is full, the buffer goes straight back to spare and the
                        // frame is lost.
                        if (!frames.TryAdd((pixels, seconds))) spare.Add(pixels);
                    });
                }
            }

            internal void Stop(string reason)
            {
                // A second Stop, for example the cap and the player together, does nothing.
                if (!Recording) return;
                Recording = false;
                // Set before the coroutine starts, so StartRecording refuses until the file is
                // closed. frameWindow is cleared so the next run records a fresh size.
                Finishing = true;
                frameWindow = default;
                StartCoroutine(Finish(reason));
            }

            IEnumerator Finish(string reason)
            {
                // Waits at most two seconds for outstanding readbacks, whose frames would be
                // discarded anyway.
                var until = Time.realtimeSinceStartup + 2;
                while (inFlight > 0 && Time.realtimeSinceStartup < until) yield return null;
                // Ends the encoder's loop once it has appended what is still queued.
                frames.CompleteAdding();
                // Copies the run's values into locals, so later code in this coroutine does not
                // read the runner's fields for them.
                var path = recordingPath;
                var done = recordingDone;
                var thread = encoder;
                // Joining waits for the encoder to append what is still queued before the file is closed. Both run off the main thread, which keeps showing the screen.
                var close = Task.Run(() => { thread.Join(); return NativeCapture.Finish(); });
                while (!close.IsCompleted) yield return null;
                LastCounts = NativeCapture.Counts();
                frame.Release();
                frame = null;
                Finishing = false;
                // A faulted close gives the exception's message. Otherwise the value
                // NativeCapture.Finish returned is used; null means it reported no problem.
                var actual = close.IsFaulted ? close.Exception?.GetBaseException().Message : close.Result;
                Debug.Log($"Feedback captures: recording ended ({reason ?? "stopped"}); {LastCounts.Frames} frames, {LastCounts.Dropped} dropped; {actual ?? path}.");
                // Success needs no close error, no append failure and a file on disk. On success
                // the reason is passed on: null when the player stopped, the cap message
                // otherwise.
                if (actual != null || failure != null || !File.Exists(path))
                    done?.Invoke(null, "The recording was not saved: " + (failure ?? actual ?? "no file"));
                else done?.Invoke(path, reason);
            }
        }
    }
}
