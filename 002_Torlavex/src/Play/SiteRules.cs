/*
 * The site's shared rules over the world document: seed stocks and their fresh seeds' half-life,
 * the plants living on a cell, and fence line keys. Prediction, SeedBench, JobSchedule and the
 * views read them, so a refusal or a count is the same everywhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public static partial class SiteRules
    {
        /// <summary>
        /// The world's seeds.freshHalfLifeMs; 0 (fresh seeds never fade) when the world has no
        /// gameplay config or the value is missing.
        /// </summary>
        public static long FreshHalfLife(JToken world)
        {
            var values = GameplayConfig.WorldValues(world);
            return values != null && values.TryGetValue("seeds.freshHalfLifeMs", out long halfLife) ? halfLife : 0;
        }

        /// <summary>
        /// The bank's stock rows: its carried list, then its legacy pouch (both share one row shape:
        /// species, fresh, freshAt, dry, giftedDry). Rows that are not objects are skipped.
        /// </summary>
        public static IEnumerable<JObject> CarriedStocks(JObject bank)
        {
            if (bank == null) yield break;
            foreach (string key in new[] { "carried", "pouch" })
                if (bank[key] is JArray rows)
                    foreach (JObject row in rows.OfType<JObject>()) yield return row;
        }

        /// <summary>
        /// A row's fresh seeds at @t: its fresh count halved every @halfLife ms since freshAt, floored.
        /// With no half-life, no freshAt, or @t not after freshAt the count is as stored.
        /// </summary>
        public static long Fresh(JObject stock, long t, long halfLife)
        {
            long fresh = (long?)stock?["fresh"] ?? 0;
            long? at = (long?)stock?["freshAt"];
            if (fresh <= 0 || halfLife <= 0 || at == null || t <= at.Value) return Math.Max(0, fresh);
            return (long)Math.Floor(fresh * Math.Pow(0.5, (double)(t - at.Value) / halfLife));
        }

        /// <summary>
        /// Settles the row's fresh seeds at @t, adds @amount (negative to take) and restamps freshAt,
        /// so the fade runs on from now.
        /// </summary>
        public static void AddFresh(JObject stock, long amount, long t, long halfLife)
        {
            stock["fresh"] = Math.Max(0, Fresh(stock, t, halfLife) + amount);
            stock["freshAt"] = t;
        }

        /// <summary>A species' fresh seeds (the legacy fresh count plus every row's) and dry seeds at @t.</summary>
        public static (long fresh, long dry) SeedParts(JObject bank, string species, long t, long halfLife)
        {
            long fresh = bank?["legacyFresh"]?[species] is JValue legacy && (long)legacy > 0 ? (long)legacy : 0;
            long dry = 0;
            foreach (var row in CarriedStocks(bank).Where(s => (string)s["species"] == species))
            {
                fresh += Fresh(row, t, halfLife);
                dry += (long?)row["dry"] ?? 0;
            }
            return (fresh, dry);
        }

        /// <summary>All the seeds of a species the player holds at @t, fresh and dry.</summary>
        public static int SeedCount(JObject bank, string species, long t, long halfLife)
        {
            var (fresh, dry) = SeedParts(bank, species, t, halfLife);
            return (int)Math.Min(int.MaxValue, fresh + dry);
        }

        /// <summary>The plants living on a cell, trees first, on a fresh list each call.</summary>
        public static List<JObject> Residents(JToken state) => Torlavex.Live.PlantEcology.Residents(state);

        /// <summary>
        /// The key of the fence line between two cells: the ordinally lower id, '|', the higher, so
        /// either direction names the same line.
        /// </summary>
        public static string SegmentKey(string a, string b) =>
            string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;

        /// <summary>Whether every line along the route already stands.</summary>
        public static bool LinesStand(IReadOnlyList<string> path, ICollection<string> segments)
        {
            for (int i = 1; i < path.Count; i++)
                if (!segments.Contains(SegmentKey(path[i - 1], path[i]))) return false;
            return true;
        }

        /// <summary>The keys of the world's broken fence lines (brokenFenceSegments[].key).</summary>
        public static HashSet<string> BrokenLines(JToken world) =>
            new HashSet<string>(((world?["brokenFenceSegments"] as JArray) ?? new JArray()).OfType<JObject>()
                .Select(b => (string)b["key"]).Where(key => key != null), StringComparer.Ordinal);

        /// <summary>The keys of the fence lines that stood on the site before play (preExistingFenceSegments).</summary>
        public static HashSet<string> OldLines(JToken world) =>
            new HashSet<string>(((world?["preExistingFenceSegments"] as JArray) ?? new JArray())
                .Select(s => s.Type == JTokenType.Object ? (string)s["key"] : (string)s).Where(key => key != null), StringComparer.Ordinal);
            /// <summary>
        /// The plants of a cell with their part: every tree ("tree"), then every cultivated ground
        /// cover row ("groundCover"), on a fresh list each call.
        /// </summary>
        public static List<(string Kind, JObject Plant)> Entries(JToken state)
        {
            var list = new List<(string Kind, JObject Plant)>();
            if (state?["plants"]?["trees"] is JArray trees)
                foreach (JObject tree in trees.OfType<JObject>()) list.Add(("tree", tree));
            foreach (JObject cover in GroundCoverSlots.GroundCovers(state)) list.Add(("groundCover", cover));
            return list;
        }

        /// <summary>
        /// The key a species set names a plant by: "wild:" and the species for a wild record, the
        /// species id otherwise.
        /// </summary>
        public static string OnlySpeciesKey(JObject plant)
        {
            string species = (string)plant?["species"];
            bool wild = plant?["wild"] is JValue { Type: JTokenType.Boolean } flag && (bool)flag
                || (((string)plant?["id"])?.StartsWith(GroundCoverSlots.WildPrefix, StringComparison.Ordinal) ?? false);
            return wild ? GroundCoverSlots.WildPrefix + species : species;
        }

        /// <summary>
        /// A species set as an action carries it: a non-empty array of at most 64 distinct,
        /// non-empty strings.
        /// </summary>
        public static bool ValidOnlySpecies(JToken only)
        {
            if (!(only is JArray list) || list.Count == 0 || list.Count > 64) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JToken item in list)
                if (item.Type != JTokenType.String || string.IsNullOrEmpty((string)item) || !seen.Add((string)item)) return false;
            return true;
        }

        /// <summary>The collect filters, in menu order: "non-invasive" (all except invasive) and "all".</summary>
        public static readonly string[] CollectFilters = { "non-invasive", "all" };

        /// <summary>Whether a collect filter takes a plant of this status; an unknown filter takes none.</summary>
        public static bool CollectFilterSelects(string status, string filter) => filter switch
        {
            "non-invasive" => status != "invasive",
            "all" => true,
            _ => false,
        };

        /// <summary>
        /// What one filtered or species-set collect reaches on a hex: the planted plants holding
        /// seeds in cell order, the wild species with their ripe seeds, the seeds of both, the
        /// plants with seeds that were held back, and the step time the wild seeds were read at
        /// (null when none were read).
        /// </summary>
        public sealed class CollectPlan
        {
            public readonly List<JObject> Planted = new List<JObject>();
            public readonly List<(string Species, int Seeds)> Wild = new List<(string Species, int Seeds)>();
            public int Seeds;
            public int Skipped;
            public long? Now;
        }

        /// <summary>The collect plan of a filter: plants and wild species whose status the filter takes.</summary>
        public static CollectPlan CollectByFilter(JToken world, SiteData.Cell cell, string filter, SpeciesCatalog catalog) =>
            Collecting(world, cell, catalog, (key, species, status) => CollectFilterSelects(status, filter));

        /// <summary>The collect plan of a species set, matched by OnlySpeciesKey ("wild:" for wild species).</summary>
        public static CollectPlan CollectBySpecies(JToken world, SiteData.Cell cell, IEnumerable<string> only, SpeciesCatalog catalog)
        {
            var set = new HashSet<string>(only ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return Collecting(world, cell, catalog, (key, species, status) => set.Contains(key));
        }

        static CollectPlan Collecting(JToken world, SiteData.Cell cell, SpeciesCatalog catalog, Func<string, string, string, bool> takes)
        {
            var plan = new CollectPlan();
            if (cell == null) return plan;
            JToken state = Torlavex.Net.WorldCells.Hex(world, cell.index);
            foreach (JObject plant in Residents(state))
            {
                long seeds = (long?)plant["seeds"] ?? 0;
                if (seeds <= 0) continue;
                string species = (string)plant["species"];
                if (!takes(OnlySpeciesKey(plant), species, JobSchedule.Status(catalog, species))) { plan.Skipped++; continue; }
                plan.Planted.Add(plant);
                plan.Seeds += (int)Math.Min(int.MaxValue - plan.Seeds, seeds);
            }
            // Wild seeds are read at the world's step time, and only when the world steps its ecology.
            if (world?["nextEcologyAt"]?.Type != JTokenType.Integer) return plan;
            long now = Torlavex.Net.WorldAnchors.StepTime(world as JObject);
            if (now <= 0) return plan;
            foreach (string species in GroundCoverSlots.WildSpeciesNow(cell, state, catalog))
            {
                var entry = catalog?.Get(species);
                if (entry == null || !GroundCoverSlots.WildPresent(cell, state, entry)) continue;
                int seeds = WildSeedsAvailable(world, cell.index, species, entry, now);
                if (seeds < 1) continue;
                if (!takes(GroundCoverSlots.WildPrefix + species, species, entry.Status("hawaii"))) { plan.Skipped++; continue; }
                plan.Wild.Add((species, seeds));
                plan.Seeds += seeds;
                plan.Now = now;
            }
            return plan;
        }

        /// <summary>
        /// The seeds one collect takes of @held: the collect.fractionBp share, floored, but at
        /// least one of a plant that holds any (10000 takes them all).
        /// </summary>
        public static long CollectTake(long held, long fractionBp)
        {
            if (held <= 0 || fractionBp <= 0) return 0;
            if (fractionBp >= 10000) return held;
            return Math.Max(1, (long)((decimal)held * fractionBp / 10000));
        }

        /// <summary>
        /// The extra seeds a collect finds on top of its take: collect.extraSeeds, plus the
        /// collect.extraBp share of the take, floored.
        /// </summary>
        public static long CollectExtra(long take, long extraSeeds, long extraBp) =>
            take <= 0 ? 0 : Math.Max(0, extraSeeds) + Math.Max(0, (long)((decimal)take * Math.Max(0, extraBp) / 10000));

        /// <summary>
        /// How many more seeds of a species the pouch can carry at @t: pouch.slotSeeds for every
        /// pouch assigned to the species (an empty pouch takes a species that has none; collecting
        /// to the other seeds counts as one pouch), less what is carried already. God mode carries
        /// up to the seed limit.
        /// </summary>
        public static long PouchRoom(JObject bank, string species, bool god, long slotSeeds, long t, long halfLife, bool otherSeeds)
        {
            long carried = SeedCount(bank, species, t, halfLife);
            if (god) return Math.Max(0, 1000000000L - carried);
            var pouches = (bank?["pouch"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            long slots = pouches.Count(slot => (string)slot["species"] == species);
            if (slots == 0 && pouches.Any(slot => slot["species"] == null || slot["species"].Type == JTokenType.Null)) slots = 1;
            if (otherSeeds) slots = Math.Max(slots, 1);
            return Math.Max(0, slots * slotSeeds - carried);
        }

        /// <summary>One wild seed cycle: a ground cover's stage, a tree's two stages, stretched by the species' stage time.</summary>
        const int WildSeedCap = 10;

        /// <summary>
        /// How a wild species seeds: at most its cap of ripe seeds on a hex, one more each period
        /// (GroundCoverSlots.StageMs for a ground cover, twice that for a wild tree, times the
        /// species' stageTimeMultiplier). A species not native to @region bears half as many.
        /// </summary>
        public static (int cap, long period) WildSeedProfile(SpeciesCatalog.Entry species, string region = "hawaii")
        {
            if (species == null) return (0, GroundCoverSlots.StageMs);
            double stretch = species.stageTimeMultiplier is double m && m > 0 ? m : 1d;
            long period = Math.Max(1, (long)Math.Round(GroundCoverSlots.StageMs * (species.isGroundCover ? 1 : 2) * stretch));
            return (species.Status(region) == "native" ? WildSeedCap : WildSeedCap / 2, period);
        }

        /// <summary>
        /// The clock a hex's wild seeds of a species count from: its wildHarvests mark when one was
        /// taken, otherwise the oldest seedsFrom of its wild slots; null when neither is known.
        /// </summary>
        public static long? WildSeedClock(JToken world, string cellIndex, string species)
        {
            if (cellIndex == null || species == null) return null;
            if (world?["wildHarvests"]?[cellIndex]?[species] is JValue mark && mark.Type == JTokenType.Integer) return (long)mark;
            return GroundCoverSlots.WildSeedStart(Torlavex.Net.WorldCells.Hex(world, cellIndex), species);
        }

        /// <summary>
        /// The ripe wild seeds of a species on a hex at @now: one per whole period since its seed
        /// clock, up to the cap; none before the clock or without one.
        /// </summary>
        public static int WildSeedsAvailable(JToken world, string cellIndex, string species, SpeciesCatalog.Entry entry, long now, string region = "hawaii")
        {
            if (entry == null || !(WildSeedClock(world, cellIndex, species) is long clock) || now < clock) return 0;
            var (cap, period) = WildSeedProfile(entry, region);
            return (int)Math.Min(cap, (now - clock) / period);
        }

        /// <summary>
        /// The seed clock after @take of @available ripe seeds are collected at @now: the seeds left
        /// stay ripe, and the progress toward the next seed is kept unless the hex was full.
        /// </summary>
        public static long WildHarvestAfter(JToken world, string cellIndex, string species, SpeciesCatalog.Entry entry, long now, long available, long take, string region = "hawaii")
        {
            var (cap, period) = WildSeedProfile(entry, region);
            long left = Math.Max(0, available - Math.Max(0, take));
            long progress = 0;
            if (available < cap && WildSeedClock(world, cellIndex, species) is long clock && now >= clock)
                progress = (now - clock) % period;
            return now - progress - left * period;
        }

        /// <summary>
        /// Why nothing of this species may be planted on the cell, or null: the neighbour's pasture,
        /// buildings, unplantable ground; for a tree a fence post or a standing dead tree; for a
        /// ground cover a hex whose cover slots are all taken.
        /// </summary>
        public static string PlantingBlocker(SiteData.Cell cell, JToken state, bool fenced, SpeciesCatalog.Entry species, bool standingDead = false)
        {
            if (cell == null) return "outside-play-area";
            if (cell.pasture != null) return "neighbor-pasture";
            if (cell.infrastructure != null && cell.infrastructure.Count > 0) return "infrastructure";
            if (!cell.plantable || cell.excluded) return "not-plantable";
            if (species == null) return "unknown-species";
            if (species.isGroundCover)
                return GroundCoverSlots.SlotsUsed(cell, state) >= GroundCoverSlots.MaxPerHex ? "occupied" : null;
            if (fenced) return "fence-post";
            return standingDead ? "dead-tree" : null;
        }

        /// <summary>
        /// Why the cell may not be fertilized, or null: the neighbour's pasture, a hex with no plant,
        /// or one fertilized already.
        /// </summary>
        public static string FertilizeBlocker(SiteData.Cell cell, JToken state)
        {
            if (cell == null) return "outside-play-area";
            if (cell.pasture != null) return "neighbor-pasture";
            if (Residents(state).Count == 0) return "plant-required";
            return state?["fertilized"] is JValue { Type: JTokenType.Boolean } done && (bool)done ? "already-fertilized" : null;
        }

        /// <summary>
        /// Whether an offset (meters from the cell centre) lies inside the cell's boundary; NaN or
        /// infinite offsets never do. A cell without a boundary takes only its centre.
        /// </summary>
        public static bool PlantPositionInside(SiteData.Cell cell, double x, double z)
        {
            if (cell == null || double.IsNaN(x) || double.IsNaN(z) || double.IsInfinity(x) || double.IsInfinity(z)) return false;
            if (cell.boundary == null || cell.boundary.Count < 3) return x == 0 && z == 0;
            return PointInPolygon(cell.ExactX + x, cell.ExactZ + z, cell.boundary.Select(p => ((double)p.x, (double)p.z)).ToList());
        }

        /// <summary>Even-odd test of a point against a ring of (x, z) corners.</summary>
        public static bool PointInPolygon(double px, double pz, IReadOnlyList<(double, double)> ring)
        {
            bool inside = false;
            if (ring == null) return false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i];
                var b = ring[j];
                if ((a.Item2 > pz) != (b.Item2 > pz)
                    && px < (b.Item1 - a.Item1) * (pz - a.Item2) / (b.Item2 - a.Item2) + a.Item1) inside = !inside;
            }
            return inside;
        }

        /// <summary>A 32-bit FNV-1a hash of the world seed and the texts, for choices that stay the same for a plant.</summary>
        static uint Mix(uint seed, params string[] texts)
        {
            uint hash = 2166136261u ^ seed;
            unchecked
            {
                hash *= 16777619u;
                foreach (string text in texts)
                    foreach (char c in text ?? "") { hash ^= c; hash *= 16777619u; }
            }
            return hash;
        }

        /// <summary>
        /// A seedling's leaf colour: one of the species' leafColors picked from the world seed and
        /// the plant id, or null (the species' own leaves) when the catalogue names none.
        /// </summary>
        public static string SeedlingLeafColor(uint seed, SpeciesCatalog.Entry species, string plantId)
        {
            var colors = species?.leafColors;
            if (colors == null || colors.Count == 0) return null;
            return colors[(int)(Mix(seed, "leaf", species.id, plantId) % (uint)colors.Count)];
        }

        /// <summary>
        /// A plant's flower or fruit colour form: one of the species' reproColors picked from the
        /// world seed and the plant id (@form, when one of them, is kept), or null when the
        /// catalogue names none.
        /// </summary>
        public static string ReproColor(uint seed, SpeciesCatalog.Entry species, string plantId, string form)
        {
            var forms = species?.reproColors;
            if (forms == null || forms.Count == 0) return null;
            if (form != null && forms.Contains(form)) return form;
            return forms[(int)(Mix(seed, "repro", species.id, plantId) % (uint)forms.Count)];
        }

        /// <summary>
        /// Why a fence post may not stand on the cell, or null: the neighbour's pasture, buildings,
        /// ground outside play, a tree growing there, or a mapped canopy not yet removed.
        /// </summary>
        public static string PostPlacementProblem(SiteData.Cell cell, JToken state, ICollection<string> removed)
        {
            if (cell == null) return "outside-play-area";
            if (cell.pasture != null) return "neighbor-pasture";
            if (cell.infrastructure != null && cell.infrastructure.Count > 0) return "infrastructure";
            if (cell.excluded) return "not-plantable";
            if (state?["plants"]?["trees"] is JArray trees && trees.OfType<JObject>().Any()) return "existing-canopy";
            if (cell.canopies != null && cell.canopies.Any(id => removed == null || !removed.Contains(id))) return "existing-canopy";
            return null;
        }

        /// <summary>
        /// The cells of a fence from one cell to another: the hexes a straight line between their
        /// centres crosses, each once and neighbour to the one before, starting at @from and ending
        /// at @to. The refusal is the first cell without an existing post where a post may not stand.
        /// </summary>
        public static (List<string> route, string reason) FenceRoute(SiteData.Cell from, SiteData.Cell to, SiteData site, CellLocator locator, Torlavex.Net.WorldCells.View cells, ICollection<string> removed)
        {
            var route = new List<string>();
            if (from == null || to == null) return (route, "outside-play-area");
            route.Add(from.index);
            if (from != to)
            {
                double dx = to.ExactX - from.ExactX, dz = to.ExactZ - from.ExactZ;
                double length = Math.Sqrt(dx * dx + dz * dz);
                // Quarter-metre steps along the line; each new hex must touch the one before.
                int steps = Math.Max(1, (int)Math.Ceiling(length / 0.25));
                var current = from;
                for (int i = 1; i <= steps; i++)
                {
                    double t = (double)i / steps;
                    var at = i == steps ? to : (locator ?? CellLocator.For(site)).Find((float)(from.ExactX + dx * t), (float)(from.ExactZ + dz * t));
                    if (at == null) return (route, "outside-play-area");
                    if (at == current) continue;
                    if (current.neighbors?.Contains(at.index) != true)
                    {
                        // The line slipped past a corner: step through a shared neighbour.
                        var bridge = current.neighbors?.Where(id => at.neighbors?.Contains(id) == true)
                            .Select(id => site.CellsByIndex.TryGetValue(id, out var c) ? c : null).FirstOrDefault(c => c != null);
                        if (bridge == null) return (route, "not-adjacent");
                        route.Add(bridge.index);
                    }
                    route.Add(at.index);
                    current = at;
                }
            }
            var posts = new HashSet<string>(((cells?.World?["fencePosts"] as JArray) ?? new JArray()).Select(p => (string)p), StringComparer.Ordinal);
            foreach (string id in route)
            {
                if (posts.Contains(id)) continue;
                if (!site.CellsByIndex.TryGetValue(id, out var cell)) return (route, "outside-play-area");
                string problem = PostPlacementProblem(cell, cells?[id], removed);
                if (problem != null) return (route, problem);
            }
            return (route, null);
        }

        /// <summary>
        /// Why the line between two cells may not be mended, or null: a line that stands needs no
        /// mending, a line that is not broken cannot be found, and a broken line of the fence that
        /// stood before play is past mending.
        /// </summary>
        public static string MendProblem(ICollection<string> standing, ICollection<string> broken, ICollection<string> oldLines, string from, string to)
        {
            string key = SegmentKey(from, to);
            if (standing.Contains(key)) return "fence-exists";
            if (!broken.Contains(key)) return "line-not-found";
            return oldLines.Contains(key) ? "past-mending" : null;
        }

        /// <summary>
        /// Whether a broken line is still one: not standing again, and both its posts still there.
        /// </summary>
        public static bool ImStanding(ICollection<string> standing, ICollection<string> posts, string key)
        {
            if (key == null || standing.Contains(key)) return false;
            var ends = key.Split('|');
            return ends.Length == 2 && posts.Contains(ends[0]) && posts.Contains(ends[1]);
        }
            /// <summary>The culture every number the player reads is written in (1,000 and 2:30 PM).</summary>
        public static readonly CultureInfo Numbers = CultureInfo.GetCultureInfo("en-US");

        /// <summary>A whole count with thousands separators, as the player reads it: 1234 gives "1,234".</summary>
        public static string Count(long count) => count.ToString("N0", Numbers);

        /// <summary>A count in at most four characters: 999, 1.2k, 12k, 1.2M.</summary>
        public static string CompactCount(long count)
        {
            long size = Math.Abs(count);
            if (size < 1000) return count.ToString(Numbers);
            if (size < 10000) return (Math.Floor(count / 100d) / 10d).ToString("0.#", Numbers) + "k";
            if (size < 1000000) return Math.Floor(count / 1000d).ToString("0", Numbers) + "k";
            if (size < 10000000) return (Math.Floor(count / 100000d) / 10d).ToString("0.#", Numbers) + "M";
            return Math.Floor(count / 1000000d).ToString("0", Numbers) + "M";
        }

        /// <summary>A length with one decimal, as the info card writes heights: 1.25 gives "1.3".</summary>
        public static string OneDecimal(double value) => value.ToString("0.0", Numbers);

        /// <summary>Every seed the player carries at @t: each catalogue species and each species a stock row names, once.</summary>
        public static int TotalCarried(JObject bank, SpeciesCatalog catalog, long t, long halfLife)
        {
            var species = new HashSet<string>(StringComparer.Ordinal);
            if (catalog != null) foreach (var entry in catalog.Species) species.Add(entry.id);
            foreach (JObject row in CarriedStocks(bank)) if ((string)row["species"] is string id) species.Add(id);
            if (bank?["legacyFresh"] is JObject legacy) foreach (var pair in legacy) species.Add(pair.Key);
            long total = species.Sum(id => SeedCount(bank, id, t, halfLife));
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// How many seeds a plant holds when full: its seed anchor's cap (an enhanced plant's anchor
        /// carries its raised cap); 0 for a plant that bears none.
        /// </summary>
        public static int SeedCapacity(JObject plant, bool enhanced)
        {
            if (!Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(plant, out var anchor) || !(anchor.Cap > 0)) return 0;
            return (int)Math.Floor(anchor.Cap);
        }

        /// <summary>
        /// A plant's height now and, for a plant that stands (not a ground cover), the height it
        /// stands at: a mapped tree's measured height, else the stage height of @heights (stages 1
        /// to 5) at its growth; null when neither is known.
        /// </summary>
        public static (double? now, double? stand) PlantHeights(JObject plant, SpeciesCatalog.Entry species, double[] heights, double? mapped)
        {
            double? now = mapped;
            if (now == null && heights != null && heights.Length > 0)
            {
                int stage = Math.Max(1, Math.Min(heights.Length, (int?)plant?["growth"] ?? 1));
                now = heights[stage - 1];
            }
            if (now is double h && !(h > 0)) now = null;
            return (now, species != null && species.isGroundCover ? null : now);
        }

        /// <summary>A plant's full-grown height: the last authored stage height, else the catalogue's mature height.</summary>
        static double? Adult(JObject plant, SpeciesCatalog.Entry species, IReadOnlyList<float> authored)
        {
            if (authored != null && authored.Count > 0 && authored[authored.Count - 1] > 0)
                return authored[authored.Count - 1] * ((double?)plant?["proportionalScale"] ?? 1d) * ((double?)plant?["heightFactor"] ?? 1d);
            return species != null && species.matureHeightMeters > 0 ? species.matureHeightMeters : (double?)null;
        }

        /// <summary>The adult height as the card shows it ("8.0 m"), or null when unknown; a mapped tree shows none.</summary>
        public static string AdultHeight(JObject plant, SpeciesCatalog.Entry species, float[] authored) =>
            (bool?)plant?["preExisting"] == true ? null : Adult(plant, species, authored) is double adult ? OneDecimal(adult) + " m" : null;

        /// <summary>The note beside the adult height: where it comes from when it is the catalogue's and not the plant's own model.</summary>
        public static string AdultHeightTooltip(JObject plant, SpeciesCatalog.Entry species, float[] authored)
        {
            if ((bool?)plant?["preExisting"] == true || authored != null && authored.Length > 0) return null;
            return species != null && species.matureHeightMeters > 0 ? "Mature height from the species catalogue." : null;
        }

        /// <summary>The card's height line: "1.2 m of 8.0 m" while growing, "1.2 m" when the adult height is unknown or reached.</summary>
        public static string HeightLine(JObject plant, SpeciesCatalog.Entry species, double[] heights, double? mapped)
        {
            if (!(PlantHeights(plant, species, heights, mapped).now is double now)) return null;
            double? adult = mapped != null ? null
                : heights != null && heights.Length > 0 && heights[heights.Length - 1] > 0 ? heights[heights.Length - 1]
                : species != null && species.matureHeightMeters > 0 ? species.matureHeightMeters : (double?)null;
            return adult is double a && a > now + 0.05 ? $"{OneDecimal(now)} m of {OneDecimal(a)} m" : $"{OneDecimal(now)} m";
        }

        /// <summary>How many plants of a species the hex holds in the given part ("tree" or "groundCover").</summary>
        public static int SpeciesIn(JToken state, string species, string kind) =>
            species == null ? 0 : Entries(state).Count(e => e.Kind == kind && (string)e.Plant["species"] == species);

        /// <summary>Whether the hex's life is over: it holds dead trees and no living plant.</summary>
        public static bool LifeDead(JToken state) => Entries(state).Count == 0 && FallenTrees.DeadTrees(state).Any();

        /// <summary>
        /// The tree the player may move: a planted tree, not mapped and not rooted on a trunk, named
        /// by @residentId; with no id, the hex's only tree when it is such a tree.
        /// </summary>
        public static JObject MovableTree(JToken state, string residentId)
        {
            var trees = Entries(state).Where(e => e.Kind == "tree").Select(e => e.Plant).ToList();
            JObject tree = residentId != null ? trees.FirstOrDefault(t => (string)t["id"] == residentId) : trees.Count == 1 ? trees[0] : null;
            if (tree == null || (bool?)tree["preExisting"] == true) return null;
            if (tree["hostTrunk"]?.Type == JTokenType.String || FallenTrees.FootCm(tree) > 0) return null;
            return tree;
        }

        /// <summary>
        /// An offset from the cell centre pulled back inside the cell: unchanged when inside,
        /// otherwise the farthest point toward the centre along the same line that is.
        /// </summary>
        public static (double x, double z) ClampPlantOffset(SiteData.Cell cell, double x, double z)
        {
            if (cell == null || PlantPositionInside(cell, x, z)) return (x, z);
            double inside = 0d, outside = 1d;
            for (int i = 0; i < 30; i++)
            {
                double mid = (inside + outside) / 2;
                if (PlantPositionInside(cell, x * mid, z * mid)) inside = mid; else outside = mid;
            }
            return (x * inside, z * inside);
        }

        /// <summary>The keys of the fence lines that stand (fenceSegments), as an ordinal set.</summary>
        public static HashSet<string> FenceLines(JToken world) =>
            new HashSet<string>(((world?["fenceSegments"] as JArray) ?? new JArray()).Select(s => (string)s).Where(key => key != null), StringComparer.Ordinal);

        /// <summary>
        /// A pair verb's targets read as lines: [a, b, c, d] gives "a|b" and "c|d". Null for an odd
        /// count, an empty id or a line from a cell to itself.
        /// </summary>
        public static List<string> LinePairs(IReadOnlyList<string> targets)
        {
            if (targets == null || targets.Count % 2 != 0) return null;
            var pairs = new List<string>();
            for (int i = 0; i < targets.Count; i += 2)
            {
                if (string.IsNullOrEmpty(targets[i]) || string.IsNullOrEmpty(targets[i + 1]) || targets[i] == targets[i + 1]) return null;
                pairs.Add(targets[i] + "|" + targets[i + 1]);
            }
            return pairs;
        }

        /// <summary>
        /// Takes a new line for a plan: refused as fence-exists when it stands already (or an earlier
        /// item of the plan took it), otherwise added to @lines.
        /// </summary>
        public static string TakeNewLine(ICollection<string> lines, string a, string b)
        {
            if (a == b) return null;
            string key = SegmentKey(a, b);
            if (lines.Contains(key)) return "fence-exists";
            lines.Add(key);
            return null;
        }

        /// <summary>Why the line between two cells may not be taken down: unknown ends, the neighbour's pasture, or no such line.</summary>
        public static string UnfenceBlocker(ICollection<string> lines, SiteData.Cell a, SiteData.Cell b)
        {
            if (a == null || b == null) return "outside-play-area";
            if (a.pasture != null || b.pasture != null) return "neighbor-pasture";
            return lines.Contains(SegmentKey(a.index, b.index)) ? null : "line-not-found";
        }

        /// <summary>
        /// Why the species may not be planted on the hex now, for the hover feedback: the tutorial's
        /// lock, the planting blocker, a fallen log over it, and the crown space of the placement.
        /// Seeds are not asked about.
        /// </summary>
        public static string PlantFeedback(SiteData site, JObject world, SiteData.Cell cell, SpeciesCatalog.Entry species, string placement, long nowMs)
        {
            if (cell == null) return "outside-play-area";
            if (species == null) return "unknown-species";
            if (world == null) return null;
            if (cell.pasture == null && Tutorial.Of(site, world) is { } tutorial && tutorial.Locked(cell.index, "plant")) return "area-locked";
            var state = Torlavex.Net.WorldCells.Hex(world, cell.index);
            bool fenced = (world["fencePosts"] as JArray)?.Any(p => (string)p == cell.index) == true;
            long time = Math.Max(FallenTrees.RuleTime(world), nowMs);
            string blocker = PlantingBlocker(cell, state, fenced, species, FallenTrees.StandingDead(state, site?.siteId, time, null));
            if (blocker != null) return blocker;
            if (site != null && FallenTrees.LogOver(world, site, cell.index, time, null) != null) return "fallen-log";
            if (world["nextPlantId"] == null) return null;
            return CrownSpace.HexRefusal(world, site, cell, species.isGroundCover, placement ?? "random",
                species.isGroundCover ? null : CrownSpace.RemovedCanopies(world), out _);
        }

        /// <summary>
        /// The closed loops of the fence: every ring of post cell centres (x, z) that its standing
        /// lines close, as the inner faces of the fence drawn as a plane graph. Lines whose posts
        /// are missing or unknown are left out; a line that closes nothing adds no ring.
        /// </summary>
        public static List<List<Vector2>> ClosedFencePolygons(IEnumerable<string> posts, IEnumerable<string> segments, IReadOnlyDictionary<string, SiteData.Cell> cells)
        {
            var postSet = new HashSet<string>(posts ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            var around = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string key in new HashSet<string>(segments ?? Enumerable.Empty<string>(), StringComparer.Ordinal))
            {
                var ends = key?.Split('|');
                if (ends == null || ends.Length != 2 || ends[0] == ends[1] || !postSet.Contains(ends[0]) || !postSet.Contains(ends[1])
                    || cells == null || !cells.ContainsKey(ends[0]) || !cells.ContainsKey(ends[1])) continue;
                foreach (var (from, to) in new[] { (ends[0], ends[1]), (ends[1], ends[0]) })
                {
                    if (!around.TryGetValue(from, out var list)) around[from] = list = new List<string>();
                    if (!list.Contains(to)) list.Add(to);
                }
            }
            Vector2 At(string id) => new Vector2(cells[id].x, cells[id].z);
            // Each post's lines in counter-clockwise order of direction.
            foreach (var pair in around)
            {
                var centre = At(pair.Key);
                pair.Value.Sort((a, b) =>
                {
                    var da = At(a) - centre; var db = At(b) - centre;
                    int order = Math.Atan2(da.y, da.x).CompareTo(Math.Atan2(db.y, db.x));
                    return order != 0 ? order : string.CompareOrdinal(a, b);
                });
            }
            var rings = new List<List<Vector2>>();
            var used = new HashSet<(string, string)>();
            foreach (var start in around.OrderBy(p => p.Key, StringComparer.Ordinal))
                foreach (string first in start.Value)
                {
                    if (used.Contains((start.Key, first))) continue;
                    // Walk the face on the left of each directed line: at every post take the line
                    // just clockwise of the way back.
                    var ring = new List<string>();
                    string from = start.Key, to = first;
                    while (used.Add((from, to)))
                    {
                        ring.Add(from);
                        var next = around[to];
                        int back = next.IndexOf(from);
                        string after = next[(back - 1 + next.Count) % next.Count];
                        from = to;
                        to = after;
                    }
                    var points = ring.Select(At).ToList();
                    double area = 0;
                    for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
                        area += (double)points[j].x * points[i].y - (double)points[i].x * points[j].y;
                    // Inner faces wind counter-clockwise; the outer face of each piece winds the
                    // other way, and a line that closes nothing gives no area.
                    if (area / 2 > 1e-6) rings.Add(points);
                }
            return rings;
        }

        /// <summary>How many closed loops the world's fence makes on the site.</summary>
        public static int ClosedFenceLoops(JToken world, SiteData site) =>
            world == null || site == null ? 0
            : ClosedFencePolygons(((world["fencePosts"] as JArray) ?? new JArray()).Select(p => (string)p),
                ((world["fenceSegments"] as JArray) ?? new JArray()).Select(s => (string)s), site.CellsByIndex).Count;

        /// <summary>The mission step of the world on this site (GameText.Missions).</summary>
        public static int MissionStep(JObject world, SiteData site) => MissionStep(world, () => ClosedFenceLoops(world, site));

        /// <summary>
        /// The mission step (GameText.Missions, 0 to 5) the world has reached: plant a first plant;
        /// plant again once pests took one; after two losses close a fence; with a closed fence,
        /// keep a living planting; fertilize a hex where one grows; then the mission is done. A
        /// closed fence skips the early steps. @loops counts the closed fence loops, asked only
        /// when needed.
        /// </summary>
        public static int MissionStep(JObject world, Func<int> loops)
        {
            if (world == null) return 0;
            int lost = PestKind.All.Sum(kind => PestCounts.Read(world, kind).PlantsLost);
            int planted = 0;
            bool fertilized = false;
            var cells = Torlavex.Net.WorldCells.Of(world);
            if (cells != null)
                foreach (var pair in cells)
                {
                    var own = Residents(pair.Value).Where(p => (string)p["establishment"]?["origin"] == "player").ToList();
                    planted += own.Count;
                    if (own.Count > 0 && pair.Value?["fertilized"] is JValue { Type: JTokenType.Boolean } f && (bool)f) fertilized = true;
                }
            if ((loops?.Invoke() ?? 0) == 0)
                return lost >= 2 ? 2 : lost == 1 ? 1 : 0;
            if (planted == 0) return 3;
            return fertilized ? 5 : 4;
        }
    }
}
