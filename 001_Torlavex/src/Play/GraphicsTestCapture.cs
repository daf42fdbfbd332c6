/*
 * Drives a graphics test capture run from launch arguments and reports an exit code. Attach adds
 * the component, and Start runs the Run coroutine once. Run waits, with deadlines, for the site's
 * world and then the graphics test map, and resolves the chosen test names. It then points the
 * site's camera at an off-screen target and, for each test, shows the view, lets it settle,
 * renders it and saves a PNG. Optional clip frames and frame timings follow each picture. An index
 * and a views.json are written after all tests, and a finally block puts the camera, controller
 * and render state back on every path.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
	/// <summary>A player started with -graphicsTest NAME[,NAME...] or -graphicsTest all opens the graphics
	/// test map and shows each chosen test. It saves a picture of each one, then writes an index and the
	/// views' geometry beside the pictures. CI launches it with WORLD_DEBUG=1, so that the server has the
	/// developer tools.</summary>
	public sealed class GraphicsTestCapture : MonoBehaviour
	{
		SiteBootstrap bootstrap;

		/// <summary>Adds the capture to the site.</summary>
		public static void Attach(SiteBootstrap bootstrap)
		{
			bootstrap.gameObject.AddComponent<GraphicsTestCapture>().bootstrap = bootstrap;
		}

		public static bool Requested => LaunchArguments.Value("-graphicsTest") != null;

		System.Collections.IEnumerator Start()
		{
			// The pictures go to the folder -graphicsTestOut names, or to the default output folder.
			var output = ShotRecord.PictureFolder("-graphicsTestOut") ?? LaunchArguments.OutputFolder("graphics-tests");
			// Starts at 1, so a Run that ends without calling result, for example through an
			// exception, still reports failure.
			var code = 1;
			yield return Run(bootstrap, output, Screen.width, Screen.height, result => code = result);
			Debug.Log($"Graphics tests: done with exit code {code}; the pictures are in {output}.");
			Application.Quit(code);
		}

		/// <summary>Waits for the world and opens the graphics test map, then captures each chosen test at
		/// the given size. It reports 0 when every picture was saved, 64 for a bad test name and 1
		/// otherwise.</summary>
		public static IEnumerator Run(SiteBootstrap bootstrap, string output, int width, int height, System.Action<int> result)
		{
			var names = LaunchArguments.Value("-graphicsTest");
			Directory.CreateDirectory(output);
			// Every wait is a deadline: an exit code must come back, never a hang CI has to kill from outside.
			var deadline = Time.realtimeSinceStartup + 60f;
			// Waits while there is no world or the site is still building; the deadline turns a
			// stuck server into exit code 1.
			while ((bootstrap.View?.World == null || bootstrap.Building) && Time.realtimeSinceStartup < deadline)
				yield return null;
			if (bootstrap.View?.World == null)
			{
				Debug.LogError($"Graphics tests: no world at {bootstrap.siteId} within 60 s. "
					+ $"-graphicsTest needs a site and a server with the developer tools (WORLD_DEBUG=1). {bootstrap.ConnectionError}");
				result(1); yield break;
			}
			if (LaunchArguments.Has("-orchidTableOnly"))
				BarkSurface.TableOnly = true;
			IGraphicsMap backdrop = bootstrap;
			backdrop.OpenMap(LaunchArguments.Value("-graphicsTestMap"));
			deadline = Time.realtimeSinceStartup + 180f;
			// Waits for the map, or for an answer that it cannot open.
			while (!backdrop.OnMap && (backdrop.Problem == null || backdrop.Busy) && Time.realtimeSinceStartup < deadline)
				yield return null;
			if (!backdrop.OnMap)
			{
				Debug.LogError($"Graphics tests: the graphics test map did not open: "
					+ (backdrop.Problem ?? backdrop.BusyText ?? "no answer within 180 s"));
				result(1); yield break;
			}
			// A map that opened with a problem still takes its pictures; the exit code reports the problem.
			var refused = backdrop.Problem;
			if (refused != null) Debug.LogError($"Graphics tests: {refused}");
			var chosen = new System.Collections.Generic.List<GraphicsTest>();
			// Names are split on commas, trimmed, and empty ones dropped. "all" adds every test,
			// and a name given twice is captured twice.
			foreach (var name in names.Split(',').Select(word => word.Trim()).Where(word => word.Length > 0))
			{
				if (name == "all") { chosen.AddRange(backdrop.Tests); continue; }
				var one = backdrop.Tests.FirstOrDefault(t => t.id == name);
				if (one == null)
				{
					Debug.LogError($"Graphics tests: no test named {name}. The map has: {string.Join(", ", backdrop.Tests.Select(t => t.id))}.");
					// Exit code 64 marks a bad name; nothing has been changed yet, so there is
					// nothing to restore.
					result(64); yield break;
				}
				chosen.Add(one);
			}
			if (chosen.Count == 0) { Debug.LogError("Graphics tests: -graphicsTest names no test. Give NAME[,NAME…] or all."); result(64); yield break; }
			// The captures use the site's own camera at the given size.
			var camera = Camera.main;
			var controller = bootstrap.CameraController;
			if (camera == null || controller == null)
			{
				Debug.LogError("Graphics tests: the site has no camera to capture with.");
				result(1); yield break;
			}
			FixedCanvas.ConfigurePipeline(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset, width);
			var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
			var readback = new Texture2D(width, height, TextureFormat.RGB24, false);
			// The controller is turned off for the captures so that it does not move the camera
			// between placing and rendering, and its earlier state is put back in the finally
			// block.
			var controllerWasEnabled = controller.enabled;
			var saved = 0;
			controller.enabled = false;
			camera.targetTexture = HdrCapture.For(target);
			// Fixed to the capture size, not the window; ResetAspect undoes it.
			camera.aspect = (float)width / height;
			var index = new System.Collections.Generic.List<string>();
			// -graphicsTestClip N saves N frames after each picture. The sun moves (-graphicsTestClipSun on),
			// or the camera walks forward (-graphicsTestClipWalk, metres a frame), or else the camera turns.
			var clipSun = LaunchArguments.Value("-graphicsTestClipSun") == "on";
			// Parsed with the invariant culture, so "0.5" reads the same on every machine; a
			// missing or bad value gives 0, which means no walking.
			var clipWalk = float.TryParse(LaunchArguments.Value("-graphicsTestClipWalk"), NumberStyles.Float, CultureInfo.InvariantCulture, out var walking) ? walking : 0f;
			// Capped at 600 frames a picture; a missing or bad value gives no clip.
			var clipFrames = int.TryParse(LaunchArguments.Value("-graphicsTestClip"), out var frames) ? Mathf.Clamp(frames, 0, 600) : 0;
			var cameras = new JArray();
			try
			{
				var frameTimes = System.Environment.GetCommandLineArgs().Contains("-graphicsTestFrameMs");
				foreach (var test in chosen)
				{
					// Every picture names its subject.
					ShotRecord.SetSubject($"graphics test {test.id}", Subject(test, bootstrap), test.camera.metres,
						test.subjectHidden, false, null, GraphicsTests.Point(test, bootstrap.GroundY));
					bootstrap.ShowGraphicsTest(test, false);
					yield return PlayerCapture.SettleView(camera);
					// Everything still queued is drawn before the picture is taken.
					Surroundings.QueueAll();
					VegetationRenderer.QueueAll();
					camera.Render();
					// ReadPixels reads from the active render texture, so the target must be made
					// active first.
					RenderTexture.active = target;
					readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
					readback.Apply();
					File.WriteAllBytes(Path.Combine(output, $"{test.id}.png"), readback.EncodeToPNG());
					index.Add($"{test.id}.png: {test.title} · {GraphicsTests.Conditions(test)}. Look: {test.look}");
					cameras.Add(PlayerCapture.ViewRecord(test.id, camera, width, height, bootstrap));
					Debug.Log($"Captured {test.id}: {test.look}");
					Debug.Log($"Shade light at {test.id}: {SiteLighting.ShadeLightReport()}");
					saved++;
					if (clipFrames > 0)
					{
						// A fixed 60 frames a second makes each clip frame advance time by the
						// same step, whatever the real frame time; it is set back to 0 afterwards.
						Time.captureFramerate = 60;
						try
						{
							for (var frame = 0; frame < clipFrames; frame++)
							{
								// The hour moves by (frame + 1) × 0.5 / 1500, so 600 frames move
								// the sun by 0.2 h. Turning moves 0.04° a frame about world up,
								// 24° over 600 frames.
								if (clipSun) bootstrap.Lighting.SetHour(test.hour + (frame + 1) * (0.5f / 1500f));
								else if (clipWalk != 0f)
									camera.transform.position += Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized * clipWalk;
								else camera.transform.Rotate(0f, 0.04f, 0f, Space.World);
								yield return null;
								camera.Render();
								RenderTexture.active = target;
								readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
								readback.Apply();
								File.WriteAllBytes(Path.Combine(output, $"{test.id}-clip-{frame:000}.jpg"),
									readback.EncodeToJPG(97));
							}
						}
						finally { Time.captureFramerate = 0; }
					}
					yield return null;
					// With -graphicsTestFrameMs: the GPU and main thread time of the test's view.
					if (frameTimes)
					{
						var timings = new UnityEngine.FrameTiming[24];
						// 48 frames are stepped, but only the latest 24 timings are read and
						// averaged.
						for (var frame = 0; frame < 48; frame++)
						{
							// A camera the frame does not draw is drawn by hand.
							if (!camera.enabled) camera.Render();
							FrameTimingManager.CaptureFrameTimings();
							yield return null;
						}
						// The count read can be smaller than 24, or 0 where the device gives no
						// timings, so the averages divide by that count.
						var read = (int)FrameTimingManager.GetLatestTimings((uint)timings.Length, timings);
						double gpu = 0, cpu = 0;
						for (var i = 0; i < read; i++) { gpu += timings[i].gpuFrameTime; cpu += timings[i].cpuMainThreadFrameTime; }
						Debug.Log(read > 0
							? $"Graphics test frame time {test.id}: GPU {(gpu / read):0.00} ms, main thread {(cpu / read):0.00} ms a frame, " +
							  $"over {read} frames (camera {(camera.enabled ? "drawn by the frame" : "drawn once by hand")})."
							: $"Graphics test frame time {test.id}: this device gives no frame timings.");
					}
				}
				// Written only after every test has been captured, so the index and views.json
				// list only completed runs.
				File.WriteAllLines(Path.Combine(output, "graphics-tests.txt"), index);
				// The geometry of every view and the ground heights, beside the pictures.
				File.WriteAllText(Path.Combine(output, "views.json"), new JObject
				{
					["views"] = cameras,
					["ground"] = PlayerCapture.GroundHeights(bootstrap),
				}.ToString());
			}
			finally
			{
				ShotRecord.ClearSubject();
				RenderTexture.active = null;
				camera.targetTexture = null;
				camera.ResetAspect();
				FixedCanvas.RestoreCamera(camera);
				// In batch mode the render scale set for capture is left in place.
				if (!Application.isBatchMode) SiteBootstrap.ApplyUsualRenderScale();
				Destroy(target); Destroy(readback);
				controller.enabled = controllerWasEnabled;
				if (saved < chosen.Count)
				{
					Debug.LogError($"Graphics tests: saved {saved} of {chosen.Count} pictures; the log above says why.");
				}
			}
			// 0 only when every chosen picture was saved and the map opened without a problem.
			result(saved >= chosen.Count && refused == null ? 0 : 1);
		}

		/// <summary>The places of a graphics test's subjects and animals in Unity coordinates, on the
		/// ground at each point.</summary>
		static System.Collections.Generic.List<UnityEngine.Vector3> Subject(GraphicsTest test, SiteBootstrap bootstrap)
			=> (test.subjects ?? new System.Collections.Generic.List<GraphicsTest.SubjectPlace>())
				.Select(place => (x: place.x, z: place.z))
				.Concat((test.animals?.goats ?? new System.Collections.Generic.List<GraphicsTest.AnimalPlace>())
					.Concat(test.animals?.chickens ?? new System.Collections.Generic.List<GraphicsTest.AnimalPlace>())
					.Select(place => (x: place.x, z: place.z)))
				.Select(place => SiteFrame.ToUnity(place.x, bootstrap.GroundY(place.x, place.z), place.z))
				.ToList();
	}
}
