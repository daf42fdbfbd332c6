/*
 * Drives the Data tab's two dropdown lists through one coroutine that waits on frames, conditions
 * and timeouts between each simulated press or drag, logs measurements, and reports each
 * expectation through Check. It starts the project history, opens the graphs view and finds the
 * type and Time Period fields. It then opens the type menu, checks its rows, width and placement,
 * and scrolls it to the end, by finger drag on touch layouts or by ScrollTo otherwise, before
 * picking the last type. The Time Period menu is checked the same way and its "1 day" row picked.
 * Menus are found by querying the panel's whole visual tree for the dropdown container, so only
 * one open menu is expected at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    /// <summary>Checks the Data lists: every row completes the box's text, the menus fit the window, and a press on a row picks it and closes the menu.</summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool captures;
        System.Collections.Generic.List<string> reached;

        /// <summary>Notes a pointer going down on the open menu, by the element it lands on.</summary>
        void Watch(PointerDownEvent e) => reached.Add("down on " + ((e.target as VisualElement)?.name ?? "an unnamed element"));

        /// <summary>Notes a pointer coming up on the open menu.</summary>
        void Record(PointerUpEvent e) => reached.Add("up on " + ((e.target as VisualElement)?.name ?? "an unnamed element"));

        /// <summary>
        /// The coroutine stops early with yield break only when a list or menu is missing, because
        /// every later step reads from it; a failed Check is reported but does not stop the run.
        /// </summary>
        IEnumerator DataListsTest()
        {
            var hud = bootstrap.Interface;
            // Measured with a finger instead of a click.
            if (LaunchArguments.Value("-touchLayout") != null) { playTouch = true; yield return TouchLayoutForTutorials(); }
            // The layout name comes from the same -touchLayout argument whose presence switched on
            // touch, so "desktop" is used only when that argument is absent.
            layout = playTouch ? LaunchArguments.Value("-touchLayout") : "desktop";
            Debug.Log($"SelfTest: Data lists, window {Screen.width}×{Screen.height}, {(playTouch ? $"taps on the {layout} layout" : "clicks")}.");
            // Screenshots are taken only when the argument asks for them, and never in batch mode.
            captures = !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures");
            var start = hud.StartProjectHistoryForTest();
            // The wait gives up after 15 s; the check that follows tells a timeout (not completed)
            // apart from a fault.
            yield return WaitFor(() => start.IsCompleted, 15f);
            Check(start.IsCompleted && !start.IsFaulted, "project history starts");
            hud.OpenGraphs("overview");
            // The type field can appear some frames after OpenGraphs, so the test polls for it for
            // up to 20 s before reading either field.
            yield return WaitFor(() => hud.GraphControlForTest("graph-type") is DropdownField, 20f);
            var typeList = hud.GraphControlForTest("graph-type") as DropdownField;
            var periodList = hud.GraphControlForTest("graph-period") as DropdownField;
            Check(typeList != null && periodList != null, "the Data tab has the type list and the Time Period list");
            if (typeList == null || periodList == null) yield break;
            var scroll = hud.SeedBankScroll;
            // The type list is brought fully into view first, so later measurements and presses
            // find it on screen; the six frames that follow let layout settle.
            if (scroll != null) ScrollFullyTo(scroll, typeList);
            yield return Frames(6);
            var panel = typeList.panel;
            var typeBox = typeList.Q(null, "unity-base-field__input");
            Debug.Log($"SelfTest: the type list's box is {typeBox.layout.width:0.#}×{typeBox.layout.height:0.#} pt.");
            yield return Shot("0-entry");
            // The HUD's graph type is kept here so later checks can show that dragging and
            // scrolling change nothing and that the final pick does.
            var before = hud.GraphTypeForTest;
            yield return Act(typeList, "the type list");
            yield return WaitFor(() => OpenMenu() != null, 3f);
            var menu = OpenMenu();
            Check(menu != null, "a press on the type list opens its menu");
            if (menu == null) yield break;
            yield return Frames(4);
            // Rows are queried only after four frames so their layout heights are computed, and
            // their count must match the field's choices one for one.
            var rows = menu.Query(null, "unity-base-dropdown__item").ToList();
            Check(rows.Count == typeList.choices.Count, $"the menu has a row for each type ({rows.Count} of {typeList.choices.Count})");
            Debug.Log($"SelfTest: the menu sits in {Owner(menu.parent)}; rows {string.Join(", ", rows.Select(row => row.layout.height.ToString("0.#")))} pt; words {menu.Q(null, "unity-base-dropdown__label")?.resolvedStyle.fontSize:0.#} pt.");
            // Every row spans the box, so a press on it completes the box's text.
            CheckRows(rows, typeBox, "type");
            var list = menu.Q<ScrollView>();
            CheckWidth(list, "type");
            var container = menu.Q(null, "unity-base-dropdown__container-outer");
            // The panel root's world bounds stand for the window; the half-point allowance absorbs
            // edge rounding.
            var screen = panel.visualTree.worldBound;
            Check(container != null && container.worldBound.yMax <= screen.yMax + 0.5f && container.worldBound.xMax <= screen.xMax + 0.5f, $"the menu lies inside the window ({container?.worldBound} in {screen})");
            Debug.Log($"SelfTest: the menu's colours: frame {container?.resolvedStyle.backgroundColor}, list {list?.resolvedStyle.backgroundColor}, words {menu.Q(null, "unity-base-dropdown__label")?.resolvedStyle.color}.");
            yield return Shot("1-types");
            // The menu shows a whole number of rows and part of the next one, whose cut-off says the list scrolls.
            var floor = list.contentViewport.layout.height;
            var step = rows[0].layout.height;
            var rowsShown = floor / Mathf.Max(1f, step);
            var overflow = list.contentContainer.layout.height > floor + 1f;
            var span = list.contentContainer.layout.height - floor;
            Debug.Log($"SelfTest: the menu shows {rowsShown:0.##} of {rows.Count} rows; it {(overflow ? "scrolls" : "holds them all")}.");
            var last = rows[rows.Count - 1];
            if (overflow)
            {
                var part = rowsShown - Mathf.Floor(rowsShown);
                Check(part >= 0.2f && part <= WallStartMeters, $"part of the next row shows at the menu's bottom ({part:0.##} of a row)");
                if (playTouch)
                {
                    // The finger starts on the second row and lifts two row heights higher; points
                    // are converted from panel to window coordinates for the injected drag, and an
                    // upward drag should scroll the list without picking anything.
                    var contact = PanelToWindow(panel, rows[1].worldBound.center);
                    var lift = PanelToWindow(panel, rows[1].worldBound.center - new Vector2(0, 2 * step));
                    yield return FingerDrag(contact, lift, 8);
                    yield return Frames(6);
                    Check(OpenMenu() != null, "the menu stays open after a finger drag on it");
                    Check(hud.GraphTypeForTest == before, $"a drag picks no type ({hud.GraphTypeForTest}, was {before})");
                    // The offset must pass one row height, or span minus 1 when the whole scroll
                    // range is shorter than a row, so a short list still passes once dragged to
                    // its end.
                    Check(list.scrollOffset.y > Mathf.Min(step, span - 1f), $"a finger drag of two rows scrolls the menu ({list.scrollOffset.y:0.#} of {span:0.#} pt)");
                    yield return Shot("2-types-scrolled");
                    if (OpenMenu() == null) yield break;
                    // A second, longer drag from just below the viewport centre is made only if
                    // the first did not reach the end, so the last row can be tapped whole.
                    if (list.scrollOffset.y < span - 1f)
                    {
                        var press = PanelToWindow(panel, list.contentViewport.worldBound.center + new Vector2(0, step));
                        var release = PanelToWindow(panel, list.contentViewport.worldBound.center - new Vector2(0, 3 * step));
                        yield return FingerDrag(press, release, 8);
                        yield return Frames(6);
                    }
                }
                else
                {
                    // Desktop scrolls straight to the last row instead of dragging.
                    list.ScrollTo(last);
                    yield return Frames(4);
                }
                // Wait until the list has stood still for a while, or give up after four seconds.
                var stillTime = 0f;
                // Stillness needs both SwayCalmLevel seconds and five frames at an unchanged
                // offset. Any movement resets both counters and the reference offset, so momentum
                // left over from a drag has to end first.
                var stillFrames = 0;
                var lastOffset = list.scrollOffset;
                // Unscaled time keeps a paused or slowed simulation from stretching this wait.
                var deadline = Time.unscaledTime + 4f;
                while ((stillTime < SwayCalmLevel || stillFrames < 5) && Time.unscaledTime < deadline)
                {
                    yield return null;
                    if (list.scrollOffset == lastOffset)
                    {
                        stillTime += Time.unscaledDeltaTime;
                        stillFrames++;
                    }
                    else
                    {
                        stillTime = 0f;
                        stillFrames = 0;
                        lastOffset = list.scrollOffset;
                    }
                }
                Debug.Log($"SelfTest: the menu stood still at {list.scrollOffset.y:0.##} of {span:0.##} pt for {stillTime:0.##} s and {stillFrames} frames; its glide {ListGlide(list):0.#} pt/s.");
                Check(OpenMenu() != null && hud.GraphTypeForTest == before, "the menu is still open, with the same type");
                // One point of slack allows for subpixel layout at the viewport's bottom edge.
                Check(last.worldBound.yMax <= list.contentViewport.worldBound.yMax + 1f, $"scrolled to its end, the menu shows its last row whole ({last.worldBound.yMax:0.#} of {list.contentViewport.worldBound.yMax:0.#})");
                yield return Shot("3-types-end");
            }
            // A tap on the last row picks it once the list has stood still; if it does not, a second tap follows 3 s later.
            var picked = typeList.choices[typeList.choices.Count - 1];
            menu = OpenMenu();
            // The offset and glide speed before the tap are kept only for the log written if the
            // first tap fails.
            var glide = list.scrollOffset.y;
            var speed = ListGlide(list);
            // Watch and Record are registered in the trickle-down phase so the menu sees pointer
            // events before its rows do. They are unregistered once the menu closes or the wait
            // ends, and reached is then reported in the log.
            reached = new List<string>();
            var watchDown = new EventCallback<PointerDownEvent>(Watch);
            var watchUp = new EventCallback<PointerUpEvent>(Record);
            menu?.RegisterCallback(watchDown, TrickleDown.TrickleDown);
            menu?.RegisterCallback(watchUp, TrickleDown.TrickleDown);
            yield return Act(last, $"the row \"{picked}\"");
            // The wait lasts at most ClickRiseRatio seconds for the menu to close.
            yield return WaitFor(() => OpenMenu() == null, ClickRiseRatio);
            menu?.UnregisterCallback(watchDown, TrickleDown.TrickleDown);
            menu?.UnregisterCallback(watchUp, TrickleDown.TrickleDown);
            if (playTouch) Check(OpenMenu() == null, "the first tap on the last row, after the list stood still for 0.3 s, picks it");
            // Only touch layouts get a retry; a desktop press that misses goes straight to the
            // checks below.
            if (OpenMenu() != null && playTouch)
            {
                Debug.Log($"SelfTest: before the first tap the list stood at {glide:0.##} of {span:0.##} pt with a glide of {speed:0.#} pt/s (a touch on a list gliding faster than 10 only stops it); the menu saw {(reached.Count == 0 ? "no pointer event" : string.Join(", ", reached))}.");
                var watched = Time.unscaledTime + 3f;
                while (Time.unscaledTime < watched) yield return null;
                yield return Act(last, $"the row \"{picked}\" again, 3 s later");
                yield return WaitFor(() => OpenMenu() == null, ClickRiseRatio);
                Debug.Log($"SelfTest: the first tap on the last row did not pick it; a second tap 3 s later {(OpenMenu() == null ? "did" : "did not either")}.");
            }
            Check(OpenMenu() == null, "a press on a row closes the menu");
            // Both the field's value and the HUD's graph type must change, so a field update that
            // never reaches the graph still fails.
            Check(typeList.value == picked && hud.GraphTypeForTest != before, $"a press on the last row picks it ({typeList.value}, type {hud.GraphTypeForTest})");
            // This wait of up to 10 s makes sure the menu is gone before the screenshot, even
            // after a failed check.
            yield return WaitFor(() => OpenMenu() == null, 10f);
            yield return Frames(4);
            yield return Shot("4-picked");
            // Time Period: four rows, each completing its own text.
            var periodBox = periodList.Q(null, "unity-base-field__input");
            yield return Act(periodList, "the Time Period list");
            yield return WaitFor(() => OpenMenu() != null, 3f);
            menu = OpenMenu();
            Check(menu != null, "a press on Time Period opens its menu");
            if (menu == null) yield break;
            yield return Frames(4);
            // Rows are queried again from the new menu, since the earlier list belonged to the
            // closed type menu.
            rows = menu.Query(null, "unity-base-dropdown__item").ToList();
            Check(rows.Count == 4, $"Time Period has four rows ({rows.Count})");
            CheckRows(rows, periodBox, "Time Period");
            CheckWidth(menu.Q<ScrollView>(), "Time Period");
            yield return Shot("5-period");
            // The row is matched by its label text, not by its position.
            var oneDay = rows.FirstOrDefault(row => row.Q<Label>()?.text == "1 day");
            yield return Act(oneDay, "the row \"1 day\"");
            // The wait needs both the close and the period change, and the same pair is checked
            // afterwards, so a timeout is reported.
            yield return WaitFor(() => OpenMenu() == null && hud.GraphPeriodForTest == "1 day", 3f);
            Check(OpenMenu() == null && hud.GraphPeriodForTest == "1 day", $"a press on 1 day picks it and closes the menu ({hud.GraphPeriodForTest})");
            hud.CloseDialogsForTest();
            yield return Frames(4);

            // A local function, so each call queries the tree again; whether a menu counts as open
            // or closed throughout this test depends only on whether this container is present.
            VisualElement OpenMenu() => panel.visualTree.Q(null, "unity-base-dropdown__container-outer");
        }
    }
}
