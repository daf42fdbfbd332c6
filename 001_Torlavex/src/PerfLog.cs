/*
 * Installs itself after the first scene load in a hidden object that survives scene changes, then
 * samples every frame. Each Update captures frame timings and main-thread work and feeds the same
 * sample into two independent Window accumulators. One becomes a log line every ten seconds, and
 * the other becomes a PerfReport window every PerfReport.IntervalSeconds; each is cleared after
 * use. A window keeps every frame interval for percentiles, running sums for mean thread and GPU
 * times, and a RefreshCounts histogram of how many display refreshes each interval spanned. Memory
 * figures come from a static profiler recorder and Unity's Profiler counters.
 */
using System.Collections.Generic;
using System.Threading;
using System;
using Torlavex.Live;
using Torlavex.Play;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

namespace Torlavex
{
    /// <summary>
    /// Writes how the game ran to the log, every ten seconds: how long a frame took, what each thread
    /// spent on it, how frames fell on the display's refreshes, and what the process and the device
    /// were using. It also sends a periodic performance report. Runs in a player that is playing:
    /// always on mobile or with -perfLog, otherwise only outside batch mode.
    /// </summary>
    public sealed class PerfLog : MonoBehaviour
    {
        public const float IntervalSeconds = 10f;

        /// <summary>
        /// Two windows fed with the same frames but flushed on their own clocks, so the log and the
        /// report never reset each other.
        /// </summary>
        readonly Window line = new Window();
        readonly Window report = new Window();
        /// <summary>
        /// A single-slot buffer for the latest FrameTiming; its one element is passed to both
        /// windows every frame, even when no timing was returned.
        /// </summary>
        readonly FrameTiming[] timings = new FrameTiming[1];

        sealed class Window
        {
            /// <summary>
            /// Every frame interval in ms; it must be sorted before At is used, and Update and
            /// SendReport sort it in place just before reading percentiles.
            /// </summary>
            public readonly List<float> Intervals = new List<float>(1024);
            public readonly RefreshCounts Refreshes = new RefreshCounts();
            /// <summary>
            /// Sums to be divided by their counts: Main, Wait and Render by Timed, Gpu by GpuTimed,
            /// BackGpu by BackTimed and Work by Worked; Focused is seconds in focus.
            /// </summary>
            public double MainSum, WaitSum, RenderSum, GpuSum, WorkSum, Focused, BackGpuSum;
            /// <summary>
            /// The process CPU time at the start of the window, and the sum of the frame intervals
            /// whose GPU times were counted.
            /// </summary>
            public double CpuStart, GpuIntervalSum;
            /// <summary>Frames whose GPU work bounded their frame interval.</summary>
            public int GpuBound;
            public int Timed, Worked, GpuTimed, BackTimed;
            public float Start;
            /// <summary>
            /// The GPU time per counted frame, taken as no more than the frame intervals it sat in.
            /// </summary>
            public double GpuWorkMs => GpuTimed > 0 ? Math.Min(GpuSum, GpuIntervalSum) / GpuTimed : double.NaN;
            /// <summary>
            /// NaN without counted GPU frames, which the negated comparison in GpuText treats as
            /// below 5 %.
            /// </summary>
            public double GpuBoundShare => GpuTimed > 0 ? (double)GpuBound / GpuTimed : double.NaN;
            /// <summary>
            /// The GPU work, and when at least 5 % of frames were GPU-bound, that share and the
            /// GPU frame span.
            /// </summary>
            public string GpuText() => !(GpuBoundShare >= 0.05) ? $"GPU work {GpuWorkMs:0.0} ms"
                : $"GPU work {GpuWorkMs:0.0} ms, GPU-bound in {GpuBoundShare * 100:0} % of frames "
                    + $"(span {GpuSum / GpuTimed:0.0} ms)";
            /// <summary>What the process spent of a core over the window, in percent.</summary>
            public double AppCpuPercent(float now) => now > Start
                ? (CpuTime.ProcessSeconds() - CpuStart) / (now - Start) * 100d : double.NaN;

