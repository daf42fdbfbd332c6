/*
 * Scripts a whole sea capture as one coroutine, then quits with code 2 on any failed check or 0
 * after writing the readouts. It waits for the site, camera controller and ocean life, hides the
 * UI, pins the hour, and searches for a viewpoint on the lawn with an open line of sight to a
 * mapped whale place. Whale events and ship tracks are forced through OceanLife's static fields,
 * and the local clock is set before each picture. The field is shared, so every later stage must
 * restore what an earlier stage replaced. The stages run in order: the lanai clips, the optional
 * entrance shots, the close whale and ship shots, the overviews, and two timed frame runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Torlavex.World;
using Torlavex.World.Buildings;
using Debug = UnityEngine.Debug;

namespace Torlavex.Play
{
	/// <summary>Takes the ocean pictures into the run's output folder, writes the readouts next to them as ocean.json, and quits.</summary>
	public sealed partial class WindowScreenshot : MonoBehaviour
	{
		IEnumerator OceanCapture (string folder)
		{
			string output = Path.Combine (folder, "ocean");
			Directory.CreateDirectory (output);
			var bootstrap = GetComponent<SiteBootstrap> ();
			// Polls once per frame for up to 90 s of real time; the loop exits either when
			// everything is ready or on timeout, and the two checks below tell an unready ocean
			// from a missing one.
			float armed = Time.realtimeSinceStartup + 90f;
			while ((bootstrap?.Site == null || bootstrap.CameraController == null || OceanLife.Current == null || !OceanLife.Current.IsReady) && Time.realtimeSinceStartup < armed)
				yield return null;
			var ocean = OceanLife.Current;
			if (ocean != null && !ocean.IsReady)
			{
				Debug.LogError ("Ocean capture: the ocean life did not load in 90 s (its log line says why); nothing at sea would draw.");
				Application.Quit (2);
				yield break;
			}
			if (ocean == null)
			{
				Debug.LogError ("Ocean capture: no ocean life at this site (is the far land on, and does the site see the sea?).");
				Application.Quit (2);
				yield break;
			}
			var site = bootstrap.Site;
			SiteController.HideHover = true;
			// The UI documents hang in front of the composed picture, so they are hidden for the capture.
			foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument> (FindObjectsSortMode.None))
				if (doc.rootVisualElement != null) doc.rootVisualElement.style.display = DisplayStyle.None;
			var lighting = bootstrap.Lighting;
			if (lighting != null)
			{
				// The hour is pinned: at dusk by default (the first quarter hour whose daylight sits in the dusk band), or at
				// the hour given with -windowHours.
				lighting.advanceTime = false;
				// Only the first entry of a comma-separated -windowHours list is used; a value
				// that is neither "dusk" nor a number leaves the lighting hour as it was.
				string window = (Argument ("-windowHours") ?? "dusk").Split (',') [0].Trim ();
				if (window == "dusk")
				{
					// If no step from 17:00 up to 20:00 lands in the daylight band, the last hour
					// tried stays applied.
					for (float hour = 17f; hour < 20f; hour += LoudnessWindow)
					{
						lighting.hour = hour;
						lighting.Apply ();
						float daylight = lighting.Daylight;
						if (daylight > 0.25f && daylight < 0.55f) break;
					}
				}
				else if (float.TryParse (window, NumberStyles.Float, CultureInfo.InvariantCulture, out float fixedHour))
				{
					lighting.hour = fixedHour;
					lighting.Apply ();
				}
			}
			bootstrap.CameraController.enabled = false;
			Camera camera = Camera.main;
			var scene = new HumpbackScene { bootstrap = bootstrap, output = output, camera = camera };
			// Hands the sea and the hover back to the game before quitting.
			void RestoreSettings ()
			{
				OceanLife.ForcedEvents = null;
				OceanLife.ForcedTracks = null;
				OceanLife.Clock = null;
				OceanLife.LogShips = false;
				SiteController.HideHover = false;
			}
			float vertical = camera.fieldOfView;
			// The count must parse and exceed 10, else 540 frames are used, which is 18 s at 30
			// frames a second.
			int overviewFrames = int.TryParse (Argument ("-windowOceanFrames"), out int cap) && cap > 10 ? cap : 540;
			var notes = new List<string> ();

			// The lanai is the centre of the crown front band.
			var lanaiAxis = BuildingDesigns.LanaiFront (site, "PF-B09");
			// Midpoint of the two front-band endpoints; with no band found the search starts from
			// the site origin.
			Vector2 lanai = lanaiAxis.HasValue ? (lanaiAxis.Value.Item1 + lanaiAxis.Value.Item2) * 0.5f : Vector2.zero;
			Vector3 eye = SiteFrame.ToUnity (lanai.x, bootstrap.GroundY (lanai.x, lanai.y) + 1.6f, lanai.y);

			var cropZones = OceanLife.ParseZone (Resources.Load<TextAsset> ("OceanLife/ocean-zones").text, site.siteId);
			if (cropZones?.spots == null || cropZones.spots.Length == 0)
			{
				Debug.LogError ($"Ocean capture: {site.siteId} has no whale places (ocean-zones.json); capture at Pacific Flight, Hoʻohui or Kaiwiki.");
				Application.Quit (2);
				yield break;
			}
			Vector2 frontMid = lanai;
			// The band's own outward direction is used when it has length; otherwise a fixed
			// fallback bearing is used.
			Vector2 outward = lanaiAxis.HasValue && lanaiAxis.Value.Item3.sqrMagnitude > 1e-6f ? lanaiAxis.Value.Item3.normalized : new Vector2 (Mathf.Sin (4.101524f), -Mathf.Cos (4.101524f));
			Vector2 bearing = outward;
			Vector2 spot = Vector2.zero;
			// Search the bearings off the crown edge, the whale wanted 3 km out along each until an open view is found; the
			// first mapped place found is kept as the fallback.
			bool clearView = false;
			// Offsets alternate sides and widen by 15° each time, so straighter bearings are
			// always tried first, up to 75° either way.
			float[] fans = new float[] {0f, 15f, -15f, 30f, -30f, 45f, -45f, 60f, -60f, 75f, -75f};
			foreach (float fan in fans)
			{
				float a = fan * Mathf.Deg2Rad;
				// Standard 2D rotation of the outward bearing by the fan angle.
				Vector2 tryBearing = new Vector2 (bearing.x * Mathf.Cos (a) - bearing.y * Mathf.Sin (a), bearing.x * Mathf.Sin (a) + bearing.y * Mathf.Cos (a));
				Vector2 wanted = frontMid + tryBearing * 3000f;
				Vector2 chosen = cropZones.spots.OrderBy (s => (s - wanted).sqrMagnitude).First ();
				// A bearing counts only if some mapped place lies within 900 m of the point 3 km
				// along it.
				if ((chosen - wanted).magnitude > 900f) continue; // no mapped place that way
				// ClearView also returns the viewpoint it settled on, which replaces lanai; its
				// distance from frontMid is later written as lanaiStepMetres.
				var view = ClearView (site, scene.Ground, frontMid, chosen, site.seaY, out bool open);
				if (spot == Vector2.zero)
				{
					spot = chosen; // the fallback when no bearing has a clear view
					lanai = view;
				}
				if (open)
				{
					spot = chosen;
					lanai = view;
					clearView = true;
					break;
				}
			}
			if (spot == Vector2.zero)
			{
				Vector2 wanted = frontMid + new Vector2 (Mathf.Sin (4.101524f), -Mathf.Cos (4.101524f)) * 3000f;
				spot = cropZones.spots.OrderBy (s => (s - wanted).sqrMagnitude).First ();
			}
			if (!clearView)
			{
				Debug.LogError ("Ocean capture: no clear view toward the sea from the lawn in front of the lanai (mapped crowns block every direction tried).");
				Application.Quit (2);
				yield break;
			}
			// From here on, lanai is the chosen viewpoint, and the camera and all later shots are
			// placed from it.
			Vector2 toSea = (spot - lanai).normalized;
			eye = SiteFrame.ToUnity (lanai.x, bootstrap.GroundY (lanai.x, lanai.y) + 1.6f, lanai.y);
			float heading = Mathf.Atan2 (-toSea.y, -toSea.x) + 0.3f;
			// The breach is 3.5 s after the seed epoch.
			double t0 = 1e12;
			uint seed = 0x00C0FFEEu;
			scene.t0 = t0; scene.spot = spot; scene.heading = heading; scene.seed = seed; scene.lanai = lanai; scene.toSea = toSea;
			var events = new List<Humpbacks.Event> {scene.MakeEvent (Humpbacks.Kind.Blow, 0.0, 8f), scene.MakeEvent (Humpbacks.Kind.Breach, 3.5, 13f), scene.MakeEvent (Humpbacks.Kind.Fluke, 14.0, 9f)};
			OceanLife.ForcedEvents = events;
			OceanLife.LogShips = true;
			// Unit vector at right angles to the sea direction, turned 90° anticlockwise.
			Vector2 across = scene.across = new Vector2 (-toSea.y, toSea.x);
			scene.second0 = ShipTracks.SecondOfDay (t0);
			var cargo = scene.MakeTrack ("cargo", CelGoatModelYaw, 30f, 0f, 7000f, 380f, 14f, 1f);
			scene.ShiftTrack (cargo);
			var tug = scene.MakeTrack ("tug", 38f, 11f, 420f, 11000f, -650f, 8f, -1f);
			scene.ShiftTrack (tug);
			OceanLife.ForcedTracks = new List<ShipTracks.Track> {cargo, tug};
			scene.clock = t0;
			OceanLife.Clock = scene.Now;
			// Format slots 6 and 7 appear before 2 to 5 in the text; the argument order must still
			// match the numbers. whaleKm is metres over 1000, so 3120 m prints as 3.12.
			notes.Add (string.Format (CultureInfo.InvariantCulture, "  \"lanai\": [{0:0.0}, {1:0.0}], \"lanaiStepMetres\": {6:0.0}, \"clearView\": {7}, \"whaleSpot\": [{2:0}, {3:0}], \"whaleKm\": {4:0.00}, \"hour\": {5:0.00}",
				lanai.x, lanai.y, spot.x, spot.y, (spot - lanai).magnitude / 1000f, lighting != null ? lighting.hour : 0f, (lanai - frontMid).magnitude, clearView ? "true" : "false"));
			float seaLevel = site.seaY;
			Vector3 whale = SiteFrame.ToUnity (spot.x, seaLevel, spot.y);
			Vector3 target = whale + Vector3.up * 4f;

			// The lanai clip at 30 frames a second from 2.5 s on: once at the camera's own field of view and once at 8°.
			for (int pass = 0; pass < 2; pass++)
			{
				float fov = pass == 0 ? vertical : 8f;
				string clipName = pass == 0 ? "lanai" : "lanai-tele";
				for (int frame = 0; frame < overviewFrames; frame++)
				{
					// Clock values are in milliseconds from t0: frame 0 is 2.5 s, and frame 539 is
					// 2500 + 539 × 33.33 ≈ 20467 ms, so the default clip spans the breach at 3.5 s
					// and the fluke at 14 s.
					scene.clock = t0 + 2500.0 + frame * (1000.0 / 30.0);
					scene.Aim (eye, target, fov);
					// The 60 settling frames run only before the first frame of each pass, after
					// the camera has moved.
					if (frame == 0)
						for (int settle = 0; settle < 60; settle++)
							yield return null;
					yield return scene.Shot (string.Format ("{0}-{1:000}.jpg", clipName, frame));
				}
			}
			// The delay is the eye-to-whale distance over 343 m/s, the speed of sound; 3000 m
			// gives about 8.7 s.
			notes.Add (string.Format ("  \"soundsDue\": {0}, \"soundsPlayed\": {1}, \"breachSoundDelaySeconds\": {2:0.0}", ocean.SoundsDue, ocean.SoundsPlayed, Vector3.Distance (eye, whale) / 343f));
			if (ocean.SoundsDue == 0)
			{
				Debug.LogError ("Ocean capture: the breach's splash never came due during the clip (OceanLife.Sound).");
				RestoreSettings ();
				Application.Quit (2);
				yield break;
			}
			if (site.siteId == "pacific-flight")
			{
				// Only this site has an entrance viewpoint, at fixed site coordinates, checked for
				// a clear line to the same whale place.
				Vector2 entrance = ClearView (site, scene.Ground, new Vector2 (-246f, 124f), spot, site.seaY, out bool entranceOpen);
				if (!entranceOpen)
				{
					Debug.LogError ("Ocean capture: no clear view toward the whale from the entrance (mapped crowns block it).");
					RestoreSettings ();
					Application.Quit (2);
					yield break;
				}
				Vector3 entranceEye = SiteFrame.ToUnity (entrance.x, bootstrap.GroundY (entrance.x, entrance.y) + 1.6f, entrance.y);
				// 5.6 s after t0, which is 2.1 s after the breach starts.
				scene.clock = t0 + 5600.0;
				scene.Aim (entranceEye, target, vertical);
				yield return scene.SettleAndShot ("entrance.jpg");
				scene.Aim (entranceEye, target, 8f);
				yield return scene.SettleAndShot ("entrance-tele.jpg");
				notes.Add (string.Format (CultureInfo.InvariantCulture, "  \"entrance\": [{0:0.0}, {1:0.0}], \"entranceWhaleKm\": {2:0.00}", entrance.x, entrance.y, (spot - entrance).magnitude / 1000f));
			}

			// The 25 m shots and the ship shots are taken at 13:00; the pinned hour is restored afterwards.
			float whaleHour = lighting != null ? lighting.hour : 0f;
			if (lighting != null)
			{
				lighting.hour = 13f;
				lighting.Apply ();
			}
			(string, double)[] whalePictures = {("breach", 5.6), ("blow", 2.1), ("fluke", 18.0)};
			foreach (var (kind, at) in whalePictures)
			{
				scene.clock = t0 + at * 1000.0;
				Humpbacks.Event player = events.First (e => e.startMs <= scene.clock);
				// The pose is taken at the seconds elapsed since the chosen event's start.
				Humpbacks.Pose (in player, (float)((scene.clock - player.startMs) / 1000.0), out Vector3 place, out Quaternion rotation);
				Vector3 dorsalAt = SiteFrame.ToUnity (player.at.x, seaLevel, player.at.y) + place;
				Vector3 over = rotation * Vector3.right;
				over.y = 0;
				over.Normalize ();
				Vector3 beam = -new Vector3 (Mathf.Sin (player.heading), 0, Mathf.Cos (player.heading));
				// Fluke shots stand off 25 m along the heading's opposite direction, and the
				// others 25 m along the whale's flattened right axis; the eye is always 3 m above
				// the sea.
				Vector3 side = kind == "fluke" ? beam * 25f : over * 25f;
				scene.Aim (new Vector3 (dorsalAt.x, seaLevel + 3f, dorsalAt.z) + side, dorsalAt + Vector3.up * (kind == "fluke" ? 2f : 0f), vertical);
				yield return scene.SettleAndShot ($"whale-25m-{kind}.jpg");
			}
			// One ship at a time, 2.5 km out along the look, seen from off its beam.
			string[] shipKinds = {"tug", "barge", "cargo", "roro", "tanker", "cruise", "fishing", "sail", "motor", "workboat"};
			// Every ship kind is posed at the same point, 2.5 km out along the look from the
			// viewpoint.
			Vector2 shipDown = lanai + toSea * 2500f;
			foreach (string shipKind in shipKinds)
			{
				// Kinds not listed, here only "workboat", fall to 24 m long and 7 m beam.
				float shipLength = shipKind switch {"tug" => 38f, "barge" => 110f, "cargo" => CelGoatModelYaw, "roro" => 176f, "tanker" => CelGoatModelYaw, "cruise" => 280f, "fishing" => 16f, "sail" => PadClearance, "motor" => 14f, _ => 24f};
				float shipBeam = shipKind switch {"tug" => 11f, "barge" => 30f, "cargo" => 30f, "roro" => 28f, "tanker" => 32f, "cruise" => 32f, "fishing" => 5.2f, "sail" => 3.9f, "motor" => 4.3f, _ => 7f};
				// The track spans 0 to 86400 s and drifts only 5 m across the look, so the ship is
				// effectively still; seeding from the kind name keeps each picture repeatable.
				var track = new ShipTracks.Track {kind = shipKind, length = shipLength, beam = shipBeam, t = new float[] {0f, 86400f}, p = new Vector2[] {shipDown, shipDown + across * 5f}, seed = Humpbacks.Fnv (shipKind)};
				OceanLife.ForcedTracks = new List<ShipTracks.Track> {track};
				// The whales are cleared, so each ship picture shows that ship alone.
				OceanLife.ForcedEvents = new List<Humpbacks.Event> ();
				// 43,200,000 ms is 43,200 s, the middle of the track's 0 to 86400 span.
				scene.clock = 43_200_000.0;
				Vector3 bow = SiteFrame.ToUnity (shipDown.x, seaLevel, shipDown.y);
				// The eye stands at least 25 m off and farther for long hulls.
				float offBeam = Mathf.Max (25f, shipLength * CarryToleranceDb);
				// Eye height is the larger of 4 m and 12% of the length, and the aim point the
				// smaller of 8 m and 6%: a 280 m cruise ship gives a 33.6 m eye and an 8 m aim, a
				// 38 m tug a 4.56 m eye and a 2.28 m aim.
				scene.Aim (bow - new Vector3 (toSea.x, 0f, -toSea.y) * offBeam + Vector3.up * Mathf.Max (4f, shipLength * 0.12f), bow + Vector3.up * Mathf.Min (8f, shipLength * 0.06f), vertical);
				yield return scene.SettleAndShot ($"ship-{shipKind}.jpg");
			}
			if (lighting != null)
			{
				lighting.hour = whaleHour;
				lighting.Apply ();
			}
			// The ship loop replaced the forced events and tracks, so the whale script and the two
			// ships are put back before the overviews.
			OceanLife.ForcedEvents = events;
			OceanLife.ForcedTracks = new List<ShipTracks.Track> {cargo, tug};

			// The seaward overview from 900 m up behind the lanai: with everything, without the ocean life, ships only,
			// the whale only, and once at 13:00.
			scene.clock = t0 + (3.5 + Humpbacks.BreachImpact + 0.6) * 1000.0;
			// 300 m back from the viewpoint, away from the sea, and 900 m above sea level, looking
			// at the whale place.
			Vector3 overlook = SiteFrame.ToUnity (lanai.x - toSea.x * 300f, seaLevel + 900f, lanai.y - toSea.y * 300f);
			scene.Aim (overlook, whale, vertical);
			yield return scene.SettleAndShot ("overview.jpg");
			// Disabling the component leaves the sea empty of whales and ships; it is re-enabled
			// before the next pictures.
			ocean.enabled = false;
			yield return scene.SettleAndShot ("overview-off.jpg");
			ocean.enabled = true;
			// Empty events with the two tracks give ships only; the next swap, empty tracks with
			// the events, gives the whale only.
			OceanLife.ForcedEvents = new List<Humpbacks.Event> ();
			yield return scene.SettleAndShot ("overview-ships.jpg");
			OceanLife.ForcedEvents = events;
			OceanLife.ForcedTracks = new List<ShipTracks.Track> ();
			yield return scene.SettleAndShot ("overview-whale.jpg");
			OceanLife.ForcedTracks = new List<ShipTracks.Track> {cargo, tug};
			if (lighting != null)
			{
				lighting.hour = 13f;
				lighting.Apply ();
			}
			yield return scene.SettleAndShot ("overview-day.jpg");
			if (lighting != null)
			{
				lighting.hour = whaleHour;
				lighting.Apply ();
			}

			// The frame cost: the lanai view at the breach, with the ocean life and without, each timed on the wall clock
			// over the same number of frames after the same settling.
			scene.Aim (eye, target, vertical);
			// Both timed runs hold the clock at the breach's impact moment.
			scene.clock = t0 + (3.5 + Humpbacks.BreachImpact) * 1000.0;
			const int framesEach = 120;
			var elapsed = new float[2];
			for (int variant = 0; variant < 2; variant++)
			{
				// Variant 0 runs with the ocean life and variant 1 without; each settles for the
				// same number of frames first.
				ocean.enabled = variant == 0;
				for (int step = 0; step < StepsBefore; step++) yield return null;
				var timer = Stopwatch.StartNew ();
				for (int frame = 0; frame < framesEach; frame++)
				{
					yield return null;
				}
				// Average wall time per frame: 2400 ms over 120 frames is 20 ms.
				elapsed[variant] = (float)timer.Elapsed.TotalMilliseconds / framesEach;
			}
			ocean.enabled = true;
			notes.Add (string.Format ("  \"frameMsWithOceanLife\": {0:0.00}, \"frameMsWithout\": {1:0.00}, \"whalesDrawn\": {2}, \"shipsDrawn\": {3}, \"puffs\": {4}",
				elapsed[0], elapsed[1], ocean.WhalesDrawn, ocean.ShipsDrawn, ocean.Puffs));
			notes.Add ("  \"ships\": [" + string.Join (", ", ocean.ShipLog.Select (s => "\"" + s + "\"")) + "]");
			// The notes are fragments of one object, joined with commas inside braces to form
			// ocean.json.
			File.WriteAllText (Path.Combine (output, "ocean.json"), "{\n" + string.Join (",\n", notes) + "\n}\n");
			RestoreSettings ();
			// Default total: 540 × 2 + 3 whale + 10 ship + 5 overview = 1098 pictures, or 1100
			// with the two entrance pictures.
			Debug.Log ($"Ocean capture: {overviewFrames * 2 + 3 + shipKinds.Length + 5 + (site.siteId == "pacific-flight" ? 2 : 0)} pictures in {output}.");
			Application.Quit (0);
		}
	}
}
