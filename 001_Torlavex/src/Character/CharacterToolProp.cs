/*
 * Loads tool prefabs from Resources, instantiates them under a parent and poses the copies in
 * world space from hand positions, a ground-height callback and an optional pot cylinder. Each
 * prefab is loaded once and then reused from a static cache. The instance starts hidden, and every
 * placement method does nothing until SetVisible(true) is called. UpdateTwoHandScythePose,
 * PlaceByGripSocket and PlaceUprightOnGround each set the root transform and then record
 * diagnostics in the Last* properties. AvoidPotCylinder and MeasurePotClearance then adjust or
 * measure the current pose against the pot. Dispose destroys the material copies and the instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Character
{
    /// <summary>Planting prop spec.</summary>
    public readonly struct CharacterPropSpec
    {
        /// <summary>
        /// The constructor stores every value exactly as given, with no checks; baseScale defaults
        /// to 1 when omitted.
        /// </summary>
        public CharacterPropSpec(CharacterPropSlot slot, string resourcePath, string instanceName,
            CharacterPropAttachMode mode, Vector3 localOffset, Vector3 localTipCheck,
            float localBottomY, float minGroundClearance, float baseScale = 1f)
        {
            Slot = slot;
            ResourcePath = resourcePath;
            InstanceName = instanceName;
            Mode = mode;
            LocalOffset = localOffset;
            LocalTipCheck = localTipCheck;
            LocalBottomY = localBottomY;
            MinGroundClearance = minGroundClearance;
            BaseScale = baseScale;
        }

        public readonly CharacterPropSlot Slot;
        public readonly string ResourcePath;
        public readonly string InstanceName;
        public readonly CharacterPropAttachMode Mode;
        public readonly Vector3 LocalOffset;
        public readonly Vector3 LocalTipCheck;
        public readonly float LocalBottomY;
        public readonly float MinGroundClearance;
        public readonly float BaseScale;
    }

    /// <summary>
    /// Instantiates a prop model from Resources and exposes the contract sockets:
    /// `Tip`, `GripRight`, `GripLeft`.
    /// Also runs the two-hand scythe grip.
    /// </summary>
    public sealed partial class CharacterToolProp : IDisposable
    {
        /// <summary>
        /// The cache is static and shared by every prop instance. It is keyed by exact,
        /// case-sensitive path, so two spellings of the same path load the prefab twice.
        /// </summary>
        private static readonly Dictionary<string, GameObject> CachedPrefabs =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        public const string ScytheResourcePath = "Characters/Cast/Props/raze-scythe";
        /// <summary>Hand trowel prop.</summary>
        public const string TrowelResourcePath = "Characters/Cast/Props/hand-trowel";
        /// <summary>Seedling pot prop.</summary>
        public const string SeedlingPotResourcePath = "Characters/Cast/Props/seedling-pot";
        /// <summary>Handheld seed bowl prop.</summary>
        public const string SeedBowlResourcePath = "Characters/Cast/Props/seed-bowl";
        /// <summary>Harvest basket prop.</summary>
        public const string HarvestBasketResourcePath = "Characters/Cast/Props/harvest-basket";

        /// <summary>
        /// The instance is owned by this wrapper, and only Dispose destroys it.
        /// </summary>
        private readonly GameObject instance;
        private readonly Transform rootTransform;
        private readonly Renderer[] renderers;
        private readonly Transform gripRightSocket;
        private readonly Transform gripLeftSocket;
        private readonly Transform tipSocket;
        /// <summary>
        /// Socket positions are captured once, in root-local space, and scaled at placement time;
        /// later edits to the socket transforms do not change these values.
        /// </summary>
        private readonly Vector3 gripRightLocal;
        private readonly Vector3 gripLeftLocal;
        private readonly Vector3 tipLocal;

        /// <summary>
        /// Tracks the requested visibility; every placement method returns early while it is false.
        /// </summary>
        private bool visible;
        private bool hasPrevGripPos;
        private Vector3 prevGripPos;
        private Vector3 prevGripVel;
        private float pendFwdDeg, pendFwdVel, pendRightDeg, pendRightVel;

        public GameObject Root { get { return instance; } }
        public bool IsVisible { get { return visible; } }
        public Transform GripRightSocket { get { return gripRightSocket; } }
        public Transform GripLeftSocket { get { return gripLeftSocket; } }
        public Transform TipSocket { get { return tipSocket; } }

        /// <summary>Local-space socket offsets captured at creation.</summary>
        public Vector3 GripRightLocal { get { return gripRightLocal; } }
        public Vector3 GripLeftLocal { get { return gripLeftLocal; } }
        public Vector3 TipLocal { get { return tipLocal; } }

        /// <summary>
        /// Uses the live socket transform when the model has one. Otherwise it maps the stored
        /// fallback through the root's current position, rotation and scale.
        /// </summary>
        public Vector3 GripRightWorld
        {
            get
            {
                return gripRightSocket != null
                    ? gripRightSocket.position
                    : rootTransform.TransformPoint(gripRightLocal);
            }
        }

        public Vector3 GripLeftWorld
        {
            get
            {
                return gripLeftSocket != null
                    ? gripLeftSocket.position
                    : rootTransform.TransformPoint(gripLeftLocal);
            }
        }

        public Vector3 TipWorld
        {
            get
            {
                return tipSocket != null
                    ? tipSocket.position
                    : rootTransform.TransformPoint(tipLocal);
            }
        }

        /// <summary>Lower hand anchor of the last placement.</summary>
        public Vector3 LastLowerNibWorld { get; private set; }
        /// <summary>Upper hand-span nib of the last placement.</summary>
        public Vector3 LastUpperNibWorld { get; private set; }
        /// <summary>Blade clearance above terrain from the last placement.</summary>
        public float LastBladeClearanceMeters { get; private set; }
        /// <summary>Legacy alias for the Edit-lane diagnostics schema.</summary>
        public float LastClearanceMeters { get { return LastBladeClearanceMeters; } }
        public float LastPendulumTiltDeg { get; private set; }
        /// <summary>Minimum hand span in meters for the span to define the prop axis.</summary>
        private const float MinHandSpanMeters = 0.12f;
        /// <summary>Minimum clearance above the terrain the blade must keep.</summary>
        private const float MinBladeGroundClearanceMeters = 0.055f;
        /// <summary>Yaw (deg) applied about the world vertical by the pot-avoid pass.</summary>
        public float LastPotAvoidYawDeg { get; private set; }
        /// <summary>3D clearance between the prop blade sample points and the pot
        /// cylinder after the last avoid or measure pass. Negative values mean
        /// penetration.</summary>
        public float LastPotBladeClearanceMeters { get; private set; }

        /// <summary>Zero the wrist-drag lag memory.</summary>
        public void ResetPendulum()
        {
            // Zeroes the drag-lag state and the reported tilt so that the next update starts with
            // no prior grip motion.
            hasPrevGripPos = false;
            prevGripPos = Vector3.zero;
            prevGripVel = Vector3.zero;
            pendFwdDeg = pendFwdVel = pendRightDeg = pendRightVel = 0f;
            LastPendulumTiltDeg = 0f;
        }
        private readonly List<Material> plantingMaterials = new List<Material>();

        // Animation feature toggles.
        public bool EnhancedGripAndPendulumEnabled { get; set; } = true;
        public bool ContactPolishEnabled { get; set; } = true;
        /// <summary>
        /// This toggle changes AvoidPotCylinder. When on, the clearance target is 0.05 m instead of
        /// 0.012 m, the yaw sweep reaches 68° instead of 36°, and the pitch and push passes are
        /// allowed to run.
        /// </summary>
        public bool WorkCradleAndClearanceEnabled { get; set; } = true;

        private CharacterToolProp(GameObject instance, Renderer[] renderers, string resourcePath)
        {
            this.instance = instance;
            rootTransform = instance.transform;
            this.renderers = renderers;
            // Socket lookups are by exact child name anywhere below the root, and any of them may
            // be null.
            gripRightSocket = FindChildRecursive(rootTransform, "GripRight");
            gripLeftSocket = FindChildRecursive(rootTransform, "GripLeft");
            tipSocket = FindChildRecursive(rootTransform, "Tip");

            // Sockets come from the model; trowel and pot have built-in
            // fallbacks for models without markers.
            bool isTrowel = string.Equals(resourcePath, TrowelResourcePath, StringComparison.Ordinal);
            bool isPot = string.Equals(resourcePath, SeedlingPotResourcePath, StringComparison.Ordinal);
            // The fallback offsets are used only for the trowel and pot paths. Any other model
            // without markers gets the root origin for all three points.
            gripRightLocal = gripRightSocket != null
                ? rootTransform.InverseTransformPoint(gripRightSocket.position)
                : (isTrowel ? new Vector3(0f, 0f, -0.008f)
                   : isPot ? new Vector3(0.047f, 0.014f, 0f) : Vector3.zero);
            gripLeftLocal = gripLeftSocket != null
                ? rootTransform.InverseTransformPoint(gripLeftSocket.position)
                : (isTrowel ? new Vector3(0f, 0f, 0.028f)
                   : isPot ? new Vector3(-0.047f, 0.014f, 0f) : Vector3.zero);
            tipLocal = tipSocket != null
                ? rootTransform.InverseTransformPoint(tipSocket.position)
                : (isTrowel ? new Vector3(0f, -0.008f, 0.26f)
                   : isPot ? new Vector3(0f, -0.035f, 0f) : Vector3.zero);

            // The instance is created active, while the visible field starts false. The activeSelf
            // check in SetVisible therefore still runs, and this call deactivates the object.
            SetVisible(false);
        }

        /// <summary>Scythe-sized local-space blade heel.</summary>
        private static readonly Vector3 LocalBladeHeel = new Vector3(-0.08f, -0.78f, 0.06f);
        /// <summary>Scythe-sized local-space blade tip.</summary>
        private static readonly Vector3 LocalBladeTip = new Vector3(-0.7f, -0.4f, 0.3f);
        /// <summary>Nominal hand span in meters used to fit the prop scale.</summary>
        private const float NominalNibSpanMeters = 0.44f;

        /// <summary>
        /// Searches depth-first in child order and checks each child before going into its subtree,
        /// so the first match in that order wins. The root's own name is never compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string exactName)
        {
            if (root == null)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(child.name, exactName, StringComparison.Ordinal))
                {
                    return child;
                }

                Transform found = FindChildRecursive(child, exactName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>Load the prop prefab from Resources (cached) and instantiate it.</summary>
        public static CharacterToolProp CreateFromResource(string resourcePath, string instanceName, Transform parent, int layer)
        {
            // A null or empty path returns null without touching the cache.
            if (string.IsNullOrEmpty(resourcePath))
            {
                return null;
            }

            // A cached entry that compares equal to null (a destroyed asset) is reloaded. A failed
            // load is not cached, so later calls try again.
            if (!CachedPrefabs.TryGetValue(resourcePath, out GameObject prefab) || prefab == null)
            {
                prefab = Resources.Load<GameObject>(resourcePath);
                if (prefab != null)
                {
                    CachedPrefabs[resourcePath] = prefab;
                }
            }
            if (prefab == null)
            {
                return null;
            }

            // Instantiating with worldPositionStays false keeps the prefab's local transform
            // relative to the parent.
            var root = UnityEngine.Object.Instantiate(prefab, parent, false);
            root.name = string.IsNullOrEmpty(instanceName) ? prefab.name : instanceName;

            // Inactive children are included, so hidden parts also move to the layer. A negative
            // layer leaves the prefab's layers unchanged.
            var transforms = root.GetComponentsInChildren<Transform>(true);
            if (layer >= 0)
            {
                for (int i = 0; i < transforms.Length; i++)
                {
                    transforms[i].gameObject.layer = layer;
                }
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                // Every renderer casts and receives shadows and ignores light and reflection
                // probes.
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            var prop = new CharacterToolProp(root, renderers, resourcePath);
            // Materials are rebound only when the layer is exactly 28 and the path is the trowel
            // or the pot. BindPlantingMaterials throws if the shader is missing, so creation can
            // throw in that case.
            if (layer == 28 &&
                (resourcePath == TrowelResourcePath || resourcePath == SeedlingPotResourcePath))
            {
                prop.BindPlantingMaterials();
            }
            return prop;
        }

        /// <summary>
        /// Re-binds the model's materials as copies (same base color and
        /// metallic/roughness values) on the shared `Characters/CharacterFigureV2`
        /// shader with the `_STUDIO_LIGHT` keyword enabled.
        /// Copies because the imported materials are the library asset itself.
        /// </summary>
        private void BindPlantingMaterials()
        {
            // The shader is loaded on every bind. A missing shader stops the bind before any
            // renderer is changed.
            Shader figureV2 = Resources.Load<Shader>("Characters/CharacterFigureV2");
            if (figureV2 == null)
            {
                throw new InvalidOperationException("Missing Characters/CharacterFigureV2 for the planting tools.");
            }

            // Every material slot on every renderer is replaced, including repeated slots that
            // share one source material. Each slot gets its own copy.
            foreach (Renderer renderer in renderers)
            {
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material src = mats[i];
                    // The copy keeps the source's name but takes no properties from it except the
                    // three values read below.
                    var copy = new Material(figureV2) { name = src.name };
                    plantingMaterials.Add(copy);
                    copy.SetColor("_BaseColor", src.GetColor("baseColorFactor"));
                    // Metallic goes in x and roughness in y, with constant 1 and 0 in z and w.
                    copy.SetVector("_PropSurface", new Vector4(
                        src.GetFloat("metallicFactor"),
                        src.GetFloat("roughnessFactor"), 1f, 0f));
                    copy.SetFloat("_Cull", 0f);
                    copy.SetFloat("_ShadowCull", 0f);
                    copy.EnableKeyword("_STUDIO_LIGHT");
                    mats[i] = copy;
                }
                // The array must be assigned back, because sharedMaterials returns a copy of the
                // renderer's material array.
                renderer.sharedMaterials = mats;
            }
        }

        /// <summary>Toggles the studio light keyword on the bound planting materials.
        /// No-op until the materials are bound.</summary>
        internal void SetStudioLight(bool enabled)
        {
            // Only copies made by BindPlantingMaterials are affected; with an empty list this does
            // nothing.
            foreach (Material copy in plantingMaterials)
            {
                if (enabled) copy.EnableKeyword("_STUDIO_LIGHT");
                else copy.DisableKeyword("_STUDIO_LIGHT");
            }
        }

        /// <summary>Scythe prop.</summary>
        public static CharacterToolProp CreateScythe(Transform parent, int layer)
        {
            return CreateFromResource(
                ScytheResourcePath,
                "CharacterLabRazeScythe",
                parent,
                layer);
        }

        public void SetVisible(bool show)
        {
            if (instance == null)
            {
                return;
            }

            // Both the flag and the object's active state are compared, so a mismatch between them
            // is corrected even when show equals the flag.
            if (visible == show && instance.activeSelf == show)
            {
                return;
            }

            visible = show;
            instance.SetActive(show);
        }

        /// <summary>
        /// Two-hand scythe pose: stable rotation aligned to the hand span, scaled to
        /// the span, and lifted by translation to keep the blade above the ground.
        /// </summary>
        public void UpdateTwoHandScythePose(Vector3 rightGripWorld, Vector3 leftGripWorld,
            Vector3 characterForwardWorld, Vector3 characterRightWorld,
            Func<float, float, float> groundHeight)
        {
            // A hidden or destroyed prop is left untouched, and the Last* diagnostics keep their
            // previous values.
            if (instance == null || !visible)
            {
                return;
            }

            Vector3 worldUp = Vector3.up;
            // The span runs from the right grip to the left. Below 0.12 m it is too short to
            // trust, so a fixed direction built from up, character right and forward is used
            // instead.
            Vector3 span = leftGripWorld - rightGripWorld;
            float spanLen = span.magnitude;
            Vector3 spanHoriz = spanLen > MinHandSpanMeters
                ? span / spanLen
                : (worldUp * 0.9f - characterRightWorld * 0.38f - characterForwardWorld * 0.2f).normalized;

            // Fit the prop scale to the hand span, clamped to a narrow range.
            float rigScale = spanLen > MinHandSpanMeters
                ? Mathf.Clamp(spanLen / NominalNibSpanMeters, 0.84f, 1.16f)
                : 1f;

            // Forward axis perpendicular to the hand span, with fallbacks when the
            // character forward is nearly parallel to the span.
            Vector3 forwardHoriz = Vector3.ProjectOnPlane(characterForwardWorld, spanHoriz);
            if (forwardHoriz.sqrMagnitude < 1e-4f)
            {
                forwardHoriz = Vector3.ProjectOnPlane(-characterRightWorld, spanHoriz);
            }
            if (forwardHoriz.sqrMagnitude < 1e-4f)
            {
                forwardHoriz = Vector3.Cross(spanHoriz, worldUp);
            }
            forwardHoriz.Normalize();

            // The prop's local +Y follows the hand span and local +Z follows the projected
            // forward, so rotation depends only on the hands and the facing, not on the ground.
            Quaternion stableRot = Quaternion.LookRotation(forwardHoriz, spanHoriz);

            // Settle the blade above the ground by translation only.
            rootTransform.localScale = Vector3.one * rigScale;
            // The root is pinned at the right grip. The two blade points are offsets from that
            // anchor in the rotated, scaled frame.
            Vector3 lowerAnchorW = rightGripWorld;

            Vector3 targetTipW = lowerAnchorW + stableRot * (LocalBladeHeel * rigScale);
            Vector3 projectedTipW = lowerAnchorW + stableRot * (LocalBladeTip * rigScale);
            // Ground is sampled under each blade point separately. Without a callback the ground
            // is taken as y = 0.
            float groundW = groundHeight != null ? groundHeight(targetTipW.x, targetTipW.z) : 0f;
            float projectedGroundW = groundHeight != null ? groundHeight(projectedTipW.x, projectedTipW.z) : 0f;
            float minClearance = Mathf.Min(targetTipW.y - groundW, projectedTipW.y - projectedGroundW);
            // The lift is capped at 0.22 m. For example, a clearance of 0.02 m is lifted 0.035 m
            // to reach 0.055 m, while -0.3 m is lifted only 0.22 m and stays at -0.08 m, which is
            // what gets reported.
            if (minClearance < MinBladeGroundClearanceMeters)
            {
                float lift = Mathf.Min(0.22f, MinBladeGroundClearanceMeters - minClearance);
                lowerAnchorW.y += lift;
                minClearance += lift;
            }

            // Only the position changes for ground avoidance; the rotation is always stableRot.
            rootTransform.SetPositionAndRotation(lowerAnchorW, stableRot);

            LastLowerNibWorld = lowerAnchorW;
            // The upper nib uses the nominal span scaled by rigScale, not the measured left-hand
            // position.
            LastUpperNibWorld = lowerAnchorW + spanHoriz * (NominalNibSpanMeters * rigScale);
            LastBladeClearanceMeters = minClearance;
        }

        /// <summary>
        /// Keeps the blade outside the pot cylinder. Candidates: mirrored yaws about
        /// world Y, then a pitch sweep about the prop's right axis, and finally a small
        /// push along the pot's away_right. Sample clearance is inflated ~5%.
        /// </summary>
        public void AvoidPotCylinder(Vector3 potCenter, float potRadius, float potMinY,
            float potMaxY, Vector3 awayRight, float rigScale)
        {
            if (instance == null || !visible) return;
            Vector3 origPos = rootTransform.position;
            Quaternion origRot = rootTransform.rotation;
            // The sample scale is clamped to 0.86–1.14 and then inflated by 5%; for example,
            // rigScale 1 gives s = 1.05 and rigScale 1.3 gives 1.14 × 1.05 = 1.197.
            float s = Mathf.Clamp(rigScale, 0.86f, 1.14f) * 1.05f;
            float yLo = potCenter.y + potMinY;
            float yHi = potCenter.y + potMaxY;

            // Checks blade sample points against the full height interval and
            // reports the true 3D gap (negative = penetration depth).
            float MeasureTrue3DClearance(Vector3 pOrigin, Quaternion aq)
            {
                float err = float.MaxValue;
                float[] zs = { 0.095f, 0.175f, 0.255f };
                for (int zi = 0; zi < 3; zi++)
                {
                    float zLocal = zs[zi];
                    for (int xi = -1; xi <= 1; xi++)
                    {
                        float xLocal = xi * 0.032f;
                        Vector3 pW = pOrigin + aq * new Vector3(xLocal * s, -0.01f * s, zLocal * s);
                        float dx = pW.x - potCenter.x;
                        float dz = pW.z - potCenter.z;
                        float radial = Mathf.Sqrt(dx * dx + dz * dz) - potRadius;
                        // Vertical distance is zero inside the height band and positive above or
                        // below it.
                        float vertical = pW.y < yLo ? (yLo - pW.y) : (pW.y > yHi ? (pW.y - yHi) : 0f);
                        float gap;
                        // For a point inside the cylinder, the gap is the shallower of the two
                        // depths. For example, 0.02 m inside the wall and 0.1 m from the nearest
                        // cap gives −0.02.
                        if (radial <= 0f && vertical <= 0f)
                            gap = Mathf.Max(radial, -Mathf.Min(pW.y - yLo, yHi - pW.y));
                        else
                        {
                            // Outside, the gap is the Euclidean distance to the cylinder surface.
                            // For example, 0.03 m past the radius and 0.04 m above the top gives
                            // √(0.0009 + 0.0016) = 0.05.
                            float rpos = Mathf.Max(0f, radial);
                            gap = Mathf.Sqrt(rpos * rpos + vertical * vertical);
                        }
                        if (gap < err) err = gap;
                    }
                }
                return err;
            }

            // When the blade already respects the clearance envelope, never touch the prop.
            float minClearance = WorkCradleAndClearanceEnabled ? 0.05f : 0.012f;
            float err0 = MeasureTrue3DClearance(origPos, origRot);
            // The early exit reports zero yaw and the measured gap without moving the prop.
            if (err0 >= minClearance)
            {
                LastPotAvoidYawDeg = 0f;
                LastPotBladeClearanceMeters = err0;
                return;
            }

            // 1) Yaw sweep about world Y (direction mirrored toward away_right),
            //    choosing by the true 3D gap.
            float maxYaw = WorkCradleAndClearanceEnabled ? 68f : 36f;
            float bestYaw = 0f;
            Quaternion bestRot = origRot;
            Vector3 bestPos = origPos;
            // The probe point is rotated 10° about world up to find which way a positive yaw moves
            // the blade. If that motion has a non-negative component along awayRight, the sweep
            // yaws positively; otherwise it yaws negatively.
            Vector3 tipProbe = origPos + origRot * new Vector3(0f, -0.01f * s, 0.2f * s);
            Vector3 inner = origPos + Quaternion.AngleAxis(10f, Vector3.up) * origRot
                * new Vector3(0f, -0.01f * s, 0.2f * s) - tipProbe;
            float mirror = Vector3.Dot(inner, awayRight) >= 0f ? 1f : -1f;
            float bestErr = err0;
            // Tries yaws of 4°, 8° and so on up to maxYaw, which is 17 candidates at 68°. It keeps
            // only strict improvements and stops at the first candidate that meets the target.
            for (float d = 4f; d <= maxYaw; d += 4f)
            {
                Quaternion cand = Quaternion.AngleAxis(mirror * d, Vector3.up) * origRot;
                float err = MeasureTrue3DClearance(origPos, cand);
                if (err > bestErr) { bestErr = err; bestYaw = d; bestRot = cand; }
                if (err >= minClearance) break;
            }

            // 2) Pitch sweep about the prop's right axis (raise/lower the tip).
            if (WorkCradleAndClearanceEnabled && bestErr < minClearance)
            {
                // The pitch axis is horizontal and perpendicular to the best yaw's forward. When
                // forward is nearly vertical the cross product is near zero and the pass is
                // skipped.
                Vector3 rightAxis = Vector3.Cross(bestRot * Vector3.forward, Vector3.up);
                if (rightAxis.sqrMagnitude > 1e-4f)
                {
                    rightAxis.Normalize();
                    Quaternion chosen = bestRot;
                    // Each pitch of 5°, 10°, 15°, 20° and 25° is tried in both directions, always
                    // starting from the rotation chosen by the yaw pass, not from the last pitch
                    // tried.
                    for (float pitch = 5f; pitch <= 25f; pitch += 5f)
                    {
                        foreach (float side in new[] { 1f, -1f })
                        {
                            Quaternion cand = Quaternion.AngleAxis(side * pitch, rightAxis) * chosen;
                            float err = MeasureTrue3DClearance(origPos, cand);
                            if (err > bestErr) { bestErr = err; bestRot = cand; }
                        }
                        if (bestErr >= minClearance) break;
                    }
                }
            }

            // 3) Positional push along away_right.
            if (WorkCradleAndClearanceEnabled && bestErr < minClearance)
            {
                // Only the horizontal part of awayRight is used, so the push never changes height.
                Vector3 pushDir = Vector3.ProjectOnPlane(awayRight, Vector3.up);
                if (pushDir.sqrMagnitude > 1e-4f)
                {
                    pushDir.Normalize();
                    // With s = 1.05 the two tries move the prop 5.25 mm and 10.5 mm from the
                    // original position, keeping the best rotation found so far.
                    for (int step = 1; step <= 2; step++)
                    {
                        Vector3 cand = origPos + pushDir * (step * 0.005f * s);
                        float err = MeasureTrue3DClearance(cand, bestRot);
                        if (err > bestErr) { bestErr = err; bestPos = cand; }
                        if (err >= minClearance) break;
                    }
                }
            }

            // The pose is written only when the rotation or the position changed.
            if (bestYaw > 0f || bestRot != origRot || bestPos != origPos)
                rootTransform.SetPositionAndRotation(bestPos, bestRot);
            LastPotAvoidYawDeg = bestYaw;
            // The reported gap is the best found, which can still be below the target or negative
            // when no candidate cleared the pot.
            LastPotBladeClearanceMeters = bestErr;
        }

        /// <summary>
        /// Places the prop so the chosen grip socket sits at targetGripWorld with the
        /// given rotation and scale, and records the Tip's clearance above the ground.
        /// </summary>
        public void PlaceByGripSocket(bool useLeftGrip, Vector3 targetGripWorld,
            Quaternion propWorldRot, float uniformScale,
            System.Func<float, float, float> groundHeight, float minGroundClearance = 0f)
        {
            if (instance == null || !visible)
            {
                return;
            }

            // The grip and tip offsets below are multiplied by the same uniform scale written
            // here, so the socket lands exactly on the target.
            rootTransform.localScale = Vector3.one * uniformScale;

            Vector3 localGrip = useLeftGrip ? gripLeftLocal : gripRightLocal;
            // The root is the target minus the rotated, scaled grip offset. For example, the
            // trowel's fallback right grip (0, 0, −0.008) at scale 1 with identity rotation puts
            // the root 0.008 m along +Z from the target.
            Vector3 rootWorldPos = targetGripWorld
                - propWorldRot * (localGrip * uniformScale);

            Vector3 tipWorld = rootWorldPos + propWorldRot * (tipLocal * uniformScale);
            // Clearance is measured at the Tip, with ground at y = 0 when there is no callback. It
            // is only recorded; the pose is not lifted.
            float groundH = groundHeight != null ? groundHeight(tipWorld.x, tipWorld.z) : 0f;
            float tipGap = tipWorld.y - groundH;

            rootTransform.SetPositionAndRotation(rootWorldPos, propWorldRot);
            // Both nib readouts are the grip target, because a one-hand placement has no span.
            LastLowerNibWorld = targetGripWorld;
            LastUpperNibWorld = targetGripWorld;
            LastBladeClearanceMeters = tipGap;
            LastPotAvoidYawDeg = 0f;
            // A pot clearance of 1 is the same value MeasurePotClearance returns for a hidden
            // prop, and here it means no pot check was done.
            LastPotBladeClearanceMeters = 1f;
        }

        /// <summary>
        /// Stands the prop upright facing forwardHoriz with its Tip socket pinned to
        /// the ground at groundPointWorld. Presentation only.
        /// </summary>
        public void PlaceUprightOnGround(
            Vector3 groundPointWorld,
            Vector3 forwardHoriz,
            float uniformScale,
            System.Func<float, float, float> groundHeight)
        {
            if (instance == null || !visible)
            {
                return;
            }

            // Forward is flattened so the prop stays upright. A forward that is nearly vertical or
            // zero falls back to world +Z.
            Vector3 fwd = Vector3.ProjectOnPlane(forwardHoriz, Vector3.up);
            if (fwd.sqrMagnitude < 1e-5f)
            {
                fwd = Vector3.forward;
            }
            fwd.Normalize();
            Quaternion propWorldRot = Quaternion.LookRotation(fwd, Vector3.up);

            rootTransform.localScale = Vector3.one * uniformScale;

            // Ground height under the target point; falls back to the point's own height.
            float groundH = groundHeight != null
                ? groundHeight(groundPointWorld.x, groundPointWorld.z)
                : groundPointWorld.y;

            // Pin the Tip socket to the surface point.
            Vector3 tipWorldOffset = propWorldRot * (tipLocal * uniformScale);
            Vector3 footprintTarget = new Vector3(groundPointWorld.x, groundH, groundPointWorld.z);
            // Subtracting the rotated, scaled Tip offset puts the Tip on the surface. For example,
            // the pot's fallback Tip (0, −0.035, 0) at scale 1 places the root 0.035 m above the
            // ground.
            Vector3 rootWorldPos = footprintTarget - tipWorldOffset;
            rootTransform.SetPositionAndRotation(rootWorldPos, propWorldRot);

            LastLowerNibWorld = rootWorldPos;
            LastUpperNibWorld = rootWorldPos;
            // The Tip sits on the ground, so blade clearance is recorded as zero. The nib readouts
            // hold the root position, not a hand position.
            LastBladeClearanceMeters = 0f;
            LastPotAvoidYawDeg = 0f;
            LastPotBladeClearanceMeters = 1f;
        }

        /// <summary>
        /// Measures the worst 3D gap (negative = inside the pot) between the blade
        /// sample points at the current pose and the pot cylinder over its height band.
        /// Returns 1 when the prop is missing or hidden.
        /// </summary>
        public float MeasurePotClearance(Vector3 potCenter, float potRadius,
            float potMinY, float potMaxY, float rigScale)
        {
            // A hidden or missing prop returns 1 without updating LastPotBladeClearanceMeters.
            if (instance == null || !visible)
            {
                return 1f;
            }
            Vector3 origPos = rootTransform.position;
            Quaternion origRot = rootTransform.rotation;
            // This uses the same scale clamp, 5% inflation and 3 × 3 sample grid as the check
            // inside AvoidPotCylinder, so the two report comparable values for the same pose.
            float s = Mathf.Clamp(rigScale, 0.86f, 1.14f) * 1.05f;
            float yLo = potCenter.y + potMinY;
            float yHi = potCenter.y + potMaxY;
            float best = float.MaxValue;
            float[] zs = { 0.095f, 0.175f, 0.255f };
            for (int zi = 0; zi < 3; zi++)
            {
                float zLocal = zs[zi];
                for (int xi = -1; xi <= 1; xi++)
                {
                    float xLocal = xi * 0.032f;
                    Vector3 pW = origPos + origRot * new Vector3(xLocal * s, -0.01f * s, zLocal * s);
                    float dx = pW.x - potCenter.x;
                    float dz = pW.z - potCenter.z;
                    float radial = Mathf.Sqrt(dx * dx + dz * dz) - potRadius;
                    float vertical = pW.y < yLo ? (yLo - pW.y) : (pW.y > yHi ? (pW.y - yHi) : 0f);
                    float gap;
                    if (radial <= 0f && vertical <= 0f)
                        gap = Mathf.Max(radial, -Mathf.Min(pW.y - yLo, yHi - pW.y));
                    else
                    {
                        float rpos = Mathf.Max(0f, radial);
                        gap = Mathf.Sqrt(rpos * rpos + vertical * vertical);
                    }
                    if (gap < best) best = gap;
                }
            }
            // Both stores and returns the worst gap, which is negative when any sample is inside
            // the pot.
            LastPotBladeClearanceMeters = best;
            return best;
        }

        public void Dispose()
        {
            // The material copies are destroyed before the instance, and the list is cleared so
            // that SetStudioLight afterwards does nothing.
            foreach (Material copy in plantingMaterials)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(copy);
                else
                    UnityEngine.Object.DestroyImmediate(copy);
            }
            plantingMaterials.Clear();
            if (instance == null)
            {
                return;
            }

            // DestroyImmediate is the call Unity requires outside play mode; in play mode Destroy
            // defers removal to the end of the frame.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(instance);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(instance);
            }
        }
    }
}
