/*
 * Drives the game's interface as a player would to check three tutorial flows: returning to a
 * tutorial's stored camera pose, resetting the new-player state through the dev panel or the touch
 * menu, and resetting tutorials from the globe's row menus. Each step is a coroutine that the
 * others yield to in turn, so a sequence runs as a chain of presses, frame waits and checks, with
 * outcomes reported through Check. State is read from the shared bootstrap (interface, controller,
 * director, camera) and from TutorialProgress, so call order matters. AskRowReset leaves the reset
 * question open for the next press, and a start from a row is followed by CheckFreshStart or
 * CheckOrchardFresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Checks that reopening a tutorial returns the view to the pose stored for its current
        /// step. The poses are loaded for this site and the tutorial's site, and the step's pose is
        /// looked up by StepId. Without one, the check is skipped with a log line. Otherwise it
        /// waits for the interface to report which pose it loaded, compares that step, waits for
        /// guiding to end, then compares target, heading and pitch within tolerances.
        /// </summary>
        IEnumerator PoseAfterReopen(Tutorial tutorial)
        {
            var hud = bootstrap.Interface;
            // The tutorial's site id may be null; a null recall is handled on the next line by the
            // null-conditional.
            var recall = TutorialCamera.Load(bootstrap.Site.siteId, tutorial.Site?.id);
            var pose = recall?.For(tutorial.StepId);
            if (pose == null)
            {
                Debug.Log($"SelfTest: reopen: step {tutorial.Step} has no authored pose; no view check.");
                yield break;
            }
            // Cards that open on the way are closed until the view reports the pose it went to.
            var poseLoaded = Time.realtimeSinceStartup;
            // Real time is used, so the time scale does not stretch the wait; the loop ends early
            // once the interface reports a loaded pose.
            while (hud.LoadPoseStepForTest == null && (Time.realtimeSinceStartup - poseLoaded) < OfflineStartSeconds)
            {
                // Any teaching card that opens while waiting is closed at once, so it does not
                // hold up the move to the pose.
                if (hud.TeachCardOpenForTest) yield return CloseTeachCard("the reopen");
                yield return null;
            }
            // If the wait timed out, LoadPoseStepForTest is still null, the check fails and the
            // message shows "none".
            Check(hud.LoadPoseStepForTest == pose.Step,
                $"after the reopen at step {tutorial.Step}, the view went to step {pose.Step}'s pose (it went to {hud.LoadPoseStepForTest ?? "none"})");
            yield return WaitFor(() => !bootstrap.CameraController.Guiding, 10f);
            var cam = bootstrap.CameraController;
            // The pose's target depends on the ground height, so it is rebuilt here rather than
            // stored.
            var poseTarget = pose.Target(bootstrap.GroundY);
            // Yaw is converted to degrees and DeltaAngle takes the wrapped difference, so headings
            // of 359 and 1 degrees count as 2 degrees apart, not 358.
            float yawOff = Mathf.Abs(Mathf.DeltaAngle(cam.Yaw * Mathf.Rad2Deg, pose.Yaw * Mathf.Rad2Deg));
            // Tolerances are 0.05 m on the target, 0.1 degrees on the heading and 0.002 on the raw
            // pitch value.
            Check((cam.Target - poseTarget).magnitude <= 0.05f && yawOff <= 0.1f && Mathf.Abs(cam.Pitch - pose.Pitch) <= 0.002f,
                $"the view stands on step {pose.Step}'s pose ({(cam.Target - poseTarget).magnitude:0.00} m off its target, {yawOff:0.00} degrees off its heading, {cam.Distance:F1} m away)");
            yield return SaveTutorialWindow("tutorial-reopen-pose");
        }

        /// <summary>
        /// Records frames for a span of real time, unaffected by the time scale, between Begin and
        /// End.
        /// </summary>
        IEnumerator FilmFor(FilmFrames film, float seconds)
        {
            film.Begin();
            yield return new WaitForSecondsRealtime(seconds);
            film.End();
        }

        /// <summary>Resets the new-player state from the dev panel (on touch, from the frame's menu), checks the
        /// question's text and confirms it; leaves the panel closed.</summary>
        IEnumerator ResetNewPlayerStateWithQuestion(string suffix)
        {
            const string backyard = "backyard";
            // The dev panel path is used on the desktop and the frame's menu on touch; both end on
            // the same question.
            var interfaceHud = bootstrap.Interface;
            // On the desktop the dev panel's buttons; on touch the frame's menu.
            if (!playTouch)
            {
                // The Dev and Reset toggles are pressed only when their panels are closed, since
                // pressing an open toggle would close it again.
                if (!interfaceHud.DevPanelOpen)
                    yield return Act(InterfaceElementAny(element => element is Button && element.ClassListContains("dev-toggle")), "Dev", worldMayChange: true);
                if (!interfaceHud.ResetPanelOpen)
                    yield return Act(InterfaceElementAny(element => element is Button && element.ClassListContains("reset-toggle")), "▶ Reset", worldMayChange: true);
                // Waits five frames after the reset panel opens before its reset button is
                // searched for.
                yield return Frames(5);
                yield return Act(InterfaceElementAny(element => element is Button && element.ClassListContains("reset-new-player")), "Reset new-player state", worldMayChange: true);
            }
            else
            {
                // On touch the menu, its Dev row and the reset row are tapped in turn, with a
                // short frame wait after each.
                yield return Act(FrameCell("frame-menu"), "Menu", worldMayChange: true);
                yield return Frames(5);
                yield return TapMenuRow("menu-dev", "Dev");
                yield return Frames(5);
                yield return TapMenuRow("dev-reset-new-player", "Reset new-player state");
            }
            // Waits up to three seconds for the dialog. It is then looked up again, because the
            // wait can time out and leave it missing.
            yield return WaitFor(() => InterfaceElement(element => element.ClassListContains("new-player-dialog")) != null, 3f);
            var question = InterfaceElement(element => element.ClassListContains("new-player-dialog"));
            // Every label in the dialog is joined into one string. "no question" stands in when
            // there is none, so the message still reads.
            var questionText = question == null ? "no question" : string.Join(" ", question.Query<Label>().ToList().Select(label => label.text));
            // The text must mention restarting the tutorials and the first run, and must not
            // mention the seed bank.
            Check(question != null && questionText.Contains("restart the tutorials") && questionText.Contains("first run") && !questionText.Contains("seed bank"),
                "Reset new-player state asks first, and says that the game goes back to its first run (" + questionText + ")");
            if (question != null)
            {
                // Waits the HudJobsStopAsksAbove number of frames before the capture and again
                // after the confirm.
                yield return Frames(HudJobsStopAsksAbove);
                yield return SaveTutorialWindow("tutorial-reset-question" + suffix);
                // The confirm button is found by its class inside the dialog itself.
                yield return Act(question.Q<Button>(null, "reset-new-player-confirm"), "Reset (the question)");
                yield return Frames(HudJobsStopAsksAbove);
                // Any backyard state other than Won passes, since the reset only has to undo the
                // win.
                Check(!interfaceHud.DialogOpen && TutorialProgress.State(backyard) != TutorialState.Done,
                    $"Reset in the question closes it and resets the new-player state (dialog open {interfaceHud.DialogOpen}, Tutorial 1 {TutorialProgress.State(backyard)})");
            }
            // On the desktop the panel can still be open after the confirm; Dev is pressed only
            // when it is found on screen.
            if (!playTouch && interfaceHud.DevPanelOpen)
            {
                // The panel is still open on the desktop: Dev closes it.
                var devToggle = InterfaceElement(element => element is Button && element.ClassListContains("dev-toggle") && OnScreen(element));
                if (devToggle != null) yield return Act(devToggle, "Dev (closes the panel)", worldMayChange: true);
            }
            // The flag is set to closed even when no toggle was pressed, so later steps start with
            // the panel marked closed.
            if (!playTouch) interfaceHud.DevPanelOpen = false;
        }

        /// <summary>Starts the backyard from the planet card's tutorial list, checking its row's word, and checks
        /// the fresh start.</summary>
        IEnumerator StartBackyardFromList(string word, string how)
        {
            // Opens the planet card's tutorial list, checks the backyard row's word, presses the
            // row, lands, then waits for and checks a fresh Tutorial 1 start.
            const string backyard = "backyard";
            VisualElement list = null;
            // The list comes back through a callback, since a coroutine returns no value; null
            // means the card did not open and the method stops.
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            var row = TutorialRow(list, backyard);
            // The word is compared exactly, for example "New" once the backyard has been reset.
            Check(TutorialWord(row) == word, how + ": the backyard's row says " + word + " (" + TutorialCardText(list) + ")");
            yield return Press(row, "Waimea Backyard's row");
            yield return LandWithWorld(backyard, "the backyard's row on the planet card " + how);
            if (!Landed(backyard)) yield break;
            yield return TutorialsPanelScale("the backyard's new site interface");
            // Waits up to 30 seconds for FreshStart to be true as a whole; CheckFreshStart then
            // reports each part separately.
            yield return WaitFor(() => FreshStart(), 30f);
            yield return CheckFreshStart("the backyard's row " + how);
        }

        /// <summary>
        /// Leaves the current tutorial through Aunty's menu and waits to be back on the globe.
        /// </summary>
        IEnumerator LeaveTutorial()
        {
            // The site's glint is logged once, as its tutorial is left.
            var yardGlint = bootstrap.Glint;
            // glintsLeft holds each glint already logged, so leaving the same site again adds no
            // second log line.
            if (yardGlint != null && !glintsLeft.Contains(yardGlint))
            {
                glintsLeft.Add(yardGlint);
                Debug.Log($"SelfTest: leaving the tutorial: the site's glint played {yardGlint.Played} (last volunteer {yardGlint.LastVolunteer ?? "none"}).");
            }
            // Aunty's menu, then Leave tutorial, back to the globe.
            yield return Act(InterfaceElement(element => element.name == (playTouch ? "frame-coach-menu" : "coach-menu")), "Aunty's menu", worldMayChange: true);
            yield return Frames(5);
            yield return Act(InterfaceElementAny(element => element is Button && element.ClassListContains("coach-leave")), "Leave tutorial", worldMayChange: true);
            yield return BackOnGlobe("Leave tutorial");
        }

        /// <summary>Backs out of the open pages, one Back tap each, at most four.</summary>
        IEnumerator ClosePages()
        {
            // At most four Back taps. The loop stops once no page is named, and it still counts a
            // pass if a tap fails to close the page.
            for (var guard = 0; guard < 4 && bootstrap.Interface.PageName != null; guard++)
            {
                yield return TapInterface(Element(element => element is Button && element.name == "page-back" && OnScreen(element)),
                    "Back on the " + bootstrap.Interface.PageName + " page");
                yield return Frames(5);
            }
        }

        /// <summary>
        /// Polling predicate for a fresh Tutorial 1: step 1, not won, a bare yard and the teaching
        /// card open. It is false when there is no controller or tutorial.
        /// </summary>
        bool FreshStart()
        {
            var tutorial = bootstrap.Controller?.Tutorial;
            return tutorial != null && tutorial.Step == 1 && !tutorial.Won && FreshYard() && bootstrap.Interface.TeachCardOpenForTest;
        }

        /// <summary>A controller on a fresh Tutorial 1 start: the yard is bare, the pouch holds the starting
        /// seeds, and the teaching card is open.</summary>
        IEnumerator CheckFreshStart(string how, bool closeTheCard = true)
        {
            // Checks each part of a fresh start on its own, so a failure names the part that is
            // wrong.
            var controller = bootstrap.Controller;
            var tutorial = controller?.Tutorial;
            Check(tutorial != null && tutorial.Step == 1 && !tutorial.Won,
                $"{how}: Tutorial 1 begins at step 1 (step {tutorial?.Step}, won {tutorial?.Won})");
            // Later lines read tutorial.Site, so the method stops here when there is no tutorial.
            if (tutorial == null) yield break;
            Check(bootstrap.Interface.TeachCardOpenForTest, how + ": step 1's big card opens (a fresh start forgets the cards Aunty said)");
            if (closeTheCard)
            {
                // Close it, so no later card's wait is fooled by this one.
                yield return CloseTeachCard(how);
                Check(!bootstrap.Interface.DialogOpen, how + ": no dialog shows after Next on her card (the win dialog belongs to the old run)");
            }
            Check(FreshYard(), $"{how}: the yard has no player plants ({tutorial.Site.yard.Sum(PlayerPlantsIn)})");
            var line = bootstrap.Interface.CoachLine;
            Check(line == GameText.TutorialLine("select", false), how + ": Aunty's first line (" + line + ")");
            // The pouch's slots with a species; those not held back as later gifts are the start's seeds.
            var pouch = controller.World?["seedBank"]?["pouch"] as JArray;
            var pouched = pouch == null
                ? new List<JObject>()
                : pouch.OfType<JObject>().Where(slot => (string)slot["species"] != null).ToList();
            // Slots whose species is still a pending gift are held back. With pouch kinds A, B and
            // C, where C is a pending gift, later is A and B, and C must hold no seeds.
            var later = pouched.Where(slot => !tutorial.GiftPending((string)slot["species"]!)).ToList();
            // Missing dry or fresh counts are read as zero.
            Check(pouched.Except(later).All(slot => ((int?)slot["dry"] ?? 0) + ((int?)slot["fresh"] ?? 0) == 0),
                $"{how}: the kinds Aunty gives later hold no seeds yet ({string.Join(", ", pouched.Except(later).Select(slot => $"{slot["species"]} {slot["dry"]}"))})");
            // The kind count is compared with the start's gift list only when the site defines
            // seed gifts.
            if (tutorial.Site.seedGifts != null)
                Check(later.Count == tutorial.Site.seedGifts.start.Count,
                    $"{how}: the pouch shows the start's {tutorial.Site.seedGifts.start.Count} kind(s) only ({later.Count})");
            // Every start slot's dry count must equal the site's starterSeeds. A missing count
            // reads as null and fails, and an empty start list fails too.
            Check(later.Count > 0 && later.All(slot => (int?)slot["dry"] == tutorial.Site.starterSeeds),
                $"{how}: the pouch holds the starting seeds ({string.Join(", ", later.Select(slot => $"{slot["species"]} {slot["dry"]}"))}; {tutorial.Site.starterSeeds} each)");
            // The pouch's cards read the same: the same counts, and each seed's label.
            var pouchCounts = Enumerable.Range(0, later.Count).Select(PouchCount).ToList();
            // The expected count is formatted with the invariant culture, so it matches the card's
            // text whatever the device culture.
            Check(pouchCounts.All(count => count == tutorial.Site.starterSeeds.ToString(CultureInfo.InvariantCulture)),
                $"{how}: the pouch cards show {tutorial.Site.starterSeeds} seeds each ({string.Join(", ", pouchCounts)})");
            Check(TutorialProgress.Revealed("backyard").Count == 0,
                $"{how}: no seed name is revealed ({string.Join(", ", TutorialProgress.Revealed("backyard"))})");
            var pouchNames = Enumerable.Range(0, later.Count).Select(PouchName).ToList();
            // SequenceEqual makes the order count: card i must carry the label of start slot i.
            Check(later.Select(slot => GameText.SeedLabel((string)slot["species"]!)).SequenceEqual(pouchNames),
                $"{how}: the pouch names each seed by its description ({string.Join(", ", pouchNames)})");
        }

        /// <summary>The globe's tutorial rows offer Reset under "⋯": Cancel changes nothing, and Reset starts the
        /// won backyard and the orchard in progress over.</summary>
        IEnumerator TutorialRowResetTest(string suffix)
        {
            // Runs the row reset twice: on the won backyard (Cancel first, then Reset, then a
            // start from its row), and on the orchard after it is moved to step 3.
            var director = bootstrap.Director;
            const string backyard = "backyard";
            // The bank holds a seed from the won yard.
            yield return StoreSeed("the won yard", null);
            // The stored count for "pacific-flight" is kept before the reset and handed to
            // CheckBankAfterRestart.
            int keep = Stored("pacific-flight");
            Check(Stored(backyard) >= 1, $"the bank holds a seed from the yard ({Stored(backyard)})");
            yield return LeaveTutorial();
            // The row's "⋯" menu holds Reset…; Cancel first.
            yield return AskRowReset(backyard, "Done ✓", "the won backyard's row", suffix, "tutorial-row-reset");
            // If no question opened, the null-conditional passes a null button to Press.
            yield return Press(bootstrap.Interface.StartOverDialogForTest?.Q<Button>(null, "start-over-cancel"), "Cancel (the row's question)");
            yield return Frames(5);
            // Cancel must leave the backyard won with no restart pending.
            Check(bootstrap.Interface.StartOverDialogForTest == null && TutorialProgress.State(backyard) == TutorialState.Done && !TutorialProgress.RestartPending(backyard),
                $"Cancel closes the question and changes nothing ({TutorialProgress.State(backyard)}, restart {(TutorialProgress.RestartPending(backyard) ? "waits" : "none")})");
            // The second ask passes no capture name, so the menu and question are not saved twice.
            yield return AskRowReset(backyard, "Done ✓", "the won backyard's row, again", suffix, null);
            yield return ConfirmRowReset(backyard, "the backyard's row");
            yield return StartBackyardFromList("New", "after Reset on its row");
            // RestartPendingId clearing marks the restart as answered; it is waited for up to ten
            // seconds before being checked.
            yield return WaitFor(() => bootstrap.Controller.RestartPendingId == null, 10f);
            Check(!TutorialProgress.RestartPending(backyard) && bootstrap.Controller.RestartPendingId == null,
                $"the restart went to the yard's world and was answered (restart {(TutorialProgress.RestartPending(backyard) ? "still waits" : "sent")}, answer {(bootstrap.Controller.RestartPendingId == null ? "in" : "waited for")})");
            yield return CheckBankAfterRestart("Reset on the backyard's row", keep);
            yield return Frames(30);
            yield return SaveTutorialWindow("tutorial-row-reset-started" + suffix);
            yield return ExploreRowReset(backyard, suffix, ExploreControl);

            // Then Tutorial 2: started, moved on to step 3, and reset from its row.
            yield return LeaveTutorial();
            const string orchard = "orchard";
            VisualElement list = null;
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            yield return Press(TutorialRow(list, orchard), "Hoʻohui: Old Orchard's row");
            yield return LandWithWorld(orchard, "Hoʻohui: Old Orchard's row on the planet card's tutorials face");
            if (!Landed(orchard)) yield break;
            yield return TutorialsPanelScale("Hoʻohui: Old Orchard's site interface");
            var controller = bootstrap.Controller;
            // The step jump is sent only once the orchard tutorial is loaded and its session
            // reports connected.
            yield return WaitFor(() =>
            {
                var tutorial = controller.Tutorial;
                return tutorial != null && tutorial.IsOrchard && controller.Session?.Connected == true;
            }, 15f);
            // A dev action moves the orchard to step 3, so its row reads "In progress" on the
            // globe.
            controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 3 });
            yield return WaitFor(() =>
            {
                var tutorial = controller.Tutorial;
                return tutorial != null && tutorial.IsOrchard && tutorial.Step == 3;
            }, 15f);
            var orchardTutorial = controller.Tutorial;
            Check(orchardTutorial != null && orchardTutorial.IsOrchard && orchardTutorial.Step == 3,
                $"Hoʻohui: Old Orchard moves on to step 3 (step {controller.Tutorial?.Step})");
            yield return GlobeButton("the globe button in Hoʻohui Orchard");
            yield return AskRowReset(orchard, "In progress", "Hoʻohui: Old Orchard's row", suffix, "tutorial-row-reset-orchard");
            yield return ConfirmRowReset(orchard, "Hoʻohui: Old Orchard's row");
            // After the reset, the orchard's pin on the globe must be gone, as before its first
            // start.
            Check(director.Interface.PinForTest(orchard) == null, "after Reset Hoʻohui Orchard's pin goes, as before its start");
            list = null;
            yield return OpenTutorialsCard(found => list = found);
            if (list == null) yield break;
            // The reset row must read "New" and have no "⋯" menu, like a tutorial never started.
            Check(TutorialWord(TutorialRow(list, orchard)) == "New" && director.Interface.RowMoreForTest(orchard) == null,
                "Hoʻohui: Old Orchard's row has no progress line and no \"⋯\" (" + TutorialCardText(list) + "; ⋯ "
                + (director.Interface.RowMoreForTest(orchard) != null ? "shows" : "none") + ")");
            yield return Press(TutorialRow(list, orchard), "Hoʻohui: Old Orchard's row, after its Reset");
            yield return LandWithWorld(orchard, "Hoʻohui: Old Orchard's row after its Reset");
            if (!Landed(orchard)) yield break;
            yield return CheckOrchardFresh("Reset on Hoʻohui: Old Orchard's row");
            yield return ExploreRowReset(orchard, suffix, null);
        }

        /// <summary>Checks that the orchard starts over: step 1, not won, with its starting wood and
        /// fertilizer.</summary>
        IEnumerator CheckOrchardFresh(string how)
        {
            // Waits up to 30 seconds for step 1, not won, and no restart pending, then checks the
            // starting materials.
            const string orchard = "orchard";
            var controller = bootstrap.Controller;
            yield return WaitFor(() =>
            {
                var tutorial = controller.Tutorial;
                return tutorial != null && tutorial.IsOrchard && tutorial.Step == 1 && !tutorial.Won
                    && controller.RestartPendingId == null && !TutorialProgress.RestartPending(orchard);
            }, 30f);
            var tutorial = controller.Tutorial;
            var world = controller.World;
            long wood = Materials.Amount(world, "wood");
            // -1 marks a material missing from startMaterials, or no tutorial, and the message
            // shows it.
            long startWood = tutorial?.Site.startMaterials.TryGetValue("wood", out long mw) == true ? mw : -1;
            long fertilizer = Materials.Amount(world, "fertilizer");
            long startFertilizer = tutorial?.Site.startMaterials.TryGetValue("fertilizer", out long mf) == true ? mf : -1;
            Check(tutorial != null && tutorial.IsOrchard && tutorial.Step == 1 && !tutorial.Won && !TutorialProgress.RestartPending(orchard) && wood == startWood && fertilizer == startFertilizer,
                $"{how} starts Hoʻohui: Old Orchard over: step 1, the starting materials (step {tutorial?.Step}, won {tutorial?.Won}, wood {wood} of {startWood}, fertilizer {fertilizer} of {startFertilizer}, restart {(TutorialProgress.RestartPending(orchard) ? "still waits" : "sent")})");
        }

        /// <summary>Opens a tutorial row's "⋯" menu, from the planet card's tutorials face or from the Explore
        /// list, checks Reset… and the question it opens, and leaves the question open; with a capture name, the
        /// menu and the question are saved.</summary>
        IEnumerator AskRowReset(string id, string word, string how, string suffix, string capture, bool explore = false)
        {
            // explore chooses the Explore list instead of the tutorials card; only the tutorials
            // card path checks the row's word.
            var globe = bootstrap.Director.Interface;
            if (explore)
            {
                yield return OpenExploreList(how);
            }
            else
            {
                VisualElement list = null;
                yield return OpenTutorialsCard(found => list = found);
                if (list == null) yield break;
                Check(TutorialWord(TutorialRow(list, id)) == word, how + " says " + word + " (" + TutorialCardText(list) + ")");
            }

            var more = globe.RowMoreForTest(id);
            // The "⋯" must show that glyph and the tooltip Tips gives for the site's arrival
            // state.
            var moreFaced = more != null && more.text == "⋯" && more.tooltip == Tips.TutorialMore(SiteArrival.Has(id));
            Check(moreFaced, how + " ends in \"⋯\", for the tutorial (" + (more?.text ?? "none") + ", \"" + more?.tooltip + "\")");
            if (more == null) yield break;
            yield return Press(more, how + "'s \"⋯\"");
            // Waits the HudJobsStopAsksAbove number of frames after each press before reading the
            // menu or the question.
            yield return Frames(HudJobsStopAsksAbove);
            var entry = globe.RowMenuStartOverForTest;
            Check(entry != null && entry.text == "Reset…", how + ": \"⋯\" opens a menu with Reset… (" + (entry?.text ?? "none") + ")");
            if (entry == null) yield break;
            if (capture != null) yield return SaveTutorialWindow(capture + "-menu" + suffix);
            yield return Press(entry, how + ": Reset…");
            yield return Frames(HudJobsStopAsksAbove);
            var dialog = bootstrap.Interface.StartOverDialogForTest;
            Check(dialog != null && dialog.ClassListContains("tutorial-reset-dialog"), how + ": Reset… opens the tutorial's question");
            if (dialog == null) yield break;
            var title = dialog.Q<Label>(null, "dialog-title")?.text;
            var bodyLines = dialog.Query<Label>(null, "dialog-text").ToList().Select(label => label.text).ToList();
            // The title must be "Reset " plus the catalog title and a question mark. For the
            // backyard it must be exactly "Reset Waimea Backyard?", which also pins the catalog
            // title. The body must be exactly one line.
            Check(title == "Reset " + TutorialCatalog.Find(id).Title + "?"
                && (id != "backyard" || title == "Reset Waimea Backyard?")
                && bodyLines.SequenceEqual(new[] {
                    "The tutorial starts again from its first step, with its starting seeds." }),
                how + ": the question names the tutorial and says that it starts again from its first step, with its starting seeds (\"" + title + "\", \"" + string.Join(" | ", bodyLines) + "\")");
            var cancel = dialog.Q<Button>(null, "start-over-cancel");
            var confirm = dialog.Q<Button>(null, "start-over-confirm");
            // The danger class is read only after confirm's text matched, so confirm is not null
            // there.
            Check(cancel?.text == "Cancel" && confirm?.text == "Reset" && confirm.ClassListContains("danger"),
                $"{how}: the question has Cancel and Reset, with the caution colour ({cancel?.text ?? "none"}, {confirm?.text ?? "none"})");
            // The inset check runs only on the touch frame.
            if (OnTouchFrame) CheckQuestionInset(dialog, how + ": the question");
            yield return CheckCardAway(how);
            // The question is saved only with a capture name, after the same frame wait.
            if (capture != null)
            {
                yield return Frames(HudJobsStopAsksAbove);
                yield return SaveTutorialWindow(capture + "-question" + suffix);
            }
        }

        /// <summary>Opens the planet card's Explore projects list, once the landing card shows, and checks that
        /// the card slid to it.</summary>
        IEnumerator OpenExploreList(string how)
        {
            // Skips the Explore press when the card already shows the projects face.
            var globe = bootstrap.Director.Interface;
            if (globe.CardFaceForTest != "projects")
            {
                var intro = globe.LandingCardForTest;
                // The landing card is captured once; the press waits until it is not hidden and
                // its opacity has reached 0.99.
                yield return WaitFor(() => !intro.ClassListContains("intro-hidden") && intro.resolvedStyle.opacity >= 0.99f, 10f);
                yield return Frames(5);
                yield return Press(globe.ExploreButton, how + ": Explore projects");
            }
            // Waits up to five seconds for the projects face and a fully shown list card before
            // checking the face.
            yield return WaitFor(() => globe.CardFaceForTest == "projects" && globe.ListCardForTest.resolvedStyle.opacity >= 0.99f, 5f);
            yield return Frames(3);
            Check(globe.CardFaceForTest == "projects", how + ": Explore projects slides the card to the project list (face " + globe.CardFaceForTest + ")");
        }

        /// <summary>A card stepped back: drawn fainter than full.</summary>
        static bool markCardAway(VisualElement card) => card != null && card.resolvedStyle.opacity < 1f;

        /// <summary>The planet's card steps back under the question (see <see cref="markCardAway"/>): both
        /// faces.</summary>
        IEnumerator CheckCardAway(string how)
        {
            // Waits up to two seconds for both faces, then checks again, so a timeout reports both
            // opacities.
            var globe = bootstrap.Director.Interface;
            yield return WaitFor(() => markCardAway(globe.LandingCardForTest) && markCardAway(globe.ListCardForTest), 2f);
            Check(markCardAway(globe.LandingCardForTest) && markCardAway(globe.ListCardForTest),
                $"{how}: the planet's card steps back under the question (landing {globe.LandingCardForTest.resolvedStyle.opacity:0.00}, list {globe.ListCardForTest.resolvedStyle.opacity:0.00})");
        }
    }
}
