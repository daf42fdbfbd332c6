/*
 * Dresses stump models with the bark of the living plant they belong to, plus a cut face that is a
 * copy of that bark with a tinted wood texture; it also looks up per-stage stump cut data and
 * works out how far a tree sinks on a slope. Bind records a model, plant and wood colour in Bound
 * and applies them straight away. Refresh applies every binding again once
 * VegetationSpecies.StageRevision moves on. Cut faces are cached per bark and wood colour, so
 * stumps that share both also share one face material. Later walks the plants lazily, binding
 * stump models as it goes and yielding one material and mesh pair per distinct shader variant and
 * vertex layout. StumpSurfaces loads its resource asset on first use and keeps it in a static, and
 * TreeFooting is plain arithmetic over a ground height callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Live;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Materials for cut stumps: each stage draws the living plant's own bark and a
    /// cut face made from that bark with the wood texture tinted to the stump's wood colour.
    /// </summary>
    public static class StumpMaterials
    {
        private const string WoodResource = "Fallen/StumpWood";

        // Normal map for the cut face, so light catches the ring step.
        private const string WoodNormalResource = "Fallen/StumpWoodNormal";

        // Brightness applied to the wood tint on the cut face.
        private const float WoodGain = 4f;
        /// <summary>
        /// Loaded by FaceOf the first time a face is built; if the resource is absent this stays
        /// null and the load is tried again on the next call.
        /// </summary>
        private static Texture2D woodMap;
        private static Texture2D woodNormal;

        /// <summary>Cut-face materials, one per bark and wood tint.</summary>
        static readonly System.Collections.Generic.Dictionary<(Material bark, Color wood), Material> Faces = new();

        /// <summary>Each stump model with the plant and wood colour it is bound to.</summary>
        static readonly Dictionary<VegetationSpecies, (VegetationSpecies Plant, Color Wood)> Bound = new();
        /// <summary>
        /// The StageRevision that Refresh last applied; it starts at -1, so the first Refresh runs
        /// unless StageRevision is itself -1.
        /// </summary>
        static int revision = -1;

        /// <summary>
        /// Binds a stump model to the plant whose bark it wears and the wood colour of
        /// its cut face, and applies the binding at once.
        /// </summary>
        public static void Bind(VegetationSpecies model, VegetationSpecies plant, Color wood)
        {
            // A null model or plant is dropped without being stored, so it never reaches Refresh.
            if (model == null || plant == null) return;
            // Binding the same model again replaces its plant and wood colour; bindings are never
            // removed.
            Bound[model] = (plant, wood);
            Apply(model, plant, wood);
        }

        /// <summary>Applies every binding again when the species stages changed since the
        /// last refresh; true when any stage's materials were replaced.</summary>
        public static bool Refresh()
        {
            // Bind does not touch revision, so a binding applied through Bind is applied again on
            // the next revision change like all the others.
            if (revision == VegetationSpecies.StageRevision) return false;
            revision = VegetationSpecies.StageRevision;
            bool changed = false;
            foreach (var (model, pair) in Bound)
            {
                // The non-short-circuit |= means every binding is applied, even after an earlier
                // one has already reported a change.
                if (model != null) changed |= Apply(model, pair.Plant, pair.Wood);
            }
            return changed;
        }

        /// <summary>
        /// True where any stage's materials needed replacing.
        /// </summary>
        static bool Apply(VegetationSpecies model, VegetationSpecies plant, Color wood)
        {
            // Each stage gets two materials: the bark first, then its cut face. A stage whose
            // first material is already that bark is left unchanged, cut face included, so calling
            // this again with the same bark does nothing.
            bool changed = false;
            for (int v = 0; v < model.variants.Count; v++)
            {
                for (int s = 0; s < model.variants[v].stages.Count; s++)
                {
                    var bark = BarkOf(plant, v, s);
                    var stage = model.variants[v].stages[s];
                    if (stage.materials == null || stage.materials.Length == 0 ||
                        stage.materials[0] != bark)
                    {
                        // When BarkOf finds no bark, FaceOf returns null too and the stage gets
                        // two null slots.
                        stage.materials = new[] { bark, FaceOf(bark, wood) };
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// The plant stage's own bark, searching the same stage, then the nearest stage
        /// below, then the nearest stage above.
        /// </summary>
        static Material BarkOf(VegetationSpecies plant, int variant, int stage)
        {
            if (plant.variants.Count == 0) return null;
            // A variant index past the plant's variants is clamped to the last one. For example,
            // stump variant 3 on a plant with two variants reads variant 1.
            var stages = plant.variants[Mathf.Min(variant, plant.variants.Count - 1)].stages;
            // The search widens one step at a time, trying the stage below before the stage above
            // at each distance. With 4 stages and stage 2 it tries 2, 1, 3, 0, then gives up. It
            // only reaches down as far as stage minus (count - 1). A stage with no non-null first
            // material is skipped, and an empty stage list returns null.
            for (int d = 0; d < stages.Count; d++)
            {
                if (stage - d >= 0 && stage - d < stages.Count)
                {
                    var materials = stages[stage - d].materials;
                    if (materials != null && materials.Length > 0 && materials[0] != null)
                    {
                        return materials[0];
                    }
                }
                if (stage + d < stages.Count)
                {
                    var materials = stages[stage + d].materials;
                    if (materials != null && materials.Length > 0 && materials[0] != null)
                    {
                        return materials[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The material and mesh pairs the plants' stump models will draw, one per shader
        /// variant and vertex layout, so they can be prepared before first use. Binds each
        /// stump model whose bark brings a new shader variant.
        /// </summary>
        public static IEnumerable<(Material material, Mesh mesh)> Later(
            IEnumerable<(string id, VegetationSpecies plant)> plants)
        {
            // barks holds the shader variant keys already covered by a bound stump model; draws
            // holds variant-plus-layout keys already yielded.
            var barks = new HashSet<string>();
            var draws = new HashSet<string>();
            // This is an iterator, so no model is loaded or bound until the caller enumerates it,
            // and binding happens in step with the enumeration.
            foreach (var (id, plant) in plants)
            {
                if (plant == null) continue;
                var stumpKey = PlantVisual.StumpKey(id);
                if (StumpSurfaces.Bare(stumpKey)) continue;
                var fresh = new List<string>();
                for (int v = 0; v < plant.variants.Count; v++)
                {
                    for (int s = 0; s < plant.variants[v].stages.Count; s++)
                    {
                        var bark = BarkOf(plant, v, s);
                        if (bark != null && bark.shader != null && !barks.Contains(VariantKey(bark)))
                        {
                            fresh.Add(VariantKey(bark));
                        }
                    }
                }
                // A plant whose barks only bring variants already covered is skipped completely,
                // and its stump model is never loaded or bound here.
                if (fresh.Count == 0) continue;
                var model = VegetationSpecies.Load(stumpKey);
                if (model == null) continue;
                // Variants are only marked as covered once the stump model has loaded, so a
                // missing model leaves them open for a later plant.
                barks.UnionWith(fresh);
                // The wood colour is the first item of FallenLogPose.Wood's result for this plant
                // id.
                Bind(model, plant, FallenLogPose.Wood(id, null).Item1);
                foreach (var variant in model.variants)
                {
                    foreach (var stage in variant.stages)
                    {
                        foreach (var lod in stage.lods)
                        {
                            if (lod?.mesh == null) continue;
                            // The layout reads, for example,
                            // "Position:Float32x3@0,Normal:Float32x3@0", so two meshes with the
                            // same material but different vertex formats each yield a pair.
                            var layout = string.Join(",", lod.mesh.GetVertexAttributes().Select(
                                a => $"{a.attribute}:{a.format}x{a.dimension}@{a.stream}"));
                            foreach (var material in stage.materials)
                            {
                                if (material == null || material.shader == null) continue;
                                if (!draws.Add(VariantKey(material) + "|" + layout)) continue;
                                yield return (material, lod.mesh);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>The shader and its enabled keywords, sorted, as one key.</summary>
        private static string VariantKey(Material material)
        {
            // Keywords are sorted ordinally, so the same keyword set in any order gives the same
            // key. The instance id separates shaders only within one run.
            return $"{material.shader.GetInstanceID()}|" +
                string.Join(" ", material.shaderKeywords.OrderBy(k => k, StringComparer.Ordinal));
        }
        static Material FaceOf(Material bark, Color wood)
        {
            // One face per bark and wood colour, so plants sharing a bark keep their own wood.
            if (bark == null) return null;
            // A cached face that now compares equal to null is rebuilt. Colors are compared
            // exactly, so wood colours that differ slightly get separate faces.
            if (Faces.TryGetValue((bark, wood), out var existing) && existing != null)
            {
                return existing;
            }
            if (woodMap == null) woodMap = Resources.Load<Texture2D>(WoodResource);
            if (woodNormal == null) woodNormal = Resources.Load<Texture2D>(WoodNormalResource);
            // Copying the bark keeps its shader and keywords, and every property not set below.
            var material = new Material(bark) { name = bark.name + " (cut face)" };
            material.SetTexture("_BaseMap", woodMap);
            // Resetting scale and offset keeps the bark's tiling from carrying over to the wood
            // texture.
            material.SetTextureScale("_BaseMap", Vector2.one);
            material.SetTextureOffset("_BaseMap", Vector2.zero);
            // WoodGain brightens the tint. For example, wood (0.1, 0.08, 0.05) becomes a base
            // colour of (0.4, 0.32, 0.2, 1), and the wood's own alpha is dropped.
            material.SetColor("_BaseColor",
                new Color(wood.r * WoodGain, wood.g * WoodGain, wood.b * WoodGain, 1f));
            material.SetTexture("_BumpMap", woodNormal);
            material.SetFloat("_NormalRGB", 1f);
            return Faces[(bark, wood)] = material;
        }
    }

    /// <summary>
    /// Cut data for stump models, loaded from a resource asset: one entry per form,
    /// variant and stage, and the list of forms that cut bare.
    /// </summary>
    public sealed class StumpSurfaces : ScriptableObject
    {
        public const string ResourcePath = "StumpSurfaces";
        public const int Bearings = 8;
        /// <summary>
        /// Loaded once and kept for the rest of the run. If the resource is missing it stays null,
        /// and each call tries again.
        /// </summary>
        static StumpSurfaces loaded;

        public static readonly float[] Heights = { 0.98f, 0.66f, 0.33f, 0.04f };

        public List<Entry> entries = new List<Entry>();
        public List<string> bare = new List<string>();

        /// <summary>
        /// Built on the first Get from entries; when keys repeat, the last entry wins.
        /// </summary>
        Dictionary<(string, int, int), Entry> byKey;

        /// <summary>The stump key for a plant key: "stump-" followed by everything after
        /// the first dash.</summary>
        public static string KeyOf(string plantKey) => "stump-" + plantKey.Substring(plantKey.IndexOf('-') + 1);

        /// <summary>True when the surfaces asset lists the key as cutting bare, so callers
        /// can skip looking up a stump form.</summary>
        public static bool Bare(string key)
        {
            // With no asset, no key counts as bare.
            if (loaded == null) loaded = Resources.Load<StumpSurfaces>(ResourcePath);
            return loaded != null && loaded.bare.Contains(key);
        }

        /// <summary>The entry for one form, variant and stage, or null when the surfaces
        /// asset is missing or has no entry for it.</summary>
        public static Entry Get(string key, int variant, int stage)
        {
            if (loaded == null) loaded = Resources.Load<StumpSurfaces>(ResourcePath);
            if (loaded == null) return null;
            if (loaded.byKey == null)
            {
                loaded.byKey = new Dictionary<(string, int, int), Entry>();
                foreach (var entry in loaded.entries)
                {
                    loaded.byKey[(entry.key, entry.variant, entry.stage)] = entry;
                }
            }
            return loaded.byKey.TryGetValue((key, variant, stage), out var found) ? found : null;
        }

        [Serializable]
        public sealed class Entry
        {
            public string key;
            public int variant;
            public int stage;
            /// <summary>Cut height in model space.</summary>
            public float cut;
            /// <summary>Cut centre in local x/z.</summary>
            public float seatX;
            public float seatZ;
            public float seatRadius;
            public float[] table;
            public float[] rim;
        }
    }

    /// <summary>
    /// How far a standing tree sinks into sloping ground so its trunk foot meets it.
    /// </summary>
    public static class TreeFooting
    {
        // Radius of the ring of ground samples around the trunk.
        public const float SampleRadius = 1f;

        // Slope the rooting absorbs before the tree sinks at all.
        public const float RootDive = 0.1f;
        public const float ReachPerHeight = 0.15f;
        public const float StandLift = 0.02f;
        public const float MaxSink = 0.6f;


        /// <summary>The largest fall from the ground at the centre to eight points on a
        /// ring SampleRadius away, per metre of radius.</summary>
        public static float DownhillSlope(Func<float, float, float> groundY, float x, float z)
        {
            float centre = groundY(x, z);
            float low = centre;
            // The centre and its eight-way ring, SampleRadius away.
            for (int k = 0; k < 8; k++)
            {
                float angle = k * Mathf.PI / 4f;
                low = Mathf.Min(low, groundY(x + Mathf.Cos(angle) * SampleRadius,
                                             z + Mathf.Sin(angle) * SampleRadius));
            }
            // The lowest point starts at the centre, so ground that only rises around it gives 0.
            // For example, centre 10 and a lowest ring point of 9.7 give 0.3 per metre.
            return Mathf.Max(0f, centre - low) / SampleRadius;
        }

        /// <summary>The sink for a tree standing on such ground: the slope beyond what the
        /// rooting absorbs, scaled by the tree's own height, capped so a steep bed cannot
        /// bury it.</summary>
        public static float Sink(float slope, float height)
        {
            // For slope 0.3 and height 12 the sink is (0.3 - 0.1) × 0.15 × 12 = 0.36. At height 30
            // it would be 0.9 and is capped at 0.6. A slope under RootDive gives a negative value,
            // which clamps to 0.
            return Mathf.Clamp((slope - RootDive) * ReachPerHeight * Mathf.Max(0f, height),
                               0f, MaxSink);
        }
    }
}
