/*
 * Derives a building's local frame from its outline points. It converts them with
 * SiteFrame.ToUnity, forces clockwise winding, and then sets centre, Along and Across axes and
 * Length and Width, either from the four corners of a quadrilateral or from the principal axis of
 * any other polygon. P maps frame coordinates back to local positions, and FaceAcrossToward flips
 * the frame toward a point. The static helpers work on any horizontal ring: SignedArea gives the
 * winding, Offset moves an outline out or in, and Triangulate returns index triples for a flat
 * cap. Look is a plain bag of optional per-building choices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.World.Buildings
{
    /// <summary>
    /// A building polygon's frame - centre, axes and extent in local metre
    /// coordinates, with the outline to triangulate and inset - and the small
    /// polygon maths shared by the parts built against it.
    /// </summary>
    public sealed class Footprint
    {
        /// <summary>
        /// Along and Across are horizontal unit vectors, with Across being Along turned a quarter
        /// turn in the XZ plane.
        /// </summary>
        public Vector3 Center, Along, Across;
        public float Length, Width;
        public List<Vector3> Outline;
        /// <summary>
        /// This is set for every four-point outline, even a quadrilateral whose sides are not at
        /// right angles.
        /// </summary>
        public bool IsRectangle;

        /// <summary>
        /// x runs along Along, z along Across and y straight up, so P(2, 3, 0) lies 2 m along Along
        /// from the centre and 3 m above it.
        /// </summary>
        public Vector3 P(float x, float y, float z) => Center + Along * x + Across * z + Vector3.up * y;

        /// <summary>
        /// The frame of a structure's polygon, wound clockwise seen from above.
        /// A four-cornered outline gets its axis from its longer pair of
        /// opposite sides; any other outline gets the dominant axis of its
        /// vertices, with Length/Width the extent along and across it.
        /// </summary>
        public static Footprint From(IReadOnlyList<SiteData.Point> points)
        {
            var ring = new List<Vector3>(points.Count);
            foreach (var p in points) ring.Add(SiteFrame.ToUnity(p));
            // A positive area means counter-clockwise, so the ring is reversed to make Outline
            // always clockwise and keep OutwardNormal pointing out.
            if (SignedArea(ring) > 0) ring.Reverse();
            var f = new Footprint { Outline = ring };
            if (ring.Count == 4)
            {
                // The corners are consecutive but the sides need not be exactly
                // parallel, so Along is the difference of the two longer opposite
                // sides, and Length/Width the mean of each pair.
                var c0 = ring[0];
                var c1 = ring[1];
                var c2 = ring[2];
                var c3 = ring[3];
                var sideA = c1 - c0;
                var sideB = c2 - c1;
                var sideC = c3 - c2;
                var sideD = c0 - c3;
                // On a tie, sides A and C are taken as the lengths.
                var firstAreLengths = sideA.magnitude + sideC.magnitude >= sideB.magnitude + sideD.magnitude;
                // Side C runs opposite to side A around the ring, so subtracting it adds the two
                // in the same direction. With sideA (10,0,0) and sideC (-10,0,0) the axis is
                // (20,0,0), and Along becomes (1,0,0).
                var axis = firstAreLengths ? sideA - sideC : sideB - sideD;
                f.Along = axis.normalized;
                // Sides of 10 m and 12 m give a Length of 11 m, and Width is the same mean taken
                // over the other pair.
                f.Length = firstAreLengths ? (sideA.magnitude + sideC.magnitude) / 2 : (sideB.magnitude + sideD.magnitude) / 2;
                f.Width = firstAreLengths ? (sideB.magnitude + sideD.magnitude) / 2 : (sideA.magnitude + sideC.magnitude) / 2;
                f.Center = (c0 + c1 + c2 + c3) / 4;
                f.IsRectangle = true;
            }
            else
            {
                // Any other outline: the principal axis of the vertices about
                // their centroid, and the extents along and across it.
                var centroid = Vector3.zero;
                foreach (var v in ring) centroid += v;
                centroid /= ring.Count;
                float sxx = 0, sxz = 0, szz = 0;
                foreach (var v in ring)
                {
                    var d = v - centroid;
                    sxx += d.x * d.x;
                    sxz += d.x * d.z;
                    szz += d.z * d.z;
                }
                // This is half the angle of the 2x2 covariance's main direction. Points spread
                // along x give sxz 0 with sxx larger, so the angle is 0 and Along is (1,0,0).
                // Points spread along z give atan2(0, negative), which is pi, so the angle is pi/2
                // and Along is (0,0,1).
                var angle = 0.5f * Mathf.Atan2(2f * sxz, sxx - szz);
                f.Along = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                f.Center = centroid;
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                var across = new Vector3(-f.Along.z, 0f, f.Along.x);
                foreach (var p in ring)
                {
                    var d = p - centroid;
                    minX = Mathf.Min(minX, Vector3.Dot(d, f.Along));
                    maxX = Mathf.Max(maxX, Vector3.Dot(d, f.Along));
                    minZ = Mathf.Min(minZ, Vector3.Dot(d, across));
                    maxZ = Mathf.Max(maxZ, Vector3.Dot(d, across));
                }
                // The extents run from the lowest to the highest projection, while Center stays at
                // the vertex mean, so the box they describe need not be centred on Center.
                f.Length = maxX - minX;
                f.Width = maxZ - minZ;
            }
            // Along (1,0,0) gives Across (0,0,1), and this applies to both branches.
            f.Across = new Vector3(-f.Along.z, 0f, f.Along.x);
            return f;
        }

        /// <summary>
        /// Turns the frame so that Across points toward the target, flipping
        /// Along with it.
        /// </summary>
        public void FaceAcrossToward(Vector3 target)
        {
            // Negating both axes keeps their quarter-turn relation, so Across stays Along turned
            // the same way.
            if (Vector3.Dot(target - Center, Across) < 0f) { Across = -Across; Along = -Along; }
        }

        /// <summary>
        /// The ring's signed planar area: positive when the vertices run
        /// counter-clockwise as seen from above (Unity, Y up).
        /// </summary>
        public static float SignedArea(IReadOnlyList<Vector3> ring)
        {
            var sum = 0f;
            for (var i = 0; i < ring.Count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % ring.Count];
                // This is the shoelace sum over x and z, with y ignored. The ring (0,0,0),
                // (1,0,0), (1,0,1), (0,0,1) sums to 2 and gives an area of 1, so From would
                // reverse it.
                sum += a.x * b.z - b.x * a.z;
            }
            return sum / 2f;
        }

        public static float Perimeter(IReadOnlyList<Vector3> ring)
        {
            var sum = 0f;
            // The index wraps, so the edge from the last vertex back to the first is counted.
            for (var i = 0; i < ring.Count; i++) sum += Vector3.Distance(ring[i], ring[(i + 1) % ring.Count]);
            return sum;
        }

        /// <summary>
        /// Moves each vertex along the mean of its two edges' normals by the
        /// given distance - the clamp keeps a sharp corner from sending its
        /// mitre out at infinity.
        /// </summary>
        public static List<Vector3> Offset(IReadOnlyList<Vector3> ring, float distance)
        {
            var result = new List<Vector3>(ring.Count);
            var count = ring.Count;
            for (var i = 0; i < count; i++)
            {
                var previous = ring[(i + count - 1) % count];
                var current = ring[i];
                var next = ring[(i + 1) % count];
                // For a ring with negative signed area, as From produces, both normals point
                // outward. A positive distance then grows the outline and a negative one insets
                // it.
                var inNormal = OutwardNormal(previous, current);
                var outNormal = OutwardNormal(current, next);
                var summed = inNormal + outNormal;
                // When the two normals nearly cancel, the outline folds back on itself, and the
                // incoming normal alone is used.
                if (summed.sqrMagnitude < 1e-6f) { result.Add(current + inNormal * distance); continue; }
                summed.Normalize();
                // The dot product is the cosine of half the turn. Dividing by it moves each
                // adjacent edge by the full distance: a 90 degree corner has about 0.707, so the
                // vertex moves about 1.41 times the distance. The 0.4 floor caps this at 2.5
                // times.
                var scale = Mathf.Max(0.4f, Vector3.Dot(summed, inNormal));
                result.Add(current + summed * (distance / scale));
            }
            return result;
        }

        /// <summary>
        /// The horizontal normal of the edge from a to b.
        /// </summary>
        public static Vector3 OutwardNormal(Vector3 a, Vector3 b)
        {
            var direction = b - a;
            // Dropping y keeps the normal horizontal for a sloped edge. A zero-length edge
            // normalizes to zero in Unity, which gives a zero normal.
            direction.y = 0f;
            direction.Normalize();
            return new Vector3(-direction.z, 0f, direction.x);
        }

        /// <summary>
        /// Triangulates a horizontal ring by ear clipping, concave outlines
        /// included; what cannot be clipped is closed as a fan.
        /// </summary>
        public static List<int> Triangulate(IReadOnlyList<Vector3> ring)
        {
            var triangles = new List<int>();
            var remaining = new List<int>();
            for (var i = 0; i < ring.Count; i++) remaining.Add(i);
            // Taking the winding's sign lets the convexity test below work for rings wound either
            // way.
            var sign = Mathf.Sign(SignedArea(ring));
            // The guard caps the outer passes at the square of the vertex count.
            var guard = ring.Count * ring.Count;
            while (remaining.Count > 3 && guard-- > 0)
            {
                var clipped = false;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var ia = remaining[(i + remaining.Count - 1) % remaining.Count];
                    var ib = remaining[i];
                    var ic = remaining[(i + 1) % remaining.Count];
                    var a = ring[ia];
                    var b = ring[ib];
                    var c = ring[ic];
                    var cross = (b.x - a.x) * (c.z - a.z) - (b.z - a.z) * (c.x - a.x);
                    // Reflex and near-collinear corners cannot be ears, so they are skipped.
                    if (cross * sign <= 1e-6f) continue;
                    var contained = false;
                    foreach (var index in remaining)
                    {
                        if (index == ia || index == ib || index == ic) continue;
                        // InTriangle counts points on an edge as inside, so a vertex touching the
                        // candidate triangle also blocks the ear.
                        if (InTriangle(ring[index], a, b, c)) { contained = true; break; }
                    }
                    if (contained) continue;
                    triangles.Add(ia);
                    triangles.Add(ib);
                    triangles.Add(ic);
                    // Only the ear's tip is removed, and its two neighbours stay for later ears.
                    remaining.RemoveAt(i);
                    clipped = true;
                    break;
                }
                // A full pass with no ear stops clipping, and whatever remains is closed as a fan
                // below.
                if (!clipped) break;
            }
            if (remaining.Count >= 3)
            {
                // The fan keeps the ring order from remaining[0]. Three vertices make one
                // triangle, and five make three.
                for (var i = 1; i < remaining.Count - 1; i++)
                {
                    triangles.Add(remaining[0]);
                    triangles.Add(remaining[i]);
                    triangles.Add(remaining[i + 1]);
                }
            }
            return triangles;
        }

        static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Side is the z component of the cross product, and its sign tells which side of u-v
            // the point w lies on.
            float Side(Vector3 u, Vector3 v, Vector3 w) => (v.x - u.x) * (w.z - u.z) - (v.z - u.z) * (w.x - u.x);
            var d1 = Side(a, b, p);
            var d2 = Side(b, c, p);
            var d3 = Side(c, a, p);
            var hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            var hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            // The point is inside when no two signs disagree, and zeros count as agreeing, so
            // edges and corners are inside.
            return !(hasNeg && hasPos);
        }
    }

    /// <summary>
    /// The visual choices for one building: colours, finishes and optional
    /// features.
    /// </summary>
    public sealed class Look
    {
        /// <summary>
        /// Nullable members tell an unset choice apart from a chosen value.
        /// </summary>
        public Color? Wall, Roof, Lid;
        public float? Weathering;
        public bool Photos, DarkWood, ShedRoof, ConcreteBase;
        public string Style;
        public string Partner;
        public Color? Trim;
        public bool PropaneTank;
        public Color? Yard;
        public float? PanelRunMeters;
        public float? ShedMeters;
        public int SkylightCount;
        public Vector2 SkylightFacing;
        public Vector2? FrontFacing;
        public bool Heimdal;
        public float? LanaiMeters;
        public Vector2? LanaiToward;
        public Vector2? SolarRoofToward;
        public bool StringLights, WindowsLit;

        /// <summary>
        /// The fields of this shared instance are public and writable, so it stays empty only as
        /// long as no caller assigns to it.
        /// </summary>
        public static readonly Look None = new Look();

    }
}
