/*
 * Picks stall frames longer than 34 ms and lists, for each, the phases over 2 ms, the heap change
 * from the previous frame and the time outside the player loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        // Up to 40 frames over 34 ms, each with its heaviest phases, its heap change
        // and the time spent outside the player loop.
        static JArray Stalls(List<Row> rows, double[] phases, int count, List<string> names,
            double[] outside, double[] heap)
        {
            const int limit = 40;
            var stalls = new JArray();
            // Frames are scanned in time order and the scan stops at 40 stalls, so these are the
            // first 40 stalls rather than the worst 40.
            for (var r = 0; r < rows.Count && stalls.Count < limit; r++)
            {
                if (rows[r].dt <= 34)
                {
                    continue;
                }

                // count is the stride of the flat phases array. At most 10 phases over 2 ms are
                // listed, largest first.
                var top = Enumerable.Range(0, count).Select(i => (name: names[i], ms: phases[r * count + i]))
                    .Where(p => p.ms > 2).OrderByDescending(p => p.ms).Take(10).Select(p => $"{p.name} {p.ms:0.0}");
                // The first frame has no predecessor, so its heap change is reported as 0.
                stalls.Add(new JObject
                {
                    ["t"] = Math.Round(rows[r].t, 2),
                    ["ms"] = Math.Round(rows[r].dt, 1),
                    ["gc"] = rows[r].gcCount,
                    ["heapChangeMB"] = r > 0 ? Math.Round(heap[r] - heap[r - 1], 1) : 0.0,
                    ["outsideLoopMs"] = Math.Round(outside[r], 1),
                    ["subsystems"] = new JArray(top)
                });
            }

            return stalls;
        }
    }
}
