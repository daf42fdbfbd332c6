/*
 * Simulates protan, deutan and tritan vision on a colour, and measures colour difference and text
 * contrast, for checking a palette rather than for per-frame use. Simulate decodes sRGB to linear
 * light, applies one 3×3 matrix per deficiency, clamps the result and re-encodes it. Distance runs
 * both colours through Simulate, converts them to CIELAB and scores them with CIEDE2000. Contrast
 * works on relative luminance alone and never simulates. The Linear helper is the single sRGB
 * decode that all three paths share.
 */
using System;
using UnityEngine;


namespace Torlavex.UI
{
    /// <summary>
    /// The three forms of colour-vision deficiency, as filters on a colour and as
    /// distances between colours.
    ///
    /// Two things in the UI must rest on something true under a deficiency: the
    /// categorical series palette, and the contrast against the word that names the
    /// thing written over it. Fixing the palette means choosing colours that stay
    /// apart after <see cref="Simulate"/>; <see cref="Distance"/> is how.
    ///
    /// Machado, Oliveira &amp; Fernandes, "A Physiologically-based Model for
    /// Simulation of Color Vision Deficiency" (2009) — the matrices are theirs, for
    /// the 1.0 severity, published alongside the model.
    /// </summary>
    public static class ColorVision
    {
        /// <summary>
        /// Order matters: each value's integer is its row in Machado, with Normal at 0.
        /// </summary>
        public enum Vision { Normal, Protan, Deutan, Tritan }

        public static readonly Vision[] All =
        {
            Vision.Normal, Vision.Protan, Vision.Deutan, Vision.Tritan,
        };

        /// <summary>
        /// Entry 0 is null and never read, because Simulate returns before indexing for Normal.
        /// </summary>
        static readonly float[][,] Machado =
        {
            null,
            new[,] { {  0.152286f, 1.052583f, -0.204868f },
                     {  0.114503f, 0.786281f,  0.099216f },
                     {- 0.003882f, -0.048116f, 1.051998f } },
            new[,] { {  0.367322f, 0.860646f, -0.227968f },
                     {  0.280085f, 0.672501f,  0.047413f },
                     {- 0.01182f,   0.04294f,  0.968881f } },
            new[,] { {  1.255528f, -0.076749f, -0.178779f },
                     { -0.078411f,  0.930809f,  0.147602f },
                     {  0.004733f,  0.691367f,  0.303900f } },
        };

        public static Color Simulate(Color color, Vision vision)
        {
            // Only this path returns the input alpha; the simulated path builds a new Color whose
            // alpha is 1.
            if (vision == Vision.Normal) return color;

            // Simulated in linear light: the matrix is a property of the optics, and
            // running it over sRGB's gamma-encoded values shifts hue as brightness
            // rises. The model is still an approximation either way.
            var matrix = Machado[(int)vision];
            var rgb = new[] { Linear(color.r), Linear(color.g), Linear(color.b) };
            // Each output channel is one matrix row dotted with linear RGB, then clamped to 0..1,
            // because rows with negative weights can leave that range; gamma encoding comes last.
            float Row(int r) => Gamma(Mathf.Clamp01(
                matrix[r, 0] * rgb[0] + matrix[r, 1] * rgb[1] + matrix[r, 2] * rgb[2]));
            return new Color(Row(0), Row(1), Row(2));
        }

        /// <summary>CIEDE2000 difference in CIELAB (D65), after simulating the vision — a
        /// check on a palette, not something the UI computes per frame.</summary>
        public static float Distance(Color a, Color b, Vision vision)
            => (float)DeltaE2000(Lab(Simulate(a, vision)), Lab(Simulate(b, vision)));

        /// <summary>WCAG 2.x contrast ratio, 1 – 21.</summary>
        public static float Contrast(Color a, Color b)
        {
            static float L(Color c) =>
                0.2126f * Linear(c.r) + 0.7152f * Linear(c.g) + 0.0722f * Linear(c.b);
            var (hi, lo) = (L(a), L(b));
            // Sorting by luminance makes the result independent of argument order and never below
            // 1. White on black gives (1 + 0.05) / (0 + 0.05) = 21.
            if (hi < lo) (hi, lo) = (lo, hi);
            return (hi + 0.05f) / (lo + 0.05f);
        }

        /// <summary>
        /// Inverse of the sRGB transfer curve, with a linear piece near zero where the power curve
        /// would be too steep.
        /// </summary>
        static float Linear(float c) => c <= 0.04045f
            ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

        static float Gamma(float c) => c <= 0.0031308f
            ? 12.92f * c : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;

