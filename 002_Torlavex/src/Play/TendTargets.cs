/*
 * Finds the spots on one hex where a weeding job can be aimed. These are wild ground-cover slots
 * that have a computed core and for which WeedTarget gives no first item. The slot list depends on
 * the hex state and the current time, so the targets change as the cover grows.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Torlavex.Ground;
using Torlavex.Net;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{

    /// <summary>
    /// The spots on a hex a tending job can point at.
    /// </summary>
    public static class TendTargets
    {

        /// <summary>
        /// A hex's wild ground cover slots that can be weeded now, each at the
        /// position of its slot core; the key is the slot's id.
        /// </summary>
        public static List<Target> For (
            SiteData site, JObject world, SiteData.Cell cell, SpeciesCatalog catalog, long now)
        {
            List<Target> targets = new List<Target>();
            // Missing inputs give an empty list rather than an error.
            if (site == null || world == null || cell == null)
            {
                return targets;
            }
            // A hex that ends weeding has no weeds to point at.
            if (HexLabels.EndsWeeding(site, world, cell, catalog))
            {
                return targets;
            }
            // The state is null when the hex entry is not a JObject, and it is passed on as it is.
            JObject state = WorldCells.Hex(world, cell.index) as JObject;
            List<GroundCoverMask.Slot> slots = GroundCoverMask.SlotsFor(site, cell, state, now);
            Vector2?[] cores = GroundCoverMask.SlotCores(cell, slots);
            for (int i = 0; i < slots.Count; i++)
            {
                string key = slots[i].Id;
                // The cores array is indexed like slots, and a slot without a core is skipped.
                if (cores[i] is Vector2 core
                    && key != null && key.StartsWith("wild:", StringComparison.Ordinal)
                    && GroundCoverSlots.WeedTarget(cell, state, key, catalog, site.Region, now).Item1 == null)
                {
                    // The 2D core's y component becomes the target's Z coordinate.
                    targets.Add(new Target(JobVerb.Weed, key, core.x, core.y));
                }
            }
            return targets;
        }

        public readonly struct Target
        {
            public readonly JobVerb Verb;
            public readonly string Key;
            public readonly double X, Z;

            public Target (JobVerb verb, string key, double x, double z)
            {
                Verb = verb;
                Key = key;
                X = x;
                Z = z;
            }
        }
    }
}
