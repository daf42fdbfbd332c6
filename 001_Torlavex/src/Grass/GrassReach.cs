/*
 * Sets how grass thins with distance and how it is split between a fine pass and a coarse pass
 * whose instances count for CoarseShare each. Density stays at 1 out to Start and falls as the
 * inverse square beyond it. The fine pass hands over to the coarse one between 4 and 5 times
 * Start, and both fade out before End.
 */
using UnityEngine;

namespace Torlavex.Grass
{
    // The grass reach's distance schedule: the density by distance, the handoff from the fine
    // pass to the coarse one, the fade at the reach's end, and the coverage the two passes give.
    public readonly struct GrassReach
    {
        /// <summary>
        /// The distance out to which density stays at 1.
        /// </summary>
        public readonly float Start;
        public readonly float End;
        // The coarse pass's share of the density.
        public const float CoarseShare = 1 / 16f;
        public const float FineCell = 8f;
        public const float CoarseCell = 32f;
        public const float LeastFadeBand = 0.08f;

        public GrassReach(float start, float end)
        {
            Start = start;
            End = end;
        }

        public bool Enabled => Start > 0 && End > Start;
        public float HandoffStart => 4 * Start;
        public float HandoffEnd => 5 * Start;

        /// <summary>
        /// At twice Start, density is 0.25.
        /// </summary>
        public float Density(float d)
        {
            if (d <= Start) return 1;
            return Start * Start / (d * d);
        }

        // Fades the grass out over the last 30% of the reach.
        public float EndFade(float d) => 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.7f * End, End, d));

        // The fine pass's weight across the handoff band; the coarse pass takes the rest.
        public float FineWeight(float d) => 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(HandoffStart, HandoffEnd, d));
        public float FineKeep(float d) => Density(d) * FineWeight(d) * EndFade(d);
        /// <summary>
        /// Capped so the coarse pass keeps everything while density is at least CoarseShare.
        /// Density equals CoarseShare exactly at 4 × Start, so TotalDensity always equals Density ×
        /// EndFade.
        /// </summary>
        public float CoarseKeep(float d) => Mathf.Min(1, Density(d) / CoarseShare) * (1 - FineWeight(d)) * EndFade(d);
        public float TotalDensity(float d) => FineKeep(d) + CoarseKeep(d) * CoarseShare;

        // The width of the band over which an instance grows in, by its keep.
        public static float FadeBand(float keep) => Mathf.Max(0.3f * keep, LeastFadeBand);

        /// <summary>
        /// Ranks at or below keep − band grow in full, and ranks at or above keep are hidden; keep
        /// 0.5 (band 0.15) with rank 0.4 gives 0.67.
        /// </summary>
        public static float Grow(float keep, float rank) => Mathf.Clamp01((keep - rank) / FadeBand(keep));

        // The mean of Grow over ranks from 0 to keep, in closed form.
        public static float FadeArea(float keep)
        {
            if (keep <= 0) return 0;
            var band = FadeBand(keep);
            // Keep 1 gives band 0.3 and a result of 0.8, while keep 0.05 sits under the 0.08 floor
            // and gives 0.13.
            if (keep < band) return keep * keep / (3 * band * band);
            return 1 - 2f / 3 * band / keep;
        }

        public float Coverage(float d)
        {
            var fine = FineKeep(d);
            var coarse = CoarseKeep(d);
            // Dividing by FadeArea(1) makes full fine density count as coverage 1.
            var represented = (fine * FadeArea(fine) + coarse * CoarseShare * FadeArea(coarse)) / FadeArea(1);
            return Mathf.Min(1, represented);
        }

        // What the shader reads: zeros unless a reach is set.
        public Vector4 Vector => Enabled ? new Vector4(Start, 0, End, 1) : Vector4.zero;
    }
}
