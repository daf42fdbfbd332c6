/*
 * Converts placement coordinates on a tree trunk (yaw in degrees, height and outward distance in
 * meters) to and from an unscaled stage space, and answers bark queries there. The queries include
 * radius, nearest surface point, ray hits, depth and clearance. Every query uses the fine BarkMesh
 * when Fine is true and otherwise falls back to the coarse BarkShell table. The matrix column
 * lengths give the meter scales. An optional foot warp stretches the lowest part of the trunk
 * downward: DrawnY maps stage height to drawn height, and StageYOf reverses it. The ring-following
 * methods work only with a mesh and walk in FollowStep increments; each step must find a ring
 * within FollowWithin of the previous point.
 */
using UnityEngine;

namespace Torlavex.Vegetation
{
    public readonly partial struct BarkSurface
    {
        /// <summary>
        /// The coarse table is always required; Ok and every fallback depend on it, and a mesh is
        /// only kept alongside a usable shell.
        /// </summary>
        public readonly BarkShell Shell;
        public readonly BarkMesh Mesh;
        /// <summary>
        /// Shared by every surface, but read only when a surface is constructed. Setting it affects
        /// surfaces built afterwards; existing ones keep their mesh.
        /// </summary>
        public static bool TableOnly;
        public readonly Matrix4x4 Matrix;
        private readonly Matrix4x4 inverse;
        /// <summary>
        /// Scales are floored at 0.0001 so conversions such as upMeters / PerMeter never divide by
        /// zero. With a uniform scale of 2, PerMeter is 2 and 3 m up becomes stage y 1.5.
        /// </summary>
        public readonly float PerMeter;
        public readonly float PerAcross;
        public readonly float FootReach;
        public readonly float FootCut;
        /// <summary>
        /// Search distance for Mesh.Closest in the depth and clearance queries; points farther from
        /// the mesh surface get the shell's answer instead.
        /// </summary>
        public const float MeshWithin = 0.12f;
        /// <summary>
        /// Nearest tries 24 bearing steps of PI/48 on each side, which reaches 90 degrees either
        /// way. It then tries 25 height steps of 0.02, which reaches 0.5 stage units either way.
        /// </summary>
        private const int NearestRound = 24;
        private const int NearestUp = 25;
        /// <summary>
        /// Ring following gives up when no ring lies within 0.2 stage units of the previous point,
        /// and it moves at most 0.04 in height per step.
        /// </summary>
        private const float FollowWithin = 0.2f;
        private const float FollowStep = 0.04f;

        public BarkSurface(BarkShell shell, Matrix4x4 matrix) : this(shell, null, matrix, 0f, 0f) { }
        public BarkSurface(BarkShell shell, BarkMesh mesh, Matrix4x4 matrix) : this(shell, mesh, matrix, 0f, 0f) { }
        public BarkSurface(BarkShell shell, Matrix4x4 matrix, float footReach, float footCut) : this(shell, null, matrix, footReach, footCut) { }
        /// <summary>
        /// Every other constructor and factory ends here, so the mesh filter and the foot-warp
        /// rules below always apply.
        /// </summary>
        public BarkSurface(BarkShell shell, BarkMesh mesh, Matrix4x4 matrix, float footReach, float footCut)
        {
            Shell = shell;
            // Keeping the mesh only together with a usable shell makes Fine imply Ok, so mesh
            // paths never need to check the shell.
            Mesh = !TableOnly && mesh != null && mesh.Usable && shell != null && shell.Usable ? mesh : null;
            Matrix = matrix;
            inverse = matrix.inverse;
            PerMeter = Mathf.Max(0.0001f, ((Vector3)matrix.GetColumn(1)).magnitude);
            PerAcross = Mathf.Max(0.0001f, ((Vector3)matrix.GetColumn(0)).magnitude);
            // The warp is enabled only when both reach and cut exceed 0.0001. Otherwise both are
            // stored as zero, which makes DrawnY and StageYOf identity maps.
            FootReach = footReach > 0.0001f && footCut > 0.0001f ? footReach : 0f;
            FootCut = FootReach > 0f ? footCut : 0f;
        }

        public static BarkSurface OnStump(BarkShell shell, Matrix4x4 matrix, float footReach, float stageHeight)
        {
            return new BarkSurface(shell, null, matrix, footReach, FootCutOf(stageHeight));
        }

        public static BarkSurface OnStump(BarkShell shell, BarkMesh mesh, Matrix4x4 matrix, float footReach, float stageHeight)
        {
            return new BarkSurface(shell, mesh, matrix, footReach, FootCutOf(stageHeight));
        }

        /// <summary>
        /// Same shell and mesh under a new matrix, but the foot warp is dropped. The mesh is still
        /// discarded if TableOnly is set now.
        /// </summary>
        public BarkSurface On(Matrix4x4 matrix)
        {
            return new BarkSurface(Shell, Mesh, matrix, 0f, 0f);
        }

        /// <summary>
        /// The cut is 35% of the stage height, capped at 0.7. A height of 1 gives 0.35; a height of
        /// 3 gives 0.7.
        /// </summary>
        public static float FootCutOf(float stageHeight)
        {
            return Mathf.Min(0.7f, 0.35f * stageHeight);
        }

        /// <summary>
        /// Below FootCut, y is pulled down by FootReach, fading linearly from full at y &lt;= 0 to
        /// nothing at FootCut. With reach 0.2 and cut 0.4: y 0 gives -0.2, y 0.2 gives 0.1, and y
        /// 0.4 is unchanged. Negative y is shifted by the full reach.
        /// </summary>
        public float DrawnY(float y)
        {
            if (FootReach > 0f && y < FootCut)
                return y - FootReach * (1f - Mathf.Max(y, 0f) / FootCut);
            return y;
        }

        /// <summary>
        /// Solves d = y(1 + R/C) - R for y, the inverse of DrawnY. With R 0.2 and C 0.4, d 0.1
        /// gives 0.3 / 1.5 = 0.2. Drawn values below -R came from negative stage heights, which
        /// were shifted by the whole reach.
        /// </summary>
        public float StageYOf(float drawnY)
        {
            if (FootReach > 0f && drawnY < FootCut)
            {
                if (drawnY < -FootReach) return drawnY + FootReach;
                return (drawnY + FootReach) / (1f + FootReach / FootCut);
            }
            return drawnY;
        }

        public Vector3 Drawn(Vector3 stage)
        {
            return new Vector3(stage.x, DrawnY(stage.y), stage.z);
        }

        public bool Ok => Shell != null && Shell.Usable;

        public float TopMeters => Ok ? DrawnY(Top) * PerMeter : 0f;

        /// <summary>
        /// The mesh's branch field or the shell's BranchHeight, warped and scaled into meters.
        /// </summary>
        public float BranchMeters => Ok ? DrawnY(Fine ? Mesh.branch : Shell.BranchHeight) * PerMeter : 0f;

        public bool Fine => Mesh != null;

        public float Top
        {
            get
            {
                if (Fine) return Mesh.Top;
                return Ok ? Shell.Top : 0f;
            }
        }

        public Vector2 MiddleAt(float y)
        {
            return Fine ? Mesh.AxisAt(y) : Shell.MiddleAt(y);
        }

        /// <summary>
        /// Scans upward from fromMeters to toMeters, both converted to stage heights and clamped to
        /// 0..Top. It steps 0.02 on the mesh or the shell's row step (at least 0.001). It returns
        /// the first drawn height, in meters, where GirthAt scaled by PerAcross falls below
        /// radiusMeters, or null if none does. The 0.0001 slack lets the last sample land on the
        /// end height.
        /// </summary>
        public float? ThinFrom(float radiusMeters, float fromMeters, float toMeters)
        {
            if (!Ok) return null;
            float step = Fine ? 0.02f : Mathf.Max(0.001f, Shell.rowStep);
            float to = Mathf.Min(Top, StageYOf(toMeters / PerMeter));
            for (float y = Mathf.Max(0f, StageYOf(fromMeters / PerMeter)); y <= to + 0.0001f; y += step)
            {
                if ((Fine ? Mesh.GirthAt(y) : Shell.GirthAt(y)) * PerAcross < radiusMeters)
                    return DrawnY(y) * PerMeter;
            }
            return null;
        }

        public bool Has(float bearing, float y)
        {
            if (!Fine) return Ok && Shell.Radius(bearing, y, out _);
            return Mesh.Outer(bearing, y, out _, out _);
        }

        /// <summary>
        /// On the mesh, radius is the horizontal distance from the outer surface point to the trunk
        /// axis at that height.
        /// </summary>
        public bool Reach(float bearing, float y, out float radius)
        {
            radius = 0f;
            if (!Fine) return Ok && Shell.Radius(bearing, y, out radius);
            if (!Mesh.Outer(bearing, y, out Vector3 at, out _)) return false;
            radius = (new Vector2(at.x, at.z) - Mesh.AxisAt(y)).magnitude;
            return true;
        }

        /// <summary>
        /// Moves bearing and y to a nearby height and bearing where the surface exists; returns
        /// false if none is found. On the mesh, y is clamped first, and stays clamped even on
        /// failure. Bearings are tried before heights, in alternating directions with the negative
        /// side first, so the closest bearing wins. A height change always keeps the original
        /// bearing.
        /// </summary>
        public bool Nearest(ref float bearing, ref float y)
        {
            if (!Ok) return false;
            if (!Fine) return Shell.Nearest(ref bearing, ref y);
            y = Mathf.Clamp(y, 0f, Mesh.Top);
            if (Mesh.Outer(bearing, y, out _, out _)) return true;
            for (int round = 1; round <= NearestRound; round++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float tried = bearing + side * round * Mathf.PI / 48f;
                    if (Mesh.Outer(tried, y, out _, out _))
                    {
                        bearing = tried;
                        return true;
                    }
                }
            }
            for (int up = 1; up <= NearestUp; up++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float tried = y + side * up * 0.02f;
                    if (tried >= 0f && tried <= Mesh.Top && Mesh.Outer(bearing, tried, out _, out _))
                    {
                        y = tried;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The returned point can lie away from the requested yaw and height, because Nearest may
        /// shift both before the point is read.
        /// </summary>
        public bool Spot(float yawDegrees, float upMeters, out Vector3 point, out Vector3 normal)
        {
            point = normal = default;
            if (!Ok) return false;
            float bearing = BearingOf(yawDegrees);
            float y = StageYOf(upMeters / PerMeter);
            return Nearest(ref bearing, ref y) && SpotAt(bearing, y, out point, out normal);
        }

        /// <summary>The world point and normal of RingSpot's spot for a placement with a shelf of
        /// outMeters; point and normal are left as they were when there is none.</summary>
        public bool Spot(float yawDegrees, float upMeters, float outMeters, ref Vector3 point, ref Vector3 normal)
        {
            if (!RingSpot(yawDegrees, upMeters, outMeters, out Vector3 stage, out Vector3 stageNormal)) return false;
            ToWorld(stage, stageNormal, out point, out normal);
            return true;
        }

        /// <summary>
        /// Casts the segment origin to far. Off is the hit's horizontal distance from the axis; it
        /// stays 0 on the shell path.
        /// </summary>
        private bool Meet(Vector3 origin, Vector3 far, out float bearing, out float y, out float off)
        {
            Vector3 span = far - origin;
            off = 0f;
            if (!Fine) return Shell.Hit(origin, span.normalized, span.magnitude, out bearing, out y);
            bearing = y = 0f;
            Vector3 direction = span.normalized;
            // On a mesh miss, bearing and y still receive the axis sample (every 0.02 up to Top)
            // closest to the segment. The method still returns false.
            if (!Mesh.Ray(origin, direction, span.magnitude, out float distance, out _, int.MaxValue))
            {
                float closest = float.PositiveInfinity;
                for (float level = 0f; level <= Mesh.Top; level += 0.02f)
                {
                    Vector2 axis = Mesh.AxisAt(level);
                    Vector3 centre = new Vector3(axis.x, level, axis.y);
                    // Projection of the axis centre onto the segment, clamped to its length, so
                    // only points between origin and far are compared.
                    Vector3 onRay = origin + direction * Mathf.Clamp(Vector3.Dot(centre - origin, direction), 0f, span.magnitude);
                    float gap = (onRay - centre).sqrMagnitude;
                    if (gap < closest)
                    {
                        closest = gap;
                        y = level;
                        bearing = Mathf.Atan2(onRay.z - axis.y, onRay.x - axis.x);
                    }
                }
                return false;
            }
            Vector3 hit = origin + direction * distance;
            // The hit height is clamped to the wood range, so the bearing and off are measured on
            // a valid ring height.
            y = Mathf.Clamp(hit.y, 0f, Mesh.WoodTop);
            bearing = Mesh.BearingOf(new Vector3(hit.x, y, hit.z));
            off = (new Vector2(hit.x, hit.z) - Mesh.AxisAt(y)).magnitude;
            return true;
        }

        public bool Hit(Ray ray, float length, out float yawDegrees, out float upMeters)
        {
            return Hit(ray, length, out yawDegrees, out upMeters, out _);
        }

        public float RingTop => Fine ? Mesh.WoodTop : Top;

        public float RingTopMeters => Ok ? DrawnY(RingTop) * PerMeter : 0f;

        /// <summary>
        /// Builds the point outMeters from the trunk axis along the yaw's bearing. This is the
        /// reverse of PlaceOf, which wraps yaw into 0..360, so -30 comes back as 330.
        /// </summary>
        public Vector3 StagePointOf(float yawDegrees, float upMeters, float outMeters)
        {
            float bearing = BearingOf(yawDegrees);
            float y = StageYOf(upMeters / PerMeter);
            Vector2 middle = MiddleAt(y);
            float across = outMeters / PerAcross;
            return new Vector3(middle.x + Mathf.Cos(bearing) * across, y, middle.y + Mathf.Sin(bearing) * across);
        }

        public void PlaceOf(Vector3 stage, out float yawDegrees, out float upMeters, out float outMeters)
        {
            Vector2 middle = MiddleAt(stage.y);
            Vector2 offset = new Vector2(stage.x - middle.x, stage.z - middle.y);
            yawDegrees = Mathf.Repeat(YawOf(Mathf.Atan2(offset.y, offset.x)), 360f);
            upMeters = DrawnY(stage.y) * PerMeter;
            outMeters = offset.magnitude * PerAcross;
        }

        /// <summary>
        /// With a mesh and a positive outMeters, the requested point is snapped to the nearest
        /// point on the nearest ring at its height, searched without a distance limit. That keeps
        /// the height and corrects the distance. Otherwise outMeters is ignored and bearing and
        /// height are snapped through Nearest.
        /// </summary>
        public bool RingSpot(float yawDegrees, float upMeters, float outMeters, out Vector3 stage, out Vector3 normal)
        {
            stage = normal = default;
            if (!Ok) return false;
            if (outMeters > 0f && Fine)
            {
                Vector3 wanted = StagePointOf(yawDegrees, upMeters, outMeters);
                float y = Mathf.Clamp(wanted.y, 0f, Mesh.WoodTop);
                Vector2 across = new Vector2(wanted.x, wanted.z);
                BarkRing ring = Mesh.RingNear(y, across, float.PositiveInfinity);
                if (ring != null)
                {
                    Vector2 on = ring.Nearest(across, out normal, out _);
                    stage = new Vector3(on.x, y, on.y);
                    return true;
                }
            }
            float bearing = BearingOf(yawDegrees);
            float level = StageYOf(upMeters / PerMeter);
            return Nearest(ref bearing, ref level) && StageSpot(bearing, level, out stage, out normal);
        }

        public BarkRing RingOf(Vector3 stage, float within = float.PositiveInfinity)
        {
            if (!Fine) return null;
            return Mesh.RingNear(Mathf.Clamp(stage.y, 0f, Mesh.WoodTop), new Vector2(stage.x, stage.z), within);
        }

        /// <summary>
        /// Walks from seat by rise, clamped to 0..WoodTop, snapping to the nearest ring at each
        /// step. With rise 0.1 the walk takes ceil(2.5) = 3 steps of about 0.033. The -0.0001 stops
        /// an exact multiple such as 0.08 from gaining a third step. At least one step runs, so
        /// even a zero rise snaps the seat onto a ring. On failure, stage holds the last point
        /// reached.
        /// </summary>
        public bool Climb(Vector3 seat, float rise, out Vector3 stage, out Vector3 normal)
        {
            stage = seat;
            normal = default;
            if (!Fine) return false;
            float target = Mathf.Clamp(seat.y + rise, 0f, Mesh.WoodTop);
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(target - seat.y) / FollowStep - 0.0001f));
            Vector2 across = new Vector2(seat.x, seat.z);
            for (int step = 1; step <= steps; step++)
            {
                float y = Mathf.Lerp(seat.y, target, (float)step / steps);
                BarkRing ring = Mesh.RingNear(y, across, FollowWithin);
                if (ring == null) return false;
                across = ring.Nearest(across, out normal, out _);
                stage = new Vector3(across.x, y, across.y);
            }
            return true;
        }

        /// <summary>
        /// Climbs first only for rises above 1e-6, then turns by radians around the ring at the
        /// reached height. Fails if the ring has no outer point at the new bearing.
        /// </summary>
        public bool Round(Vector3 seat, float radians, float rise, out Vector3 stage, out Vector3 normal)
        {
            stage = normal = default;
            if (!Fine) return false;
            Vector3 from = seat;
            if (Mathf.Abs(rise) > 1e-06f && !Climb(seat, rise, out from, out _)) return false;
            BarkRing ring = RingOf(from, FollowWithin);
            if (ring == null) return false;
            if (!ring.Outer(ring.BearingOf(new Vector2(from.x, from.z)) + radians, out Vector2 on, out normal)) return false;
            stage = new Vector3(on.x, from.y, on.y);
            return true;
        }

        public bool BlendOf(Vector3 stage, out BarkRingBlend blend, float within = float.PositiveInfinity)
        {
            blend = default;
            return Fine && Mesh.Blend(Mathf.Clamp(stage.y, 0f, Mesh.WoodTop), new Vector2(stage.x, stage.z), within, out blend);
        }

        /// <summary>
        /// Like Round, but follows blends of neighbouring rings. The ref blend is the starting ring
        /// when there is no rise, and on success it is replaced with the blend used; on failure it
        /// is left unchanged. A rise recomputes the blend at every step. A blend with neither Low
        /// nor High, as with default, is looked up at the seat.
        /// </summary>
        public bool RootRound(Vector3 seat, float radians, float rise, out Vector3 stage, out Vector3 normal, ref BarkRingBlend ring)
        {
            stage = normal = default;
            if (!Fine) return false;
            Vector2 across = new Vector2(seat.x, seat.z);
            float y = seat.y;
            BarkRingBlend blend = ring;
            if (Mathf.Abs(rise) > 1e-06f)
            {
                float target = Mathf.Clamp(seat.y + rise, 0f, Mesh.WoodTop);
                int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(target - seat.y) / FollowStep - 0.0001f));
                for (int step = 1; step <= steps; step++)
                {
                    y = Mathf.Lerp(seat.y, target, (float)step / steps);
                    if (!Mesh.Blend(y, across, FollowWithin, out blend)) return false;
                    across = blend.Nearest(across, out _);
                }
            }
            if (blend.Low == null && blend.High == null && !Mesh.Blend(y, across, FollowWithin, out blend)) return false;
            if (!blend.Outer(across, radians, out Vector2 on, out normal)) return false;
            stage = new Vector3(on.x, y, on.y);
            ring = blend;
            return true;
        }

        /// <summary>
        /// DeltaAngle gives the shortest signed difference, so bearings of 10 and 350 degrees yield
        /// -20 degrees, returned in radians.
        /// </summary>
        public float StageTurn(float yawDegrees, float degrees)
        {
            return Mathf.DeltaAngle(BearingOf(yawDegrees) * Mathf.Rad2Deg, BearingOf(yawDegrees + degrees) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// On any failure the outputs keep the input yaw and distance. If turning along the ring's
        /// outer points fails, ring.Toward is tried from the seat before giving up.
        /// </summary>
        public bool Turn(float yawDegrees, float upMeters, float outMeters, float degrees, out float newYaw, out float newOut)
        {
            newYaw = yawDegrees;
            newOut = outMeters;
            if (!Fine || !RingSpot(yawDegrees, upMeters, outMeters, out Vector3 seat, out Vector3 normal)) return false;
            if (!Round(seat, StageTurn(yawDegrees, degrees), 0f, out Vector3 moved, out normal))
            {
                BarkRing ring = RingOf(seat, FollowWithin);
                if (ring == null || !ring.Toward(ring.BearingOf(new Vector2(seat.x, seat.z)) + StageTurn(yawDegrees, degrees), out Vector2 toward, out normal))
                    return false;
                moved = new Vector3(toward.x, seat.y, toward.y);
            }
            PlaceOf(moved, out newYaw, out _, out newOut);
            return true;
        }

        public bool Along(float yawDegrees, float upMeters, float outMeters, float newUpMeters, out float newYaw, out float newOut)
        {
            newYaw = yawDegrees;
            newOut = outMeters;
            if (!Fine || !RingSpot(yawDegrees, upMeters, outMeters, out Vector3 seat, out _)) return false;
            if (!Climb(seat, StageYOf(newUpMeters / PerMeter) - seat.y, out Vector3 moved, out _)) return false;
            PlaceOf(moved, out newYaw, out _, out newOut);
            return true;
        }

        /// <summary>
        /// If the seat's ring is wide enough for padRadius, walks up while rings stay wide enough
        /// and returns the highest fitting level, capped by capMeters. Otherwise it walks down and
        /// returns the first fitting level. Null if the ring trail breaks before anything fits.
        /// With pad 0.3 and a ring of radius 0.5 at the seat, the answer is at least the seat
        /// height.
        /// </summary>
        public float? LimbTop(float yawDegrees, float upMeters, float outMeters, float padRadius, float capMeters)
        {
            if (!Fine || !RingSpot(yawDegrees, upMeters, outMeters, out Vector3 seat, out _)) return null;
            float cap = Mathf.Min(Mesh.WoodTop, StageYOf(capMeters / PerMeter));
            Vector2 across = new Vector2(seat.x, seat.z);
            BarkRing ring = Mesh.RingNear(seat.y, across, FollowWithin);
            if (ring == null) return null;
            bool upward = ring.Radius * PerAcross >= padRadius;
            float? top = upward ? Mathf.Min(seat.y, cap) : (float?)null;
            float level = seat.y;
            // Upward walks stop at the cap; downward walks stop at the ground.
            while (upward ? level < cap - 0.0001f : level > 0f)
            {
                float next = upward ? Mathf.Min(cap, level + FollowStep) : Mathf.Max(0f, level - FollowStep);
                BarkRing step = Mesh.RingNear(next, across, FollowWithin);
                if (step == null) break;
                across = step.Nearest(across, out _, out _);
                level = next;
                bool fits = step.Radius * PerAcross >= padRadius;
                if (upward && !fits) break;
                if (fits) top = upward ? level : Mathf.Min(level, cap);
                if (!upward && fits) break;
            }
            if (!top.HasValue) return null;
            return DrawnY(top.Value) * PerMeter;
        }

        public bool StageSpot(float bearing, float y, out Vector3 at, out Vector3 normal)
        {
            at = normal = default;
            if (!Ok) return false;
            if (!Fine) return Shell.Spot(bearing, y, out at, out normal);
            return Mesh.Outer(bearing, y, out at, out normal);
        }

        /// <summary>
        /// The mesh signed distance is negative inside, so depth is its negation floored at 0. The
        /// shell answers when the point is beyond MeshWithin. The result is in stage units.
        /// </summary>
        public float StageDepth(Vector3 stage)
        {
            if (!Ok) return 0f;
            if (Fine && Mesh.Closest(stage, MeshWithin, out _, out _, out float signed))
                return Mathf.Max(0f, -signed);
            return Shell.Depth(stage);
        }

        /// <summary>
        /// Same as StageDepth, but the point is converted from outside space first and the result
        /// is scaled to meters.
        /// </summary>
        public float Inside(Vector3 point)
        {
            if (!Ok) return 0f;
            Vector3 stage = ToStage(point);
            if (Fine && Mesh.Closest(stage, MeshWithin, out _, out _, out float signed))
                return Mathf.Max(0f, -signed) * PerAcross;
            return Shell.Depth(stage) * PerAcross;
        }

        /// <summary>
        /// Inside the bark, a point within 0..WoodTop counts only where Mesh.InsideCut holds.
        /// Heights outside that band keep the plain depth.
        /// </summary>
        public float InsideWood(Vector3 point)
        {
            float depth = Inside(point);
            if (depth <= 0f || !Fine) return depth;
            Vector3 stage = ToStage(point);
            if (stage.y < 0f || stage.y > Mesh.WoodTop) return depth;
            if (!Mesh.InsideCut(stage)) return 0f;
            return depth;
        }

        /// <summary>
        /// On the mesh, meters is the signed distance: positive outside, negative inside. The
        /// shell's value is used only when the mesh has no answer within MeshWithin.
        /// </summary>
        public bool Clearance(Vector3 point, out float meters)
        {
            meters = 0f;
            if (!Ok) return false;
            Vector3 stage = ToStage(point);
            if (Fine && Mesh.Closest(stage, MeshWithin, out _, out _, out float signed))
            {
                meters = signed * PerAcross;
                return true;
            }
            if (!Shell.Clearance(stage, out float clear)) return false;
            meters = clear * PerAcross;
            return true;
        }
    }
}
