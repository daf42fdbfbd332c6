/*
 * Measures rendering cost across a fixed list of camera views and writes the results to
 * benchmark.json, plus one PNG per view. Start runs as a coroutine. It first hands off to one of
 * the alternate run modes if a launch argument asks for it. Otherwise it waits for the world,
 * switches off the requested effects and starts frame-summed profiler recorders that last for the
 * whole run. For each view it poses the camera and samples a stretch of player-loop frames. It
 * then prices parts, buildings, creatures or far terrain by re-rendering into a temporary render
 * texture, saves a screenshot and appends one JSON object. Phase and marker timing stay on across
 * every view and are switched off just before the report is written, after which the application
 * quits with code 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Profiling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play {
    /// Renders the site from fixed cameras and writes the performance numbers as
    /// JSON: frame times by phase and by marker, memory, and what was drawn.
    public sealed partial class PlayerBenchmark : MonoBehaviour {
        /// <summary>
        /// Because Unity drives this as a coroutine, each yield return null spans one rendered
        /// frame, and every per-frame figure below is taken across such a yield. Any failed site
        /// check ends the run with yield break, and no report is written.
        /// </summary>
        IEnumerator Start() {
            // CreateDirectory also succeeds when the folder already exists, so repeated runs into
            // the same output folder do not fail here.
            string directory = Torlavex.LaunchArguments.OutputFolder(Argument("-benchmark"));
            Directory.CreateDirectory(directory);
            // The device gate runs before the mode checks, so job, soak and timelapse runs pass
            // through it too.
            if (DeviceRun.Active) yield return DeviceRun.Gate();
            // The alternate modes are checked in order (job, then soak, then timelapse), and the
            // first one present wins. Each returns right after its own run, so none of the
            // frame-rate, effect or recorder setup below applies to them.
            if (JobVerbArgument != null) {
                yield return JobRun(directory);
                yield break;
            }
            if (SoakArgument != null) {
                yield return SoakRun(directory);
                yield break;
            }
            if (TimelapseArgument != null) {
                yield return TimelapseRun(directory);
                yield break;
            }
            // Unparsable or missing values fall back to the defaults. For example,
            // "-benchmarkFrames 120" samples 120 player-loop frames per view. Width and height
            // size both the capture target and the saved PNG.
            int frames = int.TryParse(Argument("-benchmarkFrames"), out int f) ? f : 240;
            int width = int.TryParse(Argument("-benchmarkWidth"), out int w) ? w : 2560;
            int height = int.TryParse(Argument("-benchmarkHeight"), out int h) ? h : 1440;
            // Measure the work, not the display's refresh: a run pinned to the block
            // reports the same number on a 60 Hz screen as on a 165 Hz one.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            if (DeviceRun.Active) {
                yield return DeviceRun.WaitForWorld(bootstrap);
                if (DeviceRun.Stopped) yield break;
            }
            // The world arrives over the network; a run that should have it fails rather than hangs.
            float giveUp = Time.realtimeSinceStartup + 30f;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < giveUp) yield return null;
            // A further 3 real seconds pass after the world exists, before the site is checked and
            // anything is measured.
            yield return new WaitForSecondsRealtime(3f);
            if (!AutomationSiteCheck.Require(bootstrap, "the benchmark")) yield break;
            // "-benchmarkOff ssao,,shadows" yields two effects, because empty entries are dropped.
            // Unrecognised names are ignored here but still listed under "off" in the report.
            string[] off = (Argument("-benchmarkOff") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (string effect in off) {
                string feature = effect switch {
                    "ssao" => "Ambient occlusion",
                    "clouds" => "Volumetric clouds",
                    "sky" => "Physically based sky",
                    _ => null
                };
                // FindObjectsOfTypeAll also returns inactive and asset-held features, so a feature
                // is found even when no renderer currently uses it. Matching is on the exact
                // feature name, and every feature with that name is disabled.
                if (feature != null)
                    foreach (var rendererFeature in Resources.FindObjectsOfTypeAll<ScriptableRendererFeature>())
                        if (rendererFeature.name == feature) rendererFeature.SetActive(false);
                // Shadows have no renderer feature of their own here, so they are removed by
                // turning off the sun light's shadows. This only happens when a sun is assigned.
                if (effect == "shadows" && RenderSettings.sun != null) RenderSettings.sun.shadows = LightShadows.None;
            }
            // With a capacity of 1, each recorder keeps only the latest frame's summed value, and
            // wrap-around stops it from halting once full. The using declarations dispose all five
            // recorders when Start ends, including on any early yield break.
            var sumPerFrame = ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame;
            using var drawCallCount = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, sumPerFrame);
            using var setPassCallCount = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, sumPerFrame);
            using var trianglesCount = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, sumPerFrame);
            using var verticesCount = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Vertices Count", 1, sumPerFrame);
            using var gc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1, sumPerFrame);
            // Profiler capture needs both the flag and a development build. In a release build the
            // flag is silently ignored.
            bool profile = Array.IndexOf(LaunchArguments.All, "-benchmarkProfile") >= 0 && Debug.isDebugBuild;
            // Phase and marker timing are switched on once for the whole run. The per-view loop
            // reads them each frame, and both are switched off together after the last view.
            PhaseTimer phases = PhaseTimer.Install(true, null);
            PerfMarker.Timing = true;
            var cameraController = bootstrap.CameraController;
            var result = new JArray();
            // A single-element buffer is reused every frame, so reading the latest FrameTiming
            // allocates nothing during sampling.
            var gpuTiming = new FrameTiming[1];
            var gpu = new GpuTimes();
            // A null result means no filter and every view runs. Otherwise only views whose name
            // appears exactly in the comma list are measured.
            string[] onlyViews = Argument("-benchmarkViews")?.Split(',');
            // Each view is a tuple: Item1 is its name, Item2 and Item3 are site coordinates used
            // to find the ground, and Item4 to Item6 are passed straight to the camera's Frame
            // call.
            var views = Views().ToList();
            string standArgument = Argument("-benchmarkStand");
            // A stand appends its own views. For those it poses the camera itself, as the Pose
            // check inside the loop shows.
            LodCheckCapture.Stand stand = standArgument == null ? null : LodCheckCapture.Stand.Start(bootstrap, standArgument);
            if (stand != null) views.AddRange(stand.Views());
            // The creature view is only added when a world view exists, and it goes at the end of
            // the list. Its goats are added to the world now, so they are present for every view
            // that follows.
            bool driveCreatures = Array.IndexOf(LaunchArguments.All, "-benchmarkCreatures") >= 0
                && bootstrap.View != null;
            if (driveCreatures) {
                var creatureView = CreatureView();
                if (creatureView.HasValue) {
                    views.Add(creatureView.Value.Item1);
                    bootstrap.View.AddReviewGoats(creatureView.Value.Item2);
                }
            }
            // The captured interface state whose name matches is invoked once, before any view is
            // measured. If nothing matches, Find returns a default tuple whose Item2 is null, so
            // the ?.Invoke does nothing.
            if (Argument("-benchmarkSelect") is string selectState && bootstrap.Interface != null)
                bootstrap.Interface.CaptureStates(selectState).Find(s => s.Item1 == selectState).Item2?.Invoke();
            // The invariant culture makes "2.5" parse the same on any system locale. A missing,
            // unparsable, zero or negative value skips the wait.
            if (float.TryParse(Argument("-benchmarkSettle"), NumberStyles.Float, CultureInfo.InvariantCulture,
                out float settle) && settle > 0f) yield return new WaitForSecondsRealtime(settle);
            foreach (var view in views) {
                // The site check runs per view, so a world lost partway through stops the run
                // before a half-measured view is reported.
                if (onlyViews != null && Array.IndexOf(onlyViews, view.Item1) < 0) continue;
                if (!AutomationSiteCheck.Require(bootstrap, "the benchmark view " + view.Item1)) yield break;
                // If there is no stand, or the stand does not own this view, the camera frames a
                // point 4 units above the ground height at the view's site coordinates.
                if (stand == null || !stand.Pose(view.Item1, Camera.main))
                    cameraController.Frame(SiteFrame.ToUnity(view.Item2, bootstrap.GroundY(view.Item2, view.Item3) + 4f, view.Item3),
                        view.Item4, view.Item5, view.Item6);
                // Real-time seconds are used, so the pause before sampling is the same whatever
                // the frame rate.
                yield return new WaitForSecondsRealtime(1.5f);
                var cpuFrame = new List<double>();
                var gpuFrame = new List<double>();
                var wall = new List<double>();
                var synced = new List<double>();
                long drawCalls = 0, setPassCalls = 0, triangles = 0, vertices = 0;
                var goatSpan = new List<double>();
                var wildlifeSpan = new List<double>();
                var mainThreadFrame = new List<double>();
                var renderThreadFrame = new List<double>();
                var gcFrame = new List<double>();
                var mainWork = new List<double>();
                // phaseFrame is overwritten every frame, while phaseSum and the marker arrays
                // build up over the whole sample. The marker list is read once here, so indices
                // stay aligned with markerSum and markerMax for this view.
                double[] phaseFrame = new double[phases.Names.Count];
                double[] phaseSum = new double[phases.Names.Count];
                var markers = PerfMarker.All;
                double[] markerSum = new double[markers.Count];
                double[] markerMax = new double[markers.Count];
                // The upload counters are snapshotted so that the per-frame upload figures count
                // only what this view's sampled frames caused.
                long deviceAt = Torlavex.Vegetation.VegetationRenderer.UploadedBytes;
                long deviceRuns = Torlavex.Vegetation.VegetationRenderer.UploadedRuns;
                long rockDeviceAt = Torlavex.Ground.RockRenderer.UploadedBytes;
                double outside = 0;
                // Each view gets its own binary profiler log, named "profile-" plus the view name,
                // in the output folder. Logging is switched off again right after sampling.
                if (profile) {
                    UnityEngine.Profiling.Profiler.logFile =
                        System.IO.Path.Combine(directory, "profile-" + view.Item1);
                    UnityEngine.Profiling.Profiler.enableBinaryLog = true;
                    UnityEngine.Profiling.Profiler.enabled = true;
                }
                // This frame number is compared later against the leaf reading's frame, so a
                // reading left over from an earlier view is not reported for this one.
                int counted = Time.frameCount;
                // The call passes null instead of a list, so whatever it takes is never added to
                // gpuFrame.
                gpu.Take(null);
                for (int i = 0; i < frames; i++) {
                    // The real time around a single yield is one whole frame, converted to
                    // milliseconds. This gives the wall list one sample per frame.
                    double at = Time.realtimeSinceStartupAsDouble;
                    yield return null;
                    wall.Add((Time.realtimeSinceStartupAsDouble - at) * 1000.0);
                    goatSpan.Add(WorldView.GoatUpdateMs);
                    var wildlife = bootstrap.Living?.Creatures;
                    if (wildlife != null) wildlifeSpan.Add(wildlife.UpdateMs);
                    gpu.Take(gpuFrame);
                    // GetLatestTimings can return 0 when no timing is ready, so cpuFrame may hold
                    // fewer samples than frames. Thread times of zero are skipped so they do not
                    // drag the summaries down.
                    if (FrameTimingManager.GetLatestTimings(1, gpuTiming) > 0) {
                        cpuFrame.Add(gpuTiming[0].cpuFrameTime);
                        if (gpuTiming[0].cpuMainThreadFrameTime > 0)
                            mainThreadFrame.Add(gpuTiming[0].cpuMainThreadFrameTime);
                        if (gpuTiming[0].cpuRenderThreadFrameTime > 0)
                            renderThreadFrame.Add(gpuTiming[0].cpuRenderThreadFrameTime);
                    }
                    if (gc.Valid) gcFrame.Add(gc.LastValue);
                    // TakeLastFrame fills phaseFrame for the frame just ended, and its Item2 is
                    // the time outside the player loop, which is summed for an average.
                    outside += phases.TakeLastFrame(phaseFrame, 0).Item2;
                    // The first sampled frame is left out, so mainWork holds frames − 1 samples.
                    if (i > 0) mainWork.Add(phases.Work(phaseFrame, 0));
                    for (int n = 0; n < phaseFrame.Length; n++) phaseSum[n] += phaseFrame[n];
                    for (int n = 0; n < markers.Count; n++) {
                        markerSum[n] += markers[n].LastFrameMs;
                        markerMax[n] = Math.Max(markerMax[n], markers[n].LastFrameMs);
                    }
                }
                var phaseMs = new JObject();
                // Phases are listed from the largest total down, and any averaging under 0.02 ms
                // per frame is dropped. For example, 3.6 ms summed over 240 frames averages 0.015
                // ms and is left out.
                foreach (int n in Enumerable.Range(0, phaseSum.Length)
                    .OrderByDescending(n => phaseSum[n]))
                    if (phaseSum[n] / frames >= 0.02)
                        phaseMs[phases.Names[n]] = Math.Round(phaseSum[n] / frames, 3);
                // The outside-the-loop average is always written, even when it falls below the
                // phase threshold.
                phaseMs["(outside the player loop)"] = Math.Round(outside / frames, 3);
                var markerMs = new JObject();
                // Markers use a lower cut-off of 0.005 ms average per frame. The per-frame maximum
                // list below keeps any marker that peaked at 0.05 ms or more in a single frame.
                foreach (int n in Enumerable.Range(0, markerSum.Length)
                    .OrderByDescending(n => markerSum[n]))
                    if (markerSum[n] / frames >= 0.005)
                        markerMs[markers[n].Name] = Math.Round(markerSum[n] / frames, 3);
                var markerMaxMs = new JObject();
                foreach (int n in Enumerable.Range(0, markers.Count)
                    .OrderByDescending(n => markerMax[n]))
                    if (markerMax[n] >= 0.05) markerMaxMs[markers[n].Name] = Math.Round(markerMax[n], 3);
                // The byte difference is divided down to kilobytes per frame. For example,
                // 25,165,824 bytes over 240 frames is 102.4 KB per frame. Math.Max keeps a zero
                // frame count from dividing by zero.
                double uploadKB = (VegetationRenderer.UploadedBytes - deviceAt) / 1024.0 / Math.Max(1, frames);
                double rockUploadKB = (RockRenderer.UploadedBytes - rockDeviceAt) / 1024.0 / Math.Max(1, frames);
                double uploadRuns = (double)(VegetationRenderer.UploadedRuns - deviceRuns) / Math.Max(1, frames);
                if (profile) {
                    UnityEngine.Profiling.Profiler.enabled = false;
                    UnityEngine.Profiling.Profiler.enableBinaryLog = false;
                    UnityEngine.Profiling.Profiler.logFile = "";
                }
                // Slot 0 holds the baseline with every part on, and slot p + 1 holds part p
                // switched off. Each stint lasts 48 frames and drops its first 8. Two rounds give
                // each list 80 samples. A part's cost is the baseline's fastest GPU time minus its
                // own, so it is positive when hiding the part makes the frame faster.
                JObject gpuCostMs = null;
                if (Array.IndexOf(LaunchArguments.All, "-benchmarkGpuCost") >= 0) {
                    var parts = GpuCost.Parts(bootstrap, null);
                    var mine = new List<double>[parts.Count + 1];
                    for (int p = 0; p < mine.Length; p++) mine[p] = new List<double>();
                    for (int round = 0; round < 2; round++)
                        for (int part = 0; part <= parts.Count; part++) {
                            // The part is switched off only for its own stint and back on right
                            // after, so each stint differs from the baseline by exactly one part.
                            if (part > 0) parts[part - 1].Item2(false);
                            for (int i = 0; i < 48; i++) {
                                yield return null;
                                gpu.Take(i < 8 ? null : mine[part]);
                            }
                            if (part > 0) parts[part - 1].Item2(true);
                        }
                    double all = Fastest(mine[0]);
                    gpuCostMs = new JObject { ["allGpuMs"] = Math.Round(all, 3) };
                    for (int p = 0; p < parts.Count; p++)
                        gpuCostMs[parts[p].Item1] = Math.Round(all - Fastest(mine[p + 1]), 3);
                    parts = null;
                    mine = null;
                }
                JObject gpuCostPairs = null;
                string pairsArgument = Argument("-benchmarkGpuPairs");
                // For each chosen part and each pair, the part runs on and then off for 24 frames
                // each. The first 6 frames are dropped, and the median of the remaining 18 (run[9]
                // after sorting) is kept. The difference, on minus off, is reported as its median
                // with the lowest and highest. With pairs of 5, the median is differences[2].
                if (pairsArgument != null && int.TryParse(pairsArgument, out int pairs) && pairs > 0) {
                    // Underscores stand for spaces, so "a_b" on the command line asks for a part
                    // named "a b". The list is passed to Parts and then filtered again by exact
                    // name.
                    string[] wanted = Argument("-benchmarkGpuParts")?.Replace('_', ' ').Split(',');
                    var chosen = GpuCost.Parts(bootstrap, wanted)
                        .FindAll(p => wanted == null || Array.IndexOf(wanted, p.Item1) >= 0);
                    gpuCostPairs = new JObject();
                    var run = new List<double>();
                    foreach (var part in chosen) {
                        var differences = new List<double>();
                        for (int pair = 0; pair < pairs; pair++) {
                            double[] medians = new double[2];
                            for (int side = 0; side < 2; side++) {
                                part.Item2(side == 0);
                                run.Clear();
                                for (int i = 0; i < 24; i++) {
                                    yield return null;
                                    gpu.Take(i < 6 ? null : run);
                                }
                                run.Sort();
                                medians[side] = run.Count > 0 ? run[run.Count / 2] : double.NaN;
                            }
                            // The part is switched back on after every pair, so the next pair and
                            // the next part both start from the full scene.
                            part.Item2(true);
                            differences.Add(medians[0] - medians[1]);
                        }
                        differences.Sort();
                        gpuCostPairs[part.Item1] = new JObject {
                            ["ms"] = Math.Round(differences[differences.Count / 2], 3),
                            ["low"] = Math.Round(differences[0], 3),
                            ["high"] = Math.Round(differences[differences.Count - 1], 3)
                        };
                    }
                    run = null;
                }
                // Count what each layer put in front of the camera
                JObject partCounts = null;
                // Counts come from 16 frames per state, of which the last 12 are kept. A part's
                // draws, SetPass calls and triangles are the full-scene middle value minus the
                // middle value with that part hidden.
                if (Array.IndexOf(LaunchArguments.All, "-benchmarkCounts") >= 0) {
                    string[] wanted = Argument("-benchmarkGpuParts")?.Replace('_', ' ').Split(',');
                    var counted_ = GpuCost.Parts(bootstrap, wanted)
                        .FindAll(p => wanted == null || Array.IndexOf(wanted, p.Item1) >= 0);
                    partCounts = new JObject();
                    var these = new List<long>[3] { new List<long>(), new List<long>(), new List<long>() };
                    for (int i = 0; i < 16; i++) {
                        yield return null;
                        if (i >= 4) {
                            these[0].Add(drawCallCount.LastValue);
                            these[1].Add(setPassCallCount.LastValue);
                            these[2].Add(trianglesCount.LastValue);
                        }
                    }
                    long[] base_ = Middle(these);
                    partCounts["all"] = new JObject { ["draws"] = base_[0], ["setPass"] = base_[1], ["triangles"] = base_[2] };
                    foreach (var part in counted_) {
                        // Hiding the part and restoring it right after its 16 frames means every
                        // part is counted against the same full scene.
                        part.Item2(false);
                        for (int i = 0; i < 16; i++) {
                            yield return null;
                            if (i >= 4) {
                                these[0].Add(drawCallCount.LastValue);
                                these[1].Add(setPassCallCount.LastValue);
                                these[2].Add(trianglesCount.LastValue);
                            }
                        }
                        long[] without = Middle(these);
                        partCounts[part.Item1] = new JObject {
                            ["draws"] = base_[0] - without[0],
                            ["setPass"] = base_[1] - without[1],
                            ["triangles"] = base_[2] - without[2]
                        };
                        part.Item2(true);
                    }
                    counted_ = null;
                    these = null;
                    base_ = null;
                }
                var camera = Camera.main;
                // The temporary target has a 24-bit depth buffer at the benchmark resolution.
                // Every later render in this view goes into it until the screenshot is taken.
                var target = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
                var readback = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                camera.targetTexture = HdrCapture.For(target);
                // Reading back one pixel after each Render makes the CPU wait for the GPU to
                // finish, so the synced times cover the full render. The first 5 of 30 are
                // dropped.
                for (int i = 0; i < 30; i++) {
                    double before = Time.realtimeSinceStartupAsDouble;
                    // Keep the rings fed, so a sweep measures the view and not a one-off bake it triggers
                    Surroundings.QueueAll();
                    VegetationRenderer.QueueAll(camera);
                    camera.Render();
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                    readback.Apply();
                    if (i >= 5) synced.Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
                    yield return null;
                    // The counters are read after the yield, so LastValue belongs to a frame that
                    // has completed. The largest value seen from the sixth render onwards is kept.
                    if (i >= 5) {
                        drawCalls = Math.Max(drawCalls, drawCallCount.LastValue);
                        setPassCalls = Math.Max(setPassCalls, setPassCallCount.LastValue);
                        triangles = Math.Max(triangles, trianglesCount.LastValue);
                        vertices = Math.Max(vertices, verticesCount.LastValue);
                    }
                }
                // Item1, Item2 and Item3 of this tuple are reported as vegetation triangles,
                // shadow triangles and draws respectively.
                var tris = VegetationRenderer.LastTriangles();
                long leaves = VegetationRenderer.LastLeafTriangles();
                // The figure is reported only when the dense rule is on, the value is a number,
                // and the reading comes from a frame of this view. Otherwise the report carries
                // null.
                double? perPixel = Torlavex.Vegetation.DepthPriming.Mode == DepthPriming.Rule.Dense
                    && !float.IsNaN(DepthPriming.LeafTrianglesPerPixel)
                    && DepthPriming.LeafReadingFrame >= counted
                    ? Math.Round(DepthPriming.LeafTrianglesPerPixel, 3) : (double?)null;
                JObject ceiling = null;
                if (Torlavex.Vegetation.VegetationOcclusion.CeilingCount) {
                    ceiling = new JObject();
                    yield return CeilingSweep(view.Item1, camera, target, readback, ceiling);
                }
                JObject clusters = null;
                JObject buildingsMs = null;
                // Buildings are priced only when the flag is given and the
                // Infrastructure/Buildings object exists under the world root.
                bool costBuildings = Array.IndexOf(LaunchArguments.All, "-benchmarkBuildings") >= 0;
                Transform slot = bootstrap.WorldRoot != null ? bootstrap.WorldRoot.Find("Infrastructure/Buildings") : null;
                if (slot != null && costBuildings) {
                    int home = slot.gameObject.layer;
                    int all = camera.cullingMask;
                    // Only the root object is moved to layer 31, since setting a GameObject's
                    // layer does not change its children. The camera masks then select all layers,
                    // all but 31, only 31, or nothing.
                    slot.gameObject.layer = 31;
                    int[] masks = { all | (1 << 31), all & ~(1 << 31), 1 << 31, 0 };
                    var byMask = new List<double>[4];
                    for (int m = 0; m < 4; m++) byMask[m] = new List<double>();
                    // Each mask gets 20 renders per round, the first 6 are dropped, and two rounds
                    // leave 28 samples per mask.
                    for (int round = 0; round < 2; round++)
                        for (int m = 0; m < 4; m++)
                            for (int i = 0; i < 20; i++) {
                                camera.cullingMask = masks[m];
                                double before = Time.realtimeSinceStartupAsDouble;
                                camera.Render();
                                RenderTexture.active = target;
                                readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                                readback.Apply();
                                if (i >= 6) byMask[m].Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
                                yield return null;
                            }
                    // Copies of the buildings on the same layer, so their frame against the buildings alone prices one more copy
                    var parked = new List<GameObject>();
                    for (int n = 0; n < Stride; n++) {
                        // The copies are cloned while the root is on layer 31, so the mask that
                        // shows only layer 31 renders the buildings together with every copy.
                        var copy = UnityEngine.Object.Instantiate(slot.gameObject, slot.parent);
                        parked.Add(copy);
                    }
                    var copies = new List<double>();
                    camera.cullingMask = 1 << 31;
                    for (int i = 0; i < 30; i++) {
                        double before = Time.realtimeSinceStartupAsDouble;
                        camera.Render();
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                        readback.Apply();
                        if (i >= 6) copies.Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
                        yield return null;
                    }
                    // Destroy takes effect at the end of the frame. The mask and the original
                    // layer are restored here, before any other render in this view.
                    foreach (var copy in parked) UnityEngine.Object.Destroy(copy);
                    camera.cullingMask = all;
                    slot.gameObject.layer = home;
                    var a = Summary(byMask[2]);
                    var b = Summary(copies);
                    // perCopyMs divides the gap between the median with copies and the
                    // buildings-only median by 10. For example, medians of 6.0 ms and 4.0 ms give
                    // 0.2 ms.
                    buildingsMs = new JObject {
                        ["allMs"] = Summary(byMask[0]), ["withoutBuildingsMs"] = Summary(byMask[1]),
                        ["buildingsOnlyMs"] = a, ["emptyMs"] = Summary(byMask[3]), ["elevenCopiesMs"] = b,
                        ["perCopyMs"] = Math.Round(((double)b["p50"] - (double)a["p50"]) / 10.0, 3)
                    };
                    masks = null;
                    byMask = null;
                    parked = null;
                    copies = null;
                }
                JObject creaturesMs = null;
                // Creatures are priced on the "eye-fence" view when creatures are being driven, or
                // on every view when the cost flag is given.
                bool costCreatures = (driveCreatures && view.Item1 == "eye-fence")
                    || Array.IndexOf(LaunchArguments.All, "-benchmarkCreatureCost") >= 0;
                if (costCreatures) {
                    int all = camera.cullingMask;
                    // Each slot moves its group onto layer 31, which the camera then leaves out.
                    // "allMs" moves nothing, so it is the reference the other slots compare
                    // against.
                    var slots = new (string, Action<int>)[] {
                        ("allMs", layer => { }),
                        ("withoutGoatsMs", layer => bootstrap.View.SetCreatureLayers(layer, 0)),
                        ("withoutFencesMs", layer => bootstrap.View.SetCreatureLayers(0, layer)),
                        ("withoutWildlifeMs", layer => bootstrap.Living?.SetLayer(layer))
                    };
                    creaturesMs = new JObject();
                    for (int round = 0; round < 2; round++)
                        foreach (var part in slots) {
                            part.Item2(31);
                            camera.cullingMask = all & ~(1 << 31);
                            var these = new List<double>();
                            // 26 renders per slot with the first 6 dropped. Only the second round
                            // is written, so the first round serves as warm-up.
                            for (int i = 0; i < 26; i++) {
                                double before = Time.realtimeSinceStartupAsDouble;
                                Surroundings.QueueAll();
                                VegetationRenderer.QueueAll(camera);
                                camera.Render();
                                RenderTexture.active = target;
                                readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                                readback.Apply();
                                if (i >= 6) these.Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
                                yield return null;
                            }
                            // restored before anything else renders
                            bootstrap.View.SetCreatureLayers(0, 0);
                            bootstrap.Living?.SetLayer(0);
                            camera.cullingMask = all;
                            if (round == 1) creaturesMs[part.Item1] = Summary(these);
                            these = null;
                        }
                    slots = null;
                }
                JObject farLand = null;
                // Each render toggles the far terrain, even renders showing it and odd ones hiding
                // it. After the first 12 are dropped, 120 renders remain, 60 per state. The cost
                // is the shown median minus the hidden median.
                if (Array.IndexOf(LaunchArguments.All, "-benchmarkFarLand") >= 0 && FarLand.Current is FarLand far) {
                    var shown = new List<double>();
                    var hidden = new List<double>();
                    for (int i = 0; i < 132; i++) {
                        bool on = i % 2 == 0;
                        far.gameObject.SetActive(on);
                        double before = Time.realtimeSinceStartupAsDouble;
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(camera);
                        camera.Render();
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                        readback.Apply();
                        if (i >= 12) (on ? shown : hidden).Add((Time.realtimeSinceStartupAsDouble - before) * 1000.0);
                        yield return null;
                    }
                    // The far terrain is left active at the end, even though the last loop pass
                    // had it hidden.
                    far.gameObject.SetActive(true);
                    var a = Summary(shown);
                    var b = Summary(hidden);
                    farLand = new JObject {
                        ["detail"] = far.Level.ToString(), ["shownMs"] = a, ["hiddenMs"] = b,
                        ["costMs"] = Math.Round((double)a["p50"] - (double)b["p50"], 3),
                        ["vertices"] = far.Vertices, ["triangles"] = far.Triangles, ["meshes"] = far.Meshes,
                        ["textureMB"] = Math.Round(far.TextureBytes / 1048576.0, 1),
                        ["meshMB"] = Math.Round(far.MeshBytes / 1048576.0, 1),
                        ["buildMs"] = Math.Round(far.BuildMilliseconds, 1)
                    };
                    shown = null;
                    hidden = null;
                }
                JObject compared = null;
                string comparePart = Argument("-benchmarkCompare")?.Replace('_', ' ');
                if (comparePart != null) {
                    // When no part matches, Find returns a default tuple with a null Item2, which
                    // is logged as an error and skips the comparison.
                    var part = GpuCost.Parts(bootstrap, new[] { comparePart }).Find(p => p.Item1 == comparePart);
                    if (part.Item2 == null)
                        Debug.LogError("Benchmark: no GpuCost part named '" + comparePart + "'.");
                    else {
                        // A negative or unparsable frame count becomes 0, which takes all three
                        // measurements back to back.
                        int frames_ = int.TryParse(Argument("-benchmarkCompareFrames"),
                            out int n_) ? Math.Max(0, n_) : 0;
                        // Two controls are taken before the part is switched off. The variant is
                        // compared with the second control when there was a wait, which is the
                        // control taken just before the switch.
                        var control = Comparison("a", view, camera, target);
                        for (int i = 0; i < frames_; i++) yield return null;
                        var control2 = Comparison("a2", view, camera, target);
                        part.Item2(false);
                        for (int i = 0; i < frames_; i++) yield return null;
                        var variant = Comparison("b", view, camera, target);
                        part.Item2(true);
                        compared = new JObject {
                            ["variant"] = comparePart,
                            ["control"] = ImageDifference(control, control2),
                            ["variantDifference"] = ImageDifference(frames_ > 0 ? control2 : control, variant)
                        };
                        control = null;
                        control2 = null;
                    }
                }
                // The queues are fed before this last render so the screenshot shows the same
                // state that was measured. The whole target is then read back into an RGB24 image.
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
                RenderTexture.active = target;
                var image = new Texture2D(width, height, TextureFormat.RGB24, false);
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                File.WriteAllBytes(Path.Combine(directory, view.Item1 + ".png"), image.EncodeToPNG());
                // The active render texture is cleared and the camera restored before the
                // temporary target is released, so nothing is left pointing at a texture that has
                // been handed back.
                RenderTexture.active = null;
                FixedCanvas.RestoreCamera(camera);
                RenderTexture.ReleaseTemporary(target);
                Destroy(image);
                Destroy(readback);
                // The synced, CPU, GPU and thread summaries each come from their own sample lists,
                // and their sample counts can differ. over20ms counts the wall-clock frames that
                // took longer than 20 ms.
                var measuredFrame = new JObject {
                    ["view"] = view.Item1,
                    ["mainWorkMs"] = Summary(mainWork),
                    ["over20ms"] = wall.Count(ms => ms > 20),
                    ["frameMs"] = Summary(wall),
                    ["syncedMs"] = Summary(synced), ["cpuMs"] = Summary(cpuFrame), ["gpuMs"] = Summary(gpuFrame),
                    ["mainThreadMs"] = Summary(mainThreadFrame), ["renderThreadMs"] = Summary(renderThreadFrame),
                    // Managed allocations per frame, which a steady view should not make
                    ["gcBytesPerFrame"] = Summary(gcFrame),
                    ["memory"] = Torlavex.PerfLog.MemorySummary(),
                    ["phaseMs"] = phaseMs,
                    ["markerMs"] = markerMs,
                    ["markerMaxMs"] = markerMaxMs,
                    ["vegetationUploadKBPerFrame"] = Math.Round(uploadKB, 1),
                    ["gpuCostPairs"] = gpuCostPairs,
                    ["rockUploadKBPerFrame"] = Math.Round(rockUploadKB, 1),
                    ["vegetationUploadsPerFrame"] = Math.Round(uploadRuns, 2),
                    // counters are read after warm-up, so these are steady-state-ish
                    ["drawCalls"] = drawCalls,
                    ["setPassCalls"] = setPassCalls,
                    ["triangles"] = triangles,
                    ["vertices"] = vertices,
                    ["vegetationTriangles"] = tris.Item1,
                    ["vegetationShadowTriangles"] = tris.Item2,
                    ["vegetationDraws"] = tris.Item3,
                    ["vegetationShadowDraws"] = VegetationRenderer.ShadowDraws,
                    ["flowerDraws"] = VegetationRenderer.FlowerDraws.Item1,
                    ["flowerShadowDraws"] = VegetationRenderer.FlowerDraws.Item2,
                    ["flowerMaterials"] = VegetationRenderer.FlowerDraws.Item3,
                    ["flowerDrawGroups"] = new JObject(VegetationRenderer.FlowerDrawGroups.Select(
                        pair => new JProperty(pair.Key, pair.Value.Item1 + " drawn, " + pair.Value.Item2 + " cast shadows"))),
                    ["vegetationLeafTriangles"] = leaves,
                    ["leafTrianglesPerPixel"] = perPixel,
                    ["depthPrimed"] = DepthPriming.Active,
                    ["vegetationPredictMs"] = Math.Round(VegetationRenderer.PredictMilliseconds, 3)
                };
                if (ceiling != null) measuredFrame["occlusionCeiling"] = ceiling;
                // The cluster sweep runs after the main figures are fixed, so its renders do not
                // affect them, and its result is added to the same view object.
                if (Torlavex.Vegetation.PlantClusters.Counting) {
                    clusters = new JObject();
                    yield return ClusterSweep(view.Item1, camera, clusters);
                    measuredFrame["plantClusters"] = clusters;
                }
                // Rock figures appear only when a rock renderer is active, so these keys are
                // missing from views without one.
                var rocksNow = RockRenderer.Active;
                if (rocksNow != null) {
                    var (rt, rs) = rocksNow.LastTriangles();
                    measuredFrame["rocks"] = rocksNow.Count;
                    measuredFrame["rockTriangles"] = rt;
                    measuredFrame["rockShadowTriangles"] = rs;
                    measuredFrame["rockCopies"] = new JArray(rocksNow.LastCounts().Select(n => (long)n));
                }
                // Visible renderers, tallied by the top-level object they sit under. Not run by default.
                if (Array.IndexOf(LaunchArguments.All, "-benchmarkRenderers") >= 0) {
                    var tally = new Dictionary<string, (int drawn, int cast, long tris)>();
                    // Only enabled renderers on active objects that some camera sees are counted.
                    foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)) {
                        if (!r.enabled || !r.gameObject.activeInHierarchy || !r.isVisible) continue;
                        var path = new List<string>();
                        for (var t = r.transform; t != null; t = t.parent) path.Insert(0, t.name);
                        // The group is the second name in the path from the root. For example,
                        // "World/Infrastructure/Fence" is grouped as "Infrastructure", and a
                        // renderer on a root object falls under the empty name.
                        string name = string.Join("/", path.Skip(1).Take(1));
                        // Triangles are counted only for mesh renderers that have a shared mesh:
                        // the index count divided by 3. Other renderers add their draw but no
                        // triangles.
                        int tr = r is MeshRenderer && r.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null
                            ? mf.sharedMesh.triangles.Length / 3 : 0;
                        tally.TryGetValue(name, out var t0);
                        tally[name] = (t0.drawn + 1, t0.cast + (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.Off ? 0 : 1),
                            t0.tris + tr);
                    }
                    var byRenderers = new JObject();
                    // Only the 25 groups with the most drawn renderers are kept.
                    foreach (var kv in tally.OrderByDescending(kv => kv.Value.drawn).Take(25))
                        byRenderers[kv.Key] = string.Format("{0} drawn, {1} cast shadows, {2} triangles",
                            kv.Value.drawn, kv.Value.cast, kv.Value.tris);
                    measuredFrame["renderers"] = byRenderers;
                }
                if (buildingsMs != null) measuredFrame["buildings"] = buildingsMs;
                if (creaturesMs != null) measuredFrame["creatures"] = creaturesMs;
                if (farLand != null) measuredFrame["farLand"] = farLand;
                if (gpuCostMs != null) measuredFrame["gpuCostMs"] = gpuCostMs;
                if (partCounts != null) measuredFrame["partCounts"] = partCounts;
                if (compared != null) measuredFrame["compare"] = compared;
                // Did the range gate drop SSAO this view
                measuredFrame["ssaoSkipped"] = AmbientOcclusionRange.Skipping;
                measuredFrame["ssaoNearestDepth"] = Math.Round(AmbientOcclusionRange.NearestDepth, 1);
                measuredFrame["goatUpdateMs"] = Summary(goatSpan);
                // A missing world view or wildlife system is reported as 0 rather than leaving the
                // key out.
                measuredFrame["goats"] = bootstrap.View?.Goats.Count() ?? 0;
                measuredFrame["wildlifeUpdateMs"] = Summary(wildlifeSpan);
                measuredFrame["wildlife"] = bootstrap.Living?.Creatures?.CreatureCount ?? 0;
                measuredFrame["wildlifeNear"] = bootstrap.Living?.Creatures?.NearCount ?? 0;
                measuredFrame["wildlifeBuildMs"] = Math.Round(bootstrap.Living?.WildlifeBuildMs ?? 0, 3);
                measuredFrame["wildlifeBuilds"] = bootstrap.Living?.WildlifeBuilds ?? 0;
                measuredFrame["wildlifeSliceMs"] = Math.Round(bootstrap.Living?.WildlifeSliceMs ?? 0, 3);
                measuredFrame["wildlifeCreatureSliceMs"] = Math.Round(bootstrap.Living?.Creatures?.BuildSliceMs ?? 0, 3);
                // What the whole run holds
                var footprint = MemoryReport.Footprint();
                // Shifting right by 20 turns bytes into whole megabytes, so 3,221,225,472 becomes
                // 3072. A negative footprint means it could not be read, and is reported as -1.
                measuredFrame["footprintMB"] = footprint < 0 ? -1 : footprint >> 20;
                // -1 marks that there is no world view or no decor, which keeps it apart from a
                // real count of zero.
                measuredFrame["decorItems"] = bootstrap.View?.Decor?.Count ?? -1;
                var flowerCopies = FlowerCopyCounts();
                if (flowerCopies != null) measuredFrame["flowerCopies"] = flowerCopies;
                if (bootstrap.Vegetation != null) {
                    measuredFrame["vegetationCopies"] = bootstrap.Vegetation.InstanceCount;
                    measuredFrame["vegetationPrototypes"] = bootstrap.Vegetation.PrototypeCount;
                }
                // Each view's object is also logged on a single line, so the figures show in the
                // log even if the run stops before the file is written.
                result.Add(measuredFrame);
                Debug.Log("Benchmark " + view.Item1 + ": " + measuredFrame.ToString(Formatting.None));
            }
            // What the run exercised, so the number can be matched to the build that produced it
            var notes = new JObject {
                ["build"] = BuildInfo.Id,
                ["missingBakes"] = new JArray(VegetationSpecies.MissingBakes),
                ["device"] = SystemInfo.graphicsDeviceName,
                ["api"] = SystemInfo.graphicsDeviceType.ToString(),
                ["resolution"] = string.Format("{0}x{1}", width, height),
                ["development"] = Debug.isDebugBuild,
                ["renderScale"] = (GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset)?.renderScale,
                ["frames"] = frames,
                ["off"] = new JArray(off),
                ["views"] = result
            };
            var measured = notes;
            // Timing is switched off before the last site check, so the report is written only if
            // the world is still present after every view.
            PerfMarker.Timing = false;
            phases.Uninstall();
            if (!AutomationSiteCheck.Require(bootstrap, "the benchmark")) yield break;
            File.WriteAllText(Path.Combine(directory, "benchmark.json"), measured.ToString());
            // A device run hands the written report on before the application quits with code 0.
            if (DeviceRun.Active) yield return DeviceRun.Finish(bootstrap, directory, "benchmark.json");
            Application.Quit(0);
        }

        /// <summary>The fastest of the GPU times, or NaN when there are none.</summary>
        static double Fastest(List<double> values) => values.Count > 0 ? values.Min() : double.NaN;

        /// <summary>Renders the view once more and reads the whole target back, for ImageDifference.</summary>
        static Color32[] Comparison(string label, (string name, float x, float z, float distance, float pitch, float yaw) view,
            Camera camera, RenderTexture target)
        {
            Surroundings.QueueAll();
            camera.Render();
            var image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            var pixels = image.GetPixels32();
            Destroy(image);
            return pixels;
        }
    }
}
