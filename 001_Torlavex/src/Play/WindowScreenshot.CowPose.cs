/*
 * Stages one cow through a fixed sequence of poses and records photos and gait measurements. It
 * waits for the site bootstrap, freezes the lighting hour and picks a cow. It then drives the cow
 * by placing a CowReviewPose in Herd.Review, while a CowPoseRig places the camera, settles, shoots
 * and samples. Every walking phase samples, reports into the rig's log and then stops. The run
 * ends by measuring other animals through OtherWalkSlip, writing the log as a JSON array and
 * quitting.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play {
	public sealed partial class WindowScreenshot : MonoBehaviour {
		/// <summary>
		/// Снимает позы коровы: стоит, пасётся, идёт двумя шагами, поворачивает, ложится и встаёт.
		/// Кадры и замеры пишутся в папку cow-poses (cow-poses.json), после чего запуск завершается.
		/// Если коровы нет за 60 с, меряются только другие звери.
		/// </summary>
		private IEnumerator CowPoseCapture(string folder) {
			CowPoseScene rig = new CowPoseScene();
			rig.output = Path.Combine(folder, "cow-poses");
			Directory.CreateDirectory(rig.output);
			rig.bootstrap = GetComponent<SiteBootstrap>();
			// Waits up to 60 s of real time, so a paused or slowed game clock cannot stall the
			// wait; after the timeout only the interface and controller are required.
			float deadline = Time.realtimeSinceStartup + 60f;
			while ((rig.bootstrap?.Interface == null || rig.bootstrap.View?.World == null
				|| rig.bootstrap.CameraController == null || rig.bootstrap.Controller == null)
				&& Time.realtimeSinceStartup < deadline)
				yield return null;
			if (rig.bootstrap?.Interface == null || rig.bootstrap.Controller == null) {
				Debug.LogError("Cow pose capture: the site has no interface or controller.");
				Application.Quit(2);
				yield break;
			}
			rig.hud = rig.bootstrap.Interface;
			SiteController controller = rig.bootstrap.Controller;
			SiteCameraController cameraController = rig.bootstrap.CameraController;
			rig.view = rig.bootstrap.View;
			SiteController.HideHover = true;
			SiteLighting siteLighting = rig.bootstrap.Lighting;
			if (siteLighting != null) {
				siteLighting.advanceTime = false;
				// Only the first comma-separated value of -windowHours is used, and it defaults to
				// 10. If that value does not parse, the lighting keeps its current hour.
				if (float.TryParse((Argument("-windowHours") ?? "10").Split(',')[0],
					NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
					siteLighting.hour = hour;
				siteLighting.Apply();
			}
			rig.id = null;
			rig.root = null;
			// Cows are taken breed by breed, in the order CowBreed lists them.
			int PickOrder(string id) => (int)CowLook.Breed(GoatLook.Hash(id));
			deadline = Time.realtimeSinceStartup + 60f;
			while (rig.root == null && Time.realtimeSinceStartup < deadline) {
				// Sorting by id first keeps the choice repeatable: LINQ's OrderBy is stable, so
				// cows that tie in PickOrder keep their ordinal id order.
				var list = rig.view.Cows.Where(
					c => c.Item2 != null && c.Item2.activeInHierarchy
					).OrderBy(c => c.Item1, System.StringComparer.Ordinal)
					.ToList();
				if (list.Count > 0) {
					(string, GameObject) picked = list.OrderBy(c => PickOrder(c.Item1)
						).Select(c => (c.Item1, c.Item2)
						).First();
					rig.id = picked.Item1;
					rig.root = picked.Item2;
				}
				else
					yield return new WaitForSecondsRealtime(0.25f);
			}
			if (rig.root == null) {
				Debug.Log(
					"Cow pose capture: no cow within 60 s (the cows graze on ʻŌhiʻa Lani: WINDOW_SITE=ohia-lani); measuring Bridge and a goat only."
					);
				List<string> lines = new List<string>();
				yield return OtherWalkSlip(rig.view, controller, lines);
				File.WriteAllText(
					Path.Combine(rig.output, "cow-poses.json"),
					"[\n" + string.Join(",\n", lines) + "\n]\n");
				// Exits with 0 only if at least one measured line contains "meanCm", and with 2
				// otherwise.
				Application.Quit(lines.Any(line => line.Contains(
					"meanCm"
					)) ? 0 : 2);
				yield break;
			}
			var cowBreed = CowLook.Breed(GoatLook.Hash(rig.id));
			Debug.Log($"Cow pose capture: {rig.id} ({cowBreed}) at {rig.root.transform.position}.");
			(float mapX, float mapY) mapPoint = SiteFrame.FromUnity(rig.root.transform.position);
			float mapX = mapPoint.Item1;
			float mapY = mapPoint.Item2;
			rig.script = new CowReviewPose() {
				id = rig.id,
				start = new Vector2(mapX, mapY),
				activity = "stand"
			};
			// The pose script is installed before the cow is selected. The one-frame yield lets
			// the selection apply before follow mode is toggled.
			Herd.Review = rig.script;
			controller.SelectAnimal(rig.id);
			yield return null;

			controller.ToggleFollow();
			// The camera controller stays off for all scripted shots and is turned back on only
			// after the last photo.
			cameraController.enabled = false;
			rig.log = new List<string>();
			rig.lookOutward = Vector3.right;
			rig.lookDistance = 7f;
			rig.lookHeight = 1.2f;
			rig.samples = new List<(float, (Vector3, float)[])>();
			yield return rig.Hold(2f);
			rig.Aim("side", 7f, 1.2f);
			yield return rig.Hold(2.5f);
			yield return rig.Shot("stand-side.jpg");
			rig.Aim("quarter", 6.5f, 1.4f);
			yield return rig.Hold(CarryToleranceDb);
			yield return rig.Shot("stand-quarter.jpg");

			rig.script.activity = "graze";
			rig.Aim("side", 7f, 1.2f);
			yield return rig.Hold(3f);
			yield return rig.Shot("graze-side.jpg");

			var gaits = new (float Speed, string Activity)[] {
				(1f, "walk"),
				(0.7f, "walk-slow")
			};
			// Both gaits use the "walk" activity and differ only in speed. The gait string just
			// labels the samples, the report and the stop photo.
			for (int i = 0; i < gaits.Length; i++) {
				float speed = gaits[i].Speed;
				string gait = gaits[i].Activity;
				rig.script.activity = "walk";
				rig.script.velocity = rig.Heading() * speed;
				rig.Aim("side", 7f, 1.2f);
				// The first, unlabelled sample is a warm-up at the new speed. Clearing afterwards
				// means the report covers only the labelled 4 s window.
				yield return rig.Record(CarryToleranceDb, null, 0f);
				rig.samples.Clear();
				yield return rig.Record(4f, gait, 0.15f);
				rig.Report(gait, speed);
				rig.script.velocity = Vector2.zero;
				rig.script.activity = "stand";
				yield return rig.Record(2.5f, null, 0f);
				rig.Report(gait + "-stop", 0f);
				yield return rig.Shot(gait + "-stop-side.jpg");
			}

			// The heading is measured from the map Y axis: a forward of (0,1) gives 0, so the aim
			// of heading plus a quarter turn asks for a 90° turn.
			float heading = Mathf.Atan2(rig.Heading().x, rig.Heading().y);
			rig.script.aim = heading + 1.5707964f;
			yield return rig.Record(4f, "turn", 0.5f);
			rig.Report("turn", 0f);
			rig.script.aim = null;
			rig.Aim("side", 7f, 1.3f);
			yield return rig.Hold(1f);

			rig.script.activity = "lie";
			// The lying phase is given 60 s, so the cow stays down through every lying photo.
			rig.script.activityUntil = rig.Now() + 60000d;
			yield return rig.Record(8f, "lie-down", 0.5f);
			yield return rig.Hold(2f);
			yield return rig.Shot("lie-side.jpg");
			rig.Aim("quarter", 6f, 1.6f);
			yield return rig.Hold(CarryToleranceDb);
			yield return rig.Shot("lie-quarter.jpg");
			rig.Aim("front", 6f, 1.3f);
			yield return rig.Hold(CarryToleranceDb);
			yield return rig.Shot("lie-front.jpg");
			rig.Aim("back", 6f, 1.6f);
			yield return rig.Hold(CarryToleranceDb);
			yield return rig.Shot("lie-back.jpg");
			rig.Aim("side", 7f, 1.3f);
			yield return rig.Hold(CarryToleranceDb);

			// Shortening the deadline to 5 s ahead starts the get-up. The sampler is stepped by
			// hand so that the switch to grazing happens on the first frame at or after that
			// deadline, and only once.
			rig.script.activityUntil = rig.Now() + 5000d;
			IEnumerator getUp = rig.Record(10f, "get-up", 0.5f);
			bool grazing = false;
			while (getUp.MoveNext()) {
				if (!grazing && rig.Now() >= rig.script.activityUntil) {
					rig.script.activity = "graze";
					grazing = true;
				}
				yield return getUp.Current;
			}
			yield return rig.Shot("after-side.jpg");

			// Camera control, follow and the review script are released before the other animals
			// are measured, so the cow returns to normal behaviour.
			cameraController.enabled = true;
			controller.StopFollow();
			Herd.Review = null;
			yield return OtherWalkSlip(rig.view, controller, rig.log);
			// Each log entry is already a JSON object, so joining them with commas inside brackets
			// forms the array.
			File.WriteAllText(
				Path.Combine(rig.output, "cow-poses.json"),
				"[\n" + string.Join(",\n", rig.log) + "\n]\n");
			Debug.Log($"Cow pose capture: {rig.log.Count} entries in {rig.output}.");
			Application.Quit(0);
		}
	}
}
