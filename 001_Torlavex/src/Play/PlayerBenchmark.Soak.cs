/*
 * Runs a timed soak benchmark as a coroutine. It reads the run length, window interval, vsync and
 * frame-rate options from the command line, waits for the world, frames one camera view, and can
 * fill and open the debug message channel. It then samples every frame, adding wall time,
 * FrameTimingManager CPU and GPU times, GC allocation, phase timings and PerfMarker timings to
 * per-window accumulators. Each finished window becomes one JSON row, which is appended to
 * soak.jsonl straight away. When the run ends, the header and all rows go into soak.json and the
 * player quits.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;
using Torlavex.Live;

namespace Torlavex.Play
{
	public sealed partial class PlayerBenchmark : MonoBehaviour
	{
		/// <summary>
		/// output is a directory, and both report files are created inside it.
		/// </summary>
		private IEnumerator SoakRun(string output)
		{
			// Invariant culture makes "600.5" parse the same under any locale; a missing or
			// unparsable value falls back to 600 seconds.
			float soakSeconds = float.TryParse(SoakArgument, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var soak) ? soak : 600f;
			float interval = float.TryParse(Argument("-benchmarkSoakInterval"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var soakInterval) ? soakInterval : 60f;
			int vsync = int.TryParse(Argument("-benchmarkSoakVsync"), out var soakVsync) ? soakVsync : 1;
			// the soak holds the first view named in -benchmarkViews, mid by default
			string viewName = Argument("-benchmarkViews")?.Split(',')[0] ?? "mid";
			var run = new JObject
			{
				["build"] = Torlavex.BuildInfo.Id,
				["device"] = SystemInfo.graphicsDeviceName,
				["development"] = Debug.isDebugBuild,
				["seconds"] = soakSeconds,
				["interval"] = interval,
				["vsyncCount"] = vsync,
				["view"] = viewName
			};
			// wait up to 30 seconds for the world to arrive before framing the camera
			float worldDeadline = Time.realtimeSinceStartup + 30f;
			while (bootstrap.View?.World == null && Time.realtimeSinceStartup < worldDeadline) yield return null;
			// This 3 second settle also runs when the 30 second deadline passed without a world,
			// so the site check below decides whether the run goes on.
			yield return new WaitForSecondsRealtime(3f);
			// yield break ends the coroutine here without writing any report or quitting the
			// player.
			if (!AutomationSiteCheck.Require(bootstrap, "the soak benchmark")) yield break;
			QualitySettings.vSyncCount = vsync;
			// -1 removes the frame cap, so vSyncCount alone paces frames unless -benchmarkSoakFps
			// overrides it below.
			Application.targetFrameRate = -1;
			// a positive -benchmarkSoakFps sets the soak frame rate, and the rate is in the report
			if (int.TryParse(Argument("-benchmarkSoakFps"), out var soakFps) && soakFps > 0)
			{
				// vSyncCount must be 0, because Unity ignores targetFrameRate while vsync is on.
				QualitySettings.vSyncCount = 0;
				Application.targetFrameRate = soakFps;
				run["fps"] = soakFps;
			}
			// When no view matches, FirstOrDefault gives the default tuple with a null name, and
			// the next line then falls back to the first view.
			var (name, cx, cz, yaw, pitch, vTarget) = Views().FirstOrDefault(v => v.Item1 == viewName);
			if (name == null) (name, cx, cz, yaw, pitch, vTarget) = Views().First();
			// The camera target sits 4 units above the ground height at (cx, cz).
			bootstrap.CameraController.Frame(SiteFrame.ToUnity(cx, bootstrap.GroundY(cx, cz) + 4f, cz), yaw, pitch, vTarget);
			// -benchmarkSoakMessages fills the debug channel before the run
			if (int.TryParse(Argument("-benchmarkSoakMessages"), out var soakMessages) && soakMessages > 0 && bootstrap.Controller is { } soakController)
			{
				soakController.Messages.AddRepeated("Goats ate your plants. A closed fence can protect new growth.", "debug", soakMessages);
				run["messagesAdded"] = soakMessages;
			}
			// -benchmarkSoakOpen debug opens the debug message log during the run
			var soakOpens = Argument("-benchmarkSoakOpen")?.Split(',') ?? new string[0];
			if (bootstrap.Interface is { } soakInterface)
			{
				// "history" only logs an error, and the other entries are still handled; when
				// Interface is null, nothing is opened at all.
				if (soakOpens.Contains("history")) Debug.LogError("-benchmarkSoakOpen history: the status message history is gone (October 30, 2026); give debug.");
				if (soakOpens.Contains("debug")) soakInterface.OpenDebugMessages();
			}
			// The report records the requested list even when nothing could be opened.
			run["open"] = string.Join(",", soakOpens);
			yield return new WaitForSecondsRealtime(1.5f);
			PerfMarker.Timing = true;
			// record the bytes allocated in each frame, not just the GC passes
			var phases = PhaseTimer.Install(true, null);
			// The recorder starts before the try, so the finally block below always disposes it.
			var gcAllocated = Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Memory, "GC Allocated In Frame");
			try
			{
			// the timings of the latest captured frame are read back every frame
			var timingBuffer = new FrameTiming[1];
			var markers = PerfMarker.All;
			var timingsPath = Path.Combine(output, "soak.jsonl");
			// Truncating the file first keeps rows from an earlier run out of this report.
			File.WriteAllText(timingsPath, "");
			var rows = new JArray();
			var snapshotTimes = SoakSnapshotTimes();
			double soakStarted = Time.realtimeSinceStartupAsDouble;
			// One buffer is reused for every frame, and TakeLastFrame overwrites it each time.
			var phaseRow = new double[phases.Names.Count];
			// Elapsed time is checked only between windows, so the last window always runs its
			// full interval; with 600 s and a 70 s interval, 9 rows are written and the run ends
			// near 630 s.
			while (Time.realtimeSinceStartupAsDouble - soakStarted < soakSeconds)
			{
				var frameMs = new System.Collections.Generic.List<double>();
				var cpuMain = new System.Collections.Generic.List<double>();
				var cpuRender = new System.Collections.Generic.List<double>();
				var gpu = new System.Collections.Generic.List<double>();
				var markerSums = new double[markers.Count];
				var markerMax = new double[markers.Count];
				var phaseSums = new double[phases.Names.Count];
				double gcAllocatedMb = 0;
				var worst = new System.Collections.Generic.List<(double frameMs, JObject detail)>();
				// A collection of any generation also counts as generation 0, so the later
				// differences count all collections made during the window.
				int gcAtStart = System.GC.CollectionCount(0);
				double windowStart = Time.realtimeSinceStartupAsDouble;
				while (Time.realtimeSinceStartupAsDouble - windowStart < interval)
				{
					double frameStart = Time.realtimeSinceStartupAsDouble;
					yield return null;
					// The time is taken across the yield, so it is the full wall time from one
					// coroutine resume to the next.
					frameMs.Add((Time.realtimeSinceStartupAsDouble - frameStart) * 1000.0);
					// Capture must come before GetLatestTimings, and only positive values are
					// kept, so frames without data do not pull the summaries down.
					FrameTimingManager.CaptureFrameTimings();
					if (FrameTimingManager.GetLatestTimings(1, timingBuffer) > 0)
					{
						if (timingBuffer[0].cpuMainThreadFrameTime > 0) cpuMain.Add(timingBuffer[0].cpuMainThreadFrameTime);
						if (timingBuffer[0].cpuRenderThreadFrameTime > 0) cpuRender.Add(timingBuffer[0].cpuRenderThreadFrameTime);
						if (timingBuffer[0].gpuFrameTime > 0) gpu.Add(timingBuffer[0].gpuFrameTime);
					}
					// LastValue is in bytes; the row divides the sum by frames and by 1024 to give
					// KB per frame.
					if (gcAllocated.Valid) gcAllocatedMb += gcAllocated.LastValue;
					phases.TakeLastFrame(phaseRow);
					for (int i = 0; i < phaseRow.Length; i++) phaseSums[i] += phaseRow[i];
					// the marker set can grow mid-run: resize the accumulators so a late-registered marker is sampled rather than read past the arrays
					if (markers.Count != PerfMarker.All.Count)
					{
						markers = PerfMarker.All;
						// Resize keeps the existing sums, and the new slots start at zero.
						System.Array.Resize(ref markerSums, markers.Count);
						System.Array.Resize(ref markerMax, markers.Count);
					}
					for (int i = 0; i < markers.Count; i++)
					{
						markerSums[i] += markers[i].LastFrameMs;
						// markerMax keeps each marker's largest single-frame time in the window.
						markerMax[i] = System.Math.Max(markerMax[i], markers[i].LastFrameMs);
					}
					double frame = frameMs[frameMs.Count - 1];
					// Only frames over 25 ms are candidates, and the three slowest are kept: if
					// the list holds 30, 40 and 50, a 35 ms frame replaces the 30, while a 28 ms
					// frame is skipped.
					if (frame > 25 && (worst.Count < 3 || frame > worst.Min(w => w.frameMs)))
					{
						// gc counts collections since the window started, not in this frame alone.
						var detail = new JObject { ["frameMs"] = System.Math.Round(frame, 1), ["gc"] = System.GC.CollectionCount(0) - gcAtStart };
						var worstMarkers = new JObject();
						// The four markers that cost most in this stall frame are recorded, with
						// the "Torlavex." prefix removed from their names.
						foreach (var i in Enumerable.Range(0, markers.Count).OrderByDescending(i => markers[i].LastFrameMs).Take(4))
							worstMarkers[markers[i].Name.Replace("Torlavex.", "")] = System.Math.Round(markers[i].LastFrameMs, 2);
						detail["markerMs"] = worstMarkers;
						var worstPhases = new JObject();
						foreach (var i in Enumerable.Range(0, phaseRow.Length).OrderByDescending(i => phaseRow[i]).Take(3))
							worstPhases[phases.Names[i]] = System.Math.Round(phaseRow[i], 2);
						detail["phaseMs"] = worstPhases;
						worst.Add((frame, detail));
						if (worst.Count > 3) worst.Remove(worst.OrderBy(w => w.frameMs).First());
					}
				}
				// Marker and phase sums are divided by this count to give per-frame averages.
				int frames = frameMs.Count;
				var frameSum = new JObject();
				foreach (var i in Enumerable.Range(0, markers.Count).OrderByDescending(i => markerSums[i]).Take(16))
					if (markerSums[i] / frames >= 0.005) frameSum[markers[i].Name.Replace("Torlavex.", "")] = System.Math.Round(markerSums[i] / frames, 3);
				var frameMax = new JObject();
				// Of the 12 markers with the highest peaks, only peaks of at least 0.05 ms are
				// kept.
				foreach (var i in Enumerable.Range(0, markers.Count).OrderByDescending(i => markerMax[i]).Take(12))
					if (markerMax[i] >= 0.05) frameMax[markers[i].Name.Replace("Torlavex.", "")] = System.Math.Round(markerMax[i], 2);
				var framePhases = new JObject();
				// Of the 8 largest phases, only those averaging at least 0.02 ms per frame are
				// kept.
				foreach (var i in Enumerable.Range(0, phaseSums.Length).OrderByDescending(i => phaseSums[i]).Take(8))
					if (phaseSums[i] / frames >= 0.02) framePhases[phases.Names[i]] = System.Math.Round(phaseSums[i] / frames, 3);
				var view = bootstrap.View?.World;
				// Memory values are shifted right by 20 to whole MB, and -1 marks a count that
				// could not be read.
				var row = new JObject
				{
					["t"] = System.Math.Round(Time.realtimeSinceStartupAsDouble - soakStarted, 1),
					["frames"] = frames,
					["frameMs"] = Summary(frameMs),
					["over20"] = frameMs.Count(v => v > 20),
					["over33"] = frameMs.Count(v => v > 33),
					["mainThreadMs"] = Summary(cpuMain),
					["renderThreadMs"] = Summary(cpuRender),
					["gpuMs"] = Summary(gpu),
					["gcCollections"] = System.GC.CollectionCount(0) - gcAtStart,
					["gcKBPerFrame"] = System.Math.Round(gcAllocatedMb / System.Math.Max(1, frames) / 1024.0, 1),
					["managedUsedMB"] = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() >> 20,
					["managedHeapMB"] = UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong() >> 20,
					["allocatedMB"] = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() >> 20,
					["reservedMB"] = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() >> 20,
					["graphicsMB"] = UnityEngine.Profiling.Profiler.GetAllocatedMemoryForGraphicsDriver() >> 20,
					["plants"] = view == null ? -1 : PlantCount(view),
					["goats"] = view?["goats"] is JArray goats ? goats.Count : -1,
					["revision"] = (long?)view?["revision"] ?? -1,
					["developerBar"] = bootstrap.Interface?.DeveloperBarShown ?? false,
					["debugMessages"] = bootstrap.Controller?.Messages.ForChannel("debug").Count ?? -1,
					["pestTargetsSeen"] = bootstrap.Controller?.PestNews.TargetsSeen ?? -1,
					["pestTargetsLost"] = bootstrap.Controller?.PestNews.TargetsLost ?? -1,
					["pestMealsMatched"] = bootstrap.Controller?.PestNews.MealsMatched ?? -1,
					["pestMealWalks"] = bootstrap.Controller?.PestNews.MealWalks ?? -1,
					["pestMealPlantsFound"] = bootstrap.Controller?.PestNews.MealPlantsFound ?? -1,
					["markerMs"] = frameSum,
					["markerMaxMs"] = frameMax,
					["phaseMs"] = framePhases,
					["stalls"] = new JArray(worst.OrderByDescending(w => w.frameMs).Select(w => w.detail))
				};
				SoakMemory(row, output, snapshotTimes);
				rows.Add(row);
				// Writing each row as its window ends keeps the finished windows on disk if the
				// player stops early.
				File.AppendAllText(timingsPath, row.ToString(Formatting.None) + "\n");
				Debug.Log("Soak benchmark: " + row.ToString(Formatting.None));
			}
			phases.Uninstall();
			run["rows"] = rows;
			// soak.json holds the run header with every row, indented.
			File.WriteAllText(Path.Combine(output, "soak.json"), run.ToString());
			yield return new WaitForSecondsRealtime(1f);
			// Exit code 0 reports that the soak finished.
			Application.Quit(0);
		}
			finally
			{
				// Releases the recorder both when the loop finishes normally and when it throws.
				gcAllocated.Dispose();
			}
		}
	}
}
