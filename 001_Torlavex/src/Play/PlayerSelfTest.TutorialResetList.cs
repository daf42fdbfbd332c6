/*
 * Runs the tutorial checks of the player self-test as coroutines that drive the real interface
 * through presses, waits and frame counts. TutorialResetTest first confirms that a playthrough has
 * left progress behind, then either hands over to the restart or row checks, or optionally travels
 * to another project, resets the new-player state and goes on along the first-start or list path.
 * TutorialsTest walks the planetary view from the first welcome window through the tutorials card,
 * a cancelled entry, a landed start and the return. Both read the shared bootstrap, director and
 * interface, and save screenshots named per input mode. Where a missing element would make later
 * steps meaningless, a step ends the coroutine with yield break.
 */
using System;
using System.Collections;
using System.Linq;
using Torlavex.Globe;
using Torlavex.Tutorials;
using UnityEngine;
using UnityEngine.UIElements;
using GlobeMode = Torlavex.Globe.GameDirector.Mode;

namespace Torlavex.Play
{
    /// <summary>The self-test's tutorial checks: the reset of a tutorial, the welcome window and the tutorials card.</summary>
    public sealed partial class PlayerSelfTest
    {
        float tutorialsPoints;

        /// <summary>-tutorialResetTest: resets the new-player state in the backyard ("here", "firstrun") or after travelling to another project ("elsewhere"), or hands over to the restart ("restart") and row ("row") checks. "firstrun" then starts the backyard tutorial from the welcome window and plays it through.</summary>
        private IEnumerator TutorialResetTest(string where) // -tutorialResetTest (here, firstrun, restart, elsewhere or row; "playagain" is gone, and -tutorialResumeTest checks the return to a done yard instead)
        {
            // "firstrun" counts as "here", so the first-run path also resets in place in the
            // backyard before its own welcome-window steps.
            var here = where == "here" || where == "firstrun";
            var firstRun = where == "firstrun";
            // The check fails on any other argument, and for the old "playagain" value its message
            // points to -tutorialResumeTest; the next line then stops on the same set of values.
            Check(here || where == "elsewhere" || where == "restart" || where == "row", "-tutorialResetTest is here, elsewhere, firstrun, restart or row (" + where + (where == "playagain" ? "; Play again is gone, and -tutorialResumeTest checks the return to a done yard" : "") + ")");
            if (!here && where != "elsewhere" && where != "restart" && where != "row") { yield break; }
            var restart = where == "restart";
            var director = bootstrap.Director;
            var backyard = "backyard";
            // The suffix goes on every screenshot name, so a phone run saves
            // "tutorial-reset-played-phone" next to the desktop run's "tutorial-reset-played"
            // instead of over it.
            var batch = playTouch ? "-phone" : "";
            // These shared fields are set from playTouch before the first press of this test.
            tutorialsTouch = playTouch;
            tutorialsPoints = TouchPoints(false);
            if (!playTouch) { yield return BatchDesktopScale(); }
            // The state before the reset: a later step, player plants in the yard and revealed seed names.
            var tut = bootstrap.Controller.Tutorial;
            // Adds up the player plants over every cell of the tutorial site's yard.
            var placed = tut.Site.yard.Sum(PlayerPlantsIn);
            var revealed = TutorialProgress.Revealed(backyard).Count;
            Debug.Log($"SelfTest: before the reset: step {tut.Step}, won {tut.Won}, {placed} player plants in the yard, {revealed} seed names revealed.");
            // This test needs a prior playthrough that reached step 7 or later, with plants placed
            // and a name revealed; a failing check is logged but does not stop the run.
            Check(tut.Step >= 7 && placed > 0 && revealed > 0, $"the playthrough leaves a later step, player plants in the yard and a revealed name (step {tut.Step}, {placed} plants, {revealed} names)");
            yield return SaveTutorialWindow("tutorial-reset-played" + batch);
            // The restart and row checks share the precondition check and screenshot above, and
            // the coroutine ends here, so the reset below never runs for them.
            if (restart) { yield return TutorialRestartTest(batch); yield break; }
            if (where == "row") { yield return TutorialRowResetTest(batch); yield break; }
            if (!here)
            {
                // For "elsewhere" the reset is made from another project: leave the tutorial, then
                // travel to Pacific Flight from the project list.
                yield return LeaveTutorial();
                var project = director.Globe.Data.ProjectById("pacific-flight");
                Check(project != null && project.playable, "the planetary view lists Pacific Flight as playable");
                if (project == null) { yield break; }
                // Marks that project's arrival intro as not wanted before travelling there.
                ArrivalCamera.SetIntroWanted(director.IntroId(project.id), false);
                yield return TravelFromProjectList(project.id, project.name);
                // Without a landing at Pacific Flight there is nowhere to make the reset from, so
                // the test ends.
                if (!Landed(project.id)) { yield break; }
            }
            // The reset is asked and confirmed from whichever site the player is on; BackOnGlobe
            // then expects the planetary view it leads to.
            yield return ResetNewPlayerStateWithQuestion(batch);
            yield return BackOnGlobe("Reset new-player state");
            // After the reset the device must look like a first start: backyard state New and the
            // welcome window not switched off.
            Check(TutorialProgress.State(backyard) == TutorialState.New && !TutorialWelcome.Never, $"the device has no tutorial record ({TutorialProgress.State(backyard)}, never {TutorialWelcome.Never})");
            if (firstRun)
            {
                // The welcome window shows as at a first start, and its Start the tutorial begins the backyard tutorial.
                var hud = bootstrap.Interface;
                // The welcome window may take some frames to open, so this polls with a limit of
                // 15 before the check below.
                yield return WaitFor(() => hud.WelcomeForTest != null, 15);
                var welcome = hud.WelcomeForTest;
                Check(welcome != null, "after Reset new-player state the planetary view shows the welcome window, as at a first start");
                if (welcome == null) { yield break; }
                var picture = welcome.Q(null, "welcome-art");
                // Since && binds before ||, a touch run in landscape only needs the picture's
                // texture, while every other layout also needs the picture displayed as Flex.
                Check(picture != null && picture.resolvedStyle.backgroundImage.texture != null && (playTouch && Screen.width > Screen.height || picture.resolvedStyle.display == DisplayStyle.Flex), "the welcome window shows its picture (" + (picture?.resolvedStyle.backgroundImage.texture?.name ?? "none") + ")");
                yield return Frames(30);
                yield return SaveTutorialWindow("tutorial-firstrun-welcome" + batch);
                // -tutorialFilm films the start when there is a window and a capture directory.
                Coroutine film = null;
                if (LaunchArguments.Has("-tutorialFilm"))
                {
                    // The film coroutine starts before the Start press so it runs alongside the
                    // travel; without a window or a capture directory it is only logged and
                    // skipped.
                    if (CaptureDirectory != null && !Application.isBatchMode) { film = StartCoroutine(FilmFor(new FilmFrames(this, CaptureDirectory, "tutorial-firstrun-film" + batch), LevelColourPlantElevation)); }
                    else { Debug.Log("SelfTest: -tutorialFilm saves no film: it needs a window and -selfTestCaptures."); }
                }
                yield return Press(welcome.Q<Button>(null, "welcome-start"), "Start the tutorial");
                yield return LandWithWorld(backyard, "Start the tutorial in the welcome window");
                if (!Landed(backyard)) { yield break; }
                // Waits for the film to finish after the landing, so the checks below run on a
                // settled yard.
                if (film != null) { yield return film; }
                yield return TutorialsPanelScale("the backyard's site interface");
                // Polls until FreshStart holds, then CheckFreshStart records the result with
                // asked: false.
                yield return WaitFor(() => FreshStart(), LevelColourPlantElevation);
                yield return CheckFreshStart("Start the tutorial after Reset new-player state", false);
                yield return Frames(RibbonPerfCount);
                yield return SaveTutorialWindow("tutorial-firstrun-started" + batch);
                var framing = bootstrap.Framing;
                // Puts the camera back on the bootstrap's framing before the playthrough.
                bootstrap.CameraController.Frame(framing.Target, framing.Distance, framing.Pitch, framing.Yaw);
                yield return Frames(30);
                // The flag is set before TutorialPlayTest runs the tutorial through, and this
                // coroutine ends after it.
                replayingFirstRun = true;
                yield return TutorialPlayTest();
                yield break;
            }
            // The next backyard start begins New, with no restart waiting on the device.
            yield return StartBackyardFromList("New", "after the reset");
            // The per-site key here is "tutorials.backyard.restart"; the reset must have removed
            // it from the device preferences.
            Check(!DevicePrefs.HasKey("tutorials." + backyard + ".restart"), "no restart waits any more for the backyard on this device");
            yield return Frames(RibbonPerfCount);
            yield return SaveTutorialWindow("tutorial-reset-started" + batch);
        }

