/*
 * Implements a time-span picker drawn over a faint overview of a whole recording, plus a small
 * filter that decides which mouse presses belong to a window-refocus click. The host feeds bounds
 * and the current span through Show or SetFull and lines the track up with the plot through
 * AlignTrack. Pointer presses on the track pick a drag mode. Moves map pixels to times through T,
 * then Drag, Clamp and Place run in that order. Changed fires with false on every move and with
 * true once when the drag ends. RefocusClickFilter keeps its own focus state and is polled once
 * per sample with the button state and time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// <summary>
    /// The time selector under a history graph: an overview of the whole
    /// recording with two handles around the picked span.
    ///
    /// Handles drag the edges, the middle pans and a stroke elsewhere picks a
    /// new span.  The host hands the widest view in through <see cref="Show"/>
    /// / <see cref="SetFull"/> and listens to <see cref="Changed"/>.
    /// Double-click raises <see cref="Reset"/>.
    ///
    /// Times are Unix milliseconds.
    /// </summary>
    public sealed class RangeBrush : VisualElement
    {
        /// <summary>
        /// The narrowest span that may be picked, scaled down with the
        /// recording so a young one can still be split.
        /// </summary>
        public const double MinSpan = 2 * 60 * 1000d;

        /// <summary>
        /// Smallest grab radius in pixels around a handle; GrabAt raises it when the handle is
        /// wider.
        /// </summary>
        private const float Grab = 8f;

        /// <summary>
        /// A fixed culture so that "tt" in TimeText always renders an AM/PM marker, whatever the
        /// machine locale.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>
        /// Start and End move one edge, Pan moves both and keeps the width, and New sweeps a fresh
        /// span from an anchor; None means no drag is under way.
        /// </summary>
        private enum Mode { None, Start, End, Pan, New }

        private readonly VisualElement track;
        private readonly VisualElement shadeLeft;
        private readonly VisualElement shadeRight;
        private readonly VisualElement window;
        private readonly VisualElement startHandle;
        private readonly VisualElement endHandle;
        private readonly Label startLabel;
        private readonly Label endLabel;
        private readonly OverviewLine overview;

        /// <summary>
        /// Bounds of the whole recording in milliseconds; the starting fullTo of 1 keeps the span
        /// non-zero before any data arrives.
        /// </summary>
        private double fullFrom;
        private double fullTo = 1;
        private double selFrom;
        private double selTo = 1;
        /// <summary>
        /// False until SetFull has run, and set back to false when Show gets no started view; Down
        /// and Place do nothing while it is false.
        /// </summary>
        private bool hasRange;

        private Mode mode = Mode.None;
        /// <summary>
        /// For a pan, the offset from selFrom to the pressed time, so the window keeps its place
        /// under the pointer.
        /// </summary>
        private double grabAt;
        /// <summary>
        /// For a New sweep, the time first pressed; the span grows from here in either direction.
        /// </summary>
        private double anchor;
        private float downX;
        /// <summary>
        /// Stays false until the pointer has travelled two pixels, so a plain click never reports a
        /// change.
        /// </summary>
        private bool moved;
        private int pointerId = -1;
        /// <summary>
        /// NaN marks insets that were never set, which tells AlignTrack to take the host's guesses.
        /// </summary>
        private float insetLeft = float.NaN;
        private float insetRight = float.NaN;

        public RangeBrush()
        {
            AddToClassList("gr-brush");

            // The track carries all pointer callbacks, so presses on the window or the handles
            // bubble up to it and get one shared hit test.
            track = Part(this, "gr-brush-track");
            track.pickingMode = PickingMode.Position;
            track.tooltip = "Drag: choose a time span · double-click: whole history";

            overview = new OverviewLine();
            track.Add(overview);

            shadeLeft = Part(track, "gr-brush-shade");
            shadeRight = Part(track, "gr-brush-shade");
            window = Part(track, "gr-brush-window");
            window.tooltip = "Drag: move the time span · double-click: whole history";

            startHandle = Part(track, "gr-brush-handle");
            startHandle.name = "graph-range-start";
            startHandle.tooltip = "Drag: change the start · double-click: whole history";
            // Three grip children per handle; they ignore picking, as every part made by Part
            // does.
            for (int i = 0; i < 3; i++)
                Part(startHandle, "gr-brush-grip");

            endHandle = Part(track, "gr-brush-handle");
            endHandle.name = "graph-range-end";
            endHandle.tooltip = "Drag: change the end · double-click: whole history";
            for (int i = 0; i < 3; i++)
                Part(endHandle, "gr-brush-grip");

            startLabel = new Label { pickingMode = PickingMode.Ignore };
            startLabel.AddToClassList("gr-brush-label");
            track.Add(startLabel);
            endLabel = new Label { pickingMode = PickingMode.Ignore };
            endLabel.AddToClassList("gr-brush-label");
            track.Add(endLabel);

            // The shades stay transparent to the pointer and the window and handles take hits; in
            // every case the track's handlers do the hit testing by x.
            foreach (var part in new[] { shadeLeft, shadeRight, window, startHandle, endHandle })
                part.pickingMode = part == shadeLeft || part == shadeRight
                    ? PickingMode.Ignore : PickingMode.Position;

            track.RegisterCallback<PointerDownEvent>(Down);
            track.RegisterCallback<PointerMoveEvent>(Move);
            track.RegisterCallback<PointerUpEvent>(Up);
            // Losing capture in any way, not only by a pointer-up, ends the drag, so a stray
            // capture loss cannot leave mode stuck.
            track.RegisterCallback<PointerCaptureOutEvent>(_ => End());
            // Positions depend on the track's content width, so every layout change re-places the
            // parts.
            track.RegisterCallback<GeometryChangedEvent>(_ => Place());
        }

        /// <summary>
        /// Creates a child that ignores picking, adds the class and attaches it to the parent;
        /// callers that want hits switch picking back on.
        /// </summary>
        private static VisualElement Part(VisualElement parent, string className)
        {
            var part = new VisualElement { pickingMode = PickingMode.Ignore };
            part.AddToClassList(className);
            parent.Add(part);
            return part;
        }

        /// <summary>
        /// Re-derives the side gutters from where the plot actually is, so the
        /// picked span and the plot share one x.  Until the track has been laid
        /// out the guesses are used as they are; afterwards the insets are only
        /// corrected when an edge misses by more than about a physical pixel.
        /// </summary>
        public void AlignTrack(float plotLeft, float plotRight,
            float insetLeftGuess, float insetRightGuess)
        {
            // Before the first layout the track's rect is empty or NaN, so no measured correction
            // is possible yet.
            var area = track.layout;
            if (float.IsNaN(insetLeft) || area.width <= 0 || float.IsNaN(area.xMin))
            {
                SetInsets(insetLeftGuess, insetRightGuess);
                return;
            }

            // Plot edges come in world space and are brought into this element's space to be
            // compared with the track's layout rect.
            float left = this.WorldToLocal(new Vector2(plotLeft, 0)).x;
            float right = this.WorldToLocal(new Vector2(plotRight, 0)).x;
            if (float.IsNaN(left) || float.IsNaN(right))
                return;

            // How far each edge missed, with a physical pixel of tolerance so
            // rounding alone never nudges an edge that already agreed.
            float shiftLeft = area.xMin - left;
            float shiftRight = right - area.xMax;
            // Tolerance is just over half a physical pixel, never under 0.6 points; at 0.5 points
            // per pixel it is max(0.6, 0.275) = 0.6.
            float pixel = Mathf.Max(0.6f, 0.55f * PointsPerPixel(track.panel));
            if (Mathf.Abs(shiftLeft) <= pixel && Mathf.Abs(shiftRight) <= pixel)
                return;

            // Each inset moves by its edge's miss; if the track starts 3 points right of the plot,
            // shiftLeft is 3 and the left inset shrinks by 3.
            SetInsets(insetLeft - shiftLeft, insetRight - shiftRight);
        }

        /// <summary>
        /// Logical points per physical pixel, measured from the panel's root
        /// against the screen width; 1 outside the player or when the ratio is
        /// implausible.
        /// </summary>
        private static float PointsPerPixel(IPanel panel)
        {
            // Screen.width holds physical pixels only in the player, so other panel contexts
            // assume one point per pixel.
            if (panel == null || panel.contextType != ContextType.Player || Screen.width <= 0)
                return 1;

            // Root width over screen width; a 960-point root on a 1920-pixel screen gives 0.5.
            float scale = panel.visualTree.layout.width / Screen.width;
            return scale > 0 && scale < 100 ? scale : 1;
        }

        /// <summary>
        /// Widens the overview either side so it spans the same x as the
        /// history plots.
        /// </summary>
        public void SetInsets(float left, float right)
        {
            // Exact-equality guard so repeated calls with the same values do not rewrite style and
            // trigger fresh layout.
            if (left == insetLeft && right == insetRight)
                return;
            insetLeft = left;
            insetRight = right;
            track.style.left = left;
            track.style.right = right;
        }

        public void Show(HistoryCache.View whole, IReadOnlyList<string> ids,
            Func<string, int, Color> colorOf, double from, double to,
            Func<string, int> dashOf = null)
        {
            // The overview is refreshed even without a range; its Set skips the repaint when
            // nothing changed.
            overview.Set(whole, ids, colorOf, dashOf ?? (_ => 0));

            // A view with no start time means nothing has been recorded, so every part is hidden.
            if (whole == null || whole.StartedAt == null)
            {
                hasRange = false;
                Place();
                return;
            }

            SetFull(whole.From, whole.To);

            // During a drag the host's span is ignored so an incoming refresh cannot pull the
            // window out from under the pointer.
            if (!Dragging)
            {
                selFrom = from;
                selTo = to;
            }

            Clamp();
            Place();
        }

        /// <summary>
        /// Sets the whole recording's bounds.  While a drag is under way, a
        /// selection that was sitting at the recording's end keeps following
        /// every extension of it.
        /// </summary>
        public void SetFull(double from, double to)
        {
            // Both are read before the bounds change, because AtEnd and the span are measured
            // against the old fullTo.
            bool wasAtEnd = hasRange && AtEnd;
            double span = selTo - selFrom;

            fullFrom = from;
            // The range is never empty.
            fullTo = Math.Max(to, from + 1);
            hasRange = true;

            // Outside a drag the host owns the span through Show; during one, a selection pinned
            // to the end is carried to the new end.
            if (!Dragging || !wasAtEnd)
                return;

            selTo = fullTo;
            // A pan moves the start along to keep the width; Start, End and New drags only have
            // their end extended.
            if (mode == Mode.Pan)
                selFrom = selTo - span;
            Clamp();
            Place();
        }

        /// <summary>
        /// True from a press on the track until End runs, whatever the kind of drag.
        /// </summary>
        public bool Dragging => mode != Mode.None;

        public bool AtEnd => selTo >= fullTo - EndSlack;

        public double FullFrom => fullFrom;
        public double FullTo => fullTo;
        public double SelectionFrom => selFrom;
        public double SelectionTo => selTo;

        public string StartText => startLabel.text;
        public string EndText => endLabel.text;

        /// <summary>The track the span is drawn on.</summary>
        public VisualElement Track => track;

        /// <summary>
        /// Arguments are start, end, and whether the drag has finished: false on each move, true
        /// once on release if the pointer moved.
        /// </summary>
        public event Action<double, double, bool> Changed;

        /// <summary>
        /// Raised on a double-click; the brush does not alter its own span, the host is expected to
        /// send a new one.
        /// </summary>
        public event Action Reset;

        /// <summary>
        /// Six pixels' worth of time: an end this close to the recording's end
        /// counts as being at it.  Measured in pixels rather than milliseconds
        /// so it means the same everywhere along the line.
        /// </summary>
        private double EndSlack => Math.Max(1, (fullTo - fullFrom) * 6 / Math.Max(1f, Width));

        /// <summary>
        /// Half the start handle's resolved width, used for both handles; before styles resolve it
        /// falls back to 5.
        /// </summary>
        private float HandleHalf
        {
            get
            {
                float w = startHandle.resolvedStyle.width;
                return float.IsNaN(w) || w <= 0 ? 5 : w / 2;
            }
        }

        /// <summary>
        /// How close a press must fall to a handle to grab it, taken from the
        /// handle's live width with a minimum.
        /// </summary>
        private float GrabAt => Mathf.Max(Grab, HandleHalf + 4f);

        /// <summary>
        /// The window may be narrowed no further than this.
        /// </summary>
        private double MinWindow => Math.Min(MinSpan, Math.Max(1, (fullTo - fullFrom) * 0.05));

        private float Width => track.contentRect.width;

        /// <summary>
        /// Maps a time to a track x; with bounds 0 to 60,000 on a 300-pixel track, 30,000 lands at
        /// 150.
        /// </summary>
        private float X(double at) =>
            (float)((at - fullFrom) / Math.Max(1, fullTo - fullFrom)) * Width;

        /// <summary>
        /// Inverse of X, clamped to the track, so pressing beyond either end yields the recording's
        /// first or last time.
        /// </summary>
        private double T(float x) =>
            fullFrom + (Mathf.Clamp01(x / Mathf.Max(1f, Width))) * (fullTo - fullFrom);

        /// <summary>
        /// Where a time falls along the line, in track space.
        /// </summary>
        public Vector2 PointAt(double at) => new Vector2(X(at), track.contentRect.height / 2);

        private void Down(PointerDownEvent evt)
        {
            // Only the primary button drives the brush, and nothing responds before bounds exist.
            if (!hasRange || evt.button != 0)
                return;
            evt.StopPropagation();

            // Double-click resets and starts no drag, so the second press captures nothing.
            if (evt.clickCount >= 2)
            {
                mode = Mode.None;
                Reset?.Invoke();
                return;
            }

            float x = track.WorldToLocal(evt.position).x;
            double at = T(x);

            float left = X(selFrom);
            float right = X(selTo);
            bool nearLeft = Mathf.Abs(x - left) <= GrabAt;
            bool nearRight = Mathf.Abs(x - right) <= GrabAt;

            // When both edges are within reach, as with a narrow span, the press goes to the edge
            // on its side of the window's midpoint.
            if (nearLeft && nearRight)
                mode = x < (left + right) / 2 ? Mode.Start : Mode.End;
            else if (nearLeft)
                mode = Mode.Start;
            else if (nearRight)
                mode = Mode.End;
            else if (x > left && x < right)
            {
                mode = Mode.Pan;
                grabAt = at - selFrom;
            }
            else
            {
                mode = Mode.New;
                anchor = at;
            }

            // Later events are accepted only from this pointer, and capture keeps them coming even
            // outside the track.
            pointerId = evt.pointerId;
            downX = x;
            moved = false;
            track.CapturePointer(evt.pointerId);
        }

        private void Move(PointerMoveEvent evt)
        {
            if (mode == Mode.None || evt.pointerId != pointerId)
                return;
            evt.StopPropagation();

            float x = track.WorldToLocal(evt.position).x;
            // Two-pixel dead zone: tiny jitters during a click neither move the span nor mark the
            // drag as moved.
            if (!moved && Mathf.Abs(x - downX) < 2)
                return;

            moved = true;
            Drag(T(x));
            Changed?.Invoke(selFrom, selTo, false);
        }

        private void Up(PointerUpEvent evt)
        {
            if (mode == Mode.None || evt.pointerId != pointerId)
                return;
            evt.StopPropagation();

            float x = track.WorldToLocal(evt.position).x;
            // The release applies the last position too, in case no move event arrived after the
            // pointer crossed the dead zone.
            if (moved || Mathf.Abs(x - downX) >= 2)
            {
                moved = true;
                Drag(T(x));
            }

            // Releasing capture can also lead to End through the capture-out callback; End returns
            // early once mode is None, so its work happens once.
            if (track.HasPointerCapture(evt.pointerId))
                track.ReleasePointer(evt.pointerId);
            End();
        }

        private void End()
        {
            if (mode == Mode.None)
                return;

            mode = Mode.None;
            pointerId = -1;
            // The final report comes only after movement, so a press and release in place changes
            // nothing for listeners.
            if (moved)
                Changed?.Invoke(selFrom, selTo, true);
            moved = false;
        }

        private void Drag(double at)
        {
            double span = selTo - selFrom;
            double min = MinWindow;

            switch (mode)
            {
                case Mode.Start:
                    // The start cannot come closer than MinWindow to the end; crossing past the
                    // end stops there rather than swapping edges.
                    selFrom = Math.Min(at, selTo - min);
                    break;
                case Mode.End:
                    selTo = Math.Max(at, selFrom + min);
                    break;
                case Mode.Pan:
                    // The pan clamps the start so the whole unchanged span stays inside the
                    // recording.
                    selFrom = Math.Clamp(at - grabAt, fullFrom, fullTo - span);
                    selTo = selFrom + span;
                    break;
                case Mode.New:
                    selFrom = Math.Min(anchor, at);
                    selTo = Math.Max(anchor, at);
                    // A sweep too short is widened away from the anchor toward the pointer. With
                    // anchor 1000, pointer 500 and a minimum of 30,000, selFrom becomes -29,000
                    // and Clamp then pulls it back inside the bounds.
                    if (selTo - selFrom < min)
                    {
                        if (at >= anchor)
                            selTo = selFrom + min;
                        else
                            selFrom = selTo - min;
                    }
                    break;
            }

            // Every drag step is clamped and re-drawn before Move reports it, so listeners only
            // see a span that has been through Clamp.
            Clamp();
            Place();
        }

        private void Clamp()
        {
            double min = MinWindow;
            // Both ends are first forced into the recording, which can leave them equal.
            selFrom = Math.Clamp(selFrom, fullFrom, fullTo);
            selTo = Math.Clamp(selTo, fullFrom, fullTo);

            // Dragging into the end margin counts as arriving at the end.
            // Start-handle drags are exempt; a pan keeps its span.
            if (Dragging && mode != Mode.Start && selTo < fullTo && selTo >= fullTo - EndSlack)
            {
                double keep = selTo - selFrom;
                selTo = fullTo;
                if (mode == Mode.Pan)
                    selFrom = selTo - keep;
            }

            // The window never narrows below the minimum.
            if (selTo - selFrom < min)
            {
                // Widening goes toward the end first; at the recording's end it spreads backward
                // instead, giving fullTo − min to fullTo.
                selTo = Math.Min(fullTo, selFrom + min);
                selFrom = selTo - min;
            }
        }

        private void Place()
        {
            // With no range or no width yet, every part is hidden rather than placed at
            // meaningless positions.
            bool place = hasRange && Width > 0;
            foreach (var part in new[] { shadeLeft, shadeRight, window, startHandle, endHandle,
                startLabel, endLabel })
                part.style.display = place ? DisplayStyle.Flex : DisplayStyle.None;
            if (!place)
                return;

            float left = X(selFrom);
            float right = X(selTo);
            float width = Width;

            shadeLeft.style.left = 0;
            shadeLeft.style.width = left;
            shadeRight.style.left = right;
            // The right shade fills from the end edge to the track's end, never with a negative
            // width.
            shadeRight.style.width = Mathf.Max(0, width - right);

            window.style.left = left;
            window.style.width = Mathf.Max(1, right - left);

            // Handles are centred on the span edges using the start handle's half width for both.
            startHandle.style.left = left - HandleHalf;
            endHandle.style.left = right - HandleHalf;

            startLabel.text = TimeText(selFrom);
            // An end within the slack reads as the live end of the recording, not a clock time.
            endLabel.text = AtEnd ? "Now" : TimeText(selTo);

            // Each label centres on its handle, then yields to keep off the
            // other label and off the ends.
            float startWidth = TextWidth(startLabel);
            float endWidth = TextWidth(endLabel);
            float startPos = Mathf.Clamp(left - startWidth / 2, 0, Mathf.Max(0, width - startWidth));
            float endPos = Mathf.Clamp(right - endWidth / 2, 0, Mathf.Max(0, width - endWidth));
            const float gap = 6;

            // First the start label backs off to the left of the end label, but only when the two
            // overlap, not when they merely sit inside the gap. Then, if they still crowd, the end
            // label moves right, limited by the track's end.
            if (startPos + startWidth + gap > endPos && endPos < startPos + startWidth)
                startPos = Mathf.Max(0, endPos - startWidth - gap);
            if (startPos + startWidth + gap > endPos)
                endPos = Mathf.Min(width - endWidth, startPos + startWidth + gap);

            startLabel.style.left = startPos;
            endLabel.style.left = endPos;
        }

        /// <summary>
        /// Measured text width plus eight points of padding; when measurement fails it estimates
        /// 6.5 points per character, so "Now" gives 27.5.
        /// </summary>
        private static float TextWidth(Label label)
        {
            var size = label.MeasureTextSize(label.text, 0, MeasureMode.Undefined, 0, MeasureMode.Undefined);
            return float.IsNaN(size.x) || size.x <= 0 ? label.text.Length * 6.5f + 8 : size.x + 8;
        }

        private string TimeText(double at)
        {
            // Times are truncated to whole milliseconds and shown in local time.
            var value = DateTimeOffset.FromUnixTimeMilliseconds((long)at).ToLocalTime();
            var first = DateTimeOffset.FromUnixTimeMilliseconds((long)fullFrom).ToLocalTime();
            var last = DateTimeOffset.FromUnixTimeMilliseconds((long)fullTo).ToLocalTime();
            // When the whole recording falls within one local day only the time is shown;
            // otherwise the month and day are added.
            return first.Date == last.Date
                ? value.ToString("h:mm tt", Culture)
                : value.ToString("MMM d, h:mm tt", Culture);
        }

        /// <summary>
        /// Every visible series across the whole recording, drawn behind the
        /// handles.
        /// </summary>
        private sealed class OverviewLine : VisualElement
        {
            /// <summary>
            /// The current view plus the state needed to tell whether a new Set changes anything;
            /// version −1 stands for no view.
            /// </summary>
            private HistoryCache.View view;
            private readonly List<string> ids = new List<string>();
            private Func<string, int, Color> colorOf = (_, _) => Color.gray;
            private Func<string, int> dashOf = _ => 0;
            private int version = -1;
            private string key = "";

            public OverviewLine()
            {
                AddToClassList("gr-brush-line");
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            public void Set(HistoryCache.View next, IReadOnlyList<string> nextIds,
                Func<string, int, Color> colors, Func<string, int> dashes)
            {
                // A signature of every id with its colour key and dash setting, so a colour or
                // dash change forces a repaint even when the view is the same.
                string signature = string.Join(",", nextIds.Select((id, i) =>
                    $"{id}:{GraphStyles.Key(colors(id, i)):x6}:{dashes(id)}"));

                // Skips the repaint when the view is the same object, at the same version, with
                // the same ids and styles.
                if (ReferenceEquals(next, view) && next?.Version == version && signature == key)
                    return;

                view = next;
                version = next?.Version ?? -1;
                key = signature;
                ids.Clear();
                ids.AddRange(nextIds);
                colorOf = colors;
                dashOf = dashes;
                // Only marks for repaint; drawing happens later in Draw, through
                // generateVisualContent.
                MarkDirtyRepaint();
            }

            private void Draw(MeshGenerationContext context)
            {
                var size = contentRect.size;
                if (view?.StartedAt == null || size.x <= 0 || size.y <= 0)
                    return;

                double lo = view.From;
                // Same one-millisecond floor as the brush, so the x division is never by zero.
                double hi = Math.Max(view.To, view.From + 1);

                // The value range starts at zero, so zero always lies inside the vertical scale
                // even when every value is positive.
                double min = 0, max = 0;
                var drawn = new List<HistoryCache.Series>();
                // Series are gathered in ids order, skipping ids that have no drawn points.
                foreach (string id in ids)
                    foreach (var series in view.Series)
                    {
                        if (series.Id != id || series.Drawn <= 0)
                            continue;
                        drawn.Add(series);
                        for (int i = 0; i < series.Drawn; i++)
                        {
                            double value = series.ValueOf(i);
                            min = Math.Min(min, value);
                            max = Math.Max(max, value);
                        }
                    }

                if (drawn.Count == 0)
                    return;

                // At least 1, so a flat series does not divide by zero.
                double span = Math.Max(max - min, 1);
                double endAt = view.CurrentAt ?? view.LastAt ?? 0;

                // Maps a point into the element, leaving four pixels of margin at the top and
                // bottom; endAt is handed to AtOf along with the index.
                Vector2 P(HistoryCache.Series series, int i) => new Vector2(
                    (float)((series.AtOf(i, endAt) - lo) / (hi - lo)) * size.x,
                    size.y - 4 - (float)((series.ValueOf(i) - min) / span) * (size.y - 8));

                var painter = context.painter2D;
                painter.lineJoin = LineJoin.Round;
                painter.lineWidth = 1.25f;

                // Drawing runs backwards so the first id is painted last and ends up on top.
                for (int s = drawn.Count - 1; s >= 0; s--)
                {
                    var series = drawn[s];
                    Color color = colorOf(series.Id, ids.IndexOf(series.Id));

                    // A soft area fill is added only when exactly one series is shown and it has
                    // at least two points.
                    if (drawn.Count == 1 && series.Drawn > 1)
                    {
                        painter.fillColor = new Color(color.r, color.g, color.b, 0.12f);
                        painter.BeginPath();
                        painter.MoveTo(new Vector2(P(series, 0).x, size.y));
                        for (int i = 0; i < series.Drawn; i++)
                            painter.LineTo(P(series, i));
                        painter.LineTo(new Vector2(P(series, series.Drawn - 1).x, size.y));
                        painter.ClosePath();
                        painter.Fill();
                    }

                    // Dimmer than the main graph: this is context, not the data.
                    painter.strokeColor = new Color(color.r, color.g, color.b, 0.85f);
                    int dash = dashOf(series.Id);
                    if (dash > 0)
                    {
                        var savedCap = painter.lineCap;
                        painter.lineCap = LineCap.Round;
                        var pen = new List<Vector2>();
                        // Runs one step past the last point so the final stretch is flushed; a
                        // break index also flushes, so dashes never bridge a gap.
                        for (int i = 0; i <= series.Drawn; i++)
                        {
                            if (i == series.Drawn || (i > 0 && series.Breaks.Contains(i)))
                            {
                                GraphStyles.StrokeDashed(painter, pen, dash);
                                pen.Clear();
                            }
                            if (i < series.Drawn)
                                pen.Add(P(series, i));
                        }
                        // The dashed path switches to round caps and then puts the previous cap
                        // back for later strokes.
                        painter.lineCap = savedCap;
                    }
                    else
                    {
                        painter.BeginPath();
                        for (int i = 0; i < series.Drawn; i++)
                        {
                            // A break index starts a new subpath, leaving a gap in the line there.
                            if (i == 0 || series.Breaks.Contains(i))
                                painter.MoveTo(P(series, i));
                            else
                                painter.LineTo(P(series, i));
                        }
                        painter.Stroke();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Swallows clicks that were only meant to bring the window forward.
    /// While the window is away every held button is ignored; on regaining
    /// focus a held button, or any press within the grace period, starts an
    /// episode that lasts until all buttons are released.
    /// </summary>
    public sealed class RefocusClickFilter
    {
        /// <summary>
        /// How long after focus returns a new press is still taken for the
        /// click that brought the window forward.
        /// </summary>
        public const float GraceSeconds = 0.25f;

        /// <summary>
        /// Starts focused, so a filter created while the window is already
        /// active does not reject the first press.
        /// </summary>
        private bool focused = true;

        /// <summary>
        /// End of the grace period; <c>NegativeInfinity</c> when none is
        /// running.
        /// </summary>
        private double graceUntil = double.NegativeInfinity;

        /// <summary>
        /// Whether a button was seen held while the window was away.
        /// </summary>
        private bool heldBeforeReport;

        /// <summary>
        /// Whether presses are being swallowed until the buttons are released.
        /// </summary>
        private bool swallowing;

        /// <summary>
        /// Whether presses are currently being shrugged off.
        /// </summary>
        public bool Ignoring => !focused || swallowing;

        /// <summary>
        /// Reports a change of window focus.
        /// </summary>
        /// <param name="nowFocused">Whether the window is now focused.</param>
        /// <param name="buttonHeld">Whether a mouse button is down at that moment.</param>
        /// <param name="time">The current time in seconds.</param>
        public void FocusChanged(bool nowFocused, bool buttonHeld, double time)
        {
            // Losing focus clears every episode and grace period; presses while away are handled
            // in Ignore from the unfocused branch.
            focused = nowFocused;

            if (!nowFocused)
            {
                swallowing = false;
                heldBeforeReport = false;
                graceUntil = double.NegativeInfinity;
                return;
            }

            // An episode starts if a button is down now or the last unfocused poll saw one, as
            // when a click both lands and brings the window forward.
            swallowing = buttonHeld || heldBeforeReport;
            heldBeforeReport = false;
            // The grace period starts at every regain of focus, even when an episode has already
            // begun.
            graceUntil = time + GraceSeconds;
        }

        /// <summary>
        /// Decides what becomes of a sample taken during the current poll:
        /// true means it is to be ignored.
        /// </summary>
        /// <param name="anyButtonDown">Whether any mouse button is down.</param>
        /// <param name="time">The current time in seconds.</param>
        public bool Ignore(bool anyButtonDown, double time)
        {
            if (!focused)
            {
                // Remember a button held while away, for when focus returns.
                heldBeforeReport = anyButtonDown;
                // Each unfocused poll overwrites the flag, so only the button state of the most
                // recent poll counts when focus comes back.
                return anyButtonDown;
            }

            // Within an episode a release ends it; presses stay swallowed.
            if (swallowing)
            {
                // Held buttons stay swallowed; the first poll with every button released ends the
                // episode and cancels the grace period, and that sample itself is let through.
                if (anyButtonDown)
                    return true;

                swallowing = false;
                graceUntil = double.NegativeInfinity;
                return false;
            }

            // A press soon after refocus, such as 0.1 s into the 0.25 s grace, is taken for the
            // refocus click and swallowed until release; a press at 0.3 s passes.
            if (anyButtonDown && time <= graceUntil)
            {
                swallowing = true;
                return true;
            }

            return false;
        }
    }
}
