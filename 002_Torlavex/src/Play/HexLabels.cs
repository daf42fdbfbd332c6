/*
 * Names a hex's labels from its persisted state in the world tree. Of reads the hex first, and a
 * true standsAlone flag ends the search. Otherwise the convenience EndsWeeding overload gathers
 * three inputs: the cell's removed canopy ids, the site's canopy index, and a lookup from a cell
 * index to its hex. The core EndsWeeding then finds the highest shade stop among the invasive
 * grasses and compares HexShade against it. The canopy index is built once per SiteData instance
 * and cached weakly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Torlavex.World;
using Torlavex.Net;

namespace Torlavex.Play
{
    /// <summary>
    /// The words a hex earns -- "Shaded", "Stands alone" -- computed in one place
    /// so every surface names the same things the same way. "Shaded" marks a cell
    /// whose canopy shade already reaches the dieback of the invasive grasses
    /// there; "Stands alone" marks a cell whose persisted state carries the
    /// standsAlone flag.
    /// </summary>
    public static class HexLabels
    {
        public const string Shaded = "Shaded";
        public const string StandsAlone = "Stands alone";

        /// <summary>
        /// Keyed weakly by SiteData, so an entry lives only as long as its site; the dictionary is
        /// built on first lookup and reused, reflecting mappedCanopies as they were then.
        /// </summary>
        static readonly ConditionalWeakTable<SiteData, Dictionary<string, SiteData.MappedCanopy>> CanopyIndex
            = new ConditionalWeakTable<SiteData, Dictionary<string, SiteData.MappedCanopy>>();

        /// <summary>
        /// "This hex has stopped responding to weeding": the shade on the hex is at
        /// or above the dieback of every invasive grass growing wild here.
        /// <paramref name="removed"/> is the scrubbed canopy ids,
        /// <paramref name="canopies"/> the world's mapped canopies by id,
        /// <paramref name="hexOf"/> maps a world-cell index to its persisted hex.
        /// </summary>
        public static bool EndsWeeding(SiteData.Cell cell, JToken state, SpeciesCatalog catalog, string region,
                                       ICollection<string> removed,
                                       IReadOnlyDictionary<string, SiteData.MappedCanopy> canopies,
                                       Func<string, JToken> hexOf)
        {
            // A null cell or catalog never ends weeding.
            if (cell == null || catalog == null) return false;
            // The highest shade-stop among the invasive grasses present -- the one
            // whose dieback gates weeding. NaN until an invasive grass is here.
            double stop = double.NaN;
            foreach (string id in GroundCoverSlots.WildSpeciesOfHex(cell, state))
            {
                SpeciesCatalog.Entry entry = catalog.Get(id);
                if (!GroundCoverSlots.IsGrass(entry) || entry.Status(region) != "invasive") continue;
                SoilBank.Spread s = SoilBank.Of(entry);
                // One invasive grass without a dieback makes the whole hex false, whatever the
                // other grasses allow.
                if (s.ShadeDieback == null) return false; // an ungated grass never idles
                // A grass's stop is the larger of its dieback and its sprout threshold, e.g.
                // dieback 0.6 and sprout 0.7 give 0.7.
                double dieback = Math.Max(s.ShadeDieback.Value, s.ShadeSprout);
                // Grasses with stops 0.5 and 0.8 give 0.8, so shade must reach 0.8 for all of them
                // to idle.
                stop = double.IsNaN(stop) ? dieback : Math.Max(stop, dieback);
            }
            // With no invasive grass the stop stays NaN and the result is false; HexShade is only
            // computed once a stop exists.
            return !double.IsNaN(stop)
                && HexShade.Of(cell, state, catalog, removed, canopies, hexOf) >= stop;
        }

        /// <summary>
        /// The convenience overload: <paramref name="cell"/>'s
        /// persisted state read out of the world tree.
        /// </summary>
        public static bool EndsWeeding(SiteData site, JToken world, SiteData.Cell cell, SpeciesCatalog catalog)
        {
            if (cell == null) return false;
            // Region falls back to "hawaii" when the site or its Region is null, and a null site
            // passes null canopies on.
            return EndsWeeding(cell, WorldCells.Hex(world, cell.index), catalog, site?.Region ?? "hawaii",
                               RemovedOf(world, cell), Canopies(site), index => WorldCells.Hex(world, index));
        }

        /// <summary>
        /// The hex's earned labels: "Stands alone" on its own when the hex is
        /// flagged, else "Shaded" when weeding has ended there.
        /// </summary>
        public static List<string> Of(SiteData site, JToken world, SiteData.Cell cell, SpeciesCatalog catalog)
        {
            List<string> labels = new List<string>();
            if (cell == null) return labels;
            JToken state = WorldCells.Hex(world, cell.index);
            // Only a JSON boolean true counts; a string "true" or a missing flag falls through to
            // the shade test.
            if (state?["standsAlone"] is JToken alone && alone.Type == JTokenType.Boolean && (bool)alone)
            {
                labels.Add(StandsAlone);
                // Returning here keeps a flagged hex from also being labelled Shaded.
                return labels;
            }
            if (EndsWeeding(site, world, cell, catalog)) labels.Add(Shaded);
            return labels;
        }

        /// <summary>
        /// The removed-canopy id set scoped to this cell: the world's removed
        /// canopy ids that belong to the cell's canopies.
        /// </summary>
        static HashSet<string> RemovedOf(JToken world, SiteData.Cell cell)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            // Ordinal comparison; a cell without canopies gets an empty set without reading the
            // world.
            if (cell?.canopies == null || cell.canopies.Count == 0) return set;
            if (!(world?["removedCanopyIds"] is JArray tombstones)) return set;
            foreach (JToken t in tombstones)
                if (t.Type == JTokenType.String && cell.canopies.Contains((string)t)) set.Add((string)t);
            return set;
        }

        static IReadOnlyDictionary<string, SiteData.MappedCanopy> Canopies(SiteData site)
        {
            if (site == null) return null;
            return CanopyIndex.GetValue(site, s =>
            {
                Dictionary<string, SiteData.MappedCanopy> d = new Dictionary<string, SiteData.MappedCanopy>(StringComparer.Ordinal);
                if (s.mappedCanopies != null)
                    foreach (SiteData.MappedCanopy m in s.mappedCanopies)
                        if (m != null && m.id != null && !d.ContainsKey(m.id)) d[m.id] = m;
                return d;
            });
        }
    }
}
