/*
 * Drives the running game the way a player would, with clicks, presses and keys, and checks that
 * its interface surfaces open, fit the window, keep to their layers and close again. Each check is
 * a coroutine that the caller yields in turn, and most acts are followed by a few frames' wait so
 * layout settles before anything is measured. Results go through Check and SurfaceViolation, and
 * screenshots go through SaveSized under names built from a state and a size. Shared state
 * includes bootstrap, the playTouch mode, the band flags that EndBandNotices undoes, and the
 * layout modes of InterfaceLayout, which DevPanelUnderAunty saves and restores around its forced
 * sizes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using Torlavex.Globe;
using Torlavex.UI;
using InputKey = UnityEngine.InputSystem.Key;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Undoes only what the band itself set up, as recorded by its three flags, and then clears
        /// them so a second call does nothing.
        /// </summary>
        private IEnumerator EndBandNotices()
        {
            var hud = bootstrap.Interface;
            // Follow is stopped only if the band started it and the camera is still following, so
            // a follow the player began is left alone.
            if (bandFollowStarted && bootstrap.CameraController != null && bootstrap.CameraController.Following)
            {
                bootstrap.Controller.StopFollow();
            }
            if (bandShowedNotice)
            {
                hud?.ShowProjectNoticeForTest(null);
            }
            if (bandFrozeGrowth && hud != null && hud.GrowthFrozen)
            {
                // Unfreezing goes through the same developer action a player would use, and the
                // interface reports the change only later, so the wait keeps the next band from
                // starting while growth is still frozen.
                bootstrap.Controller.DevAction(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = false });
                yield return WaitFor(() => !hud.GrowthFrozen);
            }
            bandFollowStarted = bandFrozeGrowth = bandShowedNotice = false;
        }
        private IEnumerator CheckHoverTooltip(string change)
        {
            // Hover tooltips are not checked on touch or in batch mode; the coroutine ends without
            // a result.
            if (playTouch || Application.isBatchMode) { yield break; }
            // The × must be shown and have a point where a click lands, so a covered or clipped ×
            // counts as missing.
            var pinned = InterfaceElementAny(e => e.ClassListContains("filter-menu-close")
                && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue);
            // A missing × or one with no tooltip text is recorded as a failure, not a skip.
            if (pinned == null || string.IsNullOrEmpty(pinned.tooltip))
            {
                Check(false, "the filter menu's × shows with a tooltip after " + change);
                yield break;
            }
            // The finder returns the first tooltip element that shows, and the interface root's
            // bounds are what the tooltip is held against.
            yield return HoverTooltip(pinned, "filter-menu-close", "the filter menu's ×", change, "surfaces-tooltip",
                () => InterfaceElementAny(e => e.ClassListContains("tooltip") && SurfaceShown(e)),
                bootstrap.Interface.InterfaceRoot.worldBound);
        }

        // The pointer over the control nearest the window's bottom right corner, and the capture
        // of its tooltip; the playback issues no movement events (see HoverTooltip).
        private IEnumerator CheckCornerTooltip(string change)
        {
            if (playTouch || Application.isBatchMode) { yield break; }
            // Any shown, clickable element with tooltip text is a candidate. The query is
            // materialised before ordering, and the sum of right and bottom edges picks the one
            // farthest along the diagonal: a box ending at (1900, 1000) scores 2900 and beats one
            // ending at (1920, 900), which scores 2820.
            var sought = bootstrap.Interface.InterfaceRoot.Query()
                .Where(e => !string.IsNullOrEmpty(e.tooltip) && SurfaceShown(e)
                    && InterfaceClick.PointOn(e).HasValue)
                .ToList().OrderByDescending(e => e.worldBound.xMax + e.worldBound.yMax).FirstOrDefault();
            // Finding no candidate counts as a failure.
            if (sought == null) { Check(false, "a control with a tooltip shows after " + change); yield break; }
            yield return HoverTooltip(sought, "corner",
                "the control nearest the bottom right corner (" + SurfaceName(sought) + ")",
                change, "surfaces-tooltip-corner",
                () => InterfaceElementAny(e => e.ClassListContains("tooltip") && SurfaceShown(e)),
                bootstrap.Interface.InterfaceRoot.worldBound);
        }

        // The pointer over the planet's Tutorials button, the capture of its tooltip on the
        // globe's own stage; the playback issues no movement events (see HoverTooltip).
        private IEnumerator CheckPlanetTooltip(string change)
        {
            if (playTouch || Application.isBatchMode) { yield break; }
            // The planet's interface comes from the director, not from bootstrap.Interface, and
            // without it the check ends quietly.
            var hud = bootstrap.Director?.Interface;
            if (hud == null) { yield break; }
            var roots = hud.RootsForTest.Where(r => r != null).ToList();
            // The button is looked for in the first root only, while the tooltip below may show in
            // any of the roots.
            var button = roots[0].Q(null, "tutorials-button");
            // A missing or unclickable Tutorials button is logged, not failed, because the planet
            // may not carry one.
            if (button == null || !SurfaceShown(button) || !InterfaceClick.PointOn(button).HasValue)
            {
                Debug.Log("SelfTest: surfaces: no Tutorials button on the planet after " + change
                    + "; its tooltip is not checked.");
                yield break;
            }
            yield return HoverTooltip(button, "planet-tutorials", "the planet's Tutorials", change,
                "surfaces-tooltip-planet",
                () => roots.Select(r => r.Q(null, "globe-tooltip")).FirstOrDefault(e => e != null && SurfaceShown(e)),
                roots[0].worldBound);
        }
        // Nothing in the frames behind a page is pointable while it is open, so a surface that
        // shows over one has drawn itself out from under its layer.
        private void CheckOverPage(string change)
        {
            var game = bootstrap.Interface;
            var frame = InterfaceElementAny(e => e.name == "frame-pages");
            // A missing page or a detached page frame is recorded as a failure, and the loop below
            // is not run.
            Check(game.PageOpen && frame?.parent != null, "a page is open for the check after " + change
                + " (page " + (game.PageName ?? "none") + ")");
            if (!game.PageOpen || frame?.parent == null) { return; }
            foreach (var seen in SurfaceCensus())
            {
                // Surfaces whose key or class names one of the page tools are exempt, since they
                // belong to the open page.
                if (PageTools.Any(n => seen.Key.Contains(n) || seen.Element.ClassListContains(n))) { continue; }
                // The overlay layer always counts as over the page. The phone layer counts only
                // when its branch draws after the page frame in their shared parent.
                if (seen.Layer == "overlay" || (seen.Layer == "phone" && DrawnAfter(seen.Element, frame)))
                {
                    // The key joins the surface and the change, so each surface is reported once
                    // for each change.
                    SurfaceViolation("over-page|" + seen.Key + "|" + change,
                        $"{seen.Key} {seen.Box} draws over the {game.PageName} page");
                }
            }
        }

        // Lowest ancestor on the element's branch that shares the layer's parent; whether it
        // traces to the layer is whether the element draws after the layer in the same parent.
        private static bool DrawnAfter(VisualElement element, VisualElement layer)
        {
            var node = element;
            // Climbs until the node's parent is the layer's parent. If the element's branch never
            // meets that parent, the climb runs off the root and ends at null.
            while (node != null && node.parent != layer.parent) { node = node.parent; }
            // With the frame at index 2 of its parent and the element under the sibling at index
            // 4, the result is true. An element inside the frame itself stops at the frame, so
            // node equals layer and the result is false.
            return node != null && node != layer && node.parent.IndexOf(node) > node.parent.IndexOf(layer);
        }

        // Whether the element or one of its ancestors carries the name.
        private static bool InsideNamed(VisualElement element, string name)
        {
            // The element itself is tested first, then each ancestor up to the root.
            for (var node = element; node != null; node = node.parent)
            {
                if (node.name == name) { return true; }
            }
            return false;
        }

        // Enters the site from the project list, waits for it to load and settle, and checks
        // the surfaces' scopes there.
        private IEnumerator EnterSurfacesSite(string siteId, string siteName, string change)
        {
            var director = bootstrap.Director;
            // A site missing from the project list is a failure, and nothing is entered.
            if (siteName == null) { Check(false, "the project list names " + siteId); yield break; }
            yield return EnterFromList(siteId, siteName, playTouch, false);
            // Loading ends when the director is on a site and no longer travelling. Measuring
            // before that would catch the travel view.
            yield return WaitForLoad(() => director.Current == GameDirector.Mode.Site && !director.Traveling);
            yield return Frames(SwayMaskLayer);
            // The second argument asks for the site scopes.
            CheckSurfaceScopes(change, true);
        }
        // Everything the Dev bar does on the active site, at the window's size right now: each
        // menu panel opens within the window, and presses and keys close them.
        private IEnumerator DevSurfacesAtSize(string size, bool largest)
        {
            var hud = bootstrap.Interface;
            // The state is the prefix for every violation key and capture name below, so the
            // largest-bar run and the normal run keep separate results.
            var state = largest ? "surfaces-dev-bar-largest" : "surfaces-dev";
            var at = largest ? size + ", the Dev bar at its largest" : size;
            // Logs the scale the Dev bar shows next to the one it asked for, to help read a fit
            // failure.
            Debug.Log($"SelfTest: surfaces: {at}: the Dev bar shows {hud.ShownPanelScale("devbar"):0.00}× "
                + $"(asked {hud.PanelScaleOf("devbar"):0.00}×), the Dev panel {hud.ShownPanelScale("dev"):0.00}×; "
                + $"fit {hud.DevSurfaceFitForTest}");
            yield return PlayerClick(hud.DevToggleForTest, at + ": Dev");
            yield return Frames(8);
            Check(hud.DevPanelOpen, at + ": Dev opens the Dev panel");
            // Nothing else can be checked without the panel, so the rest of the run is skipped.
            if (!hud.DevPanelOpen) { yield break; }
            // Two frames later too: the scales must hold from one layout pass to the next.
            var shown = new List<string>();
            // Three samples with a frame yielded between each cover three consecutive frames. The
            // three-decimal strings compare rounded values, so 0.8504 and 0.8496 both read as
            // 0.850 and are treated as equal.
            for (var step = 0; step < 3; step++)
            {
                shown.Add($"{hud.ShownPanelScale("devbar"):0.000}×/{hud.ShownPanelScale("dev"):0.000}×");
                if (step < 2) { yield return null; }
            }
            Check(shown[0] == shown[1] && shown[1] == shown[2],
                at + ": the Dev bar's and the Dev panel's scales hold from frame to frame (" + string.Join(", ", shown) + ")");
            Debug.Log($"SelfTest: surfaces: {at}: fit {hud.DevSurfaceFitForTest}");
            yield return CheckDevPanelUnderColumn(at);
            CheckSurfaceLayout(state, size);
            SaveSized(state + "-panel-" + size);

            // A pull-out with no shown entry on this site is logged and skipped, not failed.
            foreach (var name in PullOutNames)
            {
                var entry = hud.PullOutToggleForTest(name);
                if (entry == null || !SurfaceShown(entry))
                {
                    Debug.Log($"SelfTest: surfaces: {at}: no {name} entry on this site; skipped.");
                    continue;
                }
                yield return PlayerClick(entry, at + ": the Dev panel's " + name + " entry");
                yield return Frames(8);
                Check(hud.PullOutOpenForTest(name), at + ": the " + name + " entry opens its pull-out");
                var pullOut = hud.PullOutForTest(name).panel;
                // Every pull-out carries the × close button: check that it closes.
                var close = pullOut?.Q<Button>(null, "close-x");
                Debug.Log($"SelfTest: surfaces: {at}: the {name} pull-out: {hud.MenuFitForTest(pullOut)}");
                // A null pull-out is measured as an empty box, so it is reported as outside the
                // window.
                CheckDevSurfaceInside(pullOut, "the " + name + " pull-out", at, state + "-" + name, size);
                CheckSurfaceLayout(state + "-" + name, size);
                SaveSized(state + "-" + name + "-" + size);
                if (close != null) { yield return PlayerClick(close, at + ": the " + name + " pull-out's ×"); }
                yield return Frames(4);
                // The four-frame wait gives the close time to show before it is checked.
                Check(!hud.PullOutOpenForTest(name), at + ": the × closes the " + name + " pull-out");
            }

            // Add seeds opens its menu on a real press, and Esc closes it.
            var addSeeds = hud.AddSeedsToggleForTest;
            // Add seeds is checked only where its toggle shows. Here the close is done with
            // Escape, not a second click.
            if (addSeeds != null && SurfaceShown(addSeeds))
            {
                yield return PlayerClick(addSeeds, at + ": Add seeds");
                yield return Frames(8);
                Check(hud.AddSeedsOpen, at + ": Add seeds opens its menu");
                CheckDevSurfaceInside(hud.AddSeedsMenuForTest, "the Add seeds menu", at, state + "-add-seeds", size);
                CheckSurfaceLayout(state + "-add-seeds", size);
                SaveSized(state + "-add-seeds-" + size);
                yield return Press(InputKey.Escape);
                yield return Frames(3);
                Check(!hud.AddSeedsOpen, at + ": Esc closes the Add seeds menu");
            }

            // Level 2 means Debug messages sits in the … panel. The flag changes only the label of
            // the click below.
            var compact = hud.DevBarLevel == 2;
            // The … opens its panel, and a second click later closes it.
            if (hud.DevBarLevel > 0)
            {
                yield return PlayerClick(hud.DevBarMoreButton, at + ": the Dev bar's …");
                yield return Frames(6);
                Check(hud.DevBarMoreOpen, at + ": … opens its panel");
                Debug.Log($"SelfTest: surfaces: {at}: the … panel: {hud.MenuFitForTest(hud.DevBarMorePanelForTest)}");
                CheckDevSurfaceInside(hud.DevBarMorePanelForTest, "the … panel", at, state + "-more", size);
                CheckSurfaceLayout(state + "-more", size);
                SaveSized(state + "-more-" + size);
            }

            // Debug messages opens its list, and a second click closes it.
            yield return PlayerClick(hud.DebugToggleForTest, at + ": Debug messages" + (compact ? " in the … panel" : ""));
            yield return Frames(8);
            Check(hud.DebugMessagesOpen, at + ": Debug messages opens its panel");
            CheckDevSurfaceInside(hud.DebugMessagesPanelForTest, "the debug messages", at, state + "-debug-messages", size);
            CheckSurfaceLayout(state + "-debug-messages", size);
            SaveSized(state + "-debug-messages-" + size);
            yield return PlayerClick(hud.DebugToggleForTest, at + ": Debug messages again");
            yield return Frames(4);
            Check(!hud.DebugMessagesOpen, at + ": a second click on Debug messages closes the list");

            // The panel may still be open from the step above, so it is closed here. If it already
            // closed, nothing is clicked.
            if (hud.DevBarMoreOpen)
            {
                yield return PlayerClick(hud.DevBarMoreButton, at + ": the Dev bar's … again");
                yield return Frames(4);
                Check(!hud.DevBarMoreOpen, at + ": a second click on … closes its panel");
            }

            // The menu-hide capture runs while the Dev panel is still open, before the closing
            // click.
            yield return CaptureMenuHideUi(at, state, size);
            yield return PlayerClick(hud.DevToggleForTest, at + ": Dev again");
            yield return Frames(6);
            // Closing must also give the column back its height, so a panel that closes while the
            // column still makes room fails.
            Check(!hud.DevPanelOpen && !hud.ColumnMakesRoomForDevPanel,
                at + ": a second click on Dev closes the Dev panel, and the left column has its height back");
        }

        // A developer surface is checked against the window less its margin, with a pixel's slack.
        private void CheckDevSurfaceInside(VisualElement element, string what, string at, string state, string size)
        {
            var window = bootstrap.Interface.InterfaceRoot.worldBound;
            const float margin = 8f;
            // The area is the window inset by 8 on every side. For a 1280×720 window at the origin
            // this is (8, 8) to (1272, 712).
            var area = SurfaceLayout.Area(window, margin, margin, margin, margin);
            // A null element, or one no longer in a panel, gives a zero box. Its zero width then
            // fails the test below.
            var box = element != null && element.panel != null ? element.worldBound : Rect.zero;
            // Each edge has a pixel of slack. With the area above, a right edge of 1272.8 passes
            // and 1273.5 fails.
            var within = box.width > 0
                && box.xMin >= area.xMin - 1f && box.xMax <= area.xMax + 1f
                && box.yMin >= area.yMin - 1f && box.yMax <= area.yMax + 1f;
            if (!within)
            {
                // The key joins the element, state and size, so the same surface is reported
                // separately at each state and window size.
                SurfaceViolation("offscreen|" + SurfaceName(element) + "|" + state + "|" + size,
                    $"{at}: {what} {box} passes the window less its margin {area}");
                return;
            }
            Debug.Log($"SelfTest: surfaces: {at}: {what} {box} is inside {area}.");
        }

        // The tutorial's Dev bar carries Dev when developer tools are on.
        private bool TutorialDevButtonShows(string at)
        {
            var game = bootstrap.Interface;
            // With no controller, developer tools count as off.
            var developerTools = bootstrap.Controller?.DeveloperToolsEnabled ?? false;
            var shown = developerTools && game.DevToggleForTest != null && SurfaceShown(game.DevToggleForTest);
            // A hidden button is recorded as a failure whatever the setting, and the message says
            // whether tools were on.
            Check(shown, at + ": the Dev bar's Dev button shows (developer tools "
                + (developerTools ? "on" : "off") + ")");
            return shown;
        }
        private IEnumerator DevPanelUnderLargestAunty(string point)
        {
            var game = bootstrap.Interface;
            // Only checked on the desktop. Without an interface it ends without a result.
            if (playTouch || game == null) { yield break; }
            var at = "tutorial, Aunty's card at its largest (" + point + ")";
            if (!TutorialDevButtonShows(at)) { yield break; }
            // The card's scale is read before Dev is pressed so it can be compared once the panel
            // is open.
            var coachScale = game.ShownPanelScale("coach");
            yield return PlayerClick(game.DevToggleForTest, at + ": Dev");
            yield return Frames(8);
            Check(game.DevPanelOpen, at + ": Dev opens the Dev panel");
            if (!game.DevPanelOpen) { yield break; }
            yield return CheckDevPanelUnderColumn(at);
            // A change below 0.01 counts as the same size, so 1.00 to 0.995 passes.
            Check(Mathf.Abs(game.ShownPanelScale("coach") - coachScale) < 0.01f,
                $"{at}: the card keeps its size while the Dev panel is open ({coachScale:0.00}× → {game.ShownPanelScale("coach"):0.00}×)");
            SaveSized("tutorial-dev-panel-" + point);
            yield return PlayerClick(game.DevToggleForTest, at + ": Dev again");
            yield return Frames(6);
            Check(!game.DevPanelOpen && !game.ColumnMakesRoomForDevPanel,
                at + ": a second click on Dev closes the Dev panel, and Aunty's column has its height back");
        }

        private IEnumerator DevPanelUnderAunty(string point)
        {
            var game = bootstrap.Interface;
            if (playTouch || game == null) { yield break; }
            if (!TutorialDevButtonShows("tutorial " + point)) { yield break; }
            // The first pass uses the real window and the full tutorial-window capture.
            yield return DevPanelUnderAuntyHere(point, $"window {Screen.width}×{Screen.height}", false);

            // Then at the reduced desktop sizes, with the desktop layout forced.
            var simulated = InterfaceLayout.Simulated;
            // The current simulated and forced layouts are saved here and restored after the loop.
            var forced = InterfaceLayout.Forced;
            foreach (var (width, height) in DevUnderAuntySizes)
            {
                // Simulation is cleared and the desktop layout forced before every size. The wait
                // lets the layout rebuild first.
                InterfaceLayout.Simulate(null);
                InterfaceLayout.Force(InterfaceLayout.Kind.Desktop);
                yield return Frames(6);
                // The window is scaled by the smaller of its two ratios to the size, capped at 1.
                // A 1920×1080 screen at 1280×800 gives 1. A 1280×720 screen at 1366×768 gives
                // min(0.937, 0.9375), which is 0.937.
                var window = Mathf.Min(1f, Mathf.Min((float)Screen.width / width, (float)Screen.height / height));
                yield return AtSize(width, height, window,
                    () => DevPanelUnderAuntyHere(point, $"desktop-{width}x{height}", true));
            }
            // Restoring before the refresh puts the saved layout modes back, and the refresh
            // redraws the interface with them.
            InterfaceLayout.Simulate(simulated);
            InterfaceLayout.Force(forced);
            game.ForceRefresh();
            yield return Frames(6);
        }

        // Dev bar's Dev beside Aunty's card: the panel opens under the column and fits, and the
        // same click closes it with the column back.
        private IEnumerator DevPanelUnderAuntyHere(string point, string size, bool shrunk)
        {
            var game = bootstrap.Interface;
            var at = "tutorial " + point + ", " + size;
            // The refresh and wait make the card lay out for the current size before Dev is
            // pressed.
            game.ForceRefresh();
            yield return Frames(6);
            Check(game.CoachCardForTest != null, at + ": Aunty's card shows");
            yield return PlayerClick(game.DevToggleForTest, at + ": Dev");
            yield return Frames(8);
            Check(game.DevPanelOpen, at + ": Dev opens the Dev panel");
            // Without the open panel the later checks and captures would be meaningless, so they
            // are skipped.
            if (!game.DevPanelOpen) { yield break; }
            yield return CheckDevPanelUnderColumn(at);
            yield return CheckDevPanelFits(at);
            // Shrunk sizes use a capture named after the size. The real window uses the
            // tutorial-window capture instead.
            if (shrunk)
            {
                SaveSized("tutorial-dev-panel-" + point + "-" + size);
            }
            else
            {
                yield return SaveTutorialWindow("tutorial-dev-panel-" + point);
            }
            yield return PlayerClick(game.DevToggleForTest, at + ": Dev again");
            yield return Frames(6);
            Check(!game.DevPanelOpen && !game.ColumnMakesRoomForDevPanel,
                at + ": a second click on Dev closes the Dev panel, and Aunty's column has its height back");
        }
        // The first control that matches, is shown and can be clicked; null if none.
        private VisualElement Reachable(Func<VisualElement, bool> match) =>
            InterfaceElementAny(e => match(e) && SurfaceShown(e) && InterfaceClick.PointOn(e).HasValue);
        /// <summary>
        /// Help is matched by its "?" text together with the icon-button class, since it has no
        /// class of its own.
        /// </summary>
        private VisualElement HelpControl() => Reachable(e =>
            e is Button button && button.text == "?" && button.ClassListContains("icon-button"));
        private VisualElement SettingsControl() => Reachable(e =>
            e is Button && e.ClassListContains("settings-button"));
        private VisualElement MissionsControl() => Reachable(e =>
            e is Button && e.ClassListContains("mission-button"));

        // What a player presses once the globe is turning: on the desktop the side menu's Help,
        // Settings and Missions; on touch the Missions frame (or the tracker) and the Menu. The
        // flag marks a control that must be there.
        private List<(string what, Func<VisualElement> find, bool column)> RiseControls() => playTouch
            ? new List<(string, Func<VisualElement>, bool)>
            {
                ("Missions", () => VisibleNamed("frame-mission") ?? VisibleNamed("frame-tracker"), false),
                ("Menu", () => VisibleNamed("frame-menu"), true)
            }
            : new List<(string, Func<VisualElement>, bool)>
            {
                ("Help", HelpControl, true),
                ("Settings", SettingsControl, true),
                ("Missions", MissionsControl, true)
            };
        // A press at each rise control mid-rise: no dialog must open, and no page while the rise
        // lasts. If the rise has already ended, that is logged instead.
        private IEnumerator PressDuringRise()
        {
            // The director holds the travel phase, and the interface holds the dialog and page
            // state.
            var game = bootstrap.Director;
            var hud = bootstrap.Interface;
            foreach (var (what, find, column) in RiseControls())
            {
                // Each press needs the rise still under way. Once the phase leaves "LocalOut", the
                // remaining controls are not pressed.
                if (game.TravelPhase != "LocalOut")
                {
                    Debug.Log("SelfTest: surfaces: the rise ended before " + what + " was pressed (travel "
                        + game.TravelPhase + ").");
                    break;
                }
                var button = find();
                if (button == null)
                {
                    // A control flagged as required fails when absent. The others are only logged.
                    if (column) { Check(false, what + " to press during the rise to the planet"); }
                    else { Debug.Log("SelfTest: surfaces: no " + what + " shows during the rise; not pressed."); }
                    continue;
                }
                // Afterwards the dialog and page state are logged, to help read the checks that
                // follow.
                yield return SurfacePress(button, what + " during the rise to the planet");
                Debug.Log($"SelfTest: surfaces: {what} pressed during the rise (travel now {game.TravelPhase}); "
                    + $"a dialog {(hud.DialogOpen ? "opened" : "did not open")}, "
                    + $"a page {(hud.PageOpen ? "opened" : "did not open")}.");
                // A dialog must stay shut whatever the phase after the press.
                Check(!hud.DialogOpen, what + " pressed during the rise to the planet opens no dialog");
                // The page check applies only if the rise still lasts, since once it ends a page
                // may rightly open.
                if (game.TravelPhase == "LocalOut")
                {
                    Check(!hud.PageOpen, what + " pressed during the rise to the planet opens no page (page "
                        + (hud.PageName ?? "none") + ")");
                }
            }
        }
        // The sizes the dialogs are checked at: two devices of the launch's touch layout, or
        // the desktop sizes.
        private (string name, string device, int width, int height)[] DialogSizes() => playTouch
            ? (LaunchArguments.Value("-touchLayout") == "tablet" ? new[] { "ipad-mini-landscape", "ipad-pro-11-landscape" }
                : new[] { "iphone-xs-max-landscape", "iphone17-pro-max-landscape" })
                  .Select(d => (name: d, device: d, width: 0, height: 0)).ToArray()
            : DesktopDialogSizes;
        // The visits: each opens its dialog the way a player reaches it.
        private IEnumerator VisitHelp() => SurfacePress(HelpControl(), "Help");
        private IEnumerator VisitSettings() => SurfacePress(SettingsControl(), "Settings");
        private IEnumerator VisitMissions() => SurfacePress(MissionsControl(), "Missions");
        private IEnumerator VisitStatusColors() => FromSettings("settings-colors", "Plant status colors");
        private IEnumerator VisitCredits() => FromSettings("settings-open-credits", "Credits");
        // The shortcut sheet's key: Shift and the slash, the "?".
        private IEnumerator VisitShortcuts() => WithKey(InputKey.LeftShift, Press(InputKey.Slash));
        // On touch through the Menu page's row; on the desktop through the Dev bar's feedback button.
        private IEnumerator VisitFeedback() => playTouch ? FromMenuPage("menu-feedback", "Give feedback")
            : SurfacePress(Reachable(e => e is Button && e.ClassListContains("feedback-open")), "Give feedback");
        private IEnumerator VisitClearAll() => FromDevReset("clear-plants", "Clear all plants");
        private IEnumerator VisitResetMap() => FromDevReset("reset-map", "Reset map");
        private IEnumerator VisitClearGraph() => FromDevReset("clear-history", "Clear graph history");
        private IEnumerator VisitResetStepState() => FromDevReset("reset-new-player", "Reset new-player state");
        private IEnumerator VisitStartChoice()
        {
            bootstrap.Interface.OpenStartMapForTest();
            yield return Frames(4);
        }
        // A plant's info button, wherever a plant list shows one.
        private IEnumerator VisitPlantInfo() =>
            SurfacePress(Reachable(e => e is Button && e.ClassListContains("plant-info-button")), "the plant info page");

        // The site's dialogs, each with the visit that opens it.
        private List<(string name, Func<IEnumerator> visit)> SiteDialogs()
        {
            // On touch only three dialogs are visited, each by its own visit coroutine. The
            // desktop list adds the side-menu dialogs and the plant info page.
            if (playTouch) { return new() { ("Give feedback", VisitFeedback), ("Reset new-player state", VisitResetStepState), ("the start-map choice", VisitStartChoice) }; }
            return new()
            {
                ("Help", VisitHelp), ("Settings", VisitSettings), ("Plant status colors", VisitStatusColors), ("Credits", VisitCredits),
                ("Missions", VisitMissions), ("the shortcut sheet", VisitShortcuts), ("Give feedback", VisitFeedback),
                ("Clear all plants", VisitClearAll), ("Reset map", VisitResetMap), ("Clear graph history", VisitClearGraph),
                ("Reset new-player state", VisitResetStepState), ("the start-map choice", VisitStartChoice),
                ("the plant info page", VisitPlantInfo)
            };
        }
    }
}
