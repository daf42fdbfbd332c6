/*
 * Runs a fixed regression check. Each check plant is built from the given rig on a synthetic
 * sloping ground and simulated for a fixed number of steps. Its final pose hash and body count are
 * folded into one 64-bit value, to compare with ExpectedHash.
 */
using System;
using Torlavex.Play;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>
    /// A fixed check of the fall simulation: a few plants built from one rig on a
    /// sloping test ground, run and folded into a single hash.
    /// </summary>
    public static class FallRigTest
    {
        // The rig checked, its rotation, and the hash the check is expected to give.
        public const string Species = "kiawe";
        public const int Variant = 0;
        public const int Stage = 4;
        public const double Rotation = 1.25;
        public const ulong ExpectedHash = 6305845270556689083UL;

        public static FallGround Ground()
        {
            F[] heights = new F[129 * 129];
            for (int r = 0; r < 129; r++)
            {
                for (int c = 0; c < 129; c++)
                {
                    // A slope of −1/40 per column, zero at column 64, plus a small repeating bump
                    // of −0.02 to 0.02 from (7c + 13r) mod 5.
                    heights[r * 129 + c] = F.Ratio(-(c - 64), 40)
                        + F.Ratio((c * 7 + r * 13) % 5 - 2, 100);
                }
            }
            // 129 samples at 0.5 spacing starting at −32 cover −32 to 32 on both axes.
            return new FallGround(F.Int(-32), F.Int(-32), F.Half, 129, 129, heights);
        }

        /// <summary>The simulation start for one plant on the test ground.</summary>
        public static FallStart Build(FallRig rig, string plantId, bool ownLean = false)
        {
            return FallSetup.Build(rig, new FallInputs
            {
                plantId = plantId,
                ownLean = ownLean,
                bearing = FallenTrees.Bearing(plantId),
                yawTurn16 = FallSetup.YawTurn16(Rotation),
                scale = F.One
            }, Ground());
        }

        /// <summary>
        /// Runs every check plant, then the second one again with its own lean, and folds
        /// each run's pose hash and body count into one hash.
        /// </summary>
        public static ulong Run(FallRig rig)
        {
            ulong h = 0xCBF29CE484222325UL;
            foreach (string id in PlantIds)
            {
                h = Mix(h, Build(rig, id));
            }
            // The second plant runs again with its own lean, so the hash covers both lean modes.
            return Mix(h, Build(rig, PlantIds[1], true));
        }

        private static ulong Mix(ulong h, FallStart start)
        {
            // A fixed run of 720 steps; its return value is folded in as the body count.
            int bodies = start.Run(720, null);
            // Xor in, then multiply, so the order of the plants changes the result.
            return (h ^ start.sim.PoseHash() ^ (ulong)bodies) * 0x100000001B3UL;
        }

        public static readonly string[] PlantIds =
        {
            "fall-check-kiawe-6", "fall-check-kiawe-3", "fall-check-kiawe-65"
        };
    }
}
