/*
 * Times the player loop's phases (EarlyUpdate, FixedUpdate, Update, PreLateUpdate, ...) frame by
 * frame: Install puts a stamp at the start of each phase and one at the end of the last, and at the
 * next frame's start the previous frame's phase times become the last frame's. The callback given to
 * Install runs then, with the timer. With closesMarkerFrames the timer also closes the perf marks'
 * frame at each frame start, so a caller that reads the marks does not have to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine.LowLevel;

namespace Torlavex.Play
{
    public sealed class PhaseTimer
    {
        // Stamps carry this type in the loop, so Uninstall finds them again.
        struct Stamp { }

        static readonly List<PhaseTimer> installed = new List<PhaseTimer>();

        /// Whether an installed timer closes the marks' frame; a second tool that would do so too yields.
        public static bool ClosesMarkerFrames => installed.Any(t => t.closesMarkerFrames);

        readonly bool closesMarkerFrames;
        readonly Action<PhaseTimer> frameEnded;
        readonly List<string> names = new List<string>();
        long[] stamps;              // phase starts of the frame under way, and its end
        double[] lastFrame;         // ms per phase of the frame that ended
        long lastEnd;               // when the previous frame's loop ended
        double lastOutside;         // ms between the previous two frames' loops
        bool running;
        readonly List<PlayerLoopSystem.UpdateFunction> hooks = new List<PlayerLoopSystem.UpdateFunction>();

        /// The phases, in the loop's order.
        public IReadOnlyList<string> Names => names;
        /// The loop's time of the frame that ended, in ms.
        public double LastFrameMs { get; private set; }

        PhaseTimer(bool closesMarkerFrames, Action<PhaseTimer> frameEnded)
        {
            this.closesMarkerFrames = closesMarkerFrames;
            this.frameEnded = frameEnded;
        }

        public static PhaseTimer Install(bool closesMarkerFrames = true, Action<PhaseTimer> frameEnded = null)
        {
            var timer = new PhaseTimer(closesMarkerFrames, frameEnded);
            var root = PlayerLoop.GetCurrentPlayerLoop();
            var phases = root.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            for (int i = 0; i < phases.Length; i++)
            {
                int index = timer.names.Count;
                timer.names.Add(phases[i].type?.Name ?? "phase " + i);
                var systems = new List<PlayerLoopSystem>(phases[i].subSystemList ?? Array.Empty<PlayerLoopSystem>());
                PlayerLoopSystem.UpdateFunction starts = () => timer.PhaseStarts(index);
                timer.hooks.Add(starts);
                systems.Insert(0, new PlayerLoopSystem { type = typeof(Stamp), updateDelegate = starts });
                if (i == phases.Length - 1)
                {
                    PlayerLoopSystem.UpdateFunction ends = timer.LoopEnds;
                    timer.hooks.Add(ends);
                    systems.Add(new PlayerLoopSystem { type = typeof(Stamp), updateDelegate = ends });
                }
                phases[i].subSystemList = systems.ToArray();
            }
            root.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(root);
            timer.stamps = new long[timer.names.Count + 1];
            timer.lastFrame = new double[timer.names.Count];
            installed.Add(timer);
            return timer;
        }

        /// Takes the timer's stamps out of the loop.
        public void Uninstall()
        {
            if (!installed.Remove(this)) return;
            var root = PlayerLoop.GetCurrentPlayerLoop();
            var phases = root.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            for (int i = 0; i < phases.Length; i++)
            {
                var systems = phases[i].subSystemList;
                if (systems == null) continue;
                phases[i].subSystemList = systems.Where(s => !(s.type == typeof(Stamp) && IsMine(s))).ToArray();
            }
            root.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(root);
        }

        bool IsMine(PlayerLoopSystem system) => system.updateDelegate != null && hooks.Contains(system.updateDelegate);

        void PhaseStarts(int index)
        {
            long now = Stopwatch.GetTimestamp();
            if (index == 0)
            {
                if (running) LoopEnds();
                FrameStarts(now);
            }
            stamps[index] = now;
        }

        void LoopEnds()
        {
            if (!running) return;
            long now = Stopwatch.GetTimestamp();
            stamps[names.Count] = now;
            running = false;
            double total = 0;
            for (int i = 0; i < names.Count; i++)
            {
                long start = stamps[i], end = stamps[i + 1];
                lastFrame[i] = start > 0 && end >= start ? Ms(end - start) : 0;
                total += lastFrame[i];
            }
            LastFrameMs = total;
        }

        void FrameStarts(long now)
        {
            lastOutside = lastEnd > 0 && stamps[names.Count] > 0 ? Ms(now - stamps[names.Count]) : 0;
            lastEnd = stamps[names.Count];
            Array.Clear(stamps, 0, stamps.Length);
            running = true;
            if (closesMarkerFrames) Torlavex.PerfMarker.EndFrame();
            frameEnded?.Invoke(this);
        }

        static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        /// Copies the frame that ended into row, a phase a cell from start on; gives the loop's
        /// time and the time spent outside the loop before it, in ms.
        public (double, double) TakeLastFrame(double[] row, int start = 0)
        {
            for (int i = 0; i < names.Count && start + i < row.Length; i++) row[start + i] = lastFrame[i];
            return (LastFrameMs, lastOutside);
        }

        /// The work of a row as TakeLastFrame fills it: every phase but the wait for the last
        /// presentation (the TimeUpdate phase).
        public double Work(double[] row, int start = 0)
        {
            double sum = 0;
            for (int i = 0; i < names.Count && start + i < row.Length; i++)
                if (names[i] != "TimeUpdate") sum += row[start + i];
            return sum;
        }

        /// The slowest phases of the frame that ended, at most count of them over overMs, e.g.
        /// "Update 12.4 ms, PostLateUpdate 3.1 ms"; empty when none is over.
        public string SlowestOfLastFrame(int count, double overMs = 0)
        {
            return string.Join(", ", Enumerable.Range(0, names.Count)
                .Where(i => lastFrame[i] > overMs)
                .OrderByDescending(i => lastFrame[i])
                .Take(count)
                .Select(i => names[i] + " " + lastFrame[i].ToString("0.0", CultureInfo.InvariantCulture) + " ms"));
        }
    }
}
