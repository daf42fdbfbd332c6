/*
 * Places pop-up sheets on a touch screen and runs a stack of full-screen pages for the Hud.
 * SheetPlace works out a sheet's position from its size and anchor (a finger point, a box, the
 * left of a group, or above a row). It keeps the sheet inside the touch-safe area and in from the
 * sides near the screen's ends, and uses CoversFrame and FrameEdgesMet to steer it off other
 * controls; PlaceSheet then turns that world position into left and top styles. Pages are pushed
 * by OpenPage and popped by ClosePage, and ShowTopPage rebuilds the layer with only the last page,
 * arranging and refreshing it, or releases the surface once the stack is empty. The menu, missions
 * and switch rows are built with NewPage, PageRow and PageSwitch and then opened.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Presentation;
using Torlavex.UI.TechTree;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// Lays the sheet beside what it is for, wherever the choice stands.
        (Vector2 at, SheetSide side, bool full, bool span) SheetPlace(Vector2 size, SheetAnchor anchor, Rect group, Rect control)
        {
            // Cleared on every call; only the finger branch's last resort sets it, and PlaceSheet
            // reads it right after to log a crowded placement.
            sheetCrowded = false;
            Vector2 finger = default;
            var screen = root.worldBound;
            var safe = TouchSafe;
            // TouchSafe is taken relative to the root, so its edges are offset by the root's world
            // origin to get screen-space bounds.
            float left = screen.xMin + safe.xMin, right = screen.xMin + safe.xMax, top = screen.yMin + safe.yMin, bottom = screen.yMin + safe.yMax;
            // Keeps a sheet of this size wholly inside the safe band; the Max guards a sheet wider
            // than the band, which then pins to the left edge instead of getting an inverted clamp
            // range.
            float ClampX(float x) => Mathf.Clamp(x, left, Mathf.Max(left, right - size.x));
            float ClampY(float y) => Mathf.Clamp(y, top, Mathf.Max(top, bottom - size.y));
            float AlongCurve(float at, float atY)
            {
                // The inset from ScreenCorners.Inset is asked for with the sheet's smaller
                // vertical distance to the screen's top or bottom, and the x clamp is then
                // narrowed by that inset on both sides.
                var through = ScreenCorners.Inset(phCorner, Mathf.Min(atY - screen.yMin, screen.yMax - atY - size.y));
                return Mathf.Clamp(ClampX(at), screen.xMin + through, Mathf.Max(screen.xMin + through, screen.xMax - through - size.x));
            }
            // Tries a spot 36 pt right or left of the finger at height at; returns null when that
            // spot would leave the safe band, cross the side inset or cover another control.
            Vector2? BesideFinger(bool toRight, float at, bool slide)
            {
                float x = toRight ? finger.x + FingerGap : finger.x - FingerGap - size.x;
                // With slide, the sheet moves vertically off what it meets: only an edge above the
                // finger line puts it 4 pt below that edge, only an edge below puts it 4 pt above;
                // both or neither gives up.
                if (slide)
                {
                    var (edge, other) = FrameEdgesMet(new Rect(x, at, size.x, size.y), at + size.y / 2f);
                    if (edge != null && other == null) at = edge.Value + SheetClear;
                    else if (other != null && edge == null) at = other.Value - SheetClear - size.y;
                    else return null;
                    // After sliding the sheet must still span the finger's height and stay in the
                    // safe band, with 0.5 pt of tolerance.
                    if (at > finger.y || at + size.y < finger.y || at < top - 0.5f || at + size.y > bottom + 0.5f) return null;
                }
                float through2 = ScreenCorners.Inset(phCorner, Mathf.Min(at - screen.yMin, screen.yMax - at - size.y));
                if (x < Mathf.Max(left, screen.xMin + through2) - 0.5f || x + size.x > Mathf.Min(right, screen.xMax - through2) + 0.5f) return null;
                return CoversFrame(new Rect(x, at, size.x, size.y)) ? default(Vector2?) : new Vector2(x, at);
            }
            // The first choice is centered above the finger with a 36 pt gap, falling back below
            // when that would pass the safe top. Example: finger y 300 and sheet height 120 give
            // above = 144, so with a top of 44 the sheet opens Above at y 144.
            if (anchor.Point is Vector2 point)
            {
                finger = point;
                float above = finger.y - FingerGap - size.y;
                SheetSide side = above >= top ? SheetSide.Above : SheetSide.Below;
                float atY = side == SheetSide.Above ? above : ClampY(finger.y + FingerGap);
                float atX = AlongCurve(finger.x - size.x / 2f, atY);
                // Outside Frame5 the first choice is taken even when it covers a control; in
                // Frame5 it is kept only when clear.
                if (!Frame5 || !CoversFrame(new Rect(atX, atY, size.x, size.y))) return (new Vector2(atX, atY), side, false, false);
                {
                    float across2 = ClampY(finger.y - size.y / 2f);
                    // The side toward the wider half of the screen is tried first: a finger on the
                    // left half tries the right side first. Both sides are tried in place before
                    // either is tried with sliding.
                    bool first = finger.x <= screen.center.x;
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        Vector2? beside = BesideFinger(first, across2, false);
                        if (beside != null) return (beside.Value, first ? SheetSide.RightOf : SheetSide.LeftOf, false, false);
                        first = !first;
                    }
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        Vector2? beside = BesideFinger(first, across2, true);
                        if (beside != null) return (beside.Value, first ? SheetSide.RightOf : SheetSide.LeftOf, false, false);
                        first = !first;
                    }
                }
                float under = finger.y + FingerGap;
                // A sheet first put above the finger gets a centered spot below it tried, when
                // that fits in the safe band.
                if (side == SheetSide.Above && under + size.y <= bottom + 0.5f)
                {
                    float beneath = AlongCurve(finger.x - size.x / 2f, under);
                    if (!CoversFrame(new Rect(beneath, under, size.x, size.y))) return (new Vector2(beneath, under), SheetSide.Below, false, false);
                }
                // Last resort: when an edge above the finger line was met, the sheet drops 4 pt
                // under it (never above the safe top) and is marked crowded even if it still
                // overlaps.
                if (FrameEdgesMet(new Rect(atX, atY, size.x, size.y), finger.y).edge is float beyond)
                {
                    atY = Mathf.Max(top, beyond + SheetClear);
                    atX = AlongCurve(finger.x - size.x / 2f, atY);
                }
                sheetCrowded = true;
                return (new Vector2(atX, atY), side, false, false);
            }
            // The sheet is left-aligned to the group and its bottom to the group's bottom. When
            // Foot lies below the group and that leaves the top above Roof, the top moves down to
            // Roof but not so far the bottom passes Foot: group bottom 500, height 300, Roof 250,
            // Foot 560 gives min(250, 260) = 250.
            if (anchor.Side == SheetSide.InBox)
            {
                float roof = group.yMax - size.y;
                if (anchor.Foot > group.yMax && roof < anchor.Roof) roof = Mathf.Min(anchor.Roof, anchor.Foot - size.y);
                return (new Vector2(group.xMin, ClampY(roof)), SheetSide.InBox, false, false);
            }
            // Flush against the group's left side, level with the control's top, when it fits;
            // otherwise right-aligned to the group under the control, or over it when below would
            // pass the safe bottom, and reported as Below either way.
            if (anchor.Side == SheetSide.LeftOf)
            {
                if (group.xMin - size.x >= left - 0.5f) return (new Vector2(group.xMin - size.x, ClampY(control.yMin)), SheetSide.LeftOf, false, false);
                bool atBottom = control.yMax + size.y <= bottom + 0.5f;
                return (new Vector2(ClampX(group.xMax - size.x), ClampY(atBottom ? control.yMax : control.yMin - size.y)), SheetSide.Below, false, false);
            }
            bool wide = anchor.ToGroupEdge && group.xMin - screen.xMin <= 0.5f;    // the row meets the ground's edge: the sheet does
            // overfar is checked only when wide is false, so a group touching both screen edges
            // counts as wide.
            bool overfar = anchor.ToGroupEdge && !wide && screen.xMax - group.xMax <= 0.5f;
            // Otherwise the sheet lines up with the control's outer edge on the control's half of
            // the screen: its right edge right of center, its left edge otherwise.
            float wanted = wide ? left : overfar ? right - size.x : control.center.x > screen.center.x ? control.xMax - size.x : control.xMin;
            // A sheet landing within 12 pt of the safe edge that its group touches is snapped onto
            // that edge and flagged as in the ToGroupEdge case.
            if (!wide && !overfar && group.xMin - screen.xMin <= 0.5f && wanted - left < SheetSnap) { wide = true; wanted = left; }
            else if (!wide && !overfar && screen.xMax - group.xMax <= 0.5f && right - (wanted + size.x) < SheetSnap) { overfar = true; wanted = right - size.x; }
            // The sheet sits directly above the group but not above the safe top; wide and overfar
            // come back as full and span for PlaceSheet's SetEdges call.
            return (new Vector2(ClampX(wanted), Mathf.Max(group.yMin - size.y, top)), SheetSide.Above, wide, overfar);
        }

        bool CoversFrame(Rect box)
        {
            // Without a touch stack nothing counts as covered; otherwise the stack's obstacles and
            // the frSlots box are both tested with a 1.5 margin.
            if (touchStack == null) return false;
            return touchStack.MeetsObstacle(box, 1.5f) ||
                   (OverlayStack.BoxOf(frSlots) is Rect pad && OverlayStack.Meet(box, pad, 1.5f));
        }

        /// The edge of every side of the frame this box meets; split is where this face is.
        (float? edge, float? other) FrameEdgesMet(Rect box, float split)
        {
            if (touchStack == null) return (null, null);
            // edge is the furthest-down bottom met above split and other the highest top met below
            // it; the frSlots box is folded in by which side of split its center lies.
            var (edge, other) = touchStack.MetEdges(box, split, 1.5f);
            if (OverlayStack.BoxOf(frSlots) is Rect pad && OverlayStack.Meet(box, pad, 1.5f))
            {
                if (pad.center.y < split) edge = Mathf.Max(edge ?? pad.yMax, pad.yMax);
                else other = Mathf.Min(other ?? pad.yMin, pad.yMin);
            }
            return (edge, other);
        }

        void PlaceSheet(VisualElement sheet, SheetAnchor anchor)
        {
            // Placing waits until the sheet is attached and shown and both anchors are on a panel;
            // the negated width tests also reject NaN sizes before a layout pass.
            if (sheet.parent == null || anchor.Group?.panel == null || anchor.Control?.panel == null || sheet.ClassListContains("hidden")) return;
            var at = sheet.worldBound;
            var group = anchor.Group.worldBound;
            var content = TouchSafe;
            if (!(at.width > 0) || !(group.width > 0) || !(content.width > 0)) return;
            var landed = SheetPlace(at.size, anchor, group, anchor.Control.worldBound);
            var at2 = landed.at;
            anchor.Placed = landed.side;
            // The log fires once per anchor, because Crowded stays set on it.
            if (sheetCrowded && !anchor.Crowded)
            {
                anchor.Crowded = true;
                Debug.Log($"Hold menu at the finger ({anchor.Point?.x:0}, {anchor.Point?.y:0}): no clear place beside it; it stands at ({at2.x:0}, {at2.y:0}), {at.width:0} x {at.height:0} pt.");
            }
            SetEdges(sheet, landed.full, false, landed.span, false);
            // The side classes apply only to control-anchored sheets; a finger-anchored sheet gets
            // neither.
            sheet.EnableInClassList("sheet-left-of", landed.side == SheetSide.LeftOf && anchor.Point == null);
            sheet.EnableInClassList("sheet-above", landed.side == SheetSide.Above && anchor.Point == null);
            // The move is applied as a world delta added to the current layout position, so the
            // parent's offset cancels out; shifts under 0.25 pt leave a sheet already in place
            // alone.
            float dx = at2.x - at.xMin, dy = at2.y - at.yMin;
            if (Mathf.Abs(dx) < 0.25f && Mathf.Abs(dy) < 0.25f) return;
            var layout = sheet.layout;
            if (float.IsNaN(layout.x) || float.IsNaN(layout.y)) return;
            // right and bottom are cleared so left and top alone set the position.
            sheet.style.right = StyleKeyword.Null; sheet.style.bottom = StyleKeyword.Null;
            sheet.style.left = layout.xMin + dx; sheet.style.top = layout.yMin + dy;
        }

        // ---------- Frame 5 touch: one layer of pages up ----------

        public bool PageOpen => touchActive && pages.Count > 0;
        /// <summary>
        /// The top page is the last in the list; null when none is open.
        /// </summary>
        public string PageName => pages.Count > 0 ? pages[pages.Count - 1].Name : null;

        void BuildTouchPages()
        {
            // The layer starts hidden; ShowTopPage shows it while any page is on the stack.
            frPageLayer = Box(phoneRoot, "fr-page-layer", "hidden");
            frPageLayer.name = "frame-pages";
        }

        /// A page: a header with the back control, the title and an optional note on the right,
        /// over a scrolling column.
        TouchPage NewPage(string name, string title, string backLabel, string right = null)
        {
            var page = new TouchPage { Name = name };
            page.Root = Box(null, "fr-page");
            page.Root.name = $"page-{name}";
            page.Header = Box(page.Root, "fr-page-header");
            // The dev page gets a round back disc instead of a header button; ArrangePage moves
            // that disc into the page root.
            if (name == "dev")
            {
                // Both back controls close this page before running Return, so Return sees the
                // stack without it.
                page.Back = BackDisc("page-back", () => { ClosePage(page); page.Return?.Invoke(); }, "Back to Menu");
            }
            else
            {
                var back = Btn(page.Header, "", () => { Feedback.Raise(Feedback.Kind.Selection); ClosePage(page); page.Return?.Invoke(); }, "fr-page-back");
                back.name = "page-back"; UiClicks.Soft(back);
                var glyph = BackArrow(SolderaApproachMeters); glyph.StrokeToken = "text"; back.Add(glyph);
                Text(back, backLabel, "fr-page-back-label", "w6");
                page.Back = back;
            }
            page.Title = Text(page.Header, title, "fr-page-title", "w6");
            page.Spacer = Box(page.Header, "fr-page-spacer");
            if (right != null) page.Right = Text(page.Header, right, "fr-page-right", "mono");
            page.Body = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            page.Body.AddToClassList("fr-page-body");
            page.Root.Add(page.Body);
            page.Column = Box(page.Body, "fr-page-column");
            // Rooms are set up only in Frame5; ArrangePage hands such pages to ArrangeRoom.
            if (Frame5) MakeRoom(page);
            return page;
        }

        void OpenPage(TouchPage page)
        {
            // A page over another keeps the surface already held; the first page picks the site or
            // planet surface.
            var overSurface = pages.Count > 0 ? pagesSurface : SiteMode ? sitePagesSurface : planetPagesSurface;
            // Surfaces.Open is asked only for the first page. When touch is off or the surface is
            // refused, the page is not pushed but Closed still runs, so callers get Closed after
            // every OpenPage.
            if (!touchActive || pages.Count == 0 && !Surfaces.Open(overSurface)) { page.Closed?.Invoke(); return; }
            pagesSurface = overSurface;
            // Move holding is released and the hold and filter menus closed before the page goes
            // up.
            controller.SetMoveHeld(false, false);
            CloseHoldMenu(); CloseFilterMenu();
            pages.Add(page);
            ShowTopPage();
        }

        void ClosePage(TouchPage page)
        {
            // Any page in the stack can be removed, not just the top; a page already removed is
            // ignored, so a second close does not run Closed again.
            if (!pages.Remove(page)) return;
            page.Closed?.Invoke();
            ShowTopPage();
        }

        /// <summary>
        /// Closes from the top down, so Closed handlers run in reverse order of opening and the
        /// surface is released with the last one.
        /// </summary>
        void CloseAllPages() { while (pages.Count > 0) ClosePage(pages[pages.Count - 1]); }
        public void ClosePagesForTest() => CloseAllPages();

        void ShowTopPage()
        {
            // The layer is cleared each time, so only the top page's root is attached; pages below
            // keep their elements but are off the panel.
            frPageLayer.Clear();
            Show(frPageLayer, pages.Count > 0);
            Surfaces.Cover(PageCover, pages.Count > 0);
            // An empty stack hides the layer, releases the surface and sets dirty.
            if (pages.Count == 0)
            {
                Surfaces.Closed(pagesSurface);
                pagesSurface = null;
                dirty = true; return;
            }
            var page = pages[pages.Count - 1];
            if (pagesSurface != null) pagesSurface.Element = page.Root;
            frPageLayer.Add(page.Root);
            ArrangePage(page);
            // Refresh runs after arranging and before picking and fonts are applied, so rows it
            // builds here get both.
            page.Refresh?.Invoke();
            SetPicking(page.Root);
            // The root and card are set to Position after SetPicking so that both take touches.
            page.Root.pickingMode = PickingMode.Position;
            if (page.Card != null) page.Card.pickingMode = PickingMode.Position;
            UiFonts.Apply(page.Root);
            frPageLayer.BringToFront(); dirty = true;
        }

        void ArrangePage(TouchPage page)
        {
            // Landscape phones and tablets use the wide header; rooms have their own arrangement.
            var wide = phLandscape || tabletActive;
            page.Root.EnableInClassList("fr-page-wide", wide);
            if (IsRoom(page)) { ArrangeRoom(page); return; }
            var header = page.Header;
            // The header is emptied and refilled in order on every call, since the same elements
            // are re-added.
            header.Clear();
            // A round back disc lives in the page root rather than the header, and the header is
            // padded around where the disc lands.
            if (page.Back is RoundButton disc)
            {
                header.Add(page.Title);
                if (page.Right != null) header.Add(page.Right);
                header.Add(page.Spacer);
                page.Root.style.paddingLeft = phContent.Left;
                page.Root.style.paddingRight = phContent.Right;
                page.Root.style.paddingBottom = phSafe.Bottom;
                page.Column.style.paddingBottom = 16;
                float diameter = (!tabletActive ? Frame5Layout.Phone : Frame5Layout.Tablet).Button;
                if (!Mathf.Approximately(disc.Diameter, diameter)) disc.Resize(diameter);
                if (disc.parent != page.Root) page.Root.Add(disc);
                PlaceBack(disc);
                disc.BringToFront();
                float width = InterfaceLayout.Simulated?.Width ?? root.layout.width;
                // Width falls back to 800 when layout has not produced a size yet.
                if (float.IsNaN(width) || width <= 0f) width = 800f;
                var back = BackPlaceRect(width, disc.Touch);
                page.Header.style.paddingTop = phSafe.Top;
                // The header reaches at least 44 pt below the safe top, and 6 pt below the disc's
                // place.
                page.Header.style.minHeight = Mathf.Max(RoomHeader + phSafe.Top, back.yMax + 6f);
                // Right padding keeps header text 8 pt clear of the disc: width 800, content right
                // 20 and disc at x 700 give 800 - 20 - 692 = 88.
                page.Header.style.paddingRight = Mathf.Max(0f, width - phContent.Right - (back.xMin - 8f));
                return;
            }
            else if (wide)
            {
                // Wide layouts put the back control last, at the right; narrow ones put it first.
                header.Add(page.Title);
                if (page.Right != null) header.Add(page.Right);
                header.Add(page.Spacer);
                header.Add(page.Back);
            }
            else
            {
                header.Add(page.Back);
                header.Add(page.Title);
                header.Add(page.Spacer);
                if (page.Right != null) header.Add(page.Right);
            }
            page.Header.style.paddingTop = phSafe.Top;
            page.Root.style.paddingLeft = phContent.Left;
            page.Root.style.paddingRight = phContent.Right;
            page.Root.style.paddingBottom = phSafe.Bottom;
            page.Column.style.paddingBottom = 16;
        }

        void FitPages()
        {
            if (pages.Count == 0) return;
            string place = fr5Places != null && fr5Places.TryGetValue("Back", out var back)
                ? $"{back.x:0.#},{back.y:0.#},{back.width:0.#}"
                : $"{root.layout.width:0.#}x{root.layout.height:0.#}";
            // The key joins the inputs ArrangePage depends on, using the back disc's recorded
            // place when known and otherwise the root size; the top page is re-arranged only when
            // the key changes.
            string key = $"{phLandscape}|{tabletActive}|{phSafe}|{phContent}|{place}";
            if (key == pageArrangement) return;
            pageArrangement = key;
            ArrangePage(pages[pages.Count - 1]);
        }

        void RefreshPages()
        {
            // Only the top page is refreshed; a page below refreshes through ShowTopPage when it
            // comes back to the top.
            if (pages.Count > 0) pages[pages.Count - 1].Refresh?.Invoke();
        }

        static Label PageSection(VisualElement parent, string text) => Text(parent, text.ToUpperInvariant(), "fr-page-section", "w6");

        Button PageRow(VisualElement parent, string name, VectorIcon icon, string label, string detail, Action run)
        {
            // A tap raises the tool-changed feedback before the row's action.
            var row = Btn(parent, "", () =>
            {
                Feedback.Raise(Feedback.Kind.ToolChanged);
                run();
            }, "fr-page-row");
            row.name = name;
            if (icon != null)
            {
                icon.AddToClassList("fr-page-icon");
                row.Add(FrameIcon(icon));
            }
            var words = Box(row, "fr-page-words");
            Text(words, label, "fr-page-label", "w6");
            if (detail != null) Text(words, detail, "fr-page-detail", "w5");
            var chevron = FrameIcon(VectorIcon.Chevron(16f, false));
            // The chevron is turned 90 degrees counter-clockwise.
            chevron.style.rotate = new Rotate(new Angle(-90f));
            chevron.AddToClassList("fr-page-chevron"); row.Add(chevron);
            return row;
        }

        Button PageSwitch(VisualElement parent, string name, VectorIcon icon, string label, string detail, Func<bool> get, Action<bool> set)
        {
            // The row is made with no click action; the toggle is wired below once Show exists.
            Button row = Btn(parent, "", null, "fr-page-row", "fr-switch-row"); row.name = name;
            if (icon != null) { icon.AddToClassList("fr-page-icon"); row.Add(FrameIcon(icon)); }
            var words = Box(row, "fr-page-words");
            Text(words, label, "fr-page-label", "w6");
            if (detail != null) Text(words, detail, "fr-page-detail", "w5");
            var track = Box(row, "fr-switch"); Box(track, "fr-switch-knob");
            void Show() { var on = get(); row.EnableInClassList("fr-switch-on", on); }
            // After set the state is read back through get, so the switch shows what the setting
            // actually took.
            row.clicked += () => { set(!get()); Show(); };
            Show();
            return row;
        }

        /// The menu's way to the globe: the pages close and the brand's action, which leaves
        /// the site for the planet, runs.
        void TravelToGlobe()
        {
            CloseAllPages();
            BrandClicked?.Invoke();
        }

        /// Opens one of the site's rooms by its name: the seed bank, the skill tree or the
        /// dogs' hall.
        void OpenRoom(string room)
        {
            switch (room)
            {
                case "seedbank": OpenSeedBank(); break;
                case "skilltree": OpenSkills(false); break;
                case "hall": OpenDogs(); break;
                default: Debug.LogWarning("Menu: no room named " + room + "."); break;
            }
        }

        /// The menu's rows name the places they lead; "About this build" stands at the end.
        public void OpenMenuPageForTest() => OpenMenuPage();
        void OpenMenuPage()
        {
            var page = NewPage("menu", "Menu", "Back to the field");
            var column = page.Column;
            // Without Frame5 every row goes into the one column.
            var left = column; var right = column; var dev = column;
            if (Frame5)
            {
                // In Frame5 rows split across three card columns; in site mode the options rows go
                // into the second column.
                var (a, b, c) = MenuCardColumns(page); column = a; right = b; dev = c;
                left = SiteMode ? right : column;
            }
            if (SiteMode)
            {
                PageSection(column, "Places");
                PageRow(column, "menu-globe", VectorIcon.Globe(22), "Travel to the globe", "Choose another project", TravelToGlobe).AddToClassList("fr-page-travel");
                PageRow(column, "menu-missions", VectorIcon.Flag(22), "Missions", ViewModel().Mission?.Title, OpenMissionsPage);
                frMenuSeedBank = PageRow(column, "menu-seed-bank", VectorIcon.House(22), "Seed Bank", null, () => OpenRoom("seedbank"));
                // The skills row shows the level and free points, and exists only when SkillSource
                // is enabled.
                if (SkillSource.Enabled) PageRow(column, "menu-skills", VectorIcon.Plus(22), "Skills", $"Level {SkillSource.Progress.Level}, {TechTree.SkillRules.Points(SkillSource.Progress.PointsFree)}", () => OpenRoom("skilltree"));
                if (!Frame5) PageRow(column, "menu-pouch", VectorIcon.Seed(22), "Seed pouch", null, () => OpenPouchPage(null));
                if (!Frame5 && DogsOpen()) PageRow(column, "menu-dogs", VectorIcon.Paw(22), "Dogs", DogsMenuLine(), () => OpenRoom("hall"));
                PageSection(column, "On the field");
                if (controller.DecorateOpen) PageRow(column, "menu-decorate", Sparkle(22), "Decorate", null, OpenDecorCatalogue);
                if (!Frame5) AddFieldSwitches(column);
                if (tutorial != null)
                {
                    PageSection(column, "Tutorial");
                    RestartRow(PageRow(column, "menu-restart", VectorIcon.Turn(22, false), "Restart tutorial", null, AskRestartTutorial));
                }
            }
            PageSection(column, "Options");
            PageRow(left, "menu-settings", VectorIcon.Gear(22), "Settings", null, OpenSettingsPage);
            PageRow(left, "menu-help", Question(22), "Help", null, OpenHelpPage);
            PageRow(left, "menu-feedback", VectorIcon.Bubble(22), "Give feedback", null, () => OpenFeedback());
            PageRow(dev, "menu-send-shot", CameraIcon(22), "Send screenshot", null, () => OpenFeedbackWithScreenshot());
            // While recording, the row stops the clip; otherwise it starts one in the reports'
            // folder and, when that succeeds, closes every page.
            if (ClipRecorder.Recording) PageRow(dev, "menu-record-clip", RecordIcon(22, () => ClipRecorder.Recording), "Stop clip", null, () => ClipRecorder.Stop());
            else PageRow(dev, "menu-record-clip", RecordIcon(22), "Record clip", null, () => { if (ClipRecorder.Start(CaptureReports.FilesFolder, null) == null) { CloseAllPages(); } });
            PageRow(right, "menu-credits", Lines(22), "Credits", null, OpenCreditsPage);
            if (DevToolsAvailable)
            {
                PageSection(column, "Testers");
                PageRow(dev, "menu-dev", Code(22), "Dev", null, OpenDevPage).AddToClassList("fr-page-dev");
            }
            // The build note goes into page.Column after all other rows.
            Text(page.Column, "About this build: " + BuildInfo.About, "fr-page-note").name = "menu-about";
            OpenPage(page);
        }

        void OpenMissionsPage()
        {
            // The back label reads Menu when the page opens over another page.
            var page = NewPage("missions", "Missions", pages.Count > 0 ? "Menu" : "Back to the field");
            var list = Box(page.Column, "fr-missions");
            // key lives in the closure, so the list is rebuilt only when the mission step or the
            // mission count changes.
            string key = null;
            page.Refresh = () =>
            {
                // Example: step 2 of 5 missions gives key 2|5; missions 1 and 2 are tagged DONE,
                // mission 3 is current and tagged ON THE FIELD, and 4 and 5 are untagged.
                int step = controller.MissionStep();
                string next = $"{step}|{Torlavex.Play.GameText.Missions.Length}";
                if (next == key) return;
                key = next; list.Clear();
                for (int i = 0; i < Torlavex.Play.GameText.Missions.Length; i++)
                {
                    var (title, detail) = Torlavex.Play.GameText.Mission(i, controller.World, true);
                    var item = Box(list, "fr-mission-item");
                    item.name = $"mission-{i + 1}";
                    item.EnableInClassList("fr-mission-current", i == step);
                    item.EnableInClassList("fr-mission-done", i < step);
                    Text(item, $"{i + 1}.", "fr-mission-number", "w6");
                    var words = Box(item, "fr-page-words");
                    Text(words, title, "fr-page-label", "w6");
                    Text(words, detail, "fr-page-detail", "w5");
                    if (i == step) Text(item, "ON THE FIELD", "fr-mission-tag", "fr-mission-tag-gold", "w6");
                    else if (i < step) Text(item, "DONE", "fr-mission-tag", "w6");
                }
                // Refreshes through RefreshPages happen outside ShowTopPage, so rebuilt items get
                // picking and fonts here.
                SetPicking(list); UiFonts.Apply(list);
            };
            OpenPage(page);
        }

        void AddFieldSwitches(VisualElement column)
        {
            // The mission chip switch is offered only when Frame5Tracks is off, and its changes
            // are persisted.
            if (!Frame5Tracks) PageSwitch(column, "menu-mission-chip", VectorIcon.Flag(22), "Show current mission", null, () => MissionChipOn, on => SetMissionChip(on, save: true));
        }

        public void OpenSettingsPageForTest() => OpenSettingsPage();
    }
}
