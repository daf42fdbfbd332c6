/*
 * Layers procedural gaze, blinks and small facial expressions onto an animated humanoid once its
 * clip pose has been sampled. Each ApplyAfterSample call first snapshots the local pose of every
 * bound bone. It then resolves a world target for the focus mode, shifts it by glance and idle
 * drift, and turns spine, neck and head through smoothed yaw and pitch. Finally it aims the eyes
 * and offsets lids, brows, cheeks, mouth and FACS morphs from smoothed emote channels.
 * RestoreBeforeSample must run before the next animation sample, because the spine, neck, head and
 * eye rotations are applied on top of whatever pose the bones hold. One seeded generator drives
 * every random timer, so Reset can replay a schedule exactly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Runtime humanoid gaze/head solver. It runs after the Animator has written the clip
    /// pose and aims a constrained gaze direction at a focus target:
    ///   - gaze decomposed into head yaw/pitch under per-axis range limits,
    ///   - head takes a controlled share, the neck carries the rest (split by boneWeight),
    ///   - eyeballs rotate to the exact gaze so the eyes lead or anticipate the head,
    ///   - a small blink/lid system rides on top of the baked pose.
    /// Joints it cannot find are skipped, so it is safe on rigs without eye bones (the eye
    /// motion then lives in the animation itself). The pre-sample local pose is saved every
    /// frame and put back by RestoreBeforeSample, so the solver always works from the clean
    /// clip pose and never accumulates.
    /// </summary>
    public sealed class CharacterFocusRig
    {
        /// <summary>
        /// Eye rotation limits in degrees, measured in the head's yaw/pitch frame. AimEyeBone
        /// clamps each eye's yaw to ±EyeMaxAcrossDeg and its pitch to the range from −EyeMaxDownDeg
        /// to +EyeMaxUpDeg. The lid code divides the eyes' vertical angle by the up and down limits
        /// to get 0..1 lid-follow amounts.
        /// </summary>
        public const float EyeMaxAcrossDeg = 30f;
        public const float EyeMaxUpDeg = 11f;
        public const float EyeMaxDownDeg = 28f;
        /// <summary>
        /// SmoothDamp smooth times for the head angles: 0.24 s in Camera and Forward, 0.14 s in the
        /// payload modes. WorkHeadSmoothSeconds is also read as the release time of the turn cue,
        /// as the emote channel time constant, and as a scale in the work-lead and idle-roll terms,
        /// so changing it moves those too.
        /// </summary>
        const float HeadSmoothSeconds = 0.24f;
        const float WorkHeadSmoothSeconds = 0.14f;
        const float EyeSmoothSeconds = 0.045f;          // eyes fixate ~3x faster than head tracks
        const float EyeSaccadeSmoothSeconds = 0.020f;   // eyes snap almost immediately
        public const float SaccadeLeadSeconds = 0.09f;  // ~90 ms gaze lead before large head turns
        const float SaccadeLeadThresholdDeg = 16f;      // head delay engages only for larger gaze shifts
        const float GazeShiftBlinkThresholdDeg = 28f;   // blink coupling for large gaze shifts
        /// <summary>
        /// Hand velocity times WorkVelocityLeadSeconds gives the look-ahead offset in Hands mode.
        /// With velocity capped at 2.5 m/s the raw lead tops out at 0.375 m, so MaxWorkLeadMeters
        /// (0.22 m) is what bounds it at speed. Example: a hand moving at 1 m/s leads by 0.15 m.
        /// </summary>
        const float WorkVelocityLeadSeconds = 0.15f;   // tight lead so gaze does not outrun the hands
        const float MaxWorkVelocityMps = 2.5f;
        const float MaxWorkLeadMeters = 0.22f;
        const float LidBlinkTravelMeters = 0.0115f;     // upper lid close at blink
        readonly float lidBlinkTravelMeters;              // adjusted per character by the lid rest offset
        readonly float restingGazePitchDeg;               // calibrated per rig
        /// <summary>
        /// Lid, brow and face offsets are millimetre-scale distances added to the saved clip
        /// positions along headUpLocal, headLeftLocal, headFwdLocal or lidDownLocal; they never
        /// accumulate, because each frame starts again from the saved values.
        /// </summary>
        const float LidDownGazeFollowMeters = 0.0028f;  // upper lid follows eye-down gaze
        const float LidUpGazeFollowMeters = 0.0022f;    // upper lid opens with eye-up gaze
        const float LidBottomBlinkTravelMeters = 0.0022f;
        const float LidBottomUpGazeFollowMeters = 0.0008f;
        const float BrowUpGazeLiftMeters = 0.0024f;
        const float BrowBlinkDipMeters = 0.0007f;

        /// <summary>
        /// Bound bones. Every one except root and head may be null, and each use is guarded, so
        /// rigs missing eyes, lids, brows or face bones simply skip that layer. Bind never builds a
        /// rig without a head, and the constructor and ApplyAfterSample dereference head directly.
        /// </summary>
        readonly Transform root;
        readonly Transform hips, spine2, neck, head, leftHand, rightHand, leftEye, rightEye;
        readonly Transform leftLidTop, rightLidTop, leftLidBot, rightLidBot;
        /// <summary>
        /// Shoulder bones parented directly to the neck, found by name in the constructor. Their
        /// world pose is held fixed while the neck turns, so the gaze solve does not drag the arms.
        /// </summary>
        readonly Transform neckChildLeftShoulder;
        readonly Transform neckChildRightShoulder;
        /// <summary>
        /// Brow bones with per-element side flags computed once from bone names; the flags choose
        /// which way asymmetric raises, wink compensation and inward/outward slides push each brow.
        /// </summary>
        readonly Transform[] innerBrows;
        readonly Transform[] outerBrows;
        readonly bool[] innerBrowIsLeft;
        readonly bool[] innerBrowIsRight;
        readonly bool[] outerBrowIsLeft;
        readonly Transform leftCheek, rightCheek, leftCaninus, rightCaninus;
        readonly Transform leftMouthCorner, rightMouthCorner, leftUpperLip, rightUpperLip, midUpperLip, nose;

        readonly Vector2[] headDirObjAnglesDeg = new Vector2[4];
        readonly Vector2[] eyeDirObjAnglesDeg = new Vector2[3];

        /// <summary>
        /// Solve-basis axes stored in the head's local space at bind time, so transforming them by
        /// the current head rotation gives a forward/up/left frame that follows the head.
        /// lidDownLocal is simply −headUpLocal.
        /// </summary>
        readonly Vector3 headFwdLocal, headUpLocal, headLeftLocal, lidDownLocal;
        /// <summary>
        /// hasSaved is true only between an ApplyAfterSample and the next RestoreBeforeSample; it
        /// keeps a restore from writing the zero-initialised saved values before any snapshot
        /// exists.
        /// </summary>
        bool hasSaved;
        Quaternion savedSpine2Local, savedNeckLocal, savedHeadLocal;
        Quaternion savedLeftEyeLocal, savedRightEyeLocal;
        Quaternion savedNeckLShLocalRot, savedNeckRShLocalRot;
        Vector3 savedNeckLShLocalPos, savedNeckRShLocalPos;
        Vector3 savedLeftLidLocal, savedRightLidLocal;
        Vector3 savedLeftLidBotLocal, savedRightLidBotLocal;
        /// <summary>
        /// Indexed in step with innerBrows and outerBrows, so those arrays must hold at most three
        /// and two entries; Bind passes exactly that many.
        /// </summary>
        readonly Vector3[] savedInnerBrows = new Vector3[3];
        readonly Vector3[] savedOuterBrows = new Vector3[2];
        Vector3 savedLeftCheek, savedRightCheek, savedLeftCaninus, savedRightCaninus;
        Vector3 savedLeftMouthCorner, savedRightMouthCorner, savedLeftUpperLip, savedRightUpperLip, savedMidUpperLip, savedNose;

        /// <summary>
        /// headAnglesDeg is the smoothed head aim in degrees (x yaw, positive toward the face's
        /// left; y pitch, positive up) and headVelDeg is its SmoothDamp velocity. The per-eye
        /// angles hold each eye's smoothed yaw/pitch relative to the head.
        /// </summary>
        Vector2 headAnglesDeg, headVelDeg, leftEyeAnglesDeg, rightEyeAnglesDeg;
        /// <summary>
        /// Extra world yaw put on spine2 in payload modes, with its SmoothDamp velocity.
        /// </summary>
        float trunkFollowYawDeg, trunkFollowYawVel;
        Vector2 smoothedGlanceDeg;

        /// <summary>
        /// rng is the xorshift state; initialRng keeps the seeded value so Reset restarts the exact
        /// sequence. Every random draw in the class comes from this one stream, so adding or
        /// reordering a Next() call changes all later timings for a given seed.
        /// </summary>
        readonly uint initialRng;
        uint rng;
        /// <summary>
        /// Countdown timers in seconds. blinkAt is −1 while no blink runs and otherwise the time
        /// since the blink began. sinceBlink counts from the end of the last blink and starts at
        /// 10, so the first large gaze shift may blink at once.
        /// </summary>
        float saccadeLeft, blinkLeft, blinkAt = -1f, sinceBlink = 10f;
        bool doubleBlink;
        /// <summary>
        /// Current micro-saccade offset in radians (x along head-left, y along head-up), replaced
        /// every 0.28–1.05 s.
        /// </summary>
        Vector2 saccadeRad;
        /// <summary>
        /// Last frame's unit direction from eyes to target. The angle between it and the new
        /// direction is the per-frame gaze step that triggers the head hold and gaze-shift blinks.
        /// </summary>
        Vector3 lastTargetDir;
        bool hasLastTargetDir;
        /// <summary>
        /// Seconds the head still holds while the eyes move first; set to SaccadeLeadSeconds by a
        /// large gaze step.
        /// </summary>
        float headLeadDelayLeft;
        float glanceLeft;
        bool glanceActive;
        Vector2 glanceYawPitchDeg;
        /// <summary>
        /// Mode seen by the last glance update; a change cancels a running glance.
        /// </summary>
        FocusMode lastMode = FocusMode.Camera;

        /// <summary>
        /// Previous hand positions and exponentially smoothed hand velocities in world space, fed
        /// to hand choice and look-ahead in the work modes.
        /// </summary>
        bool hasPrevHands;
        Vector3 prevLeftHandWorld;
        Vector3 prevRightHandWorld;
        Vector3 smoothLeftHandVel;
        Vector3 smoothRightHandVel;

        /// <summary>
        /// Scheduled emote state: the running kind, the last one chosen (so the next pick differs),
        /// elapsed and total time, per-plan strength, and which side's brow leads.
        /// </summary>
        FacialEmoteKind scheduledEmote = FacialEmoteKind.None;
        FacialEmoteKind lastScheduledEmote = FacialEmoteKind.None;
        float scheduledEmoteElapsed;
        float scheduledEmoteDuration;
        float scheduledEmoteStrength = 1f;   // per-plan amplitude variation so emotes are never metronomic
        float emoteAsymSign = 1f;            // +1/-1: which brow side leads (natural face asymmetry)
        /// <summary>
        /// externalEmote and its weight hold a caller-set level. The smoothed channels are what the
        /// face bones and morphs actually read. workFocusFurrowWeight is the slowly blended
        /// concentration furrow of the work modes.
        /// </summary>
        FacialEmoteKind externalEmote = FacialEmoteKind.None;
        float externalEmoteWeight;
        float smoothedSquint;
        float smoothedBrowRaise;
        float smoothedBrowFurrow;
        float smoothedSmile;
        float workFocusFurrowWeight;

        // Resting warmth: a cue-driven "engaged" base expression (soft lids, raised brows,
        // soft lip-corner warmth) held in Camera/Forward modes. Rigs with FACS morphs skip it.
        const float RestingWarmSmileWeight = 0.44f;
        /// <summary>
        /// The RestingWarm weights act as minimum targets folded into the smile, brow-raise and
        /// squint channels while resting warmth is active, not as amounts added on top.
        /// </summary>
        const float RestingWarmBrowRaiseWeight = 0.23f;
        const float RestingWarmSoftLidWeight = 0.10f;

        // FACS expression drive — morph names "facs.<au>" or "facs_<au>". Weights 0..1 come from
        // the same smoothed channels the emote bones use. Multiple meshes may expose the same
        // morph (Face, eyelashes): every occurrence is driven identically.
        enum FacsKind { BlinkLeft, BlinkRight, Squint, BrowRaise, BrowFurrow, Smile, JawOpen }
        /// <summary>
        /// One FACS morph on one renderer. FullFrameWeight converts a 0..1 channel to the mesh's
        /// authored scale: with a last frame at 100, a 0.5 smile sets weight 50.
        /// </summary>
        struct FacsBinding
        {
            public SkinnedMeshRenderer Renderer;
            public int BlendShapeIndex;
            public float FullFrameWeight;   // weight of the last authored frame (e.g. 100 or 1)
            public FacsKind Kind;
        }
        /// <summary>
        /// Never null after construction: CollectFacsBindings returns an empty array when nothing
        /// matches, which ApplyAfterSample relies on when reading Length.
        /// </summary>
        readonly FacsBinding[] facsBindings;

        public bool HasEyeBones => leftEye != null && rightEye != null;
        public Vector3 CurrentTargetWorld { get; private set; }
        public Vector3 LeftEyeGazeWorld { get; private set; }
        public Vector3 RightEyeGazeWorld { get; private set; }
        public float ConvergenceAngleDeg => Vector3.Angle(LeftEyeGazeWorld, RightEyeGazeWorld);   // ~2-4 deg at 2 m, 0 at ~40 m
        public Vector2 HeadTurnDeg => headAnglesDeg;
        public float LidOpen { get; private set; } = 1f;
        public float WinkLeftWeight { get; private set; }
        public float WinkRightWeight { get; private set; }
        /// <summary>
        /// The wink weights persist until set again or until Reset. Per eye they combine with the
        /// blink by taking the larger closure, and they also shift the brows.
        /// </summary>
        public void SetWink(float leftWink01, float rightWink01)
        {
            WinkLeftWeight = Mathf.Clamp01(leftWink01);
            WinkRightWeight = Mathf.Clamp01(rightWink01);
        }

        // --- facial emotes --------------------------------------------------------
        public int Blinks { get; private set; }
        public bool EnableFacialEmotes { get; set; } = true;
        public bool EnableRestingWarmth { get; set; } = true;
        public bool EnableAmbientGlances { get; set; } = true;
        /// <summary>
        /// Weight used by BlendWorkTargetOverride, clamped to 0..1 when read.
        /// </summary>
        public float WorkTargetBlend { get; set; } = 1f;
        public bool TerrainFootingGazeEnabled { get; set; } = true;
        public bool TurnAnticipationGazeEnabled { get; set; } = true;
        public bool IdleMicroLifeEnabled { get; set; } = true;
        public bool WorkFocusNaturalismEnabled { get; set; } = true;
        /// <summary>
        /// Which hand the Hands mode is tracking: 0 left, 1 right, 0.5 when neutral, when there are
        /// no hands, or in another mode.
        /// </summary>
        public float AppliedWorkHandDominanceWeight { get; private set; } = 0.5f;
        float smoothedWorkHandRightWeight = 0.5f;

        // Interval range of the auto-scheduled facial emotes.
        const float MinEmoteIntervalSeconds = 6.5f;
        const float MaxEmoteIntervalSeconds = 14f;
        /// <summary>
        /// Seconds until the next auto-scheduled emote. It counts down only in Camera and Forward
        /// with emotes enabled, nothing scheduled and no external emote, so it pauses otherwise.
        /// </summary>
        float nextEmoteTimer;
        public bool HasFacialEmoteBones =>
            leftCheek != null && rightCheek != null && leftMouthCorner != null && rightMouthCorner != null;
        public bool HasFacsMorphs => facsBindings != null && facsBindings.Length > 0;
        public FacialEmoteKind ActiveEmote { get; private set; } = FacialEmoteKind.None;
        public float ActiveEmoteWeight { get; private set; }
        public float CurrentSquintWeight => smoothedSquint;
        public float CurrentBrowRaiseWeight => smoothedBrowRaise;
        public float CurrentBrowFurrowWeight => smoothedBrowFurrow;
        public float CurrentSmileWeight => smoothedSmile;
        /// <summary>
        /// This counter, like Blinks, Glances, SaccadeLeadTriggers and GazeShiftBlinks, is never
        /// cleared, not even by Reset.
        /// </summary>
        public int FacialEmotesTriggered { get; private set; }
        public float NextFacialEmoteInSeconds => nextEmoteTimer;

        /// <summary>
        /// Weights at or below 0.001 clear the kind. The weight is held as given and merged with
        /// any scheduled emote by taking the maximum per channel. It still reaches the face while
        /// EnableFacialEmotes is off, because only scheduling checks that flag, and while set it
        /// stops the auto-schedule timer.
        /// </summary>
        public void SetExternalEmote(FacialEmoteKind kind, float weight01)
        {
            externalEmote = weight01 > 0.001f ? kind : FacialEmoteKind.None;
            externalEmoteWeight = Mathf.Clamp01(weight01);
        }

        /// <summary>
        /// Starts an emote immediately, replacing any scheduled one, with duration floored at 0.4 s
        /// and strength clamped to 0..1. It also redraws nextEmoteTimer, which consumes one random
        /// draw and so shifts later random timings.
        /// </summary>
        public void TriggerFacialEmoteForTest(FacialEmoteKind kind, float strength = 1f, float durationSeconds = 2.6f)
        {
            if (kind == FacialEmoteKind.None)
            {
                ClearFacialEmoteForTest();
                return;
            }
            scheduledEmote = kind;
            lastScheduledEmote = kind;
            scheduledEmoteElapsed = 0f;
            scheduledEmoteDuration = Mathf.Max(0.4f, durationSeconds);
            scheduledEmoteStrength = Mathf.Clamp01(strength);
            emoteAsymSign = 1f;
            FacialEmotesTriggered++;
            nextEmoteTimer = Range(MinEmoteIntervalSeconds, MaxEmoteIntervalSeconds);
        }

        /// <summary>
        /// Matches case-insensitively on a five-character prefix "facs." or "facs_" and then an
        /// exact suffix: "FACS_Blink_L" lowercases to "facs_blink_l", whose suffix "blink_l" gives
        /// BlinkLeft. On false, kind holds a placeholder and must not be used.
        /// </summary>
        static bool TryParseFacsKind(string shapeName, out FacsKind kind)
        {
            kind = FacsKind.BlinkLeft;
            if (string.IsNullOrEmpty(shapeName)) return false;
            string lower = shapeName.ToLowerInvariant();
            if (!lower.StartsWith("facs.", StringComparison.Ordinal) &&
                !lower.StartsWith("facs_", StringComparison.Ordinal)) return false;
            switch (lower.Substring(5))
            {
                case "blink_l": kind = FacsKind.BlinkLeft; return true;
                case "blink_r": kind = FacsKind.BlinkRight; return true;
                case "squint": kind = FacsKind.Squint; return true;
                case "brow_raise": kind = FacsKind.BrowRaise; return true;
                case "brow_furrow": kind = FacsKind.BrowFurrow; return true;
                case "smile": kind = FacsKind.Smile; return true;
                case "jaw_open": kind = FacsKind.JawOpen; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Scans every skinned mesh under root, inactive ones included, and binds each recognised
        /// morph; several meshes carrying the same morph all get bindings. The last frame's weight
        /// is the full scale, with 100 used when a shape has no frames or a last weight near zero.
        /// </summary>
        static FacsBinding[] CollectFacsBindings(Transform root)
        {
            if (root == null) return Array.Empty<FacsBinding>();
            List<FacsBinding> found = null;
            SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                SkinnedMeshRenderer skinnedMeshRenderer = renderers[r];
                if (skinnedMeshRenderer == null || skinnedMeshRenderer.sharedMesh == null) continue;
                Mesh mesh = skinnedMeshRenderer.sharedMesh;
                int shapeCount = mesh.blendShapeCount;
                for (int i = 0; i < shapeCount; i++)
                {
                    if (!TryParseFacsKind(mesh.GetBlendShapeName(i), out FacsKind kind)) continue;
                    int frames = mesh.GetBlendShapeFrameCount(i);
                    float fullFrame = frames > 0 ? mesh.GetBlendShapeFrameWeight(i, frames - 1) : 100f;
                    if (fullFrame <= 1e-5f) fullFrame = 100f;
                    found ??= new List<FacsBinding>(16);
                    found.Add(new FacsBinding { Renderer = skinnedMeshRenderer, BlendShapeIndex = i, FullFrameWeight = fullFrame, Kind = kind });
                }
            }
            return found == null ? Array.Empty<FacsBinding>() : found.ToArray();
        }

        /// <summary>
        /// Zeroes every bound morph, whatever value the animation or anything else had written.
        /// </summary>
        void ResetFacsMorphs()
        {
            if (facsBindings == null) return;
            for (int i = 0; i < facsBindings.Length; i++)
            {
                FacsBinding binding = facsBindings[i];
                if (binding.Renderer != null) binding.Renderer.SetBlendShapeWeight(binding.BlendShapeIndex, 0f);
            }
        }

        // Reproducible test/replay setup: put the rig back to a known entry
        // state and re-seed the schedule RNG so a recorded seed rebuilds the
        // identical trace regardless of what the live session did before.
        public void Reset()
        {
            RestoreBeforeSample();   // clean rig pose before the first post-reset apply
            headAnglesDeg = leftEyeAnglesDeg = rightEyeAnglesDeg = Vector2.zero;
            headVelDeg = Vector2.zero;
            trunkFollowYawDeg = 0f;
            trunkFollowYawVel = 0f;
            smoothedGlanceDeg = Vector2.zero;
            glanceActive = false;
            glanceYawPitchDeg = Vector2.zero;
            headLeadDelayLeft = 0f;
            hasLastTargetDir = false;
            lastTargetDir = head != null ? head.TransformDirection(headFwdLocal).normalized : Vector3.forward;
            // The generator is rewound before the four timer draws below, which run in the same
            // order as in the constructor. After Reset they therefore take the same values as a
            // fresh rig with this seed, and the idle phases are redrawn on the next apply.
            rng = initialRng;
            idleMicroSeeded = false;
            idleMicroPhaseA = 0f;
            idleMicroPhaseB = 0f;
            lastMode = FocusMode.Camera;
            lastScheduledEmote = FacialEmoteKind.None;
            emoteAsymSign = 1f;
            scheduledEmoteStrength = 1f;
            terrainAheadSlopeDeg = 0f;
            terrainRoughnessMeters = 0f;
            smoothedTerrainGazePitchDeg = 0f;
            ResetTurnYawCue();
            ResetIdleMicroLifeState();
            ResetWorkFocusNaturalismState();
            blinkAt = -1f;
            doubleBlink = false;
            // Here sinceBlink starts at 0 rather than the field's initial 10, so a gaze-shift
            // blink needs 0.65 s of elapsed time after Reset.
            sinceBlink = 0f;
            LidOpen = 1f;
            WinkLeftWeight = 0f;
            WinkRightWeight = 0f;
            saccadeRad = Vector2.zero;
            saccadeLeft = Range(0.25f, 0.9f);
            blinkLeft = Range(1.2f, 4.5f);
            glanceLeft = Range(1.4f, 4.4f);
            nextEmoteTimer = Range(MinEmoteIntervalSeconds, MaxEmoteIntervalSeconds);
            // ClearFacialEmoteForTest makes no random draw, so it leaves the reseeded sequence
            // intact.
            ClearFacialEmoteForTest();
            hasPrevHands = false;
            prevLeftHandWorld = prevRightHandWorld = Vector3.zero;
            smoothLeftHandVel = smoothRightHandVel = Vector3.zero;
            AppliedTerrainGazePitchDeg = 0f;
            GazeErrorDeg = 0f;
            ResetFacsMorphs();
        }

        /// <summary>
        /// Clear transient blink, ambient-glance and idle-drift state only — gaze velocity, last
        /// target direction and the hand-velocity history survive, so a swap cannot pop an
        /// in-progress look and the head/neck solver keeps its lag.
        /// </summary>
        public void ClearTransientBlinkAndGlance()
        {
            // The blink, saccade and glance countdowns keep running, so the next blink and glance
            // arrive on their existing schedule.
            blinkAt = -1f;
            doubleBlink = false;
            LidOpen = 1f;
            saccadeRad = Vector2.zero;
            glanceActive = false;
            glanceYawPitchDeg = Vector2.zero;
            smoothedGlanceDeg = Vector2.zero;
            smoothedIdleDriftDeg = Vector2.zero;
            smoothedIdleHeadRollDeg = 0f;
        }

        /// <summary>
        /// Clears scheduled and external emotes and snaps all smoothed channels to zero.
        /// nextEmoteTimer and lastScheduledEmote are left alone, so the next automatic pick still
        /// avoids the previous kind.
        /// </summary>
        public void ClearFacialEmoteForTest()
        {
            scheduledEmote = FacialEmoteKind.None;
            scheduledEmoteElapsed = 0f;
            scheduledEmoteDuration = 0f;
            externalEmote = FacialEmoteKind.None;
            externalEmoteWeight = 0f;
            smoothedSquint = smoothedBrowRaise = smoothedBrowFurrow = smoothedSmile = 0f;
            workFocusFurrowWeight = 0f;
            ActiveEmote = FacialEmoteKind.None;
            ActiveEmoteWeight = 0f;
        }

        // --- ambient attention glances ---------------------------------------
        // In Camera and Forward modes, small glances occasionally break away a
        // visible fraction of the angular budget and then return on their own.
        // Work modes get no glances, and a glance never leaves the comfortable
        // eye/head budget of the resolved target.
        public int Glances { get; private set; }
        public bool IsGlancingAway => glanceActive;
        public Vector2 GlanceOffsetDeg => glanceActive ? glanceYawPitchDeg : Vector2.zero;
        // QA helpers: optional world-space point the work-mode target is blended toward
        // (by WorkTargetBlend), and the active tracked hand + its anticipated lead offset,
        // so gaze accuracy and velocity lead can be sampled mid-sequence.
        public Vector3? WorkTargetOverride { get; set; }
        public Vector3 ActiveHandAnchorWorld { get; private set; }
        public Vector3 AnticipatedLeadWorld { get; private set; }
        public float GazeErrorDeg { get; private set; }
        public float AppliedTerrainGazePitchDeg { get; private set; }
        public float TrunkFollowYawDeg => trunkFollowYawDeg;
        public float HeadLeadDelayRemaining => headLeadDelayLeft;
        public int SaccadeLeadTriggers { get; private set; }
        public int GazeShiftBlinks { get; private set; }

        /// <summary>
        /// The first call, or the first after both hands were missing, only records positions. A dt
        /// near zero leaves the history untouched, so a paused frame does not produce a huge
        /// velocity. A missing hand is sampled at the origin, so its velocity stays zero.
        /// </summary>
        void UpdateHandVelocities(float dt)
        {
            if (leftHand == null && rightHand == null)
            {
                hasPrevHands = false;
                return;
            }

            Vector3 left = leftHand != null ? leftHand.position : Vector3.zero;
            Vector3 right = rightHand != null ? rightHand.position : Vector3.zero;

            if (!hasPrevHands || dt <= 1e-5f)
            {
                if (!hasPrevHands)
                {
                    prevLeftHandWorld = left;
                    prevRightHandWorld = right;
                    smoothLeftHandVel = smoothRightHandVel = Vector3.zero;
                    hasPrevHands = true;
                }
                return;
            }

            // Per-frame displacement, not speed, is tested: a jump over 0.35 m in one step is
            // taken as zero velocity. The stored position still moves on, so the next frame
            // differences normally.
            Vector3 rawL = left - prevLeftHandWorld;
            Vector3 rawR = right - prevRightHandWorld;
            // Ignore large sample discontinuities only. Hand-reset tests
            // intentionally move through small distances at normal fixed timesteps,
            // so finite-difference confidence fading is not safe here.
            Vector3 vL = rawL.magnitude > 0.35f
                ? Vector3.zero
                : Vector3.ClampMagnitude(rawL / dt, MaxWorkVelocityMps);
            Vector3 vR = rawR.magnitude > 0.35f
                ? Vector3.zero
                : Vector3.ClampMagnitude(rawR / dt, MaxWorkVelocityMps);

            // Exponential smoothing with a 0.08 s time constant; at 60 Hz alpha is about 0.19, so
            // a step change reaches about 63% of its value after 0.08 s.
            float velAlpha = 1f - Mathf.Exp(-dt / 0.08f);
            smoothLeftHandVel = Vector3.Lerp(smoothLeftHandVel, vL, velAlpha);
            smoothRightHandVel = Vector3.Lerp(smoothRightHandVel, vR, velAlpha);

            prevLeftHandWorld = left;
            prevRightHandWorld = right;
        }

        // --- binding ------------------------------------------------------------
        CharacterFocusRig(Transform root, Transform hips, Transform spine2, Transform neck, Transform head, Transform leftHand, Transform rightHand,
            Transform leftEye, Transform rightEye, Transform leftLidTop, Transform rightLidTop, Transform leftLidBot, Transform rightLidBot,
            Transform[] innerBrows, Transform[] outerBrows, Transform leftCheek, Transform rightCheek, Transform leftCaninus, Transform rightCaninus,
            Transform leftMouthCorner, Transform rightMouthCorner, Transform leftUpperLip, Transform rightUpperLip, Transform midUpperLip, Transform nose, int seed,
            float upperLidRestOffsetMeters = 0f, float restingGazePitchDeg = 0f)
        {
            // Upper-lid rest offset widens the blink travel; negative offsets count at 65%.
            float levelOffset = upperLidRestOffsetMeters >= 0f ? upperLidRestOffsetMeters : upperLidRestOffsetMeters * 0.65f;
            // Example: an offset of −0.002 m counts as −0.0013, giving 0.0102 m of blink travel;
            // +0.004 gives 0.0155, which is clamped to 0.0145.
            lidBlinkTravelMeters = Mathf.Clamp(LidBlinkTravelMeters + levelOffset, 0.0095f, 0.0145f);
            // The natural "looking ahead" head pitch is calibrated per rig.
            // Signed degrees, positive = up.
            this.restingGazePitchDeg = Mathf.Clamp(restingGazePitchDeg, -5f, 5f);
            this.root = root;
            this.facsBindings = CollectFacsBindings(root);
            this.hips = hips;
            this.spine2 = spine2;
            this.neck = neck;
            this.head = head;
            this.leftHand = leftHand;
            this.rightHand = rightHand;
            this.leftEye = leftEye;
            this.rightEye = rightEye;
            this.leftLidTop = leftLidTop;
            this.rightLidTop = rightLidTop;
            this.leftLidBot = leftLidBot;
            this.rightLidBot = rightLidBot;
            this.innerBrows = innerBrows;
            // A brow counts as left when its name contains an uppercase L and no uppercase R, and as
            // right in the reverse case. A name with both letters or neither leaves it centred,
            // which removes asymmetry and inward slide for that bone.
            this.innerBrowIsLeft = new bool[innerBrows.Length];
            this.innerBrowIsRight = new bool[innerBrows.Length];
            for (int bi = 0; bi < innerBrows.Length; bi++)
            {
                string n = innerBrows[bi] != null ? innerBrows[bi].name : "";
                innerBrowIsLeft[bi] = n.IndexOf("L", StringComparison.Ordinal) >= 0 && n.IndexOf("R", StringComparison.Ordinal) < 0;
                innerBrowIsRight[bi] = n.IndexOf("R", StringComparison.Ordinal) >= 0 && n.IndexOf("L", StringComparison.Ordinal) < 0;
            }
            this.leftCheek = leftCheek;
            this.rightCheek = rightCheek;
            this.leftCaninus = leftCaninus;
            this.rightCaninus = rightCaninus;
            this.leftMouthCorner = leftMouthCorner;
            this.rightMouthCorner = rightMouthCorner;
            this.leftUpperLip = leftUpperLip;
            this.rightUpperLip = rightUpperLip;
            this.midUpperLip = midUpperLip;
            this.nose = nose;
            // Outer brows get only a left flag; any outer brow not flagged left is moved as a
            // right one.
            this.outerBrowIsLeft = new bool[outerBrows.Length];
            for (int oi = 0; oi < outerBrows.Length; oi++)
            {
                string on = outerBrows[oi] != null ? outerBrows[oi].name : "";
                outerBrowIsLeft[oi] = on.IndexOf("L", StringComparison.Ordinal) >= 0 && on.IndexOf("R", StringComparison.Ordinal) < 0;
            }
            this.outerBrows = outerBrows;
            // Only direct children of the neck with these two naming conventions are found;
            // clavicles parented elsewhere are not held.
            if (neck != null)
            {
                for (int i = 0; i < neck.childCount; i++)
                {
                    Transform ch = neck.GetChild(i);
                    if (ch.name == "mixamorig:LeftShoulder" || ch.name == "Bip01 L Clavicle")
                        neckChildLeftShoulder = ch;
                    else if (ch.name == "mixamorig:RightShoulder" || ch.name == "Bip01 R Clavicle")
                        neckChildRightShoulder = ch;
                }
            }

            // Rest-pose object-space solve basis: up from the root, forward rejected
            // off it, left completed (right-handed) and aligned toward the observed
            // left eye. Head and eyes are decomposed in this single frame so head +
            // neck + eye angles compose into one gaze direction without axis conflicts.
            Vector3 up = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, up);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 left;
            // Left comes from the actual eye positions when both exist, flattened into the plane
            // across forward, so a tilted rest pose still gives a true sideways axis; otherwise
            // the negated root right is used.
            if (leftEye != null && rightEye != null && (leftEye.position - rightEye.position).sqrMagnitude > 1e-6f)
                left = Vector3.ProjectOnPlane(leftEye.position - rightEye.position, fwd).normalized;
            else
                left = -root.right.normalized;
            // Up is made perpendicular to forward, then flipped if that turned it away from the
            // root's up.
            up = Vector3.ProjectOnPlane(up, fwd).normalized;
            if (Vector3.Dot(up, root.up) < 0f) up = -up;

            // These become the fixed local-space axes, so the rest pose at bind time defines zero
            // yaw and zero pitch for head and eyes.
            headFwdLocal = head.InverseTransformDirection(fwd).normalized;
            headUpLocal = head.InverseTransformDirection(up).normalized;
            headLeftLocal = head.InverseTransformDirection(left).normalized;
            lidDownLocal = -headUpLocal;
            LeftEyeGazeWorld = RightEyeGazeWorld = fwd;
            lastTargetDir = fwd;

            // An integer multiply-add mixes the seed, with unchecked overflow wrapping. A zero
            // state is replaced by 1 because xorshift maps zero to zero forever.
            rng = (uint)(seed * unchecked((int)0x9E3779B1) + unchecked((int)0x9E3779B9));
            if (rng == 0u) rng = 1u;
            initialRng = rng;
            // Initial countdowns: first saccade 0.25–0.9 s, first blink 1.2–4.5 s, first glance
            // 1.4–4.4 s, first emote 6.5–14 s.
            saccadeLeft = Range(0.25f, 0.9f);
            blinkLeft = Range(1.2f, 4.5f);
            glanceLeft = Range(1.4f, 4.4f);
            nextEmoteTimer = Range(MinEmoteIntervalSeconds, MaxEmoteIntervalSeconds);
        }

        public static CharacterFocusRig Bind(Transform root, int seed = 1, float upperLidRestOffsetMeters = 0f,
            float restingGazePitchDeg = 0f)
        {
            // Linear search over all descendants, inactive ones and the root itself included,
            // returning the first name match. Each call rescans the whole hierarchy, once per bone
            // lookup in Bind.
            Transform Find(string name)
            {
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                    if (all[i].name == name) return all[i];
                return null;
            }

            if (root == null)
                return null;

            // Each bone tries the first naming convention and falls back to the second; for the
            // spine, Spine2 is preferred over Spine1. Eye, lid, brow and face bones are looked up
            // under one convention only and may come back null.
            Transform head = Find("mixamorig:Head") ?? Find("Bip01 Head");
            if (head == null) return null;   // not a humanoid we can drive

            return new CharacterFocusRig(
                root,
                Find("mixamorig:Hips") ?? Find("Bip01 Pelvis"),
                Find("mixamorig:Spine2") ?? Find("mixamorig:Spine1") ?? Find("Bip01 Spine2"),
                Find("mixamorig:Neck") ?? Find("Bip01 Neck"),
                head,
                Find("mixamorig:LeftHand") ?? Find("Bip01 L Hand"),
                Find("mixamorig:RightHand") ?? Find("Bip01 R Hand"),
                Find("Bip01 LEye"), Find("Bip01 REye"),
                Find("Bip01 LEyeBlinkTop"), Find("Bip01 REyeBlinkTop"),
                Find("Bip01 LEyeBlinkBottom"), Find("Bip01 REyeBlinkBottom"),
                new[] { Find("Bip01 LInnerEyebrow"), Find("Bip01 RInnerEyebrow"), Find("Bip01 MMiddleEyebrow") },
                new[] { Find("Bip01 LOuterEyebrow"), Find("Bip01 ROuterEyebrow") },
                Find("Bip01 LCheek"), Find("Bip01 RCheek"), Find("Bip01 LCaninus"), Find("Bip01 RCaninus"),
                Find("Bip01 LMouthCorner"), Find("Bip01 RMouthCorner"),
                Find("Bip01 LUpperlip") ?? Find("Bip01 LUpperLip"), Find("Bip01 RUpperlip") ?? Find("Bip01 RUpperLip"),
                Find("Bip01 MUpperLip") ?? Find("Bip01 MUpperlip"), Find("Bip01 MNose"),
                seed, upperLidRestOffsetMeters, restingGazePitchDeg);
        }

        // --- per-frame ---------------------------------------------------------

        float Next()
        {
            // A 32-bit xorshift step with shifts 13, 17 and 5. The low 24 bits divided by 2^24
            // give a value in [0, 1) with a step of about 6e-8, never reaching 1.
            rng ^= rng << 13;
            rng ^= rng >> 17;
            rng ^= rng << 5;
            return (rng & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Uniform in [a, b); consumes exactly one draw.
        /// </summary>
        float Range(float a, float b) => a + (b - a) * Next();

        // Sets the ground-footing cue for the upcoming sample: the signed slope (deg)
        // ahead of the base and a non-negative ground roughness (meters). Feeds the
        // foot-check gaze pitch when the route ahead drops or turns rough; transient
        // and signed at the call site, so it belongs in the per-frame drive input.
        float terrainAheadSlopeDeg;
        /// <summary>
        /// The cue is held until the next SetTerrainFootingCue and is not cleared per frame. The
        /// smoothed pitch changes only while Forward mode is resolved, so it keeps its last value
        /// in other modes.
        /// </summary>
        float terrainRoughnessMeters;
        float smoothedTerrainGazePitchDeg;

        /// <summary>
        /// A negative slope means the ground drops ahead. Forward mode pitches the gaze down for a
        /// drop, up for a smooth climb, and down for rough ground.
        /// </summary>
        public void SetTerrainFootingCue(float aheadSlopeDeg, float roughnessMeters)
        {
            terrainAheadSlopeDeg = aheadSlopeDeg;
            terrainRoughnessMeters = Mathf.Max(0f, roughnessMeters);
        }

        // Planned vehicle yaw-rate cue (degrees/second, signed). Transient, like terrain:
        // the caller sets it only while the intent is driving, and it must be reset
        // whenever input settles.
        public float AppliedTurnGazeYawDeg { get; private set; }
        float turnYawRateCueDegPerSec;
        float smoothedTurnGazeYawDeg;

        /// <summary>
        /// The cue is held until replaced or until ResetTurnYawCue. Positive values rotate the
        /// look-ahead about the root's up clockwise seen from above, which in Unity's left-handed
        /// axes is toward the character's right.
        /// </summary>
        public void SetTurnYawCue(float yawRateDegPerSec)
        {
            turnYawRateCueDegPerSec = yawRateDegPerSec;
        }

        public void ResetTurnYawCue()
        {
            turnYawRateCueDegPerSec = 0f;
            smoothedTurnGazeYawDeg = 0f;
            AppliedTurnGazeYawDeg = 0f;
        }

        // Living idle attention: subordinate gaze drift and head roll for the Camera mode
        // only. They decay away quickly when the character enters another mode.
        static float SmoothBand01(float edge0, float edge1, float x)
        {
            // Smoothstep between two edges: 0 at or below edge0, 1 at or above edge1, and 0.5
            // halfway (x = 21.5 with edges 8 and 35). The Max guard keeps equal edges from
            // dividing by zero.
            float t = Mathf.Clamp01((x - edge0) / Mathf.Max(1e-5f, edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// idleMicroTime counts continuous Camera time and restarts at zero on leaving it. The two
        /// random phases are drawn once per seed, so drift patterns differ between characters.
        /// </summary>
        float idleMicroTime = 0f;
        float idleMicroPhaseA = 0f;
        float idleMicroPhaseB = 0f;
        bool idleMicroSeeded = false;
        Vector2 smoothedIdleDriftDeg;
        float smoothedIdleHeadRollDeg;
        float smoothedWorkHeadRollDeg;

        public Vector2 AppliedIdleGazeDriftDeg { get; private set; }
        public float AppliedIdleHeadRollDeg { get; private set; }
        public float AppliedWorkSlopeShiftMeters { get; private set; }
        public float AppliedWorkHeadRollDeg { get; private set; }

        /// <summary>
        /// Restarts the drift clock and zeroes the smoothed and reported values; the phases are
        /// kept.
        /// </summary>
        public void ResetIdleMicroLifeState()
        {
            idleMicroTime = 0f;
            smoothedIdleDriftDeg = Vector2.zero;
            smoothedIdleHeadRollDeg = 0f;
            AppliedIdleGazeDriftDeg = Vector2.zero;
            AppliedIdleHeadRollDeg = 0f;
        }

        public void ResetWorkFocusNaturalismState()
        {
            smoothedWorkHandRightWeight = 0.5f;
            smoothedWorkHeadRollDeg = 0f;
            AppliedWorkHandDominanceWeight = 0.5f;
            AppliedWorkSlopeShiftMeters = 0f;
            AppliedWorkHeadRollDeg = 0f;
        }

        // Puts back the clean clip pose saved by the last ApplyAfterSample.
        public void RestoreBeforeSample()
        {
            // Putting back local rotations and positions undoes every world-space rotation applied
            // on top of them. If a frame's pose is not rewritten by the animation, skipping this
            // call lets the spine, neck, head and eye rotations compound frame after frame. FACS
            // morphs are zeroed, then hasSaved drops so repeat calls do nothing.
            if (!hasSaved) return;
            if (spine2 != null) spine2.localRotation = savedSpine2Local;
            if (neck != null) neck.localRotation = savedNeckLocal;
            if (neckChildLeftShoulder != null) { neckChildLeftShoulder.localPosition = savedNeckLShLocalPos; neckChildLeftShoulder.localRotation = savedNeckLShLocalRot; }
            if (neckChildRightShoulder != null) { neckChildRightShoulder.localPosition = savedNeckRShLocalPos; neckChildRightShoulder.localRotation = savedNeckRShLocalRot; }
            if (head != null) head.localRotation = savedHeadLocal;
            if (leftEye != null) leftEye.localRotation = savedLeftEyeLocal;
            if (rightEye != null) rightEye.localRotation = savedRightEyeLocal;
            if (leftLidTop != null) leftLidTop.localPosition = savedLeftLidLocal;
            if (rightLidTop != null) rightLidTop.localPosition = savedRightLidLocal;
            if (leftLidBot != null) leftLidBot.localPosition = savedLeftLidBotLocal;
            if (rightLidBot != null) rightLidBot.localPosition = savedRightLidBotLocal;
            for (int bi = 0; bi < innerBrows.Length; bi++) if (innerBrows[bi] != null) innerBrows[bi].localPosition = savedInnerBrows[bi];
            for (int bi = 0; bi < outerBrows.Length; bi++) if (outerBrows[bi] != null) outerBrows[bi].localPosition = savedOuterBrows[bi];
            if (leftCheek != null) leftCheek.localPosition = savedLeftCheek;
            if (rightCheek != null) rightCheek.localPosition = savedRightCheek;
            if (leftCaninus != null) leftCaninus.localPosition = savedLeftCaninus;
            if (rightCaninus != null) rightCaninus.localPosition = savedRightCaninus;
            if (leftMouthCorner != null) leftMouthCorner.localPosition = savedLeftMouthCorner;
            if (rightMouthCorner != null) rightMouthCorner.localPosition = savedRightMouthCorner;
            if (leftUpperLip != null) leftUpperLip.localPosition = savedLeftUpperLip;
            if (rightUpperLip != null) rightUpperLip.localPosition = savedRightUpperLip;
            if (midUpperLip != null) midUpperLip.localPosition = savedMidUpperLip;
            if (nose != null) nose.localPosition = savedNose;
            ResetFacsMorphs();
            hasSaved = false;
        }

        // Midpoint between the eyes, or an estimate in front of the head on rigs without eye bones.
        Vector3 EyesMidWorld()
        {
            if (leftEye != null && rightEye != null)
                return (leftEye.position + rightEye.position) * 0.5f;
            // Fallback estimate: 0.09 up and 0.08 forward from the head bone, in the head's own
            // axes.
            return head.position + head.TransformDirection(headUpLocal) * 0.09f + head.TransformDirection(headFwdLocal) * 0.08f;
        }

        // Work modes may be pulled toward a QA-supplied world point.
        Vector3 BlendWorkTargetOverride(Vector3 target)
        {
            if (!WorkTargetOverride.HasValue) return target;
            // With blend 1 the target becomes the override point outright, discarding hand lead
            // and offsets; values outside 0..1 are clamped.
            return Vector3.Lerp(target, WorkTargetOverride.Value, Mathf.Clamp01(WorkTargetBlend));
        }

        /// <summary>
        /// Returns the world point the gaze should end on, before glance and idle drift. A level
        /// root frame is rebuilt on each call. Hand velocities are updated first in every mode, so
        /// their history is current when switching into a work mode.
        /// </summary>
        Vector3 ResolveTarget(float dt, Vector3 cameraWorld, in MotionFocusSpec spec, Vector3 eyesMid)
        {
            Vector3 up = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
            Vector3 fwd = Vector3.ProjectOnPlane(root.forward, up);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.ProjectOnPlane(root.right, up).normalized;
            // spec.Offset is expressed in the root's horizontal right, up and forward axes.
            Vector3 off = right * spec.Offset.x + up * spec.Offset.y + fwd * spec.Offset.z;

            UpdateHandVelocities(dt);
            AnticipatedLeadWorld = Vector3.zero;

            // Planned driving yaw: callers opt in through the cue, so the base layer (and
            // every other state) is untouched while nothing is steering. Forward/Camera
            // heads fold this into their target yaw.
            float turnMag = Mathf.Abs(turnYawRateCueDegPerSec);
            float turnDesiredDeg = 0f;
            // A turn cue below 8 °/s is ignored. Example: 20 °/s gives band strength 0.417 and 5 ×
            // 0.417 ≈ 2.1° of yaw; 40 °/s gives min(30, 10) × 1 = 10°.
            if (TurnAnticipationGazeEnabled && turnMag > 8f)
            {
                float turnStrength = SmoothBand01(8f, 35f, turnMag);
                turnDesiredDeg = (turnYawRateCueDegPerSec >= 0f ? 1f : -1f)
                    * Mathf.Min(EyeMaxAcrossDeg, turnMag * 0.25f) * turnStrength;
            }
            // Growing toward a larger cue uses a 0.08 s time constant and shrinking uses 0.14 s,
            // so the look into a turn arrives faster than it leaves. The value snaps to zero once
            // tiny with no cue.
            float turnSmoothS = Mathf.Abs(turnDesiredDeg) > Mathf.Abs(smoothedTurnGazeYawDeg)
                ? 0.08f : WorkHeadSmoothSeconds;
            float turnAlpha = dt > 1e-4f ? 1f - Mathf.Exp(-dt / turnSmoothS) : 1f;
            smoothedTurnGazeYawDeg += (turnDesiredDeg - smoothedTurnGazeYawDeg) * turnAlpha;
            if (Mathf.Abs(smoothedTurnGazeYawDeg) < 1e-4f && turnDesiredDeg == 0f) smoothedTurnGazeYawDeg = 0f;
            // Cleared here and set only by Forward, or by Camera while its cue blend is active.
            AppliedTurnGazeYawDeg = 0f; // payload modes fold the cue elsewhere

            // Outputs owned by one mode fall back to neutral when another mode runs.
            if (spec.Mode != FocusMode.Hands) AppliedWorkHandDominanceWeight = 0.5f;
            if (spec.Mode != FocusMode.GroundAhead) AppliedWorkSlopeShiftMeters = 0f;

            switch (spec.Mode)
            {
                case FocusMode.Forward:
                {
                    // A commanded heading is a gaze cue in its own right: the eyes and
                    // head lead the wheel by a fraction of a second so shoulders and
                    // chest pick the turn up without an oscillating correction. Camera
                    // tracking below needs no such term — its target is the camera.
                    float dist = spec.Offset.z > 0.25f ? spec.Offset.z : 4f;
                    // Terrain foot-check: a steep drop ahead earns a downward glance,
                    // rough ground earns a smaller downward one, a smooth uphill slope
                    // earns an upward one, and smooth flat ground stays level. The lift
                    // along up is distance * tan(pitch).
                    float footingPitchDeg = 0f;
                    // Branch order matters. Any drop beyond 3° wins; a climb over rough ground
                    // looks down, a smooth climb looks up, and flat rough ground looks down.
                    // Example: a −9.5° slope gives −24 × 0.5 = −12°.
                    if (TerrainFootingGazeEnabled)
                    {
                        if (terrainAheadSlopeDeg < -3f)
                            footingPitchDeg = -24f * SmoothBand01(3f, 16f, -terrainAheadSlopeDeg);
                        else if (terrainAheadSlopeDeg > 3f && terrainRoughnessMeters > 0.025f)
                            footingPitchDeg = -11.5f * SmoothBand01(0.025f, 0.075f, terrainRoughnessMeters);
                        else if (terrainAheadSlopeDeg > 3f)
                            footingPitchDeg = 7.5f * SmoothBand01(3f, 15f, terrainAheadSlopeDeg);
                        else if (terrainRoughnessMeters > 0.025f)
                            footingPitchDeg = -9.5f * SmoothBand01(0.025f, 0.075f, terrainRoughnessMeters);
                    }
                    // Pitch is smoothed with a 0.16 s time constant. dist is Offset.z when above
                    // 0.25 m and otherwise 4 m, and the lift is dist × tan(pitch): at 4 m, −12°
                    // lowers the target by about 0.85 m.
                    float pitchAlpha = dt > 1e-4f ? 1f - Mathf.Exp(-dt / 0.16f) : 1f;
                    smoothedTerrainGazePitchDeg += (footingPitchDeg - smoothedTerrainGazePitchDeg) * pitchAlpha;
                    if (Mathf.Abs(smoothedTerrainGazePitchDeg) < 1e-4f && footingPitchDeg == 0f)
                        smoothedTerrainGazePitchDeg = 0f;
                    AppliedTerrainGazePitchDeg = smoothedTerrainGazePitchDeg;
                    float footingLift = Mathf.Abs(smoothedTerrainGazePitchDeg) > 1e-4f
                        ? dist * Mathf.Tan(smoothedTerrainGazePitchDeg * Mathf.Deg2Rad) : 0f;
                    AppliedTurnGazeYawDeg = smoothedTurnGazeYawDeg;
                    // The look-ahead direction is the root forward turned about up by the smoothed
                    // cue. pathRight is rebuilt from it, so Offset.x stays sideways to the turned
                    // path. The point is measured from the eyes, not the pelvis.
                    Vector3 pathDir = Mathf.Abs(smoothedTurnGazeYawDeg) > 1e-4f
                        ? Quaternion.AngleAxis(smoothedTurnGazeYawDeg, up) * fwd : fwd;
                    Vector3 pathRight = Mathf.Abs(smoothedTurnGazeYawDeg) > 1e-4f
                        ? Vector3.Cross(up, pathDir).normalized : right;
                    return eyesMid + pathDir * dist + pathRight * spec.Offset.x + up * (spec.Offset.y + footingLift);
                }

                case FocusMode.Hands:
                {
                    AppliedWorkSlopeShiftMeters = 0f;

                    Vector3 handWorld;
                    Vector3 handVel = Vector3.zero;
                    // With both hands present, each hand is scored by smoothed speed, forward
                    // reach and height above the pelvis. The score difference becomes a 0..1
                    // right-hand weight that blends both position and velocity.
                    if (leftHand != null && rightHand != null)
                    {
                        Vector3 l = leftHand.position;
                        Vector3 r = rightHand.position;
                        Vector3 pelvis = hips != null ? hips.position : root.position;
                        float rightAffinity;
                        // Example with naturalism on: if only the right hand reaches 0.3 m further
                        // forward, rightScore is 0.33 and the weight target is 0.5 + 0.264 =
                        // 0.764, approached with a 0.08 s time constant. The limits 0.04 and 0.97
                        // always keep a little of the other hand.
                        if (WorkFocusNaturalismEnabled)
                        {
                            float shoulderDepthScale = 1.8f;
                            float leftScore = smoothLeftHandVel.magnitude * shoulderDepthScale
                                            + Mathf.Max(0f, Vector3.Dot(l - pelvis, fwd)) * 1.1f
                                            + Mathf.Max(0f, Vector3.Dot(l - pelvis, up)) * 1.15f;
                            float rightScore = smoothRightHandVel.magnitude * shoulderDepthScale
                                             + Mathf.Max(0f, Vector3.Dot(r - pelvis, fwd)) * 1.1f
                                             + Mathf.Max(0f, Vector3.Dot(r - pelvis, up)) * 1.15f
                                             - leftScore;
                            float targetAffinity = Mathf.Clamp(0.5f + rightScore * 0.8f, 0.04f, 0.97f);
                            float affinityAlpha = dt > 1e-4f ? 1f - Mathf.Exp(-dt / 0.08f) : 1f;
                            smoothedWorkHandRightWeight += (targetAffinity - smoothedWorkHandRightWeight) * affinityAlpha;
                            rightAffinity = smoothedWorkHandRightWeight;
                        }
                        else
                        {
                            float leftScore = smoothLeftHandVel.magnitude * 1.4f
                                            + Mathf.Max(0f, Vector3.Dot(l - pelvis, fwd)) * 0.9f
                                            + Mathf.Max(0f, Vector3.Dot(l - pelvis, up)) * 0.35f;
                            float rightScore = smoothRightHandVel.magnitude * 1.4f
                                             + Mathf.Max(0f, Vector3.Dot(r - pelvis, fwd)) * 0.9f
                                             + Mathf.Max(0f, Vector3.Dot(r - pelvis, up)) * 0.35f
                                             - leftScore;
                            // Without naturalism the weight is used directly, with no smoothing,
                            // and is copied into the smoothed field, so switching naturalism on
                            // starts from it.
                            rightAffinity = Mathf.Clamp(0.5f + rightScore * 0.45f, MaxWorkLeadMeters, 0.78f);
                            smoothedWorkHandRightWeight = rightAffinity;
                        }
                        AppliedWorkHandDominanceWeight = rightAffinity;
                        handWorld = Vector3.Lerp(l, r, rightAffinity);
                        handVel = Vector3.Lerp(smoothLeftHandVel, smoothRightHandVel, rightAffinity);
                    }
                    else if (rightHand != null) {
                        handWorld = rightHand.position;
                        handVel = smoothRightHandVel;
                        AppliedWorkHandDominanceWeight = 1f;
                    }
                    else if (leftHand != null) {
                        handWorld = leftHand.position;
                        handVel = smoothLeftHandVel;
                        AppliedWorkHandDominanceWeight = 0f;
                    }
                    else {
                        // With no hands, the target is a fixed point 0.55 m ahead of and 0.9 m
                        // above the root, with no velocity lead.
                        handWorld = root.position + fwd * 0.55f + up * 0.9f;
                        AppliedWorkHandDominanceWeight = 0.5f;
                    }

                    ActiveHandAnchorWorld = handWorld;
                    // The lead runs along the hand's velocity: 1 m/s gives 0.15 m ahead, and
                    // anything faster than about 1.47 m/s hits the 0.22 m cap.
                    Vector3 vl = Vector3.ClampMagnitude(handVel * WorkVelocityLeadSeconds, MaxWorkLeadMeters);
                    AnticipatedLeadWorld = vl;
                    // slowLookUpYawQ lifts the target along up by up to 0.14 m as the tracked
                    // point rises from 0.55 to 0.95 m above the pelvis.
                    float slowLookUpYawQ = 0f;
                    if (WorkFocusNaturalismEnabled)
                    {
                        Vector3 pelvis = hips != null ? hips.position : root.position;
                        float handHeight = Vector3.Dot(handWorld - pelvis, up);
                        slowLookUpYawQ = WorkHeadSmoothSeconds * SmoothBand01(0.55f, 0.95f, handHeight);
                    }
                    // Override blending runs last, after lead, offset and lift.
                    return BlendWorkTargetOverride(handWorld + vl + off + up * slowLookUpYawQ);
                }

                case FocusMode.GroundAhead:
                {
                    AppliedWorkHandDominanceWeight = 0.5f;
                    // The pelvis is dropped to root height so the ground point stays on the floor
                    // plane. dist defaults to 0.7 m unless Offset.z exceeds 0.05.
                    Vector3 pelvis = hips != null ? new Vector3(hips.position.x, root.position.y, hips.position.z) : root.position;
                    float dist = spec.Offset.z > 0.05f ? spec.Offset.z : 0.7f;
                    // On a slope past a small threshold, the ground point moves along up by dist ×
                    // tan(slope), clamped to ±0.35 m. Example: 10° at 0.7 m gives about 0.12 m.
                    float workSlopeShiftM = WorkFocusNaturalismEnabled
                        && Mathf.Abs(terrainAheadSlopeDeg) > MaxWorkVelocityMps
                        ? Mathf.Clamp(dist * Mathf.Tan(terrainAheadSlopeDeg * Mathf.Deg2Rad), -0.35f, 0.35f)
                        : 0f;
                    AppliedWorkSlopeShiftMeters = workSlopeShiftM;
                    Vector3 target = pelvis + fwd * dist + right * spec.Offset.x + up * (spec.Offset.y + workSlopeShiftM);
                    // With hands present, the point shifts sideways by 35% of the hands' sideways
                    // offset from the pelvis, clamped to −0.22..0.22 m. It also gets a horizontal
                    // velocity lead of 0.0975 s, capped at 0.14 m.
                    if (leftHand != null || rightHand != null)
                    {
                        Vector3 hw = (leftHand != null && rightHand != null)
                            ? (leftHand.position + rightHand.position) * 0.5f
                            : rightHand != null ? rightHand.position : leftHand.position;
                        float leadFwd = Mathf.Clamp(Vector3.Dot(hw - pelvis, right) * 0.35f, -0.22f, MaxWorkLeadMeters);
                        Vector3 vhand = (leftHand != null && rightHand != null)
                            ? (smoothLeftHandVel + smoothRightHandVel) * 0.5f
                            : rightHand != null ? smoothRightHandVel : smoothLeftHandVel;
                        Vector3 vh = Vector3.ClampMagnitude(
                            Vector3.ProjectOnPlane(vhand, up) * (WorkVelocityLeadSeconds * 0.65f),
                            WorkHeadSmoothSeconds);
                        AnticipatedLeadWorld = right * leadFwd + vh;
                        target += AnticipatedLeadWorld;
                    }
                    return BlendWorkTargetOverride(target);
                }

                case FocusMode.WorldOffset:
                    // A fixed offset from the hips, or from the root when no hips were found.
                    return BlendWorkTargetOverride((hips != null ? hips.position : root.position) + off);

                case FocusMode.Camera:
                default:
                {
                    // When the camera is more than about 99° off the body's forward (cosine below
                    // −0.15), the eyes look 3 m ahead instead, so the head never tries to turn
                    // toward a camera behind it.
                    Vector3 toCamera = cameraWorld - eyesMid;
                    Vector3 target = Vector3.Dot(toCamera, fwd) < -0.15f * toCamera.magnitude
                        ? eyesMid + fwd * 3f + off
                        : cameraWorld + off;
                    if (TurnAnticipationGazeEnabled && Mathf.Abs(smoothedTurnGazeYawDeg) > 0.001f)
                    {
                        // Sharp turns show at the target first. The term ramps away
                        // once the heading matches the planned course and during slow
                        // maneuvering, where reverse would otherwise invert the cue.
                        float cueStrength = Mathf.Max(
                            SmoothBand01(18f, 45f, turnMag),
                            SmoothBand01(2.5f, 10f, Mathf.Abs(smoothedTurnGazeYawDeg)) * 0.85f);
                        // cueStrength takes the larger of a band on the raw cue rate (18–45 °/s)
                        // and 85% of a band on the smoothed yaw (2.5–10°). It blends the camera
                        // target toward a point 3.5 m along the turned path; a 45 °/s cue gives
                        // strength 1 and replaces the camera target entirely.
                        AppliedTurnGazeYawDeg = smoothedTurnGazeYawDeg * cueStrength;
                        if (cueStrength > 1e-4f)
                        {
                            Vector3 pathDir = Quaternion.AngleAxis(smoothedTurnGazeYawDeg, up) * fwd;
                            Vector3 leadPoint = eyesMid + pathDir * 3.5f + up * spec.Offset.y;
                            target = Vector3.Lerp(target, leadPoint, cueStrength);
                        }
                    }
                    return target;
                }
            }
        }

        // Object-space angles of a direction: x = horizontal away from the front
        // (positive toward the face's left), y = vertical above horizontal.
        static Vector2 DecomposeYawPitchDeg(Vector3 dirWorld, Vector3 basisFwd, Vector3 basisLeft, Vector3 basisUp)
        {
            float f = Vector3.Dot(dirWorld, basisFwd);
            float l = Vector3.Dot(dirWorld, basisLeft);
            float u = Vector3.Dot(dirWorld, basisUp);
            float horiz = Mathf.Sqrt(Mathf.Max(1e-8f, f * f + l * l));
            // Yaw is atan2 of the left and forward components, with forward floored at 0.05, so a
            // direction behind the head reads close to ±90° instead of wrapping to ±180°. Example:
            // forward 0.866, left 0.5, up 0 gives yaw 30° and pitch 0°.
            float yaw = Mathf.Atan2(l, Mathf.Max(f, 0.05f)) * Mathf.Rad2Deg;
            float pitch = Mathf.Atan2(u, horiz) * Mathf.Rad2Deg;
            return new Vector2(yaw, pitch);
        }

        /// <summary>
        /// Inverse of the decomposition for unit vectors in front: yaw 30° and pitch 0° rebuild
        /// 0.866 forward plus 0.5 left.
        /// </summary>
        static Vector3 ComposeDirection(Vector2 yawPitchDeg, Vector3 basisFwd, Vector3 basisLeft, Vector3 basisUp)
        {
            float yaw = yawPitchDeg.x * Mathf.Deg2Rad;
            float pitch = yawPitchDeg.y * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);
            return (basisFwd * (cp * Mathf.Cos(yaw)) + basisLeft * (cp * Mathf.Sin(yaw)) + basisUp * Mathf.Sin(pitch)).normalized;
        }

        /// <summary>
        /// Must run after the animation has written this frame's pose. dt is clamped to 0..0.25 s.
        /// A dt of zero acts as a snap: head angles jump to their target, trunk yaw matches
        /// instantly, and no blink, saccade or glance timer advances.
        /// </summary>
        public void ApplyAfterSample(float dt, Vector3 cameraWorld, in MotionFocusSpec spec)
        {
            dt = Mathf.Clamp(dt, 0f, 0.25f);

            // --- pose snapshot: save the clip's clean local pose for RestoreBeforeSample ---
            if (spine2 != null) savedSpine2Local = spine2.localRotation;
            // The snapshot is taken before any change, so RestoreBeforeSample returns exactly the
            // sampled pose, and the face offsets below are computed from these saved values rather
            // than the current ones.
            if (neck != null) savedNeckLocal = neck.localRotation;
            if (neckChildLeftShoulder != null) { savedNeckLShLocalPos = neckChildLeftShoulder.localPosition; savedNeckLShLocalRot = neckChildLeftShoulder.localRotation; }
            if (neckChildRightShoulder != null) { savedNeckRShLocalPos = neckChildRightShoulder.localPosition; savedNeckRShLocalRot = neckChildRightShoulder.localRotation; }
            savedHeadLocal = head.localRotation;
            if (leftEye != null) savedLeftEyeLocal = leftEye.localRotation;
            if (rightEye != null) savedRightEyeLocal = rightEye.localRotation;
            if (leftLidTop != null) savedLeftLidLocal = leftLidTop.localPosition;
            if (rightLidTop != null) savedRightLidLocal = rightLidTop.localPosition;
            if (leftLidBot != null) savedLeftLidBotLocal = leftLidBot.localPosition;
            if (rightLidBot != null) savedRightLidBotLocal = rightLidBot.localPosition;
            for (int bi = 0; bi < innerBrows.Length; bi++) if (innerBrows[bi] != null) savedInnerBrows[bi] = innerBrows[bi].localPosition;
            for (int bi = 0; bi < outerBrows.Length; bi++) if (outerBrows[bi] != null) savedOuterBrows[bi] = outerBrows[bi].localPosition;
            if (leftCheek != null) savedLeftCheek = leftCheek.localPosition;
            if (rightCheek != null) savedRightCheek = rightCheek.localPosition;
            if (leftCaninus != null) savedLeftCaninus = leftCaninus.localPosition;
            if (rightCaninus != null) savedRightCaninus = rightCaninus.localPosition;
            if (leftMouthCorner != null) savedLeftMouthCorner = leftMouthCorner.localPosition;
            if (rightMouthCorner != null) savedRightMouthCorner = rightMouthCorner.localPosition;
            if (leftUpperLip != null) savedLeftUpperLip = leftUpperLip.localPosition;
            if (rightUpperLip != null) savedRightUpperLip = rightUpperLip.localPosition;
            if (midUpperLip != null) savedMidUpperLip = midUpperLip.localPosition;
            if (nose != null) savedNose = nose.localPosition;
            hasSaved = true;

            // The glance offset eases in and out with a 0.16 s time constant and snaps to zero
            // below 0.1° overall; a dt near zero makes it jump straight to the current goal.
            UpdateAmbientGlance(dt, spec.Mode);
            Vector2 glanceDeg = glanceActive ? glanceYawPitchDeg : Vector2.zero;
            float glancePht = dt <= 1e-5f ? 1f : 1f - Mathf.Exp(-dt / 0.16f);
            smoothedGlanceDeg = Vector2.Lerp(smoothedGlanceDeg, glanceDeg, glancePht);
            if (smoothedGlanceDeg.sqrMagnitude < 1e-4f) smoothedGlanceDeg = Vector2.zero;

            // Phases are drawn on the first apply after construction or Reset, after the timer
            // draws, so they also replay per seed.
            if (!idleMicroSeeded)
            {
                idleMicroPhaseA = Range(0f, Mathf.PI * 2f);
                idleMicroPhaseB = Range(0f, Mathf.PI * 2f);
                idleMicroSeeded = true;
            }
             Vector2 idleMicroDriftDeg = Vector2.zero;
             float idleMicroRollDeg = 0f;
             // Drift runs only in Camera mode with both idle and glance flags on, fading in
             // between 1.05 and 1.65 s of unbroken Camera time. Two sine pairs give at most 4.2°
             // of yaw and 2.0° of pitch. Roll is capped at ±4.6°, and its side depends on which
             // half of the circle phase A fell in.
             if (IdleMicroLifeEnabled && EnableAmbientGlances && spec.Mode == FocusMode.Camera)
             {
                 idleMicroTime += dt;
                 float idleBlend = SmoothBand01(1.05f, 1.65f, idleMicroTime);
                 if (idleBlend > 0f)
                 {
                     float phaseS = idleMicroTime - 1.05f;
                     float side = idleMicroPhaseA < Mathf.PI ? 1f : -1f;
                     float driftYaw = 2.8f * Mathf.Sin(phaseS * 0.55f + idleMicroPhaseA)
                                    + 1.4f * Mathf.Sin(phaseS * 0.97f + idleMicroPhaseB);
                     float driftPitch = 1.3f * Mathf.Sin(phaseS * 0.43f + idleMicroPhaseB)
                                      + 0.7f * Mathf.Cos(phaseS * 0.81f + idleMicroPhaseA);
                     idleMicroDriftDeg = new Vector2(driftYaw, driftPitch) * idleBlend;
                     idleMicroRollDeg = Mathf.Clamp((side * (2.8f * Mathf.Sin(phaseS * 0.58f + 0.45f)
                                      + 1.1f * Mathf.Sin(phaseS * 1.03f + idleMicroPhaseB))
                                      + smoothedGlanceDeg.x * WorkHeadSmoothSeconds) * idleBlend, -4.6f, 4.6f);
                 }
             }
             else
             {
                 idleMicroTime = 0f;
             }
            // Drift and roll are eased toward the raw values. With dt near zero alpha is 0, so
            // they hold rather than snap, unlike the glance smoothing above.
            float idleMicroPht = dt <= 1e-5f ? 0f : 1f - Mathf.Exp(-dt / MaxWorkLeadMeters);
            smoothedIdleDriftDeg = Vector2.Lerp(smoothedIdleDriftDeg, idleMicroDriftDeg, idleMicroPht);
            smoothedIdleHeadRollDeg = Mathf.Lerp(smoothedIdleHeadRollDeg, idleMicroRollDeg, idleMicroPht);
            if (smoothedIdleDriftDeg.sqrMagnitude < 1e-4f && idleMicroDriftDeg == Vector2.zero) smoothedIdleDriftDeg = Vector2.zero;
            if (Mathf.Abs(smoothedIdleHeadRollDeg) < 1e-4f && idleMicroRollDeg == 0f) smoothedIdleHeadRollDeg = 0f;
            AppliedIdleGazeDriftDeg = smoothedIdleDriftDeg;
            AppliedIdleHeadRollDeg = smoothedIdleHeadRollDeg;

            // Target pipeline: resolve the point for the mode, then rotate it about the eyes by
            // glance and idle drift. CurrentTargetWorld is the final glanced point.
            Vector3 eyesMid = EyesMidWorld();
            Vector3 resolvedTargetW = ResolveTarget(dt, cameraWorld, in spec, eyesMid);
            Vector3 targetW = ApplyGlanceOffset(resolvedTargetW, eyesMid);
            CurrentTargetWorld = targetW;

            bool payloadAware = spec.Mode == FocusMode.Hands
                                || spec.Mode == FocusMode.GroundAhead
                                || spec.Mode == FocusMode.WorldOffset;
            // Trunk yaw is 26% of the horizontal angle from the body's forward to the target,
            // clamped to ±11.5°; a target 30° to the side gives 7.8°. It is smoothed by SmoothDamp
            // (0.2 s, at most 65 °/s) and eases back to zero in other modes.
            if (spine2 != null)
            {
                // Payload modes only: rotate the spine toward the work so the trunk takes
                // part instead of staying rigid. Computed from the glanced target and
                // smoothed, so the trunk settles toward the job.
                float trunkTargetYawDeg = 0f;
                if (payloadAware)
                {
                    Vector3 lvUp = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
                    Vector3 lvFwd = Vector3.ProjectOnPlane(root.forward, lvUp);
                    if (lvFwd.sqrMagnitude > 1e-6f)
                    {
                        lvFwd.Normalize();
                        Vector3 toTrunk = Vector3.ProjectOnPlane(targetW - spine2.position, lvUp);
                        if (toTrunk.sqrMagnitude > 1e-2f)
                            trunkTargetYawDeg = Mathf.Clamp(
                                Vector3.SignedAngle(lvFwd, toTrunk.normalized, lvUp) * 0.26f, -11.5f, 11.5f);
                    }
                }
                if (dt <= 1e-5f)
                {
                    trunkFollowYawDeg = trunkTargetYawDeg;
                    trunkFollowYawVel = 0f;
                }
                else
                {
                    trunkFollowYawDeg = Mathf.SmoothDamp(trunkFollowYawDeg, trunkTargetYawDeg, ref trunkFollowYawVel,
                        0.2f, 65f, dt);
                }
                // The turn is applied in world space about the root's up, before the head solve.
                // The eye midpoint is recomputed because turning the spine moved the eyes.
                if (Mathf.Abs(trunkFollowYawDeg) > 0.05f)
                {
                    Vector3 lvUp = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
                    spine2.rotation = Quaternion.AngleAxis(trunkFollowYawDeg, lvUp) * spine2.rotation;
                    eyesMid = EyesMidWorld();
                }
            }

            // Head frame as left by the clip and the trunk turn. The head aim is measured relative
            // to it, so the solve adds to the animated head pose instead of replacing it.
            Vector3 headFwdW = head.TransformDirection(headFwdLocal).normalized;
            Vector3 headUpW = head.TransformDirection(headUpLocal).normalized;
            Vector3 headLeftW = head.TransformDirection(headLeftLocal).normalized;

            Vector3 toTargetW = targetW - eyesMid;
            Vector3 targetDir = toTargetW.sqrMagnitude > 1e-6f ? toTargetW.normalized : headFwdW;

            // Eye/head latency budget: a large gaze shift shows the target in the eyes before
            // the head commits ("look first"), matching gaze-shift physiology instead of a
            // synchronized eye+head swing.
            float targetStepDeg = hasLastTargetDir ? Vector3.Angle(lastTargetDir, targetDir) : 0f;
            lastTargetDir = targetDir;
            hasLastTargetDir = true;
            // A step of 16° or more within one frame holds the head for 0.09 s while the eyes move
            // first; a new large step restarts the hold.
            if (dt > 1e-5f && targetStepDeg >= SaccadeLeadThresholdDeg)
            {
                headLeadDelayLeft = SaccadeLeadSeconds;
                SaccadeLeadTriggers++;
            }

            // The head takes HeadShare of the aim (0.45 if unset) and the eyes cover the rest
            // within their own limits. Example: a target 40° to the side gives an 18° head target.
            // Spec limits default to 35° yaw, 18° up and 36° down when zero or negative.
            Vector2 aimHead = DecomposeYawPitchDeg(targetDir, headFwdW, headLeftW, headUpW);
            float shareHead = spec.HeadShare > 0f ? Mathf.Clamp01(spec.HeadShare) : 0.45f;
            float yawMax = spec.MaxYawDeg > 0f ? spec.MaxYawDeg : 35f;
            float pitchUp = spec.MaxPitchUpDeg > 0f ? spec.MaxPitchUpDeg : 18f;
            float pitchDown = spec.MaxPitchDownDeg > 0f ? spec.MaxPitchDownDeg : 36f;
            // Resting-gaze looking-ahead level: ride the calibrated per-rig pitch in Camera
            // mode so the default neutral state reads as sustained engagement rather than a
            // drifted-down idle stare. Other modes keep their work pitch untouched.
            float restingPitchDeg = spec.Mode == FocusMode.Camera ? restingGazePitchDeg : 0f;
            // The resting pitch is added after the share, so HeadShare does not scale it down.
            Vector2 hTarget = new Vector2(
                Mathf.Clamp(aimHead.x * shareHead, -yawMax, yawMax),
                Mathf.Clamp(aimHead.y * shareHead + restingPitchDeg, -pitchDown, pitchUp));

            // Payload modes smooth over 0.14 s, the others over 0.24 s.
            float headSmoothS = payloadAware ? Mathf.Max(WorkHeadSmoothSeconds, WorkHeadSmoothSeconds) : HeadSmoothSeconds;
            bool eyesLead = dt > 1e-5f && headLeadDelayLeft > 0f;
            if (dt <= 1e-5f)
            {
                headLeadDelayLeft = 0f;
                headAnglesDeg = hTarget;
                headVelDeg = Vector2.zero;
            }
            else if (eyesLead)
            {
                // During the hold the head angles stay put and the leftover velocity decays with a
                // 0.06 s time constant. The velocity is kept, so SmoothDamp resumes from it rather
                // than from rest.
                headLeadDelayLeft = Mathf.Max(0f, headLeadDelayLeft - dt);
                headVelDeg *= Mathf.Exp(-dt / 0.06f); // little residual motion while the head holds
            }
            else
            {
                // SmoothDamp caps head speed at 140 °/s in yaw and 130 °/s in pitch.
                float nh = Mathf.SmoothDamp(headAnglesDeg.x, hTarget.x, ref headVelDeg.x, headSmoothS, 140f, dt);
                float cp = Mathf.SmoothDamp(headAnglesDeg.y, hTarget.y, ref headVelDeg.y, headSmoothS, 130f, dt);
                headAnglesDeg = new Vector2(nh, cp);
            }

            // The neck takes NeckShare of the smoothed head angles (0.35 by default) and the head
            // bone takes the rest, measured in the head frame after the neck has turned. Example:
            // an 18° yaw gives the neck 6.3° and the head 11.7° more, for a total close to 18°.
            // Without a neck, the head takes it all.
            float neckShare = neck != null ? Mathf.Clamp01(spec.NeckShare > 0f ? spec.NeckShare : 0.35f) : 0f;
            if (neck != null && neckShare > 0.001f)
            {
                bool hasLsh = neckChildLeftShoulder != null;
                bool hasRsh = neckChildRightShoulder != null;
                // Shoulder world poses are captured before the neck turns and written back after,
                // so the clavicles, and the arms under them, do not swing with the neck.
                Vector3 lshPosSaved = hasLsh ? neckChildLeftShoulder.position : Vector3.zero;
                Quaternion lshRotSaved = hasLsh ? neckChildLeftShoulder.rotation : Quaternion.identity;
                Vector3 rshPosSaved = hasRsh ? neckChildRightShoulder.position : Vector3.zero;
                Quaternion rshRotSaved = hasRsh ? neckChildRightShoulder.rotation : Quaternion.identity;

                Vector3 dNeckW = ComposeDirection(headAnglesDeg * neckShare, headFwdW, headLeftW, headUpW);
                Quaternion tiltNeck = Quaternion.FromToRotation(headFwdW, dNeckW);
                neck.rotation = tiltNeck * neck.rotation;

                if (hasLsh) { neckChildLeftShoulder.position = lshPosSaved; neckChildLeftShoulder.rotation = lshRotSaved; }
                if (hasRsh) { neckChildRightShoulder.position = rshPosSaved; neckChildRightShoulder.rotation = rshRotSaved; }
            }

            Vector3 headFwdW2 = head.TransformDirection(headFwdLocal).normalized;
            Vector3 headUpW2 = head.TransformDirection(headUpLocal).normalized;
            Vector3 headLeftW2 = head.TransformDirection(headLeftLocal).normalized;
            Vector3 dHeadW = ComposeDirection(headAnglesDeg * (1f - neckShare), headFwdW2, headLeftW2, headUpW2);
            Quaternion tiltHead = Quaternion.FromToRotation(headFwdW2, dHeadW);

            // In payload modes the head rolls by 12% of the negated head yaw, clamped to ±2.6° and
            // eased with a 0.16 s constant; a 20° yaw gives −2.4°.
            float workYawForRoll = payloadAware ? -headAnglesDeg.x : 0f;
            float headRollTargetDeg = payloadAware && WorkFocusNaturalismEnabled
                ? Mathf.Clamp(workYawForRoll * 0.12f, -2.6f, 2.6f) : 0f;
            float workRollPht = dt > 1e-4f ? 1f - Mathf.Exp(-dt / 0.16f) : 1f;
            smoothedWorkHeadRollDeg += (headRollTargetDeg - smoothedWorkHeadRollDeg) * workRollPht;
            if (Mathf.Abs(smoothedWorkHeadRollDeg) < 1e-4f && headRollTargetDeg == 0f) smoothedWorkHeadRollDeg = 0f;
            AppliedWorkHeadRollDeg = smoothedWorkHeadRollDeg;

            // Only one roll source applies per frame, in priority order. Idle roll comes first in
            // Camera; then, in Camera with idle life off, a glance-driven roll (11% of glance yaw,
            // ±2.2°); then the work roll. Rolls are about the new head forward, so they do not
            // change where the head points.
            if (IdleMicroLifeEnabled && spec.Mode == FocusMode.Camera && Mathf.Abs(smoothedIdleHeadRollDeg) > 0.001f)
                tiltHead = Quaternion.AngleAxis(smoothedIdleHeadRollDeg, dHeadW) * tiltHead;
            else if (!IdleMicroLifeEnabled && spec.Mode == FocusMode.Camera && Mathf.Abs(smoothedGlanceDeg.x) > 0.2f)
                tiltHead = Quaternion.AngleAxis(Mathf.Clamp(smoothedGlanceDeg.x * 0.11f, -2.2f, 2.2f), dHeadW) * tiltHead;
            else if (payloadAware && Mathf.Abs(smoothedWorkHeadRollDeg) > 0.001f)
                tiltHead = Quaternion.AngleAxis(smoothedWorkHeadRollDeg, dHeadW) * tiltHead;

            // Applied in world space on top of the neck's effect.
            head.rotation = tiltHead * head.rotation;

            // --- eyes + lids -----------------------------------------------------
            if (dt > 1e-5f)
            {
                // Timers advance only for positive dt.
                sinceBlink += dt;
                saccadeLeft -= dt;
                blinkLeft -= dt;

                // A gaze step of 28° or more forces a blink when none is running and the last one
                // ended over 0.65 s ago. Steps above 14° blink with 55% chance after 0.9 s. That
                // random draw is taken only when the other conditions hold, so it consumes the
                // stream only then.
                if (targetStepDeg >= GazeShiftBlinkThresholdDeg && sinceBlink > 0.65f && blinkAt < 0f)
                {
                    blinkLeft = 0f;
                    GazeShiftBlinks++;
                }
                else if (targetStepDeg > MaxEmoteIntervalSeconds && sinceBlink > 0.9f && blinkAt < 0f && Next() < 0.55f)
                {
                    blinkLeft = 0f;
                    GazeShiftBlinks++;
                }

                // Micro-saccades reach ±1.4° horizontally and ±0.9° vertically, times the mode
                // scale, so ±0.77° and ±0.5° in Camera mode. They are stored in radians for the
                // distance scaling below.
                if (saccadeLeft <= 0f)
                {
                    // Small ocular micro-saccades, reduced further at rest in Camera mode.
                    float saccadeScale = spec.Mode == FocusMode.Camera ? 0.55f : 0.9f;
                    saccadeRad = new Vector2(Range(-1.4f, 1.4f), Range(-0.9f, 0.9f)) * (Mathf.Deg2Rad * saccadeScale);
                    saccadeLeft = Range(0.28f, 1.05f);
                }

                // Single blink event with an occasional immediate second blink.
                if (blinkAt >= 0f)
                {
                    blinkAt += dt;
                    // A blink lasts 0.25 s, and sinceBlink restarts when it ends. blinkLeft keeps
                    // counting down during the blink.
                    if (blinkAt >= 0.25f) { blinkAt = -1f; sinceBlink = 0f; }
                }
                else if (blinkLeft <= 0f)
                {
                    blinkAt = 0f;
                    Blinks++;
                    // One blink in eight schedules a second one 0.33–0.43 s after the first began.
                    // The doubleBlink flag makes the blink after that an ordinary 2.2–6.2 s wait,
                    // so blinks never come in threes.
                    if (!doubleBlink && Next() < 0.125f)
                    {
                        doubleBlink = true;
                        blinkLeft = 0.25f + Range(0.08f, 0.18f);
                    }
                    else
                    {
                        doubleBlink = false;
                        blinkLeft = Range(2.2f, 6.2f);
                    }
                }
            }
            // LidOpen comes from CharacterEyes.BlinkOpen, given the blink clock, which is −1 when
            // no blink is running.
            LidOpen = CharacterEyes.BlinkOpen(blinkAt);

            // The head frame is re-read after the head turned, because the eyes aim relative to
            // the final head.
            headFwdW = head.TransformDirection(headFwdLocal).normalized;
            headUpW = head.TransformDirection(headUpLocal).normalized;
            headLeftW = head.TransformDirection(headLeftLocal).normalized;
            Vector3 eyeMid = EyesMidWorld();
            // The saccade angle in radians times the eye-to-target distance gives the sideways
            // shift of the aim point (a small-angle approximation): 0.77° at 2 m shifts it about
            // 2.7 cm. Distance is floored at 0.12 m.
            float vergenceDist = Mathf.Max((targetW - eyeMid).magnitude, 0.12f);
            Vector3 gazeAimW = targetW + (headLeftW * saccadeRad.x + headUpW * saccadeRad.y) * vergenceDist;

            // Eyes settle with a 0.045 s time constant, or 0.02 s while the head is holding, which
            // gives alpha of about 0.31 versus 0.57 at 60 Hz. A dt of 0 snaps them.
            float eyeSmoothS = eyesLead ? EyeSaccadeSmoothSeconds : EyeSmoothSeconds;
            float eyeAlpha = dt <= 0f ? 1f : 1f - Mathf.Exp(-dt / eyeSmoothS);
            // Each eye converges on the shared vergence point from its own socket anchor, so
            // near targets keep their natural two-point vergence and both eyes share one
            // fixation point.
            LeftEyeGazeWorld = AimEyeBone(leftEye, eyeMid + headLeftW * 0.03f, gazeAimW, headFwdW, headLeftW, headUpW, eyeAlpha, ref leftEyeAnglesDeg);
            RightEyeGazeWorld = AimEyeBone(rightEye, eyeMid - headLeftW * 0.03f, gazeAimW, headFwdW, headLeftW, headUpW, eyeAlpha, ref rightEyeAnglesDeg);
            // The sum of the two directions points along their mean. GazeErrorDeg compares it with
            // the true eyes-to-target line, so it grows with eye-limit clamping, smoothing lag and
            // saccade offset.
            Vector3 meanGaze = LeftEyeGazeWorld + RightEyeGazeWorld;
            Vector3 gazeReferenceVec = targetW - eyeMid;
            GazeErrorDeg = meanGaze.sqrMagnitude > 1e-6f && gazeReferenceVec.sqrMagnitude > 1e-6f
                ? Vector3.Angle(meanGaze.normalized, gazeReferenceVec.normalized) : 0f;

            // Facial emotes ride on top of lid/eyebrow geometry — transient and beat-locked when scheduled.
            UpdateFacialEmotes(dt, spec.Mode);

            // eyeYawDeg averages the two eyes' y angles. Looking 14° down gives closedDrop01 0.5;
            // looking 5.5° up gives closedLift01 0.5.
            float eyeYawDeg = 0.5f * (leftEyeAnglesDeg.y + rightEyeAnglesDeg.y);
            float closedDrop01 = Mathf.Clamp01(-eyeYawDeg / EyeMaxDownDeg);
            float closedLift01 = Mathf.Clamp01(eyeYawDeg / EyeMaxUpDeg);

            // Both lids share one blink closure; a wink closes one side further by taking the
            // larger value.
            float manualLeftLid01 = 1f - LidOpen;
            float leftLid = Mathf.Max(manualLeftLid01, WinkLeftWeight);
            float rightLid = Mathf.Max(manualLeftLid01, WinkRightWeight);

            // emoteLidLift is added to the downward amount: squint and furrow lower the upper lid,
            // and brow raise lifts it.
            float emoteLidLift = smoothedSquint * BrowUpGazeLiftMeters + smoothedBrowFurrow * 0.0014f - smoothedBrowRaise * 0.0012f;
            // Downward lid travel combines blink closure, following downward gaze, lifting with
            // upward gaze, and emote shaping; the last two are scaled by how open the lid is. It
            // is clamped from 2.4 mm up to full blink travel plus gaze follow. A full blink at
            // default travel gives 11.5 mm.
            float bodyLidDown = Mathf.Clamp(leftLid * lidBlinkTravelMeters + closedDrop01 * LidDownGazeFollowMeters
                - (1f - leftLid) * closedLift01 * 0.0022f + (1f - leftLid) * emoteLidLift, -0.0024f, lidBlinkTravelMeters + LidDownGazeFollowMeters);
            float bodyRightLidDown = Mathf.Clamp(rightLid * lidBlinkTravelMeters + closedDrop01 * LidDownGazeFollowMeters
                - (1f - rightLid) * closedLift01 * 0.0022f + (1f - rightLid) * emoteLidLift, -0.0024f, lidBlinkTravelMeters + LidDownGazeFollowMeters);

            if (leftLidTop != null) leftLidTop.localPosition = savedLeftLidLocal + lidDownLocal * bodyLidDown;
            if (rightLidTop != null) rightLidTop.localPosition = savedRightLidLocal + lidDownLocal * bodyRightLidDown;

            // Lower lids rise with blink closure plus 35% of the wink, with upward gaze, and with
            // squint, smile and furrow, clamped to 0..5.2 mm.
            float lowerLidEmoteMicro = smoothedSquint * 0.0026f + smoothedSmile * 0.0015f + smoothedBrowFurrow * 0.0011f;
            float bodyBottomLidUp = Mathf.Clamp((leftLid + WinkLeftWeight * 0.35f) * LidBottomBlinkTravelMeters
                + closedLift01 * LidBottomUpGazeFollowMeters + lowerLidEmoteMicro, 0f, 0.0052f);
            float bodyRightBottomLidUp = Mathf.Clamp((rightLid + WinkRightWeight * 0.35f) * LidBottomBlinkTravelMeters
                + closedLift01 * LidBottomUpGazeFollowMeters + lowerLidEmoteMicro, 0f, 0.0052f);
            if (leftLidBot != null) leftLidBot.localPosition = savedLeftLidBotLocal + headUpLocal * bodyBottomLidUp;
            if (rightLidBot != null) rightLidBot.localPosition = savedRightLidBotLocal + headUpLocal * bodyRightBottomLidUp;

            // Brows lift with upward gaze and dip slightly with blinks and downward gaze; outer
            // brows take 75% of this.
            float gazeLift = closedLift01 * BrowUpGazeLiftMeters - (manualLeftLid01 + closedDrop01 * 0.35f) * BrowBlinkDipMeters;
            float winkDelta = WinkLeftWeight - WinkRightWeight;
            // Channel offsets shared by all inner brows: raise lifts them, furrow and squint lower
            // them, and smile lifts them a little. Furrow and squint also draw the brows together
            // through browInM.
            float browUpM = smoothedBrowRaise * 0.0042f - smoothedBrowFurrow * 0.0034f - smoothedSquint * 0.0015f + smoothedSmile * LidBottomUpGazeFollowMeters;
            float browInM = smoothedBrowFurrow * LidDownGazeFollowMeters + smoothedSquint * 0.0009f;
            for (int bi = 0; bi < innerBrows.Length; bi++)
            {
                if (innerBrows[bi] == null) continue;
                bool isL = innerBrowIsLeft[bi];
                bool isR = innerBrowIsRight[bi];
                // While brow raise exceeds 0.05, left brows scale by 1 + 0.16 × emoteAsymSign and
                // right ones by the opposite, so one side rises about a third more than the other.
                // Centred brows are unscaled.
                float up = gazeLift + browUpM * (smoothedBrowRaise > 0.05f ? (isL ? 1f + 0.16f * emoteAsymSign : isR ? 1f - 0.16f * emoteAsymSign : 1f) : 1f);
                // winkDelta is positive when the left eye winks more. raiseThisBrow marks the brow
                // on the more-winked side, which drops by 2.2 mm per unit of delta while the other
                // side rises 1.4 mm.
                if (Mathf.Abs(winkDelta) > 0.001f && (isL || isR))
                {
                    bool raiseThisBrow = (isL && winkDelta > 0f) || (isR && winkDelta < 0f);
                    up += raiseThisBrow ? -Mathf.Abs(winkDelta) * 0.0022f : Mathf.Abs(winkDelta) * 0.0014f;
                }
                // Left brows move along −headLeft and right ones along +headLeft, toward the
                // face's centre; centred brows do not slide.
                float inwardSign = isL ? -1f : isR ? 1f : 0f;
                float inward = browInM * inwardSign;
                innerBrows[bi].localPosition = savedInnerBrows[bi] + headUpLocal * up + headLeftLocal * inward;
            }

            float outerUpM = smoothedBrowRaise * 0.0036f - smoothedBrowFurrow * 0.0013f - smoothedSquint * 0.0012f + smoothedSmile * 0.0012f;
            float outerLatM = smoothedBrowRaise * LidBottomUpGazeFollowMeters;
            // Outer brows use their own weights and spread outward with brow raise. Their 18%
            // asymmetry and wink response mirror the inner brows, with each outer brow not flagged
            // left treated as right.
            for (int bi = 0; bi < outerBrows.Length; bi++)
            {
                if (outerBrows[bi] == null) continue;
                bool isL = outerBrowIsLeft[bi];
                float up = gazeLift * 0.75f + outerUpM * (smoothedBrowRaise > 0.05f ? (isL ? 1f + 0.18f * emoteAsymSign : 1f - 0.18f * emoteAsymSign) : 1f);
                if (Mathf.Abs(winkDelta) > 0.001f)
                {
                    bool raiseThisBrow = (isL && winkDelta > 0f) || (!isL && winkDelta < 0f);
                    up += raiseThisBrow ? -Mathf.Abs(winkDelta) * LidDownGazeFollowMeters : Mathf.Abs(winkDelta) * 0.0016f;
                }
                float latSign = isL ? 1f : -1f;
                float lat = latSign * outerLatM;
                outerBrows[bi].localPosition = savedOuterBrows[bi] + headUpLocal * up + headLeftLocal * lat;
            }

            // Cheeks rise and move outward with smile and squint, mirrored across headLeft.
            float cheekUpM = smoothedSmile * 0.004f + smoothedSquint * 0.0022f;
            float cheekLatM = smoothedSmile * 0.0019f + smoothedSquint * 0.001f;
            if (leftCheek != null) leftCheek.localPosition = savedLeftCheek + headUpLocal * cheekUpM + headLeftLocal * cheekLatM;
            if (rightCheek != null) rightCheek.localPosition = savedRightCheek + headUpLocal * cheekUpM - headLeftLocal * cheekLatM;

            float caninusUpM = smoothedSmile * LidDownGazeFollowMeters + smoothedSquint * 0.0012f;
            float caninusLatM = smoothedSmile * 0.0018f;
            if (leftCaninus != null) leftCaninus.localPosition = savedLeftCaninus + headUpLocal * caninusUpM + headLeftLocal * caninusLatM;
            if (rightCaninus != null) rightCaninus.localPosition = savedRightCaninus + headUpLocal * caninusUpM - headLeftLocal * caninusLatM;

            // Mouth corners rise, widen and draw back along −headFwd with smile; furrow pulls them
            // down slightly.
            float mouthUpM = smoothedSmile * 0.0046f + smoothedBrowRaise * BrowBlinkDipMeters - smoothedBrowFurrow * 0.0004f;
            float mouthLatM = smoothedSmile * 0.0042f;
            float mouthFwdM = smoothedSmile * 0.0026f;
            if (leftMouthCorner != null) leftMouthCorner.localPosition = savedLeftMouthCorner + headUpLocal * mouthUpM + headLeftLocal * mouthLatM - headFwdLocal * mouthFwdM;
            if (rightMouthCorner != null) rightMouthCorner.localPosition = savedRightMouthCorner + headUpLocal * mouthUpM - headLeftLocal * mouthLatM - headFwdLocal * mouthFwdM;

            // The upper lip rises slightly and draws back with smile; the nose lifts a little with
            // squint.
            float upperLipUpM = smoothedSmile * 0.001f - smoothedBrowFurrow * 0.0004f;
            float upperLipFwdM = smoothedSmile * LidBottomUpGazeFollowMeters;
            if (leftUpperLip != null) leftUpperLip.localPosition = savedLeftUpperLip + headUpLocal * upperLipUpM - headFwdLocal * upperLipFwdM;
            if (rightUpperLip != null) rightUpperLip.localPosition = savedRightUpperLip + headUpLocal * upperLipUpM - headFwdLocal * upperLipFwdM;
            if (midUpperLip != null) midUpperLip.localPosition = savedMidUpperLip + headUpLocal * (smoothedSmile * 0.0004f - smoothedBrowFurrow * 0.0003f);
            if (nose != null) nose.localPosition = savedNose + headUpLocal * (smoothedSquint * 0.0006f);

            // FACS blendshapes: weights sourced from the same blended state that drives the
            // emote bone graphs, so the morphs stay coherent with the face bones.
            if (facsBindings.Length > 0)
            {
                // Morph weights follow the same channels as the bones. Blink weights add closure
                // and wink and clamp to 1, and JawOpen is held at zero. Morphs are written every
                // frame and zeroed by RestoreBeforeSample.
                float blinkLeftW01 = Mathf.Clamp01(manualLeftLid01 + WinkLeftWeight);
                float blinkRightW01 = Mathf.Clamp01(manualLeftLid01 + WinkRightWeight);
                for (int i = 0; i < facsBindings.Length; i++)
                {
                    FacsBinding binding = facsBindings[i];
                    if (binding.Renderer == null) continue;
                    float w01;
                    switch (binding.Kind)
                    {
                        case FacsKind.BlinkLeft: w01 = blinkLeftW01; break;
                        case FacsKind.BlinkRight: w01 = blinkRightW01; break;
                        case FacsKind.Squint: w01 = smoothedSquint; break;
                        case FacsKind.BrowRaise: w01 = smoothedBrowRaise; break;
                        case FacsKind.BrowFurrow: w01 = smoothedBrowFurrow; break;
                        case FacsKind.Smile: w01 = smoothedSmile; break;
                        case FacsKind.JawOpen: w01 = 0f; break;
                        default: w01 = 0f; break;
                    }
                    binding.Renderer.SetBlendShapeWeight(binding.BlendShapeIndex, w01 * binding.FullFrameWeight);
                }
            }
        }

        // --- facial emote controller ---------------------------------------------------
        // External command OR scheduled pool. Cadence: idle gap 6.5-14 s (pool); each
        // scheduled emote ramps in over its first 22% and out over its last 26%.
        static float FacialEmoteDurationSeconds(FacialEmoteKind kind)
        {
            switch (kind)
            {
                case FacialEmoteKind.Squint: return 2.2f;
                case FacialEmoteKind.BrowRaise: return 2.4f;
                case FacialEmoteKind.BrowFurrow: return 2.8f;
                case FacialEmoteKind.SlightSmile: return 3.0f;
                // Kinds without a listed duration get 0, which ends a scheduled emote on its next
                // update without producing any target.
                default: return 0f;
            }
        }

        /// <summary>
        /// Builds this frame's targets for four channels from three sources (work furrow, scheduled
        /// emote, external emote), combined by maximum. It then adds resting warmth, eases all
        /// channels with one time constant and picks a label. The work furrow target is 0.55 in
        /// Hands and GroundAhead, approached with a 0.35 s time constant, and it sets the floor of
        /// the furrow target.
        /// </summary>
        void UpdateFacialEmotes(float dt, FocusMode mode)
        {
        // Eyebrow furrow = concentration cue for careful manual work. It is held only in
        // Hands/GroundAhead, so it goes silent as soon as focus returns to camera or the
        // path ahead.
        float workFurrowTarget = (mode == FocusMode.Hands || mode == FocusMode.GroundAhead) && EnableFacialEmotes ? 0.55f : 0f;
        float workFurrowAlpha = dt <= 1e-5f ? 1f : 1f - Mathf.Exp(-dt / 0.35f);
        workFocusFurrowWeight = Mathf.Lerp(workFocusFurrowWeight, workFurrowTarget, workFurrowAlpha);

        // Turning emotes off cancels a scheduled emote and freezes the auto timer, but an external
        // emote still applies.
        if (!EnableFacialEmotes)
        {
            scheduledEmote = FacialEmoteKind.None;
            scheduledEmoteElapsed = 0f;
        }
        else if (scheduledEmote != FacialEmoteKind.None)
        {
            // A scheduled emote ends when elapsed reaches its duration; no new one is picked in
            // the same call.
            if (dt > 0f) scheduledEmoteElapsed += dt;
            if (scheduledEmoteElapsed >= scheduledEmoteDuration)
            {
                scheduledEmote = FacialEmoteKind.None;
                scheduledEmoteElapsed = 0f;
                scheduledEmoteDuration = 0f;
            }
        }
        else
        {
            bool autoOk = mode == FocusMode.Camera || mode == FocusMode.Forward;
            if (dt > 1e-5f && autoOk && externalEmote == FacialEmoteKind.None)
            {
                nextEmoteTimer -= dt;
                if (nextEmoteTimer <= 0f)
                {
                    // Picks 1..4 uniformly (the remainder binds before the addition). If that
                    // matches the last kind's value, it moves to the next one, wrapping 4 to 1:
                    // with last 2 and a draw of 2, the result is 3.
                    int kindIdx = 1 + (int)(Next() * 4f) % 4;
                    if (kindIdx == (int)lastScheduledEmote)
                        kindIdx = 1 + (kindIdx % 4);
                    scheduledEmote = (FacialEmoteKind)kindIdx;
                    lastScheduledEmote = scheduledEmote;
                    scheduledEmoteElapsed = 0f;
                    scheduledEmoteDuration = FacialEmoteDurationSeconds(scheduledEmote);
                    scheduledEmoteStrength = Range(0.75f, 1f);
                    emoteAsymSign = Next() < 0.5f ? -1f : 1f;
                    FacialEmotesTriggered++;
                    nextEmoteTimer = Range(MinEmoteIntervalSeconds, MaxEmoteIntervalSeconds);
                }
            }
        }

        float squintTarget = 0f, browRaiseTarget = 0f, browFurrowTarget = workFocusFurrowWeight, smileTarget = 0f;

        if (scheduledEmote != FacialEmoteKind.None && scheduledEmoteDuration > 0.01f)
        {
            // Envelope: smoothstep up over the first 22% and down over the last 26%, times
            // strength. Example: at 11% of a 2.4 s brow raise, rampIn is 0.5 and rampOut is 1, so
            // the target is 0.5 × strength.
            float progress = Mathf.Clamp01(scheduledEmoteElapsed / scheduledEmoteDuration);
            float rampInEnd = 0.22f;
            float rampOutStart = 0.74f;
            float rampIn = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / rampInEnd));
            float rampOut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - progress) / (1f - rampOutStart)));
            float fade = rampIn * rampOut * scheduledEmoteStrength;
            switch (scheduledEmote)
            {
                case FacialEmoteKind.Squint: squintTarget = Mathf.Max(squintTarget, fade); break;
                case FacialEmoteKind.BrowRaise: browRaiseTarget = Mathf.Max(browRaiseTarget, fade); break;
                case FacialEmoteKind.BrowFurrow: browFurrowTarget = Mathf.Max(browFurrowTarget, fade); break;
                case FacialEmoteKind.SlightSmile: smileTarget = Mathf.Max(smileTarget, fade); break;
            }
        }

        // The external emote joins by maximum per channel, so it can only add to a scheduled emote
        // of the same kind.
        if (externalEmote != FacialEmoteKind.None && externalEmoteWeight > 0.001f)
        {
            switch (externalEmote)
            {
                case FacialEmoteKind.Squint: squintTarget = Mathf.Max(squintTarget, externalEmoteWeight); break;
                case FacialEmoteKind.BrowRaise: browRaiseTarget = Mathf.Max(browRaiseTarget, externalEmoteWeight); break;
                case FacialEmoteKind.BrowFurrow: browFurrowTarget = Mathf.Max(browFurrowTarget, externalEmoteWeight); break;
                case FacialEmoteKind.SlightSmile: smileTarget = Mathf.Max(smileTarget, externalEmoteWeight); break;
            }
        }

        // Display label for QA: strongest explicit channel (resting warmth excluded).
        float labelSquint = squintTarget, labelBrowRaise = browRaiseTarget, labelBrowFurrow = browFurrowTarget, labelSmile = smileTarget;

        // Resting warmth: in the neutral/adjacent cue bases (Camera/Forward) with no
        // explicit emote drive, hold a gentle engaged smile + brow-raise + soft
        // eyelids. Driven toward its targets through the same smoothing as the other
        // emote channels, so an explicit BrowFurrow concentration takes over smoothly
        // and releases back into warmth afterward.
        if (EnableRestingWarmth && EnableFacialEmotes && !HasFacsMorphs &&
            (mode == FocusMode.Camera || mode == FocusMode.Forward)
            && browFurrowTarget < 0.08f && scheduledEmote != FacialEmoteKind.BrowFurrow
            && !(externalEmote == FacialEmoteKind.BrowFurrow))
        {
            // Warmth is skipped on rigs with FACS morphs and while any furrow drive is at or above
            // 0.08. After leaving a work mode, the work furrow decays from 0.55 with its 0.35 s
            // constant and falls below 0.08 after about 0.67 s, so warmth returns then.
            smileTarget = Mathf.Max(smileTarget, RestingWarmSmileWeight);
            browRaiseTarget = Mathf.Max(browRaiseTarget, RestingWarmBrowRaiseWeight);
            squintTarget = Mathf.Max(squintTarget, RestingWarmSoftLidWeight);
        }

        // All channels ease with a 0.14 s constant (alpha is 1, a snap, when dt is near zero) and
        // snap to zero below 1e-4.
        float smoothS = WorkHeadSmoothSeconds;
        float alpha = dt <= 1e-5f ? 1f : 1f - Mathf.Exp(-dt / smoothS);
        smoothedSquint = Mathf.Lerp(smoothedSquint, squintTarget, alpha);
        smoothedBrowRaise = Mathf.Lerp(smoothedBrowRaise, browRaiseTarget, alpha);
        smoothedBrowFurrow = Mathf.Lerp(smoothedBrowFurrow, browFurrowTarget, alpha);
        smoothedSmile = Mathf.Lerp(smoothedSmile, smileTarget, alpha);
        if (smoothedSquint < 1e-4f) smoothedSquint = 0f;
        if (smoothedBrowRaise < 1e-4f) smoothedBrowRaise = 0f;
        if (smoothedBrowFurrow < 1e-4f) smoothedBrowFurrow = 0f;
        if (smoothedSmile < 1e-4f) smoothedSmile = 0f;

        // The label values were copied before warmth, so ActiveEmote reports explicit drive only.
        // Strict comparisons mean ties keep the earlier of squint, brow raise, furrow and smile.
        // ActiveEmoteWeight is reported even when the kind falls back to None below 0.02.
        float activeW = labelSquint;
        FacialEmoteKind active = activeW > 0.02f ? FacialEmoteKind.Squint : FacialEmoteKind.None;
        if (labelBrowRaise > activeW) { activeW = labelBrowRaise; active = FacialEmoteKind.BrowRaise; }
        if (labelBrowFurrow > activeW) { activeW = labelBrowFurrow; active = FacialEmoteKind.BrowFurrow; }
        if (labelSmile > activeW) { activeW = labelSmile; active = FacialEmoteKind.SlightSmile; }
        ActiveEmote = activeW > 0.02f ? active : FacialEmoteKind.None;
        ActiveEmoteWeight = activeW;
    }

    // Occasional, bounded gaze breaks. Only enter/exit states flip at
    // cycle ends, so a glance never pops; the offset decays through the normal
    // eye/head budget and is clamped to comfortable per-eye limits at the solver.
        void UpdateAmbientGlance(float dt, FocusMode mode)
        {
            // Glances alternate between waits and active spells. Leaving the allowed modes, or
            // disabling glances, cancels at once and records the mode, so returning counts as a
            // mode change and starts with a fresh wait. A dt near zero changes nothing.
            if (!(EnableAmbientGlances && (mode == FocusMode.Camera || mode == FocusMode.Forward)))
            {
                glanceActive = false;
                glanceYawPitchDeg = Vector2.zero;
                lastMode = mode;
                return;
            }

            if (dt <= 1e-5f) return;

            if (mode != lastMode)
            {
                glanceActive = false;
                glanceYawPitchDeg = Vector2.zero;
                glanceLeft = mode == FocusMode.Camera ? Range(2.6f, 5.2f) : Range(2.0f, 4.2f);
                lastMode = mode;
                return;
            }

            glanceLeft -= dt;
            if (glanceLeft > 0f) return;

            // An active glance ends when its time runs out, and a new wait begins: 2.8–6 s in
            // Camera, 2.4–4.8 s in Forward.
            if (glanceActive)
            {
                glanceActive = false;
                glanceYawPitchDeg = Vector2.zero;
                glanceLeft = mode == FocusMode.Camera ? Range(2.8f, 6.0f) : Range(2.4f, 4.8f);
                return;
            }

            glanceActive = true;
            Glances++;
            // Camera glances swing 9–21° to a random side and −5..4.5° vertically for 0.95–2.1 s;
            // Forward glances are smaller and shorter.
            float side = Next() < 0.5f ? -1f : 1f;
            if (mode == FocusMode.Camera)
            {
                // Bounded so glance + anticipation still resolves inside the budget.
                glanceYawPitchDeg = new Vector2(side * Range(9f, 21f), Range(-5f, 4.5f));
                glanceLeft = Range(0.95f, 2.1f);
            }
            else
            {
                glanceYawPitchDeg = new Vector2(side * Range(5f, 13f), Range(-3.5f, 2f));
                glanceLeft = Range(0.8f, 1.7f);
            }
        }

        /// <summary>
        /// Rotates the target around the eyes, keeping its distance. Positive yaw turns it toward
        /// the face's left and positive pitch turns it up, matching DecomposeYawPitchDeg. The sum
        /// of glance and idle drift is applied; below 0.01° overall, or with the target at the
        /// eyes, the target is returned unchanged.
        /// </summary>
        Vector3 ApplyGlanceOffset(Vector3 baseTargetWorld, Vector3 eyesMid)
        {
        Vector2 deg = smoothedGlanceDeg + smoothedIdleDriftDeg;
            if (deg.sqrMagnitude < 1e-4f) return baseTargetWorld;

            Vector3 dir = baseTargetWorld - eyesMid;
            float dist = dir.magnitude;
            if (dist < 1e-4f) return baseTargetWorld;

            Vector3 up = root.up.sqrMagnitude > 1e-6f ? root.up.normalized : Vector3.up;
            Vector3 axisDir = dir / dist;
            Vector3 axisH = Vector3.Cross(up, axisDir);
            // With the target straight above or below the eyes, the horizontal axis falls back to
            // root right.
            if (axisH.sqrMagnitude < 1e-6f) axisH = root.right;
            axisH.Normalize();
            Quaternion rot = Quaternion.AngleAxis(-deg.x, up) * Quaternion.AngleAxis(-deg.y, axisH);
            return eyesMid + rot * axisDir * dist;
        }

        /// <summary>
        /// Aims one eye. The direction from the eye, or from the fallback socket, to the target is
        /// split into yaw and pitch in the head frame, clamped to the eye limits, eased in angle
        /// space, then rebuilt. The bone is turned by the rotation from head forward to that
        /// direction, on top of its restored clip rotation, and the direction is returned even when
        /// no bone exists.
        /// </summary>
        static Vector3 AimEyeBone(Transform eye, Vector3 fallbackPos, Vector3 targetWorld, Vector3 headFwd, Vector3 headLeft, Vector3 headUp, float alpha, ref Vector2 smoothedDeg)
        {
            Vector3 pos = eye != null ? eye.position : fallbackPos;
            Vector3 toTarget = targetWorld - pos;
            Vector2 desired = DecomposeYawPitchDeg(toTarget.sqrMagnitude > 1e-6f ? toTarget.normalized : headFwd, headFwd, headLeft, headUp);
            desired.x = Mathf.Clamp(desired.x, -EyeMaxAcrossDeg, EyeMaxAcrossDeg);
            desired.y = Mathf.Clamp(desired.y, -EyeMaxDownDeg, EyeMaxUpDeg);

            smoothedDeg = Vector2.Lerp(smoothedDeg, desired, alpha);
            Vector3 dirW = ComposeDirection(smoothedDeg, headFwd, headLeft, headUp);
            if (eye != null)
            {
                Quaternion rot = Quaternion.FromToRotation(headFwd, dirW);
                eye.rotation = rot * eye.rotation;
            }
            return dirW; // per-eye world-space gaze direction
        }
    }
}
