/*
 * Fits a two-legged skeleton's legs to a height field, given as a function of world x and z, after
 * the animation has posed the bones. Solve reads the current bones as the clip pose and leans the
 * hips and spine to the measured slope. It then runs any pivot step, builds a target and a world
 * rotation for each foot through Goal, lowers the hips by the larger drop either leg needs, and
 * bends each leg with a two-bone solve. Lock and smoothing state lives in each Leg and carries
 * between frames, and Solve adds its hip offset to the current hips position, so it runs once per
 * frame on a freshly animated pose. SetSolePoints must run first so heel and toe points exist, and
 * Reset clears the carried state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>Places Mixamo legs on the ground. They move with the hips and keep their rest turn.</summary>
    public sealed class LegPlacement
    {
        /// <summary>
        /// Bones, measured lengths, sole points and the state carried between frames for one leg;
        /// Goal fills its solved fields and Bend reads them to pose the bones.
        /// </summary>
        public sealed class Leg
        {
            /// <summary>
            /// Bend rotates upper and lower and sets the foot rotation; toe is only read, to place
            /// the toe tip.
            /// </summary>
            public readonly Transform upper, lower, foot, toe;

            /// <summary>
            /// Heel and toe-tip points in the local space of the foot and toe bones, set by
            /// SetSolePoints; until then both are zero and sit at the bone origins.
            /// </summary>
            public Vector3 heelLocal, toeLocal;

            /// <summary>
            /// Angle in degrees of the heel-to-tip line against the horizontal in the mesh's bind
            /// space, positive when the tip is higher.
            /// </summary>
            public float restTilt;

            /// <summary>
            /// Their sum is the full leg reach that Soft and Bend work against.
            /// </summary>
            public readonly float upperLength, lowerLength;
            /// <summary>
            /// Written by Goal: lift is the offset that rests the tilted sole on the ground, and
            /// stepAhead is the extra rise the look-ahead asked for on top of it.
            /// </summary>
            public float lift,     stepAhead;

            public Leg(Transform upper, Transform lower, Transform foot, Transform toe)
            {
                this.upper = upper; this.lower = lower; this.foot = foot; this.toe = toe;
                // Lengths come from the world positions at this moment, so a skeleton scaled later
                // keeps the old values.
                upperLength = Vector3.Distance(upper.position, lower.position);
                lowerLength = Vector3.Distance(lower.position, foot.position);
                // A zero-length bone would divide by zero in the law-of-cosines step of Bend, so
                // construction fails instead.
                if (upperLength < 0.0001f || lowerLength < 0.0001f)
                    throw new InvalidOperationException($"Leg {upper.name} has a zero-length bone.");
            }

            /// <summary>
            /// True from the first frame contact reaches 0.5 until it drops below 0.5; only Goal
            /// sets and clears it.
            /// </summary>
            public bool  planted;
            /// <summary>
            /// Caps how far ahead a swinging foot looks for rising ground; at infinity the cap is
            /// LookAhead, and at zero or below the look-ahead is off.
            /// </summary>
            public float landAhead = float.PositiveInfinity;
            /// <summary>
            /// Planned heel point when the foot planted; only its x and z pull the foot back, and a
            /// pivot step moves it.
            /// </summary>
            public Vector3 lockPoint;

            /// <summary>Sole direction at lock time.</summary>
            public Vector3 lockYawDir;
            /// <summary>
            /// 1 at plant and eased linearly to 0 over ReleaseSeconds after lift-off; its
            /// smoothstep sets how strongly the lock point and lock yaw still hold.
            /// </summary>
            public float lockWeight;

            /// <summary>
            /// State of Smooth: the smoothed value and its SmoothDamp velocity.
            /// </summary>
            public float offset, speed;
            /// <summary>
            /// False until the first Smooth call, which returns its input unchanged.
            /// </summary>
            bool  started;

            // Solved output.
            public Vector3 heel, toeTip, target, holdShift;
            /// <summary>
            /// Knee angles in degrees after and before the solve, 180 for a straight leg.
            /// </summary>
            public float   knee, clipKnee;
            public float footPitchDeg, footRollDeg, footPivotYawDeg;
            /// <summary>
            /// World rotation that Goal builds for the foot and Bend assigns.
            /// </summary>
            internal Quaternion footRotation;
            /// <summary>
            /// Hip-to-foot distance in the animated pose; Soft uses it so a leg the clip already
            /// stretches is not pulled shorter.
            /// </summary>
            internal float clipReach;
            /// <summary>
            /// Horizontal heel-to-toe direction after the yaw hold and turnout, or zero before the
            /// first solve; Bend turns the knee toward it only when its length is near one.
            /// </summary>
            internal Vector3 soleForward = Vector3.zero;
            /// <summary>
            /// Lower of the animated heel and toe heights above the floor; Bend lets the knee
            /// follow the sole less as this rises.
            /// </summary>
            internal float clipSoleHeight;

            /// <summary>
            /// lockPoint and the solved outputs keep their values, but with lockWeight at zero
            /// lockPoint has no effect on the next Solve.
            /// </summary>
            internal void Reset()
            {
                planted = false;
                lockWeight = 0f;
                lockYawDir = Vector3.zero;
                soleForward = Vector3.zero;
                footPivotYawDeg = 0f;
                started = false;
                speed = 0f;
                holdShift = Vector3.zero;
            }

            /// <summary>Smooths a value with separate rise and fall times.</summary>
            internal float Smooth(float value, float riseSeconds, float fallSeconds, float dt)
            {
                // The first call starts at the input, so there is no ease-in from zero.
                if (!started) { started = true; offset = value; speed = 0f; return value; }
                // Goal passes a zero rise time for a planted foot, so a planted foot's lift jumps
                // up at once while a fall is still damped.
                float time = value > offset ? riseSeconds : fallSeconds;
                // A time of zero or less snaps to the value and clears the velocity, so a later
                // damped phase starts at rest.
                if (time <= 0f) { offset = value; speed = 0f; }
                else offset = Mathf.SmoothDamp(offset, value, ref speed, time, float.PositiveInfinity, dt);
                return offset;
            }
        }

        /// <summary>
        /// hips is moved and tilted; spine may be null, and then the spine lean, roll and blend are
        /// skipped.
        /// </summary>
        public readonly Transform  root, hips, spine;
        public readonly Leg left, right;

        /// <summary>
        /// Ground height at a world x and z; each Solve calls it for dozens of points.
        /// </summary>
        readonly Func<float, float, float> ground;

        /// <summary>
        /// When set, the turnout limit in Goal blends in over ReleaseSeconds; when cleared, it
        /// blends out the same way.
        /// </summary>
        public bool LimitWalkTurnout;
        /// <summary>
        /// Puts both soles on the ground with no swing height, tilts them to the animated
        /// heel-to-toe slope and skips lift smoothing; it also counts as support for the fast hip
        /// drop.
        /// </summary>
        public bool GroundBothFeetToFloor;

        /// <summary>
        /// Set by SetFlourishFoot and kept until it is called again or Reset.
        /// </summary>
        float flourishLiftLeft, flourishLiftRight;
        Vector3 flourishOffsetLeft, flourishOffsetRight;
        /// <summary>
        /// Extra lift per foot, added to the pivot and flourish lift in Goal.
        /// </summary>
        float transitionStepLiftLeft, transitionStepLiftRight;

        /// <summary>
        /// Half the sole width in meters, used for the roll and curb samples; roll is measured over
        /// twice this, 0.09.
        /// </summary>
        const float SoleHalfWidth = 0.045f;
        /// <summary>
        /// SoleSlope writes heel and tip to indexes 0 and 4 directly, so this count and those
        /// indexes go together.
        /// </summary>
        const int SoleSamples = 5;
        /// <summary>
        /// Scratch buffer reused by every SoleSlope call.
        /// </summary>
        readonly float[] soleGround = new float[SoleSamples];

        /// <summary>Height of the floor above the root, subtracted from the clip's sole heights.</summary>
        public float Floor;

        /// <summary>
        /// Largest hip lowering in meters; Drop asks for exactly this when a target is out of
        /// horizontal reach.
        /// </summary>
        public float MaxHipDrop       = 0.25f;
        /// <summary>
        /// Fraction of full leg length at which Bend starts to ease the reach toward full length;
        /// it is also the least reach Soft returns.
        /// </summary>
        public float SoftStart        = 0.94f;
        /// <summary>
        /// Clamps for foot pitch and for the measured forward slopes; Step also caps its local
        /// slope at the tangent of this.
        /// </summary>
        public float MaxPitchDegrees  = 30f;
        /// <summary>
        /// Clamp for foot roll and for the measured side slope.
        /// </summary>
        public float MaxRollDegrees   = 20f;

        /// <summary>
        /// Most yaw a locked foot is held against the animation, before strength scales it.
        /// </summary>
        public float MaxPivotYawHoldDeg     = 55f;
        /// <summary>
        /// Turn in degrees away from the lock yaw that starts a pivot step while both feet stand.
        /// </summary>
        public float PivotStepThresholdDeg  = 28f;
        /// <summary>
        /// Pivot step time in seconds, never taken below 0.08.
        /// </summary>
        public float PivotStepDuration  = 0.22f;
        /// <summary>
        /// Peak height of the pivot step's half-sine lift.
        /// </summary>
        public float PivotStepLiftMeters    = 0.055f;
        /// <summary>
        /// Outward toe turn in degrees that Goal allows while the turnout limit is on.
        /// </summary>
        public float MaxWalkTurnoutDegrees = 6.5f;

        /// <summary>
        /// Share of the forward slope used as lean when no lean is given; at 20° this gives 5°,
        /// plus 1.4° from the part above 10°, so 6.4° in all.
        /// </summary>
        public float AutoSlopeLeanShare    = 0.25f;
        /// <summary>
        /// Share of the side slope used to roll the spine the other way.
        /// </summary>
        public float AutoSlopeRollShare    = 0.16f;
        /// <summary>
        /// Stride shrink per degree of forward slope above 4°; 12° gives 1 - 8 × 0.015 = 0.88, and
        /// the scale never goes below 0.72.
        /// </summary>
        public float AutoSlopeStrideCompression = 0.015f;

        /// <summary>
        /// Time for a released lock and for the turnout limit to fade.
        /// </summary>
        public float ReleaseSeconds   = 0.15f;
        /// <summary>
        /// SmoothDamp time of the hip offset; a supported drop uses at most 0.035 s.
        /// </summary>
        public float HipSeconds       = 0.14f;
        /// <summary>
        /// Rise time of a swinging foot's lift.
        /// </summary>
        public float SwingRiseSeconds = 0.05f;
        /// <summary>
        /// Fall time of the lift for a foot whose lock has fully faded.
        /// </summary>
        public float SwingFallSeconds = 0.14f;
        /// <summary>
        /// Fall time of the lift for a foot that is still partly locked.
        /// </summary>
        public float PlantFallSeconds = 0.04f;

        /// <summary>
        /// Farthest distance a swinging foot looks ahead for rising ground.
        /// </summary>
        public float LookAhead = 0.6f;
        /// <summary>
        /// Distance ahead up to which Step counts a rise fully; the weight fades to nothing at
        /// LookAhead.
        /// </summary>
        public float StepNear = 0.1f;
        /// <summary>
        /// Number of points Step samples between the foot and its look-ahead distance.
        /// </summary>
        public int StepSamples = 12;
        /// <summary>
        /// Height above the floor at which a free foot stops following the ground's pitch and roll;
        /// at 0.03 m it follows half.
        /// </summary>
        public float PitchNear    = 0.06f;

        /// <summary>Slopes and roughness measured by the last <see cref="Solve"/>.</summary>
        public float AppliedSlopeDeg      { get; private set; }
        /// <summary>
        /// Clamped side slope at the root, measured on every Solve even when no roll is applied.
        /// </summary>
        public float AppliedSideSlopeDeg  { get; private set; }
        /// <summary>
        /// Clamped slope from the root to the ground 0.88 m ahead.
        /// </summary>
        public float AppliedAheadSlopeDeg { get; private set; }

        /// <summary>Largest deviation of a sampled ground point ahead from the chord around it.</summary>
        public float AppliedTerrainRoughnessMeters { get; private set; }
        /// <summary>
        /// Lean in degrees applied this frame, either given or derived from the slope.
        /// </summary>
        public float AppliedSpineLeanDeg   { get; private set; }
        /// <summary>
        /// Stride scale used this frame after slope compression.
        /// </summary>
        public float AppliedStrideScale   { get; private set; } = 1f;
        /// <summary>
        /// Count of pivot steps started since the last Reset.
        /// </summary>
        public int PivotStepsTaken      { get; private set; }
        /// <summary>
        /// Lift of the pivot step under way this frame, 0 when none is running.
        /// </summary>
        public float ActivePivotStepLiftMeters { get; private set; }

        /// <summary>
        /// Smoothed hip offset, zero or less, added to the hips on each Solve; Reset leaves it, but
        /// the next Solve restarts it at the new drop.
        /// </summary>
        float hipOffset, hipSpeed;
        bool  hipStarted;

        public float HipOffset => hipOffset;

        /// <summary>
        /// Eased 0-to-1 weight of the turnout limit, stepped by MoveTowards.
        /// </summary>
        float walkTurnoutWeight;
        bool  walkTurnoutStarted;

        /// <summary>
        /// pivotStepLeg is -1 with no step, 0 for left and 1 for right; lastPivotLeg picks the
        /// other leg when both trigger together, so the first such tie goes to the left.
        /// </summary>
        int   pivotStepLeg = -1, lastPivotLeg = 1;
        /// <summary>
        /// Progress of the pivot step from 0 to 1.
        /// </summary>
        float pivotStepT;
        /// <summary>
        /// Lock point and lock yaw at the start of the step, the values the step eases away from.
        /// </summary>
        Vector3 pivotStartPos, pivotStartDir;

        public LegPlacement(Transform root, Transform hips, Transform spine,
            Leg left, Leg right, Func<float, float, float> ground)
        {
            this.root = root; this.hips = hips; this.spine = spine; this.left = left; this.right = right;
            // ground must exist because every Solve samples it; the bones are stored as given.
            this.ground = ground ?? throw new ArgumentNullException(nameof(ground));
        }

        /// <summary>
        /// Negative lifts become zero. A lift above 0.002 or any nonzero offset keeps that foot
        /// from planting in Solve.
        /// </summary>
        public void SetFlourishFoot(float leftLiftMeters, Vector3 leftOffsetWorld, float rightLiftMeters, Vector3 rightOffsetWorld)
        {
            flourishLiftLeft = Mathf.Max(0f, leftLiftMeters);
            flourishLiftRight = Mathf.Max(0f, rightLiftMeters);
            flourishOffsetLeft = leftOffsetWorld;
            flourishOffsetRight = rightOffsetWorld;
        }

        /// <summary>
        /// Negative values become zero; the lift lasts until it is set again or Reset.
        /// </summary>
        public void SetTransitionStepLift(float leftMeters, float rightMeters)
        {
            transitionStepLiftLeft = Mathf.Max(0f, leftMeters);
            transitionStepLiftRight = Mathf.Max(0f, rightMeters);
        }

        /// <summary>
        /// Clears all lock, smoothing, pivot and flourish state so the next Solve starts from the
        /// pose as animated; tuning fields and both mode flags keep their values.
        /// </summary>
        public void Reset()
        {
            left.Reset();
            right.Reset();
            transitionStepLiftLeft = transitionStepLiftRight = 0f;
            hipStarted = false;
            walkTurnoutStarted = false;
            walkTurnoutWeight = 0f;
            pivotStepLeg = -1;
            pivotStepT = 0f;
            AppliedSlopeDeg = 0f; AppliedSideSlopeDeg = 0f; AppliedAheadSlopeDeg = 0f;
            AppliedTerrainRoughnessMeters = 0f;
            PivotStepsTaken = 0;
            ActivePivotStepLiftMeters = 0f;
            flourishLiftLeft = 0f;
            flourishLiftRight = 0f;
            flourishOffsetLeft = Vector3.zero;
            flourishOffsetRight = Vector3.zero;
        }

        /// <summary>Finds the heel and toe tip of each sole from the vertices skinned mostly to the foot and toe bones.</summary>
        public void SetSolePoints(SkinnedMeshRenderer body, float band = 0.015f)
        {
            // Vertices, weights and bindposes are in the mesh's bind space and share its vertex
            // and bone order; bones maps those bone indexes to transforms.
            Mesh mesh = body.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] bindposes = mesh.bindposes;
            Transform[] bones = body.bones;

            foreach (var leg in new[] { left, right })
            {
                // Bone indexes in the weights refer to this array, so the leg's own foot and toe
                // transforms must appear in it.
                int footIndex = Array.IndexOf(bones, leg.foot);
                int toeIndex = Array.IndexOf(bones, leg.toe);
                if (footIndex < 0 || toeIndex < 0)
                    throw new InvalidOperationException($"{body.name} is not skinned to {leg.foot.name} and {leg.toe.name}.");

                var footVertices = new List<Vector3>();
                var toeVertices = new List<Vector3>();
                // Unity sorts bone weights largest first, so boneIndex0 is the bone that moves a
                // vertex most; a vertex led by any other bone is ignored.
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (weights[i].boneIndex0 == footIndex) footVertices.Add(vertices[i]);
                    else if (weights[i].boneIndex0 == toeIndex) toeVertices.Add(vertices[i]);
                }

                // Without foot vertices there is no heel, so the leg fails; missing toe vertices
                // fall back to the foot's.
                if (footVertices.Count == 0)
                    throw new InvalidOperationException($"No vertex of {body.name} follows {leg.foot.name} most.");

                // Lowest vertex height of foot and toe in mesh space; everything within band above
                // it counts as sole.
                float low = Mathf.Min(footVertices.Min(v => v.y),
                                      toeVertices.Count > 0 ? toeVertices.Min(v => v.y) : float.MaxValue);

                // Inverse bind poses give the bone origins in mesh space; the foot-to-toe
                // direction, flattened and normalized, orders the sole vertices from back to
                // front.
                Vector3 along = bindposes[toeIndex].inverse.MultiplyPoint3x4(Vector3.zero)
                              - bindposes[footIndex].inverse.MultiplyPoint3x4(Vector3.zero);
                along.y = 0f;
                along.Normalize();

                // The heel is the rearmost sole vertex of the foot.
                Vector3 heelPoint = footVertices.Where(v => v.y < low + band)
                                                .OrderBy(v => Vector3.Dot(v, along))
                                                .First();

                // The tip is the frontmost sole vertex of the toe, or of the foot when the toe has
                // none in the band; with band 0.015, only vertices within 1.5 cm of the lowest
                // count.
                List<Vector3> toeSole = toeVertices.Where(v => v.y < low + band).ToList();
                IEnumerable<Vector3> tipCandidates = toeSole.Count > 0
                    ? toeSole
                    : footVertices.Where(v => v.y < low + band);
                Vector3 tipPoint = tipCandidates.OrderByDescending(v => Vector3.Dot(v, along)).First();

                // Bind poses take mesh-space points into each bone's local space, so
                // TransformPoint makes the points follow the bones at runtime.
                leg.heelLocal = bindposes[footIndex].MultiplyPoint3x4(heelPoint);
                leg.toeLocal = bindposes[toeIndex].MultiplyPoint3x4(tipPoint);

                float run = new Vector2(tipPoint.x - heelPoint.x, tipPoint.z - heelPoint.z).magnitude;
                // Run is floored at 0.0001 so that a heel and tip on one vertical line still give
                // an angle.
                leg.restTilt = Mathf.Atan2(tipPoint.y - heelPoint.y, Mathf.Max(run, 0.0001f)) * Mathf.Rad2Deg;
            }
        }

        /// <summary>Places both feet on the ground, lowers the hips so they reach and bends the knees.</summary>
        /// <param name="dt"><see cref="Time.deltaTime"/></param>
        /// <param name="strideScale">Scales the horizontal foot offsets from the root along the forward direction.</param>
        /// <param name="leanDegrees">Forward lean around the right axis; 0 lets the slope choose it.</param>
        /// <param name="blendWeight">Blend between the animated pose and the solved pose.</param>
        public void Solve(float dt, float contactLeft, float contactRight, float strideScale = 1f, float leanDegrees = 0f, float blendWeight = 1f)
        {
            // Damps the clip's swing height when the ground under the foot rises.
            float DampStepSwing(float clipHeight, float stepRise)
            {
                // Rises up to 0.04 keep the clip's full swing height; past that, the kept share
                // falls linearly to 0.25 at 0.14, so a rise of 0.09 keeps 0.625.
                if (stepRise <= 0.04f)
                    return clipHeight;

                float holdAmount = Mathf.Lerp(1.0f, 0.25f,
                                              Mathf.Clamp01((stepRise - 0.04f) / 0.10f));

                return clipHeight * holdAmount;
            }

            // With no hips or a near-zero blend, the pose and all carried state stay untouched.
            if (hips == null || blendWeight <= 0.0001f) return;

            // Keep the animated pose to blend back to.
            bool snap = blendWeight < 0.9999f;
            // The animated pose is stored only when it will be partly blended back; at full weight
            // the solved pose is kept as it is.
            Vector3 hipPosition = snap ? hips.position : default;
            Quaternion hipRotation = snap && spine != null ? spine.rotation : default;
            Quaternion hipsRotation = snap ? hips.rotation : default;
            Quaternion upperL = snap ? left.upper.rotation : default;
            Quaternion lowerL = snap ? left.lower.rotation : default;
            Quaternion footL  = snap ? left.foot.rotation : default;
            Quaternion upperR = snap ? right.upper.rotation : default;
            Quaternion lowerR = snap ? right.lower.rotation : default;
            Quaternion footR  = snap ? right.foot.rotation : default;

            var up = Vector3.up;

            // Blend the walk turnout limit in and out over ReleaseSeconds.
            float turnoutTarget = LimitWalkTurnout ? 1f : 0f;
            // On the first Solve, or with no elapsed time, the weight jumps straight to its
            // target.
            if (!walkTurnoutStarted || dt <= 0.00001f)
            {
                walkTurnoutWeight = turnoutTarget;
                walkTurnoutStarted = true;
            }
            else
            {
                walkTurnoutWeight = Mathf.MoveTowards(walkTurnoutWeight,
                                                      turnoutTarget,
                                                      dt / Mathf.Max(0.0001f, ReleaseSeconds));
            }

            // Smoothstep of the turnout weight.
            float turnoutBlend = walkTurnoutWeight * walkTurnoutWeight
                               * (3f - 2f * walkTurnoutWeight);

            Vector3 rootPosition = root.position;
            // Root forward flattened onto the ground plane; all look-ahead sampling runs along it.
            Vector3 forward = Vector3.ProjectOnPlane(root.forward, up).normalized;

            // Sideways axis.
            Vector3 lateral = Vector3.Cross(up, forward).normalized;

            float lean = leanDegrees;

            // Forward slope from two samples around the root.
            float fwdSlopeDeg = 0f;
            // Heights a quarter meter ahead and behind give the slope over 0.5 m: a difference of
            // 0.1 gives atan(0.2), about 11.3°.
            float gF = ground(rootPosition.x + forward.x * 0.25f,
                              rootPosition.z + forward.z * 0.25f);
            float gB = ground(rootPosition.x - forward.x * 0.25f,
                              rootPosition.z - forward.z * 0.25f);
            fwdSlopeDeg = Mathf.Clamp(
                Mathf.Atan2(gF - gB, 0.5f) * Mathf.Rad2Deg,
                -MaxPitchDegrees, MaxPitchDegrees);

            // Without an explicit lean, lean into the slope.
            if (Mathf.Abs(lean) <= 0.001f
                && AutoSlopeLeanShare > 0.0001f
                && Mathf.Abs(fwdSlopeDeg) > 1f)
            {
                // Only a near-zero given lean and a slope steeper than 1° start the automatic
                // lean; each degree of slope past 10° adds 0.14° more.
                float excessSlopeDeg = Mathf.Max(
                    0f,
                    Mathf.Abs(fwdSlopeDeg) - 10f) * 0.14f;

                lean = fwdSlopeDeg * AutoSlopeLeanShare
                     + Mathf.Sign(fwdSlopeDeg) * excessSlopeDeg;
            }

            var sideDeg = 0f;
            // The spine rolls only when no lean is given and the side slope passes 1°; a 10° side
            // slope rolls it 1.6° the other way at the default share.
            if (Mathf.Abs(leanDegrees) <= 0.001f && AutoSlopeRollShare > 0.0001f)
            {
                float gl = ground(rootPosition.x + lateral.x * 0.25f,
                                  rootPosition.z + lateral.z * 0.25f);
                float gr = ground(rootPosition.x - lateral.x * 0.25f,
                                  rootPosition.z - lateral.z * 0.25f);
                float rawSide = Mathf.Clamp(
                    Mathf.Atan2(gl - gr, 0.5f) * Mathf.Rad2Deg,
                    -MaxRollDegrees,
                    MaxRollDegrees);

                AppliedSideSlopeDeg = rawSide;

                if (Mathf.Abs(rawSide) > 1f)
                    sideDeg = -rawSide * AutoSlopeRollShare;
            }
            else
            {
                // Without an automatic roll, the side slope is still measured for
                // AppliedSideSlopeDeg.
                float gl = ground(rootPosition.x + lateral.x * 0.25f,
                                  rootPosition.z + lateral.z * 0.25f);
                float gr = ground(rootPosition.x - lateral.x * 0.25f,
                                  rootPosition.z - lateral.z * 0.25f);
                AppliedSideSlopeDeg = Mathf.Clamp(
                    Mathf.Atan2(gl - gr, 0.5f) * Mathf.Rad2Deg,
                    -MaxRollDegrees,
                    MaxRollDegrees);
            }

            // Sample the ground ahead to measure slope and roughness.
            float groundAtCentre = ground(rootPosition.x, rootPosition.z);

            // Together with the centre sample, these give five heights along forward, at 0, 0.22,
            // 0.44, 0.66 and 0.88 m, for the slope ahead and three chord checks.
            float aheadPoint = 0.22f;

            float groundNearAhead = ground(
                rootPosition.x + forward.x * aheadPoint,
                rootPosition.z + forward.z * aheadPoint);

            float groundFarAhead = ground(
                rootPosition.x + forward.x * 0.44f,
                rootPosition.z + forward.z * 0.44f);

            float groundPitchPoint = ground(
                rootPosition.x + forward.x * 0.66f,
                rootPosition.z + forward.z * 0.66f);

            float groundSlopePoint = ground(
                rootPosition.x + forward.x * 0.88f,
                rootPosition.z + forward.z * 0.88f);

            AppliedAheadSlopeDeg = Mathf.Clamp(
                Mathf.Atan2(
                    groundSlopePoint - groundAtCentre,
                    0.88f)
                * Mathf.Rad2Deg,
                -MaxPitchDegrees,
                MaxPitchDegrees);

            // Each roughness is the gap between a sample and the midpoint of its neighbours: a
            // 0.03 m bump at 0.44 on flat ground gives 0.03 on the overall chord and 0.015 on the
            // two shorter ones.
            float roughOverall = Mathf.Abs(
                groundFarAhead - 0.5f * (groundAtCentre + groundSlopePoint));

            float roughNear = Mathf.Abs(
                groundNearAhead
                - Mathf.Lerp(
                    groundAtCentre,
                    groundFarAhead,
                    0.5f));

            float roughFar = Mathf.Abs(
                groundPitchPoint
                - Mathf.Lerp(
                    groundFarAhead,
                    groundSlopePoint,
                    0.5f));

            AppliedTerrainRoughnessMeters =
                Mathf.Max(
                    roughOverall,
                    Mathf.Max(
                        roughNear,
                        roughFar));

            // Replaced by the slope-compressed value before Goal is called, and Goal reads it at
            // call time.
            float effectiveStrideScale = strideScale;

            // Builds one foot's target position and world rotation from its animated pose. In
            // order, it applies the stride and flourish offsets, the pull back to the lock point,
            // the lock yaw hold and the turnout limit. It then takes sole pitch and roll from the
            // ground and finds a lift that keeps the tilted heel and toe on or above the ground or
            // their swing heights. pivotStepLift carries the pivot, flourish and transition lifts
            // together.
            void Goal(Leg leg, float contact, float pivotStepLift,
                      Vector3 flourishOffset, float flourishLift)
            {
                // Clip values are read before anything moves, so Soft and Bend can compare against
                // the animated pose.
                leg.clipKnee   = KneeAngle(leg);
                leg.clipReach  = Vector3.Distance(leg.upper.position, leg.foot.position);
                // heelNow starts at the foot bone origin, the point the final target places, while
                // heelLivesTo and toeLivesTo are the world sole points.
                Vector3 heelNow = leg.foot.position;
                Vector3 heelLivesTo = leg.foot.TransformPoint(leg.heelLocal);
                Vector3 toeLivesTo = leg.toe.TransformPoint(leg.toeLocal);
                // Sole heights above the root plus Floor in the clip; the lower of the two is the
                // clip's sole height.
                float heelH     = heelLivesTo.y - rootPosition.y - Floor;
                float toeH      = toeLivesTo.y  - rootPosition.y - Floor;
                leg.clipSoleHeight = Mathf.Min(heelH, toeH);
                leg.footRotation = leg.foot.rotation;

                // Stride scaling and flourish offset.
                Vector3 hold = forward * ((effectiveStrideScale - 1f)
                             * Vector3.Dot(heelNow - rootPosition, forward))
                             + flourishOffset;

                // hold moves the foot along forward in proportion to its distance ahead of the
                // root: a stride scale of 0.88 pulls a foot 0.3 m ahead back by 0.036 m.
                Vector3 planned    = heelLivesTo + hold;
                Vector3 soleAxis = Vector3.ProjectOnPlane(toeLivesTo - heelLivesTo, up);
                float soleAxisLength = soleAxis.magnitude;
                // Falls back to root forward when the sole points almost straight up or down.
                Vector3 direction = soleAxisLength > 0.0001f
                                  ? soleAxis / soleAxisLength : forward;

                // Lock the foot where it plants.
                bool planting = contact >= 0.5f;
                // Planting records the planned heel point and sole direction once, on the first
                // frame with contact of 0.5 or more.
                if (planting && !leg.planted)
                {
                    leg.planted    = true;
                    leg.lockPoint  = planned;
                    leg.lockYawDir = direction;
                    leg.lockWeight = 1f;
                }
                else if (!planting && leg.planted)
                    leg.planted = false;

                // Release the lock over ReleaseSeconds.
                if (!leg.planted)
                {
                    // A free lock fades linearly; at 0.15 s and 60 fps this takes nine frames.
                    leg.lockWeight = Mathf.MoveTowards(leg.lockWeight, 0f,
                                                      dt / Mathf.Max(0.0001f, ReleaseSeconds));
                }

                // Smoothstep of the lock weight; the pull toward lockPoint is horizontal only, so
                // the height still comes from the ground below.
                float strength = leg.lockWeight * leg.lockWeight * (3f - 2f * leg.lockWeight);
                leg.holdShift = new Vector3((leg.lockPoint.x - planned.x) * strength,
                                            0f,
                                            (leg.lockPoint.z - planned.z) * strength);
                hold += leg.holdShift;
                // All three points move together, so the sole keeps its shape.
                heelNow += hold; heelLivesTo += hold; toeLivesTo += hold;

                // While locked, the foot keeps its locked yaw, turning about the heel.
                float pivotYawDeg = 0f;
                // Holds the planted sole's yaw against the clip's turning, at most
                // MaxPivotYawHoldDeg and faded by strength; the turn is about the heel point, so
                // the heel stays put.
                if (strength > 0.0001f && leg.lockYawDir.sqrMagnitude > 0.5f)
                {
                    pivotYawDeg = Mathf.Clamp(
                        Vector3.SignedAngle(direction, leg.lockYawDir, up),
                        -MaxPivotYawHoldDeg,
                        MaxPivotYawHoldDeg) * strength;

                    if (Mathf.Abs(pivotYawDeg) > 0.001f)
                    {
                        Quaternion yawQ = Quaternion.AngleAxis(pivotYawDeg, up);
                        heelNow       = heelLivesTo + yawQ * (heelNow - heelLivesTo);
                        toeLivesTo     = heelLivesTo + yawQ * (toeLivesTo     - heelLivesTo);
                        leg.footRotation = yawQ * leg.footRotation;
                    }
                }
                leg.footPivotYawDeg = pivotYawDeg;

                // Limit outward turn of the foot while walking.
                soleAxis = Vector3.ProjectOnPlane(toeLivesTo - heelLivesTo, up);
                // The sole axis is recomputed after the yaw hold, so the turnout check sees the
                // held direction.
                if (turnoutBlend > 0.0001f && soleAxis.sqrMagnitude > 1e-8f)
                {
                    bool isLeft = ReferenceEquals(leg, this.left);
                    // sourceYaw is the outward turn of the toe on either side; the sign flips for
                    // the left foot.
                    float sourceYaw = isLeft
                        ? -Vector3.SignedAngle(forward, soleAxis, up)
                        : Vector3.SignedAngle(forward, soleAxis, up);

                    if (sourceYaw > MaxWalkTurnoutDegrees)
                    {
                        // Turn past the limit is cut back to the limit plus 6 % of the excess, at
                        // most 1.5°: a 10° turnout against 6.5° is allowed 6.71°, so 3.29° is
                        // turned inward, and the thigh turns 30 % of that.
                        float allowedYaw = MaxWalkTurnoutDegrees
                                         + Mathf.Min(1.5f, (sourceYaw - MaxWalkTurnoutDegrees) * 0.06f);
                        float turnYaw    = (sourceYaw - allowedYaw) * (isLeft ? 1f : -1f) * turnoutBlend;
                        Quaternion turq  = Quaternion.AngleAxis(turnYaw, up);
                        heelNow            = heelLivesTo + turq * (heelNow - heelLivesTo);
                        toeLivesTo            = heelLivesTo + turq * (toeLivesTo     - heelLivesTo);
                        leg.footRotation  = turq * leg.footRotation;
                        leg.upper.rotation = Quaternion.AngleAxis(turnYaw * 0.3f, up) * leg.upper.rotation;
                    }
                }

                // Final horizontal sole direction, kept in the leg for the knee direction in Bend.
                Vector3 soleForward = Vector3.ProjectOnPlane(toeLivesTo - heelLivesTo, up);
                float solea = soleForward.magnitude;
                soleForward = solea > 0.0001f ? soleForward / solea : forward;
                leg.soleForward = soleForward;

                // Ground under heel and toe.
                float heelGround = ground(heelLivesTo.x, heelLivesTo.z);
                // Heel and toe ground heights set the pitch end points and the lift targets below.
                float toeGround = ground(toeLivesTo.x, toeLivesTo.z);

                // Free means the lock has fully faded; a foot still fading counts as locked for
                // pitch gating, swing extras and smoothing.
                bool freeTarget = leg.lockWeight <= 0f;

                // Pitch comes from the flattest line that keeps the sampled ground under the sole,
                // with the sole length floored at 0.05.
                float pitch = Mathf.Clamp(
                    Mathf.Atan(SoleSlope(heelLivesTo, soleForward, Mathf.Max(solea, 0.05f), heelGround, toeGround))
                    * Mathf.Rad2Deg,
                    -MaxPitchDegrees, MaxPitchDegrees);

                // A free foot follows the ground only close to it.
                float pitchGate = Mathf.Max(freeTarget
                                  ? 1f - Mathf.Clamp01(Mathf.Min(heelH, toeH) / PitchNear)
                                  : 1f, leg.lockWeight);
                // A locked foot follows the ground fully; a free one follows less as its lowest
                // sole point rises, down to none at PitchNear, but never less than its lock
                // weight.
                pitch *= pitchGate;

                // A lifted flourish foot points its toe down.
                if (flourishLift > 0.02f)
                {
                    // Above 0.02 m of flourish lift the toe tips down, reaching 12° at 0.16 m; at
                    // 0.09 m it is 6°.
                    float flourishPitch = Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((flourishLift - 0.02f) / 0.14f)) * -12f;
                    pitch = Mathf.Clamp(pitch + flourishPitch, -MaxPitchDegrees, MaxPitchDegrees);
                }

                Vector3 sideAxis = Vector3.Cross(up, soleForward).normalized;
                Vector3 soleCenter = 0.5f * (heelLivesTo + toeLivesTo);
                float centre = ground(soleCenter.x, soleCenter.z);
                float inner = ground(soleCenter.x - sideAxis.x * SoleHalfWidth,
                                     soleCenter.z - sideAxis.z * SoleHalfWidth);
                float outer = ground(soleCenter.x + sideAxis.x * SoleHalfWidth,
                                     soleCenter.z + sideAxis.z * SoleHalfWidth);

                // Roll is the ground slope across the sole over 0.09 m, gated like pitch.
                float roll = Mathf.Clamp(Mathf.Atan2(outer - inner, 2f * SoleHalfWidth) * Mathf.Rad2Deg,
                                         -MaxRollDegrees,
                                         MaxRollDegrees) * pitchGate;

                // neededLift raises the foot where the ground at an edge is higher than the rolled
                // sole line through the centre sample.
                float half = Mathf.Sin(roll * Mathf.Deg2Rad) * SoleHalfWidth;
                float neededLift = Mathf.Max(0f, Mathf.Max(inner - (centre - half),
                                                           outer - (centre + half)));

                leg.footPitchDeg = pitch;
                leg.footRollDeg  = roll;

                // Pitch turns the sole about its side axis, then roll turns it about its forward
                // axis.
                Quaternion soleTurn = Quaternion.FromToRotation(
                    soleForward, Quaternion.AngleAxis(-pitch, sideAxis) * soleForward);

                Quaternion soleTilt = Mathf.Abs(roll) > 0.001f
                    ? Quaternion.AngleAxis(roll, soleForward) * soleTurn
                    : soleTurn;

                // Change in heel and toe heights from this turn.
                float heelDelta = (soleTilt * (heelLivesTo - heelNow)).y;
                // Heights of the heel and toe points above the foot bone origin after tilting;
                // subtracting them from a ground target gives the bone height that puts that point
                // on it.
                float toeDelta  = (soleTilt * (toeLivesTo - heelNow)).y;

                // Clip heights below the floor count as zero swing.
                float heelCarry = Mathf.Max(0f, heelH);
                float toeCarry  = Mathf.Max(0f, toeH);

                // Rise of the ground under the feet relative to the root.
                float rootGround = ground(rootPosition.x, rootPosition.z);

                // Only ground above the root's ground counts as a step rise.
                float rise = Mathf.Max(0f, heelGround - rootGround);
                float settle = Mathf.Max(0f, toeGround  - rootGround);

                float heelSwing = GroundBothFeetToFloor ? 0f : DampStepSwing(heelCarry, rise);
                float settleSwing = GroundBothFeetToFloor ? 0f : DampStepSwing(toeCarry, settle);

                // Extra toe clearance for a free foot walking uphill.
                float uphillLift =
                    freeTarget
                    && fwdSlopeDeg > 4f
                    && settleSwing > 0.015f
                        ? Mathf.Sin(fwdSlopeDeg * Mathf.Deg2Rad)
                          * Mathf.Clamp01(settleSwing / 0.12f)
                          * 0.032f
                        : 0f;

                // The uphill extra at a 10° slope and 0.06 m toe swing is sin 10° × 0.5 × 0.032,
                // about 0.0028 m.
                float toeTarget = toeGround + settleSwing + uphillLift;

                // A free toe clears a curb just ahead of it.
                if (freeTarget && toeCarry > 0.008f)
                {
                    // Ground more than 0.05 m higher one half-width ahead of a lifted toe raises
                    // the toe target onto it, plus its damped swing and 0.02 m, in full once the
                    // toe is 0.04 m up.
                    float curb = ground(toeLivesTo.x + soleForward.x * SoleHalfWidth,
                                        toeLivesTo.z + soleForward.z * SoleHalfWidth);
                    if (curb - toeGround > 0.05f)
                    {
                        float curbWeight = Mathf.Clamp01(toeCarry / 0.04f);
                        float curbTarget = curb
                                         + (DampStepSwing(toeCarry,
                                                          Mathf.Max(0f, curb - rootGround)) + 0.02f)
                                         * curbWeight;
                        toeTarget = Mathf.Max(toeTarget, curbTarget);
                    }
                }

                // The bone rises to whichever of heel and toe needs more, so neither dips below
                // its target; natural is an offset from the foot bone's current height.
                float natural = Mathf.Max(heelGround + heelSwing - heelDelta,
                                          toeTarget - toeDelta)
                              + neededLift + pivotStepLift - heelNow.y;

                // Both feet flat on the floor: tilt the sole to the heel-to-toe slope as well.
                if (GroundBothFeetToFloor)
                {
                    float slopeAngle = Mathf.Atan2(
                        toeLivesTo.y - heelLivesTo.y,
                        Mathf.Max(solea, 0.05f)) * Mathf.Rad2Deg;

                    // Animated slopes of 0.5° or less are left alone; larger ones are clamped to
                    // 22°, and the heights are recomputed without swing.
                    if (Mathf.Abs(slopeAngle) > 0.5f)
                    {
                        Quaternion groundTurn = Quaternion.AngleAxis(
                            Mathf.Clamp(slopeAngle, -22f, 22f), sideAxis);

                        soleTilt = groundTurn * soleTilt;

                        heelDelta = (soleTilt * (heelLivesTo - heelNow)).y;
                        toeDelta = (soleTilt * (toeLivesTo - heelNow)).y;

                        natural = Mathf.Max(heelGround - heelDelta,
                                            toeGround - toeDelta)
                                + neededLift
                                - heelNow.y;
                    }
                }

                // A swinging foot looks ahead for rising ground.
                bool swingFuture = !leg.planted;
                // Only an unplanted foot looks ahead, up to LookAhead capped by landAhead, and its
                // swing damping then counts the rise ahead as well.
                float look = Mathf.Min(LookAhead, Mathf.Max(0f, leg.landAhead));
                float reachHeel = swingFuture && look > 0.01f ? Step(heelLivesTo, look) : 0f;
                float reachSettle = swingFuture && look > 0.01f ? Step(toeLivesTo,     look) : 0f;
                float targetHeelSwing = DampStepSwing(heelCarry, rise + Mathf.Max(0f, reachHeel));
                float targetSettleSwing = DampStepSwing(toeCarry, settle + Mathf.Max(0f, reachSettle));

                float target = swingFuture && look > 0.01f
                    ? Mathf.Max(heelGround + reachHeel + targetHeelSwing - heelDelta,
                                toeGround  + reachSettle + targetSettleSwing - toeDelta)
                      + pivotStepLift
                      - heelNow.y
                    : natural;

                // The look-ahead only adds height and fades out with lock strength, so a fully
                // locked foot uses natural.
                target = natural + Mathf.Max(0f, target - natural) * (1f - strength);

                leg.lift    = natural;
                leg.stepAhead = target - natural;

                // The lift never goes below the natural height; above it, it is smoothed.
                float liftValue = GroundBothFeetToFloor
                    ? natural
                    : (dt > 0.00001f
                        ? Mathf.Max(natural,
                                    leg.Smooth(target,
                                               swingFuture ? SwingRiseSeconds : 0f,
                                               freeTarget ? SwingFallSeconds : PlantFallSeconds,
                                               dt))
                        : Mathf.Max(natural, target));

                // With the floor mode or no elapsed time the lift is not smoothed; otherwise the
                // smoothed lift is floored at natural, so the sole never ends below its ground
                // target.
                leg.target = new Vector3(heelNow.x, heelNow.y + liftValue, heelNow.z);
                // The tilt goes on top of the held and turned rotation.
                leg.footRotation = soleTilt * leg.footRotation;
            }

            // Slope along the sole of the flattest line that keeps all samples below it.
            float SoleSlope(Vector3 heel, Vector3 along, float length, float heelGround, float tipGround)
            {
                // Tries lines through pairs of samples, the first among the first three and the
                // second among the last three, and keeps those with every sample on or below them
                // within 0.00001. Of those it returns the smallest absolute slope as rise per
                // meter; with none, it returns the heel-to-tip slope.
                soleGround[0] = heelGround;
                soleGround[4] = tipGround;

                for (int index = 1; index < SoleSamples - 1; index++)
                {
                    // Inner samples sit at quarter steps of length between heel and tip.
                    Vector3 point = heel + along * (length * index / (SoleSamples - 1));
                    soleGround[index] = ground(point.x, point.z);
                }

                float tip = (tipGround - heelGround) / length;
                bool bounded = false;

                for (int left = 0; left <= SoleSamples - 3; left++)
                for (int right = 2; right <= SoleSamples - 1; right++)
                {
                    if (left == right) continue;

                    float candidate = (soleGround[right] - soleGround[left])
                                    / (length * (right - left) / (SoleSamples - 1));

                    bool below = true;
                    for (int index = 0; index <= SoleSamples - 1 && below; index++)
                        below = soleGround[index]
                              <= soleGround[left]
                               + candidate
                               * length * (index - left) / (SoleSamples - 1)
                               + 0.00001f;

                    if (below && (!bounded || Mathf.Abs(candidate) < Mathf.Abs(tip)))
                    {
                        tip = candidate;
                        bounded = true;
                    }
                }

                return tip;
            }

            // Highest rise of the ground ahead of a point above its local slope, faded out with distance.
            float Step(Vector3 p, float distance)
            {
                // Returns the largest height of the ground ahead above the line that continues the
                // local slope at p, each sample weighted by a smoothstep that is 1 up to StepNear
                // and 0 at LookAhead.
                float g0 = ground(p.x, p.z);
                float slopeLimit = Mathf.Tan(MaxPitchDegrees * Mathf.Deg2Rad);

                // Forward and backward slopes over 0.05 m; the smaller in size becomes the local
                // slope, so a step just ahead of or behind p is not mistaken for slope, and it is
                // clamped to the tangent of MaxPitchDegrees.
                float slopeA = (ground(p.x + forward.x * 0.05f, p.z + forward.z * 0.05f) - g0) / 0.05f;
                float slopeB = (g0 - ground(p.x - forward.x * 0.05f, p.z - forward.z * 0.05f)) / 0.05f;
                float ahead = Mathf.Clamp(Mathf.Abs(slopeA) < Mathf.Abs(slopeB) ? slopeA : slopeB,
                                          -slopeLimit, slopeLimit);

                float step = 0f;
                for (int i = 1; i <= StepSamples; i++)
                {
                    float distanceSample = distance * i / StepSamples;
                    // With the defaults, a sample 0.35 m ahead has blend 0.5 and weight 0.5, so a
                    // 0.1 m rise there counts as 0.05.
                    float blend = 1f - Mathf.Clamp01((distanceSample - StepNear) / Mathf.Max(0.001f, LookAhead - StepNear));
                    step = Mathf.Max(step, (ground(p.x + forward.x * distanceSample,
                                                   p.z + forward.z * distanceSample) - g0 - ahead * distanceSample)
                                         * blend * blend * (3f - 2f * blend));
                }

                return step;
            }

            // Reach at which the knee starts to soften; a little shorter downhill.
            float Soft(Leg leg)
            {
                // The clip reach, bounded below by SoftStart and above by a share of full length
                // that shrinks from 0.998 to 0.98 as the downhill slope goes from 4° to 18°.
                float clipLength = leg.upperLength + leg.lowerLength;
                float softPercent =
                    fwdSlopeDeg < -4f
                        ? Mathf.Lerp(0.998f,
                                     0.98f,
                                     Mathf.Clamp01((-fwdSlopeDeg - 4f) / 14f))
                    : 0.998f;
                // A 0.9 m leg on flat ground with the defaults gets between 0.846 and 0.8982.
                return Mathf.Max(clipLength * SoftStart,
                                 Mathf.Min(leg.clipReach, clipLength * softPercent));
            }

            // Hip offset that lets the top of the leg reach the target at the soft reach: with
            // soft 0.8, 0.3 m horizontal, the target at 0.1 and the hip at 0.9, it gives 0.1 +
            // 0.742 - 0.9, about -0.058.
            float Drop(Leg leg)
            {
                Vector3 top = leg.upper.position;
                float soft = Soft(leg);
                float horizontal = new Vector2(leg.target.x - top.x, leg.target.z - top.z).magnitude;
                if (horizontal >= soft) return -MaxHipDrop;
                return leg.target.y + Mathf.Sqrt(soft * soft - horizontal * horizontal) - top.y;
            }

            // Two-bone solve: eases the reach near full length, picks a knee direction from root
            // forward and the sole, places the knee by the law of cosines, aims thigh then shin,
            // and finally sets the foot rotation and records the sole points and knee angle.
            void Bend(Leg leg)
            {
                Vector3 thigh = leg.upper.position;
                Vector3 shin = leg.lower.position;
                float upper = leg.upperLength, lower = leg.lowerLength, clipLength = upper + lower;
                float soft = clipLength * SoftStart;
                Vector3 reachVector = leg.target - thigh;
                float distance = reachVector.magnitude;
                Vector3 reach = distance > 0.000001f ? reachVector / distance : Vector3.down;
                float effective = distance;

                // Past the soft start, the reach approaches full length smoothly.
                if (effective > soft)
                    effective = soft + (clipLength - soft) * (1f - Mathf.Exp(-(effective - soft) / (clipLength - soft)));
                // With a 0.9 m leg and soft 0.846, a target 0.9 away eases to 0.846 + 0.054 × (1 -
                // e^-1), about 0.880; the reach is then raised back toward the target distance up
                // to Soft, so a pose the clip already stretches is not bent.
                effective = Mathf.Max(effective, Mathf.Min(distance, Soft(leg)));
                // Keeps the triangle solvable when the target is very close to the hip.
                effective = Mathf.Max(Mathf.Abs(upper - lower) + 0.0001f, effective);

                Vector3 shinFromThigh = Vector3.ProjectOnPlane(shin - thigh, reach);
                Vector3 chosenYaw = Vector3.ProjectOnPlane(root.forward, Vector3.up);
                if (chosenYaw.sqrMagnitude > 0.000001f)
                    chosenYaw.Normalize();
                else
                    chosenYaw = Vector3.forward;

                Vector3 pitchYawAxis = chosenYaw;

                if (leg.soleForward.sqrMagnitude > 0.5f)
                {
                    float yawError = Vector3.Dot(leg.soleForward, chosenYaw);

                    // The knee follows the sole when it points roughly forward and is near the ground or locked.
                    if (yawError > 0.35f)
                    {
                        // yawFollow ramps from 0 at a dot of 0.35 to 1 at 0.8, scaled by the lock
                        // weight or by how close the clip sole is to the floor within 0.14 m; at a
                        // dot of 0.575 with the foot on the floor, the knee axis goes halfway to
                        // the sole.
                        float releaseFollow = Mathf.Max(leg.lockWeight,
                            1f - Mathf.Clamp01(leg.clipSoleHeight / 0.14f));

                        float yawFollow = Mathf.Clamp01((yawError - 0.35f) / 0.45f)
                                        * releaseFollow;

                        if (yawFollow > 0.001f)
                        {
                            Vector3 followedYaw = Vector3.Slerp(chosenYaw, leg.soleForward, yawFollow);

                            if (followedYaw.sqrMagnitude > 0.000001f)
                                pitchYawAxis = followedYaw.normalized;
                        }
                    }
                }

                // Knee direction around the reach axis.
                Vector3 shinDirection = Vector3.ProjectOnPlane(pitchYawAxis, reach);

                if (shinDirection.sqrMagnitude > 0.000001f)
                    shinDirection.Normalize();

                if (shinDirection.sqrMagnitude > 0.5f)
                {
                    // The knee keeps its animated offset along the chosen direction, at least
                    // 0.06, plus a sideways part capped at 12 % of that.
                    float wantedCos = Vector3.Dot(shinFromThigh, shinDirection);
                    Vector3 error = shinFromThigh - shinDirection * wantedCos;
                    float softPart = Mathf.Max(wantedCos, 0.06f);
                    float maxSideLean = softPart * 0.12f;

                    if (error.sqrMagnitude > maxSideLean * maxSideLean)
                        error = error.normalized * maxSideLean;

                    shinFromThigh = (shinDirection * softPart + error).normalized;
                }
                else
                {
                    // Without a usable chosen direction the knee keeps its animated offset, or
                    // root forward when the knee lies on the reach line.
                    shinFromThigh = shinFromThigh.sqrMagnitude >= 0.00000001f
                        ? shinFromThigh.normalized
                        : Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(root.forward, Vector3.up), reach).normalized;
                }

                // Distance along the reach to the foot of the knee's perpendicular by the law of
                // cosines; the knee sits that far along and sqrt(upper² - along²) off the line.
                float along = (upper * upper + effective * effective - lower * lower) / (2f * effective);
                Vector3 knee = thigh + reach * along + shinFromThigh * Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));

                // The thigh is aimed first, so the shin's aim starts from the moved knee.
                Aim(leg.upper, leg.lower.position, knee);
                // The shin aims at the eased reach point, which falls short of target when the
                // target is out of reach.
                Aim(leg.lower, leg.foot.position, thigh + reach * effective);
                leg.foot.rotation = leg.footRotation;
                leg.heel = leg.foot.TransformPoint(leg.heelLocal);
                leg.toeTip = leg.toe.TransformPoint(leg.toeLocal);
                leg.knee = KneeAngle(leg);
            }

            // Shorter strides on slopes unless a stride scale is given.
            if (Mathf.Abs(strideScale - 1f) < 0.0001f && AutoSlopeStrideCompression > 0.0001f && Mathf.Abs(fwdSlopeDeg) > 4f)
                effectiveStrideScale = Mathf.Clamp(1f - (Mathf.Abs(fwdSlopeDeg) - 4f) * AutoSlopeStrideCompression,
                                                   0.72f, 1f);

            AppliedSlopeDeg = fwdSlopeDeg;
            AppliedStrideScale = effectiveStrideScale;

            AppliedSpineLeanDeg = lean;

            // Split the lean between hips and spine.
            if (Mathf.Abs(lean) > 0.001f)
            {
                // A 6.4° lean puts 1.79° on the hips and 4.61° on the spine.
                float hipLean = lean * 0.28f;
                hips.rotation  = Quaternion.AngleAxis(hipLean,    lateral) * hips.rotation;
                if (spine != null) spine.rotation = Quaternion.AngleAxis(lean - hipLean, lateral) * spine.rotation;
            }

            // Roll the spine against the side slope.
            if (Mathf.Abs(sideDeg) > 0.001f && spine != null)
                spine.rotation = Quaternion.AngleAxis(sideDeg, forward) * spine.rotation;

            // Pivot step: when both feet stand and a locked foot turns or slides too far, step it to where it is now.
            float pivotLiftLeft = 0f;
            float pivotLiftRight = 0f;

            ActivePivotStepLiftMeters = 0f;

            // Uses the planted flags from the previous frame, since Goal updates them later in
            // this Solve; the step's lock changes take effect in this frame's Goal.
            if (contactLeft   >= 0.5f
                && contactRight >= 0.5f
                && dt > 0.00001f
                && left.planted
                && right.planted)
            {
                // Heel points and sole directions of the current pose, the ends a pivot step moves
                // the lock toward.
                Vector3 leftHeelNow  = left.foot.TransformPoint(left.heelLocal);
                Vector3 leftHold = Vector3.ProjectOnPlane(left.toe.TransformPoint(left.toeLocal) - leftHeelNow, up);
                leftHold = leftHold.sqrMagnitude > 0.00000001f ? leftHold.normalized : forward;

                Vector3 rightHeelNow = right.foot.TransformPoint(right.heelLocal);
                Vector3 rightHold = Vector3.ProjectOnPlane(right.toe.TransformPoint(right.toeLocal) - rightHeelNow, up);
                rightHold = rightHold.sqrMagnitude > 0.00000001f ? rightHold.normalized : forward;

                // A new step starts only when none is running.
                if (pivotStepLeg < 0)
                {
                    float leftTurn = left.lockYawDir.sqrMagnitude > 0.5f
                        ? Mathf.Abs(Vector3.SignedAngle(leftHold, left.lockYawDir, up))
                        : 0f;

                    float rightTurn = right.lockYawDir.sqrMagnitude > 0.5f
                        ? Mathf.Abs(Vector3.SignedAngle(rightHold, right.lockYawDir, up))
                        : 0f;

                    float leftSlide = new Vector2(
                        leftHeelNow.x - left.lockPoint.x,
                        leftHeelNow.z - left.lockPoint.z).magnitude;

                    float rightSlide = new Vector2(
                        rightHeelNow.x - right.lockPoint.x,
                        rightHeelNow.z - right.lockPoint.z).magnitude;

                    // A turn of PivotStepThresholdDeg or more, or a heel slide of 0.14 m or more
                    // from the lock, triggers a step.
                    bool leftTrigger = leftTurn >= PivotStepThresholdDeg, rightTrigger = rightTurn >= PivotStepThresholdDeg;
                    leftTrigger |= leftSlide >= 0.14f;
                    rightTrigger |= rightSlide >= 0.14f;

                    if (leftTrigger || rightTrigger)
                    {
                        pivotStepLeg = leftTrigger && rightTrigger
                            ? (lastPivotLeg == 0 ? 1 : 0)
                            : leftTrigger ? 0 : 1;

                        Leg changedLeg = pivotStepLeg == 0 ? left : right;

                        pivotStartPos = changedLeg.lockPoint;
                        pivotStartDir = changedLeg.lockYawDir.sqrMagnitude > 0.5f
                            ? changedLeg.lockYawDir
                            : forward;

                        pivotStepT = 0f;
                        PivotStepsTaken++;
                    }
                }

                if (pivotStepLeg >= 0)
                {
                    // At the default 0.22 s and 60 fps, the step reaches 1 on its fourteenth
                    // frame.
                    pivotStepT = Mathf.Min(1f,
                        pivotStepT + dt / Mathf.Max(0.08f, PivotStepDuration));

                    float t = pivotStepT;
                    float smooth = t * t * (3f - 2f * t);
                    // The lift is a half sine, 0.055 m at mid-step and zero at both ends.
                    float lift = Mathf.Sin(t * Mathf.PI) * PivotStepLiftMeters;

                    Leg changedLeg = pivotStepLeg == 0 ? left : right;
                    Vector3 finalPos = pivotStepLeg == 0 ? leftHeelNow : rightHeelNow;
                    Vector3 finalDir = pivotStepLeg == 0 ? leftHold : rightHold;

                    // Move the lock from where it was to where the foot is now.
                    changedLeg.lockPoint = Vector3.Lerp(
                        pivotStartPos,
                        finalPos,
                        smooth);

                    Vector3 wantedDir = Vector3.Slerp(
                        pivotStartDir,
                        finalDir,
                        smooth);

                    changedLeg.lockYawDir = wantedDir.sqrMagnitude > 0.000001f
                        ? wantedDir.normalized
                        : finalDir;

                    if (pivotStepLeg == 0)
                        pivotLiftLeft = lift;
                    else
                        pivotLiftRight = lift;

                    ActivePivotStepLiftMeters = lift;

                    // At the end the lock sits exactly on the current heel and direction, and the
                    // next tie goes to the other leg.
                    if (pivotStepT >= 1f)
                    {
                        changedLeg.lockPoint = finalPos;
                        changedLeg.lockYawDir = finalDir;
                        lastPivotLeg = pivotStepLeg;
                        pivotStepLeg = -1;
                    }
                }
            }
            else
            {
                // Losing either contact or plant cancels a step; the lock stays where the step
                // left it.
                pivotStepLeg = -1;
                pivotStepT = 0f;
            }

            // Forcing contact to zero for a flourish foot releases its lock over ReleaseSeconds,
            // as a lift-off does.
            float flourL = flourishLiftLeft;
            float flourR = flourishLiftRight;

            // A foot in a flourish does not plant.
            float goalContactLeft =
                (flourL > 0.002f || flourishOffsetLeft.sqrMagnitude > 0.000001f)
                    ? 0f
                    : contactLeft;

            float goalContactRight =
                (flourR > 0.002f || flourishOffsetRight.sqrMagnitude > 0.000001f)
                    ? 0f
                    : contactRight;

            Goal(left,  goalContactLeft,
                            pivotLiftLeft  + flourL + transitionStepLiftLeft,
                            flourishOffsetLeft, flourL);
            Goal(right, goalContactRight,
                            pivotLiftRight + flourR + transitionStepLiftRight,
                            flourishOffsetRight, flourR);

            // Lower the hips so both legs reach their targets.
            float dip = Mathf.Min(Drop(left), Drop(right));
            // The leg that needs the larger drop sets it, and the result stays between -MaxHipDrop
            // and 0, so the hips only go down.
            dip = Mathf.Max(-MaxHipDrop, Mathf.Min(0f, dip));

            // Support means a foot at least half locked, or the floor mode.
            bool supported = left.lockWeight > 0.5f || right.lockWeight > 0.5f || GroundBothFeetToFloor;

            // Going down while supported is fast; otherwise the hips follow over HipSeconds.
            float time = dip < hipOffset && supported
                ? Mathf.Min(HipSeconds, 0.035f)
                : HipSeconds;

            // The first Solve after Reset takes the drop directly.
            if (!hipStarted)
            {
                hipStarted = true;
                hipOffset = dip;
                hipSpeed = 0f;
            }
            else if (dt > 0.00001f)
            {
                hipOffset = Mathf.SmoothDamp(hipOffset, dip, ref hipSpeed,
                                             Mathf.Max(0.0001f, time),
                                             float.PositiveInfinity, dt);
            }

            // While supported and going down, the hips stay within 0.005 m above the drop, so a
            // planted leg can still reach.
            if (supported && dip < hipOffset)
                hipOffset = Mathf.Min(hipOffset, dip + 0.005f);

            // The hips move before Bend, so both legs solve from the lowered top.
            hips.position += up * hipOffset;
            Bend(left);
            Bend(right);

            // At a weight of 0.5, each blended bone ends halfway between its animated and solved
            // pose.
            if (snap)
            {
                float weight = Mathf.Clamp01(blendWeight);
                hips.position = Vector3.Lerp(hipPosition, hips.position, weight);
                hips.rotation = Quaternion.Slerp(hipsRotation, hips.rotation, weight);
                if (spine != null) spine.rotation = Quaternion.Slerp(hipRotation, spine.rotation, weight);
                left.upper.rotation = Quaternion.Slerp(upperL, left.upper.rotation, weight);
                left.lower.rotation = Quaternion.Slerp(lowerL, left.lower.rotation, weight);
                left.foot.rotation = Quaternion.Slerp(footL, left.foot.rotation, weight);
                right.upper.rotation = Quaternion.Slerp(upperR, right.upper.rotation, weight);
                right.lower.rotation = Quaternion.Slerp(lowerR, right.lower.rotation, weight);
                right.foot.rotation = Quaternion.Slerp(footR, right.foot.rotation, weight);
            }
        }

        /// <summary>
        /// Rotates bone by the shortest turn that points its child's direction at target; a
        /// zero-length direction leaves it unchanged.
        /// </summary>
        static void Aim(Transform bone, Vector3 childAt, Vector3 target)
        {
            Vector3 current = childAt - bone.position, wanted = target - bone.position;
            if (current.sqrMagnitude < 1e-10f || wanted.sqrMagnitude < 1e-10f) return;
            bone.rotation = Quaternion.FromToRotation(current, wanted) * bone.rotation;
        }

        /// <summary>Angle at the knee, 180° is straight leg.</summary>
        public static float KneeAngle(Leg leg)
        {
            // Uses world positions, so it measures any pose, clip or solved.
            return Vector3.Angle(leg.upper.position - leg.lower.position,
                                 leg.foot.position - leg.lower.position);
        }

        /// <summary>
        /// Builds the rig from bones named with the mixamorig: prefix anywhere under root, inactive
        /// ones included.
        /// </summary>
        public static LegPlacement ForMixamo(Transform root, Func<float, float, float> ground)
        {
            Transform Find(string name)
            {
                // Each lookup scans the whole hierarchy and fails if the name is missing.
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                    if (transform.name == "mixamorig:" + name) return transform;
                throw new InvalidOperationException(
                    $"The skeleton under {root.name} has no mixamorig:{name}.");
            }

            Leg Side(string side)
            {
                return new Leg(Find(side + "UpLeg"), Find(side + "Leg"),
                               Find(side + "Foot"),  Find(side + "ToeBase"));
            }

            // Here the spine is required, although the constructor accepts null.
            return new LegPlacement(root, Find("Hips"), Find("Spine"),
                                    Side("Left"), Side("Right"), ground);
        }
    }
}
