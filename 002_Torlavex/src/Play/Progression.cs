/*
 * Turns the server's progression reply into a ProgressionRecord, works out level, Xp and skill
 * points from that record and a gameplay config, and keeps the live record for the current player.
 * ProgressionState.Apply takes each reply. A reply without a revision nets an Xp update into the
 * held record, and a full reply replaces the record and may first register the config bytes it
 * carries. Apply then raises Changed. Values, the unlock checks and the active-node list read
 * Current and Config when they are asked, so they always reflect the latest reply. Actions go out
 * through the Submit delegate, and their outcomes come back through Resolved to Accepted or
 * Refused. Forget clears all of this shared static state on sign-out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Net;

namespace Torlavex.Play
{
    /// <summary>The player's own progression record as the server sends it: Xp, the nodes they've unlocked,
    /// the config their tree follows, and the dev and god settings.</summary>
    public sealed class ProgressionRecord
    {
        /// <summary>The store's revision of this record; 0 before the first write.</summary>
        public long Revision;
        /// <summary>
        /// Total Xp. A revision-less reply overwrites it in place through Apply, so anyone holding
        /// this object sees the new value, while a WithXp copy keeps its own.
        /// </summary>
        public long Xp;
        /// <summary>
        /// Bought node ids as sent. They may name nodes the config no longer has, and ValuesOf and
        /// ActiveNodes skip those.
        /// </summary>
        public IReadOnlyList<string> Owned = Array.Empty<string>();
        /// <summary>Which config the player's tree follows — and so which one the client builds against.</summary>
        public string ConfigSha256 = "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";
        /// <summary>Career id → the job id held. Empty until they hold one.</summary>
        public IReadOnlyDictionary<string, string> Internships = new Dictionary<string, string>();
        /// <summary>Achievement tallies by kind.</summary>
        public IReadOnlyDictionary<string, long> Tallies = new Dictionary<string, long>();
        /// <summary>
        /// Anything but a JSON object gives an empty tally set. A property value that can't be read
        /// as a long makes the cast throw, and Apply catches that and reports it.
        /// </summary>
        public static IReadOnlyDictionary<string, long> TalliesOf(JToken token)
        {
            return token is JObject o
                ? o.Properties().ToDictionary(p => p.Name, p => (long)p.Value, StringComparer.Ordinal)
                : new Dictionary<string, long>();
        }

        public bool God;
        /// <summary>
        /// Null means no dev tree. Any non-null list, even an empty one, replaces the starting and
        /// owned nodes in ActiveNodes and makes UnlockProblem answer "dev-tree-on".
        /// </summary>
        public IReadOnlyList<string> DevNodes;
        public bool DevEnforce;
        /// <summary>The lowest level the record counts as; 1 for a player with none.</summary>
        public int LevelFloor = 1;

        /// <summary>
        /// A token that isn't an array gives an empty list, and each element is cast to string.
        /// </summary>
        private static IReadOnlyList<string> Ids(JToken token)
        {
            return token is JArray a ? a.Select(id => (string)id).ToList() : Array.Empty<string>();
        }

        /// <summary>Whether progression is turned on at all; off unless the record says so.</summary>
        public bool On;

        /// <summary>
        /// A missing or mistyped revision, xp or god makes a cast throw. The other fields fall
        /// back: on counts only a real JSON true, levelFloor only a JSON integer, and a missing
        /// configSha256 gives the default.
        /// </summary>
        public static ProgressionRecord FromJson(JObject json)
        {
            // With no dev object, DevNodes stays null and DevEnforce false. A dev object whose
            // nodes isn't an array still turns the dev tree on, with no nodes.
            JObject dev = json["dev"] as JObject;
            JObject internships = json["internships"] as JObject;
            return new ProgressionRecord
            {
                Revision = (long)json["revision"],
                Xp = (long)json["xp"],
                Owned = Ids(json["owned"]),
                God = (bool)json["god"],
                DevNodes = dev == null ? null : Ids(dev["nodes"]),
                DevEnforce = dev != null && (bool)dev["enforce"],
                ConfigSha256 = (string)json["configSha256"] ?? "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d",
                On = json["on"] is JValue on && on.Type == JTokenType.Boolean && (bool)on,
                Internships = internships == null ? new Dictionary<string, string>()
                    : internships.Properties().ToDictionary(p => p.Name, p => (string)p.Value, StringComparer.Ordinal),
                Tallies = TalliesOf(json["tallies"]),
                LevelFloor = json["levelFloor"] is JValue floor && floor.Type == JTokenType.Integer ? (int)floor : 1,
            };
        }

        /// <summary>A copy with another Xp, for forecasts.</summary>
        public ProgressionRecord WithXp(long xp)
        {
            // The clone is shallow, so Owned, Internships, Tallies and DevNodes are shared with
            // the original and only Xp differs.
            var c = (ProgressionRecord)MemberwiseClone();
            c.Xp = xp;
            return c;
        }

        /// <summary>The tally of a kind the achievement engine counts, 0 for none yet.</summary>
        public long Tally(string kind)
        {
            // Tallies is built with an ordinal comparer, so kinds match case-sensitively, and a
            // null kind throws from the dictionary.
            return Tallies.TryGetValue(kind, out long n) ? n : 0;
        }

        /// <summary>
        /// Reads ids the same way as Ids: a non-array gives an empty list, and elements are cast to
        /// string.
        /// </summary>
        internal static IReadOnlyList<string> IdsOf(JToken token)
        {
            return token is JArray a ? a.Select(id => (string)id).ToList() : Array.Empty<string>();
        }
    }
    /// <summary>Level, Xp and skill points worked out from the record and the gameplay config. Every check here
    /// is a fast screen only — the server decides.</summary>
    public static class Progression
    {
        /// <summary>The reasons UnlockProblem can give for refusing an unlock.</summary>
        public static readonly string[] UnlockReasons =
        {
            "progression-off", "god-mode", "dev-tree-on", "node-unknown", "node-later", "node-earned", "node-tutorial",
            "node-owned", "node-locked", "points-short",
        };

        /// <summary>The skills that are buyable while the tutorial runs; no other skill is buyable under it.</summary>
        public static readonly string[] TutorialNodes = { "planting-quick-1", "planting-spreading", "seeds-quick-1" };

        /// <summary>The skills the tutorial's base is given.</summary>
        public static readonly string[] TutorialGivenNodes = { "lumber-wood-chipper", "planting-compost-heap" };

        /// <summary>Skills an achievement grants rather than the player buying them — (node, achievement id).</summary>
        public static readonly (string Node, string Achievement)[] EarnedNodes =
        {
            ("photos-take", "backyard"),
        };

        /// <summary>Whether the node is one of the tutorial's buyable skills.</summary>
        public static bool TutorialNode(string nodeId)
        {
            // Array.IndexOf compares strings by value, ordinally, and a null id counts as no
            // tutorial node.
            return nodeId != null && Array.IndexOf(TutorialNodes, nodeId) >= 0;
        }

        /// <summary>The achievement that grants a skill, or null.</summary>
        public static string EarnedBy(string nodeId)
        {
            // Searches linearly and returns the first match. No entry has a null node, so a null
            // id gives null.
            foreach ((var n, var a) in EarnedNodes)
                if (n == nodeId) return a;
            return null;
        }

        /// <summary>The level for a given Xp total — 1 plus every level threshold in levelXp the Xp reaches.</summary>
        public static int LevelOf(IReadOnlyList<long> levelXp, long xp)
        {
            // levelXp[i] is the Xp at which level i+1 starts. With [0, 100, 250] and xp 120, the
            // level becomes 2, because 100 ≤ 120 but 250 > 120. With xp 300 the loop stops at
            // Count, so the level is 3. An empty or one-entry list always gives 1.
            int level = 1;
            while (level < levelXp.Count && levelXp[level] <= xp) level++;
            return level;
        }

        /// <summary>What the record's level, Xp, and spending come to: the level is the Xp's level, at least the
        /// record's LevelFloor; points are earned per level and per held job, and spent on owned nodes.</summary>
        public static Values ValuesOf(ProgressionRecord record, GameplayConfig.Config config)
        {
            // A null record counts as 0 Xp, floor 1, nothing owned and no jobs.
            long xp = record?.Xp ?? 0;
            // The level is the larger of the Xp level and the floor, then capped at the number of
            // levels so that LevelXp[level - 1] below stays in range. With 3 levels and a floor of
            // 5, the level is 3.
            int level = Math.Min(config.LevelXp.Count, Math.Max(LevelOf(config.LevelXp, xp), record?.LevelFloor ?? 1));
            long earned = 0;
            // Sums the first level entries of LevelPoints, so LevelPoints needs at least as many
            // entries as there are levels. With [1, 2, 2] at level 2, earned starts at 3.
            for (int i = 0; i < level; i++) earned += config.LevelPoints[i];
            // A held job adds its tier's skill points; it adds nothing to Xp.
            foreach (var job in record?.Internships.Values ?? Enumerable.Empty<string>())
                if (config.TierPoints.TryGetValue(job, out var p)) earned += p;
            long spent = 0;
            // ToDictionary throws when two config nodes share an id, so node ids in a config must
            // be unique.
            var costOf = config.Nodes.ToDictionary(n => n.Id, n => n.Cost, StringComparer.Ordinal);
            // An owned id that the config no longer has costs nothing. An id listed twice is
            // charged twice.
            foreach (var id in record?.Owned ?? Array.Empty<string>())
                if (costOf.TryGetValue(id, out var cost)) spent += cost;
            int i2 = level;
            long lo = config.LevelXp[level - 1];
            // hi is null only at the top level, where no next threshold exists.
            long? hi = level < config.LevelXp.Count ? config.LevelXp[level] : null;
            return new Values(i2, xp, lo, hi, earned, spent);
        }

        /// <summary>The config's starting nodes.</summary>
        private static IEnumerable<string> Starting(GameplayConfig.Config config)
        {
            // Evaluated lazily, so each use walks config.Nodes again.
            return config.Nodes.Where(n => n.Starting).Select(n => n.Id);
        }

        /// <summary>The nodes in effect, in id order: for the tutorial's base, its given skills plus the owned
        /// tutorial skills; otherwise none when progression is off or in god mode, else the dev tree or the
        /// starting and owned nodes that are still in the config.</summary>
        public static IReadOnlyList<string> ActiveNodes(ProgressionRecord record, GameplayConfig.Config config, bool on,
            string tutorial = null)
        {
            // The tutorial base ignores god mode, the dev tree and the config. It gets its given
            // skills, plus the owned tutorial skills while progression is on, deduplicated and
            // sorted ordinally.
            if (tutorial == "base")
                return TutorialGivenNodes.Concat(
                        on ? (record?.Owned ?? Array.Empty<string>()).Where(TutorialNode) : Enumerable.Empty<string>())
                    .Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
            // Progression off, the god tutorial, or a god record all mean no node is in effect.
            if (!on || tutorial == "god" || (record?.God ?? false)) return Array.Empty<string>();
            var known = new HashSet<string>(config.Nodes.Select(n => n.Id), StringComparer.Ordinal);
            // A non-null DevNodes replaces starting plus owned entirely. An empty dev tree
            // therefore yields no nodes at all.
            var nodes = record?.DevNodes ?? Starting(config).Concat(record?.Owned ?? Array.Empty<string>());
            // Ids the config doesn't know are dropped, and the result is deduplicated and sorted
            // ordinally so that it is stable.
            return nodes.Where(known.Contains).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
        }

        /// <summary>Why a skill can't be unlocked right now, or null: the client's screen; the server decides.</summary>
        public static string UnlockProblem(ProgressionRecord record, GameplayConfig.Config config, string nodeId, bool on,
            bool tutorial = false)
        {
            // The checks run in the order of UnlockReasons, and the first that fails wins. A
            // god-mode player asking for an unknown node gets "god-mode", not "node-unknown".
            if (!on) return "progression-off";
            if (record?.God ?? false) return "god-mode";
            if (record?.DevNodes != null) return "dev-tree-on";
            // Ordinal equality; if the config held two nodes with one id, the first would be used.
            var node = nodeId == null ? null : config.Nodes.FirstOrDefault(n => n.Id == nodeId);
            if (node == null) return "node-unknown";
            if (node.ComingLater) return "node-later";
            // An achievement's skill is granted, never bought.
            if (EarnedBy(node.Id) != null && !(record?.Owned ?? Array.Empty<string>()).Contains(node.Id)) return "node-earned";
            // While the tutorial runs, only its skills are buyable.
            if (tutorial && !TutorialNode(node.Id)) return "node-tutorial";
            // Starting nodes count as owned, so they are never bought and they always satisfy
            // requirements. An earned node the player already owns passes the earned check above
            // and stops here with "node-owned".
            var owned = new HashSet<string>(Starting(config).Concat(record?.Owned ?? Array.Empty<string>()), StringComparer.Ordinal);
            if (owned.Contains(node.Id)) return "node-owned";
            if (node.Requires.Any(id => !owned.Contains(id))) return "node-locked";
            // Recomputes the points from the whole record on each call. If earned 5, spent 3 and
            // the cost is 3, Free is 2 and the answer is "points-short".
            if (ValuesOf(record, config).Free < node.Cost) return "points-short";
            return null;
        }

        /// <summary>Whether the set is a valid dev tree: at most 256 valid node ids, and with enforce,
        /// dependency-closed. Null means yes.</summary>
        public static string DevTreeProblem(GameplayConfig.Config config, IReadOnlyCollection<string> nodes, bool enforce)
        {
            // A null set, more than 256 ids, or any id that GameplayConfig.NodeId rejects all give
            // "invalid-action". Ids still don't have to exist in the config.
            if (nodes == null || nodes.Count > 256
                || nodes.Any(id => id == null || !GameplayConfig.NodeId(id))) return "invalid-action";
            // Without enforce, any well-formed set is accepted as it is.
            if (!enforce) return null;
            var set = new HashSet<string>(nodes, StringComparer.Ordinal);
            foreach (var id in set)
            {
                // Ids the config lacks are skipped. If b requires a, then {b} gives
                // "dev-tree-dependencies" and {a, b} passes.
                var node = config.Nodes.FirstOrDefault(n => n.Id == id);
                if (node != null && node.Requires.Any(r => !set.Contains(r))) return "dev-tree-dependencies";
            }
            return null;
        }

        /// <summary>Whether a plant with this status gives Xp at all: anything but an invasive one.</summary>
        public static bool PlantGivesXp(string status) => status != "invasive";

        /// <summary>Whether this plant's growth earns growth Xp: a native plant established by the player,
        /// not from a start map, not pre-existing, and not dead.</summary>
        public static bool GrowthXpPlant(JObject plant, string status)
        {
            // The status must be exactly "native", compared ordinally and case-sensitively.
            if (plant == null || status != "native") return false;
            var e = plant["establishment"] as JObject;
            // origin must be a JSON string equal to "player". A missing establishment or an origin
            // of another type fails.
            if (e == null || !(e["origin"] is JToken origin && origin.Type == JTokenType.String && (string)origin == "player")) return false;
            // Any string startMap disqualifies the plant, while a JSON null or absent startMap
            // does not.
            if (e["startMap"] is JToken startMap && startMap.Type == JTokenType.String) return false;
            // Only a real JSON true in preExisting disqualifies. diedAt must be absent or JSON
            // null.
            return !(plant["preExisting"] is JValue pre && pre.Type == JTokenType.Boolean && (bool)pre)
                && (plant["diedAt"] == null || plant["diedAt"].Type == JTokenType.Null);
        }
        /// <summary>
        /// These shared arrays are what GrowthXpKinds returns, so no array is allocated per call.
        /// </summary>
        private static readonly string[] NoGrowthXp = Array.Empty<string>();
        private static readonly string[] Grow3 = { "grow3" };
        private static readonly string[] Grow5 = { "grow5" };
        private static readonly string[] Grow3And5 = { "grow3", "grow5" };

        /// <summary>The plant's lifetime peak growth, 0 to 6; 0 when it is missing or not a whole number.</summary>
        public static int PeakGrowth(JObject plant)
        {
            var v = plant?["peakGrowth"];
            // Any token other than an integer or a float, such as a numeric string, counts as 0.
            if (v == null || v.Type is not (JTokenType.Integer or JTokenType.Float)) return 0;
            var d = (double)v;
            // 4.0 gives 4, 4.5 gives 0, 9 clamps to 6, and -2 clamps to 0.
            return double.IsNaN(d) || double.IsInfinity(d) || Math.Floor(d) != d ? 0 : (int)Math.Clamp(d, 0, 6);
        }
        /// <summary>The growth-Xp kinds a move from prior to growth earns: grow3 for crossing 3, grow5 for
        /// crossing 5; one move may cross both.</summary>
        public static IReadOnlyList<string> GrowthXpKinds(int prior, int growth)
        {
            // Each threshold earns only when the move crosses it. From 2 to 5 both are crossed,
            // from 3 to 4 neither is, and a fall crosses none.
            bool a = prior < 3 && 3 <= growth, b = prior < 5 && 5 <= growth;
            return a ? (b ? Grow3And5 : Grow3) : (b ? Grow5 : NoGrowthXp);
        }
        /// <summary>The kinds to stake for a move, measured from the higher of the move's start and the
        /// plant's lifetime peak.</summary>
        public static IReadOnlyList<string> GrowthXpRise(JObject plant, int prior, int growth) =>
            GrowthXpKinds(Math.Max(prior, PeakGrowth(plant)), growth);
        /// <summary>
        /// A snapshot of the derived numbers. It doesn't change when the record later does.
        /// </summary>
        public readonly struct Values
        {
            public readonly int Level;
            public readonly long Xp;
            /// <summary>The Xp the current level starts at.</summary>
            public readonly long LevelXp;
            /// <summary>The Xp the next level asks for, or null at the top level.</summary>
            public readonly long? NextLevelXp;
            public readonly long Earned;
            public readonly long Spent;
            /// <summary>
            /// Free is set to Earned minus Spent with no clamp, so it can be negative when owned
            /// costs exceed the points earned.
            /// </summary>
            public readonly long Free;

            public Values(int level, long xp, long levelXp, long? nextLevelXp, long earned, long spent)
            {
                Level = level;
                Xp = xp;
                LevelXp = levelXp;
                NextLevelXp = nextLevelXp;
                Earned = earned;
                Spent = spent;
                Free = earned - spent;
            }
        }
    }

    /// <summary>The progression record the live connection keeps for the current player. A reply that fails
    /// to parse is reported and left unapplied, never thrown, so a state handler can't take down the
    /// connection with it.</summary>
    public static class ProgressionState
    {
        /// <summary>
        /// Set only by Apply and Forget. Revision-less replies change its Xp and Tallies in place
        /// rather than replacing it.
        /// </summary>
        public static ProgressionRecord Current { get; private set; }
        /// <summary>The player the record is parsed for.</summary>
        public static string Owner { get; private set; }
        /// <summary>The config the record names, else the embedded default.</summary>
        public static GameplayConfig.Config Config => Current != null ? GameplayConfig.ConfigOf(Current.ConfigSha256) : GameplayConfig.DefaultConfig;
        /// <summary>The bytes of the config the record names, else the embedded default's.</summary>
        public static byte[] ConfigBytes => Current != null ? GameplayConfig.ConfigBytesOf(Current.ConfigSha256) : GameplayConfig.DefaultConfigBytes;
        /// <summary>Raised whenever the record or its error may have changed.</summary>
        public static event Action Changed;
        /// <summary>A progression action the server refused, with its reason.</summary>
        public static event Action<JObject, string> Refused;

        /// <summary>
        /// Keys that pair each FailureNotice report with the Clear that later withdraws it.
        /// </summary>
        public const string ConfigFailureThing = "progression-config";
        public const string RecordFailureThing = "progression-record";
        public const string ConfigFailureNotice =
            "Your skills couldn't load. Reconnect or update the app.";
        public const string RecordFailureNotice =
            "Your progress couldn't be read. Reconnect or update the app.";

        /// <summary>
        /// Apply declares a local of the same name, which is why it assigns this field through
        /// ProgressionState.configError.
        /// </summary>
        static string configError;
        static string recordError;
        /// <summary>
        /// A record error takes precedence over a config error.
        /// </summary>
        public static string Error => recordError ?? configError;

        /// <summary>
        /// Recomputed on every read. A record naming a config that isn't available falls back to
        /// the default config.
        /// </summary>
        public static Progression.Values Values => Progression.ValuesOf(Current, Config ?? GameplayConfig.DefaultConfig);

        /// <summary>How much the record's Xp rose, whenever it rose.</summary>
        public static event Action<long> XpGained;

        /// <summary>Raised when the record is dropped on sign-out.</summary>
        public static event Action Forgotten;

        /// <summary>Applies a progression reply: one without a revision nets an Xp update against the record held;
        /// a full one replaces it, registering the config bytes it carries when the config isn't known yet.</summary>
        public static void Apply(JObject json, string owner = null)
        {
            // The owner is taken even when the reply then fails to parse. A null owner keeps the
            // previous one.
            if (owner != null) Owner = owner;
            try
            {
                // The default config is always available, so a record naming it needs no
                // registration.
                const string defaultSha = "dde55bbacc6c24cb43df40e2d97ff5cfc3ecc99420ea0a181cb4e7a43e4c639d";
                // Read before either path. A missing key stores null as the progression key.
                string key = (string)json["key"];
                // The presence of a revision decides between an Xp update and a full record.
                if (json["revision"] == null)
                {
                    // Revision-less: an Xp update against the record already held.
                    if (Current == null) throw new FormatException("an XP update came before the record");
                    // With 120 held and 150 received, XpGained gets 30. A drop still lowers Xp but
                    // raises no XpGained.
                    long xp = (long)json["xp"];
                    long gained = xp - Current.Xp;
                    Current.Xp = xp;
                    // Tallies are replaced only when the update carries them, otherwise the held
                    // ones stay.
                    if (json["tallies"] != null) Current.Tallies = ProgressionRecord.TalliesOf(json["tallies"]);
                    Net.AuthorityClient.ProgressionKey = key;
                    recordError = null;
                    FailureNotice.Clear(RecordFailureThing);
                    if (gained > 0) XpGained?.Invoke(gained);
                    Changed?.Invoke();
                    // Returns early, after Changed has already fired, so the final Changed is not
                    // raised a second time.
                    return;
                }
                // If FromJson throws, the catch below leaves Current and the key as they were.
                var record = ProgressionRecord.FromJson(json);
                string configError = null;
                // A config this build can't register is reported; the record still lands.
                if (record.ConfigSha256 != defaultSha && GameplayConfig.ConfigOf(record.ConfigSha256) == null)
                {
                    var encoded = json["configBase64"];
                    // Malformed base64 throws FormatException, which the catch turns into a record
                    // error, so the whole record is then not applied.
                    var bytes = encoded is JValue b && b.Type == JTokenType.String ? Convert.FromBase64String((string)b) : null;
                    // Register's result is used as a problem message, with null meaning the bytes
                    // were registered.
                    var problem = bytes == null ? "the reply carries no bytes for it" : GameplayConfig.Register(record.ConfigSha256, bytes);
                    if (problem != null)
                    {
                        // Only the first 8 characters of the hash are shown to the player. The
                        // full value goes into the report.
                        var shown = record.ConfigSha256.Length > 8 ? record.ConfigSha256[..8] : record.ConfigSha256;
                        configError = $"This gameplay config can't be used ({shown}): {problem}. Send an error report.";
                        FailureNotice.ReportPlayerAffecting(ConfigFailureThing, ConfigFailureNotice,
                            $"sha256={record.ConfigSha256}, revision={record.Revision}, bytes={bytes?.Length ?? 0}, problem={problem}");
                    }
                }
                // Each full reply resets the config error, clearing it whenever this config is
                // usable.
                ProgressionState.configError = configError;
                if (configError == null) FailureNotice.Clear(ConfigFailureThing);
                recordError = null;
                FailureNotice.Clear(RecordFailureThing);
                // Worked out before Current is replaced. The first record after sign-in never
                // raises XpGained.
                var rose = Current == null ? 0 : record.Xp - Current.Xp;
                Current = record;
                Net.AuthorityClient.ProgressionKey = key;
                if (rose > 0) XpGained?.Invoke(rose);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or NullReferenceException)
            {
                // Only the four caught exception types become a record error. Any other exception
                // propagates and skips the Changed below.
                recordError = $"The server sent a progression record this app can't read ({e.Message}). Send an error report.";
                FailureNotice.ReportPlayerAffecting(RecordFailureThing, RecordFailureNotice, e.ToString());
            }
            // Raised after a successful full reply and after a reported failure alike.
            Changed?.Invoke();
        }

        /// <summary>A progression action the server accepted.</summary>
        public static event Action<JObject> Accepted;

        /// <summary>Routes an action's resolution to Accepted or Refused, for progression actions and the debug
        /// Xp action only.</summary>
        public static void Resolved(JObject action, bool accepted, string reason)
        {
            // A null action or a missing type is ignored.
            var type = (string)action?["type"];
            // The prefix test is ordinal, so only "progression." actions and "debug.xp.add" get
            // through.
            if (type == null || (!type.StartsWith("progression.", StringComparison.Ordinal) && type != "debug.xp.add")) return;
            try
            {
                // A throwing handler is logged rather than rethrown. Handlers after it on the same
                // event don't run.
                if (accepted) Accepted?.Invoke(action);
                else Refused?.Invoke(action, reason);
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        /// <summary>Signing out drops the record, its errors and its key.</summary>
        public static void Forget()
        {
            // All state is cleared before Forgotten and Changed fire, so their handlers see no
            // record.
            Current = null;
            Owner = null;
            configError = null;
            recordError = null;
            FailureNotice.Clear(ConfigFailureThing);
            FailureNotice.Clear(RecordFailureThing);
            Net.AuthorityClient.ProgressionKey = null;
            Forgotten?.Invoke();
            Changed?.Invoke();
        }

        /// <summary>Sends an action through the live connection.</summary>
        public static Func<JObject, (bool, string, string)> Submit;

        /// <summary>Every action goes out through Submit; without a world it isn't sent.</summary>
        static (bool, string, string) Send(JObject action) => Submit?.Invoke(action) ?? (false, null, "no-world");

        /// <summary>
        /// Sends without running UnlockProblem first.
        /// </summary>
        public static (bool, string, string) Unlock(string node) =>
            Send(new JObject { ["type"] = "progression.unlock", ["node"] = node });

        public static (bool, string, string) SetGod(bool on) =>
            Send(new JObject { ["type"] = "progression.god", ["on"] = on });

        /// <summary>
        /// A null node set goes out as JSON null. DevTreeProblem is not applied here.
        /// </summary>
        public static (bool, string, string) SetDev(IReadOnlyCollection<string> nodes, bool enforce) =>
            Send(new JObject
            {
                ["type"] = "progression.dev",
                ["nodes"] = nodes != null ? new JArray(nodes) : JValue.CreateNull(),
                ["enforce"] = enforce,
            });

        /// <summary>
        /// A null hash is sent as an explicit JSON null.
        /// </summary>
        public static (bool, string, string) ChooseConfig(string sha256) =>
            Send(new JObject { ["type"] = "progression.config", ["sha256"] = sha256 == null ? JValue.CreateNull() : sha256 });

        /// <summary>
        /// A debug action, which Resolved still routes to Accepted or Refused.
        /// </summary>
        public static (bool, string, string) AddXp(long xp) =>
            Send(new JObject { ["type"] = "debug.xp.add", ["xp"] = xp });

        /// <summary>
        /// Like every action here, it returns (false, null, "no-world") when no Submit is set.
        /// </summary>
        public static (bool, string, string) Reset() =>
            Send(new JObject { ["type"] = "progression.reset" });
    }
}
