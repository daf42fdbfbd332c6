/*
 * Derives a hex's wild ground cover from its saved JSON state, keeping nothing beyond the stored
 * slots and timestamps. GroundCovers reads the cultivated rows, and WildCover reads the wild slots
 * that fit in the budget those rows leave; nearly every other method starts from these two reads.
 * WildSlotStage works out stages from the clock, and WriteWild drops a slot's growth timestamps
 * once it reads full grown. Weed ids pair a species with a per-species number from WildNumbers
 * that skips active weeded marks, and WeedTarget resolves an id by recomputing those numbers.
 * MulchBlocker combines the slot count with the stored mulch expiry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// The wild ground cover of one hex (LIFE.md §5) — the half of the
    /// cover that is whatever grew from seed.  It is derived, never
    /// perpetual state (YOUR-60): the species list is the wild slots
    /// naturalize() filled (≤ 3 − the cultivated cover), a graze is a
    /// timestamp, and which stage any slot shows now follows from the
    /// clock.  Cultivated cover rows live in plants.groundCovers.
    public static class GroundCoverSlots
    {
        /// <summary>
        /// Shared by cultivated rows and wild slots: WildCover's wild budget is whatever the rows
        /// leave of it, and MulchBlocker treats reaching it as a full hex.
        /// </summary>
        public const int MaxPerHex = 3; // ground-cover rows in one cell
        public const string WildPrefix = "wild:"; // WildSlotId's namespace
        public const long StageMs = 65000L; // one stage of wild growth
        /// <summary>
        /// ParseWeedSlot accepts any single digit, then rejects anything above this, so only 0, 1
        /// and 2 name weeds.
        /// </summary>
        public const int WeedSlotMax = 2; // highest slot number a weed id may name
        /// <summary>
        /// MulchBlocker compares against half of this, 1200000 ms.
        /// </summary>
        public const long MulchMs = 2400000L; // one mulch term

        /// The species forms that count as grass (IsGrass).
        public static readonly string[] GrassForms = new[] { "bunchgrass", "stoloniferous-grass" };

        /// One parsed wildCover entry: its species, an optional graze
        /// (stage and time), and the optional sprouted, shaded and
        /// seeded timestamps.
        public readonly struct WildSlot
        {
            public readonly string Species;
            public readonly int? GrazedStage;
            /// <summary>
            /// Read as 0 when the save has no grazedAt. It is only consulted when GrazedStage is
            /// set.
            /// </summary>
            public readonly long GrazedAt;
            public readonly long? SproutedAt;
            public readonly long? ShadedAt;
            public readonly long? SeedsFrom;
            public WildSlot(string species, int? grazedStage, long grazedAt, long? sproutedAt = null, long? shadedAt = null, long? seedsFrom = null)
            {
                Species = species; GrazedStage = grazedStage; GrazedAt = grazedAt;
                SproutedAt = sproutedAt; ShadedAt = shadedAt; SeedsFrom = seedsFrom;
            }
        }

        /// One marked-down invasive grass: the matching N stays with it
        /// — until the mark expires.
        public readonly struct WeededMark
        {
            public readonly string Species;
            public readonly int N;
            public readonly long Until;
            public WeededMark(string species, int n, long until) { Species = species; N = n; Until = until; }
        }

        /// Oldest seedsFrom timestamp among this species' wild slots —
        /// the clock a subordinate row's stage is read off (LIFE.md §5,
        /// YOUR-60).  Grazed slots count too.  A slot of the species
        /// without one makes the start unknown (null).
        public static long? WildSeedStart(Newtonsoft.Json.Linq.JToken state, string speciesId)
        {
            // Stays null when no slot holds the species, so "absent" and "start unknown" both read
            // null. Example: seedsFrom values 500 and 300 give 300, but if any slot of the species
            // lacks seedsFrom the method returns null at once.
            long? oldest = null;
            // The null cell means only a stored wildCover array counts. The wildFill fallback
            // never applies here, though the wild budget still does.
            foreach (var slot in WildCover(null, state))
            {
                if (slot.Species != speciesId) continue;
                if (!(slot.SeedsFrom is long seedsFrom)) return null;
                oldest = oldest is long known ? Math.Min(known, seedsFrom) : seedsFrom;
            }
            return oldest;
        }

        /// The distinct wild species present in a hex — what naturalize()
        /// filled (wild) plus whatever the stored column names, sorted.
        public static List<string> WildSpeciesOfHex(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state)
        {
            // An ordinal set seeded with the cell's stored wild column; a null cell or column
            // starts it empty.
            var ids = new HashSet<string>(cell?.wild ?? new List<string>(), StringComparer.Ordinal);
            foreach (var slot in WildCover(cell, state))
                ids.Add(slot.Species);
            var list = ids.ToList();
            // Ordinal sort, so the order is culture-independent.
            list.Sort(string.CompareOrdinal);
            return list;
        }

        /// <summary>
        /// A null cell or species is never present. A species that is not a ground cover is checked
        /// only against the stored wild column, while a ground cover needs a live wild slot.
        /// </summary>
        public static bool WildPresent(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, SpeciesCatalog.Entry species)
        {
            if (cell == null || species == null) return false;
            if (!species.isGroundCover) return cell.wild?.Contains(species.id) ?? false;
            return WildCover(cell, state).Exists(slot => slot.Species == species.id);
        }

        /// plants.groundCovers — composition rows in slot order.  A row
        /// saved before the array (a lone plants.groundCover) reads as
        /// one.
        public static List<Newtonsoft.Json.Linq.JObject> GroundCovers(Newtonsoft.Json.Linq.JToken state)
        {
            var list = new List<Newtonsoft.Json.Linq.JObject>();
            // A state without a plants object has no cultivated rows.
            if (!(state?["plants"] is Newtonsoft.Json.Linq.JObject plantsObject)) return list;
            // When the groundCovers array exists, it wins over a legacy groundCover object even if
            // it is empty. Array entries that are not objects are skipped.
            if (plantsObject["groundCovers"] is Newtonsoft.Json.Linq.JArray array)
            {
                foreach (var cover in array)
                    if (cover is Newtonsoft.Json.Linq.JObject row)
                        list.Add(row);
            }
            else if (plantsObject["groundCover"] is Newtonsoft.Json.Linq.JObject row)
                list.Add(row);
            return list;
        }

        /// plants.wildCover as slots.  The wild budget is what the
        /// composition rows leave of MaxPerHex — a save that carries
        /// more entries loads only as many as the budget allows.
        /// Without a wildCover array the cell's wildFill stands in,
        /// with no timestamps.  Cells with neither read as empty.
        public static List<WildSlot> WildCover(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state)
        {
            // Example: one cultivated row leaves a budget of 2. Four or more rows would give a
            // negative number, which Max clamps to 0, so no wild slot loads.
            int budget = System.Math.Max(0, MaxPerHex - GroundCovers(state).Count);
            var slots = new List<WildSlot>();
            // Any wildCover array, even an empty one, takes precedence: an empty array means no
            // wild slots, and wildFill is not consulted.
            if (state?["wildCover"] is Newtonsoft.Json.Linq.JArray wildCover)
            {
                foreach (var token in wildCover)
                {
                    if (slots.Count >= budget) break;
                    if (!(token is Newtonsoft.Json.Linq.JObject slot)) continue;
                    // Entries without a string species are skipped and use none of the budget.
                    if ((string)slot["species"] is string species)
                        slots.Add(new WildSlot(
                            species,
                            (int?)slot["grazedStage"],
                            (long?)slot["grazedAt"] ?? 0L,
                            (long?)slot["sproutedAt"],
                            (long?)slot["shadedAt"],
                            (long?)slot["seedsFrom"]));
                }
            }
            else if (cell?.wildFill != null)
                foreach (var id in cell.wildFill)
                {
                    if (slots.Count >= budget) break;
                    // Fallback slots carry no timestamps, so WildSlotStage shows them at their max
                    // stage.
                    slots.Add(new WildSlot(id, null, 0L));
                }
            return slots;
        }

        /// Active weeded:<species> marks.
        /// An unparseable or expired mark is ignored.
        public static List<WeededMark> ActiveWeeded(Newtonsoft.Json.Linq.JToken state, long now)
        {
            var marks = new List<WeededMark>();
            if (!(state?["weeded"] is Newtonsoft.Json.Linq.JArray weeded)) return marks;
            foreach (var token in weeded)
            {
                if (!(token is Newtonsoft.Json.Linq.JObject mark)) continue;
                if ((string)mark["species"] is not string species) continue;
                // n and until must be JSON integers. A float or string mark is ignored like a
                // malformed one.
                if (mark["n"] is null || mark["n"].Type != Newtonsoft.Json.Linq.JTokenType.Integer) continue;
                if (mark["until"] is null || mark["until"].Type != Newtonsoft.Json.Linq.JTokenType.Integer) continue;
                long until = (long)mark["until"];
                // Strictly later than now: a mark whose until equals now has already expired.
                if (until > now) marks.Add(new WeededMark(species, (int)mark["n"], until));
            }
            return marks;
        }

        /// The N of every wild slot: the
        /// lowest not held — that a marked N is skipped is how the
        /// suppression "keeps working".  Per species in hex slot
        /// order, so the first slot of a species reads 0 unless 0 is
        /// marked.
        public static int[] WildNumbers(IReadOnlyList<WildSlot> wild, IReadOnlyList<WeededMark> active)
        {
            // A linear scan of the active marks; a number is held only when both species and N
            // match.
            bool held(string species, int n)
            {
                foreach (var mark in active)
                    if (mark.N == n && mark.Species == species) return true;
                return false;
            }
            var numbers = new int[wild.Count];
            var nextPerSpecies = new Dictionary<string, int>();
            for (int slot = 0; slot < wild.Count; slot++)
            {
                // A slot with a null species is numbered in the same sequence as the empty string.
                string species = wild[slot].Species ?? "";
                nextPerSpecies.TryGetValue(species, out int next);
                while (held(species, next)) next++;
                numbers[slot] = next;
                nextPerSpecies[species] = next + 1;
            }
            return numbers;
        }

        /// <summary>
        /// Convenience form: reads the slots and the marks active at now from the same state, then
        /// numbers them.
        /// </summary>
        public static int[] WildNumbers(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, long now) =>
            WildNumbers(WildCover(cell, state), ActiveWeeded(state, now));

        /// <summary>
        /// Formats the id that ParseWeedSlot takes apart, e.g. ("x", 1) gives "wild:x#1". Numbers
        /// above WeedSlotMax format but won't parse back as weeds.
        /// </summary>
        public static string WildSlotId(string species, int number) => $"{WildPrefix}{species}#{number}";

        /// The wild species taking ground in a hex right now — the
        /// stored column first (its ground covers only while a wild
        /// slot still holds them), then the wild slots' species in hex
        /// slot order.
        public static List<string> WildSpeciesNow(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, SpeciesCatalog catalog)
        {
            var list = new List<string>();
            var slots = WildCover(cell, state);
            // Without a catalog every stored species is kept. With one, a stored ground cover is
            // kept only while some wild slot still holds it.
            foreach (var species in cell?.wild ?? new List<string>())
                if (catalog == null || catalog.Get(species)?.isGroundCover != true ||
                    slots.Exists(slot => slot.Species == species))
                    list.Add(species);
            foreach (var slot in slots)
                if (!list.Contains(slot.Species)) list.Add(slot.Species);
            return list;
        }

        /// Slots in use: species-backed ground-cover rows + wildCover
        /// slots.
        public static int SlotsUsed(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state) =>
            GroundCovers(state).Count + WildCover(cell, state).Count;

        /// <summary>
        /// Ordinal prefix test; null is never a wild id.
        /// </summary>
        public static bool IsWildId(string id) => id != null && id.StartsWith(WildPrefix, StringComparison.Ordinal);

        public static bool IsGrass(SpeciesCatalog.Entry species) =>
            species != null && species.form != null && Array.IndexOf(GrassForms, species.form) >= 0;

        /// A wild grass's v1 maxStage in the dialog's rail: the
        /// species' invasiveness in the region (STAGES.md mapping) —
        /// 4 when invasive, else 5.
        public static int WildMaxStage(SpeciesCatalog.Entry species, string region = "hawaii") =>
            species?.Status(region) == "invasive" ? 4 : 5;

        /// The stage a wild slot shows now (LIFE.md §5): a
        /// grazed slot climbs from its grazed stage, +1 per StageMs
        /// since the graze; a sprouted slot climbs from 1, +1 per
        /// StageMs since it sprouted; both capped at maxStage.  A slot
        /// with neither timestamp is full grown.
        public static int WildSlotStage(WildSlot slot, int maxStage, long now)
        {
            // Example: grazed at stage 2 and now 140000 ms later, 140000 / 65000 = 2, so stage 4,
            // capped at maxStage. A clock earlier than the graze adds nothing.
            if (slot.GrazedStage is int grazedStage)
                return (int)System.Math.Min(maxStage, grazedStage + (now - slot.GrazedAt < 0 ? 0 : FloorDiv(now - slot.GrazedAt, StageMs)));
            // Example: 65000 ms after sprouting gives 1 + 1 = 2. Sprouting is consulted only when
            // the slot has no graze.
            if (slot.SproutedAt is long sproutedAt)
                return (int)System.Math.Min(maxStage, 1 + (now - sproutedAt < 0 ? 0 : FloorDiv(now - sproutedAt, StageMs)));
            return maxStage;
        }

        /// Callers pass a non-negative dividend.
        static long FloorDiv(long a, long b) => a / b;

        /// One grouped wild-cover entry as the dialog's watch rail
        /// shows it (YOUR-61): display facts only — "wild:<species>",
        /// the stored species, its highest live stage and how many
        /// wild slots the species holds.
        public sealed class WildPlant
        {
            public string Id;
            public string Species;
            public string Status;
            public int Slots;
            public int Growth;
        }

        /// Grouped representatives of the hex's wild cover, for the
        /// dialog rail: each species once, its highest-growth slot's
        /// stage, its slot count.
        public static List<WildPlant> WildPlants(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, SpeciesCatalog catalog, long now, string region = "hawaii")
        {
            var plants = new List<WildPlant>();
            // Groups in first-seen slot order with a linear Find per slot; each species keeps its
            // first slot's catalog status.
            foreach (var slot in WildCover(cell, state))
            {
                var speciesEntry = catalog?.Get(slot.Species);
                // The region picks both the max stage and the status, so the same slot can show
                // different stages in different regions.
                int stage = WildSlotStage(slot, WildMaxStage(speciesEntry, region), now);
                var found = plants.Find(p => p.Species == slot.Species);
                if (found != null)
                {
                    found.Slots++;
                    // Growth is the highest stage among the species' slots, and Slots counts every
                    // slot, grown or not.
                    found.Growth = System.Math.Max(found.Growth, stage);
                }
                else
                    plants.Add(new WildPlant
                    {
                        Id = WildPrefix + slot.Species,
                        Species = slot.Species,
                        Slots = 1,
                        Growth = stage,
                        Status = speciesEntry?.Status(region) ?? "native",
                    });
            }
            return plants;
        }

        /// The watch-rail shape of WildPlants — display facts only,
        /// never a handable id.
        public static List<Newtonsoft.Json.Linq.JObject> WildRecords(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, SpeciesCatalog catalog, long now)
        {
            var list = new List<Newtonsoft.Json.Linq.JObject>();
            // A null cell yields no records, even when the state holds a wildCover array.
            if (cell == null) return list;
            // Uses WildPlants' default region and leaves Status out of the record.
            foreach (var plant in WildPlants(cell, state, catalog, now))
                list.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["id"] = plant.Id,
                    ["species"] = plant.Species,
                    ["wild"] = true,
                    ["growth"] = plant.Growth,
                    ["slots"] = plant.Slots,
                });
            return list;
        }

        /// Drop the given species' wild slots from one cell of a raw
        /// cells object and write the remaining slots back.
        public static void RemoveWild(Newtonsoft.Json.Linq.JObject cells, SiteData.Cell cell, ICollection<string> species, SpeciesCatalog catalog, long now, string region = "hawaii")
        {
            // Reads through WildCover, so wildCover entries beyond the wild budget are never read
            // and are absent from the written-back array. cell must be non-null, since its index
            // addresses the raw cells object.
            var wild = WildCover(cell, cells[cell.index]);
            // Keeps every slot whose species is not in the collection, in the original order, then
            // rewrites the whole array.
            WriteWild(cells, cell, wild.FindAll(slot => !species.Contains(slot.Species)), catalog, now, region);
        }

        /// Writes wildCover slots into one cell of a raw cells object,
        /// creating an empty cell entry when the cell had none.
        public static Newtonsoft.Json.Linq.JObject WriteWild(Newtonsoft.Json.Linq.JObject cells, SiteData.Cell cell, IEnumerable<WildSlot> slots, SpeciesCatalog catalog, long now, string region = "hawaii")
        {
            var wild = new Newtonsoft.Json.Linq.JArray();
            foreach (var slot in slots)
            {
                int maxStage = WildMaxStage(catalog?.Get(slot.Species), region);
                var storedSlot = new Newtonsoft.Json.Linq.JObject { ["species"] = slot.Species };
                // Example: a slot sprouted long enough ago to reach maxStage is stored with no
                // grazedStage, grazedAt or sproutedAt, and so keeps reading full grown.
                bool running = WildSlotStage(slot, maxStage, now) < maxStage; // a full-grown slot keeps no growth timestamp
                var grazedStage = slot.GrazedStage;
                var sproutedAt = slot.SproutedAt;
                // A graze wins over a sprout: when both are present, only the graze pair is
                // stored.
                if (running && grazedStage != null) { storedSlot["grazedStage"] = grazedStage.Value; storedSlot["grazedAt"] = slot.GrazedAt; }
                else if (running && sproutedAt != null) { storedSlot["sproutedAt"] = sproutedAt.Value; }
                var shadedAt = slot.ShadedAt;
                // shadedAt and seedsFrom are kept whatever the growth stage.
                if (shadedAt != null) { storedSlot["shadedAt"] = shadedAt.Value; }
                var seedsFrom = slot.SeedsFrom;
                if (seedsFrom != null) { storedSlot["seedsFrom"] = seedsFrom.Value; }
                wild.Add(storedSlot);
            }
            // An existing entry that isn't a JSON object is treated like a missing one and
            // replaced.
            var entry = cells[cell.index] as Newtonsoft.Json.Linq.JObject;
            if (entry == null)
            {
                // A new entry gets empty trees and groundCovers arrays and fertilized false, so
                // its wild budget is the full MaxPerHex.
                cells[cell.index] = entry = new Newtonsoft.Json.Linq.JObject
                {
                    ["plants"] = new Newtonsoft.Json.Linq.JObject
                    {
                        ["trees"] = new Newtonsoft.Json.Linq.JArray(),
                        ["groundCovers"] = new Newtonsoft.Json.Linq.JArray(),
                    },
                    ["fertilized"] = false,
                };
            }
            // Replaces wildCover wholesale and leaves the entry's other fields untouched.
            entry["wildCover"] = wild;
            return entry;
        }

        /// A weed slot id: "wild:" + a
        /// species id, a final '#' and the single digit 0..2, nothing
        /// after, at most 100 characters — anything else was never a
        /// weed.
        public static (string species, int n)? ParseWeedSlot(string slot)
        {
            if (slot == null || slot.Length > 100 || !slot.StartsWith(WildPrefix, StringComparison.Ordinal)) return null;
            // The last '#' is used, so a species id may itself contain '#'.
            int hash = slot.LastIndexOf('#');
            // The '#' must come after a non-empty species and be the second-to-last character.
            // Example: "wild:x#2" has length 8 and '#' at 6, which is 8 − 2 and past the prefix.
            if (hash <= WildPrefix.Length || hash != slot.Length - 2) return null;
            char digit = slot[hash + 1];
            if (digit < '0' || digit > '9') return null;
            int n = digit - '0';
            if (n > WeedSlotMax) return null;
            return (slot.Substring(WildPrefix.Length, hash - WildPrefix.Length), n);
        }

        /// The wild slot a weed POST names, against one parse of the
        /// state: (null, index, species, n) when an invasive grass slot
        /// with that number is there, else the reason with index -1.
        public static (string cell, int index, string species, int n) WeedTarget(
            SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, string slot,
            SpeciesCatalog catalog, string region, long now)
        {
            var parsed = ParseWeedSlot(slot);
            // The first tuple element carries the reason, with null meaning found; every failure
            // returns index -1.
            if (parsed == null) return ("invalid-weed-slot", -1, null, 0);
            var (species, number) = parsed.Value;
            var entry = catalog?.Get(species);
            // Only an invasive grass in the given region is a weed: the entry must exist, have a
            // grass form, and SoilValue.StatusOf must report "invasive".
            if (entry == null || !IsGrass(entry) || SoilValue.StatusOf(catalog, species, region) != "invasive")
                return ("not-a-weed", -1, null, 0);
            var wild = WildCover(cell, state);
            // Numbers are recomputed with the marks active at now, as WildNumbers numbers slots,
            // so an N held by a mark never matches.
            var numbers = WildNumbers(wild, ActiveWeeded(state, now));
            for (int i = 0; i < wild.Count; i++)
                if (wild[i].Species == species && numbers[i] == number) return (null, i, species, number);
            return ("nothing-to-weed", -1, null, 0);
        }

        /// Mulch (YOUR-65) — the shared truth the gate and the cover
        /// base both read (YOUR-66): mulchUntil when it is an integer
        /// timestamp, else no mulch.
        public static long? MulchUntil(Newtonsoft.Json.Linq.JToken state)=>
            state?["mulchUntil"] is Newtonsoft.Json.Linq.JToken token && token.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (long)token : null;

        /// Till-to-mulch's gate (null = mulchHex may run):
        /// nothing-to-mulch when every slot is in use, then
        /// already-mulched while more than half a mulch term is left.
        public static string MulchBlocker(SiteData.Cell cell, Newtonsoft.Json.Linq.JToken state, long now)
        {
            // Checked first, so a full hex reports nothing-to-mulch even while mulched.
            if (SlotsUsed(cell, state) >= MaxPerHex) return "nothing-to-mulch";
            // Example: with half a term at 1200000 ms, 1300000 ms left blocks and exactly 1200000
            // ms does not. An expired or missing mulch never blocks.
            if (MulchUntil(state) is long until && until - now > MulchMs / 2) return "already-mulched";
            return null;
        }
    }
}
