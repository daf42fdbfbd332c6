/*
 * Runs a timed camera benchmark over a fixed site point and saves its results and screenshots
 * under a temp folder. The local coroutine shootAt runs one pass for a given length, calling Fly
 * every frame. Each frame it records wall time, main-thread CPU time, allocation and collection
 * counts, heap growth, profiler marker and phase timings, and the likely causes of slow frames.
 * When the pass ends it writes a JSON summary into the object it was given, including deltas of
 * static counters on the overlay, view and controller. Capture saves a PNG and appends a note to
 * shotLog, and phaseStart is shared by both local functions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.Live;

namespace Torlavex.Play
{
    public sealed partial class PlayerBenchmark : MonoBehaviour
    {
        IEnumerator Run(SiteController controller)
        {
            string output = Path.Combine(Path.GetTempPath(),
                "torlavex-third-person-benchmark");
            // CreateDirectory does nothing if the folder already exists, so later runs overwrite
            // PNGs that have the same name.
            Directory.CreateDirectory(output);
            JArray shotLog = new JArray();

            // Every shot is framed on this point, with its height taken from bootstrap.GroundY.
            var center = new Vector2(3695f, 1240f);
            float phaseStart = Time.realtimeSinceStartup;
            var camera = FindAnyObjectByType<SiteCameraController>();
            var ordered = ActionJobs.OrderByDistance(bootstrap.Site.cells, center.x, center.y).Select(c => c.index).ToList();
            var shots = Array.IndexOf(LaunchArguments.All, "-benchmarkJobShots") >= 0;
            var phaseTimer = PhaseTimer.Install(true);
            var gcAllocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            var gcCount = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Collect Count");
            // A slow turn about the framed point each frame.
            void Fly() => camera.Yaw += 0.2f * Time.unscaledDeltaTime;

            IEnumerator Capture(string name)
            {
                camera.Frame(Torlavex.World.SiteFrame.ToUnity(center.x,
                        bootstrap.GroundY(center.x, center.y), center.y), 75,
                    0.95f, -1.2f);
                // Waiting three frames lets the camera move settle. The end-of-frame wait is
                // needed because CaptureScreenshotAsTexture must run after rendering has finished.
                for (int i = 0; i < 3; i++) yield return null;
                yield return new WaitForEndOfFrame();
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(output, "job-" + name + ".png"),
                    shot.EncodeToPNG());
                // The texture is a Unity object that the garbage collector does not free, so it is
                // destroyed after each shot.
                UnityEngine.Object.Destroy(shot);

                SelectionOverlay pick = FindAnyObjectByType<SelectionOverlay>();
                // highlighted is -1 when no SelectionOverlay exists. Each of the first eight ids
                // in ordered gets its seed total, where entries without seeds count as 0, and its
                // entry count.
                shotLog.Add(new JObject
                {
                    ["shot"] = name, ["serverMs"] = controller.ServerNowMs,
                    ["highlighted"] = pick?.CollectHighlighted.Count ?? -1,
                    ["done"] = controller.Jobs.Handles.Sum(h => h.DoneAt(controller.ServerNowMs)),
                    ["items"] = new JArray(ordered.Take(8).Select(id =>
                        id + ": " + SiteRules.Entries(Torlavex.Net.WorldCells.Hex(
                            controller.World, id)).Sum(e => (long?) e.Item2["seeds"] ?? 0) +
                        " seeds, " + SiteRules.Entries(Torlavex.Net.WorldCells.Hex(
                            controller.World, id)).Count + " plants"))
                });
            }

            IEnumerator shootAt(string name, float length, JObject into,
                ItemCheck check = null)
            {
                // Shots are taken only when shots is set and a check is given. A pass of 5 seconds
                // reaches only the 2.5 s mark, which is saved as job-2_5s.png.
                var shotTimes = (shots && check != null)
                    ? new Queue<float>(new[] { 2.5f, 6.5f })
                    : new Queue<float>();

                // Resetting phaseStart here means length counts from the start of this pass, and
                // the frames spent in Capture count towards it.
                phaseStart = Time.realtimeSinceStartup;
                var timings = new FrameTiming[1];
                var wall = new List<double>();
                var main = new List<double>();
                var gc = new List<double>();
                var work = new List<double>();
                var markers = PerfMarker.All;
                var names = phaseTimer.Names;
                var sums = new double[markers.Count];
                var peaks = new double[markers.Count];
                var phaseRow = new double[names.Count];
                long clonesBefore = WorldOverlay.WorldClones;
                long collections = 0;
                var heap = new List<double>();
                long heapBefore = System.GC.GetTotalMemory(false);
                int gcBefore = System.GC.CollectionCount(0);
                int frames = 0;
                // gcStart stays fixed for the pass total, while gcBefore moves forward every
                // frame. The "collections" total comes from this count, and "gcCollections" comes
                // from the recorder.
                int gcStart = System.GC.CollectionCount(0);
                var slow = new List<(double ms, bool collected, string cause)>();
                // A frame's wall time waits here and is judged on the next iteration, so its cause
                // is built from the marker and phase readings taken then. The GC flag is set if
                // either of the two frames saw a collection.
                double pendingWall = 0;
                bool pendingCollected = false;
                long fullUpdates = WorldOverlay.FullUpdates;
                long areaApplies = WorldView.AreaApplies;
                long fullApplies = WorldView.FullApplies;
                long planBuilds = SiteController.PlanBuilds;
                long planClears = SiteController.PlanMemoClears;
                // This reset makes WorldOverlay.Slowest reflect only this pass.
                WorldOverlay.ResetSlowest();
                while (Time.realtimeSinceStartup - phaseStart < length)
                {
                    if (shotTimes.Count > 0 && Time.realtimeSinceStartup - phaseStart >=
                        shotTimes.Peek())
                    {
                        float at = shotTimes.Dequeue();
                        // Yielding the nested coroutine runs Capture to the end before flying
                        // resumes, so capture frames never enter wall.
                        yield return Capture(string.Format("{0:0.0}s", at).Replace('.', '_'));
                    }
                    Fly();
                    var t = Time.realtimeSinceStartupAsDouble;
                    yield return null;
                    // The time from before the yield to the resume is about one frame.
                    wall.Add((Time.realtimeSinceStartupAsDouble - t) * 1000.0);
                    frames++;
                    // CaptureFrameTimings must run before GetLatestTimings, and zero readings are
                    // skipped.
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, timings) > 0
                        && timings[0].cpuMainThreadFrameTime > 0)
                        main.Add(timings[0].cpuMainThreadFrameTime);
                    // Both recorders are read only while they report Valid.
                    if (gcAllocated.Valid) gc.Add(gcAllocated.LastValue);
                    if (gcCount.Valid) collections += gcCount.LastValue;
                    // Heap, not the allocation counter above: a managed list or
                    // cache that outlives the frame shows here however it was
                    // built. Only samples where no collection ran, so growth
                    // is between collections rather than the whole heap refilling
                    // across one.
                    long heapNow = System.GC.GetTotalMemory(false);
                    int gcNow = System.GC.CollectionCount(0);
                    // For example, going from 100.0 MB to 100.2 MB with no gen-0 collection adds a
                    // 0.2 MB sample, while any drop in heap or any collection adds nothing.
                    if (gcNow == gcBefore && heapNow >= heapBefore)
                        heap.Add(heapNow - heapBefore);
                    // TakeLastFrame fills phaseRow, and its second item is reported as time
                    // outside the loop.
                    double outside = phaseTimer.TakeLastFrame(phaseRow).Item2;
                    // The first frame's work is not recorded.
                    if (frames > 1) work.Add(phaseTimer.Work(phaseRow));
                    if (pendingWall > 20 && frames > 2)
                    {
                        // The cause lists up to four markers over 2 ms and three phases over 3 ms,
                        // largest first, with the "Torlavex." prefix removed.
                        var seen = markers
                            .Where(m => m.LastFrameMs > 2).OrderByDescending(m => m.LastFrameMs)
                            .Take(4).Select(m => string.Format("{0} {1:0.0}",
                                m.Name.Replace("Torlavex.", ""), m.LastFrameMs));
                        var ran = Enumerable.Range(0, phaseRow.Length)
                            .Where(k => phaseRow[k] > 3)
                            .OrderByDescending(k => phaseRow[k]).Take(3)
                            .Select(k => string.Format("{0} {1:0.0}", names[k], phaseRow[k]));
                        string cause = string.Join(", ", seen.Concat(ran).Concat(
                            outside > 3 ? new[] { string.Format("outside the loop {0:0.0}",
                                outside) } : Array.Empty<string>()));
                        slow.Add((pendingWall, pendingCollected || gcNow != gcBefore, cause));
                    }
                    // These values become the baseline for the next frame's slow-frame check and
                    // heap sample.
                    pendingWall = wall[wall.Count - 1];
                    pendingCollected = gcNow != gcBefore;
                    heapBefore = heapNow;
                    gcBefore = gcNow;
                    for (int k = 0; k < markers.Count; k++)
                    {
                        // Sums give each marker's per-pass mean, and peaks give its worst frame.
                        double ms = markers[k].LastFrameMs;
                        sums[k] += ms;
                        if (ms > peaks[k]) peaks[k] = ms;
                    }
                    // The check sees the controller once per measured frame.
                    check?.Frame(controller);
                }

                // The full inventory, sorted by what costs the run most, minus
                // the sections that never ran.
                var breakdown = new JObject();
                foreach (int k in Enumerable.Range(0, markers.Count).OrderByDescending(k => sums[k]))
                {
                    // A marker is dropped only if it averaged under 0.005 ms and never reached 1
                    // ms.
                    if (sums[k] / frames < 0.005 && peaks[k] < 1) continue;
                    breakdown[markers[k].Name] = new JObject
                    {
                        ["mean"] = Math.Round(sums[k] / frames, 3),
                        ["max"] = Math.Round(peaks[k], 2)
                    };
                }
                into[name] = new JObject
                {
                    ["seconds"] = Math.Round(Time.realtimeSinceStartup - phaseStart, 1),
                    ["frames"] = frames,
                    ["mainWorkMs"] = Summary(new List<double>(work)),
                    ["frameMs"] = Summary(new List<double>(wall)),
                    ["mainThreadMs"] = Summary(new List<double>(main)),
                    ["over20ms"] = wall.Count(ms => ms > 20),
                    ["over33ms"] = wall.Count(ms => ms > 33),
                    ["gcBytesPerFrame"] = Summary(new List<double>(gc)),
                    ["gcMeanBytesPerFrame"] = (gc.Count > 0 ? Math.Round(gc.Average()) : 0),
                    ["gcCollections"] = collections,
                    // Heap growth between collections: memory retained rather
                    // than created and released within the frame. Frames that
                    // straddled a collection are not sampled.
                    ["heapGrowthBytesPerFrame"] = Summary(new List<double>(heap)),
                    ["heapGrowthMeanBytesPerFrame"] =
                        (heap.Count > 0 ? Math.Round(heap.Average()) : 0),
                    ["collections"] = System.GC.CollectionCount(0) - gcStart,
            ["worldClones"] = WorldOverlay.WorldClones - clonesBefore,
            ["overlayFullUpdates"] = WorldOverlay.FullUpdates - fullUpdates,
            ["viewAreaApplies"] = WorldView.AreaApplies - areaApplies,
            ["viewFullApplies"] = WorldView.FullApplies - fullApplies,
            ["planBuilds"] = SiteController.PlanBuilds - planBuilds,
            ["planMemoClears"] = SiteController.PlanMemoClears - planClears,
            ["slowestOverlayUpdate"] = WorldOverlay.Slowest,
            // The individual frames over 20 ms, with what ran in them.
            ["slowFrames"] = new JArray(slow
                .OrderByDescending(f => f.ms).Take(12)
                .Select(f => string.Format("{0:0.0} ms{1}: {2}", f.ms,
                    f.collected ? " (GC)" : "", f.cause))),
                    ["markerMs"] = breakdown
                };
                // The item report is added only for passes that were given a check.
                if (check != null) into[name]["items"] = check.Report();
            }

            phaseTimer.Uninstall(); gcAllocated.Dispose(); gcCount.Dispose();
            yield break;
        }
    }
}
