/*
 * Plays the game from inside as a player would, by tapping or clicking hexes, interface parts and
 * the score panel, and records each expectation through Check and Debug.Log. ClickHexOnce is the
 * core hex tap: it brings the hex into view, handles gold-marked hexes and ground hidden under the
 * selected hex's plants, taps, then waits for the selection. The other helpers find clear ground
 * points, count seeds, collect visible interface elements and scroll a part into view before a
 * finger presses it. ScoreChecks reads the win dialog, and TutorialReopenTest follows a reopened
 * yard back to the globe. Everything reads shared state through bootstrap and playTouch, and gold
 * taps add to the goldShots and goldTapSteps sets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.UI;
using Torlavex.World;
using Torlavex.Tutorials;

namespace Torlavex.Play {
    public sealed partial class PlayerSelfTest : MonoBehaviour {
        /// <summary>
        /// Selects one hex by mouse click or, in touch mode, by a finger tap. The touch path
        /// snapshots the selection before the tap, may move the finger off the hex's middle, and
        /// retries a multi-selection tap. Only a tap on a hex that still carries a gold mark goes
        /// on to the final check that the tap selects that hex alone.
        /// </summary>
        private IEnumerator ClickHexOnce(SiteData.Cell cell, string what) {
            var selection = bootstrap.Controller.Selection;
            if (playTouch && selection.Count == 1 && selection.Contains(cell.index)) {
                Debug.Log($"SelfTest: {what} is already selected alone; a tap would deselect it, so the player does not tap it.");
                yield break;
            }
            // A gold-marked hex that is already on screen is tapped where it is, and IntoField is
            // skipped. Every other hex is first brought into the field.
            bool goldFirst = playTouch && bootstrap.Controller.GuideShown.Contains(cell.index);
            if (!goldFirst || !InCameraPixels(ScreenOf(cell)))
                yield return IntoField(cell, what);
            var screen = ScreenOf(cell);
            // These stay empty, and goldTap stays false, on the mouse path. They only feed the
            // failure log and the gold check.
            var selectedBefore = "";
            var plantBefore = "";
            var tapTook = "";
            string goldStep = null;
            var goldTap = false;
            var shown = InCameraPixels(screen);
            Check(shown, $"{what} is on screen ({screen})");
            // When the hex can't be brought on screen, the method ends after the failed check
            // without tapping.
            if (!shown) yield break;
            if (playTouch) {
                // Waiting 0.1 s past the double-tap window keeps this tap from pairing with an
                // earlier one.
                yield return new WaitForSecondsRealtime(
                    bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                // A tap can act when it lands: a world that moved between the
                // two taps shifts the hex, so the screen position is measured
                // again from where the hex is for that tap.
                if (!goldFirst || !InCameraPixels(ScreenOf(cell)))
                    yield return IntoField(cell, what);
                screen = ScreenOf(cell);
                // The guide mark is read again after the wait. If a hex beside it is selected
                // first, the gold tap starts from a different selection, and that may move the
                // view, so the position is measured once more.
                if (bootstrap.Controller.GuideShown.Contains(cell.index)) {
                    yield return SelectBesideGold(cell, what);
                    if (!InCameraPixels(ScreenOf(cell)))
                        yield return IntoField(cell, what);
                    screen = ScreenOf(cell);
                    Debug.Log($"SelfTest: the gold hex {what} at {screen}: interface there {bootstrap.Interface.InterfaceAt(screen)} ({PickChain(FingerTarget(screen))}).");
                    // Selecting the neighbour can remove the mark, so goldTap reflects the mark as
                    // it stands right before the tap.
                    goldTap = bootstrap.Controller.GuideShown.Contains(cell.index);
                    goldStep = bootstrap.Controller.Tutorial?.StepId;
                    if (!goldTap)
                        Debug.Log($"SelfTest: {what} lost its gold guide mark when the hex beside it was selected; the tap goes on as any other.");
                }
                // When one other hex is selected, a plant of that hex drawn over this hex's middle
                // would catch the tap. A clear ground point of this hex is used instead when one
                // exists; otherwise the middle is kept.
                if (!goldTap && bootstrap.Controller.Selection.Count == 1) {
                    var sel = bootstrap.Controller.SelectedCell;
                    if (sel != null && sel.index != cell.index && bootstrap.Controller.TouchPlantAt(screen, sel) is { } hidden) {
                        var away = GroundClearOfCrowns(cell, sel);
                        if (away != null) {
                            Debug.Log($"SelfTest: {hidden} of the selected hex {sel.index} shows over the middle of {what}; the player taps its ground clear of it, at {away.Value}.");
                            screen = away.Value;
                        } else
                            Debug.Log($"SelfTest: {hidden} of the selected hex {sel.index} shows over the middle of {what}, and no ground of it on the screen is clear of that hex's trees; the tap on its middle picks the tree.");
                    }
                }
                selectedBefore = string.Join(",", bootstrap.Controller.Selection);
                // The plant under the finger is recorded as "none" when TouchPlantAt gives null.
                plantBefore = bootstrap.Controller.TouchPlantAt(screen, bootstrap.Controller.SelectedCell) ?? "none";
                // several only applies to non-gold taps made under Hud.Frame5 while more than one
                // hex is selected; it allows the retries below.
                var several = !goldTap && Hud.Frame5 && bootstrap.Controller.Selection.Count > 1;
                // The conditions short-circuit, so goldShots.Add runs only for a gold tap with a
                // known step. Add is false for a step already in the set, so each step gets at
                // most one before/after capture pair.
                var goldShot = goldTap && goldStep != null
                    && goldShots.Add(goldStep) ? $"goldtap-{goldStep}" : null;
                if (goldShot != null) yield return SaveTutorialCapture(goldShot + "-before");
                // The tap's duration is kept in real seconds and in frames, for the failure log
                // only.
                var tapFrom = Time.realtimeSinceStartup;
                var tapFrame = Time.frameCount;
                yield return FieldTap(screen, "click-hex", what);
                tapTook = $"{Time.realtimeSinceStartup - tapFrom:0.000} s over {Time.frameCount - tapFrame} frames";
                if (goldShot != null) {
                    yield return Frames(3);
                    yield return SaveTutorialCapture(goldShot + "-after");
                }
                // Up to two more taps, each after the double-tap wait, while the hex is still
                // unselected and no animal was picked. For example, three hexes selected where the
                // first tap left two gives at most two retries.
                for (var more = 0;
                        several && more < 2
                        && !bootstrap.Controller.Selection.Contains(cell.index)
                        && bootstrap.Controller.SelectedAnimal == null;
                        more++) {
                    Debug.Log($"SelfTest: the tap on {what} left {bootstrap.Controller.Selection.Count} of {selectedBefore.Split(',').Length} hexes selected (several were); the player taps it again.");
                    yield return new WaitForSecondsRealtime(
                        bootstrap.CameraController.Touches.DoubleTapSeconds + 0.1f);
                    yield return IntoField(cell, what);
                    screen = ScreenOf(cell);
                    yield return FieldTap(screen, "click-hex", what);
                }
            } else yield return Click(screen);
            // Both input paths wait up to 3 s for the hex to join the selection.
            yield return WaitFor(
                () => bootstrap.Controller.Selection.Contains(cell.index), 3f);
            var chips = bootstrap.Controller;
                // The detailed state is logged only on failure. The touch-only part adds the
                // pre-tap snapshot and the tap's timing.
                if (!chips.Selection.Contains(cell.index))
                Debug.Log($"SelfTest: after the {(playTouch ? "tap" : "click")} on {what} at {screen}: selected {string.Join(",", chips.Selection)}; animal {chips.SelectedAnimal ?? "none"}; focus {chips.Focus?.Kind ?? "none"}; the hex under it {chips.CellAt(screen)?.index ?? "none"}; interface there {bootstrap.Interface.InterfaceAt(screen)} ({PickChain(FingerTarget(screen))}); brush {chips.BrushSelect}, tool {chips.ActiveBrush?.ToString() ?? "none"}" +
                    (playTouch ? $"; before the tap selected {selectedBefore}, its plant under the finger {plantBefore}; the tap took {tapTook}; picked plants now {string.Join(",", chips.PlantSelection)}" : "") + ".");
            // Everything below applies only to a tap that found the gold mark in place.
            if (!goldTap) yield break;
            // steps.js gold-taps: a tap on a guide's hex selects it alone, from
            // whatever was selected (one-pick-selectone: restated by 03.pounce as
            // the player can tap just that one hex to select it).
            var alone = chips.Selection.Count == 1
                && chips.Selection.Contains(cell.index);
            Check(alone,
                $"step {goldStep}: one tap on the gold hex {what} selects it alone, with {selectedBefore} selected before (that hex's plant under the finger: {plantBefore}; selected now {string.Join(",", chips.Selection)})");
            // An empty selection joins to "", which splits to one empty id, so empty ids are
            // skipped. The step is recorded only when the hex ended up alone after some other hex
            // had been selected.
            if (alone && selectedBefore.Split(',').Any(id => id != "" && id != cell.index))
                goldTapSteps.Add(goldStep);
        }

        /// <summary>A point on the cell's own ground, within its apothem, that
        /// no plant of the selected hex covers and no interface hides. Null
        /// when the screen shows none.</summary>
        private Vector2? GroundClearOfCrowns(SiteData.Cell cell, SiteData.Cell selected) {
            // Candidates are tried nearest first, and the first that passes every test is
            // returned.
            var controller = bootstrap.Controller;
            var cam = bootstrap.CameraController.GetComponent<Camera>();
            var apothem = Apothem(cell);
            // Ring 0 is the single centre point. Rings 1 to 3 have twelve points each at 30°
            // steps, at radius apothem × DecorFarMostInOneBin × ring. For example, ring 2 with i =
            // 3 is at 90°, straight along +z at twice the ring step.
            for (int ring = 0; ring <= 3; ring++) {
                int points = ring == 0 ? 1 : 12;
                for (int i = 0; i < points; i++) {
                    var angle = i * Mathf.PI / 6f;
                    // The height is sampled from the ground at the same x and z, so the candidate
                    // lies on the terrain.
                    var world = new Vector3(
                        cell.x + Mathf.Cos(angle) * apothem * DecorFarMostInOneBin * ring,
                        bootstrap.GroundY(cell.x + Mathf.Cos(angle) * apothem * DecorFarMostInOneBin * ring,
                                          cell.z + Mathf.Sin(angle) * apothem * DecorFarMostInOneBin * ring),
                        cell.z + Mathf.Sin(angle) * apothem * DecorFarMostInOneBin * ring);
                    // Site coordinates are turned into Unity space before projection through the
                    // camera.
                    var point = SiteFrame.ToUnity(world.x, world.y, world.z);
                    var screen = cam.WorldToScreenPoint(point);
                    var at = new Vector2(screen.x, screen.y);
                    // A z of zero or less means the point is behind the camera, and off-screen
                    // points can't be tapped.
                    if (screen.z <= 0 || !InCameraPixels(at)) continue;
                    // The point must pick this same cell and not a neighbour drawn there.
                    if (controller.CellAt(at)?.index != cell.index) continue;
                    if (controller.TouchPlantAt(at, selected) != null) continue;
                    if (bootstrap.Interface.InterfaceAt(at)) continue;
                    return at;
                }
            }
            return null;
        }
        private List<string> OtherSeedKinds() {
            // A missing world, seed bank or carried list gives an empty list rather than an error.
            var carried = bootstrap.Controller.World?["seedBank"]?["carried"] as JArray;
            // A stock counts when fresh plus dry is above zero, with a missing count read as 0.
            // Stocks without a species are dropped, and a species listed twice appears twice.
            return (carried?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                .Where(stock => ((long?) stock["fresh"] ?? 0) + ((long?) stock["dry"] ?? 0) > 0)
                .Select(stock => (string) stock["species"])
                .Where(kind => kind != null)
                .ToList();
        }

        /// <summary>
        /// False when there is no tutorial or when the cell is drawn as surroundings. After the
        /// win, any cell outside the yard counts; before it, only cells the tutorial reports as
        /// locked.
        /// </summary>
        private bool OutsideOpenArea(SiteData.Cell cell) =>
            bootstrap.Controller.Tutorial is {} tutorial && !bootstrap.Site.DrawnAsSurroundings(cell)
                && (tutorial.Won ? !tutorial.Site.yard.Contains(cell.index)
                    : tutorial.Locked(cell.index, null));

        /// <summary>
        /// Wild seeds sum the counts of the plan's wild entries. Otherwise it sums seeds only from
        /// planted entries flagged preExisting, with missing seeds read as 0.
        /// </summary>
        private int SeedsIn(SiteData.Cell cell, bool wild, string filter) {
            var plan = SiteRules.CollectByFilter(bootstrap.Controller.World, cell, filter, bootstrap.Controller.Catalog);
            return wild ? plan.Wild.Sum(w => w.Seeds)
                : plan.Planted.Where(p => (bool?) p["preExisting"] == true).Sum(p => (int?) p["seeds"] ?? 0);
        }

        private IEnumerator TapSelectionClose() {
            // With nothing selected there is nothing to close, and no check is made.
            if (bootstrap.Controller.Selection.Count == 0) yield break;
            // The × is checked only without Hud.Frame5, where the selection's box carries it.
            // Under Hud.Frame5 the touch deselect is a plain tap.
            if (!Hud.Frame5) {
                var close = FrameCell("frame-deselect");
                Check(close != null && Visible(close), "a selected hex has the × of its box");
            }
            yield return TouchDeselect(Hud.Frame5
                ? "a tap that clears the selection" : "the × of the selection's box");
            // Six frames pass before the selection is expected to be empty.
            yield return Frames(6);
            Check(bootstrap.Controller.Selection.Count == 0, "the player clears the selection");
        }

        private IEnumerator PressPart(VisualElement element, string what) {
            // Mouse mode and Buttons go through Act. Other parts are pressed by a finger at their
            // centre, after being scrolled into view when they sit in a ScrollView.
            if (!playTouch || element is Button) {
                yield return Act(element, what);
                yield break;
            }
            Check(element != null, $"{what} is present");
            if (element == null) yield break;
            var panel = element.GetFirstAncestorOfType<ScrollView>();
            if (panel != null) {
                var view = panel.contentViewport.worldBound;
                // The half-pixel slack absorbs rounding in layout bounds.
                const float slack = 0.5f;
                if (element.worldBound.yMin < view.yMin - slack || element.worldBound.yMax > view.yMax + slack) {
                    // A part taller than the viewport is scrolled so its top meets the view's top;
                    // any other part is scrolled fully into view. The check below accepts either
                    // result.
                    if (element.worldBound.height > view.height + slack)
                        panel.scrollOffset = new Vector2(panel.scrollOffset.x,
                            element.ChangeCoordinatesTo(panel.contentContainer, Vector2.zero).y);
                    else ScrollFullyTo(panel, element);
                    yield return Frames(3);
                    var r = element.worldBound;
                    Check(r.yMin >= view.yMin - slack && (r.yMax <= view.yMax + slack || r.yMin <= view.yMin + slack),
                        $"{what} scrolls whole into its list's view, or from its top where the view is shorter ({r} in {view})");
                }
            }
            var point = PanelCenter(element);
            // The centre's y is flipped against Screen.height before conversion to panel space,
            // and the element that panel picks there is what a finger would hit.
            var screen = element.panel.Pick(RuntimePanelUtils.ScreenToPanel(element.panel, new Vector2(point.x, Screen.height - point.y)));
            // A pick on a child of the part still counts as hitting it.
            Check(screen == element || element.Contains(screen), $"a finger on {what} picks it (picked '{screen?.name}' [{string.Join(" ", screen?.GetClasses() ?? Array.Empty<string>())}])");
            if (screen != element && !element.Contains(screen))
                Debug.Log($"SelfTest: {what} is at {element.worldBound} (screen {point}); the finger picks {PickChain(screen)}; the part's own chain {PickChain(element)}.");
            yield return InterfaceTap(point);
            yield return Frames(5);
        }

        /// <summary>
        /// Elements one pixel or smaller in either direction are left out, as are those Visible
        /// rejects.
        /// </summary>
        private List<VisualElement> InterfaceElements(System.Func<VisualElement, bool> match) =>
            bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement
                .Query<VisualElement>().Where(e =>
                    match(e) && e.worldBound.width > 1 && e.worldBound.height > 1 && Visible(e)).ToList();

        /// <summary>Taps a hex beside the gold one, on screen and not gold itself, so the gold tap
        /// starts from another selection; nothing when no such hex shows.</summary>
        IEnumerator SelectBesideGold(SiteData.Cell cell, string what)
        {
            var controller = bootstrap.Controller;
            var beside = cell.neighbors.Select(i => bootstrap.Site.CellsByIndex.TryGetValue(i, out var c) ? c : null)
                .FirstOrDefault(c => c != null && !controller.GuideShown.Contains(c.index) && InCameraPixels(ScreenOf(c)));
            if (beside == null) { Debug.Log($"SelfTest: no hex beside {what} shows on screen; the gold tap starts from the selection as it is."); yield break; }
            yield return Tap(NextInterfaceTouch(), ScreenOf(beside));
            yield return WaitFor(() => controller.Selection.Contains(beside.index), 2f);
        }

        /// <summary>The guide checks a point takes: Soldera's tray grows its tools in before their
        /// places are read; other tutorials have none.</summary>
        private IEnumerator GuideChecksAt(string point) =>
            bootstrap.Controller.Tutorial is { IsSoldera: true } ? SolderaTrayChecks(point) : null;

        private void TutorialGuideChecks(string point, ref IEnumerator checks) =>
            checks = GuideChecksAt(point);

        /// <summary>
        /// Runs nothing until first iterated. When no guide checks are supplied, a 0.3 s wait
        /// stands in, and the sitting and tool checks follow in that order.
        /// </summary>
        private IEnumerator GuideChecks(string point) {
            IEnumerator further = null;
            TutorialGuideChecks(point, ref further);
            yield return further ?? new WaitForSecondsRealtime(0.3f);
            yield return TutorialSit(point);
            TutorialToolChecks(point, playTouch);
        }

        private void TutorialToolChecks(string point, bool touch) =>
            CheckToolsInPlace(point, touch);

        /// <summary>
        /// Points whose id starts with "coach-largest" take the largest-variant panel checks.
        /// </summary>
        private void TutorialDevPanelChecks(string point, ref IEnumerator checks) =>
            checks = point.StartsWith("coach-largest")
                ? DevPanelUnderLargestAunty(point) : DevPanelUnderAunty(point);

        /// <summary>
        /// Not an iterator, so the panel checks are chosen as soon as this is called. A single
        /// frame is returned when none are supplied.
        /// </summary>
        private IEnumerator DevPanelChecks(string point) {
            IEnumerator further = null;
            TutorialDevPanelChecks(point, ref further);
            return further ?? Frames(1);
        }

        private IEnumerator ScoreChecks(string capture = "tutorial-won-counting",
                bool counting = true) {
            // The tutorial's score is the reference that every shown row is compared with.
            var score = bootstrap.Controller.Tutorial?.Score;
            Check(score != null, "the win has a score (training.score)");
            yield return WaitFor(() => InterfaceElement(e => e.ClassListContains("tutorial-score")) != null, 6f);
            var panel = InterfaceElement(e => e.ClassListContains("tutorial-score")) as Button;
            Check(panel != null, "the win dialog shows the score");
            if (score == null || panel == null) yield break;
            var rows = panel.Query(className: "score-row").ToList();
            // One row per measure plus one for the total is expected.
            Check(rows.Count == score.Measures.Count + 1,
                $"the score has a row for each measure and the total ({rows.Count} rows, {score.Measures.Count} measures)");
            var letter = panel.Q<Label>(className: "score-rating-letter");
            // When the score is counted live, the rating must still be hidden (opacity under
            // 0.05), and the panel must lack score-done after 1.3 s.
            if (counting) {
                Check(letter != null && letter.parent.resolvedStyle.opacity < 0.05f,
                    "the rating waits until the rows have counted");
                yield return new WaitForSecondsRealtime(1.3f);
                Check(!panel.ClassListContains("score-done"), "after 1.3 s the score is still counting");
                if (!Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                    yield return SaveWindow(capture);
            } else
                Debug.Log("SelfTest: the score counted during the win's film: its checks of a running count are left out.");
            var scroll = panel.GetFirstAncestorOfType<ScrollView>();
            // If the score panel runs below its scroll view, the finger taps halfway between the
            // panel's top and the view's bottom, which is on the part that shows.
            if (playTouch && scroll != null && panel.worldBound.yMax > scroll.worldBound.yMax)
                yield return TapInterface(panel, "the score", false, false, new Vector2(panel.worldBound.center.x,
                    (panel.worldBound.yMin + scroll.worldBound.yMax) / 2f));
            else yield return Act(panel, "the score");
            yield return Frames(3);
            // A tap skips the count to its end, so the final values can be read three frames
            // later.
            Check(panel.ClassListContains("score-done"), "a tap on the score shows the end at once");
            // The loop stops at the shorter of the two lists, so a failed row count doesn't index
            // past either.
            for (int index = 0; index < score.Measures.Count && index < rows.Count; index++) {
                var measure = score.Measures[index];
                var points = rows[index].Q<Label>(className: "score-points")?.text;
                Check(points == GameText.ScorePoints(measure.Points),
                    $"the {measure.Id} row shows its {measure.Points} points ({points})");
                Check(rows[index].Q<Label>(className: "score-value")?.text == GameText.ScoreValue(measure.Id, measure.Unit, measure.Value),
                    "the " + measure.Id + " row shows its value");
            }
            var target = panel.Query<Label>().ToList().FirstOrDefault(l => l.text != null && l.text.Contains("or more"));
            Check(score.Measures.Any(m => m.Id == "target") && target == null,
                $"the score has a target species row and no line under it ({target?.text ?? "none"})");
            var best = panel.Q<Label>(className: "score-skill-note")?.text;
            Check(best == null || TutorialScore.Ratings.Any(r => best == GameText.ScoreBestRating(r)),
                $"the best rating's line, when it shows, names only the rating ({best ?? "none"})");
            var total = panel.Q<Label>(className: "score-total")?.text;
            Check(total == GameText.ScorePoints(score.Total), $"the total shows {score.Total} ({total})");
            // The letter must match the rating and be almost fully shown, with opacity above 0.95.
            Check(letter?.text == score.Rating && letter.parent.resolvedStyle.opacity > 0.95f,
                $"the rating {score.Rating} shows ({letter?.text})");
            var tiers = ProgressionState.Config?.TierPoints;
            // Skill points are checked only when the config has tier points for both this rating
            // and "S".
            if (tiers != null && tiers.TryGetValue(score.Rating, out var ratingPoints)
                    && tiers.TryGetValue("S", out var topPoints)) {
                var skill = panel.Q<Label>(className: "score-skill-value")?.text;
                Check(skill == GameText.ScoreSkillOf(ratingPoints, topPoints),
                    $"the skill points show {GameText.ScoreSkillOf(ratingPoints, topPoints)} ({skill})");
            }
            // Each measure logs as id, value and points. A measure "target" with value 3 and 10
            // points logs "target 3 = 10", and a null value logs as "null".
            var measures = string.Join(", ", score.Measures.Select(m =>
                string.Format("{0} {1} = {2}", m.Id, m.Value?.ToString() ?? "null", m.Points)));
            Debug.Log($"Tutorial score: {score.Rating}, {score.Total} of {score.Max}: {measures}.");
        }

        private IEnumerator CoachFaceFrames(string name) {
            var hud = bootstrap.Interface;
            // Runs only outside batch mode, with -auntyFadeFrames, and when there are at least two
            // coach face pictures to blend.
            if (Application.isBatchMode || !LaunchArguments.Has("-auntyFadeFrames")
                || hud.CoachFacePicturesForTest < 2) yield break;
            // 25 captures, numbered 00 to 24, with t from 0 to 1 eased by t²(3 − 2t). Frame 6 has
            // t = 0.25, giving 0.15625; frame 12 has t = 0.5, giving 0.5.
            for (int frame = 0; frame <= 24; frame++) {
                var t = frame / 24f;
                hud.HoldCoachFaceBlendForTest(t * t * (3 - 2 * t));
                yield return Frames(2);
                yield return SaveWindow($"{name}-{frame:00}");
            }
            // Passing null releases the held blend after the last capture.
            hud.HoldCoachFaceBlendForTest(null);
        }

        private IEnumerator SaveTutorialWindow(string name) {
            // The coach line is held only for the overlap sweep and released before any capture.
            bootstrap.Interface.HoldCoachLineForTest = true;
            yield return OverlapSweep(name);
            bootstrap.Interface.HoldCoachLineForTest = false;
            if (playTouch) {
                var cut = bootstrap.Interface.CoachWordBreakForTest();
                // A word cut is reported as a failed check that carries the cut text.
                if (cut != null) Check(false, $"{name}: Aunty's chip keeps each word whole ({cut})");
            }
            if (!Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                 yield return SaveWindow(name);
        }

        private IEnumerator TutorialReopenTest() {
            var director = bootstrap.Director;
            if (director == null) {
                Check(false, "the app has a director");
                yield break;
            }
            // Waits for the tutorial before any check, since a reopen loads the yard first.
            yield return WaitFor(() => bootstrap.Controller?.Tutorial != null, OfflineStartSeconds);
            var tutorial = bootstrap.Controller?.Tutorial;
            Check(bootstrap.siteId == "backyard" && director.Current == GameDirector.Mode.Site,
                $"the reopen opened the backyard, not the planetary view (site {bootstrap.siteId}, view {director.Current})");
            Check(!director.Traveling, "the reopen opened the backyard without a travel");
            if (tutorial == null) {
                Check(false, $"the backyard's tutorial shows within 60 s of the start");
                yield break;
            }
            Debug.Log($"SelfTest: reopen: the backyard opened at step {tutorial.Step} ({tutorial.StepId}).");
            yield return WaitFor(() => ProgressionState.Current != null, 5f);
            Check(ProgressionState.Current != null,
                "the player's progression record is there within 5 s of the tutorial showing, so the level card shows the level");
            // Steps past the first get PoseAfterReopen before the step jump.
            if (tutorial.Step > 1) yield return PoseAfterReopen(tutorial);
            if (tutorial.Step < 8) {
                // The Dev action jumps the tutorial to step 8, and the wait allows the world up to
                // 30 s to get there.
                bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 8 });
                yield return WaitFor(() => { var t = bootstrap.Controller.Tutorial; return t != null && t.Step >= 8; }, 30f);
                var stepped = bootstrap.Controller.Tutorial;
                Check(stepped != null && stepped.Step >= 8, $"the Dev step jump moved the world to step 8 (step {bootstrap.Controller.Tutorial?.Step})");
            }
            Check(TutorialResume.Site == "backyard",
                $"in the yard mid-tutorial, the records say the next start opens the backyard ({TutorialResume.Site ?? "none"})");
            // With -tutorialReopenStay the test ends in the yard and skips the globe return.
            if (LaunchArguments.Has("-tutorialReopenStay")) yield break;
            director.ReturnToGlobe();
            // The view counts as back only once the globe mode is current and no travel is
            // running.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling, 30f);
            Check(director.Current == GameDirector.Mode.Globe,
                $"the globe button shows the planetary view ({director.Current})");
            Check(TutorialResume.Site == null,
                $"after the globe button, the next start opens the planetary view ({TutorialResume.Site ?? "none"})");
        }
    }
}
