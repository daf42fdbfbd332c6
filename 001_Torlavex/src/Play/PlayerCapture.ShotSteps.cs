/*
 * Runs one shot of a shot list as a coroutine. It builds a ShotRun with the camera, output folder,
 * interface objects and offscreen targets, sized by a phone layout profile or, for desktop shots,
 * by the shot's own width and height, and it routes interface panels into the offscreen interface
 * target. If the shot names another site, it travels there through the director and checks the
 * site before any step runs. Steps then play in order through a switch on Kind: a failing step
 * calls fail and ends the loop, and an optional wait that misses skips ahead to the next save.
 * Afterwards, whatever happened, the shared camera, panels, layout, render scale and targets are
 * put back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Character;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;
namespace Torlavex.Play {
	public sealed partial class PlayerCapture : MonoBehaviour {
		IEnumerator RunShot(ShotList.Shot shot, string source, Camera camera, string output, Action<string> fail) {
			ShotSession run = new ShotSession();
			run.camera = camera;
			run.owner = this;
			run.shot = shot;
			run.output = output;
			run.hud = bootstrap.Interface;
			run.director = bootstrap.Director;
			run.controller = bootstrap.CameraController;
			bool stagePlayerCamera = false;
			// A desktop shot passes a null profile, so Simulate gets null and Force falls back to
			// the desktop layout kind. Every other shot looks up its Layout name.
			run.profile = run.shot.Desktop ? (InterfaceLayout.Profile?)null : InterfaceLayout.Find(run.shot.Layout);
			InterfaceLayout.Simulate(run.profile);
			InterfaceLayout.Force(run.profile?.Layout ?? InterfaceLayout.Kind.Desktop);
			// A profile's pixel size wins over the shot's Width and Height, so those two only
			// matter for desktop shots.
			run.width = run.profile?.PixelWidth ?? run.shot.Width;
			run.height = run.profile?.PixelHeight ?? run.shot.Height;
			float scaleArg;
			// A profile's scale wins; otherwise "-uiScale" is parsed with the invariant culture,
			// so "-uiScale 1.5" gives 1.5, while a missing or unreadable argument gives 1.
			run.scale = run.profile?.Scale ?? (float.TryParse(Argument("-uiScale"), NumberStyles.Float,
				CultureInfo.InvariantCulture, out scaleArg) ? scaleArg : 1f);
			// Multisampling is 4 only for a phone profile on a non-mobile quality tier; desktop
			// shots and mobile tiers render with 1.
			run.target = new RenderTexture(run.width, run.height, 24, RenderTextureFormat.ARGB32) {
				antiAliasing = run.profile == null || QualityTier.Mobile ? 1 : 4 };
			// The scene readback has no alpha channel, while the interface readback below keeps
			// one at the same size.
			run.readback = new Texture2D(run.width, run.height, TextureFormat.RGB24, false);
			run.interfaceTarget = new RenderTexture(run.width, run.height, 24, RenderTextureFormat.ARGB32);
			run.interfaceReadback = new Texture2D(run.width, run.height, TextureFormat.RGBA32, false);
			run.AimCamera();
			run.panels = new List<PanelSettings>();
			run.AttachPanels();
			// Startup screen, cell and states begin empty for each shot; later state, send and
			// save steps read them.
			run.startup = null;
			run.cell = null;
			run.states = null;
			// The near view: DISTANCE,PITCH,YAW. "-capturePhoneNear" overrides it.
			run.nearView = (150f, 0.62f, -1.0707964f);
			string phoneNear = Argument("-capturePhoneNear");
			if (phoneNear != null) {
				string[] parts = phoneNear.Split(',');
				// All three parts must parse with the invariant culture, so "120,0.5,-1" becomes
				// (120, 0.5, -1). Two parts, or any unreadable part, log an error and keep the
				// default.
				if (parts.Length == 3 && float.TryParse(parts[0], NumberStyles.Float,
				    CultureInfo.InvariantCulture, out float nd) && float.TryParse(parts[1], NumberStyles.Float,
				    CultureInfo.InvariantCulture, out float np) && float.TryParse(parts[2], NumberStyles.Float,
				    CultureInfo.InvariantCulture, out float ny)) {
					run.nearView = (nd, np, ny);
				} else {
					Debug.LogError("-capturePhoneNear " + phoneNear + ": give DISTANCE,PITCH,YAW.");
				}
			}
			// waited is the result flag the wait helpers leave behind; it starts true so a shot
			// that never waits has no failed wait to report.
			run.waited = true;
			bool ready = true;
			// Travel happens only when the shot names a site that differs from the open one; no
			// open site counts as different.
			if (run.shot.Site != null && bootstrap.Site?.siteId != run.shot.Site) {
				if (run.director == null) {
					fail(string.Format("{0}: the player is at {1}, and it has no planetary view to travel to {2}",
						run.shot, bootstrap.Site?.siteId, run.shot.Site));
					ready = false;
				} else {
					Debug.Log(string.Format("Shot list: {0} starts at {1}: travelling there from {2}.",
						run.shot, run.shot.Site, bootstrap.Site?.siteId));
					run.director.Interface.ClosePickerForCapture();
					run.ShowGlobe();
					run.director.Enter(run.shot.Site);
					// One frame passes after Enter before Traveling is read.
					yield return null;
					if (!run.director.Traveling) {
						fail(string.Format(
							"{0}: the travel to its site {1} did not start (the log's line before says why)", run.shot, run.shot.Site));
						ready = false;
					} else {
						// The landing wait is fixed at 180 s here, not taken from any step.
						yield return run.WaitForLanding(180f);
						if (!run.waited) {
							fail(string.Format("{0}: no landing at its site {1} within 180 s (phase {2})",
								run.shot, run.shot.Site, run.director.TravelPhase));
							ready = false;
						}
					}
				}
			}
			// A failed travel skips every step, but the cleanup after the loop still runs.
			if (ready) {
				// Any text SiteProblem returns fails the whole shot before its first step.
				string harness = run.SelectCell(true);
				if (harness != null) {
					fail(string.Format("{0}: {1}", run.shot, harness));
				} else {
					bool stepsStop = false;
					bool emoteHeld = false;
					bool failed = false;
					ShotList.Step interactStep = null;
					foreach (ShotList.Step step in run.shot.Steps) {
						// After an optional wait misses, steps are skipped up to and including the
						// next save. Steps after that save run again.
						if (stepsStop) {
							if (step.Kind == "save") {
								stepsStop = false;
							}
							continue;
						}
						Debug.Log(string.Format("Shot list: {0}, {1}", run.shot, step));
						// Each break below leaves only the switch; the check on failed at the end
						// of the loop is what stops the remaining steps.
						switch (step.Kind) {
						case "state":
							// Every state step first closes any open lab stage, whether or not it
							// is a globe state.
							run.CloseStages();
							if (ShotList.GlobeStates.Contains(step.Value)) {
								run.ShowGlobe();
								// Three frames pass after the globe is shown before any view is
								// set.
								for (int hop = 0; hop < 3; hop++) {
									yield return null;
								}
								// The loading screen is drawn into the interface target at the
								// run's scale, without clearing the target. It is held for
								// AdoptedChaseFit plus half a second of real time. The break then
								// skips the settle wait and the card log below.
								if (step.Value == "startup-loading") {
									run.startup = LoadingScreen.Show(false);
									run.startup.Panel.scale = run.scale;
									run.startup.Panel.targetTexture = run.interfaceTarget;
									run.startup.Panel.clearColor = false;
									float holdUntil = Time.realtimeSinceStartup + AdoptedChaseFit + 0.5f;
									while (Time.realtimeSinceStartup < holdUntil) {
										yield return null;
									}
									break;
								}
								if (step.Value == "globe-start") {
									run.director.CaptureView(null);
								} else if (step.Value == "globe-hawaii") {
									run.director.CaptureView(run.director.GlobeInput.StateFrame());
								} else if (step.Value == "globe-picker") {
									run.director.Interface.OpenPickerForCapture();
								} else if (step.Value == "globe-row-menu") {
									// A step without Row opens the menu of "ohia-lani"; a false
									// return fails the shot.
									if (!run.director.Interface.OpenRowMenuForCapture(step.Row ?? "ohia-lani")) {
										fail(string.Format(
											"{0}, {1}: no row menu for {2} in the project list", run.shot, step, step.Row ?? "ohia-lani"));
										failed = true;
										break;
									}
								} else if (step.Value == "globe-tutorials") {
									run.director.Interface.OpenTutorialsCardForCapture();
								} else if (step.Value == "globe-update-notice") {
									DesktopUpdate.ShowForCapture();
									run.director.CaptureView(null);
								}
								// globe-start settles for 2 s of real time and every other globe
								// state for 5 s.
								float settleUntil = Time.realtimeSinceStartup + (step.Value == "globe-start" ? 2f : 5f);
								while (Time.realtimeSinceStartup < settleUntil) {
									yield return null;
								}
								(Rect card, Vector2 refWindow) = run.director.Interface.CardBoxForTest;
								// Logs the card's box against its reference window. For example, a
								// card 400 pt wide in a 1000 pt window is 40% wide, and a right
								// edge at x 450 sits 500 - 450 = 50 pt left of the centre. A
								// negative value means the edge is past the centre.
								Debug.Log(string.Format(CultureInfo.InvariantCulture,
									"Capture: {0} {1} card {2:0}x{3:0} pt at ({4:0}, {5:0}) of {6:0}x{7:0}: {8:0}% wide, {9:0}% high, right edge {10:0} pt left of the centre",
									run.shot.Layout, step.Value, card.width, card.height, card.x, card.y,
									refWindow.x, refWindow.y, 100f * card.width / refWindow.x,
									100f * card.height / refWindow.y, refWindow.x / 2f - card.xMax));
								// The globe fit result is logged as PASS or FAIL but never fails
								// the shot.
								if (step.Value == "globe-start") {
									(bool globeFitted, string globeFit) = GlobeFitCheck.Run(run.director, run.hud);
									Debug.Log("Capture: " + run.shot.Layout + " globe fit " + (globeFitted ? "PASS" : "FAIL")
										+ ": " + globeFit);
								}
							} else {
								// Tool card states keep the current framing. Other states frame
								// "hex" when listed as near states and "overview" when not.
								if (!step.Value.StartsWith("toolcard-", StringComparison.Ordinal)) {
									run.Frame(ShotList.NearStates.Contains(step.Value) ? "hex" : "overview", null);
								}
								// The state's action is looked up by its name in run.states, then
								// the run dwells for that state.
								run.states[step.Value]();
								yield return run.Settle(step.Value);
							}
							break;
						case "press":
							// The element is searched for on every panel; a missing one fails the
							// step before any click.
							VisualElement pressTarget = FindElement(step.Value);
							if (pressTarget == null) {
								fail(string.Format("{0}, {1}: no element named {2} shows on any panel",
									run.shot, step, step.Value));
								failed = true;
								break;
							}
							// The panel is read before the click, so the move-away event below
							// goes to the panel the element was on.
							IPanel pressPanel = pressTarget.panel;
							// A null result from Click means no point of the element could take
							// the click.
							if (InterfaceClick.Click(pressTarget, EventModifiers.None, 1) == null) {
								fail(string.Format("{0}, {1}: the element {2} shows, but no point of it takes a click (covered, or off the screen)",
									run.shot, step, step.Value));
								failed = true;
								break;
							}
							// The pointer leaves the panel, so the picture shows no hover.
							Event away = new Event { type = EventType.MouseMove, mousePosition = new Vector2(-100f, -100f) };
							// The pooled event is returned to the pool when the using block ends.
							using (PointerMoveEvent move = PointerMoveEvent.GetPooled(away)) {
								if (pressPanel != null) {
									pressPanel.visualTree.SendEvent(move);
								}
							}
							yield return run.Settle(step.Value);
							break;
						// Starts a travel without waiting for it; a later waitFor step waits for
						// the cover or the landing, and the cleanup waits for any travel still
						// running.
						case "travel":
							run.CloseStages();
							if (run.director == null) {
								fail(string.Format("{0}, {1}: this player has no planetary view", run.shot, step));
								failed = true;
								break;
							}
							run.director.Interface.ClosePickerForCapture();
							run.ShowGlobe();
							run.director.Enter(step.Value);
							yield return null;
							if (!run.director.Traveling) {
								fail(string.Format("{0}, {1}: the travel to {2} did not start (the log's line before says why)",
									run.shot, step, step.Value));
								failed = true;
							}
							break;
						case "camera":
							// Any camera step drops the dog framing that a save would otherwise
							// repeat.
							interactStep = null;
							// "game" hands the camera to the player's controller and clears the
							// shot subject. Any later camera step turns the controller off again,
							// and so does the cleanup after the loop.
							if (step.Value == "game") {
								run.controller.enabled = true;
								stagePlayerCamera = true;
								ShotRecord.ClearSubject();
								// Four rendered frames let the new camera settle before the next
								// step reads or saves it.
								for (int sgI = 0; sgI < 4; sgI++) {
									run.camera.Render();
									yield return null;
								}
								break;
							}
							if (stagePlayerCamera) {
								run.controller.enabled = false;
								stagePlayerCamera = false;
							}
							// A dog framing is remembered in interactStep, so each later save
							// frames the dog again before its picture.
							if (step.Value == "dog") {
								if (!run.FrameDog(step)) {
									fail(string.Format("{0}, {1}: no adopted dog is drawn on this site",
										run.shot, step));
									failed = true;
									break;
								}
								interactStep = step;
							} else if (step.Value == "point" && step.Point.HasValue && step.View.HasValue) {
								// "point" with a "view": the player's controller framed at the point,
								// looking along yaw/pitch at distance.
								(float x, float z, float height) spot = step.Point.Value;
								(float distance, float pitch, float yaw) view = step.View.Value;
								// The point's height is measured from the ground, so the eye looks
								// at the ground height plus spot.height.
								float ground = bootstrap.GroundY(spot.x, spot.z);
								Vector3 at = SiteFrame.ToUnity(spot.x, ground + spot.height, spot.z);
								run.controller.FrameEye(
									CameraControl.EyeLevel.EyeToward(at, view.distance, view.pitch, view.yaw),
									view.pitch, view.yaw);
								// The subject key keeps up to two decimals, so x 12.5 and z 3 give
								// "shot list point 12.5,3".
								string key = "shot list point " + spot.x.ToString("0.##", CultureInfo.InvariantCulture)
									+ "," + spot.z.ToString("0.##", CultureInfo.InvariantCulture);
								// The ring centre sits on the ground below the point, not at the
								// raised point.
								Vector3[] ringCentres = { SiteFrame.ToUnity(spot.x, ground, spot.z) };
								ShotRecord.SetSubject(key, ringCentres, view.distance, null, false, null, at);
							} else {
								ShotRecord.ClearSubject();
								run.Frame(step.Value, step.View);
							}
							for (int sgI = 0; sgI < 4; sgI++) {
								run.camera.Render();
								yield return null;
							}
							break;
						case "hour":
							// The step's Number becomes the site's lighting hour; a site without
							// lighting fails the step.
							SiteLighting light = bootstrap.Lighting;
							if (light == null) {
								fail(string.Format("{0}, {1}: this site has no lighting to set", run.shot, step));
								failed = true;
								break;
							}
							light.hour = step.Number;
							light.Apply();
							for (int sgI = 0; sgI < 4; sgI++) {
								run.camera.Render();
								yield return null;
							}
							break;
						case "waitFor":
							string missed = null;
							// cover, cover-picture and landed need the planetary view; element,
							// seconds and text do not.
							if ((step.Value == "cover" || step.Value == "cover-picture" || step.Value == "landed")
							    && run.director == null) {
								missed = "this player has no planetary view";
							} else {
								switch (step.Value) {
								case "cover":
									// Waits until the travel cover's amount reaches the step's
									// Number, or until the step's Timeout runs out.
									yield return run.WaitFor(() => run.director.Cover.Amount >= step.Number, step.Timeout);
									if (!run.waited) {
										missed = string.Format("the travel cover stood at {0:0.00} of {1:0.00} after {2:0} s (phase {3})",
											run.director.Cover.Amount, step.Number, step.Timeout, run.director.TravelPhase);
									}
									break;
								case "cover-picture":
									yield return run.WaitFor(run.CoverPictureSettled, step.Timeout);
									// CoverLoading is checked before the wait's result, so the
									// step misses when the site loaded before the picture faded
									// in, even if the picture did appear.
									if (!run.director.Interface.CoverLoading) {
										missed = "the site loaded before the cover's picture faded in (travel to a site that is not loaded yet)";
									} else if (!run.waited) {
										missed = string.Format("the cover's picture did not settle in {0:0} s", step.Timeout);
									}
									break;
								case "landed":
									yield return run.WaitForLanding(step.Timeout);
									if (!run.waited) {
										missed = string.Format("no landing within {0:0} s (phase {1})", step.Timeout, run.director.TravelPhase);
									} else {
										// A landing counts only when SiteProblem(false) also
										// returns null.
										string landedProblem = run.SelectCell(false);
										if (landedProblem != null) {
											missed = landedProblem;
										}
									}
									break;
								case "element":
									yield return run.WaitFor(() => FindElement(step.Name) != null, step.Timeout);
									if (!run.waited) {
										missed = string.Format("no element named {0} showed within {1:0} s", step.Name, step.Timeout);
									}
									break;
								case "seconds":
									// A seconds wait always ends on time, so it never sets missed.
									yield return new WaitForSecondsRealtime(step.Number);
									break;
								case "text":
									yield return run.WaitFor(() => FindText(step.Phrase) != null, step.Timeout);
									if (!run.waited) {
										missed = string.Format("no text with \"{0}\" showed on any panel within {1:0} s", step.Phrase, step.Timeout);
									} else {
										// The text found is logged as it shows, not only the
										// phrase that was searched for.
										Debug.Log(string.Format("Shot list: {0}, {1}: \"{2}\" shows.", run.shot, step, FindText(step.Phrase)?.text));
									}
									break;
								}
							}
							// An unknown wait name matches no case, leaves missed null and passes.
							if (missed != null) {
								// An optional miss only logs a warning and starts the skip to the
								// next save; a required miss fails the shot.
								if (step.Optional) {
									Debug.LogWarning(string.Format("Shot list {0}: {1}, {2}: {3}; it is optional, so the steps up to the next save do not run.",
										source, run.shot, step, missed));
									stepsStop = true;
								} else {
									fail(string.Format("{0}, {1}: {2}", run.shot, step, missed));
									failed = true;
								}
							}
							break;
						case "send":
							// Sends the step's action to the open site, waits for the authority's verdict and, past it,
							// for the world of the verdict's revision, so the steps after it read the new world.
							SiteController receiving = bootstrap.Controller;
							WorldSession session = receiving?.Session;
							if (session == null) {
								fail(string.Format("{0}, {1}: no site is open to send it to", run.shot, step));
								failed = true;
								break;
							}
							// WithHex returns null when the action names $hex and the shot has no
							// cell.
							JObject action = ShotList.WithHex(step.Action, run.cell);
							if (action == null) {
								fail(string.Format("{0}, {1}: it names {2}, but the shot has no hex (\"cell\": \"none\", or no planted hex at {3})",
									run.shot, step, "$hex", bootstrap.Site?.siteId));
								failed = true;
								break;
							}
							// The newest plant in the shot's hex of the current world fills
							// $plant; null means the action named $plant and there was none to
							// use.
							action = ShotList.WithPlant(action, NewestPlant(WorldCells.Hex(session.World, run.cell)));
							if (action == null) {
								fail(string.Format("{0}, {1}: it names {2}, but hex {3} holds no planted plant in its tree slot",
									run.shot, step, "$plant", run.cell));
								failed = true;
								break;
							}
							// Every verdict heard while waiting is kept. A verdict without a
							// revision is stored as -1.
							var answers = new List<(string id, bool accepted, string note, long revision)>();
							Action<JObject, bool, string> heard = (resolved, accepted, note) =>
								answers.Add((resolved?.Value<string>("id"), accepted, note, resolved?.Value<long?>("revision") ?? -1L));
							// The handler is added before Submit, so a verdict that comes back at
							// once is still heard. The finally block removes it however the try
							// block ends.
							session.ActionResolved += heard;
							string sendNote = null;
							long sendRevision = -1L;
							try {
								(bool sent, string id, string portState) = receiving.Submit(action, null, false);
								if (!sent) {
									sendNote = "the game refused it before sending: " + portState;
								} else {
									// Only the verdict whose id matches the one Submit returned
									// ends the wait; verdicts for other actions are ignored.
									yield return run.WaitFor(() => answers.Exists(answer => answer.id == id), step.Timeout);
									if (!run.waited) {
										sendNote = string.Format("no answer from the authority within {0:0} s", step.Timeout);
									} else {
										var verdict = answers.First(answer => answer.id == id);
										if (!verdict.accepted) {
											sendNote = "the authority refused it: " + verdict.note;
										}
										// A refused verdict's revision is recorded too, but the
										// refusal fails the step before that revision is used.
										sendRevision = verdict.revision;
									}
								}
							} finally {
								session.ActionResolved -= heard;
							}
							if (sendNote != null) {
								fail(string.Format("{0}, {1}: {2}", run.shot, step, sendNote));
								failed = true;
								break;
							}
							// A revision of -1 means the verdict named none, so there is no world
							// to wait for.
							if (sendRevision >= 0L) {
								// A world without a revision gives null, and the comparison stays
								// false until one arrives.
								yield return run.WaitFor(() => (long?)session.World["revision"] >= sendRevision, step.Timeout);
								if (!run.waited) {
									fail(string.Format("{0}, {1}: the authority took it, but no world of revision {2} came within {3:0} s",
										run.shot, step, sendRevision, step.Timeout));
									failed = true;
									break;
								}
							}
							Debug.Log(string.Format("Shot list: {0}, {1}: the authority took {2} (revision {3}).",
								run.shot, step, action.ToString(Formatting.None), sendRevision));
							yield return run.Settle(step.Value);
							break;
						case "click":
							// Picks the first adopted dog that has a drawn body. With no dogs
							// view, picked stays default, so its body is null and the step fails.
							AdoptedDogs dogs = bootstrap.View != null ? bootstrap.View.AdoptedDogs : null;
							(string, GameObject, DogState) picked = dogs == null
								? default
								: dogs.Dogs.FirstOrDefault(dog => dog.Item2 != null);
							string name = picked.Item1;
							GameObject dogBody = picked.Item2;
							if (dogBody == null || bootstrap.Controller == null) {
								fail(string.Format("{0}, {1}: no adopted dog is drawn on this site",
									run.shot, step));
								failed = true;
								break;
							}
							// Aims at the dog's body centre when one is known, and at its
							// transform position when not.
							Vector3 dogSpot = dogs.BodyCentre(name) ?? dogBody.transform.position;
							bootstrap.Controller.ClickRayForTest(new Ray(run.camera.transform.position,
								dogSpot - run.camera.transform.position));
							// The selection is checked right after the click and again after the
							// dwell, so a selection that the interface clears while settling also
							// fails.
							if (bootstrap.Controller.SelectedAnimal != name) {
								fail(string.Format(
									"{0}, {1}: the click on {2} selected {3} (focus {4})", run.shot, step, name,
									bootstrap.Controller.SelectedAnimal ?? "no animal", bootstrap.Controller.Focus?.Kind ?? "none"));
								failed = true;
								break;
							}
							yield return run.Settle(step.Value);
							if (bootstrap.Controller.SelectedAnimal != name) {
								fail(string.Format("{0}, {1}: {2} was selected, but after the interface settled {3} is",
									run.shot, step, name, bootstrap.Controller.SelectedAnimal ?? "no animal"));
								failed = true;
								break;
							}
							Debug.Log(string.Format("Shot list: {0}, {1}: the click selected {2} ({3}), and it stays selected.",
								run.shot, step, name, bootstrap.Controller.SelectedAnimalName));
							break;
						case "key":
							// A key press whole, queued on the Input System keyboard: an optional held key first,
							// then the key, held for the step's seconds, then released.
							Key shotKey = ShotKey(step.Value).Value;
							// The keyboard device is added once and kept in shotKeyboard for later
							// steps and shots.
							if (shotKeyboard == null) {
								shotKeyboard = InputSystem.AddDevice<Keyboard>();
							}
							// Making it current lets code that reads the current keyboard see the
							// queued presses.
							shotKeyboard.MakeCurrent();
							if (step.With != null) {
								// The With key goes down alone for two frames before the main key
								// joins it.
								InputSystem.QueueStateEvent(shotKeyboard, new KeyboardState(ShotKey(step.With).Value));
								for (int held = 0; held < 2; held++) {
									yield return null;
								}
							}
							InputSystem.QueueStateEvent(shotKeyboard, step.With == null
								? new KeyboardState(shotKey)
								: new KeyboardState(ShotKey(step.With).Value, shotKey));
							for (int held = 0; held < 2; held++) {
								yield return null;
							}
							// A Number of 1.5 holds both keys for 1.5 s of real time beyond the
							// two frames above; zero or less releases them at once.
							if (step.Number > 0f) {
								float until = Time.realtimeSinceStartup + step.Number;
								while (Time.realtimeSinceStartup < until) {
									yield return null;
								}
								Debug.Log(string.Format("Shot list: {0}, {1}: held {2} {3:0.##} s.",
									run.shot, step, shotKey, step.Number));
							}
							// An empty keyboard state releases every key, the With key included.
							InputSystem.QueueStateEvent(shotKeyboard, new KeyboardState());
							for (int released = 0; released < 2; released++) {
								yield return null;
							}
							yield return run.Settle(step.Value);
							break;
						case "lab":
							if (step.Value == "character") {
								CharacterStage stage = bootstrap.CharacterLabStageForTest;
								if (stage == null) {
									// The character lab must already be open, from an earlier
									// state step.
									fail(string.Format("{0}, {1}: Character Lab stage is not open (enter state \"character-lab\" first)", run.shot, step));
									failed = true;
									break;
								}
								if (step.LabLighting != null) {
									// Lighting and ground names are checked before they are set;
									// an unknown name fails the step and skips the rest of the
									// setup.
									if (!CharacterStage.IsKnownLabLighting(step.LabLighting)) {
										fail(string.Format("{0}, {1}: unknown character lab lighting \"{2}\"",
											run.shot, step, step.LabLighting));
										failed = true;
										break;
									}
									stage.SetLabLighting(step.LabLighting);
								}
								if (step.LabGround != null) {
									if (!CharacterStage.IsKnownLabGround(step.LabGround)) {
										fail(string.Format("{0}, {1}: unknown character lab ground \"{2}\"",
											run.shot, step, step.LabGround));
										failed = true;
										break;
									}
									stage.SetLabGround(step.LabGround);
								}
								if (step.LabMember > 0) {
									// A 3xx member's asset pack is downloaded first, then shown.
									bool fetchPacks = step.LabMember >= 300 && !QualityTier.Mobile;
									CastPackFetch.Fetch fetch = fetchPacks ? CastPackFetch.Ensure(step.LabMember) : null;
									if (fetch != null) {
										// Waits until the fetch ends or CastPackWaitSeconds of
										// real time pass; the log below is written either way.
										float packUntil = Time.realtimeSinceStartup + CastPackWaitSeconds;
										while (!fetch.Done && Time.realtimeSinceStartup < packUntil) {
											yield return null;
										}
										Debug.Log(string.Format(
											"Shot list: {0}, {1}: member #{2} cast packs: {3} bytes missing, {4} files, {5:0.0} s{6}.",
											run.shot, step, step.LabMember, fetch.MissingBytes, fetch.MissingFiles,
											fetch.Clock.Elapsed.TotalSeconds,
											fetch.Succeeded ? "" : ", not on the device"));
										if (!fetch.Done) {
											fail(string.Format(
												"{0}, {1}: member #{2}'s packs did not download: no end after {3:0} s",
												run.shot, step, step.LabMember, CastPackWaitSeconds));
											failed = true;
											break;
										}
										if (fetch.Failure != null) {
											fail(string.Format(
												"{0}, {1}: member #{2}'s packs did not download: {3}",
												run.shot, step, step.LabMember, fetch.Failure));
											failed = true;
											break;
										}
									} else if (fetchPacks && PackAssets.Downloads) {
										Debug.Log(string.Format(
											"Shot list: {0}, {1}: member #{2} cast packs: 0 bytes missing, 0 files, 0.0 s (cache hit).",
											run.shot, step, step.LabMember));
									}
									// After showing the member, the stage's Problem and the number
									// it actually shows are both checked, so an unknown member
									// fails instead of saving another one.
									stage.ShowCastMember(step.LabMember);
									if (!string.IsNullOrEmpty(stage.Problem)) {
										fail(string.Format("{0}, {1}: {2}", run.shot, step, stage.Problem));
										failed = true;
										break;
									}
									int shownNumber = stage.ActiveNumber;
									if (shownNumber != step.LabMember) {
										fail(string.Format("{0}, {1}: the Character Lab has no member #{2} (it shows #{3})",
											run.shot, step, step.LabMember, shownNumber));
										failed = true;
										break;
									}
									// A member whose packs were fetched must be drawn with the
									// desktop v3 model.
									if (fetchPacks) {
										CastCharacterRig memberRig = stage.ActiveRig;
										if (memberRig != null && !memberRig.UsesDesktopV3) {
											fail(string.Format(
												"{0}, {1}: member #{2} shows the stand-in, not the desktop v3 model (cast-stand-in)",
												run.shot, step, step.LabMember));
											failed = true;
											break;
										}
									}
									// The same member fails when its rig reports
									// HasStandInTextures, and the message quotes the rig's
									// summary.
									if (fetchPacks) {
										CastCharacterRig texturedRig = stage.ActiveRig;
										if (texturedRig != null && texturedRig.HasStandInTextures) {
											fail(string.Format(
												"{0}, {1}: member #{2} uses stand-in textures: {3} (cast-stand-in)",
												run.shot, step, step.LabMember, texturedRig.StandInTextureSummary));
											failed = true;
											break;
										}
									}
								}
								if (step.LabMotion != null) {
									// Settle defaults to half a second when the step gives none.
									stage.SetLabMotionPose(step.LabMotion, step.LabSettle ?? 0.5f);
								}
								if (step.LabPreset != null) {
									stage.ApplyLabPresetImmediate(step.LabPreset);
								}
								if (step.LabYaw != null || step.LabPitch != null || step.LabDistance != null
									|| step.LabHeight != null) {
									stage.SetLabCameraExact(step.LabYaw, step.LabPitch, step.LabDistance, step.LabHeight);
								}
								// Any member, motion, emote or blink setting first applies the
								// blink override. With no emote, it clears the face and gives idle
								// micro-life back if an earlier step held it. It also sets the
								// wink to zero when no blink is given.
								if (step.LabMember > 0 || step.LabMotion != null || step.LabEmote != null || step.LabBlink != null) {
									stage.SetLabBlinkOverrideForTest(step.LabBlink);
									if (step.LabEmote == null && stage.ActiveFocusRig != null) {
										stage.ActiveFocusRig.ClearFacialEmoteForTest();
										if (emoteHeld) {
											stage.ActiveFocusRig.IdleMicroLifeEnabled = true;
											emoteHeld = false;
										}
										if (step.LabBlink == null) {
											stage.ActiveFocusRig.SetWink(0f, 0f);
										}
									}
								}
								if (step.LabEmote != null || step.LabBlink != null) {
									// Emote and blink need the focus rig. Idle micro-life is
									// turned off and emoteHeld is set, so a later lab step without
									// an emote turns it back on.
									CharacterFocusRig focusRig = stage.ActiveFocusRig;
									if (focusRig == null) {
										fail(string.Format("{0}, {1}: ActiveFocusRig is null", run.shot, step));
										failed = true;
										break;
									}
									focusRig.IdleMicroLifeEnabled = false;
									emoteHeld = true;
									if (step.LabEmote != null) {
										// The emote name is matched to FacialEmoteKind, ignoring
										// case.
										if (!Enum.TryParse(step.LabEmote, true, out FacialEmoteKind emoteKind)) {
											fail(string.Format("{0}, {1}: unknown emote \"{2}\"", run.shot, step, step.LabEmote));
											failed = true;
											break;
										}
										focusRig.TriggerFacialEmoteForTest(emoteKind, 1f, 3f);
									}
									if (step.LabBlink != null) {
										focusRig.SetWink(step.LabBlink.Value, step.LabBlink.Value);
									}
									// Sixteen steps of 0.05 s play 0.8 s of lab time so the emote
									// or blink takes hold. The stage is then paused, and a zero
									// step keeps the pose still for the picture.
									stage.LabPaused = false;
									for (int hold = 0; hold < 16; hold++) {
										stage.StepLabForTest(0.05f);
									}
									stage.LabPaused = true;
									stage.StepLabForTest(0f);
								}
								// One frame passes after the character setup before the next step.
								yield return null;
							} else if (step.Value == "dog") {
								DogStageLab dogLabStage = bootstrap.DogLabStageForTest;
								if (dogLabStage == null) {
									fail(string.Format("{0}, {1}: Dog Lab stage is not open (enter state \"dog-lab\" first)", run.shot, step));
									failed = true;
									break;
								}
								if (step.LabLighting != null) {
									// Dog lab lighting and ground names are parsed as enum names,
									// ignoring case.
									if (!Enum.TryParse(step.LabLighting, true, out DogLabLighting lightingKind)) {
										fail(string.Format("{0}, {1}: unknown dog lab lighting \"{2}\"", run.shot, step, step.LabLighting));
										failed = true;
										break;
									}
									dogLabStage.SetLighting(lightingKind);
								}
								if (step.LabGround != null) {
									if (!Enum.TryParse(step.LabGround, true, out DogLabGround groundKind)) {
										fail(string.Format("{0}, {1}: unknown dog lab ground \"{2}\"", run.shot, step, step.LabGround));
										failed = true;
										break;
									}
									dogLabStage.SetGround(groundKind);
								}
								if (step.LabBreed != null) {
									// A breed the stage can't show leaves a Problem, which fails
									// the step.
									dogLabStage.ShowBreed(step.LabBreed);
									if (!string.IsNullOrEmpty(dogLabStage.Problem)) {
										fail(string.Format("{0}, {1}: {2}", run.shot, step, dogLabStage.Problem));
										failed = true;
										break;
									}
								}
								if (step.LabMotion != null) {
									dogLabStage.SetMotionPose(step.LabMotion, step.LabSettle ?? 0.5f);
								}
								if (step.LabPreset != null) {
									dogLabStage.SetPresetImmediate(step.LabPreset);
								}
								if (step.LabYaw != null || step.LabPitch != null || step.LabDistance != null
									|| step.LabHeight != null) {
									dogLabStage.SetCameraExact(step.LabYaw, step.LabPitch, step.LabDistance,
										step.LabHeight);
								}
								yield return null;
							}
							break;
						case "save":
							if (step.Stage) {
								// The picture goes to the output folder and is named from the
								// shot's layout, a dash and the step's value, with ".png" added.
								string stageOut = Path.Combine(run.output, run.shot.Layout + "-" + step.Value + ".png");
								bool stageCaptured;
								string stageProblem;
								// The character lab is used when it is open; the dog lab is used
								// only when no character lab is open.
								if (bootstrap.CharacterLabStageForTest is CharacterStage capturedCharacterStage) {
									// Members from 300 up are checked for HasStandInTextures
									// before the lab's own screenshot is taken.
									if (capturedCharacterStage.ActiveNumber >= 300) {
										CastCharacterRig casualRig = capturedCharacterStage.ActiveRig;
										if (casualRig != null && casualRig.HasStandInTextures) {
											fail(string.Format(
												"{0}, {1}: member #{2} stage capture uses stand-in textures: {3} (cast-stand-in)",
												run.shot, step, capturedCharacterStage.ActiveNumber, casualRig.StandInTextureSummary));
											failed = true;
											break;
										}
									}
									stageCaptured = capturedCharacterStage.CaptureLabScreenshot(stageOut, out stageProblem, run.width,
										run.height);
								} else if (bootstrap.DogLabStageForTest is DogStageLab capturedDogStage) {
									stageCaptured = capturedDogStage.CaptureScreenshot(stageOut, out stageProblem, run.width, run.height);
								} else {
									fail(string.Format(
										"{0}, {1}: save \"stage\": true needs state \"character-lab\" or \"dog-lab\" open",
										run.shot, step));
									failed = true;
									break;
								}
								if (!stageCaptured) {
									fail(string.Format("{0}, {1}: stage capture failed: {2}", run.shot, step,
										stageProblem));
									failed = true;
									break;
								}
								// The shot record is written only after the stage picture was
								// saved.
								ShotRecord.Record();
								Debug.Log("Captured " + run.shot.Layout + "-" + step.Value + " (stage)");
								break;
							}
							// A dog framed by an earlier camera step is framed again, so the
							// picture follows where the dog has moved.
							if (interactStep != null) {
								if (!run.FrameDog(interactStep)) {
									fail(string.Format("{0}, {1}: the adopted dog is no longer drawn", run.shot, step));
									failed = true;
									break;
								}
								for (int sgI = 0; sgI < 4; sgI++) {
									run.camera.Render();
									yield return null;
								}
							}
							string watched = run.hud.ToolCardForTest;
							if (watched != null) {
								// Waits up to 30 frames for the tool card to be laid out, then
								// checks it either way.
								for (int rebuild = 0; rebuild < 30 && !run.hud.ToolCardLaidOutForTest; rebuild++) {
									yield return null;
								}
								string toolCardProblem = run.hud.ToolCardProblemForTest();
								if (toolCardProblem != null) {
									fail(string.Format("{0}, {1}: Aunty's tool card {2} fails: {3}",
										run.shot, step, watched, toolCardProblem));
									failed = true;
									break;
								}
								Debug.Log(string.Format("Shot list: {0}, {1}: Aunty's tool card {2} shows all its words, clear of its tools: {3}.",
									run.shot, step, watched, run.hud.ToolCardPlaceForTest()));
							}
							if (step.Shows != null) {
								VisualElement shown = FindElement(step.Shows);
								if (shown == null) {
									fail(string.Format("{0}, {1}: no element named {2} shows on any panel",
										run.shot, step, step.Shows));
									failed = true;
									break;
								}
								// The element is scrolled into view first. The returned text is
								// added to the messages below to say what was scrolled.
								string moved = ShotListShows.ScrollIntoView(shown);
								for (int settle = 0; settle < 2; settle++) {
									run.camera.Render();
									yield return null;
								}
								// Whether the element shows whole is judged from its pixels, after
								// two rendered frames.
								string blocked = ShotListShows.WhyNotShown(shown, run.PanelsAbove(shown));
								if (blocked != null) {
									fail(string.Format("{0}, {1}: the picture does not show {2} whole{3}: {4}",
										run.shot, step, step.Shows, moved, blocked));
									failed = true;
									break;
								}
								Debug.Log(string.Format("Shot list: {0}, {1}: {2} shows whole{3}.", run.shot, step, step.Shows, moved));
							}
							ShotList.Mutation mutation = step.Mutate;
							if (mutation != null) {
								// A temporary change for the picture, measured before and after, then put back.
								UiCheckMutation change = new UiCheckMutation(mutation);
								List<VisualElement> roots = run.Roots();
								VisualElement changed = change.Find(roots);
								if (changed == null) {
									fail(string.Format("{0}, {1}: no element {2} shows on any panel to change",
										run.shot, step, mutation));
									failed = true;
									break;
								}
								// These factors map panel points to output pixels. For example, a
								// 1080-pixel output over a 540-point panel gives 2. Max keeps a
								// zero-size panel from dividing by zero.
								Rect bounds = changed.panel.visualTree.worldBound;
								float presentX = run.width / Mathf.Max(1f, bounds.width);
								float presentY = run.height / Mathf.Max(1f, bounds.height);
								JObject before = UiCheckMutation.Measure(changed, presentX, presentY);
								// The element is measured before the change and again after two
								// rendered frames. Both measures are saved with the picture.
								change.Apply(changed);
								for (int rebuild = 0; rebuild < 2; rebuild++) {
									run.camera.Render();
									yield return null;
								}
								var track = new JObject();
								track["family"] = mutation.Family;
								track["spec"] = mutation.Spec;
								track["element"] = UiCheckExport.Path(changed);
								track["before"] = before;
								track["after"] = UiCheckMutation.Measure(changed, presentX, presentY);
								run.Capture(step.Value, track);
								// The change is reverted only after the picture is saved, then two
								// frames render the restored interface.
								change.Revert();
								for (int rebuild = 0; rebuild < 2; rebuild++) {
									run.camera.Render();
									yield return null;
								}
								Debug.Log(string.Format("Shot list: {0}, {1}: changed {2} for the picture, then put it back.",
									run.shot, step, mutation));
							} else {
								run.Capture(step.Value, null);
							}
							break;
						}
						// A failed step ends the loop, and no later step runs.
						if (failed) {
							break;
						}
					}
				}
			}
			// Cleanup runs after every shot, including ones that failed or never reached their
			// steps.
			ShotRecord.ClearSubject();
			// The player's controller is turned off again if the last camera step handed it the
			// camera.
			if (stagePlayerCamera && run.controller != null) {
				run.controller.enabled = false;
			}
			// Waits up to 180 s for any travel still running to end before the view is restored.
			if (run.director != null && run.director.Traveling) {
				yield return run.WaitFor(() => !run.director.Traveling, 180f);
			}
			run.director?.Interface.ClosePickerForCapture();
			// The bootstrap's current interface is used when it is a Hud, so the reset below
			// reaches the interface now shown.
			if (bootstrap.Interface is Hud liveHud) {
				run.hud = liveHud;
			}
			// Only phone shots reset the phone capture state.
			if (!run.shot.Desktop) {
				run.hud.PhoneCaptureReset();
			}
			run.CloseStages();
			// Panels routed into the interface target render to the screen again.
			foreach (PanelSettings panel in run.panels) {
				panel.targetTexture = null;
			}
			FixedCanvas.RestoreCamera(run.camera);
			SiteBootstrap.ApplyUsualRenderScale();
			// The active render texture is cleared before the two targets are released.
			RenderTexture.active = null;
			run.target.Release();
			run.interfaceTarget.Release();
			Destroy(run.target);
			Destroy(run.interfaceTarget);
			Destroy(run.readback);
			Destroy(run.interfaceReadback);
		}
	}
}
