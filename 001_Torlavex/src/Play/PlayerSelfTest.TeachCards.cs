/*
 * Walks one tutorial step's instruction card from start to finish and records each stage through
 * Check. It takes the live step from the controller's tutorial and looks up the step's big card
 * text. It waits for the card to open, then checks its title, which controls glow, the gold lines,
 * that the card fits the root and that the small card is hidden. It then presses Next through the
 * HUD's test hooks and waits for the shrink. It checks the small card's line and its (i), with
 * extra branches for steps 1, 2, 3, 4, 5, 7 and 8, and saves captures at the big, next and small
 * stages. Most failed checks let the walk go on; only a missing card, a card that never opens, or
 * step 5's skip ends it early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// This part checks Aunty's instruction card for one tutorial step: the big card opens and
    /// stands whole on the screen, the step's controls glow, Next shrinks it back to the small
    /// card with the step's line, and the (i) opens it again.
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine. The step number picks the per-step branches and names the captures,
        /// while stepId is read from the tutorial as it is now, so the two can differ if the
        /// tutorial has moved on.
        /// </summary>
        private IEnumerator TeachChecks(int step)
        {
            var hud = bootstrap.Interface;
            var teaching = bootstrap.Controller.Tutorial;
            var stepId = teaching?.StepId;
            var at = $"step {step} ({stepId})";

            // With no tutorial running, card stays null, so the check below fails and the walk
            // ends at the next line.
            var card = teaching == null ? null : GameText.TeachCard(teaching.Id, stepId, false);
            Check(card.HasValue, $"{at}: the step has Aunty's big card (GameText.TeachCard)");
            if (!card.HasValue) yield break;
            // Waits up to 10 seconds for the coach line to move off the step's own line before the
            // card is looked at.
            yield return WaitFor(() => hud.CoachLine != GameText.TutorialLine(stepId, false),
                seconds: 10f);
            // On step 4 a "sizes" card may open first. Its checks run, then the walk waits up to
            // 15 seconds for it to close before the step's own card is checked.
            if (step == 4 && hud.TeachCardOpenForTest && hud.TeachCardIdForTest == "sizes")
            {
                yield return SizesCardChecks(at);
                yield return WaitFor(() => !hud.TeachCardOpenForTest, seconds: 15f);
            }
            // The HUD's teach state is added to the message only when the card is not open, so a
            // failure shows where the card got stuck.
            Check(hud.TeachCardOpenForTest, $"{at}: Aunty's big card opens at the step's start" +
                (hud.TeachCardOpenForTest ? "" : $" ({hud.TeachStateForTest})"));
            if (!hud.TeachCardOpenForTest) yield break;
            // From step 2 on, the last card that grew from the small card must be this step's;
            // step 1 is left out of this check.
            if (step >= 2)
                Check(hud.TeachGrewStepForTest == stepId,
                    $"{at}: the big card grows out of the small card (last grown: {hud.TeachGrewStepForTest ?? "none"})");
            yield return WaitFor(() => !hud.TeachGrowingForTest, seconds: 3f);
            Check(!hud.TeachGrowingForTest, $"{at}: the big card's grow ends");
            // Gives the UI layout frames to settle after the grow, so the title and worldBound
            // read below come from the finished card.
            yield return Frames(10);
            var bigCard = hud.TeachCardForTest;
            var bigTitle = bigCard?.Q<Label>("teach-title")?.text;
            Check(bigTitle == card.Value.Item1, $"{at}: the big card's title is the operator's ({bigTitle})");
            var halos = TeachHalosShown();
            var pulsing = hud.PulsingForTest;
            var lines = hud.TeachLinesForTest;
            var state = $"halos: {string.Join(", ", halos)}; pulsing: {string.Join(", ", pulsing)}; " +
                        $"pouch outline: {hud.PouchOutlineForTest != null}; lines: {lines}";
            // Steps 3 and 8 glow through the pouch's outline rather than through halos on single
            // controls.
            var pouchStep = step == 3 || step == 8;
            var expected = TeachUpExpected(step);
            // When a step expects no glow, every halo, pulse, pouch outline and line must be
            // absent.
            if (!pouchStep && expected.Length == 0)
                Check(halos.Count == 0 && pulsing.Count == 0 && hud.PouchOutlineForTest == null
                          && lines == 0, $"{at}: no control glows and no line shows while the big card is open ({state})");
            else
            {
                // Every expected control must carry the "teach-edge" class, or on a pouch step the
                // outline must exist.
                Check(pouchStep ? hud.PouchOutlineForTest != null
                          : expected.All(element => element.ClassListContains("teach-edge")),
                    $"{at}: the step's own control glows while the big card is open " +
                    $"({(pouchStep ? "the pouch's outline" : string.Join(", ", expected.Select(TeachControlName)))}; {state})");
                var paperNow = hud.TeachCardForTest?.worldBound ?? Rect.zero;
                // A gap counts as reaching when it is at least 8 wide or 8 high: a gap 10 by 2
                // counts, one 5 by 5 does not. The line count must equal the reaching count, and
                // at least one gap must exist.
                var reaching = hud.TeachGapsForTest.Count(gap => gap.width >= 8f || gap.height >= 8f);
                Check(lines == reaching && (reaching >= 1 || hud.TeachGapsForTest.Count >= 1),
                    $"{at}: a gold line runs from the paper to each glowing control it does " +
                    $"not cover ({reaching} of {hud.TeachGapsForTest.Count} gaps open; {state})");
                // On a pouch step the controls to test are the cards inside the outline; otherwise
                // they are the expected controls.
                var how = pouchStep ? TeachPouchMembers() : expected.ToList();
                if (pouchStep)
                    Check(how.Count >= 1,
                        $"{at}: the pouch's outline frames at least one card ({how.Count})");
                // Every glowing control the paper does not cover whole must be in teachPass.
                var crossing = how.Where(element => !(paperNow.Contains(element.worldBound.min)
                                                      && paperNow.Contains(element.worldBound.max))).ToList();
                foreach (var element in crossing)
                    Check(hud.TeachPassesForTest(element),
                        $"{at}: each glowing control that the paper does not cover whole is in " +
                        $"teachPass ({TeachControlName(element)} at {element.worldBound}; paper " +
                        $"{paperNow}; passes to: {string.Join(", ", hud.TeachPassForTest)})");
                // Logs how many controls reached the teachPass check, so a run with zero crossings
                // is visible in the log.
                Debug.Log($"SelfTest: {at}: teachPass is checked on {crossing.Count} of " +
                    $"{how.Count} glowing controls; the paper covers the rest whole, or they do not show.");
            }
            // The card must be at least 300 wide, and each edge may stand at most 1 unit past the
            // root. With a root spanning 0 to 1920, an xMax of 1920.5 passes and 1921.5 fails. A
            // NaN width fails.
            var card20 = hud.TeachCardForTest?.worldBound ?? Rect.zero;
            var root20 = hud.InterfaceRoot.worldBound;
            Check(!float.IsNaN(card20.width) && card20.width >= 300f
                && card20.xMin >= root20.xMin - 1f && card20.yMin >= root20.yMin - 1f
                && card20.xMax <= root20.xMax + 1f && card20.yMax <= root20.yMax + 1f,
                $"{at}: the big card stands whole on the screen ({card20} in {root20})");
            // An opacity up to 0.02 still counts as hidden.
            var small = hud.TeachSmallOpacityForTest;
            Check(small <= 0.02f,
                $"{at}: the small card is hidden while the big card is open (opacity " +
                $"on screen {small:0.###})");
            yield return SaveTutorialCapture($"teach-{step}-{stepId}-big");

            if (step == 2)
                yield return CardPauseChecks(at);

            // The camera distance and gold hex width are taken before Next so step 1's zoom checks
            // can compare against them. The distance is NaN when there is no camera controller.
            var cameraZoomWas = bootstrap.CameraController != null
                ? bootstrap.CameraController.Distance : float.NaN;
            var goldWideWas = GoldHexWide();
            // Step 5 says an aside while the big card still stands; later checks expect it to wait
            // its turn. The text must match the probe below exactly.
            if (step == 5)
                hud.SayForTest("Here, I found more of those seeds in my shed!");

            // For the film (captures only, step 3): the card's shrink after Next, posed frame by frame.
            if (step == 3 && TeachCaptures)
            {
                // Pose 0 is set before Next, then 25 poses from 0 to 1 in steps of 1/24 are each
                // held two frames and captured. The final call passes -1.
                hud.TeachShrinkPoseForTest(0f);
                hud.TeachNextForTest();
                for (var frame = 0; frame <= 24; frame++)
                {
                    hud.TeachShrinkPoseForTest(frame / 24f);
                    yield return Frames(2);
                    yield return SaveTutorialCapture($"teach-film-{frame:00}");
                }
                hud.TeachShrinkPoseForTest(-1f);
            }
            else
                hud.TeachNextForTest();
            // Next shrinks the card away, so the instruction lands a beat later.
            yield return WaitFor(() => !hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest, seconds: 3f);
            // Both flags are checked, because the card can already count as closed while its
            // shrink is still running.
            Check(!hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest,
                $"{at}: Next shrinks the big card away ({(hud.TeachShrinkingForTest ? "still shrinking" : "")})");
            yield return SaveTutorialCapture($"teach-{step}-{stepId}-next");
            if (step == 2)
                yield return CardResumeChecks(at);
            if (step == 1)
                yield return StartZoomChecks(at, cameraZoomWas, goldWideWas);
            var line = GameText.TutorialLine(stepId, false);
            // The instruction is awaited in real time, so a paused or scaled clock does not
            // stretch the wait.
            var lineDeadline = Time.unscaledTime + 20f;
            // Gives up at 20 seconds, or earlier once time passes the later of start plus 2
            // seconds and 2 seconds after the aside ends. Started at 100 with no aside pending,
            // the loop stops by 102; with an aside until 110, by 112.
            while (hud.CoachLine != line && Time.unscaledTime < lineDeadline
                                         && Time.unscaledTime < Mathf.Max(lineDeadline - 18f, hud.CoachAsideUntilForTest + 2f))
                yield return null;
            Check(hud.CoachLine == line, $"{at}: after Next the small card says the step's line ({hud.CoachLine})");
            // The (i) must be present, since step 2 later presses it to reopen the card.
            Check(hud.TeachInfoForTest != null, $"{at}: the small card shows the (i)");
            // Step 5: an aside of hers said while the big card stood waits its turn, then shows
            // with the instruction under it.
            if (step == 5)
            {
                // Must be the same text said before Next, since the HUD looks the aside up by its
                // exact words.
                var probe = "Here, I found more of those seeds in my shed!";
                (float, string)? AsideShown() => hud.AsideWhenItShowedForTest(probe);
                yield return WaitFor(() => AsideShown().HasValue, seconds: 9f);
                var aside = AsideShown();
                // If the aside never showed because the tutorial ended or moved to another step,
                // the remaining step 5 checks are skipped. The aside is ended before leaving.
                if (!aside.HasValue && (bootstrap.Controller.Tutorial == null
                                     || bootstrap.Controller.Tutorial.Step != step))
                {
                    Debug.Log($"SelfTest: {at}: step {bootstrap.Controller.Tutorial?.Step} began before " +
                        $"her aside's turn; the aside check and step 5's small card checks are skipped.");
                    hud.EndAsideForTest();
                    yield break;
                }
                // The aside must show at least 3 seconds after the small card came back, and with
                // a non-empty instruction beneath it.
                Check(aside.HasValue && aside.Value.Item1 >= 3f && !string.IsNullOrEmpty(aside.Value.Item2),
                    $"{at}: an aside of hers said while the big card stood waits its turn, then " +
                    $"shows with the instruction under it ({(aside.HasValue ? $"{aside.Value.Item1:0.00} s " + $"after the small card came back, instruction \"{aside.Value.Item2}\"" : "it never showed")})");
                hud.EndAsideForTest();
            }
            if (step == 5 && playTouch)
            {
                // The turn buttons are found by their arrow glyphs, and looked up again on each
                // tick of the wait.
                var left = InterfaceElementAny(element => element is Button { text: "◀" });
                var right = InterfaceElementAny(element => element is Button { text: "▶" });
                yield return WaitFor(() =>
                    (left = InterfaceElementAny(element => element is Button { text: "◀" })) != null
                    & (right = InterfaceElementAny(element => element is Button { text: "▶" })) != null,
                    seconds: 3f);
                Check(DirectiveEdge(left) && DirectiveEdge(right),
                    $"{at}: the turn buttons carry the halo (left: {EdgeText(left)}; right: {EdgeText(right)})");
            }
            // Step 7, while the operator's plant has no seeds: the turn buttons glow on touch,
            // and elsewhere the instruction names the keys that turn the view.
            if (step == 7 && TutorialGuide.PlayerPlantWithSeeds(
                    bootstrap.Controller.World, bootstrap.Controller.Tutorial) == null)
            {
                // Touch play expects glowing turn buttons; other play expects the keys named in
                // the instruction and no turn buttons.
                if (playTouch)
                {
                    var turns = TeachTurnButtons();
                    // The turn buttons may take a moment to gain the halo after Next, so their
                    // class is awaited for up to 3 seconds before the halo check.
                    yield return WaitFor(() => turns.All(element => element.ClassListContains("teach-edge")),
                        seconds: 3f);
                    Check(turns.All(DirectiveEdge),
                        $"{at}: after Next the turn buttons carry the halo " +
                        $"({string.Join("; ", turns.Select(element => $"{element.GetType().Name}, disabled {element.ClassListContains("verb-disabled")}"))})");
                }
                else
                {
                    // The expected instruction appears twice, in the wait and in the check, and
                    // both copies must stay word for word the same.
                    yield return WaitFor(() => hud.CoachDoForTest ==
                        "Wait for the first seeds. Right-drag or press Q and E to look around while " +
                        "you wait, or raze some more weeds to clear the land for more plantings!", seconds: 2f);
                    Check(hud.CoachDoForTest ==
                        "Wait for the first seeds. Right-drag or press Q and E to look around while " +
                        "you wait, or raze some more weeds to clear the land for more plantings!",
                        $"{at}: after Next the instruction names the keys that turn the view " +
                        $"({hud.CoachDoForTest})");
                    // Any Button found among the interface elements fails this check, so off touch
                    // none may show there.
                    var onCompass = InterfaceElements(element => element is Button).ToList();
                    Check(onCompass.Count == 0,
                        $"{at}: the compass has no turn buttons ({string.Join(", ", onCompass.Select(element => element.GetType().Name))})");
                }
            }
            // Step 8: after Next the first goal row not met is marked.
            if (step == 8)
            {
                // Waits 0.6 seconds of real time, unaffected by time scale, before the goal rows
                // are read.
                yield return new WaitForSecondsRealtime(0.6f);
                DecorateChainUnlit(at);
                // The expected row is read once here; the wait and check compare the marked row
                // against this value.
                var first = FirstUnmetYardGoal();
                yield return WaitFor(() => hud.MarkedGoalForTest == first, seconds: 3f);
                Check(hud.MarkedGoalForTest == first,
                    $"{at}: after Next the first goal row not met is marked ({hud.MarkedGoalForTest?.ToString() ?? "none"}; " +
                    $"expected {first?.ToString() ?? "none"})");
                if (playTouch)
                    Check(!hud.CoachFolded, $"{at}: after Next Aunty's chip opens to show its goal rows");
            }
            yield return Frames(10);
            // The small card is checked after ten more frames, once the step's own extras above
            // have run.
            CheckTeachSmallBack(at);
            yield return SaveTutorialCapture($"teach-{step}-{stepId}-small");

            // Step 2: the (i) opens the big card again, Next on it closes it, and the small
            // card comes back.
            var info = hud.TeachInfoForTest;
            // Only step 2 reopens the card, and only when the (i) is shown. The press is made as a
            // pointer click rather than a touch.
            if (step == 2 && info != null)
            {
                yield return ClickInterface(info);
                yield return WaitFor(() => hud.TeachCardOpenForTest, seconds: 3f);
                Check(hud.TeachCardOpenForTest, $"{at}: the (i) opens the big card again");
                if (hud.TeachCardOpenForTest)
                {
                    yield return Frames(10);
                    var again = hud.TeachCardForTest;
                    var againTitle = again?.Q<Label>("teach-title")?.text;
                    Check(againTitle == card.Value.Item1,
                        $"{at}: the card the (i) opens is the step's ({againTitle})");
                    // If the card has no Next button, a failed check is recorded, and the closing
                    // wait below still runs.
                    var next = hud.TeachCardForTest?.Q<Button>("teach-next");
                    if (next != null)
                        yield return ClickInterface(next);
                    else
                        Check(false, $"{at}: the big card has its Next button");
                    yield return WaitFor(() => !hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest,
                        seconds: 3f);
                    Check(!hud.TeachShrinkingForTest && !hud.TeachCardOpenForTest,
                        $"{at}: Next closes the card the (i) opened");
                }
                yield return Frames(5);
                // The small card must be whole again after the reopened card closes.
                CheckTeachSmallBack($"{at}, after the (i)");
                // The (i) is read again after the reopened card closes, and the press checks run
                // only when one is shown.
                var infoNow = hud.TeachInfoForTest;
                if (infoNow != null)
                    yield return TeachPressChecks(at, infoNow);
            }
        }
    }
}
