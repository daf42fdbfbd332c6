/*
 * Computes a stateless, deterministic breeze: TreePhase maps a tree id to a fixed angle, and
 * Sample maps site X/Z, time and strength to a horizontal wind vector and a gust size, so equal
 * inputs always give equal wind.
 */
using System;

namespace Torlavex.Live
{
    /// <summary>
    /// Species-independent, deterministic field for tree-scale plant motion. Coordinates are
    /// site X and Z in meters.
    /// </summary>
    public static class PlantWindField
    {
        public static double TreePhase(string id)
        {
            // Xor-then-multiply hash over code points that wraps on overflow; a surrogate pair is
            // read as one code point, and the i++ skips its low half.
            uint hash = 2166136261u;
            for (int i = 0; i < id.Length; i++)
            {
                uint c = id[i];
                if (char.IsSurrogatePair(id, i))
                    c = (uint)char.ConvertToUtf32(id, i++);
                hash = unchecked((hash ^ c) * 16777619u);
            }
            // hash / 2^32 lies in [0, 1), so the phase lies in [0, 2π).
            return hash / 4294967296.0 * Math.PI * 2;
        }

        /// <param name="strength">nonnegative scale relative to the natural breeze</param>
        public static Wind Sample(double x, double z, double seconds, double strength = 1)
        {
            if (!(double.IsFinite(x) && double.IsFinite(z) && double.IsFinite(seconds) && double.IsFinite(strength) && strength >= 0))
                throw new ArgumentException("Plant wind requires finite coordinates, time, and nonnegative strength.");
            // Gust stays in [0.34, 0.98] and heading in [0.39, 0.65] radians; at x = z = seconds =
            // 0 with strength 1, gust 0.66 and heading 0.52 give X ≈ 0.573 and Z ≈ 0.328.
            double gust = 0.66 + 0.20 * Math.Sin(seconds * 0.47 - x * 0.018 - z * 0.012)
                + 0.12 * Math.Sin(seconds * 0.19 + x * 0.006 - z * 0.011);
            double heading = 0.52 + 0.13 * Math.Sin(seconds * 0.12 + x * 0.002 + z * 0.002);
            return new Wind(Math.Cos(heading) * gust * strength, Math.Sin(heading) * gust * strength, gust * strength);
        }

        public readonly struct Wind
        {
            public readonly double X;
            public readonly double Z;
            public readonly double Gust;

            public Wind(double x, double z, double gust)
            {
                X = x;
                Z = z;
                Gust = gust;
            }
        }
    }
}
