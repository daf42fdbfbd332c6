/*
 * Gives each catalogue species a status once, at construction, and keeps one plant index per world
 * snapshot, keyed weakly by the snapshot's change key. An index is built incrementally from a
 * recent index whose world has a change chain to the new one. Otherwise every hex is read, with
 * the latest index as the earlier one. TryIndex pushes builds onto a worker so callers can poll,
 * and EnhancedFull recomputes enhancement straight from the cells without any index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Play;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>The plants as what they are in the world: the regional status of each catalogue species, the per-hex
    /// plant index built from the world cells, and which plants are enhanced by the variety of species around them.</summary>
    public sealed class PlantEcology
    {
        /// <summary>
        /// Reads species-catalog.json from the site directory; File.ReadAllText throws when it is
        /// absent.
        /// </summary>
        public PlantEcology(SiteData site) : this(site, JObject.Parse(File.ReadAllText(Path.Combine(site.Directory, "species-catalog.json")))) { }

        public PlantEcology(SiteData site, JObject catalog)
        {
            this.site = site;
            this.catalog = new SpeciesCatalog(catalog);
            foreach (JObject specimen in (JArray)catalog["species"])
            {
                var regions = specimen["nativeRegions"] as JArray;
                // A species with no nativeRegions array counts as native everywhere; otherwise it
                // is native only if one entry equals Region exactly.
                bool native = regions == null || regions.Any(r => (string)r == Region);
                // A non-native species is invasive only when isInvasive is literally true; a
                // missing or false flag gives naturalized. A repeated id keeps the last entry's
                // status.
                statusBySpecies[(string)specimen["id"]] = native ? "native" : (bool?)specimen["isInvasive"] == true ? "invasive" : "naturalized";
            }
        }

        /// <summary>The plants living on a cell, trees first, on a fresh list each call.</summary>
        public static List<JObject> Residents(JToken state)
        {
            var list = new List<JObject>();
            var plants = state?["plants"] as JObject;
            if (plants == null) return list;
            if (plants["trees"] is JArray authoredTrees) list.AddRange(authoredTrees.OfType<JObject>());
            list.AddRange(GroundCoverSlots.GroundCovers(state));
            return list;
        }

        /// <summary>Residents into a reused list: trees, then the ground covers, or the single ground cover when there is no list of them.</summary>
        internal static void ResidentsInto(JToken state, List<JObject> list)
        {
            list.Clear();
            if (!(state?["plants"] is JObject plants)) return;
            // Only JObject entries are taken, and all trees come before any ground cover.
            if (plants["trees"] is JArray trees) foreach (JToken t in trees) if (t is JObject jo) list.Add(jo);
            // The single groundCover object is read only when there is no groundCovers array.
            if (plants["groundCovers"] is JArray gcs) { foreach (JToken t in gcs) if (t is JObject jo) list.Add(jo); }
            else if (plants["groundCover"] is JObject g) list.Add(g);
        }

        public System.Collections.Generic.Dictionary<string, bool> Enhanced(string index, WorldCells.View cells)
        {
            var result = new Dictionary<string, bool>();
            // A null view or a hex the site does not know gives an empty result; otherwise the
            // index is built synchronously if needed.
            if (cells == null || !site.CellsByIndex.ContainsKey(index)) return result;
            foreach (PlantIndex.Plant plant in Index(cells).InHex(index))
                if (plant.Id != null && plant.Cell != null) result[plant.Id] = plant.Enhanced;
            return result;
        }

        /// <summary>The index when it is already built (or when there are no workers); otherwise starts building it on a
        /// worker, once per world, and answers false.</summary>
        public bool TryIndex(WorldCells.View cells, out PlantIndex index)
        {
            if (cells == null) cells = NoCells;
            JObject changeKey = cells.Key;
            if (WeakTables.TryGetBuilt(indexes, changeKey, out index)) return true;
            // With no workers, the build happens here on the calling thread, so the answer is
            // always true.
            if (!Workers.Available) { index = Index(cells); return true; }
            // A build already running for this same key is not queued again. A request for any
            // other key replaces the remembered request.
            if (requested != null && !requested.IsCompleted && requestedKey != null && requestedKey.TryGetTarget(out var asked) && asked == changeKey) return false;
            // The key is held weakly so a pending request does not keep an old world alive.
            var target = cells; requestedKey = new System.WeakReference<JObject>(changeKey);
            requested = Workers.Run(() => Index(target));
            return false;
        }

        public PlantIndex Index(WorldCells.View cells)
        {
            if (cells == null) cells = NoCells;
            JObject changeKey = cells.Key;
            // A hit returns the stored Lazy's value, which runs the build on first read. A miss
            // goes through WeakTables.GetOrBuild with a factory that calls Build.
            if (indexes.TryGetValue(changeKey, out Lazy<PlantIndex> existing)) return existing.Value;
            return WeakTables.GetOrBuild(indexes, changeKey, _ => Build(cells, changeKey));
        }

        private PlantIndex Build(WorldCells.View cells, JObject changeKey)
        {
            PlantIndex from = null;
            PlantIndex last;
            HashSet<string> changed = null;
            int examined = 0;
            int recentCount;
            using (PerfMarkers.BaseSearch.Auto())
            {
                // Workers build concurrently, so recent and latest are read under the lock. The
                // newest entries come first, so the first key with a change chain to this world
                // becomes the base. Collected keys are skipped and not counted in examined.
                lock (indexGate)
                {
                    foreach ((WeakReference<JObject> reference, PlantIndex candidate) in recent)
                        if (reference.TryGetTarget(out JObject key))
                        {
                            examined++;
                            if (WorldChange.TryGetSince(key, changeKey, out changed, out _, false)) { from = candidate; break; }
                        }
                    recentCount = recent.Count;
                    // Latest is taken as the earlier index for a full read when no base is found.
                    last = latest;
                }
            }
            if (SnapshotPreparation.Recording && from == null && cells.Count > 0)
                SnapshotPreparation.Note("plant index read in full: no change chain from " + examined + " live of " + recentCount + " recent worlds (" + WorldChange.Links(changeKey) + " links)");
            PlantIndex index;
            using (PerfMarkers.Enhancement.Auto())
            {
                Stopwatch perSnapshot = Stopwatch.StartNew();
                long memoryBefore = SnapshotPreparation.HeapBytes();
                long hexesBefore = WorldCells.HexesMade;
                // With a base, only the changed hexes are re-read from it. Without one, a null
                // change set makes every hex be read.
                index = from != null ? PlantIndex.Build(cells, from, site, CatalogStatus, changed, catalog) : PlantIndex.Build(cells, last, site, CatalogStatus, null, catalog);
                SnapshotPreparation.Record("plant index", perSnapshot.Elapsed.TotalMilliseconds);
                long memoryAdded = SnapshotPreparation.HeapBytes() - memoryBefore;
                SnapshotPreparation.RecordSize("allocated: plant index", memoryAdded);
                // The detailed note is written only past 4 MiB (4,194,304 bytes) allocated or 50
                // ms spent.
                if (SnapshotPreparation.Recording && (memoryAdded >= 4.0 * 1024 * 1024 || perSnapshot.Elapsed.TotalMilliseconds >= 50))
                    SnapshotPreparation.Note("plant index: " + (changed != null ? changed.Count.ToString() : "all") + " of " + cells.Count + " hexes read, " + index.Changed + " records changed, " + index.Recomputed + " recomputed, " + index.Plants.Count + " plants, " + (WorldCells.HexesMade - hexesBefore) + " hexes made as JSON meanwhile" + (from != null ? "; ms: make " + index.MakeMs.ToString("0.0") + ", read " + index.ReadMs.ToString("0.0") + ", enhancement " + index.EnhancementMs.ToString("0.0") + ", differences " + index.DifferenceMs.ToString("0.0") + ", order " + index.OrderMs.ToString("0.0") : ""));
            }
            // Empty worlds are never remembered. New entries go to the front, and a 17th insert
            // drops the oldest so at most 16 stay.
            if (cells.Count > 0) lock (indexGate) { latest = index; recent.Insert(0, (new WeakReference<JObject>(changeKey), index)); if (recent.Count > 16) recent.RemoveAt(recent.Count - 1); }
            return index;
        }

        /// <summary>Whether each plant is enhanced, by id, as the index holds it.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, bool> EnhancedAll(WorldCells.View cells) => cells == null ? None : Index(cells).EnhancedById;

        /// <summary>Whether each plant is enhanced, read from every cell: a native plant with at least two other
        /// non-invasive species on its cell or the neighbouring ones.</summary>
        public Dictionary<string, bool> EnhancedFull(WorldCells.View cells)
        {
            // First pass: for each occupied cell, the species of its non-invasive residents. A
            // cell with no residents gets no entry.
            var speciesByCell = new Dictionary<string, List<string>>();
            var residents = new List<JObject>();
            foreach ((string index, JToken state) in cells)
            {
                ResidentsInto(state, residents);
                if (residents.Count == 0) continue;
                var list = new List<string>(residents.Count);
                foreach (JObject plant in residents) if (Status(plant) != "invasive") list.Add((string)plant["species"]);
                speciesByCell[index] = list;
            }
            var result = new Dictionary<string, bool>();
            var inRange = new HashSet<string>();
            foreach ((string index, JToken state) in cells)
            {
                // Cells the site does not know are skipped, since they have no neighbour list.
                if (!site.CellsByIndex.TryGetValue(index, out SiteData.Cell cell)) continue;
                ResidentsInto(state, residents);
                if (residents.Count == 0) continue;
                inRange.Clear();
                // The range is the union of the neighbours' species and the cell's own. A set, so
                // a species counts once however many plants carry it.
                foreach (string near in cell.neighbors)
                    if (speciesByCell.TryGetValue(near, out List<string> nearSpecies)) inRange.UnionWith(nearSpecies);
                if (speciesByCell.TryGetValue(index, out List<string> here)) inRange.UnionWith(here);
                foreach (JObject plant in residents)
                {
                    string id = (string)plant["id"];
                    if (id == null) continue;
                    string species = (string)plant["species"];
                    // Counts distinct other species in range. Range {koa, ohia} for a koa gives 2
                    // - 1 = 1, not enhanced; range {koa, ohia, fern} gives 2.
                    int kin = inRange.Count - (inRange.Contains(species) ? 1 : 0);
                    // An id seen again on a later cell overwrites the earlier answer.
                    result[id] = kin >= 2 && Status(plant) == "native";
                }
            }
            return result;
        }

        /// <summary>The regional status of a catalogue species; unknown species count as native.</summary>
        private string CatalogStatus(string species) => species != null && statusBySpecies.TryGetValue(species, out string status) ? status : "native";

        /// <summary>The status the record carries, else the catalogue's.</summary>
        private string Status(JObject plant) => (string)plant["regionStatus"] ?? CatalogStatus((string)plant["species"]);

        /// <summary>
        /// Compared with each nativeRegions entry by exact, case-sensitive string equality.
        /// </summary>
        private const string Region = "hawaii";

        /// <summary>
        /// One shared empty map, handed out read-only by EnhancedAll for a null view.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, bool> None = new System.Collections.Generic.Dictionary<string, bool>();
        /// <summary>
        /// A null view is replaced by this one, so all null callers share a single key and a single
        /// index.
        /// </summary>
        private static readonly WorldCells.View NoCells = WorldCells.View.Of(new JObject());

        private readonly SiteData site;
        private readonly System.Collections.Generic.Dictionary<string, string> statusBySpecies = new System.Collections.Generic.Dictionary<string, string>();
        private readonly SpeciesCatalog catalog;
        /// <summary>
        /// Guards recent and latest, which builds on workers and the caller touch together.
        /// </summary>
        private readonly object indexGate = new object();
        /// <summary>
        /// Newest first, at most 16 entries. The keys are weak so old worlds can be collected while
        /// their indexes still serve as bases.
        /// </summary>
        private readonly System.Collections.Generic.List<(System.WeakReference<JObject> Key, PlantIndex Index)> recent = new System.Collections.Generic.List<(System.WeakReference<JObject> Key, PlantIndex Index)>();
        private PlantIndex latest;
        /// <summary>The world whose index a worker is building, so the same build is not asked for twice.</summary>
        private System.WeakReference<JObject> requestedKey;
        /// <summary>
        /// The task of the last queued build; once it completes, the same key may be requested
        /// again.
        /// </summary>
        private System.Threading.Tasks.Task requested;
        /// <summary>
        /// ConditionalWeakTable holds its keys weakly, so an index disappears once its world is no
        /// longer referenced.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<JObject, System.Lazy<PlantIndex>> indexes = new System.Runtime.CompilerServices.ConditionalWeakTable<JObject, System.Lazy<PlantIndex>>();
    }
}
