/*
 * Turns a spot's hang outline into a smoothed profile of (radius, height) points and bends each
 * mesh of a plant model along it, so foliage reaching past the rim curves over it and down the
 * side. Apply measures the model's top in the plant's space and passes it to PathOf, which uses it
 * to size the turn. Apply then bakes or reuses a bent copy of every renderer's mesh. Bend carries
 * vertices, normals, tangents and UV channel 1 through Path.Map and Path.Turn: distance from the
 * vertical axis becomes arc length along the profile, height becomes an offset across it. Baked
 * meshes sit in one static dictionary that entries are only added to.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Live
{
    /// <summary>Drapes a model over the rim of one of <see cref="DecorLooks"/>'s pots:
    /// every mesh of the model is <b>bent</b> along a path built from
    /// <see cref="DecorLooks.SpotPlace.Hang"/>, so that what reaches past the rim
    /// turns over it and hangs down the side. Bent meshes are cached.</summary>
    public static class PotDrape
    {
        /// <summary>The gap kept between the draped foliage and the outline it
        /// follows.</summary>
        public const float Clearance = 0.008f;

        /// <summary>How far inside the rim the path stays level before it starts
        /// to rise.</summary>
        private const float RiseInside = 0.02f;

        /// <summary>How many times the whole path is smoothed over once it has
        /// been built. The foliage follows it <i>linearly</i>, so this removes
        /// the sharp corners between its points.</summary>
        private const int Rounds = 2;

        /// <summary>How far the path runs on level ground past its last
        /// turn.</summary>
        private const float GroundRun = 4f;

        /// <summary>Bent meshes, built once and reused.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, Mesh> Bent =
            new System.Collections.Generic.Dictionary<string, Mesh>();

        /// <summary>The path foliage is bent along for a spot, or null when the
        /// spot does not drape. <paramref name="height"/> sets how wide the turn
        /// over the rim is.</summary>
        public static Path PathOf(DecorLooks.SpotPlace place, float height)
        {
            // A null path makes Apply return before any mesh is touched.
            if (!place.Drapes) return null;
            // The path's heights are taken relative to bowlY, so the profile starts at height zero
            // at the plant's base.
            float bowlY = place.FullAt.Value.y;
            // Hang entries are read as (height, radius): their x has bowlY subtracted and becomes
            // a height, while their y is compared with radii.
            Vector2[] hang = place.Hang;
            float disc = place.FullDisc;
            // The path starts at the plant's origin and runs level, so near the trunk Map leaves
            // points where they are; Max(0, …) keeps the second radius from going negative when
            // FullDisc is under RiseInside.
            var pts = new System.Collections.Generic.List<Vector2>
            {
                Vector2.zero,                                    // the trunk's base
                new Vector2(Mathf.Max(0f, disc - RiseInside), 0f), // level until just inside the rim
            };
            // chord is the first hang point's height above the bowl plus Clearance; both rim
            // corners added next share it, so the path steps up at the rim and runs flat across
            // its top.
            float chord = hang[0].x - bowlY + Clearance;         // the rim's top corner
                pts.Add(new Vector2(disc + Clearance, chord));
                // The flat run ends at the first hang point's radius or just past FullDisc,
                // whichever is larger, plus Clearance; this last point is the spring the arc
                // starts from.
                pts.Add(new Vector2(Mathf.Max(hang[0].y, disc + 0.016f) + Clearance, chord));
            // The last hang point, and where the path turns over the rim.
            Vector2 end = hang[hang.Length - 1];
            Vector2 spring = pts[pts.Count - 1];
            // diagonal is the drop from the spring to the last hang point's height. rise is the
            // model height clamped between 0.04 and half that drop: height 0.3 with a drop of 0.2
            // gives 0.1, and any drop under 0.08 gives 0.04.
            float diagonal = spring.y - (end.x - bowlY);
            // The turn's size: at most half the drop to the last hang point.
            float rise = Mathf.Clamp(height, 0.04f, Mathf.Max(0.04f, 0.5f * diagonal));
            float floor = 0f;
                // floor is the widest hang radius, so the apex clears every hang point by
                // Clearance even when spring.x + rise would be narrower.
                foreach (Vector2 p in hang) floor = Mathf.Max(floor, p.y);
            float apex = Mathf.Max(spring.x + rise, floor + Clearance);
            // A quarter arc from the rim's outer corner, outwards and down.
            for (int step = 1; step <= 8; ++step)
            {
                // Steps of π/16 reach π/2 at step 8: x moves from spring.x to apex with the sine
                // while y falls by rise with one minus the cosine, ending at (apex, spring.y −
                // rise).
                float theta = step * Mathf.PI / 16f;
                pts.Add(new Vector2(spring.x + (apex - spring.x) * Mathf.Sin(theta),
                                    spring.y - rise * (1f - Mathf.Cos(theta))));
            }
            // A vertical drop at the apex radius, down to the last hang point's height plus
            // Clearance.
            pts.Add(new Vector2(apex, end.x - bowlY + Clearance));
            // Down to the last hang point (with the same clearance), then level past it.
            pts.Add(new Vector2(apex + GroundRun, end.x - bowlY + Clearance));
            // Each round cuts every interior corner: a segment yields its 1/4 and 3/4 points, the
            // first segment only its 3/4 point and the last only its 1/4 point, and both ends are
            // kept. n points become 2n − 2, so the 14 built above become 26, then 50.
            var knots = pts;
            for (int round = 0; round < Rounds; ++round)
            {
                var smoothed = new System.Collections.Generic.List<Vector2> { knots[0] };
                for (int i = 0; i + 1 < knots.Count; ++i)
                {
                    if (i > 0) smoothed.Add(Vector2.Lerp(knots[i], knots[i + 1], 0.25f));
                    if (i + 2 < knots.Count) smoothed.Add(Vector2.Lerp(knots[i], knots[i + 1], 0.75f));
                }
                smoothed.Add(knots[knots.Count - 1]);
                knots = smoothed;
            }

            // The key is what the mesh is baked against: any change to the path
            // rebuilds once, an unchanged path reuses the same key.
            string key = string.Format("{0:F3}|{1:F3}|{2:F3}|{3}", rise, place.FullAt.Value.y, place.FullDisc,
                string.Join(",", System.Array.ConvertAll(hang, h =>
                    string.Format("{0:F3}:{1:F3}", h.x, h.y))));
            // spring.x becomes the rim radius and rise the length of the height easing in Map. The
            // key records rise rather than the model height, so models whose heights clamp to the
            // same rise share baked meshes.
            return new Path(knots.ToArray(), key, spring.x, rise);
        }

        /// <summary>Puts a finished visual model in <see cref="DecorLooks"/>' pot: its
        /// meshes are bent along the spot's path, measured in the plant's own space.
        /// Nothing without a mesh is moved, apart from the markers named "dot-".</summary>
        public static void Apply(Transform plant, GameObject model, DecorLooks.SpotPlace place)
        {
            // world holds the plant's world-to-local matrix; times a child's localToWorldMatrix it
            // maps that child's mesh into the plant's space.
            Matrix4x4 world = plant.worldToLocalMatrix;
            // The model's top, in the plant's space; it sets the size of the turn.
            float modelHeight = 0f;
            // Inactive children count too, and so does a MeshFilter without a Renderer, though the
            // loop below never bends it.
            foreach (var f in model.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = f.sharedMesh;
                if (m == null) continue;
                Matrix4x4 local = world * f.transform.localToWorldMatrix;
                var bounds = m.bounds;
                // Each bit of corner picks one side of the bounds box: bit 1 sets x to −1 or +1,
                // bit 2 sets y, bit 4 sets z (0 or 4, halved by integer division, minus 1). All 8
                // corners go to plant space and the highest y wins; it stays 0 when everything
                // lies below the plant's origin.
                for (int corner = 0; corner < 8; ++corner)
                    modelHeight = Mathf.Max(modelHeight, local.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                        (corner & 1) * 2 - 1, (corner & 2) - 1, (corner & 4) / 2 - 1))).y);
            }
            var path = PathOf(place, modelHeight);
            if (path == null) return;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers with no MeshFilter, or a MeshFilter with no mesh, are left as they
                // are.
                var f = renderer.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                Transform t = renderer.transform;
                Matrix4x4 meshToPlant = world * t.localToWorldMatrix;
                // Keyed on every fact the result depends on — the mesh, the
                // pot's whole path, and the mesh's placement — not on the mesh alone.
                string key = string.Format("{0}|{1}|{2}", f.sharedMesh.GetInstanceID(),
                    path.Key, meshToPlant);
                Mesh bent;
                // The bent == null test also catches a cached mesh Unity has since destroyed,
                // which is then baked again.
                if (!Bent.TryGetValue(key, out bent) || bent == null)
                    Bent[key] = bent = Bend(f.sharedMesh, meshToPlant, path);
                // From here sharedMesh holds the bent copy, so a later Apply on the same model
                // would start from that copy and its instance id.
                f.sharedMesh = bent;
                // Markers named "dot-" go to the centre of the bent mesh.
                foreach (Transform dot in t)
                    if (dot.name.StartsWith("dot-", System.StringComparison.Ordinal))
                        dot.localPosition = bent.bounds.center;
            }
        }

        /// <summary>A copy of the mesh bent along the path: vertices, normals,
        /// tangents and UV channel 1 are carried along it, the rest is copied
        /// as it is.</summary>
        private static Mesh Bend(Mesh source, Matrix4x4 meshToPlant, Path path)
        {
            // The bent mesh stays on the same transform, so mapped points and directions return to
            // mesh space through the inverse.
            Matrix4x4 plantToMesh = meshToPlant.inverse;
            var vertices = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var tangents = new System.Collections.Generic.List<Vector4>();
            // A mesh without normals or tangents gives empty lists; the index checks in the loop
            // and the Count == count checks when writing skip them.
            source.GetVertices(vertices);
            source.GetNormals(normals);
            source.GetTangents(tangents);
            int count = vertices.Count;
            for (int i = 0; i < count; ++i)
            {
                Vector3 radial;
                Vector2 way;
                // Mesh space to plant space, onto the path, then back to mesh space.
                Vector3 mapped = plantToMesh.MultiplyPoint3x4(
                    path.Map(meshToPlant.MultiplyPoint3x4(vertices[i]), out radial, out way));
                vertices[i] = mapped;
                // Normals turn with the path's heading at that vertex, in the same radial–vertical
                // plane the position was bent in.
                if (i < normals.Count) normals[i] = plantToMesh.MultiplyVector(Path.Turn(meshToPlant.MultiplyVector(normals[i]),
                    radial, way)).normalized;
                if (i < tangents.Count)
                {
                    var turned = plantToMesh.MultiplyVector(Path.Turn(meshToPlant.MultiplyVector(tangents[i]),
                        radial, way)).normalized;
                    // w keeps the source tangent's handedness sign.
                    tangents[i] = new Vector4(turned.x, turned.y, turned.z, tangents[i].w);
                }
            }
            // 16-bit indices are chosen only when they can address every vertex, up to 65535.
            var bent = new Mesh { name = source.name + " draped",
                indexFormat = count <= 0xFFFF ? IndexFormat.UInt16 : IndexFormat.UInt32 };
            bent.SetVertices(vertices);
            if (normals.Count == count) bent.SetNormals(normals);
            if (tangents.Count == count) bent.SetTangents(tangents);
            if (source.HasVertexAttribute(VertexAttribute.Color))
            {
                var colors = new System.Collections.Generic.List<Color32>();
                source.GetColors(colors);
                bent.SetColors(colors);
            }
            // UV channel 1 holds a position in the mesh's space, so it is
            // carried along the path with the vertex.
            var uvs = new System.Collections.Generic.List<Vector4>();
            // TexCoord0 to TexCoord7 follow each other in VertexAttribute, so adding channel picks
            // each one; absent channels are skipped.
            for (int channel = 0; channel < 8; ++channel)
            {
                if (!source.HasVertexAttribute(VertexAttribute.TexCoord0 + channel)) continue;
                // Reading into Vector4 keeps every component, whatever the channel's dimension.
                source.GetUVs(channel, uvs);
                if (channel == 1)
                    for (int i = 0; i < uvs.Count; ++i)
                    {
                        Vector3 radial;
                        Vector2 way;
                        Vector3 along = plantToMesh.MultiplyPoint3x4(path.Map(meshToPlant.MultiplyPoint3x4(uvs[i]),
                        out radial, out way));
                        uvs[i] = new Vector4(along.x, along.y, along.z, uvs[i].w);
                    }
                // Each channel is written back with the dimension it had in the source.
                int dimension = source.GetVertexAttributeDimension(VertexAttribute.TexCoord0 + channel);
                if (dimension == 2) bent.SetUVs(channel, uvs.ConvertAll(v => new Vector2(v.x, v.y)));
                else if (dimension == 3) bent.SetUVs(channel, uvs.ConvertAll(v => new Vector3(v.x, v.y, v.z)));
                else bent.SetUVs(channel, uvs);
            }
            bent.subMeshCount = source.subMeshCount;
            // GetIndices(sub, false) leaves the base vertex out and SetIndices adds it back, so
            // indices still point at the same vertices; topology is copied per submesh.
            for (int sub = 0; sub < source.subMeshCount; ++sub)
                // Indices stay relative to each submesh's base vertex, which is set again.
                bent.SetIndices(source.GetIndices(sub, false), source.GetTopology(sub), sub, false, (int)source.GetBaseVertex(sub));
            // Every vertex has moved, so bounds are rebuilt; Apply reads bounds.center right after
            // for the dot markers.
            bent.RecalculateBounds();
            return bent;
        }

        /// <summary>The profile a mesh is bent along: points of (radius, height)
        /// in the plant's space, with the arc length up to each. A vertex's
        /// radius is read as arc length along the path and its height as an
        /// offset across it.</summary>
        public sealed class Path
        {
            /// <summary>
            /// Points are (radius, height) in the plant's space, from the trunk outward.
            /// </summary>
            public readonly Vector2[] Points;
            public readonly float[] Along; // the arc length up to each point
            public readonly string Key;
            public readonly float Rim;     // the arc length where the path first reaches the rim's radius
            public readonly float Bend;    // the length over which heights past the rim are eased down

            /// <summary>
            /// Along adds up segment lengths: points (0,0), (3,4), (3,6) give 0, 5, 7. Rim is the
            /// arc length at the first point whose radius reaches rimRadius, or the whole length
            /// when none does.
            /// </summary>
            public Path(Vector2[] points, string key, float rimRadius, float bend)
            {
                Points = points;
                Key = key;
                Bend = bend;
                Along = new float[points.Length];
                for (int i = 1; i < points.Length; ++i)
                    Along[i] = Along[i - 1] + (points[i] - points[i - 1]).magnitude;
                Rim = Along[points.Length - 1];
                for (int i = 0; i < points.Length; ++i)
                    if (points[i].x >= rimRadius) { Rim = Along[i]; break; }
            }

            ///// <summary>The point and the direction the path heads at arc length
            ///// <paramref name="s"/>: before the start, the first point; past the
            ///// end, continued along the last segment.</summary>
            public (Vector2 point, Vector2 tangent) At(float s)
            {
                // At least two points are needed; before the start, the first segment's direction
                // is used.
                int last = Points.Length - 1;
                if (s <= 0f) return (Points[0], (Points[1] - Points[0]).normalized);
                // BinarySearch returns an exact index or the complement of the next larger one;
                // minus one gives the segment starting at or before s. With Along 0, 1, 3, s = 2
                // gives ~2, so segment 1; s = 5 gives segment 2, the last point, and extrapolates
                // 2 past it.
                int segment = System.Array.BinarySearch(Along, s);
                if (segment < 0) segment = ~segment - 1;
                if (segment >= last)
                {
                    var heading = (Points[last] - Points[last - 1]).normalized;
                    return (Points[last] + heading * (s - Along[last]), heading);
                }
                // Over a corner the heading is the *average* of the two segments,
                // so it rounds off rather than kinks.
                float frac = (s - Along[segment]) / Mathf.Max(Along[segment + 1] - Along[segment], 1e-6f);
                var theLine = (Points[segment + 1] - Points[segment]).normalized;
                var onhand = segment > 0 ? (Points[segment] - Points[segment - 1]).normalized : theLine;
                var toCome = segment + 1 < last ? (Points[segment + 2] - Points[segment + 1]).normalized : theLine;
                // At frac 0 the heading is the bisector of the previous and current segment, at
                // 0.5 the segment itself, at 1 the bisector with the next; neighbouring segments
                // meet on the same bisector, so the heading never jumps at a point.
                var blended = frac < 0.5f ? Vector2.Lerp((onhand + theLine).normalized, theLine, frac * 2f)
                            : Vector2.Lerp(theLine, (theLine + toCome).normalized, frac * 2f - 1f);
                return (Vector2.Lerp(Points[segment], Points[segment + 1], frac), blended.normalized);
            }

            ///// <summary>One plant-space point, moved onto the path: its distance
            ///// from the centre axis is read as arc length along the path, its
            ///// height as an offset across it. Also returns the radial and
            ///// path-tangent directions there, so normals can be turned the same
            ///// way.</summary>
            public Vector3 Map(Vector3 p, out Vector3 radial, out Vector2 way)
            {
                // A point on the axis gets +x as its radial direction, so nothing divides by zero.
                float radius = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                radial = radius > 1e-5f ? new Vector3(p.x / radius, 0f, p.z / radius) : Vector3.right;
                // radius is read as arc length: a vertex 0.3 from the axis lands 0.3 along the
                // path.
                var (theCenter, ahead) = At(radius);
                way = ahead;
                // across is the heading turned 90° counterclockwise, so on a level stretch with
                // heading (1,0) it points straight up and a point keeps its radius and height.
                var across = new Vector2(-ahead.y, ahead.x);
                float height = p.y;
                // Past the rim, heights above the path are eased down over the
                // length of the bend.
                if (radius > Rim && height > 0f) height = Mathf.Lerp(height, height * Bend / (Bend + height), Mathf.Clamp01((radius - Rim) / Bend));
                var baked = theCenter + across * height;
                // The path's radius is laid along the vertex's own radial direction, so each
                // vertex keeps its angle around the axis.
                return radial * baked.x + Vector3.up * baked.y;
            }

            ///// <summary>A direction carried the same way: its radial and vertical
            ///// parts turn with the path's heading, the rest is kept.</summary>
            public static Vector3 Turn(Vector3 v, Vector3 radial, Vector2 way)
            {
                // v splits into a radial part, a vertical part and the rest; the first two rotate
                // by the heading taken as (cos, sin). Heading (1,0) leaves v as it is, while
                // (0,−1), straight down, turns an outward vector straight down.
                float outward = Vector3.Dot(v, radial);
                float upward = v.y;
                var rest = v - radial * outward - Vector3.up * upward;
                return radial * (way.x * outward - way.y * upward)
                     + Vector3.up * (way.y * outward + way.x * upward) + rest;
            }
        }
    }
}