            /// <remarks>
            /// <paramref name="counted"/> says whether the interval is counted against the display's
            /// refreshes and its GPU time against the focused figures.
            /// </remarks>
            public void Add(float intervalMs, in FrameTiming timing, bool timed, double workMs, bool focused,
                bool counted, double refreshHz, int vSyncCount)
            {
                // Every frame enters the percentiles, whether focused, timed or not.
                Intervals.Add(intervalMs);
                // An uncounted interval stays out of the histogram and breaks the cadence, so the
                // next counted frame is not compared with one from before the gap.
                if (counted) Refreshes.Add(intervalMs, refreshHz, vSyncCount); else Refreshes.Break();
                // Each frame adds at most one second of focus, so a long stall does not count as a
                // long stretch in focus.
                if (focused) Focused += Math.Min(intervalMs / 1000d, 1d);
                // Work times of zero or less mean no measurement and are left out of both the sum
                // and the count.
                if (workMs > 0) { WorkSum += workMs; Worked++; }
                // Frames without timings still add to the intervals, focus and work above, but to
                // none of the CPU or GPU means.
                if (!timed) return;
                MainSum += timing.cpuMainThreadFrameTime;
                WaitSum += timing.cpuMainThreadPresentWaitTime;
                RenderSum += timing.cpuRenderThreadFrameTime;
                // GPU time enters the focused figures only for counted intervals; GpuIntervalSum
                // keeps the intervals of exactly those frames so that GpuWorkMs can be capped by
                // them, and GpuWork.Bound decides per frame whether the GPU set the pace.
                if (timing.gpuFrameTime > 0d && counted) { GpuSum += timing.gpuFrameTime; GpuIntervalSum += intervalMs; if (GpuWork.Bound((float)timing.gpuFrameTime, intervalMs)) GpuBound++; GpuTimed++; }
                else if (timing.gpuFrameTime > 0d && !GpuSweep.Sweeping) { BackGpuSum += timing.gpuFrameTime; BackTimed++; }
                Timed++;
            }
            /// <summary>
            /// Nearest rank on the sorted list: with 100 intervals, q of 0.95 gives index
            /// (int)94.05 = 94; an empty window gives 0.
            /// </summary>
            public float At(float q) => Intervals.Count == 0 ? 0f
                : Intervals[Mathf.Clamp((int)(q * (Intervals.Count - 1)), 0, Intervals.Count - 1)];
            /// <summary>
            /// <paramref name="now"/> restarts <see cref="Start"/>, which is when <see cref="CpuStart"/>
            /// is read too.
            /// </summary>
            public void Clear(float now)
            {
                Intervals.Clear();
                // Leaves the running cadence, Hz and vSync count in place, so the first frame of
                // the next window is still compared with the last frame of this one.
                Refreshes.Clear();
                MainSum = WaitSum = RenderSum = GpuSum = WorkSum = Focused = BackGpuSum = GpuIntervalSum
                    = 0d;
                Timed = Worked = GpuTimed = BackTimed = GpuBound = 0;
                Start = now;
                CpuStart = CpuTime.ProcessSeconds();
            }
        }

        public static bool Wanted
        {
            get
            {
                if (!Application.isPlaying || Application.isEditor) return false;
                if (QualityTier.Mobile || LaunchArguments.Has("-perfLog")) return true;
                return !Application.isBatchMode;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!Wanted) return;
            // Hidden and kept through scene loads, so one instance samples for the whole session.
            var host = new GameObject("Performance log") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(host);
            host.AddComponent<PerfLog>();
            Running = true;
        }

        /// <summary>
        /// Process memory as the operating system counts it, where it is reported; 0 otherwise.
        /// </summary>
        public static long ProcessMemoryBytes => systemMemory.Valid ? systemMemory.LastValue : 0L;

        /// <summary>Unity's recorder of the system's used memory.</summary>
        static ProfilerRecorder systemMemory;

        /// <summary>True once Install has put the log in place.</summary>
        public static bool Running { get; private set; }
        /// <summary>
        /// The GPU figures of the last logged window that had any, with its frame rate.
        /// </summary>
        public static string LastGpuText { get; private set; }

        bool reported;
        /// <summary>
        /// Whether the previous frame was eligible; together with this frame's eligibility, it
        /// decides whether an interval is counted.
        /// </summary>
        bool lastEligible;
        double refreshHz;
        /// <summary>
        /// The realtime at which RefreshHz reads the screen again; its starting value of 0 makes
        /// the first call read it.
        /// </summary>
        float nextRefreshRead;

