/*
 * Checks a gameplay configuration supplied as bytes against a catalog of constant limits, turns it
 * into a Config, and computes each constant's runtime value. Read caps the size, parses strict
 * JSON, then runs the named checks in Passes in order; the first check that reports anything stops
 * the read with the earliest-positioned path. Positions are Candidate values scaled by 100, so a
 * fault on a node sorts before a missing field reported at the end of an object. The static fields
 * at the bottom build the catalog first and then the default config, which is read against that
 * catalog. EffectiveValues then combines catalog limits, config bases, unlocked node effects, god
 * mode and the tutorial profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Torlavex.Play
{
    /// <summary>Strict reader for the complete gameplay configuration.</summary>
    public static partial class GameplayConfig
    {
        public const string ConfigFormat = "torlavexation-gameplay-config";
        /// <summary>
        /// ReadCatalog rejects any catalog whose "format" member is not exactly this string.
        /// </summary>
        public const string CatalogFormat = "torlavexation-gameplay-catalog";
        public static readonly long[] ReadableSchemas = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        /// <summary>
        /// Read checks this limit before parsing, returning "config-size" with an empty path when
        /// the input is larger.
        /// </summary>
        public const int MaxConfigBytes = 256 * 1024;
        private const int MaxDepth = 16;
        /// <summary>
        /// ValidInteger allows absolute values up to this bound, so both plus and minus one billion
        /// pass.
        /// </summary>
        private const long NumberLimit = 1000000000L;
        /// <summary>
        /// Every catalog entry must name one of these units; "xp" is special because it carries no
        /// god value and god mode leaves it alone.
        /// </summary>
        public static readonly string[] Units =
            { "count", "basisPoints", "xp", "thousandths", "tiles", "seconds", "game seconds", "candidates" };
        /// <summary>
        /// EffectiveValues treats "set" as a replacement chosen among unlocked nodes, sums "add"
        /// values, and reads "multiply" values in thousandths.
        /// </summary>
        public static readonly string[] EffectOps = { "set", "add", "multiply" };
        public const string QueueConstant = "jobs.queueSize";
        public const string BrushConstant = "selection.brushSize";
        /// <summary>
        /// ConfigOf passes these names to scope.Names when it builds TierPoints.
        /// </summary>
        private static readonly string[] Tiers = { "simple", "more", "much-more" };
        private static readonly Shape NumberShape = new Shape { Kind = Kind.Number }, StringShape = new Shape { Kind = Kind.String };
        private static readonly Shape BooleanShape = new Shape { Kind = Kind.Boolean };

        /// <summary>
        /// Each field is a (name, shape, required) triple. Map objects accept any key, with every
        /// value checked against one shape. FieldProblems reports unknown keys, wrong kinds and
        /// missing required fields against this tree.
        /// </summary>
        private static readonly Shape ConfigShape = Fields(
            ("note", StringShape, false), ("name", StringShape, true), ("constants", new Shape
            {
                Kind = Kind.Object, Map = true, Value = Fields(("base", NumberShape, true),
                ("min", NumberShape, false), ("max", NumberShape, false))
            }, true), ("fairnessSample", NumberShape, false),
            ("tiers", ArrayOf(Fields(("id", StringShape, true), ("name", StringShape, true), ("icon", StringShape, false),
                ("cost", NumberShape, true), ("initialRequire", NumberShape, true), ("nextRequire", NumberShape, true),
                ("comingLater", BooleanShape, false))), false), ("branches", ArrayOf(Fields(("id", StringShape, true),
                ("name", StringShape, true), ("order", NumberShape, true), ("icon", StringShape, false))), true),
            ("levelXp", ArrayOf(NumberShape), true), ("levelPoints", ArrayOf(NumberShape), true),
            ("brushSteps", ArrayOf(NumberShape), true), ("tierPoints", new Shape { Kind = Kind.Object, Map = true, Value = NumberShape }, true),
            ("seedWords", new Shape { Kind = Kind.Object, Map = true, Value = NumberShape }, true), ("nodes", ArrayOf(Fields(
                ("id", StringShape, true), ("branch", StringShape, true), ("name", StringShape, true), ("text", StringShape, true),
                ("icon", StringShape, false), ("achievement", StringShape, false),
                ("at", Fields(("x", NumberShape, true), ("y", NumberShape, true)), true), ("cost", NumberShape, true),
                ("starting", BooleanShape, true), ("comingLater", BooleanShape, false), ("requires", ArrayOf(StringShape), true),
                ("effects", ArrayOf(Fields(("constant", StringShape, true), ("op", StringShape, true), ("value", NumberShape, true))), true))), true));

        /// <summary>
        /// Pairs of a problem code and a checker. Read runs them in array order and reports only
        /// the earliest candidate of the first checker that returns any.
        /// </summary>
        private static readonly (string, Func<Node, Catalog, List<Candidate>>)[] Passes =
        {
            ("config-shape", (root, catalog) => { var output = new List<Candidate>(); FieldProblems(root, ConfigShape, output); return output; }),
            ("config-number", (root, catalog) =>
            {
                var numbers = new List<Node>();
                Numbers(root, numbers);
                return numbers.Where(n => !ValidInteger(n)).Select(At).ToList();
            }),
            ("config-text", (root, catalog) =>
            {
                var output = new List<Candidate>();
                Text(root.Member("name"), 1, 80, output);
                Text(root.Member("note"), 0, 2000, output);
                foreach (var tier in root.Member("tiers")?.Items ?? new List<Node>()) { Text(tier.Member("name"), 1, 80, output); }
                foreach (var branch in root.Member("branches").Items) Text(branch.Member("name"), 1, 80, output);
                foreach (var node in root.Member("nodes").Items) { Text(node.Member("name"), 1, 80, output); Text(node.Member("text"), 1, 400, output); }
                return output;
            }),
            ("config-constant", (root, catalog) =>
            {
                // Every constant is the catalog's, with base, min and max inside the catalog's range
                // on its step, and min <= base <= max.
                var output = new List<Candidate>();
                foreach (var pair in root.Member("constants").Known)
                {
                    if (!catalog.Constants.TryGetValue(pair.Key, out var known)) { output.Add(At(pair.Value)); continue; }
                    foreach (var field in new[] { "base", "min", "max" })
                        if (pair.Value.Member(field) is { } value && (!InRange(value, known.Min, known.Max) || value.Int % known.Step != 0)) output.Add(At(value));
                    long low = pair.Value.Member("min")?.Int ?? known.Min, high = pair.Value.Member("max")?.Int ?? known.Max;
                    if (low > high || pair.Value.Member("base").Int < low || pair.Value.Member("base").Int > high) output.Add(At(pair.Value));
                }
                return output;
            }),
            ("config-tree", (root, catalog) =>
            {
                // Ids are well formed and unique; a node names a known branch, known prerequisites
                // other than itself, known icons, and effects on catalog constants with a known op.
                var output = new List<Candidate>();
                var branches = new HashSet<string>(StringComparer.Ordinal);
                foreach (var branch in root.Member("branches").Items)
                {
                    var id = branch.Member("id");
                    if (!BranchId(id.Text) || !branches.Add(id.Text)) output.Add(At(id));
                    if (branch.Member("icon") is { } icon && !IconId(icon.Text)) output.Add(At(icon));
                }
                var nodes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var node in root.Member("nodes").Items)
                {
                    var id = node.Member("id");
                    if (!NodeId(id.Text) || !nodes.Add(id.Text)) output.Add(At(id));
                }
                foreach (var node in root.Member("nodes").Items)
                {
                    if (!branches.Contains(node.Member("branch").Text)) output.Add(At(node.Member("branch")));
                    if (node.Member("icon") is { } icon && !IconId(icon.Text)) output.Add(At(icon));
                    foreach (var requirement in node.Member("requires").Items)
                        if (!nodes.Contains(requirement.Text) || requirement.Text == node.Member("id").Text) output.Add(At(requirement));
                    foreach (var effect in node.Member("effects").Items)
                    {
                        if (!catalog.Constants.ContainsKey(effect.Member("constant").Text)) output.Add(At(effect.Member("constant")));
                        if (!EffectOps.Contains(effect.Member("op").Text)) output.Add(At(effect.Member("op")));
                    }
                }
                return output;
            }),
            ("config-brush", (root, catalog) =>
            {
                // Brush sizes are whole hex rings (1, 7, 19, ...), rising.
                var output = new List<Candidate>();
                Node previous = null;
                foreach (var step in root.Member("brushSteps").Items)
                {
                    if (!CenteredHexagonal(step.Int) || previous != null && step.Int <= previous.Int) output.Add(At(step));
                    previous = step;
                }
                return output;
            }),
        };

        /// <summary>Parses strict JSON into nodes; a syntax fault gives config-json at its byte offset.</summary>
        private static (Node Root, Problem Problem) ReadStrictJson(byte[] bytes)
        {
            if (bytes == null) return (null, new Problem("config-json", ""));
            try { return (new Reader(bytes).Top(), null); }
            catch (JsonProblem fault) { return (null, new Problem("config-json", "byte " + fault.At.ToString(CultureInfo.InvariantCulture))); }
        }

        /// <summary>
        /// A gameplay data file from the build's resources (Resources/Gameplay/&lt;name&gt; as a text
        /// asset); a missing file throws, since no rule can be read without it.
        /// </summary>
        private static byte[] LoadBytes(string name)
        {
            var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>("Gameplay/" + System.IO.Path.GetFileNameWithoutExtension(name));
            if (asset == null) throw new InvalidOperationException("The gameplay data file Resources/Gameplay/" + name + " is missing.");
            return asset.bytes;
        }

        /// <summary>
        /// Field order matters: FieldProblems uses each field's index to order missing-field
        /// reports.
        /// </summary>
        private static Shape Fields(params (string Name, Shape Shape, bool Required)[] fields)
        {
            return new Shape { Kind = Kind.Object, Fields = fields };
        }

        private static Shape ArrayOf(Shape item)
        {
            return new Shape { Kind = Kind.Array, Item = item };
        }

        /// <summary>
        /// Multiplying by 100 leaves room for up to 99 positions after a node's own index. For
        /// example, index 7 gives position 700.
        /// </summary>
        private static Candidate At(Node n)
        {
            return new Candidate(n.Index * 100, n.Path);
        }

        /// <summary>
        /// Returns the node that starts later; on equal indexes it returns b.
        /// </summary>
        private static Node Later(Node a, Node b)
        {
            return a.Index > b.Index ? a : b;
        }

        /// <summary>
        /// Picks the smallest Position. Because the comparison is strict, a tie keeps the candidate
        /// enumerated first, and an empty sequence gives null.
        /// </summary>
        private static Candidate? First(IEnumerable<Candidate> candidates)
        {
            Candidate? result = null;
            foreach (Candidate candidate in candidates) if (result is not { } current || candidate.Position < current.Position) result = candidate;
            return result;
        }

        /// <summary>
        /// A kind mismatch reports the node itself and does not descend, so no faults are reported
        /// inside a value of the wrong kind.
        /// </summary>
        private static void FieldProblems(Node n, Shape shape, List<Candidate> output)
        {
            if (shape.Kind != n.Kind) { output.Add(At(n)); return; }
            if (shape.Kind == Kind.Array) { foreach (Node child in n.Items) FieldProblems(child, shape.Item, output); return; }
            // Map shapes are objects without a Fields list, so they must be handled before the
            // per-field loop below.
            if (shape.Map) { foreach (var pair in n.Known) FieldProblems(pair.Value, shape.Value, output); return; }
            if (shape.Kind != Kind.Object) return;
            foreach (var pair in n.Known)
            {
                // For an unknown key, FirstOrDefault over the tuples returns the default tuple
                // whose Name is null.
                var field = shape.Fields.FirstOrDefault(f => f.Name == pair.Key);
                if (field.Name == null) output.Add(At(pair.Value)); else FieldProblems(pair.Value, field.Shape, output);
            }
            // A missing required field is placed just after the object's end, offset by its
            // declared index. For example, if End is 40 and the third field (index 2) is missing,
            // the position is 4003, and missing fields sort in declaration order.
            for (int index = 0; index < shape.Fields.Length; index++)
                if (shape.Fields[index].Required && n.Member(shape.Fields[index].Name) == null)
                    output.Add(new Candidate(n.End * 100 + 1 + index, MemberPath(n.Path, shape.Fields[index].Name)));
        }

        /// <summary>
        /// A plain key gives a dotted path, or the bare key when the parent is empty. Any other key
        /// gets a bracketed, quoted segment, so parent "constants" and key "a.b" give
        /// constants["a.b"].
        /// </summary>
        public static string MemberPath(string parent, string key)
        {
            if (PlainName(key)) return parent.Length == 0 ? key : parent + "." + key;
            var escaped = new StringBuilder("\"");
            foreach (char character in key)
                if (character == '"' || character == '\\') escaped.Append('\\').Append(character);
                else if (character < ' ' || (character >= 127 && character <= 159) ||
                    char.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.Surrogate)
                    escaped.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                else escaped.Append(character);
            return parent + "[" + escaped.Append('"') + "]";
        }

        /// <summary>
        /// A key is plain only if it starts with an ASCII letter or underscore and continues with
        /// letters, underscores or digits. An empty key is never plain, so it is written as [""].
        /// </summary>
        private static bool PlainName(string key)
        {
            if (key.Length == 0) return false;
            for (int index = 0; index < key.Length; index++)
            {
                char character = key[index];
                // A character fails if it is not a letter or underscore and is either the first
                // character or not a digit.
                if (!((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || character == '_') &&
                    (index == 0 || character < '0' || character > '9')) return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every number node, depth-first, in the order that Items and Known enumerate.
        /// </summary>
        private static void Numbers(Node n, List<Node> output)
        {
            if (n.Kind == Kind.Number) { output.Add(n); return; }
            if (n.Kind == Kind.Array) foreach (Node child in n.Items) Numbers(child, output);
            else if (n.Kind == Kind.Object) foreach (var pair in n.Known) Numbers(pair.Value, output);
        }

        /// <summary>
        /// Accepts "0", or an optional minus sign followed by 1 to 10 digits with a nonzero first
        /// digit. It rejects "-0", "01", "+1", "1.0", "1e3" and the empty string. Ten digits keep
        /// any accepted value far inside the long range.
        /// </summary>
        private static bool IntegerToken(string text)
        {
            var wholeText = text.StartsWith("-", StringComparison.Ordinal) ? 1 : 0;
            var digitCount = text.Length - wholeText;
            if (text == "0") return true;
            if (digitCount < 1 || digitCount > 10 || text[wholeText] < '1' || text[wholeText] > '9') return false;
            for (int index = wholeText; index < text.Length; index++) if (text[index] < '0' || text[index] > '9') return false;
            return true;
        }

        private static bool ValidInteger(Node n)
        {
            // The token check runs first, so Math.Abs only sees values below ten billion in
            // magnitude.
            return IntegerToken(n.Text) && Math.Abs(n.Int) <= NumberLimit;
        }

        private static bool InRange(Node n, long min, long max)
        {
            return n.Int >= min && n.Int <= max;
        }

        /// <summary>
        /// Allows lowercase ASCII letters, digits and hyphens, 1 to max characters long. When
        /// letterFirst is set the first character must be a letter, so "1a" fails as a branch or
        /// node id but passes as an icon id.
        /// </summary>
        private static bool Id(string text, int max, bool letterFirst)
        {
            if (text.Length < 1 || text.Length > max) return false;
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                bool letter = c >= 'a' && c <= 'z';
                if ((index == 0 && letterFirst) ? !letter : (!letter && (c < '0' || c > '9') && c != '-')) return false;
            }
            return true;
        }

        private static bool BranchId(string text) { return Id(text, 32, true); }
        public static bool NodeId(string text) { return Id(text, 48, true); }
        private static bool IconId(string text) { return Id(text, 40, false); }

        /// <summary>
        /// Treats the C0 controls, DEL and the C1 range as control characters.
        /// </summary>
        private static bool HasControl(string text)
        {
            foreach (char c in text) if (c < ' ' || (c >= 127 && c <= 159)) return true;
            return false;
        }

        /// <summary>
        /// A null node stands for an absent optional field and is never reported. Length counts
        /// UTF-16 units.
        /// </summary>
        private static void Text(Node n, int min, int max, List<Candidate> output)
        {
            if (n == null) return;
            if (n.Text.Length < min || n.Text.Length > max || HasControl(n.Text)) output.Add(At(n));
        }

        /// <summary>
        /// Tests whether n equals 3r(r+1)+1 for some ring r (1, 7, 19, 37, ...). For example, 19
        /// matches at r = 2. Values below 1 return false, and the loop stops once a ring's value
        /// passes n.
        /// </summary>
        private static bool CenteredHexagonal(long n)
        {
            for (long ring = 0; 3 * ring * (ring + 1) + 1 <= n; ring++)
                if (3 * ring * (ring + 1) + 1 == n) return true;
            return false;
        }

        /// <summary>
        /// Builds each node's transitive prerequisite set with memoized depth-first visits. If ids
        /// repeat, the last entry's requirements win. Requirements that name unknown ids or the
        /// node itself are skipped, so a node is never its own ancestor.
        /// </summary>
        private static Dictionary<string, HashSet<string>> AncestorSets(IReadOnlyList<(string Id, IReadOnlyList<string> Requires)> nodes)
        {
            var byId = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var node in nodes) byId[node.Id] = node.Requires;
            var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            var trail = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> Visit(string id)
            {
                if (result.TryGetValue(id, out var found)) return found;
                var set = new HashSet<string>(StringComparer.Ordinal);
                // The trail holds ids on the current visit path. Reaching one again along a cycle
                // returns an empty set instead of recursing forever.
                if (trail.Add(id))
                {
                    if (byId.TryGetValue(id, out var requirements))
                        foreach (string requirement in requirements) if (byId.ContainsKey(requirement) && requirement != id)
                            { set.Add(requirement); set.UnionWith(Visit(requirement)); }
                    trail.Remove(id);
                }
                result[id] = set;
                return set;
            }
            foreach (var node in nodes) Visit(node.Id);
            return result;
        }

        private static Config ConfigOf(Node root)
        {
            // The tables are top-level members: a list of integers, or named integers in a given order.
            IReadOnlyList<long> Table(string name) => root.Member(name).Items.Select(item => item.Int).ToList();
            IReadOnlyDictionary<string, long> Names(string name, string[] names) =>
                names.ToDictionary(key => key, key => root.Member(name).Member(key)?.Int ?? 0, StringComparer.Ordinal);
            var constants = new Dictionary<string, Entry>(StringComparer.Ordinal);
            // ConfigOf runs only after every pass has succeeded, so these member lookups assume
            // the validated structure.
            foreach (var pair in root.Member("constants").Known)
                constants[pair.Key] = new Entry { Base = pair.Value.Member("base").Int, Min = pair.Value.Member("min")?.Int, Max = pair.Value.Member("max")?.Int };
            // The node list is built first because both Nodes and the ancestor sets come from it.
            var nodes = root.Member("nodes").Items.Select(item => new TreeNode
            {
                Id = item.Member("id").Text, Branch = item.Member("branch").Text, Name = item.Member("name").Text,
                Text = item.Member("text").Text, Icon = item.Member("icon")?.Text,
                X = item.Member("at").Member("x").Int, Y = item.Member("at").Member("y").Int,
                Cost = item.Member("cost").Int, Starting = item.Member("starting").Bool,
                ComingLater = item.Member("comingLater")?.Bool ?? false,
                Requires = item.Member("requires").Items.Select(r => r.Text).ToList(),
                Effects = item.Member("effects").Items.Select(e => (e.Member("constant").Text, e.Member("op").Text, e.Member("value").Int)).ToList()
            }).ToList();
            return new Config
            {
                Name = root.Member("name").Text,
                Note = root.Member("note")?.Text,
                Constants = constants,
                Branches = root.Member("branches").Items.Select(branch => new TreeBranch
                {
                    Id = branch.Member("id").Text,
                    Name = branch.Member("name").Text,
                    Order = branch.Member("order").Int,
                    Icon = branch.Member("icon")?.Text
                }).ToList(),
                LevelXp = Table("levelXp"),
                LevelPoints = Table("levelPoints"),
                BrushSteps = Table("brushSteps"),
                TierPoints = Names("tierPoints", Tiers),
                SeedWords = Names("seedWords", new[] { "few", "many", "max" }),
                Nodes = nodes,
                Ancestors = AncestorSets(nodes.Select(node => (node.Id, (IReadOnlyList<string>)node.Requires)).ToList())
            };
        }

        /// <summary>
        /// Returns either a Config with a null Problem, or a null Config with the first Problem
        /// found.
        /// </summary>
        public static (Config Config, Problem Problem) Read(byte[] bytes, Catalog catalog = null)
        {
            // A null catalog falls back to the built-in one.
            catalog ??= TheCatalog;
            if (bytes.Length > MaxConfigBytes) return (null, new Problem("config-size", ""));
            var (root, bad) = ReadStrictJson(bytes);
            if (bad != null) return (null, bad);
            // Checkers run in order and stop at the first one that finds anything, so a later
            // check can rely on the ones before it having passed.
            foreach (var pass in Passes)
            {
                Candidate? found = First(pass.Item2(root, catalog));
                if (found is { } hit) return (null, new Problem(pass.Item1, hit.Path));
            }
            return (ConfigOf(root), null);
        }

        /// <summary>
        /// Unlike Read, this throws InvalidOperationException on the first fault. It requires the
        /// format string, schema 1 and a constants object whose entries have a unit, integer min,
        /// max and step, a god value unless the unit is xp, and an optional absent value.
        /// </summary>
        public static Catalog ReadCatalog(byte[] bytes)
        {
            // Bad always throws, so code after a failing check never runs. The return after it at
            // the constants check is only there for flow analysis.
            void Bad(string text) { throw new InvalidOperationException("Invalid gameplay catalog (prototype/data/gameplay/catalog.json): " + text + "."); }
            bool Integer(Node s) { return s != null && s.Kind == Kind.Number && ValidInteger(s); }
            var (j, problem) = ReadStrictJson(bytes);
            if (problem != null) Bad(problem.ToString());
            var format = j.Member("format");
            if (format == null || format.Kind != Kind.String || format.Text != CatalogFormat) Bad("format must be \"" + CatalogFormat + "\"");
            if (!Integer(j.Member("schema")) || j.Member("schema").Int != 1) Bad("schema must be 1");
            var cons = j.Member("constants");
            if (cons == null || cons.Kind != Kind.Object) { Bad("constants must be an object"); return null; }
            var entries = new Dictionary<string, Constant>(StringComparer.Ordinal); var ids = new List<string>();
            foreach (var pair in cons.Known)
            {
                var id = pair.Key; var e = pair.Value;
                if (e.Kind != Kind.Object) Bad(id + " must be an object");
                // Entries may use only these six field names; any other name is rejected.
                foreach (var sub in e.Known) if (new[] { "unit", "god", "min", "max", "step", "absent" }.Contains(sub.Key) == false) Bad(id + " has an unknown field " + sub.Key);
                var unit = e.Member("unit")?.Text;
                if (e.Member("unit")?.Kind != Kind.String || !Units.Contains(unit)) Bad(id + " needs a unit, one of " + string.Join(", ", Units));
                long Need(string key)
                {
                    if (!Integer(e.Member(key))) Bad(id + " needs an integer " + key);
                    // Need has already thrown if the member is missing or not a valid integer, so
                    // Int is read only from a checked number.
                    return e.Member(key).Int;
                }
                var item = new Constant { Unit = unit, Min = Need("min"), Max = Need("max"), Step = Need("step") };
                // XP constants must not carry a god value, which is why EffectiveValues never
                // applies a god override to them.
                if (unit != "xp") item.God = Need("god");
                else if (e.Member("god") != null) Bad(id + " is an XP constant: God Mode does not change XP, so it has no god value");
                // For example, min 10, max 100 and step 5 pass, but min 12 with step 5 fails.
                if (item.Min < 0 || item.Min > item.Max || item.Step < 1 || item.Min % item.Step != 0 || item.Max % item.Step != 0)
                    Bad(id + " needs 0 <= min <= max, both multiples of its step");
                if (item.God is { } godValue && (godValue < item.Min || godValue > item.Max || godValue % item.Step != 0))
                    Bad(id + " needs a god value within its limits and on its step");
                var absent = e.Member("absent");
                if (absent != null)
                {
                    if (!Integer(absent)) Bad(id + " needs an integer absent value");
                    var a = absent.Int;
                    if (a < item.Min || a > item.Max || a % item.Step != 0) Bad(id + " needs an absent value within its limits and on its step");
                    item.Absent = a;
                }
                // Ids records the order that cons.Known yields, and EffectiveValues visits
                // constants in that order.
                entries[id] = item; ids.Add(id);
            }
            return new Catalog { Constants = entries, Ids = ids };
        }

        /// <summary>
        /// If lo exceeds hi, the result is hi.
        /// </summary>
        private static long Clamp(long v, long lo, long hi) { return Math.Min(hi, Math.Max(lo, v)); }

        /// <summary>Effective constants for one runtime: god overrides, then player
        /// effects, clamped, then floored to the constant's own step. God wins outright
        /// for ordinary constants; XP constants follow gameplay like any other (God Mode
        /// changes how fast XP is EARNED, not how much is needed for a level). The tutorial profile suppresses randomized wear and caps the
        /// herd without changing any other gameplay path.</summary>
        public static IReadOnlyDictionary<string, long> EffectiveValues(Catalog catalog, Config config, Config defaults, bool god,
            IEnumerable<string> nodes, bool noWear = false)
        {
            // In god mode the unlocked set is empty, so XP constants get their base value with no
            // node effects. A null node list counts as none unlocked.
            var set = new HashSet<string>(god ? Enumerable.Empty<string>() : (nodes ?? Enumerable.Empty<string>()), StringComparer.Ordinal);
            // Only ids that match config nodes count, kept in config.Nodes order.
            var applied = config.Nodes.Where(n => set.Contains(n.Id)).ToList();
            var values = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var id in catalog.Ids)
            {
                var entry = catalog.Constants[id];
                // Every non-XP catalog entry has a God value because ReadCatalog requires it.
                if (god && entry.Unit != "xp") { values[id] = entry.God.Value; continue; }
                var sets = applied.SelectMany(node => node.Effects.Where(e => e.Constant == id && e.Op == "set").Select(e => (node, e.Value))).ToList();
                long? winner = null;
                // A set wins only if every other unlocked set node for this constant is among its
                // ancestors, so the deepest node in one chain wins. For example, if A sets 5 and B
                // requires A and sets 8, then B wins with 8. Sets on unrelated branches leave the
                // winner null.
                for (int k = 0; k < sets.Count && winner == null; k++)
                {
                    bool coverer = true;
                    for (int c = 0; c < sets.Count && coverer; c++)
                        if (c != k && !config.Ancestors[sets[k].node.Id].Contains(sets[c].node.Id)) coverer = false;
                    if (coverer) winner = sets[k].Value;
                }
                config.Constants.TryGetValue(id, out var own);
                // The fallbacks, in order, are the winning set, this config's base, the catalog's
                // absent value, and the default config's base.
                long value = winner ?? own?.Base ?? (entry.Absent ?? defaults.Constants[id].Base);
                // The factor is in thousandths, and each multiply adds its difference from 1000.
                // So two multiplies of 1500 give 2000, which doubles the value rather than
                // multiplying it by 2.25.
                long adds = 0; long factor = 1000;
                foreach (var node in applied) foreach (var e in node.Effects)
                {
                    if (e.Constant != id) continue;
                    if (e.Op == "add") adds += e.Value;
                    else if (e.Op == "multiply") factor += e.Value - 1000;
                }
                // Adds apply before the catalog clamp, and the factor is applied after it.
                long clamped = Clamp(value + adds, entry.Min, entry.Max);
                // The factor is held between 0 and 100000, which is zero to one hundred times.
                long scaled = Clamp(factor, 0, 100000);
                // This rounds half up for non-negative products. For example, clamped 7 with
                // scaled 1500 gives (10500 + 500) / 1000 = 11.
                long rounded = (clamped * scaled + 500) / 1000;
                // For example, with step 5 the value 11 becomes 10.
                rounded -= rounded % entry.Step;  // floor: never above the limits, result might lower
                // The config's own min and max take priority when present; otherwise the catalog's
                // limits apply.
                values[id] = Clamp(rounded, own?.Min ?? entry.Min, own?.Max ?? entry.Max);
            }

            if (noWear)
            {
                // Tutorial profile: no random fence wear, no goat jumps, and a capped herd.
                values["fence.wearChanceBp"] = 0;
                // These two keys are written in the tutorial profile even if the catalog does not
                // list them.
                values["goats.jumpChanceBp"] = 0;
                // Math.Min only lowers a larger herd cap and never raises a smaller one. Nothing
                // is added when the key is absent.
                if (values.TryGetValue("goats.herdCap", out var herd)) values["goats.herdCap"] = Math.Min(herd, TutorialHerdCap);
            }
            return values;
        }

        /// <summary>The tutorial's deliberate tiny livestock cap.</summary>
        public const long TutorialHerdCap = 12;

        public static readonly byte[] CatalogBytes = LoadBytes("catalog.json");
        public static readonly byte[] DefaultConfigBytes = LoadBytes("default.json");
        public const string DefaultConfigSha256 = "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";
        /// <summary>
        /// Must stay above DefaultConfig and GodValues, because static initializers in one
        /// declaration run in textual order and both read TheCatalog.
        /// </summary>
        public static readonly Catalog TheCatalog = ReadCatalog(CatalogBytes);
        public static readonly Config DefaultConfig = MustRead(DefaultConfigBytes);
        /// <summary>
        /// XP constants take the catalog's absent value, falling back to the default base; every
        /// other constant takes the default config's base.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, long> GodValues =
            TheCatalog.Ids.ToDictionary(id => id, id =>
                TheCatalog.Constants[id].Unit == "xp" ? TheCatalog.Constants[id].Absent ?? DefaultConfig.Constants[id].Base : DefaultConfig.Constants[id].Base);
        private static readonly Dictionary<string, (Config Config, byte[] Bytes)> configs =
            new Dictionary<string, (Config, byte[])>(StringComparer.Ordinal);
        private static readonly Dictionary<string, IReadOnlyDictionary<string, long>> valuesByProfile =
            new Dictionary<string, IReadOnlyDictionary<string, long>>(StringComparer.Ordinal);

        /// <summary>
        /// Throws, with the problem's text, if the default config fails any check.
        /// </summary>
        private static Config MustRead(byte[] bytes)
        {
            var (config, problem) = Read(bytes, TheCatalog);
            if (config == null) throw new InvalidOperationException(string.Format("Invalid default gameplay config: {0}.", problem));
            return config;
        }

        /// <summary>
        /// Returns -1 for any byte that is not an ASCII hex digit.
        /// </summary>
        private static int HexValue(byte b)
        {
            if (b >= (byte)'0' && b <= (byte)'9') return b - '0';
            if (b >= (byte)'A' && b <= (byte)'F') return b - 'A' + 10;
            if (b >= (byte)'a' && b <= (byte)'f') return b - 'a' + 10;
            return -1;
        }

        /// <summary>
        /// Returns the byte length of a well-formed multi-byte UTF-8 sequence starting at the given
        /// index, or 0. Overlong forms (C0, C1, E0 below A0, F0 below 90), surrogates (ED above 9F)
        /// and code points past U+10FFFF (F4 above 8F, F5 and up) give 0. ASCII lead bytes also
        /// give 0.
        /// </summary>
        private static int Utf8Length(byte[] bytes, int at)
        {
            var c0 = bytes[at];
            if (c0 >= 0xC2 && c0 <= 0xDF && Continuation(1, 0x80, 0xBF)) return 2;
            if (c0 == 0xE0 && Continuation(1, 0xA0, 0xBF) && Continuation(2, 0x80, 0xBF)) return 3;
            if (((c0 >= 0xE1 && c0 <= 0xEC) || c0 == 0xEE || c0 == 0xEF) && Continuation(1, 0x80, 0xBF) && Continuation(2, 0x80, 0xBF)) return 3;
            if (c0 == 0xED && Continuation(1, 0x80, 0x9F) && Continuation(2, 0x80, 0xBF)) return 3;
            if (c0 == 0xF0 && Continuation(1, 0x90, 0xBF) && Continuation(2, 0x80, 0xBF) && Continuation(3, 0x80, 0xBF)) return 4;
            if (c0 >= 0xF1 && c0 <= 0xF3 && Continuation(1, 0x80, 0xBF) && Continuation(2, 0x80, 0xBF) && Continuation(3, 0x80, 0xBF)) return 4;
            if (c0 == 0xF4 && Continuation(1, 0x80, 0x8F) && Continuation(2, 0x80, 0xBF) && Continuation(3, 0x80, 0xBF)) return 4;
            return 0;

            // Checks the array bounds first, so a sequence cut off at the end of the input gives 0
            // instead of throwing.
            bool Continuation(int offset, int low, int high)
            {
                return at + offset < bytes.Length && bytes[at + offset] >= low && bytes[at + offset] <= high;
            }
        }
    }
}
