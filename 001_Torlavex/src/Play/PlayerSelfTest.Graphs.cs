/*
 * Runs a scripted pass over the statistics panel as a chain of coroutines that drive the Hud
 * through its test hooks and record each result with Check. GraphTest opens the Overview, compares
 * tiles with WoodyByStatus counts, then walks every tab and range before calling RangeControlTest,
 * which sends synthetic pointer events to the time-range track. Nearly every step first waits for
 * GraphsLoading to clear, because the assertions read whatever chart and view are currently
 * loaded. Timings are collected in graphLines and logged once at the end. RangeControlTest leaves
 * a custom window behind, so GraphTest restores the Day range after calling it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Presentation;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.UIElements;
namespace Torlavex.Play;

public sealed partial class PlayerSelfTest : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Every graph view: the first open, the tiles against direct counts, each tab and range,
    // the time-range control, the readout and the trends.
    private IEnumerator GraphTest()
    {
        var hud = bootstrap.Interface;
        var controller = bootstrap.Controller;
        var session = controller.Session;

        // The history task gets up to 15 s; the message reports the innermost exception, or "ok"
        // when nothing faulted.
        var history = hud.StartProjectHistoryForTest();
        yield return WaitFor(() => history.IsCompleted, 15f);
        Check(history.IsCompleted && !history.IsFaulted,
            "project history starts (" + (history.Exception?.GetBaseException().Message ?? "ok") + ")");

        // The first open of the Overview draws both charts.
        var frame = Time.frameCount;
        var watch = Stopwatch.StartNew();
        // The frame number is taken before opening, so ShownFrame >= frame proves the chart drew
        // for this open and not for an earlier one.
        hud.OpenGraphs("overview");
        var chart = hud.GraphChartForTest;
        var drawn = false;
        var until = Time.realtimeSinceStartup + 20f;
        // Polls once per frame for up to 20 s of real time. The main chart must have data drawn at
        // or after the recorded frame, and the second chart must also have data.
        while (!drawn && Time.realtimeSinceStartup < until)
        {
            yield return new WaitForEndOfFrame();
            drawn = chart.HasData && chart.ShownFrame >= frame && hud.SecondGraphChartForTest.HasData;
        }
        Check(drawn, "the Overview draws both charts after the first open (" + chart.Message + ")");
        // The frame count is the draw frame minus the open frame: opened on frame 100 and drawn on
        // 102 gives "2 frame(s)".
        graphLines.Add($"first open (Overview, two requests: metric list, then the view): {watch.Elapsed.TotalMilliseconds:0} ms, {chart.ShownFrame - frame} frame(s), reply {hud.History.LastReplyBytes:#,##0} bytes");

        // The tiles against a direct count of the estate.
        yield return WaitFor(() => controller.Session.Pending.Count == 0, 10f);
        // The All range is set only after the pending queue is empty, so the tiles and the direct
        // count read the same estate.
        hud.SetGraphRangeForTest(HistoryCache.Range.All);
        yield return WaitFor(() => !hud.GraphsLoading, 10f);
        var (natives, invasive, selfSown) = WoodyByStatus();
        var nativeText = hud.GraphTileTextForTest("woody:native");
        var invasiveText = hud.GraphTileTextForTest("woody:invasive");
        // The match is exact on strings, so the count is formatted the way the tile is, with en-US
        // separators: 12345 becomes "12,345".
        Check(nativeText == natives.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
            $"the native trees tile ({nativeText}) equals a direct count ({natives})");
        Check(invasiveText == invasive.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
            $"the invasive trees tile ({invasiveText}) equals a direct count ({invasive})");
        var selfText = hud.GraphTileTextForTest("selfSown:native");
        Check(selfText == selfSown.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("en-US")),
            $"the self-sown natives tile ({selfText}) equals a direct count ({selfSown})");
        graphLines.Add($"self-sown natives tile: {selfText}, a direct count {selfSown}");
        // Only the "%" suffix is checked; the ?. and == true make a null tile fail instead of
        // throwing.
        Check(hud.GraphTileTextForTest("grass:invasive")?.EndsWith("%") == true,
            "the invasive grass tile is a percentage (" + hud.GraphTileTextForTest("grass:invasive") + ")");

        // Every tab draws a graph or a message, and nothing overflows its panel.
        yield return Frames(5);
        yield return SaveGraph("graphs-overview");
        // "overview" comes last, so the loop leaves the Overview tab selected.
        string[] tabs = { "trees", "grasses", "flowers", "soil", "seeds", "animals", "coverage", "nativeSpecies", "collected", "overview" };
        foreach (var tab in tabs)
        {
            yield return ChooseType(hud, tab);
            yield return WaitFor(() => !hud.GraphsLoading, 15f);
            yield return Frames(3);
            // A tab passes with drawn data or with any non-empty message, such as one explaining
            // that nothing is recorded.
            Check(chart.HasData || chart.Message != "", "the " + tab + " tab draws a graph or a message (" + chart.Message + ")");
            yield return CheckGraphOverflow("tab " + tab);
            if (tab == "trees")
            {
                yield return SaveGraphWindow("graphs-window-trees");
            }
            // Screenshots are taken for these four tabs only; the others are checked without a
            // capture.
            if (tab is "trees" or "grasses" or "soil" or "seeds")
            {
                yield return SaveGraph("graphs-" + tab);
            }
        }
        // Grasses by species.
        yield return ChooseType(hud, "grasses");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        yield return ClickInterface(hud.GraphControlForTest("graph-view-grasses-species"), null);
        yield return WaitFor(() => !hud.GraphsLoading && chart.HasData, 15f);
        Check(chart.HasData, "grasses by species draws (" + chart.Message + ")");
        yield return Frames(3);
        yield return SaveGraph("graphs-grasses-species");
        // The colour check runs while the grasses-by-species view is the one shown.
        yield return CheckGraphColours(hud);

        // Each range draws, and its time axis spans what it asks for.
        yield return ChooseType(hud, "overview");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        // The stopwatch restarts per range, so each timing covers only that range's first load.
        string[] ranges = { "hour", "day", "week", "all" };
        foreach (var tab in ranges)
        {
            watch.Restart();
            yield return ChoosePeriod(hud, tab);
            yield return WaitFor(() => !hud.GraphsLoading && chart.HasData, 15f);
            Check(chart.HasData, "the " + tab + " range draws");
            graphLines.Add($"{tab} range, first time: {watch.Elapsed.TotalMilliseconds:0} ms, reply {hud.History.LastReplyBytes:#,##0} bytes");
            yield return Frames(3);
            CheckRangeAxis(hud, chart, tab);
            yield return SaveGraph("graphs-range-" + tab);
        }

        // The living trees series starts when the history began.
        yield return ChooseType(hud, "trees");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        yield return ClickInterface(hud.GraphControlForTest("graph-view-trees-total"), null);
        yield return WaitFor(() => !hud.GraphsLoading && chart.HasData, 15f);
        var view = hud.GraphViewForTest;
        var living = view?.Series.FirstOrDefault(s => s.Id == "trees");
        var startedAt = hud.GraphViewForTest?.StartedAt ?? 0;
        // The first living-tree sample must fall within one minute (60,000 ms) of StartedAt. The
        // times are Unix milliseconds, as TimeText reads them.
        Check(living != null && living.Count > 0 && living.At[0] <= startedAt + 60_000,
            $"living trees over all time start when the history began ({(living != null && living.Count > 0 ? TimeText(living.At[0]) : "none")}, history {TimeText(startedAt)})");
        Check(chart.SinceText == "", $"a series measured from the start shows no later start ({chart.SinceText})");
        yield return SaveGraph("graphs-range-trees-all");
        yield return ChooseType(hud, "overview");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);

        // A range already seen draws out of the cache in the same frame.
        frame = Time.frameCount;
        // Day was loaded in the range loop above, so it should come from the cache. ShownFrame ==
        // frame allows no frame to pass between setting the range and drawing.
        hud.SetGraphRangeForTest(HistoryCache.Range.Day);
        yield return new WaitForEndOfFrame();
        Check(chart.HasData && chart.ShownFrame == frame, $"a range seen before draws from the cache in the same frame ({chart.ShownFrame - frame} frame(s))");

        // A drag of the time-range control moves the charts' time axes with the pointer.
        yield return RangeControlTest(hud);
        // The range control's own test leaves a custom window; the day range comes back for the reopen below.
        hud.SetGraphRangeForTest(HistoryCache.Range.Day);
        yield return WaitFor(() => !hud.GraphsLoading, 15f);

        // Reopening the Overview draws out of the cache as well.
        hud.CloseDialogsForTest();
        yield return Frames(5);
        // The reopen uses the Day range just restored, which is cached, so the chart must draw in
        // the frame of the open.
        frame = Time.frameCount;
        hud.OpenGraphs("overview");
        yield return new WaitForEndOfFrame();
        Check(chart.HasData && chart.ShownFrame == frame, $"reopening draws the cached graph in the same frame ({chart.ShownFrame - frame} frame(s))");

        // The live refresh: its reply size and the longest frame while it runs.
        var before = hud.History.LastReplyBytes;
        var worst = 0f;
        // Samples the longest unscaled frame time over FootstepsWalkSeconds of real time while the
        // live refresh runs.
        until = Time.realtimeSinceStartup + FootstepsWalkSeconds;
        while (Time.realtimeSinceStartup < until)
        {
            worst = Mathf.Max(worst, Time.unscaledDeltaTime);
            yield return null;
        }
        graphLines.Add($"live refresh: reply {hud.History.LastReplyBytes:#,##0} bytes (round trip {hud.History.LastRoundTripMs:0} ms); longest frame in 12 s {worst * 1000f:0} ms");

        // The readout carries the series' values at the pointer's time.
        chart.SetCursorFraction(0.6f);
        yield return Frames(3);
        Check(chart.Cursor.HasValue, "the readout shows values at the pointer's time");
        yield return SaveGraph("graphs-readout");
        chart.SetCursorFraction(null);

        // Both charts at a narrow size.
        yield return AtSize(560, 900, 1f, () => NarrowGraphs(hud));
        hud.CloseDialogsForTest();
        yield return Frames(5);

        // More stats shows the trends.
        hud.SetMoreStatsForTest(true);
        // Waits for at least three trend rows with data; the message shows how many rows have data
        // out of all the rows.
        yield return WaitFor(() => hud.TrendRowsShown >= 3, 20f);
        Check(hud.TrendRowsShown >= 3, $"More stats shows the trends ({hud.TrendRowsShown} of {hud.TrendRowsForTest.Count} with data)");
        yield return Frames(5);
        yield return SaveGraph("trends-desktop");
        hud.SetMoreStatsForTest(false);
        // Logs every collected timing line, one per indented line.
        UnityEngine.Debug.Log("SelfTest: graph timings:\n  " + string.Join("\n  ", graphLines));
    }

    // The time-range control under the chart: it lines up with the plot, and its drags move
    // the charts' time axes.
    private IEnumerator RangeControlTest(Hud hud)
    {
        // Starts from All because the strip is shown for All and hidden for the hour range, as the
        // last checks here confirm.
        yield return ChoosePeriod(hud, "all");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        yield return Frames(4);

        var brush = hud.GraphBrushForTest;
        var chart = hud.GraphBrushChartForTest;
        // Without both the control and its chart, one check fails and the test ends, because every
        // later step reads them.
        if (brush == null || chart == null)
        {
            Check(false, "the Data station has a time-range control");
            yield break;
        }
        // Bring the control into view.
        hud.SeedBankScroll?.ScrollTo(brush);
        yield return Frames(4);

        var track = brush.Track;
        var plot = chart.worldBound;
        Check(brush.resolvedStyle.display != DisplayStyle.None && track.worldBound.width > 100f,
            $"the time-range control shows under the chart ({track.worldBound.width:0} points wide)");
        // The plot's edges in world space: PlotLeft in from the left, and PlotRight in from the
        // right of the content width. The track must match each edge within 1 point.
        var trackWorldLeft = chart.LocalToWorld(new Vector2(chart.PlotLeft, 0f)).x;
        var trackWorldRight = chart.LocalToWorld(new Vector2(chart.contentRect.width - chart.PlotRight, 0f)).x;
        Check(Mathf.Abs(track.worldBound.xMin - trackWorldLeft) <= 1f
            && Mathf.Abs(track.worldBound.xMax - trackWorldRight) <= 1f,
            $"the control lines up with the chart's plot (track {track.worldBound.xMin:0.#}–{track.worldBound.xMax:0.#}, plot {trackWorldLeft:0.#}–{trackWorldRight:0.#}; chart {plot.xMin:0.#}–{plot.xMax:0.#}, control {brush.worldBound.xMin:0.#}–{brush.worldBound.xMax:0.#})");
        // The control's top must sit within −0.5 to 1.5 points of the chart's bottom.
        var gap = brush.worldBound.yMin - plot.yMax;
        Check(gap >= -0.5f && gap <= 1.5f, $"the control is flush with the chart's time axis (gap {gap:0.#} points)");
        Check(brush.StartText != "" && brush.EndText == "Now",
            $"the control's labels give the start and \"Now\" ({brush.StartText} – {brush.EndText})");

        // full is the history span in ms, and target is 40% of the way in. For a 10 h history,
        // full is 36,000,000 and target is FullFrom plus 14,400,000 (4 h).
        var full = brush.FullTo - brush.FullFrom;
        var target = brush.FullFrom + full * 0.4;
        // Drag the start handle from the full start to 40 % of the history.
        InterfaceClick.Pointer(track, EventType.MouseDown, brush.PointAt(brush.FullFrom), 1);
        var followed = 0;
        const int moves = 12;
        var costs = new List<double>();
        var worstFrame = 0f;
        for (var i = 1; i <= moves; i++)
        {
            // Move i goes to FullFrom + (target − FullFrom)·i/12, so move 12 lands exactly on
            // target.
            InterfaceClick.Pointer(track, EventType.MouseDrag, brush.PointAt(brush.FullFrom + (target - brush.FullFrom) * i / moves), 1);
            yield return null;  // one player frame between moves
            worstFrame = Mathf.Max(worstFrame, Time.unscaledDeltaTime);
            // The brush's update cost is read after each frame, giving one sample per move.
            costs.Add(hud.GraphBrushUpdateMsForTest);
            // A move counts as followed only when both the brush's chart and the main chart start
            // within full·0.002 + 1 ms of the selection. For 10 h that is 72,001 ms.
            if (Math.Abs(chart.AxisFrom - brush.SelectionFrom) <= full * 0.002 + 1
                && Math.Abs(hud.GraphChartForTest.AxisFrom - brush.SelectionFrom) <= full * 0.002 + 1)
            {
                followed += 1;
            }
        }
        InterfaceClick.Pointer(track, EventType.MouseUp, brush.PointAt(target), 1);
        costs.Sort();
        // With 12 sorted samples this picks index 6, the upper of the two middle values.
        var medianCost = costs[costs.Count / 2];
        Check(followed == moves, $"both charts' time axes follow the start handle in every frame of the drag ({followed} of {moves})");
        CheckFast(medianCost, 4.0, $"a move of the time-range control costs {medianCost:0.00} ms (median of {moves}, worst {costs[^1]:0.00} ms; limit 4 ms)");
        graphLines.Add($"time-range drag: {medianCost:0.00} ms per move (median), worst {costs[^1]:0.00} ms, longest frame {worstFrame * 1000f:0} ms");

        var window = hud.GraphWindowForTest;
        // A window whose End is null stays anchored to the newest time, since only the start
        // handle moved.
        Check(window is { End: null }, $"a window that keeps its end at the newest time follows it ({window?.Key ?? "none"})");
        // The tolerance is 1% of the history plus 1 s on each edge.
        Check(Math.Abs(chart.AxisFrom - target) <= full * 0.01 + 1000
            && Math.Abs(chart.AxisTo - brush.FullTo) <= full * 0.01 + 1000,
            $"the chart spans the dragged window ({TimeText(chart.AxisFrom)} – {TimeText(chart.AxisTo)})");
        Check(hud.GraphPeriodForTest == "Custom", $"the Time Period list reads Custom for a dragged window ({hud.GraphPeriodForTest})");
        // Waits until the loaded view's window equals the dragged one; the pattern variables bind
        // inside the lambda on each poll.
        yield return WaitFor(() => !hud.GraphsLoading && window is { } dragged
            && hud.GraphViewForTest is { } view && view.Window.Equals(dragged), 15f);
        var viewNow = hud.GraphViewForTest;
        Check(window is { } droppedWindow && viewNow != null && viewNow.Window.Equals(droppedWindow),
            $"the window's own view loads after the drag ({viewNow?.Window.Key ?? "none"}, {viewNow?.ResolutionMs / 60000:0.#}-minute buckets; {hud.GraphStateForTest})");

        // A drag inside the window moves both handles; an end handle moves only the end.
        var before = (brush.SelectionFrom, brush.SelectionTo);
        // Grabbing the middle moves the whole window. It is dragged left by 20% of the history in
        // six moves. For 10 h that is 2 h, and the start must move left by more than 1.5 h (15%).
        var middle = (before.SelectionFrom + before.SelectionTo) / 2;
        InterfaceClick.Pointer(track, EventType.MouseDown, brush.PointAt(middle), 1);
        for (var i = 1; i <= 6; i++)
        {
            InterfaceClick.Pointer(track, EventType.MouseDrag, brush.PointAt(middle - full * 0.2 * i / 6), 1);
            yield return null;
        }
        InterfaceClick.Pointer(track, EventType.MouseUp, brush.PointAt(middle - full * 0.2), 1);
        var moved = (brush.SelectionFrom, brush.SelectionTo);
        // The length must stay within 0.5% of the history plus 1 s of its length before the drag.
        Check(Math.Abs(moved.SelectionTo - moved.SelectionFrom - (before.SelectionTo - before.SelectionFrom)) <= full * 0.005 + 1000
            && moved.SelectionFrom < before.SelectionFrom - full * 0.15,
            $"a drag inside the window moves it and keeps its length ({TimeText(moved.SelectionFrom)} – {TimeText(moved.SelectionTo)})");
        // Once off the newest time, the window gets a fixed End, and the end label no longer reads
        // "Now".
        Check(hud.GraphWindowForTest is { End: { } } && brush.EndText != "Now", $"a window moved off the newest time keeps its end ({brush.EndText})");

        // A press at SelectionTo grabs the end handle, which is dragged left by 10% of the history
        // in four moves; the start may drift at most 0.2% plus 1 s.
        InterfaceClick.Pointer(track, EventType.MouseDown, brush.PointAt(moved.SelectionTo), 1);
        for (var i = 1; i <= 4; i++)
        {
            InterfaceClick.Pointer(track, EventType.MouseDrag, brush.PointAt(moved.SelectionTo - full * 0.1 * i / 4), 1);
            yield return null;
        }
        InterfaceClick.Pointer(track, EventType.MouseUp, brush.PointAt(moved.SelectionTo - full * 0.1), 1);
        Check(Math.Abs(brush.SelectionTo - (moved.SelectionTo - full * 0.1)) <= full * 0.01 + 1000
            && Math.Abs(brush.SelectionFrom - moved.SelectionFrom) <= full * 0.002 + 1000,
            $"the end handle moves only the end ({TimeText(brush.SelectionFrom)} – {TimeText(brush.SelectionTo)})");
        // The window's own view must finish loading before the axes are compared, since the chart
        // redraws from it.
        yield return WaitFor(() => !hud.GraphsLoading && hud.GraphWindowForTest is { } end
            && hud.GraphViewForTest is { } v && v.Window.Equals(end), 15f);
        yield return Frames(3);
        // After that load, both axis ends must match the selection within 1 s.
        Check(Math.Abs(chart.AxisTo - brush.SelectionTo) <= 1000 && Math.Abs(chart.AxisFrom - brush.SelectionFrom) <= 1000,
            $"the chart spans the window ({TimeText(chart.AxisFrom)} – {TimeText(chart.AxisTo)})");

        // The tiles count the change over the window.
        var living = hud.GraphViewForTest?.Series.FirstOrDefault(s => s.Id == "woody:native");
        // This count only feeds the message; it is −1 when the view has no native-tree series.
        var inWindow = living?.At.Count(t => t >= chart.AxisFrom && t <= chart.AxisTo) ?? -1;
        var tile = hud.GraphTileTextForTest("woody:native") ?? "";
        var tileLine = hud.GraphTileChangeForTest("woody:native") ?? "";
        // The tile must hold a value other than "–", and its change line must mention either the
        // selected time or "since ".
        Check(tile != "" && tile != "–" && (tileLine.Contains("in the selected time") || tileLine.Contains("since ")),
            $"the tiles count the change over the window ({tile}, {tileLine}; {inWindow} native-tree sample(s) in the window)");
        Check(!hud.GraphSummaryForTest.Contains("live"), $"the note does not call a past window's last point live ({hud.GraphSummaryForTest})");

        yield return CheckGraphOverflow("time-range control");
        yield return SaveGraphWindow("graphs-window-range");

        // A capture of the control at its own size.
        yield return AtSize(1280, VegShadowHeight, 1f, () => CaptureRangeControl(hud));

        // A double click shows the whole history again.
        yield return ClickInterface(track, null, 2);
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        Check(hud.GraphWindowForTest == null && hud.GraphPeriodForTest == "All"
            && Math.Abs(brush.SelectionFrom - brush.FullFrom) <= 1000 && brush.EndText == "Now",
            $"a double-click shows the whole history ({hud.GraphWindowForTest?.Key ?? "All"})");

        yield return ChoosePeriod(hud, "hour");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        yield return Frames(3);
        // 3,660,000 ms is one hour plus a minute of slack. The hour range must also hide the
        // strip.
        Check(brush.resolvedStyle.display == DisplayStyle.None && chart.AxisTo - chart.AxisFrom <= 3_660_000,
            $"1 hour hides the strip and shows the latest hour ({TimeText(chart.AxisFrom)} – {TimeText(chart.AxisTo)}, strip {brush.resolvedStyle.display})");
        // Switching back to All must show the strip again, which leaves the panel as GraphTest
        // expects.
        yield return ChoosePeriod(hud, "all");
        yield return WaitFor(() => !hud.GraphsLoading, 15f);
        yield return Frames(3);
        Check(brush.resolvedStyle.display != DisplayStyle.None, $"All shows the strip again ({brush.resolvedStyle.display})");
    }

    // The data panel scrolled to the last element beside the window control, then captured.
    private IEnumerator CaptureRangeControl(Hud hud)
    {
        // Forces a refresh and waits six frames for layout before scrolling.
        hud.ForceRefresh();
        yield return Frames(6);
        // Scrolls to the last child of the control's parent so the bottom of the panel is in view.
        // If either element is missing, the scroll is skipped but the capture is still saved.
        if (hud.SeedBankScroll is { } scroll && hud.GraphBrushForTest?.parent is { } panel)
        {
            scroll.ScrollTo(panel.ElementAt(panel.childCount - 1));
        }
        yield return Frames(4);
        SaveSized("graphs-range-control");
    }

    /// <summary>
    /// Yields one frame after the choice, so a caller's wait begins on the next frame.
    /// </summary>
    private static IEnumerator ChooseType(Hud hud, string id)
    {
        hud.ChooseGraphTypeForTest(id);
        yield return null;
    }

    /// <summary>
    /// Same one-frame step as ChooseType, for the Time Period list.
    /// </summary>
    private static IEnumerator ChoosePeriod(Hud hud, string range)
    {
        hud.ChooseGraphPeriodForTest(range);
        yield return null;
    }

    // A cost check that passes under the limit, and only logs a slow step when the host is busy.
    private void CheckFast(double value, double limit, string step)
    {
        // At or under the limit, the step passes. Over the limit, a busy host only logs a SLOW
        // line with its load and records no check; otherwise the step fails.
        if (value <= limit) { Check(true, step); return; }
        if (HostLoad.Busy(out var load)) { UnityEngine.Debug.Log("SelfTest SLOW: " + step + " (" + load + ")"); return; }
        Check(false, step);
    }

    // A time in local time, for the messages.
    private static string TimeText(double ms)
        => System.DateTimeOffset.FromUnixTimeMilliseconds((long)ms).ToLocalTime()
            .ToString("MMM d, yyyy, h:mm tt", System.Globalization.CultureInfo.GetCultureInfo("en-US"));

    // The time axis spans what the range asks for, or the whole history when that is shorter.
    private void CheckRangeAxis(Hud hud, HistoryChart chart, string range)
    {
        // Without a StartedAt there is nothing to measure against, so one check fails and the
        // method returns.
        var view = hud.GraphViewForTest;
        double startedAt;
        if (view?.StartedAt is { } began) { startedAt = began; }
        else { Check(false, range + ": the view has a start"); return; }
        var historyEnds = chart.AxisTo;
        // Spans in ms are 1 h, 24 h and 7 days; "all" or any other value gets MaxValue, so Min
        // below picks the history length.
        var span = range switch { "hour" => 3_600_000d, "day" => 86_400_000d, "week" => 604_800_000d, _ => double.MaxValue };
        // Example: a history that began 5 h before AxisTo, shown with the day range, gives wanted
        // = min(24 h, 5 h) = 5 h.
        var wanted = Math.Min(span, historyEnds - startedAt);
        var axis = chart.AxisTo - chart.AxisFrom;
        // The tolerance is 2 minutes plus 1%. For 5 h wanted, that is 120,000 + 180,000 = 300,000
        // ms.
        Check(Math.Abs(axis - wanted) <= 120_000 + wanted * 0.01,
            $"{range}: the time axis spans {axis / 3_600_000.0:0.##} h, as the range asks ({wanted / 3_600_000.0:0.##} h)");
        // Where the drawing actually starts, named, if the data begins after the axis does.
        var dataStart = chart.DataStart ?? historyEnds;
        if (dataStart > chart.AxisFrom + axis * 0.01)
        {
            Check(chart.SinceText.StartsWith("Measured since"), range + ": the chart marks where its data begins (" + chart.SinceText + ")");
        }
        // The note does not claim the history's start when the data begins later.
        var note = hud.GraphSummaryForTest;
        // Data starting more than a minute after the history began must not have the note show the
        // start time, as formatted by TimeText.
        if (dataStart > startedAt + 60_000)
        {
            Check(!note.Contains(TimeText(startedAt)), range + ": the note does not claim the history's start (" + note + ")");
        }
        // The tile counts since the series' own first point when it began inside the range.
        var shown = hud.GraphTileChangeForTest("woody:native") ?? "";
        // The check applies when the series began inside the range, or always for "all" when
        // FirstAt is present. Naming "all" explicitly keeps it from relying on historyEnds −
        // MaxValue.
        if (view.Series.FirstOrDefault(s => s.Id == "woody:native")?.FirstAt is { } firstAt
            && (range == "all" || firstAt > historyEnds - span))
        {
            Check(shown.Contains("since "), range + ": the native trees tile counts since its series began (" + shown + ")");
        }
    }
}
