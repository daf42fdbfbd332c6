/*
 * Connects the skill tree to ProgressionState and XpPrediction. The constructor subscribes to
 * their events and Dispose removes the same handlers. Every change runs Read, which refills one
 * SkillProgress in place and parses the tree again only when the config byte array is a different
 * object. Unlock forwards a request and keeps its refusal callback until a snapshot shows the node
 * owned or a refusal arrives. SetDev shows the requested dev nodes at once, and a later refusal
 * restores the server's values through Read and sets Notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.Play;

namespace Torlavex.UI.TechTree
{
    /// The skill tree's source in play mode: the server's snapshot (ProgressionState) for
    /// progress and ProgressionState.ConfigBytes for the tree's shape.
    public sealed class ProgressionSkillSource : ISkillTreeSource, IDisposable
    {
        private SkillTreeDefinition tree;
        /// <summary>
        /// The last config array seen, compared by reference.
        /// </summary>
        private byte[] treeBytes;
        private string treeError;
        /// <summary>
        /// The text of the last refused dev change; it is cleared at the start of each SetDev.
        /// </summary>
        private string devRefusal;
        /// <summary>
        /// A single instance, changed in place, so a caller holding Progress sees each update.
        /// </summary>
        private readonly SkillProgress progress = new SkillProgress();
        /// <summary>
        /// Maps each node with a sent but unanswered unlock to its refusal callback; sending the
        /// same node again replaces the callback.
        /// </summary>
        private readonly Dictionary<string, Action<string>> unlocks = new Dictionary<string, Action<string>>();

        public ProgressionSkillSource()
        {
            ProgressionState.Changed += Update;
            ProgressionState.Refused += OnRefused;
            XpPrediction.Changed += Update;
            // Fills the state at once, before any event arrives.
            Update();
        }

        public void Dispose()
        {
            ProgressionState.Changed -= Update;
            ProgressionState.Refused -= OnRefused;
            XpPrediction.Changed -= Update;
        }

        public bool Enabled => ProgressionState.Current?.On ?? false;
        public SkillTreeDefinition Tree => tree;
        /// <summary>
        /// A progression error is shown ahead of a tree parse error.
        /// </summary>
        public string Error => ProgressionState.Error ?? treeError;

        public string Notice
        {
            get
            {
                if (devRefusal != null)
                {
                    return devRefusal;
                }
                // A dev refusal comes first; the waiting text appears only while no record exists.
                return ProgressionState.Current == null ? "Waiting for your skills from the server…" : null;
            }
        }

        public SkillProgress Progress => progress;

        public event Action Changed;

        private void Update()
        {
            Read();
            // A snapshot that owns a node answers its in-flight unlock.
            foreach (string node in unlocks.Keys.Where(id => progress.Owned.Contains(id)).ToList())
            {
                unlocks.Remove(node);
            }
            Changed?.Invoke();
        }

        /// Fresh figures, and the tree re-parsed only when its bytes changed.
        private void Read()
        {
            // The same array means the same parse.
            byte[] bytes = ProgressionState.ConfigBytes;
            // A new array with the same contents is still parsed again, while an array changed in
            // place is not.
            if (!ReferenceEquals(bytes, treeBytes))
            {
                treeBytes = bytes;
                treeError = null;
                tree = null;
                if (bytes != null)
                {
                    try
                    {
                        tree = SkillTreeDefinition.Parse(Encoding.UTF8.GetString(bytes));
                    }
                    catch (FormatException e)
                    {
                        treeError = e.Message;
                    }
                }
            }
            ProgressionRecord record = ProgressionState.Current;
            if (record == null)
            {
                // Without a record the progress falls back to level 1 with nothing owned;
                // DevEnforce keeps its last value.
                progress.Level = 1;
                progress.Xp = 0;
                progress.PointsFree = 0;
                progress.Owned = new HashSet<string>();
                progress.DevNodes = null;
                progress.GodMode = false;
                return;
            }
            Progression.Values values = ProgressionState.Values;
            // Level and XP come from ShownValues, which includes the estimate, while free points
            // come from the confirmed values only.
            Progression.Values shown = XpPrediction.ShownValues;
            progress.Level = shown.Level;
            progress.Xp = shown.Xp;
            // Free points are clamped into the int range before the cast.
            progress.PointsFree = (int)Math.Clamp(values.Free, int.MinValue, int.MaxValue);
            progress.Owned = new HashSet<string>(record.Owned ?? Array.Empty<string>());
            progress.DevNodes = record.DevNodes == null ? null : new HashSet<string>(record.DevNodes);
            progress.DevEnforce = record.DevEnforce;
            progress.GodMode = record.God;
        }

        public void Unlock(string nodeId, Action<string> refused)
        {
            (bool sent, _, string reason) = ProgressionState.Unlock(nodeId);
            if (!sent)
            {
                // A null reason is reported as "no-world".
                refused?.Invoke(reason ?? "no-world");
                return;
            }
            // A callback is stored only after the request was sent, so it can be matched to a
            // later refusal.
            unlocks[nodeId] = refused;
        }

        public void SetDev(IReadOnlyCollection<string> nodes, bool enforce)
        {
            devRefusal = null;
            (bool sent, _, string reason) = ProgressionState.SetDev(nodes, enforce);
            if (!sent)
            {
                devRefusal = DevRefusalText(reason);
                Changed?.Invoke();
                return;
            }
            // Guess until the snapshot confirms, so the toggle feels instant.
            progress.DevNodes = nodes == null ? null : new HashSet<string>(nodes);
            progress.DevEnforce = enforce;
            Changed?.Invoke();
        }

        private void OnRefused(JObject action, string reason)
        {
            // A null action gives a null type and matches neither branch.
            string type = (string)action?["type"];
            if (type == "progression.unlock")
            {
                string node = (string)action["node"];
                // A refusal for a node with no stored callback falls through; its type is not the
                // dev type, so nothing further happens.
                if (node != null && unlocks.Remove(node, out Action<string> applied))
                {
                    applied?.Invoke(reason);
                    return;
                }
            }
            if (type == "progression.dev")
            {
                devRefusal = DevRefusalText(reason);
                // Snap the checkbox back to what the server still holds.
                Read();
                Changed?.Invoke();
            }
        }

        /// User-facing text for a refused Dev tree change.
        private static string DevRefusalText(string reason)
        {
            return reason switch
            {
                "no-world" => "The Dev tree change didn't reach the server: no world is open.",
                "dev-tree-dependencies" => "The server refused the Dev tree change: a skill is on without what it requires.",
                _ => $"The server refused the Dev tree change ({reason}).",
            };
        }
    }
}
