/*
 * Builds a per-plant transform that scales and tilts a crown about its foot, with every variation
 * drawn deterministically from a key made from the plant's seed. Ranges and spread are chosen by
 * species id and the gap share by species group. Species other than aalii get zero ranges, so
 * Matrix returns the identity for them.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    // Per-plant crown shape variation: each plant's key draws a tilt, widths and a height within its
    // group's ranges, scaled by a share and widened by the group's spread. Only the aalii group varies.
    public static class CrownHabit
    {
        /// <summary>
        /// x is the width range, y the height range and z the tilt range in degrees, each a ±
        /// bound.
        /// </summary>
        [Tune] public static Vector3 AaliiShape = new Vector3(0.3f, 0.07f, 10f);
        [Tune] public static float AaliiSpread = 1.75f;
        [Tune] public static Vector4 Gaps = new Vector4(0.36f, 0.5f, 0.3f, 0.45f);
        [Tune] public static Vector4 GapLevels = new Vector4(1f, 0.93f, 1.07f, 0.08f);
        [Tune] public static float AaliiGapShare = 0f;

        public static Vector3 ShapeRanges(string speciesId) => speciesId == "aalii" ? AaliiShape : Vector3.zero;

        public static float Spread(string speciesId) => speciesId == "aalii" ? AaliiSpread : 1f;

        public static float GapShare(VegetationSpecies species) =>
            VegetationRenderer.SpeciesGroup(species) == "aalii" ? AaliiGapShare : 0f;

        /// <summary>
        /// The seed is clamped to 0..1 and rounded onto 0..65535 before mixing, so seeds that are
        /// very close together can share a key.
        /// </summary>
        public static uint Key(float seed) =>
            PlantVariety.Mix((uint)(Mathf.RoundToInt(Mathf.Clamp01(seed) * 65535f) + 1374496523));

        // A draw from the key, in -1..1.
        static float Signed(uint key, int draw) => PlantVariety.Draw(key, draw) / 32767.5f - 1f;

        // The crown's transform about its foot: x ranges the widths, y the height, z the tilt in degrees.
        public static Matrix4x4 Matrix(uint key, Vector3 ranges, Vector3 foot, float share = 1f, float spread = 1f)
        {
            // No ranges or no share leaves the crown untouched; a share above 1 is capped at 1.
            if (ranges == Vector3.zero || share <= 0f) return Matrix4x4.identity;
            share = Mathf.Min(share, 1f);
            var tilt = Quaternion.Euler(ranges.z * share * Signed(key, 3), 0f, ranges.z * share * Signed(key, 4));
            // Dividing by the height of the tilted up axis keeps the crown's vertical reach; a 10
            // degree tilt gives 1 / cos 10° ≈ 1.015, and the 0.5 floor caps the stretch at 2.
            float height = (1f + ranges.y * share * Signed(key, 1)) / Mathf.Max((tilt * Vector3.up).y, 0.5f);
            // Spread widens in proportion to share; for example, a 1.75 spread at share 0.5 gives
            // 1.375.
            float widen = 1f + (spread - 1f) * share;
            var scale = new Vector3(widen * (1f + ranges.x * share * Signed(key, 0)), height,
                widen * (1f + ranges.x * share * Signed(key, 2)));
            // Scale is applied before tilt, in the crown's own axes, and the two translations keep
            // the foot fixed in place.
            return Matrix4x4.Translate(foot) * Matrix4x4.TRS(Vector3.zero, tilt, scale) * Matrix4x4.Translate(-foot);
        }
    }
}
