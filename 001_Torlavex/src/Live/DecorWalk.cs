/*
 * Turns one decor entry into walk parts. A walk-in shell contributes a blocker for each wall ring,
 * and it may add a deck floor and a roof. Any other entry's outline, given in centimetres, becomes
 * one hull: a tall hull blocks, a low paved hull becomes a stone floor, and a low unpaved hull
 * yields nothing. Local points reach the world through centre, right and ahead. Heights are
 * offsets from baseY, which is sampled once, but floor ground functions call it again on each
 * query.
 */
using System;
using System.Collections.Generic;
using static Torlavex.CameraControl.EyeLevel;
using static Torlavex.Play.Decor;
using Torlavex.World;
using Torlavex.World.Buildings;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>
    /// What a hand-authored decor section contributes to the routed walk: its blockers for the
    /// eye-level camera, its raised floor and its roof.
    /// </summary>
    public static class DecorWalk
    {
        /// <summary>
        /// What one authored decor section yields to the walk.
        /// </summary>
        public sealed class Parts
        {
            /// <summary>Its roof slab — null where its walking shape has none.</summary>
            public Roof Roof;
            /// <summary>A raised walking platform's outline (null otherwise).</summary>
            public Vector2[] Floor;
            /// <summary>The raised deck's surface height, when <see cref="Floor"/> is set.</summary>
            public float FloorTop;
            /// <summary>The raised deck's surface, when <see cref="Floor"/> is set.</summary>
            public WalkMaterial FloorMaterial;
            /// <summary>Their blockers for the eye-level camera.</summary>
            public readonly List<Obstacle> Obstacles = new List<Obstacle>();
        }

        /// <summary>
        /// Section ids that yield no walking shape here.
        /// </summary>
        public static readonly HashSet<string> Unshaped = new HashSet<string>(StringComparer.Ordinal)
            { "footbridge", "rest-platform" };

        /// <summary>
        /// Returns null for outlines under three points, for flowers and for Unshaped ids; any
        /// other entry always gets a Parts, which may be empty.
        /// </summary>
        public static Parts Of(Entry entry, Vector2 centre, Vector2 right, Vector2 ahead, Func<float> baseY, Func<float, float, float> groundY, bool furniture)
        {
            if (entry?.OutlineCm is not { Length: >= 3, } || entry.IsFlower || Unshaped.Contains(entry.Id ?? ""))
            {
                return null;
            }
            var parts = new Parts();
            var baseZ = baseY();

            // The lowest and highest ground under a ring's corners.
            (float, float) RingReach(Vector2[] ring)
            {
                var lo = float.MaxValue;
                var hi = float.MinValue;
                foreach (var v in ring)
                {
                    var y = groundY(v.x, v.y);
                    lo = Mathf.Min(lo, y);
                    hi = Mathf.Max(hi, y);
                }
                return (lo, hi);
            }

            // A walked shell: its several blockers, its deck and its roof, carried whole.
            var walkIn = PropDesigns.WalkInShape(entry);
            if (walkIn != null)
            {
                // Shell points put x along ahead and y along right, so p=(2,1) lands at centre +
                // right + 2·ahead; hull outlines below use the opposite axes.
                Vector2 To(Vector2 p) => centre + right * p.y + ahead * p.x;
                foreach (var ring in walkIn.Walls)
                {
                    var wall = Array.ConvertAll(ring, To);
                    var (lo, hi) = RingReach(wall);
                    // A wall spans from 2 below its lowest ground to 2.2 above the higher of its
                    // highest ground and the base; ground 10 to 11 with base 10.5 gives 8 to 13.2.
                    parts.Obstacles.Add(new Obstacle(wall, lo - 2f, Mathf.Max(hi, baseZ) + 2.2f, float.PositiveInfinity, null, furniture, false));
                }
                if (walkIn.Floor.Length >= 3)
                {
                    // A deck: the camera and the character stand on its surface.
                    var floor = Array.ConvertAll(walkIn.Floor, To);
                    var rise = walkIn.FloorHeight;
                    var floorLo = RingReach(floor).Item1 - 2f;
                    // The ground function gives the deck top inside the floor, up to TopEdge
                    // outside its edges, and negative infinity elsewhere. It reads baseY() live,
                    // while FloorTop uses the sampled baseZ.
                    parts.Obstacles.Add(new Obstacle(floor, floorLo, baseZ + rise + 2.2f, float.PositiveInfinity,
                        v => Within(floor, v, TopEdge) ? baseY() + rise : float.NegativeInfinity, false, true));
                    parts.Floor = floor;
                    parts.FloorTop = baseZ + rise;
                    parts.FloorMaterial = walkIn.FloorMaterial;
                }
                if (walkIn.Roof.Length >= 3)
                {
                    parts.Roof = new Roof(Array.ConvertAll(walkIn.Roof, To), baseZ + walkIn.RoofEave, baseZ + walkIn.RoofApex);
                }
                return parts;
            }
            // Outline corners are centimetres with c[0] along right and c[1] along ahead; (150,
            // -50) becomes 1.5 right and 0.5 behind centre.
            var hull = Array.ConvertAll(entry.OutlineCm, c => centre + right * (c[0] / 100f) + ahead * (c[1] / 100f));
            var orderLo = RingReach(hull).Item1;
            // A missing height counts as zero, so the piece takes the low branch below.
            var height = (entry.HeightCm ?? 0f) / 100f;
            // A low piece: only a paved one is walked on.
            if (height <= 0.3f)
            {
                if (entry.PavedCm is null)
                {
                    // A bed the character walks over — nothing to block.
                    return parts;
                }
                // The paved hull gets the same deck treatment as a shell floor: a blocker plus a
                // ground function that lifts points inside it by height.
                parts.Obstacles.Add(new Obstacle(hull, orderLo - 2f, baseZ + height + 2.2f, float.PositiveInfinity,
                    v => Within(hull, v, TopEdge) ? baseY() + height : float.NegativeInfinity, false, true));
                parts.Floor = hull;
                parts.FloorTop = baseZ + height;
                parts.FloorMaterial = WalkMaterial.Stone;
                return parts;
            }
            // A tall piece blocks from 2 below its lowest corner ground to 2.2 above base plus
            // height, ignoring how high the ground rises under it.
            parts.Obstacles.Add(new Obstacle(hull, orderLo - 2f, baseZ + height + 2.2f, float.PositiveInfinity, null, furniture, false));
            return parts;
        }

        /// <summary>Tolerance for reading a floor's ground function at its own edge.</summary>
        private const float TopEdge = 0.01f;

        /// <summary>Point in convex polygon (tolerance reach into the interior), robust to the authored ring's winding.</summary>
        public static bool Within(Vector2[] ring, Vector2 p, float reach)
        {
            // The corner average acts as the interior reference for orienting every edge normal
            // outward, which makes the result independent of winding.
            var c = Vector2.zero;
            foreach (var v in ring)
            {
                c += v;
            }

            c /= ring.Length;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                var e = ring[i] - ring[j];
                // Repeated consecutive corners give a zero edge with no normal, so they are
                // skipped.
                if (e.sqrMagnitude < 1e-12f)
                {
                    continue;
                }

                var n = new Vector2(e.y, -e.x).normalized;
                if (Vector2.Dot(n, c - ring[j]) > 0f)
                {
                    n = -n;
                }

                // A point further than reach past any edge's outward side is outside; a positive
                // reach therefore also accepts points just beyond the edge.
                if (Vector2.Dot(n, p - ring[j]) > reach)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
