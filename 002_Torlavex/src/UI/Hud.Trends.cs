/*
 * Drives part of the HUD: the armed-tool line, the trend rows with soil colouring, and the
 * tutorials list and welcome. RefreshToolLine derives the tool sentence from the selection. Each
 * trend list is built once by BuildTrends and kept in trendLists. RefreshTrends redraws a list
 * from the history cache on every call and starts FetchTrends at most every 15 seconds;
 * FetchTrends fills the cache and sets dirty, and ShowTrends redraws only when the cache version
 * changes. Tutorials open as a dialog, or as a page on touch shells, and StartTutorial closes them
 * before travelling. TickWelcome decides once per session whether to show the welcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    // The in-game HUD, built with UI Toolkit: every element is constructed in C#.
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        /// <summary>
        /// Null until BuildToolLine has run.
        /// </summary>
        public VisualElement ToolLineElement => frToolLine;

        void BuildToolLine()
        {
            // The callback raises ToolChanged feedback and then stops the controller's brush.
            frToolLine = new FrameStatusLine("frame-tool-line", "frame-tool-off",
                () => { Feedback.Raise(Feedback.Kind.ToolChanged); controller.StopBrush(); });
            phoneRoot.Add(frToolLine);
        }

        // The tool line: one sentence stating the armed verb.
        public static string ToolLineText(Verb verb, string slotName, string each = null)
        {
            switch (verb)
            {
                case Verb.Plant: return $"Planting {slotName}: tap hexes";
                // A non-null each is inserted as given, so "2" gives "Fertilizing, 2 fertilizer a
                // hex: tap hexes".
                case Verb.Fertilize: return each == null
                    ? "Fertilizing: tap hexes"
                    : $"Fertilizing, {each} fertilizer a hex: tap hexes";
                case Verb.Collect: return "Collecting: tap hexes";
                case Verb.Raze: return "Razing: tap hexes";
                case Verb.Shoo: return "Shooing: tap animals";
                // Covers every other verb, including default(Verb), which RefreshToolLine passes
                // when no listed verb is active; the enum name is printed as is.
                default: return $"{verb}: tap hexes";
            }
        }

        void RefreshToolLine(SiteViewModel view, SelectView select)
        {
            // Setting Text to null clears the line whenever there is no brush, a raze confirmation
            // is pending, or a menu box is open.
            if (select == null || select.ActiveBrush == null
                || view.RazeConfirmation != null || MenuHasBox)
            {
                frToolLine.Text = null;
                return;
            }
            // Only these five verbs count. An active verb of any other kind leaves tool null, and
            // the default verb is then used.
            var tool = select.Verbs.FirstOrDefault(v => v.Active
                && (v.Verb == Verb.Plant || v.Verb == Verb.Fertilize || v.Verb == Verb.Collect
                    || v.Verb == Verb.Raze || v.Verb == Verb.Shoo));
            // The seed name is looked up in the pouch by slot index. A missing slot or an empty
            // name falls back to "seeds".
            var name = tool?.Verb == Verb.Plant
                ? view.Pouch.FirstOrDefault(s => s.Index == tool.Slot)?.Name : null;
            frToolLine.Text = ToolLineText(
                tool?.Verb ?? default(Verb), string.IsNullOrEmpty(name) ? "seeds" : name,
                select.FertilizeEach);
        }

        // The span the tool line may use: right of the home button up to the tools
        // column, or with the frame column between the tools column and the rail.
        OverlayStack.Span ToolLineColumn()
        {
            // The spans keep 8-unit gaps. Without the frame column, the left edge is the safe
            // area's xMin plus 74 (10 + 56 + 8).
            var safe = TouchSafe;
            if (FrameColumn)
                return OverlayStack.Span.Between(safe.xMin + ToolsWidth + 8f, RailLeft - 8f, OverlayStack.Fit.Start);
            return OverlayStack.Span.Between(safe.xMin + 10f + 56f + 8f, safe.xMax - ToolsWidth - 8f, OverlayStack.Fit.Start);
        }

        // The trend ids for the current site.
        List<string> TrendIds() => TrendIdsFor(PestKind.ForSite(controller.Site).Select(kind => kind.Id).ToList(), trendAvailable);

        // Metrics the server offers, pest rows only for the site's own pests, trees
        // and goats always; the soil hex count rides along with soil quality.
        public static List<string> TrendIdsFor(IReadOnlyCollection<string> siteKinds, IReadOnlyCollection<string> available)
        {
            // A pest id passes only if the site has that pest; other ids pass that test. Every id
            // then needs to be trees, treeCoveragePercent or goats, or be in available. With
            // available null, only those three remain.
            var ids = TrendMetrics.Select(m => m.id)
                .Where(id => (PestKind.All.All(kind => kind.Id != id) || siteKinds.Contains(id))
                    && (id == "trees" || id == "treeCoveragePercent" || id == "goats"
                        || available?.Contains(id) == true)).ToList();
            // soilHexes is appended after the TrendMetrics order. The order matters because
            // FetchTrends compares id lists with SequenceEqual.
            if (ids.Contains("soilQuality") && available?.Contains("soilHexes") == true)
                ids.Add("soilHexes");
            return ids;
        }

        TrendList BuildTrends(VisualElement parent)
        {
            var list = new TrendList { Root = Box(parent, "trend-list") };
            // One row is made for every metric, whatever the site; RefreshTrends and ShowTrends
            // decide what is visible and filled.
            foreach (var (id, label, metric) in TrendMetrics)
            {
                var row = Btn(list.Root, "", () => OpenGraphs(metric), "trend-row");
                row.name = "trend-" + id;
                row.tooltip = id switch
                {
                    "soilQuality" => "Soil quality: all land hexes' quality added up, 1 to 4 each, 0 below 1 · open graph",
                    "weedPressure" => "Weed pressure: invasive seeds in every hex's soil · lower is better · open graph",
                    _ => Tips.TrendGraph(label),
                };
                Text(row, label, "trend-label");
                var value = Text(row, "–", "trend-value", "w7", "tabular");
                // Each chart draws a single series. Its value colouring goes through
                // SoilTrendColor, so only soil rows get a graded colour.
                var chart = new HistoryChart(true)
                {
                    OnlySeries = id,
                    ColorOf = (series, _) => TrendColor(series),
                    ValueColorOf = (series, v) => SoilTrendColor(series, v),
                };
                row.Add(chart);
                // The tuple order (row, value, chart, id) is what the Item1 to Item4 uses in the
                // test hooks rely on.
                list.Rows.Add((row, value, chart, id));
            }
            list.Note = Text(list.Root, "", "trend-note", "hidden");
            // Registering the list lets fetch failures and the test hooks reach every list built.
            trendLists.Add(list);
            return list;
        }

        void RefreshTrends(TrendList list)
        {
            var session = controller.Session;
            var siteKinds = PestKind.ForSite(controller.Site);
            // Pest rows show only on sites that have that pest.
            foreach (var (row, _, _, id) in list.Rows)
                Show(row, PestKind.All.All(kind => kind.Id != id) || siteKinds.Any(kind => kind.Id == id));
            // This reads only the cache. The network request below is throttled separately, so
            // rows update from cached data between fetches.
            var view = history.Get(session, "project", HistoryCache.Range.Day, TrendIds());
            ShowTrends(list, view);
            // Allows at most one fetch in flight. trendsNextAt moves forward before the fetch
            // starts, so a failed fetch also waits 15 seconds before the next try.
            if (session == null || trendsLoading || Time.unscaledTime < trendsNextAt) return;
            trendsNextAt = Time.unscaledTime + TrendRefreshSeconds;
            // The task is discarded; FetchTrends catches its own exceptions.
            _ = FetchTrends(session);
        }

        async Task FetchTrends(WorldSession session)
        {
            trendsLoading = true;
            try
            {
                // The user is captured before any await, so each reply is checked against the user
                // who made the request.
                var user = session.Client.UserId;
                var ids = TrendIds();
                await history.Refresh(session, "project", HistoryCache.Range.Day, ids, reply =>
                {
                    CheckHistoryReply(reply, user);
                    return true;
                });
                // The reply's Available set feeds TrendIds. If trendAvailable was null on the
                // first pass, only trees, treeCoveragePercent and goats were asked for, so the
                // refined list differs and a second refresh follows.
                trendAvailable = history.Get(session, "project", HistoryCache.Range.Day, ids)?.Available;
                var refinedIds = TrendIds();
                if (!refinedIds.SequenceEqual(ids))
                    await history.Refresh(session, "project", HistoryCache.Range.Day, refinedIds, reply =>
                    {
                        CheckHistoryReply(reply, user);
                        return true;
                    });
                // Set only after the cache has changed, so the next refresh can see the new
                // version.
                dirty = true;
            }
            catch (Exception error)
            {
                // Every failure is counted, and the message is shown on all lists. ShowTrends
                // replaces the note text once a new cache version arrives.
                TrendFailures += 1;
                foreach (var list in trendLists)
                {
                    list.Note.text = $"Trends could not load: {error.Message}";
                    Show(list.Note, true);
                }
            }
            finally { trendsLoading = false; }
        }

        void ShowTrends(TrendList list, HistoryCache.View view)
        {
            // A missing view uses version -1, and an unchanged version skips the whole redraw.
            int version = view?.Version ?? -1;
            if (version == list.ShownVersion) return;
            list.ShownVersion = version;
            // A view without StartedAt shows the note and hides chart history, but the latest
            // values are still written.
            bool history = view?.StartedAt != null;
            list.Note.text = view == null ? "" : history ? ""
                : "Trends start when you enter this project on the ground.";
            Show(list.Note, list.Note.text != "");
            // Falls back to 0 when the series is absent, which makes SoilTrendColor use the
            // playable hex count instead.
            soilHexes = (int)(view?.Series.FirstOrDefault(s => s.Id == "soilHexes")?.Latest ?? 0);
            foreach (var (_, value, chart, id) in list.Rows)
            {
                var s = view?.Series.FirstOrDefault(s => s.Id == id);
                // For example, treeCoveragePercent 42.0 shows "42%". weedPressure 1234.56 shows
                // "1,235", while 99.44 shows "99.4"; separators follow TrendCulture.
                value.text = s?.Latest == null ? "–"
                    : id == "treeCoveragePercent" ? s.Latest.Value.ToString("0.#", TrendCulture) + "%"
                    : s.Latest.Value.ToString(id == "weedPressure" && s.Latest.Value >= 100 ? "#,##0" : "#,##0.#", TrendCulture);
                // StyleKeyword.Null removes the inline colour, so rows that get no soil colour use
                // the stylesheet colour.
                value.style.color = s?.Latest is double latest && SoilTrendColor(id, latest) is { } soilColor
                    ? soilColor : new StyleColor(StyleKeyword.Null);
                // Passing null leaves the chart without history when the view has no StartedAt.
                chart.Show(history ? view : null);
            }
        }

        // A 0..1 grade for the soil rows, per hex; null for other rows or with no hexes.
        public static float? SoilGrade(string id, double value, int hexes)
            => hexes <= 0 ? null
                : id == "soilQuality" ? Mathf.Clamp01((float)(value / (4d * hexes)))
                : id == "weedPressure" ? Mathf.Clamp01((float)((0.5 - value / hexes)
                    / (0.5 - 0.15)))
                : null;
        // Blends from the low colour through the mid colour to the high one.
        public static Color SoilColor(float grade) => grade < .5f
            ? Color.Lerp(SoilLow, SoilMid, grade * 2f)
            : Color.Lerp(SoilMid, SoilHigh, (grade - .5f) * 2f);

        /// <summary>
        /// soilQuality prefers the server's hex count and weedPressure always uses PlayableHexes;
        /// with 0 hexes there is no colour. Example: 90 quality over 30 hexes gives 90/120 = 0.75,
        /// between the mid and high colours. Weed pressure of 9 over 30 hexes is 0.3 a hex, giving
        /// (0.5 − 0.3)/0.35 ≈ 0.57.
        /// </summary>
        Color? SoilTrendColor(string id, double value) => SoilGrade(id, value,
            id == "soilQuality" && soilHexes > 0 ? soilHexes : PlayableHexes()) is { } grade
                ? SoilColor(grade) : null;

        /// <summary>
        /// Returns 0 when there is no site.
        /// </summary>
        int PlayableHexes() => controller.Site?.PlayableCount(Tutorial.FieldOpen(controller.Site, controller.ConfirmedWorld)) ?? 0;

        /// <summary>
        /// A row counts only when its chart has data and the row is attached to a panel and
        /// displayed.
        /// </summary>
        public int TrendRowsShown => trendLists.Sum(list => list.Rows.Count(r => r.Item3.HasData && r.Item1.panel != null && Displayed(r.Item1)));
        public IReadOnlyList<(string id, string value, bool hasData)> TrendRowsForTest
            => trendLists.SelectMany(list => list.Rows)
                .Where(r => r.Item1.panel != null && Displayed(r.Item1))
                .Select(r => (r.Item4, r.Item2.text, r.Item3.HasData)).ToList();
        /// <summary>
        /// Incremented only in FetchTrends' catch block.
        /// </summary>
        public int TrendFailures { get; private set; }
        // Test hook: opens or closes the More Stats block.
        public void SetMoreStatsForTest(bool open) { moreStatsOpen = open; dirty = true; }

        // ------------------------------------------------------------ Tutorials

        // The open Tutorials dialog or page, or null when neither is open.
        public VisualElement TutorialsForTest => tutorialsDialog?.Box
            ?? (PageName == "tutorials" ? pages[pages.Count - 1].Root : null);

        /// <summary>
        /// Null when no welcome dialog is open.
        /// </summary>
        public VisualElement WelcomeForTest => welcomeDialog?.Box;

        // Opens the tutorials list when the feature is on for this player.
        public void OpenTutorialsFromOutside()
        {
            // The gate is checked here as well as in StartTutorial, so the list never opens while
            // the feature is off.
            if (!TutorialGate.Open)
            {
                Debug.Log("Tutorials: off for this player (the world server does not turn them on); the list stays closed.");
                return;
            }
            OpenTutorials();
        }

        // Starts a tutorial by id through the normal start path.
        public void StartTutorialFromOutside(string id)
        {
            var tut = TutorialCatalog.Find(id);
            // Unknown or unavailable ids only log a warning.
            if (tut != null && tut.Available) { StartTutorial(tut); return; }
            Debug.LogWarning($"Tutorials: {id} is unknown or not available; nothing starts.");
        }

        public void OpenTutorialsForTest() => OpenTutorials();

        public void OpenWelcomeForTest()
        {
            // The guard stops a second welcome dialog from stacking on the first.
            if (welcomeDialog == null) OpenWelcome();
        }

        void OpenTutorials()
        {
            // Touch shells always take the page path. On desktop, an already open dialog is left
            // as it is.
            if (touchActive) { OpenTutorialsPage(); return; }
            if (tutorialsDialog != null) return;

            var box = Box(null, "help-dialog", "glass", "tutorials-dialog");

            // OnClose clears the field, which lets the list open again later.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", OnClose = () => tutorialsDialog = null };
            tutorialsDialog = dialog;
            dialog.Focus = DialogHeader(box, dialog, "TUTORIALS", "Learn by playing");

            var body = DialogBody(box);
            var list = Box(body, "tutorial-list");
            foreach (var tutorial in TutorialCatalog.All)
            {
                var row = Box(list, "tutorial-row");
                row.name = "tutorial-" + tutorial.Id;
                var type = Box(row, "tutorial-words");
                Text(type, tutorial.Title, "tutorial-title", "w7");
                Text(type, tutorial.Line, "dialog-text", "tutorial-line");
                Text(type, StateLabel(tutorial), "tutorial-state", "w7");
                // Unavailable tutorials are still listed with their state label, but get no start
                // button.
                if (tutorial.Available)
                {
                    var start = (VisualElement)Btn(row, ActionLabel(tutorial),
                        () => StartTutorial(tutorial), "clear-dialog-button", "tutorial-start", "tutorial-travel");
                    start.name = "tutorial-start-" + tutorial.Id;
                    start.tooltip = Tips.TutorialStart(tutorial.Title);
                }
            }
            Text(body, "We save your progress. Leave a tutorial any time with the globe button. Restart is on Aunty's card.",
                "dialog-text", "tutorial-note");

            // The dialog opens in the Planet surface scope.
            OpenDialog(dialog, SurfaceScope.Planet);
        }

        // Touch shells show the list as a page instead of a dialog.
        void OpenTutorialsPage()
        {
            // Prevents pushing a second tutorials page.
            if (PageName == "tutorials") return;
            var page = NewPage("tutorials", "Tutorials", "Back", null);
            foreach (var tutorial in TutorialCatalog.All)
            {
                var subtitle = StateLabel(tutorial) + " · " + tutorial.Line;
                // The row callback checks Available again, on top of disabling unavailable rows.
                var row = PageRow(page.Column, "tutorial-" + tutorial.Id, null,
                    tutorial.Title, subtitle,
                    () => { if (tutorial.Available) StartTutorial(tutorial); });
                if (tutorial.Available) row.AddToClassList("tutorial-travel");
                else row.SetEnabled(false);
            }
            OpenPage(page);
        }

        static string StateLabel(TutorialInfo tutorial)
        {
            // Unavailable tutorials show their Later text, or "Coming later" when it is null.
            if (!tutorial.Available) return tutorial.Later ?? "Coming later";
            switch (TutorialProgress.State(tutorial.Id))
            {
                case TutorialState.Done: return "Done ✓";
                case TutorialState.InProgress:
                    // A positive step shows "In progress (step 2 of 5)"; a step of 0 or less shows
                    // plain "In progress".
                    return TutorialProgress.Step(tutorial.Id) is var step and > 0
                        ? $"In progress (step {step} of {tutorial.Steps})" : "In progress";
                default: return "New";
            }
        }

        static string ActionLabel(TutorialInfo tutorial)
        {
            // The button label follows the same progress states as StateLabel.
            switch (TutorialProgress.State(tutorial.Id))
            {
                case TutorialState.Done: return "Return";
                case TutorialState.InProgress: return "Continue";
                default: return "Start";
            }
        }

        void StartTutorial(TutorialInfo tutorial)
        {
            if (!TutorialGate.Open)
            {
                Debug.Log($"Tutorials: off for this player; {tutorial.Id} does not start.");
                return;
            }
            // Open tutorial surfaces close before the site check, so they close even when travel
            // then fails.
            if (tutorialsDialog != null) CloseDialog(tutorialsDialog);
            if (welcomeDialog != null) CloseDialog(welcomeDialog);
            if (PageName == "tutorials") ClosePage(pages[pages.Count - 1]);
            var travel = bootstrap.Director;
            // Starting fails with a visible problem report when there is no director or the site
            // is not playable.
            if (travel == null || !travel.IsPlayable(tutorial.SiteId))
            {
                controller.ReportProblem($"We couldn't start the tutorial. This build has no playable site \"{tutorial.SiteId}\".");
                return;
            }
            var state = TutorialProgress.State(tutorial.Id);
            Debug.Log($"Tutorials: {(state == TutorialState.New ? "starting" : "resuming")} {tutorial.Id} at {tutorial.SiteId} ({state} on this device).");
            // When already standing on the tutorial's site, only the surfaces close and the site
            // is not entered again.
            if (travel.Current == TravelMode.Site && bootstrap.siteId == tutorial.SiteId) return;
            travel.Enter(tutorial.SiteId);
        }
        void TickWelcome()
        {
            // Once welcomeDecided is set, nothing here runs again for the session.
            if (welcomeDecided || SiteMode) return;
            // Automated runs skip the welcome unless one of these launch flags asks for it.
            if (Automated && !LaunchArguments.Has("-welcomeWindow")
                && !LaunchArguments.Has("-tutorialsTest")
                && !LaunchArguments.Has("-tutorialConnectTest")) { welcomeDecided = true; return; }
            // Wait for the server's feature answer.
            if (!Torlavex.Net.ServerFeatures.Answered) return;
            var travel = bootstrap.Director;
            // Any time the player is not settled on the planet, welcomeAt resets, so the
            // 1.5-second delay starts over.
            if (travel == null || travel.Current != TravelMode.Globe || travel.Traveling
                || travel.Cover.Active) { welcomeAt = -1f; return; }
            // The first settled tick schedules the decision 1.5 seconds ahead.
            if (welcomeAt < 0f) { welcomeAt = Time.unscaledTime + 1.5f; return; }
            // Other open UI only postpones the check; it does not reset the timer.
            if (Time.unscaledTime < welcomeAt || DialogOpen || PageOpen || UpdateNoticeVisible
                || travel.ProblemShown != null || !Surfaces.Active(SurfaceScope.Planet)) return;
            // The decision is final even when the welcome is not wanted, so it will not show later
            // in the session.
            welcomeDecided = true;
            if (TutorialWelcome.Wanted) OpenWelcome();
        }
    }
}
