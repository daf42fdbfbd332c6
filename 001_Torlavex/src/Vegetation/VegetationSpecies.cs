using System.Collections.Generic;
using System.Linq;
using Torlavex.Packs;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// A vegetation species: variants with named growth stages, each baked as detail levels with an impostor.
    /// </summary>
    [PreferBinarySerialization]
    public sealed class VegetationSpecies : ScriptableObject
    {
        /// <summary>
        /// Prefix joined with "/" and a resolved key to form every resource path loaded, prefetched
        /// or looked up in a bundle here.
        /// </summary>
        public const string ResourceFolder = "Vegetation";

        /// <summary>Resource name: plant-&lt;speciesId&gt; for planted species, model-&lt;model id&gt; for mapped and context trees.</summary>
        [Tooltip("Resource name: plant-<speciesId> for planted species, model-<model id> for mapped and context trees.")]
        public string key;
        public LeafPalette[] leafPalettes;
        public ColorForm[] colorForms;
        public Vector2[] colorFormShares;
        public float canopyAboveLow;
        /// <summary>tree-generator:&lt;speciesId&gt;, or gltf:&lt;model id&gt; for an older model converted with default attributes.</summary>
        [Tooltip("tree-generator:<speciesId>, or gltf:<model id> for an older model converted with default attributes.")]
        public string source;
        /// <summary>Stages follow the growth pose 0–4 (planted species). Otherwise there is one stage.</summary>
        [Tooltip("Stages follow the growth pose 0–4 (planted species). Otherwise there is one stage.")]
        public bool growthStages;
        /// <summary>Stage meshes carry the next stage's shape: UV5 is the position offset and UV6 the normal. The mature stage's next shape is the flowering form. Converted glTF models only; their stages share one topology.</summary>
        [Tooltip("Stage meshes carry the next stage's shape: UV5 is the position offset and UV6 the normal. The mature stage's next shape is the flowering form. Converted glTF models only; their stages share one topology.")]
        public bool morphTargets;
        public float canopyAboveShare = 1f;
        public float rimSheenShare = 1f;
        /// <summary>For generator sources: the generator asset's dependency hash and the bake version when this asset was baked. Builds rebake a species whose source changed (VegetationBake.BakeStale). Empty for glTF sources.</summary>
        [Tooltip("For generator sources: the generator asset's dependency hash and the bake version when this asset was baked. Builds rebake a species whose source changed (VegetationBake.BakeStale). Empty for glTF sources.")]
        public string sourceHash = "";
        /// <summary>The last this many variants are the windbreak edge form (VegetationBake.EdgeVariants): only trees at a stand's edge draw them (WindbreakEdges). 0 for most species.</summary>
        [Tooltip("The last this many variants are the windbreak edge form (VegetationBake.EdgeVariants): only trees at a stand's edge draw them (WindbreakEdges). 0 for most species.")]
        public int edgeVariants;
        /// <summary>Index of the flowering form of the mature stage, or -1.</summary>
        [Tooltip("Index of the flowering form of the mature stage, or -1.")]
        public int bloomStage = -1;
        /// <summary>Projected size where level k hands over to level k + 1: the bounding sphere's diameter as a fraction of the screen height. The last level is the impostor.</summary>
        [Tooltip("Projected size where level k hands over to level k + 1: the bounding sphere's diameter as a fraction of the screen height. The last level is the impostor.")]
        public float[] switchSizes = { 0.3f, 0.12f, 0.05f };
        /// <summary>Detail levels below this index cast into the shadow map, within the pipeline's shadow distance. An impostor level casts with the coarsest mesh.</summary>
        [Tooltip("Detail levels below this index cast into the shadow map, within the pipeline's shadow distance. An impostor level casts with the coarsest mesh.")]
        public int shadowLevels = 4;
        /// <summary>Shadows use this mesh LOD at every level, so small leaf gaps do not sparkle as the sun moves.</summary>
        [Tooltip("Shadows use this mesh LOD at every level, so small leaf gaps do not sparkle as the sun moves.")]
        public int shadowMeshLod = 2;
        /// <summary>
        /// StageCount counts only variant 0's stages, and stage groups index into these lists by
        /// variant and stage. The last edgeVariants entries are the edge form.
        /// </summary>
        public List<Variant> variants = new List<Variant>();

        /// <summary>
        /// Set on the first Prepare of this instance, so a species reached through several keys, or
        /// found again in the cache, is prepared only once. It is not serialized, so a freshly
        /// loaded asset starts with false.
        /// </summary>
        [System.NonSerialized] bool prepared;
        /// <summary>
        /// True when the stages' levels come from stage-group assets rather than from the species
        /// asset itself. Prepare decides it, and DrawableStage and AllStagesPresent then follow
        /// groupsPresent.
        /// </summary>
        [System.NonSerialized] bool split;
        /// <summary>Highest stage group attached to a split species, or -1.</summary>
        [System.NonSerialized] int groupsPresent = -1;

        const int MinStemSamples = 6;

        /// <summary>
        /// Read from variant 0 alone. With no variants it is zero, which makes DrawableStage -1 for
        /// an unsplit species.
        /// </summary>
        public int StageCount => variants.Count > 0 ? variants[0].stages.Count : 0;

        /// <summary>Variants drawn in the wild: every species but the windbreak edge form.</summary>
        public int NormalVariants => Mathf.Max(1, variants.Count - edgeVariants);

        /// <summary>Resource keys whose bake or near level was missing, each warned about once.</summary>
        static readonly HashSet<string> missingBakes = new HashSet<string>();

        /// <summary>
        /// Returns a sorted copy taken under the same lock the writers use, so callers can
        /// enumerate it while keys are still being added.
        /// </summary>
        public static string[] MissingBakes
        {
            get
            {
                lock (missingBakes)
                {
                    var result = new string[missingBakes.Count];
                    missingBakes.CopyTo(result);
                    // Ordinal sort, so the order does not depend on culture.
                    System.Array.Sort(result, System.StringComparer.Ordinal);
                    return result;
                }
            }
        }

        /// <summary>
        /// Warns only on the first report of a key: HashSet.Add returns false for a duplicate, and
        /// that returns early. The lock covers only the set, and the log call runs after it is
        /// released.
        /// </summary>
        public static void ReportMissing(string key)
        {
            lock (missingBakes)
            {
                if (!missingBakes.Add(key)) return;
            }
            Debug.LogWarning("Vegetation: no bake for " + key + ", so these trees draw as plain renderers, which is slower. " +
                "Run unity/tools/gb.sh setup in this build root.");
        }

        /// <summary>Cached by resource key (planted: "plant-&lt;speciesId&gt;", mapped: "model-&lt;model id&gt;"). May be null if not baked, so callers fall back to plain scenery.</summary>
        static readonly Dictionary<string, VegetationSpecies> cache = new Dictionary<string, VegetationSpecies>();

        /// <summary>The visit in which each loaded species was last asked for (NewVisit, UnloadUnused).</summary>
        static readonly Dictionary<VegetationSpecies, int> usedIn = new Dictionary<VegetationSpecies, int>();
        /// <summary>
        /// Compared with the stamps in usedIn. A species whose stamp equals Visit was loaded or
        /// asked for since the last NewVisit, and UnloadUnused keeps it.
        /// </summary>
        static int Visit;

        /// <summary>-keepMeshCopies keeps the CPU copies of meshes and textures.</summary>
        static readonly bool KeepMeshCopies = LaunchArguments.Has("-keepMeshCopies");

        /// <summary>
        /// The cache is keyed by the key as given, not the resolved resource. Two aliases of one
        /// asset therefore make two cache entries that point at the same species, and UnloadUnused
        /// groups them back together.
        /// </summary>
        public static VegetationSpecies Load(string key)
        {
            // Null or empty keys return null without touching the cache.
            if (string.IsNullOrEmpty(key)) return null;
            // A hit refreshes the species' visit stamp. Unity's null comparison also treats a
            // destroyed asset as missing, so that case falls through and loads again.
            if (cache.TryGetValue(key, out var cached) && cached != null) { usedIn[cached] = Visit; return cached; }
            // Library aliases route a planted species to its model bake.
            string resource = VegetationLibrary.Load()?.Resolve(key) ?? key;
            // Loads synchronously through Prefetch, on the resolved resource path.
            var result = Prefetch.Load<VegetationSpecies>(ResourceFolder + "/" + resource);
            // Runs on every miss, but it does nothing for null results or for an instance already
            // prepared.
            Prepare(result);
            // A download whose bundle has not arrived yet loads null: caching it would keep the tree off once the bundle arrives, so ask again next time.
            if (result != null || !PackAssets.Downloads) cache[key] = result;
            // Only real species are stamped. Null markers have no entry in usedIn.
            if (result != null) usedIn[result] = Visit;
            return result;
        }

        /// <summary>True when the species is loaded and cached.</summary>
        public static bool Taken(string key)
        {
            // A cached null (a bake known to be missing) does not count as taken.
            return !string.IsNullOrEmpty(key) && cache.TryGetValue(key, out var cached) && cached != null;
        }

        /// <summary>True while the species' asset is still being fetched.</summary>
        public static bool Loading(string key)
        {
            // A species already cached is never loading. Otherwise Prefetch decides, on the same
            // resolved path that Load would use.
            if (string.IsNullOrEmpty(key) || cache.TryGetValue(key, out var cached) && cached != null) return false;
            return !Prefetch.Finished(ResourceFolder + "/" + (VegetationLibrary.Load()?.Resolve(key) ?? key));
        }

        /// <summary>Starts fetching the species' asset, and its first stage group when groups load by need.</summary>
        public static void StartLoading(string key)
        {
            // Species already cached need no fetch.
            if (string.IsNullOrEmpty(key) || cache.TryGetValue(key, out var cached) && cached != null) return;
            string resolved = VegetationLibrary.Load()?.Resolve(key) ?? key;
            Prefetch.Start(ResourceFolder + "/" + resolved, typeof(VegetationSpecies));
            // Group 0 is prefetched early only when groups load by need and the pack lists it.
            // With all groups up front, AttachGroups loads each group synchronously without a
            // prior Start.
            string group = ResourceFolder + "/" + VegetationStageGroup.Key(resolved, 0);
            if (GroupsByNeed && PackAssets.Has(group)) Prefetch.Start(group, typeof(VegetationStageGroup));
        }

        /// <summary>Begins a new visit: species loaded from now on count as used in it.</summary>
        public static void NewVisit()
        {
            // Only bumps the counter, leaving every stamp behind. Each species counts as idle for
            // UnloadUnused until Load asks for it again.
            Visit++;
        }

        /// <summary>Unloads the bundles of cached species that are neither in use, loading, nor asked for in this visit, and returns the keys forgotten. Only species bundles go, and only when no kept species shares them.</summary>
        public static List<string> UnloadUnused(ICollection<VegetationSpecies> inUse)
        {
            var unloaded = new List<string>();
            // In the editor, or without a pack catalog, nothing is unloaded and the empty list is
            // returned.
            if (Application.isEditor || PackAssets.Catalog == null) return unloaded;
            // Inverts the cache, because one species may sit under several alias keys and all of
            // them must be forgotten together. Null entries are skipped, so missing-bake markers
            // stay cached.
            var keysOf = new Dictionary<VegetationSpecies, List<string>>();
            foreach (var (key, species) in cache)
            {
                if (species == null) continue;
                if (!keysOf.TryGetValue(species, out var keys)) keysOf[species] = keys = new List<string>();
                keys.Add(key);
            }
            var kept = new HashSet<string>(System.StringComparer.Ordinal);
            var idle = new Dictionary<VegetationSpecies, HashSet<string>>();
            foreach (var (species, keys) in keysOf)
            {
                var bundles = BundlesOf(species, keys);
                // A species is kept if the caller draws it, if any of its keys is still loading,
                // or if it was requested in the current visit. Its bundles then also protect any
                // idle species that shares them.
                if (inUse.Contains(species) || keys.Any(Loading) || usedIn.TryGetValue(species, out int visit) && visit == Visit)
                    kept.UnionWith(bundles);
                else
                    idle[species] = bundles;
            }
            // The candidates are the idle species' bundles minus every kept bundle.
            var candidates = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var bundles in idle.Values) candidates.UnionWith(bundles);
            candidates.ExceptWith(kept);
            // Only bundles named "species-…" may go, so shared or non-species bundles are never
            // unloaded here.
            candidates.RemoveWhere(name => !name.StartsWith("species-", System.StringComparison.Ordinal));
            // PackAssets.Unloadable has the last word on which candidates can go.
            var unloadable = new HashSet<string>(PackAssets.Unloadable(candidates), System.StringComparer.Ordinal);
            foreach (var (species, bundles) in idle)
            {
                // A species is forgotten only when every one of its bundles is unloadable. One
                // with no known bundles stays cached.
                if (bundles.Count == 0 || !bundles.IsSubsetOf(unloadable)) continue;
                // Drops every per-species record, here and in the helper classes, before its keys
                // leave the cache, so a later Load starts over, including Prepare on the newly
                // loaded instance.
                ImpostorArrays.Forget(species);
                StageGroupFetch.Forget(species);
                NearLevels.Forget(species);
                attaching.Remove(species);
                wantedStages.Remove(species.key);
                usedIn.Remove(species);
                foreach (string key in keysOf[species])
                {
                    cache.Remove(key);
                    PlantSpeciesDemand.Forget(key);
                    unloaded.Add(key);
                }
            }
            // Runs once for the whole set, after all the bookkeeping.
            PackAssets.Unload(unloadable);
            Prefetch.ForgetUnloaded();
            return unloaded;
        }

        /// <summary>The bundles holding a species: its own asset under each key, its stage groups and its near levels.</summary>
        static HashSet<string> BundlesOf(VegetationSpecies species, List<string> keys)
        {
            // Collects the bundle of each key's resolved asset, of every stage group and of each
            // level's separate near file. Paths for which PackAssets names no bundle are left out.
            var bundles = new HashSet<string>(System.StringComparer.Ordinal);
            void Add(string key)
            {
                string bundle = PackAssets.BundleOf(key);
                if (bundle != null) bundles.Add(bundle);
            }
            foreach (string key in keys) Add(ResourceFolder + "/" + (VegetationLibrary.Load()?.Resolve(key) ?? key));
            // Every group counts, whether attached or not, so the species also claims groups it
            // never loaded.
            for (int group = 0; group < VegetationStageGroup.Groups.Length; group++)
                Add(ResourceFolder + "/" + VegetationStageGroup.Key(species.key, group));
            foreach (var variant in species.variants)
                foreach (var stage in variant.stages)
                    foreach (var lod in stage.lods)
                        if (!string.IsNullOrEmpty(lod?.nearKey)) Add(ResourceFolder + "/" + lod.nearKey);
            return bundles;
        }

        /// <summary>A species for a preview: the planted species when all its stages are here, else its preview bake, else null.</summary>
        public static VegetationSpecies LoadForPreview(string speciesId)
        {
            // The full planted species is tried first. While downloading, it is tried only if the
            // pack already lists its asset, so Load is not attempted for an asset that is absent.
            string plant = PlantKey(speciesId);
            if (!PackAssets.Downloads || PackAssets.Has(ResourceFolder + "/" + (VegetationLibrary.Load()?.Resolve(plant) ?? plant)))
            {
                var full = Load(plant);
                // A split species with groups still missing does not qualify here.
                if (full is { AllStagesPresent: true }) return full;
            }
            // Next comes the preview bake, which Load caches under its own "preview-" key.
            var preview = Load(PreviewKey(speciesId));
            if (preview != null) return preview;
            // Last resort: the planted species again, this time even when the pack did not list
            // it. It is still accepted only with every stage present.
            var fallback = Load(plant);
            return fallback is { AllStagesPresent: true } ? fallback : null;
        }

        /// <summary>
        /// Builds the cache keys. Each is resolved through VegetationLibrary before it becomes a
        /// path. For example, PairKey("a", "b") gives "model-a+b".
        /// </summary>
        public static string PreviewKey(string speciesId) => "preview-" + speciesId;
        public static string PlantKey(string speciesId) => "plant-" + speciesId;
        public static string ModelKey(string modelId) => "model-" + modelId;
        public static string PairKey(string nearId, string farId) => "model-" + nearId + "+" + farId;

        /// <summary>The loaded planted species, by species id.</summary>
        public static List<(string, VegetationSpecies)> LoadedPlants()
        {
            // PlantKey("") yields the bare "plant-" prefix. The ids are what follows it, and null
            // markers are left out.
            string prefix = PlantKey("");
            return cache
                .Where(entry => entry.Value != null && entry.Key.StartsWith(prefix, System.StringComparison.Ordinal))
                .Select(entry => (entry.Key.Substring(prefix.Length), entry.Value))
                .ToList();
        }

        /// <summary>Loads near levels whose files have arrived since their species loaded, and returns how many were taken.</summary>
        public static int TakeArrivedNearLevels()
        {
            // With near levels loaded by need, nothing is taken here, so this returns 0.
            if (NearByNeed) return 0;
            int taken = 0;
            foreach (var species in cache.Values)
            {
                if (species == null) continue;
                foreach (var variant in species.variants)
                    foreach (var stage in variant.stages)
                    {
                        // Only the first level is checked. It is the one that may live in its own
                        // file under nearKey.
                        var lod = stage.lods.Count > 0 ? stage.lods[0] : null;
                        // Skips levels that are already loaded, that sit in the species mesh, or
                        // whose file has not arrived yet.
                        if (lod == null || lod.mesh != null || string.IsNullOrEmpty(lod.nearKey) || !PackAssets.Has(ResourceFolder + "/" + lod.nearKey)) continue;
                        LoadNearLevel(stage);
                        // A failed load leaves mesh null and is not counted. LoadNearLevel has
                        // already warned.
                        if (lod.mesh == null) continue;
                        taken++;
                        // Same order as ReleaseMeshCopies: skinning rest data and bark samples are
                        // read before the CPU copy goes.
                        if (FallSkinning.Skins(species)) FallSkinning.Prepare(lod);
                        if (!Application.isEditor && !KeepMeshCopies)
                        {
                            BarkSamples(lod);
                            // UploadMeshData with markNoLongerReadable frees the CPU copy. The
                            // isReadable test skips a mesh already released.
                            if (lod.mesh.isReadable) lod.mesh.UploadMeshData(markNoLongerReadable: true);
                        }
                    }
            }
            return taken;
        }

        /// <summary>Releases the CPU copies of the levels' meshes once they are on the GPU. The editor keeps them.</summary>
        static void ReleaseMeshCopies(VegetationSpecies species)
        {
            // Unity's implicit bool test returns early for a null or destroyed species.
            if (!species) return;
            foreach (var variant in species.variants)
                foreach (var stage in variant.stages) ReleaseMeshCopies(species, stage);
        }

        /// <summary>
        /// Per-stage release, also called by AttachGroups for each stage a group fills.
        /// </summary>
        static void ReleaseMeshCopies(VegetationSpecies species, Stage stage)
        {
            void Release(Lod lod)
            {
                // Null levels, levels without a mesh and already non-readable meshes are skipped.
                if (lod?.mesh && lod.mesh.isReadable) lod.mesh.UploadMeshData(markNoLongerReadable: true);
            }
            // Per-vertex rest data before the first copy goes. A level without them keeps its meshes.
            if (FallSkinning.Skins(species))
            {
                foreach (var lod in stage.lods) FallSkinning.Prepare(lod);
                FallSkinning.Prepare(stage.shadowLod);
            }
            // The editor and -keepMeshCopies keep the CPU copies, but only after the skinning data
            // has been prepared above.
            if (Application.isEditor || KeepMeshCopies) return;
            // Sample the bark before the first mesh copy goes.
            if (stage.lods.Count > 0) BarkSamples(stage.lods[0]);
            foreach (var lod in stage.lods) Release(lod);
            Release(stage.shadowLod);
            // Textures go last, through the same editor and launch-argument gate.
            ReleaseTextureCopies(stage);
        }

        /// <summary>Bark, canopy and impostor textures as GPU-only copies: their CPU pixel blocks go. Non-readable textures are skipped, along with materials whose impostor arrays were released.</summary>
        static void ReleaseTextureCopies(Stage stage)
        {
            // Texture2D and Texture2DArray properties are applied with makeNoLongerReadable, which
            // uploads them and drops their CPU pixels. Other texture types and textures already
            // non-readable are left alone. A texture shared by several materials is released only
            // once, because the second visit finds it non-readable.
            void Release(Material material)
            {
                if (!material || ImpostorArrays.Released(material)) return;
                foreach (int name in material.GetTexturePropertyNameIDs())
                    if (material.GetTexture(name) is Texture2D tile && tile.isReadable) tile.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                    else if (material.GetTexture(name) is Texture2DArray array && array.isReadable) array.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            }
            foreach (var material in stage.materials) Release(material);
            Release(stage.mergedMaterial);
            Release(stage.impostor?.material);
        }

        public bool Split => split;
        /// <summary>
        /// The highest stage that can draw. A split species gives -1 until group 0 attaches, then
        /// the last stage that groupsPresent covers. An unsplit species gives StageCount - 1.
        /// </summary>
        public int DrawableStage => split
            ? (groupsPresent < 0 ? -1 : VegetationStageGroup.LastStage(groupsPresent, StageCount))
            : StageCount - 1;
        /// <summary>Every stage group attached (or the species never splits): all stages draw.</summary>
        public bool AllStagesPresent => !split || groupsPresent == VegetationStageGroup.Groups.Length - 1;

        /// <summary>Test hook: pretend only groups 0..<paramref name="group"/> shipped for a test-built species.</summary>
        public void SplitForTest(int group)
        {
            // Marks the species prepared, so a later Prepare does not recompute split, and bumps
            // StageRevision as a real attach would.
            prepared = split = true;
            groupsPresent = group;
            StageRevision++;
        }

        /// <summary>Bumped when any species gains a stage group.</summary>
        public static int StageRevision { get; private set; }

        /// <summary>Prepares a freshly loaded species once: decides whether its stages come in groups and attaches them, or swaps in and loads its near levels and releases the CPU copies.</summary>
        static void Prepare(VegetationSpecies species)
        {
            // Null, destroyed or already prepared species return at once, and prepared is set
            // before any work.
            if (!species || species.prepared) return;
            species.prepared = true;
            // Stage splitting: a growing species with more stages than the last group covers, whose stages carry no levels of their own.
            species.split = species.growthStages && species.variants.Count > 0
                && species.variants[0].stages.Count > VegetationStageGroup.Groups[VegetationStageGroup.Groups.Length - 1].Item2
                && species.variants.All(v => v.stages.All(s => s.lods.Count == 0));
            // Splitting needs all three conditions: growth stages, more stages in variant 0 than
            // the last group's end stage (Item2), and no stage holding levels yet, since the
            // groups bring every level.
            if (species.split)
            {
                // A split species returns here. Its near levels load, and its copies are released,
                // stage by stage in AttachGroups.
                AttachGroups(species);
                Debug.Log($"Vegetation: {species.key} comes in stage groups; stages 0–{species.DrawableStage} are on this device.");
                return;
            }
            // The photoreal near level first, then the near level files that are loaded up front.
            if (RealNearOn)
                foreach (var variant in species.variants)
                    foreach (var stage in variant.stages) UseRealNear(stage, species.key);
            // The real near swap runs first because it puts into lods[0] a level with its own
            // nearKey, which LoadNearLevel then loads like any other near file.
            if (!NearByNeed)
                foreach (var variant in species.variants)
                    foreach (var stage in variant.stages) LoadNearLevel(stage);
            // The release comes last, so the skinning and bark reads see loaded, still readable
            // near meshes.
            ReleaseMeshCopies(species);
        }

        /// <summary>Loads the near levels of a stage that live in their own mesh file (Lod.nearKey). A missing file is warned about once, and the stage draws from LOD1 up.</summary>
        static void LoadNearLevel(Stage stage)
        {
            // Each level with a nearKey and no mesh is loaded synchronously through Prefetch.Load.
            foreach (var lod in stage.lods)
            {
                // Levels already loaded are skipped, so repeated calls only pick up what is still
                // missing.
                if (lod == null || lod.mesh || string.IsNullOrEmpty(lod.nearKey)) continue;
                string key = Vegetation.VegetationSpecies.ResourceFolder + "/" + lod.nearKey;
                // A pack build without the file: nothing to load.
                if (PackAssets.Downloads && !PackAssets.Has(key)) continue;
                lod.mesh = Prefetch.Load<Mesh>(key);
                // Shares missingBakes with ReportMissing, so the near key also shows in
                // MissingBakes and is warned about only once.
                if (!lod.mesh) lock (missingBakes) if (missingBakes.Add(lod.nearKey)) Debug.LogWarning("Vegetation: the near level " + lod.nearKey + " is missing, so that stage draws from LOD1 up. Run unity/tools/gb.sh setup in this build root.");
            }
        }

        /// <summary>Attaches the stage groups that have arrived for every cached split species still missing some.</summary>
        public static void AttachAvailableGroups()
        {
            // Only split species still missing groups are visited. Each resumes from its next
            // group.
            foreach (var species in cache.Values)
                if (species != null && species.split && !species.AllStagesPresent) AttachGroups(species);
        }

        /// <summary>Stage groups attach only as far as the wanted stages reach: -stageGroups all|need, by default below the full memory tier.</summary>
        public static bool GroupsByNeed
        {
            // Read once. "all" loads every group and "need" loads by need, compared without regard
            // to case. Any other value, or none, loads by need unless the memory tier is Full. For
            // example, "-stageGroups NEED" gives true.
            get
            {
                if (groupsByNeed != null) return groupsByNeed.Value;
                bool value;
                switch (LaunchArguments.Value("-stageGroups")?.ToLowerInvariant())
                {
                    case "all": value = false; break;
                    case "need": value = true; break;
                    default: value = MemoryTier.Current != MemoryTier.Tier.Full; break;
                }
                groupsByNeed = value;
                return value;
            }
        }
        /// <summary>
        /// Null until the first read.
        /// </summary>
        static bool? groupsByNeed;

        /// <summary>The highest stage asked for, per resolved resource key.</summary>
        static readonly Dictionary<string, int> wantedStages = new Dictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>Records that a stage of the species is wanted, and attaches the groups it needs if the species is loaded.</summary>
        public static void WantStage(string key, int stage)
        {
            // Null or empty keys are ignored.
            if (string.IsNullOrEmpty(key)) return;
            string resolved = VegetationLibrary.Load()?.Resolve(key) ?? key;
            // Clamped to run from 0 to the last group's end stage. For example, -3 becomes 0.
            stage = Mathf.Clamp(stage, 0, VegetationStageGroup.Groups[VegetationStageGroup.Groups.Length - 1].Item2);
            // Skip the no-op: a stage at or below one already wanted.
            if (wantedStages.TryGetValue(resolved, out int previous) && previous >= stage) return;
            // Stored under the resolved key. WantedGroup later looks it up under the species' own
            // key.
            wantedStages[resolved] = stage;
            // Checks the cache under both the given and the resolved key, since Load caches by the
            // given key. A cached null counts as found, and the next test skips it.
            bool loaded = cache.TryGetValue(key, out var mounted) || cache.TryGetValue(resolved, out mounted);
            if (loaded && !(mounted is null) && mounted.split && !mounted.AllStagesPresent) AttachGroups(mounted);
        }

        /// <summary>The last group to attach: the wanted stage's group when groups load by need, else the last group.</summary>
        int WantedGroup => GroupsByNeed
            ? VegetationStageGroup.GroupOf(wantedStages.TryGetValue(key, out int stage) ? stage : 0)
            : VegetationStageGroup.Groups.Length - 1;

        /// <summary>Retries the species whose wanted groups were still loading.</summary>
        public static void AttachWantedGroups()
        {
            // Iterates a copy, because AttachGroups removes species from attaching while it runs.
            if (attaching.Count == 0) return;
            foreach (var species in attaching.ToArray()) AttachGroups(species);
        }

        /// <summary>True while a species waits for wanted stage groups to finish loading.</summary>
        public static bool GroupsLoading
        {
            // Reading has a side effect: every waiting species is retried first, so true means
            // some group is still being fetched.
            get
            {
                AttachWantedGroups();
                return attaching.Count > 0;
            }
        }
        /// <summary>
        /// Split species that AttachGroups parked while a wanted group's fetch was unfinished. An
        /// entry leaves when AttachGroups runs to its end or when UnloadUnused forgets the species.
        /// </summary>
        static readonly HashSet<VegetationSpecies> attaching = new HashSet<VegetationSpecies>();

        /// <summary>-nearTrace logs each group attach.</summary>
        static readonly bool Trace = LaunchArguments.Has("-nearTrace");
        /// <summary>-holdStageGroups keeps every group above the first out of AttachGroups.</summary>
        static readonly bool HoldGroups = LaunchArguments.Has("-holdStageGroups");

        /// <summary>Append the species' group bundles in order, stopping at the first that is absent or still loading, and route their stages into the species' stages.</summary>
        static void AttachGroups(VegetationSpecies species)
        {
            // Attaches group after group, starting after the last one present, so groupsPresent
            // only grows.
            int wanted = species.WantedGroup;
            // Example: with groupsPresent 0 and a wanted group of 2, groups 1 and 2 are tried in
            // that order, so a later group never attaches before an earlier one.
            for (int group = species.groupsPresent + 1; group <= wanted; group++)
            {
                string key = ResourceFolder + "/" + VegetationStageGroup.Key(species.key, group);
                // A group the pack does not list ends the run. Nothing past it attaches.
                if (!PackAssets.Has(key)) break;
                // -holdStageGroups stops the run before group 1.
                if (HoldGroups && group > 0) break;
                // By need, the group is fetched asynchronously. While unfinished, the species
                // waits in attaching and the call returns; AttachWantedGroups retries it.
                if (GroupsByNeed)
                {
                    Prefetch.Start(key, typeof(VegetationStageGroup));
                    if (!Prefetch.Finished(key))
                    {
                        attaching.Add(species);
                        return;
                    }
                }
                // All up front, the group loads synchronously here. By need, this runs only once
                // the fetch has finished.
                var content = Prefetch.Load<VegetationStageGroup>(key);
                if (!content)
                {
                    // A load failure warns and stops. groupsPresent is unchanged, so the message
                    // names the stage that still draws.
                    Debug.LogWarning($"Vegetation: {species.key}: the stage group {VegetationStageGroup.Groups[group].Item1} did not load, so its plants stay at stage {species.DrawableStage}.");
                    break;
                }
                foreach (var e in content.entries)
                {
                    // Entries that point past the species' variants or stages are ignored.
                    if (e.variant >= species.variants.Count || e.stage >= species.variants[e.variant].stages.Count) continue;
                    var stage = species.variants[e.variant].stages[e.stage];
                    // The group replaces the stage's levels, materials and impostor outright. Then
                    // the stage gets its near levels (unless they load by need) and its copies
                    // released, as Prepare does for an unsplit species.
                    stage.lods = e.lods;
                    stage.shadowLod = e.shadowLod;
                    stage.materials = e.materials;
                    stage.mergedMaterial = e.mergedMaterial;
                    stage.impostor = e.impostor;
                    if (!NearByNeed) LoadNearLevel(stage);
                    ReleaseMeshCopies(species, stage);
                }
                // Recorded per group, and StageRevision is bumped each time, so anything watching
                // it sees every new group.
                species.groupsPresent = group;
                StageRevision++;
                if (GroupsByNeed && Trace) Debug.Log($"Vegetation: {species.key} stage group {VegetationStageGroup.Groups[group].Item1} attached at frame {Time.frameCount}; stages 0–{species.DrawableStage} draw.");
            }
            // Reached once the wanted groups are attached, or after a missing, held or failed
            // group. In either case the species stops waiting.
            attaching.Remove(species);
        }

        /// <summary>The bark samples read back from a mesh, keyed by the mesh and the start of its first index range, so the read-back runs once.</summary>
        static readonly Dictionary<(Mesh, int), Vector3[]> barkSamples = new Dictionary<(Mesh, int), Vector3[]>();
        /// <summary>LOD0's bark samples, read back from its mesh while it is readable. Null when nothing is readable.</summary>
        static Vector3[] BarkSamples(Lod lod)
        {
            // Needs a mesh and at least one index range. Otherwise it returns null.
            if (lod?.mesh == null || lod.indexCount == null || lod.indexCount.Length == 0) return null;
            // Keyed by the mesh and the first range's start, so levels that share a mesh but start
            // at different indices get separate entries.
            var key = (lod.mesh, lod.indexStart[0]);
            if (barkSamples.TryGetValue(key, out var cached)) return cached;
            // A non-readable mesh is not cached, so a later read can succeed.
            if (!lod.mesh.isReadable) return null;
            // A readable mesh is read once and the result is kept.
            return barkSamples[key] = ReadBarkSamples(lod);
        }

        /// <summary>Reads the vertices of LOD0's first index range below 6 m, thinned to at most MaxBarkSamples.</summary>
        public static Vector3[] ReadBarkSamples(Lod lod)
        {
            var samples = new List<Vector3>();
            // The read-only mesh data is released by the using block, and the TempJob vertex array
            // is disposed before that block ends.
            using (var data = Mesh.AcquireReadOnlyMeshData(lod.mesh))
            {
                var mesh = data[0];
                var vertices = new Unity.Collections.NativeArray<Vector3>(mesh.vertexCount, Unity.Collections.Allocator.TempJob);
                mesh.GetVertices(vertices);
                int index = lod.indexStart[0], count = lod.indexCount[0], baseVertex = lod.baseVertex[0];
                // Thins large ranges before reading. A count of 20000 gives a stride of 2, so
                // every second index is read; counts up to 16383 read every index.
                int stride = Mathf.Max(1, count / 8192);
                // Only the index buffer in the mesh's own format is fetched. The other stays
                // default and is never read.
                var shortIndices = mesh.indexFormat == IndexFormat.UInt16 ? mesh.GetIndexData<ushort>() : default;
                var intIndices = mesh.indexFormat == IndexFormat.UInt32 ? mesh.GetIndexData<int>() : default;
                for (int i = index; i < index + count; i += stride)
                {
                    // baseVertex shifts the index into the vertex array. Results outside it are
                    // skipped.
                    int vertex = (mesh.indexFormat == IndexFormat.UInt32 ? intIndices[i] : shortIndices[i]) + baseVertex;
                    if (vertex < 0 || vertex >= vertices.Length) continue;
                    var p = vertices[vertex];
                    // Keeps points below 6 in mesh coordinates, before any fit into a stage frame.
                    if (p.y < BarkSampleTop) samples.Add(p);
                }
                vertices.Dispose();
            }
            // Thins evenly. With 3000 samples, entry i takes sample i*3000/1024, so i=1 takes
            // sample 2. The long cast keeps the product from overflowing.
            if (samples.Count > MaxBarkSamples)
            {
                var thinned = new List<Vector3>(MaxBarkSamples);
                for (int i = 0; i < MaxBarkSamples; i++) thinned.Add(samples[(int)((long)i * samples.Count / MaxBarkSamples)]);
                samples = thinned;
            }
            return samples.ToArray();
        }
        const int MaxBarkSamples = 1024;
        const float BarkSampleTop = 6f;

        /// <summary>The horizontal reach of a stage's bark from its stem, up to the height <paramref name="top"/>: the 90th percentile, in stage units. Zero where no bark lies in that range, null where nothing is readable.</summary>
        public float? StemReach(int variant, int stage, float top)
        {
            // An out-of-range variant or stage gives null, as does a stage without levels.
            if (variant < 0 || variant >= variants.Count || stage < 0 || stage >= variants[variant].stages.Count) return null;
            var model = variants[variant].stages[stage];
            if (model.lods.Count == 0) return null;
            // Baked samples come first, so this works when LOD0 lives in its own file and is not
            // loaded. Otherwise LOD0 is read back, and that fails once it is no longer readable.
            var samples = model.barkSamples is { Length: > 0 } stored ? stored : BarkSamples(model.lods[0]);
            if (samples == null) return null;
            var reaches = new List<float>();
            // The stem foot and the fitted points share the stage frame.
            var origin = model.Stem;
            foreach (var point in samples)
            {
                var position = model.FitPosition(point);
                // Points within 0.02 of the base are skipped, as well as those above top.
                if (position.y < 0.02f || position.y > top) continue;
                reaches.Add(new Vector2(position.x - origin.x, position.z - origin.z).magnitude);
            }
            if (reaches.Count == 0) return 0f;
            reaches.Sort();
            // Example: 20 reaches give index min(19, 18) = 18, the 19th smallest.
            return reaches[Mathf.Min(reaches.Count - 1, (int)(reaches.Count * 0.9f))];
        }

        /// <summary>
        /// A tie in stage units. X and Z are the ring centre, Height is the window it was found at,
        /// Radius is the ring's outer reach, and Kind is "trunk", "limb" or "band".
        /// </summary>
        public readonly struct RibbonTie
        {
            public readonly float Height, X, Z, Radius;
            public readonly string Kind;
            public readonly float OutX, OutZ; // horizontal direction away from the crown; zero for trunk and band ties
            public RibbonTie(float height, float x, float z, float radius, string kind, float outX = 0, float outZ = 0)
            { Height = height; X = x; Z = z; Radius = radius; Kind = kind; OutX = outX; OutZ = outZ; }
        }

        /// <summary>Where a ribbon ties round a stage's stem, in world space: the tie found near 45 % of the height (clamped to 0.15–1.3 m), or a thin ring on the axis where none is found.</summary>
        public void RibbonMount(Matrix4x4 matrix, int variant, int stage, out Vector3 centre, out Vector3 up, out float radius, out float height, out string kind, out Vector3 outward)
        {
            // Column 1 of the matrix is the scaled up axis, so its length is the vertical scale.
            // It is floored so the later divisions never divide by zero.
            Vector3 tilt = matrix.GetColumn(1);
            float scale = Mathf.Max(0.0001f, tilt.magnitude);
            // Out-of-range indices fall back to a stage height of 1.
            float stageHeight = variant >= 0 && variant < variants.Count && stage >= 0 && stage < variants[variant].stages.Count
                ? variants[variant].stages[stage].height : 1f;
            height = stageHeight * scale;
            // The target height is 45 % of the world height, clamped to 0.15–1.3 m and turned back
            // into stage units. For example, stage height 2 at scale 1 gives 0.9. At scale 4 the
            // world height is 8, which clamps to 1.3, or 0.325 stage units.
            float hostLateral = Mathf.Clamp(height * 0.45f, 0.15f, 1.3f) / scale;
            var tie = RibbonTieAt(variant, stage, hostLateral);
            float x = tie?.X ?? 0, z = tie?.Z ?? 0;
            radius = tie?.Radius ?? 0;
            // A found tie replaces the target with its own window height.
            if (tie != null) hostLateral = tie.Value.Height;
            kind = tie?.Kind ?? "none";
            outward = tie is { } t ? matrix.MultiplyVector(new Vector3(t.OutX, 0, t.OutZ)).normalized : Vector3.zero;
            // Without a tie, or with a zero radius, the radius falls back to 2 % of the stage
            // height, clamped to 0.008–0.25. Stage height 10 gives 0.2.
            if (radius <= 0f) radius = Mathf.Clamp(0.02f * stageHeight, 0.008f, 0.25f);
            // The centre (x, height, z) in stage units is carried into world space by the full
            // matrix.
            centre = matrix.MultiplyPoint3x4(new Vector3(x, hostLateral, z));
            up = tilt / scale;
            // The radius is scaled by the length of column 0, the x-axis scale.
            radius *= ((Vector3)matrix.GetColumn(0)).magnitude;
        }

        /// <summary>
        /// Per-instance cache for RibbonTieAt. It is not serialized and is created on first use.
        /// </summary>
        [System.NonSerialized]
        Dictionary<(int variant, int stage, int q), RibbonTie?> ribbonTies;

        /// <summary>The ribbon tie of a stage near the height <paramref name="tie"/>, in stage units, cached per centimetre.</summary>
        public RibbonTie? RibbonTieAt(int variant, int stage, float tie)
        {
            if (variant < 0 || variant >= variants.Count || stage < 0 || stage >= variants[variant].stages.Count) return null;
            // The height is rounded to centimetres, so 0.904 and 0.896 both map to 90 and share
            // one result.
            var key = (variant, stage, Mathf.RoundToInt(tie * 100));
            ribbonTies ??= new Dictionary<(int, int, int), RibbonTie?>();
            if (ribbonTies.TryGetValue(key, out var cached)) return cached;
            var m = variants[variant].stages[stage];
            // These early nulls (no levels, nothing readable) are not cached, so a later call
            // retries. A null returned by FindRibbonTie is cached.
            if (m.lods.Count == 0) return null;
            var raw = m.barkSamples is { Length: > 0 } stored ? stored : BarkSamples(m.lods[0]);
            if (raw == null) return null;
            var pts = new Vector3[raw.Length];
            // Samples are fitted into the stage frame before the search, so tie positions come out
            // in stage units.
            for (int i = 0; i < raw.Length; i++) pts[i] = m.FitPosition(raw[i]);
            return ribbonTies[key] = FindRibbonTie(pts, tie, m.height);
        }

        /// <summary>Searches down from <paramref name="tie"/> for a round trunk ring, then for the clearest limb ring, and falls back to a band round all the bark at that height. Null where no bark is there.</summary>
        public static RibbonTie? FindRibbonTie(IReadOnlyList<Vector3> points, float tie, float stageHeight)
        {
            var slice = new List<Vector2>();
            // The window half-height is 1.5 % of the stage height, clamped to 0.02–0.06. Height 10
            // gives 0.06, and height 1 gives 0.02.
            float half = Mathf.Clamp(0.015f * stageHeight, 0.02f, 0.06f);
            // Search floor: a third of the target height, but never below one full window. A tie
            // of 0.9 with a half-height of 0.06 gives a cap of 0.3, so windows sit at 0.9, 0.84
            // and on down to about 0.3.
            float cap = Mathf.Max(half * 2, tie / 3);
            bool limbBelow = false;
            // Phase one walks down looking for a round trunk ring.
            for (float at = tie; at >= cap; at -= half)
            {
                FillSlice(points, at, half, slice);
                if (RoundStem(slice, out var middle, out _))
                {
                    var result = new RibbonTie(at, middle.x, middle.y, Outer(slice, middle), "trunk");
                    // If no crowded non-round window came before it, the first round window wins
                    // at once.
                    if (!limbBelow) return result;
                    // Bark above that is not round: follow the trunk down until it is clear of that stretch.
                    float limbCap = at - 2 * half - result.Radius;
                    // Walks on down, keeping the lowest round ring, and stops once at or below
                    // limbCap: two windows plus the ring radius below the first round hit. For
                    // example, a hit at 0.6 with half 0.06 and radius 0.1 gives a limbCap of 0.38.
                    // Non-round windows on the way are skipped.
                    for (float below = at - half; below >= cap; below -= half)
                    {
                        FillSlice(points, below, half, slice);
                        if (!RoundStem(slice, out var parent, out _)) continue;
                        result = new RibbonTie(below, parent.x, parent.y, Outer(slice, parent), "trunk");
                        if (below <= limbCap + 0.0001f) break;
                    }
                    return result;
                }
                // A window with at least 6 points that is not round marks non-round bark above any
                // trunk ring found lower down.
                if (slice.Count >= 6) limbBelow = true;
            }
            // Phase two: limbs, again from the target height downwards.
            RibbonTie? clearest = null;
            float clearFactor = -1;
            // The first limb clear enough wins; otherwise the clearest one.
            for (float at = tie; at >= cap; at -= half)
            {
                var branch = ClearBranch(points, at, half, slice, out float clear);
                if (branch == null) continue;
                // A clear factor of at least 1.35 is taken at once, so the highest such limb wins.
                if (clear >= 1.35f) return branch;
                if (clear > clearFactor) { clearest = branch; clearFactor = clear; }
            }
            if (clearest != null) return clearest;
            // Phase three: a band fitted over a window twice as tall at the target height.
            FillSlice(points, tie, half * 2, slice);
            // No bark at all there gives null.
            if (slice.Count == 0) return null;
            Ring(slice, out var centre, out float radius);
            return new RibbonTie(tie, centre.x, centre.y, radius, "band");
        }

        /// <summary>A horizontal window of the bark, as 2-D points.</summary>
        static void FillSlice(IReadOnlyList<Vector3> points, float at, float half, List<Vector2> slice)
        {
            // The bounds are inclusive, so the window is 2*half tall. y is dropped, and x, z
            // become the 2-D point.
            slice.Clear();
            foreach (var point in points)
                if (point.y >= at - half && point.y <= at + half) slice.Add(new Vector2(point.x, point.z));
        }

        /// <summary>The limb ring of the window at <paramref name="at"/>, and how clear it stands: the nearest other bark point over the ring's outer radius. Null where no ring is found.</summary>
        static RibbonTie? ClearBranch(IReadOnlyList<Vector3> points, float at, float half, List<Vector2> slice, out float clear)
        {
            clear = 0;
            FillSlice(points, at, half, slice);
            // Sparse windows, under 12 points, are refilled at double the half-height.
            if (slice.Count < 12) FillSlice(points, at, half * 2, slice);
            // An empty slice, or one without a usable part, yields null.
            var ring = slice.Count == 0 ? null : ThickestStem(slice);
            if (ring == null) return null;
            Ring(ring, out var middle, out _);
            float outer = Outer(ring, middle);
            // A ring with zero outer reach would make the clear factor divide by zero, so it is
            // dropped.
            if (outer <= 0f) return null;
            var inRing = new HashSet<Vector2>(ring);
            float nearest = float.PositiveInfinity;
            // Finds the nearest point not in the ring, matched by coordinate value. If every point
            // is in the ring, nearest stays infinite, so clear is infinite and passes the 1.35
            // test.
            foreach (var t in slice) if (!inRing.Contains(t)) nearest = Mathf.Min(nearest, (t - middle).magnitude);
            clear = nearest / outer;
            // The whole slice's mean stands for the crown. The outward direction runs from it to
            // the ring centre, and it is zero when the two coincide.
            Ring(slice, out var crown, out _);
            var crownward = (middle - crown).normalized;
            return new RibbonTie(at, middle.x, middle.y, outer, "limb", crownward.x, crownward.y);
        }

        /// <summary>
        /// A ring is round when it has at least 6 points, its 10th-percentile reach is at least
        /// 0.55 of its 90th, and its points surround the centre with no angular gap over 120°.
        /// Points only on half a circle leave a 180° gap and fail.
        /// </summary>
        static bool RoundStem(List<Vector2> slice, out Vector2 middle, out float radius)
        {
            radius = 0;
            middle = default;
            if (slice.Count < MinStemSamples) return false;
            float robust = Ring(slice, out middle, out radius);
            if (radius <= 0f || robust < 0.55f * radius) return false;
            var arc = new List<float>(slice.Count);
            foreach (var p in slice) arc.Add(Mathf.Atan2(p.y - middle.y, p.x - middle.x));
            arc.Sort();
            // Largest angular gap, the wrap included.
            float widest = arc[0] + 2 * Mathf.PI - arc[arc.Count - 1];
            // The first value above covers the wrap from the last angle back round to the first.
            for (int i = 1; i < arc.Count; i++) widest = Mathf.Max(widest, arc[i] - arc[i - 1]);
            return widest <= Mathf.Deg2Rad * 120f;
        }

        /// <summary>The slice's thickest round ring, found by two-means bisection to depth 4, parts of fewer than 6 points dropped. Without one, the roundest part other than the whole slice, or null.</summary>
        static List<Vector2> ThickestStem(List<Vector2> slice)
        {
            // best is the round part with the largest radius. roundest is the fallback with the
            // highest ratio of 10th- to 90th-percentile reach.
            List<Vector2> best = null, roundest = null;
            float bestRadius = 0f, bestShape = 0f;
            void Try(List<Vector2> part, int depth)
            {
                if (part.Count < MinStemSamples) return;
                // A round part is not split further.
                if (RoundStem(part, out _, out float radius))
                {
                    if (radius > bestRadius) { best = part; bestRadius = radius; }
                    return;
                }
                float robust = Ring(part, out _, out float outer);
                if (outer > 0f && robust / outer > bestShape) { roundest = part; bestShape = robust / outer; }
                // The depth limit of 4 caps the search at 16 leaf parts, and parts under 12 points
                // are not split.
                if (depth >= 4 || part.Count < 12) return;
                var (a, b) = TwoMeans(part);
                Try(a, depth + 1);
                Try(b, depth + 1);
            }
            Try(slice, 0);
            // Compared by reference: the whole slice is never returned as the fallback.
            return best ?? (roundest != slice ? roundest : null);
        }

        /// <summary>Two-means bisection: seeds at the point farthest from the mean and the point farthest from that, then up to six assignment rounds.</summary>
        static (List<Vector2> a, List<Vector2> b) TwoMeans(List<Vector2> points)
        {
            Vector2 Farthest(Vector2 from)
            {
                var at = from;
                float limit = -1f;
                // The comparison is strict, so on ties the first farthest point wins.
                foreach (var p in points) if ((p - from).sqrMagnitude > limit) { limit = (p - from).sqrMagnitude; at = p; }
                return at;
            }
            Vector2 Mean(List<Vector2> list)
            {
                var s = Vector2.zero;
                foreach (var p in list) s += p;
                return s / list.Count;
            }
            // The seeds are the point farthest from the mean, then the point farthest from that
            // one.
            var span = Vector2.zero;
            foreach (var p in points) span += p;
            span /= points.Count;
            var a = Farthest(span);
            var b = Farthest(a);
            var lowerA = new List<Vector2>();
            var lowerB = new List<Vector2>();
            // Up to six rounds. Each assigns every point to the nearer centre, then moves each
            // centre to its part's mean.
            for (int round = 0; round < 6; round++)
            {
                lowerA = new List<Vector2>();
                lowerB = new List<Vector2>();
                // Equal distances go to A.
                foreach (var p in points) ((p - a).sqrMagnitude <= (p - b).sqrMagnitude ? lowerA : lowerB).Add(p);
                // Stops when one part is empty, which also keeps Mean from dividing by zero. The
                // lists returned are then that round's, one of them empty, and ThickestStem
                // ignores it as too small.
                if (lowerA.Count == 0 || lowerB.Count == 0) break;
                a = Mean(lowerA);
                b = Mean(lowerB);
            }
            return (lowerA, lowerB);
        }

        /// <summary>The 98th-percentile reach of the points from <paramref name="middle"/>.</summary>
        static float Outer(List<Vector2> points, Vector2 middle)
        {
            // Example: 50 reaches give index min(49, 49) = 49, the largest. 100 reaches give index
            // 98.
            if (points.Count == 0) return 0f;
            var reaches = new List<float>(points.Count);
            foreach (var p in points) reaches.Add((p - middle).magnitude);
            reaches.Sort();
            return reaches[Mathf.Min(reaches.Count - 1, (int)(reaches.Count * 0.98f))];
        }

        /// <summary>The ring of the points: the centre is their mean, the radius the 90th-percentile reach; returns the 10th-percentile reach.</summary>
        static float Ring(List<Vector2> points, out Vector2 middle, out float radius)
        {
            middle = Vector2.zero;
            foreach (var p in points) middle += p;
            // The count is floored at 1, so an empty list gives a zero centre rather than a
            // division by zero.
            middle /= Mathf.Max(1, points.Count);
            var reaches = new List<float>(points.Count);
            foreach (var p in points) reaches.Add((p - middle).magnitude);
            reaches.Sort();
            // Example: with 10 points the radius is index 9 (the largest reach) and the returned
            // value is index 1. An empty list gives 0 for both.
            radius = reaches.Count == 0 ? 0f : reaches[Mathf.Min(reaches.Count - 1, (int)(reaches.Count * 0.9f))];
            return reaches.Count == 0 ? 0f : reaches[(int)(reaches.Count * 0.1f)];
        }

        /// <summary>The photoreal tier draws the real near level, unless -photorealLeaves off.</summary>
        public static bool RealNearOn
        {
            // Read once. It needs the photoreal tier and a -photorealLeaves value other than
            // "off", compared without regard to case. A missing argument counts as on.
            get
            {
                if (realNearOn != null) return realNearOn.Value;
                bool value = QualityTier.Photoreal && LaunchArguments.Value("-photorealLeaves")?.ToLowerInvariant() != "off";
                realNearOn = value;
                return value;
            }
        }
        /// <summary>
        /// Null until the first read.
        /// </summary>
        static bool? realNearOn;
        /// <summary>Below this much system memory (MB) the photoreal tier loads near levels by need.</summary>
        public const int RealNearAllMB = 60000;
        /// <summary>Near levels load only when needed (ChooseNearByNeed with -nearLevels, the memory tier and the photoreal tier).</summary>
        public static bool NearByNeed
        {
            // Read once, from the launch argument, the memory tier, RealNearOn and the system
            // memory size.
            get
            {
                if (nearByNeed != null) return nearByNeed.Value;
                bool value = ChooseNearByNeed(LaunchArguments.Value("-nearLevels"), MemoryTier.Current, RealNearOn, SystemInfo.systemMemorySize);
                nearByNeed = value;
                return value;
            }
        }
        /// <summary>
        /// Null until the first read.
        /// </summary>
        static bool? nearByNeed;

        /// <summary>Pure policy: the argument wins; otherwise below the full memory tier by need, and on the full tier only for photoreal with less than RealNearAllMB.</summary>
        public static bool ChooseNearByNeed(string argument, MemoryTier.Tier tier, bool realNear, int systemMemoryMB)
        {
            // Example: with no argument, the Full tier, photoreal on and 32000 MB, the answer is
            // true; with 64000 MB it is false. Any tier other than Full gives true.
            switch (argument?.ToLowerInvariant())
            {
                case "all": return false;
                case "need": return true;
                default:
                    if (tier != MemoryTier.Tier.Full) return true;
                    return realNear && systemMemoryMB < RealNearAllMB;
            }
        }

        /// <summary>-simulateMissingRealNear treats every real near level as absent.</summary>
        static bool SimulateMissingRealNear => LaunchArguments.Has("-simulateMissingRealNear");

        /// <summary>Swap LOD0 of a stage for its real near level when that file is there; otherwise keep LOD0 (ApplyRealNear).</summary>
        static void UseRealNear(Stage stage, string speciesKey)
        {
            var real = stage.realNear;
            // Needs a real near level with its own key, and at least two levels with lods[0] in
            // its own file. Otherwise nothing changes.
            if (real == null || string.IsNullOrEmpty(real.nearKey) || stage.lods.Count < 2 || string.IsNullOrEmpty(stage.lods[0]?.nearKey))
                return;
            string key = ResourceFolder + "/" + real.nearKey;
            // The editor always counts the file as present. With a catalog the pack listing
            // decides, and without one a test load does.
            bool has = !SimulateMissingRealNear && (Application.isEditor || (PackAssets.Catalog != null ? PackAssets.Has(key) : Prefetch.Load<Mesh>(key) != null));
            // Pending means downloads are on and the pack holds the key, so the file may still
            // arrive.
            bool pendingBundle = !SimulateMissingRealNear && PackAssets.Downloads && PackAssets.Holds(key);
            ApplyRealNear(stage, speciesKey, has, pendingBundle);
        }

        /// <summary>
        /// The swap decision, with presence and pending state passed in, so tests can drive it. It
        /// returns true only when lods[0] was replaced.
        /// </summary>
        public static bool ApplyRealNear(Stage stage, string speciesKey, bool has, bool pendingBundle)
        {
            var real = stage?.realNear;
            if (real == null || string.IsNullOrEmpty(real.nearKey) || stage.lods.Count < 2 || string.IsNullOrEmpty(stage.lods[0]?.nearKey))
                return false;
            if (!has)
            { // once per species, unless the bundle is still on its way
                // While the bundle is pending, nothing is reported or recorded, so a later call
                // can still report it.
                if (!pendingBundle && missingRealNear.Add(speciesKey))
                    FailureNotice.Report("realNear." + speciesKey, "Photoreal near level missing for " + speciesKey + "; drawing LOD0 instead.", "missing " + real.nearKey + "; build desktop species packs with realNear (PackBuild.Plan, realNear).");
                return false;
            }
            // lods[0] becomes the realNear object itself, and its nearKey then drives
            // LoadNearLevel like any other near level.
            stage.lods[0] = real;
            return true;
        }
        /// <summary>Test hook: forget which species already warned (one warning per run in production).</summary>
        public static void ResetMissingRealNearForTest() { missingRealNear.Clear(); }
        /// <summary>
        /// Species already reported for a missing real near level. It is cleared only by the test
        /// hook.
        /// </summary>
        static readonly HashSet<string> missingRealNear = new HashSet<string>();

        /// <summary>
        /// One detail level: a mesh (empty until a separate near file loads) and, per submesh,
        /// parallel arrays of index start, index count and base vertex. The bark reads use entry 0
        /// of each array.
        /// </summary>
        [System.Serializable]
        public sealed class Lod
        {
            public Mesh mesh;
            [Tooltip("Index range and base vertex of each submesh at this detail level.")]
            public int[] indexStart;
            [Tooltip("Index range and base vertex of each submesh at this detail level.")]
            public int[] indexCount;
            [Tooltip("Index range and base vertex of each submesh at this detail level.")]
            public int[] baseVertex;
            public int triangles;
            [Tooltip("The near level (LOD0) of a planted species is in its own mesh asset, Vegetation/<nearKey>, which the species asset does not reference (docs/design/VEGETATION-NEAR-LEVEL.md). Then mesh is empty until it loads, and the index ranges are the near mesh's own. Empty for a level in the species' mesh.")]
            public string nearKey;
            [Tooltip("How far this level's surface lies from LOD0's, in object meters before the copy's scale (VegetationBake LevelErrors: the larger of the two one-sided distances that 99 % of each surface's area keeps to the other). 0 for LOD0, and for bakes before November 2, 2026. -plantLevels error picks levels by it (PlantLevels).")]
            public float error;
        }

        /// <summary>
        /// The impostor drawn at the last detail level: its material, its baked-view sphere and the
        /// frame settings.
        /// </summary>
        [System.Serializable]
        public sealed class Impostor
        {
            public Material material;
            [Tooltip("Object-space center and radius of the baked views.")]
            public Vector3 center;
            public float radius;
            [Tooltip("Pixels per baked view. The renderer turns a stage into its impostor where the view is as sharp on screen as a mature tree's 128-pixel view at its switch (VegetationRenderer.ImpostorSwitchScale). 0 (bakes before October 23, 2026): the species' switch.")]
            public int framePixels;
            public int frames = 8;
        }

        /// <summary>
        /// One growth stage's drawing and placement data. For a split species, the levels,
        /// materials, shadow level, merged material and impostor stay empty until AttachGroups
        /// copies them in from a group.
        /// </summary>
        [System.Serializable]
        public sealed class Stage
        {
            public List<Lod> lods = new List<Lod>();
            [Tooltip("Material of each submesh, shared by all detail levels.")]
            public Material[] materials = System.Array.Empty<Material>();
            [Tooltip("A coarser mesh that only casts shadows. Without a mesh, shadows use lods[shadowMeshLod].")]
            public Lod shadowLod;
            [Tooltip("The photoreal tier's near level (Editor/TreeGen/TreeBuilderPhotoreal.cs): LOD0 with formed real leaves on its outer sprays, in its own asset (nearKey plant-ID@vNsM-real-near). The photoreal tier draws it in place of LOD0 (UseRealNear). Null: every tier draws LOD0.")]
            public Lod realNear;
            [Tooltip("One material for all submeshes (bark and leaves in one draw), or null. Used when a level's submeshes are contiguous.")]
            public Material mergedMaterial;
            [Tooltip("Height of the LOD0 mesh in object meters (bounds, as PlantVisual measures it).")]
            public float height;
            public float crownRadius;
            public Vector3 crownCenter;
            public Bounds bounds;
            [Tooltip("Most horizontal wind displacement in object meters (TreeStage.windAllowance). 0 uses 4 % of the height.")]
            public float windAllowance;
            [Tooltip("Radius of the bounding sphere around the bounds center (object meters).")]
            public float sphereRadius;
            public Impostor impostor;
            [Tooltip("Where small birds perch (object meters): the tops of outer limbs in the upper crown, spread out (Wildlife.cs). Empty for older bakes.")]
            public Vector3[] perches = System.Array.Empty<Vector3>();
            [Tooltip("Flower points where butterflies settle (object meters). Empty when the stage has no flowers.")]
            public Vector3[] blooms = System.Array.Empty<Vector3>();
            [Tooltip("Bark vertices of LOD0 less than 6 m above the base (mesh coordinates, before the fit), at most 1,024, baked when LOD0 is in its own asset (Lod.nearKey): StemReach reads them, so it does not need LOD0 loaded. Empty: StemReach reads LOD0.")]
            public Vector3[] barkSamples = System.Array.Empty<Vector3>();
            [Tooltip("The drawn wood's outer surface as a map of height and bearing (BarkShell; Editor/BarkShellBake.cs). What sits on bark reads it: an orchid's attachment point.")]
            public BarkShell barkShell;
            [Tooltip("The drawn bark triangles round the stem (BarkMesh; Editor/BarkShellBake.cs). What sits on bark asks it before the shell.")]
            public BarkMesh barkMesh;
            [Tooltip("The lods' meshes belong to another species asset (the planted species baked from the same generator tree) and draw fitted into this stage's frame: position × lodFitScale.xyz + lodFitOffset, branch length (UV2.w) × lodFitScale.w. Bounds, heights, perches, the shadow level and the impostor are already in this frame. Off: the meshes draw as they are.")]
            public bool lodFitted;
            public Vector3 lodFitOffset;
            /// <summary>
            /// A scale of one everywhere, with the default zero offset, makes a fit change nothing.
            /// The w component scales branch length only.
            /// </summary>
            public Vector4 lodFitScale = Vector4.one;

            /// <summary>The stem top is used only above this share of the height, and at least StemTopMin meters up.</summary>
            public const float StemTopShare = 0.15f;
            /// <summary>
            /// Example: a stage of height 10 needs a shell top of at least max(1, 1.5) = 1.5.
            /// </summary>
            public const float StemTopMin = 1f;
            /// <summary>Most lean of the stem from its base to its top, in degrees.</summary>
            public const float StemTopMaxLean = 40f;

            /// <summary>The stem's foot in this stage's frame.</summary>
            public Vector3 Stem => lodFitted ? new Vector3(lodFitOffset.x, 0f, lodFitOffset.z) : Vector3.zero;

            /// <summary>A mesh position in this stage's frame.</summary>
            public Vector3 FitPosition(Vector3 position)
            {
                // Unfitted stages use mesh positions as they are.
                if (!lodFitted) return position;
                return Vector3.Scale(position, lodFitScale) + lodFitOffset;
            }

            /// <summary>The top of the bark shell's stem, or null where the shell is unusable, too low or the stem leans too far.</summary>
            public Vector3? StemTop
            {
                get
                {
                    // Needs a bark shell that reports itself usable.
                    if (barkShell is null || !barkShell.Usable) return null;
                    float top = barkShell.Top;
                    if (top < Mathf.Max(StemTopMin, StemTopShare * height)) return null;
                    Vector2 middle = barkShell.MiddleAt(top);
                    // Lean is the horizontal distance between the shell's middle at the top and at
                    // 0, set against the top height. An offset of 1 at a top of 2 gives about
                    // 26.6°, which is within the 40° limit.
                    if (Mathf.Atan2((middle - barkShell.MiddleAt(0f)).magnitude, top) * Mathf.Rad2Deg > StemTopMaxLean) return null;
                    return new Vector3(middle.x, top, middle.y);
                }
            }
        }

        [System.Serializable]
        public sealed class Variant
        {
            /// <summary>
            /// Stage lists in the same order across variants, since StageCount and the stage groups
            /// address stages by index.
            /// </summary>
            public List<Stage> stages = new List<Stage>();
        }
    }
}
