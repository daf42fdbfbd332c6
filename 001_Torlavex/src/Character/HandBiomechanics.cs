/*
 * Poses both hands of a rigged character each frame by layering procedural finger curls over the
 * animated pose. Bind finds the finger bones under the character root by exact name, records their
 * bind rotations and derives per-joint curl, spread and pronation axes in each bone's local frame;
 * until it runs, every later step does nothing because both rigs report invalid. Apply and
 * ApplyPlantingFingerLayer first shift part of each wrist's axial twist into its forearm, then
 * choose per-hand target angles, ease them toward the smoothed targets kept from the previous
 * call, and write the finger rotations. SaveFingers and RestoreFingers snapshot and write back
 * finger local rotations, and Reset clears the smoothing state so the next pass snaps to its
 * targets.
 */
using UnityEngine;

namespace Torlavex.Character
{
/// <summary>
/// Mixamo hand rig: wrist/forearm twist redistribution, per-hand finger curl profiles, and hand pose layering.
/// </summary>
internal sealed class HandBiomechanics
{
    /// <summary>
    /// Three bones of one digit with their bind local rotations, a saved snapshot and joint axes
    /// expressed in each bone's own local frame, so an axis can be post-multiplied onto
    /// localRotation directly. Only the thumb binding fills pronateAxis1; for the other fingers it
    /// stays zero, which ApplyFingerChainPose detects through its sqrMagnitude check.
    /// </summary>
    internal struct FingerChain
    {
        public Transform b1, b2, b3;
        public Quaternion bind1, bind2, bind3;
        public Quaternion saved1, saved2, saved3;
        public Vector3 curlAxis1, curlAxis2, curlAxis3;
        public Vector3 spreadAxis1;
        public Vector3 pronateAxis1;
    }

    /// <summary>
    /// A hand is valid only when all fifteen finger joints were found, and jointCount counts every
    /// bone found even when the hand ends up invalid. foreAxisInFore is the forearm-to-hand
    /// direction in the forearm's local frame and is the axis all twist is measured and applied
    /// about.
    /// </summary>
    internal struct HandPoseRig
    {
        public bool valid;
        public bool isLeft;
        public int jointCount;
        public Transform foreArm, hand;
        public Quaternion bindHandLocal;
        public Vector3 foreAxisInFore;
        public Vector3 foreAxisInHand;
        public FingerChain thumb, index, middle, ring, pinky;
    }

    /// <summary>
    /// Each triple feeds one chain in ApplyHandPose, base joint first: i to index, m to middle, r
    /// to ring, p to pinky, t to thumb, all in degrees. relaxStrength only matters when
    /// overrideFromBind is false; with overrideFromBind true the finger rotations are rebuilt from
    /// bind and the animated finger pose is discarded.
    /// </summary>
    internal struct HandPoseTargets
    {
        public float i1, i2, i3, m1, m2, m3, r1, r2, r3, p1, p2, p3;
        public float t1, t2, t3;
        public float tSweepDeg, tPronDeg;
        public float spreadAdductDeg;
        public float relaxStrength;
        public bool  overrideFromBind;
    }

    /// <summary>
    /// Filled by Bind and held by value, so helpers receive them by ref or in to write and read the
    /// stored copies rather than temporaries.
    /// </summary>
    HandPoseRig leftHandPose, rightHandPose;
    /// <summary>
    /// Smoothed targets carried between calls; while hasCurHandTargets is false the next call
    /// copies the new targets instead of easing toward them.
    /// </summary>
    HandPoseTargets curLeftTargets, curRightTargets;
    bool hasCurHandTargets;

    public CharacterHandPoseKind CurrentHandPose { get; private set; }
    public float CurrentLeftHandTargetCurlDeg { get; private set; }
    public float CurrentRightHandTargetCurlDeg { get; private set; }
    public float AppliedLeftForearmTwistDeg { get; private set; }
    public float AppliedRightForearmTwistDeg { get; private set; }
    public float ResidualLeftWristTwistDeg { get; private set; }
    public float ResidualRightWristTwistDeg { get; private set; }

    /// <summary>
    /// Only valid hands contribute, so a fully bound pair reports 30 and a hand that found 14 of 15
    /// joints adds nothing.
    /// </summary>
    public int BoundFingerJointCount
    {
        get
        {
            int n = 0;
            if (leftHandPose.valid) n += leftHandPose.jointCount;
            if (rightHandPose.valid) n += rightHandPose.jointCount;
            return n;
        }
    }
    public bool HasValidLeft => leftHandPose.valid;
    public bool HasValidRight => rightHandPose.valid;

    // Planting validation exposure (read-only, zero-alloc)
    public Transform LeftIndex1 => leftHandPose.index.b1;
    public Transform LeftMiddle1 => leftHandPose.middle.b1;
    public Transform LeftPinky1 => leftHandPose.pinky.b1;

    /// <summary>
    /// Rebinding replaces both rigs wholesale, including the saved snapshots, which start as
    /// default quaternions; call SaveFingers before RestoreFingers after any bind.
    /// </summary>
    public void Bind(Transform root, Transform leftForeArm, Transform leftHand, Transform rightForeArm, Transform rightHand)
    {
        leftHandPose  = BindHandPoseRig(root, leftForeArm,  leftHand,  true);
        rightHandPose = BindHandPoseRig(root, rightForeArm, rightHand, false);
    }

    /// <summary>
    /// Leaves rigs and bones untouched; only the smoothing state and readouts are cleared, so the
    /// next Apply writes its targets directly instead of easing from stale values.
    /// </summary>
    public void Reset()
    {
        curLeftTargets = default;
        curRightTargets = default;
        hasCurHandTargets = false;
        CurrentLeftHandTargetCurlDeg = 0f;
        CurrentRightHandTargetCurlDeg = 0f;
        CurrentHandPose = CharacterHandPoseKind.Relaxed;
        AppliedLeftForearmTwistDeg = 0f;
        AppliedRightForearmTwistDeg = 0f;
        ResidualLeftWristTwistDeg = 0f;
        ResidualRightWristTwistDeg = 0f;
    }

    /// <summary>
    /// Snapshots the local rotation of every found finger bone of each valid hand; RestoreFingers
    /// writes exactly these back, and both skip invalid hands.
    /// </summary>
    public void SaveFingers()
    {
        SaveHandFingers(ref leftHandPose);
        SaveHandFingers(ref rightHandPose);
    }

