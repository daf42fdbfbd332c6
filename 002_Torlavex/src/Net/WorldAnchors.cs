/*
 * Computes a plant's growth age, stage, seed count, seed progress and drop time at any moment from
 * the anchor object stored on the plant, by counting whole 1000 ms steps since the anchor's t. The
 * same Evaluate path feeds in-place refreshes (Apply), fresh copies (CopyPlant and Write) and
 * single-value readers such as GrowthAgeAt. ShiftLeaf adds a millisecond offset to the known time
 * stamps of a FlatJson leaf, picking the stamps by the leaf's id. UpdateCell merges a new leaf
 * into an existing cell, keeping the derived fields of anchored plants, and then refreshes them at
 * the given time. MaterializeGoat places a goat on its path from its arrival times, and PlantState
 * offers hashes of its discrete fields.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// Anchored ecology: a plant stores the state of the step that last
    /// changed it, and its growth and seeds at any later time follow from
    /// that anchor. This class is that formula, so materializing a plant
    /// and simulating it cannot disagree.
    /// </summary>
    public static class WorldAnchors
    {
        /// <summary>
        /// TryRead accepts an anchor only when its v field equals this value; FromJson makes no
        /// such check.
        /// </summary>
        public const int Version = 1;

        /// <summary>The simulator never steps at a time between multiples.</summary>
        public const long StepMs = 1000;

        /// <summary>Growth age per growth stage.</summary>
        public const double StageSeconds = 65;

        /// <summary>The seed drops 60s after the step that fills the cap.</summary>
        const double SeedDropDelayMs  = 60000;

        /// <summary>
        /// Rounding headroom. Accumulating seed progress in doubles drifts
        /// by a few ulps after a few steps, so a residual just short of a
        /// whole seed still counts as one.
        /// </summary>
        const double ProgressTolerance = 1e-9;

        // ---- Translations -------------------------------------------------

        /// <summary>Shift every stored time stamp of a leaf by ms.</summary>
        public static void ShiftLeaf(string id, FlatJson f, long ms)
        {
            // Only an object or array root can hold stamps, so a scalar leaf is left untouched.
            // Index 0 is the root node, and throughout this method the i-th child of a node is
            // reached as the slot First + i.
            if (f[0].Kind != FlatJson.Kind.Object && f[0].Kind != FlatJson.Kind.Array) return;

            // Every member of every object row is shifted, whatever its name, so each value in a
            // wild-harvest row is treated as a stamp; rows that are not objects are skipped.
            if (id == "g:wildHarvests")
            {
                for (int i = 0; i < f[0].Count; i++)
                {
                    int row = f[0].First + i;
                    if (f[row].Kind != FlatJson.Kind.Object) continue;
                    for (int c = 0; c < f[row].Count; c++) Add(f, f[row].First + c, ms);
                }
                return;
            }
            if (id == "g:calendar")
            {
                if (f[0].Kind != FlatJson.Kind.Object) return;
                // Member returns a negative index for a missing key, and every lookup here checks
                // for that before reading the slot.
                int at = f.Member(0, "at");
                if (at >= 0 && SafeInteger(f[at])) Add(f, at, ms);
                return;
            }
            if (id == "g:gameplay")
            {
                if (f[0].Kind != FlatJson.Kind.Object) return;
                int epoch = f.Member(0, "wearEpoch");
                if (epoch >= 0 && SafeInteger(f[epoch])) Add(f, epoch, ms);
                return;
            }
            if (id == "g:brokenFenceSegments")
            {
                if (f[0].Kind != FlatJson.Kind.Array) return;
                for (int i = 0; i < f[0].Count; i++)
                {
                    int row = f[0].First + i;
                    if (f[row].Kind != FlatJson.Kind.Object) continue;
                    int vanish = f.Member(row, "vanishAt");
                    if (vanish >= 0 && SafeInteger(f[vanish])) Add(f, vanish, ms);
                }
                return;
            }
            if (id == "g:materials")
            {
                if (f[0].Kind == FlatJson.Kind.Object)
                {
                    // compostAt and chipperAt are looked up and shifted independently, so either
                    // one may be missing without affecting the other.
                    int compost = f.Member(0, "compostAt");
                    if (compost >= 0 && SafeInteger(f[compost])) Add(f, compost, ms);
                }
                if (f[0].Kind == FlatJson.Kind.Object)
                {
                    int chipper = f.Member(0, "chipperAt");
                    if (chipper >= 0 && SafeInteger(f[chipper])) Add(f, chipper, ms);
                }
                return;
            }
            if (id == "g:seedBank")
            {
                if (f[0].Kind != FlatJson.Kind.Object) return;
                // The pouch and carried lists share one row shape, so a single loop shifts freshAt
                // in both.
                foreach (string key in new[] { "pouch", "carried" })
                {
                    int lot = f.Member(0, key);
                    if (lot < 0 || f[lot].Kind != FlatJson.Kind.Array) continue;
                    for (int j = 0; j < f[lot].Count; j++)
                    {
                        int row = f[lot].First + j;
                        if (f[row].Kind != FlatJson.Kind.Object) continue;
                        int fresh = f.Member(row, "freshAt");
                        if (fresh >= 0 && SafeInteger(f[fresh])) Add(f, fresh, ms);
                    }
                }
                return;
            }
            if (id == "g:training")
            {
                if (f[0].Kind != FlatJson.Kind.Object) return;
                int won = f.Member(0, "won");
                // A won training record keeps its startedAt unshifted; only a record that is not
                // won moves.
                if (won >= 0 && f[won].Kind == FlatJson.Kind.True) return;
                int started = f.Member(0, "startedAt");
                if (started >= 0 && SafeInteger(f[started])) Add(f, started, ms);
                return;
            }
            // Other global ids and every goat id carry no stamps that are shifted here. Any
            // remaining id is handled as a cell leaf with plant, death, wild, timer and decor
            // records.
            if (id.StartsWith("g:", StringComparison.Ordinal)
                || id.StartsWith("goat:", StringComparison.Ordinal)) return;

            // plants is looked up once and reused further down for the shadedAt pass over
            // groundCovers.
            int plants = f.Member(0, "plants");
            if (plants >= 0 && f[plants].Kind == FlatJson.Kind.Object)
            {
                int trees = f.Member(plants, "trees");
                if (trees >= 0 && f[trees].Kind == FlatJson.Kind.Array)
                {
                    for (int i = 0; i < f[trees].Count; i++) Plant(f[trees].First + i);
                }
                int cover = f.Member(plants, "groundCover");
                // A single groundCover counts only when truthy, so a null, false, zero or
                // empty-string cover is skipped.
                if (cover >= 0 && Truthy(f, cover)) Plant(cover);
                int covers = f.Member(plants, "groundCovers");
                if (covers >= 0 && f[covers].Kind == FlatJson.Kind.Array)
                {
                    for (int i = 0; i < f[covers].Count; i++) Plant(f[covers].First + i);
                }
            }

            // Death facts
            int deadTrees = f.Member(0, "deadTrees");
            if (deadTrees >= 0 && f[deadTrees].Kind == FlatJson.Kind.Array)
            {
                for (int i = 0; i < f[deadTrees].Count; i++)
                {
                    int row = f[deadTrees].First + i;
                    // Dead-tree rows that are falsy or not objects are skipped; each of the three
                    // stamps moves only when present and not null.
                    if (!Truthy(f, row) || f[row].Kind != FlatJson.Kind.Object) continue;
                    int died = f.Member(row, "diedAt");
                    if (died >= 0 && f[died].Kind != FlatJson.Kind.Null) Add(f, died, ms);
                    int razed = f.Member(row, "razedAt");
                    if (razed >= 0 && f[razed].Kind != FlatJson.Kind.Null) Add(f, razed, ms);
                    int suppressed = f.Member(row, "suppressedAt");
                    if (suppressed >= 0 && f[suppressed].Kind != FlatJson.Kind.Null) Add(f, suppressed, ms);
                }
            }

            // Wild logs: four independent stamp fields
            int wild = f.Member(0, "wildCover");
            if (wild >= 0 && f[wild].Kind == FlatJson.Kind.Array)
            {
                for (int i = 0; i < f[wild].Count; i++)
                {
                    int row = f[wild].First + i;
                    if (f[row].Kind != FlatJson.Kind.Object) continue;
                    // Unlike most records, the four wild fields are shifted on presence alone,
                    // with no SafeInteger or null test, so Add's per-kind rules decide what
                    // happens to whatever value is there.
                    foreach (string key in ShiftedWildFields)
                    {
                        int member = f.Member(row, key);
                        if (member >= 0) Add(f, member, ms);
                    }
                }
            }

            // shadedAt under the ground covers
            if (plants >= 0 && f[plants].Kind == FlatJson.Kind.Object)
            {
                int covers = f.Member(plants, "groundCovers");
                if (covers >= 0 && f[covers].Kind == FlatJson.Kind.Array)
                {
                    for (int i = 0; i < f[covers].Count; i++)
                    {
                        int row = f[covers].First + i;
                        if (f[row].Kind != FlatJson.Kind.Object) continue;
                        int shaded = f.Member(row, "shadedAt");
                        // shadedAt is shifted on presence alone, like the wild fields.
                        if (shaded >= 0) Add(f, shaded, ms);
                    }
                }
            }

            // Player timers
            int weeded = f.Member(0, "weeded");
            // Weeding and mulch timers move only when they pass SafeInteger.
            if (weeded >= 0 && f[weeded].Kind == FlatJson.Kind.Array)
            {
                for (int i = 0; i < f[weeded].Count; i++)
                {
                    int entry = f[weeded].First + i;
                    if (f[entry].Kind != FlatJson.Kind.Object) continue;
                    int until = f.Member(entry, "until");
                    if (until >= 0 && SafeInteger(f[until])) Add(f, until, ms);
                }
            }
            int mulch = f.Member(0, "mulchUntil");
            if (mulch >= 0 && SafeInteger(f[mulch])) Add(f, mulch, ms);
            int soilBank = f.Member(0, "soilBank");
            // soilBank may be an object or an array; either way its children are walked by slot,
            // and only object entries whose at passes SafeInteger are shifted.
            if (soilBank >= 0 && f[soilBank].Kind is FlatJson.Kind.Object or FlatJson.Kind.Array)
            {
                for (int i = 0; i < f[soilBank].Count; i++)
                {
                    int entry = f[soilBank].First + i;
                    if (f[entry].Kind != FlatJson.Kind.Object) continue;
                    int at = f.Member(entry, "at");
                    if (at >= 0 && SafeInteger(f[at])) Add(f, at, ms);
                }
            }

            // Decor facts
            int decor = f.Member(0, "decor");
            if (decor >= 0 && f[decor].Kind == FlatJson.Kind.Object)
            {
                int items = f.Member(decor, "items");
                if (items >= 0 && f[items].Kind == FlatJson.Kind.Array)
                {
                    for (int i = 0; i < f[items].Count; i++)
                    {
                        int row = f[items].First + i;
                        if (f[row].Kind != FlatJson.Kind.Object) continue;
                        int plantedAt = f.Member(row, "plantedAt");
                        // Decor stamps are shifted on presence alone.
                        if (plantedAt >= 0) Add(f, plantedAt, ms);
                        int lifeFrom = f.Member(row, "lifeFrom");
                        if (lifeFrom >= 0) Add(f, lifeFrom, ms);
                        int collectedAt = f.Member(row, "collectedAt");
                        if (collectedAt >= 0) Add(f, collectedAt, ms);
                        int browsedAt = f.Member(row, "browsedAt");
                        if (browsedAt >= 0) Add(f, browsedAt, ms);
                    }
                }
            }

            // A plant's anchor time and drop, or its drop time when it has no anchor
            void Plant(int plant)
            {
                // A falsy plant slot is skipped. An anchored plant moves its anchor's t and drop,
                // while an unanchored one moves seedDropAt, because for an anchored plant Evaluate
                // derives the drop from t. Moving t and drop by the same ms keeps every
                // elapsed-step count unchanged.
                if (!Truthy(f, plant)) return;
                int anchor = f.Member(plant, "anchor");
                if (anchor >= 0 && Truthy(f, anchor))
                {
                    int stamp = f.Member(anchor, "t");
                    if (stamp >= 0) Add(f, stamp, ms);
                    int drop = f.Member(anchor, "drop");
                    if (drop >= 0 && f[drop].Kind != FlatJson.Kind.Null) Add(f, drop, ms);
                }
                else
                {
                    int dropAt = f.Member(plant, "seedDropAt");
                    if (dropAt >= 0 && f[dropAt].Kind != FlatJson.Kind.Null) Add(f, dropAt, ms);
                }
                // suppressedAt and lifeEndsAt move for anchored and unanchored plants alike.
                int suppressed = f.Member(plant, "suppressedAt");
                if (suppressed >= 0 && f[suppressed].Kind != FlatJson.Kind.Null) Add(f, suppressed, ms);
                int lifeEnds = f.Member(plant, "lifeEndsAt");
                if (lifeEnds >= 0 && f[lifeEnds].Kind != FlatJson.Kind.Null) Add(f, lifeEnds, ms);
            }
        }

        /// <summary>A whole number within the JSON safe-integer range</summary>
        static bool SafeInteger(FlatJson.Node node) =>
            node.Kind == FlatJson.Kind.Long && Math.Abs((double)node.Bits) <= 9007199254740991.0 ||
            node.Kind == FlatJson.Kind.Double && VlqText.IsSafeInteger(node.Double);

        /// <summary>
        /// Truthiness by kind: null, false, zero, NaN and the empty string are falsy, and every
        /// kind not listed, Big included, counts as truthy.
        /// </summary>
        static bool Truthy(FlatJson f, int at)
        {
            FlatJson.Node node = f[at];
            return node.Kind switch
            {
                FlatJson.Kind.Null or FlatJson.Kind.False => false,
                FlatJson.Kind.Long => node.Bits != 0,
                FlatJson.Kind.Double => node.Double is not 0.0 and not double.NaN,
                FlatJson.Kind.String => node.Text.Length > 0,
                // An array or object is truthy
                _ => true,
            };
        }

        /// <summary>
        /// Shifts one node in place by ms, choosing the setter by kind, so an integer stamp stays
        /// an integer and a double stays a double.
        /// </summary>
        static void Add(FlatJson f, int at, long ms)
        {
            FlatJson.Node node = f[at];
            switch (node.Kind)
            {
                case FlatJson.Kind.Long:
                    // Wraps
                    f.SetLong(at, node.Bits + ms);
                    return;
                case FlatJson.Kind.Double:
                    f.SetDouble(at, node.Double + ms);
                    return;
                case FlatJson.Kind.Null:
                case FlatJson.Kind.False:
                    f.SetLong(at, ms);
                    return;
                case FlatJson.Kind.True:
                    f.SetLong(at, ms + 1);
                    return;
                case FlatJson.Kind.String:
                    f.SetString(at, node.Text + ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return;
                default:
                    // Other kinds are left as they are.
                    return;
            }
        }

        /// <summary>Whole steps since the anchor time, zero up to it.</summary>
        public static long StepsSince(long anchorTime, long time)
        {
            // Example: anchor 1000 and time 3500 give 2500 / 1000 = 2 whole steps. A time at or
            // before the anchor gives 0 rather than a negative count, so evaluation never runs
            // backward.
            if (time <= anchorTime) return 0;
            return (time - anchorTime) / StepMs;
        }

        /// <summary>
        /// Accepts only JSON integer or float tokens; a missing key, a string or a null yields null
        /// rather than a parse.
        /// </summary>
        static double? Number(JObject anchor, string key) =>
            anchor.TryGetValue(key, out JToken? token) &&
            (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            ? (double)token
            : null;

        /// <summary>
        /// Whole numbers within ±9007199254740991 are written as long tokens, so 130.0 serializes
        /// as 130; fractions and larger values stay double, as 0.25 does.
        /// </summary>
        static JValue Json(double value) =>
            value == Math.Floor(value) && Math.Abs(value) <= 9007199254740991.0
                ? new JValue((long)value)
                : new JValue(value);

        /// <summary>
        /// Null, zero and NaN are falsy; the NaN constant pattern matches NaN values, which a plain
        /// equality test would not.
        /// </summary>
        static bool Truthy(double? value) => value is not (null or 0 or double.NaN);

        /// <summary>Growth and seeds at an arbitrary time.</summary>
        public static PlantState Evaluate(in PlantAnchor a, long time)
        {
            // Growth and seeds are worked out separately from the same anchor, and every field of
            // the result starts null or false.
            var state = new PlantState();

            // Growth
            long steps = StepsSince(a.T, time);
            // With no whole step elapsed, or a zero rate, the stored age and growth are returned
            // as stored, even when null.
            if (steps == 0 || a.Rate == 0)
            {
                state.GrowthAge = a.Age;
                state.Growth = a.Growth;
            }
            else
            {
                // Example: base age 30, rate 2 and 50 steps give min(AgeCap, 130); with AgeCap at
                // least 130, growth is min(5, 1 + floor(130 / 65)) = 3. The stage never passes 5,
                // whatever AgeCap allows.
                double age = Math.Min(a.AgeCap, BaseAge(a) + a.Rate * steps);
                state.GrowthAge = age;
                state.Growth = Math.Min(5, 1 + Math.Floor(age / StageSeconds));
            }

            // Seeds: a drop that came due since the anchor restarts the
            // count at its own step.
            double? lastDrop = LastDropStep(a, a.T + steps * StepMs);
            if (lastDrop is { } dropped)
            {
                // After a drop, counting restarts at the drop's step with Cyc seeds, zero progress
                // and a pending null drop time; the anchor's own seeds, p and drop no longer
                // apply.
                SeedFields(ref state, dropped, a.Cyc, 0, null,
                    hasDrop: true, a.Cap, a.SecondsPerSeed, time);
            }
            else
            {
                // With no drop due yet, seeds continue from the anchor's stored seeds, progress
                // and drop.
                SeedFields(ref state, a.T, a.Seeds, a.Progress, a.Drop,
                    a.HasDrop, a.Cap, a.SecondsPerSeed, time);
            }

            return state;
        }

        /// <summary>
        /// Seed count, progress and drop time at a time, counted from a
        /// starting step t. A plant that reaches its cap gets its drop time.
        /// </summary>
        static void SeedFields(ref PlantState state, double t, double? seeds0, double? p0,
                               double? drop0, bool hasDrop, double cap, double sps, long time)
        {
            // The cast truncates the start. A drop step from LastDropStep is always T plus a whole
            // multiple of 1000, so nothing is lost on that path.
            long steps = StepsSince((long)t, time);
            // At the starting step itself the stored fields pass through unchanged, including
            // whether a drop field exists at all.
            if (steps == 0)
            {
                state.Seeds = seeds0;
                state.SeedProgress = p0;
                state.HasSeedDropAt = hasDrop;
                state.SeedDropAt = drop0;
                return;
            }

            double seeds = seeds0 ?? 0;
            double progress = p0 ?? 0;
            // Once any step has elapsed, seedDropAt is always reported, either as a time or as
            // null.
            state.HasSeedDropAt = true;
            // A zero, missing or NaN cap means no seed cycle: seeds and progress stay as they
            // were.
            if (!Truthy(cap))
            {
                state.Seeds = seeds;
                state.SeedProgress = progress;
                state.SeedDropAt = drop0;
                return;
            }

            if (seeds < cap)
            {
                double rate = 1.0 / sps;
                // Example: seeds 1, cap 3 and sps 4 give a rate of 0.25 per step; with progress
                // 0.5 and 3 steps, total is 1.25, so one seed is gained and 0.25 progress remains.
                double total = progress + steps * rate;
                // The tolerance lets a drifted total of 2.9999999999 count as 3 whole seeds.
                double gained = Math.Floor(total + ProgressTolerance);

                if (seeds + gained < cap)
                {
                    state.Seeds = seeds + gained;
                    // Max stops the tolerance from leaving a tiny negative remainder when a total
                    // just short of a whole number was rounded up.
                    state.SeedProgress = Math.Max(0, total - gained);
                    state.SeedDropAt = null;
                    return;
                }

                // Reaching the cap zeroes progress and sets the drop one delay after the filling
                // step. Example: seeds 1, progress 0.5 and sps 4 need FillSteps(2, 0.5, 4) = 6
                // steps, so the drop is t + 6000 + 60000.
                state.Seeds = cap;
                state.SeedProgress = 0;
                state.SeedDropAt = t + FillSteps(cap - seeds, progress, sps) * StepMs
                                   + SeedDropDelayMs;
            }
            else
            {
                // A plant already at or above its cap keeps its count and its stored drop; without
                // a stored drop, it is due one delay after the next step.
                state.Seeds = seeds;
                state.SeedProgress = 0;
                state.SeedDropAt = drop0 ?? t + StepMs + SeedDropDelayMs;
            }
        }

        /// <summary>
        /// Ecology steps to gain `needed` seeds from `progress`, at least one.
        /// </summary>
        public static double FillSteps(double needed, double progress, double sps)
        {
            double rate = 1.0 / sps;
            // Example: needed 2, progress 0.5 and rate 0.25 give (2 − 1e-9 − 0.5) / 0.25, just
            // under 6, so Ceiling gives 6. The same tolerance as in SeedFields keeps both in
            // agreement on the filling step, and progress already past the need still yields 1.
            return Math.Max(1, Math.Ceiling((needed - ProgressTolerance - progress) / rate));
        }

        /// <summary>
        /// The step of the first seed drop, or null when the plant has no
        /// drop cycle.
        /// </summary>
        public static double? FirstDropStep(in PlantAnchor a)
        {
            // Without cyc there is no repeating cycle, and without a truthy cap no seeds ever
            // fill, so either case has no drop.
            if (a.Cyc is null || !Truthy(a.Cap)) return null;

            double seeds0 = a.Seeds ?? 0;
            double p0 = a.Progress ?? 0;
            double first;
            if (seeds0 < a.Cap)
            {
                first = a.T + FillSteps(a.Cap - seeds0, p0, a.SecondsPerSeed) * StepMs
                        + SeedDropDelayMs;
            }
            else
            {
                first = a.Drop ?? a.T + StepMs + SeedDropDelayMs;
            }

            // The drop is rounded up to a whole step after T and is never earlier than T's next
            // step. Example: T 0 with a stored drop of 65500 gives 66000, and a stored drop at or
            // before T gives 1000.
            return Math.Max(a.T + StepMs, a.T + Math.Ceiling((first - a.T) / StepMs) * StepMs);
        }

        /// <summary>The period of a drop once cyc has reset to zero.</summary>
        public static double DropPeriod(in PlantAnchor a)
        {
            // Each cycle restarts at cyc seeds with zero progress. Example: cap 3, cyc 0 and sps 4
            // need ceil((3 − 1e-9) / 0.25) = 12 steps, so the period is 12000 + 60000 = 72000 ms.
            // LastDropStep calls this only after FirstDropStep returned a value, so Cyc is set
            // there.
            return FillSteps(a.Cap - a.Cyc!.Value, 0, a.SecondsPerSeed) * StepMs + SeedDropDelayMs;
        }

        /// <summary>The last ecology step at which a seed actually entered.</summary>
        public static double? LastDropStep(in PlantAnchor a, double step)
        {
            if (FirstDropStep(a) is not { } first || step < first) return null;
            double period = DropPeriod(a);
            // Example: first 66000, period 72000 and step 200000 give 66000 + floor(134000 /
            // 72000) × 72000 = 138000. A step before the first drop gives null.
            return first + Math.Floor((step - first) / period) * period;
        }

        /// <summary>
        /// The exact step at which a plant first reads a stage, or null if it
        /// never does. The first ecology step at or after the true time.
        /// </summary>
        public static long? StageStep(in PlantAnchor a, int stage)
        {
            // Stage s is read once age reaches (s − 1) × 65. Example: stage 3 needs 130; from base
            // age 30 at rate 2 that takes ceil(100 / 2) = 50 steps, so the answer is T + 50000.
            double needed = (stage - 1) * StageSeconds;
            double base0 = BaseAge(a);
            // A plant already at the stage at its anchor reads it at the anchor's own step.
            if (base0 >= needed) return a.T;
            // A stage beyond AgeCap, or a plant with no positive rate, is never reached.
            if (a.Rate <= 0 || needed > a.AgeCap) return null;
            return a.T + ((long)Math.Ceiling((needed - base0) / a.Rate)) * StepMs;
        }

        /// <summary>The growth age at the anchored step, before any pause.</summary>
        static double BaseAge(in PlantAnchor a)
        {
            // Bounded to 0..260
            return Math.Max(0,
                Math.Min(260, a.Age ?? (((Truthy(a.Growth) ? a.Growth!.Value : 1) - 1) * StageSeconds)));
        }

        /// <summary>
        /// How far a plant's anchor lets it grow by `time`, evaluated from
        /// the anchor, never from the stored growth age.
        /// </summary>
        public static float GrowthAgeAt(JObject plant, long time)
        {
            // A non-positive time, or a plant whose anchor is missing, has another v or lacks a
            // numeric t, falls back to the stored fields.
            return time <= 0 || !PlantAnchor.TryRead(plant, out PlantAnchor anchor)
                ? RecordGrowthAge(plant)
                : GrowthAgeAt(anchor, time);
        }

        public static float GrowthAgeAt(in PlantAnchor anchor, long time)
        {
            PlantState state = Evaluate(anchor, time);
            // A null evaluated age falls back to the stage, so stage 3 maps to (3 − 1) × 65 = 130
            // and a null or zero stage to 0; the result is clamped to 0..260 and narrowed to
            // float.
            return (float)Math.Max(0, Math.Min(260,
                state.GrowthAge ?? (((Truthy(state.Growth) ? state.Growth!.Value : 1) - 1) * StageSeconds)));
        }

        public static float RecordGrowthAge(JObject plant)
        {
            // Without growthAge, the age comes from growth, which defaults to stage 1 and so to
            // age 0.
            double age = (double?)plant["growthAge"]
                ?? (((double?)plant["growth"] ?? 1) - 1) * StageSeconds;
            return (float)Math.Max(0, Math.Min(260, age));
        }

        public static double SeedProgressAt(JObject plant, long time)
        {
            if (time <= 0 || !PlantAnchor.TryRead(plant, out PlantAnchor anchor))
            {
                // Without a usable anchor, the stored progress is used, or 0 when it is missing.
                return (double?)plant["seedProgress"] ?? 0;
            }
            return Evaluate(anchor, time).SeedProgress ?? 0;
        }

        /// <summary>
        /// The step being evaluated at a time: growth and seeds agree here.
        /// 0 while nextEcologyAt was never written.
        /// </summary>
        public static long StepTime(JObject? world)
        {
            // The step in progress lies one step before the one due next. Example: nextEcologyAt
            // 5000 gives 4000; a null world or a missing field gives 0.
            return (long?)world?["nextEcologyAt"] is { } due ? due - StepMs : 0;
        }

        public static void EvaluatePlant(JObject anchor, long time, JObject plant)
        {
            // All derived fields are removed first, so any that Evaluate leaves null end up absent
            // rather than stale, since Write only sets values that are not null.
            foreach (string field in PlantEvolvingFields) plant.Remove(field);
            // FromJson reads the anchor without the version check that TryRead makes.
            PlantAnchor a = PlantAnchor.FromJson(anchor);
            PlantState state = Evaluate(a, time);
            Write(state, plant);
        }

        /// <summary>Refresh every tree's and the cover's derived fields in place</summary>
        public static void RefreshCell(JObject cell, long time)
        {
            // Unlike EvaluatePlant, this goes through Apply, which edits existing numeric tokens
            // only when their value changes. Plants without an anchor object keep their fields as
            // they are.
            if (cell["plants"] is not JObject plants) return;

            if (plants["trees"] is JArray trees)
            {
                foreach (JToken item in trees)
                {
                    if (item is not JObject tree) continue;
                    if (tree["anchor"] is not JObject anchor) continue;
                    PlantAnchor a = PlantAnchor.FromJson(anchor);
                    Apply(tree, Evaluate(a, time));
                }
            }
            if (plants["groundCover"] is JObject cover)
            {
                if (cover["anchor"] is JObject anchor)
                {
                    PlantAnchor a = PlantAnchor.FromJson(anchor);
                    Apply(cover, Evaluate(a, time));
                }
            }
            if (plants["groundCovers"] is JArray covers)
            {
                foreach (JToken item in covers)
                {
                    if (item is not JObject coverItem) continue;
                    if (coverItem["anchor"] is not JObject anchor) continue;
                    PlantAnchor a = PlantAnchor.FromJson(anchor);
                    Apply(coverItem, Evaluate(a, time));
                }
            }
        }

        /// <summary>
        /// Merge a new leaf into a made cell, keeping the evolving fields of
        /// anchored plants, then refresh the plants at `time`.
        /// </summary>
        public static void UpdateCell(JObject made, JObject leaf, long time)
        {
            // Merge runs first and keeps the old derived fields of anchored plants; the refresh
            // then recomputes them from the merged anchor, so the order matters.
            Merge(made, leaf, Kind.Hex);
            RefreshCell(made, time);
        }

        /// <summary>
        /// Marks where Merge is inside a cell: the root, the plants object, a single plant, or
        /// anywhere else. Only Plant changes which fields survive.
        /// </summary>
        enum Kind { Hex, Plants, Plant, Other }

        static Kind ChildKind(Kind parent, string name)
        {
            // Only plants under the root and groundCover under plants gain a new kind here; trees
            // and groundCovers elements are marked Plant by Merge's array branch instead.
            return parent switch
            {
                Kind.Hex when name == "plants" => Kind.Plants,
                Kind.Plants when name == "groundCover" => Kind.Plant,
                _ => Kind.Other,
            };
        }

        static bool Evolving(Kind kind, JObject source, string name)
        {
            // A derived field is kept on the target only while the incoming plant still has an
            // anchor, so an unanchored incoming plant loses derived fields it no longer lists.
            return kind == Kind.Plant && source.ContainsKey("anchor") &&
                Array.IndexOf(PlantEvolvingFields, name) >= 0;
        }

        static void Merge(JObject target, JObject source, Kind kind)
        {
            // Names to drop are gathered first and removed after the loop, so the property list
            // isn't changed while it is being enumerated.
            List<string>? remove = null;
            foreach (JProperty property in target.Properties())
            {
                if (!source.ContainsKey(property.Name) &&
                    !Evolving(kind, source, property.Name))
                    (remove ??= new List<string>()).Add(property.Name);
            }
            if (remove is not null)
            {
                foreach (string name in remove) target.Remove(name);
            }

            foreach (JProperty property in source.Properties())
            {
                JToken? existing = target[property.Name];
                if (existing is null)
                {
                    // A property new to the target is added as a deep copy, so the target never
                    // shares tokens with the source.
                    target.Add(property.Name, property.Value!.DeepClone());
                    continue;
                }

                Kind child = ChildKind(kind, property.Name);
                if (existing is JObject existingObject &&
                    property.Value is JObject sourceObject)
                {
                    Merge(existingObject, sourceObject, child);
                    continue;
                }
                // Arrays of equal length merge element by element. Arrays of any other length fall
                // through and are replaced whole, because Overwrite declines anything that is not
                // a value.
                if (existing is JArray existingArray &&
                    property.Value is JArray sourceArray &&
                    existingArray.Count == sourceArray.Count)
                {
                    // Elements of trees and groundCovers are plants; elements of any other array
                    // are not.
                    Kind childKind = kind == Kind.Plants &&
                        (property.Name == "trees" || property.Name == "groundCovers")
                        ? Kind.Plant
                        : Kind.Other;
                    for (int i = 0; i < existingArray.Count; i++)
                    {
                        if (existingArray[i] is JObject a && sourceArray[i] is JObject b)
                        {
                            Merge(a, b, childKind);
                        }
                        else if (!Identical(existingArray[i]!, sourceArray[i]!) &&
                            !Overwrite(existingArray[i]!, sourceArray[i]!))
                        {
                            existingArray[i] = sourceArray[i]!.DeepClone();
                        }
                    }
                    continue;
                }

                // Values that compare equal are left alone; a changed scalar is overwritten in
                // place so the target keeps its token, and anything else is replaced by a copy.
                if (!Identical(existing, property.Value) &&
                    !Overwrite(existing, property.Value))
                {
                    target[property.Name] = property.Value!.DeepClone();
                }
            }
        }

        static bool Overwrite(JToken existing, JToken value)
        {
            // Only a value replacing a value is done in place, so the existing JValue stays
            // attached to its parent; false tells the caller to replace the token instead.
            if (existing is not JValue current || value is not JValue replacement) return false;
            current.Value = replacement.Value;
            return true;
        }

        static bool Identical(JToken a, JToken b)
        {
            // Numbers compare by double value, so 3 and 3.0 count as identical and cause no write.
            // Arrays compare in order, objects by name regardless of order, and other tokens
            // through DeepEquals.
            if (a is JValue va && b is JValue vb &&
                va.Type is JTokenType.Float or JTokenType.Integer &&
                vb.Type is JTokenType.Float or JTokenType.Integer)
            {
                return (double)va == (double)vb;
            }
            if (a is JArray aa && b is JArray ab)
            {
                if (aa.Count != ab.Count) return false;
                for (int i = 0; i < aa.Count; i++)
                {
                    if (!Identical(aa[i]!, ab[i]!)) return false;
                }
                return true;
            }
            if (a is JObject ao && b is JObject bo)
            {
                if (ao.Count != bo.Count) return false;
                foreach (JProperty property in ao.Properties())
                {
                    if (!bo.TryGetValue(property.Name, out JToken? match) ||
                        !Identical(property.Value!, match)) return false;
                }
                return true;
            }
            return JToken.DeepEquals(a, b);
        }

        static void Write(PlantState state, JObject plant)
        {
            // Only fields that are not null are written, which is why callers strip the derived
            // fields first; seedDropAt is written as null when the state has a drop field without
            // a time.
            if (state.GrowthAge is { } age) plant["growthAge"] = Json(age);
            if (state.Growth is { } stage) plant["growth"] = Json(stage);
            if (state.Seeds is { } seeds) plant["seeds"] = Json(seeds);
            if (state.SeedProgress is { } progress) plant["seedProgress"] = Json(progress);
            if (state.HasSeedDropAt)
            {
                plant["seedDropAt"] = state.SeedDropAt is { } drop
                    ? Json(drop)
                    : JValue.CreateNull();
            }
        }

        // ---- Goat ticks ------------------------------------------------

        public const long GoatTickMs = 100;

        /// <summary>The 100ms client tick at or before `time`</summary>
        public static long GoatTick(long time)
        {
            // Rounds toward negative infinity rather than toward zero. Examples: 250 gives 200, -1
            // gives -100 and -200 gives -200.
            return time < 0
                ? -((-time + GoatTickMs - 1) / GoatTickMs * GoatTickMs)
                : time / GoatTickMs * GoatTickMs;
        }

        /// <summary>
        /// Place a goat at a client tick along its path: the copy gets the
        /// current and next path index, its departure and arrival times and
        /// the motion cursor. Returns a copy; a goat that is dead, already
        /// placed or has no usable motion comes back unchanged.
        /// </summary>
        public static JToken? MaterializeGoat(JToken anchored, long tick)
        {
            // The input is deep-copied before any change, so the anchored goat itself is never
            // mutated; a null input returns null.
            JToken? copy = anchored?.DeepClone();
            if (copy is not JObject goat) return copy;
            if (goat.ContainsKey("deathAt") || goat.ContainsKey("currentIndex")) return copy;
            if (goat["motion"] is not JObject motion) return copy;
            if (motion["path"] is not JArray path) return copy;
            if (motion["arrivalTimes"] is not JArray arrivals) return copy;
            // The path must hold exactly one more point than there are arrival times, since
            // arrival i is the time the goat reaches path[i + 1].
            if (arrivals.Count == 0 || path.Count != arrivals.Count + 1) return copy;

            // index counts the arrival times already reached at tick. Example: arrivals 1000 and
            // 2000 with tick 1500 give index 1, so the goat is at path[1], heading to path[2],
            // departed at 1000 and arriving at 2000.
            int index = 0;
            while (index < arrivals.Count && tick >= (double)arrivals[index]!) index++;

            goat["currentIndex"] = path[index]!.DeepClone();
            goat["nextIndex"] = index + 1 < path.Count
                ? path[index + 1]!.DeepClone()
                : JValue.CreateNull();
            // Before the first arrival the departure comes from motion.departedAt, and only when
            // that field is present. Past the last arrival, nextIndex is null and arrivesAt is not
            // set.
            JToken? departed = index > 0 ? arrivals[index - 1] : motion["departedAt"];
            if (departed != null) goat["departedAt"] = departed.DeepClone();
            if (index < arrivals.Count) goat["arrivesAt"] = arrivals[index]!.DeepClone();
            // The cursor is written only after at least one arrival; at index 0, any cursor
            // already on the copy stays.
            if (index > 0) motion["cursor"] = index;
            return copy;
        }

        /// <summary>
        /// An anchored cell materializes by copying, never by mutating the
        /// parsed payload. Only the plants subtree is evaluated; everything
        /// else is copied as it is.
        /// </summary>
        public static JToken? MaterializeCell(JToken? anchored, long time)
        {
            // A token that is not an object comes back as a deep copy, and null comes back as
            // null.
            if (anchored is not JObject cell) return anchored?.DeepClone();

            JObject copy = new JObject();
            foreach (JProperty property in cell.Properties())
            {
                // Only a plants object is evaluated; a plants value of any other type is copied
                // like every other property.
                if (property.Name == "plants" && property.Value is JObject plants)
                {
                    copy.Add("plants", CopyPlants(plants, time));
                }
                else
                {
                    copy.Add(property.Name, property.Value!.DeepClone());
                }
            }
            return copy;
        }

        /// <summary>
        /// As MaterializeCell, but rewrite the parsed record the caller owns.
        /// </summary>
        public static JToken? MaterializeCellInPlace(JToken? anchored, long time)
        {
            // Non-objects, and cells without a plants object, return the same token unchanged.
            if (anchored is not JObject cell) return anchored;
            if (cell["plants"] is not JObject plants) return cell;
            foreach (JProperty property in plants.Properties())
            {
                if ((property.Name == "trees" || property.Name == "groundCovers") &&
                    property.Value is JArray list)
                {
                    // Items in trees and groundCovers that are not objects are skipped.
                    foreach (JToken? item in list)
                        if (item is JObject plant) EvaluatePlant(plant, time);
                }
                else if (property.Name == "groundCover" && property.Value is JObject cover)
                {
                    EvaluatePlant(cover, time);
                }
            }
            return cell;
        }

        static void EvaluatePlant(JObject plant, long time)
        {
            // Plants without an anchor object keep their stored fields; Evaluate reads only the
            // anchor, so computing the state before the removal gives the same result.
            if (plant["anchor"] is not JObject anchor) return;
            PlantAnchor a = PlantAnchor.FromJson(anchor);
            PlantState state = Evaluate(a, time);
            foreach (string field in PlantEvolvingFields) plant.Remove(field);
            Write(state, plant);
        }

        static JObject CopyPlants(JObject plants, long time)
        {
            // Builds a new plants object in the source's property order, evaluating trees,
            // groundCovers and groundCover and deep-copying everything else.
            JObject copy = new JObject();
            foreach (JProperty property in plants.Properties())
            {
                if ((property.Name == "trees" || property.Name == "groundCovers") &&
                    property.Value is JArray list)
                {
                    JArray fresh = new JArray();
                    foreach (JToken? item in list)
                    {
                        fresh.Add(item is JObject plant
                            ? CopyPlant(plant, time)
                            : item!.DeepClone());
                    }
                    copy.Add(property.Name, fresh);
                }
                else if (property.Name == "groundCover" && property.Value is JObject cover)
                {
                    copy.Add("groundCover", CopyPlant(cover, time));
                }
                else
                {
                    copy.Add(property.Name, property.Value!.DeepClone());
                }
            }
            return copy;
        }

        static JObject CopyPlant(JObject source, long time)
        {
            JObject? anchor = source["anchor"] as JObject;
            JObject copy = new JObject();
            foreach (JProperty property in source.Properties())
            {
                // For an anchored plant, the derived fields are left out of the copy and then
                // rewritten from Evaluate; an unanchored plant is copied field for field.
                if (anchor is null ||
                    Array.IndexOf(PlantEvolvingFields, property.Name) < 0)
                {
                    copy.Add(property.Name, property.Value!.DeepClone());
                }
            }

            if (anchor is not null)
            {
                PlantAnchor a = PlantAnchor.FromJson(anchor);
                PlantState state = Evaluate(a, time);
                Write(state, copy);
            }
            return copy;
        }

        /// <summary>
        /// The wild-cover stamps that ShiftLeaf moves on every object row.
        /// </summary>
        static readonly string[] ShiftedWildFields = { "grazedAt", "sproutedAt", "shadedAt", "seedsFrom" };

        /// <summary>
        /// The fields Evaluate derives: EvaluatePlant and CopyPlant strip them before writing, and
        /// Merge keeps them on anchored plants.
        /// </summary>
        static readonly string[] PlantEvolvingFields = { "growthAge", "growth", "seeds", "seedProgress", "seedDropAt" };

        /// <summary>Write evaluated fields onto a plant, touching only values that changed</summary>
        internal static void Apply(JObject plant, in PlantState state)
        {
            // Null state fields are removed, not written as null.
            SetOrRemove(plant, "growthAge", state.GrowthAge);
            SetOrRemove(plant, "growth", state.Growth);
            SetOrRemove(plant, "seeds", state.Seeds);
            SetOrRemove(plant, "seedProgress", state.SeedProgress);
            // A state without a drop field removes seedDropAt and a drop time sets it; a pending
            // drop leaves an existing JSON null alone and writes a null otherwise.
            if (!state.HasSeedDropAt)
            {
                plant.Remove("seedDropAt");
                return;
            }
            if (state.SeedDropAt is { } drop)
            {
                SetNumber(plant, "seedDropAt", drop);
                return;
            }
            JToken? current = plant["seedDropAt"];
            if (current is null || current.Type != JTokenType.Null)
            {
                plant["seedDropAt"] = JValue.CreateNull();
            }
        }

        internal static void SetOrRemove(JObject plant, string key, double? value)
        {
            if (value is { } number)
            {
                SetNumber(plant, key, number);
                return;
            }
            plant.Remove(key);
        }

        internal static void SetNumber(JObject target, string key, double value)
        {
            // A numerically equal number is left as it is, keeping its integer or float type; a
            // changed number is set on the same JValue so the token stays attached.
            if (target[key] is JValue current &&
                current.Type is JTokenType.Integer or JTokenType.Float)
            {
                if ((double)current == value) return;
                current.Value = Json(value).Value;
                return;
            }
            // A missing value, or one that is not a number, is replaced by a fresh token.
            target[key] = Json(value);
        }

        /// <summary>Plant growth and seed state as anchored at a step</summary>
        public struct PlantAnchor
        {
            /// <summary>
            /// The anchor step in ms, truncated from the JSON number.
            /// </summary>
            public long T;
            public double? Age;
            public double? Growth;
            public double? Seeds;
            public double? Progress;
            public double? Drop;
            /// <summary>
            /// True when a drop key exists even if its value is null, which Drop alone can't tell
            /// apart from a missing key.
            /// </summary>
            public bool HasDrop;
            /// <summary>
            /// Age gained per step; 0 when missing, which holds growth where it is.
            /// </summary>
            public double Rate;
            public double AgeCap;
            /// <summary>
            /// 0 when missing, which stops seed counting.
            /// </summary>
            public double Cap;
            /// <summary>
            /// Evaluation adds 1 / SecondsPerSeed progress per 1000 ms step.
            /// </summary>
            public double SecondsPerSeed;
            /// <summary>
            /// Seeds a plant restarts with after a drop; null means no drop cycle.
            /// </summary>
            public double? Cyc;

            public static bool TryRead(JToken plant, out PlantAnchor anchor)
            {
                anchor = default;
                // Accepts only an anchor object whose v equals Version and whose t is a JSON
                // integer or float.
                if (plant?["anchor"] is not JObject json || (int?)json["v"] != Version ||
                    json["t"] is not { } t ||
                    (t.Type != JTokenType.Integer && t.Type != JTokenType.Float))
                {
                    return false;
                }
                anchor = Read(new TokenFields(json), (double)t);
                return true;
            }

            public static bool TryRead(FlatJson f, int plant, out PlantAnchor anchor)
            {
                anchor = default;
                int ai = f.Member(plant, "anchor");
                if (ai < 0 || f[ai].Kind != FlatJson.Kind.Object) return false;
                var json = new FlatFields(f, ai);
                // The same checks on the flat form; a v or t held as a Big number is read through
                // BigInteger.
                if (json.Number("v") is not (double v) || v != Version ||
                    json.Number("t") is not (double t))
                {
                    return false;
                }
                anchor = Read(json, t);
                return true;
            }

            static PlantAnchor Read(JObject json, JToken t) =>
                Read(new TokenFields(json), (double)t);

            /// <summary>
            /// Constrained to a struct reader, so both field sources share one mapping without
            /// boxing. Missing rate, ageCap, cap and sps read as 0, while missing age, growth,
            /// seeds, p, drop and cyc stay null.
            /// </summary>
            static PlantAnchor Read<T>(T json, double t) where T : struct, IFields => new PlantAnchor
            {
                T = (long)t,
                Age = json.Number("age"),
                Growth = json.Number("growth"),
                Rate = json.Number("rate") ?? 0,
                AgeCap = json.Number("ageCap") ?? 0,
                Seeds = json.Number("seeds"),
                Progress = json.Number("p"),
                HasDrop = json.Has("drop"),
                Drop = json.Number("drop"),
                Cap = json.Number("cap") ?? 0,
                SecondsPerSeed = json.Number("sps") ?? 0,
                Cyc = json.Number("cyc"),
            };

            /// <summary>
            /// The two lookups Read needs from either source.
            /// </summary>
            private interface IFields
            {
                double? Number(string key);
                bool Has(string key);
            }

            private readonly struct TokenFields : IFields
            {
                private readonly JObject json;
                public TokenFields(JObject json) => this.json = json;
                public double? Number(string key) => WorldAnchors.Number(json, key);
                public bool Has(string key) => json.ContainsKey(key);
            }

            private readonly struct FlatFields : IFields
            {
                private readonly FlatJson f;
                private readonly int at;
                public FlatFields(FlatJson f, int at) { this.f = f; this.at = at; }
                public double? Number(string key)
                {
                    int member = f.Member(at, key);
                    if (member < 0) return null;
                    FlatJson.Node node = f[member];
                    // Double nodes are reinterpreted from their raw Bits, Big nodes held as text
                    // are parsed as an integer and converted to double, and strings or any other
                    // kind give null.
                    return node.Kind switch
                    {
                        FlatJson.Kind.Long => node.Bits,
                        FlatJson.Kind.Double => BitConverter.Int64BitsToDouble(node.Bits),
                        FlatJson.Kind.Big => (double)BigInteger.Parse(
                            node.Text, System.Globalization.NumberStyles.AllowLeadingSign,
                            System.Globalization.CultureInfo.InvariantCulture),
                        _ => null,
                    };
                }
                public bool Has(string key) => f.Member(at, key) >= 0;
            }

            /// <summary>
            /// Reads without the v check and the t type check that TryRead makes.
            /// </summary>
            public static PlantAnchor FromJson(JObject json) => Read(json, json["t"]!);

            /// <summary>True while the anchor's basis is unchanged</summary>
            public bool SameGrowth(in PlantAnchor other)
            {
                // Compares only the growth basis; seed fields are ignored, so two anchors that
                // differ only in seeds still match.
                return T == other.T && Age == other.Age && Growth == other.Growth &&
                       Rate == other.Rate && AgeCap == other.AgeCap;
            }
        }

        /// <summary>Progress that one ecology step left on a plant</summary>
        public struct PlantState
        {
            public double? GrowthAge;
            public double? Growth;
            public double? Seeds;
            /// <summary>
            /// Hash of the discrete fields: growth stage, seeds and the drop
            /// time, with distinct marks for a pending and an absent drop.
            /// </summary>
            public ulong DiscreteHash(ulong hash)
            {
                // Progress and age are left out, so steps that only advance them produce the same
                // hash; the fields are mixed in a fixed order.
                hash = Mix(hash, Growth);
                hash = Mix(hash, Seeds);
                return Mix(hash, HasSeedDropAt ? SeedDropAt ?? -1 : -2);
            }

            /// <summary>
            /// Hash of the growth stage and whether any seed or age state is present.
            /// </summary>
            public ulong StageHash(ulong hash)
            {
                // The second mix is 0 only when every evaluated field besides growth is absent.
                ulong mixed = Mix(hash, Growth);
                return Mix(mixed,
                    GrowthAge is null && Seeds is null && SeedProgress is null && !HasSeedDropAt
                        ? 0 : 1);
            }

            public double? SeedProgress;
            public double? SeedDropAt;
            public bool HasSeedDropAt;

            private static ulong Mix(ulong hash, double? value)
            {
                // A null value mixes a fixed constant instead of zero bits, so null and 0.0 hash
                // differently; each step xors the value's bits in and multiplies, wrapping on
                // overflow.
                ulong bits = value is { } number ? (ulong)BitConverter.DoubleToInt64Bits(number) : 0x9E3779B97F4A7C15UL;
                return (hash ^ bits) * 0x100000001B3UL;
            }
        }
    }
}
