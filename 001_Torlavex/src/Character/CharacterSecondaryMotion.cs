/*
 * Layers procedural secondary motion onto a bound humanoid skeleton and undoes it before the next
 * animation sample. Bind locates the bones once. Each frame the caller runs RestoreBeforeSample
 * before the clip samples and ApplyAfterSample after it; RedistributeForearmTwistOnly and
 * ApplyPlantingFingerLayer may follow, but they do nothing unless ApplyAfterSample has saved the
 * pose since the last restore. ApplyAfterSample snapshots the sampled locals and advances seeded
 * random state, timers and smoothers from the motion kind and optional motion id. It then adds
 * world-space deltas to hips, spine, shoulders, arms, knees and hands, runs idle gestures, and
 * calls the shared HandBiomechanics helper.
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Procedural full-body secondary motion layered on top of the sampled clip pose:
    /// idle breath, stance shifts and micro-life, weighted turn banking, start/stop and landing
    /// follow-through, work poise and carry load, terrain slope balance, squat knee relief,
    /// sit/stand transfer, jump ascent poise, idle flourishes and hand biomechanics.
    /// </summary>
    public sealed class CharacterSecondaryMotion
    {
        /// <summary>
        /// Reference breathing rates in cycles per second. IdleBreathHz is also the base that walk
        /// and run targets are scaled against, so a character with a faster seeded resting rate
        /// also breathes faster while moving.
        /// </summary>
        const float IdleBreathHz = 0.24f;
        const float WalkBreathHz = 0.34f;
        const float RunBreathHz = 0.48f;
        const float WorkBreathHz = 0.32f;

        /// <summary>
        /// Upper limits for the idle weight shift. Each is scaled by the stance offset or idle
        /// noise, both in [-1, 1], and by the idle weight: the hips slide sideways by meters, and
        /// the pelvis and spine roll or yaw by degrees.
        /// </summary>
        const float MaxIdleLateralShiftMeters = 0.0095f;
        const float MaxIdlePelvisRollDeg = 1.55f;
        const float MaxIdleSpineCounterRollDeg = 1.30f;
        const float MaxIdleSpineYawDeg = 1.85f;
        const float MaxAsymShoulderRelaxDeg = 1.35f;
        /// <summary>
        /// Work posture constants. Thoracic pitch and shoulder drop scale with workWeight; the
        /// counter-shift and follow-through limits cap how far hips and spine react to where the
        /// hands are during work.
        /// </summary>
        const float WorkPoiseThoracicPitchDeg = 2.2f;
        const float WorkShoulderDropDeg = 1.15f;
        const float MaxWorkCounterShiftMeters = 0.008f;
        const float MaxWorkFollowYawDeg = 4.5f;
        const float MaxWorkFollowPitchDeg = 3.0f;
        const float ChestBreathPitchDeg = 1.35f;
        /// <summary>
        /// Peak clavicle rise per breath before the breath gain, which can multiply it by up to
        /// about 1.86 (1.45 at full exertion times 1.28 on a deep idle breath).
        /// </summary>
        const float ClavicleBreathRiseDeg = 1.65f;
        /// <summary>
        /// Time constant for the idle, sit and work weight blends. ApplyAfterSample also clamps
        /// each frame's dt to this value, so a long hitch advances every timer and smoother by at
        /// most 0.25 s.
        /// </summary>
        const float WeightBlendSeconds = 0.25f;
        /// <summary>
        /// Time constant of the exertion decay outside walk, work, run and jump. After 5.5 s of
        /// idling, exertion is down to about 37 percent of its starting value.
        /// </summary>
        const float ExertionDecaySeconds = 5.5f;
        /// <summary>
        /// Turn limits. Run banking caps at MaxTurnBankDeg while other kinds use smaller caps, and
        /// spine twist caps at MaxTurnTwistDeg. TurnRateSmoothSeconds smooths the measured yaw rate
        /// and is reused as the time constant for knee relief and cradle blending.
        /// </summary>
        const float MaxTurnBankDeg = 5.8f;
        const float MaxTurnTwistDeg = 10.5f;
        const float TurnRateSmoothSeconds = 0.08f;

        /// <summary>
        /// Bone references set by Bind. Any of them except root may be null, and every use below
        /// checks for that; root itself is used unchecked.
        /// </summary>
        readonly Transform root;
        readonly Transform hips;
        readonly Transform spine1;
        readonly Transform spine2;
        readonly Transform neck;
        readonly Transform head;
        readonly Transform leftShoulder;
        readonly Transform rightShoulder;
        readonly Transform leftArm;
        readonly Transform leftForeArm;
        readonly Transform leftHand;
        readonly Transform rightArm;
        readonly Transform rightForeArm;
        readonly Transform rightHand;
        readonly Transform leftUpLeg;
        readonly Transform leftLeg;
        readonly Transform leftFoot;
        readonly Transform rightUpLeg;
        readonly Transform rightLeg;
        readonly Transform rightFoot;

        /// <summary>
        /// Arm segment lengths measured once from the pose at construction. They are floored at
        /// 0.18 m upper and 0.16 m lower, or set to 0.27 and 0.24 m when a bone is missing. The
        /// right pair drives the gesture reach solver and the limb scale.
        /// </summary>
        readonly float rightUpperLen;
        readonly float rightLowerLen;
        readonly float leftUpperLen;
        readonly float leftLowerLen;

        /// <summary>
        /// Snapshot of the sampled local transforms, taken at the start of ApplyAfterSample and
        /// written back by RestoreBeforeSample. hasSaved gates the restore and both public
        /// hand-layer calls, so none of them act on an unsaved pose.
        /// </summary>
        bool hasSaved;
        Vector3 savedHipsLocalPos;
        Quaternion savedHipsLocalRot;
        Quaternion savedSpine1LocalRot;
        Quaternion savedSpine2LocalRot;
        Quaternion savedNeckLocalRot;
        Quaternion savedHeadLocalRot;
        Quaternion savedLeftShoulderLocalRot;
        Quaternion savedRightShoulderLocalRot;
        Quaternion savedLeftArmLocalRot;
        Quaternion savedLeftForeArmLocalRot;
        Quaternion savedLeftHandLocalRot;
        Quaternion savedRightArmLocalRot;
        Quaternion savedRightForeArmLocalRot;
        Quaternion savedRightHandLocalRot;
        Quaternion savedLeftLegLocalRot;
        Quaternion savedRightLegLocalRot;

        /// <summary>
        /// Per-character values drawn from the seed in the constructor. The initial* copies let
        /// Reset return the random stream, deep-breath schedule, stance and gesture countdown to
        /// exactly their post-construction state.
        /// </summary>
        readonly float breathPhaseOffset;
        readonly float restingIdleBreathHz;
        readonly float restingWorkBreathHz;
        readonly float swayPhaseA;
        readonly float swayPhaseB;
        readonly float swayFreqA;
        readonly float swayFreqB;
        readonly uint initialLifeRng;
        readonly int initialNextDeepBreathCycle;
        readonly float initialStanceTarget;
        readonly float initialStanceHoldLeft;
        readonly float initialNextFlourishTimer;

        /// <summary>
        /// Breath position in [0, 1], a skewed sine of breathPhase. Clavicle rise, chest pitch and
        /// idle arm breath all read it.
        /// </summary>
        public float BreathCycle01 { get; private set; }
        public float CurrentBreathHz => breathRateHz;
        /// <summary>
        /// Read-only telemetry from the last ApplyAfterSample. Each property holds a contribution
        /// in degrees or meters applied that frame, or the smoothed driver behind it.
        /// </summary>
        public float CurrentLateralShiftMeters { get; private set; }
        public float CurrentSettlePitchDeg { get; private set; }
        public float CurrentSettleComShiftMeters { get; private set; }
        public float CurrentSettleArmDecayDeg { get; private set; }
        public float Exertion => exertion;
        public float CurrentLandingAbsorptionDeg { get; private set; }
        public float CurrentLandingHipDipMeters { get; private set; }
        /// <summary>
        /// Counts landings detected from the hips' vertical velocity since construction or the last
        /// Reset; StanceShifts below counts idle stance changes the same way.
        /// </summary>
        public int LandingsDetected { get; private set; }
        public float CurrentTurnBankDeg { get; private set; }
        public float CurrentTurnTwistDeg { get; private set; }
        public float SmoothedYawRateDegPerSec => smoothedYawRate;
        public float RestingIdleBreathHz => restingIdleBreathHz;
        public float CurrentStanceBias => stanceBias;
        public int StanceShifts { get; private set; }
        public float CurrentWorkPoisePitchDeg { get; private set; }
        public float CurrentWorkFollowThroughDeg { get; private set; }
        public float CurrentWorkCounterShiftMeters { get; private set; }
        public float CurrentTerrainArmAbductDeg { get; private set; }
        public float CurrentTerrainThoracicPitchDeg { get; private set; }
        public float CurrentTerrainSideBalanceDeg { get; private set; }
        public float CurrentTurnArmBalanceDeg { get; private set; }
        public float CurrentLandingArmFlareDeg { get; private set; }
        public float CurrentLaunchPitchDeg { get; private set; }
        public float CurrentLaunchComShiftMeters { get; private set; }
        public float CurrentLaunchHipDipMeters { get; private set; }
        public float CurrentStopArmSwingDeg { get; private set; }
        public float CurrentCarryCounterRollDeg { get; private set; }
        public float CurrentCarryShoulderDropDeg { get; private set; }
        public float CurrentCarryPelvisShiftMeters { get; private set; }
        public float CurrentIdleArmBreathDeg { get; private set; }
        public float CurrentIdleElbowBreathDeg { get; private set; }
        public float CurrentIdleWristDriftDeg { get; private set; }
        public float CurrentCrouchEntryPitchDeg { get; private set; }
        public float CurrentCrouchEntryPelvisBackMeters { get; private set; }
        public float CurrentPostWorkReleaseDeg { get; private set; }
        public float CurrentKneeReliefDeg { get; private set; }
        public float CurrentSitStandTransferDeg { get; private set; }
        public float CurrentJumpAscentPoiseDeg { get; private set; }

        /// <summary>
        /// While set, the per-frame hand biomechanics pass is skipped and squat planting does not
        /// apply the pot cradle.
        /// </summary>
        public bool PlantingContactLayerActive { get; set; }

        /// <summary>
        /// Dot of the left palm normal with the character's up axis after all hand posing, in [-1,
        /// 1]. It is 0 when the finger bones needed to build the normal are missing.
        /// </summary>
        public float CurrentLeftPalmUpDot { get; private set; }
        /// <summary>
        /// Right upper-arm yaw in degrees applied for the pot cradle this frame, otherwise 0.
        /// </summary>
        public float CurrentRightDigOpenDeg { get; private set; }

        // Hand-biomechanics telemetry.
        public float CurrentLeftHandTargetCurlDeg => handBiomechanics.CurrentLeftHandTargetCurlDeg;
        public float CurrentRightHandTargetCurlDeg => handBiomechanics.CurrentRightHandTargetCurlDeg;

        /// <summary>
        /// Clears the crouch-entry and post-work release impulses.
        /// </summary>
        public void ResetWorkCrouchNaturalismState()
        {
            // A timer of 10 s is past every envelope window (at most 1.3 s) and past the below-2 s
            // advance check. No impulse plays again until a transition resets the timer to 0.
            crouchEntryTimer = MinFlourishIntervalSeconds;
            crouchEntryImpulseDeg = 0f;
            crouchEntryBackMax = 0f;
            postWorkReleaseTimer = MinFlourishIntervalSeconds;
            postWorkReleaseImpulseDeg = 0f;
            CurrentCrouchEntryPitchDeg = 0f;
            CurrentCrouchEntryPelvisBackMeters = 0f;
            CurrentPostWorkReleaseDeg = 0f;
        }

        /// <summary>
        /// Clears the start/stop impulse and the carry and raze load smoothers.
        /// </summary>
        public void ResetStartStopAndCarryState()
        {
            // Same parking as the crouch reset: 10 s is beyond the 1.2 s launch window. Clearing
            // the load smoothers also drops any carry or raze posture at once instead of letting
            // it ease out.
            launchTimer = MinFlourishIntervalSeconds;
            launchImpulseDeg = 0f;
            launchComMax = 0f;
            launchDipMax = 0f;
            launchArmMax = 0f;
            smoothCarryLoadW = 0f;
            smoothRazeLoadW = 0f;
            CurrentLaunchPitchDeg = 0f;
            CurrentLaunchComShiftMeters = 0f;
            CurrentLaunchHipDipMeters = 0f;
            CurrentStopArmSwingDeg = 0f;
            CurrentCarryCounterRollDeg = 0f;
            CurrentCarryShoulderDropDeg = 0f;
            CurrentCarryPelvisShiftMeters = 0f;
        }

        /// <summary>
        /// Raw slope cues set by the caller, and their smoothed versions. Only walk and run read
        /// the cues; in other kinds the smoothed values ease back to zero with a 0.15 s time
        /// constant.
        /// </summary>
        float terrainFwdSlopeCueDeg;
        float terrainSideSlopeCueDeg;
        float smoothTerrainFwdSlopeDeg;
        float smoothTerrainSideSlopeDeg;

        /// <summary>
        /// Stores the latest slope cue, which stays in force every frame until it is replaced or
        /// cleared. Positive forward values drive the uphill band and negative ones the downhill
        /// band; the sign of the side value picks which arm rises.
        /// </summary>
        public void SetTerrainSlopeCue(float forwardSlopeDeg, float sideSlopeDeg)
        {
            terrainFwdSlopeCueDeg = forwardSlopeDeg;
            terrainSideSlopeCueDeg = sideSlopeDeg;
        }

        /// <summary>
        /// Unlike letting the cue lapse, this also zeroes the smoothed slopes and telemetry, so
        /// balance posture stops at once.
        /// </summary>
        public void ResetTerrainSlopeCue()
        {
            terrainFwdSlopeCueDeg = 0f;
            terrainSideSlopeCueDeg = 0f;
            smoothTerrainFwdSlopeDeg = 0f;
            smoothTerrainSideSlopeDeg = 0f;
            CurrentTerrainArmAbductDeg = 0f;
            CurrentTerrainThoracicPitchDeg = 0f;
            CurrentTerrainSideBalanceDeg = 0f;
        }

        /// <summary>
        /// Smoothstep from 0 at edge0 to 1 at edge1. The width is floored at 1e-5 so equal edges
        /// cannot divide by zero. Example: edges 3 and 16 with x = 9.5 give t = 0.5 and a result of
        /// 0.5.
        /// </summary>
        static float SmoothBand01(float edge0, float edge1, float x)
        {
            float t = Mathf.Clamp01((x - edge0) / Mathf.Max(1e-5f, edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Gesture state telemetry. NextIdleFlourishInSeconds counts down only while a gesture is
        /// allowed and none is playing.
        /// </summary>
        public IdleFlourishKind CurrentIdleFlourish => activeFlourish;
        public float CurrentIdleFlourishWeight { get; private set; }
        public int IdleFlourishesTriggered { get; private set; }
        public float NextIdleFlourishInSeconds => nextFlourishTimer;

        /// <summary>
        /// Per-frame outputs for the caller, cleared at the start of every gesture update: wink
        /// weights in [0, 1], and the foot lift and world offset from the half-step and leg-raise
        /// gestures. This class reports the foot values but never moves the legs with them.
        /// </summary>
        public float CurrentWinkLeftWeight { get; private set; }
        public float CurrentWinkRightWeight { get; private set; }
        public float FlourishLeftFootLiftMeters { get; private set; }
        public float FlourishRightFootLiftMeters { get; private set; }
        public Vector3 FlourishLeftFootOffsetWorld { get; private set; }
        public Vector3 FlourishRightFootOffsetWorld { get; private set; }

        public CharacterHandPoseKind CurrentHandPose => handBiomechanics.CurrentHandPose;

        /// <summary>
        /// Forearm and wrist twist telemetry forwarded from the hand helper.
        /// </summary>
        public float AppliedLeftForearmTwistDeg => handBiomechanics.AppliedLeftForearmTwistDeg;
        public float AppliedRightForearmTwistDeg => handBiomechanics.AppliedRightForearmTwistDeg;
        public float ResidualLeftWristTwistDeg => handBiomechanics.ResidualLeftWristTwistDeg;
        public float ResidualRightWristTwistDeg => handBiomechanics.ResidualRightWristTwistDeg;
        public int BoundFingerJointCount => handBiomechanics.BoundFingerJointCount;

        /// <summary>
        /// Advances the shared lifeRng by one xorshift step and returns its low 24 bits divided by
        /// 2^24, a value in [0, 1). lifeRng must stay nonzero because a zero state would stay zero
        /// forever; the constructor ensures it.
        /// </summary>
        float NextLife()
        {
            lifeRng ^= lifeRng << 13;
            lifeRng ^= lifeRng >> 17;
            lifeRng ^= lifeRng << 5;
            return (lifeRng & 0xffffffu) / 16777216f;
        }

        /// <summary>
        /// Same generator on a state the caller owns. The constructor uses it to draw per-character
        /// parameters before lifeRng is set.
        /// </summary>
        static float NextLife(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (state & 0xffffffu) / 16777216f;
        }

        /// <summary>
        /// Starts the given gesture at once with a full interrupt blend and draws a new countdown.
        /// That draw advances lifeRng, so later random values differ from a run without the
        /// trigger. Passing None clears any active gesture without touching the countdown or the
        /// counters. A negative side selects the left variant; any other value selects the right.
        /// </summary>
        public void TriggerIdleFlourishForTest(IdleFlourishKind kind, int side = 1)
        {
            if (kind == IdleFlourishKind.None)
            {
                activeFlourish = IdleFlourishKind.None;
                flourishElapsed = 0f;
                flourishDuration = 0f;
                flourishInterrupting = false;
                flourishInterruptBlend = 1f;
                return;
            }

            activeFlourish = kind;
            lastFlourish = kind;
            flourishElapsed = 0f;
            flourishDuration = FlourishDurationSeconds(kind);
            flourishSide = side < 0 ? -1f : 1f;
            flourishInterrupting = false;
            flourishInterruptBlend = 1f;
            IdleFlourishesTriggered++;
            nextFlourishTimer = Mathf.Lerp(
                MinFlourishIntervalSeconds,
                MaxFlourishIntervalSeconds,
                NextLife());
        }

        /// <summary>
        /// Negative values clamp to 0, so the next allowed idle frame starts a gesture. A frame
        /// where gestures are blocked redraws the countdown instead.
        /// </summary>
        public void SetIdleFlourishCountdownForTest(float seconds)
        {
            nextFlourishTimer = Mathf.Max(0f, seconds);
        }

        /// <summary>
        /// Timers start at 10 s, beyond every envelope window, so nothing fires on the first frame.
        /// Transitions in ApplyAfterSample reset them to 0.
        /// </summary>
        float breathRateHz = IdleBreathHz;
        float settleTimer = 10f;
        float launchTimer = 10f;
        float crouchEntryTimer = 10f;
        float postWorkReleaseTimer = 10f;
        float landingTimer = 10f;
        float sinceJumpSeconds = 10f;
        /// <summary>
        /// Runtime state of the random stream, breathing, stance wandering and kind weights; Reset
        /// reinitialises all of it.
        /// </summary>
        uint lifeRng;
        float breathPhase;
        int breathCycleCount;
        int nextDeepBreathCycle;
        float deepBreathFactor;
        float stanceTarget;
        float stanceBias;
        float stanceVel;
        float stanceHoldLeft;
        float swayTime;
        float idleWeight;
        float sitWeight;
        float workWeight;
        /// <summary>
        /// Exertion in [0, 1]. It raises breathing rate and depth, and landings and work exits bump
        /// it.
        /// </summary>
        float exertion;
        /// <summary>
        /// Impulse amplitudes set on motion-kind transitions and played back through timed
        /// envelopes. Each one decays quickly once the character enters a state where it no longer
        /// applies.
        /// </summary>
        float settleImpulseDeg;
        float launchImpulseDeg;
        float launchComMax;
        float launchDipMax;
        float launchArmMax;
        float smoothCarryLoadW;
        float smoothRazeLoadW;
        float crouchEntryImpulseDeg;
        float crouchEntryBackMax;
        float postWorkReleaseImpulseDeg;
        float landingImpulseDeg;
        float landingHipDipMax;
        /// <summary>
        /// Previous hips height above the root and its vertical velocity, used to detect landings
        /// and the jump ascent.
        /// </summary>
        bool hasPrevHips;
        float prevHipsRelY;
        float prevHipsVelY;
        /// <summary>
        /// Previous flattened forward direction, used to measure yaw rate between frames.
        /// </summary>
        bool hasPrevForward;
        Vector3 prevForward;
        float smoothedYawRate;
        float smoothedTurnBankDeg;
        float smoothedTurnTwistDeg;
        /// <summary>
        /// Work-hand tracking: the previous hand position relative to the hips, its smoothed
        /// velocity, and the counter-shift and follow-through state they drive.
        /// </summary>
        bool hasPrevWorkHands;
        Vector3 prevWorkHandRel;
        Vector3 smoothWorkHandVel;
        float workCounterShiftRight;
        float workCounterShiftFwd;
        float workFollowYawDeg;
        float workFollowYawVel;
        float workFollowPitchDeg;
        float workFollowPitchVel;
        /// <summary>
        /// Motion kind seen on the previous frame. initializedKind makes the first ApplyAfterSample
        /// adopt the kind without firing any transition impulse.
        /// </summary>
        CharacterMotionKind lastKind;
        bool initializedKind;

        /// <summary>
        /// Gestures are spaced 10 to 20 s apart, and the minimum doubles as the parked value for
        /// transition timers. An interrupted gesture fades over 0.16 s; the same value is the peak
        /// time of the post-work and sit-entry release envelopes.
        /// </summary>
        private const float MinFlourishIntervalSeconds = 10f;
        private const float MaxFlourishIntervalSeconds = 20f;
        private const float FlourishInterruptDecaySeconds = 0.16f;
        private IdleFlourishKind activeFlourish;
        private IdleFlourishKind lastFlourish;
        private float nextFlourishTimer;
        private float flourishElapsed;
        private float flourishDuration;
        /// <summary>
        /// Side of the active gesture, 1 or -1, and the interrupt fade. flourishInterruptBlend
        /// falls from 1 toward 0 once the gesture is interrupted.
        /// </summary>
        private float flourishSide = 1f;
        private bool flourishInterrupting;
        private float flourishInterruptBlend = 1f;

        /// <summary>
        /// Fallback elbow pole for the right-arm reach. It is updated with each pole used, so a
        /// degenerate requested pole keeps the elbow bending the way it last did.
        /// </summary>
        private Vector3 savedRightElbowPole = new Vector3(0.75f, -0.35f, -0.45f);

        // ---------------- integrated micro-life extension state ----------------
        public bool TerrainBalanceEnabled { get; set; } = true;
        /// <summary>
        /// Feature switches read every frame in ApplyAfterSample, including TerrainBalanceEnabled
        /// above. Switching one off removes its contribution; parts that pass through a smoother,
        /// such as terrain balance and carry load, ease out over their time constant instead of
        /// stopping at once.
        /// </summary>
        public bool DynamicTurnAndLandingArmsEnabled { get; set; } = true;
        public bool StartStopAndCarryEnabled { get; set; } = true;
        public bool IdleMicroLifeEnabled { get; set; } = true;
        public bool WorkCrouchNaturalismEnabled { get; set; } = true;
        public bool AsymmetricPropGripsEnabled { get; set; } = true;
        public bool ContactAndSitJumpEnabled { get; set; } = true;
        public bool WorkCradleAndClearanceEnabled { get; set; } = true;
        /// <summary>
        /// Owns finger binding, the finger snapshot and restore, hand poses and forearm twist. This
        /// class drives it from ApplyAfterSample and the two public hand-layer methods.
        /// </summary>
        private readonly HandBiomechanics handBiomechanics = new HandBiomechanics();
        /// <summary>
        /// Smoothed weight of the left-hand pot cradle or trowel grip; it follows workWeight while
        /// either is active.
        /// </summary>
        private float smoothedPotCradleWeight;

        // Sit↔stand and single-jump ascent (posture-only).
        private float sitStandTimer = 10f;
        /// <summary>
        /// Sit transfer impulses. Standing up plays a forward pitch with the arms swinging back;
        /// sitting down plays an entry pitch followed by a small release. Each transition zeroes
        /// the other's impulse so the two never overlap.
        /// </summary>
        private float sitStandImpulseDeg;
        private float sitStandArmMaxDeg;
        private float sitEntryTimer = 10f;
        private float sitEntryImpulseDeg;
        /// <summary>
        /// Smoothed spine counter-pitch during a jump's rising phase, and per-leg knee relief for
        /// squat planting.
        /// </summary>
        private float smoothedJumpAscentDeg;
        private float smoothedLeftKneeReliefDeg;
        private float smoothedRightKneeReliefDeg;
        /// <summary>
        /// When false, no new gesture starts, and an active one fades out through the interrupt
        /// path.
        /// </summary>
        public bool EnableIdleFlourishes { get; set; } = true;

        /// <summary>
        /// Stores the bones, measures arm segment lengths from the current pose, and draws every
        /// per-character random parameter from the seed in a fixed order, so the same seed on the
        /// same rig always gives the same behaviour. It finishes by binding the hand helper. Bind
        /// is its only caller.
        /// </summary>
        private CharacterSecondaryMotion(
            Transform root,
            Transform hips,
            Transform spine1,
            Transform spine2,
            Transform neck,
            Transform head,
            Transform leftShoulder,
            Transform rightShoulder,
            Transform leftArm,
            Transform leftForeArm,
            Transform leftHand,
            Transform rightArm,
            Transform rightForeArm,
            Transform rightHand,
            Transform leftUpLeg,
            Transform leftLeg,
            Transform leftFoot,
            Transform rightUpLeg,
            Transform rightLeg,
            Transform rightFoot,
            int seed)
        {
            this.root = root;
            this.hips = hips;
            this.spine1 = spine1;
            this.spine2 = spine2;
            this.neck = neck;
            this.head = head;
            this.leftShoulder = leftShoulder;
            this.rightShoulder = rightShoulder;
            this.leftArm = leftArm;
            this.leftForeArm = leftForeArm;
            this.leftHand = leftHand;
            this.rightArm = rightArm;
            this.rightForeArm = rightForeArm;
            this.rightHand = rightHand;
            this.leftUpLeg = leftUpLeg;
            this.leftLeg = leftLeg;
            this.leftFoot = leftFoot;
            this.rightUpLeg = rightUpLeg;
            this.rightLeg = rightLeg;
            this.rightFoot = rightFoot;

            // Lengths come from current world positions, so they follow the rig's scale. The
            // floors keep coincident joints from producing a near-zero segment that the reach
            // solver would divide by.
            rightUpperLen = rightArm != null && rightForeArm != null
                ? Mathf.Max(0.18f, Vector3.Distance(rightArm.position, rightForeArm.position))
                : 0.27f;
            rightLowerLen = rightForeArm != null && rightHand != null
                ? Mathf.Max(0.16f, Vector3.Distance(rightForeArm.position, rightHand.position))
                : 0.24f;
            leftUpperLen = leftArm != null && leftForeArm != null
                ? Mathf.Max(0.18f, Vector3.Distance(leftArm.position, leftForeArm.position))
                : 0.27f;
            leftLowerLen = leftForeArm != null && leftHand != null
                ? Mathf.Max(0.16f, Vector3.Distance(leftForeArm.position, leftHand.position))
                : 0.24f;

            // Mixes the seed into a 32-bit state with wrapping integer arithmetic. A zero result
            // is replaced with 1 because the xorshift step maps zero to zero forever.
            uint rng = unchecked((uint)(seed * unchecked((int)0x9e3779b1u) + unchecked((int)0x9e3779b9u)));
            if (rng == 0u)
                rng = 1u;
            // Each draw consumes the stream in order, so inserting or reordering a draw changes
            // every character's parameters for the same seed.
            breathPhaseOffset = NextLife(ref rng) * Mathf.PI * 2f;
            // Resting idle breathing lies between 0.2 and 0.28 Hz and work breathing between 0.28
            // and 0.36 Hz.
            restingIdleBreathHz = Mathf.Lerp(0.2f, 0.28f, NextLife(ref rng));
            restingWorkBreathHz = Mathf.Lerp(0.28f, 0.36f, NextLife(ref rng));
            breathRateHz = restingIdleBreathHz;
            swayPhaseA = NextLife(ref rng) * Mathf.PI * 2f;
            swayPhaseB = NextLife(ref rng) * Mathf.PI * 2f;
            // Two sway frequencies in radians per second, later summed with weights 0.68 and 0.32
            // to form the idle sway.
            swayFreqA = Mathf.Lerp(0.52f, 0.8f, NextLife(ref rng));
            swayFreqB = Mathf.Lerp(0.92f, 1.38f, NextLife(ref rng));
            breathPhase = breathPhaseOffset;
            // The first deep breath comes after 3 to 5 full cycles.
            nextDeepBreathCycle = 3 + (int)(NextLife(ref rng) * 3f);
            // Seed parity picks the starting lean side: even seeds start at -0.82 and odd seeds at
            // 0.82, with the bias already 45 percent of the way there.
            stanceTarget = ((seed & 1) == 0) ? -0.82f : 0.82f;
            stanceBias = stanceTarget * 0.45f;
            stanceHoldLeft = Mathf.Lerp(1.8f, 4.2f, NextLife(ref rng));
            // lifeRng continues from the parameter stream XORed with a constant, and is again kept
            // nonzero.
            lifeRng = rng ^ 0xa511e9b3u;
            if (lifeRng == 0u)
                lifeRng = 1u;
            initialNextDeepBreathCycle = nextDeepBreathCycle;
            initialStanceTarget = stanceTarget;
            initialStanceHoldLeft = stanceHoldLeft;
            // The first gesture countdown is drawn from lifeRng before its starting value is
            // stored. initialLifeRng therefore already includes this draw, and Reset reproduces
            // the same later sequence.
            nextFlourishTimer = Mathf.Lerp(
                MinFlourishIntervalSeconds,
                MaxFlourishIntervalSeconds,
                NextLife());
            initialLifeRng = lifeRng;
            initialNextFlourishTimer = nextFlourishTimer;

            // Binds the finger helper to the root, forearms and hands; missing bones are passed on
            // as null.
            handBiomechanics.Bind(
                root,
                leftForeArm,
                leftHand,
                rightForeArm,
                rightHand);
        }

        /// <summary>
        /// Returns the instance to its post-construction state. It first restores any saved pose,
        /// then restores the seeded stream and schedules and clears every timer, smoother, impulse,
        /// counter and telemetry value. Timers are parked at 10 s so no envelope fires before a new
        /// transition, and initializedKind is cleared so the next ApplyAfterSample adopts its kind
        /// without a transition.
        /// </summary>
        public void Reset()
        {
            // Restoring first leaves the bones as last sampled rather than carrying this class's
            // additions.
            RestoreBeforeSample();
            breathPhase = breathPhaseOffset;
            breathCycleCount = 0;
            nextDeepBreathCycle = initialNextDeepBreathCycle;
            deepBreathFactor = 0f;
            stanceTarget = initialStanceTarget;
            stanceBias = stanceTarget * 0.45f;
            stanceVel = 0f;
            stanceHoldLeft = initialStanceHoldLeft;
            swayTime = 0f;
            idleWeight = 0f;
            sitWeight = 0f;
            workWeight = 0f;
            breathRateHz = restingIdleBreathHz;
            exertion = 0f;
            settleTimer = MinFlourishIntervalSeconds;
            settleImpulseDeg = 0f;
            ResetStartStopAndCarryState();
            ResetWorkCrouchNaturalismState();
            ResetTerrainSlopeCue();
            landingTimer = MinFlourishIntervalSeconds;
            sinceJumpSeconds = MinFlourishIntervalSeconds;
            landingImpulseDeg = 0f;
            landingHipDipMax = 0f;
            hasPrevHips = false;
            prevHipsRelY = 0f;
            prevHipsVelY = 0f;
            hasPrevForward = false;
            prevForward = Vector3.zero;
            smoothedYawRate = 0f;
            smoothedTurnBankDeg = 0f;
            smoothedTurnTwistDeg = 0f;
            hasPrevWorkHands = false;
            prevWorkHandRel = Vector3.zero;
            smoothWorkHandVel = Vector3.zero;
            workCounterShiftRight = 0f;
            workCounterShiftFwd = 0f;
            workFollowYawDeg = 0f;
            workFollowYawVel = 0f;
            workFollowPitchDeg = 0f;
            workFollowPitchVel = 0f;
            lastKind = CharacterMotionKind.Idle;
            initializedKind = false;
            lifeRng = initialLifeRng;
            activeFlourish = IdleFlourishKind.None;
            lastFlourish = IdleFlourishKind.None;
            nextFlourishTimer = initialNextFlourishTimer;
            flourishElapsed = 0f;
            flourishDuration = 0f;
            flourishSide = 1f;
            flourishInterruptBlend = 1f;
            flourishInterrupting = false;
            savedRightElbowPole = new Vector3(0.75f, -0.35f, -0.45f);
            smoothedPotCradleWeight = 0f;
            sitStandTimer = MinFlourishIntervalSeconds;
            sitStandImpulseDeg = 0f;
            sitStandArmMaxDeg = 0f;
            sitEntryTimer = MinFlourishIntervalSeconds;
            sitEntryImpulseDeg = 0f;
            smoothedJumpAscentDeg = 0f;
            smoothedLeftKneeReliefDeg = 0f;
            smoothedRightKneeReliefDeg = 0f;
            handBiomechanics.Reset();
            BreathCycle01 = 0f;
            CurrentLateralShiftMeters = 0f;
            CurrentSettlePitchDeg = 0f;
            CurrentSettleComShiftMeters = 0f;
            CurrentSettleArmDecayDeg = 0f;
            CurrentTurnBankDeg = 0f;
            CurrentTurnTwistDeg = 0f;
            StanceShifts = 0;
            CurrentWorkPoisePitchDeg = 0f;
            CurrentWorkFollowThroughDeg = 0f;
            CurrentWorkCounterShiftMeters = 0f;
            CurrentTurnArmBalanceDeg = 0f;
            CurrentLandingAbsorptionDeg = 0f;
            CurrentLandingHipDipMeters = 0f;
            LandingsDetected = 0;
            CurrentLandingArmFlareDeg = 0f;
            CurrentIdleArmBreathDeg = 0f;
            CurrentIdleElbowBreathDeg = 0f;
            CurrentIdleWristDriftDeg = 0f;
            CurrentKneeReliefDeg = 0f;
            CurrentSitStandTransferDeg = 0f;
            CurrentJumpAscentPoiseDeg = 0f;
            CurrentLeftPalmUpDot = 0f;
            CurrentRightDigOpenDeg = 0f;
            CurrentIdleFlourishWeight = 0f;
            IdleFlourishesTriggered = 0;
            CurrentWinkLeftWeight = 0f;
            CurrentWinkRightWeight = 0f;
            FlourishLeftFootLiftMeters = 0f;
            FlourishRightFootLiftMeters = 0f;
            FlourishLeftFootOffsetWorld = Vector3.zero;
            FlourishRightFootOffsetWorld = Vector3.zero;
        }

        /// <summary>
        /// Builds an instance for the rig under root. It returns null when root is null or when no
        /// hips or spine bone can be found. Each bone is looked up by exact name under one naming
        /// scheme and then the other; every bone outside the hips and spine core may be null and is
        /// skipped wherever it is used.
        /// </summary>
        public static CharacterSecondaryMotion Bind(Transform root, int seed = 1)
        {
            if (root == null)
                return null;

            // Returns the first descendant with an exactly matching name, inactive ones included.
            // Each call walks the whole hierarchy, so Bind walks it about twenty times.
            Transform Find(string name)
            {
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == name)
                        return t;
                }

                return null;
            }

            var hips = Find("mixamorig:Hips") ?? Find("Bip01 Pelvis");
            var spine1 = Find("mixamorig:Spine1") ?? Find("mixamorig:Spine");
            // With no Spine2 bone, spine2 aliases spine1. The spine2 != spine1 checks elsewhere
            // keep that bone from being saved, restored or rotated twice.
            var spine2 = Find("mixamorig:Spine2") ?? spine1;
            // Only this core is required; every other bone is optional.
            if (hips == null && spine1 == null && spine2 == null)
                return null;

            return new CharacterSecondaryMotion(
                root,
                hips,
                spine1,
                spine2,
                Find("mixamorig:Neck") ?? Find("Bip01 Neck"),
                Find("mixamorig:Head") ?? Find("Bip01 Head"),
                Find("mixamorig:LeftShoulder") ?? Find("Bip01 L Clavicle"),
                Find("mixamorig:RightShoulder") ?? Find("Bip01 R Clavicle"),
                Find("mixamorig:LeftArm") ?? Find("Bip01 L UpperArm"),
                Find("mixamorig:LeftForeArm") ?? Find("Bip01 L Forearm"),
                Find("mixamorig:LeftHand") ?? Find("Bip01 L Hand"),
                Find("mixamorig:RightArm") ?? Find("Bip01 R UpperArm"),
                Find("mixamorig:RightForeArm") ?? Find("Bip01 R Forearm"),
                Find("mixamorig:RightHand") ?? Find("Bip01 R Hand"),
                Find("mixamorig:LeftUpLeg") ?? Find("Bip01 L Thigh"),
                Find("mixamorig:LeftLeg") ?? Find("Bip01 L Calf"),
                Find("mixamorig:LeftFoot") ?? Find("Bip01 L Foot"),
                Find("mixamorig:RightUpLeg") ?? Find("Bip01 R Thigh"),
                Find("mixamorig:RightLeg") ?? Find("Bip01 R Calf"),
                Find("mixamorig:RightFoot") ?? Find("Bip01 R Foot"),
                seed);
        }

        /// <summary>
        /// Writes the snapshot from ApplyAfterSample back into the bones and finger bones, undoing
        /// this class's additions before the animation samples again. It does nothing without a
        /// snapshot, and it clears hasSaved, so a second call does nothing and the hand-layer
        /// methods stay idle until the next ApplyAfterSample.
        /// </summary>
        public void RestoreBeforeSample()
        {
            if (!hasSaved)
                return;

            if (hips != null)
            {
                hips.localPosition = savedHipsLocalPos;
                hips.localRotation = savedHipsLocalRot;
            }

            if (spine1 != null)
                spine1.localRotation = savedSpine1LocalRot;

            // Skipped when spine2 aliases spine1, which was already restored above.
            if (spine2 != null && spine2 != spine1)
                spine2.localRotation = savedSpine2LocalRot;

            if (neck != null)
                neck.localRotation = savedNeckLocalRot;

            if (head != null)
                head.localRotation = savedHeadLocalRot;

            if (leftShoulder != null)
                leftShoulder.localRotation = savedLeftShoulderLocalRot;
            if (rightShoulder != null)
                rightShoulder.localRotation = savedRightShoulderLocalRot;

            if (leftArm != null)
                leftArm.localRotation = savedLeftArmLocalRot;
            if (leftForeArm != null)
                leftForeArm.localRotation = savedLeftForeArmLocalRot;
            if (leftHand != null)
                leftHand.localRotation = savedLeftHandLocalRot;

            if (rightArm != null)
                rightArm.localRotation = savedRightArmLocalRot;
            if (rightForeArm != null)
                rightForeArm.localRotation = savedRightForeArmLocalRot;
            if (rightHand != null)
                rightHand.localRotation = savedRightHandLocalRot;

            if (leftLeg != null)
                leftLeg.localRotation = savedLeftLegLocalRot;
            if (rightLeg != null)
                rightLeg.localRotation = savedRightLegLocalRot;

            // Finger bones are restored through the helper from the snapshot it took in
            // SaveFingers.
            handBiomechanics.RestoreFingers();

            hasSaved = false;
        }

        /// <summary>
        /// Adds this frame's secondary motion to the freshly sampled pose, and the order of steps
        /// matters. It snapshots the sampled locals, handles kind transitions, and advances the
        /// weights, exertion, breathing, stance and every impulse envelope. It then measures
        /// landings, yaw rate and work-hand motion. Finally it applies hips, spine, shoulders,
        /// arms, idle micro-life, gestures, knee relief and the pot cradle, and runs the hand pass
        /// last. A dt of zero still applies the posture, with most smoothers jumping straight to
        /// their targets. motionId selects work-specific behaviour and may be null.
        /// </summary>
        public void ApplyAfterSample(float dt, CharacterMotionKind kind, string motionId = null)
        {
            // Negative dt is treated as zero, and long frames as 0.25 s.
            dt = Mathf.Clamp(dt, 0f, WeightBlendSeconds);

            // The snapshot must come before any change below so that RestoreBeforeSample brings
            // back exactly the sampled pose.
            if (hips != null)
            {
                savedHipsLocalPos = hips.localPosition;
                savedHipsLocalRot = hips.localRotation;
            }

            if (spine1 != null)
                savedSpine1LocalRot = spine1.localRotation;

            if (spine2 != null && spine2 != spine1)
                savedSpine2LocalRot = spine2.localRotation;

            if (neck != null)
                savedNeckLocalRot = neck.localRotation;

            if (head != null)
                savedHeadLocalRot = head.localRotation;

            if (leftShoulder != null)
                savedLeftShoulderLocalRot = leftShoulder.localRotation;

            if (rightShoulder != null)
                savedRightShoulderLocalRot = rightShoulder.localRotation;

            if (leftArm != null)
                savedLeftArmLocalRot = leftArm.localRotation;

            if (leftForeArm != null)
                savedLeftForeArmLocalRot = leftForeArm.localRotation;

            if (leftHand != null)
                savedLeftHandLocalRot = leftHand.localRotation;

            if (rightArm != null)
                savedRightArmLocalRot = rightArm.localRotation;

            if (rightForeArm != null)
                savedRightForeArmLocalRot = rightForeArm.localRotation;

            if (rightHand != null)
                savedRightHandLocalRot = rightHand.localRotation;

            if (leftLeg != null)
                savedLeftLegLocalRot = leftLeg.localRotation;

            if (rightLeg != null)
                savedRightLegLocalRot = rightLeg.localRotation;

            // Snapshot pre-finger hand locals before stateful hand biomechanics mutates bones.
            handBiomechanics.SaveFingers();
            hasSaved = true;

            // On the first call the weights jump straight to the current kind instead of blending
            // up from zero.
            if (!initializedKind)
            {
                lastKind = kind;
                initializedKind = true;
                idleWeight = kind == CharacterMotionKind.Idle ? 1f : 0f;
                sitWeight = kind == CharacterMotionKind.Sit ? 1f : 0f;
                workWeight = kind == CharacterMotionKind.Work ? 1f : 0f;
            }
            else if (kind != lastKind)
            {
                // Stop / end-locomotion settle tells (absolute, overwrites any prior).
                if (CharacterTransitionCurve.IsLocomotion(lastKind)
                    && CharacterTransitionCurve.IsStationary(kind))
                {
                    // Leaving locomotion for a stationary kind plays a settle nod sized by the
                    // kind just left: run 3.8°, jump 2.8°, anything else 2.1°. It replaces any
                    // settle still playing.
                    settleImpulseDeg = lastKind == CharacterMotionKind.Run ? 3.8f
                        : lastKind == CharacterMotionKind.Jump ? 2.8f : 2.1f;
                    settleTimer = 0f;
                }
                else if (lastKind == CharacterMotionKind.Work)
                {
                    // Ending work into idle or sit plays a negative settle, raises exertion to at
                    // least 0.35 and starts the post-work release.
                    if (kind == CharacterMotionKind.Idle || kind == CharacterMotionKind.Sit)
                    {
                        settleImpulseDeg = -1.65f;
                        settleTimer = 0f;
                        exertion = Mathf.Max(exertion, 0.35f);
                        postWorkReleaseImpulseDeg = 4.2f;
                        postWorkReleaseTimer = 0f;
                    }
                }

                // Entering work from any other kind starts the crouch-entry pitch and the pelvis
                // pull-back.
                if (lastKind != CharacterMotionKind.Work && kind == CharacterMotionKind.Work)
                {
                    crouchEntryImpulseDeg = 4.8f;
                    crouchEntryBackMax = 0.012f;
                    crouchEntryTimer = 0f;
                }

                // Leaving sit plays the stand-up transfer, with the arms swinging back by up to
                // 6°; entering sit plays the entry pitch.
                if (lastKind == CharacterMotionKind.Sit && kind != CharacterMotionKind.Sit)
                {
                    sitStandImpulseDeg = 8.5f;
                    sitStandArmMaxDeg = -6.0f;
                    sitStandTimer = 0f;
                    sitEntryImpulseDeg = 0f;
                }
                else if (lastKind != CharacterMotionKind.Sit && kind == CharacterMotionKind.Sit)
                {
                    sitEntryImpulseDeg = 6.2f;
                    sitEntryTimer = 0f;
                    sitStandImpulseDeg = 0f;
                }

                // Start / immediate-locomotion lean-offs (impulse-decay, run > walk).
                if (CharacterTransitionCurve.IsStationary(lastKind)
                    && (kind == CharacterMotionKind.Run || kind == CharacterMotionKind.Walk))
                {
                    // Starting walk or run from a stationary kind. The run amplitudes are about
                    // 1.75 to 1.8 times the walk ones.
                    bool run = kind == CharacterMotionKind.Run;
                    launchImpulseDeg = run ? 7.2f : 4.0f;
                    launchComMax = run ? 0.022f : 0.012f;
                    launchDipMax = run ? 0.014f : 0.008f;
                    launchArmMax = run ? -7.0f : -4.0f;
                    launchTimer = 0f;
                }
                else if (lastKind == CharacterMotionKind.Walk && kind == CharacterMotionKind.Run)
                {
                    // Walk→run gets a smaller secondary whip.
                    launchImpulseDeg = 4.2f;
                    launchComMax = 0.013f;
                    launchDipMax = 0.008f;
                    launchArmMax = -4.2f;
                    launchTimer = 0f;
                }
                else if (CharacterTransitionCurve.IsStationary(kind) && launchImpulseDeg > 0.001f)
                {
                    // Rapid direction/state churn: fade out the prior whip rather than stack it.
                    launchImpulseDeg *= 0.35f;
                }
                // lastKind changes only here, on a change of kind, so each transition's impulses
                // fire exactly once.
                lastKind = kind;
            }

            // Exponential approach with a 0.25 s time constant. At dt = 1/60 each weight closes
            // about 6.5 percent of the remaining gap per frame, and about 63 percent after 0.25 s.
            // The three weights blend independently, so during a blend they need not sum to one.
            float blendA = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt / WeightBlendSeconds);
            idleWeight = Mathf.Lerp(idleWeight, kind == CharacterMotionKind.Idle ? 1f : 0f, blendA);
            sitWeight = Mathf.Lerp(sitWeight, kind == CharacterMotionKind.Sit ? 1f : 0f, blendA);
            workWeight = Mathf.Lerp(workWeight, kind == CharacterMotionKind.Work ? 1f : 0f, blendA);

            // Exertion: rises during run/jump, settles toward a partial level during walk/work, decays otherwise.
            if (kind == CharacterMotionKind.Run || kind == CharacterMotionKind.Jump)
            {
                // Rises linearly at 0.45 per second, so it reaches 1 from zero in about 2.2 s.
                exertion = Mathf.Min(1f, exertion + dt * 0.45f);
            }
            else if (kind == CharacterMotionKind.Walk || kind == CharacterMotionKind.Work)
            {
                float targetExert = 0.35f;
                // Walk and work pull exertion toward 0.35 from either side with a 2.5 s time
                // constant, cooling off after a sprint and warming up from rest.
                exertion = Mathf.Lerp(exertion, targetExert, dt <= 0f ? 1f : 1f - Mathf.Exp(-dt / 2.5f));
            }
            else
            {
                // Idle, sit and any other kind decay exertion exponentially toward zero.
                exertion = Mathf.Max(0f, exertion * Mathf.Exp(-dt / ExertionDecaySeconds));
            }

            // On a deep-breath cycle the idle target slows by 10 percent, lengthening that breath.
            float exertionAdjIdle = restingIdleBreathHz * (1f - 0.10f * deepBreathFactor);
            // Walk and run targets scale with the character's resting idle rate. Example: a
            // resting rate of 0.26 Hz gives a run target of 0.48 × 0.26 / 0.24 = 0.52 Hz. Idle,
            // sit and other kinds blend from the resting rate toward 0.391 Hz as exertion rises.
            float targetBreathHz = kind switch
            {
                CharacterMotionKind.Run => RunBreathHz * (restingIdleBreathHz / IdleBreathHz),
                CharacterMotionKind.Jump => RunBreathHz * 0.92f,
                CharacterMotionKind.Walk => WalkBreathHz * (restingIdleBreathHz / IdleBreathHz),
                CharacterMotionKind.Work => restingWorkBreathHz,
                _ => Mathf.Lerp(exertionAdjIdle, WalkBreathHz * 1.15f, exertion),
            };
            // The rate eases toward its target with a 1.2 s time constant, so breathing speed
            // never jumps on a change of kind.
            breathRateHz = Mathf.Lerp(breathRateHz, targetBreathHz, dt <= 0f ? 1f : 1f - Mathf.Exp(-dt / 1.2f));
            // Whole cycles are counted from the integer part of breathPhase / 2π, and a long frame
            // that crosses several boundaries counts them all. Because the phase starts at the
            // seeded offset, the first boundary comes less than one full cycle in.
            int prevCycle = (int)(breathPhase / (Mathf.PI * 2f));
            breathPhase += dt * breathRateHz * Mathf.PI * 2f;
            int newCycle = (int)(breathPhase / (Mathf.PI * 2f));
            if (newCycle > prevCycle)
            {
                breathCycleCount += newCycle - prevCycle;
                // When the count reaches the scheduled cycle, the whole next cycle is deep, and
                // the one after is scheduled 4 to 6 cycles later from a fresh xorshift draw.
                // Otherwise any deep cycle ends at this boundary.
                if (breathCycleCount >= nextDeepBreathCycle)
                {
                    lifeRng ^= lifeRng << 13;
                    lifeRng ^= lifeRng >> 17;
                    lifeRng ^= lifeRng << 5;
                    nextDeepBreathCycle = breathCycleCount + 4 + (int)((lifeRng & 255u) % 3u);
                    deepBreathFactor = 1f;
                }
                else
                {
                    deepBreathFactor = 0f;
                }
            }

            // The phase is shifted by a fraction of its own sine before the outer sine, which
            // skews the timing of rise and fall while keeping the result in [0, 1].
            float s = Mathf.Sin(breathPhase);
            float skew = 0.5f + 0.5f * Mathf.Sin(breathPhase - 0.18f * s);
            BreathCycle01 = Mathf.Clamp01(skew);

            // New stance targets are chosen only while idle. In other kinds the hold timer pauses
            // and the bias relaxes toward zero below.
            if (kind == CharacterMotionKind.Idle && dt > 0.0001f)
            {
                stanceHoldLeft -= dt;
                if (stanceHoldLeft <= 0f)
                {
                    lifeRng ^= lifeRng << 13;
                    lifeRng ^= lifeRng >> 17;
                    lifeRng ^= lifeRng << 5;
                    // Two draws: rL chooses the kind of shift, and rW sets both its size and the
                    // next hold time.
                    float rL = (lifeRng & 0xffffff) / 16777216f;
                    lifeRng ^= lifeRng << 13;
                    lifeRng ^= lifeRng >> 17;
                    lifeRng ^= lifeRng << 5;
                    float rW = (lifeRng & 0xffffff) / 16777216f;
                    // From a lean there is a 72 percent chance to cross to the other side at 0.62
                    // to 0.96, otherwise to settle near the centre within ±0.18. From near the
                    // centre the side is a coin toss. Example: target 0.82 with rL = 0.4 and rW =
                    // 0.5 gives a new target of -0.79 and a hold of 4.7 s.
                    if (stanceTarget > 0.25f)
                    {
                        stanceTarget = rL < 0.72f ? -Mathf.Lerp(0.62f, 0.96f, rW) : Mathf.Lerp(-0.18f, 0.18f, rW);
                    }
                    else if (stanceTarget < -0.25f)
                    {
                        stanceTarget = rL < 0.72f ? Mathf.Lerp(0.62f, 0.96f, rW) : Mathf.Lerp(-0.18f, 0.18f, rW);
                    }
                    else
                    {
                        stanceTarget = (rL < 0.5f ? -1f : 1f) * Mathf.Lerp(0.65f, 0.96f, rW);
                    }

                    stanceHoldLeft = Mathf.Lerp(3f, 6.4f, rW);
                    StanceShifts++;
                }
            }

            if (dt > 0.0001f)
            {
                // Smoothed follow with a 0.78 s smooth time and a top speed of 2 units per second.
                // Outside idle the target is 0, which centres the stance. At near-zero dt the bias
                // and its velocity are left unchanged.
                stanceBias = Mathf.SmoothDamp(
                    stanceBias,
                    kind == CharacterMotionKind.Idle ? stanceTarget : 0f,
                    ref stanceVel,
                    0.78f,
                    2.0f,
                    dt);
            }

            swayTime += dt;
            // Two-sine sway within [-1, 1], weighted 0.68 and 0.32.
            float sway = Mathf.Sin(swayTime * swayFreqA + swayPhaseA) * 0.68f
                         + Mathf.Sin(swayTime * swayFreqB + swayPhaseB) * 0.32f;

            // The stance offset mixes 62 percent of the wandering bias with 38 percent sway.
            // idleNoise mixes the bias with two slower sines and drives the idle spine yaw. Both
            // are clamped to [-1, 1] before being scaled by the idle limits.
            float stanceOffset = Mathf.Clamp(stanceBias * 0.62f + sway * 0.38f, -1f, 1f);
            float idleNoise = Mathf.Clamp(
                stanceBias * 0.45f
                + 0.38f * Mathf.Sin(swayTime * (swayFreqA * 0.72f) + swayPhaseB)
                + 0.22f * Mathf.Cos(swayTime * (swayFreqB * 0.61f) + swayPhaseA),
                -1f,
                1f);

            // If locomotion starts while a settle is still playing, its amplitude decays with a
            // 0.1 s time constant so the stop nod does not run over the new gait.
            if (CharacterTransitionCurve.IsLocomotion(kind) && Mathf.Abs(settleImpulseDeg) > 0.001f && dt > 0f)
                settleImpulseDeg *= Mathf.Exp(-dt / 0.1f);

            // Timers stop advancing at 2 s; every window that reads them closes before that, and
            // resetting a timer to 0 restarts it.
            if (settleTimer < 2f)
                settleTimer += dt;
            // Damped sine: zero at the transition, a first peak near 0.15 s, then ringing out
            // until the cut at 1.5 s, by which time exp(-6.5t) is below 0.0001. Example: an
            // impulse of 3.8 at t = 0.15 gives 3.8 × 0.377 × 0.976 × 1.85 ≈ 2.6°.
            float settlePitch = settleTimer < 1.5f && Mathf.Abs(settleImpulseDeg) > 0.01f
                ? settleImpulseDeg * Mathf.Exp(-6.5f * settleTimer) * Mathf.Sin(9f * settleTimer) * 1.85f
                : 0f;
            CurrentSettlePitchDeg = settlePitch;
            // The COM shift and arm sway follow only positive settles, the stop nods. The negative
            // post-work settle pitches the spine without them.
            float settleCom = (settleImpulseDeg > 0.01f && settleTimer < 1.5f)
                ? Mathf.Clamp(settlePitch * 0.0048f, -0.006f, 0.018f) : 0f;
            float settleArm = (settleImpulseDeg > 0.01f && settleTimer < 1.5f)
                ? Mathf.Clamp(settlePitch * 0.72f, -2.8f, 2.8f) : 0f;
            CurrentSettleComShiftMeters = settleCom;
            CurrentSettleArmDecayDeg = settleArm;

            // Returning to a stationary kind fades any launch lean with a 0.1 s time constant.
            if (CharacterTransitionCurve.IsStationary(kind) && launchImpulseDeg > 0.001f && dt > 0f)
                launchImpulseDeg *= Mathf.Exp(-dt / 0.1f);
            if (launchTimer < 2f)
                launchTimer += dt;
            // The envelope (t/τ)·e^(1−t/τ) rises from 0 to exactly 1 at t = τ = 0.14 s and then
            // decays. A run start therefore peaks at 7.2° pitch, 0.022 m forward COM shift, 0.014
            // m dip and -7° arm swing at 0.14 s. It is cut at 1.2 s, and tiny tails snap to zero.
            float launchT = (StartStopAndCarryEnabled && launchTimer < 1.2f && launchImpulseDeg > 0.01f)
                ? (launchTimer / 0.14f) * Mathf.Exp(1f - launchTimer / 0.14f)
                : 0f;
            if (launchT < 0.0001f)
                launchT = 0f;
            float launchPitch = launchImpulseDeg * launchT;
            float launchCom = launchComMax * launchT;
            float launchDip = -launchDipMax * launchT;
            float launchArm = launchArmMax * launchT;
            // The stop arm swing reuses the settle oscillation at 1.45 times its size, clamped to
            // ±5.5°.
            float stopArm = StartStopAndCarryEnabled && settleImpulseDeg > 0.01f && settleTimer < 1.5f
                ? Mathf.Clamp(settlePitch * 1.45f, -5.5f, 5.5f) : 0f;
            CurrentLaunchPitchDeg = launchPitch;
            CurrentLaunchComShiftMeters = launchCom;
            CurrentLaunchHipDipMeters = launchDip;
            CurrentStopArmSwingDeg = stopArm;

            // The crouch entry fades fast once work ends. Its envelope peaks at 0.18 s and is cut
            // at 1.3 s, so a 4.8° impulse gives 4.8° of pitch and 0.012 m of pelvis pull-back at
            // the peak.
            if (kind != CharacterMotionKind.Work && crouchEntryImpulseDeg > 0.001f && dt > 0f)
                crouchEntryImpulseDeg *= Mathf.Exp(-dt / 0.1f);
            if (crouchEntryTimer < 2f)
                crouchEntryTimer += dt;
            float crouchEntryT = WorkCrouchNaturalismEnabled
                && crouchEntryTimer < 1.3f && crouchEntryImpulseDeg > 0.01f
                ? (crouchEntryTimer / 0.18f) * Mathf.Exp(1f - crouchEntryTimer / 0.18f)
                : 0f;
            if (crouchEntryT < 0.0001f)
                crouchEntryT = 0f;
            float crouchPitch = crouchEntryImpulseDeg * crouchEntryT;
            float crouchBack = -crouchEntryBackMax * crouchEntryT;
            // The post-work release fades fast if work resumes. It peaks at 0.16 s and, unlike the
            // crouch entry, also lifts the arms by 3.2° and lowers the clavicles by 2.4° at the
            // peak.
            if (kind == CharacterMotionKind.Work && postWorkReleaseImpulseDeg > 0.001f && dt > 0f)
                postWorkReleaseImpulseDeg *= Mathf.Exp(-dt / 0.1f);
            if (postWorkReleaseTimer < 2f)
                postWorkReleaseTimer += dt;
            float postWorkReleaseT = WorkCrouchNaturalismEnabled
                && postWorkReleaseTimer < 1.3f && postWorkReleaseImpulseDeg > 0.01f
                ? (postWorkReleaseTimer / FlourishInterruptDecaySeconds)
                    * Mathf.Exp(1f - postWorkReleaseTimer / FlourishInterruptDecaySeconds)
                : 0f;
            if (postWorkReleaseT < 0.0001f)
                postWorkReleaseT = 0f;
            float postWorkReleasePitch = postWorkReleaseImpulseDeg * postWorkReleaseT;
            float postWorkReleaseArm = 3.2f * postWorkReleaseT;
            float postWorkReleaseShoulder = 2.4f * postWorkReleaseT;
            CurrentCrouchEntryPitchDeg = crouchPitch;
            CurrentCrouchEntryPelvisBackMeters = crouchBack;
            CurrentPostWorkReleaseDeg = postWorkReleasePitch;

            // Time since the last Jump frame, capped at 10 s. nearJump reads it below to keep the
            // landing arm flare available for 0.65 s after a jump ends.
            if (kind == CharacterMotionKind.Jump)
                sinceJumpSeconds = 0f;
            else if (sinceJumpSeconds < MinFlourishIntervalSeconds)
                sinceJumpSeconds += dt;

            if (landingTimer < 2f)
                landingTimer += dt;

            // Landing detection works from the hips' height above the root, differenced per frame.
            if (hips != null && dt > 0.0001f)
            {
                float curRel = hips.position.y - root.position.y;
                if (!hasPrevHips)
                {
                    prevHipsRelY = curRel;
                    prevHipsVelY = 0f;
                    hasPrevHips = true;
                }
                else
                {
                    float deltaHip = curRel - prevHipsRelY;
                    // A change of more than 0.25 m in one frame is taken as a pose snap rather
                    // than motion: the history resets and no landing is detected.
                    if (Mathf.Abs(deltaHip) > 0.25f)
                    {
                        prevHipsRelY = curRel;
                        prevHipsVelY = 0f;
                    }
                    else
                    {
                        float curVelY = deltaHip / dt;
                        // A landing is a fall faster than 0.65 m/s followed by a braking of at
                        // least 0.45 m/s within one frame, ending at no more than 0.35 m/s upward,
                        // at least 0.4 s after the last landing. Severity maps the fall speed:
                        // -1.05 m/s gives (1.05 − 0.35) / 1.4 = 0.5, hence a 3.8° absorption, a
                        // 0.016 m hip dip and 0.25 extra exertion.
                        if (prevHipsVelY < -0.65f && curVelY > prevHipsVelY + 0.45f
                            && curVelY <= 0.35f && landingTimer > 0.4f)
                        {
                            float sev = Mathf.Clamp01((-prevHipsVelY - 0.35f) / 1.4f);
                            landingImpulseDeg = Mathf.Lerp(2.4f, 5.2f, sev);
                            landingHipDipMax = Mathf.Lerp(0.010f, 0.022f, sev);
                            landingTimer = 0f;
                            LandingsDetected++;
                            exertion = Mathf.Min(1f, exertion + 0.25f);
                        }
                        prevHipsRelY = curRel;
                        prevHipsVelY = curVelY;
                    }
                }
            }

            // Fast landing envelope peaking at 0.09 s and cut at 1 s. landingEnv also gates the
            // jump ascent and the arm flare below.
            float landingEnv = (landingTimer < 1f && landingImpulseDeg > 0.01f)
                ? (landingTimer / 0.09f) * Mathf.Exp(1f - landingTimer / 0.09f)
                : 0f;
            float landingDip = landingImpulseDeg * landingEnv;
            float landingHipDip = -landingHipDipMax * landingEnv;
            CurrentLandingAbsorptionDeg = landingDip;
            CurrentLandingHipDipMeters = landingHipDip;

            if (sitStandTimer < 2f) sitStandTimer += dt;
            if (sitEntryTimer < 2f) sitEntryTimer += dt;
            // The stand-up envelope peaks at 0.14 s (cut at 0.85 s) and the sit-entry one at 0.13
            // s (cut at 0.65 s). The release term starts 0.18 s after sit entry, peaks 0.16 s
            // later, and subtracts up to 1.8°.
            float sitStandEnv = ContactAndSitJumpEnabled && sitStandTimer < 0.85f && sitStandImpulseDeg > 0.01f
                ? (sitStandTimer / 0.14f) * Mathf.Exp(1f - sitStandTimer / 0.14f)
                : 0f;
            float sitEntryEnv = ContactAndSitJumpEnabled && sitEntryTimer < 0.65f && sitEntryImpulseDeg > 0.01f
                ? (sitEntryTimer / 0.13f) * Mathf.Exp(1f - sitEntryTimer / 0.13f)
                : 0f;
            float sitEntryReleaseEnv = ContactAndSitJumpEnabled && sitEntryTimer > 0.18f && sitEntryTimer < 0.85f
                    && sitEntryImpulseDeg > 0.01f
                ? ((sitEntryTimer - 0.18f) / FlourishInterruptDecaySeconds)
                    * Mathf.Exp(1f - (sitEntryTimer - 0.18f) / FlourishInterruptDecaySeconds)
                : 0f;
            // At the peaks the pitch is 8.5° when standing up and 6.2° when sitting down, less the
            // release. The arms swing back by up to 6° when standing and 3.5° when sitting.
            float sitTransferPitch = sitStandImpulseDeg * sitStandEnv
                + sitEntryImpulseDeg * sitEntryEnv
                - 1.8f * sitEntryReleaseEnv;
            float sitTransferArm = sitStandArmMaxDeg * sitStandEnv - 3.5f * sitEntryEnv;
            CurrentSitStandTransferDeg = sitTransferPitch;

            // While jumping and rising faster than 0.28 m/s, by last frame's hip velocity, and not
            // inside a landing, the spine counter-pitches by up to 3.8°, reached at 1.33 m/s. The
            // value is smoothed with a 0.07 s time constant.
            float jumpAscentTarget = ContactAndSitJumpEnabled && kind == CharacterMotionKind.Jump
                && prevHipsVelY > 0.28f && landingEnv < 0.15f
                ? Mathf.Clamp01((prevHipsVelY - 0.28f) / 1.05f) * 3.8f
                : 0f;
            float jumpAscentBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / 0.07f);
            smoothedJumpAscentDeg = Mathf.Lerp(smoothedJumpAscentDeg, jumpAscentTarget, jumpAscentBlend);
            if (smoothedJumpAscentDeg < 0.001f)
                smoothedJumpAscentDeg = 0f;
            CurrentJumpAscentPoiseDeg = smoothedJumpAscentDeg;

            // Character frame for every world-space delta: root up, root forward flattened onto
            // the up plane, and right from their cross product. The fallbacks keep the frame
            // defined when the root is degenerate or faces straight up.
            Vector3 up = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, up);
            if (fwd.sqrMagnitude < 1e-6f)
                fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(up, fwd).normalized;

            if (!hasPrevForward)
            {
                prevForward = fwd;
                hasPrevForward = true;
                smoothedYawRate = 0f;
            }
            else if (dt > 0.0001f)
            {
                // Yaw change about up. A change above 120° in one frame is treated as a snap and
                // contributes zero rate.
                float signedYaw = Vector3.SignedAngle(prevForward, fwd, up);
                prevForward = fwd;
                float rawYawRate = Mathf.Abs(signedYaw) > 120f ? 0f : signedYaw / dt;
                // The rate is smoothed with a 0.08 s time constant. Example: a steady 90°/s turn
                // while running gives a bank target of 90 × 0.045 = 4.05°, under the 5.8° cap, and
                // a twist target of 90 × 0.065 = 5.85°.
                float rateA = 1f - Mathf.Exp(-dt / TurnRateSmoothSeconds);
                smoothedYawRate = Mathf.Lerp(smoothedYawRate, rawYawRate, rateA);
            }

            // Bank gain and cap depend on the kind: run 0.045 capped at 5.8°, walk 0.030 capped at
            // 3.8°, jump 0.025 capped at 3°, anything else 0.018 capped at 2.4°.
            float bankGainEffective = kind switch
            {
                CharacterMotionKind.Run => 0.045f,
                CharacterMotionKind.Walk => 0.030f,
                CharacterMotionKind.Jump => 0.025f,
                _ => 0.018f,
            };
            float bankCapEffective = kind switch
            {
                CharacterMotionKind.Run => MaxTurnBankDeg,
                CharacterMotionKind.Walk => 3.8f,
                CharacterMotionKind.Jump => 3.0f,
                _ => 2.4f,
            };
            float targetBankDeg = Mathf.Clamp(smoothedYawRate * bankGainEffective, -bankCapEffective, bankCapEffective);
            float targetTwistDeg = Mathf.Clamp(smoothedYawRate * 0.065f, -MaxTurnTwistDeg, MaxTurnTwistDeg);
            // Bank and twist follow their targets with a 0.09 s time constant. Tiny residues snap
            // to zero so telemetry reads exactly 0 at rest.
            float turnBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / 0.09f);
            smoothedTurnBankDeg = Mathf.Lerp(smoothedTurnBankDeg, targetBankDeg, turnBlend);
            smoothedTurnTwistDeg = Mathf.Lerp(smoothedTurnTwistDeg, targetTwistDeg, turnBlend);
            if (Mathf.Abs(smoothedTurnBankDeg) < 0.0001f) smoothedTurnBankDeg = 0f;
            if (Mathf.Abs(smoothedTurnTwistDeg) < 0.0001f) smoothedTurnTwistDeg = 0f;
            CurrentTurnBankDeg = smoothedTurnBankDeg;
            CurrentTurnTwistDeg = smoothedTurnTwistDeg;

            float workCounterRight = 0f;
            float workCounterFwd = 0f;
            float workFollowYawTarget = 0f;
            float workFollowPitchTarget = 0f;
            // Work counterbalance uses the midpoint of both hands, or the one hand present,
            // relative to the hips in the character frame.
            if (workWeight > 0.001f && hips != null)
            {
                bool hasHand = leftHand != null || rightHand != null;
                if (hasHand)
                {
                    Vector3 hipsRel = (leftHand != null && rightHand != null)
                        ? ((leftHand.position + rightHand.position) * 0.5f) - hips.position
                        : (rightHand != null ? rightHand.position - hips.position : leftHand.position - hips.position);

                    float rightProj = Vector3.Dot(hipsRel, right);
                    float fwdProj = Vector3.Dot(hipsRel, fwd);

                    // The hips shift opposite the hands: 0.022 m per meter sideways, and 0.020 m
                    // per meter of forward reach beyond 0.18 m. Each is clamped to ±0.008 m and
                    // scaled by workWeight. Example: hands 0.4 m to the right give -0.0088 m,
                    // clamped to -0.008 m.
                    workCounterRight = Mathf.Clamp(-rightProj * 0.022f, -MaxWorkCounterShiftMeters, MaxWorkCounterShiftMeters) * workWeight;
                    workCounterFwd = Mathf.Clamp(-(fwdProj - 0.18f) * 0.020f, -MaxWorkCounterShiftMeters, MaxWorkCounterShiftMeters) * workWeight;

                    // On the first frame with hands, or at zero dt, the history is only seeded, so
                    // no velocity is computed from a stale position.
                    if (!hasPrevWorkHands || dt <= 0.0001f)
                    {
                        prevWorkHandRel = hipsRel;
                        smoothWorkHandVel = Vector3.zero;
                        hasPrevWorkHands = true;
                    }
                    else
                    {
                        Vector3 deltaHip = hipsRel - prevWorkHandRel;
                        prevWorkHandRel = hipsRel;
                        // A hand jump of more than 0.35 m in one frame counts as a discontinuity
                        // with zero velocity. Other velocities are capped at 3 m/s and smoothed
                        // over 0.1 s.
                        Vector3 leverVel = deltaHip.magnitude > 0.35f ? Vector3.zero : Vector3.ClampMagnitude(deltaHip / dt, 3f);
                        float velA = 1f - Mathf.Exp(-dt / 0.10f);
                        smoothWorkHandVel = Vector3.Lerp(smoothWorkHandVel, leverVel, velA);

                        float velRight = Vector3.Dot(smoothWorkHandVel, right);
                        float velFwd = Vector3.Dot(smoothWorkHandVel, fwd);
                        // The follow-through yaws with sideways hand speed and offset, and pitches
                        // with forward speed and any reach beyond 0.22 m. The results are clamped
                        // to ±4.5° and ±3°.
                        workFollowYawTarget = Mathf.Clamp((velRight * 3.2f + rightProj * 4.5f) * workWeight, -MaxWorkFollowYawDeg, MaxWorkFollowYawDeg);
                        workFollowPitchTarget = Mathf.Clamp(
                            (velFwd * 2.2f + Mathf.Max(0f, fwdProj - 0.22f) * 3.5f) * workWeight,
                            -MaxWorkFollowPitchDeg,
                            MaxWorkFollowPitchDeg);
                    }
                }
                else
                {
                    // Losing the hands, or leaving work, drops the history so the next frame seeds
                    // it again.
                    hasPrevWorkHands = false;
                }
            }
            else
            {
                hasPrevWorkHands = false;
            }

            // The counter-shift eases with a 0.14 s time constant. The follow-through uses
            // SmoothDamp with 0.14 s and speed caps of 60 and 45 degrees per second, and at zero
            // dt both jump straight to their targets.
            float counterBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / 0.14f);
            workCounterShiftRight = Mathf.Lerp(workCounterShiftRight, workCounterRight, counterBlend);
            workCounterShiftFwd = Mathf.Lerp(workCounterShiftFwd, workCounterFwd, counterBlend);
            if (dt <= 0.0001f)
            {
                workFollowYawDeg = workFollowYawTarget;
                workFollowYawVel = 0f;
                workFollowPitchDeg = workFollowPitchTarget;
                workFollowPitchVel = 0f;
            }
            else
            {
                workFollowYawDeg = Mathf.SmoothDamp(workFollowYawDeg, workFollowYawTarget, ref workFollowYawVel, 0.14f, 60f, dt);
                workFollowPitchDeg = Mathf.SmoothDamp(workFollowPitchDeg, workFollowPitchTarget, ref workFollowPitchVel, 0.14f, 45f, dt);
            }
            // Telemetry magnitudes of the two-axis shift and of the follow-through.
            CurrentWorkCounterShiftMeters = Mathf.Sqrt(
                workCounterShiftRight * workCounterShiftRight + workCounterShiftFwd * workCounterShiftFwd);
            CurrentWorkFollowThroughDeg = Mathf.Sqrt(
                workFollowYawDeg * workFollowYawDeg + workFollowPitchDeg * workFollowPitchDeg);

            // Carry and raze load from the current work motion.
            float carryLoadTarget = 0f;
            float razeLoadTarget = 0f;
            // Load is picked by motion id, ignoring case: harvest_pick gives full load, toss_seeds
            // and fertilize 0.72, plant_tree and squat_plant 0.58. raze drives a separate load
            // instead, and any other id gives none.
            if (StartStopAndCarryEnabled && workWeight > 0.001f && !string.IsNullOrEmpty(motionId))
            {
                if (string.Equals(motionId, "harvest_pick", StringComparison.OrdinalIgnoreCase))
                    carryLoadTarget = 1.0f * workWeight;
                else if (string.Equals(motionId, "toss_seeds", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(motionId, "fertilize", StringComparison.OrdinalIgnoreCase))
                    carryLoadTarget = 0.72f * workWeight;
                else if (string.Equals(motionId, "plant_tree", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase))
                    carryLoadTarget = 0.58f * workWeight;
                else if (string.Equals(motionId, "raze", StringComparison.OrdinalIgnoreCase))
                    razeLoadTarget = 1.0f * workWeight;
            }
            // Both loads ease with a 0.14 s time constant and snap to zero once negligible and no
            // longer targeted.
            float loadBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / 0.14f);
            smoothCarryLoadW += (carryLoadTarget - smoothCarryLoadW) * loadBlend;
            smoothRazeLoadW += (razeLoadTarget - smoothRazeLoadW) * loadBlend;
            if (smoothCarryLoadW < 0.0001f && carryLoadTarget == 0f) smoothCarryLoadW = 0f;
            if (smoothRazeLoadW < 0.0001f && razeLoadTarget == 0f) smoothRazeLoadW = 0f;

            // At full carry load the hips shift 0.014 m to the left, the spine rolls -4.6°, 3.6°
            // is added to the shoulder roll (all of it on the left, 35 percent on the right) and
            // -2.8° to the left arm. Raze instead rolls the spine against 45 percent of the work
            // follow yaw.
            float carryCounterPelvisRight = -0.014f * smoothCarryLoadW;
            float carryCounterRoll = -4.6f * smoothCarryLoadW - Mathf.Clamp(workFollowYawDeg * 0.45f, -4.5f, MaxWorkFollowYawDeg) * smoothRazeLoadW;
            float carryShoulderDrop = 3.6f * smoothCarryLoadW;
            float carryArmDrop = -2.8f * smoothCarryLoadW;
            CurrentCarryPelvisShiftMeters = carryCounterPelvisRight;
            CurrentCarryCounterRollDeg = carryCounterRoll;
            CurrentCarryShoulderDropDeg = carryShoulderDrop;

            // At full idle weight and a stance offset of 1, the hips shift 0.0095 m to the right.
            float lateralShift = stanceOffset * MaxIdleLateralShiftMeters * idleWeight;
            CurrentLateralShiftMeters = lateralShift;
            // The pelvis rolls 22 percent against the bank, and counter-yaws by a quarter of the
            // turn twist plus 22 percent of the work follow yaw.
            float bankTiltDeg = -smoothedTurnBankDeg * 0.22f;
            float twistRollDeg = -smoothedTurnTwistDeg * 0.25f - workFollowYawDeg * 0.22f;

            // The hips are touched only when some contribution is nonzero, so they keep exactly
            // their sampled transform otherwise.
            bool anyHips = idleWeight > 0.0001f
                || Mathf.Abs(landingHipDip) > 1e-5f
                || Mathf.Abs(launchDip) > 1e-5f
                || CurrentWorkCounterShiftMeters > 1e-5f
                || Mathf.Abs(carryCounterPelvisRight) > 1e-5f
                || Mathf.Abs(settleCom) > 1e-5f
                || Mathf.Abs(launchCom) > 1e-5f
                || Mathf.Abs(crouchBack) > 1e-5f
                || Mathf.Abs(bankTiltDeg) > 0.0001f
                || Mathf.Abs(twistRollDeg) > 0.0001f;
            if (hips != null && anyHips)
            {
                // World-space offsets sum every hip contribution along the sideways, forward and
                // vertical axes.
                hips.position +=
                    right * (lateralShift + workCounterShiftRight + carryCounterPelvisRight)
                    + fwd * (workCounterShiftFwd + settleCom + launchCom + crouchBack)
                    + up * (landingHipDip + launchDip);

                float pelvisRollDeg = -stanceOffset * MaxIdlePelvisRollDeg * idleWeight + bankTiltDeg;
                if (Mathf.Abs(pelvisRollDeg) > 0.0001f || Mathf.Abs(twistRollDeg) > 0.0001f)
                {
                    // The yaw about up and the roll about forward pre-multiply the world rotation,
                    // so they act in the character frame rather than on the bone's local axes.
                    Quaternion q = Quaternion.AngleAxis(twistRollDeg, up)
                        * Quaternion.AngleAxis(pelvisRollDeg, fwd);
                    hips.rotation = q * hips.rotation;
                }
            }

            // Terrain balance reads the cue only during walk and run. Other kinds feed zero, and
            // the smoothed slopes ease out with a 0.15 s time constant.
            bool isTerrainLocomotion = kind == CharacterMotionKind.Walk || kind == CharacterMotionKind.Run;
            float fwdSlopeCue = TerrainBalanceEnabled && isTerrainLocomotion ? terrainFwdSlopeCueDeg : 0f;
            float sideSlopeCue = TerrainBalanceEnabled && isTerrainLocomotion ? terrainSideSlopeCueDeg : 0f;

            float slopeSmoothBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / 0.15f);
            smoothTerrainFwdSlopeDeg += (fwdSlopeCue - smoothTerrainFwdSlopeDeg) * slopeSmoothBlend;
            smoothTerrainSideSlopeDeg += (sideSlopeCue - smoothTerrainSideSlopeDeg) * slopeSmoothBlend;
            if (Mathf.Abs(smoothTerrainFwdSlopeDeg) < 0.0001f && fwdSlopeCue == 0f)
                smoothTerrainFwdSlopeDeg = 0f;
            if (Mathf.Abs(smoothTerrainSideSlopeDeg) < 0.0001f && sideSlopeCue == 0f)
                smoothTerrainSideSlopeDeg = 0f;

            // Slope bands start at 3° and reach full strength at 16° forward or 14° sideways.
            // Example: a smoothed 9.5° uphill gives a band of 0.5 and 2.3° of thoracic pitch; 9.5°
            // downhill gives -1.7° of pitch and 4.25° of arm abduction.
            float worldUphillPitchBand =
                SmoothBand01(3f, 16f, smoothTerrainFwdSlopeDeg);
            float worldDownhillPitchBand =
                SmoothBand01(3f, 16f, -smoothTerrainFwdSlopeDeg);
            float worldSideBalanceBand =
                SmoothBand01(3f, 14f, Mathf.Abs(smoothTerrainSideSlopeDeg));
            // A zero side slope counts as positive, but its band is 0, so nothing is applied.
            float worldSideSign = smoothTerrainSideSlopeDeg >= 0f ? 1f : -1f;

            float projFwdSlopeThoracicPitch = 4.6f * worldUphillPitchBand - 3.4f * worldDownhillPitchBand;
            float projFwdSlopeAdduct = 8.5f * worldDownhillPitchBand;
            float projSideBandSlope = 8.5f * worldSideBalanceBand * worldSideSign;

            float projThoracicPitch = projFwdSlopeThoracicPitch;
            CurrentTerrainThoracicPitchDeg = projThoracicPitch;
            CurrentTerrainArmAbductDeg = projFwdSlopeAdduct;
            CurrentTerrainSideBalanceDeg = projSideBandSlope;

            // Breath gain grows to 1.45 with exertion, and by a further 28 percent on a deep idle
            // breath.
            float breathGain = Mathf.Lerp(1f, 1.45f, exertion)
                               * (1f + 0.28f * deepBreathFactor * idleWeight);
            // Breath pitch is centred on 0.35 of the cycle rather than half, so it is positive
            // over more of the cycle. chestPitch inverts it for the spine.
            float breathPitch = (BreathCycle01 - 0.35f) * ChestBreathPitchDeg * breathGain;
            float chestPitch = -breathPitch;
            // Full work weight adds 2.2° of thoracic pitch.
            float workPoisePitch = workWeight * WorkPoiseThoracicPitchDeg;
            CurrentWorkPoisePitchDeg = workPoisePitch;
            float spineRoll = stanceOffset * MaxIdleSpineCounterRollDeg * idleWeight;
            // Idle spine yaw also applies while sitting, at 75 percent of sit weight, with the
            // combined weight clamped to 1.
            float spineYaw = idleNoise * MaxIdleSpineYawDeg * Mathf.Clamp01(idleWeight + sitWeight * 0.75f);

            // The upper spine rolls 78 percent against the bank, and spineTwist follows the turn
            // twist in full.
            float spine2Roll = -smoothedTurnBankDeg * 0.78f;
            float spineTwist = smoothedTurnTwistDeg;

            // Every yaw and pitch contribution is split 45/55 between spine1 and spine2; when
            // spine2 aliases spine1, only the 45 percent share is applied. Idle roll is split
            // 55/45, and bank and carry roll are split evenly.
            if (spine1 != null)
            {
                // The pitch adds settle, launch, crouch entry, landing, sit transfer, work poise,
                // follow-through and terrain, and subtracts the post-work release and the jump
                // ascent.
                float pitchPart = chestPitch * 0.45f
                                  + (settlePitch + launchPitch + crouchPitch - postWorkReleasePitch + landingDip
                                     + sitTransferPitch - smoothedJumpAscentDeg + workPoisePitch
                                     + workFollowPitchDeg + projThoracicPitch) * 0.45f;
                float rollPart = spineRoll * 0.55f + (spine2Roll + carryCounterRoll) * 0.5f;
                // Composed as yaw × roll × pitch about the character's up, forward and right axes,
                // then pre-multiplied into the world rotation.
                Quaternion delta = Quaternion.AngleAxis(spineYaw * 0.45f + (spineTwist + workFollowYawDeg) * 0.45f, up)
                    * Quaternion.AngleAxis(rollPart, fwd)
                    * Quaternion.AngleAxis(pitchPart, right);
                spine1.rotation = delta * spine1.rotation;
            }

            if (spine2 != null && spine2 != spine1)
            {
                float pitchPart = chestPitch * 0.55f
                                  + (settlePitch + launchPitch + crouchPitch - postWorkReleasePitch + landingDip
                                     + sitTransferPitch - smoothedJumpAscentDeg + workPoisePitch
                                     + workFollowPitchDeg + projThoracicPitch) * 0.55f;
                float rollPart = spineRoll * 0.45f + (spine2Roll + carryCounterRoll) * 0.5f;
                Quaternion delta = Quaternion.AngleAxis(spineYaw * 0.55f + (spineTwist + workFollowYawDeg) * 0.55f, up)
                    * Quaternion.AngleAxis(rollPart, fwd)
                    * Quaternion.AngleAxis(pitchPart, right);
                spine2.rotation = delta * spine2.rotation;
            }

            // Seated clavicles sink by up to 1.1° while the breath cycle is low.
            float sitClavicleRelease = ContactAndSitJumpEnabled ? sitWeight * (1f - BreathCycle01) * 1.1f : 0f;
            // Clavicle roll is the breath rise, minus the work drop and post-work release, plus 90
            // percent of the jump ascent. asymRelax tilts the two shoulders apart with the stance
            // bias.
            float clavicle = BreathCycle01 * ClavicleBreathRiseDeg * breathGain
                                - workWeight * WorkShoulderDropDeg - postWorkReleaseShoulder - sitClavicleRelease + smoothedJumpAscentDeg * 0.9f;
            float asymRelax = stanceBias * MaxAsymShoulderRelaxDeg * idleWeight;

            // The right shoulder rolls by the positive value and the left by the mirrored
            // negative. Asymmetry and carry drop enter with opposite signs on each side, and the
            // settle sway yaws the two shoulders in opposite directions.
            if (rightShoulder != null)
            {
                Quaternion sDelta = Quaternion.AngleAxis(clavicle + asymRelax * 0.55f + carryShoulderDrop * 0.35f, fwd);
                if (Mathf.Abs(settleArm) > 0.001f)
                    sDelta = Quaternion.AngleAxis(settleArm, up) * sDelta;
                rightShoulder.rotation = sDelta * rightShoulder.rotation;
            }

            if (leftShoulder != null)
            {
                Quaternion sDelta = Quaternion.AngleAxis(-(clavicle - asymRelax * 0.55f - carryShoulderDrop), fwd);
                if (Mathf.Abs(settleArm) > 0.001f)
                    sDelta = Quaternion.AngleAxis(-settleArm, up) * sDelta;
                leftShoulder.rotation = sDelta * leftShoulder.rotation;
            }

            // Turn arm balance applies only during walk and run, from the bank normalized by the
            // run cap into [-1, 1]. A full bank raises the arm on one side by 8.5°, lowers the
            // other by 2.2°, and adds 1.8° to one shoulder.
            float turnBankMagAbs = DynamicTurnAndLandingArmsEnabled && isTerrainLocomotion
                ? Mathf.Clamp(smoothedTurnBankDeg / MaxTurnBankDeg, -1f, 1f) : 0f;
            float turnBankMag01 = Mathf.Abs(turnBankMagAbs);
            float turnArmSign = 8.5f * turnBankMagAbs;
            // Landing arm flare needs a jump within the last 0.65 s. It scales with the landing
            // impulse, reaching full strength at 4.2°, and at its peak gives 12° of abduction with
            // the arms 6.5° down.
            bool nearJump = kind == CharacterMotionKind.Jump || sinceJumpSeconds < 0.65f;
            float landingFlareEnv = DynamicTurnAndLandingArmsEnabled && nearJump && landingEnv > 0.001f && landingImpulseDeg > 0.01f
                ? landingEnv * Mathf.Clamp01(landingImpulseDeg / 4.2f) : 0f;
            float landingArmFlare = 12.0f * landingFlareEnv;
            float landingArmDown = -6.5f * landingFlareEnv;
            CurrentTurnArmBalanceDeg = turnArmSign;
            CurrentLandingArmFlareDeg = landingArmFlare;

            // The arms are touched only when some contribution is active; otherwise they keep
            // their sampled rotations.
            bool anyArms = projFwdSlopeAdduct > 0.001f || worldUphillPitchBand > 0.001f
                || worldSideBalanceBand > 0.001f || turnBankMag01 > 0.001f
                || landingFlareEnv > 0.001f || Mathf.Abs(launchArm) > 0.001f
                || Mathf.Abs(stopArm) > 0.001f || Mathf.Abs(carryArmDrop) > 0.001f
                || postWorkReleaseArm > 0.001f || Mathf.Abs(sitTransferArm) > 0.001f;
            if (anyArms)
            {
                // Shared rotation of both arms about the right axis: the downhill band raises
                // them, the uphill band lowers them, and the landing, launch, stop and
                // sit-transfer swings add in.
                float shoulderSideLift = 4.2f * worldDownhillPitchBand - 3.6f * worldUphillPitchBand
                    + landingArmDown + launchArm - stopArm + sitTransferArm;
                float rightTurnArm = turnBankMag01 > 0.001f
                    ? (turnBankMagAbs < 0f ? 8.5f * turnBankMag01 : -2.2f * turnBankMag01) : 0f;
                float leftTurnArm = turnBankMag01 > 0.001f
                    ? (turnBankMagAbs > 0f ? 8.5f * turnBankMag01 : -2.2f * turnBankMag01) : 0f;
                // At full band, side slope raises the arm on the side given by the slope's sign by
                // 8.5° and lowers the other by 1.5°.
                float rightSideArm = worldSideBalanceBand > 0.001f
                    ? (worldSideSign > 0f ? 8.5f * worldSideBalanceBand : -1.5f * worldSideBalanceBand) : 0f;
                float leftSideArm = worldSideBalanceBand > 0.001f
                    ? (worldSideSign < 0f ? 8.5f * worldSideBalanceBand : -1.5f * worldSideBalanceBand) : 0f;
                // Carry drop applies only to the left arm. The left side is mirrored by negating
                // its abduction below.
                float rightTerrainAdduct = projFwdSlopeAdduct + rightSideArm + rightTurnArm + landingArmFlare + postWorkReleaseArm;
                float leftTerrainAdduct = projFwdSlopeAdduct + leftSideArm + leftTurnArm + landingArmFlare + carryArmDrop + postWorkReleaseArm;
                if (rightArm != null)
                {
                    if (Mathf.Abs(rightTerrainAdduct) > 0.001f || Mathf.Abs(shoulderSideLift) > 0.001f)
                        rightArm.rotation = Quaternion.AngleAxis(rightTerrainAdduct, fwd)
                            * Quaternion.AngleAxis(shoulderSideLift, right) * rightArm.rotation;
                }
                if (leftArm != null)
                {
                    if (Mathf.Abs(leftTerrainAdduct) > 0.001f || Mathf.Abs(shoulderSideLift) > 0.001f)
                        leftArm.rotation = Quaternion.AngleAxis(-leftTerrainAdduct, fwd)
                            * Quaternion.AngleAxis(shoulderSideLift, right) * leftArm.rotation;
                }
                // At full strength, side slope also lifts one shoulder by 2.4° and turn bank lifts
                // one by 1.8°.
                if (worldSideBalanceBand > 0.001f)
                {
                    float projArmShoulder = 2.4f * worldSideBalanceBand;
                    if (worldSideSign > 0f && rightShoulder != null)
                        rightShoulder.rotation = Quaternion.AngleAxis(projArmShoulder, fwd) * rightShoulder.rotation;
                    else if (worldSideSign < 0f && leftShoulder != null)
                        leftShoulder.rotation = Quaternion.AngleAxis(-projArmShoulder, fwd) * leftShoulder.rotation;
                }
                if (turnBankMag01 > 0.001f)
                {
                    float balanceShoulder = 1.8f * turnBankMag01;
                    if (turnBankMagAbs > 0f && leftShoulder != null)
                        leftShoulder.rotation = Quaternion.AngleAxis(-balanceShoulder, fwd) * leftShoulder.rotation;
                    else if (turnBankMagAbs < 0f && rightShoulder != null)
                        rightShoulder.rotation = Quaternion.AngleAxis(balanceShoulder, fwd) * rightShoulder.rotation;
                }
            }

            // Idle micro-life: arm and elbow breath plus a slow wrist drift, only while standing
            // idle without an active flourish.
            bool applyIdleLife = IdleMicroLifeEnabled && activeFlourish == IdleFlourishKind.None
                && kind == CharacterMotionKind.Idle;
            // Scaled by idle weight, so micro-life fades in as idle blends in.
            float idleLifeWeight = applyIdleLife ? idleWeight : 0f;
            if (idleLifeWeight > 0.0001f)
            {
                // Arm, elbow and wrist each mix the breath, centred on 0.45, with slow sines. The
                // left side uses factors of 0.85 to 0.92 of the right, so the two sides are not
                // exact mirrors.
                float breathNode = (BreathCycle01 - 0.45f) * breathGain;
                float armBreath = (2.6f * breathNode + 0.9f * Mathf.Sin(swayTime * 0.41f + swayPhaseA)) * idleLifeWeight;
                float elbowBreath = (2.8f * breathNode + 1.4f * Mathf.Sin(swayTime * 0.53f + swayPhaseB)) * idleLifeWeight;
                float wristDrift = (2.2f * Mathf.Sin(swayTime * 0.47f + swayPhaseA) + 1.1f * Mathf.Cos(swayTime * 0.79f + swayPhaseB)) * idleLifeWeight;
                CurrentIdleArmBreathDeg = armBreath;
                CurrentIdleElbowBreathDeg = elbowBreath;
                CurrentIdleWristDriftDeg = wristDrift;
                if (rightArm != null && Mathf.Abs(armBreath) > 0.001f)
                    rightArm.rotation = Quaternion.AngleAxis(armBreath, fwd) * rightArm.rotation;
                if (leftArm != null && Mathf.Abs(armBreath) > 0.001f)
                    leftArm.rotation = Quaternion.AngleAxis(-armBreath * 0.92f, fwd) * leftArm.rotation;
                if (rightForeArm != null && Mathf.Abs(elbowBreath) > 0.001f)
                    rightForeArm.rotation = Quaternion.AngleAxis(-elbowBreath, right) * rightForeArm.rotation;
                if (leftForeArm != null && Mathf.Abs(elbowBreath) > 0.001f)
                    leftForeArm.rotation = Quaternion.AngleAxis(-elbowBreath * 0.88f, right) * leftForeArm.rotation;
                if (rightHand != null && Mathf.Abs(wristDrift) > 0.001f)
                    rightHand.rotation = Quaternion.AngleAxis(wristDrift, right) * rightHand.rotation;
                if (leftHand != null && Mathf.Abs(wristDrift) > 0.001f)
                    leftHand.rotation = Quaternion.AngleAxis(-wristDrift * 0.85f, right) * leftHand.rotation;
            }
            else
            {
                CurrentIdleArmBreathDeg = 0f;
                CurrentIdleElbowBreathDeg = 0f;
                CurrentIdleWristDriftDeg = 0f;
            }

            // Gestures run after micro-life, so their reach and torso layers start from the
            // breathing pose. They are updated every frame so that an active one can fade out when
            // interrupted.
            UpdateAndApplyIdleFlourish(dt, kind, up, fwd, right);

            // Knee relief applies only to squat_plant during work.
            bool planting4Squat = ContactAndSitJumpEnabled && kind == CharacterMotionKind.Work
                && !string.IsNullOrEmpty(motionId)
                && string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase);
            float leftKneeRelief = 0f;
            float rightKneeRelief = 0f;
            Vector3 leftKneeAxis = right;
            Vector3 rightKneeAxis = right;
            if (planting4Squat && leftUpLeg != null && leftLeg != null && leftFoot != null)
            {
                // Angle between the thigh and shin directions: 0 for a straight leg, larger as the
                // knee bends. Past 116° the knee is eased by 0.34° per degree, capped at 12°, so
                // 140° gives 8.16°. The normal of the bend plane is the rotation axis.
                Vector3 a = leftLeg.position - leftUpLeg.position;
                Vector3 b = leftFoot.position - leftLeg.position;
                if (a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-6f)
                {
                    float interiorDeg = Vector3.Angle(a, b);
                    if (interiorDeg > 116f)
                        leftKneeRelief = Mathf.Min(12f, (interiorDeg - 116f) * 0.34f);
                    Vector3 nL = Vector3.Cross(a, b);
                    if (nL.sqrMagnitude > 1e-6f)
                        leftKneeAxis = nL.normalized;
                }
            }
            if (planting4Squat && rightUpLeg != null && rightLeg != null && rightFoot != null)
            {
                Vector3 a = rightLeg.position - rightUpLeg.position;
                Vector3 b = rightFoot.position - rightLeg.position;
                if (a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-6f)
                {
                    float interiorDeg = Vector3.Angle(a, b);
                    if (interiorDeg > 116f)
                        rightKneeRelief = Mathf.Min(12f, (interiorDeg - 116f) * 0.34f);
                    Vector3 nR = Vector3.Cross(a, b);
                    if (nR.sqrMagnitude > 1e-6f)
                        rightKneeAxis = nR.normalized;
                }
            }

            // Relief eases in and out with a 0.08 s time constant; without a squat the target is 0
            // and it fades away.
            float reliefBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / TurnRateSmoothSeconds);
            smoothedLeftKneeReliefDeg = Mathf.Lerp(smoothedLeftKneeReliefDeg, leftKneeRelief, reliefBlend);
            smoothedRightKneeReliefDeg = Mathf.Lerp(smoothedRightKneeReliefDeg, rightKneeRelief, reliefBlend);
            if (smoothedLeftKneeReliefDeg < 0.001f) smoothedLeftKneeReliefDeg = 0f;
            if (smoothedRightKneeReliefDeg < 0.001f) smoothedRightKneeReliefDeg = 0f;

            // A negative rotation about the bend normal turns the shin back toward the thigh
            // direction, reducing the bend.
            if (smoothedLeftKneeReliefDeg > 0.001f && leftLeg != null)
                leftLeg.rotation = Quaternion.AngleAxis(-smoothedLeftKneeReliefDeg, leftKneeAxis) * leftLeg.rotation;
            if (smoothedRightKneeReliefDeg > 0.001f && rightLeg != null)
                rightLeg.rotation = Quaternion.AngleAxis(-smoothedRightKneeReliefDeg, rightKneeAxis) * rightLeg.rotation;
            CurrentKneeReliefDeg = Mathf.Max(smoothedLeftKneeReliefDeg, smoothedRightKneeReliefDeg);

            // The pot cradle applies to plant_tree, and to squat_plant only while the planting
            // contact layer is off; the trowel grip applies to fertilize and toss_seeds. gripSquat
            // marks the squat cradle, which lifts the left forearm furthest.
            bool potCradleActive = WorkCradleAndClearanceEnabled && kind == CharacterMotionKind.Work
                && !string.IsNullOrEmpty(motionId)
                && ((!PlantingContactLayerActive && string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase))
                    || string.Equals(motionId, "plant_tree", StringComparison.OrdinalIgnoreCase));
            bool trowelGripActive = WorkCradleAndClearanceEnabled && kind == CharacterMotionKind.Work
                && !string.IsNullOrEmpty(motionId)
                && (string.Equals(motionId, "fertilize", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(motionId, "toss_seeds", StringComparison.OrdinalIgnoreCase));
            bool gripSquat = potCradleActive && string.Equals(motionId, "squat_plant", StringComparison.OrdinalIgnoreCase);

            float cradleBlend = dt <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / TurnRateSmoothSeconds);
            // The weight follows workWeight with a 0.08 s time constant while either grip is
            // active.
            smoothedPotCradleWeight = Mathf.Lerp(
                smoothedPotCradleWeight, (potCradleActive || trowelGripActive) ? workWeight : 0f, cradleBlend);
            if (smoothedPotCradleWeight < 0.001f) smoothedPotCradleWeight = 0f;

            CurrentRightDigOpenDeg = 0f;
            if (smoothedPotCradleWeight > 0.001f)
            {
                // At full weight the left forearm lifts 24° for the squat cradle, 10° for the tree
                // cradle and 6° for the trowel grip.
                float airT = (gripSquat ? 24f : (potCradleActive ? 10f : 6f)) * smoothedPotCradleWeight;
                if (leftForeArm != null && airT > 0.1f)
                    leftForeArm.rotation = Quaternion.AngleAxis(-airT, right) * leftForeArm.rotation;

                if (leftHand != null && handBiomechanics.HasValidLeft && handBiomechanics.LeftMiddle1 != null
                    && handBiomechanics.LeftIndex1 != null && handBiomechanics.LeftPinky1 != null)
                {
                    // The palm normal is hand-to-middle-knuckle crossed with index-to-pinky. The
                    // hand is turned toward palm-up by the shortest rotation, capped at 86° for
                    // the cradle or 150° for the trowel grip and scaled by weight.
                    Vector3 handToMid = handBiomechanics.LeftMiddle1.position - leftHand.position;
                    Vector3 indexToPinky = handBiomechanics.LeftPinky1.position - handBiomechanics.LeftIndex1.position;
                    Vector3 palmCurrent = Vector3.Cross(handToMid, indexToPinky);
                    if (palmCurrent.sqrMagnitude > 1e-6f)
                    {
                        palmCurrent.Normalize();
                        Quaternion rot = Quaternion.FromToRotation(palmCurrent, up);
                        float palmAngle;
                        Vector3 palmAxis;
                        rot.ToAngleAxis(out palmAngle, out palmAxis);
                        // ToAngleAxis can report an angle above 180°; flipping the angle and the
                        // axis gives the same rotation the short way round.
                        if (palmAngle > 180f)
                        {
                            palmAngle = 360f - palmAngle;
                            palmAxis = -palmAxis;
                        }
                        // Corrections under half a degree are skipped.
                        if (palmAxis.sqrMagnitude > 1e-6f && palmAngle > 0.5f)
                        {
                            float gripCap = trowelGripActive ? 150f : 86f;
                            float twistCap = Mathf.Min(palmAngle, gripCap) * smoothedPotCradleWeight;
                            leftHand.rotation = Quaternion.AngleAxis(twistCap, palmAxis.normalized) * leftHand.rotation;
                        }
                    }
                }

                if (potCradleActive)
                {
                    // The cradle yaws the right upper arm by up to 14° about up, reported as
                    // CurrentRightDigOpenDeg.
                    float rightGripOpenT = 14f * smoothedPotCradleWeight;
                    CurrentRightDigOpenDeg = rightGripOpenT;
                    if (rightArm != null && rightGripOpenT > 0.1f)
                        rightArm.rotation = Quaternion.AngleAxis(rightGripOpenT, up) * rightArm.rotation;
                }
            }

            if (!PlantingContactLayerActive)
            {
                // Hand biomechanics run after the pot/idle-life posture passes so finger curl
                // layers on top of the current pose.
                handBiomechanics.Apply(
                    dt,
                    kind,
                    motionId,
                    breathPhase,
                    CurrentIdleFlourishWeight,
                    activeFlourish,
                    AsymmetricPropGripsEnabled,
                    WorkCradleAndClearanceEnabled,
                    ContactAndSitJumpEnabled);
            }

            // Palm-up telemetry is measured after all hand posing, from the same palm normal the
            // cradle uses.
            if (leftHand != null && handBiomechanics.HasValidLeft
                && handBiomechanics.LeftMiddle1 != null && handBiomechanics.LeftIndex1 != null
                && handBiomechanics.LeftPinky1 != null)
            {
                Vector3 palmNormal = Vector3.Cross(
                    handBiomechanics.LeftMiddle1.position - leftHand.position,
                    handBiomechanics.LeftPinky1.position - handBiomechanics.LeftIndex1.position);
                CurrentLeftPalmUpDot = palmNormal.sqrMagnitude > 1e-6f
                    ? Vector3.Dot(palmNormal.normalized, up) : 0f;
            }
            else
            {
                CurrentLeftPalmUpDot = 0f;
            }
        }

        /// <summary>
        /// Durations in seconds. Any other kind gets 0, which the update treats as producing no
        /// gesture.
        /// </summary>
        static float FlourishDurationSeconds(IdleFlourishKind kind)
        {
            return kind switch
            {
                IdleFlourishKind.Wave => 2.6f,
                IdleFlourishKind.Salute => 2.4f,
                IdleFlourishKind.Wink => 1.6f,
                IdleFlourishKind.HalfStep => 2.0f,
                IdleFlourishKind.LegRaiseShift => 2.3f,
                IdleFlourishKind.ScratchBackOfHead => 2.9f,
                IdleFlourishKind.ShoulderNeckLoosen => 2.5f,
                _ => 0f,
            };
        }

        /// <summary>
        /// Schedules, plays and interrupts idle gestures. A gesture can start only while idle,
        /// above 0.9 idle weight, at least 0.45 s after a landing, and with gestures enabled. Every
        /// frame that fails this condition redraws the countdown, so a gesture needs 10 to 20 s of
        /// uninterrupted idling. Losing the condition mid-gesture freezes its progress and fades it
        /// out over 0.16 s.
        /// </summary>
        void UpdateAndApplyIdleFlourish(float dt, CharacterMotionKind kind, Vector3 up, Vector3 fwd, Vector3 right)
        {
            // Per-frame outputs are cleared first, so callers see zero whenever no gesture sets
            // them.
            CurrentWinkLeftWeight = 0f;
            CurrentWinkRightWeight = 0f;
            FlourishLeftFootLiftMeters = 0f;
            FlourishRightFootLiftMeters = 0f;
            FlourishLeftFootOffsetWorld = Vector3.zero;
            FlourishRightFootOffsetWorld = Vector3.zero;

            bool canFlourish = EnableIdleFlourishes
                && kind == CharacterMotionKind.Idle
                && idleWeight > 0.9f
                && landingTimer > 0.45f;
            if (!canFlourish || flourishInterrupting)
            {
                if (activeFlourish != IdleFlourishKind.None)
                {
                    flourishInterrupting = true;
                    // The interrupt fade falls linearly at 1/0.16 per second. At 0 the gesture
                    // ends and the fade resets to 1 for the next one.
                    if (dt > 0f)
                        flourishInterruptBlend = Mathf.Max(
                            0f,
                            flourishInterruptBlend - dt / FlourishInterruptDecaySeconds);
                    if (flourishInterruptBlend <= 0.001f)
                    {
                        activeFlourish = IdleFlourishKind.None;
                        flourishElapsed = 0f;
                        flourishDuration = 0f;
                        flourishInterrupting = false;
                        flourishInterruptBlend = 1f;
                    }
                }
                else if (dt > 0.00001f)
                {
                    // Redrawn on every blocked frame, which also advances lifeRng.
                    nextFlourishTimer = Mathf.Lerp(
                        MinFlourishIntervalSeconds,
                        MaxFlourishIntervalSeconds,
                        NextLife());
                }
            }
            else if (dt > 0.00001f && activeFlourish == IdleFlourishKind.None)
            {
                // Counts down only while no gesture is active.
                nextFlourishTimer -= dt;
                if (nextFlourishTimer <= 0f)
                {
                    // Picks an enum value from 1 to 7. If it repeats the last gesture it steps to
                    // the next value, wrapping 7 to 1, so this picker never plays the same gesture
                    // twice in a row. The side is then a coin toss.
                    int next = 1 + ((int)(NextLife() * 7f)) % 7;
                    if (next == (int)lastFlourish)
                        next = 1 + (next % 7);
                    activeFlourish = (IdleFlourishKind)next;
                    lastFlourish = activeFlourish;
                    flourishElapsed = 0f;
                    flourishDuration = FlourishDurationSeconds(activeFlourish);
                    flourishSide = NextLife() < 0.5f ? -1f : 1f;
                    flourishInterrupting = false;
                    flourishInterruptBlend = 1f;
                    IdleFlourishesTriggered++;
                    nextFlourishTimer = Mathf.Lerp(
                        MinFlourishIntervalSeconds,
                        MaxFlourishIntervalSeconds,
                        NextLife());
                }
            }

            // With no gesture, or one of zero duration, the weight is zero and no bone is changed.
            if (activeFlourish == IdleFlourishKind.None || flourishDuration <= 0.01f)
            {
                CurrentIdleFlourishWeight = 0f;
                return;
            }

            // Progress freezes while interrupting, so the gesture holds its shape while the
            // interrupt fade removes it.
            if (dt > 0f && !flourishInterrupting)
                flourishElapsed += dt;
            float normalized = Mathf.Clamp01(flourishElapsed / flourishDuration);
            // A finished gesture ends at once, without an interrupt fade.
            if (!flourishInterrupting && flourishElapsed >= flourishDuration)
            {
                activeFlourish = IdleFlourishKind.None;
                flourishElapsed = 0f;
                flourishDuration = 0f;
                CurrentIdleFlourishWeight = 0f;
                return;
            }

            // Eases in over the first 22 percent and out over the last 24 percent of the gesture;
            // interruptEase smoothsteps the linear interrupt fade. Example: at normalized 0.1,
            // inBlend is the smoothstep of 0.455, about 0.43, and outBlend is 1.
            float inBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(normalized / 0.22f));
            float outBlend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - normalized) / IdleBreathHz));
            float interruptEase =
                flourishInterruptBlend * flourishInterruptBlend * (3f - 2f * flourishInterruptBlend);
            float env = inBlend * outBlend * interruptEase;
            CurrentIdleFlourishWeight = env;
            if (env <= 0.0001f)
                return;

            // Reach targets are built from the head position, or from an estimate above the hips
            // or root when no head is bound.
            Vector3 shoulder = head != null
                ? head.position
                : (hips != null ? hips.position + up * 0.62f : root.position + up * 1.5f);
            // Reach offsets scale with the right arm length relative to 0.51 m, clamped to
            // 0.85–1.18. The 0.27 and 0.24 m fallback lengths give exactly 1.
            float limbScale = Mathf.Clamp(
                (rightUpperLen + rightLowerLen) / 0.51f,
                0.85f,
                1.18f);

            switch (activeFlourish)
            {
                case IdleFlourishKind.Wave:
                    {
                        // Wave: a sine arc over the middle 66 percent of the gesture, with a
                        // 2.5-cycle tremor that swings the hand target sideways and rolls the
                        // wrist by up to 14°.
                        float t = Mathf.Clamp01((normalized - 0.16f) / 0.66f);
                        float wavePulse = Mathf.Sin(t * Mathf.PI);
                        float waveTremor = Mathf.Sin(t * Mathf.PI * 5f) * wavePulse;
                        Vector3 target = shoulder
                            + right * ((0.31f + waveTremor * 0.085f) * limbScale)
                            + up * ((0.09f + Mathf.Abs(waveTremor) * 0.025f) * limbScale)
                            + fwd * (0.18f * limbScale);
                        Vector3 pole = (right * 0.62f - up * 0.72f - fwd * 0.30f).normalized;
                        BlendRightArmToTarget(target, pole, env, 13f * env, waveTremor * 14f, up, fwd, right);
                        ApplyFlourishTorsoHead(env, -0.012f, -1.5f, -2.2f, 3.5f, -2.0f, -4.5f, 3.0f, up, fwd, right);
                    }
                    break;
                case IdleFlourishKind.Salute:
                    {
                        // Salute uses its own in and out ramps (20 and 22 percent) for both the
                        // arm and the torso.
                        float saluteIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(normalized / 0.20f));
                        float saluteOut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - normalized) / 0.22f));
                        float saluteEnv = saluteIn * saluteOut * interruptEase;
                        Vector3 target = shoulder
                            + right * (0.145f * limbScale)
                            + up * (0.068f * limbScale)
                            + fwd * (0.135f * limbScale);
                        Vector3 pole = (right * 0.88f - up * 0.16f + fwd * 0.24f).normalized;
                        BlendRightArmToTarget(target, pole, saluteEnv, 10f * saluteEnv, 0f, up, fwd, right);
                        ApplyFlourishTorsoHead(saluteEnv, 0f, -2.4f, 0f, -1.5f, -2.5f, 0f, 0f, up, fwd, right);
                    }
                    break;
                case IdleFlourishKind.ScratchBackOfHead:
                    {
                        // Scratch: the target sits behind the head, with a 3-cycle tremor and a
                        // wrist rub of up to 8°.
                        float t = Mathf.Clamp01((normalized - 0.18f) / 0.64f);
                        float drag = Mathf.Sin(t * Mathf.PI);
                        float tremor = Mathf.Sin(t * Mathf.PI * 6f) * drag;
                        Vector3 target = shoulder
                            + right * ((0.12f + tremor * 0.012f) * limbScale)
                            + up * ((0.03f + tremor * 0.018f) * limbScale)
                            - fwd * (0.155f * limbScale);
                        Vector3 pole = (right * 0.82f + up * 0.48f + fwd * 0.26f).normalized;
                        BlendRightArmToTarget(target, pole, env, 15f * env, tremor * 8f, up, fwd, right);
                        ApplyFlourishTorsoHead(env, -0.014f, 2.0f, -2.5f, -3.5f, 6.5f, -5.5f, -4.5f, up, fwd, right);
                    }
                    break;
                case IdleFlourishKind.Wink:
                    {
                        // The wink closes between 14 and 26 percent of the gesture and reopens
                        // between 60 and 76 percent. flourishSide picks which wink weight is set
                        // and the direction of the lean.
                        float closeIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((normalized - 0.14f) / 0.12f));
                        float closeOut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.76f - normalized) / 0.16f));
                        float weight = closeIn * closeOut * interruptEase;
                        if (flourishSide >= 0f)
                            CurrentWinkRightWeight = weight;
                        else
                            CurrentWinkLeftWeight = weight;
                        ApplyFlourishTorsoHead(
                            env,
                            flourishSide * 0.008f,
                            -1.0f,
                            flourishSide * 1.8f,
                            flourishSide * 2.5f,
                            -1.5f,
                            flourishSide * 5.2f,
                            flourishSide * 4.5f,
                            up,
                            fwd,
                            right);
                    }
                    break;
                case IdleFlourishKind.HalfStep:
                    {
                        // HalfStep: two foot lifts of up to 0.062 m, at 10–48 and 56–92 percent,
                        // on the flourishSide foot, plus a sideways and forward offset peaking
                        // mid-gesture. The hips lean to the opposite side, and the foot values are
                        // only reported for the caller.
                        float side = -flourishSide;
                        float shiftNode = Mathf.Sin(normalized * Mathf.PI);
                        float lift1 = normalized > 0.10f && normalized < 0.48f
                            ? Mathf.Sin((normalized - 0.10f) / 0.38f * Mathf.PI)
                            : 0f;
                        float lift2 = normalized > 0.56f && normalized < 0.92f
                            ? Mathf.Sin((normalized - 0.56f) / 0.36f * Mathf.PI)
                            : 0f;
                        float lift = Mathf.Max(lift1, lift2) * 0.062f * interruptEase;
                        Vector3 offset = (right * (flourishSide * 0.085f) + fwd * 0.055f) * (shiftNode * interruptEase);
                        if (flourishSide >= 0f)
                        {
                            FlourishRightFootLiftMeters = lift;
                            FlourishRightFootOffsetWorld = offset;
                        }
                        else
                        {
                            FlourishLeftFootLiftMeters = lift;
                            FlourishLeftFootOffsetWorld = offset;
                        }

                        ApplyFlourishTorsoHead(
                            env,
                            side * 0.036f,
                            0.8f,
                            -side * 2.4f,
                            flourishSide * 3.0f,
                            1.5f,
                            side * 2.0f,
                            flourishSide * 3.0f,
                            up,
                            fwd,
                            right);
                    }
                    break;
                case IdleFlourishKind.LegRaiseShift:
                    {
                        // LegRaiseShift: one held lift of up to 0.165 m between 12 and 90 percent,
                        // with the hips leaning away from the raised leg and both arms abducting
                        // by 6.5°.
                        float side = -flourishSide;
                        float carry = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((normalized - 0.12f) / 0.24f))
                            * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.90f - normalized) / 0.24f));
                        float lift = carry * 0.165f * interruptEase;
                        Vector3 offset = (fwd * 0.075f + right * (flourishSide * 0.035f))
                            * (carry * interruptEase);
                        if (flourishSide >= 0f)
                        {
                            FlourishRightFootLiftMeters = lift;
                            FlourishRightFootOffsetWorld = offset;
                        }
                        else
                        {
                            FlourishLeftFootLiftMeters = lift;
                            FlourishLeftFootOffsetWorld = offset;
                        }

                        ApplyFlourishTorsoHead(
                            env,
                            side * 0.044f,
                            -1.8f,
                            -side * 3.2f,
                            -flourishSide * 2.5f,
                            1.5f,
                            side * 2.2f,
                            0f,
                            up,
                            fwd,
                            right);
                        if (leftArm != null)
                            leftArm.rotation = Quaternion.AngleAxis(-6.5f * carry * interruptEase, fwd) * leftArm.rotation;
                        if (rightArm != null)
                            rightArm.rotation = Quaternion.AngleAxis(6.5f * carry * interruptEase, fwd) * rightArm.rotation;
                    }
                    break;
                case IdleFlourishKind.ShoulderNeckLoosen:
                    {
                        // ShoulderNeckLoosen: the shoulders roll up to 6.5° and then back by 2.8°,
                        // while the head rolls and yaws through one full sine cycle toward
                        // flourishSide.
                        float drift = Mathf.Sin(Mathf.Clamp01(normalized / 0.55f) * Mathf.PI) * 6.5f
                            - Mathf.Sin(Mathf.Clamp01((normalized - 0.45f) / 0.55f) * Mathf.PI) * 2.8f;
                        float rollWave = Mathf.Sin(normalized * Mathf.PI * 2f) * env;
                        if (rightShoulder != null)
                            rightShoulder.rotation = Quaternion.AngleAxis(drift * env, fwd) * rightShoulder.rotation;
                        if (leftShoulder != null)
                            leftShoulder.rotation = Quaternion.AngleAxis(-drift * env, fwd) * leftShoulder.rotation;
                        ApplyFlourishTorsoHead(
                            env,
                            0f,
                            -1.5f * Mathf.Sin(normalized * Mathf.PI),
                            0f,
                            0f,
                            2.5f * Mathf.Sin(normalized * Mathf.PI),
                            rollWave * 11.5f * flourishSide,
                            rollWave * 10f * flourishSide,
                            up,
                            fwd,
                            right);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies a gesture's torso layer scaled by env: a sideways hip shift, a spine2 rotation,
        /// and a head rotation split 40 percent to the neck and 60 percent to the head. Each
        /// rotation is yaw × roll × pitch in the character frame, pre-multiplied onto the world
        /// rotation.
        /// </summary>
        void ApplyFlourishTorsoHead(
            float env,
            float hipShiftRight,
            float spinePitch,
            float spineRoll,
            float spineYaw,
            float headPitch,
            float headRoll,
            float headYaw,
            Vector3 up,
            Vector3 fwd,
            Vector3 right)
        {
            if (hips != null && Mathf.Abs(hipShiftRight) > 0.00001f)
                hips.position += right * (hipShiftRight * env);

            if (spine2 != null && Mathf.Abs(spinePitch) + Mathf.Abs(spineRoll) + Mathf.Abs(spineYaw) > 0.001f)
            {
                Quaternion spineDelta =
                    Quaternion.AngleAxis(spineYaw * env, up) *
                    Quaternion.AngleAxis(spineRoll * env, fwd) *
                    Quaternion.AngleAxis(spinePitch * env, right);
                spine2.rotation = spineDelta * spine2.rotation;
            }

            if (neck != null && Mathf.Abs(headPitch) + Mathf.Abs(headRoll) + Mathf.Abs(headYaw) > 0.001f)
            {
                Quaternion neckDelta =
                    Quaternion.AngleAxis(headYaw * 0.4f * env, up) *
                    Quaternion.AngleAxis(headRoll * 0.4f * env, fwd) *
                    Quaternion.AngleAxis(headPitch * 0.4f * env, right);
                neck.rotation = neckDelta * neck.rotation;
            }

            if (head != null && Mathf.Abs(headPitch) + Mathf.Abs(headRoll) + Mathf.Abs(headYaw) > 0.001f)
            {
                Quaternion headDelta =
                    Quaternion.AngleAxis(headYaw * 0.6f * env, up) *
                    Quaternion.AngleAxis(headRoll * 0.6f * env, fwd) *
                    Quaternion.AngleAxis(headPitch * 0.6f * env, right);
                head.rotation = headDelta * head.rotation;
            }
        }

        /// <summary>
        /// Two-bone reach for the right arm. It rolls the clavicle first, so the shoulder position
        /// used for solving includes that raise. It then solves the elbow toward the pole, aims the
        /// upper arm and forearm at full strength, and blends from the incoming pose toward that
        /// solution by weight. The hand keeps its incoming local rotation, and an optional wrist
        /// roll is added afterwards.
        /// </summary>
        void BlendRightArmToTarget(
            Vector3 targetWorld,
            Vector3 poleWorld,
            float weight,
            float clavRaiseDeg,
            float wristWaveDeg,
            Vector3 up,
            Vector3 fwd,
            Vector3 right)
        {
            if (rightArm == null || rightForeArm == null || rightHand == null || weight <= 0.0001f)
                return;

            if (rightShoulder != null && Mathf.Abs(clavRaiseDeg) > 0.001f)
                rightShoulder.rotation = Quaternion.AngleAxis(clavRaiseDeg, fwd) * rightShoulder.rotation;

            // The incoming locals are saved for the weighted blend after the full-strength solve.
            Quaternion savedUpper = rightArm.localRotation;
            Quaternion savedFore = rightForeArm.localRotation;
            Quaternion savedHand = rightHand.localRotation;

            Vector3 shoulderPos = rightArm.position;
            Vector3 toTarget = targetWorld - shoulderPos;
            float len = toTarget.magnitude;
            if (len < 0.0001f)
                return;

            Vector3 dir = toTarget / len;
            float a = rightUpperLen;
            float bL = rightLowerLen;
            // The reach distance is clamped between slightly more than the length difference and
            // 97 percent of full extension, so the triangle always exists and the arm never
            // reaches full extension.
            len = Mathf.Clamp(len, Mathf.Abs(a - bL) + 0.015f, (a + bL) * 0.97f);

            // The pole is made perpendicular to the reach. If it lies along the reach, the last
            // pole used is taken instead.
            Vector3 pole = Vector3.ProjectOnPlane(poleWorld, dir);
            if (pole.sqrMagnitude < 1e-6f)
                pole = Vector3.ProjectOnPlane(savedRightElbowPole, dir);
            pole.Normalize();
            savedRightElbowPole = pole;

            // Law of cosines: x is the distance along the reach to the foot of the elbow, and the
            // elbow sits sqrt(a² − x²) off that line toward the pole. Example: a = 0.27, b = 0.24
            // and a reach of 0.4 give x ≈ 0.219 and a height of about 0.158 m.
            float x = (a * a + len * len - bL * bL) / (2f * len);
            Vector3 elbow = shoulderPos + dir * x + pole * Mathf.Sqrt(Mathf.Max(0f, a * a - x * x));

            // The upper arm is aimed first so the elbow lands on the solved point, then the
            // forearm so the hand lands on the reach target. The order matters because the second
            // aim reads the forearm position the first one moved.
            AimBone(rightArm, rightForeArm.position, elbow);
            AimBone(rightForeArm, rightHand.position, shoulderPos + dir * len);

            Quaternion ikUpper = rightArm.localRotation;
            Quaternion ikFore = rightForeArm.localRotation;
            rightArm.localRotation = Quaternion.Slerp(savedUpper, ikUpper, weight);
            rightForeArm.localRotation = Quaternion.Slerp(savedFore, ikFore, weight);
            rightHand.localRotation = savedHand;

            // Wrist roll about forward, scaled by the blend weight.
            if (Mathf.Abs(wristWaveDeg) > 0.01f)
                rightHand.rotation = Quaternion.AngleAxis(wristWaveDeg * weight, fwd) * rightHand.rotation;
        }

        /// <summary>
        /// Rotates the bone in world space by the shortest rotation that swings the child's current
        /// position onto targetPos around the bone's pivot. Degenerate vectors leave the bone
        /// unchanged.
        /// </summary>
        static void AimBone(Transform bone, Vector3 childPos, Vector3 targetPos)
        {
            Vector3 v1 = childPos - bone.position;
            Vector3 v2 = targetPos - bone.position;
            if (v1.sqrMagnitude < 1e-10f || v2.sqrMagnitude < 1e-10f)
                return;
            bone.rotation = Quaternion.FromToRotation(v1, v2) * bone.rotation;
        }

        /// <summary>
        /// Forwards the forearm twist redistribution to the hand biomechanics. No-op until
        /// <see cref="ApplyAfterSample"/> has saved the pose this update.
        /// </summary>
        public void RedistributeForearmTwistOnly()
        {
            if (!hasSaved)
                return;
            handBiomechanics.RedistributeForearmTwistOnly();
        }

        /// <summary>
        /// Planting finger/hand layer applied after twist redistribution. No-op until
        /// <see cref="ApplyAfterSample"/> has saved the pose this update.
        /// </summary>
        public void ApplyPlantingFingerLayer(
            float dt,
            float leftPotGraspWeight,
            float leftOpenReachWeight,
            bool rightTrowelGrip)
        {
            if (!hasSaved)
                return;
            handBiomechanics.ApplyPlantingFingerLayer(
                dt, leftPotGraspWeight, leftOpenReachWeight, rightTrowelGrip);
        }
    }
}
