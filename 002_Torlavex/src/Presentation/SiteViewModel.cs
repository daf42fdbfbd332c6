/*
 * Turns a game source's current state into a flat set of HUD view objects each frame. Build reads
 * the world JSON, site and catalog from an ISiteSource, then fills mission, stewardship, tools,
 * pouch, carried seeds, the selected-hex panel, jobs and notices, in that order, because the
 * select-to-use view is built last from the finished model. Mission step and plant counts come
 * from a per-world Summary that is memoised by world reference and, where possible, patched from a
 * recent summary of an earlier world. The selected-hex panel keeps per-plant shade results in a
 * static cache that survives across frames while the world, site, catalog and hex stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.Tutorials;
using Torlavex.World;
using static Torlavex.World.SiteData;

namespace Torlavex.Presentation
{
    /// <summary>One frame of game state, flattened for the HUD. Prepare() can compute the
    /// per-world summary ahead of Build(), which otherwise computes it on demand.</summary>
    public sealed class SiteViewModel
    {
        // ---- mission & stewardship ------------------------------------------------------
        public string             SiteName;
        /// <summary>
        /// Filled fresh on every Build from the per-world summary's mission step.
        /// </summary>
        public MissionView        Mission;
        /// <summary>
        /// Counts either the whole project or, during an unwon Soldera tutorial, only the tutorial
        /// field's hexes.
        /// </summary>
        public StewardshipView    Stewardship;

        // ---- tools ----------------------------------------------------------------------
        public ToolView           Tools;

        // ---- pouch ----------------------------------------------------------------------
        public List<PouchSlotView> Pouch;
        /// <summary>
        /// The raw pouch slot count, including slots the tutorial hides, so it can exceed
        /// Pouch.Count.
        /// </summary>
        public int                PouchSlots;
        /// <summary>
        /// Catalog species with seeds on hand, plus carried stock the tutorial is not holding back.
        /// </summary>
        public List<CarriedView>  Carried;
        /// <summary>
        /// Taken directly from SiteRules.TotalCarried, not summed from Carried.
        /// </summary>
        public int                TotalCarried;
        /// <summary>
        /// Copied from the source each frame; it also feeds PouchKey and gates CanCollect on the
        /// hex panel.
        /// </summary>
        public bool               BankAvailable;

        // ---- selection ------------------------------------------------------------------
        public SelectionView      Selection;

        // ---- jobs ------------------------------------------------------------------------
        public List<JobVerbView>  Jobs = new List<JobVerbView>();   // one chip per verb type
        /// <summary>
        /// Only filled when the source is an IJobSource; unlike the chips, stalled jobs still
        /// appear here.
        /// </summary>
        public List<JobQueueView> Queue = new List<JobQueueView>(); // individual jobs, oldest first
        /// <summary>
        /// These defaults stay in place when the source has no job server; otherwise Build
        /// overwrites them with the server's filters.
        /// </summary>
        public string             RazeFilter = "invasive";
        public string             RazeFilterLabel = SiteController.RazeFilterLabel("invasive");
        public string             CollectFilter = "non-invasive";
        public string             CollectFilterLabel = SiteController.CollectFilterLabel("non-invasive");

        // ---- transient notices (each a message + a counter the HUD watches) --------------
        public string             Problem;
        /// <summary>
        /// Each sequence is copied from the source as is, so a new sequence number with the same
        /// message still counts as a new notice.
        /// </summary>
        public int                ProblemSequence;
        public string             JobSummary;
        public int                JobSummarySequence;
        public string             Notice;
        public int                NoticeSequence;

        // ---- developer ------------------------------------------------------------------
        public bool               SoundOn;
        /// <summary>
        /// Copied from the source without change.
        /// </summary>
        public bool               DeveloperToolsEnabled;
        /// <summary>
        /// Joins each visible slot's id, species, name, counts and active flag, plus BankAvailable,
        /// so any of those changing yields a different string.
        /// </summary>
        public string             PouchKey;  // changes whenever a pouch slot does

        // ---- confirmations ------------------------------------------------------------
        public RazeConfirmationView RazeConfirmation;

        // ---- select-to-use --------------------------------------------------------------
        public SelectView         SelectThenAct;
        /// <summary>Whether select-then-act shows verbs for the selection; null without it.</summary>
        public bool? VerbShown => SelectThenAct == null ? null : SelectThenAct.Verbs.Count > 0;

        /// <summary>The chip for one job verb, or null when none of its jobs is running.</summary>
        public JobVerbView JobsOf(JobVerb verb) => Jobs.FirstOrDefault(job => job.Verb == verb);

        /// <summary>
        /// The first visible slot whose species matches the plant tool's species; null when no slot
        /// is active. Pouch is only assigned by Build.
        /// </summary>
        public PouchSlotView ActiveSlot => Pouch.FirstOrDefault(slot => slot.Active);

        /// <summary>Flatten <paramref name="source"/> into a view model.</summary>
        public static SiteViewModel Build(ISiteSource source)
        {
            // The world may be null; a null world makes bank null and sends the summary down the
            // non-memoised path below.
            var world = source.World;
            var site = source.Site;
            var catalog = source.Catalog;
            // Null whenever the world is null or its "seedBank" entry is missing or is not a JSON
            // object.
            var bank = world?["seedBank"] as JObject;

            // The name becomes "Pacific Flight" when either the site's name or its siteId matches;
            // every other site keeps its own name.
            var model = new SiteViewModel
            {
                SiteName            = site.name == "Pacific Flight" || site.siteId == "pacific-flight"
                    ? "Pacific Flight" : site.name,
                BankAvailable       = source.BankAvailable,
                SoundOn             = source.SoundOn,
                DeveloperToolsEnabled = source.DeveloperToolsEnabled,
            };

            // The per-world summary (mission step, plant counts) is memoised per world object.
            var summary = world == null ? Summarize(null, site)
                : WeakTables.GetOrBuild(Summaries, world, w => Summarize(w, site));

            // ---- mission & stewardship ----------------------------------------------
            var step = summary.step;
            // Number is the one-based form of the zero-based step, so step 0 displays as mission 1
            // of Missions.Length.
            model.Mission = new MissionView
            {
                Step   = step,
                Number = step + 1,
                Count  = GameText.Missions.Length,
                Title  = GameText.Mission(step, world, true).Item1,
                Detail = GameText.Mission(step, world, true).Item2,
                Goal   = GameText.MissionGoal(step),
            };
            // Total plants across all hexes, as counted in the summary.
            var plants = summary.plants;

            // While the tutorial field is presented, the panel counts that field's hexes and plants.
            var tutorial  = Tutorial.Of(site, world);
            // Only an unwon Soldera tutorial swaps in its own site; in every other case presented
            // stays null and the project-wide figures are used.
            var presented = tutorial is { IsSoldera: true, Won: false } ? tutorial.Site : null;
            // For the tutorial field, plants are summed per hex from byHex, and a hex missing from
            // the map counts as zero.
            model.Stewardship = new StewardshipView
            {
                Hexes     = presented?.area.Count ?? site.ProjectCellCount,
                Plants    = presented == null ? plants
                                               : presented.area.Sum(id => summary.byHex != null && summary.byHex.TryGetValue(id, out var n) ? n : 0),
                Pests     = PestCounts.ReadAll(world, site),
                Materials = MaterialsView.Read(world, (source as IJobSource)?.ServerNowMs ?? 0L),
            };

            // ---- tools --------------------------------------------------------------
            model.Tools = new ToolView
            {
                Tool           = source.Tool,
                Species        = source.Species,
                FenceMode      = source.FenceMode,
                FenceAnchor    = source.FenceAnchor?.index,
                FenceHint      = source.FenceHint(),
                ShiftHeld      = source.ShiftHeld,
                MoveHeld       = source.MoveHeld,
                ForceRaze      = source.ForceRaze,
            };

            // ---- pouch --------------------------------------------------------------
            var slots = bank?["pouch"] as JArray is { } array
                ? array.OfType<JObject>().ToList()
                : new List<JObject>();
            // Without a job server, jobNow is 0, and that zero is passed to every seed count and
            // freshness call below.
            var liveServer = source as IJobSource;
            var jobNow = liveServer?.ServerNowMs ?? 0L;
            // Looked up once and reused for every slot and species, so all seed figures in one
            // frame share the same half-life.
            var freshHalfLife = SiteRules.FreshHalfLife(world);
            model.Pouch = slots.Select((slot, index) =>
            {
                // A slot with no species keeps a null Name and is never Unnamed or Active.
                var id = (string)slot["species"];
                var spec = catalog.Get(id);
                // Seeds is the bank-wide count for the species, clamped at zero. SlotSeeds is this
                // slot only: fresh seeds cut to an int plus dry ones, so 2.7 fresh and 3 dry shows
                // 5.
                var pouchSlot = new PouchSlotView
                {
                    Index     = index,
                    SlotId    = (string)slot["id"],
                    Species   = id,
                    Name      = id == null
                        ? null
                        : TutorialNames.Display(site, world, id, spec?.name ?? id),
                    Unnamed   = id != null && TutorialNames.Unnamed(site, world, id),
                    Seeds     = Math.Max(0, SiteRules.SeedCount(bank, id, jobNow, freshHalfLife)),
                    SlotSeeds = (int)SiteRules.Fresh(slot, jobNow, freshHalfLife) + ((int?)slot["dry"] ?? 0),
                    GroundCover = spec?.isGroundCover ?? false,
                    Active    = id != null && source.Tool == Tool.Plant && source.Species == id,
                };
                // Index is set before the tutorial filter below, so it keeps the slot's position
                // in the raw pouch array and visible indices can have gaps.
                return pouchSlot;
            })
            .Where(slot => !(tutorial?.SlotWaits(bank, slot.Species, jobNow, freshHalfLife) ?? false))
            .ToList();
            // Counted from the unfiltered slots, not from the visible Pouch.
            model.PouchSlots = slots.Count;
            // Ends with "|" and BankAvailable, so toggling the bank changes the key even when no
            // slot does.
            model.PouchKey = string.Join(";", model.Pouch.Select(s =>
                $"{s.SlotId}:{s.Species}:{s.Name}:{s.Seeds}:{s.SlotSeeds}:{s.Active}")) + $"|{model.BankAvailable}";

            // Species with seeds on hand, or carried stock the tutorial is not holding back.
            var held = new HashSet<string>(
                SiteRules.CarriedStocks(bank).Select(stock => (string)stock["species"])
                         .Where(id => id != null));
            // Because && binds tighter than ||, a species is listed when it has a positive seed
            // count, or when it is held and the tutorial is not holding it back.
            model.Carried = catalog.Species
                .Where(s => SiteRules.SeedCount(bank, s.id, jobNow, freshHalfLife) > 0
                         || held.Contains(s.id) && !(tutorial?.SlotWaits(bank, s.id, jobNow, freshHalfLife) ?? false))
                .Select(s =>
                {
                    // Fresh and dry come from SeedParts, while Seeds calls SeedCount separately
                    // with the same bank, time and half-life.
                    var (fresh, dry) = SiteRules.SeedParts(bank, s.id, jobNow, freshHalfLife);
                    return new CarriedView
                    {
                        Species = s.id,
                        Name    = TutorialNames.Display(site, world, s.id, s.name),
                        Unnamed = TutorialNames.Unnamed(site, world, s.id),
                        Seeds   = SiteRules.SeedCount(bank, s.id, jobNow, freshHalfLife),
                        Fresh   = (int)fresh,
                        Dry     = (int)dry,
                        Form    = s.form,
                        GroundCover = s.isGroundCover,
                    };
                }).ToList();
            // Passes the catalog too, so the total is not limited to the species listed in
            // Carried.
            model.TotalCarried = SiteRules.TotalCarried(bank, catalog, jobNow, freshHalfLife);

            // ---- selection ----------------------------------------------------------
            using (PerfMarkers.HudSelectionView.Auto())
                model.Selection = source.SelectedCell is { } cell ? Select(source, cell, world) : null;

            // ---- jobs ---------------------------------------------------------------
            if (liveServer != null)
            {
                // One chip per verb, counts summed across the verb's running jobs.
                foreach (var verb in new[] { JobVerb.Plant, JobVerb.Raze, JobVerb.Fertilize,
                                             JobVerb.Fence, JobVerb.Collect, JobVerb.Delete,
                                             JobVerb.Unfence, JobVerb.Mend })
                {
                    // A null Jobs collection makes jobs null, which is skipped just like an empty
                    // list.
                    var jobs = liveServer.Jobs?.Handles
                        .Where(handle => handle.Verb == verb && handle.RunningAt(jobNow)
                                         && !handle.StalledAt(jobNow))
                        .ToList();
                    // Verbs with no running, unstalled jobs get no chip, so JobsOf returns null
                    // for them.
                    if (jobs is null || jobs.Count == 0) continue;
                    // Done and Total add up across all of the verb's jobs; for Plant the chip
                    // shows only the first job's species.
                    model.Jobs.Add(new JobVerbView
                    {
                        Verb    = verb,
                        Running = jobs.Count,
                        Done    = jobs.Sum(handle => handle.DoneAt(jobNow)),
                        Total   = jobs.Sum(handle => handle.ShownTotal(jobNow)),
                        Label   = SiteController.JobLabel(verb),
                        Species = verb == JobVerb.Plant ? jobs[0].Species : null,
                    });
                }

                // Every running job is listed, stalled ones included, ordered by StartedAtMs so
                // the oldest comes first.
                if (liveServer.Jobs != null) foreach (var handle in liveServer.Jobs.Handles
                             .Where(handle => handle.RunningAt(jobNow))
                             .OrderBy(handle => handle.StartedAtMs))
                    model.Queue.Add(new JobQueueView
                    {
                        Id      = handle.Id,
                        Verb    = handle.Verb,
                        Label   = SiteController.JobLabel(handle.Verb),
                        Done    = handle.DoneAt(jobNow),
                        Total   = handle.ShownTotal(jobNow),
                        Waiting = handle.Times.Waiting(jobNow),
                    });

                // The filter and its label are refreshed together, so the label always matches the
                // filter in use.
                model.CollectFilter = liveServer.CollectFilter;
                model.CollectFilterLabel = SiteController.CollectFilterLabel(liveServer.CollectFilter);
                model.RazeFilter    = liveServer.RazeFilter;
                model.RazeFilterLabel = SiteController.RazeFilterLabel(liveServer.RazeFilter);
                // Only built when there is a job server; otherwise RazeConfirmation stays null.
                model.RazeConfirmation = RazeConfirmationView.Build(
                    catalog, world, liveServer.PendingRaze, liveServer.RazeFilter, site);
            }

            // ---- transient notices --------------------------------------------------
            model.Problem           = source.LastProblem;
            // Notices are copied every frame; the HUD tells new ones apart by the sequence
            // counters.
            model.ProblemSequence   = source.ProblemSequence;
            model.JobSummary        = source.LastJobSummary;
            model.JobSummarySequence = source.JobSummarySequence;
            model.Notice            = source.LastNotice;
            model.NoticeSequence    = source.NoticeSequence;

            // ---- select-to-use --------------------------------------------------------------
            model.SelectThenAct = source is ISelectionSource selectable
                ? SelectView.Build(model, source, selectable)
                : new SelectView();

            // Selection is null when no hex is selected.
            return model;
        }

        /// <summary>Pre-compute the per-world summary (mission step and plant counts) for a later
        /// <see cref="Build"/>.</summary>
        public static void Prepare(JObject world, SiteData site)
        {
            // Warms the same table Build reads, so a later Build for this world object reuses the
            // entry. Does nothing for a null world.
            if (world != null) WeakTables.GetOrBuild(Summaries, world, w => Summarize(w, site));
        }

        // ---- per-world summaries ---------------------------------------------------------
        // Keyed by the world object, so each world is summarised once.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<JObject, System.Lazy<Summary>>
            Summaries = new System.Runtime.CompilerServices.ConditionalWeakTable<JObject, System.Lazy<Summary>>();

        /// <summary>
        /// Mission step and plant counts for one world. Later summaries may share its byHex map
        /// through the persistent map.
        /// </summary>
        private sealed class Summary
        {
            /// <summary>
            /// Zero-based mission step.
            /// </summary>
            public int step;
            public int plants;
            /// <summary>
            /// FenceHash of the world this summary describes; compared to decide whether loops can
            /// carry over.
            /// </summary>
            public ulong fenceHash;
            /// <summary>
            /// Null means the closed fence loops have not been counted yet; counting happens only
            /// if MissionStep asks for it.
            /// </summary>
            public int? loops;
            /// <summary>
            /// Each patch assigns the map returned by SetItem or Remove, so a basis summary's map
            /// is never assigned to.
            /// </summary>
            public PersistentMap<string, int> byHex;  // plants per hex
        }

        // Guards the list of recent summaries; never held around the summarising itself.
        private static readonly object SummaryGate = new object();
        // The most recent summaries, newest first, searched for one the next world descends from.
        private static readonly List<(WeakReference<JObject> Tree, Summary Summary)> recentSummaries =
            new List<(WeakReference<JObject>, Summary)>();

        /// <summary>
        /// Finds the newest remembered world that this one descends from and patches only the
        /// changed hexes; with no match it counts every hex from scratch. Either way the result is
        /// remembered as the newest entry.
        /// </summary>
        private static Summary Summarize(JObject world, SiteData site)
        {
            // Per-hex plant data; may be null, in which case the full count below finds nothing.
            var plantsByCell = WorldCells.Of(world);

            // Reuse a recent summary this world descends from, patching only the hexes that changed.
            Summary basis = null;
            HashSet<string> changed = null;
            var wholeWorld = true;
            // The gate covers only the search; the patching and counting below run outside the
            // lock.
            lock (SummaryGate)
                foreach (var recent in recentSummaries)
                {
                    // Entries whose world has been collected are skipped, though they stay in the
                    // list until pushed past the cap.
                    if (!recent.Tree.TryGetTarget(out var recentTree)) continue;
                    // The first match wins, and the list is ordered newest first. wholeWorld tells
                    // whether more than per-hex data changed.
                    if (!WorldChange.TryGetSince(recentTree, world, out changed, out wholeWorld, false)) continue;
                    basis = recent.Summary;
                    break;
                }

            var v = new Summary();
            if (basis != null)
            {
                var byHex = basis.byHex;
                v.plants = basis.plants;
                // Example: basis plants is 10 and hex A held 3 and now holds 5, so the total
                // becomes 10 − 3 + 5 = 12 and A maps to 5. A hex that drops to 0 is removed from
                // the map.
                foreach (var cell in changed)
                {
                    v.plants -= byHex.TryGetValue(cell, out var before) ? before : 0;
                    var now = SiteRules.Entries(plantsByCell?[cell]).Count;
                    byHex = now > 0 ? byHex.SetItem(cell, now) : byHex.Remove(cell);
                    v.plants += now;
                }
                v.byHex = byHex;
                // Recomputed every time, because the fence can change without any plant hex
                // changing.
                v.fenceHash = FenceHash(world);
                // The fence-loop count carries over while the fence is unchanged and is recounted
                // only when it moved.
                v.loops = v.fenceHash != basis.fenceHash ? null : basis.loops;
                // If only hexes changed, the mission step is reused as is. Otherwise it is
                // recomputed, and fence loops are counted lazily through the callback.
                v.step = wholeWorld
                    ? SiteRules.MissionStep(world, () => v.loops ??= SiteRules.ClosedFenceLoops(world, site))
                    : basis.step;
            }
            else
            {
                // Full count: hexes with no entries are left out of the map, so byHex holds only
                // positive counts.
                var counts = new Dictionary<string, int>();
                if (plantsByCell != null) foreach (var (id, hex) in plantsByCell)
                {
                    var count = SiteRules.Entries(hex).Count;
                    if (count == 0) continue;
                    counts[id] = count;
                    v.plants += count;
                }
                v.byHex = PersistentMap<string, int>.From(counts);
                v.fenceHash = FenceHash(world);
                // The loop count is passed as a callback, so ClosedFenceLoops runs only if
                // MissionStep invokes it.
                v.step = SiteRules.MissionStep(world, () => v.loops ??= SiteRules.ClosedFenceLoops(world, site));
            }

            lock (SummaryGate)
            {
                // Newest summaries go first, matching the search order above.
                recentSummaries.Insert(0, (new WeakReference<JObject>(world), v));
                // Keeps at most 16 recent summaries and drops the oldest.
                if (recentSummaries.Count > 16) recentSummaries.RemoveAt(recentSummaries.Count - 1);
            }
            return v;
        }

        /// <summary>FNV-1a hash over the fence's post and segment hex IDs, used to tell whether
        /// the fence changed between two worlds.</summary>
        private static ulong FenceHash(JObject world)
        {
            // The standard FNV-1a 64-bit prime is used below; a null world still hashes the two
            // section separators.
            const ulong basis = 14695981039346656037ul;   // the FNV-1a 64 offset basis
            const ulong prime = 1099511628211ul;
            var h = basis;
            foreach (var name in new[] { "fencePosts", "fenceSegments" })
            {
                // Mixing 0xFF before each array keeps the two sections apart, so a hex ID moving
                // from posts to segments changes the hash.
                h = (h ^ 0xFF) * prime;
                if (world?[name] is JArray a)
                    foreach (var t in a)
                    {
                        // Non-string tokens are skipped entirely and add no separator.
                        if (t.Type != JTokenType.String) continue;  // only hex IDs are hashed
                        foreach (var ch in (string)t) h = (h ^ ch) * prime;
                        // Example: ["ab"] mixes a, b, separator, while ["a","b"] mixes a,
                        // separator, b, separator, so the two hash differently.
                        h = (h ^ '\u001f') * prime;  // the element boundary: ["ab"] must not hash "a","b"
                    }
            }
            return h;
        }

        /// <summary>Everything the hex panel needs about one selected hex.</summary>
        private static SelectionView Select(ISiteSource source, Cell cell, JObject world)
        {
            // The hex's plant record may be null; later steps read from it with null-conditional
            // access.
            var plantCell = WorldCells.Hex(world, cell.index);
            var cellPlants = SiteRules.Entries(plantCell);
            // Only fence posts are checked; a hex lying on a fence segment alone is not flagged.
            var hasFence = (world?["fencePosts"] as JArray)?.Any(p => (string)p == cell.index)
                           ?? false;
            // Per-plant shade results, computed once per plant and shared by every control.
            System.Collections.Generic.Dictionary<string, (double Speed, double Crowd)> shades = null;
            // Filled at most once per Select call by the ??= inside scale, then shared by every
            // tree on the hex.
            List<ForestShade.Crown> around = null;  // the hex's crown scan, built on first use
            // True only when there is a site, it has a tutorial, and that tutorial holds this hex.
            var heldYard = source.Site is { } yardSite
                           && Tutorial.Of(yardSite, world) is { } yardTutorial
                           && yardTutorial.Holds(cell.index);
            // Under a seed-gated tutorial, every resident's SeedCapacity is shown as 0.
            var gated = Tutorial.Of(source.Site, world) is { SeedsGated: true };
            var enhanced = source.EnhancedPlants(cell.index);
            // The cell's own plantable flag can be overridden by ShutField, depending on whether
            // the tutorial field is open.
            var plantable = cell.plantable && !source.Site.ShutField(cell, Tutorial.FieldOpen(source.Site, world));

            // Memoises each plant's shade and crowd results by plant id in shades. Plants without
            // an id are recomputed on every call. Relies on shades being assigned further down
            // before the first call.
            System.Func<JObject, (double Speed, double Crowd)> scale = plant =>
            {
                var plantId = (string)plant["id"];
                if (plantId != null && shades.TryGetValue(plantId, out var hit)) return hit;
                var side = WorldAnchors.StepTime(world);
                var (_, speed, crowd) = ForestShade.Of(world, source.Site, source.Catalog, cell.index, plant, side,
                    around ??= ForestShade.CrownsAround(world, source.Site, source.Catalog, cell.index, side));
                if (plantId != null) shades[plantId] = (speed, crowd);
                return (speed, crowd);
            };

            // The default titles: fence post beats unplantable, which beats empty. Status puts a
            // building first; soil may refine both below.
            var view = new SelectionView
            {
                Index        = cell.index,
                Plantable    = plantable,
                FencePost    = hasFence,
                EmptyTitle   = hasFence ? "Fence post"
                               : !plantable
                                 ? "Not for planting" : "Empty hex",
                PlantCount   = cellPlants.Count,
                SeedsReady   = cellPlants.Sum(e => (int?)e.Item2["seeds"] ?? 0),
                PlantsWithSeeds = cellPlants.Count(e => ((int?)e.Item2["seeds"] ?? 0) > 0),
                MovableTreeId = (string)SiteRules.MovableTree(plantCell, source.SelectedResidentId)?["id"],
                Groups       = new List<ResidentGroupView>(),
                Goats        = source.GoatsInCell(cell.index),
                Cows         = source.CowsInCell(cell.index),
                Building     = cell.infrastructure is { Count: > 0 },
                Fertilized   = (bool?)plantCell?["fertilized"] == true,
                Status       = cell.infrastructure is { Count: > 0 } ? "Building"
                               : hasFence ? "Fence post"
                               : plantable ? "Open" : "Not for planting",
                Labels       = HexLabels.Of(source.Site, world, cell, source.Catalog),
                CollectSeeds = cellPlants.Sum(e => (int?)e.Item2["seeds"] ?? 0),
            };
            // With a job server, Collect reports what its filter would actually gather and skip.
            if (source is IJobSource plannedCollect)
            {
                // Replaces the plain sum of all seeds on the hex with what the filter would
                // gather, and records the skipped count.
                var collectPlan = SiteRules.CollectByFilter(world, cell, plannedCollect.CollectFilter,
                    source.Catalog);
                view.CollectSeeds = collectPlan.Seeds;
                view.CollectSkipped = collectPlan.Skipped;
            }
            // Collect needs both seeds to gather and an available bank.
            view.CanCollect = view.CollectSeeds > 0 && source.BankAvailable;
            view.CanShoo    = view.Goats + view.Cows > 0;

            // The server's clock when there is one, otherwise the world's step time.
            var liveTime = (source as IJobSource)?.ServerNowMs is long serverNow && serverNow > 0
                ? serverNow
                : WorldAnchors.StepTime(world);

            // Species on the hex that the catalog does not list get a group of their own.
            var wildSown = cellPlants.Select(e => (string)e.Item2["species"])
                                .Where(id => id != null && source.Catalog.Get(id) == null)
                                .Distinct()
                                .Select(id => new SpeciesCatalog.Entry { id = id, name = id });
            // The crown scan is started afresh before any resident asks for shade.
            around = null;
            // The cache persists across frames for the same world, site, catalog and hex, so shade
            // is worked out once per plant and reused.
            shades = SelectedShade.For(world, source.Site, source.Catalog, cell.index);
            // Catalog species come first in catalog order, and species the catalog does not list
            // are appended after them, named by their id.
            foreach (var species in source.Catalog.Species.Concat(wildSown))
            {
                var own = cellPlants.Where(e => (string)e.Item2["species"] == species.id).ToList();
                if (own.Count == 0) continue;
                // The fallback heights for residents whose own PlantHeights come back null.
                var authoredHeights = source.AuthoredHeights(species.id);
                view.Groups.Add(new ResidentGroupView
                {
                    Species = species.id,
                    Name = TutorialNames.Display(source.Site, world, species.id, species.name),
                    Residents = own.Select(e =>
                    {
                        var id = (string)e.Item2["id"];
                        var preExisting = (bool?)e.Item2["preExisting"] == true;
                        var plantHeights = (source.PlantHeights(e.Item2) ?? authoredHeights)?
                            .Select(height => (double)height).ToArray();
                        double? mapped = source.MappedHeight(e.Item2);
                        var heightNow = SiteRules.PlantHeights(e.Item2, species, plantHeights, mapped).Item1;
                        long? seedDropAt = null;
                        // SeedDropAt stays null without a readable anchor, without a positive live
                        // time, or when the evaluation gives no drop time.
                        if (WorldAnchors.PlantAnchor.TryRead(e.Item2, out var snap) && liveTime > 0
                            && WorldAnchors.Evaluate(snap, liveTime).SeedDropAt is { } seedAt)
                            seedDropAt = (long)seedAt;
                        // Only trees outside a held yard are shaded; everything else grows at full speed.
                        var (shadeSpeed, crowdSpeed) = e.Item1 != "tree" || source.Site == null || heldYard
                            ? (1.0, 1.0)
                            : scale(e.Item2);
                        // Time left before a suppressed plant dies, clamped at 0. Example:
                        // suppressedAt 1000, lifetime 5000, liveTime 4000 gives 2000 ms.
                        var diesInMs = (long?)e.Item2["suppressedAt"] is { } suppressedAt && liveTime > 0
                            ? (long?)Math.Max(0L, suppressedAt
                                + ForestShade.SuppressedLifetimeMsOf(species,
                                    source.Site?.catalogStageTimes ?? false) - liveTime)
                            : (long?)null;
                        // A dying plant shows ShadeSpeed 0. Size defaults to 1, and
                        // NextSeedPercent floors, so progress 0.456 shows 45.
                        return new ResidentView
                        {
                            Id           = id,
                            Slot         = e.Item1,
                            Species      = species.id,
                            Name         = TutorialNames.Display(source.Site, world, species.id, species.name),
                            Size         = (int?)e.Item2["growth"] ?? 1,
                            AdultHeight  = SiteRules.AdultHeight(e.Item2, species, authoredHeights),
                            Height       = SiteRules.HeightLine(e.Item2, species, plantHeights, mapped),
                            HeightNow    = heightNow is { } now ? SiteRules.OneDecimal(now) + " m" : null,
                            AdultHeightNote = SiteRules.AdultHeightTooltip(e.Item2, species, authoredHeights),
                            Seeds        = (int?)e.Item2["seeds"] ?? 0,
                            SeedCapacity = gated ? 0
                                         : SiteRules.SeedCapacity(e.Item2, enhanced.TryGetValue(id ?? "", out var ripe) && ripe),
                            NextSeedPercent = (int)Math.Floor(WorldAnchors.SeedProgressAt(e.Item2, liveTime) * 100.0),
                            SeedDropAt   = seedDropAt,
                            ShadeSpeed   = diesInMs.HasValue ? 0.0 : shadeSpeed,
                            ShadeDiesInMs = diesInMs,
                            CrowdSpeed   = crowdSpeed,
                            Mapped       = preExisting,
                            Movable      = e.Item1 == "tree" && !preExisting,
                            Selected     = source.SelectedResidentId == id,
                        };
                    }).ToList(),
                });
            }

            // Wild ground cover currently on the hex, in catalog order.
            view.Wild = new List<WildPlantView>();
            // The wild section, soil level and seed bank all read from this one step time, not
            // from the server clock.
            var wildStepTime = WorldAnchors.StepTime(world);
            // Only the slots and growth stage come from here; species missing from this list show
            // 0 for both.
            var wildThrown = GroundCoverSlots.WildPlants(cell, plantCell, source.Catalog, wildStepTime, "hawaii");
            view.GroundCoverSlots = GroundCoverSlots.SlotsUsed(cell, plantCell);
            var wildNow = GroundCoverSlots.WildSpeciesNow(cell, plantCell, source.Catalog);
            // Only species currently growing wild on the hex are listed, in catalog order.
            foreach (var species in source.Catalog.Species.Where(s => wildNow.Contains(s.id)))
            {
                var thrown = wildThrown.Find(w => w.Species == species.id);
                var (wildCap, wildPeriodMs) = SiteRules.WildSeedProfile(species, "hawaii");
                var wildSeeds = SiteRules.WildSeedsAvailable(world, cell.index, species.id, species, wildStepTime, "hawaii");
                // Wild seeds land on a fixed cycle counted from the hex's seed clock.
                var wildClock = SiteRules.WildSeedClock(world, cell.index, species.id);
                // The cycle percent is 0 when seeds are full, the clock is unset, or the clock
                // lies ahead. Example: step 250000, clock 100000, period 60000 gives 150000 %
                // 60000 = 30000, which is 50%.
                view.Wild.Add(new WildPlantView
                {
                    Species = species.id,
                    Name    = species.name,
                    Status  = species.Status("hawaii"),
                    Slots   = thrown?.Slots ?? 0,
                    Stage   = thrown?.Growth ?? 0,
                    Seeds   = wildSeeds,
                    SeedCapacity = wildCap,
                    NextSeedPercent = wildSeeds >= wildCap || wildClock is null || wildStepTime < wildClock.Value ? 0
                        : (int)((wildStepTime - wildClock.Value) % wildPeriodMs * 100 / wildPeriodMs),
                });
            }

            // ---- soil ---------------------------------------------------------------
            if (source.Catalog != null)
                view.SoilLevel = SoilValue.Level(world, source.Site, source.Catalog, cell.index, wildStepTime);
            // Only a plantable hex without a fence post shows a soil level; a building keeps its
            // "Building" status.
            if (view.SoilLevel is { } level && plantable && !hasFence)
            {
                view.EmptyTitle = string.Concat("Empty hex · ", SoilValue.Name(level));
                if (!view.Building) view.Status = SelectView.Capital(SoilValue.Name(level));
            }
            if (source.Site is not null && source.Catalog is not null)
            {
                // Requires both a site and a catalog; without them the soil text, weed pressure
                // and native seeds stay unset.
                var reading = SoilBank.Read(world, source.Site, source.Catalog, cell.index, wildStepTime, "hawaii");
                view.WeedPressure = reading.WeedPressure;
                view.NativeSeeds = reading.Natives.Select(source.Catalog.Name).ToList();
                // The soil level line appears only when there is a level, and an empty native list
                // reads "none".
                view.Soil = (view.SoilLevel is { } soilLevel ? SoilValue.Line(soilLevel) + "\n" : "")
                            + "Weed pressure: " + reading.WeedPressure
                            + "\nNative seeds in soil: "
                            + (view.NativeSeeds.Count > 0 ? string.Join(", ", view.NativeSeeds) : "none");
                view.SoilTooltip = "Soil seed bank · weed pressure: invasive seeds · natives sprout, weeds outside tutorials";
            }
            // One entry per species in the order first met, with a count suffix only for more than
            // one, such as "name ×3".
            view.Summary = string.Join(" · ", cellPlants
                .GroupBy(e => (string)e.Item2["species"])
                .Select(g => source.Catalog.Name(g.Key) + (g.Count() > 1 ? $" ×{g.Count()}" : "")));
            // The HUD compares this key to decide whether to repaint. The shade countdown is keyed
            // in minutes rounded up, so 60001 ms becomes 2, and a null countdown stays empty.
            view.Key = $"{cell.index}|{string.Join(",", view.Labels)}|{hasFence}|{plantable}"
                     + $"|{view.Goats}|{view.Cows}|{view.Fertilized}|{source.SelectedResidentId}|"
                     // Every plant individually, so changes that net out still repaint.
                     + string.Join(";", view.Groups.SelectMany(g => g.Residents).Select(r =>
                         // The shade countdown is keyed in whole minutes, rounded up.
                     $"{r.Id}:{r.Size}:{r.Seeds}:{r.SeedCapacity}:" +
                     $"{r.NextSeedPercent}:{r.AdultHeight}:{r.Height}:" +
                     $"{r.ShadeSpeed}:{(r.ShadeDiesInMs + 59999) / 60000}:" +
                     $"{r.CrowdSpeed}"))
                     + "|" + string.Join(";", view.Wild.Select(w =>
                     $"{w.Species}:{w.Seeds}:{w.NextSeedPercent}:{w.Slots}:{w.Stage}"))
                     // Collect's yield and skips, the filter, and the soil readings.
                     + $"|{view.CollectSeeds}:{view.CollectSkipped}:{(source as IJobSource)?.CollectFilter}"
                     + $"|{view.GroundCoverSlots}|{view.Soil}|{view.SoilLevel}";
            return view;
        }

        /// <summary>Per-plant shade results for the selected hex, kept while the world, site,
        /// catalog and hex stay the same and started afresh when any of them changes.</summary>
        private static class SelectedShade
        {
            /// <summary>
            /// Process-wide static state shared by every Select call; the world is held only
            /// through a weak reference.
            /// </summary>
            private static SiteData site;
            private static SpeciesCatalog catalog;
            private static string hex;
            /// <summary>The shade results for this hex, emptied when the inputs change.</summary>
            public static Dictionary<string, (double Speed, double Crowd)> For(JObject world, SiteData site,
                SpeciesCatalog catalog, string hex)
            {
                // The same dictionary is returned only when world, site and catalog are the same
                // instances and the hex matches ordinally.
                if (SelectedShade.world.TryGetTarget(out var remembered) && ReferenceEquals(world, remembered)
                    && ReferenceEquals(site, SelectedShade.site) && ReferenceEquals(catalog, SelectedShade.catalog)
                    && string.Equals(hex, SelectedShade.hex, StringComparison.Ordinal))
                    return speeds;
                // On any change, the inputs are remembered and a new, empty ordinal-keyed
                // dictionary replaces the old one.
                SelectedShade.world.SetTarget(world);
                SelectedShade.site = site; SelectedShade.catalog = catalog; SelectedShade.hex = hex;
                return speeds = new Dictionary<string, (double Speed, double Crowd)>(StringComparer.Ordinal);
            }
            /// <summary>
            /// A weak reference, so remembering the world does not keep it alive.
            /// </summary>
            private static readonly WeakReference<JObject> world = new WeakReference<JObject>(null);
            private static Dictionary<string, (double Speed, double Crowd)> speeds
                = new Dictionary<string, (double Speed, double Crowd)>();
        }
    }
}
