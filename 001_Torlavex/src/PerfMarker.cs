/*
 * The project's named timing markers. A marker times the work inside its Auto() scope on the
 * main thread while Timing is on, and keeps what the last finished frame spent in it
 * (LastFrameMs) and its longest frame since timing began. EndFrame closes a frame. Scopes nest:
 * a marker inside another counts its time in both. PerfMarkers holds the markers by name.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Torlavex
{
    /// <summary>A named timing marker; its time is summed per frame while Timing is on.</summary>
    public sealed class PerfMarker
    {
        static readonly List<PerfMarker> all = new List<PerfMarker>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Whether markers time their scopes; off, a scope costs nothing.</summary>
        public static bool Timing;

        /// <summary>Every marker made so far, in the order they were made.</summary>
        public static IReadOnlyList<PerfMarker> All
        {
            get { lock (all) return all.ToArray(); }
        }

        public readonly string Name;
        /// <summary>Milliseconds spent in the marker in the last finished frame.</summary>
        public double LastFrameMs { get; private set; }
        /// <summary>The longest frame of the marker since timing began, in milliseconds.</summary>
        public double MostMs { get; private set; }
        double ticks;

        public PerfMarker(string name)
        {
            Name = name;
            lock (all) all.Add(this);
        }

        /// <summary>Times until the scope is disposed, when Timing is on.</summary>
        public Scope Auto() => Timing ? new Scope(this, clock.ElapsedTicks) : default;

        /// <summary>A running timing of one marker; disposing it adds its time to the frame.</summary>
        public struct Scope : System.IDisposable
        {
            PerfMarker marker;
            readonly long start;

            internal Scope(PerfMarker marker, long start)
            {
                this.marker = marker;
                this.start = start;
            }

            public void Dispose()
            {
                if (marker == null) return;
                marker.ticks += clock.ElapsedTicks - start;
                marker = null;
            }
        }

        /// <summary>Closes a frame: each marker's time so far becomes its LastFrameMs.</summary>
        public static void EndFrame()
        {
            foreach (var m in All)
            {
                m.LastFrameMs = m.ticks * 1000d / Stopwatch.Frequency;
                m.ticks = 0;
                if (m.LastFrameMs > m.MostMs) m.MostMs = m.LastFrameMs;
            }
            if (!Timing)
                foreach (var m in All) m.MostMs = 0;
        }

        /// <summary>The slowest markers of the last frame, at least minMs each, as "name ms" text.</summary>
        public static string Slowest(int count, double minMs = 0d) => Text(All.Select(m => (m.Name, ms: m.LastFrameMs)), count, minMs);

        /// <summary>The slowest markers by their longest frame since timing began.</summary>
        public static string SlowestSoFar(int count, double minMs = 0d) => Text(All.Select(m => (m.Name, ms: m.MostMs)), count, minMs);

        static string Text(IEnumerable<(string name, double ms)> times, int count, double minMs) =>
            string.Join(", ", times.Where(t => t.ms >= minMs && t.ms > 0d).OrderByDescending(t => t.ms).Take(count)
                .Select(t => $"{t.name.Replace("Torlavex.", "")} {t.ms:0.0} ms"));
    }
}
