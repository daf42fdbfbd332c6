/*
 * Encodes a JSON world into a compact byte chunk and decodes it back, either as a token tree with
 * Decode or into a reusable FlatJson with ReadFlat. Encoding walks a FlatJson through Value, which
 * handles each kind of value and hands arrays of objects to Rows. Every string and key list is
 * interned through StringId and ShapeId into tables that all chunks of one store share, so a chunk
 * holds only tags, ids and varints. Read and ReadInto mirror Value, and ReadRows and RowsInto
 * mirror Rows, so the column order that both sides derive from the row shapes must match. Nothing
 * in this class removes a table entry, and a chunk can only be decoded by the store that wrote it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// The compact in-memory form of a world held live.
    ///
    /// Strings and object shapes (the key names of an object, in order) are
    /// interned once per store, arrays of objects are written as one column
    /// per property, and integers are varint-coded. Decoding gives back the
    /// same values, keys and key order that were encoded.
    /// </summary>
    public sealed class WorldStore
    {
        // Tags for one value.
        private const byte Null = 0, False = 1, True = 2;
        private const byte Long = 3;       // an integer within a long
        private const byte Double = 4;     // eight bytes of the value's own bits
        private const byte Text = 5;       // an interned string
        private const byte Numbered = 6;   // a string made of a repeated prefix and a number: "mup0", "commerce0"
        private const byte Array = 7;
        private const byte Object = 8;
        private const byte Table = 9;      // an array of objects: a column per property
        private const byte Big = 10;       // an integer that does not fit a long, kept as its own digits

        /// <summary>
        /// gate serializes every change to the string and shape tables. Readers that look up by id
        /// skip it and rely on each count being published last.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, int> stringIds = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// strings maps an id to its text and doubles in size when full; stringChars sums the
        /// lengths for TableBytes.
        /// </summary>
        private string[] strings = new string[256];
        private int stringCount;
        private long stringChars;

        private readonly Dictionary<string, int> shapeIds = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// shapes holds each shape's key string ids and shapeNames the matching key names, both
        /// indexed by shape id and grown together.
        /// </summary>
        private int[][] shapes = new int[64][];
        private string[][] shapeNames = new string[64][];
        private int shapeCount;
        private long shapeKeys;

        // Shapes found by the contents of a key array and by the array itself,
        // so a key array seen before is not interned and joined again.
        private readonly Dictionary<string[], int> shapesByNames
            = new Dictionary<string[], int>(FlatJson.KeysComparer.Instance);
        private readonly Dictionary<string[], int> shapesByReference
            = new Dictionary<string[], int>(ReferenceNames.Instance);

        /// <summary>
        /// Per-thread scratch objects reused across TryEncode calls on the same thread, so each
        /// call does not build a fresh flattening and writer.
        /// </summary>
        [ThreadStatic] private static FlatJson scratch;
        [ThreadStatic] private static Writer scratchWriter;

        /// <summary>
        /// Counts Decode calls only; ReadFlat does not add to it.
        /// </summary>
        private long decodes;

        /// <summary>Compares key arrays by identity.</summary>
        private sealed class ReferenceNames : IEqualityComparer<string[]>
        {
            public static readonly ReferenceNames Instance = new ReferenceNames();
            public bool Equals(string[] a, string[] b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// The identity hash, so the same array hashes the same however its contents change.
            /// </summary>
            public int GetHashCode(string[] keys) { return RuntimeHelpers.GetHashCode(keys); }
        }

        /// <summary>What the resident form costs, rather than what a file was.</summary>
        public int Strings { get { return Volatile.Read(ref stringCount); } }
        public int Shapes { get { return Volatile.Read(ref shapeCount); } }
        public long Decodes { get { return Interlocked.Read(ref decodes); } }
        public long TableBytes
        {
            get
            {
                // An estimate: 64 bytes per string plus 2 per char, and 120 per shape plus 4 per
                // key id. For example, 10 strings of 50 chars in total and 2 shapes of 3 keys each
                // give 640 + 100 + 240 + 24 = 1004.
                lock (gate) return stringCount * 64L + stringChars * 2 + shapeCount * 120L + shapeKeys * 4;
            }
        }

        private int StringId(string value)
        {
            lock (gate)
            {
                // The same text always gets the same id, so equal strings in different chunks
                // share one entry.
                if (stringIds.TryGetValue(value, out var known)) return known;

                if (stringCount == strings.Length)
                {
                    var wider = new string[strings.Length * 2];
                    System.Array.Copy(strings, wider, stringCount);
                    // The wider array is published before the count, and the count only after the
                    // slot is filled, so StringAt, which takes no lock, never sees an id whose
                    // text is not yet stored.
                    Volatile.Write(ref strings, wider);
                }

                var id = stringCount;
                strings[id] = value;
                stringIds[value] = id;
                stringChars += value.Length;
                Volatile.Write(ref stringCount, id + 1);
                return id;
            }
        }

        private string StringAt(int id)
        {
            // The uint casts reject negative ids as well: -1 becomes 4294967295 and fails the
            // check.
            if ((uint)id >= (uint)Volatile.Read(ref stringCount))
                throw new InvalidOperationException($"World store: no string {id}.");
            return Volatile.Read(ref strings)[id];
        }

        /// <summary>The shape id, and the one names array shared by every value that has it.</summary>
        private int ShapeId(string[] keys)
        {
            lock (gate)
            {
                // Fast path under the lock: first the very same array seen before, then an equal
                // one. The reference cache stops growing at 4096 entries.
                if (shapesByReference.TryGetValue(keys, out var known)) return known;
                if (shapesByNames.TryGetValue(keys, out known))
                {
                    if (shapesByReference.Count < 4096) shapesByReference[keys] = known;
                    return known;
                }
            }

            // The key strings are interned outside this lock, with each StringId call taking gate
            // itself. The ids joined as text, such as "4,9,2", serve as the shape's key.
            var ids = new int[keys.Length];
            for (var i = 0; i < ids.Length; i++) ids[i] = StringId(keys[i]);
            var joined = string.Join(",", ids);

            lock (gate)
            {
                // Checked again, because another thread may have added the same shape between the
                // two locked sections.
                if (shapeIds.TryGetValue(joined, out var known)) return known;

                // A shape not seen before keeps its own copy of the names.
                if (shapeCount == shapes.Length)
                {
                    var widerIds = new int[shapes.Length * 2][];
                    var widerKeys = new string[shapes.Length * 2][];
                    System.Array.Copy(shapes, widerIds, shapeCount);
                    System.Array.Copy(shapeNames, widerKeys, shapeCount);
                    Volatile.Write(ref shapes, widerIds);
                    Volatile.Write(ref shapeNames, widerKeys);
                }

                var id = shapeCount;
                // Cloned so that a later change to the caller's keys array cannot alter the stored
                // names; the clone is the array entered in shapesByNames.
                var names = (string[])keys.Clone();
                shapes[id] = ids;
                shapeNames[id] = names;
                shapeIds[joined] = id;
                shapesByNames[names] = id;
                shapeKeys += ids.Length;
                // The count is written last, as in StringId, so ShapeAt and ShapeNamesAt find both
                // arrays already filled.
                Volatile.Write(ref shapeCount, id + 1);
                return id;
            }
        }

        private string[] ShapeNamesAt(int id)
        {
            if ((uint)id >= (uint)Volatile.Read(ref shapeCount))
                throw new InvalidOperationException($"World store: no shape {id}.");
            return Volatile.Read(ref shapeNames)[id];
        }

        private int[] ShapeAt(int id)
        {
            if ((uint)id >= (uint)Volatile.Read(ref shapeCount))
                throw new InvalidOperationException($"World store: no shape {id}.");
            return Volatile.Read(ref shapes)[id];
        }

        public bool TryEncode(JToken value, out WorldChunk chunk)
        {
            chunk = null;
            // If FlatJson.From fails, nothing is encoded and chunk stays null.
            var flat = scratch ?? (scratch = new FlatJson());
            return FlatJson.From(value, flat, true) && TryEncode(flat, 0, out chunk);
        }

        /// <summary>
        /// Encode an already-flattened value without materialising it into a
        /// token tree first.
        /// </summary>
        public bool TryEncode(FlatJson value, int at, out WorldChunk chunk)
        {
            chunk = null;
            // One writer per thread, cleared first because it keeps its buffer from the previous
            // call.
            scratchWriter ??= new Writer();
            scratchWriter.Clear();
            if (!Value(scratchWriter, value, at)) return false;

            // ToArray copies the used bytes, so the chunk does not share the writer's buffer,
            // which the next call overwrites.
            chunk = new WorldChunk(scratchWriter.ToArray());
            return true;
        }

        public WorldChunk Encode(JToken value)
        {
            return TryEncode(value, out var chunk)
                ? chunk
                : throw new NotSupportedException($"World store: cannot hold a JSON {value?.Type} exactly.");
        }

        private bool Value(Writer w, FlatJson f, int at)
        {
            // The node at index at is the value. The children of an array or object sit in order
            // from n.First to n.First + n.Count - 1.
            var n = f[at];
            switch (n.Kind)
            {
                case FlatJson.Kind.Null: w.Byte(Null); return true;
                case FlatJson.Kind.False: w.Byte(False); return true;
                case FlatJson.Kind.True: w.Byte(True); return true;
                case FlatJson.Kind.Long: w.Byte(Long); w.Signed(n.Bits); return true;
                // Big keeps its digits as an interned string, so no precision is lost, and
                // decoding parses them back.
                case FlatJson.Kind.Big: w.Byte(Big); w.Unsigned((ulong)StringId(n.Text)); return true;
                case FlatJson.Kind.Double:
                    // The bits, not the value.
                    w.Byte(Double);
                    // Fixed writes eight little-endian bytes, so -0.0 and every NaN payload come
                    // back unchanged.
                    w.Fixed(n.Bits);
                    return true;
                case FlatJson.Kind.String:
                    String(w, n.Text);
                    return true;

                case FlatJson.Kind.Array:
                    // Arrays of objects become a table; anything else --
                    // including an empty array, which has no columns -- is
                    // written element by element.
                    if (n.Count > 0 && AllObjects(f, n.First, n.Count))
                    {
                        // Example: [{a:1},{a:2}] becomes a table, while [{a:1},2] and [] stay
                        // plain arrays.
                        w.Byte(Table);
                        var rows = new int[n.Count];
                        // The row indices are consecutive because the array's elements lie from
                        // n.First onward.
                        for (var i = 0; i < rows.Length; i++) rows[i] = n.First + i;
                        return Rows(w, f, rows);
                    }

                    w.Byte(Array);
                    w.Unsigned((ulong)n.Count);
                    for (var i = 0; i < n.Count; i++)
                        if (!Value(w, f, n.First + i)) return false;
                    return true;

                case FlatJson.Kind.Object:
                    w.Byte(Object);
                    // The shape id stands for the key names and their order, so only the member
                    // values follow it.
                    w.Unsigned((ulong)ShapeId(n.Keys));
                    for (var i = 0; i < n.Count; i++)
                        if (!Value(w, f, n.First + i)) return false;
                    return true;

                // Any other kind fails the whole encode instead of writing something the reader
                // cannot restore.
                default: return false;
            }
        }

        private static bool AllObjects(FlatJson f, int first, int count)
        {
            for (var i = 0; i < count; i++)
                if (f[first + i].Kind != FlatJson.Kind.Object) return false;
            return true;
        }

        /// <summary>A column per property, in the order the rows first mention
        /// them. A column whose values are all objects is itself written as
        /// rows (mode 1); anything else is written value by value (mode 0), in
        /// row order.</summary>
        private bool Rows(Writer w, FlatJson f, int[] rows)
        {
            // Layout: the row count, one shape id per row, then for each column a mode byte
            // followed by its values.
            w.Unsigned((ulong)rows.Length);
            var width = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Collects the union of all rows' keys in first-seen order. ReadRows and RowsInto
            // rebuild the same order from the shape ids, which map one to one to names.
            foreach (var at in rows)
            {
                var keys = f[at].Keys;
                w.Unsigned((ulong)ShapeId(keys));
                foreach (var key in keys)
                    if (seen.Add(key)) width.Add(key);
            }

            var column = new List<int>(rows.Length);
            foreach (var name in width)
            {
                column.Clear();
                bool allObjects = true;
                foreach (var at in rows)
                {
                    // A row that lacks this key is skipped, so a column has one entry per row that
                    // has the key. For example, rows {a:1,b:{x:1}} and {b:{x:2},c:3} give column a
                    // (one value, mode 0), column b (two objects, mode 1) and column c (one value,
                    // mode 0).
                    var member = f.Member(at, name);
                    if (member < 0) continue;
                    column.Add(member);
                    if (f[member].Kind != FlatJson.Kind.Object) allObjects = false;
                }

                // The column is never empty, because its name came from some row, so mode 1 always
                // covers at least one object.
                if (allObjects)
                {
                    w.Byte(1);
                    // The nested Rows writes its own count, which the reader checks against the
                    // number of rows that have the key.
                    if (!Rows(w, f, column.ToArray())) return false;
                }
                else
                {
                    w.Byte(0);
                    foreach (var at in column)
                        if (!Value(w, f, at)) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A string ending in a number is written as its prefix and that
        /// number, so "mup0" .. "mup5" share one table entry. Digits with a
        /// leading zero, or more than eighteen of them, are kept as part of
        /// the text so the spelling survives.
        /// </summary>
        private void String(Writer w, string value)
        {
            var end = value.Length;
            // start walks back over the trailing ASCII digits; for "commerce12" it stops at 8,
            // which gives digits = 2.
            var start = end;
            while (start > 0 && value[start - 1] >= '0' && value[start - 1] <= '9') start--;

            var digits = end - start;
            // Accepted: "commerce12" (prefix "commerce", number 12) and "mup0" (a lone zero).
            // Rejected: "item007" and "x05", because the number alone would decode as 7 and 5.
            // Eighteen digits stay below 10^18, which fits in a ulong.
            if (digits > 0 && digits <= 18 && (digits == 1 || value[start] != '0'))
            {
                ulong number = 0;
                for (var i = start; i < end; i++) number = number * 10 + (ulong)(value[i] - '0');
                w.Byte(Numbered);
                // The prefix id and the number follow as varints; decoding appends the number's
                // invariant-culture digits to the prefix.
                w.Unsigned((ulong)StringId(start == 0 ? "" : value.Substring(0, start)));
                w.Unsigned(number);
                return;
            }

            w.Byte(Text);
            w.Unsigned((ulong)StringId(value));
        }

        public JToken Decode(WorldChunk chunk)
        {
            Interlocked.Increment(ref decodes);
            var reader = new Reader(chunk.Bytes);
            // Read consumes exactly one value, so any leftover bytes mean the chunk is not a
            // single value.
            var value = Read(ref reader);
            if (reader.Position != chunk.Bytes.Length)
                throw new InvalidOperationException("World store: a chunk has bytes after its value.");
            return value;
        }

        public void ReadFlat(WorldChunk chunk, FlatJson into)
        {
            // The FlatJson is cleared, and the root value always goes to node 0.
            into.Reset();
            var reader = new Reader(chunk.Bytes);
            ReadInto(ref reader, into, 0);
            if (reader.Position != chunk.Bytes.Length)
                throw new InvalidOperationException("World store: a chunk has bytes after its value.");
        }

        private void ReadInto(ref Reader r, FlatJson f, int at)
        {
            var tag = r.Byte();
            switch (tag)
            {
                case Null: f.SetNull(at); return;
                case False: f.SetBool(at, false); return;
                case True: f.SetBool(at, true); return;
                case Long: f.SetLong(at, r.Signed()); return;
                // The node keeps the raw bits instead of a converted double.
                case Double: f[at] = new FlatJson.Node { Kind = FlatJson.Kind.Double, Bits = r.Fixed() }; return;
                case Text: f.SetString(at, StringAt((int)r.Unsigned())); return;
                case Numbered:
                    var prefix = StringAt((int)r.Unsigned());
                    // Only numbers without a leading zero were encoded this way, so the prefix
                    // plus the digits restores the original text.
                    f.SetString(at, prefix + r.Unsigned().ToString(CultureInfo.InvariantCulture));
                    return;

                // Kept as its digits.
                case Big: f.SetBig(at, StringAt((int)r.Unsigned())); return;

                case Array:
                {
                    var count = (int)r.Unsigned();
                    var first = f.SetArray(at, count);
                    for (var i = 0; i < count; i++) ReadInto(ref r, f, first + i);
                    return;
                }

                case Object:
                {
                    var keys = ShapeNamesAt((int)r.Unsigned());
                    var first = f.SetObject(at, keys);
                    for (var i = 0; i < keys.Length; i++) ReadInto(ref r, f, first + i);
                    return;
                }

                case Table:
                {
                    var count = (int)r.Unsigned();
                    // A table comes back as an ordinary array, whose element slots RowsInto fills
                    // with objects.
                    var first = f.SetArray(at, count);
                    var slots = new int[count];
                    for (var i = 0; i < count; i++) slots[i] = first + i;
                    RowsInto(ref r, f, slots, count);
                    return;
                }

                default: throw new InvalidOperationException($"World store: unknown tag {tag}.");
            }
        }

        private void RowsInto(ref Reader r, FlatJson f, int[] slots, int count)
        {
            var shape = new int[count][];
            // at[i] is where row i's member nodes start; a member's node is at[i] plus the key's
            // position in that row's shape.
            var at = new int[count];
            var width = new List<int>();
            var members = new List<int>();

            for (var i = 0; i < count; i++)
            {
                var id = (int)r.Unsigned();
                shape[i] = ShapeAt(id);
                at[i] = f.SetObject(slots[i], ShapeNamesAt(id));
                foreach (var key in shape[i])
                {
                    var j = width.IndexOf(key);
                    // width lists key ids in first-seen order, the same order in which Rows wrote
                    // the columns; members counts how many rows have each key.
                    if (j < 0) { j = width.Count; width.Add(key); members.Add(0); }
                    members[j]++;
                }
            }

            for (var j = 0; j < width.Count; j++)
            {
                var slotsOfThis = new int[members[j]];
                var k = 0;
                for (var i = 0; i < count; i++)
                {
                    // Example: if key id 7 sits at position 1 in row 0 and position 0 in row 2,
                    // its slots are at[0] + 1 and then at[2] + 0, in row order.
                    var off = System.Array.IndexOf(shape[i], width[j]);
                    if (off >= 0) slotsOfThis[k++] = at[i] + off;
                }

                var mode = r.Byte();
                switch (mode)
                {
                    case 1:
                        var nested = (int)r.Unsigned();
                        // A nested table must have exactly one row per member slot, or the slots
                        // and rows would fall out of step.
                        if (nested != slotsOfThis.Length)
                            throw new InvalidOperationException("World store: a nested column has the wrong length.");
                        RowsInto(ref r, f, slotsOfThis, nested);
                        break;
                    case 0:
                        // Plain values are read one per row that has the key, in row order,
                        // matching what Rows wrote.
                        foreach (var slot in slotsOfThis) ReadInto(ref r, f, slot);
                        break;
                    default: throw new InvalidOperationException($"World store: unknown column mode {mode}.");
                }
            }
        }

        private JToken Read(ref Reader r)
        {
            var tag = r.Byte();
            switch (tag)
            {
                case Null: return JValue.CreateNull();
                case False: return new JValue(false);
                case True: return new JValue(true);
                case Long: return new JValue(r.Signed());
                // Int64BitsToDouble restores exactly the bits that Fixed wrote.
                case Double: return new JValue(BitConverter.Int64BitsToDouble(r.Fixed()));
                case Text: return new JValue(StringAt((int)r.Unsigned()));
                case Numbered:
                    var prefix = StringAt((int)r.Unsigned());
                    return new JValue(prefix + r.Unsigned().ToString(CultureInfo.InvariantCulture));
                case Big:
                    // AllowLeadingSign lets negative digit strings parse; the value goes through
                    // BigInteger because it does not fit a long.
                    return new JValue(BigInteger.Parse(StringAt((int)r.Unsigned()),
                        NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
                case Array:
                    var count = (int)r.Unsigned();
                    var array = new JArray();
                    for (var i = 0; i < count; i++) array.Add(Read(ref r));
                    return array;
                case Object:
                    var keyIds = ShapeAt((int)r.Unsigned());
                    var o = new JObject();
                    // Keys are added in shape order with one value each, so the object's key order
                    // matches the encoded one.
                    foreach (var keyId in keyIds) o.Add(StringAt(keyId), Read(ref r));
                    return o;
                case Table:
                    var rows = ReadRows(ref r);
                    var out_ = new JArray();
                    foreach (var row in rows) out_.Add(row);
                    return out_;
                default: throw new InvalidOperationException($"World store: unknown tag {tag}.");
            }
        }

        /// <summary>The rows of one table, without the array around them, so a
        /// column that is itself rows can use them the same way.</summary>
        private List<JObject> ReadRows(ref Reader r)
        {
            var count = (int)r.Unsigned();
            var shape = new int[count][];
            var keyOf = new List<int>();
            var keyAt = new Dictionary<int, int>();
            var total = new List<int>();
            for (var i = 0; i < count; i++)
            {
                shape[i] = ShapeAt((int)r.Unsigned());
                foreach (var keyId in shape[i])
                {
                    // keyAt maps a key id to its column index, so both this loop and the row
                    // assembly below find the column by dictionary lookup.
                    if (!keyAt.TryGetValue(keyId, out var j)) { keyAt[keyId] = j = keyOf.Count; keyOf.Add(keyId); total.Add(0); }
                    total[j]++;
                }
            }

            var columns = new List<JToken>[keyOf.Count];
            for (var j = 0; j < keyOf.Count; j++)
            {
                var mode = r.Byte();
                switch (mode)
                {
                    case 1:
                        // The nested table's rows are this column's values, one for each row that
                        // has the key.
                        var nested = ReadRows(ref r);
                        if (nested.Count != total[j])
                            throw new InvalidOperationException("World store: a nested column has the wrong length.");
                        columns[j] = new List<JToken>(nested);
                        break;
                    case 0:
                        columns[j] = new List<JToken>(total[j]);
                        for (var i = 0; i < total[j]; i++) columns[j].Add(Read(ref r));
                        break;
                    default: throw new InvalidOperationException($"World store: unknown column mode {mode}.");
                }
            }

            var used = new int[keyOf.Count];
            var rows = new List<JObject>(count);
            // used[j] is the next unread value of column j. Example: if key hp appears only in
            // rows 0 and 2, row 0 takes hp's value 0, row 1 takes none and row 2 takes value 1.
            foreach (var keyIds in shape)
            {
                var o = new JObject();
                foreach (var keyId in keyIds)
                {
                    var j = keyAt[keyId];
                    o.Add(StringAt(keyId), columns[j][used[j]++]);
                }

                rows.Add(o);
            }

            return rows;
        }

        private sealed class Writer
        {
            private byte[] buffer = new byte[256];
            private int length;

            public void Clear() { length = 0; }

            private void Ensure(int count)
            {
                if (length + count <= buffer.Length) return;
                // Grows to double the size or to exactly what is needed, whichever is larger, so
                // one call never needs two resizes.
                System.Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + count));
            }

            public void Byte(byte value)
            {
                Ensure(1);
                buffer[length++] = value;
            }

            public void Unsigned(ulong value)
            {
                // A ulong needs at most ten 7-bit groups. For example, 300 is written as 0xAC
                // 0x02: the low group comes first, and its high bit marks that more groups follow.
                Ensure(10);
                for (; value >= 0x80; value >>= 7) buffer[length++] = (byte)(value | 0x80);
                buffer[length++] = (byte)value;
            }

            public void Signed(long value)
            {
                // Zigzag coding keeps small magnitudes short whatever their sign: 0, -1, 1 and -2
                // map to 0, 1, 2 and 3.
                Unsigned((ulong)((value << 1) ^ (value >> 63)));
            }

            public void Fixed(long value)
            {
                Ensure(8);
                // Little-endian: the lowest byte goes first.
                for (var i = 0; i < 8; i++) buffer[length++] = (byte)(value >> (8 * i));
            }

            public byte[] ToArray()
            {
                var copy = new byte[length];
                System.Array.Copy(buffer, copy, length);
                return copy;
            }
        }

        /// <summary>
        /// Passed by ref through the recursive readers, so a single Position advances across all of
        /// them.
        /// </summary>
        private struct Reader
        {
            private readonly byte[] bytes;
            public int Position;

            public Reader(byte[] bytes)
            {
                this.bytes = bytes;
                Position = 0;
            }

            public byte Byte()
            {
                if (Position >= bytes.Length)
                    throw new InvalidOperationException("World store: a chunk ends early.");
                return bytes[Position++];
            }

            public ulong Unsigned()
            {
                ulong value = 0;
                // Reads at most ten bytes; if the tenth byte still has its high bit set, the
                // number is malformed and the code below throws.
                for (var shift = 0; shift < 64; shift += 7)
                {
                    var next = Byte();
                    value |= (ulong)(next & 0x7F) << shift;
                    if (next < 0x80) return value;
                }

                throw new InvalidOperationException("World store: a number is too long.");
            }

            public long Signed()
            {
                var value = Unsigned();
                // Undoes the zigzag coding: 5 becomes 2 ^ -1 = -3.
                return (long)(value >> 1) ^ -((long)(value & 1));
            }

            public long Fixed()
            {
                // Checked once up front, so a short chunk fails before any byte is taken.
                if (Position + 8 > bytes.Length)
                    throw new InvalidOperationException("World store: a chunk ends early.");
                ulong value = 0;
                for (var i = 0; i < 8; i++) value |= (ulong)bytes[Position++] << (8 * i);
                return (long)value;
            }
        }
    }

    /// <summary>
    /// A world held compactly: interned strings, one column per property for
    /// arrays of objects, and varint-coded integers. The bytes refer only to
    /// the store that wrote them.
    /// </summary>
    public sealed class WorldChunk
    {
        /// <summary>
        /// The store-specific encoding, internal so that code in this assembly reads it without a
        /// copy.
        /// </summary>
        internal readonly byte[] Bytes;

        internal WorldChunk(byte[] bytes) { Bytes = bytes; }

        /// <summary>
        /// Returns a copy, so a caller cannot change the bytes the store will decode.
        /// </summary>
        public byte[] ToArray() { return (byte[])Bytes.Clone(); }

        /// <summary>Managed bytes, structure overhead included.</summary>
        public long ManagedBytes { get { return Bytes.Length + 48; } }
    }
}
