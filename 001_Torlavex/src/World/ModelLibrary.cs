/*
 * The game's model asset: one resource (TorlavexModelLibrary) that the editor's import fills with
 * every model the site draws from glTF exports: species prefabs by key, the goat, cows and cel
 * goat with their clips and rigs, kiawe variants, animal, flower, decoration, wall and vehicle
 * models, and a few shared materials. Lookups go by id; a missing id gives null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    public sealed class ModelLibrary : ScriptableObject
    {
        public const string ResourcePath = "TorlavexModelLibrary";

        /// <summary>A rigged animal: its prefab, per-renderer meshes, textures and clips, and
        /// its rig metadata as JSON.</summary>
        [Serializable]
        public struct AnimalModel
        {
            public string id;
            public GameObject prefab;
            /// <summary>Names of the renderers that levels, textures and material dress, in order.</summary>
            public string[] rendererNames;
            public Mesh[] levels;
            public Material material;
            public Texture2D texture;
            public Texture2D[] textures;
            public AnimationClip[] clips;
            /// <summary>Path under the prefab of the transform the clips animate; empty for the root.</summary>
            public string clipRoot;
            public string rig;
        }

        /// <summary>A flower model, one per version of a decor flower.</summary>
        [Serializable]
        public struct FlowerModel
        {
            public string id;
            public GameObject prefab;
            public Mesh[] levels;
            /// <summary>Sway arms by renderer name, and how far the sway reaches (in a pot, potReach).</summary>
            public List<FlowerSwayArm> arms;
            public float reach, potReach;
            /// <summary>The scanned petal palette; null for painted petals.</summary>
            public Material scanPalette;
            /// <summary>Each bloom mesh's mount card.</summary>
            public List<FlowerCard> cards;
        }

        [Serializable]
        public struct FlowerCard
        {
            public Mesh mesh;
            public Material card;
        }

        /// <summary>A decoration: its levels of detail, material and optional moss shells.</summary>
        [Serializable]
        public struct DecorationModel
        {
            public string id;
            public GameObject prefab;
            public Mesh[] levels;
            public Material material;
            public Mesh mossShells;
            public Material mossMaterial;
            /// <summary>Bark shells baked about points of the decoration where flowers mount.</summary>
            public List<Vegetation.MountShell> mounts;

            /// <summary>The mount shell about a point of the decoration's own frame facing outward:
            /// a stored bake that fits, else one baked from its finest level (and kept where the
            /// decoration keeps bakes); none where no usable shell can be had.</summary>
            public Vegetation.MountShell MountAt(Vector3 at, Vector3 outward)
            {
                if (mounts != null)
                    foreach (var mount in mounts)
                        if (mount != null && mount.Usable && mount.Fits(at, outward)) return mount;
                if (levels == null || levels.Length == 0 || levels[0] == null) return null;
                var vertices = levels[0].vertices;
                var triangles = new List<Vector3>();
                foreach (var index in levels[0].triangles) triangles.Add(vertices[index]);
                var baked = Vegetation.MountShell.Bake(triangles, at, outward);
                if (baked == null || !baked.Usable) return null;
                mounts?.Add(baked);
                return baked;
            }
        }

        /// <summary>A wall model: the meshes of its pieces and their material.</summary>
        [Serializable]
        public struct WallModel
        {
            public string id;
            public Mesh[] meshes;
            public Material material;
        }

        /// <summary>A vehicle: levels of detail with its body and glass materials.</summary>
        [Serializable]
        public struct VehicleModel
        {
            public string id;
            public Mesh[] levels;
            public Material material, glass;
        }

        /// <summary>Species keys and their prefabs, index for index.</summary>
        public string[] speciesKeys = Array.Empty<string>();
        public GameObject[] speciesPrefabs = Array.Empty<GameObject>();
        /// <summary>Species drawn with another species' look: lookKeys[i] looks like lookTargets[i].</summary>
        public string[] lookKeys = Array.Empty<string>();
        public string[] lookTargets = Array.Empty<string>();
        /// <summary>Species whose model is a single reference that grows by scale.</summary>
        public string[] staticGrowthReferences = Array.Empty<string>();
        /// <summary>Models by id, for mapped canopies and surroundings.</summary>
        public string[] modelKeys = Array.Empty<string>();
        public GameObject[] modelPrefabs = Array.Empty<GameObject>();

        public GameObject goat;
        public Material goatMaterial;
        public AnimationClip[] goatClips = Array.Empty<AnimationClip>();
        public string goatRig, goatClipRoot;
        public GameObject celGoat;
        public AnimationClip[] celGoatClips = Array.Empty<AnimationClip>();
        public Material[] celGoatMaterials = Array.Empty<Material>();
        public string celGoatClipRoot;
        public Mesh cowNear, cowFar;
        public Texture2D cowCoat;
        /// <summary>Kiawe variants for mapped kiawe canopies (close) and for the surroundings.</summary>
        public GameObject[] kiaweClose = Array.Empty<GameObject>();
        public GameObject[] kiaweContext = Array.Empty<GameObject>();
        public GameObject eucalyptusWind;
        public string eucalyptusRig;
        public Material foliageTemplate, flowerPlain, flowerDot;

        public List<AnimalModel> animals = new List<AnimalModel>();
        public List<FlowerModel> flowers = new List<FlowerModel>();
        public List<DecorationModel> decorations = new List<DecorationModel>();
        public List<WallModel> walls = new List<WallModel>();
        public List<VehicleModel> vehicles = new List<VehicleModel>();

        static ModelLibrary loaded;

        /// <summary>The library resource; throws when the build has none.</summary>
        public static ModelLibrary Load()
        {
            if (loaded == null)
                loaded = Resources.Load<ModelLibrary>(ResourcePath);
            return loaded != null ? loaded
                : throw new InvalidOperationException($"The model library ({ResourcePath}) is missing from Resources.");
        }

        /// <summary>The prefab of a species key, or null.</summary>
        public GameObject SpeciesPrefab(string species)
        {
            int i = Array.IndexOf(speciesKeys, species);
            return i >= 0 && i < speciesPrefabs.Length ? speciesPrefabs[i] : null;
        }

        /// <summary>The species whose look a species is drawn with; a species without its own entry is itself.</summary>
        public string Look(string species)
        {
            int i = Array.IndexOf(lookKeys, species);
            return i >= 0 && i < lookTargets.Length ? lookTargets[i] : species;
        }

        public bool IsStaticGrowthReference(string species) => Array.IndexOf(staticGrowthReferences, species) >= 0;

        /// <summary>A model by id, or null.</summary>
        public GameObject Model(string id)
        {
            int i = Array.IndexOf(modelKeys, id);
            return i >= 0 && i < modelPrefabs.Length ? modelPrefabs[i] : null;
        }

        /// <summary>An instance of a library prefab under parent.</summary>
        public GameObject Instantiate(GameObject prefab, Transform parent) => UnityEngine.Object.Instantiate(prefab, parent);

        /// <summary>Whether a mapped canopy is drawn with the library's kiawe variants.</summary>
        public static bool IsMappedKiawe(SiteData.MappedCanopy canopy) => canopy?.speciesId == "kiawe";

        /// <summary>The kiawe models a site draws: the close variants for its mapped kiawe, the
        /// context ones for its surrounding trees.</summary>
        public IEnumerable<GameObject> KiaweOf(SiteData site)
        {
            if (site?.mappedCanopies != null && site.mappedCanopies.Exists(IsMappedKiawe))
                foreach (var model in kiaweClose) if (model != null) yield return model;
            if (site?.surroundingTrees != null && site.surroundingTrees.Count > 0)
                foreach (var model in kiaweContext) if (model != null) yield return model;
        }

        public AnimalModel? Animal(string id) => Find(animals, id, a => a.id);
        public FlowerModel? Flower(string id) => Find(flowers, id, f => f.id);
        public DecorationModel? Decoration(string id) => Find(decorations, id, d => d.id);
        public WallModel? Wall(string id) => Find(walls, id, w => w.id);
        public VehicleModel? Vehicle(string id) => Find(vehicles, id, v => v.id);

        static T? Find<T>(List<T> list, string id, Func<T, string> idOf) where T : struct
        {
            if (list == null || id == null) return null;
            foreach (var entry in list)
                if (idOf(entry) == id) return entry;
            return null;
        }

        /// <summary>The id of one version of a flower model: the model itself, then model-2, model-3...</summary>
        public static string FlowerVersionId(string model, int version) => version <= 0 ? model : $"{model}-{version + 1}";

        /// <summary>How many versions of a flower model the library holds.</summary>
        public int FlowerVersions(string model)
        {
            int count = 0;
            while (Flower(FlowerVersionId(model, count)).HasValue) count++;
            return count;
        }

        /// <summary>Drops the CPU-side copies of a material's textures once it is set up; they stay on the GPU.</summary>
        public static void ReleaseTextureCopies(Material material)
        {
            if (material == null) return;
            foreach (int id in material.GetTexturePropertyNameIDs())
                if (material.GetTexture(id) is Texture2D texture && texture.isReadable)
                    texture.Apply(false, true);
        }

        /// <summary>Unloads the meshes no longer used by anything in the scene.</summary>
        public void ReleaseUnusedMeshes() => Resources.UnloadUnusedAssets();
    }
}
