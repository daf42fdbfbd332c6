/*
 * Turns a tree's position into a fixed hash key and that key into a crown scale and a slight lean.
 * Key rounds the coordinates to hundredths, mixes each and combines them; Draw derives numbered
 * 16-bit values from the key, Signed maps them to -1..1, and Shape scales those by the spread
 * constants and a strength. Nothing is stored, so the same position and strength always give the
 * same result.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    /// <summary>
    /// Decides, from where a tree stands, the small differences a real stand has: a spread in
    /// crown width and height and a slight lean. The decision is a function of the position, so
    /// a tree keeps its shape through every rebuild and every strength change.
    /// </summary>
    public static class PlantVariety
    {
        /// <summary>Half the width spread, at full strength.</summary>
        public const float WidthSpread = 0.20f;
        /// <summary>Half the height spread, at full strength.</summary>
        public const float HeightSpread = 0.25f;

        /// <summary>Most a trunk leans, at full strength.</summary>
        public const float LeanDegrees = 4f;

        /// <summary>The same position always draws the same tree: this key decides its shape
        /// and its lean.</summary>
        public static uint Key(float x, float z)
        {
            // Positions within half a hundredth of each other share a key. Example: x = 1.234
            // becomes 123.4 and rounds to 123; x = -0.005 rounds away from zero to -1, and the
            // cast through long wraps negatives into uint.
            uint qx = (uint)(long)System.Math.Round(x * 100.0, System.MidpointRounding.AwayFromZero);
            uint qz = (uint)(long)System.Math.Round(z * 100.0, System.MidpointRounding.AwayFromZero);
            return Mix((qx * 0x8DA6B343u) ^ Mix(qz * 0xD8163841u + 0x9E3779B9u));
        }

        public static uint Mix(uint h)
        {
            unchecked
            {
                // Alternating shifts and multiplies spread every input bit across the result;
                // unchecked lets the multiplications wrap.
                h ^= h >> 16; h *= 0x7feb352du;
                h ^= h >> 15; h *= 0x846ca68bu;
                h ^= h >> 16;
            }
            return h;
        }

        /// <summary>
        /// Each index offsets the key before mixing, so one key gives a separate value per draw;
        /// the top 16 bits give 0..65535.
        /// </summary>
        public static int Draw(uint key, int i) => (int)(Mix(key + (uint)i * 0x9E3779B9u) >> 16); // 0..65535
        /// <summary>
        /// Draw 0 gives -1 and 65535 gives exactly 1, so the range is inclusive.
        /// </summary>
        static float Signed(uint key, int i) => Draw(key, i) / 32767.5f - 1f;                      // about -1..1

        /// <summary>
        /// The shape and the lean for this position at this strength: crown width by draws 0 and 2,
        /// height by draw 1, and the lean by draws 3 and 4 tipping the tree on its X and Z axes.
        /// </summary>
        public static (Vector3 shape, Quaternion lean) Shape(uint key, float amount)
        {
            // Zero or negative strength gives the unchanged shape and no lean.
            if (amount <= 0f) return (Vector3.one, Quaternion.identity);

            float width = WidthSpread * amount;
            // Example: at amount 0.5 with every signed draw at 1, X and Z scale to 1.1, height to
            // 1 + 0.25 * 0.5 = 1.125, and the lean is 2 degrees on X and on Z; Y rotation stays 0,
            // so the lean never turns the tree about its trunk.
            var shape = new Vector3(
                1f + width * Signed(key, 0),
                1f + HeightSpread * amount * Signed(key, 1),
                1f + width * Signed(key, 2));
            var lean = Quaternion.Euler(
                LeanDegrees * amount * Signed(key, 3),
                0f,
                LeanDegrees * amount * Signed(key, 4));
            return (shape, lean);
        }
    }
}
