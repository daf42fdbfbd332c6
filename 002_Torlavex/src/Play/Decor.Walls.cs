/*
 * The walls standing in other hexes near a piece, and whether two walls collide. WallsNear looks
 * up the hexes in the squares around the asked ones, reads each hex's record (a planned record
 * replacing the stored one) and keeps the walls whose near hexes include an asked one. WallsMeet
 * lets two walls overlap only where their legs join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.World;

namespace Torlavex.Play
{
    public static partial class Decor
    {
        /// <summary>
        /// The walls of hexes other than own that lie near any of the given hexes, each with its
        /// hex index, the record it came from and its band, in ordinal hex order. The own hex's
        /// walls are left out: its record is checked with its other items.
        /// </summary>
        private static List<(string index, JToken record, Body other)> WallsNear(
            JToken world, SiteData site, IEnumerable<string> near, string own,
            IReadOnlyDictionary<string, JObject> planned)
        {
            var found = new List<(string, JToken, Body)>();
            var table = DecorWall.Outlines(site);
            var squares = WallSquares(table);
            var asked = new HashSet<string>(near, StringComparer.Ordinal);
            var candidates = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var index in asked)
            {
                if (!table.TryGetValue(index, out var hex)) continue;
                long sx = FloorDiv(hex.X, squares.Reach), sz = FloorDiv(hex.Z, squares.Reach);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dz = -1; dz <= 1; dz++)
                        if (squares.Squares.TryGetValue((sx + dx, sz + dz), out var list))
                            foreach (var other in list)
                                if (other != own) candidates.Add(other);
            }
            foreach (var index in candidates)
            {
                RecordWall[] walls;
                JToken record;
                if (planned != null && planned.TryGetValue(index, out var plannedRecord))
                {
                    record = plannedRecord;
                    walls = WallsOf(table, index, record);
                }
                else
                {
                    var entry = Net.WorldCells.EntryOf(world, index);
                    record = Net.WorldCells.Hex(world, index);
                    if (entry == null) walls = WallsOf(table, index, record);
                    else
                    {
                        // The walls are cached per stored record and rebuilt when asked for
                        // another site.
                        var cached = wallsByRecord.GetValue(entry, e => new RecordWalls());
                        if (cached.Walls == null || !ReferenceEquals(cached.Site, site))
                        {
                            cached.Walls = WallsOf(table, index, record);
                            cached.Site = site;
                        }
                        walls = cached.Walls;
                    }
                }
                if (record == null) continue;
                foreach (var wall in walls)
                    if (wall.Near.Overlaps(asked)) found.Add((index, record, wall.Band));
            }
            return found;
        }

        /// <summary>
        /// Whether two wall bodies collide: some piece of one meets some piece of the other in
        /// height and in plan, and no leg of the one piece joins a leg of the other.
        /// </summary>
        private static bool WallsMeet(Body a, Body b)
        {
            for (int p = 0; p < a.Solid.Length; p++)
                for (int q = 0; q < b.Solid.Length; q++)
                {
                    Prism first = a.Solid[p], second = b.Solid[q];
                    if (first.Low >= second.High || second.Low >= first.High || Apart(first.Poly, second.Poly))
                        continue;
                    if (!Joined(a.Wall, a.Wall.Pieces[p], b.Wall, b.Wall.Pieces[q])) return true;
                }
            return false;
        }

        /// <summary>Whether any leg of the one piece joins any leg of the other.</summary>
        private static bool Joined(DecorWall.Line a, int[] legsA, DecorWall.Line b, int[] legsB)
        {
            foreach (var s in legsA.Distinct())
                foreach (var t in legsB.Distinct())
                    if (DecorWall.Join(a, s, b, t) != null) return true;
            return false;
        }
    }
}
