/*
 * Plays one then-and-now session as a player would and checks the result. It waits for the site to
 * load and sets the window and layout. It then clears the site's photos and arrives twice: the
 * first arrival must only save a photo, and the second must open the view, sweep it, drag it and
 * close it on a tap. If the tutorial is still unwon, it is finished so that the win photo and view
 * can be checked, and then the photo store limits are checked. Timed is separate: it runs one
 * motion action while a collector coroutine fills frame lists, then adds one JSON row to the
 * caller's segments array.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.Ground;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
	// Drives a running game like a player and checks what the view shows and how its frames go.
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		private IEnumerator ThenNowTest()
		{
			// Touch play is on when a touch layout is requested on the command line or the game
			// runs on a mobile platform.
			playTouch = LaunchArguments.Value("-touchLayout") != null || Application.isMobilePlatform;

			// Added devices stand in for the player's mouse and keyboard.
			mouse = InputSystem.AddDevice<Mouse>();
			keyboard = InputSystem.AddDevice<Keyboard>();

			// The wait uses real time, so a paused or scaled game clock cannot stretch it past 90
			// seconds.
			var deadline = Time.realtimeSinceStartup + 90f;
			while ((bootstrap.View?.World == null || bootstrap.Interface == null)
				&& Time.realtimeSinceStartup < deadline) yield return null;
			Check(bootstrap.Interface != null && bootstrap.View?.World != null,
				"the site and its interface loaded");
			// Without an interface every later step would fail, so the run ends here, and Finish
			// is still called.
			if (bootstrap.Interface == null)
			{
				Finish();
				yield break;
			}
			var siteId = bootstrap.siteId;
			// The label defaults to "desktop"; with a simulated device it becomes that device's
			// name.
			var layout = LaunchArguments.Value("-touchLayout") ?? "desktop";
			var shots = CaptureDirectory;
			var device = InterfaceLayout.Simulated;
			// Without a simulated device, "tablet" forces the tablet layout and any other value
			// forces the phone layout.
			if (device.HasValue) yield return WindowOfDevice(device.Value);
			else
			{
				var simulated = LaunchArguments.Value("-touchLayout");
				if (simulated != null)
					InterfaceLayout.Force(simulated == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
			}
			// Relayout runs after the layout is chosen, and the ten frames let the panel settle
			// before its scale is logged.
			Relayout();
			if (device.HasValue) layout = device.Value.Name;
			yield return Frames(10);
			Debug.Log(string.Format("SelfTest: then and now, {0} at {1}×{2}, interface scale {3:0.00}, layout {4}.",
				layout, Screen.width, Screen.height, bootstrap.Interface.Panel.scale, InterfaceLayout.Current));
			var expected = LaunchArguments.Value("-touchLayout");
			// The lowercased layout name must equal the argument: "tablet" with Kind.Tablet
			// passes, while a value like "foo" forces Phone and fails.
			if (expected != null) Check(InterfaceLayout.Current.ToString().ToLowerInvariant() == expected,
				string.Format("the {0} layout shows ({1})", expected, InterfaceLayout.Current));

			var candidates = LaunchArguments.Value("-thenNowCandidates");
			// Candidate mode replaces the rest of the test and finishes on its own.
			if (candidates != null) { yield return ThenNowCandidates(candidates, shots); Finish(); yield break; }
			Debug.Log("SelfTest: then and now, mode: "
				+ (ThenNow.Enabled ? "on, the whole feature (-thenNow on)" : "off, as every player plays (no -thenNow on)") + ".");
			if (!ThenNow.Enabled) { yield return ThenNowOff(siteId, CaptureShot, Relayout); Finish(); yield break; }
			Check(ThenNow.PhotoSpot(siteId) != null,
				siteId + " has a photo spot (StreamingAssets/Torlavex/Spots/" + siteId + ".json)");

			// A clean photo directory, as a player without the feature's first save
			// would have, then the first arrival.
			ThenNowPhotos.Forget(siteId);
			// With no director there can be no travel, so nothing after this can run.
			var director = bootstrap.Director;
			Check(director != null, "the game director runs (travel)");
			if (director == null) { Finish(); yield break; }
			yield return Arrival("first arrival");
			var meta = ThenNowPhotos.ReadMeta(siteId);
			var first = ThenNowPhotos.Photos(siteId).FirstOrDefault(f => f.Name == "first.jpg");
			Check(meta != null && first != null, "the first arrival saved first.jpg and photo.json (" + ThenNow.LastResult + ")");
			// A first photo must be more than 50,000 bytes and at most 600,000 bytes.
			if (first != null)
				Check(first.Length > 50000 && first.Length <= 600000,
					string.Format("the first photo has {0:N0} bytes (more than 50,000, at most {1:N0})", first.Length, 600000));
			yield return Frames(20);
			Check(!bootstrap.Interface.ThenNowOpen, "no view opens at the first arrival");
			// Later checks compare against the recorded photo, so they stop without its metadata.
			if (meta == null) { Finish(); yield break; }

			// A later arrival opens the view on the recorded photo.
			yield return Arrival("later arrival");
			// The panel the player sees is the bootstrap's own.
			var hud = bootstrap.Interface;
			// The view gets up to five seconds to open after landing.
			yield return WaitFor(() => hud.ThenNowOpen, 5f);
			Check(hud.ThenNowOpen, "the view opens after a later arrival's landing");
			if (hud.ThenNowOpen)
			{
				yield return Frames(2);
				// The split starts all the way on "then", the recorded photo,
				// and then sweeps to the middle.
				var then = hud.ThenNowSplitForTest;
				// The split is read before this capture and the sweep wait, so it shows the
				// opening position.
				yield return CaptureShot("arrival-1-then");
				yield return WaitFor(() => hud.ThenNowReadyForTest, 5f);
				// The split counts as centred within 0.01: 0.495 passes and 0.48 fails.
				Check(then > 0.9f && Mathf.Abs(hud.ThenNowSplitForTest - 0.5f) < 0.01f,
					string.Format("the view opens on \"then\" ({0:0.00}) and sweeps to the middle ({1:0.00})", then, hud.ThenNowSplitForTest));
				yield return CaptureShot("arrival-2-middle");
				// A drag moves the split, the handle follows the input.
				yield return ThenNowDrag(hud, 0.2f, "left");
				yield return CaptureShot("arrival-3-left");
				yield return ThenNowDrag(hud, 0.75f, "right");
				yield return CaptureShot("arrival-4-right");
				// A tap closes the view.
				var center = PanelCenter(hud.ThenNowFrameForTest);
				// The tap lands on the centre of the view's frame.
				yield return Click(center);
				yield return Frames(4);
				Check(!hud.ThenNowOpen, "a tap closes the view");
			}

			// The site, finished: the win's photo is taken behind the view, which
			// opens before the win dialog.
			var controller = bootstrap.Controller;
			var tutorial = controller.Tutorial;
			// A tutorial that is already won is skipped, because its win would not fire again.
			if (tutorial != null && !tutorial.Won)
			{
				yield return WaitFor(() => tutorial.IsSoldera, 10f);
				// If the Soldera step does not appear within ten seconds, the yard is planted first.
				if (!tutorial.IsSoldera) yield return ThenNowPlantYard();
				// If Soldera has not won by then, finish the site the way the step hotkeys do.
				var current = controller.Tutorial;
				// The tutorial is read again because the controller may now hold a new one; the
				// dev action jumps it to its last step.
				if (current == null || !current.Won)
					controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = tutorial.StepCount });
				// The view gets up to twenty seconds to open after the win.
				yield return WaitFor(() => hud.ThenNowOpen, 20f);
				Check(hud.ThenNowOpen, "the view opens at the win (" + ThenNow.LastResult + ")");
				if (hud.ThenNowOpen)
				{
					yield return Frames(2);
					yield return CaptureShot("win-1-then");
					// The win's photo is taken behind the view, then both halves
					// are recorded and the handle has slid to the middle.
					yield return WaitFor(() => hud.ThenNowReadyForTest, 10f);
					Check(hud.ThenNowReadyForTest, "the win's photo now is taken behind the view and the view sweeps to the middle");
					yield return CaptureShot("win-2-middle");
					// The win photo's name is "win-", the escaped tutorial id, eight digits, a
					// dash, six digits and ".jpg".
					var win = ThenNowPhotos.Photos(siteId).FirstOrDefault(f => Regex.IsMatch(
						f.Name, "^win-" + Regex.Escape(tutorial.Id) + @"-\d{8}-\d{6}\.jpg$"));
					Check(win != null && win.Length <= 600000,
						string.Format("the win saved {0} ({1:N0} bytes; {2})", ThenNowPhotos.WinName(tutorial.Id), win?.Length ?? 0, ThenNow.LastResult));
					// The escape key closes the view.
					yield return Press(Key.Escape);
					yield return Frames(4);
					Check(!hud.ThenNowOpen, "Esc closes the view");
					// The win dialog must become the top dialog within five seconds after the view
					// closes.
					yield return WaitFor(() => hud.TopDialogForTest?.ClassListContains("tutorial-win-dialog") == true, 5f);
					Check(hud.TopDialogForTest?.ClassListContains("tutorial-win-dialog") == true, "the win dialog follows the view");
					yield return CaptureShot("win-3-dialog");
				}
			}
			// The store: at most three photos a site and 12 MB however long the player has played.
			var kept = ThenNowPhotos.Photos(siteId);
			// A site may keep at most three photos and 1,600,000 bytes; all sites together may
			// keep 12,000,000 bytes.
			Check(kept.Count <= 3 && kept.Sum(f => f.Length) <= 1600000,
				string.Format("{0} keeps {1} photos, {2:N0} bytes (at most {3} and {4:N0})", siteId, kept.Count, kept.Sum(f => f.Length), 3, 1600000));
			Check(ThenNowPhotos.TotalBytes() <= 12000000, string.Format("all photos take {0:N0} bytes (at most {1:N0})", ThenNowPhotos.TotalBytes(), 12000000));
			foreach (var f in kept) Debug.Log(string.Format("SelfTest: then and now, {0}/{1}: {2:N0} bytes.", siteId, f.Name, f.Length));
			// Copies of the kept photos go beside the captures.
			if (shots != null)
			{
				Directory.CreateDirectory(shots);
				// Each copy overwrites any earlier copy with the same layout and photo name.
				foreach (var f in kept) f.CopyTo(Path.Combine(shots, "thennow-" + layout + "-photo-" + f.Name), true);
			}
			Finish();

			// The test's own helpers.
			// Scales the panel to the layout chosen.
			void Relayout()
			{
				if (InterfaceLayout.Simulated is { } shape) bootstrap.Interface.Panel.scale = Screen.width / shape.Width;
				else if (playTouch) bootstrap.Interface.Panel.scale = Screen.width / TouchPoints(InterfaceLayout.Current == InterfaceLayout.Kind.Tablet);
				bootstrap.Interface.ForceRefresh();
			}
			IEnumerator CaptureShot(string name)
			{
				if (shots != null) yield return SaveWindow("thennow-" + layout + "-" + name);
			}
			// Rises to the globe and travels back to the site, until it has landed.
			IEnumerator Arrival(string what)
			{
				director.ReturnToGlobe();
				yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Globe && !director.Traveling, 60f);
				director.Enter(siteId);
				yield return WaitFor(() => director.Current == Torlavex.Globe.GameDirector.Mode.Site && !director.Traveling && !director.Cover.Active, 120f);
				Check(director.Current == Torlavex.Globe.GameDirector.Mode.Site && !director.Traveling, $"the {what} lands on {siteId}");
				yield return Frames(10);
			}
		}

		// Plays one motion segment's action while its frames are collected,
		// then files the segment's row.
		private IEnumerator Timed(string name, IEnumerator action, JArray segments)
		{
			var spikes = new JArray();
			var devFrames = new JArray();
			StartDevRecorders();
			// The row holds one value per motion phase, in the order of the phase names.
			var row = new double[motionPhases.Names.Count];
			// The phase of the panels' repaint.
			var repaint = motionPhases.Names.ToList().IndexOf("PostLateUpdate.UIElementsRepaintPanels");
			var markers = PerfMarker.All;
			// The gen-0 collection count at the start lets the collector count collections during
			// the segment.
			var collections = GC.CollectionCount(0);
			// Traces of each frame's work, the time outside it and the managed heap's growth.
			JArray workTrace = new JArray(), outsideTrace = new JArray(), allocTrace = new JArray();
			var lastTotal = GC.GetTotalMemory(false);
			var frames = new List<double>();
			var gpu = new List<double>();
			var bakedInSpikes = 0;
			var bakeFrames = 0;
			var timings = new FrameTiming[1];
			var baked = GroundClipmap.TilesBaked;
			var running = true;

			// Frames collect while the action runs; slow frames that also baked
			// a tile are counted apart.
			var collecting = StartCoroutine(CollectFrames());
			yield return action;
			running = false;
			// One more frame lets the action's last frame be collected before the collector is
			// stopped.
			yield return null;
			StopCoroutine(collecting);
			var ms = new JArray(frames.Select(f => Math.Round(f, 2)));
			// Sorting makes index Count/2 the median and the last index the maximum: with five
			// samples, the median is index 2.
			gpu.Sort();
			var result = new JObject
			{
				["segment"] = name, ["frames"] = frames.Count,
				["worstMs"] = Math.Round(frames.DefaultIfEmpty(0).Max(), 1),
				["over25"] = frames.Count(f => f > 25), ["over20"] = frames.Count(f => f > 20),
				["gpuP50"] = gpu.Count > 0 ? Math.Round(gpu[gpu.Count / 2], 2) : 0,
				["gpuMax"] = gpu.Count > 0 ? Math.Round(gpu[gpu.Count - 1], 2) : 0,
				["bakeFrames"] = bakeFrames, ["spikesWhileBaking"] = bakedInSpikes,
				["spikes"] = spikes, ["devFrames"] = devFrames, ["frameMs"] = ms,
				["heapGrowthKB"] = allocTrace, ["workMs"] = workTrace, ["outsideMs"] = outsideTrace,
			};
			// The row goes into the caller's array, so every segment of a run ends up in one list.
			segments.Add(result);
			Debug.Log("SelfTest: motion segment " + result.ToString(Newtonsoft.Json.Formatting.None));

			// Each frame while the action runs: its time, work, heap growth and GPU time; a slow
			// frame also gets its phases and markers, and whether it baked a ground tile.
			IEnumerator CollectFrames()
			{
				yield return null;
				while (running)
				{
					var (ms, outside) = motionPhases.TakeLastFrame(row);
					frames.Add(ms);
					workTrace.Add(Math.Round(motionPhases.Work(row), 2));
					outsideTrace.Add(Math.Round(outside, 2));
					var total = GC.GetTotalMemory(false);
					allocTrace.Add(Math.Round((total - lastTotal) / 1024.0, 1));
					lastTotal = total;
					FrameTimingManager.CaptureFrameTimings();
					if (FrameTimingManager.GetLatestTimings(1, timings) > 0) gpu.Add(timings[0].gpuFrameTime);
					var bakedNow = GroundClipmap.TilesBaked != baked;
					baked = GroundClipmap.TilesBaked;
					if (bakedNow) bakeFrames++;
					if (ms > 25)
					{
						if (bakedNow) bakedInSpikes++;
						spikes.Add(new JObject
						{
							["frame"] = frames.Count - 1, ["ms"] = Math.Round(ms, 1), ["baked"] = bakedNow,
							["repaintMs"] = repaint >= 0 ? Math.Round(row[repaint], 2) : 0,
							["phases"] = motionPhases.SlowestOfLastFrame(4, 1d),
							["markers"] = string.Join(", ", markers.Where(m => m.LastFrameMs >= 0.5).OrderByDescending(m => m.LastFrameMs).Take(6).Select(m => $"{m.Name} {m.LastFrameMs:0.0}")),
							["collections"] = GC.CollectionCount(0) - collections,
						});
						if (devRecorders != null) devFrames.Add(DevFrame(frames.Count - 1, ms, bakedNow ? "a ground tile baked" : "slow"));
					}
					yield return null;
				}
			}
		}
	}
}
