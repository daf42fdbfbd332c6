/*
 * Checks a wildlife criteria file and then grades map areas against it. Read walks every creature
 * and event and throws a FormatException at the first bad field, so the evaluators can cast fields
 * without further checks. Level gives a creature a level from its range and its stay and arrive
 * condition lists. EventState then uses those levels, through a callback, together with its own
 * conditions. Holds evaluates every condition over a list of area hexes, and an optional Memo
 * shared through the Context caches plant stages, statuses, plant lists and results. EnclosedHexes
 * builds triangles from cell adjacency and floods them from the open edge to find fenced-in hexes,
 * and NextStageAt and NextChangeAt give the next growth moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

// A criterion says what conditions a creature's area must hold: native plant share,
// invasive share, plants of given species at a stage, trees of given height, share of
// open ground, fencing, water. This evaluator reads the criteria file, refuses unknown
// condition types, and gives each creature one of three levels (absent, stay, arrive)
// and each event one of three states.
//
// Plant state here is anchors: each plant's stage is evaluated at the context's time.
namespace Torlavex.Play
{
    /// <summary>
    /// Holds no state of its own: everything an evaluation reads comes from its arguments, the
    /// Context and the Context's Memo.
    /// </summary>
    public static class WildlifeCriteria
    {
        /// <summary>
        /// Read refuses any file whose format is above this, and condition-type errors quote it.
        /// </summary>
        public const int Format = 1;

        /// <summary>
        /// The keys are the only condition types accepted, and each listed field must be a whole
        /// number of 0 or more. Other fields such as group, species, enhanced and status are not
        /// listed here and are read only where HoldsNow uses them.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string[]> ConditionFields =
            new Dictionary<string, string[]>
            {
                ["nativeShare"] = new[] { "minPerMille", "minStage" },
                ["invasiveShare"] = new[] { "maxPerMille" },
                ["plants"] = new[] { "minStage", "minCount" },
                ["trees"] = new[] { "minHeightCm", "minStage", "minCount" },
                ["openShare"] = new[] { "minPerMille", "maxTreeStage" },
                ["fenced"] = new[] { "minPerMille" },
                ["water"] = new[] { "withinM" },
            };

        /// <summary>
        /// The levels are ordered, so an event's minLevel is met by that level or any higher one.
        /// </summary>
        public const int Absent = 0;
        public const int Stay = 1;
        public const int Arrive = 2;

        /// <summary>
        /// The values EventState returns.
        /// </summary>
        public const int EventNone = 0;
        public const int EventHint = 1;
        public const int EventReady = 2;

        // The resolution of a site's own hexes; shares are floored by how many of them
        // an area holds.
        public const int SiteHexResolution = 13;

        // Checks a criteria file and returns it; refuses a format newer than this build reads.
        public static JObject Read(JObject data, string file = "wildlife-criteria.json")
        {
            // With null data the format is null too, so the caller gets the "no format number"
            // error rather than a null reference.
            var format = data?["format"];
            if (format == null || !IsWhole(format) || (long)format < 1) throw new FormatException(file + ": no format number");
            // For example, a file of format 2 read by this build of format 1 is refused with a
            // request to update.
            if ((long)format > Format)
                throw new FormatException(file + " has format " + (long)format + "; this build reads format " + Format + ". Update the game.");

            // plantGroups is optional and reaches the checks as null when it is absent or not an
            // object, so every plant condition naming a group then fails.
            if (!(data["creatures"] is JArray creatures)) throw new FormatException(file + ": creatures must be a list");
            foreach (var entry in creatures) CheckCreature(entry as JObject, data["plantGroups"] as JObject, file);
            if (data["events"] != null && !(data["events"] is JArray))
                throw new FormatException(file + ": events must be a list");
            // Built only after every creature passed CheckCreature, so each entry is an object
            // with a string id and a whole resolution and the casts below cannot throw. A repeated
            // id keeps the resolution of its last creature.
            var resolutions = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (JObject creature in creatures)
            {
                if (creature["id"] != null && creature["id"].Type == JTokenType.String)
                    resolutions[(string)creature["id"]] = (long)creature["area"]["resolution"];
            }
            // A missing events list counts as empty.
            foreach (var entry in data["events"] as JArray ?? new JArray())
                CheckEvent(entry as JObject, resolutions, data["plantGroups"] as JObject, file);
            return data;
        }

        /// <summary>
        /// Integer tokens are always whole, while Float tokens count only without a fraction and
        /// below that bound. Strings never count, so "3" is refused: 10.0 passes and 10.5 fails.
        /// </summary>
        static bool IsWhole(JToken value)
        {
            if (value.Type == JTokenType.Integer) return true;
            if (value.Type == JTokenType.Float) { var number = (double)value; return Math.Floor(number) == number && System.Math.Abs(number) < 9007199254740992d; }
            return false;
        }

        static void CheckCreature(JObject entry, JObject groups, string file)
        {
            // Always throws, naming the creature by its id when that is a string.
            void Fail(string why) => throw new FormatException(file + ": creature " + (entry != null && entry["id"]?.Type == JTokenType.String ? (string)entry["id"] : "(no id)") + ": " + why);
            if (entry == null || entry["id"]?.Type != JTokenType.String) Fail("id must be a string");
            var resolution = entry?["area"]?["resolution"];
            // Only 9 to 12 pass, for example 12 or 12.0, while 13 fails. Because Fail throws,
            // entry is non-null on the lines after.
            if (resolution == null || !IsWhole(resolution) || (long)resolution < 9 || (long)resolution > 12) Fail("area.resolution must be one of 9, 10, 11, 12");
            var range = entry["range"]?["elevationM"];
            if (range != null && (!(range is JArray pair) || pair.Count != 2 || !pair.All(IsWhole)))
                Fail("range.elevationM must be [low, high] in whole metres");
            foreach (var part in new[] { "stay", "arrive" })
            {
                if (entry[part] == null) continue;
                // The return is there only for the compiler, which cannot see that Fail throws, so
                // conds is known to be assigned before the loop.
                if (!(entry[part] is JArray conds)) { Fail(part + " must be a list"); return; }
                foreach (var condition in conds) CheckConditionFields(condition as JObject, part, groups, Fail);
            }
        }

        /// <summary>
        /// The caller passes fail so that messages name the creature or event the condition belongs
        /// to.
        /// </summary>
        static void CheckConditionFields(JObject condition, string part, JObject groups, Action<string> fail)
        {
            var type = condition?["type"]?.Type == JTokenType.String ? (string)condition["type"] : null;
            // A missing or non-string type interpolates as empty quotes in the message.
            if (type == null || !ConditionFields.TryGetValue(type, out var fields))
            { fail($"{part}: condition type \"{type}\" is not evaluated in format {Format}"); return; }
            foreach (var field in fields)
            {
                var count = condition[field];
                // Zero is allowed, while a missing, negative or fractional value such as minCount
                // 2.5 is refused.
                if (count == null || !IsWhole(count) || (long)count < 0) fail($"{part} {type}: {field} must be a whole number of 0 or more");
            }
            if (type != "plants") return;
            // "group" and "species" say which plants a plant condition counts: a group
            // must name one of the file's plant groups, otherwise a species list is needed.
            var group = condition["group"];
            // A present group must be a string that keys the file's plantGroups. Without a group,
            // species must be an array, whose items are not checked.
            if (group != null
                ? group.Type != JTokenType.String || !((groups?[(string)group] as JObject)?["species"] is JArray)
                : !(condition["species"] is JArray))
                fail($"{part} plants: needs the name of a plant group of the file, or a species list");
            // enhanced is optional but, when present, must be a JSON boolean, not a string.
            var enhanced = condition["enhanced"];
            if (enhanced != null && enhanced.Type != JTokenType.Boolean)
                fail($"{part} plants: enhanced must be true or false");
        }

        // An event names its area at one of the resolutions; the creatures its needs name
        // must not use areas finer than the event's own.
        static void CheckEvent(JObject entry, IReadOnlyDictionary<string, long> resolutions, JObject groups, string file)
        {
            // Same as the creature Fail: always throws, naming the event.
            void Fail(string why) => throw new FormatException($"{file}: event {(entry != null && entry["id"]?.Type == JTokenType.String ? (string)entry["id"] : "(no id)")}: {why}");
            if (entry == null || entry["id"]?.Type != JTokenType.String) Fail("id must be a string");
            var resolution = entry?["area"]?["resolution"];
            if (resolution == null || !IsWhole(resolution) || (long)resolution < 9 || (long)resolution > 12) Fail("area.resolution must be one of 9, 10, 11, 12");
            // Read again only after the check above passed, so this cast holds.
            var own = (long)entry["area"]["resolution"];
            // Checks one needs object: optional creatures and conditions lists, with each creature
            // resolved against the ids gathered in Read.
            void Needs(JToken token, string part)
            {
                if (!(token is JObject needs)) { Fail(part + " must be an object"); return; }
                if (needs["creatures"] != null && !(needs["creatures"] is JArray)) Fail(part + ".creatures must be a list");
                if (needs["conditions"] != null && !(needs["conditions"] is JArray)) Fail(part + ".conditions must be a list");
                foreach (var creature in needs["creatures"] as JArray ?? new JArray())
                {
                    var id = creature is JObject c && c["id"]?.Type == JTokenType.String ? (string)creature["id"] : null;
                    // The return again only satisfies flow analysis, so area is assigned below.
                    if (id == null || !resolutions.TryGetValue(id, out var area)) { Fail($"{part}: unknown creature \"{id}\""); return; }
                    var level = creature["minLevel"];
                    // 0, 1 and 2 match Absent, Stay and Arrive.
                    if (level == null || !IsWhole(level) || (long)level < 0 || (long)level > 2) Fail($"{part}: minLevel of {id} must be 0, 1 or 2");
                    // A higher resolution is finer: a creature at 12 inside an event at 10 is
                    // refused, while a creature at 9 with an event at 10 passes.
                    if (area > own) Fail($"{part}: {id} uses areas of resolution {area}, finer than the event's {own}");
                }
                foreach (var condition in needs["conditions"] as JArray ?? new JArray())
                    CheckConditionFields(condition as JObject, part + ".conditions", groups, Fail);
            }
            Needs(entry["needs"], "needs");
            // hint is optional, but once present it must carry a needs object: a hint without
            // needs fails as "hint.needs must be an object".
            if (entry["hint"] != null) Needs((entry["hint"] as JObject)?["needs"], "hint.needs");
        }

        // The parent of a hex index at a coarser resolution, as a hex index.
        public static string AreaOf(string index, int resolution)
        {
            // Parsing in base 16 accepts either letter case and throws on non-hex text or more
            // than 16 digits.
            var bits = Convert.ToUInt64(index, 16);
            // The resolution sits in the 4 bits starting at bit 52.
            var own = (int)(bits >> 52 & 15ul);
            if (resolution < 0 || resolution > own)
                throw new ArgumentException($"wildlife criteria: no parent at resolution {resolution} for hex {index} (resolution {own})");
            // The mask clears those 4 bits before the new resolution is ORed in (& binds tighter
            // than |).
            var parent = bits & 0xFF0FFFFFFFFFFFFFul | (ulong)resolution << 52;
            // The digit for resolution r takes 3 bits at (15 − r) × 3. Every digit finer than the
            // target is set to 7, and the coarser digits are kept. For a parent at 14 of a
            // resolution-15 index, only bits 0–2 become 7.
            for (var finer = resolution + 1; finer <= 15; finer++) parent |= 7ul << (15 - finer) * 3;
            // Output is lower-case hex, so indexes that differ only in case land in the same area
            // key.
            return parent.ToString("x");
        }

        // Groups hex indexes by their area at the given resolution.
        public static Dictionary<string, List<string>> SiteAreas(IEnumerable<string> indexes, int resolution)
        {
            // Members keep input order, and an index given twice is listed twice.
            var areas = new Dictionary<string, List<string>>();
            foreach (var index in indexes)
            {
                var area = AreaOf(index, resolution);
                if (!areas.TryGetValue(area, out var members)) areas[area] = members = new List<string>();
                members.Add(index);
            }
            return areas;
        }

        // A quarter of the site hexes an area of this resolution holds: a share is never
        // taken over fewer hexes than that.
        public static long ShareFloor(int resolution)
        {
            // Multiplies by 7 for each resolution step down to 13. Resolution 12 gives 7/4 = 1, 11
            // gives 49/4 = 12, and 9 gives 2401/4 = 600. At 13 or finer it gives 1/4 = 0.
            long hexes = 1;
            for (var r = resolution; r < SiteHexResolution; r++) hexes *= 7;
            return hexes / 4;
        }

        /// <summary>
        /// Divides by the larger of the hex count and ShareFloor, and by at least 1 so a floor of 0
        /// with no hexes cannot divide by zero. Integer division floors. Three hits in 10 hexes
        /// give 300 at resolution 12 but 3000/12 = 250 at 11.
        /// </summary>
        public static long PerMille(long count, long hexes, int resolution) =>
            1000L * count / Math.Max(Math.Max(hexes, ShareFloor(resolution)), 1L);

        /// <summary>
        /// Index is what Context.Enclosed is asked about, and State is the token the hex's plants
        /// are read from.
        /// </summary>
        public readonly struct AreaHex
        {
            public readonly string Index;
            public readonly JToken State;
            public AreaHex(string index, JToken state) { Index = index; State = state; }
        }

        /// <summary>
        /// One Time and one Region apply to every condition evaluated with a Context.
        /// </summary>
        public sealed class Context
        {
            /// <summary>
            /// May be null: tree forms are then never found, so trees conditions count nothing and
            /// openShare counts every hex as open.
            /// </summary>
            public SpeciesCatalog Catalog;
            // The moment plant stages are evaluated at.
            public long Time;
            // The file's plant groups, for plant conditions that name a group.
            public JObject Groups;
            // The region a plant's native or invasive status is read for.
            public string Region = "hawaii";
            // Whether a plant, by id, counts as enhanced; unset counts none.
            public System.Func<string, bool> Enhanced;
            // Whether a hex, by index, lies inside a fence; unset counts none.
            public System.Func<string, bool> Enclosed;
            // Memoisation shared across calls, or null for none; its owner clears it
            // with Forget.
            public Memo Remember;
        }

        // Caches plant stages by plant, statuses by species, plant lists by hex state and
        // condition results by (condition, hexes, resolution). Plants, hex states and hex
        // lists are keyed by reference. Forget drops all four.
        public sealed class Memo
        {
            /// <summary>
            /// A stage is cached at the Time of its first lookup, so a Context with another Time
            /// must not share this memo until Forget is called.
            /// </summary>
            internal readonly Dictionary<JObject, int> Stages = new Dictionary<JObject, int>(ByReference.Instance);
            internal readonly Dictionary<string, string> Statuses = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Keyed by the state token itself, so a state changed in place keeps its old plant
            /// list until Forget.
            /// </summary>
            internal readonly Dictionary<JToken, List<JObject>> Plants = new Dictionary<JToken, List<JObject>>(ByReference.Instance);
            /// <summary>
            /// A new list holding the same hexes misses the cache, and the same list reused after
            /// its contents change returns the old result.
            /// </summary>
            internal readonly Dictionary<HeldKey, bool> Held = new Dictionary<HeldKey, bool>();

            /// <summary>
            /// The only way entries leave: nothing else expires them.
            /// </summary>
            public void Forget()
            {
                Stages.Clear();
                Statuses.Clear();
                Plants.Clear();
                Held.Clear();
            }

            /// <summary>
            /// hexes is typed object so any list instance can be compared by identity alone.
            /// </summary>
            internal readonly struct HeldKey : IEquatable<HeldKey>
            {
                readonly JObject condition;
                readonly object hexes;
                readonly int resolution;
                public HeldKey(JObject condition, object hexes, int resolution) { this.condition = condition; this.hexes = hexes; this.resolution = resolution; }
                public bool Equals(HeldKey o) => ReferenceEquals(condition, o.condition) && ReferenceEquals(hexes, o.hexes) && resolution == o.resolution;
                public override bool Equals(object o) => o is HeldKey other && Equals(other);
                /// <summary>
                /// Mixes the identity hashes of condition and list with the resolution, matching
                /// Equals, which ignores content.
                /// </summary>
                public override int GetHashCode() => RuntimeHelpers.GetHashCode(condition) * 31 + RuntimeHelpers.GetHashCode(hexes) * 7 + resolution;
            }

            /// <summary>
            /// Compares tokens by identity, so two plant objects with equal content still get
            /// separate cache entries.
            /// </summary>
            sealed class ByReference : IEqualityComparer<JObject>, IEqualityComparer<JToken>
            {
                public static readonly ByReference Instance = new ByReference();
                public bool Equals(JObject a, JObject b) => ReferenceEquals(a, b);
                public int GetHashCode(JObject o) => RuntimeHelpers.GetHashCode(o);
                public bool Equals(JToken a, JToken b) => ReferenceEquals(a, b);
                public int GetHashCode(JToken o) => RuntimeHelpers.GetHashCode(o);
            }
        }

        /// <summary>
        /// Palms count as trees for both trees and openShare.
        /// </summary>
        static bool IsTreeForm(SpeciesCatalog.Entry entry) => entry?.form == "tree" || entry?.form == "palm";

        /// <summary>
        /// A null state is never cached, because a null dictionary key throws. It goes through the
        /// uncached path instead.
        /// </summary>
        static IReadOnlyList<JObject> PlantsOf(JToken state, Context context)
        {
            var memo = context.Remember;
            if (memo == null || state == null) return PlantsOf(state).ToList();
            if (memo.Plants.TryGetValue(state, out var cached)) return cached;
            return memo.Plants[state] = PlantsOf(state).ToList();
        }

        /// <summary>
        /// Lazily yields the plant of each entry that SiteRules.Entries gives for the state,
        /// discarding the entry's key.
        /// </summary>
        static IEnumerable<JObject> PlantsOf(JToken state)
        {
            foreach (var (_, plant) in SiteRules.Entries(state))
                yield return plant;
        }

        /// <summary>
        /// Statuses are cached per species string, not per plant, so every plant of one species
        /// shares one lookup for the Context's Region.
        /// </summary>
        static string StatusOf(JObject plant, Context context)
        {
            var species = (string)plant["species"];
            var memo = context.Remember;
            if (memo == null) return SoilValue.StatusOf(context.Catalog, species, context.Region);
            if (species == null) return SoilValue.StatusOf(context.Catalog, species, context.Region); // null-key dictionaries throw
            return memo.Statuses.TryGetValue(species, out var cached)
                ? cached
                : memo.Statuses[species] = SoilValue.StatusOf(context.Catalog, species, context.Region);
        }

        /// <summary>
        /// Without a memo, every call evaluates the plant's anchor at context.Time again.
        /// </summary>
        static int StageOf(JObject plant, Context context)
        {
            var memo = context.Remember;
            if (memo == null) return SoilValue.StageAt(plant, context.Time);
            return memo.Stages.TryGetValue(plant, out var cached) ? cached : memo.Stages[plant] = SoilValue.StageAt(plant, context.Time);
        }

        /// <summary>
        /// Never touches a memo, so it always evaluates at the time passed in.
        /// </summary>
        public static int StageAt(JObject plant, long time) => SoilValue.StageAt(plant, time);

        /// <summary>
        /// Fills the stage and status caches for every plant of one hex ahead of use, and does
        /// nothing without a memo or a state.
        /// </summary>
        public static void Remember(AreaHex hex, Context context)
        {
            if (context.Remember == null || hex.State == null) return;
            foreach (var plant in PlantsOf(hex.State, context)) { StageOf(plant, context); StatusOf(plant, context); }
        }

        // A plant condition counts plants by "group", the name of a plant group whose
        // species list it reads from the file's groups, or else by "species", an explicit list.
        static IList<string> PlantSpecies(JObject condition, JObject groups)
        {
            // When a condition has both, group wins over species.
            if (condition["group"] is JToken named && named.Type == JTokenType.String)
            {
                if (groups?[(string)named] is not JObject group)
                    throw new FormatException($"wildlife criteria: unknown plant group \"{(string)named}\"");
                return ((JArray)group["species"]).Select(s => (string)s).ToList();
            }
            // With neither group nor species, the list is empty, so a plants condition needing one
            // or more plants fails.
            return ((condition["species"] as JArray)?.Select(s => (string)s).ToList()) ?? new List<string>();
        }
        /// <summary>
        /// Checks the memo first and stores a result computed by HoldsNow, so repeated checks of
        /// one condition over one hex list run once until Forget.
        /// </summary>
        public static bool Holds(JObject condition, IReadOnlyList<AreaHex> hexes, int resolution, Context context)
        {
            var memo = context.Remember;
            if (memo == null) return HoldsNow(condition, hexes, resolution, context);
            var key = new Memo.HeldKey(condition, hexes, resolution);
            return memo.Held.TryGetValue(key, out var cached) ? cached : memo.Held[key] = HoldsNow(condition, hexes, resolution, context);
        }

        /// <summary>
        /// Condition fields are cast without checks, so conditions are expected to have passed
        /// Read.
        /// </summary>
        static bool HoldsNow(JObject condition, IReadOnlyList<AreaHex> hexes, int resolution, Context context)
        {
            var type = (string)condition["type"];
            // Counts hexes holding at least one matching plant, not plants: five native plants in
            // one hex count once.
            long SumBool(Func<JObject, bool> hit)
            {
                long share = 0;
                foreach (var hex in hexes) if (PlantsOf(hex.State, context).Any(hit)) share++;
                return share;
            }
            switch (type)
            {
                case "nativeShare":
                {
                    var minStage = (long)condition["minStage"];
                    long native = SumBool(p => StatusOf(p, context) == "native" && StageOf(p, context) >= minStage);
                    // With 40 hexes at resolution 12 and 10 of them holding a native plant at or
                    // above minStage, the share is 250, which meets a minPerMille of 250.
                    return PerMille(native, hexes.Count, resolution) >= (long)condition["minPerMille"];
                }
                case "invasiveShare":
                    // An invasive plant counts at any stage.
                    return PerMille(SumBool(p => StatusOf(p, context) == "invasive"), hexes.Count, resolution) <= (long)condition["maxPerMille"];
                case "plants":
                {
                    var species = PlantSpecies(condition, context.Groups);
                    var minStage = (long)condition["minStage"];
                    var count = (long)condition["minCount"];
                    // "enhanced" narrows the count to plants the context's Enhanced test accepts.
                    var enhanced = (bool?)condition["enhanced"] == true;
                    long found = 0;
                    // A minCount of 0 holds without scanning any hex.
                    if (count <= 0) return true;
                    // Counts plants across all hexes and stops at the first plant that reaches
                    // minCount. When enhanced is required and Enhanced is unset, no plant counts.
                    foreach (var hex in hexes)
                        foreach (var plant in PlantsOf(hex.State, context))
                            if (species.Contains((string)plant["species"]) && StageOf(plant, context) >= minStage
                                && (!enhanced || (context.Enhanced?.Invoke((string)plant["id"]) ?? false))
                                && ++found >= count) return true;
                    return false;
                }
                case "trees":
                {
                    var minStage = (long)condition["minStage"];
                    // Only a status of "native" narrows the count, and any other value or none
                    // counts every tree.
                    var native = (string)condition["status"] == "native";
                    var minHeight = (long)condition["minHeightCm"];
                    bool Tree(JObject p)
                    {
                        var entry = context.Catalog?.Get((string)p["species"]);
                        return IsTreeForm(entry) && StageOf(p, context) >= minStage
                            && (!native || StatusOf(p, context) == "native")
                            && Materials.WoodHeightCm(p, entry) >= minHeight;
                    }
                    // Counts tree plants, not hexes, so several trees in one hex all count.
                    long count = 0; foreach (var hex in hexes) foreach (var plant in PlantsOf(hex.State, context)) if (Tree(plant)) count++;
                    return count >= (long)condition["minCount"];
                }
                case "openShare":
                {
                    var maxTreeStage = (long)condition["maxTreeStage"];
                    // Hexes with a tree above maxTreeStage are closed. With 20 hexes at resolution
                    // 12, 5 of them closed, the share is 15000/20 = 750.
                    return PerMille(hexes.Count - SumBool(p => IsTreeForm(context.Catalog?.Get((string)p["species"])) && StageOf(p, context) > maxTreeStage), hexes.Count, resolution) >= (long)condition["minPerMille"];
                }
                case "fenced":
                {
                    long share = 0;
                    // An unset Enclosed counts no hex as fenced, so any minPerMille above 0 fails.
                    foreach (var hex in hexes) if (context.Enclosed?.Invoke(hex.Index) ?? false) share++;
                    return PerMille(share, hexes.Count, resolution) >= (long)condition["minPerMille"];
                }
                case "water":
                    return false;
                default:
                    // Types are already refused in Read, so this is reached only for a condition
                    // that did not pass through it.
                    throw new FormatException($"wildlife criteria: condition type \"{type}\" is not evaluated in format {Format}");
            }
        }

        // Where an area lies, for a creature's range: region, island and elevation.
        public struct Site { public string RegionId; public string Island; public long? ElevationM; }

        /// <summary>
        /// Checks that do not apply pass: an unknown island or elevation, or a missing list, never
        /// excludes a site.
        /// </summary>
        public static bool InRange(JToken range, Site site)
        {
            // A site without a region is read as "hawaii", the same default as Context.Region.
            var region = site.RegionId ?? "hawaii";
            if (range?["regions"] is JArray regions && !regions.Any(r => (string)r == region)) return false;
            if (range?["islands"] is JArray islands && site.Island != null && !islands.Any(i => (string)i == site.Island)) return false;
            // Elevation is checked only when both bounds are whole numbers. Bounds [100, 800]
            // with an elevation of 900 give false, and the bounds are inclusive.
            if (range?["elevationM"] is JArray pair && pair.Count == 2 && site.ElevationM is long elevation
                && IsWhole(pair[0]) && IsWhole(pair[1])
                && (elevation < (long)pair[0] || elevation > (long)pair[1])) return false;
            return true;
        }

        /// <summary>
        /// Stay conditions are tested before arrive ones. All stay conditions must hold for any
        /// presence, and arrive adds to them. Empty or missing lists both hold, so a creature with
        /// neither arrives.
        /// </summary>
        public static int Level(JObject entry, IReadOnlyList<AreaHex> hexes, Context context, Site site)
        {
            if (!InRange(entry["range"], site)) return WildlifeCriteria.Absent;
            var resolution = (int)entry["area"]["resolution"];
            // One failing stay condition gives Absent even when every arrive condition holds.
            if (entry["stay"] is JArray stay) foreach (JObject condition in stay) if (!Holds(condition, hexes, resolution, context)) return WildlifeCriteria.Absent;
            if (entry["arrive"] is JArray arrive) foreach (JObject condition in arrive) if (!Holds(condition, hexes, resolution, context)) return WildlifeCriteria.Stay;
            return WildlifeCriteria.Arrive;
        }

        /// <summary>
        /// Null needs, or needs without creatures and conditions, hold trivially.
        /// </summary>
        public static bool NeedsHold(JToken needs, IReadOnlyList<AreaHex> hexes, int resolution, Context context, Func<string, int> creatureLevel)
        {
            // creatureLevel supplies each creature's current level, typically from Level. A
            // creature at Stay meets minLevel 1 but not 2.
            foreach (JObject creature in needs?["creatures"] as JArray ?? new JArray())
                if (creatureLevel((string)creature["id"]) < (long)creature["minLevel"]) return false;
            foreach (JObject condition in needs?["conditions"] as JArray ?? new JArray())
                if (!Holds(condition, hexes, resolution, context)) return false;
            return true;
        }

        // 0 none, 1 a telltale hint holds, 2 the placement holds.
        public static int EventState(JObject entry, IReadOnlyList<AreaHex> hexes, Context context, Func<string, int> creatureLevel)
        {
            // An event is graded at its own area resolution, even though its creatures may use
            // coarser areas.
            var resolution = (int)entry["area"]["resolution"];
            // The full needs are tested first, so a ready event reports 2 even when its hint would
            // also hold.
            if (NeedsHold(entry["needs"], hexes, resolution, context, creatureLevel)) return EventReady;
            if ((entry["hint"] as JObject)?["needs"] is JToken hint && NeedsHold(hint, hexes, resolution, context, creatureLevel)) return EventHint;
            return EventNone;
        }

        // The hexes of every triangle that no chain of unfenced sides joins to the lattice's
        // open edge.
        public static HashSet<string> EnclosedHexes(IReadOnlyList<(string Index, IReadOnlyList<string> Neighbours)> cells, IEnumerable<string> segments) =>
            EnclosedHexes(LatticeOf(cells), segments);

        // A built lattice for EnclosedHexes: the triangles of mutually neighbouring cells and
        // the sides they share. It depends on the cells only, so it can be built once and reused.
        public sealed class Lattice
        {
            /// <summary>
            /// Cell index by slot, used to turn enclosed triangle corners back into names.
            /// </summary>
            internal string[] Index;
            /// <summary>
            /// Slot by cell index, used to resolve the names in fence segments.
            /// </summary>
            internal Dictionary<string, int> Slot;
            internal int[] Corners;                 // flat triple list, TriangleCount × 3
            internal int[] Sides;                   // flat triple list of side ids, parallel to Corners
            internal int[] SideStart, SideTriangles; // CSR, indexed by side id
            internal Dictionary<long, int> SideOf;  // pairwise key of two adjacent cell slots → side id
            /// <summary>
            /// Triangles are packed three per entry into Corners and Sides, so triangle t occupies
            /// entries 3t to 3t + 2 in both.
            /// </summary>
            public int TriangleCount => Corners.Length / 3;
            // Cell slots stay below MaxLatticeHexes, so a side key packs two of them into
            // 40 bits of one long.
        }

        /// <summary>
        /// Slots 3 and 5 give the key 3 × 1048576 + 5 = 3145733.
        /// </summary>
        public const int MaxLatticeHexes = 1 << 20;

        // Every three cells that neighbour each other pairwise form a triangle, and each
        // pair of them a side; a side that only one triangle holds lies on the lattice's edge.
        public static Lattice LatticeOf(IReadOnlyList<(string Index, IReadOnlyList<string> Neighbours)> cells)
        {
            // Refused early because a slot of 2^20 or more would collide inside SideKey.
            if (cells.Count > MaxLatticeHexes) throw new ArgumentException($"EnclosedHexes: {cells.Count} hexes, more than the side key holds ({MaxLatticeHexes})");
            var slot = new Dictionary<string, int>(cells.Count, StringComparer.Ordinal);
            var index = new string[cells.Count];
            // A repeated index keeps the last slot under its name, and the earlier slot can no
            // longer be named.
            for (var i = 0; i < cells.Count; i++) { slot[cells[i].Index] = i; index[i] = cells[i].Index; }
            var adjacent = new int[cells.Count][];
            var scratch = new List<int>(8);
            for (var i = 0; i < cells.Count; i++)
            {
                scratch.Clear();
                // Neighbours not among the cells, nulls and repeats are dropped.
                if (cells[i].Neighbours != null) foreach (var name in cells[i].Neighbours)
                    if (name != null && slot.TryGetValue(name, out var s) && !scratch.Contains(s)) scratch.Add(s);
                adjacent[i] = scratch.ToArray();
            }
            var corners = new List<int>();
            var sideOf = new Dictionary<long, int>();
            var sideCount = new List<int>();
            int Side(int a, int b)
            {
                var key = SideKey(a, b);
                if (!sideOf.TryGetValue(key, out var id)) { id = sideCount.Count; sideOf[key] = id; sideCount.Add(0); }
                sideCount[id]++;
                return id;
            }
            var sideList = new List<int>();
            for (var i = 0; i < cells.Count; i++)
                foreach (var j in adjacent[i])
                {
                    // Requiring i < j < k yields each triangle once.
                    if (j <= i) continue;
                    foreach (var k in adjacent[j])
                    {
                        // The triangle forms only if i lists j and k, and j lists k, so a
                        // neighbour listed on one side only may leave a triangle out.
                        if (k <= j || Array.IndexOf(adjacent[i], k) < 0) continue;
                        corners.Add(i); corners.Add(j); corners.Add(k);
                        // Side ids are handed out in first-seen order, and each triangle that
                        // holds a side adds one to its count.
                        sideList.Add(Side(i, j)); sideList.Add(Side(j, k)); sideList.Add(Side(i, k));
                    }
                }
            var starts = new int[sideCount.Count + 1];
            // Prefix sums of the side counts: counts [1, 2] give starts [0, 1, 3].
            for (var s = 0; s < sideCount.Count; s++) starts[s + 1] = starts[s] + sideCount[s];
            var cursor = (int[])starts.Clone();
            var cornerSides = new int[sideList.Count];
            // Each side fills its own range of SideTriangles in triangle order, and k / 3 turns a
            // position in sideList into its triangle.
            for (var k = 0; k < sideList.Count; k++) cornerSides[cursor[sideList[k]]++] = k / 3;
            return new Lattice { Index = index, Slot = slot, Corners = corners.ToArray(), Sides = sideList.ToArray(), SideStart = starts, SideTriangles = cornerSides, SideOf = sideOf };
        }

        // Segments name fenced sides as "a|b", two cell indexes; unknown ones are skipped.
        public static HashSet<string> EnclosedHexes(Lattice lattice, IEnumerable<string> segments)
        {
            // SideStart holds one more entry than there are sides.
            var sides = lattice.SideStart.Length - 1;
            var blocked = new bool[sides];
            foreach (var segment in segments ?? Enumerable.Empty<string>())
            {
                var cells = (segment ?? "").Split('|');
                // Segments with fewer than two parts, unknown cells or cells without a shared side
                // are skipped. Parts after the second are ignored, and a|b equals b|a because
                // SideKey orders the slots.
                if (cells.Length >= 2 && lattice.Slot.TryGetValue(cells[0], out var a) && lattice.Slot.TryGetValue(cells[1], out var b)
                    && lattice.SideOf.TryGetValue(SideKey(a, b), out var side)) blocked[side] = true;
            }
            var reached = new bool[lattice.TriangleCount];
            var stack = new Stack<int>();
            // Seeds are the unblocked edge sides, those held by exactly one triangle. A fenced
            // edge side lets nothing in.
            for (var side = 0; side < sides; side++)
            {
                if (blocked[side] || lattice.SideStart[side + 1] - lattice.SideStart[side] != 1) continue;
                var t = lattice.SideTriangles[lattice.SideStart[side]];
                if (reached[t]) continue;
                reached[t] = true; stack.Push(t);
            }
            // Depth-first flood: from each reached triangle it crosses every unblocked side into
            // all triangles sharing it.
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                for (var k = 3 * t; k < 3 * t + 3; k++)
                {
                    var side = lattice.Sides[k];
                    if (blocked[side]) continue;
                    for (var s = lattice.SideStart[side]; s < lattice.SideStart[side + 1]; s++)
                    {
                        var u = lattice.SideTriangles[s];
                        if (!reached[u]) { reached[u] = true; stack.Push(u); }
                    }
                }
            }
            var enclosed = new HashSet<string>(StringComparer.Ordinal);
            // A hex is enclosed once any unreached triangle has it as a corner, even when other
            // triangles around it were reached.
            for (var t = 0; t < reached.Length; t++)
                if (!reached[t]) for (var k = 3 * t; k < 3 * t + 3; k++) enclosed.Add(lattice.Index[lattice.Corners[k]]);
            return enclosed;
        }

        /// <summary>
        /// Ordering the slots makes the key the same for (a, b) and (b, a).
        /// </summary>
        static long SideKey(int a, int b) => a < b ? a * (long)MaxLatticeHexes + b : b * (long)MaxLatticeHexes + a;

        // The next moment a plant grows into another stage; null for one without an anchor,
        // one holding fields, one not growing, and one at its age cap or the highest stage.
        public static long? NextStageAt(JObject plant, long time)
        {
            // Every exit below returns null when no later stage is found.
            if (!Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(plant, out var anchor)
                || SoilValue.HoldsFields(plant)) return null;
            // Written as a negated comparison, so any rate that is not positive stops here.
            if (!(anchor.Rate > 0)) return null;
            var state = Torlavex.Net.WorldAnchors.Evaluate(anchor, time);
            var lapsed = Torlavex.Net.WorldAnchors.StepsSince(anchor.T, time);
            var stage = state.Growth ?? (double?)plant["growth"] ?? 1d;
            bool GrownAt(long at) => (Torlavex.Net.WorldAnchors.Evaluate(anchor, anchor.T + at * 1000L).Growth ?? 1d) > stage;
            // Stage 5 or above has no next stage, and an age cap below stage × 65 stops growth
            // short of it.
            if (stage >= 5 || anchor.AgeCap < stage * 65) return null;
            var age = state.GrowthAge ?? (stage - 1) * 65d;
            // The estimate takes the growth age still needed to pass stage × 65, divided by Rate
            // steps, and is never earlier than the step after now. For stage 2, age 100 and rate
            // 5, that is ceil(30 / 5) = 6 steps after lapsed.
            var at = Math.Max(lapsed + 1, lapsed + (long)Math.Ceiling((stage * 65 - age) / anchor.Rate));
            // Step back while the step before has already grown, then forward until one has.
            while (at > lapsed + 1 && GrownAt(at - 1)) at--;
            while (!GrownAt(at)) at++;
            // at is the first step after lapsed, counted from anchor.T, at which the evaluated
            // growth exceeds the current stage.
            return anchor.T + at * 1000L; // steps are seconds, times milliseconds
        }

        /// <summary>
        /// Reads plants without a Context or memo, so each call evaluates every anchor afresh. It
        /// returns null when no plant in the hexes will change stage.
        /// </summary>
        public static long? NextChangeAt(IReadOnlyList<AreaHex> hexes, long time)
        {
            long? earliest = null;
            foreach (var hex in hexes)
                foreach (var plant in PlantsOf(hex.State))
                {
                    var step = NextStageAt(plant, time);
                    if (step is long at) earliest = earliest != null && earliest < at ? earliest : at;
                }
            return earliest;
        }
    }
}
