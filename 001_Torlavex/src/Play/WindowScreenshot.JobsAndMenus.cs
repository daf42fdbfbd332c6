/*
 * Drives two unattended capture runs that wait for a connected site, pose the scene, save
 * screenshots or menu probes into a subfolder, write a log.txt there and quit with an exit code.
 * JobsCapture runs planting, then fencing, then razing, each in turn. Each step reuses earlier
 * results: the planting targets and their centre also set the raze scope, and the snapped focus
 * sets the fence search. JobsScene carries the output path, controller, log, targets and fence
 * start through the run. MenusCapture hands MenuSizingProbe a screenshot callback and turns the
 * measured size pairs into SAME or DIFF lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using static Torlavex.World.SiteData;
using UnityEngine;

namespace Torlavex.Play;

public sealed partial class WindowScreenshot : MonoBehaviour {
	IEnumerator JobsCapture(string folder) {
		var scene = new JobsScene();
		scene.output = Path.Combine(folder, "jobs");
		Directory.CreateDirectory(scene.output);
		scene.bootstrap = GetComponent<SiteBootstrap>();
		var deadline = Time.realtimeSinceStartup + 90f;
		scene.controller = null;
		// Polls once per frame for up to 90 s of real time, which ignores time scale, until the
		// session is connected, the world holds a seedBank object and the interface exists.
		while (Time.realtimeSinceStartup < deadline) {
			scene.controller = scene.bootstrap != null ? scene.bootstrap.GetComponent<SiteController>() : null;
			var session = scene.controller?.Session;
			if (session != null && session.Connected && scene.controller.World?["seedBank"] is JObject && scene.bootstrap.Interface != null) {
				break;
			}
			yield return null;
		}
		// After a timeout the run goes on only with a world, a connected session and a camera
		// controller.
		if (scene.controller?.World == null || scene.controller.Session is not { Connected: true } || scene.bootstrap.CameraController == null) {
			Debug.LogError("Jobs capture: no connected site.");
			Application.Quit(2);
			yield break;
		}
		scene.log = new List<string>();
		scene.camera = scene.bootstrap.CameraController;
		scene.site = scene.bootstrap.Site;
		var lighting = scene.bootstrap.Lighting;
		if (lighting != null) {
			lighting.advanceTime = false;
			lighting.hour = 10.5f;
			lighting.Apply();
		}
		var focusText = Argument("-captureFocus")?.Split(',');
		// Expects "-captureFocus x,z" read in invariant culture, so "-12.5,4" gives (-12.5, 4). A
		// missing value, a third part or a bad number falls back to the built-in point.
		var focus = focusText != null && focusText.Length == 2 && float.TryParse(focusText[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var fx) && float.TryParse(focusText[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fz)
			? new Vector2(fx, fz)
			: new Vector2(-13.28f, 3.39f);
		// Takes the first pouch species other than pao and ilima. If the pouch is absent or holds
		// no other species, it uses koaia.
		var species = ((scene.controller.World["seedBank"] as JObject)?["pouch"] as JArray)
			?.OfType<JObject>().Select(slot => (string)slot["species"])
			.FirstOrDefault(s => s != null && s != "pao" && s != "ilima") ?? "koaia";
		// Grants 40 seeds of that species, then waits 2 s before selecting it.
		scene.controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 40 });
		yield return new WaitForSecondsRealtime(2f);
		scene.controller.SetSpecies(species);
		// The job's area: the hexes nearest the focus that a plant click would take.
		var near = ActionJobs.OrderByDistance(scene.site.cells.Where(scene.IsBare), focus.x, focus.y);
		// The focus moves onto the nearest usable cell that would take planting. If there is none,
		// the parsed point stays.
		var picked = near.FirstOrDefault(scene.IsClearAround);
		if (picked != null) {
			focus = new Vector2(picked.x, picked.z);
		}
		scene.log.Add($"focus {focus.x:0.0},{focus.y:0.0}");
		var candidates = ActionJobs.OrderByDistance(
				scene.site.cells.Where(cell => SoilValue.BarePlantable(cell) && cell.pasture == null), focus.x, focus.y)
			.Take(60).Select(cell => cell.index).ToList();
		// The same dry run the click uses.
		scene.targets = scene.controller.Jobs.DryRun(candidates, 0, species, "random", scene.controller.World, 10);
		// Average throws on an empty sequence, so the run stops with an exception if the dry run
		// picks no cells.
		var picture = scene.targets.Select(scene.CellOf).ToList();
		var center = new Vector2(picture.Average(c => c.x), picture.Average(c => c.z));
		scene.Frame(center.x, center.y, 34f, 0.72f, -1.2f);
		yield return new WaitForSecondsRealtime(2f);
		yield return scene.Shot("00-before", "the planting area before the job");
		// 1: plant start: the chip lit, the first bars, a STOP.
		var plantJob = scene.controller.StartJob(JobVerb.Plant, scene.targets, new JobOptions { Species = species });
		if (plantJob == null) {
			Debug.LogError($"Jobs capture: the planting job did not start: {scene.controller.Jobs.LastProblem}");
			Application.Quit(3);
			yield break;
		}
		yield return scene.Shot("01-plant-start", "10-hex planting job, the frame of the click: lit pouch card and chip, first bar");
		// Captures are set by job-time milestones handed to WaitUntil, not by fixed waits, so
		// frames match job progress.
		yield return scene.WaitUntil(plantJob, 1400);
		yield return scene.Shot("02-plant-1s", "item 1 in progress, item 0 planted");
		yield return scene.WaitUntil(plantJob, 3600);
		yield return scene.Shot("03-plant-3s", "3 planted, item 3 in progress");
		yield return scene.WaitUntil(plantJob, 5500);
		// 2: cancel halfway.
		scene.controller.CancelJobs(JobVerb.Plant);
		yield return scene.Shot("04-plant-cancelled", "cancelled halfway: 5 of 10 planted, the light is off, no bar");
		yield return new WaitForSecondsRealtime(3f);
		yield return scene.Shot("05-plant-after", "3 s later: the authority's world, still 5 plants");
		// A fence run from the start nearest a point 20 m off the focus.
		scene.start = ActionJobs.OrderByDistance(scene.site.cells.Where(scene.IsFreeBare), focus.x + 20f, focus.y + 20f).First();
		// Averages the positive distances to the start's neighbours and uses 7 if there are none.
		// For example, 6.8, 7.2 and 0 give 7.0.
		scene.spacing = scene.start.neighbors.Select(scene.DistanceOf).Where(d => d > 0f).DefaultIfEmpty(7f).Average();
		var removedCanopy = (scene.controller.World["removedCanopyIds"] as JArray)?.Select(id => (string)id).ToHashSet()
			?? new HashSet<string>();
		List<string> fence = null;
		var routesTried = 0;
		// Tries up to 3000 usable cells, nearest the start first. A route is kept only if it has
		// no problem, exactly 31 cells (30 segments) and only clear cells.
		foreach (var target in scene.site.cells.Where(scene.IsBare).OrderBy(scene.RingError).Take(3000)) {
			routesTried++;
			var route = SiteRules.FenceRoute(scene.start, target, scene.site, scene.controller.Locator,
				WorldCells.Of(scene.controller.World), removedCanopy);
			var cells = route.Item1;
			if (route.Item2 != null || cells.Count != 31 || !cells.All(scene.IsNotTarget)) {
				continue;
			}
			fence = cells;
			break;
		}
		// Written before the null check so the failure log also records how many routes were
		// tried.
		scene.log.Add($"fence start {scene.start.index}, spacing {scene.spacing:0.00} m, {routesTried} routes tried");
		if (fence == null) {
			Debug.LogError("Jobs capture: no clear 31-hex fence route near the focus.");
			File.WriteAllLines(Path.Combine(scene.output, "log.txt"), scene.log);
			Application.Quit(4);
			yield break;
		}
		var fenceLeft = scene.site.CellsByIndex[fence[0]];
		var fenceRight = scene.site.CellsByIndex[fence[^1]];
		var fenceCenter = new Vector2((fenceLeft.x + fenceRight.x) / 2f, (fenceLeft.z + fenceRight.z) / 2f);
		// The far view scales with spacing. With 7 m that is 30 × 7 × 1.1 = 231.
		scene.Frame(fenceCenter.x, fenceCenter.y, 30f * scene.spacing * 1.1f, OwlLean, -1.2f);
		scene.controller.SetTool(Tool.Fence);
		yield return new WaitForSecondsRealtime(CarryToleranceDb);
		// 3: fence start: the Fence button lit, the chip, the first bar.
		var fenceJob = scene.controller.StartJob(JobVerb.Fence, fence);
		if (fenceJob == null) {
			Debug.LogError($"Jobs capture: the fence job did not start: {scene.controller.Jobs.LastProblem}");
			Application.Quit(5);
			yield break;
		}
		yield return scene.WaitUntil(fenceJob, 600);
		yield return scene.Shot("10-fence-start", "30-segment fence job: lit Fence button and chip, the first bar");
		yield return scene.WaitUntil(fenceJob, 8500);
		yield return scene.Shot("11-fence-8s", "8 segments built, one bar over segment 8 (far view)");
		// Near view of the same job: the bar keeps its size on screen.
		var item = fenceJob.ActiveItem(scene.controller.ServerNowMs) is var active && active.HasValue
			? active.Value.Item1 : 8;
		var window = scene.controller.Jobs.ItemPoint(fenceJob, item + 1)
			?? (fenceCenter.x, fenceCenter.y);
		scene.Frame((float)window.Item1, (float)window.Item2, 28f, 0.42f, -1.2f);
		yield return scene.WaitUntil(fenceJob, 9600);
		yield return scene.Shot("12-fence-near", "near view of the same job: the bar keeps its size on screen");
		// Goes back to the same far view as before the close-up.
		scene.Frame(fenceCenter.x, fenceCenter.y, 30f * scene.spacing * 1.1f, OwlLean, -1.2f);
		yield return scene.WaitUntil(fenceJob, 15500);
		yield return scene.Shot("13-fence-15s", "15 segments, halfway");
		// 4: cancel halfway: the bar gone, the Fence button dark, the authority's world unchanged.
		scene.controller.CancelJobs(JobVerb.Fence);
		yield return scene.Shot("14-fence-cancelled", "cancelled halfway: 15 segments stay, no more bars, the light is off");
		yield return new WaitForSecondsRealtime(3f);
		yield return scene.Shot("15-fence-after", "3 s later: the authority's world, still 15 segments");
		// 5: raze: the filter on the panel (default Only invasive), the confirm on the 14 hexes.
		scene.controller.SetTool(Tool.Raze);
		// Adds the four canopy cells without pasture or infrastructure nearest the planting centre
		// to the ten planting targets, giving the 14-hex scope.
		var cooked = ActionJobs.OrderByDistance(
				scene.site.cells.Where(cell => cell.canopies is { Count: >0 } && cell.pasture == null && cell.infrastructure is not { Count: >0 }),
				center.x, center.y)
			.Take(4);
		var scope = picture.Concat(cooked).ToList();
		scene.controller.RequestRaze(scope, center);
		scene.Frame(center.x, center.y, 60f, 0.7f, -1.2f);
		yield return new WaitForSecondsRealtime(CarryToleranceDb);
		yield return scene.Shot("20-raze-confirm-invasive", "Raze on 14 hexes with the default filter, Only invasive: razes the kiawe, keeps the natives");
		scene.controller.SetRazeFilter("all");
		yield return new WaitForSecondsRealtime(1f);
		yield return scene.Shot("21-raze-confirm-all", "the same hexes with the filter All");
		// The filter goes back to invasive before confirming, so the job uses the default filter
		// shown in the first frame.
		scene.controller.SetRazeFilter("invasive");
		yield return new WaitForSecondsRealtime(1f);
		scene.controller.ConfirmRazeJob(false);
		// Takes the newest running raze job. If none started, its capture is skipped and the run
		// still ends with exit code 0.
		var razeJob = scene.controller.Jobs.Running.LastOrDefault(j => j.Verb == JobVerb.Raze);
		if (razeJob != null) {
			yield return scene.WaitUntil(razeJob, 1500);
			yield return scene.Shot("22-raze-job", $"OK: a raze job of {razeJob.Total} hexes with the filter, red bars");
			scene.controller.CancelJobs(JobVerb.Raze);
		}
		File.WriteAllLines(Path.Combine(scene.output, "log.txt"), scene.log);
		Application.Quit(0);
	}

	IEnumerator MenusCapture(string folder) {
		var scene = new HudScene();
		scene.output = Path.Combine(folder, "menus");
		Directory.CreateDirectory(scene.output);
		var bootstrap = GetComponent<SiteBootstrap>();
		var deadline = Time.realtimeSinceStartup + 90f;
		SiteController controller = null;
		while (Time.realtimeSinceStartup < deadline) {
			controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
			var session = controller?.Session;
			if (session != null && session.Connected && controller.World?["seedBank"] is JObject && bootstrap.Interface != null) {
				break;
			}
			yield return null;
		}
		// The world, the connection and the interface are checked again after the wait.
		if (controller?.World == null || controller.Session is not { Connected: true } || bootstrap.Interface == null) {
			Debug.LogError("Menus capture: no connected site.");
			Application.Quit(2);
			yield break;
		}
		var lighting = bootstrap.Lighting;
		if (lighting != null) {
			lighting.advanceTime = false;
			lighting.hour = 10.5f;
			lighting.Apply();
		}
		scene.hud = bootstrap.Interface;
		var pairs = new List<MenuSizingProbe.Pair>();
		// The probe fills pairs and calls scene.Shot for its screenshots. It runs to
		// completion before any line is logged.
		yield return MenuSizingProbe.Run(scene.hud, controller, bootstrap, pairs, scene.Shot);
		var log = new List<string>();
		foreach (var pair in pairs) {
			// Sizes within 0.5 count as equal. For example, Child 120.3 and Of 120.6 differ by
			// 0.3, so the line reads SAME.
			var line = $"{(Mathf.Abs(pair.Child - pair.Of) <= 0.5f ? "SAME" : "DIFF")} {pair}";
			log.Add(line);
			Debug.Log($"Menus capture: {line}");
		}
		File.WriteAllLines(Path.Combine(scene.output, "log.txt"), log);
		Application.Quit(0);
	}
}
