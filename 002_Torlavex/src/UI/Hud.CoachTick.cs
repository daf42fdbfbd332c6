/*
 * Drives the tutorial coach on the HUD: TickCoach records step progress, sends the step-one
 * acknowledgement, picks which controls glow or get the pouch outline for the current step, and
 * frames the camera. SetPulses keeps the `pulsing` set in step with the chosen targets and adds or
 * removes halos. ApplyTutorialTools and LockSlot disable and hide controls the lesson has not
 * reached, remember them in `lockedByTutorial`, and later reveal them with Bloom or ShowAtOnce.
 * BeginLockPass decides between the two reveals. WinFootAbove, WinTop and WinTallest work out
 * where the win banner fits below the top row, and LoadPose guides the camera to a step's pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Play;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.UI {
	/// <summary>
	/// The HUD: a UI Toolkit document over the 3D scene.
	/// </summary>
	public sealed partial class Hud : MonoBehaviour, IFieldProjector {
		/// <summary>
		/// LoadPose sets this to the step of the pose it guided the camera to.
		/// </summary>
		public string LoadPoseStepForTest { get; private set; }
		public string SeedsLeadMovedForTest { get; private set; }
		public bool StartZoomPendingForTest {
			get { return startZoomAsked != null; }
		}
		public CameraView? StartZoomedForTest { get; private set; }
		public string BloomWidenedForTest { get; private set; }
		public bool BloomPendingForTest {
			// Pending while a backyard tutorial has a bloom area set that differs from the
			// tutorial's current area.
			get { return tutorial != null && tutorial.IsBackyard && bloomArea != null && bloomArea != tutorial.Area; }
		}
		public bool WinSweepRunningForTest {
			get { return winSweep == WinSweep.Running; }
		}
		public bool WinSweepRanForTest { get; private set; }
		public float SweepFadeForTest {
			get { return sweepFade; }
		}

		/// <summary>The lowest bottom edge among the shown top-row elements that overlap
		/// <paramref name="box"/> horizontally, with the name of the element it belongs to.</summary>
		(float, string)? WinFootAbove(Rect box) {
			(float, string)? lowest = null;
			// Counts a box only if it overlaps `box` by more than 1.5 px horizontally, and keeps
			// the lowest bottom edge. For example, a box at x 0–100 against `box` at x 98–200
			// overlaps by 2 and counts, while one against x 99–200 overlaps by 1 and does not.
			void Take(string name, Rect? shown) {
				if (shown is Rect h && Mathf.Min(h.xMax, box.xMax) - Mathf.Max(h.xMin, box.xMin) > 1.5f
					&& (lowest == null || h.yMax > lowest.Value.Item1)) {
					lowest = (h.yMax, name);
				}
			}
			foreach (var (label, element) in WinTopRow()) {
				var shown = ShownBox(element);
				// The coach chip's box is stretched down by WinChipTallerForTest, so the banner
				// clears the extra height.
				if (element == frCoach && WinChipTallerForTest > 0f && shown is Rect e)
					shown = new Rect(e.x, e.y, e.width, e.height + WinChipTallerForTest);
				Take(label, shown);
			}
			// On touch layouts the whole top row is also weighed as one box.
			if (touchActive) Take("the top row", TopRowBox());
			return lowest;
		}

		/// <summary>The element's world box, or null while it or an ancestor is hidden,
		/// detached, or has no size yet.</summary>
		static Rect? ShownBox(VisualElement element) {
			// A null panel means the element is not attached to a panel.
			if (element?.panel == null) return null;
			for (var scan = element; scan != null; scan = scan.parent) {
				// One hidden or undisplayed ancestor is enough to count the element as not shown.
				if (scan.resolvedStyle.display == DisplayStyle.None || scan.resolvedStyle.visibility == Visibility.Hidden)
					return null;
			}
			var box = element.worldBound;
			// The negated comparisons also reject a NaN width or height, because any comparison
			// with NaN is false.
			if (!(box.width > 0.5f) || !(box.height > 0.5f) || float.IsNaN(box.width)) return null;
			return box;
		}

		/// <summary>
		/// Centres the banner in the gap between `above` and `screenBottom`, lifts it to at least
		/// `roomTop`, then caps it so it ends by `roomBottom`. The cap is applied last, so it wins.
		/// Example: above 100, screenBottom 700 and height 200 give 300; with roomBottom 450 the
		/// result is min(300, 250) = 250.
		/// </summary>
		public static float WinTop(float above, float screenBottom, float roomTop, float roomBottom, float height) {
			return Mathf.Min(Mathf.Max(above + (screenBottom - above - height) / 2f, roomTop), roomBottom - height);
		}

		/// <summary>
		/// The room below `above`, minus a 12 px margin, never less than 120. For example,
		/// roomBottom 400 and above 300 give 88, which is raised to 120.
		/// </summary>
		public static float WinTallest(float above, float screenBottom, float roomBottom) {
			return Mathf.Max(120f, roomBottom - above - 12f);
		}

		/// <summary>True when a coach Step panel may pause play, record a run, or move its
		/// camera for this exact Tutorial; bare previews, Exit Orchard, and first-run travel
		/// leave no state behind.</summary>
		public static bool CanRecordTutorialProgress(bool siteMode, bool leavingForFirstRun, bool traveling) {
			return siteMode && !leavingForFirstRun && !traveling;
		}

		/// <summary>Ledger-shaped progress calls belong to the current coach Step panel.
		/// Previewed Tutorials, Exit Orchard, and unrelated local travel leave Records alone.</summary>
		void RecordTutorialProgress(Tutorial shown) {
			// Previews, restarts that are waiting or already sent, and any state for which
			// CanRecordTutorialProgress is false write nothing.
			if (shown == null || shown == orchardPreviewTutorial
				|| !CanRecordTutorialProgress(SiteMode, leavingForFirstRun, bootstrap.Director != null && bootstrap.Director.Traveling)
				|| restartWaits || restartSent != null) {
				return;
			}
			// Nothing has changed since the last write, so repeated calls on the same step do not
			// touch TutorialProgress.
			if (coachIdRecorded == shown.Id && coachStepRecorded == shown.Step
				&& coachWonRecorded == shown.Won) {
				return;
			}
			// Returns before the cached fields are updated, so the write is tried again once the
			// restart is no longer pending.
			if (TutorialProgress.RestartPending(shown.Site.id)) {
				return;
			}
			// Start and step are written only when the id or step changed, or when storage says
			// NotStarted. A change to Won alone goes straight to the state sync below.
			if (coachIdRecorded != shown.Id || coachStepRecorded != shown.Step
				|| TutorialProgress.State(shown.Id) == TutorialState.New) {
				TutorialProgress.MarkStarted(shown.Id);
				TutorialProgress.MarkStep(shown.Id, shown.Step);
			}
			TutorialState state = TutorialProgress.State(shown.Id);
			// Keeps the stored Done state matching Won in both directions, reopening a finished
			// tutorial if it is no longer won.
			if (shown.Won && state != TutorialState.Done) {
				TutorialProgress.MarkDone(shown.Id);
			} else if (!shown.Won && state == TutorialState.Done) {
				TutorialProgress.Reopen(shown.Id);
			}
			// Cached only after the writes, so the next call can tell whether anything changed.
			coachIdRecorded = shown.Id;
			coachStepRecorded = shown.Step;
			coachWonRecorded = shown.Won;
		}

		void TickCoach() {
			// Asked on every call, so the pause is released as soon as the tutorial ends or site
			// mode is left.
			controller?.AskPause(tutorial != null && SiteMode && TeachHoldsTime);
			if (SiteMode) NoteToolCardPress();
			if (SiteMode && !ToolCardOpen) TickToolCardTriggers();
			// When the tool card handles the tick, the rest of the coach work waits.
			if (SiteMode && TickToolCard()) return;
			if (tutorial == null || !SiteMode) {
				var glow = new List<VisualElement>();
				if (SiteMode) ToolGlowTargets(glow);
				// SetPulses runs only if something is to be added or removed. Halos already
				// pulsing are still ticked below.
				if (glow.Count > 0 || pulsing.Count > 0) SetPulses(glow);
				foreach (var glowing in pulsing) MarkHalo(glowing)?.Tick(Time.unscaledTime);
				PlacePouchOutline(false);
				HoldTeachGuide(false);
				// Dropped with the tutorial, not left true.
				coachMoving = false;
				HoldCoachMoveGuide(false);
				return;
			}
			RecordTutorialProgress(tutorial);
			HoldTeachGuide(TeachCardOpen);
			if (tutorial.StepId == "select" && !ackSent && controller.Selection.Contains(tutorial.Site.startHex)) {
				// Set before Submit so the request is sent once. It is cleared on refusal so a
				// later call retries.
				ackSent = true;
				var (ok, _, message) = controller.Submit(new JObject {
					["type"] = "tutorial.ack", ["step"] = 1
				});
				if (!ok) {
					ackSent = false;
					Debug.Log("Tutorial: the step 1 acknowledgement was refused (" + message + ").");
				}
			}
			var targets = new List<VisualElement>();
			bool outline = false;
			// A verb glows through its button (or frame cell); a flashed element joins as it is.
			void Glow(Verb verb) { var target = VerbTarget(verb); if (target != null) targets.Add(target); }
			void Flash(VisualElement element) { if (element != null) targets.Add(element); }
			// While the teach card is open its own targets replace the per-step switch.
			if (!coachHidden && TeachCardOpen) outline = TeachUpTargets(targets);
			else if (!coachHidden) {
				var s = coachSituation;
				// Case guards are tried in order and the first match wins. For a Soldera "fence"
				// step, a stopped fence with the goat outside glows Fence, a goat inside points at
				// the shoo target, and otherwise Fence glows only on Press.
				switch (tutorial.StepId) {
					case "raze" when tutorial.IsBackyard:
						if (s.RazeAsking) Flash(root.Q("pouch-raze-persist"));
						else if (!s.Razing && s.TargetSelected) Glow(Verb.Raze);
						break;
					case "plant" when tutorial.IsBackyard:
						outline = s.TargetSelected;
						break;
					case "fertilize" when tutorial.IsBackyard:
						if (s.TargetSelected) Glow(Verb.Fertilize);
						break;
					case "area" when tutorial.IsBackyard:
						if (s.RazeAsking) Flash(root.Q("pouch-raze-persist"));
						else if (s.AreaWeeds) Glow(Verb.Raze);
						else if (s.Razing || s.AreaSelected == 0) break;
						else outline = true;
						break;
					case "collect" when tutorial.IsBackyard:
						if (s.SeedsReady && s.TargetSelected) Glow(Verb.Collect);
						break;
					case "yard" when tutorial.IsBackyard:
						if (s.RazeAsking) Flash(root.Q("pouch-raze-persist"));
						else if (s.YardWeeds) Glow(Verb.Raze);
						else if (s.PouchEmpty) { if (s.SeedsReady && s.TargetSelected) Glow(Verb.Collect); break; }
						else if (!s.YardBare) break;
						else outline = true;
						break;
					case "fence" when tutorial.IsSoldera && solderaSituation.Fence == GameText.FencePart.Stop && !solderaSituation.GoatInside:
					case "wood" when tutorial.IsSoldera && solderaSituation.Fence == GameText.FencePart.Stop && !solderaSituation.GoatInside:
					case "restore" when tutorial.IsSoldera && solderaSituation.Fence == GameText.FencePart.Stop && !solderaSituation.GoatInside:
						Glow(Verb.Fence);
						break;
					case "fence" when tutorial.IsSoldera && solderaSituation.GoatInside:
					case "wood" when tutorial.IsSoldera && solderaSituation.GoatInside: {
						if (!solderaSituation.GoatSelected) break;
						var g = SolderaShooTarget; if (g != null) targets.Add(g);
						break;
					}
					case "fence" when tutorial.IsSoldera:
						if (solderaSituation.Fence == GameText.FencePart.Press) Glow(Verb.Fence);
						break;
					case "wood" when tutorial.IsSoldera:
						if (solderaSituation.WoodEnough && solderaSituation.Fence == GameText.FencePart.Press) Glow(Verb.Fence);
						break;
					case "restore" when tutorial.IsSoldera && solderaSituation.Economy && solderaSituation.PlantsSafe:
						// Both the Hold and Delete phases point at the Delete verb.
						switch (solderaSituation.Unfence) { case GameText.SolderaUnfence.Hold: case GameText.SolderaUnfence.Delete: Glow(Verb.Delete); break; }
						break;
					case "restore" when tutorial.IsSoldera && solderaSituation.AsksSecondFence:
						if (solderaSituation.Fence == GameText.FencePart.Press) Glow(Verb.Fence);
						break;
					case "compost" when tutorial.IsSoldera:
						if (!solderaSituation.Economy || solderaSituation.Compost == GameText.SolderaCompost.Fertilize) Glow(Verb.Fertilize);
						else if (solderaSituation.Compost == GameText.SolderaCompost.Clippings) {
							if (controller.PendingRaze != null) Flash(root.Q("pouch-raze-persist"));
							else if (controller.Selection.Count > 0) Glow(Verb.Raze);
						} else if (solderaSituation.Compost == GameText.SolderaCompost.BinOff) { var bin = ShownCompostBin; if (bin != null) targets.Add(bin); }
						break;
					// Placed before the other orchard cases, so a tree-first pending raze flashes
					// the persist button on every orchard step listed after it.
					case var _ when tutorial.IsOrchard && (controller.PendingRaze?.TreeFirst ?? false):
						Flash(root.Q("pouch-raze-persist"));
						break;
					case "shoo":
						if (!tutorial.IsOrchard || !orchardSituation.GoatSelected) break;
						var shoo = SolderaShooTarget; if (shoo != null) targets.Add(shoo);
						break;
					case "unfence":
						if (!tutorial.IsOrchard) break;
						switch (orchardSituation.Unfence) { case GameText.SolderaUnfence.Hold: case GameText.SolderaUnfence.Delete: Glow(Verb.Delete); break; }
						break;
					case "fence" when tutorial.IsOrchard && orchardSituation.FenceLesson:
					case "wood" when tutorial.IsOrchard && orchardSituation.FenceLesson:
						switch (orchardSituation.Fence) { case GameText.FencePart.Press: case GameText.FencePart.Stop: Glow(Verb.Fence); break; }
						break;
					case "gap" when tutorial.IsOrchard && !orchardSituation.NeedsWood:
						// The fence glow needs no active path and exactly one selected hex.
						if (controller.PathActive || controller.Selection.Count != 1) break;
						Glow(Verb.Fence);
						break;
					case "wood":
					case "gap":
					case "arrive":
					case "compare":
					case "clear":
						if (!tutorial.IsOrchard) break;
						// Priority order: a pending raze flashes persist, a razable selection
						// glows Raze, and otherwise remaining gold outlines the pouch unless the
						// Plant tool is already chosen.
						if (controller.PendingRaze != null) Flash(root.Q("pouch-raze-persist"));
						else if (controller.Selection.Count > 0 && OrchardSelectionRazes()) Glow(Verb.Raze);
						else if (orchardSituation.GoldLeft > 0 && controller.Tool != Tool.Plant) outline = true;
						break;
					case "compost":
						if (!tutorial.IsOrchard) break;
						var orchardBin = ShownCompostBin; if (orchardBin != null) targets.Add(orchardBin);
						break;
					case "plant":
					case "next":
					case "rest":
						if (tutorial.IsOrchard && controller.Tool != Tool.Plant) outline = true;
						break;
				}
				TeachTargets(targets);
				if (BankPulses) {
					// Which element stands for the seed bank depends on the touch layout and
					// Frame5.
					var bankNow = touchActive ? (Frame5 ? frMenu : frBank) : dockSeedBank;
					if (bankNow != null) targets.Add(bankNow);
				}
				if (BankPulses && touchActive && Frame5 && frMenuSeedBank?.panel != null)
					targets.Add(frMenuSeedBank);
				if (SkillsAsideGlows) {
					var personEntry = SkillsPersonEntry;
					if (personEntry != null && Displayed(personEntry)) targets.Add(personEntry);
				}
			}
			// Tool glows are added on every path, including with the teach card open.
			ToolGlowTargets(targets);
			SetPulses(targets);
			PlacePouchOutline(outline);
			if (TeachCardOpen) PlaceTeachLeader();
			SolderaCamera();
			BloomCamera();
			StartHexCamera();
			var now = Time.unscaledTime;
			foreach (var e in pulsing) MarkHalo(e)?.Tick(now);
			if (pouchOutline?.parent != null) pouchOutline.Tick(now);
			// Fires once per step: after 45 s without the teach card open, coachRepeated stops
			// further flashes.
			if (!coachHidden && !TeachCardOpen && !coachRepeated
				&& Time.unscaledTime - coachStepAt > 45f) {
				coachRepeated = true;
				coachCard.RemoveFromClassList("coach-flash");
				// Removing the class and adding it back a little later lets the flash start again.
				coachCard.schedule
					.Execute(() => coachCard.AddToClassList("coach-flash"))
					.ExecuteLater(30); // strip, then re-add
			}
		}

		/// <summary>The seed bank pulses after the win until the player has opened it once.</summary>
		bool BankPulses {
			get {
				// A side effect of the getter: once the seed bank has been opened, bankVisited
				// stays true and the pulse stops.
				if (SeedBankOpen) bankVisited = true;
				return tutorial.StepId == "won" && winShown && !bankVisited && !DialogOpen && !BonusLeading;
			}
		}

		void ClearPulses() { SetPulses(new List<VisualElement>()); }
		void SetPulses(List<VisualElement> targets) {
			// Copied to a list because `pulsing` is changed inside the loop.
			foreach (var e in pulsing.Where(e => !targets.Contains(e)).ToList()) {
				e.RemoveFromClassList("tutorial-highlight");
				TutorialHalo.Unmark(e, haloLayer);
				pulsing.Remove(e);
			}
			// The filter is evaluated as the loop runs, so a target listed twice is added only
			// once.
			foreach (var e in targets.Where(e => !pulsing.Contains(e))) {
				e.AddToClassList("tutorial-highlight");
				MarkHalo(e);
				pulsing.Add(e);
			}
		}

		TutorialHalo MarkHalo(VisualElement element) {
			if (haloLayer == null) return null;
			for (var scan = element; scan != null; scan = scan.hierarchy.parent) {
				// A halo for an element inside the dialog layer would draw beneath the dialog, so
				// it gets none. The warning is logged once per element name, with an empty string
				// standing in for a null name.
				if (scan == dialogLayer) {
					if (haloInDialogLogged.Add(element.name ?? ""))
						Debug.LogWarning("Tutorial: " + element.name + " is inside a dialog, so its halo would draw under it; it gets none.");
					return null;
				}
			}
			return TutorialHalo.Mark(element, haloLayer);
		}

		/// <summary>Gates the play-loop controls this tutorial has not reached.</summary>
		void ApplyTutorialTools() {
			// The first desktop pass after a different pass is not steady, so its unlocks show at
			// once without a bloom.
			BeginLockPass(LockPass.Desktop);
			foreach (var (key, button) in verbButtons) {
				var verb = key.Item1;
				var slot = key.Item2;
				// Only the buttons with slot -1 are gated here.
				if (slot != -1) continue;
				LockSlot(button, tutorial != null && !tutorial.Unlocked(verb),
					hides: null, keepsPlace: true);
				if (verb == Verb.Raze || verb == Verb.Collect) {
					var gear = button.Q(null, "verb-gear");
					// The gear appears when there is no tutorial or when filters are unlocked.
					if (gear != null) Show(gear, tutorial == null || tutorial.FiltersUnlocked);
				}
			}
			root.EnableInClassList(TutorialWorldClass, tutorial != null);
			if (deselectButton != null)
				LockSlot(deselectButton, tutorial != null && !tutorial.DeselectUnlocked, null, true);
			foreach (var (button, _) in pouchCards)
				LockSlot(button, tutorial != null && !tutorial.PouchUnlocked, null, true);
			if (allSeeds != null) LockSlot(allSeeds, tutorial != null && !tutorial.PouchUnlocked, null, true);
			if (dockSeedBank != null) LockSlot(dockSeedBank, tutorial != null && !tutorial.SeedBankUnlocked, null, true);
			LockSlot(landResources?.Chipper, tutorial != null && !tutorial.ChipperUnlocked);
			// An unlock enables the chipper again, so a chipper marked "switch-dead" is turned off
			// once more.
			if (landResources?.Chipper is Button chipper && chipper.enabledSelf && chipper.ClassListContains("switch-dead"))
				chipper.SetEnabled(false);
		}

		/// <summary>One element the tutorial should not let the player use yet.</summary>
		void LockSlot(VisualElement element, bool locked, VisualElement hides = null,
				bool keepsPlace = false) {
			if (element == null) return;
			element.EnableInClassList(TutorialLockedClass, locked);
			if (locked) {
				// By default the element hides itself.
				hides ??= element;
				element.SetEnabled(false);
				lockedByTutorial[element] = hides;
				// keepsPlace hides the element but keeps its layout space. Otherwise it is removed
				// with display none. Each branch also clears the other style so the two never
				// combine.
				if (keepsPlace) {
					if (hides.style.display == DisplayStyle.None) hides.style.display = StyleKeyword.Null;
					if (hides.style.visibility != Visibility.Hidden) hides.style.visibility = Visibility.Hidden;
				} else {
					if (hides.style.display != DisplayStyle.None) hides.style.display = DisplayStyle.None;
					if (hides.style.visibility == Visibility.Hidden) hides.style.visibility = StyleKeyword.Null;
				}
				// Applied now so a later reveal starts from the bloom's start state.
				hides.AddToClassList(ToolBloomStartClass);
				return;
			}
			VisualElement lockHosted;
			// Only elements this method locked are unlocked. An element that was never locked
			// keeps its own enabled state and styles.
			if (!lockedByTutorial.Remove(element, out lockHosted)) return;
			element.SetEnabled(true);
			lockHosted.style.display = StyleKeyword.Null;
			lockHosted.style.visibility = StyleKeyword.Null;
			// The animated reveal is used only during a steady pass in site mode with a tutorial.
			// Any other unlock appears at once.
			if (tutorial != null && SiteMode && lockPassSteady) Bloom(lockHosted);
			else ShowAtOnce(lockHosted);
		}

		/// <summary>The spot appears the instant its lock lifts, ready to be gone to.</summary>
		static void ShowAtOnce(VisualElement element) {
			// A zero transition makes removing the start class take effect immediately.
			element.style.transitionDuration = new StyleList<TimeValue>(
				new List<TimeValue> { new TimeValue(0f, TimeUnit.Second) });
			element.RemoveFromClassList(ToolBloomStartClass);
			bool back = false;
			// After 300 ms the bloom class is removed, but only if the layout has changed by then.
			element.RegisterCallbackOnce<GeometryChangedEvent>(e => back = true);
			element.schedule.Execute(() => { if (back) element.RemoveFromClassList(ToolBloomClass); })
				.StartingIn(300);
		}

		void BeginLockPass(LockPass pass) {
			// A pass is steady only when the same pass ran last time.
			lockPassSteady = lastLockPass == pass;
			lastLockPass = pass;
		}

		Color JobColour(JobVerb verb) {
			return ActionPalette.Of(verb, root.ClassListContains(TutorialWorldClass));
		}

		static void Bloom(VisualElement element) {
			element.style.transitionDuration = StyleKeyword.Null;
			element.AddToClassList(ToolBloomClass);
			element.AddToClassList(ToolBloomStartClass);
			bool grown = false;
			// The start class is removed on the first geometry change. If none comes, it is
			// removed after 300 ms.
			element.RegisterCallbackOnce<GeometryChangedEvent>(e => {
				grown = true;
				element.RemoveFromClassList(ToolBloomStartClass);
			});
			element.schedule.Execute(() => { if (!grown) element.RemoveFromClassList(ToolBloomStartClass); })
				.StartingIn(300);
			// The bloom class itself is removed after 2350 ms.
			element.schedule.Execute(() => element.RemoveFromClassList(ToolBloomClass))
				.StartingIn(2350);
		}

		void LoadPose(ISiteCamera camera, string area) {
			// If the player moved the camera within the last second, the pending pose is dropped
			// rather than retried.
			if (camera.LastPlayerMoveAt > 0f && Time.unscaledTime - camera.LastPlayerMoveAt < 1f) {
				loadPosePending = false;
				return;
			}
			// These returns leave loadPosePending as it is, so the pose is tried again later.
			if (DialogOpen) return;
			var director = bootstrap.Director;
			if (director != null && director.Traveling || camera.Guiding) return;
			loadPosePending = false;
			// In the yard step, a pose toward the plant with seeds takes priority over the step's
			// own pose.
			if (tutorial.StepId == "yard") {
				var seedsPose = SeedsPose(seedsLead);
				if (seedsPose != null) {
					seedsLeadSeen = seedsLead;
					LoadPoseStepForTest = seedsPose.Step;
					GuideToPose(camera, seedsPose, PoseView(camera, seedsPose, new[] { seedsLead }), LoadPoseSeconds,
						string.Format("the yard loaded at step {0} with the pouch empty: the plant with seeds in hex {1}", tutorial.Step, seedsLead), true);
					return;
				}
			}
			var pose = PoseOf(tutorial);
			if (pose == null) return;
			IEnumerable<string> hexes;
			// Hexes to frame: the yard's hexes, area2 plus the start hex, or only the start hex.
			if (area == "yard") hexes = tutorial.Site.yard;
			else if (area == "area2") hexes = tutorial.Site.area2.Append(tutorial.Site.startHex);
			else hexes = new[] { tutorial.Site.startHex };
			LoadPoseStepForTest = pose.Step;
			GuideToPose(camera, pose, PoseView(camera, pose, hexes), LoadPoseSeconds,
				string.Format("the yard loaded at step {0}", tutorial.Step), true);
		}
	}
}
