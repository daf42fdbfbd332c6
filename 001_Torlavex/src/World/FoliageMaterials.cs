/*
 * Converts glTF-imported materials on a model into copies of a template material, carrying over by
 * property name the base texture and colour, normal map, metallic and roughness values, alpha cut
 * and culling. Results are cached in a static dictionary keyed by the source material, so each
 * source is converted once and every instance using it shares the same copy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace Torlavex.World
{
    /// <summary>
    /// Turns glTFast's PBR materials on foliage into the game's URP foliage material, in place, over
    /// the same textures — including the normal map the imported model ships.
    /// </summary>
    public static class FoliageMaterials
    {
        static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();

        /// <summary>
        /// Applies the template to every renderer under the instance. Each source material is
        /// converted once; instances share the converted materials.
        /// </summary>
        public static void Apply(GameObject instance, Material template)
        {
            // A null template leaves every renderer untouched.
            if (template == null) return;
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
            {
                // The array is edited and written back whole; null slots stay null.
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i] != null) materials[i] = Convert(materials[i], template);
                renderer.sharedMaterials = materials;
            }
        }

        public static Material Convert(Material gltf, Material template)
        {
            // A material already on the template's shader is returned unchanged, so applying twice
            // does not convert twice.
            if (gltf.shader == template.shader) return gltf;
            if (converted.TryGetValue(gltf, out var already)) return already;

            var material = new Material(template) { name = gltf.name + " (foliage)" };
            if (gltf.HasProperty("baseColorTexture")) material.SetTexture("_BaseMap", gltf.GetTexture("baseColorTexture"));
            if (gltf.HasProperty("baseColorFactor")) material.SetColor("_BaseColor", gltf.GetColor("baseColorFactor"));
            // The normal-map keyword is enabled only when a normal texture is actually present.
            if (gltf.HasProperty("normalTexture") && gltf.GetTexture("normalTexture") is Texture normal)
            {
                material.SetTexture("_BumpMap", normal);
                if (gltf.HasProperty("normalTexture_scale")) material.SetFloat("_BumpScale", gltf.GetFloat("normalTexture_scale"));
                material.EnableKeyword("_NORMALMAP");
            }
            if (gltf.HasProperty("metallicRoughnessTexture") && gltf.GetTexture("metallicRoughnessTexture") is Texture mr)
                material.SetTexture("_MetallicRoughnessMap", mr);
            if (gltf.HasProperty("metallicFactor")) material.SetFloat("_Metallic", gltf.GetFloat("metallicFactor"));
            if (gltf.HasProperty("roughnessFactor")) material.SetFloat("_Roughness", gltf.GetFloat("roughnessFactor"));
            // An alpha cut arrives either as the keyword or as _AlphaClip; keep the cut and its cutoff.
            var clip = gltf.IsKeywordEnabled("_ALPHATEST_ON")
                || (gltf.HasProperty("_AlphaClip") && gltf.GetFloat("_AlphaClip") > .5f);
            if (clip)
            {
                material.EnableKeyword("_ALPHATEST_ON");
                if (gltf.HasProperty("alphaCutoff"))
                    material.SetFloat("_Cutoff", gltf.GetFloat("alphaCutoff"));
            }
            // Reads _Cull when present, otherwise _CullMode; a value of 0 counts as double-sided.
            // With neither property, the result uses back-face culling.
            var doubleSided = gltf.HasProperty("_Cull")
                ? gltf.GetFloat("_Cull") == 0f
                : gltf.HasProperty("_CullMode") && gltf.GetFloat("_CullMode") == 0f;
            material.SetFloat("_Cull", doubleSided ? (float)CullMode.Off : (float)CullMode.Back);
            material.enableInstancing = true;
            material.EnableKeyword("_RECEIVE_SHADOWS_OFF");
            material.SetFloat("_TakeCanopySky", 0f);
            // Stores the copy in the cache and returns it in one step.
            return converted[gltf] = material;
        }
    }
}
