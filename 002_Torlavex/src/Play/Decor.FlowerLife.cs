/*
 * Decides whether placed decor is still supported by a living or fallen tree, a stump or a host
 * item, and derives each flower's life timeline from a per-cell seed: growth, bloom season,
 * wilting, fading and removal. Collect and CollectHex use that timeline to allow one harvest per
 * season index. World flower stock counts live in a flowerStock object. Collision bodies are built
 * from catalog entries, with hosted items raising their host's height, and are rotated by yaw into
 * tenth-unit coordinates. Most methods return clones and leave their input alone; AddStock writes
 * into the world, and SolidOf caches shapes on the catalog entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public static partial class Decor
    {
        /// <summary>
        /// A tree id holds items while it is alive, or while its dead record with that id is lying,
        /// a snag or a stump at time t.
        /// </summary>
        private static bool HostStands(JToken state, string id, long t, string siteId)
        {
            if (LivingTree(state, id) != null) { return true; }
            return FallenTrees.DeadTrees(state).Any(plant =>
                (string)plant["id"] == id && (FallenTrees.PhaseAt(FallenTrees.TimesOf(plant, siteId), t) is FallenTrees.Phase.Log or FallenTrees.Phase.Snag || FallenTrees.IsStump(plant, siteId, t)));
        }

        /// <summary>
        /// A stump id gives true only when OnStumpRim(item) holds; any other id must equal the
        /// item's tree.
        /// </summary>
        public static bool OnRimOf(JObject item, string id) => (string)item["stump"] == id ? OnStumpRim(item) : (string)item["tree"] == id;

        /// <summary>
        /// A null up counts as long.MaxValue, so only the cut share limits the result; any up below
        /// 1 is raised to 1 first, so up = 0 caps the result at 1.
        /// </summary>
        public static long FelledHostUp(long? up, long cut) => Math.Min(cut * FelledHostOrchidPercent / 100, Math.Max(1, up ?? long.MaxValue));

        /// <summary>
        /// A missing or non-integer up becomes null here.
        /// </summary>
        public static long FelledHostUp(JObject item, long cut) => FelledHostUp(IsInt(item["up"], out var a) ? a : (long?)null, cut);

        /// <summary>
        /// Living trees never count; only a dead-tree record that is a stump at t holds stump
        /// items.
        /// </summary>
        private static bool StumpStands(JToken state, string id, long t, string siteId)
        {
            return FallenTrees.DeadTrees(state).Any(plant => (string)plant["id"] == id && FallenTrees.IsStump(plant, siteId, t));
        }

        /// <summary>
        /// Support is checked as stump first, then host, then tree. An item with none of these that
        /// is not on a tree is always supported.
        /// </summary>
        private static bool Supported(JToken state, JObject item, long t, string siteId, uint lives)
        {
            if (item["stump"] != null) { return StumpStands(state, (string)item["stump"], t, siteId); }
            if (item["host"] != null) { return HostItem(state, (long)item["host"], t, siteId, lives) != null; }
            return !OnTree(item) || HostStands(state, (string)item["tree"], t, siteId);
        }

        /// <summary>
        /// Only one level of hosting is allowed, since a host that itself has a host is rejected.
        /// The host's entry must list Hosts, and the host must itself stand, so support passes
        /// recursively through Stands.
        /// </summary>
        private static JObject HostItem(JToken state, long n, long t, string siteId, uint lives)
        {
            var host = Items(state).FirstOrDefault(other => (long)other["n"] == n);
            return host != null && host["host"] == null && Catalog.TryGetValue((string)host["item"] ?? "", out var entry) &&
                entry?.Hosts != null && Stands(state, host, t, siteId, lives) ? host : null;
        }

        /// <summary>
        /// Planted items also need to be not yet faded. Items without plantedAt depend on support
        /// alone.
        /// </summary>
        public static bool Stands(JToken state, JObject item, long t, string siteId, uint lives)
            => Supported(state, item, t, siteId, lives) && (item["plantedAt"] == null || !Faded(item, t, lives));

        /// <summary>
        /// Unlike Stands, this drops an item only once it is gone, so a fading flower stays in
        /// state but no longer stands. Items with no flower times never age out.
        /// </summary>
        public static bool Kept(JToken state, JObject item, long t, string siteId, uint lives)
            => Supported(state, item, t, siteId, lives) && (item["plantedAt"] == null || !(FlowerTimes(item, EntryOf(item), lives) is { } life && t >= life.GoneAt));

        private static Entry EntryOf(JToken item) =>
            Catalog.TryGetValue((string)item["item"] ?? "", out var entry) ? entry : null;

        /// <summary>
        /// Only a real JSON boolean true counts; the string "true" or the number 1 gives false.
        /// </summary>
        private static bool WiltsItem(JToken item) => item?["wilts"]?.Type == JTokenType.Boolean && (bool)item["wilts"];

        private static bool HeldItem(JToken item) => item?["held"]?.Type == JTokenType.Boolean && (bool)item["held"];

        /// <summary>
        /// The same instance comes back whenever nothing changes, and HoldFrom relies on that
        /// reference test. Only planted, non-wilting flowers get a held copy.
        /// </summary>
        public static JObject Held(JObject item)
        {
            if (HeldItem(item) || item["plantedAt"] == null || WiltsItem(item)) { return item; }
            if (EntryOf(item)?.Kind != "flower") { return item; }
            var held = (JObject)item.DeepClone();
            held["held"] = true;
            return held;
        }

        /// <summary>Latest put (<c>decor.next - 1</c>) one Held version.</summary>
        public static JObject HoldNewest(JObject state)
            => IsInt(state?["decor"]?["next"], out var next) ? HoldFrom(state, next - 1) : state;

        /// <summary>
        /// Copy-on-write: the state is cloned at the first item that changes, and untouched states
        /// come back as the same object. The index i is reused on the clone because DeepClone keeps
        /// array order.
        /// </summary>
        public static JObject HoldFrom(JObject state, long from)
        {
            var items = state?["decor"]?["items"] as JArray;
            if (items == null) { return state; }
            JObject held = null;
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] is not JObject item || !IsInt(item["n"], out var n) || n < from) { continue; }
                var next = Held(item);
                if (next == item) { continue; }
                held ??= (JObject)state.DeepClone();
                held["decor"]["items"][i] = next;
            }
            return held ?? state;
        }

        /// <summary>
        /// A wilting item counts until it fades; after that Kept and AfterRaze deal with it.
        /// </summary>
        private static bool RazedFlower(JObject item, long t, uint lives)
            => WiltsItem(item) && !Faded(item, t, lives);

        public static bool HoldsWiltedFlower(JToken state, long t, uint lives)
            => Items(state).Any(item => RazedFlower(item, t, lives));

        /// <summary>
        /// Non-object entries pass through. The result is null when no items remain, including when
        /// decor or its items are missing; otherwise the other decor fields are cloned alongside.
        /// </summary>
        public static JObject AfterRaze(JToken decor, long t, uint lives)
        {
            var kept = ((decor?["items"] as JArray) ?? new JArray())
                .Where(item => item is not JObject it || !RazedFlower(it, t, lives))
                .Select(item => item.DeepClone()).ToList();
            if (kept.Count == 0) { return null; }
            var res = (JObject)decor.DeepClone();
            res["items"] = new JArray(kept);
            return res;
        }

        /// <summary>
        /// Hashes the cell and n one 16-bit char at a time with xor-multiply steps in wrapping uint
        /// arithmetic. The closing shift-xor-multiply rounds spread high bits into low ones, so the
        /// low bit used by BloomCount depends on the whole input. The same cell and n always give
        /// the same value.
        /// </summary>
        public static uint Draw(string cell, long n)
        {
            uint h = 2166136261u;
            var raw = $"decor-bloom-v1:{cell}/{n}";
            for (int i = 0; i < raw.Length; i++)
            {
                h = (h ^ raw[i]) * 16777619u;
            }
            h = (h ^ (h >> 16)) * 2246822507u;
            h = (h ^ (h >> 13)) * 3266489909u;
            return h ^ (h >> 16);
        }

        /// <summary>
        /// Gives 3 or 4.
        /// </summary>
        public static int BloomCount(string cell, long n) => 3 + (int)(Draw(cell, n) % 2);

        /// <summary>
        /// A missing entry or missing BloomMonths gives 0.
        /// </summary>
        public static long GrowMs(Entry entry) => (entry?.BloomMonths ?? 0) * GrowMonthMs;

        /// <summary>
        /// Watering 1 to 3 sets growth to the ceiling of 4 × growMs / water. For growMs = 900,
        /// water 1 gives 3600, water 2 gives 1800, water 3 gives (3600 + 2) / 3 = 1200. Any other
        /// value uses growMs. The result of IsInt for plantedAt is ignored, so whatever it leaves
        /// in a is used.
        /// </summary>
        public static long GrownAt(JToken item, Entry entry)
        {
            var growMs = GrowMs(entry);
            _ = IsInt(item?["plantedAt"], out var a);
            return a + (IsInt(item?["water"], out var water) && water is >= 1 and <= 3
                ? (4 * growMs + water - 1) / water
                : growMs);
        }

        /// <summary>
        /// Only sown items with an integer plantedAt are ever growing.
        /// </summary>
        public static bool Growing(JToken item, long t)
        {
            return Sown(item) && IsInt(item["plantedAt"], out _) && t < GrownAt(item, Catalog.TryGetValue((string)item["item"] ?? "", out var entry) ? entry : null);
        }

        /// <summary>
        /// Non-plant items are at stage 0. The host is found by n, with a nullable cast so items
        /// lacking n are skipped, and its entry can lower the cap.
        /// </summary>
        public static int PlantStage(JObject state, JObject item, long t)
        {
            if (!(item is not null && EntryOf(item) is { Kind: "plant" } entry))
            {
                return 0;
            }
            var host = IsInt(item["host"], out var hostN)
                ? Items(state).FirstOrDefault(other => (long?)other["n"] == hostN)
                : null;
            return (int)Math.Min(
                PlantCap(host is null ? null : EntryOf(host), entry, item["species"]),
                PlantGrown(item, t));
        }

        /// <summary>
        /// Both the host's soil cap and the species cap default to 5, and the lower one wins. entry
        /// is dereferenced whenever species is a string.
        /// </summary>
        public static int PlantCap(Entry host, Entry entry, JToken species)
            => Math.Min(
                host?.SoilStageCap ?? 5,
                species is JValue { Type: JTokenType.String } && entry.StageCaps.TryGetValue((string)species, out var cap) ? cap : 5);

        /// <summary>
        /// The stage starts at 1 and rises by one per full StageMs. Times before plantedAt clamp to
        /// 1, and t − a = 2.5 × StageMs gives 3.
        /// </summary>
        public static long PlantGrown(JObject item, long t)
        {
            _ = IsInt(item["plantedAt"], out var a);
            return 1 + Math.Max(0, t - a) / StageMs;
        }

        /// <summary>
        /// One seed per world and cell. LifeDrawOf turns it into a per-item draw.
        /// </summary>
        public static uint Lives(JToken world, string cell) => Draws.State(Rain.SeedOf(world), "flower-life", cell);

        /// <summary>
        /// Multiplies the draw by 2^32 and truncates it to a long.
        /// </summary>
        private static long LifeDrawOf(uint lives, long n) => (long)(Draws.FromState(lives, n) * 4294967296d);

        /// <summary>
        /// For positive m the result lies in [0, m), so Modulo(-3, 10) = 7 where % alone gives -3.
        /// </summary>
        private static long Modulo(long x, long m) => (x % m + m) % m;

        /// <summary>
        /// Only planted flowers get times, starting from lifeFrom when present, else plantedAt. The
        /// first three times rise in order, as LifeEnd reads them: wilt, fade, gone. A wilting item
        /// has season length 0, so InSeason is never true for it. A BloomSeason of 0 gives null,
        /// and that flower never ages.
        /// </summary>
        public static Life? FlowerTimes(JObject item, Entry entry, uint lives)
        {
            if (item["plantedAt"] == null || entry?.Kind != "flower") { return null; }
            var plantedAt = (long)item["plantedAt"];
            var start = (long?)item["lifeFrom"] ?? plantedAt;
            if (WiltsItem(item))
            {
                var wiltAt = start + WiltMs;
                return new Life(start, wiltAt, wiltAt + FadeMs, start, 0, 0);
            }
            if (entry.BloomSeason == 0) { return null; }
            var d = LifeDrawOf(lives, (long)item["n"]);
            // Sown items bloom from GrownAt and get a per-item year offset taken from the draw,
            // which shifts their season phase. Placed flowers bloom from plantedAt with offset 0.
            var grownAt = Sown(item) ? GrownAt(item, entry) : plantedAt;
            var sowSeed = Sown(item) ? d / 31 % LifeYearMs : 0;
            var seasonMs = entry.BloomSeason * GrowMonthMs;
            // A held flower never wilts, and its season spans the whole year, so it is always in
            // season.
            if (HeldItem(item))
            {
                return new Life(9007199254740991L, 9007199254740991L, 9007199254740991L, grownAt, sowSeed, LifeYearMs);
            }
            if (entry.LifeYears == 0)
            {
                return new Life(9007199254740991L, 9007199254740991L, 9007199254740991L, grownAt, sowSeed, seasonMs);
            }
            // Lifespan is LifeYears × 3000 × (85 to 115) ms after start. For LifeYears 1 and d %
            // 31 = 0 that is 255000 ms, and 345000 for a remainder of 30. Wilting begins WiltEndMs
            // before that point.
            var wilt = start + entry.LifeYears * 3000 * (85 + d % 31);
            return new Life(wilt - WiltEndMs, wilt, wilt + FadeMs, grownAt, sowSeed, seasonMs);
        }

        public static bool Faded(JObject item, long t, uint lives)
            => FlowerTimes(item, EntryOf(item), lives) is { } life && t >= life.FadeAt;

        /// <summary>
        /// Order decides the answer. Loss of support gives "fallen" before any life state. Then
        /// come wilt, fade and gone, then growing, then "green" out of season, then regrowing after
        /// browsing, and last the bloom look. Plain ground items are never fallen. Items with a
        /// known non-flower entry, or with no entry and no plantedAt, give null.
        /// </summary>
        public static string FlowerState(JToken state, JObject item, long t, int soil, string siteId, uint lives)
        {
            var entry = EntryOf(item);
            if (entry is { IsFlower: false } || (entry == null && item["plantedAt"] == null)) { return null; }
            if (OnTree(item)
                ? !HostStands(state, (string)item["tree"], t, siteId)
                : (item["stump"] != null || item["host"] != null) && !Supported(state, item, t, siteId, lives)) { return "fallen"; }
            if (FlowerTimes(item, entry, lives) is { } life)
            {
                if (LifeEnd(life, t) is { } end) { return end; }
            }
            if (Growing(item, t)) { return "growing"; }
            if (FlowerTimes(item, entry, lives) is { } season && !InSeason(season, t))
            {
                return "green";
            }
            if (Regrowing(item, t)) { return "regrowing"; }
            return BloomLook(item, soil);
        }

        /// <summary>
        /// Browsing blocks bloom for RegrowMs after browsedAt.
        /// </summary>
        public static bool Regrowing(JObject item, long t) => IsInt(item["browsedAt"], out var at) && t < at + RegrowMs;

        /// <summary>
        /// Later thresholds are tested first, so a time past GoneAt reads "gone" and not "fading".
        /// </summary>
        public static string LifeEnd(Life life, long t)
            => t >= life.GoneAt ? "gone" : t >= life.FadeAt ? "fading" : t >= life.WiltAt ? "wilting" : null;

        /// <summary>Bloom season of the same year.Jumping out of it is dormant, not withering.</summary>
        public static bool InSeason(Life life, long t) => Modulo(t - life.BloomFrom + life.YearAt, LifeYearMs) < life.SeasonMs;

        /// <summary>
        /// Hosted items always show "bloom". A stump adds 1 to soil, and 4 or more gives
        /// "superBloom": soil 3 on a stump blooms super, soil 3 on the ground does not.
        /// </summary>
        public static string BloomLook(JObject item, int soil)
            => item?["host"] == null ? (item?["stump"] != null ? soil + 1 : soil) >= SuperSoil ? "superBloom" : "bloom" : "bloom";

        /// <summary>
        /// Returns the next time the flower's state can change. r is the position within the year.
        /// In season, the next edge is the season's end; out of season, it is next year's season
        /// start, capped by WiltAt. With LifeYearMs = 1000 and SeasonMs = 300, r = 100 gives t +
        /// 200 and r = 500 gives t + 500. After gone, nothing changes again.
        /// </summary>
        public static long NextLifeEdge(Life life, long t)
        {
            var r = Modulo(t - life.BloomFrom + life.YearAt, LifeYearMs);
            return t >= life.GoneAt ? long.MaxValue
                : t >= life.FadeAt ? life.GoneAt
                    : t >= life.WiltAt ? life.FadeAt
                        : Math.Min(
                            r < life.SeasonMs
                                ? t + life.SeasonMs - r
                                : t + LifeYearMs - r,
                            life.WiltAt);
        }

        /// <summary>
        /// A null id, a missing stock object, or a missing or non-integer count all read as 5.
        /// </summary>
        public static long Stock(JToken world, string id)
            => id != null && world?["flowerStock"] is JObject stock
               && stock["counts"] is JObject counts && counts.TryGetValue(id, out var n)
               && IsInt(n, out var count) ? count : StarterStock;

        /// <summary>
        /// The new count is read before any repair, so a missing entry starts from 5 and 5 + (−2)
        /// stores 3. Results are clamped to [0, MaxStock]. A malformed flowerStock is replaced
        /// whole, which drops its other fields. This writes into world.
        /// </summary>
        public static void AddStock(JObject world, string id, long delta)
        {
            var next = Math.Min(MaxStock, Math.Max(0, Stock(world, id) + delta));
            if (world["flowerStock"] is not JObject { } stock || stock["counts"] is not JObject counts) { world["flowerStock"] = new JObject { ["version"] = 1, ["counts"] = counts = new JObject() }; }
            counts[id] = next;
        }

        /// <summary>
        /// Uses soil 0, so the state is judged without the superBloom look.
        /// </summary>
        public static bool Healthy(JToken state, JObject item, long t, string siteId, uint lives)
            => EntryOf(item)?.IsFlower == true && !WiltsItem(item) && !Unhealthy.Contains(FlowerState(state, item, t, 0, siteId, lives));

        /// <summary>
        /// Covers item n and the items hosted on it, returning the names of the healthy flowers.
        /// </summary>
        public static List<string> Returns(JToken state, long n, long t, string siteId, uint lives)
            => Items(state).Where(item => (long)item["n"] == n || (long?)item["host"] == n)
                .Where(item => Healthy(state, item, t, siteId, lives)).Select(item => (string)item["item"]).ToList();

        public static long Season(Life life, long t) => FloorDiv(t - life.BloomFrom + life.YearAt, LifeYearMs);

        /// <summary>
        /// Rounds toward negative infinity for positive d, so FloorDiv(-1, 10) is -1 where / gives
        /// 0.
        /// </summary>
        private static long FloorDiv(long n, long d) => n < 0 ? -((-n + d - 1) / d) : n / d;

        /// <summary>
        /// Returns an error code with count 0, or a null code with the count gathered. With soil 0
        /// a harvestable flower always reads "bloom", so both looks pass the first test. soil() is
        /// called only when a harvest succeeds.
        /// </summary>
        public static (string code, long count) Collect(JToken state, string cell, JToken nToken, long t, Func<int> soil, string siteId, uint lives)
        {
            if (!IsInt(nToken, out var n)) { return ("decor-invalid", 0); }
            var item = Items(state).FirstOrDefault(other => (long)other["n"] == n);
            var entry = item == null ? null : EntryOf(item);
            if (item != null && entry?.IsFlower != true) { return ("decor-invalid", 0); }
            if (item == null || !Stands(state, item, t, siteId, lives)) { return ("decor-missing", 0); }
            if (FlowerTimes(item, entry, lives) is { } life && FlowerState(state, item, t, 0, siteId, lives) == "bloom")
            {
                // With no collectedAt the reference is BloomFrom, so a harvest needs t to fall in
                // a later season index than the bloom start. After that, one harvest is allowed
                // per season index.
                var last = IsInt(item["collectedAt"], out var a) ? a : life.BloomFrom;
                if (Season(life, t) > Season(life, last)) { return (null, FlowerState(state, item, t, soil(), siteId, lives) == "superBloom" ? BloomCount(cell, n) : 1); }
            }
            return ("decor-nothing-to-collect", 0);
        }

        /// <summary>
        /// Stamps collectedAt on item n in the new state. Items that are no longer Kept are dropped
        /// here too. The new decor holds only next and items, and state.decor.next must exist.
        /// </summary>
        public static JObject CollectHex(JObject state, long n, long t, string siteId, uint lives)
        {
            var kept = new JArray(Items(state).Where(item => Kept(state, item, t, siteId, lives)).Select(item =>
            {
                var it = (JObject)item.DeepClone();
                if ((long)it["n"] == n) { it["collectedAt"] = t; }
                return it;
            }));
            Settle(kept);
            var res = (JObject)state.DeepClone();
            res["decor"] = new JObject { ["next"] = state["decor"]["next"].DeepClone(), ["items"] = kept };
            return res;
        }

        /// <summary>
        /// Halves round toward positive infinity, as JavaScript's Math.round does: 2.5 gives 3,
        /// -2.5 gives -2, unlike Math.Round's default.
        /// </summary>
        internal static long RoundJs(double value)
        {
            var fl = Math.Floor(value);
            return (long)(value - fl >= 0.5 ? fl + 1 : fl);
        }

        /// <summary>
        /// For positive d this is floor(n / d + 1/2). n = 15, d = 10 gives 40 / 20 = 2. n = -16
        /// gives num = -22 and q = -1 with a remainder, so it steps down to -2.
        /// </summary>
        private static long RoundDiv(long n, long d)
        {
            var num = 2 * n + d;
            var den = 2 * d;
            var q = num / den;
            return num % den == 0 || num >= 0 ? q : q - 1;
        }

        /// <summary>
        /// Eight vertices at (±r, ±a) and (±a, ±r) in turn around the centre. Flats sit at distance
        /// r on each axis, and a grows with r through the integer division.
        /// </summary>
        private static long[][] Octagon(long r)
        {
            var a = (r * 41422 + 99999) / MaxOffsetCm;
            return new[]
            {
                new[] { r, -a }, new[] { r, a }, new[] { a, r }, new[] { -a, r },
                new[] { -r, a }, new[] { -r, -a }, new[] { -a, -r }, new[] { a, -r }
            };
        }

        private static long[][] Longs(int[][] poly) => poly.Select(p => new[] { (long)p[0], p[1] }).ToArray();

        /// <summary>
        /// A solid given in the entry wins. Otherwise the shape is built once and cached on the
        /// entry, so later calls return the cached array. The cut variant reads Connects, and the
        /// branch tests the entry's own OutlineCm even when cut. Shapes are: no outline gives an
        /// octagon up to MaxOffsetCm; no clearance gives one prism to HeightCm; with clearance,
        /// legs run to ClearCm under an outline slab from ClearCm to HeightCm.
        /// </summary>
        private static Prism[] SolidOf(Entry entry, bool cut = false)
        {
            if ((cut ? entry.CutSolid : entry.Solid) is { } given) { return given; }
            var outline = cut ? entry.Connects.OutlineCm : entry.OutlineCm;
            var legs = cut ? entry.Connects.LegsCm : entry.LegsCm;
            Prism[] solid;
            if (entry.OutlineCm is null) { solid = new[] { new Prism(Octagon(entry.OnTree ? WallOrchidCm : entry.FootprintCm), 0, MaxOffsetCm) }; }
            else if (entry.ClearCm is null) { solid = new[] { new Prism(Longs(outline), 0, (long)entry.HeightCm) }; }
            else { solid = legs.Select(leg => new Prism(Longs(leg), 0, (long)entry.ClearCm)).Append(new Prism(Longs(outline), (long)entry.ClearCm, (long)entry.HeightCm)).ToArray(); }
            return cut ? entry.CutSolid = solid : entry.Solid = solid;
        }

        /// <summary>
        /// Output is in tenths: positions are ×10, and offsets are ×10 before the rounded division
        /// by 10_000_000, which removes YawSine's scale. If YawSine(0) is 0 and YawSine(90) is
        /// 10_000_000, yaw 0 maps a vertex (p0, p1) to (10x + 10·p0, 10z − 10·p1).
        /// </summary>
        private static Prism[] Placed(Prism[] solid, long x, long z, int yaw)
        {
            var sin = YawSine(yaw);
            var cos = YawSine((yaw + 90) % 360);
            return solid.Select(prism => new Prism(prism.Poly.Select(p => new[]
            {
                x * 10 + RoundDiv((p[0] * cos + p[1] * sin) * 10, SineScale),
                z * 10 + RoundDiv((p[0] * sin - p[1] * cos) * 10, SineScale),
            }).ToArray(), prism.Low, prism.High)).ToArray();
        }

        /// <summary>
        /// Maps each host n to the tallest HeightCm among ground-attached items with an outline
        /// sitting on it. Others are skipped.
        /// </summary>
        private static Dictionary<long, long> CarriedOver(JToken state)
        {
            var over = new Dictionary<long, long>();
            foreach (var c in Items(state))
            {
                if (c["host"] == null || (string)c["item"] is not { } id || !Catalog.TryGetValue(id, out var e) || e.Attach != "ground" || e.OutlineCm is null) { continue; }
                var h = (long)c["host"];
                if ((long)e.HeightCm > (over.TryGetValue(h, out var v) ? v : 0)) { over[h] = (long)e.HeightCm; }
            }
            return over;
        }

        private static long OverOf(Dictionary<long, long> over, long n) => over.TryGetValue(n, out var v) ? v : 0;

        /// <summary>
        /// A host carrying items gets an extra prism over its outline, rising by the carried height
        /// above its top. Append builds a new array, so the cached solid is unchanged.
        /// </summary>
        private static Prism[] CarrierSolid(Entry entry, long over, bool cut = false)
            => over <= 0 || entry.OutlineCm is null ? SolidOf(entry, cut)
                : SolidOf(entry, cut).Append(new Prism(Longs(cut ? entry.Connects.OutlineCm : entry.OutlineCm), (long)entry.HeightCm, (long)entry.HeightCm + over)).ToArray();

        /// <summary>
        /// Entries with Connects also get the cut solid, with the same carried height, plus the
        /// connection kind.
        /// </summary>
        private static Body BodyOf(Entry entry, long over, long x, long z, int yaw)
        {
            return entry.Connects == null
                ? new Body(Placed(CarrierSolid(entry, over), x, z, yaw), null, null, null)
                : new Body(
                    Placed(CarrierSolid(entry, over), x, z, yaw),
                    entry.Connects.Kind,
                    Placed(CarrierSolid(entry, over, cut: true), x, z, yaw),
                    null);
        }

        private static Body SownBody(long x, long z, int yaw) => new Body(Placed(SownSolid, x, z, yaw), null, null, null);

        private static Body WallBody(long x, long z, JToken path, long heightCm)
        {
            var points = DecorWall.Points(x, z, path);
            return new Body(DecorWall.Solid(points, heightCm).Select(p => new Prism(p.Item1, p.Item2, p.Item3)).ToArray(), null, null, DecorWall.LineOf(points, heightCm));
        }

        /// <summary>
        /// Precedence is sown shape, then wall path, then catalog entry; an unknown item has no
        /// prisms. Carried height applies only to catalog entries.
        /// </summary>
        private static Body ItemBody(JObject item, long over)
        {
            if (Sown(item)) { return SownBody((long)item["x"], (long)item["z"], (int)(long)item["yaw"]); }
            if (item["path"] != null) { return WallBody((long)item["x"], (long)item["z"], item["path"], DecorWall.Height(item)); }
            return (string)item["item"] is { } name && Catalog.TryGetValue(name, out var entry)
                ? BodyOf(entry, over, (long)item["x"], (long)item["z"], (int)(long)item["yaw"])
                : new Body(NoPrisms, null, null, null);
        }

        /// <summary>
        /// Radius and centre are scaled by 10 to match Placed's tenth-unit coordinates.
        /// </summary>
        private static Body TrunkBody(long x, long z, long r) => new Body(new[] { new Prism(Octagon(r * 10).Select(p => new long[] { x * 10 + p[0], z * 10 + p[1] }).ToArray(), 0, MaxOffsetCm) }, null, null, null);

    }
}
