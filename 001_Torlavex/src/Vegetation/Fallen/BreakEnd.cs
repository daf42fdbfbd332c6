/*
 * Turns a break spec into the geometry of one broken trunk end. Field draws a seeded Fracture
 * model, a polar grid of rings and sectors holding face heights, crushed flags and bark peel for
 * each side. Build writes that model into a FallenMesh as the fracture surface, a wood strip and a
 * bark ring around the rim, an optional bark sleeve and, unless surfaceOnly is set, splinter
 * shards. Every random value comes from FallenMesh.Rand keyed by the seed and a fixed offset, so
 * calling Field again with the same spec rebuilds the same model. Between calls, nothing is shared
 * except the static scratch lists.
 */
using System.Collections.Generic;
using UnityEngine;

// The broken end of a fallen piece. A seeded fracture field over a grid of wood
// rings and sectors, the drawn end surface, the bark rim around it, an optional
// bark sleeve and the splinters standing off the face. Everything is drawn from
// the section's seed, so the same seed gives the same break.
namespace Torlavex.Vegetation.Fallen {

    /// <summary>
    /// Stateless apart from the static scratch lists P, Uv, Rad and Cav, which every bark face and
    /// splinter face clears before filling.
    /// </summary>
    public static class BreakEnd {

        // Neighbouring faces whose normals are closer than this are smoothed
        // together; beyond it the edge stays a crease.
        const float CreaseCos = 0.64f;   // 50 degrees

        // Bark thickness for a given radius.
        public static float BarkThickness(float r) {
            // Seven percent of the radius, kept between 2 mm and 25 mm. For example, r = 0.2 gives
            // 0.014, r = 0.01 gives 0.002 and r = 0.5 gives 0.025.
            return Mathf.Clamp(0.07f * r, 0.002f, 0.025f);
        }

        // Height of the bark edge at angle `a`: the rim of the fracture plus the
        // peel on the above side, or minus the peel on the below side.
        public static float BarkTear(Fracture f, BreakSide side, float a) {
            // Maps the angle onto a sector coordinate. This needs no search because the rim ring
            // gets no jitter, so its sector angles are exactly 2πj/sectors. With 20 sectors, a =
            // π/2 gives t = 5, so j0 = 5 and ts = 0.
            float t = Mathf.Repeat(a, 2f * Mathf.PI) / (2f * Mathf.PI) * f.sectors;
            int j0 = Mathf.FloorToInt(t) % f.sectors, j1 = (j0 + 1) % f.sectors;
            float ts = t - Mathf.Floor(t);
            float rim = Mathf.Lerp(f.h[f.rings, j0], f.h[f.rings, j1], ts);
            return side == BreakSide.Above
                ? rim + Mathf.Lerp(f.peelAbove[j0], f.peelAbove[j1], ts)
                : rim - Mathf.Lerp(f.peelBelow[j0], f.peelBelow[j1], ts);
        }

        // The fracture model of one break: ring and sector grid, heights of the
        // fracture face, crushed cells and the bark peel on both sides.
        public static Fracture Field(in BreakSpec s) {
            // Without a look the spec falls back to FallenLook.For, so the rest of the method can
            // read look without checks.
            FallenLook look = s.look ?? FallenLook.For("", 1);
            var f = new Fracture();

            // An outline, when given, is kept as a radius profile and averaged.
            if (s.rimRadius != null && s.rimRadius.Length > 2) {
                f.profile = new float[s.rimRadius.Length];
                float sum = 0f;
                for (int k = 0; k < f.profile.Length; k++) sum += f.profile[k] = Mathf.Max(0.004f, s.rimRadius[k]);
                f.radius = sum / f.profile.Length;
            } else {
                f.radius = Mathf.Max(0.004f, s.radius);
            }
            float r = f.radius;
            f.bark = BarkThickness(r);
            // The wood radius is the mean radius less the bark. Per-angle values come later from
            // WoodRadiusAt.
            float wood = f.woodRadius = r - f.bark;

            // Grid density from the girth and the detail level.
            f.rings = Mathf.Clamp(Mathf.CeilToInt(wood / (s.detail == 0 ? 0.045f : 0.11f)), 2, s.detail == 0 ? 8 : 3);
            f.sectors = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r / (s.detail == 0 ? 0.025f : 0.07f)), s.detail == 0 ? 12 : 7, s.detail == 0 ? 56 : 20);

            // Rings denser toward the centre.
            f.ringShare = new float[f.rings + 1];
            f.ringR = new float[f.rings + 1];
            for (int k = 0; k <= f.rings; k++) {
                // The exponent 0.8 spaces the rings. With four rings the shares are about 0, 0.33,
                // 0.57, 0.79 and 1, so each band is narrower than the one inside it. ringShare[0]
                // is always 0 and ringShare[rings] is always 1.
                f.ringShare[k] = Mathf.Pow(k / (float)f.rings, 0.8f);
                f.ringR[k] = wood * f.ringShare[k];
            }
            f.angle = new float[f.rings + 1, f.sectors];
            f.h = new float[f.rings + 1, f.sectors];
            f.crushed = new bool[f.rings + 1, f.sectors];
            f.peelBelow = new float[f.sectors];
            f.peelAbove = new float[f.sectors];

            // span is the diameter. brash, splint and slabbing are the wood character at this
            // break: brash wood has less splintering and slabbing. The hairline step keeps the
            // full brashness only when rot casts to zero.
            float span = 2f * r;
            float brash = look.Brashness(s.breakX);
            float splint = look.toughness * (1f - brash);
            float slabbing = look.slabs * (1f - 0.5f * brash);
            float hairline = look.rot == 0 ? brash : 0.3f * brash;

