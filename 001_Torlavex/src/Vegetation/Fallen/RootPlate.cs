/*
 * Generates the mesh of an upturned root plate and of the pit it leaves behind, all from one
 * PlateSpec and seed so that the same input always gives the same shape. Build first works out a
 * ragged rim radius for each angular spoke. It sweeps a cross-section profile around those spokes
 * to make a closed soil body with ridges, Voronoi blocks and cracks. It then hands the same spoke
 * radii, shrink and thickness to the clod, stone and root passes, so that clutter sits on the
 * surface just built. Pit works separately in world space, draping rings over a caller-supplied
 * ground height function and scattering clods and stones around the mouth. Everything is appended
 * to one FallenMesh, after a Begin call sets the matrix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Vegetation.Fallen
{
    /// <summary>The upturned root plate of a windthrown tree, and the pit it leaves in the ground.</summary>
    public static class RootPlate
    {
        /// <summary>Reference half extents of a plate, used to scale clutter counts by area.</summary>
        private const float RefHalfWidth = 1.7f, RefHalfLength = 1.3f;

        /// <summary>
        /// TopRings is the number of profile rows, counted from the centre, that form the upturned
        /// face and get ridges, blocks and cracks. The next RimRings rows form the rim, whose
        /// vertices are pushed mostly outward rather than up.
        /// </summary>
        internal const int TopRings = 8, RimRings = 4;

        /// <summary>
        /// The band of heights, in thicknesses, where clods, stones and fine roots are placed on
        /// the rim. RimHigh is also used as the radius of the third profile row.
        /// </summary>
        private const float RimLow = -0.08f, RimHigh = 0.26f;

        private const int Ridges = 7;

        private const float RidgeHeight = 0.2f;

        // Breakup cells on the face.
        private const float BlockCell = 0.42f, BlockStep = 0.16f, BlockTilt = 0.3f;

        /// <summary>
        /// CrackWidth is measured on Block's 0-to-1 cell edge factor, not in world units.
        /// CrackDepth is the groove depth in plate thicknesses.
        /// </summary>
        private const float CrackWidth = 0.22f, CrackDepth = 0.1f;

        /// <summary>Plate extents from the stem radius: half width, half length and thickness.</summary>
        public static (float half, float across, float thick) Size(float stemRadius, float rockiness)
        {
            // Example: a stem radius of 0.3 gives a diameter of 0.6 and a span of 3.3. With
            // rockiness 0 the thickness is 0.58 × 1.8 = 1.044, so the result is (1.65, 1.2375,
            // 1.044).
            float diameter = 2f * stemRadius;
            // The span is capped at 6 whatever the stem size, and is never below 0.8.
            float span = Mathf.Clamp(5.5f * diameter, 0.8f, 6f);
            // Soft, non-rocky ground (rockiness 0) lifts a plate up to 1.8 times thicker, and
            // fully rocky ground lifts the base thickness only.
            float thick = Mathf.Clamp(0.55f * diameter + 0.25f, 0.3f, 0.9f) *
                Mathf.Lerp(1.8f, 1f, Mathf.Clamp01(rockiness));
            // The second value is three quarters of the first, so plates are always wider across
            // than they are long.
            return (0.5f * span, 0.375f * span, thick);
        }

        /// <summary>
        /// Scales clutter counts by the plate's area relative to the reference plate, clamped to
        /// [min, 1]. Example: half extents of 0.85 × 0.65 give 0.5525 / 2.21 = 0.25, which a min of
        /// 0.4 raises to 0.4. Larger plates never get more clutter than the reference.
        /// </summary>
        private static float AreaShare(in PlateSpec s, float min) => Mathf.Clamp(
            s.halfWidth * s.halfLength / (RefHalfWidth * RefHalfLength), min, 1f);

        /// <summary>How far the plate has weathered away, from its decay and wetness.</summary>
        public static float Erosion(float x, float wetness) =>
            Smooth(0.04f, Mathf.Lerp(1f, 0.6f, wetness), x);

        /// <summary>
        /// The plate's cross-section from the centre of the face out over the rim and back under the soil, as
        /// <c>(radius, height, share, lift)</c>. Radii are fractions of the plate ellipse; heights are thicknesses.
        /// </summary>
        internal static (float r, float y, float share, float lift)[] Profile(float rockiness)
        {
            // d is 1 for soft ground and 0 for fully rocky ground. It only deepens and slightly
            // narrows the underside rows.
            float d = 1f - Mathf.Clamp01(rockiness);
            // There are 17 rows. Rows 0–7 are the face, rows 8–11 are the rim turning under (r
            // peaks at 1), and rows 12–16 are the underside, with radii falling back to 0. The
            // share column rises from 0 on the face to 1 at the underside centre. Lift scales the
            // noise displacement in Build. Both poles have r = 0, so their ring of vertices
            // collapses to a point.
            return new[]
            {
                (0.00f, 0.66f, 0f, 0.03f),
                (0.12f, 0.65f, 0f, 0.05f),
                ( RimHigh, 0.62f, 0f, 0.08f),
                (0.40f, 0.58f, 0f, 0.10f),
                (0.54f, 0.54f, 0f, 0.12f),
                (0.67f, 0.50f, 0.02f, 0.14f),
                (0.79f, 0.45f, 0.05f, 0.17f),
                (0.89f, 0.38f, 0.10f, 0.20f),
                (0.96f, 0.27f, 0.22f, 0.28f),
                (1f, 0.14f, 0.36f, 0.34f),
                (0.98f, 0.01f, 0.50f, 0.34f),
                (0.92f, -0.1f, 0.62f, 0.32f),
                // the underside
                (Mathf.Lerp(0.8f, 0.76f, d), Mathf.Lerp(-0.22f, -0.3f, d), 0.74f, 0.3f),
                (Mathf.Lerp(0.64f, 0.6f, d), Mathf.Lerp(-0.36f, -0.5f, d), 0.86f, 0.28f),
                (Mathf.Lerp(0.45f, 0.42f, d), Mathf.Lerp(-0.5f, -0.7f, d), 0.95f, 0.26f),
                (Mathf.Lerp(0.24f, 0.22f, d), Mathf.Lerp(-0.6f, -0.86f, d), 1f, 0.22f),
                (0f, Mathf.Lerp(-0.64f, -0.92f, d), 1f, 0.15f),
            };
        }

        /// <summary>Height of the plate's underside at radius <paramref name="rr"/>, in thicknesses.</summary>
        internal static float UnderY(float rr, float rockiness)
        {
            // Builds the whole profile on each call, so calls in a loop repeat that work.
            var prof = Profile(rockiness);
            // Starts at row 12 because underside radii fall from row 11 onward. The first row
            // whose radius is at or below rr brackets rr together with the row before it.
            for (int j = 12; j < prof.Length; j++)
            {
                if (rr >= prof[j].r)
                {
                    var prev = prof[j - 1];
                    // Example with rockiness 1: rows 11 and 12 are (0.92, −0.1) and (0.8, −0.22).
                    // For rr = 0.86 the factor is 0.06 / 0.12 = 0.5, giving −0.16. Any rr above
                    // 0.92 clamps to row 11's −0.1.
                    return Mathf.Lerp(prof[j].y, prev.y,
                        Mathf.Clamp01((rr - prof[j].r) / Mathf.Max(0.0001f, prev.r - prof[j].r)));
                }
            }
            // Reached only for rr below 0, since row 16 has radius 0 and catches rr = 0 itself.
            return prof[prof.Length - 1].y;
        }

        /// <summary>Voronoi block test: per-block height, tilt and an edge factor across the cell.</summary>
        private static (float h, float tilt, float cell) Block(float x, float z, uint seed, float cell)
        {
            // Works in cell units, so the feature points are one per integer cell.
            float sx = x / cell, sz = z / cell;
            int ix = Mathf.FloorToInt(sx), iz = Mathf.FloorToInt(sz);
            // The distances of the nearest and second-nearest feature points. The starting value
            // of 9 exceeds any distance within the 3×3 neighbourhood.
            float best = 9f, next = 9f;
            uint id = 0;
            Vector2 off = Vector2.zero;
            // Checking the 3×3 block of cells is enough, because each feature point stays inside
            // its own cell (offset 0.15 to 0.85).
            for (int jz2 = -1; jz2 <= 1; jz2++) for (int ix2 = -1; ix2 <= 1; ix2++)
                {
                    // A spatial hash of the neighbour cell's integer coordinates, mixed with the
                    // seed, gives each cell a stable id and jitter.
                    uint h = FallenMesh.Mix(seed, (uint)((ix + ix2) * 73856093 ^ (iz + jz2) * 19349663));
                    float dx = ix + ix2 + 0.15f + 0.7f * FallenMesh.Rand(h, 1) - sx,
                        dz = iz + jz2 + 0.15f + 0.7f * FallenMesh.Rand(h, 2) - sz,
                        d = Mathf.Sqrt(dx * dx + dz * dz);
                    // When the nearest point changes, the old best moves down to second place. The
                    // offset from the nearest feature point to the sample is kept for the tilt.
                    if (d < best) { next = best; best = d; id = h; off = new Vector2(-dx, -dz); }
                    else if (d < next) next = d;
                }
            float a = 6.2831855f * FallenMesh.Rand(id, 3);
            // A per-block random direction and strength, the same for every sample in the block.
            Vector2 slip = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * FallenMesh.Rand(id, 4);
            // The tilt is a planar ramp across the block, scaled back to world units. The edge
            // factor is 1 at the feature point and 0 where the two nearest points are equally far.
            // Example: best 0.2 and next 0.6 give 0.667.
            return (FallenMesh.Rand(id, 5), Vector2.Dot(slip, off) * cell,
                Mathf.Clamp01(1f - best / Mathf.Max(next, 1e-4f)));
        }

        /// <summary>Smoothstep.</summary>
        private static float Smooth(float e0, float e1, float x)
        {
            // Requires e0 != e1. Inputs outside the edges clamp to 0 or 1.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>Builds the plate into <paramref name="into"/>, then transforms to caller space.</summary>
        public static void Build(FallenMesh into, in PlateSpec s, Matrix4x4 toTarget)
        {
            // A missing look falls back to the default returned by FallenLook.For.
            FallenLook look = s.look ?? FallenLook.For("", 1);
            // The across direction is flattened onto the ground plane. A near-zero vector falls
            // back to world right, so the frame always exists.
            Vector3 across = s.across.sqrMagnitude > 1e-6f
                ? new Vector3(s.across.x, 0f, s.across.z).normalized : Vector3.right;

            float erode = Erosion(s.x, s.wetness);
            // Full erosion halves the plate's radius and cuts its thickness by 55%.
            float shrink = 1f - 0.5f * erode;
            float thickness = s.thickness * (1f - 0.55f * erode);
            // Raises the thinned plate by half the thickness lost. Example: thickness 1 and
            // erosion 0.5 give 0.725, so the lift is 0.1375. This matrix also goes to Roots for
            // the kiawe break end.
            Matrix4x4 worldM = toTarget * Matrix4x4.Translate(Vector3.up * (0.5f * (s.thickness - thickness)));
            into.Begin(worldM);

            float rockiness = Mathf.Clamp01(s.rockiness);
            // The number of spokes around the plate. Every per-spoke array and the clutter spoke
            // lookups follow this count.
            int sides = s.detail == 0 ? 56 : 30;
            const int rings = TopRings;        // rings of the top face
            // Random phases for the rim lobes and the face ridges.
            float twist = FallenMesh.Rand(s.seed, 501) * 6.283f, lean = FallenMesh.Rand(s.seed, 502) * 6.283f;

            float hw = s.halfWidth, hl = s.halfLength;
            // Perpendicular to across in the ground plane; the second axis of the plate ellipse.
            Vector3 along = Vector3.Cross(across, Vector3.up);
            // Angle 0 points along across and angle π/2 points along the second axis.
            Vector3 EllipseDir(float a) => across * Mathf.Cos(a) + along * Mathf.Sin(a);
            // The polar radius of the ellipse with semi-axes hw (across) and hl (along). Example:
            // angle 0 gives hw and angle π/2 gives hl.
            float InvSpeed(float a) => 1f / Mathf.Sqrt(
                Mathf.Cos(a) * Mathf.Cos(a) / (hw * hw) + Mathf.Sin(a) * Mathf.Sin(a) / (hl * hl));

            // The rim radius of each spoke. Clods, Stones and Roots receive it as rim and look up
            // spokes by angle, so its length must stay equal to sides.
            float[] rimRadius = new float[sides];
            for (int w = 0; w < sides; w++)
            {
                // rip marks stretches of rim torn back by up to 32%. It is a smooth noise band
                // along the circle rather than a per-spoke choice.
                float a = 6.2831855f * w / sides, rip = Smooth(0.2f, 0.7f, BreakEnd.Noise(a * 2.3f, 3.7f, s.seed + 31));
                // The ellipse radius is multiplied by the tear, then by two random bites (roughly
                // 14% and 20% of spokes, cutting to 0.8–0.92 or 0.9–0.95), then by lobes of order
                // 3, 5 and 11 plus noise and a ±0.04 jitter per spoke.
                rimRadius[w] = InvSpeed(a) * (1f - 0.32f * rip)
                    * (FallenMesh.Rand(s.seed, (uint)(650 + w)) < 0.14f ? 0.8f + 0.12f * FallenMesh.Rand(s.seed, (uint)(660 + w)) : 1f)
                    * (FallenMesh.Rand(s.seed, (uint)(670 + w)) < 0.2f ? 0.9f + 0.05f * FallenMesh.Rand(s.seed, (uint)(680 + w)) : 1f)
                    * (0.94f + 0.09f * Mathf.Sin(3f * a + twist) + 0.06f * Mathf.Sin(5f * a + lean)
                    + 0.04f * Mathf.Sin(11f * a + twist + lean) + 0.07f * BreakEnd.Noise(a * 4f, 0.5f, s.seed + 3)
                    + 0.08f * (FallenMesh.Rand(s.seed, (uint)(600 + w)) - 0.5f));
            }
            var prof = Profile(rockiness);
            // An approximate ellipse circumference, used to turn a spoke index into arc length for
            // the clump lookup.
            float circ = Mathf.PI * (hw + hl);
            var acc = new float[prof.Length];
            // acc[j] is the cumulative arc length down the profile in world units, with radius
            // scaled by the mean half extent. Used as the second clump coordinate, it keeps clumps
            // roughly the same size on steep rim rows and flat face rows.
            for (int j = 1; j < prof.Length; j++)
                acc[j] = acc[j - 1] + new Vector2((prof[j].r - prof[j - 1].r) * 0.5f * (hw + hl), (prof[j].y - prof[j - 1].y) * thickness).magnitude;

            // These lists run in parallel, one entry per vertex at index j * sides + w. The
            // triangle loop depends on that order.
            var v = new List<Vector3>(); var rad = new List<float>(); var uv = new List<Vector3>(); var reach = new List<float>();
            for (int j = 0; j < prof.Length; j++)
            {
                for (int w = 0; w < sides; w++)
                {
                    float a = 6.2831855f * w / sides;
                    var (ro, y, share, lift) = prof[j];
                    // Reach is the profile radius clamped to [0,1]. It is passed to Smooth as the
                    // optional per-vertex value.
                    reach.Add(Mathf.Clamp01(ro));
                    Vector3 dir = EllipseDir(a);
                    Vector3 pos = dir * (rimRadius[w] * shrink * ro) + Vector3.up * (y * thickness);
                    // The normal used for displacement. Face and underside rows push along ±up
                    // plus outward, and the four rim rows get only 0.2 of the vertical part, so
                    // they bulge sideways. At a pole the outward part is dropped.
                    Vector3 n = (dir * (ro > 0.01f ? 1f : 0f) + Vector3.up * Mathf.Sign(y) * (j < rings || j >= rings + 4 ? 1f : 0.2f)).normalized;
                    // At the poles the spoke index is replaced by 0 here, in the clump position
                    // and in the random key. The coincident pole vertices then get identical
                    // offsets and the cap stays closed.
                    float rr = ro < 0.01f ? 0f : w * 36f / sides;
                    float det = BreakEnd.Noise(rr * 0.45f, j * 0.7f, s.seed) + 0.4f * BreakEnd.Noise(rr * 1.1f + 5f, j * 1.6f, s.seed + 1);
                    float cells = Clumps(circ * Mathf.Max(ro, 0.15f) * (ro < 0.01f ? 0 : w) / sides, acc[j],
                        s.seed + 9, BlockStep) - 0.5f;
                    // The displacement is scaled by the row's lift and by thickness. It mixes
                    // noise, clump cells (weighted by share, with a floor of 0.35 on face rows)
                    // and a per-vertex random step.
                    float h = lift * thickness * (0.6f * det
                        + 1.1f * cells * Mathf.Max(Mathf.Clamp01(share * 4f), j < rings ? 0.35f : 0f)
                        + BlockTilt * (FallenMesh.Rand(s.seed, (uint)(1700 + j * 97 + (ro < 0.01f ? 0 : w))) - 0.5f));
                    pos += n * h;
                    if (j < rings)
                    {
                        // Seven ridges around the face. Raising to the fourth power sharpens the
                        // cosine into narrow crests, and noise bends their paths.
                        float kink = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(Ridges * a + lean + 1.6f * BreakEnd.Noise(ro * 2.5f, a * 1.3f, s.seed + 41)), 4f);
                        // The ridges fade in from radius 0.06 to 0.3 and lower toward the rim, so
                        // the centre stays flat.
                        pos.y += RidgeHeight * thickness * kink * Smooth(0.06f, 0.3f, ro) * (1.15f - ro);
                        // The block lookup uses the displaced horizontal position. Its cell size
                        // grows with thickness, from 0.8 to 1.15 times BlockCell (0.336–0.483).
                        var (bh, tilt, bcell) = Block(pos.x, pos.z, s.seed + 13, BlockCell * Mathf.Clamp(thickness / 0.5f, 0.8f, 1.15f));
                        // Blocks and cracks start around radius 0.12 and are full from 0.45, so
                        // the centre stays unbroken.
                        float rip = Smooth(0.12f, 0.45f, ro);
                        pos.y += rip * (BlockStep * thickness * (bh - 0.5f) + BlockTilt * tilt);
                        // crack is 1 on a cell boundary and fades out as the edge factor rises
                        // from 0.04 to CrackWidth.
                        float crack = rip * (1f - Smooth(0.04f, CrackWidth, bcell));
                        pos.y -= CrackDepth * thickness * crack;
                        // Crack lines raise the vertex's share, up to 0.35, so that channel marks
                        // the grooves as well as the underside.
                        share = Mathf.Max(share, 0.35f * crack);
                    }
                    // The object-space position doubles as a 3D uv.
                    v.Add(pos); rad.Add(share); uv.Add(pos);
                }
            }
            var t = new List<int>();
            for (int j = 0; j + 1 < prof.Length; j++)
                for (int w = 0; w < sides; w++)
                {
                    // Adjacent rows are joined by two triangles per spoke, and the modulo closes
                    // the seam between the last spoke and the first.
                    int wn = (w + 1) % sides, a0 = j * sides + w, b0 = j * sides + wn, a1 = a0 + sides, b1 = b0 + sides;
                    t.Add(a0); t.Add(b0); t.Add(b1);
                    t.Add(a0); t.Add(b1); t.Add(a1);
                }
            // Passing zero as the inside point lets Smooth orient the closed body outward from the
            // plate centre.
            Smooth(into, v, t, rad, uv, FallenMesh.Part.Plate, Vector3.zero, reach);
            // The clutter passes run after the plate and reuse its spoke radii, shrink and eroded
            // thickness, so they follow its rim and underside.
            Clods(into, in s, rimRadius, shrink, thickness, erode, EllipseDir);
            Stones(into, in s, rimRadius, shrink, thickness, erode, EllipseDir);
            Roots(into, in s, look, rimRadius, shrink, thickness, erode, EllipseDir, worldM);
        }

        /// <summary>Voronoi clump cells: 1 at a cell centre, falling to 0 at its edges.</summary>
        public static float Clumps(float x, float y, uint seed, float cell)
        {
            // Uses the same hash and jittered feature points as Block, but returns only the edge
            // factor.
            float sx = x / cell, sz = y / cell;
            int ix = Mathf.FloorToInt(sx), iz = Mathf.FloorToInt(sz);
            float best = 9f, next = 9f;
            for (int jz2 = -1; jz2 <= 1; jz2++) for (int ix2 = -1; ix2 <= 1; ix2++)
                {
                    uint h = FallenMesh.Mix(seed, (uint)((ix + ix2) * 73856093 ^ (iz + jz2) * 19349663));
                    float dx = ix + ix2 + 0.15f + 0.7f * FallenMesh.Rand(h, 1) - sx,
                        dz = iz + jz2 + 0.15f + 0.7f * FallenMesh.Rand(h, 2) - sz,
                        d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d < best) { next = best; best = d; } else if (d < next) next = d;
                }
            // Example: nearest 0.1 and second 0.5 give 0.8. A point equidistant from two features
            // gives 0.
            return Mathf.Clamp01(1f - best / Mathf.Max(next, 1e-4f));
        }

        /// <summary>Maps a uniform value to an angle, two thirds of them on the back half.</summary>
        private static float BackHeavy(float u) => u < 2f / 3f
            ? Mathf.PI * (1f + 1.5f * u)     // [pi, 2pi)
            : 3f * Mathf.PI * (u - 2f / 3f); // [0, pi)

        /// <summary>
        /// Emits triangles with normals averaged per vertex; the winding is flipped when the surface faces
        /// <paramref name="inside"/>.
        /// </summary>
        private static void Smooth(FallenMesh into, List<Vector3> v, List<int> t, List<float> radial, List<Vector3> uv, FallenMesh.Part part, Vector3 inside, List<float> rand = null)
        {
            // Accumulating unnormalised cross products weights each face's normal by its area.
            var normal = new Vector3[v.Count];
            float centroid = 0f;
            for (int i = 0; i < t.Count; i += 3)
            {
                Vector3 nrm = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                normal[t[i]] += nrm; normal[t[i + 1]] += nrm; normal[t[i + 2]] += nrm;
                // Sums each face's normal dotted with its offset from inside. A negative total
                // means the surface winds toward inside as a whole, so every normal and triangle
                // is flipped together.
                centroid += Vector3.Dot(nrm, (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f - inside);
            }
            bool flip = centroid < 0f;
            // Indices in t are local, so they are offset by the vertex count already in the mesh.
            int b = into.VertexCount;
            for (int i = 0; i < v.Count; i++)
            {
                // A vertex used by no triangle, or only by degenerate ones, gets up as its normal.
                Vector3 n = normal[i].sqrMagnitude > 1e-20f ? normal[i].normalized : Vector3.up;
                if (flip) n = -n;
                // The tangent is horizontal, and falls back to right where the normal is vertical.
                Vector3 tan = Vector3.Cross(Vector3.up, n);
                if (tan.sqrMagnitude < 1e-6f) tan = Vector3.right;
                // A missing rand list gives 0 for every vertex.
                into.Vertex(v[i], n, tan, uv[i], Vector3.up, 0f, part, radial[i], rand?[i] ?? 0f, 1f);
            }
            for (int i = 0; i < t.Count; i += 3)
            {
                // Swapping the last two indices reverses the winding, to match the flipped
                // normals.
                if (flip) into.Tri(b + t[i], b + t[i + 2], b + t[i + 1]);
                else into.Tri(b + t[i], b + t[i + 1], b + t[i + 2]);
            }
        }

        /// <summary>Soil clods on the rim and on the underside of the plate, mostly on the back.</summary>
        private static void Clods(FallenMesh into, in PlateSpec s, float[] rim, float shrink, float T, float e, System.Func<float, Vector3> dir)
        {
            // Example: a plate at reference size or larger, full detail and no erosion gets 24
            // clods. Low detail with erosion 0.5 gets 24 × 0.35 × 0.65 ≈ 5.
            float top = 24f * AreaShare(in s, 0.4f) * (s.detail == 0 ? 1f : 0.35f) * (1f - 0.7f * e);
            int n = Mathf.RoundToInt(top);
            int rs = rim.Length;
            for (int i = 0; i < n; i++)
            {
                // Each clod reads its own block of random keys (hi to hi+5), with a stride of 19,
                // from its index.
                uint hi = (uint)(8000 + 19 * i);
                float a = BackHeavy(FallenMesh.Rand(s.seed, hi));
                // Maps the angle to the nearest spoke, and the modulo wraps angles near 2π to
                // spoke 0. Example: with 56 spokes, 1.75π gives 49.
                int j = Mathf.Clamp(Mathf.RoundToInt(a / 6.2831855f * rs), 0, rs) % rs;
                // About 55% of clods sit on the rim and the rest hang under the plate.
                bool upRuin = FallenMesh.Rand(s.seed, hi + 1) < 0.55f;
                // Thicker plates get bigger clods, scaled by 0.6–1.4.
                float sizeK = (0.06f + 0.14f * FallenMesh.Rand(s.seed, hi + 2)) * Mathf.Clamp(T / 0.6f, 0.6f, 1.4f);
                Vector3 pos;
                Vector3 down;
                if (upRuin)   // on the rim
                {
                    float y = Mathf.Lerp(RimLow, RimHigh, FallenMesh.Rand(s.seed, hi + 3)) * T;
                    // 0.96 of the spoke radius keeps rim clods just inside the ragged edge.
                    pos = dir.Invoke(a) * (rim[j] * shrink * 0.96f) + Vector3.up * y;
                    down = dir.Invoke(a);
                }
                else          // under the plate
                {
                    float ro = Mathf.Lerp(0.1f, 0.85f, FallenMesh.Rand(s.seed, hi + 3));
                    // Under clods sit at the underside height for their radius, read from UnderY.
                    pos = dir.Invoke(a) * (rim[j] * shrink * ro) + Vector3.up * (UnderY(ro, s.rockiness) * T);
                    down = Vector3.down;
                }
                // Sinks each clod by 35% of its size into the surface: inward on the rim and
                // upward under the plate.
                pos -= down * (0.35f * sizeK);
                // The last argument is the depth value, from 0.6 to 1.
                Lump(into, pos, sizeK, FallenMesh.Mix(s.seed, hi + 4), FallenMesh.Part.Soil, 0.6f + 0.4f * FallenMesh.Rand(s.seed, hi + 5));
            }
        }

        /// <summary>One smooth-shaded clod from a jittered, squashed icosahedron.</summary>
        private static void Lump(FallenMesh into, Vector3 at, float size, uint seed, FallenMesh.Part part, float depth)
        {
            // A jitter of 0.5 gives rounder clods than Stone's 0.6.
            var (lv, lt) = Ico(at, size, seed, 0.5f);
            var nrm = new Vector3[12];
            for (int i = 0; i < lt.Length; i += 3)
            {
                Vector3 nrm2 = Vector3.Cross(lv[lt[i + 1]] - lv[lt[i]], lv[lt[i + 2]] - lv[lt[i]]);
                // Flips each face normal to point away from the clod centre before accumulating,
                // so the normals do not depend on the face winding in IcoFaces.
                if (Vector3.Dot(nrm2, lv[lt[i]] - at) < 0f) nrm2 = -nrm2;  // face away from the centre
                nrm[lt[i]] += nrm2; nrm[lt[i + 1]] += nrm2; nrm[lt[i + 2]] += nrm2;
            }
            int b = into.VertexCount;
            for (int i = 0; i < 12; i++)
            {
                // Each of the twelve vertices is shared by five faces, so the summed normal is
                // never zero.
                Vector3 n = nrm[i].normalized;
                Vector3 tan = Vector3.Cross(Vector3.up, n);
                if (tan.sqrMagnitude < 1e-6f) tan = Vector3.right;
                into.Vertex(lv[i], n, tan, lv[i], Vector3.up, 0f, part, depth, 0f, 0.8f);
            }
            for (int i = 0; i < lt.Length; i += 3)
            {
                int p = lt[i], qq = lt[i + 1], r = lt[i + 2];
                // Orders each triangle so its geometric normal points away from the centre,
                // matching the vertex normals.
                if (Vector3.Dot(Vector3.Cross(lv[qq] - lv[p], lv[r] - lv[p]), (lv[p] + lv[qq] + lv[r]) / 3f - at) < 0f)
                    (qq, r) = (r, qq);
                into.Tri(b + p, b + qq, b + r);
            }
        }

        private static (Vector3[] v, int[] t) Ico(Vector3 at, float size, uint seed, float jitter)
        {
            // The twelve vertices of a regular icosahedron, each at a distance of about 1.9 from
            // the origin.
            Vector3[] d = {
                new Vector3(-1, 1.6180340557275538f, 0), new Vector3(1, 1.6180340557275538f, 0), new Vector3(-1, -1.6180340557275538f, 0), new Vector3(1, -1.6180340557275538f, 0), new Vector3(0, -1, 1.6180340557275538f), new Vector3(0, 1, 1.6180340557275538f), new Vector3(0, -1, -1.6180340557275538f), new Vector3(0, 1, -1.6180340557275538f), new Vector3(1.6180340557275538f, 0, -1), new Vector3(1.6180340557275538f, 0, 1), new Vector3(-1.6180340557275538f, 0, -1), new Vector3(-1.6180340557275538f, 0, 1)
            };
            // A full random rotation, so the squash below points in any direction.
            var rot = Quaternion.Euler(360f * FallenMesh.Rand(seed, 1), 360f * FallenMesh.Rand(seed, 2), 360f * FallenMesh.Rand(seed, 3));
            // Squashes y to 0.55–0.9 and z to 0.75–1.2. Dividing by 1.9 brings the vertices to
            // unit length, so the x radius is about half of size.
            var sc = new Vector3(1f, 0.55f + 0.35f * FallenMesh.Rand(seed, 4), 0.75f + 0.45f * FallenMesh.Rand(seed, 5)) * (0.5f * size / 1.9f);
            var v = new Vector3[12];
            // Each vertex is pushed in or out by up to half the jitter along its own direction
            // before the scaling.
            for (int i = 0; i < 12; i++) v[i] = at + rot * Vector3.Scale(d[i] * (1f + jitter * (FallenMesh.Rand(seed, (uint)(10 + i)) - 0.5f)), sc);
            // Returns the shared IcoFaces array itself, so callers only read it.
            return (v, IcoFaces);
        }

        /// <summary>
        /// The 20 triangles over Ico's vertex indices, three indices each.
        /// </summary>
        private static readonly int[] IcoFaces =
        {
            0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2,
            10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4,
            11, 6, 2, 10, 8, 6, 7, 9, 8, 1
        };

        /// <summary>Stones caught in the plate, on the rim and on the underside; more on rocky ground.</summary>
        private static void Stones(FallenMesh into, in PlateSpec s, float[] rim, float shrink, float T, float e, System.Func<float, Vector3> dir)
        {
            float sharpness = Mathf.Clamp01(s.rockiness);
            // Example: fully rocky ground on a reference-size plate at full detail gives 39
            // stones, and rockiness 0 gives 5.
            int n = Mathf.RoundToInt((5f + 34f * sharpness) * AreaShare(in s, 0.3f) * (s.detail == 0 ? 1f : 0.35f));
            int rs = rim.Length;
            for (int i = 0; i < n; i++)
            {
                // Each stone reads keys hi to hi+6, with a stride of 17 per index.
                uint hi = (uint)(3000 + 17 * i);
                float rr = FallenMesh.Rand(s.seed, hi);
                float a = BackHeavy(FallenMesh.Rand(s.seed, hi + 1));
                int j = Mathf.Clamp(Mathf.RoundToInt(a / 6.2831855f * rs), 0, rs) % rs;
                // About 60% of stones go on the rim.
                bool comp = FallenMesh.Rand(s.seed, hi + 2) < 0.6f;
                // Under-plate stones always stay. A rim stone is dropped with probability 0.8
                // times erosion.
                if (!comp || !(FallenMesh.Rand(s.seed, hi + 3) < 0.8f * e))   // erosion clears rim stones
                {
                    // Cubing rr makes most stones small. Sharper ground scales them by 0.5–1.5,
                    // the cap is 0.28, and thin plates shrink them to 0.65–1 of that. Example: rr
                    // = 1 with sharpness 1 gives 0.3225, capped to 0.28.
                    float k = Mathf.Min(0.28f, (0.045f + 0.17f * rr * rr * rr) * (0.5f + sharpness)) *
                        (0.65f + 0.35f * Mathf.Clamp01(T / 0.6f));
                    Vector3 c, settle;

                    if (comp)  // on the rim
                    {
                        float y = Mathf.Lerp(RimLow, RimHigh, FallenMesh.Rand(s.seed, hi + 4)) * T;
                        c = dir.Invoke(a) * (rim[j] * shrink * 0.98f) + Vector3.up * y;
                        settle = dir.Invoke(a);
                    }
                    else       // under the plate
                    {
                        float ro = Mathf.Lerp(0.15f, 0.8f, FallenMesh.Rand(s.seed, hi + 4));
                        c = dir.Invoke(a) * (rim[j] * shrink * ro) + Vector3.up * (UnderY(ro, sharpness) * T);
                        settle = Vector3.down;
                    }
                    // Sinks each stone by 20–40% of its size into the plate surface.
                    c -= settle * ((0.2f + 0.2f * FallenMesh.Rand(s.seed, hi + 6)) * k);
                    Stone(into, c, k, FallenMesh.Mix(s.seed, hi + 5), 0f);
                }
            }
        }

        /// <summary>One flat-faced stone; <paramref name="cavity"/> darkens it.</summary>
        public static void Stone(FallenMesh into, Vector3 at, float size, uint seed, float cavity)
        {
            // Each of the 20 triangles goes to Face on its own, with no shared vertices.
            var (v, t) = Ico(at, size, seed, 0.6f);
            float tilt = FallenMesh.Rand(seed, 30);
            var rim = new List<Vector3>(3); var off = new List<Vector3>(3);
            // A single random value per stone, repeated for all three corners.
            var rd = new List<float> { tilt, tilt, tilt };
            // Cavity lowers this per-corner value from 1.
            var cr = new List<float> { 1f - cavity, 1f - cavity, 1f - cavity };
            for (int i = 0; i < t.Length; i += 3)
            {
                // The three-entry lists are cleared and refilled for each face.
                rim.Clear(); off.Clear();
                for (int r = 0; r < 3; r++) { Vector3 q = v[t[i + r]]; rim.Add(q); off.Add(q * 3f); }
                Vector3 fc = (rim[0] + rim[1] + rim[2]) / 3f;
                // fc + (fc − at) is the face centre reflected outward, twice as far from the stone
                // centre.
                into.Face(rim, off, rd, cr, fc + (fc - at), Vector3.right, Vector3.up, 0f, FallenMesh.Part.Stone,
                    FallenMesh.Rand(seed, 31));
            }
        }

        /// <summary>Roots: torn main roots off the rim, a kiawe taproot, roots under the plate and fine roots.</summary>
        private static void Roots(FallenMesh into, in PlateSpec s, FallenLook look, float[] rim, float shrink, float T, float e, System.Func<float, Vector3> dir, Matrix4x4 toTarget)
        {
            int rs = rim.Length;
            // A bark tile of 0 or less falls back to 0.8.
            float tile = s.barkTile > 0f ? s.barkTile : 0.8f;
            // Root length and radius scale with the square root of stem radius over 0.3, clamped
            // to 0.447–1.732. Example: a stem radius of 0.6 gives 1.414.
            float spread = Mathf.Sqrt(Mathf.Clamp(s.stemRadius / 0.3f, 0.2f, 3f));

            // The sum of half extents, capped at 3, sets the main and fine root counts.
            float Hdd = Mathf.Min(s.halfWidth + s.halfLength, 3f);
            // Example: Hdd = 2.9 gives 26 main roots at full detail.
            int rootCount = Mathf.RoundToInt((9f + 6f * Hdd) * (s.detail == 0 ? 1f : 0.5f));
            int rootSides = s.detail == 0 ? 5 : 4;
            for (int i = 0; i < rootCount; i++)
            {
                uint hi = (uint)(4000 + 23 * i);
                float rf = BackHeavy(FallenMesh.Rand(s.seed, hi));
                int j = Mathf.Clamp(Mathf.RoundToInt(rf / 6.2831855f * rs), 0, rs) % rs;
                Vector3 dirOut = dir.Invoke(rf);
                float springY = Mathf.Lerp(-0.1f, 0.32f, FallenMesh.Rand(s.seed, hi + 1)) * T;
                // Main roots start inside the rim, at no more than 0.7 of the spoke radius, so
                // their base is buried in the plate.
                Vector3 start = dirOut * (rim[j] * Mathf.Min(0.7f, 0.8f * shrink)) + Vector3.up * springY;
                Vector3 side = Vector3.Cross(Vector3.up, dirOut);
                // The heading points outward, dips down by 0.15–0.6 and swings sideways by up to
                // ±0.35.
                Vector3 heading = dirOut + Vector3.down * (0.15f + 0.45f * FallenMesh.Rand(s.seed, hi + 2)) + side * (FallenMesh.Rand(s.seed, hi + 3) - 0.5f) * 0.7f;
                Vector3 ht = heading.normalized;
                // Length grows with spoke radius and stem size and is capped at 0.95.
                float ln = Mathf.Min(rim[j] * 0.38f + (0.15f + 0.5f * FallenMesh.Rand(s.seed, hi + 4)) * spread, 0.95f);
                // Squaring u biases radii toward the thin end of 0.012–0.05.
                float u = FallenMesh.Rand(s.seed, hi + 5), rr2 = Mathf.Lerp(0.012f, 0.05f, u * u) * spread;
                // Long roots at full detail get 6 rings. Main roots are closed with torn ends.
                Root(into, start, ht, ln, rr2, rootSides, s.detail == 0 ? (ln > 0.3f ? 6 : 4) : 4,
                    FallenMesh.Mix(s.seed, hi + 6), tile, true, look, true);
            }
            // The underside height at the plate centre, in world units.
            float sy = UnderY(0f, s.rockiness) * T;

            // Kiawe keeps a taproot under the plate, ending in a broken end.
            if (look.species == "kiawe")
            {
                // The taproot is an open tube: no taper and no cap. Its end is covered by the
                // break end built below.
                float tapR = 0.28f * s.stemRadius;
                Vector3 wobble = new Vector3(FallenMesh.Rand(s.seed, 4900) - 0.5f, 0f, FallenMesh.Rand(s.seed, 4901) - 0.5f) * 0.6f;
                Vector3 tapDir = (Vector3.down + wobble).normalized;
                // 0.1–0.22 long, but never longer than 1.2 plate thicknesses.
                float tapLen = Mathf.Min(0.1f + 0.12f * FallenMesh.Rand(s.seed, 4902), 1.2f * T);
                // Starts 0.15 above the underside centre, inside the plate body.
                Vector3 tapStart = Vector3.up * (sy + 0.15f);
                Root(into, tapStart, tapDir, tapLen, tapR, s.detail == 0 ? 8 : 6, 3, FallenMesh.Mix(s.seed, 4903), tile, false, look, false);
                // The break end is placed at the taproot tip, with its up axis turned onto the
                // taproot direction.
                Matrix4x4 tipM = Matrix4x4.TRS(tapStart + tapDir * tapLen, Quaternion.FromToRotation(Vector3.up, tapDir), Vector3.one);
                var spec = new BreakSpec
                {
                    look = look, radius = tapR, seed = FallenMesh.Mix(s.seed, 4904), x = s.x,
                    sleeve = 0.04f, detail = 1, barkTile = tile
                };
                // toTarget here is the plate matrix that Build passed in.
                BreakEnd.Build(into, in spec, BreakSide.Below, toTarget * tipM);
                // Restores the plate matrix for the roots that follow the break end.
                into.Begin(toTarget);
            }
            // Roots hanging from the underside.
            {
                // Eight hanging roots at full detail and four at low detail.
                int pp = Mathf.RoundToInt(8f * (s.detail == 0 ? 1f : 0.5f));
                for (int i = 0; i < pp; i++)
                {
                    uint hi = (uint)(4500 + 13 * i);
                    float rf = BackHeavy(FallenMesh.Rand(s.seed, hi));
                    float rfd = Mathf.Lerp(0.2f, 0.75f, FallenMesh.Rand(s.seed, hi + 1));
                    int j = Mathf.Clamp(Mathf.RoundToInt(rf / 6.2831855f * rs), 0, rs) % rs;
                    // Each hanging root reads its nearest spoke's radius. They start 0.05 above the underside
                    // so the base is embedded.
                    Vector3 start = dir.Invoke(rf) * (rim[j] * shrink * rfd) + Vector3.up * (UnderY(rfd, s.rockiness) * T + 0.05f);
                    // Mostly straight down with an outward lean of 0.8.
                    Vector3 heading = Vector3.down + dir.Invoke(rf) * 0.8f;
                    Vector3 ht = heading.normalized;
                    Root(into, start, ht, (0.15f + 0.35f * FallenMesh.Rand(s.seed, hi + 2)) * spread, (0.015f + 0.04f * FallenMesh.Rand(s.seed, hi + 3)) * spread,
                        rootSides, 3, FallenMesh.Mix(s.seed, hi + 4), tile, true, look, true);
                }
            }
            // Fine roots, under the plate or off the rim.
            {
                // Example: Hdd = 3 at full detail and no erosion gives 56 fine roots. Erosion
                // removes up to 40%.
                int dens = Mathf.RoundToInt((20f + 12f * Hdd) * (s.detail == 0 ? 1f : 0.35f) * (1f - 0.4f * e));
                for (int i = 0; i < dens; i++)
                {
                    uint hi = (uint)(6000 + 11 * i);
                    // Fine roots use a uniform angle, not the back-heavy one.
                    float rf = 6.2831855f * FallenMesh.Rand(s.seed, hi);
                    int j = Mathf.Clamp(Mathf.RoundToInt(rf / 6.2831855f * rs), 0, rs) % rs;
                    // When up is true (35%), the root hangs from the underside. Otherwise it
                    // leaves the rim outward and downward.
                    bool up = FallenMesh.Rand(s.seed, hi + 1) < 0.35f;
                    float d = Mathf.Lerp(0.2f, 0.85f, FallenMesh.Rand(s.seed, hi + 2));
                    Vector3 start = up ? dir.Invoke(rf) * (rim[j] * shrink * d) + Vector3.up * (UnderY(d, s.rockiness) * T - 0.02f)
                        : dir.Invoke(rf) * (rim[j] * shrink * 0.97f) + Vector3.up * (Mathf.Lerp(RimLow, RimHigh, FallenMesh.Rand(s.seed, hi + 2)) * T);
                    Vector3 heading = (up ? Vector3.down + dir.Invoke(rf) * 0.6f : dir.Invoke(rf) + Vector3.down * 0.5f) + Vector3.Cross(Vector3.up, dir.Invoke(rf)) * (FallenMesh.Rand(s.seed, hi + 3) - 0.5f);
                    // Fine roots are three-sided, two-ring tubes, 0.05–0.25 long and 0.004–0.009
                    // thick, capped with a point.
                    Root(into, start, heading.normalized, 0.05f + 0.2f * FallenMesh.Rand(s.seed, hi + 4), 0.004f + 0.005f * FallenMesh.Rand(s.seed, hi + 5),
                        3, 2, FallenMesh.Mix(s.seed, hi + 6), tile, false, look, true);
                }
            }
        }

        /// <summary>
        /// One root: a bent, tapering tube of rings. When <paramref name="closed"/>, the tip is capped, either with
        /// a point or, when <paramref name="torn"/>, with a ragged torn end.
        /// </summary>
        private static void Root(FallenMesh into, Vector3 start, Vector3 heading, float len, float r, int sides, int rings, uint seed, float tile, bool torn, FallenLook look, bool closed = true)
        {
            // An orthonormal frame around the heading. A near-vertical heading falls back to
            // crossing with right.
            Vector3 side = Vector3.Cross(heading, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(heading, Vector3.right);
            side.Normalize();
            Vector3 up = Vector3.Cross(side, heading).normalized;
            // bend and twist curve the centreline quadratically. kink and wave add sine bows. All
            // are scaled by length.
            float bend = (FallenMesh.Rand(seed, 1) - 0.5f) * 1.3f;
            float twist = (FallenMesh.Rand(seed, 2) - 0.5f) * 0.7f;
            // Bark repeats around the circumference, at least once. Example: r = 0.05 with tile
            // 0.8 gives 0.39, rounded up to 1.
            int hotSpots = Mathf.Max(1, Mathf.RoundToInt(2 * Mathf.PI * r / tile));
            float u0 = FallenMesh.Rand(seed, 3), kink = (FallenMesh.Rand(seed, 4) - 0.5f) * 0.8f, wave = (FallenMesh.Rand(seed, 5) - 0.5f) * 0.08f;
            // Gives the centreline point at parameter t from 0 to 1, where t = 0 is the start.
            Vector3 Centre(float t) => start + heading * (len * t) + up * (len * (bend * t * t + wave * Mathf.Sin(3f * Mathf.PI * t))) + side * (len * (twist * t * t + kink * Mathf.Sin(Mathf.PI * t)));
            var ring = new Vector3[sides];
            int drew = into.VertexCount;
            for (int layer = 0; layer < rings; layer++)
            {
                // Requires rings of at least 2; every call here passes 2 or more.
                float depth = layer / (rings - 1f);
                // The tangent is a central difference, clamped at both ends.
                Vector3 c = Centre(depth), tangent = (Centre(Mathf.Min(1f, depth + 0.05f)) - Centre(Mathf.Max(0f, depth - 0.05f))).normalized;
                Vector3 circT = Vector3.Cross(tangent, up).normalized, circB = Vector3.Cross(circT, tangent);
                // A closed root tapers to 0.2 r at the tip; at depth 0.5 the factor is 0.68. The
                // first ring is 10% wider so the base flares. Open roots keep their full radius.
                float rr = r * (closed ? 1f - 0.8f * depth * (0.6f + 0.4f * depth) : 1f) * (layer == 0 ? 1.1f : 1f);
                for (int w = 0; w < sides; w++)
                {
                    float rfl = 6.2831855f * w / sides;
                    Vector3 q = circT * Mathf.Cos(rfl) + circB * Mathf.Sin(rfl);
                    ring[w] = c + q * rr;
                    // The normal is the radial direction. v runs along the length in tile units,
                    // offset by u0 so that roots do not line up.
                    into.Vertex(ring[w], q, Vector3.Cross(tangent, q), new Vector2(w / (float)sides * hotSpots, len * depth / tile + u0),
                        tangent, 0f, FallenMesh.Part.Root, depth, u0, layer == 0 ? 0.6f : 1f);
                }
            }
            for (int layer = 0; layer + 1 < rings; layer++)
                for (int w = 0; w < sides; w++)
                {
                    // The vertex of ring layer at spoke w is drew + layer * sides + w, and the
                    // modulo wraps the seam.
                    int pw = (w + 1) % sides, v00 = drew + layer * sides + w, v10 = drew + layer * sides + pw,
                        v01 = v00 + sides, v11 = v10 + sides;
                    into.Tri(v00, v01, v11); into.Tri(v00, v11, v10);
                }
            // Open roots end here with an uncapped last ring.
            if (!closed) return;

            var tcTip = Centre(1f);
            Vector3 dTip = (Centre(1f) - Centre(0.9f)).normalized;
            // The index of the first vertex of the tip ring.
            int last = drew + (rings - 1) * sides;
            if (!torn)
            {
                // A pointed cap: one vertex 2r beyond the tip along its direction, fanned to the
                // last ring.
                int iC = into.Vertex(tcTip + dTip * (r * 2f), dTip, side, new Vector2(0f, len / tile + u0), dTip, 0f, FallenMesh.Part.Root, 1f, u0, 1f);
                for (int w = 0; w < sides; w++) into.Tri(last + w, iC, last + (w + 1) % sides);
            }
            else
            {
                var va = new List<Vector3>(3) { Vector3.zero, Vector3.zero, Vector3.zero };
                var u = new List<Vector2> { Vector2.zero, new Vector2(0.01f, 0), new Vector2(0.005f, 0.03f) };
                var rdLast = new List<float> { 0.8f, 0.8f, 0.3f };
                var cavPos = new List<float> { 0.75f, 0.75f, 1f };
                Vector3 binorm = Vector3.Cross(dTip, side).normalized;
                for (int w = 0; w < sides; w++)
                {
                    // A jittered spike for each rim segment. Its reach grows with the look's
                    // toughness, and it is offset sideways by up to ±0.15 r.
                    Vector3 tip = tcTip + dTip * (0.25f * r * (1f + 1.2f * FallenMesh.Rand(seed, (uint)(40 + w)) * look.toughness))
                        + (side * (FallenMesh.Rand(seed, (uint)(50 + w)) - 0.5f) + binorm * (FallenMesh.Rand(seed, (uint)(60 + w)) - 0.5f)) * (0.3f * r);
                    va[0] = ring[w]; va[1] = ring[(w + 1) % sides]; va[2] = tip;
                    Vector3 mid = (ring[w] + ring[(w + 1) % sides]) * 0.5f;
                    // Each torn face's outward reference is its edge midpoint reflected away from
                    // the tip centre and pushed forward by r.
                    into.Face(va, u, rdLast, cavPos, mid + (mid - tcTip) + dTip * r, side, dTip, 0f, FallenMesh.Part.Torn,
                        u0);
                }
                // A second fan from the tip centre closes the end behind the spikes.
                for (int w = 0; w < sides; w++)
                {
                    va[0] = tcTip; va[1] = ring[(w + 1) % sides]; va[2] = ring[w];
                    into.Face(va, u, rdLast, cavPos, tcTip + dTip * r, side, dTip, 0f, FallenMesh.Part.Torn,
                        u0);
                }
            }
        }

        /// <summary>Pit shape for the ground: half extents and depth, shallower as the plate decays.</summary>
        public static Vector3 PitBowl(in PlateSpec s)
        {
            // Decay x flattens the pit smoothly. Example: x = 0.5 gives settled = 0.475.
            float settled = 0.95f * Smooth(0f, 1f, s.x);
            // The bowl's half extents are 0.8 of the plate's. Depth runs from 0.9 of the uneroded
            // thickness down to 0.045 of it at x ≥ 1, and never below 0.02.
            return new Vector3(0.8f * s.halfWidth, 0.8f * s.halfLength,
                Mathf.Max(0.02f, 0.9f * s.thickness * (1f - settled)));
        }

        /// <summary>The ground around the pit the plate tore out, built in world space, with clods and stones on its rim.</summary>
        public static void Pit(FallenMesh into, in PlateSpec s, Vector3 centre, Vector3 alongFall, System.Func<float, float, float> groundY)
        {
            // Pit geometry is emitted in world space, so the points from groundY are used as
            // given.
            into.Begin(Matrix4x4.identity);
            Vector3 alongF = new Vector3(alongFall.x, 0, alongFall.z);
            alongF = alongF.sqrMagnitude > 1e-6f ? alongF.normalized : Vector3.forward;
            // The pit's across axis is perpendicular to the flattened fall direction.
            Vector3 across = Vector3.Cross(Vector3.up, alongF);
            float e = 0.95f * Smooth(0f, 1f, s.x);
            Vector3 cup = PitBowl(in s);
            int sides = s.detail == 0 ? 48 : 24;
            // Rings 0–3 lie inside the plate outline, and rings 4–7 form the mouth and ground
            // beyond it.
            float[] radius = { 0f, 0.4f, 0.75f, 0.95f, 1.02f, 1.1f, 1.2f, 1.32f };
            float[] lift = { 0.015f, 0.015f, 0.015f, 0.016f, 0.022f, 0.035f, 0.014f, 0.005f };
            // The mouth rings rise more around thick plates and settle flat as the pit decays.
            float mouthDig = Mathf.Clamp(s.thickness / 0.6f, 0.5f, 1.5f) * (1f - e);
            var v = new List<Vector3>(); var t = new List<float>(); var off = new List<Vector3>();
            for (int layer = 0; layer < radius.Length; layer++)
            {
                for (int p = 0; p < sides; p++)
                {
                    float a = 6.2831855f * p / sides;
                    float wobble = 1f + 0.04f * Mathf.Sin(3f * a + 7f * FallenMesh.Rand(s.seed, 1590));
                    float rr = radius[layer];
                    if (layer >= 4)   // the outer rings reach further on the side away from the fall
                    {
                        // Pivots the outer rings at 0.97, stretching them by 1.8 where sin(a) = −1
                        // and by 0.5 where sin(a) ≥ 0. Example: ring 7 (1.32) reaches 1.6 behind
                        // and 1.145 in front.
                        rr = 0.97f + (rr - 0.97f) * (0.5f + 1.3f * Mathf.Clamp01(-Mathf.Sin(a)));
                        wobble *= 0.98f + 0.05f * BreakEnd.Noise(a * 3.5f, layer * 1.7f, s.seed + 5)
                            + 0.03f * (FallenMesh.Rand(s.seed, (uint)(1600 + 64 * layer + p)) - 0.5f);
                    }
                    Vector3 c = centre + (across * (Mathf.Cos(a) * s.halfWidth) + alongF * (Mathf.Sin(a) * s.halfLength)) * (rr * wobble);
                    // Only rings 4–6 get the mouth lift, varied by 0.6–1.4 per vertex.
                    float lift01 = lift[layer] * (layer >= 4 && layer <= 6 ? mouthDig * (0.6f + 0.8f * FallenMesh.Rand(s.seed, (uint)(1800 + 64 * layer + p))) : 1f);
                    // Each vertex is draped on the ground height from groundY plus its small lift.
                    c.y = groundY(c.x, c.z) + lift01;
                    v.Add(c); t.Add(0f);
                    Vector3 rel = c - centre;
                    // The uv is the pit-local (across, along) offset from the centre.
                    off.Add(new Vector3(Vector3.Dot(rel, across), Vector3.Dot(rel, alongF), 0f));
                }
            }
            var idx = new List<int>();
            for (int layer = 0; layer + 1 < radius.Length; layer++)
                for (int p = 0; p < sides; p++)
                {
                    int q = (p + 1) % sides, v00 = layer * sides + p, v10 = layer * sides + q,
                        v01 = v00 + sides, v11 = v10 + sides;
                    // This winding is the reverse of the plate's. Smooth still orients the pit's
                    // normals using the inside point below.
                    idx.Add(v00); idx.Add(v11); idx.Add(v10);
                    idx.Add(v00); idx.Add(v01); idx.Add(v11);
                }
            // An inside point 10 below the centre makes the surface face upward.
            Smooth(into, v, idx, t, off, FallenMesh.Part.Plate, centre - Vector3.up * 10f, null);
            // Relies on Smooth having appended exactly v.Count vertices last, so this must run
            // before any clod or stone is added. uv1 carries the bowl shape. Its w packs 4 plus
            // rockiness held below 1, so the whole part stays 4.
            for (int i = into.VertexCount - v.Count; i < into.VertexCount; i++)
            { into.uv1[i] = new Vector4(cup.x, cup.y, cup.z, 4f + Mathf.Clamp(s.rockiness, 0f, 0.999f)); into.tangents[i] = new Vector4(across.x, across.y, across.z, 1f); }

            // Clods around the rim, mostly behind the pit.
            int pits = Mathf.RoundToInt(48f * (1f - e) * (s.detail == 0 ? 1f : 0.4f));
            // Example: a fresh pit (e = 0) at full detail gets 48 clods.
            for (int i = 0; i < pits; i++)
            {
                uint hi = (uint)(7500 + 7 * i);
                float a = BackHeavy(FallenMesh.Rand(s.seed, hi));
                // Clods spread from 0.95 out to 1.03 on the front side and out to 1.43 behind.
                float ro = 0.95f + (0.08f + 0.4f * Mathf.Clamp01(-Mathf.Sin(a))) * FallenMesh.Rand(s.seed, hi + 1);
                Vector3 c = centre + (across * (Mathf.Cos(a) * s.halfWidth) + alongF * (Mathf.Sin(a) * s.halfLength)) * ro;
                // Clods beyond 1.3 are shrunk to 60%.
                float sizeK = (0.03f + 0.08f * FallenMesh.Rand(s.seed, hi + 2)) * Mathf.Clamp(s.thickness / 0.6f, 0.6f, 1.5f) * (ro > 1.3f ? 0.6f : 1f);
                // Sits each clod just above the ground, by 5% of its size.
                c.y = groundY(c.x, c.z) + 0.05f * sizeK;
                Lump(into, c, sizeK, FallenMesh.Mix(s.seed, hi + 3), FallenMesh.Part.Soil, 0.2f);
            }
            // Stones around the pit on rocky ground.
            int stones = Mathf.RoundToInt(8f * Mathf.Clamp01(s.rockiness) * (s.detail == 0 ? 1f : 0.5f));
            // Only rocky ground gets stones, at most 8.
            for (int i = 0; i < stones; i++)
            {
                uint hi = (uint)(7000 + 7 * i);
                float a = 6.2831855f * FallenMesh.Rand(s.seed, hi);
                // Stones are spread uniformly around the pit, just outside its edge.
                float ro = Mathf.Lerp(1.02f, 1.25f, FallenMesh.Rand(s.seed, hi + 1));
                Vector3 c = centre + (across * (Mathf.Cos(a) * s.halfWidth) + alongF * (Mathf.Sin(a) * s.halfLength)) * ro;
                float sizeK = 0.05f + 0.12f * FallenMesh.Rand(s.seed, hi + 2);
                c.y = groundY(c.x, c.z) + 0.15f * sizeK;
                // A cavity of 0.1 slightly lowers the stone's per-corner value.
                Stone(into, c, sizeK, FallenMesh.Mix(s.seed, hi + 3), 0.1f);
            }
        }
    }
}
