/*
 * Gathers the shader, compute shader and rock texture references that the grass, rock and
 * instancing renderers need into one asset, which is fetched by name from Resources rather than
 * built in code. Renderers call Load and read the fields they use.
 */
using UnityEngine;

namespace Torlavex.Grass
{
    /// <summary>
    /// References to the grass, rock and object-instancing shaders, compute shaders and rock
    /// textures. Loaded from Resources.
    /// </summary>
    public sealed class GrassResources : ScriptableObject
    {
        /// <summary>
        /// Fields are public so they can be assigned in the Inspector; any reference left
        /// unassigned stays null, and nothing here checks for that.
        /// </summary>
        public Shader blades;
        public Shader groundBake;
        public ComputeShader cull;

        [Tooltip("Torlavex/LavaRock: the site's rocks (Ground/RockRenderer).")]
        public Shader rocks;

        [Tooltip("RockCull.compute: rock culling and detail levels (Ground/RockRenderer).")]
        public ComputeShader rockCull;

        [Tooltip("InstanceScatter.compute: copies changed rock and plant copies into their GPU buffers (Ground/InstanceScatter).")]
        public ComputeShader instanceScatter;

        [Tooltip("Rock surface scans (Art/Rocks, Poly Haven CC0): color, and normal x, y, ambient occlusion and height (RGBA). A: rock_face_03 (fractured, chipped faces). B: rock_05 (pitted, weathered crust).")]
        public Texture2D rockColorA;

        [Tooltip("Rock surface scans (Art/Rocks, Poly Haven CC0): color, and normal x, y, ambient occlusion and height (RGBA). A: rock_face_03 (fractured, chipped faces). B: rock_05 (pitted, weathered crust).")]
        public Texture2D rockDetailA;

        [Tooltip("Rock surface scans (Art/Rocks, Poly Haven CC0): color, and normal x, y, ambient occlusion and height (RGBA). A: rock_face_03 (fractured, chipped faces). B: rock_05 (pitted, weathered crust).")]
        public Texture2D rockColorB;

        [Tooltip("Rock surface scans (Art/Rocks, Poly Haven CC0): color, and normal x, y, ambient occlusion and height (RGBA). A: rock_face_03 (fractured, chipped faces). B: rock_05 (pitted, weathered crust).")]
        public Texture2D rockDetailB;

        public static GrassResources Load()
        {
            // Resources.Load searches every Resources folder for an asset with this exact name and
            // returns null when none exists or its type does not match, so callers must handle
            // null.
            return Resources.Load<GrassResources>("GrassResources");
        }
    }
}