    public void RestoreFingers()
    {
        RestoreHandFingers(ref leftHandPose);
        RestoreHandFingers(ref rightHandPose);
    }

    // ---- Binding ----

    static Transform FindChildByExactName(Transform root, string name)
    {
        // A null root yields null, which callers treat as a missing bone.
        if (root == null) return null;

        // GetComponentsInChildren is safe only in load/bind paths. Never call this in loop/update.
        var transforms = root.GetComponentsInChildren<Transform>(true);
        // The array includes the root and inactive children, and the first case-sensitive exact
        // match in that order wins, so a duplicated bone name resolves to the earliest one found.
        for (int i = 0; i < transforms.Length; i++)
            if (string.Equals(transforms[i].name, name, System.StringComparison.Ordinal))
                return transforms[i];
        return null;
    }

    static HandPoseRig BindHandPoseRig(Transform root, Transform foreArm, Transform hand, bool isLeft)
    {
        var rig = new HandPoseRig { isLeft = isLeft, foreArm = foreArm, hand = hand };
        // Missing inputs return a rig with valid false and jointCount zero, so every later step
        // skips this hand.
        if (root == null || foreArm == null || hand == null) return rig;

        // DistributeForearmTwist measures wrist twist as the change of the hand's local rotation
        // away from this value.
        rig.bindHandLocal = hand.localRotation;

        // The hand's position in forearm space points along the forearm bone and becomes the twist
        // axis; if the hand sits on the forearm origin the axis falls back to up.
        var axisLocal = foreArm.InverseTransformPoint(hand.position);
        if (axisLocal.sqrMagnitude > 1e-8f)
        {
            rig.foreAxisInFore = axisLocal.normalized;
            rig.foreAxisInHand = (Quaternion.Inverse(rig.bindHandLocal) * rig.foreAxisInFore).normalized;
        }
        else
        {
            rig.foreAxisInFore = Vector3.up;
            rig.foreAxisInHand = Vector3.up;
        }

        string side = isLeft ? "Left" : "Right";
        // Names are built as the fixed prefix, then Left or Right, then the joint suffix, for
        // example the prefix followed by LeftHandIndex1.
        Transform F(string s) => FindChildByExactName(root, "mixamorig:" + side + s);

        var thumb1 = F("HandThumb1");  var thumb2 = F("HandThumb2");  var thumb3 = F("HandThumb3");
        var index1 = F("HandIndex1");  var index2 = F("HandIndex2");  var index3 = F("HandIndex3");
        var middle1 = F("HandMiddle1"); var middle2 = F("HandMiddle2"); var middle3 = F("HandMiddle3");
        var ring1  = F("HandRing1");   var ring2  = F("HandRing2");   var ring3  = F("HandRing3");
        var pinky1 = F("HandPinky1");  var pinky2 = F("HandPinky2");  var pinky3 = F("HandPinky3");

        // These three bones define the palm frame below, middle1 for the outward direction and
        // index1 with pinky1 for the direction across the palm, so without any of them the binding
        // stops here with no joints counted.
        if (index1 == null || middle1 == null || pinky1 == null)
        {
            FailureNotice.Report(
                "hand-rig:" + root.name + ":" + side,
                root.name + " is missing " + side.ToLowerInvariant() + " hand finger bones; keeping bind hand pose.",
                "foreArm=" + foreArm.name + " hand=" + hand.name + " i1=" + (index1 != null) + " m1=" + (middle1 != null) + " p1=" + (pinky1 != null));
            return rig;
        }

        // Wrist to middle knuckle gives the direction the fingers extend; if the two coincide the
        // forearm-to-hand direction is used.
        Vector3 palmOutward = middle1.position - hand.position;
        if (palmOutward.sqrMagnitude <= 1e-6f) palmOutward = (hand.position - foreArm.position).normalized;
        else palmOutward = palmOutward.normalized;

        // Pinky knuckle to index knuckle runs across the palm toward the index side.
        Vector3 radial = index1.position - pinky1.position;
        if (radial.sqrMagnitude <= 1e-6f) radial = Vector3.right;
        else radial = radial.normalized;
        // The cross product of outward and across directions is perpendicular to the palm;
        // mirrored hands give it the opposite sign, so the left result is negated to point to the
        // same anatomical side on both hands.
        Vector3 palmDown = Vector3.Cross(palmOutward, radial);
        if (isLeft) palmDown = -palmDown;
        // Removing any outward component makes palmDown exactly perpendicular to the finger
        // direction before it is used as a curl target.
        palmDown = Vector3.ProjectOnPlane(palmDown, palmOutward);
        if (palmDown.sqrMagnitude <= 1e-6f) palmDown = Vector3.down;
        else palmDown = palmDown.normalized;

        // The across direction with its palmDown component removed lies in the palm plane and is
        // what curl directions tilt toward.
        Vector3 radialForCurl = Vector3.ProjectOnPlane(radial, palmDown);
        if (radialForCurl.sqrMagnitude <= 1e-6f) radialForCurl = radial;
        else radialForCurl = radialForCurl.normalized;

        // The last number tilts each finger's curl direction toward the index side: index -2,
        // middle 0, ring 4.5, pinky 9 degrees, so ring and pinky fold in toward the middle. For
        // the pinky the curl direction is about 0.988 palmDown plus 0.156 across.
        rig.index  = BindFinger(index1,  index2,  index3,  palmDown, radialForCurl, -2f, ref rig.jointCount);
        rig.middle = BindFinger(middle1, middle2, middle3, palmDown, radialForCurl,  0f, ref rig.jointCount);
        rig.ring   = BindFinger(ring1,   ring2,   ring3,   palmDown, radialForCurl,  4.5f, ref rig.jointCount);
        rig.pinky  = BindFinger(pinky1,  pinky2,  pinky3,  palmDown, radialForCurl,  9f,   ref rig.jointCount);
        // The thumb aims its spread axis at the second index joint when it exists, otherwise at
        // the index knuckle.
        rig.thumb  = BindThumb(thumb1, thumb2, thumb3, middle1, index2 != null ? index2 : index1, index1, palmDown, ref rig.jointCount);

        // Fifteen is five chains of three bones; a single missing bone leaves the whole hand
        // invalid even though the found chains already hold bind data.
        rig.valid = rig.jointCount >= 15;
        if (!rig.valid)
        {
            FailureNotice.Report(
                "hand-rig:" + root.name + ":" + side,
                root.name + " has incomplete " + side.ToLowerInvariant() + " hand finger rig (" + rig.jointCount + "/15 joints); keeping bind hand pose.",
                "foreArm=" + foreArm.name + " hand=" + hand.name + " joints=" + rig.jointCount + "/15");
        }
        return rig;
    }

