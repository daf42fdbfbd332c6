/*
 * Keeps a process-wide map from asset keys to the bundle and inner path that hold them, built from
 * a pack catalog, and opens, loads and unloads those bundles on demand; PackNeeds works out which
 * pack ids a world, a site or a cast member calls for. The catalog is read lazily by the first
 * public call that runs Ensure, or installed directly through Use, and Reset clears it so the next
 * call reads it again. A bundle moves from opening, an async read in flight, to bundles once open,
 * and both the async and the sync load paths go through these two dictionaries so each file is
 * read once. Dependencies are opened before the bundle that needs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Torlavex.Packs
{
    /// <summary>
    /// The app's single source for pack data: which key lives in which bundle,
    /// and loading it.
    ///
    /// The index is built from the catalog, never from a folder listing, so an
    /// incomplete download can never make a pack's assets half exist.
    /// </summary>
    public static class PackAssets
    {
        /// <summary>
        /// Ensure joins CatalogPath under StreamingFiles.Root and a Torlavex folder; BundleFolder
        /// is the StreamingAssets folder PathOf reads in-app bundles from.
        /// </summary>
        public const string CatalogPath = "Generated/packs/catalog.json";
        public const string BundleFolder = "Packs";
        public const string PackedFolder = "Assets/Torlavex/Generated/Packed";

        // StreamingAssets key to the bundle holding it and the asset's path inside.
        static readonly Dictionary<string, (string bundle, string asset)> index =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        /// <summary>
        /// Open bundles by name. Opened removes a name from opening before adding it here, so after
        /// it runs a name sits in at most one of the two.
        /// </summary>
        static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
        // Bundles whose file is still being read, keyed by bundle name. Several keys
        // map to one bundle, so this keeps every load of that bundle on a single open.
        static readonly Dictionary<string, AssetBundleCreateRequest> opening =
            new Dictionary<string, AssetBundleCreateRequest>(StringComparer.Ordinal);
        /// <summary>
        /// Stays null when no catalog file was found or it failed to parse.
        /// </summary>
        static PackCatalog catalog;
        /// <summary>
        /// Set before any reading, so a missing or broken catalog is looked for once only, until
        /// Reset or Use changes it.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// The parse error message reported by Problem; null when the read succeeded or no catalog
        /// exists.
        /// </summary>
        static string problem;

        /// <summary>
        /// Null when no catalog was read, as in the editor without -usePacks or when the file is
        /// absent or unreadable.
        /// </summary>
        public static PackCatalog Catalog { get { Ensure(); return catalog; } }

        /// Whether this build loads packs from downloads: a catalog exists and
        /// its bundles do not all ship in the app.
        public static bool Downloads
            => Catalog != null && !Catalog.bundled;

        public static string Problem { get { Ensure(); return problem; } }

        /// The StreamingAssets key a file answers to, or null when it is not one.
        /// Files under a Resources or Packed folder key by their path inside it,
        /// without the extension.
        public static string KeyOf(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath)) return null;
            // Backslash paths key the same as forward-slash ones.
            var p = assetPath.Replace('\\', '/');
            // Resources is tried before Packed, and LastIndexOf picks the innermost match, so
            // "Assets/A/Resources/Trees/oak.prefab" keys as "Trees/oak". The extension is cut only
            // when the last dot follows the last slash: "x/Packed/a.b/c" keys as "a.b/c".
            foreach (var prefix in new[] { "/Resources/", "/Packed/" })
            {
                var i = p.LastIndexOf(prefix, StringComparison.Ordinal);
                if (i < 0) continue;
                var rest = p.Substring(i + prefix.Length);
                var dot = rest.LastIndexOf('.');
                return dot > rest.LastIndexOf('/') ? rest.Substring(0, dot) : rest;
            }
            return null;
        }

        /// Tests and tools install a catalog without the launcher having read the
        /// device cache. Production parses the same text in Ensure.
        public static void Use(PackCatalog value)
        {
            // Setting loaded stops a later Ensure from replacing this catalog with the one on
            // disk; the index is rebuilt from empty so keys of an earlier catalog do not linger.
            catalog = value; loaded = true; problem = null; index.Clear();
            if (value == null) return;
            // Packs with no bundle add no keys, and assets under neither folder are skipped. When
            // two packs hold the same key, the one enumerated later wins.
            foreach (var pack in value.packs.Values)
                if (pack.bundle != null)
                    foreach (var asset in pack.assets)
                        if (KeyOf(asset) is string key) index[key] = (pack.bundle, asset);
        }

        static void Ensure()
        {
            if (loaded) return;
            loaded = true;
            // The editor reads no catalog unless launched with -usePacks.
            if (UnityEngine.Application.isEditor
                && !LaunchArguments.Has("-usePacks")) return;
            var cataloguePath = Path.Combine(StreamingFiles.Root, "Torlavex", CatalogPath);
            // No catalog file leaves catalog and problem both null: the build then has no packs.
            if (!File.Exists(cataloguePath)) return;
            try
            {
                // Any exception from reading or parsing becomes problem instead of reaching the
                // caller, and catalog stays as Use left it.
                Use(PackCatalog.Parse(File.ReadAllText(cataloguePath), PlatformName,
                    UnityEngine.Application.unityVersion));
                UnityEngine.Debug.Log($"Packs: catalog of {catalog.platform} " +
                    $"({catalog.packs.Count} packs, commit {catalog.commit}), {index.Count} assets by key.");
            }
            catch (Exception e)
            {
                problem = "This build's pack catalog cannot be read: " + e.Message;
                UnityEngine.Debug.LogError(problem);
            }
        }

        /// Unity's name for this runtime platform, which is what a pack's
        /// manifest names its bundles under.
        public static string PlatformName
        {
            get
            {
                // Editor platforms map to the same names as their players, so an editor run with
                // -usePacks reads the desktop bundles; unlisted platforms fall back to the enum's
                // own name.
                switch (UnityEngine.Application.platform)
                {
                    case UnityEngine.RuntimePlatform.OSXPlayer:
                    case UnityEngine.RuntimePlatform.OSXEditor:
                        return "StandaloneOSX";
                    case UnityEngine.RuntimePlatform.WindowsPlayer:
                    case UnityEngine.RuntimePlatform.WindowsEditor:
                        return "StandaloneWindows64";
                    case UnityEngine.RuntimePlatform.IPhonePlayer:
                        return "iOS";
                    case UnityEngine.RuntimePlatform.Android:
                        return "Android";
                    default:
                        return UnityEngine.Application.platform.ToString();
                }
            }
        }

        /// True when Load could answer for this key right now.
        public static bool Has(string key)
        {
            Ensure();
            // A hit in index means Use installed a non-null catalog, since Use returns before
            // filling index when given null. With a fully bundled catalog every mapped key counts;
            // otherwise its bundle must already be open or be on disk with its whole dependency
            // chain.
            return key != null && index.TryGetValue(key, out var at) && (catalog.bundled
               || bundles.ContainsKey(at.bundle) || Available(at.bundle));
        }

        /// True when a catalog holds this key whether or not its bundle is on
        /// disk yet.
        public static bool Holds(string key)
        {
            Ensure();
            return key != null && index.ContainsKey(key);
        }

        /// True when this pack's file is on the device now or ships in the app.
        public static bool OnDevice(string bundle)
        {
            Ensure();
            // Unlike Has, this takes a bundle name directly, and answers false whenever no catalog
            // was read.
            return bundle != null && catalog != null
               && (catalog.bundled || bundles.ContainsKey(bundle) || Available(bundle));
        }

        /// A bundle shipped in the app is always there; any other is on the device
        /// once its file is there with every bundle it depends on. A broken chain
        /// reads as absent.
        static bool Available(string name)
        {
            // Recurses through the dependency list; a bundle shipped in the app ends that branch
            // of the walk without touching the disk.
            if (catalog.InApp(name)) return true;
            if (!catalog.bundles.TryGetValue(name, out var entry)
                || !File.Exists(PathOf(entry))) return false;
            foreach (var dependency in entry.dependencies)
                if (!Available(dependency)) return false;
            return true;
        }

        /// The keys under a prefix that Load can answer for, sorted.
        public static List<string> KeysWithPrefix(string prefix)
        {
            Ensure();
            var keys = new List<string>();
            if (string.IsNullOrEmpty(prefix)) return keys;
            // Each key goes through Has, so keys whose bundle is not on the device are left out.
            foreach (var key in index.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal) && Has(key)) keys.Add(key);
            keys.Sort(StringComparer.Ordinal);
            return keys;
        }

        /// Starts loading a key's asset in the background. The returned delegate
        /// yields the asset, loading it at once if the background load has not
        /// finished. Null when the key cannot be loaded.
        public static Func<UnityEngine.Object> StartLoad(string key, Type type)
            => StartLoad(key, type, out _);

        /// As above; done reports whether the background load has finished.
        public static Func<UnityEngine.Object> StartLoad(string key, Type type, out Func<bool> done)
        {
            // done stays null whenever the key cannot be loaded, matching the null return.
            done = null;
            if (!Has(key)) return null;
            var entry = index[key];
            var bundleName = entry.bundle;
            var assetPath = entry.asset;
            // Only direct dependencies are listed; Bundle opens each one's own dependencies
            // recursively, and synchronously, before returning.
            var info = catalog.bundles[bundleName];
            // Every dependency is opened before the bundle itself.
            foreach (var dependency in info.dependencies) Bundle(dependency);

            AssetBundleRequest request = null;
            // When the bundle is already open the asset request starts here, so request is set
            // before the delegates are returned.
            if (bundles.TryGetValue(bundleName, out var open))
            {
                request = open.LoadAssetAsync(assetPath, type);
                request.completed += _ => LoadingStatus.Worked(1);
            }
            else
            {
                // The first caller for a bundle starts the file read and subscribes Opened; later
                // callers for the same bundle only add their own handler to that read. Handlers
                // run in the order they were added, so Opened has moved the bundle into bundles
                // before any per-key handler looks for it.
                if (!opening.TryGetValue(bundleName, out var read))
                {
                    var file = PathOf(info);
                    opening[bundleName] = read = AssetBundle.LoadFromFileAsync(file);
                    read.completed += _ => Opened(bundleName, read, file);
                }
                read.completed += operation =>
                {
                    // When the bundle is not in bundles as this runs, no request is made, request
                    // stays null and the returned delegate falls back to a synchronous load.
                    if (bundles.TryGetValue(bundleName, out var now))
                    {
                        var asking = now.LoadAssetAsync(assetPath, type);
                        asking.completed += _ => LoadingStatus.Worked(1);
                        request = asking;
                    }
                };
            }
            // Reports false until the per-asset request exists and has finished, so a bundle still
            // opening reads as not done.
            done = () => request != null && request.isDone;
            // With no background request yet, Bundle finishes the pending open or opens the file
            // synchronously and LoadAsset blocks; a missing asset becomes an exception naming
            // bundle, type and path instead of a null result.
            return () => request != null ? request.asset
                : (Bundle(bundleName).LoadAsset(assetPath, type)
                   ?? throw new InvalidOperationException(
                        $"Pack bundle {bundleName} has no {type.Name} at {assetPath}. Rebuild the packs with this app."));
        }

        static void Opened(string name, AssetBundleCreateRequest read, string file)
        {
            // Opened can run twice for one read: once when Bundle finishes it early and again from
            // the completed event. Removing first and returning when already open makes the second
            // call do nothing, so LoadingStatus counts the bundle once.
            opening.Remove(name);
            if (bundles.ContainsKey(name)) return;
            bundles[name] = read.assetBundle
                ?? throw new InvalidOperationException(
                    $"Cannot load pack bundle {name} from {file}: the file is missing or damaged. "
                    + "Reinstall the app, or remove its downloaded data in Settings.");
            LoadingStatus.Worked(1);
        }

        /// The asset a key maps to, or null when it is absent.
        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            // Synchronous counterpart of StartLoad: Bundle opens the bundle and its dependencies
            // on the calling thread if needed. An unknown or unavailable key gives null, but a
            // mapped key whose bundle lacks the asset throws.
            if (!Has(key)) return null;
            var entry = index[key];
            var asset = Bundle(entry.bundle).LoadAsset<T>(entry.asset);
            if (asset == null)
                throw new InvalidOperationException(
                    $"Pack bundle {entry.bundle} has no {typeof(T).Name} at {entry.asset}. Rebuild the packs with this app.");
            return asset;
        }

        static AssetBundle Bundle(string name)
        {
            if (bundles.TryGetValue(name, out var open)) return open;
            // An open still in flight is finished here rather than started again.
            if (opening.TryGetValue(name, out var read)) { Opened(name, read, PathOf(catalog.bundles[name])); return bundles[name]; }
            if (!catalog.bundles.TryGetValue(name, out var entry))
                throw new InvalidOperationException($"The pack catalog has no bundle {name}.");
            // Dependencies are opened depth first, before this bundle's own file is read.
            foreach (var dependency in entry.dependencies) Bundle(dependency);
            var path = PathOf(entry);
            // LoadFromFile returns null for a missing or damaged file rather than
            // throwing; the name and path turn that into a load that can be
            // diagnosed instead of a NullReferenceException at the caller.
            var loaded = AssetBundle.LoadFromFile(path)
                ?? throw new InvalidOperationException(
                    $"Cannot load pack bundle {name} from {path}: the file is missing or damaged. "
                    + "Reinstall the app, or remove its downloaded data in Settings.");
            bundles[name] = loaded;
            return loaded;
        }

        /// <summary>
        /// A fully bundled catalog, or a bundle shipped in the app, reads from
        /// StreamingAssets/Packs/&lt;name&gt;.bundle; any other bundle uses the path
        /// PackCache.BundlePath gives for this catalog.
        /// </summary>
        static string PathOf(PackCatalog.Bundle entry)
            => catalog.bundled || catalog.InApp(entry.name)
                ? System.IO.Path.Combine(UnityEngine.Application.streamingAssetsPath, BundleFolder, entry.name + ".bundle")
                : PackCache.BundlePath(catalog, entry);

        /// The bundle an asset answers from, or null when no bundle does.
        public static string BundleHolding(string key)
        {
            Ensure();
            // Answers from the catalog alone, whether or not the bundle is open; BundleOf below
            // also requires it to be open.
            return key != null && index.TryGetValue(key, out var at) ? at.bundle : null;
        }

        /// The bundle a key was read from, or null when its bundle is not loaded.
        public static string BundleOf(string key)
        {
            Ensure();
            return key != null && index.TryGetValue(key, out var at) && bundles.ContainsKey(at.bundle)
                ? at.bundle : null;
        }

        /// Which of these bundles could be put down: loaded, not still opening,
        /// not core, and no loaded bundle outside this set still needs it.
        public static List<string> Unloadable(ICollection<string> names)
        {
            Ensure();
            var free = new List<string>();
            foreach (var name in names)
            {
                // Bundles that are not open or still opening are skipped, as are the catalog's
                // core bundles, which this never offers for unloading.
                if (!bundles.ContainsKey(name) || opening.ContainsKey(name)
                    || Array.IndexOf(catalog.core, name) >= 0) continue;
                var needed = false;
                // Only direct dependencies of other open bundles are checked, and a holder that is
                // itself in names does not count. Example: with A and B open and B depending on A,
                // Unloadable({A}) returns nothing, while Unloadable({A, B}) returns both.
                foreach (var held in bundles.Keys)
                    if (!names.Contains(held) && catalog.bundles.TryGetValue(held, out var e)
                        && Array.IndexOf(e.dependencies, name) >= 0) { needed = true; break; }
                if (!needed) free.Add(name);
            }
            return free;
        }

        /// <summary>
        /// Unload(true) also destroys the objects already loaded from each bundle. Names that are
        /// not open are ignored, and the index is kept, so the keys stay mapped and a later load
        /// reopens the file.
        /// </summary>
        public static void Unload(IEnumerable<string> names)
        {
            foreach (var name in names)
                if (bundles.Remove(name, out var bundle) && bundle != null) bundle.Unload(true);
        }

        /// Whether a key is mapped yet has no loaded bundle: what Unload leaves
        /// behind, so a load of it reads again rather than failing.
        public static bool Unloaded(string key)
        {
            Ensure();
            // A bundle still opening does not count as unloaded, since its pending read will still
            // open it.
            return key != null && index.TryGetValue(key, out var at)
               && !bundles.ContainsKey(at.bundle) && !opening.ContainsKey(at.bundle);
        }

        /// For tests and the launcher: forget everything.
        public static void Reset()
        {
            // Unloads every open bundle with its loaded objects, then clears loaded so the next
            // call that runs Ensure reads the catalog from disk again.
            foreach (var bundle in bundles.Values)
                if (bundle != null) bundle.Unload(true);
            bundles.Clear(); opening.Clear(); index.Clear(); catalog = null; loaded = false; problem = null;
        }
    }


    /// Which vegetation packs a world needs, read from the world itself.
    public static class PackNeeds
    {
        /// The growth stage a plant stands at, from its growth age or its
        /// stored growth.
        public static int StageOf(Newtonsoft.Json.Linq.JObject plant)
        {
            // Example: growthAge 130 gives floor(130 / 65) = 2; with no growthAge, growth 3 gives
            // 2; with neither, 0. The result is not clamped here; Need clamps it to 0..4.
            var age = (float?)plant["growthAge"];
            return age.HasValue ? (int)Math.Floor(age.Value / 65f)
                : (int?)plant["growth"] is int g ? g - 1 : 0;
        }

        /// Every pack the saved world's cells need, plus the seed bank's species
        /// at the first stage.
        public static SortedDictionary<string, int> FromWorld(Newtonsoft.Json.Linq.JObject world)
        {
            // Seed bank species are merged at stage 0, which lowers nothing already needed,
            // because Need keeps the maximum.
            var needs = FromHexes(Torlavex.Net.WorldCells.Of(world));
            foreach (var species in SeedBankSpecies(world))
                Need(needs, species, 0);
            return needs;
        }

        /// The highest stage each species reaches across the cells' plants.
        public static SortedDictionary<string, int> FromHexes(Torlavex.Net.WorldCells.View cells)
        {
            var needs = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // A null view yields an empty map. Each cell's plants object maps slot names to arrays
            // of plant objects; slots that are not arrays and entries that are not objects are
            // passed over.
            if (cells != null)
                foreach (var (_, cell) in cells)
                    if (cell["plants"] is Newtonsoft.Json.Linq.JObject plants)
                        foreach (var slot in plants.Properties())
                            foreach (var entry in slot.Value as Newtonsoft.Json.Linq.JArray
                                                  ?? new Newtonsoft.Json.Linq.JArray())
                                if (entry is Newtonsoft.Json.Linq.JObject plant)
                                    Need(needs, (string)plant["species"], StageOf(plant));
            return needs;
        }

        static void Need(SortedDictionary<string, int> needs, string species, int stage)
        {
            // Blank species are dropped. Example: stages 3 then 1 for one species leave 3, and a
            // stage of 7 is stored as 4.
            if (string.IsNullOrEmpty(species)) return;
            stage = Math.Max(0, Math.Min(4, stage));
            needs[species] = needs.TryGetValue(species, out var at) ? Math.Max(at, stage) : stage;
        }

        /// Every species the world's seed bank names in its pouch, carried and
        /// accession lists.
        public static System.Collections.Generic.IEnumerable<string> SeedBankSpecies(Newtonsoft.Json.Linq.JObject world)
        {
            // A world with no seedBank object yields nothing; one species may be yielded several
            // times across the three lists, and Need collapses the repeats.
            if (world?["seedBank"] is not Newtonsoft.Json.Linq.JObject bank) yield break;
            foreach (var list in new[] { "pouch", "carried", "accessions" })
                foreach (var entry in bank[list] as Newtonsoft.Json.Linq.JArray
                                      ?? new Newtonsoft.Json.Linq.JArray())
                    if (entry is Newtonsoft.Json.Linq.JObject seed && (string)seed["species"] is string species)
                        yield return species;
        }

        /// The project pack a site reads from, or nothing when the catalog
        /// lacks it.
        public static System.Collections.Generic.List<string> OpenIds(PackCatalog catalog, string siteId)
            => catalog.packs.ContainsKey(ProjectPack(siteId)) ? new System.Collections.Generic.List<string> { ProjectPack(siteId) }
               : new System.Collections.Generic.List<string>();

        /// <summary>
        /// ProjectPack and TreesPack both name packs by the map SiteProject.MapOf gives, so sites
        /// on the same map get the same pack ids.
        /// </summary>
        public static string ProjectPack(string siteId)
            => "project-" + Torlavex.World.SiteProject.MapOf(siteId);

        /// The trees pack of a site's map.
        public static string TreesPack(string siteId)
            => "trees-" + Torlavex.World.SiteProject.MapOf(siteId);

        /// Every pack a world needs: the site's project and trees packs, every
        /// region pack, and for each species the group packs up to its stage, or
        /// its exact species pack where it has no group packs.
        public static System.Collections.Generic.List<string> PackIds(PackCatalog catalog, string siteId, System.Collections.Generic.IReadOnlyDictionary<string, int> needs)
        {
            var ids = new System.Collections.Generic.List<string>();
            // add keeps only ids the catalog holds and drops repeats, so the list runs project,
            // trees, region packs in ordinal order, then each species' packs in species order.
            void add(string id) { if (catalog.packs.ContainsKey(id) && !ids.Contains(id)) ids.Add(id); }
            add(ProjectPack(siteId));
            add(TreesPack(siteId));
            foreach (var biome in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(catalog.packs.Values, p => p.kind == "region"), p => p.id),
                id => id, StringComparer.Ordinal))
                add(biome);
            foreach (var (species, top) in SiteStages(catalog, siteId, needs))
            {
                // A species counts as having group packs when the catalog holds one for its first
                // stage group; then every group pack from group 0 up to its top stage's group is
                // added.
                if (catalog.GroupPack(species, Torlavex.Vegetation.VegetationStageGroup.Groups[0].Group) == null)
                // A species without group packs reads from its exact species pack.
                {
                    add("species-" + species);
                    continue;
                }
                foreach (var group in GroupPackIds(catalog, species, top)) add(group);
            }
            return ids;
        }

        /// The near twin of every group pack a world's packs and their
        /// dependencies use, where the catalog has one.
        public static List<string> NearPackIds(PackCatalog catalog, string siteId, IReadOnlyDictionary<string, int> needs)
        {
            var ids = new List<string>();
            // Only dependency packs that name both a species and a group can have a near twin;
            // each id appears once, in the order first met.
            foreach (var pack in PackIds(catalog, siteId, needs))
                foreach (var dependency in catalog.WithDependencies(pack))
                {
                    if (dependency.species == null || dependency.group == null) continue;
                    var near = catalog.GroupPack(dependency.species, NearGroup(dependency.group));
                    if (near != null && !ids.Contains(near.id)) ids.Add(near.id);
                }
            return ids;
        }

        /// A stage group's near twin.
        public static string NearGroup(string group) => group + "-near";

        /// The stage every species a site needs reaches: what the world names,
        /// raised to what the site's project pack plants.
        static SortedDictionary<string, int> SiteStages(PackCatalog catalog, string siteId, System.Collections.Generic.IReadOnlyDictionary<string, int> needs)
        {
            var stages = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // World needs come first and the project pack's planted stages only ever raise them; a
            // null needs counts as empty. Stages are not clamped here; GroupPackIds clamps them.
            foreach (var (species, stage) in needs ?? new System.Collections.Generic.Dictionary<string, int>())
                stages[species] = stage;
            if (catalog.packs.TryGetValue(ProjectPack(siteId), out var project))
                foreach (var (species, top) in project.plantedStages)
                    stages[species] = stages.TryGetValue(species, out var at) ? Math.Max(at, top) : top;
            return stages;
        }

        /// The character packs a cast member's scene reads from; none on mobile
        /// or without a catalog. Numbers above 100 count by their last two digits.
        public static List<string> CastPackIds(PackCatalog catalog, int number)
        {
            if (catalog == null || QualityTier.Mobile) return new List<string>();
            // Example: 107 becomes member 7; 100 stays 100 and 200 becomes 0, and both then fall
            // outside 1..99 in the overload below and give an empty list.
            var member = number > 100 ? number % 100 : number;
            return CastPackIds(catalog, member, Torlavex.Character.CastCharacterRig.CastJsonBodySource(member));
        }

        /// The member's own packs, the shared pack of its body source if it has
        /// one, and the shared packs, as far as the catalog holds them.
        public static List<string> CastPackIds(PackCatalog catalog, int member, string bodySource)
        {
            var ids = new List<string>();
            // A null bodySource gives no packs at all, while an empty one only leaves out the body
            // source's shared pack.
            if (catalog == null || bodySource == null || member < 1 || member > 99) return ids;
            void add(string id) { if (catalog.packs.ContainsKey(id) && !ids.Contains(id)) ids.Add(id); }

            // Member 7 gives tag c07, so its own packs are named like characters-desktop-c07; the
            // member's packs come first, then the body source's shared pack, then the common
            // shared ones.
            var tag = string.Format("c{0:00}", member);
            add($"characters-desktop-{tag}");
            add($"characters-desktop-garments-{tag}");
            add($"characters-desktop-strands-{tag}");
            if (bodySource.Length > 0)
                add("characters-desktop-shared-" + bodySource.ToLowerInvariant());
            add("characters-desktop-shared");
            add("characters-desktop-garments-shared");
            add("characters-desktop-strands-shared");
            return ids;
        }

        /// Every pack a species reads at a stage, lowest first: its own group and
        /// the groups before it.
        public static IEnumerable<string> GroupPackIds(PackCatalog catalog, string species, int stage)
        {
            // The stage is clamped to 0..4 before GroupOf maps it to the index of its group;
            // groups with no pack for this species are skipped and the walk goes on to the next.
            var last = Torlavex.Vegetation.VegetationStageGroup.GroupOf(Math.Max(0, Math.Min(4, stage)));
            for (var g = 0; g <= last; g++)
                if (catalog.GroupPack(species, Torlavex.Vegetation.VegetationStageGroup.Groups[g].Group) is { } pack)
                    yield return pack.id;
        }
    }
}
