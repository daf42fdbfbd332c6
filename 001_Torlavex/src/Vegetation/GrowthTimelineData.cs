/*
 * A growth timeline as loaded for a species: its snapshots step by step, the bark tile length and
 * the spray tiles of its leaf texture; plus the step within a year a snapshot shows, and what one
 * mesh build of a snapshot produced.
 */
using System.Collections.Generic;

namespace Torlavex.Vegetation
{
    /// <summary>Where in its year a snapshot stands: after the new shoots flushed, or after the
    /// shaded limbs were pruned.</summary>
    public enum GrowthTimelineSubStep { Flush, Prune }

    public sealed class GrowthTimelineData
    {
        public readonly List<GrowthTimelineSnapshot> Snapshots = new List<GrowthTimelineSnapshot>();
        /// <summary>Length of one bark tile along a branch, in metres.</summary>
        public float BarkTileMeters;
        public GrowthTimelineSprayTile[] SprayTiles = System.Array.Empty<GrowthTimelineSprayTile>();

        /// <summary>The largest segment (or parent) index of any snapshot; -1 with none.</summary>
        public int MaxSegmentIndex()
        {
            int max = -1;
            foreach (var snapshot in Snapshots)
            {
                if (snapshot?.Segments == null) continue;
                foreach (var segment in snapshot.Segments)
                {
                    if (segment.Index > max) max = segment.Index;
                    if (segment.ParentIndex > max) max = segment.ParentIndex;
                }
            }
            return max;
        }
    }

    /// <summary>What one BuildInto wrote: vertices, triangles by kind, and the time it took.</summary>
    public readonly struct GrowthTimelineMeshStats
    {
        public readonly int Vertices;
        public readonly int BarkTriangles;
        public readonly int LeafTriangles;
        public readonly int NewLeafTriangles;
        public readonly float Milliseconds;

        public GrowthTimelineMeshStats(int vertices, int barkTriangles, int leafTriangles, int newLeafTriangles, float milliseconds)
        {
            Vertices = vertices;
            BarkTriangles = barkTriangles;
            LeafTriangles = leafTriangles;
            NewLeafTriangles = newLeafTriangles;
            Milliseconds = milliseconds;
        }
    }
}
