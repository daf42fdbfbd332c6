/*
 * Builds, once per run, a 256-pixel square tiling texture from summed sine waves, with the surface
 * slope in red and green and the height in blue. Forty-eight waves with whole-number wave counts
 * across the tile come from a fixed-seed generator, so every run makes the same texture and its
 * edges meet under Repeat wrapping. Slopes are scaled by their largest component and heights by
 * their min-max range before being packed into bytes.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Torlavex.World
{
    public static class SeaWaves
    {
        const int Size = 256;
        static Texture2D texture;

        /// <summary>
        /// Made on first use and then kept. Unity's null test also treats a destroyed texture as
        /// null, so one would be rebuilt.
        /// </summary>
        public static Texture2D Texture => texture != null ? texture : (texture = Make());

        static Texture2D Make()
        {
            System.Random random = new System.Random(20261001);
            List<(int, int, float, float)> waves = new List<(int, int, float, float)>();
            const int N = 48;
            for (int k = 0; k < N; k++)
            {
                // Integer periods (2..24) and a direction spread around one heading.
                int period = 2 + random.Next(23);
                float angle = (float)(System.Math.PI * 1.25 + (random.NextDouble() - 0.5) * 2.2);
                // Rounding the wave vector to integers makes each wave repeat exactly over Size
                // pixels. For example, period 10 at the base heading 1.25π gives (-7, -7).
                int nx = Mathf.RoundToInt(Mathf.Cos(angle) * period);
                int nz = Mathf.RoundToInt(Mathf.Sin(angle) * period);
                if (nx == 0 && nz == 0) continue;
                // Amplitude falls as 1/|k|, so (-7, -7) gets about 0.101.
                waves.Add((nx, nz, 1f / Mathf.Sqrt(nx * nx + nz * nz),
                    (float)(random.NextDouble() * System.Math.PI * 2.0)));
            }

            Vector2[] tilt = new Vector2[Size * Size];
            float[] height = new float[Size * Size];
            float peak = 1e-6f;
            for (int z = 0; z < Size; z++)
            for (int x = 0; x < Size; x++)
            {
                Vector2 slope = Vector2.zero;
                float h = 0f;
                foreach ((int nx, int nz, float amp, float phase) in waves)
                {
                    float arg = 2f * Mathf.PI * (nx * x + nz * z) / Size + phase;
                    float freq = amp * 2f * Mathf.PI / Size;
                    // The slope is the exact gradient of amp·sin(arg). Because arg changes by
                    // 2π·nx/Size per pixel in x, the x slope is cos(arg)·freq·nx.
                    float dh = Mathf.Cos(arg) * freq;
                    slope += new Vector2(dh * nx, dh * nz);
                    h += Mathf.Sin(arg) * amp;
                }
                tilt[z * Size + x] = slope;
                height[z * Size + x] = h;
                peak = Mathf.Max(peak, Mathf.Abs(slope.x), Mathf.Abs(slope.y));
            }

            float min = float.MaxValue, max = float.MinValue;
            foreach (float v in height) { min = Mathf.Min(min, v); max = Mathf.Max(max, v); }

            Color32[] pixels = new Color32[Size * Size];
            // Slopes map from [-peak, peak] to 0..255, with about 128 meaning flat. Heights map
            // from min..max to 0..255.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(
                    (byte)Mathf.RoundToInt((tilt[i].x / peak * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((tilt[i].y / peak * 0.5f + 0.5f) * 255f),
                    (byte)Mathf.RoundToInt((height[i] - min) / (max - min) * 255f),
                    255);

            // The last flag asks for linear data, so the slope bytes are not read as sRGB colour.
            Texture2D result = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
            {
                name = "Sea waves",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 8,
            };
            result.SetPixels32(pixels);
            result.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return result;
        }
    }
}
