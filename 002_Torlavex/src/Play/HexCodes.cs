/*
 * Packs a list of cell codes, each a single id or an id pair, into one compact string against a
 * Table of sorted ids, and unpacks it again. A Table fixes the id order, the bits each index needs
 * and a tag hashed from the ids; for a site it is built once and cached for the site's lifetime.
 * Parse checks only the four-part syntax. Decode then requires the width and tag to match the
 * table, reads entries bit by bit, insists the data ends exactly at its last digit with zero
 * padding, and memoizes each accepted code per table. Encoding flattens pairs into "a|b" strings
 * before the string overload packs them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// hexCode fields (YOUR-68) — a list of cell codes travels as one
    /// opaque URL-safe string "count.width.tag.data" instead of a JSON
    /// array.
    /// - count: the number of entries; width: the bits of one id
    ///   reference (enough to address every id of the table).  Both
    ///   decimal, no leading zero.
    /// - tag: 8 lowercase hex digits, a 32-bit FNV-1a of the table's
    ///   sorted ids with 0x0A between them.  Decoding a code against
    ///   a different table fails (null) — the field is dropped, never
    ///   trusted.  Not cryptographic.
    /// - data: base64 digits (alphabet "ABC…Zabc…z0123456789-_"), six
    ///   bits each, most significant bit first.  Per entry one flag
    ///   bit (1 = a pair of ids, 0 = a single id), then one width-bit
    ///   table index per id.  Decoding rejects data that runs short,
    ///   carries a digit too many, has a non-zero pad bit, or names an
    ///   index beyond the table.
    /// </summary>
    public static partial class HexCodes
    {
        /// <summary>
        /// 64 characters; a character's position is its six-bit value, so Read and the pad check
        /// use IndexOf as the digit.
        /// </summary>
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghij" +
                                "klmnopqrstuvwxyz0123456789-_";

        [StructLayout(LayoutKind.Auto)]
        struct BitBuffer { public List<bool> bits; }

        /// A table's shared facts — id order (for the index width, the
        /// index lookup and the id tag) and the memos that keep every
        /// tick out of a re-decode.
        public sealed class Table
        {
            public readonly string[] Ids;
            public readonly Dictionary<string, int> Index;
            public readonly int Width;
            public readonly string Tag;
            /// <summary>
            /// Keyed by the exact code string. It holds only successful decodes, since failures
            /// return before the store.
            /// </summary>
            internal readonly Dictionary<string, List<JToken>> Decoded =
                new Dictionary<string, List<JToken>>(StringComparer.Ordinal);
            /// <summary>
            /// Insertion order of the memo keys, used to evict the oldest once 256 are held.
            /// </summary>
            internal readonly Queue<string> DecodedOrder = new Queue<string>();

            internal Table(IEnumerable<string> ids)
            {
                // Copied and sorted ordinally, so indexes, width and tag depend only on the set of
                // ids and not on the input order.
                Ids = new List<string>(ids).ToArray();
                Array.Sort(Ids, StringComparer.Ordinal);
                Index = new Dictionary<string, int>(Ids.Length, StringComparer.Ordinal);
                for (int i = 0; i < Ids.Length; i++)
                    Index[Ids[i]] = i;
                Width = 1;
                // Smallest width of at least 1 with 2^width ≥ the id count. Example: 37 ids give
                // 6, since 32 < 37 ≤ 64; zero, one or two ids all give 1.
                while ((1 << Width) < Ids.Length)
                    Width++;
                // FNV-1a offset basis and prime, matching the tag described above. Each character
                // is xored in as a UTF-16 code unit.
                int fnv = unchecked((int)2166136261);
                for (int i = 0; i < Ids.Length; i++)
                {
                    if (i > 0)
                        fnv = (fnv ^ 10) * 16777619;
                    foreach (char c in Ids[i])
                        fnv = (fnv ^ c) * 16777619;
                }
                // The uint cast prints the hash's 32 bits as eight lowercase hex digits, which
                // Parse requires.
                Tag = ((uint)fnv).ToString("x8", CultureInfo.InvariantCulture);
            }
        }

        /// A table over the given ids.
        public static Table TableOf(IEnumerable<string> ids) => new Table(ids);

        /// <summary>
        /// Keyed by SiteData reference and held weakly, so a table goes away with its site.
        /// </summary>
        static readonly ConditionalWeakTable<SiteData, Table> tables = new ConditionalWeakTable<SiteData, Table>();

        /// A site's table over its cells' indexes — built once per site
        /// and kept while the site lives.
        public static Table TableOf(SiteData site)
        {
            if (site == null) throw new ArgumentNullException(nameof(site));
            // The factory runs only on the first request for a site, so the table reflects the
            // cells as they were at that call.
            return tables.GetValue(site, s =>
            {
                var ids = new List<string>(s.cells.Count);
                foreach (var cell in s.cells)
                    ids.Add(cell.index);
                return new Table(ids);
            });
        }

        public static string Encode(IEnumerable<JToken> items, Table table)
        {
            var codes = new List<string>();
            foreach (var item in items)
                codes.Add(item is JArray array
                    ? (string)array[0] + "|" + (string)array[1]
                    : (string)item);
            return Encode(codes, table);
        }

        /// The entry count a code declares, or null for a code Parse
        /// won't accept.
        public static int? Count(string code) =>
            Parse(code, out int count, out _, out _, out _) ? (int?)count : null;

        /// True for a code built against another table — a dump shared
        /// by mail: Parse's syntax holds but the id tag names a table
        /// that never was this one, so Decode fails and its consumers
        /// drop the field.
        public static bool FromAnotherTable(string code, Table table) =>
            Parse(code, out _, out _, out string tag, out _) && tag != table.Tag;

        // A decimal number of 1 to 6 digits with no leading zero.
        static bool Digits(string text, out int value)
        {
            value = 0;
            // Example: "0" is accepted, "07" is rejected for its leading zero, and at most six
            // digits allow 999999.
            if (text.Length < 1 || text.Length > 6)
                return false;
            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                    return false;
                value = value * 10 + (c - '0');
            }
            return text.Length == 1 || text[0] != '0';
        }

        /// count.width.tag.data — the syntax decision in one place;
        /// false for anything else.
        static bool Parse(string code, out int count, out int width, out string tag, out string data)
        {
            count = width = 0;
            tag = data = null;
            if (code == null)
                return false;
            // Exactly four dot-separated parts are required. An empty data part passes, which is
            // how a zero-entry code looks.
            var parts = code.Split('.');
            if (parts.Length != 4
                || !Digits(parts[0], out count)
                || parts[1].Length > 2
                || !Digits(parts[1], out width))
                return false;
            if (parts[2].Length != 8)
                return false;
            foreach (char c in parts[2])
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            foreach (char c in parts[3])
                if (Alphabet.IndexOf(c) < 0)
                    return false;
            tag = parts[2];
            data = parts[3];
            return true;
        }

        public static List<JToken> Decode(string code, Table table)
        {
            // A memo hit returns the stored list instance itself, with no re-parse, and only for
            // the table that decoded it.
            if (code != null && table.Decoded.TryGetValue(code, out var memo))
                return memo;
            if (!Parse(code, out int count, out int width, out string tag, out string data)
                || width != table.Width || tag != table.Tag)
                return null;
            int position = 0;
            // Reads bits most significant first across the six-bit digits, sharing position
            // between calls. Example: position 7 reads digit 1 at shift 5 − 1 = 4. It returns -1
            // as soon as the digits run out.
            int Read(int bits)
            {
                int value = 0;
                for (int n = 0; n < bits; n++)
                {
                    if (position / 6 >= data.Length)
                        return -1;
                    value = value * 2
                        + ((Alphabet.IndexOf(data[position / 6]) >> (5 - position % 6)) & 1);
                    position++;
                }
                return value;
            }
            var items = new List<JToken>(count);
            for (int cell = 0; cell < count; cell++)
            {
                // The flag bit: 1 means two indexes follow, 0 means one.
                int refs = Read(1);
                if (refs < 0)
                    return null;
                var ids = new string[refs == 1 ? 2 : 1];
                for (int r = 0; r < ids.Length; r++)
                {
                    int index = Read(width);
                    // Width rounds up, so out-of-range indexes can appear. Example: 5 ids use
                    // width 3, and indexes 5, 6 and 7 are rejected here.
                    if (index < 0 || index >= table.Ids.Length)
                        return null;
                    ids[r] = table.Ids[index];
                }
                items.Add(refs == 1 ? new JArray(ids[0], ids[1]) : new JValue(ids[0]));
            }
            // The data must end in the digit holding the last read bit. Example: a pair and a
            // single at width 3 read 1+3+3+1+3 = 11 bits, so exactly 2 digits. Zero entries need 0
            // digits.
            if ((position + 5) / 6 != data.Length)
                return null;
            // The remaining pad bits of the last digit must all be 0; in the example above that is
            // the one trailing bit.
            while (position < data.Length * 6)
            {
                if (((Alphabet.IndexOf(data[position / 6]) >> (5 - position % 6)) & 1) == 1)
                    return null;
                position++;
            }
            // Memoized by exact string: consumers holding an unchanged
            // hexCode field skip the parse every tick (YOUR-68's
            // non-render-path-work budget); FIFO-bounded.
            if (table.DecodedOrder.Count >= 256)
                table.Decoded.Remove(table.DecodedOrder.Dequeue());
            table.Decoded[code] = items;
            table.DecodedOrder.Enqueue(code);
            return items;
        }

        /// <summary>
        /// Packs cell codes ("id" or "a|b") against the table: per entry a flag bit (1 for a pair)
        /// and a width-bit index per id, in six-bit digits padded with zero bits. An id the table
        /// lacks throws, since the code could not be decoded again.
        /// </summary>
        public static string Encode(IEnumerable<string> codes, Table table)
        {
            var buffer = new BitBuffer { bits = new List<bool>() };
            int count = 0;
            foreach (var code in codes)
            {
                var ids = code.Split('|');
                if (ids.Length > 2) throw new ArgumentException("a cell code names one id or a pair: " + code);
                WriteBits(ids.Length == 2 ? 1 : 0, 1, ref buffer);
                foreach (var id in ids)
                {
                    if (!table.Index.TryGetValue(id, out int index)) throw new ArgumentException("the table has no id " + id);
                    WriteBits(index, table.Width, ref buffer);
                }
                count++;
            }
            var data = new System.Text.StringBuilder((buffer.bits.Count + 5) / 6);
            for (int at = 0; at < buffer.bits.Count; at += 6)
            {
                int digit = 0;
                for (int bit = 0; bit < 6; bit++)
                    digit = digit * 2 + (at + bit < buffer.bits.Count && buffer.bits[at + bit] ? 1 : 0);
                data.Append(Alphabet[digit]);
            }
            return count.ToString(CultureInfo.InvariantCulture) + "." + table.Width.ToString(CultureInfo.InvariantCulture)
                + "." + table.Tag + "." + data;
        }

        static void WriteBits(int value, int width, ref BitBuffer buffer)
        {
            // Appends the low width bits of value, most significant first, matching Read's order.
            // Example: value 5 at width 3 adds true, false, true.
            for (int bit = width - 1; bit >= 0; bit--)
                buffer.bits.Add(((value >> bit) & 1) == 1);
        }
    }
}
