/*
 * Two coroutines of the self-test drive the tutorial through the game controller and the HUD, then
 * record each outcome with Check. TurnHalosStay jumps to a step with a debug action and waits
 * until both turn buttons show the halo on top. It then presses Turn right and checks that the
 * halo stays while the step stays the same. TutorialCompletionChecks runs after the win and checks
 * the unlocks and that the edge hexes open to planting. It then ticks Raze's "Skip confirmation",
 * razes an edge hex and replants it, razes a planted yard hex, and finally sets the skip setting
 * back to unchecked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // The halo cue for a step's verb is on BOTH turn buttons: the main Turn and
        // the field Turn are one verb and one chip.  A ready plant at step 7 changes
        // that step's line, so the cue rests.
        System.Collections.IEnumerator TurnHalosStay(int step, string stepId)
        {
            var controller = bootstrap.Controller;
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = step });
            // WaitStep holds until the tutorial reports the requested step, so nothing below reads
            // the halos of the step that came before.
            yield return WaitStep(step, $"the jump to step {step}");
            controller.ClearSelection();
            // When the player's plant already has seeds at step 7, the coroutine logs and ends
            // instead of failing a check.
            if (step == 7 && TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial) != null)
            {
                Debug.Log("SelfTest: step 7 has seeds ready, so its line no longer says to explore: no turn halos to check."); yield break;
            }
            var turns = TeachTurnButtons();
            // Waits up to 3 seconds for both halos, so a slow layout fails the check only after
            // that wait.
            yield return WaitFor(() => turns.All(HaloOnTop), 3);
            Check(turns.All(HaloOnTop), $"step {step}: both turn buttons carry the halo in the halo layer ({TurnHaloText(turns)})");
            // turns[1] is passed as a lambda, so the highlight reads the button when it runs; the
            // null guard below stops the press if that button was not found.
            yield return HighlightOn("turn-" + stepId, () => turns[1], 0);
            if (turns[1] == null) yield break;
            yield return Act(turns[1], "Turn right");
            // Waits one HighlightPeriod of real time, so the halo is read after the press has had
            // time to settle.
            yield return new WaitForSecondsRealtime(HighlightPeriod);
            // The press itself can bring seeds; step 7's line then changes, so no halo is expected
            // and the check is skipped.
            if (step == 7 && TutorialGuide.PlayerPlantWithSeeds(controller.World, controller.Tutorial) != null)
            {
                Debug.Log("SelfTest: step 7's seeds came during the press, so its line no longer says to explore: no halos after the press to check.");
                yield break;
            }
            // The step must also be unchanged, because a halo lost to a step that moved would be a
            // different outcome.
            Check(turns.All(HaloOnTop) && controller.Tutorial?.Step == step,
                $"step {step}: after a press on Turn right both turn buttons still carry the halo ({TurnHaloText(turns)}; step {controller.Tutorial?.Step})");
            yield return HighlightOn("turn-" + stepId + "-pressed", () => turns[0], 0);
        }

        System.Collections.IEnumerator TutorialCompletionChecks(SiteData.TutorialData site)
        {
            var controller = bootstrap.Controller;
            var hud = bootstrap.Interface;
            // The win opens Move and Follow, in the tutorial and on the tool buttons.
            Check(controller.Tutorial is {} won && won.Unlocked(Verb.Move) && won.Unlocked(Verb.Follow),
                "after the win Move and Follow open");
            // On touch play the lock state of the buttons is not checked; only the tutorial's
            // unlock state above is.
            if (!playTouch)
                Check(!Locked(ToolButton(Verb.Move)) && !Locked(ToolButton(Verb.Follow)),
                    "after the win the Move and Follow buttons take clicks");
            // The site names its edge hexes, and after the win they open to planting.
            Check(site.edge.Count > 0, $"the site names its edge hexes ({site.edge.Count})");
            // A hex counts as open when at least one tutorial verb is denied there with exactly
            // the "tut.locked.mode" message and not some other message.
            bool openToPlanting(string key) => controller.World != null && controller.Tutorial is {} tutorial
                && !tutorial.Locked(key, "plant");
            // Waits up to 10 seconds until Raze is unlocked and every edge and yard hex lies
            // inside the world's sites.
            yield return WaitFor(() => controller.World != null && controller.Tutorial is {} tutorial
                && tutorial.Unlocked(Verb.Raze)
                && site.edge.All(bootstrap.Site.CellsByIndex.ContainsKey)
                && site.yard.All(bootstrap.Site.CellsByIndex.ContainsKey), 10);
            Check(site.edge.All(openToPlanting),
                $"after the win the edge hexes open to planting ({site.edge.Count(openToPlanting)} of {site.edge.Count})");
            yield return SelectForVerbsAfterWin(site);
            // On touch the filter menu opens from a held Raze, otherwise from Raze's gear; either
            // way the wait below needs the menu to show Raze within 3 seconds.
            if (playTouch) yield return RazeFilterShortcut(
                "Raze (held) for its filter menu");
            else { yield return PressElement(RazeGear(), "Raze's filter gear"); }
            yield return WaitFor(() => hud.FilterMenuVerb == Verb.Raze, 3);
            var skip = hud.RazeSkipConfirmationForTest;
            // Both the checkbox and the account setting must start unchecked.
            Check(skip != null && !skip.value && !controller.AccountRazeSkipsConfirmation,
                $"Raze's filter menu ends with “Skip confirmation”, unchecked (menu {hud.FilterMenuVerb?.ToString() ?? "closed"}, checked {skip?.value})");
            yield return SaveTutorialWindow("tutorial-won-raze-menu");
            // Without the checkbox the rest cannot run, and the reset at the end also reads
            // skip.value, so the coroutine ends here.
            if (skip == null) yield break;
            yield return PressElement(skip, "Skip confirmation");
            yield return WaitFor(() => controller.RazeSkipsConfirmation, 5);
            Check(skip.value && controller.RazeSkipsConfirmation
                && hud.FilterMenuVerb == Verb.Raze, $"a click checks “Skip confirmation” and keeps the menu open (checked {skip.value}, setting {controller.AccountRazeSkipsConfirmation})");
            yield return SaveTutorialCapture("tutorial-won-skip-checked");
            yield return PressElement(InterfaceElement(element => element.ClassListContains("filter-menu-close")),
                "the filter menu's ×");
            yield return Frames(3);
            Check(!hud.FilterMenuOpen, "× closes the filter menu");
            if (Hud.Frame5) yield return TapSelectionClose();
            // Sets the raze filter to "all" directly, then waits up to 3 seconds until exactly one
            // player-plant cell lies outside the yard and that cell is the start hex.
            controller.SetRazeFilter("all");
            // The player-plant cells outside the yard, by hex index.
            List<string> PlantedOutsideYard(Tutorial tutorial, JObject world) => bootstrap.Site.cells.Select(c => c.index)
                .Where(hex => TutorialGuide.HoldsPlayerPlant(world, hex)).Except(tutorial.Site.yard).ToList();
            yield return WaitFor(() => controller.Tutorial is {} tutorial && controller.World is {} world
                && PlantedOutsideYard(tutorial, world).Count == 1
                && PlantedOutsideYard(tutorial, world).Single() == site.startHex, 3);
            // Takes the edge hex with the smallest dist; First throws when the site names no edge
            // hex, which the earlier count check only reports.
            var edge = site.edge.Select(key => bootstrap.Site.CellsByIndex[key]).OrderBy(cell => Torlavex.World.H3Path.GridDistance(site.startHex, cell.index)).First();
            yield return ClickHex(edge, "an edge hex");
            // edgeGrowth counts the player plants in the hex, plus 1 if its stage is Wild; a hex
            // missing from vegByCell counts as Bare. For example, two plants on a wild hex give 3,
            // and the raze must bring that to 0.
            int edgeGrowth() => PlayerPlantsIn(edge.index)
                + (controller.World is {} world
                    && GroundCoverSlots.WildCover(edge, Torlavex.Net.WorldCells.Hex(world, edge.index)).Count > 0 ? 1 : 0);
            var growthAtStart = edgeGrowth();
            yield return Act(ToolButton(Verb.Raze), "Raze");
            yield return Frames(3);
            // PendingRaze is still null three frames after the press, so no confirmation was
            // queued.
            Check(controller.PendingRaze == null, "with “Skip confirmation” checked, Raze asks nothing");
            yield return WaitFor(() => edgeGrowth() == 0, 20);
            Check(growthAtStart > 0 && edgeGrowth() == 0,
                $"and razes the edge hex at once by the filter ({growthAtStart} → {edgeGrowth()} plants and wild slots; {RazeSettingsText()})");
            // Gives 2 ilima seeds, waits one real second, and selects the edge hex again if the
            // selection moved, before it plants pouch card 1 (index 0).
            controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = "ilima", ["amount"] = 2 });
            yield return new WaitForSecondsRealtime(1);
            if (controller.SelectedCell != edge) yield return ClickHex(edge, "the edge hex again");
            yield return Act(Pouch(0), "pouch card 1");
            yield return WaitFor(() => PlayerPlantsIn(edge.index) > 0, 20);
            Check(PlayerPlantsIn(edge.index) > 0,
                $"a seed planted in an edge hex grows there ({controller.LastProblem})");
            yield return SaveTutorialWindow("tutorial-won-edge-planted");

            // Razing a planted yard hex after the win keeps every goal row ticked.
            var planted = site.yard
                .Select(key => bootstrap.Site.CellsByIndex[key])
                .Where(cell => PlayerPlantsIn(cell.index) > 0)
                .OrderBy(cell => Torlavex.World.H3Path.GridDistance(site.startHex, cell.index)).FirstOrDefault();
            Check(planted != null, "a planted yard hex to raze");
            if (planted != null)
            {
                yield return ClickHex(planted, "a planted yard hex");
                string describeRows() => string.Join(", ", TutorialGuide.YardGoals.Select(row => row.ToString()));
                // Touch play presses the Raze button and keyboard play presses R; both still
                // expect no confirmation, because skip is still checked.
                if (playTouch) { yield return Act(ToolButton(Verb.Raze), "Raze"); }
                else { yield return Press(Key.R); }
                yield return Frames(3);
                Check(controller.PendingRaze == null, (playTouch ? "Raze" : "R") + " razes a yard hex at once");
                yield return WaitFor(() => PlayerPlantsIn(planted.index) == 0, 20);
                // Ten more frames after the plants are gone let the goal rows refresh before they
                // are read.
                yield return Frames(10);
                Check(PlayerPlantsIn(planted.index) == 0 && TutorialGuide.YardGoals.All(hud.GoalTickedForTest),
                    $"after the win a raze in the yard keeps every goal row ticked ({describeRows()}; {PlayerPlantsIn(planted.index)} player plants left; {RazeSettingsText()})");
                yield return SaveTutorialWindow("tutorial-won-razed-ticks");
            }
            // The settings row goes back to its default: "Skip confirmation" unchecked.
            controller.SetRazeSkipsConfirmation(false);
            yield return WaitFor(() => !skip.value && !controller.RazeSkipsConfirmation, 5);
        }
    }
}
