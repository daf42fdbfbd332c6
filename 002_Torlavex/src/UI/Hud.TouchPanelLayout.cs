/*
 * Keeps the touch HUD's panels in step with the game state and the screen layout. The graphics
 * panel's clock, wind and toggles follow the lighting and the graphics menu. The panels are
 * rearranged and rounded for the rail, tablet and Frame 5 layouts. The capture panel and its close
 * are placed, and its cells are shrunk until the close clears the pouch. The hex summary's text,
 * toggle hint and rows-per-page are derived from the selection and the measured layout, and
 * pouch-slot and delete-key holds are routed here. Most placement reads laid-out sizes, which are
 * NaN before the first layout pass, so each reading falls back on safe-area insets or fixed sizes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Presentation;
using Torlavex.Play;
using Torlavex.World;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// The clock and wind readouts, the toggles and the weather choices
        /// of the graphics panel.
        /// </summary>
        private void RefreshGraphicsTouch()
        {
            // Lighting can be missing; the slider is then left alone and becomes the clock's own
            // source. The 0.05-hour (three-minute) tolerance keeps a near match from being
            // rewritten every refresh, and SetValueWithoutNotify keeps the write from firing the
            // slider's change callback.
            var lighting = bootstrap.Lighting;
            if (lighting != null && Mathf.Abs(frTimeSlider.value - lighting.hour) > 0.05f)
                frTimeSlider.SetValueWithoutNotify(lighting.hour);
            var clock = ClockText(lighting != null ? lighting.hour : frTimeSlider.value);
            // Labels are written only when their text differs, so an unchanged readout causes no
            // UI write.
            if (frTimeValue.text != clock) frTimeValue.text = clock;
            var wind = GraphicsMenu.Find("wind-level");
            if (wind != null)
            {
                var level = wind.Get();
                // The tolerance is the setting's own step, but never less than 0.01, so a zero
                // step still leaves room for rounding.
                if (Mathf.Abs(frWindSlider.value - level) > Mathf.Max(wind.Step, 0.01f))
                    frWindSlider.SetValueWithoutNotify(level);
                var word = WindWord(level);
                if (frWindValue.text != word) frWindValue.text = word;
            }
            var follows = GraphicsMenu.Find("wind-follows");
            // The setting is a float read as a switch: above 0.5 counts as on, and a missing
            // setting shows off.
            frWindFollows.EnableInClassList("on", follows != null && follows.Get() > 0.5f);
            // Freeze shows on only when lighting exists and its time is not advancing.
            frFreezeCycle.EnableInClassList("on", lighting != null && !lighting.advanceTime);
            RefreshWeatherChoices();
        }

        /// <summary>
        /// Rounds the hour to the nearest minute and wraps it into a 1440-minute day, lifting
        /// negatives into range. 13.5 gives 810 minutes, which is 1:30 PM. 24.0 wraps to 0, which
        /// is 12:00 AM. -0.5 gives -30, then 1410, which is 11:30 PM. Hour 0 and hour 12 both show
        /// as 12.
        /// </summary>
        public static string ClockText(float hour)
        {
            var minutes = Mathf.RoundToInt(hour * 60f) % 1440;
            if (minutes < 0) minutes += 1440;
            var h = minutes / 60;
            var m = minutes % 60;
            var shown = h % 12 == 0 ? 12 : h % 12;
            return $"{shown}:{m:00} {(h < 12f ? "AM" : "PM")}";
        }

        /// <summary>
        /// The thresholds are checked in rising order, so each word covers a half-open band. Below
        /// 0.1 is "Calm", below 1.0 is BonusGroup's text, below 1.6 is "Breezy", below 2.2 is
        /// "Strong" and anything higher is "Gale". For example, 1.2 reads "Breezy".
        /// </summary>
        public static string WindWord(float level)
        {
            return level < 0.1f ? "Calm"
                 : level < 1.0f ? BonusGroup
                 : level < 1.6f ? "Breezy"
                 : level < 2.2f ? "Strong"
                 : "Gale";
        }

        private void ArrangeTouchPanels(bool rail)
        {
            // The wide arrangement needs the rail and is never used on tablet or in Frame 5.
            bool wide = rail && !tabletActive && !Frame5;
            frGraphics.EnableInClassList("fr-graphics-wide", wide);
            // The three movable controls are detached first, so the close button's index is read
            // without them present and no control ends up in two places.
            frWindFollows.RemoveFromHierarchy();
            frFreezeCycle.RemoveFromHierarchy();
            frWeatherRows.RemoveFromHierarchy();
            if (wide)
            {
                // Both inserts go at the close's current index, so the head ends freeze, follows,
                // close.
                frGraphicsHead.Insert(frGraphicsHead.IndexOf(frGraphicsClose), frFreezeCycle);
                frGraphicsHead.Insert(frGraphicsHead.IndexOf(frGraphicsClose), frWindFollows);
                frGraphicsBody.Add(frWeatherRows);
            }
            else
            {
                // The sliders container must already hold at least one child for index 1, and two
                // after the first insert for index 2.
                frGraphicsSliders.Insert(1, frFreezeCycle);
                frGraphicsSliders.Insert(2, frWeatherRows);
                frGraphicsBody.Add(frWindFollows);
            }
            // The graphics panel counts as open only while its flag is set and the HUD is in
            // SiteMode.
            bool graphics = frGraphicsOn && SiteMode;
            // The globe's rounding depends on whether the coach restart is visible (present and
            // not carrying the "hidden" class) in SiteMode.
            RoundGlobe((frCoachRestart != null && !frCoachRestart.ClassListContains("hidden")) && SiteMode);
            Round(frCapture, false, false, true, false, FrameRadius);
            RoundBottom(rail, graphics);
            Round(frGraphics, true, true, true, false, 10f);
        }

        private void RoundGlobe(bool restart, bool chipUnder = false)
        {
            // The second flag is set only with a top safe inset and no restart. The third is set
            // only when neither the capture panel (on in SiteMode), the restart nor a chip sits
            // under the globe.
            if (frGlobe is null) return;
            bool capture = frCaptureOn && SiteMode;
            Round(frGlobe, false, phSafe.Top > 0f && !restart, !capture && !restart && !chipUnder, false, FrameRadius);
        }

        private void RoundBottom(bool rail, bool graphics)
        {
            // The bottom bar's second flag is set only with the rail and while the graphics panel
            // is closed.
            Round(frBottom, false, rail && !graphics, false, false, FrameRadius);
        }

        private void PlaceTouchPanels()
        {
            // Nothing is placed until the mission panel exists.
            if (frMission is null) return;
            float width = root.layout.width;
            bool column = FrameColumn;
            // The graphics panel rests on the bottom bar's measured height while that bar is shown
            // and laid out. Otherwise it rests on the bottom safe inset.
            float prunerTop = frBottom.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(frBottom.layout.height)
                ? frBottom.layout.height : phSafe.Bottom;
            foreach (var panel in new[] { frMission, frMissionNew })
                Round(panel, false, column, column, false, 10f);
            float span = width - phSafe.Left - phSafe.Right;
            // The rail's width plus an 8 pt gap is subtracted only in column layout and once the
            // rail is measured.
            float cast = column && !float.IsNaN(frRail.layout.width) ? frRail.layout.width + 8f : 0f;
            float assign = ToolsWidth + 8f;
            if (!Frame5)
            {
                frGraphics.style.bottom = prunerTop;
                frGraphics.style.left = phSafe.Left + (column ? ToolsWidth : 0f);
                // The width is clamped between 200 and 560 (column) or 380 (otherwise), after
                // removing the rail and tools. For example, with an 800 span, a 100 rail and 80
                // tools in a column: 800 - 108 - 88 = 604, which clamps to 560.
                frGraphics.style.width = Mathf.Max(200f, Mathf.Min(column ? 560f : 380f, span - cast - assign));
            }
            // These resets apply in every layout, Frame 5 included, so the panel is never
            // stretched by a right edge or side padding.
            frGraphics.style.right = StyleKeyword.Auto;
            frGraphics.style.paddingLeft = 0f;
            frGraphics.style.paddingRight = 0f;
            frCapture.style.left = 0f;
            // By default the capture panel is flush left and padded by the globe's left offset, so
            // its 64 pt cells line up under the globe 44 pt below the safe top.
            frCapture.style.paddingLeft = frGlobeLeft;
            frCapture.style.top = phSafe.Top + 44f;
            frCapture.style.width = 64f + frGlobeLeft;
            SetEdges(frCapture, true, false, false, false);
            // The close goes back inside the panel whenever the Frame 5 places are not in use.
            if (!Frame5 || fr5Places is null) PlaceCaptureClose(null);
            if (Frame5 && fr5Places is not null)
            {
                // The places must hold "inset" and "pill" here, since the indexer throws on a
                // missing key. The panel takes the inset's left edge and sits under the pill.
                float left = fr5Places["inset"].x;
                float globeBottom = fr5Places["pill"].yMax;
                frCapture.style.left = left;
                frCapture.style.paddingLeft = 0f;
                frCapture.style.top = globeBottom;
                frCapture.style.width = 64f;
                SetEdges(frCapture, false, false, false, false);
                // The close stands 4 pt right of the 64 pt panel and 2 pt below its top. The cells
                // are fitted only after that, because FitCaptureCells measures the close's box.
                PlaceCaptureClose(new Vector2(left + 64f + 4f, globeBottom + 2f));
                FitCaptureCells();
            }
            PlaceShowUi();
        }

        private void PlaceShowUi()
        {
            // With a "Menu" place in Frame 5, the button fills that slab with no margins, and its
            // corner radius is half the slab's height. A 40 pt slab gets 20 pt corners, making a
            // pill.
            if (Frame5 && fr5Places is not null && fr5Places.TryGetValue("Menu", out var slab))
            {
                Place(frShowUi, slab);
                frShowUi.style.marginLeft = frShowUi.style.marginTop =
                    frShowUi.style.marginRight = frShowUi.style.marginBottom = 0f;
                frShowUi.style.borderTopLeftRadius = frShowUi.style.borderTopRightRadius =
                    frShowUi.style.borderBottomRightRadius = frShowUi.style.borderBottomLeftRadius = slab.height / 2f;
                return;
            }
            // Otherwise the button is pinned at the globe's left and the safe top. Size, margins
            // and radii go back to the style sheet through StyleKeyword.Null.
            frShowUi.style.left = frGlobeLeft;
            frShowUi.style.top = phSafe.Top;
            frShowUi.style.height = frShowUi.style.width = StyleKeyword.Null;
            frShowUi.style.marginLeft = frShowUi.style.marginTop =
                frShowUi.style.marginRight = frShowUi.style.marginBottom = StyleKeyword.Null;
            frShowUi.style.borderTopLeftRadius = frShowUi.style.borderTopRightRadius =
                frShowUi.style.borderBottomRightRadius = frShowUi.style.borderBottomLeftRadius = StyleKeyword.Null;
        }

        private void PlaceCaptureClose(Vector2? beside)
        {
            if (frCaptureClose is null) return;
            var style = frCaptureClose.style;
            // A point moves the close out into the panel's parent once and marks it as standing
            // beside the panel. It is shown only while the panel is. Its absolute position is
            // rewritten on every call.
            if (beside is Vector2 point)
            {
                if (frCaptureClose.parent == frCapture)
                {
                    frCapture.parent.Add(frCaptureClose);
                    frCaptureClose.AddToClassList("fr-capture-close-beside");
                    Show(frCaptureClose, !frCapture.ClassListContains("hidden"));
                }
                style.position = Position.Absolute;
                style.left = point.x;
                style.top = point.y;
            }
            else if (frCaptureClose.parent != frCapture)
            {
                frCapture.Add(frCaptureClose);
                frCaptureClose.RemoveFromClassList("fr-capture-close-beside");
                Show(frCaptureClose, true);
                style.position = StyleKeyword.Null;
                style.left = StyleKeyword.Null;
                style.top = StyleKeyword.Null;
            }
        }

        /// <summary>
        /// The panel, with the corner close when it stands beside it rather
        /// than inside — beside, it is a second block the portal queue must
        /// not place over the shot cells.
        /// </summary>
        private Rect? CapturePanelBox()
        {
            var panel = OverlayStack.BoxOf(frCapture);
            // With no box for the panel there is nothing to report.
            if (panel is not Rect box) return null;
            if (frCaptureClose is not null && frCaptureClose.parent != frCapture
                && OverlayStack.BoxOf(frCaptureClose) is Rect corner)
            {
                // The union covers both boxes. A panel at (10,100)-(74,200) with a close at
                // (78,102)-(100,124) gives (10,100)-(100,200).
                return Rect.MinMaxRect(
                    Mathf.Min(box.xMin, corner.xMin), Mathf.Min(box.yMin, corner.yMin),
                    Mathf.Max(box.xMax, corner.xMax), Mathf.Max(box.yMax, corner.yMax));
            }
            return box;
        }

        /// <summary>
        /// Shrinks the capture cells' height so the panel's close clears the
        /// pouch's slots (and, in Frame 5, the brush and assign pieces below
        /// it), down to the least touch size; zero keeps the style rule's
        /// height. Written only when it changes, since the style write
        /// invalidates layout.
        /// </summary>
        private void FitCaptureCells()
        {
            // The close is measured while it sits inside the panel. Otherwise frHideUi is measured
            // as the piece that must clear the pouch.
            var close = ReferenceEquals(frCaptureClose?.parent, frCapture) ? frCaptureClose : frHideUi;
            // A hidden panel, an unmeasured shot cell or a missing box leaves the current fit
            // untouched.
            if (close is null || frCapture.ClassListContains("hidden")
                || frShot.layout.height <= 0f
                || OverlayStack.BoxOf(close) is not Rect corner
                || OverlayStack.BoxOf(frSlots) is not Rect pouch) return;
            // The ceiling is the unshrunk cell height: 60 pt on tablet, CaptureCellPhone
            // otherwise.
            float ceiling = tabletActive ? CaptureCellTablet : CaptureCellPhone;
            float floor = pouch.yMin;
            // In Frame 5, the brush and assign pieces lower the floor when they overlap the panel
            // horizontally and start below its top.
            if (Frame5 && OverlayStack.BoxOf(frCapture) is Rect panel)
                foreach (var piece in new[] { frBrush, fr5Assign })
                    if (OverlayStack.BoxOf(piece) is Rect box
                        && box.xMin < panel.xMax && box.xMax > panel.xMin && box.yMin > panel.yMin)
                        floor = Mathf.Min(floor, box.yMin);
            // This projects the close's bottom at full cell height, counting the three cells the
            // fit writes, plus 2 pt, past the floor. With a ceiling of 56, a shot height of 56, a
            // close bottom at 300 and a floor of 290, the exposure is 12. The fit is then floor(56
            // - 4) = 52. The same exposure results once the cells are already 52.
            float exposed = corner.yMax + 3f * (ceiling - frShot.layout.height) + 2f - floor;
            float fit = exposed > 0f ? Mathf.Max(Frame5Layout.Touch, Mathf.Floor(ceiling - exposed / 3f)) : ceiling;
            // Zero means no shrink is needed, so the inline height is cleared and the style rule
            // applies.
            float set = fit < ceiling ? fit : 0f;
            // The guard also keeps the warning below from repeating while the fit is unchanged.
            if (set == captureCellFit) return;
            if (ceiling - exposed / 3f < Frame5Layout.Touch)
                Debug.LogWarning($"Capture panel: with its cells at {fit} pt, the least touch size, "
                    + $"its × still stands {exposed - 3f * (ceiling - fit):0.0} pt into the air over the pouch's slots.");
            captureCellFit = set;
            // The same length is used as the height of all three cells.
            var width = set > 0f ? new StyleLength(set) : new StyleLength(StyleKeyword.Null);
            frShot.style.height = width;
            frRecord.style.height = width;
            frHideUi.style.height = width;
        }

        private void CloseTouchPanels()
        {
            // The mission panel is required to exist. The chip, the new-mission badge and the
            // graphics and capture panels are closed, the frame counter is turned off, and a
            // hidden interface is shown again.
            if (frMission is null) return;
            SetMissionChip(false, false);
            Show(frMissionNew, false);
            SetGraphicsPanel(false);
            SetCapturePanel(false);
            frFpsOn = false;
            if (uiHidden) SetInterfaceHidden(false);
        }

        /// <summary>
        /// Let the next called-for failed move count as a fresh one — for a
        /// test reaching the sheet the ordinary way, after prompting it with
        /// an earlier move.
        /// </summary>
        public void ForgetMissionSeenForTest()
        {
            frMissionKnown = true;
            // Setting seen one below the current step (or -1 with no mission) makes the current
            // step count as not yet seen.
            frMissionSeen = (current?.Mission?.Step ?? 0) - 1;
            dirty = true;
        }

        /// <summary>
        /// Hang or pull down the chip, as a test standing in for the one
        /// who would; null hands the state back to the automatic.
        /// </summary>
        public void SetMissionChipForTest(bool? on)
        {
            // A value holds the chip as given. Null clears the override.
            if (on is bool value) SetMissionChip(value, false);
            else missionChipOn = null;
            dirty = true;
        }

        /// <summary>An open eye outline with its pupil.</summary>
        private static VectorIcon EyeIcon(float size)
        {
            // The eye is drawn on a 24-unit grid scaled by s. An upper sine arc of 25 points runs
            // from x 2.5 to 21.5 around y 12. The lower arc returns through the inner points, and
            // ClosePath joins it to the start. A 3-unit pupil sits at the centre.
            return new VectorIcon(size, (p, s) =>
            {
                p.lineWidth = 1.8f * s;
                p.BeginPath();
                const int n = 24;
                for (int i = 0; i <= n; i++)
                {
                    float f = i / (float) n;
                    var q = new Vector2((2.5f + 19f * f) * s, (12f - Mathf.Sin(f * Mathf.PI) * 6.5f) * s);
                    if (i == 0) p.MoveTo(q); else p.LineTo(q);
                }
                for (int i = n - 1; i >= 1; i--)
                {
                    float f = i / (float) n;
                    p.LineTo(new Vector2((2.5f + 19f * f) * s, (12f + Mathf.Sin(f * Mathf.PI) * 6.5f) * s));
                }
                p.ClosePath();
                p.Stroke();
                Circle(p, new Vector2(12f * s, 12f * s), 3f * s);
                p.Stroke();
            }) { Stroke = new Color32(35, 28, 0, 255) };
        }

        /// <summary>
        /// Rows a page of the place list holds: four outside Frame 5, none
        /// while the hex summary is folded, otherwise as many as fit between
        /// the rows' top and the floor, less the ribbon and tab.
        /// </summary>
        private int InfoRowsPerPage
        {
            get
            {
                // Outside Frame 5 a page is a fixed four rows. A folded summary holds none.
                if (!Frame5) return 4;
                if (!Frame5HexShowsOpen) return 0;
                return Frame5Layout.PlantRowsBelow(Frame5PlantRowsTop(Frame5PlantTop), fr5PlantBottom,
                    Frame5RibbonHeight + Frame5HexTabHeight, tabletActive);
            }
        }

        /// <summary>
        /// The touch ribbon's laid-out height, or zero while it is missing,
        /// hidden or not yet laid out.
        /// </summary>
        private float Frame5RibbonHeight
        {
            get
            {
                // The ribbon counts only while present, displayed and laid out, so a layout pass
                // with NaN adds nothing.
                var ribbon = touchRibbon?.Root;
                return ribbon != null && ribbon.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(ribbon.layout.height)
                    ? ribbon.layout.height : 0f;
            }
        }

        /// <summary>
        /// The place list's height from the given top: folded, the header with
        /// the ribbon and tab; open, also the rows that fit below it.
        /// </summary>
        private float Frame5PlantTallest(float top)
        {
            var tiers = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
            float furniture = Frame5RibbonHeight + Frame5HexTabHeight;
            float ownTop = Frame5PlantRowsTop(top);
            // Folded, the list is the header plus the ribbon and tab. With top 100, rows from 130
            // and 40 of furniture, that gives 70. Open, the rows that fit are added; five 44 pt
            // rows would give 290.
            if (!Frame5HexShowsOpen) return ownTop - top + furniture;
            return ownTop - top + furniture
                 + Frame5Layout.PlantRowsBelow(ownTop, fr5PlantBottom, furniture, tabletActive)
                   * tiers.PlantRow;
        }

        /// <summary>
        /// Where the place list's rows begin: below the measured header once
        /// the menu's place is known, otherwise a small tier below the top.
        /// </summary>
        private float Frame5PlantRowsTop(float top)
        {
            // The measured header is used only once the places hold "Menu". Until then the rows
            // start one small tier below the top.
            return fr5Places is not null && fr5Places.ContainsKey("Menu")
                ? Frame5Layout.PlantHead(fr5Places, top, tabletActive).RowsTop
                : top + Frame5Layout.TiersOf(tabletActive).Small;
        }

        /// <summary>
        /// The place list's top: its laid-out box when that sits at or below
        /// the plant column's top, otherwise the column's top.
        /// </summary>
        private float Frame5PlantTop
        {
            // The laid-out top is used only when measured and not above the column's top, so an
            // unplaced list still starts at the column.
            get => frInfo is not null && !float.IsNaN(frInfo.layout.y) && frInfo.layout.y >= fr5PlantColumn.y
                ? frInfo.layout.y : fr5PlantColumn.y;
        }

        /// <summary>
        /// The title words take pointer events while the list opens;
        /// otherwise they keep their own picking mode.
        /// </summary>
        private void SetTitlesPicking(bool opens)
        {
            // Otherwise the picking mode goes back to the saved frInfoTitlesPicking, and it is
            // written only on change.
            var want = opens ? PickingMode.Position : frInfoTitlesPicking;
            if (frInfoTitles.pickingMode != want) frInfoTitles.pickingMode = want;
        }

        /// <summary>
        /// Whether the place list is folded, for a test.
        /// </summary>
        public bool PlantListFoldedForTest => PlantListFolded;

        /// <summary>
        /// The place list's room and fit: the panel's top, the rows' top, the
        /// floor less the ribbon and tab, the row height, whether it is open
        /// and the per-page count — for a test; empty outside Frame 5.
        /// </summary>
        public string PlantListRoomForTest => Frame5
            ? $"list top {Frame5PlantTop:0.#} pt, rows from {Frame5PlantRowsTop(Frame5PlantTop):0.#} to the floor "
              + $"{fr5PlantBottom:0.#} less {Frame5RibbonHeight + Frame5HexTabHeight:0.#} for the ribbon and tab, rows {Frame5Layout.PlantRowHeight(tabletActive):0.#} pt, "
              + $"{(Frame5HexShowsOpen ? "open" : "folded")}, {InfoRowsPerPage} a page"
            : "";

        /// <summary>The row of words for a test to read or tap.</summary>
        public VisualElement PlantListWordsForTest => frInfoTitles;

        /// <summary>
        /// Folded needs Frame 5, a visible list, a summary that is not open and at least one row.
        /// </summary>
        private bool PlantListFolded => Frame5 && PlantDisplayShown && !Frame5HexShowsOpen && frRows.Count > 0;

        /// <summary>Touch: hex terrain summary open/closed, without owning a plant choice.</summary>
        private void ToggleHexBox()
        {
            // Nothing toggles outside Frame 5, with the list hidden or while a block is busy. The
            // feedback is raised before the toggle.
            if (!Frame5 || !PlantDisplayShown) return;
            if (RefuseWhileBlockBusy()) return;
            Feedback.Raise(Feedback.Kind.ToolChanged);
            ToggleHexSection();
        }

        /// <summary>Where the hex bar's press went down, in panel points.</summary>
        Vector2 fr5PressFrom;

        /// <summary>
        /// Touch: the hex summary's divider is a tap target; a drag past the
        /// press budget reads as a missed tap.
        /// </summary>
        private void TakeHexBarPress5(VisualElement bar)
        {
            bar.AddToClassList("pickable");
            // One finger is tracked at a time; the invalid id means no press is under way.
            int finger = PointerId.invalidPointerId;
            bar.RegisterCallback<PointerDownEvent>(ev =>
            {
                // A press counts only on touch, with no other finger held and the bar enabled.
                // Registering in TrickleDown lets the bar see the press before its children.
                if (!touchActive || finger != PointerId.invalidPointerId || !bar.enabledInHierarchy) return;
                finger = ev.pointerId;
                fr5PressFrom = ev.position;
            }, TrickleDown.TrickleDown);
            bar.RegisterCallback<PointerUpEvent>(ev =>
            {
                if (ev.pointerId != finger) return;
                finger = PointerId.invalidPointerId;
                // Squared distances avoid a square root. The finger may drift up to
                // Frame5Layout.Touch and still toggle.
                if (((Vector2) ev.position - fr5PressFrom).sqrMagnitude <= Frame5Layout.Touch * Frame5Layout.Touch)
                    ToggleHexBox();
            }, TrickleDown.TrickleDown);
            // Losing capture drops the press, so a later up from that finger does nothing.
            bar.RegisterCallback<PointerCaptureOutEvent>(_ => finger = PointerId.invalidPointerId);
            bar.RegisterCallback<ClickEvent>(ev =>
            {
                // On touch, the click that follows a tap is stopped, so the toggle happens only
                // through the pointer-up.
                if (touchActive) ev.StopImmediatePropagation();
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// The hex summary's words: the hex count (as fence hexes for a fence
        /// suffix), the plants, the seeds unless gated away with none, and any
        /// other suffix, joined by dashes.
        /// </summary>
        public static string Frame5HexSummaryText(int hexes, int plants, int seeds, bool seedsGated, string suffix)
        {
            // With no hexes there is no summary. For 3 hexes, 1 plant, no seeds, not gated and
            // suffix "wet · steep", the parts are the hex count, the plant count, a zero seed
            // count and "wet - steep". The counts are formatted by CompactCount and joined by " -
            // ".
            if (hexes <= 0) return "";
            var parts = new List<string>(4);
            bool fence = string.Equals(suffix, "fence", StringComparison.Ordinal);
            parts.Add(fence
                ? SiteRules.CompactCount(hexes) + " fence " + (hexes == 1 ? "hex" : "hexes")
                : SiteRules.CompactCount(hexes) + " " + (hexes == 1 ? "hex" : "hexes"));
            if (plants > 0)
                parts.Add(SiteRules.CompactCount(plants) + " " + (plants == 1 ? "plant" : "plants"));
            // The && binds first: seeds show when plants exist and seeds are not gated, or
            // whenever any seeds exist.
            if (plants > 0 && !seedsGated || seeds > 0)
                parts.Add(SiteRules.CompactCount(seeds) + " " + (seeds == 1 ? "seed" : "seeds"));
            if (!fence && !string.IsNullOrEmpty(suffix))
                parts.Add(suffix.Replace(" · ", " - "));
            return string.Join(" - ", parts);
        }

        public static string Frame5HexToggleHint(bool open, bool canToggle)
        {
            // No toggle gives no hint, which hides the hint label.
            if (!canToggle) return "";
            return open ? "[tap to minimize]" : "[tap to open]";
        }

        /// <summary>
        /// Writes the hex summary's title and its toggle hint, hiding the
        /// hint while it is empty.
        /// </summary>
        private void ApplyFrame5HexSummary(bool open)
        {
            var select = current?.SelectThenAct;
            // The counted summary is used only with hexes and no focus override. Otherwise the
            // selection's own title is shown, or an empty one with no selection.
            string title = select is { Hexes: > 0, FocusOverridesHexTitle: false }
                ? Frame5HexSummaryText(select.Hexes, select.PlantCount, select.SelectionCollectSeeds, select.SeedsGated, select.HexSuffix)
                : select?.Title ?? "";
            if (frInfoTitle.text != title) frInfoTitle.text = title;
            if (frInfoHint is null) return;
            // The hint appears only with rows and no busy block, and not while the call says
            // closed but the summary shows open.
            string hint = Frame5HexToggleHint(open, frRows.Count > 0 && !Frame5BlockBusy && (open || !Frame5HexShowsOpen));
            if (frInfoHint.text != hint) frInfoHint.text = hint;
            Show(frInfoHint, !string.IsNullOrEmpty(hint));
        }

        /// <summary>The summary's current figures and shown hint, for the Frame 5 proof.</summary>
        public (int Hexes, int Plants, int Seeds, string Suffix, string Hint) HexSummaryForTest
        {
            get
            {
                var select = current?.SelectThenAct;
                // With no selection the figures are zeros and a null suffix. The hint is read only
                // while its label is shown.
                return select is null ? (0, 0, 0, null, "")
                    : (select.Hexes, select.PlantCount, select.SelectionCollectSeeds, select.HexSuffix,
                       frInfoHint is not null && !frInfoHint.ClassListContains("hidden") ? frInfoHint.text : "");
            }
        }

        /// <summary>
        /// Every visible word of the hex summary's titles, read off the live
        /// labels and joined by spaces.
        /// </summary>
        public string HexSummaryVisibleTextForTest()
        {
            // Hidden and empty labels are skipped, so the text matches what is on screen.
            if (frInfoTitles is null) return "";
            var words = new List<string>();
            foreach (var label in frInfoTitles.Query<Label>().ToList())
                if (!label.ClassListContains("hidden") && !string.IsNullOrEmpty(label.text))
                    words.Add(label.text);
            return string.Join(" ", words);
        }

        /// <summary>
        /// The place list's title: the selection's title in Frame 5, otherwise
        /// the info title's text.
        /// </summary>
        public string PlantDisplayTitle => Frame5 ? frInfoSelectTitle : frInfoTitle?.text;

        /// <summary>The press of a pouch cell given in whichever tray shows; the pouch list never selects, it only names its choice.</summary>
        private bool PouchSlotHeld(int index)
        {
            // While the pouch list shows, a hold only opens the slot's species, and it reports
            // success only if the slot has one.
            if (PouchListShown)
            {
                // The pouch list only opens the slot's species.
                var listed = (current ?? ViewModel()).Pouch.Find(slot => slot.Index == index)?.Species;
                if (listed is not null) OpenPlantInfo(listed);
                return listed is not null;
            }
            // During select-then-act, the controller may centre the slot's plant selection
            // instead.
            if (current?.SelectThenAct?.Active == true && controller.CentrePlantSelection(index)) return true;
            // The view model is built on demand when none is current. A slot without a species, or
            // whose cell button is disabled, refuses the hold.
            var species = (current ?? ViewModel()).Pouch.Find(slot => slot.Index == index)?.Species;
            if (species is null || (index < frSlotCells.Count && !frSlotCells[index].Button.enabledInHierarchy)) return false;
            OpenPlantInfo(species);
            return true;
        }

        /// <summary>
        /// The delete key's hold: on touch in Frame 5 with fence lines in the
        /// selection, a menu to select the whole fence or mark its lines;
        /// otherwise it selects the selection's whole fence.
        /// </summary>
        private void HoldDelete()
        {
            // Each menu choice runs its controller action, raises selection feedback and marks the
            // HUD for refresh.
            if (FieldHooks.TouchOnly && Frame5 && controller.SelectionHasFenceLines)
            {
                OpenHoldMenu(new SheetAnchor { Group = fr5MenuBox, Control = frCells[Verb.Delete].Button, Side = SheetSide.InBox },
                    ("Select whole fence", "hold-delete-fence", () => { controller.SelectFenceRunsOfSelection(); Feedback.Raise(Feedback.Kind.Selection); dirty = true; }, false),
                    ("Mark fence lines", "hold-delete-lines", () => { controller.MarkFenceLines(); Feedback.Raise(Feedback.Kind.Selection); dirty = true; }, false));
                return;
            }
            // Without the menu, the result of selecting the fence runs decides whether feedback is
            // raised or the hint is reported.
            if (controller.SelectFenceRunsOfSelection())
            {
                Feedback.Raise(Feedback.Kind.Selection);
                dirty = true;
            }
            else controller.ReportProblem("Select a hex with a fence post, then hold “Delete” to select its whole fence.");
        }

        /// <summary>
        /// Whether the place list box is on screen.
        /// </summary>
        public bool PlantDisplayShown => touchActive && frInfo is not null && !frInfo.ClassListContains("hidden");

        /// <summary>
        /// Both require touch, an existing element and no "hidden" class.
        /// </summary>
        public bool AnimalBoxShown => touchActive && frAnimal is not null && !frAnimal.ClassListContains("hidden");
        public bool HoldMenuShown => touchActive && frHoldMenu is not null && !frHoldMenu.ClassListContains("hidden");
    }
}
