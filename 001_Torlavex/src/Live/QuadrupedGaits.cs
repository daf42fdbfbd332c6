/*
 * Describes a four-legged gait as a set of numbers and picks one for a given speed. Species
 * factories fill walk, trot and gallop plus the speeds where each gives way; At asks Between for
 * two neighbouring gaits and a smoothstep weight inside a blendWidth band centred on trotFrom or
 * gallopFrom, and Blend lerps every field into one Gait. Scaled derives copies for a larger body.
 * The static helpers treat phase as cycles: Fraction wraps into [0,1), Middle averages the short
 * way (0.9 and 0.1 give 1.0, left unwrapped), Retime remaps a phase when offsets change and
 * InStance tests planting.
 */
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>Walk, trot and gallop for a four-legged prop: the same four
    /// footfalls, placed three ways, and blended by speed.
    /// <para>Everything here is pure: speeds and phases in, gaits out. No
    /// transforms.</para></summary>
    public sealed class QuadrupedGaits
    {
        /// <summary>The four feet's offsets, in cycles, and the shape of the
        /// gait that moves them.</summary>
        public sealed class Gait
        {
            public string name;
            /// <summary>
            /// Offsets are phases, so 1.00 acts as 0; Blend lerps them straight, not the short way
            /// round.
            /// </summary>
            public float[] offsets = new float[4]; // one per foot, in cycles
            /// <summary>
            /// InStance counts a foot planted while (phase − offset), wrapped, is below duty:
            /// offset 0.5 with duty 0.45 is planted at phase 0.8 (0.3) and lifted at phase 0.2
            /// (0.7).
            /// </summary>
            public float duty;                     // fraction of the cycle a foot is planted
            public float frequencyBase;            // cycles per second at rest...
            public float frequencySlope;           // ...and what a unit of speed adds
            public float stepHeight;               // how high a foot lifts
            public float bob;                      // the body's bob
            public float spineFlex;                // how much the spine flexes
            public float headNod;                  // the head's nod
            public float gallop;                   // [0,1]: how much of a gallop this is
            public float sway;                     // side-to-side sway
            public float rock;                     // rocking
            public float girdleYaw;                // twist of the girdles around the vertical
            public float girdleRoll;               // twist of the girdles around the spine
            public float sideShift;                // sideways shift of the body
            public float vault;                    // how high the body rides
            /// <summary>
            /// Blend derives vaultUp and vaultDown from vault; the factories leave both at 0.
            /// </summary>
            public float vaultUp;                  // the upward part of vault
            public float vaultDown;                // the downward part of vault
            public float crouchFore;               // crouch at the fore legs
            public float crouchHind;               // crouch at the hind legs
            public float bounceFore;               // bounce at the fore legs
            public float bounceHind;               // bounce at the hind legs
            public float bounceRise;               // the rise of the bounce
            public float backSag;                  // sag of the back
            public float neckDip;                  // dip of the neck
            public float reachDip;                 // dip while reaching

            /// <summary>The footstep frequency at this speed, in cycles per second.</summary>
            public float Frequency(float speed)
            {
                // Negative speeds count as zero, so the frequency never drops below frequencyBase;
                // the dog's walk at speed 1 gives 0.75 + 0.77 = 1.52.
                return frequencyBase + frequencySlope * Mathf.Max(0f, speed);
            }

            public Gait Copy()
            {
                // MemberwiseClone would share the offsets array, so it is cloned; otherwise
                // writing a copy's offsets would change the original.
                var g = (Gait)MemberwiseClone();
                g.offsets = (float[])offsets.Clone();
                return g;
            }
        }

        /// <summary>
        /// walk, trot and gallop stay null until set, as the factories below do.
        /// </summary>
        public QuadrupedGaits() { }

        /// <summary>The dog's gaits.</summary>
        public static QuadrupedGaits Dog() { var g = new QuadrupedGaits {
            walk = new Gait { name = "walk", offsets = new float[] { 0.16f, 0.66f, 0f, 0.50f },
                duty = 0.65f, frequencyBase = 0.75f, frequencySlope = 0.77f,
                stepHeight = 0.09f, bob = 0f, spineFlex = 0f, headNod = 0.035f, sway = 0.008f,
                    girdleYaw = 0.16f, girdleRoll = 0.055f, sideShift = 0.012f, vault = 0.040f,
                    crouchFore = 0.035f, crouchHind = 0.035f, backSag = 0.22f, neckDip = 0.085f },
            trot = new Gait { name = "trot", offsets = new float[] { 0.50f, 1.00f, 0f, 0.50f },
                duty = 0.45f, frequencyBase = 1.12f, frequencySlope = 0.46f,
                stepHeight = 0.25f, bob = 0f, spineFlex = 0f, headNod = 0.012f, sway = 0.004f,
                    girdleYaw = 0.11f, girdleRoll = 0.035f, sideShift = 0.0115f, vault = 0f,
                    crouchFore = 0.0350f, crouchHind = 0.0350f, bounceFore = 0.0250f, bounceHind = 0.033f, backSag = 0.14f, neckDip = 0.035f },
            gallop = new Gait { name = "gallop", offsets = new float[] { 0.14f, 1.34f, 0f, 0.84f },
                duty = 0.28f, frequencyBase = 2.30f, frequencySlope = 0.08f,
                stepHeight = 0.56f, bob = 0f, spineFlex = 0.68f, headNod = 0.090f,
                    gallop = 1f, rock = 0.056f, girdleYaw = 0.04f, girdleRoll = 0.02f,
                    bounceFore = 0.036f, bounceHind = 0.095f, neckDip = 0.37f },
            trotFrom = 1.35f, gallopFrom = 2.90f };
            // Only trotFrom and gallopFrom are set, so blendWidth stays 0.35: walk–trot blending
            // covers speeds 1.175 to 1.525, trot–gallop 2.725 to 3.075. In the trot, slots 1 and 2
            // share a phase (1.00 wraps to 0), as do 0 and 3.
            return g; }
        /// <summary>The goat's gaits.</summary>
        public static QuadrupedGaits Goat() { var g = new QuadrupedGaits {
            walk = new Gait { name = "walk", offsets = new float[] { 0.25f, 0.75f, 0f, 0.50f },
                duty = 0.62f, frequencyBase = 0.75f, frequencySlope = 0.75f,
                stepHeight = 0.120f, bob = 0.006f, spineFlex = 0.010f, headNod = 0.030f },
            trot = new Gait { name = "trot", offsets = new float[] { 0.50f, 1.00f, 0f, 0.50f },
                duty = 0.45f, frequencyBase = 1.40f, frequencySlope = 0.35f,
                stepHeight = 0.180f, bob = 0.012f, spineFlex = 0.020f, headNod = 0.040f },
            gallop = new Gait { name = "gallop", offsets = new float[] { 0.52f, 1.42f, 0f, 0.10f },
                duty = 0.30f, frequencyBase = 2.00f, frequencySlope = 0.15f,
                stepHeight = 0.240f, bob = 0.025f, spineFlex = 0.120f, headNod = 0.060f, gallop = 1f },
            trotFrom = 1.1f, gallopFrom = 3.2f };
            // The goat's gaits set only the basic fields, leaving the rest at 0; walk–trot
            // blending covers 0.925 to 1.275.
            return g; }
        /// <summary>The shared walk/trot/gallop shape for a cow, with its own thresholds.</summary>
        public static QuadrupedGaits Cow() { var g = new QuadrupedGaits {
            walk = new Gait { name = "walk", offsets = new float[] { 0.25f, 0.75f, 0f, 0.50f },
                duty = 0.62f, frequencyBase = 0.20f, frequencySlope = 0.60f,
                stepHeight = 0.10f, bob = 0f, spineFlex = 0f, headNod = 0.06f, sway = 0.010f,
                    girdleYaw = 0.05f, girdleRoll = 0.02f, sideShift = 0.015f,
                    vault = 0.02f, crouchFore = 0.04f, crouchHind = 0.05f },
            trot = new Gait { name = "trot", offsets = new float[] { 0.50f, 1.00f, 0f, 0.50f },
                duty = 0.45f, frequencyBase = 0.80f, frequencySlope = 0.20f,
                stepHeight = 0.15f, bob = 0f, spineFlex = 0f, headNod = 0.03f, sway = 0.005f,
                    girdleYaw = 0.04f, girdleRoll = 0.02f, sideShift = 0.005f, vault = -0.02f, crouchFore = 0.04f, crouchHind = 0.04f },
            gallop = new Gait { name = "gallop", offsets = new float[] { 0.52f, 1.42f, 0f, 0.10f },
                duty = 0.30f, frequencyBase = 1.40f, frequencySlope = 0.10f,
                stepHeight = 0.20f, bob = 0.02f, spineFlex = 0.05f, headNod = 0.050f,
                    gallop = 1f },
            trotFrom = 1.6f, gallopFrom = 6f };
            // The cow's trot vault is negative, so in a walk–trot blend vaultUp comes only from
            // the walk and vaultDown only from the trot.
            return g; }
                /// <summary>The same gaits for a body <paramref name="size"/> times as
                /// large: frequencies fall, distances grow with the size, and the
                /// gait thresholds and blend width with its square root.</summary>
                public QuadrupedGaits Scaled(float size)
                {
                    // The negated test also rejects NaN, which fails every comparison.
                    if (!(size > 0f)) throw new System.ArgumentOutOfRangeException(
                        nameof(size), size, "A dog's size beside Bridge must be above 0.");
                    float root = Mathf.Sqrt(size);
                    // Only the fields set below change; stepHeight, sway, headNod, spineFlex and
                    // the others are copied unchanged.
                    Gait Scale(Gait g)
                    {
                        var copy = g.Copy();
                        // With size 4, root is 2: the dog's walk base 0.75 becomes 0.375 and its
                        // slope 0.77 becomes 0.1925.
                        copy.frequencyBase /= root;
                        copy.frequencySlope /= size;
                        copy.bob *= size;
                        copy.sideShift *= size;
                        copy.vault *= size;
                        copy.crouchFore *= size;
                        copy.crouchHind *= size;
                        copy.bounceFore *= size;
                        copy.bounceHind *= size;
                        return copy;
                    }

                    // Thresholds and the blend band grow by the root, so the dog's trotFrom 1.35
                    // becomes 2.7 at size 4. Every gait is a copy, so this instance is left as it
                    // was.
                    var scaled = new QuadrupedGaits { walk = Scale(walk), trot = Scale(trot), gallop = Scale(gallop),
                        trotFrom = trotFrom * root, gallopFrom = gallopFrom * root,
                        blendWidth = blendWidth * root };
                    return scaled;
                }
        public Gait walk;
        public Gait trot;
        public Gait gallop;
        /// <summary>
        /// The factories override trotFrom and gallopFrom; none sets blendWidth.
        /// </summary>
        public float trotFrom = 1.55f;  // the speed where the walk gives way to the trot
        public float gallopFrom = 3.10f; // the speed where the trot gives way to the gallop
        public float blendWidth = 0.35f; // the range of speeds over which two gaits blend

        /// <summary>
        /// Passing into reuses that Gait instead of allocating one; Blend overwrites every field,
        /// so nothing it held before survives. Its offsets need at least four entries.
        /// </summary>
        public Gait At(float speed, Gait into = null)
        {
            var (a, b, t) = Between(speed);
            return Blend(a, b, t, into ?? new Gait());
        }

        /// <summary>Which two gaits <paramref name="speed"/> lies between, and how far.
        /// A blend keeps the change of gait from showing as a hop.</summary>
        public (Gait from, Gait to, float t) Between(float speed)
        {
            float half = blendWidth * 0.5f;
            // Branches are tested in order, so if the two bands overlapped the walk–trot one would
            // win. The dog at 1.35 is mid-band: (walk, trot, Smooth(0.5) = 0.5); at 2.0 it is
            // (trot, trot, 0).
            if (speed < trotFrom - half) return (walk, walk, 0f);
            if (speed < trotFrom + half) return (walk, trot, Smooth((speed - trotFrom + half) / blendWidth));
            if (speed < gallopFrom - half) return (trot, trot, 0f);
            if (speed < gallopFrom + half) return (trot, gallop, Smooth((speed - gallopFrom + half) / blendWidth));
            return (gallop, gallop, 0f);
        }

        /// <summary>
        /// Clamped to [0,1], with zero slope at both ends so a blend starts and finishes gently;
        /// 0.25 gives 0.15625.
        /// </summary>
        static float Smooth(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        public static Gait Blend(Gait a, Gait b, float t, Gait into)
        {
            // The name switches at the halfway point.
            into.name = t < 0.5f ? a.name : b.name;
            for (int i = 0; i < 4; ++i) into.offsets[i] = Mathf.Lerp(a.offsets[i], b.offsets[i], t);
            into.duty = Mathf.Lerp(a.duty, b.duty, t);
            into.frequencyBase = Mathf.Lerp(a.frequencyBase, b.frequencyBase, t);
            into.frequencySlope = Mathf.Lerp(a.frequencySlope, b.frequencySlope, t);
            into.stepHeight = Mathf.Lerp(a.stepHeight, b.stepHeight, t);
            into.bob = Mathf.Lerp(a.bob, b.bob, t);
            into.spineFlex = Mathf.Lerp(a.spineFlex, b.spineFlex, t);
            into.headNod = Mathf.Lerp(a.headNod, b.headNod, t);
            into.gallop = Mathf.Lerp(a.gallop, b.gallop, t);
            into.sway = Mathf.Lerp(a.sway, b.sway, t);
            into.rock = Mathf.Lerp(a.rock, b.rock, t);
            into.girdleYaw = Mathf.Lerp(a.girdleYaw, b.girdleYaw, t);
            into.girdleRoll = Mathf.Lerp(a.girdleRoll, b.girdleRoll, t);
            into.sideShift = Mathf.Lerp(a.sideShift, b.sideShift, t);
            into.vault = Mathf.Lerp(a.vault, b.vault, t);
            // Positive and negative vault blend apart: cow walk 0.02 to trot −0.02 at t = 0.5
            // gives vault 0, vaultUp 0.01 and vaultDown −0.01.
            into.vaultUp = Mathf.Lerp(Mathf.Max(a.vault, 0f), Mathf.Max(b.vault, 0f), t);
            into.vaultDown = Mathf.Lerp(Mathf.Min(a.vault, 0f), Mathf.Min(b.vault, 0f), t);
            into.crouchFore = Mathf.Lerp(a.crouchFore, b.crouchFore, t);
            into.crouchHind = Mathf.Lerp(a.crouchHind, b.crouchHind, t);
            into.bounceFore = Mathf.Lerp(a.bounceFore, b.bounceFore, t);
            into.bounceHind = Mathf.Lerp(a.bounceHind, b.bounceHind, t);
            into.bounceRise = Mathf.Lerp(a.bounceRise, b.bounceRise, t);
            into.backSag = Mathf.Lerp(a.backSag, b.backSag, t);
            into.neckDip = Mathf.Lerp(a.neckDip, b.neckDip, t);
            into.reachDip = Mathf.Lerp(a.reachDip, b.reachDip, t);
            return into;
        }

        /// <summary>The position in a looping phase, reduced to [0,1). Phases
        /// in this game are cycles rather than angles: a full turn *is* one
        /// step.</summary>
        public static float Fraction(float value) { return value - Mathf.Floor(value); }

        /// <summary>The middle between two phases along the *short* way
        /// round.</summary>
        public static float Middle(float a, float b) { return a + 0.5f * (Fraction(b - a + 0.5f) - 0.5f); }

        /// <summary>Carries a phase from one pair of hind and fore offsets to
        /// another: the hind offset lands on the new hind offset and the fore on
        /// the new fore, with a cubic in between. When either pair nearly
        /// coincides the phase is only shifted by the hind offsets.</summary>
        public static float Retime(float phase, float hindFrom, float foreFrom, float hindTo, float foreTo)
        {
            // A gap is the fore offset's lead over the hind, wrapped into [0,1). A gap within 0.01
            // of 0 or 1 means the two nearly coincide, and the phase is just shifted by the change
            // in hind offset.
            float gapFrom = Fraction(foreFrom - hindFrom);
            float gapTo = Fraction(foreTo - hindTo);
            if (gapFrom < 0.01f || gapFrom > 0.99f || gapTo < 0.01f || gapTo > 0.99f)
                return Fraction(phase - hindFrom + hindTo);
            // slope is the harmonic mean of how much each part of the cycle is stretched,
            // gapTo/gapFrom and (1 − gapTo)/(1 − gapFrom); gaps 0.5 to 0.25 give 2/(2 + 0.667) =
            // 0.75.
            float slope = 2f / (gapFrom / gapTo + (1f - gapFrom) / (1f - gapTo));
            // The phase measured from hindFrom, wrapped: −0.25 becomes 0.75.
            float local = Fraction(phase - hindFrom);
            float u, start, end, span;
            // The stretch from hind to fore maps onto [0, gapTo), the rest of the cycle onto
            // [gapTo, 1).
            if (local < gapFrom)
            {
                u = local / gapFrom;
                start = 0f;
                end = gapTo;
                span = gapFrom;
            }
            else
            {
                u = (local - gapFrom) / (1f - gapFrom);
                start = gapTo;
                end = 1f;
                span = 1f - gapFrom;
            }
            float u2 = u * u;
            float u3 = u2 * u;
            // u = 0 gives start and u = 1 gives end, so the hind lands on hindTo and the fore on
            // foreTo. With gaps 0.5 to 0.25 and local 0.25, u = 0.5: 0.5·0.25 + 0·… = 0.125.
            float mapped = (2f * u3 - 3f * u2 + 1f) * start + (3f * u2 - 2f * u3) * end
                         + (2f * u3 - 3f * u2 + u) * span * slope;
            // Shifted to the new hind offset and wrapped back into [0,1).
            return Fraction(hindTo + mapped);
        }

        /// <summary>Whether a foot with this offset is planted at this phase.</summary>
        public static bool InStance(float phase, float offset, float duty) { return Fraction(phase - offset) < duty; }
    }

}
