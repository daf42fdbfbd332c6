/*
 * The checks a walk must pass before its job.start is sent, and whether the confirmed world
 * already holds what a job item stands for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play
{
    public sealed partial class ActionJobs
    {
        /// <summary>
        /// Why a walk over @targets may not start, in order: an empty or too long list, a hex twice
        /// or off the site, an unknown species or placement, no seeds left after reservations,
        /// then the queue.
        /// </summary>
        private string WalkStartRefusal(IReadOnlyList<string> targets, string species, string placement)
        {
            if (targets == null || targets.Count == 0) return "job-empty";
            if (targets.Count > 5000) return "job-too-long";
            if (targets.Distinct(StringComparer.Ordinal).Count() != targets.Count) return "duplicate-target";
            if (targets.Any(id => id == null || !Table.Index.ContainsKey(id))) return "outside-play-area";
            if (host.Catalog?.Get(species) == null) return "unknown-species";
            if (placement != "random" && placement != "centered") return "invalid-placement";
            if (host.World == null) return "not-predicted";
            if (UnreservedSeeds(host.World, species, host.ServerNowMs) < 1) return "no-seeds";
            return PlantQueueRefusal(targets);
        }

        /// <summary>
        /// Whether the confirmed world, at its clock @at or later, holds what the item stands for:
        /// a line ("a|b") standing, or a post on a cell.
        /// </summary>
        public bool Targets(string item, long at)
        {
            JObject world = host.ConfirmedWorld;
            if (world == null || item == null || ((long?)world["simulatedAt"] ?? long.MinValue) < at) return false;
            string[] ends = item.Split('|');
            if (ends.Length == 2) return SiteRules.FenceLines(world).Contains(SiteRules.SegmentKey(ends[0], ends[1]));
            return (world["fencePosts"] as JArray)?.Any(post => (string)post == item) == true;
        }
    }
}
