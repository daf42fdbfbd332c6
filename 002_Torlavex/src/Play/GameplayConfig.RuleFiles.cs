/*
 * Parses rule files as strict JSON into a tree of nodes, registers each file under its lowercase
 * SHA-256 hex id, and turns a world's or part's `gameplay` field into effective rule values.
 * `Reader` walks the raw UTF-8 bytes once and numbers every node in preorder. Any syntax error is
 * thrown as `JsonProblem` with its byte offset. `Register` checks the hash before `Read` parses
 * the bytes, then stores the parsed config with its own copy of the bytes. `ValuesOf` looks
 * configs up through `ConfigOf` and caches the computed values in `valuesByProfile`, keyed on the
 * config id, the god flag, the learned node list and the noWear flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Torlavex.Play
{
    // GDD §14.3. `GameplayConfig` is world-load state: it determines authoritative
    // rules, can therefore change the tick hash, and lives outside ordinary player
    // settings.
    //
    // The token DSL belongs to the existing fixed-point spike. Constants,
    // tables, queues, and tree-node effects are therefore exact integers parsed
    // from strict UTF-8 JSON. No binary floating point appears opposite the
    // simulation (`GDD.md:217-221`).
    //
    // A race currently has one training field: `tree`. Its only consumer is
    // `GDD.md:696-752`; the generic race note rightly stops short of naming a
    // second stock training discipline.
    // The same rule names `tree` explicitly, including its clear-on-transcend
    // behaviour (`GDD.md:688-721`). Therefore this schema does not add empty
    // placeholder lanes merely to say races are plural.
    //
    // `gameplay.nodes` is save-local: absent is no, malformed/duplicate entries
    // are refused by the caller, and learning requires unlocked/production full
    // prerequisites. Conflicting edges are a hard load error (`GDD.md:135,
    // 728-731`).
  public static partial class GameplayConfig
  {
        /// <summary>
        /// The six JSON value kinds; `Node.Text` holds the kind name for kinds that carry no string
        /// or number text.
        /// </summary>
        public enum Kind { Object, Array, String, Number, Boolean, Null }

        /// <summary>
        /// One parsed JSON value; only the fields that match its `Kind` are filled: `Members` for
        /// objects, `Items` for arrays, `Text` for strings and numbers, `Bool` for booleans.
        /// </summary>
        public sealed class Node
        {
            public Kind Kind;
            /// <summary>
            /// Preorder position assigned by `Reader.New`; with `End`, the indices Index..End cover
            /// exactly this node and its descendants.
            /// </summary>
            public int Index;
            public int End;       // last complete descendant in the O(n) arena
            /// <summary>
            /// Location text built while parsing, such as `a` for a member or `a[0]` for an array
            /// item; the root's path is empty.
            /// </summary>
            public string Path;
            public string Text;   // decoded string, preserved number token, or kind name
            public bool Bool;
            public List<KeyValuePair<string, Node>> Members;
            public List<Node> Items;

            /// <summary>
            /// Linear ordinal search over the members in source order; returns null when the key is
            /// absent, and `Reader` already refuses duplicate names, so there is at most one match.
            /// </summary>
            public Node Member(string key)
            {
                foreach (var pair in Members)
                    if (string.Equals(pair.Key, key, StringComparison.Ordinal))
                        return pair.Value;
                return null;
            }

            // `GDD.md:4601-4612`: a node's real fields and `x-` children are one
            // flat map. Vendor extensions remain preserved and deliberately
            // ignored for this schema.
            public IEnumerable<KeyValuePair<string, Node>> Known
            {
                get { return Members.Where(pair => !pair.Key.StartsWith("x-", StringComparison.Ordinal)); }
            }
            /// <summary>
            /// Parses only plain integer tokens, because just a leading sign is allowed: a token
            /// like `1.5` or `2e3` throws FormatException, and a value outside the long range
            /// throws OverflowException.
            /// </summary>
            public long Int { get { return long.Parse(Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); } }
        }

        public sealed class Problem
        {
            public readonly string Reason;
            public readonly string Path;
            public Problem(string reason, string path) { Reason = reason; Path = path; }
            public override string ToString()
            {
                // An empty path means the problem belongs to the whole input, so no location
                // suffix is added.
                return Path.Length == 0 ? Reason : Reason + " at " + Path;
            }
        }
        /// <summary>
        /// Carries the byte offset of the first bad byte out of the recursive descent, so each
        /// parse step can stop at once without returning error codes.
        /// </summary>
        private sealed class JsonProblem : Exception
        {
            public readonly int At;
            public JsonProblem(int at) { At = at; }
        }
        /// <summary>
        /// Single-use recursive-descent parser over one byte array; `pos` is the next unread byte
        /// and `count` is the next preorder index, so one `Top` call per instance.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] bytes;
            private int pos, count;
            public Reader(byte[] bytes) { this.bytes = bytes; }
            private static void Fail(int at) { throw new JsonProblem(at); }
            /// <summary>
            /// Skips only the four JSON whitespace bytes; any other byte, including a UTF-8 byte
            /// order mark, is left for the caller to refuse.
            /// </summary>
            private void Ws()
            {
                while (pos < bytes.Length && (bytes[pos] == ' ' || bytes[pos] == '\t' || bytes[pos] == '\n' || bytes[pos] == '\r'))
                    pos++;
            }
            private Node New(Kind kind, string path) { return new Node { Kind = kind, Index = count++, Path = path }; }
            private static bool Digit(byte b) { return b >= '0' && b <= '9'; }
            /// <summary>
            /// Turns a raw byte run into text; callers only pass runs that hold no escapes and
            /// whose multi-byte sequences were already checked.
            /// </summary>
            private string Decode(int from, int to)
            {
                return Encoding.UTF8.GetString(bytes, from, to - from);
            }
            /// <summary>
            /// The document root must be an object, and anything after it other than whitespace
            /// fails at the first extra byte; the root starts at depth 1 for the `MaxDepth` check.
            /// </summary>
            public Node Top()
            {
                Ws();
                if (pos >= bytes.Length || bytes[pos] != '{') Fail(pos);
                var root = Value("", 1);
                Ws();
                if (pos != bytes.Length) Fail(pos);
                return root;
            }

            /// <summary>
            /// Reads exactly four hex digits at `at` and fails at the first missing or non-hex
            /// byte.
            /// </summary>
            private int Hex4(int at)
            {
                int value = 0;
                for (int k = 0; k < 4; k++)
                {
                    int digit = at + k < bytes.Length ? HexValue(bytes[at + k]) : -1;
                    if (digit < 0) Fail(at + k);
                    value = value * 16 + digit;
                }
                return value;
            }
            /// <summary>
            /// Same as `Hex4`, but returns -1 instead of throwing, so a bad low surrogate is
            /// reported at the start of the whole escape.
            /// </summary>
            private int Hex4Or(int at)
            {
                int value = 0;
                for (int k = 0; k < 4; k++)
                {
                    int digit = at + k < bytes.Length ? HexValue(bytes[at + k]) : -1;
                    if (digit < 0) return -1;
                    value = value * 16 + digit;
                }
                return value;
            }
            /// <summary>
            /// Called with `pos` on the opening quote; returns the decoded text and leaves `pos`
            /// just past the closing quote.
            /// </summary>
            private string String()
            {
                pos++;
                var text = new StringBuilder();
                // Start of the current run of literal bytes; each run is decoded in one piece when
                // an escape or the closing quote is reached.
                int run = pos;
                for (;;)
                {
                    if (pos >= bytes.Length) Fail(pos);
                    byte b = bytes[pos];
                    if (b == '"')
                    {
                        text.Append(Decode(run, pos));
                        pos++;
                        return text.ToString();
                    }
                    // Raw control bytes below 0x20 must be escaped in JSON strings.
                    if (b < 0x20) Fail(pos);
                    if (b >= 0x80)
                    {
                        // Multi-byte sequences are checked here but decoded later with their run;
                        // a zero length from `Utf8Length` is refused.
                        int sequence = Utf8Length(bytes, pos);
                        if (sequence == 0) Fail(pos);
                        pos += sequence;
                        continue;
                    }
                    if (b != '\\') { pos++; continue; }
                    text.Append(Decode(run, pos));
                    int escapeStart = pos;
                    pos++;
                    if (pos >= bytes.Length) Fail(pos);
                    switch (bytes[pos])
                    {
                        case (byte)'"': text.Append('"'); pos++; break;
                        case (byte)'\\': text.Append('\\'); pos++; break;
                        case (byte)'/': text.Append('/'); pos++; break;
                        case (byte)'b': text.Append('\b'); pos++; break;
                        case (byte)'f': text.Append('\f'); pos++; break;
                        case (byte)'n': text.Append('\n'); pos++; break;
                        case (byte)'r': text.Append('\r'); pos++; break;
                        case (byte)'t': text.Append('\t'); pos++; break;
                        case (byte)'u':
                            int unit = Hex4(pos + 1);
                            pos += 5;
                            // A lone low surrogate is refused.
                            if (unit >= 0xDC00 && unit <= 0xDFFF) Fail(escapeStart);
                            if (unit >= 0xD800 && unit <= 0xDBFF)
                            {
                                int low = pos + 1 < bytes.Length && bytes[pos] == '\\' && bytes[pos + 1] == 'u'
                                    ? Hex4Or(pos + 2) : -1;
                                if (low < 0xDC00 || low > 0xDFFF) Fail(escapeStart);
                                text.Append((char)unit).Append((char)low);
                                pos += 6;
                            }
                            else
                                text.Append((char)unit);
                            break;
                        default: Fail(pos); break;
                    }
                    run = pos;
                }
            }
            /// <summary>
            /// Checks the JSON number grammar but keeps the raw token as text, so no binary
            /// floating point is involved; a leading-zero token like `01` stops after `0`, and the
            /// caller then fails on the stray `1`.
            /// </summary>
            private Node Number(string path)
            {
                int start = pos;
                if (bytes[pos] == '-') pos++;
                if (pos >= bytes.Length) Fail(pos);
                if (bytes[pos] == '0') pos++;
                else if (bytes[pos] >= '1' && bytes[pos] <= '9') { while (pos < bytes.Length && Digit(bytes[pos])) pos++; }
                else Fail(pos);
                if (pos < bytes.Length && bytes[pos] == '.')
                {
                    pos++;
                    if (pos >= bytes.Length || !Digit(bytes[pos])) Fail(pos);
                    while (pos < bytes.Length && Digit(bytes[pos])) pos++;
                }
                if (pos < bytes.Length && (bytes[pos] == 'e' || bytes[pos] == 'E'))
                {
                    pos++;
                    if (pos < bytes.Length && (bytes[pos] == '+' || bytes[pos] == '-')) pos++;
                    if (pos >= bytes.Length || !Digit(bytes[pos])) Fail(pos);
                    while (pos < bytes.Length && Digit(bytes[pos])) pos++;
                }
                // The node is created only after its bytes are scanned; numbers are leaves, so End
                // equals Index.
                var n = New(Kind.Number, path);
                n.Text = Decode(start, pos);
                n.End = n.Index;
                return n;
            }
            /// <summary>
            /// Matches `true`, `false` or `null` byte by byte; a short or misspelled word fails at
            /// its first byte.
            /// </summary>
            private Node Literal(string path, string word, Kind kind, bool value)
            {
                for (int k = 0; k < word.Length; k++)
                    if (pos + k >= bytes.Length || bytes[pos + k] != word[k]) Fail(pos);
                pos += word.Length;
                var n = New(kind, path);
                n.Bool = value;
                n.End = n.Index;
                return n;
            }
            /// <summary>
            /// Dispatches on the first byte after whitespace; the trailing `return null` is never
            /// reached because `Fail` always throws.
            /// </summary>
            private Node Value(string path, int depth)
            {
                Ws();
                if (pos >= bytes.Length) Fail(pos);
                byte b = bytes[pos];
                if (b == '{') return Object(path, depth);
                if (b == '[') return Array(path, depth);
                if (b == '"') { var n = New(Kind.String, path); n.Text = String(); n.End = n.Index; return n; }
                if (b == '-' || Digit(b)) return Number(path);
                if (b == 't') return Literal(path, "true", Kind.Boolean, true);
                if (b == 'f') return Literal(path, "false", Kind.Boolean, false);
                if (b == 'n') return Literal(path, "null", Kind.Null, false);
                Fail(pos);
                return null;
            }
            /// <summary>
            /// The node takes its index before its members, so `End = count - 1` after the loop
            /// gives the last descendant: for `{"a":1,"b":[2]}` the root is 0, `a` is 1, the array
            /// is 2 and its item is 3, so both the root and the array end at 3.
            /// </summary>
            private Node Object(string path, int depth)
            {
                if (depth > MaxDepth) Fail(pos);
                var node = New(Kind.Object, path);
                node.Members = new List<KeyValuePair<string, Node>>();
                var names = new HashSet<string>(StringComparer.Ordinal);
                pos++;
                Ws();
                // An empty object closes at once; here End equals Index.
                if (pos < bytes.Length && bytes[pos] == '}') { pos++; node.End = count - 1; return node; }
                for (;;)
                {
                    Ws();
                    if (pos >= bytes.Length || bytes[pos] != '"') Fail(pos);
                    // A repeated member name is reported at its opening quote, not after the name
                    // has been decoded.
                    int duplicateAt = pos;
                    string name = String();
                    if (!names.Add(name)) Fail(duplicateAt);
                    Ws();
                    if (pos >= bytes.Length || bytes[pos] != ':') Fail(pos);
                    pos++;
                    var child = Value(MemberPath(path, name), depth + 1);
                    node.Members.Add(new KeyValuePair<string, Node>(name, child));
                    Ws();
                    // A comma must be followed by another member, so a trailing comma fails when
                    // the next byte is not a quote.
                    if (pos < bytes.Length && bytes[pos] == ',') pos++;
                    else if (pos < bytes.Length && bytes[pos] == '}') { pos++; break; }
                    else Fail(pos);
                }
                node.End = count - 1;
                return node;
            }
            /// <summary>
            /// Items get paths like `list[0]`, `list[1]` in order; a trailing comma fails because
            /// `Value` then meets `]`.
            /// </summary>
            private Node Array(string path, int depth)
            {
                if (depth > MaxDepth) Fail(pos);
                var node = New(Kind.Array, path);
                node.Items = new List<Node>();
                pos++;
                Ws();
                if (pos < bytes.Length && bytes[pos] == ']') { pos++; node.End = count - 1; return node; }
                for (;;)
                {
                    node.Items.Add(Value(path + "[" + node.Items.Count.ToString(CultureInfo.InvariantCulture) + "]", depth + 1));
                    Ws();
                    if (pos < bytes.Length && bytes[pos] == ',') pos++;
                    else if (pos < bytes.Length && bytes[pos] == ']') { pos++; break; }
                    else Fail(pos);
                }
                node.End = count - 1;
                return node;
            }
        }

        private sealed class Shape
        {
            public Kind Kind;
            public bool Map;
            public Shape Item, Value;
            public (string Name, Shape Shape, bool Required)[] Fields;
        }

        private readonly struct Candidate
        {
            public readonly long Position;
            public readonly string Path;
            public Candidate(long position, string path) { Position = position; Path = path; }
        }

        /// <summary>
        /// One rule constant's value in a config: a base value with optional lower and upper
        /// bounds.
        /// </summary>
        public sealed class Entry
        {
            public long Base;
            public long? Min, Max;
        }
        public sealed class TreeBranch
        {
            public string Id, Name, Icon;
            public long Order;
        }

        public sealed class TreeNode
        {
            public string Id, Branch, Name, Text, Icon;
            public long X, Y, Cost;
            public bool Starting, ComingLater;
            public IReadOnlyList<string> Requires;
            public IReadOnlyList<(string Constant, string Op, long Value)> Effects;
        }

        // HealthScalar is deliberately absent until GDD.md has an exact Q16.16
        // health/status representation. The future ingredient broker also needs
        // a compatible measured-ceiling bound (GDD.md:309-315).
        public sealed class Config
        {
            public string Name, Note;
            public IReadOnlyDictionary<string, Entry> Constants;
            public IReadOnlyList<long> LevelXp, LevelPoints, BrushSteps;
            public IReadOnlyDictionary<string, long> TierPoints;
            public IReadOnlyDictionary<string, long> SeedWords;
            public IReadOnlyList<TreeBranch> Branches;
            public IReadOnlyList<TreeNode> Nodes;

            internal Dictionary<string, HashSet<string>> Ancestors;
        }

        public sealed class Constant
        {
            public string Unit;
            public long? God;
            public long Min, Max, Step;
            public long? Absent;
        }

        public sealed class Catalog
        {
            public IReadOnlyDictionary<string, Constant> Constants;
            public IReadOnlyList<string> Ids;
        }

        /// <summary>
        /// Counts only successful new registrations; repeats and refusals leave it unchanged.
        /// </summary>
        public static int Registered { get; private set; }
        // Exact by-reference profile (GDD.md:135,729-731). `God` is a literal
        // save-local choice and outranks an invalid learned closure.
        public static bool God(JToken world)
        {
            return !(((world?["gameplay"]?["god"]) as JValue) is JValue god)
                || god.Type != JTokenType.Boolean || (bool)god;
        }
        /// <summary>
        /// True only when `gameplay.nodes` is an array with a string element exactly equal to
        /// `node` under ordinal comparison; a missing or non-array field means nothing is learned.
        /// </summary>
        public static bool Learned(JToken world, string node)
        {
            var nodes = (world?["gameplay"]?["nodes"]) as JArray;
            return nodes != null && nodes.Any(id => id is JValue value
                && value.Type == JTokenType.String && (string)value == node);
        }

        // Stored saves and ordinary places name their by-reference `gameplay`;
        // old or malformed material collapses to the shipped default's GOD
        // profile. A named `god: true` on the shipped default config stays GOD;
        // an unknown config is refused (GDD.md:135,3240-3259). These arrays
        // outside the players map use the same rule for the per-step transcend
        // reset.
        public static IReadOnlyDictionary<string, long> WorldValues(JToken world)
        {
            return ValuesOf(world?["gameplay"]);
        }
        // A part's by-reference field uses exactly the same collapse. Existing
        // name churn (`gameplay` in places, `ingredientGameplay` in targets) is
        // GDD.md:4608-4612, and old unknown named ingredients stay illegible
        // rather than silently becoming default (GDD.md:3243-3248).
        public static IReadOnlyDictionary<string, long> ValuesOf(JToken field)
        {
            // Unlike `God`, here only a literal boolean `true` sets god, and a non-object field
            // goes straight to `GodValues` without touching the cache.
            var where = field as JObject;   // GDD.md:3243-3248.
            if (where == null) return GodValues;
            bool god = where["god"] is JValue g && g.Type == JTokenType.Boolean && (bool)g;
            string named = (where["config"]) is JValue c
                && c.Type == JTokenType.String ? (string)c : null;
            if (god && named == DefaultConfigSha256) return GodValues;
            var learned = ((where["nodes"]) as JArray)?.Select(
                id => (string)id).ToList() ?? new List<string>();
            bool opaque = where["noWear"] is JValue noWear
                && noWear.Type == JTokenType.Boolean && (bool)noWear;
            // The key keeps the node order and a null config becomes an empty name: config `abc`,
            // god false, nodes `n1`,`n2` and noWear give `abc false n1,n2 noWear`, while nodes
            // `n2`,`n1` get their own cache entry.
            string key = named + " " + (god ? "true" : "false") + " " + string.Join(",", learned)
                + (opaque ? " noWear" : "");
            if (valuesByProfile.TryGetValue(key, out var values)) return values;
            var loaded = ConfigOf(named);
            // An unknown config id returns null and is not cached, so each later lookup for it
            // tries again.
            if (loaded == null) return null;
            values = EffectiveValues(TheCatalog, loaded, DefaultConfig, god, learned, opaque);
            // A hostile or accidental stream of distinct configs/god/node sets
            // must not grow this outside the player map without bound.
            if (valuesByProfile.Count >= 32) valuesByProfile.Clear();
            valuesByProfile[key] = values;
            return values;
        }

        public static Config ConfigOf(string sha256)
        {
            // The default config is answered first, so its id never needs to be in `configs`; a
            // null id returns null.
            if (sha256 == DefaultConfigSha256) return DefaultConfig;
            return sha256 != null && configs.TryGetValue(sha256, out var loaded)
                ? loaded.Item1 : null;
        }
        public static byte[] ConfigBytesOf(string sha256)   // GDD.md:3528-3562
        {
            if (sha256 == DefaultConfigSha256) return DefaultConfigBytes;
            return sha256 != null && configs.TryGetValue(sha256, out var loaded) ? loaded.Item2 : null;
        }
        /// <summary>
        /// Returns null on success and also when the id is already known, the default included, so
        /// registering twice is harmless; otherwise it returns the refusal text.
        /// </summary>
        public static string Register(string sha256, byte[] bytes)
        {
            if (ConfigOf(sha256) != null) return null;
            // The id must be the lowercase hex SHA-256 of the bytes, so an uppercase id never
            // matches; this check runs before parsing, so bytes that fail it are never parsed.
            using (var hash = SHA256.Create())
                if (string.Concat(hash.ComputeHash(bytes).Select(b => b.ToString("x2"))) != sha256)
                    return "its bytes do not hash to its id";
            var (loadedConfig, refusal) = Read(bytes, TheCatalog);
            if (loadedConfig == null) return refusal.ToString();
            // The bytes are stored as a clone, so later changes to the caller's array do not alter
            // what `ConfigBytesOf` returns.
            configs[sha256] = (loadedConfig, (byte[])bytes.Clone());
            Registered++;
            return null;
        }
    }
}
