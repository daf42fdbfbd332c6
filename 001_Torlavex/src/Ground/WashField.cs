/*
 * Where rain runs off the graded ground and gathers into washes: a grid of 2 m cells over the
 * field's extent holding, per cell, how much of a wash it is, from 0 (open ground) to 1 (a wash
 * bed). Build bins the graded vertices' heights into the grid, fills empty cells from their
 * neighbours, routes every cell's rain to its steepest lower neighbour (highest cells first) and
 * maps the gathered area, on a log scale, from where a wash begins to where it is full; one box
 * blur widens the channels. At samples bilinearly (0 off the grid). Current is the site's field,
 * read by relief, footsteps and the ground shader (through ToTexture).
 */
using System;
using UnityEngine;

namespace Torlavex.Ground
{
    public sealed class WashField
    {
        /// <summary>Cell size in metres.</summary>
        public const float Cell = 2f;
        /// <summary>Gathered area (m²) at which a wash begins, and at which it is a full bed.</summary>
        const float StartArea = 400f, FullArea = 20000f;
        const int MaxSide = 2048;

        public float[] Values { get; }
        public int Columns { get; }
        public int Rows { get; }
        public float MinX { get; }
        public float MinZ { get; }

        WashField(float[] values, int columns, int rows, float minX, float minZ)
        {
            Values = values;
            Columns = columns;
            Rows = rows;
            MinX = minX;
            MinZ = minZ;
        }

        /// <summary>No washes anywhere.</summary>
        public static readonly WashField None = new WashField(Array.Empty<float>(), 0, 0, 0f, 0f);

        /// <summary>The site's field; None until a ground is built or a bake restored.</summary>
        public static WashField Current { get; set; } = None;

        /// <summary>A field from stored values, row-major (row z, column x).</summary>
        public static WashField FromValues(float[] values, int columns, int rows, float minX, float minZ)
        {
            if (values == null || columns <= 0 || rows <= 0 || values.Length != columns * rows) return None;
            return new WashField(values, columns, rows, minX, minZ);
        }

        /// <summary>The washes of a ground given as packed x, y, z vertex positions.</summary>
        public static WashField Build(float[] positions)
        {
            if (positions == null || positions.Length < 9) return None;
            int count = positions.Length / 3;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                minX = Mathf.Min(minX, positions[i * 3]); maxX = Mathf.Max(maxX, positions[i * 3]);
                minZ = Mathf.Min(minZ, positions[i * 3 + 2]); maxZ = Mathf.Max(maxZ, positions[i * 3 + 2]);
            }
            int columns = Mathf.Min(MaxSide, Mathf.CeilToInt((maxX - minX) / Cell) + 1);
            int rows = Mathf.Min(MaxSide, Mathf.CeilToInt((maxZ - minZ) / Cell) + 1);
            int cells = columns * rows;

            // Mean height of the vertices in each cell.
            var height = new float[cells];
            var hits = new int[cells];
            for (int i = 0; i < count; i++)
            {
                int c = Mathf.Clamp(Mathf.FloorToInt((positions[i * 3] - minX) / Cell), 0, columns - 1);
                int r = Mathf.Clamp(Mathf.FloorToInt((positions[i * 3 + 2] - minZ) / Cell), 0, rows - 1);
                height[r * columns + c] += positions[i * 3 + 1];
                hits[r * columns + c]++;
            }
            var known = new bool[cells];
            var frontier = new System.Collections.Generic.Queue<int>();
            for (int k = 0; k < cells; k++)
                if (hits[k] > 0) { height[k] /= hits[k]; known[k] = true; frontier.Enqueue(k); }
            // Empty cells take the height of the nearest filled one, spreading outward.
            while (frontier.Count > 0)
            {
                int k = frontier.Dequeue();
                int r = k / columns, c = k % columns;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        int rr = r + dr, cc = c + dc;
                        if (rr < 0 || rr >= rows || cc < 0 || cc >= columns) continue;
                        int n = rr * columns + cc;
                        if (known[n]) continue;
                        known[n] = true;
                        height[n] = height[k];
                        frontier.Enqueue(n);
                    }
            }

