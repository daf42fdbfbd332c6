/*
 * Turns a lot's footprint into building geometry by writing walls, roofs, openings and yard
 * fittings into one shared BuildingMesh. Sizes for walls, bands, piers and paving come in
 * plan-local coordinates and pass through P. Openings, tanks, pipes and roofs take world-space
 * points and directions. Before each group of faces, a Mesh.Use call sets the colour and surface
 * the following pieces are drawn with. Most pieces also set Mesh.TopY to their highest point.
 * Terrain height always comes from the Ground callback, so anything that rests on the ground
 * samples it where it stands. Size and colour choices can be drawn from the shared Random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    // The lot's plan-local frame — the one grid everything modelled is measured against.
    //   Along   unit, along the street/W edge  — a decal's u
    //   Up      straight up, the decal v
    //   OutZ    unit away from the lot (+Z faces the lane/planter)
    //   Across  = Cross(Along, OutZ)
    // Buildings model in this frame and it is mapped back to world by the acquired rotation;
    // every decal and wall lands where it was placed regardless of orientation.
    public sealed class BuildingKit
    {
        /// <summary>
        /// The shared output that every method below appends to. Calls from different pieces land
        /// in the same mesh in the order they are made.
        /// </summary>
        public readonly BuildingMesh Mesh;
        /// <summary>
        /// Not readonly, so callers can swap in another footprint between pieces. Every later call
        /// to P and every use of Along or Across then follows the new plan.
        /// </summary>
        public Footprint Plan;
        /// <summary>
        /// The single source of randomness for Range and Pick. Reusing the same seed and the same
        /// order of calls reproduces the same building.
        /// </summary>
        public readonly System.Random Random;
        /// <summary>
        /// Maps a world point to the terrain height under it. Only the point's x and z matter to
        /// the callers, which overwrite y with the result.
        /// </summary>
        public readonly Func<Vector3, float> Ground;

        // One step's horizontal run.
        public const float StepDepth = 0.28f;

        public Look Look = Look.None;

        /// <summary>
        /// Only stores the four collaborators and draws nothing. Every piece is added later by
        /// explicit calls.
        /// </summary>
        public BuildingKit(BuildingMesh mesh, Footprint plan, System.Random random, Func<Vector3, float> ground)
        {
            Mesh = mesh;
            Plan = plan;
            Random = random;
            Ground = ground;
        }

        // Local (along, up-weighted, out) -> world. Y is a height, not a coordinate, because a
        // step up or a raised roof says nothing about which way the building faces.
        public Vector3 P(float x, float y, float z) => Plan.P(x, y, z);

        /// <summary>
        /// A uniform float from min up to max, scaled from NextDouble. For example, Range(2, 4)
        /// with a draw of 0.25 gives 2.5.
        /// </summary>
        public float Range(float min, float max) => min + (float)Random.NextDouble() * (max - min);
        /// <summary>
        /// Each element is equally likely, because Random.Next(n) returns an index from 0 to n-1.
        /// </summary>
        public T Pick<T>(params T[] options) => options[Random.Next(options.Length)];

        // The lowest terrain under the footprint's perimeter. Walls built down to this never
        // leave their base in the air over a bank, and never need to be raised to hide it.
        public float LowestGround(float halfLength, float halfWidth)
        {
            // Seeding with the centre means a footprint whose edges all sit higher than its middle
            // still reports the centre's height.
            float lowest = Ground(P(0, 0, 0));
            // Samples fall roughly every half metre, which is two per metre of half-size. With
            // halfLength 3 and halfWidth 1.5, there are 6 along intervals and 3 across intervals.
            int alongSamples = Mathf.Max(1, Mathf.CeilToInt(halfLength * 2));
            int acrossSamples = Mathf.Max(1, Mathf.CeilToInt(halfWidth * 2));
            for (int i = 0; i <= alongSamples; i++)
            {
                float x = Mathf.Lerp(-halfLength, halfLength, (float)i / alongSamples);
                lowest = Mathf.Min(lowest, Ground(P(x, 0, -halfWidth)), Ground(P(x, 0, halfWidth)));
            }
            // Starts at 1 and stops before acrossSamples because the along loop already sampled
            // the four corners. In the 3 by 1.5 example this adds only z = -0.5 and 0.5 on each
            // end, for 19 samples in all.
            for (int i = 1; i < acrossSamples; i++)
            {
                float z = Mathf.Lerp(-halfWidth, halfWidth, (float)i / acrossSamples);
                lowest = Mathf.Min(lowest, Ground(P(-halfLength, 0, z)), Ground(P(halfLength, 0, z)));
            }
            return lowest;
        }

        // ---- reusable structural moves ----

        // Four panelled walls around an along/across box, leaving out any face named in skip.
        // TopY lands on the roof the walls sit under so the decal vcurve clamps to a real roof.
        public void Walls(float x0, float x1, float z0, float z1, float y0, float y1, BoxFace skip = BoxFace.None)
        {
            // The four base corners are taken at height zero in the plan, and each face is lifted
            // to y0 and y1 with world-up offsets.
            Mesh.TopY = y1;
            Vector3 a = P(x0, 0, z0), b = P(x1, 0, z0), c = P(x1, 0, z1), d = P(x0, 0, z1);
            Vector3 lo = Vector3.up * y0, hi = Vector3.up * y1;
            // Each face runs counter-clockwise around a, b, c, d and passes its own outward normal
            // and a horizontal u direction. BoxFace flags can be OR-combined to drop several faces
            // at once.
            if ((skip & BoxFace.NegZ) == 0) Mesh.Quad(a + lo, b + lo, b + hi, a + hi, -Plan.Across, Plan.Along);
            if ((skip & BoxFace.PosX) == 0) Mesh.Quad(b + lo, c + lo, c + hi, b + hi, Plan.Along, Plan.Across);
            if ((skip & BoxFace.PosZ) == 0) Mesh.Quad(c + lo, d + lo, d + hi, c + hi, Plan.Across, Plan.Along);
            if ((skip & BoxFace.NegX) == 0) Mesh.Quad(d + lo, a + lo, a + hi, d + hi, -Plan.Along, Plan.Across);
        }

        // Gable end walls on the two short sides: a triangle from the eave line up to the ridge,
        // so the roof does not float above the walls beneath it.
        public void GableWalls(float x0, float x1, float z0, float z1, float y1, float ridgeY)
        {
            // The ridge peak sits over the midpoint between z0 and z1, so the gable is symmetric
            // only when the ridge runs down the middle of the box.
            float zc = (z0 + z1) / 2;
            Mesh.TopY = ridgeY;
            // The pitched roof's own faces butt onto these, so its soffit edges land exactly on
            // the triangle's two corners — no squared-off corner of wall to hang below them.
            Mesh.Triangle(P(x0, y1, z0), P(x0, y1, z1), P(x0, ridgeY, zc), -Plan.Along, Plan.Across);
            // Same triangle at the x1 end, facing +Along. Together the two close the gap between
            // eave height y1 and ridgeY that Walls leaves open.
            Mesh.Triangle(P(x1, y1, z0), P(x1, y1, z1), P(x1, ridgeY, zc), Plan.Along, Plan.Across);
        }

        // Both long walls run independently to their own top, so a flat roof deck can stand
        // level while the wall beneath it does not — which is what a building cut into a bank
        // needs, where the ground climbs a different amount under each wall.
        public void SlopedWalls(float x0, float x1, float z0, float z1, float y0, float top0, float top1)
        {
            // TopY takes the taller of the two wall tops, so decals on either wall clamp to the
            // higher edge.
            Mesh.TopY = Mathf.Max(top0, top1);
            Mesh.Quad(P(x0, y0, z0), P(x1, y0, z0), P(x1, top0, z0), P(x0, top0, z0), -Plan.Across, Plan.Along);
            Mesh.Quad(P(x0, y0, z1), P(x1, y0, z1), P(x1, top1, z1), P(x0, top1, z1), Plan.Across, Plan.Along);
            // The end walls are four-point faces whose top edge slants from top0 at z0 to top1 at
            // z1. They meet both long walls exactly, with no gap or overlap at the corners.
            Mesh.Quad(P(x0, y0, z0), P(x0, y0, z1), P(x0, top1, z1), P(x0, top0, z0), -Plan.Along, Plan.Across);
            Mesh.Quad(P(x1, y0, z0), P(x1, y0, z1), P(x1, top1, z1), P(x1, top0, z0), Plan.Along, Plan.Across);
        }

        // Proud quoins down all four corners of a box.
        public void CornerTrim(float x0, float x1, float z0, float z1, float y0, float y1, Color paint, float size = 0.16f)
            => CornerTrim(new (float, float)[] { (x0, z0), (x1, z0), (x1, z1), (x0, z1) }, y0, y1, paint, size);

        // Quoins at any set of corners, which is what an L- or T-shaped footprint needs now
        // that its notched corners are ruled out.
        public void CornerTrim(IEnumerable<(float, float)> corners, float y0, float y1, Color paint, float size = 0.16f)
        {
            // One paint is set for every corner, so the quoins all match whatever follows. The
            // caller must set the material again for later pieces.
            Mesh.Use(paint, Surface.Paint);
            foreach (var (x, z) in corners)
            {
                Vector3 o = P(x, y0, z);
                // Each quoin is a box centred at mid-height whose half-extents are size/2 along
                // both plan axes. It spans y0 to y1 and stands half its width proud of each wall
                // face it straddles.
                Mesh.Box(o + Vector3.up * (y1 - y0) / 2f, Plan.Along * size / 2f, Vector3.up * (y1 - y0) / 2f, Plan.Across * size / 2f);
            }
        }

        // A full-span horizontal band: a stringcourse, fascia, or coping.
        public void Band(float x0, float x1, float z0, float z1, float y0, float y1, float proud, Color paint, Surface surface = Surface.Paint)
        {
            Mesh.Use(paint, surface);
            Mesh.TopY = y1;
            // The proud amount widens the band on every horizontal side but never its height. A
            // band from x 0 to 4 with proud 0.05 is 4.1 long, centred at x 2.
            Mesh.Box(P((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2), Plan.Along * ((x1 - x0) / 2 + proud), Vector3.up * (y1 - y0) / 2, Plan.Across * ((z1 - z0) / 2 + proud));
        }

        // A window on a wall face: a face-to-face pane, a trim frame standing proud of the wall,
        // a cill ledge, and optional plank shutters either side. sill is the centre of the pane
        // at the sill line; outward is the unit normal it looks out along.
        public void Window(Vector3 sill, Vector3 outward, float width, float height, Color trim,
            bool mullions = true, Color? shutters = null)
        {
            // The horizontal axis across the opening, taken from up and the outward normal.
            // Outward should therefore be horizontal for the pane to stand upright.
            Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
            Vector3 top = sill + Vector3.up * height;
            Mesh.TopY = top.y;

            Mesh.Use(Palette.Glass, Surface.Glass, 0.10f);
            // The pane sits 25 mm in front of the point given, so it does not coincide with a wall
            // face drawn at the same plane.
            Vector3 o = outward * 0.025f;
            Mesh.Quad(sill - across * width / 2 + o, sill + across * width / 2 + o,
                top + across * width / 2 + o, top - across * width / 2 + o, outward, across);

            // Head, drip, jambs, cill.
            Mesh.Use(trim, Surface.Paint, 0.3f);
            Vector3 up = Vector3.up;
            // Head, then a wider drip 0.13 above the top that overhangs 30 mm further each side.
            // The jambs follow, centred 55 mm outside the pane edge so their 110 mm width just
            // meets it.
            Mesh.Beam(top - across * (width / 2 + 0.11f) + up * 0.055f, top + across * (width / 2 + 0.11f) + up * 0.055f, 0.11f, 0.11f, up);
            Mesh.Beam(top - across * (width / 2 + 0.11f + 0.03f) + up * 0.13f, top + across * (width / 2 + 0.11f + 0.03f) + up * 0.13f, 0.17f, 0.04f, up);
            Mesh.Beam(sill - across * (width / 2 + 0.055f), top - across * (width / 2 + 0.055f), 0.11f, 0.11f, outward);
            Mesh.Beam(sill + across * (width / 2 + 0.055f), top + across * (width / 2 + 0.055f), 0.11f, 0.11f, outward);
            // The cill is 0.21 deep, 40 mm wider each side than the head, and sits 30 mm below the
            // sill line so it reads as a ledge under the frame.
            Mesh.Beam(sill - across * (width / 2 + 0.11f + 0.04f) - up * 0.03f, sill + across * (width / 2 + 0.11f + 0.04f) - up * 0.03f, 0.21f, 0.06f, up);

            if (mullions)
            {
                // Glazing bars split the pane into quarters: one horizontal bar at half height and
                // one vertical bar down the centre from sill to top.
                Vector3 mid = sill + Vector3.up * height * 0.5f;
                Mesh.Beam(mid - across * width / 2, mid + across * width / 2, 0.07f, 0.06f, up);
                Mesh.Beam(sill, top, 0.035f, 0.066f, outward);
            }

            if (shutters.HasValue)
            {
                Mesh.Use(shutters.Value, Surface.Planks, 0.4f);
                // Each shutter is 45% of the pane width, so a pair covers 90% of it when imagined
                // closed. Shutters are always drawn open against the wall.
                float panel = width * 0.45f;
                foreach (float side in new[] { -1, 1 })
                {
                    // The shutter centre sits past the drip's outer edge (width/2 + 0.14) by half
                    // a panel, so it clears the trim. It is 30 mm proud of the sill point, at
                    // mid-height of the opening.
                    Vector3 c = sill + across * side * (width / 2 + 0.11f + 0.03f + panel / 2) + Vector3.up * height / 2 + outward * 0.03f;
                    Mesh.Box(c, across * panel / 2, Vector3.up * height / 2, outward * 0.025f);
                }
            }
        }

        // A run of fixed mullion glazing: one wide pane, a frame of vertical members, and
        // optionally a transom across it.
        public void Glazing(Vector3 sill, Vector3 outward, float width, float height, Color frame,
            int columns = 1, bool transom = true, bool frosted = false, Surface glass = Surface.Glass)
        {
            // As in Window, across comes from up and outward, so a horizontal outward keeps the
            // glazing vertical.
            Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
            Vector3 top = sill + Vector3.up * height;
            Mesh.TopY = top.y;

            // A frosted run swaps only the colour for a fixed grey. The surface still comes from
            // the glass parameter.
            Mesh.Use(frosted ? new Color(0.74f, 0.76f, 0.76f) : Palette.Glass, glass, 0.10f);
            Vector3 o = outward * 0.02f;
            Mesh.Quad(sill - across * width / 2 + o, sill + across * width / 2 + o,
                top + across * width / 2 + o, top - across * width / 2 + o, outward, across);

            Mesh.Use(frame, Surface.Paint, 0.15f);
            // Head and cill members are centred 40 mm above the top and 40 mm below the sill, so
            // they frame the pane without covering it.
            Mesh.Beam(top - across * (width / 2 + 0.08f) + Vector3.up * 0.08f / 2, top + across * (width / 2 + 0.08f) + Vector3.up * 0.08f / 2, 0.07f, 0.08f, Vector3.up);
            Mesh.Beam(sill - across * (width / 2 + 0.08f) - Vector3.up * 0.08f / 2, sill + across * (width / 2 + 0.08f) - Vector3.up * 0.08f / 2, 0.10f, 0.08f, Vector3.up);
            // Draws columns + 1 uprights spread evenly from 40 mm outside one edge to 40 mm
            // outside the other. With columns 3 and width 3, they fall 1.027 apart.
            for (int i = 0; i <= columns; i++)
            {
                Vector3 p = sill + across * Mathf.Lerp(-width / 2 - 0.04f, width / 2 + 0.04f, (float)i / columns);
                // The two outer uprights are heavier (80 mm, full depth) than the inner ones (50
                // mm, 86% depth), so the ends read as the main frame.
                float thick = (i == 0 || i == columns) ? 0.08f : 0.05f;
                Mesh.Beam(p, p + Vector3.up * height, thick, 0.07f * (i == 0 || i == columns ? 1 : 0.86f), outward);
            }
            if (transom)
            {
                // The transom sits at 76% of the height, leaving a shallow upper light above it.
                Vector3 t = sill + Vector3.up * height * 0.76f;
                Mesh.Beam(t - across * width / 2, t + across * width / 2, 0.05f, 0.0602f, Vector3.up);
            }
        }

        // The field tent: four steel uprights carrying a fabric pyramid, with a short skirt
        // hanging from each eave edge.
        public void CanopyTent(Vector3 groundCenter, Vector3 facing, float size, float eaveHeight, Color fabric)
        {
            // Facing is flattened and renormalised, so a tilted direction still gives an upright
            // tent square to the ground.
            Vector3 f = new Vector3(facing.x, 0, facing.z).normalized;
            Vector3 s = Vector3.Cross(Vector3.up, f);
            float end = size / 2;
            Mesh.TopY = groundCenter.y + eaveHeight + size * 0.22f;

            // The uprights are structure, not fabric: a steel tube carrying the spreader.
            Mesh.Use(new Color(0.35f, 0.33f, 0.3f), Surface.Metal, 0.2f);
            // The four uprights stand 0.1 in from each corner on both axes, so they sit just
            // inside the fabric's eave edge.
            foreach (var (sx, sz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                Mesh.Beam(groundCenter + f * sx * (end - 0.1f) + s * sz * (end - 0.1f),
                    groundCenter + f * sx * (end - 0.1f) + s * sz * (end - 0.1f) + Vector3.up * eaveHeight, 0.06f, 0.06f, f);

            // Four triangular panels from the eave corners to the apex, faced both ways.
            Mesh.Use(fabric, Surface.Paint, 0.15f);
            // The apex rises 22% of the tent's size above the eave. A 4 m tent with a 2.2 m eave
            // peaks at 3.08 m.
            Vector3 apex = groundCenter + Vector3.up * (eaveHeight + size * 0.22f);
            // The corners go round in order, so each panel runs between consecutive corners and
            // the last wraps back to the first with % 4.
            var corners = new[] { f * -end + s * -end, f * end + s * -end, f * end + s * end, f * -end + s * end };
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = groundCenter + corners[i] + Vector3.up * eaveHeight;
                Vector3 q = groundCenter + corners[(i + 1) % 4] + Vector3.up * eaveHeight;
                Vector3 midEdge = (p + q) / 2 - groundCenter;
                midEdge.y = 0;
                // Each panel is emitted twice with opposite normals, so the fabric shows from
                // inside the tent as well as outside.
                Mesh.Triangle(p, q, apex, midEdge.normalized + Vector3.up, q - p);
                Mesh.Triangle(p, q, apex, -midEdge.normalized - Vector3.up, q - p);
                // The skirt: a quad each way, hanging below the eave edge.
                Vector3 fall = Vector3.up * 0.22f;
                // The skirt drops 0.22 below each eave edge and is likewise drawn both ways round.
                Mesh.Quad(p, q, q - fall, p - fall, midEdge, q - p);
                Mesh.Quad(p, q, q - fall, p - fall, -midEdge, q - p);
            }
        }

        /// <summary>
        /// A plank leaf set slightly proud of the wall, an optional glazed light, a painted head
        /// and jambs, and a small metal handle.
        /// </summary>
        public void Door(Vector3 bottom, Vector3 outward, float width, float height, Color paint, Color trim, bool glazed = false)
        {
            Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
            Mesh.TopY = bottom.y + height;

            Mesh.Use(paint, Surface.Planks, 0.35f);
            // The leaf's centre is 20 mm out and its half-depth is 30 mm, so its back face sits 10
            // mm behind the bottom point.
            Mesh.Box(bottom + Vector3.up * height / 2 + outward * 0.02f, across * width / 2, Vector3.up * height / 2, outward * 0.03f);

            if (glazed)
            {
                Mesh.Use(Palette.Glass, Surface.Glass, 0.1f);
                // The light spans from 55% to 90% of the door's height and 64% of its width, 60 mm
                // out so it sits in front of the leaf's face.
                Vector3 lo = bottom + Vector3.up * height * 0.55f + outward * 0.06f;
                Vector3 hi = bottom + Vector3.up * height * 0.9f + outward * 0.06f;
                float half = width * 0.32f;
                Mesh.Quad(lo - across * half, lo + across * half, hi + across * half, hi - across * half, outward, across);
            }

            Mesh.Use(trim, Surface.Paint, 0.3f);
            Vector3 head = bottom + Vector3.up * height;
            // The head is 120 mm wider than the opening on each side. Its centre is 60 mm above
            // the top, so its underside meets the leaf's top edge.
            Mesh.Beam(head - across * (width / 2 + 0.12f) + Vector3.up * 0.06f, head + across * (width / 2 + 0.12f) + Vector3.up * 0.06f, 0.12f, 0.12f, Vector3.up);
            Mesh.Beam(bottom - across * (width / 2 + 0.06f), head - across * (width / 2 + 0.06f), 0.12f, 0.12f, outward);
            Mesh.Beam(bottom + across * (width / 2 + 0.06f), head + across * (width / 2 + 0.06f), 0.12f, 0.12f, outward);

            Mesh.Use(new Color(0.35f, 0.3f, 0.22f), Surface.Metal, 0.3f);
            // The handle sits 1.0 m above the bottom, 38% of the width from centre toward +across.
            // It is a 60 mm cube, 80 mm proud.
            Mesh.Box(bottom + across * (width * 0.38f) + Vector3.up * 1.0f + outward * 0.08f, across * 0.03f, Vector3.up * 0.03f, outward * 0.03f);
        }

        // Hanging-rail agricultural barn doors: a slab with a braced frame carried on a track.
        public void BarnDoor(Vector3 bottom, Vector3 outward, float width, float height, Color paint, Color trim)
        {
            // Same across axis as Door. The slab is 50 mm out from the bottom point with a 40 mm
            // half-depth.
            Vector3 across = Vector3.Cross(Vector3.up, outward).normalized;
            Mesh.TopY = bottom.y + height;

            Mesh.Use(paint, Surface.Planks, 0.5f);
            Vector3 face = bottom + Vector3.up * height / 2 + outward * 0.05f;
            Mesh.Box(face, across * width / 2, Vector3.up * height / 2, outward * 0.04f);

            Mesh.Use(trim, Surface.Paint, 0.45f);
            Vector3 o = outward * 0.1f;
            // The frame corners sit 100 mm in from the slab's top and bottom edges. They are 100
            // mm out, in front of the slab's 90 mm face.
            Vector3 l = bottom + o - across * width / 2 + Vector3.up * 0.1f;
            Vector3 r = bottom + o + across * width / 2 + Vector3.up * 0.1f;
            Vector3 lt = l + Vector3.up * (height - 0.2f);
            Vector3 rt = r + Vector3.up * (height - 0.2f);
            Mesh.Beam(l, r, 0.14f, 0.05f, outward);
            Mesh.Beam(lt, rt, 0.14f, 0.05f, outward);
            Mesh.Beam(l, lt, 0.14f, 0.05f, outward);
            Mesh.Beam(r, rt, 0.14f, 0.05f, outward);
            // The diagonal brace runs from the lower left corner to the upper right, pulled 100 mm
            // in from each side so its ends land on the uprights.
            Mesh.Beam(l + across * 0.1f, rt - across * 0.1f, 0.13f, 0.05f, outward);

            Mesh.Use(Palette.Pipe, Surface.Metal, 0.6f);
            // The track sits 0.32 above the frame top and runs past each side of the door by 55%
            // of its width. For a 3 m door it is 6.3 m long.
            Mesh.Beam(lt + Vector3.up * 0.32f - across * width * 0.55f, rt + Vector3.up * 0.32f + across * width * 0.55f, 0.08f, 0.1f, Vector3.up);
        }

        // A double pitch roof over a box: ridge down the length, each slope clad in ridged
        // sheeting with a soffit underneath and a fascia edge, open ends. An optional stir-off
        // sags the ridge toward both ends, which is what corrugated barn steel does under its
        // own weight and a ridge that runs perfectly straight never reads as.
        public void GableRoof(Vector3 center, Vector3 ra, Vector3 rc, float halfLength, float halfWidth,
            float eaveY, float ridgeY, Color paint, float thickness = 0.14f, float sag = 0.1f, bool ridgeCap = true,
            Surface surface = Surface.CorrugatedRoof, Color? soffit = null, Color? fascia = null)
        {
            Vector3 Q(float a, float y, float u) => center + ra * a + rc * u + Vector3.up * y;

            // Enough quads along the length that the stir-off is a curve of points rather than a
            // kink at the middle, and that the vcurve over the sheeting is a real curve too.
            int segments = Mathf.Max(1, Mathf.RoundToInt(halfLength * 2 / 2.2f));
            Mesh.TopY = ridgeY;
            // Segments are about 2.2 m long. A roof 10 m long gives round(10 / 2.2) = 5 segments;
            // any roof shorter than about 3.3 m gets just one.
            for (int seg = 0; seg < segments; seg++)
            {
                float ta = (float)seg / segments, tb = (float)(seg + 1) / segments;
                float a0 = Mathf.Lerp(-halfLength, halfLength, ta), a1 = Mathf.Lerp(-halfLength, halfLength, tb);
                // The drop follows a half sine over the length: zero at both ends and equal to sag
                // at mid-length. With sag 0.1 and 5 segments, the drops at the segment ends are 0,
                // 0.059, 0.095, 0.095, 0.059 and 0.
                float s0 = Mathf.Sin(Mathf.PI * ta) * sag, s1 = Mathf.Sin(Mathf.PI * tb) * sag;
                foreach (float side in new[] { -1, 1 })
                {
                    // The eaves drop half as much as the ridge at the same point, so the pitch of
                    // each slope changes little along the sag.
                    Vector3 eaveA = Q(a0, eaveY - s0 * 0.5f, side * halfWidth);
                    Vector3 eaveB = Q(a1, eaveY - s1 * 0.5f, side * halfWidth);
                    Vector3 ridgeA = Q(a0, ridgeY - s0, 0), ridgeB = Q(a1, ridgeY - s1, 0);
                    Vector3 down = Vector3.up * thickness;
                    // The slope normal leans up and toward its own side. It is not normalised
                    // here, so only its direction matters to the mesh.
                    Vector3 outward = Vector3.up + rc * side;

                    // Sheeting face, butting onto the wall heads so the vcurve can read the top edge.
                    Mesh.Use(paint, surface);
                    Mesh.Quad(eaveA, eaveB, ridgeB, ridgeA, outward, ra);

                    // The soffit: the same face set down by the thickness, facing down.
                    Mesh.Use(soffit ?? Palette.Deck * 0.8f, Surface.Planks, 0.3f);
                    Mesh.Quad(eaveA - down, eaveB - down, ridgeB - down, ridgeA - down, -outward, ra);

                    Mesh.Use(fascia ?? Palette.Trim, Surface.Paint, 0.4f);
                    // The fascia is a vertical strip down the eave edge by the roof thickness,
                    // facing straight out to the side.
                    Mesh.Quad(eaveA, eaveB, eaveB - down, eaveA - down, rc * side, ra);
                    // Verge boards up the two sloped ends.
                    if (seg == 0) Mesh.Quad(eaveA, ridgeA, ridgeA - down, eaveA - down, -ra, rc);
                    // Verge boards close only the first and last segments, one for each side, so
                    // interior segment joints stay open to each other.
                    if (seg == segments - 1) Mesh.Quad(eaveB, ridgeB, ridgeB - down, eaveB - down, ra, rc);
                }
                if (ridgeCap)
                {
                    Mesh.Use(paint * 0.85f, Surface.Metal);
                    Mesh.Beam(Q(a0, ridgeY - s0 + 0.03f, 0), Q(a1, ridgeY - s1 + 0.03f, 0), 0.34f, 0.1f, Vector3.up);
                }
            }
        }

        // A four-sided roof over a box: two trapezoidal slopes along the length and two
        // triangular hips at the ends, where the ridge line is shorter than the eave.
        // When halfWidth exceeds halfLength there is no ridge at all and it is just a pyramid.
        public void HipRoof(Vector3 center, Vector3 ra, Vector3 rc, float halfLength, float halfWidth,
            float eaveY, float ridgeY, Color paint, float thickness = 0.15f, Surface surface = Surface.CorrugatedRoof,
            Color? soffit = null, Color? fascia = null)
        {
            // The hips take halfWidth off each end of the length. A 4 by 3 half-size box has a 2 m
            // ridge from -1 to 1, and any box at least as wide as it is long gets a single apex
            // point.
            float ridgeHalf = Mathf.Max(0f, halfLength - halfWidth);
            Vector3 Q(float a, float y, float j) => center + ra * a + rc * j + Vector3.up * y;
            Vector3 ridgeL = Q(-ridgeHalf, ridgeY, 0);
            Vector3 ridgeR = Q(ridgeHalf, ridgeY, 0);
            Vector3 frontL = Q(-halfLength, eaveY, -halfWidth);
            Vector3 frontR = Q(halfLength, eaveY, -halfWidth);
            Vector3 backR = Q(halfLength, eaveY, halfWidth);
            Vector3 backL = Q(-halfLength, eaveY, halfWidth);
            Vector3 down = Vector3.up * thickness;

            Mesh.TopY = ridgeY;
            // Each slope is a sheeted face, then the same outline dropped by the thickness and
            // facing down. A fascia strip follows along the first two points, which are always the
            // eave edge in the calls below.
            void Slope(Vector3[] points, Vector3 outward, Vector3 u)
            {
                Mesh.Use(paint, surface);
                Mesh.Face(points, outward, u);
                Vector3[] under = new Vector3[points.Length];
                for (int i = 0; i < points.Length; i++) under[i] = points[i] - down;
                Mesh.Use(soffit ?? Palette.Deck * 0.8f, Surface.Planks, 0.3f);
                Mesh.Face(under, -outward, u);
                Mesh.Use(fascia ?? Palette.Trim, Surface.Paint, 0.4f);
                // The fascia normal is the slope's normal with its vertical part removed, so the
                // strip faces horizontally out from the eave.
                Mesh.Quad(points[0], points[1], points[1] - down, points[0] - down,
                    outward - Vector3.up * Vector3.Dot(outward, Vector3.up), u);
            }

            // Two long.
            if (ridgeHalf > 0.01f)
            {
                // With a real ridge the two long slopes are trapezoids whose top edge is the ridge
                // line, listed eave first so the fascia lands on the eave.
                Slope(new[] { backL, backR, ridgeR, ridgeL }, Vector3.up + rc, ra);
                Slope(new[] { frontL, frontR, ridgeR, ridgeL }, Vector3.up - rc, ra);
            }
            else
            {
                // With no ridge, ridgeL and ridgeR coincide, so the long sides become triangles to
                // the single apex.
                Slope(new[] { backL, backR, ridgeL }, Vector3.up + rc, ra);
                Slope(new[] { frontL, frontR, ridgeL }, Vector3.up - rc, ra);
            }
            // Two short: the hips.
            Slope(new[] { frontL, backL, ridgeL }, Vector3.up - ra, rc);
            Slope(new[] { frontR, backR, ridgeR }, Vector3.up + ra, rc);

            // The metal caps cover the ridge, if any, plus four hip lines from each eave corner to
            // its ridge end. They sit 40 mm above the roof so they do not fight its surface.
            Mesh.Use(paint * 0.85f, Surface.Metal);
            Vector3 cap = Vector3.up * 0.04f;
            if (ridgeHalf > 0.01f) Mesh.Beam(ridgeL + cap, ridgeR + cap, 0.34f, 0.1f, Vector3.up);
            Mesh.Beam(frontL + cap, ridgeL + cap, 0.3f, 0.09f, Vector3.up);
            Mesh.Beam(backL + cap, ridgeL + cap, 0.3f, 0.09f, Vector3.up);
            Mesh.Beam(frontR + cap, ridgeR + cap, 0.3f, 0.09f, Vector3.up);
            Mesh.Beam(backR + cap, ridgeR + cap, 0.3f, 0.09f, Vector3.up);
        }

        // A single lean-to slope over a box: one eave high, the other low, sloping straight
        // between them.
        public void ShedRoof(Vector3 center, Vector3 ra, Vector3 rc, float halfLength, float halfWidth,
            float lowY, float highY, Color paint, float thickness = 0.14f, Color? fascia = null)
        {
            // In this roof, i is the across offset: the low eave runs along -rc at lowY and the
            // high eave along +rc at highY.
            Vector3 Q(float a, float y, float i) => center + ra * a + rc * i + Vector3.up * y;
            // The four corners go low-left, low-right, high-right, high-left, one continuous loop
            // for the face below.
            Vector3 lowA = Q(-halfLength, lowY, -halfWidth), lowB = Q(halfLength, lowY, -halfWidth);
            Vector3 highA = Q(halfLength, highY, halfWidth), highB = Q(-halfLength, highY, halfWidth);
            Vector3 down = Vector3.up * thickness;

            Mesh.TopY = highY;
            Mesh.Use(paint, Surface.CorrugatedRoof);
            // The normal is mostly up, tipped a little toward the low side, which is the way the
            // sheeting falls.
            Mesh.Quad(lowA, lowB, highA, highB, Vector3.up - rc * 0.2f, ra);
            Mesh.Use(Palette.Deck * 0.8f, Surface.Planks, 0.3f);
            Mesh.Quad(lowA - down, lowB - down, highA - down, highB - down, -Vector3.up, ra);
            Mesh.Use(fascia ?? Palette.Trim, Surface.Paint, 0.4f);
            Mesh.Quad(lowA, lowB, lowB - down, lowA - down, -rc, ra);
            Mesh.Quad(highB, highA, highA - down, highB - down, rc, ra);
            // Fascia closes all four sides: the low edge, the high edge and the two sloping ends
            // between them.
            Mesh.Quad(lowA, highB, highB - down, lowA - down, -ra, rc);
            Mesh.Quad(lowB, highA, highA - down, lowB - down, ra, rc);
        }

        // Any footprint's roof: each edge of the outline slopes up to the outline inset by
        // inset, and the inset outline is capped with a flat top.
        public void OutlineHipRoof(List<Vector3> ring, float eaveY, float topY, float inset, Color paint,
            Vector3 u, float thickness = 0.15f, Surface surface = Surface.CorrugatedRoof,
            Color? fascia = null, Color? soffit = null)
        {
            // Offset runs with a negative distance, and its result is indexed in parallel with
            // ring, so each outer vertex pairs with the inner vertex of the same index.
            var inner = Footprint.Offset(ring, -inset);
            Vector3 down = Vector3.up * thickness;
            Mesh.TopY = topY;
            for (int i = 0; i < ring.Count; i++)
            {
                // j wraps to 0 on the last edge, so the outline closes back on its first point.
                int j = (i + 1) % ring.Count;
                Vector3 o0 = ring[i] + Vector3.up * eaveY, o1 = ring[j] + Vector3.up * eaveY;
                Vector3 i0 = inner[i] + Vector3.up * topY, i1 = inner[j] + Vector3.up * topY;
                Vector3 outward = Footprint.OutwardNormal(ring[i], ring[j]);
                Mesh.Use(paint, surface);
                // Each edge's slope is a quad from the two eave corners at eaveY up to the
                // matching inner corners at topY, leaning along the edge's outward normal.
                Mesh.Quad(o0, o1, i1, i0, Vector3.up + outward, o1 - o0);
                Mesh.Use(soffit ?? Palette.Deck * 0.8f, Surface.Planks, 0.3f);
                Mesh.Quad(o0 - down, o1 - down, i1 - down, i0 - down, -Vector3.up, o1 - o0);
                Mesh.Use(fascia ?? Palette.Trim, Surface.Paint, 0.4f);
                Mesh.Quad(o0, o1, o1 - down, o0 - down, outward, o1 - o0);
                Mesh.Use(paint * 0.85f, Surface.Metal);
                // The metal strip runs along each hip, from the outer corner to its inner corner,
                // 40 mm above the sheeting.
                Mesh.Beam(o0 + Vector3.up * 0.04f, i0 + Vector3.up * 0.04f, 0.3f, 0.09f, Vector3.up);
            }
            var top = new List<Vector3>(inner.Count);
            foreach (var p in inner) top.Add(p + Vector3.up * topY);
            Mesh.Use(paint * 0.95f, surface);
            // The flat cap reuses the triangulation of the inner outline and is shaded 5% darker
            // than the slopes. Its outline gets its own metal edging strips 30 mm up.
            Mesh.Face(top, Vector3.up, u, Footprint.Triangulate(inner));
            Mesh.Use(paint * 0.85f, Surface.Metal);
            for (int i = 0; i < top.Count; i++) Mesh.Beam(top[i] + Vector3.up * 0.03f, top[(i + 1) % top.Count] + Vector3.up * 0.03f, 0.22f, 0.07f, Vector3.up);
        }

        // A galvanised gutter trough along the eave and a square downspout down one corner.
        public void Gutter(Vector3 a, Vector3 b, Vector3 outward)
        {
            Mesh.Use(Palette.Galvanized, Surface.Metal, 0.5f);
            // The trough hangs 70 mm out from the eave line and 100 mm below it, so it sits under
            // the roof edge rather than through it.
            Vector3 o = outward.normalized * 0.07f - Vector3.up * 0.10f;
            Mesh.Beam(a + o, b + o, 0.13f, 0.11f, Vector3.up);
        }

        public void Downspout(Vector3 gutter, Vector3 wall, float bottomY, Vector3 outward)
        {
            Mesh.Use(Palette.Galvanized, Surface.Metal, 0.5f);
            // Outward is flattened, so only its horizontal heading sets which way the pipe steps
            // off the wall.
            Vector3 o = new Vector3(outward.x, 0, outward.z).normalized;
            Vector3 head = gutter - Vector3.up * 0.12f;
            // The pipe drops 0.12 below the gutter, then angles 0.45 down to a point 70 mm off the
            // wall position. From there it runs straight down.
            Vector3 bend = new Vector3(wall.x, head.y - 0.45f, wall.z) + o * 0.07f;
            // The vertical run ends 0.25 above bottomY, where the shoe begins.
            Vector3 foot = new Vector3(bend.x, bottomY + 0.25f, bend.z);
            Mesh.Beam(head, bend, 0.08f, 0.08f, Vector3.up);
            Mesh.Beam(bend, foot, 0.08f, 0.08f, o);
            // The shoe kicks out 0.3 from the wall and down 0.18, so it ends at 0.07 above
            // bottomY.
            Mesh.Beam(foot, foot + o * 0.3f - Vector3.up * 0.18f, 0.08f, 0.08f, Vector3.up);
        }

        public void Tank(Vector3 baseCenter, float radius, float height, Color paint, int segments, bool details, Vector3 front, Color? lid = null)
        {
            Mesh.TopY = baseCenter.y + height;
            // Ground is sampled only at the centre, so on a slope the plinth reaches 0.3 below
            // that single height and no further.
            float floor = Ground(baseCenter);
            Mesh.Use(Palette.Concrete, Surface.Concrete, 0.5f);
            // The plinth is 0.18 wider in radius than the tank and runs from below the ground to
            // 0.12 above the base, where the wall starts.
            Mesh.Cylinder(new Vector3(baseCenter.x, floor - 0.3f, baseCenter.z), baseCenter + Vector3.up * 0.12f,
                radius + 0.18f, segments, capTop: true);

            Mesh.Use(paint, Surface.TankWall);
            // The wall is open-ended because the plinth closes the bottom and the lid closes the
            // top.
            Mesh.Cylinder(baseCenter + Vector3.up * 0.12f, baseCenter + Vector3.up * height, radius, segments, capTop: false);

            Mesh.Use(paint * 0.9f, Surface.Metal);
            Mesh.Cylinder(baseCenter + Vector3.up * (height - 0.06f), baseCenter + Vector3.up * (height + 0.06f),
                radius + 0.05f, segments, capTop: false);

            // Domed lid: a single cone gives the readable tank profile without metal weather maths.
            float lidRise = radius * 0.16f;
            // The lid's apex rises by 16% of the radius plus 0.06. For a 2 m radius tank that is
            // 0.38 above the wall top.
            Vector3 lidCenter = baseCenter + Vector3.up * (height + lidRise + 0.06f);
            Mesh.Use(lid ?? paint * 0.92f, Surface.CorrugatedRoof);
            for (int i = 0; i < segments; i++)
            {
                // Lid points are offset by half a segment from angle zero, and each triangle spans
                // one segment's arc. With 12 segments each covers 30 degrees.
                float a = (i + 0.5f) * Mathf.PI * 2 / segments, b = (i + 1.5f) * Mathf.PI * 2 / segments;
                // The lid rim overhangs the wall by 80 mm and starts 20 mm above the wall top,
                // inside the thickness of the metal band.
                Vector3 p = baseCenter + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (radius + 0.08f) + Vector3.up * (height + 0.02f);
                Vector3 q = baseCenter + new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)) * (radius + 0.08f) + Vector3.up * (height + 0.02f);
                Vector3 outward = (p + q) / 2 - baseCenter;
                outward.y = 0;
                Mesh.Triangle(p, q, lidCenter, Vector3.up + outward.normalized, q - p);
            }

            // Without details the tank ends at its lid: no vent, outlet or ladder.
            if (!details) return;

            // A vent on the lid's apex.
            Mesh.Use(Palette.Galvanized, Surface.Metal, 0.5f);
            Mesh.Cylinder(lidCenter - Vector3.up * 0.05f, lidCenter + Vector3.up * 0.25f,
                radius * 0.08f + 0.08f, 8, capTop: true);
            Mesh.Cylinder(lidCenter + Vector3.up * 0.25f, lidCenter + Vector3.up * 0.32f,
                radius * 0.08f + 0.16f, 8, capTop: true);

            Vector3 f = new Vector3(front.x, 0, front.z).normalized;
            Vector3 s = Vector3.Cross(Vector3.up, f);
            Mesh.Use(Palette.Pipe, Surface.Metal, 0.4f);
            // The outlet leaves the wall on the front side at 0.35 height, set sideways by 30% of
            // the radius toward +s.
            Vector3 outlet = baseCenter + f * radius + Vector3.up * 0.35f + s * radius * 0.3f;
            Mesh.Beam(outlet - f * 0.1f, outlet + f * 0.7f, 0.12f, 0.12f, Vector3.up);
            Mesh.Use(new Color(0.6f, 0.2f, 0.16f), Surface.Paint, 0.3f);
            Mesh.Box(outlet + f * 0.45f + Vector3.up * 0.12f, f * 0.06f, Vector3.up * 0.04f, s * 0.14f);

            // Only tanks wider than 1.2 m radius get the ladder and roof hatch.
            if (radius > 1.2f)
            {
                Mesh.Use(Palette.Galvanized, Surface.Metal, 0.5f);
                // The ladder sits 0.6 radians round from the front, turned toward -s, and 0.2 out
                // from the wall.
                Vector3 top = baseCenter + (f * Mathf.Cos(0.6f) - s * Mathf.Sin(0.6f)) * (radius + 0.2f);
                Vector3 side = Vector3.Cross(Vector3.up, (top - baseCenter).normalized);
                float ladderHeight = height + 0.9f;
                foreach (float lateral in new[] { -0.22f, 0.22f })
                    Mesh.Beam(top + side * lateral, top + side * lateral + Vector3.up * ladderHeight, 0.05f, 0.05f, (top - baseCenter).normalized);
                // Rungs every 0.35 start at 0.35, and none is placed within 0.1 of the top. A 3 m
                // tank's 3.9 m ladder gets rungs from 0.35 up to 3.5.
                for (float step = 0.35f; step < ladderHeight - 0.1f; step += 0.35f)
                    Mesh.Beam(top - side * 0.22f + Vector3.up * step, top + side * 0.22f + Vector3.up * step, 0.035f, 0.035f, Vector3.up);
                Mesh.Use((lid ?? paint) * 0.8f, Surface.Metal);
                // The hatch is on the ladder's bearing at 70% of the radius, raised onto the lid
                // slope by 30% of its rise.
                Vector3 hatch = baseCenter + (top - baseCenter).normalized * (radius * 0.7f) + Vector3.up * (height + lidRise * 0.3f + 0.12f);
                Mesh.Box(hatch, side * 0.35f, Vector3.up * 0.08f, (top - baseCenter).normalized * 0.35f);
            }
        }

        // A yard or car park laid down over a whole span of terrain, not just its footprint.
        // Each grid node is sampled once and shared between the top and the skirt faces, so
        // the paving never cracks at a cell boundary, and the edges fall over the bank on a
        // shared line rather than overlapping.
        public void Drape(float x0, float x1, float z0, float z1, float lift, Color paint, Surface surface)
        {
            Mesh.Use(paint, surface, 0.4f);
            // Cells are at most 1 m on each side. A span 4.5 by 2 becomes 5 columns of 0.9 and 2
            // rows of 1.
            int cols = Mathf.Max(1, Mathf.CeilToInt(x1 - x0));
            int rows = Mathf.Max(1, Mathf.CeilToInt(z1 - z0));
            var node = new Vector3[cols + 1, rows + 1];
            for (int i = 0; i <= cols; i++)
                for (int k = 0; k <= rows; k++)
                {
                    // Each node is placed in the plan and dropped onto the ground plus lift, so
                    // the paving follows the terrain instead of a flat plane.
                    Vector3 p = P(Mathf.Lerp(x0, x1, (float)i / cols), 0, Mathf.Lerp(z0, z1, (float)k / rows));
                    p.y = Ground(p) + lift;
                    node[i, k] = p;
                }
            // Every quad uses the four stored nodes, so neighbouring cells share exact corner
            // positions.
            for (int i = 0; i < cols; i++)
                for (int k = 0; k < rows; k++)
                    Mesh.Quad(node[i, k], node[i + 1, k], node[i + 1, k + 1], node[i, k + 1], Vector3.up, Plan.Along);
            // Skirts away from the centre: a paved yard's edge sits proud of whatever slopes under it.
            Vector3 Out(Vector3 edge, Vector3 inner)
            {
                // The skirt direction is the horizontal vector from the inward neighbour to the
                // edge node, so it points outward from the paved area.
                Vector3 o = edge - inner;
                o.y = 0;
                return o.normalized;
            }
            // The two along edges (rows 0 and rows) get skirts, then the loop below does the two
            // across edges (columns 0 and cols).
            for (int i = 0; i < cols; i++)
            {
                Mesh.Skirt(node[i, 0], node[i + 1, 0], Out(node[i, 0], node[i, 1]), 0.15f);
                Mesh.Skirt(node[i, rows], node[i + 1, rows], Out(node[i, rows], node[i, rows - 1]), 0.15f);
            }
            for (int k = 0; k < rows; k++)
            {
                Mesh.Skirt(node[0, k], node[0, k + 1], Out(node[0, k], node[1, k]), 0.15f);
                Mesh.Skirt(node[cols, k], node[cols, k + 1], Out(node[cols, k], node[cols - 1, k]), 0.15f);
            }
        }

        // A pipe run along the ground that follows the terrain under it.
        public void GroundPipe(Vector3 a, Vector3 b, float radius)
        {
            Mesh.Use(Palette.Pipe, Surface.Metal, 0.5f);
            // Segments are at most 2.5 m of horizontal distance. A 6 m run gets three 2 m pieces.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(new Vector3(a.x, 0, a.z), new Vector3(b.x, 0, b.z)) / 2.5f));
            // Every node sits radius plus 20 mm above the ground under it, so the pipe rests just
            // on the surface at each node.
            Vector3 previous = new Vector3(a.x, Ground(a) + radius + 0.02f, a.z);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 next = Vector3.Lerp(a, b, (float)i / steps);
                // Only the nodes follow the ground. A segment spanning a hump or hollow between
                // nodes stays straight.
                next.y = Ground(next) + radius + 0.02f;
                Mesh.Beam(previous, next, radius * 2, radius * 2, Vector3.up);
                previous = next;
            }
        }

        // Piers around the footprint's perimeter, standing from the ground up to a raised
        // floor's level.
        public void Piers(float x0, float x1, float z0, float z1, float floorY, float spacing, float size = 0.3f)
        {
            Mesh.Use(Palette.Concrete, Surface.Concrete, 0.6f);
            Mesh.TopY = floorY;
            // The pier counts round to the nearest whole spacing, so spacing is only approximate.
            // A 6 m side with 2.5 spacing gives 2 intervals of 3 m.
            int col = Mathf.Max(1, Mathf.RoundToInt((x1 - x0) / spacing));
            int row = Mathf.Max(1, Mathf.RoundToInt((z1 - z0) / spacing));
            for (int i = 0; i <= col; i++)
                for (int k = 0; k <= row; k++)
                {
                    // Interior grid nodes are skipped, so piers stand only on the perimeter,
                    // including all four corners.
                    if (i != 0 && i != col && k != 0 && k != row) continue;
                    float x = Mathf.Lerp(x0, x1, (float)i / col), z = Mathf.Lerp(z0, z1, (float)k / row);
                    float g = Ground(P(x, 0, z));
                    // Each pier runs from 0.3 below the ground at its own position up to floorY,
                    // so the box centre and half-height are both taken from that span.
                    Mesh.Box(P(x, (g - 0.3f + floorY) / 2, z), Plan.Along * size / 2, Vector3.up * (floorY - g + 0.3f) / 2, Plan.Across * size / 2);
                }
        }

        // A steel rail along a run set at floorY, with verticals every 240 mm.
        public void Railing(Vector3 a, Vector3 b, float floorY, Color paint)
        {
            Mesh.Use(paint, Surface.Paint, 0.35f);
            // Both ends are forced to floorY, so the rail stays level whatever heights the ends
            // come in with.
            a.y = b.y = floorY;
            // The side vector is horizontal and square to the run, and is handed to each post.
            Vector3 side = Vector3.Cross((b - a).normalized, Vector3.up);
            Mesh.Beam(a + Vector3.up * 0.92f, b + Vector3.up * 0.92f, 0.12f, 0.06f, Vector3.up);
            Mesh.Beam(a + Vector3.up * 0.14f, b + Vector3.up * 0.14f, 0.07f, 0.06f, Vector3.up);
            // Posts are placed only between the ends: p runs from 1 to posts - 1. A 2 m run gives
            // 8 divisions and 7 posts 0.25 apart.
            int posts = Mathf.FloorToInt(Vector3.Distance(a, b) / 0.24f);
            for (int p = 1; p < posts; p++)
            {
                // Posts run from the bottom rail at 0.14 to 0.9, just under the top rail's centre
                // at 0.92.
                Vector3 post = Vector3.Lerp(a, b, (float)p / posts);
                Mesh.Beam(post + Vector3.up * 0.14f, post + Vector3.up * 0.9f, 0.045f, 0.045f, side);
            }
        }

        // The number of steps for a rise: about one per 190 mm, between one and six.
        public static int StepCount(float rise) => Mathf.Clamp(Mathf.RoundToInt(rise / 0.19f), 1, 6);

        // Steps down from a raised floor to the ground outside it, each a solid block
        // standing on the ground.
        public void Steps(Vector3 top, Vector3 outward, float width, float floorY, Color paint)
        {
            // Outward is flattened, so the steps run horizontally away from the door whatever tilt
            // is passed in.
            Vector3 o = new Vector3(outward.x, 0, outward.z).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, o);
            // The landing ground is sampled 0.6 out from the top. The rise is the drop from floorY
            // to that height.
            float low = Ground(top + o * 0.6f);
            float rise = floorY - low;
            // StepCount rounds rise / 0.19 and clamps it to 1 to 6. A 0.6 rise gives 3 steps, a 2
            // m rise gives only 6, and a tiny rise still gives 1.
            int steps = StepCount(rise);
            Mesh.Use(paint, Surface.Planks, 0.45f);
            for (int i = 0; i < steps; i++)
            {
                // The rise is split into steps + 1 equal parts, so the last step leaves one part
                // to the ground. With rise 0.6 and 3 steps, treads sit 0.15, 0.30 and 0.45 below
                // the floor.
                float y = floorY - rise * (i + 1) / (steps + 1f);
                float width2 = StepDepth;
                // Step i is centred (i + 0.5) step depths out from top, so the blocks lie edge to
                // edge, each 0.28 deep.
                Vector3 depth = top + o * (width2 * (i + 0.5f));
                // Every block goes down to 0.1 below the single landing height, so each one is a
                // solid block standing on the ground rather than a floating tread.
                float groundY = low - 0.1f;
                depth.y = (y + groundY) / 2;
                Mesh.Box(depth, side * width / 2, Vector3.up * (y - groundY) / 2, o * width2 / 2);
            }
        }
    }
}
