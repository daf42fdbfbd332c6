/*
 * Adds Data-station chart hooks, a developer growth-freeze switch, the raze confirmation with its
 * info pop-up, the stoppable action queue and the progress rings on verb buttons and seed cards.
 * The freeze switch sends a dev action, then holds the asked value until the world reports the
 * same state or ten seconds pass. Rings live in the loops map keyed by their host element.
 * RefreshProgressLoops feeds each ring from Streak, which sums per-job counts under a string key
 * until no matching job runs. Setting dirty asks for a repaint, and TickProgressLoops animates
 * every ring each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.Presentation;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, Torlavex.Play.IFieldProjector
    {
        /// <summary>
        /// Opens the seed bank and points it at one stat's chart. The switch maps the stat to a tab
        /// and a view: "weeds" gives tab "soil" and view "weeds". Any unlisted stat, such as
        /// "goats", falls to the animals tab and uses the stat itself as the view name.
        /// </summary>
        public void OpenGraphs(string stat)
        {
            OpenSeedBank();
            (string tab, string view) = stat switch
            {
                "trees" => ("trees", "total"),
                "coverage" => ("coverage", "coverage"),
                "fences" => ("animals", "fences"),
                "soil" => ("soil", "quality"),
                "weeds" => ("soil", "weeds"),
                "plantedSpecies" => ("trees", "species"),
                "overview" => ("overview", "status"),
                "grasses" => ("grasses", "status"),
                "flowers" => ("flowers", "species"),
                "seeds" => ("seeds", "total"),
                _ => ("animals", stat),
            };
            sbTabId = tab;
            // The view is stored against its tab in the per-tab map, replacing whatever view that
            // tab held before.
            sbViewOfTab[sbTabId] = view;
            // Emptying the hidden set means the newly chosen chart starts with every series drawn.
            sbHiddenSeries.Clear();
            sbHiddenFresh = true;
            sbStation = "data";
            // Both refreshes run only after the tab, view, hidden set and station are all set, so
            // they draw the chosen chart.
            RefreshSeedBank();
            RefreshGraphs();
        }

        public HistoryChart GraphChartForTest => sbChart;

        /// <summary>
        /// Indexes the second panel directly, so at least two panels must exist.
        /// </summary>
        public HistoryChart SecondGraphChartForTest => sbPanels[1].Chart;

        public bool GraphsLoading => sbGraphLoading;

        public void SetGraphRangeForTest(HistoryCache.Range range) => SelectRange(range);

        public RangeBrush GraphBrushForTest => sbBrush;

        public HistoryChart GraphBrushChartForTest => sbBrushChart;

        public double GraphBrushUpdateMsForTest => sbBrushUpdateMs;

        // Everything the Data view shows in one glance, for the 444 check: which window it asked for,
        // whether it has settled, which revision, which card, which status line, which cache keys.
        public string GraphStateForTest =>
            $"window {sbWindow?.Key ?? "preset " + sbRange}, loading {sbGraphLoading}, " +
            $"revision {sbGraphRevision}, shown {sbShownView?.Key ?? "none"}, " +
            $"status \"{sbGraphStatus?.text}\", cached {history.KeysForTest}";

        /// <summary>
        /// This is null when no custom window is set; GraphStateForTest then reports the preset
        /// range instead.
        /// </summary>
        public HistoryCache.Window? GraphWindowForTest => sbWindow;

        // 444: run one whole-run chart read against the connected world the way opening the Data
        // station's Project view does.
        public Task StartProjectHistoryForTest() => StartHistory(controller.Session, "project");

        // 444: the Data station's menus are real pickers: a trigger labelled with the chosen title and a
        // popup of the real options. A test script never opens a popup to click a row, so choosing for a
        // test sets the same state the row's click would: the type trigger's value and the period name.
        public void ChooseGraphTypeForTest(string id)
        {
            // Looks the type up by id but writes its label to the trigger. An unknown id only logs
            // an error and leaves the trigger unchanged.
            GraphTab tab = GraphTabs().FirstOrDefault(t => t.Id == id);
            if (tab == null) Debug.LogError($"Data station: no type {id}.");
            else sbGraphType.value = tab.Label;
        }

        public void ChooseGraphPeriodForTest(string range)
        {
            // The parse ignores case. A name that parses is shown through its display label;
            // anything else logs an error and leaves the period unchanged.
            if (Enum.TryParse(range, ignoreCase: true, out HistoryCache.Range period))
                sbGraphPeriod.value = RangeLabel(period);
            else Debug.LogError($"Data station: no period {range}.");
        }

        public string GraphTypeForTest => sbTabId;

        /// <summary>
        /// This is null until the period picker has been built.
        /// </summary>
        public string GraphPeriodForTest => sbGraphPeriod?.value;

        // 444: a named chart control (live and compare card, period and type menus) plus one stat tile's
        // shown value, so the checked report can prove a connected project shows what the server reports.
        public VisualElement GraphControlForTest(string name) => sbGraphCard?.Q(name);

        /// <summary>
        /// Finds the tile named "graph-tile-" plus the id, then the label with the value class
        /// inside it. A missing card, tile or label anywhere along the chain gives null.
        /// </summary>
        public string GraphTileTextForTest(string id) =>
            sbGraphCard?.Q("graph-tile-" + id)?.Q<Label>(className: "gr-tile-value")?.text;

        public VisualElement GraphCardForTest => sbGraphCard;

        /// <summary>
        /// Gives an empty string rather than null when the summary label is absent.
        /// </summary>
        public string GraphSummaryForTest => sbGraphSummary?.text ?? "";

        public HistoryCache.View GraphViewForTest => sbShownView;

        public string GraphTileChangeForTest(string id) =>
            sbGraphCard?.Q("graph-tile-" + id)?.Q<Label>(className: "gr-tile-change")?.text;

        public IReadOnlyList<string> GraphTypeIdsForTest => GraphTabs().Select(t => t.Id).ToList();

        /// <summary>
        /// An unknown type id gives an empty list, not null.
        /// </summary>
        public IReadOnlyList<string> GraphViewIdsForTest(string type) =>
            GraphTabs().FirstOrDefault(t => t.Id == type)?.Views.Select(v => v.Id).ToList() ?? new List<string>();

        /// <summary>
        /// A panel counts as shown unless it carries the "hidden" class.
        /// </summary>
        public int GraphPanelCountForTest =>
            sbPanels.Count(p => !p.Panel.ClassListContains("hidden"));

        public IReadOnlyDictionary<string, SeriesStyle> GraphStylesForTest(int panel) =>
            sbLineStyles[panel];

        // 444: a live series' stored style (colour and dash) read back through its legend swatch, so the
        // checked build can prove the report's recolour actually paints the series the server regenerates.
        public SeriesStyle? GraphSwatchForTest(int panel, string id) =>
            sbPanels[panel].Legend.Q("graph-swatch-" + id) is { } swatch ? GraphStyles.SwatchStyle(swatch) : null;

        // 444: whether the report hides a series, so the checked build can prove a status-controls change
        // clears a hidden re-injected status line's EYE off instead of just omitting it from the sum.
        public bool GraphSeriesHiddenForTest(string id) => sbHiddenSeries.Contains(id);

        // 444: whether a series id names a GrowthStatus day (the '<tree-type>:<growth-status>' shape the
        // status-controls change re-injects), so the checked build can find one to read back without
        // depending on which growth season a board happens to reach.
        public bool GraphStatusSeriesForTest(string id)
        {
            // Only the first colon splits the id. For "pine:x", the text "x" must be in Statuses.
            // An id with no colon, or one that starts with a colon, returns false.
            var split = id.IndexOf(':');
            return split > 0 && Statuses.Contains(id.Substring(split + 1));
        }

        /// <summary>
        /// Frozen only when the world's "growthFrozen" entry is a JSON object. A missing entry,
        /// null or a plain boolean all read as not frozen.
        /// </summary>
        public bool GrowthFrozen => controller.World?["growthFrozen"] is JObject;

        public Toggle FreezeGrowthToggleForTest => freezeGrowth;

        public Label GrowthFrozenBadgeForTest => growthFrozenBadge;

        public bool GrowthFrozenBadgeShown => growthFrozenBadge != null && !growthFrozenBadge.ClassListContains("hidden");

        private void AddFreezeGrowth(VisualElement list)
        {
            // "Compare" is the timing instruments' heading ("Timings" on a fresh world); the freeze row
            // reads as one of them. Built dev-only like the rest of the addition.
            PullOutHeading(list, "Compare");
            // The toggle's parent is its whole row; later code sets the tooltip and enabled state
            // on that row, not on the toggle.
            freezeGrowth = Check(list, "Freeze growth", false, FreezeGrowthChanged,
                "dev-toggle-row", "dev-label");
            freezeGrowth.AddToClassList("freeze-growth");
            freezeGrowth.parent.tooltip = "Freeze growth: no plant grows · compare with the video · this world · off by default";
            freezeGrowthNote = Text(list, "", "goats-herd", "mono", "freeze-growth-note");
        }

        private void FreezeGrowthChanged(bool on)
        {
            // Refuses the change when any unavailable reason exists, or when the world is already
            // in the asked state. In both cases the switch is put back without notify so this
            // handler does not run again, showing the held value if one is waiting, else the
            // world's state.
            if (FreezeUnavailableReason(controller.DeveloperToolsEnabled, controller.Session?.Connected == true) != null ||
                GrowthFrozen == on)
            {
                // The switch says what the world is (or will be once the held answer lands) — never a
                // mode the session cannot set, whichever way the change came in.
                freezeGrowth.SetValueWithoutNotify(freezeGrowthWanted ?? GrowthFrozen);
                return;
            }
            // The asked value and its time are held here so TickGrowthFreeze can show them until
            // the server agrees or the wait runs out.
            freezeGrowthWanted = on;
            freezeGrowthWantedAt = Time.unscaledTime;
            // The request only asks the server; GrowthFrozen changes when the world data next
            // reports it.
            controller.DevAction(new JObject { ["type"] = "debug.growth.freeze", ["frozen"] = on });
        }

        // The same paper-chip look the station's own lock wears whatever shows behind it: state, not
        // chrome, so it stays paper on a paper desk and graphite on the hex.
        private void BuildGrowthFrozenBadge()
        {
            // The badge starts hidden in the overlay layer and ignores picking, so clicks pass
            // through to whatever lies under it.
            growthFrozenBadge = Text(overlayLayer, "Growth frozen · Dev ▸ Lorlezo shots",
                "growth-frozen-badge", "hidden");
            growthFrozenBadge.pickingMode = PickingMode.Ignore;
        }

        // The server's answer is the truth, and it lands whenever the next heartbeat does: show the
        // held switch until it agrees, or until it never will.
        private void TickGrowthFreeze()
        {
            // The frozen state is read before the null check, so the check only guards the
            // switch's own widgets.
            bool frozen = GrowthFrozen;
            if (freezeGrowth == null) return;
            // Drops the held value once the world matches it, or after ten seconds of unscaled
            // time. A value asked at 100 s still shows at 109 s and is dropped on the first tick
            // past 110 s.
            if (freezeGrowthWanted is bool wanted && (wanted == frozen || Time.unscaledTime - freezeGrowthWantedAt > 10f))
                freezeGrowthWanted = null;
            bool on = freezeGrowthWanted ?? frozen;
            // Writes without notify so syncing to the world never sends another freeze request.
            if (freezeGrowth.value != on) freezeGrowth.SetValueWithoutNotify(on);
            var reason = FreezeUnavailableReason(controller.DeveloperToolsEnabled,
                controller.Session?.Connected == true);
            // The row is enabled only when no reason blocks it; the comparison avoids calling
            // SetEnabled on every tick.
            if (freezeGrowth.parent.enabledSelf != (reason == null)) freezeGrowth.parent.SetEnabled(reason == null);
            // The note picks the first that applies: the blocking reason, then a pending request,
            // then the frozen or growing description.
            string note = reason ?? (freezeGrowthWanted != null ? "Waiting for the server…"
                : frozen ? "Frozen: no plant grows. The start map keeps its stages."
                    : "Off: plants grow (one stage a minute).");
            if (freezeGrowthNote.text != note) freezeGrowthNote.text = note;
        }

        /// <summary>
        /// A missing hook counts as false.
        /// </summary>
        private static bool HexDetailCoversField => FieldHooks.HexDetailCoversField?.Invoke() == true;

        private void BuildJobs(VisualElement dock)
        {
            // The raze confirmation is built once, hidden, inside the given dock.
            razeConfirm = Box(dock, "raze-confirm", "glass", "hidden");
            razeConfirm.name = "raze-confirm";
            razeConfirmTitle = Text(razeConfirm, "", "raze-confirm-title", "w7");
            razeConfirmRazed = new Marquee("raze-confirm-line");
            razeConfirmRazed.AddToClassList("pickable");
            razeConfirm.Add(razeConfirmRazed);
            var actions = Box(razeConfirm, "raze-confirm-actions");
            // Each answer names its key inside it: the top-left Escape badge belongs to the
            // station's own Close, so the confirmation rides inside its answers rather than
            // floating a second key badge into that corner.
            (_, razeCancelText, razeCancelKey) = AddRazeChoice(actions, RazeCancelLabel, "raze-cancel",
                () => controller.CancelRazeConfirmation(), "raze-cancel", "Cancel (Esc): keep everything, and the selection");
            (razeOk, _, razeOkKey) = AddRazeChoice(actions, RazeYesLabel, "raze-yes",
                () => controller.ConfirmRazeYes(),
                "raze-ok", "Yes, Raze (R, Enter)");
            (razeEverything, _, razeEverythingKey) = AddRazeChoice(actions, RazeEverythingLabel, "raze-everything",
                () => controller.ConfirmRazeJob(true),
                "raze-all",
                "Everything (V): clear plants, grass, fertilizer, mapped plants, posts · buildings stay");
            // The info button is added after the answers, so it comes last among the
            // confirmation's children.
            razeConfirmInfo = RazeInfoButton(razeConfirm, "text", 16, "raze-confirm-info");
        }

        // An "i" button that opens the raze info pop-up, its icon stroked with the given ink token.
        private Button RazeInfoButton(VisualElement question, string ink, int size, string className)
        {
            // The selection feedback is raised before the pop-up opens.
            var info = Btn(question, "", () => { Feedback.Raise(Feedback.Kind.Selection); OpenRazeInfo(); },
                "raze-info", className);
            info.name = "raze-info"; info.tooltip = "Why these plants: the raze filter and Everything";
            var icon = VectorIcon.Info(size); icon.StrokeToken = ink; icon.pickingMode = PickingMode.Ignore;
            info.Add(icon);
            return info;
        }

        private void OpenRazeInfo()
        {
            // Without a raze confirmation in the view model there is nothing to explain, so no
            // pop-up opens.
            RazeConfirmationView view = ViewModel().RazeConfirmation;
            if (view == null) return;
            // The box is built without a parent; OpenDialog is what places it.
            var box = Box(null, "plant-info-dialog", "raze-info-dialog");
            box.name = "raze-info-dialog";
            // No close button to aim at, so a press outside the box closes the pop-up.
            var dialog = new Dialog { Box = box, Backdrop = "backdrop-help", CloseOutside = true };
            // The header doubles as the dialog's focus target.
            dialog.Focus = DialogHeader(box, dialog, null, "Raze");
            var body = DialogBody(box);
            foreach (string line in view.InfoLines)
                Text(body, line, "plant-info-note", "raze-info-line");
            // If the world the question names was decided away, close rather than point at apples.
            dialog.Tick = () => { if (controller.PendingRaze == null) CloseDialog(dialog); };
            // The confirmation covers the whole zone, so the pop-up opens over the station.
            OpenDialog(dialog, Here);
        }

        private void BuildJobBars()
        {
            // Inserting at index 0 puts the bar layer first among root's children, so it draws
            // beneath the rest. Picking is ignored so it never blocks clicks.
            jobBarLayer = new VisualElement { name = "job-bars", pickingMode = PickingMode.Ignore };
            jobBarLayer.AddToClassList("job-bars");
            root.Insert(0, jobBarLayer);
            jobQueue = Box(overlayLayer, "job-queue", "glass", "hidden");
            jobQueue.name = "job-queue";
            jobQueueTitle = Text(jobQueue, "Actions", "job-queue-title", "w7");
            jobQueueRows = Box(jobQueue, "job-queue-rows");
            // Desktop sits in the mission instrument; a touch screen floats the card over the field.
            // Built flat in the same parent, floating styles in place: PlaceJobQueue moves between
            // the two with no DOM reshuffle. The button stops everything that is running.
            jobQueueStopAll = Btn(jobQueue, "Stop all", () => controller.CancelAllJobs(),
                "fence-mode", "job-queue-stop-all");
            jobQueueStopAll.name = "job-queue-stop-all";
            jobQueueStopAll.tooltip = "Stop all actions";
            // The first placement follows the current layout; PlaceJobQueue moves the card later
            // when the layout changes.
            PlaceJobQueue(InterfaceLayout.Touch);
        }

        // Desktop drops the queue in the mission instrument, right after the mission card.
        // Touch floats it over the field in the overlay layer.
        private void PlaceJobQueue(bool touch)
        {
            // Does nothing until both the queue and a placed mission card exist.
            if (jobQueue == null || missionCard?.parent == null) return;
            var instrument = missionCard.parent;
            if (touch && jobQueue.parent != overlayLayer) overlayLayer.Add(jobQueue);
            else if (!touch && jobQueue.parent != instrument) instrument.Insert(instrument.IndexOf(missionCard) + 1, jobQueue);
            // The float class is toggled to match, so the styles follow whichever parent now holds
            // the queue.
            jobQueue.EnableInClassList("job-queue-float", touch);
        }

        // A waiting job shows its total; a running one shows done over total.
        public static string JobQueueText(JobQueueView job) =>
            job.Waiting ? $"{job.Label} {job.Total} · waiting" : $"{job.Label} {job.Done}/{job.Total}";

        // While the select-then-act card shows on desktop, its row carries the rings, so the list
        // is told to leave its own off.
        private void RefreshJobQueue(SiteViewModel view)
        {
            // The shown set is emptied first, so only jobs listed by this refresh remain in it.
            JobQueueShown.Clear();
            // Matches the condition RefreshProgressLoops uses, so the list's rings and the card's
            // rings never show at once.
            bool cardRing = (view.SelectThenAct?.Active ?? false) && SiteMode && !touchActive;
            RefreshJobList(view, !cardRing);
        }

        // A tap on a ring: a long stack arms a confirming cancel first; a short one, or an armed
        // ring, stops at once. A host without a ring stops directly.
        private void StopOrArm(VisualElement host, Torlavex.Play.Verb verb, int slot, Action stop)
        {
            // A host with no ring stops at once.
            if (!loops.TryGetValue(host, out var ring)) { stop(); return; }
            // With no progress reported, the counts default to zero, leaving nothing remaining, so
            // the job stops at once.
            var (done, total) = controller.JobProgressOf(verb, slot) ?? (0, 0);
            int remaining = total - done;
            // With 3 of 20 done, 17 remain. The first tap arms the ring with 17, and a second tap,
            // now armed, stops. With 10 or fewer remaining, the first tap stops.
            if (remaining > 10 && !ring.Armed)
            {
                ring.Arm(remaining);
                dirty = true; // repaint the count card for free
            }
            else stop();
        }

        private ProgressLoop LoopOn(VisualElement host, float cornerRadius, Color color, Action cancel)
        {
            // An existing ring is reused only while it is still a child of its host. If the host
            // has dropped it, a new ring replaces the map entry.
            if (loops.TryGetValue(host, out var loop) && loop.parent == host) return loop;
            loop = new ProgressLoop(cornerRadius, color, cancel);
            // When a ring ends, dirty is set so the next refresh redraws.
            loop.Ended += () => dirty = true;
            host.Add(loop);
            loops[host] = loop;
            UiFonts.Apply(loop);
            return loop;
        }

        public ProgressLoop LoopOf(Torlavex.Play.Verb verb)
        {
            Button button = VerbButton(verb);
            // Gives null when the verb has no button or the button has never had a ring.
            return button != null && loops.TryGetValue(button, out var loop) ? loop : null;
        }

        /// <summary>
        /// An index at or past the card count gives null instead of throwing.
        /// </summary>
        public ProgressLoop LoopOfPouch(int index) =>
            index < pouchCards.Count && loops.TryGetValue(pouchCards[index].Item1, out var loop) ? loop : null;

        // Whether a job of one of these kinds was cancelled in the last two seconds.
        private bool RecentlyCancelled(IEnumerable<JobVerb> verbs)
        {
            // Uses the server clock, matching the job cancel times. A job cancelled at 5000 ms
            // counts at 6500 ms but not at 7000 ms.
            long now = controller.ServerNowMs;
            var set = new HashSet<JobVerb>(verbs);
            return controller.Jobs.Handles.Any(h =>
                set.Contains(h.Verb) && h.CancelledAtMs is long cancelledAt && now - cancelledAt < 2000L);
        }

        private void RefreshProgressLoops(SiteViewModel view)
        {
            // Nothing to draw before the controller has a job list.
            if (controller?.Jobs == null) return;
            bool cardRing = (view.SelectThenAct?.Active ?? false) && SiteMode && !touchActive;
            foreach (var (verb, jobs) in LoopVerbs)
            {
                Button button = VerbButton(verb);
                if (button == null) continue;
                var set = new HashSet<JobVerb>(jobs);
                // The streak key is the verb's name, so all job kinds grouped under one verb share
                // one running sum.
                var (running, done, total) = Streak(verb.ToString(), handle => set.Contains(handle.Verb));
                // The button ring is active only while the select-then-act card shows and a
                // matching job runs; the non-short-circuit & just combines both flags.
                bool active = cardRing & running;
                // A button that is idle and has never had a ring gets none created; only a stray
                // Fence or Fertilize count is hidden.
                if (!active && !loops.ContainsKey(button))
                {
                    HideIdleCount(button, verb);
                    continue;
                }
                // The ring takes the colour of the first job kind. Its cancel goes through
                // StopOrArm with slot -1 and stops every kind in the group.
                ProgressLoop loop = LoopOn(button, 12f, JobColour(jobs[0]),
                    () => StopOrArm(button, verb, -1, () => { foreach (var job in jobs) controller.CancelJobs(job); }));
                // The recently-cancelled flag is passed only when the ring is not active.
                loop.Set(active, done, total, !active && RecentlyCancelled(jobs));
                // Collect uses its own count label instead of one created on the button.
                Label count = verb == Torlavex.Play.Verb.Collect ? collectCount : ProgressCount(button);
                if (count != null && (active || loop.Visible))
                {
                    // Reads the ring's own Done and Total, so the text matches the ring, such as
                    // "3/12" after Count formats both numbers.
                    string text = SiteRules.Count(loop.Done) + "/" + SiteRules.Count(loop.Total);
                    if (count.text != text) count.text = text;
                    Show(count, true);
                    // The verb's desk effect is hidden while the count shows.
                    if (deskEffects.TryGetValue(verb, out var effect)) Show(effect.Root, false);
                    continue;
                }
                // Fence and Fertilize have their count hidden inside HideIdleCount. Other verbs
                // hide it here, except Collect, whose label is left alone.
                if (!HideIdleCount(button, verb) && count != null && verb != Torlavex.Play.Verb.Collect)
                    Show(count, false);
            }

            // Stops at whichever is shorter, the built cards or the view's pouch.
            for (int slot = 0; slot < pouchCards.Count && slot < view.Pouch.Count; slot++)
            {
                string species = view.Pouch[slot].Species;
                Button card = pouchCards[slot].Item1;
                // Empty pouch slots have no species and never get a ring.
                if (species == null) continue;
                // The key "plant:" plus the species keeps each card's streak apart from the Plant
                // verb button's streak and from other species.
                var (running, done, total) = PlantStreak("plant:" + species, species, view.Pouch[slot].Seeds);
                if (!running && !loops.ContainsKey(card)) continue;
                // A loop-local copy, so each cancel closure captures its own slot rather than the
                // shared loop variable.
                int cardSlot = slot;
                // The card's cancel stops every Plant job, not only this species.
                LoopOn(card, 13f, ActionPalette.Of(JobVerb.Plant),
                        () => StopOrArm(card, Torlavex.Play.Verb.Plant, cardSlot, () => controller.CancelJobs(JobVerb.Plant)))
                    .Set(running, done, total, !running && RecentlyCancelled(new[] { JobVerb.Plant }));
            }
        }

        private (bool Running, int Done, int Total) PlantStreak(string key, string species, int seeds)
        {
            var (running, done, total) = Streak(key, handle => handle.Verb == JobVerb.Plant && handle.Plants(species));
            // A card with no seeds left never reports running, though its counts still come back.
            return (running && seeds > 0, done, total);
        }

        // Sums the shown progress of every matching job since the streak began; a streak ends, and
        // its counts are dropped, once none of its jobs is running.
        private (bool Running, int Done, int Total) Streak(string key, Func<JobHandle, bool> match)
        {
            // Counts are stored per streak key and, inside it, per job id; the map for a key is
            // created on first use.
            long now = controller.ServerNowMs;
            if (!streaks.TryGetValue(key, out var counts))
                streaks[key] = counts = new Dictionary<string, (int, int)>();
            bool running = false;
            foreach (JobHandle handle in controller.Jobs.Handles)
            {
                if (!match(handle)) continue;
                // A stalled job counts as complete at its shown total, both sides equal.
                if (handle.StalledAt(now))
                {
                    int shown = handle.ShownTotal(now);
                    counts[handle.Id] = (shown, shown);
                }
                else if (handle.RunningAt(now))
                {
                    running = true;
                    counts[handle.Id] = (handle.DoneAt(now), handle.ShownTotal(now));
                }
                else if (counts.ContainsKey(handle.Id))
                {
                    // A job that stopped after being counted is settled. A cancelled one collapses
                    // to what it finished, so 4 of 10 becomes 4/4; otherwise it is filled to its
                    // last total, 10/10.
                    counts[handle.Id] = handle.CancelledAtMs.HasValue
                        ? (handle.DoneAt(now), handle.DoneAt(now))
                        : (counts[handle.Id].Item2, counts[handle.Id].Item2);
                }
            }
            int done = 0, total = 0;
            // Sums every counted job. A job at 4/10 and a finished one at 10/10 give 14/20.
            foreach (var (_, (shownDone, shownTotal)) in counts)
            {
                done += shownDone;
                total += shownTotal;
            }
            // The sums are taken before clearing, so the last counts still show on this call; the
            // next streak starts from zero.
            if (!running) counts.Clear();
            return (running, done, total);
        }

        private bool HideIdleCount(VisualElement button, Torlavex.Play.Verb verb)
        {
            // Only Fence and Fertilize hide their idle count here; the false result tells the
            // caller to handle the other verbs.
            if (verb != Torlavex.Play.Verb.Fence && verb != Torlavex.Play.Verb.Fertilize) return false;
            var count = button.Q<Label>("verb-progress-count");
            if (count != null) Show(count, false);
            return true;
        }

        private Label ProgressCount(VisualElement button)
        {
            // The label is created once and named, so later calls find it instead of adding
            // another.
            var count = button.Q<Label>("verb-progress-count");
            if (count != null) return count;
            count = Text(button, "", "verb-count", "tabular");
            count.name = "verb-progress-count";
            UiFonts.Apply(count);
            return count;
        }

        private void TickProgressLoops()
        {
            // Unscaled time keeps the rings moving even when the game's time scale is changed or
            // zero.
            float dt = Time.unscaledDeltaTime;
            foreach (ProgressLoop loop in loops.Values) loop.Tick(dt);
        }
    }
}
