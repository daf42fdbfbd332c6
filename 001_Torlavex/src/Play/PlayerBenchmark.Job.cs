/*
 * A coroutine that benchmarks one site job and writes the result to job-benchmark.json. It waits
 * for a live site and checks the verb. It then freezes frame pacing and lighting, picks the
 * non-ocean cells nearest a focus point, and can time selecting them. Next it idles for 10
 * seconds, optionally pointing at the verb's button, and then starts the job and watches it for
 * the configured seconds. The nested Await coroutine writes into the same result object, shot log
 * and camera as the outer method, so each phase's figures end up in one report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;

namespace Torlavex.Play
{
	/// <summary>
	/// Runs a job over a known site and reports what it cost.
	/// `-benchmarkJobSelect` also reports what selecting the workset costs.
	/// </summary>
	public sealed partial class PlayerBenchmark : MonoBehaviour
	{
		/// <param name="output">Directory the report is written to.</param>
		System.Collections.IEnumerator JobRun(string output)
		{
			var jobVerb = ActionJobs.ParseVerb(JobVerbArgument);
			// Defaults to 150 cells and 40 seconds; the seconds use the invariant culture, so
			// "2.5" parses the same on every locale.
			var hexes = int.TryParse(Argument("-benchmarkJobHexes"), out var count) ? count : 150;
			var seconds = float.TryParse(Argument("-benchmarkJobSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duration)
				? duration
				: 40f;
			var result = new JObject
			{
				["build"] = Torlavex.BuildInfo.Id,
				["device"] = SystemInfo.graphicsDeviceName,
				["development"] = UnityEngine.Debug.isDebugBuild,
				["verb"] = JobVerbArgument,
			};
			var controller = bootstrap.Controller;
			var timeout = Time.realtimeSinceStartup + 60f;

			// Polls once per frame for up to 60 real seconds; timing out does not fail here, and
			// the check below decides.
			while (controller?.Session == null || !controller.Session.Connected || controller.World == null)
			{
				if (Time.realtimeSinceStartup >= timeout) break;
				yield return null;
			}
			var knownVerb = jobVerb == JobVerb.Collect || jobVerb == JobVerb.Raze || jobVerb == JobVerb.Fertilize;
			// On failure the report holds only the header fields and the error, and the player
			// quits with exit code 2 rather than 0.
			if (!knownVerb || controller?.World == null)
			{
				result["error"] = jobVerb == null ? "Unknown -benchmarkJob verb (collect, raze or fertilize)." : "No connected site.";
				File.WriteAllText(Path.Combine(output, "job-benchmark.json"), result.ToString());
				Application.Quit(2);
				yield break;
			}
			// Let the site settle before measuring.
			yield return new WaitForSecondsRealtime(4f);

			// Turning off vsync and the frame cap keeps frame times from being clamped to the
			// display rate.
			QualitySettings.vSyncCount = 0;
			Application.targetFrameRate = -1;
			// Fixed lighting with the clock stopped.
			var lighting = bootstrap.Lighting;
			if (lighting != null)
			{
				// Stopping the clock and applying a fixed hour gives every run the same light.
				lighting.advanceTime = false;
				lighting.hour = 10.5f;
				lighting.Apply();
			}
			var jobSite = bootstrap.Site;
			var at = Argument("-benchmarkJobAt")?.Split(',');
			// "-benchmarkJobAt 12.5,-3" gives focus (12.5, -3), with y carrying z; a missing or
			// malformed value falls back to DensestPoint.
			var focus = at != null && at.Length == 2 && float.TryParse(at[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fx) && float.TryParse(at[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fz)
				? new Vector2(fx, fz)
				: DensestPoint(controller.World, jobSite);
			var hotFirst = ActionJobs.OrderByDistance(jobSite.cells.Where(c => c.plantable), focus.x, focus.y);
			// If the site has fewer non-ocean cells than requested, the workset is smaller, and
			// "hexes" records the real count.
			var workset = hotFirst.Take(hexes).ToList();
			var center = new Vector2(workset.Average(c => c.x), workset.Average(c => c.z));
			result["hexes"] = workset.Count;
			result["center"] = new JArray(Math.Round(center.x, 1), Math.Round(center.y, 1));
			result["plants"] = PlantCount(controller.World);
			var camera = bootstrap.CameraController;
			// Reorders the workset around its own centroid, not the focus, and these indices are
			// what StartJob receives.
			var ordered = ActionJobs.OrderByDistance(workset, center.x, center.y).Select(c => c.index).ToList();
			var world = controller.World;

			var phaseStart = 0f;
			PerfMarker.Timing = true;
			var phaseTimer = PhaseTimer.Install(true);
			// Per-frame GC probes, held for the rest of the run.
			using (var gcAllocated = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame"))
			using (var gcCount = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Collect Count"))
			{
				var shots = Array.IndexOf(LaunchArguments.All, "-benchmarkJobShots") >= 0;
				var shotLog = new JArray();
				// Flags count when they appear anywhere in LaunchArguments.All.
				var select = Array.IndexOf(LaunchArguments.All, "-benchmarkJobSelect") >= 0;
				result["selected"] = select;
				var phases = new JObject();
				if (select)
				{
					var st = Stopwatch.StartNew();
					controller.ApplySelection(workset.Select(c => c.index).ToList(), SiteController.SelectOp.Replace, true);
					// Both select timings read one stopwatch, so selectFirstFrameMs includes
					// selectCallMs plus the next frame.
					result["selectCallMs"] = Math.Round(st.Elapsed.TotalMilliseconds, 1);
					yield return null;
					result["selectFirstFrameMs"] = Math.Round(st.Elapsed.TotalMilliseconds, 1);
					result["selectedHexes"] = controller.Selection.Count;
					var frames = new JArray();
					// Records four more frames, keeping only markers above 1 ms, with the
					// "Torlavex." prefix removed.
					for (int f = 0; f < 4; f++)
					{
						yield return null;
						var frame = new JObject();
						foreach (var m in PerfMarker.All)
							if (m.LastFrameMs > 1d) frame[m.Name.Replace("Torlavex.", "")] = Math.Round(m.LastFrameMs, 1);
						frames.Add(frame);
					}
					result["selectFrames"] = frames;
				}

				// `-benchmarkJobPoint` points at the verb's button for the idle stretch.
				var pointed = Array.IndexOf(LaunchArguments.All, "-benchmarkJobPoint") >= 0;
				result["pointed"] = pointed;
				// Only the three known verbs reach here, and anything other than Collect or
				// Fertilize maps to Raze.
				var pointVerb = jobVerb == JobVerb.Collect ? Verb.Collect : jobVerb == JobVerb.Fertilize ? Verb.Fertilize : Verb.Raze;
				if (pointed) controller.PointVerb(pointVerb);
				// Unity runs the nested enumerator to completion before this method resumes.
				yield return Await("idle", 10f, phases);
				if (pointed) controller.PointVerb(null);

				var q = new JobOptions { CollectFilter = controller.CollectFilter, RazeFilter = controller.RazeFilter };
				var items = new ItemCheck();
				// Subscribing before StartJob means items completed during the start call are
				// counted too; both outcomes unsubscribe below.
				controller.Jobs.ItemCompleted += items.Completed;
				// -benchmarkJobItemMs 100 turns the speed preference on for this run.
				var itemPinned = Argument("-benchmarkJobItemMs") == "100";
				bool itemPref = ActionSpeed.Preference;
				if (itemPinned) ActionSpeed.Preference = true;
				var startTime = Stopwatch.StartNew();
				var handle = controller.StartJob(jobVerb.Value, ordered, q, false);
				result["startCallMs"] = Math.Round(startTime.Elapsed.TotalMilliseconds, 1);
				yield return null;
				result["startFirstFrameMs"] = Math.Round(startTime.Elapsed.TotalMilliseconds, 1);
				// A null handle reports zeros instead of failing.
				result["itemMs"] = handle?.Times.ItemMs ?? 0;
				result["jobItems"] = handle?.Total ?? 0;
				result["jobRecordBytes"] = handle?.Record.ToString(Formatting.None).Length ?? 0;
				ActionSpeed.Preference = itemPref;
				if (handle == null)
				{
					result["error"] = "The job did not start: " + controller.Jobs.LastProblem;
				}
				else
				{
					yield return Await("job", seconds, phases, items);
				}
				controller.Jobs.ItemCompleted -= items.Completed;
				// Jobs are cancelled only when one actually started.
				if (handle != null) controller.CancelJobs(jobVerb.Value);

				result["phases"] = phases;
				if (shots) result["shots"] = shotLog;
				PerfMarker.Timing = false;
				phaseTimer.Uninstall();

				File.WriteAllText(Path.Combine(output, "job-benchmark.json"), result.ToString());
				UnityEngine.Debug.Log("Job benchmark: " + result.ToString(Formatting.None));
				// The report is written already; hold the final view briefly before quitting.
				yield return new WaitForSecondsRealtime(2f);
				// This normal exit uses the default exit code.
				Application.Quit();

				// Runs for limit seconds of wall time unless the session drops. In that case it
				// records the problem and returns early, skipping the item and slowest-frame
				// figures. The phases parameter is the same object as the outer one.
				System.Collections.IEnumerator Await(string label, float limit, JObject phases, ItemCheck itemCheck = null)
				{
					var timer = Stopwatch.StartNew();
					float nextShot = 0f;
					float slowest = 0f;
					// One sample is always taken on entry. With shots on, the first loop pass
					// samples again because nextShot starts at 0, and after that it samples about
					// once per second.
					SampleShot();
					while (timer.Elapsed.TotalSeconds < limit)
					{
						var net = controller?.Session;
						if (!(net != null && net.Connected && controller.World != null))
						{
							result["session"] = controller.Jobs.LastProblem ?? "lost";
							yield break;
						}
						if (shots && timer.Elapsed.TotalSeconds >= nextShot)
						{
							SampleShot();
							nextShot = (float)timer.Elapsed.TotalSeconds + 1f;
						}
						yield return null;
					}
					if (itemCheck != null)
					{
						result["itemDeadlineMs"] = itemCheck.Deadline;
						result["itemJitterMs"] = itemCheck.Worst;
						result["itemSustainedMs"] = itemCheck.HalfSecondWorst;
					}
					// Both phases write the same key, so the job phase's value replaces the idle
					// one.
					if (shots) phases["slowestFrameMs"] = Math.Round(slowest, 1);

					// Where the view ray from p along f comes down to the given height; false when it never does.
					static bool TryAnchor(Vector3 p, Vector3 f, float height, out Vector3 anchor)
					{
						anchor = p;
						if (f.y >= -0.001f || p.y <= height) return false;
						anchor = p + f * ((height - p.y) / f.y);
						return true;
					}

					// Camera view state.
					void SampleShot()
					{
						if (camera != null)
						{
							var p = camera.transform.position;
							var f = camera.transform.forward;
							// Ground height under the camera plus clearance; terrainY subtracts
							// the clearance back out.
							var (px, pz) = SiteFrame.FromUnity(p);
							float overTerrain = bootstrap.GroundY(px, pz) + CameraControl.EyeLevel.MinClearance;
							float clear = float.NaN;
							// If no anchor is found, clear stays NaN.
							if (TryAnchor(p, f, overTerrain, out var anchor))
							{
								var d = new UnityEngine.Vector2(anchor.x - p.x, anchor.z - p.z);
								// Elevation in degrees from the camera to the raised terrain
								// height over the horizontal distance to the anchor. For example,
								// a height 10 above the camera at a distance of 10 gives 45.
								clear = Mathf.Rad2Deg * Mathf.Atan2(overTerrain - p.y, d.magnitude);
							}
							shotLog.Add(new JObject
							{
								["t"] = Math.Round(timer.Elapsed.TotalSeconds, 1),
								["frameMs"] = Math.Round(Time.unscaledDeltaTime * 1000f, 1),
								["pitch"] = Math.Round(camera.Pitch, 1),
								["upCos"] = Math.Round(camera.transform.up.y, 2),
								["camY"] = Math.Round(p.y, 1),
								["terrainY"] = Math.Round(overTerrain - CameraControl.EyeLevel.MinClearance, 1),
								["clear"] = Math.Round(clear, 1),
							});
							// The slowest frame counts only sampled frames, not every frame of the
							// phase.
							if ((Time.unscaledDeltaTime * 1000f) > slowest) slowest = Time.unscaledDeltaTime * 1000f;
						}
					}
				}
			}
		}
	}
}
