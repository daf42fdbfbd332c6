/*
 * Runs as a coroutine that puts up to 24 species on the project cells nearest the origin and
 * selects those cells. It then measures the laid-out bounds of the plant list against the plan
 * that Frame5Layout.Verbs computes for the same screen size, safe insets, corner radius and device
 * kind. Each yield gives Unity frames to lay out and draw before the next measurement, and every
 * state change is followed by ForceRefresh and a few Frames. With the pouch list opened beside the
 * plant list, it checks a toast, the pouch list's foot, its name width, scroll line and target
 * ring, then closes the list and deselects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// The caller must drive this enumerator so frames pass at each yield, because the checks
        /// read bounds that only settle after layout.
        /// </summary>
        IEnumerator CheckFrame5PlantList() {
            var hud = this.bootstrap.Interface;
            var ui = hud.InterfaceRoot;
            var controller = this.bootstrap.Controller;
            var list = ui.Q("frame-plant-display");
            var whole = ui.worldBound;
            // When a simulated size is set it overrides the root's own bounds, so the plan matches
            // the screen being simulated. The same fallback feeds Frame5Layout.Rest further down.
            var plan = Frame5Layout.Verbs(Torlavex.UI.InterfaceLayout.Simulated?.Width ?? whole.width, Torlavex.UI.InterfaceLayout.Simulated?.Height ?? whole.height,
                Torlavex.UI.InterfaceLayout.SafeInsets(hud.Panel.scale), Torlavex.UI.InterfaceLayout.CornerRadius(hud.Panel.scale), Torlavex.UI.InterfaceLayout.Tablet);
            var column = plan["plant list"];
            bool tablet = Torlavex.UI.InterfaceLayout.Tablet;
            var sizes = tablet ? Frame5Layout.Tablet : Frame5Layout.Phone;
            // This is the number of rows that fit between the header's bottom and the column's
            // bottom. For example, a 300 pt gap with a PlantRow of 40 gives 7.5, which RoundToInt
            // takes to 8.
            int plannedRows = Mathf.RoundToInt((column.yMax - plan["plant header"].yMax) / sizes.PlantRow);
            // Cells are ordered by squared distance from the origin in x and z, so the nearest
            // come first. Take(72) yields fewer cells if the site has fewer.
            List<SiteData.Cell> cells = bootstrap.Site.ProjectCells.OrderBy(c => c.x * c.x + c.z * c.z).Take(72).ToList();
            // The loop below indexes cells[i] once per species, so it needs at least as many cells
            // as seeded species.
            List<SpeciesCatalog.Entry> seeded = controller.Catalog.Species.Take(24).ToList();
            for (int i = 0; i < seeded.Count; i++) {
                // Each species is seeded before it is planted on its own cell, so the plant action
                // has seed of that species to use.
                controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = seeded[i].id, ["amount"] = 4 });
                controller.DevAction(new JObject { ["type"] = "plant", ["cell"] = cells[i].index, ["species"] = seeded[i].id });
            }
            // The wait ends once the chosen cells' residents hold more than 8 distinct species,
            // not all 24, with 15f passed as the limit.
            yield return WaitFor(() => cells.SelectMany(c => SiteRules.Residents(WorldCells.Hex(World, c.index))).Select(p => (string)p["species"]).Distinct().Count() > 8, 15f);
            yield return OpenRoomyQueue();
            // Replace swaps any earlier selection for all the chosen cells, and the plant list is
            // expected to show for this selection.
            controller.ApplySelection(cells.Select(c => c.index), SiteController.SelectOp.Replace, true);
            hud.ForceRefresh();
            yield return Frames(12);
            // The HUD is refreshed on both sides of the camera settling, so the bounds read next
            // come after the camera has stopped.
            yield return WaitFor(() => ((ISiteCamera)bootstrap.CameraController).Settled, 10f);
            hud.ForceRefresh();
            yield return Frames(6);
            yield return CloseNewMissionPopUp();
            Check(Frame5Shows(list), "the plant list shows with a selection");

            // The list stands under the mission box, in the column the plan keeps it in
            var box = list.worldBound; box.position -= whole.position;
            Debug.Log(string.Format("Frame5PlantList {0:0.##} {1:0.##} {2:0.##} {3:0.##} rows {4}",
                box.x, box.y, box.width, box.height, hud.PlantDisplayRows.Count()));
            // The tolerance is one physical pixel in points, capped by FallFrameMedianLimit, plus
            // half a point. At 2 pixels per point it is 0.5 + 0.5 = 1 pt when the cap is at least
            // 0.5.
            var grain405 = Mathf.Min(1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint), FallFrameMedianLimit) + 0.5f;
            Check(Mathf.Abs(box.y - column.y) <= grain405 && Mathf.Abs(box.x - column.x) <= grain405 && Mathf.Abs(box.width - column.width) <= grain405,
                string.Format("the plant list stands at the top of its column, under the mission box ({0}, the column {1})", box, column));
            // The plant list hangs from the mission box's line, its header where the plan has it
            var tracker = ui.Q("frame-tracker");
            // These checks run only when the tracker element exists and the HUD reports it shown.
            if (tracker != null && hud.Frame5TrackerShown) {
                var header = list.Q(className: "fr-info-header").worldBound;
                // The plan's rect is root-relative, so the root's position is added back to
                // compare it with world bounds.
                var planHeader = plan["plant header"]; planHeader.position += whole.position;
                var line = tracker.worldBound;
                // The tolerance is 1 pt plus one pixel in points, capped at 2, plus 0.5. At 1
                // pixel per point it comes to 2.5 pt.
                var grain406 = 1f + Mathf.Min(1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint), 2f) + 0.5f;
                Check(Mathf.Abs(list.worldBound.yMin - line.yMax) <= 1f && Mathf.Abs(list.worldBound.xMin - line.xMin) <= 1f
                      && Mathf.Abs(list.worldBound.width - line.width) <= 1f && Mathf.Abs(header.yMin - planHeader.yMin) <= grain406 && Mathf.Abs(header.yMax - planHeader.yMax) <= grain406,
                    string.Format("the plant list hangs from the mission box's line, its header where the plan has it ({0}, the header {1}, the plan's {2}, the line {3})",
                        list.worldBound, header, planHeader, line));
            }
            // Its bottom stays above the verbs
            var collect = ui.Q<RoundButton>("frame-collect");
            var peek = list.worldBound;
            // A gap of at least 4 pt must remain between the list's bottom and Collect's top.
            Check(peek.yMax <= collect.worldBound.yMin - 4f,
                string.Format("the plant list ends above the verbs ({0}, Collect {1})", list.worldBound, collect.worldBound));
            CheckEdges("the plant list");

            // A row is the row the plan gives and holds what its words need: the name starts it,
            // the seeds trail after, and nothing runs out of the row
            var rows = hud.PlantDisplayRows.ToList();
            // The page must hold exactly the planned count. The second clause fails the check when
            // the plan itself gives no rows.
            Check(rows.Count == plannedRows && rows.Count >= 1,
                string.Format("a page holds the rows the plan gives ({0}, the plan {1})", rows.Count, plannedRows));
            for (int i = 0; i < rows.Count; i++) {
                // Rows are found by the name frame-row-i, so on-screen row i must match entry i of
                // PlantDisplayRows.
                var row = ui.Q<Button>("frame-row-" + i);
                // The height tolerance is 1 pt plus one pixel in points. At 3 pixels per point a
                // row passes within about 1.33 pt of PlantRow.
                Check(Mathf.Abs(row.worldBound.height - sizes.PlantRow) <= 1f + 1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint),
                    string.Format("a row is as tall as the plan says ({0}: {1}, {2})", i, row.worldBound.height, sizes.PlantRow));
                var name = row.Q<Label>(className: "fr-info-name");
                var middle = row.Q<Label>(className: "fr-info-middle");
                var seeds = row.Q<Label>(className: "fr-info-seeds");
                // A label with empty text is exempt from this line check and the next, because its
                // bounds need not share the name's line.
                Check(Mathf.Abs(name.worldBound.center.y - seeds.worldBound.center.y) <= ClickRiseRatio || string.IsNullOrEmpty(seeds.text),
                    string.Format("a row is one line ({0}: {1}, {2})", i, name.worldBound, seeds.worldBound));
                Check(Mathf.Abs(name.worldBound.center.y - middle.worldBound.center.y) <= ClickRiseRatio || string.IsNullOrEmpty(middle.text),
                    string.Format("a row's middle stands on the same line ({0}: {1}, {2})", i, name.worldBound, middle.worldBound));
                // The name's right edge may overlap the seeds' left edge by up to half a point.
                Check(name.worldBound.xMax <= seeds.worldBound.xMin + 0.5f || string.IsNullOrEmpty(seeds.text),
                    string.Format("a row's name stands left of its seeds ({0})", i));
                // Only the name's centre must lie inside the row.
                Check(row.worldBound.Contains(name.worldBound.center), string.Format("a row's name stands in the row ({0})", i));
            }

            // The Hex Info bar: its summary and the toggle's hint show whole inside the bar, with no page words
            var info = list.Q(className: "fr-info-header").worldBound;
            var title = list.Q<Label>(className: "fr-info-title");
            var hint = list.Q<Label>("frame-info-hint");
            var pageLabel = list.Q<Label>(className: "fr-info-page");
            bool hintApart, wordsApart;
            // There are two header layouts. With Hud.Frame5 set, the bar holds a words frame with
            // a summary and toggle hint and shows no page label. Otherwise, it holds a title and a
            // page label.
            if (Hud.Frame5) {
                var pocketRect = hud.PlantListWordsForTest.worldBound;
                // The inner right wall is the frame's right edge less its right padding, plus half
                // a point of slack.
                var pocketWall = pocketRect.xMax - hud.PlantListWordsForTest.resolvedStyle.paddingRight + 0.5f;
                string pocketDetail = null;
                // Bar words stand inside the words frame and the whole bar
                foreach (var word in hud.PlantListWordsForTest.Children()) {
                    if (!Frame5Shows(word)) continue;
                    var wr = word.worldBound;
                    string wordName = string.IsNullOrEmpty(word.name) ? word.GetType().Name : word.name;
                    // A word fails when it passes the inner wall or reaches more than 1 pt above
                    // or below the bar.
                    if (wr.xMax > pocketWall || wr.yMin < info.yMin - 1f || wr.yMax > info.yMax + 1f) {
                        pocketDetail = string.Format("{0} ({1:0.#} vs {2:0.#}, y {3:0.#}..{4:0.#} vs {5:0.#}..{6:0.#})",
                            wordName, wr.xMax, pocketWall, wr.yMin, wr.yMax, info.yMin, info.yMax);
                        break;
                    }
                    // Labels set to ellipsis are left out, so only labels without an ellipsis must
                    // fit their measured text within their content width.
                    if (word is Label p && p.resolvedStyle.textOverflow != TextOverflow.Ellipsis && Fit(p) > p.contentRect.width + 0.5f) {
                        pocketDetail = $"{wordName} \"{p.text}\" ({Fit(p):0.#} pt in {p.contentRect.width:0.#})";
                        break;
                    }
                }
                // This tolerance is the larger of ClickRiseRatio and 1 pt plus one pixel in
                // points.
                var grainEdge = Mathf.Max(ClickRiseRatio, 1f + 1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint));
                // The hint counts as apart when it is absent or hidden, or when it lies wholly
                // right of the title or wholly below it. Both side-by-side and stacked layouts
                // pass.
                hintApart = hint == null || !Frame5Shows(hint) || (title.worldBound.xMax <= hint.worldBound.xMin + 0.5f || title.worldBound.yMax <= hint.worldBound.yMin + grainEdge);
                // Every part must hold at once: the title fits, no word failed, the hint is apart,
                // the title's centre is in the bar, and no page label shows.
                wordsApart = Fit(title) <= title.contentRect.width + 0.5f && pocketDetail == null && hintApart
                             && info.Contains(title.worldBound.center) && (pageLabel == null || !Frame5Shows(pageLabel));
                Check(wordsApart,
                    string.Format("the Hex Info bar shows its summary and toggle hint whole inside the bar, with no page words (\"{0}\", fail {1}, apart {2}, box {3}, the bar {4})",
                        hud.HexSummaryVisibleTextForTest(), pocketDetail ?? "none", hintApart, pocketRect, info));
                // The bar's height must equal BoxLine for this device kind, within the larger of 1
                // pt and Frame5EdgeSlack.
                Check(Mathf.Abs(info.height - Frame5Layout.BoxLine(tablet)) <= Mathf.Max(1f, Frame5EdgeSlack()),
                    string.Format("the Hex Info bar is one bar tall ({0})", info.height));
            } else {
                // The title and page label count as apart either side by side, with half a point
                // of slack, or stacked, with ClickRiseRatio of slack.
                wordsApart = title.worldBound.xMax <= pageLabel.worldBound.xMin + 0.5f || title.worldBound.yMax <= pageLabel.worldBound.yMin + ClickRiseRatio;
                Check(Fit(title) <= title.contentRect.width + 0.5f && Fit(pageLabel) <= pageLabel.contentRect.width + 0.5f
                      && wordsApart && info.Contains(title.worldBound.center) && info.Contains(pageLabel.worldBound.center),
                    string.Format("the plant list's header shows its title and page whole, apart, in the header (\"{0}\" {1:0.#} pt in {2:0.#}, \"{3}\" {4:0.#} in {5:0.#}, {6} {7}, the header {8})",
                        title.text, Fit(title), title.contentRect.width, pageLabel.text, Fit(pageLabel), pageLabel.contentRect.width, title.worldBound, pageLabel.worldBound, info));
            }
            CheckFrame5PlantListPlace("the plant list");
            yield return CheckFrame5ToastAndNotice("full page", true);
            yield return Frame5Snapshot("frame5-plants");
            // At most the first three rows are tapped, each at three heights.
            for (int i = 0; i < Mathf.Min(rows.Count, 3); i++) {
                var row = ui.Q<Button>("frame-row-" + i);
                var bound = row.worldBound;
                // A touch near the row's own edge picks that row, and the same touch again unpicks it
                foreach ((float y, string where) in new[] { (bound.yMin + 3f, "top"), (bound.center.y, "middle"), (bound.yMax - 3f, "bottom") }) {
                    yield return TapInterface(row, $"row {i} near its {where}", false, false, new Vector2(bound.center.x, y));
                    hud.ForceRefresh();
                    yield return Frames(5);
                    var askedAt = hud.PlantDisplayRows.ToList();
                    // The tapped row must be picked and must be the only picked row. The index
                    // test guards the lookup when the list holds fewer rows.
                    Check(i < askedAt.Count && askedAt[i].Item3 && askedAt.Count(r => r.Item3) == 1,
                        $"a touch near a row's edge picks that row alone ({i}, {where}: {string.Join(",", askedAt.Select(r => r.Item3))})");
                    // The row is queried again and tapped at the same point, and this second tap
                    // must leave no row picked.
                    yield return TapInterface(ui.Q<Button>("frame-row-" + i), $"row {i} again", false, false, new Vector2(bound.center.x, y));
                    hud.ForceRefresh();
                    yield return Frames(5);
                    Check(hud.PlantDisplayRows.All(r => !r.Item3), "the same touch unpicks it");
                }
            }
            var nextPage = ui.Q<Button>("frame-info-next");
            // Paging is checked by comparing the first row's name before and after each tap. A
            // missing or hidden next button fails outright, since this selection is expected to
            // span more than one page.
            if (nextPage != null && Frame5Shows(nextPage)) {
                var first = hud.PlantDisplayRows.First().Item2;
                yield return TapInterface(nextPage, "the next page", false, false);
                hud.ForceRefresh();
                yield return Frames(5);
                Check(hud.PlantDisplayRows.First().Item2 != first, "the next page shows other rows");
                yield return TapInterface(ui.Q<Button>("frame-info-previous"), "the page before", false, false);
                hud.ForceRefresh();
                yield return Frames(5);
                Check(hud.PlantDisplayRows.First().Item2 == first, "the page before shows the first rows again");
            } else {
                Check(false, "a list longer than a page shows its page buttons");
            }
            // Each colour is drawn behind the list in turn, snapshotted, then removed.
            var registerPalettes = new (string name, Color background)[] { ("white", Color.white), ("black", Color.black) };
            for (int i = 0; i < registerPalettes.Length; i++) {
                var (palette, background) = registerPalettes[i];
                // Glass check: a stand-in backdrop behind the glass card, the pixels read below
                var behind = new VisualElement { name = "frame5-test-backdrop", pickingMode = PickingMode.Ignore };
                behind.style.position = Position.Absolute;
                // box is root-relative, and the backdrop spans from 24 pt left of the list to its
                // right edge, and from 4 pt above it to 4 pt below.
                behind.style.left = box.x - 24f; behind.style.top = box.y - 4f;
                behind.style.width = box.width + 24f; behind.style.height = box.height + 8f;
                behind.style.backgroundColor = background;
                // Inserting at the list's own index places the backdrop before the list among its
                // siblings, so it draws behind the list.
                list.parent.Insert(list.parent.IndexOf(list), behind);
                yield return Frames(4);
                Debug.Log(string.Format("Frame5Glass {0} {1:0.##} {2:0.##} {3:0.##} {4:0.##} of {5:0.##} {6:0.##}"
                    , palette, list.worldBound.x, list.worldBound.y, list.worldBound.width, list.worldBound.height, ui.worldBound.width, ui.worldBound.height));
                yield return Snapshot("frame5-plants-" + palette);
                // The backdrop is removed before the next colour, so only one stands at a time.
                behind.RemoveFromHierarchy();
            }
            var assign = ui.Q<RoundButton>("frame-assign");
            yield return TapInterface(assign, "Assign, with the plant list open", true, false);
            yield return Frames(20);
            var sheet = ui.Q("frame5-pouch-list");
            Check(hud.PouchListShown && Frame5Shows(list), "the pouch list opens beside the plant list");
            // The pouch list must end at or left of the plant list's left edge, with no tolerance.
            Check(sheet.worldBound.xMax <= list.worldBound.xMin,
                string.Format("the two lists stand apart ({0}, {1})", sheet.worldBound, list.worldBound));
            var h = Torlavex.UI.InterfaceLayout.Simulated?.Width ?? whole.width;
            var v = Torlavex.UI.InterfaceLayout.Simulated?.Height ?? whole.height;
            var safe = Torlavex.UI.InterfaceLayout.SafeInsets(hud.Panel.scale);
            var radius = Torlavex.UI.InterfaceLayout.CornerRadius(hud.Panel.scale);
            var fit = tablet;
            var eligible = hud.Frame5DogsShownForTest;
            var idleRail = hud.Frame5MapShownForTest;
            // Rest takes the same screen inputs given to Verbs plus the HUD's two shown-for-test
            // flags. Its result is the layout the pouch list's foot is measured against.
            var rest = Frame5Layout.Rest(h, v, safe, radius, fit, null, null, null, null, eligible, idleRail);
            // A new-mission pop-up is raised before the toast, so the toast is placed while the
            // pop-up and both lists are up.
            hud.ShowNewMissionForTest();
            hud.ForceRefresh();
            yield return Frames(8);
            Check(hud.NewMissionShown, "the test raises a new mission's pop-up");
            hud.Toast.Show(Frame5LongToast, OfflineStartSeconds, null);
            yield return Frames(8);
            Check(Frame5Shows(hud.Toast.Element), "a toast shows with both lists open");
            var both = hud.Toast.Element.worldBound;
            var toastOver = hud.Frame5ToastOverForTest;
            // When the HUD reports a toast-over rect, placement is checked against it. Otherwise,
            // on phones the toast must clear both lists and end left of the plant list, and on
            // tablets no placement check runs.
            if (toastOver is Rect overR) {
                CheckFrame5ToastOver("with both lists open", both, overR, sheet.worldBound);
            } else if (!Torlavex.UI.InterfaceLayout.Tablet) {
                Check(!both.Overlaps(sheet.worldBound) && !both.Overlaps(list.worldBound) && both.xMax <= list.worldBound.xMin + 0.5f,
                    string.Format("a toast stands clear of the two lists, left of the plant list ({0}, {1}, {2})", both, sheet.worldBound, list.worldBound));
            }
            Debug.Log(string.Format("Frame5Toast both lists: {0:0.#} {1:0.#} {2:0.#} {3:0.#}", both.x, both.y, both.width, both.height));
            yield return Frame5Snapshot("frame5-toast-both-lists");
            // The over rect is tapped only when one was reported.
            if (toastOver.HasValue) yield return TapFrame5ToastOver("with both lists open");
            hud.Toast.Hide();
            yield return Frames(8);
            yield return CloseNewMissionPopUp();
            var slot0 = ui.Q("frame-slot-0");
            // The foot is the pouch list's planned bottom, which is root-relative, plus the root's
            // world y.
            var totalRow = ui.worldBound.y + Frame5Layout.PouchList(rest, tablet, false, null, null, float.NaN).yMax;
            float lift = Mathf.Min(1f / Mathf.Max(0.01f, ui.panel.scaledPixelsPerPoint), FallFrameMedianLimit) + 0.5f;
            // The list may end up to lift below the foot and up to 3 pt above it. With a lift of 1
            // pt, a bottom 2 pt above the foot passes and one 1.5 pt below fails.
            Check(sheet.worldBound.yMax <= totalRow + lift && totalRow - sheet.worldBound.yMax <= 3f,
                string.Format("the pouch list stands on its foot ({0}, the foot {1}, slot 1 {2})",
                    sheet.worldBound, totalRow, slot0.worldBound));

            // The longest name's words fit their row
            var peekName = sheet.Q<Label>(className: "fr5-row-name");
            // The check is skipped when no row name label is found or its font size has not
            // resolved.
            if (peekName != null && peekName.resolvedStyle.fontSize > 0) {
                // The Inter face the device draws
                if (UiFonts.Typeface != "inter") {
                    Check(false, "the pouch name checks need the face phones and tablets draw; run -frame5Test with -uiFont inter (this run draws " + UiFonts.Typeface + ")");
                } else {
                    // The hidden, absolutely placed probe copies the name label's face, weight and
                    // letter spacing, so its measured width follows the same font rules as a row
                    // name.
                    var probe = new Label("Canary Island date palm") { pickingMode = PickingMode.Ignore };
                    probe.style.unityFontDefinition = peekName.resolvedStyle.unityFontDefinition;
                    probe.style.unityFontStyleAndWeight = peekName.resolvedStyle.unityFontStyleAndWeight;
                    probe.style.letterSpacing = peekName.resolvedStyle.letterSpacing;
                    probe.style.fontSize = WatchSeconds; probe.style.position = Position.Absolute; probe.style.visibility = Visibility.Hidden;
                    ui.Add(probe);
                    // Two frames let the probe resolve its style before it is measured.
                    yield return Frames(2);
                    // The measured width is rescaled from the probe's resolved size to
                    // FootstepsWalkSeconds, so a width w measured at size s is reported as w *
                    // FootstepsWalkSeconds / s.
                    float peekWantedPt = probe.MeasureTextSize(probe.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x * FootstepsWalkSeconds / probe.resolvedStyle.fontSize;
                    probe.RemoveFromHierarchy();
                    Check(peekWantedPt <= 133.5f,
                        string.Format("the longest pouch name fits Frame5Layout.LongestName at 12 pt ({0:0.#} pt, the limit {1} pt)", peekWantedPt, Frame5Layout.LongestName));
                }
            }
            yield return CheckPouchListHeader(ui, sheet);

            // The list's scroll line, its gutter and the target slot's ring
            var scroll = sheet.Q<ScrollView>();
            // The overflow is positive when the content is taller than the viewport. Values within
            // 1 pt of zero skip both bar checks below.
            var peekOverflow = scroll.contentContainer.layout.height - scroll.contentViewport.layout.height;
            var listBar = sheet.Q(className: "fr5-list-bar");
            if (Mathf.Abs(peekOverflow) > 1f) {
                // The bar must show when the content overflows and stay hidden when the content is
                // shorter than the viewport.
                Check(listBar != null && Frame5Shows(listBar) == peekOverflow > 0f,
                    string.Format("a thin line shows when more rows scroll ({0:0.#} pt more)", peekOverflow));
            }
            if (peekOverflow > 1f && listBar != null && Frame5Shows(listBar)) {
                // Every row whose right edge reaches past 1 pt short of the bar's left edge is
                // collected, and any such row fails the check.
                var clipped = sheet.Query<Button>(null, "fr5-row").ToList()
                    .Where(r => r.worldBound.xMax > listBar.worldBound.xMin - 1f).Select(r => $"{r.worldBound.xMax:0.#}").ToList();
                Check(clipped.Count == 0, $"the scroll line stands in its own gutter, clear of the rows (the bar from x {listBar.worldBound.xMin:0.#}; rows ending at {string.Join(", ", clipped)})");
            }
            if (peekOverflow > 1f && listBar != null && Frame5Shows(listBar)) {
                // The thumb's height is the visible share of the content
                var rail = scroll.contentViewport.layout.height;
                var content = scroll.contentContainer.layout.height;
                // The track is the viewport height less 4 pt. The bar must match ListThumb's
                // length for that track, the visible height and the content height, within 1 pt.
                var wantedThumb = Frame5Layout.ListThumb(rail - 4f, rail, content);
                Check(Mathf.Abs(listBar.layout.height - wantedThumb) <= 1f, $"the scroll line's length is the list's share in view ({listBar.layout.height:0.#} pt of a {rail - 4f:0.#} pt track; {rail:0.#} of {content:0.#} pt in view; the rule {wantedThumb:0.#})");
            }
            var targets = ui.Query(null, "fr5-slot-target").ToList();
            // The ring is only looked up when exactly one element carries the target class, so
            // zero or several targets fail the check.
            var ring = targets.Count == 1 ? targets[0].Q(className: "fr-slot-ring") : null;
            Check(ring != null && Frame5Shows(ring) && ring.resolvedStyle.borderTopWidth >= 3.5f,
                $"the list's target slot shows its ring ({targets.Count} target slots; the ring {(ring == null ? "none" : $"{ring.resolvedStyle.borderTopWidth:0.#} pt")})");
            if (peekOverflow > 1f) {
                // The built-in scroller may be at most 4 pt wide, and the viewport must keep the
                // scroll view's full width within half a point.
                Check(scroll.verticalScroller.layout.width <= 4f && scroll.contentViewport.layout.width >= scroll.layout.width - 0.5f,
                    $"the scroll line takes no width from the tiles ({scroll.verticalScroller.layout}, {scroll.contentViewport.layout}, {scroll.layout})");
            }

            yield return Frame5Snapshot("frame5-pouch");
            yield return CheckFrame5PouchWindow("beside the plant list");
            yield return Frame5ClosePouchList("the lists");
            // Back to nothing selected, so the next check re-selects by its own hand
            yield return Frames(8);
            // Deselecting runs after the pouch list has closed and frames have passed, and the
            // refresh that follows lets the HUD drop the plant list before the next check.
            controller.Deselect();
            hud.ForceRefresh();
            yield return Frames(6);
        }

        /// <summary>The width a label's text needs on one line, in points.</summary>
        static float Fit(TextElement label) =>
            label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x;
    }
}
