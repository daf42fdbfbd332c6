/*
 * Measures the pouch list, its Close tab and its rows against the rectangles Frame5Layout
 * computes, and shows and measures every card face at a simulated screen shape. Every finding goes
 * to Check as a condition plus a message that carries the measured and expected rects, so one
 * failure does not stop the following checks. CheckFrame5PouchWindow reads the list in panel
 * coordinates, hands the tab to CheckFrame5CloseTab, then walks the rows once at the top and once
 * scrolled to the end. FrameClearAtShape points every panel at one shared render texture and
 * forces a layout. For each face it calls FrameClearShowFace and then FrameClearMeasure, and
 * afterwards it restores each panel's saved settings. The methods share bootstrap.Interface as the
 * hud and must finish their restore steps so later tests see the normal panels.
 */
namespace Torlavex.Play
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Torlavex.Globe;
    using Torlavex.UI;
    using UnityEngine;
    using UnityEngine.UIElements;
    
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Whether the Close tab is attached to the list's left edge at the list's
        /// height, clear of Turn left and inside the safe area, and whether its
        /// shape and its three triangles drew.
        /// </summary>
        void CheckFrame5CloseTab(VisualElement tab, VisualElement list, VisualElement turnLeft, string state)
        {
            // The first Check records a missing element, and the return that follows keeps the
            // measurements below from touching a null tab or list.
            Check(tab != null && list != null, $"{state}: the Close tab shows beside the pouch list");
            if (tab == null || list == null) return;
            
            Hud hud = bootstrap.Interface;
            Rect g = tab.worldBound;
            Rect l = list.worldBound;
            // One tolerance in points, used by every edge comparison in this method.
            float slack = Frame5EdgeSlack();
            // Turn left counts as an obstacle only while Frame5Shows reports it shown. Otherwise
            // it stays null and the overlap term passes.
            Rect? leftOfTab = Frame5Shows(turnLeft) ? turnLeft.worldBound : (Rect?)null;
            // The tab's right edge must meet the list's left edge, the tops must align, and the
            // tab may not end below the list. Its height must reach the smaller of one Tablet tab
            // line and the list's height. For example, with a 30 pt list and a 44 pt line, the
            // floor is 30 pt minus slack.
            Check(
                Mathf.Abs(g.xMax - l.xMin) <= slack
                && Mathf.Abs(g.yMin - l.yMin) <= slack
                && g.yMax <= l.yMax + slack
                && g.height >= Mathf.Min(Frame5Layout.TabLine(InterfaceLayout.Tablet), l.height) - slack
                && (leftOfTab == null || !g.Overlaps(leftOfTab.Value)),
                $"{state}: the Close tab is attached at the list's left edge from its top, clear of Turn left " +
                $"({g}, the list {l}, Turn left {leftOfTab})");
            
            // The worldBounds are panel coordinates, so the list's place in the
            // content root is their difference.
            Vector2 root = hud.InterfaceRoot.worldBound.position;
            // The list is passed to the layout in content-root coordinates, so the expected tab
            // comes back in the same space.
            Rect expect = Frame5Layout.CloseTab(Frame5RestNow(), new Rect(l.position - root, l.size), InterfaceLayout.Tablet);
            Check(
                Mathf.Abs(g.yMax - root.y - Mathf.Max(expect.yMax, expect.yMin + Mathf.Min(Frame5Layout.TabLine(InterfaceLayout.Tablet), l.height))) <= slack,
                $"{state}: the Close tab runs the list's height ({g.height:0.#} pt, expected {expect.height:0.#}; the list {l.height:0.#} pt)");
            // The safe area is stored in root coordinates and is shifted into panel coordinates on
            // the next line. Only its left edge is tested.
            Rect safe = Frame5RestNow()["safe area"];
            safe.position += hud.InterfaceRoot.worldBound.position;
            Check(
                g.xMin >= safe.xMin - slack,
                $"{state}: the Close tab stands inside the safe area ({g}, the safe area {safe})");
            
            // The drawn shape is a named child of the tab. If it is absent, the else branch
            // records a failure.
            VisualElement triangles = tab.Q("frame5-close-shape");
            if (triangles != null)
            {
                Rect b = triangles.worldBound;
                // Logs the measured sizes on every run, pass or fail, so a failing run still shows
                // the numbers.
                UnityEngine.Debug.Log($"Frame5CloseTab {state}: drawn {b.width:0.#} x {b.height:0.#} pt, touch {g.width:0.#} pt wide, the list {l.height:0.#} pt tall, {b.height / l.height:P0} of it");
                // Its share of a bar's width, attached to the list's edge and
                // inside the tab's touch band.
                Check(
                    Mathf.Abs(b.xMax - l.xMin) <= slack
                    && b.width < g.width - slack // inside its wider touch band
                    && Mathf.Abs(b.width - 0.7f * Frame5Layout.TabLine(InterfaceLayout.Tablet)) <= slack,
                    $"{state}: the Close tab draws its share of a bar wide on the list's edge, inside its wider touch area " +
                    $"({0.7f:P0}: {b}, touch {g})");
                // The shape may not exceed 75% of the list's height. Falling short passes if it
                // stops within 2 pt above Turn left's top or is at least one tab line tall.
                Check(
                    b.height <= 0.75f * l.height + slack && (b.height >= 0.75f * l.height - slack || (leftOfTab != null && b.yMax >= leftOfTab.Value.yMin - 2f - slack) || b.height >= Frame5Layout.TabLine(InterfaceLayout.Tablet) - slack),
                    $"{state}: the Close tab runs its share of the list's height, stops above Turn left or keeps a bar's height " +
                    $"({0.75f:P0}: {b.height:0.#} of {l.height:0.#} pt)");
            }
            else Check(false, $"{state}: the Close tab has its shape");
            
            (int marks, bool drew) = hud.Frame5CloseMarksForTest;
            // The count must be exactly three. The drew flag only changes the wording of the
            // message.
            Check(marks == 3, $"{state}: the Close tab shows {3} down triangles ({marks}, {(drew ? "as drawn" : "as its size fits: no capture drew it")})");
        }
        
        /// <summary>
        /// A coroutine that checks that the pouch list, its tab and its rows fit their layout boxes
        /// and stay inside the list's window, before and after scrolling.
        /// </summary>
        IEnumerator CheckFrame5PouchWindow(string state)
        {
            Hud hud = bootstrap.Interface;
            VisualElement root = hud.InterfaceRoot;
            VisualElement pouch = root.Q("frame5-pouch-list");
            // The null-conditional gives a null rows when the pouch is missing, and the combined
            // guard below catches both cases.
            ScrollView rows = pouch?.Q<ScrollView>();
            VisualElement strip = hud.Frame5PouchStripForTest;
            Check(pouch != null && rows != null && Frame5Shows(strip), $"{state}: the pouch list and the strip show");
            // Ends the coroutine early, because every check below measures these three elements.
            if (pouch == null || rows == null || !Frame5Shows(strip)) yield break;
            
            // One slack for every measured edge comparison.
            float slack = Frame5EdgeSlack();
            CheckFrame5CloseTab(hud.Frame5PouchCloseForTest, pouch, root.Q("frame-turn-left"), state);
            List<Button> tiles = pouch.Query<Button>(className: "fr5-row").ToList();
            VisualElement header = pouch.Q(null, "fr5-list-header");
            // Collects the rows' rounded left x positions. At most one distinct value means every
            // row starts in the same column.
            List<float> tops = tiles.Select(r => Mathf.Round(r.worldBound.x)).Distinct().ToList();
            Check(tops.Count <= 1, $"{state}: the pouch list is one column (rows start at x " + string.Join(", ", tops) + ")");
            
            // The list's width is what its widest name needs, and it draws no more
            // rows than stand inside its box. A list with a section cap or a note
            // has content that the row count below does not account for.
            bool flat = pouch.Q(null, "fr5-list-note") == null && pouch.Q(null, "fr5-list-section") == null;
            // Runs the size checks only for a flat list whose header shows. Notes and section caps
            // add height that the row arithmetic would not count.
            if (flat && Frame5Shows(header))
            {
                float names = hud.PouchListNamesWidthForTest;
                // The ten-slot argument is true when a frame-slot-9 element exists in the root.
                Rect box = Frame5Layout.PouchListBox(Frame5RestNow(), InterfaceLayout.Tablet,
                    tenSlots: root.Q("frame-slot-9") != null);
                Rect expect = Frame5Layout.PouchList(Frame5RestNow(), InterfaceLayout.Tablet,
                    tenSlots: root.Q("frame-slot-9") != null,
                    name: names);
                // The width a panel needs for the widest name. The list must fit both this and the
                // whole box.
                float cap = Frame5Layout.ListPanelWidth(names, InterfaceLayout.Tablet);
                // A NaN names width fails here, since the hud could not report it.
                Check(!float.IsNaN(names) && pouch.worldBound.width <= Mathf.Min(box.width, cap) + slack,
                    $"{state}: the list is no wider than its widest name needs ({pouch.worldBound.width:0.#} pt; " +
                    $"the names {names:0.#} pt need {cap:0.#}, the whole box {box.width:0.#})");
                float rowHeight = Frame5Layout.ListRow(InterfaceLayout.Tablet);
                float headerHeight = Frame5Layout.ListHeader(InterfaceLayout.Tablet);
                // Counts whole rows under the header, allowing 2 pt. For example, a 300 pt box, a
                // 40 pt header and 44 pt rows give floor(262 / 44) = 5.
                int fits = (int)Mathf.Floor((expect.height - headerHeight + 2f) / rowHeight);
                // The expected height is the smaller of the layout's window and the header plus
                // every row. For example, three 44 pt rows under a 40 pt header give 172 pt.
                float shows = Mathf.Min(Frame5Layout.ListWindow(expect.height, headerHeight, rowHeight),
                    headerHeight + tiles.Count * rowHeight);
                // The layout's right edge moved into panel coordinates by adding the root's x.
                float pouchRight = expect.xMax + root.worldBound.x;
                Check(
                    Mathf.Abs(pouch.worldBound.xMin - (expect.xMin + root.worldBound.x)) <= slack
                    && Mathf.Abs(pouch.worldBound.xMax - pouchRight) <= slack,
                    $"{state}: one column is as wide as its box ({pouch.worldBound}, the box {expect}, the strip {strip.worldBound})");
                Check(
                    Mathf.Abs(pouch.worldBound.height - shows) <= slack,
                    $"{state}: the list takes the free height in whole rows (" +
                    $"{pouch.worldBound.height:0.#} pt, expected {shows:0.#}: {Mathf.Min(fits, tiles.Count)} of {tiles.Count} rows in a {expect.height:0.#} pt box)");
            }
            
            // Each row, once at the top and once at the end of its scroll: what shows
            // of it lies inside the window.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 measures the rows at the top, and pass 1 measures them after scrolling to
                // the end.
                string where = pass == 0 ? "at the top" : "scrolled to the end";
                Rect windowBox = pouch.worldBound;
                // The window's two side borders; the rows are the band inside them.
                Rect window = Rect.MinMaxRect(
                    windowBox.xMin + pouch.resolvedStyle.borderLeftWidth, windowBox.yMin,
                    windowBox.xMax - pouch.resolvedStyle.borderRightWidth, windowBox.yMax);
                // The scroll view's viewport, in the same panel coordinates as the window.
                Rect viewport = rows.contentViewport.worldBound;
                float stripTop = strip.worldBound.yMin;
                // The rows' viewport sits inside the window, and neither goes past
                // the strip's top edge.
                Check(
                    viewport.xMin >= window.xMin - 0.5f && viewport.xMax <= window.xMax + 0.5f
                    && viewport.yMin >= window.yMin - 0.5f && viewport.yMax <= window.yMax + 0.5f,
                    $"{state}, {where}: the rows' viewport lies inside the window's side borders ({viewport}, the window {window})");
                // Both the list and its visible rows must end at or above the strip's top edge.
                Check(windowBox.yMax <= stripTop + slack && viewport.yMax <= stripTop + slack,
                    $"{state}, {where}: the list and its rows stop at the strip's top ({windowBox.yMax:0.#}, rows {viewport.yMax:0.#}, the strip {stripTop:0.#})");
                
                // Collects the names of rows that show outside the window. The message lists at
                // most four of them.
                List<string> stray = new List<string>();
                foreach (Button r in tiles)
                {
                    Rect b = r.worldBound;
                    // A row is inside when what shows of it through the viewport is
                    // inside the window.
                    Rect shows = Rect.MinMaxRect(
                        Mathf.Max(b.xMin, viewport.xMin), Mathf.Max(b.yMin, viewport.yMin),
                        Mathf.Min(b.xMax, viewport.xMax), Mathf.Min(b.yMax, viewport.yMax));
                    // A clipped rect with no width or height means the row lies wholly outside the
                    // viewport, so it cannot stray.
                    if (shows.width <= 0f || shows.height <= 0f) continue; // scrolled out of the window
                    // Half a point of tolerance on each side absorbs rounding in the resolved
                    // bounds.
                    if (shows.xMin < window.xMin - 0.5f || shows.xMax > window.xMax + 0.5f
                        || shows.yMin < window.yMin - 0.5f || shows.yMax > window.yMax + 0.5f)
                        stray.Add($"{r.name} {shows}");
                }
                Check(stray.Count == 0, $"{state}, {where}: no row shows outside the window ({string.Join("; ", stray.Take(4))})");
                
                // At the end of its list: its last row's bottom is where its foot is.
                float shortfall = rows.contentContainer.layout.height - rows.contentViewport.layout.height;
                // Shortfall is content height minus viewport height, the largest scroll offset.
                // The end check runs only on the scrolled pass when the rows overflow by more than
                // 1 pt.
                if (pass == 1 && shortfall > 1f && flat && tiles.Count > 0)
                {
                    // The row with the lowest bottom edge is the last one drawn.
                    Rect last = tiles.OrderBy(r => r.worldBound.yMax).Last().worldBound;
                    Check(Mathf.Abs(last.yMax - viewport.yMax) <= slack,
                        $"{state}, {where}: the last row ends at the window's foot, whole ({last}, the rows {viewport})");
                }
                // A list that does not overflow has no end to scroll to, so it skips the second
                // pass.
                if (pass == 1 || shortfall <= 1f) break;
                // Scroll to the end for the second pass.
                rows.scrollOffset = new Vector2(rows.scrollOffset.x, shortfall);
                // Gives the panel four frames to lay out the new offset before pass 1 measures.
                yield return Frames(4);
            }
            
            // Returns the rows to the top so later checks start from an unscrolled list.
            rows.scrollOffset = Vector2.zero;
            yield return Frames(4);
        }
        
        /// <summary>
        /// A row's words fit inside their box, the mark stands clear of them, and
        /// no seeds line says slot where a name is meant.
        /// </summary>
        void CheckPouchListRows(VisualElement pouch)
        {
            // Every pouch row, matched by its fr5-row class.
            List<Button> tiles = pouch.Query<Button>(className: "fr5-row").ToList();
            List<string> out_of_line = new List<string>();
            foreach (Button r in tiles)
            {
                VisualElement words = r.Q(null, "fr5-row-words");
                VisualElement mark = r.Q(null, "fr5-row-mark");
                // A row without its words or mark is recorded and skipped, because the checks
                // below need both.
                if (words == null || mark == null) { out_of_line.Add($"{r.name} has no words or mark"); continue; }
                foreach (Label n in words.Query<Label>().ToList())
                {
                    // The words' own width against their box, at the font size the
                    // panel resolved.
                    float own = n.MeasureTextSize(n.text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
                    // Text wider than the words' content box, beyond half a point, does not fit.
                    if (own > words.contentRect.width + 0.5f)
                        out_of_line.Add($"{r.name} \"{n.text}\" {own:0.#} pt in {words.contentRect.width:0.#}");
                    // A case-sensitive substring test on seeds labels only.
                    if (n.ClassListContains("fr5-row-seeds") && n.text.Contains("slot"))
                        out_of_line.Add($"{r.name} \"{n.text}\" names a slot");
                }
                // The mark's left edge may not start before the words' right edge, give or take
                // half a point.
                if (mark.worldBound.xMin < words.worldBound.xMax - .5f)
                    out_of_line.Add($"{r.name}: the mark {mark.worldBound} over the words {words.worldBound}");
            }
            // An empty list fails too, so the check cannot pass without measuring any rows.
            Check(tiles.Count > 0 && out_of_line.Count == 0,
                $"each of the {tiles.Count} rows' words fit left of its mark, and no seeds line names a slot ({string.Join("; ", out_of_line.Take(4))})");
        }
        
        /// <summary>
        /// Lays out the planet's and the hud's panels at one screen shape, into a
        /// target texture sized by the shape's scale, and shows and measures every
        /// card face there. A profile simulates a touch layout; the desktop passes
        /// <c>null</c>.
        /// </summary>
        IEnumerator FrameClearAtShape(GameDirector director, string name, InterfaceLayout.Profile? profile, int desktopWidth, int desktopHeight)
        {
            Hud hud = bootstrap.Interface;
            GlobeHud globe = director.Interface;
            // Without a profile, the desktop's width and height apply at scale 1.
            float width = profile?.Width ?? desktopWidth;
            float height = profile?.Height ?? desktopHeight;
            float scale = profile?.Scale ?? 1f;
            List<PanelSettings> panels = new List<PanelSettings> { globe.Panel, hud.Panel };
            panels.AddRange(globe.OverlayPanels);
            // Saves each panel's texture, scale, clear flag and clear colour so the loop near the
            // end can put them back.
            var saved = panels.Select(p => (p, p.targetTexture, p.scale, p.clearColor, p.colorClearValue)).ToList();
            // Pixel size is points times scale. For example, 390 × 844 pt at scale 3 gives 1170 ×
            // 2532, with a 24-bit depth buffer.
            RenderTexture target = new RenderTexture(Mathf.RoundToInt(width * scale), Mathf.RoundToInt(height * scale), 24, RenderTextureFormat.ARGB32);
            foreach (PanelSettings panel in panels)
            {
                // Every panel draws into the same texture, so the overlays compose over the
                // planet's panel.
                panel.targetTexture = target;
                panel.scale = scale;
                // Only the planet's panel clears the target; the others draw over it.
                panel.clearColor = panel == globe.Panel;
                // The planet's clear fills the target with transparent black before the other
                // panels draw.
                panel.colorClearValue = Color.clear;
            }
            
            // Simulates the profile's screen, or the desktop when it is null, before the layout
            // kind is forced below.
            InterfaceLayout.Simulate(profile);
            // A profile forces its own layout kind; the desktop forces the default one.
            InterfaceLayout.Force(profile?.Layout ?? default(InterfaceLayout.Kind));
            // Makes the hud rebuild for the new shape and layout kind.
            hud.ForceRefresh();
            bool touch = profile.HasValue;
            Vector2 screen = new Vector2(width, height);
            yield return Frames(HudJobsStopAsksAbove);
            // Waits up to 5 s until the planet's card box size (Item2) matches the screen within 1
            // pt. On touch it also waits for the frame's sections to exist.
            yield return WaitFor(() => (globe.CardBoxForTest.Item2 - screen).magnitude < 1f && (!touch || hud.FrameSections != null), 5f);
            // Repeats the test after the wait, so a timeout is recorded as a failure rather than
            // passing silently.
            Check((globe.CardBoxForTest.Item2 - screen).magnitude < 1f,
                $"{name}: the planet's panel lays out {width:0} × {height:0} pt ({globe.CardBoxForTest.Item2.x:0} × {globe.CardBoxForTest.Item2.y:0})");
            if (touch) Check(hud.FrameSections != null, $"{name}: the touch frame's band is drawn on the planet view (Hud.FrameSections)");
            // Faces run in FrameClearFaces order, each shown and then measured, so a face starts
            // from the previous one's state.
            foreach (string face in FrameClearFaces)
            {
                yield return FrameClearShowFace(globe, name, face);
                FrameClearMeasure(director, name, face, touch, screen);
            }
            
            // Putting the cards away clears every row menu's lit state.
            globe.ClosePickerForCapture();
            // Waits five frames before querying, so the close can clear the lit classes first.
            yield return Frames(5);
            List<VisualElement> stray = globe.PickerForTest.Query<VisualElement>(className: "row-menu-open").ToList();
            Check(stray.Count == 0, $"{name}: closing the list clears every row menu lit state ({stray.Count} left)");
            
            // Puts back each panel's own texture, scale, clear flag and clear colour.
            foreach ((PanelSettings panel, RenderTexture t, float s, bool c, Color cv) in saved)
            {
                panel.targetTexture = t;
                panel.scale = s;
                panel.clearColor = c;
                panel.colorClearValue = cv;
            }
            // Releases the texture's memory and then destroys the object. No panel points at it
            // any longer.
            target.Release();
            Destroy(target);
            // Refreshes the hud so it lays out again at the restored panel settings.
            hud.ForceRefresh();
            yield return Frames(6);
        }
        
        /// <summary>
        /// Opens one card face and waits until it is fully shown.
        /// </summary>
        /// <remarks>
        /// The row menu's face also checks that the menu opens from its row and that
        /// exactly two things are lit: the menu's button and its row.
        /// </remarks>
        IEnumerator FrameClearShowFace(GlobeHud globe, string shape, string face)
        {
            // Any face not listed opens nothing and only runs the waits and checks below.
            switch (face)
            {
                case "landing": globe.ClosePickerForCapture(); break;
                case "projects": globe.OpenPickerForCapture(); break;
                case "tutorials": globe.OpenTutorialsCardForCapture(); break;
                case "row menu":
                    globe.OpenPickerForCapture();
                    // Gives the list time to open before its viewport and buttons are read.
                    yield return new WaitForSecondsRealtime(0.6f);
                    // Used to pick a ⋯ whose centre lies inside the visible scroll area.
                    Rect viewport = globe.PickerForTest.contentViewport.worldBound;
                    // A project's ⋯, the visible one nearest the bottom of the
                    // scroll view's viewport.
                    Button menu = globe.PickerForTest.Query<Button>().ToList()
                        .Where(b => b.name.StartsWith("picker-more-") && InterfaceOverflow.IsVisible(b) &&
                            viewport.Contains(b.worldBound.center)).OrderByDescending(b => b.worldBound.yMax).FirstOrDefault();
                    // Without a visible ⋯ the menu cannot open, so the block below is skipped.
                    Check(menu != null, $"{shape}: a row of the project list has its ⋯");
                    if (menu != null)
                    {
                        // The row's id is the button name after the picker-more- prefix.
                        Check(globe.OpenRowMenuForCapture(menu.name.Substring("picker-more-".Length)),
                            $"{shape}: {menu.name} opens its row menu");
                        List<VisualElement> lit = globe.PickerForTest.Query<VisualElement>(className: "row-menu-open").ToList();
                        // Exactly two elements may carry the lit class: the ⋯ button and its
                        // parent row.
                        Check(menu.ClassListContains("row-menu-open") && menu.parent != null && menu.parent.ClassListContains("row-menu-open") && lit.Count == 2,
                            $"{shape}: only {menu.name} and its row are lit while its menu is open ({lit.Count} lit)");
                    }
                    break;
            }
            // Realtime waits run even when the game's time scale is zero.
            yield return new WaitForSecondsRealtime(0.6f);
            // Only the landing face has its own card. Every other face lives on the list card.
            VisualElement shown = face == "landing" ? globe.LandingCardForTest : globe.ListCardForTest;
            // Waits up to 3 s for the card to fade in fully.
            yield return WaitFor(() => shown.resolvedStyle.opacity >= 0.99f, 3f);
            yield return Frames(5);
            // The row menu opens over the project list, so its card face reads projects.
            Check(globe.CardFaceForTest == (face == "row menu" ? "projects" : face),
                $"{shape}: the card shows its {face} face ({globe.CardFaceForTest})");
        }
    }
}
