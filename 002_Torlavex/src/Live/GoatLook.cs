/*
 * Derives a goat's coat colours, pattern and body proportions from its id. The id is hashed into
 * the seed of a small xorshift generator, and successive draws pick sex, pattern, colours and
 * sizes. The same id always gives the same look only while the sequence of draws in For stays
 * unchanged; inserting, removing or reordering a draw changes every later value.
 */
using System;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>One goat's look, derived deterministically from its id.</summary>
    public readonly struct GoatLook
    {
        public readonly Color coatA;
        public readonly Color coatB;
        public readonly Color points;
        public readonly Color light;
        public readonly int pattern;
        public readonly float patch;
        public readonly float seed;
        public readonly float pointStrength;
        public readonly float horns;
        public readonly float beard;
        public readonly float ears;
        public readonly float size;
        public readonly bool buck;

        GoatLook(Color coatA, Color coatB, Color points, Color light, int pattern, float patch,
            float seed, float pointStrength, float horns, float beard, float ears, float size, bool buck)
        {
            this.coatA = coatA;
            this.coatB = coatB;
            this.points = points;
            this.light = light;
            this.pattern = pattern;
            this.patch = patch;
            this.seed = seed;
            this.pointStrength = pointStrength;
            this.horns = horns;
            this.beard = beard;
            this.ears = ears;
            this.size = size;
            this.buck = buck;
        }

        static readonly Color Black = new Color(0.08f, 0.065f, 0.055f);
        static readonly Color DarkBrown = new Color(0.26f, 0.14f, 0.075f);
        static readonly Color Red = new Color(0.48f, 0.24f, 0.11f);
        static readonly Color Tan = new Color(0.64f, 0.47f, 0.29f);
        static readonly Color Cream = new Color(0.84f, 0.78f, 0.66f);
        static readonly Color Grey = new Color(0.42f, 0.36f, 0.3f);

        public static GoatLook For(string id)
        {
            var random = new PresentationRandom(Hash(id));
            // About 40% of ids give a buck, which gets bigger horns, a certain beard and a larger
            // size below.
            var buck = random.Next() < 0.4f;
            // The pattern is 1 below 0.3, 2 up to 0.6, 0 up to 0.85 and 3 otherwise. Each branch
            // draws a different number of values, so all later values depend on the branch taken.
            var roll = random.Next();
            Color coat, coatB = Cream, points = Black, light = new Color(0.8f, 0.7f, 0.55f);
            int pattern;
            float pointStrength = 0.25f;
            if (roll < 0.3f) { pattern = 1; coat = random.Next() < 0.5f ? Red : Tan; pointStrength = 0.85f + 0.15f * random.Next(); }
            else if (roll < 0.6f) { pattern = 2; var coatRoll = random.Next(); coat = coatRoll < 0.4f ? Black : coatRoll < 0.7f ? DarkBrown : coatRoll < 0.9f ? Red : Tan; pointStrength = 0.2f; }
            else if (roll < 0.85f) { pattern = 0; var coatRoll = random.Next(); coat = coatRoll < 0.35f ? Black : coatRoll < 0.55f ? DarkBrown : coatRoll < 0.72f ? Cream : coatRoll < 0.87f ? Tan : Grey; pointStrength = coat == Cream ? 0 : 0.35f; if (coat == Black) light = new Color(0.3f, 0.24f, 0.2f); }
            else { pattern = 3; coat = random.Next() < 0.6f ? Black : DarkBrown; coatB = random.Next() < 0.5f ? Tan : Cream; }
            // Brightness of 0.88..1.06 scales only the main coat, after the Cream comparison
            // above; the new colour has alpha 1.
            var brightness = 0.88f + 0.18f * random.Next();
            coat = new Color(coat.r * brightness, coat.g * brightness, coat.b * brightness);
            var horns = buck ? 0.85f + 0.3f * random.Next() : 0.35f + 0.35f * random.Next();
            // Bucks get 0.8..1.15; does get a beard of 0.45..0.75 with chance 0.3, and otherwise
            // none.
            var beard = buck ? 0.8f + 0.35f * random.Next() : random.Next() < 0.3f ? 0.45f + 0.3f * random.Next() : 0f;
            var size = (buck ? 1.03f : 0.96f) + 0.06f * random.Next();
            // Arguments are evaluated left to right, so patch, seed and ears are drawn in that
            // order.
            return new GoatLook(coat, coatB, points, light, pattern, 0.25f + 0.6f * random.Next(), random.Next() * 50f, pointStrength, horns, beard, 0.9f + 0.25f * random.Next(), size, buck);
        }

        public static uint Hash(string id) => GoatMotion.IdHash(id);
    }

    /// <summary>
    /// A value type: copying it copies its state, so a copy repeats the same sequence
    /// independently.
    /// </summary>
    public struct PresentationRandom
    {
        uint state;

        public PresentationRandom(uint seed)
        {
            // Xorshift state zero would stay zero forever, so a zero seed is replaced by a fixed
            // nonzero value.
            state = seed == 0 ? 0x9e3779b9u : seed;
        }

        public float Next()
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // Keeps the top 24 bits and divides by 2^24, giving values in [0, 1).
            return (state >> 8) / 16777216f;
        }

        public float Range(float min, float max)
        {
            // Returns a value in [min, max).
            return min + (max - min) * Next();
        }
    }
}
