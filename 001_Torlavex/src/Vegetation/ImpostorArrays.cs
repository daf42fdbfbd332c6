/*
 * Packs the colour, normal and mask impostor atlases of every variant of a species stage into
 * three Texture2DArrays, then builds one material that samples them so all variants draw together.
 * For caches one result per species and stage, null included. Build succeeds only when every
 * variant has an impostor material whose three atlases match in size, format and mip count. After
 * packing, the per-variant atlases are unloaded except in the editor or with -keepImpostorAtlases,
 * and Released reports which materials lost them. Forget destroys the arrays and material and
 * clears the released marks, so a species can be built again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

using Torlavex;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// One Texture2DArray per impostor atlas kind (colour, normal, mask) shared by every
    /// variant of a species and stage, and one material that draws them with _IMP_ARRAY.
    ///
    /// The arrays are copied level by level on the GPU with CopyTexture. Where the graphics
    /// device cannot copy between texture types, or the variants' atlases differ, the
    /// stage keeps its per-variant 2D atlases and materials.
    /// </summary>
    public static class ImpostorArrays
    {
        /// <summary>
        /// One entry per species and stage. A null value is stored too, so a stage that cannot
        /// share is not rebuilt on every call until Forget removes it.
        /// </summary>
        static readonly Dictionary<(VegetationSpecies species, int stage), Material> cache = new Dictionary<(VegetationSpecies, int), Material>();
        static readonly int ColorId = Shader.PropertyToID("_ImpColor");
        static readonly int NormalId = Shader.PropertyToID("_ImpNormal");
        static readonly int ColorArrayId = Shader.PropertyToID("_ImpColorArray");
        static readonly int NormalArrayId = Shader.PropertyToID("_ImpNormalArray");
        static readonly int MaskId = Shader.PropertyToID("_ImpMask");
        static readonly int MaskArrayId = Shader.PropertyToID("_ImpMaskArray");
        static readonly int ColorTexelId = Shader.PropertyToID("_ImpColor_TexelSize");
        /// <summary>
        /// Per-variant materials whose atlases have been unloaded. Because it is a set, a material
        /// used by two variants is unloaded once.
        /// </summary>
        static readonly HashSet<Material> released = new HashSet<Material>();
        /// <summary>
        /// The three arrays owned by each shared material, kept so Forget can destroy them along
        /// with it.
        /// </summary>
        static readonly Dictionary<Material, Texture[]> arraysOf = new Dictionary<Material, Texture[]>();

        // Keeps the per-variant atlases loaded after they have been packed.
        static readonly bool KeepAtlases = LaunchArguments.Has("-keepImpostorAtlases");

        /// <summary>
        /// The shared instanced material for a stage, or null where there is nothing to share:
        /// one variant, a variant without an impostor, or atlases that will not copy.
        /// </summary>
        public static Material For(VegetationSpecies species, int stage)
        {
            if (species == null) return null;
            if (cache.TryGetValue((species, stage), out var material)) return material;
            // Stores Build's result under the key, null or not, before returning it.
            return cache[(species, stage)] = Build(species, stage);
        }

        static Material Build(VegetationSpecies species, int stage)
        {
            // A single variant has nothing to share, and without CopyTexture support between
            // texture types the arrays could not be filled on the GPU.
            if (species.variants.Count < 2 || (SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) == 0) return null;

            var materials = new List<Material>();
            foreach (var variant in species.variants)
            {
                // If any variant lacks this stage or an impostor material, the whole stage falls
                // back to per-variant materials.
                if (stage >= variant.stages.Count || variant.stages[stage].impostor?.material == null) return null;
                materials.Add(variant.stages[stage].impostor.material);
            }

            int skip = SkipFor(species, stage);
            var color = Array(materials, ColorId, $"{species.key} s{stage} impostor colors", skip);
            // Each array is tried only once the one before it succeeded, so on failure at most
            // colour and normal exist and need destroying.
            var normal = color != null ? Array(materials, NormalId, $"{species.key} s{stage} impostor normals", skip) : null;
            var mask = normal != null ? Array(materials, MaskId, $"{species.key} s{stage} impostor masks", skip) : null;
            if (color == null || normal == null || mask == null)
            {
                if (color != null) Object.Destroy(color);
                if (normal != null) Object.Destroy(normal);
                Debug.LogWarning($"Vegetation: {species.key} stage {stage}: impostor atlases differ between variants, so each variant draws its impostors separately.");
                return null;
            }

            // Copies the first variant's material so its shader and settings carry over. The 2D
            // slots are cleared afterwards so it holds no reference to the atlases about to be
            // unloaded.
            var shared = new Material(materials[0]) { name = $"{species.key} s{stage} impostor (all variants)" };
            shared.SetTexture(ColorArrayId, color);
            shared.SetTexture(NormalArrayId, normal);
            shared.SetTexture(MaskArrayId, mask);
            shared.SetTexture(ColorId, null);
            shared.SetTexture(NormalId, null);
            shared.SetTexture(MaskId, null);
            // Texel size comes from the array, so it reflects skipped mips: a 2048 atlas with one
            // mip skipped gives 1/1024 and 1024.
            shared.SetVector(ColorTexelId, new Vector4(1f / color.width, 1f / color.height, color.width, color.height));
            shared.EnableKeyword("_IMP_ARRAY");
            arraysOf[shared] = new Texture[] { color, normal, mask };
            // Released only after the copies are issued, since CopyTexture reads the source
            // atlases.
            ReleaseSources(materials, 0);
            return shared;
        }

        /// <summary>
        /// How many top mips of each impostor atlas the arrays leave out: -impostorTopMips,
        /// clamped to 0 to 2, else one on the lowest memory tier and none elsewhere.
        /// </summary>
        public static int TopMipsSkipped
        {
            get
            {
                // Worked out once and cached. A parsable flag is clamped, so 5 becomes 2 and -1
                // becomes 0. A missing or unparsable flag gives 1 where MemoryTier.Current is its
                // default value, and 0 otherwise.
                topMips ??= int.TryParse(LaunchArguments.Value("-impostorTopMips"), out var skipped) ? Mathf.Clamp(skipped, 0, 2) : MemoryTier.Current == default ? 1 : 0;
                return topMips.Value;
            }
        }
        static int? topMips;

        /// <summary>
        /// The height, in metres, below which a stage keeps every mip in its arrays:
        /// -impostorKeepBelow, ten by default.
        /// </summary>
        public static float KeepBelowMeters
        {
            // Parsed with the invariant culture, so "7.5" reads the same under any locale.
            // Negatives become 0, and then no stage is below the limit.
            get => keepBelow ?? (keepBelow = float.TryParse(LaunchArguments.Value("-impostorKeepBelow"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var m) ? Mathf.Max(0f, m) : 10f).Value;
        }
        static float? keepBelow;

        /// <summary>Mips to skip for a stage; the first variant's height at that stage speaks for the species.</summary>
        static int SkipFor(VegetationSpecies species, int stage)
        {
            if (TopMipsSkipped == 0) return 0;
            var stages = species.variants[0].stages;
            // Only the first variant's height counts. For example, with one mip skipped, a stage 8
            // m tall keeps every mip and a 14 m stage drops one. A stage the first variant lacks
            // also skips.
            return stage < stages.Count && stages[stage].height < KeepBelowMeters ? 0 : TopMipsSkipped;
        }

        /// <summary>Destroys the shared materials and arrays built for a species and forgets which of its atlases were released.</summary>
        public static void Forget(VegetationSpecies species)
        {
            // The keys are copied into a list first, because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (var key in new List<(VegetationSpecies, int)>(cache.Keys.Where(k => k.Item1 == species)))
            {
                var material = cache[key];
                cache.Remove(key);
                // Cached nulls from stages that could not share have nothing to destroy.
                if (material == null) continue;
                if (arraysOf.Remove(material, out var arrays))
                    foreach (var array in arrays) if (array != null) Object.Destroy(array);
                Object.Destroy(material);
            }
            foreach (var variant in species.variants)
                foreach (var stage in variant.stages)
                    if (stage.impostor?.material != null) released.Remove(stage.impostor.material);
        }

        /// <summary>
        /// Whether a per-variant material's atlases have been unloaded after packing.
        /// </summary>
        public static bool Released(Material material)
            => material != null && released.Contains(material);

        /// <summary>
        /// Unloads the per-variant atlases once the arrays hold their pixels. Not in the
        /// editor, whose materials are the ones an author edits, nor with -keepImpostorAtlases.
        /// </summary>
        static void ReleaseSources(List<Material> materials, int from)
        {
            if (Application.isEditor || KeepAtlases) return;
            for (int v = from; v < materials.Count; v++)
            {
                var material = materials[v];
                // Add returns false for a material already released, so its textures are never
                // unloaded twice.
                if (!released.Add(material)) continue;
                foreach (int property in new[] { ColorId, NormalId, MaskId })
                    if (material.GetTexture(property) is Texture2D texture) Resources.UnloadAsset(texture);
            }
        }

        /// <summary>
        /// A read-only Texture2DArray packed from one atlas of every variant: each level GPU
        /// copied, with the top skipLevels mips left out. Null where the atlases do not share
        /// a size, format or level count.
        /// </summary>
        static Texture2DArray Array(List<Material> materials, int property, string name, int skipLevels)
        {
            var first = materials[0].GetTexture(property) as Texture2D;
            if (first == null) return null;
            foreach (var material in materials)
            {
                // Every variant must match the first in width, height, graphics format and mip
                // count, so each level can be copied whole into one slice.
                if (material.GetTexture(property) is not Texture2D t || t.width != first.width || t.height != first.height || t.graphicsFormat != first.graphicsFormat || t.mipmapCount != first.mipmapCount)
                    return null;
            }
            // At least one level is always kept. With 12 mips and skipLevels 2, skip is 2 and
            // levels is 10; with a single mip, skip is 0.
            int skip = Mathf.Clamp(skipLevels, 0, first.mipmapCount - 1);
            int levels = first.mipmapCount - skip;
            // Sized to the first kept level and never below 1 pixel, e.g. 2048 >> 2 = 512.
            var array = new Texture2DArray(Mathf.Max(1, first.width >> skip), Mathf.Max(1, first.height >> skip), materials.Count, first.graphicsFormat, levels > 1 ? TextureCreationFlags.MipChain : TextureCreationFlags.None, levels)
            {
                name = name,
                filterMode = first.filterMode,
                wrapMode = first.wrapMode,
                anisoLevel = first.anisoLevel,
            };
            // Uploads the empty array and drops its CPU copy; its contents come only from the GPU
            // copies below.
            array.Apply(false, true);

            for (int v = 0; v < materials.Count; v++)
            {
                var src = (Texture2D)materials[v].GetTexture(property);
                for (int level = 0; level < levels; level++)
                    Graphics.CopyTexture(src, 0, level + skip, array, v, level);
            }
            return array;
        }
    }
}
