/*
 * Drives the touch interface through a fixed script of taps in one routine, checking after each
 * step that the interface state and the on-screen geometry match what the layout expects. Each
 * section taps a control through TapInterface or TapMenuRow, waits with Frames or WaitFor so UI
 * Toolkit can lay out and the hud can refresh, then reads hud properties and element worldBound
 * rectangles and records the result with Check. The sections run in order and share the hud, the
 * controller and some found elements; the Globe cell found in the mission section is used again to
 * place the capture panel. Values the test changes (world hour, day cycle, pinned wind, mission
 * chip override) are saved first and put back before the next section. Where Hud.Frame5 is set,
 * expected rectangles come from Frame5Layout; otherwise they come from neighbouring elements.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;
using Vector2 = UnityEngine.Vector2;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each yield returns a nested routine or a frame wait, so the steps are spread over many
        /// frames and every measurement follows a wait after the change it checks.
        /// </summary>
        private IEnumerator TouchPanelsTest()
        {
            var hud = bootstrap.Interface;
            var ctrl = bootstrap.Controller;
            // Starting from a reset capture state means the later capture panel and Hide UI checks
            // do not depend on what an earlier test left behind.
            hud.PhoneCaptureReset();                         // this save's capture state, whatever ran before
            hud.ForceRefresh();
            // Three frames give the refreshed interface time to lay out before any cell is looked
            // up or measured.
            yield return Frames(3);

            // the mission chip's switch: a tap turns the chip off or on, a second tap puts it back.
            var chipWas = hud.MissionChipOn;
            yield return TapInterface(FrameCell("frame-menu"), "Menu");
            yield return Frames(5);
            // With Hud.Frame5 set, Settings is opened as well, so the check that the chip switch
            // is absent also covers the Settings page.
            if (Hud.Frame5)
            {
                yield return TapMenuRow("menu-settings", "Settings");
                yield return Frames(5);
            }
            // newFrame keeps Hud.Frame5 for this section and the mission section, where it picks
            // the tracker cell over the mission chip cell.
            var newFrame = Hud.Frame5;
            if (newFrame) Check(FrameCell("menu-mission-chip") == null,
                    "the new frame has no chip switch: it has the mission box");
            else
            {
                yield return TapMenuRow("menu-mission-chip", "Show current mission");
                // Both the hud flag and the cell's "on" class must flip, so a switch that changes
                // state without redrawing fails. Example: chipWas true needs MissionChipOn false
                // and no "on" class.
                Check(hud.MissionChipOn != chipWas
                      && FrameCell("menu-mission-chip")?.ClassListContains("on") == !chipWas,
                        $"Show current mission switches the chip {(chipWas ? "off" : "on")}");
                // The second tap must bring the flag back to chipWas, so the test leaves the
                // player's setting as it was.
                yield return TapMenuRow("menu-mission-chip", "Show current mission again");
                Check(hud.MissionChipOn == chipWas,
                        "a second tap switches it back (the device keeps the player's setting)");
            }
            // Both the row name and any page label reading "Graphics panel" are searched, so
            // neither a menu row nor a page titled that way may exist here.
            Check(FrameCell("menu-graphics") == null
                  && Element(e => e.ClassListContains("fr-page-label") && e is Label ly
                                  && ly.text == "Graphics panel") == null,
                    "Menu and Settings have no Graphics panel switch");
            // Pages are closed directly, not by taps, so the Dev route below starts from the bare
            // field.
            hud.ClosePagesForTest();
            hud.ForceRefresh();
            yield return Frames(3);

            // Dev › Graphics: the slider sets the world's hour and reads it as a clock. The sun and the
            // wind are put back where the test found them.
            yield return OpenGraphicsPanelFromDev();
            Check(hud.GraphicsPanelShown, "Dev › Graphics › Time of day and weather shows the panel over the field");
            var graphicsPanel = Element(e => e.name == "frame-graphics");
            var bottomRows = Element(e => e.ClassListContains("fr-bottom"));
            var compass = Element(e => e.ClassListContains("fr-compass"));
            // The new frame's expected box is recomputed with the same layout function; the other
            // layout is judged against the bottom rows and the compass.
            if (Hud.Frame5)
            {
                // In the new frame the panel stands in the pouch list's box (Frame5Layout.PouchList).
                var panelScreen = hud.InterfaceRoot.worldBound;
                // The layout size is the simulated screen's width and height when
                // InterfaceLayout.Simulated is set, otherwise the root's measured size, and the
                // box is rebuilt from it with the same insets, corner radius and tablet flag.
                var sz = InterfaceLayout.Simulated is { } sim ? new Vector2(sim.Width, sim.Height) : panelScreen.size;
                var pouches = Frame5Layout.Rest(sz.x, sz.y,
                        InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale),
                        InterfaceLayout.Tablet, null, null, null, null,
                        hud.Frame5DogsShownForTest, hud.Frame5MapShownForTest);
                // listBox is relative to the root, so the root's top is subtracted from the
                // panel's bottom before comparing. Example: root top 20 and panel bottom 620 give
                // 600, which must be within ClickRiseRatio of listBox.yMax.
                var listBox = Frame5Layout.PouchList(pouches, InterfaceLayout.Tablet, false, null, null, float.NaN);
                // Passes when the compass is hidden on touch; otherwise the compass must exist and
                // not overlap the panel. A missing panel is compared as an empty Rect, and the
                // null test below fails it anyway.
                var compassClear = TouchHidden.Compass
                                   || (compass != null
                                       && !compass.worldBound.Overlaps(graphicsPanel?.worldBound ?? default(Rect)));
                Check(graphicsPanel != null && compassClear
                      && Mathf.Abs(graphicsPanel.worldBound.yMax - panelScreen.yMin - listBox.yMax) < ClickRiseRatio,
                        $"the panel stands in the pouch list's box, clear of the compass " +
                        $"(panel {graphicsPanel?.worldBound}, box {listBox}, compass {compass?.worldBound})");
            }
            else if (graphicsPanel != null && bottomRows != null && compass != null)
            {
                // The panel's bottom edge must meet the bottom rows' top edge within
                // ClickRiseRatio.
                Check(Mathf.Abs(graphicsPanel.worldBound.yMax - bottomRows.worldBound.yMin) < ClickRiseRatio,
                        $"the panel sits on the bottom rows (panel ends {graphicsPanel.worldBound.yMax:0.0}, rows start {bottomRows.worldBound.yMin:0.0})");
                // With FrameColumn set the compass only has to avoid overlapping the panel;
                // otherwise it must end above the panel's top, with one unit of slack.
                var beside = bootstrap.Interface.FrameColumn;
                Check(beside ? !compass.worldBound.Overlaps(graphicsPanel.worldBound)
                             : compass.worldBound.yMax <= graphicsPanel.worldBound.yMin + 1,
                        $"the compass stays clear of the panel ({(beside ? "beside it" : "above it")}; " +
                        $"compass {compass.worldBound}, panel {graphicsPanel.worldBound})");
            }
            else Check(false, "the Graphics panel, the bottom rows and the compass are present");
            // Hour, cycle and pinned wind are saved here and written back once the Graphics panel
            // is closed.
            var lighting = bootstrap.Lighting;
            var hourWas = lighting != null ? lighting.hour : FootstepsWalkSeconds;
            var cycleWas = lighting != null && lighting.advanceTime;
            var windWas = SiteWind.Pinned;
            // 18.75 hours is 18 h plus 0.75 × 60 = 45 min, so 18:45 reads as 6:45 PM on a 12-hour
            // clock.
            hud.TimeOfDaySlider.value = 18.75f;              // 6:45 PM
            yield return Frames(3);
            // Setting the hour must not change advanceTime; with no lighting object the check
            // passes.
            Check(lighting == null || (Mathf.Abs(lighting.hour - 18.75f) < 0.01f && lighting.advanceTime == cycleWas),
                    $"the time of day sets the hour and leaves the cycle (hour {lighting?.hour:0.00}, cycle {(lighting != null && lighting.advanceTime ? "runs" : "pinned")})");
            Check(hud.TimeOfDayText == "6:45 PM", $"the time reads as a clock ({hud.TimeOfDayText})");
            // the freeze switch: on after the time was set, a tap lets the day run on, a second freezes it again.
            var freeze = FrameCell("frame-freeze-cycle");
            hud.ForceRefresh();
            yield return Frames(2);
            Check(freeze != null && freeze.ClassListContains("on") && graphicsPanel != null
                  && graphicsPanel.Contains(freeze),
                    $"the Graphics panel has \"Freeze day/night cycle\", still on after the time was set ({(freeze == null ? "missing" : freeze.ClassListContains("on") ? "on" : "off")})");
            lighting?.FollowWorldHour();
            // The check after the tap compares against Seasons.Hour, so a live calendar is
            // required here first.
            Check(lighting == null || lighting.Seasons is { Live: true },
                    "the world has a live calendar, or the switch's next check shows nothing");
            yield return TapInterface(freeze, "Freeze day/night cycle");     // off: the clock runs on from the hour on screen
            hud.ForceRefresh();
            yield return Frames(3);
            // The hour must stay within 0.1 of 18.75 and not jump to the world's hour; the
            // tolerance is looser than above because the clock is running over these frames.
            Check(lighting == null || Mathf.Abs(lighting.hour - 18.75f) < 0.1f,
                    $"the switch off runs on from the hour on screen, not the world's ({lighting?.hour:0.00} h, world {lighting?.Seasons?.Hour:0.00} h)");
            // The cell is found again by name, so the check reads whatever element the refresh
            // left in the frame.
            Check(lighting == null || (lighting.advanceTime && FrameCell("frame-freeze-cycle") is { } runOn
                  && !runOn.ClassListContains("on")),
                    $"a tap on the switch lets the day run on (cycle {(lighting != null && lighting.advanceTime ? "runs" : "frozen")})");
            yield return TapInterface(FrameCell("frame-freeze-cycle"), "Freeze day/night cycle again");
            hud.ForceRefresh();
            yield return Frames(3);
            // After the second tap advanceTime must be false and the refound cell must carry "on"
            // again.
            Check(lighting == null || (!lighting.advanceTime && FrameCell("frame-freeze-cycle") is { } froze
                  && froze.ClassListContains("on")),
                    $"a second tap freezes it again (cycle {(lighting != null && lighting.advanceTime ? "runs" : "frozen")})");
            // Pinning the wind at 0.9 must turn off "Wind follows the weather"; the pinned value
            // is checked within 0.03 and the text must read "Light".
            hud.WindSlider.value = 0.9f;
            hud.ForceRefresh();                              // the slider row's "Wind follows the weather" label
            yield return Frames(3);
            var follows = FrameCell("frame-wind-follows");
            Check(SiteWind.Pinned.HasValue && Mathf.Abs(SiteWind.Pinned.Value - 0.9f) < 0.03f
                  && follows != null && !follows.ClassListContains("on"),
                    $"the wind slider pins the wind and turns \"Wind follows the weather\" off (pinned {SiteWind.Pinned})");
            Check(hud.WindText == "Light", $"the wind reads as a word ({hud.WindText})");
            // the switch may sit below the scroll's end: it is brought into view before the tap.
            var followsPage = follows?.GetFirstAncestorOfType<ScrollView>();
            if (followsPage != null) { ScrollFullyTo(followsPage, follows); yield return Frames(3); }
            yield return TapInterface(follows, "Wind follows the weather");   // on: the weather moves the wind again
            // The scroll is put back at the top after the tap, so the page is not left scrolled
            // for later steps.
            if (followsPage != null) { followsPage.scrollOffset = Vector2.zero; }
            hud.ForceRefresh();
            yield return Frames(3);
            // Tapping the follow switch must clear the pinned value entirely, not just change it.
            Check(!SiteWind.Pinned.HasValue
                  && FrameCell("frame-wind-follows") is { } live && live.ClassListContains("on"),
                    "the switch lets the weather move the wind again");
            // Neither the name nor the class may match anywhere in the interface.
            Check(Element(e => e.name == "frame-style" || e.ClassListContains("fr-style-row")) == null,
                    "the Graphics panel has no art style row");
            yield return TapInterface(FrameCell("frame-graphics-close"), "× on the Graphics panel");
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.GraphicsPanelShown, "× closes the Graphics panel");
            // Hour and cycle are restored and applied only when lighting exists; the wind is
            // restored either way.
            if (lighting != null) { lighting.hour = hourWas; lighting.advanceTime = cycleWas; lighting.Apply(); }
            SiteWind.Pinned = windWas;

            // the mission chip (the switch goes back to the player's setting at the end).
            hud.SetMissionChipForTest(true);
            hud.ForceRefresh();
            yield return Frames(5);
            // In the new frame the tracker cell plays the chip's part, and it is the one tapped
            // below.
            var frameChip = FrameCell(newFrame ? "frame-tracker" : "frame-mission");
            var frameGlobe = FrameCell("frame-globe");
            if (newFrame)
                Check(!hud.MissionChipShown && hud.Frame5TrackerShown && frameChip != null,
                        "the new frame shows the mission box and no chip");
            else
                Check(hud.MissionChipShown && frameChip != null
                      && frameChip.Q<Label>(className: "fr-mission-title") is { text: { Length: > 0 } },
                        "the chip shows the current mission's title");
            // The placement checks run only outside the new frame, and only when the chip and
            // Globe cells were found.
            if (frameChip != null && frameGlobe != null && !newFrame)
            {
                var columnOpen = hud.FrameColumn;
                var menu = FrameCell("frame-menu");
                if (Hud.Frame5)
                {
                    // the chip fills the free column of the button row (Frame5Layout.ChipColumn)
                    var chipRoot = hud.InterfaceRoot.worldBound;
                    var s = InterfaceLayout.Simulated is { } sim ? new Vector2(sim.Width, sim.Height) : chipRoot.size;
                    // ChipColumn is relative to the root, so chipRoot.xMin and yMin are added;
                    // sides get 0.5 units of slack and the top gets ClickRiseRatio.
                    var column = Frame5Layout.ChipColumn(Frame5Layout.Rest(s.x, s.y,
                            InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale),
                            InterfaceLayout.Tablet, null, null, null, null,
                            hud.Frame5DogsShownForTest, hud.Frame5MapShownForTest),
                            InterfaceLayout.Tablet);
                    Check(frameChip.worldBound.xMin >= chipRoot.xMin + column.xMin - 0.5f
                          && frameChip.worldBound.xMax <= chipRoot.xMin + column.xMax + 0.5f
                          && frameChip.worldBound.yMin >= chipRoot.yMin + column.yMin - ClickRiseRatio,
                            $"the chip stands in the free middle of the button row ({frameChip.worldBound}, the column {column})");
                }
                // The action column is looked up only while FrameColumn is open; otherwise rail
                // stays null.
                var rail = columnOpen ? Element(e => e.ClassListContains("fr-rail")) : null;
                // the start edge is Menu's right edge, or the action column's left edge when that is nearer
                var startEdge = menu != null
                        ? Mathf.Min(menu.worldBound.xMax, rail != null ? rail.worldBound.xMin : float.MaxValue)
                        : 0f;
                // With Hud.Frame5 set the placement passes here, since the column check above
                // covers that layout.
                Check(Hud.Frame5
                      || (frameChip.worldBound.yMin >= frameGlobe.worldBound.yMax - ClickRiseRatio
                          && frameChip.worldBound.xMin >= frameGlobe.worldBound.xMin - 0.5f
                          && menu != null && frameChip.worldBound.xMax <= startEdge + 0.5f),
                        $"the chip hangs below the top row, from Globe's left edge to "
                        + $"{(columnOpen ? "the action column" : "Menu's right edge")} at most "
                        + $"({frameChip.worldBound.xMin:0}–{frameChip.worldBound.xMax:0}, top {frameChip.worldBound.yMin:0}; "
                        + $"Globe {frameGlobe.worldBound.xMin:0}–{frameGlobe.worldBound.xMax:0}, "
                        + $"bottom {frameGlobe.worldBound.yMax:0}; right edge {startEdge:0})");
                var done = ctrl.MissionStep();
                var total = GameText.Missions.Length;
                // Example: 3 of 12 missions done gives 0.25; a step of 14 is clamped to 12 and
                // gives 1.0; with no missions the fraction is 0 and no division by zero happens.
                var expect = total > 0 ? Mathf.Clamp(done, 0, total) / (float)total : 0f;
                Check(Mathf.Abs(hud.MissionLineFraction - expect) < 0.02f,
                        $"the gold line shows the missions done ({hud.MissionLineFraction:0.00} of the chip; {done} of {total})");
            }
            // A folded mission box is opened through its Mission bar first; the last argument
            // hands TapInterface a condition on the detail being shown.
            if (Hud.Frame5 && hud.Frame5MissionFoldedForTest)
            {
                // a folded box is unfolded through the Mission bar first
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the Mission bar", false, false, null,
                        () => !hud.Frame5MissionFoldedForTest);
                // Waits up to three seconds for the fold animation to end and the tracker to hide
                // before the chip is tapped.
                yield return WaitFor(() => !hud.Frame5AccordionDueForTest && !hud.Frame5TrackerShown, 3f);
                yield return Frames(5);
            }
            // The same tap is expected to open the Missions page whether frameChip is the chip or
            // the tracker.
            yield return TapInterface(frameChip, "the mission chip");
            yield return Frames(5);
            Check(hud.PageName == "missions", $"a tap on the chip opens the Missions page ({hud.PageName})");
            hud.ClosePagesForTest();
            yield return Frames(3);
            // the pop-up: a new mission comes up in the chip's place, and Missions opens the page like the
            // chip does; × puts the chip back. The test forgets what the player has seen to show it.
            hud.ForgetMissionSeenForTest();
            yield return Frames(5);
            Check(hud.NewMissionShown && !hud.MissionChipShown, "a new mission shows the pop-up in the chip's place");
            yield return TapInterface(FrameCell("frame-mission-open"), "Missions on the pop-up");
            yield return Frames(5);
            Check(!hud.NewMissionShown && hud.PageName == "missions",
                    $"Missions closes the pop-up and opens the Missions page ({hud.PageName})");
            hud.ClosePagesForTest();
            // a plot and the Plant display, then the pop-up: the two must not overlap.
            var tapPlot = bootstrap.Site.ProjectCells.FirstOrDefault();
            if (tapPlot != null)
                ctrl.ApplySelection(new[] { tapPlot.index }, SiteController.SelectOp.Replace, true);
            // The mission is marked unseen again because the earlier Missions tap closed the first
            // pop-up.
            hud.ForgetMissionSeenForTest();
            yield return Frames(8);                          // the display follows a frame behind the selection
            hud.ForceRefresh();
            yield return Frames(5);
            var popUp = Element(e => e.name == "frame-mission-new");
            var display = Element(e => e.name == "frame-plant-display");
            // Two arrangements pass, with 0.5 units of slack: the display wholly below the pop-up
            // or wholly to its right. Above or to the left fails.
            Check(popUp != null && display != null
                  && (display.worldBound.yMin >= popUp.worldBound.yMax - 0.5f
                      || display.worldBound.xMin >= popUp.worldBound.xMax - 0.5f),
                    $"the pop-up and the Plant display do not overlap (pop-up {popUp?.worldBound}, display {display?.worldBound})");
            yield return TapInterface(FrameCell("frame-mission-close"), "× on the pop-up");
            // Deselecting after closing the pop-up clears the plot, so the chip or tracker check
            // sees the plain frame.
            ctrl.Deselect();
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.NewMissionShown && (newFrame ? hud.Frame5TrackerShown : hud.MissionChipShown),
                    "× closes the pop-up and the chip shows again");
            // Null hands the chip back to the player's setting.
            hud.SetMissionChipForTest(null);

            // the capture panel (turned on from the Dev page, × turns it off). If this build has no Dev
            // row the test turns it on itself.
            yield return TapInterface(FrameCell("frame-menu"), "Menu");
            yield return Frames(5);
            var dev = FrameCell("menu-dev");
            if (dev != null)
            {
                yield return TapMenuRow(dev, "Dev");
                Check(hud.PageName == "dev", $"Dev opens the Dev page ({hud.PageName})");
                yield return Frames(5);
                // Runs while the Dev page is open, before the capture row is tapped.
                yield return AddSeedsCloses();
                yield return TapMenuRow("dev-capture-panel", "Screenshot and recording panel");
            }
            else
            {
                Debug.Log("SelfTest: this build has no Dev row; the test turns the capture panel on.");
                hud.SetCapturePanel(true);
            }
            // Pages are closed so the capture panel is measured over the field, not under a page.
            hud.ClosePagesForTest();
            hud.ForceRefresh();
            yield return Frames(5);
            var panel = Element(e => e.name == "frame-capture");
            var root = hud.InterfaceRoot.worldBound;
            // the new frame: the panel hangs under the pill; otherwise under Globe
            var rootSize = InterfaceLayout.Simulated is { } simulated
                    ? new Vector2(simulated.Width, simulated.Height) : root.size;
            // rest maps names to rectangles relative to the root; "pill" gives the top edge and
            // "inset" the left edge, each offset by the root's position.
            var rest = Hud.Frame5 ? Frame5Layout.Rest(rootSize.x, rootSize.y,
                    InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale),
                    InterfaceLayout.Tablet, null, null, null, null,
                    hud.Frame5DogsShownForTest, hud.Frame5MapShownForTest) : null;
            // Outside the new frame both edges come from the Globe cell found in the mission
            // section; with no Globe they fall back to 0 and the check fails.
            var contentTop = rest != null ? root.yMin + rest["pill"].yMax
                : frameGlobe != null ? frameGlobe.worldBound.yMax : 0f;
            var leftEdge = rest != null ? root.xMin + rest["inset"].x
                : frameGlobe != null ? frameGlobe.worldBound.xMin : 0f;
            // The left padding is added so the start of the cells, not the panel's border, is
            // compared with the edge, within one unit.
            var panelLeft = panel != null ? panel.worldBound.xMin + panel.resolvedStyle.paddingLeft : 0f;
            Check(hud.CapturePanelShown && panel != null && (rest != null || frameGlobe != null)
                  && Mathf.Abs(panel.worldBound.yMin - contentTop) < ClickRiseRatio
                  && Mathf.Abs(panelLeft - leftEdge) < 1f,
                    $"the capture panel hangs under {(Hud.Frame5 ? "the pill" : "Globe")} " +
                    $"(panel {panel?.worldBound}, its cells from x {panelLeft:0.0}; from {leftEdge:0.0}, {contentTop:0.0})");
            // The Menu cell in the new frame, Globe otherwise; its visibility is what shows
            // whether the frame is hidden.
            var menuHalf = Hud.Frame5 ? FrameCell("frame-menu") : frameGlobe;
            var fps = Element(e => e.name == "frame-fps") as Label;
            Check(fps != null && fps.text.EndsWith(" fps"), "the frame rate shows over the field");
            var frameRecord = FrameCell("frame-record");
            Check(frameRecord?.Q<Label>(className: "fr-capture-label")?.text == "Record", "the panel has Record");
            // The screenshot: the send dialog opens with the picture; closing it sends nothing.
            var reportBefore = hud.LastReportId;
            yield return TapInterface(FrameCell("frame-screenshot"), "Screenshot");
            // Waits up to ten seconds, since the dialog opens only once the picture exists.
            yield return WaitFor(() => hud.ReportDialogOpen, 10f);
            Check(hud.ReportDialogOpen
                  && Element(e => e.name == "report-picture") is { } shotPicture
                  && shotPicture.resolvedStyle.backgroundImage.texture != null,
                    "Screenshot opens the send dialog with its picture");
            // the dialog's own cancel button; the shared close is the fallback.
            VisualElement cancelReport = Element(e => e is Button && e.ClassListContains("report-cancel"))
                                         ?? Element(e => e.name == "dialog-close");
            yield return TapInterface(cancelReport, "close in the send dialog");
            yield return Frames(5);
            Check(!hud.ReportDialogOpen && hud.LastReportId == reportBefore,
                    "closing the send dialog sends nothing");
            yield return TapInterface(FrameCell("frame-hide-ui"), "Hide UI");
            // Ten frames are allowed for the frame to hide before its visibility is read.
            yield return Frames(10);
            Check(hud.InterfaceHiddenForCapture && menuHalf?.resolvedStyle.visibility == Visibility.Hidden
                  && FrameCell("frame-show-ui") != null,
                    "Hide UI leaves the field and the Show UI button");
            if (Hud.Frame5 && FrameCell("frame-show-ui") is { } showUiCell && menuHalf != null)
            {
                // while hidden, Show UI stands where the pill's Menu half stood, the same size
                var showBound = showUiCell.worldBound;
                var pouchBound = menuHalf.worldBound;
                // Frame5EdgeSlack is the tolerance for all four measures: left, top, width and
                // height.
                var slack = Frame5EdgeSlack();
                Check(Mathf.Abs(showBound.xMin - pouchBound.xMin) <= slack
                      && Mathf.Abs(showBound.yMin - pouchBound.yMin) <= slack
                      && Mathf.Abs(showBound.width - pouchBound.width) <= slack
                      && Mathf.Abs(showBound.height - pouchBound.height) <= slack,
                        $"Show UI stands where the pill's Menu half stands (Show UI {showBound.xMin:0.#}, "
                        + $"{showBound.yMin:0.#}, {showBound.width:0.#} by {showBound.height:0.#}; "
                        + $"Menu {pouchBound.xMin:0.#}, {pouchBound.yMin:0.#}, {pouchBound.width:0.#} by {pouchBound.height:0.#})");
            }
            yield return TapInterface(FrameCell("frame-show-ui"), "Show UI");
            yield return Frames(5);
            // After Show UI the Menu half must be visible again and the Show UI cell must be gone.
            Check(!hud.InterfaceHiddenForCapture && menuHalf?.resolvedStyle.visibility == Visibility.Visible
                  && FrameCell("frame-show-ui") == null,
                    "Show UI brings the frame back");
            yield return TapInterface(FrameCell("frame-capture-close"), "× on the capture panel");
            hud.ForceRefresh();
            yield return Frames(3);
            Check(!hud.CapturePanelShown, "× hides the capture panel");
            // Menu is opened again so the feedback row can be tapped.
            yield return TapInterface(FrameCell("frame-menu"), "Menu");
            yield return Frames(5);

            // Feedback: the panel attaches a screenshot of the field, the attached picture's tile
            // leaves through its ×, the two text fields draw at their touch size, and the panel's
            // Submit and Close stand on the screen.
            var fbRow = FrameCell("menu-feedback");
            // Saved so that a path left from an earlier capture cannot satisfy the new-shot check.
            var shotBefore = hud.LastFeedbackShot;
            yield return TapMenuRow(fbRow, "Give feedback");
            yield return Frames(5);
            Check(hud.FeedbackOpen, "Menu › Give feedback opens the feedback dialog");
            yield return Snapshot("touch-feedback-" + (TabletLayoutNow ? "tablet" : "phone"));
            // Waits up to ten seconds for the pending capture to finish before its path is read.
            yield return WaitFor(() => !hud.FeedbackShotPendingForTest, 10f);
            var shotPath = hud.LastFeedbackShot;
            Check(shotPath != shotBefore && hud.FeedbackAttachments.Contains(shotPath) && File.Exists(shotPath),
                    $"Give feedback attaches a screenshot of the game ({shotPath})");
            Check(!hud.FeedbackShotHadPage, "the screenshot shows the field, not the Menu page");
            if (shotPath != null && File.Exists(shotPath))
            {
                // the file is the whole screen's size, and the pixels are the game's, not one flat colour
                var shot = new Texture2D(2, 2);
                var loaded = ImageConversion.LoadImage(shot, File.ReadAllBytes(shotPath));
                Check(loaded && shot.width == Screen.width && shot.height == Screen.height,
                        $"the screenshot is the whole screen ({shot.width}×{shot.height}, screen {Screen.width}×{Screen.height})");
                // The colour check runs only outside batch mode and only when the file decoded.
                if (!Application.isBatchMode && loaded)
                {
                    var pixels = shot.GetPixels32();
                    var shades = new HashSet<int>();
                    // Every 97th pixel is sampled until 64 distinct colours are seen, and 32 are
                    // needed to pass. Example: a 1920×1080 screen has 2,073,600 pixels, about
                    // 21,378 samples at most.
                    for (var i = 0; i < pixels.Length && shades.Count < 64; i += 97)
                        shades.Add((pixels[i].r << 16) | (pixels[i].g << 8) | pixels[i].b);
                    Check(shades.Count >= 32, $"the screenshot shows the game, not one flat colour ({shades.Count} colours sampled)");
                }
                // The decoded texture is destroyed once measured, whatever the checks found.
                Destroy(shot);
            }
            var tile = Element(e => e.name == "feedback-tile");
            var thumb = tile?.Q(className: "feedback-thumb");
            Check(thumb?.resolvedStyle.backgroundImage.texture != null, "its tile shows a thumbnail");
            var include = Element(e => e is Button && e.ClassListContains("feedback-include"));
            // Passes when the Include images button is absent or not displayed.
            Check(include == null || !Displayed(include), "Include images… is not offered on touch layouts (no file chooser)");
            var removeShot = tile?.Q<Button>(className: "feedback-remove");
            // The first ScrollView found holds the remove button; the next one out, searched from
            // its parent, is the page scroll that is moved to show the tile.
            var tileScroller = removeShot?.GetFirstAncestorOfType<ScrollView>()?.parent
                                          ?.GetFirstAncestorOfType<ScrollView>();
            if (tileScroller != null)
            {
                tileScroller.ScrollTo(tile);
                yield return Frames(3);
            }
            yield return Snapshot("touch-feedback-tile-" + (TabletLayoutNow ? "tablet" : "phone"));
            // Without a remove button no tap is made, and the following check still requires the
            // path to be gone.
            if (removeShot != null)
                yield return TapInterface(removeShot, "× on the screenshot");
            yield return Frames(3);
            Check(!hud.FeedbackAttachments.Contains(shotPath), "× removes the screenshot");
            // Both fields must be at least 30 units tall.
            Check(hud.FeedbackNameField is { worldBound: { height: >= 30f } }
                  && hud.FeedbackEmailField is { worldBound: { height: >= 30f } },
                    $"Name and Email show their boxes (heights {hud.FeedbackNameField?.worldBound.height}, {hud.FeedbackEmailField?.worldBound.height})");
            var closeBtn = Element(e => e.name == "feedback-close");
            var submitBtn = Element(e => e is Button && e.ClassListContains("feedback-submit"));
            // Both buttons' bottoms must lie within one unit of the root's bottom edge.
            var screen = hud.InterfaceRoot.worldBound;
            Check(closeBtn != null && submitBtn != null
                  && closeBtn.worldBound.yMax <= screen.yMax + 1 && submitBtn.worldBound.yMax <= screen.yMax + 1,
                    $"Close and Submit are on the screen (Close {closeBtn?.worldBound}, Submit {submitBtn?.worldBound}, screen {screen})");
            if (closeBtn != null)
                yield return TapInterface(closeBtn, "Close in Feedback");
            yield return Frames(3);
            Check(!hud.FeedbackOpen, "Close closes the feedback dialog");
            // Dialogs are closed directly, so none stays open after the test.
            hud.CloseDialogsForTest();
        }
    }
}
