/*
 * Reads a skill tree from JSON into plain objects and holds a player's progress on it. Parse walks
 * the document once. The name, constant bases and level tables are optional, the branches and
 * nodes are required, and any rejection surfaces as a FormatException. Nodes are kept both in file
 * order and in ById for lookup, and their ids are checked for uniqueness as they are added.
 * SkillProgress.Clone gives a copy with its own sets, and ValueRow formats a before-and-after
 * pair.
 */
namespace Torlavex.UI.TechTree
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A branch of the tree, shown in its order.
    /// </summary>
    public sealed class SkillBranch
    {
        public string Id;
        public string Name;
        public string Icon;
        /// <summary>
        /// Sort key for Branches; a missing order reads as 0.
        /// </summary>
        public int Order;
    }

    /// <summary>
    /// One change a skill makes to a constant.
    /// </summary>
    public sealed class SkillEffect
    {
        public string Constant;
        public string Op;
        public long Value;
    }

    /// <summary>
    /// A skill of the tree: its place, cost, requirements and effects.
    /// </summary>
    public sealed class SkillNode
    {
        public string Id;
        public string Branch;
        public string Name;
        public string Text;
        public string Icon;
        /// <summary>
        /// Grid cell: X is the column and Y the row, and the lowest Y heads a branch in
        /// SkillLayout.
        /// </summary>
        public int X;
        public int Y;
        public int Cost;
        public bool Starting;
        public bool ComingLater;
        /// <summary>
        /// Empty rather than null when the file lists none, so callers can iterate without a check.
        /// </summary>
        public string[] Requires = Array.Empty<string>();
        public SkillEffect[] Effects = Array.Empty<SkillEffect>();
    }

    /// <summary>
    /// The tree file's branches, nodes, constants, and tables, parsed from JSON.
    /// </summary>
    public sealed class SkillTreeDefinition
    {
        public string Name;

        public List<SkillBranch> Branches = new();
        public List<SkillNode> Nodes = new();
        /// <summary>
        /// Holds the same nodes as Nodes, indexed by id; Parse fills both together.
        /// </summary>
        public Dictionary<string, SkillNode> ById = new();
        public Dictionary<string, long> Bases = new();
        /// <summary>
        /// One-entry tables holding 0 until the file supplies its own.
        /// </summary>
        public long[] LevelXp = new long[1];
        public int[] LevelPoints = new int[1];

        /// <summary>
        /// Filters by the branch id on every call and keeps file order.
        /// </summary>
        public IEnumerable<SkillNode> InBranch(string branch) => Nodes.Where(n => n.Branch == branch);

        public static SkillTreeDefinition Parse(string json)
        {
            JObject doc;
            try
            {
                // Any parse error becomes a FormatException carrying the parser's message, so
                // callers catch a single type.
                doc = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                throw new FormatException("the file is not JSON: " + ex.Message);
            }

            SkillTreeDefinition d = new()
            {
                Name = (string)doc["name"] ?? "Unnamed",
            };

            // Only constants whose object has a scalar base are kept; the others are skipped.
            if (doc["constants"] is JObject constants)
                foreach (KeyValuePair<string, JToken> c in constants)
                    if (c.Value is JObject co && co["base"] is JValue bv)
                        d.Bases[c.Key] = (long)bv;

            // A skill-tree file holds its tables under `tables`; a gameplay config (the progression
            // record's config bytes, Play/GameplayConfig.cs) at its top level.
            if ((doc["tables"] ?? doc) is JObject tables)
            {
                // Each table present replaces its default whole; a missing one keeps the default.
                if (tables["levelXp"] is JArray xp) d.LevelXp = xp.Select(v => (long)v).ToArray();
                if (tables["levelPoints"] is JArray pts) d.LevelPoints = pts.Select(v => (int)v).ToArray();
            }

            // Checked after constants and tables, so a file lacking either array is rejected only
            // here.
            if (doc["branches"] is not JArray branches || doc["nodes"] is not JArray nodes)
                throw new FormatException("the file has no branches or nodes");

            foreach (JToken b in branches)
                d.Branches.Add(new()
                {
                    Id = (string)b["id"],
                    Name = (string)b["name"],
                    Icon = (string)b["icon"],
                    Order = (int?)b["order"] ?? 0,
                });

            // An equal order keeps the file order — LINQ's sort is stable.
            d.Branches = d.Branches.OrderBy(t => t.Order).ToList();

            foreach (JToken n in nodes)
            {
                // Missing optional fields fall back to defaults: text to empty, position and cost
                // to 0, flags to false, and lists to empty arrays.
                SkillNode node = new()
                {
                    Id = (string)n["id"],
                    Branch = (string)n["branch"],
                    Name = (string)n["name"],
                    Text = (string)n["text"] ?? "",
                    Icon = (string)n["icon"],
                    X = (int?)n["at"]?["x"] ?? 0,
                    Y = (int?)n["at"]?["y"] ?? 0,
                    Cost = (int?)n["cost"] ?? 0,
                    Starting = (bool?)n["starting"] ?? false,
                    ComingLater = (bool?)n["comingLater"] ?? false,
                    Requires = (n["requires"] as JArray)?.Select(r => (string)r).ToArray() ?? Array.Empty<string>(),
                    Effects = (n["effects"] as JArray)?.Select(e => new SkillEffect
                    {
                        Constant = (string)e["constant"],
                        Op = (string)e["op"],
                        Value = (long)e["value"],
                    }).ToArray() ?? Array.Empty<SkillEffect>(),
                };
                // A node without an id, or with an id already in ById, stops the whole parse, so
                // no partial tree is returned.
                if (string.IsNullOrEmpty(node.Id) || d.ById.ContainsKey(node.Id))
                    throw new FormatException("a node has no id or a repeated id (" + node.Id + ")");

                d.Nodes.Add(node);
                d.ById[node.Id] = node;
            }

            return d;
        }
    }

    /// <summary>
    /// A player's level, XP, free points and owned skills.
    /// </summary>
    public sealed class SkillProgress
    {
        /// <summary>
        /// Starts at level 1.
        /// </summary>
        public int Level = 1;
        public long Xp;
        public int PointsFree;
        public HashSet<string> Owned = new();

        public HashSet<string> DevNodes;
        public bool DevEnforce = true;
        public bool GodMode;

        /// <summary>
        /// New sets are built, so adding to a clone's Owned or DevNodes leaves the original
        /// untouched; a null DevNodes stays null.
        /// </summary>
        public SkillProgress Clone() => new()
        {
            Level = Level,
            Xp = Xp,
            PointsFree = PointsFree,
            Owned = new(Owned),
            DevNodes = DevNodes is null ? null : new(DevNodes),
            DevEnforce = DevEnforce,
            GodMode = GodMode,
        };
    }

    /// <summary>
    /// A labelled value, before and after a change.
    /// </summary>
    public readonly partial struct ValueRow
    {
        public readonly string Label;
        public readonly string Before;
        public readonly string After;

        public ValueRow(string label, string before, string after)
        {
            Label = label;
            Before = before;
            After = after;
        }

        /// <summary>
        /// Example: label Range with 5 and 7 gives "Range: 5 → 7".
        /// </summary>
        public override string ToString() => Label + ": " + Before + " → " + After;

        /// <summary>The before and after texts, for either side of a drawn arrow; a unit both
        /// share is written once, after the arrow ("5 → 4 wood", "1 → 1.5 h").</summary>
        public (string Before, string After) Sides
        {
            get
            {
                int space = Before?.IndexOf(' ') ?? -1;
                return space > 0 && After != null && After.EndsWith(Before.Substring(space), StringComparison.Ordinal)
                    ? (Before.Substring(0, space), After) : (Before, After);
            }
        }

        public string Change
        {
            get
            {
                (string before, string after) = Sides;
                // Joins the pair from Sides with the same arrow as ToString, without the label.
                return before + " → " + after;
            }
        }
    }
}
