/*
 * Runs the time-lapse benchmark as one coroutine. It checks the mode and size arguments, waits for
 * the world, and records the pose of the shot view before moving the main camera back to the
 * player view. For every size and mode it then renders the second camera once, on frame 45 of a
 * 135-frame window, while logging per-frame times and the GPU readback delay. After that it takes
 * a reference shot, renders the main camera from the same view at each size, and saves JPEGs. It
 * ends by writing timelapse.json and quitting with exit code 0, or with exit code 1 on bad
 * arguments.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
   public sealed partial class PlayerBenchmark : MonoBehaviour
   {
      private IEnumerator TimelapseRun(string output)
      {
         // With no argument, every entry of LapseModes is tried; empty entries such as in "a,,b"
         // are dropped.
         string[] modes = (Argument("-benchmarkTimelapseModes") ?? string.Join(",", LapseModes)).Split(',', StringSplitOptions.RemoveEmptyEntries);
         // Because && binds tighter than ||, a mode is rejected if its base is unknown, or if a
         // base other than "fix" carries a '/' suffix.
         List<string> unknown = modes.Where(m => !LapseModes.Contains(LapseBase(m)) || LapseBase(m) != "fix" && m.Contains('/')).ToList();
         // A list with only separators, such as ",", leaves no modes and is rejected as well.
         if (unknown.Count > 0 || modes.Length == 0)
         {
            Debug.LogError($"Time-lapse test: -benchmarkTimelapseModes takes some of {string.Join(",", LapseModes)}; not {string.Join(",", unknown)}.");
            Application.Quit(1);
            yield break;
         }
         // LapseArgumentsError returns null when the arguments are valid, and fills sizes in the
         // order given.
         string breaks = LapseArgumentsError(modes, Argument("-benchmarkTimelapseSizes") ?? "1920x1080,2560x1440", out List<(int W, int H)> sizes);
         if (breaks != null)
         {
            Debug.LogError($"Time-lapse test: {breaks}.");
            Application.Quit(1);
            yield break;
         }
         if (DeviceRun.Active)
         {
            yield return DeviceRun.WaitForWorld(bootstrap);
            if (DeviceRun.Stopped)
               yield break;
         }

         JObject report = new()
         {
            ["build"] = BuildInfo.Id, ["device"] = SystemInfo.graphicsDeviceName, ["model"] = SystemInfo.deviceModel,
            ["development"] = Debug.isDebugBuild, ["batch"] = Application.isBatchMode,
            ["screen"] = $"{Screen.width}x{Screen.height}", ["quality"] = QualitySettings.names[QualitySettings.GetQualityLevel()]
         };
         // Waits at most 30 s of real time for the world, then 3 s more; it goes on even if the
         // world never appears, and AutomationSiteCheck decides after that.
         float worldDeadline = Time.realtimeSinceStartup + 30f;
         while (bootstrap.View?.World is null && Time.realtimeSinceStartup < worldDeadline)
            yield return null;
         yield return new WaitForSecondsRealtime(3f);

         if (!AutomationSiteCheck.Require(bootstrap, "the time-lapse test"))
            yield break;

         // No vertical sync and no frame-rate cap.
         QualitySettings.vSyncCount = 0;
         Application.targetFrameRate = -1;

         List<(string Name, float Heading, float Pitch, float Lat, float Lon, float Hour)> tour = Views().ToList();
         // Only the first name of -benchmarkViews is used, with "mid" as the default; both the
         // player view and the TimelapseArgument view must exist.
         string playerName = Argument("-benchmarkViews")?.Split(',')[0] ?? "mid";
         if (!tour.Any(v => v.Name == playerName) || !tour.Any(v => v.Name == TimelapseArgument))
         {
            Debug.LogError($"Time-lapse test: no view named {playerName} or {TimelapseArgument}. The views: {string.Join(",", tour.Select(v => v.Name))}.");
            Application.Quit(1);
            yield break;
         }
         (string Name, float Heading, float Pitch, float Lat, float Lon, float Hour) player = tour.First(v => v.Name == playerName);
         (string Name, float Heading, float Pitch, float Lat, float Lon, float Hour) shot = tour.First(v => v.Name == TimelapseArgument);
         CameraControl.SiteCameraController controller = bootstrap.CameraController;
         Camera main = Camera.main;
         // Moves the main camera to a view's heading, pitch and location and renders once, so its
         // transform reflects that view at once; the Hour field is not used.
         void View((string, float, float, float, float, float) v)
         {
            // Views() holds (name, x, z, distance, pitch, yaw): framed as the benchmark frames a view.
            controller.Frame(SiteFrame.ToUnity(v.Item2, bootstrap.GroundY(v.Item2, v.Item3) + 4f, v.Item3), v.Item4, v.Item5, v.Item6);
            VegetationRenderer.QueueAll(main);
            main.Render();
         }
         // The shot pose is read right after View(shot) renders, and only then is the main camera
         // moved back to the player view.
         View(shot);
         Vector3 shotEye = main.transform.position;
         Quaternion shotRotation = main.transform.rotation;
         float shotFov = main.fieldOfView, shotNear = main.nearClipPlane;
         View(player);
         Vector3 playerEye = main.transform.position;

         report["player"] = playerName;
         report["shot"] = shot.Name;
         report["modes"] = new JArray(modes);
         report["playerEye"] = $"{playerEye.x:F1},{playerEye.y:F1},{playerEye.z:F1}";
         report["shotEye"] = $"{shotEye.x:F1},{shotEye.y:F1},{shotEye.z:F1}";
         report["eyeDistance"] = Vector3.Distance(playerEye, shotEye);
         Debug.Log($"Time-lapse test: player {playerName} at {playerEye}, shot {shot.Name} at {shotEye}, {Vector3.Distance(playerEye, shotEye):F0} m apart");

         // Gives the player view 6 s to settle before the second camera exists.
         yield return new WaitForSecondsRealtime(6f);

         Camera shotCamera = Torlavex.World.ShotCamera.Create(main, "Time-lapse camera");
         shotCamera.transform.SetPositionAndRotation(shotEye, shotRotation);
         shotCamera.fieldOfView = shotFov;
         shotCamera.nearClipPlane = shotNear;
         UniversalAdditionalCameraData data = main.GetUniversalAdditionalCameraData();
         report["mainAntialiasing"] = data.antialiasing.ToString();

         // warmWallMs includes every frame the Warm coroutine yields, while warmRenderMs is the
         // render time that ShotCamera reports.
         Stopwatch watch = Stopwatch.StartNew();
         yield return Torlavex.World.ShotCamera.Warm(shotCamera);
         report["warmRenderMs"] = Torlavex.World.ShotCamera.LastRenderMs;
         report["warmWallMs"] = watch.Elapsed.TotalMilliseconds;
         yield return new WaitForSecondsRealtime(1f);

         // One reusable slot, because only the latest frame timing is read each frame.
         FrameTiming[] timings = new FrameTiming[1];
         JArray runs = new();
         List<Task> pending = new();
         // Sizes form the outer loop, so "order" counts runs as all modes at the first size, then
         // all modes at the next.
         foreach ((int w, int h) in sizes)
            foreach (string mode in modes)
            {
               RenderTexture target = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
               shotCamera.targetTexture = HdrCapture.For(target);
               List<double> build = new(), gpu = new(), cpu = new();
               JObject run = new()
               {
                  ["order"] = runs.Count, ["size"] = $"{w}x{h}", ["mode"] = mode
               };
               string code = LapseBase(mode);
               // The capture happens on frame 45. The loop runs 135 frames: 45 idle frames before
               // the capture and 89 after it.
               int frame = 45;
               double renderCall = 0, callbackMs = 0, readbackMs = 0;
               int callbackFrame = -1, asked = -1;
               bool done = false;
               for (int i = 0; i < frame + 90; i++)
               {
                  double before = Time.realtimeSinceStartupAsDouble;
                  if (i == frame)
                  {
                     // For "fix" modes, Schedule and ApplyLapseSettings come before the render and
                     // RestoreLapseSettings right after it, so the settings last for that single
                     // render.
                     if (code == "fix")
                     {
                        Torlavex.World.ShotCamera.Schedule();
                        ApplyLapseSettings(mode, run);
                     }
                     // Every mode except "update" renders after the end of the frame; "update"
                     // renders in the middle of the frame.
                     if (code != "update")
                        yield return new WaitForEndOfFrame();
                     Stopwatch call = Stopwatch.StartNew();
                     if (code == "fix")
                     {
                        Torlavex.World.ShotCamera.Render(shotCamera);
                        RestoreLapseSettings();
                     }
                     else if (code == "swap")
                     {
                        // Swapping the MainCamera tag makes Camera.main resolve to the shot camera
                        // while it renders; the tags and the enabled flag are put back at once.
                        main.tag = "Untagged";
                        shotCamera.tag = "MainCamera";
                        shotCamera.enabled = true;
                        Torlavex.World.Surroundings.QueueAll();
                        shotCamera.Render();
                        shotCamera.enabled = false;
                        shotCamera.tag = "Untagged";
                        main.tag = "MainCamera";
                     }
                     else
                        shotCamera.Render();
                     // Fix modes may carry '/', which is replaced with '_' in the readback name.
                     string readbackName = $"second-{mode.Replace('/', '_')}-{w}x{h}";
                     Stopwatch requested = Stopwatch.StartNew();
                     // Runs when the readback completes, which is usually some frames later. It
                     // records the elapsed time and frame and sets done, which ends the wait loop
                     // below.
                     void Landed(AsyncGPUReadbackRequest request)
                     {
                        callbackMs = requested.Elapsed.TotalMilliseconds;
                        callbackFrame = Time.frameCount;
                        if (request.hasError)
                           Debug.LogWarning($"Time-lapse test: readback {readbackName} failed.");
                        readbackMs = requested.Elapsed.TotalMilliseconds;
                        done = true;
                     }
                     AsyncGPUReadback.Request(target, 0, TextureFormat.RGBA32, Landed);
                     // renderCall also includes the time spent issuing the readback request.
                     renderCall = call.Elapsed.TotalMilliseconds;
                     asked = Time.frameCount;
                  }
                  yield return null;
                  // Wall time of each loop pass. At i == 45 this includes the end-of-frame wait
                  // and the render, so build[45] is the frame that holds the capture.
                  build.Add((Time.realtimeSinceStartupAsDouble - before) * 1000);
                  FrameTimingManager.CaptureFrameTimings();
                  // Timings are added only when available, so the gpu and cpu lists can be shorter
                  // than build and are not aligned to it by index.
                  if (FrameTimingManager.GetLatestTimings(1, timings) > 0)
                  {
                     gpu.Add(timings[0].gpuFrameTime);
                     cpu.Add(timings[0].cpuMainThreadFrameTime);
                  }
               }
               // Waits up to 10 s for the callback. If it never arrives, callbackFrame stays -1
               // and readbackFrames comes out negative.
               float waitUntil = Time.realtimeSinceStartup + 10f;
               while (!done && Time.realtimeSinceStartup < waitUntil)
                  yield return null;
               // idle holds frames 0–44. busy skips the capture frame and the two after it, so it
               // holds frames 48–134, which is 87 values.
               List<double> idle = build.Take(frame).ToList(), busy = build.Skip(frame + 3).ToList();
               lock (run)
               {
                  run["renderCallMs"] = renderCall;
                  run["readbackMs"] = readbackMs;
                  run["readbackCopyMs"] = callbackMs;
                  run["readbackFrames"] = callbackFrame - asked;
                  run["renderFrameMs"] = build[frame];
                  // Holds frames 46–49, rounded to two decimals.
                  run["nextFramesMs"] = new JArray(build.Skip(frame + 1).Take(4).Select(v => Math.Round(v, 2)));
                  run["beforeMedianMs"] = LapseMedian(idle);
                  run["beforeMaxMs"] = idle.Max();
                  run["afterMedianMs"] = LapseMedian(busy);
                  run["afterMaxMs"] = busy.Max();
                  // 33.3 ms is the length of one frame at 30 frames per second.
                  run["framesOver33"] = build.Count(v => v > 33.3);
                  run["framesOver33Before"] = idle.Count(v => v > 33.3);
                  // Needs at least 48 GPU samples so that the window of samples 44–48 exists.
                  if (gpu.Count > frame + 2)
                  {
                     run["gpuBeforeMedianMs"] = LapseMedian(gpu.Take(frame).ToList());
                     run["gpuAroundRenderMs"] = new JArray(gpu.Skip(frame - 1).Take(5).Select(v => Math.Round(v, 2)));
                     run["mainAroundRenderMs"] = new JArray(cpu.Skip(frame - 1).Take(5).Select(v => Math.Round(v, 2)));
                  }
               }
               Debug.Log($"Time-lapse test: {run.ToString(Formatting.None)}");
               runs.Add(run);
               // The camera is detached before the temporary texture is released, so it never
               // points at a freed target.
               shotCamera.targetTexture = null;
               RenderTexture.ReleaseTemporary(target);
               yield return new WaitForSecondsRealtime(1f);
            }
         report["runs"] = runs;

         (int W, int H) = sizes[0];
         // Reference capture at the first size through the "fix" path. LapseDrawn is read before
         // and after, and the pixels are read before the texture is released.
         RenderTexture drawnTarget = RenderTexture.GetTemporary(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
         shotCamera.targetTexture = HdrCapture.For(drawnTarget);
         Torlavex.World.ShotCamera.Schedule();
         yield return new WaitForEndOfFrame();
         Torlavex.World.ShotCamera.Render(shotCamera);
         (long, long, int[]) drawn = LapseDrawn();
         byte[] drawnPixels = LapsePixels(drawnTarget);
         shotCamera.targetTexture = null;
         RenderTexture.ReleaseTemporary(drawnTarget);
         // Puts the main camera at the shot pose and waits 8 s, so the main camera's pictures show
         // the same view as the reference.
         View(shot);
         yield return new WaitForSecondsRealtime(8f);

         JArray pictures = new();
         foreach ((int w, int h) in sizes)
         {
            RenderTexture target = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D picture = new(w, h, TextureFormat.RGBA32, false);
            main.targetTexture = HdrCapture.For(target);
            // Four full renders at the end of the frame, queuing surroundings and vegetation each
            // time, before the target is read.
            for (int i = 0; i < 4; i++)
            {
               yield return new WaitForEndOfFrame();
               Torlavex.World.Surroundings.QueueAll();
               VegetationRenderer.QueueAll(main);
               main.Render();
            }
            // The check is done only for the first size, and only once even if that size is listed
            // twice.
            if (w == W && h == H && !report.ContainsKey("check"))
               report["check"] = LapseCheck(drawn, LapseDrawn(), drawnPixels, LapsePixels(target), w, h);
            // ReadPixels copies from RenderTexture.active, so the target is made active just for
            // the copy.
            RenderTexture.active = target;
            picture.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            picture.Apply();
            RenderTexture.active = null;
            main.targetTexture = null;
            byte[] jpeg = picture.EncodeToJPG(90);
            File.WriteAllBytes(Path.Combine(output, $"main-{w}x{h}.jpg"), jpeg);
            pictures.Add(new JObject
            {
               ["size"] = $"{w}x{h}",
               ["jpegBytes"] = jpeg.Length,
               ["eye"] = main.transform.position.ToString("F1")
            });
            Object.Destroy(picture);
            RenderTexture.ReleaseTemporary(target);
            yield return null;
         }
         report["main"] = pictures;
         foreach (Task task in pending)
            task.Wait(10000);
         // The second camera is destroyed only after all captures are done.
         Object.Destroy(shotCamera.gameObject);
         File.WriteAllText(Path.Combine(output, "timelapse.json"), report.ToString());
         Debug.Log($"Time-lapse test: done, {output}/timelapse.json");
         // On a device run, Finish is given the report's file name, and the app quits only after
         // Finish completes.
         if (DeviceRun.Active)
            yield return DeviceRun.Finish(bootstrap, output, "timelapse.json");
         yield return new WaitForSecondsRealtime(1f);
         Application.Quit(0);
      }
   }
}