        /// <summary>The display's refresh rate, read at most once a second.</summary>
        double RefreshHz(float now)
        {
            if (now < nextRefreshRead) return refreshHz;
            nextRefreshRead = now + 1f;
            // Between reads, the cached value is returned, so the current resolution is queried at
            // most once a second.
            return refreshHz = Screen.currentResolution.refreshRateRatio.value;
        }

        void OnEnable()
        {
            // Which thread is main; the scene object is built on it, so this is the right read of it.
            Net.WorldCells.MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // The recorder is static and stays valid across enables, so a second enable does not
            // start another one; a capacity of 1 keeps only the latest sample.
            if (!systemMemory.Valid) systemMemory = ProfilerRecorder.StartNew(
                ProfilerCategory.Memory, "System Used Memory", 1, ProfilerRecorderOptions.Default);
            // Both windows start at enable time, so their first durations and CPU baselines are
            // measured from here.
            line.Clear(Time.realtimeSinceStartup);
            // The report starts when the log does.
            report.Clear(Time.realtimeSinceStartup);
        }

        void OnDestroy()
        {
            if (systemMemory.Valid) systemMemory.Dispose();
        }

        void Update()
        {
            // Unscaled, so pausing or slowing game time does not change the measured interval.
            float frameMs = Time.unscaledDeltaTime * 1000f;
            FrameTimingManager.CaptureFrameTimings();
            // Timings count only when one was returned and its main-thread time is positive;
            // otherwise the windows skip the CPU and GPU sums for this frame.
            bool timed = FrameTimingManager.GetLatestTimings(1, timings) > 0
                && timings[0].cpuMainThreadFrameTime > 0d;
            double work = MainThreadWork.LastMs;
            bool focused = Application.isFocused;
            float realNow = Time.realtimeSinceStartup;
            // An interval is counted only when both it and the one before were taken on the shared
            // screen in focus and without throttled pacing.
            bool eligible = SharedScreen.Focused && !FramePacing.Throttled;
            // Both ends must be eligible because the interval spans from the previous frame to
            // this one; the first frame back in focus still covers the time out of focus.
            bool counted = eligible && lastEligible;
            lastEligible = eligible;
            double hz = RefreshHz(realNow);
            int vSync = QualitySettings.vSyncCount;
            line.Add(frameMs, timings[0], timed, work, focused, counted, hz, vSync);
            report.Add(frameMs, timings[0], timed, work, focused, counted, hz, vSync);
            // The report runs on its own clock and is checked before the log line, whether or not
            // a line is due.
            if (realNow - report.Start >= PerfReport.IntervalSeconds) SendReport(realNow);

            float windowSeconds = realNow - line.Start;
            if (windowSeconds < IntervalSeconds) return;

            // Sorted in place for At and for the maximum below; the order of arrival is not needed
            // afterwards because the window is cleared at the end.
            line.Intervals.Sort();
            double appCpu = line.AppCpuPercent(realNow);
            // The time the main-thread work took beside the time the frame took, which says whether
            // the frame rate is what the main thread allows.
            string mainWork = (line.Worked > 0
                    ? $"; main-thread work {line.WorkSum / line.Worked:0.0} ms ({MainThreadWork.Source})" : "")
                + (double.IsNaN(appCpu) ? "" : $", app CPU {appCpu:0} % of a core");
            // Means are taken over timed frames only; when no frame had timings, the whole CPU and
            // GPU part is replaced by a single note.
            string timingText = line.Timed == 0
                ? "; CPU and GPU times not reported"
                : $"; main thread {line.MainSum / line.Timed:0.0} ms "
                    + $"(present wait {line.WaitSum / line.Timed:0.0} ms), render thread "
                    + $"{line.RenderSum / line.Timed:0.0} ms, "
                    + (line.GpuSum > 0 ? line.GpuText() : line.BackTimed > 0 ? "GPU none in focus"
                        : "GPU not reported")
                    + (line.BackGpuSum > 0
                        ? $" (out of focus or capped: GPU {line.BackGpuSum / line.BackTimed:0.0} ms over {line.BackTimed} frames, not comparable)"
                        : "");

            // Updated only for windows with focused GPU time, so it keeps the figures of the last
            // window that had some.
            if (line.GpuSum > 0) LastGpuText = $"{line.GpuText()} at {line.Intervals.Count / windowSeconds:0.0} fps";
            UnityEngine.Debug.Log(
                $"Performance: {line.Intervals.Count} frames in {windowSeconds:0.0} s " +
                $"({line.Intervals.Count / windowSeconds:0.0} fps); frame interval median " +
                $"{line.At(0.5f):0.0} ms, 95th percentile {line.At(0.95f):0.0} ms, max " +
                $"{(line.Intervals.Count > 0 ? line.Intervals[line.Intervals.Count - 1] : 0f):0.0} ms" +
                $"{line.Refreshes.LogText()}{mainWork}" +
                $"{timingText}. {MemorySummary()}{HexesMade()}{PowerBudget.TakeSummary()}");

            // Runs once per session, on the first line written more than 40 s after startup, and
            // only when MemoryReport.Requested is set.
            if (!reported && Time.realtimeSinceStartup > 40f && MemoryReport.Requested)
            {
                reported = true;
                MemoryReport.Log("launch-40s");
            }

            // Restarts the line window at the same time stamp used for its duration, so no time
            // falls between two windows.
            line.Clear(realNow);
        }

