/*
 * Models each cell's soil seed bank in thousandths of a seed. Of resolves a species' spread
 * settings from kind defaults and catalog overrides. SeedRain sums the seed reaching a cell from
 * its own hex, its neighbors and an edge supply. BankMilli combines EquilibriumMilli and
 * DecayMilli so that a recorded amount relaxes toward the equilibrium over time. BankOf lists
 * every species with seeds, Record and SetBank write snapshots back into the cell's JSON,
 * PullGrassSeeds removes a share, and Read turns the bank into weed pressure and shown natives.
 * Species are walked in ordinal order throughout, so results are deterministic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>Soil ecology: the seed bank. Resolves each species' spread
    /// settings, computes the seed rain reaching a cell, and keeps the
    /// bank's record.</summary>
    public static class SoilBank
    {
        // Bank amounts are in thousandths of a seed (millis).
        public const long BankYearMs = 300000L;
        public const long Milli = 1000L;
        /// <summary>
        /// Upper bound on any bank in millis; EquilibriumMilli and the no-record path of BankMilli
        /// clamp to it.
        /// </summary>
        public const long MaxMilli = 1000000000L;
        /// <summary>
        /// 1/ln 2, which turns a half-life into a mean lifetime in EquilibriumMilli.
        /// </summary>
        public const double InverseLn2 = 1.4426950408889634;

        /// <summary>
        /// Mutable, and one instance per entry is shared through the cache, so callers must not
        /// change a Spread they get back.
        /// </summary>
        public sealed class Spread
        {
            public string[] Modes;
            public double LongDispersal;
            public double BankSurvival;
            public double BankHalfLifeYears;
            public double ShadeSprout;
            public double ShadeCast;
            /// <summary>
            /// ShadeDieback and Suppression stay null unless a kind default or the entry sets them,
            /// and an entry can clear them with an explicit null.
            /// </summary>
            public double? ShadeDieback;
            public double? Suppression;

            /// <summary>
            /// Seeds and Runners test membership in Modes; a species whose modes omit seed adds
            /// nothing in SeedRain.
            /// </summary>
            public bool Seeds => Array.IndexOf(Modes, "seed") >= 0;
            public bool Runners => Array.IndexOf(Modes, "runner") >= 0;
        }

        // Used when there is no catalog entry.
        private static readonly Spread TreeDefaults = Defaults("tree");
        /// <summary>
        /// Cache keyed by catalog entry and guarded by a lock on itself. Entries are never evicted,
        /// so a change to an entry's spread after its first resolve is not seen.
        /// </summary>
        private static readonly Dictionary<SpeciesCatalog.Entry, Spread> Resolved = new Dictionary<SpeciesCatalog.Entry, Spread>();

        /// <summary>
        /// Every call builds a fresh Spread, so Of can overwrite fields without affecting another
        /// species. Unknown kinds, including tree, take the last branch.
        /// </summary>
        private static Spread Defaults(string kind)
        {
            switch (kind)
            {
                case "grass":       return new Spread { Modes = new[] { "seed" }, LongDispersal = 0.01, BankSurvival = 0.25, BankHalfLifeYears = 2, ShadeSprout = 0.5, ShadeDieback = 0.75, Suppression = null, ShadeCast = 0 };
                case "groundCover": return new Spread { Modes = new[] { "seed" }, LongDispersal = 0.01, BankSurvival = 0.1,  BankHalfLifeYears = 2, ShadeSprout = 0.75, ShadeDieback = null, Suppression = null, ShadeCast = 0 };
                case "shrub":       return new Spread { Modes = new[] { "seed" }, LongDispersal = 0.01, BankSurvival = 0.1,  BankHalfLifeYears = 3, ShadeSprout = 0.75, ShadeDieback = null, Suppression = null, ShadeCast = 0.375 };
                case "palm":        return new Spread { Modes = new[] { "seed" }, LongDispersal = 0.01, BankSurvival = 0.05, BankHalfLifeYears = 1, ShadeSprout = 0.75, ShadeDieback = null, Suppression = null, ShadeCast = 0.25 };
                default:            return new Spread { Modes = new[] { "seed" }, LongDispersal = 0.01, BankSurvival = 0.1,  BankHalfLifeYears = 3, ShadeSprout = 0.75, ShadeDieback = null, Suppression = null, ShadeCast = 0.625 };
            }
        }

        /// <summary>Resolves an entry's spread object: a kind default, then the
        /// entry's own fields over it. Results are cached.</summary>
        public static Spread Of(SpeciesCatalog.Entry entry)
        {
            // A missing entry gets the one shared tree-default instance, which is never put in the
            // cache.
            if (entry == null) return TreeDefaults;
            lock (Resolved)
            {
                if (Resolved.TryGetValue(entry, out var cached)) return cached;
                // Kind is chosen in priority order: a grass entry is grass even if it is also
                // marked as ground cover, and spreading-shrub counts as shrub.
                var kind = GroundCoverSlots.IsGrass(entry) ? "grass"
                    : entry.isGroundCover ? "groundCover"
                    : entry.form == "palm" ? "palm"
                    : entry.form == "shrub" || entry.form == "spreading-shrub" ? "shrub"
                    : "tree";
                var resolved = Defaults(kind);
                var spread = entry.spread;
                if (spread != null)
                {
                    // A modes value that is not an array leaves the default modes in place.
                    if (spread["modes"] is JArray modes) resolved.Modes = modes.Select(m => (string)m).ToArray();
                    // The nullable casts let a missing or null field fall back to the kind
                    // default.
                    resolved.LongDispersal = (double?)spread["longDispersal"] ?? resolved.LongDispersal;
                    resolved.BankSurvival = (double?)spread["bankSurvival"] ?? resolved.BankSurvival;
                    resolved.BankHalfLifeYears = (double?)spread["bankHalfLifeYears"] ?? resolved.BankHalfLifeYears;
                    resolved.ShadeSprout = (double?)spread["shadeSprout"] ?? resolved.ShadeSprout;
                    // Unlike the fields above, a key that is present with a null value sets this
                    // to null instead of keeping the default.
                    if (spread.ContainsKey("shadeDieback")) resolved.ShadeDieback = (double?)spread["shadeDieback"];
                    if (spread.ContainsKey("suppression")) resolved.Suppression = (double?)spread["suppression"];
                    resolved.ShadeCast = (double?)spread["shadeCast"] ?? resolved.ShadeCast;
                }
                Resolved[entry] = resolved;
                return resolved;
            }
        }

        /// <summary>Half-life in milliseconds, rounded like Math.round.</summary>
        public static long HalfLifeMs(SpeciesCatalog.Entry entry) => RoundJs(Of(entry).BankHalfLifeYears * BankYearMs);

        /// <summary>Math.round without the banker's rounding <c>(long)</c> casts use.</summary>
        private static long RoundJs(double x)
        {
            // Rounds half up: 2.5 gives 3 and -2.5 gives -2, because the fraction above the floor
            // is compared with 0.5.
            var floor = Math.Floor(x);
            return (long)(x - floor >= 0.5 ? floor + 1 : floor);
        }

        /// <summary>The site's soil-ecology settings, or the defaults.</summary>
        private static SiteData.SoilEcology Ecology(SiteData site) => site?.soilEcology ?? SiteData.SoilEcology.Default;

        /// <summary>A cell with a neighbor that is missing or outside the project.</summary>
        public static bool IsEdge(JObject world, SiteData site, SiteData.Cell cell)
        {
            var field = Tutorial.FieldOpen(site, world);
            // A null cell or a cell outside the project is never an edge. A neighbor index missing
            // from CellsByIndex, or a neighbor outside the project, makes the cell an edge.
            if (cell == null || site.OutsideProject(cell, field) || cell.neighbors == null) return false;
            foreach (var neighbor in cell.neighbors)
                if (!site.CellsByIndex.TryGetValue(neighbor, out var found) || site.OutsideProject(found, field)) return true;
            return false;
        }

        /// <summary>The seed rain reaching a cell: (species, rate) pairs, sorted by
        /// species id.</summary>
        public static List<KeyValuePair<string, double>> SeedRain(JObject world, SiteData site, SpeciesCatalog catalog,
                                                                  string index, long now, bool wildOnly = false)
        {
            var rain = new Dictionary<string, double>(StringComparer.Ordinal);
            var field = Tutorial.FieldOpen(site, world);
            // An unknown index or a cell outside the project gets an empty list.
            if (!site.CellsByIndex.TryGetValue(index, out var cell) || site.OutsideProject(cell, field)) return new List<KeyValuePair<string, double>>();
            // Planted plants are counted unless wildOnly is set or a tutorial gates seeds; when
            // there is no tutorial, they count.
            var gated = !wildOnly && (Tutorial.Of(site, world) is Tutorial tw ? !tw.SeedsGated : true);

            // Own cell first, then its proper neighbors: spread reaches an immediate neighbor.
            var candidates = new List<string> { index };
            // Sorting the neighbors ordinally fixes the order in which rates are summed, so the
            // floating-point totals are reproducible.
            candidates.AddRange((cell.neighbors ?? new List<string>()).OrderBy(n => n, StringComparer.Ordinal));
            foreach (var candidate in candidates)
            {
                // Neighbor indices missing from the site, or cells outside the project, contribute
                // nothing.
                if (!site.CellsByIndex.TryGetValue(candidate, out var c) || site.OutsideProject(c, field)) continue;
                var hex = WorldCells.Hex(world, candidate);
                // Per-hex tallies for each species: slot 0 counts mature wild cover, and slots 1
                // to 3 count planted plants at growth 3, 4 and 5.
                var local = new Dictionary<string, int[]>(StringComparer.Ordinal);

                // Returns the species' tally, creating a zeroed one on first use.
                int[] Count(string speciesId)
                {
                    if (!local.TryGetValue(speciesId, out var at))
                        return local[speciesId] = new int[4];
                    return at;
                }

                foreach (var w in GroundCoverSlots.WildCover(c, hex))
                {
                    var entry = catalog?.Get(w.Species);
                    if (!Of(entry).Seeds) continue;
                    // Wild cover below stage 3 adds no seed.
                    if (GroundCoverSlots.WildSlotStage(w, GroundCoverSlots.WildMaxStage(entry, "hawaii"), now) < 3) continue;
                    Count(w.Species)[0]++;
                }
                // Planted plants scatter seed only when the tutorial does not gate seeds.
                if (gated)
                    foreach (var (_, plant) in SiteRules.Entries(hex))
                    {
                        var speciesId = (string)plant["species"];
                        if (!Of(catalog?.Get(speciesId)).Seeds) continue;
                        // A missing growth and a growth of 0 both count as 1, so such plants never
                        // seed.
                        var growth = (int?)plant["growth"] ?? 1;
                        if (growth == 0) growth = 1;
                        // Growth is capped at 5.
                        growth = Math.Min(5, growth);
                        // Growth 3, 4 and 5 map to slots 1, 2 and 3; lower growth adds nothing.
                        if (growth >= 3) Count(speciesId)[growth - 2]++;
                    }

                // Older plants make more seeds.
                foreach (var speciesId in Count_Keys())
                {
                    var counts = local[speciesId];
                    // Each tally is weighted by its per-plant rate and the sum is divided by 7.
                    // For example, two growth-5 plants give 2 × 12/900 / 7 ≈ 0.0038.
                    Bump(rain, speciesId, (counts[0] * WildSlotSeedRain + counts[1] * PlantSeedRain[3] + counts[2] * PlantSeedRain[4] + counts[3] * PlantSeedRain[5]) / 7);
                }

                // Takes the keys in ordinal order, so species are bumped in the same order every
                // time.
                List<string> Count_Keys()
                {
                    var keys = new List<string>();
                    foreach (var key in local.Keys) keys.Add(key);
                    return keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                }
            }
            // An edge cell whose first wild-fill species seeds also gets a steady 1000 /
            // edgeSeedMs of that species.
            if (cell.wildFill is { Count: > 0 } fill && fill[0] != null && IsEdge(world, site, cell))
            {
                var status = fill[0];
                if (Of(catalog?.Get(status)).Seeds) Bump(rain, status, 1000d / Ecology(site).edgeSeedMs);
            }
            return rain.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>The bank in millis that a steady seed rain sustains.</summary>
        public static long EquilibriumMilli(double rain, SpeciesCatalog.Entry entry)
        {
            // Zero, negative and NaN rain all give an empty bank.
            if (!(rain > 0)) return 0L;
            // Rain times survival times mean lifetime (half-life / ln 2), floored and capped. For
            // rain 0.001, survival 0.1 and a half-life of 900000 ms (3 years): 0.001 × 0.1 ×
            // 900000 × 1.4427 ≈ 129.8, which floors to 129.
            return (long)Math.Min(MaxMilli, Math.Floor(rain * Of(entry).BankSurvival * HalfLifeMs(entry) * InverseLn2));
        }

        /// <summary>One halving per half-life, interpolated in sixteenths; nothing
        /// is left after 40 half-lives.</summary>
        public static long DecayMilli(long milli, long elapsed, long halfLife)
        {
            // A non-positive half-life returns an empty bank without dividing by it.
            if (milli <= 0 || halfLife <= 0) return 0L;
            if (elapsed <= 0) return milli;
            var doublings = elapsed / halfLife;
            // Forty or more whole half-lives return 0 directly.
            if (doublings >= 40) return 0L;
            // The leftover part of a half-life is truncated to whole sixteenths, 0 to 15, which
            // index DecayTable.
            var sixteenths = (elapsed - doublings * halfLife) * 16L / halfLife;
            // Table values are scaled by 65536, so >> 16 applies the fraction, and each whole
            // half-life halves the amount by one more shift. Example: 1000 millis, half-life
            // 900000 and elapsed 1350000 give 1 halving and 8 sixteenths, so 1000 × 46341 >> 16 =
            // 707, and 707 >> 1 = 353.
            return (milli * DecayTable[sixteenths] >> 16) >> (int)doublings;
        }

        /// <summary>The site's starting bank for a species, in millis; none outside
        /// the project or on infrastructure.</summary>
        public static long StartingMilli(JObject world, SiteData site, SiteData.Cell cell, string speciesId)
        {
            // There is no starting bank outside the project or on a cell with any infrastructure.
            if (cell == null || site.OutsideProject(cell, Tutorial.FieldOpen(site, world)) ||
                cell.infrastructure is { Count: > 0 }) return 0L;
            var startingBank = Ecology(site).startingBank;
            if (startingBank == null || !startingBank.TryGetValue(speciesId, out var seeds) || !(seeds > 0)) return 0L;
            // Starting amounts are in whole seeds, scaled to millis with half-up rounding; 2.5
            // seeds give 2500.
            return RoundJs(seeds * Milli);
        }

        /// <summary>The current bank in millis: the recorded amount relaxes toward
        /// the equilibrium.</summary>
        public static long BankMilli(JObject world, SiteData site, SpeciesCatalog catalog, string index, string speciesId,
                                     long now, List<KeyValuePair<string, double>> rain = null)
        {
            var entry = catalog?.Get(speciesId);
            if (entry == null) return 0L;
            // Callers looping over species pass a precomputed rain list so it is not rebuilt for
            // each species.
            if (rain == null) rain = SeedRain(world, site, catalog, index, now);
            // A species with no rain gets the default pair, whose value 0 gives an equilibrium of
            // 0.
            var equilib = EquilibriumMilli(rain.FirstOrDefault(pair => pair.Key == speciesId).Value, entry);
            var record = (WorldCells.Hex(world, index)?["soilBank"] as JObject)?[speciesId] as JObject;
            if (record == null)
            {
                site.CellsByIndex.TryGetValue(index, out var cell);
                // With no record, the bank is the equilibrium plus the site's starting bank,
                // capped at MaxMilli.
                return Math.Min(MaxMilli, equilib + StartingMilli(world, site, cell, speciesId));
            }
            var recorded = (long)record["milliSeeds"];
            // Elapsed time runs from the record's at stamp, so a record that is kept unchanged
            // goes on relaxing from when it was written.
            var elapsed = now - (long)record["at"];
            // Example: recorded 100, equilibrium 500, one half-life elapsed: the deficit of 400
            // halves to 200, giving 500 − 200 = 300.
            var halfLife = HalfLifeMs(entry);
            // A deficit fills up and a surplus decays, both toward the equilibrium.
            return recorded < equilib
                ? equilib - DecayMilli(equilib - recorded, elapsed, halfLife)
                : equilib + DecayMilli(recorded - equilib, elapsed, halfLife);
        }

        /// <summary>Every species with a bank or current seed rain, in deterministic order.</summary>
        public static List<KeyValuePair<string, long>> BankOf(JObject world, SiteData site, SpeciesCatalog catalog,
                                                              string index, long now)
        {
            // Rain is computed once and reused for every species.
            var rain = SeedRain(world, site, catalog, index, now);
            var ids = new SortedSet<string>(StringComparer.Ordinal);
            if (WorldCells.Hex(world, index)?["soilBank"] is JObject record)
                foreach (var prop in record.Properties()) ids.Add(prop.Name);
            foreach (var pair in rain) ids.Add(pair.Key);
            // Species are gathered from the stored record, the current rain and the site's
            // starting bank, and are kept only while their current bank is above zero.
            if (Ecology(site).startingBank != null)
                foreach (var key in Ecology(site).startingBank.Keys) ids.Add(key);
            var result = new List<KeyValuePair<string, long>>();
            foreach (var speciesId in ids)
            {
                var milli = BankMilli(world, site, catalog, index, speciesId, now, rain);
                if (milli > 0L) result.Add(new KeyValuePair<string, long>(speciesId, milli));
            }
            return result;
        }

        /// <summary>Writes a cell's bank back to the world: species at zero are
        /// dropped, live species are stamped with their current amount, and a
        /// missing cell is created.</summary>
        public static JObject Record(JObject world, SiteData site, SpeciesCatalog catalog, string index, long now)
        {
            // Current banks for every species with seeds; a species absent here has fallen to 0.
            var deficits = BankOf(world, site, catalog, index, now).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var cells = WorldCells.Writable(world);
            var existingRecord = (cells[index]?["soilBank"] as JObject);
            // Species from the old record are included so that those now at zero are dropped from
            // the rewritten record.
            var ordered = new SortedSet<string>(deficits.Keys, StringComparer.Ordinal);
            if (existingRecord != null)
                foreach (var prop in existingRecord.Properties()) ordered.Add(prop.Name);
            var result = new JObject();
            foreach (var speciesId in ordered)
            {
                var amount = deficits.TryGetValue(speciesId, out var milli) ? milli : 0L;
                // Every live species is stamped with its current amount at now, so a later
                // change in seed rain relaxes the bank only from this point.
                if (amount > 0)
                    result[speciesId] = new JObject { ["milliSeeds"] = amount, ["at"] = now };
                // amount == 0: zero species omitted
            }
            // A cell with no node gets one with empty tree and ground-cover lists and fertilized
            // false before the bank is attached.
            if (!(cells[index] is JObject node))
            {
                node = new JObject { ["plants"] = new JObject { ["trees"] = new JArray(), ["groundCovers"] = new JArray() }, ["fertilized"] = false };
                cells[index] = node;
            }
            // An empty result removes the key rather than storing an empty object.
            if (result.HasValues) node["soilBank"] = result;
            else node.Remove("soilBank");
            return node;
        }

        /// <summary>Pulling grass takes a share (bp, in basis points) of each pulled
        /// grass species' bank out of the cell.</summary>
        public static void PullGrassSeeds(JObject world, SiteData site, SpeciesCatalog catalog, string index,
                                          IEnumerable<JObject> plants, long bp, long now)
        {
            // A share of 0 basis points changes nothing.
            if (bp == 0L) return;
            // Each distinct grass species among the plants is handled once, in ordinal order;
            // plants that are unnamed or not grass are ignored.
            foreach (var speciesId in new SortedSet<string>(plants.Select(plant => (string)plant["species"]).Where(id => id != null && GroundCoverSlots.IsGrass(catalog?.Get(id))), StringComparer.Ordinal))
            {
                var milli = BankMilli(world, site, catalog, index, speciesId, now);
                // Integer share: 800 millis at 2500 bp pulls 200 and leaves 600. A share that
                // rounds down to 0 writes nothing.
                var pulled = milli * bp / 10000L;
                if (pulled > 0) SetBank(world, site, catalog, index, speciesId, now, milli - pulled);
            }
        }

        /// <summary>Reconciles the cell, then sets one species' bank to the given amount.</summary>
        private static void SetBank(JObject world, SiteData site, SpeciesCatalog catalog, string index,
                                    string speciesId, long now, long milli)
        {
            // Record settles the cell first: it guarantees the node exists and drops species at
            // zero, so only live entries are copied below.
            var node = Record(world, site, catalog, index, now);
            var bank = node["soilBank"] as JObject;
            // The target species is added even if Record dropped it, and all keys are rebuilt in
            // ordinal order.
            var ordered = new SortedSet<string>(StringComparer.Ordinal) { speciesId };
            if (bank != null)
                foreach (var prop in bank.Properties()) ordered.Add(prop.Name);
            var result = new JObject();
            foreach (var key in ordered)
                result[key] = key == speciesId
                    ? new JObject { ["milliSeeds"] = milli, ["at"] = now }
                    : bank[key].DeepClone();
            node["soilBank"] = result;
        }

        /// <summary>What a cell's bank shows: weed pressure, invasive seeds in
        /// millis, and the natives worth showing.</summary>
        public sealed class Reading
        {
            /// <summary>
            /// One of low, medium or high, set by Read.
            /// </summary>
            public string WeedPressure;
            public long InvasiveMilli;
            public List<string> Natives = new List<string>();
        }

        public static Reading Read(JObject world, SiteData site, SpeciesCatalog catalog, string index, long now,
                                   string region = "hawaii")
        {
            var reading = new Reading();
            foreach (var pair in BankOf(world, site, catalog, index, now))
            {
                // A species without a catalog entry or a status counts as native.
                var status = catalog?.Get(pair.Key)?.Status(region) ?? "native";
                // Invasive banks are summed; natives are listed only at 50 millis or more, and
                // other statuses are ignored.
                if (status == "invasive") reading.InvasiveMilli += pair.Value;
                else if (status == "native" && pair.Value >= NativeSeedsShownMilli) reading.Natives.Add(pair.Key);
            }
            // Thresholds in millis: 150 or more is medium and 500 or more is high, so 499 reads as
            // medium.
            reading.WeedPressure = reading.InvasiveMilli >= WeedPressureHighMilli ? "high" : reading.InvasiveMilli >= WeedPressureMediumMilli ? "medium" : "low";
            return reading;
        }

        /// <summary>
        /// Indexed by the sixteenths in DecayMilli; each value is a fraction scaled by 65536, and
        /// index 0 leaves the amount unchanged.
        /// </summary>
        internal static readonly long[] DecayTable = {
            65536, 62757, 60097, 57549, 55109, 52773, 50535, 48393,
            46341, 44376, 42495, 40693, 38968, 37316, 35734, 34219
        };

        /// <summary>
        /// Per-plant rates indexed by growth; SeedRain uses only indices 3 to 5.
        /// </summary>
        private static readonly double[] PlantSeedRain = { 0, 0, 0, 6.0 / 1080, 6.0 / 900, 12.0 / 900 };
        public const double WildSlotSeedRain = 18.0 / 7200;
        public const long WeedPressureMediumMilli = 150;
        public const long WeedPressureHighMilli = 500;
        public const long NativeSeedsShownMilli = 50;

        /// <summary>
        /// Adds to a species' running total, starting from 0 when the species is absent.
        /// </summary>
        private static void Bump(Dictionary<string, double> rain, string id, double value)
        {
            rain.TryGetValue(id, out var total);
            rain[id] = total + value;
        }
    }
}
