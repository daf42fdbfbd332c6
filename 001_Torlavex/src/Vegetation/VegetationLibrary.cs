/*
 * A resource-loaded asset that holds the cull compute shader, the impostor quad and a species
 * alias table; Resolve turns a species key into the key whose asset it shares.
 */
using System;
using UnityEngine;

namespace Torlavex.Vegetation {
    public sealed class VegetationLibrary : ScriptableObject {
        public const string ResourcePath = "TorlavexVegetation";

        /// <summary>Species keys that use another key's asset because their source model is the same.</summary>
        [Tooltip("Species keys that use another key's asset because their source model is the same.")]
        public string[] aliasKeys = Array.Empty<string>();
        /// <summary>
        /// Parallel to aliasKeys: the entry at index i is the target of aliasKeys[i].
        /// </summary>
        public string[] aliasTargets = Array.Empty<string>();
        /// <summary>Quad with corners at ±1 in x and y, drawn once per impostor copy.</summary>
        [Tooltip("Quad with corners at ±1 in x and y, drawn once per impostor copy.")]
        public Mesh impostorQuad;
        public ComputeShader cull;

        /// <summary>
        /// The first matching alias wins. A key that is not listed, or whose index lies past the
        /// end of aliasTargets, comes back unchanged.
        /// </summary>
        public string Resolve(string key) {
            int i = Array.IndexOf(aliasKeys, key);
            return i >= 0 && i < aliasTargets.Length ? aliasTargets[i] : key;
        }

        public static VegetationLibrary Load() => Resources.Load<VegetationLibrary>(ResourcePath);
    }
}
