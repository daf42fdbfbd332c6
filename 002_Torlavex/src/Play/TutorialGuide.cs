/*
 * Reads the tutorials' progress off the world: which hexes a step lets the player select and which
 * the guide marks, how far the backyard's yard is towards its goals (natives grown to the goal's
 * size in every yard hex, no invasive left, enough native species), where seeds are to be had when
 * the pouch is empty, the Soldera goal patches, their fence rings and the posts that may come down,
 * and the orchard's zones. Everything here reads the world document and the tutorial's board
 * (SiteData.TutorialData); nothing writes. A player's plant is one that is neither pre-existing nor
 * from the start map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public static class TutorialGuide
    {
        /// <summary>The backyard's goals, each a row of the goal card.</summary>
        public enum YardGoal { Invasive, Hexes, Species }

        /// <summary>The goal card's rows, in order.</summary>
        public static readonly IReadOnlyList<YardGoal> YardGoals = new[] { YardGoal.Invasive, YardGoal.Hexes, YardGoal.Species };

        /// <summary>How far the yard is: of its hexes, how many hold a native grown to the
        /// goal's stage, how many an invasive plant, how many nothing; the native species
        /// living there against those needed; the hexes still without a native.</summary>
        public readonly struct YardCount
        {
            public readonly int Hexes, Natives, Invasive, Bare, Species, SpeciesNeeded, ToPlant, Stage;

            public YardCount(int hexes, int natives, int invasive, int bare, int species, int speciesNeeded, int toPlant, int stage)
            {
                Hexes = hexes; Natives = natives; Invasive = invasive; Bare = bare;
                Species = species; SpeciesNeeded = speciesNeeded; ToPlant = toPlant; Stage = stage;
            }

            /// <summary>Seeds are wanted while a yard hex still has no native.</summary>
            public bool NeedsSeeds => ToPlant > 0;

            public bool Met(YardGoal goal) => goal switch
            {
                YardGoal.Invasive => Invasive == 0,
                YardGoal.Hexes => Natives >= Hexes,
                YardGoal.Species => Species >= SpeciesNeeded,
                _ => false,
            };
        }

        // ----- reading the world -----

        static IEnumerable<JObject> PlantsIn(JObject world, string hex) =>
            world == null || hex == null ? Enumerable.Empty<JObject>() : SiteRules.Residents(WorldCells.Hex(world, hex));

        static bool Living(JObject plant) => plant["diedAt"] == null || plant["diedAt"].Type == JTokenType.Null;

        internal static bool PlayerPlant(JObject plant) =>
            (bool?)plant["preExisting"] != true && plant["establishment"]?["startMap"]?.Type != JTokenType.String;

        static string StatusOf(SpeciesCatalog catalog, JObject plant, string region) =>
            SoilValue.StatusOf(catalog, (string)plant["species"], region);

        static int Growth(JObject plant) => (int?)plant["growth"] ?? 0;

        static long Seeds(JObject plant) => (long?)plant["seeds"] ?? 0;

        static bool HoldsNative(JObject world, string hex, SpeciesCatalog catalog, string region, int stage) =>
            PlantsIn(world, hex).Any(p => Living(p) && Growth(p) >= stage && StatusOf(catalog, p, region) == "native");

        static bool HoldsInvasive(JObject world, string hex, SpeciesCatalog catalog, string region) =>
            PlantsIn(world, hex).Any(p => Living(p) && StatusOf(catalog, p, region) == "invasive");

        internal static bool HoldsPlayerPlant(JObject world, string hex) => PlantsIn(world, hex).Any(p => Living(p) && PlayerPlant(p));

        static List<string> Strings(JToken array) =>
            (array as JArray)?.Select(t => (string)t).Where(s => s != null).ToList() ?? new List<string>();

        /// <summary>The backyard's first hexes: the start hex, then area2.</summary>
        static IEnumerable<string> Area(Tutorial tutorial) => tutorial.Site.area2.Prepend(tutorial.Site.startHex);

        // ----- the backyard -----

        /// <summary>The yard against its goals, read from the world.</summary>
        public static YardCount CountYard(JObject world, SiteData site, Tutorial tutorial, SpeciesCatalog catalog)
        {
            var board = tutorial?.Site;
            var yard = board?.yard ?? new List<string>();
            string region = site?.Region;
            int stage = board?.goal?.stage ?? 3;
            int natives = 0, invasive = 0, bare = 0, toPlant = 0;
            var species = new HashSet<string>(StringComparer.Ordinal);
            foreach (var hex in yard)
            {
                var living = PlantsIn(world, hex).Where(Living).ToList();
                if (living.Count == 0) bare++;
                if (living.Any(p => Growth(p) >= stage && StatusOf(catalog, p, region) == "native")) natives++;
                if (living.Any(p => StatusOf(catalog, p, region) == "invasive")) invasive++;
                if (!living.Any(p => StatusOf(catalog, p, region) == "native")) toPlant++;
                foreach (var p in living)
                    if (StatusOf(catalog, p, region) == "native" && (string)p["species"] is { } id) species.Add(id);
            }
            return new YardCount(yard.Count, natives, invasive, bare, species.Count, board?.goal?.nativeSpecies ?? 4, toPlant, stage);
        }

        /// <summary>Whether any of the hexes holds an invasive plant.</summary>
        public static bool AnyWeeds(JObject world, SiteData site, IEnumerable<string> hexes, SpeciesCatalog catalog) =>
            hexes != null && hexes.Any(hex => HoldsInvasive(world, hex, catalog, site?.Region));

        /// <summary>
        /// The hexes the step lets the player select, or null where the tutorial does not limit
        /// the selection: the backyard's guided hexes before the yard opens, then the yard.
        /// </summary>
        public static HashSet<string> Selectable(Tutorial tutorial, JObject world, SiteData site, SpeciesCatalog catalog)
        {
            if (tutorial == null || !tutorial.IsBackyard || tutorial.Won) return null;
            if (tutorial.StepId == "yard") return new HashSet<string>(tutorial.Site.yard, StringComparer.Ordinal);
            var guided = tutorial.GuideHexes(hex => HoldsPlayerPlant(world, hex));
            return guided.Count == 0 ? null : new HashSet<string>(guided, StringComparer.Ordinal);
        }

        /// <summary>
        /// The hexes the guide marks: on the yard step, those still short of the marked goal;
        /// in Soldera, the goal patch hexes still to grow; in the orchard, the zone in play's
        /// hexes without a plant; otherwise the backyard's guided hexes.
        /// </summary>
        public static List<string> Hexes(Tutorial tutorial, JObject world, SiteData site, SpeciesCatalog catalog,
            IEnumerable<string> selection = null, YardGoal? marked = null)
        {
            if (tutorial == null || tutorial.Won) return new List<string>();
            string region = site?.Region;
            if (tutorial.IsSoldera) return SolderaHexes(tutorial, world, site, catalog).ToList();
            if (tutorial.IsOrchard)
            {
                var zone = tutorial.StepId == "next" ? OrchardSecondZone(tutorial.Site, site) : OrchardFirstZone(tutorial.Site, site);
                return zone?.hexes?.Where(hex => !HoldsPlayerPlant(world, hex)).ToList() ?? new List<string>();
            }
            if (tutorial.StepId == "yard" && marked is { } goal)
            {
                int stage = tutorial.Site.goal?.stage ?? 3;
                return tutorial.Site.yard.Where(hex => goal switch
                {
                    YardGoal.Invasive => HoldsInvasive(world, hex, catalog, region),
                    YardGoal.Hexes => !HoldsNative(world, hex, catalog, region, stage),
                    _ => !HoldsNative(world, hex, catalog, region, 0),
                }).ToList();
            }
            return tutorial.GuideHexes(hex => HoldsPlayerPlant(world, hex)).ToList();
        }

        /// <summary>How many of the backyard's first hexes hold a plant of the player's, of all.</summary>
        public static (int, int) AreaProgress(Tutorial tutorial, JObject world, SiteData site, SpeciesCatalog catalog)
        {
            var area = Area(tutorial).Where(hex => hex != null).Distinct().ToList();
            return (area.Count(hex => HoldsPlayerPlant(world, hex)), area.Count);
        }

        /// <summary>The first of the player's plants in the backyard's hexes that has seeds to
        /// collect; null when none has.</summary>
        public static string PlayerPlantWithSeeds(JObject world, Tutorial tutorial)
        {
            if (tutorial == null) return null;
            return Area(tutorial).Concat(tutorial.Site.yard).Distinct()
                .FirstOrDefault(hex => PlantsIn(world, hex).Any(p => Living(p) && PlayerPlant(p) && Seeds(p) > 0));
        }

        /// <summary>The first hex of the tutorial's with a native plant that has seeds; null when
        /// none has.</summary>
        public static string NativePlantWithSeeds(JObject world, Tutorial tutorial, SpeciesCatalog catalog, string region)
        {
            if (tutorial == null) return null;
            return Area(tutorial).Concat(tutorial.Site.yard).Distinct()
                .FirstOrDefault(hex => PlantsIn(world, hex).Any(p => Living(p) && Seeds(p) > 0 && StatusOf(catalog, p, region) == "native"));
        }

        /// <summary>Whether the pouch carries no seeds of a species that is not invasive.</summary>
        public static bool PouchEmpty(JObject world, SpeciesCatalog catalog, string region)
        {
            var bank = world?["seedBank"] as JObject;
            foreach (var row in (bank?["carried"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var species = (string)row["species"];
                if (species == null || SoilValue.StatusOf(catalog, species, region) == "invasive") continue;
                if (((long?)row["dry"] ?? 0) > 0 || Holds(row["fresh"])) return false;
            }
            return true;
        }

        /// <summary>Whether a fresh-seed record holds any seed: a count, or a list of lots.</summary>
        static bool Holds(JToken fresh) => fresh switch
        {
            JValue value when value.Type == JTokenType.Integer || value.Type == JTokenType.Float => (double)value > 0,
            JArray lots => lots.Any(lot => lot is JObject o ? ((double?)o["amount"] ?? (double?)o["count"] ?? 0) > 0 : Holds(lot)),
            JObject lot => ((double?)lot["amount"] ?? (double?)lot["count"] ?? 0) > 0,
            _ => false,
        };

        /// <summary>Where to get seeds when the pouch has none: a native plant with seeds;
        /// null while the pouch still carries some (or no native has seeds).</summary>
        public static string EmptyPouchSeeds(Tutorial tutorial, JObject world, SiteData site, SpeciesCatalog catalog) =>
            PouchEmpty(world, catalog, site?.Region) ? NativePlantWithSeeds(world, tutorial, catalog, site?.Region) : null;

        /// <summary>
        /// The wait for the first seeds on the collect step, Tutorial.FirstSeedSeconds from the
        /// moment it was first asked: the share waited and the seconds left; null off the
        /// collect step. The start is kept in the caller's wait, which it clears to start again.
        /// </summary>
        public static (float fraction, double secs)? FirstSeedCountdown(JObject world, Tutorial tutorial, long now, bool ready,
            ref (long, double)? wait)
        {
            if (tutorial == null || tutorial.StepId != "collect") return null;
            if (ready) return (1f, 0d);
            wait ??= (now, Tutorial.FirstSeedSeconds);
            var (start, seconds) = wait.Value;
            double left = Math.Max(0d, seconds - (now - start) / 1000d);
            return (Mathf.Clamp01((float)(1d - left / Math.Max(1e-6, seconds))), left);
        }

        // ----- Soldera -----

        /// <summary>One goal patch's hexes; none past the last patch.</summary>
        public static IEnumerable<string> SolderaGoalPatch(SiteData.TutorialData board, int patch) =>
            board?.goal?.patches is { } patches && patch >= 0 && patch < patches.Length && patches[patch] != null
                ? patches[patch] : Enumerable.Empty<string>();

        /// <summary>The open patch, planted without a fence.</summary>
        public static IEnumerable<string> SolderaOpenPatch(SiteData.TutorialData board) =>
            board?.openPatch ?? Enumerable.Empty<string>();

        /// <summary>
        /// The fence ring around one goal patch: the board's ring posts nearer to that patch than
        /// to any other, in the ring's order.
        /// </summary>
        public static List<string> SolderaFenceRing(SiteData.TutorialData board, int patch, SiteData site)
        {
            var patches = board?.goal?.patches;
            if (board?.ring == null || patches == null || patch < 0 || patch >= patches.Length) return new List<string>();
            if (patches.Length == 1) return new List<string>(board.ring);
            Vector2? Centre(string[] hexes)
            {
                var cells = (hexes ?? Array.Empty<string>()).Where(site.CellsByIndex.ContainsKey).Select(h => site.CellsByIndex[h]).ToList();
                if (cells.Count == 0) return null;
                return new Vector2(cells.Average(c => c.x), cells.Average(c => c.z));
            }
            var centres = patches.Select(Centre).ToList();
            if (centres[patch] is not { } own) return new List<string>();
            return board.ring.Where(post => site.CellsByIndex.TryGetValue(post, out var cell)
                && centres.Select((c, i) => (c, i)).Where(p => p.c.HasValue)
                    .OrderBy(p => Vector2.Distance(p.c.Value, new Vector2(cell.x, cell.z))).First().i == patch).ToList();
        }

        /// <summary>The goal patches' hexes that do not yet hold a native grown to the goal's
        /// stage, patch by patch.</summary>
        public static IEnumerable<string> SolderaHexes(Tutorial tutorial, JObject world, SiteData site, SpeciesCatalog catalog)
        {
            if (tutorial?.Site?.goal?.patches == null || world == null) return Enumerable.Empty<string>();
            int stage = tutorial.Site.goal.stage;
            return tutorial.Site.goal.patches.Where(p => p != null).SelectMany(p => p)
                .Where(hex => !HoldsNative(world, hex, catalog, site?.Region, stage)).Distinct().ToList();
        }

        /// <summary>How many goal hexes hold a native grown to the goal's stage, at most hexes.</summary>
        public static int SolderaGoalCount(JObject world, SiteData site, Tutorial tutorial, SpeciesCatalog catalog, int hexes)
        {
            if (tutorial?.Site?.goal?.patches == null) return 0;
            int stage = tutorial.Site.goal.stage;
            int count = tutorial.Site.goal.patches.Where(p => p != null).SelectMany(p => p).Distinct()
                .Count(hex => HoldsNative(world, hex, catalog, site?.Region, stage));
            return Math.Min(count, hexes);
        }

        /// <summary>The player's fence posts on the patches' rings once every plant of the
        /// player's in the patches has grown past what goats eat (Tutorial.GoatSafeStage); none
        /// before.</summary>
        public static HashSet<string> SolderaSafeFencePosts(JObject world, SiteData site, Tutorial tutorial)
        {
            var safe = new HashSet<string>(StringComparer.Ordinal);
            var board = tutorial?.Site;
            if (world == null || board?.goal?.patches == null) return safe;
            var plants = board.goal.patches.Where(p => p != null).SelectMany(p => p)
                .SelectMany(hex => PlantsIn(world, hex)).Where(p => Living(p) && PlayerPlant(p)).ToList();
            if (plants.Count == 0 || plants.Any(p => Growth(p) < Tutorial.GoatSafeStage)) return safe;
            var siteOwn = new HashSet<string>(Strings(world["preExistingFencePosts"]), StringComparer.Ordinal);
            var ring = board.RingSet;
            foreach (var post in Strings(world["fencePosts"]))
                if (!siteOwn.Contains(post) && ring.Contains(post)) safe.Add(post);
            return safe;
        }

        /// <summary>Whether the second goal patch is open to goats: it exists and its ring is
        /// not fenced all round.</summary>
        public static bool SolderaSecondPatchOpen(JObject world, SiteData site, Tutorial tutorial, SpeciesCatalog catalog)
        {
            var board = tutorial?.Site;
            if (world == null || board?.goal?.patches == null || board.goal.patches.Length < 2) return false;
            var ring = SolderaFenceRing(board, 1, site);
            return ring.Count < 3 || !Closed(world, ring);
        }

        /// <summary>Whether every post of the ring stands and every side between neighbours is
        /// fenced.</summary>
        static bool Closed(JObject world, List<string> ring)
        {
            var posts = new HashSet<string>(Strings(world["fencePosts"]), StringComparer.Ordinal);
            var lines = SiteRules.FenceLines(world);
            for (int i = 0; i < ring.Count; i++)
                if (!posts.Contains(ring[i]) || !lines.Contains(SiteRules.SegmentKey(ring[i], ring[(i + 1) % ring.Count])))
                    return false;
            return true;
        }

        /// <summary>Whether the world's wood cannot pay for one more fence line.</summary>
        public static bool SolderaOutOfWood(JObject world, IReadOnlyDictionary<string, long> values)
        {
            if (world == null || values == null || !values.TryGetValue("fence.buildWood", out long cost) || cost <= 0) return false;
            long now = (long?)world["serverNow"] ?? (long?)world["updatedAt"] ?? 0;
            return Materials.WoodNow(world, now, values) < cost;
        }

        /// <summary>The goal patches' hexes whose ring is fenced all round.</summary>
        public static List<string> PlantingFenced(JObject world, SiteData site, SiteData.TutorialData board) =>
            world == null || board?.goal?.patches == null ? new List<string>()
                : Enumerable.Range(0, board.goal.patches.Length).Where(p => SolderaFenceRing(board, p, site) is { Count: >= 3 } ring && Closed(world, ring))
                    .SelectMany(p => SolderaGoalPatch(board, p)).Distinct().ToList();

        /// <summary>Those of the hexes that hold a fence post.</summary>
        public static List<string> Fenced(JObject world, SiteData site, IEnumerable<string> hexes)
        {
            var posts = new HashSet<string>(Strings(world?["fencePosts"]), StringComparer.Ordinal);
            return hexes.Where(posts.Contains).ToList();
        }

        /// <summary>The goats standing inside a goal patch whose ring is fenced all round.</summary>
        public static List<string> GoatsFenced(JObject world, SiteData site, SiteData.TutorialData board)
        {
            var ids = new List<string>();
            if (world?["goats"] is not JArray goats || board?.goal?.patches == null) return ids;
            for (int patch = 0; patch < board.goal.patches.Length; patch++)
            {
                var ring = SolderaFenceRing(board, patch, site);
                if (ring.Count < 3 || !Closed(world, ring)) continue;
                var inside = new HashSet<string>(SolderaGoalPatch(board, patch), StringComparer.Ordinal);
                foreach (var goat in goats.OfType<JObject>())
                    if ((string)goat["currentIndex"] is { } at && inside.Contains(at) && (string)goat["id"] is { } id) ids.Add(id);
            }
            return ids.Distinct().ToList();
        }

        // ----- the orchard -----

        /// <summary>The zone planted first: the first block's first planting zone that is not
        /// the board's next zone.</summary>
        public static SiteData.PlanZone OrchardFirstZone(SiteData.TutorialData board, SiteData site) =>
            site?.planZones?.First?.FirstOrDefault(zone => zone != null && zone.id != board?.nextZone)
            ?? site?.planZones?.First?.FirstOrDefault();

        /// <summary>The zone planted next: the board's next zone, else the first block's second.</summary>
        public static SiteData.PlanZone OrchardSecondZone(SiteData.TutorialData board, SiteData site)
        {
            var zones = site?.planZones?.First;
            if (zones == null) return null;
            return zones.FirstOrDefault(zone => zone != null && zone.id == board?.nextZone) ?? zones.Skip(1).FirstOrDefault();
        }

        /// <summary>A zone's name as a card shows it: its label, else its id.</summary>
        public static string OrchardZoneDisplayName(SiteData.PlanZone zone) =>
            zone == null ? "" : !string.IsNullOrEmpty(zone.label) ? zone.label : zone.id;

        /// <summary>What a zone asks for, in words: "the riparian strip" or "the longan zone";
        /// with plural, "riparian plants" or "longan trees".</summary>
        public static string OrchardZonePhrase(SiteData.PlanZone zone, bool plural)
        {
            if (zone == null) return "";
            bool riparian = zone.kind == "riparian";
            string name = (zone.label ?? zone.id ?? "").ToLowerInvariant();
            if (plural) return riparian ? "riparian plants" : name + " trees";
            return riparian ? "the riparian strip" : "the " + name + " zone";
        }

        /// <summary>
        /// The hint shown over a hex while planting in the orchard: which zone the hex is in and
        /// whether the chosen species belongs there (good); null outside the orchard or a zone.
        /// </summary>
        public static (string text, bool good)? OrchardZoneHint(Tutorial tutorial, SiteData site, string cell, string species, SpeciesCatalog catalog)
        {
            if (tutorial == null || !tutorial.IsOrchard || cell == null) return null;
            if (site?.planZones?.OfHex == null || !site.planZones.OfHex.TryGetValue(cell, out var zone) || zone == null) return null;
            string plays = tutorial.OrchardPlays(species);
            bool fits = plays == null || zone.species == null || zone.species.Count == 0 || zone.species.Contains(plays);
            string name = catalog?.Get(species)?.name ?? species;
            return fits ? (OrchardZoneDisplayName(zone) + ": " + name + " belongs here.", true)
                : (OrchardZoneDisplayName(zone) + " asks for " + OrchardZonePhrase(zone, true) + ".", false);
        }

        /// <summary>Whether a tree stands in the hex: a living tree, not fallen.</summary>
        public static bool OrchardTreeStands(JObject world, SiteData site, string hex) =>
            world != null && SiteRules.Entries(WorldCells.Hex(world, hex)).Any(e => e.Kind == "tree" && Living(e.Plant));

        /// <summary>Whether razing these hexes in the orchard takes a standing tree first.</summary>
        public static bool OrchardRazeTakesTree(Tutorial tutorial, JObject world, SiteData site, IEnumerable<string> hexes) =>
            tutorial != null && tutorial.IsOrchard && !tutorial.Won && hexes != null && hexes.Any(hex => OrchardTreeStands(world, site, hex));

        // ----- the seedlings to ring -----

        /// <summary>
        /// Fills the map with the player's young plants (growth below the goal's stage) in the
        /// tutorial's hexes, by plant id, at their ground position (x, z).
        /// </summary>
        public static void YoungSeedlings(Tutorial tutorial, JObject world, SiteData site, Dictionary<string, Vector2> into)
        {
            into.Clear();
            if (tutorial == null || world == null) return;
            int stage = tutorial.Site.goal?.stage ?? 3;
            var hexes = tutorial.IsSoldera
                ? tutorial.Site.goal?.patches?.Where(p => p != null).SelectMany(p => p) ?? Enumerable.Empty<string>()
                : Area(tutorial).Concat(tutorial.Site.yard);
            foreach (var hex in hexes.Where(h => h != null).Distinct())
                foreach (var plant in PlantsIn(world, hex))
                {
                    if (!Living(plant) || !PlayerPlant(plant) || Growth(plant) >= stage || (string)plant["id"] is not { } id) continue;
                    // The position is the plant's offset from its cell's centre.
                    if (site == null || !site.CellsByIndex.TryGetValue(hex, out var cell)) continue;
                    into[id] = new Vector2((float)(cell.ExactX + ((double?)plant["position"]?["x"] ?? 0)),
                        (float)(cell.ExactZ + ((double?)plant["position"]?["z"] ?? 0)));
                }
        }
    }
}
