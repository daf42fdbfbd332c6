/*
 * Turns one persisted record, an id with a JSON value, into a canonical byte encoding and a
 * 16-byte fingerprint, and names the bucket an id falls in. A Hasher first has FlatJson lay the
 * value out as indexed nodes. Encode then walks those nodes recursively, writing a one-byte type
 * tag and fixed-width little-endian fields into one growable buffer, with object keys sorted
 * ordinally so property order never changes the bytes. Numbers pass through Number, so integral,
 * fractional and out-of-range values each get exactly one form. The buffer, the flat scratch and
 * the per-depth key orders are reused across calls, so a Hasher serves one caller at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>Canonical hashing of the persisted world, for the repair protocol (see WORLD_PERSISTENCE.md, 2).</summary>
    /// <remarks>
    /// Every leaf hash is SHA-256 of an unambiguous encoding of one record, truncated to the first 16 bytes.
    /// </remarks>
    public static class WorldHash
    {
        /// <summary>Bytes in every leaf, internal and root hash.</summary>
        public const int HashBytes = 16;

        /// <summary>The three hex digits naming an id's bucket: the first 12 bits of SHA-256 of its UTF-8 bytes.</summary>
        public static string BucketPath(string id, SHA256 sha)
        {
            // The caller's SHA256 does the hashing. For example, a digest starting 0x3f 0xa2 gives
            // "3fa", which spreads ids over 4096 buckets.
            byte[] a = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
            return new string(new[] { HexDigit(a[0] >> 4), HexDigit(a[0] & 15), HexDigit(a[1] >> 4) });
        }

        /// <summary>Lowercase hex, for the protocol and for display. Null is null.</summary>
        public static string Hex(byte[] bytes)
        {
            if (bytes == null) return null;
            // Two characters per byte, high nibble first: { 0x0a, 0xff } gives "0aff".
            char[] h = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                h[2 * i] = HexDigit(bytes[i] >> 4);
                h[2 * i + 1] = HexDigit(bytes[i] & 15);
            }
            return new string(h);
        }

        static char HexDigit(int value)
        {
            // Callers pass a nibble, 0 to 15: 9 gives '9' and 11 gives 'b'.
            return (char) (value < 10 ? '0' + value : 'a' + value - 10);
        }

        /// <summary>One worker's encoder and hasher, reused for every line it hashes.</summary>
        public sealed class Hasher : IDisposable
        {
            readonly SHA256 sha = SHA256.Create();
            /// <summary>
            /// Grown by Ensure and never shrunk; length marks how much of it the current encoding
            /// fills.
            /// </summary>
            byte[] buffer = new byte[4096];
            readonly FlatJson scratch = new FlatJson();
            /// <summary>
            /// Key orderings indexed by object nesting depth, reused by Encode across records.
            /// </summary>
            readonly List<int[]> order = new List<int[]>();
            int length;

            /// <summary>The leaf hash of one record.</summary>
            public byte[] Leaf(string id, JToken value)
            {
                // Refills the shared scratch with the value's flat form, whose root sits at index
                // 0.
                FlatJson.From(value, scratch, false);
                return Leaf(id, scratch, 0);
            }

            /// <summary>The leaf hash of one record already in flat form: FlatJson.From(value, flat, false).</summary>
            public byte[] Leaf(string id, FlatJson value, int at)
            {
                // Resetting length discards whatever the previous call left in the buffer.
                length = 0;
                // The id is written like a string value (tag 5, byte length, UTF-8) ahead of the
                // value, so the same value under two ids hashes differently, and the length prefix
                // fixes where the id ends.
                Byte(5);
                String(id);
                Encode(value, at, 0);
                // Only the filled prefix is hashed, never the buffer's spare capacity.
                byte[] a = sha.ComputeHash(buffer, 0, length);
                return Truncate(a);
            }

            /// <summary>The canonical encoding of a value. Two values are in agreement only when these bytes are equal.</summary>
            public byte[] CanonicalBytes(JToken value)
            {
                FlatJson.From(value, scratch, false);
                // The same encoding as Leaf, but with no id prefix.
                length = 0;
                Encode(scratch, 0, 0);
                // Copied out because the next call on this Hasher overwrites the buffer.
                byte[] result = new byte[length];
                Array.Copy(buffer, result, length);
                return result;
            }

            /// <summary>The leaf hash of already-canonical bytes: truncate SHA-256 of them.</summary>
            public byte[] Hash(byte[] bytes, int count)
            {
                // Hashes the first count bytes exactly as given; no tag or id is added here.
                return Truncate(sha.ComputeHash(bytes, 0, count));
            }

            /// <summary>
            /// The first <see cref="WorldHash.HashBytes"/> bytes, so this class is the one place truncation lives
            /// and the canonical bytes (which are what is compared, whole) cannot be confused with hash input.
            /// </summary>
            static byte[] Truncate(byte[] full)
            {
                byte[] result = new byte[WorldHash.HashBytes];
                Array.Copy(full, result, WorldHash.HashBytes);
                return result;
            }

            /// <summary>
            /// Writes one node and, recursively, everything beneath it, each behind a tag byte: 0
            /// null, 1 false, 2 true, 3 integer, 4 fixed-point, 5 string, 6 array, 7 object, 8 raw
            /// double; depth selects the key-order array for objects.
            /// </summary>
            void Encode(FlatJson f, int at, int depth)
            {
                FlatJson.Node n = f[at];
                switch (n.Kind)
                {
                    case FlatJson.Kind.Null:
                        Byte(0);
                        break;
                    case FlatJson.Kind.False:
                        Byte(1);
                        break;
                    case FlatJson.Kind.True:
                        Byte(2);
                        break;
                    case FlatJson.Kind.Long:
                        // A whole number is encoded as the same bytes as the identical Double, so a record decoded
                        // from JSON hashes equal to one built with "field": 0 (an integer), which JSON decoding
                        // cannot tell apart from a double. Values past what a double holds exactly go through the
                        // number path too, which reads them as a double.
                        if (Math.Abs((double) n.Bits) <= MaxSafeInteger) { Byte(3); Int64(n.Bits); }
                        else Number(n.Bits);
                        break;
                    case FlatJson.Kind.Big:
                        // Example: the text for 2^64 becomes the double 1.8446744073709552E19,
                        // which is beyond both the integer and fixed-point ranges, so Number
                        // writes its raw bits under tag 8.
                        Number((double) BigInteger.Parse(n.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
                        break;
                    case FlatJson.Kind.Double:
                        // The stored bits are reinterpreted as the double they hold, then
                        // normalised by Number.
                        Number(BitConverter.Int64BitsToDouble(n.Bits));
                        break;
                    case FlatJson.Kind.String:
                        Byte(5);
                        String(n.Text);
                        break;
                    case FlatJson.Kind.Array:
                        // Tag, element count, then the elements in stored order; array order
                        // counts, unlike key order.
                        Byte(6);
                        UInt32(n.Count);
                        // Elements occupy consecutive nodes starting at n.First.
                        for (int i = 0; i < n.Count; i++) Encode(f, n.First + i, depth + 1);
                        break;
                    default:
                        {
                            // A property's value sits at n.First plus the index of its key in
                            // Keys.
                            string[] k = n.Keys;
                            // One index array per depth, shared along the current path, so hashing a world does not
                            // allocate. Keys are distinct within an object, so the order is total either way.
                            while (order.Count <= depth) order.Add(new int[HashBytes]);
                            // When it is too short, the array is replaced with one twice the key
                            // count.
                            if (order[depth].Length < k.Length) order[depth] = new int[k.Length * 2];
                            int[] o = order[depth];
                            // Insertion sort of key indices by ordinal comparison: keys
                            // ["b","a","c"] leave o as [1,0,2], so "a" is written first.
                            for (int i = 0; i < k.Length; i++)
                            {
                                int j = i;
                                for (; j > 0 && string.CompareOrdinal(k[o[j - 1]], k[i]) > 0; j--)
                                {
                                    o[j] = o[j - 1];
                                }
                                o[j] = i;
                            }
                            Byte(7);
                            // Key count, then each key as a length-prefixed string followed by its
                            // value, in sorted key order.
                            UInt32(k.Length);
                            for (int i = 0; i < k.Length; i++)
                            {
                                int property = o[i];
                                String(k[property]);
                                Encode(f, n.First + property, depth + 1);
                                // Re-read from the list after each nested Encode, which works on
                                // deeper entries of the same list.
                                o = order[depth];
                            }
                            break;
                        }
                }
            }

            /// <summary>
            /// Numbers must have one byte encoding apiece (JSON cannot distinguish 1 from 1.0, or from -0).
            /// Integers within 2^53 are encoded exactly as 64-bit integers; other values below 2^42 in magnitude
            /// as fixed-point with 20 fractional bits; everything else as the raw bits of the double.
            /// </summary>
            void Number(double x)
            {
                // 1.0 becomes integer 1 and -0.0 becomes integer 0, the same bytes a Long 1 or 0
                // produces. NaN fails the equality and infinity fails the bound, so both fall
                // through to the raw-bits branch.
                if (x == Math.Floor(x) && Math.Abs(x) <= MaxSafeInteger)
                {
                    Byte(3);
                    Int64((long) x);
                }
                else if (Math.Abs(x) < Large)
                {
                    Byte(4);
                    // Rounds to the nearest 2^-20 (1048576 steps per unit), so 0.5 is written as
                    // 524288 and 1.25 as 1310720. Below 2^42 the product stays under 2^62, inside
                    // a long.
                    Int64((long) Math.Floor(x * 1048576.0 + 0.5));
                }
                else
                {
                    // Non-integral values of magnitude at least 2^42, integers past 2^53 - 1,
                    // infinities and NaN are written as their exact IEEE bits.
                    Byte(8);
                    Int64(BitConverter.DoubleToInt64Bits(x));
                }
            }

            /// <summary>
            /// 2^53 - 1, the largest integer below which every integer is exact as a double; Large
            /// is 2^42.
            /// </summary>
            const double MaxSafeInteger = 9007199254740991.0;
            const double Large = 4398046511104.0;

            void Ensure(int n)
            {
                // Doubles the capacity, or jumps straight to the needed size when one write needs
                // more than double.
                if (length + n > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + n));
            }

            void Byte(byte b) { Ensure(1); buffer[length++] = b; }
            /// <summary>
            /// Little-endian via unsigned shift: UInt32(258) writes 02 01 00 00, and Int64 does the
            /// same over eight bytes.
            /// </summary>
            void UInt32(int n) { Ensure(4); for (int i = 0; i < 4; i++) buffer[length++] = (byte) (n >>> (8 * i)); }
            void Int64(long n) { Ensure(8); for (int i = 0; i < 8; i++) buffer[length++] = (byte) (n >>> (8 * i)); }

            void String(string s)
            {
                // The prefix is a byte count, not a character count, so "ab" then "c" and "a" then
                // "bc" encode differently, and multi-byte characters are measured correctly.
                int n = Encoding.UTF8.GetByteCount(s);
                UInt32(n);
                Ensure(n);
                // Writes straight into the buffer at length and advances by the number of bytes
                // written.
                length += Encoding.UTF8.GetBytes(s, 0, s.Length, buffer, length);
            }

            public void Dispose()
            {
                // Releases the SHA-256 instance; the Hasher cannot hash afterwards.
                sha.Dispose();
            }
        }
    }
}
