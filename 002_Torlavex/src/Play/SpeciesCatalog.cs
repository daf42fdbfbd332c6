/*
 * The site's species catalogue: species-catalog.json in the site directory, one entry per
 * species the site knows ({ "species": [ { id, name, nativeRegions, isInvasive, isGroundCover,
 * form, matureHeightMeters, matureSpreadMeters, ... } ] }). Entries keep the file's order; a
 * repeated id keeps the last entry for lookups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class SpeciesCatalog
    {
        /// <summary>One species as the catalogue file writes it; field names are the file's.</summary>
        public sealed class Entry
        {
            public string id;
            public string name;
            public string scientificName;
            public List<string> nativeRegions;
            public bool isInvasive;
            public bool isGroundCover;
            public string form;
            public double matureHeightMeters;
            public double matureSpreadMeters;
            public string lightNeeds;
            public double? stageTimeMultiplier;
            /// <summary>Spread overrides over the kind defaults (see SoilBank.Of); null when the species names none.</summary>
            public JObject spread;
            /// <summary>Leaf colour palette ids a seedling may get (SiteRules.SeedlingLeafColor); null when the species has one.</summary>
            public List<string> leafColors;
            /// <summary>Flower or fruit colour form ids a plant may get (SiteRules.ReproColor); null when the species has one.</summary>
            public List<string> reproColors;

            /// <summary>
            /// "native" when the species has no nativeRegions or lists @region exactly; otherwise
            /// "invasive" when isInvasive, else "naturalized".
            /// </summary>
            public string Status(string region = "hawaii") =>
                nativeRegions == null || nativeRegions.Contains(region) ? "native" : isInvasive ? "invasive" : "naturalized";
        }

        /// <summary>Every species in the file's order.</summary>
        public List<Entry> Species { get; } = new List<Entry>();

        private readonly Dictionary<string, Entry> byId = new Dictionary<string, Entry>();

        /// <summary>Reads species-catalog.json from the site directory; File.ReadAllText throws when it is absent.</summary>
        public SpeciesCatalog(SiteData site)
            : this(JObject.Parse(File.ReadAllText(Path.Combine(site.Directory, "species-catalog.json")))) { }

        /// <summary>A missing or non-array "species" member gives an empty catalogue; entries without an id are skipped.</summary>
        public SpeciesCatalog(JObject catalog)
        {
            foreach (JObject item in (catalog?["species"] as JArray ?? new JArray()).OfType<JObject>())
            {
                Entry entry = item.ToObject<Entry>();
                if (entry?.id == null) continue;
                Species.Add(entry);
                byId[entry.id] = entry;
            }
        }

        /// <summary>The entry of a species id, or null when the catalogue lacks it.</summary>
        public Entry Get(string id) => id != null && byId.TryGetValue(id, out Entry entry) ? entry : null;

        public bool Has(string id) => Get(id) != null;

        /// <summary>
        /// Whether planting the species earns credit: the catalogue knows it and its status in
        /// the region is one that gives Xp (anything but invasive).
        /// </summary>
        public bool HasDepth(string id, string region = "hawaii") =>
            Get(id) is Entry entry && Progression.PlantGivesXp(entry.Status(region));

        /// <summary>The species' display name, or the id itself when the catalogue has none.</summary>
        public string Name(string id) => Get(id)?.name ?? id;
    }
}
