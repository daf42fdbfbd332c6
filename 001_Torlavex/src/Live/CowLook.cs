/*
 * Derives a cow's breed, mirroring, dairy status and scale from one seed, and writes her coat onto
 * a material. Breed and ApplyTo each build a PresentationRandom from the same seed, so the same
 * seed always gives the same breed and coat. ApplyTo calls Breed itself, then skips its own
 * generator's first draw so that the white area and pattern offset come from the second and third
 * draws.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Coat, build, and breed bookkeeping of the farm's cows.</summary>
    public static class CowLook
    {
        /// <summary>The farm's cows: Holsteins (mostly black or mostly white),
        /// Aberdeen Angus, and Blackbaldies, whose white is one simple belly patch
        /// rather than a Holstein's broken pattern.</summary>
        public const float HolsteinShare = 0.55f, AngusShare = 0.30f, BaldyShare = 0.15f;

        /// <summary>
        /// The thresholds add up in turn: p below 0.30 gives Angus, below 0.45 gives Blackbaldy,
        /// below 0.8625 (0.45 + 0.55 × 0.75) gives mostly-black Holstein, and anything higher gives
        /// mostly-white, so three quarters of the Holstein share is mostly black.
        /// </summary>
        public static CowBreed Breed(uint seed)
        {
            PresentationRandom r = new PresentationRandom(seed);
            float p = r.Next();
            if (p < AngusShare) return CowBreed.Angus;
            if (p < AngusShare + BaldyShare) return CowBreed.BlackBaldy;
            return p < AngusShare + BaldyShare + HolsteinShare * 0.75f ? CowBreed.HolsteinMostlyBlack : CowBreed.HolsteinMostlyWhite;
        }

        /// <summary>Whether the model is drawn mirrored; one bit of the seed.</summary>
        public static bool Mirrored(uint seed) => (seed >> 7 & 1) == 1;

        /// <summary>Both Holstein coats are dairy; beef cattle are not.</summary>
        public static bool Dairy(CowBreed breed) => breed == CowBreed.HolsteinMostlyBlack || breed == CowBreed.HolsteinMostlyWhite;
        /// <summary>
        /// Beef breeds are drawn at 0.92 of dairy size.
        /// </summary>
        public static float Scale(CowBreed breed) => Dairy(breed) ? 1f : 0.92f;

        /// <summary>
        /// The coat texture is optional; the _BaseMapOn flag tells the shader whether to sample
        /// _BaseMap, which is only set when a texture is given.
        /// </summary>
        public static void ApplyTo(Material material, uint seed, Texture2D coat = null)
        {
            CowBreed breed = Breed(seed);
            PresentationRandom r = new PresentationRandom(seed);
            r.Next();   // the placement spends the first draw on its heading
            float points = r.Next();

            Color black = new Color(0.035f, 0.032f, 0.030f), white = new Color(0.90f, 0.89f, 0.86f);
            bool dairy = Dairy(breed);
            material.SetColor("_CoatA", black);
            material.SetColor("_CoatB", white);
            material.SetColor("_CoatPoints", new Color(0.92f, 0.90f, 0.86f));
            // _CoatLight is near-white for the dairy breeds and near-black for beef.
            material.SetColor("_CoatLight", dairy ? new Color(0.92f, 0.90f, 0.87f) : new Color(0.045f, 0.04f, 0.036f));
            // Mostly-white Holsteins get the larger white area; the rest stay mostly dark.
            float area = (breed == CowBreed.HolsteinMostlyWhite ? 0.5f + 0.3f * points : 0.1f + 0.3f * points);
            // _Pattern packs the pattern kind (2 for dairy, 0 for beef), the white area, a random
            // offset scaled by 50 from the third draw, and a flag for the Blackbaldy belly patch.
            // For example, points 0.5 gives an area of 0.65 on a mostly-white Holstein and 0.25 on
            // any other breed.
            material.SetVector("_Pattern", new Vector4(dairy ? 2 : 0, area, r.Next() * 50f, breed == CowBreed.BlackBaldy ? 1 : 0));
            material.SetColor("_HornTint", new Color(0.60f, 0.55f, 0.48f));
            material.SetFloat("_RimStrength", 0.6f);
            material.SetFloat("_Coverage", 1f);
            material.SetFloat("_BaseMapOn", coat != null ? 1 : 0);
            if (coat != null) material.SetTexture("_BaseMap", coat);
            // Breed index for the shader: 0 for both Holsteins, 1 for Angus, 2 for Blackbaldy.
            material.SetFloat("_Breed", dairy ? 0 : breed == CowBreed.Angus ? 1 : 2);
        }
    }
}
