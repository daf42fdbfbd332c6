/*
 * Fills a 256 by 256 RGBA texture once, each channel built from smoothed value noise whose lattice
 * wraps at its cell count, so the texture repeats seamlessly. The red and green fields mix three
 * octaves, blue and alpha take one each, and each field has its own seeds.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// The one shared, tiling value-noise map the building materials sample. Red and green are two
    /// independent three-octave fields, blue a single coarse octave and alpha a single fine one,
    /// each hashed with its own seed so the channels are uncorrelated.
    /// </summary>
    public static class BuildingNoise
    {
        private const int Size = 256;

        public static Texture2D Create()
        {
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
            {
                name = "Building noise",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            var pixels = new Color32[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    var u = x / (float)Size;
                    var v = y / (float)Size;
                    // The octave weights add to 1, so the sum stays in 0..1 like each octave.
                    var broad = 0.55f * Value(u, v, 16, 11) + 0.30f * Value(u, v, 32, 12) + 0.15f * Value(u, v, 64, 13);
                    var tarnish = 0.55f * Value(u, v, 16, 21) + 0.30f * Value(u, v, 32, 22) + 0.15f * Value(u, v, 64, 23);
                    pixels[y * Size + x] = new Color32(Byte(broad), Byte(tarnish),
                        Byte(Value(u, v, 16, 31)), Byte(Value(u, v, 64, 41)));
                }
            }
            texture.SetPixels32(pixels);
            // Builds the mip chain from these pixels and drops the CPU copy, so the pixels can't
            // be read back afterward.
            texture.Apply(true, true);
            return texture;
        }

        private static byte Byte(float value)
            => (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);

        /// <summary>
        /// Bilinear value noise over a cells-by-cells lattice with smoothstep blending; at u 0.5
        /// and 16 cells, x is exactly 8, so the result is the corner value.
        /// </summary>
        private static float Value(float u, float v, int cells, uint seed)
        {
            var x = u * cells;
            var y = v * cells;
            var x0 = Mathf.FloorToInt(x);
            var y0 = Mathf.FloorToInt(y);

            // Corners wrap at the cell count, so the map tiles.
            float Corner(int i, int j) => Hash((uint)((x0 + i) % cells), (uint)((y0 + j) % cells), seed);

            var fx = x - x0;
            var fy = y - y0;
            // Smoothstep: fx 0.25 becomes 0.0625 × 2.5 = 0.15625, and the slope is zero at both
            // cell edges.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Corner(0, 0), Corner(1, 0), fx), Mathf.Lerp(Corner(0, 1), Corner(1, 1), fx), fy);
        }

        // uint's arithmetic wraps without comment, which is what an integer hash wants.
        private static float Hash(uint x, uint y, uint seed)
        {
            var h = x * 374761393u + y * 668265263u + seed * 2246822519u;
            var mixed = (h ^ (h >> 13)) * 1274126177u;
            // The low 24 bits divided by 2^24 − 1 give a value from 0 to 1 inclusive.
            return ((mixed ^ (mixed >> 16)) & 0xFFFFFFu) / 16777215f;
        }
    }
}
