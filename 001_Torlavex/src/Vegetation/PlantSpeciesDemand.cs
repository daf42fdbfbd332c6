/*
 * Tracks which planted species the game wants and opens their stage files over later frames
 * instead of all at once. Request records a species key once and starts its loading. Take runs
 * each frame and also from Ready: it hands finished world-cell scans to Need, opens pending
 * species whose loading is done, then attaches wanted groups. Seen feeds it from an arriving
 * world, requesting seed-bank species at once and, on a first load, reading the cells' stage needs
 * on a worker when the cells are compact. The requested set, the pending list and the scans are
 * static and shared, so a species is asked for again only after Forget.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.Packs;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Loads a planted species' rasterized pieces only once something wants them: its stages are
    /// drawn, a seed bank plants it, or a world's cells hold it. A first world's cells are read on
    /// a worker when they arrive compact. Asking for a species again does nothing again.
    /// </summary>
    public static class PlantSpeciesDemand
    {
        /// <summary>
        /// On by launch argument ("-plantSpecies demand"), off by "-plantSpecies all"; otherwise on
        /// wherever the memory tier is not the full one.
        /// </summary>
        static bool? active;
        public static bool Active
        {
            get
            {
                // The first read decides and caches the answer in active, so later changes to the
                // argument or the memory tier are not seen. Example: "-plantSpecies ALL"
                // lowercases to "all" and gives false; with no argument the value is null and the
                // memory-tier arm decides.
                bool value = active ??= LaunchArguments.Value("-plantSpecies")?.ToLowerInvariant() switch
                {
                    "all" => false,
                    "demand" => true,
                    _ => MemoryTier.Current != MemoryTier.Tier.Full,
                };
                return value;
            }
        }

        /// <summary>
        /// Keys already asked for, compared ordinally. A key stays here after its files open, which
        /// is what makes a repeated Request return early.
        /// </summary>
        static readonly HashSet<string> requested = new HashSet<string>(StringComparer.Ordinal);
        static readonly List<string> pending = new List<string>(); // its stage files open next Update
        /// <summary>
        /// Worker reads of a first world's cells, each giving species id to stage count; Take
        /// collects them without blocking.
        /// </summary>
        static readonly List<Task<IReadOnlyDictionary<string, int>>> scans = new List<Task<IReadOnlyDictionary<string, int>>>();

        /// <summary>A site erased: its species may plant again, and will have to be asked for again.</summary>
        public static void Forget(string key)
        {
            // Dropping the key from both collections lets a later Request add it anew and start
            // its loading again; an unknown key changes nothing.
            requested.Remove(key);
            pending.Remove(key);
        }

        /// <summary>
        /// A planted species is wanted. The request is remembered, so asking once stands even when
        /// its files are not here this frame: they open in Take once they have loaded.
        /// </summary>
        public static void Request(string speciesId)
        {
            // Nothing is recorded while inactive, for an empty id, or outside play mode, so such a
            // call leaves nothing behind to retry later.
            if (!Active || string.IsNullOrEmpty(speciesId) || !Application.isPlaying) return;
            // Ids are turned into plant keys first, so two ids that give the same key count as one
            // request.
            string key = VegetationSpecies.PlantKey(speciesId);
            if (!requested.Add(key)) return; // asked for: its files are loading, loaded, or there are none

            // Loading starts now, but opening waits: the key joins pending and Take opens it once
            // VegetationSpecies.Loading reports it done.
            VegetationSpecies.StartLoading(key);
            pending.Add(key);
        }

        /// <summary>Opens whatever this frame has that can be opened, never waiting on a file to arrive or a world to read.</summary>
        public static void Take()
        {
            // Walking backwards lets RemoveAt drop finished entries without skipping the next one.
            for (int i = scans.Count - 1; i >= 0; i--)
                if (scans[i].IsCompleted)
                {
                    Task<IReadOnlyDictionary<string, int>> task = scans[i];
                    scans.RemoveAt(i);
                    // Only a task that ran to completion has a Result to read; a faulted or
                    // cancelled scan is logged and dropped.
                    if (task.Status == TaskStatus.RanToCompletion) Need(task.Result);
                    else Debug.LogError("Planted species on demand: reading the first world's plants failed (" + task.Exception?.GetBaseException().Message +
                                        "). Their bakes load when they first draw.");
                }

            // A key still loading stays for a later Take, so this loop never waits on a file.
            for (int i = pending.Count - 1; i >= 0; i--)
                if (!VegetationSpecies.Loading(pending[i]))
                {
                    VegetationSpecies.Load(pending[i]);
                    pending.RemoveAt(i);
                }

            // Runs on every call, even when nothing opened, so groups wanted by earlier steps
            // attach as soon as they can.
            VegetationSpecies.AttachWantedGroups(); // whatever those species' files asked for now, the trees get
        }

        /// <summary>From the first world's cells: the stages each species needs, and the species itself.</summary>
        static void Need(IReadOnlyDictionary<string, int> stages)
        {
            // The stage count is recorded before Request, so it holds even when Request returns
            // early because the species was already asked for or demand loading is off.
            foreach ((string speciesId, int stages2) in stages)
            {
                // The grown stages it must have, then its files.
                VegetationSpecies.WantStage(VegetationSpecies.PlantKey(speciesId), stages2);
                Request(speciesId);
            }
        }

        /// <summary>
        /// A site being projected: the planted stages its pack measured are wanted. Opening happens in Take.
        /// </summary>
        public static void WantSiteStages(string siteId)
        {
            // Does nothing unless groups load by need and a catalog exists; a site whose projected
            // pack is not in the catalog is skipped without a message.
            if (!VegetationSpecies.GroupsByNeed || PackAssets.Catalog == null) return;
            if (!PackAssets.Catalog.packs.TryGetValue(PackNeeds.ProjectPack(siteId), out PackCatalog.Pack pack)) return;
            foreach ((string speciesId, int stages) in pack.plantedStages)
                VegetationSpecies.WantStage(VegetationSpecies.PlantKey(speciesId), stages);
        }

        /// <summary>
        /// A site's species: its surroundings' trees and tree belts that draw as planted or have no
        /// model of their own, the species in its starting seed bank, and the first wild fill of each cell.
        /// </summary>
        public static IEnumerable<string> SiteSpecies(SiteData site)
        {
            // As an iterator nothing runs until enumeration; the seen set keeps each id to its
            // first appearance across surroundings, seed bank and cells.
            if (site is null) yield break;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            SiteData.SurroundingsData surroundings = site.surroundings;
            if (surroundings != null)
            {
                // The belts are read like the surroundings' own trees.
                var readings = new List<SiteData.SourceTree>(surroundings.trees ?? new List<SiteData.SourceTree>());
                foreach (Surroundings.TreeBelt belt in Surroundings.TreeBelts(site.siteId))
                    readings.Add(new SiteData.SourceTree { modelSpeciesId = belt.Species, asPlanted = belt.DrawAsPlanted });
                // A reading counts when it names a species and either there is no model for it or
                // it draws as planted. Example: a tree "a" with an entry in models and asPlanted
                // false is skipped; with asPlanted true it is yielded.
                foreach (SiteData.SourceTree reading in readings)
                    if (reading != null && reading.modelSpeciesId is { } id
                        && (surroundings.models == null || !surroundings.models.ContainsKey(id) || reading.asPlanted)
                        && seen.Add(id))
                        yield return id;
            }

            // the seed bank: the species a first planting must have
            if (site.soilEcology?.startingBank is { } bank)
                foreach (string speciesId in bank.Keys)
                    if (seen.Add(speciesId)) yield return speciesId;

            // a site's wild cells: the first of each cell's wild fill
            foreach (SiteData.Cell cell in site.cells ?? new List<SiteData.Cell>())
                if (cell.wildFill is { Count: > 0 } snapshot && snapshot[0] != null && seen.Add(snapshot[0]))
                    yield return snapshot[0];
        }

        public static int FirstWorldReads { get; private set; } // first-time reads only

        /// <summary>
        /// The world arrived: its seed bank's species are requested. On a first load its cells are
        /// read too, on a worker when they come compact, directly otherwise.
        /// </summary>
        public static void Seen(JObject world, bool first)
        {
            // Returns when demand loading and need-based groups are both off, or when there is no
            // world, since && binds tighter than ||.
            if (!Active && !VegetationSpecies.GroupsByNeed || world is null) return;
            // Seed-bank species are requested on every arrival, first or not; repeats stop at the
            // requested set.
            foreach (string speciesId in PackNeeds.SeedBankSpecies(world)) Request(speciesId);
            if (!first) return;
            // Counts only first loads that got past the check above.
            FirstWorldReads++;
            // Cells with no compact form are read here on the calling thread and go straight to
            // Need; compact ones go to a worker and reach Need through Take.
            if (WorldCells.CompactOf(world) == null)
            {
                Need(PackNeeds.FromHexes(WorldCells.Of(world))); // no worker
                return;
            }
            // Read here, outside the lambda, so the worker works only on these cells and not on
            // the world object.
            var hexes = WorldCells.Of(world); // captured for the closure
            scans.Add(Workers.Run<IReadOnlyDictionary<string, int>>(() => PackNeeds.FromHexes(hexes)));
        }

        /// <summary>Nothing this game still waits for: its files here, its first world read.</summary>
        public static bool Ready
        {
            get
            {
                // Always ready when neither mode is on. Otherwise Take runs first, so asking for
                // readiness also moves the work along, and it is ready only with no scan, no
                // pending key and no group load left.
                if (!Active && !VegetationSpecies.GroupsByNeed) return true;
                Take();
                return scans.Count == 0 && pending.Count == 0 && !VegetationSpecies.GroupsLoading;
            }
        }
    }
}
