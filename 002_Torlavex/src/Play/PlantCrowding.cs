/*
 * Validates plants given as an integer centre, radius and size, and measures how far each
 * neighbour's circle reaches into a plant's circle. It then splits that contested part by a
 * sharing rule and sums the parts over all neighbours. ContestedMilli gives the raw overlap share,
 * TakenMilli applies a Sharing rule to it, and CrowdingMilli and KeptMilli total the neighbours
 * and cap the result at Whole. The bounds on offsets, radii and sizes keep every intermediate
 * product well inside a long.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.Play {

    /// How much of a plant's ground circle its neighbours take away, in
    /// thousandths of the circle, computed with integer arithmetic only.
    /// Positions and radii are whole centimetres.
    public static class PlantCrowding {
        /// The whole circle, in thousandths.
        public const int Whole = 1000;
        /// The largest radius, in centimetres.
        public const int MaxRadiusCm = 100000;

        /// The largest x or z a plant's centre may have, either way, in
        /// centimetres.
        public const int MaxOffsetCm = 10000000;

        /// The largest size a plant may have.
        public const int MaxSize = 1000000000;

        /// How two plants split the ground their circles share.
        public enum Sharing {
            /// A taller neighbour takes the shared ground outright, an equal
            /// one takes half, a shorter one none.
            Taller,
            /// A neighbour takes its share of the two plants' total size.
            BySize,
            /// A neighbour takes half, whatever the sizes.
            Equal,
        }

        /// The sharing rule a name spells out.
        public static Sharing SharingOf(string name) {
            switch (name) {
                case "taller":
                    return Sharing.Taller;
                case "by-size":
                    return Sharing.BySize;
                case "equal":
                    return Sharing.Equal;
                default:
                    throw new ArgumentException("Unknown crowding rule \"" + name
                                                                           + "\". Use taller, by-size or equal.");
            }
        }

        /// The floor of the square root of a non-negative integer: the
        /// floating-point root, nudged down and up so the two whiles absorb
        /// whatever the float round trip got wrong.
        private static long Root(long value) {
            // Math.Sqrt on a large long can come out one off after the round trip through double,
            // and the two loops correct that. For 8 the guess is 2, which both loops leave as it
            // is because 4 <= 8 < 9.
            long guess = (long)Math.Floor(Math.Sqrt(value));
            while (guess * guess > value)
                guess--;
            while ((guess + 1) * (guess + 1) <= value)
                guess++;
            return guess;
        }

        private static void Check(Plant plant, string what) {
            // Every bound is checked before any arithmetic. A radius below 1 is refused, which
            // also keeps the own.R * own.R divisor in ContestedMilli from being zero.
            if (plant.X > MaxOffsetCm || plant.X < -MaxOffsetCm || plant.Z > MaxOffsetCm || plant.Z < -MaxOffsetCm
                || plant.R < 1 || plant.R > MaxRadiusCm || plant.Size < 0 || plant.Size > MaxSize)
                throw new ArgumentException("Crowding needs " + what +
                                            " as (x, z, r, size) in whole centimetres: r from 1 to " +
                                            MaxRadiusCm +
                                            ", size from 0 to " + MaxSize + ".");
        }

        private static void CheckSharing(Sharing sharing) {
            // An enum variable can hold any integer cast to it, so a value outside the three named
            // rules is refused here.
            if (sharing != Sharing.Taller && sharing != Sharing.BySize && sharing != Sharing.Equal)
                throw new ArgumentException("Unknown crowding rule " + sharing + ".");
        }

        /// What fraction of `own`'s circle another plant's circle reaches
        /// into, in thousandths. The overlap depth m is the sum of the radii
        /// less the centres' distance, capped at the smaller circle's
        /// diameter; none when it is not positive.
        public static int ContestedMilli(Plant own, Plant other) {
            Check(own, "a plant");
            Check(other, "a neighbour");
            long dx = other.X - own.X;
            long dz = other.Z - own.Z;
            long radius = Math.Min(own.R, other.R);
            long diameter = 2 * radius;
            // Root floors the distance, which can raise m by less than one centimetre. Capping at
            // the smaller diameter counts a circle lying wholly inside the other as fully covered:
            // radii 200 and 100 at distance 0 give 300, which is capped to 200.
            long m = Math.Min(diameter, own.R + other.R - Root(dx * dx + dz * dz));
            if (m <= 0)
                return 0;
            // The first factor runs from 0 to 1000 as m grows toward the diameter. Multiplying by
            // the smaller radius squared over own's radius squared scales it to own's area. Two
            // radius-100 circles 100 apart give m = 100, diameter 200, 1000*100*300/80000 = 375,
            // and 375 after scaling. Own radius 200 with a radius-100 circle at its centre gives
            // 1000, times 10000/40000, which is 250. Dividing before scaling floors the first
            // factor to a whole thousandth.
            return (int)((1000 * m * (m + diameter) / (2 * diameter * diameter)) * radius * radius
                         / (own.R * own.R));
        }

        /// What one neighbour takes away from `own`'s circle in thousandths,
        /// under the given sharing rule.
        public static int TakenMilli(Plant own, Plant other, Sharing sharing) {
            CheckSharing(sharing);
            int contested = ContestedMilli(own, other);
            switch (sharing) {
                case Sharing.Taller:
                    // Equal sizes give delta 0 and half the contested part. Only a strictly taller
                    // neighbour takes all of it.
                    long delta = other.Size - own.Size;
                    if (delta < 0)
                        return 0;
                    return delta > 0 ? contested : contested / 2;
                case Sharing.Equal:
                    return contested / 2;
                case Sharing.BySize:
                    long total = own.Size + other.Size;
                    // Two plants of size zero split evenly instead of dividing by zero. Otherwise,
                    // sizes 1 and 3 with contested 400 give the neighbour 400*3/4 = 300.
                    return total == 0 ? contested / 2 : (int)(contested * other.Size / total);
                default:
                    throw new ArgumentException("Unknown crowding rule " + sharing + ".");
            }
        }

        /// The fraction of `own`'s circle its neighbours take away from it
        /// in thousandths: the sum of each one's taken fraction, capped at
        /// Whole.
        public static int CrowdingMilli(Plant own, IReadOnlyList<Plant> neighbours, Sharing sharing) {
            // own and sharing are checked here as well as in ContestedMilli, because with no
            // neighbours the loop never reaches those checks. An empty list gives 0.
            Check(own, "a plant");
            CheckSharing(sharing);
            long taken = 0;
            for (int i = 0; i < neighbours.Count; i++)
                taken += TakenMilli(own, neighbours[i], sharing);
            return (int)Math.Min(Whole, taken);
        }

        /// What stays of `own`'s circle after its neighbours' share, in
        /// thousandths.
        public static int KeptMilli(Plant own, IReadOnlyList<Plant> neighbours, Sharing sharing) {
            // The result always lies between 0 and Whole because CrowdingMilli is capped. A plant
            // with no neighbours keeps all 1000.
            return Whole - CrowdingMilli(own, neighbours, sharing);
        }

        /// A plant: its circle's centre and radius in whole centimetres, and
        /// its size.
        public readonly struct Plant {
            /// Its circle's centre, its circle's radius, and its size.
            public readonly long X, Z, R, Size;

            public Plant(long x, long z, long r, long size) {
                X = x;
                Z = z;
                R = r;
                Size = size;
            }
        }
    }
}
