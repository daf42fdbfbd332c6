/*
 * Builds each site structure into one shared BuildingMesh by placing boxes, beams and quads in a
 * plan's local frame through kit.P. Each group of parts first picks its material with m.Use and
 * sets m.TopY. CarportPlan and CarportSlab give the turned plan and the slab rectangle that both
 * the carport builder and CarportSlabOutline use, so the outline handed to map code matches the
 * slab mesh. ContainerPair lays out two container footprints, calls Container for each with its
 * own seeded Random, then adds a shared roof and a pad. AlvelioDetails paints a panel, lettering
 * from LetterStrokes, a circled cross and a louvre onto whichever long side of the plan faces
 * toward world -X.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        /// <summary>
        ///     The carport's ground slab footprint inside a plan: the span between the end columns
        ///     widened by a small margin, from just outside the front posts to the far edge of the plan.
        /// </summary>
        public static (float x0, float x1, float z0, float z1) CarportSlab(Footprint plan)
        {
            // The slab runs 0.08 past the end columns at x0 and x1 used in Carport. Its front edge
            // sits 0.08 ahead of Carport's z0 at -Width/2 + 0.12, so it shows around the front
            // posts, and its back edge runs to the plan edge, 0.12 behind the back posts.
            float x0 = -plan.Length / 2f + CarportOverhang - 0.08f;
            var x1 = plan.Length / 2f - CarportOverhang + 0.08f;
            float z0 = -plan.Width / 2f + 0.12f - 0.08f;
            float z1 = plan.Width / 2f;
            return (x0, x1, z0, z1);
        }

        /// <summary>
        ///     The carport's plan, turned so that its across axis faces world forward.
        /// </summary>
        public static Footprint CarportPlan(SiteData.Structure structure)
        {
            // Turning the across axis toward a point 100 units along world +Z makes local z run
            // front to back along world forward. Carport applies the same turn to kit.Plan, so
            // this rectangle lines up with the slab mesh.
            var plan = Footprint.From(structure.footprint);
            plan.FaceAcrossToward(plan.Center + Vector3.forward * 100f);
            return plan;
        }

        /// <summary>The carport's slab outline: world XZ corners through the site's Unity-to-map flip.</summary>
        public static List<Vector2> CarportSlabOutline(SiteData.Structure structure)
        {
            var plan = CarportPlan(structure);
            (float x0, float x1, float z0, float z1) = CarportSlab(plan);
            var corners = new List<Vector2>();
            // The corners go around the rectangle in order, so the outline is a closed loop that
            // does not cross itself.
            foreach ((float x, float z) in new[] { (x0, z0), (x0, z1), (x1, z1), (x1, z0) })
            {
                var corner = plan.P(x, 0, z);
                // Only x and z are kept, and z is negated as the map frame requires.
                corners.Add(new Vector2(corner.x, -corner.z));
            }

            return corners;
        }

        /// <summary>
        ///     Open-air shade over a concrete slab: a corrugated sheet sloping from low at the front
        ///     to high at the back, carried on posts and beams, with slatted screens and rails.
        /// </summary>
        private static void Carport(BuildingKit kit, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            var plan = kit.Plan;
            plan.FaceAcrossToward(plan.Center + Vector3.forward * 100f);
            float length = plan.Length;
            float width = plan.Width;
            // The columns sit CarportOverhang in from each end, and the roof sheet later spans the
            // full length, so it overhangs the columns by that amount at both ends. The posts at
            // z0 and z1 are 0.12 in from the plan edges.
            float x0 = -length / 2f + CarportOverhang;
            float x1 = length / 2f - CarportOverhang;
            float z0 = -width / 2f + 0.12f;
            float z1 = width / 2f - 0.12f;
            Color colWall = kit.Look.Wall ?? new Color(0.36f, 0.26f, 0.19f);
            Color colRoof = kit.Look.Roof ?? new Color(0.45f, 0.29f, 0.22f);
            m.Weathering = kit.Look.Weathering ?? CarportOverhang;
            // The roof falls 0.38 from high at z1 to low at z0, and Solid interpolates between the
            // two.
            var slabTop = baseY + CarportSlabHeight;
            float high = baseY + h;
            float low = baseY + h - 0.38f;
            m.Use(Palette.Concrete, Surface.Concrete, 0.50f);
            m.TopY = slabTop;
            // The slab's bottom is 0.2 under the lowest ground found over the half extents, so it
            // reaches into the terrain on a slope. For example, slabTop 10.06 and low0 9.80 give a
            // box from 9.60 to 10.06, with centre 9.83 and half height 0.23.
            float low0 = kit.LowestGround(length / 2f, width / 2f);
            (float sx0, float sx1, float sz0, float sz1) = CarportSlab(plan);
            m.Box(kit.P((sx0 + sx1) / 2f, (low0 - 0.2f + slabTop) / 2f, (sz0 + sz1) / 2f),
                plan.Along * ((sx1 - sx0) / 2f), Vector3.up * ((slabTop - low0 + 0.2f) / 2f), plan.Across * ((sz1 - sz0) / 2f));
            // xb is a local x position, not an offset from x0: with x0 = -3 and x1 = 3 it is 1.32.
            // The posts and split beams below leave a 1-unit gap centred on it.
            float xb = (x1 - x0) * 0.22f;
            Color concrete = kit.Look.Trim ?? new Color(0.66f, 0.58f, 0.48f);
            Color spacerColor = new Color(0.52f, 0.47f, 0.41f);
            float bz = (z0 + z1) / 2f;
            float secondRowX = (x0 + x1) / 2f;
            var slatBottom = slabTop + 0.05f;
            // Solid(z0) is low, so backTop lies 0.24 under the roof line at the front posts.
            float backTop = Solid(z0) - 0.24f;
            // This value is written back before the framing, so the framing starts from the seed
            // held here whatever the slat runs did to it.
            var roofSeed = m.Seed;
            int slat = 0;

            // Spreads evenly spaced positions over rx0..rx1, about 0.075 apart: a span of 0.31
            // gives floor(4.13) + 1 = 5 positions, 0.0775 apart. A reversed span gives a count of
            // 0 or less and places nothing, and a count of 1 uses the midpoint, which avoids
            // dividing by count - 1.
            void SlatRun(float rx0, float rx1, System.Action<float> place)
            {
                int count = Mathf.FloorToInt((rx1 - rx0) / 0.075f) + 1;
                if (count < 1)
                {
                    return;
                }

                for (int i = 0; i < count; i++)
                {
                    place(count == 1 ? (rx0 + rx1) / 2f : Mathf.Lerp(rx0, rx1, (float)i / (count - 1)));
                }
            }

            // Flat strips at slatBottom, each running the full depth from z0 to z1 and facing
            // down. The shared slat counter alternates their widths between 0.048 and 0.072.
            SlatRun(x0 + 0.22f, secondRowX - 0.14f, px =>
            {
                bool gapped = slat++ % 2 == 0;
                var px0 = px - (gapped ? 0.024f : 0.036f);
                var px1 = px + (gapped ? 0.024f : 0.036f);
                m.Quad(kit.P(px0, slatBottom, z0), kit.P(px1, slatBottom, z0), kit.P(px1, slatBottom, z1), kit.P(px0, slatBottom, z1),
                    Vector3.down, plan.Across);
            });
            // Between the middle row and the gap at xb, each position gets two thin beams 0.09
            // apart. If xb - 0.59 falls left of secondRowX + 0.14, this run is empty.
            SlatRun(secondRowX + 0.14f, xb - 0.5f - 0.09f, px =>
            {
                m.Beam(kit.P(px - 0.045f, slatBottom, z0), kit.P(px - 0.045f, slatBottom, z1), 0.016f, 0.012f, Vector3.down);
                m.Beam(kit.P(px + 0.045f, slatBottom, z0), kit.P(px + 0.045f, slatBottom, z1), 0.016f, 0.012f, Vector3.down);
            });
            // Past the gap at xb, each position gets a single strip 0.048 wide.
            SlatRun(xb + 0.5f + 0.09f, x1 - 0.22f, px =>
            {
                var px0 = px - 0.024f;
                var px1 = px + 0.024f;
                m.Quad(kit.P(px0, slatBottom, z0), kit.P(px1, slatBottom, z0), kit.P(px1, slatBottom, z1), kit.P(px0, slatBottom, z1),
                    Vector3.down, plan.Across);
            });
            foreach (var columnX in new[] { x0, x1 })
            {
                // Here the SlatRun positions are z values. The strips are vertical, 0.048 wide, in
                // the plane of the end column, and run from 0.3 above slatBottom up to high. Their
                // normal leans up and outward from that end, with plan.Along flipped on the
                // negative-x end.
                void Rung(float rz0, float rz1)
                {
                    SlatRun(rz0, rz1, px =>
                    {
                        var py0 = px - 0.024f;
                        var py1 = px + 0.024f;
                        var run = plan.Along;
                        var bottom = slatBottom + 0.3f;
                        m.Quad(kit.P(columnX, bottom, py0), kit.P(columnX, bottom, py1), kit.P(columnX, high, py1), kit.P(columnX, high, py0),
                            (run * (columnX > 0 ? 1f : -1f) + Vector3.up).normalized, Vector3.up);
                    });
                }

                // The two runs stop 0.12 on either side of bz, leaving a 0.24 gap at mid-depth
                // where the middle pillars stand.
                Rung(z0 + 0.22f, bz - 0.12f);
                Rung(bz + 0.12f, z1 - 0.22f);
            }

            m.Seed = roofSeed;
            m.Use(concrete, Surface.Planks, 0.16f);
            // Two horizontal beams, one just above the slab and one under backTop, at z0 +
            // RoofModuleDepth. Each is split into two runs that stop 0.5 on either side of xb.
            foreach (float by in new[] { slabTop + 0.06f, backTop - RoofModuleGap })
            {
                m.Beam(kit.P(x0 + RoofModuleStandoff, by, z0 + RoofModuleDepth), kit.P(xb - 0.5f, by, z0 + RoofModuleDepth), 0.05f, 0.05f, Vector3.up);
                m.Beam(kit.P(xb + 0.5f, by, z0 + RoofModuleDepth), kit.P(x1 - RoofModuleStandoff, by, z0 + RoofModuleDepth), 0.05f, 0.05f, Vector3.up);
            }

            foreach (float capX in new[] { x0, x1 })
            {
                // capZ is an x position: it moves RoofModuleDepth in from each end column toward
                // the centre. Each end gets a low beam along z and one that follows the roof
                // slope, SkirtDepth below it.
                float capZ = capX - Mathf.Sign(capX) * RoofModuleDepth;
                m.Beam(kit.P(capZ, slabTop + 0.06f, z0 + RoofModuleStandoff), kit.P(capZ, slabTop + 0.06f, z1 - RoofModuleStandoff), 0.05f, 0.05f, Vector3.up);
                m.Beam(kit.P(capZ, Solid(z0 + RoofModuleStandoff) - SkirtDepth, z0 + RoofModuleStandoff), kit.P(capZ, Solid(z1 - RoofModuleStandoff) - SkirtDepth, z1 - RoofModuleStandoff), 0.05f, 0.06f, Vector3.up);
            }

            foreach (float cx in new[] { xb - 0.5f, xb + 0.5f })
            {
                // The posts at xb ± 0.5 run from slabTop to slabTop + 2 (half height 1). The
                // lintel at slabTop + 2 has a half length of 0.545, reaching the outer faces of
                // both posts.
                m.Box(kit.P(cx, slabTop + 1f, z0), plan.Along * 0.045f, Vector3.up, plan.Across * 0.06f);
            }

            m.Box(kit.P(xb, slabTop + 2f, z0), plan.Along * 0.545f, Vector3.up * 0.045f, plan.Across * 0.06f, BoxFace.None);

            m.Use(concrete, Surface.Planks, 0.2f);
            // The front row has three pillars (ends and middle), 0.18 square, each stopping 0.12
            // under the roof line at its z. TopY is set to each pillar's own top before its box.
            foreach (float pillarX in new[] { x0 + 0.08f, x1 - 0.08f, secondRowX })
            {
                var capB = Solid(z0) - 0.12f;
                m.TopY = capB;
                m.Box(kit.P(pillarX, (slabTop + capB) / 2f, z0 + 0.08f), plan.Along * 0.09f, Vector3.up * ((capB - slabTop) / 2f), plan.Across * 0.09f);
            }

            // The middle row has only end pillars, 0.14 square, standing at bz.
            foreach (float pillarX in new[] { x0 + 0.06f, x1 - 0.06f })
            {
                var capB = Solid(bz) - 0.12f;
                m.TopY = capB;
                m.Box(kit.P(pillarX, (slabTop + capB) / 2f, bz), plan.Along * 0.07f, Vector3.up * ((capB - slabTop) / 2f), plan.Across * 0.07f);
            }

            foreach (float pillarX in new[] { x0 + 0.08f, x1 - 0.08f })
            {
                var capB = high - 0.12f;
                m.TopY = capB;
                m.Box(kit.P(pillarX, (slabTop + capB) / 2f, z1 - 0.08f), plan.Along * 0.09f, Vector3.up * ((capB - slabTop) / 2f), plan.Across * 0.09f);
            }

            m.Use(concrete, Surface.Paint, 0.16f);
            // Both eave beams run 0.08 past the end pillars and are centred 0.2 under the roof
            // line, 0.08 below the pillar tops.
            m.Beam(kit.P(x0 - 0.08f, Solid(z0) - 0.2f, z0 + 0.08f),
                kit.P(x1 + 0.08f, Solid(z0) - 0.2f, z0 + 0.08f), 0.12f, 0.16f, Vector3.up);
            m.Beam(kit.P(x0 - 0.08f, high - 0.2f, z1 - 0.08f),
                kit.P(x1 + 0.08f, high - 0.2f, z1 - 0.08f), 0.12f, 0.16f, Vector3.up);
            // The rafter count comes from the span at about 0.9 apart: a span of 6 gives
            // round(6.67) + 1 = 8 rafters, 0.857 apart. The minimum of 2 keeps cross - 1 from
            // being zero. Each rafter follows the slope and runs 0.12 past z0 and z1, out to the
            // sheet edges.
            int cross = Mathf.Max(2, Mathf.RoundToInt((x1 - x0) / 0.9f) + 1);
            for (var i = 0; i < cross; i++)
            {
                var px = Mathf.Lerp(x0, x1, (float)i / (cross - 1));
                m.Beam(kit.P(px, Solid(z0 - 0.12f) - 0.06f, z0 - 0.12f),
                    kit.P(px, Solid(z1 + 0.12f) - 0.06f, z1 + 0.12f), 0.05f, 0.12f, Vector3.up);
            }

            m.Use(colRoof, Surface.CorrugatedRoof, CarportOverhang);
            m.TopY = high + RoofModuleStandoff;
            float sheetX0 = -length / 2f;
            float sheetX1 = length / 2f;
            var edgeZ0 = z0 - 0.12f;
            var edgeZ1 = z1 + 0.12f;
            // This is the slope direction from front edge to back edge at roof height. Crossing it
            // with plan.Along gives the sheet normal, which is flipped to point up because the
            // sign of a cross product depends on which way Along faces.
            Vector3 rising = Q(0f, edgeZ1, 0f) - Q(0f, edgeZ0, 0f);
            var fold = rising.normalized;
            Vector3 up = Vector3.Cross(plan.Along, fold);
            if (up.y < 0f)
            {
                up = -up;
            }

            // The corrugated top sits 0.03 above the roof line. The underside quad lies on the
            // line itself, wound the other way with the opposite normal, in a colour blended from
            // trim toward a darkened roof colour.
            m.Quad(Q(sheetX0, edgeZ0, 0.03f), Q(sheetX1, edgeZ0, 0.03f),
                Q(sheetX1, edgeZ1, 0.03f), Q(sheetX0, edgeZ1, 0.03f), up, fold);
            m.Use(Color.Lerp(concrete, colRoof * 0.6f, CarportOverhang), Surface.Paint, 0.25f);
            m.Quad(Q(sheetX0, edgeZ0, 0f), Q(sheetX0, edgeZ1, 0f), Q(sheetX1, edgeZ1, 0f), Q(sheetX1, edgeZ0, 0f),
                -up, plan.Along);
            m.Use(spacerColor, Surface.Planks, 0.22f);
            // A fascia board along each sheet edge: 0.18 tall below rib, 0.05 thick about sheetZ,
            // and 0.03 longer than the sheet at each end. Only its outer, inner, bottom and top
            // faces are drawn.
            foreach ((float sheetZ, Vector3 outward) in new[] { (edgeZ0, -plan.Across), (edgeZ1, plan.Across) })
            {
                float rib = Solid(sheetZ) + RoofModuleDepth, trough = rib - 0.18f, bx = length / 2f + 0.03f;
                m.TopY = rib;
                m.Quad(P2(-bx, trough, 0.025f), P2(bx, trough, 0.025f), P2(bx, rib, 0.025f), P2(-bx, rib, 0.025f), outward, Vector3.up);
                m.Quad(P2(bx, trough, -0.025f), P2(-bx, trough, -0.025f), P2(-bx, rib, -0.025f), P2(bx, rib, -0.025f), -outward, Vector3.up);
                m.Quad(P2(-bx, trough, -0.025f), P2(bx, trough, -0.025f), P2(bx, trough, 0.025f), P2(-bx, trough, 0.025f), Vector3.down, plan.Across);
                m.Quad(P2(-bx, rib, 0.025f), P2(bx, rib, 0.025f), P2(bx, rib, -0.025f), P2(-bx, rib, -0.025f), Vector3.up, plan.Across);
                continue;

                // P2 captures sheetZ and outward from the current iteration, so each board is
                // offset from its own edge.
                Vector3 P2(float px, float py, float offset) => kit.P(px, py, sheetZ) + outward * offset;
            }

            m.TopY = high + RoofModuleDepth;
            const float foldSetback = 0.025f;
            // The side strips reach 0.025 past each sheet edge so they cover the ends of the
            // fascia boards.
            float foldZ0 = edgeZ0 - foldSetback;
            float foldZ1 = edgeZ1 + foldSetback;
            const float epsilon = 0.18f;
            // At each sheet end, a strip hangs 0.18 below the roof line, 0.05 thick along that
            // end's outward direction. It is drawn as four faces that follow the slope through Q.
            foreach ((float sideX, Vector3 along) in new[] { (sheetX0, -plan.Along), (sheetX1, plan.Along) })
            {
                Vector3 wing = Vector3.Cross(along, rising.normalized);
                if (wing.y < 0f)
                {
                    wing = -wing;
                }

                m.Quad(P(foldZ0, epsilon, 0.025f), P(foldZ1, epsilon, 0.025f), P(foldZ1, 0f, 0.025f), P(foldZ0, 0f, 0.025f), along, wing);
                m.Quad(P(foldZ1, epsilon, -0.025f), P(foldZ0, epsilon, -0.025f), P(foldZ0, 0f, -0.025f), P(foldZ1, 0f, -0.025f), -along, wing);
                m.Quad(P(foldZ0, epsilon, -0.025f), P(foldZ1, epsilon, -0.025f), P(foldZ1, epsilon, 0.025f), P(foldZ0, epsilon, 0.025f), Vector3.down, plan.Along);
                m.Quad(P(foldZ0, 0f, 0.025f), P(foldZ1, 0f, 0.025f), P(foldZ1, 0f, -0.025f), P(foldZ0, 0f, -0.025f), Vector3.up, plan.Along);
                continue;

                Vector3 P(float faceZ, float drop, float offset) => Q(sideX, faceZ, -drop) + along * offset;
            }

            return;

            // Q places a point on the roof line at depth qz, raised by lift.
            Vector3 Q(float qx, float qz, float lift) => kit.P(qx, Solid(qz) + lift, qz);

            // Unclamped, so depths outside z0..z1 keep the slope. With z0 = -1.88 and z1 = 1.88,
            // the edge at 2.0 gives t ≈ 1.032, about 0.012 above high.
            float Solid(float sz) => Mathf.LerpUnclamped(low, high, (sz - z0) / (z1 - z0));
        }

        private static void PumpShack(BuildingKit kit, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            var plan = kit.Plan;
            // Unlike the carport, this plan turns its across axis toward the world origin.
            plan.FaceAcrossToward(Vector3.zero);
            // The shack never exceeds 4.2 by 2.4, whatever the footprint, and its slab uses these
            // capped sizes rather than the plan's.
            float length = Mathf.Min(plan.Length, 4.2f);
            float width = Mathf.Min(plan.Width, 2.4f);
            Color wood = kit.Look.Wall ?? new Color(0.84f, 0.84f, 0.80f);
            Color trim = kit.Look.Roof ?? new Color(0.88f, 0.88f, 0.86f);
            m.Weathering = kit.Look.Weathering ?? 0.45f;
            float low0 = kit.LowestGround(length / 2f, width / 2f);
            // top is the floor level, and the walls are inset SkirtDepth from the slab edges.
            var top = baseY + RoofModuleStandoff;
            float x0 = -length / 2f + SkirtDepth;
            var x1 = length / 2f - SkirtDepth;
            float z0 = -width / 2f + SkirtDepth;
            var z1 = width / 2f - SkirtDepth;
            var eave = baseY + h;
            var low = baseY + h - 0.25f;
            m.Use(Palette.Concrete, Surface.Concrete, 0.50f);
            m.TopY = top;
            m.Box(kit.P(0f, (low0 - 0.2f + top) / 2f, 0f), plan.Along * (length / 2f), Vector3.up * ((top - low0 + 0.2f) / 2f), plan.Across * (width / 2f));
            m.Use(wood, Surface.LapSiding, -1f);
            // The walls rise from top to low on the z0 side and to eave, 0.25 higher, on the z1
            // side.
            kit.SlopedWalls(x0, x1, z0, z1, top, low, eave);
            Color sideTrim = kit.Look.Trim ?? new Color(0.70f, 0.70f, 0.66f);
            kit.CornerTrim(x0, x1, z0, z1, top, low, sideTrim, 0.06f);
            m.Use(wood * 0.85f, Surface.Planks, RoofEaveSetback);
            // A plank panel 0.9 wide sits at local x = 0.2 × (x1 - x0), just outside the z1 wall,
            // with a small metal block 0.30 further along it.
            m.Box(kit.P((x1 - x0) * 0.2f, top + 0.42f, z1 + RoofModuleGap), plan.Along * 0.45f, Vector3.up * RoofEaveSetback, plan.Across * RoofModuleGap);
            m.Use(new Color(0.30f, 0.30f, 0.30f), Surface.Metal, RoofEaveSetback);
            m.Box(kit.P((x1 - x0) * 0.2f + 0.30f, top + 0.45f, z1 + 0.05f), plan.Along * 0.03f, Vector3.up * 0.06f, plan.Across * RoofModuleGap);
            m.Use(trim, Surface.CorrugatedRoof, CarportOverhang);
            m.TopY = eave + 0.05f;
            var overhang = 0.18f;
            // The roof corners extend 0.18 past the walls on every side. The z0 edge sits
            // RoofModuleGap under low and the z1 edge RoofModuleGap above eave, so the sheet
            // clears the wall tops.
            Vector3 a = kit.P(-length / 2f - overhang, low - RoofModuleGap, z0 - overhang);
            Vector3 b = kit.P(length / 2f + overhang, low - RoofModuleGap, z0 - overhang);
            Vector3 c = kit.P(length / 2f + overhang, eave + RoofModuleGap, z1 + overhang);
            Vector3 d = kit.P(-length / 2f - overhang, eave + RoofModuleGap, z1 + overhang);
            // The normal is flipped to point up, so the first quad is the top face. The second
            // quad repeats the corners in reverse order with the opposite normal to form the
            // underside.
            Vector3 underside = Vector3.Cross(b - a, d - a).normalized;
            if (underside.y < 0f)
            {
                underside = -underside;
            }

            m.Quad(a, b, c, d, underside, d - a);
            m.Quad(a, d, c, b, -underside, b - a);
            m.Use(new Color(0.62f, 0.63f, 0.62f), Surface.Metal, 0.30f);
            foreach (float pipeZ in new[] { -0.30f, 0.20f })
            {
                // Each pipe starts RoofModuleStandoff under the ground sampled 0.5 outside the x1
                // wall. It rises to CarportOverhang above the floor, then turns back to the wall.
                var ground = kit.Ground(kit.P(x1 + 0.5f, 0f, pipeZ));
                m.Beam(kit.P(x1 + 0.5f, ground - RoofModuleStandoff, pipeZ), kit.P(x1 + 0.5f, top + CarportOverhang, pipeZ), RoofModuleStandoff, RoofModuleStandoff, plan.Along);
                m.Beam(kit.P(x1 + 0.5f, top + CarportOverhang, pipeZ), kit.P(x1, top + CarportOverhang, pipeZ), RoofModuleStandoff, RoofModuleStandoff, Vector3.up);
            }
        }

        /// <summary>
        ///     Two containers side by side, each with its own footprint, under a shared pitched
        ///     roof on cross beams, with a concrete pad between them.
        /// </summary>
        private static void ContainerPair(BuildingKit kit, Torlavex.World.SiteData site, SiteData.Structure structure, float baseY)
        {
            Footprint pair = kit.Plan;
            // The pair needs at least 6.88 across. Two 2.44-wide containers take 4.88, and the
            // rest is the gap between them, so a width of 6.88 gives a 2.0 gap.
            float width = Mathf.Max(pair.Width, 6.88f);
            float gap = width - 4.88f;
            BuildingMesh m = kit.Mesh;
            foreach (float side in new[] { -1f, 1f })
            {
                // Offsetting by gap/2 + 1.22 (half a container width) puts each container's inner
                // face gap/2 from the centreline. With a gap of 2.0 the centres are at ±2.22.
                Vector3 center = pair.Center + pair.Across * side * (gap / 2f + 1.22f);
                var one = new Footprint
                {
                    Center = center, Along = pair.Along, Across = pair.Across,
                    Length = 6.06f, Width = 2.44f, IsRectangle = true,
                    Outline = new List<Vector3>
                    {
                        center - pair.Along * 6.06f / 2 - pair.Across * 2.44f / 2,
                        center + pair.Along * 6.06f / 2 - pair.Across * 2.44f / 2,
                        center + pair.Along * 6.06f / 2 + pair.Across * 2.44f / 2,
                        center - pair.Along * 6.06f / 2 + pair.Across * 2.44f / 2,
                    },
                };
                // Each container gets a fixed seed, 7 or 11, so the two differ from each other yet
                // rebuild the same every time. Both share this mesh, the ground sampler and the
                // look.
                Container(new BuildingKit(m, one, new Random(side > 0 ? 7 : 11), kit.Ground) { Look = kit.Look }, site, structure, baseY, 2.59f);
            }

            // eave sits above the 2.59 container height, and the crest is CarportOverhang higher
            // at the centreline.
            float eave = baseY + 2.59f + RoofModuleGap + 0.18f;
            float blank = eave + CarportOverhang;
            float run = 5.66f;
            float dip = 3.33f;
            float span = width / 2f + 0.3f;
            m.Use(new Color(0.48f, 0.40f, 0.31f), Surface.Planks, 0.5f);
            // Five cross beams, 1.415 apart over the 5.66 run, each spanning ±width/2.
            for (var i = 0; i <= 4; i++)
            {
                float x = -run / 2f + i * run / 4f;
                m.Beam(kit.P(x, eave - 0.09f, -span + 0.3f), kit.P(x, eave - 0.09f, span - 0.3f), 0.08f, 0.16f, Vector3.up);
            }

            m.Use(kit.Look.Roof ?? new Color(0.90f, 0.90f, 0.88f), Surface.Metal, 0.3f);
            m.TopY = blank + 0.05f;
            foreach (float sign in new[] { -1f, 1f })
            {
                // Each roof half is a thin box from its rim, 0.3 past the pair's side, up to the
                // crest. A half length of dip makes it 6.66 long over the 6.06 containers.
                Vector3 rim = kit.P(0f, eave, sign * span), crest = kit.P(0f, blank, 0f);
                Vector3 middle = (rim + crest) / 2, rising = crest - rim;
                Vector3 normal = Vector3.Cross(pair.Along, rising.normalized) * sign;
                if (normal.y < 0)
                {
                    normal = -normal;
                }

                m.Box(middle, pair.Along * dip, rising / 2, normal * 0.03f);
            }

            m.Use(new Color(0.55f, 0.54f, 0.50f), Surface.Concrete, 0.6f);
            var pad = baseY + 0.06f;
            // The pad fills the gap between the containers and is 8.06 long. It runs from
            // SkirtDepth under the lowest ground over that area up to 0.06 above baseY.
            float padBottom = kit.LowestGround(4.03f, gap / 2f) - SkirtDepth;
            m.Box(kit.P(0, 0, 0) + Vector3.up * ((pad + padBottom) / 2f - pair.Center.y), pair.Along * 4.03f, Vector3.up * ((pad - padBottom) / 2f), pair.Across * (gap / 2f), BoxFace.None);
        }

        private static void AlvelioDetails(BuildingKit kit, float length, float width, float bottom, float top)
        {
            BuildingMesh m = kit.Mesh;
            Footprint plan = kit.Plan;
            // side picks the long wall whose outward direction has a non-negative dot product with
            // world left, and z puts the artwork 0.01 outside that wall.
            float side = Vector3.Dot(plan.Across, Vector3.left) >= 0f ? 1f : -1f;
            Vector3 outward = plan.Across * side;
            float z = side * (width / 2f + 0.01f);
            var paint = new Color(0.94f, 0.94f, 0.92f);

            m.Use(paint, Surface.ContainerWall, 0.30f);
            m.TopY = top + RoofModuleGap;
            // A painted roof sheet 0.01 above top, inset 0.05 from every edge.
            m.Quad(kit.P(-length / 2f + 0.05f, top + 0.01f, -width / 2f + 0.05f), kit.P(length / 2f - 0.05f, top + 0.01f, -width / 2f + 0.05f), kit.P(length / 2f - 0.05f, top + 0.01f, width / 2f - 0.05f), kit.P(-length / 2f + 0.05f, top + 0.01f, width / 2f - 0.05f), Vector3.up, plan.Across);
            Vector3 along = plan.Along * -side; // reading direction, left to right on the roadside
            // Side maps a distance a along the reading direction, a height y and a lift off the
            // wall to a world point.
            Vector3 Side(float a, float y, float lift) => kit.P(0f, y, z) + along * a + outward * lift;

            const string word = "ALVELIO";
            var advance = 0f;
            // Total lettering width: 'I' advances 0.2 and every other letter 0.41. This word comes
            // to 7 × 0.41 + 0.2 = 3.07, which makes the panel 3.97 long.
            foreach (char ch in word)
            {
                advance += Advance(ch);
            }

            var extent = advance + 0.9f; // sign panel extent across the wall
            var left = -0.35f;
            var center = bottom + LaneSpacing;
            m.Use(new Color(0.24f, 0.25f, 0.28f), Surface.Paint, 0.2f);
            m.Box(Side(left, center, 0.005f), along * (extent / 2), Vector3.up * 0.33f, outward * 0.005f);
            m.Use(paint, Surface.Paint, SkirtDepth);
            // The first letter starts 0.85 in from the panel's leading edge: -0.35 - 1.985 + 0.85
            // = -1.485.
            var origin = left - (extent / 2) + 0.85f;
            var run = origin;
            foreach (char ch in word)
            {
                float[] strokes = LetterStrokes[ch];
                if (ch == 'I')
                {
                    run -= 0.1f; // tighten around the narrow letter
                }

                // Strokes are read four numbers at a time as start and end points in a unit cell,
                // scaled 0.3 wide and 0.42 tall from 0.21 under the panel centre. A trailing group
                // of fewer than four numbers is skipped.
                for (var i = 0; i + 3 < strokes.Length; i += 4)
                {
                    Vector3 one = Side(run + strokes[i] * 0.3f, center - 0.21f + strokes[i + 1] * 0.42f, RoofModuleGap);
                    Vector3 two = Side(run + strokes[i + 2] * 0.3f, center - 0.21f + strokes[i + 3] * 0.42f, RoofModuleGap);
                    Vector3 span = (two - one).normalized;
                    // Each stroke is lengthened by half its 0.075 width at both ends, so strokes
                    // overlap at their joints.
                    m.Beam(one - span * 0.075f / 2, two + span * 0.075f / 2, 0.075f, 0.012f, outward);
                }

                // Undoes the 'I' shift so the advance is measured from the unshifted position.
                if (ch == 'I')
                {
                    run += 0.1f;
                }

                run += Advance(ch);
            }

            // circled cross mark ahead of the wordmark
            var block = Side(origin - 0.5f, center, RoofModuleGap);
            // The ring is 16 chords of radius 0.27 in the plane of the reading direction and world
            // up, centred 0.5 before the first letter.
            for (var i = 0; i < 16; i++)
            {
                var a = i * Mathf.PI * 2 / 16;
                var b = (i + 1) * Mathf.PI * 2 / 16;
                Vector3 one = block + new Vector3(along.x * Mathf.Cos(a) + Vector3.up.x * Mathf.Sin(a), along.y * Mathf.Cos(a) + Vector3.up.y * Mathf.Sin(a), along.z * Mathf.Cos(a) + Vector3.up.z * Mathf.Sin(a)) * 0.27f;
                Vector3 two = block + new Vector3(along.x * Mathf.Cos(b) + Vector3.up.x * Mathf.Sin(b), along.y * Mathf.Cos(b) + Vector3.up.y * Mathf.Sin(b), along.z * Mathf.Cos(b) + Vector3.up.z * Mathf.Sin(b)) * 0.27f;
                m.Beam(one, two, 0.045f, 0.012f, outward);
            }

            // Two diagonals, 0.32 across in each direction, form the cross inside the ring.
            m.Beam(block - along * 0.16f - Vector3.up * 0.16f, block + along * 0.16f + Vector3.up * 0.16f, 0.05f, 0.012f, outward);
            m.Beam(block - along * 0.16f + Vector3.up * 0.16f, block + along * 0.16f - Vector3.up * 0.16f, 0.05f, 0.012f, outward);

            // equipment louvre on the street-side end
            m.Use(new Color(0.85f, 0.86f, 0.86f), Surface.Louver, 0.2f);
            // The first argument works out to length/2 - 1.2 along the reading direction. The
            // louvre is 0.44 wide and 0.6 tall, with its centre 1.55 above bottom.
            m.Box(Side(-length / 2f * -1 - 1.2f, bottom + 1.55f, RoofModuleGap), along * 0.22f, Vector3.up * 0.30f, outward * RoofModuleGap);
            m.Use(new Color(0.08f, 0.08f, 0.09f), Surface.Paint, 0.2f);
            for (var i = 0; i < 4; i++)
            {
                // Four dark bars run from near one end to 0.9 short of the other. Their start
                // heights step 0.07 and their end heights 0.06, so each bar rises 0.3 minus 0.01
                // per bar along its run.
                m.Beam(Side(-length / 2f + 0.2f, bottom + 0.25f + i * 0.07f, 0.05f), Side(length / 2f - 0.9f, bottom + 0.55f + i * 0.06f, 0.05f), 0.05f, 0.05f, outward);
            }

            return;

            // Gives each letter's advance along the line, with 'I' narrower than the rest.
            float Advance(char ch) => ch == 'I' ? 0.2f : 0.41f;
        }
    }
}
