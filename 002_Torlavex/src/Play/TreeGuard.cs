/*
 * Reads a decoded site-state JSON to decide whether a tree may be guarded or unguarded, and how
 * much wood razing guarded plants returns; it never changes the state. GuardTarget and
 * UnguardTarget look records up by string id through TreeRecords (UnguardTarget also searches dead
 * trees). Each returns either the plant or a reason code, never both. Guarded is the one flag test
 * that all three decisions share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    /// <summary>
    /// The "protect your trees" interaction: a player throws spare wood on a sapling to guard it. Only
    /// saplings are guardable; mature trees are not.
    ///
    /// This is a PURE static class over the decoded site-state json, so every caller judges a guard with
    /// the same code. A guarded plant record carries "guard":true.
    /// </summary>
    public static class TreeGuard
    {
        /// <summary>The wood a guard places.</summary>
        public const string GuardWoodKey = "guard.placeWood";
        /// <summary>The wood a guarded plant preserves for raze supply.</summary>
        public const string LiftWoodKey = "guard.liftWood";
        /// <summary>Max tree stage a guard target may have.</summary>
        public const int MaxStage = 2;

        /// <summary>A plant record is guarded iff its "guard" flag is boolean true (absent/false = not).</summary>
        public static bool Guarded(JObject plant)
        {
            // Only a JSON boolean counts: "guard": "true" or "guard": 1 is treated as unguarded.
            JToken flag = plant?["guard"];
            return flag != null && flag.Type == JTokenType.Boolean && (bool)flag;
        }

        /// <summary>
        /// Every living-tree record of the site: the plants.trees[] array, or else the single plants.tree
        /// object. Empty when there is no living tree.
        /// </summary>
        public static List<JObject> TreeRecords(JToken state)
        {
            var records = new List<JObject>();
            JObject plants = state?["plants"] as JObject;
            if (plants == null) return records;
            // When plants.trees is an array it alone is used, even if empty, and plants.tree is
            // ignored; non-object entries are skipped.
            if (plants["trees"] is JArray trees) { records.AddRange(trees.OfType<JObject>()); return records; }
            if (plants["tree"] is JObject single) records.Add(single);
            return records;
        }

        /// <summary>
        /// The living tree a guard job names, or why it can't be guarded right now (structured reason, never
        /// UI chrome): a grass patch or wild id, a missing plant, already guarded, or past the sapling stage.
        /// </summary>
        public static (JObject plant, string reason) GuardTarget(JToken state, string plantId, SpeciesCatalog catalog, long t)
        {
            // A null or empty id is rejected before the state is read.
            if (string.IsNullOrEmpty(plantId)) return (null, "invalid-job");
            // The id must be a JSON string; a record whose id is numeric never matches.
            JObject target = TreeRecords(state).FirstOrDefault(entry => entry["id"]?.Type == JTokenType.String && (string)entry["id"] == plantId);
            if (target == null)
            {
                bool grass = GroundCoverSlots.GroundCovers(state).Exists(entry => entry["id"]?.Type == JTokenType.String && (string)entry["id"] == plantId);
                // Ground covers and "wild:" ids have no guardable tree record: give them the accurate reason
                // instead of the generic stale-plant one.
                return (null, grass || plantId.StartsWith("wild:", StringComparison.Ordinal) ? "guard-tree-only" : "plant-changed");
            }
            // The checks run in order, so a grass record that is also guarded reports
            // guard-tree-only rather than already-guarded.
            if (GroundCoverSlots.IsGrass(catalog?.Get((string)target["species"]))) return (null, "guard-tree-only");
            if (Guarded(target)) return (null, "already-guarded");
            // The stage is taken at time t: a tree at stage 2 passes, and one at stage 3 gets
            // guard-too-big.
            if (SoilValue.StageAt(target, t) > MaxStage) return (null, "guard-too-big");
            return (target, null);
        }

        /// <summary>
        /// The guard-removal target: the living tree or dead tree whose id the job names and whose "guard"
        /// mark is true. Anything else is "nothing-to-unguard".
        /// </summary>
        public static (JObject plant, string reason) UnguardTarget(JToken state, string plantId)
        {
            if (string.IsNullOrEmpty(plantId)) return (null, "invalid-job");
            // Living trees are searched before dead ones, so when an id appears in both, the
            // living record decides.
            JObject target = TreeRecords(state).Concat(FallenTrees.DeadTrees(state)).FirstOrDefault(entry => entry["id"]?.Type == JTokenType.String && (string)entry["id"] == plantId);
            return target != null && Guarded(target) ? (target, null) : (null, "nothing-to-unguard");
        }

        /// <summary>
        /// Raze supply contribution of the preserved wood: the number of guard-marked plants among the given
        /// records times the LiftWoodKey value (0 when absent).
        /// </summary>
        public static long RazedGuardWood(IEnumerable<JObject> plants, IReadOnlyDictionary<string, long> values)
            => plants.Count(Guarded) * (values.TryGetValue(LiftWoodKey, out long lift) ? lift : 0L);
    }
}
