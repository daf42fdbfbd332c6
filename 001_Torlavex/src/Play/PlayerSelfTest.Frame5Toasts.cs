/*
 * Measures where the plant list, toasts, update notices, the pouch strip and the pouch list's Sort
 * header land on screen. It compares their world-space rectangles with each other and with sizes
 * from Frame5Layout. The synchronous checks read the current layout once. The coroutines drive the
 * interface (showing a toast, opening the Graphics panel, showing and clearing a notice, tapping
 * Sort) and wait a set number of frames before measuring. Every method reaches the interface
 * through bootstrap.Interface and its InterfaceRoot. Most tolerances are one scaled pixel, taken
 * from the panel's scaledPixelsPerPoint, plus a fraction of a point. CheckFrame5ToastAndNotice
 * puts back what it changes (panel closed, toast hidden, notice cleared), so later checks start
 * from the same screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.UI;

namespace Torlavex.Play
{
    /// <summary>
    /// Drives the interface's own paths and checks its layout, reporting pass/fail lines to the log.
    /// </summary>
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The interface every check measures; each method reads bootstrap.Interface afresh at its
        /// start instead of holding it between calls.
        /// </summary>
        SiteBootstrap bootstrap;

        /// <summary>
        /// Seconds passed to Toast.Show for the long toast, so it stays up through the
        /// measurements, snapshots and Graphics panel step that run before Hide is called.
        /// </summary>
        public const float OfflineStartSeconds = 60f;

        // A long toast: more hexes are selected than the pouch holds seeds of the species, so the
        // toast runs close to its full width.
        const string Frame5LongToast = "Not enough seeds in the pouch to plant every selected hex. Collect more of this species first, then try again.";

        /// <summary>
        /// Used as the least horizontal overlap, in points, between the notice and the plant list
        /// for the notice to count as standing over the list's column; an overlap of 1 pt does not
        /// count, 2 pt does.
        /// </summary>
        const float ClickRiseRatio = 1.5f;

        /// <summary>Where the plant list stands, measured while a notice or the toast holds elsewhere, and that
        /// it is not cut off: its slots the bottom edge, its Clear the button beside the notice — wherever the
        /// two panes sit that beside is now, the one seen only mid-Fold.</summary>
        void CheckFrame5PlantListPlace(string what)
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var list = ui.Q("frame-plant-display");
            Check(Frame5Shows(list), "the plant list shows with a selection (" + what + ")");
            // With no list shown, the later queries would measure a hidden element, so the
            // remaining checks are skipped once the failure is recorded.
            if (!Frame5Shows(list)) return;
            // The expected row height comes from the plan for the current form factor, tablet or
            // phone.
            var sizes = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            var menu = ui.Q("frame-menu").worldBound;
            var heading = list.Q(className: "fr-info-header").worldBound;
            // One physical pixel in points; at scaledPixelsPerPoint 2 this is 0.5, making the
            // tolerances below 1.5 pt. The 0.01 floor keeps a zero scale from dividing by zero,
            // and a missing panel counts as scale 1.
            var pixel = 1f / Mathf.Max(0.01f, ui.panel?.scaledPixelsPerPoint ?? 1f);
            // The pane's top sits at the open mission box's line (FMM§7: "lowers the plant list to the
            // open box's line"), read off the pane while the tracker still holds it; with the tracker
            // folded away there is no box, and the pane hangs from the Menu button's height instead
            // (MissionBox.Fold). Either way the header is its top line, clear of the Menu button.
            var tracker = hud.Frame5TrackerShown ? (Rect?)ui.Q("frame-tracker").worldBound : null;
            // When tracker is null the pattern match fails and the line test is skipped, so only
            // the Menu clearance and the header's alignment with the pane's top apply.
            Check(!list.worldBound.Overlaps(menu) && (!(tracker is Rect trk) || Mathf.Abs(list.worldBound.yMin - trk.yMax) <= 1f + pixel)
                && Mathf.Abs(heading.yMin - list.worldBound.yMin) <= 1f + pixel,
                $"the plant list hangs from the mission box's line, clear of Menu, its header its top line ({what}: {list.worldBound}, the header {heading}, the line {tracker}, Menu {menu})");
            // FMM§7 names the verbs' height and leaves the plant list to fill the rest, so its bottom is
            // the verbs' top on a tablet and a phone at its fullest selection alike — which on a phone
            // sits on the Fertilise column, whose unlock readout lets the list run two lines higher than
            // Collect's. A notice beside it moves the ledge down (FMM§10.5's notice rule), which is the
            // other form of "kept clear", not this measurement's reading.
            Check(list.worldBound.yMax <= ui.Q<RoundButton>("frame-collect").worldBound.yMin - 4f,
                $"the plant list ends above the verbs ({what}: {list.worldBound})");
            // Row height is checked only when the first row shows; an empty list skips this
            // without recording a failure.
            var firstRow = ui.Q<Button>("frame-row-0");
            if (Frame5Shows(firstRow))
                Check(Mathf.Abs(firstRow.layout.height - sizes.PlantRow) <= 1f + pixel,
                    $"a row is as tall as the plan says ({what}: {firstRow.layout.height}, a pixel {pixel:0.##} pt)");
        }



        /// <summary>Closes an open new mission's pop-up with its x, first waiting out any toast that
        /// shows with it.</summary>
        IEnumerator CloseNewMissionPopUp()
        {
            var hud = bootstrap.Interface;
            var popUp = hud.InterfaceRoot.Q("frame-mission-new");
            // Returns at once when no pop-up is up, so callers can run this whether or not one
            // appeared.
            if (!hud.NewMissionShown) yield break;
            if (hud.Toast.Visible)
            {
                Debug.Log("Frame5: a toast shows with a new mission's pop-up; the test waits for it to end (\"" + hud.Toast.Text + "\")");
                // Allows up to 8 s for the toast to end, then up to 2 s for the pop-up to show
                // again; the Check below decides pass or fail however the waits end.
                yield return WaitFor(() => !hud.Toast.Visible, 8f);
                yield return WaitFor(() => Frame5Shows(popUp), 2f);
            }
            Check(Frame5Shows(popUp), "a new mission's pop-up does not wait hidden");
            if (!Frame5Shows(popUp)) yield break;
            yield return TapInterface(popUp.Q(className: "fr-popup-close"), "x on the new-mission pop-up");
            // ForceRefresh and eight frames let the interface update its state before
            // NewMissionShown is read.
            hud.ForceRefresh();
            yield return Frames(8);
            Check(!hud.NewMissionShown, "x closes the new-mission pop-up");
        }

        /// <summary>
        /// The toast's stand-ins: since frame5-2026-07-03-3 a toast that would stand over the list's
        /// column goes over the Missions accordion instead (FMM§10.5/§10.7), its box inside the open
        /// part like the notice's, its touches there too. Where the missions half is folded away there
        /// is no open part and the toast sits clear, at the info page's edge (FMM§10.7's "just under").
        /// </summary>
        void CheckFrame5ToastOver(string what, Rect toastBox, Rect accordion, Rect beside)
        {
            var hud = bootstrap.Interface;
            var verbsTop = hud.InterfaceRoot.Q<RoundButton>("frame-collect").worldBound.yMin;
            // The toast stands over the accordion where the room beside its list is narrower than the
            // toast, so the claim is checked against the room the layout left, read off the page.
            var beside2 = hud.Frame5ToastRoomBesideListForTest;
            // The half point of slack means a room measured at 150.4 pt still counts as too
            // narrow, while 150.5 pt fails the claim.
            Check(beside2 < 150.5f, $"the toast stands over the accordion only where the room beside the list is too narrow for it ({what}: {beside2:0.#} pt, the least 150)");
            // Its box inside the open part. Where the part is as tall as the toast, the toast sits at
            // its lower edge, allowed to poke just past it; otherwise its top is at the part's top.
            var coversPart = accordion.height >= toastBox.height - 0.5f;
            var inBounds = toastBox.xMin >= accordion.xMin - 0.5f
                && toastBox.xMax <= accordion.xMax + 0.5f
                && toastBox.yMin >= accordion.yMin - 0.5f
                && (coversPart ? toastBox.yMax <= accordion.yMax + 0.5f && toastBox.yMax >= accordion.yMax - 6f
                    : toastBox.yMin <= accordion.yMin + 0.5f);
            // Beyond the part's bounds, the toast must miss the rectangle beside the list and end
            // at or above the verbs' top.
            Check(inBounds && !toastBox.Overlaps(beside) && toastBox.yMax <= verbsTop,
                $"a toast with no room beside the list stands over the open accordion's lower part, clear of the list and above the verbs ({what}: {toastBox}, the accordion {accordion}, beside {beside}, the verbs from {verbsTop})");
            // The accordion keeps an open part under the toast, and the toast takes the touches over it.
            Check(!hud.Frame5MissionFoldedForTest || !hud.Frame5HexFoldedForTest,
                $"the accordion keeps its open section under the toast ({what})");
            // Both the interface's Over flag and a Position picking mode are required, so a toast
            // drawn in place but ignoring touches still fails.
            Check(hud.Toast.Over && hud.Toast.Element.pickingMode == PickingMode.Position,
                $"the toast over the accordion takes the touches on it ({what}; over {hud.Toast.Over})");
        }

        /// <summary>
        /// A tap where the toast stands over the accordion must close the toast.
        /// </summary>
        IEnumerator TapFrame5ToastOver(string what)
        {
            var hud = bootstrap.Interface;
            var toast = hud.Toast.Element;
            // Taps the toast element itself and passes a condition on the toast having gone; the
            // Check after four more frames records the outcome either way.
            yield return TapInterface(toast, "the toast over the accordion (" + what + ")",
                false, false, null,
                () => !hud.Toast.Visible);
            yield return Frames(4);
            Check(!hud.Toast.Visible, "a tap on the toast over the accordion closes it (" + what + ")");
        }

        /// <summary>
        /// Runs a toast and then a notice through one screen state named by what. It shows the long
        /// toast and measures it alone and beside the Graphics panel, hides it, then shows and
        /// clears an update notice while comparing the list's row count. fullPage marks a page
        /// whose rows fill the list, the case where a phone is expected to lose rows under a
        /// notice.
        /// </summary>
        IEnumerator CheckFrame5ToastAndNotice(string what, bool fullPage)
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var list = ui.Q("frame-plant-display");
            var toast = hud.Toast.Element;
            var sizes = InterfaceLayout.Tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            var verbsTop = ui.Q<RoundButton>("frame-collect").worldBound.yMin;
            // Clears any new-mission pop-up first, so the toast measured is the long one shown
            // next.
            yield return CloseNewMissionPopUp();
            hud.Toast.Show(Frame5LongToast, OfflineStartSeconds);
            yield return Frames(8);
            Check(Frame5Shows(toast), "a toast shows with the plant list open (" + what + ")");
            // FMM§10.7's reading is the rectangle's clearance from the list and the page's corner
            // cluster - edges, not centres, so a toast capped shorter than its one text line keeps
            // clear wherever its box happens to sit.
            Check(!toast.worldBound.Overlaps(list.worldBound),
                $"a toast stands clear of the plant list ({what}: {toast.worldBound}, {list.worldBound})");
            // Every round button of the verbs that shows: the toast stands above them all, or ends
            // left of the leftmost.
            var reach = new[] { "frame-collect", "frame-fertilize", "frame-raze", "frame-fence", "frame-delete" }
                .Select(n => ui.Q(n)).Where(Frame5Shows).Select(v => v.worldBound.xMin).DefaultIfEmpty(float.PositiveInfinity).Min();
            Check(toast.worldBound.yMax <= verbsTop || toast.worldBound.xMax <= reach,
                $"a toast stands above the verbs or left of them ({what}: {toast.worldBound}, the verbs from {reach})");
            var brush = ui.Q("frame-brush");
            Rect? brushBox = Frame5Shows(brush) ? brush.worldBound : null;
            // gap holds only when Brush shows to the toast's right, the toast ends at least 3.5 pt
            // before Brush, and Brush sits wholly above slot 0. With Brush at xMin 210, a toast
            // ending at 206 qualifies and one ending at 208 does not.
            var gap = brushBox is Rect besideBrush && besideBrush.xMin > toast.worldBound.xMin
                && toast.worldBound.xMax <= besideBrush.xMin - 3.5f
                && besideBrush.yMax <= ui.Q("frame-slot-0").worldBound.yMin;
            // Only a phone needs the long toast near its full width, unless it ends left of Brush
            // above the slots.
            if (!InterfaceLayout.Tablet)
                Check(toast.worldBound.width >= sizes.ToastWidth - 8f || gap,
                    $"a long toast is nearly its full width on a phone, or ends left of Brush above the slots ({what}: {toast.worldBound}, Brush {brushBox})");
            // The capture's name says what it shows; the log copy names the numbers behind it.
            Debug.Log($"Frame5Toast {what}: {toast.worldBound.x:0.#} {toast.worldBound.y:0.#} {toast.worldBound.width:0.#} {toast.worldBound.height:0.#}");
            // Spaces in what become dashes, so the snapshot name carries none.
            yield return Frame5Snapshot("frame5-toast-" + what.Replace(' ', '-'));
            // Alongside the Graphics panel (FMM§12.4) the toast stands off the panel.
            hud.SetGraphicsPanel(true);
            yield return Frames(8);
            var panel = ui.Q("frame-graphics");
            Check(Frame5Shows(panel), $"the Graphics panel opens with a selection ({what})");
            Check(Frame5Shows(toast), $"a toast still shows beside the Graphics panel ({what})");
            Check(!toast.worldBound.Overlaps(panel.worldBound),
                $"a toast stands clear of the Graphics panel ({what}: {toast.worldBound}, {panel.worldBound})");
            // The toast standing over the accordion (FMM§10.5/§10.7), where the layout put it there.
            if (hud.Frame5ToastOverForTest is Rect accordion)
            {
                // Runs only when the interface reports an accordion rectangle for the toast. The
                // Graphics panel is passed as the area the toast must not overlap.
                CheckFrame5ToastOver("beside the Graphics panel (" + what + ")", toast.worldBound, accordion, panel.worldBound);
                yield return Frame5Snapshot("frame5-toast-over-" + what.Replace(' ', '-'));
            }
            // Closes the panel and hides the toast before the notice, so neither sits on the page
            // during the notice measurements.
            hud.SetGraphicsPanel(false);
            hud.Toast.Hide();
            yield return Frames(8);
            // Then an update notice (FMM§10.6/§10.7): measured while a notice holds the page's top,
            // off the plant list and above the verbs.
            // What the plant page showed before the notice, read off the built rows, to hold the new
            // page's tally against.
            var rowsBefore = hud.PlantDisplayRows.Count();
            // The call with null further on is what removes this notice before the rows are
            // counted again.
            hud.ShowUpdateNoticeForTest("Staging version 99 is available. Download it from staging.cylenex.example.");
            yield return Frames(12);
            var notice = ui.Q("update-notice");
            Check(Frame5Shows(notice), $"a notice shows with the plant list open ({what})");
            Check(Frame5Shows(list), $"the plant list shows under a notice ({what})");
            Check(!notice.worldBound.Overlaps(list.worldBound),
                $"a notice stands clear of the plant list ({what}: {notice.worldBound}, {list.worldBound})");
            Check(list.worldBound.yMax <= verbsTop + 0.5f,
                $"under a notice, the plant list still ends above the verbs ({what}: {list.worldBound})");
            // A notice over the list's own column lowers the list below it (FMM§10.5); a full page on a
            // phone then shows fewer rows, and with the notice beside the list it keeps them.
            var beside = Mathf.Min(notice.worldBound.xMax, list.worldBound.xMax) - Mathf.Max(notice.worldBound.xMin, list.worldBound.xMin) > ClickRiseRatio;
            if (beside)
                Check(list.worldBound.yMin >= notice.worldBound.yMax - 0.5f,
                    $"a notice over the list's column moves the list down ({what}: {notice.worldBound}, {list.worldBound})");
            // Row counts are compared only for a full page on a phone; in every other case this
            // check does not run.
            if (fullPage && !InterfaceLayout.Tablet)
                Check(beside ? hud.PlantDisplayRows.Count() < rowsBefore : hud.PlantDisplayRows.Count() == rowsBefore,
                    $"under a notice a full page shows fewer rows, beside one it keeps them ({(beside ? "under" : "beside")}: {rowsBefore}, {hud.PlantDisplayRows.Count()})");
            yield return Frame5Snapshot("frame5-notice-" + what.Replace(' ', '-'));
            hud.ShowUpdateNoticeForTest(null);
            yield return Frames(12);
            Check(Frame5Shows(list), $"the plant list shows after a notice ({what})");
            // Matching the count from before the notice confirms the page rebuilt to its earlier
            // rows once the notice left.
            Check(hud.PlantDisplayRows.Count() == rowsBefore,
                $"the page's rows come back after a notice ({what}: {rowsBefore}, {hud.PlantDisplayRows.Count()})");
        }

        /// <summary>
        /// The open list's header (FMM§9.3): Sort's words fit their chip, and a touch turns through the
        /// shipped orders - the words repainting - coming back to the first once a cycle ends; Clear
        /// stands where offered. The rows themselves are read in the list's row check.
        /// </summary>
        IEnumerator CheckPouchListHeader(VisualElement ui, VisualElement pouch)
        {
            var sort = pouch.Q<Button>("pouch-sort");
            // Clear may be absent; a null clear only ever makes the comparisons below false, never
            // throws.
            var clear = pouch.Q<Button>("pouch-empty-slot");
            var words = sort?.Q<Label>(className: "fr5-list-button-word");
            var header = pouch.Q(className: "fr5-list-header");
            Check(sort != null && words != null && header != null,
                "the pouch list's header has Sort");
            // Without Sort, its label or the header, nothing else here can be measured, so the
            // coroutine ends after the failure.
            if (sort == null || words == null || header == null) yield break;
            Check(pouch.Q<Label>(className: "fr5-list-title") == null,
                "the pouch list's header has no title");
            // Only shown buttons count, so a hidden Clear neither breaks the at-most-Clear rule
            // nor gets its position checked.
            var chips = header.Query<Button>().ToList().Where(Frame5Shows).ToList();
            Check(chips.Contains(sort)
                && chips.All(c => c == sort || c == clear),
                "the pouch list's header holds Sort and at most Clear (" + string.Join(", ", chips.Select(c => c.name)) + ")");
            if (!chips.Contains(sort)) yield break;
            var box = header.worldBound;
            // Sort's left edge may sit no further in from the header's left than the header's left
            // padding plus 1 pt.
            Check(sort.worldBound.xMin - box.xMin <= header.resolvedStyle.paddingLeft + 1f,
                $"Sort stands at the header's left ({sort.worldBound}, the header {box})");
            if (chips.Contains(clear))
            {
                Check(box.xMax - clear.worldBound.xMax <= header.resolvedStyle.paddingRight + 1f,
                    $"Clear stands at the header's right ({clear.worldBound}, the header {box})");
                // The edges' own gap is the check.
                var clearGap = clear.worldBound.xMin - sort.worldBound.xMax;
                // 7.5 rather than 8 accepts a gap that layout rounding leaves half a point short.
                Check(clearGap >= 7.5f,
                    $"Sort and Clear stand at least 8 pt apart ({clearGap:0.#} pt: \"{words.text}\")");
            }
            // The label's natural text width, measured with no size limit on either axis, is
            // compared with the width it was laid out at, with 0.5 pt of slack; the interface's
            // own cut flag must also be clear.
            var fit = words.MeasureTextSize(words.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
            Check(fit <= words.worldBound.width + 0.5f && !bootstrap.Interface.PouchListHeaderCut,
                $"Sort's words fit its chip (\"{words.text}\", {fit:0.#} pt in {words.worldBound.width:0.#})");
            CheckPouchListRows(pouch);
            // A touch turns the order, and the words show the one it is in.
            var before = words.text;
            // Collects the words before the first touch and after every touch, for the prefix
            // check at the end.
            var seen = new List<string> { words.text };
            yield return TapInterface(sort, "Sort");
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
            seen.Add(words.text);
            Check(words.text != before,
                $"a touch on Sort changes the sort ({before}, {words.text})");
            // Steps through the cycle the orders define and comes back to the first, whatever their
            // number.
            var orders = bootstrap.Interface.PouchListSortOrders;
            // One touch has already been made, so orders minus one more bring the total to orders.
            // With 3 orders that is two more, three touches in all. With orders at 1 or fewer, the
            // loop makes no touch.
            for (int i = 1; i < orders; i++)
            {
                yield return TapInterface(sort, "Sort, back to the first");
                bootstrap.Interface.ForceRefresh();
                yield return Frames(6);
                seen.Add(words.text);
            }
            Check(words.text == before,
                $"the touches on Sort, one per order, come back to the first ({orders} orders; {before}, {words.text})");
            // Each recorded label must carry the prefix and something after it; a bare prefix
            // fails.
            Check(seen.All(w => w.StartsWith("Sort: ") && w.Length > "Sort: ".Length),
                $"Sort's words start with \"Sort: \" before a touch and after each ({orders} orders; {string.Join(" | ", seen)})");
        }

        /// <summary>The map's corners and grip, re-read where the present map's figure stands now - every
        /// measurement before each settle's prediction, since the head measures from the foot, a context whose
        /// layout can stay old for many frames when a fold has emptied it (frame5-evo-2026-07-09.md).</summary>
        Dictionary<string, Rect> Frame5RestNow()
        {
            var hud = bootstrap.Interface;
            var screen = hud.InterfaceRoot.worldBound;
            // A simulated screen size, when set, replaces the root's measured width and height.
            var width = InterfaceLayout.Simulated?.Width ?? screen.width;
            var height = InterfaceLayout.Simulated?.Height ?? screen.height;
            // Insets and corner radius are read for the panel's current scale, so the prediction
            // follows the same scale as the measured elements.
            var inset = InterfaceLayout.SafeInsets(hud.Panel.scale);
            var radius = InterfaceLayout.CornerRadius(hud.Panel.scale);
            var tablet = InterfaceLayout.Tablet;
            // The overlays shown now are the page's own state, not the parts' (FMM§8.3: the map sits
            // full-width when the missions half has folded, whatever the head behind it holds).
            var dogs = hud.Frame5DogsShownForTest;
            // Only the dog and map overlay states are taken from the live page; the four nulls are
            // passed as shown.
            var map = hud.Frame5MapShownForTest;
            return Frame5Layout.Rest(width, height, inset, radius, tablet, null, null, null, null, dogs, map);
        }

        /// <summary>The slack the full-width map's positions carry beside the exact frame - a
        /// scaled pixel and half a point. The corners' formula is exact arithmetic, but its inputs
        /// come off the panel's scale, so the checks that compare against the formula's numbers allow
        /// that much over the measure's own pixel.</summary>
        float Frame5EdgeSlack()
            => 1f / Mathf.Max(0.01f, bootstrap.Interface.InterfaceRoot.panel?.scaledPixelsPerPoint ?? 1f) + 0.5f;

        /// <summary>
        /// The pouch strip (FMM§10.7): the one plate the slots stand on,
        /// laid before them and only wide enough for the case's five corners - so its left lies
        /// under slot 1's left corner, inside slot 5's right one, and its top inside every slot
        /// (slot 1's inside corners are the left end). An edge of the strip out from under a slot is
        /// a plate poking through the case. Every claim is a rectangle the layout computed and
        /// laid; nothing is pixel-read. Where the Assign tab stands, it sits on the strip's top edge.
        /// </summary>
        void CheckFrame5PouchStrip(string state, int slots = 5)
        {
            var hud = bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var strip = hud.Frame5PouchStripForTest;
            Check(Frame5Shows(strip), $"{state}: the pouch strip shows");
            // With no strip shown, nothing else can be compared, so the checks end after the
            // failure.
            if (!Frame5Shows(strip)) return;
            var box = strip.worldBound;
            var slack = Frame5EdgeSlack();
            // Every slot the page has, not only the live pouch's five.
            var cells = Enumerable.Range(0, slots).Select(i => ui.Q($"frame-slot-{i}")?.parent)
                .Where(c => c != null).ToList();
            // A cell is listed when any edge lies outside the strip by more than slack. With slack
            // 1.0 and the strip at xMin 100, a cell at 99 passes and one at 98.9 is listed.
            var over = cells.Where(c => c.worldBound.xMin < box.xMin - slack || c.worldBound.xMax > box.xMax + slack
                || c.worldBound.yMin < box.yMin - slack || c.worldBound.yMax > box.yMax + slack).Select(c => $"{c.name} {c.worldBound}").ToList();
            // Slots or parents that are not found are dropped before counting, so a missing slot
            // fails through the count rather than through the list.
            Check(cells.Count == slots && over.Count == 0,
                $"{state}: the pouch strip lies behind all {slots} slots ({box}; {cells.Count} slots, outside it: {string.Join("; ", over)})");
            var assign = ui.Q("frame-assign-tab");
            // With no Assign tab showing, the strip check stands alone.
            if (!Frame5Shows(assign)) return;
            var tab = assign.worldBound;
            // The tab's bottom must meet the strip's top within slack, and both of the tab's ends
            // must stay within the strip's ends.
            Check(Mathf.Abs(tab.yMax - box.yMin) <= slack && tab.xMin >= box.xMin - slack && tab.xMax <= box.xMax + slack,
                $"{state}: Assign stands on the strip's top edge, inside its ends (Assign {tab}, the strip {box})");
        }
    }
}
