/*
 * Collects elapsed-time samples in milliseconds per operation name in one shared static
 * dictionary. A caller takes a timestamp from Start and hands it back to Stop with a name. Lines
 * later reports each name's spread against a frame budget, and Clear drops everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Timing samples per named operation, summarised as median, p90, most and total. Off unless On is set, so
    /// Start and Stop cost one bool read otherwise.</summary>
    public static class OrchidDragCost
    {
        public static bool On;

        private static readonly Dictionary<string, List<double>> samples = new Dictionary<string, List<double>>();

        public static long Start()
        {
            return On ? Stopwatch.GetTimestamp() : 0;
        }

        public static void Stop(string what, long started)
        {
            if (!On || started == 0) return;
            if (!samples.TryGetValue(what, out var list)) samples[what] = list = new List<double>();
            // Converts the timestamp difference from Stopwatch ticks to milliseconds by scaling
            // through Stopwatch.Frequency.
            list.Add((Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency);
        }

        public static void Clear()
        {
            samples.Clear();
        }
        public static double Most(string what)
        {
            return samples.TryGetValue(what, out var l) && l.Count > 0 ? l.Max() : 0;
        }

        /// <summary>
        /// Yields one line per name in ordinal name order; each list holds at least one sample
        /// because Stop creates a list only together with its first value.
        /// </summary>
        public static IEnumerable<string> Lines(double frameMs)
        {
            foreach (var pair in samples.OrderBy(pair => pair.Key))
            {
                var sorted = pair.Value.OrderBy(ms => ms).ToList();
                // Nearest-rank lookup on the sorted samples. With 10 samples, p90 reads index
                // (int)(0.9 * 10) = 9, clamped to 9, and the median reads index 5, the upper of
                // the two middles.
                double At(double share) => sorted[Math.Min(sorted.Count - 1, (int)(share * sorted.Count))];
                yield return
                    $"{pair.Key}: {sorted.Count} samples, median {At(0.5):0.00} ms, p90 {At(0.9):0.00} ms, " +
                    $"most {sorted[sorted.Count - 1]:0.00} ms, total {sorted.Sum():0.0} ms, " +
                    $"{sorted.Count(ms => ms > frameMs)} over {frameMs:0.0} ms";
            }
        }
    }
}
