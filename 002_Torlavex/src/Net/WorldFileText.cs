/*
 * Turns a JSON value into the text world format and back. Writing runs in passes: Inference walks
 * the flattened value (FlatJson) and fills a Stat per place along with counts of texts,
 * Schema.Decide turns those Stats into a tree of Node places, the dictionary and schema lines are
 * written, and Encoder writes each value against its Node. Reading parses the same lines back into
 * Nodes and a dictionary, then Decoder reads the data part in exactly the order it was written, so
 * both sides must walk places, keys and list items identically. Nodes carry running state that
 * Encoder and Decoder update step by step, such as the previous number and the last digits after
 * each prefix, and time places also share one last time across the file. One large root member can
 * be counted, written and read one entry at a time instead of as part of the flattened value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// The text world file reader and writer. A file is a header line with the format and
    /// version, dictionary lines ('D') of repeated texts, schema lines ('N' for each place,
    /// 'O' for each key list of an object place), a 'B' line, the data written place by
    /// place, and a last line 'X' with the checksum of everything before it. Repeated
    /// texts and prefixes are written by their number in the dictionary, not as text.
    public static class WorldFileText
    {
        /// <summary>
        /// First word of the header; the reader checks it both as the file's opening text and as
        /// the first field of the header line.
        /// </summary>
        public const string Format = "torlavex-world";

        /// The format version. A file of another version is not read, and one whose data
        /// names something its dictionary does not have is not read either.
        public const int Version = 2;

        /// <summary>
        /// MapKeys and MapShapes are the object sizes past which Decide may pick a map place;
        /// MaxDigits is the most fractional digits a decimal place keeps, so Scales runs from 10^0
        /// to 10^MaxDigits.
        /// </summary>
        const int MapKeys = 32, MapShapes = 64, MaxDigits = 4;
        /// <summary>
        /// Kind letters in a fixed order: a mixed place writes a value's kind as its index here
        /// (o=0, a=1, n=2, s=3, b=4), and Decide creates a mixed place's children in this order.
        /// </summary>
        const string KindLetters = "oansb";
        /// <summary>
        /// Scales[k] is 10^k, the factor a decimal place with k digits multiplies by before writing
        /// a whole number.
        /// </summary>
        static readonly long[] Scales = { 1, 10, 100, 1000, 10000 };

        /// the largest scaled number a decimal place keeps, and the largest step a number
        /// place writes as a whole difference
        const long MaxScaled = 1L << 49, MaxStep = 1L << 50;

        /// words on one dictionary line
        const int TargetWords = 64;

        #region text analysis

        static bool IsDigit(char c)
        {
            return c >= '0' && c <= '9';
        }

        static bool IsLowerHex(char c)
        {
            // Only lowercase letters count, so IsUuid, IsHex and IsSplitHex reject uppercase
            // hexadecimal, which is then written as plain text.
            return c >= '0' && c <= '9' || c >= 'a' && c <= 'f';
        }

        static bool AllLowerHex(string text, int start, int end)
        {
            // Checks the half-open range [start, end); an empty range counts as all hex.
            for (int i = start; i < end; i++)
                if (!IsLowerHex(text[i]))
                    return false;
            return true;
        }

        /// digits that say a number as people say it: no leading zero unless it is the
        /// number itself
        static bool IsPlainNumber(string text, int start, int limit)
        {
            // Digits are counted from start to the end of the text, not to a given end, so callers
            // pass where the digit run begins. Example: "01" fails because of its leading zero,
            // "0" passes, and with limit 9 a ten-digit run fails.
            int n = text.Length - start;
            if (n < 1 || n > limit) return false;
            if (text[start] == '0') return n == 1;
            for (int i = start; i < text.Length; i++)
                if (!IsDigit(text[i])) return false;
            return true;
        }

        /// a key that is a plain number of at most nine digits
        static bool IsIndex(string key)
        {
            // "7" and "123" are indexes; "07", "-1" and any ten-digit key are not.
            return IsPlainNumber(key, 0, 9);
        }

        static bool IsUuid(string text)
        {
            // The 8-4-4-4-12 layout: dashes exactly at positions 8, 13, 18 and 23, and lowercase
            // hex everywhere else.
            if (text.Length != 36) return false;
            for (int i = 0; i < 36; i++)
            {
                bool dash = i == 8 || i == 13 || i == 18 || i == 23;
                if (dash ? text[i] != '-' : !IsLowerHex(text[i]))
                    return false;
            }
            return true;
        }

        static bool IsHex(string text)
        {
            // At least sixteen characters and an even count, so the text packs into whole bytes; a
            // 16-character text becomes 8 bytes.
            return text.Length >= 16 && text.Length % 2 == 0 && AllLowerHex(text, 0, text.Length);
        }

        /// lowercase hexadecimal of nine, eleven, thirteen or fifteen characters: written
        /// as a dictionary word and its last seven digits
        static bool IsSplitHex(string text)
        {
            switch (text.Length)
            {
                // Only odd lengths are taken, since even lengths from 16 up are already Hex in
                // FormOf. The last seven digits fit in one number and the rest, two to eight
                // characters, become a dictionary word. Example: a 9-character text splits into a
                // 2-character word and 7 digits.
                case 9: case 11: case 13: case 15: return AllLowerHex(text, 0, text.Length);
                default: return false;
            }
        }

        /// where the text's ending of plain decimal digits (at most fifteen) begins, or -1
        /// when it has no such ending or holds a line break before it
        static int PrefixLength(string text)
        {
            // Walks back over the trailing digits, so i ends where they begin. Example: "tile42"
            // gives 4; "tile" has no digits and gives -1; "tile042" breaks the no-leading-zero
            // rule and gives -1, as does an ending longer than fifteen digits, which keeps the
            // parsed digits within a long.
            int i = text.Length;
            while (i > 0 && IsDigit(text[i - 1])) i--;
            if (!IsPlainNumber(text, i, 15)) return -1;
            // Scans the text before the digits, save the character just before them, for line
            // breaks; a text holding one is kept whole instead of being split into prefix and digits.
            for (int j = 0; j < i - 1; j++)
            {
                char c = text[j];
                if (c == '\n' || c == '\r' || c == '\u2028' || c == '\u2029')
                    return -1;
            }
            return i;
        }

        /// the child a key is kept under: keys that are plain numbers share one child place
        static string ChildKey(string key)
        {
            // Object keys "0", "1" and "2" all map to the one child "#", so an object used like an
            // array gets one place for all its numbered members rather than one place each.
            return IsIndex(key) ? "#" : key;
        }

        static FormatException Fail(string message)
        {
            // Every reading and writing error goes through this, as a FormatException with a
            // common lead-in.
            return new FormatException("World file: " + message + ".");
        }

        /// <summary>
        /// How a string is written: Plain as literal text, Prefixed as a dictionary prefix plus
        /// digits, Hex and Uuid as bytes, Split as a dictionary word plus seven hex digits.
        /// </summary>
        enum Form { Plain, Prefixed, Hex, Uuid, Split }

        /// the short form a text is written in; the counting and the writing use the same
        static Form FormOf(string text)
        {
            // Order matters: a UUID is tested first, an even-length hex text of 16 or more
            // characters is Hex even when all its characters are digits, and only what is left can
            // be Split or Prefixed.
            if (IsUuid(text)) return Form.Uuid;
            if (IsHex(text)) return Form.Hex;
            if (IsSplitHex(text)) return Form.Split;
            return PrefixLength(text) < 0 ? Form.Plain : Form.Prefixed;
        }

        enum Kind { Null, Object, List, Number, String, Boolean }

        /// <summary>
        /// Maps FlatJson's storage kinds onto the kinds the schema works with; Long and Big are
        /// both numbers, and any kind not listed falls to Object.
        /// </summary>
        static Kind KindOf(FlatJson f, int at)
        {
            ref var n = ref f[at];
            switch (n.Kind)
            {
                case FlatJson.Kind.Null: return Kind.Null;
                case FlatJson.Kind.False:
                case FlatJson.Kind.True: return Kind.Boolean;
                case FlatJson.Kind.Long:
                case FlatJson.Kind.Big: return Kind.Number;
                case FlatJson.Kind.Double:
                    double d = BitConverter.Int64BitsToDouble(n.Bits);
                    // NaN and infinities have no JSON number form, so they are treated as null,
                    // both when counting and when writing.
                    return double.IsNaN(d) || double.IsInfinity(d) ? Kind.Null : Kind.Number;
                case FlatJson.Kind.String: return Kind.String;
                case FlatJson.Kind.Array: return Kind.List;
                default: return Kind.Object;
            }
        }

        static double NumberOf(FlatJson f, int at)
        {
            ref var n = ref f[at];
            // A Big's text is parsed as a BigInteger and converted to double, so digits beyond
            // double precision are lost here.
            double x = n.Kind == FlatJson.Kind.Long ? n.Bits
                : n.Kind == FlatJson.Kind.Big ? (double)BigInteger.Parse(n.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)
                : BitConverter.Int64BitsToDouble(n.Bits);
            // x == 0 is also true for negative zero, so -0.0 comes back as 0 and is counted and
            // written as a whole number.
            return x == 0 ? 0 : x;
        }

        /// the letter that names a kind, both in a mixed place's children and in the
        /// data that names the chosen child
        static char Letter(Kind kind)
        {
            // Null has no letter; '?' is never looked up, because Encoder.Value handles null
            // before it reaches a mixed place's letter.
            switch (kind)
            {
                case Kind.Object: return 'o';
                case Kind.List: return 'a';
                case Kind.Number: return 'n';
                case Kind.String: return 's';
                case Kind.Boolean: return 'b';
                default: return '?';
            }
        }

        static bool ExactAt(double x, int k)
        {
            // Scales x to k digits, rounds, and checks that the result divides back to x. Example:
            // at k=1, 0.25 has no tenth that divides back to 0.25, while at k=2 it gives 25 and
            // 25/100 is 0.25. A scaled value beyond MaxScaled also fails.
            double thousandths = VlqText.JsRound(x * Scales[k]);
            return VlqText.IsSafeInteger(thousandths) && thousandths / Scales[k] == x
                && Math.Abs(thousandths) <= MaxScaled;
        }

        #endregion

        #region encoding

        /// Writes a whole value as a world file.
        public static string Encode(JToken value)
        {
            // The whole value is flattened first; a false result from From is reported as a value
            // that is not JSON.
            var flat = new FlatJson();
            if (!FlatJson.From(value, flat, true))
                throw Fail("the value holds a token that is not JSON");
            // No map key and no entries: the value is counted and then written in one ordinary
            // walk each.
            return EncodeWith(flat, null, null);
        }

        /// <summary>
        /// Writes the header with one more member, the map under mapKey, as its last member.
        /// The map's entries are given by the caller and walked twice: once to count them
        /// and once to write them.
        /// </summary>
        public static string EncodeWithMap(JObject header, string mapKey,
            Func<IEnumerable<KeyValuePair<string, JToken>>> entries)
        {
            // FlatEntries calls the entries function once per pass, so it must give the same
            // entries in the same order each time; one FlatJson is reused for every entry.
            var flat = new FlatJson();
            return EncodeWithFlatMap(header, mapKey, () => FlatEntries(entries, flat));
        }

        static IEnumerable<(string Key, FlatJson Value)> FlatEntries(
            Func<IEnumerable<KeyValuePair<string, JToken>>> entries, FlatJson flat)
        {
            // Each entry is flattened into the same FlatJson and yielded at once, so a consumer
            // must finish with one entry before asking for the next; both passes in EncodeWith
            // consume each entry immediately.
            foreach (var entry in entries())
            {
                if (!FlatJson.From(entry.Value, flat, true))
                    throw Fail("the entry " + entry.Key + " holds a token that is not JSON");
                yield return (entry.Key, flat);
            }
        }

        public static string EncodeWithFlatMap(JObject header, string mapKey,
            Func<IEnumerable<(string Key, FlatJson Value)>> entries)
        {
            // The map is appended as a new last member, so a header that already had that key
            // would hold the key twice.
            if (header[mapKey] != null) throw new ArgumentException(
                "The header already has a member " + mapKey + ".");
            var flat = new FlatJson();
            if (!FlatJson.From(header, flat, true))
                throw Fail("the header holds a token that is not JSON");
            return EncodeWith(flat, mapKey, entries);
        }

        static string EncodeWith(FlatJson value, string mapKey,
            Func<IEnumerable<(string Key, FlatJson Value)>> entries)
        {
            // Counting must finish before Decide, Decide before the dictionary (a map place counts
            // its keys into inference while it is being decided), and the dictionary before any
            // writing; the data is then written in the same walk order the Decoder reads.
            var inference = new Inference();
            var groupStat = new Stat();
            int mapCount = 0;
            string[] groupKeys = null;
            if (mapKey == null)
                inference.Collect(groupStat, value, 0);
            else
            {
                // Builds by hand the Stat that Collect would build for the header with the map as
                // its last member: the key list is the header's keys plus mapKey, and the map
                // itself is never flattened as a whole.
                string[] before = value[0].Keys;
                int beforeFirst = value[0].First;
                groupKeys = before.Append(mapKey).ToArray();
                groupStat.HasObject = true;
                groupStat.Most = groupKeys.Length;
                // Registers that key list once: childStats[i] is the Stat of the i-th key, and
                // childStats[before.Length] is the map's.
                var childStats = groupStat.Shape(groupKeys);
                for (int i = 0; i < before.Length; i++)
                {
                    // The same per-member bookkeeping as Collect's object case, so the root Stat
                    // looks as if the whole object had been collected.
                    var k = KindOf(value, beforeFirst + i);
                    if (k != Kind.Null)
                        groupStat.ValueKinds |= 1 << (int)k;
                    if (k == Kind.Object || k == Kind.List)
                        groupStat.MapObjects = true;
                    inference.Collect(childStats[i], value, beforeFirst + i);
                }
                // The map member is itself an object value, so it is recorded among the member
                // kinds even though it was never collected.
                groupStat.ValueKinds |= 1 << (int)Kind.Object;
                groupStat.MapObjects = true;
                Stat mapStat = childStats[before.Length];
                // ForceMap makes Decide write this member as a map whatever its size, and
                // CollectEntry counts its entries' values into mapStat.Item.
                mapStat.HasObject = true;
                mapStat.ForceMap = true;
                // First pass over the entries, counting only; mapCount is checked against the
                // second pass.
                foreach (var entry in entries())
                {
                    inference.CollectEntry(mapStat, entry.Key, entry.Value);
                    mapCount++;
                }
                // For a map Stat, Most is the number of entries.
                mapStat.Most = mapCount;
            }

            var schema = new Schema();
            // The root is decided with breaks on, so the outermost list or map on each path that
            // holds objects or lists writes line breaks.
            schema.Root = schema.Decide(inference, groupStat, "", null, true);
            // The streaming writer below writes the root's members directly, which works only for
            // an object place.
            if (mapKey != null && schema.Root.Type != 'o')
                throw Fail("the header with its map must be an object place");

            // The dictionary: texts seen more than once, the most used first, then the
            // prefixes that are not among them already.
            var ordered = inference.CountOrder
                .Where(text => inference.Counts[text] > 1)
                .Select((text, order) => (text, order))
                .OrderByDescending(e => inference.Counts[e.text])
                .ThenBy(e => e.order)
                .Select(e => e.text)
                .ToList();
            // Prefixes follow in first-seen order; a prefix also counted at least twice as a whole
            // text is already in the list and keeps its earlier number. In the list built above,
            // texts with equal counts keep their first-seen order through the order index.
            foreach (var prefix in inference.PrefixOrder)
                if (!inference.Counts.TryGetValue(prefix, out int prefixCount) || prefixCount < 2)
                    ordered.Add(prefix);

            // The dictionary number of each word; Encoder writes strings and prefixes by these
            // numbers, and the reader rebuilds the same numbering by reading the D lines in order.
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < ordered.Count; i++)
                map[ordered[i]] = i;
            var words = new List<string>();
            // One D line per TargetWords words; the reader splits these lines on spaces, so every
            // word goes through EncodeUriComponent. All D lines come before the schema lines.
            for (int i = 0; i < ordered.Count; i += TargetWords)
                words.Add("D " + string.Join(" ",
                    ordered.Skip(i).Take(TargetWords).Select(VlqText.EncodeUriComponent)));

            // Schema lines follow the D lines, in place id order.
            schema.WriteEntries(words);

            // Header line, D lines, N and O lines, then B: the reader finds where the data starts
            // by searching for "\nB\n".
            var body = new StringBuilder(1 << 20);
            body.Append(Format).Append(' ').Append(Version).Append('\n');
            foreach (var line in words)
                body.Append(line).Append('\n');
            body.Append("B\n");
            var writer = new VlqText.Writer(body);
            var encoder = new Encoder(writer, map);
            if (mapKey == null)
                encoder.Value(schema.Root, value, 0);
            else
            {
                var root = schema.Root;
                // Mirrors Encoder.Value's object case, where a key list number is written only
                // when the place has more than one key list or is nullable; the reader expects the
                // same.
                if (root.Shapes.Count > 1 || root.Nullable)
                    writer.Unsigned(0);
                // Shape 0 is the header-plus-map key list registered while counting, and its
                // children are in that key order.
                var children = root.ShapeChildren[0];
                int first = value[0].First;
                // Header members are written in key order, exactly as an ordinary object's would
                // be, which leaves the map as the last member.
                for (int i = 0; i < groupKeys.Length - 1; i++)
                    encoder.Value(children[i], value, first + i);
                var mapNode = children[groupKeys.Length - 1];
                if (mapNode.Type != 'm')
                    throw Fail("a streamed map must be a map place");
                // MapStart, Entry and MapEnd together write what Encoder.Value writes for a whole
                // map: the count, each key and value, then a closing break.
                encoder.MapStart(mapNode, mapCount);
                int streamed = 0;
                foreach (var entry in entries())
                {
                    // Second pass: more or fewer entries than in the first pass would leave the
                    // written count wrong, so either case fails.
                    if (++streamed > mapCount)
                        throw Fail("the streamed map gave more entries the second time");
                    encoder.Entry(mapNode, entry.Key, entry.Value, 0);
                }
                if (streamed != mapCount)
                    throw Fail("the streamed map gave fewer entries the second time");
                encoder.MapEnd(mapNode, mapCount);
            }
            // Ends the data part; the checksum covers every character up to and including this
            // line break.
            body.Append('\n');
            var text = body.ToString();
            // The X line is appended after the checksummed text, and Prepare recomputes the
            // checksum over the same span, up to the X.
            return text + "X " + VlqText.Crc32Hex(text, 0, text.Length) + "\n";
        }

        #endregion

        #region counting

        /// What the data shows of one place: the kinds of its values, how its numbers can
        /// be written, and for objects their key lists and children.
        sealed class Stat
        {
            /// <summary>
            /// One flag per kind seen at this place. Null is kept apart from KindCount, so a place
            /// holding numbers and nulls becomes a nullable number place rather than a mixed place.
            /// </summary>
            public bool Null, HasObject, HasList, HasNumber, HasString, HasBoolean;
            /// <summary>
            /// Whole stays true while every number is a safe integer within MaxScaled; AllTimes
            /// stays true while every such number lies in [10^12, 10^13).
            /// </summary>
            public bool Whole = true, AllTimes = true;
            /// the decimal digits the fractional numbers need, MaxDigits + 1 when some need
            /// more
            public int Digits;
            /// <summary>
            /// ExactAt[k] says whether every number seen fits k decimal digits; index 0 is never
            /// cleared.
            /// </summary>
            public readonly bool[] ExactAt = { true, true, true, true, true };
            /// <summary>
            /// Gathers the items of every list at this place, or the entry values of a streamed
            /// map.
            /// </summary>
            public Stat Item;
            /// <summary>
            /// Set when some list item here is an object or a list; it decides whether the list
            /// writes line breaks.
            /// </summary>
            public bool ListHasObjects;
            public readonly List<string[]> Shapes = new List<string[]>();
            /// <summary>
            /// shapeIndex finds a key list's number, shapeUses counts its uses since the last Fold,
            /// and shapeChildren holds the child Stat for each key in the list.
            /// </summary>
            readonly KeysMap<int> shapeIndex = new KeysMap<int>();
            readonly List<int> shapeUses = new List<int>();
            readonly List<Stat[]> shapeChildren = new List<Stat[]>();
            /// the children in order of their first place, and those places
            public readonly List<string> ChildOrder = new List<string>();
            public readonly Dictionary<string, Stat> Children = new
                Dictionary<string, Stat>(StringComparer.Ordinal);
            /// <summary>
            /// keyCounts and keyOrder count each key's uses in first-seen order; they are filled
            /// lazily from shapeUses in Fold.
            /// </summary>
            readonly List<string> keyOrder = new List<string>();
            readonly Dictionary<string, int> keyCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Counts the kinds seen, null excluded; 0 means only nulls or nothing at all.
            /// </summary>
            public int KindCount => (HasObject ? 1 : 0) + (HasList ? 1 : 0) + (HasNumber ? 1 : 0)
                + (HasString ? 1 : 0) + (HasBoolean ? 1 : 0);
            /// the kinds of this object's member values, one bit per kind
            public int ValueKinds;
            public int ValueKindCount
            {
                get
                {
                    int n = 0;
                    // Clears the lowest set bit on each turn, so the loop runs once per kind bit
                    // set.
                    for (int bits = ValueKinds; bits != 0; bits &= bits - 1) n++;
                    return n;
                }
            }
            /// whether some member value of this object is an object or a list
            public bool MapObjects;
            /// whether the place must be written as a map
            public bool ForceMap;

            public bool Has(char letter)
            {
                switch (letter)
                {
                    case 'o': return HasObject;
                    case 'a': return HasList;
                    case 'n': return HasNumber;
                    case 's': return HasString;
                    case 'b': return HasBoolean;
                    default: return false;
                }
            }

            /// <summary>
            /// Creates the child on first request and records it in ChildOrder, which fixes the
            /// order in which Decide visits children and so the schema's ids.
            /// </summary>
            public Stat Child(string key)
            {
                if (!Children.TryGetValue(key, out var child))
                {
                    Children[key] = child = new Stat();
                    ChildOrder.Add(key);
                }
                return child;
            }

            /// The children of an object with these keys: each key list is kept once and
            /// counted each time it is seen.
            public Stat[] Shape(string[] keys)
            {
                // The first time a key list is seen, its child Stats are set up and its keys enter
                // keyOrder with count 0, so the order follows first appearance; uses are counted
                // only in shapeUses until Fold.
                if (!shapeIndex.TryGet(keys, out int shape))
                {
                    shape = Shapes.Count;
                    shapeIndex.Add(keys, shape);
                    Shapes.Add(keys);
                    shapeUses.Add(0);
                    var at = new Stat[keys.Length];
                    for (int i = 0; i < keys.Length; i++)
                    {
                        at[i] = Child(ChildKey(keys[i]));
                        if (!keyCounts.ContainsKey(keys[i]))
                        {
                            keyCounts[keys[i]] = 0;
                            keyOrder.Add(keys[i]);
                        }
                    }
                    shapeChildren.Add(at);
                }
                // Example: the list ["a", "b"] seen three times has shapeUses 3 until Fold adds 3
                // to both a and b.
                shapeUses[shape]++;
                return shapeChildren[shape];
            }

            /// <summary>
            /// Adds straight to a key's count; streamed map entries come through here, since they
            /// have no key list.
            /// </summary>
            public void CountKey(string key, int times = 1)
            {
                if (keyCounts.TryGetValue(key, out int count))
                    keyCounts[key] = count + times;
                else
                {
                    keyCounts[key] = times;
                    keyOrder.Add(key);
                }
            }

            public IEnumerable<(string, int)> KeyCounts()
            {
                // Folds pending uses first, so the counts include every key list seen.
                Fold();
                foreach (string key in keyOrder)
                    yield return (key, keyCounts[key]);
            }

            void Fold()
            {
                // Moves each key list's use count into its keys' counts and resets it, so folding
                // twice never counts twice.
                for (int i = 0; i < Shapes.Count; i++)
                    if (shapeUses[i] != 0)
                    {
                        foreach (string key in Shapes[i]) keyCounts[key] += shapeUses[i];
                        shapeUses[i] = 0;
                    }
            }

            /// <summary>
            /// Builds one item Stat for a map out of all its member Stats: kind flags are or-ed,
            /// Whole, AllTimes and ExactAt are and-ed, and Digits and Most take the larger value.
            /// </summary>
            public void Merge(Stat other)
            {
                if (other == null) return;
                Null |= other.Null;
                HasObject |= other.HasObject;
                HasList |= other.HasList;
                HasNumber |= other.HasNumber;
                HasString |= other.HasString;
                HasBoolean |= other.HasBoolean;
                Whole &= other.Whole;
                AllTimes &= other.AllTimes;
                Digits = Math.Max(Digits, other.Digits);
                for (int i = 0; i < ExactAt.Length; i++)
                    ExactAt[i] &= other.ExactAt[i];
                if (other.Item != null)
                {
                    // When this Stat has no Item, the other's Item object itself is taken.
                    if (Item == null) Item = other.Item;
                    else Item.Merge(other.Item);
                }
                ListHasObjects |= other.ListHasObjects;
                // A child missing here takes the other's child Stat object; an existing child has
                // the other merged into it.
                foreach (string key in other.ChildOrder)
                {
                    if (Children.TryGetValue(key, out var child))
                        child.Merge(other.Children[key]);
                    else { Children[key] = other.Children[key]; ChildOrder.Add(key); }
                }
                // Both sides fold before key lists move: the other's uses are already in its key
                // counts, so its key lists are added here with zero uses and no child Stats.
                Fold();
                other.Fold();
                foreach (string[] keys in other.Shapes)
                    if (!shapeIndex.TryGet(keys, out _))
                    {
                        shapeIndex.Add(keys, Shapes.Count);
                        Shapes.Add(keys);
                        shapeUses.Add(0);
                        shapeChildren.Add(null);
                    }
                Most = Math.Max(Most, other.Most);
                ValueKinds |= other.ValueKinds;
                MapObjects |= other.MapObjects;
                // The other's folded key counts add to this Stat's, with new keys appended in the
                // other's order.
                foreach (var (key, count) in other.KeyCounts())
                {
                    if (keyCounts.TryGetValue(key, out int left))
                        keyCounts[key] = left + count;
                    else
                    {
                        keyCounts[key] = count;
                        keyOrder.Add(key);
                    }
                }
            }

            /// the most keys any object at this place had
            public int Most;
        }

        /// The texts of the data, counted in the order they are first seen, and the
        /// prefixes of the texts that end in numbers or hexadecimal digits.
        sealed class Inference
        {
            /// <summary>
            /// CountOrder and Counts hold whole texts; PrefixOrder and prefixes hold the beginnings
            /// of prefixed and split texts, each only once.
            /// </summary>
            public readonly List<string> CountOrder = new List<string>();
            public readonly Dictionary<string, int> Counts = new Dictionary<string, int>(StringComparer.Ordinal);
            public readonly List<string> PrefixOrder = new List<string>();
            readonly HashSet<string> prefixes = new HashSet<string>(StringComparer.Ordinal);

            public void Count(string text, int times = 1)
            {
                // A Prefixed text adds only its prefix and is never counted whole, so only its
                // prefix can become a dictionary word. A Split text adds its beginning and is also
                // counted whole, so a repeated one is written as a word.
                switch (FormOf(text))
                {
                    case Form.Prefixed:
                        AddPrefix(text.Substring(0, PrefixLength(text)));
                        return;
                    case Form.Split:
                        AddPrefix(text.Substring(0, text.Length - 7));
                        break;
                }
                // times lets Decide add a map key's whole count at once.
                if (Counts.TryGetValue(text, out int have))
                    Counts[text] = have + times;
                else
                {
                    Counts[text] = times;
                    CountOrder.Add(text);
                }
            }

            void AddPrefix(string prefix)
            {
                if (prefixes.Add(prefix))
                    PrefixOrder.Add(prefix);
            }

            public void Collect(Stat stat, FlatJson f, int at)
            {
                // Walks one value recursively into stat: list items all go to stat.Item, and
                // object members go to the child Stat of their key.
                var kind = KindOf(f, at);
                switch (kind)
                {
                    case Kind.Null:
                        stat.Null = true;
                        break;
                    case Kind.Number:
                        stat.HasNumber = true;
                        double x = NumberOf(f, at);
                        // Whole path: safe integers within MaxScaled. A larger integer takes the
                        // fractional path, where no digit count fits it, which makes its place a
                        // general number place.
                        if (VlqText.IsSafeInteger(x) && Math.Abs(x) <= MaxScaled)
                        {
                            // Any whole number outside [10^12, 10^13) rules out a time place.
                            if (x < 1e12 || x >= 1e13) stat.AllTimes = false;
                            // A whole number also rules out k digits when scaling it by 10^k would
                            // pass MaxScaled, since a decimal place scales whole numbers too.
                            // Example: 2^46 times 10 passes 2^49, so ExactAt[1] is cleared.
                            for (int k = 1; k <= MaxDigits; k++)
                                if (stat.ExactAt[k] && Math.Abs(x) * Scales[k] > MaxScaled)
                                    stat.ExactAt[k] = false;
                        }
                        else
                        {
                            stat.Whole = false;
                            // Digits becomes the fewest digits that hold x exactly, or MaxDigits +
                            // 1 when none does. Example: 0.125 needs 3.
                            int k = 1;
                            while (k <= MaxDigits && !ExactAt(x, k)) k++;
                            stat.Digits = Math.Max(stat.Digits, k);
                            // Clears every digit count this number does not fit, so a place
                            // becomes decimal only if its Digits count is exact for all of its
                            // numbers.
                            for (int j = 1; j <= MaxDigits; j++)
                                if (stat.ExactAt[j] && !ExactAt(x, j))
                                    stat.ExactAt[j] = false;
                        }
                        break;
                    case Kind.String:
                        stat.HasString = true;
                        // Only string values are counted as texts here; object keys are not, and
                        // map keys are counted later by Decide.
                        Count(f[at].Text);
                        break;
                    case Kind.Boolean:
                        stat.HasBoolean = true;
                        break;
                    case Kind.List:
                    {
                        stat.HasList = true;
                        // One item Stat is shared by all lists at this place.
                        stat.Item = stat.Item ?? new Stat();
                        int first = f[at].First, after = f[at].Count;
                        for (int i = 0; i < after; i++)
                        {
                            var childKind = KindOf(f, first + i);
                            if (childKind == Kind.Object || childKind == Kind.List)
                                stat.ListHasObjects = true;
                            Collect(stat.Item, f, first + i);
                        }
                        break;
                    }
                    case Kind.Object:
                    {
                        stat.HasObject = true;
                        string[] keys = f[at].Keys;
                        int first = f[at].First;
                        // Most keeps the largest key count seen, which Decide compares with
                        // MapKeys.
                        stat.Most = Math.Max(stat.Most, keys.Length);
                        var childStats = stat.Shape(keys);
                        for (int i = 0; i < keys.Length; i++)
                        {
                            var childKind = KindOf(f, first + i);
                            if (childKind != Kind.Null)
                                stat.ValueKinds |= 1 << (int)childKind;
                            if (childKind == Kind.Object || childKind == Kind.List)
                                stat.MapObjects = true;
                            Collect(childStats[i], f, first + i);
                        }
                        break;
                    }
                }
            }

            /// One entry of a streamed map, counted as a member of the map: its key is
            /// counted and its value goes to the map's items.
            public void CollectEntry(Stat map, string key, FlatJson f)
            {
                // An entry's value sits at index 0 of its own FlatJson.
                var kind = KindOf(f, 0);
                if (kind != Kind.Null)
                    map.ValueKinds |= 1 << (int)kind;
                if (kind == Kind.Object || kind == Kind.List)
                    map.MapObjects = true;
                map.CountKey(key);
                map.Item = map.Item ?? new Stat();
                Collect(map.Item, f, 0);
            }
        }

        #endregion

        #region shape

        /// <summary>
        /// One place in the schema, shared by every value at that path; it also holds the running
        /// values that the writer and reader update as they go.
        /// </summary>
        sealed class Node
        {
            /// <summary>
            /// Position in Schema.Nodes and in the N lines; the reader requires ids in order.
            /// </summary>
            public int Id;
            /// the key this place answers to in its parent ('[]' in a list, '{}' in a map,
            /// '~k' under a mixed place, and the word otherwise)
            public string Key;
            /// <summary>
            /// Type letters: z only null, b boolean, i whole, t time, d decimal, n any number, s
            /// string, a list, m map, o object, u mixed.
            /// </summary>
            public char Type = 'z';
            /// <summary>
            /// For a decimal place Scale is 10^Digits; every other place keeps Scale 1.
            /// </summary>
            public int Digits;
            public long Scale = 1;
            /// <summary>
            /// Nullable shifts every code up by one so that 0 means null; Breaks adds line breaks
            /// between items; Derivable is only ever read, and a derivable place's codes start at
            /// 2.
            /// </summary>
            public bool Nullable, Derivable, Breaks;
            /// the place of a list's or a map's items
            public Node Item;
            /// the child places by their keys, and in the order they were decided
            public readonly Dictionary<string, Node> Children = new Dictionary<string, Node>(StringComparer.Ordinal);
            public readonly List<Node> ChildList = new List<Node>();
            /// the key lists an object place's data uses, each with its child places in key order
            public readonly List<string[]> Shapes = new List<string[]>();
            public readonly KeysMap<int> ShapeIndex = new KeysMap<int>();
            public readonly List<Node[]> ShapeChildren = new List<Node[]>();
            public Node Parent;
            /// the previous number on a place that keeps the differences between its numbers
            public long Previous;
            /// <summary>
            /// Tells a time place whether Previous holds its own last value yet; until it does, the
            /// file-wide last time is used instead.
            /// </summary>
            public bool Started;
            /// the last digits written after each prefix at this place, by dictionary number
            public readonly Dictionary<long, long> Prefixes = new Dictionary<long, long>();

            /// <summary>
            /// Example: a nullable decimal place with two digits gives "d2?", and a breaking list
            /// gives "a/"; the reader parses the same pattern.
            /// </summary>
            public string TypeToken => Type + (Type == 'd'
                ? Digits.ToString(CultureInfo.InvariantCulture) : "")
                + (Nullable ? "?" : "") + (Derivable ? "^" : "") + (Breaks ? "/" : "");

            public void AddShape(string[] keys)
            {
                // Links each key to its child place through ChildKey; a key with no child place
                // stays null, and the reader fails only when such a key list is actually used.
                var at = new Node[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                    at[i] = Children.TryGetValue(ChildKey(keys[i]), out var child) ? child : null;
                ShapeIndex.Add(keys, Shapes.Count);
                Shapes.Add(keys);
                ShapeChildren.Add(at);
            }
        }

        /// Values keyed by key lists: found first by the array itself, then by the names it
        /// holds; up to 4096 arrays are remembered by reference.
        sealed class KeysMap<T>
        {
            /// <summary>
            /// byReference finds a FlatJson key array by identity without comparing names; byNames,
            /// using FlatJson's key comparer, finds an equal list held in another array.
            /// </summary>
            readonly Dictionary<string[], T> byReference = new Dictionary<string[], T>(ReferenceKeys.Instance);
            readonly Dictionary<string[], T> byNames = new Dictionary<string[], T>(FlatJson.KeysComparer.Instance);

            public bool TryGet(string[] keys, out T value)
            {
                if (byReference.TryGetValue(keys, out value))
                    return true;
                if (!byNames.TryGetValue(keys, out value))
                    return false;
                // A hit by names caches the array by identity until 4096 arrays are cached; after
                // that, other arrays are found by names every time.
                if (byReference.Count < 4096)
                    byReference[keys] = value;
                return true;
            }

            public void Add(string[] keys, T value)
            {
                // Add stores the list both ways, whatever the cache size.
                byNames[keys] = value;
                byReference[keys] = value;
            }
        }

        sealed class ReferenceKeys : IEqualityComparer<string[]>
        {
            public static readonly ReferenceKeys Instance = new ReferenceKeys();
            public bool Equals(string[] a, string[] b) => ReferenceEquals(a, b);
            /// <summary>
            /// RuntimeHelpers.GetHashCode gives the identity hash, which matches ReferenceEquals.
            /// </summary>
            public int GetHashCode(string[] keys) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(keys);
        }

        /// The places of a file, in id order: a place comes before its children.
        sealed class Schema
        {
            public Node Root;
            public readonly List<Node> Nodes = new List<Node>();

            /// <summary>
            /// Ids follow creation order, and Decide creates a node before its children, so every
            /// parent's id is lower than its children's.
            /// </summary>
            public Node NewNode(string key, Node parent)
            {
                var node = new Node { Id = Nodes.Count, Key = key, Parent = parent };
                Nodes.Add(node);
                return node;
            }

            /// <summary>
            /// Turns what the data shows of a place into a type. <paramref name="only"/>
            /// restricts it to one kind the data has, which is how a mixed place's children
            /// are decided.
            /// </summary>
            public Node Decide(Inference inference, Stat stat, string key, Node parent, bool breaks, char only = '\0')
            {
                var node = NewNode(key, parent);
                // A mixed place's children never take the null: the mixed place itself is
                // nullable, and a null value stops there.
                node.Nullable = only == '\0' && stat.Null;
                int kinds = only != '\0' ? 1 : stat.KindCount;
                // Only nulls or no values at all: a 'z' place, for which a null is written as
                // nothing.
                if (kinds == 0)
                {
                    node.Type = 'z';
                    return node;
                }
                else if (kinds > 1)
                {
                    // Several kinds make a mixed place, with one child per kind keyed "~" plus the
                    // kind letter, each decided from the same Stat restricted to that kind.
                    // Example: numbers and strings give the children "~n" and "~s".
                    node.Type = 'u';
                    foreach (char kind in KindLetters)
                        if (stat.Has(kind))
                        {
                            var child = Decide(inference, stat, "~" + kind, node, breaks, kind);
                            node.Children[child.Key] = child;
                            node.ChildList.Add(child);
                        }
                    return node;
                }

                // The place's one kind, found in KindLetters order.
                char only1 = only != '\0' ? only : KindLetters.First(stat.Has);
                switch (only1)
                {
                    case 'n':
                        // Whole numbers give a time place when all of them are in the time range,
                        // and a whole place otherwise; any other numbers give a general number
                        // place unless a digit count fits.
                        node.Type = stat.Whole ? (stat.AllTimes ? 't' : 'i') : 'n';
                        // Example: 0.5 and 0.25 give Digits 2 with ExactAt[2] still true, so a d2
                        // place; with 2^50 among them Digits becomes 5 and the place stays 'n'.
                        if (!stat.Whole && stat.Digits <= MaxDigits && stat.ExactAt[stat.Digits])
                        {
                            node.Type = 'd';
                            node.Digits = stat.Digits;
                            node.Scale = Scales[stat.Digits];
                        }
                        break;
                    case 's': node.Type = 's'; break;
                    case 'b': node.Type = 'b'; break;
                    case 'a':
                        node.Type = 'a';
                        // Only the first list or map on a path that holds objects or lists breaks
                        // lines; everything beneath it is decided with breaks off.
                        node.Breaks = breaks && stat.ListHasObjects;
                        // A list place seen only empty has no Item Stat, so its item is decided
                        // from an empty one and becomes a 'z' place.
                        node.Item = Decide(inference, stat.Item ?? new Stat(), "[]", node, breaks && !node.Breaks);
                        break;
                    default:
                        // A map when it must be one, or when an object would have too many
                        // keys or key lists and its member values are of at most one kind.
                        if (stat.ForceMap || (stat.Most > MapKeys || stat.Shapes.Count > MapShapes)
                            && stat.ValueKindCount <= 1)
                        {
                            // A map writes its keys in the data, so its keys are counted into the
                            // dictionary now, before the dictionary is built.
                            node.Type = 'm';
                            foreach (var (childKey, count) in stat.KeyCounts())
                                inference.Count(childKey, count);
                            node.Breaks = breaks && stat.MapObjects;
                            // A forced map has already gathered its entry values in Item; any
                            // other map merges all its member Stats into one, so every entry
                            // shares one item place.
                            var collective = stat.ForceMap
                                ? stat.Item ?? new Stat()
                                : new Stat();
                            if (!stat.ForceMap)
                                foreach (var childKey in stat.ChildOrder)
                                    collective.Merge(stat.Children[childKey]);
                            node.Item = Decide(inference, collective, "{}", node, breaks && !node.Breaks);
                        }
                        else
                        {
                            // An object place: one child per child key, then its key lists, added
                            // after the children so that each key finds its place.
                            node.Type = 'o';
                            foreach (string child1 in stat.ChildOrder)
                            {
                                var child = Decide(inference, stat.Children[child1], child1, node, breaks);
                                node.Children[child1] = child;
                                node.ChildList.Add(child);
                            }
                            foreach (string[] shape in stat.Shapes)
                                node.AddShape(shape);
                        }
                        break;
                }
                return node;
            }

            /// <summary>
            /// Writes one N line per place (id, parent id or "-", name, type token), followed by
            /// that place's O lines; parents always come before their children.
            /// </summary>
            public void WriteEntries(List<string> entries)
            {
                foreach (var node in Nodes)
                {
                    var parent = node.Parent;
                    // A list's item and a map's item are named by their bare markers, and the root
                    // by "-"; every other key goes through EncodeUriComponent.
                    string name = parent == null ? "-"
                        : node.Key == "[]" && parent.Type == 'a' ? "[]"
                        : node.Key == "{}" && parent.Type == 'm' ? "{}"
                        : VlqText.EncodeUriComponent(node.Key);
                    entries.Add($"N {node.Id} {(parent == null ? "-" : parent.Id.ToString(CultureInfo.InvariantCulture))} "
                        + $"{name} {node.TypeToken}");
                    // An empty key list is written as "O" and the id alone, which the reader takes
                    // as an empty list.
                    if (node.Type == 'o')
                        foreach (string[] shape in node.Shapes)
                            entries.Add("O " + node.Id + (shape.Length == 0 ? ""
                                : " " + string.Join(" ", shape.Select(VlqText.EncodeUriComponent))));
                }
            }
        }

        /// Writes values into the data part, place by place.
        sealed class Encoder
        {
            readonly VlqText.Writer w;
            readonly Dictionary<string, int> index;
            /// <summary>
            /// The last value written at any time place; it is shared by all places within this
            /// encoder.
            /// </summary>
            long lastTime;

            public Encoder(VlqText.Writer writer, Dictionary<string, int> index)
            {
                w = writer;
                this.index = index;
            }

            /// <summary>
            /// Code layout: after the null shift, the low two bits give the form (0 dictionary
            /// word, 1 prefix plus digits, 2 bytes or split hex, 3 literal text). Example: "hi",
            /// not in the dictionary and plain, writes 2*4+3 = 11 and then the text.
            /// </summary>
            void String(string text, Node node, long shift)
            {
                // A dictionary hit comes before every other form, so a repeated UUID or hex text
                // is written as its word.
                if (index.TryGetValue(text, out int word))
                {
                    w.Unsigned(word * 4L + shift);
                    return;
                }
                switch (FormOf(text))
                {
                    case Form.Prefixed:
                    {
                        // Example: "tile42" with "tile" as word 3 writes 13, then 42 minus the
                        // last digits written after "tile" at this place (0 the first time);
                        // "tile45" after it writes 13 and then 3.
                        int len = PrefixLength(text);
                        if (index.TryGetValue(text.Substring(0, len), out int prefixed))
                        {
                            long digits = 0;
                            for (int i = len; i < text.Length; i++)
                                digits = digits * 10 + (text[i] - '0');
                            w.Unsigned(prefixed * 4L + 1 + shift);
                            // The difference is signed, since the digits may go down.
                            w.Signed(digits - (node.Prefixes.TryGetValue(prefixed, out long printed) ? printed : 0));
                            node.Prefixes[prefixed] = digits;
                            return;
                        }
                        // A prefix missing from the dictionary falls through to literal text.
                        break;
                    }
                    case Form.Hex:
                    case Form.Uuid:
                        // A UUID without its dashes is 32 hex digits, which make 16 bytes.
                        string hex = FormOf(text) == Form.Uuid ? text.Replace("-", "") : text;
                        var bytes = new byte[hex.Length / 2];
                        for (int i = 0; i < bytes.Length; i++)
                            bytes[i] = (byte)(HexValue(hex[i * 2]) * 16 + HexValue(hex[i * 2 + 1]));
                        // Hex writes its byte count times 4, so the reader finds sub-form 0 and
                        // knows the length; a UUID writes sub-form 1 with a fixed length. Example:
                        // 16 hex digits are 8 bytes, giving code 32*4+2 = 130 when the place is
                        // not nullable.
                        w.Unsigned((FormOf(text) == Form.Uuid ? 1 : bytes.Length * 4L) * 4 + 2 + shift);
                        w.Raw(VlqText.Base64Url(bytes));
                        return;
                    case Form.Split:
                        if (index.TryGetValue(text.Substring(0, text.Length - 7), out int beginning))
                        {
                            // the word, then the last seven hexadecimal digits as one number
                            w.Unsigned((beginning * 4L + 2) * 4 + 2 + shift);
                            // Example: a beginning that is word 5 gives (5*4+2)*4+2 = 90, which
                            // the reader splits into form 2, sub-form 2 and word 5; seven hex
                            // digits fit in 28 bits.
                            long value = 0;
                            for (int i = text.Length - 7; i < text.Length; i++) value = value * 16 + HexValue(text[i]);
                            w.Unsigned(value);
                            return;
                        }
                        break;
                }
                // Literal text: the encoded length goes into the code, then the encoded text
                // follows, and the reader takes exactly that many characters.
                string encoded = VlqText.EncodeUriComponent(text);
                w.Unsigned(encoded.Length * 4L + 3 + shift);
                w.Raw(encoded);
            }

            static int HexValue(char c)
            {
                // Valid only for lowercase hex digits, which FormOf has already checked.
                return c <= '9' ? c - '0' : c - 'a' + 0xa;
            }

            /// <summary>
            /// Writes one value at its place. The order of these calls is the order in which the
            /// Decoder reads, and each place's Previous and Prefixes change as its values are
            /// written.
            /// </summary>
            public void Value(Node node, FlatJson f, int at)
            {
                // On a nullable place, shift 1 keeps 0 free for null.
                long shift = node.Nullable ? 1 : 0;
                var kind = KindOf(f, at);
                if (kind == Kind.Null)
                {
                    // A 'z' place writes nothing for null; any other place writes 0, which the
                    // reader takes as null on a nullable place.
                    if (node.Type != 'z') w.Unsigned(0);
                    return;
                }
                switch (node.Type)
                {
                    case 'b':
                        // On a nullable place: null is 0, false is 1, true is 2.
                        w.Unsigned(shift + (f[at].Kind == FlatJson.Kind.True ? 1 : 0));
                        return;
                    case 'i':
                        // Whole place: the difference from the previous whole number at this
                        // place. Example: 100 then 103 writes Zigzag(100) then Zigzag(3).
                        long whole = (long)NumberOf(f, at);
                        w.Unsigned(shift + VlqText.Zigzag(whole - node.Previous));
                        node.Previous = whole;
                        return;
                    case 't':
                        long time = (long)NumberOf(f, at);
                        // The first value at a time place is taken as a difference from the last
                        // time written anywhere in the file. Example: place A writes
                        // 1000000000000, then the first value at place B, 1000000000500, writes
                        // Zigzag(500).
                        long printed = node.Started ? node.Previous : lastTime;
                        w.Unsigned(shift + VlqText.Zigzag(time - printed));
                        node.Previous = time;
                        node.Started = true;
                        lastTime = time;
                        return;
                    case 'd':
                        // Decimal place: the number is scaled and rounded, then written as the
                        // difference from the previous scaled value. Example: with Digits 2, 3.14
                        // then 3.15 become 314 and 315 and are written as Zigzag(314) then
                        // Zigzag(1).
                        long thousandths = (long)VlqText.JsRound(NumberOf(f, at) * node.Scale);
                        w.Unsigned(shift + VlqText.Zigzag(thousandths - node.Previous));
                        node.Previous = thousandths;
                        return;
                    case 'n':
                        double x0 = NumberOf(f, at);
                        // Safe integers within MaxStep of the previous number write an even code,
                        // twice the Zigzag of the difference; anything else writes 1 after the
                        // shift and then a float. Previous changes only on the even path.
                        if (VlqText.IsSafeInteger(x0)
                            && Math.Abs((long)x0 - node.Previous) <= MaxStep)
                        {
                            w.Unsigned(shift + VlqText.Zigzag((long)x0 - node.Previous) * 2);
                            node.Previous = (long)x0;
                            return;
                        }
                        w.Unsigned(shift + 1);
                        w.Float(x0);
                        return;
                    case 's':
                        String(f[at].Text, node, shift);
                        return;
                    case 'a':
                    {
                        int first = f[at].First, n = f[at].Count;
                        // The list's count, then its items; a breaking list puts a line break
                        // before each item and one after the last.
                        w.Unsigned(shift + n);
                        for (int i = 0; i < n; i++)
                        {
                            if (node.Breaks) w.Raw('\n');
                            Value(node.Item, f, first + i);
                        }
                        if (node.Breaks && n > 0) w.Raw('\n');
                        return;
                    }
                    case 'm':
                    {
                        int first = f[at].First;
                        string[] keys = f[at].Keys;
                        // The map's entry count, then each entry's key and value; a break closes a
                        // non-empty breaking map.
                        w.Unsigned(shift + keys.Length);
                        for (int i = 0; i < keys.Length; i++)
                            Entry(node, keys[i], f, first + i);
                        if (node.Breaks && keys.Length > 0) w.Raw('\n');
                        return;
                    }
                    case 'o':
                    {
                        int first = f[at].First;
                        string[] keys = f[at].Keys;
                        // Finds the key list by array first, then by names; a list the schema
                        // lacks has no number to write.
                        if (!node.ShapeIndex.TryGet(keys, out int shape))
                            throw Fail("an object with a key list that the schema does not have");
                        // The key list number is written only when the reader cannot infer it,
                        // which matches Decoder.Value's object case.
                        if (node.Shapes.Count > 1 || shift != 0)
                            w.Unsigned(shift + shape);
                        var children = node.ShapeChildren[shape];
                        // Members are written in the list's key order, each at its own child
                        // place.
                        for (int i = 0; i < keys.Length; i++)
                            Value(children[i], f, first + i);
                        return;
                    }
                    case 'u':
                    {
                        char letter = Letter(kind);
                        // The kind's index in KindLetters, then the value at that kind's child,
                        // which is never nullable.
                        w.Unsigned(shift + KindLetters.IndexOf(letter));
                        Value(node.Children["~" + letter], f, at);
                        return;
                    }
                    case 'z':
                        throw Fail("a value where only null was seen");
                }
                throw Fail($"unknown place type {node.Type}");
            }

            /// One entry of a map: a line break when the map breaks, the key, then the value.
            public void Entry(Node map, string key, FlatJson f, int at)
            {
                if (map.Breaks) w.Raw('\n');
                // A key is read and written as a string at the map's own place, so keys share its
                // per-prefix digits; the shift is 0 because a key is never null.
                String(key, map, 0);
                Value(map.Item, f, at);
            }

            /// The count of a streamed map; a nullable map's count is shifted by one, as in
            /// any value.
            public void MapStart(Node map, int count)
            {
                w.Unsigned((map.Nullable ? 1 : 0) + count);
            }

            public void MapEnd(Node map, int count)
            {
                // The same closing break that Encoder.Value writes for a non-empty breaking map.
                if (map.Breaks && count > 0) w.Raw('\n');
            }
        }

        #endregion

        #region decoding

        /// <summary>
        /// Reads the data part against the places, mirroring Encoder step for step and keeping the
        /// same running values in the Nodes.
        /// </summary>
        sealed class Decoder
        {
            readonly VlqText.Reader r;
            readonly List<string> dictionary;
            /// <summary>
            /// Mirrors the Encoder's lastTime, so time places must be read in the order they were
            /// written.
            /// </summary>
            long lastTime;
            /// When set, the root's map member with this key is not read into the flat
            /// tree: its entries are streamed instead.
            public string StreamKey;
            /// <summary>
            /// OnEntry receives each entry when the map is read inline; with StopAtStream, the
            /// map's place is kept in StreamNode and read later by Entries.
            /// </summary>
            public Action<string, JToken> OnEntry;
            public bool StopAtStream;
            public Node StreamNode;
            /// where the data part ends: the start of the checksum line
            public int End;

            public Decoder(VlqText.Reader reader, List<string> dictionary)
            {
                r = reader;
                this.dictionary = dictionary;
            }

            string Word(long payload, string what)
            {
                // Any number outside the dictionary fails, including a negative one.
                if (payload < 0 || payload >= dictionary.Count)
                    throw Fail("the data names " + what + " that the dictionary does not have");
                return dictionary[(int)payload];
            }

            string String(long code, Node node)
            {
                // Splits the code, already unshifted, into form and payload; this is the inverse
                // of Encoder.String.
                long kind = code % 4, payload = (code - kind) / 4;
                switch (kind)
                {
                    case 0:
                        return Word(payload, "a string");
                    case 1:
                        string prefixed = Word(payload, "a prefix");
                        // Adds the signed difference to the last digits read after this prefix at
                        // this place, then appends them. Example: word 3 "tile" with last digits
                        // 42 and difference 3 reads "tile45".
                        long digits = (node.Prefixes.TryGetValue(payload, out long have) ? have : 0)
                            + r.Signed();
                        node.Prefixes[payload] = digits;
                        return prefixed + digits.ToString(CultureInfo.InvariantCulture);
                    case 2:
                        long which = payload % 4, word = (payload - which) / 4;
                        // Sub-form 2: a word plus seven hex digits, padded with zeros by the x7
                        // format.
                        if (which == 2) return Word(word, "a prefix") + r.Unsigned().ToString("x7", CultureInfo.InvariantCulture);
                        if (which == 1)
                        {
                            // UUID: 22 Base64url characters carry its 16 bytes, and the dashes go
                            // back in the 8-4-4-4-12 layout.
                            string hex = ToHex(VlqText.FromBase64Url(r.Raw(22)));
                            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4)
                                + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
                        }
                        if (which != 0) throw Fail("the data has an unknown string form");
                        // Hex: word holds the byte count, and ceil(bytes*4/3) characters carry the
                        // bytes. Example: 8 bytes take 11 characters.
                        return ToHex(VlqText.FromBase64Url(r.Raw((int)Math.Ceiling(word * 4 / 3.0))));
                    default:
                        // Literal text: the payload is its encoded length.
                        return VlqText.DecodeUriComponent(r.Raw((int)payload));
                }
            }

            static string ToHex(byte[] bytes)
            {
                var chars = new char[bytes.Length * 2];
                const string digits = "0123456789abcdef";
                for (int i = 0; i < bytes.Length; i++)
                {
                    // High nibble first and lowercase, matching the hex the writer accepted.
                    chars[i * 2] = digits[bytes[i] >> 4];
                    chars[i * 2 + 1] = digits[bytes[i] & 0xf];
                }
                return new string(chars);
            }

            /// whether reading a value at this place takes at least one character of data
            static bool ReadsData(Node node)
            {
                // Bounds list lengths: when every item takes a character, a list cannot hold more
                // items than characters left. An object place with one key list writes no code, so
                // it takes a character only if one of its children does.
                if (node == null || node.Nullable && node.Type != 'z' || node.Derivable) return true;
                if (node.Type == 'z') return false;
                if (node.Type != 'o' || node.Shapes.Count != 1) return true;
                foreach (var child in node.ShapeChildren[0])
                    if (child == null || ReadsData(child)) return true;
                return false;
            }

            static void Number(FlatJson f, int at, double x)
            {
                // Whole results are stored as longs, so 3.00 from a decimal place is stored as the
                // long 3.
                if (VlqText.IsSafeInteger(x)) f.SetLong(at, (long)x);
                else f.SetDouble(at, x);
            }

            public void Value(Node node, FlatJson f, int at, bool root = false)
            {
                // A plain 'z' place reads nothing.
                if (node.Type == 'z' && !node.Derivable)
                {
                    f.SetNull(at);
                    return;
                }
                // An object place with one key list that is neither nullable nor derivable
                // has no code written for it.
                long code = node.Type == 'o' && node.Shapes.Count == 1 && !node.Nullable
                    && !node.Derivable
                    ? 0 : r.Unsigned();
                // This reader has no rules for derivable places, so codes 0 and 1 fail; higher
                // codes are shifted down by two.
                if (node.Derivable)
                {
                    if (code < 2)
                        throw Fail("the field " + node.Key + " is computed by the authority's rules,"
                            + " which this reader does not have; write the file without computed fields");
                    code -= 2;
                }
                if (node.Nullable)
                {
                    if (code == 0) { f.SetNull(at); return; }
                    code--;
                }
                switch (node.Type)
                {
                    case 'z':
                        f.SetNull(at);
                        return;
                    case 'b':
                        // After the null shift, code 1 is true and 0 is false.
                        f.SetBool(at, code == 1);
                        return;
                    case 'i':
                        // Adds the difference to this place's running value, undoing the writer's
                        // difference.
                        node.Previous += VlqText.Unzigzag(code);
                        f.SetLong(at, node.Previous);
                        return;
                    case 't':
                        long printed = node.Started ? node.Previous : lastTime;
                        node.Previous = printed + VlqText.Unzigzag(code);
                        node.Started = true;
                        lastTime = node.Previous;
                        f.SetLong(at, node.Previous);
                        return;
                    case 'd':
                        node.Previous += VlqText.Unzigzag(code);
                        Number(f, at, node.Previous / (double)node.Scale);
                        return;
                    case 'n':
                        // Code 1 is a float; any other code is halved to give the Zigzag
                        // difference, because the writer doubled it.
                        if (code == 1) Number(f, at, r.Float());
                        else
                        {
                            node.Previous += VlqText.Unzigzag(code / 2);
                            f.SetLong(at, node.Previous);
                        }
                        return;
                    case 's':
                        f.SetString(at, String(code, node));
                        return;
                    case 'a':
                    {
                        // A count above the characters left is rejected before SetArray, unless
                        // the items may take no characters. Example: with 10 characters left, a
                        // count of 11 fails.
                        if (code < 0 || code > int.MaxValue || ReadsData(node.Item) && code > End - r.At)
                            throw Fail("the data has a list longer than the file");
                        int n = (int)code;
                        int first = f.SetArray(at, n);
                        for (int i = 0; i < n; i++)
                        {
                            SkipBreak();
                            Value(node.Item, f, first + i);
                        }
                        SkipBreak();
                        return;
                    }
                    case 'm':
                    {
                        // Every entry has a key, which takes at least one character, so a map's
                        // count is always bounded by the characters left.
                        if (code < 0 || code > End - r.At)
                            throw Fail("the data has a map longer than the file");
                        int n = (int)code;
                        var keys = new string[n];
                        int first = f.SetObject(at, keys);
                        for (int i = 0; i < n; i++)
                        {
                            SkipBreak();
                            keys[i] = String(r.Unsigned(), node);
                            Value(node.Item, f, first + i);
                        }
                        SkipBreak();
                        // Runs once all keys are read; a repeated key would give an object with a
                        // repeated member.
                        CheckUnique(keys);
                        return;
                    }
                    case 'o':
                    {
                        // Codes beyond the key lists fail; for a place with one key list, the code
                        // is 0 without anything being read.
                        if (code >= node.Shapes.Count)
                            throw Fail("the data names a key list that the schema does not have");
                        string[] keys = node.Shapes[(int)code];
                        var children = node.ShapeChildren[(int)code];
                        // Every key must have a child place before any value is read.
                        for (int i = 0; i < keys.Length; i++)
                            if (children[i] == null)
                                throw Fail("the schema has no place for the key " + keys[i]);
                        if (root && StreamKey != null)
                        {
                            // Streaming applies only at the root and only when the member is a map
                            // place; otherwise the object is read whole.
                            int member = Array.IndexOf(keys, StreamKey);
                            if (member >= 0 && children[member].Type == 'm')
                            {
                                // the map is left out of the root: kept for streaming when
                                // the reading stops there, else handed to OnEntry entry by entry
                                if (member != keys.Length - 1 && StopAtStream)
                                    throw Fail("the map " + StreamKey + " is not the last member of the"
                                        + " file's root");
                                // The root object is built without the map's key, keeping the
                                // other keys in order.
                                var kept = new string[keys.Length - 1];
                                Array.Copy(keys, 0, kept, 0, member);
                                Array.Copy(keys, member + 1, kept, member, keys.Length - member - 1);
                                int fi = f.SetObject(at, kept);
                                // Values are read in the file's key order; k counts the kept
                                // members, skipping the map.
                                int j = 0, k = 0;
                                for (; j < keys.Length; j++)
                                    if (j == member) { if (StopAtStream) StreamNode = children[j]; else Stream(children[j]); }
                                    else Value(children[j], f, fi + k++);
                                return;
                            }
                        }
                        {
                        int first = f.SetObject(at, keys);
                        for (int i = 0; i < keys.Length; i++)
                            Value(children[i], f, first + i);
                        return;
                        }
                    }
                    case 'u':
                    {
                        // The kind index must be a KindLetters position for which the place has a
                        // child.
                        if (code >= KindLetters.Length)
                            throw Fail($"the data has an unknown kind {code}");
                        if (!node.Children.TryGetValue("~" + KindLetters[(int)code], out var child))
                            throw Fail("the data has a kind that its place does not hold");
                        Value(child, f, at);
                        return;
                    }
                }
                throw Fail($"unknown place type {node.Type}");
            }

            /// Fails on a map that holds the same key more than once.
            static void CheckUnique(string[] keys)
            {
                // Small maps compare every pair of keys; larger ones use a set.
                if (keys.Length < 2) return;
                if (keys.Length <= 16)
                {
                    for (int i = 1; i < keys.Length; i++)
                        for (int j = 0; j < i; j++)
                            if (string.Equals(keys[i], keys[j], StringComparison.Ordinal))
                                throw Fail("a map has the key " + keys[i] + " twice");
                    return;
                }
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string key in keys)
                    if (!seen.Add(key))
                        throw Fail("a map has the key " + key + " twice");
            }

            /// A streamed map's entries, and then the file's end.
            public IEnumerable<(string, FlatJson)> Entries(int end, FlatJson into)
            {
                // Reads the kept map lazily, after the header. The same FlatJson is reset and
                // refilled for each entry, so each yielded entry holds only until the next is
                // requested, and the end check runs only when the enumeration reaches its end.
                if (StreamNode != null)
                {
                    Node map = StreamNode;
                    long count = r.Unsigned();
                    // A nullable map's count is shifted by one, so a null map (0) yields no
                    // entries.
                    if (map.Nullable && count != 0)
                        count--;
                    for (long i = 0; i < count; i++)
                    {
                        SkipBreak();
                        string key = String(r.Unsigned(), map);
                        into.Reset();
                        Value(map.Item, into, 0);
                        yield return (key, into);
                    }
                }
                SkipBreak();
                // The data must end at the line break before the X line, or just after it.
                if (r.At != end - 1 && r.At != end)
                    throw Fail("the file has more data than its schema");
            }

            /// Reads a map's entries and hands each to OnEntry as it is read.
            void Stream(Node map)
            {
                long count = r.Unsigned();
                if (map.Nullable)
                {
                    if (count == 0) return;
                    count--;
                }
                var into = new FlatJson();
                for (long i = 0; i < count; i++)
                {
                    SkipBreak();
                    string key = String(r.Unsigned(), map);
                    into.Reset();
                    Value(map.Item, into, 0);
                    // Each entry is turned into a JToken before the FlatJson is reset for the next
                    // entry.
                    OnEntry(key, into.ToJToken(0));
                }
                SkipBreak();
            }

            /// <summary>
            /// Line breaks carry no data; they are skipped wherever the writer may have put them.
            /// </summary>
            public void SkipBreak()
            {
                while (r.Peek == '\n') r.At++;
            }

            public bool Done => r.Done;
        }

        #endregion

        #region public reading

        public static JToken Decode(string text)
        {
            return DecodeWith(text, null, null);
        }

        /// Reads a file whose root member mapKey is a map: its entries are handed to
        /// onEntry as they are read instead of being kept in the root.
        public static JObject DecodeWithMap(string text, string mapKey, Action<string, JToken> onEntry)
        {
            // The root must be an object for the map to be left out of it.
            return DecodeWith(text, mapKey, onEntry) as JObject
                ?? throw Fail("the file's root is not an object");
        }

        /// <summary>
        /// Opens a world file for streaming: the map is the root's last member, never held
        /// whole; its entries are yielded as they are read.
        /// </summary>
        public static (JObject header, IEnumerable<KeyValuePair<string, JToken>> entries) OpenWithMap(
            string text, string mapKey)
        {
            // Each entry becomes a JToken as the enumeration reaches it.
            var (header, entries) = OpenWithFlatMap(text, mapKey);
            return (header, entries.Select(entry =>
                new KeyValuePair<string, JToken>(entry.Key, entry.Value.ToJToken(0))));
        }

        public static (JObject header, IEnumerable<(string Key, FlatJson Value)> entries)
            OpenWithFlatMap(string text, string mapKey)
        {
            // The header members are read now, and the map's data is read only as the returned
            // entries are enumerated; StopAtStream requires the map to be the root's last member.
            var (decoder, root, end) = Prepare(text);
            decoder.StreamKey = mapKey;
            decoder.StopAtStream = true;
            // Skips any line break at the start of the data.
            decoder.SkipBreak();
            var flat = new FlatJson();
            decoder.Value(root, flat, 0, root: true);
            return (flat.ToJToken(0) as JObject ?? throw Fail("the file's root is not an object"),
                decoder.Entries(end, new FlatJson()));
        }

        static JToken DecodeWith(string text, string mapKey, Action<string, JToken> onEntry)
        {
            var (decoder, root, end) = Prepare(text);
            decoder.StreamKey = mapKey;
            decoder.OnEntry = onEntry;
            decoder.SkipBreak();
            var flat = new FlatJson();
            decoder.Value(root, flat, 0, root: true);
            // Runs Entries to its end for the end-of-data check; with no StreamNode it yields
            // nothing.
            foreach (var _ in decoder.Entries(end, flat)) { }
            return flat.ToJToken(0);
        }

        /// <summary>
        /// Checks the frame and the checksum, reads the header line, parses the D, N and O lines
        /// into a dictionary and places, and sets up a Decoder at the start of the data.
        /// </summary>
        static (Decoder decoder, Node root, int end) Prepare(string text)
        {
            // crcAt is the start of the X line, just after the line break before it; when there is
            // none, LastIndexOf gives -1, crcAt becomes 0 and the check below fails.
            int crcAt = text.LastIndexOf("\nX ", StringComparison.Ordinal) + 1;
            if (!text.StartsWith(Format + " ", StringComparison.Ordinal) || crcAt <= 0
                || !text.EndsWith("\n", StringComparison.Ordinal))
                throw Fail("the file is not a complete world file");
            // Compares the checksum of everything before the X line with the text between "X " and
            // the final line break.
            if (VlqText.Crc32Hex(text, 0, crcAt) != text.Substring(crcAt + 2, text.Length - crcAt - 3))
                throw Fail("the file does not match its checksum");

            int headerEnd = text.IndexOf('\n');
            string[] first = text.Substring(0, headerEnd).Split(' ');
            // The header must be exactly the format and the version, separated by one space.
            if (first.Length != 2 || first[0] != Format || first[1] != Version.ToString(CultureInfo.InvariantCulture))
                throw Fail($"this reader reads {Format} version {Version}, not {text.Substring(0, headerEnd)}");

            // The first "\nB\n" marks the data, and it must come before the X line.
            int marker = text.IndexOf("\nB\n", StringComparison.Ordinal);
            if (marker < 0 || marker >= crcAt) throw Fail("the file has no data");
            var dictionary = new List<string>();
            var nodes = new List<Node>();
            var pending = new List<(Node, string[])>();
            Node root = null;
            // Schema lines lie between the header line and the B line.
            foreach (string line in text.Substring(headerEnd + 1, marker - headerEnd - 1).Split('\n'))
            {
                if (line.Length == 0) continue;
                var parts = line.Split(' ');
                switch (parts[0])
                {
                    // E lines are accepted and ignored.
                    case "E":
                        break;
                    case "D":
                        // Words are numbered in the order read across all D lines, matching the
                        // writer's numbering.
                        for (int i = 1; i < parts.Length; i++) dictionary.Add(VlqText.DecodeUriComponent(parts[i]));
                        break;
                    case "V":
                        throw Fail("the file holds fields computed by the authority's rules, which this reader"
                            + " does not have; write it without computed fields");
                    case "N":
                        if (parts.Length != 5) throw Fail("a broken place line");
                        // Places must arrive in id order, so each id equals its position.
                        if (int.Parse(parts[1], CultureInfo.InvariantCulture) != nodes.Count)
                            throw Fail("schema places out of order");
                        // Item markers are kept as they stand and "-" becomes the root's empty
                        // key; every other name is decoded.
                        string key = parts[3] == "[]" || parts[3] == "{}" ? parts[3]
                            : parts[3] == "-" && parts[2] == "-" ? "" : VlqText.DecodeUriComponent(parts[3]);
                        // Type token: a letter, an optional digit, then the optional ?, ^ and /
                        // flags, in that order.
                        var type = Regex.Match(parts[4], "^([zbitdnsamou])([0-9]?)(\\??)(\\^?)(/?)\\z",
                            RegexOptions.CultureInvariant);
                        if (!type.Success) throw Fail("unknown place type " + parts[4]);
                        var node = new Node
                        {
                            Id = nodes.Count,
                            Key = key,
                            Type = type.Groups[1].Value[0],
                            Digits = type.Groups[2].Value.Length > 0 ? type.Groups[2].Value[0] - '0' : 0,
                            Nullable = type.Groups[3].Value == "?",
                            Derivable = type.Groups[4].Value == "^",
                            Breaks = type.Groups[5].Value == "/",
                        };
                        // Only 0 to MaxDigits digits have a scale.
                        if (node.Digits >= Scales.Length) throw Fail("an unknown decimal scale");
                        node.Scale = Scales[node.Digits];
                        if (parts[2] == "-")
                        {
                            root = node;
                        }
                        else
                        {
                            int parent = int.Parse(parts[2], CultureInfo.InvariantCulture);
                            // A parent must already have been read, so a place cannot name itself
                            // or a later place.
                            if (parent < 0 || parent >= nodes.Count) throw Fail("a place names an unknown parent");
                            var owner = nodes[parent];
                            node.Parent = owner;
                            // A list's "[]" and a map's "{}" become the owner's item; any other
                            // key becomes a child.
                            if ((key == "[]" && owner.Type == 'a') || (key == "{}" && owner.Type == 'm')) owner.Item = node;
                            else owner.Children[key] = node;
                        }
                        nodes.Add(node);
                        break;
                    case "O":
                        int place = int.Parse(parts[1], CultureInfo.InvariantCulture);
                        if (place < 0 || place >= nodes.Count) throw Fail("a key list names an unknown place");
                        // Key lists wait until all places are read, since an O line is written
                        // before its place's children.
                        pending.Add((nodes[place], parts.Skip(2).Select(VlqText.DecodeUriComponent).ToArray()));
                        break;
                    default:
                        throw Fail("unknown schema line " + parts[0]);
                }
            }
            if (root == null) throw Fail("the file has no schema");
            // Each list is linked to its children through ChildKey, in file order, which gives the
            // same key list numbers the writer used.
            foreach (var (node, keys) in pending) node.AddShape(keys);

            // The reader starts just after "\nB\n", and End is the start of the X line.
            return (new Decoder(new VlqText.Reader(text, "the world file", marker + 3), dictionary) { End = crcAt },
                root, crcAt);
        }

        #endregion
    }
}
