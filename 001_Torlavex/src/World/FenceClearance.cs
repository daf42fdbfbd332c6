/*
 * Keeps fence wire clear of tree trunks, each modelled as a disc on the map. Site and player wire
 * segments are indexed into 8-metre cells, so WiresNear reads one cell instead of every wire; the
 * index is rebuilt whenever either list changes. Trunk discs come from mapped canopies or from
 * surrounding trees. Surrounding trees are filtered on a worker, then widened on the calling side
 * to the baked model's stem, spread over frames. Near narrows trunks to those beside a run, Pieces
 * cuts each straight span into open lengths around them, and InTrunk keeps posts off them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Torlavex.Vegetation;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    /// <summary>Holds back fence runs from trees standing (or grown) on a fence line.</summary>
    public static class FenceClearance
    {
        /// <summary>
        /// Id is what Pieces reports through cutBy. Center is a map point with Y standing for Z.
        /// </summary>
        public readonly struct Trunk
        {
            public readonly string Id;
            public readonly Vector2 Center;
            public readonly float Radius;
            public Trunk(string id, Vector2 center, float radius) { Id = id; Center = center; Radius = radius; }
        }

        /// <summary>How far a fence tucks in from a trunk, as a fraction of that trunk's radius.</summary>
        public const float Tuck = 0.9f;

        /// <summary>
        /// Divided by a tree's scale against its model, this height becomes the model-space height
        /// passed to StemReach.
        /// </summary>
        private const float PastureTopStrand = 1.2f;

        /// <summary>Vegetation from this height looks like a tree rather than groundcover.</summary>
        public const float WoodyHeight = 2.5f;

        /// <summary>Adds the site's wire polylines as segments (points on the map, Y standing for Z).</summary>
        public static void AddSiteLines(IEnumerable<IReadOnlyList<Vector2>> runs)
        {
            // Appends to the site lines already held. A run with fewer than two points adds
            // nothing.
            foreach (IReadOnlyList<Vector2> points in runs)
                for (int i = 0; i + 1 < points.Count; i++) siteLines.Add((points[i], points[i + 1]));
            // Adding and setting both rebuild the whole index, so the cost grows with all wires
            // held, not only the new ones.
            IndexLines();
        }

        /// <summary>Replaces the player's wire segments.</summary>
        public static void SetPlayerLines(IEnumerable<(Vector2 A, Vector2 B)> lines)
        {
            playerLines.Clear();
            playerLines.AddRange(lines);
            IndexLines();
        }

        private static void IndexLines()
        {
            lineCells.Clear();
            // Each entry records whether it came from the site, so that WiresNear can filter on
            // siteOnly.
            foreach ((List<(Vector2 A, Vector2 B)> lines, bool site) in new[] { (siteLines, true), (playerLines, false) })
                foreach ((Vector2 a, Vector2 b) in lines)
                {
                    // The candidate cells cover the segment's bounding box padded by LineReach.
                    int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - LineReach) / LineCell);
                    int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + LineReach) / LineCell);
                    int z0 = Mathf.FloorToInt((Mathf.Min(a.y, b.y) - LineReach) / LineCell);
                    int z1 = Mathf.FloorToInt((Mathf.Max(a.y, b.y) + LineReach) / LineCell);
                    for (int x = x0; x <= x1; x++)
                        for (int z = z0; z <= z1; z++)
                        {
                            Vector2 mid = new Vector2((x + 0.5f) * LineCell, (z + 0.5f) * LineCell);
                            // Every point of a cell lies within half its diagonal, 8 × 0.7071 ≈
                            // 5.66, of the cell's centre. Keeping cells whose centre is within
                            // 5.66 + 6 ≈ 11.66 of the segment means every point within LineReach
                            // of it finds it in the point's own cell.
                            if (Distance(mid, a, b) > LineCell * 0.7072f + LineReach) continue;
                            if (!lineCells.TryGetValue((x, z), out var into)) lineCells[(x, z)] = into = new List<(Vector2, Vector2, bool)>();
                            into.Add((a, b, site));
                        }
                }
        }

        /// <summary>Wires within reach of a point, gathered into <paramref name="into"/> when given.
        /// With siteOnly, only the site's wires count.</summary>
        public static bool WiresNear(Vector2 p, float reach, List<(Vector2 A, Vector2 B)> into = null, bool siteOnly = false)
        {
            // Only the point's own cell is read, which the padding in IndexLines makes enough. A
            // cell that no wire came near returns false.
            if (!lineCells.TryGetValue((Mathf.FloorToInt(p.x / LineCell), Mathf.FloorToInt(p.y / LineCell)), out var lines)) return false;
            // Reach is capped at LineReach because the index promises no wire beyond that
            // distance.
            reach = Mathf.Min(reach, LineReach);
            bool any = false;
            foreach ((Vector2 a, Vector2 b, bool site) in lines)
            {
                if (siteOnly && !site) continue;
                if (Distance(p, a, b) > reach) continue;
                any = true;
                // Without a list, the first hit settles the answer.
                if (into == null) return true;
                into.Add((a, b));
            }
            return any;
        }

        private static readonly List<(Vector2 A, Vector2 B)> siteLines = new List<(Vector2, Vector2)>();
        private static readonly List<(Vector2 A, Vector2 B)> playerLines = new List<(Vector2, Vector2)>();

        // Which wires lie in each patch of ground, so a fencing frame asks about its few wires rather than all of them.
        private const float LineCell = 8f;
        private const float LineReach = 6f;
        private static readonly Dictionary<(int, int), List<(Vector2 A, Vector2 B, bool Site)>> lineCells = new Dictionary<(int, int), List<(Vector2, Vector2, bool)>>();

        /// <summary>
        /// Also clears the player's lines and the index.
        /// </summary>
        public static void ClearSiteLines() { siteLines.Clear(); playerLines.Clear(); lineCells.Clear(); }
        public static bool HasSiteLines => siteLines.Count > 0;

        private const float WireHeight = 0.8f;

        public const float WireFootTop = 0.1f;

        /// <summary>A tree's trunk radius, estimated from its crown diameter.</summary>
        public static float TrunkRadius(string speciesId, float crownDiameter) =>
            Mathf.Max(0.08f, crownDiameter * (speciesId != null && speciesId.StartsWith("eucalyptus", StringComparison.Ordinal) ? 0.036f : 0.019f));

        /// <summary>The trunk radius a placed specimen draws at the foot of the wire, or null when it cannot be measured.</summary>
        public static float? DrawnTrunkRadius(VegetationSpecies baked, int variant, int stage, in Matrix4x4 matrix)
        {
            if (baked == null) return null;
            // A matrix's column lengths are its scale along each axis: Y for height, and the
            // larger of X and Z for girth.
            float upScale = ((Vector3)matrix.GetColumn(1)).magnitude;
            float sideScale = Mathf.Max(((Vector3)matrix.GetColumn(0)).magnitude, ((Vector3)matrix.GetColumn(2)).magnitude);
            // A collapsed scale would make the division below blow up, so such specimens give
            // null.
            if (upScale < 0.0001f || sideScale < 0.0001f) return null;
            // Dividing WireFootTop by the up scale turns a world height into the model's own
            // height.
            float? stem = baked.StemReach(variant, stage, WireFootTop / upScale);
            if (stem == null) return null;
            return stem.Value * sideScale;
        }

        public static List<Trunk> SurroundingTrunks(SiteData site)
        {
            List<Trunk> result = null;
            // Runs the frame-sliced version to completion at once. The loop keeps calling
            // MoveNext, including while the worker is busy, and done has set result by the time it
            // ends.
            var run = SurroundingTrunksOverFrames(site, r => result = r);
            while (run.MoveNext()) { }
            return result;
        }

        /// <summary>Collects the woody surrounding trees as trunks on a worker, then widens each planted tree's trunk to its baked stem reach,
        /// yielding a frame whenever more than ten milliseconds have been spent.</summary>
        public static IEnumerator SurroundingTrunksOverFrames(SiteData site, Action<List<Trunk>> done)
        {
            // A null site still reports a list, an empty one, through done.
            if (site == null) { done(new List<Trunk>()); yield break; }
            var work = Workers.Run(() =>
            {
                var found = new List<Trunk>();
                var woodyStems = new List<(int I, SiteData.SourceTree T)>();
                var clearings = Surroundings.TreeClearings(site.siteId);
                foreach (SiteData.SourceTree tree in Surroundings.SurroundingTrees(site))
                {
                    // A known height below WoodyHeight counts as groundcover. A height of zero or
                    // less keeps the tree.
                    if (tree.heightMeters > 0f && tree.heightMeters < WoodyHeight) continue;
                    if (Surroundings.InClearing(clearings, tree.x, tree.z)) continue;
                    // The wire meets a leaning trunk away from its base. The centre moves
                    // tan(lean) × WireHeight along the lean azimuth, measured from +Z toward +X,
                    // so a 10° lean moves it about 0.14.
                    float reach = Mathf.Tan(tree.leanDegrees * Mathf.Deg2Rad) * WireHeight;
                    Vector2 top = new Vector2(tree.x, tree.z) + new Vector2(Mathf.Sin(tree.leanAzimuth), Mathf.Cos(tree.leanAzimuth)) * reach;
                    // Planted trees with a model are recorded with their index in found, so the
                    // later pass can widen that same entry.
                    if (tree.asPlanted && tree.modelSpeciesId != null) woodyStems.Add((found.Count, tree));
                    found.Add(new Trunk($"surrounding {tree.x:F1},{tree.z:F1}", top, TrunkRadius(tree.modelSpeciesId, tree.crownDiameterMeters)));
                }
                return (found, woodyStems);
            });
            while (!work.IsCompleted) yield return null;
            // A worker failure is rethrown here as its innermost exception.
            if (work.Exception != null) throw work.Exception.GetBaseException();
            var (trunks, woodyStems) = work.Result;
            var species = new Dictionary<string, VegetationSpecies>(StringComparer.Ordinal);
            var reaches = new Dictionary<(string, int, int), float?>();
            var share = Stopwatch.StartNew();
            foreach ((int index, SiteData.SourceTree tree) in woodyStems)
            {
                // The stopwatch is checked before each tree, so a frame overruns 10 ms by at most
                // one tree's work.
                if (share.ElapsedMilliseconds > 10) { yield return null; share.Restart(); }
                if (!species.TryGetValue(tree.modelSpeciesId, out var baked))
                    species[tree.modelSpeciesId] = baked = VegetationSpecies.Load(VegetationSpecies.PlantKey(tree.modelSpeciesId));
                if (baked == null || baked.StageCount <= 0) continue;
                // plantStage counts from 1. Zero or less falls back to index 4, and either is
                // clamped to the last baked stage.
                int stage = Mathf.Min(tree.plantStage > 0 ? tree.plantStage - 1 : 4, baked.StageCount - 1);
                int variant = MappedCanopies.Variant(tree.x, tree.z, baked.variants.Count);
                VegetationSpecies.Stage drawn = baked.variants[0].stages[stage];
                // Scale compares the tree's crown with the stage's drawn crown in variant 0, and
                // drawnHeight compares heights. Both divisors are floored so they are never zero.
                float scale = tree.crownDiameterMeters / Mathf.Max(0.01f, 2f * drawn.crownRadius);
                float drawnHeight = tree.heightMeters / Mathf.Max(0.01f, drawn.height);
                float lowestReachable = PastureTopStrand / Mathf.Max(0.05f, drawnHeight);
                // Stem reaches are cached per species, variant and stage, including null ones.
                if (!reaches.TryGetValue((tree.modelSpeciesId, variant, stage), out float? reach))
                    reaches[(tree.modelSpeciesId, variant, stage)] = reach = baked.StemReach(variant, stage, lowestReachable);
                // A trunk is only widened here, never narrowed below its crown-based radius.
                if (reach is float stem && stem > 0f && stem * scale > trunks[index].Radius)
                    trunks[index] = new Trunk(trunks[index].Id, trunks[index].Center, stem * scale);
            }
            done(trunks);
        }
        /// <summary>The site's mapped and context canopies as fence-clearance trunks.</summary>
        public static List<Trunk> MapTrunks(SiteData site)
        {
            var result = new List<Trunk>();
            if (site == null) return result;
            // A null canopy list is skipped.
            foreach (var rows in new[] { site.mappedCanopies, site.contextCanopies })
                if (rows != null) foreach (var r in rows) result.Add(new Trunk(r.id, new Vector2(r.x, r.z), TrunkRadius(r.speciesId, r.crownDiameterMeters)));
            return result;
        }

        /// <summary>The trunks a run of wire passes: only what the wire could touch, not every tree in the field.</summary>
        public static List<Trunk> Near(IEnumerable<IReadOnlyList<Vector2>> lines, IReadOnlyList<Trunk> trunks, float reach)
        {
            var near = new List<Trunk>();
            if (trunks == null) return near;
            var segments = new List<(Vector2 A, Vector2 B)>();
            foreach (IReadOnlyList<Vector2> line in lines)
                for (int i = 0; i + 1 < line.Count; i++) segments.Add((line[i], line[i + 1]));
            foreach (Trunk trunk in trunks)
                foreach ((Vector2 a, Vector2 b) in segments)
                    if (Distance(trunk.Center, a, b) < trunk.Radius + reach) { near.Add(trunk); break; }
            return near;
        }

        /// <summary>Cuts a straight fencing span around trunks: the result is the open lengths (as fractions of the span), skipping any shorter than two centimetres.
        /// Each trunk the span passes through cuts a chord of a circle slightly inside its own radius.</summary>
        public static void Pieces(Vector2 a, Vector2 b, IReadOnlyList<Trunk> trunks, List<(float From, float To)> pieces, ISet<string> cutBy = null)
        {
            pieces.Clear();
            float length = Vector2.Distance(a, b);
            // A span shorter than 0.1 mm leaves pieces empty.
            if (length < 0.0001f) return;
            Vector2 direction = (b - a) / length;
            var gaps = new List<(float From, float To)>();
            if (trunks != null) foreach (Trunk trunk in trunks)
            {
                // The centre's distance along and off the span.
                Vector2 v = trunk.Center - a;
                float along = Vector2.Dot(v, direction);
                // Trunks that end before the start or begin past the end are skipped.
                if (along < -trunk.Radius || along > length + trunk.Radius) continue;
                // The 2D cross product of the unit direction with v is the centre's perpendicular
                // distance from the line.
                float off = Mathf.Abs(direction.x * v.y - direction.y * v.x);
                if (off >= trunk.Radius) continue;
                // The cut circle is Tuck of the radius, but never closer than 2 cm outside the
                // line. With radius 0.5 and off 0.1, the circle is 0.45 and the half chord is
                // √(0.2025 − 0.01) ≈ 0.439. With off 0.48, the floor gives 0.50 and a half chord
                // of about 0.14.
                float radius = Mathf.Max(trunk.Radius * Tuck, off + 0.02f);
                float half = Mathf.Sqrt(radius * radius - off * off);
                // Gaps are clipped to the span. A trunk at along 4 on a span of length 10 cuts
                // 3.56 to 4.44, leaving pieces 0 to 0.356 and 0.444 to 1.
                float lo = Mathf.Max(0f, along - half), hi = Mathf.Min(length, along + half);
                if (hi <= lo) continue;
                gaps.Add((lo, hi));
                cutBy?.Add(trunk.Id);
            }
            // Sorting by start lets overlapping gaps merge, because at only ever moves forward to
            // the furthest end seen.
            gaps.Sort((x, y) => x.From.CompareTo(y.From));
            float at = 0f;
            foreach ((float lo, float hi) in gaps)
            {
                if (lo - at >= 0.02f) pieces.Add((at / length, lo / length));
                at = Mathf.Max(at, hi);
            }
            // The stretch after the last gap also needs at least 2 cm to count.
            if (length - at >= 0.02f) pieces.Add((at / length, 1f));
        }

        public static bool InTrunk(Vector2 p, float postRadius, IReadOnlyList<Trunk> trunks)
        {
            if (trunks == null) return false;
            foreach (Trunk trunk in trunks)
            {
                // A post must keep its own radius plus 3 cm from the trunk's edge. Comparing
                // squared lengths avoids a square root.
                float gap = trunk.Radius + postRadius + 0.03f;
                if ((p - trunk.Center).sqrMagnitude < gap * gap) return true;
            }
            return false;
        }

        /// <summary>Distance from a point to a segment.</summary>
        private static float Distance(Vector2 p, Vector2 a, Vector2 b) => Vector2.Distance(p, Closest(p, a, b));

        /// <summary>The nearest point of a segment to p.</summary>
        private static Vector2 Closest(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lengthSquared = ab.sqrMagnitude;
            // t is the projection onto the segment, clamped to its ends. A segment shorter than
            // 1e-4 counts as the point a.
            float t = lengthSquared > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / lengthSquared) : 0f;
            return a + ab * t;
        }

    }
}
