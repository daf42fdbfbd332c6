/*
 * Describes one exported site map and how it is loaded: `Load` reads plain or gzip JSON through
 * Newtonsoft, rejects any other format or version, and indexes cells by their index string.
 * `LoadProject` loads the map a project names, then lays the project's tutorial, name and identity
 * over it. Most derived views are built lazily on first read and cached: project cells, plan-zone
 * lookups, tutorial hex sets and the decor tops table. Only the `FieldDrawnOpen` setter clears the
 * project-cell cache, so which cells count as surroundings follows that flag together with each
 * cell's paddock and roadside marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using UnityEngine;
using Formatting = Newtonsoft.Json.Formatting;

namespace Torlavex.World
{
    /// <summary>The generated site the Unity client draws — terrain, trees and structures.</summary>
    public sealed class SiteData
    {
        /// <summary>
        /// Together with `SupportedVersion`, `Load` requires the file's `format` and `version` to
        /// match exactly; anything else is rejected.
        /// </summary>
        public const string Format = "torlavex-unity-site";
        public const int SupportedVersion = 1;
        /// <summary>
        /// `Load` looks for the plain file first and tries the gzip file only when the plain one is
        /// absent.
        /// </summary>
        public const string SiteFileName = "site.json";
        public const string CompressedSiteFileName = "site.json.gzip";

        public string format;
        public int version;
        public string siteId;
        public string regionId;
        /// <summary>
        /// Compared in `LoadProject` with the hash the project records for its map, so a project is
        /// never overlaid on a map exported from different data.
        /// </summary>
        public string siteDataSha256;
        public string rulesetVersion;
        public string name;

        /// <summary>The region's hand-chosen starting maps, one list for the world-introduction picker and the completion
        /// screen. Absent on exports that predate it, where the picker falls back to one offer.</summary>
        public List<StartMap> startMaps = new List<StartMap>();

        /// <summary>A chosen start map: a forest kind or a planted field/garden over it, with its label.</summary>
        public sealed class StartMap
        {
            public string id;
            public string label;
            public string description;
            public int treeCount;
        }

        /// <summary>Whether the site contains mapped goat pens.</summary>
        public bool goats = true;

        int playableOpen = -1;
        int playableClosed = -1;

        /// <summary>The tutorial zones (./tutorial.md), or null on a site that has none.</summary>
        public TutorialData tutorial;

        /// <summary>
        /// May be null when the export has none; `SoilEcology.Default` holds the stock values.
        /// </summary>
        public SoilEcology soilEcology;

        public PlanZonesData planZones;

        /// <summary>
        /// Runs for every instance, including those Newtonsoft creates while deserializing and
        /// those built by `ForCells`.
        /// </summary>
        public SiteData()
        {
            LeakCensus.Track(this);
        }

        public sealed class Climate
        {
            public List<long> rainDaysTenths;
            public List<long> cloudyDaysTenths;
            public double? rainMm;
            public double? et0Mm;
            public List<double?> rainMmByMonth;

            /// <summary>
            /// Only the two day-count lists are checked; `rainMm`, `et0Mm` and the monthly rain may
            /// be null on a valid climate.
            /// </summary>
            public static bool Valid(Climate climate) =>
                climate != null && Twelve(climate.rainDaysTenths) && Twelve(climate.cloudyDaysTenths);

            /// <summary>
            /// Accepts exactly twelve entries, none negative; for example, 12 zeros passes, 11
            /// entries fails, and 12 entries with one -1 fails.
            /// </summary>
            static bool Twelve(List<long> counts)
            {
                if (counts == null || counts.Count != 12) return false;
                foreach (var count in counts)
                    if (count < 0) return false;
                return true;
            }
        }

        /// <summary>The playable project laid over this map, or null.</summary>
        [JsonIgnore] public SiteProject Project { get; private set; }

        /// <summary>The playable project's id, or the map's own id outside one — what saves, stats and leaderboards key on.</summary>
        [JsonIgnore] public string ProjectId => Project?.id ?? siteId;

        /// <summary>The sha of the map data this world was built from — the project's, overlaid or not.</summary>
        [JsonIgnore] public string WorldSiteDataSha256 => Project == null ? siteDataSha256 : Project.siteDataSha256;

        /// <summary>
        /// Like `WorldSiteDataSha256`, this takes the project's value whenever a project is
        /// overlaid, even if the project leaves it null.
        /// </summary>
        [JsonIgnore] public string WorldRulesetVersion => Project == null ? rulesetVersion : Project.rulesetVersion;

        /// <summary>Load a playable project: the map it names, then the project's own decisions (title, tutorial zones)
        /// laid over it.</summary>
        public static SiteData LoadProject(string projectId)
        {
            // An unknown id is not an error: with no project found, the id itself is used as the
            // map folder and the plain map is returned.
            var project = SiteProject.Find(projectId);
            var siteDir = project != null && project.map != null ? project.map : projectId;
            var site = Load(DefaultDirectory(siteDir));
            if (project == null) return site;
            // A tutorial may come from the map or from the project, never both; this check runs
            // before anything is overwritten.
            if (site.tutorial != null && project.tutorial != null)
                throw new InvalidDataException($"Project {projectId} adds a tutorial to the map {project.map}, which has one already.");
            // Skipped when the project records no hash, so older project exports load without this
            // check.
            if (!string.IsNullOrEmpty(project.mapSiteDataSha256) && project.mapSiteDataSha256 != site.siteDataSha256)
                throw new InvalidDataException($"The export of project {projectId} came from other map data than the export of {project.map}. Re-run unity/tools/site-exports.sh.");
            // The overlay keeps the map's tutorial when the project has none, and replaces the
            // map's name only with a non-empty project name.
            site.Project = project;
            site.tutorial = project.tutorial ?? site.tutorial;
            if (!string.IsNullOrEmpty(project.name)) site.name = project.name;
            return site;
        }

        public sealed class GeoPoint
        {
            public double lat;
            public double lon;
        }

        /// <summary>
        /// Falls back to a fixed region id when the export leaves `regionId` null or empty.
        /// </summary>
        [JsonIgnore] public string Region => string.IsNullOrEmpty(regionId) ? "hawaii" : regionId;

        public GeoPoint center;
        public Climate climate;
        public float originElevationMeters;
        public float seaY;
        public List<Point> boundary;
        /// <summary>The farmer's hand-drawn boundary around what she owns. Null on a site that publishes none.</summary>
        public List<Point> stewardshipBoundary;
        public string startCell;
        public List<Cell> cells;
        public List<Structure> infrastructure;
        public List<AnimalObstacle> animalObstacles;
        public List<MappedCanopy> mappedCanopies;
        public List<MappedCanopy> contextCanopies;
        public List<SpeciesEntry> species;
        public List<ContextTree> surroundingTrees;
        public Zones zones;
        public bool estimated;
        /// <summary>Mapped canopy key (uppercase LIDAR species) to near/far model ids — each mapped
        /// tree shows the kind the lidar infers under it, not a copy of the neighbouring catalog tree.</summary>
        public Dictionary<string, ModelPair> mappedCanopyModels;
        public List<string> starterSpeciesIds;
        /// <summary>True when the export carries the site's actual per-stage dates (`startedAt` on every decoration);
        /// a pre-0.26 export only has the cell's `plantedAt` for what is in the ground, so the lifecycle estimates the rest.</summary>
        public bool catalogStageTimes;
        public Guide guide;

        public sealed class Guide
        {
            public sealed class Activity
            {
                public string title;
                public string text;
            }

            public string title;
            public string sourceNote;
            public string limits;
            public List<Activity> activities;
        }
        /// <summary>Camera framing metadata: which of the distance inputs are estimates.</summary>
        public FramingInputs cameraFraming;

        /// <summary>
        /// Carried as exported; `estimated` reports whether the distance inputs are estimates
        /// rather than measurements.
        /// </summary>
        public sealed class FramingInputs
        {
            public bool estimated;
            public float treeHeightMeters;
            public Bounds2 cellBounds;
        }

        /// <summary>Ambient trees, buildings and roads around the site.</summary>
        public SurroundingsData surroundings;

        public sealed class SurroundingsData
        {
            /// <summary>Mapped canopy key (uppercase LIDAR species) to near/far model ids — decides
            /// what a lidar-matched ambient tree looks like.</summary>
            public Dictionary<string, ModelPair> models;
            public List<SourceTree> trees;
            public List<Building> buildings;
            public List<Road> roads;
        }

        public sealed class SourceTree
        {
            public float x;
            public float z;
            public float crownDiameterMeters;
            /// <summary>The tree height in meters.</summary>
            public float heightMeters;
            public float opacity;
            public float yaw;
            public string modelSpeciesId;
            public string detail;
            /// <summary>How far the trunk leans off plumb, and the direction it leans toward.</summary>
            public float leanDegrees;
            public float leanAzimuth;
            public bool asPlanted;
            public int plantStage;
        }

        public sealed class Structure
        {
            public string id;
            public string kind;
            public float heightMeters;
            public Point center;
            public List<Point> footprint;
            public List<Part> parts;
        }

        public sealed class Building
        {
            public string id;
            public float heightMeters;
            public List<Point> polygon;
            public List<int> roofTriangles;
        }

        public sealed class Road
        {
            public string id;
            public float widthMeters;
            public List<Point> points;
            public List<float> quadCorners; // optional side-splits
        }

        public sealed class Zones
        {
            public float playerRadius;
            public float landscapeRadius;
            public float treeRadius;
            public float treeFadeStart;
            public float panRadius;
        }

        public sealed class ContextTree
        {
            public float x;
            public float z;
            public float crownDiameterMeters;
            public float opacity;
            /// <summary>
            /// Exported per tree along with its position, crown and opacity, and kept here as a
            /// double.
            /// </summary>
            public double hash;
        }

        /// <summary>Per species: the crown shape revision and the measured per-stage radius and apex height.</summary>
        public sealed class CrownSpeciesEntry
        {
            public string contentRevision;
            public double[] stageRadiiMeters;
            public double[] stageMaxYMeters;
        }

        public sealed class SpeciesEntry
        {
            public string id;
            public string name;
            public bool isGroundCover;
        }

        /// <summary>
        /// An axis-aligned rectangle in site meters on the east (x) and north (z) axes.
        /// </summary>
        public struct Bounds2
        {
            public float minX, maxX, minZ, maxZ;
        }

        /// <summary>
        /// Keyed by species id; each entry's stage arrays hold one value per growth stage.
        /// </summary>
        public Dictionary<string, CrownSpeciesEntry> crownSpecies;

        // Survives parsing without building what it stands for at once; the table is built on first use.
        [JsonProperty("decorTops")] [UnityEngine.Scripting.Preserve] JToken decorTopsSource;

        /// <summary>
        /// Holds the table once `DecorTopsTable` has read the raw token; stays null until then.
        /// </summary>
        Torlavex.Play.Decor.Tops decorTopsTable;

        [JsonIgnore] public Torlavex.Play.Decor.Tops DecorTopsTable
        {
            get
            {
                // A null source means the table was already read, or the export had no decorTops,
                // in which case this returns null.
                if (decorTopsSource == null) return decorTopsTable;
                // The token is parsed once and then dropped, so its JSON is not kept alive next to
                // the built table.
                decorTopsTable = Torlavex.Play.Decor.Tops.Read(decorTopsSource);
                decorTopsSource = null;
                return decorTopsTable;
            }
        }

        /// <summary>
        /// Set only by `Load` to the folder the site was read from; null on sites built with
        /// `ForCells`.
        /// </summary>
        [JsonIgnore] public string Directory { get; private set; }
        /// <summary>
        /// Built by `Load` and `ForCells`; when two cells share an index, the later one in `cells`
        /// wins.
        /// </summary>
        [JsonIgnore] public Dictionary<string, Cell> CellsByIndex { get; private set; }

        /// <summary>Where the cell of this index lies, in site coordinates; null for a cell the
        /// site does not know.</summary>
        public (float Easting, float Northing)? About(string hex) =>
            hex != null && CellsByIndex != null && CellsByIndex.TryGetValue(hex, out var cell) ? (cell.x, cell.z) : null;

        /// <summary>What the farmer can walk, sow and drill now: the map sans its paddocks and, while the
        /// field is shut, the field cells drawn as surroundings.</summary>
        List<Cell> projectCells;

        /// <summary>
        /// Forces `ProjectCells` to be built if it has not been yet.
        /// </summary>
        [JsonIgnore] public int ProjectCellCount => ProjectCells.Count;

        /// <summary>
        /// Built once from `cells`, leaving out every cell drawn as surroundings, and empty when
        /// `cells` is null. Later edits to `cells` or to a cell's pasture are not picked up until
        /// the cache is cleared.
        /// </summary>
        [JsonIgnore] public IReadOnlyList<Cell> ProjectCells =>
            projectCells ??= cells?.Where(cell => !DrawnAsSurroundings(cell)).ToList() ?? new List<Cell>();

        bool fieldDrawnOpen;

        /// <summary>Whether the tutorial field is drawn open.</summary>
        [JsonIgnore] public bool FieldDrawnOpen
        {
            get => fieldDrawnOpen;
            set
            {
                // Setting the same value keeps the cached project cells.
                if (fieldDrawnOpen == value) return;
                fieldDrawnOpen = value;
                // `DrawnAsSurroundings` depends on this flag, so the cell list is rebuilt on the
                // next read.
                projectCells = null;
            }
        }

        /// <summary>
        /// Uses the current drawn state; the overload below lets callers ask about an open or shut
        /// field without changing it.
        /// </summary>
        public bool OutsideField(Cell cell) => OutsideField(cell, FieldDrawnOpen);

        /// <summary>
        /// False when there is no tutorial or its field list is empty; otherwise the cell's index
        /// is looked up in the cached `FieldSet`.
        /// </summary>
        public bool InField(Cell cell) =>
            tutorial?.@field is { Count: > 0 } && tutorial.FieldSet.Contains(cell.index);

        /// <summary>
        /// True only for a field cell while the field is shut; an open field makes every cell
        /// answer false.
        /// </summary>
        public bool ShutField(Cell cell, bool fieldOpen) => !fieldOpen && InField(cell);

        /// <summary>
        /// A cell that is plantable in the data still draws as unplantable while it lies in a shut
        /// field.
        /// </summary>
        public bool DrawnPlantable(Cell cell) => cell.plantable && !ShutField(cell, FieldDrawnOpen);

        /// <summary>
        /// Stricter than `ShutField`, because the cell must also be roadside. For example, with the
        /// field shut, a roadside field cell is outside, a non-roadside field cell is not, and
        /// opening the field clears both.
        /// </summary>
        public bool OutsideField(Cell cell, bool fieldOpen) =>
            !fieldOpen && cell.roadside && tutorial?.@field is { Count: > 0 } && tutorial.FieldSet.Contains(cell.index);

        /// <summary>
        /// Same test as `DrawnAsSurroundings`, but with the field state passed in; any cell with a
        /// paddock is outside whatever the state.
        /// </summary>
        public bool OutsideProject(Cell cell, bool fieldOpen) =>
            cell.pasture != null || OutsideField(cell, fieldOpen);

        public bool DrawnAsSurroundings(Cell cell) => cell.pasture != null || OutsideField(cell);

        /// <summary>The cells that are the player's project with the field open or shut.</summary>
        public int PlayableCount(bool fieldOpen) => cells?.Count(cell => !OutsideProject(cell, fieldOpen)) ?? 0;

        /// <summary>
        /// Throws `FileNotFoundException` when neither file exists, and `InvalidDataException` for
        /// a null result or a format or version mismatch. The site's cells list must be present for
        /// indexing to run.
        /// </summary>
        public static SiteData Load(string directory)
        {
            var json = Path.Combine(directory, SiteFileName);
            var gzip = Path.Combine(directory, CompressedSiteFileName);
            SiteData site;
            if (File.Exists(json)) site = JsonConvert.DeserializeObject<SiteData>(File.ReadAllText(json));
            else if (File.Exists(gzip))
            {
                // The gzip file is streamed straight into the JSON reader as UTF-8, so the
                // decompressed text is never held as one string.
                using (var file = File.OpenRead(gzip))
                using (var gunzip = new GZipStream(file, CompressionMode.Decompress))
                using (var text = new StreamReader(gunzip, Encoding.UTF8))
                using (var reader = new JsonTextReader(text))
                    site = JsonSerializer.CreateDefault().Deserialize<SiteData>(reader);
            }
            else throw new FileNotFoundException($"Site data is missing: {json} (or {gzip}). Run `node prototype/tools/export-unity-site.mjs --site {Path.GetFileName(directory)}`.");
            // A file whose whole content is JSON null deserializes to null and is rejected here,
            // together with wrong formats and versions.
            if (site == null || site.format != Format || site.version != SupportedVersion)
                throw new InvalidDataException($"Unsupported site data {site?.format} v{site?.version}. Re-run the exporter.");
            site.Directory = directory;
            site.CellsByIndex = new Dictionary<string, Cell>(site.cells.Count);
            foreach (var cell in site.cells) site.CellsByIndex[cell.index] = cell;
            return site;
        }

        /// <summary>A synthetic site carrying only cells — for the view fixture, widget tests and
        /// development renders, where nothing about the map itself matters.</summary>
        public static SiteData ForCells(IEnumerable<Cell> cells, string siteId = "fixture", string name = null)
        {
            // Copies the given cells into a new list; `Directory` stays null and every other map
            // field is left unset.
            var site = new SiteData { format = Format, version = SupportedVersion, siteId = siteId, name = name, cells = new List<Cell>(cells) };
            site.CellsByIndex = new Dictionary<string, Cell>(site.cells.Count);
            foreach (var cell in site.cells) site.CellsByIndex[cell.index] = cell;
            return site;
        }

        /// <summary>
        /// Resolves to Torlavex/Generated/&lt;siteId&gt; under `StreamingFiles.Root`; with no
        /// argument, a fixed default site id is used.
        /// </summary>
        public static string DefaultDirectory(string siteId = "pacific-flight") =>
            Path.Combine(StreamingFiles.Root, "Torlavex", "Generated", siteId);

        /// <summary>Interface images live in the ui folder beside the export folders, shared by every export;
        /// the export's own ui folder is the fallback.</summary>
        public static string InterfaceImagePath(string siteDirectory, string relative)
        {
            // Trailing separators are trimmed first so that `GetDirectoryName` returns the parent
            // folder. For example, ".../Generated/site-a/" becomes ".../Generated", and the shared
            // image is looked for at ".../Generated/ui/<relative>".
            var overlayRoot = Path.GetDirectoryName(Path.GetFullPath(siteDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // At a filesystem root there is no parent folder, so only the export's own ui folder
            // is used.
            var shared = overlayRoot == null ? null : Path.Combine(overlayRoot, "ui", relative);
            // The fallback path is returned without checking that it exists.
            return shared != null && File.Exists(shared) ? shared : Path.Combine(siteDirectory, "ui", relative);
        }

        [Serializable]
        public sealed class PlanZonesData
        {
            public int version;
            [NonSerialized] List<PlanZone> first;
            [NonSerialized] Dictionary<string, PlanZone> ofHex;

            /// <summary>The first block's planting zones that need trees.</summary>
            [JsonIgnore] public IReadOnlyList<PlanZone> First =>
                first ??= zones?.Where(zone => zone != null && zone.IsFirstBlockPlanting).ToList() ?? new List<PlanZone>();

            /// <summary>The planting zone each hex belongs to; the first listed zone wins.</summary>
            [JsonIgnore] public Dictionary<string, PlanZone> OfHex => ofHex ??= BuildOfHex();

            /// <summary>
            /// Walks zones in list order and skips nulls, building-site zones, zones without hexes,
            /// and empty hex ids. For example, if zone A lists h1 and h2 and zone B lists h2 and
            /// h3, then h2 maps to A and h3 to B.
            /// </summary>
            Dictionary<string, PlanZone> BuildOfHex()
            {
                var byHex = new Dictionary<string, PlanZone>(StringComparer.Ordinal);
                if (zones == null) return byHex;
                foreach (var zone in zones)
                {
                    if (zone == null || !zone.IsPlanting || zone.hexes == null) continue;
                    foreach (var hex in zone.hexes)
                        if (!string.IsNullOrEmpty(hex) && !byHex.ContainsKey(hex)) byHex[hex] = zone;
                }
                return byHex;
            }

            public List<PlanZone> zones = new List<PlanZone>();
        }

        [Serializable]
        public sealed class PlanZone
        {
            public string id;
            public string label;
            public string kind;
            public string block;
            public int? need;
            public List<Point> polygon;
            [NonSerialized] HashSet<string> hexSet;

            /// <summary>
            /// Every kind except "building-site" counts as planting, including a null kind.
            /// </summary>
            [JsonIgnore] public bool IsPlanting => kind != "building-site";

            /// <summary>
            /// A null `need` compares false, so such a zone is never a first-block planting zone.
            /// </summary>
            [JsonIgnore] public bool IsFirstBlockPlanting => IsPlanting && block == "first" && need > 0;

            /// <summary>
            /// Built once with ordinal comparison; a null `hexes` list gives an empty set.
            /// </summary>
            [JsonIgnore] public HashSet<string> HexSet => hexSet ??= new HashSet<string>(hexes ?? new List<string>(), StringComparer.Ordinal);

            public List<string> species = new List<string>();
            public List<string> hexes = new List<string>();
        }

        /// <summary>The seed packets, by tutorial round — see ./tutorial.md.</summary>
        [Serializable]
        public sealed class SeedGiftsData
        {
            /// <summary>The gift lists per round, in table order.</summary>
            public List<string>[] InOrder => new[] { start, area2, yard };

            /// <summary>
            /// `InOrder` builds a new array on each read in round order: start, area2, yard. An
            /// entry is null if the JSON set that list to null.
            /// </summary>
            public List<string> start = new List<string>();
            public List<string> area2 = new List<string>();
            public List<string> yard = new List<string>();
        }

        /// <summary>The tutorial zones — see ./tutorial.md.</summary>
        [Serializable]
        public sealed class TutorialData
        {
            public int version;
            public string id;
            public string startHex;
            public int starterSeeds;     // stock before any handout; the rest arrives as the round advances
            public SeedGiftsData seedGifts;
            public string nextZone;
            public int weedsSpreadFromStep;
            public string truck;
            public string profile;
            public GapData gap;
            public Dictionary<string, string> standIns;

            public List<string> area2 = new List<string>();
            public List<string> yard = new List<string>();
            public List<string> steps = new List<string>();
            public List<string> edge = new List<string>();
            public List<string> @field = new List<string>();
            public TutorialGoal goal = new TutorialGoal();
            public List<string> area = new List<string>();
            public List<string> ring = new List<string>();
            public List<string> startPatch = new List<string>();
            public List<string> goats = new List<string>();
            public List<string> woodTrees = new List<string>();
            public List<string> openPatch = new List<string>();
            public List<BoardTree> kiawe = new List<BoardTree>();
            public Dictionary<string, long> startMaterials = new Dictionary<string, long>(); // count per species

            [NonSerialized] HashSet<string> areaSet;
            [NonSerialized] HashSet<string> postOpenSet;
            [NonSerialized] HashSet<string> ringSet;
            [NonSerialized] HashSet<string> fieldSet;
            /// <summary>
            /// Stays null when the gap has no hexes, so `GoatGapSet` recomputes its null result on
            /// every access in that case.
            /// </summary>
            [NonSerialized] HashSet<string> goatGapSet;

            /// <summary>
            /// These sets are built on first access with ordinal comparison, treat a null list as
            /// empty, and do not see later edits to their lists.
            /// </summary>
            [JsonIgnore] public HashSet<string> AreaSet => areaSet ??= new HashSet<string>(area ?? new List<string>(), StringComparer.Ordinal);
            /// <summary>
            /// The union of `area` and `ring`; a hex listed in both appears once.
            /// </summary>
            [JsonIgnore] public HashSet<string> PostOpenSet => postOpenSet ??= new HashSet<string>((area ?? new List<string>()).Concat(ring ?? new List<string>()), StringComparer.Ordinal);
            [JsonIgnore] public HashSet<string> RingSet => ringSet ??= new HashSet<string>(ring ?? new List<string>(), StringComparer.Ordinal);
            [JsonIgnore] public HashSet<string> FieldSet => fieldSet ??= new HashSet<string>(@field ?? new List<string>(), StringComparer.Ordinal);

            /// <summary>The goats' hex set; null where the round opens none.</summary>
            [JsonIgnore] public HashSet<string> GoatGapSet => goatGapSet ??= gap?.hexes is { Count: > 0 } h ? new HashSet<string>(h, StringComparer.Ordinal) : null;
        }

        [Serializable]
        public sealed class GapData { public List<string> hexes = new List<string>(); public List<string> segments = new List<string>(); }

        /// <summary>
        /// `measuredScale` stays 1 when the JSON omits it.
        /// </summary>
        [Serializable]
        public sealed class BoardTree { public string cell, species; public int growth; public Point offset; public double measuredScale = 1; }

        [Serializable]
        public sealed class TutorialGoal
        {
            public int hexes;
            public string[][] patches;
            /// <summary>
            /// These defaults apply when the tutorial's goal omits them: growth stage 3 and 4
            /// native species.
            /// </summary>
            public int stage = 3;
            public int nativeSpecies = 4;
        }

        /// <summary>Soil ecology timing: the edge seeding tick and the starting soil bank.</summary>
        [Serializable]
        public sealed class SoilEcology
        {
            /// <summary>
            /// 300000 ms is five minutes between seeding ticks.
            /// </summary>
            public long edgeSeedMs = 300000; // the seeding tick
            public Dictionary<string, double> startingBank = new Dictionary<string, double>();

            /// <summary>
            /// One shared instance; its `startingBank` dictionary is mutable, and every user of
            /// `Default` sees any change made to it.
            /// </summary>
            public static readonly SoilEcology Default = new SoilEcology();
        }

        [Serializable]
        public struct Point
        {
            /// <summary>
            /// Reading from JSON keeps the double and sets `exact`, while the float copy feeds
            /// renderers. For example, 0.1234567891 becomes the float 0.12345679, but `ExactX`
            /// still returns 0.1234567891. Writing back uses `ExactX`, so the full number survives
            /// a round trip.
            /// </summary>
            [JsonProperty("x")] [UnityEngine.Scripting.Preserve] double JsonX { get => ExactX; set { exactX = value; x = (float)value; exact = true; } }
            [JsonProperty("z")] [UnityEngine.Scripting.Preserve] double JsonZ { get => ExactZ; set { exactZ = value; z = (float)value; exact = true; } }

            // Renderers keep consuming floats; layout that promises round-trip fidelity uses the exact JSON number.
            [JsonIgnore] public float x;
            [JsonIgnore] public float z;
            [NonSerialized] double exactX;
            [NonSerialized] double exactZ;
            /// <summary>
            /// False for points built in code by setting `x` and `z` directly, in which case
            /// `ExactX` and `ExactZ` widen the float.
            /// </summary>
            [NonSerialized] bool exact;

            [JsonIgnore] public double ExactX => exact ? exactX : x;
            [JsonIgnore] public double ExactZ => exact ? exactZ : z;
        }

        /// <summary>
        /// Reads coordinates the same way `Point` does: a float for rendering plus the exact double
        /// from JSON.
        /// </summary>
        public sealed class Cell
        {
            [JsonProperty("x")] [UnityEngine.Scripting.Preserve] double JsonX { get => ExactX; set { exactX = value; x = (float)value; exactRead = true; } }
            [JsonProperty("z")] [UnityEngine.Scripting.Preserve] double JsonZ { get => ExactZ; set { exactZ = value; z = (float)value; exactRead = true; } }

            [JsonIgnore] public float x;
            [JsonIgnore] public float z;
            double exactX;
            double exactZ;
            bool exactRead;
            [JsonIgnore] public double ExactX => exactRead ? exactX : x;
            [JsonIgnore] public double ExactZ => exactRead ? exactZ : z;
            /// <summary>
            /// Key for `CellsByIndex` and for the tutorial's field lookups.
            /// </summary>
            public string index;
            public List<Point> boundary;
            public int soil;
            /// <summary>
            /// Defaults to true when the export omits the field.
            /// </summary>
            public bool plantable = true;
            public bool roadside;
            public List<string> infrastructure;
            public List<string> canopies;
            public List<string> neighbors;
            public List<Point> outsideSteps;
            public List<ExclusionPiece> exclusions;
            /// <summary>
            /// Makes a shallow copy: only `exclusions` is replaced, and the boundary, neighbor and
            /// other lists stay shared with the original cell.
            /// </summary>
            public Cell WithExclusions(List<ExclusionPiece> pieces)
            {
                var split = (Cell) MemberwiseClone();
                split.exclusions = pieces;
                return split;
            }
            public bool excluded;
            public string pasture; // the paddock it belongs to — drawn as surroundings
            public List<string> wild;
            public List<string> wildFill;
        }

        public sealed class ExclusionPiece
        {
            public List<double[]> points;
            public List<bool> boundary;
            public bool trunksOnly;
        }

        public sealed class AnimalObstacle
        {
            public string id;
            public string kind;
            public List<Point> points;
        }

        public sealed class Part
        {
            public string id;
            public List<Point> footprint;
            public float widthMeters;
            /// <summary>A board's outward normal (east, north); null for symmetric parts.</summary>
            public Point? frontFacing;
        }

        /// <summary>A mapped 3D canopy tree.</summary>
        public sealed class MappedCanopy
        {
            public string id;
            public string h3Index;
            public float x;
            public float z;
            public float crownDiameterMeters;
            public double hash;
            public string speciesId;
            public float heightMeters;
            /// <summary>Lidar source pixel (col, row) for mapped sites, or null.</summary>
            public float[] sourcePixel;
            /// <summary>True when crownDiameterMeters is the lidar crown-width sample itself.</summary>
            public bool crownMeasured;
            /// <summary>Crown orientation yaw (radians, three.js Y convention — same as other trees).</summary>
            public float yaw;
            public string models;

            /// <summary>
            /// True when the crown width is a measured sample or the tree has a lidar source pixel.
            /// </summary>
            public bool CrownFromDiameter => sourcePixel != null || crownMeasured;

            /// <summary>
            /// Uses the explicit `models` key when present, otherwise the species id.
            /// </summary>
            public string ModelsKey => models ?? speciesId;
        }

        public sealed class ModelPair
        {
            public string near;
            public string far;
        }
    }
}
