/*
 * Computes a tree's trunk and branch sway frequencies from its height and crown radius, scaled by
 * a per-species stiffness read once from a JSON resource. Shape combines Stiffness, TrunkHz and
 * BranchHz into one vector, and SpeciesOf gives the species id of a scene object to look up.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// A tree's sway speed, from its size: a larger structure sways slower. The trunk's frequency
    /// follows the tree's height, the branches' its crown radius (never slower than the trunk),
    /// both scaled by a per-species stiffness and clamped to a sensible range.
    /// </summary>
    public static class SpeciesWind
    {
        public const float CurveHz = 1.5f;
        public const float CurvePower = 0.55f;
        public const float MinHz = 0.15f;
        public const float MaxHz = 1.6f;

        /// <summary>
        /// Frequency falls with size as CurveHz * size^-0.55 * stiff, with size floored at 0.05 and
        /// the result clamped to MinHz..MaxHz. Example: height 10 with stiffness 1 gives 1.5 *
        /// 0.282, about 0.42 Hz; height 1 gives 1.5 Hz.
        /// </summary>
        public static float TrunkHz(float height, float stiff = 1f) => Mathf.Clamp(
            CurveHz * Mathf.Pow(Mathf.Max(height, 0.05f), -CurvePower) * stiff, MinHz, MaxHz);

        /// <summary>
        /// The same curve on crown radius, then raised to at least the trunk's frequency. Example:
        /// radius 3 gives 1.5 * 0.547, about 0.82 Hz, which beats a 0.42 Hz trunk and stays.
        /// </summary>
        public static float BranchHz(float crownRadius, float trunkHz, float stiff = 1f) => Mathf.Max(
            trunkHz, Mathf.Clamp(CurveHz * Mathf.Pow(Mathf.Max(crownRadius, 0.05f), -CurvePower) * stiff, MinHz, MaxHz));

        /// <summary>
        /// The per-species stiffness table (Resources/Wind/species-wind), 1.0 where a species
        /// carries no positive number.
        /// </summary>
        public const string TablePath = "Wind/species-wind";
        static Dictionary<string, float> stiffness;

        public static float Stiffness(string speciesId)
        {
            // Filled on the first call and kept. A missing resource leaves the table empty, so
            // every species gets 1, and the error logs only once since the table is no longer
            // null. Only entries under "species" with a positive numeric "stiffness" are kept.
            if (stiffness == null)
            {
                stiffness = new Dictionary<string, float>();
                string json = Resources.Load<TextAsset>(TablePath)?.text;
                if (json == null)
                    Debug.LogError($"SpeciesWind: Resources/{TablePath}.json is missing; every species sways as the kiawe reference.");
                else
                    foreach ((string name, JToken definition) in JObject.Parse(json)["species"] as JObject ?? new JObject())
                        if (definition?["stiffness"]?.Type is JTokenType.Float or JTokenType.Integer
                            && (float)definition["stiffness"] > 0f)
                            stiffness[name] = (float)definition["stiffness"];
            }
            // A null id or an unlisted species gives 1.
            return speciesId != null && stiffness.TryGetValue(speciesId, out float s) ? s : 1f;
        }

        /// <summary>
        /// The trunk and branch frequencies for a tree of this species and size, and the inverse
        /// square of its stiffness twice.
        /// </summary>
        public static Vector4 Shape(string speciesId, float height, float crownRadius)
        {
            float stiff = Stiffness(speciesId);
            float trunk = TrunkHz(height, stiff);
            // Example: stiffness 2 gives 0.25 in both last components.
            float w2 = 1f / (stiff * stiff);
            return new Vector4(trunk, BranchHz(crownRadius, trunk, stiff), w2, w2);
        }

        /// <summary>
        /// The species a scene object renders: its tree generator's, else its plant's key tail; null
        /// otherwise.
        /// </summary>
        public static string SpeciesOf(VegetationSpecies species)
        {
            if (species == null) return null;
            // Ordinal prefix checks, source first: a source "tree-generator:abc" gives "abc"
            // whatever the key; otherwise a key "plant-abc" gives "abc".
            if (species.source != null && species.source.StartsWith("tree-generator:", System.StringComparison.Ordinal))
                return species.source.Substring("tree-generator:".Length);
            return species.key != null && species.key.StartsWith("plant-", System.StringComparison.Ordinal)
                ? species.key.Substring("plant-".Length)
                : null;
        }
    }
}
