/*
 * Holds one SkillProgress in memory and changes it only through SetXp, Unlock and SetDev, each of
 * which raises Changed when done. Levels and free points come from XP through SkillRules, and an
 * unlock passes SkillRules.Refusal before any points are taken.
 */
using System;
using System.Collections.Generic;
using Torlavex.Play;

namespace Torlavex.UI.TechTree
{
    /// <summary>
    /// A skill-tree source with nothing to ask: it keeps every unlock on
    /// this machine only, under the same refusals the rules give, so
    /// nothing outside the panel changes.
    /// </summary>
    public sealed class LocalSkillTreeSource : ISkillTreeSource
    {
        private readonly SkillProgress progress = new();

        public LocalSkillTreeSource(SkillTreeDefinition tree, string? error = null)
        {
            Tree = tree;
            Error = error;
        }

        public bool Enabled => true;
        public SkillTreeDefinition? Tree { get; }
        public string? Error { get; }
        public string Notice =>
            "Preview: skills aren't connected to the game yet, so they change nothing.";
        public SkillProgress Progress => progress;

        public event Action? Changed;

        public void SetXp(long xp)
        {
            // With no tree nothing changes and Changed is not raised.
            if (Tree == null) return;
            progress.Xp = xp;
            progress.Level = SkillRules.LevelFor(Tree, xp);
            // Free points are recomputed as earned minus spent, so points already spent stay
            // deducted when XP changes.
            progress.PointsFree = SkillRules.PointsFor(Tree, progress.Level)
                - SkillRules.Spent(Tree, progress);
            Changed?.Invoke();
        }

        public void Unlock(string nodeId, Action<string>? refused)
        {
            // Refusal is called without the tutorial flag, so the tutorial-only check does not
            // apply here.
            var refusal = Tree == null
                ? "node-unknown"
                : SkillRules.Refusal(Tree, progress, nodeId);
            if (refusal != null)
            {
                refused?.Invoke(refusal);
                // Changed fires on a refusal too, after the refused callback.
                Changed?.Invoke();
                return;
            }
            progress.Owned.Add(nodeId);
            // Refusal returned null, so the node exists in the tree. Starting nodes never reach
            // this line, since State reports them as owned.
            progress.PointsFree -= Tree!.ById[nodeId].Cost;
            Changed?.Invoke();
        }

        public void SetDev(IReadOnlyCollection<string>? nodes, bool enforce)
        {
            // A null collection leaves dev mode, after which Refusal stops returning dev-tree-on.
            // Otherwise the ids are copied into a new set.
            progress.DevNodes = nodes == null ? null : new HashSet<string>(nodes);
            progress.DevEnforce = enforce;
            Changed?.Invoke();
        }
    }
}
