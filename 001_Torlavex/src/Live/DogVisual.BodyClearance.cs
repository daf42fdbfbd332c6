/*
 * Keeps a posed dog rig out of uneven ground each frame, turns its head toward a look direction,
 * and manages the fade-out materials. ClearWholeBodyFromGround runs a fixed sequence. It first
 * tips a lying body about its hind feet and lifts the root, then pulls the forepaws back down.
 * After that it raises each paw by IK, pitches the neck chain up, and ends with the tail. Every
 * ground test samples groundY at the world x and negated world z and adds a 1 mm margin. Materials
 * created here, or added to the shared materials list, are later retinted by SetCoverage and freed
 * by Destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Character;
using UnityEngine;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live;

public sealed partial class DogVisual
{
    /// <summary>
    /// The order of steps matters. Body sink is measured before any seat rotation, the forepaw
    /// pull-down reuses that sink and the seat's tip, and the paw and head passes each re-measure
    /// after the earlier moves.
    /// </summary>
    void ClearWholeBodyFromGround(DogState state, float posed, DogPose grounded)
    {
        if (grounded == DogPose.Lie || lieShaped > 0.01f)
        {
            if (Locomotion?.Legs is { } all)
                for (int index = 0; index < all.Count; index++)
                    if (all[index].fore) ClearForelegElbow(all[index], 1f);

            // When already lying, the spine lift fades out as poseWeight climbs from 0.90 to 0.98.
            // At 0.94 it gives (0.98 - 0.94) / 0.08 = 0.5, and at 0.98 or above it gives 0. Any
            // other current pose keeps the full lift.
            float lift = state.pose == DogPose.Lie ? Mathf.Clamp01((0.98f - state.poseWeight) / 0.08f) : 1f;
            if (lift > 0.001f) LiftLieFrontSpine(lift);
        }

        float worst = 0;
        for (int index = 0; index < bodyProbes.Length; index++)
        {
            Vector3 probe = ProbeWorld(bodyProbes[index]);
            float sink = groundY(probe.x, -probe.z) + 0.001f - probe.y;
            if (sink > worst)
            {
                worst = sink;
            }
        }

        bool seated = false;
        float tip = 0;
        // Seat tipping only happens when the grounded pose is Lie, weighted by lieShaped.
        float armWeight = grounded == DogPose.Lie ? Mathf.Clamp01(lieShaped) : 0;
        if (armWeight > 0.001f && Locomotion?.Legs is { } legs)
        {
            Vector3 footFocus = Vector3.zero;
            int hindCount = 0;
            foreach (var leg in legs)
                if (!leg.fore)
                {
                    // The hind feet average into the pivot for tipping, using the metapodial bone
                    // where one exists.
                    footFocus += (leg.metapodial ?? leg.foot).position;
                    hindCount++;
                }

            Vector3 seatForward = Vector3.ProjectOnPlane(model.forward, Vector3.up);
            if (hindCount > 0 && seatForward.sqrMagnitude > 1e-6f)
            {
                footFocus /= hindCount;
                seatForward.Normalize();
                float extent = 0;
                foreach (var probe in bodyProbes)
                {
                    Vector3 p = ProbeWorld(probe);
                    float drop = groundY(p.x, -p.z) + 0.001f - p.y;
                    float across = Vector3.Dot(p - footFocus, seatForward);
                    // Only probes that are below ground and more than 0.1·Size ahead of the pivot
                    // count. The smoothstep eases them in over the next 0.2·Size. Example with
                    // Size 1: across 0.2 gives joint 0.5, and a drop of 0.02 then needs
                    // atan2(0.01, 0.2) ≈ 2.9°.
                    if (drop <= 0 || across <= 0.1f * Size) continue;
                    float joint = Mathf.SmoothStep(0, 1, (across - 0.1f * Size) / (0.2f * Size));
                    extent = Mathf.Max(extent, Mathf.Atan2(drop * joint, across) * Mathf.Rad2Deg);
                }

                extent *= armWeight;
                Vector3 axis = Vector3.Cross(Vector3.up, seatForward).normalized;
                // Turning the model by −extent about a horizontal axis through the hind-foot
                // centre raises the front. Each hind root then gets +extent, which cancels the
                // turn on its world orientation so the hind paws stay put.
                model.SetPositionAndRotation(footFocus + Quaternion.AngleAxis(-extent, axis) * (model.position - footFocus), Quaternion.AngleAxis(-extent, axis) * model.rotation);
                foreach (var leg in legs)
                {
                    Transform root = leg.metapodial ?? leg.foot;
                    // For forelegs, tip estimates how far the tilt raised them, as sin(extent)
                    // times their distance ahead of the pivot.
                    if (!leg.fore) root.rotation = Quaternion.AngleAxis(extent, axis) * root.rotation;
                    else tip = Mathf.Max(tip, Mathf.Sin(extent * Mathf.Deg2Rad) * Vector3.Dot(root.position - footFocus, seatForward));
                }

                // Whatever is still sunk after the tilt is removed by a straight lift. Setting
                // seated stops the later lift by worst from raising the body a second time.
                float residual = 0;
                foreach (var probe in bodyProbes)
                {
                    Vector3 p = ProbeWorld(probe);
                    residual = Mathf.Max(residual, groundY(p.x, -p.z) + 0.001f - p.y);
                }

                if (residual > 5e-4f) model.position += Vector3.up * residual;
                seated = true;
            }
        }

        if (worst > 5e-4f)
        {
            if (!seated) model.position += Vector3.up * worst;
            // This is the Lie share of the blended pose. For example, a primary Lie at 0.6 with a
            // secondary Lie at 1 gives 0.6 + 1 × 0.4 = 1.
            float stance = (state.pose == DogPose.Lie ? state.poseWeight : 0) + (state.pose2 == DogPose.Lie ? state.pose2Weight * (1 - state.poseWeight) : 0);
            // Forepaw pull-down ramps in only when the lie blend is between 0.9 and 0.98 and the
            // body was sunk between 2 and 8 mm. Both ramps are smoothstepped and then multiplied.
            float carry = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.9f, 0.98f, stance)) * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(2e-3f, 8e-3f, worst));
            if (carry > 0.001f && Locomotion?.Legs is { } paws)
                foreach (var leg in paws)
                {
                    if (!leg.fore) continue;
                    Transform root = leg.metapodial ?? leg.foot;
                    if (root == null) continue;
                    float clearance = 0.001f * Size;
                    // The lift undoes the body raise plus 4 mm, but never sends the paw below
                    // clearance. Example: worst 0.01, tip 0 and a paw 0.019 above clearance give
                    // min(0.014, 0.019) = 0.014, scaled by carry.
                    float lift = carry * Mathf.Min(Mathf.Max(worst, tip) + 4e-3f, Mathf.Max(0, root.position.y - (groundY(root.position.x, -root.position.z) + clearance)));
                    if (lift <= 1e-3f) continue;
                    Quaternion held = root.rotation;
                    Quaternion heldPaw = leg.foot != null ? leg.foot.rotation : Quaternion.identity;
                    Vector3 shoulder = leg.upper.position;
                    // Shrinking the reach to 97% of the two bone lengths keeps the target inside
                    // the leg's range. The horizontal offset is then clamped to the circle the
                    // reach allows. With limb 0.3 and rise −0.18, flatLimit is 0.24.
                    float limb = (Vector3.Distance(shoulder, leg.lower.position) + Vector3.Distance(leg.lower.position, root.position)) * 0.97f;
                    Vector3 soles = root.position - Vector3.up * lift;
                    Vector3 flat = Vector3.ProjectOnPlane(soles - shoulder, Vector3.up);
                    float rise = soles.y - shoulder.y;
                    float flatLimit = limb > Mathf.Abs(rise) ? Mathf.Sqrt(limb * limb - rise * rise) : 0;
                    if (flat.magnitude > flatLimit && flat.sqrMagnitude > 1e-6f)
                        soles = new Vector3(shoulder.x, soles.y, shoulder.z) + flat.normalized * flatLimit;
                    Vector3 fromPlane = leg.lower.position - (shoulder + root.position) * 0.5f;
                    // The bend hint points backward and slightly down, plus the elbow's current
                    // sideways offset, so the elbow keeps its side.
                    Vector3 bend = (-model.forward - model.up * 0.15f) + Vector3.Project(fromPlane, model.right);
                    QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, root, soles, bend);
                    // The IK rotates the end bone, so the paw's previous world rotations are put
                    // back.
                    root.rotation = held;
                    if (leg.foot != null && root != leg.foot) leg.foot.rotation = heldPaw;
                    ClearForelegElbow(leg, carry);
                }
        }

        var pawLegs = Locomotion?.Legs;
        // While scratching with standing below 0.5, the fourth leg is left alone unless an
        // inertializer blend is active.
        bool strayBody = state.action == DogAction.Scratch && standing < 0.5f && Envelope(state.actionTime, state.actionLength, 0.45f, 0.45f) > 0.001f;
        for (int legIndex = 0; pawLegs != null && legIndex < Mathf.Min(4, pawLegs.Count); legIndex++)
        {
            if (strayBody && legIndex == 3 && inertializer is not { IsActive: true }) continue;
            var pawProbe = pawProbes[legIndex];
            if (pawProbe == null || pawProbe.Length == 0) continue;
            QuadrupedLocomotion.Leg leg = pawLegs[legIndex];
            Transform bone = leg.metapodial ?? leg.foot;
            if (bone == null) continue;
            // Each leg gets up to three passes. Each pass raises the paw by its deepest probe sink
            // through two-bone IK. If TwoBone's returned gap is over 4 mm and posed exceeds 0.01,
            // the remaining sink is removed by raising the whole model once, and that leg stops.
            for (int pass = 0; pass < 3; pass++)
            {
                float worstPaw = 0;
                for (int index = 0; index < pawProbe.Length; index++)
                {
                    Vector3 probe = pawProbe[index].bone.TransformPoint(pawProbe[index].local);
                    float sink = groundY(probe.x, -probe.z) + 0.001f - probe.y;
                    if (sink > worstPaw) worstPaw = sink;
                }

                if (worstPaw <= 5e-4f) break;
                Quaternion boneRotation = bone.rotation;
                Quaternion footRotation = leg.foot != null ? leg.foot.rotation : Quaternion.identity;
                Vector3 toward = leg.lower.position - (leg.upper.position + bone.position) * 0.5f;
                // If the elbow sits almost on the shoulder–paw line, the bend hint falls back to
                // backward for forelegs and forward for hind legs.
                if (toward.sqrMagnitude < 1e-5f) toward = leg.fore ? -model.forward : model.forward;
                float gap = QuadrupedLocomotion.TwoBone(leg.upper, leg.lower, bone, bone.position + Vector3.up * worstPaw, toward);
                bone.rotation = boneRotation;
                if (leg.foot != null && bone != leg.foot) leg.foot.rotation = footRotation;
                if (gap <= 4e-3f || posed <= 0.01f) continue;
                float todo = 0;
                foreach (var probe in pawProbe)
                {
                    Vector3 p = probe.bone.TransformPoint(probe.local);
                    float sink = groundY(p.x, -p.z) + 0.001f - p.y;
                    if (sink > todo) todo = sink;
                }

                if (todo <= 1e-3f) break;
                model.position += Vector3.up * todo;
                break;
            }
        }

        // Up to four steps are taken. Each step finds the deepest head or neck probe and pitches
        // the neck chain upward until no probe sinks more than 0.5 mm.
        for (int step = 0; step < 4; step++)
        {
            float worstHead = 0;
            Vector3 protruding = Vector3.zero;
            Transform mouth = null;
            for (int index = 0; index < headProbes.Length; index++)
            {
                Vector3 probe = headProbes[index].bone.TransformPoint(headProbes[index].local);
                float sink = groundY(probe.x, -probe.z) + 0.001f - probe.y;
                if (sink <= worstHead) continue;
                worstHead = sink;
                protruding = probe;
                mouth = headProbes[index].bone;
            }

            if (worstHead <= 5e-4f) break;
            Vector3 toward = protruding - neck1.position;
            Vector3 up = new Vector3(toward.x, 0, toward.z);
            // The lever arm is at least 0.06·Size. The pitch overshoots by 5% and is clamped to
            // 0.5–25°. Example: sink 0.01 over radius 0.1 gives atan ≈ 5.7°, then ≈ 6.0°.
            float radius = Mathf.Max(0.06f * Size, up.magnitude);
            Vector3 side = up.sqrMagnitude > 1e-5f ? Vector3.Cross(up, Vector3.up).normalized : -model.right;
            // A 1° test rotation flips the axis if needed, so a positive angle always raises the
            // probe direction.
            if ((Quaternion.AngleAxis(1, side) * toward).y < toward.y) side = -side;
            float pitch = Mathf.Clamp(Mathf.Atan2(worstHead, radius) * Mathf.Rad2Deg * 1.05f, 0.5f, 25);
            // The shares always add up to the full pitch. A neck1 probe gets all of it, a neck2
            // probe gets 0.7 + 0.3, and a head probe gets 0.55 + 0.3 + 0.15.
            if (mouth == neck1)
                neck1.rotation = Quaternion.AngleAxis(pitch, side) * neck1.rotation;
            else
            {
                bool head = mouth != neck2;
                neck1.rotation = Quaternion.AngleAxis(pitch * (head ? 0.55f : 0.7f), side) * neck1.rotation;
                neck2.rotation = Quaternion.AngleAxis(pitch * 0.3f, side) * neck2.rotation;
                if (head)
                    this.head.rotation = Quaternion.AngleAxis(pitch * 0.15f, side) * this.head.rotation;
            }
        }

        ClearTailFromGround();
    }

    /// <summary>
    /// An amount below 1 blends from the head's current facing. Yaw is clamped to ±80° and upward
    /// pitch to 40°. The downward limit falls from 55° toward SitGlanceDown and LieGlanceDown by
    /// sitShaped and lieShaped times cameraLook. A full sit under full cameraLook with no lie
    /// allows only 10° down at defaults.
    /// </summary>
    void Look(Vector3 direction, float amount = 1)
    {
        if (amount < 1) direction = Vector3.Slerp(head.TransformDirection(headForwardLocal), direction, Mathf.Clamp01(amount));

        Vector3 local = model.InverseTransformDirection(direction);
        float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -80, 80);
        float ceiling = Mathf.Lerp(55, SitGlanceDown, sitShaped * cameraLook);
        ceiling = Mathf.Lerp(ceiling, LieGlanceDown, lieShaped * cameraLook);
        float pitch = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -ceiling, 40);
        Vector3 target = model.TransformDirection(Quaternion.Euler(-pitch, yaw, 0) * Vector3.forward);

        // The remaining error is recomputed from the head's forward after each parent moves. So
        // neck1 takes 30%, neck2 takes 35% of what is left, and the head, at weight 1, lands
        // exactly on target.
        foreach (var part in new[] { (neck1, 0.30f), (neck2, 0.35f), (head, 1f) })
        {
            Quaternion current = Quaternion.FromToRotation(head.TransformDirection(headForwardLocal), target);
            part.Item1.rotation = Quaternion.Slerp(Quaternion.identity, current, part.Item2) * part.Item1.rotation;
        }

        // The head is then rolled so its up leans 70% toward world up, measured perpendicular to
        // its forward. This is skipped when the head faces nearly straight up or down.
        Vector3 forward = head.TransformDirection(headForwardLocal);
        Vector3 up = head.TransformDirection(headUpLocal);
        Vector3 flat = Vector3.ProjectOnPlane(Vector3.up, forward);
        if (flat.sqrMagnitude > 0.0001f)
            head.rotation = Quaternion.FromToRotation(up, Vector3.Slerp(up, flat.normalized, 0.7f)) * head.rotation;
    }

    /// <summary>
    /// This reaches every tracked material, including the fade copies FadeOut adds.
    /// </summary>
    public void SetCoverage(float coverage)
    {
        foreach (var material in materials) material.SetFloat("_Coverage", coverage);
    }

    /// <summary>
    /// The fading flag makes this run once. Shadows are turned off on every renderer, inactive ones
    /// included. When lit and a fur template exist, each lit renderer's slots are replaced with
    /// fresh template copies, with at least one slot even if it had none.
    /// </summary>
    public void FadeOut()
    {
        if (Root == null || fading) return;
        fading = true;
        foreach (var sorted in Root.GetComponentsInChildren<Renderer>(true)) sorted.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (!lit || furTemplate == null) return;
        foreach (var renderer in litRenderers)
        {
            if (renderer == null) continue;
            var mats = renderer.sharedMaterials;
            var slots = new Material[Mathf.Max(1, mats != null ? mats.Length : 0)];
            for (int slot = 0; slot < slots.Length; slot++)
            {
                Material source = mats != null && slot < mats.Length ? mats[slot] : null;
                var rag = new Material(furTemplate) { name = $"Fade {renderer.name}[{slot}]" };
                // The face texture is looked up in this order: baseColorTexture, then _FaceMap,
                // then the main texture.
                Texture face = source != null && source.HasProperty("baseColorTexture") ? source.GetTexture("baseColorTexture") : source != null && source.HasProperty("_FaceMap") ? source.GetTexture("_FaceMap") : source != null ? source.mainTexture : null;
                if (face != null) rag.SetTexture("_FaceMap", face);
                rag.SetFloat("_Textured", 2);
                rag.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
                rag.SetFloat("_Coverage", 1);
                // Tracking the copy lets SetCoverage drive the fade and Destroy free it.
                materials.Add(rag);
                slots[slot] = rag;
            }

            renderer.sharedMaterials = slots;
        }
    }

    /// <summary>
    /// In play mode, Object.Destroy defers removal to the end of the frame. Outside play mode only
    /// DestroyImmediate works, so the branch picks by Application.isPlaying.
    /// </summary>
    public void Destroy()
    {
        if (Application.isPlaying)
        {
            foreach (var material in materials) UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(Root);
        }
        else
        {
            foreach (var material in materials) UnityEngine.Object.DestroyImmediate(material);
            UnityEngine.Object.DestroyImmediate(Root);
        }

        lieBelly?.Destroy();
        // Clearing the list keeps a second call from destroying the same materials again.
        materials.Clear();
    }

    // === Body carriage (Tune) ===

    [Tune] public static float TrotNeckCarry = 40;
    [Tune] public static float TrotHeadTilt = 15;
    [Tune] public static float TrotNeckBase = 0.7f;
    [Tune] public static float TrotCarryEase = 0.3f;

    // === Coat look ===

    [Tune] public static float CoatRoan = 1f;

    [Tune] public static float CoatLength = 0.52f;
    [Tune] public static float CoatGuardHairs = 0.10f;
    [Tune] public static float CoatShellFar = 5f;

    [Tune] public static float CoatRoanDarkLevel = 0.012f;
    [Tune] public static float CoatRoanLightLevel = 0.635f;

    [Tune] public static float CoatRoanPatches = 0.06f;

    /// <summary>
    /// Color32 values are converted to a linear-range Color on assignment, so each channel is the
    /// byte divided by 255.
    /// </summary>
    [Tune]
    public static Color CoatDarkHair = new Color32(26, 25, 24, 255);
    [Tune]
    public static Color CoatLightHair = new Color32(184, 179, 170, 255);

    // === Head sway and the tail ===

    [Tune] public static float CalmSwayHz = 0.7f;
    [Tune] public static float CalmSwayDegrees = 10;
    [Tune] public static float TuckRootDegrees = 28;
    [Tune] public static float TuckCurlDegrees = 15;
    [Tune] public static float GreetWagDegrees = 45;
    [Tune] public static float WagLiftDegrees = 12;
    [Tune] public static float WagRootDegrees = 7;
    [Tune] public static float TailMassShare = 0.015f;
    [Tune] public static float ThumpSideDegrees = 35;
    [Tune] public static float ThumpBoutSeconds = 5;
    [Tune] public static float WalkCarryDegrees = 15;
    [Tune] public static float SitTailDegrees = 45;

    // === Sitting ===

    public static readonly IReadOnlyDictionary<string, string> ClipRoles = new Dictionary<string, string>
    {
        ["bark"] = "BridgeBark",
        ["sniff"] = "BridgeSniff",
        ["sitLoop"] = "BridgeSitLoop",
        ["lieLoop"] = "BridgeLieLoop",
        ["lieRest"] = "BridgeLieRest",
        ["sitDown"] = "BridgeSitDown"
    };

    /// <summary>
    /// A missing bone throws with the bone's name instead of returning null, so a rig mismatch
    /// fails at setup.
    /// </summary>
    Transform Bone(string name) => Find(Root.transform, name) ?? throw new System.InvalidOperationException($"Bridge's skeleton has no bone '{name}'. Re-export bridge-dog.glb.");
    [Tune] public static float SitTrunkDegrees = 42;
    [Tune] public static float SitHipHeight = 0.17f;
    [Tune] public static float SitNeckLift = 26;
    /// <summary>
    /// Look uses this and LieGlanceDown as the downward pitch limit, in degrees, at a full sit or
    /// lie.
    /// </summary>
    [Tune] public static float SitGlanceDown = 10;
    [Tune] public static float SitLookUp = 0.12f;
    [Tune] public static float SitMuzzleDegrees = 4;
    [Tune] public static float SitPelvisTilt = 24;
    [Tune] public static float SitTailClearance = 0.012f;
    [Tune] public static float SitTailTipClearance = 0.002f;

    // === Lying ===

    [Tune] public static float LieTailDrop = 0.8f;
    [Tune] public static float LieTailCurl = 70;
    [Tune] public static float LieBellyClearance = 0.011f;
    [Tune] public static float LieNeckLift = 12;
    [Tune] public static float LieMuzzleDegrees = 2;
    [Tune] public static float LieLookUp = 0.04f;
    [Tune] public static float LieGlanceDown = 14;
    [Tune] public static float SitForepawAhead = 0.05f;

    /// <summary>
    /// A point fixed in a bone's local space. Callers turn it to world space with TransformPoint at
    /// each test, so it follows the current pose.
    /// </summary>
    struct BoneProbe
    {
        public Transform bone;
        public Vector3 local;
    }

    struct Contact
    {
        public Transform bone;
        public Vector3 local;
        public float height;
    }

    struct Lid
    {
        public Transform bone;
        public Vector3 axis;
        public float closeDegrees;
        public bool upper;
    }
}
