/*
 * Runs the gardening tutorial's self-test scenarios as coroutines on a partial test behaviour.
 * Each resume scenario snapshots the yard with YardNow, leaves the tutorial, can travel to another
 * project and back to the globe, reopens the backyard from the Tutorials list, and hands the
 * snapshot to CheckAsLeft. The sit scenarios walk the camera up to porch seats and drive Sit Down
 * and Stand by key, click or tap, depending on playTouch. Scenarios save the camera's target,
 * distance, pitch and yaw first and restore them at the end. Fields such as tutorialsTouch,
 * restTouch, tutorialSatAt and keyboard carry state between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Net;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Builds the snapshot from the confirmed world, or from the working world when nothing is
        /// confirmed yet. It records the tutorial step, the won flag, the world revision, each
        /// player plant id mapped to its yard hex, and the pouch total per species. The revision is
        /// -1 when there is no world.
        /// </summary>
        private YardAsLeft YardNow()
        {
            var controller = bootstrap.Controller;
            var confirmed = controller.ConfirmedWorld ?? controller.World;
            var tutorial = controller.Tutorial;
            var yard = new YardAsLeft
            {
                Step = tutorial?.Step ?? 0,
                Won = tutorial?.Won ?? false,
                Revision = (long?)confirmed?["revision"] ?? -1
            };
            // With no tutorial or no world, only step, won and revision are filled, so Plants and
            // Pouch stay empty.
            if (tutorial == null || confirmed == null) return yard;
            // Plants flagged preExisting belong to the site, not the player, so they are skipped.
            // A plant id found in two hexes keeps the hex visited last.
            foreach (var hex in tutorial.Site.yard)
                foreach (var p in SiteRules.Residents(WorldCells.Hex(confirmed, hex))
                    .Where(p => (bool?)p["preExisting"] != true))
                {
                    var planted = (string)p["id"];
                    // A resident without an id is not counted.
                    if (planted != null) yard.Plants[planted] = hex;
                }
            // A missing seed bank or pouch, or a pouch that is not an array, gives an empty pouch.
            // Entries that are not objects are ignored.
            foreach (var seed in (confirmed["seedBank"]?["pouch"] as JArray)
                     ?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var label = (string)seed["species"];
                // Dry and fresh counts are added, and entries of the same species are summed. For
                // example, entries (dry 2, fresh 1) and (dry 0, fresh 3) give 6. A missing count
                // reads as 0, and an entry without a species is skipped.
                if (label != null)
                    yard.Pouch[label] = (yard.Pouch.TryGetValue(label, out var held) ? held : 0)
                                        + ((int?)seed["dry"] ?? 0) + ((int?)seed["fresh"] ?? 0);
            }
            return yard;
        }

        /// <summary>
        /// Ordinal key order makes the logged pouch text the same from run to run, for example "a
        /// 3, b 1". An empty pouch gives an empty string.
        /// </summary>
        private static string PouchText(YardAsLeft yard) =>
            string.Join(", ", yard.Pouch.OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => $"{p.Key} {p.Value}"));

        // ---- Tutorial, surviving ordinary play ---------------------------

        /// <summary>
        /// The yard left midway at step 8 and continued from the Tutorials list
        /// after a trip to Pacific Flight: the site interface is built anew, and
        /// the yard meets the player as it was left.
        /// </summary>
        private IEnumerator TutorialResumeMidway()
        {
            const string backyard = "backyard";
            // The suffix keeps phone captures from overwriting the desktop captures of the same
            // scene.
            var suffix = playTouch ? "-phone" : "";
            tutorialsTouch = playTouch;
            if (!playTouch) yield return BatchDesktopScale();

            var left = YardNow();
            Debug.Log($"SelfTest: resume: leaving at step {left.Step} " +
                      $"(revision {left.Revision}) with {left.Plants.Count} player " +
                      $"plants in the yard; pouch {PouchText(left)}.");
            // The earlier steps must have left the player at step 8, not yet won, with at least
            // one of their own plants in the yard.
            Check(left.Step == 8 && !left.Won && left.Plants.Count > 0,
                $"mid-tutorial: the player leaves at step 8 with plants in the yard " +
                $"(step {left.Step}, {left.Plants.Count} plants)");
            yield return SaveTutorialWindow("tutorial-resume-left" + suffix);

            var camera = bootstrap.CameraController;
            // The camera pose is saved here and reapplied at the end, so the scenarios that follow
            // start from the same framing.
            var (target, distance, pitch, yaw) =
                (camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
            // The interface from before leaving, compared by reference after landing to show that
            // the travel built a new one.
            var hudLeft = bootstrap.Interface;
            // A progression record is required after the trip only if one existed before leaving,
            // so a run that started without one passes that check.
            var hadRecord = ProgressionState.Current != null;
            yield return LeaveTutorial();
            yield return ToPacificFlightAndBack();

            VisualElement list = null;
            // OpenTutorialsCard hands the list back through the callback. If it stays null the
            // card did not open and the scenario ends.
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            CheckListRow(list, "In progress", "mid-tutorial");
            yield return Frames(HudJobsStopAsksAbove);
            yield return SaveTutorialWindow("tutorial-resume-list" + suffix);
            yield return Press(TutorialRow(list, backyard),
                "Waimea Backyard's row (Continue)");
            yield return LandWithWorld(backyard, "Continue in the Tutorials list mid-tutorial");
            // Without a landing in the backyard there is nothing to compare, so the remaining
            // checks are skipped.
            if (!Landed(backyard)) yield break;
            yield return TutorialsPanelScale("the backyard's new site interface");
            Check(!ReferenceEquals(bootstrap.Interface, hudLeft),
                "Continue mid-tutorial after Pacific Flight: the travel built the " +
                "backyard's site interface anew");
            yield return CheckAsLeft(left, "Continue mid-tutorial");
            Check(TutorialProgress.State(backyard) == TutorialState.InProgress,
                "Continue mid-tutorial: this device still has the tutorial in " +
                $"progress ({TutorialProgress.State(backyard)})");
            Check(!hadRecord || ProgressionState.Current != null,
                "Continue mid-tutorial: the progression record stayed, so the " +
                "level card shows the level");
            yield return PoseAfterReopen(bootstrap.Controller.Tutorial);
            yield return Frames(30);
            yield return SaveTutorialWindow("tutorial-resume-back" + suffix);
            // Restores the pose captured before leaving.
            bootstrap.CameraController.Frame(target, distance, pitch, yaw);
            yield return Frames(30);
        }

        /// <summary>
        /// Step 7: the tutorial is left and continued from the Tutorials list,
        /// and the log says whether the site interface was kept or built anew.
        /// </summary>
        private IEnumerator TutorialPlanetTrip()
        {
            const string backyard = "backyard";
            tutorialsTouch = playTouch;
            if (!playTouch) yield return BatchDesktopScale();

            var camera = bootstrap.CameraController;
            var (target, distance, pitch, yaw) =
                (camera.Target, camera.Distance, camera.Pitch, camera.Yaw);
            var hudLeft = bootstrap.Interface;

            // There is no project trip and no yard snapshot here: the scenario only reports
            // whether the interface object survived leaving and continuing.
            yield return LeaveTutorial();
            VisualElement list = null;
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            CheckListRow(list, "In progress", "at step 7");
            yield return Press(TutorialRow(list, backyard),
                "Waimea Backyard's row (Continue)");
            yield return LandWithWorld(backyard, "Continue in the Tutorials list at step 7");
            if (!Landed(backyard)) yield break;
            yield return TutorialsPanelScale("the backyard after a trip to the planetary view");
            // Both outcomes are only logged, never checked, so either one passes.
            Debug.Log("SelfTest: step 7 trip: the site interface was " +
                      (ReferenceEquals(bootstrap.Interface, hudLeft)
                          ? "kept" : "built anew") + ".");
            yield return Frames(30);
            bootstrap.CameraController.Frame(target, distance, pitch, yaw);
            yield return Frames(30);
        }

        // ---- Tutorial resume after the win -------------------------------

        /// <summary>
        /// After the win a planted yard hex is razed with Everything; the
        /// tutorial stays won, and after a trip to Pacific Flight Return finds
        /// the yard as it was left, without the win dialog.
        /// </summary>
        private IEnumerator TutorialResumeAfterWin()
        {
            const string backyard = "backyard";
            var suffix = playTouch ? "-phone" : "";
            var controller = bootstrap.Controller;
            tutorialsTouch = playTouch;
            if (!playTouch) yield return BatchDesktopScale();
            // Precondition: the tutorial is won and stored as done on this device before anything
            // is razed.
            Check(controller.Tutorial != null && controller.Tutorial.Won
                  && TutorialProgress.State(backyard) == TutorialState.Done,
                "after the win: the yard is won and this device has the tutorial " +
                $"done ({controller.Tutorial?.Step}, {TutorialProgress.State(backyard)})");

            // A yard hex other than the start hex that holds player plants.
            var site = controller.Tutorial.Site;
            // The start hex is excluded. The target is the first yard hex, in the yard's own
            // order, that holds any player plant, looked up as a cell by its index.
            var target = site.yard.Where(id => id != site.startHex
                                               && PlayerPlantsIn(id) > 0)
                .Select(id => bootstrap.Site.CellsByIndex[id]).FirstOrDefault();
            Check(target != null, "after the win: a yard hex holds the player's plants");
            if (target == null) yield break;
            var left = YardNow();
            // Only the plants that were in the target hex must disappear, so plants in other hexes
            // are not counted against the raze.
            var razedIds = left.Plants.Where(p => p.Value == target.index)
                .Select(p => p.Key).ToList();
            yield return ClickHex(target, "a planted yard hex after the win");
            // Read before the tool is pressed, so the Everything control is chosen for the layout
            // that was active when Raze started.
            var touchFrame = playTouch && Hud.Frame5;
            yield return Act(ToolButton(Verb.Raze), "Raze", false);
            // Waits, up to a limit of 3, for the controller to ask what to raze before Everything
            // is pressed.
            yield return WaitFor(() => controller.PendingRaze != null, 3);
            Check(controller.PendingRaze != null,
                "after the win Raze asks what to raze (" + RazeSettingsText() + ")");
            // The Everything control differs by layout: the frame-raze-all element on the Frame5
            // touch layout, the fr-raze-all class on other touch layouts, and raze-all on desktop.
            yield return Act(touchFrame
                ? InterfaceElementAny(e => e.name == "frame-raze-all")
                : playTouch
                    ? InterfaceElementAny(e => e.ClassListContains("fr-raze-all"))
                    : InterfaceElement(e => e.name == "raze-all"), "Everything", false);
            // An empty intersection means none of the hex's earlier plant ids remain in a fresh
            // snapshot. It waits up to a limit of 20 for the world to drop them.
            yield return WaitFor(() => YardNow().Plants.Keys.Intersect(razedIds).Count() == 0, 20);
            left = YardNow();
            Check(left.Plants.Keys.Intersect(razedIds).Count() == 0,
                $"after the win Raze with Everything takes the player's plants in " +
                $"{target.index} ({razedIds.Count} before)");
            // Razing breaks the goal but must not undo the win: the step stays 9 and the won flag
            // stays set.
            Check(left.Won && left.Step == 9,
                "with that hex bare the goal no longer holds, and the tutorial " +
                $"stays won (step {left.Step}, won {left.Won})");
            Debug.Log($"SelfTest: resume: leaving the won yard (revision " +
                      $"{left.Revision}) with {left.Plants.Count} player plants, " +
                      $"{target.index} razed; pouch {PouchText(left)}.");
            yield return Frames(30);
            yield return SaveTutorialWindow("tutorial-resume-done-razed" + suffix);

            yield return LeaveTutorial();
            yield return ToPacificFlightAndBack();
            VisualElement list = null;
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            CheckListRow(list, "Done ✓", "after the win");
            yield return Frames(HudJobsStopAsksAbove);
            yield return SaveTutorialWindow("tutorial-resume-done-list" + suffix);
            yield return Press(TutorialRow(list, backyard), "Waimea Backyard's row (Return)");
            yield return LandWithWorld(backyard, "Return in the Tutorials list after the win");
            if (!Landed(backyard)) yield break;
            yield return TutorialsPanelScale("the backyard's new site interface");
            // Along with the snapshot, CheckAsLeft gets the razed hex index and the ids taken from
            // it.
            yield return CheckAsLeft(left, "Return after the win", (target.index, razedIds));
            Check(TutorialProgress.State(backyard) == TutorialState.Done,
                "Return after the win: this device still has the tutorial done "
                + $"({TutorialProgress.State(backyard)})");
            Check(InterfaceElement(e => e.ClassListContains("tutorial-win-dialog")) == null,
                "Return after the win: the win dialog does not show again");
            yield return Frames(30);
            yield return SaveTutorialWindow("tutorial-resume-done-back" + suffix);
        }

        /// <summary>
        /// Travels to Pacific Flight from the project list, then back to the
        /// globe through the globe button.
        /// </summary>
        private IEnumerator ToPacificFlightAndBack()
        {
            var director = bootstrap.Director;
            // The lookup result is checked for playability, but only a missing project ends the
            // trip.
            var pacific = director.Globe.Data.ProjectById("pacific-flight");
            Check(pacific != null && pacific.playable,
                "the planetary view lists Pacific Flight as playable");
            if (pacific == null) yield break;
            // Turns off the arrival intro for this project before travelling, so landing is not
            // delayed by it.
            ArrivalCamera.SetIntroWanted(director.IntroId(pacific.id), false);
            yield return TravelFromProjectList(pacific.id, pacific.name);
            if (!Landed(pacific.id)) yield break;
            yield return ClosePages();
            // The globe button lives on the menu card in the Frame5 touch layout, in a frame cell
            // in other touch layouts, and as the brand button on desktop.
            if (playTouch && Hud.Frame5)
                yield return PressOnMenuCard("menu-globe", "the globe button", Press);
            else
                yield return Press(playTouch
                    ? FrameCell("frame-globe")
                    : InterfaceElementAny(e => e.ClassListContains("brand-button")),
                    "the globe button");
            yield return BackOnGlobe("the globe button");
        }

        /// <summary>
        /// The backyard's row in the Tutorials list says `word`, and the list
        /// offers no Restart and no Play again.
        /// </summary>
        private void CheckListRow(VisualElement list, string word, string how)
        {
            // Label and button texts are collected so that Restart can be searched for by element
            // name, by button text and by label text.
            var labels = list.Query<Label>().ToList().Select(l => l.text).ToList();
            var buttons = list.Query<Button>().ToList().Select(b => b.text).ToList();
            var worded = TutorialWord(TutorialRow(list, "backyard"));
            Check(worded == word,
                how + ": the backyard's row says " + word + " (" + TutorialCardText(list) + ")");
            // Restart is on Aunty's card only, never on the list.
            Check(list.Q("tutorial-restart-backyard") == null
                  && !buttons.Any(b => b == "Restart" || b == "Play again")
                  && !labels.Contains("Restart"),
                how + ": the Tutorials list offers no Restart and no Play again " +
                "(Restart is on Aunty's card only)");
        }

        /// <summary>
        /// Sits at the lanai seats (and at step 8 the Adirondack chair), each
        /// sit point once.
        /// </summary>
        private IEnumerator TutorialSit(string point)
        {
            // Points outside TutorialSitPoints are ignored. HashSet.Add returns false for a point
            // already visited, so each point runs at most once per run.
            if (!TutorialSitPoints.Contains(point) || !tutorialSatAt.Add(point))
                yield break;
            // Real time is used for the timing recorded by TutorialPart.
            var from = Time.realtimeSinceStartup;
            yield return SitAtPoint(point);
            TutorialPart("the sits", from);
        }

        private IEnumerator SitAtPoint(string point)
        {
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            // A direct cast: a rest of another type throws instead of giving null, so the null
            // check only covers a missing rest.
            var rest = (RestSit) hud.Rest;
            Check(rest != null, point + ": the camera can sit in the tutorial");
            if (rest == null) yield break;
            // The virtual keyboard is added the first time and then reused by later sits.
            keyboard ??= InputSystem.AddDevice<Keyboard>();
            restTouch = playTouch;
            var (target, distance, pitch, yaw) =
                (camera.Target, camera.Distance, camera.Pitch, camera.Yaw);

            var lanai = LanaiSeats();
            // The seats may not exist yet on arrival, so this waits up to a limit of 10 for at
            // least two.
            if (lanai.Count < 2)
            {
                yield return WaitFor(() => LanaiSeats().Count >= 2, 10);
                lanai = LanaiSeats();
            }
            Check(lanai.Count >= 2,
                $"{point}: the lanai has its rocking chair and bench ({lanai.Count} seats)");
            // Step 8 sits at every lanai seat; the other points take one seat
            // each, in turn.
            var both = point == "step-8";
            // A point's position in TutorialSitPoints picks its seat. With two seats, points at
            // positions 0, 1 and 2 sit at seats 0, 1 and 0.
            var turn = Array.IndexOf(TutorialSitPoints, point);
            for (var index = 0; index < lanai.Count; index++)
            {
                if (both || index == turn % lanai.Count)
                {
                    var seat = lanai[index];
                    yield return WalkUpSteps(seat);
                    // Reaching a seat means RestSit reports that exact seat object as the nearby
                    // one. The camera target height and the seat's eye height are logged to show
                    // why a walk fell short.
                    Check(ReferenceEquals(rest.Near, seat),
                        $"{point}: a walk up the lanai's steps reaches {seat.Id} " +
                        $"(near {rest.Near?.Id ?? "none"}, camera target y " +
                        $"{camera.Target.y:0.00}, seat eye y " +
                        $"{seat.Eye.y:0.00})");
                    yield return SitAndStandInTutorial(seat, $"{point}, lanai seat {index} " +
                                                             $"({seat.Id})");
                }
            }
            if (point == "step-8")
            {
                Seat chair = null;
                // The chair goes on an unlocked plot of the tutorial's yard.
                var tutorial = bootstrap.Controller.Tutorial;
                // Placement is limited to cells in the tutorial's yard that the tutorial does not
                // show as locked.
                yield return PlaceSeat("adirondack-chair", 200, new HashSet<string>(),
                    found => chair = found,
                    cell => tutorial.Site.yard.Contains(cell) && !tutorial.LooksLocked(cell));
                if (chair != null)
                {
                    var closest = float.PositiveInfinity;
                    CameraWindow walk = null;
                    // WalkUp reports the closest distance reached and the camera window that was
                    // used.
                    yield return WalkUp(chair, 380, 7f,
                        (found, window) => { closest = found; walk = window; });
                    var verdict = $"{point}: a walk reaches the Adirondack chair " +
                                  $"(closest {closest:0.00} m, reach " +
                                  $"{4.5f:0.0} m from its " +
                                  $"footprint, near {rest.Near?.Id ?? "none"}; {walk})";
                    // A walk that missed the chair with a window marked too slow is reported as
                    // inconclusive, with the window's reason. Otherwise it is checked as a pass or
                    // a fail.
                    if (!ReferenceEquals(rest.Near, chair) && (walk?.TooSlow ?? false))
                        Inconclusive(verdict, walk.Why);
                    else
                    {
                        Check(ReferenceEquals(rest.Near, chair), verdict);
                        yield return SitAndStandInTutorial(chair, point + ", the Adirondack chair");
                    }
                }
            }
            // Clears touch mode for rest and puts the camera back where this sit began.
            restTouch = false;
            camera.Frame(target, distance, pitch, yaw);
            yield return Frames(3);
        }

        /// <summary>
        /// `seat` is in reach: Sit Down by tap, click or T, the seated state
        /// with the interface hidden, then Stand and back to walking.
        /// </summary>
        private IEnumerator SitAndStandInTutorial(Seat seat, string name)
        {
            const Key sitKey = Key.T;
            var hud = bootstrap.Interface;
            var rest = (RestSit) hud.Rest;
            // Waits up to a limit of 2 for the seat to register as near, then stops if it does
            // not.
            yield return WaitFor(() => ReferenceEquals(rest.Near, seat), 2);
            Check(ReferenceEquals(rest.Near, seat),
                $"{name}: the seat is in reach (near {rest.Near?.Id ?? "none"}, " +
                $"context {bootstrap.Controller.ShortcutContextNow}, eye weight " +
                $"{bootstrap.CameraController.EyeWeight:0.00})");
            if (!ReferenceEquals(rest.Near, seat)) yield break;
            yield return Frames(5);
            var promptKey = bootstrap.Controller.TKeyNow;
            // Where T tends, the chip's button sits instead of the key.
            var actionWins = !restTouch && promptKey == SiteController.TKey.Tend;
            Debug.Log($"SelfTest: {name}: T is {promptKey} here (selection " +
                      $"{string.Join(",", bootstrap.Controller.Selection)}).");
            Check(restTouch || promptKey == SiteController.TKey.Sit || actionWins,
                $"{name}: beside the seat T sits or tends (T is {promptKey})");
            // The expected label is plain "Sit Down" on touch or when T tends, and "Sit Down (T)"
            // otherwise. The non-short-circuit | gives the same result as ||.
            var shows = hud.RestChipShownForTest
                && hud.RestButtonForTest.text == (restTouch | actionWins ? "Sit Down" : "Sit Down (T)");
            Check(shows, $"{name}: Sit Down shows (\"{hud.RestButtonForTest.text}\"" +
                         $"{(actionWins ? ", T is Tend here" : "")}, at {hud.RestChipForTest.worldBound})");
            // Screenshots are taken only at chosen points, matched by name prefix.
            if (name.StartsWith("step-1,")) yield return SaveTutorialWindow("tutorial-sit-down-shows");
            if (name.StartsWith("step-3,")) yield return SaveTutorialWindow("tutorial-sit-down-shows-selected");
            if (name.StartsWith("step-8, lanai seat 0")) yield return SaveTutorialWindow("tutorial-sit-down-shows-step-8");
            // On touch, a hidden chip leaves nothing to tap, so the sit stops here. On desktop, T
            // is still tried.
            if (!shows && restTouch) yield break;
            if (restTouch | actionWins) yield return PressSit(hud);
            else yield return Press(sitKey);
            Check(rest.Active && ReferenceEquals(rest.Sitting, seat),
                $"{name}: {(restTouch ? "a tap on Sit Down" : actionWins ? "a click on Sit Down" : "T")} sits " +
                $"(state {rest.State})");
            if (!rest.Active) yield break;
            yield return WaitFor(() => rest.State == RestPhase.Seated, 4);
            // Seated means the rest phase is Seated and at least one interface panel is hidden for
            // the rest.
            Check(rest.State == RestPhase.Seated && hud.HiddenForRestForTest > 0,
                $"{name}: seated, with the interface hidden (state {rest.State}, " +
                $"{hud.HiddenForRestForTest} panels)");
            yield return Frames(3);
            if (name.StartsWith("step-1,")) yield return SaveTutorialWindow("tutorial-sit-seated");
            Check(!bootstrap.Controller.InterfaceBlocksKeys(),
                name + ": nothing of the tutorial takes the keys while seated");
            // Pressing T again toggles back to standing. On touch the same rest button is tapped
            // as Stand.
            if (restTouch) yield return TapInterface(hud.RestButtonForTest, "Stand");
            else yield return Press(sitKey);
            // Both StandingUp and Idle are accepted right after the press, because the standing
            // transition may still be running.
            Check(rest.State is RestPhase.StandingUp or RestPhase.Idle,
                $"{name}: {(restTouch ? "a tap on Stand" : "T")} stands (state {rest.State})");
            // The camera controller must be enabled again to count as back to walking.
            yield return WaitFor(() => rest.State == RestPhase.Idle, 4);
            Check(rest.State == RestPhase.Idle && bootstrap.CameraController.enabled,
                $"{name}: back to walking (state {rest.State})");
            yield return Frames(3);
        }

        /// <summary>
        /// After Next the authority ends the tutorial's pause and the site's
        /// clock runs again.
        /// </summary>
        private IEnumerator CardResumeChecks(string when)
        {
            var controller = bootstrap.Controller;
            // The pattern is true when there is no tutorial or it is not paused, so a missing
            // tutorial also counts as running.
            yield return WaitFor(() => controller.Tutorial is not { Paused: true }
                                       && !controller.WorldTimeStands, 5);
            Check(controller.Tutorial is not { Paused: true } && !controller.WorldTimeStands,
                $"{when}: after Next the authority ends the pause " +
                $"({(controller.Tutorial is { Paused: true } ? "still paused" : "running")})");
            var from = bootstrap.ServerNow;
            yield return new WaitForSecondsRealtime(0.5f);
            // The site clock must advance at least 300 ms during 0.5 s of real time, which leaves
            // room for slow frames.
            Check(bootstrap.ServerNow - from >= 300,
                $"{when}: after Next the site's clock runs " +
                $"({bootstrap.ServerNow - from:0} ms in 0.5 s)");
        }

        /// <summary>
        /// With -stayFilm, in a window with -selfTestCaptures, films the stay
        /// for a fixed number of seconds.
        /// </summary>
        private Coroutine StartStayFilm()
        {
            const string flag = "-stayFilm";
            // The film needs the flag, a capture directory and a window. In all other cases it
            // returns null and starts no coroutine.
            if (!LaunchArguments.Has(flag)) return null;
            if (CaptureDirectory == null || Application.isBatchMode)
            {
                Debug.Log($"SelfTest: {flag} saves no film: it needs a window " +
                          "and -selfTestCaptures.");
                return null;
            }
            Debug.Log($"SelfTest: {flag} films {16f:0} s from Stay here.");
            // Films for a fixed 16 s into files prefixed stay-film in the capture directory.
            return StartCoroutine(FilmFor(new FilmFrames(this, CaptureDirectory,
                "stay-film"), 16f));
        }

        // ---- Teaching in the game ----------------------------------------

        private static bool TeachCaptures =>
            !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures");

        /// <summary>
        /// True while the interface shows a teach card. It is false when there is no interface.
        /// </summary>
        private bool TeachStepNow() => bootstrap.Interface?.TeachCardIdForTest != null;

        /// <summary>
        /// The tutorial halos and highlights currently shown with a visible size.
        /// </summary>
        private List<string> TeachHalosShown() =>
            bootstrap.Interface.GetComponent<UIDocument>().rootVisualElement
                .Query<VisualElement>().ToList()
                .Where(e => (e is TutorialHalo || e.ClassListContains("tutorial-highlight"))
                            && e.panel != null && Visible(e)
                            && e.worldBound.width > 1f && e.worldBound.height > 1f)
                .Select(e => e is TutorialHalo halo
                    ? "halo of " + (halo.Target?.name ?? "?")
                    : e.name ?? "?")
                .ToList();
    }
}
