/*
 * Builds mesh geometry for site structures: a canopy shelter, a solar deck with a shed and slat
 * fence, gravel pads and their walls, chain-link fences, road markings and roadside grass tufts.
 * Each builder sets shared state on the BuildingMesh (colour and surface through Use, TopY,
 * GroundY, Seed, PatternScale, PatternOrigin) and then emits boxes, beams, quads and triangles
 * that pick up that state, so each part sets its state before drawing and resets pattern values it
 * changed. The kit-based builders place points through kit.P, with x running along the plan and z
 * across it, and read ground height to seat posts and slabs. The road helpers map cross-road
 * offsets of -1..1 to points half a road width either side of a smoothed centre line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.World.Buildings
{
    public static partial class BuildingDesigns
    {
        /// <summary>
        /// Shelter of post pairs along both long sides, with tie-beams up to the ridge, eave ring
        /// beams, a gable roof, and fascia and gable end panels.
        /// </summary>
        static void CanopyShelter(BuildingKit kit, float baseY, float h)
        {
            var m = kit.Mesh; var p = kit.Plan;
            float L = p.Length, W = p.Width;
            var roof = kit.Look.Roof ?? new Color(0.95f, 0.95f, 0.93f);
            m.Weathering = kit.Look.Weathering ?? 0.2f;
            // Eave height is 0.72 of h and the ridge 1.05 of h, both above baseY.
            float post = baseY + 0.72f * h;
            float ridge = baseY + h * 1.05f;
            // Posts are inset by SkirtDepth from the footprint edge, while the roof and fascia
            // below use the full L/2 and W/2, so the roof overhangs the frame.
            float hx = L / 2f - SkirtDepth, hz = W / 2f - SkirtDepth;
            var galv = Palette.Galvanized;
            // About one bay per 3 m, never fewer than two; L = 10 gives 3 bays and so 4 post pairs
            // at x = -hx, -hx/3, hx/3 and hx.
            int bays = Mathf.Max(2, Mathf.RoundToInt(L / 3f));
            for (int i = 0; i <= bays; i++)
            {
                float x = Mathf.Lerp(-hx, hx, i / (float)bays);
                foreach (float z in new[] { -hz, hz })
                {
                    // Each post starts 0.3 m below the ground under that post, so it stays buried
                    // on sloping ground.
                    var bot = kit.P(x, 0, z); bot.y = kit.Ground(bot) - 0.3f;
                    m.Use(galv, Surface.Metal, 0.3f); m.TopY = post;
                    m.Beam(bot, kit.P(x, post, z), 0.07f, 0.07f, p.Along);
                }
                // Tie-beams run from each eave up under the ridge.
                m.Use(galv, Surface.Metal, 0.3f);
                m.Beam(kit.P(x, post - 0.05f, -hz), kit.P(x, ridge - 0.08f, 0), 0.05f, 0.05f, p.Along);
                m.Beam(kit.P(x, post - 0.05f, hz), kit.P(x, ridge - 0.08f, 0), 0.05f, 0.05f, p.Along);
            }
            // Ring beams at both eaves.
            foreach (float z in new[] { -hz, hz })
                m.Beam(kit.P(-hx, post - 0.05f, z), kit.P(hx, post - 0.05f, z), 0.06f, 0.06f, Vector3.up);
            // The gable roof spans the whole footprint from eave height up to the ridge.
            kit.GableRoof(kit.P(0,0,0), p.Along, p.Across, L/2, W/2, post, ridge,
                roof, 0.03f, 0.06f, false, Surface.Paint, roof * 0.92f, roof);
            // Fascia along the eaves and gable triangles, faced both ways.
            m.Use(roof, Surface.Paint, 0.2f); m.TopY = ridge;
            // z is -1 then 1: each pass draws the fascia on one long side and the gable triangle
            // on one end (x = z·L/2).
            foreach (float z in new[] { -1f, 1f })
            {
                var e0 = kit.P(-L/2, post, z*W/2); var e1 = kit.P( L/2, post, z*W/2);
                var drop = Vector3.up * 0.3f;
                // The 0.3 m fascia strip and, below, the gable triangle are each emitted twice
                // with opposite normals, so both faces render.
                m.Quad(e0, e1, e1 - drop, e0 - drop, p.Across*z, p.Along);
                m.Quad(e0, e1, e1 - drop, e0 - drop, -p.Across*z, p.Along);
                var ap = kit.P(z*L/2, post, -W/2); var bp = kit.P(z*L/2, post, W/2); var pk = kit.P(z*L/2, ridge, 0);
                m.Triangle(ap, bp, pk, p.Along*z, p.Across);
                m.Triangle(ap, bp, pk, -p.Along*z, p.Across);
            }
        }

        /// <summary>
        /// Solar deck: a raised plinth carrying two tilted panel lanes, a shed with a slab, sloped
        /// walls, a door and a mono-pitch roof at the front end, and a slat fence around the lot.
        /// </summary>
        static void SolarDeck(BuildingKit kit, float baseY, float h)
        {
            // Assigned only in the shed section; Roofline and WallTop read them, so both must only
            // be called after those assignments.
            float frontY, backY, roofHalfWidth;
            var m = kit.Mesh; var p = kit.Plan;
            float L = p.Length, W = p.Width;
            // front is +1 when Along points toward world -x, otherwise -1; it picks which end of
            // the footprint holds the shed.
            float front = Vector3.Dot(p.Along, Vector3.left) > 0 ? 1f : -1f;
            // Across is made to point toward +z, so zLo (the door side) is always the lower-z
            // side.
            if (p.Across.z < 0) p.Across = -p.Across;
            // Shed length defaults to 30% of the footprint length, at most 4.3 m.
            float shed = kit.Look.ShedMeters ?? Mathf.Min(4.3f, L * 0.3f);
            float plinthY = baseY + 0.9f;
            var clad = kit.Look.Wall ?? new Color(0.44f, 0.30f, 0.23f);
            var timber = kit.Look.Trim ?? new Color(0.27f, 0.21f, 0.16f);
            m.Weathering = 0.3f;
            float ground = kit.LowestGround(L / 2f, W / 2f);
            // The plinth box is centred at closedX with half-length openX, so it covers L - shed
            // of the footprint on the end away from the shed; with front = 1 it spans -L/2 to L/2
            // - shed.
            float closedX = -front * shed / 2f, openX = (L - shed) / 2f;
            // Plinth under the panel field.
            m.Use(clad * 0.85f, Surface.Planks, -1f); m.TopY = plinthY;
            // The plinth reaches 0.2 m below the lowest ground under the footprint, so it never
            // floats on a slope.
            m.Box(kit.P(closedX, (ground - 0.2f + plinthY) / 2f, 0f),
                p.Along * openX, Vector3.up * (plinthY - ground + 0.2f) / 2f, p.Across * (W / 2f - 0.2f));
            float top = baseY + h;
            // Linear roof height across the shed width: frontY at -roofHalfWidth, backY at
            // +roofHalfWidth.
            float Roofline(float ex) => Mathf.Lerp(frontY, backY, (ex + roofHalfWidth) / (2 * roofHalfWidth));
            // Wall tops follow the sloped roof across z, 0.12 m under it plus RoofModuleGap.
            float WallTop(float z) => Roofline(z) - 0.12f + RoofModuleGap;
            // Panel runs span the plinth; a set run length is centred on it.
            float runLo = closedX - openX + SkirtDepth, runHi = closedX + openX - SkirtDepth;
            float? panelRun = kit.Look.PanelRunMeters;
            if (panelRun.HasValue)
            {
                float pane = panelRun.Value;
                // A set run length only applies when shorter than the space available: with an 8 m
                // span and 6 m requested, the run becomes centre ± 3 m; a longer request is
                // ignored.
                if (pane < runHi - runLo)
                {
                    var ce = (runLo + runHi) / 2f;
                    runLo = ce - pane / 2f; runHi = ce + pane / 2f;
                }
            }
            // Two equal lane widths remain after 0.8 m of edge allowance and the 0.3 m walkway; W
            // = 6 gives lanes of 2.45 m.
            float lanes = (W - 0.8f - 0.3f) / 2f; // 30 cm walkway between
            for (int lane = 0; lane < 2; lane++)
            {
                float lo = -W / 2 + RoofEaveSetback + lane * (lanes + 0.3f);
                float hiL = lo + lanes;
                // The low edge of each tilted field is the lower of the top minus the module
                // standoff and the plinth plus CarportOverhang.
                float lowEdge = Mathf.Min(top - RoofModuleStandoff, plinthY + CarportOverhang);
                // Point on the tilted field: height rises linearly from lowEdge at the lane's low
                // side lo to top at its high side hiL.
                Vector3 At(float x, float z) =>
                    kit.P(x, Mathf.Lerp(lowEdge, top, (z - lo) / (hiL - lo)), z);
                // 5 posts along each run, from the plinth up to the tilted field.
                m.Use(Palette.Aluminium, Surface.Metal, 0.2f);
                for (int i = 0; i <= 4; i++)
                {
                    // Posts sit 0.3 m in from each run end and 0.2 m in from each lane side,
                    // stopping 0.06 m below the field.
                    float x = Mathf.Lerp(runLo + 0.3f, runHi - 0.3f, i / 4f);
                    foreach (float z in new[] { lo + 0.2f, hiL - 0.2f })
                        m.Beam(kit.P(x, plinthY, z), At(x, z) - Vector3.up * 0.06f, 0.06f, 0.06f, p.Along);
                }
                // Module grid: rows along the run, columns up the tilt.
                int rows = Mathf.Max(1, Mathf.RoundToInt((runHi - runLo) / 1.05f));
                float runLen = Vector3.Distance(At(runLo, lo), At(runLo, hiL));
                int cols = Mathf.Max(1, Mathf.RoundToInt(runLen / 1.7f));
                m.PatternScale = new Vector2((runHi - runLo) / rows, runLen / cols);
                m.PatternOrigin = At(runLo, lo); m.TopY = top;
                m.Use(Palette.SolarCell, Surface.SolarCells, RoofModuleStandoff);
                var a = At(runLo, lo); var b = At(runHi, lo); var c = At(runHi, hiL); var d = At(runLo, hiL);
                // Normal of the field quad, flipped if needed so it always points upward.
                var up = Vector3.Cross(b - a, d - a).normalized; if (up.y < 0) up = -up;
                m.Quad(a, b, c, d, up, p.Along);
                // Reset so later parts do not inherit the module grid pattern.
                m.PatternScale = Vector2.one; m.PatternOrigin = Vector3.zero;
                // Frame skirt: slim aluminium coaming around the panes.
                var dip = up * 0.05f;
                m.Use(Palette.Aluminium, Surface.Metal, RoofModuleStandoff);
                // A copy of the field 0.05 m below, facing down, closes the underside; the four
                // quads after it join the field's edges to that underside.
                m.Quad(a - dip, b - dip, c - dip, d - dip, -up, p.Along);
                m.Quad(a, b, b - dip, a - dip, -p.Across, p.Along);   // front skirt
                m.Quad(d, c, c - dip, d - dip, p.Across, p.Along);    // back skirt
                m.Quad(a, d, d - dip, a - dip, -p.Along, p.Across);   // left
                m.Quad(b, c, c - dip, b - dip, p.Along, p.Across);    // right
            }
            // Shed at the front end: slab, walls, corner trim, door and open-bay posts.
            float outerX = front * (L / 2f - 0.25f);
            float roofEndX = front * (L / 2f - shed);
            float wallEndX = front * (L / 2f - 0.25f - shed * 0.7f);
            float wallLo = Mathf.Min(outerX, wallEndX), wallHi = Mathf.Max(outerX, wallEndX);
            float roofLo = Mathf.Min(outerX, roofEndX), roofHi = Mathf.Max(outerX, roofEndX);
            float zLo = -W / 2f + RoofEaveSetback, zHi = W / 2f - RoofEaveSetback;
            float floorY = baseY + 0.2f;
            roofHalfWidth = W / 2f - SkirtDepth;
            frontY = baseY + 2.55f;
            backY = baseY + 2.95f;
            m.Use(Palette.Concrete, Surface.Concrete, 0.4f); m.TopY = floorY;
            // Concrete slab under the whole roofed area plus 0.05 m on each side, again reaching
            // 0.2 m below the lowest ground.
            m.Box(kit.P((roofLo + roofHi) / 2f, (ground - 0.2f + floorY) / 2f, 0f),
                p.Along * ((roofHi - roofLo) / 2f + 0.05f), Vector3.up * (floorY - ground + 0.2f) / 2f, p.Across * ((zHi - zLo) / 2f + 0.05f));
            m.Use(clad, Surface.BoardAndBatten, -1f);
            kit.SlopedWalls(wallLo, wallHi, zLo, zHi, floorY, WallTop(zLo), WallTop(zHi));
            kit.CornerTrim(wallLo, wallHi, zLo, zHi, floorY, WallTop(zLo), clad * 0.8f, RoofModuleStandoff);
            Color cFront = new Color(0.92f, 0.91f, 0.87f);
            // The door sits 30% of the way from the outer wall toward the inner wall end, on the
            // zLo side, facing -Across.
            float mid = Mathf.Lerp(outerX, wallEndX, 0.3f);
            kit.Door(kit.P(mid, floorY, zLo), -p.Across, 0.85f, 2f, cFront, cFront, true);
            m.Use(clad, Surface.Planks, 0.3f);
            // Open-bay posts stand near the roof's inner end at both sides, each rising to the
            // wall top at its own z.
            float muzzleX = front * (L / 2f - shed + RoofModuleStandoff);
            foreach (float zz in new[] { zLo + 0.08f, zHi - 0.08f })
            {
                m.TopY = WallTop(zz);
                m.Box(kit.P(muzzleX, (floorY + WallTop(zz)) / 2f, zz),
                    p.Along * 0.08f, Vector3.up * (WallTop(zz) - floorY) / 2f, p.Across * 0.08f);
            }
            // The roof overhangs its span by 0.3 m at each end and rises from frontY to backY
            // across the width.
            kit.ShedRoof(kit.P((roofLo + roofHi) / 2f, 0, 0), p.Along, p.Across,
                (roofHi - roofLo) / 2f + 0.3f, roofHalfWidth, frontY, backY, kit.Look.Roof ?? Palette.Galvanized,
                0.12f, timber);
            // Lot fence around the footprint, with a gap at the door.
            float gz = L / 2 + 0.2f, gd = W / 2 + 0.2f;
            // The zLo side is split into two runs, leaving a 1.2 m gap centred on the door's x.
            SlatFence(kit, kit.P(-gz, 0, -gd), kit.P(mid - 0.6f, 0, -gd), clad);
            SlatFence(kit, kit.P(mid + 0.6f, 0, -gd), kit.P(gz, 0, -gd), clad);
            SlatFence(kit, kit.P(gz, 0, -gd), kit.P(gz, 0, gd), clad);
            SlatFence(kit, kit.P(gz, 0, gd), kit.P(-gz, 0, gd), clad);
            SlatFence(kit, kit.P(-gz, 0, gd), kit.P(-gz, 0, -gd), clad);
        }

        /// <summary>Slatted fence between two ground points: posts at most 2.4 m apart, with board infill and a cap rail following the ground.</summary>
        static void SlatFence(BuildingKit kit, Vector3 a, Vector3 b, Color wood)
        {
            var m = kit.Mesh;
            // Direction is taken in plan only, so slopes do not stretch post spacing.
            var dir = b - a; dir.y = 0;
            float depth = dir.magnitude;
            // Runs shorter than 0.3 m draw nothing.
            if (depth < 0.3f) return;
            dir /= depth;
            var side = Vector3.Cross(Vector3.up, dir);
            // Bays are the fewest that keep spacing at or under 2.4 m: a 5 m run gives 3 bays of
            // about 1.67 m and 4 posts.
            int seg = Mathf.Max(1, Mathf.CeilToInt(depth / 2.4f));
            for (int i = 0; i <= seg; i++)
            {
                var post = a + dir * (depth * i / seg);
                float g0 = kit.Ground(post);
                m.Use(wood * 0.9f, Surface.Planks, CarportOverhang);
                m.TopY = g0 + 1.2f + 0.05f;
                // Post half-height is 0.725, so the post runs from 0.2 m below the ground to 1.25
                // m above it, matching TopY.
                m.Box(new Vector3(post.x, g0 + 0.525f, post.z),
                    dir * 0.05f, Vector3.up * 1.45f / 2f, side * 0.05f);
                // The last post closes the run and has no bay after it.
                if (i == seg) break;
                // Board infill and a cap rail.
                var boardA = a + dir * (depth * i / seg);
                var boardB = a + dir * (depth * (i + 1) / seg);
                var mid = (boardA + boardB) / 2f;
                float gA = g0;
                float gB = kit.Ground(boardB);
                // Boards start 0.06 m above the lower end's ground and reach the cap rail, 1.2 m
                // above the mean ground of the two ends, so the infill follows slopes.
                float rail = Mathf.Min(gA, gB) + 0.06f;
                float rail2 = (gA + gB) / 2f + 1.2f;
                // Board half-length leaves 0.05 m at each end for the posts; the cap rail adds
                // that back so it runs over them.
                float halfLen = depth / seg / 2f - 0.05f;
                m.Use(wood, Surface.Planks, CarportOverhang);
                m.TopY = rail2;
                m.Box(new Vector3(mid.x, (rail + rail2 - 0.04f) / 2f, mid.z),
                    dir * halfLen, Vector3.up * (rail2 - 0.04f - rail) / 2f, side * 0.012f);
                m.Use(wood * 0.9f, Surface.Planks, CarportOverhang);
                m.Box(new Vector3(mid.x, rail2 - 0.02f, mid.z),
                    dir * (halfLen + 0.05f), Vector3.up * 0.025f, side * 0.06f);
            }
        }

        /// <summary>Site pads: gravel pads get a surface with skirts on their unwalled edges; every pad gets its walls.</summary>
        public static void AddPads(BuildingMesh m, IReadOnlyList<SitePad> pads, Func<float, float, float> groundY)
        {
            // A null pad list is treated as empty.
            foreach (var pad in pads ?? new List<SitePad>())
            {
                // Each pad resets mesh state, so nothing carries over from the previous pad.
                m.GroundY = pad.Height;
                m.Seed = 0.37f;
                m.PatternOrigin = Vector3.zero;
                m.PatternScale = Vector2.one;
                if (pad.Surface == "gravel")
                {
                    var ring = new List<Vector3>();
                    foreach (var v in pad.Outline)
                        ring.Add(SiteFrame.ToUnity(v.x, pad.Height + PadGravelLift, v.y));
                    m.TopY = pad.Height;
                    m.Use(new Color(0.57f, 0.53f, 0.5f), Surface.Gravel, 0.2f);
                    m.Face(ring, Vector3.up, Vector3.right, null);
                    var centre = Vector3.zero;
                    foreach (var q in ring) centre += q;
                    // The centre is the mean of the ring vertices; skirts face away from it.
                    centre /= ring.Count;
                    for (int i = 0; i < ring.Count; i++)
                    {
                        // Edge i runs from vertex i to i+1; edges past the end of WalledEdges
                        // count as unwalled.
                        if (i < pad.WalledEdges.Length && pad.WalledEdges[i]) continue;
                        var e0 = ring[i];
                        var e1 = ring[(i + 1) % ring.Count];
                        // Skirt direction is the horizontal unit vector from the centre to the
                        // edge midpoint.
                        m.Skirt(e0, e1, Flat((e0 + e1) / 2f - centre), SkirtDepth);
                    }
                }
                AddPadWalls(m, pad);
            }
        }

        /// <summary>
        /// Splits the pad's edge samples into consecutive walled runs and builds each with
        /// PadWallRun.
        /// </summary>
        static void AddPadWalls(BuildingMesh m, SitePad pad)
        {
            var samples = pad.EdgeSamples;
            // No samples or no walled edges means no walls.
            if (samples.Count == 0 || pad.WalledEdges.Length == 0) return;
            // Begin just after an unwalled sample so each walled run is walked whole.
            int start = 0;
            for (int i = 0; i < samples.Count; i++)
            {
                if (!PadSampleWalled(pad, i))
                {
                    start = (i + 1) % samples.Count;
                    break;
                }
            }
            var center = Vector2.zero;
            foreach (var v in pad.Outline) center += v;
            center /= pad.Outline.Count;
            var run = new List<int>();
            uint runIndex = 0;
            // k goes one past the end so a run still open when the samples run out is flushed.
            for (int k = 0; k <= samples.Count; k++)
            {
                int i = (start + k) % samples.Count;
                // With walled flags [T,T,F,T,T,T], start is 3 and the walk visits 3,4,5,0,1 as
                // walled, then 2 ends the run as [3,4,5,0,1,2].
                if (k < samples.Count && PadSampleWalled(pad, i))
                {
                    run.Add(i);
                }
                else if (run.Count > 0)
                {
                    // The first unwalled sample, or sample start again when all are walled, is
                    // added so the wall reaches it and a fully walled ring closes.
                    run.Add(i);
                    // Run indices begin at 1.
                    PadWallRun(m, pad, center, run, ++runIndex);
                    run.Clear();
                }
            }
        }

        /// <summary>Whether a pad's edge sample lies on one of its walled edges.</summary>
        static bool PadSampleWalled(SitePad pad, int i)
        {
            int edge = pad.EdgeSamples[i].edge;
            return edge >= 0 && edge < pad.WalledEdges.Length && pad.WalledEdges[edge];
        }

        /// <summary>Raises the rock wall of one walled run of a pad's edge samples.</summary>
        static void PadWallRun(BuildingMesh m, SitePad pad, Vector2 center, List<int> run, uint runIndex)
            => new PadWallScope { m = m, pad = pad, center = center, samples = pad.EdgeSamples }.BuildEdgeWall(run, runIndex);

        /// <summary>Chain-link fences: a post per bay, top rail and two wires, left open across gates.</summary>
        public static void AddFences(BuildingMesh m, IReadOnlyList<SiteFence> fences, Func<float, float, float> groundY)
        {
            foreach (var fence in fences ?? new List<SiteFence>())
            {
                // A point is in a gate when it lies within half the gate width of that gate's
                // centre.
                bool InGate(Vector2 pt)
                {
                    foreach (var (centre, width) in fence.Gates)
                        if (Vector2.Distance(pt, centre) < width / 2f) return true;
                    return false;
                }
                // Only rendered chain-link fences are built.
                if (!fence.Rendered || fence.Style != "chain-link") continue;
                m.Seed = 0.61f;
                m.Weathering = 0.3f;
                m.PatternOrigin = Vector3.zero;
                m.PatternScale = Vector2.one;
                var pts = new List<Vector2>(fence.Points);
                // Closed fences repeat the first point so the last leg returns to it.
                if (fence.Closed) pts.Add(pts[0]);
                for (int s = 0; s + 1 < pts.Count; s++)
                {
                    var a = pts[s];
                    var b = pts[s + 1];
                    // Bays are at most 3 m: a 7 m leg gives 3 bays of about 2.33 m.
                    int bays = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 3f));
                    for (int i = 0; i < bays; i++)
                    {
                        var q0 = Vector2.Lerp(a, b, i / (float)bays);
                        var q1 = Vector2.Lerp(a, b, (i + 1) / (float)bays);
                        var p0 = SiteFrame.ToUnity(q0.x, groundY(q0.x, q0.y), q0.y);
                        var p1 = SiteFrame.ToUnity(q1.x, groundY(q1.x, q1.y), q1.y);
                        // GroundY and TopY span the bay's lower ground to the higher ground plus
                        // fence height.
                        m.GroundY = Mathf.Min(p0.y, p1.y);
                        m.TopY = Mathf.Max(p0.y, p1.y) + fence.Height;
                        m.Use(Palette.Galvanized, Surface.Metal, 0.3f);
                        // Each bay draws only its starting post, from 0.2 m below ground to 0.03 m
                        // above the rail, skipped where that point falls in a gate.
                        if (!InGate(q0))
                            m.Beam(p0 - Vector3.up * 0.2f, p0 + Vector3.up * (fence.Height + 0.03f), 0.06f, 0.06f, Vector3.forward);
                        // Rail and wires are left out when the bay midpoint is in a gate, which
                        // opens the gap.
                        if (!InGate((q0 + q1) / 2f))
                        {
                            m.Beam(p0 + Vector3.up * fence.Height, p1 + Vector3.up * fence.Height, 0.045f, 0.045f, Vector3.up);
                            m.Use(Palette.Galvanized * 0.85f, Surface.Metal, 0.3f);
                            // Two wires run at 0.08 m and at half height.
                            foreach (float y in new[] { 0.08f, fence.Height / 2f })
                                m.Beam(p0 + Vector3.up * y, p1 + Vector3.up * y, 0.012f, 0.012f, Vector3.up);
                        }
                    }
                }
                // An open fence also gets a post at its final end point, unless that is in a gate.
                if (!fence.Closed && pts.Count > 1 && !InGate(pts[pts.Count - 1]))
                {
                    var qe = pts[pts.Count - 1];
                    var pe = SiteFrame.ToUnity(qe.x, groundY(qe.x, qe.y), qe.y);
                    m.GroundY = pe.y;
                    m.TopY = pe.y + fence.Height;
                    m.Use(Palette.Galvanized, Surface.Metal, 0.3f);
                    m.Beam(pe - Vector3.up * 0.2f, pe + Vector3.up * (fence.Height + 0.03f), 0.06f, 0.06f, Vector3.forward);
                }
            }
        }

        /// <summary>Deterministic 0..1 wear for edge sample i: a smooth band plus fine jitter.</summary>
        static float WornEdge(int i, bool right)
        {
            float Hash(int k)
            {
                // Integer products wrap on overflow; the xor-shifts mix high bits down and the low
                // 24 bits divided by 2^24 give a value in [0, 1).
                int d = k * 374761393 + (right ? 668265263 : 0);
                int e = (d ^ (int)((uint)d >> 13)) * 1274126177;
                return ((e ^ (int)((uint)e >> 16)) & 0xFFFFFF) / 16777216f;
            }
            // Blends the hashes of neighbouring groups of three samples: i = 7 gives a third of
            // the way from Hash(2) to Hash(3).
            float smooth = Mathf.Lerp(Hash(i / 3), Hash(i / 3 + 1), i % 3 / 3f);
            // A mix of 65% smooth band and 35% per-sample jitter, still in [0, 1).
            return 0.65f * smooth + 0.35f * Hash(i * 7 + 3);
        }

        /// <summary>
        /// Horizontal unit direction of v, with y dropped before normalising.
        /// </summary>
        static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            return v.normalized;
        }

        /// <summary>
        /// True for roads that are not gravel, dirt track or litter and not painted.
        /// </summary>
        public static bool IsRibbon(SiteRoad road)
        {
            return road.Surface != "gravel" && !road.Painted && road.Surface != "dirt-track" && road.Surface != "litter";
        }

        /// <summary>Cross-road offsets (-1..1) of the lines a ribbon road is built from.</summary>
        public static float[] RibbonLanes(SiteRoad road)
        {
            // Litter roads get about one line per 2 m, at least 2 intervals: width 5 gives n = 3
            // and offsets -1, -1/3, 1/3, 1.
            if (road.Surface == "litter")
            {
                int n = Mathf.Max(2, Mathf.CeilToInt(road.Width / 2f));
                var offsets = new float[n + 1];
                for (int i = 0; i <= n; i++)
                    offsets[i] = -1f + 2f * i / n;
                return offsets;
            }
            // Other roads get 2·lanes+1 evenly spaced offsets from -1 to 1; worn roads use at
            // least 2 lanes, so lanes = 2 gives -1, -0.5, 0, 0.5, 1.
            int lanes = Mathf.Max(road.Worn ? 2 : 1, Mathf.CeilToInt(road.Width / 2f / LaneSpacing));
            var lines = new float[2 * lanes + 1];
            for (int i = 0; i < lines.Length; i++)
                lines[i] = -1f + i / (float)lanes;
            return lines;
        }

        public static Vector3 RibbonPoint(SiteRoad road, List<Vector2> line, int i, float f, Func<float, float, float> groundY, float lift = 0f)
        {
            // The tangent comes from the neighbouring points, clamped at the ends, so end points
            // use a one-sided difference.
            var prev = line[Mathf.Max(0, i - 1)];
            var dir = (line[Mathf.Min(line.Count - 1, i + 1)] - prev).normalized;
            // Perpendicular to the tangent, turned a quarter turn counter-clockwise and scaled to
            // half the road width, so f = ±1 reaches the road edges.
            var side = new Vector2(-dir.y, dir.x) * road.Width / 2f;
            var q = line[i] + side * f;
            float g = groundY(q.x, q.y);
            // Points sit 0.06 m above the ground, plus any extra lift.
            return SiteFrame.ToUnity(q.x, g + 0.06f + lift, q.y);
        }

        public static bool UnderFootbridge(SiteRoad road, List<Vector2> line, int i, IReadOnlyList<SiteGardenFeatures.Footbridge> footbridges)
        {
            if (footbridges == null) return false;
            // Requires i + 1 < line.Count; the test uses the segment midpoint with a 0.5 argument
            // to Covers.
            var mid = (line[i] + line[i + 1]) / 2f;
            foreach (var bridge in footbridges)
                if (bridge.Road == road.Id && bridge.Covers(mid, 0.5f)) return true;
            return false;
        }

        /// <summary>Ribbon roads as lane strips on the ground (none under a footbridge deck), their
        /// painted lines where the road has markings, and tufts along gravel roads.</summary>
        public static void AddRoads(BuildingMesh m, IReadOnlyList<SiteRoad> roads, Func<float, float, float> groundY,
            IReadOnlyList<SiteGardenFeatures.Footbridge> footbridges)
        {
            var ground = new GroundScope { groundY = groundY };
            foreach (var road in roads ?? new List<SiteRoad>())
            {
                if (road.Surface == SiteRoad.Gravel) GravelTufts(m, road, groundY);
                if (!IsRibbon(road)) continue;
                var ribbon = new RibbonScope { worn = road.Worn, litter = road.Surface == SiteRoad.Litter, line = road.Smoothed(),
                    roadScope = new RoadScope { road = road, ground = ground } };
                var lanes = RibbonLanes(road);
                m.Seed = Hash(road.Id) % 997 / 997f;
                m.PatternOrigin = Vector3.zero;
                m.PatternScale = Vector2.one;
                var paint = road.ColorSrgb?.linear ?? (ribbon.litter ? new Color(0.36f, 0.29f, 0.2f)
                    : road.Surface == SiteRoad.Asphalt ? new Color(0.22f, 0.22f, 0.23f) : Palette.Concrete);
                m.Use(paint, ribbon.litter ? Surface.Foliage : road.Surface == SiteRoad.Asphalt ? Surface.Dark : Surface.Concrete,
                    road.Worn ? 0.7f : 0.3f);
                for (int i = 0; i + 1 < ribbon.line.Count; i++)
                {
                    if (UnderFootbridge(road, ribbon.line, i, footbridges)) continue;
                    for (int j = 0; j + 1 < lanes.Length; j++)
                    {
                        var a0 = ribbon.Point(i, lanes[j]);
                        var b0 = ribbon.Point(i + 1, lanes[j]);
                        var a1 = ribbon.Point(i, lanes[j + 1]);
                        var b1 = ribbon.Point(i + 1, lanes[j + 1]);
                        m.GroundY = Mathf.Min(a0.y, b1.y) - 0.1f;
                        m.TopY = Mathf.Max(a0.y, b1.y) + 0.1f;
                        m.Quad(a0, b0, b1, a1, Vector3.up, b0 - a0);
                    }
                }
                if (!string.IsNullOrEmpty(road.Markings)) RoadMarkings(m, road, ribbon.line, ribbon.Point);
            }
        }

        /// <summary>Yellow centre lines and white edge lines painted along a road.</summary>
        static void RoadMarkings(BuildingMesh m, SiteRoad road, List<Vector2> line, Func<int, float, float, Vector3> at)
        {
            float half = road.Width / 2f;
            var yellow = new Color(0.86f, 0.7f, 0.2f);
            var white = new Color(0.9f, 0.9f, 0.87f);
            // Stripe edges are in metres divided by half the width, giving -1..1 offsets. For
            // width 6: yellow lines from 0.05 to 0.15 m either side of the centre, white lines
            // from 0.25 to 0.35 m inside each edge.
            var stripes = new List<(float from, float to, Color color)>
            {
                (-0.15f / half, -0.05f / half, yellow),
                (0.05f / half, 0.15f / half, yellow),
                (-(half - 0.25f) / half, -(half - 0.35f) / half, white),
                ((half - 0.35f) / half, (half - 0.25f) / half, white),
            };
            m.Weathering = 0.3f;
            for (int s = 0; s + 1 < line.Count; s++)
            {
                foreach (var (from, to, color) in stripes)
                {
                    m.Use(color, Surface.Paint, 0.3f);
                    // Every stripe is drawn per centre-line segment, lifted 0.03 m, with its
                    // texture direction along the segment.
                    var a0 = at(s, from, 0.03f);
                    var a1 = at(s, to, 0.03f);
                    var b0 = at(s + 1, from, 0.03f);
                    var b1 = at(s + 1, to, 0.03f);
                    m.Quad(a0, b0, b1, a1, Vector3.up, b0 - a0);
                }
            }
        }

        /// <summary>Grass tufts scattered along a road, mostly on the crown and the verges; seeded by the road so they stay put.</summary>
        static void GravelTufts(BuildingMesh m, SiteRoad road, Func<float, float, float> groundY)
        {
            // Seeding from the road id (masked non-negative) repeats the same draws every build.
            // Any change to the order of random calls below moves every tuft.
            var random = new System.Random((int)Hash(road.Id) & int.MaxValue);
            float R(float lo, float hi) => lo + (float)random.NextDouble() * (hi - lo);
            var line = road.Smoothed(1.5f);
            m.Seed = 0.29f;
            m.Weathering = 0f;
            m.PatternOrigin = Vector3.zero;
            m.PatternScale = Vector2.one;
            var tints = new[]
            {
                new Color(0.66f, 0.58f, 0.4f),
                new Color(0.58f, 0.52f, 0.36f),
                new Color(0.5f, 0.52f, 0.34f),
            };
            // End points are skipped because the tangent needs both neighbours, and half the
            // remaining points are skipped at random.
            for (int i = 1; i + 1 < line.Count; i++)
            {
                if (random.NextDouble() > 0.5) continue;
                var dir = (line[i + 1] - line[i - 1]).normalized;
                var side = new Vector2(-dir.y, dir.x);
                float half = road.Width / 2f;
                // 60% of tufts go within 0.25 m of the crown; the rest go on a random side,
                // 0.05–0.35 m inside the edge.
                float off = random.NextDouble() < 0.6
                    ? R(-0.25f, 0.25f)
                    : (random.NextDouble() < 0.5 ? -1 : 1) * R(half - 0.35f, half - 0.05f);
                var q = line[i] + side * off + dir * R(-0.7f, 0.7f);
                float g = groundY(q.x, q.y);
                // Roots sit 0.02 m below the ground and are jittered ±0.7 m along the road.
                var root = SiteFrame.ToUnity(q.x, g - 0.02f, q.y);
                float height = R(0.15f, 0.4f);
                m.GroundY = g;
                m.TopY = g + height;
                m.Use(tints[random.Next(tints.Length)], Surface.Paint, 0f);
                // Five blades per tuft lean in random directions by 0.05–0.18 m, each 60–100% of
                // the tuft height.
                for (int blade = 0; blade < 5; blade++)
                {
                    float ang = R(0f, Mathf.PI * 2f);
                    var lean = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * R(0.05f, 0.18f);
                    var width = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 0.012f;
                    var tip = root + Vector3.up * height * R(0.6f, 1f) + lean;
                    var left = root - width;
                    var right = root + width;
                    var normal = Vector3.Cross(right - left, tip - left).normalized;
                    // Each blade is emitted twice with opposite winding and normal, so it shows
                    // from both sides.
                    m.Triangle(left, right, tip, normal, right - left);
                    m.Triangle(right, left, tip, -normal, left - right);
                }
            }
        }
    }
}
