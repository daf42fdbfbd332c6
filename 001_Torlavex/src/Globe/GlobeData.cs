/*
 * Deserializes globe.json into this class and its nested schema classes using Newtonsoft.Json.
 * Load rejects any file whose format tag or version differs from the expected pair, then records
 * the folder it read from. The lookup methods search the project list from the file first. If no
 * project there matches, they fall back to tutorialProjects, which code can fill after loading.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Torlavex.Globe
{
    /// <summary>
    /// The Unity view model of the globe graph: national regions, city projects, detail layers,
    /// and regional travel targets. Loaded from globe.json, which tools/export-unity-globe.mjs
    /// writes into StreamingAssets/Torlavex/Generated/globe.
    /// </summary>
    public sealed partial class GlobeData
    {
        /// <summary>
        /// Load compares the file's format field against this value, so a renamed tag on either
        /// side makes every load fail.
        /// </summary>
        public const string Format = "torlavex-unity-globe";

        public string format;
        public int version;
        public Earth earth;
        public List<Region> regions;
        public List<Project> projects;
        public List<Layer> layers;
        public Dictionary<string, Travel> travel;
        public string defaultProject;

        // Cards loaded from disk; `tutorialProjects` holds built-in projects supplied by code.
        [JsonIgnore]
        private List<Project> fileProjects;

        [JsonIgnore]
        public string Directory { get; private set; }

        // Directory placement is owned by StreamingFiles - the single place that knows where
        // platforms keep StreamingAssets.
        public static string DefaultDirectory =>
            System.IO.Path.Combine(StreamingFiles.Root, "Torlavex", "Generated", "globe");

        public static GlobeData Load(string directory = null)
        {
            // A null argument selects the platform's streaming-assets globe folder.
            directory ??= DefaultDirectory;
            string file = System.IO.Path.Combine(directory, "globe.json");
            // A missing file throws and names the exporter command; Load never returns null for
            // it.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(
                    "Globe data is missing: " + file + ". Run `node prototype/tools/export-unity-globe.mjs`.");
            }

            var data = JsonConvert.DeserializeObject<GlobeData>(File.ReadAllText(file));
            // Absent keys deserialize to defaults (null format, version 0), so a file missing
            // either key is rejected here just like a wrong one.
            if (data.format != Format || data.version != 1)
                throw new InvalidDataException($"Unsupported globe data {data.format} v{data.version}. Re-run the exporter.");

            // Directory is excluded from JSON, so it is set here from the argument, and only once
            // the file has passed the checks.
            data.Directory = directory;
            return data;
        }

        // MARK: - Lookup

        public Project ProjectById(string id) => projects.Find(p => p.id == id);

        // Every project that ships a card, including tutorial projects.
        public Project FileProjectById(string id)
            => (fileProjects ?? projects).Find(p => p.id == id) ?? tutorialProjects.Find(p => p.id == id);

        /// <summary>
        /// Loaded projects are searched first, so a tutorial project whose id matches a file
        /// project is never returned here; null when neither list matches.
        /// </summary>
        public Project PlayableById(string id) => ProjectById(id) ?? tutorialProjects.Find(p => p.id == id);

        /// <summary>
        /// Starts empty so the fallback lookups never hit a null list; as a public field it is also
        /// filled if the JSON has a tutorialProjects key.
        /// </summary>
        public List<Project> tutorialProjects = new List<Project>();

        // MARK: - Schema

        public sealed class Earth
        {
            public string texture;
            public string credit;
        }

        public sealed class LatLon
        {
            public double lat;
            public double lon;
        }

        public sealed class Region
        {
            public string id;
            public string name;
            public LatLon viewCenter;
        }

        public sealed class Bbox
        {
            public double west;
            public double south;
            public double east;
            public double north;
        }

        // A city project.
        public sealed class Project
        {
            public string id;
            public string name;
            public string region;
            public string summary;
            public bool playable;
            public int readiness;
            // The map this project inherits terrain from.
            public string map;
            public LatLon center;
            /// <summary>
            /// Starts empty, so a project whose JSON lacks a boundary key still has a usable list.
            /// </summary>
            public List<double[]> boundary = new List<double[]>();
        }

        // A detail layer: a texture used at close range with a real-world bounding box.
        public sealed class Layer
        {
            public string id;
            public string texture;
            public string site;
            public string localSite;
            public string kind;
            public Bbox bbox;
            public double startAltitude;
            public float edgeFeather;
            public int waterPolicy;
            public bool matchParentColor;
        }

        public sealed class Travel
        {
            public string name;
            public LatLon center;
            public Bbox regionalBbox;
        }
    }
}
