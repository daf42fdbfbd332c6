/*
 * Judges the self-test's camera motion, touch gestures, interface cards, popups and fonts, and
 * records per-frame timings around a fall, writing every result to the log. Static helpers read
 * the interface tree, site cells and fonts, and queue synthetic touches. TargetTrack and
 * CameraTrack are sampled once a frame to measure camera speed and smoothness. CameraWindow paces
 * a check by capped frame time and gives up when the wall clock runs too long. FallFrames needs
 * Run started as a coroutine, Mark at the moment of interest, then Log and Stop; until Mark, times
 * count from startup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// True only when something is selected and no animal, move, brush-select or active brush
        /// is in play.
        /// </summary>
        private static bool IsPlainSelection(SiteController controller)
        { return controller.Selection.Count > 0 && controller.SelectedAnimal == null && !controller.MoveHeld && !controller.BrushSelect && !controller.ActiveBrush.HasValue; }

        // a long press either from the touches or on the camera.
        private void NoteLongPress(Torlavex.Touch.TouchGestures touches, SiteCameraController camera)
        {
            // This only ever sets lastDragLongPressed; nothing in this method clears it, so a long
            // press seen on any frame stays noted.
            if (touches != null && (touches.LongPress.HasValue || touches.HeldDrag.HasValue || touches.HeldDragEnded.HasValue)) { lastDragLongPressed = true; }
            if (camera?.TouchLongPress.HasValue == true) { lastDragLongPressed = true; }
        }

        /// <summary>
        /// Describes up to four ancestors of e, starting with its parent and leaving e itself out,
        /// such as " in panel &lt; toolbar", or "" when none qualifies.
        /// </summary>
        internal static string AncestryOf(VisualElement e)
        {
            var names = new List<string>();
            for (VisualElement up = e?.parent; up != null && names.Count < 4; up = up.parent)
            {
                // Ancestors with no name and only "unity-" classes are skipped and don't count
                // toward the four.
                if (string.IsNullOrEmpty(up.name) && !up.GetClasses().Any(c => !c.StartsWith("unity-"))) { continue; }
                // A name wins; otherwise the first class not starting with "unity-" stands in for
                // it.
                names.Add(!string.IsNullOrEmpty(up.name) ? up.name : up.GetClasses().First(c => !c.StartsWith("unity-")));
            }
            return names.Count > 0 ? " in " + string.Join(" < ", names) : "";
        }

        // a rounded pair such as "(17.2, 20.0)".
        internal static string FormatPair(Vector2 v) { return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", v.x, v.y); }

        // an hour of the day as "HHMM".
        internal static string ClockTime(float hour) { return string.Format("{0:00}{1:00}", (int)hour, (int)Mathf.Round(hour % 1f * OfflineStartSeconds)); }

        // ordered by y first, then by x from the right.
        internal static int CompareKeys(Vector2 a, Vector2 b)
        {
            int vertical = a.y.CompareTo(b.y);
            // On equal y the larger x sorts first, so (30, 10) comes before (20, 10).
            return vertical != 0 ? vertical : b.x.CompareTo(a.x);
        }

        /// <summary>
        /// Tells whether two points are more than 24 apart and the lower one sits outside a 36 by
        /// 44 box around the upper one.
        /// </summary>
        internal static bool LooksLikeClimb(Vector2 a, Vector2 b)
        {
            // The upper point is the one CompareKeys puts first, which is the one with the smaller
            // y.
            Vector2 upper = CompareKeys(a, b) <= 0 ? a : b;
            Vector2 lower = CompareKeys(a, b) <= 0 ? b : a;
            // The box spans x from upper.x - 6 to upper.x + 30 and y from upper.y - 38 to upper.y
            // + 6. With upper (100, 100), lower (100, 140) is 40 away with y outside 62..106, so
            // it counts; lower (110, 103) is only about 10.4 away, so it doesn't.
            return Vector2.Distance(lower, upper) > 24f
                && !new Rect(upper.x - 6f, upper.y - 38f, 36f, 44f).Contains(lower);
        }

    private bool HasToolBloom()
    {
        // Finds the first element with the "toolbar" class, then looks for a "tool-bloom" element
        // inside it; with no toolbar the result is false.
        VisualElement root = bootstrap.Interface.InterfaceRoot.Q(null, "toolbar");
        return root?.Q(null, "tool-bloom") != null;
    }

    internal static bool IsInBloom(VisualElement tool)
    {
        // The tool itself counts, so an element that carries "tool-bloom" is in a bloom.
        for (VisualElement up = tool; up != null; up = up.parent) { if (up.ClassListContains("tool-bloom")) { return true; } }
        return false;
    }

    /// <summary>
    /// A missing tutorial reads as no gift pending.
    /// </summary>
    private bool GiftPending(string id) { return bootstrap.Controller.Tutorial?.GiftPending(id) == true; }

        private static string PopupGeometry(VisualElement root)
        {
            const string SEP_STR = ";";
            // className null matches every VisualElement, so the Where does the filtering:
            // elements with the "fr-popup" class or named "frame-coach", in query order.
            return string.Join(SEP_STR, root.Query<VisualElement>(null, className: null).Where(e => e.ClassListContains("fr-popup") || e.name == "frame-coach").ToList().Select(e =>
                e.resolvedStyle.display == DisplayStyle.None ? "-" : e.worldBound + "").ToList());
        }

    private bool OpenEmpty() { return FreshStart(); }

        // whether the intro card is hidden and faded out.
        internal static bool IntroHidden(VisualElement card) { return card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity <= 0.01f; }

        // the horizontal distance from the seat's eye to the camera's target.
        private static float SeatDistance(Seat seat, SiteCameraController camera) { return new Vector2(seat.Eye.x - camera.Target.x, seat.Eye.z - camera.Target.z).magnitude; }

        // the horizontal part of a position.
        internal static Vector2 Flat(Vector3 c) { return new Vector2(c.x, c.z); }

        /// <summary>
        /// Logs the card run that is open, if any, as frames runFrom to frame - 1 with times in
        /// seconds since the step began, then closes it. Calling it with no run open only clears
        /// run.
        /// </summary>
        private void EndRun(float at, int step, int runFrom, int frame, float runAt, float stepAt, ref string run)
        {
            if (run != null)
            {
                Debug.Log(string.Format("SelfTest: the card at step {0}, frames {1} to {2} ({3:0.00} to {4:0.00} s of the step): {5}.", step, runFrom, frame - 1, runAt, at - stepAt, run));
            }
            run = null;
        }

        /// <summary>
        /// Records a pass when no fault was noted for the step; the message shows the fault, or the
        /// given ending when there is none. Steps below 1 record nothing.
        /// </summary>
        private void CheckStepLine(string ending, int step)
        {
            if (step >= 1)
            {
                Check(fault == null, string.Format("step {0}: once the small card shows, it says the step's line for {1:0} s before any aside of Aunty's, ", step, 3f) + "and the instruction stays under an aside (" + (fault ?? ending) + ")");
            }
        }

        /// <summary>
        /// The font asset the label actually resolved to after styles are applied.
        /// </summary>
        internal static UnityEngine.TextCore.Text.FontAsset FontOf(TextElement label) { return label.resolvedStyle.unityFontDefinition.fontAsset; }

        /// <summary>
        /// Gives "" when the label resolves to no font asset.
        /// </summary>
        internal static string FontName(TextElement label) { return FontOf(label)?.name ?? ""; }

        /// <summary>
        /// The hyphen keeps faces apart, so "Face-Bold" matches "Face" but "FaceBold" doesn't.
        /// </summary>
        internal static bool IsFace(string font, string face) { return font.StartsWith(face + "-"); }

        // a point on the fixed canvas as a point in the window.
        internal static Vector2 CanvasToWindow(Vector2 canvas)
        {
            // With no fixed canvas the two spaces are the same.
            if (!FixedCanvas.Active) { return canvas; }
            Rect window = FixedCanvas.WindowRect;
            // Scales each axis by window size over canvas size and adds the window's offset, so
            // with a window twice the canvas width, canvas x 100 maps to window.x + 200.
            return new Vector2(window.x + canvas.x * window.width / FixedCanvas.Width, window.y + canvas.y * window.height / FixedCanvas.Height);
        }

        /// <summary>
        /// Picks the element at Count / 2 of the sorted values, which is the upper middle for an
        /// even count: {1, 2, 3, 4} gives 3. An empty list gives 0.
        /// </summary>
        internal static double MedianOf(List<double> values)
        {
            return values.Count != 0 ? values.OrderBy(v => v).ElementAt(values.Count / 2) : 0d;
        }

        /// <summary>
        /// Bare means no infrastructure, no canopies and not roadside; a null list counts as empty,
        /// and exclusions don't matter.
        /// </summary>
        internal static bool IsBare(SiteData.Cell c)
        {
            return (c.infrastructure == null || c.infrastructure.Count == 0)
                && (c.canopies == null || c.canopies.Count == 0)
                && !c.roadside;
        }

        /// <summary>
        /// Open means not roadside, with no infrastructure and no exclusions; canopies don't matter
        /// here, unlike IsBare.
        /// </summary>
        internal static bool IsOpen(SiteData.Cell c)
        {
            return !c.roadside
                && (c.infrastructure == null || c.infrastructure.Count == 0)
                && (c.exclusions == null || c.exclusions.Count == 0);
        }

        /// <summary>
        /// Takes site x and z, lifts them to the ground height there, and converts the result to
        /// Unity space.
        /// </summary>
        private Vector3 GroundPoint(float x, float z) { return SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z); }

        /// <summary>
        /// The exposure is floored at 0.0001, so a zero exposure can't divide by zero.
        /// </summary>
        private static Vector3 NoHazeOverExposure(ZoomSample s) { return s.measure.noHaze / Mathf.Max(s.exposure, 0.0001f); }

        internal static Vector3 ToVector3(JToken c) { return new Vector3((float)c[0], (float)c[1], (float)c[2]); }

        private static Vector3 NoHazePerExposure(ZoomSample s) { return s.measure.noHaze / Mathf.Max(s.exposure, 0.0001f); }

        private static string CrossingText(int i, List<ZoomSample> list)
        {
            // Index 0 has no previous patch and reads "nowhere"; otherwise it gives the distances
            // of entries i - 1 and i.
            return i != 0 ? string.Format("at {0:0} -> {1:0} m", list[i - 1].patchDistance, list[i].patchDistance) : "nowhere";
        }

        /// <summary>
        /// Records the camera's target once a frame so speeds can be judged in site units per
        /// second of frame time.
        /// </summary>
        private sealed class TargetTrack
        {
            private readonly SiteCameraController camera;
            /// <summary>
            /// Frame deltas are capped at 0.05 s throughout, so one long hitch can't make a speed
            /// look small.
            /// </summary>
            private float previousFrame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            public readonly List<(float, Vector2, Vector3, float)> Samples = new List<(float, Vector2, Vector3, float)>(); // frame, site position, camera position, distance
            public TargetTrack(SiteCameraController camera) { this.camera = camera; }

            public void Sample()
            {
                float frame = previousFrame;
                // the last frame's delta, read before this frame's.
                previousFrame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                (float x, float z) = SiteFrame.FromUnity(camera.Target);
                // Each sample pairs the delta read on the previous call with this frame's
                // position, so the time stored is the interval that led up to this position.
                Samples.Add((frame, new Vector2(x, z), camera.transform.position, camera.Distance));
            }

            // distance moved between samples over each sample's frame time.
            public List<float> Speeds()
            {
                var speeds = new List<float>();
                // Each speed is the site distance from the previous sample over this sample's
                // frame time, with the time floored at 0.0001 s.
                for (int i = 1; i < Samples.Count; i++) { speeds.Add(Vector2.Distance(Samples[i - 1].Item2, Samples[i].Item2) / Mathf.Max(Samples[i].Item1, 0.0001f)); }
                return speeds;
            }

            // distance over time across the samples taken after the skip.
            public (float Speed, int Samples, float TakenFor) SteadySpeed()
            {
                // The first three samples are dropped before the speed is measured.
                List<(float, Vector2, Vector3, float)> taken = Samples.Skip(3).ToList();
                // The first kept sample's own time is left out, because it covers the interval
                // before the measured span starts. With 10 samples, 7 are kept and the deltas of
                // the last 6 are summed.
                float frames = taken.Skip(1).Sum(s => s.Item1);
                // Fewer than three kept samples, or no time, gives a speed of 0; Samples and
                // TakenFor report what was actually used.
                return (taken.Count > 2 && frames > 0f ? Vector2.Distance(taken[0].Item2, taken[taken.Count - 1].Item2) / frames : 0f, taken.Count, frames);
            }
        }

        /// <summary>
        /// Counts camera time as the sum of capped frame deltas until it reaches a target, and
        /// gives up if the wall clock runs too long first.
        /// </summary>
        private sealed class CameraWindow
        {
            private readonly float seconds;
            private float wall;
            public float Elapsed { get; private set; }
            // the frame's end after the one Next reported.
            public float FrameEnd => Elapsed + pending;
            public int Frames { get; private set; }
            public bool TooSlow { get; private set; }
            // Camera seconds per wall-clock second so far.
            public float Speed => wall > 0f ? Elapsed / wall : 1f;
            private readonly float began = Time.realtimeSinceStartup;
            private float pending = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            public CameraWindow(float seconds) { this.seconds = seconds; }

            // the wall-clock seconds the window may take: five per second of camera time, plus one.
            public static float WallLimit(float seconds) { return 5f * seconds + 1f; }

            public bool Next()
            {
                // pending holds the delta read on the previous call, so Elapsed lags by one frame;
                // each frame adds at most 0.05 s, so a 2 s window needs at least 40 frames.
                Elapsed += pending; pending = Mathf.Min(Time.unscaledDeltaTime, 0.05f); Frames++;
                wall = Time.realtimeSinceStartup - began;
                // Finishing is tested before slowness, so a window that reaches its target is
                // never marked too slow.
                if (Elapsed >= seconds) { return false; }
                // For a 2 s window the wall limit is 5 × 2 + 1 = 11 s; past that, Next returns
                // false and Why explains the stop.
                TooSlow = wall >= WallLimit(seconds);
                return !TooSlow;
            }

            public string Why => string.Format("the frames were too long to judge: in {0} s the host ran {1} frames, which moved ", Num(wall, "0.0"), Frames) + "the camera for " + Num(Elapsed, "0.00") + " s of the " + Num(seconds, "0.00") + " s the check needs (a frame moves it at most " + Num(0.05f, "0.00") + " s)";

            public override string ToString()
            {
                return string.Format("{0} s of camera time in {1} s, {2} frames", Num(Elapsed, "0.00"), Num(wall, "0.00"), Frames);
            }
        }

        /// <summary>
        /// Measures how smoothly the camera moves by tracking the worst per-frame step, the worst
        /// pitch change and the lowest clearance over the ground.
        /// </summary>
        private sealed class CameraTrack
        {
            private readonly SiteCameraController camera;
            private Vector3 last;
            private float lastPitch;
            public float WorstStep;
            public float WorstStepAt;
            public float WorstStepFrame;
            public float WorstPitchStep;
            public int Frames;
            /// <summary>
            /// Starts at float.MaxValue so the first sample always replaces it; with no samples it
            /// stays there.
            /// </summary>
            public float LowestClearance = float.MaxValue;
            private float previousFrame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            public CameraTrack(SiteCameraController camera)
            {
                this.camera = camera;
                last = camera.transform.position;
                lastPitch = camera.Pitch;
            }

            public void Sample()
            {
                Vector3 position = camera.transform.position;
                float frame = previousFrame;
                previousFrame = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                // A frame counts as frame × OfflineStartSeconds steps, never fewer than one, so
                // the motion of a long frame is shared out before it is judged.
                float steps = Mathf.Max(1f, frame * OfflineStartSeconds);
                // The move is divided by a jump limit that grows with distance: at 10 m the limit
                // is 0.35 × 10 + 0.5 = 4 m, so a 2 m move in one step scores 0.5. Distances under
                // 3 m use 3 m.
                float step = Vector3.Distance(last, position) / (0.35f * Mathf.Max(camera.Distance, 3f) + 0.5f) / steps;
                if (step > WorstStep)
                {
                    WorstStep = step;
                    // The distance and frame time of the worst step are kept so the log shows
                    // where it happened.
                    WorstStepAt = camera.Distance;
                    WorstStepFrame = frame;
                }
                WorstPitchStep = Mathf.Max(WorstPitchStep, Mathf.Abs(camera.Pitch - lastPitch) / steps);
                LowestClearance = Mathf.Min(LowestClearance, camera.HeightAboveGround);
                last = position;
                lastPitch = camera.Pitch;
                Frames++;
            }

            /// <summary>
            /// Smooth means no step reached the jump limit and no pitch step reached 0.15 rad per
            /// step.
            /// </summary>
            public bool Smooth => WorstStep < 1f && WorstPitchStep < 0.15f;

            public override string ToString()
            {
                return string.Format("{0} frames, worst step {1:0.00} of the jump limit at {2:0.0} m (a {3:0} ms frame), worst pitch step {4:0.000} rad, lowest clearance {5:0.00} m", Frames, WorstStep, WorstStepAt, WorstStepFrame * 1000f, WorstPitchStep, LowestClearance);
            }
        }

        private sealed partial class FallFrames : IDisposable
        {
            /// <summary>
            /// Holds one value per timer phase; TakeLastFrame fills it and Work sums it.
            /// </summary>
            private readonly double[] row;
            private ulong lastTiming;
            private double gpu;
            private double render;
            /// <summary>
            /// zero and zeroTicks are set together by Mark: zero anchors Between and Log, and
            /// zeroTicks filters compile messages.
            /// </summary>
            private float zero;
            private bool running;
            private long zeroTicks;
            private bool logging;
            /// <summary>
            /// The shader-compile logging setting as it was before Run, put back by StopLog.
            /// </summary>
            private bool logged;
            private const string VariantPrefix = "Uploaded shader variant to the GPU driver: ";
            private const string KernelPrefix = "Compiled compute shader: ";
            private readonly PhaseTimer timer = PhaseTimer.Install(true, null);
            /// <summary>
            /// Receives frame timings from FrameTimingManager, up to eight at a time.
            /// </summary>
            private readonly FrameTiming[] timings = new FrameTiming[8];
            /// <summary>
            /// A 64-slot ring indexed by frame count, holding the self-test's own milliseconds for
            /// each frame.
            /// </summary>
            private readonly double[] testMs = new double[64];
            /// <summary>
            /// Capacity one with samples summed in the frame, so LastValue is that frame's total GC
            /// allocation.
            /// </summary>
            private ProfilerRecorder allocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
            /// <summary>
            /// Slow frames as an index into Frames with phase and marker summaries, at most 40 of
            /// them per run.
            /// </summary>
            private readonly List<(int, string, string)> slow = new List<(int, string, string)>();
            public readonly List<Frame> Frames = new List<Frame>(8192);
            private readonly List<(long, string)> compiles = new List<(long, string)>();
            private readonly List<(string, ProfilerRecorder)> engine = new List<(string, ProfilerRecorder)>();
            private readonly HashSet<string> engineNames = new HashSet<string>();

            public FallFrames()
            {
                row = new double[timer.Names.Count];
                PerfMarker.Timing = true;
            }

            private void OnLog(string message, string stack, LogType type)
            {
                // Only shader variant uploads and compute kernel compiles are kept; other log
                // lines return at once.
                if (message == null || !message.StartsWith(VariantPrefix, StringComparison.Ordinal) && !message.StartsWith(KernelPrefix, StringComparison.Ordinal)) { return; }
                // The threaded log callback can run off the main thread, so the list is locked on
                // every access.
                lock (compiles) { compiles.Add((Stopwatch.GetTimestamp(), message)); }
            }

            // the shaders and kernels compiled since the mark, each variant with its summed compile time.
            public List<string> CompiledSinceYes()
            {
                List<string> lines;
                // Only messages stamped at or after Mark's timestamp are kept.
                lock (compiles) { lines = compiles.Where(c => c.Item1 >= zeroTicks).Select(c => c.Item2).ToList(); }
                var keys = new List<string>();
                var ms = new Dictionary<string, double>();
                foreach (string line in lines)
                {
                    if (line.StartsWith(KernelPrefix, StringComparison.Ordinal))
                    {
                        // Compute kernels are listed once for each message, repeats included, and
                        // carry no time.
                        keys.Add("compute " + line.Substring(KernelPrefix.Length));
                    }
                    else
                    {
                        string rest = line.Substring(VariantPrefix.Length);
                        string shader = Field(rest, "", " (instance");
                        // Variants are grouped by shader, pass and keywords, keeping the order in
                        // which each first appears.
                        string key = shader + " " + Field(rest, "pass: ", ",") + " " + Field(rest, "keywords ", ", time:");
                        // A time that can't be parsed counts as 0 ms, though the variant is still
                        // listed.
                        double time = double.TryParse(Field(rest, "time: ", " ms"), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0d;
                        if (!ms.ContainsKey(key))
                        {
                            keys.Add(key);
                            ms[key] = 0d;
                        }
                        ms[key] += time;
                    }
                }
                return keys.Select(key => ms.TryGetValue(key, out double total) ? string.Format("{0} ({1:0.#} ms)", key, total) : key).ToList();
            }

            /// <summary>
            /// Gives the trimmed text after name up to end, or to the end of the line when end is
            /// missing; when name is missing it gives "". Field("pass: Main, x", "pass: ", ",")
            /// gives "Main".
            /// </summary>
            private static string Field(string line, string name, string end)
            {
                int start = line.IndexOf(name, StringComparison.Ordinal);
                if (start < 0) { return ""; }
                start += name.Length;
                int stop = line.IndexOf(end, start, StringComparison.Ordinal);
                return (stop < 0 ? line.Substring(start) : line.Substring(start, stop - start)).Trim();
            }

            public IEnumerator Run()
            {
                running = true;
                Frames.Clear();
                AddEngineMarkers();
                lock (compiles) { compiles.Clear(); }
                // logging keeps the handler from being added twice and keeps the saved setting
                // from being overwritten by the forced true value.
                if (!logging)
                {
                    logging = true;
                    logged = GraphicsSettings.logWhenShaderIsCompiled;
                    GraphicsSettings.logWhenShaderIsCompiled = true;
                    Application.logMessageReceivedThreaded += OnLog;
                }
                slow.Clear();
                // The first sample is taken on the next frame.
                yield return null;
                // The loop ends on the first resume after Stop clears running.
                while (running)
                {
                    Take();
                    yield return null;
                }
            }

            public void Mark()
            {
                zero = Time.realtimeSinceStartup;
                zeroTicks = Stopwatch.GetTimestamp();
                Debug.Log(string.Format("SelfTest: fall frames: the raze's Yes at frame {0}", Time.frameCount));
            }

            /// <summary>
            /// Stop ends the sampling and restores the log setting at once.
            /// </summary>
            public void Stop()
            {
                running = false;
                StopLog();
            }

            private void StopLog()
            {
                if (!logging) { return; }
                logging = false;
                Application.logMessageReceivedThreaded -= OnLog;
                GraphicsSettings.logWhenShaderIsCompiled = logged;
            }

            public void AddTest(double ms)
            {
                // Adds to this frame's slot; Take reads the slot one frame later.
                testMs[Time.frameCount & 63] += ms;
            }

            private void Take()
            {
                // Reads the previous frame's phase times, which is why the test slot below is for
                // Time.frameCount - 1.
                timer.TakeLastFrame(row, 0);
                int slot = (Time.frameCount - 1) & 63;
                double test = testMs[slot];
                // The slot is zeroed once read, so it is clean when frame numbers wrap around the
                // 64 slots.
                testMs[slot] = 0d;
                FrameTimingManager.CaptureFrameTimings();
                for (int i = (int)FrameTimingManager.GetLatestTimings((uint)timings.Length, timings) - 1; i >= 0; i--)
                {
                    // Only timings that started later than any seen before are taken, so gpu and
                    // render end up from the newest new timing; when none is new, the previous
                    // values carry over.
                    if (timings[i].frameStartTimestamp > lastTiming)
                    {
                        lastTiming = timings[i].frameStartTimestamp;
                        gpu = timings[i].gpuFrameTime;
                        render = timings[i].cpuRenderThreadFrameTime;
                    }
                }
                var frame = new Frame
                {
                    Clock = Time.realtimeSinceStartup,
                    Ms = timer.LastFrameMs,
                    Work = Math.Max(0d, timer.Work(row, 0) - test),
                    Gpu = gpu,
                    Render = render,
                    Test = test,
                    Bytes = allocated.Valid ? allocated.LastValue : 0L
                };
                Frames.Add(frame);
                // Frames over 36 ms get a phase and marker breakdown while fewer than 40 are
                // recorded.
                if (frame.Ms > 36d && slow.Count < 40)
                {
                    slow.Add((Frames.Count - 1, timer.SlowestOfLastFrame(4, 1d), PerfMarker.Slowest(6, 0.5) + EngineSlowest(SwayMaskLayer, 5d) + string.Format("; frame {0}", Time.frameCount - 1)));
                }
            }

            public List<Frame> Between(float from, float to)
            {
                // Times are seconds from Mark, with from included and to excluded.
                return Frames.Where(f => f.Clock - zero >= from && f.Clock - zero < to).ToList();
            }

            public static double Median(IEnumerable<double> values)
            {
                return Percentile(values, 0.5);
            }

            /// <summary>
            /// Takes the nearest rank ceil(share × n) - 1, clamped to the list: the median of 4
            /// values is the second smallest, and of 5 the third. An empty list gives NaN.
            /// </summary>
            public static double Percentile(IEnumerable<double> values, double share)
            {
                List<double> sorted = values.OrderBy(v => v).ToList();
                return sorted.Count != 0 ? sorted[Mathf.Clamp((int)Math.Ceiling(share * sorted.Count) - 1, 0, sorted.Count - 1)] : double.NaN;
            }

            public void Log(string what, float from, float to)
            {
                // Logs half-second buckets from Mark's time, so from -2 to 3 gives ten buckets
                // from -2.0 to +2.5; empty buckets are skipped.
                for (float start = from; start < to; start += 0.5f)
                {
                    List<Frame> frames = Between(start, start + 0.5f);
                    if (frames.Count != 0)
                    {
                        Debug.Log(string.Format("SelfTest: {0} frames {1:+0.0;-0.0} s: {2}, mean {3:0.0} ms, slowest {4:0.0} ms; work {5:0.0} ms, ", what, start, frames.Count, frames.Average(f => f.Ms), frames.Max(f => f.Ms), frames.Average(f => f.Work))
                            + string.Format("GPU {0:0.0} ms, render thread {1:0.0} ms, test {2:0.00} ms, allocated {3:0} KB a frame", frames.Average(f => f.Gpu), frames.Average(f => f.Render), frames.Average(f => f.Test), frames.Average(f => f.Bytes) / 1024d));
                    }
                }
                foreach ((int index, string phases, string markers) in slow)
                {
                    Frame frame = Frames[index];
                    // Only slow frames inside the same span are logged, with their time from Mark.
                    if (frame.Clock - zero >= from && frame.Clock - zero < to)
                    {
                        Debug.Log(string.Format("SelfTest: {0} slow frame {1:+0.00;-0.00} s: {2:0.0} ms, work {3:0.0} ms, GPU {4:0.0} ms (a few frames late), render thread {5:0.0} ms; phases {6}; markers {7}", what, frame.Clock - zero, frame.Ms, frame.Work, frame.Gpu, frame.Render, phases, markers));
                    }
                }
            }
        }
    }
}
