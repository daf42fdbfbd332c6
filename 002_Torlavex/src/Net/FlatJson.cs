/*
 * Holds one JSON document as a single growable array of Node structs, with the root at index 0. An
 * array or object node records its first child's index and a child count, and each node's children
 * sit in one contiguous block. From resets the instance and walks a Newtonsoft token tree into it
 * depth-first through Fill, reserving a container's children in one block before filling them. The
 * Set methods and Reserve are the same building steps for direct callers. Member and the indexer
 * read the result, ToJToken rebuilds a token tree, and Reset lets one instance be refilled while
 * reusing its storage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Newtonsoft.Json.Linq;

namespace Torlavex.Net
{
    /// <summary>
    /// A parsed JSON document as a FLAT node array: one node struct for every
    /// kind, no child pointers (arrays and objects are contiguous runs of the one array), and
    /// no wrapper objects per node.
    ///
    /// No polymorphism, no virtuals: dispatch-on-kind through a switch — the 101 rule.
    /// </summary>
    public sealed class FlatJson
    {
        /// <summary>The node kinds. Null/False/True need no payload; the rest do — decoded at
        /// CONSTRUCTION, so the typed walkers read fields without a further parse.</summary>
        public enum Kind : byte { Null, False, True, Long, Double, String, Array, Object, Big }

        /// <summary>A node: a KIND and its scalar — nothing else. An integer is a long and
        /// its kind, a double its bits and its kind. NO LINK FIELD: arrays and
        /// objects are CONTIGUOUS runs — a First/Count range, plus the parallel Keys array
        /// for an object.</summary>
        public struct Node
        {
            /// <summary>
            /// default(Node) has Kind Null, zero Bits and no Text or Keys, which is why writing
            /// default is how SetNull and Reserve make a null node.
            /// </summary>
            public Kind Kind;
            /// <summary>The long for Long; the double's bits (BitConverter) for Double.</summary>
            public long Bits;
            public string Text;               // string value, or the digits for Big
            public int First;                 // children (Array/Object): the contiguous range
            public int Count;
            public string[] Keys;             // Object only — aligned with the children

            /// <summary>
            /// A Long reads as its value converted to double; Big and every non-number read as NaN,
            /// so a caller must check Kind to handle Big.
            /// </summary>
            public double Double => Kind == Kind.Double ? BitConverter.Int64BitsToDouble(Bits)
                : Kind == Kind.Long ? Bits : double.NaN; // typed readers' uniform accessor
            /// <summary>
            /// Counts Big as a number even though Double gives NaN for it.
            /// </summary>
            public bool IsNumber => Kind == Kind.Long || Kind == Kind.Double || Kind == Kind.Big;
        }

        /// <summary>Key-array comparison: keys compare by VALUE, ordinally — never
        /// by reference identity.</summary>
        public sealed class KeysComparer : IEqualityComparer<string[]>
        {
            public static readonly KeysComparer Instance = new KeysComparer();
            /// <summary>
            /// Reference-equal arrays, including two nulls, are equal. Otherwise the lengths must
            /// match and each key must match ordinally, position by position.
            /// </summary>
            public bool Equals(string[] a, string[] b)
            {
                if (a == b) return true;
                if (a == null || b == null || a.Length != b.Length) return false;
                for (int i = 0; i < a.Length; i++)
                    if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
                return true;
            }
            public int GetHashCode(string[] keys)
            {
                // The hash mixes the keys in order, just as Equals compares them in order.
                int h = 17 + keys.Length;
                foreach (string k in keys) h = h * 31 + StringComparer.Ordinal.GetHashCode(k);
                return h;
            }
        }

        /// <summary>The node storage; index 0 is the root.</summary>
        Node[] nodes = new Node[256];       // grows; never shrinks

        /// <summary>
        /// The number of nodes in use, starting at 1 for the root. Slots beyond it may still hold
        /// nodes from an earlier message until Reserve clears them.
        /// </summary>
        public int Count { get; private set; }
        /// <summary>A node by reference into the storage.</summary>
        public ref Node this[int index] => ref nodes[index];

        public FlatJson() { Reset(); }

        /// <summary>Reuse for the next message: cursor reset, and the null root rewritten (the
        /// root's children sit ON it).</summary>
        public void Reset() { Count = 1; nodes[0] = default; }

        /// <summary>Reserve children appended contiguously at this instant: returns the first
        /// child's index, zero-initialized.</summary>
        public int Reserve(int n)
        {
            // Growth doubles the storage or, when more is needed, jumps to exactly Count + n; with
            // Count 250, 256 slots and n 10, the array becomes 512. After a resize, a ref returned
            // earlier by the indexer still points at the old array.
            if (Count + n > nodes.Length)
                Array.Resize(ref nodes, Math.Max(nodes.Length * 2, Count + n));
            int first = Count;
            // Reserved slots are cleared because Reset clears nothing beyond the root.
            for (int i = 0; i < n; i++) nodes[first + i] = default;
            Count += n;
            return first;
        }

        /// <summary>The foundation's literal builder: a node replaced wholesale.</summary>
        public void SetNull(int at) => nodes[at] = default;
        public void SetBool(int at, bool value) => nodes[at] = new Node { Kind = value ? Kind.True : Kind.False };
        public void SetLong(int at, long value) => nodes[at] = new Node { Kind = Kind.Long, Bits = value };
        public void SetDouble(int at, double value) => nodes[at] = new Node { Kind = Kind.Double, Bits = BitConverter.DoubleToInt64Bits(value) };
        public void SetString(int at, string value) => nodes[at] = new Node { Kind = Kind.String, Text = value };
        public void SetBig(int at, string digits) => nodes[at] = new Node { Kind = Kind.Big, Text = digits };
        /// <summary>Array node: n children reserved contiguously; returns the first child's index.</summary>
        public int SetArray(int at, int n)
        {
            // Example for [1,[2,3]]: SetArray(0,2) reserves slots 1 and 2. Filling slot 2 as an
            // array then reserves slots 3 and 4, giving node 2 First 3 and Count 2.
            int first = Reserve(n);
            nodes[at] = new Node { Kind = Kind.Array, First = first, Count = n };
            return first;
        }
        /// <summary>Object node: one child per key, reserved contiguously in key order;
        /// returns the first child's index.</summary>
        public int SetObject(int at, string[] keys)
        {
            // The keys array is stored by reference, and child First + i holds the value for
            // Keys[i].
            int first = Reserve(keys.Length);
            nodes[at] = new Node { Kind = Kind.Object, First = first, Count = keys.Length, Keys = keys };
            return first;
        }

        /// <summary>The index of an object node's member by key (ordinal), or -1 when the
        /// node is not an object or has no such key.</summary>
        public int Member(int at, string key)
        {
            // A linear ordinal scan; with duplicate keys, the first match wins.
            ref Node node = ref nodes[at];
            if (node.Kind != Kind.Object) return -1;
            string[] keys = node.Keys;
            for (int i = 0; i < keys.Length; i++)
                if (string.Equals(keys[i], key, StringComparison.Ordinal)) return node.First + i;
            return -1;
        }

        /// <summary>Walk a JToken tree into the flat cursor. <paramref name="strict"/>
        /// refuses undefined values, non-double floats, non-integral integer values and any
        /// other token kind; without it, undefined members are skipped (an undefined value
        /// reads as null) and other numbers convert to doubles. False aborts mid-tree.</summary>
        public static bool From(JToken token, FlatJson into, bool strict = true)
        {
            // The root is refilled from scratch, so a failed fill leaves a partial tree, and Count
            // covers only the nodes reserved so far.
            into.Reset();
            return into.Fill(0, token, strict);
        }

        bool Fill(int at, JToken token, bool strict)
        {
            // A null token is written as a JSON null, exactly like a Null-typed value.
            switch (token?.Type ?? JTokenType.Null)
            {
                case JTokenType.Null:
                    SetNull(at);
                    return true;
                case JTokenType.Undefined:
                    SetNull(at);       // JsonDotNet's wrap of an unset value — writing it is
                    return !strict;    // likewise JSON null.
                case JTokenType.Boolean:
                    SetBool(at, (bool)((JValue)token).Value);
                    return true;
                case JTokenType.Integer:
                    // Integers held as long, int or BigInteger keep their exact value, a
                    // BigInteger as invariant-culture digits in a Big node. Any other integer type
                    // fails under strict and becomes a double otherwise.
                    switch (((JValue)token).Value)
                    {
                        case long integer: SetLong(at, integer); return true;
                        case int narrow: SetLong(at, narrow); return true;
                        case BigInteger huge: SetBig(at, huge.ToString(CultureInfo.InvariantCulture)); return true; // never a double here
                        default: if (strict) return false;
                            SetDouble(at, Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture));
                            return true;
                    }
                case JTokenType.Float:
                    // Only a double passes strict mode. A float held as another type, such as
                    // decimal, fails it, and is converted to double when not strict.
                    object v = ((JValue)token).Value;
                    if (v is double d)
                    {
                        SetDouble(at, d);
                        return true;
                    }
                    if (strict) return false;
                    SetDouble(at, Convert.ToDouble(((JValue)token).Value, CultureInfo.InvariantCulture));
                    return true;
                case JTokenType.String:
                    // A String-typed value that does not hold a string fails even when not strict.
                    if (!(((JValue)token).Value is string text)) return false;
                    SetString(at, text);
                    return true;
                case JTokenType.Array:
                    var array = (JArray)token;
                    int from = SetArray(at, array.Count);
                    for (int i = 0; i < array.Count; i++)
                        if (!Fill(from + i, array[i], strict)) return false;
                    return true;
                case JTokenType.Object:
                    var obj = (JObject)token;
                    // Three passes over the properties: count the kept members, collect their
                    // keys, then fill the children in that same order. Non-strict skips Undefined
                    // members, so {"a": undefined, "b": 1} becomes the single member b. Strict
                    // keeps them, and the Undefined value then fails in Fill.
                    int possible = 0;
                    foreach (JProperty p in obj.Properties())
                        if (strict || p.Value.Type != JTokenType.Undefined) possible++;
                    string[] keys = new string[possible];
                    possible = 0;
                    foreach (JProperty p in obj.Properties())
                        if (strict || p.Value.Type != JTokenType.Undefined) keys[possible++] = p.Name;
                    int fromChild = SetObject(at, keys);
                    possible = 0;
                    foreach (JProperty p in obj.Properties())
                        if (strict || p.Value.Type != JTokenType.Undefined)
                            if (!Fill(fromChild + possible++, p.Value, strict)) return false;
                    return true;
                default:         // Raw/Bytes/Date/Guid — JsonDotNet may mint them with Parse
                    if (strict) return false;
                    throw new InvalidOperationException($"Cannot hash a JSON {token.Type}."); // loud, not silent
            }
        }

        /// <summary>Back to a JToken tree.</summary>
        public JToken ToJToken(int at = 0)
        {
            // Builds new tokens on every call; the rebuilt tree shares only string values with the
            // node storage.
            ref Node node = ref nodes[at];
            switch (node.Kind)
            {
                case Kind.Null: return JValue.CreateNull();
                case Kind.False: return new JValue(false);
                case Kind.True: return new JValue(true);
                // An int read in comes back as a long, and a Big comes back as a BigInteger parsed
                // from its stored digits, so integers keep their exact value through a round trip.
                case Kind.Long: return new JValue(node.Bits);
                case Kind.Double: return new JValue(BitConverter.Int64BitsToDouble(node.Bits));
                case Kind.String: return new JValue(node.Text);
                case Kind.Big: return new JValue(BigInteger.Parse(node.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
                case Kind.Array:
                    var array = new JArray();
                    for (int i = 0; i < node.Count; i++) array.Add(ToJToken(node.First + i));
                    return array;
                // Members are added in stored key order, so the rebuilt object keeps the flat
                // node's order.
                default: // Object
                    var obj = new JObject();
                    for (int i = 0; i < node.Count; i++)
                        obj.Add(node.Keys[i], ToJToken(node.First + i));
                    return obj;
            }
        }
    }
}
