/*
 * Predicts how a seed-bank JSON document changes under one player action, changing it in place and
 * returning null on success or an error code string. Apply first settles finished processing jobs
 * into storage accessions, then sends the action to one handler per action form; each handler
 * checks its inputs before moving any seeds. Processing jobs share a serial cleaning bench: Span
 * gives each stage's duration and Losses gives each stage's yield. Regional per-species caps are
 * checked against stored rows plus the expected yield of queued jobs. Dry seeds carry a gifted
 * count that moves with them, and non-gifted seeds always leave first.
 */
using Newtonsoft.Json.Linq;
using System.Numerics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Torlavex.Play
{
    public static class SeedBench
    {
        /// <summary>
        /// Upper bound on queued processing jobs; Process and Pick refuse any request that would
        /// push the queue past it.
        /// </summary>
        public const int MaxPendingJobs = 1024; public const long SpanMax = 4800000L;
        /// <summary>
        /// MaxSafeInteger is 2^53 - 1, the largest integer a double holds exactly, and every time,
        /// id and quantity read from JSON must stay within it. MaxSeedUnits caps any single
        /// quantity and any one stock's fresh plus dry total.
        /// </summary>
        private const long MaxSafeInteger = 9007199254740991L; private const long MaxSeedUnits = 1000000000L;
        /// <summary>
        /// Duration in milliseconds for a bench stage handling count seeds. It scales with baseMs
        /// and grows with the logarithm of count: exponent is about 100·(log10(count) - 1), with a
        /// floor of 40, and the result is baseMs·exponent/100 rounded to the nearest 100 ms.
        /// Example with baseMs 10000: count 1 gives exponent 40 and 4000. Count 100 gives 401
        /// digits, exponent 100 and 10000. Count 1000 gives 601 digits, exponent 200 and 20000.
        /// Zero seeds take no time.
        /// </summary>
        public static long Span(long count, long baseMs)
        {
            if (count == 0) return 0;
            // Gets the logarithm from the decimal length of count^200, which is about
            // 200·log10(count)+1, using only integer arithmetic.
            int digits = BigInteger.Pow(new BigInteger(count), 200).ToString(CultureInfo.InvariantCulture).Length;
            long exponent = System.Math.Max(40, digits / 2 - 100);
            // Adding 5000 before dividing by 10000 rounds half up for positive products, and
            // multiplying by 100 leaves a multiple of 100 ms.
            return 100 * ((baseMs * exponent + 5000) / 10000);
        }
        /// <summary>
        /// Yields after each stage, with losses in basis points (1/10000) under bench.cleanLossBp
        /// and bench.dryLossBp; the dictionary indexer throws if either key is absent. Drying loss
        /// applies to the cleaned amount, and integer division truncates each loss, so yields round
        /// up. Example: n 1000, clean loss 500 and dry loss 1000 give clean 1000 - 50 = 950 and dry
        /// 950 - 95 = 855.
        /// </summary>
        public static (long Clean, long Dry) Losses(long n, IReadOnlyDictionary<string, long> values)
        {
            long clean = n - n * values["bench.cleanLossBp"] / 10000;
            return (clean, clean - clean * values["bench.dryLossBp"] / 10000);
        }
        /// <summary>
        /// Accepts a JSON integer, or a float with no fractional part, whose magnitude is at most
        /// MaxSafeInteger. Big integers, fractions, strings, null and missing tokens return false.
        /// Callers only use value when the result is true.
        /// </summary>
        static bool SafeInteger(JToken token, out long value)
        {
            value = 0; if (token == null) return false;
            // A JValue holding a BigInteger lies beyond the long range, so it is refused before
            // any cast to long.
            if (token.Type == JTokenType.Integer) { var number = token as JValue; if (number != null && number.Value is BigInteger) return false; value = (long)token; return value >= -MaxSafeInteger && value <= MaxSafeInteger; }
            if (token.Type != JTokenType.Float) return false; double number2 = (double)token;
            // A float must be whole and within the safe range: 12.0 is read as 12, while 12.5 is
            // refused.
            if (System.Math.Floor(number2) != number2 || System.Math.Abs(number2) > MaxSafeInteger) return false;
            value = (long)number2; return true;
        }
        /// <summary>
        /// Lenient reader: any token SafeInteger refuses, including a missing field, counts as 0.
        /// Absent timestamps therefore read as time 0 and absent quantities as empty.
        /// </summary>
        static long Long(JToken token) { long value; return SafeInteger(token, out value) ? value : 0L; }
        /// <summary>
        /// Cleaned and StoredOf fall back to the job's raw quantity when their own field is missing
        /// or unreadable, so such a job counts as lossless.
        /// </summary>
        public static long Cleaned(JObject job) { long value; return SafeInteger(job["cleaned"], out value) ? value : Long(job["quantity"]); }
        public static long StoredOf(JObject job) { long value; return SafeInteger(job["stored"], out value) ? value : Long(job["quantity"]); }
        /// <summary>
        /// Compares t with the three timestamps in order. A job with missing timestamps reads 0 for
        /// all of them, so it is already done for any t ≥ 0.
        /// </summary>
        public static string Stage(JObject job, long t)
        {
            if (t < Long(job["cleaningStartedAt"])) return "waiting";
            if (t < Long(job["dryingStartedAt"])) return "cleaning";
            return t < Long(job["completedAt"]) ? "drying" : "done";
        }
        /// <summary>
        /// Both enumerators yield nothing for a null bank or a missing or non-array field, and skip
        /// entries that are not JSON objects. They are lazy, so callers that change the arrays
        /// materialize them first.
        /// </summary>
        static IEnumerable<JObject> Jobs(JObject bank) { return bank?["processing"] as JArray == null ? Enumerable.Empty<JObject>() : (bank["processing"] as JArray).OfType<JObject>(); }
        static IEnumerable<JObject> Accessions(JObject bank) { return bank?["accessions"] as JArray == null ? Enumerable.Empty<JObject>() : (bank["accessions"] as JArray).OfType<JObject>(); }
        /// <summary>
        /// Bench order puts the earlier cleaning start first and breaks ties by id, so jobs that
        /// start together keep a fixed order.
        /// </summary>
        static int BenchOrder(JObject a, JObject b)
        {
            int c = Long(a["cleaningStartedAt"]).CompareTo(Long(b["cleaningStartedAt"]));
            return c == 0 ? Long(a["id"]).CompareTo(Long(b["id"])) : c;
        }
        /// <summary>
        /// Jobs whose completedAt is strictly after t, in bench order. A job finishing exactly at t
        /// counts as finished, which matches Settle.
        /// </summary>
        public static List<JObject> Pending(JObject bank, long t)
        {
            var pending = Jobs(bank).Where(job => Long(job["completedAt"]) > t).ToList();
            pending.Sort(BenchOrder);
            return pending;
        }
        /// <summary>
        /// Accession quantities plus the stored yield of jobs that are complete at t but not yet
        /// settled, so the total is the same whether or not Settle has run.
        /// </summary>
        public static long Stored(JObject bank, string species, long t)
        {
            long total = 0;
            foreach (JObject row in Accessions(bank)) if ((string)row["species"] == species) total += Long(row["quantity"]);
            foreach (JObject job in Jobs(bank)) if ((string)job["species"] == species && Long(job["completedAt"]) <= t) total += StoredOf(job);
            return total;
        }
        public static long StoredTotal(JObject bank, long t)
        {
            long total = 0;
            foreach (JObject row in Accessions(bank)) total += Long(row["quantity"]);
            foreach (JObject job in Jobs(bank)) if (Long(job["completedAt"]) <= t) total += StoredOf(job);
            return total;
        }
        /// <summary>
        /// Legacy fresh count for the species (0 when absent) plus SiteRules.Fresh over every
        /// carried stock of that species at time t with the given half-life.
        /// </summary>
        public static long Fresh(JObject bank, string species, long t = 0, long halfLife = 0) { return Long(bank?["legacyFresh"]?[species]) + SiteRules.CarriedStocks(bank).Where(s => (string)s["species"] == species).Sum(s => SiteRules.Fresh(s, t, halfLife)); }
        static long StorageCount(JObject bank, string species) { return Accessions(bank).Where(row => (string)row["species"] == species).Sum(row => Long(row["quantity"])); }
        /// <summary>
        /// Returns the array under key, creating and attaching an empty one when it is missing or
        /// not an array, so writes through it always reach the bank.
        /// </summary>
        static JArray List(JObject bank, string key) { var list = bank[key] as JArray; if (list == null) { list = new JArray(); bank[key] = list; } return list; }

        /// <summary>
        /// Moves every job complete by now into storage, drops it from the queue and returns
        /// whether anything settled. Apply and Pick call this first, so later cap and count checks
        /// see settled seeds as accessions.
        /// </summary>
        public static bool Settle(JObject bank, long now)
        {
            var due = Jobs(bank).Where(job => Long(job["completedAt"]) <= now).ToList();
            if (due.Count == 0) return false;
            // Settling in completion order, with ties broken by id, assigns accession indices in
            // the order jobs finished; TakeStorage later withdraws from the lowest index first.
            due.Sort((a, b) => { int c = Long(a["completedAt"]).CompareTo(Long(b["completedAt"])); return c == 0 ? Long(a["id"]).CompareTo(Long(b["id"])) : c; });
            foreach (JObject job in due)
            {
                long stored = StoredOf(job);
                // A job with a yield of 0 leaves no accession. The new row is dated at completedAt
                // rather than now, and a non-null regionalSource is copied as a deep clone.
                if (stored != 0) { JObject row = AddAccession(bank, job["species"], stored, 0, Long(job["completedAt"]), "processing"); JToken source = job["regionalSource"]; if (source != null && source.Type != JTokenType.Null) row["regionalSource"] = source.DeepClone(); }
            }
            // Jobs are removed only after every accession exists, from a list built before the
            // loop, so the queue is never changed while it is being enumerated.
            var queue = List(bank, "processing");
            foreach (JObject job in due) queue.Remove(job);
            return true;
        }
        /// <summary>
        /// Appends a storage row under the next accession index (0 when unset) and advances that
        /// counter. depositedQuantity keeps the starting amount while quantity falls as seeds are
        /// withdrawn; gifted says how many of those seeds are gifted.
        /// </summary>
        static JObject AddAccession(JObject bank, JToken species, long quantity, long gifted, long at, string source)
        {
            long index = Long(bank["nextAccessionIndex"]);
            bank["nextAccessionIndex"] = index + 1;
            var row = new JObject { ["index"] = index, ["species"] = species?.DeepClone(), ["quantity"] = quantity, ["depositedQuantity"] = quantity, ["giftedDry"] = gifted, ["depositedAt"] = at, ["source"] = source };
            List(bank, "accessions").Add(row);
            return row;
        }
        /// <summary>
        /// Picks where incoming seeds of a species go: the carried stock for that species, else the
        /// first pouch slot whose species is missing or null, else a new empty carried stock. The
        /// chosen record's species is then set, which claims an empty pouch slot for that species.
        /// </summary>
        static JObject StockFor(JObject bank, string species)
        {
            JObject stock = SiteRules.CarriedStocks(bank).FirstOrDefault(s => (string)s["species"] == species) ?? (bank["pouch"] as JArray)?.OfType<JObject>().FirstOrDefault(s => s["species"] == null || s["species"].Type == JTokenType.Null);
            if (stock == null) { stock = new JObject { ["species"] = species, ["fresh"] = 0, ["dry"] = 0, ["giftedDry"] = 0 }; List(bank, "carried").Add(stock); }
            stock["species"] = species; return stock;
        }
        /// <summary>
        /// Positive accepts 1 to MaxSeedUnits and Count accepts 0 to MaxSeedUnits, in both cases
        /// only for safe integers.
        /// </summary>
        static bool Positive(JToken token, out long value) { return SafeInteger(token, out value) && value > 0 && value <= MaxSeedUnits; }
        static bool Count(JToken token, out long value) { return SafeInteger(token, out value) && value >= 0 && value <= MaxSeedUnits; }
        /// <summary>
        /// Only a real JSON string yields text, so a species given as the number 5 never equals the
        /// string "5".
        /// </summary>
        static string Text(JToken token) { var value = token as JValue; return value != null && value.Type == JTokenType.String ? (string)token : null; }
        /// <summary>
        /// Matches species tokens from the bank and from an action. Two JSON nulls match, a null
        /// never matches a non-null, and otherwise both must be strings that are equal under
        /// ordinal comparison. A missing token on either side never matches.
        /// </summary>
        static bool Same(JToken a, JToken b)
        {
            if (a == null || b == null) return false;
            if (a.Type == JTokenType.Null || b.Type == JTokenType.Null) return a.Type == b.Type;
            string left = Text(a), right = Text(b);
            return left != null && right != null && string.Equals(left, right, StringComparison.Ordinal);
        }
        static JObject Record(JObject bank, string species) { return SiteRules.CarriedStocks(bank).FirstOrDefault(s => Text(s["species"]) == species); }
        /// <summary>
        /// Returns the pouch slot whose string id equals slotId; a non-string slotId or a missing
        /// pouch gives null.
        /// </summary>
        static JObject Slot(JObject bank, JToken slotId)
        {
            var id = Text(slotId);
            var pouch = bank["pouch"] as JArray;
            return id == null || pouch == null ? null : pouch.OfType<JObject>().FirstOrDefault(s => Text(s["id"]) == id);
        }

        /// <summary>
        /// A bank is regional when its regional field is a JSON object, and only regional banks
        /// enforce seedBank.speciesCap.
        /// </summary>
        static bool Regional(JObject bank) { return bank["regional"] is JObject; }
        /// <summary>
        /// Counts what a species uses against the cap: accession quantities plus the stored yield
        /// of every queued job of that species. Callers settle first, so the queued jobs here are
        /// unfinished ones.
        /// </summary>
        static long BenchBound(JObject bank, string species) { return StorageCount(bank, species) + Jobs(bank).Where(job => (string)job["species"] == species).Sum(StoredOf); }
        /// <summary>
        /// Gives the regional cap only when it is below MaxSeedUnits; null means no cap.
        /// </summary>
        public static long? SpeciesCap(JObject bank, IReadOnlyDictionary<string, long> values)
        {
            long limit; var cap = RegionalCap(bank, values);
            return cap.HasValue && (limit = cap.Value) < MaxSeedUnits ? (long?)limit : null;
        }
        /// <summary>
        /// Null when there is no bank, the bank is not regional, values is null or the cap key is
        /// missing.
        /// </summary>
        static long? RegionalCap(JObject bank, IReadOnlyDictionary<string, long> values)
        {
            long limit; return bank == null || !Regional(bank) || values == null || !values.TryGetValue("seedBank.speciesCap", out limit) ? null : (long?)limit;
        }
        public static long RoomUsed(JObject bank, string species) { return bank == null ? 0 : BenchBound(bank, species); }
        /// <summary>
        /// Finds the largest amount, at most fresh, whose dry yield still fits the species'
        /// remaining cap room. Without a cap the whole amount fits; a non-positive amount or
        /// negative room gives 0.
        /// </summary>
        public static long MostThatFits(JObject bank, string species, long fresh, IReadOnlyDictionary<string, long> values)
        {
            if (fresh <= 0) return 0; long limit; var cap = RegionalCap(bank, values); if (!cap.HasValue) return fresh; limit = cap.Value;
            long room = limit - BenchBound(bank, species); if (room < 0) return 0;
            if (Losses(fresh, values).Dry <= room) return fresh;
            // The binary search keeps low fitting and high not fitting, which works because the
            // dry yield never falls as the input grows. Example with clean loss 500, dry loss 1000
            // and room 100: 117 cleans to 112 and dries to 101, which is too much, while 116
            // cleans to 111 and dries to 100, so 116 is returned.
            long low = 0, high = fresh;
            while (high - low > 1) { long guess = low + (high - low) / 2; if (Losses(guess, values).Dry <= room) low = guess; else high = guess; }
            return low;
        }
        static int ListCount(JObject bank, string key) { return (bank[key] as JArray)?.Count ?? 0; }
        /// <summary>
        /// Builds one key per item for duplicate detection. Strings become "s:" plus the text,
        /// while missing, null, boolean and numeric species get keys that start with a NUL
        /// character, so they cannot collide with a string. Numbers are compared through their
        /// double value in G17 form, so 1 and 1.0 share a key. Any other token type gets a key
        /// unique to its position and never counts as a duplicate. An item that is not an object
        /// reads as missing.
        /// </summary>
        static string SpeciesKey(JToken item, int index) { var raw = (item as JObject)?["species"]; return raw == null ? "\0undefined" : raw.Type == JTokenType.Null ? "\0null" : raw.Type == JTokenType.String ? "s:" + (string)raw : raw.Type == JTokenType.Boolean ? (bool)raw ? "\0true" : "\0false" : raw.Type == JTokenType.Integer || raw.Type == JTokenType.Float ? "\0number:" + (((raw as JValue) != null && (raw as JValue).Value is BigInteger value ? CrownSpace.ToDouble(value) : (double)raw + 0d)).ToString("G17", CultureInfo.InvariantCulture) : "\0item:" + index.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Validates an action's item list and returns null with items filled, or an error code.
        /// The list must be a non-empty array, no longer than the known species set, with no shared
        /// species key; otherwise the caller's invalid code is returned. Each item then needs a
        /// known string species and a Positive quantity. Duplicates are checked first, so two items
        /// naming the same unknown species give the invalid code, not unknown-species. A per-item
        /// failure leaves items partly filled.
        /// </summary>
        static string ItemsProblem(JToken token, ICollection<string> knownSpecies, string invalid, out List<(string Species, long Quantity)> items)
        {
            items = null;
            var rows = token as JArray; if (rows == null || rows.Count == 0 || rows.Count > knownSpecies.Count) return invalid;
            var identities = new HashSet<string>(rows.Select((item, index) => SpeciesKey(item, index)), StringComparer.Ordinal);
            if (identities.Count != rows.Count) return invalid;
            items = new List<(string, long)>();
            foreach (var item in rows)
            {
                var row = item as JObject; string species = row == null ? null : Text(row["species"]);
                if (species == null || !knownSpecies.Contains(species)) return "unknown-species";
                long quantity; if (!Positive(row["quantity"], out quantity)) return "invalid-seed-quantity";
                items.Add((species, quantity));
            }
            return null;
        }
        static long TakeDry(JObject stock, long quantity)
        {
            // Takes non-gifted dry seeds first: gifted is the part of quantity beyond dry minus
            // giftedDry. Example: dry 10 and giftedDry 4, taking 8 uses all 6 non-gifted seeds
            // plus 2 gifted, leaving dry 2 and giftedDry 2. Callers check dry ≥ quantity first,
            // and the returned count lets the gifted share follow the seeds.
            long dry = Long(stock["dry"]), gifted = System.Math.Max(0, quantity - (dry - Long(stock["giftedDry"])));
            stock["dry"] = dry - quantity; stock["giftedDry"] = Long(stock["giftedDry"]) - gifted; return gifted;
        }
        static void AddDry(JObject stock, long quantity, long gifted) { stock["dry"] = Long(stock["dry"]) + quantity; stock["giftedDry"] = Long(stock["giftedDry"]) + gifted; }
        /// <summary>
        /// Withdraws quantity from a species' accessions, lowest index first, with each row giving
        /// up its non-gifted seeds before its gifted ones; returns how many gifted seeds were
        /// taken. Rows emptied to 0 stay in the list. Callers check StorageCount first, so the loop
        /// ends once quantity reaches 0.
        /// </summary>
        static long TakeStorage(JObject bank, string species, long quantity)
        {
            long gifted = 0;
            foreach (JObject row in Accessions(bank).Where(row => (string)row["species"] == species).OrderBy(row => Long(row["index"])).ToList())
            {
                long available = Long(row["quantity"]), taken = System.Math.Min(quantity, available), gift = System.Math.Max(0, taken - (available - Long(row["giftedDry"])));
                row["quantity"] = available - taken; row["giftedDry"] = Long(row["giftedDry"]) - gift; gifted += gift; quantity -= taken;
                if (quantity == 0) break;
            }
            return gifted;
        }

        /// <summary>
        /// Applies one action to the bank in place and returns null or an error code. Only version
        /// 2 banks and the five seed action types are predicted. Handlers are tried in a fixed
        /// order: an items list selects the batch form of deposit and withdraw, a discard is routed
        /// by its source, and anything left over is unknown-action.
        /// </summary>
        public static string Apply(JObject bank, JObject action, long now, IReadOnlyDictionary<string, long> values, ICollection<string> knownSpecies)
        {
            if (bank == null || (long?)bank["version"] != 2) return "not-predicted"; string type = (string)action["type"];
            if (type != "seed.process" && type != "seed.process.cancel" && type != "seed.withdraw" && type != "seed.deposit" && type != "seed.discard") return "not-predicted";
            // Settling runs before any validation, so it stays in place even when the action is
            // then refused.
            Settle(bank, now);
            // A missing half-life reads as 0.
            long halfLife; values.TryGetValue("seeds.freshHalfLifeMs", out halfLife); string source = Text(action["source"]);
            if (type == "seed.process") return Process(bank, action["items"], now, values, knownSpecies);
            if (type == "seed.process.cancel") return Cancel(bank, now, halfLife);
            if (type == "seed.deposit" && action["items"] != null) return DepositItems(bank, action["items"], now, values, knownSpecies);
            if (type == "seed.withdraw" && action["items"] != null) return WithdrawItems(bank, action["items"], knownSpecies, now, halfLife);
            if (type == "seed.discard" && source == "fresh") return DiscardFresh(bank, action, knownSpecies, now, halfLife);
            if (type == "seed.deposit") return Deposit(bank, action, now, values);
            // Catches a withdraw without items as well as a discard with source storage.
            if (type == "seed.withdraw" || source == "storage") return WithdrawOrDiscardStored(bank, action, type, knownSpecies, now, halfLife);
            if (source == "carried") return DiscardCarried(bank, action, now, halfLife);
            if (source == "pouch") return DiscardPouch(bank, action, now, halfLife);
            return "unknown-action";
        }
        /// <summary>
        /// Queues one job of n seeds at time t that skips cleaning. Cleaning and drying both start
        /// at t, cleaned equals n, and only the drying loss applies to the stored yield. The job
        /// does not wait behind other jobs. Nothing is added on failure.
        /// </summary>
        public static string Pick(JObject bank, string species, long n, long t, IReadOnlyDictionary<string, long> values)
        {
            if (bank == null || (long?)bank["version"] != 2) return "not-predicted"; Settle(bank, t);
            long accepted = n - n * values["bench.dryLossBp"] / 10000; bool regional = Regional(bank);
            // Regional banks check the expected yield against the cap. Other banks check that
            // fresh, stored and queued seeds plus n stay within MaxSeedUnits.
            if (regional && BenchBound(bank, species) + accepted > values["seedBank.speciesCap"]) return "seed-storage-full";
            if (!regional && TotalSeeds(bank, species, t, 0) + n > MaxSeedUnits) return "seed-storage-full";
            var queue = List(bank, "processing"); if (queue.Count + 1 > MaxPendingJobs) return "processing-queue-full";
            long id = Long(bank["nextProcessingId"]);
            // Each queued job takes an accession index when it settles, so the queue length is
            // reserved on top of nextAccessionIndex before one more job is allowed.
            if (id + 1 >= MaxSafeInteger || Long(bank["nextAccessionIndex"]) + queue.Count + 1 >= MaxSafeInteger) return "seed-bank-id-limit";
            // completedAt must stay a safe integer. Example: dryMs 10000 and n 1000 give a Span of
            // 20000, so a job picked at t 500 completes at 20500.
            long done = t + Span(n, values["bench.dryMs"]); if (done > MaxSafeInteger) return "invalid-processing-clock";
            queue.Add(new JObject { ["id"] = id, ["species"] = species, ["quantity"] = n, ["cleaned"] = n, ["stored"] = accepted, ["cleaningStartedAt"] = t, ["dryingStartedAt"] = t, ["completedAt"] = done });
            bank["nextProcessingId"] = id + 1; return null;
        }
        /// <summary>
        /// Counts seeds of a species everywhere: SiteRules.SeedCount, accession quantities, and the
        /// raw quantity of every queued job before losses.
        /// </summary>
        public static long TotalSeeds(JObject bank, string species, long now, long halfLife) { long total = SiteRules.SeedCount(bank, species, now, halfLife); foreach (JObject row in Accessions(bank)) if ((string)row["species"] == species) total += Long(row["quantity"]); foreach (JObject job in Jobs(bank)) if ((string)job["species"] == species) total += Long(job["quantity"]); return total; }
        /// <summary>
        /// Queues a batch of fresh seeds for processing. Every check runs first: the item list,
        /// enough fresh seeds, the regional cap against each item's dry yield, queue space, id
        /// headroom and the clock. Only after all of them pass are fresh seeds removed and jobs
        /// appended. Species are distinct after ItemsProblem, so each per-item check covers its
        /// whole species.
        /// </summary>
        static string Process(JObject bank, JToken itemList, long now, IReadOnlyDictionary<string, long> values, ICollection<string> knownSpecies)
        {
            List<(string Species, long Quantity)> raw; string problem = ItemsProblem(itemList, knownSpecies, "invalid-processing-items", out raw); if (problem != null) return problem;
            var items = raw.Select(item => { var loss = Losses(item.Quantity, values); return (Species: item.Species, Quantity: item.Quantity, Clean: loss.Clean, Stored: loss.Dry); }).ToList();
            bool regional = Regional(bank);
            foreach (var item in items) { if (Fresh(bank, item.Species, now, Half(values)) < item.Quantity) return "insufficient-seeds"; if (regional && BenchBound(bank, item.Species) + item.Stored > values["seedBank.speciesCap"]) return "seed-storage-full"; }
            var queue = List(bank, "processing"); if (queue.Count + items.Count > MaxPendingJobs) return "processing-queue-full";
            long id = Long(bank["nextProcessingId"]), nextIndex = Long(bank["nextAccessionIndex"]);
            if (id + items.Count >= MaxSafeInteger || nextIndex + queue.Count + items.Count >= MaxSafeInteger) return "seed-bank-id-limit";
            // The bench cleans one job at a time while drying overlaps, so the first new job
            // starts cleaning when the latest queued job starts drying, or at now if that is
            // later.
            long cursor = now; foreach (JObject job in Jobs(bank)) cursor = System.Math.Max(cursor, Long(job["dryingStartedAt"]));
            var added = new List<JObject>();
            foreach (var item in items)
            {
                // Each job cleans all its seeds and then dries the cleaned amount, and the next
                // item starts cleaning when this one starts drying. Example: now 0, empty queue,
                // cleanMs and dryMs 10000, 100 seeds with a clean yield of 95. Cleaning runs from
                // 0 to 10000 and drying from 10000 to 19800, and the next item starts cleaning at
                // 10000.
                long cleanAt = cursor, dryAt = cleanAt + Span(item.Quantity, values["bench.cleanMs"]), done = dryAt + Span(item.Clean, values["bench.dryMs"]);
                added.Add(new JObject { ["id"] = id + added.Count, ["species"] = item.Species, ["quantity"] = item.Quantity, ["cleaned"] = item.Clean, ["stored"] = item.Stored, ["cleaningStartedAt"] = cleanAt, ["dryingStartedAt"] = dryAt, ["completedAt"] = done });
                cursor = dryAt;
            }
            // Checked before TakeFresh, so a refused batch removes no seeds.
            if (added.Any(job => (long)job["completedAt"] > MaxSafeInteger)) return "invalid-processing-clock";
            foreach (var item in items) TakeFresh(bank, item.Species, item.Quantity, now, Half(values));
            // Job ids run on from nextProcessingId without gaps.
            foreach (JObject job in added) queue.Add(job); bank["nextProcessingId"] = id + added.Count; bank["preparationLearned"] = true; return null;
        }
        static long Half(IReadOnlyDictionary<string, long> values) { long value; return values.TryGetValue("seeds.freshHalfLifeMs", out value) ? value : 0; }
        /// <summary>
        /// Cancels every queued job and returns its seeds as fresh seeds. Apply settles first, so
        /// only unfinished jobs remain here.
        /// </summary>
        static string Cancel(JObject bank, long now, long halfLife)
        {
            // A job not yet drying returns its full quantity, while a drying job returns only its
            // cleaned amount, so the cleaning loss stands.
            long Back(JObject job) => now < Long(job["dryingStartedAt"]) ? Long(job["quantity"]) : Cleaned(job);
            var jobs = Jobs(bank).ToList(); jobs.Sort(BenchOrder);
            var incoming = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (JObject job in jobs) { string species = (string)job["species"]; incoming[species] = incoming.GetValueOrDefault(species) + Back(job); }
            // Returned seeds are totalled per species first, because several jobs may share one.
            // The cancel is refused if any species' carried fresh plus dry plus returned seeds
            // would exceed MaxSeedUnits; a species with no carried stock starts from 0.
            if (incoming.Any(p => (Record(bank, p.Key) is JObject stock ? SiteRules.Fresh(stock, now, halfLife) + Long(stock["dry"]) : 0) + p.Value > MaxSeedUnits)) return "seed-storage-full";
            // StockFor may put returned seeds into an empty pouch slot or a new carried stock. The
            // queue is emptied only after every job has been returned.
            foreach (JObject job in jobs) { long back = Back(job); if (back != 0) SiteRules.AddFresh(StockFor(bank, (string)job["species"]), back, now, halfLife); }
            (bank["processing"] as JArray)?.RemoveAll(); return null;
        }
        /// <summary>
        /// Moves dry seeds from carried stocks into storage, one new accession per item with source
        /// pouch. Deposits suffer no loss, so the cap is checked against the raw quantity.
        /// </summary>
        static string DepositItems(JObject bank, JToken itemList, long now, IReadOnlyDictionary<string, long> values, ICollection<string> knownSpecies)
        {
            List<(string Species, long Quantity)> items; string problem = ItemsProblem(itemList, knownSpecies, "invalid-deposit-items", out items); if (problem != null) return problem;
            bool regional = Regional(bank);
            foreach (var item in items)
            {
                JObject stock = Record(bank, item.Species); if (stock == null || Long(stock["dry"]) < item.Quantity) return "insufficient-seeds";
                if (regional && BenchBound(bank, item.Species) + item.Quantity > values["seedBank.speciesCap"]) return "seed-storage-full";
            }
            // Reserves one accession index per queued job as well as one per item.
            if (Long(bank["nextAccessionIndex"]) + ListCount(bank, "processing") + items.Count >= MaxSafeInteger) return "seed-bank-id-limit";
            // TakeDry runs as an argument, so the carried stock is reduced before the accession
            // records its gifted share.
            foreach (var item in items) AddAccession(bank, item.Species, item.Quantity, TakeDry(Record(bank, item.Species), item.Quantity), now, "pouch");
            return null;
        }
        /// <summary>
        /// Moves seeds from storage to dry stock, oldest accessions first, keeping their gifted
        /// count. The MaxSeedUnits check applies only when a carried record exists; otherwise
        /// StockFor picks an empty pouch slot or creates a carried stock.
        /// </summary>
        static string WithdrawItems(JObject bank, JToken itemList, ICollection<string> knownSpecies, long now, long halfLife)
        {
            List<(string Species, long Quantity)> items; string problem = ItemsProblem(itemList, knownSpecies, "invalid-withdraw-items", out items); if (problem != null) return problem;
            foreach (var item in items)
            {
                if (StorageCount(bank, item.Species) < item.Quantity) return "insufficient-seeds";
                JObject stock = Record(bank, item.Species); if (stock != null && SiteRules.Fresh(stock, now, halfLife) + Long(stock["dry"]) + item.Quantity > MaxSeedUnits) return "seed-storage-full";
            }
            foreach (var item in items) { long gifted = TakeStorage(bank, item.Species, item.Quantity); AddDry(StockFor(bank, item.Species), item.Quantity, gifted); }
            return null;
        }
        /// <summary>
        /// Discards fresh seeds of one known species, drawing on legacyFresh before carried stocks.
        /// </summary>
        static string DiscardFresh(JObject bank, JObject action, ICollection<string> knownSpecies, long now, long halfLife)
        {
            string species = Text(action["species"]); if (species == null || !knownSpecies.Contains(species)) return "unknown-species";
            long quantity; if (!Positive(action["quantity"], out quantity)) return "invalid-seed-quantity";
            if (Fresh(bank, species, now, halfLife) < quantity) return "insufficient-seeds";
            TakeFresh(bank, species, quantity, now, halfLife); return null;
        }
        /// <summary>
        /// Deposits dry seeds from either the carried stock matching the action's species or the
        /// pouch slot named by slotId. A missing carried stock reads as insufficient-seeds and a
        /// bad slot as invalid-pouch-slot. A slot that no longer holds the species the action names
        /// gives pouch-species-changed.
        /// </summary>
        static string Deposit(JObject bank, JObject action, long now, IReadOnlyDictionary<string, long> values)
        {
            bool carried = Text(action["source"]) == "carried";
            JObject stock = carried ? (bank["carried"] as JArray)?.OfType<JObject>().FirstOrDefault(s => Same(s["species"], action["species"])) : Slot(bank, action["slotId"]);
            if (stock == null) return carried ? "insufficient-seeds" : "invalid-pouch-slot";
            if (!Same(stock["species"], action["species"])) return "pouch-species-changed"; long quantity; if (!Positive(action["quantity"], out quantity)) return "invalid-seed-quantity"; if (Long(stock["dry"]) < quantity) return "insufficient-seeds"; string species = Text(stock["species"]);
            // The cap is checked against the raw quantity, and one accession index is reserved
            // after those of the queued jobs.
            if (Regional(bank) && BenchBound(bank, species) + quantity > values["seedBank.speciesCap"]) return "seed-storage-full"; if (Long(bank["nextAccessionIndex"]) + ListCount(bank, "processing") >= MaxSafeInteger) return "seed-bank-id-limit";
            AddAccession(bank, species, quantity, TakeDry(stock, quantity), now, "pouch"); return null;
        }
        /// <summary>
        /// Both action forms remove seeds from storage, oldest first. A discard stops there, while
        /// a withdraw adds the seeds as dry stock at a destination.
        /// </summary>
        static string WithdrawOrDiscardStored(JObject bank, JObject action, string type, ICollection<string> knownSpecies, long now, long halfLife)
        {
            string species = Text(action["species"]); if (species == null || !knownSpecies.Contains(species)) return "unknown-species"; long quantity; if (!Positive(action["quantity"], out quantity)) return "invalid-seed-quantity"; if (StorageCount(bank, species) < quantity) return "insufficient-seeds";
            JObject target = null; if (type == "seed.withdraw") target = Record(bank, species);
            // With no carried stock for the species, the destination is a new carried stock when
            // toCarried is a JSON true. Otherwise it is the empty pouch slot named by slotId, and
            // a slot holding any fresh or dry seeds is refused.
            if (type == "seed.withdraw" && target == null)
            {
                if (action["toCarried"] is JValue flag && flag.Type == JTokenType.Boolean && (bool)flag) { target = new JObject { ["species"] = species, ["fresh"] = 0, ["dry"] = 0, ["giftedDry"] = 0 }; List(bank, "carried").Add(target); }
                else { if (action["slotId"] == null) return "pouch-slot-required"; JObject slot = Slot(bank, action["slotId"]); if (slot == null) return "invalid-pouch-slot"; if (SiteRules.Fresh(slot, now, halfLife) + Long(slot["dry"]) != 0) return "pouch-slot-occupied"; target = slot; }
            }
            if (target != null && SiteRules.Fresh(target, now, halfLife) + Long(target["dry"]) + quantity > MaxSeedUnits) return "seed-storage-full";
            // Setting species claims a pouch slot for the withdrawn species before the dry seeds
            // and their gifted share are added.
            long gifted = TakeStorage(bank, species, quantity); if (target == null) return null; target["species"] = species; AddDry(target, quantity, gifted); return null;
        }
        /// <summary>
        /// Discards fresh and dry seeds from the carried stock whose species matches the action;
        /// either count may be 0 but not both. Fresh seeds come from legacyFresh first and then
        /// from the stock, while dry seeds come only from the stock.
        /// </summary>
        static string DiscardCarried(JObject bank, JObject action, long now, long halfLife)
        {
            var carried = bank["carried"] as JArray; JObject stock = carried?.OfType<JObject>().FirstOrDefault(s => Same(s["species"], action["species"])); long fresh, dry;
            if (!Count(action["fresh"], out fresh) || !Count(action["dry"], out dry) || fresh + dry == 0) return "invalid-seed-quantity";
            string species = Text(action["species"]); JObject legacy = species == null ? null : bank["legacyFresh"] as JObject; long legacyFresh = legacy == null ? 0 : Long(legacy[species]);
            if ((stock == null ? 0 : SiteRules.Fresh(stock, now, halfLife)) + legacyFresh < fresh || Long(stock?["dry"]) < dry) return "insufficient-seeds";
            // Example: legacyFresh 3 and a discard of 5 fresh takes 3 from legacy, then gives
            // AddFresh 3 - 5 = -2 for the stock. With no stock, the check above means legacy
            // covered all the fresh seeds and dry was 0.
            long take = System.Math.Min(legacyFresh, fresh); if (take > 0) legacy[species] = legacyFresh - take; if (stock == null) return null;
            // Dry seeds leave non-gifted first, as in TakeDry.
            long gifted = System.Math.Max(0, dry - (Long(stock["dry"]) - Long(stock["giftedDry"]))); SiteRules.AddFresh(stock, take - fresh, now, halfLife); stock["dry"] = Long(stock["dry"]) - dry; stock["giftedDry"] = Long(stock["giftedDry"]) - gifted; return null;
        }
        /// <summary>
        /// Discards from one pouch slot, which must still hold the species the action names. Unlike
        /// a carried discard, legacy fresh seeds are not used.
        /// </summary>
        static string DiscardPouch(JObject bank, JObject action, long now, long halfLife)
        {
            JObject slot = Slot(bank, action["slotId"]); if (slot == null) return "invalid-pouch-slot"; if (!Same(slot["species"], action["species"])) return "pouch-species-changed"; long fresh, dry;
            if (!Count(action["fresh"], out fresh) || !Count(action["dry"], out dry) || fresh + dry == 0) return "invalid-seed-quantity"; if (SiteRules.Fresh(slot, now, halfLife) < fresh || Long(slot["dry"]) < dry) return "insufficient-seeds";
            long gifted = System.Math.Max(0, dry - (Long(slot["dry"]) - Long(slot["giftedDry"]))); SiteRules.AddFresh(slot, -fresh, now, halfLife); slot["dry"] = Long(slot["dry"]) - dry; slot["giftedDry"] = Long(slot["giftedDry"]) - gifted; return null;
        }
        /// <summary>
        /// Removes fresh seeds from the legacy count first, then takes the rest from the first
        /// carried stock of the species through a negative AddFresh. Callers check Fresh
        /// beforehand. First throws if some remainder is left and no carried stock has that
        /// species.
        /// </summary>
        static void TakeFresh(JObject bank, string species, long quantity, long now, long halfLife)
        {
            long legacy = System.Math.Min(quantity, Long(bank["legacyFresh"]?[species]));
            if (legacy > 0) { bank["legacyFresh"][species] = Long(bank["legacyFresh"][species]) - legacy; quantity -= legacy; }
            if (quantity != 0) SiteRules.AddFresh(SiteRules.CarriedStocks(bank).First(s => (string)s["species"] == species), -quantity, now, halfLife);
        }
    }
}
