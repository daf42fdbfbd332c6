/*
 * Looks up measured vertical bands for palm models by species, variant and growth stage, and packs
 * one band into a single float. TryGet strips the "plant-" prefix, then indexes a flat array that
 * holds, per variant, a low and a high value for each stage. A species missing from the table, or
 * an index past its data, gives false. Pack encodes a band as its low end in whole centimetres
 * plus a tenth of its height clamped to 0.02 to 9.9 m, so the fraction stays below 1: low 2.5 and
 * high 3.0 give 250 + 0.05 = 250.05. The result is at least 1, so a band starting under 1 cm packs
 * to 1, the same as an inverted band.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>Measured vertical bands of palm species' models, per variant and
    /// growth stage. A species without a row has no measurement here.</summary>
    public static class FrondBands
    {
        /// <summary>
        /// Lists the table's keys, which are model keys without the "plant-" prefix.
        /// </summary>
        public static IEnumerable<string> Species => Table.Keys;

        /// <summary>The model key behind a vegetation species: plant-* names are
        /// carried unprefixed.</summary>
        public static string KeyOf(string speciesName)
            => speciesName == null || !speciesName.StartsWith("plant-")
                ? speciesName : speciesName.Substring("plant-".Length);

        public static bool TryGet(string speciesName, int variant, int stage,
            out float low, out float high)
        {
            // The outputs are zero on every false return except the last, where the values read
            // stay set.
            low = high = 0;
            string key = KeyOf(speciesName);
            // The stage must be under the row's stage count; the variant is checked only against
            // the array's length below.
            if (key == null || !Table.TryGetValue(key, out var stages) || variant < 0
                || stage < 0 || stage >= stages.brands) return false;
            // Each variant holds brands stages of two floats. Example: variant 2, stage 3 of a
            // five-stage row gives 2 * (2 * 5 + 3) = 26, which for cocos-nucifera reads 10.77 and
            // 11.62.
            int at = 2 * (variant * stages.brands + stage);
            // A variant past the last row runs off the array and returns false; every table entry
            // holds six variants.
            if (at + 1 >= stages.bands.Length) return false;
            low = stages.bands[at];
            high = stages.bands[at + 1];
            // A band must not be inverted and must rise above the origin, so the 0.00 to 0.00
            // first stages of phoenix-canariensis and washingtonia-robusta report false.
            return high >= low && high > 0;
        }

        /// <summary>One model's band pair packed into a single float: the low end
        /// in centimetres plus a tenth of the band's height, 1 when the band is
        /// inverted.</summary>
        public static float Pack(float low, float high) =>
            high >= low ? Mathf.Max(1f, Mathf.Floor(Mathf.Max(low, 0f) * 100f)
                + Mathf.Clamp(high - low, 0.02f, 9.9f) / 10f) : 1f;

        // Bands in metres above the mesh origin, per variant and growth stage,
        // interleaved low-high per stage.
        private static readonly Dictionary<string, (int brands, float[] bands)> Table = new()
        {
            ["cocos-nucifera"] = (5, new[] {
                0.16f, 0.17f, 1.02f, 1.09f, 4.72f, 5.07f, 10.82f, 11.64f, 17.39f, 18.69f,
                0.15f, 0.15f, 1.00f, 1.08f, 4.99f, 5.35f, 11.05f, 12.02f, 17.08f, 18.48f,
                0.16f, 0.16f, 1.05f, 1.13f, 4.64f, 5.01f, 10.77f, 11.62f, 17.09f, 18.38f,
                0.16f, 0.17f, 0.90f, 0.96f, 4.84f, 5.18f, 10.81f, 11.59f, 17.73f, 19.08f,
                0.15f, 0.17f, 0.93f, 1.00f, 4.55f, 4.89f, 11.03f, 11.87f, 16.86f, 18.23f,
                0.15f, 0.16f, 0.93f, 1.00f, 4.62f, 4.97f, 10.72f, 11.54f, 17.22f, 18.50f }),
            ["cocos-nucifera-trimmed"] = (5, new[] {
                0.16f, 0.17f, 1.02f, 1.09f, 4.72f, 5.07f, 10.82f, 11.64f, 17.39f, 18.69f,
                0.15f, 0.15f, 1.00f, 1.08f, 4.99f, 5.35f, 11.18f, 12.02f, 17.22f, 18.48f,
                0.16f, 0.16f, 1.05f, 1.13f, 4.66f, 5.01f, 10.80f, 11.62f, 17.09f, 18.38f,
                0.16f, 0.17f, 0.90f, 0.96f, 4.84f, 5.18f, 10.82f, 11.59f, 17.73f, 19.08f,
                0.15f, 0.17f, 0.93f, 1.00f, 4.55f, 4.89f, 11.03f, 11.87f, 16.95f, 18.23f,
                0.15f, 0.16f, 0.93f, 1.00f, 4.62f, 4.97f, 10.73f, 11.54f, 17.22f, 18.50f }),
            ["phoenix-canariensis"] = (5, new[] {
                0.00f, 0.00f, 0.29f, 0.34f, 2.11f, 2.49f, 4.67f, 5.52f, 8.45f, 9.98f,
                0.00f, 0.00f, 0.29f, 0.34f, 2.06f, 2.43f, 4.73f, 5.58f, 8.56f, 10.11f,
                0.00f, 0.00f, 0.30f, 0.35f, 2.13f, 2.52f, 4.62f, 5.46f, 8.59f, 10.14f,
                0.00f, 0.00f, 0.30f, 0.35f, 2.08f, 2.52f, 4.66f, 5.63f, 8.22f, 9.96f,
                0.00f, 0.00f, 0.29f, 0.35f, 2.10f, 2.54f, 4.47f, 5.41f, 8.35f, 10.10f,
                0.00f, 0.00f, 0.29f, 0.35f, 2.08f, 2.52f, 4.63f, 5.59f, 8.29f, 10.05f }),
            ["phoenix-canariensis-trimmed"] = (5, new[] {
                0.00f, 0.00f, 0.29f, 0.34f, 2.11f, 2.49f, 4.67f, 5.52f, 8.45f, 9.98f,
                0.00f, 0.00f, 0.29f, 0.34f, 2.06f, 2.43f, 4.73f, 5.58f, 8.56f, 10.11f,
                0.00f, 0.00f, 0.30f, 0.35f, 2.13f, 2.52f, 4.62f, 5.46f, 8.59f, 10.14f,
                0.00f, 0.00f, 0.30f, 0.35f, 2.13f, 2.52f, 4.77f, 5.63f, 8.43f, 9.96f,
                0.00f, 0.00f, 0.29f, 0.35f, 2.15f, 2.54f, 4.58f, 5.41f, 8.55f, 10.10f,
                0.00f, 0.00f, 0.29f, 0.35f, 2.13f, 2.52f, 4.73f, 5.59f, 8.50f, 10.05f }),
            ["washingtonia-robusta"] = (5, new[] {
                0.00f, 0.00f, 0.99f, 1.06f, 6.38f, 6.86f, 13.35f, 14.34f, 21.31f, 22.89f,
                0.00f, 0.00f, 0.96f, 1.02f, 6.26f, 6.71f, 13.32f, 14.30f, 21.62f, 23.19f,
                0.00f, 0.00f, 0.95f, 1.01f, 6.37f, 6.84f, 13.43f, 14.42f, 21.55f, 23.12f,
                0.00f, 0.00f, 0.97f, 1.03f, 6.32f, 6.78f, 13.45f, 14.41f, 21.36f, 22.94f,
                0.00f, 0.00f, 0.97f, 1.03f, 6.23f, 6.69f, 13.30f, 14.25f, 21.41f, 22.98f,
                0.00f, 0.00f, 0.96f, 1.02f, 6.21f, 6.66f, 13.26f, 14.25f, 21.36f, 22.94f }),
        };
    }
}
