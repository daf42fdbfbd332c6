/*
 * Draws the history panel's graphs, legends, tiles and summary line, and keeps them in step with a
 * draggable time window. RefreshGraphs picks the view and its metrics, draws whatever the history
 * cache already holds, then starts FetchGraph, which refreshes from the session and redraws
 * through ShowGraph and then ShowWindow. Brush drags go through BrushChanged, which rebuilds
 * sbWindow (null for a preset range) and redraws from the cache, while BrushTick starts one fetch
 * once the drag settles. sbGraphRevision lets only the latest fetch write results, and
 * sbGraphLoading keeps BrushTick from starting a second fetch while one is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.Play;

namespace Torlavex.UI
{
    public sealed partial class Hud
    {
        #region Graph views

        /// <summary>
        /// Each call bumps sbGraphRevision, so a FetchGraph still awaiting from an earlier call
        /// sees a different number and drops its result. Cached data is drawn first, so switching
        /// tabs or ranges shows something at once.
        /// </summary>
        private void RefreshGraphs()
        {
            if (!sbGraphActive) return;
            int request = ++sbGraphRevision;
            var session = sbGraphSession;
            var tabs = GraphTabs();
            var tab = CurrentTab(tabs);
            var view = CurrentView(tab);
            RenderGraphControls(tabs, tab, view);
            var scopeNote = view.Scope == "regional"
                ? "The regional seed bank holds stored seeds from all your Hawai\u02bbi projects. The other tabs show this project."
                : "";
            sbGraphScopeNote.text = scopeNote;
            Show(sbGraphScopeNote, scopeNote != "");

            // Until the measured metrics are known, fall back to the scope's main count.
            string trees = view.Scope == "regional" ? "storedSeeds" : "trees";
            // sbAvailable maps a scope to the metrics its last fetch reported as measured. Until a
            // fetch for that scope lands there is no entry, and availableKnown is false.
            var availableKnown = sbAvailable.TryGetValue(view.Scope, out var availableNow);
            var shownMetrics = availableKnown
                ? view.Metrics.Where(availableNow.Contains).ToList()
                : new List<string>();
            // The fallback also covers a view whose metrics are all unmeasured, so every request
            // asks for at least one line.
            if (shownMetrics.Count == 0) shownMetrics.Add(trees);
            sbShownGraph = view;
            sbShownMetrics = shownMetrics;
            var window = CurrentWindow;
            // An exact cache hit comes first. Only a custom window falls back to a covering view;
            // a preset range waits for its own data.
            var cached = history.Get(session, view.Scope, window, shownMetrics)
                ?? (sbWindow != null ? CoveringView(session, view.Scope, shownMetrics) : null);
            if (cached != null) ShowGraph(view, cached);
            else if (!sbChart.HasData)
                foreach (var panel in sbPanels) panel.Chart.ShowMessage("Loading…");
            // Without a session nothing can be fetched, but any cached view drawn above stays on
            // screen.
            if (session == null)
            {
                SetGraphStatus("History is not available until the project connects.");
                return;
            }
            // Set before the fetch starts and cleared in FetchGraph's finally block only if this
            // request is still the latest; BrushTick reads it. The task is not awaited, and
            // FetchGraph catches its own errors.
            sbGraphLoading = true;
            // availableKnown is passed as the overview flag. When availability is not yet known,
            // the whole record is refreshed alongside the window, even for an all-time window.
            _ = FetchGraph(request, session, view, window, shownMetrics, availableKnown);
        }

        /// <summary>The brush as a time window: the chosen range until a drag narrows it to a custom one.</summary>
        private HistoryCache.Window CurrentWindow => sbWindow ?? HistoryCache.Window.Of(sbRange);

        /// <summary>The whole record of these metrics, which every side of the graph is measured against.</summary>
        private HistoryCache.View OverviewView(WorldSession session, string scope, List<string> metrics) =>
            history.Get(session, scope, HistoryCache.Range.All, metrics);

        /// <summary>
        /// What to draw when <see cref="CurrentWindow"/> is not cached yet. Zooming back out to
        /// a window already paid for is a cache hit; a new window shows the detail already held
        /// until its own answer lands.
        /// </summary>
        private HistoryCache.View CoveringView(WorldSession session, string scope, List<string> metrics)
        {
            var whole = OverviewView(session, scope, metrics);
            if (sbWindow == null || whole?.StartedAt == null) return whole;
            // The best cached view overlapping the window is used, and failing that the whole
            // record, which ShowWindow then zooms to the window's bounds.
            var (from, to) = WindowBounds(sbWindow.Value, whole);
            return history.Best(session, scope, metrics, from, to) ?? whole;
        }

        /// <summary>A window's bounds in milliseconds, bounded by what was measured.</summary>
        private static (double From, double To) WindowBounds(HistoryCache.Window window, HistoryCache.View whole)
        {
            // A null End means a live window that ends at the last measured time. Example: record
            // from 1000 to 10000 and Length 3000 live gives (7000, 10000); Length 5000 ending at
            // 4000 gives (1000, 4000), because the start is clamped to the first measurement. A
            // Length of 0 means from the record's start.
            double to = window.End ?? whole.To;
            double from = window.Length > 0
                ? Math.Max(whole.StartedAt.GetValueOrDefault(), to - window.Length)
                : whole.StartedAt.GetValueOrDefault();
            // The end is kept at least 1 ms past the start, so a window ending before measuring
            // began becomes a 1 ms span, e.g. (1000, 1001).
            return (from, Math.Max(to, from + 1));
        }

        /// <summary>
        /// Reading the brush: keep every inspector in step with it.
        /// The graphs show that window; tiles and summaries show its end.
        /// </summary>
        private void BrushChanged(double from, double to, bool done)
        {
            var session = sbGraphSession;
            var view = sbShownGraph;
            if (view == null || sbShownMetrics == null) return;
            var whole = OverviewView(session, view.Scope, sbShownMetrics);
            if (whole?.StartedAt == null) return;

            // The brush is given the record's current span before its selection is read back, so
            // the window is built from the brush's values rather than from the arguments.
            sbBrush.SetFull(whole.From, whole.To);
            from = sbBrush.SelectionFrom;
            to = sbBrush.SelectionTo;

            // The right end stays attached as data arrives, yet changing the
            // span from a preset must keep working, so the flag is the position.
            bool atEnd = sbBrush.AtEnd;
            // The selection counts as "all" only when it touches the live end and starts within 1
            // ms of the record's start. Example: with a record from 0 to 10000, selecting 4000 to
            // 10000 gives Custom(6000, live), 2000 to 8000 gives Custom(6000, 8000), and 0 to
            // 10000 clears sbWindow and selects the All preset.
            bool all = atEnd && from <= whole.From + 1;
            sbWindow = all ? (HistoryCache.Window?)null : HistoryCache.Window.Custom(to - from, atEnd ? (double?)null : to);
            if (all) sbRange = HistoryCache.Range.All;

            // Rendering follows the finger for a zoomed window: the span is
            // exact either way, and the detail is scaled while a narrower
            // window streams in behind it.
            var timer = Stopwatch.StartNew();
            var cached = history.Get(session, view.Scope, CurrentWindow, sbShownMetrics)
                ?? CoveringView(session, view.Scope, sbShownMetrics);
            if (cached != null) ShowWindow(view, cached, whole);
            // The time the cached redraw took during this brush update is kept in sbBrushUpdateMs.
            sbBrushUpdateMs = timer.Elapsed.TotalMilliseconds;
            // Releasing the brush fetches at once. Each move during a drag pushes the scheduled
            // fetch later, so it fires only after movement pauses.
            if (done) { sbWindowFetchAt = -1; RefreshGraphs(); }
            else sbWindowFetchAt = Time.unscaledTime + 0.3f;
        }

        /// <summary>One fetch a short settle behind the drag, so a drag costs one narrower request.</summary>
        private void BrushTick()
        {
            // -1 means nothing is scheduled; otherwise this waits until the scheduled time has
            // passed.
            if (sbWindowFetchAt < 0 || Time.unscaledTime < sbWindowFetchAt) return;
            sbWindowFetchAt = -1;
            // A fetch still in flight (with its own settle behind it) will start
            // this one when it lands, or find the data and draw it itself.
            if (!sbGraphLoading) RefreshGraphs();
            else sbWindowFetchAt = Time.unscaledTime + 0.1f;
        }

        /// <summary>
        /// The all-time refresh is started without awaiting it, so both requests run together. Each
        /// refresh gets a filter that accepts an item only when its "user" field matches the
        /// session client's UserId.
        /// </summary>
        private async Task FetchGraph(int request, WorldSession session, GraphView view, HistoryCache.Window window,
            List<string> metrics, bool overview)
        {
            // The brush measures against the whole record, so a narrower
            // window is fetched behind it and both are folded in.
            try
            {
                var user = session.Client.UserId;
                var whole = overview && window.Preset == HistoryCache.Range.All ? null
                    : history.Refresh(session, view.Scope, HistoryCache.Range.All, metrics,
                        b => b["user"]?.ToString() == user);
                var result = await history.Refresh(session, view.Scope, window, metrics,
                    b => b["user"]?.ToString() == user);
                if (whole != null) await whole;
                // A newer RefreshGraphs call has bumped the revision, so this result is dropped
                // even though the cache was still filled.
                if (request != sbGraphRevision) return;
                // Availability is compared as comma-joined strings, so the first fetch for a scope
                // (no entry yet) always counts as a change, and so does a reordering of the same
                // metrics.
                var knownBefore = sbAvailable.TryGetValue(view.Scope, out var availableBefore)
                    ? string.Join(",", availableBefore)
                    : null;
                sbAvailable[view.Scope] = result.Available;
                if (knownBefore != string.Join(",", result.Available))
                {
                    // The measured metrics changed; draw again with the new set.
                    sbGraphLoading = false;
                    RefreshGraphs();  // the graph comes up already able to show those lines
                    return;
                }
                ShowGraph(view, result);
                SetGraphStatus("");
            }
            catch (Exception e)
            {
                // Errors from superseded requests are dropped without a status message.
                if (request == sbGraphRevision)
                    SetGraphStatus("History could not load. " + e.Message + ". It retries every 5 seconds.");
            }
            finally
            {
                if (request == sbGraphRevision) sbGraphLoading = false;
            }
        }

        private void ShowGraph(GraphView view, HistoryCache.View data)
        {
            sbShownView = data;
            // With no StartedAt, nothing has been measured for this scope yet. Only the first
            // panel stays visible, carrying the message and the view's first title, and the brush,
            // tiles and summary are hidden.
            if (data.StartedAt == null)
            {
                Show(sbBrush, false);
                var message = view.Scope == "project"
                    ? "Measurement starts when you enter this project on the ground."
                    : "Measurement starts when you first open this regional bank.";
                for (int notice = 0; notice < sbPanels.Count; notice++)
                {
                    Show(sbPanels[notice].Panel, notice == 0);
                    sbPanels[notice].Chart.ShowMessage(message);
                }
                sbPanels[0].Title.text = view.Panels[0].Title;
                sbPanels[0].Subtitle.text = "";
                Show(sbGraphTiles, false);
                Show(sbGraphSummary, false);
                return;
            }

            // These are the view's metrics that the data reports as measured, in the view's order.
            var known = view.Metrics.Where(id => data.Available.Contains(id)).ToList();
            var soil = data.Series.FirstOrDefault(s => s.Id == "soilHexes")?.Latest;
            // soilHexes takes the soil series' latest value, truncated to an int. It is left
            // unchanged when that series or its value is absent.
            if (soil is double lot) soilHexes = (int)lot;

            // On first arrival at a tab with toggles, only the first eight
            // lines besides ground cover start visible.
            if (view.Toggles && sbHiddenFresh)
            {
                // A one-shot flag, so the default hiding happens once and later user toggles are
                // kept. Example: with 11 known lines besides ground cover, the last 3 start
                // hidden.
                sbHiddenFresh = false;
                foreach (var id in known.Where(id => id != "coverSlots").Skip(8))
                    sbHiddenSeries.Add(id);
            }

            // Each UI panel takes the view's panel at the same index; UI panels beyond the view's
            // count are hidden.
            for (int p = 0; p < sbPanels.Count; p++)
            {
                var (panelRoot, titleLabel, subtitleLabel, chart, legend) = sbPanels[p];
                var panel = p < view.Panels.Count ? view.Panels[p] : null;
                Show(panelRoot, panel != null);
                if (panel == null) continue;
                titleLabel.text = panel.Title;
                subtitleLabel.text = panel.Subtitle;
                chart.Include = panel.Include;
                chart.Percent = panel.Percent;
                chart.PercentOf = panel.PercentOf;
                // The chart gets its own copy of the hidden set on each draw, so toggles take
                // effect on the next ShowGraph.
                chart.Hidden.Clear(); chart.Hidden.UnionWith(sbHiddenSeries);
                // A panel's lines are the view's metrics except its percentage base, filtered by
                // Include and by availability.
                var panelIds = view.Metrics.Where(id => id != panel.PercentOf &&
                    (panel.Include == null || panel.Include(id))).Where(id => data.Available.Contains(id)).ToList();
                var styled = GraphStyles.Assign(panelIds, id => OwnColor(id));
                // Styles are stored per panel index, so the brush preview can draw the same colors
                // and dashes through StyleOf.
                sbLineStyles[p] = styled;
                RenderLegend(legend, view, panelIds, styled);
            }
            // The brush sits under the last panel both the view and the UI have. With no panels
            // this passes -1, which PlaceBrush clamps to 0.
            PlaceBrush(Math.Min(view.Panels.Count, sbPanels.Count) - 1);

            // The cached all-time view gives the brush and tiles their context. Before any metrics
            // are chosen, the data's own metrics are used.
            ShowWindow(view, data, OverviewView(sbGraphSession, view.Scope, sbShownMetrics ?? data.Metrics));
        }

        /// <summary>
        /// The brush sits under the chart of the last shown panel, and its
        /// track is aligned with that chart each time it is placed.
        /// </summary>
        private void PlaceBrush(int panelIndex)
        {
            var panel = sbPanels[Math.Max(0, panelIndex)];
            // The brush is moved only when it hangs under another panel, and it is inserted
            // directly after that panel's chart.
            if (sbBrush.parent != panel.Panel)
                panel.Panel.Insert(panel.Panel.IndexOf(panel.Chart) + 1, sbBrush);
            sbBrushChart = panel.Chart;
            AlignBrush();
        }

        /// <summary>
        /// Hold the brush's ends over the plot area's left and right edges,
        /// measured against the width of the graph it rides under.
        /// </summary>
        private void AlignBrush()
        {
            var chart = sbBrushChart;
            // Alignment waits until both elements are attached to a panel and the chart has a real
            // width; before layout the width is NaN.
            if (chart == null || chart.panel == null || sbBrush.panel == null) return;
            var width = chart.layout.width;
            if (float.IsNaN(width) || width <= 0) return;
            // The track is given the world x of the plot area's left and right edges, plus the
            // chart's margins.
            sbBrush.AlignTrack(chart.LocalToWorld(new Vector2(chart.PlotLeft, 0)).x,
                chart.LocalToWorld(new Vector2(width - chart.PlotRight, 0)).x,
                chart.PlotLeft, chart.PlotRight);
        }

        /// <summary>
        /// Draw one measured window: the panels, the brush, the tiles and the
        /// summary line beneath them.
        /// </summary>
        private void ShowWindow(GraphView view, HistoryCache.View data, HistoryCache.View overview)
        {
            // An all-time window is already the context.
            if (data.Window.Preset == HistoryCache.Range.All && overview == null) overview = data;

            // The brush's position in the terms the chart pans and snaps in.
            double? viewFrom = null, viewTo = null;
            // Only a custom window gets explicit bounds; a preset leaves them null, so the chart
            // spans the data itself. While dragging, the brush's live selection is used. When the
            // data covers some other window, bounds come from sbWindow against the record.
            // Otherwise the data's own span is used.
            if (sbWindow != null && overview != null && overview.StartedAt != null)
            {
                if (sbBrush.Dragging)
                {
                    sbBrush.SetFull(overview.From, overview.To);
                    viewFrom = sbBrush.SelectionFrom;
                    viewTo = sbBrush.SelectionTo;
                }
                else if (!data.Window.Equals(sbWindow.Value))
                {
                    var (from, to) = WindowBounds(sbWindow.Value, overview);
                    viewFrom = from;
                    viewTo = to;
                }
                else
                {
                    double from = data.From;
                    double to = data.To;
                    viewFrom = from;
                    viewTo = to;
                }
            }

            for (int p = 0; p < sbPanels.Count && p < view.Panels.Count; p++)
            {
                var panel = view.Panels[p];
                var plot = sbPanels[p].Chart;
                // The whole-record view is handed to the chart only for a custom window.
                plot.Context = sbWindow != null ? overview : null;
                // A panel shows a message unless at least one of its lines is both available and
                // present as a series. The view's own Missing text takes precedence.
                if (!view.Metrics.Where(id => id != panel.PercentOf && (panel.Include == null || panel.Include(id)))
                    .Any(id => data.Available.Contains(id)
                    && data.Series.Any(series => series.Id == id)))
                    plot.ShowMessage(view.Missing ?? "Nothing measured yet for this graph.");
                else plot.Show(data, viewFrom, viewTo);
            }

            // Until PlaceBrush has run, the main chart stands in as the brush's host.
            var brushHost = sbBrushChart ?? sbChart;
            // The brush appears for a custom window or the All preset, and only once the record
            // has started and the host chart has drawn data.
            bool brushable = (sbWindow != null || sbRange == HistoryCache.Range.All)
                && overview != null && overview.StartedAt != null && brushHost.HasData;
            Show(sbBrush, brushable);
            if (brushable)
            {
                // The brush previews the lines of the panel it sits under.
                int last = Math.Min(view.Panels.Count, sbPanels.Count) - 1;
                var panel = view.Panels[last];
                // The preview leaves out hidden lines but, unlike the legend, does not filter by
                // availability.
                var shownIds = view.Metrics.Where(id => id != panel.PercentOf && (panel.Include == null || panel.Include(id))
                    && !sbHiddenSeries.Contains(id)).ToList();
                sbBrush.Show(overview, shownIds, (id, _) => StyleOf(last, id).Color,
                    brushHost.AxisFrom, brushHost.AxisTo, id => StyleOf(last, id).Dash);
            }

            // Tiles are read across the chart's drawn axis when it has data, otherwise across the
            // data's span. The record is passed as context only for a custom window.
            RenderTiles(view, data, sbWindow != null ? overview : null,
                sbChart.HasData ? sbChart.AxisFrom : data.From,
                sbChart.HasData ? sbChart.AxisTo : data.To);

            // The point width is rounded to whole minutes, with a minimum of 1. Example: 3,600,000
            // ms gives 60, shown as "an hour"; 900,000 ms gives "15 minutes".
            long minutes = Math.Max(1L, (long)Math.Round(data.ResolutionMs / 60000d));
            string resolution = minutes switch
            {
                1L => "a minute",
                60L => "an hour",
                360L => "6 hours",
                1440L => "a day",
                10080L => "a week",
                _ => $"{minutes} minutes"
            };
            double start = SeriesStart(view, data);
            // Any window without a fixed end, presets included, notes that its last point is live.
            string live = sbWindow?.End == null ? "; the last point is live" : "";
            sbGraphSummary.text = "Measured since " + LocalDateTime(start) + ". Each point shows " + resolution
                + " (lowest, highest and last value)" + live + "."
                + (data.DiscontinuitiesDownsampled ? " Some import boundaries are summarized; choose a shorter range for detail." : "");
            Show(sbGraphSummary, true);
        }
        #endregion

        #region Readouts

        /// <summary>
        /// A legend key per line; on tabs with toggles, clicking a key hides or shows its line.
        /// </summary>
        private void RenderLegend(VisualElement legend, GraphView view, List<string> ids,
            Dictionary<string, SeriesStyle> styles)
        {
            legend.Clear();
            // The legend is hidden when a panel has one line or none.
            Show(legend, ids.Count > 1);
            for (int l = 0; l < ids.Count; l++)
            {
                var id = ids[l];
                VisualElement key;
                if (view.Toggles)
                {
                    bool hidden = sbHiddenSeries.Contains(id);
                    key = Btn(legend, "", () =>
                    {
                        // Add returns false when the id is already hidden, so this single call
                        // toggles it. The refresh then rebuilds the legend and charts with the new
                        // set.
                        if (!sbHiddenSeries.Add(id)) sbHiddenSeries.Remove(id);
                        RefreshGraphs();
                    }, "gr-key", "gr-key-toggle");
                    key.name = "graph-key-" + id;
                    key.EnableInClassList("gr-key-off", hidden);
                }
                else key = Box(legend, "gr-key");
                var swatch = Box(key, "gr-swatch"); swatch.name = "graph-swatch-" + id;
                var style = styles[id];
                GraphStyles.PaintSwatch(swatch,
                    sbHiddenSeries.Contains(id) ? new Color(0.72f, 0.76f, 0.73f) : style.Color, style.Dash);
                Text(key, MetricLabel(id), "gr-key-name");
                int split = id.IndexOf(':');
                // Flower species get no status dot.
                if (id.Contains("Species:") && !id.StartsWith("flowerSpecies:", StringComparison.Ordinal))
                {
                    var dot = Box(key, "gr-status-dot");
                    dot.style.backgroundColor = PlantStatusColors.ColorOf(StatusOf(id[(split + 1)..]));
                    dot.tooltip = PlantStatusColors.Word(StatusOf(id[(split + 1)..]));
                }
            }
            UiFonts.Apply(legend);
        }

        /// <summary>
        /// The inspector's tiles, read at the window's end, each with its
        /// change over the window. A metric with no history yet shows "–".
        /// </summary>
        private void RenderTiles(GraphView view, HistoryCache.View data, HistoryCache.View context,
            double from, double to)
        {
            // Tiles are shown only on views that ask for them, and nothing is updated otherwise.
            Show(sbGraphTiles, view.Tiles);
            if (!view.Tiles) return;
            // The tiles never change identity, so they are built once.
            if (sbTileLabels.Count == 0)
            {
                foreach (var (id, name, statusId, _) in SbTiles)
                {
                    var tile = Box(sbGraphTiles, "gr-tile"); tile.name = "graph-tile-" + id;
                    var row = Box(tile, "gr-tile-key");
                    if (statusId != null)
                        Box(row, "gr-dot").style.backgroundColor = PlantStatusColors.ColorOf(statusId);
                    Text(row, name, "gr-tile-label");
                    // Each tile's value and change labels are kept by metric id, so later calls
                    // only rewrite their text.
                    sbTileLabels[id] = (Text(tile, "–", "gr-tile-value", "w7", "tabular"),
                        Text(tile, "", "gr-tile-change"));
                }
                UiFonts.Apply(sbGraphTiles);
            }

            double at = data.CurrentAt ?? data.LastAt.GetValueOrDefault();
            // A series' first and last values inside the window, the live point counting at the
            // current time; nulls where it has none there.
            (double? first, double? latest) ValueAt(string series, double start, double end)
            {
                var measured = data.Series.FirstOrDefault(s => s.Id == series);
                double? earliest = null, last = null;
                for (int i = 0; measured != null && i < measured.Drawn; i++)
                {
                    double when = measured.AtOf(i, at);
                    if (when < start || when > end) continue;
                    earliest ??= measured.ValueOf(i);
                    last = measured.ValueOf(i);
                }
                return (earliest, last);
            }
            // The share tile divides by the ground covered at the window's end.
            var whole = ValueAt("coverSlots", from, to).Item2;
            foreach (var (id, _, _, percent) in SbTiles)
            {
                double PercentOf(double v) => AsPercent(v, percent, whole);
                var (valueLabel, changeLabel) = sbTileLabels[id];
                var (first, latest) = ValueAt(id, from, to);
                // A count with no value, or a share whose ground cover is zero, negative or not a
                // number, shows "–" with no change text.
                if (latest == null || (percent && !(whole > 0)))
                { valueLabel.text = "–"; changeLabel.text = ""; continue; }
                double now = latest.Value;
                // Without an earliest value in the span, the start equals the latest value, so the
                // tile reads "no change".
                double start = first ?? now;
                valueLabel.text = !percent
                    ? now.ToString("#,##0", GraphCulture)
                    : PercentOf(now).ToString(PercentOf(now) >= 10 ? "0" : "0.#", GraphCulture) + "%";
                double delta = PercentOf(now) - PercentOf(start);
                var measured = data.Series.FirstOrDefault(series => series.Id == id);
                var overallSeries = context?.Series.FirstOrDefault(series => series.Id == id);
                // The change is dated from the window series' first measurement, then the whole
                // record's, then their first points, and finally the data's end.
                double change = measured?.FirstAt ?? overallSeries?.FirstAt
                    ?? (measured is { Count: > 0 } ? measured.At[0]
                    : overallSeries is { Count: > 0 } ? overallSeries.At[0] : data.To);
                // Example: on the Day preset, a line measured for more than a day reads "in the
                // last day", and a newer one reads "since" its first measurement. A held custom
                // window that already had the line at its start reads "in the selected time".
                string since = sbWindow is HistoryCache.Window window
                    // A live window counts from its start; a held one covers the selection.
                    ? (change > from ? "since " + ShortDateTime(change)
                        : window.End == null ? "since " + ShortDateTime(from)
                        : "in the selected time")
                    : sbRange != HistoryCache.Range.All && change <= data.To - HistoryCache.RangeMilliseconds(sbRange) ? sbRange switch
                    {
                        HistoryCache.Range.Hour => "in the last hour",
                        HistoryCache.Range.Day => "in the last day",
                        _ => "in the last week"
                    }
                    : "since " + ShortDateTime(change);
                // The magnitude is rounded before the sign is chosen, so a change that rounds to
                // "0" reads as no change. A negative change uses the minus sign character.
                var magnitude = Math.Abs(delta).ToString(percent ? "0.#" : "#,##0", GraphCulture);
                changeLabel.text = (percent ? "of ground-cover space · " : "") + (magnitude == "0" ? "no change " + since :
                    (delta > 0 ? "+" : "−") + magnitude + (percent ? " points" : "") + " " + since);
            }
        }

        /// <summary>The earliest measurement among the view's lines, ground cover aside.</summary>
        private static double SeriesStart(GraphView view, HistoryCache.View data)
        {
            // The earliest point is taken across the view's lines except ground cover. With no
            // such points it falls back to StartedAt, and to 0 when that is null.
            var starts = data.Series
                .Where(s => s.Id != "coverSlots" && view.Metrics.Contains(s.Id) && (s.FirstAt != null || s.Count > 0))
                .Select(s => s.FirstAt ?? s.At[0])
                .ToList();
            return starts.Count > 0 ? starts.Min() : data.StartedAt.GetValueOrDefault();
        }

        private static string ShortDateTime(double ms)
        {
            // The milliseconds are truncated to a whole value and shown in local time; only the
            // time is shown when the date is today.
            var local = DateTimeOffset.FromUnixTimeMilliseconds((long)ms).ToLocalTime();
            return local.Date == DateTimeOffset.Now.Date
                ? local.ToString("h:mm tt", GraphCulture)
                : local.ToString("MMM d, h:mm tt", GraphCulture);
        }

        private static string LocalDateTime(double ms)
        {
            var local = DateTimeOffset.FromUnixTimeMilliseconds((long)ms).ToLocalTime();
            // Unlike ShortDateTime, this formats with SbCulture and always includes the year.
            return local.ToString("MMM d, yyyy, h:mm tt", SbCulture);
        }
        #endregion
    }
}
