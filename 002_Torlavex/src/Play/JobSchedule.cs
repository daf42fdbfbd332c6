/*
 * Works out timing, queue limits and game actions for a game's job queues, using pure functions
 * over JSON job records. A job's items settle one cycle at a time from startedAt. An optional
 * ascending `paces` list re-times the rest of the job, each pace carrying at, from, itemMs and an
 * optional p. PieceOfItem and PieceAtTime pick the pace that governs an item or a moment, and
 * ItemCompletesAt, SettledCount and ActiveItem derive times and counts from it. Jobs sharing a
 * QueueKey run one after another: PaceJobs and CloseQueueGaps walk the list in order, so each
 * earlier job sets the floor for the later ones. PaceJobs rewrites jobs in place, while ItemAction
 * and ItemActions turn one item into game action objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// Pure job-queue math + validation: no Unity, no filesystem. Idle-game time: a job does one
    /// item per ITEM MS and finishes when the items run out. Item `i` (0-based) settles once its
    /// span has passed: at `startedAt + (i+1)*itemMs`. A job with a `cancelledAt` keeps the items
    /// that settled before it; its tail never happens.
    public static class JobSchedule
    {
        public const long ItemMs = 1000L;         // a job's default per-item time
        /// <summary>
        /// ItemMsMin is also the tenth-of-a-second step that ValidItemMs, DevItemMs and
        /// TrimmedItemMs round to.
        /// </summary>
        public const long ItemMsMin = 100L;
        public const long ItemMsMax = 60000L;
        public const long DevSpeedItemMs = 100L;  // the fast speed choice
        public const long ParallelMax = 64L;
        /// <summary>
        /// StartTime lets a chosen start lie at most this far past the next tick, and at most this
        /// far (or one item, if shorter) before it.
        /// </summary>
        const long StartWindowMs = 1000L;         // how far after the next tick a chosen start may lie
        /// <summary>
        /// Start times, pace times and rounded cancel times all fall on this tick, and PaceJobs
        /// refuses an `at` that is not a multiple of it.
        /// </summary>
        public const long TickMs = 100L;
        public const int MaxItems = 5000;
        public const int MaxRunningJobs = 64;
        public const int MaxFenceRoute = 500;
        public const long LingerMs = 10000L;
        public const string DefaultRazeFilter = "invasive";
        /// <summary>
        /// PaceJobs refuses with "too-many-paces" once a running job holds this many paces, unless
        /// its newest pace sits at the same tick and is about to be replaced.
        /// </summary>
        public const int MaxPaces = 32;
        public const int MaxPickLength = 100;

        /// The speeds a queue can be paced at: normal and fast.
        public static readonly long[] SpeedChoices = { 1000L, 100L };

        // Each verb's per-item time is a `jobs.*.itemMs` tunable, read through VerbItemMs.
        static readonly Dictionary<string, string> VerbItemMsConstants =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["plant"] = "jobs.plant.itemMs",
                ["raze"] = "jobs.raze.itemMs",
                ["fertilize"] = "jobs.fertilize.itemMs",
                ["fence"] = "jobs.fence.itemMs",
                ["collect"] = "jobs.collect.itemMs",
                ["delete"] = "jobs.delete.itemMs",
                ["unfence"] = "jobs.delete.itemMs",
                ["mend"] = "jobs.mend.itemMs",
                // tend verbs:
                ["weed"] = "jobs.weed.itemMs",
                ["pickseed"] = "jobs.pickseed.itemMs",
                ["guard"] = "jobs.guard.itemMs",
                ["unguard"] = "jobs.unguard.itemMs",
                ["mulch"] = "jobs.mulch.itemMs",
            };

        /// Raze's picker FILTERS.
        public static readonly string[] RazeFilters = { "invasive", "non-native", "native", "all" };

        /// Verbs that share the one `tend` queue.
        public static readonly HashSet<string> TendVerbs = new HashSet<string>(StringComparer.Ordinal)
        {
            "weed", "pickseed", "guard", "unguard", "mulch",
        };

        /// Refusal reasons that mean an item found nothing to do.
        public static readonly HashSet<string> NothingToDo = new HashSet<string>
        {
            "no-seeds-to-collect",
            "nothing-to-raze",
            "no-fence-post",
            "line-not-found",
            "fence-exists",
            "already-fertilized",
            "post-connected",
            "plant-changed",
            // tend rules:
            "no-wild-plant",
            "nothing-to-weed",
            "no-seeds-to-pick",
            "already-guarded",
            "nothing-to-unguard",
            "nothing-to-mulch",
            "already-mulched",
        };

        /// Refusal reasons that mean stock ran short during a job.
        public static readonly HashSet<string> ShortageReasons = new HashSet<string>
        {
            "not-enough-wood",
            "not-enough-fertilizer",
            "not-enough-clippings",
        };

        /// A valid written itemMs: within [ItemMsMin, ItemMsMax] and a whole number of tenths.
        public static bool ValidItemMs(long itemMs) => itemMs >= ItemMsMin && itemMs <= ItemMsMax && itemMs % ItemMsMin == 0;

        /// The fast speed's pace — whole tenths' worth of the written timing, never under a
        /// tenth of a second.
        public static long DevItemMs(long itemMs) => Math.Max(ItemMsMin, ItemMsMin * (itemMs / ItemMs));

        /// A verb's per-item time, with raze's grass-trim discount when `trim`; the fast speed
        /// scales it down.
        public static long VerbItemMs(IReadOnlyDictionary<string, long> values, string verb, long speed = ItemMs, bool trim = false)
        {
            // A null table falls back to the god values. A verb missing from VerbItemMsConstants
            // throws KeyNotFoundException from that dictionary's indexer.
            values = values ?? GameplayConfig.GodValues;
            // unfence maps to the delete tunable, so both verbs always share one per-item time.
            var itemMs = values[VerbItemMsConstants[verb]];
            // Trim example: itemMs 1000 and bp 2500 give 1000*2500/1000000 = 2 tenths, so 200 ms.
            // That is a quarter of 1000 (250), floored to a whole tenth.
            itemMs = trim ? TrimmedItemMs(itemMs, values["jobs.raze.grassTimeBp"]) : itemMs;
            // Only the fast speed rescales the time, and any other speed value returns the written
            // time. DevItemMs maps 1000 to 100, 2500 to 200 and 500 to 100, because the 100 floor
            // catches the zero.
            return speed == DevSpeedItemMs ? DevItemMs(itemMs) : itemMs;
        }

        /// The grass-trim discount: `bp` basis points of the item time, floored to tenths,
        /// never under a tenth.
        public static long TrimmedItemMs(long itemMs, long bp) => Math.Max(ItemMsMin, ItemMsMin * (itemMs * bp / 1000000));

        /// A pick's item time: `seeds` × `perSeed`, capped at ItemMsMax.
        public static long PickItemMs(long perSeed, long seeds) => Math.Min(ItemMsMax, seeds * perSeed);

        /// A job's ITEM duration — a pick's is its seed count × the pickseed item time; any other
        /// verb's is its per-verb time (trimmed for a trim job).
        public static long JobVerbItemMs(IReadOnlyDictionary<string, long> values, JObject job, long speed = ItemMs) =>
            (string)job["verb"] == "pickseed"
                ? PickItemMs(VerbItemMs(values, "pickseed", speed), (long?)job["seedCount"] ?? 0L)
                : VerbItemMs(values, (string)job["verb"], speed, TrimOf(job));

        /// The seeds a pick takes from `plant` and the share it banks: none when it has none,
        /// else all of its seeds and the collect fraction's take of them.
        public static (long take, long banked) PickShare(IReadOnlyDictionary<string, long> values, JObject plant)
        {
            // A null plant or a missing seeds field counts as zero seeds, which yields (0, 0).
            var total = (long?)plant?["seeds"] ?? 0;
            // The pick always takes the whole seed total, and only the banked part goes through
            // SiteRules.CollectTake with the collect.fractionBp tunable.
            return total < 1 ? (0, 0) : (total, SiteRules.CollectTake(total, (values ?? GameplayConfig.GodValues)["collect.fractionBp"]));
        }

        /// A pick target: a non-empty plant id up to MaxPickLength that isn't a wild record.
        public static bool ValidPickPlant(string id) => !string.IsNullOrEmpty(id) && id.Length <= MaxPickLength && !id.StartsWith("wild:", StringComparison.Ordinal);
        /// <summary>
        /// Only a real JSON boolean true counts. A string "true", a number or a missing field all
        /// read as no trim.
        /// </summary>
        public static bool TrimOf(JObject job) => (job?["trim"] as JValue) is { Type: JTokenType.Boolean } v && (bool)v;

        /// A job's per-item time: the written `itemMs`, else ItemMs.
        public static long ItemMsOf(JObject job) => (job?["itemMs"] as JValue) is { Type: JTokenType.Integer } v ? (long)v : ItemMs;

        /// How many items a verb runs at once: raze's `jobs.raze.parallel`, capped by the queue
        /// size; 1 for every other verb.
        public static long Parallel(IReadOnlyDictionary<string, long> values, string verb)
        {
            // A null table falls back to the god values, as in VerbItemMs.
            values = values ?? GameplayConfig.GodValues;
            // Raze width is capped by jobs.queueSize, so one raze never runs more cells at once
            // than the queue may hold. For example, parallel 8 with queueSize 5 gives 5.
            return verb == "raze"
                ? Math.Min(values["jobs.raze.parallel"], values["jobs.queueSize"])
                : 1;
        }
        /// <summary>
        /// Only an integer `p` counts. Anything else means 1, which matches PaceJobs removing `p`
        /// whenever the width is 1.
        /// </summary>
        public static long ParallelOf(JObject job) => (job?["p"] as JValue) is { Type: JTokenType.Integer } v ? (long)v : 1;

        /// A pace's written parallel, 1 when absent.
        static long PaceParallel(JToken pace) => ((pace?["p"] as JValue) is { Type: JTokenType.Integer } v ? (long)v : 1);

        /// How many distinct cells may carry unfinished work at once; null for gods and for
        /// worlds without a `jobs.queueSize` value.
        public static long? QueueLimit(JToken world)
        {
            if (GameplayConfig.God(world)) return null;
            var values = GameplayConfig.WorldValues(world);
            // A world without values or without the key yields null, and QueueRefusal reads null
            // as "no limit".
            return values != null && values.TryGetValue("jobs.queueSize", out var cap) ? cap : null;
        }

        /// Removal verbs, which queue past a full queue.
        public static bool QueueFree(JobVerb verb) => verb == JobVerb.Unfence || verb == JobVerb.Delete;

        /// <summary>
        /// The set is shared by the caller across the new items and every unfinished job, so a cell
        /// that several jobs touch counts only once toward the limit.
        /// </summary>
        static void AddQueueHexes(IEnumerable<string> items, HashSet<string> hexes)
        {
            foreach (var item in items)
            {
                if (item.IndexOf('|') < 0) hexes.Add(item); // joined segment addresses don't count
            }
        }

        /// "queue-full" when the DISTINCT cells of `items` plus those of every unfinished job in
        /// `unfinished` exceed `limit`, else null.
        public static string QueueRefusal(long? limit, IEnumerable<string> items, IEnumerable<IEnumerable<string>> unfinished)
        {
            // A null limit never refuses.
            if (limit is not { } cap) return null;
            var hexes = new HashSet<string>(StringComparer.Ordinal);
            AddQueueHexes(items, hexes);
            // The count is checked after the new items and again after each unfinished job, so the
            // scan stops as soon as the limit is passed. For example, with limit 3, new items A,B
            // and unfinished [[B,C],[D]], the counts are 2, then 3, then 4, giving "queue-full".
            if (hexes.Count > cap) return "queue-full";
            foreach (var lists in unfinished)
            {
                AddQueueHexes(lists, hexes);
                if (hexes.Count > cap) return "queue-full";
            }
            return null;
        }

        /// <summary>
        /// Every job handled by the timing helpers must carry an integer startedAt, because this is
        /// a direct cast with no fallback.
        /// </summary>
        static long StartedAt(JObject job) => (long)job["startedAt"];
        /// The job's `cancelledAt`, null when it was never cancelled.
        public static long? CancelledAt(JObject job) => (job["cancelledAt"] as JValue) is { Type: JTokenType.Integer } v ? (long)v : null;

        /// <summary>
        /// An itemsCode string takes priority over an inline items array. A code that
        /// HexCodes.Count cannot read counts as zero items.
        /// </summary>
        public static int Count(JObject job) =>
            (job?["itemsCode"] as JValue) is { Type: JTokenType.String } code ? HexCodes.Count((string)code) ?? 0
            : (job?["items"] as JArray)?.Count ?? 0;
        /// A job's items — a decoded itemsCode or the inline array; empty when neither.
        public static IReadOnlyList<JToken> Items(JObject job, SiteData site) => Items(job, HexCodes.TableOf(site));

        /// The same against a prepared TABLE, for callers that decode many jobs.
        public static IReadOnlyList<JToken> Items(JObject job, HexCodes.Table table) =>
            (job?["itemsCode"] as JValue) is { Type: JTokenType.String } code ? (IReadOnlyList<JToken>)HexCodes.Decode((string)code, table) ?? Array.Empty<JToken>()
            : ((job?["items"] as JArray)?.ToList()) ?? (IReadOnlyList<JToken>)Array.Empty<JToken>();

        /// When item `index` settles: within its pace, `at + (cycles + 1)·itemMs`, counting
        /// cycles of `parallel` items from the pace's `from`.
        public static long ItemCompletesAt(JObject job, int index)
        {
            // The pace is chosen by item index, not by time, so an item re-timed by a later pace
            // uses that pace's `at` and rate.
            var (at, from, itemMs, parallel) = PieceOfItem(job, index);
            // Example: at 5000, from 0, parallel 3, itemMs 1000. Items 0–2 settle at 6000 and item
            // 4 gets FloorDiv(4,3)+1 = 2 cycles, so it settles at 7000.
            return at + (FloorDiv(index - from, parallel) + 1) * itemMs;
        }

        /// The pace holding item `index`: the last one whose `from` is at or below it, else the
        /// job's opening (startedAt, 0, itemMs, p).
        public static (long at, int from, long itemMs, long parallel) PieceOfItem(JObject job, int index)
        {
            // The opening pace comes from the job itself: startedAt, item 0, the written or
            // default itemMs, and p or 1.
            var cur = (at: StartedAt(job), from: 0, itemMs: ItemMsOf(job), parallel: ParallelOf(job));
            if (job?["paces"] is JArray paces)
            {
                foreach (var pace in paces)
                {
                    // The early break relies on paces being in ascending `from` order, which
                    // PaceJobs keeps by only appending.
                    if ((int)pace["from"] > index) break;
                    cur = ((long)pace["at"], (int)pace["from"], (long)pace["itemMs"], PaceParallel(pace));
                }
            }
            return cur;
        }

        /// The pace RUNNING at time `t`: the last one whose `at` is at or before it, else the
        /// job's opening one.
        public static (long at, int from, long itemMs, long parallel) PieceAtTime(JObject job, long t)
        {
            var cur = (at: StartedAt(job), from: 0, itemMs: ItemMsOf(job), parallel: ParallelOf(job));
            if (job?["paces"] is JArray paces)
            {
                foreach (var pace in paces)
                {
                    // Here the pace is chosen by start time, and the break relies on the paces'
                    // `at` values ascending.
                    if ((long)pace["at"] > t) break;
                    cur = ((long)pace["at"], (int)pace["from"], (long)pace["itemMs"], PaceParallel(pace));
                }
            }
            return cur;
        }

        /// <summary>
        /// The plain form always re-times every job, because `again` is false.
        /// </summary>
        public static string PaceJobs(IReadOnlyList<JObject> jobs, long at, long speed) => PaceJobs(jobs, at, speed, false);

        /// Re-times the queue at tick `at` to `speed`: a job already running gets a new pace from
        /// its settled count, a job not yet started takes the new timing and starts after its
        /// queue. With `again`, jobs already paced at or after `at` are left alone. Returns a
        /// refusal, or null.
        public static string PaceJobs(IReadOnlyList<JObject> jobs, long at, long speed, bool again, IReadOnlyDictionary<string, long> values = null)
        {
            // The speed must be one of SpeedChoices, and `at` must be a non-negative whole tick.
            // Otherwise nothing is changed.
            if (Array.IndexOf(SpeedChoices, speed) < 0 || at < 0 || at % TickMs != 0) return "invalid-job";
            // Rate is the target speed's item time for the job's verb, and Width depends only on
            // the verb.
            long Rate(JObject job) => JobVerbItemMs(values, job, speed);
            long Width(JObject job) => Parallel(values, (string)job["verb"]);
            // With `again`, a job whose newest pace is at or after `at` has already been re-timed
            // for this tick and is skipped.
            bool PacedAlready(JObject job) => again && job["paces"] is JArray written && written.Count > 0 && (long)written[written.Count - 1]["at"] >= at;

            // The first pass covers jobs already under way at `at`. Jobs starting at or after `at`
            // are handled by the queue walk below.
            var live = jobs.Where(job => Running(job, at) && StartedAt(job) < at && !PacedAlready(job)).ToList();
            // The pace limit is checked for every job before any job is edited, so a refusal
            // leaves the whole queue untouched.
            foreach (var job in live)
            {
                if (job["paces"] is JArray paces && paces.Count >= MaxPaces && (long)paces[paces.Count - 1]["at"] != at) return "too-many-paces";
            }
            foreach (var job in live)
            {
                // The pace list is cloned and rebuilt rather than edited through the job's own
                // array.
                var paces = job["paces"] is JArray existing ? new JArray(existing.Select(pace => pace.DeepClone())) : new JArray();
                // A pace already written at this same tick is dropped, so re-pacing twice at one
                // tick replaces it instead of stacking two.
                if (paces.Count > 0 && (long)paces[paces.Count - 1]["at"] == at) paces.RemoveAt(paces.Count - 1);
                // The trimmed list must be written back before PieceAtTime below, because
                // PieceAtTime reads the job's `paces`.
                if (paces.Count > 0) job["paces"] = paces;
                else job.Remove("paces");
                var itemMs = Rate(job);
                var parallel = Width(job);
                var current = PieceAtTime(job, at);
                // A pace is only added when the rate or width actually changes, so re-pacing to
                // the current speed adds nothing.
                if (current.itemMs != itemMs || current.parallel != parallel)
                {
                    // The new pace starts at the settled count. Example: startedAt 0, itemMs 1000,
                    // at 2500 gives from = 2. Item 2 restarts at 2500 at the new rate, and its
                    // first 500 ms are not carried over.
                    var pace = new JObject { ["at"] = at, ["from"] = SettledCount(job, at), ["itemMs"] = itemMs };
                    // `p` is written only above 1, because PaceParallel reads an absent `p` as 1.
                    if (parallel > 1) pace["p"] = parallel;
                    paces.Add(pace);
                    job["paces"] = paces;
                }
            }

            // Maps each queue key to the latest end seen so far among earlier jobs in the list.
            var ends = new Dictionary<string, long>();
            foreach (var job in jobs)
            {
                var queueKey = QueueKey((string)job["verb"]);
                var floor = ends.TryGetValue(queueKey, out var queueEnd) ? queueEnd : long.MinValue;
                // Only uncancelled jobs that start at or after `at` are moved. Running jobs keep
                // their startedAt and were re-timed through paces above.
                if (Running(job, at) && StartedAt(job) >= at)
                {
                    // With `again`, a pending job already at the target rate and width keeps its
                    // start.
                    if (!again || ItemMsOf(job) != Rate(job) || ParallelOf(job) != Width(job))
                    {
                        var itemMs = Rate(job);
                        var parallel = Width(job);
                        // The default item time is stored as an absent field, because ItemMsOf
                        // reads a missing itemMs as ItemMs.
                        if (itemMs == ItemMs) job.Remove("itemMs");
                        else job["itemMs"] = itemMs;
                        if (parallel > 1) job["p"] = parallel;
                        else job.Remove("p");
                        // The start becomes the later of `at` and the previous queue end, which
                        // can move it earlier or later. For example, two pending plant jobs end up
                        // back to back from `at`.
                        job["startedAt"] = Math.Max(at, floor);
                    }
                }
                // Every job, whether changed or not, raises its queue's floor, so list order
                // decides which job waits for which.
                ends[queueKey] = Math.Max(floor, QueueEndsAt(job));
            }
            return null;
        }

        /// When the job's last item settles.
        public static long LastCompletionAt(JObject job) => ItemCompletesAt(job, Count(job) - 1);

        /// When the JOB is over: its last item, or its cancel when that came earlier.
        public static long EndsAt(JObject job)
        {
            // An uncancelled job ends at its last item. A cancelled one ends at the cancel if that
            // comes first.
            if (CancelledAt(job) is not { } cancelledAt) return LastCompletionAt(job);
            return Math.Min(cancelledAt, LastCompletionAt(job));
        }

        /// `time` rounded up to a tick.
        public static long CeilTick(long time) => -FloorTick(-time);

        /// When a job stops holding its queue: its last item, or for a cancelled job the tick at
        /// or after the cancel (never before its start), whichever is earlier.
        public static long QueueEndsAt(JObject job)
        {
            // Unlike EndsAt, the cancel is rounded up to a tick and never placed before the start.
            if (CancelledAt(job) is not { } cancelledAt) return LastCompletionAt(job);
            // Example: start 1000 with a cancel at 1250 frees the queue at 1300, while a cancel at
            // 400 frees it at 1000.
            return Math.Min(LastCompletionAt(job), Math.Max(StartedAt(job), CeilTick(cancelledAt)));
        }

        /// The queue a verb runs in: tending verbs share `tend`, unfence runs with delete, every
        /// other verb has its own.
        public static string QueueKey(string verb) => verb == "unfence" ? "delete" : TendVerbs.Contains(verb) ? "tend" : verb;

        /// A new job's start: its StartTime, after every job in the same queue.
        public static long QueuedStartTime(IEnumerable<JObject> jobs, string verb, long? startAt, long now, long itemMs = ItemMs)
        {
            // StartTime sets the first candidate, then each job in the same queue can only push it
            // later.
            var t = StartTime(startAt, now, itemMs);
            var queueKey = QueueKey(verb);
            foreach (var job in jobs ?? Enumerable.Empty<JObject>())
            {
                // Every job in the queue counts, finished ones included. A finished job's end only
                // matters if it is later than the candidate.
                if (QueueKey((string)job["verb"]) == queueKey) t = Math.Max(t, QueueEndsAt(job));
            }
            return t;
        }

        /// For each job, an earlier start where a future start can move back to the next tick or
        /// its queue's end, whichever is later; null where the start stays.
        public static List<long?> CloseQueueGaps(IReadOnlyList<JObject> jobs, long now)
        {
            // A moved start can go no earlier than the next tick.
            var ceiling = CeilTick(now);
            var ends = new Dictionary<string, long>();
            var slots = new List<long?>(jobs.Count);
            foreach (var job in jobs)
            {
                var queueKey = QueueKey((string)job["verb"]);
                var floor = ends.TryGetValue(queueKey, out var existing) ? existing : long.MinValue;
                long? slot = null;
                var startedAt = StartedAt(job);
                // Only future starts move. A job already started keeps its slot and just passes
                // its end on to the queue.
                if (startedAt > now)
                {
                    // The start can only move earlier. Example: start 5000, now 1234 and a
                    // previous queue end of 2000 give 2000 (the ceiling is 1300).
                    var moved = Math.Min(startedAt, Math.Max(ceiling, floor));
                    if (moved != startedAt) slot = moved;
                }
                slots.Add(slot);
                // A moved job's end is recomputed from its new start with its opening itemMs and
                // p, ignoring any paces, so the next job in the queue can close up behind it.
                var endsAt = slot is { } started ? QueueEndsAtStart(job, started) : QueueEndsAt(job);
                ends[queueKey] = Math.Max(floor, endsAt);
            }
            return slots;
        }

        /// Items settling in `(since, until]` ACROSS THE QUEUE: (job id, item, at) ordered by
        /// settling time, then job, then item. Items after a cancel never settle.
        public static List<(string id, int item, long at)> DueItems(IReadOnlyList<JObject> jobs, long since, long until) =>
            jobs.SelectMany((job, jobIndex) => Enumerable.Range(0, Count(job)).Select(i => (job, jobIndex, index: i, at: ItemCompletesAt(job, i))))
                .Where(e => e.at > since && e.at <= until && (CancelledAt(e.job) is not { } c || e.at <= c))
                .OrderBy(e => e.at).ThenBy(e => e.jobIndex).ThenBy(e => e.index)
                .Select(e => ((string)e.job["id"], e.index, e.at)).ToList();

        /// QueueEndsAt for a job moved to start at `startedAt`.
        static long QueueEndsAtStart(JObject job, long startedAt) =>
            Math.Min(
                startedAt + (FloorDiv(Count(job) - 1, ParallelOf(job)) + 1) * ItemMsOf(job),
                CancelledAt(job) is { } cancelledAt ? Math.Max(startedAt, CeilTick(cancelledAt)) : long.MaxValue);

        /// Each line, followed by the addresses whose last line it is.
        public static List<string> WithEndPosts(IReadOnlyList<string> lines)
        {
            // Each address maps to the last line containing it, because later lines overwrite
            // earlier ones.
            var owners = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < lines.Count; i++)
                foreach (var address in lines[i].Split('|'))
                {
                    owners[address] = i;
                }
            var queues = new List<string>();
            for (var i = 0; i < lines.Count; i++)
            {
                // Example: lines "A|B" and "B|C" give "A|B", "A", "B|C", "B", "C".
                queues.Add(lines[i]);
                foreach (var address in lines[i].Split('|'))
                {
                    if (owners.TryGetValue(address, out var owner) && owner == i)
                    {
                        queues.Add(address);
                        // Removing the entry ensures an address repeated within its last line is
                        // added only once.
                        owners.Remove(address);
                    }
                }
            }
            return queues;
        }

        /// Item `index` happens — not cut off by a cancel.
        public static bool ItemHappens(JObject job, int index) =>
            CancelledAt(job) is not { } cancelledAt || ItemCompletesAt(job, index) <= cancelledAt;

        /// The job's skipped item ranges as [start, end) with their reason: a closed range is
        /// `{item, count, reason}`, an open one `{item, open: true, reason}` runs to the end.
        public static IEnumerable<(int start, int end, string reason)> SkipRanges(JObject job)
        {
            // A job with no skipped array yields no ranges.
            if ((job?["skipped"] as JArray) is not { } ranges) yield break;
            foreach (var token in ranges)
            {
                // Entries that are not objects or that have no integer item are ignored.
                if (token is not JObject skipped || (int?)skipped["item"] is not { } first) continue;
                var open = (skipped["open"] as JValue) is { Type: JTokenType.Boolean } v && (bool)v;
                // A closed range without a count covers one item. Example: {item 3, count 2} gives
                // [3, 5), which covers items 3 and 4.
                yield return (first, open ? int.MaxValue : first + ((int?)skipped["count"] ?? 1), (string)skipped["reason"]);
            }
        }

        /// Item `index` lies inside a skipped range.
        public static bool ItemSkipped(JObject job, int index) =>
            SkipRanges(job).Any(range => index >= range.start && index < range.end);

        /// The last skip range's first item and reason, when that range is OPEN and its first
        /// item settles exactly when the job was cancelled; else null.
        public static (int item, string reason)? ShortageEnd(JObject job)
        {
            // Only the last range is looked at, and it must be an object.
            if (job?["skipped"] is not JArray ranges || ranges.Count == 0 || ranges[ranges.Count - 1] is not JObject skipped) return null;
            if (!((skipped["open"] as JValue) is { Type: JTokenType.Boolean } open && (bool)open)) return null;
            if ((int?)skipped["item"] is not { } first) return null;
            // The match against the cancel time is exact, so a job cancelled at any other moment
            // gives null.
            if (CancelledAt(job) is not { } cancelledAt || ItemCompletesAt(job, first) != cancelledAt) return null;
            return (first, (string)skipped["reason"]);
        }

        /// Item `index` is DONE at `t`: settled, not cut off by a cancel, and not skipped.
        public static bool ItemDone(JObject job, int index, long t) =>
            ItemCompletesAt(job, index) <= t && ItemHappens(job, index) && !ItemSkipped(job, index);

        /// How many items are done at `t`.
        public static int DoneCount(JObject job, long t)
        {
            var done = 0;
            // Each item here recomputes its pace and rescans the skip ranges, so the cost is items
            // × (paces + ranges).
            for (var index = 0; index < Count(job); index++)
            {
                if (ItemDone(job, index, t)) done++;
            }
            return done;
        }

        /// How many items have settled at `t` by the pace running then, clamped to [0, Count];
        /// none before the job starts.
        public static int SettledCount(JObject job, long t)
        {
            // The governing pace is found by time, so items settled under earlier paces are
            // already counted in its `from`.
            var (at, from, itemMs, parallel) = PieceAtTime(job, t);
            // Example: a pace at 2500 from 2 with itemMs 500 and parallel 1 gives 2 +
            // FloorDiv(1100, 500) = 4 at t = 3600. Before the start the floor division goes
            // negative, which the clamp turns into 0.
            var n = from + parallel * FloorDiv(t - at, itemMs);
            // Cancels and skips are not considered here, only elapsed time.
            return (int)Math.Max(0, Math.Min(Count(job), n));
        }

        /// <summary>
        /// Rounds toward negative infinity for b &gt; 0. For example, FloorDiv(-1, 3) is -1 where
        /// plain division would give 0, which keeps times before a pace's start at zero or fewer
        /// cycles.
        /// </summary>
        internal static long FloorDiv(long a, long b) => a < 0 ? -((-a + b - 1) / b) : a / b; // b > 0

        /// <summary>
        /// A cancelled job is never running, even before its cancel time. An uncancelled job counts
        /// as running before its start, up to its last item.
        /// </summary>
        public static bool Running(JObject job, long t) => CancelledAt(job) is null && t < LastCompletionAt(job);

        /// The item in progress at `t` and how far into it on a 1000-ms scale; (0, 0) before the
        /// start, null when the job isn't running.
        public static (int index, long ms)? ActiveItem(JObject job, long t)
        {
            // A job that is not running (cancelled or finished) has no active item.
            if (!Running(job, t)) return null;
            if (t < StartedAt(job)) return (0, 0);
            // Within the pace holding this moment: whole cycles at its parallel give the index,
            // the leftover time the progress into the item.
            var (at, from, itemMs, parallel) = PieceAtTime(job, t);
            var age = t - at;
            var cycles = age / itemMs;
            // Example: at 0, itemMs 400, parallel 2 and t = 1000 give cycles = 2, index 4 and
            // progress (1000-800)*1000/400 = 500.
            return ((int)(from + parallel * cycles), (age - cycles * itemMs) * ItemMs / itemMs);
        }

        /// <summary>
        /// The double modulo keeps the remainder non-negative. For example, -50 floors to -100
        /// instead of 0.
        /// </summary>
        static long FloorTick(long time) => time - (((time % TickMs) + TickMs) % TickMs); // a negative clock floors too

        /// The tick a job begins: the next tick, or a chosen `startAt` floored to a tick and kept
        /// between one item (at most a second) earlier and a second later than the next tick.
        public static long StartTime(long? startAt, long now, long itemMs = ItemMs)
        {
            // Example: now 1234 gives a next tick of 1300, and a time already on a tick such as
            // 1200 gives 1300.
            var nextTick = FloorTick(now) + TickMs;
            if (startAt is not { } chosen) return nextTick;
            // The earliest start backs off by one item, capped at the start window, in whole
            // ticks. At next tick 1300, itemMs 500 gives 800 and itemMs 2000 gives 300.
            var earliest = nextTick - TickMs * (Math.Min(StartWindowMs, itemMs) / TickMs);
            // The chosen start is floored to a tick and clamped to [earliest, nextTick + 1000].
            // For example, a chosen 5000 at next tick 1300 gives 2300.
            return Math.Min(nextTick + StartWindowMs, Math.Max(earliest, FloorTick(chosen)));
        }

        /// Whether a raze filter takes a plant of `status`: "invasive" takes invasives,
        /// "non-native" also naturalized plants, "native" natives, "all" everything. A wild plant
        /// only counts when `wild` is set.
        public static bool RazeFilterSelects(string status, string filter, bool isWild = false, bool wild = false) => (!isWild || wild) && filter switch
        {
            "invasive" => status == "invasive",
            "non-native" => status == "invasive" || status == "naturalized",
            "native" => status == "native",
            "all" => true,
            _ => false,
        };

        /// Whether a raze leaves only ground behind: with `clear`, every canopy must already be
        /// removed; then every chosen plant — by pick, by species or by filter — must qualify.
        public static bool RazeTakesOnlyGround(
            SiteData.Cell cell, JToken state, IReadOnlyCollection<string> picks,
            IReadOnlyCollection<string> onlySpecies, bool clear, string filter, SpeciesCatalog catalog, long now,
            ICollection<string> removedCanopyIds)
        {
            // A missing cell has nothing to raze, so it counts as ground only.
            if (cell == null) return true;
            // With clear, any canopy not listed as removed blocks the raze. A null removed list
            // counts as nothing removed.
            if (clear && (cell.canopies ?? new List<string>()).Any(id => removedCanopyIds?.Contains(id) != true)) return false;
            var dead = FallenTrees.RazableDeadTrees(state).ToList();
            // The candidates are residents, razable dead trees and wild records, the same sources
            // RazeFilterPlants uses.
            var bodies = SiteRules.Residents(state).Concat(dead).Concat(GroundCoverSlots.WildRecords(cell, state, catalog, now)).ToList();
            // The selection rule goes in order: explicit picks first, then onlySpecies, then clear
            // (everything), else the filter.
            IEnumerable<JObject> chosen = picks != null
                ? bodies.Where(plant => picks.Contains((string)plant["id"]))
                : onlySpecies != null
                    ? bodies.Where(plant => onlySpecies.Contains(SiteRules.OnlySpeciesKey(plant)))
                    : clear ? bodies : bodies.Where(plant => RazeFilterSelects(Status(catalog, (string)plant["species"]), filter));
            // A chosen plant passes if it is one of the gathered dead trees, is not a "wild:"
            // record, or is a wild record of a ground-cover species. An empty selection passes.
            return chosen.All(plant => dead.Contains(plant) || !(((string)plant["id"])?.StartsWith("wild:", StringComparison.Ordinal) ?? false) || catalog?.Get((string)plant["species"])?.isGroundCover is true);
        }

        /// <summary>
        /// An unknown species or a missing catalog reads as "native".
        /// </summary>
        public static string Status(SpeciesCatalog catalog, string species) => catalog?.Get(species)?.Status("hawaii") ?? "native";

        /// The plants a raze filter takes: residents, razable dead trees and wild records.
        public static List<JObject> RazeFilterPlants(JToken state, string filter, SpeciesCatalog catalog, SiteData.Cell cell = null, long now = 0) =>
            SiteRules.Residents(state).Concat(FallenTrees.RazableDeadTrees(state)).Concat(GroundCoverSlots.WildRecords(cell, state, catalog, now))
                .Where(plant => RazeFilterSelects(Status(catalog, (string)plant["species"]), filter)).ToList();

        /// Every living invasive of the cell: residents and wild records, no dead trees.
        public static IEnumerable<JObject> LivingInvasives(JToken state, SpeciesCatalog catalog, SiteData.Cell cell, long now, string region) =>
            SiteRules.Residents(state).Concat(GroundCoverSlots.WildRecords(cell, state, catalog, now))
                .Where(plant => SoilValue.StatusOf(catalog, (string)plant["species"], region) == "invasive");

        /// True when the cell has living invasives and `selection` picks every one of them by id.
        public static bool RazeClearsInvasives(JToken state, IEnumerable<JObject> selection, SpeciesCatalog catalog, SiteData.Cell cell, long now, string region)
        {
            // The id set is only built once the first living invasive turns up.
            HashSet<string> picked = null;
            var any = false;
            foreach (var plant in LivingInvasives(state, catalog, cell, now, region))
            {
                any = true;
                picked ??= new HashSet<string>(selection.Select(p => (string)p["id"]).Where(id => id != null), StringComparer.Ordinal);
                var id = (string)plant["id"];
                // An invasive with no id, or one not in the selection, fails the whole check at
                // once.
                if (id == null || !picked.Contains(id)) return false;
            }
            // A cell with no living invasives gives false, not true.
            return any;
        }

        /// The plants whose species key is in `onlySpecies`: residents, razable dead trees and
        /// wild records.
        public static List<JObject> OnlySpeciesPlants(JToken state, IReadOnlyCollection<string> onlySpecies, SpeciesCatalog catalog, SiteData.Cell cell = null, long now = 0) =>
            SiteRules.Residents(state).Concat(FallenTrees.RazableDeadTrees(state)).Concat(GroundCoverSlots.WildRecords(cell, state, catalog, now))
                .Where(plant => onlySpecies.Contains(SiteRules.OnlySpeciesKey(plant))).ToList();

        /// Seeds of a species held by PLANT jobs — their items that still settle after `now` and happen.
        public static int ReservedSeeds(IEnumerable<JObject> jobs, string species, long now)
        {
            // Each plant item holds one seed of the job's species.
            var held = 0;
            foreach (var job in jobs ?? Enumerable.Empty<JObject>())
            {
                if ((string)job["verb"] != "plant" || (string)job["species"] != species) continue;
                for (var i = 0; i < Count(job); i++)
                {
                    // An item already settled at `now` has used its seed, and an item cut off by a
                    // cancel never will.
                    if (ItemCompletesAt(job, i) > now && ItemHappens(job, i)) held++;
                }
            }
            return held;
        }

        /// Seeds plantable from a version-2 bank: its legacy fresh stock plus the carried stock's
        /// fresh seeds at `t` and its dry ones; 0 for any other bank.
        public static long PlantableSeeds(JObject bank, string species, long t = 0, long halfLife = 0)
        {
            // Any bank whose version is not 2, including a null bank, plants nothing.
            if ((int?)bank?["version"] != 2) return 0;
            var legacy = bank["legacyFresh"]?[species] as JValue;
            var carried = SiteRules.CarriedStocks(bank).FirstOrDefault(s => (string)s["species"] == species);
            // A missing or non-positive legacy count adds nothing, and a missing dry count adds
            // zero to the carried stock's fresh seeds.
            return (legacy != null && (long)legacy > 0 ? (long)legacy : 0)
                + (carried == null ? 0 : SiteRules.Fresh(carried, t, halfLife) + ((long?)carried["dry"] ?? 0));
        }

        /// Action shape for item `index` of a queue job.
        public static JObject ItemAction(JObject job, int index, SiteData site) => ItemAction(job, index, HexCodes.TableOf(site));

        // One picked plant's action: a raze by id, else a seed collect (wild picks by their species).
        static JObject PickAction(string verb, string cell, string pick, JObject job) => verb == "raze"
            ? new JObject { ["type"] = "raze", ["cell"] = cell, ["plantId"] = pick }
            : WithCollectAll(pick.StartsWith("wild:", StringComparison.Ordinal)
                ? new JObject { ["type"] = "seed.collect", ["cell"] = cell, ["wild"] = pick.Substring("wild:".Length) }
                : new JObject { ["type"] = "seed.collect", ["cell"] = cell, ["plantId"] = pick }, job);

        /// Whether a collect job takes all of a plant's seeds (`all`).
        public static bool CollectAllOf(JObject job) => (job?["all"] as JValue) is { Type: JTokenType.Boolean } v && (bool)v;
        /// <summary>
        /// Adds the `all` flag to the same action object and returns it, so the builders can wrap
        /// their new JObject inline.
        /// </summary>
        static JObject WithCollectAll(JObject action, JObject job)
        {
            if (CollectAllOf(job)) action["all"] = true;
            return action;
        }

        /// EVERY action an item runs, in order: a pick-sets job marks several plants a cell, one
        /// action each. Everything else is the one action ItemAction builds.
        public static IReadOnlyList<JObject> ItemActions(JObject job, int index, HexCodes.Table table)
        {
            // A job without pickSets always yields exactly one action.
            if (job["pickSets"] is not JArray sets) return new[] { ItemAction(job, index, table) };
            // pickSets is indexed in step with the items, so set `index` belongs to the cell of
            // item `index`.
            var cell = (string)Items(job, table)[index];
            var verb = (string)job["verb"];
            // An empty pick set gives no actions for that item.
            return ((JArray)sets[index]).Select(pick => PickAction(verb, cell, (string)pick, job)).ToList();
        }
        public static IReadOnlyList<JObject> ItemActions(JObject job, int index, SiteData site) => ItemActions(job, index, HexCodes.TableOf(site));

        /// <summary>
        /// Builds the one game action for an item by verb. Fields taken from the job are
        /// deep-cloned, so the action never shares tokens with the stored job.
        /// </summary>
        public static JObject ItemAction(JObject job, int index, HexCodes.Table table)
        {
            // A pick-sets job is refused here so that callers use ItemActions and never apply just
            // one of several picks.
            if (job["pickSets"] != null) throw new ArgumentException("A pick-sets job item applies several actions: use ItemActions.");
            var item = Items(job, table)[index];
            switch ((string)job["verb"])
            {
                case "plant":
                    return new JObject { ["type"] = "plant", ["cell"] = (string)item, ["species"] = job["species"]?.DeepClone(), ["placement"] = job["placement"]?.DeepClone() };
                case "fertilize":
                    return new JObject { ["type"] = "fertilize", ["cell"] = (string)item };
                case "raze":
                {
                    // Pick jobs replay each item's picks; other jobs replay the recorded target.
                    var picks = job["picks"] as JArray;
                    // `picks` is indexed in step with the items, one plant id per cell.
                    if (picks != null) return PickAction((string)job["verb"], (string)item, (string)picks[index], job);
                    // The raze target is chosen in order: picks first, then onlySpecies, then
                    // clear, and otherwise the job's filter.
                    return job["onlySpecies"] is JArray onlySpecies
                        ? new JObject { ["type"] = "raze", ["cell"] = (string)item, ["target"] = "species", ["onlySpecies"] = onlySpecies.DeepClone() }
                        : (bool?)job["clear"] == true
                            ? new JObject { ["type"] = "raze", ["cell"] = (string)item, ["target"] = "all" }
                            : new JObject { ["type"] = "raze", ["cell"] = (string)item, ["target"] = "filter", ["filter"] = job["filter"]?.DeepClone() };
                }
                case "collect":
                {
                    var picks = job["picks"] as JArray;
                    // Collect follows the same picks-then-onlySpecies order as raze but has no
                    // clear case. Every action carries the job's `all` flag.
                    if (picks != null) return PickAction((string)job["verb"], (string)item, (string)picks[index], job);
                    return job["onlySpecies"] is JArray onlySpecies
                        ? WithCollectAll(new JObject { ["type"] = "seed.collect", ["cell"] = (string)item, ["target"] = "all", ["onlySpecies"] = onlySpecies.DeepClone() }, job)
                        : WithCollectAll(new JObject { ["type"] = "seed.collect", ["cell"] = (string)item, ["target"] = "all", ["filter"] = job["filter"]?.DeepClone() }, job);
                }
                case "fence":     // item: {from, to}
                    // A fence item is a two-element array of post cells, not a single cell string.
                    return new JObject { ["type"] = "fence.connect", ["from"] = (string)item[0], ["to"] = (string)item[1] };
                case "delete":    // item: the post's cell
                    return new JObject { ["type"] = "post.remove", ["cell"] = (string)item };
                case "unfence":   // item: a lone post's cell, or {a, b} for a fence between two posts
                    // A pair becomes a fence removal, and a single cell becomes a lone post
                    // removal.
                    return item is JArray pair
                        ? new JObject { ["type"] = "fence.remove", ["from"] = (string)pair[0], ["to"] = (string)pair[1] }
                        : new JObject { ["type"] = "post.remove", ["cell"] = (string)item, ["lone"] = true };
                case "mend":      // item: {a, b} — the post pair
                    return new JObject { ["type"] = "fence.mend", ["from"] = (string)item[0], ["to"] = (string)item[1] };
                case "weed":
                    return new JObject { ["type"] = "weed", ["cell"] = (string)item, ["slot"] = job["slot"]?.DeepClone() };
                case "pickseed":  // the seed count is the recorded one
                    return new JObject { ["type"] = "pickseed", ["cell"] = (string)item, ["plantId"] = job["plantId"]?.DeepClone(), ["seedCount"] = job["seedCount"]?.DeepClone() };
                case "guard":
                    return new JObject { ["type"] = "guard", ["cell"] = (string)item, ["plant"] = job["plant"]?.DeepClone() };
                case "unguard":
                    return new JObject { ["type"] = "unguard", ["cell"] = (string)item, ["plant"] = job["plant"]?.DeepClone() };
                case "mulch":
                    return new JObject { ["type"] = "mulch", ["cell"] = (string)item };
                default:
                    throw new ArgumentException("Unknown job verb " + (string)job["verb"] + ".");
            }
        }

        /// A job item's hexes — one cell, or two for a post pair; none past the item list.
        public static IEnumerable<string> ItemHexes(JObject job, int index, SiteData site)
        {
            // All items are decoded on each call, so looking up hexes for many items costs one
            // decode per item.
            var items = Items(job, site);
            // An index past the list gives no hexes instead of throwing.
            if (index >= items.Count) return Array.Empty<string>();
            return items[index] is JArray pair
                ? pair.Select(id => (string)id)
                : new[] { (string)items[index] };
        }

    }
}