    static FingerChain BindFinger(Transform b1, Transform b2, Transform b3,
                                  Vector3 palmDownWorld, Vector3 radialWorld,
                                  float convergenceDeg, ref int count)
    {
        var c = new FingerChain { b1 = b1, b2 = b2, b3 = b3 };

        // The shared counter is incremented once per found bone across all five chains of a hand.
        if (b1 != null) { c.bind1 = b1.localRotation; ++count; }
        if (b2 != null) { c.bind2 = b2.localRotation; ++count; }
        if (b3 != null) { c.bind3 = b3.localRotation; ++count; }

        // Bone directions are measured in world space at bind time; a missing or zero-length
        // segment falls back to forward for the first joint and to the first joint's direction for
        // the second.
        Vector3 axis1 = b1 != null && b2 != null && (b2.position - b1.position).sqrMagnitude > 1e-7f ? (b2.position - b1.position).normalized : Vector3.forward;
        Vector3 axis2 = b2 != null && b3 != null && (b3.position - b2.position).sqrMagnitude > 1e-7f ? (b3.position - b2.position).normalized : axis1;

        float rad = convergenceDeg * Mathf.Deg2Rad;
        Vector3 radialPlane1 = Vector3.ProjectOnPlane(radialWorld, axis1);
        radialPlane1 = radialPlane1.sqrMagnitude > 1e-6f ? radialPlane1.normalized : radialWorld;
        // The desired fingertip travel direction is palmDown rotated by the convergence angle
        // toward the across direction, after that direction is made perpendicular to the bone so
        // the mix stays meaningful for angled fingers.
        Vector3 curlDir1 = (palmDownWorld * Mathf.Cos(rad) + radialPlane1 * Mathf.Sin(rad)).normalized;

        Vector3 radialPlane2 = Vector3.ProjectOnPlane(radialWorld, axis2);
        radialPlane2 = radialPlane2.sqrMagnitude > 1e-6f ? radialPlane2.normalized : radialPlane1;
        Vector3 curlDir2 = (palmDownWorld * Mathf.Cos(rad) + radialPlane2 * Mathf.Sin(rad)).normalized;

        // The hinge axis is perpendicular to both the bone and its desired travel direction; a
        // degenerate result falls back to right for the first joint and to the first joint's axis
        // for the second.
        Vector3 curl1 = Vector3.Cross(axis1, curlDir1);
        curl1 = curl1.sqrMagnitude > 1e-6f ? curl1.normalized : Vector3.right;
        Vector3 curl2 = Vector3.Cross(axis2, curlDir2);
        curl2 = curl2.sqrMagnitude > 1e-6f ? curl2.normalized : curl1;

        if (b1 != null)
        {
            // Converting world axes by the inverse of the bone's world rotation expresses them in
            // the bone's local frame, so localRotation times AngleAxis about them turns the bone
            // about that axis as it was at bind. The third joint reuses the second joint's hinge
            // direction.
            c.curlAxis1 = (Quaternion.Inverse(b1.rotation) * curl1).normalized;
            // palmDown in the base bone's frame is the side-to-side spread axis for the finger.
            c.spreadAxis1 = (Quaternion.Inverse(b1.rotation) * palmDownWorld).normalized;
        }
        if (b2 != null) c.curlAxis2 = (Quaternion.Inverse(b2.rotation) * curl2).normalized;
        if (b3 != null) c.curlAxis3 = (Quaternion.Inverse(b3.rotation) * curl2).normalized;
        return c;
    }

    static FingerChain BindThumb(Transform t1, Transform t2, Transform t3,
                                 Transform middle1, Transform indexRef, Transform index1,
                                 Vector3 palmDownWorld, ref int count)
    {
        var c = new FingerChain { b1 = t1, b2 = t2, b3 = t3 };

        if (t1 != null) { c.bind1 = t1.localRotation; ++count; }
        if (t2 != null) { c.bind2 = t2.localRotation; ++count; }
        if (t3 != null) { c.bind3 = t3.localRotation; ++count; }

        // Without the first two thumb bones there is no thumb direction, so the bind rotations are
        // recorded but every axis stays zero.
        if (t1 == null || t2 == null) return c;

        Vector3 proximal = (t2.position - t1.position).normalized;
        Vector3 distal = t3 != null && (t3.position - t2.position).sqrMagnitude > 1e-7f ? (t3.position - t2.position).normalized : proximal;

        // The thumb's base curl axis is perpendicular to the thumb and to palmDown, with no
        // convergence tilt.
        Vector3 curl = Vector3.Cross(proximal, palmDownWorld);
        curl = curl.sqrMagnitude > 1e-6f ? curl.normalized : Vector3.right;

        // Spread sweeps the thumb in the palm plane toward or away from the index reference; if
        // that reference projects to nothing, the middle knuckle is used, and palmDown is the last
        // fallback.
        Vector3 thumbToIndex = indexRef.position - t1.position;
        Vector3 proj = Vector3.ProjectOnPlane(thumbToIndex, palmDownWorld);
        if (proj.sqrMagnitude < 1e-6f) proj = Vector3.ProjectOnPlane(middle1.position - t1.position, palmDownWorld);
        proj = proj.sqrMagnitude > 1e-6f ? proj.normalized : palmDownWorld;
        Vector3 spread = Vector3.Cross(proximal, proj);
        spread = spread.sqrMagnitude > 1e-6f ? spread.normalized : palmDownWorld;

        // The pronation axis is the thumb's own long axis, with its sign chosen from where the
        // middle knuckle lies relative to the index knuckle across the thumb rather than from
        // isLeft.
        Vector3 indexLine = Vector3.ProjectOnPlane(middle1.position - index1.position, proximal);
        if (indexLine.sqrMagnitude < 1e-6f) indexLine = middle1.position - t1.position;
        Vector3 pronateAxis = Vector3.Dot(Vector3.Cross(proximal, palmDownWorld), indexLine) >= 0f ? proximal : -proximal;

        // The distal hinge aims the tip at a mix of 65 percent palmDown and 35 percent toward the
        // middle knuckle, folding it across the palm; the third joint shares this axis.
        Vector3 curlRef = middle1.position - t2.position;
        curlRef = curlRef.sqrMagnitude > 1e-6f ? curlRef.normalized : proj;
        Vector3 curlTarget = (palmDownWorld * 0.65f + curlRef * 0.35f).normalized;
        Vector3 curl2 = Vector3.Cross(distal, curlTarget);
        curl2 = curl2.sqrMagnitude > 1e-6f ? curl2.normalized : curl;

        c.curlAxis1 = (Quaternion.Inverse(t1.rotation) * curl).normalized;
        c.spreadAxis1 = (Quaternion.Inverse(t1.rotation) * spread).normalized;
        c.pronateAxis1 = (Quaternion.Inverse(t1.rotation) * pronateAxis).normalized;
        c.curlAxis2 = (Quaternion.Inverse(t2.rotation) * curl2).normalized;
        if (t3 != null) c.curlAxis3 = (Quaternion.Inverse(t3.rotation) * curl2).normalized;
        return c;
    }