        /// <summary>The tutorials on the planetary view: the welcome window and its Not now, the tutorials card, an entry cancelled before landing, a landed backyard start, the return to the planetary view and the welcome window's Don't show this again.</summary>
        private IEnumerator TutorialsTest()
        {
            var director = bootstrap.Director;
            // Without a director none of the planetary-view steps can run.
            if (director == null)
            {
                Check(false, "the app has a planetary view");
                yield break;
            }
            // Waits up to LevelColourPlantElevation for the app to reach the planetary view.
            yield return WaitFor(() => director.Current == GlobeMode.Globe, LevelColourPlantElevation);
            Check(director.Current == GlobeMode.Globe, $"the app starts on the planetary view ({director.Current})");
            yield return TouchLayoutForTutorials();
            Debug.Log($"SelfTest: tutorials test, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}, {(tutorialsTouch ? "taps" : "clicks")}.");
            var hud = bootstrap.Interface;
            // This test relies on a run with fresh preferences: backyard New and the welcome
            // window not switched off.
            Check(TutorialProgress.State("backyard") == TutorialState.New && !TutorialWelcome.Never, "this run starts with no tutorial started and the welcome window on (its own preferences)");
            yield return WaitFor(() => hud.WelcomeForTest != null, 15);
            var welcome = hud.WelcomeForTest;
            Check(welcome != null, "the welcome window shows on the planetary view at the start");
            if (welcome == null) { yield break; }
            // All label texts of the window, joined with " | ", feed both the suggestion check and
            // its message.
            var texts = string.Join(" | ", welcome.Query<Label>().ToList().Select(label => label.text));
            Check(texts.Contains("New here? Start with the backyard tutorial."), "the welcome window suggests the backyard tutorial (" + texts + ")");
            Check(welcome.Q<Button>(null, "welcome-start") != null && welcome.Q<Toggle>("welcome-never") != null, "the welcome window has Start the tutorial and Don't show this again");
            yield return Frames(5);
            // Checked after five frames, once the window has had time to hide the pins.
            Check(director.Interface.PinsHidden, "the pins step back under the window (they took the phone sheet's taps)");
            // Batch runs have no window to capture, so screenshots are taken only with one.
            if (!Application.isBatchMode) { yield return SaveWindow(tutorialsTouch ? "tutorials-welcome-phone" : "tutorials-welcome"); }
            yield return Press(welcome.Q<Button>(null, "welcome-later"), "Not now");
            Check(hud.WelcomeForTest == null, "Not now closes the welcome window");
            // Not now must only close the window, leaving Never unset.
            Check(!TutorialWelcome.Never, "Not now does not turn the window off for later starts");
            yield return Frames(10);

            // The tutorials card lists the first two tutorials, both New.
            VisualElement list = null;
            yield return OpenTutorialsCard(card => list = card);
            if (list == null) { yield break; }
            var backyardRow = TutorialRow(list, "backyard");
            var orchardRow = TutorialRow(list, "orchard");
            // Mathf.Min caps the expected row count at the catalog size, so a catalog with one
            // tutorial expects one row.
            Check(list.Query<Button>(null, "tutorial-entry").ToList().Count == Mathf.Min(2, TutorialCatalog.All.Count), "the card lists the first two tutorials (" + TutorialCardText(list) + ")");
            Check(backyardRow?.text == "Waimea Backyard" && TutorialWord(backyardRow) == "New", "the card shows the backyard tutorial as New (" + TutorialCardText(list) + ")");
            Check(orchardRow?.text == "Hoʻohui: Old Orchard" && orchardRow.enabledSelf && TutorialWord(orchardRow) == "New", "the card shows tutorial 2, Hoʻohui's old orchard, open to start (" + TutorialCardText(list) + ")");
            var dots = orchardRow?.Q(null, "readiness")?.name;
            // The readiness element's name must not be "readiness-0", so a row without dots or
            // with zero dots fails.
            Check(dots != null && dots != "readiness-0", "the orchard's row shows its site's readiness dots before it starts (" + (dots ?? "no dots") + ")");
            yield return Frames(5);
            if (!Application.isBatchMode) { yield return SaveWindow(tutorialsTouch ? "tutorials-list-phone" : "tutorials-list"); }

            // An entry cancelled before the yard lands leaves the tutorial New.
            yield return Press(backyardRow, "Waimea Backyard's row (aborted before landing)");
            // The entry is cancelled while travel has started and the view is still the planetary
            // one, before the yard lands.
            Check(director.Traveling && director.Current == GlobeMode.Globe, $"pressing Waimea Backyard starts travel from the planetary view (traveling {director.Traveling}, view {director.Current})");
            director.CancelEntry();
            yield return WaitFor(() => !director.Traveling, 10);
            // A cancelled entry must not touch the device record, the welcome wish or the resume
            // site.
            Check(TutorialProgress.State("backyard") == TutorialState.New, $"ending travel before the yard lands leaves the tutorial New ({TutorialProgress.State("backyard")})");
            Check(TutorialWelcome.Wanted, "after an entry that never landed, the welcome window is still wanted for the next start");
            Check(TutorialResume.Site == null, "after an entry that never landed, reopen stays null (" + (TutorialResume.Site ?? "none") + ")");
            yield return Frames(5);
            // Cleared first, so a card that fails to reopen ends the test instead of reusing the
            // card from before.
            list = null;
            yield return OpenTutorialsCard(card => list = card);
            if (list == null) { yield break; }
            backyardRow = TutorialRow(list, "backyard");
            Check(TutorialWord(backyardRow) == "New", "after an aborted entry, Waimea Backyard still says New (" + TutorialCardText(list) + ")");

            // A landed start puts the tutorial in progress.
            yield return Press(backyardRow, "Waimea Backyard's row");
            // Waits up to 150 for the site view; the check's message lists travel phase and any
            // problem shown, to explain a stall.
            yield return WaitFor(() => director.Current == GlobeMode.Site, 150);
            Check(director.Current == GlobeMode.Site && bootstrap.siteId == "backyard", $"Start travels to the backyard ({director.Current}, site {bootstrap.siteId}, travel {director.TravelPhase}, problem {director.ProblemShown ?? "none"})");
            yield return WaitFor(() => bootstrap.Controller?.World != null, LevelColourPlantElevation);
            Check(bootstrap.Controller?.World != null, "the backyard's world loads from the authority");
            // The state may switch a little after the world loads, so it is polled briefly before
            // the check.
            yield return WaitFor(() => TutorialProgress.State("backyard") == TutorialState.InProgress, 5);
            Check(TutorialProgress.State("backyard") == TutorialState.InProgress, "the backyard tutorial is in progress on this device once the yard has landed");
            Check(!TutorialWelcome.Wanted, "once the yard has landed, the welcome window is no longer wanted");
            Check(TutorialResume.Site == "backyard", "once the yard has landed, reopen points to backyard (" + (TutorialResume.Site ?? "none") + ")");
            yield return TutorialsPanelScale("the backyard's new site interface");
            if (!Application.isBatchMode)
            {
                // With a window the screenshot waits two real-time seconds for the site interface.
                yield return new WaitForSecondsRealtime(2);
                yield return SaveWindow(tutorialsTouch ? "tutorials-landed-phone" : "tutorials-landed");
            }

            // Back on the planetary view the welcome window stays away and the row says In progress.
            director.ReturnToGlobe();
            yield return WaitFor(() => director.Current == GlobeMode.Globe, OfflineStartSeconds);
            Check(director.Current == GlobeMode.Globe, "the globe button returns to the planetary view");
            yield return Frames(30);
            // Read again after the return, so the checks below use the interface the bootstrap
            // holds now.
            hud = bootstrap.Interface;
            yield return TutorialsPanelScale("the site interface after the return");
            // A tutorial started in this run keeps the welcome window from showing on the return.
            Check(hud.WelcomeForTest == null, "the welcome window shows once per start, and not after a tutorial started");
            yield return TutorialsButtonShown(director);
            var tutorialsButton = director.Interface.TutorialsButton;
            var landing = tutorialsButton.parent;
            // Logs the landing card's visibility, opacity and bounds with both panel scales, to
            // explain the marked screenshot that follows.
            Debug.Log(string.Format("SelfTest: after the return the landing card is {0}, opacity {1:0.00}, card {2}, button {3}; panel scale: site {4:0.###}, planetary view {5:0.###}.", landing.ClassListContains("intro-hidden") ? "hidden" : "shown", landing.resolvedStyle.opacity, landing.worldBound, tutorialsButton.worldBound, hud.Panel.scale, director.Interface.Panel.scale));
            if (!Application.isBatchMode) { yield return SaveWindowMarked(tutorialsButton.panel, PanelCenter(tutorialsButton), tutorialsTouch ? "tutorials-return-phone" : "tutorials-return"); }
            yield return OpenTutorialsCard(card => list = card);
            Check(TutorialWord(TutorialRow(list, "backyard")) == "In progress", "the backyard's row says In progress (" + TutorialCardText(list) + ")");
            var progressRow = TutorialRow(list, "backyard");
            // A row carrying a progress line must be at least 56 px tall, which this check takes
            // as two lines.
            Check(progressRow != null && progressRow.layout.height >= 56, string.Format("the row with a progress line is two lines tall ({0:0} px, 56 at least)", progressRow != null ? progressRow.layout.height : 0f));
            // The back button is only pressed when the card opened.
            if (list != null) { yield return Press(list.Q<Button>("planet-card-back"), "‹ (Back)"); }
            Check(director.Interface.CardFaceForTest == "landing", "the ‹ slides the card back to its landing face (" + director.Interface.CardFaceForTest + ")");

            // Don't show this again toggles the window off and on; Not now closes it.
            hud.OpenWelcomeForTest();
            yield return Frames(5);
            var never = hud.WelcomeForTest?.Q<Toggle>("welcome-never");
            // The same toggle is pressed twice; its value and TutorialWelcome.Never must flip
            // together, on and then off.
            yield return Press(never, "Don't show this again");
            Check(never != null && never.value && TutorialWelcome.Never, "a click on Don't show this again turns the window off");
            yield return Press(never, "Don't show this again");
            Check(never != null && !never.value && !TutorialWelcome.Never, "a second click turns it on again");
            // Closes the test window with Not now, and the check below requires that it is gone.
            yield return Press(hud.WelcomeForTest?.Q<Button>(null, "welcome-later"), "Not now");
            Check(hud.WelcomeForTest == null, "Not now closes the window opened for the test");
        }
    }
}
