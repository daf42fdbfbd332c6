/*
 * Skill tree contracts. ISkillTreeSource gives the tree, progress, errors and notices, and raises
 * Changed. Unlock reports a refusal through a callback. SkillLine joins a parent and child node
 * through points. The state enums classify nodes for players and dev use.
 */
using System;
using System.Collections.Generic;

namespace Torlavex.UI.TechTree
{
    public interface ISkillTreeSource
    {
        bool Enabled { get; }
        SkillTreeDefinition Tree { get; }
        string Error { get; }
        string Notice { get; }
        SkillProgress Progress { get; }
        event Action Changed;
        /// <summary>
        /// A refusal arrives as a string through refused, not as a return value.
        /// </summary>
        void Unlock(string nodeId, Action<string> refused);
        void SetDev(IReadOnlyCollection<string> nodes, bool enforce);
    }
    public enum DevSkillState { On, OnBroken, OffReady, OffBlocked }
    public struct SkillLine
    {
        public SkillNode Parent;
        public SkillNode Child;
        public (float, float)[] Points;
    }
    public enum SkillState { Owned, CanUnlock, ShortOfPoints, Locked }
}
