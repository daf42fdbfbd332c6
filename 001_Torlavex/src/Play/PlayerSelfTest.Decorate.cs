/*
 * Drives the garden interface with player-style taps, clicks and key presses, and records each
 * pass or fail through Check. The decorate coroutines enter the mode from the touch Menu page, or
 * from the desktop tray button or the O key. They walk every catalogue tab, pick a tile and leave
 * with Done. The gate test compares each place the tutorial appears on the globe view with the
 * server's flag. WatchRazeLine fills shared raze counters that RazeLineChecks judges afterwards,
 * so it must run first, and the edge helpers move the pointer off a control before testing its
 * tutorial halo.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Tutorials;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        int razeFrames;

        int razeWaitFrames;

        int razeAgainFrames;

        /// <summary>The first coach line that asked for Raze again, if any.</summary>
        string razeAgainShown;

        int razePulseFrames;

        /// <summary>
        /// Asserts that decorate mode cannot be reached. On touch, the Menu page must lack the
        /// Decorate row and is then closed with Back. On desktop, the tray button must be hidden,
        /// and neither O nor 0 may switch the mode on.
        /// </summary>
        System.Collections.IEnumerator DecorateAbsent(string point)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            // Refreshing and then waiting three frames lets the queried elements match the current
            // state before anything is checked.
            hud.ForceRefresh();
            yield return Frames(3);
            if (playTouch)
            {
                // Touch layouts reach the mode only through the Menu page, so the touch branch
                // ends here after going Back and never tries the keys.
                yield return OpenMenuForDecorate();
                Check(hud.PageOpen, point + ": the Menu page opens");
                Check(InterfaceElement(menu =>
                    menu.name == "menu-decorate") == null, point + ": the Menu page has no Decorate row");
                yield return Act(InterfaceElementAny(menu =>
                    menu.name == "page-back"), "Back", false);
                yield return Frames(6);
                yield break;
            }

            Check(!hud.DecorateButtonShownForTest, point + ": the tray has no Decorate button");
            // Each key press gets three frames before the mode flag is read.
            yield return Press(Key.O);
            yield return Frames(3);
            Check(!controller.DecorMode, point + ": O does nothing");
            yield return Press(Key.Digit0);
            yield return Frames(3);
            Check(!controller.DecorMode, point + ": 0 does nothing");
        }

        /// <summary>
        /// Enters decorate mode and checks that the catalogue has one tab per group and shows every
        /// item exactly once. It then picks a tile and leaves with Done. On desktop, byKey presses
        /// O instead of clicking the tray button. The point "step 8" also picks the tiki-torch and
        /// saves extra captures.
        /// </summary>
        System.Collections.IEnumerator DecoratePresent(string point, bool byKey = false)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            hud.ForceRefresh();
            yield return Frames(3);
            if (playTouch)
            {
                yield return OpenMenuForDecorate();
                VisualElement decorateRow = InterfaceElementAny(menu =>
                    menu.name == "menu-decorate");
                // The scroll is skipped for a missing row, but Act receives the row either way.
                if (decorateRow != null)
                {
                    yield return ScrollIntoView(decorateRow);
                }

                yield return Act(decorateRow, "Decorate on the Menu page", true);
            }
            else
            {
                Check(hud.DecorateButtonShownForTest, point + ": the tray has its Decorate button");
                if (byKey)
                {
                    yield return Press(Key.O);
                }
                else
                {
                    yield return Act(InterfaceElementAny(menu =>
                        menu.name == "decor-button"), "Decorate", false);
                }
            }

            // Waiting, refreshing and waiting again lets the mode flag and HUD state settle before
            // they are checked.
            yield return Frames(6);
            hud.ForceRefresh();
            yield return Frames(3);
            Check(controller.DecorMode, point + ": Decorate turns the mode on");
            // Without the mode, none of the catalogue steps can work, so the rest is skipped after
            // the failed check.
            if (!controller.DecorMode)
            {
                yield break;
            }

            // Chip captures are saved only on touch, only for step 8, only outside batch mode and
            // only with -selfTestCaptures: four shots, one frame apart.
            if (playTouch && point == "step 8" && !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
            {
                for (int shot = 1; shot <= 4; shot++)
                {
                    yield return SaveTutorialCapture($"tutorial-decorate-step-8-chip-{shot}");
                    yield return Frames(1);
                }
            }

            // Touch always taps its catalogue frame. Desktop clicks the catalogue button only when
            // the catalogue is not already open.
            if (playTouch || !hud.DecorCatalogueOpen)
            {
                yield return Act(InterfaceElementAny(menu =>
                    menu.name == (playTouch
                        ? "frame-decor-catalogue"
                        : "decor-catalogue")), "Catalogue", false);
            }

            yield return Frames(6);
            Check(hud.DecorCatalogueOpen, point + ": the catalogue opens");
            // The groups are copied to a list, so their count and order stay fixed while the tabs
            // are tapped.
            var groups = hud.DecorCatalogueGroups.ToList();
            // Option D applies only on touch. It uses its own tab and tile classes, and its tiles
            // are gathered once after all tabs rather than after each tab.
            bool decorOptionD = playTouch && DecorOptionD;
            string tabClass, tileClass;
            if (!decorOptionD)
            {
                tabClass = "decor-tab";
                tileClass = "decor-tile-pick";
            }
            else
            {
                tabClass = "fr5-decor-sheet-tab";
                tileClass = "fr5-decor-tile";
            }

            // The number of tab elements must equal the group count, and there must be at least
            // one group; for example, 3 groups need exactly 3 elements carrying the tab class.
            Check(InterfaceElements(e =>
                    e.ClassListContains(tabClass)).Count == groups.Count && groups.Count > 0,
                $"{point}: the catalogue has {groups.Count} tabs");
            var shown = new System.Collections.Generic.List<string>();
            foreach (string group in groups)
            {
                yield return Act(InterfaceElementAny(menu =>
                    menu.name == "decor-tab-" + group), "the " + group + " tab", false);
                hud.ForceRefresh();
                yield return Frames(3);
                // Outside option D, each tab shows only its own tiles, so names are collected
                // after every tab tap.
                if (!decorOptionD)
                {
                    shown.AddRange(InterfaceElements(e =>
                        e.ClassListContains(tileClass)).Select(d => d.name));
                }
            }

            if (decorOptionD)
            {
                hud.ForceRefresh();
                yield return Frames(3);
                shown.AddRange(InterfaceElements(e =>
                    e.ClassListContains(tileClass)).Select(f => f.name));
            }

            // Every item must appear exactly once. With a DecorTileCount of 12, shown needs 12
            // names and 12 distinct ones. A tile listed under two tabs gives 13 names, and a
            // duplicate in place of a missing tile gives only 11 distinct names; either fails.
            int c = hud.DecorTileCount;
            Check(c > 0 && shown.Count == c && shown.Distinct().Count() == c,
                $"{point}: the catalogue shows {c} items ({shown.Count}: {string.Join(", ", shown.Take(8))})");
            yield return SaveTutorialWindow("tutorial-decorate-" + point.Replace(' ', '-'));
            // Step 8 picks the tiki-torch, switching to its group's tab first. Every other point
            // picks the last tile found with the tile class.
            string pickId = point == "step 8" ? "tiki-torch" : null;
            if (pickId != null)
            {
                string pickGroup = DecorLooks.LookOf(pickId).Group;
                yield return Act(InterfaceElementAny(menu =>
                    menu.name == "decor-tab-" + pickGroup), "the " + pickGroup + " tab", false);
                yield return Frames(3);
            }

            VisualElement tile = pickId != null ? InterfaceElementAny(menu =>
                menu.name == "decor-tile-" + pickId) : InterfaceElements(e =>
                e.ClassListContains(tileClass)).LastOrDefault();
            Check(tile != null, $"{point}: the catalogue shows the tile to choose ({pickId ?? "the last"})");
            if (tile != null)
            {
                // The tile is scrolled into view inside its ScrollView, when it has one, before it
                // is tapped.
                tile.GetFirstAncestorOfType<ScrollView>()?.ScrollTo(tile);
                yield return Frames(6);
                yield return Act(tile, pickId ?? "the last tile", false);
                yield return Frames(6);
                // Tile names are either decor-tile-<item> or decor-tile-<item>-<species>, so
                // either form counts as choosing the controller's current item.
                bool picked = tile.name == "decor-tile-" + controller.DecorItem
                              || tile.name == "decor-tile-" + controller.DecorItem + "-" +
                              controller.DecorSpecies;
                // Equality binds before &, so this reads as (catalogue open equals not touch) and
                // picked: the catalogue stays open on desktop and is closed on touch.
                Check(hud.DecorCatalogueOpen == !playTouch & picked,
                    $"{point}: a tile chooses its item, and closes the page on touch ({tile.name}: {controller.DecorItem} {controller.DecorSpecies})");
            }

            if (playTouch && point == "step 8")
            {
                yield return SaveTutorialWindow("tutorial-decorate-step-8-bar");
            }

            // On touch with option D, Done goes through DecorOptionDTap, which gets the element
            // name, the label and a tap callback. Otherwise Done is the frame button on touch, or
            // the Decorate button again on desktop.
            if (playTouch && decorOptionD)
            {
                yield return DecorOptionDTap("frame-decor-done", "Done", (n, w) => Act(
                    InterfaceElementAny(menu => menu.name == n), w, false));
            }
            else
            {
                yield return Act(InterfaceElementAny(menu =>
                    menu.name == (playTouch ? "frame-decor-done" : "decor-button")), "Done", false);
            }

            yield return Frames(6);
            Check(!controller.DecorMode, point + ": Done leaves the mode");
        }

        /// <summary>
        /// True when at least one cell, taken half a unit above its ground height, lies in front of
        /// the camera and inside the viewport with a 0.03 margin on each side. For example,
        /// viewport (0.5, 0.96, z 4) counts, while (0.5, 0.98, z 4) does not.
        /// </summary>
        bool FocusSeen(Camera view, IEnumerable<Torlavex.World.SiteData.Cell> cells) => cells.Any(c =>
        {
            Vector3 screenpoint = view.WorldToViewportPoint(Torlavex.World.SiteFrame.ToUnity(
                c.x, bootstrap.GroundY(c.x, c.z) + 0.5f, c.z));
            return screenpoint.z > 0 && screenpoint.x > 0.03f && screenpoint.x < 0.97f && screenpoint.y > 0.03f && screenpoint.y < 0.97f;
        });

        /// <summary>
        /// Reads the expected gate from -tutorialGateTest and checks every place the tutorial shows
        /// against it: the server flag, the welcome window, the Tutorials button, the project list,
        /// the pins and the globe's project set. With the gate off, it also sends stale requests to
        /// open the list and to enter the backyard, and checks that neither does anything.
        /// </summary>
        System.Collections.IEnumerator TutorialGateTest()
        {
            string expected = LaunchArguments.Value("-tutorialGateTest");
            // Any other value, including a missing one, fails at once, because nothing below would
            // know what to expect.
            if (expected != "off" && expected != "on")
            {
                Check(false, "-tutorialGateTest says off or on (it says " + (expected ?? "nothing") + ")");
                yield break;
            }

            bool open = expected == "on";

            Check(LaunchArguments.Has("-welcomeWindow"),
                "the run has -welcomeWindow, so the welcome window may show as it does for a player");
            GameDirector director = bootstrap.Director;
            if (director == null)
            {
                Check(false, "the app has a planetary view");
                yield break;
            }

            // No check reads the view until the globe is current and no travel is running, with
            // the wait bounded by LevelColourPlantElevation.
            yield return WaitFor(() => director.Current == GameDirector.Mode.Globe && !director.Traveling,
                LevelColourPlantElevation);
            Check(director.Current == GameDirector.Mode.Globe, $"the app starts on the planetary view ({director.Current})");
            Check(!TutorialCatalog.TutorialOnlySite(bootstrap.siteId),
                "the start built a site that is not the tutorial's own (" + bootstrap.siteId + ")");
            yield return TouchLayoutForTutorials();

            // Captures taken with taps get a -phone suffix, so they are saved under names separate
            // from the click captures.
            string suffix = tutorialsTouch ? "-phone" : "";
            Debug.Log(
                $"SelfTest: tutorial gate test, expecting {expected}, window {Screen.width}×{Screen.height}, batch {Application.isBatchMode}, {(tutorialsTouch ? "taps" : "clicks")}.");

            // The gate checks only mean something once the server has answered which features are
            // on.
            yield return WaitFor(() => ServerFeatures.Answered, LevelColourPlantElevation);
            Check(ServerFeatures.Answered, "the world server answered which features are on (" + bootstrap.Server?.Server + ")");
            Check(TutorialGate.Open == open,
                "the world server turns the tutorial " + expected + " for this player (it is " + (TutorialGate.Open ? "on" : "off") + ")");
            Hud hud = bootstrap.Interface;
            // The backyard is expected in the globe file whether the gate is open or not. Its name
            // is needed by the list and pin checks below.
            Torlavex.Globe.GlobeData.Project backyard = director.Globe.Data.FileProjectById("backyard");
            Check(backyard != null, "the globe file has the backyard (the tests below look for its name)");
            if (backyard == null)
            {
                yield break;
            }

            // The wait ends as soon as a window shows, so a window that never shows costs the full
            // 6 s.
            yield return WaitFor(() => hud.WelcomeForTest != null, 6f);
            Check(hud.WelcomeForTest != null == open,
                open ? "the welcome window suggests the tutorial" : "no welcome window shows in 6 s on the planetary view");
            // Any shown window is dismissed with Not now after HudJobsStopAsksAbove frames,
            // whichever way the gate is set.
            if (hud.WelcomeForTest != null)
            {
                yield return Frames(HudJobsStopAsksAbove);
                Button later = hud.WelcomeForTest.Q<Button>(className: "welcome-later");
                yield return Press(later, "Not now");
                Check(hud.WelcomeForTest == null, "Not now closes the welcome window");
            }

            VisualElement landingCard = director.Interface.LandingCardForTest;
            // The landing card must lose intro-hidden and fade in to an opacity of at least 0.99
            // before the button is measured. Twenty more frames let the layout settle.
            yield return WaitFor(() =>
                !landingCard.ClassListContains("intro-hidden") && landingCard.resolvedStyle.opacity >= 0.99f, 10f);
            yield return Frames(20);
            var tutorialsButton = director.Interface.TutorialsButton;
            // The button counts as shown only when its display is not None and it has been laid
            // out with a positive width.
            bool buttonShows = tutorialsButton.resolvedStyle.display != DisplayStyle.None &&
                                   tutorialsButton.worldBound.width > 0;
            Check(buttonShows == open,
                open
                    ? "the landing card has a Tutorials button"
                    : $"the landing card has no Tutorials button (display {tutorialsButton.resolvedStyle.display}, {tutorialsButton.worldBound.width:0} px wide)");
            if (!Application.isBatchMode)
            {
                yield return SaveWindow("tutorial-gate-" + expected + suffix);
            }

            if (open)
            {
                VisualElement tutorials = null;
                // tutorials stays null unless OpenTutorialsCard reports a card through the
                // callback, and Back is pressed only when a card exists.
                yield return OpenTutorialsCard(found => tutorials = found);
                Check(TutorialRow(tutorials, "backyard") != null,
                    "the tutorials face lists the backyard (" + TutorialCardText(tutorials) + ")");
                if (tutorials != null)
                {
                    yield return Press(tutorials.Q<Button>("planet-card-back"), "‹ (Back)");
                }

                // Back must return to the landing face, with the card fully shown, before Explore
                // is pressed.
                yield return WaitFor(() => director.Interface.CardFaceForTest == "landing" && landingCard.resolvedStyle.opacity >= 0.99f,
                    3f);
                yield return Frames(HudJobsStopAsksAbove);
            }
            else
            {
                // With the gate closed, a request to open Tutorials from outside must be ignored.
                hud.OpenTutorialsFromOutside();
                yield return Frames(5);
                Check(hud.TutorialsForTest == null, "a stale request to open the Tutorials list opens nothing");
            }

            yield return Press(director.Interface.ExploreButton, "Explore projects");
            yield return WaitFor(() => director.Interface.PickerShown, 5f);
            Check(director.Interface.PickerShown, "Explore projects opens the project list");
            var entries = director.Interface.RootsForTest.SelectMany(r =>
                r.Query<Button>(className: "picker-entry").ToList()).Select(b => b.text).ToList();
            // Entries are matched by prefix, since a button's text may carry more after the
            // project name. The pins below must match the name exactly.
            Check(entries.Any(text => text.StartsWith(backyard.name)) == open,
                "the project list " + (open ? "shows" : "has no") + " " + backyard.name + " (" + string.Join(", ", entries) + ")");
            if (!Application.isBatchMode)
            {
                yield return SaveWindow("tutorial-gate-" + expected + "-projects" + suffix);
            }

            // Closing the picker makes the pins on the globe the thing being read next.
            director.Interface.ClosePickerForCapture();
            yield return Frames(5);
            var pins = director.Interface.RootsForTest.SelectMany(r =>
                r.Query<Button>(className: "project-pin").ToList()).Select(b => b.text).ToList();
            Check(pins.Contains(backyard.name) == open,
                (open ? "a pin names" : "no pin names") + " " + backyard.name + " (" + string.Join(", ", pins) + ")");

            Check(director.Globe.Data.ProjectById("backyard") != null == open,
                "the globe's projects " + (open ? "include" : "leave out") + " the backyard, so the parcels and the wheel " +
                (open ? "reach" : "never reach") + " it");
            if (!open)
            {
                // Enter is called directly, as a stale request would be, and SwayMaskLayer frames
                // are then given for any travel to begin.
                director.Enter("backyard");
                yield return Frames(SwayMaskLayer);
                Check(director.Current == GameDirector.Mode.Globe && !director.Traveling,
                    "a stale request to enter the backyard leaves the player on the planetary view");
            }
        }

        /// <summary>
        /// Samples the HUD instruction every frame until done() has been true in
        /// HudJobsStopAsksAbove frames, or until a deadline SwayPopLimit seconds from the start.
        /// While done() is false, it counts frames, frames that say to wait, and frames in which
        /// the Raze button pulses. In every frame it counts lines found in again and keeps the
        /// first one seen.
        /// </summary>
        System.Collections.IEnumerator WatchRazeLine(System.Func<bool> done, string[] again)
        {
            Hud hud = bootstrap.Interface;
            SiteController controller = bootstrap.Controller;
            // RazeLineChecks reads these shared fields, so they are reset at the start of each
            // watch.
            razeFrames = razeWaitFrames = razeAgainFrames = razePulseFrames = 0;
            razeAgainShown = null;
            float until = Time.realtimeSinceStartup + SwayPopLimit;
            // The loop waits while the controller still holds a pending raze, and these frames are
            // not counted.
            while (controller.PendingRaze != null &&
                   Time.realtimeSinceStartup < until)
            {
                yield return null;
            }

            int after = 0;
            // after grows only in frames where done() is true and never resets. If done() goes
            // true, false, then true, two finished frames have been counted, not one.
            while (after < HudJobsStopAsksAbove && Time.realtimeSinceStartup < until)
            {
                bool pending = !done();
                if (!pending)
                {
                    ++after;
                }

                string line = hud.CoachDoForTest;
                if (pending)
                {
                    razeFrames++;
                    if (line == "Wait for the raze to finish.")
                    {
                        razeWaitFrames++;
                    }

                    if (Pulsing(ToolButton(Verb.Raze)))
                    {
                        razePulseFrames++;
                    }
                }

                // Lines from again are also counted in finished frames, so a late request to raze
                // again still fails the check.
                if (again.Contains(line))
                {
                    razeAgainFrames++;
                    razeAgainShown ??= line;
                }

                yield return null;
            }

            Debug.Log(
                $"SelfTest: the raze line over {razeFrames} frames: waiting {razeWaitFrames}, Raze again {razeAgainFrames}, Raze pulsing {razePulseFrames}.");
        }

        /// <summary>
        /// Judges the counters left by the last WatchRazeLine: there must be at least one waiting
        /// frame, and no raze-again line or Raze pulse in any frame.
        /// </summary>
        void RazeLineChecks(string where)
        {
            Check(razeFrames > 0 && razeWaitFrames > 0,
                $"{where}: while the raze runs, the instruction says \"{"Wait for the raze to finish."}\" ({razeWaitFrames} of {razeFrames} frames)");
            Check(razeAgainFrames == 0, $"{where}: meanwhile it never asks for Raze again ({razeAgainFrames} frames{(razeAgainShown != null ? $": \"{razeAgainShown}\"" : "")})");
            Check(razePulseFrames == 0, $"{where}: Raze does not pulse while the raze runs ({razePulseFrames} frames)");
        }

        /// <summary>
        /// Returns the job clock as shown to the player: server time, held back to the
        /// predicted-through time when one exists, with long.MinValue meaning there is none. For
        /// example, now 10000 and predicted 8000 give 8000, while a predicted value of
        /// long.MinValue gives 10000.
        /// </summary>
        long ShownJobTime()
        {
            long now = (long)bootstrap.ServerNow;
            long predicted = bootstrap.Controller.JobsPredictedThroughMs;
            return predicted == long.MinValue ? now : Math.Min(now, predicted);
        }

        /// <summary>
        /// Waits up to 2 s for the HUD instruction to equal expected, then checks the visible
        /// label. The touch coach tip only has to start with the text, while the desktop
        /// tutorial-do label must match it exactly.
        /// </summary>
        System.Collections.IEnumerator Instruction(string where, string expected)
        {
            Hud hud = bootstrap.Interface;
            yield return WaitFor(() => hud.CoachDoForTest == expected, 2f);
            var label = playTouch
                ? InterfaceElementAny(e =>
                    e.name == "frame-coach-tip") as Label
                : InterfaceElementAny(e =>
                    e.name == "tutorial-do") as Label;
            Check(hud.CoachDoForTest == expected && label != null &&
                  Visible(label) &&
                  (label.name == "frame-coach-tip"
                      ? label.text.StartsWith(expected)
                      : label.text == expected),
                $"{where}: the instruction says \"{expected}\" ({hud.CoachDoForTest}; shown \"{label?.text}\")");
        }

        /// <summary>
        /// A control pulses while it carries the tutorial-highlight class, and a null element never
        /// does.
        /// </summary>
        static bool Pulsing(VisualElement element)
        {
            return element?.ClassListContains("tutorial-highlight") == true;
        }

        /// <summary>
        /// The check message includes the halo state, pointer position, bounds and classes, so a
        /// failed edge can be traced from the log.
        /// </summary>
        void CheckDirectiveEdge(VisualElement element, string what)
        {
            Vector2 held = mouse.position.ReadValue();
            Check(DirectiveEdge(element),
                $"{what} has the directive colour's edge ({EdgeText(element)}; pointer at {held}, the element at {element?.worldBound}, classes {string.Join(" ", element?.GetClasses() ?? Enumerable.Empty<string>())})");
        }

        /// <summary>
        /// The element may itself be the halo or have one attached. The halo must be on a panel,
        /// visible and more than 56 wide.
        /// </summary>
        static bool DirectiveEdge(VisualElement element)
        {
            var halo = element as TutorialHalo ?? TutorialHalo.Of(element);
            return halo?.panel != null && Visible(halo) && halo.worldBound.width > 56f;
        }

        static string EdgeText(VisualElement element)
        {
            if (element == null)
            {
                return "no element";
            }

            var halo = element as TutorialHalo ?? TutorialHalo.Of(element);
            return halo != null
                ? $"a halo at {halo.worldBound}, {(halo.panel == null ? "off the panel" : Visible(halo) ? "shown" : "hidden")}"
                : "no halo";
        }

        /// <summary>
        /// Prepares an element for an edge check. It waits up to 15 s for a job-lit highlight to
        /// end, moves the real pointer off the element if it rests there, and sends a synthetic
        /// pointer move to a point above it, then waits three frames. When the element lacked the
        /// directive edge at the start, both the earlier and later edge states are logged.
        /// </summary>
        System.Collections.IEnumerator EdgeReady(VisualElement element)
        {
            if (element?.panel == null)
            {
                yield break;
            }

            if (element.ClassListContains("job-lit"))
            {
                Debug.Log($"SelfTest: {element.name} is lit by its running job; the edge check waits for the job to end.");
                yield return WaitFor(() => !element.ClassListContains("job-lit"), 15f);
            }

            string atStart = DirectiveEdge(element) ? null : EdgeText(element);
            // off is centred on the element horizontally and sits SwayPopLimit above its top edge,
            // in panel coordinates.
            Vector2 off = new Vector2(element.worldBound.center.x, element.worldBound.yMin - SwayPopLimit);
            Vector2 pointer = mouse.position.ReadValue();
            // Input System positions count from the bottom of the window and panels count from the
            // top, so y is flipped before converting to panel coordinates.
            if (element.worldBound.Contains(RuntimePanelUtils.ScreenToPanel(element.panel,
                    new Vector2(
                        pointer.x, Screen.height - pointer.y))))
            {
                Debug.Log(
                    $"SelfTest: the pointer rests on {element.name} ({element.worldBound}) at {pointer}; it moves off before the edge check.");
                yield return MoveMouse(PanelToWindow(element.panel, off));
            }

            {
                // The synthetic move at off is sent even when the real pointer was not on the
                // element, so the panel also receives a pointer position off the element.
                Event occlude = new Event();
                occlude.type = EventType.MouseMove;
                occlude.mousePosition = off;
                using var occlusion = PointerMoveEvent.GetPooled(occlude);
                element.panel.visualTree.SendEvent(occlusion);
            }
            yield return Frames(3);
            if (atStart != null)
            {
                Debug.Log(
                    $"SelfTest: {((element as Button)?.text?.Split('\n')[0] ?? element.name)}'s edge before the edge check: {atStart}; {(DirectiveEdge(element) ? "the directive colour" : EdgeText(element))} once the pointers moved off it (tf-pn8wp).");
            }
        }

        /// <summary>
        /// Null never shows. Otherwise the tip shows when its text is contained in the current
        /// coach text.
        /// </summary>
        bool CoachTipShows(string text)
        {
            return text != null && CoachSelectedText().Contains(text);
        }

        /// <summary>
        /// On desktop, joins the texts of the tutorial-selected and tutorial-do labels with
        /// newlines. On touch, returns the coach tip's text only while the tip is visible, and an
        /// empty string otherwise.
        /// </summary>
        string CoachSelectedText()
        {
            if (!playTouch)
            {
                return string.Join("\n", InterfaceElements(e =>
                    e is Label label &&
                    (label.name == "tutorial-selected" || label.name == "tutorial-do")).Select(e =>
                    ((Label)e).text));
            }

            Label tip =
                InterfaceElementAny(e => e.name == "frame-coach-tip") as Label;
            return tip != null && Visible(tip) ? tip.text : "";
        }
    }
}
