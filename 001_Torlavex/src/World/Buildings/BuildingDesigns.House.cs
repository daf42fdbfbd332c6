/*
 * Builds one raised timber house and its roof fittings. House gets all of its dimensions from a
 * HouseShape made from the plan, then emits geometry through the kit's shared mesh in a fixed
 * order: crawlspace and piers, deck, walls and trim, openings, back steps, verandah, hip roof,
 * gutters, downspouts and tank, then solar modules. Each mesh.Use call sets the material for every
 * Box, Beam and Quad after it, and TopY, Weathering and the pattern settings stay in force until
 * they are set again, so reordering calls changes how later pieces look. Openings and SideOpenings
 * space windows along a wall. RoofSolarRows is a pure calculation whose rows RoofSolar turns into
 * module quads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// The building designs and how their faces are dressed. Shared fabric — walls, openings, the stair
    /// landing — lives in <see cref="BuildingKit"/>; what one building *is* is here.
    /// </summary>
    public static partial class BuildingDesigns
    {
        /// <summary>A raised timber house on piers: board-and-batten walls, a front verandah when the plan has one, and a hip roof.</summary>
        private static void House(BuildingKit kit, float baseY, float h)
        {
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            // The front faces the origin.
            plan.FaceAcrossToward(Vector3.zero);
            var shape = new HouseShape(plan, kit.Look);
            float L = plan.Length, W = plan.Width;
            bool bigHouse = shape.Big;
            float eaves = shape.Overhang;
            // The eave sits at 80 % of the height; the ridge rises at a 26° pitch, capped at LaneSpacing × the height.
            float eaveAt = baseY + 0.8f * h, ridgeAt = Mathf.Min(baseY + LaneSpacing * h, eaveAt + Mathf.Min(L, W) / 2 * Mathf.Tan(0.4537856f));
            // Slope is the roof's rise per metre of horizontal run. For example, a 6 m short side
            // with 1.5 m of rise gives 1.5 / 3 = 0.5. The product eaves × slope is how much higher
            // the roof underside sits at the wall line than at the eave edge, so walls and posts
            // use it to reach up under the overhang.
            float slope = (ridgeAt - eaveAt) / (Mathf.Min(L, W) / 2);
            float floor = baseY + shape.Floor;
            float lanai = shape.Lanai;
            float x0 = shape.X0, x1 = shape.X1, z0 = shape.Z0, zF = shape.ZFront, z1 = shape.Z1;
            float wallTop = eaveAt + eaves * slope - SkirtDepth + RoofModuleGap;   // flashing laps the wall face: no strip of sky
            float p0 = shape.Porch0, p1 = shape.Porch1, sign = shape.PorchSign;
            bool partial = shape.Partial;
            float fA = sign > 0 ? x0 : p1, fB = sign > 0 ? p0 : x1;       // the front wing's extent
            // The ?? operator calls kit.Pick only when the look leaves the colour null.
            var wall = kit.Look.Wall ?? kit.Pick(Palette.Walls);
            var roof = kit.Look.Roof ?? kit.Pick(Palette.Roofs);
            var trim = Palette.Trim;
            // The tint is always picked because doors are painted with it even when windows get no
            // shutters.
            var shutterTint = kit.Pick(new[] { new Color(0.35f, 0.52f, 0.55f), new Color(0.62f, 0.3f, 0.24f), new Color(0.42f, 0.53f, 0.38f) });
            mesh.Weathering = kit.Look.Weathering ?? 0.35f;

            // The crawlspace box reaches 0.2 m below the lowest ground under the footprint, so on
            // a slope it stays buried along its downhill side too.
            float low0 = kit.LowestGround(L / 2, W / 2);
            // Crawlspace under the floor, piers to carry it, and a trim band round the floor edge.
            mesh.Use(Palette.Crawlspace, Surface.Dark, 0.2f);
            // The box takes a centre and three half-extent vectors and is inset 0.25 m on each
            // side. For example, with floor 1.0 and low0 0 it spans −0.2 to 0.8: centre 0.3,
            // half-height 0.5.
            mesh.Box(kit.P(0, ((low0 - 0.2f) + (floor - 0.2f)) / 2, (z0 + zF) / 2), plan.Along * ((x1 - x0) / 2 - 0.25f), Vector3.up * (floor - 0.2f - low0 + 0.2f) / 2, plan.Across * ((zF - z0) / 2 - 0.25f));
            kit.Piers(x0 + SkirtDepth, x1 - SkirtDepth, z0 + SkirtDepth, zF - 0.05f, floor - 0.2f, 2.2f, 0.3f);
            // This band runs to zF plus the standoff, so it also wraps the front wing's footprint,
            // not just the main block.
            kit.Band(x0, x1, z0, zF + RoofModuleStandoff, floor - 0.24f, floor - RoofModuleGap, RoofModuleGap, trim, Surface.Paint);

            if (lanai > 0)
            {
                mesh.Use(Palette.Deck, Surface.Planks, RoofEaveSetback);
                // The deck's top is flush with the floor, 3 cm thick, and spans from the front
                // wall z1 out to the lip, between the porch ends.
                mesh.TopY = floor;
                mesh.Box(kit.P((p0 + p1) / 2, floor - 0.03f, (z1 + shape.ZLip) / 2), plan.Across * ((shape.ZLip - z1) / 2), Vector3.up * 0.03f, plan.Along * ((p1 - p0) / 2 + 0.03f));
            }
            // Board-and-batten walls; the partial plan adds the front wing.
            mesh.Use(wall, Surface.BoardAndBatten, -1);
            // The main block is walled from z0 to z1. On the partial plan the wing's own walls run
            // from z1 to zF and pass BoxFace.NegZ, the side that lies on the main front wall.
            kit.Walls(x0, x1, z0, z1, floor - 0.03f, wallTop, BoxFace.None);
            if (!partial)
            {
                // Partial plans get trim on an explicit list of five corners instead, further
                // down.
                kit.CornerTrim(x0, x1, z0, z1, floor - 0.03f, wallTop, trim, 0.16f);
            }
            kit.Band(x0, x1, z0, z1, floor - RoofModuleGap, floor + 0.12f, 0.03f, trim, Surface.Paint);   // floor-edge trim

            // sA is the porch end next to the wing and sB the far outer corner. On the partial
            // plan the front windows and door step inward from sA by fractions of the porch
            // length. For example, with sign > 0, p0 = −4 and p1 = 0, windows sit at −0.96 and
            // −3.36 and the door at −2.2.
            float sA = sign > 0 ? p1 : p0, sB = sign > 0 ? x0 : x1;
            if (partial)
            {
                mesh.Use(wall, Surface.BoardAndBatten, -1);
                kit.Walls(fA, fB, z1, zF, floor - 0.03f, wallTop, BoxFace.NegZ);
                kit.CornerTrim(
                    new[] { (x0, z0), (x1, z0), (sA, z1), (sign > 0 ? p0 : p1, zF), (sB, zF) },
                    floor - 0.03f, wallTop, trim, 0.16f);
                kit.Band(fA, fB, z1, zF, floor - RoofModuleGap, floor + 0.12f, 0.03f, trim, Surface.Paint);
            }

            // Windows stop 35 cm under the wall top and are at most 1.35 m tall; doors are at most 2.05 m.
            float sillAt = floor + 0.85f;
            // Despite its name, postH is the window height. For example, with wallTop 3.2 and
            // floor 0.9, the sill is at 1.75 and windows are 3.2 − 1.75 − 0.35 = 1.1 m tall.
            float postH = Mathf.Min(1.35f, wallTop - sillAt - 0.35f);
            float doorH = Mathf.Min(2.05f, wallTop - floor - 0.25f);
            // About half of houses get shutters. A null value means bare windows for every opening
            // on the house.
            Color? shutters = kit.Range(0, 1) < 0.5f ? (Color?)shutterTint : null;
            // The front gets windows and a centred door; on the partial plan the inner front gets two windows
            // and a door, and the wing's front gets windows. The back gets windows and a door, the sides windows.
            if (!partial)
            {
                // doorAt 0 puts the front door at the origin of the plan's along axis.
                Openings(kit, x0, x1, z1, plan.Across, sillAt, 1.0f, postH, trim, shutters, doorAt: 0f, floor, doorH, shutterTint, glazed: true);
            }
            else
            {
                foreach (var t in new[] { 0.24f, 0.84f })
                {
                    kit.Window((kit.P(sA - sign * t * (p1 - p0), sillAt, z1) + plan.Across * 0.01f), plan.Across, 1.0f, postH, trim, true, shutters);
                }

                kit.Door(kit.P(sA - sign * 0.55f * (p1 - p0), floor, z1), plan.Across, 0.95f, doorH, shutterTint, trim, true);
                Openings(kit, fA, fB, zF, plan.Across, sillAt, 1.0f, postH, trim, shutters, doorAt: null, floor, doorH, shutterTint, glazed: true);
            }

            // The back door sits at (x1 − x0) × 0.22 along the plan. The small-house back steps
            // below use the same position so they meet this door.
            Openings(kit, x0, x1, z0, -plan.Across, sillAt, 0.9f, postH, trim, shutters, doorAt: (x1 - x0) * 0.22f, floor, doorH, shutterTint, glazed: false);
            // A side wall runs from the back to z1, or on to zF on the side where the wing
            // extends: x0 when sign > 0, x1 when sign < 0.
            SideOpenings(kit, z0, partial && sign > 0 ? zF : z1, x0, -plan.Along, sillAt, 0.9f, postH, trim, shutters);
            SideOpenings(kit, z0, partial && sign < 0 ? zF : z1, x1, plan.Along, sillAt, 0.9f, postH, trim, shutters);

            if (!bigHouse)
            {
                kit.Steps(kit.P((x1 - x0) * 0.22f, floor, z0), -plan.Across, PodEaves, floor, Palette.Deck);
            }

            if (lanai > 0)
            {
                // The verandah: posts about every 2.6 m with knee braces, railings between them (leaving a gap
                // for the stairs), a tie beam over the post tops, the side railings and the stairs.
                var porchPostCount = Mathf.Max(2, Mathf.RoundToInt((p1 - p0) / 2.6f));
                // porchPostCount counts bays, and the loop draws one more post than bays. For
                // example, a 8 m porch gives round(3.08) = 3 bays and 4 posts.
                var postTop = eaveAt + eaves * slope - SkirtDepth;
                var postZ = shape.ZPost;
                // On the whole plan, beamN is the centre of the middle bay, because the integer
                // division picks bay count/2. With 3 bays, (1 + 0.5) / 3 = 0.5; with 4 bays, 2.5 /
                // 4 = 0.625. This is the same bay the rail loop leaves open, so the stairs line up
                // with the gap.
                var beamN = partial ? shape.StairX : Mathf.Lerp(p0 + 0.1f, p1 - 0.1f, (porchPostCount / 2 + 0.5f) / porchPostCount);
                for (int i = 0; i <= porchPostCount; i++)
                {
                    var x = Mathf.Lerp(p0 + 0.1f, p1 - 0.1f, (float)i / porchPostCount);
                    mesh.Use(trim, Surface.Paint, 0.3f);
                    mesh.TopY = postTop;
                    mesh.Box(kit.P(x, (floor + postTop) / 2, postZ), plan.Along * 0.09f, Vector3.up * (postTop - floor) / 2, plan.Across * 0.09f);
                    mesh.Beam(kit.P(x - CarportOverhang, postTop - RoofModuleGap, postZ), kit.P(x, postTop - RoofEaveSetback, postZ), 0.08f, 0.08f, plan.Across);
                    mesh.Beam(kit.P(x + CarportOverhang, postTop - RoofModuleGap, postZ), kit.P(x, postTop - RoofEaveSetback, postZ), 0.08f, 0.08f, plan.Across);
                    if (i < porchPostCount)
                    {
                        // Rails stop 0.09 m short of each post, the post's half-width.
                        var railAt = x + 0.09f;
                        var railTo = Mathf.Lerp(p0 + 0.1f, p1 - 0.1f, (i + 1f) / porchPostCount) - 0.09f;
                        if (!partial)
                        {
                            if (i != porchPostCount / 2)
                            {
                                kit.Railing(kit.P(railAt, 0, postZ), kit.P(railTo, 0, postZ), floor, trim);
                            }
                        }
                        else if (beamN + 0.85f <= railAt || beamN - 0.85f >= railTo)
                        {
                            // On the partial plan a bay gets its full rail only when the 1.7 m
                            // stair gap around beamN misses it entirely.
                            kit.Railing(kit.P(railAt, 0, postZ), kit.P(railTo, 0, postZ), floor, trim);
                        }
                        else
                        {
                            // Otherwise the rail is split around the gap, and each piece is kept
                            // only if it is longer than 0.3 m. For example, with railAt 1.0,
                            // railTo 3.4 and beamN 2.0, the gap spans 1.15 to 2.85, so the left
                            // piece (0.15 m) is dropped and the right piece (0.55 m) is kept.
                            if (beamN - 0.85f - railAt > 0.3f)
                            {
                                kit.Railing(kit.P(railAt, 0, postZ), kit.P(beamN - 0.85f, 0, postZ), floor, trim);
                            }

                            if (railTo - (beamN + 0.85f) > 0.3f)
                            {
                                kit.Railing(kit.P(beamN + 0.85f, 0, postZ), kit.P(railTo, 0, postZ), floor, trim);
                            }
                        }
                    }
                }

                mesh.Use(trim, Surface.Paint, 0.3f);                                 // tie beam over the posts
                mesh.Beam(kit.P(p0, postTop - RoofModuleStandoff, postZ), kit.P(p1, postTop - RoofModuleStandoff, postZ), 0.16f, 0.2f, Vector3.up);
                // End railings close the porch from the front wall to the posts. On the partial
                // plan only the end away from the wing gets one: the wing is on the x0 side when
                // sign > 0.
                if (!partial || sign < 0)
                {
                    kit.Railing(kit.P(x0 + RoofModuleStandoff, 0, z1 + 0.05f), kit.P(x0 + RoofModuleStandoff, 0, postZ - 0.09f), floor, trim);
                }

                if (!partial || sign > 0)
                {
                    kit.Railing(kit.P(x1 - RoofModuleStandoff, 0, z1 + 0.05f), kit.P(x1 - RoofModuleStandoff, 0, postZ - 0.09f), floor, trim);
                }

                // The stairs descend from the deck lip at beamN, where the railings leave their
                // gap.
                kit.Steps(kit.P(beamN, floor, shape.ZLip), plan.Across, 1.6f, floor, Palette.Deck);
            }

            // Hip roof: ridge along the long axis.
            bool longSide = L >= W;
            // The 0.05 m added to both half-spans pushes the roof edge just past the walls.
            float ra = (longSide ? L : W) / 2 + 0.05f, rc = (longSide ? W : L) / 2 + 0.05f;
            kit.HipRoof(kit.P(0, 0, 0), longSide ? plan.Along : plan.Across, longSide ? plan.Across : plan.Along, ra, rc, eaveAt, ridgeAt, roof, 0.15f, Surface.Shingles);
            // Gutters run the full length of both long eaves.
            float wz = W / 2 + 0.05f, wrun = L / 2 + 0.05f;
            kit.Gutter(kit.P(-wrun, eaveAt, -wz), kit.P(wrun, eaveAt, -wz), -plan.Across);                                      // the long sides
            kit.Gutter(kit.P(-wrun, eaveAt, wz), kit.P(wrun, eaveAt, wz), plan.Across);
            if (kit.Look.StringLights)
            {
                HungLights.AlongEave(mesh, kit.P(-wrun, eaveAt, wz), kit.P(wrun, eaveAt, wz), plan.Across);
            }

            var tanked = kit.Range(0, 1) < 0.5f ? -1f : 1f;                                   // the tank's side of the house: left or right
            foreach (var side in new[] { -1f, 1f })
            {
                var foot = side * (wrun - 0.25f);
                var along = side * (x1 - 0.25f);                  // downspouts sit in on both back corners
                // A big house always gets a tank on the chosen side, and a small house only half
                // the time. Because && short-circuits, the extra random roll happens only for the
                // tanked side of a small house.
                var isTanked = side == tanked && (bigHouse || kit.Range(0, 1) < 0.5f);
                // A tanked downspout ends on top of the tank stand instead of at the ground.
                var c = kit.P(along, 0, z0);
                var standH = isTanked ? kit.Ground(c) + 1.35f : kit.Ground(c);
                // The downspout starts in the back gutter, 7 cm outside its eave line, and comes
                // down to the back wall at c.
                kit.Downspout(kit.P(foot, eaveAt, -wz - 0.07f), c, standH, -plan.Across);
                if (isTanked)
                {
                    var from = kit.P(along, 0, z0 - 0.75f);
                    from.y = kit.Ground(from);
                    // This weathering stays set after the tank, so RoofSolar later saves and
                    // restores 0.5 instead of the house's own value.
                    mesh.Weathering = 0.5f;
                    kit.Tank(from, 0.55f, 1.3f, Palette.TankGreen, 14, false, -plan.Across);
                }
            }

            // Solar modules on the roof pitch that faces the look's solar direction.
            if (kit.Look.SolarRoofToward is {} toward)
            {
                // The long axis goes in as ra and the short one as rc, and their half-spans become
                // hl and hw.
                RoofSolar(kit, toward, longSide ? plan.Along : plan.Across, longSide ? plan.Across : plan.Along, ra, rc, eaveAt, ridgeAt);
            }
        }

        /// <summary>
        /// The rows of roof modules up one pitch of a hip roof, as <c>(below, above, count)</c> — runs in from
        /// the eave side, below being nearer the eave. The first row starts <see cref="RoofEaveSetback"/> in
        /// from the eave; every row is <see cref="RoofModuleHeight"/> long on the slope with
        /// <see cref="RoofModuleGap"/> between rows, and rows stop 45 cm short of the ridge or once fewer than
        /// two modules fit between the hips. Empty when the pitch has no width or rise.
        /// </summary>
        public static List<(float below, float above, int count)> RoofSolarRows(float hl, float hw, float rise)
        {
            var rows = new List<(float below, float above, int count)>();
            // A flat or zero-width pitch has no rows.
            if (hw <= 0 || rise <= 0) return rows;
            var drop = rise / hw;
            var sine = 1 / Mathf.Sqrt(1 + drop * drop);                                 // run per metre along the slope
            var rows_drop = RoofModuleHeight * sine;
            // All distances here are horizontal and measured out from the ridge line. A row's
            // half-width at distance d is bound + d, which treats the hips as 45° in plan.
            var bound = Mathf.Max(0f, hl - hw);                                        // half the ridge length
            // Keeping 0.45 m clear square to a 45° hip shortens the half-width by 0.45 × √2 along
            // the ridge.
            var m = 0.45f * Mathf.Sqrt(2f);                                            // clearance from the hip lines
            var above = hw - RoofEaveSetback;
            while (true)
            {
                var below = above - rows_drop;
                // Stops once a row would reach within 0.45 m of slope of the ridge, which is 0.45
                // × sine horizontally.
                if (below < 0.45f * sine) break;
                var right = bound + below - m;                                         // half the usable width at the row's upper edge
                // For example, a half-width of 2.0 with no gap gives floor(4 / 1.01) = 3 modules.
                var count = Mathf.FloorToInt((2 * right + RoofModuleGap) / 1.01f);                   // module width plus the gap: 1.01 m each
                if (count < 2) break;
                rows.Add((above, below, count));
                // The next row starts one gap further toward the ridge.
                above = below - RoofModuleGap;
            }
            return rows;
        }

        /// <summary>
        /// The roof solar modules: the <see cref="RoofSolarRows"/> of the pitch that faces <c>toward</c>, lifted
        /// <see cref="RoofModuleStandoff"/> off the roof, each row in a <see cref="RoofModuleDepth"/> deep aluminium
        /// frame with two clamp rails across it.
        /// </summary>
        private static void RoofSolar(BuildingKit kit, Vector2 toward, Vector3 ra, Vector3 rc, float hl, float hw, float eave, float ridge)
        {
            var mesh = kit.Mesh;
            // toward is a 2D heading mapped to world (x, 0, −y). The sign selects whichever of the
            // two rc pitches faces it.
            var sign = Vector3.Dot(rc, new Vector3(toward.x, 0, -toward.y)) >= 0 ? 1f : -1f;                  // the roof slopes down toward +rc
            var across = rc * sign;                                                   // the pitch's own axis, from the ridge out to the eave
            var centre = kit.P(0, 0, 0);
            float slope = (ridge - eave) / hw;
            // Roof gives a point on the chosen pitch: a along the ridge axis, w horizontally out
            // from the ridge, with height dropping by slope per metre.
            Vector3 Roof(float a, float w) => centre + ra * a + across * w + Vector3.up * (ridge - slope * w);
            // (up + across × slope), normalised, is the pitch's outward normal, so lifting along
            // it keeps the modules parallel to the roof.
            var toward3 = (Vector3.up + across * slope).normalized;
            var lift = toward3 * RoofModuleStandoff;
            // Weathering is borrowed for the modules and restored after the loop, so later
            // geometry keeps the caller's value.
            float keep = mesh.Weathering;
            mesh.Weathering = RoofModuleStandoff;
            foreach (var (below, above, count) in RoofSolarRows(hl, hw, ridge - eave))
            {
                // For example, a 3-module row runs 3 module widths plus 2 gaps, centred on the
                // roof centre.
                float run = count * RoofModuleWidth + (count - 1) * RoofModuleGap, a0 = -run / 2, a1 = run / 2;      // whole rows, centred on the ridge
                var q00 = Roof(a0, below) + lift;                                        // the row's corners, lifted along the roof normal
                var q10 = Roof(a1, below) + lift;
                var q11 = Roof(a1, above) + lift;
                var q01 = Roof(a0, above) + lift;
                mesh.PatternOrigin = q00;                                              // one pattern tile per module
                mesh.PatternScale = new Vector2(RoofModuleWidth + RoofModuleGap, Vector3.Distance(q00, q01));
                mesh.TopY = ridge;
                mesh.Use(Palette.RoofSolarCell, Surface.SolarCells, -1f);
                mesh.Quad(q00, q10, q11, q01, toward3, ra);
                // The pattern is reset so later surfaces are not tiled as modules.
                mesh.PatternOrigin = Vector3.zero; mesh.PatternScale = Vector2.one;
                var back = toward3 * RoofModuleDepth;                                     // the aluminium frame under the modules
                mesh.Use(Palette.Aluminium, Surface.Metal, -1f);
                // These four quads are the frame's edge faces, each running from the module plane
                // down RoofModuleDepth.
                mesh.Quad(q00, q10, q10 - back, q00 - back, across, ra);
                mesh.Quad(q01, q11, q11 - back, q01 - back, -across, ra);
                mesh.Quad(q00, q01, q01 - back, q00 - back, -ra, across);
                mesh.Quad(q10, q11, q11 - back, q10 - back, ra, across);
                mesh.Use(Palette.Crawlspace, Surface.Dark, 0.2f);                                     // the frame's dark underside
                mesh.Quad(q00 - back, q10 - back, q11 - back, q01 - back, -toward3, ra);
                mesh.Use(Palette.Aluminium, Surface.Metal, -1f);                                      // the clamp rails across the row
                foreach (var t in new[] { .25f, .75f })
                {
                    var clampAt = Mathf.Lerp(below, above, t);
                    // The clamp rails sit at the quarter points of each row, 3.5 cm proud of the
                    // modules, and overhang each end by 6 cm.
                    mesh.Beam(Roof(a0 - 0.06f, clampAt) + toward3 * 0.035f, Roof(a1 + 0.06f, clampAt) + toward3 * 0.035f, RoofModuleDepth, 0.05f, toward3);
                }
            }
            mesh.Weathering = keep;
        }

        /// <summary>
        /// Windows spread along a wall from <paramref name="x0"/> to <paramref name="x1"/>, about one every 2.5 m,
        /// none within 0.9 m of a corner or 1.3 m of the door; then the door, when there is one.
        /// </summary>
        private static void Openings(BuildingKit kit, float x0, float x1, float z, Vector3 outward, float sill, float width, float height, Color trim, Color? shutters, float? doorAt, float floor, float doorH, Color doorPaint, bool glazed = false)
        {
            float run = x1 - x0;
            // At least one window is tried even on a short wall, and the corner test may still
            // drop it. For example, a 1.6 m wall has its centre 0.8 m from each corner, so it gets
            // none. On an 8 m wall from −4 to 4, floor(6.8 / 2.5) = 2 windows sit at −2 and 2. A
            // door at 1.76 removes the window at 2, while a door at 0 removes neither.
            int windowCount = Mathf.Max(1, Mathf.FloorToInt((run - 1.2f) / 2.5f));
            for (int i = 0; i < windowCount; i++)
            {
                float x = Mathf.Lerp(x0, x1, (i + 0.5f) / windowCount);
                if (doorAt is float door && Mathf.Abs(x - door) < 1.3f)
                {
                    continue;
                }

                if (x - x0 < 0.9f || x1 - x < 0.9f)
                {
                    continue;
                }

                kit.Window(kit.P(x, sill, z) + outward * 0.01f, outward, width, height, trim, true, shutters);
            }

            if (doorAt is float doorX)
            {
                // The door is drawn after the windows, at floor level rather than the sill.
                kit.Door(kit.P(doorX, floor, z), outward, 0.95f, doorH, doorPaint, trim, glazed);
            }
        }

        /// <summary>Windows along a side wall, about one every 2.8 m; walls shorter than 2.4 m get none.</summary>
        private static void SideOpenings(BuildingKit kit, float z0, float z1, float x, Vector3 outward, float sill, float width, float height, Color trim, Color? shutters)
        {
            float run = z1 - z0;
            if (run < 2.4f) return;
            // For example, a 6 m wall gives floor(4.8 / 2.8) = 1 window, centred. A wall of
            // exactly 2.4 m still gets one, from the Max.
            int windowCount = Mathf.Max(1, Mathf.FloorToInt((run - 1.2f) / 2.8f));
            for (int i = 0; i < windowCount; i++)
            {
                kit.Window(kit.P(x, sill, Mathf.Lerp(z0, z1, (i + 0.5f) / windowCount)) + outward * 0.01f, outward, width, height, trim, true, shutters);
            }
        }
    }
}
