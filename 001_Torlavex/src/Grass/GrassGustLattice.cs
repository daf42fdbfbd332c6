/*
 * Builds a 257x257 table of hashes that repeats every 256 cells and binds it globally under
 * _GrassGustLattice. Bind fills it once from Values, which hashes each wrapped coordinate.
 */
using UnityEngine;

namespace Torlavex.Grass
{
    /// <summary>A table of position hashes that repeats every <see cref="Period"/> cells, with one extra row and
    /// column so the wrap can be sampled directly, bound as a global shader texture.</summary>
    public static class GrassGustLattice
    {
        /// <summary>
        /// The extra row and column repeat row and column 0, so a lookup at 255 and its neighbour
        /// stays inside the table.
        /// </summary>
        public const int Period = 256, Width = 257;
        private static readonly int TableId = Shader.PropertyToID("_GrassGustLattice");
        private static Texture2D table;

        /// <summary>Builds the table once and binds it globally.</summary>
        public static void Bind()
        {
            if (table != null) return;
            // Linear, point-filtered and clamped, so shaders read the stored hashes without colour
            // conversion or blending.
            table = new Texture2D(Width, Width, TextureFormat.RFloat, false, true)
            {
                name = "Grass gust lattice", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave
            };
            table.SetPixelData(Values(), 0);
            // Passing true releases the CPU copy, so the pixels cannot be read back from script.
            table.Apply(false, true);
            Shader.SetGlobalTexture(TableId, table);
        }

        /// <summary>Width x Width hash values, row by row, wrapping every Period cells.</summary>
        public static float[] Values()
        {
            var values = new float[Width * Width];
            for (int z = 0; z < Width; z++)
                for (int x = 0; x < Width; x++)
                    values[z * Width + x] = Hash(x % Period, z % Period);
            return values;
        }
        /// <summary>Deterministic position hash in [0, 1).</summary>
        public static float Hash(float x, float z)
        {
            float sx = Frac(x * .1031f), sz = Frac(z * .1031f), sc = sx;
            float shared = sx * (sz + 33.33f) + sz * (sc + 33.33f) + sc * (sx + 33.33f);
            return Frac((sx + shared + sz + shared) * (sc + shared));
        }
        private static float Frac(float v) => v - Mathf.Floor(v);
    }
}
