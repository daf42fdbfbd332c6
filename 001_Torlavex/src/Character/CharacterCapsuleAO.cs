/*
 * Collects rigged characters into a static registry and, just before each eligible camera renders,
 * packs up to 16 of them into shared static arrays that are pushed to shader globals. Each packed
 * slot holds three body anchors, joint and limb flex weights derived from how far bones have
 * rotated away from the pose captured at binding, and eight limb capsules taken from bone
 * positions. Bind builds an instance from a bone array, and Register adds it to the set uploaded
 * on every camera pass. The static arrays are also read back by ResolveSlotForOrigin and the two
 * Evaluate methods, so CPU-side queries see whatever the most recent upload wrote. Removing the
 * last actor unhooks the camera callback and zeroes the globals.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Character
{
    /// <summary>
    /// Reusable capsule occluder set sampled by character vertex shaders: each character contributes
    /// upper-arm, forearm→palm, thigh and shin capsules (8 per actor, 128 total) plus joint-flex values.
    ///
    /// Binding: finds the rig's Mixamo bones (`mixamorig:` bone names). Capsules follow bone segments in
    /// world space so they track the pose every frame.
    ///
    /// Global arrays use a fixed slot count (16). Register spawned actors with
    /// <see cref="Register"/>; <see cref="UploadActiveGlobals"/> samples positions before each camera
    /// renders, filtered by the camera's culling mask and distance.
    /// </summary>
    public sealed class CharacterCapsuleAO
    {
        /// <summary>
        /// Sets the length of every per-slot array; in a single upload, actors beyond the sixteenth
        /// get no slot.
        /// </summary>
        public const int MaxCharacters = 16;
        /// <summary>Per actor: upper arms ×2, forearm→palm bridges ×2, thighs ×2, shins ×2.</summary>
        public const int CapsulesPerCharacter = 8;
        /// <summary>
        /// Capsule rows are laid out as slot * 8 + k, so slot 3's rows are 24 to 31 of the 128.
        /// </summary>
        public const int TotalCapsules = MaxCharacters * CapsulesPerCharacter;

        /// <summary>Squared distance within which a world position matches a slot's anchor.</summary>
        public const float AnchorMatchRadiusSq = 0.04f;

        /// <summary>
        /// Property IDs are resolved once; the strings must match the global names the character
        /// shaders declare.
        /// </summary>
        private static readonly int PropCount = Shader.PropertyToID("_CharAOCount");
        private static readonly int PropAnchor0 = Shader.PropertyToID("_CharAOAnchor0");
        private static readonly int PropAnchor1 = Shader.PropertyToID("_CharAOAnchor1");
        /// <summary>Head anchors: `xyz` world positions, `w` = 1 valid.</summary>
        private static readonly int PropAnchor2 = Shader.PropertyToID("_CharAOAnchor2");
        private static readonly int PropJointFlex = Shader.PropertyToID("_CharJointFlex");
        /// <summary>Per actor: `x`/`y` = forearm L/R, `z`/`w` = leg L/R (localized AO weight).</summary>
        private static readonly int PropLimbFlex = Shader.PropertyToID("_CharLimbFlex");
        private static readonly int PropCapA = Shader.PropertyToID("_CharAOCapA");
        private static readonly int PropCapB = Shader.PropertyToID("_CharAOCapB");

        /// <summary>
        /// Staging buffers shared by every instance; each upload overwrites them in place and they
        /// are always sent at their full fixed length.
        /// </summary>
        private static readonly Vector4[] Anchor0Buf = new Vector4[MaxCharacters];
        private static readonly Vector4[] Anchor1Buf = new Vector4[MaxCharacters];
        private static readonly Vector4[] Anchor2Buf = new Vector4[MaxCharacters];
        private static readonly Vector4[] JointFlexBuf = new Vector4[MaxCharacters];
        private static readonly Vector4[] LimbFlexBuf = new Vector4[MaxCharacters];
        private static readonly Vector4[] CapABuf = new Vector4[TotalCapsules];
        private static readonly Vector4[] CapBBuf = new Vector4[TotalCapsules];

        /// <summary>
        /// Holds every registered actor; entries whose root has been destroyed are pruned lazily
        /// during uploads rather than on destruction.
        /// </summary>
        private static readonly List<CharacterCapsuleAO> ActiveRegistry =
            new List<CharacterCapsuleAO>(MaxCharacters);
        /// <summary>Slots written by the last upload (zero-fill on empty).</summary>
        private static int activeUploadedCount;
        /// <summary>
        /// Guards against subscribing the camera callback twice or unsubscribing when not
        /// subscribed.
        /// </summary>
        private static bool pipelineHooked;

        /// <summary>
        /// Both upload paths skip a disabled actor entirely, so it neither takes a slot nor writes
        /// any rows.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>When false, the actor's capsule rows stay empty.</summary>
        public bool CapsulesEnabled { get; set; } = true;
        /// <summary>When false, arm/leg/torso flex globals stay zero (e.g. LOD far).</summary>
        public bool JointFlexEnabled { get; set; } = true;
        /// <summary>x=arm, y=leg, z=spine, w=1 (current frame).</summary>
        public Vector4 LastJointFlex { get; private set; }
        /// <summary>x=forearm L, y=forearm R, z=leg L, w=leg R (current frame).</summary>
        public Vector4 LastLimbFlex { get; private set; }

        private readonly Transform root;
        private readonly Transform hips;
        private readonly Transform spine;
        private readonly Transform spine2;
        private readonly Transform head;
        private readonly Transform lArm;
        private readonly Transform lForeArm;
        private readonly Transform lHand;
        private readonly Transform rArm;
        private readonly Transform rForeArm;
        private readonly Transform rHand;
        private readonly Transform lUpLeg;
        private readonly Transform lLeg;
        private readonly Transform lFoot;
        private readonly Transform rUpLeg;
        private readonly Transform rLeg;
        private readonly Transform rFoot;
        /// <summary>
        /// Body-size factor applied to capsule radii, palm extension and fallback anchor offsets.
        /// </summary>
        private readonly float scale;

        /// <summary>
        /// Local rotations captured at construction; whatever pose the rig holds at Bind time
        /// becomes the zero-flex reference.
        /// </summary>
        private readonly Quaternion restLArm, restLFore, restRArm, restRFore;
        private readonly Quaternion restLUpLeg, restLLeg, restRUpLeg, restRLeg;
        private readonly Quaternion restSpine, restSpine2;

        private CharacterCapsuleAO(
            Transform root,
            Transform hips,
            Transform spine,
            Transform spine2,
            Transform head,
            Transform lArm,
            Transform lForeArm,
            Transform lHand,
            Transform rArm,
            Transform rForeArm,
            Transform rHand,
            Transform lUpLeg,
            Transform lLeg,
            Transform lFoot,
            Transform rUpLeg,
            Transform rLeg,
            Transform rFoot,
            float heightMeters)
        {
            this.root = root;
            this.hips = hips;
            this.spine = spine;
            this.spine2 = spine2;
            this.head = head;
            this.lArm = lArm;
            this.lForeArm = lForeArm;
            this.lHand = lHand;
            this.rArm = rArm;
            this.rForeArm = rForeArm;
            this.rHand = rHand;
            this.lUpLeg = lUpLeg;
            this.lLeg = lLeg;
            this.lFoot = lFoot;
            this.rUpLeg = rUpLeg;
            this.rLeg = rLeg;
            this.rFoot = rFoot;
            // Heights at or below 0.5 m count as unknown and give 1; otherwise 1.80 m gives about
            // 1.047, while 2.2 m is clamped to 1.15.
            scale = heightMeters > 0.5f ? Mathf.Clamp(heightMeters / 1.72f, 0.85f, 1.15f) : 1f;

            // Missing bones store identity, which is harmless because RotDeltaDeg returns 0 for a
            // null bone before reading its rest value.
            restLArm = SafeLocalRot(lArm);
            restLFore = SafeLocalRot(lForeArm);
            restRArm = SafeLocalRot(rArm);
            restRFore = SafeLocalRot(rForeArm);
            restLUpLeg = SafeLocalRot(lUpLeg);
            restLLeg = SafeLocalRot(lLeg);
            restRUpLeg = SafeLocalRot(rUpLeg);
            restRLeg = SafeLocalRot(rLeg);
            restSpine = SafeLocalRot(spine);
            restSpine2 = SafeLocalRot(spine2);
        }

        private static Quaternion SafeLocalRot(Transform t)
        {
            if (t == null) return Quaternion.identity;
            return t.localRotation;
        }

        /// <summary>
        /// Returns null when there is no root, no bones, or neither hips nor head is found; any
        /// other bone may be null, and every later use checks for that.
        /// </summary>
        public static CharacterCapsuleAO Bind(Transform root, Transform[] bones, float heightMeters)
        {
            // Linear ordinal scan for the exact prefixed name; the first match wins, and null
            // array entries are skipped.
            Transform Find(string shortName)
            {
                string mixamo = "mixamorig:" + shortName;
                for (int i = 0; i < bones.Length; i++)
                {
                    Transform t = bones[i];
                    if (t != null && string.Equals(t.name, mixamo, StringComparison.Ordinal))
                        return t;
                }
                return null;
            }

            if (root == null || bones == null || bones.Length == 0) return null;
            Transform hips = Find("Hips");
            Transform head = Find("Head");
            // Without hips or head there is nothing to anchor the slot to, but WriteSlot can still
            // synthesize either one from the other.
            if (hips == null && head == null) return null;

            return new CharacterCapsuleAO(
                root,
                hips,
                Find("Spine"),
                Find("Spine2"),
                head,
                Find("LeftArm"),
                Find("LeftForeArm"),
                Find("LeftHand"),
                Find("RightArm"),
                Find("RightForeArm"),
                Find("RightHand"),
                Find("LeftUpLeg"),
                Find("LeftLeg"),
                Find("LeftFoot"),
                Find("RightUpLeg"),
                Find("RightLeg"),
                Find("RightFoot"),
                heightMeters);
        }

        public static int RegisteredCount => ActiveRegistry.Count;

        public static int ActiveUploadedCount => activeUploadedCount;

        public void Register()
        {
            // The Contains check keeps an actor from occupying two slots when Register is called
            // repeatedly.
            if (!ActiveRegistry.Contains(this))
                ActiveRegistry.Add(this);
            // Registering re-arms the camera hook, which an upload may have removed when the
            // registry emptied.
            EnsurePipelineHook();
        }

        public void Unregister()
        {
            // Removing an actor that was never registered is a no-op, but the empty-registry
            // cleanup below still runs.
            ActiveRegistry.Remove(this);
            if (ActiveRegistry.Count == 0)
            {
                RemovePipelineHook();
                // Only zeroes when something was uploaded, so shaders stop seeing the last actor's
                // capsules after it leaves.
                if (activeUploadedCount > 0)
                    ClearAllGlobals();
            }
        }

        private static void EnsurePipelineHook()
        {
            if (pipelineHooked) return;
            // Fires once per camera per frame, so the globals are rebuilt for each camera's
            // position and culling mask.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            pipelineHooked = true;
        }

        private static void RemovePipelineHook()
        {
            if (!pipelineHooked) return;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            pipelineHooked = false;
        }

        /// <summary>Upload capsule globals for registered actors before each camera renders.</summary>
        private static void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (camera == null) return;
            CameraType ct = camera.cameraType;
            // Reflection and preview cameras keep whatever the previous camera uploaded.
            if (ct == CameraType.Reflection || ct == CameraType.Preview) return;
            // A camera with exactly this name is skipped as well and reuses the previous camera's
            // globals.
            if (string.Equals(camera.name, "Character key shadow", StringComparison.Ordinal)) return;

            // Only actors within 15 m of this camera whose layer the camera renders are packed.
            UploadActiveGlobals(
                camera.transform.position,
                15f,
                camera.cullingMask);
        }

        /// <summary>Zero-fill globals.</summary>
        public static void ClearAllGlobals()
        {
            // Zeroing the count also makes ResolveSlotForOrigin and the Evaluate methods report no
            // slots.
            activeUploadedCount = 0;
            Array.Clear(Anchor0Buf, 0, Anchor0Buf.Length);
            Array.Clear(Anchor1Buf, 0, Anchor1Buf.Length);
            Array.Clear(Anchor2Buf, 0, Anchor2Buf.Length);
            Array.Clear(JointFlexBuf, 0, JointFlexBuf.Length);
            Array.Clear(LimbFlexBuf, 0, LimbFlexBuf.Length);
            Array.Clear(CapABuf, 0, CapABuf.Length);
            Array.Clear(CapBBuf, 0, CapBBuf.Length);
            Shader.SetGlobalFloat(PropCount, 0f);
            Shader.SetGlobalVectorArray(PropAnchor0, Anchor0Buf);
            Shader.SetGlobalVectorArray(PropAnchor1, Anchor1Buf);
            Shader.SetGlobalVectorArray(PropAnchor2, Anchor2Buf);
            Shader.SetGlobalVectorArray(PropJointFlex, JointFlexBuf);
            Shader.SetGlobalVectorArray(PropLimbFlex, LimbFlexBuf);
            Shader.SetGlobalVectorArray(PropCapA, CapABuf);
            Shader.SetGlobalVectorArray(PropCapB, CapBBuf);
        }

        /// <summary>
        /// Push capsule + anchor globals for registered actors visible from <paramref name="viewerWorldPos"/>.
        /// </summary>
        public static int UploadActiveGlobals(
            Vector3 viewerWorldPos,
            float maxDistance = 15f,
            int cullingMask = ~0)
        {
            // Comparing squared distances avoids a square root per actor; 15 m becomes 225.
            float maxDistSq = maxDistance * maxDistance;
            int count = 0;
            // Walks backwards so RemoveAt does not shift unvisited entries; as a result, the most
            // recently registered actors fill the lowest slots.
            for (int i = ActiveRegistry.Count - 1; i >= 0; i--)
            {
                var rig = ActiveRegistry[i];
                if (rig == null || rig.root == null)
                {
                    ActiveRegistry.RemoveAt(i);
                    continue;
                }
                if (!rig.Enabled || !rig.root.gameObject.activeInHierarchy) continue;
                // Layer test: an actor on layer 8 passes only when bit 1 << 8 is set in the
                // camera's mask.
                if ((cullingMask & (1 << rig.root.gameObject.layer)) == 0) continue;
                if ((rig.root.position - viewerWorldPos).sqrMagnitude > maxDistSq) continue;
                // Once 16 slots are filled the loop stops, so earlier-registered actors further
                // down the list get nothing this pass and are not pruned.
                if (count >= MaxCharacters) break;
                rig.WriteSlot(count);
                count++;
            }

            // If nothing is visible now and nothing was uploaded before, the globals are already
            // zero, so the upload is skipped.
            if (count == 0 && activeUploadedCount == 0)
            {
                if (ActiveRegistry.Count == 0)
                    RemovePipelineHook();
                return 0; // nothing visible, nothing to clear
            }

            // Slots from count to 15 may still hold data from a previous camera or frame, so they
            // are zeroed before the arrays are sent.
            for (int i = count; i < MaxCharacters; i++)
            {
                Anchor0Buf[i] = Vector4.zero;
                Anchor1Buf[i] = Vector4.zero;
                Anchor2Buf[i] = Vector4.zero;
                JointFlexBuf[i] = Vector4.zero;
                LimbFlexBuf[i] = Vector4.zero;
                int capBase = i * CapsulesPerCharacter;
                for (int k = 0; k < CapsulesPerCharacter; k++)
                {
                    CapABuf[capBase + k] = Vector4.zero;
                    CapBBuf[capBase + k] = Vector4.zero;
                }
            }

            // Later reads treat only slots below this count as valid.
            activeUploadedCount = count;
            Shader.SetGlobalFloat(PropCount, count);
            Shader.SetGlobalVectorArray(PropAnchor0, Anchor0Buf);
            Shader.SetGlobalVectorArray(PropAnchor1, Anchor1Buf);
            Shader.SetGlobalVectorArray(PropAnchor2, Anchor2Buf);
            Shader.SetGlobalVectorArray(PropJointFlex, JointFlexBuf);
            Shader.SetGlobalVectorArray(PropLimbFlex, LimbFlexBuf);
            Shader.SetGlobalVectorArray(PropCapA, CapABuf);
            Shader.SetGlobalVectorArray(PropCapB, CapBBuf);

            // Pruning may have emptied the registry, and in that case the hook detaches itself.
            if (ActiveRegistry.Count == 0)
                RemovePipelineHook();
            return count;
        }

        /// <summary>
        /// Manual upload for callers that hold their own rig list.
        /// Does not touch the per-frame camera hook — caller owns cadence.
        /// </summary>
        public static int UploadExplicit(IReadOnlyList<CharacterCapsuleAO> rigs)
        {
            // Unlike the camera path, this ignores active state, layer and distance, and it always
            // uploads, even when the count is zero.
            int count = 0;
            if (rigs != null)
            {
                for (int i = 0; i < rigs.Count && count < MaxCharacters; i++)
                {
                    var rig = rigs[i];
                    if (rig == null || !rig.Enabled || rig.root == null) continue;
                    rig.WriteSlot(count);
                    count++;
                }
            }

            // Same tail zeroing as the camera path, so slots left from a larger earlier upload do
            // not linger.
            for (int i = count; i < MaxCharacters; i++)
            {
                Anchor0Buf[i] = Vector4.zero;
                Anchor1Buf[i] = Vector4.zero;
                Anchor2Buf[i] = Vector4.zero;
                JointFlexBuf[i] = Vector4.zero;
                LimbFlexBuf[i] = Vector4.zero;
                int capBase = i * CapsulesPerCharacter;
                for (int k = 0; k < CapsulesPerCharacter; k++)
                {
                    CapABuf[capBase + k] = Vector4.zero;
                    CapBBuf[capBase + k] = Vector4.zero;
                }
            }

            // Overwrites the shared count, so the next camera-driven upload replaces this data if
            // the hook is still attached.
            activeUploadedCount = count;
            Shader.SetGlobalFloat(PropCount, count);
            Shader.SetGlobalVectorArray(PropAnchor0, Anchor0Buf);
            Shader.SetGlobalVectorArray(PropAnchor1, Anchor1Buf);
            Shader.SetGlobalVectorArray(PropAnchor2, Anchor2Buf);
            Shader.SetGlobalVectorArray(PropJointFlex, JointFlexBuf);
            Shader.SetGlobalVectorArray(PropLimbFlex, LimbFlexBuf);
            Shader.SetGlobalVectorArray(PropCapA, CapABuf);
            Shader.SetGlobalVectorArray(PropCapB, CapBBuf);
            return count;
        }

        private void WriteSlot(int slot)
        {
            // When bones are missing, hips is placed 0.95 * scale above the root and head 0.60 *
            // scale above hips; at scale 1 the head lands 1.55 m above the root.
            Vector3 rootPos = root.position;
            Vector3 hipsPos = hips != null
                ? hips.position
                : rootPos + Vector3.up * (0.95f * scale);
            Vector3 headPos = head != null
                ? head.position
                : hipsPos + Vector3.up * (0.60f * scale);

            // A w of 1 marks a written slot; zeroed slots have w 0, which ResolveSlotForOrigin
            // uses to skip them.
            Anchor0Buf[slot] = new Vector4(rootPos.x, rootPos.y, rootPos.z, 1f);
            Anchor1Buf[slot] = new Vector4(hipsPos.x, hipsPos.y, hipsPos.z, 1f);
            Anchor2Buf[slot] = new Vector4(headPos.x, headPos.y, headPos.z, 1f);

            // Each limb's bend is the larger of its upper and lower bone's angle from rest, and
            // the arm and leg values then take the worse side.
            float lArmDelta = Mathf.Max(RotDeltaDeg(lArm, restLArm), RotDeltaDeg(lForeArm, restLFore));
            float rArmDelta = Mathf.Max(RotDeltaDeg(rArm, restRArm), RotDeltaDeg(rForeArm, restRFore));
            float lLegDelta = Mathf.Max(RotDeltaDeg(lUpLeg, restLUpLeg), RotDeltaDeg(lLeg, restLLeg));
            float rLegDelta = Mathf.Max(RotDeltaDeg(rUpLeg, restRUpLeg), RotDeltaDeg(rLeg, restRLeg));
            float armDelta = Mathf.Max(lArmDelta, rArmDelta);
            float legDelta = Mathf.Max(lLegDelta, rLegDelta);
            // Spine bend sums both spine bones instead of taking the larger, so two moderate bends
            // add up.
            float spineDelta = RotDeltaDeg(spine, restSpine) + RotDeltaDeg(spine2, restSpine2);

            const float armDeltaMax = 87f;
            const float legDeltaMax = 92f;
            const float spineDeltaMax = 53f;
            // Angles are remapped from a dead zone to a ceiling; an arm delta of 50° gives (50 -
            // 12) / 75 ≈ 0.51, and a spine sum of 30° gives 22 / 45 ≈ 0.49.
            var jointFlex = new Vector4(
                Mathf.Clamp01((armDelta - 12f) / (armDeltaMax - 12f)),
                Mathf.Clamp01((legDelta - 12f) / (legDeltaMax - 12f)),
                Mathf.Clamp01((spineDelta - 8f) / (spineDeltaMax - 8f)),
                1f);
            // Stored even when JointFlexEnabled is false, so CPU readers see the real pose while
            // the shader receives zeros.
            LastJointFlex = jointFlex;
            JointFlexBuf[slot] = JointFlexEnabled ? jointFlex : Vector4.zero;

            // Forearm weights use only the lower bone: 54° maps to (54 - 24) / 60 = 0.5. Leg
            // weights reuse the per-side maxima from above, on a 16° to 90° range.
            float lForeDelta = RotDeltaDeg(lForeArm, restLFore);
            float rForeDelta = RotDeltaDeg(rForeArm, restRFore);
            var limbFlex = new Vector4(
                Mathf.Clamp01((lForeDelta - 24f) / (84f - 24f)),
                Mathf.Clamp01((rForeDelta - 24f) / (84f - 24f)),
                Mathf.Clamp01((lLegDelta - 16f) / (90f - 16f)),
                Mathf.Clamp01((rLegDelta - 16f) / (90f - 16f)));
            LastLimbFlex = limbFlex;
            LimbFlexBuf[slot] = JointFlexEnabled ? limbFlex : Vector4.zero;

            // Flex and anchors are always written, so with capsules off the slot still exists but
            // its eight rows read as empty.
            int capBase = slot * CapsulesPerCharacter;
            if (!CapsulesEnabled)
            {
                for (int k = 0; k < CapsulesPerCharacter; k++)
                {
                    CapABuf[capBase + k] = Vector4.zero;
                    CapBBuf[capBase + k] = Vector4.zero;
                }
                return;
            }

            // Rows 0–1 are upper arms (shoulder to elbow), 2–3 forearm-to-palm bridges, 4–5 thighs
            // and 6–7 shins; A.w holds the radius and B.w the strength.
            SetBoneCap(capBase, lArm, lForeArm, 0.056f * scale, 0.40f);
            SetBoneCap(capBase + 1, rArm, rForeArm, 0.056f * scale, 0.40f);
            // Forearm→palm bridges extend a little past the hand bone to cover the palm.
            SetForearmPalmCap(capBase + 2, lForeArm, lHand, 0.052f * scale, 0.50f, 0.115f * scale);
            SetForearmPalmCap(capBase + 3, rForeArm, rHand, 0.052f * scale, 0.50f, 0.115f * scale);
            // Leg capsules are wider, at 0.082 and 0.064 versus 0.056 for the arms, and get
            // slightly higher strengths.
            SetBoneCap(capBase + 4, lUpLeg, lLeg, 0.082f * scale, 0.44f);
            SetBoneCap(capBase + 5, rUpLeg, rLeg, 0.082f * scale, 0.44f);
            SetBoneCap(capBase + 6, lLeg, lFoot, 0.064f * scale, 0.42f);
            SetBoneCap(capBase + 7, rLeg, rFoot, 0.064f * scale, 0.42f);
        }

        private static void SetForearmPalmCap(
            int idx,
            Transform foreArm,
            Transform hand,
            float radius,
            float strength,
            float palmExtend)
        {
            if (foreArm == null || hand == null)
            {
                CapABuf[idx] = Vector4.zero;
                CapBBuf[idx] = Vector4.zero;
                return;
            }
            // The end is pushed past the hand along the forearm direction; a 0.25 m
            // forearm-to-hand segment at scale 1 ends 0.365 m from the elbow.
            Vector3 a = foreArm.position;
            Vector3 b = hand.position;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            // A near-zero segment has no usable direction, so it is left unextended instead of
            // dividing by its length.
            if (len > 1e-4f)
                b = b + (ab / len) * palmExtend;
            SetCap(idx, a, b, radius, strength);
        }

        private static float RotDeltaDeg(Transform t, Quaternion rest)
        {
            // A missing bone reports zero bend, so it never raises any flex weight.
            if (t == null) return 0f;
            return Quaternion.Angle(rest, t.localRotation);
        }

        private static void SetBoneCap(int idx, Transform a, Transform b, float radius, float strength)
        {
            if (a == null || b == null)
            {
                CapABuf[idx] = Vector4.zero;
                CapBBuf[idx] = Vector4.zero;
                return;
            }
            // A missing endpoint zeroes the row, and its zero radius makes both Evaluate methods
            // skip it.
            SetCap(idx, a.position, b.position, radius, strength);
        }

        private static void SetCap(int idx, Vector3 a, Vector3 b, float radius, float strength)
        {
            CapABuf[idx] = new Vector4(a.x, a.y, a.z, radius);
            CapBBuf[idx] = new Vector4(b.x, b.y, b.z, strength);
        }

        /// <summary>
        /// Pick the uploaded slot whose root, hips or head anchor lies closest to a world-space position,
        /// within <see cref="AnchorMatchRadiusSq"/>; -1 when none matches.
        /// </summary>
        public static int ResolveSlotForOrigin(Vector3 rendererOriginWS)
        {
            // The search starts at the match radius, so only anchors closer than 0.2 m (0.04
            // squared) can win; on an exact tie the lower slot is kept.
            int bestSlot = -1;
            float bestDist = AnchorMatchRadiusSq;
            for (int s = 0; s < activeUploadedCount; s++)
            {
                // Slots zeroed by an upload have w 0 and cannot match even though they lie below
                // the count.
                if (Anchor0Buf[s].w < 0.5f) continue;
                float d0 = (rendererOriginWS - (Vector3)Anchor0Buf[s]).sqrMagnitude;
                float d1 = (rendererOriginWS - (Vector3)Anchor1Buf[s]).sqrMagnitude;
                float d2 = (rendererOriginWS - (Vector3)Anchor2Buf[s]).sqrMagnitude;
                float d = Mathf.Min(d0, Mathf.Min(d1, d2));
                if (d < bestDist)
                {
                    bestDist = d;
                    bestSlot = s;
                }
            }

            return bestSlot;
        }

        public static float EvaluateLocalizedLimbFlex(int slot, Vector3 posWS)
        {
            // An out-of-range slot, including -1 from a failed resolve, yields no flex.
            if (slot < 0 || slot >= activeUploadedCount)
                return 0f;

            Vector4 jointFlex = JointFlexBuf[slot];
            Vector4 limbFlex = LimbFlexBuf[slot];
            int capBase = slot * CapsulesPerCharacter;

            // If rows 0 and 4 have no radius, whether because capsules are disabled or bones are
            // missing, the weight falls back to height above the root.
            if (CapABuf[capBase].w <= 0.0001f && CapABuf[capBase + 4].w <= 0.0001f)
            {
                // Below 0.88 m the leg flex is used, above 1.08 m the larger of arm and spine; at
                // 1.0 m the blend factor is smoothstep(0.6) = 0.648.
                float zone = posWS.y - Anchor0Buf[slot].y;
                float rend = HlslSmoothstep(0.88f, 1.08f, zone);
                return Mathf.Lerp(jointFlex.y, Mathf.Max(jointFlex.x, jointFlex.z), rend);
            }

            // Distances are measured to capsule endpoints rather than to segments: the B end of
            // rows 0 and 1, and the nearer end of rows 4 and 5.
            float dLFore = ((Vector3)CapBBuf[capBase] - posWS).magnitude;
            float dRFore = ((Vector3)CapBBuf[capBase + 1] - posWS).magnitude;
            float dLThigh = Mathf.Min(
                ((Vector3)CapABuf[capBase + 4] - posWS).magnitude,
                ((Vector3)CapBBuf[capBase + 4] - posWS).magnitude);
            float dLShin = Mathf.Min(
                ((Vector3)CapABuf[capBase + 5] - posWS).magnitude,
                ((Vector3)CapBBuf[capBase + 5] - posWS).magnitude);

            // Each weight is proximity times a side selector. With distances of 0.10 and 0.30 the
            // selector is (0.30 - 0.10 + 0.02) / 0.04 = 5.5, clamped to 1; equal distances give
            // 0.5.
            float lForePos = (1f - HlslSmoothstep(0.095f, 0.195f, dLFore))
                             * Mathf.Clamp01((dRFore - dLFore + 0.02f) / AnchorMatchRadiusSq);
            float rForePos = (1f - HlslSmoothstep(0.095f, 0.195f, dRFore))
                             * Mathf.Clamp01((dLFore - dRFore + 0.02f) / AnchorMatchRadiusSq);
            float lThighPos = (1f - HlslSmoothstep(0.11f, 0.22f, dLThigh))
                              * Mathf.Clamp01((dLShin - dLThigh + 0.02f) / AnchorMatchRadiusSq);
            float lShinPos = (1f - HlslSmoothstep(0.11f, 0.22f, dLShin))
                             * Mathf.Clamp01((dLThigh - dLShin + 0.02f) / AnchorMatchRadiusSq);

            // The torso region is a vertical cylinder around the hips anchor: within 0.14–0.28 m
            // horizontally, and from 0.10 m below to about 0.42 m above. Forearm weight suppresses
            // it.
            Vector3 spinePos = Anchor1Buf[slot];
            float dSpineXZ = new Vector2(posWS.x - spinePos.x, posWS.z - spinePos.z).magnitude;
            float spineYRel = posWS.y - spinePos.y;
            float torsoPos = (1f - HlslSmoothstep(0.14f, 0.28f, dSpineXZ))
                             * HlslSmoothstep(-0.10f, 0.02f, spineYRel)
                             * (1f - HlslSmoothstep(0.24f, 0.42f, spineYRel))
                             * (1f - Mathf.Max(lForePos, rForePos));

            // Each region is scaled by its own flex channel and the strongest one wins, so
            // overlapping regions never add together.
            return Mathf.Clamp01(Mathf.Max(
                Mathf.Max(lForePos * limbFlex.x, rForePos * limbFlex.y),
                Mathf.Max(
                    Mathf.Max(lThighPos * limbFlex.z, lShinPos * limbFlex.w),
                    torsoPos * jointFlex.z)));
        }

        /// <summary>
        /// Projects p onto segment a→b with t clamped to [0, 1]; a degenerate segment returns the
        /// distance to a.
        /// </summary>
        private static float SegDist(Vector3 p, Vector4 a4, Vector4 b4)
        {
            Vector3 a = new Vector3(a4.x, a4.y, a4.z);
            Vector3 ba = new Vector3(b4.x, b4.y, b4.z) - a;
            float baSq = Vector3.Dot(ba, ba);
            float t = baSq > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ba) / baSq) : 0f;
            return (a + ba * t - p).magnitude;
        }

        public static float EvaluateSelfCapsuleAO(int slot, Vector3 posWS, Vector3 normalWS)
        {
            if (slot < 0 || slot >= activeUploadedCount)
                return 1f;

            // The normal is renormalized here, so callers may pass an unnormalized one.
            Vector3 n = normalWS.normalized;
            float shade = 1f;
            int capBase = slot * CapsulesPerCharacter;
            for (int k = 0; k < CapsulesPerCharacter; k++)
            {
                Vector4 a4 = CapABuf[capBase + k];
                Vector4 b4 = CapBBuf[capBase + k];
                float r = a4.w;
                float strength = b4.w;
                // Rows with no radius or strength are empty or disabled capsules and contribute
                // nothing.
                if (r <= 0.0001f || strength <= 0.0001f) continue;

                Vector3 a = new Vector3(a4.x, a4.y, a4.z);
                Vector3 b = new Vector3(b4.x, b4.y, b4.z);
                Vector3 ba = b - a;
                float baSq = Vector3.Dot(ba, ba);
                // Closest point on the capsule axis; the result is the same computation SegDist
                // performs.
                float t = baSq > 1e-6f ? Mathf.Clamp01(Vector3.Dot(posWS - a, ba) / baSq) : 0f;
                Vector3 toSurf = (a + ba * t) - posWS;
                float dist = toSurf.magnitude;
                // Points on the axis have no direction, and points beyond 4.4 radii are out of
                // range, so both are skipped.
                if (dist <= 1e-5f || dist >= r * 4.4f) continue;

                Vector3 outDir = toSurf / dist;
                // Only surfaces whose normal points toward the capsule axis are darkened; surfaces
                // facing away get zero.
                float facing = Mathf.Clamp01(Vector3.Dot(n, outDir));
                if (facing <= 0f) continue;

                // With r = 0.056, dist = 0.112, facing 1 and strength 0.40: contact = 1, falloff =
                // 1 (below 2.6r), narrow² = 0.25, so shadow = 0.1 and shade becomes 0.9.
                float contact = HlslSmoothstep(r * 0.78f, r * 1.06f, dist);
                float falloff = 1f - HlslSmoothstep(r * 2.6f, r * 4.4f, dist);
                float narrow = r / Mathf.Max(dist, r);
                float shadow = strength * facing * (narrow * narrow) * contact * falloff;
                shade *= 1f - Mathf.Clamp01(shadow);
            }

            // Capsules multiply together, and the floor keeps the combined darkening from going
            // below 0.48.
            return Mathf.Clamp(shade, 0.48f, 1f);
        }

        private static float HlslSmoothstep(float edge0, float edge1, float x)
        {
            // Same formula as HLSL smoothstep, so CPU values track the shader. The Max guard keeps
            // equal or reversed edges from dividing by zero, turning them into a near-hard step at
            // edge0.
            float t = Mathf.Clamp01((x - edge0) / Mathf.Max(edge1 - edge0, 1e-6f));
            return t * t * (3f - 2f * t);
        }
    }
}
