/*
 * One raze waiting for the player's confirmation: its hexes, the point the job starts nearest,
 * the plants (or species keys) picked for it, and what the tutorial and the raze filter made of
 * those picks when it was asked.
 */
using System.Collections.Generic;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed class RazeRequest
    {
        public List<SiteData.Cell> Cells;
        /// <summary>The origin the job orders its hexes from, in the site frame.</summary>
        public float X, Z;
        /// <summary>Picked plant ids, or species keys when BySpecies; null for the whole hexes.</summary>
        public List<string> Plants;
        public bool BySpecies;
        /// <summary>Whether the bare confirm takes the tree first (the orchard tutorial).</summary>
        public bool TreeFirst;
        /// <summary>Whether the picks apply under the raze filter PicksAppliedFilter.</summary>
        public bool PicksApplied;
        public string PicksAppliedFilter;
    }
}
