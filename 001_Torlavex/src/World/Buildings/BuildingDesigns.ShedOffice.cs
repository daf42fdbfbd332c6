/*
 * Builds two rural building designs into the kit's mesh: a small shed or barn in Shed, and a
 * two-level office with porch, lean-tos and service units in Office. Each method reorients the
 * kit's Plan toward the origin and derives its heights from baseY and h. It then emits geometry in
 * order: foundation, walls and trim, openings, roof, then gutters or other extras. Positions go
 * through kit.P, with x running along the length d and z across the width w. The shared mesh m
 * keeps the last material from Use and the last TopY, so each is set before the shapes it should
 * apply to.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        /// <summary>
        /// Builds a shed, or a barn when style is Barn, with either a gable roof or, when
        /// Look.ShedRoof is set, a single slope rising from the back edge at -w/2 to the front at
        /// +w/2. Roof heights are found first, and the wall tops are then fitted under them.
        /// </summary>
        private static void Shed(BuildingKit kit, float baseY, float h, BarnStyle style)
        {
            var m = kit.Mesh;
            var plan = kit.Plan;
            plan.FaceAcrossToward(Vector3.zero);
            // For a plan within 0.8 of square, such as 6 by 5.5, a coin flip swaps length and
            // width, so the ridge can run either way.
            if (Mathf.Abs(plan.Length - plan.Width) < 0.8f && kit.Range(0f, 1f) < 0.5f)
            {
                (plan.Along, plan.Across) = (plan.Across, -plan.Along); // a near-square shed picks which way is its short axis
                (plan.Length, plan.Width) = (plan.Width, plan.Length);
                // Across changed in the swap, so the plan is turned toward the origin again.
                plan.FaceAcrossToward(Vector3.zero);
            }
            float d = plan.Length, w = plan.Width;
            bool barn = style == BarnStyle.Barn;
            float overhang = barn ? 0.5f : 0.35f;
            float eave = baseY + (barn ? 0.8f : 0.85f) * h;
            // The ridge is the lower of a fixed share of h and a 32° slope from the eave. With
            // baseY 0, h 3 and w 5, a barn gets eave 2.4, a cap of 3.75 and a slope height of
            // about 3.96, so fasciaEave is 3.75.
            float fasciaEave = Mathf.Min(baseY + (barn ? 1.25f : 1.2f) * h, eave + w / 2f * Mathf.Tan(32f * Mathf.Deg2Rad));
            // Rise per metre of run from eave to ridge; in the example, (3.75 - 2.4) / 2.5 = 0.54.
            float pitch = (fasciaEave - eave) / (w / 2f);
            float baseTop = baseY + (barn ? 0.15f : 0.25f);
            // The walls are set in from the footprint by the overhang, and along the length only
            // by 0.7 of it.
            float x0 = -d / 2f + overhang * 0.7f, x1 = d / 2f - overhang * 0.7f;
            float z0 = -w / 2f + overhang, z1 = w / 2f - overhang;
            // The wall top follows the roof's rise over the overhang and sits 0.14 below it, the
            // same thickness later passed to GableRoof. With overhang 0.5 and pitch 0.54, that
            // rise is 0.27.
            float wallTop = eave + overhang * pitch - 0.14f + RoofModuleGap;
            float dropTop = fasciaEave - 0.14f;
            var wall = kit.Look.Wall ?? (barn ? kit.Pick(Palette.Walls[3], Palette.Walls[1], Palette.Walls[0]) : kit.Pick(Palette.Walls));
            var roof = kit.Look.Roof ?? (barn ? Palette.BrownRoof : kit.Pick(Palette.Roofs));
            var wallFace = barn && !kit.Look.DarkWood ? Surface.LapSiding : Surface.Clapboard;
            bool shedRoof = kit.Look.ShedRoof;
            float backY = baseY + 0.78f * h;
            float frontY = baseY + 1.12f * h;
            // Top of a sloped wall at across-position bx, linear between backY at -w/2 and frontY
            // at +w/2, lowered by the same 0.14.
            float SlopeTop(float bx) => Mathf.Lerp(backY, frontY, (bx + w / 2f) / w) - 0.14f + RoofModuleGap;
            // With a single-slope roof, wallTop becomes the taller front wall's height, which
            // later sizes the doors and windows.
            if (shedRoof) wallTop = SlopeTop(z1);
            var wallTrim = Palette.Trim;
            var door = kit.Pick(new Color(0.35f, 0.52f, 0.55f), new Color(0.62f, 0.3f, 0.24f), new Color(0.8f, 0.72f, 0.52f), new Color(0.42f, 0.53f, 0.38f));
            m.Weathering = barn ? 0.55f : 0.5f;

            // Both foundations reach below the lowest ground under the footprint, by 0.3 for the
            // barn and 0.2 otherwise, so no gap shows on a slope.
            float low = kit.LowestGround(d / 2f, w / 2f);
            if (barn)
            {
                // A concrete strip foundation, not piers: its top is where the walls meet the ground.
                m.Use(Palette.Concrete, Surface.Concrete, 0.6f);
                m.TopY = baseTop;
                // The box runs from 0.3 below the lowest ground up to baseTop and reaches 0.08
                // beyond the wall loop on every side.
                m.Box(kit.P(0, (low - 0.3f + baseTop) / 2, 0), plan.Along * ((x1 - x0) / 2 + 0.08f), Vector3.up * (baseTop - low + 0.3f) / 2, plan.Across * ((z1 - z0) / 2 + 0.08f));
            }
            else
            {
                // A dark crawlspace skirt set in from the walls, with piers inside the wall loop.
                m.Use(Palette.Crawlspace, Surface.Dark, 0.2f);
                // The skirt is 0.15 inside the wall loop on every side, so it stays behind the
                // walls.
                m.Box(kit.P(0, (low - 0.2f + baseTop) / 2, 0), plan.Along * ((x1 - x0) / 2 - 0.15f), Vector3.up * (baseTop - low + 0.2f) / 2, plan.Across * ((z1 - z0) / 2 - 0.15f));
                kit.Piers(x0 + 0.1f, x1 - 0.1f, z0 + 0.1f, z1 - 0.1f, baseTop, 1.8f, 0.26f);
            }
            m.Use(wall, wallFace);
            if (shedRoof)
                kit.SlopedWalls(x0, x1, z0, z1, baseTop, SlopeTop(z0), SlopeTop(z1));
            else
            {
                kit.Walls(x0, x1, z0, z1, baseTop, wallTop);
                m.Use(wall, wallFace);
                // triangular gables at the ends, up to where the roof meets the ridge
                kit.GableWalls(x0, x1, z0, z1, wallTop, dropTop);
            }
            // With a sloped roof the corner trim stops at the back wall's height, the lowest of
            // the slope.
            kit.CornerTrim(x0, x1, z0, z1, baseTop, shedRoof ? SlopeTop(z0) : wallTop, wallTrim, 0.14f);
            // A band at the top of the foundation, on everything but the barn.
            if (!barn)
                kit.Band(x0, x1, z0, z1, baseTop - RoofModuleGap, baseTop + RoofModuleStandoff, 0.03f, wallTrim, Surface.Paint);

            float porchY = baseTop + 1f;
            // Window height is the room left above a sill 1 m over the floor, less 0.3, clamped to
            // 0.5–1. For example, wallTop - porchY = 1.2 gives 0.9.
            float lift = Mathf.Clamp(wallTop - porchY - 0.3f, 0.5f, 1f);
            float doorW = Mathf.Min(2.05f, wallTop - baseTop - 0.2f);
            if (barn)
            {
                // Gives +1 when the plan centre lies on the -Along side of the origin, so the door
                // end at hay * x1 is the end nearer the origin.
                float hay = Vector3.Dot(-plan.Center, plan.Along) >= 0 ? 1f : -1f;
                var hayAlong = plan.Along * hay;
                // The barn door and a window above it in the end facing the origin, openings along both long walls,
                // and a window in the other end.
                float depth = Mathf.Min(BackLanaiDepth, (z1 - z0) * 0.45f);
                kit.BarnDoor(kit.P(hay * x1, baseTop, 0), hayAlong, depth, Mathf.Min(2.9f, wallTop - baseTop + 0.3f), door, wallTrim);
                kit.Window(kit.P(hay * x1, (wallTop + dropTop) / 2 - 0.3f, 0) + hayAlong * 0.01f, hayAlong, 0.7f, 0.6f, wallTrim);
                Openings(kit, x0, x1, z1, plan.Across, porchY, 0.9f, lift, wallTrim, null, null, baseTop, doorW, door);
                Openings(kit, x0, x1, z0, -plan.Across, porchY, 0.9f, lift, wallTrim, null, (x1 - x0) * -0.25f, baseTop, doorW, door);
                kit.Window(kit.P(-hay * x1, (wallTop + dropTop) / 2 - 0.3f, 0) - hayAlong * 0.01f, -hayAlong, 0.7f, 0.6f, wallTrim);
            }
            else
            {
                var along = plan.Across;
                // Only sheds at least 7.5 long get the overhead door, while shorter ones get a
                // hinged door with steps.
                if (d >= 7.5f) // an overhead door on the front wall
                {
                    // For d = 8 this is min(2.4, 2.24) = 2.24.
                    float dw = Mathf.Min(2.4f, d * 0.28f);
                    // The door moves 18% of the wall length to a random side, and the window below
                    // goes 30% to the other side.
                    float cx = (x1 - x0) * (kit.Range(0f, 1f) < 0.5f ? -0.18f : 0.18f);
                    kit.BarnDoor(kit.P(cx, baseTop, z1), along, dw, Mathf.Min(2.3f, wallTop - baseTop - 0.05f), door, wallTrim);
                    float side = cx < 0f ? (x1 - x0) * 0.3f : -(x1 - x0) * 0.3f;
                    kit.Window(kit.P(side, porchY, z1) + along * 0.01f, along, 0.9f, lift, wallTrim, true);
                    Openings(kit, x0, x1, z0, -plan.Across, porchY, 0.8f, lift, wallTrim, null, null, baseTop, doorW, door);
                }
                else
                {
                    // The door is 20% of the wall length to a random side. With cx = 1 the window
                    // is at -1.2, past the centre on the other side.
                    float cx = (x1 - x0) * (kit.Range(0f, 1f) < 0.5f ? -0.2f : 0.2f);
                    kit.Door(kit.P(cx, baseTop, z1), along, 0.85f, doorW, door, wallTrim);
                    // the window sits on the other side of the door
                    kit.Window(kit.P(-cx * 1.2f, porchY, z1) + along * 0.01f, along, 0.7f, lift * 0.8f, wallTrim, true, kit.Range(0f, 1f) < 0.5f ? door : (Color?)null);
                    kit.Steps(kit.P(cx, baseTop, z1 + 0.02f), along, 0.9f, baseTop, Palette.Concrete);
                }
                if (!shedRoof) // small windows high in each gable end
                {
                    // These windows sit just above the wall top, inside the gable triangle, and
                    // 0.01 outward from the end walls.
                    kit.Window(kit.P(x1, wallTop + RoofModuleStandoff, 0) + plan.Along * 0.01f, plan.Along, 0.5f, 0.5f, wallTrim, false);
                    kit.Window(kit.P(x0, wallTop + RoofModuleStandoff, 0) - plan.Along * 0.01f, -plan.Along, 0.5f, 0.5f, wallTrim, false);
                }
            }
            if (shedRoof)
                kit.ShedRoof(kit.P(0, 0, 0), plan.Along, plan.Across, d / 2, w / 2, backY, frontY, roof, 0.14f);
            else
            {
                // The roof runs past the gable ends by 1.2% of the length, at most 0.14. For d = 8
                // that is 0.096.
                float roofOverhang = Mathf.Min(0.14f, 0.012f * d);
                kit.GableRoof(kit.P(0, 0, 0), plan.Along, plan.Across, d / 2, w / 2, eave, fasciaEave, roof, 0.14f, roofOverhang, true, Surface.StandingSeam, null, null);
            }
            // The gutter then hangs at the low back edge of a single-slope roof.
            if (shedRoof)
                eave = backY;
            // Barns always get a gutter, other sheds most of the time, with a downspout into a rain tank.
            if (barn || kit.Range(0f, 1f) < 0.6f)
            {
                // The gutter spans the full length along the back edge at -w/2.
                kit.Gutter(kit.P(-d / 2f, eave, -w / 2f), kit.P(d / 2f, eave, -w / 2f), -plan.Across);
                // The downspout goes down at a random end, 0.3 inside the wall end, and turns out
                // 0.7 beyond the back wall to the tank.
                float dx = kit.Range(0f, 1f) < 0.5f ? -1f : 1f;
                var p0 = kit.P(dx * (x1 - 0.3f), 0, z0);
                var p1 = kit.P(dx * (x1 - 0.3f), 0, z0 - 0.7f);
                // The tank stands on the ground at its own spot, and the downspout ends 1.25 above
                // that ground.
                p1.y = kit.Ground(p1);
                kit.Downspout(kit.P(dx * (d / 2f - 0.25f), eave, -w / 2f - 0.07f), p0, p1.y + 1.25f, -plan.Across);
                kit.Tank(p1, 0.5f, 1.2f, kit.Pick(Palette.TankGreen, Palette.Galvanized, new Color(0.35f, 0.42f, 0.5f)), 14, false, -plan.Across);
            }
        }

        /// <summary>
        /// Builds an office in two halves that share a wall top. The high half, at the S end, has
        /// its floor at eoTop, and the low half's floor follows the ground behind it. A strip gs
        /// long at the S end is left out of the body and given to BarnPorch.
        /// </summary>
        private static void Office(BuildingKit kit, float baseY, float h)
        {
            var m = kit.Mesh;
            var plan = kit.Plan;
            plan.FaceAcrossToward(Vector3.zero);
            float d = plan.Length, w = plan.Width;
            // S is +1 when Along points more toward the (-1, 0, 1) diagonal, and otherwise -1.
            float S = Vector3.Dot(plan.Along, new Vector3(-1, 0, 1)) > 0 ? 1f : -1f; // which end is the high half
            // Length of the strip at the S end, 18% of d clamped to 3–4.5. For d = 20 this is 3.6.
            float gs = Mathf.Clamp(d * 0.18f, 3f, 4.5f);
            var wall = kit.Look.Wall ?? Palette.Walls[1];
            var roof = kit.Look.Roof ?? Palette.Galvanized;
            var trim = kit.Look.Trim ?? Palette.Trim;
            var fasciaCol = BarnFascia;
            m.Weathering = kit.Look.Weathering ?? 0.25f;
            float eoTop = baseY + 0.25f;
            float rearY = baseY + 0.8f * h;
            float halfSpan = w / 2f;
            // The ridge is the lower of LaneSpacing times h over baseY and a 22° slope from the
            // eave.
            float rearFasc = Mathf.Min(baseY + LaneSpacing * h, rearY + halfSpan * Mathf.Tan(22f * Mathf.Deg2Rad));
            float pitch = (rearFasc - rearY) / halfSpan;
            // The body starts 0.9 in from the -S end and stops gs short of the S end. For d = 20
            // and S = 1 it spans -9.1 to 6.4.
            float gx0 = -S * (d / 2f - 0.9f), gx1 = S * (d / 2f - gs);
            float bodyXLo = Mathf.Min(gx0, gx1), bodyXHi = Mathf.Max(gx0, gx1);
            float z0 = -halfSpan + 0.9f, z1 = halfSpan - 0.9f;
            // The same fit as the shed: roof rise over a 0.9 overhang, less a roof thickness of
            // 0.16.
            float wallTop = rearY + 0.9f * pitch - 0.16f + RoofModuleGap;
            // The yard pads under the office, before anything stands on them.
            if (kit.Look.Yard is Color yard)
            {
                m.TopY = baseY;
                // The pads are draped before any foundation or wall, with TopY at baseY.
                foreach (var pad in OfficeYardPads(d, w, S))
                    kit.Drape(pad.x, pad.y, pad.z, pad.w, 0.03f, yard, Surface.Concrete);
            }

            // The body splits at its middle into a high half and a low half.
            float mx = (bodyXLo + bodyXHi) / 2;
            float cx0 = S > 0 ? mx : bodyXLo;
            float cx1 = S > 0 ? bodyXHi : mx;
            float latX0 = S > 0 ? bodyXLo : mx;
            float latX1 = S > 0 ? mx : bodyXHi;
            // The low floor is the mean ground height at the low half's two quarter points, 0.4
            // behind the back wall, plus 0.03.
            float we0 = 0;
            for (int half = 0; half < 2; half++)
                we0 += kit.Ground(kit.P(Mathf.Lerp(latX0, latX1, (half + 0.5f) / 2), 0, z0 - 0.4f)) / 2f;
            // It is capped at eoTop, so the low floor never rises above the high one.
            we0 = Mathf.Min(we0 + 0.03f, eoTop);
            float low = kit.LowestGround(d / 2, w / 2);
            // A concrete foundation under each half, its top at that half's own floor.
            m.Use(Palette.Concrete, Surface.Concrete, 0.4f);
            // The high foundation reaches to 0.3 from the S end, so it also lies under the gs
            // strip.
            float hiX0 = S > 0 ? mx : -d / 2f + 0.3f;
            float hiX1 = S > 0 ? d / 2f - 0.3f : mx;
            m.TopY = eoTop;
            m.Box(kit.P((hiX0 + hiX1) / 2f, (low - 0.3f + eoTop) / 2f, 0), plan.Along * (hiX1 - hiX0) / 2f, Vector3.up * (eoTop - low + 0.3f) / 2f, plan.Across * (halfSpan - 0.5f));
            // The low foundation reaches RoofModuleStandoff past the body's -S end and its side
            // walls.
            float loX0 = S > 0 ? -d / 2f + 0.9f - RoofModuleStandoff : mx;
            float loX1 = S > 0 ? mx : d / 2f - 0.9f + RoofModuleStandoff;
            m.TopY = we0;
            m.Box(kit.P((loX0 + loX1) / 2f, (low - 0.3f + we0) / 2f, 0), plan.Along * (loX1 - loX0) / 2f, Vector3.up * (we0 - low + 0.3f) / 2f, plan.Across * (halfSpan - 0.9f + RoofModuleStandoff));
            // The walls of each half, from its own floor up to the same wall top.
            var wallFace = kit.Look.Photos ? Surface.PhotoSiding : Surface.Clapboard;
            m.Use(wall, wallFace);
            // Each half gets its own wall loop, so both loops stand on the line at mx. Their trim
            // is the wall colour darkened by 20%.
            kit.Walls(cx0, cx1, z0, z1, eoTop, wallTop);
            kit.CornerTrim(cx0, cx1, z0, z1, eoTop, wallTop, wall * 0.8f, 0.12f);
            m.Use(wall, wallFace);
            kit.Walls(latX0, latX1, z0, z1, we0, wallTop);
            kit.CornerTrim(latX0, latX1, z0, z1, we0, wallTop, wall * 0.8f, 0.12f);
            // Concrete steps down from the high floor to the ground behind the building.
            float backWallZ = z0 - 1.62f;
            float backWallX = S * (d / 2f - gs / 2f);
            float backWallGround = kit.Ground(kit.P(backWallX, 0, backWallZ - 0.6f));
            float backWallHeight = eoTop - backWallGround;
            // One course per 0.18 of drop, less one, clamped to 0–5. A 0.9 drop gives 4 courses.
            int backWallCourses = Mathf.Clamp(Mathf.RoundToInt(backWallHeight / 0.18f) - 1, 0, 5);
            m.Use(Palette.Concrete, Surface.Concrete, 0.4f);
            for (int c = 0; c < backWallCourses; c++)
            {
                // The course tops step down evenly from eoTop, each one 0.32 further out. Each box
                // reaches CarportOverhang below the ground measured at the steps.
                float cy = eoTop - backWallHeight * (c + 1) / (backWallCourses + 1);
                var ctw = kit.P(backWallX, baseY, backWallZ - 0.17f - 0.32f * c);
                m.TopY = cy;
                m.Box(new Vector3(ctw.x, (cy + backWallGround - CarportOverhang) / 2f, ctw.z), plan.Along * PodEaves, Vector3.up * (cy - backWallGround + CarportOverhang) / 2f, plan.Across * 0.17f);
            }
            // Two big sliding windows in the back wall of the high half.
            float winY = Mathf.Min(2.5f, wallTop - eoTop - 0.25f);
            // The windows are centred at 30% and 72% of the high half's length. Each is 34% of
            // that length wide, at most 3.4.
            foreach (float f in new[] { 0.3f, 0.72f })
                kit.Glazing(kit.P(Mathf.Lerp(cx0, cx1, f), eoTop + 0.05f, z0) - plan.Across * 0.01f, -plan.Across,
                    Mathf.Min((cx1 - cx0) * 0.34f, 3.4f), winY, trim, 4, true, false, Surface.Glass);
            // A small light high in the front wall.
            kit.Glazing(kit.P((cx0 + cx1) / 2, eoTop + 1.6f, z1) + plan.Across * 0.01f, plan.Across, 0.7f, 0.55f, trim);
            // The end wall's door panel with its glazing.
            var deckAlong = plan.Along * S;
            // The door and its fittings go on the high half's outer end wall, LaneSpacing in from
            // the front wall line.
            float deckX = S > 0 ? bodyXHi : bodyXLo;
            var deckFront = kit.P(deckX, eoTop, z1 - LaneSpacing) + deckAlong * 0.01f;
            var weather = new Color(0.62f, 0.58f, 0.5f);
            float grainH = eoTop + 2.05f;
            m.TopY = grainH;
            m.Use(weather, Surface.Paint, SkirtDepth);
            // The panel is 1.11 wide and runs from the floor to grainH, with a half-height of
            // 1.025 centred 1.025 above the floor.
            m.Box(deckFront + Vector3.up * 1.025f + deckAlong * 0.008f, plan.Across * 0.555f, Vector3.up * 1.025f, deckAlong * 0.008f);
            kit.Glazing(deckFront + Vector3.up * 0.22f, deckAlong, 0.95f, 1.73f, weather);
            // Small metal fittings beside the door.
            m.TopY = grainH;
            // The fittings sit 0.515 further back than the door's centre and 0.07 out from the end
            // wall.
            var stepFront = kit.P(deckX, eoTop, z1 - LaneSpacing - 0.515f) + deckAlong * 0.07f;
            m.Use(new Color(0.06f, 0.06f, 0.06f), Surface.Metal, 0.2f);
            m.Box(stepFront + Vector3.up * 1.22f, plan.Across * 0.033f, Vector3.up * 0.08f, deckAlong * 0.015f);
            m.Use(new Color(0.18f, 0.17f, 0.16f), Surface.Metal, 0.2f);
            m.Box(stepFront + Vector3.up * 0.98f, plan.Across * 0.025f, Vector3.up * 0.045f, deckAlong * 0.012f);
            m.Box(stepFront + Vector3.up * 0.98f + deckAlong * 0.035f + plan.Across * 0.045f, plan.Across * 0.065f, Vector3.up * 0.011f, deckAlong * 0.011f);
            kit.Glazing(kit.P(deckX, eoTop + 0.8f, z1 - 3.1f) + deckAlong * 0.01f, deckAlong, 1.5f, 1.35f, trim, 2, false, false, Surface.Glass); // the second window in the end wall
            // Dark fixtures on the end wall above the door and the window:
            m.Use(new Color(0.16f, 0.16f, 0.15f), Surface.Metal, 0.2f);
            // One fixture hangs near the front corner and one farther back, both 1.95 above the
            // high floor.
            foreach (float fz in new[] { z1 - 0.45f, z1 - 2.1f })
                m.Box(kit.P(deckX, eoTop + 1.95f, fz) + deckAlong * 0.06f, plan.Along * 0.06f, Vector3.up * 0.12f, plan.Across * 0.08f);
            // A lean-to tool shed against the back wall in each bay of the low half, with a framed edge.
            for (int end = 0; end < 2; end++)
            {
                float leanX0 = Mathf.Lerp(latX0, latX1, end / 2f), leanX1 = Mathf.Lerp(latX0, latX1, (end + 1) / 2f);
                float leanMid = (leanX0 + leanX1) / 2;
                float leanW = Mathf.Min(3.4f, leanX1 - leanX0 - 1f);
                float leanH = Mathf.Min(2.9f, wallTop - we0 - 0.5f);
                var loc = kit.P(leanMid, we0, z0);
                var outward = -plan.Across;
                m.Use(new Color(0.5f, 0.34f, 0.21f), Surface.LapSiding, 0.2f);
                m.TopY = we0 + leanH;
                // A thin panel 0.03 deep sits on the outside of the back wall, with a frame beam
                // across its top and one up each side.
                m.Box(loc + Vector3.up * leanH / 2f + outward * 0.015f, plan.Along * leanW / 2f, Vector3.up * leanH / 2f, outward * 0.015f);
                m.Use(wall * 0.7f, Surface.Paint, 0.2f);
                m.Beam(loc - plan.Along * (leanW / 2f + 0.05f) + Vector3.up * (leanH + 0.05f) + outward * 0.03f,
                    loc + plan.Along * (leanW / 2f + 0.05f) + Vector3.up * (leanH + 0.05f) + outward * 0.03f, RoofModuleStandoff, 0.06f, Vector3.up);
                foreach (float fz in new float[] { -1f, 1f })
                    m.Beam(loc + plan.Along * fz * (leanW / 2f + 0.05f) + outward * 0.03f,
                        loc + plan.Along * fz * (leanW / 2f + 0.05f) + Vector3.up * leanH + outward * 0.03f, RoofModuleStandoff, 0.06f, outward);
                if (end == 0) // the first tool shed's pale cover
                {
                    m.Use(new Color(0.8f, 0.7f, 0.5f), Surface.Paint, 0.2f);
                    // The cover is RoofEaveSetback in from the low half's start, 1.5 above its
                    // floor.
                    m.Box(kit.P(latX0 + RoofEaveSetback, we0 + 1.5f, z0) + outward * 0.03f, plan.Along * 0.25f, Vector3.up * 0.18f, outward * RoofModuleGap);
                }
            }
            // A propane bottle and a generator in front of the low half.
            if (kit.Look.PropaneTank)
            {
                // The tank and generator are measured from the body's -S end, 1.45 and 4.6 toward
                // S, just in front of the front wall.
                float tankX = -S * (d / 2 - 0.9f);
                PropaneTank(kit, kit.P(tankX + S * 1.45f, 0, z1 + 0.95f), plan.Along);
                Generator(kit, kit.P(tankX + S * 4.6f, 0, z1 + 0.85f), plan.Along);
            }
            // A corrugated hip roof over the body, its centre shifted toward the high half, with its own fascia.
            float overRun = -S * gs / 2;
            float overHalf = (d - gs) / 2f + RoofModuleStandoff;
            kit.HipRoof(kit.P(overRun, 0, 0), plan.Along, plan.Across, overHalf, halfSpan, rearY, rearFasc, roof, 0.16f, Surface.CorrugatedRoof, new Color(0.62f, 0.58f, 0.52f), fasciaCol);
            BarnPorch(kit, S, gs, d, halfSpan, z0, z1, eoTop, rearY, roof, wall);
            // The small gable at the hip roof's ridge.
            BarnRidgeGablet(kit, S, overRun, overHalf, halfSpan, rearFasc, pitch, wall);
            // A row of louvered units on concrete pads along the front, each with a box on the wall above it.
            if (kit.Look.PropaneTank)
            {
                float rearTankX = -S * (d / 2 - 0.9f);
                // Five units stand 1.05 apart, starting 6.4 from the body's -S end. In the example
                // they run from -2.7 to 1.5.
                for (int c = 0; c < 5; c++)
                {
                    float stripX = rearTankX + S * (6.4f + 1.05f * c);
                    // Each pad follows the ground at its own spot, with its top 0.08 above that
                    // ground.
                    float rearTankTop = kit.Ground(kit.P(stripX, 0, z1 + 0.55f));
                    m.Use(Palette.Concrete, Surface.Concrete, 0.5f);
                    m.TopY = rearTankTop + 0.08f;
                    m.Box(kit.P(stripX, rearTankTop - RoofModuleDepth, z1 + 0.55f), plan.Along * 0.48f, Vector3.up * 0.12f, plan.Across * 0.3f);
                    m.Use(new Color(0.78f, 0.78f, 0.76f), Surface.Louver, 0.3f);
                    m.TopY = rearTankTop + 0.82f;
                    m.Box(kit.P(stripX, rearTankTop + 0.45f, z1 + 0.55f), plan.Along * 0.42f, Vector3.up * 0.37f, plan.Across * 0.18f);
                    m.Use(new Color(0.84f, 0.84f, 0.82f), Surface.Paint, 0.3f);
                    // The wall boxes all sit at the same height, 1.45 above the low floor,
                    // whatever the ground under each unit.
                    m.Box(kit.P(stripX, we0 + 1.45f, z1) + plan.Across * 0.07f, plan.Along * 0.2f, Vector3.up * 0.26f, plan.Across * 0.07f);
                }
            }
        }
    }
}
