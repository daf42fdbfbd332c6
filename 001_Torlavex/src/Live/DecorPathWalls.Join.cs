/*
 * Joins old one-piece walls into continuous path walls and keeps the drawn chains in step with the
 * pieces. SetOldPiece and RemoveOldPiece only mark the pieces dirty. On the next Tick,
 * SyncOldPieces runs JoinOldPieces over all of them, which scores every pair of matching ends with
 * Consider, takes links best first so each end gets at most one partner, and walks the links into
 * open chains and closed rings. Each chain is then fed to Set like any path wall. A chain that has
 * vanished stays drawn through Retire until the chains that took its pieces are drawn, which
 * FlushRetiring checks.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Torlavex.Live
{
    public sealed partial class DecorPathWalls
    {
        private sealed class Wall
        {
            public Record Record;
            public Transform Holder;
            public GameObject Drawn;
            public WallPath.Profile Profile;
            /// <summary>
            /// Buffer slot ids, the profile ids registered with buffers, which Undraw drops.
            /// </summary>
            public List<string> Tables = new List<string>();
            /// <summary>
            /// Keys of walls joined to this one at the last redraw, used to mark them dirty when
            /// this wall changes or goes.
            /// </summary>
            public HashSet<string> Partners = new HashSet<string>();
            public List<WallPath.Profile> Piers = new List<WallPath.Profile>();
        }

        public void SetOldPiece(OldPiece piece, Transform holder)
        {
            // Unchanged pieces under the same holder are ignored; any other call has the whole set
            // rejoined on the next Tick.
            if (oldPieces.TryGetValue(piece.Key, out var old) && oldWallHolder == holder
                && old.A == piece.A && old.B == piece.B && old.Rocks == piece.Rocks)
                return;
            oldPieces[piece.Key] = piece;
            oldWallHolder = holder;
            oldPiecesDirty = true;
        }

        public void RemoveOldPiece(string key)
        {
            if (oldPieces.Remove(key))
                oldPiecesDirty = true;
        }

        /// <summary>
        /// Joins the old pieces whose ends meet into chains, each drawn as one path wall.
        /// </summary>
        /// <param name="input">The current old pieces in their save coordinates, any order.</param>
        /// <returns>One <c>Chain</c> per joined wall; a lone piece is a chain of its own.</returns>
        public static List<Chain> JoinOldPieces(IReadOnlyList<OldPiece> input)
        {
            var joined = new List<Chain>();
            if (input == null || input.Count == 0)
                return joined;

            // A stable order of its own, so a hash-order input joins the same on a repeat.
            var pieces = new List<OldPiece>(input);
            // Ordinal key order fixes the piece indexes, which the candidate sort uses to break
            // ties.
            pieces.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));

            var n = pieces.Count;
            var ends = new Vector2[n, 2];
            var outward = new Vector2[n, 2];     // unit direction at each end, along the piece
            for (var p = 0; p < n; ++p)
            {
                ends[p, 0] = pieces[p].A;
                ends[p, 1] = pieces[p].B;
                var d = pieces[p].B - pieces[p].A;
                // A zero-length piece takes +x as its direction, so its ends still have outward
                // vectors.
                var unit = d.sqrMagnitude > 1e-8f ? d.normalized : Vector2.right;
                outward[p, 0] = -unit;           // outward from the wall: A's
                outward[p, 1] = unit;            // and B's
            }

            // Every pair of ends that belong together, best fit first.
            var candidates = new List<PieceLink>();
            for (var p = 0; p < n; ++p)
            for (var q = p + 1; q < n; ++q)
            {
                // Same rock, and close enough to have been one build.
                if (!string.Equals(pieces[p].Rocks, pieces[q].Rocks, StringComparison.Ordinal)
                    || (pieces[p].A + pieces[p].B - (pieces[q].A + pieces[q].B)).sqrMagnitude > 27.04f)
                    continue;
                // All four end pairings of the two pieces are tried.
                for (var e = 0; e < 2; ++e)
                for (var f = 0; f < 2; ++f)
                    Consider(candidates, p, e, q, f, ends[p, e], ends[q, f], outward[p, e], outward[q, f]);
            }

            // An end-to-end joint comes before a corner turn when both fit the
            // same neighbour, and then the best fit wins; the piece keys
            // settle the rest so a shuffled input gives the same joints.
            candidates.Sort((x, y) =>
            {
                // Sorted by score, lowest first, then by piece and end indexes.
                var k = x.Score.CompareTo(y.Score);
                if (k != 0) return k;
                k = x.PieceA.CompareTo(y.PieceA);      if (k != 0) return k;
                k = x.EndA.CompareTo(y.EndA);          if (k != 0) return k;
                k = x.PieceB.CompareTo(y.PieceB);      if (k != 0) return k;
                return x.EndB.CompareTo(y.EndB);
            });

            // For each piece end, these hold the linked piece or -1, the linked end, the joint
            // point and whether the joint is a corner.
            var link = new int[n, 2];
            var endLink = new int[n, 2];
            var point = new Vector2[n, 2];
            var corner = new bool[n, 2];
            for (var p = 0; p < n; ++p)
            {
                link[p, 0] = link[p, 1] = -1;
            }
            foreach (var c in candidates)
            {
                // Links are taken greedily: a candidate is used only if both its ends are still
                // free, and it is written on both sides so a walk can cross it either way.
                if (link[c.PieceA, c.EndA] >= 0 || link[c.PieceB, c.EndB] >= 0)
                    continue;                                    // an end keeps its first partner

                link[c.PieceA, c.EndA] = c.PieceB; endLink[c.PieceA, c.EndA] = c.EndB; point[c.PieceA, c.EndA] = c.Joint; corner[c.PieceA, c.EndA] = c.Corner;
                link[c.PieceB, c.EndB] = c.PieceA; endLink[c.PieceB, c.EndB] = c.EndA; point[c.PieceB, c.EndB] = c.Joint; corner[c.PieceB, c.EndB] = c.Corner;
            }

            var seen = new bool[n];
            // Starts at the free end, leaves each piece by its other end and crosses each joint
            // into the next piece, entering at the linked end. For pieces (0,0)-(1.92,0) and
            // (1.92,0)-(3.84,0) joined end to end, a walk from (0,0) gives points (0,0), (1.92,0)
            // and (3.84,0) with no corners.
            Chain Walk(int start, int free)
            {
                var points = new List<Vector2> { ends[start, free] };
                var corners = new List<bool> { false };
                var members = new List<string>();
                var piece = start;
                // entry is the end by which the walk leaves the current piece.
                var entry = 1 - free;
                while (true)
                {
                    seen[piece] = true;
                    members.Add(pieces[piece].Key);
                    var next = link[piece, entry];
                    if (next < 0)
                    {
                        points.Add(ends[piece, entry]);
                        // The two free ends are never corners.
                        corners.Add(false);
                        break;
                    }
                    points.Add(point[piece, entry]);
                    corners.Add(corner[piece, entry]);
                    var nextEnd = endLink[piece, entry];
                    piece = next;
                    entry = 1 - nextEnd;
                }
                // Named after its first member in key order, so the chain keeps its key while that piece stays.
                members.Sort(StringComparer.Ordinal);
                return new Chain
                {
                    Record = new Record { Key = "old:" + members[0], Points = points.ToArray(), Corners = corners.ToArray(), Height = 0.8f, Rocks = pieces[start].Rocks },
                    Members = members.ToArray(),
                };
            }

            // Open chains first, walked from a free end.
            for (var p = 0; p < n; ++p)
            {
                if (seen[p])
                    continue;
                // A piece with both ends free is a chain of its own with two points. A piece
                // linked at both ends is skipped here and picked up by the walk from its chain's
                // end.
                var free = link[p, 0] < 0 ? 0 : link[p, 1] < 0 ? 1 : -1;
                if (free >= 0)
                    joined.Add(Walk(p, free));
            }
            // What's left are closed rings.
            for (var p = 0; p < n; ++p)
            {
                if (seen[p])
                    continue;
                // A ring starts and ends on the joint at end 0 of the first unseen piece, so its
                // first and last points are equal; four pieces in a square give five points.
                var joints = new List<Vector2> { point[p, 0] };
                var corners = new List<bool> { corner[p, 0] };
                var names = new List<string>();
                int piece = p, entry = 1;
                while (!seen[piece])
                {
                    seen[piece] = true;
                    names.Add(pieces[piece].Key);
                    var next = link[piece, entry];
                    if (next == p)
                    {
                        joints.Add(point[p, 0]);
                        corners.Add(corner[p, 0]);
                        break;
                    }
                    joints.Add(point[piece, entry]);
                    corners.Add(corner[piece, entry]);
                    var nextEnd = endLink[piece, entry];
                    piece = next;
                    entry = 1 - nextEnd;
                }
                names.Sort(StringComparer.Ordinal);
                joined.Add(new Chain
                {
                    Record = new Record { Key = "old:" + names[0], Points = joints.ToArray(), Corners = corners.ToArray(), Height = 0.8f, Rocks = pieces[p].Rocks },
                    Members = names.ToArray(),
                });
            }
            return joined;
        }

        private static void Consider(List<PieceLink> candidates, int pieceA, int endA, int pieceB, int endB, Vector2 pointA, Vector2 pointB, Vector2 directionA, Vector2 directionB)
        {
            // End to end: the ends face each other, close together and on one line.
            var alongDot = Vector2.Dot(directionA, directionB);
            // Outward directions at least 120 degrees apart count as facing each other.
            if (alongDot <= -0.5f)
            {
                var offset = pointB - pointA;
                var miss = offset.magnitude;
                // The end points must be at most 0.08 apart, and at most 0.06 off the shared line,
                // measured across the mean direction.
                if (miss <= 0.08f)
                {
                    var unit = (directionA - directionB).normalized;
                    if (Mathf.Abs(offset.x * unit.y - offset.y * unit.x) <= 0.06f)
                    {
                        // The joint sits midway between the two ends, and the return keeps a pair
                        // that joins end to end from also being scored as a corner.
                        candidates.Add(new PieceLink(pieceA, endA, pieceB, endB, (pointA + pointB) * 0.5f, corner: false, score: miss));
                        return;
                    }
                }
            }

            // Corner: the two pieces run across each other and their lines meet near both ends.
            if (Mathf.Abs(alongDot) > 0.5f)
                return;
            var cross = directionA.x * directionB.y - directionA.y * directionB.x;
            if (Mathf.Abs(cross) < 1e-4f)
                return;                                  // parallel: no corner

            // sideA and sideB solve pointA + directionA·sideA = pointB + directionB·sideB, giving
            // the distance from each end out to where the two lines cross; a negative value means
            // the crossing lies back inside that piece.
            var between = pointB - pointA;
            var sideA = (between.x * directionB.y - between.y * directionB.x) / cross;
            var sideB = (between.x * directionA.y - between.y * directionA.x) / cross;
            var lateral = sideA + sideB;
            // Each end must be within 0.28 of the crossing, and together the ends may overrun it
            // by up to 0.1 or fall short by up to 0.06. For example, an end at (0,0) facing +x and
            // one at (-0.03,0.03) facing +y give sideA = sideB = -0.03 and lateral -0.06, a corner
            // at (-0.03,0) that scores 0.16.
            if (Mathf.Abs(sideA) > 0.28f || Mathf.Abs(sideB) > 0.28f
                || lateral < -0.1f || lateral > 0.06f)
                return;

            candidates.Add(new PieceLink(pieceA, endA, pieceB, endB, pointA + directionA * sideA, corner: true,
                score: 0.1f + Mathf.Abs(lateral)));      // a corner ranks behind every end-to-end joint
        }

        private void SyncOldPieces()
        {
            oldPiecesDirty = false;
            // All old pieces are rejoined from scratch each time. The previous chain members are
            // copied before the maps are rebuilt, so a vanished chain can find which chains took
            // its pieces.
            var chains = JoinOldPieces(new List<OldPiece>(oldPieces.Values));
            var previousMembers = new Dictionary<string, string[]>(chainMembers, StringComparer.Ordinal);
            var current = new HashSet<string>(StringComparer.Ordinal);
            pieceChain.Clear();
            chainMembers.Clear();
            foreach (var chain in chains)
            {
                var key = chain.Record.Key;
                current.Add(key);
                chainMembers[key] = chain.Members;
                foreach (var member in chain.Members)
                    pieceChain[member] = key;
            }
            // A chain that is gone stays drawn until the chains that took its pieces are drawn.
            foreach (var key in activeChains)
            {
                if (current.Contains(key))
                    continue;
                // Successors are the current chains holding any of the vanished chain's old
                // pieces; with none, every piece is gone and the wall is removed at once.
                var replacements = new HashSet<string>(StringComparer.Ordinal);
                if (previousMembers.TryGetValue(key, out var members))
                    foreach (var member in members)
                        if (pieceChain.TryGetValue(member, out var successor))
                            replacements.Add(successor);
                if (replacements.Count > 0)
                    Retire(key, replacements);
                else
                    Remove(key);
            }
            // activeChains is rebuilt only after the loop above, which reads the keys from the
            // last sync.
            activeChains.Clear();
            foreach (var chain in chains)
            {
                activeChains.Add(chain.Record.Key);
                // Set skips a chain whose record is unchanged, so only new or altered chains
                // become dirty.
                Set(chain.Record, oldWallHolder);
            }
            // A replacement that needs no new drawing is already in place.
            for (var i = retiring.Count - 1; i >= 0; --i)
            {
                // Runs after the Set calls, since those decide which replacements are dirty and
                // still to be drawn.
                retiring[i].replacements.RemoveWhere(replacement => !dirty.Contains(replacement));
                if (retiring[i].replacements.Count == 0)
                {
                    Undraw(retiring[i].wall);
                    retiring.RemoveAt(i);
                }
            }
        }

        private void Retire(string key, HashSet<string> replacements)
        {
            // Works like Remove, but a drawn wall stays on screen in retiring instead of being
            // undrawn; a wall that was never drawn is undrawn at once to free its buffer slots.
            if (!walls.Remove(key, out var wall))
                return;
            foreach (var partner in wall.Partners)
                if (walls.ContainsKey(partner))
                    dirty.Add(partner);
            dirty.Remove(key);
            if (wall.Drawn == null)
            {
                Undraw(wall);
                return;
            }
            retiring.Add((wall, replacements));
        }

        private void FlushRetiring(string drawnKey = null)
        {
            for (var i = retiring.Count - 1; i >= 0; --i)
            {
                // With a key, that key is struck from each waiting set, and a wall goes when its
                // set empties on this call; with no key, every retiring wall goes.
                if (drawnKey == null || (retiring[i].replacements.Remove(drawnKey) && retiring[i].replacements.Count == 0))
                {
                    Undraw(retiring[i].wall);
                    retiring.RemoveAt(i);
                }
            }
        }
    }
}