        /// <summary>
        /// Sends the report's window and starts the next one.
        /// </summary>
        void SendReport(float now)
        {
            // NaN stands for no samples, which keeps empty figures apart from real zeros.
            static double Mean(double sum, int count) => count > 0 ? sum / count : double.NaN;
            report.Intervals.Sort();
            // GPU figures are NaN unless some focused GPU time was counted; GpuMs is the plain
            // mean span, while GpuWorkMs is capped by the frame intervals.
            PerfReport.Report(new PerfReport.Window
            {
                Seconds = now - report.Start,
                AppCpuPercent = report.AppCpuPercent(now),
                FocusedSeconds = report.Focused,
                Frames = report.Intervals.Count,
                MedianMs = report.At(0.5f),
                P95Ms = report.At(0.95f),
                WorkMs = Mean(report.WorkSum, report.Worked),
                MainMs = Mean(report.MainSum, report.Timed),
                PresentWaitMs = Mean(report.WaitSum, report.Timed),
                RenderMs = Mean(report.RenderSum, report.Timed),
                GpuMs = report.GpuSum > 0 ? Mean(report.GpuSum, report.GpuTimed) : double.NaN,
                GpuWorkMs = report.GpuSum > 0 ? report.GpuWorkMs : double.NaN,
                GpuBoundShare = report.GpuSum > 0 ? report.GpuBoundShare : double.NaN,
                GpuBackgroundMs = report.BackGpuSum > 0 ? Mean(report.BackGpuSum, report.BackTimed) : double.NaN,
                Refreshes = report.Refreshes
            });
            // The report receives the window's own RefreshCounts object, which this Clear then
            // empties and reuses.
            report.Clear(now);
        }

        /// <summary>
        /// Hexes made since the last line, and how many of them on the main thread. Nothing when no
        /// hex was made.
        /// </summary>
        string HexesMade()
        {
            // The counters are cumulative, and the fields below hold their values at the previous
            // line, so the difference is what was made since then; on the first line, that
            // difference is counted from zero.
            long hexes = Net.WorldCells.HexesMade, onMain = Net.WorldCells.HexesMadeOnMain;
            string text = hexes > hexesMade
                ? $" Hexes made as JSON: {hexes - hexesMade} ({onMain - hexesMadeOnMain} on the main thread)."
                : "";
            // Stored even when nothing was made, which keeps the baseline current.
            hexesMade = hexes;
            hexesMadeOnMain = onMain;
            return text;
        }

        long hexesMade, hexesMadeOnMain;

        /// <summary>
        /// There are 1,048,576 bytes to a megabyte, so 3,145,728 bytes print as 3 MB; zero or a
        /// negative count prints as not reported.
        /// </summary>
        static string Megabytes(long bytes) => bytes > 0 ? $"{bytes / 1048576.0:0} MB" : "not reported";

