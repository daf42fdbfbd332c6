/*
 * Builds the meshes for small outbuildings and yard fixtures: a barn's porch and ridge gablet, a
 * propane tank, a generator, and shop, garage and office bodies. Every method draws into the
 * shared kit.Mesh by first calling Use to pick a colour and surface and then adding quads, boxes,
 * beams and cylinders. Before some shapes it also sets TopY to the height of their highest point.
 * Plan-relative points come from kit.P(along, height, across), and directions come from
 * kit.Plan.Along and Across. Shop orients the plan before anything is drawn, then hands its front
 * to GarageFront or OfficeFront.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        /// <summary>
        /// The porch off one end of the barn. A lean-to roof falls away from the body's wall to
        /// the outer rail. Under it are a plank soffit, a fascia and side beams, and posts. A
        /// plank deck sits on a painted skirt, with a row of small pale blocks under the outer
        /// beam.
        /// </summary>
        private static void BarnPorch(BuildingKit kit, float porchSign, float porch, float L, float halfW,
            float z0, float z1, float floor, float eave, Color roof, Color wall)
        {
            var m = kit.Mesh;
            var plan = kit.Plan;
            // wallX is where the porch meets the body wall, porch metres in from the end on the
            // porchSign side, and outerX is that end itself. For example, L = 20, porch = 4 and
            // porchSign = +1 give wallX = 6 and outerX = 10.
            var wallX = porchSign * (L / 2f - porch);
            var outerX = porchSign * (L / 2f);
            // The porch runs 1.6 past z0 on the near side and only 0.15 past z1 on the far side.
            var near = z0 - 1.6f;
            var far = z1 + 0.15f;
            var top = eave - 0.42f;
            // The roof starts 0.42 below the eave and drops at 4 degrees over the run. A 4 m run
            // gives fall = 4 × tan 4° ≈ 0.28.
            var fall = Mathf.Abs(outerX - wallX) * Mathf.Tan(4f * Mathf.Deg2Rad);

            // This is the vector from the wall edge to the outer edge along the roof plane.
            // Crossing it with Across gives the roof normal, whose sign depends on porchSign, so
            // it is flipped to point up.
            var downSlope = RoofPoint(kit, wallX, outerX, top, fall, outerX, 0f, 0f)
                - RoofPoint(kit, wallX, outerX, top, fall, wallX, 0f, 0f);
            var n = Vector3.Cross(downSlope.normalized, plan.Across);
            if (n.y < 0f) n = -n;

            m.Use(roof, Surface.CorrugatedRoof, 0.35f);
            m.TopY = top + 0.05f;
            // The tin is drawn with a small positive last argument. The soffit below uses −0.12,
            // reversed winding and −n, so the two sheets never coincide and the soffit faces down.
            m.Quad(RoofPoint(kit, wallX, outerX, top, fall, wallX, near, 0.02f),
                RoofPoint(kit, wallX, outerX, top, fall, wallX, far, 0.02f),
                RoofPoint(kit, wallX, outerX, top, fall, outerX, far, 0.02f),
                RoofPoint(kit, wallX, outerX, top, fall, outerX, near, 0.02f), n, plan.Across);

            m.Use(new Color(0.36f, 0.26f, 0.19f), Surface.Planks, 0.3f);
            m.Quad(RoofPoint(kit, wallX, outerX, top, fall, wallX, near, -0.12f),
                RoofPoint(kit, wallX, outerX, top, fall, outerX, near, -0.12f),
                RoofPoint(kit, wallX, outerX, top, fall, outerX, far, -0.12f),
                RoofPoint(kit, wallX, outerX, top, fall, wallX, far, -0.12f), -n, plan.Along);

            m.Use(BarnFascia, Surface.Planks, 0.3f);
            var fasciaH = 0.34f;
            // fasciaTop is the roof's low edge at the outer rail (top − fall), raised 0.03 so the
            // board meets the tin.
            var fasciaTop = top - fall + 0.03f;
            m.TopY = fasciaTop;
            // The fascia board is 0.18 thick, inset by its half-thickness from the outer edge, and
            // spans the full near-to-far depth.
            m.Box(kit.P(outerX - porchSign * 0.09f, fasciaTop - fasciaH / 2f, (near + far) / 2f),
                plan.Along * 0.09f, Vector3.up * fasciaH / 2f, plan.Across * (far - near) / 2f);
            // Side beams run along both porch edges, 0.09 in from near and far. Each is centred
            // between the roof's high and low heights and hangs one fascia height below that.
            foreach (var z in new[] { near + 0.09f, far - 0.09f })
                m.Box(kit.P((wallX + outerX) / 2f, (top + fasciaTop) / 2f - fasciaH / 2f, z),
                    plan.Along * Mathf.Abs(outerX - wallX) / 2f, Vector3.up * fasciaH / 2f, plan.Across * 0.09f);
            // The pale blocks at the end of the method hang from this beam bottom.
            var beamBottom = fasciaTop - fasciaH;

            //   Posts along the outer rail, and one at the wall on the near side.
            m.Use(wall * 0.8f, Surface.Planks, 0.35f);
            // The outer posts stand 0.3 in from the rail.
            foreach (var z in new[] { near + 0.2f, z0 + 0.6f, (z0 + z1) / 2f + 0.6f, far - 0.35f })
                PorchPost(kit, porchSign, floor, wallX, outerX, top, fall, outerX - porchSign * 0.3f, z);
            PorchPost(kit, porchSign, floor, wallX, outerX, top, fall, wallX + porchSign * 0.3f, near + 0.2f);

            //   The deck, and a painted skirt down its open sides.
            var ground = kit.LowestGround(L / 2f, halfW + 1.6f);
            // Ordering the two x values keeps box half-extents positive whichever end the porch is
            // on.
            var xa = Mathf.Min(wallX, outerX);
            var xb = Mathf.Max(wallX, outerX);
            m.Use(new Color(0.3f, 0.22f, 0.17f), Surface.Planks, 0.35f);
            m.TopY = floor + 0.03f;
            // The deck box spans from ground − 0.2 up to floor + 0.03. For example, floor = 1 and
            // ground = 0.4 give a span from 0.2 to 1.03, centred at 0.615 with a half-height of
            // 0.415.
            m.Box(kit.P((xa + xb) / 2f, (floor + 0.03f + ground - 0.2f) / 2f, (near + far) / 2f),
                plan.Along * (xb - xa) / 2f, Vector3.up * (floor + 0.03f - ground + 0.2f) / 2f,
                plan.Across * (far - near) / 2f);
            m.Use(new Color(0.55f, 0.4f, 0.33f), Surface.Paint, 0.3f);
            m.TopY = floor - 0.05f;
            // The skirt boards are 0.03 thick and sit just outside the deck's outer and near
            // faces. They stop 0.05 below the floor, so the deck edge shows above them.
            m.Box(kit.P(outerX + porchSign * 0.01f, (floor - 0.05f + ground - 0.2f) / 2f, (near + far) / 2f),
                plan.Along * 0.015f, Vector3.up * (floor - 0.05f - ground + 0.2f) / 2f,
                plan.Across * (far - near) / 2f);
            m.Box(kit.P((xa + xb) / 2f, (floor - 0.05f + ground - 0.2f) / 2f, near - 0.01f),
                plan.Along * (xb - xa) / 2f, Vector3.up * (floor - 0.05f - ground + 0.2f) / 2f,
                plan.Across * 0.015f);

            m.Use(new Color(0.95f, 0.9f, 0.75f), Surface.Paint, 0f);
            // A block goes every 0.9 m from near + 0.5 while z stays under far − 0.3. Each one
            // hangs just under beamBottom, 0.45 in from the outer rail.
            for (var z = near + 0.5f; z < far - 0.3f; z += 0.9f)
            {
                m.TopY = beamBottom;
                m.Box(kit.P(outerX - porchSign * 0.45f, beamBottom - 0.12f, z), plan.Along * 0.04f,
                    Vector3.up * 0.05f, plan.Across * 0.04f);
            }
        }

        /// <summary>
        /// A gablet at the ridge's end on the porch side: a louvred triangle with fascia boards
        /// back along the ridge, two short slopes of roof tin over it, and a vent cap on top.
        /// </summary>
        private static void BarnRidgeGablet(
            BuildingKit kit, float porchSign, float bodyCenter, float bodyHalf,
            float halfW, float ridge, float slope, Color wall)
        {
            var m = kit.Mesh;
            var plan = kit.Plan;
            // cornerX lies bodyHalf − halfW from the body centre toward the porch. The clamp at
            // zero keeps it at the centre when the body is no longer than it is wide.
            var cornerX = bodyCenter + porchSign * Mathf.Max(0f, bodyHalf - halfW);
            // run is the horizontal distance over which the roof climbs 0.6 at this slope; slope
            // 0.5 gives run 1.2. The Max keeps a flat or zero slope from blowing up the division.
            var run = 0.6f / Mathf.Max(RoofModuleStandoff, slope);
            var peakX = cornerX + porchSign * run;
            // The triangle is 0.6 tall, so starting it 0.6 below the ridge puts its apex at ridge
            // height.
            var h = ridge - 0.6f;
            var inward = plan.Along * porchSign;

            m.Use(wall * 0.75f, Surface.Louver, 0.3f);
            m.TopY = h + 0.6f;
            var a = kit.P(peakX, h, -0.75f);
            var b = kit.P(peakX, h, +0.75f);
            var apex = kit.P(peakX, h + 0.6f, 0f);
            // The louvred face is 1.5 wide at its base and faces along porchSign.
            m.Triangle(a, b, apex, inward, plan.Across);

            m.Use(BarnFascia, Surface.Planks, 0.3f);
            // Two fascia quads run from the triangle's sloped edges back by run, toward the body,
            // closing the sides under the tin.
            m.Quad(kit.P(peakX - porchSign * run, h, -0.75f), a, apex,
                kit.P(peakX - porchSign * run, h + 0.6f, 0f), -plan.Across, plan.Along);
            m.Quad(b, kit.P(peakX - porchSign * run, h, +0.75f), kit.P(peakX - porchSign * run, h + 0.6f, 0f),
                apex, plan.Across, plan.Along);

            m.Use(kit.Look.Roof ?? Palette.Galvanized, Surface.CorrugatedRoof, CarportOverhang);
            var lift = Vector3.up * 0.06f;
            // Each tin slope overhangs the louvred face by 0.12, reaches 0.87 out against the
            // triangle's 0.75, starts 0.08 lower and is lifted 0.06 so it clears the fascia.
            foreach (var side in new[] { -1f, 1f })
            {
                var p1 = kit.P(peakX + porchSign * 0.12f, h - 0.08f, side * 0.87f) + lift;
                var p2 = kit.P(peakX - porchSign * run, h - 0.08f, side * 0.87f) + lift;
                var p3 = kit.P(peakX + porchSign * 0.12f, h + 0.6f, 0f) + lift;
                var p4 = kit.P(peakX - porchSign * run, h + 0.6f, 0f) + lift;
                // Which way this cross product points depends on side and porchSign, so it is
                // flipped to keep the normal pointing up.
                var n = Vector3.Cross(p3 - p1, p2 - p1);
                if (n.y < 0f) n = -n;
                m.Quad(p1, p2, p4, p3, n.normalized, plan.Along);
            }

            m.Use(new Color(0.36f, 0.55f, 0.48f), Surface.Metal, RoofEaveSetback);
            // The vent cap is a 0.22 stem topped by a 0.16 box centred 0.3 up, so its top sits
            // 0.38 above the stem base, which is the TopY set here.
            var top = kit.P(peakX + porchSign * 0.05f, h + 0.6f + 0.06f, 0f);
            m.Beam(top, top + Vector3.up * 0.22f, 0.04f, 0.04f, inward);
            m.TopY = top.y + 0.38f;
            m.Box(top + Vector3.up * 0.3f, plan.Along * 0.08f, Vector3.up * 0.08f, plan.Across * 0.08f);
        }

        /// <summary>
        /// The propane tank: a white tank with domed ends lying on two concrete saddles, with a
        /// valve and a yellow cap on top.
        /// </summary>
        private static void PropaneTank(BuildingKit kit, Vector3 center, Vector3 axis)
        {
            var m = kit.Mesh;
            // Any tilt is dropped so the tank always lies level, and across is the horizontal
            // direction at right angles to it.
            axis = new Vector3(axis.x, 0, axis.z).normalized;
            var across = Vector3.Cross(Vector3.up, axis);
            var ground = kit.Ground(center);
            // deck is the tank's centre line. With radius 0.55, the barrel's underside sits
            // CarportOverhang above the ground.
            var deck = new Vector3(center.x, ground + CarportOverhang + 0.55f, center.z);

            // 0.55 above the centre is the top of the barrel.
            m.TopY = deck.y + 0.55f;
            m.Use(Palette.Concrete, Surface.Concrete, RoofEaveSetback);
            // The two saddles stand 0.84 (0.3 × 2.8) either side of the centre along the axis.
            // Each reaches from just below grade up to 0.33 under the centre line and is 0.88 wide
            // across.
            foreach (var side in new[] { -0.3f, 0.3f })
            {
                var foot = deck + axis * (side * 2.8f);
                m.Box(new Vector3(foot.x, (ground - RoofModuleStandoff + (deck.y - 0.33f)) / 2f, foot.z),
                    axis * 0.12f, Vector3.up * (deck.y - 0.33f - ground + RoofModuleStandoff) / 2f,
                    across * 0.55f * 0.8f);
            }

            m.Use(new Color(0.93f, 0.93f, 0.9f), Surface.Metal, 0.25f);
            // Half is the barrel's half-length, 1.125.
            const float Half = 1.8f / 1.6f;
            m.Cylinder(deck - axis * Half, deck + axis * Half, 0.55f, 16, false, false);
            // Each end narrows in two rings: from radius 0.55 to 0.4675 over 0.165, then to 0.2475
            // over a further 0.11. A disc only 0.001 long then covers the remaining opening at the
            // tip.
            foreach (var end in new[] { -1f, 1f })
            {
                var rim = deck + axis * (end * Half);
                var dome = rim + axis * (end * 0.55f * 0.3f);
                var tip = dome + axis * (end * 0.55f * 0.2f);
                RingBetween(m, rim, 0.55f, dome, 0.55f * 0.85f, end * axis);
                RingBetween(m, dome, 0.55f * 0.85f, tip, 0.55f * 0.45f, end * axis);
                m.Cylinder(tip, tip + axis * (end * 0.001f), 0.55f * 0.45f, 16, true, false);
            }

            m.Use(new Color(0.55f, 0.56f, 0.55f), Surface.Metal, 0.3f);
            // The valve starts at 0.5 above the centre, just inside the 0.55 barrel top, so it
            // shows no gap.
            m.Cylinder(deck + Vector3.up * 0.5f, deck + Vector3.up * 0.69f, 0.16f, 10, true, false);
            m.Use(new Color(0.85f, 0.7f, 0.25f), Surface.Paint, 0.2f);
            m.Box(deck + Vector3.up * 0.72f + across * 0.06f, axis * 0.05f, Vector3.up * 0.03f, across * 0.05f);
        }

        /// <summary>
        /// The generator in its metal housing on a concrete pad, with louvres down its sides, a
        /// lid over it and an exhaust stack.
        /// </summary>
        private static void Generator(BuildingKit kit, Vector3 center, Vector3 axis)
        {
            var m = kit.Mesh;
            axis = new Vector3(axis.x, 0, axis.z).normalized;
            var across = Vector3.Cross(Vector3.up, axis);
            var ground = kit.Ground(center);
            // The pad's top is 0.12 above ground, and it reaches down to ground − SkirtDepth.
            var deck = ground + 0.12f;
            m.TopY = deck + 1.4f;
            m.Use(Palette.Concrete, Surface.Concrete, RoofEaveSetback);
            m.Box(new Vector3(center.x, (ground - SkirtDepth + deck) / 2f, center.z), axis * 1.6f,
                Vector3.up * (deck - ground + SkirtDepth) / 2f, across * 0.75f);
            m.Use(new Color(0.92f, 0.92f, 0.89f), Surface.Metal, 0.25f);
            // The housing is 2.8 long, 1.1 wide and 1.4 tall, standing on the pad.
            m.Box(new Vector3(center.x, deck + 0.7f, center.z), axis * 1.4f, Vector3.up * 0.7f, across * 0.55f);
            m.Use(new Color(0.8f, 0.8f, 0.77f), Surface.Louver, 0.3f);
            // The louvre panels stand 0.56 out against the housing's 0.55 half-width, so they sit
            // 0.01 proud on each long side.
            foreach (var side in new[] { -1f, 1f })
                m.Box(new Vector3(center.x, deck + 0.75f, center.z) + across * (side * 0.56f),
                    axis * PodEaves, Vector3.up * RoofEaveSetback, across * 0.015f);
            //   A flat lid over the housing.
            m.Use(new Color(0.88f, 0.88f, 0.85f), Surface.Metal, 0.25f);
            m.Box(new Vector3(center.x, deck + 1.43f, center.z), axis * 1.45f, Vector3.up * 0.03f,
                across * 0.6f);
            m.Use(Palette.Pipe, Surface.Metal, 0.5f);
            // The exhaust stands one metre along the axis from the centre and rises 0.3 from the
            // lid.
            m.Cylinder(new Vector3(center.x, deck + 1.45f, center.z) + axis, new Vector3(center.x, deck + 1.75f, center.z) + axis,
                0.06f, 8, true, false);
        }

        /// <summary>
        /// Draws a 16-sided band joining a circle of radius ra at a to one of radius rb at b, both
        /// at right angles to axis. The band is open at both ends, so callers close it themselves.
        /// </summary>
        private static void RingBetween(BuildingMesh m, Vector3 a, float ra, Vector3 b, float rb, Vector3 axis)
        {
            // side and up form a basis at right angles to axis. It depends on axis not being
            // vertical, which holds for the tank's level axis.
            var side = Vector3.Cross(axis, Vector3.up).normalized;
            var up = Vector3.Cross(side, axis).normalized;
            Vector3 D(float t) { return side * Mathf.Cos(t) + up * Mathf.Sin(t); }
            // Each step covers 22.5 degrees; for j = 0 that is t0 = 0 and t1 = π/8.
            for (var j = 0; j < 16; j++)
            {
                var t0 = j * Mathf.PI * 2f / 16f;
                var t1 = (j + 1) * Mathf.PI * 2f / 16f;
                var outward = D((t0 + t1) / 2f);
                // The shading normal leans 0.3 toward the axis direction. On a narrowing end this
                // tips it outward along the slope rather than straight out sideways.
                m.Quad(a + D(t0) * ra, a + D(t1) * ra, b + D(t1) * rb, b + D(t0) * rb, outward + axis * 0.3f, D(t1) - D(t0));
            }
        }

        /// <summary>
        /// A shop, garage or office body. It stands on a concrete stand fifteen centimetres above
        /// grade, with board-and-batten walls and a hipped roof. The look sets the wall, roof and
        /// trim colours and the weathering. The use sets the front: roll-door bays for a garage,
        /// a door, awning and windows for an office, or a louvred panel, door and windows
        /// otherwise.
        /// </summary>
        private static void Shop(BuildingKit kit, float baseY, float h, ShopUse use)
        {
            var m = kit.Mesh;
            var plan = kit.Plan;

            //   The openings face the listed direction, or the middle of the plot when none is given.
            if (kit.Look.FrontFacing is { } toward)
                plan.FaceAcrossToward(plan.Center + new Vector3(toward.x, 0, -toward.y) * 100f);
            else plan.FaceAcrossToward(Vector3.zero);
            var L = plan.Length;
            var W = plan.Width;
            var wallColor = kit.Look.Wall ?? new Color(0.80f, 0.74f, 0.66f);
            var roofColor = kit.Look.Roof ?? new Color(0.72f, 0.35f, 0.32f);
            var trim = kit.Look.Trim ?? new Color(0.92f, 0.91f, 0.87f);
            m.Weathering = kit.Look.Weathering ?? 0.35f;

            //   The body sits up off the ground.
            const float stand = 0.15f;
            var z0 = baseY + stand;
            // The eave is at 0.8 of h. The ridge is the lower of LaneSpacing × h and a 20-degree
            // pitch over the half width. With baseY 0, h 5 and W 10, the pitch gives 4 + 5 × tan
            // 20° ≈ 5.82.
            var eave = baseY + 0.8f * h;
            var ridge = Mathf.Min(baseY + LaneSpacing * h, eave + W / 2f * Mathf.Tan(20f * Mathf.Deg2Rad));
            var slope = (ridge - eave) / (W / 2f);

            // The walls are inset 0.5 from the footprint on every side, so the roof overhangs them
            // by that much. z0 holds the floor height, while z0w and z1 hold the across edges.
            var x0 = -L / 2f + 0.5f;
            var x1 = L / 2f - 0.5f;
            var z0w = -W / 2f + 0.5f;
            var z1 = W / 2f - 0.5f;
            // At the wall line, 0.5 in from the roof edge, the roof is 0.5 × slope above the eave.
            // The 0.14 matches the value passed to HipRoof below, so the wall tops meet the roof's
            // underside.
            var wallTop = eave + 0.5f * slope - 0.14f + RoofModuleGap;
            var ground = kit.LowestGround(L / 2f, W / 2f);

            //   A concrete stand the building sits up off the ground on, reaching down into the
            //   banked pad.
            m.Use(Palette.Concrete, Surface.Concrete, 0.5f);
            m.TopY = z0;
            // The stand reaches RoofModuleStandoff past the walls and down to 0.3 below the lowest
            // ground.
            m.Box(kit.P(0f, (ground - 0.3f + z0) / 2f, 0f), plan.Along * ((x1 - x0) / 2f + RoofModuleStandoff),
                Vector3.up * (z0 - ground + 0.3f) / 2f, plan.Across * ((z1 - z0w) / 2f + RoofModuleStandoff));

            var front = plan.Across;
            m.Use(wallColor, Surface.BoardAndBatten);
            // A garage builds its own pieced front wall, so only other uses get the full Walls
            // call here.
            switch (use)
            {
                case ShopUse.Garage:
                    GarageFront(kit, x0, x1, z0w, z1, z0, wallTop, wallColor, trim);
                    break;
                default:
                    kit.Walls(x0, x1, z0w, z1, z0, wallTop);
                    break;
            }

            kit.CornerTrim(x0, x1, z0w, z1, z0, wallTop, trim, 0.12f);

            // Only Office and Service add front features here. A garage has already had its front
            // drawn, and any other use gets a plain wall.
            switch (use)
            {
                case ShopUse.Office:
                    OfficeFront(kit, x0, x1, z1, z0, trim);
                    break;

                case ShopUse.Service:
                    //   A louvred panel on the front wall with a trim head over it.
                    var ventLen = Mathf.Min(BackLanaiDepth, (x1 - x0) * 0.25f);
                    var ventDrop = Mathf.Min(2.8f, wallTop - z0 - 0.3f);
                    var ventAt = (x1 - x0) * 0.2f;
                    var vd = kit.P(ventAt, z0, z1);
                    m.Use(new Color(0.84f, 0.84f, 0.8f), Surface.Louver, 0.3f);
                    m.TopY = z0 + ventDrop;
                    m.Box(vd + Vector3.up * ventDrop / 2f + front * 0.03f, plan.Along * ventLen / 2f,
                        Vector3.up * ventDrop / 2f, front * 0.03f);
                    m.Use(trim, Surface.Paint, 0.3f);
                    // The head beam runs 0.06 past each end of the panel and sits 0.08 above it.
                    m.Beam(vd - plan.Along * (ventLen / 2 + 0.06f) + Vector3.up * (ventDrop + 0.08f) + front * 0.05f,
                        vd + plan.Along * (ventLen / 2 + 0.06f) + Vector3.up * (ventDrop + 0.08f) + front * 0.05f,
                        0.12f, 0.08f, Vector3.up);

                    kit.Door(kit.P(-(x1 - x0) * 0.1f, z0, z1), front, 0.95f, 2.05f, new Color(0.45f, 0.30f, 0.24f), trim);
                    foreach (var s in new[] { -0.36f, 0.42f })
                        kit.Window(kit.P((x1 - x0) * s, z0 + 1.0f, z1) + front * 0.01f, front,
                            PodEaves, 1f, trim, true);
                    break;
            }

            // The back wall at z0w and the two end walls at x0 and x1 get openings in the same
            // way, all given the height z0 + 1.
            Openings(kit, x0, x1, z0w, -front, z0 + 1.0f, 1f, 1f, trim, null, null, z0, 2.05f, trim, false);
            SideOpenings(kit, z0w, z1, x0, -plan.Along, z0 + 1.0f, 1f, 1f, trim, null);
            SideOpenings(kit, z0w, z1, x1, plan.Along, z0 + 1.0f, 1f, 1f, trim, null);

            //   The building's roof: a hip over its body, one slope either side of a ridge
            //   running out along it.
            kit.HipRoof(kit.P(0f, 0f, 0f), plan.Along, plan.Across, L / 2f, W / 2f, eave, ridge,
                roofColor, 0.14f, Surface.CorrugatedRoof,
                soffit: new Color(0.75f, 0.72f, 0.66f), fascia: trim);
            // The gutters run along both long eaves over the full roof length L, not the inset
            // wall length.
            foreach (var y in new[] { -1f, 1f })
                kit.Gutter(kit.P(-L / 2f, eave, y * W / 2f), kit.P(L / 2f, eave, y * W / 2f),
                    plan.Across * y);
            // A single downspout runs from the gutter near one end down to the matching wall
            // corner, stopping at the ground sampled there.
            kit.Downspout(kit.P(L / 2f - 0.3f, eave, -W / 2f - 0.07f), kit.P(x1 - 0.3f, 0, z0w),
                kit.Ground(kit.P(x1 - 0.3f, 0f, z0w)), -plan.Across);
        }

        private static void OfficeFront(BuildingKit kit, float x0, float x1, float z1,
            float floor, Color trim)
        {
            var m = kit.Mesh;
            var front = kit.Plan.Across;
            var along = kit.Plan.Along;
            // The door sits 0.12 of the wall length to one side of the centre.
            var doorAt = -(x1 - x0) * 0.12f;
            var dp = kit.P(doorAt, floor, z1);
            //   A single door in its frame, glass panelled.
            kit.Door(dp, front, 1f, 2.1f, new Color(0.30f, 0.33f, 0.36f), trim, true);
            // Awning over the door on two braces, and a step down to the ground.
            m.Use(new Color(0.78f, 0.78f, 0.76f), Surface.Metal, 0.3f);
            m.TopY = floor + 2.75f;
            var door = dp + Vector3.up * KitchenHalfWidth;
            // The awning is 1.9 wide and projects from the wall out to one metre.
            m.Box(door + front * 0.5f + Vector3.up * -0.08f, along * 0.95f, Vector3.up * 0.04f, front * 0.5f);
            m.Use(trim, Surface.Paint, 0.3f);
            // The braces run diagonally from 0.5 below the awning height at the wall up to 0.1
            // below it at 0.95 out.
            foreach (var side in new[] { -1f, 1f })
                m.Beam(door + along * (side * 0.85f) - Vector3.up * 0.5f, door + along * (side * 0.85f) + front * 0.95f - Vector3.up * 0.1f,
                    0.05f, 0.05f, along);
            m.Use(Palette.Concrete, Surface.Concrete, RoofEaveSetback);
            m.TopY = floor;
            // The step takes its ground from 0.5 in front of the door. It reaches from just below
            // that ground up to the floor and is 1.6 wide and 0.9 deep.
            var ground = kit.Ground(dp + front * 0.5f);
            m.Box(new Vector3(dp.x, (floor + ground - RoofModuleStandoff) / 2f, dp.z) + front * 0.45f, along * 0.8f,
                Vector3.up * (floor - ground + RoofModuleStandoff) / 2f, front * 0.45f);
            //   A row of broad windows each side of the door.
            foreach (var s in new[] { -0.40f, RoofModuleStandoff, 0.26f, 0.42f })
                kit.Window(kit.P((x1 - x0) * s, floor + 0.95f, z1) + front * 0.01f, front, 1.2f, 1.15f, trim, true);
            // A metal unit against the far end wall.
            m.Use(new Color(0.82f, 0.82f, 0.8f), Surface.Metal, 0.3f);
            m.TopY = floor + 1.4f;
            // The unit spans from x1 out to x1 + 0.5 along the plan, against the outside of the
            // end wall.
            m.Box(kit.P(x1, floor + PodEaves, 0f) + along * 0.25f, along * 0.25f, Vector3.up * 0.22f, front * 0.33f);
        }

        private static void GarageFront(BuildingKit kit, float x0, float x1, float z0, float z1,
            float floor, float wallTop, Color wall, Color trim)
        {
            var m = kit.Mesh;
            var front = kit.Plan.Across;
            var along = kit.Plan.Along;
            //   The front wall is built in pieces around the door openings.
            Vector3 F(float w, float y) { return kit.P(w, y, z1); }
            void Piece(float xa, float xb, float ya, float yb)
            {
                // Slivers under 0.01 and negative spans are skipped. This happens when a bay
                // touches the wall end or two openings overlap on a short front.
                if (xb - xa < 0.01f || yb - ya < 0.01f) return;
                m.Use(wall, Surface.BoardAndBatten);
                m.Quad(F(xa, ya), F(xb, ya), F(xb, yb), F(xa, yb), front, along);
            }
            // The front at z1 is drawn by Piece below, not by this call.
            kit.Walls(x0, x1, z0, z1, floor, wallTop, BoxFace.PosZ);

            //   Roll-door bays: three on a long front, two otherwise.
            var bays = x1 - x0 >= 13 ? 3 : 2;
            // The opening height is at most 3.1 and always stays CarportOverhang below the wall
            // top.
            var beamH = Mathf.Min(3.1f, wallTop - floor - CarportOverhang);
            var centers = new float[bays];
            for (var i = 0; i < bays; i++) centers[i] = Mathf.Lerp(x0, x1, (i + 0.5f) / bays);
            // Each pass draws the wall from the cursor to the next opening, plus a header above
            // the 3.4-wide opening, then moves the cursor past it. The last Piece closes the wall
            // to x1.
            var xCursor = x0;
            foreach (var c in centers)
            {
                Piece(xCursor, c - 1.7f, floor, wallTop);
                Piece(c - 1.7f, c + 1.7f, floor + beamH, wallTop);
                xCursor = c + 1.7f;
            }
            Piece(xCursor, x1, floor, wallTop);

            for (var i = 0; i < bays; i++)
            {
                var cx = centers[i];
                // P measures b inward from the front wall, so positive b is depth into the
                // building.
                Vector3 P(float a, float y, float b) { return kit.P(cx + a, y, z1 - b); }
                var zf = F(cx, floor);

                //   Door jambs and a head, proud of the wall.
                m.Use(trim, Surface.Paint, 0.3f);
                m.TopY = floor + beamH + 0.1f;
                foreach (var s in new[] { -1f, 1f })
                    m.Box(zf + along * (s * 1.75f) + Vector3.up * beamH / 2 + front * 0.03f,
                        along * 0.07f, Vector3.up * beamH / 2, front * 0.04f);
                m.Box(zf + Vector3.up * (beamH + 0.06f) + front * 0.03f,
                    along * (1.75f + 0.07f), Vector3.up * 0.07f, front * 0.04f);

                // bays / 2 picks index 1 for both two and three bays, so only that bay is open.
                if (i != bays / 2)
                {
                    //   A closed roll door fills the opening.
                    m.Use(new Color(0.86f, 0.86f, 0.83f), Surface.Louver, CarportOverhang);
                    // The closed door is the same 3.4 width as the opening, flush with the wall
                    // plane.
                    m.Quad(zf - along * 3.4f / 2, zf + along * 3.4f / 2,
                        zf + along * 3.4f / 2 + Vector3.up * beamH, zf - along * 3.4f / 2 + Vector3.up * beamH, front, along);
                    continue;
                }
                //   The middle bay stands open, recessed into the building.
                var pit = Mathf.Min(6f, z1 - z0 - 0.3f);
                var faceX = 2.3f;
                var topY = wallTop - 0.15f;
                m.Use(new Color(0.42f, 0.4f, 0.36f), Surface.BoardAndBatten, 0.5f);
                m.TopY = topY;
                // The back, left and right recess walls are wound and normalled to face into the
                // opening.
                m.Quad(P(-faceX, floor, pit), P(faceX, floor, pit), P(faceX, topY, pit), P(-faceX, topY, pit),
                    front, along);
                m.Quad(P(-faceX, floor, 0), P(-faceX, floor, pit), P(-faceX, topY, pit), P(-faceX, topY, 0),
                    along, front);
                m.Quad(P(faceX, floor, pit), P(faceX, floor, 0), P(faceX, topY, 0), P(faceX, topY, pit),
                    -along, front);
                m.Use(new Color(0.2f, 0.19f, 0.17f), Surface.Planks, 0.3f);
                m.Quad(P(-faceX, topY, 0), P(-faceX, topY, pit), P(faceX, topY, pit), P(faceX, topY, 0),
                    -Vector3.up, along);
                m.Use(Palette.Concrete * 0.8f, Surface.Concrete, 0.6f);
                m.Quad(P(-faceX, floor + 0.01f, 0), P(faceX, floor + 0.01f, 0), P(faceX, floor + 0.01f, pit), P(-faceX, floor + 0.01f, pit),
                    Vector3.up, along);
                m.Use(new Color(0.42f, 0.4f, 0.36f), Surface.BoardAndBatten, 0.5f);
                // The header's inner face sits 0.01 behind the front and faces inward, hiding the
                // wall from inside the bay.
                m.Quad(P(-faceX, floor + beamH, 0.01f), P(faceX, floor + beamH, 0.01f), P(faceX, topY, 0.01f), P(-faceX, topY, 0.01f),
                    -front, along);
                //   The rolled-up door's barrel over the opening.
                m.Use(new Color(0.8f, 0.8f, 0.77f), Surface.Metal, 0.3f);
                // The barrel is centred 0.25 below the opening top with a 0.25 radius, so it
                // touches the head.
                m.Cylinder(P(-1.7f, floor + beamH - 0.25f, CarportOverhang), P(1.7f, floor + beamH - 0.25f, CarportOverhang), 0.25f, 10, true, true);
                //   Shelves on the bay's back wall, with coloured boxes on them.
                m.Use(new Color(0.30f, 0.30f, 0.32f), Surface.Metal, 0.4f);
                // The shelves sit 0.3 in front of the recess's back wall.
                foreach (var y in new[] { 0.9f, 1.7f })
                    m.Box(P(0f, floor + y, pit - 0.3f), along * (faceX - 0.4f), Vector3.up * 0.03f, front * (0.15f + 0.13f));
                foreach (var (ox, oy, swatch) in new[]
                {
                    (-1.2f, 0.9f, new Color(0.55f, 0.42f, 0.28f)),
                    ( 0.3f, 0.9f, new Color(0.25f, 0.35f, 0.55f)),
                    (-0.4f, 1.7f, new Color(0.62f, 0.55f, 0.35f)),
                    ( 1.3f, 1.7f, new Color(0.55f, 0.20f, 0.15f)),
                })
                {
                    m.Use(swatch, Surface.Paint, 0.4f);
                    // Each box's centre is 0.23 above its shelf and its half-height is 0.2, so it
                    // rests on the shelf top 0.03 up. For example, a 0.9 shelf puts the box bottom
                    // at 0.93.
                    m.Box(P(ox, floor + oy + 0.23f, pit - 0.3f), along * 0.3f, Vector3.up * 0.20f, front * 0.22f);
                }
            }
        }
    }
}
