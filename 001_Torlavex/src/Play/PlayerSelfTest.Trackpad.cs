/*
 * Runs in-game self-test checks as coroutines that share one camera, one set of virtual input
 * devices and a pinned control scheme. TrackpadTest and TrackpadOsTest pin the test scheme, run
 * their steps inside try/finally so the scheme and held keys are restored however the steps end,
 * then wait two frames. TrackpadOsSteps hands a screen point to an outside script through
 * ready.txt and records scroll and camera state each frame until done.txt appears, the scrolling
 * stops, or 40 s pass. TutorialConnectTest travels welcome → backyard → globe → Pacific Flight →
 * globe → backyard through LandWithWorld, BackOnGlobe and Landed, logging each step with Check or
 * Skip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Globe;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
	public sealed partial class PlayerSelfTest : MonoBehaviour
	{
		/// <summary>The densest patch of trees in the site: the centre of its trees, their count and its first cell.</summary>
		private static (Vector2 centre, int trees, SiteData.Cell cell)? Grove(SiteController controller, SiteData site)
		{
			// Patches are 16-unit squares of the cell grid; each holds the tree count, the
			// tree-weighted sum of cell positions and the first cell with trees seen in that
			// square.
			var patches = new Dictionary<Vector2Int, (int trees, Vector2 sum, SiteData.Cell first)>();
			foreach (var cell in site.CellsByIndex.Values)
			{
				// Counts this cell's hex entries whose first item is "tree"; cells with none never
				// create a patch.
				var trees = SiteRules.Entries(WorldCells.Hex(controller.World, cell.index)).Count(entry => entry.Item1 == "tree");
				if (trees == 0) { continue; }
				// FloorToInt keeps negative coordinates in the right square: x = -3 goes to column
				// -1, x = 20 to column 1.
				var key = new Vector2Int(Mathf.FloorToInt(cell.x / 16f), Mathf.FloorToInt(cell.z / 16f));
				// On a miss the tuple stays default (0 trees, zero sum, null cell), so `first ??
				// cell` picks this cell for a new patch. Example: (20, 5) with 2 trees, then (24,
				// 5) with 1, gives 3 trees, sum (64, 15), centre about (21.3, 5).
				patches.TryGetValue(key, out var patch);
				patches[key] = (patch.trees + trees, patch.sum + new Vector2(cell.x, cell.z) * trees, patch.first ?? cell);
			}
			if (patches.Count == 0) { return null; }
			// On equal counts the winner is the patch the dictionary enumerates first.
			var best = patches.Values.OrderByDescending(p => p.trees).First();
			// Tree-weighted mean position; the divisor is never zero, because only cells with
			// trees add to a patch.
			return (best.sum / best.trees, best.trees, best.first);
		}
		private System.Collections.IEnumerator TrackpadTest()
		{
			var camera = bootstrap.CameraController;
			// The scroll clock is read before ResetControls so the finally block can put back the
			// value the test found.
			var clock = camera.ScrollClock;
			yield return ResetControls();
			// The first argument true selects the Trackpad scheme, as the desktop flag in
			// TrackpadNativeSteps shows.
			ControlScheme.UseForTest(true, 1, false);
			try { yield return TrackpadSteps(); yield return TrackpadNativeSteps(); }
			finally { InputSystem.QueueStateEvent(keyboard, new KeyboardState()); camera.ScrollClock = clock; ControlScheme.ForgetForTest(); }
			yield return Frames(2);
		}
		private System.Collections.IEnumerator TrackpadNativeSteps()
		{
			var camera = bootstrap.CameraController;
			// A touch layout ends the native steps with no check and no skip logged.
			if (InterfaceLayout.Touch) { yield break; }
			Check(PointingWatch.Begun, "the pointing watch began with the site's camera");
			// On Windows only the touchpad watch is checked and its counts logged; the pinch,
			// twist and detection steps are macOS-only.
			if (Application.platform == RuntimePlatform.WindowsPlayer)
			{
				Check(WindowsTouchpad.Running, "the Windows touchpad watch runs (" + WindowsTouchpad.Problem + ")");
				Debug.Log("SelfTest: the Windows touchpad watch has " + WindowsTouchpad.Reports + " reports; pad age " + WindowsTouchpad.PadAge + " s.");
				yield break;
			}
			if (Application.platform != RuntimePlatform.OSXPlayer) { Skip("the trackpad plugin", "it runs in the macOS player only"); yield break; }
			// With this launch argument the expectation flips: the plugin must be absent and off,
			// and nothing else is tried.
			if (LaunchArguments.Has("-expectNoTrackpadPlugin"))
			{
				Check(!MacTrackpad.Available && !MacTrackpad.Running, "without the bundle the trackpad plugin is off and the game runs on (" + MacTrackpad.Problem + ")");
				yield break;
			}
			Check(MacTrackpad.Available, "the trackpad plugin loaded in the macOS player (" + MacTrackpad.Problem + ")");
			if (!MacTrackpad.Available) { yield break; }
			// Batch mode without a running monitor is logged as a skip rather than a failure.
			if (!MacTrackpad.Running && Application.isBatchMode) { Skip("the trackpad plugin's monitor, pinch, twist and detection", "a batch-mode player has no AppKit app to watch; WINDOWED=1 runs them"); yield break; }
			Check(MacTrackpad.Running, "the trackpad plugin's monitor runs");
			if (!MacTrackpad.Running) { yield break; }
			// Parks the virtual mouse at the screen centre before the gestures.
			InputSystem.QueueStateEvent(mouse, new MouseState { position = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) });
			// Runs the same pinch and twist once under the Trackpad scheme (true) and once under
			// the Mouse scheme (false).
			foreach (var desktop in new[] { true, false })
			{
				ControlScheme.UseForTest(desktop, 1, false);
				var scheme = desktop ? "Trackpad" : "Mouse";
				// Re-frames around the current target at the current yaw so both passes start from
				// the same view.
				camera.Frame(camera.Target, 180, 0.9f, camera.Yaw);
				yield return Frames(HudJobsStopAsksAbove);
				var film = TrackpadFilm("trackpad-pinch-" + scheme.ToLowerInvariant());
				film?.Begin();
				var goal = camera.ZoomGoal;
				Check(MacTrackpad.RecordForTest(2, 0.2f), "the plugin queues a test pinch (" + scheme + " scheme)");
				yield return Frames(1);
				// The zoom goal must fall by more than a factor of 1.15 within one frame: a goal
				// of 100 m must drop below about 87 m.
				Check(camera.ZoomGoal < goal / 1.15f, scheme + " scheme: a pinch of 0.2 zooms in through the plugin: the zoom goal "
					+ Num(goal, "0.0") + " m to " + Num(camera.ZoomGoal, "0.0") + " m");
				var yawDeg = camera.Yaw * Mathf.Rad2Deg;
				Check(MacTrackpad.RecordForTest(3, 20f), "the plugin queues a test twist (" + scheme + " scheme)");
				yield return Frames(1);
				// DeltaAngle gives the signed shortest turn in degrees, so a yaw going from 10° to
				// 350° reads as -20.
				var turned = Mathf.DeltaAngle(yawDeg, camera.Yaw * Mathf.Rad2Deg);
				// Passes only within half a degree of -20°, the sign showing that the land turns
				// with the fingers.
				Check(Mathf.Abs(turned + 20f) < 0.5f, scheme + " scheme: a counterclockwise twist of 20° turns the view by -20° (the land turns with the fingers): "
					+ Num(turned, "0.0") + "°");
				// When filming, 45 more frames are kept so the motion settles in the capture.
				if (film != null) { yield return Frames(45); film.End(); }
			}
			ControlScheme.UseForTest(true, 1, false);
			// The watch starts on Mouse so the trackpad touch must switch the detected device for
			// the first reading to pass.
			PointingWatch.Begin(PointingDevice.Mouse);
			Check(MacTrackpad.SendScrollForTest(MacTrackpad.TestScroll.TrackpadTouch, -2), "a trackpad's touch goes through the app");
			yield return Frames(1);
			var afterTouch = PointingWatch.Detector.Device;
			Check(MacTrackpad.SendScrollForTest(MacTrackpad.TestScroll.Coast, -2), "a coasting scroll goes through the app");
			yield return Frames(1);
			var afterCoast = PointingWatch.Detector.Device;
			Check(MacTrackpad.SendScrollForTest(MacTrackpad.TestScroll.WheelNotch, 1), "a wheel's notch goes through the app");
			yield return Frames(1);
			var afterWheel = PointingWatch.Detector.Device;
			// Expected sequence: touch → Trackpad, coast stays Trackpad, wheel notch → Mouse; each
			// reading is taken one frame after its event.
			Check(afterTouch == PointingDevice.Trackpad && afterCoast == PointingDevice.Trackpad && afterWheel == PointingDevice.Mouse,
				"detection reads real events: a trackpad's touch " + afterTouch + ", then a coast " + afterCoast + ", then a wheel's notch " + afterWheel);
			// The scheme pinned before the detection steps must still be Trackpad, showing
			// detection changed nothing saved.
			Check(ControlScheme.Trackpad, "the pinned scheme stays: detection saved nothing");
			// Restarts the watch on the pinned scheme's device, passing ControlScheme.ChoiceFixed,
			// so the rest of the run watches as before.
			PointingWatch.Begin(ControlScheme.Trackpad ? PointingDevice.Trackpad : PointingDevice.Mouse, ControlScheme.ChoiceFixed);
		}
		FilmFrames TrackpadFilm(string name)
		{
			// Returns null when no capture directory is set; callers use `?.` so filming is
			// optional.
			return CaptureDirectory == null ? null : new FilmFrames(this, CaptureDirectory, name);
		}
		/// <summary>Scrolls by the frame's amount at the point every frame, then waits one frame more.</summary>
		private System.Collections.IEnumerator TrackpadSlide(Vector2 point, int frames, Func<int, Vector2> scroll, Action<int> each = null)
		{
			for (var i = 0; i < frames; i++)
			{
				// Scroll amounts come per frame index, which lets callers ramp or vary a slide.
				InputSystem.QueueStateEvent(mouse, new MouseState { position = point, scroll = scroll(i) });
				yield return null;
				// The callback runs after the yield, so it sees the camera after the input system
				// has applied frame i.
				each?.Invoke(i);
			}
			// The extra frame lets the last queued scroll reach the camera before the caller
			// measures.
			yield return null;
		}
		private static System.Collections.IEnumerator TrackpadGap()
		{
			// Unscaled time keeps the 0.4 s pause independent of Time.timeScale.
			var until = Time.unscaledTime + 0.4f;
			while (Time.unscaledTime < until) { yield return null; }
		}
		private System.Collections.IEnumerator TrackpadStand((Vector2 point, float yaw) open)
		{
			// Releases every key before moving the stand point, so no held key drags the camera
			// during StandAt.
			InputSystem.QueueStateEvent(keyboard, new KeyboardState());
			yield return Frames(HudJobsStopAsksAbove);
			StandAt(open, 3f);
			yield return Frames(HudJobsStopAsksAbove);
		}
		private System.Collections.IEnumerator TrackpadKeys(float seconds, float[] moved, bool[] slow, params Key[] keys)
		{
			var camera = bootstrap.CameraController;
			var from = FlatXZ(camera.transform.position);
			// moved and slow are one-element arrays because an iterator method cannot take out or
			// ref parameters.
			var window = new CameraWindow(seconds);
			InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
			yield return During(window);
			moved[0] = (FlatXZ(camera.transform.position) - from).magnitude;
			// OR-ing keeps slow true once any window was too slow across several calls.
			slow[0] |= window.TooSlow;
		}
		private (Vector2, Vector2) TrackpadHeading(SiteCameraController camera)
		{
			// Forward and right are projected onto the ground plane and normalised; Unity returns
			// a zero vector when the projection is too short to normalise.
			return ((FlatXZ(camera.transform.position + camera.transform.forward) - FlatXZ(camera.transform.position)).normalized,
				(FlatXZ(camera.transform.position + camera.transform.right) - FlatXZ(camera.transform.position)).normalized);
		}
		private static (bool, string) TrackpadKept(SiteCameraController camera, float yaw, float pitch, float zoom)
		{
			var turnedYaw = TrackpadTurn(yaw, camera.Yaw);
			var lostPitch = camera.Pitch - pitch;
			var lostZoom = camera.ZoomGoal / zoom;
			// Yaw and pitch drift are compared with DecorFarMostChanged and the zoom goal ratio
			// within 1%: a goal moving from 50 to 50.4 (×1.008) still counts as kept.
			return (Mathf.Abs(turnedYaw) < DecorFarMostChanged && Mathf.Abs(lostPitch) < DecorFarMostChanged && Mathf.Abs(lostZoom - 1) < 0.01f,
				"yaw " + Num(turnedYaw, "0.0000") + " rad, pitch " + Num(lostPitch, "0.0000") + " rad and the zoom goal ×" + Num(lostZoom, "0.000")
				+ " (unchanged within 0.001 rad and 1%)");
		}
		/// <summary>The signed turn from a heading to a heading, in rad.</summary>
		private static float TrackpadTurn(float from, float to)
		{
			// Going through degrees handles the wrap: from 3.1 rad to -3.1 rad gives about +0.083
			// rad, not -6.2.
			return Mathf.DeltaAngle(from * Mathf.Rad2Deg, to * Mathf.Rad2Deg) * Mathf.Deg2Rad;
		}
		private System.Collections.IEnumerator TrackpadOsTest()
		{
			yield return ResetControls();
			ControlScheme.UseForTest(true, 1, false);
			try { yield return TrackpadOsSteps(); }
			finally { ControlScheme.ForgetForTest(); }
			yield return Frames(2);
		}
		private System.Collections.IEnumerator TrackpadOsSteps()
		{
			var camera = bootstrap.CameraController;
			if (InterfaceLayout.Touch) { Skip("the Trackpad scheme with OS input", "this layout keeps its own controls (touch)"); yield break; }
			(Vector2 point, float yaw)? spot = null;
			// Tries 14, 12 and 9 in that order and keeps the first distance for which WalkSpot
			// finds a place.
			foreach (var distance in new[] { 14f, 12f, 9f })
			{
				spot = WalkSpot(distance);
				if (spot != null) { break; }
			}
			Check(spot != null, "found a place for the overview");
			if (spot == null) { yield break; }
			var (point, yaw) = spot.Value;
			// Frames the spot 4 units above ground height at that point.
			camera.Frame(SiteFrame.ToUnity(point.x, bootstrap.GroundY(point.x, point.y) + 4, point.y), 180, 0.9f, yaw);
			yield return Frames(HudJobsStopAsksAbove);
			var found = new List<Vector2>();
			// Probes viewport fractions around the centre; the steps continue with the first open
			// point found.
			yield return FindOpenWorld(found, (0.5f, 0.5f), (0.5f, 0.45f), (0.45f, 0.5f), (0.55f, 0.5f), (0.5f, 0.55f), (0.4f, 0.5f), (0.6f, 0.5f));
			Check(found.Count == 1, "found open world for the OS scroll");
			if (found.Count == 0) { yield break; }
			var spot2 = found[0];
			// Makes the native mouse and keyboard current, so Mouse.current and Keyboard.current
			// below read the devices the outside script drives.
			foreach (var device in InputSystem.devices.Where(d => d.native && (d is Mouse || d is Keyboard)).ToList()) { device.MakeCurrent(); }
			// The handshake folder is the capture directory, else the player log's folder, else
			// persistent data.
			var folder = CaptureDirectory ?? (string.IsNullOrEmpty(Application.consoleLogPath) ? Application.persistentDataPath : Path.GetDirectoryName(Application.consoleLogPath));
			Directory.CreateDirectory(folder);
			var go = Path.Combine(folder, "ready.txt");
			var done = Path.Combine(folder, "done.txt");
			// readyAt is taken before ready.txt is written, so a done.txt left over from an
			// earlier run, written before this moment, is ignored.
			var readyAt = DateTime.UtcNow;
			// The ready line holds the open point rounded to whole pixels and the screen size,
			// e.g. "720 450 1440 900".
			File.WriteAllText(go, Num(spot2.x, "0") + " " + Num(spot2.y, "0") + " " + Screen.width + " " + Screen.height + "\n");
			Debug.Log("TrackpadOs: ready (" + go + "): the open point (" + Num(spot2.x, "0") + ", " + Num(spot2.y, "0") + ") of " + Screen.width + "×" + Screen.height + "; "
				+ "mouse " + (Mouse.current?.name ?? "none") + ", keyboard " + (Keyboard.current?.name ?? "none") + ", focused " + Application.isFocused + ", "
				+ Num(camera.Distance, "0") + " m out, a slide " + (camera.SlideLooks ? "looks" : "pans"));
			var film = TrackpadFilm("trackpad-os");
			film?.Begin();
			var rows = new List<TrackpadOsFrame>();
			var start = Time.unscaledTime;
			float? began = null;
			var last = 0f;
			var why = "40 s passed";
			float now;
			do
			{
				// Each pass reads the state one frame on, after the script's scroll for that frame
				// has arrived.
				yield return null; // after the script's scroll frame
				now = Time.unscaledTime;
				var m = Mouse.current;
				var scroll = m != null ? m.scroll.ReadValue() : Vector2.zero;
				var (forward, right) = TrackpadHeading(camera);
				rows.Add(new TrackpadOsFrame(now - start, scroll, KeyInput.Command, KeyInput.Alt,
					Application.isFocused, m != null && m.native, FlatXZ(camera.Target), forward, right, camera.ZoomGoal));
				// began marks the first frame with any scroll; last moves with every scrolling
				// frame.
				if (scroll.sqrMagnitude > 1e-8f) { began ??= now; last = now; }
				if (File.Exists(done) && File.GetLastWriteTimeUtc(done) >= readyAt) { why = "done.txt came"; break; }
				// Quiet time counts only after scrolling has begun, so a script that starts late
				// is not cut off.
				if (began != null && now - last > 3f) { why = "3 s passed with no scroll"; break; }
			}
			while (now - start <= 40f);
			film?.End();
			// The rows, the reason the loop stopped and the CSV path are handed on for the checks.
			TrackpadOsCheck(rows, why, Path.Combine(folder, "trackpad-os.csv"));
		}
		/// <summary>Writes the frames to the CSV, then checks that the script's scroll reached the
		/// focused game and moved the view: its target or its zoom changed.</summary>
		void TrackpadOsCheck(List<TrackpadOsFrame> rows, string why, string csv)
		{
			File.WriteAllLines(csv, rows.Select(r => string.Join(",", Num(r.Seconds, "0.000"), Num(r.Scroll.x), Num(r.Scroll.y),
				r.Command, r.Alt, r.Focused, r.NativeMouse, Num(r.Target.x), Num(r.Target.y), Num(r.Zoom)))
				.Prepend("seconds,scrollX,scrollY,command,alt,focused,nativeMouse,targetX,targetZ,zoom"));
			var scrolled = rows.Where(r => r.Scroll.sqrMagnitude > 1e-8f).ToList();
			Debug.Log("TrackpadOs: " + rows.Count + " frames, " + scrolled.Count + " with scroll; stopped as " + why + "; " + csv);
			Check(scrolled.Count > 0 && scrolled.All(r => r.Focused),
				$"the trackpad's scroll reaches the focused game ({scrolled.Count} of {rows.Count} frames; {why})");
			var first = rows.FirstOrDefault();
			var end = rows.LastOrDefault();
			Check(rows.Count > 1 && (Vector2.Distance(first.Target, end.Target) > 0.01f || Mathf.Abs(first.Zoom - end.Zoom) > 0.01f),
				$"the trackpad's scroll moves the view ({first.Target} to {end.Target}, zoom {first.Zoom:0.0} to {end.Zoom:0.0})");
		}

		void TimeOfDayChecks(string point)
		{
			var lighting = bootstrap.Lighting;
			var tutorial = bootstrap.Controller.Tutorial;
			// Without lighting or a tutorial the method returns with no check logged.
			if (lighting == null || tutorial == null) { return; }
			var cycle = SiteLighting.CycleByDefault;
			// "Moved in" means the hour is within 0.01 h of the arrival hour.
			var movedIn = Mathf.Abs(lighting.hour - lighting.ArrivalHour) < 0.01f;
			// Time must run exactly when the default cycle is on; before the win the tutorial sky
			// must match whether time runs, and with the cycle off the hour must still be the
			// arrival hour.
			var reads = lighting.advanceTime == cycle
				&& (tutorial.Won || (lighting.TutorialSkyShown == lighting.advanceTime && (cycle || movedIn)));
			var story = tutorial.Won
				? "runs as a site starts after the win (" + (cycle ? "running" : "still in this unattended run") + ")"
				: (cycle ? "follows the tutorial's sky clock before the win" : "stays at the arrival hour before the win in this unattended run");
			Check(reads, point + ": the day-night cycle " + story + " "
				+ "(won " + tutorial.Won + ", running " + lighting.advanceTime + ", tutorial sky " + lighting.TutorialSkyShown
				+ ", " + lighting.hour.ToString("0.00") + " h, arrival " + lighting.ArrivalHour.ToString("0.00") + " h)");
		}
		string RazeSettingsText()
		{
			var controller = bootstrap.Controller;
			return "filter " + controller.RazeFilter + ", skip confirmation " + controller.RazeSkipsConfirmation
				+ ", question " + (controller.PendingRaze != null ? "open" : "none");
		}
		/// <summary>One UI press: a click normally, a tap over the element when the run plays by touch.</summary>
		IEnumerator PressElement(VisualElement element, string what)
		{
			// A mouse run clicks; only touch runs tap at the element's centre.
			if (!playTouch) { yield return PlayerClick(element, what); yield break; }
			// A width above 1 counts as shown; a collapsed element fails here.
			Check(element != null && element.worldBound.width > 1, what + " shows");
			if (element == null) { yield break; }
			yield return ScrollIntoView(element);
			// Scrolling first ensures the tap lands on the element and not on whatever covers its
			// old place.
			yield return Tap(NextInterfaceTouch(), PanelCenter(element));
			yield return Frames(3);
		}
		IEnumerator TutorialConnectTest()
		{
			var director = bootstrap.Director;
			if (director == null)
			{
				Check(false, "the app has a planetary view");
				yield break;
			}
			// Waits up to 30 s for the planetary view with no travel under way.
			yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling, 30);
			Check(director.Current == GameDirector.Mode.Globe, "the app starts on the planetary view (" + director.Current + ")");
			var backyard = "backyard";
			Debug.Log("SelfTest: tutorial connect test, window " + Screen.width + "×" + Screen.height + ", batch " + Application.isBatchMode
				+ ", packs " + (PackAssets.Downloads ? "downloaded" : "carried") + "; the start built " + bootstrap.siteId + ", session " + SessionState() + ".");
			// A quiet start means the backyard was built and no world session exists yet.
			var quietStart = bootstrap.siteId == backyard && bootstrap.Session == null;
			Check(quietStart, "the start built the backyard behind the planetary view without a world session, as a download app's first start does (site " + bootstrap.siteId + ", session " + SessionState()
				+ "; an app that carries its packs needs -testCarriedStart " + backyard + ")");
			Check(TutorialProgress.State(backyard) == TutorialState.New && !TutorialWelcome.Never, "this run starts with a new device profile: no tutorial started, the welcome window on");
			var layout = InterfaceLayout.Current;
			Check(layout == InterfaceLayout.Kind.Desktop, "the window has the desktop layout (" + layout + " at " + Screen.width + "×" + Screen.height + "; this test clicks the desktop controls: "
				+ "open the game with -screen-fullscreen 0 -screen-width 1440 -screen-height 900, as kit-run.sh does)");
			// The steps after this click desktop controls, so any other layout stops the test
			// after one failed check.
			if (layout != InterfaceLayout.Kind.Desktop) { yield break; }
			yield return BatchDesktopScale();

			var hud = bootstrap.Interface;
			yield return WaitFor(() => hud.WelcomeForTest != null, 15);
			var welcome = hud.WelcomeForTest;
			Check(welcome != null, "the welcome window shows on the planetary view at the start");
			if (welcome == null) { yield break; }
			var start1 = welcome.Q<Button>(className: "welcome-start");
			// The button must have laid out with real width before it is pressed; the extra five
			// frames let the window settle.
			yield return WaitFor(() => start1 != null && start1.worldBound.width > 1, 5);
			yield return Frames(5);
			yield return Press(start1, "Start the tutorial");
			yield return LandWithWorld(backyard, "Start the tutorial in the welcome window");
			if (!Landed(backyard)) { yield break; }
			yield return CloseTeachCard("the backyard after the welcome window");
			yield return TutorialsPanelScale("the backyard's site interface");
			Check(bootstrap.Controller.Tutorial != null, "the backyard's world is a tutorial world");
			// Screenshots are saved only in a windowed run, after two real seconds for the view to
			// settle.
			if (!Application.isBatchMode)
			{
				yield return new WaitForSecondsRealtime(2);
				yield return SaveWindow("tutorial-connect-welcome");
			}

			yield return Press(InterfaceElementAny(e => e.ClassListContains("coach-menu-button")), "Aunty's menu");
			yield return Press(InterfaceElementAny(e => e.ClassListContains("coach-leave")), "Leave tutorial");
			yield return BackOnGlobe("Leave tutorial");

			var pacific = director.Globe.Data.ProjectById("pacific-flight");
			Check(pacific != null && pacific.playable, "the planetary view lists Pacific Flight as playable");
			if (pacific == null) { yield break; }
			// Turning the arrival intro off keeps the landing wait from including the intro.
			ArrivalCamera.SetIntroWanted(director.IntroId(pacific.id), false);
			yield return OpenProjectList(director.Interface);
			yield return Press(director.Interface.PickerEntry(pacific.name), pacific.name);
			yield return LandWithWorld(pacific.id, "a click on " + pacific.name + " in the project list");
			if (!Landed(pacific.id)) { yield break; }
			Check(bootstrap.Controller.Tutorial == null, "Pacific Flight's row opens the player's own Pacific Flight world, with no tutorial");
			yield return TutorialsPanelScale(pacific.name + "'s site interface");

			yield return Press(InterfaceElementAny(e => e.ClassListContains("brand-button")), "the globe button");
			yield return BackOnGlobe("the globe button");

			// The callback fills list; null means the tutorials card never opened, which ends the
			// test.
			UnityEngine.UIElements.VisualElement list = null;
			yield return OpenTutorialsCard(found => list = found);
			if (list == null) { yield break; }
			yield return Press(TutorialRow(list, backyard), "Waimea Backyard's row");
			yield return LandWithWorld(backyard, "the backyard's row on the planet card after " + pacific.name);
			if (!Landed(backyard)) { yield break; }
			yield return CloseTeachCard("the backyard after another site");
			yield return TutorialsPanelScale("the backyard's new site interface");
			Check(bootstrap.Controller.Tutorial != null, "the backyard's world is a tutorial world after another site");
			if (!Application.isBatchMode)
			{
				yield return new WaitForSecondsRealtime(2);
				yield return SaveWindow("tutorial-connect-after-site");
			}
		}
		string SessionState()
		{
			// Three states: no session, a session not connected, or a connected one.
			return bootstrap.Session != null ? (bootstrap.Session.Connected ? "connected" : "not connected") : "none";
		}
		/// <summary>True once a travel to <paramref name="site"/> has landed: back on the site's surface with its world in.</summary>
		bool Landed(string site)
		{
			// All three must hold; a null controller counts as not landed.
			return bootstrap.Director.Current == GameDirector.Mode.Site && bootstrap.siteId == site && bootstrap.Controller?.World != null;
		}
		IEnumerator LandWithWorld(string site, string how)
		{
			var director = bootstrap.Director;
			var started = Time.realtimeSinceStartup;
			// Stops early when a problem is shown; otherwise waits for the landing, the end of
			// travel and the cover lifting.
			yield return WaitForLoad(() => director.ProblemShown != null
				|| (Landed(site) && !director.Traveling && !director.Cover.Active));
			// A shown problem fails the landing even when the site checks hold.
			var landed = director.ProblemShown == null && Landed(site);
			Check(landed, how + " lands at " + site + " with its world in " + (Time.realtimeSinceStartup - started).ToString("0.0") + " s "
				+ "(mode " + director.Current + ", site " + bootstrap.siteId + ", travel " + director.TravelPhase
				+ ", session " + SessionState() + ", problem " + (director.ProblemShown ?? "none") + ")" + LoadEnd);
			// On failure in a windowed run, 30 frames pass before the screenshot so the problem
			// screen is drawn.
			if (!landed && !Application.isBatchMode) { yield return Frames(30); yield return SaveWindow("tutorial-connect-failed-" + site); }
		}

		IEnumerator BackOnGlobe(string how)
		{
			var director = bootstrap.Director;
			// Uses OfflineStartSeconds as the limit, then checks only the mode, so a travel or
			// cover still active after the wait is not a failure.
			yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling && !director.Cover.Active, OfflineStartSeconds);
			Check(director.Current == GameDirector.Mode.Globe, how + " returns to the planetary view (" + director.Current + ", travel " + director.TravelPhase + ")");
			// Thirty frames let the globe interface settle before the next press.
			yield return Frames(30);
		}
		/// <summary>Waits until the planetary view's Tutorials button is on the screen, in a shown and opaque card.</summary>
		IEnumerator TutorialsButtonShown(GameDirector director)
		{
			var tutorialsButton = director.Interface.TutorialsButton;
			var card = tutorialsButton.parent;
			yield return WaitFor(() =>
			{
				// The button must be in a panel and its card neither hidden by the intro class nor
				// partly faded.
				if (tutorialsButton.panel != null && !card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity >= 0.99f)
				{
					var centre = PanelCenter(tutorialsButton);
					// Its centre's y must lie strictly between 0 and the screen height.
					if (centre.y > 0) { return centre.y < Screen.height; }
				}
				return false;
			}, 10);
			yield return Frames(20);
		}
		IEnumerator OpenMenuForDecorate()
		{
			// Opens the frame menu through Act, then waits six frames for the menu to show.
			yield return Act(InterfaceElementAny(e => e.name == "frame-menu"), "Menu", false);
			yield return Frames(6);
		}
	}
}
