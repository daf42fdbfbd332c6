/*
 * Drives a scripted touch run over the new frame and records each outcome through Check and named
 * snapshots; a failed Check is recorded and the run goes on, while a missing frame, world or
 * economy ends it early. Frame5Test first turns god progression off, waits for a world snapshot
 * and an economy world, opens the machine gates and, if asked, seeds species. Only then does it
 * run layout checks and simulated taps and holds on the Mission bar, the brush disc and its size
 * menu, the compost arrow, and Assign with its pouch list. The original god flag is restored on
 * every exit path. Frame5Unfolded is a standalone helper that waits for a list's scale to reach 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Frame 5's new layout (tf-cr48n): the run builds the new frame unless -touchFrame v4,
        /// and its Mission bar, Add hexes, compost arrow and pouch list answer touches.
        /// </summary>
        private IEnumerator Frame5Test()
        {
            var hud = bootstrap.Interface;
            // Check only records the result, so the next line is what stops the coroutine, since
            // every later step reads the new frame's elements.
            Check(Hud.Frame5, "the run builds the new frame: it needs -touchLayout phone or tablet, without -touchFrame v4");
            if (!Hud.Frame5) yield break;
            // The starting god flag is kept so each exit below, early or final, can switch it back
            // on.
            bool god = ProgressionState.Current.God;
            if (god) ProgressionState.SetGod(false);
            yield return TouchLayoutForTutorials();
            // The deadline uses real time, so a changed timeScale does not stretch it; the loop
            // yields one frame per pass until the world arrives or the deadline passes.
            float worldDeadline = Time.realtimeSinceStartup + LevelColourPlantElevation;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < worldDeadline) yield return null;
            Check(bootstrap.View?.World != null, "world snapshot received");
            // Leaving here without a world still restores the god flag first, as the economy exit
            // below does.
            if (bootstrap.View?.World == null) { if (god) ProgressionState.SetGod(true); yield break; }
            yield return WaitFor(() => GameplayConfig.God(World), 15f);
            Check(!GameplayConfig.God(World), "the world plays the economy (start the authority with dev-authority.mjs start --features progression)");
            if (GameplayConfig.God(World)) { if (god) ProgressionState.SetGod(true); yield break; }
            // Thirty frames pass before the switch classes are read, so they are read from a
            // settled frame.
            yield return Frames(30);
            // without the machines the compost and wood switches are locked
            if (!MachineGatesOpen())
            {
                // With ?. and == true, a missing switch counts as a failed check instead of
                // throwing.
                Check(hud.Frame5CompostSwitchForTest?.ClassListContains("fr5-disc-off") == true
                    && hud.Frame5WoodSwitchForTest?.ClassListContains("fr5-disc-off") == true,
                    "without Compost Heap and Wood Chipper the compost and wood switches look locked");
            }
            // The gates open only after the locked look has been checked, because that check means
            // something only while they are shut.
            yield return OpenMachineGates();
            // Add hexes waits for the queue
            yield return CheckAddHexesWaitsForQueue(() => hud.Frame5AssignForTest);
            // -frame5Seeds seeds the first species of the catalog
            string seedArg = LaunchArguments.Value("-frame5Seeds");
            if (seedArg is not null)
            {
                // If the argument is not a number, the check fails and seedCount stays 0, so
                // Take(0) yields nothing and the wait and check below pass at once on the empty
                // list.
                Check(int.TryParse(seedArg, out int seedCount) && seedCount > 0, $"-frame5Seeds takes a number of species, not {seedArg}");
                var controller = bootstrap.Controller;
                // A count above the catalog's size simply takes every species.
                var wanted = controller.Catalog.Species.Take(seedCount).ToList();
                foreach (var entry in wanted)
                    controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = entry.id, ["amount"] = 8 });
                // Polls for up to 10 s until every wanted species has an allotment.
                yield return WaitFor(() => wanted.All(entry => Torlavex.Presentation.SiteViewModel.Build(controller).Pouch.Any(slot => slot.Species == entry.id)), 10f);
                Check(wanted.All(entry => Torlavex.Presentation.SiteViewModel.Build(controller).Pouch.Any(slot => slot.Species == entry.id)), $"-frame5Seeds gave seeds of all {wanted.Count} species");
            }
            // Capture is reset and the HUD is forced to refresh, so the box, corner and edge
            // checks below read a fresh arrangement rather than one left from earlier steps.
            hud.PhoneCaptureReset();
            hud.ForceRefresh();
            yield return Frames(HudJobsStopAsksAbove);
            CheckFrame5Boxes("rest");
            CheckFrame5Corners();
            CheckFrame5Hidden("rest");
            yield return CheckRoundCorners("frame5 rest");
            CheckEdges("the new frame at rest");
            // The strip is checked only when both the top bar and compost are visible, since it
            // depends on both.
            if (!TouchHidden.TopBar && !TouchHidden.Compost)
                CheckFrame5Strip();
            yield return Frame5Snapshot("frame5-rest");
            yield return CheckFrame5Verbs();
            if (hud.Frame5TrackerShown)
            {
                // a closed Mission section is opened first; then a tap on its bar closes it to
                // the bar alone (tf-eq9gx), and another tap opens it again
                if (hud.Frame5MissionFoldedForTest)
                {
                    // This extra tap only opens a folded section, so the fold test below always
                    // starts from the open state.
                    yield return TapInterface(hud.Frame5TrackerFoldForTest, "the closed Mission bar, first", false, true, null, () => !hud.Frame5MissionFoldedForTest);
                    yield return Frames(HudJobsStopAsksAbove);
                }
                // The arrangement count is taken before the tap; an unchanged count afterward
                // shows the fold placed only the accordion, not the whole frame.
                int arrangements = hud.ArrangementsForTest;
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the Mission bar", false, true, null, () => hud.Frame5MissionFoldedForTest);
                yield return WaitFor(() => hud.Frame5MissionFoldedForTest, 3f);
                yield return Frames(HudJobsStopAsksAbove);
                Check(hud.Frame5MissionFoldedForTest, "a tap on the Mission bar closes the section to its bar");
                Check(hud.ArrangementsForTest == arrangements,
                    $"a tap on the Mission bar places the accordion alone, not the whole frame ({hud.ArrangementsForTest - arrangements} arrangements; tf-eq9gx)");
                var bar = hud.Frame5TrackerFoldForTest.worldBound;
                float barLine = Frame5Layout.BoxLine(InterfaceLayout.Tablet);
                // Slack is one device pixel in points plus half a point: at 2 pixels per point
                // that is 0.5 + 0.5 = 1 pt. A missing panel counts as 1, giving 1.5 pt, and Max
                // stops a division by zero.
                float slack = 1f / Mathf.Max(0.01f, hud.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
                var tracker = hud.InterfaceRoot.Q("frame-tracker").worldBound;
                Check(Mathf.Abs(tracker.height - barLine) <= slack && Mathf.Abs(bar.height - barLine) <= slack,
                    $"closed, the Mission section is its bar alone, one bar tall, {barLine} pt ({hud.InterfaceRoot.Q("frame-tracker").worldBound}, the bar {bar})");
                yield return Frame5Snapshot("frame5-mission-folded");
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the closed Mission bar", false, true, null, () => !hud.Frame5MissionFoldedForTest);
                yield return WaitFor(() => !hud.Frame5MissionFoldedForTest, 3f);
                yield return Frames(HudJobsStopAsksAbove);
                // Besides opening the section, the tap must not move the page to missions.
                Check(!hud.Frame5MissionFoldedForTest && hud.PageName != "missions", "a tap on the closed bar opens the Mission section, not Missions");
            }
            CheckFrame5Boxes("rest");
            yield return CheckFrame5Tracker();
            yield return CheckFrame5Row();
            // Add hexes turns on and off by tap, its hex filling and emptying
            var brush = hud.InterfaceRoot.Q<RoundButton>("frame-brush");
            var brushIcon = brush?.Q<BrushHexIcon>();
            // The brush is pressed only when its centre lies inside the root panel, because a tap
            // outside the panel cannot land.
            if (hud.InterfaceRoot.worldBound.Contains(brush.worldBound.center))
            {
                yield return TapInterface(brush, "Add hexes");
                yield return Frames(6);
                // An empty size string is how the disc shows the one-hex size.
                Check(bootstrap.Controller.BrushSelect && brushIcon?.Filled == true && hud.Frame5BrushSizeForTest == "",
                    $"a tap on Add hexes turns it on: its hex fills, and the disc shows no number at one hex (on {bootstrap.Controller.BrushSelect}, filled {brushIcon?.Filled}, number \"{hud.Frame5BrushSizeForTest}\")");
                // the hold menu offers 7 hexes only where more than one brush size is open
                yield return HoldInterface(brush, "Add hexes", () => Element(e => e is Button && e.name.StartsWith("brush-")) is not null);
                var sevenButton = Element(e => e is Button && e.name == "brush-7");
                // With one open size or fewer, the menu is closed and SetTouchBrush(1) is called,
                // yet the size is still expected to stay 0 with no number on the disc.
                if (bootstrap.Controller.BrushSizesOpen <= 1)
                {
                    hud.CloseMenusForTest();
                    bootstrap.Controller.SetTouchBrush(1);
                    yield return Frames(6);
                    Check(sevenButton is null && bootstrap.Controller.BrushSize == 0 && hud.Frame5BrushSizeForTest == "",
                        $"with a queue of {bootstrap.Controller.QueueLimit} hexes the hold menu offers no 7, and the disc stays at one hex (menu {sevenButton is not null}, size {bootstrap.Controller.BrushSize}, number \"{hud.Frame5BrushSizeForTest}\")");
                }
                else
                {
                    if (sevenButton is not null)
                        yield return TapInterface(sevenButton, "7 hexes", false, false);
                    else
                    {
                        hud.CloseMenusForTest();
                        bootstrap.Controller.SetTouchBrush(1);
                    }
                    yield return Frames(6);
                    Check(sevenButton is not null && hud.Frame5BrushSizeForTest == "7",
                        $"7 hexes in its hold menu puts 7 on the disc (menu {sevenButton is not null}, number \"{hud.Frame5BrushSizeForTest}\")");
                    // the number stands on the disc (tf-2ztkr): its glyphs sit inside the circle
                    var sizeGlyph = brush.Q<Label>(null, "fr5-brush-size").worldBound;
                    var disc = brush.worldBound;
                    var centre = disc.center;
                    // Rim is the disc's radius plus half a point. For a 44 pt disc that is 22.5,
                    // so a corner offset (15, 15) gives 450 ≤ 506.25 and passes; squared distances
                    // avoid a square root.
                    float rim = disc.width / 2f + 0.5f;
                    Check(new[] { sizeGlyph.min, sizeGlyph.max, new Vector2(sizeGlyph.xMin, sizeGlyph.yMax), new Vector2(sizeGlyph.xMax, sizeGlyph.yMin) }
                        .All(corner => (corner - centre).sqrMagnitude <= rim * rim),
                        $"Add hexes' number stands inside its disc ({sizeGlyph}, the disc {brush.worldBound})");
                }
                yield return Frame5Snapshot("frame5-brush-on");
                yield return TapInterface(brush, "Add hexes");
                yield return Frames(6);
                Check(!bootstrap.Controller.BrushSelect && brushIcon?.Filled == false && hud.Frame5BrushSizeForTest == "",
                    $"a tap on the lit disc turns Add hexes off: its hex is an outline, and the number goes (on {bootstrap.Controller.BrushSelect}, filled {brushIcon?.Filled}, number \"{hud.Frame5BrushSizeForTest}\")");
            }
            else
                UnityEngine.Debug.Log("SelfTest: Add hexes stands outside this batch panel, so this run does not press it. WINDOWED=1 does.");
            // Size 0 is set and the brush stopped whether or not the brush branch ran, so later
            // steps start with no brush.
            bootstrap.Controller.SetTouchBrush(0);
            bootstrap.Controller.StopBrush();
            // the compost arrow's plate below the strip takes a tap, which turns the bin,
            // and a second tap turns it back
            if (!TouchHidden.Compost && !TouchHidden.TopBar)
            {
                var binButton = hud.Frame5BinForTest;
                // The tap point is 3 pt above the arrow's bottom edge at its horizontal centre,
                // the part of the plate that should hang below the strip.
                var binPoint = new Vector2(binButton.worldBound.center.x, binButton.worldBound.yMax - 3f);
                Check(binPoint.y > hud.Frame5StripForTest.worldBound.yMax && binButton.ContainsPoint(binButton.WorldToLocal(binPoint)),
                    "the compost arrow's plate hangs below the strip and takes a touch there");
                // The state is kept so both taps are judged against the start; the second tap only
                // waits for the old state to return and records no check.
                bool binWas = bootstrap.Controller.CompostOn;
                yield return TapInterface(binButton, "the compost arrow, below the strip", panelPoint: binPoint);
                yield return WaitFor(() => bootstrap.Controller.CompostOn != binWas, 5f);
                Check(bootstrap.Controller.CompostOn != binWas, "a tap there turns the compost bin");
                yield return TapInterface(binButton, "the compost arrow again");
                yield return WaitFor(() => bootstrap.Controller.CompostOn == binWas, 5f);
            }
            // Assign opens the pouch list and the Close tab closes it; Assign and Brush hide
            // while the list shows
            var assign = hud.Frame5AssignForTest;
            CheckFrame5PouchStrip("rest", slots: 5);
            yield return TapInterface(assign, "Assign");
            // Assign must hide first, then six frames pass before the list itself is awaited.
            yield return WaitFor(() => !PlayerSelfTest.Frame5Shows(assign), 3f);
            yield return Frames(6);
            yield return WaitFor(() => hud.PouchListShown, 2f);
            Check(hud.PouchListShown && !hud.PageOpen, "Assign slides the pouch list open");
            var listBox = hud.InterfaceRoot.Q("frame5-pouch-list").worldBound;
            // worldBound is in panel coordinates, and the plan is relative to the root, so the
            // root's offset is taken away.
            listBox.position -= hud.InterfaceRoot.worldBound.position; // its place in the panel plan
            // The plan uses the simulated size when one is set, otherwise the root's real size,
            // along with the safe insets, corner radius and the dogs and map flags of the current
            // frame.
            var planList = Frame5Layout.PouchList(Frame5Layout.Rest(
                InterfaceLayout.Simulated?.Width ?? hud.InterfaceRoot.worldBound.width,
                InterfaceLayout.Simulated?.Height ?? hud.InterfaceRoot.worldBound.height,
                InterfaceLayout.SafeInsets(hud.Panel.scale), InterfaceLayout.CornerRadius(hud.Panel.scale),
                InterfaceLayout.Tablet, dogs: hud.Frame5DogsShownForTest, map: hud.Frame5MapShownForTest),
                InterfaceLayout.Tablet, hud.InterfaceRoot.Q("frame-slot-9") != null);
            // Left edge and bottom must match within ClickRiseRatio, while the top is only kept
            // from rising above the plan's top, so a shorter list still passes.
            Check(Mathf.Abs(listBox.x - planList.x) <= ClickRiseRatio && Mathf.Abs(listBox.yMax - planList.yMax) <= ClickRiseRatio && listBox.yMin >= planList.yMin - ClickRiseRatio,
                $"the list stands in its box ({listBox}, the plan {planList})");
            yield return Frame5Snapshot("frame5-list");
            yield return CheckFrame5PouchWindow("the first list");
            Check(!Frame5Shows(assign) && !Frame5Shows(hud.InterfaceRoot.Q("frame-brush")),
                "the Assign tab and Brush hide while the pouch list shows");
            yield return Frame5ClosePouchList("the first list");
            // Assign showing again is awaited before the list's closing is checked.
            yield return WaitFor(() => PlayerSelfTest.Frame5Shows(hud.Frame5AssignForTest), 3f);
            Check(!hud.PouchListShown, "the Close tab closes the pouch list");
            if (god) ProgressionState.SetGod(true);
            // The run ends once frame-mission shows or 15 s pass; no check follows this wait.
            yield return WaitFor(() => PlayerSelfTest.Frame5Shows(hud.InterfaceRoot.Q("frame-mission")), 15f);
        }

        /// <summary>
        /// Waits up to a second, and at least three frames, for the plant list's scale
        /// to rise to 1, then checks that it did.
        /// </summary>
        private IEnumerator Frame5Unfolded(VisualElement list)
        {
            // A null list returns without any Check, so nothing is recorded for it.
            if (list is null) yield break;
            // 0.999 leaves room for a float scale that settles just under 1.
            bool Unfolded() => list.resolvedStyle.scale.value.y >= 0.999f;
            float deadline = Time.realtimeSinceStartup + 1f;
            int frames = 0;
            // A list already unfolded ends the loop at once with 0 frames; otherwise it runs until
            // the list unfolds, or until the deadline has passed and at least three frames have
            // gone by.
            for (; !Unfolded() && (Time.realtimeSinceStartup < deadline || frames < 3); frames++) yield return null;
            Check(Unfolded(), $"the plant list unfolds within 1 s ({frames} frames, scale {list.resolvedStyle.scale.value.y:0.###})");
        }
    }
}
