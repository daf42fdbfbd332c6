/*
 * Drives a scripted pass through the tutorial's lesson cards as coroutines that wait, press
 * controls or call the Hud's test hooks, then record each outcome through Check with the measured
 * numbers in its message. The zoom and gold-hex width come from projecting the start hex's
 * boundary through the camera into viewport space. The card checks compare the open card's title
 * and text with GameText and turn pages with the Hud's test Next or with real taps. All of them
 * read shared state from bootstrap's Interface, Controller, Site and camera. Most checks first
 * wait for the card's growth, shrink or the camera's guided move to finish, so values are read
 * once they have settled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Text.RegularExpressions;
using Torlavex.CameraControl;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Step 1's zoom: after Next the view closes in on the gold hex. Its
        /// target lands within a quarter of a neighbour's distance from the
        /// start hex, the hex stands wider than before, and its whole boundary
        /// is in front of the camera inside the bloom-free area.
        ///
        /// Skipped without a coach camera, or with an orthographic one.
        /// </summary>
        IEnumerator StartZoomChecks(string when, float before, float wideBefore)
        {
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            Check(camera != null, $"{when}: the site has its camera, for step 1's zoom");
            if (camera == null) yield break;
            // Waits at most 6 seconds for the Hud's pending zoom to start and the camera's guided
            // move to end, so the numbers below come from the settled pose rather than one in
            // flight.
            yield return WaitFor(() => !hud.StartZoomPendingForTest && !camera.Guiding, 6f);
            var lens = camera.GetComponent<Camera>();
            // The launch flag, no Camera component or an orthographic lens each end the check with
            // a log line and no Check.
            if (LaunchArguments.Has("-noCoachCamera") || lens == null || lens.orthographic)
            {
                Debug.Log($"SelfTest: {when}: no coach camera, so no zoom is checked.");
                yield break;
            }
            // Three frames let the settled pose reach the Camera before its matrices project the
            // hex's corners.
            yield return Frames(3);
            var site = bootstrap.Site;
            var start = site.CellsByIndex[site.tutorial.startHex];
            // A neighbour's distance: the nearest other project hex.
            var neighbour = site.ProjectCells.Where(c => c.index != start.index)
                .Min(c => new Vector2(c.x - start.x, c.z - start.z).magnitude);
            // Converts the camera's target back into the site's x/z frame, so its offset is
            // measured in the same units as the cell coordinates.
            var (x, z) = SiteFrame.FromUnity(camera.Target);
            var off = new Vector2(x - start.x, z - start.z).magnitude;
            // Each boundary corner is lifted to ground height and projected, which gives x and y
            // as fractions of the view (0 to 1) and z as depth in front of the camera.
            var corners = start.boundary.Select(c => lens.WorldToViewportPoint(SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z), c.z))).ToList();
            // A corner counts only if it is in front of the camera (z above 0) and inside
            // Hud.BloomFree, tested in viewport units.
            var inBand = corners.All(v => v.z > 0f && Hud.BloomFree.Contains(new Vector2(v.x, v.y)));
            // The width is a fraction of the view's width: corners at x 0.42 and 0.58 give 0.16.
            var wide = corners.Max(v => v.x) - corners.Min(v => v.x);
            var numbers = $"zoom {before:0} to {camera.Distance:0}, {off:0.0} m off the start hex, the gold hex {wideBefore:P0} then {wide:P0} of the view's width, {camera.GuideEnd}";
            // Worked case: with the gold hex at 0.10 of the width before, it must now exceed 0.12,
            // and with the nearest hex 10 m away the target may sit at most 2.5 m off.
            // StartZoomedForTest must also hold a value.
            Check(hud.StartZoomedForTest.HasValue && wide > wideBefore * 1.2f && off <= neighbour * 0.25f && inBand,
                $"{when}: after Next the view zooms in on the gold hex ({numbers})");
            yield return SaveTutorialCapture("teach-1-zoomed");
        }

        /// <summary>
        /// How wide the gold (start) hex stands in the view, as a fraction of
        /// the view's width; 0 when it is not wholly in front of the camera.
        /// </summary>
        float GoldHexWide()
        {
            // No camera controller, site, tutorial start hex, matching cell or boundary all give 0
            // rather than an exception.
            var lens = bootstrap.CameraController != null ? bootstrap.CameraController.GetComponent<Camera>() : null;
            var site = bootstrap.Site;
            if (lens == null || site == null || site.tutorial?.startHex == null ||
                !site.CellsByIndex.TryGetValue(site.tutorial.startHex, out var cell) || cell.boundary == null) return 0f;
            var corners = cell.boundary.Select(c => lens.WorldToViewportPoint(SiteFrame.ToUnity(c.x, bootstrap.GroundY(c.x, c.z), c.z))).ToList();
            // A corner behind the camera or on its plane (z at or below 0) projects unreliably, so
            // the width is reported as 0 instead.
            if (corners.Any(v => v.z <= 0f)) return 0f;
            return corners.Max(v => v.x) - corners.Min(v => v.x);
        }

        /// <summary>
        /// The card from step 2 on: a press on a card passes through everywhere
        /// except what the current action touches, and pressing Raze on Aunty's
        /// card is the whole of choosing to remove her. Frame captures of each
        /// press, so the shrink can be timed against its two checks here.
        /// </summary>
        IEnumerator TeachPressChecks(string when, VisualElement info)
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;

            // Presses the (i) element the caller passes in, which should reopen Aunty's big card.
            yield return Act(info, "Aunty's (i), to press Raze on her card");
            yield return WaitFor(() => hud.TeachCardOpenForTest, 3f);
            Check(hud.TeachCardOpenForTest, $"{when}: the (i) opens the big card again");
            // Every later step presses through the open card, so the method stops when it did not
            // open.
            if (!hud.TeachCardOpenForTest) yield break;
            yield return Frames(HudJobsStopAsksAbove);

            // Away from every control the practice still needs, the card's own
            // dim takes the press; on the action's control it passes through.
            var raze = ToolButton(Verb.Raze);
            // Raze must be among the elements the open card lets a press through to. The message
            // lists those elements and the line count to show what the card points at instead.
            Check(raze != null && hud.TeachPassesForTest(raze),
                $"{when}: a press passes through the card to Raze, which it points at (passes to: {string.Join(", ", hud.TeachPassForTest)}; lines: {hud.TeachLinesForTest})");
            var open = hud.InterfaceRoot.worldBound;
            // A point 2 px inside the root's left edge at mid-height, in panel coordinates. Pick
            // returns the topmost element there, which must be something the card does not pass
            // presses to.
            var awayFromRaze = new Vector2(open.xMin + 2f, open.center.y);
            var behind = hud.InterfaceRoot.panel.Pick(awayFromRaze);
            Check(behind != null && !hud.TeachPassesForTest(behind),
                $"{when}: away from Raze the card's dim takes the press ({behind?.name ?? behind?.GetType().Name ?? "nothing"} at {awayFromRaze})");

            // Raze acts on the selected hex, and with nothing selected it does
            // nothing. Where it razes at once, the start hex leaves the selection
            // before the press and is selected again after it.
            var selected = controller.Selection.Contains(controller.Tutorial.Site.startHex);
            // Only when the hex is selected and Raze acts at once is startCell set. Only then is
            // the nothing-selected case tried and the selection restored afterwards.
            var startCell = selected && controller.RazeInvasiveAtOnce
                ? controller.Site.cells.FirstOrDefault(cell => cell.index == controller.Tutorial.Site.startHex)
                : null;
            if (startCell != null)
            {
                // Clearing the selection makes the press land with nothing selected. Reading
                // `selected` again means the question check below is skipped in this case.
                controller.ClearSelection();
                yield return Frames(2);
                selected = controller.Selection.Contains(startCell.index);
                Check(!selected, $"{when}: the start hex leaves the selection before the press");
            }

            // The press on Raze on Aunty's card: the big card shrinks into the
            // corner. With captures on, the whole shrink is posed in steps and
            // one frame image saved per step, so the result does not depend on
            // how fast an encode runs.
            if (TeachCaptures)
            {
                yield return SaveTutorialCapture("teach-press-before");
                hud.TeachShrinkPoseForTest(0f);   // hold the card where it lies, before text swaps
            }
            yield return Act(raze, "Raze, on Aunty's big card");
            if (TeachCaptures)
            {
                // Thirteen poses, 0, 1/12, up to 1, each held two frames and saved as
                // teach-press-00 to teach-press-12.
                for (var i = 0; i <= 12; i++)
                {
                    hud.TeachShrinkPoseForTest(i / 12f);
                    yield return Frames(2);
                    yield return SaveTutorialCapture($"teach-press-{i:00}");
                }
                hud.TeachShrinkPoseForTest(-1);   // live again
            }
            // Both the shrink and the open state must end: a card that has closed but is still
            // shrinking has not finished.
            yield return WaitFor(() => !hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest, 3f);
            Check(!hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest,
                $"{when}: the press on Raze shrinks the big card into the corner, as Next does");
            // A pending raze is expected only while the start hex is still selected, since Raze
            // acts on the selection.
            if (selected)
            {
                yield return WaitFor(() => controller.PendingRaze != null, 3f);
                Check(controller.PendingRaze != null,
                    $"{when}: the press on Raze does what Raze does: it asks about the selected start hex");
            }
            else Debug.Log($"SelfTest: {when}: the start hex is not selected, so Raze's question is not checked.");
            // Whatever branch ran, an open question is taken back here, so later lesson steps
            // start without one.
            if (controller.PendingRaze != null)
            {
                // On touch with the Frame5 skin the controller's cancel is called directly.
                // Otherwise the raze-cancel button is pressed like a player would.
                if (playTouch && Hud.Frame5)
                    // No Cancel in this skin: clear the pending action so the
                    // lesson can carry on.
                    controller.CancelRazeConfirmation();
                else yield return Act(
                    InterfaceElementAny(e => e is Button b && b.name == "raze-cancel"),
                    "Cancel on Raze's question");
                yield return WaitFor(() => controller.PendingRaze == null, 3f);
                Check(controller.PendingRaze == null, $"{when}: Cancel takes Raze's question back");
            }

            // With nothing selected the press does nothing: no question, and the
            // card shrinks as on any press. The selection goes back once checked.
            if (startCell != null)
            {
                // The lesson must still be at step 2: a press with nothing selected neither moved
                // the lesson on nor razed anything.
                Check(controller.PendingRaze == null && controller.Tutorial?.Step == 2,
                    $"{when}: with nothing selected the press on Raze asks nothing and razes nothing (step {controller.Tutorial?.Step})");
                // Any active brush is stopped before the start hex is put back as the whole
                // selection with Replace.
                if (controller.ActiveBrush != null) controller.StopBrush();
                controller.ApplySelection(new[] { startCell.index }, SiteController.SelectOp.Replace);
                yield return Frames(5);
                Check(controller.Selection.Contains(startCell.index), $"{when}: the start hex is selected again for the step");
            }

            yield return Frames(5);
            // Checks the small card's opacity once the shrink has settled, the same check used
            // after Next.
            CheckTeachSmallBack($"{when}, after Raze on her card");
        }

        /// <summary>The buttons a lesson step asks for, as they stand on this window.</summary>
        VisualElement[] TeachUpExpected(int step) => step switch
        {
            2 => new[] { ToolButton(Verb.Raze) },
            4 => new[] { ToolButton(Verb.Fertilize) },
            _ => new VisualElement[0],
        };

        /// <summary>The frame's turn buttons, left and right.</summary>
        VisualElement[] TeachTurnButtons() => new[]
        {
            InterfaceElementAny(e => e.name == "frame-turn-left"),
            InterfaceElementAny(e => e.name == "frame-turn-right"),
        };

        /// <summary>The pouch's cards: the Hud's in order, or on touch the frame's slots.</summary>
        List<VisualElement> TeachPouchMembers()
        {
            if (!playTouch)
                return Enumerable.Range(0, 100).Select(i => bootstrap.Interface.PouchCardForTest(i)).TakeWhile(c => c != null).ToList<VisualElement>();
            // On touch the members are the elements named with the frame-slot- prefix, in the
            // order InterfaceElements returns them.
            return InterfaceElements(e => e.name != null && e.name.StartsWith("frame-slot-", StringComparison.Ordinal));
        }

        /// <summary>
        /// Whether a control is shown, laid out with some area, and reaches
        /// past the paper's rect somewhere.
        /// </summary>
        static bool TeachShowsPast(VisualElement control, Rect paper)
        {
            // A null control, one not attached to a panel, one not displayed or one with hidden
            // visibility never counts as showing.
            if (control == null || control.panel == null || !Displayed(control) ||
                control.resolvedStyle.visibility == Visibility.Hidden) return false;
            var r = control.worldBound;
            // Controls smaller than 1 px either way count as not shown. Example: paper xMin 100
            // and control xMin 90 gives true, while a control wholly inside the paper gives false.
            return r.width >= 1f && r.height >= 1f && (paper.xMin > r.xMin || paper.yMin > r.yMin || paper.xMax < r.xMax || paper.yMax < r.yMax);
        }

        /// <summary>
        /// Falls back from the name to the style classes joined with dots (classes tool and kill
        /// give tool.kill), and then to the type's name.
        /// </summary>
        static string TeachControlName(VisualElement element) =>
            string.IsNullOrEmpty(element.name) ? (element.GetClasses().Any() ? string.Join(".", element.GetClasses()) : element.GetType().Name) : element.name;

        /// <summary>The yard's lesson goals, in tally-line order: the first one not met yet.</summary>
        TutorialGuide.YardGoal? FirstUnmetYardGoal()
        {
            var controller = bootstrap.Controller;
            // Counts on the confirmed world when there is one, otherwise on the live world.
            var count = TutorialGuide.CountYard(controller.ConfirmedWorld ?? controller.World, bootstrap.Site, controller.Tutorial, controller.Catalog);
            // Goals are tried as Razed, Composted, then Sown, so an unmet earlier goal hides later
            // ones. Null means all three are met.
            foreach (var goal in TutorialGuide.YardGoals)
                if (!count.Met(goal)) return goal;
            return null;
        }

        /// <summary>
        /// After the shrink the small card stands at its settled opacity, no
        /// fainter than it was before the big card opened.
        /// </summary>
        void CheckTeachSmallBack(string when)
        {
            var hud = bootstrap.Interface;
            var before = hud.TeachSmallBeforeForTest;
            var opacity = hud.TeachSmallOpacityForTest;
            var settled = hud.TeachSmallSettledForTest;
            // Tolerance is 0.005 both ways: with before 0.600, an opacity of 0.598 passes if
            // settled is within 0.005 of it. No before value always fails.
            Check(before.HasValue && opacity >= before.Value - 0.005f && Mathf.Abs(opacity - settled) < 0.005f,
                $"{when}: after the shrink the small card stands at its settled opacity, no fainter than before the big card opened (opacity on screen {opacity:0.###}, settled {settled:0.###}, before {before?.ToString("0.###") ?? "none"})");
        }

        /// <summary>The open card's title and text, for the captures and the word checks.</summary>
        (string title, string text) TeachWords()
        {
            var card = bootstrap.Interface.TeachCardForTest;
            // Either part is null when no card is open or the card has no label of that name.
            return (card?.Q<Label>("teach-title")?.text, card?.Q<Label>("teach-text")?.text);
        }

        /// <summary>Player-owned seeds in a hex, by Hud's own count: what the seeds card asks about.</summary>
        int PlayerSeedsIn(string hex) => Hud.PlayerSeedsIn(bootstrap.Controller.World, hex);

        /// <summary>
        /// Walks the step 4 sizes card: it checks the unlock and the first page's exact words and
        /// five sizes, turns to the second page, checks its gold line and any view move, and closes
        /// the card. On touch it also checks Hex Info's plant readout and, if the start hex is
        /// selected, that seed counts stay hidden.
        /// </summary>
        IEnumerator SizesCardChecks(string when)
        {
            var hud = bootstrap.Interface;
            var tutorial = bootstrap.Controller.Tutorial;
            // Hex Info must already be unlocked, because the card's pages ask the player to use
            // it.
            Check(tutorial != null && tutorial.HexInfoUnlocked,
                $"{when}: Hex Info is open from step 4, where the sizes card asks for it");
            yield return WaitFor(() => !hud.TeachGrowingForTest, 3f);
            yield return Frames(HudJobsStopAsksAbove);
            var words = TeachWords();
            // The comparison is exact, so any change in the card's wording fails this check.
            Check(words.title == "Plant sizes" && words.text == "A seedling starts out at Size 1. Over time, a plant will grow to a max of Size 5, based on the quality of the soil, shade, and other factors. At Size 3, a plant will start making seeds that you can collect.",
                $"{when}: the sizes card opens first, with the operator's paragraph ({words.title}: {words.text})");
            // Its own control in the card: the five sizes.
            var sizes = hud.TeachCardForTest?.Q("teach-sizes");
            // Exactly five children are required, one for each size.
            Check(sizes != null && Visible(sizes) && sizes.childCount == 5,
                $"{when}: the sizes card shows the five sizes ({sizes?.childCount ?? 0})");
            yield return SaveTutorialCapture("teach-4-sizes-1");
            // Turns the page through the Hud's test hook rather than a press on the card.
            hud.TeachNextForTest();
            yield return Frames(HudJobsStopAsksAbove);
            words = TeachWords();
            // The same sizes element read on the first page must still be visible, so the second
            // page reuses it rather than rebuilding it.
            Check(hud.TeachCardOpenForTest && words.text == GameText.SizesSecond(playTouch) && sizes != null && Visible(sizes),
                $"{when}: Next turns the sizes card to its second page, over the same five sizes ({words.text})");
            // Its own gold line from the second page to the dock's hex box, when the
            // hex is selected; else to the start hex, with the view's move checked.
            var selected = tutorial != null && bootstrap.Controller.Selection.Contains(tutorial.Site.startHex);
            yield return WaitFor(() => hud.TeachLinesForTest >= 1, 3f);
            Check(hud.TeachLinesForTest >= 1,
                $"{when}: a gold line runs from the second page to {(selected ? (playTouch ? "Hex Info" : "the dock's hex box") : "the start hex")} ({hud.TeachLinesForTest} lines)");
            // Only an unselected hex can make the view move. The key must equal the page the Hud
            // recorded for its move, or LessonMoveChecks just logs that there was none.
            if (!selected) LessonMoveChecks(when, "sizes:1");
            yield return SaveTutorialCapture("teach-4-sizes-2");

            // The card closes by the next setup action, the tap on Hex Info,
            // where the hex is selected on touch; else by Hud's test-only Next.
            var bar = playTouch ? InterfaceElementAny(e => e.name == "frame-plant-display") : null;
            // A real tap on Hex Info happens only on touch, with its element found and the hex
            // selected; every other case closes the card through the test Next.
            if (bar != null && selected) yield return Act(bar, "Hex Info, as the sizes card asks");
            else hud.TeachNextForTest();
            // Closing only: on touch Hex Info's window is still opening for the
            // selection, and the plant readout comes as that window lands.
            yield return WaitFor(() => !hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest, 3f);
            Check(!hud.TeachCardOpenForTest, $"{when}: {(bar != null && selected ? "the tap on Hex Info" : "Next")} closes the sizes card");
            // On touch the closing tap must also leave Hex Info showing the start hex's plant.
            if (playTouch) Check(hud.PlantDisplayShown, $"{when}: Hex Info shows the start hex's plant after the sizes card");
            // With the hex selected, Hex Info's plant readout must not give seed
            // counts while the seed gate holds them.
            if (selected) HeldSeedsChecks(when);
        }

        /// <summary>
        /// Hex Info's held-plant rows while the seed gate holds seeds back: no
        /// seed count in their text and a dash for their short seed count.
        /// </summary>
        void HeldSeedsChecks(string when)
        {
            var tutorial = bootstrap.Controller.Tutorial;
            // With no tutorial, or with the gate open, it only logs and returns, because counts
            // are then expected in the text.
            if (tutorial == null || !tutorial.SeedsGated)
            {
                // With the gate open the same readout states its counts.
                Debug.Log($"SelfTest: {when}: the seed gate is open (step {tutorial?.Step}), so Hex Info's seed counts are not checked here.");
                return;
            }
            // Held seeds only: wild plants are never held, so they carry no count.
            var display = SiteViewModel.Build(bootstrap.Controller).SelectThenAct;
            // Wild, animal and ribbon rows are left out, leaving only rows that can hold the
            // player's seeds.
            var plants = display?.PlantRows?.Where(r => !r.Wild && !r.Animal && !r.RibbonRow).ToList();
            // A row states a count if its text matches a digit before seed or seeds as a whole
            // word ("3 seeds" matches, "1 seedling" does not), or if its short count is anything
            // other than the dash.
            var stated = plants?.Where(r => Regex.IsMatch(r.Text ?? "", @"\d seeds?\b") || r.SeedsShort != "—").ToList();
            // At least one plant row is required, so a readout with no player plants fails as
            // well.
            Check(plants != null && plants.Count > 0 && stated.Count == 0,
                $"{when}: while the seed gate holds them, Hex Info gives no seed count for the plants ({(plants == null ? "no rows" : string.Join(" | ", plants.Select(r => r.Text + " [" + r.SeedsShort + "]")))})");
        }

        /// <summary>
        /// Walks step 7's seeds card: it waits for it to open, checks both pages against the seed
        /// count the Hud computes, and when the hex is not selected checks the gold line, the view
        /// move and a click that selects the hex. On touch it taps Hex Info to turn the page, then
        /// checks what glows on the second page and closes the card with Next.
        /// </summary>
        IEnumerator SeedsCardChecks(SiteData.Cell hex)
        {
            const string when = "step 7, the seeds card";
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // Allows up to 15 seconds, because the card opens only once the first seeds exist; it
            // also waits for the card's growth to finish.
            yield return WaitFor(() => hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "seeds" && !hud.TeachGrowingForTest, 15f);
            Check(hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "seeds",
                $"step 7, the seeds card: Aunty's seeds card opens with the first seeds ({hud.TeachStateForTest})");
            if (!hud.TeachCardOpenForTest || hud.TeachCardIdForTest != "seeds") yield break;
            yield return Frames(HudJobsStopAsksAbove);
            // Its words, against the count Hud computes for this hex: the title
            // and the paper's first page follow the plant's real seed count.
            var seeds = PlayerSeedsIn(hex.index);
            var words = TeachWords();
            var startSelected = controller.Selection.Contains(hex.index);
            // At least one seed is required; the title and first page must equal GameText's for
            // that count, for touch or not, and for whether the hex is selected.
            Check(seeds >= 1 && words.title == GameText.SeedsTitle(seeds) &&
                words.text == GameText.SeedsFirst(seeds, playTouch, startSelected),
                $"{when}: its title and first page follow the plant's {seeds} seed(s) ({words.title}: {words.text})");

            // With its hex not selected, the card's gold line runs to the hex
            // beside the paper, and a click on the hex selects it with the card
            // still open. On touch the first page then asks for Hex Info, whose
            // tap turns to the second page.
            if (!startSelected)
            {
                // Waits at most 5 seconds for the camera to stop guiding (or have no controller)
                // and for at least one line to be drawn.
                yield return WaitFor(() => { var cam = bootstrap.CameraController; return (cam == null || !cam.Guiding) && !(hud.TeachLinesForTest < 1); }, 5f);
                LessonMoveChecks($"step 7, the seeds card", "seeds:0");
                // With the paper covering the hex, the line drawn runs to the
                // hex beside it, through a gap the paper does not cover.
                var paper = hud.TeachCardForTest?.worldBound ?? default;
                // Counts the gaps whose rects do not overlap the paper's rect; at least one is
                // required.
                var covered = hud.TeachGapsForTest.Count(gap => !gap.Overlaps(paper));
                Check(hud.TeachLinesForTest >= 1 && covered >= 1,
                    $"{when}: with its hex not selected, a gold line runs from the paper to the hex beside it ({hud.TeachLinesForTest} lines, {covered} of {hud.TeachGapsForTest.Count} gaps clear of the paper {paper})");
                yield return SaveTutorialCapture("teach-7-seeds-hex");
                // On touch the slide checks run before the hex is clicked.
                if (playTouch) yield return LessonSlideChecks($"step 7, the seeds card", hex);
                yield return ClickHex(hex, "the hex with the first seeds, as the seeds card asks");
                yield return Frames(HudJobsStopAsksAbove);
                Check(hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "seeds",
                    $"step 7, the seeds card: the click on the hex keeps the card open");
            }
            if (playTouch)
            {
                words = TeachWords();
                // Counted again and checked with both flags true, since on touch the hex is now
                // selected and the first page should ask for Hex Info.
                Check(words.text == GameText.SeedsFirst(PlayerSeedsIn(hex.index), true, true),
                    $"step 7, the seeds card: with the hex selected the card asks for Hex Info ({words.text})");
                var infoButton = InterfaceElementAny(e => e.name == "frame-plant-display");
                if (infoButton != null)
                    yield return Act(infoButton, "Hex Info, as the seeds card asks");
            }
            // Waits at most 3 seconds for the second page's opening words. A null text counts as
            // not there yet.
            yield return WaitFor(() => TeachWords().text?.StartsWith("See how your plant has ") ?? false, 3f);
            // The second page: its count is the plant's real one, Hud's.
            seeds = PlayerSeedsIn(hex.index);
            words = TeachWords();
            Check(hud.TeachCardOpenForTest && words.text == GameText.SeedsSecond(seeds, playTouch) && words.title == GameText.SeedsTitle(seeds),
                $"{when}: its second page asks about the plant's real count, {seeds} seed(s) ({words.title}: {words.text})");
            // Something glows on the second page, with a line to it.
            Check(hud.PulsingForTest.Count >= 1 && hud.TeachLinesForTest >= 1,
                $"{when}: Collect glows on the second page, with a line ({string.Join(", ", hud.PulsingForTest)}; {hud.TeachLinesForTest} lines)");
            var seedsLabel = hud.LessonSeedsForTest;
            // Uses the label itself if it is a text element, else its first text descendant. That
            // text is only reported, not checked.
            var seedsText = seedsLabel as TextElement ?? seedsLabel?.Q<TextElement>();
            var seedsLabelText = seedsText?.text;
            // The seed count's element must itself be glowing, on top of at least one glowing
            // element overall.
            Check(seedsLabel != null && Pulsing(seedsLabel),
                $"{when}: the seed count glows on the second page ({seedsLabel?.name ?? "none"}: \"{seedsLabelText}\"; glowing: {string.Join(", ", hud.PulsingForTest)})");
            yield return SaveTutorialCapture("teach-7-seeds-2");

            hud.TeachNextForTest();
            yield return WaitFor(() => !hud.TeachCardOpenForTest && !hud.TeachShrinkingForTest, 3f);
            Check(!hud.TeachCardOpenForTest, $"{when}: Next closes the seeds card");
        }

        /// <summary>
        /// The view's move for the lesson page just shown, when there was one:
        /// logged, and checked against its kind (a stored pose, a back-out or a
        /// slide).
        /// </summary>
        void LessonMoveChecks(string when, string page)
        {
            var move = bootstrap.Interface.LessonViewMoveForTest;
            // With no move recorded, or one recorded for a different page, it only logs that the
            // view stayed put and checks nothing.
            if (move == null || move.Value.Card != page)
            {
                Debug.Log($"SelfTest: {when}: the paper left the hex in view, and the view did not move.");
                return;
            }
            // What a window's check prints is the route and its distances, so
            // the way it ended can be settled from its run.
            Debug.Log($"SelfTest: {when}: the view's move ({move.Value.Move}) went {move.Value.Shift:0.0} m to bring the hex out from under the paper, at a zoom of {move.Value.From:0.0} to {move.Value.To:0.0} m.");
            // A pose leaves the camera at the stored view's yaw and pitch.
            if (move.Value.Move == "pose")
            {
                var camera = bootstrap.CameraController;
                var view = bootstrap.Interface.PoseViewForTest;
                // DeltaAngle wraps around: a camera yaw of 359° against a stored 1° gives 2°. With
                // no stored view, 999 makes the check fail.
                var yaw = view.HasValue ? Mathf.Abs(Mathf.DeltaAngle(camera.Yaw * Mathf.Rad2Deg, view.Value.Yaw * Mathf.Rad2Deg)) : 999f;
                // Pitch is compared without wrapping; both differences must be under 1 degree.
                var pitch = view.HasValue ? Mathf.Abs(camera.Pitch - view.Value.Pitch) * Mathf.Rad2Deg : 999f;
                Check(bootstrap.Interface.PoseStepForTest != null && view.HasValue && yaw < 1f && pitch < 1f,
                    $"{when}: the view moved to its stored pose (step {bootstrap.Interface.PoseStepForTest ?? "none"}, yaw diff {yaw:0.0} deg, pitch diff {pitch:0.0} deg)");
            }
            if (move.Value.Move == "back out")
                Check(move.Value.To > move.Value.From && move.Value.Shift > 0f,
                    $"{when}: the view backed out from {move.Value.From:0.0} to {move.Value.To:0.0} m and slid {move.Value.Shift:0.0} m to bring the hex out from under the paper");
            if (move.Value.Move == "slide")
                Check(Mathf.Abs(move.Value.To - move.Value.From) < 0.05f && move.Value.Shift > 0f,
                    $"{when}: the view slid {move.Value.Shift:0.0} m sideways at the same zoom to bring the hex out from under the paper (zoom {move.Value.From:0.0} to {move.Value.To:0.0} m)");
        }
    }
}
