/*
 * Packs a plant's visible growth state into 16 bits: grass eighths 0..7, fertiliser thirds 0..3, a
 * raised flag, and foot reach 0..511. Equality and hashing compare those bits only. Every
 * construction path clamps each field, and foot reach is zeroed unless the plant is raised.
 */
using System;

namespace Torlavex.Vegetation
{
    public readonly struct GrowthLook : IEquatable<GrowthLook>
    {
        public readonly byte GrassEighths;
        public readonly byte FertilizerThirds;
        public readonly bool Raised;
        public readonly ushort FootReach;
        public const float FootReachStep = 0.02f;
        public const int MaxFootReach = 511;
        public const int MaxGrassEighths = 7;
        public const int MaxFertilizerThirds = 3;
        public static readonly GrowthLook None;

        public GrowthLook(int grassEighths, bool fertilized, bool raised = false, int footReach = 0)
            : this(grassEighths, fertilized ? (byte)MaxFertilizerThirds : (byte)0, raised, footReach) { }

        private GrowthLook(int grassEighths, byte fertilizerThirds, bool raised, int footReach)
        {
            GrassEighths = (byte)Math.Clamp(grassEighths, 0, MaxGrassEighths);
            FertilizerThirds = (byte)Math.Clamp((int)fertilizerThirds, 0, MaxFertilizerThirds);
            Raised = raised;
            FootReach = raised ? (ushort)Math.Clamp(footReach, 0, MaxFootReach) : (ushort)0;
        }

        public static GrowthLook Drawn(int grassEighths, int fertilizerThirds, bool raised = false, int footReach = 0)
        {
            return new GrowthLook(grassEighths, (byte)Math.Clamp(fertilizerThirds, 0, MaxFertilizerThirds), raised, footReach);
        }

        public bool Fertilized => FertilizerThirds > 0;

        public GrowthLook WithRaised(bool raised, int footReach = 0)
        {
            return new GrowthLook(GrassEighths, FertilizerThirds, raised, footReach);
        }

        /// <summary>
        /// Fades grass and fertiliser linearly over the last 65-unit stage before the final one.
        /// With 5 stages, kept is (260 - age) / 65 clamped to 0..1. At age 227.5 kept is 0.5, so 7
        /// eighths becomes 4 (rounded away from zero). Raised and foot reach are unchanged.
        /// </summary>
        public GrowthLook WhileGrowing(float growthAge, int stageCap)
        {
            int Share(int full, double kept) => (int)Math.Round(full * kept, MidpointRounding.AwayFromZero);

            if (GrassEighths == 0 && FertilizerThirds == 0) return this;
            double stageLength = 65d;
            int stages = stageCap <= 0 ? 5 : Math.Clamp(stageCap, 1, 5);
            double kept = Math.Clamp(((stages - 1) * stageLength - growthAge) / stageLength, 0d, 1d);
            return new GrowthLook(Share(GrassEighths, kept), (byte)Share(FertilizerThirds, kept), Raised, FootReach);
        }

        /// <summary>
        /// A grass factor of 1 gives 0 eighths, 0.5 gives 4, and 0 gives 8, which is clamped to 7.
        /// </summary>
        public static GrowthLook Of(double grassFactor, bool fertilized)
        {
            return new GrowthLook((int)Math.Round((1d - grassFactor) * 8d, MidpointRounding.AwayFromZero), fertilized, false, 0);
        }

        /// <summary>
        /// Grass in bits 0-2, fertiliser in 3-4, raised in 5, foot reach in 6-14. Grass 5,
        /// fertiliser 3, raised, reach 2 gives 5 | 24 | 32 | 128 = 189.
        /// </summary>
        public ushort Bits => (ushort)(GrassEighths | FertilizerThirds << 3 | (Raised ? 32 : 0) | FootReach << 6);

        public bool IsNone => Bits == 0;

        public bool Equals(GrowthLook other) => Bits == other.Bits;

        public override bool Equals(object other) => other is GrowthLook look && Equals(look);

        public override int GetHashCode() => Bits;

        public static bool operator ==(GrowthLook a, GrowthLook b) => a.Equals(b);

        public static bool operator !=(GrowthLook a, GrowthLook b) => !a.Equals(b);

        public override string ToString()
        {
            if (IsNone) return "healthy";
            string fertilizer = FertilizerThirds == MaxFertilizerThirds ? ", fertilized"
                : Fertilized ? string.Format(", fertilized {0}/3", FertilizerThirds) : "";
            return string.Format("grass slowing {0}/8{1}", GrassEighths, fertilizer);
        }
    }
}
