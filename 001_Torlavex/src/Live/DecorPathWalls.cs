/*
 * Holds the state of the path-wall drawer and answers where a wall's top is. Walls are kept by key
 * with their last built profile and partners, and keys waiting for a rebuild sit in dirty. Old
 * pieces are tracked separately, with maps from each piece to the chain that drew it and back, so
 * a call made with an old piece key lands on its chain. TopAt projects a point onto the wall's
 * dense centre line to find how far along the wall it lies, then lets any pier the point stands on
 * raise the answer.
 */
using System.Collections.Generic;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.Live
{
    public sealed partial class DecorPathWalls
    {
        public const float OldPieceHalfLength = 0.96f;

        /// <summary>
        /// Supplied at construction and asked for ground height in the site frame; see
        /// GroundAtUnity.
        /// </summary>
        private readonly System.Func<float, float, float> groundY;
        private readonly System.Func<System.Func<float, float, float>> farGroundY;
        private readonly System.Func<ModelLibrary> library;
        /// <summary>
        /// One holder serves every old chain, and each SetOldPiece call replaces it.
        /// </summary>
        private Transform oldWallHolder;
        private bool oldPiecesDirty;
        /// <summary>
        /// Non-null only while a redraw is in progress; Tick advances it one step per call.
        /// </summary>
        private System.Collections.Generic.Stack<System.Collections.IEnumerator> building;
        /// <summary>
        /// The wall object under construction, kept so Clear can destroy it mid-build.
        /// </summary>
        private GameObject pending;
        private int lastCount;
        private readonly WallBend.Buffers buffers = new WallBend.Buffers();
        private readonly Dictionary<string, Wall> walls = new Dictionary<string, Wall>();
        private readonly HashSet<string> dirty = new HashSet<string>();
        private readonly Dictionary<string, OldPiece> oldPieces = new Dictionary<string, OldPiece>(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps an old piece key to the key of the chain it was joined into.
        /// </summary>
        private readonly Dictionary<string, string> pieceChain = new Dictionary<string, string>(System.StringComparer.Ordinal);
        private readonly Dictionary<string, string[]> chainMembers = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
        private readonly HashSet<string> activeChains = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Walls already taken out of walls but still drawn until every chain that took over their
        /// pieces has been drawn.
        /// </summary>
        private readonly List<(Wall wall, HashSet<string> replacements)> retiring =
            new List<(Wall wall, HashSet<string> replacements)>();

        public int Count => walls.Count;
        public int OldPieceCount => oldPieces.Count;
        public bool DrawnForTest(string key) => walls.TryGetValue(WallKeyOf(key), out var wall) && wall.Drawn != null && wall.Drawn.activeInHierarchy;
        /// <summary>Whether any wall still needs a pass, so a test knows to wait.</summary>
        public bool Busy => building != null || dirty.Count > 0 || oldPiecesDirty;

        public DecorPathWalls(
            System.Func<float, float, float> groundY,
            System.Func<System.Func<float, float, float>> farGroundY,
            System.Func<ModelLibrary> library)
        {
            this.groundY = groundY;
            this.farGroundY = farGroundY;
            this.library = library;
        }

        // An old piece answers under the key of the chain it was joined into.
        private string WallKeyOf(string key) => key != null && pieceChain.TryGetValue(key, out var chain) ? chain : key;

        /// <summary>Raised with the keys of walls whose surface may have moved, so pieces on them can follow.</summary>
        public event System.Action<System.Collections.Generic.IReadOnlyCollection<string>> TopChanged;
        /// <summary>Raised with a wall's key once the visible geometry has been dropped or replaced.</summary>
        public event System.Action<string> DrawnChanged;

        /// <summary>Where a path wall's walkable top is at a position on its own deck.</summary>
        public float? TopAt(string key, float x, float z)
        {
            key = WallKeyOf(key);
            if (key == null || !walls.TryGetValue(key, out var wall) || wall.Profile?.Dense is not { Length: >= 2 } dense)
                return null;
            var p = new Vector2(x, z);
            var best = float.MaxValue; var along = 0f;
            for (var k = 0; k + 1 < dense.Length; ++k)
            {
                var edge = dense[k + 1] - dense[k];
                var length = edge.sqrMagnitude;
                // This is the fraction along the segment, clamped to its ends; a zero-length
                // segment counts as its start. With dense points (0,0) and (2,0), DenseS values 0
                // and 2, and p = (0.5, 0.3), at is 0.25 and along becomes 0.5.
                var at = length > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - dense[k], edge) / length) : 0f;
                var off = (dense[k] + edge * at - p).sqrMagnitude;
                // The test is strictly smaller, so on a tie the earlier segment wins.
                if (off < best) { best = off; along = Mathf.Lerp(wall.Profile.DenseS[k], wall.Profile.DenseS[k + 1], at); }
            }
            var topY = wall.Profile.TopAt(along);
            // A pier rises to a landing before the deck does; a point on it
            // stands on its own slab, however high that is.
            foreach (var pier in wall.Piers)
            {
                if (pier.Dense is not { Length: >= 2 } stair)
                    continue;
                var along2 = stair[^1] - stair[0];
                if (along2.sqrMagnitude < 1e-10f) continue;
                along2.Normalize();
                var relative = p - (stair[0] + stair[^1]) / 2f;
                var half = pier.Spec.Base / 2f;
                // The point must lie inside a square of side Spec.Base, centred between the
                // stair's ends and turned along the stair.
                if (Mathf.Abs(Vector2.Dot(relative, along2)) <= half && Mathf.Abs(along2.x * relative.y - along2.y * relative.x) <= half)
                    topY = Mathf.Max(topY, pier.TopAt(pier.Length / 2f));
            }
            return topY;
        }

        /// <summary>
        /// A one-square wall that ends exactly where another stone square has
        /// one of its own ends, drawn as one continuous wall; fewer rebuilds,
        /// plainer to read.
        /// </summary>
        private readonly struct PieceLink
        {
            public readonly int PieceA;
            public readonly int EndA;
            public readonly int PieceB;
            public readonly int EndB;
            public readonly Vector2 Joint;
            public readonly bool Corner;
            /// <summary>
            /// Lower sorts first. An end-to-end joint scores its gap, which is at most 0.08, and a
            /// corner scores at least 0.1.
            /// </summary>
            public readonly float Score;

            public PieceLink(int pieceA, int endA, int pieceB, int endB, Vector2 joint, bool corner, float score)
            {
                PieceA = pieceA; EndA = endA; PieceB = pieceB; EndB = endB;
                Joint = joint; Corner = corner; Score = score;
            }
        }
    }
}
