/*
 * Derives reproducible wear for the fence segments of a JSON world, then writes breaks and
 * vanishes back into that world. Pure static helpers turn a seed, a segment key, an epoch, a
 * period and a chance into a phase, period ends and per-period draws, and Next scans for the first
 * break. BreakWorn and VanishBroken rebuild the world's fence arrays and bump fenceRevision. The
 * nested Events class keeps each live segment's next event in a min-heap, plus caches keyed by
 * token identity. The caller asks NextAt for the next moment, calls Apply at that moment, and
 * calls Changed whenever the segment list changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play;

/// <summary>Gradual fence wear from seeded draws, per segment, independent and reproducible. The stream <c>fence-wear-phase</c>
/// puts a segment's break moments on a whole-second phase <c>P</c>; period <c>j</c> ends at <c>epoch + P + j·period</c>; on the
/// segment's own stream <c>fence-wear</c>, keyed by <c>key@epoch</c>, period <c>j</c> draws one unit 0..9999 and breaks when
/// <c>unit(j) &lt; q</c> for the chance <c>q</c> in basis points.
/// <para>Breaks move a segment from <c>fenceSegments</c> into <c>brokenFenceSegments</c> with its break moment and cause; with a
/// positive vanish delay the broken entry later vanishes, taking along posts no other segment uses.</para>
/// </summary>
public static class FenceWear
{
    /// <summary>
    /// Phase and per-period draws are taken on two separately named streams, so a segment's phase
    /// is independent of its break draws.
    /// </summary>
    public const string PhaseStream = "fence-wear-phase";
    public const string Stream = "fence-wear";

    /// <summary>The bounded scan from the first period considered; past it a non-breaking event at the scan's end is returned.</summary>
    public const int ScanPeriods = 256;

    /// <summary>The cause strings: <c>"wear"</c>, <c>"cow"</c>, <c>"old"</c>.</summary>
    public const string WearCause = "wear";
    public const string CowCause = "cow";
    public const string OldCause = "old";

    /// <summary>
    /// A unit is floor(draw·10000), so with a chance of 2500 a period breaks when its unit is
    /// 0..2499, a quarter of the 10000 possible units.
    /// </summary>
    const long BasisPoints = 10_000;

    // The largest integer a double holds exactly, 2^53-1.
    const long MaxSafeInteger = 9_007_199_254_740_991;

    /// <summary>The segment's whole-second phase in milliseconds:
    /// <c>floor(Draws.At(seed,phaseStream,key,0)·period/1000)·1000</c>.</summary>
    public static long Phase(uint seed, string key, long periodMs) =>
        (long)Math.Floor(Draws.At(seed, PhaseStream, key, 0) * (periodMs / 1000.0)) * 1000;

    /// <summary>The break moment of period j (zero-based): the epoch plus the whole-second phase plus j whole periods.</summary>
    public static long PeriodEnd(long epoch, long phase, long periodMs, long j) => epoch + phase + (j * periodMs);

    /// <summary>The first period whose end lies at or after <paramref name="t"/>.</summary>
    public static long FirstPeriod(long t, long epoch, long phase, long periodMs) =>
        t > epoch + phase ? (t - epoch - phase + periodMs - 1) / periodMs : 0;

    /// <summary>The draw state of one segment, keyed by the segment key and the epoch.</summary>
    public static uint State(uint seed, string key, long epoch) =>
        Draws.State(seed, Stream, key + "@" + epoch.ToString(CultureInfo.InvariantCulture));

    /// <summary>Period <c>j</c>'s unit 0..9999 from the drawn state: floor(draw·10000).</summary>
    public static long Unit(uint state, long j) => (long)Math.Floor(Draws.FromState(state, j) * BasisPoints);

    /// <summary>The strict comparison, so <c>q</c> at least 10000 breaks always, 0 never.</summary>
    public static bool Breaks(uint state, long j, long chanceBp) => Unit(state, j) < chanceBp;

    /// <summary>The first break at or after <paramref name="from"/>, scanning at most <see cref="ScanPeriods"/> periods;
    /// past them a non-breaking event at the end of the scan.</summary>
    public static Event Next(uint seed, string key, long epoch, long periodMs, long chanceBp, long from) =>
        Next(State(seed, key, epoch), Phase(seed, key, periodMs), epoch, periodMs, chanceBp, from);

    /// <summary>As <see cref="Next(uint, string, long, long, long, long)"/>, from an already derived state and phase.</summary>
    static Event Next(uint state, long phase, long epoch, long periodMs, long chanceBp, long from)
    {
        // FirstPeriod rounds up. With epoch 0, phase 3000, period 10000 and from 15000 it gives
        // (12000+9999)/10000 = 2, whose end 23000 is the first end at or after 15000. Any from at
        // or before epoch+phase gives period 0.
        var first = FirstPeriod(from, epoch, phase, periodMs);
        // The bound caps the work per call at 256 draws even for a tiny chance. Longer gaps are
        // covered by resuming from the returned scan end.
        for (var j = first; j < first + ScanPeriods; j++)
        {
            // The outcome of period j depends only on the state and j, never on from. A scan
            // started earlier or later therefore finds the same break moment for the same period.
            if (Breaks(state, j, chanceBp)) return new Event(PeriodEnd(epoch, phase, periodMs, j), j, true);
        }

        // The sweep is the first period not yet scanned. Scanning again from its end gives
        // FirstPeriod = sweep exactly, so NextBreak continues with no period skipped or repeated.
        // For example, first 2 gives sweep 258.
        var sweep = first + ScanPeriods;
        return new Event(PeriodEnd(epoch, phase, periodMs, sweep), sweep, false);
    }

    /// <summary>Reads a world's wear values: the seed, the gameplay <c>wearEpoch</c> (0 when missing or not a whole number),
    /// the period, the chance (0 without a valid epoch) and the vanish delay.</summary>
    public static Values ValuesOf(JObject world)
    {
        // With no configuration found, period, chance and vanish delay all stay zero, which makes
        // Events drop all break scheduling.
        var config = GameplayConfig.WorldValues(world);
        // A missing gameplay object, a string, or a fractional or oversized number counts as no
        // epoch.
        var hasEpoch = SafeInteger((world?["gameplay"] as JObject)?["wearEpoch"], out var epoch);
        long periodMs = 0;
        long chanceBp = 0;
        long vanishMs = 0;
        if (config != null)
        {
            config.TryGetValue("fence.wearPeriodMs", out periodMs);
            // Without a valid epoch the chance stays 0, so no segment ever breaks. Broken entries
            // already in the world still vanish, because vanishing does not look at the chance.
            if (hasEpoch) config.TryGetValue("fence.wearChanceBp", out chanceBp);
            config.TryGetValue("fence.brokenVanishMs", out vanishMs);
        }

        // Epoch 0 is only reported together with a zero chance when the world has no usable
        // wearEpoch.
        return new Values(Rain.SeedOf(world), hasEpoch ? epoch : 0, periodMs, chanceBp, vanishMs);
    }

    /// <summary>The gameplay numbers a segment's wear is derived from: the seed, the epoch, the period, the chance in basis
    /// points and the vanish delay.</summary>
    public readonly struct Values
    {
        public readonly uint Seed;
        public readonly long Epoch;
        public readonly long PeriodMs;
        public readonly long ChanceBp;
        /// <summary>
        /// The vanish delay is read when a break is written, so changing it affects later breaks
        /// only and never rewrites a vanishAt already stored.
        /// </summary>
        public readonly long VanishMs;

        public Values(uint seed, long epoch, long periodMs, long chanceBp, long vanishMs)
        {
            Seed = seed;
            Epoch = epoch;
            PeriodMs = periodMs;
            ChanceBp = chanceBp;
            VanishMs = vanishMs;
        }

        /// <summary>Whether the numbers that fix the break schedule match; the vanish delay takes no part.</summary>
        public bool SameSchedule(Values other) => Seed == other.Seed && Epoch == other.Epoch &&
                                                  PeriodMs == other.PeriodMs && ChanceBp == other.ChanceBp;
    }

    /// <summary>A segment's next wear event: a break, or the end of a scan without one.</summary>
    public readonly struct Event
    {
        /// <summary>
        /// For a break this is the break moment. Otherwise it is the end of the first unscanned
        /// period, from which scanning resumes.
        /// </summary>
        public readonly long At;
        /// <summary>
        /// The zero-based period index; for a non-breaking event it is the sweep period.
        /// </summary>
        public readonly long J;
        public readonly bool Breaks;

        public Event(long at, long j, bool breaks)
        {
            At = at;
            J = j;
            Breaks = breaks;
        }
    }

    /// <summary>The vanish moment of a break at <paramref name="at"/>: the vanish delay after it, or none with a delay of
    /// zero or less, where the segment rests broken.</summary>
    public static long? VanishAtOf(long at, long vanishMs) => vanishMs > 0 ? at + vanishMs : null;

    /// <summary>The break over a mutable world (keys are post ids joined by <c>'|'</c>): each key leaves
    /// <c>fenceSegments</c> and <c>preExistingFenceSegments</c> and joins <c>brokenFenceSegments</c>, sorted by key, with its
    /// break moment and cause and, with a positive delay, its vanish moment; the revision grows by the number of keys.</summary>
    public static void BreakWorn(JObject world, IReadOnlyList<string> keys, long at, long vanishMs)
    {
        // Keys are matched ordinally, as everywhere in this class, so keys that differ only in
        // case are different segments.
        var gone = new HashSet<string>(keys, StringComparer.Ordinal);
        // A new JArray replaces the list instead of editing it in place. Events compares the
        // segment and broken lists by reference, so the new reference is what signals the change.
        // A missing or non-array field becomes an empty array; non-string tokens are kept.
        world["fenceSegments"] = new JArray(Tokens(world["fenceSegments"]).Where(token => !gone.Contains(KeyOf(token))));
        // This list is rewritten only when it already is an array; an absent list stays absent.
        if (world["preExistingFenceSegments"] is JArray preserved)
            world["preExistingFenceSegments"] = new JArray(preserved.Where(token => !gone.Contains(KeyOf(token))));
        var vanishAt = VanishAtOf(at, vanishMs);
        // Older broken rows for the same keys are dropped first, so breaking a key again replaces
        // its row instead of adding a second one.
        var broken = Tokens(world["brokenFenceSegments"])
            .Where(entry => !gone.Contains(KeyOf((entry as JObject)?["key"])))
            .Concat(keys.Select(key =>
            {
                var row = new JObject { ["key"] = key, ["brokenAt"] = at, ["cause"] = WearCause };
                if (vanishAt.HasValue) row["vanishAt"] = vanishAt.Value;
                return row;
            }))
            .OrderBy(entry => KeyOf((entry as JObject)?["key"]) ?? "", StringComparer.Ordinal)
            .ToList();
        world["brokenFenceSegments"] = new JArray(broken);
        // A missing or non-integer revision counts as 0. For example, revision 7 with three keys
        // becomes 10.
        world["fenceRevision"] = Revision(world) + keys.Count;
    }

    /// <summary>Removes the entries of <c>brokenFenceSegments</c> whose <c>vanishAt</c> has come due, and only those; posts that
    /// no live segment and no remaining broken entry uses leave <c>fencePosts</c> and <c>preExistingFencePosts</c>, bumping the
    /// fence revision once. Returns the due keys. Entries without a <c>vanishAt</c> rest broken for ever.</summary>
    public static IReadOnlyList<string> VanishBroken(JObject world, long at)
    {
        // When nothing is due, the list is left as the same reference, so the cached earliest
        // vanish in Events stays valid.
        if (world["brokenFenceSegments"] is not JArray broken || !broken.Any(entry => Due(entry, at)))
            return Array.Empty<string>();
        // Entries whose key is not a string yield null here; those nulls are skipped when posts
        // are collected.
        var due = broken.Where(entry => Due(entry, at)).Select(entry => KeyOf(entry["key"])).ToList();
        var kept = broken.Where(entry => !Due(entry, at)).ToList();
        world["brokenFenceSegments"] = new JArray(kept);
        // Every post id still named by a live segment or a kept broken entry is collected by
        // splitting its key on '|'. For example, "a|b" contributes a and b.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in Tokens(world["fenceSegments"]).Select(KeyOf).Concat(kept.Select(entry => KeyOf((entry as JObject)?["key"]))))
            if (key != null)
                foreach (var id in key.Split('|')) used.Add(id);
        // If "a|b" vanishes while "b|c" is still live, only post a is removed.
        var posts = new HashSet<string>(due.Where(key => key != null).SelectMany(key => key.Split('|')).Where(id => !used.Contains(id)), StringComparer.Ordinal);
        if (posts.Count > 0)
        {
            // Posts are matched as string tokens equal to the id; any other token is kept.
            world["fencePosts"] = new JArray(Tokens(world["fencePosts"]).Where(token => !posts.Contains(KeyOf(token))));
            if (world["preExistingFencePosts"] is JArray preservedPosts)
                world["preExistingFencePosts"] = new JArray(preservedPosts.Where(token => !posts.Contains(KeyOf(token))));
            // The revision rises by one however many posts go, and not at all when vanished
            // entries free no post.
            world["fenceRevision"] = Revision(world) + 1;
        }
        return due;
    }

    /// <summary>The nearest vanishing among the broken segments of a world, or <see cref="long.MaxValue"/> with none.</summary>
    public static long NextVanishAt(JObject world)
    {
        // A full scan over the list. Entries with no vanishAt, or one that is not a whole number,
        // are skipped, and a missing list gives long.MaxValue.
        var earliest = long.MaxValue;
        foreach (var token in world?["brokenFenceSegments"] as JArray ?? new JArray())
            if (token is JObject entry && SafeInteger(entry["vanishAt"], out var due) && due < earliest) earliest = due;
        return earliest;
    }

    /// <summary>
    /// Inclusive, so an entry vanishes at exactly its vanishAt moment.
    /// </summary>
    static bool Due(JToken entry, long at) => entry is JObject o && SafeInteger(o["vanishAt"], out var due) && due <= at;

    /// <summary>
    /// Only integer tokens count; a float such as 3.0 reads as revision 0.
    /// </summary>
    static long Revision(JObject world) => world["fenceRevision"] is JValue { Type: JTokenType.Integer } token ? (long)token : 0;

    /// <summary>
    /// Lets a missing or non-array field read as an empty sequence.
    /// </summary>
    static IEnumerable<JToken> Tokens(JToken list) => list as JArray ?? Enumerable.Empty<JToken>();

    /// <summary>The value of a string token, and null for anything else.</summary>
    static string KeyOf(JToken token) => token is JValue { Type: JTokenType.String } value ? (string)value : null;

    /// <summary>A scalar that is a whole number within the safe integer range; false when it is not.</summary>
    static bool SafeInteger(JToken token, out long value)
    {
        value = 0;
        if (token is not JValue scalar) return false;
        // Newtonsoft stores parsed integers as long and parsed fractions as double, and int covers
        // tokens built from C# ints. Decimals, strings and other types fall through to false.
        switch (scalar.Value)
        {
            case long whole:
                if (whole is < -MaxSafeInteger or > MaxSafeInteger) return false;
                value = whole;
                return true;
            case int whole:
                value = whole;
                return true;
            // 3.0 is accepted as 3 and 3.5 is rejected. NaN fails the floor equality and infinity
            // fails the magnitude test.
            case double number when number == Math.Floor(number) && Math.Abs(number) <= MaxSafeInteger:
                value = (long)number;
                return true;
        }

        return false;
    }

    /// <summary>Incremental scheduling of both directions over one world: the next event of every live segment, kept in a
    /// min-heap by moment and key, a per-key cache of derived state, phase and event, and the earliest vanish moment cached
    /// per <c>brokenFenceSegments</c> list. The static <c>Next</c>/<c>NextVanishAt</c> answer the same numbers by full scan.</summary>
    public sealed class Events
    {
        readonly Func<JObject, Values> valuesOf;
        /// <summary>
        /// True only when the default reader is used, which turns on the cache in ValuesFor.
        /// </summary>
        readonly bool ownValues;

        // The gameplay and seed tokens the cached values were read from, with the configuration's registration count then.
        JToken readGameplay;
        JToken readSeed;
        int readRegistered;
        Values readValues;
        bool valuesRead;

        // Live entries keyed by segment key, and a min-heap by break moment (key on ties) that may still hold stale entries.
        readonly Dictionary<string, Entry> events = new Dictionary<string, Entry>(StringComparer.Ordinal);
        readonly List<Entry> heap = new List<Entry>();

        // The segment list last matched, the broken list whose earliest vanish is cached, the active schedule, the schedule
        // the segment cache belongs to, the segment cache itself and reused buffers.
        JArray matched;
        JArray vanishList;
        long earliestVanish;
        Values values;
        /// <summary>
        /// When false, no breaks are scheduled and NextAt reports vanish moments only.
        /// </summary>
        bool active;
        /// <summary>
        /// Kept apart from values so the segment cache survives Drop and is reused when the same
        /// schedule comes back.
        /// </summary>
        Values keptValues;
        readonly Dictionary<string, Segment> kept = new Dictionary<string, Segment>(StringComparer.Ordinal);
        readonly HashSet<string> standing = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> leaving = new List<string>();
        /// <summary>
        /// A reused buffer, returned from BreaksAt.
        /// </summary>
        readonly List<string> breaking = new List<string>();

        /// <summary>Without a reader the values come from <see cref="FenceWear.ValuesOf"/>, cached per gameplay and seed token
        /// and configuration registration count; an injected reader is called on every read.</summary>
        public Events(Func<JObject, Values> valuesOf = null)
        {
            this.valuesOf = valuesOf ?? FenceWear.ValuesOf;
            ownValues = valuesOf == null;
        }

        public Events(JObject world, long since, Func<JObject, Values> valuesOf = null) : this(valuesOf)
        {
            Restart(world, since);
        }

        /// <summary>A fresh start over a world, deriving events from just after <paramref name="since"/>.</summary>
        public void Restart(JObject world, long since)
        {
            // Forgetting the cached values and the vanish cache forces both to be read again. The
            // segment cache is reused only if the schedule matches.
            Drop();
            valuesRead = false;
            vanishList = null;
            // Deriving from since+1 schedules only moments strictly after since, so a break
            // already applied at since is not found again.
            Match(world, since + 1);
        }

        /// <summary>The world's earliest break or vanish moment, or <see cref="long.MaxValue"/> when it lies past
        /// <paramref name="until"/>.</summary>
        public long NextAt(JObject world, long until)
        {
            // NextBreak may discard stale heap entries and extend unfinished scans before it
            // answers.
            var next = Math.Min(active ? NextBreak() : long.MaxValue, NextVanish(world));
            return next > until ? long.MaxValue : next;
        }

        /// <summary>Folds in a changed segment set at <paramref name="at"/>.</summary>
        public void Changed(JObject world, long at) => Match(world, at);

        /// <summary>Both directions at one moment: due segments break first, then due broken entries vanish. Reports whether
        /// the world changed.</summary>
        public bool Apply(JObject world, long at)
        {
            var release = false;
            if (active)
            {
                // Due keys are removed from the live entries here, so they cannot be reported
                // twice.
                var due = BreaksAt(at);
                if (due != null && due.Count > 0)
                {
                    // The vanish delay is read from the current values at break time.
                    BreakWorn(world, due, at, ValuesFor(world).VanishMs);
                    release = true;
                }
            }

            // Vanishing runs after breaking. New rows carry a vanishAt strictly later than at,
            // because the delay is positive, so they never vanish in this same call.
            if (VanishBroken(world, at).Count > 0) release = true;
            // From at+1 so only later moments are scheduled. BreakWorn gave fenceSegments a new
            // reference, so Match notices the broken keys have left. While inactive, a world that
            // gains wear needs Changed or Restart to start scheduling.
            if (active) Match(world, at + 1);
            return release;
        }

        /// <summary>Clears the active state, the live entries and the heap; the segment cache stays.</summary>
        void Drop()
        {
            active = false;
            matched = null;
            events.Clear();
            heap.Clear();
        }

        // A changed registration count may change the configured values, so they are read again then.
        Values ValuesFor(JObject world)
        {
            // An injected reader is called on every use, with no caching.
            if (!ownValues) return valuesOf(world);
            var gameplay = world?["gameplay"];
            var seed = world?["randomSeed"];
            if (valuesRead && ReferenceEquals(gameplay, readGameplay) && ReferenceEquals(seed, readSeed) && readRegistered == GameplayConfig.Registered)
                return readValues;
            readRegistered = GameplayConfig.Registered;
            readValues = FenceWear.ValuesOf(world);
            readGameplay = gameplay;
            readSeed = seed;
            valuesRead = true;
            return readValues;
        }

        // The vanish moments only change with the list, so the earliest is cached per list;
        // an unchanged list answers without a scan.
        long NextVanish(JObject world)
        {
            // The earliest moment is cached per list reference, so edits made inside the same
            // array are not seen.
            if (!(world?["brokenFenceSegments"] is JArray broken)) return long.MaxValue;
            if (!ReferenceEquals(broken, vanishList))
            {
                earliestVanish = FenceWear.NextVanishAt(world);
                vanishList = broken;
            }

            return earliestVanish;
        }

        void Match(JObject world, long from)
        {
            var schedule = ValuesFor(world);
            // No chance, no period or no segments turns scheduling off; the segment cache still
            // survives.
            if (schedule.ChanceBp <= 0 || schedule.PeriodMs <= 0 || !(world?["fenceSegments"] is JArray segments) || segments.Count == 0)
            {
                Drop();
                return;
            }

            // Activation or a new schedule starts from scratch. Drop clears matched, so every
            // segment below is added again.
            if (!active || !schedule.SameSchedule(values))
            {
                Drop();
                // A changed schedule clears the segment cache, and so does a cache grown past twice the segments plus the scan.
                if (!schedule.SameSchedule(keptValues)) kept.Clear();
                // For example, 10 segments allow up to 2·10+256 = 276 cached keys before the cache
                // is cleared.
                if (kept.Count > 2 * segments.Count + ScanPeriods) kept.Clear();
                values = keptValues = schedule;
                active = true;
            }

            // The same list object means the segment set is unchanged.
            if (ReferenceEquals(segments, matched)) return;
            matched = segments;
            // Nothing to do when every segment already has an entry and no entry is left over.
            var count = 0;
            // Counts the leading segments that already have entries, stopping at the first miss or
            // non-string key.
            foreach (var token in segments)
            {
                var key = KeyOf(token);
                if (key == null || !events.ContainsKey(key)) break;
                count++;
            }

            if (count == segments.Count && count == events.Count) return;
            // A key leaving the live world also leaves its entry; new keys get one.
            standing.Clear();
            foreach (var token in segments)
            {
                var key = KeyOf(token);
                if (key != null) standing.Add(key);
            }

            // Keys are collected first because the dictionary cannot be modified while its keys
            // are being enumerated.
            leaving.Clear();
            foreach (var key in events.Keys)
                if (!standing.Contains(key)) leaving.Add(key);
            foreach (var key in leaving) events.Remove(key);
            foreach (var token in segments)
            {
                var key = KeyOf(token);
                // Only new keys are derived, from `from`; existing entries keep the events they
                // already have.
                if (key != null && !events.ContainsKey(key)) Add(key, from);
            }
        }

        /// <summary>Derives or reuses a segment's next event from <paramref name="from"/> and pushes its entry.</summary>
        void Add(string key, long from)
        {
            // State and phase are derived once per key while the schedule stays the same.
            if (!kept.TryGetValue(key, out var segment))
                kept[key] = segment = new Segment
                {
                    State = FenceWear.State(values.Seed, key, values.Epoch),
                    Phase = FenceWear.Phase(values.Seed, key, values.PeriodMs)
                };
            var cached = segment.Event;
            // The cached event still answers when it was derived from no later moment and still lies ahead.
            if (segment.From > from || !(cached.Breaks ? from <= cached.At : from < cached.At))
            {
                cached = FenceWear.Next(segment.State, segment.Phase, values.Epoch, values.PeriodMs, values.ChanceBp, from);
                segment.From = from;
                segment.Event = cached;
            }

            // A new object each time, so any older heap entry for this key no longer matches
            // events by reference.
            var entry = new Entry(key, cached.At, cached.Breaks);
            events[key] = entry;
            Push(entry);
        }

        // The earliest break among the live entries: stale heap entries are discarded, and a scan end without a break
        // scans on from its moment.
        long NextBreak()
        {
            while (heap.Count > 0)
            {
                var root = heap[0];
                Entry best;
                // An entry is stale if its key was removed or re-added since it was pushed.
                if (!events.TryGetValue(root.Key, out best) || !ReferenceEquals(best, root))
                {
                    Pop();
                    continue;
                }

                if (root.Breaks) return root.At;
                Pop();
                // A scan end without a break is replaced by a scan from its moment, which pushes a
                // new entry. The loop ends only at a live break or an empty heap.
                Add(root.Key, root.At);
            }

            return long.MaxValue;
        }

        /// <summary>The segments that break at or before <paramref name="at"/>, earliest first, each removed from the
        /// live entries.</summary>
        List<string> BreaksAt(long at)
        {
            // The reused buffer: the result stays valid until the next call.
            breaking.Clear();
            // Each call leaves a live break at the root, so Pop removes exactly that entry. Ties
            // come out in ordinal key order.
            while (NextBreak() <= at)
            {
                var entry = Pop();
                events.Remove(entry.Key);
                breaking.Add(entry.Key);
            }

            return breaking;
        }

        // The heap orders by the break instant then the segment key (a total order, the keys are unique).
        static bool Before(Entry a, Entry b) => a.At < b.At || (a.At == b.At && string.CompareOrdinal(a.Key, b.Key) < 0);

        void Push(Entry entry)
        {
            heap.Add(entry);
            var i = heap.Count - 1;
            while (i > 0)
            {
                // Heap layout: the parent of i is (i-1)/2 and its children are 2i+1 and 2i+2. For
                // example, index 5 has parent 2.
                var parent = (i - 1) >> 1;
                if (!Before(heap[i], heap[parent])) break;
                var swap = heap[i];
                heap[i] = heap[parent];
                heap[parent] = swap;
                i = parent;
            }
        }

        Entry Pop()
        {
            var root = heap[0];
            var last = heap[heap.Count - 1];
            // The last element is taken off first. If it was the root, the heap is now empty and
            // nothing sifts.
            heap.RemoveAt(heap.Count - 1);
            if (heap.Count > 0)
            {
                heap[0] = last;
                var i = 0;
                for (;;)
                {
                    var left = 2 * i + 1;
                    var right = left + 1;
                    var smallest = i;
                    if (left < heap.Count && Before(heap[left], heap[smallest])) smallest = left;
                    if (right < heap.Count && Before(heap[right], heap[smallest])) smallest = right;
                    if (smallest == i) break;
                    var swap = heap[i];
                    heap[i] = heap[smallest];
                    heap[smallest] = swap;
                    i = smallest;
                }
            }

            return root;
        }

        /// <summary>
        /// A reference type, so heap entries can be told apart by identity.
        /// </summary>
        sealed class Entry
        {
            public readonly string Key;
            public readonly long At;
            public readonly bool Breaks;

            public Entry(string key, long at, bool breaks)
            {
                Key = key;
                At = at;
                Breaks = breaks;
            }
        }

        // A segment's cached draw state and phase, with its last derived event and the moment it was derived from.
        sealed class Segment
        {
            public uint State;
            public long Phase;
            public Event Event;
            /// <summary>
            /// MaxValue makes the reuse test in Add fail, forcing the first derivation.
            /// </summary>
            public long From = long.MaxValue; // no event derived yet
        }
    }
}
