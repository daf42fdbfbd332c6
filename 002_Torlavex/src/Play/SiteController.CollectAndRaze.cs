/*
 * Runs the site's job lifecycle on the controller side. It reports refused planting entries, syncs
 * the developer compost speed, cancels jobs, and keeps the predicted overlay world repainted as
 * jobs tick each frame. Collect and raze requests are turned into cell lists ordered by distance
 * and handed to StartJob. A raze either waits in PendingRaze for the player's confirmation or, on
 * the shift-delete path, is decided at once. The collect filter is kept locally first and then
 * written to the account. The file also clears stored first-time hints and runs the orchid
 * decoration gesture's per-frame pointer handling, whose state lives in the orchidPress fields.
 */
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Torlavex.Play
{
    public sealed partial class SiteController : MonoBehaviour, ISiteSource, IHexPicker, IJobHost, IJobSource, ISelectionSource
    {
        // The orchid's working scale: the interface scale, never below the decor rescale floor.
        public float OrchidPixelsPerPoint => Mathf.Max(DecorHeightRescale,
            cameraController?.InterfaceScale?.Invoke() ?? 1f);

        /// <summary>
        /// Builds up to three texts from the job system's last refusal: a log diagnostic, a toolbar
        /// notice for unexpected refusals, and a player message. The player message is always
        /// reported at the end.
        /// </summary>
        void ReportAddEntryRefusal(JobHandle job, string species)
        {
            // A blank or whitespace reason becomes null so the later fallbacks ("no reason",
            // "no-reason") apply, and a real reason is trimmed.
            var problem = string.IsNullOrWhiteSpace(Jobs.LastReason) ? null : Jobs.LastReason.Trim();
            var reason = problem ?? "no reason";
            // The server's problem text is not trimmed, because it is shown to the player word for
            // word when present.
            var serverProblem = string.IsNullOrWhiteSpace(Jobs.LastProblem) ? null : Jobs.LastProblem;
            // Only unexpected refusals carry the walk diagnostic and a toolbar notice
            bool unexpected = IsUnexpectedJobRefusal(problem, serverProblem, false);
            // A null job prints as "unknown". Only the unexpected form appends WalkJobDiagnostic's
            // text.
            var diagnostic = unexpected
                ? $"SiteController: the game did not send a {species} entry for planting job {job?.Id ?? "unknown"}: {reason}. " +
                  WalkJobDiagnostic()
                : $"SiteController: the game did not send a {species} entry for planting job {job?.Id ?? "unknown"}: {reason}.";
            // The name the player chose the species by; falls back to the key, then to "seed"
            var shortName = Catalog?.Get(species)?.name ?? species ?? "seed";
            // The server's own wording wins. Without it, the message names the catalog name, the
            // key, or "seed", in that order.
            var message = serverProblem ?? $"Couldn't add {shortName} to planting. Try again.";
            if (unexpected)
            {
                // Each distinct reason is noticed once
                var noticeText = $"Could not add {shortName} to planting ({reason}).";
                // Passes both the shared refusal key and an id built from the trimmed problem. A
                // null problem gives the suffix "no-reason".
                EscalateJobRefusal(AddEntryRefusalNoticeKey, $"{AddEntryRefusalNoticeKey}:{problem ?? "no-reason"}",
                    noticeText, diagnostic);
            }
            else Debug.Log(diagnostic);
            // Runs on both branches, so an expected refusal still tells the player, just without a
            // toolbar notice.
            ReportProblem(message);
        }

        /// Clears open job-refusal notices on the toolbar buttons: a single notice by key,
        /// or all of them when no key is given.
        internal void ClearJobRefusalNotices(string key = null)
        {
            // With nothing open, FailureNotice is never touched.
            if (openJobRefusalNotices.Count == 0) return;
            if (key == null)
            {
                // The set is emptied only after the loop, because changing it while enumerating it
                // would throw.
                foreach (var k in openJobRefusalNotices) FailureNotice.Clear(k);
                openJobRefusalNotices.Clear();
            }
            else if (openJobRefusalNotices.Remove(key)) FailureNotice.Clear(key);
        }
        /// The response to a job the game did accept: the start refusal notice is cleared
        /// and the host UI learns about the start.
        internal void NotifyJobStarted(JobVerb verb, int targetCount)
        {
            // The start refusal is cleared before JobStarted is raised, so listeners never see a
            // stale refusal next to a running job.
            ClearJobRefusalNotices(StartRefusalNoticeKey);
            JobStarted?.Invoke(verb, targetCount);
        }
        /// Syncs the compost speed, then paces the jobs on a developer site only.
        public void PaceJobs()
        {
            // Runs on every call, ahead of the null and developer checks. SyncCompostSpeed checks
            // DeveloperToolsEnabled itself, and passing true sends through the predicting Submit.
            SyncCompostSpeed(World, true);
            if (Jobs == null || !DeveloperToolsEnabled) return;
            // Predictions refresh only when Pace answers true. Otherwise the overlay stays as it
            // is.
            if (Jobs.Pace(ActionSpeed.Speed(true))) RefreshJobPredictions();
        }

        /// The job-rate toggle's value, sent as a `compost.speed` message unless one is
        /// already pending or the value was refused.
        void SyncCompostSpeed(JObject world, bool predict)
        {
            // Needs developer tools, a "materials" object in the world, and a connected session
            // that is not busy with a datafile.
            if (!DeveloperToolsEnabled || world?["materials"] is not JObject || Session is not { Connected: true, DatafileBusy: false })
                return;
            // The toggle maps to exactly two speeds: 10 when Preference is on, 1 when it is off.
            long desired = ActionSpeed.Preference ? 10 : 1;
            // Skips when the world already runs at the desired speed, or when the server refused
            // that exact value. A refused 10 does not block sending 1.
            if (Materials.CompostSpeed(world) == desired
                || compostSpeedRefused == desired)
                return;
            // Only one compost.speed message may be pending at a time. A queued one with another
            // speed also blocks this send.
            if (Session.Pending.Any(pending => (string)pending["type"] == "compost.speed")) return;
            var message = new JObject { ["type"] = "compost.speed", ["speed"] = desired };
            // With predict true the message goes through the controller's Submit with a null
            // callback. Otherwise it goes straight to the session.
            if (predict) Submit(message, null, true);
            else Session.Submit(message);
        }

        public void CancelJobs(JobVerb verb)
        {
            // Nothing cancelled means no "cancel" tool event and no repaint.
            if (Jobs.CancelVerb(verb) == 0) return;
            ToolUsed?.Invoke("cancel");
            RefreshJobPredictions();
        }

        /// The per-job cancel: true when the job was running at the server's clock and has
        /// been cancelled. Finished, stopped and unknown ids answer false.
        public bool CancelJob(string id)
        {
            // The clock is read once so the running check uses a single instant.
            long now = ServerNowMs;
            var handle = Jobs.Find(id);
            // Missing handles and jobs not running at now are refused before any cancel attempt.
            if (handle == null || !handle.RunningAt(now)) return false;
            // Jobs.Cancel can still refuse a running job, and then nothing else happens.
            if (!Jobs.Cancel(id)) return false;
            ToolUsed?.Invoke("cancel");
            RefreshJobPredictions();
            return true;
        }

        /// Cancels every running job and answers how many were cancelled.
        public int CancelAllJobs()
        {
            // Unlike the other cancels, this one raises no ToolUsed event.
            int cancelled = Jobs.CancelAll();
            if (cancelled == 0) return 0;
            RefreshJobPredictions();
            return cancelled;
        }

        /// <summary>
        /// Works in three tiers: a full rebuild when the job list's version moved, an early return
        /// when nothing is due, and an incremental prediction otherwise.
        /// </summary>
        void RefreshJobPredictions()
        {
            // Nothing can be predicted without a confirmed world to start from.
            if (!PredictionsEnabled || overlay.Confirmed == null) return;
            // A job list that changed since the last rebuild is checked first
            if (jobs != null && jobs.Version != overlayJobsVersion)
            {
                // RebuildOverlay records the version, so the next call falls through to the
                // cheaper tiers.
                RebuildOverlay();
                ShowWorld();
                return;
            }
            // Example: predicted through 1000, next completion at 1500, now 1200, and both events
            // later than 1200. The check below returns with no repaint.
            long now = ServerNowMs;
            // Nothing completes and no walk or wear event is due: the same paint
            if (now < (jobs?.NextCompletionAfter(overlay.PredictedThrough) ?? long.MaxValue)
                && now < overlay.NextWalkEventAt && now < overlay.NextWearEventAt)
                return;
            // With no job list, NoItems stands in, so only walk and wear events can move the
            // overlay.
            var batches = jobs != null
                ? jobs.PredictedItems(overlay.Confirmed, now, overlay.PredictedThrough)
                : NoItems;
            // The comparisons here are strict the other way round. When now equals
            // NextWalkEventAt, the early return above fails and this one also fails, so
            // PredictJobItems runs even with no batches.
            if (batches.Count == 0 && overlay.NextWalkEventAt > now && overlay.NextWearEventAt > now)
            {
                // Only moves the prediction mark forward to now and paints nothing.
                overlay.PredictedUpTo(now);
                return;
            }
            // The batches and the due events are applied from the current prediction context, then
            // the world is repainted.
            overlay.PredictJobItems(batches, PredictionContext(), now);
            ShowWorld();
        }

        /// The time the prediction covers.
        public long JobsPredictedThroughMs => overlay?.PredictedThrough ?? long.MinValue;

        /// Whether the predicted shadow world is showing.
        public bool ShowsShadowWorld => overlay?.ShowsShadow ?? false;

        /// How many actions of a raze job's item earn credit, predicted on the current world.
        public int RazeXpActions(JobHandle handle, int index)
        {
            // Predicts from World, not overlay.Confirmed. A missing world, site or record gives 0.
            var jobWorld = World;
            if (jobWorld == null || Site == null || handle?.Record == null) return 0;
            var actions = JobSchedule.ItemActions(handle.Record, index, Site);
            return Prediction.RazeXpActions(jobWorld, actions, PredictionContext());
        }

        /// How many actions of a plant job's item earn credit.
        public int PlantXpActions(JobHandle handle, int index)
        {
            if (Site == null || handle?.Record == null) return 0;
            // The instance overload supplies the handle's walk flag and the job system's
            // completing species to the static rule.
            return PlantXpActions(handle.Record, handle.IsWalk, index,
                Jobs.CompletingSpecies, Catalog, Site);
        }

        /// <summary>
        /// Per-item plant credit predicted from a job record. Group jobs count the
        /// item's actions; a walk's one item counts once for its species (the
        /// completing species, else the first entry's).
        /// </summary>
        public static int PlantXpActions(JObject record, bool walk, int index,
            string beatSpecies, SpeciesCatalog catalog, SiteData site)
        {
            // A walk's single item yields 0 or 1, and index is ignored.
            if (walk)
            {
                // The completing species comes first, then the first entry's species. A record
                // with no entries gives null, and that counts 0.
                var species = beatSpecies ??
                    (record["entries"] as JArray)?.FirstOrDefault()?["species"]?.ToString();
                // When the catalog reports no depth, the result is 0. With a null catalog,
                // `!catalog?.HasDepth(...)` is null, so the comparison is false and the walk
                // counts 1.
                if (species == null || !catalog?.HasDepth(species) == true) return 0;
                return 1;
            }
            // Group jobs count the item's actions whose entry species gets a plantedV above zero.
            // A missing entry or species passes null to plantedV.
            // An action's credit value: 1 for a species the catalog credits where it is planted
            // (or any species with no catalog), 0 for none.
            int plantedV(string planted, SiteData at) =>
                planted == null ? 0 : catalog == null || catalog.HasDepth(planted, at.Region) ? 1 : 0;
            return JobSchedule.ItemActions(record, index, site)
                .Count(a => plantedV((a["entry"] as JObject)?["species"]?.ToString(), site) > 0);
        }

        private void RebuildOverlay()
        {
            // Rebuilds from the confirmed world plus the ids of pending messages, so predictions
            // include changes the server has not confirmed yet.
            overlay.Rebuild(overlay.Confirmed, PendingIds(), PredictionContext());
            // -1 stands for no job list. RefreshJobPredictions tests jobs for null before
            // comparing versions, so this value is never compared.
            overlayJobsVersion = jobs?.Version ?? -1;
        }

        void UpdateJobs()
        {
            // This overlay refresh runs every frame while predictions are enabled, whether or not
            // a job list exists.
            if (PredictionsEnabled)
            using (PerfMarkers.OverlayRebuild.Auto())
            {
                // While the shadow world shows, refreshes are throttled by nextShownRefresh.
                // Otherwise they run every frame.
                bool shadow = overlay.ShowsShadow;
                if (!shadow || Time.unscaledTime >= nextShownRefresh)
                {
                    // Waits only outside the shadow: either the overlay asks for it, or the next
                    // completion is under 300 ms of server time away. With no jobs, only ShowWaits
                    // counts.
                    bool waits = !shadow && (overlay.ShowWaits
                        || jobs != null && jobs.NextCompletionAfter(overlay.PredictedThrough) - ServerNowMs < 300);
                    // The pace factor handed to RefreshStale is 2 for the shadow, 4 while waiting,
                    // and 1 otherwise.
                    double overPace = shadow ? 2 : waits ? 4 : 1;
                    if (overlay.RefreshStale(overPace, waits)) ShowWorld();
                    // The shadow refreshes at most every 0.2 s
                    if (shadow) nextShownRefresh = Time.unscaledTime + 0.2f;
                }
            }
            // Even with no job list, predictions still refresh so walk and wear events advance.
            // Ticking and timber are skipped.
            if (jobs == null)
            {
                RefreshJobPredictions();
                return;
            }
            using (PerfMarkers.JobUpdate.Auto())
            {
                // The tick comes before the refresh so the prediction sees this frame's job
                // states.
                jobs.Tick(ServerNowMs);
                RefreshJobPredictions();
                UpdateTimber();
            }
        }

        /// The effective collect filter — the kept setting, or "non-invasive" while the
        /// tutorial hasn't unlocked the filters.
        public string CollectFilter
        {
            get
            {
                // Locked tutorial filters override the kept setting. A null Tutorial does not
                // match the pattern, so the kept value shows.
                if (Tutorial is { FiltersUnlocked: false }) return "non-invasive";
                return collectFilter;
            }

            // Writes the kept field, which the getter may hide while the tutorial locks the
            // filters.
            private set { collectFilter = value; }
        }

        /// <summary>
        /// Every value except "all" gets the invasive label, including null.
        /// </summary>
        public static string CollectFilterLabel(string filter) => filter == "all" ? "All" : "All except invasive";

        /// Starts a collect job over the cells whose plants have seeds under the collect filter,
        /// nearest the first such cell first.
        public void CollectCells(IEnumerable<SiteData.Cell> cells)
        {
            // Checked first, so an offline bank never scans cells.
            if (!BankAvailable)
            {
                ReportProblem(GameText.Problem("Server unavailable"));
                return;
            }
            int skipped = 0;
            var collectable = new List<SiteData.Cell>();
            // Null input is treated as empty, and null and duplicate cells are dropped, so each
            // cell is counted in skipped only once.
            foreach (var cell in (cells ?? Enumerable.Empty<SiteData.Cell>()).Where(c => c != null).Distinct())
            {
                // Plans with the effective filter, so during the tutorial invasive plants are
                // always held back.
                var plan = SiteRules.CollectByFilter(World, cell, CollectFilter, Catalog);
                skipped += plan.Skipped;
                // Only cells with at least one seed are collected. Skipped counts still add up
                // from cells that yield none.
                if (plan.Seeds >= 1) collectable.Add(cell);
            }
            if (collectable.Count == 0)
            {
                // Example: skipped 1 gives "Only 1 invasive plant has seeds here". Skipped 0 gives
                // the generic no-seeds problem.
                ReportProblem(skipped > 0
                    ? $"Only {Plural(skipped, "invasive plant has", "invasive plants have")} seeds here. Set the collect filter to All to collect them."
                    : GameText.Problem("no-seeds-to-collect"));
                return;
            }
            // The origin is the first collectable cell in input order, not the hover point as in a
            // raze.
            var origin = new Vector2(collectable[0].x, collectable[0].z);
            var order = ActionJobs.OrderByDistance(collectable, origin.x, origin.y)
                .Select(cell => cell.index).ToList();
            // The options carry the effective filter the cells were planned with, so the job skips
            // the same plants.
            StartJob(JobVerb.Collect, order, new JobOptions
            {
                CollectAll = CollectAll,
                CollectFilter = CollectFilter,
            }, false);
        }

        /// Keeps a new collect filter and saves it to the account when connected.
        public async void SetCollectFilter(string filter)
        {
            // Unknown values and the unchanged kept value are ignored. The comparison is against
            // the kept field, not the effective one.
            if (!SiteRules.CollectFilters.Contains(filter) || filter == collectFilter) return;
            // The local value and both events come before any network call, so the interface
            // updates even offline.
            CollectFilter = filter;
            SettingsChanged?.Invoke();
            Changed?.Invoke();
            var session = Session;
            // Without a connected session the filter is kept only locally and never sent.
            if (session == null || !session.Connected) return;
            try
            {
                // Epoch and write number are captured before the await, and both go to
                // ApplySettingsReply with the reply.
                int epoch = settingsEpoch;
                int write = ++settingsWrites;
                var reply = await SettingsRequest(session, "PUT", new JObject { ["collectFilter"] = filter });
                ApplySettingsReply(session, epoch, reply, write);
            }
            catch (Exception e)
            {
                // Because the method is async void, an exception left uncaught here would go to
                // the synchronization context instead of a caller.
                ReportProblem("The collect filter was not saved: " + e.Message);
            }
        }

        /// The effective raze filter — the kept setting, or "invasive" while the tutorial
        /// hasn't unlocked the filters.
        public string RazeFilter
        {
            get
            {
                // Locked tutorial filters force "invasive", mirroring the collect filter.
                if (Tutorial is { FiltersUnlocked: false }) return "invasive";
                return razeFilter;
            }

            private set { razeFilter = value; }
        }

        /// The KEPT raze filter, unscoped — RazeFilter is the effective one.
        public string AccountRazeFilter => razeFilter;

        /// The KEPT collect filter, unscoped.
        public string AccountCollectFilter => collectFilter;

        /// A raze the player must confirm. Exposed read-only for the chooser's model.
        public RazeRequest PendingRaze { get; private set; }

        /// <summary>
        /// Anything unlisted, "invasive" included, gets "Only invasive".
        /// </summary>
        public static string RazeFilterLabel(string filter) => filter switch
        {
            "non-native" => "All but native",
            "native" => "Only native",
            "all" => "All",
            _ => "Only invasive",
        };

        /// A raze request waiting for the chooser's confirmation; a request already showing
        /// is replaced.
        public void RequestRaze(IEnumerable<SiteData.Cell> cells, Vector2? from = null,
            IReadOnlyCollection<string> plants = null, bool bySpecies = false)
        {
            using (PerfMarkers.RazeRequest.Auto())
            {
                // With no usable cells MakeRazeRequest answers null, so an empty request clears
                // any showing confirmation.
                PendingRaze = MakeRazeRequest(cells, from, plants, bySpecies);
                razeAskedFor.Clear();
                // The baseline is the selection at the moment of asking.
                razeAskedFor.UnionWith(selection); // the warning check's baseline
                Changed?.Invoke();
            }
        }

        private RazeRequest MakeRazeRequest(IEnumerable<SiteData.Cell> cells, Vector2? from,
            IReadOnlyCollection<string> plants, bool bySpecies)
        {
            // Null input counts as empty, and null and duplicate cells are dropped.
            var list = (cells ?? Enumerable.Empty<SiteData.Cell>())
                .Where(cell => cell != null).Distinct().ToList();
            if (list.Count == 0) return null;
            // The origin is the explicit point, then the hover point, then the first cell's x and
            // z.
            Vector2 origin = from ?? HoverPoint ?? new Vector2(list[0].x, list[0].z);
            var request = new RazeRequest
            {
                Cells = list, X = origin.x, Z = origin.y,
                Plants = plants is { Count: > 0 } ? plants.ToList() : null,
                BySpecies = bySpecies,
            };
            // Whether the bare confirm takes the tree first during the tutorial
            request.TreeFirst = request.Plants == null
                && TutorialGuide.OrchardRazeTakesTree(Tutorial, World, Site, list.Select(cell => cell.index));
            // Species-list requests record whether their picks apply under the current filter
            if (request.Plants != null)
            {
                // PicksApplied is true when PicksThatApply answers non-null. The filter it was
                // judged under is stored alongside.
                request.PicksApplied = Presentation.RazeConfirmationView.PicksThatApply(
                    Catalog, World, list, request.Plants, bySpecies, RazeFilter,
                    WorldAnchors.StepTime(World)) != null;
                request.PicksAppliedFilter = RazeFilter;
            }
            return request;
        }

        public void CancelRazeConfirmation()
        {
            // Without a pending raze, Changed is not raised.
            if (PendingRaze == null) return;
            PendingRaze = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// True while tutorial filters are locked. ConfirmRazeJob then refuses the clear-all path.
        /// </summary>
        public bool RazeAsksSimply => Tutorial is { FiltersUnlocked: false };

        public void ConfirmRazeYes()
        {
            if (PendingRaze == null) return;
            // The confirmation is rebuilt against the current world and filter at confirm time. A
            // null result counts as cannot apply.
            var confirmation = Presentation.RazeConfirmationView.Build(
                Catalog, World, PendingRaze, RazeFilter, null);
            if (confirmation?.CanApply != true)
            {
                // On refusal the request stays pending and only the cells flash.
                FlashRefused(PendingRaze.Cells);
                return;
            }
            ConfirmRazeJob(false);
        }

        /// A bare Return on the confirm: the tree-first path when the request has one,
        /// the plain Yes otherwise.
        public void ConfirmRazeDefault()
        {
            if (PendingRaze?.TreeFirst == true)
            {
                // The tree-first path confirms with clearAll set.
                ConfirmRazeJob(true);
                return;
            }
            ConfirmRazeYes();
        }

        public void ConfirmRazeJob(bool clearAll)
        {
            // Clear-all is ignored while the raze asks simply, and the request stays pending.
            if (clearAll && RazeAsksSimply) return;
            using (PerfMarkers.RazeRequest.Auto())
            {
            // The request is taken and pending cleared before applying, so a null request just
            // reaches ApplyRaze, which returns.
            var request = PendingRaze;
            PendingRaze = null;
            Changed?.Invoke();
            ApplyRaze(request, clearAll);
            }
        }

        /// Shift-delete's flow: raze without asking unless ShiftRazeAsks is on or the
        /// confirmation would set picked plants aside.
        public void RazeAtOnce(IEnumerable<SiteData.Cell> cells, Vector2? from = null,
            IReadOnlyCollection<string> plants = null, bool bySpecies = false)
        {
            // Null when no usable cells remain, and then nothing happens.
            var request = MakeRazeRequest(cells, from, plants, bySpecies);
            if (request == null) return;
            // With ShiftRazeAsks on, every shift raze becomes a pending confirmation without being
            // judged here.
            if (ShiftRazeAsks)
            {
                PendingRaze = request;
                razeAskedFor.Clear();
                razeAskedFor.UnionWith(selection); // the warning check's baseline
                Changed?.Invoke();
                return;
            }
            // A request that would set picks aside asks for its confirmation; one that
            // cannot apply flashes and reports why.
            var decision = Presentation.RazeConfirmationView.Build(
                Catalog, World, request, RazeFilter, null);
            // A raze that can apply but would set picks aside waits for the player, with the
            // selection baseline taken as in RequestRaze.
            if (decision?.PicksSetAside == true && decision.CanApply)
            {
                PendingRaze = request;
                razeAskedFor.Clear();
                razeAskedFor.UnionWith(selection); // the warning check's baseline
                Changed?.Invoke();
                return;
            }
            // A null decision is treated as unable to apply.
            if (decision is not { CanApply: true })
            {
                FlashRefused(request.Cells);
                // With RazeInvasiveAtOnce, a refused shift raze only flashes and gives no message.
                if (RazeInvasiveAtOnce) return;
                // Filter requests explain the filter and the way to clear everything. Pick
                // requests use the view's note, or say the picks are gone.
                string problem = request.Plants == null
                    ? (RazeSkipsConfirmation
                        ? $"The raze filter ({RazeFilterLabel(RazeFilter)}) keeps every plant here. Set it to “All” to clear them all."
                        : $"The raze filter ({RazeFilterLabel(RazeFilter)}) keeps every plant here. Press R, then “Everything”, to clear them all.")
                    : (decision?.PickNote is { } note
                        ? $"{note} Set the raze filter to “All” to raze the picked plants."
                        : "The picked plants are gone already.");
                ReportProblem(problem);
                return;
            }
            // Only requests that can apply and set nothing aside reach here, and they raze by
            // filter without clearing.
            ApplyRaze(request, false);
        }

        // Whether the raze filter takes a species key, with or without its "wild:" prefix.
        private bool RazeFilterTakesKey(string key) =>
            JobSchedule.RazeFilterSelects(
                JobSchedule.Status(Catalog, key.StartsWith("wild:", StringComparison.Ordinal)
                    ? key[5..] : key), RazeFilter, false, false);

        /// <summary>
        /// Shared by ApplyRaze when the filter keeps every pick.
        /// </summary>
        private string RazeFilterKeepsPicks => $"The raze filter ({RazeFilterLabel(RazeFilter)}) keeps the picked plants. Set it to “All” to raze them.";

        void FlashRefused(IReadOnlyList<SiteData.Cell> cells)
        {
            // Only small batches flash.
            if (cells is { Count: > 0 and <= 7 }) OutlineFlash?.Invoke(cells);
        }

        void ApplyRaze(RazeRequest request, bool clearAll)
        {
            // A null request comes from confirming with nothing pending.
            if (request == null) return;
            // A species-list request razes its picks; everything else razes by filter
            var picks = clearAll ? null : Presentation.RazeConfirmationView.PicksOf(
                Catalog, World, request, RazeFilter, WorldAnchors.StepTime(World));
            if (picks != null)
            {
                // Picks that are not by species go to RazePlants on the request's first cell only.
                if (!request.BySpecies) { RazePlants(request.Cells[0], picks); return; }
                // Keys are tested without their "wild:" prefix but kept as given in the job
                // options.
                var filtered = picks.Where(RazeFilterTakesKey).ToList();
                if (filtered.Count == 0) { ReportProblem(RazeFilterKeepsPicks); return; }
                long step = WorldAnchors.StepTime(World);
                // Keeps only cells that still hold a filtered species at the world's current step
                // time.
                var cells = request.Cells
                    .Where(cell => JobSchedule.OnlySpeciesPlants(
                        WorldCells.Hex(World, cell.index), filtered, Catalog, cell, step).Count > 0)
                    .ToList();
                if (cells.Count == 0) { ReportProblem("The picked plants are gone already."); return; }
                var cellOrder = ActionJobs.OrderByDistance(cells, request.X, request.Z)
                    .Select(cell => cell.index).ToList();
                // Species keys are sorted ordinally, so the same picks always give the same
                // options whatever order they came in.
                StartJob(JobVerb.Raze, cellOrder, new JobOptions
                {
                    OnlySpecies = filtered.OrderBy(key => key, StringComparer.Ordinal).ToList(),
                }, false);
                return;
            }
            // The filter path orders every requested cell by distance from the request's origin.
            var order = ActionJobs.OrderByDistance(request.Cells, request.X, request.Z)
                .Select(cell => cell.index).ToList();
            StartJob(JobVerb.Raze, order, new JobOptions
            {
                RazeFilter = RazeFilter,
                Clear = clearAll,
            }, false);
        }

        /// Deletes every stored first-time hint record, current and retired, and answers how
        /// many were removed.
        public int ForgetFirstTimeRecords()
        {
            int forgotten = 0;
            // Each record key is HintKeyPrefix plus an id, covering current and retired hints.
            // Missing keys are not counted.
            foreach (var key in HintTexts.Keys.Concat(RetiredHintIds).Select(id => HintKeyPrefix + id))
            {
                if (!DevicePrefs.HasKey(key)) continue;
                DevicePrefs.DeleteKey(key);
                forgotten++;
            }
            // Saved once after the loop, even when nothing was deleted.
            DevicePrefs.Save();
            // Lets the camera hint be offered again this session.
            cameraHintOffered = false;
            return forgotten;
        }

        // === The orchid ===
        public bool OrchidGesture => DecorMode && !DecorEditing && !DecorHoldsNothing && DecorOnTree;

        /// <summary>
        /// A missed press counts as held too, so its release still goes through the gesture's end
        /// path.
        /// </summary>
        public bool OrchidPressHeld => orchidPress != null || orchidPressMissed;
        public OrchidHold? OrchidHoldNow { get; private set; }
        public (Vector3 pos, float angle)? OrchidNo { get; private set; }
        public string OrchidNote { get; private set; }
        public string OrchidStop { get; private set; }
        /// <summary>
        /// Offered only during the gesture, and only when a placed orchid still has a decor record.
        /// </summary>
        public bool OrchidUndoOffered => OrchidGesture && orchidsPlaced.Any(item => DecorRecord(item) != null);
        public Camera OrchidCamera => cameraController?.ViewCamera;

        /// The gesture's transient state, folded into the touch hints' key.
        public string OrchidStatusKey => OrchidGesture
            ? $"{orchidPress?.Kind}|{orchidPress?.Off}|{orchidPressMissed}|{OrchidNote}|{OrchidHoldNow?.Kind}|{OrchidUndoOffered}" : "";

        void ResetOrchidPress()
        {
            // Returns early so Changed is raised only when there was something to reset.
            if (orchidPress == null && !orchidPressMissed && OrchidHoldNow == null) return;
            // Assigning default clears the nullable hold to null.
            orchidPress = null; orchidPressMissed = false; OrchidHoldNow = default; OrchidStop = null; Changed?.Invoke();
        }

        void CancelOrchidPress()
        {
            // A press still down when cancelled marks the press spent. OrchidPointerFrame clears
            // the mark once the left button is up.
            ResetOrchidPress(); DecorGhost = null; View?.Decor?.HideGhost();
            // A press still held when cancelled may not start a new gesture until released.
            decorPressSpent = cameraController.LeftPressOrigin != null;
        }

        // Returns whether hovering runs this frame.
        bool LateUpdateOrchid(bool blocked)
        {
            // The placement note times out on the wall clock
            if (OrchidNote != null && Time.unscaledTime >= orchidNoteUntil)
            {
                // The note expires by the wall clock, so paused game time does not keep it up.
                OrchidNote = null;
                Changed?.Invoke();
            }
            if (blocked)
            {
                // When blocked, a held press is cancelled, or else the hold and ghost are cleared.
                // Either way the method still answers true.
                if (OrchidPressHeld) CancelOrchidPress();
                else { OrchidHoldNow = null; View?.Decor?.HideGhost(); }
                return true;
            }
            // Command+Z undoes, unless the interface holds the keyboard
            if (!TouchLayout && KeyInput.Command && KeyInput.Pressed(Key.Z) && !InterfaceBlocksKeys()) UndoOrchid();
            // Touch and pointer run separate frame handlers, and only one of them runs per frame.
            if (TouchLayout) OrchidTouchFrame(); else OrchidPointerFrame();
            return true; // the orchid's own gesture always hovers
        }

        // The desktop: a press starts a gesture, a release ends it; a right click cancels the
        // press or steps back.
        void OrchidPointerFrame()
        {
            // A right-click release is handled before anything else this frame: it cancels a held
            // press or steps back.
            if (cameraController.RightClickReleased)
            {
                if (OrchidPressHeld) CancelOrchidPress();
                else DecorStepBack(false);
                return;
            }
            // Without a mouse the pointer reads as zero, and only a missing ray stops a press.
            var pointer = MouseInput.Current?.position.ReadValue() ?? Vector2.zero;
            // A ray exists only while hovering is open. A null ray can neither start a press nor
            // aim one.
            Ray? ray = HoverOpen ? PointerRay() : (Ray?)null;
            // Releasing the button clears the spent press
            if (cameraController.LeftPressOrigin == null) decorPressSpent = false;
            // A new press needs no held press, the left button down, no spent press, and a ray.
            if (!OrchidPressHeld && cameraController.LeftPressOrigin != null && !decorPressSpent
                && ray is { })
                StartOrchidPress(ray.Value, pointer);
            if (OrchidPressHeld)
            {
                // Any release resets orchidTopsSoon before the final aim.
                if (cameraController.LeftClickReleased || cameraController.LeftDragReleased) orchidTopsSoon = false;
                // With a ray the press is aimed. Without one, a real press is marked off.
                if (ray is { } orchidRay) AimOrchidPress(orchidRay, pointer);
                else if (orchidPress is { } pressed) MarkOrchidOff(pressed, true);
                // Every release ends the gesture
                if (cameraController.LeftClickReleased || cameraController.LeftDragReleased) EndOrchidPress();
                // While held, hovering is skipped for the frame.
                return;
            }
            // Hover also runs with a null ray.
            OrchidHover(ray);
        }
    }
}
