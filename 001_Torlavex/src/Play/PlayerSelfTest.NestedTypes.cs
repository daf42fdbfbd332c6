/*
 * Gathers the nested helper types that PlayerSelfTest's runs use to measure and record what the
 * game does. FallFrames owns profiler recorders that must be released in Dispose. FilmFrames and
 * GroundFlowerCost are coroutines that need a running MonoBehaviour to drive them, and
 * SlowTapInjector hooks the input update loop until it is disposed. TutorialClock turns successive
 * step checks into one row per completed step and prints them as a fixed-width table. The
 * remaining classes and structs are plain holders for rows, samples and callbacks that other parts
 * of the test fill and read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.UI.TechTree;
using Torlavex.World;
using static Torlavex.Live.SiteSeasons;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using static Torlavex.Live.Footsteps;
using Surface = Torlavex.Live.Footsteps.Surface;

namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    private sealed partial class FallFrames : IDisposable
    {
        /// <summary>
        /// Does nothing outside debug builds. Walks every profiler counter the engine exposes and
        /// keeps only those measured in nanoseconds of time. A recorder is started only when
        /// engineNames.Add accepts the name, so repeated names get one recorder. Each recorder
        /// holds one sample and starts recording at once.
        /// </summary>
        void AddEngineMarkers()
        {
            if (!Debug.isDebugBuild) return;
            List<ProfilerRecorderHandle> handles = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(handles);
            foreach (ProfilerRecorderHandle handle in handles)
            {
                ProfilerRecorderDescription description = ProfilerRecorderHandle.GetDescription(handle);
                if (description.UnitType == ProfilerMarkerDataUnit.TimeNanoseconds && engineNames.Add(description.Name))
                    engine.Add((description.Name, new ProfilerRecorder(handle, 1, ProfilerRecorderOptions.Default | ProfilerRecorderOptions.StartImmediately)));
            }
        }

        /// <summary>
        /// Converts each recorder's last sample from nanoseconds to milliseconds, drops those under
        /// minMs and keeps the count largest in descending order. For example, 12,400,000 ns
        /// becomes 12.4 ms and prints as "12 ms". With no recorders, as in a non-debug build, it
        /// returns an empty string so callers can append it unconditionally.
        /// </summary>
        string EngineSlowest(int count, double minMs)
        {
            if (engine.Count == 0) return "";
            IEnumerable<(string, double)> slowest = engine
                .Select(e => (e.Item1, e.Item2.LastValue / 1e6))
                .Where(e => e.Item2 >= minMs)
                .OrderByDescending(e => e.Item2)
                .Take(count);
            return "; engine " + string.Join(", ", slowest.Select(e => string.Format("{0} {1:0} ms", e.Item1, e.Item2)));
        }

        public void Dispose()
        {
            // Cleared first so any loop polling running stops before the recorders it reads are
            // released.
            running = false;
            StopLog();
            PerfMarker.Timing = false;
            timer.Uninstall();
            allocated.Dispose();
            // Every recorder started in AddEngineMarkers is disposed here. The list is then
            // emptied, so a later pass finds nothing to dispose again.
            foreach ((string, ProfilerRecorder) entry in engine)
            {
                ProfilerRecorder recorder = entry.Item2;
                recorder.Dispose();
            }
            engine.Clear();
        }

        public struct Frame
        {
            public float Clock;
            public double Ms;
            public double Work;
            public double Gpu;
            public double Render;
            public double Test;
            public long Bytes;
        }
    }

    private sealed class GazeboScenes
    {
        public float JumpLift;
        public float JumpRoom;
        public float ZoomDistance;
        public int JumpFrames;
        public int ZoomFrames;
        public bool JumpSlow;
        public bool ZoomSlow;
        public bool WalkSlow;
        /// <summary>
        /// Starts at negative infinity so any first measured value is larger and replaces it.
        /// </summary>
        public float ZoomWorst = float.NegativeInfinity;
        public float JumpWorst = float.NegativeInfinity;
        public readonly List<(Surface, bool)> Steps = new List<(Surface, bool)>();
    }

    /// <summary>
    /// Saves a JPEG of each rendered frame into its own folder, plus a frames.csv of frame numbers
    /// and timeline seconds. The coroutine runs on the host passed in, since this class is not a
    /// MonoBehaviour.
    /// </summary>
    private sealed class FilmFrames
    {
        readonly MonoBehaviour host;
        readonly string folder;
        float seconds;
        bool running;
        int frame;
        readonly List<string> rows = new List<string> { "frame,seconds" };

        public FilmFrames(MonoBehaviour host, string root, string name)
        {
            this.host = host;
            folder = Path.Combine(root, name);
            // CreateDirectory also succeeds when the folder already exists, so a rerun writes into
            // it and overwrites frames with the same numbers.
            Directory.CreateDirectory(folder);
        }

        public void Begin()
        {
            running = true;
            host.StartCoroutine(Run());
        }

        public void End()
        {
            // The coroutine sees the cleared flag after its next end-of-frame wait and exits
            // without capturing, so the rows written here are final.
            running = false;
            File.WriteAllLines(Path.Combine(folder, "frames.csv"), rows);
            Debug.Log(string.Format("SelfTest: saved {0} frames to {1}.", frame, folder));
        }

        IEnumerator Run()
        {
            while (running)
            {
                // Waiting for the end of the frame lets the capture include the fully rendered
                // frame. The flag is checked again after the wait because End may have run in the
                // meantime.
                yield return new WaitForEndOfFrame();
                if (!running) yield break;
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                // Uses quality 85. Names are zero-padded to three digits, so frame 7 is
                // frame-007.jpg and frame 1000 is frame-1000.jpg.
                File.WriteAllBytes(Path.Combine(folder, string.Format("frame-{0:000}.jpg", frame)), shot.EncodeToJPG(85));
                // The captured texture is released every frame; otherwise each shot would stay in
                // memory.
                Destroy(shot);
                // Invariant culture keeps a dot as the decimal separator in the CSV on any locale.
                rows.Add(string.Format("{0},{1}", frame, seconds.ToString("0.000", CultureInfo.InvariantCulture)));
                // The timeline advances by real frame time capped at 0.05 s, so a 0.3 s hitch adds
                // only 0.05 s. The first row is at 0.000.
                seconds += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                frame++;
            }
        }
    }

    /// <summary>
    /// Wraps a skill tree source and reports progression as switched off, while still passing
    /// through the inner tree, error, notice and progress.
    /// </summary>
    private sealed class OffSkillSource : ISkillTreeSource
    {
        readonly ISkillTreeSource inner;

        public OffSkillSource(ISkillTreeSource inner)
        {
            this.inner = inner;
        }

        public bool Enabled => false;
        public SkillTreeDefinition Tree => inner.Tree;
        public string Error => inner.Error;
        public string Notice => inner.Notice;
        public SkillProgress Progress => inner.Progress;

        public event Action Changed
        {
            // Subscriptions are discarded, so listeners never hear of changes.
            add { }
            remove { }
        }

        public void Unlock(string nodeId, Action<string> refused)
        {
            // Every unlock request is refused with the reason "progression-off", and nothing is
            // unlocked.
            refused?.Invoke("progression-off");
        }

        public void SetDev(IReadOnlyCollection<string> nodes, bool enforce)
        {
        }
    }

    private sealed class LevelColourRow
    {
        public string family;
        public string coarse;
        public int finer;
        public int coarser;
        public int switchIndex;
        public float mostBrighter;
        public float mostDarker;
        public float mostTint;
        public bool probeLeafOptics;
        public float[] hours;
        public bool warmUp;
        public bool mustDiffer;
        /// <summary>
        /// Defaults for rows that do not set their own margin and settle count.
        /// </summary>
        public float margin = 1.35f;
        public int settle = 60;
    }

    private sealed class LevelColourScene
    {
        public Func<IEnumerator> clear;
        public Func<string> changed;
    }

    private sealed class LevelColourTally
    {
        public int compared;
        public readonly List<string> caught = new List<string>();
    }

    private sealed class LevelColourTrace
    {
        public readonly RectInt box;
        public readonly int firstFrame;
        readonly int frameWidth;
        Color32[] last;
        readonly List<float> light = new List<float>();
        readonly List<int> changed = new List<int>();

        public LevelColourTrace(RectInt box, int frameWidth, int firstFrame)
        {
            this.box = box;
            this.frameWidth = frameWidth;
            this.firstFrame = firstFrame;
        }

        /// <summary>
        /// Takes one frame: the box alone, or a whole frame it is cut from. Records the box's mean
        /// light and how many of its pixels changed since the frame before; a settled frame is one
        /// read after the settle frames.
        /// </summary>
        public void Add(Color32[] pixels, bool settled = false)
        {
            if (pixels == null) return;
            var part = pixels.Length == box.width * box.height ? pixels : new Color32[box.width * box.height];
            if (part != pixels)
                for (var row = 0; row < box.height; row++)
                    Array.Copy(pixels, (box.y + row) * frameWidth + box.x, part, row * box.width, box.width);
            light.Add(part.Length == 0 ? 0f : part.Average(p => (0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b) / 255f));
            changed.Add(last == null ? 0 : part.Where((p, i) => p.r != last[i].r || p.g != last[i].g || p.b != last[i].b).Count());
            last = part;
        }

        // The last box taken, as a PNG.
        public void Save(string path)
        {
            if (last == null) return;
            var picture = new Texture2D(box.width, box.height, TextureFormat.RGBA32, false);
            picture.SetPixels32(last);
            picture.Apply();
            File.WriteAllBytes(path, picture.EncodeToPNG());
            UnityEngine.Object.Destroy(picture);
        }

        /// <summary>
        /// Prints the light values with four decimals in invariant culture, then the changed
        /// entries, each list separated by spaces.
        /// </summary>
        public override string ToString() =>
            "light " + string.Join(" ", light.Select(l => l.ToString("0.0000", CultureInfo.InvariantCulture))) + "; changed " + string.Join(" ", changed);
    }

    private sealed class LevelColourLight
    {
        public SkyChoice weather;
        public bool driftHeld;
        public bool shadowHistory;
        public bool dithering;
        public double? captureDay;
        public float dailyAir;
        public TemporalAntialiasing.Mode taa;
    }

    private sealed class ClearMenu
    {
        public string Name;
        public Func<bool> Offered;
        public Func<IEnumerator> Open;
        public Action Close;
        public Func<VisualElement> Element;
    }

    /// <summary>
    /// Draws a ring over the game view at the mouse position, which becomes a filled disc while
    /// Pressed, plus an optional caption band near the top. Nothing shows until Pointer is set.
    /// </summary>
    private sealed class MouseLookMarks : MonoBehaviour
    {
        public Mouse Pointer;
        public string Caption;
        public bool Pressed;
        Texture2D ring;
        Texture2D disc;
        GUIStyle style;

        void OnGUI()
        {
            if (Pointer == null) return;
            // Sizes scale with screen height against 1080 pixels, so at 2160 pixels high the
            // marker radius is 32 instead of 16.
            float scale = Screen.height / 1080f;
            ring ??= Circle(false);
            disc ??= Circle(true);
            Vector2 at = Pointer.position.ReadValue();
            float radius = 16f * scale;
            // Input positions count up from the bottom of the screen while GUI rectangles count
            // down from the top, hence the flipped y.
            GUI.DrawTexture(new Rect(at.x - radius, Screen.height - at.y - radius, radius * 2f, radius * 2f), Pressed ? disc : ring);
            if (string.IsNullOrEmpty(Caption)) return;
            // Built inside OnGUI because GUI.skin can only be read there. The font size is set on
            // every call so it follows resolution changes.
            style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            style.fontSize = Mathf.RoundToInt(34f * scale);
            // A 760-by-64 band at reference scale, centred horizontally, with its top at 14
            // percent of screen height.
            Rect band = new Rect(Screen.width * 0.5f - 380f * scale, Screen.height * 0.14f, 760f * scale, 64f * scale);
            Color was = GUI.color;
            // Tinting the white texture gives a 60 percent opaque black backdrop. The previous
            // colour is restored so the label and later GUI calls are not tinted.
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(band, Texture2D.whiteTexture);
            GUI.color = was;
            GUI.Label(band, Caption, style);
        }

        /// <summary>
        /// Builds a 64-pixel circle from the normalised distance to the centre, where 1 is the
        /// texture's edge. The body spans from the inner radius to 0.86, and a dark band reaches
        /// out to 1 and 0.14 inside the inner radius. A filled disc has inner radius 0, so only its
        /// outer band shows.
        /// </summary>
        static Texture2D Circle(bool filled)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Sampling at pixel centres keeps the circle symmetric about (32, 32).
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f)) / 32f;
                    float inner = filled ? 0f : PlinthPitch;
                    bool fill = distance <= 0.86f && distance >= inner;
                    bool edge = !fill && distance <= 1f && distance >= inner - 0.14f;
                    texture.SetPixel(x, y, fill ? new Color(1f, 1f, 1f, 0.95f) : edge ? new Color(0f, 0f, 0f, WallStartMeters) : Color.clear);
                }
            }
            // Apply uploads the pixels set above; without it the texture would not show them.
            texture.Apply();
            return texture;
        }

        void OnDestroy()
        {
            // Textures created at runtime are not freed with the component, so both are destroyed
            // here.
            if (ring != null) Destroy(ring);
            if (disc != null) Destroy(disc);
        }
    }

    private sealed class Recorded
    {
        /// <summary>
        /// Starts as an empty array so readers never meet null before data arrives.
        /// </summary>
        public float[] Data = Array.Empty<float>();
    }

    private sealed class ChannelCount
    {
        public int Value = 2;
    }

    private struct PowerSample
    {
        public string State;
        public int Frames;
        public double Seconds;
        public double WorkMs;
        public double GpuMs;
        public Dictionary<string, int> Reasons;
        public int Cap;

        /// <summary>
        /// For example, 300 frames over 10 s gives 30 fps and 1800 per minute. Zero seconds gives 0
        /// instead of dividing by zero.
        /// </summary>
        public double PerMinute => Seconds > 0d ? Frames / Seconds * 60d : 0d;
        public double Fps => Seconds > 0d ? Frames / Seconds : 0d;
    }

    private sealed class RoundCornerCapture
    {
        public RenderTexture Target;
        public Texture2D Read;
        public Rect Root;
        public Vector2 PixelsPerPoint;
        public Color32[] Pixels;
    }

    private sealed class RoundCornerResult
    {
        public RoundButton Button;
        public bool Seen;
        public readonly List<(string, float, string)> Corners = new List<(string, float, string)>();
    }

    private sealed class SeenSurface
    {
        public string Key;
        public string Layer;
        public VisualElement Element;
        public Rect Box;
        public bool Fill;
    }

    private sealed class PouchSlideSamples
    {
        public int Sliding;
        public float Risen;
        public bool Done;
        public float WorstFoot = float.MinValue;
        public float WorstRows = float.MinValue;
        public bool Clips = true;
    }

    /// <summary>
    /// Queues a touch that stays down for a chosen time and lifts it from an input-system
    /// before-update hook. The hook is added in the constructor and stays until Dispose.
    /// </summary>
    private sealed class SlowTapInjector : IDisposable
    {
        readonly Touchscreen screen;
        int id;
        Vector2 at;
        double liftAt;
        Func<bool> liftWhen;
        int updatesBeforeLift;
        public bool LiftedOnFirstUpdate { get; private set; }
        /// <summary>
        /// Starts lifted so the hook does nothing before the first Tap.
        /// </summary>
        bool lifted = true;

        public SlowTapInjector(Touchscreen screen)
        {
            this.screen = screen;
            InputSystem.onBeforeUpdate += Lift;
        }

        /// <summary>
        /// Overwrites any pending tap's state, queues a Began event stamped with the current input
        /// time and returns that time. The lift is due downSeconds later, and the optional
        /// predicate can hold the touch down beyond that.
        /// </summary>
        public double Tap(int touchId, Vector2 pixel, double downSeconds, Func<bool> when = null)
        {
            id = touchId;
            at = pixel;
            liftWhen = when;
            updatesBeforeLift = 0;
            LiftedOnFirstUpdate = false;
            // Events go to screen, which is made current first if another touchscreen has become
            // current.
            if (Touchscreen.current != screen) screen.MakeCurrent();
            double now = InputState.currentTime;
            liftAt = now + downSeconds;
            lifted = false;
            InputSystem.QueueStateEvent(screen, new TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Began, position = at, pressure = 1f }, now);
            return now;
        }

        void Lift()
        {
            if (lifted) return;
            // Runs before every input update. The touch stays down until the lift time has passed
            // and the predicate, if any, returns true. A missing predicate counts as ready, since
            // the null-conditional call yields null rather than false. Each held update is
            // counted.
            if (InputState.currentTime < liftAt || liftWhen?.Invoke() == false)
            {
                updatesBeforeLift++;
                return;
            }
            lifted = true;
            // True when the touch lifted at the first update that checked it, meaning neither the
            // time nor the predicate held it.
            LiftedOnFirstUpdate = updatesBeforeLift == 0;
            if (Touchscreen.current != screen) screen.MakeCurrent();
            // The Ended event carries the scheduled lift time rather than the current time, so the
            // recorded press length stays downSeconds even when the predicate delayed the lift.
            InputSystem.QueueStateEvent(screen, new TouchState { touchId = id, phase = UnityEngine.InputSystem.TouchPhase.Ended, position = at, pressure = 0f }, liftAt);
        }

        public void Dispose()
        {
            // Without this the hook keeps firing after the test ends.
            InputSystem.onBeforeUpdate -= Lift;
        }
    }

    private readonly struct TrackpadOsFrame
    {
        public readonly float Seconds;
        public readonly float Zoom;
        public readonly Vector2 Scroll;
        public readonly Vector2 Target;
        public readonly Vector2 Ahead;
        public readonly Vector2 Right;
        public readonly bool Command;
        public readonly bool Alt;
        public readonly bool Focused;
        public readonly bool NativeMouse;

        /// <summary>
        /// The parameters come in a different order from the fields, with zoom last.
        /// </summary>
        public TrackpadOsFrame(float seconds, Vector2 scroll, bool command, bool alt, bool focused, bool nativeMouse, Vector2 target, Vector2 ahead, Vector2 right, float zoom)
        {
            Seconds = seconds;
            Scroll = scroll;
            Command = command;
            Alt = alt;
            Focused = focused;
            NativeMouse = nativeMouse;
            Target = target;
            Ahead = ahead;
            Right = right;
            Zoom = zoom;
        }
    }

    private sealed class YardAsLeft
    {
        public int Step;
        public bool Won;
        public long Revision;
        public readonly Dictionary<string, string> Plants = new Dictionary<string, string>();
        public readonly Dictionary<string, int> Pouch = new Dictionary<string, int>();
    }

    /// <summary>
    /// Times the tutorial playthrough. Each step check passes the step reached, and the time and
    /// frames since the last change are closed into one row per completed step or run of skipped
    /// steps. Part adds named sub-timings to the row that is currently open.
    /// </summary>
    private sealed class TutorialClock
    {
        const string AfterWin = "after the win";
        float rowStart;
        float lastCheck;
        int rowFrame;
        bool won;
        Row open;
        /// <summary>
        /// Taken when the clock is constructed, so the start-up line covers everything before that.
        /// </summary>
        readonly float start = Time.realtimeSinceStartup;
        readonly int startFrame = Time.frameCount;
        int step = 1;
        readonly List<Row> rows = new List<Row>();

        public TutorialClock()
        {
            rowStart = lastCheck = start;
            rowFrame = startFrame;
            open = new Row { Name = "step 1" };
        }

        public void Part(string name, float seconds)
        {
            // Repeated names add up: Part("water", 1.2) then Part("water", 0.8) leaves one entry
            // of 2.0 seconds with a count of 2.
            int index = open.Parts.FindIndex(p => p.Item1 == name);
            if (index < 0)
            {
                open.Parts.Add((name, seconds, 1));
                return;
            }
            open.Parts[index] = (name, open.Parts[index].Item2 + seconds, open.Parts[index].Item3 + 1);
        }

        public string Reached(int reached, bool wonNow)
        {
            float now = Time.realtimeSinceStartup;
            // Reports seconds since the clock started and since the previous call, whether or not
            // the step changed.
            string timing = string.Format("; {0:0} s in, {1:0} s since the step check before", now - start, now - lastCheck);
            lastCheck = now;
            // Nothing changes once a win is recorded, or while the step has not advanced.
            if (won || reached <= step) return timing;
            // Skipped steps share one row: at step 3, reaching 4 closes "step 3", while reaching 6
            // closes "steps 3 to 5".
            Close(now, reached == step + 1 ? $"step {step}" : $"steps {step} to {reached - 1}");
            step = reached;
            won = wonNow;
            open = new Row { Name = won ? AfterWin : $"step {step}" };
            return timing;
        }

        void Close(float now, string name)
        {
            // The given name replaces the one set when the row opened. Seconds and frames run from
            // the previous close, and the next row starts counting from here.
            open.Name = name;
            open.Seconds = now - rowStart;
            open.Frames = Time.frameCount - rowFrame;
            rows.Add(open);
            rowStart = now;
            rowFrame = Time.frameCount;
        }

        public string Table()
        {
            float now = Time.realtimeSinceStartup;
            // The open row is closed at the time of the call so the table includes it.
            Close(now, open.Name);
            StringBuilder text = new StringBuilder("SelfTest: the playthrough's times (tf-ol2jh): seconds, frames, and the parts' seconds:");
            // The start-up line uses start and startFrame directly, which are the time and frames
            // from application launch until the clock was made.
            Line("start-up", start, startFrame, Enumerable.Empty<(string, float, int)>());
            foreach (Row row in rows) Line(row.Name, row.Seconds, row.Frames, row.Parts);
            // Parts with the same name are summed across rows, adding both seconds and counts.
            List<(string, float, int)> totals = rows
                .SelectMany(r => r.Parts)
                .GroupBy(p => p.Item1)
                .Select(g => (g.Key, g.Sum(p => p.Item2), g.Sum(p => p.Item3)))
                .ToList();
            // Uses absolute time and frame count since launch, so the total includes the start-up
            // line.
            Line("total", now, Time.frameCount, totals);
            return text.ToString();

            // Columns are the name left-aligned in 22 characters, seconds in 7 with one decimal,
            // frames in 8, then the parts if there are any.
            void Line(string name, float seconds, int frames, IEnumerable<(string, float, int)> parts) =>
                text.Append(string.Format("\n  {0,-22}{1,7:0.0}{2,8}{3}", name, seconds, frames, parts.Any() ? "   " + string.Join("; ", parts.Select(PartText)) : ""));

            // A count appears only for parts recorded more than once, as in "water 2.0 (2)".
            static string PartText((string, float, int) p) =>
                string.Format("{0} {1:0.0}{2}", p.Item1, p.Item2, p.Item3 > 1 ? $" ({p.Item3})" : "");
        }

        private sealed class Row
        {
            public string Name;
            public float Seconds;
            public int Frames;
            public readonly List<(string, float, int)> Parts = new List<(string, float, int)>();
        }
    }

    public readonly struct ZoomSweepRow
    {
        public readonly string key;
        public readonly string item;
        public readonly float[] ranges;

        public ZoomSweepRow(string key, string item, params float[] ranges)
        {
            this.key = key;
            this.item = item;
            this.ranges = ranges;
        }

        /// <summary>
        /// Ranges are stored as consecutive least/most pairs, so configuration c reads ranges[2c]
        /// and ranges[2c+1]. For example, {1, 3, 2, 5} gives 1 to 3 for configuration 0 and 2 to 5
        /// for configuration 1.
        /// </summary>
        public float Least(int configuration) => ranges[2 * configuration];
        public float Most(int configuration) => ranges[2 * configuration + 1];
    }

    private sealed class ZoomPatch
    {
        public string name;
        public string kind;
        public Vector3[] outline;
        public Vector3 centre;
        public float lift;
        public float slope;
        public string ground;
        public JArray switches;
    }

    private sealed class ZoomSample
    {
        public string sweep;
        public string patch;
        public int view;
        public float cameraDistance;
        public float patchDistance;
        public float exposure;
        public ZoomMeasure measure;
    }

    /// <summary>
    /// Measures the scene for 20 seconds of real time and logs per-frame averages of main thread
    /// time, GPU time, draw calls and triangles under the given label.
    /// </summary>
    internal static IEnumerator GroundFlowerCost(string label)
    {
        // The coroutine from Frames runs to its end before the recorders start, so its frames are
        // not counted.
        yield return Frames(RibbonPerfCount);
        using ProfilerRecorder draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
        using ProfilerRecorder triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
        // One-element buffer for the newest frame timing. The using declarations above release
        // both recorders when the method ends.
        FrameTiming[] timing = new FrameTiming[1];
        int frames = 0, timed = 0;
        double mainMs = 0d, gpuMs = 0d;
        long drawCount = 0L, triangleCount = 0L;
        float end = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < end)
        {
            yield return null;
            frames++;
            drawCount += draws.LastValue;
            triangleCount += triangles.LastValue;
            // Only frames with a positive main-thread time count toward the time averages, so
            // frames without timing data are skipped rather than averaged as zero.
            if (FrameTimingManager.GetLatestTimings(1u, timing) > 0u && timing[0].cpuMainThreadFrameTime > 0d)
            {
                timed++;
                mainMs += timing[0].cpuMainThreadFrameTime;
                gpuMs += timing[0].gpuFrameTime;
            }
        }
        // Max(1, ...) guards against zero counts. Draws and triangles use integer division, so
        // 12,345 draws over 100 frames logs as 123.
        Debug.Log(string.Format("SelfTest: ground flower cost {0}: {1} frames, main thread {2:0.00} ms, GPU {3:0.00} ms, {4} draws, {5} triangles",
            label,
            frames,
            mainMs / Mathf.Max(1, timed),
            gpuMs / Mathf.Max(1, timed),
            drawCount / Mathf.Max(1, frames),
            triangleCount / Mathf.Max(1, frames)));
    }
}
