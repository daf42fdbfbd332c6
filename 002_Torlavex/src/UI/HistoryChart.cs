/*
 * Draws a time-series chart from a HistoryCache view on a UI Toolkit element. Show or ShowMessage
 * records the inputs, and Layout then recomputes the axes, one reduced point path per visible
 * series and every label position, but only when the size or those inputs have changed. Draw is
 * the generateVisualContent callback; it paints grid, fills, lines, dots and the cursor from that
 * cached state, so it depends on ComputeAxes having run for the current size. In full mode,
 * pointer events move a cursor, and the readout lists each series' sample nearest to it. Compact
 * mode drops axes, labels and readout and ignores picking.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    /// Draws a time-series chart. The sparkline is the same element without axes.
    /// Breaks in a series leave a gap in the line.
    public sealed class HistoryChart : VisualElement
    {
        /// <summary>
        /// A fixed culture keeps number and date formats the same whatever the user's locale is.
        /// </summary>
        static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Candidate time-axis tick spacings, ascending, in the same milliseconds as the
        /// timestamps; TimeStep takes the first that gives few enough ticks for the width.
        /// </summary>
        static readonly double[] TimeSteps =
        {
            60_000, 300_000, 600_000, 900_000, 1_800_000, 3_600_000, 7_200_000,
            10_800_000, 21_600_000, 43_200_000, 86_400_000, 172_800_000, 604_800_000,
            1_209_600_000, 2_592_000_000, 7_862_400_000, 31_536_000_000,
        };
        /// <summary>
        /// Grid strokes ordinary value and time ticks, Baseline strokes the zero tick, and Surface
        /// fills the ring drawn under end and cursor dots so they stand out from the lines.
        /// </summary>
        static readonly Color Grid = new Color(0.89f, 0.902f, 0.863f);
        static readonly Color Baseline = new Color(0.725f, 0.761f, 0.706f);
        static readonly Color Surface = new Color(0.984f, 0.976f, 0.953f);

        public HistoryChart(bool compact)
        {
            Compact = compact;
            AddToClassList(compact ? "history-sparkline" : "history-chart");
            // With picking ignored, a compact chart never receives pointer events, so its cursor
            // is never set.
            pickingMode = compact ? PickingMode.Ignore : PickingMode.Position;
            generateVisualContent += Draw;
            // Runs on every geometry change; without force, Layout rebuilds only when the size
            // differs from drawnSize.
            RegisterCallback<GeometryChangedEvent>(_ => Layout());
            // Label adds each label as a child as it is made; PlaceLabels later brings the readout
            // to the front so these labels never cover it.
            emptyLabel = Label("history-empty");
            sinceLabel = Label("history-since");
            // Hidden until PlaceSince finds a data start inside the window.
            sinceLabel.style.display = DisplayStyle.None;
            readout = new VisualElement { pickingMode = PickingMode.Ignore };
            readout.AddToClassList("history-readout");
            readout.style.display = DisplayStyle.None;
            readoutTime = new Label { pickingMode = PickingMode.Ignore };
            readoutTime.AddToClassList("history-readout-time");
            readout.Add(readoutTime);
            Add(readout);
            // PlaceLabels never runs in compact mode, so the empty label stays hidden there.
            if (compact) emptyLabel.style.display = DisplayStyle.None;
            else
            {
                RegisterCallback<PointerMoveEvent>(evt =>
                {
                    // A mouse moves the cursor on hover; touch or pen move it only while pressed,
                    // so a lifted finger does not drag it.
                    if (evt.pointerType == PointerType.mouse || evt.pressedButtons != 0) Point(evt.localPosition);
                });
                RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Remembers a non-mouse pointer so that leaving the element keeps the cursor
                    // and readout visible after a tap.
                    touchCursor = evt.pointerType != PointerType.mouse;
                    Point(evt.localPosition);
                });
                RegisterCallback<PointerLeaveEvent>(_ => { if (!touchCursor) SetCursor(null); });
            }
        }

        /// Display name of a series id.
        public Func<string, string> NameOf = id => id;
        /// <summary>
        /// Receives the series id and its index among visible series; Draw and the readout both
        /// pass that index, so a series keeps the same colour in both.
        /// </summary>
        public Func<string, int, Color> ColorOf = (_, __) => Color.white;
        /// <summary>
        /// Dash length per series; 0 draws a solid line, a positive length sends each run to
        /// GraphStyles.StrokeDashed.
        /// </summary>
        public Func<string, int> DashOf = _ => 0;
        /// <summary>
        /// A non-null colour for a series' last value switches the whole series to per-segment
        /// colouring by value.
        /// </summary>
        public Func<string, double, Color?> ValueColorOf = (_, __) => null;
        /// <summary>
        /// Only changes number formatting and the minimum value range; values are rescaled only
        /// through PercentOf.
        /// </summary>
        public bool Percent;
        /// The denominator for a percentage of a live series; its own 100% reference is kept out.
        public string PercentOf;
        /// <summary>
        /// When set, it overrides Include and only that id can show.
        /// </summary>
        public string OnlySeries;
        public Func<string, bool> Include;
        /// <summary>
        /// Edits raise no event; FilterKey includes this set so the next Show notices them and
        /// rebuilds.
        /// </summary>
        public readonly HashSet<string> Hidden = new();
        public bool Compact { get; }

        /// <summary>
        /// Allocated on every access; the order follows view.Series and fixes both colour index and
        /// draw order. The PercentOf series is excluded even when OnlySeries names it.
        /// </summary>
        List<Torlavex.Presentation.HistoryCache.Series> Visible =>
            view == null
                ? new()
                : view.Series.Where(s => (OnlySeries != null ? s.Id == OnlySeries : Include == null || Include(s.Id)) && !Hidden.Contains(s.Id) && s.Id != PercentOf).ToList();

        /// <summary>
        /// Counts Draw calls that reached the data stage, not every repaint.
        /// </summary>
        public int DrawCount { get; private set; }
        /// Frame of the last Show with plotted data (-1: never).
        public int ShownFrame { get; private set; } = -1;
        /// <summary>
        /// True when any visible series has samples, even if none falls inside the window.
        /// </summary>
        public bool HasData => Visible.Any(s => s.Drawn > 0);
        public float PlotLeft => Left;
        public float PlotRight => Right;
        public event Action PlotChanged;
        /// <summary>
        /// Reference time passed to the series' time lookups; falls back to LastAt, then 0.
        /// </summary>
        double CurrentAt => view?.CurrentAt ?? view?.LastAt ?? 0;

        // What the current geometry was built from; Show skips the rebuild when
        // none of it has changed.
        Torlavex.Presentation.HistoryCache.View view;
        /// <summary>
        /// Version of the drawn view; -1 means nothing drawn, so any real version differs.
        /// </summary>
        int drawnVersion = -1;
        string drawnFilter;
        /// <summary>
        /// NaN never compares equal, so the first Layout with a real size always builds.
        /// </summary>
        Vector2 drawnSize = new Vector2(float.NaN, float.NaN);
        double? windowFrom, windowTo;
        /// <summary>
        /// A second view used only to find neighbour samples just outside the window edges; assign
        /// it before Show, which compares it by reference and version.
        /// </summary>
        public Torlavex.Presentation.HistoryCache.View Context;
        int drawnContextVersion = -1;
        Torlavex.Presentation.HistoryCache.View drawnContext;

        public void Show(Torlavex.Presentation.HistoryCache.View next, double? from = null, double? to = null)
        {
            // Unchanged only for the same view object at the same version, the same window and the
            // same Context object and version; a new view object always rebuilds, even with
            // identical content.
            bool same = ReferenceEquals(next, view) && next?.Version == drawnVersion
                && from == windowFrom && to == windowTo
                && ReferenceEquals(Context, drawnContext) && (Context?.Version ?? -1) == drawnContextVersion;
            // Stored before FilterKey is read, because FilterKey looks through Visible and so
            // through view.
            view = next;
            windowFrom = from;
            windowTo = to;
            // FilterKey catches changes to Hidden, OnlySeries or PercentOf that the version checks
            // cannot see.
            if (same && FilterKey == drawnFilter)
            {
                // The frame is recorded even when the rebuild is skipped, so ShownFrame tracks the
                // latest Show call.
                if (HasData) ShownFrame = Time.frameCount;
                return;
            }
            drawnVersion = next?.Version ?? -1;
            drawnContext = Context;
            drawnContextVersion = Context?.Version ?? -1;
            if (HasData) ShownFrame = Time.frameCount;
            // If the element has no size yet, Layout returns early and drawnSize stays as it was,
            // so the next GeometryChangedEvent builds the geometry.
            Layout(force: true);
        }
        public void ShowMessage(string message)
        {
            // Clearing the view makes HasData false, so PlaceLabels keeps this message as the
            // empty label's text.
            view = null;
            drawnVersion = -1;
            emptyLabel.text = message ?? "";
            Layout(force: true);
        }

        /// <summary>
        /// Empty while there is data; otherwise the text the empty label currently holds.
        /// </summary>
        public string Message => HasData ? "" : emptyLabel.text;
        public double AxisFrom => from;
        public double AxisTo => to;
        public IReadOnlyList<string> VisibleIds => Visible.Select(s => s.Id).ToList();
        public IReadOnlyList<string> EndTexts => endLabels.Where(l => l.style.display == DisplayStyle.Flex).Select(l => l.text).ToList();
        /// <summary>
        /// Earliest start among visible series with samples, using FirstAt when known and otherwise
        /// the time of sample 0.
        /// </summary>
        public double? DataStart => HasData
            ? Visible.Where(s => s.Drawn > 0).Min(s => s.FirstAt ?? s.AtOf(0, CurrentAt))
            : (double?)null;
        public double? Cursor => cursor;

        public string LatestText(string id)
        {
            // Scaled with the scale from the last ComputeAxes; null when the id is not visible or
            // the series has no latest value.
            var latest = Visible.FirstOrDefault(s => s.Id == id)?.Latest;
            return latest.HasValue ? ValueText(latest.Value * scale) : null;
        }

        bool AnyPath
        {
            get
            {
                // False when every sample lies outside the window, which lets PlaceLabels explain
                // why nothing is drawn.
                for (int p = 0; p < pathCount; p++) if (paths[p].Points.Count > 0) return true;
                return false;
            }
        }

        /// <summary>
        /// Start begins a new sub-path, so a break leaves a gap; Real is false for points made up
        /// at the window edges, which get no end dot and no end label value.
        /// </summary>
        struct PathPoint
        {
            public double At, Value;
            public bool Start, Real;
        }

        // The reduced points of one visible series, with the range of its sample
        // indices that falls inside the window.
        sealed class SeriesPath
        {
            /// <summary>
            /// First is the first sample index at or after from, Last the last at or before to;
            /// Last &lt; First means no sample lies in the window.
            /// </summary>
            public Torlavex.Presentation.HistoryCache.Series Series;
            public int First, Last;
            public readonly List<PathPoint> Points = new();
        }

        /// <summary>
        /// Pooled: only the first pathCount entries are current, and later ones are kept for reuse.
        /// </summary>
        readonly List<SeriesPath> paths = new();
        int pathCount;

        /// <summary>
        /// from and to are window times; bottom and top are the value axis in scaled units; scale
        /// turns raw values into shown ones.
        /// </summary>
        double from, to, bottom, top, scale;
        double timeStep;
        readonly List<double> valueTicks = new(), timeTicks = new();
        readonly List<Label> valueLabels = new(), timeLabels = new(), endLabels = new();
        readonly Label emptyLabel, sinceLabel;
        readonly VisualElement readout;
        readonly Label readoutTime;
        readonly List<(VisualElement row, VisualElement swatch, Label name, Label value)> readoutRows = new();
        double? cursor;
        bool touchCursor;
        (float left, float right, float width) plotSeen;
        const float LeftFull = 52, TopFull = 12, BottomFull = 26, Edge = 2;
        /// <summary>
        /// Minimum vertical distance between two end labels.
        /// </summary>
        const float EndLabelGap = 18;

        bool Wide => contentRect.width >= 520;
        float Left => Compact ? Edge : LeftFull;
        /// <summary>
        /// Wide charts with at most four series leave room for value plus name; otherwise only
        /// values fit, and 14 is used when nothing is visible.
        /// </summary>
        float Right => Compact ? Edge : (Visible.Count == 0 ? 14f : Wide && Visible.Count <= 4 ? 128f : 58f);
        float Top => Compact ? 3f : TopFull;
        float Bottom => Compact ? 3f : BottomFull;

        Label Label(string className)
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            Add(label);
            return label;
        }

        /// Every input that reshapes geometry but has no layout event of its own:
        /// which series are on view and which is the percentage base.
        string FilterKey => OnlySeries + "|" + PercentOf + "|" + string.Join(",", Hidden.OrderBy(id => id, StringComparer.Ordinal)) + "|"
            + (view == null ? "" : string.Join(",", Visible.Select(s => s.Id)));

        void Layout(bool force = false)
        {
            var size = contentRect.size;
            // Before the first layout pass the size is NaN or zero, and no geometry can be built.
            if (float.IsNaN(size.x) || size.x <= 0 || size.y <= 0) return;
            // Without a forced rebuild, an unchanged size needs no new geometry.
            if (!force && size == drawnSize) return;
            drawnSize = size;
            // Recorded here so layouts driven by resizing also refresh the key that Show compares.
            drawnFilter = FilterKey;
            ComputeAxes();
            if (!Compact) PlaceLabels();
            // The readout position depends on X, which changes with the width.
            UpdateReadout();
            MarkDirtyRepaint();
            var next = (Left, Right, size.x);
            // Fires only when the plot's left, right or total width changes, for code that lines
            // up with PlotLeft and PlotRight.
            if (next != plotSeen) { plotSeen = next; PlotChanged?.Invoke(); }
        }

        void ComputeAxes()
        {
            valueTicks.Clear();
            timeTicks.Clear();
            // Reset each time, so a PercentOf that has been cleared or has lost its denominator
            // falls back to raw values.
            scale = 1;
            if (PercentOf != null)
            {
                // Read from view.Series directly, because Visible excludes the PercentOf series. A
                // latest value of 250 gives scale 0.4, so 50 shows as 20%; a missing, zero or
                // negative value leaves scale at 1.
                var denominator = view?.Series.FirstOrDefault(s => s.Id == PercentOf)?.Latest;
                if (denominator is > 0) scale = 100 / denominator.Value;
            }
            pathCount = 0;
            // A unit placeholder range with pathCount 0, so Draw paints only the grid.
            if (!HasData) { from = 0; to = 1; bottom = 0; top = 1; return; }
            from = windowFrom ?? view.From;
            // Keeps to at least 1 after from, so each division by to - from stays positive.
            to = Math.Max(windowTo ?? view.To, from + 1);
            BuildPaths();
            // The value range always includes zero.
            double low = 0, high = 0;
            // The range comes from the built path points, edge points included, not from every
            // sample in the series.
            for (int s = 0; s < pathCount; s++)
                foreach (var p in paths[s].Points) { low = Math.Min(low, p.Value); high = Math.Max(high, p.Value); }
            low *= scale; high *= scale;
            double step;
            if (low < 0)
            {
                // Aim for four intervals over a span of at least 1 (percent) or 4. With low -3 and
                // high 7, the rough step is 2.5 and NiceStep gives 2.5, so bottom is -5 and top
                // 7.5.
                step = NiceStep(Math.Max(high - low, IsPercent ? 1 : 4) / 4);
                bottom = Math.Floor(low / step) * step;
                top = Math.Max(0, Math.Ceiling(high / step) * step);
                // Guarantees at least one interval when both values round onto the same tick.
                if (top - bottom < step) top = bottom + step;
            }
            else
            {
                // With high 37, the rough step is 9.25, NiceStep gives 10, and the ticks run 0 to
                // 40. All-zero data gives step 1 and top 1.
                step = NiceStep(Math.Max(high, IsPercent ? 1 : 4) / 4);
                bottom = 0;
                top = Math.Max(step, Math.Ceiling(high / step) * step);
            }
            // The 1% tolerance keeps float drift from dropping the top tick; values near zero are
            // snapped to exact 0 so Draw's baseline test matches and the label never reads -0.
            for (double v = bottom; v <= top + step * 0.01; v += step) valueTicks.Add(Math.Abs(v) < step * 1e-6 ? 0 : v);
            // Uses the full content width, margins included, to choose how many time ticks fit.
            timeStep = TimeStep(to - from, contentRect.width);
            // Ticks sit on multiples of timeStep counted from time zero, not from the window
            // start.
            double at = Math.Ceiling(from / timeStep) * timeStep;
            for (; at <= to; at += timeStep) timeTicks.Add(at);
            // With fewer than two aligned ticks, the window ends serve as the only ticks.
            if (timeTicks.Count < 2) { timeTicks.Clear(); timeTicks.Add(from); timeTicks.Add(to); }
        }

        bool IsPercent => Percent || PercentOf != null;

        /// <summary>
        /// These wrappers only add CurrentAt as the reference time.
        /// </summary>
        int FirstAtOrAfter(Torlavex.Presentation.HistoryCache.Series series, double at) => series.FirstAtOrAfter(at, CurrentAt);
        int LastAtOrBefore(Torlavex.Presentation.HistoryCache.Series series, double at) => series.LastAtOrBefore(at, CurrentAt);

        Torlavex.Presentation.HistoryCache.Series ContextSeries(string id)
        {
            // Null when there is no Context or it is the view itself, which would only repeat the
            // same samples.
            if (Context == null || ReferenceEquals(Context, view)) return null;
            foreach (var series in Context.Series) if (series.Id == id) return series;
            return null;
        }

        void BuildPaths()
        {
            var shown = Visible;
            // Plot width in pixels, at least 1; AddReduced bins samples by this many columns.
            float columns = Mathf.Max(1, contentRect.width - Left - Right);
            foreach (var series in shown)
            {
                if (pathCount == paths.Count) paths.Add(new SeriesPath());
                var path = paths[pathCount++];
                path.Series = series;
                path.Points.Clear();
                int count = series.Drawn;
                // First and Last are stored before the empty check so that Nearest sees them for
                // every built path.
                int first = path.First = FirstAtOrAfter(series, from);
                int last = path.Last = LastAtOrBefore(series, to);
                if (count == 0) continue;
                // Neighbour samples just outside the window that let the line reach the window
                // edges.
                PathPoint? head = null, tail = null;
                if (first > 0)
                {
                    // The sample before the window joins only when the first inside sample does
                    // not start a run after a break; first >= count means all samples lie before
                    // the window.
                    if (first >= count || !series.Breaks.Contains(first)) head = Point(first - 1);
                }
                else
                {
                    // No earlier sample in this view: take the last Context sample before from,
                    // but only if this series started before from or its start is unknown.
                    var previous = ContextSeries(series.Id);
                    if (previous is { Count: > 0 } && (!series.FirstAt.HasValue || series.FirstAt.Value < from))
                    {
                        int p = previous.At.BinarySearch(from);
                        // An exact hit steps back one, so the sample lies strictly before from; a
                        // miss gives the insertion point minus one. With times 10, 20, 30: from 25
                        // gives index 1, from 20 gives index 0.
                        p = p >= 0 ? p - 1 : ~p - 1;
                        if (p >= 0) head = new PathPoint { At = previous.At[p], Value = previous.Value[p] };
                    }
                }
                if (last < count - 1)
                {
                    if (last < 0 || !series.Breaks.Contains(last + 1)) tail = Point(last + 1);
                }
                else
                {
                    // No later sample in this view: look in Context for the first sample after to,
                    // but only when the window end was given explicitly.
                    var next = ContextSeries(series.Id);
                    if (next is { Drawn: > 0 } && windowTo.HasValue)
                    {
                        double before = Context.CurrentAt ?? Context.LastAt ?? 0;
                        // Finds the first Context sample later than to, timed against Context's
                        // own reference time.
                        int lo = 0, hi = next.Drawn;
                        while (lo < hi)
                        {
                            int mid = (lo + hi) / 2;
                            if (next.AtOf(mid, before) <= to) lo = mid + 1; else hi = mid;
                        }
                        if (lo < next.Drawn)
                            tail = new PathPoint { At = next.AtOf(lo, before), Value = next.ValueOf(lo) };
                    }
                }
                if (last < first)
                {
                    // No sample lies inside the window: a horizontal stretch, drawn only
                    // with a neighbouring point on each side.
                    if (head is PathPoint left && tail.HasValue)
                    {
                        // Both ends take the earlier neighbour's value, holding it flat across the
                        // window; the later neighbour only has to exist.
                        path.Points.Add(new PathPoint { At = from, Value = left.Value, Start = true });
                        path.Points.Add(new PathPoint { At = to, Value = left.Value });
                    }
                    continue;
                }
                // The earlier neighbour's value is moved to the left edge, so the line starts at
                // the plot edge.
                if (head is PathPoint start)
                    path.Points.Add(new PathPoint { At = from, Value = start.Value, Start = true });
                AddReduced(path, series, first, last, columns);
                // The right-edge point repeats the last inside value, holding it flat to the edge;
                // the point is not Real, so no end dot is drawn on it.
                if (tail.HasValue) path.Points.Add(new PathPoint { At = to, Value = series.ValueOf(last) });

                // Real and break-aware, for neighbour samples taken from this same view.
                PathPoint Point(int i) => new()
                {
                    At = series.AtOf(i, CurrentAt), Value = series.ValueOf(i),
                    Start = series.Breaks.Contains(i), Real = true,
                };
            }
        }

        /// Min/max/first/last per screen column, preserving their time order. With more
        /// than two samples per column, each column keeps only those, so the output stays
        /// bounded by the panel width.
        void AddReduced(SeriesPath path, Torlavex.Presentation.HistoryCache.Series series, int first, int last, float columns)
        {
            // Points already present, that is a head point; without one, the first sample starts
            // the run.
            int count = path.Points.Count;
            double span = Math.Max(1, to - from);
            // Up to two samples per column are copied unchanged; 500 samples in 300 columns need
            // no reduction.
            if (last - first + 1 <= columns * 2)
            {
                for (int i = first; i <= last; i++)
                    path.Points.Add(new PathPoint { At = series.AtOf(i, CurrentAt), Value = series.ValueOf(i), Start = i == first && count == 0 || series.Breaks.Contains(i), Real = true });
                return;
            }
            // column is the current bin, a its first sample, low and high the indices of its
            // minimum and maximum, z its last sample.
            int column = int.MinValue, a = -1, low = -1, high = -1, z = -1;
            void Flush()
            {
                if (a < 0) return;
                // Ordering the extremes by index keeps the emitted points in time order.
                int e = Math.Min(low, high), l = Math.Max(low, high);
                int added = -1;
                // A bin starts a run when the path is still empty or its first sample follows a
                // break.
                bool start = path.Points.Count == 0 || series.Breaks.Contains(a);
                for (int i = 0; i < 4; i++)
                {
                    int at = i switch { 0 => a, 1 => e, 2 => l, _ => z };
                    // Because a ≤ e ≤ l ≤ z, repeated indices sit next to each other and this
                    // drops them; a bin of 10..14 with its maximum at 10 and minimum at 13 emits
                    // 10, 13, 14.
                    if (at == added) continue;
                    path.Points.Add(new PathPoint
                    {
                        At = series.AtOf(at, CurrentAt),
                        Value = series.ValueOf(at),
                        Start = start,
                        Real = true,
                    });
                    start = false;
                    added = at;
                }
                a = -1;
            }
            for (int i = first; i <= last; i++)
            {
                // Bin from time: with from 0, span 1000 and 200 columns, a sample at 512 lands in
                // column 102. A break also closes the bin, so no bin spans a gap.
                int col = (int)((series.AtOf(i, CurrentAt) - from) / span * columns);
                if (col != column || series.Breaks.Contains(i))
                {
                    Flush();
                    column = col;
                    a = low = high = i;
                }
                // Strict comparisons keep the earliest sample on ties.
                if (series.ValueOf(i) < series.ValueOf(low)) low = i;
                if (series.ValueOf(i) > series.ValueOf(high)) high = i;
                z = i;
            }
            Flush();
        }

        /// The built path of a series, if any.
        SeriesPath PathOf(Torlavex.Presentation.HistoryCache.Series series)
        {
            // Only current entries are searched and matched by reference, so a series object from
            // an older view finds nothing.
            for (int p = 0; p < pathCount; p++) if (ReferenceEquals(paths[p].Series, series)) return paths[p];
            return null;
        }

        /// <summary>
        /// Rounds up to 1, 2, 2.5, 5 or 10 times a power of ten: 9.25 becomes 10 and 2.5 stays 2.5.
        /// </summary>
        static double NiceStep(double rough)
        {
            if (rough <= 0) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            foreach (double n in new[] { 1.0, 2, 2.5, 5, 10 }) if (magnitude * n >= rough) return magnitude * n;
            return magnitude * 10;
        }

        static double TimeStep(double span, float width)
        {
            // Two to five ticks, one per 90 pixels. A 400-pixel width allows 4, so a span of
            // 3,600,000 takes 900,000, the first step giving at most four intervals.
            int wanted = Mathf.Clamp(Mathf.FloorToInt(width / 90), 2, 5);
            foreach (var s in TimeSteps) if (span / s <= wanted) return s;
            return TimeSteps[TimeSteps.Length - 1];
        }

        string ValueText(double value)
        {
            // Plain values show a decimal only when below 100 and not whole, so 12.34 shows as
            // 12.3 and 1234.7 as 1,235; percentages keep a decimal only below 10, so 7.24 shows as
            // 7.2%.
            if (!IsPercent) return value.ToString(Math.Abs(value) >= 100 || value == Math.Floor(value) ? "#,##0" : "#,##0.#", Culture);
            return value.ToString(Math.Abs(value) >= 10 ? "0" : "0.#", Culture) + "%";
        }

        string TimeText(double at, bool detailed = false)
        {
            // Timestamps are milliseconds since the Unix epoch, shown in the machine's local time
            // zone.
            var local = DateTimeOffset.FromUnixTimeMilliseconds((long)at).ToLocalTime();
            if (detailed) return local.ToString("MMM d, h:mm tt", Culture);
            // Steps of a day or longer show only the date, windows of a day or more add the hour,
            // and shorter ones show clock time; detailed text is for the readout and the since
            // label.
            if (timeStep >= 86_400_000) return local.ToString("MMM d", Culture);
            if (to - from >= 86_400_000) return local.ToString("MMM d, h tt", Culture);
            return local.ToString("h:mm tt", Culture);
        }

        /// <summary>
        /// X maps a time across the plot width. Y takes a raw value and applies scale itself, so
        /// scaled tick values are divided by scale first. With bottom 0, top 40, height 200 and
        /// margins 12 and 26, value 20 at scale 1 lands at 93.
        /// </summary>
        float X(double at) => Left + (float)((at - from) / Math.Max(1, to - from)) * (contentRect.width - Left - Right);
        float Y(double value) => contentRect.height - Bottom - (float)((value * scale - bottom) / Math.Max(1e-9, top - bottom)) * (contentRect.height - Top - Bottom);

        void PlaceLabels()
        {
            Pool(valueLabels, valueTicks.Count, "history-axis-value");
            Pool(timeLabels, timeTicks.Count, "history-axis-time");
            for (int i = 0; i < valueTicks.Count; i++)
            {
                var label = valueLabels[i];
                label.text = ValueText(valueTicks[i]);
                label.style.left = 0;
                label.style.width = Left - 8;
                // Divided by scale because Y applies scale again; -8 centres the label text on its
                // line.
                label.style.top = Y(valueTicks[i] / scale) - 8;
            }
            for (int i = 0; i < timeTicks.Count; i++)
            {
                var label = timeLabels[i];
                label.text = TimeText(timeTicks[i]);
                // Each time label is 100 wide and centred on its tick.
                label.style.left = X(timeTicks[i]) - 50;
                label.style.width = 100;
                label.style.top = contentRect.height - Bottom + 9;
            }
            PlaceEndLabels();
            PlaceSince();
            // With data but nothing inside the window, the message says whether measurements begin
            // after it; without data, the text set by ShowMessage is kept.
            emptyLabel.text = HasData
                ? (AnyPath ? "" : DataStart is double since && since > to
                    ? "Measured since " + TimeText(since, true) + ", after this time"
                    : "No measurements in this time")
                : emptyLabel.text;
            emptyLabel.style.display = string.IsNullOrEmpty(emptyLabel.text) ? DisplayStyle.None : DisplayStyle.Flex;
            // The readout was added before any pooled label, so without this it would lie
            // underneath them.
            readout.BringToFront();
        }

        void PlaceEndLabels()
        {
            var paired = new List<SeriesPath>();
            // Only paths with points get a label, and labels are assigned in path order.
            for (int i = 0; i < pathCount; i++) if (paths[i].Points.Count > 0) paired.Add(paths[i]);
            Pool(endLabels, paired.Count, "history-end");
            // Series names are added only on wide charts with at most four labelled series.
            bool texts = Wide && paired.Count <= 4;
            // Push down from the top, then up from the bottom, so no two labels overlap
            // whatever the data does.
            var ordered = paired.Select((path, index) => (path, index, y: Y(EndValue(path))))
                .OrderBy(p => p.y).ToList();
            float top = Top - 2, bottom = contentRect.height - Bottom - 8;
            // Downward pass: each label sits at least one gap below the one above; ys 50, 55, 200
            // become 50, 68, 200.
            for (int i = 0; i < ordered.Count; i++) ordered[i] = (ordered[i].path, ordered[i].index, Mathf.Max(ordered[i].y, i == 0 ? top : ordered[i - 1].y + EndLabelGap));
            for (int i = ordered.Count - 1; i >= 0; i--)
            {
                // Upward pass: pulls labels back above the bottom limit and above the next label,
                // never past the top; 140 and 158 with bottom 150 become 132 and 150.
                float below = i < ordered.Count - 1 ? ordered[i + 1].y - EndLabelGap : bottom;
                if (ordered[i].y > below) ordered[i] = (ordered[i].path, ordered[i].index, Mathf.Max(top, below));
            }
            for (int i = 0; i < ordered.Count; i++)
            {
                var (path, index, y) = ordered[i];
                // index is the label's position among the labelled paths, as pooled above.
                var label = endLabels[index];
                label.text = texts
                    ? $"<b>{ValueText(EndValue(path) * scale)}</b> {NameOf(path.Series.Id)}"
                    : $"<b>{ValueText(EndValue(path) * scale)}</b>";
                label.style.left = contentRect.width - Right + 8;
                label.style.width = Right - 10;
                label.style.top = y - 8;
            }
        }

        /// <summary>
        /// Uses the last Real point, so a flat extension to the edge reports its sample's value; a
        /// path with only made-up points uses its last point.
        /// </summary>
        static double EndValue(SeriesPath path)
        {
            for (int i = path.Points.Count - 1; i >= 0; i--)
            {
                var p = path.Points[i];
                if (p.Real) return p.Value;
            }
            return path.Points[path.Points.Count - 1].Value;
        }

        void PlaceSince()
        {
            // The mark appears only when the data starts inside the window and past its first 1%,
            // so data starting right at the edge gets no mark.
            bool marks = !Compact && DataStart is double since && since > from + (to - from) * 0.01 && since < to;
            sinceLabel.style.display = marks ? DisplayStyle.Flex : DisplayStyle.None;
            if (!marks) return;
            float x = X(DataStart.Value);
            sinceLabel.text = "Measured since " + TimeText(DataStart.Value, true);
            float right = contentRect.width - Right;
            // Flush against the mark, on whichever side has room.
            float left = x > (Left + right) / 2 ? x - 190 - 6 : x + 6;
            sinceLabel.style.left = Mathf.Clamp(left, Left, Mathf.Max(Left, right - 190));
            sinceLabel.style.width = 190;
            sinceLabel.style.top = Top + 2;
            sinceLabel.EnableInClassList("history-since-left", x > (Left + right) / 2);
        }

        /// <summary>
        /// The same test as in PlaceSince, evaluated again at draw time.
        /// </summary>
        bool MarksStart => !Compact && DataStart is double since && since > from + (to - from) * 0.01 && since < to;
        public string SinceText => sinceLabel.style.display == DisplayStyle.Flex ? sinceLabel.text : "";

        /// <summary>
        /// Grows the pool but never removes labels; extra ones are only hidden.
        /// </summary>
        void Pool(List<Label> labels, int count, string className)
        {
            while (labels.Count < count) labels.Add(Label(className));
            for (int i = 0; i < labels.Count; i++) labels[i].style.display = i < count ? DisplayStyle.Flex : DisplayStyle.None;
        }

        int Nearest(Torlavex.Presentation.HistoryCache.Series series, double at)
        {
            // Returns -1 when the series has no samples or when its built path has none inside the
            // window.
            if (series.Drawn == 0) return -1;
            int lo = 0, hi = series.Drawn - 1;
            var indexed = PathOf(series);
            if (indexed != null)
            {
                if (indexed.Last < indexed.First) return -1;
                // With a built path, the search stays within the window's sample range.
                lo = indexed.First;
                hi = indexed.Last;
            }
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (series.AtOf(mid, CurrentAt) < at) lo = mid + 1; else hi = mid;
            }
            // Picks the closer of the two neighbours, the earlier one on ties: for samples at 100
            // and 200, a cursor at 150 gives 100.
            if (lo > (indexed?.First ?? 0) && at - series.AtOf(lo - 1, CurrentAt) <= series.AtOf(lo, CurrentAt) - at) lo--;
            return lo;
        }

        void UpdateReadout()
        {
            // Hidden in compact mode, without a cursor or without data.
            if (Compact || cursor == null || !HasData) { readout.style.display = DisplayStyle.None; return; }
            readout.style.display = DisplayStyle.Flex;
            readoutTime.text = TimeText(cursor.Value, true);
            var shown = Visible.Where(s => s.Drawn > 0).ToList();
            // Rows are pooled; extra rows are hidden, not removed.
            while (readoutRows.Count < shown.Count)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("history-readout-row");
                var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
                swatch.AddToClassList("history-readout-swatch");
                var name = new Label { pickingMode = PickingMode.Ignore };
                name.AddToClassList("history-readout-name");
                var value = new Label { pickingMode = PickingMode.Ignore };
                value.AddToClassList("history-readout-value");
                row.Add(swatch); row.Add(name); row.Add(value);
                readout.Add(row);
                readoutRows.Add((row, swatch, name, value));
            }
            for (int i = 0; i < readoutRows.Count; i++)
            {
                var (row, swatch, name, value) = readoutRows[i];
                row.style.display = i < shown.Count ? DisplayStyle.Flex : DisplayStyle.None;
                if (i >= shown.Count) continue;
                var series = shown[i];
                int index = Nearest(series, cursor.Value);
                // The colour index comes from Visible, the same order Draw uses for paths.
                GraphStyles.PaintSwatch(swatch, ColorOf(series.Id, Visible.IndexOf(series)), DashOf(series.Id));
                name.text = NameOf(series.Id);
                // A dash stands in for a series with no sample in the window.
                value.text = index < 0 ? "–" : ValueText(series.ValueOf(index) * scale);
            }
            float x = X(cursor.Value);
            float width = Mathf.Min(210, contentRect.width - 16);
            readout.style.width = width;
            // Placed 12 pixels right of the cursor when it fits, otherwise to its left but at
            // least 4 pixels from the edge.
            readout.style.left = x + width + 16 < contentRect.width ? x + TopFull : Mathf.Max(4, x - width - TopFull);
            readout.style.top = Top + 4;
        }

        static void Dot(Painter2D painter, Vector2 center, float radius)
        {
            painter.BeginPath();
            // A 16-sided polygon closed back to its start stands in for a circle.
            for (int i = 0; i <= 16; i++)
            {
                float angle = i * Mathf.PI * 2 / 16;
                var point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                if (i == 0) painter.MoveTo(point); else painter.LineTo(point);
            }
            painter.ClosePath();
            painter.Fill();
        }

        void Draw(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var size = contentRect.size;
            // Skipped before layout, when the content rect is still empty.
            if (size.x <= 0 || size.y <= 0) return;
            if (!Compact)
            {
                painter.lineWidth = 1;
                painter.lineCap = LineCap.Butt;
                foreach (double value in valueTicks)
                {
                    // The zero tick is drawn in the darker baseline colour.
                    painter.strokeColor = value == 0 ? Baseline : Grid;
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(Left, Y(value / scale)));
                    painter.LineTo(new Vector2(size.x - Right, Y(value / scale)));
                    painter.Stroke();
                }
                painter.strokeColor = Grid;
                foreach (double at in timeTicks)
                {
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(X(at), Top));
                    painter.LineTo(new Vector2(X(at), size.y - Bottom));
                    painter.Stroke();
                }
            }
            if (!HasData) return;
            // Counted only when data is painted, not for grid-only repaints.
            DrawCount++;
            if (MarksStart)
            {
                painter.strokeColor = new Color(0.341f, 0.447f, 0.404f, 0.55f);
                painter.lineWidth = 1;
                float since2 = X(DataStart.Value);
                // A dashed vertical mark: 4 pixels on, 3 off, cut at the plot bottom.
                for (float y2 = Top; y2 < size.y - Bottom; y2 += 7)
                {
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(since2, y2));
                    painter.LineTo(new Vector2(since2, Mathf.Min(y2 + 4, size.y - Bottom)));
                    painter.Stroke();
                }
            }
            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;
            var shown = Visible;
            // Back to front: the first series is on top.
            for (int s = Mathf.Min(shown.Count, pathCount) - 1; s >= 0; s--)
            {
                // Path index equals the Visible index because BuildPaths walks Visible in order.
                var path = paths[s];
                var points = path.Points;
                Vector2 P(int i) => new(X(points[i].At), Y(points[i].Value));
                int count = points.Count;
                if (count == 0) continue;
                var series = path.Series;
                // The colour for the last value decides whether the series is banded and gives its
                // fallback colour.
                var band = ValueColorOf(series.Id, points[count - 1].Value);
                var color = band ?? ColorOf(series.Id, s);
                // Only the first series, drawn last and on top, gets a fill.
                if (s == 0 && count > 1)
                {
                    if (Compact || shown.Count == 1)
                    {
                        // A fill under the first series, only for sparklines or a chart with a
                        // single series. Each run between breaks is filled as one shape down
                        // to the baseline.
                        painter.fillColor = new Color(color.r, color.g, color.b, Compact ? 0.18f : 0.10f);
                        int start = 0;
                        for (int end = 1; end <= count; end++)
                        {
                            // Runs end at each Start point, so fills never bridge a break.
                            if (end < count && !points[end].Start) continue;
                            if (end - start > 1)
                            {
                                painter.BeginPath();
                                // bottom is in scaled units, so it is divided by scale before Y.
                                float baseY = Y(bottom / scale);
                                painter.MoveTo(new Vector2(P(start).x, baseY));
                                for (int i = start; i < end; i++) painter.LineTo(P(i));
                                painter.LineTo(new Vector2(P(end - 1).x, baseY));
                                painter.ClosePath();
                                painter.Fill();
                            }
                            start = end;
                        }
                    }
                }
                painter.strokeColor = color;
                painter.lineWidth = Compact ? 1.5f : 2;
                if (band != null)
                {
                    // Each segment takes the colour of its midpoint value.
                    for (int i = 1; i < count; i++)
                    {
                        // Segments that end on a Start point cross a break and are skipped.
                        if (points[i].Start) continue;
                        painter.strokeColor = ValueColorOf(series.Id, (points[i - 1].Value + points[i].Value) / 2) ?? color;
                        painter.BeginPath();
                        painter.MoveTo(P(i - 1));
                        painter.LineTo(P(i));
                        painter.Stroke();
                    }
                }
                else if (DashOf(series.Id) > 0)
                {
                    int length = DashOf(series.Id);
                    var run = new List<Vector2>();
                    for (int i = 0; i <= count; i++)
                    {
                        // Each run between breaks is stroked separately, leaving the gaps open.
                        if (i == count || i > 0 && points[i].Start)
                        {
                            GraphStyles.StrokeDashed(painter, run, length);
                            run.Clear();
                        }
                        if (i < count) run.Add(P(i));
                    }
                }
                else
                {
                    painter.BeginPath();
                    for (int i = 0; i < count; i++)
                    {
                        // MoveTo on a Start point lifts the pen, leaving the gap.
                        if (i == 0 || points[i].Start) painter.MoveTo(P(i));
                        else painter.LineTo(P(i));
                    }
                    painter.Stroke();
                }
                // Mark the last point when it is a measured sample.
                if (points[count - 1].Real)
                {
                    var point = P(count - 1);
                    // In full mode a larger surface-coloured ring sits under the dot.
                    if (!Compact)
                    {
                        painter.fillColor = Surface;
                        Dot(painter, point, 5);
                    }
                    painter.fillColor = color;
                    Dot(painter, point, Compact ? 2 : 3.5f);
                }
            }
            if (!Compact && cursor != null)
            {
                float x = X(cursor.Value);
                painter.strokeColor = new Color(0.145f, 0.235f, 0.212f, 0.45f);
                painter.lineWidth = 1;
                painter.BeginPath();
                painter.MoveTo(new Vector2(x, Top));
                painter.LineTo(new Vector2(x, size.y - Bottom));
                painter.Stroke();
                for (int i = 0; i < shown.Count; i++)
                {
                    var series = shown[i];
                    // Dots sit at the nearest sample's own time and value, not at the cursor's
                    // time.
                    int value = Nearest(series, cursor.Value);
                    if (value < 0) continue;
                    var point = new Vector2(X(series.AtOf(value, CurrentAt)), Y(series.ValueOf(value)));
                    painter.fillColor = Surface;
                    Dot(painter, point, 6);
                    // Cursor dots use the series colour even for banded series.
                    painter.fillColor = ColorOf(series.Id, i);
                    Dot(painter, point, 4);
                }
            }
        }

        /// <summary>
        /// Maps 0..1 across the window and clamps: 0.5 over 1000..3000 gives 2000; null clears the
        /// cursor.
        /// </summary>
        public void SetCursorFraction(float? fraction) => SetCursor(fraction == null ? (double?)null : from + Mathf.Clamp01(fraction.Value) * (to - from));

        void Point(Vector2 local)
        {
            if (!HasData) return;
            float width = contentRect.width - Left - Right;
            // No plot width left after margins, so no time can be mapped.
            if (width <= 0) return;
            // Positions outside the plot clamp to the window ends.
            SetCursor(from + Mathf.Clamp01((local.x - Left) / width) * (to - from));
        }

        void SetCursor(double? at)
        {
            // Moving the cursor needs no relayout, only a new readout and a repaint.
            cursor = at;
            UpdateReadout();
            MarkDirtyRepaint();
        }
    }
}
