/*
 * Lays out a lean-to pavilion in the plan's along/across frame and emits every part through the
 * kit's mesh, reading terrain height through kit.Ground wherever a part touches the ground. Build
 * works out which side is the back, the two rail lines, the bay count and the roof line, then
 * draws posts, trusses, cleats, canvas, tables and roof in turn. Each part is drawn by a helper
 * that is handed those derived positions. Material state is shared: every mesh.Use call colours
 * all following geometry until the next call, so each step selects its material before drawing.
 */
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>A lean-to pavilion: a run of bays at a set spacing, posts
    /// on steel plinths along a front and a back rail, steel trusses along
    /// and across, cedar cleats under a graphite shed roof falling from the
    /// front to the back, canvas panels hung along the back rail and a
    /// picnic table in every bay.</summary>
    public static class Pavilion
    {
        /// <summary>
        /// Palette passed to mesh.Use; each part picks one before emitting geometry.
        /// </summary>
        static readonly Color Cedar = new(0.42f, 0.33f, 0.24f),
                              SteelBlack = new(0.07f, 0.07f, 0.075f),
                              Graphite = new(0.40f, 0.41f, 0.43f),
                              TableWood = new(0.56f, 0.54f, 0.50f),
                              TableFrame = new(0.18f, 0.18f, 0.19f),
                              Canvas = new(0.86f, 0.86f, 0.83f),
                              CanvasHem = new(0.78f, 0.78f, 0.75f),
                              GrommetMetal = new(0.60f, 0.50f, 0.31f),
                              CordBlack = new(0.08f, 0.08f, 0.09f);

        /// <summary>
        /// Dimensions in world units; heights such as RoofFront and the truss tops are offsets
        /// added to baseY, not absolute heights.
        /// </summary>
        public const float PostSize = 0.178f, EndOverhang = 0.259f, FrontOverhang = 0.374f,
                           BackOverhang = 0.348f, BaySpacing = 3.297f,
                           RoofFront = 2.87f, RoofBack = 2.546f, FasciaDepth = 0.125f, SheetThickness = 0.02f,
                           FrontTrussBottom = 2.144f, FrontTrussTop = 2.711f,
                           BackTrussBottom = 2.021f, BackTrussTop = 2.450f,
                           MidTrussBottom = 2.280f, MidTrussTop = 2.520f,
                           SideTrussBottom = 2.100f, Chord = 0.05f, ChordWidth = 0.035f, RungSpacing = 0.627f,
                           PlinthSize = 0.218f, PlinthHeight = 0.077f,
                           CanvasFacingDegrees = 157f, CanvasGap = 0.06f, CanvasTopGap = 0.06f,
                           CanvasBottom = 0.2f, CanvasBow = 0.07f, ScallopDepth = 0.02f, HemWidth = 0.05f,
                           GrommetSpacing = 0.61f, GrommetRadius = 0.0104f, CordThickness = 0.008f;

        /// <summary>
        /// Fits whole bays between the end overhangs, never fewer than one: a length of 10 gives
        /// (10 − 0.518) / 3.297 ≈ 2.88, which rounds to 3 bays, while a length of 2 gives 0.45,
        /// which rounds to 0 and is raised to 1.
        /// </summary>
        public static int Bays(float length) => Mathf.Max(1, Mathf.RoundToInt((length - 2 * EndOverhang) / BaySpacing));

        /// <summary>
        /// baseY is the height that all the fixed part heights are measured from, while posts,
        /// plinths, tables and the canvas bottom read their own ground height.
        /// </summary>
        public static void Build(BuildingKit kit, float baseY)
        {
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            // The back rail is the side that faces the canvas bearing.
            float across = Mathf.Atan2(plan.Across.x, plan.Across.z) * Mathf.Rad2Deg;
            // The bearing of Across is measured from +z toward +x. If it lies within 90° of 157°,
            // back is +1 and the back rail sits on +Across; otherwise it is −1 and everything is
            // mirrored.
            float back = Mathf.Abs(Mathf.DeltaAngle(across, CanvasFacingDegrees)) <= 90f ? 1f : -1f;
            float halfLength = plan.Length / 2f, halfWidth = plan.Width / 2f;
            float postX = halfLength - EndOverhang;
            // Rail-to-rail distance, kept at least 0.5. A width of 6 gives 6 − 0.374 − 0.348 =
            // 5.278, so with back = +1 the rear rail is at z = 2.652 and the front rail at z =
            // −2.626.
            float depth = Mathf.Max(0.5f, plan.Width - FrontOverhang - BackOverhang);
            float rear = back * (halfWidth - BackOverhang);
            float railZ = rear - back * depth;
            int bays = Bays(plan.Length);
            // The actual bay length, stretched so the bays exactly fill the post span: a length of
            // 10 gives postX 4.741 and bay 3.161.
            float bay = 2f * postX / bays;
            float BayLine(int b) => -postX + b * bay;
            // Roof height at an across offset: RoofBack at the back edge rising linearly to
            // RoofFront at the front edge.
            float TopAt(float z) => Mathf.Lerp(RoofBack, RoofFront, Mathf.InverseLerp(back * halfWidth, -back * halfWidth, z));
            // Centre of the fascia band at a point on the roof edge, half a fascia depth below the
            // roof line.
            System.Func<float, float, Vector3> edge = (cross, z) => kit.P(cross, 0f, z) + Vector3.up * (baseY + TopAt(z) - FasciaDepth / 2f);

            // ----- Posts on both rails, each on a steel plinth -----
            for (int b = 0; b <= bays; b++)
                foreach (var (z, topY) in new[] { (railZ, FrontTrussTop), (rear, BackTrussTop) })
                {
                    float x = BayLine(b);
                    float ground = kit.Ground(kit.P(x, 0f, z));
                    mesh.Use(Cedar, Surface.Planks, 0.3f);
                    mesh.TopY = baseY + topY;
                    // The post runs from 0.3 below the local ground up to its truss top, so the
                    // box centre is the midpoint of those two heights and its half-height is half
                    // their difference.
                    mesh.Box(kit.P(x, (ground - 0.3f + baseY + topY) / 2f, z),
                        plan.Along * (PostSize / 2f), Vector3.up * ((baseY + topY - ground + 0.3f) / 2f),
                        plan.Across * (PostSize / 2f));
                    mesh.Use(SteelBlack, Surface.Metal, 0.2f);
                    mesh.Box(kit.P(x, ground + PlinthHeight / 2f, z),
                        plan.Along * (PlinthSize / 2f), Vector3.up * (PlinthHeight / 2f), plan.Across * (PlinthSize / 2f));
                    // A thin base plate 0.014 high under the plinth.
                    mesh.Box(kit.P(x, ground + 0.007f, z), plan.Along * 0.141f, Vector3.up * 0.007f, plan.Across * 0.141f);

                    // The front rail's posts carry a collar near the top.
                    if (z == railZ)
                        mesh.Box(kit.P(x, baseY + 2.48f, z), plan.Along * 0.105f, Vector3.up * 0.05f,
                            plan.Across * 0.105f);
                }

            // ----- Trusses: chords and rungs in matte steel -----
            mesh.Use(SteelBlack, Surface.Metal, 0.25f);
            for (int b = 0; b < bays; b++)
            {
                // Truss ends stop at the post faces rather than the post centres.
                float x0 = BayLine(b) + PostSize / 2f, x1 = BayLine(b + 1) - PostSize / 2f;
                LongTruss(kit, baseY, x0, x1, railZ, FrontTrussBottom, FrontTrussTop);
                LongTruss(kit, baseY, x0, x1, rear, BackTrussBottom, BackTrussTop);
                LongTruss(kit, baseY, x0, x1, (railZ + rear) / 2f, MidTrussBottom, MidTrussTop);
            }
            for (int b = 0; b <= bays; b++) SideTruss(kit, baseY, BayLine(b), railZ, rear);

            // Cedar cleats across the full width, just under the roof sheets.
            mesh.Use(Cedar, Surface.Planks, 0.35f);
            // About one cleat every 0.285 along the length, never fewer than two, so that cleats −
            // 1 below is never zero. A length of 10 gives 35 cleats.
            int cleats = Mathf.Max(2, Mathf.RoundToInt(plan.Length / 0.2846f));
            for (int c = 0; c < cleats; c++)
            {
                // Cleats are spread evenly from 0.06 inside one end to 0.06 inside the other.
                float x = -halfLength + 0.06f + (plan.Length - 0.12f) * c / (cleats - 1);
                float upA = -back * (halfWidth - SheetThickness);
                float upB = back * (halfWidth - SheetThickness);
                // Both ends are set by TopAt at their own across position, so each cleat follows
                // the roof slope just under the sheet.
                Vector3 ca = kit.P(x, 0f, upA) + Vector3.up * (baseY + TopAt(upA) - SheetThickness - 0.045f);
                Vector3 cb = kit.P(x, 0f, upB) + Vector3.up * (baseY + TopAt(upB) - SheetThickness - 0.045f);
                mesh.Beam(ca, cb, ChordWidth, 0.089f, Vector3.up);
            }

            // ----- Canvas walls along the back rail -----
            for (int b = 0; b < bays; b++)
                CanvasPanel(kit, baseY, (BayLine(b) + BayLine(b + 1)) / 2f, rear, bay / 2f, back, BackTrussBottom);

            // ----- A picnic table in every bay, midway between the rails -----
            {
                float tableZ = (railZ + rear) / 2f;
                for (int t = 0; t < bays; t++)
                    PicnicTable(kit, baseY, new Vector3((BayLine(t) + BayLine(t + 1)) / 2f, 0f, tableZ));
            }

            // ----- Roof sheets -----
            kit.ShedRoof(kit.P(0f, 0f, 0f), plan.Along, -back * plan.Across, halfLength, halfWidth,
                baseY + RoofBack, baseY + RoofFront, Graphite, SheetThickness, Graphite);

            // Eaves and gables: thin graphite edge liners over the fascia.
            mesh.Use(Graphite, Surface.Metal, 0.2f);
            Vector3 liner = Vector3.up * (FasciaDepth / 2f);
            // Eave liners along both long edges, each placed at the fascia height of its own edge.
            foreach (float z in new[] { -halfWidth, halfWidth })
                mesh.Box(edge(0f, z), plan.Along * halfLength, liner, plan.Across * 0.012f);
            foreach (float cross in new[] { -halfLength, halfLength })
            {
                // Gable liners run from edge to edge at each end, so they slope with the roof.
                Vector3 a = edge(cross, -halfWidth), b = edge(cross, halfWidth);
                mesh.Beam(a, b, 0.024f, FasciaDepth, Vector3.up);
            }
        }

        // Two chords with rungs at constant rung spacing, spanning along.
        static void LongTruss(BuildingKit kit, float baseY, float x0, float x1, float z, float bottom, float top)
        {
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            Vector3 At(float x, float y) => kit.P(x, 0f, z) + Vector3.up * (baseY + y);
            System.Action<float> rung = x =>
                mesh.Beam(At(x, bottom + Chord), At(x, top - Chord), ChordWidth, 0.045f, plan.Across);
            // Bottom and top chords sit fully inside the bottom..top band.
            mesh.Beam(At(x0, bottom + Chord / 2f), At(x1, bottom + Chord / 2f), ChordWidth, Chord, plan.Across);
            mesh.Beam(At(x0, top - Chord / 2f), At(x1, top - Chord / 2f), ChordWidth, Chord, plan.Across);
            // End rungs are inset by half the 0.045 rung depth so they sit flush against the post
            // faces.
            rung(x0 + 0.0225f);
            rung(x1 - 0.0225f);
            float mid = (x0 + x1) / 2f;
            // Inner rungs are kept 0.15 clear of each end and centred on the span, with Max(0) for
            // short spans. A span of 2.983 gives floor(2.683 / 0.627) = 4 rungs, at mid ± 0.5 and
            // ± 1.5 rung spacings.
            int inner = Mathf.Max(0, Mathf.FloorToInt((x1 - x0 - 0.3f) / RungSpacing));
            for (int r = 0; r < inner; r++) rung(mid + (r - (inner - 1) / 2f) * RungSpacing);
        }

        // A cross-section from the front rail to the back one: two chords,
        // six uprights between them and one brace at the front.
        static void SideTruss(BuildingKit kit, float baseY, float x, float zFront, float zBack)
        {
            Vector3 At(float z, float y) => kit.P(x, 0f, z) + Vector3.up * (baseY + y);
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            // step is the sign from front to back, so the insets and the brace point the right way
            // whichever side the back is.
            float step = Mathf.Sign(zBack - zFront);
            float z0 = zFront + step * (PostSize / 2f), z1 = zBack - step * (PostSize / 2f);
            mesh.Beam(At(z0, SideTrussBottom + Chord / 2f), At(z1, SideTrussBottom + Chord / 2f), ChordWidth, Chord, plan.Along);
            // The top chord slopes from the front truss top down to the back truss top.
            mesh.Beam(At(z0, FrontTrussTop - Chord / 2f),
                      At(z1, BackTrussTop - Chord / 2f), ChordWidth, Chord, plan.Along);
            for (int p = 0; p <= 5; p++)
            {
                float z = Mathf.Lerp(z0, z1, p / 5f);
                // Each upright's top follows the same slope as the top chord, one chord depth
                // below it.
                float top = Mathf.Lerp(FrontTrussTop, BackTrussTop, p / 5f) - Chord;
                mesh.Beam(At(z, SideTrussBottom + 0.05f), At(z, top), ChordWidth, 0.04f, plan.Along);
            }
            // The brace runs from 0.45 in from the front end, at the bottom chord, down to 0.4
            // below the chord at the front end.
            mesh.Beam(At(z0 + step * 0.45f, SideTrussBottom + 0.02f), At(z0, SideTrussBottom - 0.4f), ChordWidth, 0.04f, plan.Along);
        }

        // A canvas panel hung under a beam between two posts: a bowed cloth
        // mesh drawn in between its ties, a hem around its edges, and
        // grommets tied with cord up to the beam and out to the posts.
        static void CanvasPanel(BuildingKit kit, float baseY, float x, float z,
                                float halfSpan, float side, float beamBottom)
        {
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            float halfBay = halfSpan - PostSize / 2f;  // Between the bay's posts.
            float halfWidth = halfBay - CanvasGap; // Half the cloth's width.
            // The ground height is clamped to baseY so the cloth never starts below the base.
            float groundY = Mathf.Max(kit.Ground(kit.P(x, 0f, z)), baseY);
            float header = baseY + beamBottom - CanvasTopGap;
            float bottom = groundY + CanvasBottom;
            float width = 2f * halfWidth, height = header - bottom;
            // Tie counts, with at least two columns and one row. A bay of 3.161 gives a cloth
            // width of 2.862, so cols = 5; with ground at baseY the height is 1.761, so rows = 3,
            // giving a 20 × 12 vertex grid.
            int cols = Mathf.Max(2, Mathf.RoundToInt(width / GrommetSpacing));
            int rows = Mathf.Max(1, Mathf.RoundToInt(height / GrommetSpacing));
            Vector3 outward = plan.Across * side;
            int columns = cols * 4; // A vertex every quarter tie across.

            // Where the cloth lives: drawn in along each edge between the
            // ties, lifted a little along the bottom, and bowed outward in
            // the middle.
            Vector3 Cloth(float u, float v)
            {
                float c = -halfWidth + width * u, y = bottom + height * v;
                // |sin(π·u·cols)| is zero at every top tie, so the top edge hangs free only
                // between ties, sagging up to 0.02.
                y -= 0.02f * Near(1f - v) * Mathf.Abs(Mathf.Sin(Mathf.PI * u * cols));
                y += 0.05f * Near(v) * Mathf.Sin(Mathf.PI * u);
                // The two side edges are drawn inward between their ties in the same way. Near
                // limits all of these edge effects to the strip within 0.18 of an edge, in u or v.
                c += 0.02f * Near(u) * Mathf.Abs(Mathf.Sin(Mathf.PI * v * rows));
                c -= 0.02f * Near(1f - u) * Mathf.Abs(Mathf.Sin(Mathf.PI * v * rows));
                // The bow is greatest at mid-width, fading to zero at the side edges. The 0.8
                // power fills it out toward the top and bottom.
                float bow = CanvasBow * Mathf.Max(0f, Mathf.Sin(Mathf.PI * u)) * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(v))), 0.8f);
                return kit.P(x + c, 0f, z) + outward * bow + Vector3.up * y;
            }
            // Vertices are stored row by row, with columns + 1 per row.
            int Vertex(int col, int vrow) => vrow * (columns + 1) + col;
            int hVerts = rows * 4; // A vertex every quarter tie down.

            mesh.Use(Canvas, Surface.Paint, 0.3f);
            mesh.TopY = header;
            var verts = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            for (int vRow = 0; vRow <= hVerts; vRow++)
                for (int col = 0; col <= columns; col++)
                {
                    float u = (float)col / columns, v = (float)vRow / hVerts, s = 0.5f / columns, t = 0.5f / hVerts;
                    verts.Add(Cloth(u, v));
                    // The normal is the cross product of central differences half a cell wide,
                    // clamped at the borders. It is then flipped as needed so that it points
                    // outward.
                    var n = Vector3.Cross(Cloth(Mathf.Min(u + s, 1f), v) - Cloth(Mathf.Max(u - s, 0f), v),
                                          Cloth(u, Mathf.Min(v + t, 1f)) - Cloth(u, Mathf.Max(v - t, 0f))).normalized;
                    normals.Add(Vector3.Dot(n, outward) < 0f ? -n : n);
                }

            // Two passes give the cloth both faces, each wound by the
            // outward direction whatever the bay's cross direction is.
            var quadsOut = new System.Collections.Generic.List<int>();
            var quadsIn = new System.Collections.Generic.List<int>();
            for (int h = 0; h < hVerts; h++)
                for (int c = 0; c < columns; c++)
                {
                    int a = Vertex(c, h), b = Vertex(c + 1, h), d = Vertex(c + 1, h + 1), e = Vertex(c, h + 1);
                    // primary is true when the quad's a→b→d order turns against outward. Reversing
                    // the order in that case leaves every quadsOut triangle with the same facing
                    // relative to outward, and quadsIn always with the opposite one.
                    bool primary = Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[d] - verts[a]), outward) < 0f;
                    foreach (var (i, j, k) in new[] { (a, b, d), (a, d, e) })
                        if (primary) { quadsOut.Add(i); quadsOut.Add(k); quadsOut.Add(j); quadsIn.Add(i); quadsIn.Add(j); quadsIn.Add(k); }
                        else { quadsOut.Add(i); quadsOut.Add(j); quadsOut.Add(k); quadsIn.Add(i); quadsIn.Add(k); quadsIn.Add(j); }
                }
            mesh.Smooth(verts, normals, quadsOut);
            // The inside face reuses the same vertices with negated normals.
            mesh.Smooth(verts, normals.ConvertAll(n => -n), quadsIn);

            // ----- Hem, grommets and ties -----
            // The hem: thin strips running just inside each edge.
            mesh.Use(CanvasHem, Surface.Paint, 0.35f);
            Vector3 center = Cloth(0.5f, 0.5f);
            void Hem(float s0, float t0, float s1, float t1, int steps)
            {
                for (int i = 0; i < steps; i++)
                {
                    Vector3 pa = Cloth(Mathf.Lerp(s0, s1, i / (float)steps), Mathf.Lerp(t0, t1, i / (float)steps));
                    Vector3 pb = Cloth(Mathf.Lerp(s0, s1, (i + 1) / (float)steps), Mathf.Lerp(t0, t1, (i + 1) / (float)steps));
                    // Each strip is shifted half a hem toward the panel centre, with the offset
                    // kept square to both the outward axis and the strip direction.
                    Vector3 face = Vector3.ProjectOnPlane(center - (pa + pb) / 2f, outward);
                    face = Vector3.ProjectOnPlane(face, (pb - pa).normalized).normalized * (HemWidth / 2f);
                    mesh.Beam(pa + face, pb + face, HemWidth, 0.006f, outward);
                }
            }
            // Top, bottom, left and right edges, each sampled at the grid's own resolution.
            Hem(0f, 1f, 1f, 1f, columns);
            Hem(0f, 0f, 1f, 0f, columns);
            Hem(0f, 0f, 0f, 1f, hVerts);
            Hem(1f, 0f, 1f, 1f, hVerts);

            // Grommets sit half a hem in from the cloth's edge.
            Vector3 Grommet(float u, float v)
            {
                Vector3 f = Cloth(u, v);
                return f + Vector3.ProjectOnPlane(center - f, outward).normalized * (HemWidth / 2f);
            }

            // Each tie is a metal eyelet and a black cord to its anchor.
            System.Action<Vector3, Vector3> tie = (go, anchor) =>
            {
                mesh.Use(GrommetMetal, Surface.Metal, 0.3f);
                // The eyelet is a short cylinder 0.01 thick along outward.
                mesh.Cylinder(go - outward * 0.005f, go + outward * 0.005f, GrommetRadius, 8, false, false);
                mesh.Use(CordBlack, Surface.Paint, 0.2f);
                mesh.Beam(go, anchor, CordThickness, CordThickness, outward);
            };
            // Falls from 1 at an edge to 0 at a distance of 0.18, as a squared ramp: d = 0.09
            // gives 0.25.
            float Near(float d) => Mathf.Pow(Mathf.Clamp01(1f - d / 0.18f), 2f);

            // A row along the top edge tied up to the beam, and a column
            // down each side tied across to the posts.
            float headerY = baseY + beamBottom;
            for (int c = 0; c <= cols; c++)
            {
                Vector3 go = Grommet((float)c / cols, 1f);
                // The anchor is the beam-height point above the grommet with the outward bow
                // removed, which brings it back to the rail's plane.
                tie(go, new Vector3(go.x, headerY, go.z) - outward * Vector3.Dot(go - kit.P(x, 0f, z), outward));
            }
            // postZ is an offset along the rail from the panel centre to each side post.
            foreach (var (u, postZ) in new[] { (0f, -halfBay), (1f, halfBay) })
            {
                // Only the inner side grommets are tied here, because the top corners are already
                // tied in the top row.
                for (int v = 1; v < rows; v++)
                {
                    Vector3 go = Grommet(u, (float)v / rows);
                    tie(go, kit.P(x + postZ, 0f, z) + Vector3.up * go.y);
                }
                Vector3 goBase = Grommet(u, 0f);
                // The bottom corners are tied to the post 0.12 lower, so their cords slope down.
                tie(goBase, kit.P(x + postZ, 0f, z) + Vector3.up * (goBase.y - 0.12f));
            }
        }

        // A table of wooden planks on a black steel frame, with a bench
        // along each long side.
        static void PicnicTable(BuildingKit kit, float baseY, Vector3 at)
        {
            var mesh = kit.Mesh;
            var plan = kit.Plan;
            float ground = kit.Ground(kit.P(at.x, 0f, at.z));
            Vector3 Q(float x, float y, float z) => kit.P(at.x + x, 0f, at.z + z) + Vector3.up * (ground + y);
            mesh.Use(TableWood, Surface.Planks, 0.45f);
            // The tabletop box centred at 0.735 with half-thickness 0.025 has its upper face at
            // 0.760.
            mesh.TopY = ground + 0.760f;
            mesh.Box(Q(0f, 0.735f, 0f), plan.Along * 0.91f, Vector3.up * 0.025f, plan.Across * 0.38f);
            foreach (float side in new[] { -1f, 1f })
            {
                mesh.Box(Q(0f, 0.430f, side * 0.58f), plan.Along * 0.91f, Vector3.up * 0.020f, plan.Across * 0.13f);
                // Each bench seat is turned toward the table, away from its own side.
                mesh.AddSeat(Q(0f, 0.45f, side * 0.58f), plan.Across * -side, 0.91f);
            }
            mesh.Use(TableFrame, Surface.Metal, 0.3f);
            foreach (float x in new[] { -0.66f, 0.66f })
            {
                foreach (float side in new[] { -1f, 1f })
                    mesh.Beam(Q(x, -0.05f, side * 0.68f), Q(x, 0.71f, side * 0.18f), 0.04f, 0.04f, plan.Along);
                // The crossbar at 0.39 sits just under the bench boards, whose undersides are at
                // 0.41.
                mesh.Beam(Q(x, 0.39f, -0.68f), Q(x, 0.39f, 0.68f), 0.04f, 0.05f, Vector3.up);
            }
        }
    }
}