            // The keeper side is +1 with a 0.65 draw and −1 otherwise. It sets which way the
            // shoulder and tongue rise, which side peels more bark and where Splinters sends its
            // shards.
            float fside = f.keeper = FallenMesh.Rand(s.seed, 1u) < 0.65f ? 1f : -1f;
            float tongueAt = f.tongueAt = (FallenMesh.Rand(s.seed, 2u) - 0.5f) * 0.8f;
            float tongueWidth = f.tongueWidth = 0.4f + 0.45f * FallenMesh.Rand(s.seed, 3u);
            // The tongue height is signed by the keeper side and capped at 0.55 span. For example,
            // span 0.4, splint 0.5 and a draw of 0.5 give 0.4 × 0.5 × 0.55 = 0.11, under the 0.22
            // cap.
            float tongue = fside * Mathf.Min(0.55f * span, span * splint * (0.3f + 0.5f * FallenMesh.Rand(s.seed, 4u)));

            // A few deep gouges around the section.
            int gouges = slabbing > 0.4f ? Mathf.Clamp(Mathf.RoundToInt(slabbing * 5.5f), 3, 5) : Mathf.RoundToInt(slabbing * 4.5f);
            var gAngle = new float[gouges]; var gHalf = new float[gouges]; var gDepth = new float[gouges];
            for (int g = 0; g < gouges; g++) {
                // Gouges are spaced evenly around the circle, each pushed forward by up to 0.6 of
                // the spacing. Their depths alternate in sign, so neighbouring gouges dip and
                // rise.
                gAngle[g] = 2f * Mathf.PI * (g + 0.6f * FallenMesh.Rand(s.seed, (uint)(80 + g))) / gouges;
                gHalf[g] = Mathf.Min(0.3f + 0.5f * FallenMesh.Rand(s.seed, (uint)(90 + g)), 5.0265484f / gouges);
                gDepth[g] = ((g % 2 == 0 ? 1f : -1f)) * span * (0.08f + 0.2f * FallenMesh.Rand(s.seed, (uint)(110 + g))) * slabbing;
            }

            float erode = Erosion(look, s);

            // Noise frequencies scale with the radius. For example, r = 0.2 gives broad cells
            // about 0.09 wide and band cells about 0.024 wide. The floors keep tiny sections from
            // getting huge frequencies.
            float wNoise = 1f / Mathf.Max(0.02f, 0.45f * r), hNoise = 1f / Mathf.Max(0.012f, 0.12f * r);

            for (int k = 0; k <= f.rings; k++) {
                for (int j = 0; j < f.sectors; j++) {
                    // The per-cell seed offset is 5000 + 97k + j, and the cell uses up to cell +
                    // 4. Because there are at most 56 sectors, the draws of different cells never
                    // overlap.
                    uint cell = (uint)(5000 + 97 * k + j);
                    // Inner rings shift each node by up to ±0.18 of a sector. The centre and the
                    // rim keep exact angles, so the rim stays uniform for BarkTear and the sector
                    // lookup in H.
                    float jitter = (k == 0 || k == f.rings) ? 0f : 0.36f * (FallenMesh.Rand(s.seed, cell) - 0.5f);
                    float a = 2f * Mathf.PI * (j + jitter) / f.sectors;
                    f.angle[k, j] = a;
                    // Ring 0 is a single point (ringShare[0] is 0, so rho is 0). Every sector
                    // there copies the height and crushed flag of sector 0.
                    if (k == 0 && j > 0) {
                        f.h[0, j] = f.h[0, 0];
                        f.crushed[0, j] = f.crushed[0, 0];
                        continue;
                    }
                    float share = f.ringShare[k];
                    float rho = f.Rho(k, j);
                    float cx = rho * Mathf.Cos(a), cz = rho * Mathf.Sin(a);
                    // lean runs from −1 to 1. It is share·cos(a), positive toward +x and scaled by
                    // distance from the centre. The Smooth ramps below use it to confine each
                    // relief term to the near side or the far side.
                    float lean = share * Mathf.Cos(a);
                    float jit = FallenMesh.Rand(s.seed, cell + 1u);

                    // Broad faces from the seeded field, bands between them,
                    // the tongue, roughness and small hatches.
                    float field = Noise(cx * wNoise, cz * wNoise, s.seed);
                    float bands = Noise(cx * hNoise + 3.1f, cz * hNoise, s.seed + 11u);
                    float shoulder = fside * r * (0.08f + 0.3f * splint) * Smooth(-0.2f, 0.6f, lean);
                    // This is the angular distance from the tongue centre in radians, divided by a
                    // noisy width between 0.75 and 1.25 times tongueWidth. exp(−nz²) then gives a
                    // bell that is 1 at the centre and about 0.37 one width away.
                    float nz = Mathf.DeltaAngle(a * Mathf.Rad2Deg, tongueAt * Mathf.Rad2Deg) * Mathf.Deg2Rad / (tongueWidth * (0.75f + 0.5f * (0.5f + 0.5f * Noise(share * 3.1f, a * 1.7f, s.seed + 23u))));
                    // This draw is keyed by coarse arc and radius blocks rather than by cell, so
                    // neighbouring cells in the same block share the value and the tongue's
                    // strength changes in patches.
                    float wander = FallenMesh.Rand(s.seed, (uint)(7000 + Mathf.FloorToInt(a * r / (0.16f * r + 0.004f) + 64f) * 131 + Mathf.FloorToInt(rho / (0.22f * r + 0.004f))));
                    float tear = tongue * Mathf.Exp(-nz * nz) * Smooth(-0.3f, 0.95f, lean) * (0.75f + 0.5f * jit) * (0.4f + 0.6f * wander);
                    float deep = span * splint * 0.13f * field * Smooth(-0.3f, 0.5f, lean);
                    float scale = span * (0.012f + 0.035f * splint) * bands * Smooth(-0.5f, 0.3f, lean);
                    float cut = span * (0.008f + 0.014f * splint) * (2f * jit - 1f);
                    float gent = FallenMesh.Rand(s.seed, cell + 2u);
                    // gent cubed keeps most hatches slightly negative (the lowest is −0.012) and
                    // lets a few rise to 0.098, both scaled by span and splint.
                    float hatch = span * splint * Smooth(-0.1f, 0.5f, lean) * (0.11f * gent * gent * gent - 0.012f);

                    float yy = shoulder + tear + deep + scale + cut + hatch;
                    // On the far side, past a lean of −0.12, 40% of the relief is kept. Four
                    // stepped block levels (0, 1/3, 2/3, 1 from the floored noise) are added, with
                    // a slope against the keeper side. Cells there count as crushed only when
                    // splint exceeds 0.15.
                    if (lean < -0.12f) {
                        // The far side: stepped blocks, marked as crushed.
                        float blk = Mathf.Floor((0.5f + 0.5f * Noise(cx * wNoise * 0.8f + 7.3f, cz * wNoise * 0.8f, s.seed + 17u)) * 3.99f) / 3f;
                        yy = 0.4f * yy + span * (0.05f + 0.06f * splint) * (blk - 0.5f)
                             + span * 0.03f * bands + span * 0.012f * (2f * jit - 1f) - fside * r * 0.04f;
                        f.crushed[k, j] = splint > 0.15f;
                    }
                    for (int g = 0; g < gouges; g++) {
                        float dTh = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, gAngle[g] * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                        float halfAng = 0.5f * gHalf[g] * (0.8f + 0.4f * Noise(share * 4f + g * 7f, g * 3.3f, s.seed + 21u));
                        // Inside a gouge's noisy angular width and beyond a seeded inner share
                        // (0.2 to 0.32), the gouge replaces the height outright. Where gouges
                        // overlap, the last one in the loop wins.
                        if (dTh < halfAng && share > 0.2f + 0.12f * FallenMesh.Rand(s.seed, cell + 3u))
                            yy = gDepth[g] * (0.85f + 0.3f * FallenMesh.Rand(s.seed, cell + 4u)) + cut + scale;
                    }
                    // Brash wood breaks flatter, and the hairline quantises it.
                    yy = Mathf.Lerp(yy, span * (0.045f * field + 0.03f * bands + 0.02f * (jit - 0.5f)) + fside * 0.08f * r * lean, brash);
                    if (hairline > 0f) {
                        float dart = span * 0.045f;
                        // Heights snap to steps of 0.045 span (0.018 when span is 0.4), blended in
                        // by hairline and offset by half the cell's cut.
                        yy = Mathf.Lerp(yy, Mathf.Round(yy / dart) * dart + 0.5f * cut, hairline);
                    }
                    // The whole relief, tongue included, is scaled by the erosion factor, which is
                    // 1 at or before the break.
                    f.h[k, j] = yy * erode;
                }
            }