        static Vector3 Lab(Color c)
        {
            // Cube root above the threshold and a linear piece below it, which keeps F continuous
            // near black.
            static float F(float t) => t > 0.008856f
                ? Mathf.Pow(t, 1f / 3f) : 7.787f * t + 16f / 116f;
            var r = Linear(c.r);
            var g = Linear(c.g);
            var b = Linear(c.b);
            // Linear RGB to XYZ, with X and Z divided by the D65 white, so white comes out near 1,
            // 1, 1 and hence at L 100 with a and b near 0.
            var x = (0.4124f * r + 0.3576f * g + 0.1805f * b) / 0.95047f;
            var y = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            var z = (0.0193f * r + 0.1192f * g + 0.9505f * b) / 1.08883f;
            return new Vector3(116f * F(y) - 16f, 500f * (F(x) - F(y)), 200f * (F(y) - F(z)));
        }

        /// <summary>
        /// Sharma, Wu &amp; Dalal, "The CIEDE2000 Color-Difference Formula", 2005.
        /// Kept here rather than depended on: one formula, one caller.
        /// </summary>
        static double DeltaE2000(Vector3 lab1, Vector3 lab2)
        {
            static double Rad(double bl) => bl * Math.PI / 180.0;
            static double Deg(double bp) => bp * 180.0 / Math.PI;

            double L1 = lab1.x, a1 = lab1.y, b1 = lab1.z;
            double L2 = lab2.x, a2 = lab2.y, b2 = lab2.z;
            var c1 = Math.Sqrt(a1 * a1 + b1 * b1);
            var c2 = Math.Sqrt(a2 * a2 + b2 * b2);
            var cBar = (c1 + c2) / 2.0;
            // G stretches a* for low-chroma pairs: at cBar 0 it is 0.5, so a* is scaled by 1.5,
            // and it falls toward 0 as chroma grows.
            var g = 0.5 * (1 - Math.Sqrt(Math.Pow(cBar, 7) /
                (Math.Pow(cBar, 7) + Math.Pow(25, 7))));
            var a1p = (1 + g) * a1;
            var a2p = (1 + g) * a2;
            var c1p = Math.Sqrt(a1p * a1p + b1 * b1);
            var c2p = Math.Sqrt(a2p * a2p + b2 * b2);
            // Hue in degrees, moved from Atan2's signed range into 0..360.
            var h1p = (Deg(Math.Atan2(b1, a1p)) + 360) % 360;
            var h2p = (Deg(Math.Atan2(b2, a2p)) + 360) % 360;

            var dLp = L2 - L1;
            var dCp = c2p - c1p;
            var dhp = h2p - h1p;
            // A zero-chroma colour has no defined hue, so the hue difference is taken as 0;
            // otherwise it is wrapped into ±180 degrees.
            if (c1p * c2p == 0) dhp = 0;
            else if (dhp > 180) dhp -= 360;
            else if (dhp < -180) dhp += 360;
            var dHp = 2 * Math.Sqrt(c1p * c2p) * Math.Sin(Rad(dhp / 2));

            var lBar = (L1 + L2) / 2.0;
            var cBarP = (c1p + c2p) / 2.0;
            double hBarP;
            // Mean hue: the plain sum when either chroma is zero, otherwise the midpoint on the
            // shorter arc, adding or removing 360 when the two hues straddle 0.
            if (c1p * c2p == 0) hBarP = h1p + h2p;
            else if (Math.Abs(h1p - h2p) <= 180) hBarP = (h1p + h2p) / 2.0;
            else hBarP = h1p + h2p < 360 ? (h1p + h2p + 360) / 2.0 : (h1p + h2p - 360) / 2.0;

            var t = 1 - 0.17 * Math.Cos(Rad(hBarP - 30)) + 0.24 * Math.Cos(Rad(2 * hBarP)) +
                0.32 * Math.Cos(Rad(3 * hBarP + 6)) - 0.20 * Math.Cos(Rad(4 * hBarP - 63));
            var dTheta = 30 * Math.Exp(-Math.Pow((hBarP - 275) / 25, 2));
            var rc = 2 * Math.Sqrt(Math.Pow(cBarP, 7) / (Math.Pow(cBarP, 7) + Math.Pow(25, 7)));
            var sl = 1 + 0.015 * Math.Pow(lBar - 50, 2) / Math.Sqrt(20 + Math.Pow(lBar - 50, 2));
            var sc = 1 + 0.045 * cBarP;
            var sh = 1 + 0.015 * cBarP * t;
            // Rotation term coupling the chroma and hue differences; dTheta peaks at 30 degrees
            // for a mean hue of 275 and fades away from it.
            var rt = -Math.Sin(Rad(2 * dTheta)) * rc;

            return Math.Sqrt(Math.Pow(dLp / sl, 2) + Math.Pow(dCp / sc, 2) +
                Math.Pow(dHp / sh, 2) + rt * (dCp / sc) * (dHp / sh));
        }
    }
}
