/*
 * Grades the ground mesh under pads and mounds. Apply collects the triangles near any pad or mound
 * into a sampling surface and takes each pad's height and edge samples from that ungraded ground.
 * It then reuses a stored answer that fits the mesh or builds a new one with CutPieces, and Write
 * grows the vertex arrays from that answer. CutPieces clips triangles along pad outlines,
 * subdivides pieces that grading or mounds bend, closes T-junctions and works out graded places
 * and normals. Every piece corner carries barycentric weights into its source triangle, and Write
 * blends colours, zones, edges and soil flags by them. Cracks is a separate check on any finished
 * position array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World
{
    // Regrades the ground mesh to the site's level pads and mounds. Triangles are cut
    // along pad outlines, each piece is levelled to its pad or graded around it, and
    // mounds lift what stands under them. The answer can be stored and reapplied.
    public sealed class PadGrading
    {
        // The graded mesh.
        public float[] Positions;
        /// <summary>
        /// One float per vertex, blended from the source triangle's corners when the mesh is
        /// graded.
        /// </summary>
        public float[] Edges;
        /// <summary>
        /// Three quantized components per vertex; graded corners hold their unit normal scaled by
        /// 127.
        /// </summary>
        public sbyte[] Normals;
        /// <summary>
        /// Three channels per vertex, blended by a corner's weights and clamped to 0–65535.
        /// </summary>
        public ushort[] Colors;
        /// <summary>
        /// Three bytes per vertex, blended like the colours and clamped to 0–255.
        /// </summary>
        public byte[] Zones;
        /// <summary>
        /// One byte per vertex, blended and clamped to 0–255.
        /// </summary>
        public byte[] PoorSoil;
        /// <summary>
        /// Vertex count of the mesh as handed in; vertices from this index onward are the extra
        /// pieces Write appends.
        /// </summary>
        public int OriginalCount;

        // A stored answer is used when it fits the mesh; FromStore records which one
        // this is.
        public PadGrading.Stored Store;
        /// <summary>
        /// True only when a stored answer was handed in and passed Fits; otherwise Store holds a
        /// freshly cut answer, or stays null when nothing was graded.
        /// </summary>
        public bool FromStore;

        // The graded pieces in the form an answer is stored: the vertex index of each
        // triangle that changed, how many pieces it became, and every piece corner's
        // place, barycentric weights and normal.
        public sealed class Stored
        {
            /// <summary>
            /// First vertex index of each changed triangle, a multiple of three, in strictly
            /// ascending order.
            /// </summary>
            public int[] Triangles;
            /// <summary>
            /// How many triangles each entry of Triangles was cut into, at least one.
            /// </summary>
            public int[] Pieces;
            /// <summary>
            /// Three floats per piece corner and three corners per piece, listed group after group
            /// in the order of Triangles.
            /// </summary>
            public float[] Positions;
            /// <summary>
            /// Barycentric weights of each corner against its source triangle's three vertices,
            /// parallel to Positions.
            /// </summary>
            public float[] Weights;
            /// <summary>
            /// Each corner's unit normal times 127, rounded, parallel to Positions.
            /// </summary>
            public sbyte[] Normals;

            // A stored answer is checked against the mesh it is applied to before it
            // is trusted.
            public bool Fits(int vertices)
            {
                if (Triangles == null || Pieces == null || Positions == null
                    || Weights == null || Normals == null) return false;
                if (Pieces.Length != Triangles.Length || Weights.Length != Positions.Length
                    || Normals.Length != Positions.Length) return false;
                long corners = 0;
                int last = -1;
                for (int i = 0; i < Triangles.Length; i++)
                {
                    int at = Triangles[i];
                    // Rejects repeated or unsorted entries, indices that aren't a triangle's first
                    // vertex, triangles running past the vertex count, and empty groups.
                    if (at <= last || at % 3 != 0 || at + 2 >= vertices || Pieces[i] < 1)
                        return false;
                    last = at;
                    corners += 3L * Pieces[i];
                }
                // Example: Triangles {0, 9} with Pieces {1, 3} give 3 + 9 = 12 corners, so exactly
                // 36 position floats must be stored.
                return corners * 3 == Positions.Length;
            }
        }

        // Grades a finished ground mesh and the levels on top of it. If nothing is
        // levelled it is left untouched.
        public static PadGrading Apply(SiteData site, float[] positions, sbyte[] normals, ushort[] colors,
            float[] edges, byte[] zones, byte[] poorSoil, Stored stored = null)
        {
            // The fields start out as the caller's arrays; Write later swaps them for grown
            // copies.
            var grading = new PadGrading
            {
                Positions = positions, Normals = normals, Colors = colors, Edges = edges,
                Zones = zones, PoorSoil = poorSoil, OriginalCount = positions.Length / 3,
            };
            grading.Pads = SitePad.Load(site.siteId, site);
            grading.Mounds = SiteMound.Load(site.siteId);
            // With neither pads nor mounds nothing is cut or written: Store stays null and the
            // fields are the caller's own arrays.
            if (grading.Pads.Count == 0 && grading.Mounds.Count == 0) return grading;

            // Only triangles near a pad or mound are worked on.
            Rect work = grading.Pads.Count > 0 ? grading.Pads[0].Bounds : grading.Mounds[0].Bounds;
            // The work rectangle is the union of every mound's and pad's bounds, seeded from the
            // first of either list.
            foreach (SiteMound m in grading.Mounds)
                work = Rect.MinMaxRect(
                    Mathf.Min(work.xMin, m.Bounds.xMin), Mathf.Min(work.yMin, m.Bounds.yMin),
                    Mathf.Max(work.xMax, m.Bounds.xMax), Mathf.Max(work.yMax, m.Bounds.yMax));
            foreach (SitePad p in grading.Pads)
                work = Rect.MinMaxRect(
                    Mathf.Min(work.xMin, p.Bounds.xMin), Mathf.Min(work.yMin, p.Bounds.yMin),
                    Mathf.Max(work.xMax, p.Bounds.xMax), Mathf.Max(work.yMax, p.Bounds.yMax));
            // The union is widened by 25 on every side, so triangles up to 25 beyond any outline
            // also count as nearby.
            work = Rect.MinMaxRect(work.xMin - 25f, work.yMin - 25f, work.xMax + 25f, work.yMax + 25f);

            var surface = new TriangleSurface();
            // Samples the surface built just below from the ungraded positions; a point the
            // surface can't sample reads as 0.
            float NaturalHeight(float x, float z) => surface.SampleTerrain(x, z).GetValueOrDefault();
            // Nine floats per triangle, three for each vertex.
            int triangles = positions.Length / 9;
            var nearby = new List<int>();
            for (int t = 0; t < triangles; t++)
            {
                int v = t * 3;
                // Overlaps takes the triangle's first vertex index, so surface and nearby hold
                // only triangles whose xz box touches the work rectangle.
                if (!Overlaps(positions, v, work)) continue;
                surface.Add(positions, v, v + 1, v + 2);
                nearby.Add(t);
            }

            // A pad levelled to the ground at a point takes its height from the natural
            // surface, and every pad samples its edges from the same surface.
            foreach (SitePad p in grading.Pads)
                if (p.HeightAt != null) p.Height = NaturalHeight(p.HeightAt.Value.x, p.HeightAt.Value.y);

            // Edge sampling comes after every pad's height is settled, and it runs whether or not
            // a stored answer is reused.
            foreach (SitePad p in grading.Pads) p.SampleEdges(NaturalHeight);

            // A stored answer is checked only through Fits, against this mesh's vertex count.
            grading.FromStore = stored != null && stored.Fits(grading.OriginalCount);
            // A new cut reads the ungraded positions and normals, before Write changes anything.
            grading.Store = grading.FromStore ? stored : CutPieces(grading.Pads, grading.Mounds, positions, normals, nearby);
            // Write grows every array, then overwrites or appends the vertices of the stored
            // pieces.
            grading.Write(positions, normals, colors, edges, zones, poorSoil);
            return grading;
        }

        // Cuts every nearby triangle by the pads that reach it, grades each piece and
        // lifts it on any mound, and returns the result in its stored form.
        private static Stored CutPieces(List<SitePad> allPads, List<SiteMound> mounds,
            float[] positions, sbyte[] normals, List<int> nearby)
        {
            (int, int) Key(Vector3 q) => (Mathf.RoundToInt(q.x * 100f), Mathf.RoundToInt(q.z * 100f));

            // One entry per nearby triangle that keeps any piece: its first vertex index, the pads
            // that reach it, and its pieces with the index of their owning pad in that list, or
            // -1.
            var pieces = new List<(int from, List<SitePad> surface, List<(Corner, Corner, Corner, int owner)> triangles)>();
            foreach (int t in nearby)
            {
                int v = t * 3;
                var surface = new List<SitePad>();
                foreach (SitePad p in allPads)
                {
                    // A pad reaches a triangle when its bounds, widened by Reach on every side,
                    // overlap the triangle's xz box.
                    Rect reach = p.Bounds;
                    reach.xMin -= p.Reach;
                    reach.yMin -= p.Reach;
                    reach.xMax += p.Reach;
                    reach.yMax += p.Reach;
                    if (Overlaps(positions, v, reach)) surface.Add(p);
                }

                // Every pad that reaches the triangle cuts it: what lies outside its
                // outline passes on unowned (-1), what lies inside is owned by that pad.
                var parts = new List<(List<Corner> polygon, int owner)>
                    { (new List<Corner> {
                        new Corner { P = Pos(positions, v), W = new Vector3(1, 0, 0) },
                        new Corner { P = Pos(positions, v + 1), W = new Vector3(0, 1, 0) },
                        new Corner { P = Pos(positions, v + 2), W = new Vector3(0, 0, 1) } }, -1) };
                // pi indexes surface, not allPads, and it is the owner index that Grade and the
                // normal lookup later read.
                for (int pi = 0; pi < surface.Count; pi++)
                {
                    SitePad p = surface[pi];
                    var next = new List<(List<Corner>, int)>();
                    foreach (var (polygon, owner) in parts)
                    {
                        // A part already inside an earlier pad stays with that pad, so where
                        // outlines overlap, the first pad in the list wins.
                        if (owner >= 0)
                        {
                            next.Add((polygon, owner));
                            continue;
                        }

                        var rest = polygon;
                        // Each outline edge peels off the part of rest that lies to its right as
                        // an unowned part and keeps the left side; the walk stops once rest has
                        // fewer than three corners.
                        for (int i = 0; i < p.Outline.Count && rest.Count >= 3; i++)
                        {
                            Vector2 a = p.Outline[i], b = p.Outline[(i + 1) % p.Outline.Count];
                            var outside = Clip(rest, a, b, false);
                            // Slivers of area 0.0001 or less are dropped.
                            if (outside.Count >= 3 && Area(outside) > 0.0001f) next.Add((outside, -1));
                            rest = Clip(rest, a, b, true);
                        }
                        // Whatever lies left of every outline edge is owned by this pad.
                        if (rest.Count >= 3 && Area(rest) > 0.0001f) next.Add((rest, pi));
                    }
                    // Unowned parts left by this pad are cut again by the next one in surface.
                    parts = next;
                }
                // If every part fell below the area threshold, the triangle gets no entry and
                // stays untouched in the mesh.
                if (parts.Count == 0) continue;

                // Owned parts with no mounds about are fanned as they are; the rest are
                // subdivided where grading bends them.
                var crumbs = new List<(Corner, Corner, Corner, int owner)>();
                // Each polygon is fanned from its first corner; when any mounds exist, owned fan
                // triangles also go through Subdivide.
                foreach (var (polygon, owner) in parts)
                    for (int i = 1; i < polygon.Count - 1; i++)
                        if (owner >= 0 && mounds.Count == 0)
                            crumbs.Add((polygon[0], polygon[i], polygon[i + 1], owner));
                        else Subdivide(surface, mounds, polygon[0], polygon[i], polygon[i + 1], crumbs, 0, owner);
                pieces.Add((v, surface, crumbs));
            }

            // T-junctions are closed before normals and graded places are worked out, so the extra
            // ring corners are graded and lit like any other corner.
            CloseTJunctions(pieces);

            // Corners graded off a pad, or standing on a mound, take the sum of the face
            // normals around them, keyed by place so pieces that share a corner share
            // its normal.
            var seen = new Dictionary<(int, int), Vector3>();
            foreach (var (from, surface, crumbs) in pieces)
                foreach (var (a, b, c, owner) in crumbs)
                {
                    // Only on-pad pieces with no mound under them are skipped; their corners take
                    // the pad's own normal below.
                    if (owner >= 0 && !OnMound(mounds, a, b, c)) continue;
                    Vector3 A = Grade(surface, mounds, a, owner), B = Grade(surface, mounds, b, owner), C = Grade(surface, mounds, c, owner);
                    Vector3 n = Vector3.Cross(B - A, C - A);
                    // Flipped to point up, so summed face normals don't cancel whatever the
                    // winding.
                    if (n.y < 0) n = -n;
                    // Example: a corner at x 1.234, z 5.678 sums into key (123, 568), which it
                    // shares with any corner rounding to the same key.
                    foreach (Vector3 q in new[] { A, B, C })
                        seen[Key(q)] = (seen.TryGetValue(Key(q), out var old) ? old : Vector3.zero) + n;
                }

            var triangles_ = new List<int>();
            var pieces_ = new List<int>();
            var posOut = new List<float>();
            var weights = new List<float>();
            var normalsOut = new List<sbyte>();
            foreach (var (from, surface, crumbs) in pieces)
            {
                // Triangles left whole and unmoved are not stored, so Write leaves their vertices
                // as they are.
                if (Unchanged(surface, mounds, crumbs)) continue;
                // from is the triangle's first vertex index, t * 3.
                triangles_.Add(from);
                pieces_.Add(crumbs.Count);
                foreach (var (a, b, c, owner) in crumbs)
                {
                    foreach (Corner corner in new[] { a, b, c })
                    {
                        Corner q = corner;
                        Vector3 w = q.W;
                        // The graded place replaces the original, while the weights stay as they
                        // are for blending the other vertex data.
                        Vector3 P = Grade(surface, mounds, q, owner);

                        // Untouched ground blends the three original vertex normals by the
                        // corner's weights; an unowned corner counts as regraded when its height
                        // moved by more than 0.01 and a summed normal exists at its key.
                        Vector3 n;
                        // A pad's corner takes its pad's surface normal unless a mound
                        // lifts it; lifted and regraded corners take the summed face
                        // normals; untouched ground keeps the original normal weighed
                        // across its triangle.
                        if (owner >= 0 && !(SiteMound.Sum(mounds, new Vector2(P.x, P.z)) > 0 && seen.ContainsKey(Key(P))))
                        {
                            n = surface[owner].SurfaceNormal;
                        }
                        else if (owner >= 0) n = seen[Key(P)].normalized;
                        else if (Mathf.Abs(P.y - q.P.y) > 0.01f && seen.TryGetValue(Key(P), out var sum)) n = sum.normalized;
                        else n = new Vector3(w.x * normals[from * 3] + w.y * normals[(from + 1) * 3] + w.z * normals[(from + 2) * 3], w.x * normals[from * 3 + 1] + w.y * normals[(from + 1) * 3 + 1] + w.z * normals[(from + 2) * 3 + 1], w.x * normals[from * 3 + 2] + w.y * normals[(from + 1) * 3 + 2] + w.z * normals[(from + 2) * 3 + 2]).normalized;

                        posOut.Add(P.x); posOut.Add(P.y); posOut.Add(P.z);
                        weights.Add(w.x); weights.Add(w.y); weights.Add(w.z);
                        // Quantized by 127: a normal pointing straight up is stored as (0, 127,
                        // 0).
                        normalsOut.Add((sbyte)Mathf.RoundToInt(n.x * 127f));
                        normalsOut.Add((sbyte)Mathf.RoundToInt(n.y * 127f));
                        normalsOut.Add((sbyte)Mathf.RoundToInt(n.z * 127f));
                    }
                }
            }
            return new Stored
            {
                Triangles = triangles_.ToArray(), Pieces = pieces_.ToArray(),
                Positions = posOut.ToArray(), Weights = weights.ToArray(), Normals = normalsOut.ToArray(),
            };
        }

        /// <summary>
        /// For each vertex Write appends, in order, the first vertex index of the triangle it was
        /// cut from.
        /// </summary>
        public List<int> ExtraOwner = new();
        /// <summary>
        /// Filled by Apply from the site's pads and mounds; Apply also sets the pad heights and
        /// edge samples.
        /// </summary>
        public List<SitePad> Pads = new();
        public List<SiteMound> Mounds = new();

        // A triangle left whole, off every pad, whose corners grade to where they
        // already lie, needs no writing back.
        private static bool Unchanged(List<SitePad> pads, List<SiteMound> mounds,
            List<(Corner a, Corner b, Corner c, int owner)> triangles)
        {
            // More than one piece, or a piece owned by a pad, always counts as changed.
            if (triangles.Count != 1 || triangles[0].owner >= 0) return false;
            var (a, b, c, owner) = triangles[0];
            // Unit weights in this order mean the single piece is the whole source triangle with
            // its corners unchanged.
            if (!Same(a.W, new Vector3(1, 0, 0)) || !Same(b.W, new Vector3(0, 1, 0)) || !Same(c.W, new Vector3(0, 0, 1))) return false;
            // Comparisons are exact, so any float drift from grading marks the triangle as
            // changed.
            return Same(Grade(pads, mounds, a, owner), a.P)
                && Same(Grade(pads, mounds, b, owner), b.P)
                && Same(Grade(pads, mounds, c, owner), c.P);
        }

        private static bool Same(Vector3 p, Vector3 q) => p.x == q.x && p.y == q.y && p.z == q.z;

        // The vertices the graded mesh ends up with: each stored triangle's first piece
        // takes its place and the rest are appended. Colours, zones, edges and
        // poor-soil flags are weighed from the triangle's own corners.
        private void Write(float[] positions, sbyte[] normals, ushort[] colors,
            float[] edges, byte[] zones, byte[] poorSoil)
        {
            var graded = Store;
            int extra = 0;
            // Each piece beyond the first adds three vertices: Pieces {1, 3} add 0 + 6.
            foreach (int pieces in graded.Pieces) extra += 3 * (pieces - 1);
            int count = OriginalCount + extra;

            // The grown copies keep the old values up to OriginalCount and leave the appended tail
            // at default until the loop fills it.
            Positions = Grown(positions, 3 * count);
            Normals = Grown(normals, 3 * count);
            Colors = Grown(colors, 3 * count);
            // Edges and poor-soil hold one value per vertex, the others hold three.
            Edges = Grown(edges, count);
            Zones = Grown(zones, 3 * count);
            PoorSoil = Grown(poorSoil, count);

            // extra_ is the next appended vertex; weight counts stored corners in the order
            // CutPieces wrote them.
            int extra_ = OriginalCount, weight = 0;
            for (int group = 0; group < graded.Triangles.Length; group++)
            {
                int t = graded.Triangles[group];
                for (int piece = 0; piece < graded.Pieces[group]; piece++)
                    for (int i = 0; i < 3; i++)
                    {
                        // The first piece reuses the source triangle's own three vertex slots, so
                        // the mesh grows only by the pieces beyond the first.
                        int v = piece == 0 ? t + i : extra_++;
                        if (piece > 0) ExtraOwner.Add(t);
                        float w0 = graded.Weights[weight * 3], w1 = graded.Weights[weight * 3 + 1], w2 = graded.Weights[weight * 3 + 2];
                        for (int k = 0; k < 3; k++)
                        {
                            Positions[v * 3 + k] = graded.Positions[weight * 3 + k];
                            Normals[v * 3 + k] = graded.Normals[weight * 3 + k];
                            // Blending reads the original arrays, not the grown ones, so the
                            // source corners stay intact even after piece 0 overwrites their
                            // slots.
                            Colors[v * 3 + k] = (ushort)Mathf.Clamp(Mathf.RoundToInt(w0 * colors[t * 3 + k] + w1 * colors[(t + 1) * 3 + k] + w2 * colors[(t + 2) * 3 + k]), 0, 65535);
                            Zones[v * 3 + k] = (byte)Mathf.Clamp(Mathf.RoundToInt(w0 * zones[t * 3 + k] + w1 * zones[(t + 1) * 3 + k] + w2 * zones[(t + 2) * 3 + k]), 0, 255);
                        }
                        Edges[v] = w0 * edges[t] + w1 * edges[t + 1] + w2 * edges[t + 2];
                        PoorSoil[v] = (byte)Mathf.Clamp(Mathf.RoundToInt(w0 * poorSoil[t] + w1 * poorSoil[t + 1] + w2 * poorSoil[t + 2]), 0, 255);
                        weight++;
                    }
            }
        }

        /// <summary>
        /// Copies as much of values as fits into a new array of the given length; any further
        /// elements keep their default.
        /// </summary>
        private static T[] Grown<T>(T[] values, int length)
        {
            var result = new T[length];
            Array.Copy(values, result, Mathf.Min(values.Length, length));
            return result;
        }

        /// <summary>
        /// A piece corner: P is its place and W its barycentric weights against the source
        /// triangle, and Clip, Mid and the T-junction code interpolate both together.
        /// </summary>
        struct Corner
        {
            public Vector3 P;
            public Vector3 W;
        }

        // A corner's graded place: on its own pad's surface, or the ground as every
        // pad grades it, plus whatever mounds stand above it.
        static Vector3 Grade(List<SitePad> pads, List<SiteMound> mounds, Corner c, int pad)
        {
            Vector2 q = new Vector2(c.P.x, c.P.z);
            // On a pad the height is that pad's surface; off every pad, the original height passes
            // through each pad's GradedOutside in list order.
            float s = pad >= 0 ? pads[pad].SurfaceHeight(q) : c.P.y;
            if (pad < 0) foreach (SitePad p in pads) s = p.GradedOutside(q, s);
            // Mound heights add on top in either case.
            return new Vector3(c.P.x, s + SiteMound.Sum(mounds, q), c.P.z);
        }

        // Splits a piece in four, up to four times, while it is longer than 1.2 and a
        // corner or edge midpoint is lifted by a mound or, off the pads, moved by
        // grading.
        static void Subdivide(List<SitePad> pads, List<SiteMound> mounds, Corner a, Corner b, Corner c,
            List<(Corner, Corner, Corner, int)> output, int depth, int tag)
        {
            Corner Mid(Corner p, Corner q) => new Corner
            {
                P = (p.P + q.P) / 2, W = (p.W + q.W) / 2,
            };
            // A point counts as raised when mounds lift it by more than 0.01, or, for an unowned
            // piece, when pad grading moves it by more than 0.01.
            bool Raised(Corner p) => SiteMound.Sum(mounds, new Vector2(p.P.x, p.P.z)) > 0.01f
                || (tag < 0 && Mathf.Abs(Grade(pads, null, p, -1).y - p.P.y) > 0.01f);

            Corner ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
            // The longest edge is measured in 3D, so height differences count.
            float longest = Mathf.Max(Vector3.Distance(a.P, b.P), Mathf.Max(Vector3.Distance(b.P, c.P), Vector3.Distance(c.P, a.P)));

            // The depth cap of 4 limits one piece to 4^4 = 256 triangles.
            if (depth >= 4 || longest <= 1.2f || !(Raised(a) || Raised(b) || Raised(c) || Raised(ab) || Raised(bc) || Raised(ca)))
            {
                output.Add((a, b, c, tag));
                return;
            }

            // Three corner triangles plus the middle one; the midpoints carry averaged weights.
            Subdivide(pads, mounds, a, ab, ca, output, depth + 1, tag);
            Subdivide(pads, mounds, ab, b, bc, output, depth + 1, tag);
            Subdivide(pads, mounds, ca, bc, c, output, depth + 1, tag);
            Subdivide(pads, mounds, ab, bc, ca, output, depth + 1, tag);
        }

        // Whether any corner or the centre of a piece stands under a mound.
        static bool OnMound(List<SiteMound> mounds, Corner a, Corner b, Corner c)
        {
            if (mounds == null || mounds.Count == 0) return false;
            // The centroid catches a mound that lies inside a piece without reaching any of its
            // corners.
            Vector3 centroid = (a.P + b.P + c.P) / 3;
            foreach (Vector3 q in new[] { a.P, b.P, c.P, centroid })
                if (SiteMound.Sum(mounds, new Vector2(q.x, q.z)) > 0) return true;
            return false;
        }

        // Pieces cut from neighbouring triangles can leave a corner partway along
        // another piece's edge. Such an edge takes those corners on, and its piece is
        // fanned from its centre so every edge meets its neighbours corner to corner.
        private static void CloseTJunctions(List<(int from, List<SitePad> surface, List<(Corner, Corner, Corner, int owner)> triangles)> graded)
        {
            // Distinct corner places, deduplicated at 1/2000 and bucketed into unit cells by
            // floored x and z, so each edge scans only the cells under its box.
            var cells = new Dictionary<(int, int), List<Vector2>>();
            var known = new HashSet<(long, long)>();
            foreach (var (_, _, triangles) in graded)
                foreach (var (a, b, c, _) in triangles)
                    foreach (Corner corner in new[] { a, b, c })
                    {
                        var key = ((long)Mathf.RoundToInt(corner.P.x * 2000f), (long)Mathf.RoundToInt(corner.P.z * 2000f));
                        if (!known.Add(key)) continue;
                        var cell = (Mathf.FloorToInt(corner.P.x), Mathf.FloorToInt(corner.P.z));
                        if (!cells.TryGetValue(cell, out var list)) cells[cell] = list = new List<Vector2>();
                        list.Add(new Vector2(corner.P.x, corner.P.z));
                    }

            var onEdge = new List<(float, Vector2)>();
            foreach (var (_, _, triangles) in graded)
                for (int i = 0; i < triangles.Count; i++)
                {
                    var (a, b, c, owner) = triangles[i];
                    var ring = new List<Corner>();
                    bool split = false;
                    foreach (var (from, to) in new[] { (a, b), (b, c), (c, a) })
                    {
                        ring.Add(from);
                        Vector2 p = new Vector2(from.P.x, from.P.z), q = new Vector2(to.P.x, to.P.z);
                        float length = Vector2.Distance(p, q);
                        // An edge shorter than 0.004 can't hold a corner that is at least 0.002
                        // from both ends.
                        if (length < 0.004f) continue;
                        onEdge.Clear();
                        for (int cx = Mathf.FloorToInt(Mathf.Min(p.x, q.x)); cx <= Mathf.FloorToInt(Mathf.Max(p.x, q.x)); cx++)
                            for (int cz = Mathf.FloorToInt(Mathf.Min(p.y, q.y)); cz <= Mathf.FloorToInt(Mathf.Max(p.y, q.y)); cz++)
                            {
                                if (!cells.TryGetValue((cx, cz), out var list)) continue;
                                foreach (Vector2 e in list)
                                {
                                    // fraction is the place's projection along p → q, 0 at p and 1
                                    // at q; anything within 0.002 of an end, or beyond it, is
                                    // skipped.
                                    float fraction = Vector2.Dot(e - p, q - p) / (length * length);
                                    if (fraction * length < 0.002f || (1 - fraction) * length < 0.002f) continue;
                                    // A place more than 0.001 off the line is not on the edge.
                                    if ((e - (p + (q - p) * fraction)).sqrMagnitude > 1e-6f) continue;
                                    onEdge.Add((fraction, e));
                                }
                            }
                        if (onEdge.Count == 0) continue;
                        split = true;
                        // Sorting by fraction makes the ring walk the edge from its start.
                        onEdge.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                        // New corners are interpolated along the 3D edge, and their weights with
                        // them.
                        foreach (var (fraction, _) in onEdge)
                            ring.Add(new Corner { P = Vector3.Lerp(from.P, to.P, fraction), W = Vector3.Lerp(from.W, to.W, fraction) });
                    }
                    if (!split) continue;
                    // Example: one inner corner on edge a → b gives a ring of four corners and
                    // four fan triangles around the centroid.
                    var centre = new Corner { P = (a.P + b.P + c.P) / 3, W = (a.W + b.W + c.W) / 3 };
                    // The first fan triangle replaces the original in place; the rest are
                    // appended, and since the loop rereads Count they are visited too.
                    triangles[i] = (centre, ring[0], ring[1], owner);
                    for (int k = 1; k < ring.Count; k++)
                        triangles.Add((centre, ring[k], ring[(k + 1) % ring.Count], owner));
                }
        }

        // Reports where the mesh inside an area has cracks: corners at one place with
        // different heights, and corners lying on another triangle's edge but off its
        // height.
        public static List<(Vector3, float)> Cracks(float[] positions, Rect area, float tolerance = 0.005f)
        {
            var result = new List<(Vector3, float)>();
            int triangles = positions.Length / 9;

            // keys holds the first height seen at each place rounded to 1/1000; vertices holds
            // those first places in unit cells.
            var vertices = new Dictionary<(int, int), List<Vector3>>();
            var keys = new Dictionary<(long, long), float>();
            var nearby = new List<int>();
            for (int t = 0; t < triangles; t++)
            {
                if (!Overlaps(positions, t * 3, area)) continue;
                nearby.Add(t);
                for (int j = 0; j < 3; j++)
                {
                    Vector3 p = Pos(positions, t * 3 + j);
                    var key = ((long)Mathf.RoundToInt(p.x * 1000), (long)Mathf.RoundToInt(p.z * 1000));
                    // A later vertex at the same place is reported with its height gap when that
                    // gap exceeds tolerance, and it isn't added to the cells again.
                    if (keys.TryGetValue(key, out float y))
                    { if (Mathf.Abs(y - p.y) > tolerance) result.Add((p, Mathf.Abs(y - p.y))); continue; }
                    keys[key] = p.y;
                    var cell = (Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
                    if (!vertices.TryGetValue(cell, out var list)) vertices[cell] = list = new List<Vector3>();
                    list.Add(p);
                }
            }
            foreach (int t in nearby)
                for (int j = 0; j < 3; j++)
                {
                    // For each edge a → b, c is the triangle's opposite corner.
                    Vector3 a = Pos(positions, t * 3 + j), b = Pos(positions, t * 3 + (j + 1) % 3), c = Pos(positions, t * 3 + (j + 2) % 3);
                    Vector2 pa = new Vector2(a.x, a.z), pb = new Vector2(b.x, b.z), pc = new Vector2(c.x, c.z);
                    float length = Vector2.Distance(pa, pb);
                    if (length < 0.01f) continue;
                    for (int cx = Mathf.FloorToInt(Mathf.Min(a.x, b.x)); cx <= Mathf.FloorToInt(Mathf.Max(a.x, b.x)); cx++)
                        for (int cz = Mathf.FloorToInt(Mathf.Min(a.z, b.z)); cz <= Mathf.FloorToInt(Mathf.Max(a.z, b.z)); cz++)
                        {
                            if (!vertices.TryGetValue((cx, cz), out var list)) continue;
                            foreach (Vector3 p in list)
                            {
                                var e = new Vector2(p.x, p.z);
                                // The triangle's own opposite corner is skipped.
                                if ((e - pc).sqrMagnitude < 1e-6f) continue;
                                float fraction = Vector2.Dot(e - pa, pb - pa) / (length * length);
                                // Places within 0.002 of either end, or more than 0.001 off the
                                // line, are not on the edge.
                                if (fraction * length < 0.002f || (1 - fraction) * length < 0.002f) continue;
                                Vector2 off = e - (pa + (pb - pa) * fraction);
                                if (off.magnitude > 0.001f) continue;
                                // The expected height is the edge's linear height at that
                                // fraction.
                                float d = Mathf.Abs(p.y - Mathf.Lerp(a.y, b.y, fraction));
                                if (d > tolerance) result.Add((p, d));
                            }
                        }
                }
            return result;
        }

        /// <summary>
        /// v is a vertex index; its three floats start at v * 3.
        /// </summary>
        static Vector3 Pos(float[] p, int v) => new Vector3(p[v * 3], p[v * 3 + 1], p[v * 3 + 2]);

        /// <summary>
        /// Tests the xz box of the triangle starting at vertex v against a Rect whose y is world z;
        /// boxes that only touch still count as overlapping.
        /// </summary>
        static bool Overlaps(float[] p, int v, Rect area)
        {
            float minX = Mathf.Min(p[v * 3], Mathf.Min(p[v * 3 + 3], p[v * 3 + 6]));
            float maxX = Mathf.Max(p[v * 3], Mathf.Max(p[v * 3 + 3], p[v * 3 + 6]));
            float minZ = Mathf.Min(p[v * 3 + 2], Mathf.Min(p[v * 3 + 5], p[v * 3 + 8]));
            float maxZ = Mathf.Max(p[v * 3 + 2], Mathf.Max(p[v * 3 + 5], p[v * 3 + 8]));
            return maxX >= area.xMin && minX <= area.xMax && maxZ >= area.yMin && minZ <= area.yMax;
        }

        /// <summary>
        /// Shoelace area in the xz plane, unsigned, so the winding doesn't matter.
        /// </summary>
        static float Area(List<Corner> polygon)
        {
            float twice = 0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3 a = polygon[i].P, b = polygon[(i + 1) % polygon.Count].P;
                twice += a.x * b.z - b.x * a.z;
            }
            return Mathf.Abs(twice) / 2;
        }

        // The half-plane on one side of a → b. Corners on the line are kept by both sides.
        static List<Corner> Clip(List<Corner> polygon, Vector2 a, Vector2 b, bool keepLeft)
        {
            // Side is the 2D cross product of a → b with a → c in xz: it is positive when c lies
            // left of the line, and the sign is flipped to keep the right side instead.
            float Side(Corner c)
            {
                float v = (b.x - a.x) * (c.P.z - a.y) - (b.y - a.y) * (c.P.x - a.x);
                return keepLeft ? v : -v;
            }
            var result = new List<Corner>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Corner p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                float u = Side(p), v = Side(q);
                // One Sutherland–Hodgman step: kept corners pass through, and each edge that
                // crosses the line adds its crossing point.
                if (u >= 0) result.Add(p);
                if ((u >= 0) != (v >= 0))
                {
                    // u and v have opposite signs here, so u - v is never zero and t lies in 0..1.
                    float t = u / (u - v);
                    result.Add(new Corner { P = Vector3.Lerp(p.P, q.P, t), W = Vector3.Lerp(p.W, q.W, t) });
                }
            }
            return result;
        }
    }
}
