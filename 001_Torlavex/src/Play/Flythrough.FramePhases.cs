/*
 * Turns the recorded frames into output. AddEngineRecorders picks engine profiler markers by name
 * and opens one summing recorder for each. WriteFrames and WritePhases write one CSV row per
 * frame, and PassReport builds a JSON summary of one pass with per-marker statistics and the worst
 * frames. Every per-frame marker or phase array is laid out flat, row after row: frame r, column i
 * sits at index r * names.Count + i. The names list must therefore stay in the same order as the
 * columns used when the arrays were filled.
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
using Unity.Profiling.LowLevel.Unsafe;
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
        // Opens a main-thread timing recorder for every engine marker matched by
        // Prefixes, Named or RenderPrefixes that is not recorded yet.
        static void AddEngineRecorders(List<Recorder> recorders, HashSet<string> names)
        {
            if (!Debug.isDebugBuild)
            {
                // Development builds only: the markers are missing, or present but
                // not filled, in a Release engine build, so the phase columns
                // would be silent zeros - which read as a working measurement
                // saying nothing was happening.
                return;
            }

            // GetAvailable lists only the markers registered at the time of the call, so markers
            // that first appear later get no recorder.
            var available = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(available);
            foreach (var handle in available)
            {
                var info = ProfilerRecorderHandle.GetDescription(handle);
                var name = info.Name;
                // Only time-valued markers are kept. The names set skips any marker already
                // recorded, whether by an earlier call or by a recorder the caller added itself.
                if (info.UnitType != ProfilerMarkerDataUnit.TimeNanoseconds || names.Contains(name))
                {
                    continue;
                }

                // Prefix rules use ordinal StartsWith, while Named requires an exact match. A name
                // that passes several rules is still added once, because names is updated straight
                // away.
                if (Prefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal))
                    || Array.IndexOf(Named, name) >= 0
                    || RenderPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal)))
                {
                    names.Add(name);
                    // Capacity 1 with SumAllSamplesInFrame keeps one total per frame, and
                    // recording starts at once. CollectOnlyOnCurrentThread restricts the totals to
                    // the thread that calls this method.
                    recorders.Add(new Recorder
                    {
                        name = name,
                        recorder = new ProfilerRecorder(handle, 1,
                            ProfilerRecorderOptions.StartImmediately | ProfilerRecorderOptions.SumAllSamplesInFrame |
                            ProfilerRecorderOptions.CollectOnlyOnCurrentThread)
                    });
                }
            }
        }

        static void WriteFrames(string path, List<Row> rows, double[] markers, List<string> names)
        {
            // The fixed columns come first, followed by one column per marker name in list order.
            // x, z and distance come from pose.x, pose.y and pose.z.
            var csv = new StringBuilder("t,dt,gcBytes,gcCount,x,z,distance");
            foreach (var name in names)
            {
                csv.Append(',').Append(name);
            }

            csv.Append('\n');
            for (var r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                // Invariant culture keeps a dot as the decimal separator in every locale, so the
                // commas between fields stay unambiguous.
                csv.Append(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.000},{1:0.00},{2},{3},{4:0.0},{5:0.0},{6:0.0}",
                    row.t, row.dt, row.gcBytes, row.gcCount, row.pose.x, row.pose.y, row.pose.z));
                for (var i = 0; i < names.Count; i++)
                {
                    // markers must hold at least rows.Count * names.Count values. For example,
                    // with 3 names, row 2, column 1 reads index 2*3+1 = 7.
                    csv.Append(',').Append(markers[r * names.Count + i].ToString("0.###",
                        CultureInfo.InvariantCulture));
                }

                csv.Append('\n');
            }

            File.WriteAllText(path, csv.ToString());
        }

        /// <summary>
        /// pass is zero-based and is reported as pass + 1. work may be longer than rows and is cut
        /// to rows.Count entries.
        /// </summary>
        static JObject PassReport(int pass, List<Row> rows, double[] markers, List<FrameTiming> frameTimings,
            List<string> names, int collections, double[] work)
        {
            var dts = rows.Select(r => r.dt).ToList();
            // frameJitterMs is the mean absolute change between consecutive frames: dts 10, 30, 10
            // give (20+20)/2 = 20. gpuMs leaves out timings whose GPU value is 0 or less.
            // gcAllocatedMB divides the byte total by 1024².
            var pass0 = new JObject
            {
                ["pass"] = pass + 1,
                ["frames"] = rows.Count,
                ["mainWorkMs"] = Summary(work.Take(rows.Count).ToList()),
                ["frameMs"] = Summary(dts),
                ["over20ms"] = dts.Count(d => d > 20),
                ["over33ms"] = dts.Count(d => d > 33.4),
                ["frameStdMs"] = Math.Round(StandardDeviation(dts), 2),
                ["frameJitterMs"] = Math.Round(dts.Count > 1
                    ? dts.Zip(dts.Skip(1), (a, b) => Math.Abs(a - b)).Average()
                    : 0.0, 2),
                ["cpuMainMs"] = Summary(frameTimings.Select(f => f.cpuMainThreadFrameTime).ToList()),
                ["cpuMainWorkMs"] = Summary(frameTimings.Select(f =>
                    f.cpuMainThreadFrameTime - f.cpuMainThreadPresentWaitTime).ToList()),
                ["cpuRenderMs"] = Summary(frameTimings.Select(f => f.cpuRenderThreadFrameTime).ToList()),
                ["gpuMs"] = Summary(frameTimings.Where(f => f.gpuFrameTime > 0).Select(f => f.gpuFrameTime).ToList()),
                ["gcAllocatedBytes"] = Summary(rows.Select(r => (double)r.gcBytes).ToList(), 0),
                ["gcAllocatedMB"] =
                    Math.Round(rows.Sum(r => (double)r.gcBytes) / (1024.0 * 1024.0), 1),
                ["gcCollections"] = collections
            };
            var n = names.Count;
            // With no marker names there are no marker columns, so markerMs and spikes are left
            // out.
            if (n == 0)
            {
                return pass0;
            }

            // Which marker is eating a frame, and how that marker behaves on an
            // ordinary frame.
            var medians = new double[n];
            var markerSummary = new JObject();
            // A median is kept for every marker, because the spike lists measure against it. Only
            // markers whose maximum reaches 0.5 ms appear in markerMs.
            for (var i = 0; i < n; i++)
            {
                var s = Summary(Enumerable.Range(0, rows.Count).Select(r => markers[r * n + i]).ToList());
                // The median is the p50 from Summary, which is already rounded to two decimals.
                medians[i] = (double)s["p50"];
                if ((double)s["max"] >= 0.5)
                {
                    markerSummary[names[i]] = s;
                }
            }

            pass0["markerMs"] = markerSummary;

            // The 40 worst frames - each with the markers most above their own median,
            // and the three frames before it.
            var median = (double)((JObject)pass0["frameMs"])["p50"];
            var spikes = new JArray();
            // A frame counts as a spike when it is longer than both 20 ms and twice the median. A
            // 16 ms median sets the bar at 32 ms, and an 8 ms median leaves it at 20 ms. Spikes
            // are listed worst first, capped at 40.
            foreach (var r in Enumerable.Range(0, rows.Count)
                         .Where(r => rows[r].dt > Math.Max(20.0, 2.0 * median))
                         .OrderByDescending(r => rows[r].dt)
                         .Take(40))
            {
                var row = rows[r];
                // Lists the markers that are more than 0.5 ms above their own median, at most 12,
                // largest excess first, as "name +x.x".
                var top = new JArray(Enumerable.Range(0, n)
                    .Select(i => (name: names[i], over: markers[r * n + i] - medians[i]))
                    .Where(m => m.over > 0.5)
                    .OrderByDescending(m => m.over)
                    .Take(12)
                    .Select(m => $"{m.name} +{m.over:0.0}"));
                var before = new JArray();
                // Covers up to three preceding frames, fewer at the start of the pass. Each shows
                // its own time and its six largest marker excesses.
                for (var i = Math.Max(0, r - 3); i < r; i++)
                {
                    before.Add($"{rows[i].dt:0.0} ms: " + string.Join(", ",
                        Enumerable.Range(0, n)
                            .Select(j => (name: names[j], over: markers[i * n + j] - medians[j]))
                            .Where(m => m.over > 0.5)
                            .OrderByDescending(m => m.over)
                            .Take(6)
                            .Select(m => $"{m.name} +{m.over:0.0}")));
                }

                // gcKB uses integer division, so partial kilobytes are dropped. at shows x,z and
                // then distance after "d".
                spikes.Add(new JObject
                {
                    ["t"] = Math.Round(row.t, 2),
                    ["ms"] = Math.Round(row.dt, 1),
                    ["gcKB"] = row.gcBytes / 1024,
                    ["gc"] = row.gcCount,
                    ["at"] = $"{row.pose.x:0},{row.pose.y:0} d{row.pose.z:0}",
                    ["markers"] = new JArray(top),
                    ["before"] = before
                });
            }

            pass0["spikes"] = spikes;
            return pass0;
        }

        static void WritePhases(string path, List<Row> rows, double[] phases, List<string> names,
            double[] outside, double[] heap)
        {
            // Only phases that reach 0.5 ms on at least one frame get a column. phases uses the
            // same flat layout with names.Count as the stride.
            var active = Enumerable.Range(0, names.Count)
                .Where(i => Enumerable.Range(0, rows.Count).Any(r => phases[r * names.Count + i] >= 0.5)).ToList();
            var csv = new StringBuilder("t,dt,outsideLoop,heapMB");
            foreach (var i in active)
            {
                csv.Append(',').Append(names[i]);
            }

            csv.Append('\n');
            for (var r = 0; r < rows.Count; r++)
            {
                // outside and heap hold one value per row, indexed by r.
                csv.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.000},{1:0.00},{2:0.00},{3:0.0}",
                    rows[r].t, rows[r].dt, outside[r], heap[r]));
                foreach (var i in active)
                {
                    csv.Append(',').Append(phases[r * names.Count + i].ToString("0.##",
                        CultureInfo.InvariantCulture));
                }

                csv.Append('\n');
            }

            File.WriteAllText(path, csv.ToString());
        }
    }
}
