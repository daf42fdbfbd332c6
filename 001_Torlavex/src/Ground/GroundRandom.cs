/*
 * Derives repeatable pseudo-random values from a seed plus either a string key or an integer
 * lattice point, all through one integer mixing function. Keyed instances draw a short sequence by
 * mixing their fixed state with an incrementing counter, while lattice values are computed from
 * the coordinates alone and keep no state.
 */
using System.Runtime.CompilerServices;
using Torlavex.Play;

namespace Torlavex.Ground
{
    /// <summary>
    /// Small noise helpers for ground placement. Draws are keyed by name or by lattice point, so
    /// a value never depends on how many others were drawn before it. Hashing of names is
    /// delegated to the play draw helpers.
    /// </summary>
    public struct GroundRandom
    {
        private readonly uint state;
        /// <summary>
        /// Because GroundRandom is a struct, copying it copies the counter too, so a copy replays
        /// the same following draws.
        /// </summary>
        private uint counter;

        public GroundRandom(uint state)
        {
            this.state = state;
            counter = 0;
        }

        /// <summary>The site's seed, derived from its id. Everything downstream derives
        /// from this, so the stored site fully determines the generated world.</summary>
        public static uint SiteSeed(string siteId) => Draws.State(0x5EED2026u, "ground-site", siteId ?? "");

        public static GroundRandom For(uint seed, string stream, string key)
            => new GroundRandom(Draws.State(seed, stream, key));

        public static GroundRandom For(uint seed, uint stream, int x, int z)
            => new GroundRandom(Lattice(seed, stream, x, z));

        /// <summary>A lattice-defined value in [0, 1): the same (seed, stream, x, z) always gives the
        /// same number, whenever it is asked, so a loaded site regenerates identically.</summary>
        public static float LatticeValue(uint seed, uint stream, int x, int z)
            => ToUnit(Lattice(seed, stream, x, z));

        /// <summary>
        /// Each coordinate is scaled, mixed and folded into the next mix, so swapping x and z or
        /// changing the stream gives an unrelated value.
        /// </summary>
        private static uint Lattice(uint seed, uint stream, int x, int z)
            => Mix(seed ^ Mix((uint)(x * unchecked((int)0x9E3779B1)) ^ Mix((uint)(z * unchecked((int)0x85EBCA77)) ^ Mix(stream + 0x632BE5ABu))));

        /// <summary>Value in [0, 1) for the next point, unique per call, repeatable for a key.</summary>
        public float Next() { counter++; return ToUnit(Mix(state ^ (counter * 0x9E3779B9u))); }
        public float Range(float min, float max) => min + (max - min) * Next();
        /// <summary>
        /// Clamps to count - 1 in case float rounding of Next() * count reaches count.
        /// </summary>
        public int Int(int count) { int n = (int)(Next() * count); return n < count ? n : count - 1; }

        /// <summary>Value in [-1, 1): an approximate bell curve, for jittering a scale gently.</summary>
        public float Centered() => Next() + Next() - 1f;

        /// <summary>
        /// Keeps the top 24 bits, which a float holds exactly, so the result is a multiple of 2^-24
        /// below one: 0xFFFFFFFF gives (2^24 - 1) / 2^24.
        /// </summary>
        private static float ToUnit(uint h) => (h >> 8) * (1f / 16777216f);

        /// <summary>
        /// Alternating xor-shifts and multiplications by odd constants spread every input bit over
        /// the output; each step is invertible, so distinct inputs stay distinct.
        /// </summary>
        public static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u; h ^= h >> 16;
            return h;
        }
    }
}