    // ---- Fingers ----

    static void SaveHandFingers(ref HandPoseRig rig)
    {
        if (!rig.valid) return;
        SaveChain(ref rig.thumb);
        SaveChain(ref rig.index);
        SaveChain(ref rig.middle);
        SaveChain(ref rig.ring);
        SaveChain(ref rig.pinky);
    }

    static void SaveChain(ref FingerChain c)
    {
        // Missing bones are skipped, so their saved fields keep whatever they held before.
        if (c.b1 != null) c.saved1 = c.b1.localRotation;
        if (c.b2 != null) c.saved2 = c.b2.localRotation;
        if (c.b3 != null) c.saved3 = c.b3.localRotation;
    }

    static void RestoreHandFingers(ref HandPoseRig rig)
    {
        if (!rig.valid) return;
        RestoreChain(ref rig.thumb);
        RestoreChain(ref rig.index);
        RestoreChain(ref rig.middle);
        RestoreChain(ref rig.ring);
        RestoreChain(ref rig.pinky);
    }

    static void RestoreChain(ref FingerChain c)
    {
        if (c.b1 != null) c.b1.localRotation = c.saved1;
        if (c.b2 != null) c.b2.localRotation = c.saved2;
        if (c.b3 != null) c.b3.localRotation = c.saved3;
    }

    // ---- Profiles ----