            // Bark peel on both sides of the rim.
            for (int j = 0; j < f.sectors; j++) {
                float a = f.angle[f.rings, j];
                // arc is 0 on the far side and 1 where cos(a) ≥ 0.7. The strong peel term applies
                // in full on the side opposite the keeper (below when keeper is +1) and at 0.4 on
                // the other. Each side has its own noise seed.
                float arc = Smooth(-0.3f, 0.7f, Mathf.Cos(a));
                float v = 0.5f + 0.5f * Noise(Mathf.Cos(a) * 2.5f, Mathf.Sin(a) * 2.5f, s.seed + 7u);
                f.peelBelow[j] = span * (0.008f + (0.02f + 0.07f * splint * arc * (fside > 0f ? 1f : 0.4f)) * v);
                v = 0.5f + 0.5f * Noise(Mathf.Cos(a) * 2.5f + 9f, Mathf.Sin(a) * 2.5f, s.seed + 8u);
                f.peelAbove[j] = span * (0.008f + (0.02f + 0.07f * splint * arc * (fside < 0f ? 1f : 0.4f)) * v);
            }
            return f;
        }

        // How much of the fracture relief is left at this point along the piece.
        static float Erosion(FallenLook look, in BreakSpec s) {
            // The decay applies only when s.x lies past s.breakX, and durable wood slows it. For
            // example, durable 0 at a distance of 0.5 gives exp(−1.4) ≈ 0.25. With durable 1 the
            // same point keeps exp(−0.42) ≈ 0.66.
            return Mathf.Exp(-2.8f * (1f - 0.7f * look.durable) * Mathf.Max(0f, s.x - s.breakX));
        }

        // Hermite smoothstep and a seeded value noise.
        static float Smooth(float e0, float e1, float x) {
            // Hermite ramp: 0 at or below e0, 1 at or above e1, with zero slope at both ends. It
            // expects e0 ≠ e1.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Value noise. Each integer lattice corner gets a hashed Rand draw mapped by ×2−1, and the
        /// four corners are blended with smoothstep weights, so the result is continuous across
        /// cell edges.
        /// </summary>
        public static float Noise(float x, float z, uint seed) {
            float L(int i, int k) {
                return FallenMesh.Rand(seed, (uint)(i * 73856093 ^ k * 19349663 ^ 1540483477)) * 2f - 1f;
            }
            int xi = Mathf.FloorToInt(x), zi = Mathf.FloorToInt(z);
            float xf = x - xi, zf = z - zi;
            xf = xf * xf * (3f - 2f * xf);
            zf = zf * zf * (3f - 2f * zf);
            return Mathf.Lerp(Mathf.Lerp(L(xi, zi), L(xi + 1, zi), xf), Mathf.Lerp(L(xi, zi + 1), L(xi + 1, zi + 1), xf), zf);
        }

        // ---- building -----------------------------------------------------------

        // Builds the end on `side`, computing the fracture model from the spec.
        public static void Build(FallenMesh into, in BreakSpec s, BreakSide side, Matrix4x4 toTarget) {
            // Rebuilds the model with Field. The same spec always gives the same model, so both
            // ends built this way still meet.
            Build(into, s, Field(s), side, toTarget);
        }

        // Builds the end on `side` from a given fracture model: the end surface,
        // the wood and bark rim, the optional sleeve and the splinters.
        public static void Build(FallenMesh into, in BreakSpec s, Fracture f, BreakSide side, Matrix4x4 toTarget) {
            FallenLook look = s.look ?? FallenLook.For("", 1);
            // dir is +1 for the Below end and −1 for Above. Heights are multiplied by dir, and the
            // matrix given to Begin also scales y by dir.
            float dir = side == BreakSide.Below ? 1f : -1f;
            into.Begin(toTarget * Matrix4x4.Scale(new Vector3(1f, dir, 1f)));
            // flags carries breakX, clamped below 1 so that Surface can add 2 for crushed
            // triangles without touching the fraction. For example, 0.4 becomes 2.4.
            float r = f.radius, flags = Mathf.Clamp(s.breakX, 0f, 0.999f), rand = FallenMesh.Rand(s.seed, 30000u);

            Surface(into, f, dir, flags, rand);

            float tileU = s.barkTile > 0f ? s.barkTile : 0.8f;
            // This is the number of bark tiles around the circumference, at least 1. For example,
            // r = 0.2 with the 0.8 default tile gives round(1.257 / 0.8) = 1. The Above end's
            // tiles are shifted by 0.37 so the two ends do not line up.
            int sideCols = Mathf.Max(1, Mathf.RoundToInt(2f * Mathf.PI * r / tileU));
            float tilePhase = FallenMesh.Rand(s.seed, 3u) + (side == BreakSide.Below ? 0f : 0.37f);
            float sleeveHeight = s.sleeve > 0f ? s.sleeve * 1.1f : 0f;

            // Bark edge and fracture rim heights per sector, on this end's side.
            var tear = new float[f.sectors];
            var hRing = new float[f.sectors];
            for (int j = 0; j < f.sectors; j++) {
                // Both arrays are multiplied by dir so they sit in the same mirrored frame as the
                // surface heights.
                tear[j] = dir * BarkTear(f, side, f.angle[f.rings, j]);
                hRing[j] = dir * f.h[f.rings, j];
            }
            for (int j = 0; j < f.sectors; j++) {
                int jn = (j + 1) % f.sectors;
                float a0 = f.angle[f.rings, j], a1 = f.angle[f.rings, jn];
                // In the last sector the next angle wraps to 0, so 2π is added. This keeps a1
                // above a0 and puts the midpoint angle inside the sector rather than opposite it.
                if (jn == 0) a1 += 2f * Mathf.PI;
                float sectorRand = FallenMesh.Rand(s.seed, (uint)(31000 + j));

                // The wood strip between the bark edge and the fracture rim.
                int v = into.VertexCount;
                // A quad at the wood radius, running from the bark edge height down or up to the
                // fracture rim height. TriOut winds it to face radially out at the sector
                // midpoint.
                var p0 = Rim(f.WoodRadiusAt(a0), a0, tear[j]);
                var p1 = Rim(f.WoodRadiusAt(a1), a1, tear[jn]);
                var q1 = Rim(f.WoodRadiusAt(a1), a1, hRing[jn]);
                var q0 = Rim(f.WoodRadiusAt(a0), a0, hRing[j]);
                into.Vertex(p0, RimNormal(f, a0, true), Vector3.right, Fibre(p0, dir), Vector3.up, flags, FallenMesh.Part.Wood, 1f, rand, 0.9f);
                into.Vertex(p1, RimNormal(f, a1, true), Vector3.right, Fibre(p1, dir), Vector3.up, flags, FallenMesh.Part.Wood, 1f, rand, 0.9f);
                into.Vertex(q1, RimNormal(f, a1, true), Vector3.right, Fibre(q1, dir), Vector3.up, flags, FallenMesh.Part.Wood, 1f, rand, 0.9f);
                into.Vertex(q0, RimNormal(f, a0, true), Vector3.right, Fibre(q0, dir), Vector3.up, flags, FallenMesh.Part.Wood, 1f, rand, 0.9f);
                Vector3 outw = Rim(1f, 0.5f * (a0 + a1), 0f);
                TriOut(into, v, v + 1, v + 2, p0, p1, q1, outw);
                TriOut(into, v, v + 2, v + 3, p0, q1, q0, outw);

                // The bark face, from the wood rim out to the bark outer rim.
                P.Clear(); Uv.Clear(); Rad.Clear(); Cav.Clear();
                // The bark ring is a flat quad at the bark edge height, from the wood radius out
                // to the outer radius.
                P.Add(Rim(f.WoodRadiusAt(a0), a0, tear[j]));
                P.Add(Rim(f.RadiusAt(a0), a0, tear[j]));
                P.Add(Rim(f.RadiusAt(a1), a1, tear[jn]));
                P.Add(Rim(f.WoodRadiusAt(a1), a1, tear[jn]));
                foreach (var p in P) { Uv.Add(new Vector3(p.x, p.z, 0)); Rad.Add(1f); Cav.Add(0.85f); }
                var t = new Vector3(-Mathf.Sin(0.5f * (a0 + a1)), 0f, Mathf.Cos(0.5f * (a0 + a1)));
                into.Face(P, Uv, Rad, Cav, Rim(0.5f * (f.RadiusAt(a0) + f.WoodRadiusAt(a0)), 0.5f * (a0 + a1), 0.5f * (tear[j] + tear[jn]) + r), t, Vector3.up, 0f, FallenMesh.Part.Bark, sectorRand);

                // Bark sleeve: the outer bark from below the break up to the bark edge.
                if (sleeveHeight <= 0f) continue;
                int v2 = into.VertexCount;
                // The sleeve quad runs on the outer radius from sleeveHeight below the break up to
                // the bark edge. Its u coordinate wraps sideCols times around the circle, and its
                // v coordinate is height divided by tileU plus the side's phase.
                foreach (var (a, y0, r0) in new[] { (a0, -sleeveHeight, f.RadiusAt(a0)), (a1, -sleeveHeight, f.RadiusAt(a1)),
                                                    (a1, tear[jn], f.RadiusAt(a1)), (a0, tear[j], f.RadiusAt(a0)) }) {
                    var radial = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    into.Vertex(radial * r0 + Vector3.up * y0, RimNormal(f, a, false), new Vector3(-radial.z, 0, radial.x),
                                new Vector2(a / (2f * Mathf.PI) * sideCols, y0 / tileU + tilePhase), Vector3.up, 0f, default(FallenMesh.Part), 1f, sectorRand, 1f);
                }
                var t0 = Rim(f.RadiusAt(a0), a0, -sleeveHeight);
                var t1 = Rim(f.RadiusAt(a1), a1, -sleeveHeight);
                var t2 = Rim(f.RadiusAt(a1), a1, tear[jn]);
                var t3 = Rim(f.RadiusAt(a0), a0, tear[j]);
                TriOut(into, v2, v2 + 1, v2 + 2, t0, t1, t2, outw);
                TriOut(into, v2, v2 + 2, v2 + 3, t0, t2, t3, outw);
            }

            // Splinters reuse the same model, so their roots sit on the drawn face.
            if (!s.surfaceOnly) Splinters(into, s, f, look, side, dir);
        }

        // ---- the drawn surface -------------------------------------------------

        // The fracture face as a triangle fan and ring strips over the grid, with
        // normals smoothed across faces closer than the crease angle.
        struct Grid { public int sectors; public Vector3[] pos; public List<int> tris; public List<bool> crushedTri; }
        /// <summary>
        /// Shared scratch buffers for FallenMesh.Face. They are cleared before each face is filled.
        /// </summary>
        static readonly List<Vector3> P = new(), Uv = new();
        static readonly List<float> Rad = new(), Cav = new();
        /// <summary>
        /// Node 0 is the centre, and ring k ≥ 1 starts at 1 + (k−1)·sectors. For example, with 20
        /// sectors Node(2, 3) is 24.
        /// </summary>
        static int Node(int k, int j, ref Grid g) { return k == 0 ? 0 : 1 + (k - 1) * g.sectors + j; }

        static void AddTri(int a, int b, int c, bool crushed, ref Grid g) {
            // Swaps two corners so that every triangle's normal has a non-negative y in the grid's
            // own frame.
            if (Vector3.Cross(g.pos[b] - g.pos[a], g.pos[c] - g.pos[a]).y < 0f) (b, c) = (c, b);
            g.tris.Add(a); g.tris.Add(b); g.tris.Add(c); g.crushedTri.Add(crushed);
        }

        static void Surface(FallenMesh into, Fracture f, float dir, float flags, float rand) {
            // n counts one centre node plus one node per sector on each ring from 1 to nR.
            int nR = f.rings, cols = f.sectors, n = 1 + nR * cols;
            var r = new Grid { sectors = cols, pos = new Vector3[n] };
            var wood = new float[n];
            for (int k = 0; k <= nR; k++)
                for (int j = 0, cnt = k == 0 ? 1 : cols; j < cnt; j++) {
                    float rho = f.Rho(k, j);
                    r.pos[Node(k, j, ref r)] = new Vector3(rho * Mathf.Cos(f.angle[k, j]),
                        dir * f.h[k, j], rho * Mathf.Sin(f.angle[k, j]));
                    wood[Node(k, j, ref r)] = f.ringShare[k];
                }
            r.tris = new List<int>(); r.crushedTri = new List<bool>();
            for (int k = 0; k < nR; k++)
                for (int j = 0; j < cols; j++) {
                    int jn = (j + 1) % cols;
                    // Each cell takes the crushed flag of its outer corner. Ring 0 is fanned to
                    // ring 1 and every later band is split into two triangles.
                    bool crushed = f.crushed[k + 1, j];
                    if (k == 0) AddTri(Node(0, 0, ref r), Node(1, j, ref r), Node(1, jn, ref r), crushed, ref r);
                    else {
                        AddTri(Node(k, j, ref r), Node(k + 1, j, ref r), Node(k + 1, jn, ref r), crushed, ref r);
                        AddTri(Node(k, j, ref r), Node(k + 1, jn, ref r), Node(k, jn, ref r), crushed, ref r);
                    }
                }

            // Area-weighted face normals, the faces around each vertex, and how far
            // each vertex sits below the mean height of its neighbours.
            var faceN = new Vector3[r.tris.Count / 3];
            var rim = new List<int>[n];
            for (int v = 0; v < n; v++) rim[v] = new List<int>(6);
            for (int t = 0; t < faceN.Length; t++) {
                int a = r.tris[3 * t], b = r.tris[3 * t + 1], c = r.tris[3 * t + 2];
                // The unnormalised cross product is twice the triangle's area, so larger faces
                // weigh more when the normals are summed.
                faceN[t] = Vector3.Cross(r.pos[b] - r.pos[a], r.pos[c] - r.pos[a]);
                rim[a].Add(t); rim[b].Add(t); rim[c].Add(t);
            }
            var drop = new float[n];
            for (int v = 0; v < n; v++) {
                float rise = 0f; int cnt = 0;
                foreach (int t in rim[v])
                    for (int i = 0; i < 3; i++) {
                        int u = r.tris[3 * t + i];
                        if (u != v) { rise += r.pos[u].y; cnt++; }
                    }
                // drop is 1 at or above the neighbour mean and falls to 0.55 when a vertex sits
                // 0.16 radius below it. Neighbours are counted once per shared face. For example,
                // radius 0.2 and 0.016 below the mean give 1 − 0.45 × 0.5 = 0.775.
                float H = 0.16f * f.radius;
                drop[v] = 1f - 0.45f * Mathf.Clamp01((rise / Mathf.Max(1, cnt) - r.pos[v].y) / H);
            }

            for (int t = 0; t < faceN.Length; t++) {
                Vector3 plane = faceN[t].normalized;
                // Each triangle writes its own three vertices, so a vertex can take a different
                // smoothed normal in each face around it, and creases stay sharp.
                int v = into.VertexCount;
                for (int i = 0; i < 3; i++) {
                    int vi = r.tris[3 * t + i];
                    Vector3 sum = Vector3.zero;
                    // Sums only the faces within the crease angle of this face, area-weighted. The
                    // face's own plane is the fallback for a degenerate sum.
                    foreach (int u in rim[vi]) if (Vector3.Dot(faceN[u].normalized, plane) > CreaseCos) sum += faceN[u];
                    Vector3 smooth = sum.sqrMagnitude > 1e-20f ? sum.normalized : plane;
                    into.Vertex(r.pos[vi], smooth, Vector3.right, Fibre(r.pos[vi], dir), Vector3.up,
                        flags + (r.crushedTri[t] ? 2f : 0f), FallenMesh.Part.Wood, wood[vi], rand, drop[vi]);
                }
                into.Tri(v, v + 1, v + 2);
            }
        }

        /// <summary>
        /// Multiplying y by dir again undoes the mirroring, because dir² = 1. Fibre therefore
        /// returns the model's own height on both ends.
        /// </summary>
        static Vector3 Fibre(Vector3 p, float dir) { return new Vector3(p.x, dir * p.y, p.z); }

        // Outward rim normal at `a`, from the chord across a small angle either
        // side; `wood` reads the wood rim, otherwise the bark outer rim.
        static Vector3 RimNormal(Fracture f, float a, bool wood) {
            // The chord spans 0.02 rad either side of a. Without a profile this gives the plain
            // radial direction. With a profile the normal tilts to follow the outline, flipped if
            // needed to point outward.
            float R(float b) { return wood ? f.WoodRadiusAt(b) : f.RadiusAt(b); }
            Vector3 a0 = Rim(R(a - 0.02f), a - 0.02f, 0f);
            Vector3 chord = Rim(R(a + 0.02f), a + 0.02f, 0f) - a0;
            var n = new Vector3(chord.z, 0f, -chord.x);
            if (Vector3.Dot(n, Rim(1f, a, 0f)) < 0f) n = -n;
            return n.sqrMagnitude > 1e-12f ? n.normalized : Rim(1f, a, 0f);
        }

        // Point at angle `a`, planar radius `rho`, height `y`.
        static Vector3 Rim(float rho, float a, float y) {
            return new Vector3(rho * Mathf.Cos(a), y, rho * Mathf.Sin(a));
        }

        // Emit a triangle wound so that its normal faces `outward`.
        static void TriOut(FallenMesh into, int a, int b, int c, Vector3 pa, Vector3 pb, Vector3 pc, Vector3 outward) {
            // Flips the winding when the triangle's normal points away from outward.
            if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), outward) < 0f) into.Tri(a, c, b); else into.Tri(a, b, c);
        }

        // Splinters: three-sided shards standing off the fracture face, each
        // seeded on its own, kept on this side or the other by the keeper side.
        static void Splinters(FallenMesh into, in BreakSpec s, Fracture f, FallenLook look, BreakSide side, float dir) {
            // brash, splint, slabbing and erosion repeat the formulas used in Field, so the shards
            // match the face they stand on.
            float wood = f.woodRadius, span = 2f * f.radius;
            float brash = look.Brashness(s.breakX);
            float splint = look.toughness * (1f - brash);
            float slabbing = look.slabs * (1f - 0.5f * brash);
            float erode = Erosion(look, s);
            // Slabbing but not splintering wood: fewer, flatter shards.
            bool bst = slabbing > 0.4f && splint < 0.3f;
            // This scales with the wood area. For example, wood 0.186, splint 0.5 and slabbing 0.2
            // give 146.7 × 0.76 ≈ 111, which is clamped to 96 at detail 0 or 24 otherwise. The
            // minimum is 3.
            int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * wood * wood * 1350f * (0.12f + splint + 0.7f * slabbing) * (bst ? 0.3f : 1f)), 3, s.detail == 0 ? 96 : 24);
            // Shard base size grows with the square root of radius over 0.3, so r = 0.2 gives
            // about 0.82.
            float weight = Mathf.Sqrt(Mathf.Clamp(f.radius / 0.3f, 0.05f, 2f));
            float runwise = Mathf.Clamp(s.breakX, 0f, 0.999f);
            var baseTri = new Vector3[3];
            var tipTri = new Vector3[3];

            for (int i = 0; i < count; i++) {
                // Each shard uses offsets from u to u + 14, within its stride of 31, so no two
                // shards share a draw.
                uint u = (uint)(40000 + 31 * i);
                float pick = FallenMesh.Rand(s.seed, u);
                // Split shards sit along the tongue; the others anywhere on the face.
                bool split = FallenMesh.Rand(s.seed, u + 12) < 0.65f * splint / (splint + 0.2f);
                float roll, r;
                if (split) {
                    roll = f.tongueAt + f.tongueWidth * (FallenMesh.Rand(s.seed, u + 1) + FallenMesh.Rand(s.seed, u + 13) - 1f);
                    r = 0.5f + 0.45f * FallenMesh.Rand(s.seed, u + 2);
                } else {
                    roll = 2f * Mathf.PI * FallenMesh.Rand(s.seed, u + 1);
                    r = Mathf.Sqrt(FallenMesh.Rand(s.seed, u + 2)) * 0.95f;
                }
                float root = r * f.WoodRadiusAt(roll), arc = Smooth(-0.2f, 0.6f, r * Mathf.Cos(roll));
                // Both ends make the same draw for a shard and keep it only when the draw's
                // outcome matches their side, so each shard is drawn on exactly one end. With
                // keeper +1, split shards go to the Below end 90% of the time.
                if ((split ? FallenMesh.Rand(s.seed, u + 3) < 0.5f + 0.4f * f.keeper : FallenMesh.Rand(s.seed, u + 3) < 0.5f + 0.3f * f.keeper * arc) != (side == BreakSide.Below))
                    continue;

                // Length of the shard, capped and worn down with the fracture.
                float npeel = span * (splint * arc * (0.03f + 0.3f * pick * pick)
                              + 0.012f * pick + slabbing * 0.02f * FallenMesh.Rand(s.seed, u + 4));
                // Slabbing-only wood caps shard length at 0.025, and other wood caps it at 0.27
                // span. Erosion is applied after the cap, and shards shorter than 0.006 are
                // skipped.
                npeel = Mathf.Min(npeel, bst ? 0.025f : 0.27f * span) * erode;
                if (npeel < 0.006f) continue;

                // Base size of the shard; a few near the front are long cracks.
                bool crackTip = !bst && arc > 0.5f && FallenMesh.Rand(s.seed, u + 14) < 0.18f;
                // The base half-size is clamped between 0.0025 and 0.025, and its width is 0.3 of
                // that. Crack tips instead get a long base of up to 0.3 wood radius and a fixed
                // narrow width.
                float hatchAt = Mathf.Clamp((bst ? 0.008f + 0.007f * pick : 0.004f + 0.012f * FallenMesh.Rand(s.seed, u + 5)) * weight, 0.0025f, 0.025f);
                float hatchWide = 0.3f * hatchAt;
                if (crackTip) {
                    hatchAt = Mathf.Min((0.03f + 0.04f * FallenMesh.Rand(s.seed, u + 5)) * weight, 0.3f * wood);
                    hatchWide = 0.003f + 0.002f * pick;
                }

                // Shard axis: up out of the face, leaning a little outward and sideways.
                Vector3 radial = new Vector3(Mathf.Cos(roll), 0, Mathf.Sin(roll));
                Vector3 tang = new Vector3(-radial.z, 0, radial.x);
                // The outward lean grows with the shard's distance from the centre. The sideways
                // tilt stays within ±0.04 before normalising.
                float dip = (0.02f + 0.1f * FallenMesh.Rand(s.seed, u + 6)) * r;
                Vector3 a = (Vector3.up + radial * dip
                             + tang * ((FallenMesh.Rand(s.seed, u + 7) - 0.5f) * 0.08f)).normalized;

                // Root just under the fracture face.
                Vector3 root3d = new Vector3(root * Mathf.Cos(roll), dir * f.H(root, roll) - 0.01f,
                    root * Mathf.Sin(roll));
                Vector3 away = crackTip || FallenMesh.Rand(s.seed, u + 8) >= 0.5f ? tang : radial;
                // ub and wb are perpendicular to the axis. Crack tips always use the tangent for
                // away, so their long base lies along the rim.
                Vector3 ub = Vector3.Cross(a, away).normalized;
                Vector3 wb = Vector3.Cross(ub, a).normalized;
                // The base triangle has one corner hatchAt along wb and two corners at −0.5
                // hatchAt, spread ±hatchWide along ub.
                baseTri[0] = root3d + wb * hatchAt;
                baseTri[1] = root3d - wb * (0.5f * hatchAt) + ub * hatchWide;
                baseTri[2] = root3d - wb * (0.5f * hatchAt) - ub * hatchWide;

                // Height of the shoulder and how far it narrows.
                float footD = bst ? 0.75f : crackTip ? 0.7f : 0.55f;
                float footR = bst ? 0.85f : crackTip ? 0.8f : 0.6f;
                Vector3 drift = radial * ((crackTip ? 0.25f : 0.06f) * npeel * (FallenMesh.Rand(s.seed, u + 9) + 0.3f));

                for (int k = 0; k < 3; k++)
                    tipTri[k] = InsideRim(f, root3d + (baseTri[k] - root3d) * footR + a * (footD * npeel) + drift * 0.3f);
                Vector3 apex = InsideRim(f, root3d + a * npeel + drift + ub * ((FallenMesh.Rand(s.seed, u + 10) - 0.5f) * 0.4f * hatchAt));
                float shade = r;
                float faceRand = FallenMesh.Rand(s.seed, u + 11);
                Vector3 tipMid = (tipTri[0] + tipTri[1] + tipTri[2]) / 3f;

                for (int z = 0; z < 3; z++) {
                    int z2 = (z + 1) % 3;
                    P.Clear(); Uv.Clear(); Rad.Clear(); Cav.Clear();
                    P.Add(baseTri[z]);
                    P.Add(baseTri[z2]);
                    P.Add(tipTri[z2]);
                    P.Add(tipTri[z]);
                    foreach (var q in P) { Uv.Add(Fibre(q, dir)); Rad.Add(shade); }
                    Cav.Add(0.6f); Cav.Add(0.6f); Cav.Add(0.9f); Cav.Add(0.9f);
                    Vector3 cen = (P[0] + P[1] + P[2] + P[3]) * 0.25f;
                    // Each side gets a quad from base to shoulder and a triangle from shoulder to
                    // apex. The reference point passed to Face is the face centre pushed four
                    // times further out from the shard's axis.
                    into.Face(P, Uv, Rad, Cav, cen + (cen - 0.5f * (root3d + tipMid)) * 4f,
                        Vector3.right, a, runwise, FallenMesh.Part.Wood, faceRand);

                    P.Clear(); Uv.Clear(); Rad.Clear(); Cav.Clear();
                    P.Add(tipTri[z]);
                    P.Add(tipTri[z2]);
                    P.Add(apex);
                    foreach (var q in P) { Uv.Add(Fibre(q, dir)); Rad.Add(shade); }
                    Cav.Add(0.9f); Cav.Add(0.9f); Cav.Add(1f);
                    Vector3 cenV = (P[0] + P[1] + P[2]) / 3f;
                    into.Face(P, Uv, Rad, Cav, cenV + (cenV - (2f * tipMid + apex) / 3f) * 4f,
                        Vector3.right, a, runwise, FallenMesh.Part.Wood, faceRand);
                }
            }
        }

        // Pull a point that lies outside the bark rim (with a little slack) back
        // onto it, keeping its height.
        static Vector3 InsideRim(Fracture f, Vector3 p) {
            // The rim slack is 3%. Points beyond it are scaled radially onto it, and their height
            // is unchanged.
            float rho = Mathf.Sqrt(p.x * p.x + p.z * p.z), top = 1.03f * f.RadiusAt(Mathf.Atan2(p.z, p.x));
            if (rho <= top) return p;
            float s = top / rho;
            return new Vector3(p.x * s, p.y, p.z * s);
        }

        // The fracture model: grid of rings and sectors with face heights,
        // crushed cells and bark peel, and an optional radius profile.
        public sealed class Fracture {
            public float radius;
            public float woodRadius;
            public float bark;
            public int rings;
            public int sectors;
            public float[] ringShare;
            public float[] ringR;
            public float[] profile;
            public float[,] angle;
            public float[,] h;
            public bool[,] crushed;
            public float[] peelBelow;
            public float[] peelAbove;
            public float keeper;
            public float tongueAt;
            public float tongueWidth;

            // Outer radius at angle `a`, from the profile when there is one.
            public float RadiusAt(float a) {
                // Without a profile the section is round. With one, the radius is linearly
                // interpolated between evenly spaced samples, wrapping after the last. For
                // example, 8 samples at a = 3π/8 give t = 1.5, halfway between samples 1 and 2.
                if (profile == null || profile.Length == 0) return radius;
                int n = profile.Length;
                float t = Mathf.Repeat(a, 2f * Mathf.PI) / (2f * Mathf.PI) * n;
                int i = Mathf.FloorToInt(t) % n;
                return Mathf.Lerp(profile[i], profile[(i + 1) % n], t - Mathf.Floor(t));
            }

            // Wood radius at angle `a`: inside the bark, but never below half the radius.
            public float WoodRadiusAt(float a) {
                // The bark is taken from the mean radius, so where the outline narrows the
                // half-radius floor can take over. For example, mean 0.3 gives bark 0.021, and a
                // sample of 0.03 then gives max(0.015, 0.009) = 0.015.
                return Mathf.Max(0.5f * RadiusAt(a), RadiusAt(a) - bark);
            }

            public float Rho(int k, int j) {
                // Uses the node's own jittered angle, so inner rings follow the outline too.
                return ringShare[k] * WoodRadiusAt(angle[k, j]);
            }

            // Face height at planar radius `rho` and angle `a`, interpolated over the grid.
            public float H(float rho, float a) {
                // The point's share of the wood radius locates it on a ring band. Because share is
                // clamped and ringShare[rings] is 1, the search always stops within the grid. For
                // example, with four rings a share of 0.45 falls in band 1 with tk ≈ 0.49.
                float share = Mathf.Clamp01(rho / Mathf.Max(1e-6f, WoodRadiusAt(a)));
                int k = 0;
                float tk = 1f;
                for (; k < rings; k++) {
                    if (share <= ringShare[k + 1]) {
                        tk = (share - ringShare[k]) / Mathf.Max(1e-6f, ringShare[k + 1] - ringShare[k]);
                        break;
                    }
                }
                if (k >= rings) k = rings - 1;
                // The sector lookup assumes evenly spaced angles, which is exact on the rim and
                // ignores the inner rings' jitter.
                float t = Mathf.Repeat(a, 2f * Mathf.PI) / (2f * Mathf.PI) * sectors;
                int j0 = Mathf.FloorToInt(t) % sectors, j1 = (j0 + 1) % sectors;
                float ts = t - Mathf.Floor(t);
                float inner = Mathf.Lerp(h[k, j0], h[k, j1], ts);
                float outer = Mathf.Lerp(h[k + 1, j0], h[k + 1, j1], ts);
                return Mathf.Lerp(inner, outer, tk);
            }
        }
    }
}
