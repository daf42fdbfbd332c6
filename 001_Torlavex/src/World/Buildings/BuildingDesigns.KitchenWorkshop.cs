/*
 * Builds the kitchen, workshop and container meshes by adding boxes, quads, beams and faces to the
 * BuildingMesh held by a BuildingKit. Each builder first calls Use to set the material and sets
 * TopY, then adds the shapes that take them, so the order of these calls matters. Kitchen works in
 * a local frame K built from two feet and passes that frame to BackLanai. Both sample kit.Ground
 * so that foundations and decks reach down to the lowest nearby ground. Workshop scans the site's
 * infrastructure to run a downspout and pipe toward the nearest tank, and AddContainer sets up a
 * kit over a sampled ground function before calling Container.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// Building geometry for the site's structures: the gable kitchen with its back lanai
    /// and deck, the lean-to workshop, and containers.
    /// </summary>
    public static partial class BuildingDesigns
    {
        /// <summary>
        /// Builds the lanai on the kitchen's -z wall in Kitchen's frame K, where x runs along the
        /// wall, z runs across it and y is absolute height. It covers x from -halfLength+0.2 to
        /// halfLength-0.2 and z from -hw out to -hw-BackLanaiDepth.
        /// </summary>
        static void BackLanai(BuildingKit kit, Func<float, float, float, Vector3> K, float halfLength, float hw, float floor, float wallTop, Color frame)
        {
            BuildingMesh m = kit.Mesh;
            // Both axes come from the difference of two K points with y = 0, so they are
            // horizontal unit vectors matching K's x and z.
            Vector3 along = (K(1f, 0f, 0f) - K(0f, 0f, 0f)).normalized;
            Vector3 across = (K(0f, 0f, 1f) - K(0f, 0f, 0f)).normalized;
            // This is half of the value Kitchen passes as the back window's width. For example,
            // halfLength 3 gives min(2.4, 3.6)/2 = 1.2.
            float postSetIn = Mathf.Min(2.4f, halfLength * 1.2f) / 2f;
            // Concrete step in front of the lanai door.
            m.Use(new Color(0.55f, 0.55f, 0.53f), Surface.Concrete, 0.3f);
            m.TopY = floor + 0.95f;
            // The step box spans floor to floor+0.94 in height and z from -hw-0.6 to -hw, so it
            // sits against the wall.
            m.Box(K(0f, floor + 0.47f, -hw - 0.3f), along * (postSetIn + RoofModuleStandoff), Vector3.up * 0.47f, across * 0.3f);
            // Glazing: the lanai's door from the house.
            float doorX = Mathf.Min(halfLength - 0.55f, postSetIn + 0.75f);
            // The 0.01 step along -across puts the door in front of the wall quad instead of in
            // its plane.
            kit.Glazing(K(doorX, floor, -hw) - across * 0.01f, -across, 0.9f, 2.05f, new Color(0.88f, 0.88f, 0.85f));
            // Lanai floor deck down to the lowest ground at its outer edge.
            float splayStart = -halfLength + 0.2f;
            float splayEnd = halfLength - 0.2f;
            float podFaceX = -hw;
            float podFootZ = -hw - BackLanaiDepth;
            // Ground is sampled at both ends of the outer edge, and the lower value sets how deep
            // the deck goes.
            float insetZ = Mathf.Min(kit.Ground.Invoke(K(splayStart, 0f, podFootZ)),
                kit.Ground.Invoke(K(splayEnd, 0f, podFootZ)));
            m.Use(new Color(0.66f, 0.6f, 0.52f), Surface.Planks, RoofEaveSetback);
            m.TopY = floor - RoofModuleGap;
            // Tracing the half extents, the deck runs from insetZ-0.2 up to floor-RoofModuleGap
            // and from z = -hw out to -hw-BackLanaiDepth.
            m.Box(K(0f, (floor - RoofModuleGap + insetZ - 0.2f) / 2f, (podFaceX + podFootZ) / 2f), along * (splayEnd - splayStart) / 2f,
                Vector3.up * (floor - RoofModuleGap - insetZ + 0.2f) / 2f, across * BackLanaiDepth / 2f);
            // Posts: three along the outer edge, two by the house wall.
            Color wood = new Color(0.62f, 0.42f, 0.24f);
            List<Vector3> posts = new List<Vector3>();
            // Lerp fractions 0, 0.5 and 1 place the outer posts at both ends and the middle, 0.25
            // inside the ends and 0.25 inside the outer edge.
            for (int n = 0; n < 3; n++)
                posts.Add(K(Mathf.Lerp(splayStart + 0.25f, splayEnd - 0.25f, n / 2f), 0f, podFootZ + 0.25f));
            // The house-row posts stand 0.25 out from the wall at the same end positions as the
            // outer row.
            foreach (float px in new[] { splayStart + 0.25f, splayEnd - 0.25f })
                posts.Add(K(px, 0f, podFaceX - 0.25f));
            foreach (Vector3 post in posts)
            {
                // Each post samples its own ground, so on a slope the stubs have different
                // lengths.
                float gy = kit.Ground.Invoke(post);
                // Stone foundation stub from below ground up to the post's foot.
                m.Use(new Color(0.24f, 0.22f, 0.21f), Surface.Basalt, 0.5f);
                m.TopY = floor + 0.35f;
                // The stub reaches from RoofModuleStandoff below the sampled ground up to
                // floor+0.35, which is where the wooden post starts.
                m.Box(new Vector3(post.x, (gy - RoofModuleStandoff + floor + 0.35f) / 2f, post.z),
                    along * 0.3f, Vector3.up * (floor + 0.35f - gy + RoofModuleStandoff) / 2f, across * 0.3f);
                m.Use(wood, Surface.Planks, 0.25f);
                m.TopY = floor + 2.75f;
                // The post runs from floor+0.35 to floor+2.75, which is 2.4 tall, and the beams
                // sit at that top height.
                m.Box(new Vector3(post.x, floor + 0.35f + 1.2f, post.z), along * RoofModuleStandoff, Vector3.up * 2.4f / 2f, across * RoofModuleStandoff);
            }
            // Beams over both post rows.
            m.Use(wood, Surface.Planks, 0.25f);
            // Each beam is centred 0.17 above the post tops and follows one post row's z.
            foreach (float bz in new[] { podFootZ + 0.25f, podFaceX - 0.25f })
                m.Beam(K(splayStart, floor + 2.75f + 0.17f, bz),
                    K(splayEnd, floor + 2.75f + 0.17f, bz), 0.12f, 0.34f, Vector3.up);
            // Rafters across the beams.
            m.Use(wood * 0.95f, Surface.Planks, 0.3f);
            // Rafters are spaced 0.3 apart and run from just inside the house wall to 0.3 beyond
            // the outer edge. The float loop stops once x passes splayEnd-RoofModuleStandoff.
            for (float x = splayStart + RoofModuleStandoff; x <= splayEnd - RoofModuleStandoff; x += 0.3f)
                m.Beam(K(x, floor + 2.75f + RoofEaveSetback, podFaceX + RoofModuleStandoff),
                    K(x, floor + 2.75f + RoofEaveSetback, podFootZ - 0.3f), 0.05f, 0.12f, Vector3.up);
        }

        // ----- The gable kitchen between the two feet, with back lanai, deck, benches,
        // planters, steps and canopy tents. -----
        static void Kitchen(BuildingKit kit, (Vector3 rearFoot, float vp, Vector3 frontFoot, float vd, Vector3 fwd) pair,
            float floor, float podEave, float h, Color wall, Color roof, Color frame)
        {
            BuildingMesh m = kit.Mesh;
            (Vector3 rearFoot, float vp, Vector3 frontFoot, float vd, Vector3 fwd) = pair;
            // d is the horizontal unit direction from rearFoot to frontFoot. The feet must be
            // apart horizontally, because wlen is the divisor.
            Vector3 d = frontFoot - rearFoot; d.y = 0f;
            float wlen = d.magnitude; d /= wlen;
            Vector3 side = new Vector3(-d.z, 0f, d.x);
            // side is d turned a quarter around y and then flipped if needed so that +z points
            // along fwd, the side that gets the glazed front wall and the deck.
            if (Vector3.Dot(side, fwd) < 0f) side = -side;
            // Both ends are pulled inward from the feet by 0.6 of vp and vd, and mid is the
            // kitchen's centre.
            Vector3 kitEnd = rearFoot + d * (vp * 0.6f);
            Vector3 kitFront = frontFoot - d * (vd * 0.6f);
            Vector3 mid = (kitEnd + kitFront) / 2f;
            // Local frame: x along the kitchen, z across it, y absolute height.
            Vector3 K(float x, float y, float z)
            {
                // K ignores mid's height: y is written directly, so all heights passed to K are
                // absolute.
                Vector3 v = mid + d * x + side * z;
                v.y = y;
                return v;
            }
            // hl is half the kitchen's length between the pulled-in ends. hw places the walls 0.6
            // inside KitchenHalfWidth, which is the span given to the roof.
            float hl = Vector3.Distance(kitEnd, kitFront) / 2f, hw = KitchenHalfWidth - 0.6f;
            float eavesZ = podEave - 0.25f;
            float rise = eavesZ + KitchenHalfWidth * Mathf.Tan(24f * Mathf.Deg2Rad);
            float wallTop = eavesZ + 0.6f * Mathf.Tan(24f * Mathf.Deg2Rad) - 0.12f;

            // --- Foundation under the floor, down to the lower of the two side grounds.
            m.Use(Palette.Concrete, Surface.Concrete, RoofEaveSetback);
            m.TopY = floor;
            // Ground is sampled at mid-length on both wall lines. The foundation box then spans
            // from 0.3 below the lower sample up to floor.
            float insetZ = Mathf.Min(kit.Ground.Invoke(K(0f, 0f, -hw)),
                kit.Ground.Invoke(K(0f, 0f, hw)));
            m.Box(K(0f, (insetZ - 0.3f + floor) / 2f, 0f), d * hl, Vector3.up * (floor - insetZ + 0.3f) / 2f, side * hw);
            // Board-and-batten back wall with its window.
            Color blkC = new Color(0.31f, 0.23f, 0.18f);
            m.Use(blkC, Surface.BoardAndBatten, -1f);
            m.TopY = wallTop;
            // The back wall quad is at z = -hw, with -side as its facing and d as its along
            // direction.
            m.Quad(K(-hl, floor, -hw), K(hl, floor, -hw), K(hl, wallTop, -hw), K(-hl, wallTop, -hw), -side, d);
            // The window starts 1 above the floor and stops 0.3 below wallTop. Its width is the
            // same min(2.4, hl*1.2) that BackLanai halves.
            kit.Glazing(K(0f, floor + 1f, -hw) - side * 0.01f, -side, Mathf.Min(2.4f, hl * 1.2f), wallTop - floor - 1.3f, frame, 3, false, false);
            // Lanai off the back wall.
            BackLanai(kit, K, hl, hw, floor, wallTop, frame);
            // Front wall: a siding band above full-height glazing.
            m.Use(blkC, Surface.BoardAndBatten, -1f);
            m.Quad(K(-hl, wallTop - 0.35f, hw), K(hl, wallTop - 0.35f, hw), K(hl, wallTop, hw), K(-hl, wallTop, hw), side, d);
            // This gives about one window per 1.5 along the front, with at least two. For example,
            // hl 4 gives round(5.33) = 5 windows, each 1.6 wide.
            int winN = Mathf.Max(2, Mathf.RoundToInt(hl * 2f / 1.5f));
            float winW = hl * 2f / winN;
            for (int i = 0; i < winN; i++)
            {
                float x = -hl + winW * (i + 0.5f);
                kit.Glazing(K(x, floor, hw) + side * 0.01f, side, winW - RoofModuleStandoff, wallTop - floor - RoofEaveSetback, frame, 1, false, false);
            }
            // Wooden columns between every second window.
            Color endWood = new Color(0.59f, 0.44f, 0.33f);
            m.Use(endWood, Surface.Planks, 0.25f);
            m.TopY = wallTop;
            // Columns stand on every second window boundary, 0.12 outside the front wall. With hl
            // 4 and 5 windows they fall at x = -4, -0.8 and 2.4.
            for (int i = 0; i <= winN; i += 2)
            {
                float xL = -hl + winW * i;
                m.Box(K(xL, (floor + wallTop) / 2f, hw + 0.12f), d * 0.09f, Vector3.up * (wallTop - floor) / 2f, side * 0.09f);
            }
            // Top trim band across the front.
            m.Use(new Color(0.51f, 0.46f, 0.39f), Surface.Planks, 0.3f);
            // The trim band runs 0.2 past each end of the front wall, just below wallTop.
            m.Box(K(0f, wallTop - RoofModuleStandoff, hw + 0.12f), d * (hl + 0.2f), Vector3.up * 0.12f, side * RoofModuleStandoff);
            // Gable roof with interior.
            kit.GableRoof(K(0f, 0f, 0f), d, side, hl + RoofEaveSetback, KitchenHalfWidth, eavesZ, rise, roof,
                0.14f, RoofModuleGap, false, Surface.Shingles, wall * 0.9f, frame);

            // --- Deck in front of the kitchen ---
            float pFloor = floor - 0.05f;
            // These x values reach back to the feet: -hl is kitEnd, so -hl - vp*0.6 is rearFoot's
            // position along d, and the same holds at the front.
            float perimStart = -hl - vp * 0.6f, perimFront = hl + vd * 0.6f;
            float lanaiHw = hw + 0.2f, lanaiHd = 5.6f;
            // The deck spans z from lanaiHw to lanaiHd, and lanaiC is its centre at ground level
            // (y = 0).
            Vector3 lanaiC = K((perimStart + perimFront) / 2f, 0f, (lanaiHw + lanaiHd) / 2f);
            // Ground is sampled at the centre, at the middle of the outer edge and at both outer
            // corners. The lowest of the four, minus 0.25, is the bottom for the substructure and
            // fascia.
            float insetLanai = Mathf.Min(
                Mathf.Min(kit.Ground.Invoke(lanaiC), kit.Ground.Invoke(K((perimStart + perimFront) / 2f, 0f, lanaiHd))),
                Mathf.Min(kit.Ground.Invoke(K(perimStart, 0f, lanaiHd)), kit.Ground.Invoke(K(perimFront, 0f, lanaiHd)))) - 0.25f;
            // Deck boards.
            m.TopY = pFloor;
            m.Use(new Color(0.45f, 0.38f, 0.32f), Surface.Planks, 0.3f);
            // The board box is centred RoofModuleDepth below pFloor with that half height, so its
            // top is exactly pFloor.
            m.Box(new Vector3(lanaiC.x, pFloor - RoofModuleDepth, lanaiC.z), d * (perimFront - perimStart) / 2f,
                Vector3.up * RoofModuleDepth, side * (lanaiHd - lanaiHw) / 2f);
            // Substructure down to the ground (open top and bottom).
            float joistTop = pFloor - 0.08f;
            // The substructure never gets shorter than RoofModuleStandoff, even where the ground
            // comes up to the deck.
            float joistH = Mathf.Max(RoofModuleStandoff, joistTop - insetLanai);
            m.Use(new Color(0.26f, 0.21f, 0.16f), Surface.StainedWood, 0.75f);
            m.Box(new Vector3(lanaiC.x, joistTop - joistH / 2f, lanaiC.z), d * (perimFront - perimStart) / 2f,
                Vector3.up * (joistH / 2f), side * (lanaiHd - lanaiHw) / 2f, BoxFace.PosY | BoxFace.NegY);
            // Fascia along the deck's outer edge.
            float fasciaH = Mathf.Max(0.24f, pFloor - insetLanai);
            m.Use(new Color(0.3f, 0.24f, 0.19f), Surface.StainedWood, 0.65f);
            // The fascia is centred 0.03 outside the deck's outer edge and is at least 0.24 tall.
            m.Box(new Vector3(lanaiC.x, pFloor - fasciaH / 2f, lanaiC.z) + side * ((lanaiHd - lanaiHw) / 2f + 0.03f),
                d * (perimFront - perimStart) / 2f, Vector3.up * (fasciaH / 2f), side * 0.03f);
            // Benches along the outer edge.
            int benchN = Mathf.Max(2, Mathf.FloorToInt((perimFront - perimStart - 2f) / 3.6f));
            // There is one bench per 3.6 of deck length after leaving 2 clear at the front end for
            // the steps, with at least two benches. For example, a 12-long deck gives
            // floor(10/3.6) = 2.
            for (int b = 0; b < benchN; b++)
            {
                // Bench centres sit at fractions (b+0.5)/benchN of perimStart to perimFront-2, and
                // 0.35 inside the outer edge.
                Vector3 bc = K(Mathf.Lerp(perimStart, perimFront - 2f, (b + 0.5f) / benchN), pFloor, lanaiHd - 0.35f);
                m.Use(new Color(0.7f, 0.53f, 0.43f), Surface.Planks, 0.3f);
                foreach (float leg in new[] { -0.8f, 0.8f })
                    m.Box(bc + d * leg + Vector3.up * 0.2f, d * 0.14f, Vector3.up * 0.2f, side * 0.2f);
                m.Use(new Color(0.34f, 0.29f, 0.25f), Surface.Planks, 0.3f);
                m.Box(bc + Vector3.up * 0.45f, d * 1.15f, Vector3.up * 0.06f, side * 0.26f);
                // The seat point is 0.51 above the deck, which is the top of the 0.06 half-height
                // board centred at 0.45.
                m.AddSeat(bc + Vector3.up * 0.51f, side, 1.15f);
            }
            // Planters along the wall side of the deck.
            foreach (float t in new[] { -0.85f, -0.3f, 0.45f, 0.95f })
            {
                // t is mapped from -1..1 to a 0..1 fraction along the deck. The pots stand 0.55
                // out from the wall-side edge. AddPlanter uses the rim and radius that Pot
                // returns.
                Vector3 potAt = K(Mathf.Lerp(perimStart, perimFront, (t + 1f) / 2f), pFloor, lanaiHw + 0.55f);
                (Vector3 rim, float radius) = PropDesigns.Pot(m, potAt, side, 0.56f, 0.5f, new Color(0.46f, 0.54f, 0.42f), true);
                m.AddPlanter(rim, radius, "aalii", 3, 0.95f, 1.6f * radius);
            }
            // Steps down from the deck's front corner: concrete risers with paver treads.
            float stepGround = kit.Ground.Invoke(K(perimFront - 1.45f, 0f, lanaiHd + 0.6f));
            // The steps share the ground sampled 0.6 past the deck's outer edge. The drop is at
            // least RoofModuleStandoff.
            float stepDrop = Mathf.Max(RoofModuleStandoff, pFloor - stepGround);
            // The loop changes GroundY and Seed, so GroundY, Weathering and Seed are saved here
            // and restored after the steps, before the tents are built.
            float savedGround = m.GroundY, savedWeathering = m.Weathering, savedSeed = m.Seed;
            m.GroundY = stepGround;
            float[] tones = { 0.96f, 1.01f, 0.98f };
            Color potC = new Color(0.45f, 0.33f, 0.22f), trimC = new Color(0.51f, 0.38f, 0.26f);
            for (int step = 0; step < 2; step++)
            {
                // Each tread is a third of the drop lower than the one before. For example, a 0.9
                // drop puts the treads at pFloor-0.3 and pFloor-0.6, leaving a final 0.3 down to
                // the ground.
                float tread = pFloor - stepDrop * (step + 1) / 3f;
                Vector3 sc = K(perimFront - 1.45f, 0f, lanaiHd + 0.2f + 0.35f * step);
                m.TopY = tread;
                float riserTop = tread - 0.06f;
                // A riser is built only if its top is above the ground minus 0.08. Its box then
                // runs from RoofModuleStandoff below ground up to 0.06 under the tread.
                if (riserTop > stepGround - 0.08f)
                {
                    // Fixed seeds per step and per paver make the output repeat identically
                    // between runs.
                    m.Seed = 0.13f + step * 0.29f;
                    m.Use(potC, Surface.Concrete, 0.75f);
                    BeveledSlab(m, new Vector3(sc.x, (riserTop + stepGround - RoofModuleStandoff) / 2f, sc.z), d * 0.67f,
                        Vector3.up * (riserTop - stepGround + RoofModuleStandoff) / 2f, side * 0.18f, 0f, 0.016f);
                }
                // Three pavers and two 0.008 gaps fill 1.4, so each paver is about 0.461 wide.
                float paverW = (1.4f - 2f * 0.008f) / 3f;
                for (int p = 0; p < 3; p++)
                {
                    // Offsets run from -0.7 across to +0.7 along d. For p = 0 the centre is at
                    // about -0.469, and the edge of p = 2 lands exactly on 0.7.
                    float off = -0.7f + paverW / 2f + p * (paverW + 0.008f);
                    // Adding step to p shifts the tone cycle, so the two treads don't repeat the
                    // same shading at the same positions.
                    float tone = tones[(p + step) % tones.Length];
                    m.Seed = 0.21f + step * 0.37f + p * 0.19f;
                    m.Use(new Color(trimC.r * tone, trimC.g * tone, trimC.b * tone), Surface.Concrete, 0.7f);
                    Vector3 pc = new Vector3(sc.x, tread - 0.03f, sc.z) + d * off + side * 0.01f;
                    BeveledSlab(m, pc, d * (paverW / 2f), Vector3.up * 0.03f, side * 0.21f, 0.018f, 0.016f);
                }
            }
            m.GroundY = savedGround;
            m.Weathering = savedWeathering;
            m.Seed = savedSeed;
            // Two canopy tents over the deck.
            Color canvas = new Color(0.94f, 0.92f, 0.86f);
            // Two tents are centred 1.45 either side of x = 0, midway across the deck.
            foreach (float s in new[] { -1f, 1f })
                kit.CanopyTent(K(s * 1.45f, pFloor, (lanaiHw + lanaiHd) / 2f), side, 2.8f, 2.4f, canvas);
        }

        /// <summary>
        /// Slab with bevelled top edges and optionally chamfered corners.
        /// <paramref name="center"/> is the slab's centre; <paramref name="ax"/>/<paramref name="ay"/>/<paramref name="az"/>
        /// are its three half-extent vectors. Bevels are clamped to the slab's size.
        /// </summary>
        static void BeveledSlab(BuildingMesh m, Vector3 center, Vector3 ax, Vector3 ay, Vector3 az,
            float bevel, float cornerBevel = 0f)
        {
            // L, H and W are the half lengths of the three axes. The normalised axes below assume
            // none of them is zero.
            float L = ax.magnitude, H = ay.magnitude, W = az.magnitude;
            // The top bevel is capped at 35% of L and W and 55% of H. For a paver with L 0.231, H
            // 0.03, W 0.21 and bevel 0.018, b becomes 0.0165.
            float b = Mathf.Max(0f, Mathf.Min(bevel, L * 0.35f, H * 0.55f, W * 0.35f));
            float c = Mathf.Max(0f, Mathf.Min(cornerBevel, L * 0.25f, W * 0.25f));
            // When both cuts are used, c is raised to at least 0.65·b but stays within 0.35 of the
            // shorter side, and b is then limited to c/0.65. The paver keeps c 0.016 and b 0.0165.
            if (c > 0f && b > 0f) { c = Mathf.Min(Mathf.Max(c, b * 0.65f), Mathf.Min(L, W) * 0.35f); b = Mathf.Min(b, c / 0.65f); }
            Vector3 nx = ax / L, ny = ay / H, nz = az / W;
            Vector3 P(float x, float y, float z) => center + nx * x + ny * y + nz * z;
            // Vertical sides stop at top = H-b. The bevel rises from there to peak = H, where the
            // outline is inset by b on each side to eu and ew.
            float bot = -H, top = H - b, peak = H, eu = L - b, ew = W - b;
            // Footprint: full L×W rectangle with both c-corners cut (or plain when c==0).
            System.Collections.Generic.List<Vector2> F, Fi;
            // A corner bevel at or below 0.0001 gives a plain four-point box outline instead of an
            // eight-point one.
            if (c > 0.0001f)
            {
                // The inset top outline keeps corner cuts matching the bevelled edges.
                float ci = Mathf.Max(0.0001f, c - (2f - Mathf.Sqrt(2f)) * b);
                F = new System.Collections.Generic.List<Vector2> {
                    new Vector2(L - c, W), new Vector2(L, W - c), new Vector2(L, -W + c),
                    new Vector2(L - c, -W), new Vector2(-L + c, -W), new Vector2(-L, -W + c),
                    new Vector2(-L, W - c), new Vector2(-L + c, W) };
                // The inset corner cut ci is c shrunk by (2-√2)·b and floored at 0.0001. Fi
                // therefore always has as many points as F, which the paired bevel quads need. For
                // b 0.01 and c 0.016, ci is about 0.0101.
                Fi = new System.Collections.Generic.List<Vector2> {
                    new Vector2(eu - ci, ew), new Vector2(eu, ew - ci), new Vector2(eu, -ew + ci),
                    new Vector2(eu - ci, -ew), new Vector2(-eu + ci, -ew), new Vector2(-eu, -ew + ci),
                    new Vector2(-eu, ew - ci), new Vector2(-eu + ci, ew) };
            }
            else
            {
                F = new System.Collections.Generic.List<Vector2> {
                    new Vector2(L, W), new Vector2(L, -W), new Vector2(-L, -W), new Vector2(-L, W) };
                Fi = new System.Collections.Generic.List<Vector2> {
                    new Vector2(eu, ew), new Vector2(eu, -ew), new Vector2(-eu, -ew), new Vector2(-eu, ew) };
            }
            int n = F.Count;
            // The outline goes clockwise in the x-z plane, so the normal built from each edge
            // points outward. For example, the edge (L,W)→(L,-W) gives +nx.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                Vector2 a = F[i], e = F[j];
                // Outward horizontal normal and direction of edge (a→e).
                Vector3 h = (nx * -(e.y - a.y) + nz * (e.x - a.x)).normalized;
                Vector3 du = (nx * (e.x - a.x) + nz * (e.y - a.y)).normalized;
                m.Quad(P(a.x, bot, a.y), P(e.x, bot, e.y), P(e.x, top, e.y), P(a.x, top, a.y), h, du);
                // Each bevel quad joins the outer edge at height top to the matching inset edge at
                // peak. Its normal is halfway between outward and up.
                if (b > 0.0001f) // upper bevel
                    m.Quad(P(a.x, top, a.y), P(e.x, top, e.y), P(Fi[j].x, peak, Fi[j].y), P(Fi[i].x, peak, Fi[i].y), (h + ny).normalized, du);
            }
            var top_pts = new Vector3[n]; var bot_pts = new Vector3[n];
            // The top face uses the inset outline at peak and the bottom face uses the full
            // outline at bot.
            for (int i = 0; i < n; i++) { top_pts[i] = P(Fi[i].x, peak, Fi[i].y); bot_pts[i] = P(F[i].x, bot, F[i].y); }
            m.Face(top_pts, ny, nx);
            m.Face(bot_pts, -ny, nx);
        }

        /// <summary>
        /// A prism over the ring: vertical side faces from <paramref name="y0"/> to
        /// <paramref name="y1"/> and a triangulated top face.
        /// </summary>
        static void Prism(BuildingMesh m, System.Collections.Generic.List<Vector3> ring, float y0, float y1)
        {
            // Side quads are offset from the ring's own heights by y0 and y1, and each uses
            // Footprint.OutwardNormal for that edge. No bottom face is added.
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                m.Quad(a + Vector3.up * y0, b + Vector3.up * y0, b + Vector3.up * y1, a + Vector3.up * y1,
                    Footprint.OutwardNormal(a, b), b - a);
            }
            var top = new System.Collections.Generic.List<Vector3>(ring.Count);
            foreach (var v in ring) top.Add(v + Vector3.up * y1);
            // The top face reuses the ring's triangulation, which fits because the top points are
            // the ring shifted straight up.
            m.Face(top, Vector3.up, Vector3.right, Footprint.Triangulate(ring));
        }

        // ----- Workshop: lean-to shed on a concrete foundation with equipment bays,
        // windows, a shed roof, gutter, downspout and a pipe to the nearest tank. -----
        static void Workshop(BuildingKit kit, SiteData site, SiteData.Structure structure, float baseY, float h)
        {
            BuildingMesh m = kit.Mesh;
            Footprint pf = kit.Plan;
            // This is called before Length, Width, Along and Across are read, so all the geometry
            // below uses the orientation it sets.
            pf.FaceAcrossToward(Vector3.zero);
            float len = pf.Length, wid = pf.Width;
            // Lean-to silhouette: low eave on the -across side, climbing to the far eave.
            float lowEave = baseY + 0.85f * h, farEave = baseY + PodEaves * h;
            // The roof climbs linearly across the width. TopAt(-wid/2) is lowEave and TopAt(wid/2)
            // is farEave, each then shifted by RoofModuleGap-0.14.
            float slope = (farEave - lowEave) / wid;
            float TopAt(float cu) => lowEave + (cu + wid / 2f) * slope - 0.14f + RoofModuleGap;
            // Wall corners are inset 0.45 from the footprint's edges on all four sides.
            float ce = -len / 2f + 0.45f, cf = len / 2f - 0.45f;
            float ca = -wid / 2f + 0.45f, cb = wid / 2f - 0.45f;
            float floor = baseY + 0.15f;
            // A wall colour set in kit.Look overrides the random pick.
            Color bodyTone = kit.Look.Wall ?? kit.Pick<Color>(
                new Color(0.86f, 0.83f, 0.74f), new Color(0.66f, 0.74f, 0.72f), new Color(0.8f, 0.72f, 0.58f));
            Color trim = Palette.Trim;
            Color door = kit.Pick<Color>(new Color(0.35f, 0.52f, 0.55f), new Color(0.62f, 0.3f, 0.24f));

            m.Weathering = 0.5f;
            // Foundation down below the lowest ground.
            float insetY = kit.LowestGround(len / 2f, wid / 2f);
            m.Use(Palette.Concrete, Surface.Concrete, 0.6f);
            m.TopY = floor;
            // The foundation reaches 0.3 below the lowest ground and extends 0.3 past the end
            // walls and 0.6 past the side walls.
            m.Box(kit.P(0f, (insetY - 0.3f + floor) / 2f, 0f), pf.Along * ((cf - ce) / 2f + 0.3f),
                Vector3.up * (floor - insetY + 0.3f) / 2f, pf.Across * ((cb - ca) / 2f + 0.6f));
            // Walls up to the sloped eave line.
            m.Use(bodyTone, Surface.Block, -1f);
            // TopY takes the higher of the two eave heights, at the cb wall.
            m.TopY = TopAt(cb);
            m.Quad(kit.P(ce, floor, ca), kit.P(cf, floor, ca), kit.P(cf, TopAt(ca), ca), kit.P(ce, TopAt(ca), ca),
                -pf.Across, pf.Along);
            m.Quad(kit.P(ce, floor, cb), kit.P(cf, floor, cb), kit.P(cf, TopAt(cb), cb), kit.P(ce, TopAt(cb), cb),
                pf.Across, pf.Along);
            // The end walls are trapezoids whose tops follow TopAt from ca to cb.
            m.Quad(kit.P(ce, floor, ca), kit.P(ce, floor, cb), kit.P(ce, TopAt(cb), cb), kit.P(ce, TopAt(ca), ca),
                -pf.Along, pf.Across);
            m.Quad(kit.P(cf, floor, ca), kit.P(cf, floor, cb), kit.P(cf, TopAt(cb), cb), kit.P(cf, TopAt(ca), ca),
                pf.Along, pf.Across);
            // Equipment bays on the +across wall: louver screen, lintel and two posts.
            int bayN = len > 14f ? 2 : 1;
            // bayHd is a full bay width and is halved for the box extents. Each bay gets at most
            // 1/(2.2·bayN) of the wall length.
            float bayHd = Mathf.Min(BackLanaiDepth, (cf - ce) / (bayN * 2.2f));
            // Bays are at most 2.9 tall and stay at least 0.5 below the high eave.
            float bayTop = Mathf.Min(2.9f, TopAt(cb) - floor - 0.5f);
            for (int i = 0; i < bayN; i++)
            {
                // Bays sit at fractions (i+0.5)/(bayN+1), which is 0.25 for one bay and 1/6 and
                // 1/2 for two, leaving room for the door.
                float bx = Mathf.Lerp(ce, cf, (i + 0.5f) / (bayN + 1));
                Vector3 bc = kit.P(bx, floor, cb);
                m.Use(Palette.Galvanized, Surface.Louver, 0.45f);
                m.TopY = floor + bayTop;
                m.Box(bc + Vector3.up * bayTop / 2f + pf.Across * 0.03f, pf.Along * bayHd / 2f,
                    Vector3.up * bayTop / 2f, pf.Across * 0.03f);
                m.Use(door, Surface.Metal, 0.5f);
                // The lintel is centred 0.2 above the louver top and runs RoofModuleStandoff past
                // it at each end.
                m.Box(bc + Vector3.up * (bayTop + 0.2f) + pf.Across * SkirtDepth, pf.Along * (bayHd / 2f + RoofModuleStandoff),
                    Vector3.up * 0.2f, pf.Across * SkirtDepth);
                foreach (float si in new[] { -1f, 1f })
                    m.Beam(bc + pf.Along * si * (bayHd / 2f + 0.05f),
                        bc + pf.Along * si * (bayHd / 2f + 0.05f) + Vector3.up * bayTop, RoofModuleStandoff, RoofModuleStandoff, pf.Across);
            }
            // The door goes at fraction bayN/(bayN+1) along the wall plus 0.9·bayHd. That is past
            // the last bay: at 0.5 for one bay and 2/3 for two.
            kit.Door(kit.P(Mathf.Lerp(ce, cf, bayN / (bayN + 1f)) + bayHd * 0.9f, floor, cb), pf.Across, 0.95f, 2.05f, door, trim, false);
            // Window strip high on the -across wall.
            int facetCount = Mathf.Max(2, Mathf.FloorToInt((cf - ce) / 2.4f));
            // There is one window per 2.4 of wall, with at least two. Each is centred 1.05 below
            // the low eave height.
            for (int f = 0; f < facetCount; f++)
            {
                float fx = Mathf.Lerp(ce, cf, (f + 0.5f) / facetCount);
                kit.Window(kit.P(fx, TopAt(ca) - 1.05f, ca) - pf.Across * 0.01f, -pf.Across, 1.2f, 0.6f, trim, false);
            }
            // Each end wall gets one window at its centre, offset 0.01 outward.
            kit.Window(kit.P(ce, floor + PodEaves, 0f) - pf.Along * 0.01f, -pf.Along, 1f, 0.9f, trim, true);
            kit.Window(kit.P(cf, floor + PodEaves, 0f) + pf.Along * 0.01f, pf.Along, 1f, 0.9f, trim, true);

            // Shed roof plus a gutter along the low eave.
            Color? roof = kit.Look.Roof;
            // A roof colour set in kit.Look overrides the random pick among the palette's roofs.
            Color roofTone = roof ?? kit.Pick(Palette.Galvanized, Palette.Roofs[1], Palette.Roofs[0]);
            kit.ShedRoof(kit.P(0f, 0f, 0f), pf.Along, pf.Across, len / 2f, wid / 2f, lowEave, farEave, roofTone, 0.14f);
            // The gutter runs the full footprint length at lowEave on the -across edge, which is
            // the low side of the shed roof.
            kit.Gutter(kit.P(-len / 2f, lowEave, -wid / 2f), kit.P(len / 2f, lowEave, -wid / 2f), -pf.Across);
            // Nearest tank within 45 m.
            SiteData.Structure nearest = null;
            // Only tanks strictly closer than 45 in the horizontal plane count. On a tie the first
            // one found is kept.
            float nd = 45f;
            foreach (var s in site.infrastructure)
            {
                if (s.kind != "tank") continue;
                float dist = Mathf.Sqrt(
                    (s.center.x - structure.center.x) * (s.center.x - structure.center.x) +
                    (s.center.z - structure.center.z) * (s.center.z - structure.center.z));
                if (dist < nd) { nearest = s; nd = dist; }
            }
            // With no tank in range, the target falls back to a point beyond the footprint's
            // -across corner, which still picks a downspout end.
            Vector3 apron = nearest != null ? SiteFrame.ToUnity(nearest.center, 0f) : kit.P(len, 0f, -wid);
            // Downspout at the end facing the tank.
            float sx = Vector3.Dot(apron - pf.Center, pf.Along) >= 0f ? 1f : -1f;
            // The downspout base goes 0.3 in from the corner at the end toward the target, on the
            // low wall line ca.
            Vector3 dsb = kit.P(sx * (cf - 0.3f), 0f, ca);
            // The downspout top is at the gutter, 0.07 outside the low edge. It runs down to the
            // ground sampled at its base.
            kit.Downspout(kit.P(sx * (len / 2f - 0.25f), lowEave, -wid / 2f - 0.07f), dsb, kit.Ground.Invoke(dsb), -pf.Across);
            // Pipe run along the ground to the tank, rising to its top.
            if (nearest != null)
            {
                // The distance from the tank's centre to its first footprint point is used as its
                // radius.
                float tr = Mathf.Sqrt((nearest.footprint[0].x - nearest.center.x) * (nearest.footprint[0].x - nearest.center.x) +
                    (nearest.footprint[0].z - nearest.center.z) * (nearest.footprint[0].z - nearest.center.z));
                Vector3 sp = dsb - pf.Across * 0.45f;
                Vector3 tr3 = apron - sp; tr3.y = 0f;
                // The pipe stops 0.25 short of the tank's outline, on the straight line from the
                // pipe start toward its centre.
                Vector3 end = apron - tr3.normalized * (tr + 0.25f);
                kit.GroundPipe(sp, end, 0.07f);
                m.Use(Palette.Pipe, Surface.Metal, 0.5f);
                // The tank top is the ground at its centre plus its heightMeters.
                float ry = kit.Ground.Invoke(apron) + nearest.heightMeters;
                Vector3 c0 = new Vector3(end.x, kit.Ground.Invoke(end) + 0.09f, end.z);
                // The riser goes from 0.09 above the ground to 0.25 above the tank top, and then a
                // 0.7 arm bends toward the tank.
                m.Beam(c0, new Vector3(end.x, ry + 0.25f, end.z), 0.14f, 0.14f, tr3.normalized);
                m.Beam(new Vector3(end.x, ry + 0.25f, end.z), new Vector3(end.x, ry + 0.25f, end.z) + tr3.normalized * 0.7f,
                    0.14f, 0.14f, Vector3.up);
            }
        }

        /// <summary>
        /// A container on the given rectangle: sets up a building kit over the sampled
        /// ground with the paint and weathering, then builds the container.
        /// </summary>
        public static void AddContainer(BuildingMesh mesh, System.Collections.Generic.List<Torlavex.World.SiteData.Point> rectangle,
            float height, Color paint, float weathering, System.Func<float, float, float> groundY, int seed)
        {
            // The rectangle becomes the footprint, and the seed makes the kit's random picks
            // repeat.
            Footprint f = Footprint.From(rectangle);
            // The ground function is called with the negated z. The centre sample below uses the
            // same sign, so both read the same surface.
            var kit = new BuildingKit(mesh, f, new System.Random(seed), p => groundY(p.x, -p.z));
            kit.Look = new Look { Wall = paint, Weathering = weathering };
            // The mesh's ground, pattern origin and pattern scale are set before Container runs,
            // along with a Look that carries the paint and weathering.
            float ground = groundY(f.Center.x, -f.Center.z);
            mesh.GroundY = ground;
            mesh.PatternOrigin = Vector3.zero;
            mesh.PatternScale = Vector2.one;
            // Container is called with no site or structure and with the centre ground as its base
            // height.
            Container(kit, null, null, ground, height);
        }
    }
}
