/*
 * Drives the game through its own controls as coroutines that press a control, wait with a time
 * limit for the interface or controller to settle, and then record a Check against what they saw.
 * The larger scenarios (TutorialRestartTest, ExploreRowReset, ExploreControl) are built by
 * yielding smaller steps in turn, so each step finishes before the next one starts. Counters on
 * the director, such as TutorialResets and StartOvers, are read before an action and compared
 * after it. The seed bank's JSON is read through Accessions, Stored and PouchText to compare seed
 * counts per site and per species. When a landing fails, a scenario stops with yield break rather
 * than checking a world it never reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.Globe;
using Torlavex.CameraControl;
using Torlavex.Tutorials;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

using VisualElement = UnityEngine.UIElements.VisualElement;
using Label = UnityEngine.UIElements.Label;
using Image = UnityEngine.UIElements.Image;

using Key = UnityEngine.InputSystem.Key;

namespace Torlavex.Play
{
public sealed partial class PlayerSelfTest : MonoBehaviour
{
    /// <summary>
    /// Presses the open start-over dialog's cancel button, then waits up to two seconds for the
    /// dialog to be gone and the landing card to be fully shown. The Check repeats those conditions
    /// and adds the landing face, so a timed-out wait shows up as a failed check that reports the
    /// face and opacity it found.
    /// </summary>
    IEnumerator CancelQuestion(string how)
    {
        // cancel closes only the question, and the card comes back
        var globe = bootstrap.Director.Interface;
        yield return Press(bootstrap.Interface.StartOverDialogForTest?.Q<Button>("start-over-cancel"), "Cancel (" + how + "'s question)");
        // The card is read once, before the wait, so the wait and the check look at the same
        // element.
        var card = globe.LandingCardForTest;
        yield return WaitFor(() => bootstrap.Interface.StartOverDialogForTest == null && !card.ClassListContains("intro-hidden") && card.resolvedStyle.opacity >= 0.99f, 2f);
        Check(bootstrap.Interface.StartOverDialogForTest == null && globe.CardFaceForTest == "landing"
            && card.resolvedStyle.opacity >= 0.99f,
            $"{how}: Cancel closes the question and the landing card comes back (face {globe.CardFaceForTest}, opacity {card.resolvedStyle.opacity:0.00})");
    }

    /// <summary>
    /// Flattens the pouch into one string so the pouch before and after a Cancel can be compared
    /// with ==. Each slot with a species gives "species dry", and the slots are joined by comma and
    /// space. For example, slots {species: koa, dry: 2} and {dry: 1} give "koa 2".
    /// </summary>
    string PouchText()
    {
        string separator = ", ";
        var pouch = bootstrap.Controller.SeedBank?["pouch"] as JArray;
        // A missing bank, a pouch that is not an array, and entries that are not objects all end
        // in an empty sequence, so a world with no pouch still yields a string to compare.
        IEnumerable<JObject> slots = pouch != null ? pouch.OfType<JObject>() : null;
        if (slots == null)
        {
            slots = Enumerable.Empty<JObject>();
        }
        // Slots without a species are left out, so empty slots never change the result.
        return string.Join(separator, from slot in slots where (string)slot["species"] != null select $"{slot["species"]} {slot["dry"]}");
    }

    /// Reset one Explore row: Cancel is tried first and changes nothing on the device, then Reset forgets the tutorial's
    /// progress. The yard's next visit is a fresh start; any other world loses its pin and its Explore row, and its
    /// Tutorials row leads back to a fresh orchard.
    IEnumerator ExploreRowReset(string id, string suffix, Func<IEnumerator> between)
    {
        // The yard and every other world share the Cancel half of this flow. They part ways in how
        // the world is left and in what a confirmed Reset must leave behind.
        var director = bootstrap.Director;
        bool backyard = id == "backyard";
        // The name falls back to the id when the globe data has no such project, so the messages
        // and the picker lookup still get a string.
        string name = director.Globe.Data.ProjectById(id)?.name ?? id;
        string how = $"{name}'s row in the Explore list";

        // the tutorial is moved on to its third step first, so the reset has something to undo
        var controller = bootstrap.Controller;
        // Jumps the tutorial to step 3 through a dev action and allows it up to 15 seconds to
        // arrive, so there is progress for Cancel to keep and for Reset to undo.
        controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = 3 });
        yield return WaitFor(() => controller.Tutorial is { Step: 3 }, 15f);
        Tutorial before = controller.Tutorial;
        Check(before is { Step: 3 }, $"{how}: the tutorial moves on to step 3 first (step {controller.Tutorial?.Step})");
        if (backyard)
        {
            // Only the yard stores a seed here, so its Reset has a stored seed of its own to take
            // away.
            yield return StoreSeed($"{how}, before its question");
        }
        // These three snapshots are the baseline: this world's stored seeds and its pouch must
        // survive Cancel unchanged, and Pacific Flight's count (keep) must survive the yard's
        // Reset.
        int stored = Stored(id);
        int keep = Stored("pacific-flight");
        string pouch = PouchText();

        // the yard is left through Leave tutorial, any other world through the globe button
        if (backyard)
        {
            yield return LeaveTutorial();
        }
        else
        {
            yield return GlobeButton($"the globe button in {name}");
        }

        // The counters are read after leaving and before asking, so only what the question itself
        // does is compared.
        int resets = director.TutorialResets;
        int startOvers = director.StartOvers;
        // Only the yard's first ask passes the extra element name; the later ask passes null.
        yield return AskRowReset(id, null, how, suffix, backyard ? "explore-row-reset" : null);
        yield return CancelQuestion(how);
        // Cancel must leave the tutorial Started with no restart waiting, and neither counter may
        // have moved.
        Check(TutorialProgress.State(id) == TutorialState.InProgress && !TutorialProgress.RestartPending(id)
            && director.TutorialResets == resets && director.StartOvers == startOvers,
            $"{how}: Cancel changes nothing on the device ({TutorialProgress.State(id)}, restart {(TutorialProgress.RestartPending(id) ? "waits" : "none")}, {director.TutorialResets - resets} resets, {director.StartOvers - startOvers} start overs)");

        // Cancel belongs to the question alone: the tutorial is back at step 3 with its seeds
        yield return EnterFromExplore(id, name, $"{how}, after Cancel");
        // When the landing fails, the rest of the scenario would act on the wrong world, so it
        // stops here.
        if (!Landed(id)) { yield break; }
        // The controller is read again after the landing, so the checks below do not use the
        // reference taken before the world was left.
        controller = bootstrap.Controller;
        // Waits for the tutorial, a connected session and the bank together, so the comparison
        // below does not read a half-loaded world.
        yield return WaitFor(() => controller.Tutorial != null && (controller.Session?.Connected ?? false) && controller.SeedBank != null, 15f);
        before = controller.Tutorial;
        Check(before is { Step: 3 } && PouchText() == pouch && Stored(id) == stored && !TutorialProgress.RestartPending(id),
            $"{how}: after Cancel the world is as it was (step {controller.Tutorial?.Step} of 3; pouch {PouchText()} of {pouch}; stored {Stored(id)} of {stored})");

        // and the reset now: leaving again, the row, Reset
        if (backyard)
        {
            yield return LeaveTutorial();
        }
        else
        {
            yield return GlobeButton($"the globe button in {name}, after Cancel");
        }
        // The caller's hook runs between leaving and the second ask. Passing null skips it.
        if (between != null)
        {
            yield return between();
        }
        yield return AskRowReset(id, null, $"{how}, again", suffix, null);
        // ConfirmRowReset checks the device state right after the press, before anything is
        // entered again.
        yield return ConfirmRowReset(id, how);

        if (backyard)
        {
            // The yard is entered again at once, so the pending restart is used on this visit and
            // must give a fresh start.
            yield return EnterFromExplore(id, name, $"{how}, after its Reset");
            if (!Landed(id)) { yield break; }
            yield return TutorialsPanelScale($"{name}'s site interface");
            yield return WaitFor(() => FreshStart(), 30f);
            yield return CheckFreshStart($"{how}, after its Reset", true);
            // The bank is checked only once the controller no longer reports a pending restart, so
            // the count reflects the finished restart.
            yield return WaitFor(() => bootstrap.Controller.RestartPendingId == null, 10f);
            yield return CheckBankAfterRestart($"Reset on {how}", keep);   // the yard's seeds go, and Pacific Flight's keep
            yield break;
        }

        // Any other world is not entered after its Reset. Its pin and its Explore row must both be
        // gone.
        Check(director.Interface.PinForTest(id) == null, $"{how}: after Reset the pin goes, as before its start");
        yield return OpenExploreList($"{how}, after its Reset");
        Check(director.Interface.RowMoreForTest(id) == null && director.Interface.PickerEntry(name) == null,
            $"{how}: after Reset the Explore list has no row for it");
        // The list's Back must bring the landing face back before the Tutorials card is opened
        // from it.
        yield return Press(director.Interface.ListCardForTest.Q<Button>("planet-card-back"), $"{how}: the list's Back");
        yield return WaitFor(() => director.Interface.CardFaceForTest == "landing", 5f);

        VisualElement list = null;
        // A coroutine cannot return a value, so OpenTutorialsCard hands the list back through this
        // callback. Null means it was not found, and the scenario stops.
        yield return OpenTutorialsCard(found => list = found);
        if (list == null) { yield break; }
        yield return Press(TutorialRow(list, id), $"{name}'s Tutorials row, after the Reset of its Explore row");
        yield return LandWithWorld(id, $"{name}'s Tutorials row after the Reset of its Explore row");
        if (!Landed(id)) { yield break; }
        // Entering through the Tutorials row after the Reset must show a fresh orchard.
        yield return CheckOrchardFresh($"Reset on {how}");
    }

    /// The Explore list, the planet's row in it, and the planet
    IEnumerator EnterFromExplore(string id, string name, string how)
    {
        yield return OpenExploreList(how);
        yield return Press(bootstrap.Director.Interface.PickerEntry(name), $"{how}: {name}'s row");
        yield return LandWithWorld(id, how);
    }

    /// The control row: an Explore row's ⋯ (for any world), then its Reset… opens the world's question
    IEnumerator ExploreControl()
    {
        var director = bootstrap.Director;
        var globe = director.Interface;
        // Pacific Flight serves as the control world. Its name falls back to its id when the data
        // has no such project.
        string name = director.Globe.Data.ProjectById("pacific-flight")?.name ?? "pacific-flight";
        string how = $"{name}'s row in the Explore list (the control)";
        int startOvers = director.StartOvers;
        int resets = director.TutorialResets;

        yield return OpenExploreList(how);
        Button row = globe.RowMoreForTest("pacific-flight");
        // The row's tooltip must equal what Tips.ProjectMore gives for whether the site was
        // arrived at, with true as the second argument. A missing row fails the check and ends the
        // control.
        Check(director.StartOverOffered("pacific-flight") && row != null && row.tooltip == Tips.ProjectMore(SiteArrival.Has("pacific-flight"), true),
            $"{how} ends in \"⋯\", for its world (offered {director.StartOverOffered("pacific-flight")}, \"{row?.tooltip}\")");
        if (row == null) { yield break; }

        yield return Press(row, $"{how}'s \"⋯\"");
        // Waits a fixed number of frames after each press, so the menu and the dialog have
        // appeared before they are read.
        yield return Frames(HudJobsStopAsksAbove);
        yield return Press(globe.RowMenuStartOverForTest, $"{how}: Reset…");
        yield return Frames(HudJobsStopAsksAbove);
        var dialog = bootstrap.Interface.StartOverDialogForTest;
        string title = dialog?.Q<Label>("dialog-title")?.text;
        string text = dialog?.Q<Label>("dialog-text")?.text;
        // The dialog must not carry the tutorial-reset-dialog class. Its title and text must match
        // the world's own question exactly, with the world's name in the title.
        Check(dialog != null && !dialog.ClassListContains("tutorial-reset-dialog") && title == $"Reset {name}?"
            && text == "Your world there goes back to the start.",
            $"{how}: Reset… opens the world's question (\"{title}\", \"{text}\")");
        if (dialog == null) { yield break; }
        // With the question open, the landing card is checked to be out of the way before Cancel
        // brings it back.
        yield return CheckCardAway(how);

        yield return CancelQuestion(how);
        yield return Frames(HudJobsStopAsksAbove);
        // Cancel counts as sending nothing only if neither the world start-over counter nor the
        // tutorial reset counter moved.
        Check(director.StartOvers == startOvers && director.TutorialResets == resets,
            $"{how}: Cancel sends nothing ({director.StartOvers - startOvers} start overs, {director.TutorialResets - resets} tutorial resets)");
    }

    /// A Reset confirmed: the dialog goes and the reset is done on the device (nothing is entered)
    IEnumerator ConfirmRowReset(string id, string how)
    {
        var director = bootstrap.Director;
        int resets = director.TutorialResets;
        int startOvers = director.StartOvers;
        // The counters are read just before the confirm press, so exactly one tutorial reset must
        // follow from it.
        yield return Press(bootstrap.Interface.StartOverDialogForTest?.Q<Button>("start-over-confirm"), $"Reset ({how}'s question)");
        yield return Frames(HudJobsStopAsksAbove);
        Check(director.TutorialResets == resets + 1 && bootstrap.Interface.StartOverDialogForTest == null,
            $"{how}: Reset closes the question and resets the tutorial ({director.TutorialResets - resets} reset)");
        // director.Current equal to its default, with no travel under way, is how "nothing
        // entered" is checked. StartOvers must not move, because this Reset is a tutorial reset
        // only.
        Check(director.Current == default && !director.Traveling && director.StartOvers == startOvers,
            $"{how}: nothing entered, and no world start over went to the server ({director.Current}, travel {director.Traveling}, {director.StartOvers - startOvers} start overs)");
        // The device must drop the tutorial's state to None and keep a restart pending. That
        // pending restart is what makes the next visit a fresh start.
        Check(TutorialProgress.State(id) == TutorialState.New && TutorialProgress.RestartPending(id),
            $"{how}: the device forgets the tutorial's progress, and its restart waits for the next visit ({TutorialProgress.State(id)}, restart {(TutorialProgress.RestartPending(id) ? "waits" : "none")})");
    }

    /// <summary>
    /// Restarts the yard's tutorial three ways: after winning it (with the question saved as a
    /// picture), while it runs, and after Continue from the Tutorials list. Each restart must clear
    /// the yard's seeds while Pacific Flight keeps exactly the count recorded as keep.
    /// </summary>
    IEnumerator TutorialRestartTest(string suffix)
    {
        var director = bootstrap.Director;
        string backyard = "backyard";
        var pacific = director.Globe.Data.ProjectById("pacific-flight");
        var yardProject = director.Globe.Data.ProjectById(backyard);
        Check(pacific != null && pacific.playable && yardProject != null, "the planetary view lists Pacific Flight and the backyard");
        // Only missing projects stop the run here. The playable flag is only checked.
        if (pacific == null || yardProject == null) { yield break; }

        // a seed stored in the won yard, and one at Pacific Flight
        ArrivalCamera.SetIntroWanted(director.IntroId(pacific.id), false);
        yield return StoreSeed("the won yard");
        yield return LeaveTutorial();
        yield return TravelFromProjectList(pacific.id, pacific.name);
        if (!Landed(pacific.id)) { yield break; }
        string pacificSpecies = null;
        // Pacific Flight's stored species comes back through the callback, so the last check can
        // look for that species by name.
        yield return StoreSeed("Pacific Flight", species => pacificSpecies = species);
        Check(Stored("pacific-flight") >= 1 && Stored(backyard) >= 1,
            $"the bank holds a seed from Pacific Flight and one from the yard ({Stored("pacific-flight")} and {Stored(backyard)})");
        yield return SeedBankPicture($"tutorial-restart-bank-before{suffix}");
        // Pacific Flight's count after its seed is stored is the baseline that every later bank
        // check must match.
        int keep = Stored("pacific-flight");

        // the won yard: Restart this tutorial
        yield return ClosePages();
        // The globe button is reached in one of three ways: through the menu card on the touch
        // frame when Hud.Frame5 is set, through the frame's globe cell on the other touch frame,
        // or through the brand-button element otherwise.
        if (playTouch && Hud.Frame5)
        {
            yield return PressOnMenuCard("menu-globe", "the globe button", Press);
        }
        else
        {
            yield return Press(playTouch ? FrameCell("frame-globe") : InterfaceElementAny(e => e.ClassListContains("brand-button")), "the globe button");
        }
        yield return BackOnGlobe("the globe button");
        yield return TravelFromProjectList(backyard, yardProject.name);
        if (!Landed(backyard)) { yield break; }
        // Coming back to the yard must find the tutorial still won, and the wait allows up to 10
        // seconds.
        yield return WaitFor(() => bootstrap.Controller.Tutorial is { Won: true }, 10f);
        Check(bootstrap.Controller.Tutorial is { Won: true }, "back home, the yard is the won yard");
        yield return Frames(SwayMaskLayer);                                              // ...and the badge and menu disks have popped
        yield return SaveTutorialWindow($"tutorial-restart-done{suffix}");
        // The question parameter only decides whether the question's picture is saved. The
        // question itself is answered on every restart.
        yield return RestartWithButton("after finishing", suffix, question: true);
        yield return CheckBankAfterRestart("Restart after finishing", keep);
        yield return SaveTutorialWindow($"tutorial-restart-after-done{suffix}");

        // the running tutorial: a seed stored in it, then Restart. The camera is moved away first, so the snap to
        // the start hex is a real move
        yield return StartHexAndStore("during the tutorial");
        // The camera is moved away before the restart, and the distance is passed on for the
        // camera check's message.
        float away = MoveCameraAway();
        yield return Frames(5);
        yield return RestartWithButton("during the tutorial", suffix, question: false);
        yield return CheckRestartCamera("Restart during the tutorial", away);
        yield return CheckBankAfterRestart("Restart during the tutorial", keep);
        yield return SaveTutorialWindow($"tutorial-restart-during{suffix}");

        // leave the yard with a seed stored at step 2: Continue in the Tutorials list opens it as it was left
        yield return StartHexAndStore("before leaving");
        // When no tutorial is present this gives 0, which fails the step-2 check below.
        int stepLeft = bootstrap.Controller.Tutorial?.Step ?? 0;
        int storedLeft = Stored(backyard);
        // The yard's state is taken just before leaving, so CheckAsLeft can compare it after
        // Continue.
        var yardLeft = YardNow();
        yield return LeaveTutorial();
        VisualElement list = null;
        yield return OpenTutorialsCard(found => list = found);
        if (list == null) { yield break; }
        // The yard's row must read In progress once the world has been left mid-tutorial.
        CheckListRow(list, "In progress", "back from the planetary view");
        yield return Frames(HudJobsStopAsksAbove);      // the "in progress" text fades over ten frames
        yield return SaveTutorialWindow($"tutorial-restart-list{suffix}");
        yield return Press(TutorialRow(list, backyard), "Waimea Backyard's row (Continue)");
        yield return LandWithWorld(backyard, "Continue in the Tutorials list");
        if (!Landed(backyard)) { yield break; }
        yield return TutorialsPanelScale($"the backyard's site interface");
        yield return CheckAsLeft(yardLeft, "Continue straight after Leave tutorial");
        // storedLeft >= 1 makes sure a seed really was stored before leaving. Without it, an empty
        // yard would pass by matching 0 with 0.
        Check(stepLeft == 2 && bootstrap.Controller.Tutorial?.Step == stepLeft && Stored(backyard) == storedLeft && storedLeft >= 1,
            $"Continue in the Tutorials list opens the yard as it was left: step {bootstrap.Controller.Tutorial?.Step} of {stepLeft}, the yard's stored seeds {Stored(backyard)} of {storedLeft}");

        // Restart after Continue, then Pacific Flight keeps its own seed and none of the yard's
        yield return RestartWithButton("after Continue", suffix, question: false);
        yield return CheckBankAfterRestart("Restart after Continue in the Tutorials list", keep);
        yield return SaveTutorialWindow($"tutorial-restart-from-globe{suffix}");
        yield return LeaveTutorial();
        yield return TravelFromProjectList(pacific.id, pacific.name);
        if (!Landed(pacific.id)) { yield break; }
        // This last visit checks the bank from Pacific Flight's side: its own count stays at keep,
        // and none of the yard's seeds remain.
        Check(Stored("pacific-flight") == keep && Stored(backyard) == 0,
            $"at Pacific Flight the bank keeps its own seed and none of the yard's ({Stored("pacific-flight")} of {keep}, {Stored(backyard)})");
        // Only runs when the species was captured at Pacific Flight.
        if (pacificSpecies != null) { Check(StoredSpecies(pacificSpecies) >= 1, $"the bank still holds {pacificSpecies}"); }
        yield return SeedBankPicture($"tutorial-restart-bank-after{suffix}");
    }

    /// <summary>
    /// Adds up the quantity of the bank's accessions whose regionalSource.siteId equals siteId. A
    /// row without a quantity counts as 0. For example, backyard rows with quantities 3 and none
    /// give 3.
    /// </summary>
    int Stored(string siteId) => Accessions().Where(row => (string)row["regionalSource"]?["siteId"] == siteId).Sum(row => (int?)row["quantity"] ?? 0);

    /// <summary>
    /// The same sum as Stored, but the rows are matched by species and not by site.
    /// </summary>
    int StoredSpecies(string species) => Accessions().Where(row => (string)row["species"] == species).Sum(row => (int?)row["quantity"] ?? 0);

    IEnumerable<JObject> Accessions()
    {
        // Without a bank, or when its accessions are not an array, the result is empty, so Stored
        // and StoredSpecies give 0.
        var bank = bootstrap.Controller.SeedBank?["accessions"] as JArray;
        return bank != null ? bank.OfType<JObject>() : Enumerable.Empty<JObject>();
    }

    IEnumerator StartHexAndStore(string how)
    {
        var tutorial = bootstrap.Controller.Tutorial;
        // Needs a running tutorial: the start hex is looked up by its index in the site's cells.
        SiteData.Cell start = bootstrap.Site.CellsByIndex[tutorial.Site.startHex];
        // The start hex is clicked only when it is not already selected. Either way, step 1 must
        // end on its own.
        if (!bootstrap.Controller.Selection.Contains(tutorial.Site.startHex))
        {
            yield return ClickHex(start, "the start hex");
        }
        yield return WaitStep(2, $"{how}: the start hex ends step 1");
        // Waits in real time, so the coach's line is read after it has been set.
        yield return new WaitForSecondsRealtime(0.3f);   // let the coach say its line
        string line = bootstrap.Interface.CoachLine;
        // At step 2 the coach line must equal GameText.TutorialLine("raze", false).
        Check(line == GameText.TutorialLine("raze", false), $"{how}: at step 2 Aunty says step 2's line ({line})");
        yield return StoreSeed(how);
    }

    /// Restart tutorial from Aunty's menu button, or from the Menu on the touch frame.
    /// With press false the menu is closed again instead of pressing Restart tutorial.
    IEnumerator RestartInMenu(string how, bool press = true)
    {
        var hud = bootstrap.Interface;
        string where = playTouch ? "the Menu" : "Aunty's menu";
        // The same element is used on the touch frame (the Menu) and on the desktop (Aunty's
        // button). Only the wording of the messages differs.
        var menu = hud.RestartMenuForTest;
        Check(menu != null && OnScreen(menu), $"{how}: {(playTouch ? "Menu" : "Aunty's menu button")} shows");
        if (menu == null) { yield break; }
        yield return Act(menu, $"{where}, for Restart tutorial");
        // Waits up to three seconds for the Restart entry, then a few frames more so it is laid
        // out before OnScreen is checked.
        yield return WaitFor(() => hud.RestartForTest != null, 3f);
        yield return Frames(5);
        var restart = hud.RestartForTest;
        // Restart tutorial must be shown, on screen, and enabled in its hierarchy, so a press
        // would reach it.
        Check(restart != null && OnScreen(restart) && restart.enabledInHierarchy, $"{how}: Restart tutorial shows in {where} and takes a press");
        if (restart == null) { yield break; }
        if (press)
        {
            yield return Act(restart, "Restart tutorial");
        }
        else
        {
            hud.CloseDialogsForTest();   // close the menu again, so the frame keeps its size
            yield return Frames(5);
        }
    }

    /// Camera framed on the project hex furthest from the start hex, so the restart's snap to it is a real move; returns the planar distance
    float MoveCameraAway()
    {
        var site = bootstrap.Site;
        SiteData.Cell start = site.CellsByIndex[site.tutorial.startHex];
        // the furthest project hex from the start hex (the index breaks ties)
        SiteData.Cell away = site.ProjectCells.OrderByDescending(c => (c.x - start.x) * (c.x - start.x) + (c.z - start.z) * (c.z - start.z))
            .ThenBy(c => c.index, StringComparer.Ordinal).First();
        // The camera is framed a little above the ground height at the chosen cell.
        bootstrap.CameraController.Frame(SiteFrame.ToUnity(away.x, bootstrap.GroundY(away.x, away.z) + 4f, away.z), 40f, 0.9f, 1.2f);
        // Returns the planar distance, not the squared one: (3,4) from (0,0) gives 5.
        return new Vector2(away.x - start.x, away.z - start.z).magnitude;
    }

    /// The camera comes to the start hex and stops there, as a starting camera does
    IEnumerator CheckRestartCamera(string how, float away)
    {
        var camera = bootstrap.CameraController;
        // Waits up to 10 seconds for the restart to report a framing and for the camera to stop
        // guiding. Only then is the target a resting position.
        yield return WaitFor(() => bootstrap.Interface.RestartFramedForTest != null && !camera.Guiding, 10f);
        SiteData site = bootstrap.Site;
        SiteData.Cell start = site.CellsByIndex[site.tutorial.startHex];
        // nearest project cell, so "it stands at the start hex out of all the hexes" holds for a hex-sized target too
        float nearestCell = site.ProjectCells.Where(c => c.index != start.index).Min(c => new Vector2(c.x - start.x, c.z - start.z).magnitude);
        (float x, float z) = SiteFrame.FromUnity(camera.Target);
        float remaining = new Vector2(x - start.x, z - start.z).magnitude;
        // This is read after the wait. If the wait timed out without a framing, moved is false and
        // the check fails.
        bool moved = bootstrap.Interface.RestartFramedForTest != null;
        Check(moved && remaining <= nearestCell * DecorFarMostInOneBin, $"{how}: the camera comes from {away:0} m away to the start hex ({(moved ? "moved" : "no move")}; {remaining:0.00} m off, at most {nearestCell * DecorFarMostInOneBin:0.00})");
    }

    /// <summary>
    /// Opens the menu and presses Restart tutorial, answers the question, then waits up to 30
    /// seconds for a fresh start. It then checks again that the start is still fresh.
    /// </summary>
    IEnumerator RestartWithButton(string how, string suffix, bool question)
    {
        yield return RestartInMenu(how);
        yield return Frames(5);
        if (question)
        {
            yield return Frames(HudJobsStopAsksAbove);   // the question's own ten-frame fade
            yield return SaveTutorialWindow($"tutorial-restart-question{suffix}");
        }
        yield return AnswerRestartQuestion(how);
        yield return WaitFor(() => FreshStart(), 30f);
        yield return StillFresh($"Restart {how}");
        yield return Frames(SwayMaskLayer);
    }

    IEnumerator StillFresh(string how)
    {
        // Waits a real second first, so the checks test that the fresh start still holds a second
        // later.
        yield return new WaitForSecondsRealtime(1f);
        yield return CheckFreshStart(how, true);
        // A restart must also clear the selection left over from the old run.
        int held = bootstrap.Controller.Selection.Count;
        Check(held == 0, $"{how}: nothing stays selected from the old run ({held})");
    }

    IEnumerator AnswerRestartQuestion(string how)
    {
        yield return WaitFor(
            () => InterfaceElement(e => e.ClassListContains("restart-dialog")) != null, 3f);
        VisualElement question = InterfaceElement(e => e.ClassListContains("restart-dialog"));
        // All label texts in the dialog are joined with spaces and must equal exactly "Restart
        // this tutorial?". An extra label, such as "Sure?", would give "Restart this tutorial?
        // Sure?" and fail.
        string text = question == null ? "no question" : string.Join(" ", question.Query<Label>().ToList().Select(l => l.text));
        Check(text == "Restart this tutorial?", $"{how}: Restart asks once, in a short question ({text})");
        if (question == null) { yield break; }
        // The inset check runs only on the touch frame.
        if (OnTouchFrame) { CheckQuestionInset(question, $"{how}: the restart question"); }
        yield return Act(question.Q<Button>("tutorial-restart"), "Restart (the question)", worldMayChange: true);
        yield return Frames(5);
    }

    /// After a restart the yard's seeds leave the bank and none of them sit in its cleaning jobs, while Pacific Flight's keep
    IEnumerator CheckBankAfterRestart(string how, int keep)
    {
        string backyard = "backyard";
        // Allows up to 10 seconds for the yard's stored count to reach zero. The check below still
        // reports the count, whether or not the wait succeeded.
        yield return WaitFor(() => Stored(backyard) == 0, 10f);
        // the yard's seeds still in the bank's processing list count as cleaning
        var processing = bootstrap.Controller.SeedBank?["processing"] as JArray;
        // The yard's seeds in the bank's processing list count as cleaning, and they must also be
        // zero. Removing them from the accessions alone is not enough.
        int cleaning = processing != null ? processing.OfType<JObject>().Count(job => (string)job["regionalSource"]?["siteId"] == backyard) : 0;
        Check(Stored("pacific-flight") == keep && Stored(backyard) == 0 && cleaning == 0,
            $"{how}: the bank keeps Pacific Flight's seed and has none of the yard's ({Stored("pacific-flight")} of {keep}; yard {Stored(backyard)}, {cleaning} cleaning)");
    }

    /// From the project list (opened if it is not shown): the world's row, then the landing in it
    IEnumerator TravelFromProjectList(string id, string name)
    {
        var director = bootstrap.Director;
        // The picker is opened only when it is not already shown.
        if (!director.Interface.PickerShown)
        {
            yield return Press(director.Interface.ExploreButton, "Explore projects");
        }
        yield return Frames(5);
        // The row is found by the world's display name, not by its id.
        yield return Press(director.Interface.PickerEntry(name), $"{name}");
        yield return LandWithWorld(id, $"{name} from the project list");
        if (!Landed(id)) { yield break; }
        yield return TutorialsPanelScale($"{name}'s site interface");
        yield return Frames(SwayMaskLayer);                                        // ...and the badge and menu disks have popped
    }

    /// Open the seed bank's storage and save its picture; nothing is asserted here
    IEnumerator SeedBankPicture(string name)
    {
        var hud = bootstrap.Interface;
        yield return OpenSeedBankStorage(name);
        // Waits a fixed number of frames, so the storage view is drawn before its picture is
        // saved.
        yield return Frames(14);
        yield return SaveTutorialWindow(name);
        hud.CloseDialogsForTest();   // close the bank, so the frame keeps its size for the next question
        yield return Frames(HudJobsStopAsksAbove);
    }

    /// The resume test runs when asked for on the command line, and not while the first run is replayed
    bool ResumeTestRequested =>
        !replayingFirstRun && LaunchArguments.Has("-tutorialResumeTest");
}
}
