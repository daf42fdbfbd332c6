/*
 * Holds the shared helpers: a raw CSV of the FrameTiming records, a percentile summary used by
 * every JSON report, a sample standard deviation, and a float read from a launch argument. Summary
 * rounds only its outputs and returns a lone sample count of zero for empty input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.Vegetation;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
    // A fixed flight through the whole site, rendered with the real game camera, and
    // timed on the GPU via the frame-timing profiler. Same input every run, so the
    // before/after comparisons across the optimisation work mean something.
    // Requested with -flythrough on the Torlavex executable.
    public sealed partial class Flythrough
    {
        // One row per frame timing: main-thread CPU, its present wait, the render
        // thread and the GPU.
        static void WriteTimings(string path, List<FrameTiming> timings)
        {
            // frameStartTimestamp is written unformatted, while every duration gets two decimals.
            var csv = new StringBuilder(
                "frameStart,cpuFrame,cpuMain,cpuMainPresentWait,cpuRender,gpu\n");
            foreach (var f in timings)
            {
                csv.Append(string.Format(CultureInfo.InvariantCulture,
                    "{0},{1:0.00},{2:0.00},{3:0.00},{4:0.00},{5:0.00}\n",
                    f.frameStartTimestamp, f.cpuFrameTime, f.cpuMainThreadFrameTime,
                    f.cpuMainThreadPresentWaitTime, f.cpuRenderThreadFrameTime, f.gpuFrameTime));
            }

            File.WriteAllText(path, csv.ToString());
        }

        // The summaries take the full readings and round only their results, so an
        // extreme value survives into them.
        static JObject Summary(List<double> values, int digits = 2)
        {
            if (values.Count == 0)
            {
                return new JObject { ["samples"] = 0 };
            }

            // At picks the nearest rank by flooring. With 10 values, p95 takes floor(0.95*9) = 8
            // and p99 takes floor(8.91) = 8, so with few samples p95 and p99 are the same reading.
            var sorted = values.OrderBy(v => v).ToList();
            double At(double q) => sorted[Math.Min(sorted.Count - 1, (int)Math.Floor(q * (sorted.Count - 1)))];
            return new JObject
            {
                ["p50"] = Math.Round(At(0.5), digits), ["p95"] = Math.Round(At(0.95), digits),
                ["p99"] = Math.Round(At(0.99), digits), ["max"] = Math.Round(sorted[^1], digits),
                ["mean"] = Math.Round(sorted.Average(), digits)
            };
        }

        static double StandardDeviation(List<double> values)
        {
            // This is the sample deviation, dividing by n - 1. With fewer than two values there is
            // no spread, so it returns 0.
            if (values.Count < 2)
            {
                return 0;
            }

            var mean = values.Average();
            return Math.Sqrt(values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1));
        }

        static float Number(string name, float fallback)
        {
            // A missing or unparsable argument falls back. Invariant culture means "0.5" parses
            // the same in every locale.
            if (!float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var value))
            {
                return fallback;
            }

            return value;
        }
    }
}
