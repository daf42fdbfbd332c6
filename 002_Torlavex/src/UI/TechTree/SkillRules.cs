/*
 * Pure rules over a SkillTreeDefinition and a player's SkillProgress, keeping no state of their
 * own. Ownership and prerequisites set each node's state, and that state feeds both the refusal
 * codes an unlock can draw and the text shown for them. Ancestors and Dependents walk the
 * prerequisites up and down to drive the dev-tree toggles and the before-and-after previews.
 * Effective folds base values and set, add and multiply effects into one tuned number, which the
 * row builders format through SkillLabels. Level and point helpers read the tree's LevelXp and
 * LevelPoints tables, and TutorialSkills narrows what the panel offers inside tutorial worlds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torlavex.Play;
using Torlavex.Presentation;

namespace Torlavex.UI.TechTree
{
    public static class SkillRules
    {
        /// <summary>
        /// A starting node counts as owned whether or not its id is in Owned, so every check built
        /// on Owns treats it as learned.
        /// </summary>
        public static bool Owns(SkillProgress p, SkillNode n) =>
            n.Starting || p.Owned.Contains(n.Id);

        public static HashSet<string> OwnSet(
            SkillTreeDefinition tree, SkillProgress p) =>
            new(tree.Nodes.Where(n => Owns(p, n)).Select(n => n.Id));

        /// <summary>
        /// The checks run in a fixed order: owned, then prerequisites, then points. An owned node
        /// never reads as locked, and a locked node is never reported as short of points.
        /// </summary>
        public static SkillState State(
            SkillTreeDefinition tree, SkillProgress p, SkillNode n)
        {
            if (Owns(p, n)) return SkillState.Owned;
            // A requirement id missing from the tree counts as unmet, so such a node stays Locked.
            // A node with no requirements passes, since All is true on an empty list.
            var needed = n.Requires.All(r =>
                tree.ById.TryGetValue(r, out var req) && Owns(p, req));
            if (!needed) return SkillState.Locked;
            // Example: cost 2 with 1 point free gives ShortOfPoints, and with 2 free it gives
            // CanUnlock.
            return p.PointsFree < n.Cost
                ? SkillState.ShortOfPoints : SkillState.CanUnlock;
        }

        /// <summary>
        /// Unlike State, this ignores a requirement id the tree does not define rather than
        /// counting it as missing. A node that is on while a known prerequisite is off reads
        /// OnBroken. An off node with such a gap is blocked only when enforce is set.
        /// </summary>
        public static DevSkillState DevState(
            SkillTreeDefinition tree, ISet<string> on, bool enforce,
            SkillNode n)
        {
            var missing = n.Requires.Any(
                r => tree.ById.ContainsKey(r) && !on.Contains(r));
            if (on.Contains(n.Id)) return missing ? DevSkillState.OnBroken : DevSkillState.On;
            return missing && enforce ? DevSkillState.OffBlocked : DevSkillState.OffReady;
        }

        /// <summary>
        /// The prerequisite that stops an unlock, for the refusal in plain
        /// words (“Learn Quick planting 1 first.”).
        /// </summary>
        public static SkillNode? FirstMissing(
            SkillTreeDefinition tree, SkillProgress p, SkillNode n) =>
            n.Requires.Select(r => tree.ById.TryGetValue(r, out var req)
                ? req : null)
                .FirstOrDefault(req => req != null && !Owns(p, req));

        /// <summary>Everything <paramref name="n"/> needs, parents first.</summary>
        public static List<string> Ancestors(SkillTreeDefinition tree, SkillNode n)
        {
            // Depth-first, each parent is added only after its own parents, so every id comes
            // after everything it needs; for A requiring B requiring C, Ancestors(A) is [C, B].
            var order = new List<string>();
            // Ids are marked when first met, so a shared grandparent is listed once and not walked
            // again.
            var seen = new HashSet<string>();
            void Visit(SkillNode node)
            {
                foreach (var id in node.Requires)
                {
                    // Requirement ids the tree does not define are skipped and not listed.
                    if (!tree.ById.TryGetValue(id, out var parent)) continue;
                    if (seen.Add(id))
                    {
                        Visit(parent);
                        order.Add(id);
                    }
                }
            }
            Visit(n);
            return order;
        }

        /// <summary>
        /// Everything that leans on <paramref name="n"/>, and theirs.
        /// </summary>
        public static List<string> Dependents(SkillTreeDefinition tree, SkillNode n)
        {
            // Breadth-first, each round scans every node for ones that list the current id, so
            // children come before grandchildren. Seeding seen with n.Id keeps n out of the result
            // and lists a node reached by two paths once.
            var result = new List<string>();
            var seen = new HashSet<string> { n.Id };
            var queue = new Queue<string>();
            queue.Enqueue(n.Id);
            while (queue.Count > 0)
            {
                var id = queue.Dequeue();
                foreach (var child in tree.Nodes
                    .Where(c => c.Requires.Contains(id)))
                {
                    if (!seen.Add(child.Id)) continue;
                    result.Add(child.Id);
                    queue.Enqueue(child.Id);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a dev-tree node on or off. Prerequisites ride along when
        /// “Enforce prerequisites” is on; the returned list is what it
        /// turned on or off on top of the node itself, for the event line.
        /// </summary>
        public static List<string> Toggle(
            SkillTreeDefinition tree, HashSet<string> on, SkillNode n,
            bool turnOn, bool enforce)
        {
            // Only ids whose membership actually changed are reported, and n itself never is; with
            // enforce off the list stays empty.
            var changed = new List<string>();
            if (turnOn)
            {
                if (enforce)
                    foreach (var id in Ancestors(tree, n))
                        if (on.Add(id)) changed.Add(id);
                on.Add(n.Id);
            }
            else
            {
                // Turning a node off takes every dependent down with it; with C requiring B
                // requiring A all on, turning A off with enforce removes B and C and returns [B,
                // C].
                if (enforce)
                    foreach (var id in Dependents(tree, n))
                        if (on.Remove(id)) changed.Add(id);
                on.Remove(n.Id);
            }
            return changed;
        }

        /// <summary>
        /// Adds the prerequisites that turning a node on left unmet.
        /// </summary>
        public static List<string> CloseOver(
            SkillTreeDefinition tree, HashSet<string> on)
        {
            var added = new List<string>();
            // ToList fixes which nodes are on before the set grows. Ancestors is already
            // transitive, so one pass leaves no prerequisite of those nodes unmet.
            foreach (var node in tree.Nodes.Where(n => on.Contains(n.Id)).ToList())
                foreach (var id in Ancestors(tree, node))
                    if (on.Add(id)) added.Add(id);
            return added;
        }

        /// <summary>
        /// What <paramref name="constant"/> is, with these skills learned.
        /// </summary>
        public static long Effective(
            SkillTreeDefinition tree, string constant, ISet<string> active)
        {
            // Only effects of active nodes count. A constant none of them touch comes out as its
            // base, or zero, put through the same clamping and rounding.
            var nodes = tree.Nodes.Where(n => active.Contains(n.Id)).ToList();
            var sets = nodes.Where(n =>
                n.Effects.Any(e => e.Constant == constant && e.Op == "set")).ToList();
            long value;
            // The winning setter is the one with the most setters among itself and its ancestors,
            // and ties go to the one with more ancestors overall. Example: A sets the constant and
            // B requires A and sets it too, so B scores 2 against A's 1 and B's last set row
            // stands.
            if (sets.Count > 0)
            {
                // The deepest row standing — "later nodes within a tier
                // win" holds across tiers as well as within one.
                var winner = sets
                    .OrderByDescending(s => sets.Count(o =>
                        ReferenceEquals(o, s) || Ancestors(tree, s).Contains(o.Id)))
                    .ThenByDescending(s => Ancestors(tree, s).Count)
                    .First();
                value = winner.Effects
                    .Last(e => e.Constant == constant && e.Op == "set").Value;
            }
            else
            {
                value = tree.Bases.TryGetValue(constant, out var b) ? b : 0;
            }
            // Add rows from every active node, the setter's own included, are summed on top of the
            // set or base value.
            value += nodes.SelectMany(n => n.Effects)
                .Where(e => e.Constant == constant && e.Op == "add")
                .Sum(e => e.Value);
            // Multipliers stack: each adds its share over 1000 to the rest.
            var extra = 1000L + nodes.SelectMany(n => n.Effects)
                .Where(e => e.Constant == constant && e.Op == "multiply")
                .Sum(e => e.Value - 1000);
            // Multipliers are in thousandths and add rather than compound: 1500 and 1200 give 1000
            // + 500 + 200 = 1700, or ×1.7, not ×1.8. The clamp keeps the factor between zero and
            // ×100.
            extra = Math.Clamp(extra, 0L, 100_000L);
            if (GameplayConfig.TheCatalog.Constants
                .TryGetValue(constant, out var def))
            {
                // The value is clamped into the catalog range before scaling, and adding 500
                // before dividing rounds to the nearest unit. Example: value 1000 with factor 1333
                // gives 1333500 / 1000 = 1333. With Step 50, the next line snaps that down to 1300
                // and clamps it again.
                var scaled = (Math.Clamp(value, def.Min, def.Max) * extra + 500) / 1000;
                return Math.Clamp(scaled - scaled % def.Step, def.Min, def.Max);
            }
            // With no catalog entry no range applies. Both branches compute floor((value × factor
            // + 500) / 1000). The negative branch rounds by hand because integer division
            // truncates toward zero, so -1 × 1500 gives -1000 / 1000 = -1 and 7 × 1500 gives 11000
            // / 1000 = 11.
            var scaledRaw = value * extra + 500;
            return scaledRaw >= 0
                ? scaledRaw / 1000 : -((-scaledRaw + 999) / 1000);
        }

        /// <summary>
        /// What unlocking <paramref name="n"/> changes — against the choice
        /// so far, the way a deeper node would see it. A node's own effect
        /// row is left out: it reads as its blurb, not a number.
        /// </summary>
        public static List<ValueRow> Rows(
            SkillTreeDefinition tree, ISet<string> active, SkillNode n)
        {
            // The baseline is the current choice plus n's prerequisites, minus everything that
            // depends on n and n itself. The card therefore shows n's own step as it would land,
            // not what deeper skills already set.
            var without = new HashSet<string>(active);
            without.UnionWith(Ancestors(tree, n));
            without.ExceptWith(Dependents(tree, n));
            without.Remove(n.Id);
            return RowsBetween(tree, without, n, true);
        }

        /// <summary>
        /// What leaving <paramref name="n"/> off the dev switch gives up.
        /// </summary>
        public static List<ValueRow> SwitchRows(
            SkillTreeDefinition tree, ISet<string> on, SkillNode n)
        {
            // Only n is taken out, and its dependents stay. Every constant n touches is listed,
            // the switches included.
            var without = new HashSet<string>(on);
            without.Remove(n.Id);
            return RowsBetween(tree, without, n);
        }

        /// <summary>
        /// Whether a constant reads as a value on the card by itself — not
        /// the “unlocked” switches, nor the constants listed below.
        /// </summary>
        private static bool OnCard(string constant) =>
            !constant.EndsWith(".unlocked", StringComparison.Ordinal)
            && !NoCardRow.Contains(constant);

        private static readonly HashSet<string> NoCardRow = new(StringComparer.Ordinal)
        {
            "grass.bankLossBp",
            "dogs.breedTier",
        };

        /// <summary>
        /// There is one row per distinct constant in n's effects, with Effective computed without n
        /// and with it. Rows whose two values match are still kept.
        /// </summary>
        private static List<ValueRow> RowsBetween(
            SkillTreeDefinition tree, HashSet<string> without, SkillNode n,
            bool card = false)
        {
            var with = new HashSet<string>(without) { n.Id };
            return n.Effects.Select(e => e.Constant).Distinct()
                .Where(c => !card || OnCard(c))
                .Select(c => new ValueRow(
                    SkillLabels.Label(c),
                    SkillLabels.Format(c, Effective(tree, c, without)),
                    SkillLabels.Format(c, Effective(tree, c, with))))
                .ToList();
        }

        /// <summary>
        /// The rows a branch's whole unlocked subtree changes — every place
        /// its ring touches.
        /// </summary>
        public static List<ValueRow> BranchRows(
            SkillTreeDefinition tree, ISet<string> active, string branch)
        {
            // Only constants touched by active nodes in this branch are listed, but the after
            // column counts every active skill, including those outside the branch.
            var constants = tree.InBranch(branch)
                .Where(n => active.Contains(n.Id))
                .SelectMany(n => n.Effects)
                .Select(e => e.Constant)
                .Distinct();
            // The empty set gives each constant's value with nothing learned as the before column,
            // and rows whose formatted values match are dropped.
            var none = new HashSet<string>();
            return constants
                .Select(c => new ValueRow(
                    SkillLabels.Label(c),
                    SkillLabels.Format(c, Effective(tree, c, none)),
                    SkillLabels.Format(c, Effective(tree, c, active))))
                .Where(r => r.Before != r.After)
                .ToList();
        }

        /// <summary>
        /// The skill level an XP total has reached; the first one is free.
        /// </summary>
        public static int LevelFor(SkillTreeDefinition tree, long xp)
        {
            // LevelXp[i] is the XP for level i + 1, and index 0 is never read, so zero XP is level
            // 1. With LevelXp [0, 100, 250], 260 XP gives level 3 and 99 XP gives level 1.
            var level = 1;
            for (var i = 1; i < tree.LevelXp.Length; i++)
            {
                if (xp >= tree.LevelXp[i])
                    level = i + 1;
            }
            return level;
        }

        /// <summary>Skill points handed out at <paramref name="level"/>.</summary>
        public static int PointsFor(SkillTreeDefinition tree, int level)
        {
            // Points are cumulative: the first level entries of LevelPoints are summed, and levels
            // past the table's end add nothing. With [0, 1, 1, 2], level 3 gives 2.
            var n = 0;
            for (var i = 0; i < level && i < tree.LevelPoints.Length; i++)
                n += tree.LevelPoints[i];
            return n;
        }

        /// <summary>
        /// Skill points a set of owned nodes cost — starting nodes cost
        /// nothing.
        /// </summary>
        public static int Spent(SkillTreeDefinition tree, SkillProgress p) =>
            p.Owned.Sum(id => tree.ById.TryGetValue(id, out var n) && !n.Starting
                ? n.Cost : 0);

        /// <summary>
        /// XP needed before <paramref name="p"/> reaches its next skill
        /// level, for a progress bar. Null at the top level.
        /// </summary>
        public static long? XpToNext(SkillTreeDefinition tree, SkillProgress p) =>
            p.Level >= tree.LevelXp.Length ? null : tree.LevelXp[p.Level] - p.Xp;

        /// <summary>
        /// How far through the current skill level <paramref name="p"/> is,
        /// zero to one. 1 at the top level.
        /// </summary>
        public static float LevelFraction(SkillTreeDefinition tree, SkillProgress p)
        {
            // At or beyond the last threshold there is no next level, so the bar shows full.
            if (p.Level >= tree.LevelXp.Length)
                return 1f;
            // Floor is the current level's threshold and ceil the next one's. With LevelXp [0,
            // 100, 250] at level 2 and 175 XP, the fraction is (175 - 100) / (250 - 100) = 0.5.
            // The clamp makes level 0 or below read index 0.
            var floor = tree.LevelXp[
                Math.Clamp(p.Level - 1, 0, tree.LevelXp.Length - 1)];
            var ceil = tree.LevelXp[p.Level];
            return ceil <= floor
                ? 1f
                : Math.Clamp((float)(p.Xp - floor) / (ceil - floor), 0f, 1f);
        }

        /// <summary>"2 points", signed, for a node's cost in plain words.</summary>
        public static string Points(int n) => n == 1
            ? "1 point"
            : n >= 0
                ? $"{n} points"
                : $"−{-n} point{(n == -1 ? "" : "s")}";

        /// <summary>
        /// What is free to spend — a blank "0" reads like a prize that is
        /// missing rather than a choice that has been made.
        /// </summary>
        public static string PointsToSpend(int n) => n switch
        {
            <= 0 => "0 skill points",
            1 => "1 skill point to spend",
            _ => $"{n} skill points to spend",
        };

        /// <summary>
        /// The sentence in the level-up flash — "Level 4. You have 1 skill
        /// point to spend." — so the total beside it reads as a choice.
        /// </summary>
        public static string LevelUpToast(int level, int pointsFree) => pointsFree switch
        {
            <= 0 => $"Level {level}.",
            1 => $"Level {level}. You have a skill point to spend.",
            _ => $"Level {level}. You have {pointsFree} skill points to spend.",
        };

        /// <summary>The shell's refusal, in the player's words.</summary>
        public static string RefusalText(
            SkillTreeDefinition tree, SkillProgress p, SkillNode n, string code)
        {
            // Known codes map to fixed sentences, and any other code is echoed inside a generic
            // refusal. node-locked falls back to "its prerequisite" when FirstMissing finds none,
            // as when only an unknown requirement id blocks the node.
            return code switch
            {
                "progression-off" => "Skills aren't on for you yet.",
                "god-mode" => "God Mode is on. Turn it off to unlock skills.",
                "dev-tree-on" => "The Dev tree is on. Press “Back to my own skills” first.",
                "node-unknown" => "This skill isn't in the tree any more.",
                "node-later" => "Coming later.",
                "node-earned" => "Finish the first tutorial to learn this skill.",
                "node-tutorial" => "This skill opens after the tutorials.",
                "node-owned" => "You have learned this skill already.",
                "node-locked" => "Learn "
                    + (FirstMissing(tree, p, n)?.Name ?? "its prerequisite")
                    + " first.",
                "points-short" => MorePoints(n.Cost - p.PointsFree),
                _ => $"The server refused this unlock ({code}).",
            };
        }

        /// <summary>
        /// "You need 2 more points." — never fewer than one.
        /// </summary>
        public static string MorePoints(int need)
        {
            // Clamping to one keeps the sentence readable when the shortfall worked out from
            // current points is zero or negative.
            need = Math.Max(1, need);
            return $"You need {need} more point{(need == 1 ? "" : "s")}.";
        }

        /// <summary>
        /// The refusal code a pick would draw, or null where it would land.
        /// </summary>
        public static string? Refusal(
            SkillTreeDefinition tree, SkillProgress p, string nodeId,
            bool tutorial = false)
        {
            // Account-wide modes are checked first, then the node's existence and flags, then the
            // tutorial filter, and only then State. A player in God Mode or the dev tree is
            // refused before any node lookup.
            if (p.GodMode) return "god-mode";
            if (p.DevNodes != null) return "dev-tree-on";
            if (!tree.ById.TryGetValue(nodeId, out var node)) return "node-unknown";
            if (node.ComingLater) return "node-later";
            // A node with a non-null Progression.EarnedBy is refused unless it is already in
            // Owned.
            if (Progression.EarnedBy(node.Id) != null && !p.Owned.Contains(node.Id))
                return "node-earned";
            // Inside a tutorial only the nodes it teaches can be learned.
            if (tutorial && !Progression.TutorialNode(node.Id))
                return "node-tutorial";
            // CanUnlock is the only state that falls through to null.
            return State(tree, p, node) switch
            {
                SkillState.Owned => "node-owned",
                SkillState.Locked => "node-locked",
                SkillState.ShortOfPoints => "points-short",
                _ => null,
            };
        }
    }

    /// <summary>
    /// What the skills page shows inside the tutorial worlds: only the
    /// nodes the tutorials teach are lit and can be learned.
    /// </summary>
    public static class TutorialSkills
    {
        /// <summary>
        /// The level from which the skills page opens inside a tutorial, and the level the aside's
        /// level-up must reach.
        /// </summary>
        public const int PageLevel = 2;

        /// <summary>
        /// The node the page points the learner to first.
        /// </summary>
        public const string Suggested = "planting-quick-1";

        /// <summary>
        /// Whether the skills page reaches the panel — inside a tutorial,
        /// only from the page level on.
        /// </summary>
        public static bool PageOpens(bool on, bool tutorial, int level) =>
            on && (!tutorial || level >= PageLevel);

        /// <summary>
        /// Whether a branch carries anything the tutorial worlds teach — a
        /// branch that does not still shows its ring, dimmed, rather than
        /// vanish from the panel.
        /// </summary>
        public static bool BranchLit(SkillTreeDefinition? tree, string branch) =>
            tree != null
            && tree.InBranch(branch).Any(n => Progression.TutorialNode(n.Id));

        /// <summary>
        /// Whether a branch is dimmed whole: inside a tutorial, when nothing
        /// in it is lit.
        /// </summary>
        public static bool BranchDark(
            SkillTreeDefinition? tree, string branch, bool tutorial) =>
            tutorial && !BranchLit(tree, branch);

        /// <summary>Whether a node shows dimmed in the tutorial worlds.</summary>
        public static bool Dark(SkillTreeDefinition? tree, SkillNode? n, bool tutorial) =>
            tutorial && n != null
            && !Progression.TutorialNode(n.Id)
            && !(n.Starting && BranchLit(tree, n.Branch));

        /// <summary>
        /// Whether the skills aside opens — only in a tutorial world, the
        /// switch on, the level crossing from the first up to the page
        /// level, nothing the tutorials teach owned yet, and not since
        /// stood down.
        /// </summary>
        public static bool AsideStarts(
            bool tutorial, bool on, int before, int after,
            IEnumerable<string>? owned, bool ended) =>
            tutorial && on && before == 1 && after >= PageLevel && !ended
            && !(owned ?? Enumerable.Empty<string>()).Any(Progression.TutorialNode);
    }
}
