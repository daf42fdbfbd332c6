/*
 * Holds the flight path and the offscreen render step of the benchmark. Thirteen key poses are
 * joined by a Catmull-Rom spline in PoseAt, which turns a 0–1 fraction of the flight into a
 * position, a height, a pitch and a yaw. Attach adds the component to the bootstrap's GameObject.
 * DefaultExecutionOrder(10000) makes its LateUpdate run after components with a lower order. When
 * renderThisFrame is set and offscreen exists, LateUpdate draws the main camera into offscreen and
 * reads back one pixel. Row is the per-frame record that the report and CSV writers in the other
 * partial files consume.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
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
    [DefaultExecutionOrder(10000)]
    public sealed partial class Flythrough : MonoBehaviour
    {
        // World-space positions along the path, sampled by Catmull-Rom between them.
        static readonly (float x, float z, float height, float pitch, float yaw)[] Keys = {
            (0, 0, 1080, 0.360f, -1.571f), // whole site, centred on the altitude slab
            (-150, 60, 800, 0.400f, -1.300f), // out over the meadow
            (-60, 40, 260, 0.420f, -2.200f), // down towards the lodge ground
            (-13, 3, 90, 0.350f, -2.800f), // pitch straight up at the lantern
            (-40, 0, 3, 0.030f, -1.571f), // ground level, at the lodge door
            (-5, 5, 3, 0.050f, -1.300f), // ground level, into the lodge
            (10, 10, 3, 0.100f, 0.800f), // out onto the ground slab
            (20, 20, 60, 0.300f, 2.000f), // level the ground slab top
            (120, -150, 150, 0.450f, 3.200f), // over the car, at the garaging ground
            (120, -150, 150, 0.500f, 4.800f), // pitch straight down
            (0, 200, 300, 0.500f, 5.500f), // over the walkway slab and through its arch
            (0, 50, 900, 1.200f, 6.000f), // looking down over the whole site
            (0, 0, 1080, 0.360f, 4.712f) // back to the start
        };

        /// <summary>
        /// True whenever LaunchArguments.Value returns anything other than null for -flythrough, so
        /// the flag needs no value.
        /// </summary>
        public static bool Requested => LaunchArguments.Has("-flythrough");

        // Render one frame offscreen and read one pixel back, so the GPU actually
        // draws the scene.
        RenderTexture offscreen;
        /// <summary>
        /// A 1x1 texture that receives the pixel ReadPixels copies out of offscreen in LateUpdate.
        /// </summary>
        Texture2D pixel;
        /// <summary>
        /// Gate for LateUpdate: while false, no offscreen render happens.
        /// </summary>
        bool renderThisFrame;

        /// <summary>
        /// The component shares the bootstrap's GameObject, so it is destroyed along with it.
        /// Attach is the only place bootstrap is assigned.
        /// </summary>
        public static void Attach(SiteBootstrap bootstrap)
        {
            var flight = bootstrap.gameObject.AddComponent<Flythrough>();
            flight.bootstrap = bootstrap;
        }

        /// <summary>
        /// Null until Attach sets it.
        /// </summary>
        SiteBootstrap bootstrap;

        // Player-loop phases and the game's own markers, matched by name prefix.
        static readonly string[] Prefixes =
        {
            "EarlyUpdate.", "FixedUpdate.", "PreUpdate.", "Update.", "PreLateUpdate.", "PostLateUpdate.",
            "Torlavex."
        };

        // Named engine computations worth a column without a custom PerfMarker.
        static readonly string[] Named =
        {
            "PlayerLoop", "GC.Collect", "GC.Alloc", "Shader.CreateGPUProgram", "Shader.Parse", "CreateGPUProgram",
            "Gfx.WaitForPresentOnGfxThread", "Gfx.WaitForRenderThread", "Gfx.WaitForGfxCommandsFromMainThread",
            "Gfx.PresentFrame",
            "WaitForTargetFPS", "Gfx.ProcessCommands", "Loading.ReadObject",
            "Loading.AwakeFromLoad", "Mesh.UploadMeshData", "Texture.AwakeFromLoad",
            "UnityWebRequest.SendWebRequest",
            "UIElements.UpdatePanels", "UIR.DrawChain", "UIElementsUtility.UpdatePanels", "PanelSettings.Update",
            "UpdateLayout",
            "Inl_UniversalRenderPipeline.RenderSingleCameraInternal", "RenderLoop.ScheduleDraw", "Culling",
            "ScriptableRenderContext.Submit", "Inl_ScriptableRenderer.Setup", "UniversalRenderPipeline.RenderCameraStack"
        };

        // Render-side engine markers, matched by name prefix.
        static readonly string[] RenderPrefixes =
        {
            "Gfx.", "Texture", "RenderTexture", "Mesh.", "GraphicsBuffer", "ComputeBuffer",
            "AsyncGPUReadback", "ReadPixels", "Shader.", "CreateGPUProgram", "Metal"
        };

        /// <summary>
        /// Pairs a profiler marker name with its recorder. The name becomes the column header in
        /// the CSV and JSON output.
        /// </summary>
        sealed class Recorder
        {
            public string name;
            public ProfilerRecorder recorder;
        }

        // The camera pose at a fraction of the path; the height is interpolated in
        // log space so the descent slows near the ground.
        public static (float x, float z, float height, float pitch, float yaw) PoseAt(float fraction)
        {
            // With 13 keys there are 12 segments.
            var segments = Keys.Length - 1;
            // Worked example: fraction 0.5 gives position 6, so i = 6 and u = 0, which lands
            // exactly on key 6. Fraction 1 gives position 12, so i is capped at 11 and u = 1,
            // which ends exactly on the last key. Fractions outside 0–1 are clamped first.
            var position = Mathf.Clamp01(fraction) * segments;
            var i = Mathf.Min((int)position, segments - 1);
            var u = position - i;

            // This is uniform Catmull-Rom. At u = 0 it returns k1 and at u = 1 it returns k2.
            // Neighbour indices are clamped, so the first and last segments reuse their end key as
            // the missing neighbour. Between keys the curve can overshoot the key values.
            float Sample(Func<(float x, float z, float height, float pitch, float yaw), float> get)
            {
                var k0 = get(Keys[Mathf.Max(i - 1, 0)]);
                var k1 = get(Keys[i]);
                var k2 = get(Keys[i + 1]);
                var k3 = get(Keys[Mathf.Min(i + 2, segments)]);
                return 0.5f * (2 * k1 + (-k0 + k2) * u +
                               (2 * k0 - 5 * k1 + 4 * k2 - k3) * u * u +
                               (-k0 + 3 * k1 - 3 * k2 + k3) * u * u * u);
            }

            // Height is sampled as a logarithm and then exponentiated. Equal steps along the path
            // therefore mean equal ratios of height, and the result stays positive even where the
            // spline overshoots near the 3 m keys. Yaw is interpolated as a plain number with no
            // wrapping, so the key values alone decide which way the camera turns.
            return (Sample(k => k.x), Sample(k => k.z), Mathf.Exp(Sample(k => Mathf.Log(k.height))),
                Sample(k => k.pitch), Sample(k => k.yaw));
        }

        // Waits for the site, then flies the path -flythroughPasses times (default 2) over -flythroughSeconds each
        // (default 60), one row per frame; writes the frames, phases and timings of each pass and flythrough.json to
        // -flythroughOut (default the "flythrough" output folder), and quits.
        System.Collections.IEnumerator Start()
        {
            var output = ShotRecord.PictureFolder("-flythroughOut") ?? LaunchArguments.OutputFolder("flythrough");
            System.IO.Directory.CreateDirectory(output);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            var deadline = Time.realtimeSinceStartup + 30f;
            while ((bootstrap.View?.World == null || bootstrap.CameraController == null) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(3f);
            var controller = bootstrap.CameraController;
            float seconds = Mathf.Max(1f, Number("-flythroughSeconds", 60f)), passes = Mathf.Max(1f, Number("-flythroughPasses", 2f));
            offscreen = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32);
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            var recorders = new System.Collections.Generic.List<Recorder>();
            AddEngineRecorders(recorders, new System.Collections.Generic.HashSet<string>());
            var names = recorders.Select(r => r.name).ToList();
            var loop = names.IndexOf("PlayerLoop");
            var report = new JObject { ["site"] = bootstrap.Site?.siteId, ["device"] = SystemInfo.deviceModel, ["seconds"] = seconds, ["passes"] = new JArray() };
            for (var pass = 0; pass < passes; pass++)
            {
                var rows = new System.Collections.Generic.List<Row>();
                var markers = new System.Collections.Generic.List<double>();
                var frameTimings = new System.Collections.Generic.List<FrameTiming>();
                var outside = new System.Collections.Generic.List<double>();
                var heap = new System.Collections.Generic.List<double>();
                var timing = new FrameTiming[1];
                var collections = GC.CollectionCount(0);
                var counted = collections;
                double start = Time.realtimeSinceStartupAsDouble, last = start;
                var allocated = GC.GetAllocatedBytesForCurrentThread();
                renderThisFrame = true;
                for (var t = 0.0; t <= seconds; t = Time.realtimeSinceStartupAsDouble - start)
                {
                    var pose = PoseAt((float)(t / seconds));
                    controller.Frame(SiteFrame.ToUnity(pose.x, bootstrap.GroundY(pose.x, pose.z), pose.z), pose.height, pose.pitch, pose.yaw);
                    yield return null;
                    var now = Time.realtimeSinceStartupAsDouble;
                    var bytes = GC.GetAllocatedBytesForCurrentThread();
                    rows.Add(new Row { t = (float)t, dt = (now - last) * 1000.0, gcBytes = bytes - allocated, gcCount = GC.CollectionCount(0) - counted, pose = new Vector3(pose.x, pose.z, pose.height) });
                    markers.AddRange(recorders.Select(r => r.recorder.LastValue / 1e6));
                    outside.Add(loop >= 0 ? Math.Max(0, rows[^1].dt - markers[markers.Count - names.Count + loop]) : 0);
                    heap.Add(GC.GetTotalMemory(false) / (1024.0 * 1024.0));
                    FrameTimingManager.CaptureFrameTimings();
                    if (FrameTimingManager.GetLatestTimings(1, timing) > 0) frameTimings.Add(timing[0]);
                    last = now;
                    allocated = bytes;
                    counted = GC.CollectionCount(0);
                }
                renderThisFrame = false;
                var suffix = "-" + (pass + 1);
                WriteFrames(System.IO.Path.Combine(output, "flythrough-frames" + suffix + ".csv"), rows, markers.ToArray(), names);
                WritePhases(System.IO.Path.Combine(output, "flythrough-phases" + suffix + ".csv"), rows, markers.ToArray(), names, outside.ToArray(), heap.ToArray());
                WriteTimings(System.IO.Path.Combine(output, "flythrough-timings" + suffix + ".csv"), frameTimings);
                var passReport = PassReport(pass, rows, markers.ToArray(), frameTimings, names, GC.CollectionCount(0) - collections, rows.Select(r => r.dt).ToArray());
                passReport["stalls"] = Stalls(rows, markers.ToArray(), names.Count, names, outside.ToArray(), heap.ToArray());
                ((JArray)report["passes"]).Add(passReport);
            }
            foreach (var r in recorders) r.recorder.Dispose();
            System.IO.File.WriteAllText(System.IO.Path.Combine(output, "flythrough.json"), report.ToString(Formatting.Indented));
            Debug.Log("Flythrough: done, " + passes + " passes of " + seconds + " s; the report is in " + output + ".");
            Application.Quit(0);
        }

        void LateUpdate()
        {
            // Returns without rendering when the gate is off, no render texture exists, or there
            // is no main camera.
            if (!renderThisFrame || offscreen == null || Camera.main is not { } cam)
            {
                return;
            }

            // Surroundings and vegetation are queued ahead of the manual render, and vegetation is
            // given the camera it will draw for.
            Surroundings.QueueAll();
            VegetationRenderer.QueueAll(cam);
            // The camera's output is redirected into offscreen for this single Render call. It is
            // then handed to FixedCanvas.RestoreCamera.
            cam.targetTexture = offscreen;
            cam.Render();
            FixedCanvas.RestoreCamera(cam);
            // ReadPixels copies from RenderTexture.active, so offscreen is made active first. It
            // is cleared back to null afterwards so later drawing is not redirected into it.
            RenderTexture.active = offscreen;
            pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
            pixel.Apply();
            RenderTexture.active = null;
        }

        /// <summary>
        /// One sampled frame. pose packs x, z and distance into the Vector3's x, y and z
        /// components: WriteFrames writes pose.y under the "z" column and pose.z under "distance".
        /// </summary>
        struct Row
        {
            /// <summary>
            /// t is written with three decimals.
            /// </summary>
            public float t;
            /// <summary>
            /// dt is read in milliseconds: the reports compare it against 20, 33.4 and 34 ms
            /// thresholds.
            /// </summary>
            public double dt;
            public long gcBytes;
            public int gcCount;
            public Vector3 pose;
        }
    }
}
