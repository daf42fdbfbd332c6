/*
 * Records an area of the window as a ten-frames-a-second Motion-JPEG clip through a hidden runner
 * object that outlives scene loads. Begin resets the per-clip state and starts the Frames
 * coroutine. Frames copies each capture into one shared render texture and reads it back
 * asynchronously. Received hands the pixels to a worker task, which encodes them into a locked
 * frame list. End starts Finish, which waits for outstanding work, sorts frames by time, writes
 * the movie on a worker and reports a Result. The waiting counter and generation number link the
 * main thread and the workers, and a queue drained in Update carries worker messages back.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.UI
{
    /// <summary>
    /// Records the visible area of the window as a video: a ten-frames-a-second MJPEG .mov of
    /// whatever was on screen, with no sound, stopped with the button or after thirty seconds
    /// wherever it is.
    ///
    /// <para>
    /// Each frame takes the rectangle of the window with the screen-to-texture grab and copies it
    /// onto one texture at most 640 pixels on its longer side, so the frames agree in size. That
    /// copy is read back without blocking, and then an ordinary worker thread encodes each frame.
    /// Up to two readbacks are in flight at once; a frame that finds them both outstanding is
    /// skipped rather than queued, so the clip never pauses while it waits for the screen to catch
    /// up. The grab and the encode are each timed and reported with the frames counted, so any
    /// stutter can be traced to one of them.
    /// </para>
    /// </summary>
    public static class ClipRecorder
    {
        /// <summary>The longest a recording may run, in seconds.</summary>
        public const int MaxSeconds = 30;
        /// <summary>
        /// Frames a second aimed for: a frame is taken once 0.95 of 1/Fps has passed, and Durations
        /// gives the last frame 1000/Fps = 100 ms.
        /// </summary>
        public const int Fps = 10;
        public const int MaxSide = 640;
        /// <summary>
        /// The quality argument given to every frame's JPEG encode.
        /// </summary>
        public const int JpegQuality = 70;

        // Two readbacks get to be in flight at once, so one waiting for its frame to come off the
        // GPU does not hold up the next capture; a frame that finds both still waiting is
        // dropped rather than queued behind them.
        private const int MaxWaiting = 2;

        /// <summary>
        /// Created lazily by Host and kept for the rest of the run; it is null until the first
        /// Start, so the status properties check it first.
        /// </summary>
        private static Runner runner;
        public static bool Recording => runner != null && runner.Recording;
        public static bool Finishing => runner != null && runner.Finishing;
        /// <summary>
        /// Reads zero once recording ends, even while the clip is still Finishing.
        /// </summary>
        public static float Seconds => Recording ? runner.Elapsed : 0f;

        /// <summary>The size of the clip for an area of the window: shrunk only, to at most MaxSide,
        /// with both sides even and at least sixteen, which is what the codec and the player need.</summary>
        public static Vector2Int ClipSize(int width, int height)
        {
            // For a 1920×1080 area the scale is 640/1920 = 0.333, giving 640×360, while a 300×200
            // area keeps scale 1; Max(1, …) keeps a zero-sized area from dividing by zero.
            float scale = Mathf.Min(1f, MaxSide / (float)Mathf.Max(1, Mathf.Max(width, height)));
            // Clearing the lowest bit rounds an odd side down to even, so 641 becomes 640, and any
            // side under 16 is raised to 16.
            return new Vector2Int(Mathf.Max(16, Mathf.RoundToInt(width * scale) & ~1),
                Mathf.Max(16, Mathf.RoundToInt(height * scale) & ~1));
        }

        /// <summary>How long each recorded frame is shown for, in milliseconds: the gap to the next
        /// frame, one frame interval for the last, and at least one millisecond.</summary>
        public static List<int> Durations(IReadOnlyList<double> times)
        {
            var durations = new List<int>(times.Count);
            // Times 0.0, 0.1 and 0.35 seconds give 100, 250 and 100 ms; a gap under half a
            // millisecond would round to 0 and is raised to 1, and an empty list gives an empty
            // list.
            for (int i = 0; i < times.Count; i++)
                durations.Add(Math.Max(1, (int)Math.Round(
                    i + 1 < times.Count ? (times[i + 1] - times[i]) * 1000.0 : 1000.0 / Fps)));
            return durations;
        }

        private static Runner Host
        {
            get
            {
                if (runner != null) return runner;
                // Hidden and not saved, and kept across scene loads, so the runner's coroutines
                // and queue are not lost mid-clip.
                var go = new GameObject("Capture report clips") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                return runner = go.AddComponent<Runner>();
            }
        }

        /// <summary>Starts recording the visible area of the window into the folder, or returns why it
        /// could not. The outcome is delivered to the callback when the clip is saved or fails.</summary>
        public static string Start(string folder, Action<Result> done)
        {
            // A non-null string from Begin is the refusal passed straight back, and the callback
            // is not called then.
            return Host.Begin(folder, Captures.WholeWindow(), done);
        }

        /// <summary>Ends the recording being made, if there is one.</summary>
        public static void Stop()
        {
            // A null reason marks a stop by the user, which the Result reports as a null
            // StopReason.
            if (Recording) runner.End(null);
        }

        /// <summary>What a clip turned out to be.</summary>
        public sealed class Result
        {
            public string Path;
            public string Problem; // null when the movie was written
            public string StopReason; // why it ended: null when stopped, else the window changed or the limit
            /// <summary>
            /// Frames counts kept frames and Skipped counts ticks dropped while two readbacks were
            /// outstanding; a frame that failed to encode is in neither.
            /// </summary>
            public int Width, Height, Frames, Skipped;
            public double Seconds;
            // How long each frame's grab and encode took, in milliseconds: a frame that reads
            // far longer than the others is what the player sees as a pause.
            public double GrabMsMean, GrabMsMax, EncodeMsMean, EncodeMsMax;
            /// <summary>
            /// Length of the saved file; left zero when nothing was written.
            /// </summary>
            public long Bytes;
            // The first kept frame, as the encoded JPEG already written into the movie, so it
            // can be shown. Null when no frames were kept.
            public byte[] FirstFrame;
        }

        private sealed class Runner : MonoBehaviour
        {
            public bool Recording { get; private set; }
            public bool Finishing { get; private set; }
            public float Elapsed => Time.realtimeSinceStartup - started;

            private float started;
            private RectInt area;
            private Vector2Int size;
            private Vector2Int window;
            private RenderTexture frame;
            private string path;
            private Action<Result> done;
            /// <summary>
            /// Received and its worker tasks change waiting and encodeFailures through Interlocked.
            /// Each Begin bumps generation so that readbacks still pending from an earlier clip can
            /// be told apart.
            /// </summary>
            private int waiting, skipped, encodeFailures, generation;
            /// <summary>
            /// Grab statistics are touched only on the main thread; encode statistics are written
            /// by workers under frameLock.
            /// </summary>
            private double grabMsSum, grabMsMax, encodeMsSum, encodeMsMax; private int grabs, encodes;

            // Work from the encoding threads that has to run on the main thread; drained in Update.
            private readonly ConcurrentQueue<Action> mainThread = new ConcurrentQueue<Action>();

            private void Update()
            {
                while (mainThread.TryDequeue(out var work)) work();
                if (Recording && Elapsed >= MaxSeconds)
                    End($"The clip stopped at the {MaxSeconds}-second limit.");
            }

            /// <summary>Starts recording the area into the folder, or returns why it could not.</summary>
            internal string Begin(string folder, RectInt captureArea, Action<Result> callback)
            {
                // A Finishing clip is refused too, because Finish still uses the texture, path and
                // statistics that Begin would overwrite.
                if (Recording || Finishing) return "A clip is already recording.";
                if (!SystemInfo.supportsAsyncGPUReadback)
                    return "This device cannot read the screen back, so it cannot record.";
                area = captureArea;
                size = ClipRecorder.ClipSize(area.width, area.height);
                // Does nothing when the folder exists; an IO error throws out of Begin rather than
                // coming back as a message.
                Directory.CreateDirectory(folder);
                path = Captures.NewPath(folder, "Clip", ".mov");
                done = callback;
                frame = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32)
                { name = "Capture report clip frame" };
                // Raised with the clear and before any capture, so callbacks and workers from an
                // earlier clip fail the clip check in Received.
                lock (frameLock) { frames.Clear(); generation++; }
                waiting = skipped = encodeFailures = grabs = encodes = 0;
                grabMsSum = grabMsMax = encodeMsSum = encodeMsMax = 0;
                // Screen size at start; Frames ends the clip if it changes, since the area and
                // texture size were fixed from it.
                window = new Vector2Int(Screen.width, Screen.height);
                // Negative infinity makes the first loop pass always take a frame.
                lastFrameAt = double.NegativeInfinity;
                started = Time.realtimeSinceStartup;
                Recording = true;
                StartCoroutine(Frames());
                Debug.Log($"Capture report: recording a clip, {size.x}×{size.y} at {ClipRecorder.Fps} frames a second, from window area {area}.");
                return null;
            }

            /// <summary>
            /// Runs on the main thread when a readback completes. Every path of the current clip must
            /// lower waiting exactly once, here or in the task's finally, or Frames keeps skipping and Finish
            /// waits its full three seconds.
            /// </summary>
            private void Received(AsyncGPUReadbackRequest request, double at, int clip)
            {
                if (request.hasError || frame == null || clip != generation)
                {
                    // A readback from an earlier clip belongs to a counter that Begin has reset.
                    if (clip == generation) Interlocked.Decrement(ref waiting);
                    return;
                }
                // Copied into a managed array so the worker owns the pixels after the callback
                // returns.
                var pixels = request.GetData<byte>().ToArray();
                // Copied to locals so the task does not read size, which a later Begin may change.
                int width = size.x, height = size.y;
                Task.Run(() =>
                {
                    try
                    {
                        var timer = Stopwatch.StartNew();
                        var jpeg = ImageConversion.EncodeArrayToJPG(
                            pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                            (uint)width, (uint)height, 0, JpegQuality);
                        double encodeMs = timer.Elapsed.TotalMilliseconds;
                        lock (frameLock)
                        {
                            // Tasks can finish out of order, so each frame carries its capture
                            // time and Finish sorts them.
                            if (clip != generation) return;
                            frames.Add((at, jpeg));
                            encodeMsSum += encodeMs; encodeMsMax = Math.Max(encodeMsMax, encodeMs);
                            encodes++;
                        }
                    }
                    catch (Exception error)
                    {
                        lock (frameLock) if (clip == generation) Interlocked.Increment(ref encodeFailures);
                        // Queued for Update to log on the main thread.
                        mainThread.Enqueue(() => Debug.LogWarning("Capture report: a clip frame was not encoded (" + error.Message + ")."));
                    }
                    finally { lock (frameLock) if (clip == generation) Interlocked.Decrement(ref waiting); }
                });
            }

            private readonly List<(double at, byte[] jpeg)> frames = new List<(double at, byte[] jpeg)>();
            private readonly object frameLock = new object();
            // When the last frame was taken or skipped, on the realtime clock.
            private double lastFrameAt = double.NegativeInfinity;

            /// <summary>
            /// Waits for the end of each rendered frame so the grab sees the finished image, and
            /// paces captures by the realtime clock rather than by counting frames.
            /// </summary>
            private IEnumerator Frames()
            {
                double interval = 1.0 / ClipRecorder.Fps;
                var wait = new WaitForEndOfFrame();
                while (Recording)
                {
                    yield return wait;
                    double now = Time.realtimeSinceStartupAsDouble;
                    // The 0.95 factor lets a slightly early tick count: rendering at 60 fps, ticks
                    // come every 16.7 ms, so a frame is taken at 100.2 ms rather than the next
                    // tick at 116.9.
                    if (!Recording || now - lastFrameAt < interval * 0.95) continue;
                    if (Screen.width != window.x || Screen.height != window.y)
                    {
                        End("The clip stopped because the window changed size.");
                        yield break;
                    }
                    // A skipped tick still resets lastFrameAt, so at most one skip is counted per
                    // interval, not one per rendered frame.
                    if (Volatile.Read(ref waiting) >= MaxWaiting)
                    {
                        skipped++;
                        lastFrameAt = now;
                        continue;
                    }
                    lastFrameAt = now;
                    var timer = Stopwatch.StartNew();
                    // The copy must come before the readback request, and waiting is raised before
                    // Request so the counter already covers the callback.
                    Captures.CopyArea(Captures.GrabWindow(), area, frame);
                    Interlocked.Increment(ref waiting);
                    // Seconds since the clip began; clip records the generation at request time
                    // for the check in Received.
                    double at = now - started;
                    int clip = generation;
                    AsyncGPUReadback.Request(frame, 0, TextureFormat.RGBA32,
                        request => Received(request, at, clip));
                    // The grab time covers the copy and issuing the readback, not its completion.
                    double grabMs = timer.Elapsed.TotalMilliseconds;
                    grabMsSum += grabMs; grabMsMax = Math.Max(grabMsMax, grabMs); grabs++;
                }
            }

            /// <summary>
            /// Only the first call per clip takes effect; Frames sees Recording false and leaves
            /// its loop.
            /// </summary>
            internal void End(string reason)
            {
                if (!Recording) return;
                Recording = false;
                Finishing = true;
                StartCoroutine(Finish(reason));
            }

            private IEnumerator Finish(string reason)
            {
                // Frames still being read back or encoded for the clip just ended: give them
                // up to three seconds to come in.
                float seconds = Elapsed;
                // Elapsed was read before this wait, so the reported length excludes the drain;
                // after three seconds the clip goes ahead with whatever frames have arrived.
                float deadline = Time.realtimeSinceStartup + 3f;
                while (Volatile.Read(ref waiting) > 0 && Time.realtimeSinceStartup < deadline)
                    yield return null;
                List<(double at, byte[] jpeg)> kept;
                // Copied and cleared under the lock so the writer works on a list that no worker
                // adds to.
                double encodeMean, encodeMax;
                lock (frameLock)
                {
                    kept = new List<(double at, byte[] jpeg)>(frames); frames.Clear();
                    encodeMean = encodes > 0 ? Math.Round(encodeMsSum / encodes, 2) : 0;
                    encodeMax = Math.Round(encodeMsMax, 2);
                }
                kept.Sort((a, b) => a.at.CompareTo(b.at));
                var result = new Result
                {
                    Path = path, StopReason = reason, Width = size.x, Height = size.y,
                    Frames = kept.Count, Skipped = skipped, Seconds = Math.Round((double)seconds, 2),
                    GrabMsMean = grabs > 0 ? Math.Round(grabMsSum / grabs, 2) : 0,
                    GrabMsMax = Math.Round(grabMsMax, 2),
                    EncodeMsMean = encodeMean,
                    EncodeMsMax = encodeMax,
                    FirstFrame = kept.Count > 0 ? kept[0].jpeg : null,
                };
                // Only the JPEGs are needed from here on, and Received treats a null frame as the
                // clip having ended.
                frame.Release();
                UnityEngine.Object.Destroy(frame);
                frame = null;
                // With no frames no file is created and Bytes stays zero.
                if (kept.Count == 0)
                {
                    result.Problem = encodeFailures > 0 ? "The clip has no frames: they could not be encoded." : "The clip has no frames.";
                    Finishing = false;
                    done?.Invoke(result);
                    yield break;
                }
                string target = path;
                var writing = Task.Run(() =>
                {
                    var times = new List<double>(kept.Count);
                    var jpegs = new List<byte[]>(kept.Count);
                    foreach (var (at, jpeg) in kept) { times.Add(at); jpegs.Add(jpeg); }
                    // Writing under a .part name and then moving it means the target path only
                    // ever holds a finished movie.
                    string temporary = target + ".part";
                    using (var stream = File.Create(temporary))
                        MovWriter.Write(stream, jpegs, ClipRecorder.Durations(times), result.Width, result.Height);
                    File.Move(temporary, target);
                    return new FileInfo(target).Length;
                });
                while (!writing.IsCompleted) yield return null;
                // Cleared before the callback, so the callback may start a new clip.
                Finishing = false;
                // GetBaseException unwraps the task's AggregateException to the error thrown while
                // writing.
                if (writing.IsFaulted) result.Problem = "The clip was not saved: " + writing.Exception?.GetBaseException().Message;
                else result.Bytes = writing.Result;
                Debug.Log($"Capture report: clip ended ({reason ?? "stopped"}); {result.Frames} frames, {result.Skipped} skipped, {result.Seconds} s, " +
                    $"grab {result.GrabMsMean} ms (max {result.GrabMsMax}), encode {result.EncodeMsMean} ms (max {result.EncodeMsMax}); {result.Problem ?? target}.");
                done?.Invoke(result);
            }
        }
    }
}
