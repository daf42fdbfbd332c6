/*
 * Turns a seed, a stream name and a key into a 32-bit state, then turns a draw index into a value
 * in [0, 1). At equals FromState(State(seed, stream, key), n) for every int n, so callers can hash
 * once and draw many times.
 */
namespace Torlavex.Play
{
    /// Seeded random draws from a pure hash of a seed, a stream name and a
    /// key, so that the same inputs give the same draws every time.
    public static class Draws
    {
        /// The world's default seed.
        public const uint DefaultSeed = 1592598566;

        private static uint Mix(uint h)
        {
            h ^= h >> 16; h *= 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u; h ^= h >> 16;
            return h;
        }
        /// A stream's state: the mixed seed folded through an FNV-1a of the
        /// stream and key names, then mixed once more.
        public static uint State(uint seed, string stream, string key)
        {
            uint state = 0x811C9DC5 ^ Mix(seed);
            foreach (char c in stream) state = (state ^ c) * 16777619;
            // This extra multiply marks the boundary between the stream and the key.
            state *= 16777619;
            foreach (char c in key) state = (state ^ c) * 16777619;
            // Each char is folded in as one UTF-16 code unit.
            return Mix(state);
        }
        /// The `n`-th draw of the stream, in [0, 1).
        public static double At(uint seed, string stream, string key, int n) =>
            Mix(State(seed, stream, key) ^ unchecked((uint)(n + 1) * 0x9E3779B9u)) / 4294967296.0;
        /// The `n`-th draw from an already computed stream state, in [0, 1).
        public static double FromState(uint state, long n) =>
            Mix(state ^ unchecked((uint)(n + 1) * 0x9E3779B9u)) / 4294967296.0;
    }
}
