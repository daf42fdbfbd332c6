/*
 * Builds meshes into kit.Mesh for several site structure types. Each builder takes a BuildingKit:
 * Plan gives the footprint frame and Look may override colours and options. Every builder works
 * the same way: m.Use selects colour, surface and a depth value, Weathering and TopY are set, and
 * boxes, beams, cylinders, quads and triangles are emitted in whatever material was last selected,
 * so the order of Use calls decides each part's look. Positions come from kit.P as an along
 * offset, an absolute height and an across offset, and sampled ground heights let bases reach the
 * terrain. Solar rows first ask RowPitch for the nearest parallel row and size their depth and
 * slope from it.
 */
using System.Collections.Generic;
using UnityEngine;
using Torlavex.World;
namespace Torlavex.World.Buildings
{
    /// <summary>Hand-designed building primitives</summary>
    public static partial class BuildingDesigns
    {
        private static void Container(BuildingKit kit, SiteData site, SiteData.Structure structure, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            Footprint plan = kit.Plan;
            float L = plan.Length, D = plan.Width;
            // Corners sit at ±L/2 along and ±D/2 across, so every later coordinate is relative to
            // the footprint centre.
            float ax = -L / 2, bx = L / 2, ay = -D / 2, by = D / 2;

            Color body = kit.Look.Wall ?? kit.Pick(Palette.Containers);
            // Multiplying a Unity Color by a float scales alpha too, so alpha is set back to 1
            // after darkening the accent by 18%.
            Color accent = body * 0.82f; accent.a = 1.0f;
            // A Look value wins; otherwise each unit gets a random weathering between 0.35 and
            // 0.7.
            m.Weathering = kit.Look.Weathering ?? kit.Range(0.35f, 0.7f);
            float floorY = baseY + 0.12f, topY = baseY + h;

            // timber bearers across the plot set it level; proud of both faces, seen between two units in a row
            m.Use(new Color(0.42f, 0.34f, 0.26f), Surface.Planks, weathering: 0.6f);
            foreach (float t in new[] { ax + 0.5f, bx - 0.5f })
            {
                // Takes the lower of the two ground samples at the bearer's ends, so the bearer
                // reaches the ground on a slope.
                float cg = Mathf.Min(kit.Ground(kit.P(t, 0, ay)), kit.Ground(kit.P(t, 0, by)));
                // The box runs from 0.20 below that ground up to floorY. With cg 10 and floorY
                // 10.5 its centre is 10.15 and its half height 0.35. Its across half extent is D/2
                // plus RoofModuleStandoff, so it sticks out past both long faces.
                m.Box(kit.P(t, (cg - 0.20f + floorY) / 2, 0), plan.Along * 0.12f, Vector3.up * (floorY - cg + 0.20f) / 2,
                    plan.Across * (D / 2 + BuildingDesigns.RoofModuleStandoff), BoxFace.None);
            }

            m.Use(body, Surface.ContainerWall, -1);
            // Walls are inset by RoofModuleDepth on every side and run from 0.17 above the floor
            // to 0.17 below the top, which is exactly the band the 0.17-tall rails leave open.
            kit.Walls(ax + BuildingDesigns.RoofModuleDepth, bx - BuildingDesigns.RoofModuleDepth, ay + BuildingDesigns.RoofModuleDepth, by - BuildingDesigns.RoofModuleDepth, floorY + 0.17f, topY - 0.17f);

            // accent paint for the frame
            m.Use(accent, Surface.Paint, weathering: -1);
            m.TopY = topY;
            // corner posts with castings top and bottom
            foreach (var (px, py) in new[] { (ax, ay), (bx, ay), (bx, by), (ax, by) })
            {
                // Each post is centred half its 0.17 width inside the corner, so its outer faces
                // are flush with the footprint. With L = 6, ax = -3 gives jx = -2.915.
                float jx = px - Mathf.Sign(px) * 0.17f / 2, jz = py - Mathf.Sign(py) * 0.17f / 2;
                m.Box(kit.P(jx, (floorY + topY) / 2, jz), plan.Along * 0.17f / 2, Vector3.up * (topY - floorY) / 2, plan.Across * 0.17f / 2, BoxFace.None);
                m.Use(accent * 0.8f, Surface.Metal, weathering: -1);
                // Castings are 0.19 wide against the 0.17 post, so they stand slightly proud of it
                // at both ends.
                m.Box(kit.P(jx, topY - 0.06f, jz), plan.Along * 0.095f, Vector3.up * .07f, plan.Across * .095f, BoxFace.None);
                m.Box(kit.P(jx, floorY + 0.06f, jz), plan.Along * 0.095f, Vector3.up * .07f, plan.Across * .095f, BoxFace.None);
                m.Use(accent, Surface.Paint, weathering: -1);
            }
            // top and bottom rails along both long sides
            foreach (float cy in new[] { ay + 0.06f, by - 0.06f })
            {
                // Rails end L/2 - 0.17 from the centre, meeting the inner faces of the corner
                // posts. Each spans the top or bottom 0.17 of the wall, and across it runs from
                // 0.01 outside the face to 0.13 inside.
                m.Box(kit.P(0, topY - 0.085f, cy), plan.Along * (L / 2 - 0.17f), Vector3.up * 0.17f / 2, plan.Across * 0.07f, BoxFace.None);
                m.Box(kit.P(0, floorY + 0.085f, cy), plan.Along * (L / 2 - 0.17f), Vector3.up * 0.17f / 2, plan.Across * 0.07f, BoxFace.None);
            }
            // top and bottom rails across both ends
            foreach (float cx in new[] { ax + 0.06f, bx - 0.06f })
            {
                // The end rails mirror the side rails with along and across swapped, stopping at
                // the posts' inner faces D/2 - 0.17 from the centre.
                m.Box(kit.P(cx, topY - 0.085f, 0), plan.Along * 0.07f, Vector3.up * 0.17f / 2, plan.Across * (D / 2 - 0.17f), BoxFace.None);
                m.Box(kit.P(cx, floorY + 0.085f, 0), plan.Along * 0.07f, Vector3.up * 0.17f / 2, plan.Across * (D / 2 - 0.17f), BoxFace.None);
            }
            // roof panel, slightly recessed inside the rails
            m.Use(body * 0.95f, Surface.ContainerWall, weathering: -1);
            m.TopY = topY;
            // The roof quad is inset by RoofModuleStandoff on all four sides and set 0.03 below
            // topY, so the top rails frame it. It is built with an up normal and the across axis
            // as its tangent.
            m.Quad(kit.P(ax + BuildingDesigns.RoofModuleStandoff, topY - 0.03f, ay + BuildingDesigns.RoofModuleStandoff), kit.P(bx - BuildingDesigns.RoofModuleStandoff, topY - 0.03f, ay + BuildingDesigns.RoofModuleStandoff), kit.P(bx - BuildingDesigns.RoofModuleStandoff, topY - 0.03f, by - BuildingDesigns.RoofModuleStandoff), kit.P(ax + BuildingDesigns.RoofModuleStandoff, topY - 0.03f, by - BuildingDesigns.RoofModuleStandoff),
                Vector3.up, plan.Across);
            // doors on the end that faces the site centre
            float endSign = Vector3.Dot(-plan.Center, plan.Along) >= 0 ? 1f : -1f;
            Vector3 outward = plan.Along * endSign;
            float outerX = endSign * (bx - BuildingDesigns.RoofModuleGap);
            m.Use(body * 0.97f, Surface.ContainerWall, weathering: -1);
            // The door leaf is a slab 0.06 thick filling the opening between the rails and posts.
            m.Box(kit.P(outerX, (floorY + topY) / 2, 0), plan.Along * 0.03f, Vector3.up * ((topY - floorY) / 2 - 0.17f), plan.Across * (D / 2 - 0.17f), BoxFace.None);
            m.Use(accent * 0.9f, Surface.Paint, weathering: -1);
            // A narrow vertical strip 0.03 further out runs down the middle of the door's width,
            // across offset 0.
            m.Box(kit.P(outerX + endSign * 0.03f, (floorY + topY) / 2, 0), plan.Along * .02f, Vector3.up * ((topY - floorY) / 2 - 0.17f), plan.Across * .02f, BoxFace.None);
            // locking bars with handles
            m.Use(new Color(0.55f, 0.55f, 0.52f), Surface.Metal, weathering: .7f);
            foreach (float ry in new float[] { -0.36f, -0.14f, 0.14f, 0.36f })
            {
                // Bars are spread by fractions of D - 0.34. With D = 2.44 they sit at ±0.294 and
                // ±0.756 across.
                float y = ry * (D - 0.34f);
                m.Beam(kit.P(outerX + endSign * 0.07f, floorY + 0.17f, y), kit.P(outerX + endSign * 0.07f, topY - 0.17f, y), BuildingDesigns.RoofModuleDepth, BuildingDesigns.RoofModuleDepth, outward, BoxFace.None);
                // Each handle is a short horizontal beam 1 m above the floor, running 0.18 away
                // from the centre line on the bar's own side (the sign of ry).
                m.Beam(kit.P(outerX + endSign * BuildingDesigns.RoofModuleStandoff, floorY + 1.0f, y), kit.P(outerX + endSign * BuildingDesigns.RoofModuleStandoff, floorY + 1.0f, y + 0.18f * Mathf.Sign(ry)), BuildingDesigns.RoofModuleDepth, BuildingDesigns.RoofModuleDepth, Vector3.up, BoxFace.None);
                // brackets near the top and bottom of each bar
                foreach (float cy in new float[] { floorY + 0.17f + 0.25f, topY - 0.17f - 0.25f })
                {
                    // Brackets sit 0.25 inside the top and bottom rails on every bar.
                    m.Box(kit.P(outerX + endSign * 0.06f, cy, y), plan.Along * 0.03f, Vector3.up * 0.05f, plan.Across * 0.05f, BoxFace.None);
                }
            }

            // The Heimdal option adds HeimdalDetails. ContainerWall is then selected again so the
            // following panel is drawn in it.
            if (kit.Look.Heimdal) { HeimdalDetails(kit, L, D, floorY, topY); m.Use(body * 0.97f, Surface.ContainerWall, weathering: -1); // door jamb wall on the inner face
                // The panel starts at the door plane and extends outward by jw = D/2 - 0.17. It is
                // 0.06 thick across and sits RoofModuleDepth beyond the +across side of the door
                // opening.
                Vector3 jc = kit.P(outerX, 0, D / 2 - 0.17f); float jw = D / 2 - 0.17f; m.Box(jc + outward * (jw / 2) + Vector3.up * (floorY + topY) / 2 + plan.Across * BuildingDesigns.RoofModuleDepth, outward * (jw / 2), Vector3.up * ((topY - floorY) / 2 - 0.17f), plan.Across * 0.03f, BoxFace.None); }
        }
        /// <summary>A fitted-out unit: a door and two windows cut into the +across long face.</summary>
        private static void HeimdalDetails(BuildingKit kit, float L, float D, float floorY, float topY)
        {
            var side = kit.Plan.Across;
            Color trim = kit.Look.Trim ?? new Color(0.9f, 0.9f, 0.88f);
            kit.Door(kit.P(-L * 0.25f, floorY, D / 2) + side * 0.01f, side, 0.9f, Mathf.Min(2.05f, topY - floorY - 0.3f),
                new Color(0.3f, 0.3f, 0.32f), trim);
            foreach (var s in new[] { 0.05f, 0.3f })
                kit.Window(kit.P(L * s, floorY + 1.0f, D / 2) + side * 0.01f, side, 1.1f, 0.9f, trim);
        }
        private static void Equipment(BuildingKit kit, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            Footprint plan = kit.Plan;
            // The frame is reoriented before Length and Width are read, and all later across
            // offsets depend on that orientation.
            plan.FaceAcrossToward(Vector3.zero); float L = plan.Length, D = plan.Width;

            // concrete pad under a row of equipment cabinets
            m.Weathering = 0.45f;
            // The pad's base goes down to the lowest sampled ground under the footprint, plus 0.2
            // more, so it meets the terrain on a slope.
            float pad = baseY + 0.12f, ground = kit.LowestGround(L / 2, D / 2);
            m.Use(Palette.Concrete, Surface.Concrete, 0.6f); m.TopY = pad;
            m.Box(kit.P(0, (ground - 0.2f + pad) / 2, 0), plan.Along * (L / 2), Vector3.up * ((pad - ground + 0.2f) / 2), plan.Across * (D / 2), BoxFace.None);
            // Cabinets take the first 58% of the length. Their count is the usable length divided
            // by about 1.4 m, rounded, with at least 1. If shade minus RoofEaveSetback is 4.2,
            // there are 3 bays of 1.4 m.
            float shade = L * 0.58f; int cabinets = Mathf.Max(1, Mathf.RoundToInt((shade - BuildingDesigns.RoofEaveSetback) / 1.4f)); float bay = (shade - BuildingDesigns.RoofEaveSetback) / cabinets;
            // Cabinet tops are capped at 1.9 m above the base, whatever h is.
            float roof = baseY + Mathf.Min(h, 1.9f);
            // Depth is at most 1.0 m, and smaller on narrow pads so 0.3 m of pad stays free on
            // each side.
            float depth = Mathf.Min(D - 0.6f, 1.0f);
            // one of grey, off-white or dull red
            Color metal = kit.Pick(Palette.EquipmentGrey, new Color(0.84f, 0.83f, 0.78f), new Color(0.4f, 0.58f, 0.58f));
            // Cabinets line the back (-across) edge, their back faces 0.30 inside the pad edge.
            float backY = -D / 2 + 0.30f + depth / 2;
            for (int i = 0; i < cabinets; i++)
            {
                // Bays start 0.30 in from the -L/2 end. Each cabinet's height is lowered by a
                // random 0 to 0.35 below the shared roof line.
                float x = -L / 2 + 0.30f + bay * (i + .5f), rise = roof + kit.Range(-0.35f, 0f) - pad;
                m.Use(metal, Surface.Metal, weathering: -1); m.TopY = pad + rise;
                m.Box(kit.P(x, pad + rise / 2, backY), plan.Along * (bay / 2 - 0.06f), Vector3.up * (rise / 2), plan.Across * (depth / 2), BoxFace.None);
                m.Use(metal * 0.9f, Surface.Louver, weathering: -1);
                // The louver panel sits just proud of the cabinet's front face, from 15% to 75% of
                // its height.
                m.Box(kit.P(x, pad + rise * 0.45f, backY + depth / 2 + .015f), plan.Along * (bay / 2 - 0.2f), Vector3.up * rise * 0.3f, plan.Across * 0.015f, BoxFace.None);
                m.Use(metal * .8f, Surface.Metal, weathering: -1);
                // The cap is wider across than the cabinet by 0.06 on each side, so it overhangs
                // front and back.
                m.Box(kit.P(x, pad + rise + BuildingDesigns.RoofModuleDepth, backY + BuildingDesigns.RoofModuleDepth), plan.Along * (bay / 2 - BuildingDesigns.RoofModuleGap), Vector3.up * BuildingDesigns.RoofModuleDepth, plan.Across * (depth / 2 + 0.06f), BoxFace.None);
                m.Use(new Color(0.85f, 0.7f, 0.25f), Surface.Paint, weathering: .2f);
                m.Box(kit.P(x + bay * .2f, pad + rise * .85f, backY + depth / 2 + BuildingDesigns.RoofModuleGap), plan.Along * 0.08f, Vector3.up * .06f, plan.Across * .01f, BoxFace.None);
            }
            // painted round columns along the rest, each piped over to a rail along the far side
            float post = Mathf.Clamp(D * 0.22f, 0.35f, 0.7f);
            // Columns are spaced 2·post + 0.25 apart, leaving a 0.25 gap between neighbours. With
            // L = 10 and D = 2: post = 0.44, spacing 1.13, free length 3.9, giving 3 columns.
            int axes = Mathf.Max(1, Mathf.FloorToInt((L - shade - 0.3f) / (post * 2 + 0.25f)));
            float beam = pad + 0.45f;
            for (int i = 0; i < axes; i++)
            {
                float x = -L / 2 + shade + BuildingDesigns.SkirtDepth + (post * 2 + 0.25f) * (i + 0.5f);
                // Because pad is 0.12 above baseY, the second term is the smaller. Column height
                // is therefore h - 0.12 - SkirtDepth, scaled by a random 75–100%.
                float up = Mathf.Min(h - BuildingDesigns.SkirtDepth, baseY + h - pad - BuildingDesigns.SkirtDepth) * kit.Range(0.75f, 1f);
                // The column axis sits post + 0.25 in from the back edge, so its surface clears
                // the edge by 0.25.
                Vector3 e = kit.P(x, pad, -D / 2 + 0.25f + post);
                m.Weathering = 0.3f; m.Use(new Color(0.93f, 0.92f, 0.88f), Surface.Paint, -1); m.TopY = pad + up;
                m.Cylinder(e, e + Vector3.up * up, post, 12, true, false);
                // The cap is a 0.12-tall disc on the column top, widened by CarportOverhang and
                // shaded 10% darker.
                m.Use(new Color(0.93f, 0.92f, 0.88f) * 0.9f, Surface.Paint, -1); m.Cylinder(e + Vector3.up * up, e + Vector3.up * (up + 0.12f), post * CarportOverhang, 8, true, false);
                m.Use(Palette.Pipe, Surface.Metal, weathering: BuildingDesigns.RoofEaveSetback);
                // Each pipe leaves the column's side 0.3 above the pad and runs to the rail height
                // at the far edge.
                m.Beam(e + plan.Across * post + Vector3.up * 0.3f, kit.P(x, beam, D / 2 - 0.25f), 0.09f, 0.09f, Vector3.up, BoxFace.None);
            }
            // Columns set weathering to 0.3, so it is restored here before the rail and pipe run
            // are drawn.
            m.Weathering = 0.45f;
            m.Use(Palette.Pipe, Surface.Metal, weathering: BuildingDesigns.RoofEaveSetback); m.Beam(kit.P(-L / 2 + 0.3f, beam, D / 2 - 0.25f), kit.P(L / 2 - 0.3f, beam, D / 2 - 0.25f), 0.11f, 0.11f, Vector3.up, BoxFace.None);
            // pipe run behind the cabinets
            m.Beam(kit.P(-L / 2 + 0.3f, pad + 0.35f, -D / 2 + 0.2f), kit.P(-L / 2 + shade, pad + 0.35f, -D / 2 + 0.2f), 0.08f, 0.08f, Vector3.up, BoxFace.None);
            // blue marker on the rail
            m.Use(new Color(0.25f, 0.42f, 0.7f), Surface.Paint, weathering: .2f);
            // The marker's along position is L scaled by RoofModuleStandoff, so it moves with the
            // pad length.
            m.Box(kit.P(L * BuildingDesigns.RoofModuleStandoff, beam + BuildingDesigns.SkirtDepth, D / 2 - 0.25f), plan.Along * 0.08f, Vector3.up * BuildingDesigns.RoofModuleStandoff, plan.Across * 0.08f, BoxFace.None);
        }
        private static void Tank(BuildingKit kit, SiteData.Structure structure, float baseY, float h)
        {
            // The radius is the horizontal distance from the centre (flattened to height 0) to the
            // first footprint vertex, so the footprint needs at least one vertex.
            Vector3 center = SiteFrame.ToUnity(structure.center, baseY);
            Vector3 rimPoint = SiteFrame.ToUnity(structure.footprint[0]);
            float r = Vector3.Distance(new Vector3(center.x, 0, center.z), rimPoint);
            kit.Mesh.Weathering = 0.55f;
            // Without a Look colour, 60% of tanks are TankGreen and the rest Galvanized.
            Color star = kit.Look.Wall ?? (kit.Range(0f, 1f) < 0.6f ? Palette.TankGreen : Palette.Galvanized);
            // winding is the horizontal direction from the tank toward the world origin, passed on
            // to kit.Tank.
            Vector3 winding = -center; winding.y = 0;
            kit.Tank(center, r, h, star, 40, true, winding, kit.Look.Lid);
        }
        /// <summary>Painted tank on a concrete plinth: ribbed wall, top band, shallow conical roof and vent.</summary>
        private static void PaintedTank(BuildingKit kit, SiteData.Structure structure, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            Vector3 center = SiteFrame.ToUnity(structure.center, baseY);
            float r = Vector3.Distance(new Vector3(center.x, 0, center.z), SiteFrame.ToUnity(structure.footprint[0]));
            Color paint = kit.Look.Wall ?? Palette.TankGreen, roof = kit.Look.Lid ?? paint * 0.9f;
            m.Weathering = 0.2f;
            float ground = baseY;
            // Ground is sampled at 8 points 45° apart, 0.2 outside the rim, and the lowest is kept
            // (never above baseY) so the plinth meets the lowest terrain around it.
            for (int k = 0; k < 8; k++) { float a = k * Mathf.PI / 4; ground = Mathf.Min(ground, kit.Ground(center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (r + 0.2f))); }
            m.TopY = baseY + BuildingDesigns.RoofModuleStandoff;
            m.Use(new Color(0.72f, 0.64f, 0.56f), Surface.Concrete, .3f);
            // The plinth runs from 0.3 below that ground to RoofModuleStandoff above the base,
            // wider than the wall by SkirtDepth.
            m.Cylinder(new Vector3(center.x, ground - .3f, center.z), center + Vector3.up * BuildingDesigns.RoofModuleStandoff, r + BuildingDesigns.SkirtDepth, 72, true, false);
            m.TopY = baseY + h;
            m.Use(paint, Surface.TankPaint);
            // The wall stops 0.16 below h. The top band starts at h - 0.17, overlapping it by 0.01
            // so no gap shows.
            m.Cylinder(center + Vector3.up * BuildingDesigns.RoofModuleStandoff, center + Vector3.up * (h - 0.16f), r, 72, false, false);
            // The band colour brightens the paint by 10–12% per channel, each clamped at 1.
            Color jacket = new Color(Mathf.Min(1, paint.r * 1.12f), Mathf.Min(1, paint.g * 1.1f), Mathf.Min(1, paint.b * 1.12f));
            m.Use(jacket, Surface.Paint, weathering: BuildingDesigns.SkirtDepth);
            m.Cylinder(center + Vector3.up * (h - 0.17f), center + Vector3.up * h, r + BuildingDesigns.RoofModuleDepth, 72, false, false);
            m.Use(paint * 0.9f, Surface.Paint, weathering: BuildingDesigns.SkirtDepth);
            // Every 9th of 72 steps gives 8 ribs 45° apart.
            for (int k = 0; k < 72; k += 9)
            {
                // The +0.5 puts each rib at mid-step. o is the outward horizontal direction and t
                // the tangent from Cross(up, o).
                float a = (k + .5f) * Mathf.PI * 2 / 72; Vector3 o = new Vector3(-Mathf.Sin(a), 0, -Mathf.Cos(a)), t = Vector3.Cross(Vector3.up, o);
                // Each rib is 0.024 wide and stands 0.006 off the wall. It runs from the plinth
                // top to 0.27 below h, stopping under the band.
                m.Box(center + o * (r + .006f) + Vector3.up * (BuildingDesigns.RoofModuleStandoff + (h - .27f) / 2), t * .012f, Vector3.up * (h - .27f) / 2, o * .008f, BoxFace.None);
            }
            // The roof rises 6% of the radius, so a 5 m tank gets a 0.3 m cone.
            float apex = r * 0.06f;
            Vector3 peak = center + Vector3.up * (h + apex);
            m.TopY = peak.y; m.Use(roof, Surface.Paint, weathering: .25f);
            for (int k = 0; k < 72; k++)
            {
                // Rim points use the same half-step offset as the ribs, and a2 is one step past
                // a1, giving 72 fan triangles.
                float a1 = (k + .5f) * Mathf.PI * 2 / 72, a2 = (k + 1.5f) * Mathf.PI * 2 / 72;
                Vector3 p1 = center + new Vector3(-Mathf.Sin(a1), 0, -Mathf.Cos(a1)) * (r + BuildingDesigns.RoofModuleDepth) + Vector3.up * h, p2 = center + new Vector3(-Mathf.Sin(a2), 0, -Mathf.Cos(a2)) * (r + BuildingDesigns.RoofModuleDepth) + Vector3.up * h;
                Vector3 outward = (p1 + p2) / 2 - center; outward.y = 0;
                // The normal is up tilted slightly outward by RoofModuleStandoff, and the rim edge
                // p2 - p1 is the tangent.
                m.Triangle(p1, p2, peak, Vector3.up + outward.normalized * BuildingDesigns.RoofModuleStandoff, p2 - p1);
            }
            m.Use(Palette.Galvanized, Surface.Metal, weathering: BuildingDesigns.RoofEaveSetback);
            m.Cylinder(peak - Vector3.up * 0.05f, peak + Vector3.up * 0.25f, 0.18f, 8, true, false);
            m.Cylinder(peak + Vector3.up * 0.25f, peak + Vector3.up * 0.32f, 0.30f, 8, true, false); // flared air vent
            m.Use(roof * .85f, Surface.Paint, weathering: .3f);
            // The box sits 0.6·r toward world +z, whatever way the tank faces, raised a little
            // above the roof.
            Vector3 nameBase = center + Vector3.forward * r * 0.6f + Vector3.up * (h + apex * BuildingDesigns.RoofEaveSetback + .06f);
            m.Box(nameBase, Vector3.right * CarportOverhang, Vector3.up * .06f, Vector3.forward * CarportOverhang, BoxFace.None);
        }
        /// <summary>Distance between another structure's plane centre and this one's in a HORIZONTAL
        /// row facing the same way (0 when there's no adjacent row).</summary>
        private static float RowPitch(SiteData site, SiteData.Structure structure, Footprint plan)
        {
            float best = 0;
            // A null infrastructure list counts as empty, and the result is then 0.
            foreach (var other in site.infrastructure ?? new List<SiteData.Structure>())
            {
                // Only other structures of kind "solar" with four-corner footprints can be
                // neighbouring rows.
                if (ReferenceEquals(other, structure) || other.kind != "solar") continue;
                if (other.footprint == null || other.footprint.Count != 4) continue;
                Footprint op = Footprint.From(other.footprint);
                // Runs within about 18° of parallel count, and because the dot is taken absolute,
                // either direction counts.
                if (Mathf.Abs(Vector3.Dot(op.Along, plan.Along)) < 0.95f) continue; // not the same run
                Vector3 delta = op.Center - plan.Center;
                // The along offset must be at most half the two lengths summed, so the rows
                // overlap along their length.
                if (Mathf.Abs(Vector3.Dot(delta, plan.Along)) > (plan.Length + op.Length) / 2) continue; // not abreast
                float across = Mathf.Abs(Vector3.Dot(delta, plan.Across));
                // Only across gaps between 1 and 12 count, and the smallest one wins.
                if (across > 1 && across < 12 && (best == 0 || across < best)) best = across;
            }
            return best;
        }
        private static void Solar(BuildingKit kit, SiteData site, SiteData.Structure structure, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            Footprint plan = kit.Plan;
            // Flipping both axes keeps the frame's handedness. With Across pointing toward +z, the
            // low edge at -D0/2 and the high edge at +D0/2 face fixed directions.
            if (plan.Across.z < 0) { plan.Across = -plan.Across; plan.Along = -plan.Along; } // keep the high edge on the +z side
            float L = plan.Length, D0 = plan.Width;
            float pitch = RowPitch(site, structure, plan);
            bool closed = pitch > 0;
            // A neighbouring row fixes the depth: the pitch minus 2.8, but never less than the
            // plan width. Pitch 6 with width 2 gives 3.2; pitch 5 gives 2.2; pitch 4 gives 2;
            // pitch 8 caps at 3.6.
            if (closed) D0 = Mathf.Clamp(pitch - 2.8f, D0, 3.6f);
            float top = closed ? baseY + 1.35f : baseY + h;
            bool concrete = kit.Look.ConcreteBase;
            float plinthTop = baseY + 0.45f;
            // Closed rows sit low. Open rows aim for a 22° tilt but keep the low edge 0.55 above
            // the footing. D0 = 3 and h = 2.5 give baseY + 1.29 (22°). With h = 1.5 the floor of
            // baseY + 0.55 wins and the slope is shallower.
            float lowEdge = closed ? baseY + BuildingDesigns.RoofEaveSetback
                : Mathf.Max((concrete ? plinthTop : baseY) + 0.55f, top - D0 * Mathf.Tan(22f * Mathf.Deg2Rad));
            // Height is interpolated across the depth from lowEdge at z = -D0/2 to top at z =
            // +D0/2, so every point on the sheet lies on one sloped plane. lift offsets below or
            // above it.
            Vector3 P(float x, float z, float lift = 0) => kit.P(x, Mathf.Lerp(lowEdge, top, (z + D0 / 2) / D0) + lift, z);
            // With a concrete base, legs stand on the plinth top instead of the sampled ground.
            float Footing(Vector3 p) => concrete ? plinthTop : kit.Ground(p);
            m.Weathering = BuildingDesigns.RoofModuleStandoff;
            if (concrete)
            {
                float ground = kit.LowestGround(L / 2, D0 / 2);
                m.Use(Palette.Concrete, Surface.Concrete, 0.5f); m.TopY = plinthTop;
                m.Box(kit.P(0, (ground - 0.2f + plinthTop) / 2, 0), plan.Along * (L / 2), Vector3.up * (plinthTop - ground + 0.2f) / 2, plan.Across * (D0 / 2));
            }
            // One bay per about 3.2 m, at least 1, with bays + 1 leg lines. L = 10 gives 3 bays
            // and 4 legs.
            int bays = Mathf.Max(1, Mathf.RoundToInt(L / 3.2f));
            m.Use(Palette.Aluminium, Surface.Metal, weathering: BuildingDesigns.RoofModuleStandoff);
            // a leg and a rafter at each bay line, braced from the foot of the leg
            for (int i = 0; i <= bays; i++)
            {
                float x = Mathf.Lerp(-L / 2 + BuildingDesigns.RoofEaveSetback, L / 2 - BuildingDesigns.RoofEaveSetback, (float)i / bays);
                float under = Footing(kit.P(x, 0, 0)), tip = P(x, 0).y - .12f;
                m.Box(kit.P(x, (under - .3f + tip) / 2, 0), plan.Along * .045f, Vector3.up * (tip - under + .3f) / 2, plan.Across * .045f, BoxFace.None);
                m.Beam(P(x, -D0 / 2 + BuildingDesigns.RoofModuleStandoff, -0.1f), P(x, D0 / 2 - BuildingDesigns.RoofModuleStandoff, -0.1f), 0.05f, 0.08f, plan.Along); // the rafter up the slope under the sheet
                // Two braces run from 0.2 up the leg to points 0.6 inside each sheet edge, 0.14
                // under it.
                foreach (float z in new[] { -D0 / 2 + 0.6f, D0 / 2 - 0.6f }) m.Beam(kit.P(x, under + .2f, 0), P(x, z, -.14f), .04f, .04f, plan.Along);
            }
            // Two purlins at ±27% of the depth run the full length just under the sheet.
            foreach (float z in new[] { -D0 * 0.27f, D0 * 0.27f }) m.Beam(P(-L / 2 + BuildingDesigns.RoofModuleStandoff, z, -.06f), P(L / 2 - BuildingDesigns.RoofModuleStandoff, z, -.06f), 0.05f, 0.06f, Vector3.up);
            int strings = Mathf.Max(1, Mathf.RoundToInt(L / 1.05f));
            // cell pattern scaled to one tile per panel
            float rowSlant = Vector3.Distance(P(0, -D0 / 2), P(0, D0 / 2));
            // A closed row always shows 2 panels deep. An open row gets one per about 1.7 m of
            // sloped depth, at least 1.
            int deep = closed ? 2 : Mathf.Max(1, Mathf.RoundToInt(rowSlant / 1.7f));
            m.PatternOrigin = P(-L / 2, -D0 / 2);
            // One cell tile per panel: L = 10 gives 10 strings of 1.0 m along. PatternOrigin and
            // PatternScale are reset after the quad so later parts are unaffected.
            m.PatternScale = new Vector2(L / strings, rowSlant / deep);
            m.TopY = top; m.Use(Palette.SolarCell, Surface.SolarCells);
            var c00 = P(-L / 2, -D0 / 2); var c10 = P(L / 2, -D0 / 2); var c11 = P(L / 2, D0 / 2); var c01 = P(-L / 2, D0 / 2);
            // The normal is flipped if it points down, so the cell face always looks upward
            // whatever way the corner winding runs.
            var n = Vector3.Cross(c10 - c00, c01 - c00).normalized;
            if (n.y < 0) n = -n;
            m.Quad(c00, c10, c11, c01, n, plan.Along);
            m.PatternOrigin = Vector3.zero; m.PatternScale = Vector2.one;
            // edge rim facings so the panel has thickness and a metal border, not a flat tile
            Vector3 thick = n * .05f;
            m.Use(Palette.Aluminium, Surface.Metal);
            m.Quad(c00 - thick, c10 - thick, c11 - thick, c01 - thick, -n, plan.Along);
            m.Quad(c00, c10, c10 - thick, c00 - thick, -plan.Across, plan.Along);
            m.Quad(c01, c11, c11 - thick, c01 - thick, plan.Across, plan.Along);
            m.Quad(c00, c01, c01 - thick, c00 - thick, -plan.Along, plan.Across);
            m.Quad(c10, c11, c11 - thick, c10 - thick, plan.Along, plan.Across);
            // small inverter box near one end
            m.Use(Palette.EquipmentGrey, Surface.Metal, weathering: .3f);
            // The skid is built at height 0, so its footing height is added directly. The box's
            // bottom sits 0.23 above the footing, near the -L/2 end just behind the centre line.
            Vector3 skid = kit.P(-L / 2 + BuildingDesigns.RoofEaveSetback, 0, -.16f); m.Box(skid + Vector3.up * (Footing(skid) + 0.45f), plan.Along * 0.2f, Vector3.up * .22f, plan.Across * .08f);
        }
        private static readonly Color BarnFascia = new Color(0.25f, 0.18f, 0.13f);
        public static readonly Color LitterSrgb = new Color(0.5882353f, 0.53333336f, 0.5019608f); // #968880
        /// <summary>
        /// Each array holds one stroke per four numbers: 'I' is a single vertical stroke at x =
        /// 0.5, and 'H' has two uprights and a bar at half height.
        /// </summary>
        private static readonly Dictionary<char, float[]> LetterStrokes = new Dictionary<char, float[]>
        {
            ['H'] = new float[] { 0, 0, 0, 1, 1, 0, 1, 1, 0, .5f, 1, .5f },
            ['E'] = new float[] { 0, 0, 0, 1, 0, 1, 1, 1, 0, .5f, .8f, .5f, 0, 0, 1, 0 },
            ['I'] = new float[] { .5f, 0, .5f, 1 },
            ['M'] = new float[] { 0, 0, 0, 1, 1, 0, 1, 1, 0, 1, .5f, .45f, .5f, .45f, 1, 1 },
            ['D'] = new float[] { 0, 0, 0, 1, 0, 1, .65f, 1, .65f, 1, 1, .72f, 1, .72f, 1, .28f, 1, .28f, .65f, 0, .65f, 0, 0, 0 },
            ['A'] = new float[] { 0, 0, .5f, 1, .5f, 1, 1, 0, .22f, .38f, .78f, .38f },
            ['L'] = new float[] { 0, 0, 0, 1, 0, 0, 1, 0 },
        }; // line strokes (x0, y0, x1, y1) on a unit cell
    }
}
