/*
 * Runs the seed bank section of the HUD: a numbered, newest-first list of accessions, server
 * history starts, and the cleaning and drying bench. Regional history starts when the player asks
 * for it. Project history starts by itself, on one repeating UI schedule that makes at most three
 * attempts inside a sixty-second window. Session, generation and request-token checks make sure a
 * reply from an old connection or an earlier press is ignored. A bench refresh reads the bank JSON
 * and first queues newly finished jobs through SeeCompletions. It then updates the species rows,
 * the process button and one tile per species with a running job, and redraws the bars against
 * server time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.UI
{
    public sealed partial class Hud : MonoBehaviour, IFieldProjector
    {
        // Newest first; the joined string short-circuits unchanged refreshes, and any change
        // rebuilds the whole list.
        private void RefreshAccessionHistory()
        {
            // Sorts by the accession's index, highest first, and a missing index counts as 0 so
            // such entries come last; indices 3, 7 and 5 become rows 7, 5, 3.
            var rows = SbAccessions(controller.SeedBank)
                .OrderByDescending(a => (long?)a["index"] ?? 0)
                .Select(a =>
                {
                    // depositedQuantity is absent from accessions recorded before the field existed.
                    JToken sent = a["depositedQuantity"];
                    // Only the presence of the key decides exact, so a depositedQuantity holding
                    // JSON null still counts as exact while the logged amount below falls back to
                    // quantity.
                    bool exact = sent != null;
                    JToken logged = sent == null || sent.Type == JTokenType.Null ? a["quantity"] : sent;
                    var line = string.Format("Accession {0}: {1} {2} {3}",
                        a["index"], logged, controller.Catalog.Name((string)a["species"]),
                        (long?)logged == 1 ? "seed" : "seeds");
                    return exact ? line : line + " (legacy recorded quantity; original deposit unknown)";
                })
                .ToList();

            // Joining every row text gives a change key; rows "A" and "B" give "A\nB", and the
            // same key on the next refresh returns before any UI work.
            string key = string.Join("\n", rows);
            if (key == sbAccessionKey) return;
            sbAccessionKey = key;

            // No rows shows the empty message, one row gives "1 accession, newest first", and four
            // give "4 accessions, newest first".
            sbAccessionCount.text = rows.Count == 0
                ? "No accessions yet."
                : string.Format("{0} {1}, newest first", rows.Count, rows.Count == 1 ? "accession" : "accessions");

            // Rebuilds every row; the marker is the 1-based position in the newest-first order,
            // not the accession's own index.
            sbAccessionList.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = Box(sbAccessionList, "sb-accession");
                Text(row, (i + 1) + ".", "sb-accession-marker");
                Text(row, rows[i], "sb-accession-text");
            }
            // Runs after all rows are added, so every new label gets the font.
            UiFonts.Apply(sbAccessionList);
        }

        /// <summary>
        /// Read-only hooks that let tests inspect the history modal and the seed bank elements.
        /// </summary>
        public bool AccessionHistoryOpenForTest => AccessionHistoryOpen;
        public ScrollView AccessionListForTest => sbAccessionList;
        public VisualElement AccessionModalForTest => sbAccessionLayer;
        public VisualElement SeedBankBoxForTest => sbBox;

        // Shows a failure to start history together with its retry button. Empty clears both.
        private void ReportHistoryStart(string message)
        {
            // An empty message hides both the text and the retry button, and any other message
            // shows both.
            sbStartStatus.text = message;
            Show(sbStartStatus, message != "");
            Show(sbStartRetry, message != "");
        }
        private async void StartSeedBankHistory()
        {
            // Session and generation are captured before the await so that Current can compare
            // them, with the token, once the reply arrives.
            var session = controller.Session; var generation = session?.Generation;
            // Each press takes a new token, so only the latest press may report success or
            // failure.
            var token = ++sbStartRequest;
            // Clears any earlier failure before the new request goes out.
            ReportHistoryStart("");
            try
            {
                // A missing session is thrown so that it passes through the same catch and shows
                // with the retry button like any other failure.
                if (session == null) throw new InvalidOperationException("History service is not ready. Try again.");
                await StartHistory(session, "regional");
                // A stale reply from an older press or connection changes nothing on screen.
                if (SbCurrent(token, session, generation)) ReportHistoryStart("");
            }
            catch (Exception e) { if (SbCurrent(token, session, generation)) ReportHistoryStart("History could not start: " + e.Message); }
        }

        // Asks the server to start history for the given scope and checks that the reply belongs
        // to this project and account.
        private async Task<JObject> StartHistory(WorldSession session, string scope)
        {
            // A stopped session fails before any request is sent.
            if (session.Stopping.IsCancellationRequested) throw new InvalidOperationException("This project is closed.");
            // The account id is read before the request, so the reply is checked against the
            // account that asked.
            var user = session.Client.UserId;
            // The session's Stopping token is passed to the request, so closing the project can
            // cancel it.
            var reply = await session.Client.RequestAsync("POST", "history/start", new JObject { ["scope"] = scope }, session.Stopping);
            // A project that closed while the request was out is reported as closed.
            if (session.Stopping.IsCancellationRequested) throw new InvalidOperationException("This project closed before history started.");
            // Any mismatch is thrown to the caller, which turns it into a visible message.
            CheckHistoryReply(reply, user);
            return reply;
        }

        // The project must be the one this HUD is bound to, and the account the one it holds.
        private void CheckHistoryReply(JObject reply, string user)
        {
            // A reply without siteId is treated as "pacific-flight" before it is compared with the
            // bound ProjectId; any other mismatch throws.
            if (((string)reply["siteId"] ?? "pacific-flight") != bootstrap.Site.ProjectId)
                throw new InvalidOperationException("The server returned a different project. Reload the matching preview before making changes.");
            // The account check is skipped when no user id was known at request time; otherwise
            // the reply's userId must match exactly, and a missing one fails.
            if (user != null && (string)reply["userId"] != user)
                throw new InvalidOperationException("History account changed. Reload the matching account.");
        }

        // Starts project history once per connection. A run already going, or a connection on
        // which history has already started, is left alone; otherwise attempts are made on a
        // one-second schedule until one succeeds or the run is cancelled.
        public void StartProjectHistory()
        {
            // Guards against a second run while one is already going.
            if (sbProjectRunning) return;
            // The history is already started for this connection — there is nothing to ask for again.
            if (controller.Session != null && controller.Session == sbProjectDoneSession && controller.Session.Generation == sbProjectDoneGeneration)
                return;
            // Resets the run: no session chosen yet, no attempts, and no deadline until the first
            // usable session is found.
            sbProjectRunning = true;
            sbProjectSession = null;
            sbProjectAttempts = 0;
            sbProjectNextAt = 0;
            sbProjectDeadline = float.MaxValue;
            sbProjectMessage = null;
            // One schedule for the whole run, not one per request, so the connection is also
            // watched between attempts.
            root.schedule.Execute(ProjectHistoryTick).Every(1000).Until(() => !sbProjectRunning);
            // The first attempt goes out at once instead of waiting for the first tick.
            ProjectHistoryAttempt();
        }
        /// <summary>
        /// True while running and either no session is chosen yet or the controller still holds the
        /// chosen session at the same generation; a reconnect makes it false.
        /// </summary>
        private bool ProjectHistoryCurrent() =>
            sbProjectRunning && (sbProjectSession == null || (controller.Session == sbProjectSession && sbProjectSession.Generation == sbProjectGeneration));
        private void ProjectHistoryTick()
        {
            // A stale run is cancelled here, which clears sbProjectRunning so the schedule's Until
            // ends it.
            if (!ProjectHistoryCurrent()) { CancelProjectHistory(); return; }
            // Retry enabled only on a connection it is worth pressing with.
            if (sbProjectNoticeRetry != null)
                sbProjectNoticeRetry.SetEnabled(!sbProjectInFlight && controller.Session is { Connected: true });
            // After the deadline or three attempts no more requests are made, but the schedule
            // keeps ticking, so the Retry button still follows the connection until the run ends
            // or is retried.
            if (Time.unscaledTime > sbProjectDeadline || sbProjectAttempts >= 3) return;
            // Attempts wait for the backoff time, so a tick between two attempts only refreshes
            // the button.
            if (Time.unscaledTime >= sbProjectNextAt) ProjectHistoryAttempt();
        }
        private async void ProjectHistoryAttempt()
        {
            if (!ProjectHistoryCurrent()) { CancelProjectHistory(); return; }
            // Only one request is out at a time.
            if (sbProjectInFlight) return;
            var session = controller.Session;
            // Without a connected session and a world, nothing is sent and the attempt is not
            // counted.
            if (session == null || !session.Connected || controller.World == null)
            {
                // Waits out a dropped connection; once a session has been asked, says so rather
                // than failing silently.
                if (sbProjectSession != null) ReportProjectHistory("Project history has not started. Waiting for reconnection.");
                return;
            }
            if (sbProjectSession == null) // the first session with something to ask of
            {
                // The run binds to the first usable session, and its sixty-second window starts
                // here, not when StartProjectHistory was called.
                sbProjectSession = session; sbProjectGeneration = session.Generation;
                sbProjectDeadline = Time.unscaledTime + 60f;
            }
            sbProjectInFlight = true;
            // Counted before the await, so the backoff and the three-attempt limit see it.
            sbProjectAttempts++;
            // realtimeSinceStartup is used only for the reply-time log line.
            var asked = Time.realtimeSinceStartup;
            try
            {
                await StartHistory(session, "project");
                // A success that arrives after the run went stale is ignored.
                if (ProjectHistoryCurrent())
                {
                    // Remembering the session and generation makes StartProjectHistory return
                    // early for the rest of this connection.
                    sbProjectDoneSession = session; sbProjectDoneGeneration = sbProjectGeneration;
                    Debug.Log(string.Format("Project history: started, attempt {0}, the reply in {1:0} ms.", sbProjectAttempts, (Time.realtimeSinceStartup - asked) * 1000));
                    // Ends the run and hides the notice.
                    CancelProjectHistory();
                }
            }
            catch (Exception e)
            {
                // ReportProjectHistory drops the message if the run is stale. The next attempt
                // waits two seconds per attempt so far: a first failure waits 2 s, a second waits
                // 4 s, and a third reaches the limit.
                ReportProjectHistory("Project history hasn't started: " + e.Message + ". If it doesn't start by itself, press “Retry history”.");
                // The wait grows with each attempt.
                sbProjectNextAt = Time.unscaledTime + 2 * sbProjectAttempts;
            }
            finally { sbProjectInFlight = false; }
        }

        // The notice that project history has not started, with a button to retry it.
        private void BuildProjectNotice()
        {
            // The stylesheet is loaded once and shared; if it is missing, the notice stays
            // unstyled.
            if (sbStyles == null) sbStyles = Resources.Load<StyleSheet>("UI/SeedBank");
            // Created hidden; SetProjectNotice decides when it shows.
            sbProjectNotice = Box(overlayLayer, "sb-notice", "hidden");
            if (sbStyles != null) sbProjectNotice.styleSheets.Add(sbStyles);
            sbProjectNoticeText = Text(sbProjectNotice, "", "sb-notice-text");
            // Retry starts a fresh set of attempts with a fresh deadline.
            sbProjectNoticeRetry = Btn(sbProjectNotice, "Retry history", () =>
            {
                // A press on a stale run ends it instead of retrying.
                if (!ProjectHistoryCurrent()) { CancelProjectHistory(); return; }
                // A press while a request is out is ignored.
                if (sbProjectInFlight) return;
                // Clearing the attempts and setting a new sixty-second deadline lets
                // ProjectHistoryTick retry again after this attempt.
                sbProjectAttempts = 0;
                sbProjectDeadline = Time.unscaledTime + 60f;
                sbProjectNextAt = 0;
                ProjectHistoryAttempt();
            });
            // Fonts are applied once the notice and its button exist.
            UiFonts.Apply(sbProjectNotice);
        }
        // Shows the message for the current run and remembers it as the latest one.
        private void ReportProjectHistory(string message)
        {
            // Messages from a run that is no longer current are dropped.
            if (!ProjectHistoryCurrent()) return;
            SetProjectNotice(message);
            // Recording a message makes ProjectHistoryStarting false until a new run resets it.
            if (sbProjectMessage == message) return;
            sbProjectMessage = message;
        }
        // Sets the notice alone, whether or not a run is current; null means it is no longer wanted.
        private void SetProjectNotice(string message)
        {
            // Built on first use, so the notice exists before its text is set.
            if (sbProjectNotice == null) BuildProjectNotice();
            // Null marks the notice as no longer wanted and leaves the old text in place.
            sbProjectNoticeWanted = message != null;
            if (message != null && sbProjectNoticeText.text != message) sbProjectNoticeText.text = message;
            // Visibility comes from Surfaces.Shows for projectNoticeSurface, not from the message
            // itself.
            Show(sbProjectNotice, Surfaces.Shows(projectNoticeSurface));
        }
        /// <summary>
        /// Shown means the notice exists and lacks the "hidden" class.
        /// </summary>
        public bool ProjectNoticeShown => sbProjectNotice != null && !sbProjectNotice.ClassListContains("hidden");
        public void ShowProjectNoticeForTest(string message) => SetProjectNotice(message);
        // True while a run is going and either a request is out or no failure has been reported yet.
        public bool ProjectHistoryStarting => sbProjectRunning && (sbProjectInFlight || sbProjectMessage == null);
        // Ends the run, so a failed attempt never hangs around to confuse a later one.
        public void CancelProjectHistory()
        {
            // An attempt still awaiting then finds the run stale, so its success is not recorded
            // and its failure is not reported.
            sbProjectRunning = false;
            // The notice belongs to the run and goes with it.
            if (sbProjectNotice != null) SetProjectNotice(null);
        }

        // The seconds a count takes to reach its total, longer for more seeds.
        public static float SeedBankCountUpSeconds(int seeds) =>
            seeds > 10 ? seeds > FollowedMessages ? seeds > MostNewMessages ? 2f : 1.5f : 1f : 0.5f;

        // SELF-009/018: the bench, shown only when someone has fresh seeds. Cleaning and drying
        // are the server's clock — read-only here, shared with everyone.
        private void BuildBench(VisualElement parent)
        {
            // Built once; the fields kept here are what RefreshBench and UpdateBenchBars update
            // later.
            sbBench = Box(parent, "sb-section", "sb-bench");
            var head = Box(sbBench, "sb-bench-head");
            Text(head, "Cleaning & Drying Bench", "sb-bench-title", "w6");
            var body = Box(sbBench, "sb-bench-cols");
            var left = Box(body, "sb-bench-left");
            sbBenchList = Box(left, "sb-bench-rows");
            // Hidden until a refresh finds no rows to show.
            sbBenchEmpty = Text(left, "No fresh seeds. Collect some from plants.", "sb-bench-empty", "hidden");
            var right = Box(body, "sb-bench-right");
            var processSlot = Box(right, "sb-process-slot");
            // One button both starts and cancels; ProcessOrCancel chooses which.
            sbProcessButton = Btn(processSlot, "", () => ProcessOrCancel(), "sb-process-all");
            // A fixed name lets automation find the button.
            sbProcessButton.name = "seed-bank-process-all";
            sbProcessLabel = Text(sbProcessButton, "Process all", "sb-process-label", "w7");
            // An X in the same slot, shown while jobs run: stop, not undo.
            sbProcessX = Box(sbProcessButton, "sb-process-x", "hidden");
            sbProcessMark = VectorIcon.Close(26f);
            sbProcessMark.Stroke = Color.white;
            sbProcessMark.AddToClassList("sb-process-x-mark");
            // Ignoring picking lets clicks on the X reach the button beneath it.
            sbProcessMark.pickingMode = PickingMode.Ignore;
            sbProcessX.Add(sbProcessMark);
            // Job tiles are added here by BenchJob, one per species with a running job.
            sbBenchJobList = Box(right, "sb-bench-jobs");
        }
        private SbBenchRow BenchRow(string species)
        {
            // Rows are cached per species, so their elements are built once and reused on every
            // refresh.
            if (sbBenchRows.TryGetValue(species, out var row)) return row;
            // The name the player knows this species by.
            var name = Torlavex.Tutorials.TutorialNames.Display(bootstrap.Site, controller.World, species, controller.Catalog.Name(species));
            row = new SbBenchRow { Species = species, Row = Box(sbBenchList, "sb-bench-row") };
            row.Row.name = "sb-bench-" + species; // Play automation must not depend on row/job order.
            // Gives selection feedback, then opens that plant's info.
            row.Pic = Btn(row.Row, "", () => { Feedback.Raise(Feedback.Kind.Selection); OpenPlantInfo(species); }, "sb-pic");
            row.Pic.name = "plant-info-" + species;
            row.Pic.tooltip = Tips.PlantInfo(name);
            row.Picture = Box(row.Pic, "sb-pic-art");
            row.Mark = new SbMark();
            row.Pic.Add(row.Mark);
            // The mark stays hidden until a job runs for this species.
            Show(row.Mark, false);
            var stack = Box(row.Row, "sb-stack");
            // The status dot and word are set only when the row is created and are not updated by
            // later refreshes.
            var status = StatusOf(species);
            var tag = Box(stack, "sb-tag");
            tag.Add(new PlantStatusDot(status));
            Text(tag, PlantStatusColors.Word(status), "sb-tag-word");
            row.Count = Text(stack, "", "sb-count", "tabular");
            // The room note stays hidden unless storage limits this species.
            row.Room = Text(stack, "", "sb-count", "sb-room", "tabular", "hidden");
            row.Room.name = "sb-room-" + species;
            TextFit.Shrink(Text(row.Row, name, "sb-bench-name"), FrameRadius);
            // The amount stepper.
            var prepStep = Box(row.Row, "sb-stepper");
            // The amount stepper; RefreshBench sets its maximum and value.
            row.Amount = Quantity(prepStep);
            AddStepper(row.Amount);
            // The step buttons show here on every device, not only on touch.
            foreach (var b in prepStep.Query<Button>(null, "sb-step").ToList())
                b.RemoveFromClassList("sb-touch-only");
            // Bin: discards this species' fresh seeds.
            row.Bin = Btn(row.Row, "", () => DiscardFresh(species), "sb-bin");
            row.Bin.name = "sb-bin-" + species;
            row.Bin.tooltip = "Discard";
            row.Bin.Add(SbBinIcon());
            UiFonts.Apply(row.Row);
            // Cached so the next refresh finds this row.
            sbBenchRows[species] = row;
            return row;
        }
        // A brown trash icon, larger on touch and tablet screens.
        private VectorIcon SbBinIcon()
        {
            // 32 on tablet-sized touch screens, 28 on other touch screens, 24 otherwise.
            var icon = Trash(touchActive ? (tabletSizes ? 32 : 28) : 24);
            icon.Stroke = new Color32(0x40, 0x34, 0x26, 0xFF);
            icon.pickingMode = PickingMode.Ignore;
            return icon;
        }
        /// <summary>
        /// SeedsWord(1) gives "1 seed", and any other count gives the plural.
        /// </summary>
        private static string SeedsWord(int count) => SbCount(count) + " " + (count == 1 ? "seed" : "seeds");
        // Thousands separators, culture-invariant so the separator does not change with the
        // platform locale.
        private static string SbLong(long count) => count.ToString("#,##0", CultureInfo.InvariantCulture);
        // Server time, so the counters run the same for everyone.
        private long BenchNow() => controller.ServerNowMs;
        /// <summary>
        /// A missing quantity counts as 0.
        /// </summary>
        private static int JobQuantity(JObject job) => (int?)job["quantity"] ?? 0;
        /// <summary>
        /// Without an id, the species and cleaning start time joined by "@" stand in as the key for
        /// tiles and seen-job checks.
        /// </summary>
        private static string JobId(JObject job) =>
            (string)job["id"] ?? string.Format("{0}@{1}", job["species"], job["cleaningStartedAt"]); // Pre-ids snapshot or twin.
        /// <summary>
        /// A job is done when SeedBench.Stage reports "done" at the given time.
        /// </summary>
        private static bool JobDone(JObject job, long now) => SeedBench.Stage(job, now) == "done";
        // Refreshes the bench from the bank: a row for each species with fresh seeds or a running
        // job, the process button, and a tile for each running job.
        private void RefreshBench(JObject bank, List<SbBankRow> rows, bool available)
        {
            // One timestamp for the whole refresh, so completions and pending jobs agree.
            var now = BenchNow();
            // Completions first, so a finished job is seen before the pending list drops it.
            SeeCompletions(bank, now);
            // Jobs without a species are skipped, because rows and tiles are keyed by species.
            var jobs = SeedBench.Pending(bank, now).Where(job => (string)job["species"] != null).ToList();
            // One job per species on the rows; a later one for the same species is not shown there.
            var jobBySpecies = new Dictionary<string, JObject>();
            // TryAdd keeps the first job for a species in Pending's order.
            foreach (var job in jobs) jobBySpecies.TryAdd((string)job["species"], job);
            // The per-species storage cap, if any.
            var values = GameplayConfig.WorldValues(controller.World);
            // Null means there is no per-species cap.
            var rooms = SeedBench.SpeciesCap(bank, values);
            // Whether any row has seeds that would fit.
            var any = false;
            var shown = 0;
            foreach (var row in rows)
            {
                var species = row.Species.id;
                jobBySpecies.TryGetValue(species, out var job);
                var jobQty = job != null ? JobQuantity(job) : 0;
                // A species with no fresh seeds and no job hides its existing row, which stays
                // cached for reuse.
                if (row.Fresh <= 0 && job == null) { if (sbBenchRows.TryGetValue(species, out var hidden)) Show(hidden.Row, false); continue; }
                var b = BenchRow(species);
                Show(b.Row, true);
                // Rows follow the order of `rows`; a row is moved only when it is out of place.
                if (sbBenchList.IndexOf(b.Row) != shown) sbBenchList.Insert(shown, b.Row);
                shown++;
                SbSet(b.Count, SeedsWord(row.Fresh + jobQty)); // Amount and every total covers all of it.
                b.Row.EnableInClassList("sb-busy", job != null);
                // While a job runs, the stepper shows the job's size and is disabled.
                if (job != null)
                {
                    // The stepper is pinned to the job's size: its maximum and its value both
                    // become the job quantity.
                    b.Amount.Edited = false;
                    b.Amount.Max = jobQty;
                    b.Amount.Field.SetValueWithoutNotify(jobQty);
                    b.Amount.Field.SetEnabled(false);
                }
                // Nothing new may be added while a job runs; otherwise MostThatFits gives how many
                // fresh seeds storage still takes.
                var maxNew = job != null ? 0 : (int)SeedBench.MostThatFits(bank, species, row.Fresh, values);
                if (job == null) UpdateQuantity(b.Amount, maxNew, true);
                // Any row with room keeps the process button enabled.
                any |= maxNew > 0;
                // Says why the stepper stops short: storage is full, or only some of the seeds fit.
                b.Full = job == null && row.Fresh > 0 && maxNew == 0;
                // With a cap of 500, 40 fresh seeds and 15 that fit, the note reads "Only 15 fit";
                // with 0 that fit, "Storage full\n(500 max)"; with no cap or all seeds fitting,
                // there is no note.
                var note = job == null && rooms is long cap ? maxNew < row.Fresh ? b.Full ? "Storage full\n(" + SbLong(cap) + " max)" : "Only " + SbCount(maxNew) + " fit" : null : null;
                SbSet(b.Room, note ?? "");
                Show(b.Room, note != null);
                // GetValueOrDefault is reached only when a note exists, which requires a cap.
                b.Room.tooltip = note == null ? "" : "Storage holds " + SbLong(rooms.GetValueOrDefault()) + " seeds of each kind, counting those on the bench.";
                // Disabled while a job uses them, or while nothing new would fit.
                foreach (var b2 in b.Row.Query<Button>(null, "sb-step").ToList())
                    b2.SetEnabled(available && job == null && maxNew > 0);
                // The bin needs fresh seeds and no running job for the species.
                b.Bin.SetEnabled(available && job == null && row.Fresh > 0);
                Show(b.Mark, job != null);
                // The plant's picture, set once.
                if (!b.PictureSet) { b.PictureSet = true; b.Picture.style.backgroundImage = PouchPicture(species); }
            }
            // The empty message shows only when no species row is visible.
            Show(sbBenchEmpty, shown == 0);
            // The button reads "Processing…" while any job runs.
            sbBenchRunning = jobs.Any();
            SbSet(sbProcessLabel, sbBenchRunning ? "Processing…" : "Process all");
            // The X shows while jobs run; pressing then cancels processing.
            Show(sbProcessX, sbBenchRunning);
            // Under fr5 the X mark takes the strip ink.
            var markToken = root.ClassListContains("fr5") ? "strip-ink" : null;
            // Repaints only when the stroke token changes.
            if (sbProcessMark.StrokeToken != markToken) { sbProcessMark.StrokeToken = markToken; sbProcessMark.MarkDirtyRepaint(); }
            sbProcessButton.EnableInClassList("sb-running", sbBenchRunning);
            // Enabled to cancel while running, or to start when anything fits.
            sbProcessButton.SetEnabled(available && (sbBenchRunning || any));
            sbProcessButton.tooltip = sbBenchRunning ? "Cancel processing" : "";
            // One tile per species with a running job, kept by job id.
            var shownJobs = new HashSet<string>();
            var liveIds = new HashSet<string>();
            foreach (var job in jobs)
            {
                var species = (string)job["species"];
                if (!shownJobs.Add(species)) continue; // One tile per species.
                // Reuses the tile with this job id, or creates one.
                var view = BenchJob(JobId(job), species);
                view.Job = job;
                liveIds.Add(view.Id);
            }
            // Tiles of jobs no longer pending go, except finished ones still showing their result.
            foreach (var view in sbBenchJobs.Values.Where(v => !liveIds.Contains(v.Id) && !v.Done).ToList())
                RemoveBenchJob(view);
            // The bars are drawn after the tiles are settled, so new tiles get their words and
            // fill straight away.
            UpdateBenchBars();
            ShowStorageCount();
        }

        // The tile for one job, found by job id.
        private SbBenchJob BenchJob(string id, string species)
        {
            // Tiles are cached by job id, so the same job keeps its tile across refreshes.
            if (sbBenchJobs.TryGetValue(id, out var view)) return view;
            view = new SbBenchJob {
                Species = species, Id = id,
                Box = Box(sbBenchJobList, "sb-bench-job"),
            };
            view.Box.name = "sb-job-" + species; // A test can find a species' bar.
            view.Name = Text(view.Box, Torlavex.Tutorials.TutorialNames.Display(bootstrap.Site, controller.World, species, controller.Catalog.Name(species)),
                "sb-bench-job-name", "w6");
            view.Bar = Box(view.Box, "sb-bar");
            // The words are drawn twice: once on the bar and once, light, inside the fill, kept as
            // wide as the bar, so the fill's edge is where the words change colour.
            view.Words = Text(view.Bar, "", "sb-bar-words");
            view.Fill = Box(view.Bar, "sb-bar-fill");
            view.Light = Text(view.Fill, "", "sb-bar-words", "sb-bar-light");
            // On every layout change the light copy is matched to the bar's width, so both copies
            // of the words line up while the fill clips the light one.
            view.Bar.RegisterCallback<GeometryChangedEvent>(_ => view.Light.style.width = view.Bar.layout.width);
            UiFonts.Apply(view.Box);
            sbBenchJobs[id] = view;
            return view;
        }
        private void RemoveBenchJob(SbBenchJob view)
        {
            // Takes the tile off screen, out of the map and out of the result queue.
            view.Box.RemoveFromHierarchy();
            sbBenchJobs.Remove(view.Id);
            sbEffectQueue.Remove(view);
            // When the removed tile was the one currently showing its result, that result is
            // cleared and sbRunContinues records whether more are queued.
            if (sbEffect != view) return;
            sbEffect = null;
            sbRunContinues = sbEffectQueue.Count > 0;
        }
        // Each tile's words, fill and phase, and its row's mark: cleaning covers the first third,
        // drying the rest.
        private void UpdateBenchBars()
        {
            // Does nothing before the bench has been built.
            if (sbBench == null) return;
            var now = BenchNow();
            foreach (var view in sbBenchJobs.Values)
            {
                string words, phase;
                float width;
                // Finished tiles show the stored count at full width.
                if (view.Done)
                {
                    words = SeedsWord(view.Stored) + " sent to storage";
                    phase = "sb-done";
                    width = 1;
                }
                else
                {
                    var job = view.Job;
                    if (job == null) continue; // The job left the report; the tile is on its way out.
                    // ProcessingProgress gives the phase label and a progress value for the job.
                    var (label, v) = ProcessingProgress(job, now);
                    var quantity = JobQuantity(job);
                    // The cleaned count is what the drying words report.
                    var shown = Torlavex.Play.SeedBench.Cleaned(job);
                    (words, phase) = label switch {
                        // Not started yet: no phase, so the words are muted.
                        "Waiting to clean" => ("Waiting to clean " + SeedsWord(quantity), null),
                        "Cleaning" => ("Cleaning " + SeedsWord(quantity) + "…", "sb-cleaning"),
                        // Drying counts the seeds that came through cleaning.
                        _ => ("Drying " + SeedsWord((int)shown) + "…", "sb-drying"),
                    };
                    // Clamped to 0..1 before being used as a fill fraction.
                    width = Mathf.Clamp01((float)v);
                }
                // The fill wipes left to right; both copies of the words carry the same text.
                SbSet(view.Words, words);
                SbSet(view.Light, words);
                view.Words.EnableInClassList("sb-muted", phase == null);
                // The fill texture changes only when the phase changes, and no phase clears the
                // image.
                if (view.Phase != (phase ?? "")) { view.Phase = phase ?? ""; view.Fill.style.backgroundImage = phase == null ? new StyleBackground(StyleKeyword.None) : new StyleBackground(BenchFill(phase)); }
                // A width of 0.4 gives a 40% fill. The row mark gets -1 without a job or phase,
                // width/3 while cleaning (0.6 gives 0.2), and ColumnKeeps plus two-thirds of the
                // width while drying.
                view.Fill.style.width = Length.Percent(width * 100);
                // The row's mark follows its job's progress; finished jobs leave it alone.
                if (sbBenchRows.TryGetValue(view.Species, out var row) && !view.Done)
                    row.Mark.Set(view.Job == null || phase == null ? -1 :
                            phase == "sb-cleaning" ? width / 3f : ColumnKeeps + width * 2 / 3f);
            }
        }
        // Gradient fills for cleaning, drying and done, each made once.
        private static Texture2D BenchFill(string phase) => phase switch {
            "sb-cleaning" => sbCleaningFill ??= VectorIcon.Gradient(Rgb(0x39755B), Rgb(0x87B76A), 90f, 64),
            "sb-drying" => sbDryingFill ??= VectorIcon.Gradient(Rgb(0x397D8A), Rgb(0x91BEC0), 90f, 64),
            _ => sbDoneFill ??= VectorIcon.Gradient(Rgb(0x4F7A3A), Rgb(0x6F9A52), 90f, 64),
        };

        // Queues the result of each job that finished since the last look, in order of finishing
        // (end time, then sequence). Jobs already finished at the first look are only noted.
        private void SeeCompletions(JObject bank, long now)
        {
            // Done jobs are sorted by effectiveUntil, then sequence, with missing values as 0; a
            // bank without a processing array yields nothing.
            foreach (var job in (bank["processing"] as JArray)?.OfType<JObject>().Where(job => JobDone(job, now))
                         .OrderBy(job => (long?)job["effectiveUntil"] ?? 0).ThenBy(job => (long?)job["sequence"] ?? 0) ?? Enumerable.Empty<JObject>())
            {
                // Each finished job is seen once per connection.
                if (!sbJobsEnded.Add(JobId(job))) continue;
                // On the first look, finished jobs are only recorded as seen, so no results are
                // queued for them.
                if (!sbBenchSeen) continue;
                // Reuses the job's tile or creates one for the result.
                var view = BenchJob(JobId(job), (string)job["species"]);
                view.Job = null; // Past it for good: nothing may resurrect it by the job's id.
                view.Done = true;
                // The count shown in the tile's "sent to storage" words.
                view.Stored = (int)SeedBench.StoredOf(job);
                // A tile is never queued twice, nor queued while it is the one showing.
                if (!sbEffectQueue.Contains(view) && sbEffect != view) sbEffectQueue.Add(view);
            }
            // Later looks queue every newly finished job.
            sbBenchSeen = true;
            // Away from the prepare station the results are cleared straight away.
            if (sbStation != "prepare") FinishCompletions();
        }
        // Clears the finished tiles and the queued results, then refreshes the storage count.
        private void FinishCompletions()
        {
            // RemoveBenchJob also takes each tile out of the queue; the clear afterwards empties
            // whatever is left.
            foreach (var view in sbBenchJobs.Values.Where(v => v.Done).ToList()) RemoveBenchJob(view);
            sbEffectQueue.Clear(); sbEffect = null;
            ShowStorageCount();
        }
    }

}
