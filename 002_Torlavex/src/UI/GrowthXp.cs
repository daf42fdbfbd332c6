/*
 * Turns a world document into a list of native garden plants with their current stage, then
 * compares stages across samples to report which plants climbed. GrowthXpPlants.Look merges two
 * sources. The first is the settled record of compact hexes, whose plants are read once and cached
 * weakly on the record objects. The second is the live cells, which win for any hex they carry and
 * are read afresh every time. GrowthXpWatcher.Look takes that list, compares each plant with its
 * stage from the last sample and asks Progression which credits it crossed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Play;


namespace Torlavex.UI
{
    /// <summary>
    /// Garden plants, as the experience counts reads them: a world document's own
    /// shape only, never a constructed node. A plant is a plant the moment it is
    /// created, so a shape that does not qualify is skipped here and never becomes
    /// one by being touched.
    /// </summary>
    public static class GrowthXpPlants
    {
        public sealed class Plant
        {
            public readonly string Id;
            public readonly string Species;
            public readonly bool Anchored;
            public readonly WorldAnchors.PlantAnchor Anchor;
            public readonly double Growth;
            public readonly int PeakGrowth;
            public readonly double X;
            public readonly double Z;

            internal Plant(JObject plant)
            {
                Id = (string)plant["id"];
                Species = (string)plant["species"];
                Anchored = WorldAnchors.PlantAnchor.TryRead(plant, out Anchor);
                // An anchored plant takes its growth from the anchor at sample time, so the stored
                // value is 1; an unanchored plant with no growth field also counts as 1.
                Growth = Anchored ? 1d : (double?)plant["growth"] ?? 1d;
                PeakGrowth = Progression.PeakGrowth(plant);
                var position = plant["position"] as JObject;
                // A missing or non-object position leaves both coordinates at 0.
                X = (double?)position?["x"] ?? 0d;
                Z = (double?)position?["z"] ?? 0d;
            }

            /// <summary>The authored stage the body would present now — the same
            /// presenter, so a rise here is the rise at the garden gate.</summary>
            public int StageAt(long now)
            {
                // The cast truncates toward zero, so growth 2.7 presents as stage 2; an anchor
                // evaluation with no growth counts as 1.
                return (int)(Anchored ? WorldAnchors.Evaluate(in Anchor, now).Growth ?? 1d : Growth);
            }
        }

        /// <summary>
        /// Shared empty result, so a record with no qualifying plants is still cached as non-null
        /// and can be told apart from a hex the record lacks.
        /// </summary>
        static readonly Plant[] None = Array.Empty<Plant>();

        // Plants this class read off the same settled record are read once for all
        // of them, and a sample is read off the same snapshot it drew. Weak on both
        // sides: a world is replaced whole, and the old one must be free the moment
        // the console stops holding it.
        static readonly ConditionalWeakTable<WorldCells.Entry, Plant[]> byRecord = new();
        /// <summary>
        /// One array per position in the Hexes' Order; entries for hexes listed in Order but absent
        /// from Map stay null.
        /// </summary>
        static readonly ConditionalWeakTable<WorldCells.Hexes, Plant[][]> byHexes = new();

        /// <summary>One plant as <paramref name="plant"/> is written, or null when it
        /// is not a garden plant — data the game did not create, which is never shown
        /// and never promoted.</summary>
        public static Plant Read(JObject plant)
        {
            return Progression.GrowthXpPlant(plant, "native") ? new Plant(plant) : null;
        }

        /// <summary>
        /// Reads every hex's own plants off the world's settled record ahead of the
        /// first sample, memoised on the record itself.
        /// </summary>
        public static void Keep(JObject world)
        {
            var hexes = WorldCells.CompactOf(world);
            // The table is built only to fill the cache; a world with no compact record does
            // nothing.
            if (hexes != null) TableOf(hexes);
        }

        public static void Look(
            JObject world, Func<string, string> statusOf, long now,
            List<(string Hex, Plant Plant, int Stage)> into)
        {
            // The caller's list is cleared first, so it holds only this sample.
            into.Clear();
            var cells = world?["cells"] as JObject;
            // Created on first use and shared by every AddHex call in this sample.
            List<JObject> residents = null;

            // One settled record carries every hex in it, already ordered by ring and
            // sector, with each hex's own plants memoised across samples.
            var hexes = WorldCells.CompactOf(world);
            if (hexes != null)
            {
                var table = TableOf(hexes);
                var order = hexes.Order;
                // A missing or empty cells object means every record hex comes from the cached
                // table.
                var own = cells != null && cells.Count > 0;

                for (var i = 0; i < order.Length; i++)
                {
                    // The live document is the newer answer for any hex it carries,
                    // loaded or produced — the record's copy of the same hex is
                    // settled history, not a competing one.
                    if (own && hexes.Map.ContainsKey(order[i]) && cells[order[i]] is { } token)
                    {
                        AddHex(token, order[i], statusOf, now, into, ref residents);
                        continue;
                    }
                    var plants = table[i];
                    if (plants == null) continue;
                    foreach (var plant in plants) Add(order[i], plant, statusOf, now, into);
                }
            }

            // Hexes the record does not carry are read from the live document — and
            // this is the whole listing in a document with no baked hexes.
            if (cells == null) return;
            foreach (var hex in cells.Properties())
            {
                // Hexes in the record map were handled above, from either the record or the live
                // cell, so skipping them here keeps a plant from being listed twice. The output
                // lists record hexes in order first, then live-only hexes in document order.
                if (hexes != null && hexes.Map.ContainsKey(hex.Name)) continue;
                AddHex(hex.Value, hex.Name, statusOf, now, into, ref residents);
            }
        }

        static void Add(string hex, Plant plant, Func<string, string> statusOf,
            long now, List<(string, Plant, int)> into)
        {
            // Status is checked at every sample rather than cached with the plant, so a species
            // that changes status takes effect on the next Look without a rebuild.
            if (statusOf(plant.Species) == "native")
                into.Add((hex, plant, plant.StageAt(now)));
        }

        static void AddHex(JToken hex, string id, Func<string, string> statusOf,
            long now, List<(string, Plant, int)> into, ref List<JObject> residents)
        {
            residents ??= new List<JObject>();
            PlantEcology.ResidentsInto(hex, residents);
            foreach (var item in residents)
            {
                // Live plants are read afresh each sample and never cached.
                var plant = Read(item);
                if (plant != null) Add(id, plant, statusOf, now, into);
            }
            // Cleared after every hex, so each ResidentsInto call starts from an empty list.
            residents.Clear();
        }

        static Plant[][] TableOf(WorldCells.Hexes hexes)
        {
            if (byHexes.TryGetValue(hexes, out var cached)) return cached;

            var order = hexes.Order;
            var table = new Plant[order.Length][];
            var residents = new List<JObject>();
            // Plants come from the per-record cache, so a new Hexes that reuses earlier Entry
            // objects rebuilds only this table.
            for (var i = 0; i < order.Length; i++)
                if (hexes.Map.TryGetValue(order[i], out var record))
                    table[i] = PlantsOf(record, residents);

            // AddOrUpdate replaces an existing entry for the same key instead of throwing as Add
            // would.
            byHexes.AddOrUpdate(hexes, table);
            return table;
        }

        static Plant[] PlantsOf(WorldCells.Entry record, List<JObject> residents)
        {
            if (byRecord.TryGetValue(record, out var cached)) return cached;

            PlantEcology.ResidentsInto(WorldCells.HexOfRecord(record), residents);
            List<Plant> plants = null;
            foreach (var item in residents)
            {
                var plant = Read(item);
                if (plant != null) (plants ??= new List<Plant>()).Add(plant);
            }
            residents.Clear();

            // Only plants that pass Read are kept; with none at all, the result is the shared
            // empty array.
            var result = plants?.ToArray() ?? None;
            byRecord.AddOrUpdate(record, result);
            return result;
        }
    }

    /// <summary>
    /// What the overlay remembers between samples of one world: the stage each
    /// plant presented when it was last watched, in the same stage units the body
    /// grew by. An id the world no longer carries simply never arrives.
    /// </summary>
    public sealed class GrowthXpWatcher
    {
        /// <summary>
        /// Stage of each plant id at the last sample; only ids present in that sample are kept.
        /// </summary>
        Dictionary<string, int> stages =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch dictionary filled during a sample and swapped in at its end.
        /// </summary>
        Dictionary<string, int> spare =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Look returns this very list, so the next call replaces its contents and a caller that
        /// keeps results must copy them.
        /// </summary>
        readonly List<(string Hex, GrowthXpPlants.Plant Plant, string Kind)> rises =
            new List<(string, GrowthXpPlants.Plant, string)>();

        public void Reset()
        {
            // After this, every plant's next sighting counts as its first.
            stages.Clear();
        }

        public int Watched => stages.Count;

        /// <summary>
        /// Records <paramref name="plants"/> as present and returns what has
        /// presented since the last sample — one entry per credit a climb crossed,
        /// with the kind of credit each one earned.
        /// </summary>
        public IReadOnlyList<(string Hex, GrowthXpPlants.Plant Plant, string Kind)> Look(
            IEnumerable<(string Hex, GrowthXpPlants.Plant Plant, int Stage)> plants)
        {
            rises.Clear();
            spare.Clear();

            foreach (var (hex, plant, now) in plants)
            {
                var id = plant?.Id;
                // A null plant or id is skipped and not recorded.
                if (id == null) continue;
                // A first sighting only records the stage and earns nothing. When the plant was
                // seen before, the baseline is the higher of its last stage and PeakGrowth: with
                // last stage 2, peak 3 and now 4, GrowthXpKinds receives 3 and 4.
                if (stages.TryGetValue(id, out var before))
                    foreach (var kind in Progression.GrowthXpKinds(
                             Math.Max(before, plant.PeakGrowth), now))
                        rises.Add((hex, plant, kind));
                // A duplicate id in one sample is compared against the same earlier stage each
                // time, and the last occurrence's stage is the one kept.
                spare[id] = now;
            }

            // Swapped rather than rebuilt, so every sample reuses the same two
            // dictionaries.
            (stages, spare) = (spare, stages);
            // A plant missing from this sample drops out of the new stages, so when it returns it
            // counts as newly seen and earns nothing that sample.
            return rises;
        }
    }
}
