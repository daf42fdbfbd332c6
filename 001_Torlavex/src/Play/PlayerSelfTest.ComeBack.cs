/*
 * Runs three player-level checks as coroutines inside the game: the guide's card bringing the
 * camera back to the focus hexes and opening and closing her menu, her portrait fading between two
 * stills, and step 8's Collect sending seeds into Other seeds. Each method reads the live HUD,
 * camera and controller through bootstrap. It acts through the same input paths a player uses,
 * taps on touch and clicks otherwise. It then waits in frames or real seconds before calling Check
 * with a message that carries the observed values. The helper coroutines are yielded one after
 * another, so each wait finishes before the next check reads state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex;
using Torlavex.Presentation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>
    /// The player's acceptance test: the owner's journey performed the way a player performs it,
    /// with real clicks and taps on the player's controls, checking what the player sees after each step.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>Aunty's card brings the view back to her focus hexes from the far side of the
        /// site.</summary>
        private IEnumerator ComeBackTest()
        {
            var hud = bootstrap.Interface;
            var site = bootstrap.Site;
            // Aunty's big card holds the guide's focus back while it is open; Next closes it as a player would.
            yield return CloseTeachCard("come back");
            yield return WaitFor(() => hud.FocusHexesForTest.Count > 0, 10f);
            var cells = hud.FocusHexesForTest.Where(site.CellsByIndex.ContainsKey).Select(h => site.CellsByIndex[h]).ToList();
            Check(cells.Count > 0, $"the guide has focus hexes to come back to ({cells.Count})");
            if (cells.Count == 0) yield break;
            float cx = cells.Average(c => c.x), cz = cells.Average(c => c.z);
            var far = site.cells.OrderByDescending(c => (c.x - cx) * (c.x - cx) + (c.z - cz) * (c.z - cz)).First();
            var away = SiteFrame.ToUnity(far.x, bootstrap.GroundY(far.x, far.z) + 4f, far.z);
            yield return CoachCardReturnChecks("come back", cells, away, bootstrap.CameraController.Yaw);
        }

        // Aunty's card brings the view back: framed away from the focus hexes, a click (a tap on touch)
        // on her card starts one move back to them, opens no menu and leaves the selection alone; her
        // menu button then opens her menu and its Close shuts it.
        private IEnumerator CoachCardReturnChecks(string when, List<SiteData.Cell> cells, Vector3 away, float yaw)
        {
            var hud = bootstrap.Interface;
            var camera = bootstrap.CameraController;
            var view = ((ISiteCamera)camera).ViewCamera;
            var press = playTouch ? "tap" : "click";
            // Frames the camera on the away point with the given yaw so the card has a view to
            // bring back from; the five frames let the view settle before FocusSeen reads it.
            camera.Frame(away, SwayPopLimit, 0.45f, yaw);
            yield return Frames(5);
            Check(!FocusSeen(view, cells), $"{when}: away again, no focus hex is in view before the card's {press}");
            // On touch the card shows as a chip found by its element name; on desktop the HUD
            // exposes the card directly, and the presses below take the matching input path.
            var holder = playTouch
                ? InterfaceElement(element => element.name == "frame-coach")
                : hud.CoachCardForTest;
            Check(holder != null, $"{when}: Aunty's {(playTouch ? "chip" : "card")} shows");
            // Without a holder there is nothing to press, so the method ends here once the failure
            // is recorded.
            if (holder == null) yield break;
            // The selection and the return counter are read before the press, so the checks after
            // it can compare the selection by reference and require exactly one more return; two
            // returns would read as returnsBefore + 2 and fail.
            var selectedBefore = bootstrap.Controller.SelectedCell;
            var returnsBefore = hud.CoachCardReturnsForTest;
            if (playTouch)
            {
                yield return TapInterface(holder, $"{when}: Aunty's chip", true, false, null, null);
            }
            else
            {
                yield return PlayerClick(holder, $"{when}: Aunty's card");
            }
            Check(InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) == null && hud.TopDialogForTest == null,
                $"{when}: the card's {press} opens no menu (dialog {hud.TopDialogForTest?.GetClasses().FirstOrDefault() ?? "none"})");
            Check(ReferenceEquals(bootstrap.Controller.SelectedCell, selectedBefore),
                $"{when}: the card's {press} leaves the selection as it was (selected {selectedBefore?.index} then {bootstrap.Controller.SelectedCell?.index})");
            Check(hud.CoachCardReturnsForTest == returnsBefore + 1,
                $"{when}: the card's {press} starts the move back once ({hud.CoachCardReturnsForTest - returnsBefore} moves)");
            // First waits up to one second for the guided move to begin, then up to 20.6 real
            // seconds for it to end; if it never started, the second condition already holds and
            // the focus check below reports the camera's state.
            yield return WaitFor(() => camera.Guiding, 1f);
            // Real time since startup keeps the measurement independent of the game's time scale;
            // took is used only in the failure message.
            var started = Time.realtimeSinceStartup;
            yield return WaitFor(() => !camera.Guiding, 20.6f);
            var took = Time.realtimeSinceStartup - started;
            yield return Frames(5);
            var seen = FocusSeen(view, cells);
            var focusReturn = hud.FocusReturnForTest;
            // FocusReturnForTest has no value when no return move was recorded, and the message
            // then says the move did not start instead of giving a zoom distance.
            var move = focusReturn.HasValue ? $"to a zoom of {focusReturn.Value.Distance:0}" : "did not start";
            Check(seen,
                $"{when}: after the card's {press} a focus hex is in view (the move {move}; ended \"{camera.GuideEnd ?? "none"}\", still guiding {camera.Guiding}, {took:0.0} s of real time; target {camera.Target}, {camera.Distance:0.0} m; last player move at {camera.LastPlayerMoveAt:0.0}, now {Time.unscaledTime:0.0})");
            yield return SaveTutorialWindow($"tutorial-{when}-card-back");
            var menuButton = InterfaceElement(element => element is Button && element.ClassListContains("coach-menu"));
            Check(menuButton != null, $"{when}: her menu button shows on the {(playTouch ? "chip" : "card")}");
            if (menuButton == null) yield break;
            if (playTouch)
            {
                // Only this tap passes a condition to the tap helper, namely that the menu dialog
                // exists; the card tap above passed none.
                yield return TapInterface(menuButton, $"{when}: Aunty's menu button", false, false, null,
                    () => InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) != null);
            }
            else
            {
                yield return PlayerClick(menuButton, $"{when}: Aunty's menu button");
            }
            // The dialog can appear some frames after the press, so the code waits up to two
            // seconds for its class before checking.
            yield return WaitFor(() => InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) != null, 2f);
            Check(InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) != null,
                $"{when}: her menu button opens her menu");
            yield return SaveTutorialWindow($"tutorial-{when}-card-menu");
            var close = InterfaceElement(element => element is Button && element.ClassListContains("coach-close"));
            if (playTouch)
            {
                yield return TapInterface(close, $"{when}: her menu's Close", false, false, null, null);
            }
            else
            {
                yield return PlayerClick(close, $"{when}: her menu's Close");
            }
            // Closing is awaited the same way: up to two seconds for no element with the dialog
            // class to remain.
            yield return WaitFor(() => InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) == null, 2f);
            Check(InterfaceElement(element => element.ClassListContains("coach-menu-dialog")) == null,
                $"{when}: her menu's Close shuts it");
        }

        // Aunty's card swaps between two stills of her face, fading each into the other; the checks
        // look at the two layer elements themselves.
        private IEnumerator CoachFaces()
        {
            var hud = bootstrap.Interface;
            var holder = playTouch
                ? InterfaceElement(element => element.name == "frame-coach")
                : hud.CoachCardForTest;
            // The holder has to be fully faded in before the portrait layers inside it are judged;
            // the wait gives up after ten seconds and the check then records the opacity it found.
            yield return WaitFor(() => holder.resolvedStyle.opacity > 0.99f, 10f);
            Check(holder.resolvedStyle.opacity > 0.99f, $"her {(playTouch ? "chip" : "card")} has arrived, not clear (opacity {holder.resolvedStyle.opacity:0.00})");
            var pictures = hud.CoachFacePicturesForTest;
            // The count of stills chooses the path: zero checks the build without portraits, one
            // checks the card but skips the fade, and two or more run the fade checks too.
            if (pictures == 0)
            {
                // on a build without the site exports' stills her speech stays on the card.
                Debug.Log("SelfTest: Aunty's portraits are not in this build (unity/tools/site-exports.sh), so her face is not checked.");
                // On touch the bubble is not required, so this check passes whenever playTouch is
                // true.
                Check(playTouch || Displayed(hud.CoachBubbleForTest), "a build without her portraits keeps the speech bubble on the card");
                var wordsLess = hud.CoachFaceHiddenNoteForTest;
                Check(wordsLess == null || !Displayed(wordsLess), "a build without her portraits shows no stand-in words");
                yield break;
            }
            // With at least one still the HUD supplies the pair of layer elements, which are
            // deconstructed here.
            var (first, second) = hud.CoachFaceForTest.Value;
            Check(first.resolvedStyle.backgroundImage.texture != null && second.resolvedStyle.backgroundImage.texture != null,
                "her card holds her stills");
            // the card showing her, not the bubble below it
            Check(Displayed(first) && first.layout.width >= LevelColourPlantElevation, $"her face shows on the {(playTouch ? "chip" : "card")} ({first.layout.width:0} wide)");
            Check(playTouch || !Displayed(hud.CoachBubbleForTest), "her face takes the speech bubble's place");
            // a tool's run hides both stills and shows stand-in words in their place
            var note = hud.CoachFaceHiddenNoteForTest;
            // The -noAuntyFace launch argument calls for both stills hidden and a visible note
            // element with its own background texture; without it no note element may exist.
            if (LaunchArguments.Has("-noAuntyFace"))
            {
                Check(first.resolvedStyle.visibility == Visibility.Hidden && second.resolvedStyle.visibility == Visibility.Hidden,
                    "a tool's run draws neither of her stills");
                Check(note != null && Displayed(note) && note.resolvedStyle.visibility == Visibility.Visible
                    && note.resolvedStyle.backgroundImage.texture != null,
                    "a tool's run shows the words \"Photo hidden in test runs\" in her face's place");
            }
            else
            {
                Check(note == null, "a player's run has no stand-in words over her face");
            }
            // nothing more without a second distinct still: on a single pose there is nothing to fade to
            if (pictures == 1) yield break;
            // The textures are compared by reference, so two layers pointing at the same still
            // fail.
            Check(first.resolvedStyle.backgroundImage.texture != second.resolvedStyle.backgroundImage.texture,
                "each layer holds its own still");
            // she starts on her first still
            yield return WaitFor(() => second.resolvedStyle.opacity > 0.99f, 10f);
            // a shift brings in the other still
            var first1 = hud.CoachFaceSecondForTest;
            // first1 holds the second layer's still from before the shift, so after the fade the
            // code can tell a real change from a layer that only stayed opaque.
            hud.ShiftCoachFaceForTest();
            // one frame lets the resolved style take up the shift before the loop reads it
            yield return null;
            // while waiting, count the frames caught between the stills and the longest frame, so a
            // slow frame rate is not taken for a missing fade.
            int intervening = 0;
            float longest = 0f;
            float giveUp = Time.realtimeSinceStartup + 10f;
            // Samples the second layer's opacity once per frame until it passes 0.99 or ten real
            // seconds pass; values strictly between 0.02 and 0.98 count as mid-fade, so samples
            // 0.0, 0.4, 0.8, 1.0 count two.
            while (second.resolvedStyle.opacity <= 0.99f && Time.realtimeSinceStartup < giveUp)
            {
                float o = second.resolvedStyle.opacity;
                if (o > 0.02f && o < 0.98f) intervening++;
                longest = Mathf.Max(longest, Time.unscaledDeltaTime);
                yield return null;
            }
            Check(hud.CoachFaceSecondForTest != first1 && second.resolvedStyle.opacity > 0.99f,
                $"a shift of her face ends on the other still (second still's opacity {second.resolvedStyle.opacity:0.00})");
            // With no mid-fade frame the check still passes if some frame took longer than
            // CloseLookDown, or in batch mode, since one long frame can cover the whole fade.
            Check(intervening > 0 || longest > CloseLookDown || Application.isBatchMode,
                $"her face fades from one still to the other ({intervening} frames between them; longest frame {longest:0.00} s)");
            yield return CoachFaceFrames("aunty-fade");
            // a second shift gives the first still back
            hud.ShiftCoachFaceForTest();
            // A second shift swaps back, so once the second layer is fully opaque it must hold
            // first1 again.
            yield return WaitFor(() => second.resolvedStyle.opacity > 0.99f, 10f);
            Check(hud.CoachFaceSecondForTest == first1 && second.resolvedStyle.opacity > 0.99f,
                $"a second shift gives the first still back ({second.resolvedStyle.opacity:0.00})");
        }

        // step 8 — Collect keeps the site plant's seeds in Other seeds and leaves Aunty's kinds in the
        // pouch's slots.
        private IEnumerator CollectIntoOtherSeeds()
        {
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            // Pouch species, Other seeds kinds and the problem sequence are read before Collect so
            // each check below can compare against them.
            var pouchBefore = SiteViewModel.Build(controller).Pouch.Select(slot => slot.Species).ToList();
            var kindsBefore = OtherSeedKinds();
            var problemAt = controller.ProblemSequence;
            yield return CollectOutsideTheOpenArea("outside-early", false, false);
            // The button of pouch slot 1 being displayed is the sign that the interface has come
            // back after Collect; the wait allows ten seconds.
            yield return WaitFor(() => Displayed(Q<Button>("pouch-slot-1")), 10f);
            // Only kinds new since before Collect count as banked, so kinds already in Other seeds
            // cannot pass the check: before {a}, after {a,b} gives {b}.
            var banked = OtherSeedKinds().Except(kindsBefore).ToList();
            Debug.Log($"SelfTest: step 8 Collect put {string.Join(",", banked)} in Other seeds; "
                + $"Aunty says \"{hud.CoachLine}\"; problem \"{(controller.ProblemSequence != problemAt ? controller.LastProblem : "none")}\".");
            Check(banked.Count > 0, $"at step 8 Collect keeps the site plant's seeds in Other seeds (Other seeds: {string.Join(",", OtherSeedKinds())})");
            // SequenceEqual compares the slot species in order, so a reordered pouch fails as well
            // as a changed one.
            Check(SiteViewModel.Build(controller).Pouch.Select(slot => slot.Species).SequenceEqual(pouchBefore),
                "at step 8 the pouch's slots keep Aunty's kinds");
            // Aunty does not report that as a problem, and says where the seeds went
            Check(hud.CoachLine == "Good find! We'll keep these with your other seeds.",
                $"at step 8 Aunty says the seeds went to Other seeds ({hud.CoachLine})");
            // Passes if no new problem was raised since before Collect, or if the last problem
            // names neither pouch-full message; && binds tighter than ||, and a null LastProblem
            // counts as naming neither.
            Check(controller.ProblemSequence == problemAt
                || controller.LastProblem?.Contains("Your pouch is full of these seeds. Plant some to make room.") != true
                && controller.LastProblem?.Contains("You can't carry more of these seeds yet. Finish your backyard to make room.") != true,
                $"at step 8 Collect does not say the pouch is full ({controller.LastProblem})");
        }
    }
}
