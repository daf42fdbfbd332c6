/*
 * Plays the seed bank's sounds and counts each kind. Ding, Flip and Withdraw each raise their
 * public counter, then pass Tones.Sound a clip name made from a stem and a take number. The number
 * of takes for each stem is found once by probing Resources and kept in a private field, so later
 * calls load nothing.
 */
using System;
using Torlavex.Play;
using UnityEngine;

namespace Torlavex.UI
{
    /// <summary>The sounds of the seed bank's own work: bringing a seed aboard, turning the packet
    /// over, taking the seeds out. Each kind steps through its own run of takes.</summary>
    public static class SeedBankSounds
    {
        /// <summary>
        /// -1 means not yet counted. Takes replaces it with a count of at least one and never
        /// counts again.
        /// </summary>
        private static int dingTakes = -1, flipTakes = -1;

        /// <summary>Bringing seeds on board as the list drains. The count of seeds this pass has
        /// brought aboard picks the take; past the last take the last one repeats.</summary>
        public static int Dings { get; private set; }

        public static void Ding(int run)
        {
            Dings++;
            // Clamp keeps the take in 1..takes: with 4 takes, run 0 plays take 1 and run 9 plays
            // take 4.
            Tones.Sound("seedbank-ding-" + Mathf.Clamp(run, 1, Takes("seedbank-ding", ref dingTakes)));
        }

        /// <summary>A packet being turned over; the seed's place in the whole bag picks the take,
        /// so the takes go round by a stride instead of turn by turn.</summary>
        public static int Flips { get; private set; }

        public static void Flip(int index)
        {
            Flips++;
            int took = Takes("seedbank-flip", ref flipTakes);
            // The take is (index × stride) % takes + 1. With 6 takes the stride is 5, so indices
            // 0, 1 and 2 play takes 1, 6 and 5.
            Tones.Sound("seedbank-flip-" + (1 + index * Stride(took) % took));
        }

        /// <summary>Seeds leaving the bag for the pick.</summary>
        public static int Withdraws { get; private set; }

        public static void Withdraw()
        {
            Withdraws++;
            Tones.Sound("seedbank-withdraw");
        }

        /// <summary>How many takes of a sound there are, counted once by loading them from 1 up
        /// (at most 32); never less than one.</summary>
        private static int Takes(string stem, ref int takes)
        {
            if (takes > 0) return takes;
            takes = 0;
            while (takes < 32 && Resources.Load<AudioClip>("Sounds/" + stem + "-" + (takes + 1)) != null) takes++;
            // The floor of one means the Clamp in Ding and the modulo in Flip never get zero, even
            // when no clip loads.
            return takes = Math.Max(1, takes);
        }

        /// <summary>The first of 3, 5 and 7 that shares no factor with the number of takes and is
        /// smaller than it, so the steps visit every take; otherwise 1.</summary>
        private static int Stride(int takes)
        {
            int Gcd(int d, int e) { return e == 0 ? d : Gcd(e, d % e); }
            foreach (int s in new[] { 3, 5, 7 })
                if (Gcd(s, takes) == 1 && s < takes) return s;
            return 1;
        }
    }
}
