/*
 * Maps latitude and longitude to and from a unit sphere and works out globe orientations, camera
 * distances and screen framing for a viewer in which the globe rotates and the camera stays on the
 * +z axis looking down −z. Drag, roll, north-up and anchoring each multiply a new rotation on the
 * left of the orientation, so it acts in the fixed view frame, and then renormalize. Project and
 * SurfacePoint convert between rotated sphere points and normalized device coordinates. The
 * framing methods build on them to pick a centre and an altitude in meters. ZoomAnchor must read
 * the point under the cursor before the distance changes, and Anchored restores it afterwards.
 * Nothing is shared between calls except the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Globe
{
    public static class GlobeMath
    {
        /// <summary>
        /// Flat-earth meters per degree, used by FullFrameImageColor to turn degree offsets into
        /// ground distance.
        /// </summary>
        public const double MetersPerDegree = 111_320.0;
        public const double EarthMeters = 6_371_000.0;
        /// <summary>
        /// Scale between camera distance in globe radii and altitude in meters, used by
        /// RadiusToMeters and MetersToRadius.
        /// </summary>
        public const double LocalMetersPerRadius = 6_378_166.175396324;
        /// <summary>
        /// Lowest altitude any frame may return.
        /// </summary>
        public const float MinimumMeters = 26f;
        public const float MaximumRadius = 5.2f;
        public const float StartRadius = 3.15f;
        public const float HandoffMeters = 6500f;
        /// <summary>
        /// Vertical field of view in degrees: Project divides y by tan(Fov/2) and x by that times
        /// the aspect.
        /// </summary>
        public const float Fov = 42f;
        public const float SquareFill = 0.88f; // (1 - 0.88) / 2 = 6% square globe margins
        /// <summary>
        /// Aspect ratio at which FillForAspect reaches a fill of 1.
        /// </summary>
        public const float FullFillAspect = 1.4f;
        /// <summary>
        /// Minimum pixel distance GroupFrame tries to keep between any two project centres.
        /// </summary>
        public const float GroupGapPixels = 120f;

        /// <summary>
        /// Ocean grid spacings in degrees, coarsest first; OceanGridScales blends between two
        /// neighbouring entries.
        /// </summary>
        private static readonly float[] Spacings = { 60f, 30f, 10f, 2f, 0.5f, 0.1f, 0.02f, 0.005f };

        // Conversion between the right-handed source frame and Unity's left-handed world.
        public static Vector3 ToUnity(Vector3 three) { return new Vector3(three.x, three.y, -three.z); }

        /// <summary>
        /// Mirroring z flips handedness, so the rotation's x and y parts change sign while z and w
        /// stay, matching the Vector3 overload above.
        /// </summary>
        public static Quaternion ToUnity(Quaternion three) { return new Quaternion(-three.x, -three.y, three.z, three.w); }

        /// <summary>
        /// phi is the colatitude and theta is shifted by 180°. For example (0, 0) maps to (1, 0,
        /// 0), latitude 90 maps to (0, 1, 0), and (0, 90) maps to (0, 0, −1). SphereToLatLon is its
        /// inverse.
        /// </summary>
        public static Vector3 LatLonToSphere(double lat, double lon, double radius = 1)
        {
            double phi = (90 - lat) * Math.PI / 180;
            double theta = (lon + 180) * Math.PI / 180;
            return new Vector3(
                (float)(-radius * Math.Sin(phi) * Math.Cos(theta)),
                (float)(radius * Math.Cos(phi)),
                (float)(radius * Math.Sin(phi) * Math.Sin(theta)));
        }

        /// <summary>
        /// Vector3 is a struct, so normalizing changes only the local copy. The clamp keeps
        /// rounding just past ±1 from making Asin return NaN.
        /// </summary>
        public static (double lat, double lon) SphereToLatLon(Vector3 direction)
        {
            direction.Normalize();
            return (Math.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * 180 / Math.PI,
                Math.Atan2(-direction.z, direction.x) * 180 / Math.PI);
        }

        // Camera distance in Earth radii and altitude above the surface in meters.
        public static double RadiusToMeters(double radius) { return (radius - 1) * LocalMetersPerRadius; }

        /// <summary>
        /// Inverse of RadiusToMeters: 0 m gives radius 1, and LocalMetersPerRadius meters gives
        /// radius 2.
        /// </summary>
        public static double MetersToRadius(double meters) { return 1 + meters / LocalMetersPerRadius; }

        // Critically damped log-space distance spring: wheel impulses accumulate
        // in velocity, and the distance closes on the target.
        public static void StepLogZoom(ref double logDistance, ref double logVelocity,
            double logTarget, double delta, double frequency = 10)
        {
            // A zero or negative time step leaves position and velocity untouched.
            if (delta <= 0)
            {
                return;
            }

            double e = logDistance - logTarget;
            double w = frequency * delta;
            // Once exp(−w) underflows the spring has fully settled, so the state snaps to the
            // target with zero velocity.
            if (w > 745)
            {
                logDistance = logTarget;
                logVelocity = 0;
                return;
            }

            // Exact closed-form step of a critically damped spring, so the result does not depend
            // on frame rate. Example: e = 1, velocity 0, frequency 10, delta 0.1 gives w = 1,
            // decay 0.368 and impulse 10, so distance becomes target + 0.736 and velocity −3.68.
            double decay = Math.Exp(-w);
            double impulse = logVelocity + frequency * e;
            logDistance = logTarget + (e + impulse * delta) * decay;
            logVelocity = (logVelocity - impulse * w) * decay;
        }

        /// <summary>
        /// A drag rotates the globe, not the camera, about the on-screen axis
        /// perpendicular to the drag direction.
        /// </summary>
        public static Quaternion DragGlobe(Quaternion orientation, float dx, float dy, float radiansPerPixel)
        {
            // The axis (dy, dx, 0)/mag lies in the screen plane, perpendicular to the drag. For dx
            // = 3, dy = 4 it is (0.8, 0.6, 0), turned by 5 × radiansPerPixel.
            float mag = Mathf.Sqrt(dx * dx + dy * dy);
            // A zero-length drag returns early, which also avoids dividing by mag.
            if (mag == 0)
            {
                return orientation;
            }

            return Normalize(AxisAngle(new Vector3(dy / mag, dx / mag, 0), mag * radiansPerPixel) * orientation);
        }

        /// <summary>Roll about the view axis so the planet-up direction faces the top edge of the
        /// screen. Drags never do this — they preserve roll.</summary>
        public static Quaternion NorthUp(Quaternion orientation)
        {
            Vector3 up = orientation * Vector3.up;
            // When the pole points almost straight at the camera its screen direction is
            // undefined, so the orientation is kept.
            if (Mathf.Sqrt(up.x * up.x + up.y * up.y) < 1e-8f)
            {
                return orientation;
            }

            // Atan2(up.x, up.y) is the angle from screen +y toward +x. For up = (1, 0, 0) it is
            // π/2, and turning by it about +z brings up to (0, 1, 0).
            return Normalize(AxisAngle(Vector3.forward, Mathf.Atan2(up.x, up.y)) * orientation);
        }

        // On-screen roll about the view axis.
        public static Quaternion RollOnScreen(Quaternion orientation, float counterclockwise)
        {
            // Left multiplication keeps the roll about the fixed view axis whatever the current
            // orientation.
            return Normalize(AxisAngle(Vector3.forward, counterclockwise) * orientation);
        }

        public static float DistanceForOutline(float radius, float height)
        {
            // verticalHalf is tan of the sphere's angular radius α when its silhouette spans
            // `radius` pixels. A unit sphere seen at distance d has sin α = 1/d, so d = sqrt(1 +
            // 1/tan²α). Example: verticalHalf = 1 gives d ≈ 1.414 and α = 45°.
            float verticalHalf = radius / (height / 2f) * Mathf.Tan(Fov / 2f * Mathf.Deg2Rad);
            return Mathf.Sqrt(1f + 1f / (verticalHalf * verticalHalf));
        }

        // Inverse of DistanceForOutline: the silhouette radius a camera distance
        // gives.
        public static float OutlineRadius(float distance, float height)
        {
            // 1/sqrt(d² − 1) is tan of the silhouette's angular radius, scaled from tan(Fov/2) to
            // half the viewport height.
            return 1f / Mathf.Sqrt(distance * distance - 1f)
                   / Mathf.Tan(Fov / 2f * Mathf.Deg2Rad) * (height / 2f);
        }

        public static float FillForAspect(float aspect)
        {
            // Smoothstep from SquareFill at aspect 1 to full fill at FullFillAspect; taller
            // aspects clamp to 0.88 and wider ones to 1. Example: aspect 1.2 gives t = 0.5 and a
            // fill of 0.94.
            float t = Mathf.InverseLerp(1f, FullFillAspect, aspect);
            return Mathf.Lerp(SquareFill, 1f, t * t * (3f - 2f * t));
        }

        /// <summary>
        /// The largest circle inside the rectangle `area` that overlaps no
        /// obstacle. Candidates are the area and its parts on each side of every
        /// obstacle; the best clearance, less `margin`, wins.
        /// </summary>
        public static (Vector2 center, float radius) FitCircle(Rect area, IReadOnlyList<Rect> obstacles, float margin)
        {
            // For each obstacle the four strips are the parts of `area` with y below its yMin, y
            // above its yMax, x left of its xMin and x right of its xMax, each clipped to `area`.
            List<Rect> areas = new List<Rect> { area };
            foreach (Rect o in obstacles)
            {
                areas.Add(Rect.MinMaxRect(area.xMin, area.yMin, area.xMax, Mathf.Min(area.yMax, o.yMin)));
                areas.Add(Rect.MinMaxRect(area.xMin, Mathf.Max(area.yMin, o.yMax), area.xMax, area.yMax));
                areas.Add(Rect.MinMaxRect(area.xMin, area.yMin, Mathf.Min(area.xMax, o.xMin), area.yMax));
                areas.Add(Rect.MinMaxRect(Mathf.Max(area.xMin, o.xMax), area.yMin, area.xMax, area.yMax));
            }

            (Vector2, float) best = (area.center, 0f);
            foreach (Rect a in areas)
            {
                // A strip collapses to zero or negative size when the obstacle covers that whole
                // side.
                if (a.width <= 0 || a.height <= 0)
                {
                    continue;
                }

                Vector2 c = a.center;
                // Each candidate circle sits at its strip's centre and starts as the strip's
                // inscribed circle.
                float r = Mathf.Min(a.width, a.height) / 2f;
                foreach (Rect o in obstacles)
                {
                    // Distance from the centre to the nearest point of the obstacle rectangle,
                    // which is 0 when the centre lies inside it.
                    float dx = Mathf.Max(o.xMin - c.x, 0, c.x - o.xMax);
                    float dy = Mathf.Max(o.yMin - c.y, 0, c.y - o.yMax);
                    r = Mathf.Min(r, Mathf.Sqrt(dx * dx + dy * dy));
                }

                r -= margin;
                // best starts at radius 0 on the area centre, so when no candidate clears the
                // margin the result is (area.center, 0). Example: area 0..100 square with an
                // obstacle spanning y 80..100 gives 30 for the whole area but 40 for the strip y
                // 0..80, which wins.
                if (r > best.Item2)
                {
                    best = (c, r);
                }
            }

            return best;
        }

        public static float DragRadiansPerPixel(float distance, float viewportHeight)
        {
            // 2(d − 1)·tan(Fov/2) is the view height, in radii, at the surface point nearest the
            // camera, so dividing by pixels makes that point follow the cursor. Example: d = 2 and
            // 1000 px give about 0.00077 rad per pixel.
            return 2f * (distance - 1f) * Mathf.Tan(Fov / 2f * Mathf.Deg2Rad) / viewportHeight;
        }

        public static float RollDelta(Vector2 previous, Vector2 current, Vector2 center)
        {
            Vector2 p = previous - center;
            Vector2 c = current - center;
            // Within 16 units of the centre the angle around it swings wildly, so a linear mix of
            // the pointer movement is used instead.
            if (p.magnitude < 16f || c.magnitude < 16f)
            {
                return -((current.x - previous.x) + (current.y - previous.y) * 0.35f) * 0.008f;
            }

            // Signed angle swept around the centre, wrapped into [−π, π]. Example: going from 170°
            // to −170° gives −340°, which wraps to +20°, and the method returns −20° in radians.
            float delta = Mathf.Atan2(c.y, c.x) - Mathf.Atan2(p.y, p.x);
            if (delta > Mathf.PI)
            {
                delta -= Mathf.PI * 2f;
            }

            if (delta < -Mathf.PI)
            {
                delta += Mathf.PI * 2f;
            }

            return -delta;
        }

        public static Quaternion AxisAngle(Vector3 axis, float radians)
        {
            float half = radians / 2f;
            float s = Mathf.Sin(half);
            // Expects a unit axis; the result is a unit quaternion only then.
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }

        // Quaternions drift off unit length through many composed drags.
        private static Quaternion Normalize(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A zero quaternion becomes the identity rather than dividing by zero.
            return m > 0f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }

        /// <summary>Shortest-arc rotation from one unit direction to another.
        /// For exactly opposite directions the rotation axis is a perpendicular
        /// of the source.</summary>
        public static Quaternion FromUnitVectors(Vector3 from, Vector3 to)
        {
            // c = 1 + cos θ. The quaternion (sin θ·axis, 1 + cos θ) is proportional to the
            // half-angle form, so normalizing gives the rotation.
            float c = Vector3.Dot(from, to) + 1f;
            Quaternion q;
            if (c < 1e-6f)
            {
                // (−y, x, 0) and (0, −z, y) are both perpendicular to `from`. Picking by the
                // larger of |x| and |z| avoids a zero axis, for example (0, 0, 1) takes the second
                // branch, and w = 0 makes a half turn.
                q = Mathf.Abs(from.x) > Mathf.Abs(from.z)
                    ? new Quaternion(-from.y, from.x, 0f, 0f)
                    : new Quaternion(0f, -from.z, from.y, 0f);
            }
            else
            {
                Vector3 cross = Vector3.Cross(from, to);
                q = new Quaternion(cross.x, cross.y, cross.z, c);
            }

            return Normalize(q);
        }

        /// <summary>
        /// The globe orientation that puts a location facing the camera with local
        /// north up, rolled by `yaw` about the view axis.
        /// </summary>
        public static Quaternion DestinationOrientation(double lat, double lon, float yaw = 0f)
        {
            // `down` is the outward surface normal at the location, and `north` comes from a 0.01°
            // step in latitude projected onto the tangent plane.
            Vector3 down = LatLonToSphere(lat, lon);
            Vector3 north = Vector3.ProjectOnPlane(LatLonToSphere(lat + 0.01, lon) - down, down).normalized;
            Vector3 east = Vector3.Cross(north, down).normalized;
            // The matrix columns map x, y, z to east, north and the normal. Its determinant is
            // east·(north × down) = 1, so it is a proper rotation. The inverse sends the normal to
            // +z, facing the camera, and north to screen +y.
            Quaternion world = Quaternion.Inverse(FromMatrix(new Matrix4x4(
                new Vector4(east.x, east.y, east.z, 0),
                new Vector4(north.x, north.y, north.z, 0),
                new Vector4(down.x, down.y, down.z, 0),
                new Vector4(0, 0, 0, 1))));
            return Normalize(AxisAngle(Vector3.forward, -yaw) * world);
        }

        /// <summary>
        /// Builds a quaternion from the 3×3 rotation part. When the trace is not positive it
        /// branches on the largest diagonal element so the divisor s never gets small.
        /// </summary>
        private static Quaternion FromMatrix(Matrix4x4 m)
        {
            float m00 = m.m00, m01 = m.m01, m02 = m.m02;
            float m10 = m.m10, m11 = m.m11, m12 = m.m12;
            float m20 = m.m20, m21 = m.m21, m22 = m.m22;
            float tr = m00 + m11 + m22;
            if (tr > 0)
            {
                float s = 0.5f / Mathf.Sqrt(tr + 1f);
                return new Quaternion((m21 - m12) * s, (m02 - m20) * s, (m10 - m01) * s, 0.25f / s);
            }

            if (m00 > m11 && m00 > m22)
            {
                float s = 2f * Mathf.Sqrt(1f + m00 - m11 - m22);
                return new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }

            if (m11 > m22)
            {
                float s = 2f * Mathf.Sqrt(1f + m11 - m00 - m22);
                return new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }

            float s2 = 2f * Mathf.Sqrt(1f + m22 - m00 - m11);
            return new Quaternion((m02 + m20) / s2, (m12 + m21) / s2, 0.25f * s2, (m10 - m01) / s2);
        }

        // Perspective projection of a sphere point, returning NDC and whether it
        // is on the side of the Earth facing this camera.
        public static (float x, float y, bool visible) Project(double lat, double lon,
            float distance, float aspect, Quaternion orientation, double radius = 1)
        {
            Vector3 p = orientation * LatLonToSphere(lat, lon, radius);
            // The camera sits at (0, 0, distance), so depth is measured along −z.
            float depth = distance - p.z;
            float half = Mathf.Tan(Fov / 2f * Mathf.Deg2Rad);
            // A unit-sphere point is on the camera side of the horizon when its dot product with
            // the camera position exceeds 1. With distance 2 that means p.z > 0.5, within 60° of
            // the sub-camera point.
            return (p.x / (depth * half * aspect), p.y / (depth * half), distance * p.z > 1f);
        }

        // The unit-sphere point under an NDC location, if one exists — `null` off
        // the visible limb. The nearer of the two roots is the camera-facing
        // surface point.
        public static Vector3? SurfacePoint(Vector2 ndc, float distance, float aspect)
        {
            float half = Mathf.Tan(Fov / 2f * Mathf.Deg2Rad);
            // Ray from the camera through the NDC location, in the same view frame Project uses;
            // the result is not un-rotated by any orientation.
            Vector3 direction = new Vector3(ndc.x * half * aspect, ndc.y * half, -1f).normalized;
            float b = distance * direction.z;
            // Solving |(0, 0, d) + t·dir|² = 1 gives t² + 2bt + d² − 1 = 0, and c is its
            // discriminant. A negative c means the ray misses the sphere.
            float c = b * b - distance * distance + 1f;
            if (c < 0)
            {
                return null;
            }

            // The nearer root −b − sqrt(c) hits the camera-facing surface; normalizing absorbs
            // float error.
            return (direction * (-b - Mathf.Sqrt(c)) + new Vector3(0, 0, distance)).normalized;
        }

        // The grabbed point's lat/lon together with its screen position.
        public struct Anchor
        {
            public Vector2 ndc;
            public double lat;
            public double lon;
        }

        /// <summary>
        /// A camera target: the centre latitude and longitude, and the altitude in meters above the
        /// surface.
        /// </summary>
        public struct Frame
        {
            public double lat;
            public double lon;
            public double meters;
        }

        /// <summary>
        /// Un-rotates the view-frame surface point under `ndc` into globe latitude and longitude.
        /// Call it before changing the distance and pass the result to Anchored afterwards.
        /// </summary>
        public static Anchor? ZoomAnchor(Vector2 ndc, float distance, float aspect,
            Quaternion orientation)
        {
            Vector3? p = SurfacePoint(ndc, distance, aspect);
            if (p == null)
            {
                return null;
            }

            (double lat, double lon) = SphereToLatLon(Quaternion.Inverse(orientation) * (Vector3)p);
            return new Anchor { ndc = ndc, lat = lat, lon = lon };
        }

        /// <summary>
        /// Rotate the globe (never the camera) so the anchored location lands on
        /// its ray.
        /// </summary>
        public static Quaternion Anchored(Anchor anchor, float distance, float aspect,
            Quaternion orientation)
        {
            // If the ray no longer meets the sphere at the new distance, the orientation is left
            // unchanged.
            Vector3? target = SurfacePoint(anchor.ndc, distance, aspect);
            if (target == null)
            {
                return orientation;
            }

            Vector3 current = (orientation * LatLonToSphere(anchor.lat, anchor.lon)).normalized;
            return Normalize(FromUnitVectors(current, target.Value) * orientation);
        }

        /// <summary>
        /// On-screen heading of the direction toward north at a surface point.
        /// </summary>
        public static float Heading(double lat, double lon, Quaternion orientation)
        {
            // Unlike LatLonToSphere this uses latitude and longitude directly. The vector is the
            // derivative of LatLonToSphere with respect to latitude, the unit north tangent; at
            // (0, 0) it is (0, 1, 0).
            double phi = lat * Math.PI / 180;
            double theta = lon * Math.PI / 180;
            Vector3 world = orientation * new Vector3(
                (float)(-Math.Sin(phi) * Math.Cos(theta)),
                (float)Math.Cos(phi),
                (float)(Math.Sin(phi) * Math.Sin(theta)));
            // Angle of that tangent from screen +y toward +x after rotation.
            return Mathf.Atan2(world.x, world.y);
        }

        /// <summary>
        /// Point-in-polygon by even-odd ray casting, with a boundary case so a
        /// point exactly on an edge counts as inside.
        /// </summary>
        public static bool PolygonContains(Vector2 point, IReadOnlyList<Vector2> polygon)
        {
            bool inside = false;
            int n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Vector2 a = polygon[j];
                Vector2 b = polygon[i];
                // A near-zero cross product means the point is collinear with the edge, and the
                // bounding-box checks confine it to the segment.
                if (Mathf.Abs((point.x - a.x) * (b.y - a.y) - (point.y - a.y) * (b.x - a.x)) < 1e-12f
                    && point.x >= Mathf.Min(a.x, b.x) && point.x <= Mathf.Max(a.x, b.x)
                    && point.y >= Mathf.Min(a.y, b.y) && point.y <= Mathf.Max(a.y, b.y))
                {
                    return true;
                }

                // The edge straddles the horizontal line through the point, so a.y != b.y and the
                // division is defined. The crossing counts only if it lies to the right of the
                // point. An empty polygon never enters the loop and gives false.
                if ((a.y > point.y) != (b.y > point.y)
                    && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// The one playable project whose fully visible boundary contains the aim
        /// point, or null when none or several do. With `close`, the project must
        /// also be large enough on screen.
        /// </summary>
        /// <param name="project">Maps a boundary point to its projected position
        /// and visibility.</param>
        public static GlobeData.Project AimedProject(IEnumerable<GlobeData.Project> projects,
            System.Func<double, double, (float x, float y, bool visible)> project, Vector2 aim, bool close)
        {
            var areas = new List<(GlobeData.Project p, bool closed)>();
            foreach (GlobeData.Project p in projects)
            {
                if (!p.playable || p.boundary.Count == 0)
                {
                    continue;
                }

                // A boundary point behind the globe and the unit is not aimed at.
                List<(float x, float y, bool visible)> region = p.boundary.Select(point =>
                    project(point[0], point[1])).ToList();
                // Every boundary point must be on the visible side, otherwise the project is
                // skipped.
                if (region.Any(q => !q.visible))
                {
                    continue;
                }

                var outline = region.Select(q => new Vector2(q.x, q.y)).ToList();
                if (!PolygonContains(aim, outline))
                {
                    continue;
                }

                // Small in BOTH directions, not merely short.
                float width = outline.Max(v => v.x) - outline.Min(v => v.x);
                float height = outline.Max(v => v.y) - outline.Min(v => v.y);
                // Shoelace sum; half its absolute value is the outline's area in NDC units.
                float twice = 0f;
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 a = outline[i];
                    Vector2 b = outline[(i + 1) % outline.Count];
                    twice += a.x * b.y - b.x * a.y;
                }

                // NDC spans 2 per axis, so 0.1 is 5% of each screen dimension and 0.06 is 1.5% of
                // the screen area.
                areas.Add((p, Mathf.Min(width, height) >= 0.1f && Mathf.Abs(twice) / 2f >= 0.06f));
            }

            // Zero matches or overlapping matches both give null, as does a lone match that is too
            // small when `close` is set.
            if (areas.Count != 1 || (close && !areas[0].closed))
            {
                return null;
            }

            return areas[0].p;
        }

        /// <summary>
        /// One shared frame for several projects: centred on the sphere midpoint
        /// of their centres, at an altitude that fits their boundaries, then
        /// lowered while their centres are closer than the group gap on screen.
        /// </summary>
        public static Frame GroupFrame(IReadOnlyList<(double lat, double lon,
            List<double[]> boundary)> projects, float aspect, float width, float height)
        {
            // The sum of unit centres, normalized, gives their sphere midpoint.
            Vector3 normal = Vector3.zero;
            foreach (var p in projects)
            {
                normal += LatLonToSphere(p.lat, p.lon);
            }

            normal.Normalize();
            (double centreLat, double centreLon) = SphereToLatLon(normal);
            float maxAngle = 0f;
            foreach (var p in projects)
            {
                // A null or empty boundary falls back to the project's centre point.
                var boundary = p.boundary?.Count > 0 ? p.boundary : new List<double[]> { new double[] { p.lat, p.lon } };
                foreach (var point in boundary)
                {
                    // maxAngle is the largest angle between the midpoint and any boundary point.
                    maxAngle = Mathf.Max(maxAngle, AngleBetween(normal, LatLonToSphere(point[0], point[1])));
                }
            }

            // On portrait screens the horizontal half-angle is the narrower one, so tan(Fov/2) is
            // scaled down by the aspect.
            float halfHeight = Mathf.Atan(Mathf.Tan(Fov / 2f * Mathf.Deg2Rad) * Mathf.Min(1f, aspect));
            // Altitude in radii is 1.4·sin(maxAngle)/tan(halfHeight), with a tiny positive floor
            // and a MinimumMeters floor. Example: maxAngle 0.01 rad on a landscape screen gives
            // about 0.0365 radii, roughly 232,600 m.
            double meters = Math.Max(MinimumMeters,
                RadiusToMeters(1 + Math.Max(1e-8, Mathf.Sin(maxAngle) / Mathf.Tan(halfHeight) * 1.4)));
            Quaternion q = DestinationOrientation(centreLat, centreLon, 0);
            // The loop runs only for two or more projects and at most 80 times, each pass trying
            // an altitude 10% lower.
            for (int iteration = 0; iteration < 80 && projects.Count > 1; iteration++)
            {
                // Every pair of centres must keep the group gap in screen pixels.
                List<(float x, float y, bool visible)> points = projects
                    .Select(p => Project(p.lat, p.lon, (float)MetersToRadius(meters), aspect, q)).ToList();
                float gap = float.MaxValue;
                for (int i = 0; i < points.Count; i++)
                {
                    for (int j = i + 1; j < points.Count; j++)
                    {
                        // NDC differences times half the viewport size give pixels.
                        gap = Mathf.Min(gap, Mathf.Sqrt(Mathf.Pow((points[i].x - points[j].x) * width / 2f, 2f) + Mathf.Pow((points[i].y - points[j].y) * height / 2f, 2f)));
                    }
                }

                if (gap >= GroupGapPixels || meters <= MinimumMeters)
                {
                    break;
                }

                double next = Math.Max(MinimumMeters, meters * 0.9);
                // The lower altitude is rejected if any centre would leave the visible side or
                // fall outside ±0.9 NDC.
                if (projects.Select(p => Project(p.lat, p.lon, (float)MetersToRadius(next), aspect, q))
                    .Any(p => !p.visible || Mathf.Abs(p.x) > 0.9f || Mathf.Abs(p.y) > 0.9f))
                {
                    break;
                }

                meters = next;
            }

            return new Frame { lat = centreLat, lon = centreLon, meters = meters };
        }

        /// <summary>
        /// A single fixed rectangular region, so GroupFrame skips its spacing loop and returns the
        /// boundary-fit altitude.
        /// </summary>
        public static Frame HawaiiStateFrame(float aspect, float width, float height)
        {
            var projects = new[]
            {
                (20.6, -157.5, new List<double[]>
                {
                    new[] { 18.88, -160.3 }, new[] { 22.35, -160.3 },
                    new[] { 22.35, -154.75 }, new[] { 18.88, -154.75 }
                }),
            };
            return GroupFrame(projects, aspect, width, height);
        }

        public static Frame OverviewFrame(GlobeData.Project project,
            IEnumerable<GlobeData.Project> projects, float aspect, float width, float height)
        {
            Quaternion q = DestinationOrientation(project.center.lat, project.center.lon, 0);
            if (project.boundary.Count == 0)
            {
                // Without a boundary there is nothing to fit, so a fixed 12,000 m altitude is
                // used.
                return new Frame { lat = project.center.lat, lon = project.center.lon, meters = 12000 };
            }

            List<GlobeData.Project> others = projects.Where(p => p.id != project.id).ToList();
            // Fit the actual full boundary near the local minimum, then collision-check neighbors.
            bool fits(double meters)
            {
                // fits holds when the boundary's smaller pixel extent is at least 32 and every
                // visible neighbour centre is at least 72 px from this project's centre. Lower
                // altitudes enlarge both, so fits is true low and false high.
                float r = (float)MetersToRadius(meters);
                var points = project.boundary.Select(p => Project(p[0], p[1], r, aspect, q)).ToList();
                var xs = points.Select(p => p.x * width / 2f).ToList();
                var ys = points.Select(p => p.y * height / 2f).ToList();
                if (Mathf.Min(xs.Max() - xs.Min(), ys.Max() - ys.Min()) < 32f)
                {
                    return false;
                }

                var own = Project(project.center.lat, project.center.lon, r, aspect, q);
                return others.All(p =>
                {
                    var other = Project(p.center.lat, p.center.lon, r, aspect, q);
                    return !other.visible || Mathf.Sqrt(Mathf.Pow((other.x - own.x) * width / 2f, 2f)
                                                        + Mathf.Pow((other.y - own.y) * height / 2f, 2f)) >= 72f;
                });
            }

            // Bisection for the highest fitting altitude between MinimumMeters and 0.015 radii; 40
            // halvings shrink the interval to well under a millimetre.
            double low = MinimumMeters, high = RadiusToMeters(1.015);
            for (int i = 0; i < 40; i++)
            {
                double m = (low + high) / 2;
                if (fits(m))
                {
                    low = m;
                }
                else
                {
                    high = m;
                }
            }

            // Backs off to 90% of the found altitude. If nothing fits, low stays at MinimumMeters
            // and the floor keeps it there.
            return new Frame { lat = project.center.lat, lon = project.center.lon, meters = Math.Max(MinimumMeters, low * 0.9) };
        }

        /// <summary>
        /// Blend weight that rises from 0 to 1 as the distance from the point to
        /// the nearest edge of the box grows past the visible half-extent.
        /// </summary>
        public static float FullFrameImageColor(GlobeData.Bbox b, double lat, double lon, double altitude, float aspect)
        {
            // Half the visible ground height in meters, treating the ground as flat under the
            // camera.
            double last = altitude * Math.Tan(Fov / 2.0 * Math.PI / 180);
            double width = ((b.east - b.west) % 360 + 360) % 360;
            if (width == 0)
            {
                width = 360; // a full-width cell wraps east == west
            }

            // dx is the eastward offset from the west edge in [0, 360). Points outside the box
            // make width − dx or a latitude term negative, which yields a weight of 0.
            double dx = (((lon - b.west) % 360) + 360) % 360;
            double metersX = Math.Min(dx, width - dx) * MetersPerDegree * Math.Cos(lat * Math.PI / 180);
            double metersY = Math.Min(lat - b.south, b.north - lat) * MetersPerDegree;
            // The weight is 0 when the nearest edge sits at the visible half-extent and 1 at 1.5
            // times it. Example: altitude 10,000 m with aspect 1 gives 3,839 m, so full weight at
            // 5,758 m.
            float t = Mathf.Clamp01((float)((Math.Min(metersX / (last * aspect), metersY / last) - 1) / 0.5));
            return t * t * (3f - 2f * t);
        }

        public static Vector3 OceanGridScales(double altitude, float height)
        {
            // 400·altitude·tan(Fov/2)/height is the ground meters spanned by 200 pixels, converted
            // to degrees of arc and clamped to the table's range.
            float target = Mathf.Max(Spacings[Spacings.Length - 1], Mathf.Min(Spacings[0],
                (float)(400 * altitude * Math.Tan(Fov / 2.0 * Math.PI / 180) / height / EarthMeters * 180 / Math.PI)));
            int index = 0;
            // Stops at the last pair, so fine = Spacings[index + 1] ≤ target ≤ coarse.
            while (index < Spacings.Length - 2 && target < Spacings[index + 1])
            {
                index++;
            }

            float coarse = Spacings[index], fine = Spacings[index + 1];
            // Logarithmic position from coarse to fine, then smoothstepped. Example: target 20
            // picks 30 and 10, t = ln 1.5/ln 3 ≈ 0.37, and the blend is about 0.31.
            float t = Mathf.Log(coarse / target) / Mathf.Log(coarse / fine);
            return new Vector3(coarse, fine, t * t * (3f - 2f * t));
        }

        public static float AngleBetween(Vector3 a, Vector3 b)
        {
            // Atan2 of the cross and dot products stays accurate for tiny and near-opposite angles
            // and needs no unit vectors.
            return Mathf.Atan2(Vector3.Cross(a, b).magnitude, Vector3.Dot(a, b));
        }

        public static float Smoothstep(float edge0, float edge1, float x)
        {
            // Clamped Hermite curve, the same formula the methods above use inline.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3 - 2 * t);
        }
    }
}
