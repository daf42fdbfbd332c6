/*
 * Places a camera whose view blends, by distance, from an orbit around a target into an eye-level
 * view a little above the ground. Weight turns distance into a 0..1 ground share, and most other
 * methods interpolate between an orbit value and a ground value with it, often geometrically. Pose
 * combines the pivot blend, Orbit and Look, then lifts the eye clear of the terrain; Fit and
 * FitCentered call Pose over and over to find a distance that frames a point set. The wall methods
 * work in plan on 2D points with height passed separately: PushOut, Walk and LedgeTop test
 * positions against Obstacle rings, and Roof gives a ceiling height under a sloped roof. Ground
 * height always comes in as a caller-supplied function, and the only state is constants plus
 * immutable Roof and Obstacle instances.
 */
using System;
using System.Collections.Generic;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.CameraControl
{
    public static class EyeLevel
    {
        /// <summary>
        /// Distance at or beyond which Weight is 0 and the pure orbit regime applies; also the
        /// upper end of DistanceAt's search.
        /// </summary>
        public const float BandStart = 26f;

        /// <summary>
        /// Distance at or below which Weight is 1, so Radius is 0 and the eye sits on the pivot;
        /// Fit never tries anything closer.
        /// </summary>
        public const float MinDistance = 3f;

        /// <summary>
        /// Added to the ground by EyeY; FloorHeight and FlatHeight blend toward it as weight
        /// reaches 1.
        /// </summary>
        public const float EyeHeight = 1.5f;

        /// <summary>
        /// Pose keeps the eye at least this far above the highest of the five HighestGround
        /// samples.
        /// </summary>
        public const float MinClearance = 1.4f;

        public const float GroundSmoothingRadius = 1f;

        public const float ClearanceRadius = 0.35f;

        /// <summary>
        /// Pitch that zooming in eases toward, reached exactly when Weight hits 1; also the scale
        /// at which the free zoom-out blend in PitchAfterZoomAt reaches full strength.
        /// </summary>
        public const float LevelPitch = 0.04f;

        /// <summary>
        /// Lowest pitch allowed at full ground weight; a negative pitch puts the eye below the
        /// pivot, so the view looks upward.
        /// </summary>
        public const float LookUpPitch = -0.61f;

        public const float RunSpeed = 4f;

        public const float SprintSpeed = 12f;

        public const float OrbitShiftFactor = 2f;

        public const float TurnRate = 1.4f;

        public const float EyeOrbitLever = 4f;

        /// <summary>
        /// KeyboardSpeed's lower clamp on the orbit speed, which is otherwise 0.55 times the
        /// distance, up to 700.
        /// </summary>
        public const float OrbitMinSpeed = 80f;

        public const float WalkPerPixel = 0.01f;

        public const float OrbitNear = 2f;

        public const float EyeNear = 0.07f;

        public const float ObstacleMargin = 0.35f;

        public const float RoofMargin = 0.15f;

        public const float RoofWeight = 0.9f;

        public const float RoofSlack = 0.02f;

        public const float TargetHeight = 4f;

        /// <summary>
        /// LookUpShare is 1 when FloorHeight is at or below LookUpFullHeight and 0 at or above
        /// LookUpClosedHeight.
        /// </summary>
        public const float LookUpFullHeight = 4f;

        public const float LookUpClosedHeight = 5f;

        public const float ScrollKnee = 0.04f;

        public const float LaunchHeight = 10f;

        public const float FlightClearance = 5f;

        public const float FlightRiseSeconds = 0.15f;

        public const float FlightHoldSeconds = 0.3f;

        /// <summary>
        /// Fraction of the span at each end of Ease that accelerates or decelerates; the middle
        /// part is linear.
        /// </summary>
        public const float EaseRamp = 0.3f;

        /// <summary>
        /// Walk advances at most this far per PushOut call.
        /// </summary>
        public const float WalkStep = 0.1f;

        /// <summary>
        /// How far inside an edge PushOut samples TopAt when the edge point itself has no surface.
        /// </summary>
        public const float EdgeReach = 0.5f;

        /// <summary>
        /// Highest rise the feet may step onto, used by PushOut and LedgeTop.
        /// </summary>
        public const float StepUp = 0.3f;

        /// <summary>
        /// Reduced wall margin for furniture and for standable obstacles while climbing; also
        /// LedgeTop's default reach.
        /// </summary>
        public const float FeetMargin = 0.2f;
        /// <summary>
        /// Distance at which the ground weight equals RoofWeight; DistanceAt reads only constants,
        /// so it is ready during static initialisation.
        /// </summary>
        public static readonly float RoofDistance = DistanceAt(RoofWeight);

        public static readonly float[] FlightLookAhead = { 0.15f, 0.3f, 0.45f };

        /// <summary>
        /// Inverts Weight by bisection on a logarithmic scale: each step takes the geometric mean
        /// of the bracket, and because Weight falls as distance grows, a weight still above the
        /// target means the answer lies farther out. 48 halvings shrink the 3..26 bracket far below
        /// float precision. A target of 1 or more converges to 3, and one of 0 or less converges to
        /// 26.
        /// </summary>
        public static float DistanceAt(float weight)
        {
            float near = MinDistance, far = BandStart;
            for (int i = 0; i < 48; i++)
            {
                float mid = Mathf.Sqrt(near * far);
                if (Weight(mid) > weight) near = mid; else far = mid;
            }
            return Mathf.Sqrt(near * far);
        }

        // ------------------------------------------------------------------ weight

        /// <summary>How much of the ground regime applies at a distance, 0..1.</summary>
        public static float Weight(float distance)
        {
            // The negated comparison also sends NaN to 0.
            if (!(distance < BandStart)) return 0f;
            // t places the distance between BandStart and MinDistance on a log scale, 0 at 26 and
            // 1 at 3; the 0.001 floor keeps the log finite at zero. Example: distance √78 ≈ 8.83
            // gives t 0.5 and weight 0.5.
            float t = (Mathf.Log(BandStart) - Mathf.Log(Mathf.Max(distance, 0.001f))) /
                      (Mathf.Log(BandStart) - Mathf.Log(MinDistance));
            t = Mathf.Clamp01(t);
            // Smoothstep gives zero slope at both ends of the band; t 0.25 gives 0.156.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The orbit radius shrinks to zero as weight reaches 1; distance 8.83 at weight 0.5 orbits
        /// at 4.42.
        /// </summary>
        public static float Radius(float distance, float weight) => distance * (1f - weight);

        // ------------------------------------------------------------ the camera

        public static Vector3 Orbit(float x, float z, float pivotY, float distance, float pitch, float yaw, bool free)
        {
            // Places the eye on a sphere of the blended radius around the pivot, with the clamped
            // pitch as elevation and yaw measured from the z axis, then converts with
            // SiteFrame.ToUnity.
            float radius = Radius(distance, Weight(distance));
            float orbitPitch = OrbitPitch(pitch, distance, free);
            Vector3 direction = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(orbitPitch), Mathf.Sin(orbitPitch), Mathf.Cos(yaw) * Mathf.Cos(orbitPitch));
            return SiteFrame.ToUnity(x + direction.x * radius, pivotY + direction.y * radius, z + direction.z * radius);
        }

        public static Quaternion Look(float pitch, float yaw)
        {
            Vector3 direction = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
            // Looks along the negated orbit direction, so an eye placed by Orbit with the same
            // pitch and yaw faces its pivot.
            return Quaternion.LookRotation(-SiteFrame.ToUnity(direction.x, direction.y, direction.z), Vector3.up);
        }

        public static Vector3 EyeToward(Vector3 point, float metres, float pitch, float yaw)
        {
            // Moves metres along the pitch/yaw direction: the horizontal share cos(pitch) is split
            // between x and z by yaw, and the vertical share is added straight onto the Unity y.
            var (x, z) = SiteFrame.FromUnity(point);
            float across = Mathf.Cos(pitch) * metres;
            return SiteFrame.ToUnity(x + Mathf.Sin(yaw) * across, point.y + Mathf.Sin(pitch) * metres, z + Mathf.Cos(yaw) * across);
        }

        public static float EyeY(Func<float, float, float> groundY, float x, float z)
        {
            // Taking the larger of smoothed and exact ground keeps the averaging from sinking the
            // eye into a crest, while a narrow hollow still raises it to the average.
            return Mathf.Max(SmoothGround(groundY, x, z), groundY(x, z)) + EyeHeight;
        }

        public static (Vector3, Quaternion) Pose(Vector3 target, float distance, float pitch, float yaw, Func<float, float, float> groundY)
        {
            float weight = Weight(distance);
            var (targetX, targetZ) = SiteFrame.FromUnity(target);
            // The pivot slides from the target height toward eye height above the ground under the
            // target as weight rises, so at weight 1, where Radius is 0, the eye stands at EyeY.
            float pivotY = weight > 0f ? Mathf.Lerp(target.y, EyeY(groundY, targetX, targetZ), weight) : target.y;
            // Orbit is called non-free, so pitch goes through the look-up floor rules of
            // OrbitPitch.
            Vector3 position = Orbit(targetX, targetZ, pivotY, distance, pitch, yaw, false);
            var (eyeX, eyeZ) = SiteFrame.FromUnity(position);
            // Only the height is corrected; the rotation is still built from the raw pitch and
            // yaw, so a lifted eye keeps its direction instead of re-aiming at the pivot.
            position.y = Mathf.Max(position.y, HighestGround(groundY, eyeX, eyeZ) + MinClearance);
            return (position, Look(pitch, yaw));
        }

        /// <summary>
        /// Searches upward from from (at least MinDistance) for the first distance at which every
        /// point is in front of the camera, inside free and outside every covered rect, and returns
        /// most when none qualifies below it. Each try is a full Pose, and going from 3 to 700
        /// takes about 548 tries.
        /// </summary>
        public static float Fit(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, float fieldOfView, float aspect,
            Func<float, float, float> groundY, float from, float most, IReadOnlyList<Rect> covered = null)
        {
            // Half-extents of the view at unit depth; the horizontal one is the vertical one times
            // aspect.
            float tanV = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * aspect;

            bool Fits(float distance)
            {
                var (eye, look) = Pose(target, distance, pitch, yaw, groundY);
                Quaternion toView = Quaternion.Inverse(look);
                foreach (Vector3 point in points)
                {
                    // View-space point, with z as depth along the view direction.
                    Vector3 local = toView * (point - eye);
                    // A point less than 0.1 in front, behind the camera, or NaN rejects the
                    // distance.
                    if (!(local.z > 0.1f)) return false;
                    // Perspective projection into 0..1 viewport units, the same units as free and
                    // covered, with the view centre at (0.5, 0.5).
                    float screenX = 0.5f + 0.5f * local.x / (local.z * tanH);
                    float screenY = 0.5f + 0.5f * local.y / (local.z * tanV);
                    if (screenX < free.xMin || screenX > free.xMax || screenY < free.yMin || screenY > free.yMax) return false;
                    if (covered != null)
                    {
                        foreach (Rect rect in covered)
                        {
                            if (rect.Contains(new Vector2(screenX, screenY))) return false;
                        }
                    }
                }
                return true;
            }

            from = Mathf.Max(from, MinDistance);
            // Multiplying by 1.01 keeps the relative step the same at every range; when from is
            // already at or above most, nothing is tested and most is returned.
            for (float distance = from; distance < most; distance *= 1.01f)
            {
                if (Fits(distance)) return distance;
            }
            return most;
        }

        /// <summary>
        /// Starts from Fit at the target, then up to six times measures where the points' screen
        /// box sits relative to the centre of free, slides the aim horizontally to cancel that
        /// offset, and fits again. Returns the aim and distance with the smallest fitted distance
        /// seen, ties going to the later one. Stops early once the box is centred within 0.005,
        /// when a point falls behind the camera, or when the fit reaches most.
        /// </summary>
        public static (Vector3, float) FitCentered(Vector3 target, float pitch, float yaw, IReadOnlyList<Vector3> points, Rect free, float fieldOfView, float aspect,
            Func<float, float, float> groundY, float from, float most, IReadOnlyList<Rect> covered = null)
        {
            float tanV = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * aspect;

            // Screen-space bounding box of all points for a given aim and distance; null if a
            // point is not in front or the list is empty, since the min and max then never cross.
            Rect? Box(Vector3 aim, float far)
            {
                var (boxEye, boxLook) = Pose(aim, far, pitch, yaw, groundY);
                Quaternion toView = Quaternion.Inverse(boxLook);
                float xMin = float.MaxValue, xMax = float.MinValue;
                float yMin = float.MaxValue, yMax = float.MinValue;
                foreach (Vector3 point in points)
                {
                    Vector3 local = toView * (point - boxEye);
                    if (!(local.z > 0.1f)) return null;
                    float screenX = 0.5f + 0.5f * local.x / (local.z * tanH);
                    float screenY = 0.5f + 0.5f * local.y / (local.z * tanV);
                    xMin = Mathf.Min(xMin, screenX);
                    xMax = Mathf.Max(xMax, screenX);
                    yMin = Mathf.Min(yMin, screenY);
                    yMax = Mathf.Max(yMax, screenY);
                }
                if (!(xMin <= xMax)) return null;
                return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            }

            var (targetX, targetZ) = SiteFrame.FromUnity(target);
            // Height of the target above its ground, applied to every moved aim so the aim follows
            // the terrain.
            float lift = target.y - groundY(targetX, targetZ);
            (Vector3 aim, float distance) best = (target, Fit(target, pitch, yaw, points, free, fieldOfView, aspect, groundY, from, most, covered));
            Vector3 aimAt = best.aim;
            float fitted = best.distance;
            for (int i = 0; i < 6 && fitted < most; i++)
            {
                Rect? box = Box(aimAt, fitted);
                if (!box.HasValue) break;
                Rect bounds = box.Value;
                float offsetX = bounds.center.x - free.center.x;
                float offsetY = bounds.center.y - free.center.y;
                if (Mathf.Abs(offsetX) < 0.005f && Mathf.Abs(offsetY) < 0.005f) break;

                var (eye, look) = Pose(aimAt, fitted, pitch, yaw, groundY);
                // Depth of the aim in view space, floored at 0.1, turns a viewport offset into
                // world distance, because the view spans 2·depth·tan at that depth.
                float depth = Mathf.Max((Quaternion.Inverse(look) * (aimAt - eye)).z, 0.1f);
                // Right and forward are flattened to the horizontal so the aim slides across the
                // ground, not along the view.
                Vector3 right = look * Vector3.right;
                right.y = 0f;
                Vector3 forward = look * Vector3.forward;
                forward.y = 0f;
                // offsetX 0.1 at depth 20 with tanH 0.7 moves 2.8 to the right. A forward move
                // appears on screen shortened by roughly sin(pitch), so it is divided by that,
                // floored at 0.2 to stay bounded at shallow pitches.
                Vector3 moved = aimAt + right.normalized * (offsetX * 2f * depth * tanH)
                                      + forward.normalized * (offsetY * 2f * depth * tanV / Mathf.Max(Mathf.Sin(pitch), 0.2f));
                var (movedX, movedZ) = SiteFrame.FromUnity(moved);
                moved.y = groundY(movedX, movedZ) + lift;
                aimAt = moved;
                fitted = Fit(aimAt, pitch, yaw, points, free, fieldOfView, aspect, groundY, from, most, covered);
                // Keeps the new aim whenever it fits at no greater distance than the best so far.
                if (fitted <= best.distance) best = (aimAt, fitted);
            }
            return best;
        }

        public static float PitchFloor(float weight)
        {
            // Minimum orbit pitch: 0.28 radians above the pivot when fully orbiting, down to
            // LookUpPitch at full ground weight; weight 0.5 gives -0.165.
            return Mathf.Lerp(0.28f, LookUpPitch, weight);
        }

        public static float FloorHeight(float distance)
        {
            float weight = Weight(distance);
            // Eye height implied by resting on PitchFloor, with no terrain: the
            // TargetHeight-to-EyeHeight blend plus the vertical part of the radius. At distance 3
            // this is 1.5; at 26 it is 4 + 26·sin(0.28) ≈ 11.2.
            return Mathf.Lerp(TargetHeight, EyeHeight, weight) + Radius(distance, weight) * Mathf.Sin(PitchFloor(weight));
        }

        public static float LookUpShare(float distance)
        {
            // 0 from BandStart outward; inside the band it is a smoothstep of how far FloorHeight
            // has dropped from 5 toward 4, reaching 1 once the floor-pitch eye would be 4 or
            // lower.
            if (!(distance < BandStart)) return 0f;
            float t = Mathf.Clamp01((LookUpClosedHeight - FloorHeight(distance)) / (LookUpClosedHeight - LookUpFullHeight));
            return t * t * (3f - 2f * t);
        }

        public static float LookUpFloor(float distance)
        {
            // Lies between the regular pitch floor and LookUpPitch, in proportion to the look-up
            // share.
            return Mathf.Lerp(PitchFloor(Weight(distance)), LookUpPitch, LookUpShare(distance));
        }

        /// <summary>
        /// A pitch at or above the look-up floor passes through; below it, the pitch is raised to
        /// that floor, which runs from PitchFloor where the share is 0 to LookUpPitch where it is
        /// 1.
        /// </summary>
        public static float OrbitPitch(float pitch, float distance)
        {
            float floor = LookUpFloor(distance);
            if (!(pitch < floor)) return pitch;
            return floor;
        }

        /// <summary>
        /// Zooming in closes the same fraction of the gap to LevelPitch as of the remaining weight,
        /// so the pitch lands on LevelPitch exactly at weight 1; pitch 0.5 going from weight 0 to
        /// 0.5 becomes 0.27. Zooming out adjusts only a pitch that rested on the look-up floor,
        /// keeping it on or above the new floor.
        /// </summary>
        public static float PitchAfterZoomAt(float pitch, float before, float after)
        {
            float weightBefore = Weight(before);
            float weightAfter = Weight(after);
            if (weightAfter > weightBefore && weightBefore < 1f)
                return pitch + (LevelPitch - pitch) * (weightAfter - weightBefore) / (1f - weightBefore);
            // The 0.0001 tolerance absorbs float rounding in a pitch that was set to the floor.
            if (weightAfter < weightBefore && pitch >= LookUpFloor(before) - 0.0001f)
                return Mathf.Max(pitch, LookUpFloor(after));
            return pitch;
        }

        /// <summary>
        /// Free mode drops the distance-dependent floor and always allows LookUpPitch.
        /// </summary>
        public static float LookUpFloor(float distance, bool free)
        {
            if (!free) return LookUpFloor(distance);
            return LookUpPitch;
        }

        /// <summary>
        /// Free mode clamps hard to PitchFloor, with no look-up easing.
        /// </summary>
        public static float OrbitPitch(float pitch, float distance, bool free)
        {
            if (!free) return OrbitPitch(pitch, distance);
            return Mathf.Max(pitch, PitchFloor(Weight(distance)));
        }

        /// <summary>
        /// Free variant: zooming in levels only pitches above LevelPitch and leaves upward looks
        /// alone. Zooming out raises a positive pitch toward the single-argument LookUpFloor, fully
        /// from LevelPitch up and proportionally below it, so pitch 0.02 goes halfway.
        /// </summary>
        public static float PitchAfterZoomAt(float pitch, float before, float after, bool free)
        {
            if (!free) return PitchAfterZoomAt(pitch, before, after);
            float weightBefore = Weight(before);
            float weightAfter = Weight(after);
            if (weightAfter > weightBefore && weightBefore < 1f && pitch > LevelPitch)
                return pitch + (LevelPitch - pitch) * (weightAfter - weightBefore) / (1f - weightBefore);
            if (weightAfter < weightBefore && pitch > 0f)
                return Mathf.Lerp(pitch, Mathf.Max(pitch, LookUpFloor(after)), Mathf.Clamp01(pitch / LevelPitch));
            return pitch;
        }

        public static float ScrollFactor(float pitch)
        {
            // Odd cubic that reaches ±1 with zero slope at |pitch| = ScrollKnee and stays there
            // beyond; pitch 0.02 gives t 0.5 and factor 0.6875, and pitch -0.04 gives -1.
            float t = Mathf.Clamp(pitch / ScrollKnee, -1f, 1f);
            return t * (1.5f - 0.5f * t * t);
        }

        public static float FlatHeight(float distance, float pitch)
        {
            float weight = Weight(distance);
            // Like FloorHeight but for a given pitch, first clamped by the free OrbitPitch so it
            // never goes below PitchFloor.
            return Mathf.Lerp(TargetHeight, EyeHeight, weight) + Radius(distance, weight) * Mathf.Sin(OrbitPitch(pitch, distance, true));
        }

        public static float LaunchDistance(float pitch)
        {
            // Geometric bisection between MinDistance and twice BandStart for the distance where
            // FlatHeight reaches LaunchHeight, taking height to grow with distance at that pitch.
            // If the height stays under 10 throughout, the result converges to 52; if it already
            // exceeds 10 at 3, it converges to 3.
            float near = MinDistance, far = 2f * BandStart;
            for (int i = 0; i < 40; i++)
            {
                float mid = Mathf.Sqrt(near * far);
                if (FlatHeight(mid, pitch) < LaunchHeight) near = mid; else far = mid;
            }
            return Mathf.Sqrt(near * far);
        }

        public static float KeyboardSpeed(float distance, float weight)
        {
            // The orbit speed is 0.55 per unit of distance, held between 80 and 700; inside the
            // band it is blended geometrically toward RunSpeed, so 80 at weight 0.5 gives √(80·4)
            // ≈ 17.9.
            float orbitSpeed = Mathf.Clamp(distance * 0.55f, OrbitMinSpeed, 700f);
            if (!(weight <= 0f))
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(orbitSpeed), Mathf.Log(RunSpeed), weight));
            return orbitSpeed;
        }

        public static float ShiftFactor(float weight)
        {
            // Geometric blend from OrbitShiftFactor (2) to SprintSpeed/RunSpeed (3); weight 0.5
            // gives √6 ≈ 2.45.
            if (!(weight <= 0f))
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(OrbitShiftFactor), Mathf.Log(SprintSpeed / RunSpeed), weight));
            return OrbitShiftFactor;
        }

        public static float OrbitLever(float keyboardSpeed)
        {
            // Speed divided by TurnRate, never below EyeOrbitLever: speed 80 gives 57.1, while
            // RunSpeed 4 gives 2.86 and is raised to 4.
            return Mathf.Max(EyeOrbitLever, keyboardSpeed / TurnRate);
        }

        public static float Ease(float t)
        {
            // Ramp(x) = x³ − x⁴/2 has Ramp(1) = 0.5 and slope 1 at x = 1, which lets the scaled
            // end pieces meet the linear middle with equal value and slope.
            float Ramp(float x) => x * x * x - x * x * x * x * 0.5f;

            t = Mathf.Clamp01(t);
            // At t = EaseRamp both the ramp and the middle give 0.15/0.7 ≈ 0.214, with slope
            // 1/0.7; the end mirrors the start, so Ease(0) = 0, Ease(0.5) = 0.5 and Ease(1) = 1.
            if (t < EaseRamp) return EaseRamp * Ramp(t / EaseRamp) / (1f - EaseRamp);
            if (t > 1f - EaseRamp) return 1f - EaseRamp * Ramp((1f - t) / EaseRamp) / (1f - EaseRamp);
            return (t - EaseRamp * 0.5f) / (1f - EaseRamp);
        }

        public static float PanPerPixel(float distance, float weight)
        {
            // The orbit pan is 0.00135 per pixel per unit of distance, blended geometrically
            // toward WalkPerPixel inside the band.
            float orbitPan = distance * 0.00135f;
            if (!(weight <= 0f))
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(orbitPan), Mathf.Log(WalkPerPixel), weight));
            return orbitPan;
        }

        public static float NearClip(float weight)
        {
            // Geometric blend from OrbitNear to EyeNear, so each weight step changes the clip by a
            // constant ratio; weight 0.5 gives √(2·0.07) ≈ 0.374.
            if (!(weight <= 0f))
                return Mathf.Exp(Mathf.Lerp(Mathf.Log(OrbitNear), Mathf.Log(EyeNear), weight));
            return OrbitNear;
        }

        public static float SmoothGround(Func<float, float, float> groundY, float x, float z)
        {
            const float r = GroundSmoothingRadius;
            // Mean of the centre sample and four samples one GroundSmoothingRadius away along each
            // axis.
            return (groundY(x, z) + groundY(x + r, z) + groundY(x - r, z) + groundY(x, z + r) + groundY(x, z - r)) / 5f;
        }

        public static float HighestGround(Func<float, float, float> groundY, float x, float z)
        {
            const float r = ClearanceRadius;
            // Highest of the centre sample and four samples ClearanceRadius away, so Pose clears
            // nearby rises as well as the ground directly below.
            return Mathf.Max(groundY(x, z),
                Mathf.Max(Mathf.Max(groundY(x + r, z), groundY(x - r, z)), Mathf.Max(groundY(x, z + r), groundY(x, z - r))));
        }

        // --------------------------------------------------------------- the walls

        public static Vector2 PushOut(Vector2 point, float y, IReadOnlyList<Obstacle> obstacles, float margin = ObstacleMargin,
            float feet = float.NegativeInfinity, Func<Vector2, float> ground = null, Vector2? from = null, Func<Vector2, float> stand = null)
        {
            // Moves a plan point out of every obstacle whose height span, widened by the margin,
            // contains y, to exactly margin beyond the nearest edge. Climbing mode (finite feet
            // and a ground function) lets the feet walk onto standable obstacles whose top is
            // within StepUp; stepping mode (stand and ground, without feet) does the same for Step
            // obstacles, using stand(point) as footing. A second pass moves a point again if the
            // first pass pushed it into another obstacle.
            bool climbing = feet > float.NegativeInfinity && ground != null;
            bool stepping = !climbing && stand != null && ground != null;
            // Null obstacles return the point unchanged.
            if (obstacles == null) return point;

            float fullMargin = margin;
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Obstacle obstacle in obstacles)
                {
                    if (y > obstacle.Top + fullMargin || y < obstacle.Bottom - fullMargin) continue;
                    bool standable = climbing && obstacle.Standable;
                    // margin is recomputed from fullMargin for each obstacle, so a reduced margin
                    // never carries over to the next one.
                    margin = standable || obstacle.Furniture ? Mathf.Min(fullMargin, FeetMargin) : fullMargin;
                    Rect bounds = obstacle.Bounds;
                    if (point.x < bounds.xMin - margin || point.x > bounds.xMax + margin ||
                        point.y < bounds.yMin - margin || point.y > bounds.yMax + margin) continue;

                    var (nearest, inside) = Nearest(obstacle.Ring, point);
                    // Only obstacles the feet could stand on enter this branch; those they can
                    // step onto are skipped without any push.
                    if (standable || stepping && obstacle.Step)
                    {
                        float footing = standable ? feet : stand(point);
                        float top = TopOf(obstacle, point, nearest, inside, ground);
                        if (obstacle.TopAt != null)
                        {
                            // Outside the ring, with no surface at the nearest edge point, TopAt
                            // is sampled EdgeReach inside the edge, along the line from the point
                            // through that edge point.
                            if (!inside && float.IsNegativeInfinity(top) && (nearest - point).sqrMagnitude > 1e-10f)
                                top = obstacle.TopAt(nearest + (nearest - point).normalized * EdgeReach);
                            // Inside the ring, where TopAt reports no surface, the obstacle is
                            // passed through.
                            if (inside && float.IsNegativeInfinity(top)) continue;
                        }
                        // A finite top no higher than footing + StepUp can be climbed, so the
                        // point stays where it is.
                        if (!float.IsNegativeInfinity(top) && footing + StepUp >= top) continue;
                        // Inside a TopAt obstacle too high to climb, the point falls back to the
                        // caller's previous position instead of being pushed to an edge.
                        if (inside && obstacle.TopAt != null && from.HasValue)
                        {
                            point = from.Value;
                            continue;
                        }
                    }

                    Vector2 offset = point - nearest;
                    float length = offset.magnitude;
                    if (inside || length < margin)
                    {
                        // Inside the ring, the offset from the edge point points inward, so it is
                        // negated; a point exactly on the edge has no direction and uses
                        // OutwardNormal instead.
                        Vector2 normal = length > 1e-5f
                            ? (inside ? -offset / length : offset / length)
                            : OutwardNormal(obstacle.Ring, nearest);
                        // With margin 0.35, a point pushed outward along +x from an edge at x = 10
                        // ends at x = 10.35.
                        point = nearest + normal * margin;
                    }
                }
            }
            return point;
        }

        public static Vector2 Walk(Vector2 from, Vector2 to, Func<Vector2, float> eyeY, IReadOnlyList<Obstacle> obstacles, float margin = ObstacleMargin,
            float feet = float.NegativeInfinity, Func<Vector2, float> ground = null, Func<Vector2, float> stand = null)
        {
            // Moves from from to to in equal sub-steps no longer than WalkStep, pushing out after
            // each, so a single move cannot jump across a thin wall; PushOut gets the previous
            // position, so a step into a TopAt surface too high to climb is undone. Positions 1.25
            // apart give 13 steps of about 0.096.
            if (obstacles == null || obstacles.Count == 0) return to;
            Vector2 delta = to - from;
            int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / WalkStep));
            // More than 2000 steps (over 200 apart) are resolved with a single PushOut at the
            // destination, with no previous position.
            if (steps > 2000) return PushOut(to, eyeY(to), obstacles, margin, feet, ground, null, stand);

            Vector2 at = from;
            Vector2 step = delta / steps;
            for (int i = 0; i < steps; i++)
            {
                Vector2 next = at + step;
                at = PushOut(next, eyeY(next), obstacles, margin, feet, ground, at, stand);
            }
            return at;
        }

        public static float LedgeTop(Vector2 point, float feet, IReadOnlyList<Obstacle> obstacles, Func<Vector2, float> ground, out bool onWall,
            float margin = FeetMargin, bool steps = false)
        {
            // Returns the highest standable top no higher than feet + StepUp among obstacles the
            // point is inside or within margin of, or negative infinity when there is none. onWall
            // reports whether that top came from a Climb-based obstacle rather than a TopAt one,
            // and steps limits the search to Step obstacles.
            float best = float.NegativeInfinity;
            onWall = false;
            if (obstacles == null) return best;

            foreach (Obstacle obstacle in obstacles)
            {
                if (!obstacle.Standable) continue;
                if (steps && !obstacle.Step) continue;
                Rect bounds = obstacle.Bounds;
                if (point.x < bounds.xMin - margin || point.x > bounds.xMax + margin ||
                    point.y < bounds.yMin - margin || point.y > bounds.yMax + margin) continue;

                var (nearest, inside) = Nearest(obstacle.Ring, point);
                // The bounds test only rejects cheaply; this is the exact distance test against
                // the ring.
                if (!inside && (point - nearest).sqrMagnitude >= margin * margin) continue;

                float top = TopOf(obstacle, point, nearest, inside, ground);
                if (top <= feet + StepUp && top > best)
                {
                    best = top;
                    onWall = obstacle.TopAt == null;
                }
            }
            return best;
        }

        public static float LedgeTop(Vector2 point, float feet, IReadOnlyList<Obstacle> obstacles, Func<Vector2, float> ground, float margin = FeetMargin)
        {
            return LedgeTop(point, feet, obstacles, ground, out _, margin, false);
        }

        private static float TopOf(Obstacle obstacle, Vector2 point, Vector2 nearest, bool inside, Func<Vector2, float> ground)
        {
            // Inside the ring the surface is read under the point, outside it at the nearest edge
            // point; without TopAt the top is the ground there plus Climb.
            Vector2 at = inside ? point : nearest;
            if (obstacle.TopAt == null) return ground(at) + obstacle.Climb;
            return obstacle.TopAt(at);
        }

        public static bool Inside(IReadOnlyList<Vector2> ring, Vector2 p)
        {
            // Even-odd ray test: the flag flips for each edge that straddles p.y and crosses the
            // ray from p toward +x. The straddle check guarantees a non-zero denominator, and an
            // empty ring counts as outside.
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if (ring[i].y > p.y != ring[j].y > p.y &&
                    p.x < (ring[j].x - ring[i].x) * (p.y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x)
                    inside = !inside;
            }
            return inside;
        }

        public static Obstacle Between(Vector2 feet, Vector2 seat, float eyeY, IReadOnlyList<Obstacle> obstacles)
        {
            // Returns the first non-furniture obstacle whose height span contains eyeY and whose
            // ring the segment from feet to seat crosses while neither end is inside it, or null.
            // The box overlap test skips the ring checks for distant obstacles.
            if (obstacles == null) return null;
            float minX = Mathf.Min(feet.x, seat.x);
            float maxX = Mathf.Max(feet.x, seat.x);
            float minY = Mathf.Min(feet.y, seat.y);
            float maxY = Mathf.Max(feet.y, seat.y);
            foreach (Obstacle obstacle in obstacles)
            {
                if (obstacle.Furniture || eyeY > obstacle.Top || eyeY < obstacle.Bottom) continue;
                Rect bounds = obstacle.Bounds;
                if (maxX < bounds.xMin || minX > bounds.xMax || maxY < bounds.yMin || minY > bounds.yMax) continue;
                if (Crosses(obstacle.Ring, feet, seat) && !Inside(obstacle.Ring, feet) && !Inside(obstacle.Ring, seat))
                    return obstacle;
            }
            return null;
        }

        private static bool Crosses(IReadOnlyList<Vector2> ring, Vector2 a, Vector2 b)
        {
            float Side(Vector2 p, Vector2 q, Vector2 r) => (q.x - p.x) * (r.y - p.y) - (q.y - p.y) * (r.x - p.x);

            // Proper intersection test: the edge's ends must lie on opposite sides of line ab, and
            // a and b on opposite sides of the edge's line; a side value of exactly 0 counts with
            // the negative side.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 start = ring[j];
                Vector2 end = ring[i];
                float sideStart = Side(a, b, start);
                float sideEnd = Side(a, b, end);
                float sideA = Side(start, end, a);
                float sideB = Side(start, end, b);
                if (sideStart > 0f != sideEnd > 0f && sideA > 0f != sideB > 0f) return true;
            }
            return false;
        }

        private static (Vector2, bool) Nearest(IReadOnlyList<Vector2> ring, Vector2 p)
        {
            // Closest point over all edges by clamped projection, where a zero-length edge uses
            // its start; the inside flag comes from Inside.
            Vector2 best = ring[0];
            float bestSq = float.MaxValue;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 start = ring[j];
                Vector2 edge = ring[i] - start;
                float t = edge.sqrMagnitude > 1e-9f ? Mathf.Clamp01(Vector2.Dot(p - start, edge) / edge.sqrMagnitude) : 0f;
                Vector2 onEdge = start + edge * t;
                float sq = (p - onEdge).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    best = onEdge;
                }
            }
            return (best, Inside(ring, p));
        }

        private static Vector2 OutwardNormal(IReadOnlyList<Vector2> ring, Vector2 onEdge)
        {
            // Direction from the vertex average to the edge point, falling back to +x when the two
            // coincide.
            Vector2 center = Vector2.zero;
            foreach (Vector2 corner in ring) center += corner;
            center /= ring.Count;
            Vector2 outward = onEdge - center;
            if (!(outward.sqrMagnitude > 1e-9f)) return Vector2.right;
            return outward.normalized;
        }

        /// <summary>
        /// Sloped roof over a plan polygon: the underside is at Apex over the vertex average and
        /// falls linearly to Eave at the edges, as measured by Share.
        /// </summary>
        public sealed class Roof
        {
            public readonly Vector2[] Ring;
            public readonly float Eave;
            public readonly float Apex;
            public readonly Vector2 Center;
            private readonly Vector2[] normals;
            private readonly float[] apothems;
            private const float Reach = 1.001f;

            public Roof(Vector2[] ring, float eave, float apex)
            {
                Ring = ring;
                Eave = eave;
                Apex = apex;
                foreach (Vector2 corner in ring) Center += corner;
                Center /= ring.Length;
                normals = new Vector2[ring.Length];
                apothems = new float[ring.Length];
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    // Each edge normal is flipped to point away from the centre, and its apothem
                    // is the centre's distance to that edge's line along it.
                    Vector2 edge = ring[i] - ring[j];
                    Vector2 normal = new Vector2(edge.y, -edge.x).normalized;
                    if (Vector2.Dot(normal, ring[j] - Center) < 0f) normal = -normal;
                    normals[i] = normal;
                    apothems[i] = Vector2.Dot(normal, ring[j] - Center);
                }
            }

            /// <summary>
            /// Largest ratio, over all edges, of the point's offset along an edge normal to that
            /// edge's apothem: 0 at the centre, 1 on the boundary of a convex ring that contains
            /// the centre, and above 1 outside it.
            /// </summary>
            private float Share(Vector2 p)
            {
                float share = 0f;
                for (int i = 0; i < normals.Length; i++)
                    share = Mathf.Max(share, Vector2.Dot(normals[i], p - Center) / apothems[i]);
                return share;
            }

            /// <summary>
            /// Reach allows 0.1% beyond the boundary, so a point on an edge still counts as
            /// covered.
            /// </summary>
            public bool Covers(Vector2 p) => Share(p) <= Reach;

            public float Underside(Vector2 p)
            {
                float share = Share(p);
                // With Apex 8 and Eave 5, share 0.5 gives 6.5; beyond Reach there is no ceiling,
                // reported as positive infinity.
                if (!(share > Reach)) return Apex - (Apex - Eave) * Mathf.Min(share, 1f);
                return float.PositiveInfinity;
            }
        }

        /// <summary>
        /// Wall or block in plan: a ring with a height span from Bottom to Top. Climb is a fixed
        /// rise above the ground and TopAt is a surface height function; either one makes the
        /// obstacle standable.
        /// </summary>
        public sealed class Obstacle
        {
            public readonly Vector2[] Ring;
            public readonly float Bottom;
            public readonly float Top;
            public readonly float Climb;
            public readonly Rect Bounds;
            public readonly Func<Vector2, float> TopAt;
            public readonly bool Furniture;
            public readonly bool Step;

            /// <summary>
            /// With the default Climb of positive infinity and no TopAt, the obstacle cannot be
            /// stood on.
            /// </summary>
            public bool Standable => TopAt != null || !float.IsPositiveInfinity(Climb);

            public Obstacle(Vector2[] ring, float bottom, float top, float climb = float.PositiveInfinity, Func<Vector2, float> topAt = null,
                bool furniture = false, bool step = false)
            {
                Ring = ring;
                Bottom = bottom;
                Top = top;
                Climb = climb;
                TopAt = topAt;
                Furniture = furniture;
                Step = step;
                // Bounds is the ring's axis-aligned box, used to reject obstacles cheaply before
                // any ring test.
                float minX = float.MaxValue, maxX = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;
                foreach (Vector2 corner in ring)
                {
                    minX = Mathf.Min(minX, corner.x);
                    maxX = Mathf.Max(maxX, corner.x);
                    minY = Mathf.Min(minY, corner.y);
                    maxY = Mathf.Max(maxY, corner.y);
                }
                Bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            }
        }
    }
}