    static CharacterHandPoseKind SelectHandPoseKind(CharacterMotionKind kind, string motionId)
    {
        // A recognised motionId takes priority over the motion kind, compared case-insensitively,
        // so Toss_Seeds still gives CuppedWorkGrip. squat matches only exactly, so squat_plant is
        // caught by the earlier planting check, and unknown ids fall through to the switch.
        if (!string.IsNullOrEmpty(motionId))
        {
            if (string.Equals(motionId, "raze", System.StringComparison.OrdinalIgnoreCase)) return CharacterHandPoseKind.ToolPowerGrip;
            if (string.Equals(motionId, "fertilize", System.StringComparison.OrdinalIgnoreCase))
                return CharacterHandPoseKind.CuppedWorkGrip;
            if (string.Equals(motionId, "toss_seeds", System.StringComparison.OrdinalIgnoreCase))
                return CharacterHandPoseKind.CuppedWorkGrip;
            if (string.Equals(motionId, "squat_plant", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(motionId, "plant_tree", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(motionId, "harvest_pick", System.StringComparison.OrdinalIgnoreCase))
                return CharacterHandPoseKind.FieldworkPinch;
            if (string.Equals(motionId, "squat", System.StringComparison.OrdinalIgnoreCase)) return CharacterHandPoseKind.SoftRest;
        }
        // Only Run and Work have their own profiles; every other kind, including Sit, gets
        // Relaxed.
        switch (kind)
        {
            case CharacterMotionKind.Run:  return CharacterHandPoseKind.RunSoftFist;
            case CharacterMotionKind.Work: return CharacterHandPoseKind.FieldworkPinch;
            default:                       return CharacterHandPoseKind.Relaxed;
        }
    }

    /// <summary>
    /// isRight only changes the CuppedWorkGrip profile and breathPulse only the default Relaxed
    /// profile; every profile returned here rebuilds from bind.
    /// </summary>
    static HandPoseTargets GetHandPoseTargets(CharacterHandPoseKind pose, bool isRight, float breathPulse)
    {
        switch (pose)
        {
            // The tightest profile, with base and middle joints between 80 and 104 degrees.
            case CharacterHandPoseKind.ToolPowerGrip:
                return new HandPoseTargets
                {
                    i1 = 80f, i2 = 98f, i3 = 65f, m1 = 84f, m2 = 102f, m3 = 68f,
                    r1 = 86f, r2 = 104f, r3 = 69f, p1 = 88f, p2 = 104f, p3 = 69f,
                    t1 = 50f, t2 = 36f, t3 = 24f, tSweepDeg = 24f, tPronDeg = 42f, spreadAdductDeg = 6f,
                    relaxStrength = 1f, overrideFromBind = true
                };
            case CharacterHandPoseKind.CuppedWorkGrip:
                // Fertilizing / seed tossing: open, catching hands with a light cup
                // shape. Curls stay modest; the two hands differ slightly.
                if (!isRight)
                {
                    return new HandPoseTargets
                    {
                        i1 = 48f, i2 = 56f, i3 = 37f, m1 = 52f, m2 = 60f, m3 = 40f,
                        r1 = 54f, r2 = 62f, r3 = 41f, p1 = 58f, p2 = 66f, p3 = 44f,
                        t1 = 32f, t2 = 20f, t3 = 13f, tSweepDeg = 15f, tPronDeg = 30f, spreadAdductDeg = 5f,
                        relaxStrength = 0f, overrideFromBind = true
                    };
                }
                return new HandPoseTargets
                {
                    i1 = 46f, i2 = 54f, i3 = 36f, m1 = 50f, m2 = 58f, m3 = 39f,
                    r1 = 54f, r2 = 62f, r3 = 41f, p1 = 58f, p2 = 66f, p3 = 44f,
                    t1 = 34f, t2 = 22f, t3 = 15f, tSweepDeg = 16f, tPronDeg = 32f, spreadAdductDeg = 5.5f,
                    relaxStrength = 0f, overrideFromBind = true
                };
            case CharacterHandPoseKind.FieldworkPinch:
                // Light supporting fingers — thumb does the opposition work, not the whole hand.
                return new HandPoseTargets
                {
                    i1 = 34f, i2 = 42f, i3 = 28f, m1 = 40f, m2 = 48f, m3 = 32f,
                    r1 = 46f, r2 = 54f, r3 = 36f, p1 = 52f, p2 = 60f, p3 = 40f,
                    t1 = 34f, t2 = 22f, t3 = 15f, tSweepDeg = 16f, tPronDeg = 34f, spreadAdductDeg = 3.5f,
                    relaxStrength = 0f, overrideFromBind = true
                };
            case CharacterHandPoseKind.RunSoftFist:
                return new HandPoseTargets
                {
                    i1 = 42f, i2 = 50f, i3 = 33f, m1 = 46f, m2 = 54f, m3 = 36f,
                    r1 = 50f, r2 = 58f, r3 = 39f, p1 = 54f, p2 = 62f, p3 = 41f,
                    t1 = 30f, t2 = 20f, t3 = 13f, tSweepDeg = 14f, tPronDeg = 28f, spreadAdductDeg = 4f,
                    relaxStrength = 0f, overrideFromBind = true
                };
            case CharacterHandPoseKind.SoftRest:
                // Squatting rest: hands quiet and loosely open.
                return new HandPoseTargets
                {
                    i1 = 12f, i2 = 18f, i3 = 12f, m1 = 16f, m2 = 24f, m3 = 16f,
                    r1 = 20f, r2 = 30f, r3 = 20f, p1 = 25f, p2 = 34f, p3 = 23f,
                    t1 = 22f, t2 = 14f, t3 = 9f, tSweepDeg = 12f, tPronDeg = 24f, spreadAdductDeg = 2f,
                    relaxStrength = 0.55f, overrideFromBind = true
                };
            default:
                // Apply passes the sine of the breath phase, so b spans plus or minus 2 degrees
                // and distal joints get two thirds of it. With breath 0.5, b is 1, so i1 becomes
                // 11 and i3 about 11.67; the negative spread fans the fingers the opposite way
                // from the other profiles.
                float b = breathPulse * 2f;
                return new HandPoseTargets
                {
                    i1 = 10f + b, i2 = 16f + b, i3 = 11f + b * 0.67f,
                    m1 = 14f + b, m2 = 22f + b, m3 = 15f + b * 0.67f,
                    r1 = 18f + b, r2 = 28f + b, r3 = 19f + b * 0.67f,
                    p1 = 22f + b, p2 = 34f + b, p3 = 23f + b * 0.67f,
                    t1 = 18f, t2 = 12f, t3 = 8f, tSweepDeg = 8f, tPronDeg = 22f, spreadAdductDeg = -2.2f,
                    relaxStrength = 0.65f, overrideFromBind = true
                };
        }
    }

    /// <summary>
    /// Trowel handle grasp for the planting hand: firm middle and distal finger
    /// curl with a pronated thumb.
    /// </summary>
    static HandPoseTargets GetTrowelPowerGraspTargets() => new HandPoseTargets
    {
        i1 = 42f, i2 = 68f, i3 = 45f,
        m1 = 40f, m2 = 70f, m3 = 47f,
        r1 = 36f, r2 = 68f, r3 = 45f,
        p1 = 26f, p2 = 62f, p3 = 41f,
        t1 = 12f, t2 = 8f, t3 = 5f,
        tSweepDeg = 2f, tPronDeg = 38f, spreadAdductDeg = 2.5f,
        // Fully explicit targets, never relaxed: always posed from bind.
        relaxStrength = 0f, overrideFromBind = true
    };

    /// <summary>
    /// Mathf.Lerp clamps t to the range zero to one, so overshooting weights hold at the end
    /// profiles, while overrideFromBind is not blended and takes b's value at once.
    /// </summary>
    static HandPoseTargets LerpHandTargets(in HandPoseTargets a, in HandPoseTargets b, float t)
    {
        return new HandPoseTargets
        {
            i1 = Mathf.Lerp(a.i1, b.i1, t), i2 = Mathf.Lerp(a.i2, b.i2, t), i3 = Mathf.Lerp(a.i3, b.i3, t),
            m1 = Mathf.Lerp(a.m1, b.m1, t), m2 = Mathf.Lerp(a.m2, b.m2, t), m3 = Mathf.Lerp(a.m3, b.m3, t),
            r1 = Mathf.Lerp(a.r1, b.r1, t), r2 = Mathf.Lerp(a.r2, b.r2, t), r3 = Mathf.Lerp(a.r3, b.r3, t),
            p1 = Mathf.Lerp(a.p1, b.p1, t), p2 = Mathf.Lerp(a.p2, b.p2, t), p3 = Mathf.Lerp(a.p3, b.p3, t),
            t1 = Mathf.Lerp(a.t1, b.t1, t), t2 = Mathf.Lerp(a.t2, b.t2, t), t3 = Mathf.Lerp(a.t3, b.t3, t),
            tSweepDeg = Mathf.Lerp(a.tSweepDeg, b.tSweepDeg, t),
            tPronDeg = Mathf.Lerp(a.tPronDeg, b.tPronDeg, t),
            spreadAdductDeg = Mathf.Lerp(a.spreadAdductDeg, b.spreadAdductDeg, t),
            relaxStrength = Mathf.Lerp(a.relaxStrength, b.relaxStrength, t),
            overrideFromBind = b.overrideFromBind
        };
    }

    // ---- Low-level ----

    static float ExtractSignedTwistDeg(Quaternion q, Vector3 unitAxis)
    {
        // Keeps only the part of the rotation's vector component along the axis, together with w,
        // which after renormalising is the twist about that axis. For 90 degrees about the axis
        // the vector part is 0.707 along it and w is 0.707, so acos gives 45 and the result is 90.
        // The axis must be unit length.
        float p = Vector3.Dot(new Vector3(q.x, q.y, q.z), unitAxis);
        var twist = new Quaternion(unitAxis.x * p, unitAxis.y * p, unitAxis.z * p, q.w);
        float mag = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
        // A rotation that is purely a 180 degree turn about a perpendicular axis has no twist part
        // and reports zero.
        if (mag < 1e-6f) return 0f;
        twist.x /= mag; twist.y /= mag; twist.z /= mag; twist.w /= mag;
        // Forcing w non-negative picks the shorter of the two equal quaternions, keeping the
        // result between -180 and 180 degrees with its sign taken from the axis direction.
        if (twist.w < 0f) { twist.x = -twist.x; twist.y = -twist.y; twist.z = -twist.z; twist.w = -twist.w; }
        float deg = 2f * Mathf.Acos(Mathf.Clamp(twist.w, -1f, 1f)) * Mathf.Rad2Deg;
        return Vector3.Dot(new Vector3(twist.x, twist.y, twist.z), unitAxis) >= 0f ? deg : -deg;
    }

    static float DistributeForearmTwist(in HandPoseRig rig, out float residualTwistDeg)
    {
        residualTwistDeg = 0f;
        if (!rig.valid || rig.foreArm == null || rig.hand == null) return 0f;

        // The hand's twist since bind, measured about the forearm axis.
        float total = ExtractSignedTwistDeg(rig.hand.localRotation * Quaternion.Inverse(rig.bindHandLocal), rig.foreAxisInFore);
        // Sixty-two percent moves into the forearm, capped at 80 degrees: a total of 100 sends 62,
        // a total of 150 would send 93 and is clamped to 80. Totals of about 0.16 degrees or less
        // move nothing and are reported entirely as residual.
        float redistributed = Mathf.Clamp(total * 0.62f, -80f, 80f);
        if (Mathf.Abs(redistributed) <= 0.1f) { residualTwistDeg = total; return 0f; }

        // The hand's world rotation is cached before turning the forearm and written back after,
        // so the hand keeps its final orientation and its local rotation absorbs the
        // counter-twist; reversing these steps would carry the hand along with the forearm.
        Quaternion handWorld = rig.hand.rotation;
        rig.foreArm.localRotation = rig.foreArm.localRotation * Quaternion.AngleAxis(redistributed, rig.foreAxisInFore);
        rig.hand.rotation = handWorld;

        // For a pure 100 degree wrist twist this leaves about 38 degrees in the hand.
        Quaternion delta = rig.hand.localRotation * Quaternion.Inverse(rig.bindHandLocal);
        residualTwistDeg = ExtractSignedTwistDeg(delta, rig.foreAxisInFore);
        return redistributed;
    }

    // ---- Finger application ----

    static void ApplyJointCurl(Transform bone, in Quaternion bindRot,
                               in Vector3 curlAxisLocal, float targetDeg, float relaxStrength)
    {
        if (bone == null) return;

        // Current curl is measured from bind about the hinge axis, so the animated pose counts
        // toward the target.
        float current = ExtractSignedTwistDeg(Quaternion.Inverse(bindRot) * bone.localRotation, curlAxisLocal);

        float delta;
        // Under-curled joints close the full gap; over-curled joints are pulled back only by
        // relaxStrength, so at 0.5 a joint at 60 with target 40 moves by -10 to 50, and at zero an
        // over-curl is left as animated.
        if (current < targetDeg)
            delta = targetDeg - current;
        else if (relaxStrength > 0.001f)
            delta = (targetDeg - current) * relaxStrength;
        else
            delta = 0f;

        // Changes of 0.15 degrees or less leave the bone untouched.
        if (Mathf.Abs(delta) > 0.15f)
            bone.localRotation = bone.localRotation * Quaternion.AngleAxis(delta, curlAxisLocal);
    }

    static void ApplyFingerChainPose(in FingerChain c, float d1, float d2, float d3, float spreadDeg, float pronateDeg, float relaxStrength, bool overrideFromBind)
    {
        // Spread fades as the base curl grows: full at d1 zero, half at 50, none from 100 up, with
        // negative curl counted as zero. The thumb's 24 degree sweep at t1 50 becomes 12.
        float strengthFactor = Mathf.Clamp01(1f - (Mathf.Max(0f, d1)) / 100f);
        float abduction = spreadDeg * strengthFactor;

        // Rebuilding from bind applies spread, then pronation, then curl, each post-multiplied, so
        // each later rotation turns about an axis already moved by the earlier ones; changing this
        // order changes the final pose.
        if (overrideFromBind)
        {
            if (c.b1 != null)
            {
                var rot = c.bind1;
                if (Mathf.Abs(abduction) > 0.1f) rot = rot * Quaternion.AngleAxis(abduction, c.spreadAxis1);
                if (Mathf.Abs(pronateDeg) > 0.1f && c.pronateAxis1.sqrMagnitude > 1e-6f) rot = rot * Quaternion.AngleAxis(pronateDeg, c.pronateAxis1);
                if (Mathf.Abs(d1) > 0.15f) rot = rot * Quaternion.AngleAxis(d1, c.curlAxis1);
                c.b1.localRotation = rot;
            }
            if (c.b2 != null) c.b2.localRotation = (Mathf.Abs(d2) > 0.15f) ? (c.bind2 * Quaternion.AngleAxis(d2, c.curlAxis2)) : c.bind2;
            if (c.b3 != null) c.b3.localRotation = (Mathf.Abs(d3) > 0.15f) ? (c.bind3 * Quaternion.AngleAxis(d3, c.curlAxis3)) : c.bind3;
            return;
        }

        // The additive path measures curl against bind through ApplyJointCurl and stacks spread
        // and pronation on the base joint's current rotation.
        ApplyJointCurl(c.b1, in c.bind1, in c.curlAxis1, d1, relaxStrength);
        if (c.b1 != null && Mathf.Abs(abduction) > 0.1f) c.b1.localRotation = c.b1.localRotation * Quaternion.AngleAxis(abduction, c.spreadAxis1);
        if (c.b1 != null && Mathf.Abs(pronateDeg) > 0.1f && c.pronateAxis1.sqrMagnitude > 1e-6f) c.b1.localRotation = c.b1.localRotation * Quaternion.AngleAxis(pronateDeg, c.pronateAxis1);
        ApplyJointCurl(c.b2, in c.bind2, in c.curlAxis2, d2, relaxStrength);
        ApplyJointCurl(c.b3, in c.bind3, in c.curlAxis3, d3, relaxStrength);
    }

    static void ApplyHandPose(in HandPoseRig rig, in HandPoseTargets t)
    {
        if (!rig.valid) return;

        // The side sign mirrors spread between hands. The index takes 0.7 of the spread, ring
        // -0.65, pinky -1.0, and the middle finger none; a right hand with 6 degrees gives index
        // -4.2, ring 3.9 and pinky 6.0 before the curl fade. The thumb gets its sweep and
        // pronation unscaled and half the relax strength.
        float side = rig.isLeft ? 1f : -1f;
        ApplyFingerChainPose(in rig.index, t.i1, t.i2, t.i3, t.spreadAdductDeg * 0.7f * side, 0f, t.relaxStrength, t.overrideFromBind);
        ApplyFingerChainPose(in rig.middle, t.m1, t.m2, t.m3, 0f, 0f, t.relaxStrength, t.overrideFromBind);
        ApplyFingerChainPose(in rig.ring, t.r1, t.r2, t.r3, -t.spreadAdductDeg * 0.65f * side, 0f, t.relaxStrength, t.overrideFromBind);
        ApplyFingerChainPose(in rig.pinky, t.p1, t.p2, t.p3, -t.spreadAdductDeg * 1.0f * side, 0f, t.relaxStrength, t.overrideFromBind);
        ApplyFingerChainPose(in rig.thumb, t.t1, t.t2, t.t3, t.tSweepDeg, t.tPronDeg, t.relaxStrength * 0.5f, t.overrideFromBind);
    }

    // ---- Public application ----

    public void Apply(float dt, CharacterMotionKind kind, string motionId, float breathPhase, float idleFlourishWeight, IdleFlourishKind activeFlourish, bool asymmetricPropGrips, bool workCradleAndClearance, bool contactAndSitJump)
    {
        // Twist redistribution runs before the Sit early exit, so forearm twist and its readouts
        // update even when no finger layer is applied.
        AppliedLeftForearmTwistDeg = DistributeForearmTwist(in leftHandPose, out float leftResidual);
        AppliedRightForearmTwistDeg = DistributeForearmTwist(in rightHandPose, out float rightResidual);
        ResidualLeftWristTwistDeg = leftResidual;
        ResidualRightWristTwistDeg = rightResidual;

        var pose = SelectHandPoseKind(kind, motionId);
        CurrentHandPose = pose;

        // breathPhase is taken in radians.
        float breath = Mathf.Sin(breathPhase);
        var leftT = GetHandPoseTargets(pose, isRight: false, breathPulse: breath);
        var rightT = GetHandPoseTargets(pose, isRight: true, breathPulse: breath);

        // Prop grips replace profiles only when enabled and a motion id is present. Planting gives
        // the left hand one of two support shapes and the right hand the trowel grasp; harvesting
        // changes only the left hand, so the right keeps FieldworkPinch.
        if (asymmetricPropGrips && !string.IsNullOrEmpty(motionId))
        {
            bool plantAction = string.Equals(motionId, "squat_plant", System.StringComparison.OrdinalIgnoreCase) || string.Equals(motionId, "plant_tree", System.StringComparison.OrdinalIgnoreCase);
            bool harvestAction = string.Equals(motionId, "harvest_pick", System.StringComparison.OrdinalIgnoreCase);
            
            if (plantAction)
            {
                leftT = (workCradleAndClearance || contactAndSitJump)
                    ? new HandPoseTargets { i1 = 35f, i2 = 42f, i3 = 21f, m1 = 37f, m2 = 45f, m3 = 23f, r1 = 39f, r2 = 47f, r3 = 24f, p1 = 41f, p2 = 49f, p3 = 25f, t1 = 34f, t2 = 24f, t3 = 16f, tSweepDeg = 16f, tPronDeg = 32f, spreadAdductDeg = -1.5f, relaxStrength = 0f, overrideFromBind = true }
                    : new HandPoseTargets { i1 = 34f, i2 = 38f, i3 = 19f, m1 = 36f, m2 = 42f, m3 = 21f, r1 = 38f, r2 = 46f, r3 = 23f, p1 = 42f, p2 = 50f, p3 = 25f, t1 = 30f, t2 = 20f, t3 = 13f, tSweepDeg = 14f, tPronDeg = 28f, spreadAdductDeg = -2f, relaxStrength = 0f, overrideFromBind = true };
                rightT = GetTrowelPowerGraspTargets();
            }
            else if (harvestAction)
            {
                leftT = contactAndSitJump
                    ? new HandPoseTargets { i1 = 48f, i2 = 84f, i3 = 56f, m1 = 52f, m2 = 86f, m3 = 57f, r1 = 54f, r2 = 84f, r3 = 56f, p1 = 54f, p2 = 82f, p3 = 55f, t1 = 40f, t2 = 26f, t3 = 17f, tSweepDeg = 16f, tPronDeg = 34f, spreadAdductDeg = 3f, relaxStrength = 0f, overrideFromBind = true }
                    : new HandPoseTargets { i1 = 58f, i2 = 76f, i3 = 51f, m1 = 62f, m2 = 80f, m3 = 53f, r1 = 64f, r2 = 82f, r3 = 55f, p1 = 66f, p2 = 84f, p3 = 56f, t1 = 38f, t2 = 24f, t3 = 16f, tSweepDeg = 16f, tPronDeg = 32f, spreadAdductDeg = 5f, relaxStrength = 0f, overrideFromBind = true };
            }
        }

        // The readout is the sum of the base and middle curls of the four fingers times 0.25, so
        // distal joints and the thumb are excluded; ToolPowerGrip sums to 746 and reads 186.5.
        CurrentLeftHandTargetCurlDeg  = (leftT.i1  + leftT.i2  + leftT.m1  + leftT.m2  + leftT.r1  + leftT.r2  + leftT.p1  + leftT.p2) * 0.25f;
        CurrentRightHandTargetCurlDeg = (rightT.i1 + rightT.i2 + rightT.m1 + rightT.m2 + rightT.r1 + rightT.r2 + rightT.p1 + rightT.p2) * 0.25f;

        // Sit: no finger layer; targets re-seed when another pose resumes.
        if (kind == CharacterMotionKind.Sit)
        {
            // The smoothed targets are kept but ignored, since a false flag makes the next pass
            // copy fresh targets.
            hasCurHandTargets = false;
            return;
        }

        // The flourish blend touches only the right hand, only for Wave or Salute, and only above
        // a weight of 0.05.
        if (idleFlourishWeight > 0.05f)
        {
            if (activeFlourish == IdleFlourishKind.Wave || activeFlourish == IdleFlourishKind.Salute)
            {
                var flourishT = new HandPoseTargets
                {
                    i1 = 5f, i2 = 6f, i3 = 4f, m1 = 6f, m2 = 8f, m3 = 5f,
                    r1 = 8f, r2 = 10f, r3 = 7f, p1 = 10f, p2 = 12f, p3 = 8f,
                    t1 = 10f, t2 = 6f, t3 = 4f, tSweepDeg = 6f, tPronDeg = 12f, spreadAdductDeg = 2f, relaxStrength = 0.85f, overrideFromBind = true
                };
                rightT = LerpHandTargets(in rightT, in flourishT, idleFlourishWeight);
            }
        }

        // With no previous targets, or a near-zero step, targets are copied so a paused or first
        // frame does not ease from stale values.
        if (!hasCurHandTargets || dt <= 1e-5f)
        {
            curLeftTargets = leftT;
            curRightTargets = rightT;
            hasCurHandTargets = true;
        }
        else
        {
            // Exponential easing at rate 10 is frame-rate independent: a 1/60 second step gives
            // alpha about 0.154, a 0.1 second step about 0.632.
            float alpha = 1f - Mathf.Exp(-dt * 10f);
            curLeftTargets = LerpHandTargets(in curLeftTargets, in leftT, alpha);
            curRightTargets = LerpHandTargets(in curRightTargets, in rightT, alpha);
        }

        // Invalid hands return inside ApplyHandPose, so this is harmless for an unbound side.
        ApplyHandPose(in leftHandPose, in curLeftTargets);
        ApplyHandPose(in rightHandPose, in curRightTargets);
    }

    /// <summary>
    /// Redistributes wrist axial twist into the forearm bones (twist conservation).
    /// Zero-alloc, LateUpdate only.
    /// </summary>
    public void RedistributeForearmTwistOnly()
    {
        // Apply and ApplyPlantingFingerLayer already run this step, so calling this as well in the
        // same frame moves another 62 percent of the remaining residual into the forearm.
        AppliedLeftForearmTwistDeg = DistributeForearmTwist(in leftHandPose, out float leftResidual);
        AppliedRightForearmTwistDeg = DistributeForearmTwist(in rightHandPose, out float rightResidual);
        ResidualLeftWristTwistDeg = leftResidual;
        ResidualRightWristTwistDeg = rightResidual;
    }

    /// <summary>
    /// Planting finger layer after twist redistribution: neutral grip ease, left open
    /// reach and pot grasp, right neutral or trowel power grasp. Zero allocations.
    /// </summary>
    public void ApplyPlantingFingerLayer(float dt, float leftPotGraspWeight, float leftOpenReachWeight, bool rightTrowelGrip)
    {
        // Runs the same twist step as Apply, so it replaces Apply for the frame rather than
        // following it.
        AppliedLeftForearmTwistDeg = DistributeForearmTwist(in leftHandPose, out float leftResidual);
        AppliedRightForearmTwistDeg = DistributeForearmTwist(in rightHandPose, out float rightResidual);
        ResidualLeftWristTwistDeg = leftResidual;
        ResidualRightWristTwistDeg = rightResidual;

        var neutral = new HandPoseTargets
        {
            i1 = 18f, i2 = 24f, i3 = 16f, m1 = 22f, m2 = 28f, m3 = 19f,
            r1 = 26f, r2 = 34f, r3 = 23f, p1 = 30f, p2 = 38f, p3 = 25f,
            t1 = 22f, t2 = 14f, t3 = 9f, tSweepDeg = 12f, tPronDeg = 24f, spreadAdductDeg = 1.5f,
            relaxStrength = 0f, overrideFromBind = true
        };
        var leftOpenReach = new HandPoseTargets
        {
            i1 = 14f, i2 = 16f, i3 = 11f, m1 = 16f, m2 = 18f, m3 = 12f,
            r1 = 18f, r2 = 20f, r3 = 13f, p1 = 20f, p2 = 22f, p3 = 15f,
            t1 = 18f, t2 = 10f, t3 = 7f, tSweepDeg = 10f, tPronDeg = 18f, spreadAdductDeg = -3f,
            relaxStrength = 0f, overrideFromBind = true
        };
        var leftPotGrasp = new HandPoseTargets
        {
            i1 = 26f, i2 = 34f, i3 = 17f, m1 = 28f, m2 = 36f, m3 = 18f,
            r1 = 30f, r2 = 38f, r3 = 19f, p1 = 34f, p2 = 42f, p3 = 21f,
            t1 = 44f, t2 = 26f, t3 = 17f, tSweepDeg = 18f, tPronDeg = 38f, spreadAdductDeg = -2.5f,
            relaxStrength = 0f, overrideFromBind = true
        };

        // Two stacked blends: neutral toward open reach by the reach weight, then that result
        // toward pot grasp by the grasp weight, so a grasp weight of 1 wins whatever the reach.
        // With reach 1 and grasp 0.5, i1 goes 18 to 14, then halfway to 26, giving 20.
        var leftT = LerpHandTargets(in neutral, in leftOpenReach, Mathf.Clamp01(leftOpenReachWeight));
        leftT = LerpHandTargets(in leftT, in leftPotGrasp, Mathf.Clamp01(leftPotGraspWeight));

        // The right hand switches between neutral and trowel at once here; the smoothing below
        // eases the visible change.
        var rightT = rightTrowelGrip ? GetTrowelPowerGraspTargets() : neutral;

        // Same readout as Apply: sum of the base and middle curls of the four fingers times 0.25,
        // so neutral reads 55 for the right hand.
        CurrentLeftHandTargetCurlDeg  = (leftT.i1  + leftT.i2  + leftT.m1  + leftT.m2  + leftT.r1  + leftT.r2  + leftT.p1  + leftT.p2) * 0.25f;
        CurrentRightHandTargetCurlDeg = (rightT.i1 + rightT.i2 + rightT.m1 + rightT.m2 + rightT.r1 + rightT.r2 + rightT.p1 + rightT.p2) * 0.25f;

        // Eases faster than Apply, at rate 14, so a 1/60 second step gives alpha about 0.208; a
        // near-zero step snaps with alpha 1. Sit and idle flourishes are not considered on this
        // path.
        float alpha = dt <= 1e-5f ? 1f : 1f - Mathf.Exp(-dt * 14f);
        if (!hasCurHandTargets)
        {
            curLeftTargets = leftT;
            curRightTargets = rightT;
            hasCurHandTargets = true;
        }
        else
        {
            curLeftTargets = LerpHandTargets(in curLeftTargets, in leftT, alpha);
            curRightTargets = LerpHandTargets(in curRightTargets, in rightT, alpha);
        }

        // Both hands are written every call, with invalid hands skipped inside ApplyHandPose.
        ApplyHandPose(in leftHandPose, in curLeftTargets);
        ApplyHandPose(in rightHandPose, in curRightTargets);
    }
}
}
