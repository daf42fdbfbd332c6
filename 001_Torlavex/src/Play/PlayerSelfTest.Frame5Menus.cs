/*
 * Runs two self-test steps on Frame 5's interface as coroutines. One taps the Hex Info bar's arrow
 * and words with the Mission section closed and then open, probes the bar with panel picks, and
 * puts the accordion back. The other holds Brush, Raze and Collect and taps a pouch slot, then
 * checks where the menus, the tool line and the filters land against the menu box. Both act
 * through tap and hold helpers, wait frames for layout, and read state back from bootstrap's
 * Interface and Controller. Failures go through Check, and each step ends by undoing the folds,
 * menus or selection it changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        // Frame 5's Hex Info bar: each of its two tap targets, the arrow and the words, is tapped
        // with the Mission section closed and again with it open; every point of the bar must pick
        // the bar, and the accordion ends as the step found it.
        private IEnumerator CheckFrame5HexBarTaps(string what)
        {
            // Hud state is read again after every tap rather than cached, because each tap can
            // change the folds and what is shown.
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;

            // When the Frame5 switch is off, the step returns at once and records no check.
            if (!Torlavex.UI.Hud.Frame5) yield break;

            var bar = hud.Frame5HexBarForTest;
            var arrow = Torlavex.UI.Hud.Frame5ArrowOfForTest(bar);
            // The words target is the title Label inside the plant-list words when one exists,
            // else the whole element. A null stays null, so the check below fails instead of
            // throwing.
            VisualElement words = hud.PlantListWordsForTest == null ? null : hud.PlantListWordsForTest.Q<Label>(className: "fr-info-title");
            if (words == null) words = hud.PlantListWordsForTest;

            // Every later tap needs all four targets and a selection. The check records the
            // failure and the guard after it ends the step before any null element is tapped.
            Check(hud.PlantDisplayShown && bar != null && arrow != null && words != null
                  && controller.Selection.Count > 0,
                  $"{what}: a hex is selected and the Hex Info bar shows its words and its arrow");
            if (!hud.PlantDisplayShown || bar == null || arrow == null || words == null
                || controller.Selection.Count == 0) yield break;

            var selection = string.Join(",", controller.Selection.OrderBy(i => i));
            // These two fold states are the baseline that the restore section works back toward
            // and that the closing check compares against.
            var missionBefore = hud.Frame5MissionFoldedForTest;
            var hexBefore = hud.Frame5HexFoldedForTest;
            var mission = controller.Tutorial != null ? "Aunty's chip" : "Mission";
            var shots = 0;
            bool? oneLineAtOpen = null;
            var slug = Regex.Replace(what.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // One tap on a target of the hex tab, which must turn Hex Info's fold over.
            IEnumerator Toggle(VisualElement target, string label, string state)
            {
                var folded = hud.Frame5HexFoldedForTest;
                yield return TapInterface(target, $"the Hex Info {label} with {state} ({what})", took: () => hud.Frame5HexFoldedForTest != folded);
                yield return WaitFor(() => hud.Frame5HexFoldedForTest != folded, 3f);
                hud.ForceRefresh();
                yield return Frames(6);
                Check(hud.Frame5HexFoldedForTest != folded, $"{what}: a tap on the Hex Info {label} with {state} {(folded ? "opens" : "folds")} it");
            }

            // Off: each of the hex tab's two targets alone, the words given back to their own fold
            // after each check, so a tap that hid them cannot strand the next target's check.
            foreach (var (element, label) in new[] { (arrow, "arrow"), (words, "words") })
            {
                // When Hex Info starts folded, one extra tap comes first. The two taps after it
                // change the fold and give it back, so each target's pair ends where the pair
                // began.
                if (hud.Frame5HexFoldedForTest) yield return Toggle(element, label, $"{mission} closed");
                yield return Toggle(element, label, $"{mission} closed");
                yield return Toggle(element, label, $"{mission} closed");
            }

            // On: open the closed Mission section, then tap each target again with it open.
            foreach (var (element, label) in new[] { (arrow, "arrow"), (words, "words") })
            {
                // This is read again on each pass. The words pass runs only if the arrow's Toggle
                // left Mission folded again; if Mission is open or has no toggle, the break ends
                // the loop.
                var mine = hud.Frame5MissionToggleForTest;
                if (mine == null || !hud.Frame5MissionFoldedForTest) break;    // open: no tab to tap

                yield return TapInterface(mine, $"the toggle of the closed {mission} ({what})",
                                          took: () => !hud.Frame5MissionFoldedForTest);
                // After the tap's own wait, this waits up to 3 seconds for both halves of the
                // accordion: Mission open and Hex Info folded. ForceRefresh and six frames then
                // let the layout settle before the state is read.
                yield return WaitFor(() => !hud.Frame5MissionFoldedForTest && hud.Frame5HexFoldedForTest, 3f);
                hud.ForceRefresh();
                yield return Frames(6);
                // If the tap did not give that state, a target tap would test a different case. So
                // the state is logged and the open-Mission taps are skipped, not failed.
                if (hud.Frame5MissionFoldedForTest || !hud.Frame5HexFoldedForTest)
                {
                    Debug.Log($"SelfTest {what}: the tap on the {mission}'s toggle left it "
                              + $"{(hud.Frame5MissionFoldedForTest ? "closed" : "open")} and Hex Info "
                              + $"{(hud.Frame5HexFoldedForTest ? "closed" : "open")}; the state with {mission} open is not tapped");
                    break;
                }
                yield return Toggle(element, label, $"{mission} open");
            }

            // 06: every point of the bar picks the bar.
            {
                // Probes form a grid of three rows (the middle, and a quarter of the height in
                // from the top and from the bottom) with columns every 6 points, starting 2 points
                // inside each side. A bar 100 wide starting at x 0 gives x = 2, 8, …, 98: 17
                // columns and 51 probes.
                var bounds = bar.worldBound;
                var misses = new List<string>();
                var probes = 0;
                foreach (var y in new[] { bounds.center.y, bounds.yMin + bounds.height / 4f,
                                          bounds.yMax - bounds.height / 4f })
                    for (var x = bounds.xMin + 2f; x <= bounds.xMax - 2f; x += 6f)
                    {
                        probes++;
                        var pick = bar.panel.Pick(new Vector2(x, y));
                        // A probe passes when the panel picks the bar itself or any element inside
                        // it. A null pick means nothing in the panel took the point, and it is
                        // reported as "the field".
                        if (pick == null || (pick != bar && !bar.Contains(pick)))
                            misses.Add($"({x:0},{y:0}) {pick?.name ?? "the field"} "
                                       + $"[{string.Join(" ", pick?.GetClasses() ?? Array.Empty<string>())}]");
                    }
                // Only the first six misses are listed, so the message stays short; the count
                // still covers them all.
                Check(misses.Count == 0, $"{what}: every point of the Hex Info bar ({bounds}) picks " +
                      $"the bar, so no tap on it reaches the hex ({misses.Count} of {probes} missed: "
                      + $"{string.Join("; ", misses.Take(6))})");
                // On any miss, the pick chain at the arrow's center is logged to show which
                // element wins there.
                if (misses.Count > 0)
                    Debug.Log($"Frame5HexBarPick {what}: at the arrow's middle "
                              + PickChain(arrow, arrow.worldBound.center));
            }

            // Close the Mission section again if the step found it open; otherwise give the
            // words back their own fold.
            var restored = false;
            // If Mission was open when the step began and is folded now, one tap on its toggle
            // reopens it. That path counts as restored, so the words toggle below is skipped.
            if (!missionBefore && hud.Frame5MissionFoldedForTest)
            {
                var mine = hud.Frame5MissionToggleForTest;
                if (mine != null)
                {
                    yield return TapInterface(mine,
                                              $"the toggle of the closed {mission} ({what}, as the step found it)",
                                              took: () => !hud.Frame5MissionFoldedForTest);
                    yield return WaitFor(() => !hud.Frame5MissionFoldedForTest, 3f);
                    hud.ForceRefresh();
                    yield return Frames(6);
                    restored = true;
                }
            }
            // Otherwise a single words toggle runs when Hex Info's fold differs from the start.
            // Anything still off is left for the final check to report.
            if (!restored && hud.Frame5HexFoldedForTest != hexBefore)
                yield return Toggle(words, "words", "as the step found it");

            // Fails when either fold differs from the baseline taken before the first tap.
            Check(hud.Frame5MissionFoldedForTest == missionBefore && hud.Frame5HexFoldedForTest == hexBefore,
                  $"{what}: the accordion stands as the step found it ({mission} "
                  + $"{(missionBefore ? "closed" : "open")}, Hex Info {(hexBefore ? "closed" : "open")})");
        }

        // Frame 5's menus: the Brush hold menu with nothing and with a hex selected, a pouch slot
        // kept on as a tool, and the Raze and Collect filters on the menu box.
        private IEnumerator CheckFrame5Menus()
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var controller = bootstrap.Controller;

            var brushHold = ui.Q<RoundButton>("frame-brush");
            // box first holds the whole root's bounds, used only to see whether the Brush disc
            // lies inside it. It is replaced by the menu box's bounds before any check.
            var box = ui.worldBound;
            {
                var discBounds = brushHold.worldBound;
                // When the disc's center lies outside the root, the hold is not attempted, so the
                // step logs and ends without recording a check.
                if (!box.Contains(discBounds.center))
                {
                    Debug.Log("SelfTest: Brush stands below this batch panel, so this run does not hold it. WINDOWED=1 does.");
                    yield break;
                }
            }
            var boxElement = ui.Q("frame5-menu-box");
            box = boxElement.worldBound;
            // A menu on the box takes the box's width: its left and right edges within half a point.
            void MenuSitsOnItsBox(string what, VisualElement menu)
            {
                var menuBox = menu?.worldBound ?? default;
                Check(menu != null && Mathf.Abs(menuBox.xMin - box.xMin) <= 0.5f && Mathf.Abs(menuBox.xMax - box.xMax) <= 0.5f,
                    $"{what} stands on the box ({menuBox}, the box {box})");
            }
            // HoldInterface returns once Brush's menu shows; four frames let it lay out before its
            // bounds are measured.
            yield return HoldInterface(brushHold, "Brush", () => hud.HoldMenuShown);
            yield return Frames(4);
            // The menu is looked up by name first, then by the hold-menu class.
            var menu = ui.Q("frame-hold-menu") ?? ui.Query(className: "fr-hold-menu").First();
            CheckHexPlusMenu("-frame5Test, nothing selected");
            MenuSitsOnItsBox("Brush's menu", menu);
            yield return Frame5Snapshot("frame5-brush-menu");
            // Menus close so that the pouch slot is tapped with none open.
            hud.CloseMenusForTest();
            yield return Frames(4);

            // A pouch slot with seeds stays on as the tool, and a tap on it again ends the tool.
            {
                var pouch = ViewModelNow().Pouch;
                // This takes the first slot with a species and at least one seed. A pouch without
                // one leaves slot null, which fails the check and skips the tool test.
                var seeded = pouch.FirstOrDefault(
                    (PouchSlotView p) => p.Species != null && p.Seeds > 0);
                var slot = seeded == null
                    ? null : ui.Q($"frame-slot-{seeded.Index}");
                Check(slot != null, "a pouch slot with seeds, to keep on as a tool");
                if (slot != null)
                {
                    yield return TapInterface(slot, "a pouch slot with nothing selected", true, false);
                    hud.ForceRefresh();
                    yield return Frames(6);
                    // The held slot opens its tool line at the foot of the box.
                    {
                        var toolLine = hud.ToolLineElement;
                        var line = toolLine.worldBound;
                        // The tool line must belong to Plant, be shown, sit inside the menu box's
                        // tree and share the box's foot within half a point.
                        Check(controller.ActiveBrush == Verb.Plant && hud.ToolLineShown != null
                              && boxElement.Contains(toolLine)
                              && Mathf.Abs(line.yMax - box.yMax) <= 0.5f,
                              $"the tool line stands in the lower part of the box (tool {controller.ActiveBrush}, "
                              + $"{line}, the box {box})");
                    }
                    CheckEdges("a pouch slot on as a tool, with the tool line");
                    // A second tap on the same slot must clear ActiveBrush back to null.
                    yield return TapInterface(slot, "the pouch slot again", true, false);
                    hud.ForceRefresh();
                    yield return Frames(6);
                    Check(controller.ActiveBrush == null,
                          $"the slot again ends the tool (tool {controller.ActiveBrush})");
                }
            }
            // From here a hex stays selected until Deselect at the end of the step.
            yield return Frame5SelectHex();
            {
                Check(hud.PlantDisplayShown, "selected: the Plant display shows");
                // The hold opens the same Brush menu whatever the selection, and the Plant display
                // stays while that menu stands beside its disc.
                yield return HoldInterface(brushHold, "Brush", () => hud.HoldMenuShown);
                yield return Frames(4);
                CheckHexPlusMenu("-frame5Test, a hex selected");
                Check(hud.PlantDisplayShown,
                      "the Plant display stays while Add hexes' menu stands beside its disc");
                hud.CloseMenusForTest();
                yield return Frames(4);
            }

            // The Mission section is opened before the filter, so the filter's checks see it open.
            if (hud.Frame5TrackerShown && hud.Frame5MissionFoldedForTest)
            {
                // Mission is opened first so that missionWasOpen is true, which lets the checks
                // around the filter see it fold and then reopen.
                yield return TapInterface(hud.Frame5TrackerFoldForTest, "the closed Mission bar, before the filter",
                                          took: () => !hud.Frame5MissionFoldedForTest);
                yield return WaitFor(() => !hud.Frame5MissionFoldedForTest, 3f);
                yield return Frames(4);
            }

            // This is false when the tracker is hidden, which skips both Mission checks on the
            // filter.
            bool missionWasOpen = hud.Frame5TrackerShown && !hud.Frame5MissionFoldedForTest;
            if (hud.Frame5TrackerShown) Check(missionWasOpen, "the Mission section is open before the filter opens");
            else Debug.Log("SelfTest: the tracker does not show, so the filter's Mission checks are left out");
            // These are the feet of the ring's verb discs that show; the filter may reach down to
            // the lowest of them.
            var verbFeet = Frame5Layout.VerbNames.Select(n => ui.Q<RoundButton>("frame-" + n.ToLowerInvariant()))
                                    .Where(d => d != null && Frame5Shows(d))
                                    .Select(d => d.worldBound.yMax).ToList();
            // Raze is held, not tapped, and the hold ends when FilterMenuOpen turns true.
            yield return HoldInterface(ui.Q<RoundButton>("frame-raze"), "Raze (held)",
                                       () => hud.FilterMenuOpen);
            yield return Frames(6);
            var filter = ui.Query(className: "fr5-filter").First();
            // A missing filter leaves a zero rect, so the checks on its bounds fail instead of
            // throwing.
            var filterBox = filter?.worldBound ?? default;
            var topRow = Frame5TopRow(hud);
            // Each top-row name is looked up and kept only if it shows. The count must match the
            // list, so a hidden or missing disc fails.
            var topDiscs = topRow.Select(n => ui.Q(n)).Where(Frame5Shows)
                                 .Select(d => d.worldBound).ToList();
            Check(topDiscs.Count == topRow.Length,
                  $"the top row shows while the filter shows ({topDiscs.Count} of {topRow.Length}: "
                  + $"{string.Join(", ", topRow)})");
            Check(ui.Q("frame-menu") != null,
                  "the pill has its Menu button (frame-menu), which the filter stays clear of");
            // missionLine and verbFoot appear only in the messages; placement itself is judged by
            // UnderMissionLine and ClearOfTopRow.
            var missionLine = hud.Frame5TrackerShown ? ui.Q("frame-tracker").worldBound.yMax : float.NegativeInfinity;
            var verbFoot = Mathf.Max(box.yMax, hud.Frame5VerbFootForTest);
            // slack is one device pixel in points plus half a point. At 2 pixels per point it is
            // 0.5 + 0.5 = 1. The 0.01 floor keeps the division finite, and a panel with no scale
            // uses 1, giving 1.5.
            var slack = 1f / Mathf.Max(0.01f, ui.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
            // Under the mission box's line, and over none of the top row's discs.
            bool UnderMissionLine(Rect r) => r.yMin >= missionLine - slack;
            bool ClearOfTopRow(Rect r) => topDiscs.All(d => !d.Overlaps(new Rect(r.x + slack, r.y + slack, r.width - 2f * slack, r.height - 2f * slack)));
            // The verbs' foot must lie more than half a point below the box's foot, and no higher
            // than the lowest shown verb disc's foot less slack.
            Check(verbFeet.Count > 0 && hud.Frame5VerbFootForTest > box.yMax + 0.5f
                  && hud.Frame5VerbFootForTest >= verbFeet.Max() - slack,
                  $"the filter may reach down over the verbs to their foot ({hud.Frame5VerbFootForTest:F1}; "
                  + $"the box's foot {box.yMax:F1}, the lowest verb disc's {(verbFeet.Count > 0 ? verbFeet.Max() : float.NaN):F1})");
            // The filter's left and right edges must match the box's within half a point.
            Check(hud.FilterMenuOpen && filter != null
                  && Mathf.Abs(filterBox.xMin - box.xMin) <= 0.5f
                  && Mathf.Abs(filterBox.xMax - box.xMax) <= 0.5f
                  && UnderMissionLine(filterBox) && ClearOfTopRow(filterBox),
                  $"Raze's filter stands on the box, under the mission box's line and clear of the "
                  + $"top row ({filterBox}, the box {box}, the line ends at {missionLine}, the verbs' foot {verbFoot})");
            Check(!hud.PlantDisplayShown, "the Plant display waits while the filter has its box");
            var trackerNow = ui.Q("frame-tracker");
            var turnRight = ui.Q("frame-turn-right");
            // While the filter holds the box, an open Mission section must fold down to its bar.
            if (missionWasOpen)
                Check(hud.Frame5MissionFoldedForTest,
                      "the Mission section shows its bar while the filter has the box");
            // Turn right must overlap the box's columns horizontally; otherwise the
            // clear-of-Turn-right check below would pass without testing anything.
            Check(turnRight != null && Frame5Shows(turnRight)
                  && turnRight.worldBound.xMin < box.xMax && turnRight.worldBound.xMax > box.xMin,
                  $"Turn right shows under the box's column, where the filter must stop above it "
                  + $"(Turn right {turnRight?.worldBound}, the box {box})");
            // The tracker's bounds are read only when it shows, and a hidden tracker counts as
            // clear.
            Check(turnRight != null
                  && !(hud.Frame5TrackerShown && trackerNow.worldBound.Overlaps(filterBox))
                  && !turnRight.worldBound.Overlaps(filterBox),
                  $"the filter stands clear of the accordion and of Turn right (the filter " +
                  $"{filterBox}, the accordion {(hud.Frame5TrackerShown ? trackerNow.worldBound.ToString() : "hidden")}, Turn right {turnRight?.worldBound})");
            var filterScroll = filter?.Q<ScrollView>();
            var filterEnd = filter?.Q("raze-skip-confirmation");
            Check(filterScroll != null && filterEnd != null, "the filter's choices stand in a scroll view");
            CheckFilterChoices(filter, "Raze's filter");
            if (filterScroll != null && filterEnd != null)
            {
                // ScrollTo brings the skip-confirmation row into view. Four frames let the scroll
                // settle, and slack is then recomputed from the panel's current scale.
                filterScroll.ScrollTo(filterEnd);
                yield return Frames(4);
                slack = 1f / Mathf.Max(0.01f, ui.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;
                // The last row's foot may sit at most slack below the scroll view's foot.
                Check(filterEnd.worldBound.yMax <= filterScroll.worldBound.yMax + slack,
                      $"its last row scrolls into the box ({filterEnd.worldBound}, {filterScroll.worldBound})");
            }
            CheckEdges("the filter in the box");
            yield return Frame5Snapshot("frame5-filter");
            hud.CloseMenusForTest();
            yield return Frames(3);
            // After closing, Mission must open again by itself, since the step makes no tap to
            // reopen it.
            if (missionWasOpen)
                Check(!hud.Frame5MissionFoldedForTest,
                      "the Mission section opens again when the filter closes, as the player left it");
            // Collect's filter is checked against the same box and verbFoot measured for Raze, and
            // against the same Turn right element, whose bounds are read afresh.
            yield return HoldInterface(ui.Q("frame-collect"), "Collect", () => hud.FilterMenuOpen);
            yield return Frames(4);
            {
                var collectFilter = ui.Query(className: "fr5-filter").First();
                var boxOfTheFilter = collectFilter?.worldBound ?? default;
                Check(hud.FilterMenuOpen
                      && Mathf.Abs(boxOfTheFilter.xMin - box.xMin) <= 0.5f
                      && Mathf.Abs(boxOfTheFilter.xMax - box.xMax) <= 0.5f
                      && UnderMissionLine(boxOfTheFilter) && ClearOfTopRow(boxOfTheFilter),
                      $"a hold on Collect opens its filter on the box, under the mission box's line and clear "
                      + $"of the top row ({boxOfTheFilter}, the box {box}, the verbs' foot {verbFoot})");
                Check(turnRight != null && Frame5Shows(turnRight) && !turnRight.worldBound.Overlaps(boxOfTheFilter),
                      $"Collect's filter stands clear of Turn right ({boxOfTheFilter}, Turn right {turnRight?.worldBound})");
                CheckFilterChoices(ui.Query(className: "fr5-filter").First(), "Collect's filter");
                hud.CloseMenusForTest();
                // Closing menus and deselecting leave no menu open and no hex selected when the
                // step ends.
                controller.Deselect();
                yield return Frames(6);
            }
        }
    }
}
