/*
 * Keeps a bounded list of over-limit frames and notes for a capture's text, all in static state
 * shared by every caller. Start installs a PhaseTimer whose callback, FrameEnded, runs at each
 * frame's start and hands the previous frame's cost to Pass. A slow frame is parked in the waiting
 * list with its collection count, heap size and slowest marks and subsystems, then moved into the
 * kept entries four frames later, when a matching FrameTimingManager sample can add render-thread
 * and GPU times. Note keeps a zero-millisecond entry at once, and Lines flushes anything still
 * waiting before formatting the entries from a given time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Torlavex.Play
{
    // Records every frame over a limit in milliseconds, with what the client was doing in it, and writes the list into the
    // capture's text. `-longFrames` turns it on from the launch, with the limit in milliseconds that follows it; given alone, it
    // catches every frame over 50 ms.
    //
    // A frame's time is read by the pass that runs at the next frame's start. A frame over the limit waits a few frames before it
    // is written, so the render thread's and the GPU's timings for it can be added.
    public static class LongFrameLog
    {
        /// <summary>
        /// One kept line: At is realtimeSinceStartup when it was recorded, and Ms is the frame's
        /// cost, or 0 for a note, which is how Lines tells the two apart.
        /// </summary>
        public readonly struct Entry
        {
            public readonly float At;
            public readonly double Ms;
            public readonly string Text;

            public Entry(float at, double ms, string text)
            {
                At = at;
                Ms = ms;
                Text = text;
            }
        }

        /// <summary>
        /// Start overwrites this even when the timer is already installed, so a second call changes
        /// the limit without installing a second timer.
        /// </summary>
        public static double LimitMs { get; private set; } = 50;

        /// <summary>
        /// True only between a successful Start and a Yield; Note and Yield both return early while
        /// it is false.
        /// </summary>
        public static bool On => timer != null && !yielded;

        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Slow frames whose GPU timing has not landed yet; Frame is Time.frameCount at the pass
        /// that saw it, one past the slow frame itself, which is why the logs print Frame - 1.
        /// </summary>
        static readonly List<(float At, double Ms, int Frame, string What)> waiting =
            new List<(float At, double Ms, int Frame, string What)>();
        /// <summary>
        /// Scratch buffer for GetLatestTimings, so only the 16 most recent samples are searched for
        /// a match.
        /// </summary>
        static readonly FrameTiming[] timings = new FrameTiming[16];
        static bool yielded;
        static PhaseTimer timer;
        /// <summary>
        /// Gen-0 collection count at the previous pass, so each slow frame reports only the
        /// collections since then.
        /// </summary>
        static int collections;
        /// <summary>
        /// Cap on kept entries; Keep drops the oldest once 4096 are held.
        /// </summary>
        const int Kept = 4096;
        const string YieldText = "Long frame log: off. A tool that times the client's marks itself runs in this launch "
            + "(a benchmark, a flythrough, a self-test or -windowIcons), and two tools cannot both close the marks' frame. "
            + "Run -longFrames without that tool.";
        // What this log's own pass costs at each frame's start, reported in the capture's text.
        static long passTicks;
        static int passFrames;

        public static IReadOnlyList<Entry> Entries => entries;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Launch()
        {
            if (!Torlavex.LaunchArguments.Has("-longFrames"))
            {
                return;
            }
            double met = 50;
            // Parsed with the invariant culture; an absent, unparsable, zero or negative value
            // falls back to 50, so "-longFrames 33.3" gives 33.3 ms and "-longFrames" alone gives
            // 50 ms.
            Start(double.TryParse(Torlavex.LaunchArguments.Value("-longFrames"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double read) && read > 0 ? read : met);
        }

        public static void Start(double limitMs)
        {
            LimitMs = limitMs;
            if (timer != null)
            {
                return;
            }
            // Leaves timer null when another tool already closes the marks' frame, so On stays
            // false and nothing is recorded.
            if (PhaseTimer.ClosesMarkerFrames)
            {
                Debug.LogError(YieldText);
                return;
            }
            // Turns mark timing on and closes the marks' frame once before the timer's first pass.
            Torlavex.PerfMarker.Timing = true;
            Torlavex.PerfMarker.EndFrame();
            collections = GC.CollectionCount(0);
            // The collection count is taken first, as the baseline the first slow frame is counted
            // from.
            timer = PhaseTimer.Install(false, FrameEnded);
            Debug.Log("Long frame log: on, every frame over "
                + LimitMs.ToString("0.#", CultureInfo.InvariantCulture) + " ms (-longFrames).");
        }

        public static void Yield()
        {
            if (!On)
            {
                return;
            }
            // Nothing here clears yielded, so FrameEnded returns at once for the rest of the
            // launch while the timer stays installed.
            yielded = true;
            Debug.LogError(YieldText);
        }

        // Writes one line now and keeps it for the capture's text.
        public static void Note(string what)
        {
            if (!On)
            {
                return;
            }
            Keep(new Entry(Time.realtimeSinceStartup, 0, what));
            Debug.Log("Long frame log: " + what + " at " + Time.realtimeSinceStartup.ToString("0.00", CultureInfo.InvariantCulture)
                + " s (frame " + Time.frameCount + ").");
        }

        static void Keep(Entry entry)
        {
            // The oldest entry goes first, so the list always holds the latest 4096 entries, notes
            // and frames alike.
            if (entries.Count >= Kept)
            {
                entries.RemoveAt(0);
            }
            entries.Add(entry);
        }

        // Runs at each frame's start and times its own pass.
        static void FrameEnded(PhaseTimer phases)
        {
            if (yielded)
            {
                return;
            }
            // Stopwatch ticks around each pass are summed so Lines can report the mean cost a
            // frame.
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            Pass(phases);
            passTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
            passFrames++;
        }

        static void Pass(PhaseTimer phases)
        {
            // Closes the marks' frame on every pass, so Slowest below reads the marks of the frame
            // that just ended.
            Torlavex.PerfMarker.EndFrame();
            double cost = phases.LastFrameMs;
            int now = GC.CollectionCount(0);
            // Strictly greater: with a 50 ms limit, a frame of exactly 50 ms is not recorded.
            if (cost > LimitMs)
            {
                FrameTimingManager.CaptureFrameTimings();
                // The text is built now, while the collection count, heap and slowest marks still
                // describe this frame; shifting the heap right by 20 gives whole megabytes, so
                // 314572800 bytes reads 300 MB.
                waiting.Add((Time.realtimeSinceStartup, cost, Time.frameCount,
                    (now - collections) + " collections, heap " + (GC.GetTotalMemory(false) >> 20) + " MB; "
                    + "marks: " + Text(Torlavex.PerfMarker.Slowest(10, 1)) + "; "
                    + "subsystems: " + Text(phases.SlowestOfLastFrame(5, 1))));
            }
            // Updated on every pass, not only slow ones, so a slow frame never counts collections
            // from earlier fast frames.
            collections = now;
            if (waiting.Count == 0)
            {
                return;
            }
            // A GPU timing lands a few frames later, so a frame over the limit waits before it is written, with what the render
            // thread and the GPU spent on it.
            FrameTimingManager.CaptureFrameTimings();
            for (int index = 0; index < waiting.Count; index++)
            {
                var (at, cpu, frame, text) = waiting[index];
                // A frame seen at frameCount 100 is skipped until the pass at frameCount 104 or
                // later.
                if (Time.frameCount - frame < 4)
                {
                    continue;
                }
                // The sample whose cpuFrameTime is nearest the measured cost is taken as this
                // frame's.
                uint count = FrameTimingManager.GetLatestTimings((uint)timings.Length, timings);
                int best = -1;
                double bestGap = double.MaxValue;
                for (int i = 0; i < count; i++)
                {
                    if (Math.Abs(timings[i].cpuFrameTime - cpu) < bestGap)
                    {
                        bestGap = Math.Abs(timings[i].cpuFrameTime - cpu);
                        best = i;
                    }
                }
                // The match is accepted only within a quarter of the cost: an 80 ms frame needs a
                // sample strictly between 60 and 100 ms, otherwise the entry is kept without
                // render-thread and GPU times.
                if (best >= 0 && bestGap < cpu * 0.25)
                {
                    text += "; render thread " + timings[best].cpuRenderThreadFrameTime.ToString("0",
                        CultureInfo.InvariantCulture) + " ms, GPU " + timings[best].gpuFrameTime.ToString("0",
                        CultureInfo.InvariantCulture) + " ms";
                }
                Keep(new Entry(at, cpu, text));
                Debug.Log("Long frame: " + cpu.ToString("0", CultureInfo.InvariantCulture) + " ms at "
                    + at.ToString("0.00", CultureInfo.InvariantCulture)
                    + " s (frame " + (frame - 1) + "), " + text + ".");
                // Stepping index back keeps the loop on the element that shifted into this slot.
                waiting.RemoveAt(index--);
            }
        }

        static string Text(string parts) => string.IsNullOrEmpty(parts) ? "none over 1 ms" : parts;

        // The kept entries from `from` on, with their times counted from it, after the frames still waiting are written out.
        public static List<string> Lines(float from)
        {
            var result = new List<string>
            {
                "# Frames over " + LimitMs.ToString("0.#", CultureInfo.InvariantCulture)
                    + " ms (LongFrameLog, -longFrames); seconds count from the capture's start, and a frame's time is its end.",
            };
            if (passFrames > 0)
            {
                // Summed ticks become microseconds before dividing by frames: 50,000 ticks at a 10
                // MHz frequency over 1000 frames gives 5.0 microseconds.
                result.Add("# This log's own pass at each frame's start: " + (passTicks * 1e6 / System.Diagnostics.Stopwatch.Frequency / passFrames)
                    .ToString("0.0", CultureInfo.InvariantCulture) + " microseconds a frame (mean of " + passFrames + " frames).");
            }
            // Frames still waiting are written without GPU times so they reach the capture, and
            // are then cleared, so calling Lines ends their wait.
            foreach (var (At, Ms, Frame, Text) in waiting)
            {
                Keep(new Entry(At, Ms, Text));
                Debug.Log("Long frame: " + Ms.ToString("0", CultureInfo.InvariantCulture) + " ms at "
                    + At.ToString("0.00", CultureInfo.InvariantCulture) + " s (frame " + (Frame - 1) + "), " + Text + ".");
            }
            waiting.Clear();
            foreach (var entry in entries)
            {
                if (entry.At < from)
                {
                    continue;
                }
                string at = (entry.At - from).ToString("0.000", CultureInfo.InvariantCulture);
                // With a positive limit a frame is only kept when its cost is above zero, so an Ms
                // of 0 marks a Note.
                result.Add(entry.Ms > 0 ? at + " s: " + entry.Ms.ToString("0", CultureInfo.InvariantCulture) + " ms: " + entry.Text
                    : at + " s: note: " + entry.Text);
            }
            return result;
        }
    }
}