            // Rain runs downhill: each cell, highest first, hands what it gathered to its
            // steepest lower neighbour; a pit keeps it.
            var order = new int[cells];
            for (int k = 0; k < cells; k++) order[k] = k;
            var keys = (float[])height.Clone();
            Array.Sort(keys, order);
            var area = new float[cells];
            for (int k = 0; k < cells; k++) area[k] = Cell * Cell;
            for (int o = cells - 1; o >= 0; o--)
            {
                int k = order[o];
                int r = k / columns, c = k % columns;
                int down = -1;
                float steepest = 0f;
                for (int dr = -1; dr <= 1; dr++)
                    for (int dc = -1; dc <= 1; dc++)
                    {
                        if (dr == 0 && dc == 0) continue;
                        int rr = r + dr, cc = c + dc;
                        if (rr < 0 || rr >= rows || cc < 0 || cc >= columns) continue;
                        int n = rr * columns + cc;
                        float slope = (height[k] - height[n]) / (dr != 0 && dc != 0 ? 1.41421356f : 1f);
                        if (slope > steepest) { steepest = slope; down = n; }
                    }
                if (down >= 0) area[down] += area[k];
            }

            float lo = Mathf.Log(StartArea), span = Mathf.Log(FullArea) - lo;
            var wash = new float[cells];
            for (int k = 0; k < cells; k++) wash[k] = Mathf.Clamp01((Mathf.Log(area[k]) - lo) / span);
            // One 3 × 3 box blur, keeping the bed itself at its own value.
            var values = new float[cells];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    float sum = 0f;
                    int n = 0;
                    for (int dr = -1; dr <= 1; dr++)
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            int rr = r + dr, cc = c + dc;
                            if (rr < 0 || rr >= rows || cc < 0 || cc >= columns) continue;
                            sum += wash[rr * columns + cc];
                            n++;
                        }
                    values[r * columns + c] = Mathf.Max(wash[r * columns + c], sum / n);
                }
            return new WashField(values, columns, rows, minX, minZ);
        }

        /// <summary>How much of a wash the ground is at a point, bilinear; 0 off the grid.</summary>
        public float At(float x, float z)
        {
            if (Columns == 0 || Rows == 0) return 0f;
            float fx = (x - MinX) / Cell, fz = (z - MinZ) / Cell;
            if (fx < 0f || fz < 0f || fx > Columns - 1 || fz > Rows - 1) return 0f;
            int c = Mathf.Min(Columns - 2 < 0 ? 0 : Columns - 2, Mathf.FloorToInt(fx));
            int r = Mathf.Min(Rows - 2 < 0 ? 0 : Rows - 2, Mathf.FloorToInt(fz));
            int c1 = Mathf.Min(c + 1, Columns - 1), r1 = Mathf.Min(r + 1, Rows - 1);
            float tx = Mathf.Clamp01(fx - c), tz = Mathf.Clamp01(fz - r);
            float a = Mathf.Lerp(Values[r * Columns + c], Values[r * Columns + c1], tx);
            float b = Mathf.Lerp(Values[r1 * Columns + c], Values[r1 * Columns + c1], tx);
            return Mathf.Lerp(a, b, tz);
        }

        /// <summary>The field as a one-channel texture for the ground shader, and the area it
        /// covers: (min x, min z, width, depth) in metres.</summary>
        public Texture2D ToTexture(out Vector4 area)
        {
            int width = Mathf.Max(1, Columns), depth = Mathf.Max(1, Rows);
            var texture = new Texture2D(width, depth, TextureFormat.RFloat, false)
            {
                name = "Ground washes",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color[width * depth];
            for (int k = 0; k < Values.Length && k < pixels.Length; k++) pixels[k] = new Color(Values[k], 0f, 0f, 0f);
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            area = new Vector4(MinX, MinZ, width * Cell, depth * Cell);
            return texture;
        }
    }
}
