/*
 * Blends a set of bone transforms from the motion they had before a clip change into the newly
 * sampled clip by adding a per-bone offset that decays to zero. The caller invokes
 * ApplyAfterSample once per frame after the animation has written the bones. While idle it records
 * the last two written poses, and BeginTransition turns those into linear and angular velocities
 * and freezes them as the source motion. The next two ApplyAfterSample calls read the first and
 * second samples of the new clip to build each offset's starting value and rate. Later calls add
 * the decaying offset until every component reaches zero or the duration ends.
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Offset-based inertialization (positions + rotations) for a set of bone
    /// transforms.
    ///
    /// After a clip change each bone's pose is written as the newly sampled
    /// value plus a decaying offset. The offset starts at the difference
    /// between the extrapolated previous pose and the new pose, and decays to
    /// zero along a quintic polynomial. Positions and rotations use separate
    /// speed and magnitude clamps.
    /// </summary>
    public sealed class CharacterInertializer
    {
        /// <summary>
        /// Floor for the transition length, applied in BeginTransition, NormalizedProgress and
        /// EvalQuinticScalar.
        /// </summary>
        private const float MinDurationSeconds = 0.06f;
        /// <summary>
        /// Shortest decay time EvalQuinticScalar may shrink to when the offset velocity already
        /// points toward zero.
        /// </summary>
        private const float MinClampedT1Seconds = 0.04f;
        /// <summary>
        /// Caps how far the source pose is extrapolated on the capture frame, so one long frame
        /// cannot push the start pose far along a stale velocity.
        /// </summary>
        private const float MaxExtrapolateDtSeconds = 0.035f;
        private const float MaxLinearSpeedMps = 3.5f;
        private const float MaxAngularSpeedRadPerSec = 14.0f;
        /// <summary>
        /// Caps the initial rotation offset angle so the blend never starts from a near half-turn
        /// offset.
        /// </summary>
        private const float MaxOffsetAngleRad = 3.05f;

        /// <summary>
        /// One entry per bound bone, fixed at construction; entries are structs mutated in place
        /// through ref locals.
        /// </summary>
        private readonly BoneTrack[] tracks;
        private Phase phase = Phase.Idle;
        /// <summary>
        /// Holds 0.25 only until the first BeginTransition overwrites it.
        /// </summary>
        private float duration = 0.25f;
        private float elapsed;
        /// <summary>
        /// Frame time between the last two live snapshots, used by BeginTransition to turn their
        /// difference into velocities; it is updated only on valid frames.
        /// </summary>
        private float lastLiveDt;

        private CharacterInertializer(BoneTrack[] tracks)
        {
            this.tracks = tracks;
        }

        public int BoneCount => tracks.Length;

        public bool IsActive => phase != Phase.Idle;

        public float Duration => duration;

        public float Elapsed => phase == Phase.Idle ? 0f : elapsed;

        /// <summary>
        /// Plain linear fraction of elapsed over duration, unlike BlendAlpha, which follows the
        /// eased curve.
        /// </summary>
        public float NormalizedProgress => phase == Phase.Idle
            ? 1f
            : Mathf.Clamp01(elapsed / Mathf.Max(duration, MinDurationSeconds));

        /// <summary>
        /// 0 at the start of a transition, rising to 1 as the quintic offset
        /// envelope decays; 1 when no transition is active.
        /// </summary>
        public float BlendAlpha
        {
            get
            {
                // Before the first new-clip sample has been captured, the output is still the old
                // pose, so the blend weight is reported as 0.
                if (phase == Phase.Idle)
                {
                    return 1f;
                }

                if (phase == Phase.CaptureIn0)
                {
                    return 0f;
                }

                // With x0 = 1 and v0 = 0 the quintic reduces to 1 - 10u³ + 15u⁴ - 6u⁵, so alpha is
                // its complement; halfway through (u = 0.5) it gives 0.5.
                return Mathf.Clamp01(1f - EvalQuinticScalar(1f, 0f, elapsed, duration));
            }
        }

        /// <summary>
        /// Counts only transitions that actually began; calls made with no live snapshot do not
        /// increment it.
        /// </summary>
        public int TransitionsStarted { get; private set; }

        /// <summary>
        /// Largest rotation offset in degrees across all bones, set on the capture frame and each
        /// decay frame, and zeroed whenever the state returns to idle.
        /// </summary>
        public float LastMaxResidualAngleDeg { get; private set; }

        /// <summary>
        /// Keeps only bones whose names carry the "mixamorig:" prefix. The hips bone tracks
        /// position with the height floor, and every other bone tracks rotation only.
        /// </summary>
        public static CharacterInertializer Bind(Transform[] bones)
        {
            if (bones == null || bones.Length == 0)
            {
                return new CharacterInertializer(Array.Empty<BoneTrack>());
            }

            // First pass counts matches so the array is allocated at its exact size; destroyed or
            // null transforms are skipped in both passes.
            int mixamoCount = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] && bones[i].name.StartsWith("mixamorig:", StringComparison.Ordinal))
                {
                    mixamoCount++;
                }
            }

            var list = new BoneTrack[mixamoCount];
            int write = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                var t = bones[i];
                if (t == null || !t.name.StartsWith("mixamorig:", StringComparison.Ordinal))
                {
                    continue;
                }

                bool isHips = String.Equals(t.name, "mixamorig:Hips", StringComparison.Ordinal);
                list[write++] = new BoneTrack
                {
                    bone = t,
                    isHips = isHips,
                    trackPos = isHips,
                    trackPosYOnly = false,
                    clampMinY = isHips,
                    liveRot = Quaternion.identity,
                    srcRot = Quaternion.identity,
                    in0Rot = Quaternion.identity,
                    startRot = Quaternion.identity,
                };
            }

            return new CharacterInertializer(list);
        }

        /// <summary>
        /// The optional vertical bone is placed first and blends only its local Y position. Every
        /// other non-null bone blends rotation, plus full local position when
        /// trackAllLocalPositions is true.
        /// </summary>
        public static CharacterInertializer BindExplicit(Transform[] bones, Transform rootVerticalOnlyBone = null, bool trackAllLocalPositions = true)
        {
            int count = 0;
            if (rootVerticalOnlyBone != null) count++;
            if (bones != null)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    // The vertical bone is excluded here so it is not given a second,
                    // full-position track if it also appears in bones.
                    if (bones[i] != null && bones[i] != rootVerticalOnlyBone) count++;
                }
            }

            if (count == 0)
            {
                return new CharacterInertializer(Array.Empty<BoneTrack>());
            }

            var list = new BoneTrack[count];
            int write = 0;
            if (rootVerticalOnlyBone != null)
            {
                list[write++] = new BoneTrack
                {
                    bone = rootVerticalOnlyBone,
                    isHips = true,
                    trackPos = true,
                    trackPosYOnly = true,
                    clampMinY = false,
                    liveRot = Quaternion.identity,
                    srcRot = Quaternion.identity,
                    in0Rot = Quaternion.identity,
                    startRot = Quaternion.identity,
                };
            }

            if (bones != null)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    var bone = bones[i];
                    if (bone == null || bone == rootVerticalOnlyBone)
                    {
                        continue;
                    }

                    list[write++] = new BoneTrack
                    {
                        bone = bone,
                        isHips = false,
                        trackPos = trackAllLocalPositions,
                        trackPosYOnly = false,
                        clampMinY = false,
                        liveRot = Quaternion.identity,
                        srcRot = Quaternion.identity,
                        in0Rot = Quaternion.identity,
                        startRot = Quaternion.identity,
                    };
                }
            }

            return new CharacterInertializer(list);
        }

        /// <summary>
        /// Returns to idle and discards all velocity history and offsets, so the next
        /// BeginTransition has no snapshot and does nothing until frames are recorded again.
        /// </summary>
        public void Reset()
        {
            phase = Phase.Idle;
            elapsed = 0f;
            LastMaxResidualAngleDeg = 0f;
            for (int i = 0; i < tracks.Length; i++)
            {
                tracks[i].hasLive = false;
                tracks[i].hasPrevLive = false;
                tracks[i].liveVel = Vector3.zero;
                tracks[i].liveAngVel = Vector3.zero;
                tracks[i].posX0 = Vector3.zero;
                tracks[i].posV0 = Vector3.zero;
                tracks[i].rotX0 = Vector3.zero;
                tracks[i].rotV0 = Vector3.zero;
            }
        }

        /// <summary>
        /// Call at the clip switch, after at least one ApplyAfterSample has recorded the outgoing
        /// pose. It freezes each bone's current pose and velocity as the source the blend starts
        /// from.
        /// </summary>
        public void BeginTransition(float transitionDurationSeconds)
        {
            duration = Mathf.Max(transitionDurationSeconds, MinDurationSeconds);
            elapsed = 0f;

            bool haveAny = false;
            for (int i = 0; i < tracks.Length; i++)
            {
                if (tracks[i].bone != null && tracks[i].hasLive)
                {
                    haveAny = true;
                    break;
                }
            }

            // Without any recorded pose there is no previous motion to continue, so no transition
            // starts.
            if (!haveAny)
            {
                phase = Phase.Idle;
                elapsed = 0f;
                return;
            }

            // BeginTransition can run during a blend, because Decaying frames also record live
            // snapshots of the blended pose. A new transition then starts from that blended
            // motion.
            bool usableDt = lastLiveDt > 1e-5f;
            for (int i = 0; i < tracks.Length; i++)
            {
                ref var tr = ref tracks[i];
                if (tr.bone == null)
                {
                    continue;
                }

                // Velocity is re-estimated only from two consecutive valid snapshots. When that
                // history is missing, the stored liveVel and liveAngVel are carried forward
                // unchanged.
                if (tr.hasLive && tr.hasPrevLive && usableDt)
                {
                    if (tr.trackPos)
                    {
                        var dp = tr.livePos - tr.prevLivePos;
                        if (tr.trackPosYOnly)
                        {
                            dp = new Vector3(0f, dp.y, 0f);
                        }

                        // A step longer than 0.25 units (0.0625 squared) is treated as a jump, not
                        // motion, and yields zero velocity.
                        if (dp.sqrMagnitude > 0.0625f)
                        {
                            tr.liveVel = Vector3.zero;
                        }
                        else
                        {
                            // Example: a 0.05 step over 0.01 s is 5 units/s, clamped to 3.5.
                            tr.liveVel = Vector3.ClampMagnitude(dp / lastLiveDt, MaxLinearSpeedMps);
                        }
                    }
                    else
                    {
                        tr.liveVel = Vector3.zero;
                    }

                    // Rotation from the previous to the latest snapshot, pre-multiplied, matching
                    // how ExpRot(vec) * rot is applied later. Steps above 1.05 rad are treated as
                    // jumps.
                    var dqd = ShortestDelta(tr.liveRot, tr.prevLiveRot);
                    var ldqd = LogRot(dqd);
                    tr.liveAngVel = ldqd.magnitude > 1.05f
                        ? Vector3.zero
                        : Vector3.ClampMagnitude(ldqd / lastLiveDt, MaxAngularSpeedRadPerSec);
                }

                // Bones with no snapshot fall back to their current local pose at rest.
                tr.srcPos = tr.hasLive ? tr.livePos : tr.bone.localPosition;
                tr.srcVel = tr.hasLive ? tr.liveVel : Vector3.zero;
                tr.srcRot = tr.hasLive ? tr.liveRot : tr.bone.localRotation;
                tr.srcAngVel = tr.hasLive ? tr.liveAngVel : Vector3.zero;
            }

            // The new clip has not been sampled yet; the next ApplyAfterSample captures it.
            phase = Phase.CaptureIn0;
            TransitionsStarted++;
        }

        /// <summary>
        /// Reads each bone's local pose as the freshly sampled clip pose and overwrites it with the
        /// blended result. The paused flag or a dt at or below 1e-5 stops time from advancing and
        /// suppresses velocity sampling.
        /// </summary>
        public void ApplyAfterSample(float dt, bool paused = false)
        {
            if (tracks.Length == 0)
            {
                return;
            }

            bool validDt = !paused && dt > 1e-5f;
            float maxAngleRad = 0f;

            if (phase == Phase.CaptureIn0)
            {
                // An invalid frame extrapolates by zero, so the start pose is exactly the source
                // pose.
                float extrapDt = validDt ? Mathf.Min(dt, MaxExtrapolateDtSeconds) : 0f;

                for (int i = 0; i < tracks.Length; i++)
                {
                    ref var tr = ref tracks[i];
                    if (tr.bone == null)
                    {
                        continue;
                    }

                    // First sample of the incoming clip, read before this method overwrites the
                    // bone.
                    tr.in0Pos = tr.bone.localPosition;
                    tr.in0Rot = tr.bone.localRotation;

                    if (tr.trackPos)
                    {
                        var extrap = tr.srcPos + tr.srcVel * extrapDt;
                        if (tr.trackPosYOnly)
                        {
                            // For the vertical-only bone, X and Z follow the new clip and only
                            // height continues the old motion.
                            extrap = new Vector3(tr.in0Pos.x, extrap.y, tr.in0Pos.z);
                        }

                        if (tr.clampMinY)
                        {
                            // Example: srcPos.y 0.9, in0Pos.y 0.95, srcVel.y -2 and extrapDt 0.035
                            // give 0.83, raised to 0.9, so extrapolation cannot sink the hips
                            // below both poses.
                            var minY = Mathf.Min(tr.srcPos.y, tr.in0Pos.y);
                            if (extrap.y < minY)
                            {
                                extrap.y = minY;
                            }
                        }

                        tr.startPos = extrap;
                    }
                    else
                    {
                        // Untracked positions start at the new clip's value, giving them a zero
                        // position offset.
                        tr.startPos = tr.in0Pos;
                    }

                    var extraRotVec = tr.srcAngVel * extrapDt;
                    tr.startRot = NormalizeSafe(ExpRot(extraRotVec) * tr.srcRot);

                    // The bone shows the continued old pose on this frame; the offset toward the
                    // new clip starts from here.
                    if (tr.trackPos)
                    {
                        tr.bone.localPosition = tr.startPos;
                    }
                    tr.bone.localRotation = tr.startRot;

                    float residAngle = LogRot(ShortestDelta(tr.startRot, tr.in0Rot)).magnitude;
                    if (residAngle > maxAngleRad)
                    {
                        maxAngleRad = residAngle;
                    }

                    // Seed live snapshot with the pose actually written so the
                    // next-transition velocity estimator sees the played trajectory.
                    tr.livePos = tr.startPos;
                    tr.liveRot = tr.startRot;
                    tr.liveVel = tr.srcVel;
                    tr.liveAngVel = tr.srcAngVel;
                    tr.hasPrevLive = false;
                    tr.hasLive = true;
                }

                LastMaxResidualAngleDeg = maxAngleRad * Mathf.Rad2Deg;

                // On a paused or zero-time frame the phase stays put, so the next call recaptures
                // in0 and recomputes the start pose.
                if (validDt)
                {
                    elapsed = 0f;
                    phase = Phase.CaptureIn1AndDecay;
                }
                return;
            }

            if (phase == Phase.CaptureIn1AndDecay)
            {
                // Velocity of the new clip needs a divisor even on an invalid frame, so 1/60 s is
                // assumed there. The phase still advances, but elapsed only grows with a real dt.
                float effDt = validDt ? Mathf.Max(dt, 1e-4f) : (1f / 60f);
                if (validDt)
                {
                    elapsed += dt;
                }

                for (int i = 0; i < tracks.Length; i++)
                {
                    ref var tr = ref tracks[i];
                    if (tr.bone == null)
                    {
                        continue;
                    }

                    // Second sample of the incoming clip; its difference from in0 gives the new
                    // clip's own velocity.
                    var in1Pos = tr.bone.localPosition;
                    var in1Rot = tr.bone.localRotation;

                    Vector3 in1Vel, in1AngVel;
                    if (tr.trackPos)
                    {
                        in1Vel = Vector3.ClampMagnitude((in1Pos - tr.in0Pos) / effDt, MaxLinearSpeedMps);
                    }
                    else
                    {
                        in1Vel = Vector3.zero;
                    }
                    in1AngVel = Vector3.ClampMagnitude(LogRot(ShortestDelta(in1Rot, tr.in0Rot)) / effDt, MaxAngularSpeedRadPerSec);

                    Vector3 nextPosX0, nextPosV0;
                    if (tr.trackPos)
                    {
                        // The offset is old pose minus new pose at capture time, so adding it to
                        // later samples starts the bone where the old motion left it.
                        nextPosX0 = tr.startPos - tr.in0Pos;
                        // The offset rate is old velocity minus new velocity, so the offset
                        // carries the old momentum; it is capped at 5.25 units/s.
                        nextPosV0 = Vector3.ClampMagnitude(tr.srcVel - in1Vel, 5.25f);
                    }
                    else
                    {
                        nextPosX0 = Vector3.zero;
                        nextPosV0 = Vector3.zero;
                    }

                    // Zeroing X and Z keeps horizontal root motion fully owned by the clip.
                    if (tr.trackPosYOnly)
                    {
                        nextPosX0.x = 0f;
                        nextPosX0.z = 0f;
                        nextPosV0.x = 0f;
                        nextPosV0.z = 0f;
                    }

                    tr.posX0 = nextPosX0;
                    tr.posV0 = nextPosV0;
                    tr.rotX0 = ClampMagnitude(LogRot(ShortestDelta(tr.startRot, tr.in0Rot)), MaxOffsetAngleRad);
                    // Rotation offset rate is capped at 21 rad/s, 7 above the angular speed cap.
                    tr.rotV0 = Vector3.ClampMagnitude(tr.srcAngVel - in1AngVel, MaxAngularSpeedRadPerSec + 7f);
                }

                // Falls through into the decay block below, so this second frame already receives
                // its offset.
                phase = Phase.Decaying;
            }
            else if (phase == Phase.Decaying)
            {
                if (validDt)
                {
                    elapsed += dt;
                }
            }

            if (phase == Phase.Decaying)
            {
                bool anyActive = false;

                for (int i = 0; i < tracks.Length; i++)
                {
                    ref var tr = ref tracks[i];
                    if (tr.bone == null)
                    {
                        continue;
                    }

                    var newPos = tr.bone.localPosition;
                    var newRot = tr.bone.localRotation;

                    Vector3 finalPos;
                    if (tr.trackPos)
                    {
                        // Each axis is evaluated separately, so one axis may finish earlier than
                        // another when its decay time is shortened.
                        var posOffset = EvalQuinticVec3(tr.posX0, tr.posV0, elapsed, duration, ref anyActive);
                        if (tr.trackPosYOnly)
                        {
                            posOffset = new Vector3(0f, posOffset.y, 0f);
                        }

                        finalPos = newPos + posOffset;

                        if (tr.clampMinY)
                        {
                            // The height floor uses the lower of the start pose and the current
                            // sample, so the offset cannot drag the hips below both.
                            var minY = Mathf.Min(tr.startPos.y, newPos.y);
                            if (finalPos.y < minY)
                            {
                                finalPos.y = minY;
                            }
                        }

                        tr.bone.localPosition = finalPos;
                    }
                    else
                    {
                        finalPos = newPos;
                    }

                    // The rotation offset is a rotation vector that decays and is re-applied on
                    // the parent side of each new sample.
                    var rotVec = EvalQuinticVec3(tr.rotX0, tr.rotV0, elapsed, duration, ref anyActive);
                    float rotMag = rotVec.magnitude;
                    if (rotMag > maxAngleRad)
                    {
                        maxAngleRad = rotMag;
                    }

                    Quaternion finalRot;
                    if (rotMag > 1e-6f)
                    {
                        finalRot = NormalizeSafe(ExpRot(rotVec) * newRot);
                    }
                    else
                    {
                        finalRot = newRot;
                    }

                    tr.bone.localRotation = finalRot;

                    // Records the blended pose, so an interrupting BeginTransition estimates
                    // velocity from what was actually shown.
                    RecordLiveSnapshot(ref tr, finalPos, finalRot, validDt);
                }

                if (validDt)
                {
                    lastLiveDt = dt;
                }
                LastMaxResidualAngleDeg = maxAngleRad * Mathf.Rad2Deg;

                // Ends once every offset component is negligible or time has run out, whichever
                // comes first.
                if (!anyActive || elapsed >= duration)
                {
                    phase = Phase.Idle;
                    elapsed = 0f;
                    LastMaxResidualAngleDeg = 0f;
                }
                return;
            }

            // Idle: keep live snapshot current so the next BeginTransition
            // has real velocity samples. Skip velocity estimation across
            // pause / scrub — leave hasPrevLive = false so the next
            // BeginTransition sees Vector3.zero.
            LastMaxResidualAngleDeg = 0f;
            for (int i = 0; i < tracks.Length; i++)
            {
                ref var tr = ref tracks[i];
                if (tr.bone == null)
                {
                    continue;
                }

                // Untracked positions keep their stored livePos, since their position offset is
                // always zero.
                RecordLiveSnapshot(ref tr,
                    tr.trackPos ? tr.bone.localPosition : tr.livePos,
                    tr.bone.localRotation,
                    validDt);
            }

            if (validDt)
            {
                lastLiveDt = dt;
            }
        }

        /// <summary>
        /// Shifts the latest pose into prev only across a valid frame. A first-ever sample clears
        /// velocities, and a paused frame drops prev so no velocity spans the gap.
        /// </summary>
        private static void RecordLiveSnapshot(ref BoneTrack tr, Vector3 pos, Quaternion rot, bool validDt)
        {
            if (tr.hasLive && validDt)
            {
                tr.prevLivePos = tr.livePos;
                tr.prevLiveRot = tr.liveRot;
                tr.hasPrevLive = true;
            }
            else if (!tr.hasLive)
            {
                tr.hasPrevLive = false;
                tr.liveVel = Vector3.zero;
                tr.liveAngVel = Vector3.zero;
            }
            else
            {
                tr.hasPrevLive = false;
            }

            tr.livePos = pos;
            tr.liveRot = rot;
            tr.hasLive = true;
        }

        /// <summary>
        /// Quintic polynomial with zero 0th, 1st, and 2nd derivatives at
        /// t = tMax. Returns 0 for t >= tMax, x0 for t <= 0. Snaps to 0
        /// when both x0 and v0 are negligible.
        /// </summary>
        public static float EvalQuinticScalar(float x0, float v0, float t, float tMax)
        {
            // Both negligible: snapping to zero lets EvalQuinticVec3 report the axis as finished.
            if (Mathf.Abs(x0) < 1e-6f && Mathf.Abs(v0) < 1e-6f)
            {
                return 0f;
            }

            float tClamp = Mathf.Max(tMax, MinDurationSeconds);

            // A rate that moves the offset away from zero, or is zero, is dropped, so the curve
            // starts flat and eases down from x0.
            if (x0 * v0 >= 0f)
            {
                v0 = 0f;
            }
            else
            {
                // Shortening the time keeps |v0|·T at most 2.5·|x0|. Example: x0 0.1, v0 -1 gives
                // 0.25 s, replacing a 0.3 s duration; it never drops below 0.04 s.
                float t1Max = -2.5f * x0 / v0;
                if (t1Max < tClamp)
                {
                    tClamp = Mathf.Max(MinClampedT1Seconds, t1Max);
                }
            }

            if (t >= tClamp)
            {
                return 0f;
            }

            if (t <= 0f)
            {
                return x0;
            }

            // Basis in u: a = 1 - 10u³ + 15u⁴ - 6u⁵ and b = u - 6u³ + 8u⁴ - 3u⁵. The result starts
            // at x0 with slope v0 and zero curvature, and reaches zero with zero slope and
            // curvature at u = 1.
            float u = t / tClamp;
            float om = 1f - u;
            float om3 = om * om * om;
            float a = om3 * (1f + 3f * u + 6f * u * u);
            float b = u * om3 * (1f + 3f * u);
            return x0 * a + v0 * tClamp * b;
        }

        /// <summary>
        /// Sets anyActive when any output component is still above 1e-6 and never clears it, so the
        /// caller's flag collects all bones.
        /// </summary>
        private static Vector3 EvalQuinticVec3(Vector3 x0, Vector3 v0, float t, float tMax, ref bool anyActive)
        {
            var x = EvalQuinticScalar(x0.x, v0.x, t, tMax);
            var y = EvalQuinticScalar(x0.y, v0.y, t, tMax);
            var z = EvalQuinticScalar(x0.z, v0.z, t, tMax);
            if (Mathf.Abs(x) > 1e-6f || Mathf.Abs(y) > 1e-6f || Mathf.Abs(z) > 1e-6f)
            {
                anyActive = true;
            }
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Returns d with d * reference = target, its sign flipped to the w ≥ 0 half so the delta
        /// takes the short way round.
        /// </summary>
        private static Quaternion ShortestDelta(Quaternion target, Quaternion reference)
        {
            var d = target * Quaternion.Inverse(reference);
            if (d.w < 0f)
            {
                d = new Quaternion(-d.x, -d.y, -d.z, -d.w);
            }
            return NormalizeSafe(d);
        }

        /// <summary>
        /// Converts a quaternion to axis times angle. Example: 90° about Y, (0, 0.7071, 0, 0.7071),
        /// gives halfAngle π/4, s ≈ 2.2214 and result (0, 1.5708, 0).
        /// </summary>
        private static Vector3 LogRot(Quaternion q)
        {
            if (q.w < 0f)
            {
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            }

            var v = new Vector3(q.x, q.y, q.z);
            float vLen = v.magnitude;
            if (vLen < 1e-6f)
            {
                return Vector3.zero;
            }

            float halfAngle = Mathf.Atan2(vLen, Mathf.Clamp(q.w, -1f, 1f));
            float s = 2f * halfAngle / vLen;
            return v * s;
        }

        /// <summary>
        /// Inverse of LogRot. For (0, 1.5708, 0), half = 0.7854 and s ≈ 0.4502, giving y ≈ 0.7071
        /// and w ≈ 0.7071.
        /// </summary>
        private static Quaternion ExpRot(Vector3 rotVec)
        {
            float theta = rotVec.magnitude;
            if (theta < 1e-6f)
            {
                return Quaternion.identity;
            }

            float half = 0.5f * theta;
            float s = Mathf.Sin(half) / theta;
            return new Quaternion(rotVec.x * s, rotVec.y * s, rotVec.z * s, Mathf.Cos(half));
        }

        /// <summary>
        /// A degenerate near-zero quaternion becomes identity rather than dividing by almost zero.
        /// </summary>
        private static Quaternion NormalizeSafe(Quaternion q)
        {
            float mag = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (mag < 1e-7f)
            {
                return Quaternion.identity;
            }

            float inv = 1f / mag;
            return new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
        }

        /// <summary>
        /// Compares squared lengths so vectors already within the limit are returned without a
        /// square root.
        /// </summary>
        private static Vector3 ClampMagnitude(Vector3 v, float maxLen)
        {
            float sq = v.sqrMagnitude;
            if (sq <= maxLen * maxLen)
            {
                return v;
            }

            return v * (maxLen / Mathf.Sqrt(sq));
        }

        /// <summary>
        /// srcPos, srcVel, srcRot and srcAngVel are frozen by BeginTransition. in0 and start are
        /// set on the capture frame, and the X0/V0 pairs seed the decay. live and prevLive hold the
        /// last two recorded poses. Entries must be accessed by ref, since a copied struct would
        /// drop the updates.
        /// </summary>
        private struct BoneTrack
        {
            public Transform bone;
            public bool isHips;
            public bool trackPos;
            public bool trackPosYOnly;
            public bool clampMinY;
            public bool hasLive;
            public bool hasPrevLive;
            public Vector3 prevLivePos;
            public Quaternion prevLiveRot;
            public Vector3 livePos;
            public Vector3 liveVel;
            public Quaternion liveRot;
            public Vector3 liveAngVel;
            public Vector3 srcPos;
            public Vector3 srcVel;
            public Quaternion srcRot;
            public Vector3 srcAngVel;
            public Vector3 in0Pos;
            public Quaternion in0Rot;
            public Vector3 startPos;
            public Quaternion startRot;
            public Vector3 posX0;
            public Vector3 posV0;
            public Vector3 rotX0;
            public Vector3 rotV0;
        }

        /// <summary>
        /// The phase sequence runs Idle, then CaptureIn0 after BeginTransition, then
        /// CaptureIn1AndDecay after the first valid sample, then Decaying, and back to Idle.
        /// </summary>
        private enum Phase
        {
            Idle = 0,
            CaptureIn0 = 1,
            CaptureIn1AndDecay = 2,
            Decaying = 3,
        }
    }
}