        /// <summary>
        /// The operating system's process memory, where the platform reports it, then Unity's own
        /// pools, the managed heap, the graphics driver and the textures.
        /// </summary>
        public static string MemorySummary()
        {
            long process = ProcessMemoryBytes;
            // Shown only when positive, while the other figures always appear, as not reported
            // when zero.
            long footprint = MemoryReport.Footprint();
            return $"Memory: process {Megabytes(process)}"
                + (footprint > 0 ? $", footprint {Megabytes(footprint)}" : "")
                + $", Unity reserved {Megabytes(Profiler.GetTotalReservedMemoryLong())}"
                + $", allocated {Megabytes(Profiler.GetTotalAllocatedMemoryLong())}"
                + $", managed heap {Megabytes(Profiler.GetMonoHeapSizeLong())}"
                + $" ({Megabytes(Profiler.GetMonoUsedSizeLong())} in use)"
                // The driver's own pool and the textures actually created.
                + $", graphics driver {Megabytes(Profiler.GetAllocatedMemoryForGraphicsDriver())}"
                + $", textures {Megabytes((long)UnityEngine.Texture.currentTextureMemory)} "
                + $"(device {SystemInfo.systemMemorySize} MB).";
        }
    }

    /// <remarks>How many display refreshes each frame spanned, from one up to <see cref="Last"/> or more,
    /// and how often the cadence changed.</remarks>
    public sealed class RefreshCounts
    {
        /// <summary>
        /// The top bin, which also takes longer intervals, so it reads as Last or more.
        /// </summary>
        public const int Last = 8;
        /// <summary>
        /// The refreshes of the previous counted frame; 0 means none, either at the start or after
        /// a Break.
        /// </summary>
        int previous;

        /// <summary>The display refresh rate, in Hz.</summary>
        public double Hz { get; private set; }
        /// <summary>QualitySettings.vSyncCount, which decides what a frame can be waiting for.</summary>
        public int VSyncCount { get; private set; }
        public int Frames { get; private set; }
        /// <summary>How often two consecutive frames were on different refreshes, which is the judder.</summary>
        public int CadenceChanges { get; private set; }

        /// <summary>
        /// Indexed directly by refresh count from 1 to Last; slot 0 is never filled because
        /// RefreshesOf returns at least 1.
        /// </summary>
        readonly int[] frames = new int[Last + 1];
        /// <summary>
        /// Out-of-range counts read as 0 instead of throwing.
        /// </summary>
        public int this[int refreshes] => refreshes >= 1 && refreshes <= Last ? frames[refreshes] : 0;

        /// <summary>How many refreshes of a display running at <paramref name="hz"/> an interval spans, to the nearest whole one, the last being Last or more.</summary>
        public static int RefreshesOf(float intervalMs, double hz)
        {
            // A rate of 1 Hz or less is taken as unknown and replaced by 60 Hz.
            double period = 1000d / (hz > 1d ? hz : 60d);
            // At 60 Hz the period is 16.67 ms: 25 ms is 1.5 periods and rounds to 2, 5 ms rounds
            // to 0 and is raised to 1, and 200 ms is 12 periods and is held at 8.
            double n = Math.Round(intervalMs / period, MidpointRounding.AwayFromZero);
            return n < 1 ? 1 : n > Last ? Last : (int)n;
        }

        public void Add(float intervalMs, double hz, int vSyncCount)
        {
            int refreshes = RefreshesOf(intervalMs, hz);
            frames[refreshes]++;
            Frames++;
            // For example, frames of 1, 2, 2 and 1 refreshes make two changes, and the first frame
            // after a Break makes none.
            if (previous != 0 && refreshes != previous) CadenceChanges++;
            previous = refreshes;
            // Only the latest values are kept, so the histogram is labeled with the settings of
            // its last frame.
            Hz = hz;
            VSyncCount = vSyncCount;
        }

        /// <summary>An interval that is not counted starts a running cadence again.</summary>
        public void Break() => previous = 0;

        public void Clear()
        {
            Array.Clear(frames, 0, frames.Length);
            Frames = CadenceChanges = 0;
        }

        /// <summary>The histogram and the refresh it was taken at, or "" when no frame was counted.</summary>
        public string LogText()
        {
            // An empty window adds nothing to the log line.
            if (Frames == 0) return "";
            var text = new System.Text.StringBuilder(
                $"; frames by refreshes on screen at {Hz:0.##} Hz, vSyncCount {VSyncCount}: ");
            bool first = true;
            for (int n = 1; n <= Last; n++)
            {
                // Empty bins are left out, and the top bin is marked with a plus, as in 1: 580, 2:
                // 20, 8+: 1.
                if (frames[n] == 0) continue;
                text.Append(first ? "" : ", ").Append(n).Append(n == Last ? "+" : "")
                    .Append(": ").Append(frames[n]);
                first = false;
            }
            return text.Append($" (cadence changes {CadenceChanges})").ToString();
        }
    }
}
