/*
 * Keeps the client's view of one player's timed jobs and checks each new request against a world
 * snapshot before sending it through the host. After sending, it adds a locally predicted record
 * and then folds in every confirmed world the host passes to Confirmed. Verb jobs carry a schedule
 * record whose times drive Tick, ActiveBars and PredictedItems. Planting walks keep a WalkTrack:
 * the confirmed progress plus this side's unanswered ops, which WalkOf and a Run fold step by
 * step. When the server refuses an optimistic edit, Resolved restores confirmed records and
 * replays still-pending cancels and pace changes in send order. Version bumps on every change so
 * caches keyed on it recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// Client half of the server's jobs: plans and sends them, predicts
    /// their progress between confirmations, and reconciles with every
    /// confirmed world it is handed.
    /// </summary>
    public sealed partial class ActionJobs
    {
        /// <summary>
        /// Every clock, world, site, catalog and send goes through this host; nothing here keeps
        /// its own copy of the world.
        /// </summary>
        private readonly IJobHost host;
        public Func<JobHandle, long, JobStall> StallOf;
        /// <summary>
        /// Turns a stable problem code into display words.
        /// </summary>
        public Func<string, string> ProblemText;

        /// <summary>
        /// Cache key for queuedRazes: Version, the handle count and a sum over razes that moves as
        /// items complete, so the cached set is rebuilt only when one of them changes.
        /// </summary>
        private (int, int, int) queuedRazesKey;
        private HashSet<string> queuedRazes;

        /// <summary>Walks up to this many cells long report each skipped cell.</summary>
        public const int FlashUpToHexes = 7;
        /// <summary>
        /// One counter shared by walk ops and walk pace changes, so a Run can order ops that fall
        /// at the same time by the order they were sent.
        /// </summary>
        private int walkOpSequence;
        /// <summary>
        /// The fold last made by NewRun; while set, WalkOf answers from its lane states instead of
        /// recomputing. Each NewRun replaces it.
        /// </summary>
        private Run currentRun;

        /// <summary>
        /// Words for a stable problem code; none for a code that stays unsaid.
        /// </summary>
        private string Words(string reason)
        {
            // An unsaid code yields no words, but SetProblem still stores the code itself in
            // LastReason.
            if (GameText.Unsaid(reason)) return null;
            // The consumer's delegate is asked first; GameText.Problem supplies the words when no
            // delegate is set or it returns null.
            return ProblemText?.Invoke(reason) ?? GameText.Problem(reason);
        }

        /// <summary>
        /// Bumps on everything that changes what an answer would be: a job
        /// arriving, leaving, or being stopped; a walk's cursor moving. A consumer
        /// keys its own cache on this before it asks for anything.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>
        /// Called whenever the handle list, a walk's ops or a walk's pending paces change; caches
        /// only compare it for equality.
        /// </summary>
        internal void Touch() { Version++; }

        /// <summary>
        /// The jobs this player has running. Disappear from the list when
        /// they finish.
        /// </summary>
        private readonly List<JobHandle> handles = new List<JobHandle>();
        /// <summary>
        /// Highest simulatedAt seen in any confirmed world; it only ever rises. Items completing at
        /// or before it are announced as already confirmed.
        /// </summary>
        private long confirmedAt = long.MinValue;
        /// <summary>
        /// Starts at 1000; while it stays 1000, no itemMs is sent with starts or walks.
        /// </summary>
        private long newJobSpeed = 1000L;
        /// <summary>
        /// Pace requests sent but not yet answered: request id, send time, the schedule time they
        /// take effect and the speed. ReapplyPending replays them after an unwind.
        /// </summary>
        private readonly List<(string id, long at, long paceAt, long speed)> pendingPaces = new List<(string, long, long, long)>();
        /// <summary>
        /// Scratch list reused by RaiseStarts and ResolveUnpaid, so a StartsUnpaid set is never
        /// changed while it is being enumerated.
        /// </summary>
        private readonly List<int> startsResolved = new List<int>();
        /// <summary>
        /// Pace changes as the walk fold sees them: request id, send time, a sequence from
        /// walkOpSequence and the planting item time at the new speed. Dropped on refusal or once
        /// no longer pending.
        /// </summary>
        private readonly List<(string id, long at, int sequence, long speed)> walkPaces = new List<(string, long, int, long)>();
        /// <summary>
        /// NextHex results per walk id. A hit needs the very same world object and an unchanged
        /// next time, cursor, entry count and list length.
        /// </summary>
        private readonly Dictionary<string, (JObject world, long nextAt, int cursor, int entries, int listCount, string hex)> nextHexCache
            = new Dictionary<string, (JObject, long, int, int, int, string)>(StringComparer.Ordinal);

        public ActionJobs(IJobHost host)
        {
            this.host = host;
        }

        /// <summary>One item's outcome, raised once when the clock reaches it.</summary>
        public event Action<JobHandle, int> ItemCompleted;
        /// <summary>
        /// Raised for each item as it begins. Starts that RaiseStart withholds come later through
        /// RaiseStarts or ResolveUnpaid, and at most once each.
        /// </summary>
        public event Action<JobHandle, int> ItemStarted;

        /// <summary>
        /// Whether the item being announced now is already covered by the
        /// confirmed world. Valid only inside the two events above.
        /// </summary>
        public bool CompletingConfirmed { get; private set; }

        /// <summary>
        /// The species being announced now, for a walk's planting. Null
        /// otherwise. Valid only inside `ItemStarted` / `ItemCompleted`.
        /// </summary>
        public string CompletingSpecies { get; private set; }

        /// <summary>
        /// Fires as the confirmed book records skipped items, with their
        /// entries in order.
        /// </summary>
        public event Action<JobHandle, List<JObject>> ItemsSkipped;

        /// <summary>Fires for each cell a short walk skipped.</summary>
        public event Action<JobHandle, string> WalkSkipped;

        /// <summary>
        /// Fires when a start drops items the player asked for: the rest of
        /// what was asked goes ahead.
        /// </summary>
        public event Action<JobHandle, IReadOnlyList<(string Target, string Reason)>> ItemsDropped;

        /// <summary>The server's answer to a job started here.</summary>
        public event Action<JobHandle, int, IReadOnlyList<(string Target, string Reason)>> Answered;

        /// <summary>Fires once, when a job started here ends.</summary>
        public event Action<JobHandle> JobEnded;

        /// <summary>
        /// Raised after any change a view would show: a problem set, handles added or removed, or
        /// records replaced.
        /// </summary>
        public event Action Changed;

        // ----- what the last action said ----------------------------------

        /// <summary>The last problem, in display words.</summary>
        public string LastProblem { get; private set; }
        /// <summary>
        /// The stable code behind LastProblem; it can be set while LastProblem is null, for codes
        /// GameText leaves unsaid.
        /// </summary>
        public string LastReason { get; private set; }

        /// <summary>
        /// Passing null clears both the code and the words; successful starts and sends do this.
        /// </summary>
        private void SetProblem(string reason)
        {
            LastReason = reason;
            // Words are looked up once, here, so a later change to ProblemText does not alter a
            // stored problem.
            LastProblem = reason == null ? null : Words(reason);
        }

        /// <summary>
        /// A read-only view of the live list, so it changes as jobs arrive and leave.
        /// </summary>
        public IReadOnlyList<JobHandle> Handles => handles;

        internal SiteData Site => host.Site;

        /// <summary>The jobs still doing something.</summary>
        public IReadOnlyList<JobHandle> Running
        {
            // Builds a fresh list on each read, judged at the server clock.
            get { return handles.Where(handle => handle.RunningAt(host.ServerNowMs)).ToList(); }
        }

        /// <summary>How many jobs of a verb are still doing something.</summary>
        public int RunningCount(JobVerb verb)
        {
            // One clock reading is used for every handle, so all are judged at the same moment.
            long now = host.ServerNowMs;
            int count = 0;
            foreach (JobHandle handle in handles) if (handle.Verb == verb && handle.RunningAt(now)) count++;
            return count;
        }

        /// <summary>By id.</summary>
        public JobHandle Find(string id) { return handles.FirstOrDefault(handle => handle.Id == id); }

        /// <summary>Keys into the lexicon's action.</summary>
        public static string VerbName(JobVerb verb)
        {
            // Every verb not listed, Fence included, maps to "fence"; ParseVerb turns each of
            // these names back into the same verb.
            switch (verb)
            {
                case JobVerb.Plant: return "plant";
                case JobVerb.Raze: return "raze";
                case JobVerb.Fertilize: return "fertilize";
                case JobVerb.Collect: return "collect";
                case JobVerb.Delete: return "delete";
                case JobVerb.Unfence: return "unfence";
                case JobVerb.Mend: return "mend";
                case JobVerb.Weed: return "weed";
                case JobVerb.PickSeed: return "pickseed";
                case JobVerb.Guard: return "guard";
                case JobVerb.Unguard: return "unguard";
                case JobVerb.Mulch: return "mulch";
                default: return "fence";
            }
        }

        /// <summary>A verb the server would accept; null otherwise.</summary>
        public static JobVerb? ParseVerb(string verb)
        {
            // Unknown names give null; Confirmed skips book records whose verb parses to null.
            switch (verb)
            {
                case "plant": return JobVerb.Plant;
                case "raze": return JobVerb.Raze;
                case "fertilize": return JobVerb.Fertilize;
                case "fence": return JobVerb.Fence;
                case "collect": return JobVerb.Collect;
                case "delete": return JobVerb.Delete;
                case "unfence": return JobVerb.Unfence;
                case "mend": return JobVerb.Mend;
                case "weed": return JobVerb.Weed;
                case "pickseed": return JobVerb.PickSeed;
                case "guard": return JobVerb.Guard;
                case "unguard": return JobVerb.Unguard;
                case "mulch": return JobVerb.Mulch;
                default: return null;
            }
        }

        /// <summary>Items are centre-pairs.</summary>
        public static bool LineVerb(JobVerb verb) { return verb == JobVerb.Fence || verb == JobVerb.Unfence || verb == JobVerb.Mend; }

        /// <summary>Targets are read as a list of pairs.</summary>
        public static bool PairVerb(JobVerb verb) { return verb == JobVerb.Unfence || verb == JobVerb.Mend; }

        /// <summary>Nearest first, ties by index.</summary>
        public static List<SiteData.Cell> OrderByDistance(IEnumerable<SiteData.Cell> cells, double x, double z)
        {
            // Squared distance is enough for ordering. Ties go by ordinal index string, so for a
            // point at (0,0) the cells at (1,0) and (0,1) both score 1 and their index strings
            // decide the order.
            return cells.OrderBy(cell => (cell.x - x) * (cell.x - x) + (cell.z - z) * (cell.z - z))
                .ThenBy(cell => cell.index, StringComparer.Ordinal).ToList();
        }

        /// <summary>Seeds planned but not yet spent on a species.</summary>
        public long Reserved(string species, long nowMs)
        {
            // Counts only non-walk, unrefused plant jobs of this species; each handle's Times
            // gives what it still holds back at nowMs.
            long reserved = 0;
            foreach (JobHandle handle in handles)
            {
                // Walks are left out here; their seeds are drawn through UnreservedSeeds as each
                // beat plants.
                if (handle.Refused || handle.IsWalk || handle.Verb != JobVerb.Plant) continue;
                if ((string)handle.Record["species"] != species) continue;
                reserved += handle.Times.Reserved(nowMs);
            }
            return reserved;
        }

        /// <summary>
        /// Whether a running raze still has this raceway ahead of it.
        /// </summary>
        public bool RazeQueued(string hex, long nowMs) { return QueuedRazes(nowMs).Contains(hex); }
        private HashSet<string> QueuedRazes(long nowMs)
        {
            // The sum term gives each unrefused raze FirstAfter(now)*31 plus its last happening
            // item. A raze whose next item is 3 and whose last is 9 adds 102, so the key moves
            // when the clock passes an item.
            var key = (Version, handles.Count, handles.Sum(h => h.Refused || h.Verb != JobVerb.Raze ? 0 : h.Times.FirstAfter(nowMs) * 31 + h.Times.LastHappening));
            // Tuple equality compares all three parts; a hit returns the same set object as
            // before.
            if (queuedRazes != null && queuedRazesKey == key) return queuedRazes;
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (JobHandle handle in handles)
            {
                if (handle.Refused || handle.Verb != JobVerb.Raze || !handle.RunningAt(nowMs)) continue;
                IReadOnlyList<string> items = handle.Items;
                // Adds every item from the first not yet done, floored at 0, through the last that
                // will happen, bounded by the item count.
                for (int i = Math.Max(0, handle.Times.FirstAfter(nowMs)); i <= handle.Times.LastHappening && i < items.Count; i++) set.Add(items[i]);
            }
            queuedRazesKey = key;
            return queuedRazes = set;
        }

        // ----- starting a job --------------------------------------------------

        /// <summary>
        /// Leftover clippings too few for a mulch.
        /// </summary>
        private static string ClippingsBlocker(JObject world, long now)
        {
            // With no gameplay values in the world there is no blocker.
            IReadOnlyDictionary<string, long> values = GameplayConfig.WorldValues(world);
            // A zero or negative clippings need never blocks. Otherwise the first value of
            // CompostNow must reach it.
            if (values != null && values["mulch.clippingsTenths"] > 0
                && Materials.CompostNow(world, now, values).Item1 < values["mulch.clippingsTenths"]) return "not-enough-clippings";
            return null;
        }

        /// <summary>
        /// Everything about a start except sending it: the items kept and
        /// dropped, whether the first item would wait behind jobs already
        /// running, and the raze trim.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// Items that passed, in input order; for line verbs each is an "a|b" pair of hex ids.
            /// </summary>
            public readonly List<string> Kept = new List<string>();
            /// <summary>
            /// Kept parallel to Kept: one pick or one narrowed pick set per kept item, filled only
            /// when the options carried them.
            /// </summary>
            public readonly List<string> KeptPicks = new List<string>();
            public readonly List<List<string>> KeptPickSets = new List<List<string>>();
            /// <summary>
            /// Each refused item with its reason; for line verbs the target named is the pair's
            /// second end.
            /// </summary>
            public readonly List<(string Target, string Reason)> Dropped = new List<(string, string)>();
            /// <summary>
            /// Non-null means the whole start is refused and the other fields are incomplete.
            /// </summary>
            public string Reason;
            /// <summary>
            /// True when the first item would wait behind running jobs. Items are then judged only
            /// by place, since the world may change before they run.
            /// </summary>
            public bool Waits;
            /// <summary>
            /// Trim holds only if every item would take only ground. TrimTested records that the
            /// test ran, which Start needs to decide on a second pass.
            /// </summary>
            public bool Trim;
            public bool TrimTested;
            /// <summary>
            /// Seeds the pick would take, from PickShare; zero when the chosen plant is not found.
            /// </summary>
            public long PickSeeds;
        }

        /// <summary>
        /// Checks run cheapest first: shape of targets and options, sizes, duplicates, the job cap,
        /// the queue, filters, then each item against the world. The first failing check sets
        /// Reason and returns at once. Only host reads happen; nothing is sent or stored.
        /// </summary>
        public Plan PlanJob(JobVerb verb, IReadOnlyList<string> targets, JobOptions options, JObject world)
        {
            // Planting is a walk, so this is a caller error rather than a player refusal.
            if (verb == JobVerb.Plant) throw new ArgumentException("Plantings are walk jobs: use StartWalk or DryRun.", nameof(verb));
            var plan = new Plan();
            options = options ?? new JobOptions();
            SiteData site = host.Site;
            if (targets == null) { plan.Reason = "invalid-job"; return plan; }
            var items = new List<string>();
            if (verb == JobVerb.Fence)
            {
                // Consecutive targets become segments: [A, B, C] gives "A|B" and "B|C". A single
                // target gives no items and ends as job-empty.
                for (int i = 1; i < targets.Count; i++) items.Add(targets[i - 1] + "|" + targets[i]);
            }
            else if (PairVerb(verb))
            {
                // Pair verbs read targets as pairs; LinePairs returning null means a malformed
                // list.
                List<string> pairs = SiteRules.LinePairs(targets);
                if (pairs == null) { plan.Reason = "invalid-job"; return plan; }
                items.AddRange(pairs);
            }
            else items.AddRange(targets);
            IReadOnlyList<string> picks = options.Picks;
            // Picks are only for raze and collect: one per target, not combined with OnlySpecies
            // or Clear, each 1 to 100 characters.
            if (picks != null && (verb != JobVerb.Raze && verb != JobVerb.Collect
                || picks.Count != targets.Count || options.OnlySpecies != null
                || options.Clear || picks.Any(pick => string.IsNullOrEmpty(pick) || pick.Length > 100)))
            {
                plan.Reason = "invalid-job"; return plan;
            }
            IReadOnlyList<IReadOnlyList<string>> sets = options.PickSets;
            // Pick sets follow the same rules, cannot come with picks, and each set must be
            // non-null and non-empty.
            if (sets != null
                && (verb != JobVerb.Raze && verb != JobVerb.Collect || sets.Count != targets.Count
                    || picks != null || options.OnlySpecies != null || options.Clear
                    || sets.Any(set => set == null || set.Count == 0
                        || set.Any(pick => string.IsNullOrEmpty(pick) || pick.Length > 100))))
            {
                plan.Reason = "invalid-job"; return plan;
            }
            // Weed needs a parseable slot and exactly one target with no selection options; every
            // other verb must carry no slot.
            if (verb == JobVerb.Weed
                ? GroundCoverSlots.ParseWeedSlot(options.Slot) == null || targets.Count != 1 || picks != null || sets != null
                    || options.OnlySpecies != null || options.Clear
                : options.Slot != null)
            { plan.Reason = "invalid-job"; return plan; }
            // Pick-seed likewise needs a valid plant id and one target, and no other verb may
            // carry one.
            if (verb == JobVerb.PickSeed
                ? !JobSchedule.ValidPickPlant(options.PlantId) || targets.Count != 1 || picks != null || sets != null
                    || options.OnlySpecies != null || options.Clear
                : options.PlantId != null)
            { plan.Reason = "invalid-job"; return plan; }
            // Guard and unguard need a plant of 1 to 100 characters and one target; other verbs
            // must carry none.
            if (verb == JobVerb.Guard || verb == JobVerb.Unguard
                ? string.IsNullOrEmpty(options.Plant) || options.Plant.Length > 100 || targets.Count != 1 || picks != null || sets != null
                    || options.OnlySpecies != null || options.Clear
                : options.Plant != null)
            { plan.Reason = "invalid-job"; return plan; }
            if (verb == JobVerb.Mulch && (targets.Count != 1 || picks != null || sets != null
                || options.OnlySpecies != null || options.Clear)) { plan.Reason = "invalid-job"; return plan; }
            // The 5000 limit applies to items after segmenting and, separately, to the total of
            // all pick sets.
            if (items.Count == 0) { plan.Reason = "job-empty"; return plan; }
            if (items.Count > 5000) { plan.Reason = "job-too-long"; return plan; }
            if (sets != null && sets.Sum(set => set.Count) > 5000) { plan.Reason = "job-too-long"; return plan; }
            // With picks, a target counts as distinct per pick, so "h1#oak" and "h1#pine" may both
            // appear.
            List<string> keyed = picks != null ? targets.Select((target, index) => target + "#" + picks[index]).ToList() : targets.ToList();
            // Non-line verbs may not repeat a target. Pair verbs may not repeat a SegmentKey of
            // their two ends, and no pick set may repeat a pick. Fence segments are not checked
            // here.
            if (!LineVerb(verb) && keyed.Distinct().Count() != keyed.Count
                || PairVerb(verb) && items.Select(item =>
                    SiteRules.SegmentKey(item.Split('|')[0], item.Split('|')[1])).Distinct().Count() != items.Count
                || sets != null && sets.Any(set => set.Distinct().Count() != set.Count))
            { plan.Reason = "duplicate-target"; return plan; }

            // The cap counts live walks and running verb jobs alike; see CountsTowardCap.
            if (CountsTowardCap() >= 64) { plan.Reason = "too-many-jobs"; return plan; }
            // Judged against the world passed in, with every unrefused handle's unfinished places.
            string queueRefused = QueueRefusal(verb, items, world);
            if (queueRefused != null) { plan.Reason = queueRefused; return plan; }

            // Jobs naming exact picks skip filter validation, since they do not use a filter.
            bool prepared = picks != null || sets != null;
            if (!prepared && verb == JobVerb.Raze && !JobSchedule.RazeFilters.Contains(options.RazeFilter))
            { plan.Reason = "invalid-raze-filter"; return plan; }
            if (!prepared && verb == JobVerb.Collect && !SiteRules.CollectFilters.Contains(options.CollectFilter))
            { plan.Reason = "invalid-collect-filter"; return plan; }
            IReadOnlyList<string> only = options.OnlySpecies;
            if (only != null && (verb != JobVerb.Raze && verb != JobVerb.Collect
                || options.Clear || !SiteRules.ValidOnlySpecies(new JArray(only)))) { plan.Reason = "invalid-job"; return plan; }
            if (verb == JobVerb.Fence && items.Any(NotAdjacent)) { plan.Reason = "not-adjacent"; return plan; }

            long now = host.ServerNowMs;
            // Waiting means the queued start falls later than a start with nothing queued, both
            // computed at the same now.
            bool waits = QueuedStart(now, VerbName(verb)) > JobSchedule.StartTime(now, now, 1000L);
            Torlavex.Net.WorldCells.View cells = Torlavex.Net.WorldCells.Of(world);
            Tutorial tutorial = Tutorial.Of(site, world);
            // A world without these arrays gives empty sets rather than null.
            var posts = new HashSet<string>((world?["fencePosts"] as JArray)?.Select(p => (string)p) ?? Enumerable.Empty<string>());
            var removed = new HashSet<string>((world?["removedCanopyIds"] as JArray)?.Select(id => (string)id) ?? Enumerable.Empty<string>());
            if (verb == JobVerb.Raze)
            {
                IReadOnlyDictionary<string, long> razeValues = GameplayConfig.WorldValues(world);
                // The trim is only considered when the configured value exists and is below 10000.
                if (razeValues != null && razeValues.TryGetValue("jobs.raze.grassTimeBp", out long grassTimeBp) && grassTimeBp < 10000)
                {
                    // Judged over every item at once
                    long trimAt = Torlavex.Net.WorldAnchors.StepTime(world);
                    // Set even when Trim ends false, so Start can tell a failed trim from one
                    // never tried.
                    plan.TrimTested = true;
                    // Judged over every item, including those the loop below may drop; Start plans
                    // again over the kept ones when that could change the answer.
                    plan.Trim = Enumerable.Range(0, items.Count).All(index =>
                    {
                        SiteData.Cell cell = Cell(items[index]);
                        JToken hex = cells?[items[index]];
                        IReadOnlyCollection<string> leftovers = picks != null
                            ? new[] { picks[index] } : (sets?[index]?.ToList());
                        return JobSchedule.RazeTakesOnlyGround(cell, hex, leftovers, only, options.Clear,
                            options.RazeFilter, host.Catalog, trimAt, removed);
                    });
                }
            }
            // The fence-line set is built once and shared by every item's check in this plan.
            HashSet<string> lines = LineVerb(verb) ? SiteRules.FenceLines(world) : null;
            HashSet<string> broken = verb == JobVerb.Mend ? SiteRules.BrokenLines(world) : null;
            HashSet<string> oldLines = verb == JobVerb.Mend ? SiteRules.OldLines(world) : null;
            List<List<string>> keptSets = sets?.Select(set => set.ToList()).ToList();
            // The chosen plant among the residents of the single target; null when the cell is
            // unknown or the plant is gone.
            JObject pickPlant = verb == JobVerb.PickSeed && Cell(targets[0]) != null
                ? SiteRules.Residents(cells?[targets[0]]).FirstOrDefault(plant => (string)plant["id"] == options.PlantId) : null;
            // The second value of PickShare is the seed count, which sizes the pick and its item
            // time.
            long pickSeeds = pickPlant != null ? JobSchedule.PickShare(GameplayConfig.WorldValues(world), pickPlant).Item2 : 0;
            plan.PickSeeds = pickSeeds;
            // Each kept item appends its pick or set in the same step, so KeptPicks and
            // KeptPickSets stay aligned with Kept.
            for (int index = 0; index < items.Count; index++)
            {
                string item = items[index];
                string reason = CheckFor(item, index);
                // For a line verb the dropped target is reported as the pair's second end.
                if (reason != null) { plan.Dropped.Add((LineVerb(verb) ? item.Split('|')[1] : item, reason)); continue; }
                plan.Kept.Add(item);
                if (picks != null) plan.KeptPicks.Add(picks[index]);
                if (sets != null) plan.KeptPickSets.Add(keptSets[index]);
            }
            // When nothing is kept, the first drop's reason becomes the refusal of the whole
            // start.
            if (plan.Kept.Count == 0) { plan.Reason = plan.Dropped[0].Reason; return plan; }
            if (verb == JobVerb.Unfence)
            {
                // and any end post that just went with the last raceway
                var completed = JobSchedule.WithEndPosts(plan.Kept);
                // WithEndPosts can lengthen the list, so the 5000 limit is checked again below.
                plan.Kept.Clear(); plan.Kept.AddRange(completed);
                if (plan.Kept.Count > 5000) { plan.Reason = "job-too-long"; return plan; }
            }
            // Waits is only stored on a plan that goes ahead.
            plan.Waits = waits;
            return plan;

            // Unknown or null ids give null, which callers turn into outside-play-area.
            SiteData.Cell Cell(string id) { return id != null && site.CellsByIndex.TryGetValue(id, out SiteData.Cell result) ? result : null; }

            // True only when both ends are known and are the same cell or not neighbours. An
            // unknown end passes here and is refused later as outside-play-area.
            bool NotAdjacent(string item)
            {
                string[] ends = item.Split('|');
                SiteData.Cell startCell = Cell(ends[0]), endCell = Cell(ends[1]);
                return startCell != null && endCell != null
                    && (startCell == endCell || startCell.neighbors?.Contains(endCell.index) != true);
            }

            // The place-only check used while the job waits: each hex must be known and outside
            // any pasture.
            string LineCheck(string item)
            {
                foreach (string hex in LineVerb(verb) ? item.Split('|') : new[] { item })
                {
                    SiteData.Cell thisCell = Cell(hex);
                    if (thisCell == null) return "outside-play-area";
                    if (thisCell.pasture != null) return "neighbor-pasture";
                }
                return null;
            }

            // Refuses when the plant is missing or would yield under one seed.
            string PickCheck()
            {
                if (pickPlant != null) return pickSeeds >= 1 ? null : "no-seeds-to-pick";
                return "plant-changed";
            }

            // Whether a chosen plant is still on the raceway
            string PickPresent(SiteData.Cell cell, JToken state, string pick)
            {
                // "wild:" picks name ground cover by species. Collect needs that species present;
                // other verbs need a wild plant with exactly that id.
                if (pick.StartsWith("wild:", StringComparison.Ordinal))
                {
                    string wildSpecies = pick.Substring("wild:".Length);
                    if (verb == JobVerb.Collect)
                        return GroundCoverSlots.WildPresent(cell, state, host.Catalog.Get(wildSpecies)) ? null : "no-wild-plant";
                    return GroundCoverSlots.WildPlants(cell, state, host.Catalog, Torlavex.Net.WorldAnchors.StepTime(world), "hawaii")
                        .Any(plant => plant.Id == pick) ? null : "plant-changed";
                }
                // Other picks must still be a resident or a razable dead tree with that id.
                return SiteRules.Residents(state).Any(plant => (string)plant["id"] == pick)
                    || FallenTrees.RazableDeadTrees(state).Any(plant => (string)plant["id"] == pick) ? null : "plant-changed";
            }

            // Why one target could not go ahead; null otherwise.
            string CheckFor(string item, int index)
            {
                // A waiting pick-seed still needs the plant and its seeds, on top of the place
                // check.
                if (verb == JobVerb.PickSeed && waits) return LineCheck(item) ?? PickCheck();
                if (waits) return LineCheck(item);
                if (verb == JobVerb.Fence)
                {
                    string[] ends = item.Split('|');
                    SiteData.Cell endA = Cell(ends[0]), endB = Cell(ends[1]);
                    if (endA == null || endB == null) return "outside-play-area";
                    if (endA.pasture != null || endB.pasture != null) return "neighbor-pasture";
                    if (tutorial != null && (tutorial.Locked(endA.index, "fence") || tutorial.Locked(endB.index, "fence")))
                        return "area-locked";
                    // The route's blocker wins; otherwise TakeNewLine is asked with the lines set,
                    // which is shared by every segment of this plan.
                    return SiteRules.FenceRoute(endA, endB, site, host.Locator, cells, removed).Item2
                        ?? SiteRules.TakeNewLine(lines, endA.index, endB.index);
                }
                if (verb == JobVerb.Unfence)
                {
                    // Unknown ends are passed on as null; UnfenceBlocker decides what they mean.
                    SiteData.Cell endA = Cell(item.Split('|')[0]), endB = Cell(item.Split('|')[1]);
                    if (endA != null && endB != null && tutorial != null
                        && (tutorial.Locked(endA.index, "unfence") || tutorial.Locked(endB.index, "unfence")))
                        return "area-locked";
                    return SiteRules.UnfenceBlocker(lines, endA, endB);
                }
                if (verb == JobVerb.Mend)
                {
                    SiteData.Cell endA = Cell(item.Split('|')[0]), endB = Cell(item.Split('|')[1]);
                    if (endA == null || endB == null) return "outside-play-area";
                    if (endA.pasture != null || endB.pasture != null) return "neighbor-pasture";
                    if (tutorial != null && (tutorial.Locked(endA.index, "mend") || tutorial.Locked(endB.index, "mend")))
                        return "area-locked";
                    return SiteRules.MendProblem(lines, broken, oldLines, endA.index, endB.index);
                }
                SiteData.Cell cell = Cell(item);
                if (cell == null) return "outside-play-area";
                if (cell.pasture != null) return "neighbor-pasture";
                if (verb == JobVerb.PickSeed) return PickCheck();
                // Collect is exempt from tutorial locks; every other per-cell verb is checked
                // under its own verb name.
                if (verb != JobVerb.Collect && tutorial != null && tutorial.Locked(item, ActionJobs.VerbName(verb))) return "area-locked";
                JToken state = cells?[item];
                if (verb == JobVerb.Weed)
                {
                    return GroundCoverSlots.WeedTarget(cell, state, options.Slot, host.Catalog, site.Region, now).Item1;
                }
                if (verb == JobVerb.Guard)
                {
                    // Wood is only checked once the target itself passes. Missing gameplay values
                    // let it pass, and a wood need of zero always passes.
                    string guardReason = TreeGuard.GuardTarget(state, options.Plant, host.Catalog, now).Item2;
                    if (guardReason != null) return guardReason;
                    IReadOnlyDictionary<string, long> values = GameplayConfig.WorldValues(world);
                    if (values == null) return null;
                    long requiredWood = values["guard.placeWood"];
                    if (requiredWood == 0 || Materials.WoodNow(world, now, values) >= requiredWood) return null;
                    return "not-enough-wood";
                }
                if (verb == JobVerb.Unguard) return TreeGuard.UnguardTarget(state, options.Plant).Item2;
                // The cell's own blocker comes first, then the clippings stock.
                if (verb == JobVerb.Mulch) return GroundCoverSlots.MulchBlocker(cell, state, now) ?? ClippingsBlocker(world, now);
                if (picks != null) return PickPresent(cell, state, picks[index]);
                if (sets != null)
                {
                    // Narrows the set to picks still present and stores it back, so the kept set
                    // sent is smaller than the one asked for.
                    List<string> current = sets[index].Where(pick => PickPresent(cell, state, pick) == null).ToList();
                    keptSets[index] = current;
                    // When none remain, the reason given is the first original pick's.
                    return current.Count <= 0 ? PickPresent(cell, state, sets[index][0]) : null;
                }
                switch (verb)
                {
                    case JobVerb.Fertilize: return SiteRules.FertilizeBlocker(cell, state);
                    case JobVerb.Collect:
                        // OnlySpecies and the collect filter are alternatives; either way at least
                        // one seed must be collectable.
                        if (only != null)
                            return SiteRules.CollectBySpecies(world, cell, only, host.Catalog).Seeds < 1 ? "no-seeds-to-collect" : null;
                        return SiteRules.CollectByFilter(world, cell, options.CollectFilter, host.Catalog).Seeds < 1 ? "no-seeds-to-collect" : null;
                    case JobVerb.Delete: return posts.Contains(item) ? null : "no-fence-post";
                    default:
                        {
                            // Clear accepts any razable thing: residents, dead trees, wild cover,
                            // a fence post, an unremoved canopy or a wilted flower.
                            if (options.Clear)
                            {
                                return SiteRules.Residents(state).Count > 0 || FallenTrees.DeadTrees(state).Any()
                                    || GroundCoverSlots.WildCover(cell, state).Count > 0
                                    || posts.Contains(item)
                                    || (cell.canopies ?? new List<string>()).Any(id => !removed.Contains(id))
                                    || Decor.HoldsWiltedFlower(state, FallenTrees.RuleTime(world),
                                        Decor.Lives(world, item)) ? null : "nothing-to-raze";
                            }
                            if (only != null)
                            {
                                return JobSchedule.OnlySpeciesPlants(state, only, host.Catalog, cell,
                                    Torlavex.Net.WorldAnchors.StepTime(world)).Count > 0 ? null : "nothing-to-raze";
                            }
                            return JobSchedule.RazeFilterPlants(state, options.RazeFilter, host.Catalog, cell,
                                Torlavex.Net.WorldAnchors.StepTime(world)).Count > 0 ? null : "nothing-to-raze";
                        }
                }
            }
        }

        /// <summary>
        /// The speed a new job opens with. Values outside the set are refused
        /// rather than stored.
        /// </summary>
        public long NewJobSpeed
        {
            get { return newJobSpeed; }
            set
            {
                // Only values in SpeedChoices are stored; any other throws and leaves the old
                // speed.
                if (Array.IndexOf(JobSchedule.SpeedChoices, value) < 0)
                    throw new ArgumentOutOfRangeException(nameof(value), value, "A job speed must be one of JobSchedule.SpeedChoices.");
                newJobSpeed = value;
            }
        }

        // ----- pacing options ---------------------------------------------

        /// <summary>Every verb's base cost, or null -- reported as a problem.</summary>
        private IReadOnlyDictionary<string, long> Values()
        {
            // Missing gameplay values are reported as a problem here, so callers need only check
            // for null.
            IReadOnlyDictionary<string, long> values = GameplayConfig.WorldValues(host.World);
            if (values == null) { SetProblem("gameplay-config-missing"); Changed?.Invoke(); }
            return values;
        }

        /// <summary>What one item of this verb will cost at the speed new jobs use.</summary>
        public long ItemMsFor(string verb)
        {
            // Unlike Values, this reports nothing when the gameplay values are missing.
            return JobSchedule.VerbItemMs(GameplayConfig.WorldValues(host.World), verb, newJobSpeed, false);
        }

        // ----- starting -----------------------------------------------------

        /// <summary>
        /// Starts a verb-backed job: sends the command, predicts the record
        /// locally, and keeps the handle for later cancellation. Planting
        /// goes to <see cref="StartWalk"/>.
        /// </summary>
        public JobHandle Start(JobVerb verb, IReadOnlyList<string> targets, JobOptions options = null)
        {
            options = options ?? new JobOptions();
            // Planting goes to StartWalk with only species and placement; other options are not
            // used.
            if (verb == JobVerb.Plant) return StartWalk(targets, options.Species, options.Placement);

            // Planned on host.World, the predicted world, so running jobs' predicted effects
            // count.
            Plan plan = PlanJob(verb, targets, options, host.World);
            // A raze whose trim failed with some items dropped is planned
            // again over the kept ones alone
            if (verb == JobVerb.Raze && plan.Reason == null && plan.TrimTested && !plan.Trim
                && (plan.Dropped.Count > 0 || options.PickSets != null && plan.KeptPickSets.Sum(set => set.Count)
                    < options.PickSets.Sum(set => set.Count)))
            {
                // The second pass sends only kept items with their kept picks or sets, so the trim
                // is judged over what will actually run.
                var retry = PlanJob(verb, plan.Kept, options.Sending(
                    options.Picks != null ? plan.KeptPicks : null,
                    options.PickSets != null ? plan.KeptPickSets : null), host.World);
                // The first pass's drops are put first so all drops are reported. If the second
                // pass refuses, the first plan stands.
                if (retry.Reason == null) { retry.Dropped.InsertRange(0, plan.Dropped); plan = retry; }
            }
            List<string> kept = plan.Kept, keptPicks = plan.KeptPicks;
            if (plan.Reason != null) { SetProblem(plan.Reason); Changed?.Invoke(); return null; }
            IReadOnlyDictionary<string, long> values = Values();
            if (values == null) return null;
            // Pick-seed item time is scaled by the seeds picked, floored at 1; other verbs use the
            // trim flag.
            long itemMs = verb == JobVerb.PickSeed
                ? JobSchedule.PickItemMs(JobSchedule.VerbItemMs(values, "pickseed", newJobSpeed, false), Math.Max(1L, plan.PickSeeds))
                : JobSchedule.VerbItemMs(values, VerbName(verb), newJobSpeed, plan.Trim);
            // Sent and recorded times use the action clock, while running checks elsewhere use the
            // server clock.
            long now = host.ActionNowMs;
            var action = new JObject
            {
                ["type"] = "job.start",
                ["verb"] = VerbName(verb),
                ["targetsCode"] = HexCodes.Encode(verb == JobVerb.Fence ? targets.ToList()
                    : (PairVerb(verb) ? plan.Kept.Where(item => item.Contains('|')).SelectMany(item => item.Split('|')).ToList() : plan.Kept),
                    HexCodes.TableOf(host.Site)),
                ["startAt"] = now
            };
            if (verb == JobVerb.Plant) { action["species"] = options.Species; action["placement"] = options.Placement; }
            // These verbs send a plain targets array in place of the encoded list.
            if (verb == JobVerb.Weed) { action.Remove("targetsCode"); action["targets"] = new JArray(kept); action["slot"] = options.Slot; }
            if (verb == JobVerb.PickSeed) { action.Remove("targetsCode"); action["targets"] = new JArray(kept); action["plantId"] = options.PlantId; }
            if (verb == JobVerb.Guard || verb == JobVerb.Unguard) { action.Remove("targetsCode"); action["targets"] = new JArray(kept); action["plant"] = options.Plant; }
            if (verb == JobVerb.Mulch) { action.Remove("targetsCode"); action["targets"] = new JArray(kept); }
            // Selection options are exclusive; the first present is sent: picks, pick sets,
            // species, then the verb's filter.
            if (options.Picks != null) action["picks"] = new JArray(keptPicks);
            else if (options.PickSets != null) action["pickSets"] = new JArray(plan.KeptPickSets.Select(set => new JArray(set)));
            else if (options.OnlySpecies != null) action["onlySpecies"] = new JArray(options.OnlySpecies);
            else if (verb == JobVerb.Raze)
            {
                action["filter"] = options.RazeFilter;
                if (options.Clear) action["clear"] = true;
            }
            else if (verb == JobVerb.Collect) action["filter"] = options.CollectFilter;
            if (verb == JobVerb.Collect && options.CollectAll) action["all"] = true;
            // Speed is only sent when it differs from the default 1000.
            if (newJobSpeed != 1000L) action["itemMs"] = newJobSpeed;
            (string jobId, string reason) = host.SubmitJob(action);
            if (jobId == null) { SetProblem(reason); Changed?.Invoke(); return null; }

            // The predicted record is later compared field by field with the server's; any
            // difference replaces it with the confirmed one. startedAt is the queued start, not
            // now.
            JObject record = new JObject { ["id"] = jobId, ["verb"] = VerbName(verb),
                ["itemsCode"] = HexCodes.Encode(kept, HexCodes.TableOf(host.Site)), ["startedAt"] = QueuedStart(now, VerbName(verb)) };
            if (verb == JobVerb.Plant) { record["species"] = options.Species; record["placement"] = options.Placement; }
            // itemMs, trim, all and p are written only when they differ from their defaults.
            if (itemMs != 1000L) record["itemMs"] = itemMs;
            if (plan.Trim) record["trim"] = true;
            if (verb == JobVerb.Collect && options.CollectAll) record["all"] = true;
            // p is the verb's parallel count, stored only above 1.
            long parallel = JobSchedule.Parallel(values, VerbName(verb));
            if (parallel > 1) record["p"] = parallel;
            if (options.Picks != null) record["picks"] = new JArray(keptPicks);
            else if (options.PickSets != null) record["pickSets"] = new JArray(plan.KeptPickSets.Select(set => new JArray(set)));
            else if (options.OnlySpecies != null) record["onlySpecies"] = new JArray(options.OnlySpecies);
            else if (verb == JobVerb.Raze)
            {
                record["filter"] = options.RazeFilter;
                if (options.Clear) record["clear"] = true;
            }
            else if (verb == JobVerb.Collect) record["filter"] = options.CollectFilter;
            else if (verb == JobVerb.Weed) record["slot"] = options.Slot;
            else if (verb == JobVerb.PickSeed) { record["plantId"] = options.PlantId; record["seedCount"] = plan.PickSeeds; }
            else if (verb == JobVerb.Guard || verb == JobVerb.Unguard) record["plant"] = options.Plant;
            // Drops are kept in the record so AuthorityDropped can later report only what the
            // server dropped beyond them.
            if (plan.Dropped.Count > 0) record["dropped"] = new JArray(plan.Dropped.Select(d => new JObject { ["target"] = d.Target, ["reason"] = d.Reason }));
            // The caller's left-out reasons come first, then each drop's reason, except for
            // fences.
            var leftOut = new List<string>(options.LeftOut ?? Array.Empty<string>());
            if (verb != JobVerb.Fence) leftOut.AddRange(plan.Dropped.Select(drop => drop.Reason));
            // NotifiedThrough starts at now, so Tick announces nothing that completed before the
            // job was started.
            var handle = new JobHandle { Owner = this, Id = jobId, Verb = verb, Record = record, NotifiedThrough = now, StartedHere = true,
                LeftOut = leftOut.Count > 0 ? leftOut : null };
            handles.Add(handle); Touch(); SetProblem(null);
            // Item 0's start is raised at once; RaiseStarts continues from item 1.
            handle.StartsRaisedThrough = 0;
            RaiseStart(handle, 0, handle.Times, handle.StallAt(host.ServerNowMs));
            if (plan.Dropped.Count > 0) ItemsDropped?.Invoke(handle, plan.Dropped);
            Changed?.Invoke();
            return handle;
        }

        /// <summary>Stops a job at its current item; the items already done stay done.</summary>
        public bool Cancel(string jobId)
        {
            // Walks go to CancelWalk before the running check, since walks are judged by their own
            // state.
            JobHandle handle = Find(jobId);
            long now = host.ServerNowMs;
            if (handle != null && handle.IsWalk) return CancelWalk(handle);
            if (handle == null || !handle.RunningAt(now)) return false;
            (string cancelId, _) = host.SubmitJob(new JObject { ["type"] = "job.cancel", ["job"] = jobId });
            if (cancelId == null) return false;
            // A copy is edited and swapped in, so any earlier reference to the old record stays
            // unchanged.
            JObject record = (JObject)handle.Record.DeepClone();
            record["cancelledAt"] = now;
            handle.Record = record;
            // Later queued jobs move their starts up into the time freed by this stop.
            CloseQueueGaps(now, ConfirmedRecords());
            Changed?.Invoke();
            return true;
        }

        /// <summary>Stops every running job; returns how many were stopped.</summary>
        public int CancelAll()
        {
            long now = host.ServerNowMs;
            List<JobHandle> running = handles.Where(handle => handle.RunningAt(now)).ToList();
            // Stops the newest running job first; the count is of cancels that were sent.
            running.Reverse();
            return running.Count(handle => Cancel(handle.Id));
        }

        /// <summary>When a new job of this verb would start behind the ones running.</summary>
        private long QueuedStart(long now, string verb)
        {
            // Refused handles and walks are left out; only verb-job records form the queue.
            return JobSchedule.QueuedStartTime(handles.Where(handle => !handle.Refused && !handle.IsWalk).Select(handle => handle.Record),
                verb, now, now, 1000L);
        }

        /// <summary>Confirmed work in server acceptance order, then unconfirmed work by local submission order.</summary>
        private List<JobHandle> AuthorityOrder(IReadOnlyList<JObject> records)
        {
            // Confirmed jobs sort by book position, the rest after them by local position. With a
            // book of [B, A] and handles [A, C, B], the order is B, A, then C.
            var confirmed = records.Select(record => (string)record["id"]).ToList();
            return handles.Select((handle, position) => (handle, position))
                .Where(entry => !entry.handle.Refused && !entry.handle.IsWalk)
                .OrderBy(entry => { int found = confirmed.IndexOf(entry.handle.Id); return found < 0 ? confirmed.Count + entry.position : found; })
                .Select(entry => entry.handle).ToList();
        }

        private void CloseQueueGaps(long at, IReadOnlyList<JObject> records)
        {
            var ordered = AuthorityOrder(records);
            // The starts come back aligned with ordered; a null entry leaves that record as it is.
            var starts = JobSchedule.CloseQueueGaps(ordered.Select(handle => handle.Record).ToList(), at);
            for (int i = 0; i < ordered.Count; i++) if (starts[i] is long start)
            {
                var record = (JObject)ordered[i].Record.DeepClone(); record["startedAt"] = start; ordered[i].Record = record;
            }
        }

        /// <summary>
        /// Saves the speed new jobs open with and changes the pace of every
        /// job still doing something. False while none is.
        /// </summary>
        public bool Pace(long speed)
        {
            // The speed is saved even when nothing is running, so the next job opens at it.
            newJobSpeed = speed;
            long now = host.ServerNowMs;
            // Live covers walks that are idle but still open to more entries.
            if (!handles.Any(handle => handle.RunningAt(now) || handle.Live)) return false;
            if (Values() == null) return false;
            (string paceId, string reason) = host.SubmitJob(new JObject { ["type"] = "jobs.pace", ["itemMs"] = speed });
            if (paceId == null) { SetProblem(reason); Changed?.Invoke(); return false; }
            // The pace takes effect at the schedule's next start time after now, as computed by
            // StartTime.
            long paceAt = JobSchedule.StartTime(null, now, 1000L);
            pendingPaces.Add((paceId, now, paceAt, speed));
            // Applied at once as a prediction; a refusal unwinds it in Resolved.
            ApplyPace(paceAt, speed, false);
            // Walks get the pace as a planting item time at the new speed, folded by the next Run
            // at its send order.
            walkPaces.Add((paceId, now, ++walkOpSequence, ItemMsFor("plant")));
            Touch();
            Changed?.Invoke();
            return true;
        }

        /// <summary>Recomputes every job's schedule at a new pace; all or nothing.</summary>
        private void ApplyPace(long at, long speed, bool again)
        {
            // All or nothing: records are paced as copies, and nothing is assigned when PaceJobs
            // reports a failure.
            var ordered = AuthorityOrder(ConfirmedRecords());
            var records = ordered.Select(handle => (JObject)handle.Record.DeepClone()).ToList();
            if (JobSchedule.PaceJobs(records, at, speed, again, GameplayConfig.WorldValues(host.World)) != null) return;
            // Only records that actually changed are swapped, so unchanged handles keep their
            // record object.
            for (int index = 0; index < ordered.Count; index++) if (!JToken.DeepEquals(ordered[index].Record, records[index])) ordered[index].Record = records[index];
        }

        /// <summary>
        /// Reapplies every still-pending own action -- pacing changes and
        /// cancellations alike -- in send order. False when nothing is pending.
        /// </summary>
        private bool ReapplyPending(List<JObject> records)
        {
            // A pending cancel becomes an op at its cancel time; paces follow at their send times.
            var ops = handles.Where(handle => PendingCancel(handle, records))
                .Select(handle => (at: (long)handle.Record["cancelledAt"], isPace: false, applyAt: (long)handle.Record["cancelledAt"], speed: 0L)).ToList();
            ops.AddRange(pendingPaces.Select(p => (at: p.at, isPace: true, applyAt: p.paceAt, speed: p.speed)));
            // OrderBy is stable, so at equal times cancels run before paces.
            foreach ((long at, bool isPace, long applyAt, long speed) op in ops.OrderBy(op => op.at))
                if (op.isPace) ApplyPace(op.applyAt, op.speed, true);
                else CloseQueueGaps(op.applyAt, records);
            return ops.Count > 0;
        }

        public int CancelVerb(JobVerb verb)
        {
            long now = host.ServerNowMs;
            return handles.Where(handle => handle.Verb == verb && handle.RunningAt(now)).ToList()
                .Count(handle => Cancel(handle.Id));
        }

        // ----- the server's answers ------------------------------------------

        public void Resolved(JObject action, bool accepted, string reason)
        {
            string type = (string)action["type"];
            // Walk ops are settled by ResolvedWalkOp. A cancel that matches no walk op falls
            // through to the verb-job handling below.
            if ((type == "job.add" || type == "job.release" || type == "job.cancel") && ResolvedWalkOp(action, accepted, reason)) return;
            // A refused pace stops being folded into walks.
            if (type == "jobs.pace" && !accepted && walkPaces.RemoveAll(p => p.id == (string)action["id"]) > 0) Touch();
            if (type == "jobs.pace" && pendingPaces.RemoveAll(p => p.id == (string)action["id"]) > 0
                && !accepted)
            {
                // Unwind to the confirmed book, then replay what is still pending
                var records = ConfirmedRecords();
                foreach (JobHandle job in handles)
                {
                    // Handles with a cancel still pending keep their local record, so the replay
                    // below starts from their stopped state.
                    if (PendingCancel(job, records)) continue;
                    JObject confirmedRecord = records.FirstOrDefault(record => (string)record["id"] == job.Id);
                    if (confirmedRecord != null) job.Record = (JObject)confirmedRecord.DeepClone();
                }
                ReapplyPending(records);
                SetProblem(reason);
                Changed?.Invoke();
            }
            // A refused start is marked and leaves the list, so it no longer counts toward caps,
            // queues or reservations.
            if (type == "job.start" && !accepted)
            {
                JobHandle refused = Find((string)action["id"]);
                if (refused != null)
                {
                    refused.Refused = true;
                    refused.RefusalReason = reason;
                    handles.Remove(refused);
                    Touch();
                    SetProblem(reason);
                    Changed?.Invoke();
                }
            }
            if (type == "job.cancel" && !accepted)
            {
                // The confirmed book decides whether the stop stands
                JobHandle cancelled = Find((string)action["job"]);
                // Only acts when this side still shows the stop.
                if (cancelled != null && cancelled.Record["cancelledAt"] != null)
                {
                    var records = ConfirmedRecords();
                    JObject confirmed = records.FirstOrDefault(record => (string)record["id"] == cancelled.Id);
                    // The book has the job running, so its record is restored. A job not yet in
                    // the book has just its local stop removed.
                    if (confirmed != null && confirmed["cancelledAt"] == null)
                        cancelled.Record = (JObject)confirmed.DeepClone();
                    else if (confirmed == null)
                    {
                        var back = (JObject)cancelled.Record.DeepClone(); back.Remove("cancelledAt"); cancelled.Record = back;
                    }
                    foreach (JobHandle other in handles)
                    {
                        // Every other job is reset to the book so the replay below starts from the
                        // confirmed state.
                        if (other == cancelled || PendingCancel(other, records)) continue;
                        JObject otherRecord = records.FirstOrDefault(record => (string)record["id"] == other.Id);
                        if (otherRecord != null) other.Record = (JObject)otherRecord.DeepClone();
                    }
                    ReapplyPending(records);
                    Changed?.Invoke();
                }
            }
        }

        /// <summary>The confirmed book, in the order the server keeps it.</summary>
        private List<JObject> ConfirmedRecords()
        {
            // An empty list when there is no confirmed world or it has no jobs.
            return (host.ConfirmedWorld?["jobs"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        }

        /// <summary>Whether this side's cancel is still unanswered by the confirmed book.</summary>
        private static bool PendingCancel(JobHandle handle, List<JObject> records)
        {
            // Pending means a local integer cancelledAt, the job present in the book, and no
            // cancelledAt there. A job not in the book is never pending.
            if (handle.Record["cancelledAt"] is JValue mark && mark.Type == JTokenType.Integer
                && records.FirstOrDefault(record => (string)record["id"] == handle.Id) is JObject item)
                return item["cancelledAt"] == null;
            return false;
        }

        /// <summary>Corrects every job's predictions from a confirmed world.</summary>
        public void Confirmed(JObject world, ICollection<string> pendingIds)
        {
            if (world == null) return;
            long? simulated = (long?)world["simulatedAt"];
            // confirmedAt only moves forward, even if an older world arrives.
            if (simulated is long confirmedClock && confirmedClock > confirmedAt) confirmedAt = confirmedClock;
            long now = host.ServerNowMs;
            // Without a time, worldAt is the minimum, so ResolveUnpaid resolves nothing from this
            // world.
            long worldAt = (long?)world["simulatedAt"] ?? long.MinValue;
            var records = (world["jobs"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            bool changed = false;
            var answered = new List<(JobHandle, int, List<(string Target, string Reason)>)>();
            foreach (JObject record in records)
            {
                string id = (string)record["id"];
                JobHandle handle = Find(id);
                // A book job with no handle here is adopted as confirmed, with everything up to
                // now treated as already announced.
                if (handle == null)
                {
                    JobVerb? verb = ParseVerb((string)record["verb"]);
                    if (verb != null)
                    {
                        handle = new JobHandle { Owner = this, Id = id, Verb = verb.Value,
                            Record = (JObject)record.DeepClone(), Confirmed = true, NotifiedThrough = now };
                        if (handle.IsWalk)
                        {
                            handle.Walk.NotifiedThrough = now;
                            handle.Walk.StartsSilentBefore = now;
                        }
                        else handle.StartsRaisedThrough = handle.Times.LastStartedBy(now);
                        handles.Add(handle);
                        Touch();
                        changed = true;
                    }
                    continue;
                }
                // A start from this side, seen in the book for the first time, gets its Answered
                // event once the whole book is folded.
                if (handle.StartedHere && !handle.Confirmed && !handle.IsWalk)
                {
                    answered.Add((handle, handle.Total, AuthorityDropped(handle.Record, record)));
                }
                // A local stop the book does not have yet keeps the local record; it is marked
                // confirmed but not overwritten.
                bool retiredCancel = handle.Record["cancelledAt"] != null && record["cancelledAt"] == null;
                if (retiredCancel || JToken.DeepEquals(handle.Record, record))
                {
                    if (!handle.Confirmed) { handle.Confirmed = true; changed = true; }
                    if (!retiredCancel) ResolveUnpaid(handle, worldAt);
                }
                else
                {
                    // Counted before the swap, so only newly skipped entries are raised.
                    int previousSkips = (handle.Record["skipped"] as JArray)?.Count ?? 0;
                    JobTimes before = handle.Times;
                    handle.Record = (JObject)record.DeepClone();
                    handle.Confirmed = true;
                    changed = true;
                    if (handle.Record["skipped"] is JArray skipped && skipped.Count > previousSkips)
                        ItemsSkipped?.Invoke(handle, skipped.Skip(previousSkips).OfType<JObject>().ToList());
                    // Items that waited in an open run and now count as done are announced once,
                    // as confirmed.
                    RaisePaidLate(handle, before);
                    ResolveUnpaid(handle, worldAt);
                }
            }
            // Answered once the whole book has been folded
            foreach ((JobHandle handle, int total, List<(string Target, string Reason)> dropped) in answered)
            {
                Answered?.Invoke(handle, total, dropped);
                if (dropped.Count > 0) ItemsDropped?.Invoke(handle, dropped);
            }
            // Replays pending cancels and paces over the records just taken from the book.
            if (ReapplyPending(records)) changed = true;
            if (ConfirmWalks(world, records, pendingIds)) changed = true;
            List<JobHandle> ended = null;
            // End reporting needs a world time; each own confirmed job with items is reported
            // once.
            if ((long?)world["simulatedAt"] is long simulatedAt)
            {
                foreach (JobHandle handle in handles)
                {
                    if (handle.IsWalk || !handle.StartedHere || handle.EndReported || !handle.Confirmed || handle.Total == 0) continue;
                    // A stop counts as an end only when the record shows a shortage end; a plain
                    // cancel is marked reported silently.
                    bool shorted = handle.Times.CancelledAt != null && JobSchedule.ShortageEnd(handle.Record) != null;
                    if (handle.Times.CancelledAt != null && !shorted) { handle.EndReported = true; continue; }
                    // Ends when the world reaches the shortage stop or the last item's completion.
                    if (simulatedAt >= (shorted ? handle.Times.CancelledAt.Value : handle.Times.CompletesAt(handle.Total - 1)))
                    { handle.EndReported = true; (ended ??= new List<JobHandle>()).Add(handle); }
                }
            }
            // Whatever left the book goes here too, unless it is still
            // waiting for the server's answer
            var presentJobIds = new HashSet<string>(records.Select(record => (string)record["id"]), StringComparer.Ordinal);
            // A handle absent from the book leaves if it was confirmed before or the server has no
            // pending answer for it.
            foreach (JobHandle gone in handles.Where(handle => !presentJobIds.Contains(handle.Id)
                && (handle.Confirmed || pendingIds?.Contains(handle.Id) != true)).ToList())
            {
                handles.Remove(gone);
                Touch();
                changed = true;
            }
            // Changed fires before JobEnded, so end handlers see the updated list.
            if (changed) Changed?.Invoke();
            if (ended != null) foreach (JobHandle handle in ended) JobEnded?.Invoke(handle);
        }

        /// <summary>What the authority dropped that this side's own record had not.</summary>
        private static List<(string Target, string Reason)> AuthorityDropped(JObject own, JObject authority)
        {
            // Targets this side already dropped are excluded; entries without a target are
            // ignored.
            var prior = new HashSet<string>((own["dropped"] as JArray)?.OfType<JObject>().Select(d => (string)d["target"]) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return (authority["dropped"] as JArray)?.OfType<JObject>()
                .Select(d => ((string)d["target"], (string)d["reason"]))
                .Where(d => d.Item1 != null && !prior.Contains(d.Item1)).ToList() ?? new List<(string, string)>();
        }

        // ----- asking what will be -------------------------------------------

        /// <summary>One item a verb job will finish, with its action and time.</summary>
        public readonly struct PredictedItem
        {
            /// <summary>
            /// Key is "id#item"; Order is the job's rank as in PredictedItems.
            /// </summary>
            public readonly string Key;
            public readonly JObject Action;
            public readonly long CompletesAt;
            public readonly int Order;
            public PredictedItem(string key, JObject action, long completesAt, int order = 0) { Key = key; Action = action; CompletesAt = completesAt; Order = order; }
        }

        /// <summary>
        /// Every verb-job item finished after the base world and by `nowMs`,
        /// by completion time, then confirmed order.
        /// </summary>
        public IReadOnlyList<PredictedItem> PredictedItems(JObject baseWorld, long nowMs, long afterMs = long.MinValue)
        {
            // Items count only after both the base world's time and afterMs.
            long from = Math.Max((long?)baseWorld?["simulatedAt"] ?? long.MinValue, afterMs);
            var rows = new List<(long completesAt, int rank, int item, int sub, PredictedItem action)>();
            var confirmed = baseWorld?["jobs"] as JArray;
            // A job's position in the base world's book, or after all of them by local position
            // when absent.
            int Rank(int position)
            {
                string id = handles[position].Id;
                if (confirmed != null)
                    for (int i = 0; i < confirmed.Count; i++) if ((string)confirmed[i]?["id"] == id) return i;
                return (confirmed?.Count ?? 0) + position;
            }
            for (int position = 0; position < handles.Count; position++)
            {
                JobHandle handle = handles[position];
                if (handle.IsWalk) continue;
                JobTimes times = handle.Times;
                // Last item finished by nowMs, capped at the last that happens.
                int to = Math.Min(times.FirstAfter(nowMs) - 1, times.LastHappening);
                int first = times.FirstAfter(from);
                // Handles whose decoded items do not match their total are left out.
                if (first > to || JobSchedule.Items(handle.Record, host.Site).Count != handle.Total) continue;
                int rank = Rank(position);
                for (int item = first; item <= to; item++)
                    if (!times.Skipped(item) || times.InOpenRun(item))
                    {
                        // Each item can stand for several actions; each becomes its own row under
                        // the same key.
                        long completes = times.CompletesAt(item);
                        IReadOnlyList<JObject> actions = JobSchedule.ItemActions(handle.Record, item, host.Site);
                        for (int sub = 0; sub < actions.Count; sub++)
                            rows.Add((completes, rank, item, sub,
                                new PredictedItem($"{handle.Id}#{item}", actions[sub], completes, rank)));
                    }
            }
            // Sorted by completion time, then job rank, item, then action within the item.
            rows.Sort((a, b) => a.completesAt != b.completesAt ? a.completesAt.CompareTo(b.completesAt)
                : a.rank != b.rank ? a.rank.CompareTo(b.rank) : a.item != b.item ? a.item.CompareTo(b.item) : a.sub.CompareTo(b.sub));
            var result = new List<PredictedItem>(rows.Count);
            foreach (var row in rows) result.Add(row.action);
            return result;
        }

        /// <summary>The next item completion across every job strictly after a given moment.</summary>
        public long NextCompletionAfter(long timeMs)
        {
            long next = long.MaxValue;
            foreach (JobHandle handle in handles)
            {
                if (handle.Refused) continue;
                // Verb jobs ask their schedule; walks give their next beat only while busy and
                // later than timeMs.
                if (!handle.IsWalk) { next = Math.Min(next, handle.Times.NextCompletionAfter(timeMs)); continue; }
                WalkState walk = WalkOf(handle);
                if (walk != null && walk.Busy && walk.NextAt > timeMs) next = Math.Min(next, walk.NextAt);
            }
            return next;
        }

        // ----- what is about to happen ---------------------------------------

        /// <summary>
        /// Notices that came due. Returns how many were raised.
        /// </summary>
        public int Tick(long nowMs)
        {
            // Counts completions only; starts raised along the way are not included.
            int raised = 0;
            for (int index = 0; index < handles.Count; index++)
            {
                JobHandle handle = handles[index];
                // Starts are handled before the completion check so they come due even on a tick
                // with no new completions.
                RaiseStarts(handle, nowMs);
                if (nowMs <= handle.NotifiedThrough) continue;
                JobTimes times = handle.Times;
                // Completed by nowMs and not past the last happening item.
                int last = Math.Min(times.FirstAfter(nowMs) - 1, times.LastHappening);
                // From the first item not yet done at the last announced time, so each item is
                // announced once.
                for (int item = times.FirstAfter(handle.NotifiedThrough); item <= last; item++)
                    if (!times.Skipped(item))
                    {
                        // Confirmed when the item completes no later than the newest confirmed
                        // world time.
                        RaiseItem(handle, item, times.CompletesAt(item) <= confirmedAt);
                        raised++;
                    }
                // Walk handles reach this too; their item range comes from their own Times.
                handle.NotifiedThrough = nowMs;
            }
            return raised;
        }

        private void RaiseItem(JobHandle handle, int index, bool confirmed, string species = null)
        {
            // The flags hold only during the event, and finally resets them even if a handler
            // throws.
            CompletingConfirmed = confirmed;
            CompletingSpecies = species;
            try { ItemCompleted?.Invoke(handle, index); }
            finally { CompletingConfirmed = false; CompletingSpecies = null; }
        }

        /// <summary>
        /// Starts that came due, and withheld starts that no longer need
        /// withholding. Each start is raised exactly once.
        /// </summary>
        private void RaiseStarts(JobHandle handle, long nowMs)
        {
            if (handle.Refused) return;
            if (handle.IsWalk) { RaiseWalkStart(handle, nowMs); return; }
            JobTimes times = handle.Times;
            int first = handle.StartsRaisedThrough + 1;
            int latest = times.LastStartedBy(nowMs);
            // Nothing to do when no new start is due and nothing is withheld.
            if (latest < first && (handle.StartsUnpaid == null || handle.StartsUnpaid.Count <= 0)) return;
            JobStall stall = handle.StallAt(nowMs);
            SortedSet<int> unpaid = handle.StartsUnpaid;
            if (unpaid != null && unpaid.Count > 0)
            {
                startsResolved.Clear();
                foreach (int index in unpaid)
                    if (!times.Happens(index) || !times.InOpenRun(index) && times.CompletesAt(index) > nowMs && !stall.Unpays(index))
                        startsResolved.Add(index);
                foreach (int index in startsResolved)
                {
                    unpaid.Remove(index);
                    // Only items that still happen and are not skipped are announced; the rest are
                    // simply dropped.
                    if (!times.Skipped(index) && times.Happens(index)) ItemStarted?.Invoke(handle, index);
                }
            }
            if (latest < first) return;
            // Advanced before raising, so a handler that calls back into Tick cannot raise the
            // same starts twice.
            handle.StartsRaisedThrough = latest;
            for (int index = first; index <= latest; index++) RaiseStart(handle, index, times, stall);
        }

        /// <summary>Raises this handle's withheld starts once a confirmed book reaches them.</summary>
        private void ResolveUnpaid(JobHandle handle, long worldAt)
        {
            var unpaid = handle.StartsUnpaid;
            if (unpaid is not { Count: > 0 }) return;
            JobTimes times = handle.Times;
            startsResolved.Clear();
            foreach (int index in unpaid)
                if (!times.InOpenRun(index) && times.CompletesAt(index) <= worldAt) startsResolved.Add(index);
            foreach (int index in startsResolved)
            {
                unpaid.Remove(index);
                if (!times.Skipped(index) && times.Happens(index)) ItemStarted?.Invoke(handle, index);
            }
        }

        /// <summary>
        /// Raises or withholds one start.
        /// </summary>
        private void RaiseStart(JobHandle handle, int index, JobTimes times, JobStall stall)
        {
            // Starts in an open run or held back by the stall are withheld; skipped starts are not
            // raised.
            if (times.InOpenRun(index) || stall.Unpays(index))
            {
                (handle.StartsUnpaid ??= new SortedSet<int>()).Add(index);
            }
            else if (!times.Skipped(index)) ItemStarted?.Invoke(handle, index);
        }

        /// <summary>A walk's start, at the cell the walk reaches next.</summary>
        private void RaiseWalkStart(JobHandle handle, long nowMs)
        {
            if (handle.Walk is not { } track || WalkOf(handle) is not { Busy: true, Undecoded: false } walk) return;
            // The current beat started one item time before its next time.
            long startAt = walk.NextAt - walk.ItemMs;
            // Nothing before the beat starts, and at most one start per beat: the beat must be
            // more than half an item past the last one raised.
            if (startAt > nowMs || walk.NextAt <= track.StartRaisedAt + walk.ItemMs / 2) return;
            // Marked raised even when silent below, so the beat is not looked at again.
            track.StartRaisedAt = walk.NextAt;
            // Beats from before an adoption stay silent.
            if (startAt < track.StartsSilentBefore) return;
            string hex = NextHex(handle, walk);
            if (hex != null && Table.Index.TryGetValue(hex, out int index)) ItemStarted?.Invoke(handle, index);
        }

        /// <summary>
        /// Raises a walk's start at once, for a walk that just began or
        /// was just given more to do.
        /// </summary>
        private void RaiseWalkStartNow(JobHandle handle, WalkState walk, string hex)
        {
            if (walk == null || !walk.Busy) return;
            // Marks this beat raised, so RaiseWalkStart does not repeat it.
            handle.Walk.StartRaisedAt = walk.NextAt;
            if (hex != null && Table.Index.TryGetValue(hex, out int index)) ItemStarted?.Invoke(handle, index);
        }

        /// <summary>
        /// Items that were waiting in an open run and that the confirmed
        /// record now has done.
        /// </summary>
        private void RaisePaidLate(JobHandle handle, JobTimes before)
        {
            // Only acts when the old record ended in an open run.
            if (before == null || handle.IsWalk || before.Count == 0 || !before.InOpenRun(before.Count - 1)) return;
            JobTimes now = handle.Times;
            // Up to what Tick has already passed; later items are left for Tick.
            int last = Math.Min(now.FirstAfter(handle.NotifiedThrough) - 1, now.LastHappening);
            for (int item = 0; item <= last; item++)
                if (before.InOpenRun(item) && !now.Skipped(item)) RaiseItem(handle, item, true);
        }

        /// <summary>Where each running job's current item is -- what the world view highlights.</summary>
        public readonly struct Bar
        {
            public readonly JobHandle Handle;
            public readonly int Item;
            /// <summary>How far through its work this item is, 0 to 1.</summary>
            public readonly double Fraction;
            public readonly double X, Z;
            public Bar(JobHandle handle, int item, double fraction, double x, double z)
            { Handle = handle; Item = item; Fraction = fraction; X = x; Z = z; }
        }

        /// <summary>
        /// One frame's job highlights.
        /// </summary>
        public List<Bar> ActiveBars(long nowMs) { return ActiveBars(nowMs, new List<Bar>()); }

        /// <summary>
        /// Clears and fills the list passed in, so a caller can reuse one list every frame.
        /// </summary>
        public List<Bar> ActiveBars(long nowMs, List<Bar> bars)
        {
            bars.Clear();
            foreach (JobHandle handle in handles)
            {
                if (handle.IsWalk)
                {
                    if (handle.Refused) continue;
                    // A walk shows one bar at the hex of its next beat.
                    if (WalkOf(handle) is not { Busy: true } walk) continue;
                    string hex = NextHex(handle, walk);
                    if (hex != null && host.Site.CellsByIndex.TryGetValue(hex, out SiteData.Cell cell)
                        && Table.Index.TryGetValue(hex, out int index))
                        bars.Add(new Bar(handle, index,
                            Math.Min(1d, Math.Max(0d, (double)(nowMs - (walk.NextAt - walk.ItemMs)) / walk.ItemMs)),
                            cell.x, cell.z));
                    continue;
                }
                var active = handle.ActiveItem(nowMs);
                if (active == null) continue;
                (int item, double fraction) = active.Value;
                // Above 1, items running together each get a bar with the same fraction.
                long grouped = handle.Times.GroupAt(nowMs);
                if (grouped <= 1)
                {
                    if (ItemPoint(handle, item) is { } point) bars.Add(new Bar(handle, item, fraction, point.Item1, point.Item2));
                    continue;
                }
                IReadOnlyList<JToken> loaded = JobSchedule.Items(handle.Record, host.Site);
                // Group members stop at the job's total.
                long finish = Math.Min(item + grouped, handle.Total);
                for (int batched = item; batched < finish; batched++) // the whole group, each member by its own cell
                    if (ItemPoint(loaded, batched) is { } batchedPoint) bars.Add(new Bar(handle, batched, fraction, batchedPoint.Item1, batchedPoint.Item2));
            }
            return bars;
        }

        /// <summary>Where one item of a job happens -- a single cell for a verb, the middle of a line for a fence.</summary>
        public (double X, double Z)? ItemPoint(JobHandle handle, int index)
        {
            if (handle is { IsWalk: true })
            {
                // For walks the index is a position in the site's hex table.
                if (index < 0 || index >= Table.Ids.Length || !host.Site.CellsByIndex.TryGetValue(Table.Ids[index], out SiteData.Cell cell))
                    return null;
                return (cell.x, cell.z);
            }
            if (handle == null || index < 0 || index >= handle.Total) return null;
            return ItemPoint(JobSchedule.Items(handle.Record, host.Site), index);
        }

        private (double, double)? ItemPoint(IReadOnlyList<JToken> items, int index)
        {
            if (index < 0 || index >= items.Count) return null;
            JToken entry = items[index];
            Dictionary<string, SiteData.Cell> byHex = host.Site.CellsByIndex;
            // A fence section's point is the midpoint of its two hexes: ends at (2, 4) and (4, 8)
            // give (3, 6).
            if (entry is JArray line) // a fence section names two hexes
            {
                if (!byHex.TryGetValue((string)line[0], out SiteData.Cell endA) || !byHex.TryGetValue((string)line[1], out SiteData.Cell endB))
                    return null;
                return ((endA.x + (double)endB.x) / 2d, (endA.z + (double)endB.z) / 2d);
            }
            if (!byHex.TryGetValue((string)entry, out SiteData.Cell cell)) return null;
            return (cell.x, cell.z);
        }

        /// <summary>
        /// The site's hex table, shared by encoding, decoding and walk item indexes.
        /// </summary>
        private HexCodes.Table Table => HexCodes.TableOf(host.Site);

        public string QueueRefusal(JobVerb verb, IEnumerable<string> items, JObject world)
        {
            // Without a queue limit in the world, nothing is refused.
            long? limit = JobSchedule.QueueLimit(world);
            if (limit == null) return null;
            long now = host.ServerNowMs;
            // Queue-free verbs add no places of their own, but running jobs still count against
            // the limit.
            return JobSchedule.QueueRefusal(limit, JobSchedule.QueueFree(verb) ? Enumerable.Empty<string>() : items,
                handles.Where(handle => !handle.Refused).Select(handle => UnfinishedPlaces(handle, now)));
        }

        /// <summary>The places this job has yet to settle.</summary>
        private static IEnumerable<string> UnfinishedPlaces(JobHandle handle, long now)
        {
            if (handle.IsWalk)
            {
                // A walk with a pending cancel adds nothing.
                if (handle.Refused || handle.WalkNow is not { Live: true } walk) yield break;
                List<WalkOp> ops = handle.Walk?.Ops;
                if (ops != null && ops.Any(op => op.Kind == "cancel")) yield break;
                // A walk counts as released when its state says so, or a release is pending with
                // no add after it.
                bool released = walk.Released || ops != null
                    && ops.Any(op => op.Kind == "release") && !ops.Any(op => op.Kind == "add");
                int begin;
                if (!released) begin = 0;
                else
                {
                    // Once released, a walk with no entries has nothing left, one entry has the
                    // rest from its cursor, and more entries have the whole list.
                    switch (walk.Entries.Count)
                    {
                        case 0: begin = walk.List.Count; break;
                        case 1: begin = walk.Cursor; break;
                        default: begin = 0; break;
                    }
                }
                for (int i = begin; i < walk.List.Count; i++) yield return walk.List[i];
                yield break;
            }
            if (!handle.RunningAt(now) || JobSchedule.QueueFree(handle.Verb)) yield break;
            IReadOnlyList<string> items = handle.Items;
            // Items already settled by now are left out.
            for (int i = JobSchedule.SettledCount(handle.Record, now); i < items.Count; i++) yield return items[i];
        }

        /// <summary>Walks count while they live; verb jobs while they run.</summary>
        private int CountsTowardCap()
        {
            long now = host.ServerNowMs;
            // Refused handles never count.
            return handles.Count(handle => !handle.Refused && (handle.IsWalk ? handle.Live : handle.RunningAt(now)));
        }

        /// <summary>
        /// Seeds of a species the bank holds, less what running plant jobs
        /// have reserved.
        /// </summary>
        public long UnreservedSeeds(JObject world, string species, long at)
        {
            // The bank's plantable seeds at that time less verb-job reservations; it can go below
            // zero.
            return JobSchedule.PlantableSeeds(world?["seedBank"] as JObject, species, at, SiteRules.FreshHalfLife(world)) - Reserved(species, at);
        }

        // ----- walks ---------------------------------------------------------

        /// <summary>The live walks, confirmed ones first in the book's order.</summary>
        public List<JobHandle> LiveWalks()
        {
            // Same ordering as AuthorityOrder, but for live walks.
            var confirmed = (host.ConfirmedWorld?["jobs"] as JArray)?.Select(job => (string)job?["id"]).ToList() ?? new List<string>();
            return handles.Select((handle, position) => (handle, position)).Where(entry => entry.handle.Live)
                .OrderBy(entry => { int found = confirmed.IndexOf(entry.handle.Id); return found < 0 ? confirmed.Count + entry.position : found; })
                .Select(entry => entry.handle).ToList();
        }

        /// <summary>
        /// Where a walk stands now: the running fold's state when there is
        /// one, otherwise its confirmed progress with this side's own pending
        /// changes applied.
        /// </summary>
        public WalkState WalkOf(JobHandle handle)
        {
            if (handle?.Walk is not { } walk) return null;
            // A current run's lane state wins; it is the most recent fold.
            WalkState active = currentRun != null ? currentRun.StateOf(handle.Id) : null;
            if (active != null) return active;
            // The fallback is reused while Version is unchanged.
            if (walk.FallbackVersion == Version && walk.Fallback != null) return walk.Fallback;
            // Otherwise confirmed progress, or the record decoded, is cloned and every pending own
            // op applied at its send time.
            WalkState state = (walk.Progress ?? WalkJobs.FromRecord(handle.Record, Table))?.Clone();
            if (state != null) foreach (WalkOp op in walk.Ops) ApplyOp(handle, state, op, op.Time);
            walk.Fallback = state;
            walk.FallbackVersion = Version;
            return state;
        }

        /// <summary>
        /// How many this walk will end up with: what it has done, plus what
        /// the seeds still cover of what is left.
        /// </summary>
        internal int WalkTotal(JobHandle handle)
        {
            long now = host.ServerNowMs;
            // Plants already made in the current spell.
            int done = handle.Walk.DoneAt(now);
            if (WalkOf(handle) is not { Busy: true } walk) return done;
            var left = new Dictionary<string, long>(StringComparer.Ordinal);
            long surplus = 0;
            for (int i = 0; i < walk.Entries.Count; i++)
            {
                string species = walk.Entries[i].Species;
                // Each species' pool is looked up once and then drawn down by the entries using
                // it.
                if (!left.TryGetValue(species, out long pool)) pool = Math.Max(0, UnreservedSeeds(host.World, species, now));
                // Only the first entry has its cursor spent. For a list of 10 with the cursor at 4
                // and two oak entries sharing 8 seeds, the first takes 6 and the second 2, so 8
                // more are added.
                long take = Math.Min(pool, walk.List.Count - (i == 0 ? walk.Cursor : 0));
                left[species] = pool - take;
                surplus += take;
            }
            return (int)Math.Min(int.MaxValue, done + surplus);
        }

        /// <param name="placement">
        /// How the walk is planted; "random" when none is given.
        /// </param>
        public JobHandle StartWalk(IReadOnlyList<string> targets, string species, string placement = "random")
        {
            // A null placement is the same as leaving it out.
            placement ??= "random";
            long now = host.ActionNowMs;
            HexCodes.Table table = Table;
            string refusal = WalkStartRefusal(targets, species, placement);
            if (refusal != null)
            {
                SetProblem(refusal); Changed?.Invoke(); return null;
            }
            var action = new JObject
            {
                ["type"] = "job.start", ["verb"] = "plant",
                ["targetsCode"] = HexCodes.Encode(targets, table), ["species"] = species, ["placement"] = placement, ["startAt"] = now
            };
            IReadOnlyDictionary<string, long> values = Values();
            if (values == null) return null;
            if (newJobSpeed != 1000L) action["itemMs"] = newJobSpeed;
            (string jobId, string reason) = host.SubmitJob(action);
            if (jobId == null) { SetProblem(reason); Changed?.Invoke(); return null; }

            // The predicted walk starts at the schedule's start time with the planting item time
            // at the current speed.
            WalkState walk = WalkJobs.Start(targets, new WalkEntry(species, placement),
                JobSchedule.StartTime(now, now, 1000L), JobSchedule.VerbItemMs(values, "plant", newJobSpeed, false), now);
            JobHandle handle = new JobHandle { Owner = this, Id = jobId, Verb = JobVerb.Plant, Record = WalkJobs.ToRecord(jobId, walk, table), NotifiedThrough = now, StartedHere = true };
            // Progress is a copy, so the returned state and the kept state never alias.
            handle.Walk.Progress = walk.Clone();
            handle.Walk.NotifiedThrough = now;
            // The spell's count begins at the action time.
            handle.Walk.NewSpell(now);
            handles.Add(handle); Touch(); SetProblem(null);
            // The first cell's start is raised at once, not on the next tick.
            RaiseWalkStartNow(handle, walk, NextHex(handle, walk));
            Changed?.Invoke();
            return handle;
        }

        /// <summary>Queues one species' spell onto a running walk.</summary>
        /// <param name="placement">As StartWalk.</param>
        public bool AddEntry(JobHandle handle, string species, string placement = "random")
        {
            placement ??= "random";
            long now = host.ServerNowMs;
            long actionNow = host.ActionNowMs;
            WalkState before = WalkOf(handle);
            // The walk, the species and the seeds left after reservations decide whether an entry
            // can be added.
            string reason = WalkJobs.AddRefusal(
                before, handle != null, handle?.IsWalk == true, host.Catalog.Get(species) != null,
                placement, UnreservedSeeds(host.World, species, now));
            if (reason != null) return Refuse(reason);
            var entry = new WalkEntry(species, placement);
            if (!SendWalkOp(handle,
                new JObject { ["type"] = "job.add", ["job"] = handle.Id, ["species"] = species, ["placement"] = placement, ["startAt"] = actionNow },
                new WalkOp { Kind = "add", Entry = entry, StartAt = actionNow })) return false;
            // An idle walk starts again at once, so its first cell's start is raised now on a
            // copy; the op itself takes effect through WalkOf.
            if (!before.Busy)
            {
                // An idle walk starts again at once
                WalkState next = before.Clone();
                WalkJobs.Add(next, entry, actionNow, now);
                RaiseWalkStartNow(handle, next, NextHex(handle, next));
            }
            return true;
        }

        /// <summary>Ends a walk after the spell in progress.</summary>
        public bool Release(JobHandle handle)
        {
            WalkState before = WalkOf(handle);
            string reason = WalkJobs.ReleaseRefusal(before, handle != null, handle?.IsWalk == true);
            // Already released is not a problem, just nothing to do.
            if (reason == null && before.Released) return false;
            if (reason != null) { SetProblem(reason); Changed?.Invoke(); return false; }
            return SendWalkOp(handle, new JObject { ["type"] = "job.release", ["job"] = handle.Id }, new WalkOp { Kind = "release" });
        }

        /// <summary>Stops a walk cold.</summary>
        private bool CancelWalk(JobHandle handle)
        {
            // A walk that is no longer live cannot be cancelled.
            if (WalkOf(handle) is not { } before || !before.Live) return false;
            return SendWalkOp(handle, new JObject { ["type"] = "job.cancel", ["job"] = handle.Id }, new WalkOp { Kind = "cancel" });
        }

        private bool Refuse(string reason) { SetProblem(reason); Changed?.Invoke(); return false; }

        /// <summary>
        /// Sends a walk's own add/release/cancel and keeps it as pending
        /// until the server answers.
        /// </summary>
        private bool SendWalkOp(JobHandle handle, JObject intent, WalkOp op)
        {
            (string id, string failure) = host.SubmitJob(intent);
            if (id == null) return Refuse(failure);
            // The op is stamped with the server clock and the next shared sequence; Touch makes
            // WalkOf replay it.
            op.Id = id; op.Time = host.ServerNowMs; op.Sequence = ++walkOpSequence; handle.Walk.Ops.Add(op); Touch();
            SetProblem(null); Changed?.Invoke();
            return true;
        }

        /// <summary>One op's result, for the recomputations that replay the list.</summary>
        private static void ApplyOp(JobHandle handle, WalkState state, WalkOp op, long at)
        {
            switch (op.Kind)
            {
                case "add":
                    // Adding to a walk that is no longer live does nothing.
                    if (!state.Live) break;
                    // A spell that restarts an empty walk counts from its own start
                    if (state.Entries.Count == 0) handle.Walk.NewSpell(at);
                    WalkJobs.Add(state, op.Entry, op.StartAt, at);
                    break;
                case "release": if (state.Live) WalkJobs.Release(state, at); break;
                case "cancel": if (state.Live) WalkJobs.Cancel(state, at); break;
            }
        }

        /// <summary>A walk's own edit, settled by the server's answer.</summary>
        private bool ResolvedWalkOp(JObject action, bool accepted, string reason)
        {
            string id = (string)action["id"];
            foreach (JobHandle handle in handles)
            {
                if (handle.Walk == null) continue;
                int found = handle.Walk.Ops.FindIndex(op => op.Id == id);
                if (found < 0) continue;
                // An accepted op stays listed until ConfirmWalks finds it no longer pending and
                // the book has taken it over.
                if (!accepted) { handle.Walk.Ops.RemoveAt(found); Touch(); SetProblem(reason); Changed?.Invoke(); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes each walk's confirmed record and progress from a confirmed
        /// world, and forgets own changes no longer pending.
        /// </summary>
        private bool ConfirmWalks(JObject world, List<JObject> records, ICollection<string> pendingIds)
        {
            bool changed = false;
            var ids = new HashSet<string>(records.Select(record => (string)record["id"]), StringComparer.Ordinal);
            // Per-walk progress by job id, kept in the world apart from the job records.
            var progress = world["walkProgress"] as JObject;
            foreach (JobHandle handle in handles)
            {
                if (handle.Walk is not { } walk || handle.Refused) continue;
                // Ops the server no longer has pending are dropped, on the premise that this book
                // already reflects them.
                if (walk.Ops.RemoveAll(op => pendingIds?.Contains(op.Id) != true) > 0) { Touch(); changed = true; }
                if (!ids.Contains(handle.Id)) continue;
                JObject own = progress?[handle.Id] as JObject;
                // Checkpoint is compared by reference: Confirmed swaps in a new record object
                // whenever the book's differs.
                if (walk.Checkpoint != handle.Record || !JToken.DeepEquals(walk.ProgressEntry, own))
                {
                    walk.Checkpoint = handle.Record;
                    walk.ProgressEntry = own?.DeepClone() as JObject;
                    WalkState authority = WalkJobs.FromRecord(handle.Record, Table);
                    // Progress laid over the record when the world has some, otherwise the record
                    // alone.
                    walk.Progress = (own != null ? WalkJobs.WithProgress(authority, own) : null) ?? authority;
                    // Forces WalkOf to rebuild its fallback from the new progress.
                    walk.FallbackVersion = -1;
                    changed = true;
                }
            }
            if (walkPaces.RemoveAll(pace => pendingIds?.Contains(pace.id) != true) > 0) { Touch(); changed = true; }
            return changed;
        }

        /// <summary>
        /// A walk's skip and planting notifications for one beat.
        /// </summary>
        private void Notify(JobHandle handle, WalkState walk, long at, string planted, List<string> skipped)
        {
            WalkTrack track = handle.Walk;
            // Each beat time is notified once, even when several runs fold the same beat.
            if (at <= track.NotifiedThrough) return;
            track.NotifiedThrough = at;
            // Skipped cells are named only for walks of at most FlashUpToHexes cells.
            if (skipped != null && walk.List.Count <= FlashUpToHexes)
                foreach (string hex in skipped) WalkSkipped?.Invoke(handle, hex);
            if (planted == null || !Table.Index.TryGetValue(planted, out int index)) return;
            // Carries the first entry's species, so handlers know what was planted.
            RaiseItem(handle, index, at <= confirmedAt, walk.Entries.Count > 0 ? walk.Entries[0].Species : null);
        }

        // ----- dry run and checks --------------------------------------------

        /// <summary>
        /// The cells of a list a walk of this species would plant on the
        /// given world, in order, as far as the seeds and the limit reach.
        /// </summary>
        public List<string> DryRun(IReadOnlyList<string> list, int from, string species, string placement, JObject world, int limit = int.MaxValue)
        {
            List<string> planted = new List<string>();
            SpeciesCatalog.Entry entry = host.Catalog.Get(species);
            if (entry == null || world == null || list == null) return planted;
            // Seeds available now, after verb-job reservations.
            long liveTotal = UnreservedSeeds(world, species, host.ServerNowMs);
            SiteData site = host.Site;
            Tutorial tutorial = Tutorial.Of(site, world);
            var posts = new HashSet<string>(world["fencePosts"] is JArray fencePosts ? fencePosts.Select(p => (string)p) : Enumerable.Empty<string>(), StringComparer.Ordinal);
            long? trees = (long?)world["nextPlantId"];
            double[] crownRadii = site.crownSpecies != null
                && site.crownSpecies.TryGetValue(species, out SiteData.CrownSpeciesEntry crownEntry)
                ? crownEntry.stageRadiiMeters : null;
            var placedCrowns = new List<CrownSpace.PlannedTree>();
            // Stops when the seeds or the limit are reached; the same cell is never counted twice,
            // since each list position is visited once.
            for (int index = Math.Max(0, from); index < list.Count && planted.Count < liveTotal && planted.Count < limit; index++)
            {
                if (!site.CellsByIndex.TryGetValue(list[index], out SiteData.Cell cell) || cell.pasture != null) continue;
                if (tutorial != null && tutorial.Locked(cell.index, ActionJobs.VerbName(JobVerb.Plant))) continue;
                JToken state = Torlavex.Net.WorldCells.Hex(world, cell.index);
                // Cells blocked by pasture, a tutorial lock, a planting blocker or a fallen log
                // are passed over.
                if (SiteRules.PlantingBlocker(cell, state, posts.Contains(cell.index), entry, FallenTrees.StandingDead(state, site.siteId, FallenTrees.RuleTime(world), null)) != null) continue;
                if (FallenTrees.LogOver(world, site, cell.index, FallenTrees.RuleTime(world), null) != null) continue;
                // Crown space is only planned when the world gives a next plant id; planned trees
                // take ids that continue from it.
                if (trees is long nextTreeId)
                {
                    CrownSpace.Placement placed = CrownSpace.Plan(
                        world, site, cell, species, entry.isGroundCover, placement, crownRadii, nextTreeId + planted.Count, placedCrowns, null);
                    if (placed.Reason != null) continue;
                    // Trees placed earlier in this dry run crowd later ones; ground cover adds no
                    // crown.
                    if (!entry.isGroundCover && placed != null && placed.Known
                        && placed.Position is { } position && placed.Stage is int stage && placed.Radii is double[] radii)
                    {
                        placedCrowns.Add(new CrownSpace.PlannedTree($"plant-{nextTreeId + planted.Count}", cell.ExactX + position.Item1, cell.ExactZ + position.Item2, radii[stage],
                            CrownSpace.SeedlingBaseCm(species, placed.Scale, site)));
                    }
                }
                planted.Add(cell.index);
            }
            return planted;
        }

        /// <summary>The hex a walk is reaching next on the current world.</summary>
        private string NextHex(JobHandle handle, WalkState walk)
        {
            JObject world = host.World;
            if (nextHexCache.TryGetValue(handle.Id, out var cached) && cached.world == world && cached.nextAt == walk.NextAt
                && cached.cursor == walk.Cursor && cached.entries == walk.Entries.Count && cached.listCount == walk.List.Count)
                return cached.hex;
            // Past 128 entries the cache is emptied at once rather than trimmed.
            if (nextHexCache.Count > 128) nextHexCache.Clear();
            long now = host.ServerNowMs;
            Prediction.Context context = new Prediction.Context { Site = host.Site, Catalog = host.Catalog, Locator = host.Locator,
                            NowMs = walk.NextAt };
            // The beat runs on a clone at the walk's next time, so looking ahead never moves the
            // walk. A fresh WorldHexCheck keeps its plant cache for this one beat.
            string hex = world == null ? null : WalkJobs.Beat(walk.Clone(), walk.NextAt, species => UnreservedSeeds(world, species, now),
                            (cell, entry) => Prediction.PlantRefusal(world, PlantAction(cell, entry), context),
                            null, new WorldHexCheck(world, context));
            nextHexCache[handle.Id] = (world, walk.NextAt, walk.Cursor, walk.Entries.Count, walk.List.Count, hex);
            return hex;
        }

        public static JObject PlantAction(string hex, WalkEntry entry)
        {
            // The plant action a walk applies for one cell and entry.
            return new JObject { ["type"] = "plant", ["cell"] = hex, ["species"] = entry.Species, ["placement"] = entry.Placement };
        }

        /// <summary>A fold of every walk's beats and pending changes over a base world, in order.</summary>
        public Run NewRun(JObject baseWorld)
        {
            // Ops sent before the base world are folded at its time instead.
            long from = (long?)baseWorld?["simulatedAt"] ?? long.MinValue;
            var confirmed = (baseWorld?["jobs"] as JArray)?.Select(job => (string)job?["id"]).ToList() ?? new List<string>();
            var run = new Run(this);
            for (int position = 0; position < handles.Count; position++)
            {
                JobHandle handle = handles[position];
                if (handle.Walk is not { } track || handle.Refused) continue;
                WalkState state = track.Progress ?? WalkJobs.FromRecord(handle.Record, Table);
                // Walks whose record cannot be decoded are left out of the fold.
                if (state is not { Undecoded: false }) continue;
                int order = confirmed.IndexOf(handle.Id);
                var confirmedState = (track.Progress ?? WalkJobs.FromRecord(handle.Record, Table))?.Clone();
                if (confirmedState == null) continue;
                // Lanes order as in the base world's book, unconfirmed ones after it by local
                // position.
                run.Lanes.Add(new Run.Lane { Handle = handle, Walk = confirmedState, Order = order >= 0 ? order : confirmed.Count + position });
                foreach (WalkOp op in track.Ops) run.Ops.Add(new Run.Op { Lane = run.Lanes[run.Lanes.Count - 1], Walk = op, Time = Math.Max(op.Time, from), Sequence = op.Sequence });
            }
            // Pace ops have no lane; Step applies them to every lane.
            foreach (var pace in walkPaces) run.Ops.Add(new Run.Op { PaceMs = pace.speed, Time = Math.Max(pace.at, from), Sequence = pace.sequence });
            // Ops run earliest first, and by send sequence at equal times.
            run.Ops.Sort((a, b) => a.Time != b.Time ? a.Time.CompareTo(b.Time) : a.Sequence.CompareTo(b.Sequence));
            // From now on WalkOf answers from this run's lanes.
            currentRun = run;
            return run;
        }

        /// <summary>
        /// Queue check for a planting list against the predicted world.
        /// </summary>
        private string PlantQueueRefusal(IReadOnlyList<string> list)
        {
            return QueueRefusal(JobVerb.Plant, list, host.World);
        }

        /// <summary>A walk's own change, waiting for the server's answer.</summary>
        internal sealed class WalkOp
        {
            /// <summary>
            /// Id is the sent request's id, matched against the server's answer; Time is the server
            /// clock at sending; Sequence orders ops with equal times.
            /// </summary>
            public string Id;
            public string Kind;
            /// <summary>
            /// StartAt is the action time sent with an add.
            /// </summary>
            public long Time;
            public WalkEntry Entry;
            public long? StartAt;
            public int Sequence;
        }

        /// <summary>What this side keeps about one walk.</summary>
        internal sealed class WalkTrack
        {
            /// <summary>
            /// Checkpoint is the record object last folded into Progress, and ProgressEntry the
            /// world progress it came with.
            /// </summary>
            public JObject Checkpoint;
            public JObject ProgressEntry;
            public WalkState Progress;
            /// <summary>
            /// Fallback is WalkOf's cached state, valid while FallbackVersion equals Version.
            /// </summary>
            public WalkState Fallback;
            public readonly List<WalkOp> Ops = new List<WalkOp>();
            /// <summary>
            /// Beat times already notified and the last beat whose start was raised;
            /// StartsSilentBefore keeps adopted walks quiet.
            /// </summary>
            public long NotifiedThrough = long.MinValue;
            public long StartRaisedAt = long.MinValue;
            public long StartsSilentBefore = long.MinValue;
            /// <summary>
            /// Times at which a beat planted; SpellFrom is the current spell's start.
            /// </summary>
            public readonly SortedSet<long> Planted = new SortedSet<long>();
            public long SpellFrom = long.MinValue;
            public int FallbackVersion = -1;

            /// <summary>How many the current spell has planted by `now`.</summary>
            public int DoneAt(long now)
            {
                // Counts plants after the spell's start and up to now. With SpellFrom at 100,
                // plants at {90, 150, 300} and now at 200, the count is 1.
                return now > SpellFrom ? Planted.GetViewBetween(SpellFrom + 1, now).Count : 0;
            }

            public void NewSpell(long at)
            {
                // A spell never moves back; older plant times are forgotten when a new one starts.
                if (at <= SpellFrom) return;
                SpellFrom = at;
                Planted.RemoveWhere(time => time <= at);
            }
        }

        private sealed class WorldHexCheck : WalkJobs.IHexCheck
        {
            private readonly JObject world;
            private readonly Prediction.Context context;
            /// <summary>
            /// The plant-check cache lives as long as this object, one beat in NextHex.
            /// </summary>
            private readonly Prediction.PlantCheckCache cache = new Prediction.PlantCheckCache();

            public WorldHexCheck(JObject world, Prediction.Context context)
            {
                this.world = world;
                this.context = context;
            }

            /// <summary>
            /// Nothing to reset between beats.
            /// </summary>
            public void BeginBeat() { }

            public string Group(WalkEntry entry)
            {
                return Prediction.PlantHexGroup(context.Catalog, entry.Species, entry.Placement);
            }

            public string Refusal(string hex, WalkEntry entry, long at)
            {
                return Prediction.PlantHexRefusal(world, ActionJobs.PlantAction(hex, entry), context, cache);
            }
        }

        /// <summary>The world a run folds its beats into.</summary>
        public interface IRunWorld
        {
            /// <summary>
            /// World is the fold's current state; Apply applies one plant and returns its refusal,
            /// with key naming the beat.
            /// </summary>
            JObject World { get; }
            string Apply(JObject action, long at, string key);
            WalkJobs.IHexCheck Check { get; }
        }

        /// <summary>
        /// Steps every walk's beats and pending changes, earliest first, ties
        /// by lane order.
        /// </summary>
        public sealed class Run
        {
            private readonly ActionJobs jobs;
            /// <summary>
            /// Index of the next op in Ops not yet applied.
            /// </summary>
            private int nextOp;
            /// <summary>
            /// Optional observer of each step: walk id, time, kind, cell, species and reason.
            /// </summary>
            public Action<string, long, WalkJobs.StepKind, string, string, string> Stepped;
            internal readonly List<Lane> Lanes = new List<Lane>();
            internal readonly List<Op> Ops = new List<Op>();

            internal Run(ActionJobs jobs)
            {
                this.jobs = jobs;
            }

            public WalkState StateOf(string id)
            {
                foreach (Lane lane in Lanes) if (lane.Handle.Id == id) return lane.Walk;
                return null;
            }

            /// <summary>
            /// MaxValue when nothing is left to fold.
            /// </summary>
            public long NextAt => Next().Item1;

            public int NextOrder => Next().Item2;

            private (long, int, Lane) Next()
            {
                Lane best = null;
                long bestAt = long.MaxValue;
                foreach (Lane lane in Lanes)
                {
                    if (!lane.Walk.Busy) continue;
                    // The earliest busy lane; at equal times the lower order goes first.
                    if (best == null || lane.Walk.NextAt < bestAt || lane.Walk.NextAt == bestAt && lane.Order < best.Order)
                    {
                        best = lane;
                        bestAt = lane.Walk.NextAt;
                    }
                }
                long opAt = nextOp < Ops.Count ? Ops[nextOp].Time : long.MaxValue;
                // A lane's beat goes before an op at the same time.
                if (best != null && bestAt <= opAt) return (bestAt, best.Order, best);
                if (opAt != long.MaxValue) return (opAt, int.MaxValue, null);
                return (long.MaxValue, int.MaxValue, null);
            }

            public void Step(IRunWorld world)
            {
                (long at, _, Lane lane) = Next();
                // Nothing due: stepping does nothing.
                if (at == long.MaxValue) return;
                if (lane == null)
                {
                    Op op = Ops[nextOp++];
                    if (op.Walk != null)
                    {
                        // A walk op changes only its own lane.
                        ActionJobs.ApplyOp(op.Lane.Handle, op.Lane.Walk, op.Walk, op.Time);
                        return;
                    }
                    // A pace takes effect at the schedule's start time after the op's time, the
                    // same rule Pace uses.
                    long paceAt = JobSchedule.StartTime(null, op.Time, 1000L);
                    foreach (Lane each in Lanes) WalkJobs.Pace(each.Walk, paceAt, op.PaceMs);
                    return;
                }
                List<string> skipped = null;
                // Unique per walk and beat time, passed with each apply.
                string key = $"{lane.Handle.Id}@{at}";
                // Reports are collected when someone observes steps or when the walk is short
                // enough to name skipped cells.
                bool reporting = Stepped != null || !(lane.Walk.List.Count > FlashUpToHexes);
                Action<WalkJobs.StepKind, string, string, string> report = null;
                if (reporting)
                {
                    report = (kind, cell, species, reason) =>
                    {
                        if (kind == WalkJobs.StepKind.Skip) (skipped ??= new List<string>()).Add(cell);
                        Stepped?.Invoke(lane.Handle.Id, at, kind, cell, species, reason);
                    };
                }
                // The beat draws seeds from the fold's world at the beat time and applies plants
                // through that world.
                string planted = WalkJobs.Beat(lane.Walk, at,
                    species => jobs.UnreservedSeeds(world.World, species, at),
                    (cell, entry) => world.Apply(ActionJobs.PlantAction(cell, entry), at, key),
                    report, world.Check);
                // Recorded so DoneAt and WalkTotal count this plant.
                if (planted != null) lane.Handle.Walk.Planted.Add(at);
                jobs.Notify(lane.Handle, lane.Walk, at, planted, skipped);
            }

            internal sealed class Lane
            {
                /// <summary>
                /// Order comes from the book position, or after it by local position.
                /// </summary>
                public JobHandle Handle;
                public WalkState Walk;
                public int Order;
            }

            internal sealed class Op
            {
                public Lane Lane;
                public WalkOp Walk;
                /// <summary>
                /// PaceMs is used only when Walk is null.
                /// </summary>
                public long PaceMs;
                public long Time;
                public int Sequence;
            }
        }
    }
}
