/*
 * Computes where each heads-up overlay may sit horizontally as OverlayStack spans and writes
 * inline styles for the calendar chip and the toast that sits over panels. Most spans start from
 * TouchSafe, which is the root layout shrunk by the phSafe insets. In Frame5 mode they are taken
 * instead from the fr5Places rectangles, and each method falls back through narrower or wider
 * choices when a candidate is too small. Values read before layout arrive as NaN, so methods
 * either return early or substitute a fallback size. Style writes go through Differs so unchanged
 * values are never reassigned. The last part decides, once per world key, whether to open the
 * start-map dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Play;
using Torlavex.Net;
using Torlavex.World;
using Action = System.Action;
using MeasureMode = UnityEngine.UIElements.VisualElement.MeasureMode;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Returns the next free left edge: left plus the chip's laid-out width when the chip fits
        /// beside the band, otherwise left unchanged. Example: left 100, right 500, width 200
        /// leaves 200 of room, so with the band shown it is beside if BandBesideResources is at
        /// most 200, and 300 is returned.
        /// </summary>
        private float PlaceTouchCalendar(float left, float right, bool bandShows,
            StyleEnum<Visibility> underPage, Func<Rect?, bool> chipUnder)
        {
            // The caller's left edge is passed back untouched when there is no chip to place, so
            // later items keep the full row.
            if (frCalendar == null || frCalendar.ClassListContains("hidden") || !SiteMode) return left;
            Rect hudBox = frCalendar.parent?.worldBound ?? Rect.zero;
            // A NaN parent width means the hud has not been laid out, and parent-relative offsets
            // cannot be computed yet.
            if (float.IsNaN(hudBox.width)) return left;

            var cal = frCalendar.style;
            // Style offsets are relative to the parent, so world x is shifted by the parent's
            // xMin; left 100 with parent xMin 20 gives style left 80.
            if (Differs(cal.left, left - hudBox.xMin)) cal.left = left - hudBox.xMin;
            if (Differs(cal.top, TouchSafe.yMin - hudBox.yMin)) cal.top = TouchSafe.yMin - hudBox.yMin;
            if (Differs(cal.height, 44f)) cal.height = 44f;
            // Clamped at zero so a right edge left of the left edge cannot produce a negative max
            // width.
            if (Differs(cal.maxWidth, Mathf.Max(0f, right - left))) cal.maxWidth = Mathf.Max(0f, right - left);
            float width = frCalendar.layout.width;
            bool beside = !float.IsNaN(width) && right - (left + width) >= (bandShows ? BandBesideResources : 0f);

            // The chip is hidden when the page underneath is hidden or the chip has no room;
            // otherwise the Null keyword hands visibility back to the stylesheet.
            StyleEnum<Visibility> under = underPage.value == Visibility.Hidden || !beside ? Visibility.Hidden : StyleKeyword.Null;
            if (frCalendar.style.visibility != under) frCalendar.style.visibility = under;

            bool asClosed = !bandShows;
            // Corner rounding depends on the band being closed, together with the top safe inset
            // and whether chipUnder reports something beneath the chip's box.
            Round(frCalendar, false, asClosed && phSafe.Top > 0f, asClosed && !chipUnder(OverlayStack.BoxOf(frCalendar)), false, FrameRadius);

            // The NaN test repeats here so an unmeasured chip never advances the edge.
            return beside && !float.IsNaN(width) ? left + width : left;
        }

        /// <summary>
        /// Wraps every status line at the band width less 22 and adds up their line counts, so the
        /// band counts as two-line only if all lines together take at most two. Example: width 300
        /// gives measure 278; a one-line and a two-line label total 3, so the result is false.
        /// </summary>
        private bool BandFitsTwoLines(float width)
        {
            float measure = width - 20f - 2;
            if (measure <= 0f) return false;
            int lineCount = 0;
            foreach ((_, Label line) in statusLines)
            {
                float lineHeight = line.MeasureTextSize("Ag", 0f, MeasureMode.Undefined, 0f, MeasureMode.Undefined).y;
                if (float.IsNaN(lineHeight) || lineHeight <= 0f) return true; // not laid out yet - do not shrink on a guess
                float fit = line.MeasureTextSize(line.text, measure, MeasureMode.AtMost, 0f, MeasureMode.Undefined).y;
                // Each label counts as at least one line, even an empty one, and rounding absorbs
                // small measuring differences from whole multiples of the "Ag" height.
                lineCount += Mathf.Max(1, Mathf.RoundToInt(fit / lineHeight));
            }
            return lineCount <= 2;
        }

        /// Two coordinate spaces meet here - a computed width-space length against an
        /// existing length with its unit - and comparing the numbers alone reads a pixel
        /// count and a percentage as the same thing.
        private static bool Differs(StyleLength current, float value)
            => current.keyword != StyleKeyword.Undefined || current.value.unit != LengthUnit.Pixel
               || Mathf.Abs(current.value.value - value) >= 0.25f;

        /// <summary>
        /// Does nothing unless the detail panel carries "status-top". Otherwise it restores the
        /// band styling and clears the inline size and visibility, so stylesheet values apply
        /// again.
        /// </summary>
        private void LeaveTopRow()
        {
            if (packDetail == null || !packDetail.ClassListContains("status-top")) return;
            StyleStatusBand(false);
            var detail = packDetail.style;
            detail.width = StyleKeyword.Null;
            detail.height = StyleKeyword.Null;
            detail.maxWidth = StyleKeyword.Null;
            detail.visibility = StyleKeyword.Null;
        }

        /// <summary>
        /// The safe area in root coordinates, or Rect.zero before layout. Example: a 400x800 root
        /// with insets top 44 and bottom 34 gives x 0..400, y 44..766.
        /// </summary>
        private Rect TouchSafe
        {
            get
            {
                float width = root.layout.width, height = root.layout.height;
                if (float.IsNaN(width) || float.IsNaN(height)) return Rect.zero;
                return Rect.MinMaxRect(phSafe.Left, phSafe.Top, width - phSafe.Right, height - phSafe.Bottom);
            }
        }

        private static OverlayStack.Span Centered(OverlayStack.Span span)
            => new OverlayStack.Span(span.Left, span.Width, OverlayStack.Fit.Center);

        /// <summary>
        /// Outside FrameColumn mode, or when the rail has no box, the rail is treated as starting
        /// at the safe right edge.
        /// </summary>
        private float RailLeft => FrameColumn ? OverlayStack.BoxOf(frRail)?.xMin ?? TouchSafe.xMax : TouchSafe.xMax;

        /// <summary>
        /// Uses the Frame5 chip column when it is at least NoticeNarrowest wide; otherwise the safe
        /// width with 8 trimmed off each side.
        /// </summary>
        private OverlayStack.Span NoticeColumn()
        {
            if (Frame5 && fr5Places != null)
            {
                Rect chips = Frame5Layout.ChipColumn(fr5Places, tabletActive);
                if (chips.width >= NoticeNarrowest)
                    return new OverlayStack.Span(chips.x, chips.width, OverlayStack.Fit.Center);
            }
            return new OverlayStack.Span(TouchSafe.xMin + 8f, TouchSafe.width - 16f, OverlayStack.Fit.Center);
        }

        /// <summary>
        /// Offers a notice span only while a plant list is open beside the places layout.
        /// </summary>
        private OverlayStack.Span? NoticeBesideList()
        {
            if (!Frame5 || fr5Places == null || !PlantListOnScreen(frInfo) && !PlantListOnScreen(frAnimal)) return null;
            Rect beside = Frame5Layout.ToastBeside(fr5Places, fr5PlantColumn, tabletActive,
                PouchListOnScreen || GraphicsPanelShown);
            // The comparison is negated so that a NaN width is rejected as well as a narrow one.
            if (!(beside.width >= NoticeNarrowest)) return null;
            return new OverlayStack.Span(beside.x, beside.width, OverlayStack.Fit.Center);
        }

        private OverlayStack.Span Frame5ToastColumn() => Frame5ToastColumnFor(Toast.Element);

        /// <summary>
        /// Tries spans in order: the gap beside an open pouch list or graphics panel, then the
        /// space beside a plant list, then the Frame5 toast rectangle, then the clamped chip
        /// column, and finally the whole safe width less 8 on each side.
        /// </summary>
        private OverlayStack.Span Frame5ToastColumnFor(VisualElement element)
        {
            if (fr5Places == null) return Centered(FieldColumn());
            if (PouchListOnScreen || GraphicsPanelShown)
                return Frame5ToastColumnWithList(fr5Places, tabletActive, Frame5ListRight());

            Rect toast = Frame5Layout.Toast(fr5Places, tabletActive);
            if (PlantListOnScreen(frInfo) || PlantListOnScreen(frAnimal))
            {
                Rect beside = Frame5Layout.ToastBeside(fr5Places, fr5PlantColumn, tabletActive,
                    PouchListOnScreen || GraphicsPanelShown);
                // The space beside the list only counts if it is at least BandBesideResources
                // wide.
                if (beside.width >= BandBesideResources)
                {
                    float end = beside.xMax;
                    float height = element.layout.height;
                    // The span is cut 4 short of the brush box only when several conditions all
                    // hold. The box must start inside the span and end above slot 1, and the
                    // toast, measured from the span's top with 6 spare, must reach down into it.
                    // What remains must still be BandBesideResources wide.
                    if (Frame5BrushBox is { } brush && brush.xMin > beside.x && brush.xMin < end
                        && brush.yMax <= fr5Places["slot 1"].y && !float.IsNaN(height)
                        && beside.y + height + 6f > brush.yMin
                        && brush.xMin - 4f - beside.x >= BandBesideResources)
                        end = brush.xMin - 4f;
                    return new OverlayStack.Span(beside.x, end - beside.x, OverlayStack.Fit.Center);
                }
            }
            if (!tabletActive && GraphicsPanelShown && (PlantListOnScreen(frInfo) || PlantListOnScreen(frAnimal)))
            {
                Rect beside = Frame5Layout.ToastBeside(fr5Places, fr5PlantColumn, false, true);
                if (beside.width > 0f)
                    return new OverlayStack.Span(beside.x, beside.width, OverlayStack.Fit.Center);
            }
            if (toast.width >= BandBesideResources)
                return new OverlayStack.Span(toast.x, toast.width, OverlayStack.Fit.Center);
            if (tabletActive && (PouchListOnScreen || GraphicsPanelShown))
                return OverlayStack.Span.Between(Frame5Layout.ChipColumn(fr5Places, true).x, TouchSafe.xMax - 8f,
                    OverlayStack.Fit.Center);

            OverlayStack.Span chips = SafeChipColumn();
            if (chips.Width >= NoticeNarrowest)
                return new OverlayStack.Span(chips.Left, chips.Width, OverlayStack.Fit.Center);
            return new OverlayStack.Span(TouchSafe.xMin + 8f, TouchSafe.width - 16f, OverlayStack.Fit.Center);
        }

        /// <summary>
        /// Prefers the gap between the list and the chip column, with 4 of padding on both sides.
        /// Example: listRight 200 and chips.x 500 give 204..496, width 292. If that gap is narrower
        /// than BandBesideResources, the chip column is used instead, clamped to the inset.
        /// </summary>
        internal static OverlayStack.Span Frame5ToastColumnWithList(
            Dictionary<string, Rect> places, bool tablet, float listRight)
        {
            Rect chips = Frame5Layout.ChipColumn(places, tablet);
            if (chips.x - 4f - (listRight + 4f) >= BandBesideResources)
                return OverlayStack.Span.Between(listRight + 4f, chips.x - 4f, OverlayStack.Fit.Center);
            OverlayStack.Span clamped = ClampToSafeChipColumn(
                new OverlayStack.Span(chips.x, chips.width, OverlayStack.Fit.Center), places);
            return new OverlayStack.Span(clamped.Left, clamped.Width, OverlayStack.Fit.Center);
        }

        public float Frame5ToastRoomBesideListForTest => Frame5ToastRoomBesideList();

        public Rect? Frame5ToastOverForTest => Frame5ToastOver();

        private float Frame5ListRight() => Frame5ListFullBox.xMax;

        /// <summary>
        /// Uses the same gap arithmetic as Frame5ToastColumnWithList, so both agree on whether the
        /// toast fits beside the list.
        /// </summary>
        private float Frame5ToastRoomBesideList()
            => Frame5Layout.ChipColumn(fr5Places, tabletActive).x - 4f - (Frame5ListRight() + 4f);

        /// <summary>
        /// Returns the bounding box of the visible mission and plant panels for the toast to cover.
        /// This applies only on phone Frame5 with a pouch list or graphics panel open, and only
        /// when there is too little room beside the list. It returns null when none of the panels
        /// has a box.
        /// </summary>
        private Rect? Frame5ToastOver()
        {
            if (!Frame5 || fr5Places == null || tabletActive || !PouchListOnScreen && !GraphicsPanelShown) return null;
            bool plantList = PlantListOnScreen(frInfo) || PlantListOnScreen(frAnimal);
            bool missionOpen = Frame5MissionShowsOpen
                && (OverlayStack.BoxOf(fr5Tracker).HasValue || OverlayStack.BoxOf(frCoach).HasValue);
            if (!missionOpen && !(Frame5HexShowsOpen && plantList)) return null;
            if (Frame5ToastRoomBesideList() >= BandBesideResources) return null;

            Rect? union = null;
            foreach (VisualElement panel in new VisualElement[] { fr5Tracker, frCoach, frInfo, frAnimal })
            {
                if (OverlayStack.BoxOf(panel) is not { } box) continue;
                // The first visible panel's box seeds the union, and each later box widens it in
                // both axes.
                union = union is { } so
                    ? Rect.MinMaxRect(Mathf.Min(so.xMin, box.xMin), Mathf.Min(so.yMin, box.yMin),
                        Mathf.Max(so.xMax, box.xMax), Mathf.Max(so.yMax, box.yMax))
                    : box;
            }
            return union;
        }

        /// <summary>
        /// Insets the covered area by 4 on each side, intersects it with the safe span and drops 4
        /// from its height. Example: accordion x 10..310 and safe 20..300 give left 20, right 300,
        /// width 280. The width never goes below zero.
        /// </summary>
        internal static Rect ClampToastOverPlace(Rect accordion, OverlayStack.Span safe)
        {
            float left = Mathf.Max(accordion.xMin + 4f, safe.Left);
            float right = Mathf.Min(accordion.xMax - 4f, safe.Left + safe.Width);
            return new Rect(left, accordion.y, Mathf.Max(0f, right - left), accordion.height - 4f);
        }

        /// <summary>
        /// Toast.Over is updated before any early return, so the flag also clears when there is
        /// nothing to cover.
        /// </summary>
        private void PlaceFrame5ToastOver()
        {
            Rect? over = Frame5ToastOver();
            if (Toast != null) Toast.Over = over.HasValue;
            if (over is not { } accordion) return;
            VisualElement element = Toast?.Element;
            if (element == null || element.parent == null) return;

            Rect place = ClampToastOverPlace(accordion, SafeChipColumn());
            Rect parentBox = element.parent.worldBound;
            if (float.IsNaN(parentBox.width)) return;

            var style = element.style;
            // Setting bottom and right to auto leaves left and top as the only anchors written
            // below.
            if (style.bottom.keyword != StyleKeyword.Auto) style.bottom = StyleKeyword.Auto;
            if (style.right.keyword != StyleKeyword.Auto) style.right = StyleKeyword.Auto;
            if (Differs(style.maxWidth, place.width)) style.maxWidth = place.width;
            Vector2 size = element.layout.size;
            // An unmeasured toast takes the place's full width and height; a measured one is
            // capped to the place's width.
            float width = float.IsNaN(size.x) || size.x <= 0f ? place.width : Mathf.Min(size.x, place.width);
            float height = float.IsNaN(size.y) || size.y <= 0f ? place.height : size.y;
            // Aligns the toast to the bottom of the place but never above its top. Example: place
            // y 100..300 with height 80 gives top 220.
            float top = Mathf.Max(place.yMin, place.yMax - height);
            // The toast is centered in the place, then converted to parent coordinates.
            float left = place.x + (place.width - width) / 2f - parentBox.xMin;
            if (Differs(style.left, left)) style.left = left;
            if (Differs(style.top, top - parentBox.yMin)) style.top = top - parentBox.yMin;
        }

        /// <summary>
        /// A null list counts as off screen.
        /// </summary>
        private static bool PlantListOnScreen(VisualElement list)
            => list != null && !list.ClassListContains("hidden");

        private OverlayStack.Span Frame5PlantSpan()
            => new OverlayStack.Span(fr5PlantColumn.x, fr5PlantColumn.width, OverlayStack.Fit.Fill);

        private const float MinToolsColumn = 160f, MaxToolsColumn = 440f;

        /// <summary>
        /// Frame5 reads the chip column from layout. With FrameColumn, the column runs from the
        /// safe left up to 8 short of InfoLeft and is clamped to 160..440; for example InfoLeft 600
        /// at xMin 0 gives 592, which becomes 440. Otherwise the whole safe width is used.
        /// </summary>
        private OverlayStack.Span ChipColumn()
        {
            if (Frame5 && fr5Places != null)
            {
                Rect chips = Frame5Layout.ChipColumn(fr5Places, tabletActive);
                return new OverlayStack.Span(chips.x, chips.width, OverlayStack.Fit.Fill);
            }
            Rect left = TouchSafe;
            return FrameColumn
                ? new OverlayStack.Span(left.xMin,
                    Mathf.Min(MaxToolsColumn, Mathf.Max(MinToolsColumn, InfoLeft - 8f - left.xMin)),
                    OverlayStack.Fit.Fill)
                : new OverlayStack.Span(left.xMin, left.width, OverlayStack.Fit.Fill);
        }

        /// <summary>
        /// Intersects the span with the "inset" place, and also caps its right edge at "mission
        /// body" when that key exists. Without an "inset" key the span is returned unchanged.
        /// </summary>
        internal static OverlayStack.Span ClampToSafeChipColumn(
            OverlayStack.Span column, Dictionary<string, Rect> places)
        {
            if (places == null || !places.TryGetValue("inset", out var inset)) return column;
            float left = Mathf.Max(column.Left, inset.xMin);
            float right = Mathf.Min(column.Left + column.Width, inset.xMax);
            if (places.TryGetValue("mission body", out var body))
                right = Mathf.Min(right, body.xMax);
            return new OverlayStack.Span(left, right - left, column.Fit);
        }

        private OverlayStack.Span SafeChipColumn()
        {
            OverlayStack.Span base0 = ChipColumn();
            if (!Frame5) return base0;
            return ClampToSafeChipColumn(base0, fr5Places);
        }

        private OverlayStack.Span CoachColumn()
        {
            OverlayStack.Span span = ChipColumn();
            // The span is narrowed only when CoachFoldedWidth returns a width for it.
            if (CoachFoldedWidth(span.Width) is not { } folded) return span;
            return new OverlayStack.Span(span.Left, folded, span.Fit, span.Anchor);
        }

        /// <summary>
        /// How far the mission box reaches right of the mission arrow, or 0 when either place is
        /// missing or Frame5 is off.
        /// </summary>
        private float CoachPastSafe()
        {
            if (!Frame5 || fr5Places == null || !fr5Places.TryGetValue("mission box", out Rect box)
                || !fr5Places.TryGetValue("mission arrow", out Rect arrow)) return 0f;
            return Mathf.Max(0f, box.xMax - arrow.xMax);
        }

        /// <summary>
        /// Infinity outside Frame5 means the coach width is not limited.
        /// </summary>
        // Folded in Frame 5, the coach keeps clear of the mission box's reach past the arrow;
        // null while it stands open.
        private float? CoachFoldedWidth(float column) => Frame5 && CoachFolded ? column - CoachPastSafe() : null;

        private float CoachInnerWidth => Frame5
            ? ChipColumn().Width - CoachPastSafe() : float.PositiveInfinity;

        private float InfoLeft => RailLeft - 240f;

        private OverlayStack.Span InfoColumn()
        {
            Rect safe = TouchSafe;
            return OverlayStack.Span.Between(safe.xMin, FrameColumn ? RailLeft : safe.xMax, OverlayStack.Fit.End);
        }

        /// <summary>
        /// In Frame5 the field runs from the chip column to 8 inside the safe right edge, falling
        /// back to the safe width inset by 8 when that is narrower than 160. Otherwise it leaves
        /// ToolsWidth for the tools, placed left in FrameColumn mode and right when not.
        /// </summary>
        private OverlayStack.Span FieldColumn()
        {
            Rect safe = TouchSafe;
            if (Frame5 && fr5Places != null)
            {
                var column = OverlayStack.Span.Between(
                    Frame5Layout.ChipColumn(fr5Places, tabletActive).x, safe.xMax - 8f, OverlayStack.Fit.Fill);
                return column.Width >= 160f
                    ? column
                    : OverlayStack.Span.Between(safe.xMin + 8f, safe.xMax - 8f, OverlayStack.Fit.Fill);
            }
            return FrameColumn
                ? OverlayStack.Span.Between(safe.xMin + ToolsWidth + 8f, RailLeft - 8f, OverlayStack.Fit.Fill)
                : OverlayStack.Span.Between(safe.xMin + 12f, safe.xMax - ToolsWidth - 8f, OverlayStack.Fit.Fill);
        }

        /// <summary>
        /// In Frame5, the rest row ends at the turn button. It ends sooner where any verb or gear
        /// box starts higher than the row's bottom, since such a box would overlap it, and the
        /// layout gap is then subtracted.
        /// </summary>
        private OverlayStack.Span RestColumn()
        {
            if (Frame5 && Frame5TurnRightPlace is { } turn)
            {
                Rect safe = TouchSafe;
                float rowBottom = RestRow(turn, safe).Bottom;
                float end = turn.xMin;
                foreach ((Verb verb, _, string side) in FrameVerbs)
                {
                    if (Frame5VerbBox(verb, side) is { } replace && replace.yMin < rowBottom)
                        end = Mathf.Min(end, replace.xMin);
                    if (Frame5GearBox(verb, side) is { } gear && gear.yMin < rowBottom)
                        end = Mathf.Min(end, gear.xMin);
                }
                Frame5Layout.Sizes sizes = tabletActive ? Frame5Layout.Tablet : Frame5Layout.Phone;
                return OverlayStack.Span.Between(safe.xMin, end - sizes.Gap, OverlayStack.Fit.End);
            }
            return Centered(FieldColumn());
        }

        /// <summary>
        /// Centers the row on the turn button vertically, but keeps its bottom 2 above the safe
        /// bottom. Example: center 700, height 48, safe yMax 720 give bottom 718 and top 670.
        /// </summary>
        private (float Top, float Bottom) RestRow(Rect turn, Rect safe)
        {
            float height = RestTouchHeight;
            float bottom = Mathf.Min(turn.center.y + height / 2f, safe.yMax - 2f);
            return (bottom - height, bottom);
        }

        private void SetRestRowGap()
        {
            if (touchRest == null) return;
            Rect safe = TouchSafe;
            // Outside Frame5, or with no turn place, the gap defaults to 8.
            var gap = Frame5 && Frame5TurnRightPlace is { } turn ? safe.yMax - RestRow(turn, safe).Bottom : 8f;
            touchRest.ObstacleGap = gap;
        }

        private OverlayStack.Span RazeColumn()
        {
            Rect safe = TouchSafe;
            return FrameColumn
                ? OverlayStack.Span.Between(safe.xMin + ToolsWidth, RailLeft - 8f, OverlayStack.Fit.Fill)
                : OverlayStack.Span.Between(safe.xMin, safe.xMax - ToolsWidth, OverlayStack.Fit.Fill);
        }

        /// <summary>
        /// The compass keeps 10 from the safe edge; it sits at the right end in FrameColumn mode
        /// and at the left start otherwise.
        /// </summary>
        private OverlayStack.Span CompassColumn()
        {
            Rect safe = TouchSafe;
            return FrameColumn
                ? OverlayStack.Span.Between(safe.xMin, safe.xMax - 10f, OverlayStack.Fit.End)
                : OverlayStack.Span.Between(safe.xMin + 10f, safe.xMax, OverlayStack.Fit.Start);
        }

        private OverlayStack.Span FpsColumn()
        {
            Rect safe = TouchSafe;
            // The FPS readout starts 10 past the tools column, and is pushed right of an open
            // capture panel in Frame5.
            float left = safe.xMin + (FrameColumn ? ToolsWidth : 0f) + 10f;
            if (Frame5 && CapturePanelShown && CapturePanelBox() is { } panel)
                left = Mathf.Max(left, panel.xMax + 10f);
            return OverlayStack.Span.Between(left, safe.xMax, OverlayStack.Fit.Start);
        }

        /// <summary>
        /// Uses the gap between the context and inspector columns with 8 of padding, if that gap
        /// less 16 is at least narrowest. Otherwise it returns the full width with 16 margins.
        /// Example: context ending at 300 and inspector starting at 900 give 308..892.
        /// </summary>
        private OverlayStack.Span DesktopBand(float narrowest)
        {
            float width = root.layout.width, contextRight = OverlayStack.BoxOf(contextColumn)?.xMax ?? 0f;
            float panelsLeft = OverlayStack.BoxOf(inspectorColumn)?.xMin ?? width;
            bool visible = panelsLeft - contextRight - 16f >= narrowest;
            return visible
                ? OverlayStack.Span.Between(contextRight + 8f, panelsLeft - 8f, OverlayStack.Fit.Center)
                : OverlayStack.Span.Between(16f, width - 16f, OverlayStack.Fit.Center);
        }

        private OverlayStack.Span DesktopNoticeBand(float narrowest)
        {
            Rect device;
            // The device box is assigned inside the condition; a zero-width placement counts as
            // absent.
            if (graphicsMapDesktopEntry is { } entry && (device = entry.Placed).width > 0f)
            {
                float contextRight = OverlayStack.BoxOf(contextColumn)?.xMax ?? 0f;
                // The graphics map device limits the right side like the inspector, whichever
                // starts further left.
                float panelsLeft = Mathf.Min(OverlayStack.BoxOf(inspectorColumn)?.xMin ?? root.layout.width,
                    device.xMin);
                if (panelsLeft - contextRight - 16f >= narrowest)
                    return OverlayStack.Span.Between(contextRight + 8f, panelsLeft - 8f, OverlayStack.Fit.Center);
            }
            return DesktopBand(narrowest);
        }

        private OverlayStack.Span DesktopBandEnd(float narrowest)
        {
            var span = DesktopBand(narrowest);
            return new OverlayStack.Span(span.Left, span.Width, OverlayStack.Fit.End);
        }

        private Rect? FloatingDevPanelBox()
        {
            // Only a dev panel that is a direct, visible child of the hud counts as floating.
            if (devPanel == null || devPanel.parent != hud || devPanel.ClassListContains("hidden")) return null;
            return OverlayStack.BoxOf(devPanel);
        }

        /// <summary>
        /// The toast row sits above the project notice, if one is shown, with 4 spare.
        /// </summary>
        private OverlayStack.Span DesktopToastBand()
            => DesktopBottomBand(Toast.Element, Toast.NaturalWidth, 160f,
                OverlayStack.BoxOf(sbProjectNotice) is { } notice ? notice.height + 4f : 0f);

        /// <summary>
        /// The failure notice sits above both the project notice and the toast.
        /// </summary>
        private OverlayStack.Span DesktopFailureNoticeBand()
            => DesktopBottomBand(failureNotice, FailureNoticeNaturalWidth, 160f,
                (OverlayStack.BoxOf(sbProjectNotice) is { } notice ? notice.height + 4f : 0f)
                + (OverlayStack.BoxOf(Toast.Element) is { } toast ? toast.height + 4f : 0f));

        /// <summary>
        /// Scales all sizes by the element's menu scale, then finds the element's row top from the
        /// bottom of the desktop stack. Side columns narrow the band only if they reach below that
        /// top by more than 1.5. The band is centered and clamped inside the free gap. Example:
        /// width 1200, wanted 400, left 300, right 1184 give center 400, which stays within
        /// 300..784.
        /// </summary>
        private OverlayStack.Span DesktopBottomBand(VisualElement element, float wanted, float narrowest, float below)
        {
            float width = root.layout.width;
            float left = 16f, right = width - 16f;
            float scale = MenuScale(element);
            wanted *= scale;
            narrowest *= scale;
            float height = element.layout.height * scale;
            float top = desktopStack.Area.yMax - below
                - (float.IsNaN(height) || height <= 0f ? PhotoWordsProbeSize : height);
            if (OverlayStack.BoxOf(contextColumn) is { } context && context.yMax > top + 1.5f)
                left = Mathf.Max(left, context.xMax + 8f);
            if (FloatingDevPanelBox() is { } dev && dev.yMax > top + 1.5f)
                left = Mathf.Max(left, dev.xMax + 8f);
            if (OverlayStack.BoxOf(inspectorColumn) is { } inspector && inspector.yMax > top + 1.5f)
                right = Mathf.Min(right, inspector.xMin - 8f);
            // When the free gap is narrower than narrowest, the band ignores the side columns and
            // uses the full width with 16 margins.
            if (right - left < narrowest)
                return OverlayStack.Span.Between(16f, width - 16f, OverlayStack.Fit.Center);
            float bandWidth = Mathf.Min(wanted, right - left);
            return new OverlayStack.Span(Mathf.Clamp((width - bandWidth) / 2f, left, right - bandWidth), bandWidth,
                OverlayStack.Fit.Center);
        }

        public VisualElement StartMapDialogForTest => startMapDialog?.Box;

        public void OpenStartMapForTest()
        {
            var maps = bootstrap.Site?.startMaps;
            // The site's own maps are used only when there are at least two to choose from;
            // otherwise the sample set is used.
            OpenStartMapDialog(maps != null && maps.Count > 1 ? maps : SampleStartMaps);
        }

        /// <summary>
        /// Automation suppresses the choice unless the launch arguments ask for it explicitly.
        /// </summary>
        private static bool Automated => FieldHooks.AutomationRequested()
            && !LaunchArguments.Has("-startMapChoice");

        /// <summary>A nil setting falls back to whether this session has authored anything yet.</summary>
        public static bool StartMapChoiceOpen(
            bool? startMapOpen, long generation, long editRevision, bool hasStartMap)
            => !hasStartMap && (startMapOpen ?? (generation == 0 && editRevision == 0));

        /// <summary>
        /// Runs every tick but asks at most once per world key. A key is recorded once the answer
        /// is no, so it is not checked again. When another dialog, travel or an inactive surface
        /// blocks the dialog, the key stays unrecorded and the check repeats on the next tick.
        /// </summary>
        private void TickStartMapChoice()
        {
            // A site with a tutorial offers no start maps.
            var maps = bootstrap.Site?.tutorial == null ? bootstrap.Site?.startMaps : null;
            if (Automated) return;
            if (maps == null || maps.Count < 2
                || controller.Session is not { Connected: true } session
                || controller.World == null) return;
            // The key combines world namespace, site and generation, so a new generation of the
            // same world asks again.
            string key = $"{session.Client?.WorldNamespace}::{bootstrap.Site.siteId}::{session.Generation}";
            if (startMapAsked == key) return;
            bool reopen = StartMapChoiceOpen(session.StartMapOpen, session.Generation,
                session.EditRevision, controller.World["startMap"] != null);
            if (!reopen) { startMapAsked = key; return; }
            if (DialogOpen || bootstrap.Director?.Traveling == true
                || !Surfaces.Active(SurfaceScope.Site)) return;
            startMapAsked = key;
            OpenStartMapDialog(maps);
        }
    }
}
