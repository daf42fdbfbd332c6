/*
 * Builds one chicken from a library model and poses its skeleton every frame from the sim's
 * ChickenState. The constructor clones the prefab, finds bones by name, records every bone's rest
 * pose, and measures toe tips, belly and beak off the baked near mesh. Update first restores that
 * rest pose. It then smooths position and heading, decides between flying, sitting, crowing,
 * scratching and pecking, and places the model. It steps each foot through stance and swing with
 * two-bone IK, aims neck and head, and poses wings and tail. The Foot records carry planted tips
 * from frame to frame, the read-out members report the last frame's pose, and Destroy frees the
 * materials, wings and clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    // One chicken, drawn from its own place in the sim: a body going through
    // the gait, legs pinned by IK, wings folding and spreading with the
    // crouch, a head that bobs, watches and pecks.
    public sealed class ChickenVisual
    {
        public const float ScratchSeconds = 2.6f;
        /// <summary>
        /// Wing beats per second: flapPhase advances by dt times this, and its fractional part
        /// drives the stroke shape.
        /// </summary>
        const float FlapHz = 9f;
        /// <summary>
        /// Degrees of wing raise per unit of spread. BeatDegrees is the stroke amplitude, and
        /// UpstrokeFold is the largest fold reached mid-upstroke at full beat.
        /// </summary>
        const float SpreadRaise = 25f;
        const float BeatDegrees = 60f;
        const float UpstrokeFold = 0.5f;
        /// <summary>
        /// Extra wing raise in degrees at state.crouch 1, applied only on the ground. CrouchDepth
        /// lowers the body by that fraction of hip height at full crouch.
        /// </summary>
        const float CrouchRaise = 40f;
        const float CrouchDepth = 0.3f;
        /// <summary>
        /// Ease time constants in seconds for sitting moving toward 1 (sitting down) and toward 0
        /// (standing up).
        /// </summary>
        const float SitDown = 0.22f;
        const float StandUp = 0.12f;
        /// <summary>
        /// Smallest body drop, and extra sink when sitting, in model units before scaling by size.
        /// </summary>
        const float BellyPress = 0.008f;
        /// <summary>
        /// The clap window runs from 1.05 s to 0.6 s before the crow (crowAt between -ClapFrom and
        /// -ClapTo), and the wings beat during it.
        /// </summary>
        const float ClapFrom = 1.05f;
        const float ClapTo = 0.6f;
        const float SitSettle = 0.018f;
        /// <summary>
        /// How far behind the toe tip RestPitch samples the ground to find its slope, in model
        /// units.
        /// </summary>
        const float FootLength = 0.05f;

        public readonly GameObject Root;
        public readonly ChickenLook Look;
        /// <summary>
        /// Perched feet read the rock no more than this far above or below baseY.
        /// </summary>
        public const float RockFootReach = 0.07f;

        /// <summary>
        /// Null when there is no near renderer or its construction threw; every use is
        /// null-conditional.
        /// </summary>
        public ChickenWings Wings { get; private set; }
        readonly Transform model, body, neck1, neck2, head, tail;
        readonly Transform[] wing = new Transform[2], wingTip = new Transform[2],
            thigh = new Transform[2], shank = new Transform[2], foot = new Transform[2];
        // Rest pose of every bone, restored at Update's top.
        readonly Dictionary<Transform, (Vector3 pos, Quaternion rot, Vector3 scale)> rest = new();
        /// <summary>
        /// Model-space foot-joint rest points placed symmetrically at ±inner, and toe tips with the
        /// toe turned to point straight forward.
        /// </summary>
        readonly Vector3[] restJoint = new Vector3[2], restTip = new Vector3[2];
        /// <summary>
        /// headLocal is the head's rest point in model space. beakLocal is in the head bone's own
        /// space, so it follows the head.
        /// </summary>
        readonly Vector3 headLocal, beakLocal;
        readonly Quaternion headInModel;
        /// <summary>
        /// Joint-to-toe vector in the foot bone's local space, per unit of bone scale. footInModel
        /// is the foot's rest rotation relative to the model, with the same straightening applied.
        /// </summary>
        readonly Vector3[] toeLocal = new Vector3[2];
        readonly Quaternion[] footInModel = new Quaternion[2];
        /// <summary>
        /// +1 or -1 depending on which side of the model's x axis each wing bone sits, used to
        /// mirror the wing lift.
        /// </summary>
        readonly float[] wingSide = new float[2];
        readonly Vector3 hipLocal;
        /// <summary>
        /// Index (0 = x, 1 = y, 2 = z) of the largest component of toeLocal; PoseLeg shrinks this
        /// axis when the toes curl.
        /// </summary>
        readonly int[] toeAxis = new int[2];
        readonly float hipHeight;
        /// <summary>
        /// Stays 0.07 unless the mesh gives a belly height between 0.01 and hipHeight.
        /// </summary>
        readonly float bellyHeight = 0.07f;
        readonly float legLength, neckLength, jointHeight;
        readonly List<Material> materials = new();
        /// <summary>
        /// Called everywhere as groundY(x, -z), with Unity's z negated.
        /// </summary>
        readonly Func<float, float, float> groundY;
        readonly float size;
        /// <summary>
        /// Per-leg state that persists across frames, indexed like the bone arrays (0 = L, 1 = R).
        /// </summary>
        readonly Foot[] feet = { new Foot(), new Foot() };
        /// <summary>
        /// Per-frame scratch values, reused rather than allocated.
        /// </summary>
        readonly Vector3[] restTipWorld = new Vector3[2];
        readonly float[] error = new float[2];

        /// <summary>
        /// The last active renderer without the LOD1 suffix. When null, the mesh measurements are
        /// skipped, Wings stays null and GroundClearance returns NaNs.
        /// </summary>
        SkinnedMeshRenderer nearRenderer;
        Material nearMaterial;
        /// <summary>
        /// False until the first Update, which snaps the drawn position to the sim.
        /// </summary>
        bool started;
        Vector3 drawnPosition, drawnVelocity;
        Vector3 smoothedForward = Vector3.forward;
        /// <summary>
        /// phase counts gait cycles: its fractional part is leg 0's place in the stride, and leg 1
        /// runs half a cycle later.
        /// </summary>
        float time, startle, flapPhase, phase, crouch, lean, bob, stance, clearance, hold;
        float frequency = 1.5f, duty = 0.7f;
        float bobWeight, runWeight, spread, beat, lastCrouch;
        bool moving, wasAirborne;
        float pecking, lastPeckSignal, alertness, sitting, crowWeight, crowSyllable;
        /// <summary>
        /// strike -1 means no peck is running. peckSeen is the time the last peck started.
        /// </summary>
        float strike = -1f, peckSeen = -10f;
        /// <summary>
        /// Index of the foot currently raking, or -1.
        /// </summary>
        int raking = -1;
        float lookYaw, lookTilt, lookYawTarget, lookTiltTarget, nextLook, lookYawSpeed, lookTiltSpeed;
        float turnSpeed;
        uint lookSeed;
        /// <summary>
        /// lastBack is the previous frame's scratch slide, used to find its rate. lastBase is the
        /// previous frame's baseY.
        /// </summary>
        float lastBack, headPhase, lastBase;

        /// <summary>
        /// Belly sample offsets (along forward, across right) in model units: centre, front, back,
        /// both sides and four diagonals.
        /// </summary>
        static readonly (float along, float across)[] BellyPoints =
        {
            (0f, 0f), (0.09f, 0f), (-0.09f, 0f), (0f, 0.06f), (0f, -0.06f),
            (0.065f, 0.042f), (0.065f, -0.042f), (-0.065f, 0.042f), (-0.065f, -0.042f),
        };

        /// <summary>
        /// Throws InvalidOperationException when the prefab, texture, material, any named bone or
        /// any listed mesh is missing. A failure while building the wings is only logged.
        /// </summary>
        public ChickenVisual(Torlavex.World.ModelLibrary.AnimalModel asset, Transform parent,
                             Func<float, float, float> groundY, int index,
                             ChickenLook look, bool startWingsOnly = false)
        {
            this.groundY = groundY;
            Look = look;
            if (asset.prefab == null)
                throw new InvalidOperationException(
                    "The chicken model is missing from the model library. Run unity/tools/gb.sh " +
                    "setup with Art/Chicken/pf-chicken.glb present.");
            if (asset.texture == null)
                throw new InvalidOperationException(
                    "The chicken painting (Art/Chicken/pf-chicken-feathers.png) is missing from " +
                    "the model library. Run unity/tools/gb.sh setup.");
            Root = UnityEngine.Object.Instantiate(asset.prefab, parent);
            Root.name = $"Chicken {index} ({look.Name})";
            Torlavex.MotionWatch.Add(Root, 0.4f, "chicken");

            // Walks every descendant, inactive ones included, on each call; the first transform
            // with the exact name wins, otherwise it throws.
            Transform Bone(string boneName)
            {
                foreach (var t in Root.GetComponentsInChildren<Transform>(true))
                    if (t.name == boneName) return t;
                throw new InvalidOperationException(
                    $"The chicken skeleton has no bone '{boneName}'. Re-export pf-chicken.glb.");
            }
            // World to model space, so measured values are in unscaled model units; Update
            // multiplies them by size. Usable only after model is assigned below.
            Vector3 Local(Vector3 world) => model.InverseTransformPoint(world);

            // Update writes every bone itself, so any Animator in the clone is switched off.
            foreach (var animator in Root.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;
            model = Root.transform;
            body = Bone("body");
            neck1 = Bone("neck1");
            neck2 = Bone("neck2");
            head = Bone("head");
            tail = Bone("tail");
            for (var i = 0; i < 2; i++)
            {
                var name = i == 0 ? "L" : "R";
                wing[i] = Bone("wing." + name);
                wingTip[i] = Bone("wing_tip." + name);
                thigh[i] = Bone("thigh." + name);
                shank[i] = Bone("shank." + name);
                foot[i] = Bone("foot." + name);
            }
            // Includes Root itself, but Update never restores the model transform from this table.
            foreach (var t in Root.GetComponentsInChildren<Transform>(true))
                rest[t] = (t.localPosition, t.localRotation, t.localScale);
            headLocal = Local(head.position);
            headInModel = Quaternion.Inverse(model.rotation) * head.rotation;
            // Midpoint of the two thighs; its y becomes hipHeight, the standing hip height used
            // for belly and squat.
            hipLocal = (Local(thigh[0].position) + Local(thigh[1].position)) * 0.5f;
            hipHeight = hipLocal.y;
            for (var i = 0; i < 2; i++) wingSide[i] = Local(wing[i].position).x >= 0 ? 1f : -1f;
            // Moves each thigh's rest position onto the shared hip z, keeping its own x and y. For
            // example, thighs at z 0.01 and -0.01 both rest at z 0.
            for (var i = 0; i < 2; i++)
            {
                var restHip = Local(thigh[i].position);
                var restHipParent = thigh[i].parent.InverseTransformPoint(
                    model.TransformPoint(new Vector3(restHip.x, restHip.y, hipLocal.z)));
                var (_, rot, scale) = rest[thigh[i]];
                rest[thigh[i]] = (restHipParent, rot, scale);
            }
            // Neck length along neck1, neck2 and head; it caps how far the head may be pushed past
            // the IK result.
            neckLength = Vector3.Distance(Local(neck1.position), Local(neck2.position)) +
                         Vector3.Distance(Local(neck2.position), Local(head.position));
            // The shorter of the two legs, measured thigh to shank to foot.
            legLength = float.PositiveInfinity;
            for (var i = 0; i < 2; i++)
                legLength = Mathf.Min(legLength,
                    Vector3.Distance(Local(thigh[i].position), Local(shank[i].position)) +
                    Vector3.Distance(Local(shank[i].position), Local(foot[i].position)));
            size = look.Size;
            var meshes = Root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (asset.material == null)
                throw new InvalidOperationException(
                    "The chicken material is missing from the model library. Run unity/tools/" +
                    "gb.sh setup.");
            // Only the renderer named "Chicken" plus look.Body and its LOD1 twin stay active. Each
            // gets its own material copy, so ApplyTo tints this bird alone.
            var wantVariant = "Chicken" + look.Body;
            var kept = new List<Renderer>();
            for (var i = 0; i < asset.rendererNames.Length; i++)
            {
                var rName = asset.rendererNames[i];
                var r = meshes.FirstOrDefault(m => m.name == rName);
                if (r == null)
                    throw new InvalidOperationException(
                        $"The chicken model has no mesh '{rName}'. Re-export pf-chicken.glb and run setup.");
                // A replacement mesh from levels is used when one exists at the same index.
                if (asset.levels != null && i < asset.levels.Length && asset.levels[i] != null)
                    r.sharedMesh = asset.levels[i];
                var active = r.name == wantVariant || r.name == wantVariant + "LOD1";
                r.gameObject.SetActive(active);
                if (!active) continue;
                var mat = new Material(asset.material) { name = $"Chicken {index}" };
                mat.SetTexture("_FaceMap", asset.texture);
                mat.SetFloat("_Textured", 1f);
                look.ApplyTo(mat);
                materials.Add(mat);
                r.sharedMaterials = new[] { mat };
                r.skinnedMotionVectors = Wildlife.MotionVectors;
                r.motionVectorGenerationMode = Wildlife.MotionVectors
                    ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                r.updateWhenOffscreen = false;
                // Culling uses this fixed box, because updateWhenOffscreen is off.
                r.localBounds = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.8f, 1.0f));
                kept.Add(r);
                if (!r.name.EndsWith("LOD1", StringComparison.Ordinal)) { nearRenderer = r; nearMaterial = mat; }
            }

            var near = kept.Where(r => !r.name.EndsWith("LOD1", StringComparison.Ordinal)).ToArray();
            var coarse = kept.Where(r => r.name.EndsWith("LOD1", StringComparison.Ordinal)).ToArray();

            // With coarse meshes, the near mesh shows above 5% of screen height and the coarse one
            // down to 0.03%. Without them, the near mesh is used down to 0.03%.
            var group = Root.AddComponent<LODGroup>();
            group.fadeMode = LODFadeMode.CrossFade;
            group.animateCrossFading = true;
            group.SetLODs(coarse.Length > 0
                ? new[] { new LOD(0.05f, near), new LOD(0.0003f, coarse) }
                : new[] { new LOD(0.0003f, near) });

            // Resting contact, read off the near mesh in its bind pose: the
            // foremost low vertex near each foot joint is that foot's toe tip,
            // the lowest vertex above the shanks is the belly, and the
            // foremost vertex at head height is the beak.
            var toeTip = new Vector3[2];
            var hasToe = new bool[2];
            var beak = headLocal;
            // Foot joints at rest in model space; toe vertices are sorted between them by x.
            var jointL = Local(foot[0].position);
            var jointR = Local(foot[1].position);
            if (nearRenderer != null)
            {
                // BakeMesh with scale applied gives renderer-local vertices, which are carried to
                // world and then to model space.
                var baked = new Mesh();
                nearRenderer.BakeMesh(baked, true);
                var toWorld = nearRenderer.transform.localToWorldMatrix;
                var shankTop = Mathf.Max(Local(shank[0].position).y, Local(shank[1].position).y);
                var lowestBelly = float.PositiveInfinity;
                foreach (var v in baked.vertices)
                {
                    var p = Local(toWorld.MultiplyPoint3x4(v));
                    // Only vertices above the higher shank top count toward the belly.
                    if (p.y > shankTop) lowestBelly = Mathf.Min(lowestBelly, p.y);
                    // Starts at the head point, so if no vertex lies within 0.03 of head height
                    // and further forward, the beak is the head itself.
                    if (p.y > headLocal.y - 0.03f && p.z > beak.z) beak = p;
                    // Toe candidates lie below 0.02, go to the joint nearer in x, and must be
                    // within 0.04 of it in x; the most forward one wins.
                    if (p.y > 0.02f) continue;
                    var side = Mathf.Abs(p.x - jointL.x) < Mathf.Abs(p.x - jointR.x) ? 0 : 1;
                    var joint = side == 0 ? jointL : jointR;
                    if (Mathf.Abs(p.x - joint.x) > 0.04f) continue;
                    if (!hasToe[side] || p.z > toeTip[side].z)
                    {
                        toeTip[side] = p;
                        hasToe[side] = true;
                    }
                }
                if (float.IsFinite(lowestBelly) && lowestBelly > 0.01f && lowestBelly < hipHeight)
                    bellyHeight = lowestBelly;
                // If this throws, Wings stays null and the bone-driven wing lift in Update is the
                // only wing motion. The baked mesh is freed either way.
                try
                {
                    Wings = new ChickenWings(model, body,
                        new[] { Local(wing[0].position), Local(wing[1].position) },
                        nearRenderer, baked, nearMaterial, ChickenWings.Chord(look.Body), look.Body,
                        startWingsOnly);
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Chicken {index}: its wings cannot be built, so it flies with folded wings: {ex.Message}");
                }
                ChickenWings.Free(baked);
            }
            beakLocal = head.InverseTransformPoint(model.TransformPoint(beak));

            // Half the mean sideways distance of the joints, at least 0.02. For example, joints at
            // x -0.03 and 0.05 give inner 0.04, so the feet rest at ±0.04.
            var inner = Mathf.Max(0.02f, (Mathf.Abs(jointL.x) + Mathf.Abs(jointR.x)) * 0.5f);
            var restZ = (jointL.z + jointR.z) * 0.5f;
            jointHeight = (jointL.y + jointR.y) * 0.5f;
            for (var i = 0; i < 2; i++)
            {
                var joint = i == 0 ? jointL : jointR;
                // The joint with the smaller x takes -inner; when the two x values are equal, the
                // left joint does.
                var line = (i == 0 ? jointL.x <= jointR.x : jointR.x < jointL.x) ? -inner : inner;
                restJoint[i] = new Vector3(line, jointHeight, restZ);
                // Without a toe vertex, the toe is assumed 0.045 forward and low enough to end
                // 0.004 above the ground.
                var toe = hasToe[i] ? toeTip[i] - joint : new Vector3(0f, -jointHeight + 0.004f, 0.045f);
                var toeFlat = new Vector3(toe.x, 0f, toe.z);
                // Turns the toe's horizontal direction onto +z, so every foot points straight
                // ahead at rest. The foot rotation and restTip both take it.
                var straighten = toeFlat.sqrMagnitude > 1e-6f
                    ? Quaternion.FromToRotation(toeFlat.normalized, Vector3.forward)
                    : Quaternion.identity;
                footInModel[i] = straighten * (Quaternion.Inverse(model.rotation) * foot[i].rotation);
                // Stored per unit of foot scale; PoseLeg scales it back up by the shank's lossy
                // scale.
                toeLocal[i] = Quaternion.Inverse(foot[i].rotation) * model.TransformVector(toe) /
                              Mathf.Max(1e-6f, foot[i].lossyScale.x);
                restTip[i] = restJoint[i] + straighten * toe;
                var axis = toeLocal[i];
                // Ties go to the later axis. For example, a toe of (0.01, -0.02, 0.04) gives axis
                // 2.
                toeAxis[i] = Mathf.Abs(axis.x) > Mathf.Abs(axis.y) && Mathf.Abs(axis.x) > Mathf.Abs(axis.z) ? 0 :
                    Mathf.Abs(axis.y) > Mathf.Abs(axis.z) ? 1 : 2;
            }

            // A different seed per index, so birds look around out of step. The long product is
            // cut to its low 32 bits.
            lookSeed = (uint)(index * 2654435761L + 12345L);
        }

        /// <summary>
        /// Exponential approach with seconds as the time constant, so the result does not depend on
        /// how a span of time is split into frames. For example, from 0 toward 1 with dt 0.1 and
        /// seconds 0.1 it gives 0.632.
        /// </summary>
        static float Ease(float current, float target, float dt, float seconds) =>
            current + (target - current) * (1f - Mathf.Exp(-dt / Mathf.Max(1e-4f, seconds)));

        /// <summary>
        /// Result lies in [0, 1) for negative x too: Frac(-0.25) is 0.75.
        /// </summary>
        static float Frac(float x) => x - Mathf.Floor(x);
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        // Deterministic per-bird stream.
        float Random01()
        {
            // A linear congruential step. The top 24 bits divided by 2^24 give a value in [0, 1)
            // that is never exactly 1.
            lookSeed = lookSeed * 1664525u + 1013904223u;
            return (lookSeed >> 8) / 16777216f;
        }

        /// <summary>
        /// dogPosition null means no dog. night scales drowsiness when sitting. rock is the perch
        /// surface height and is read only while perched.
        /// </summary>
        public void Update(ChickenState state, float deltaTime, Vector3? dogPosition, float dogSpeed,
                           float night = 0f, Func<float, float, float> rock = null)
        {
            // Clamped to 0..0.1 s, so one long frame cannot throw the eases and swings far.
            var dt = Mathf.Clamp(deltaTime, 0f, 0.1f);
            time += dt;
            // Every later bone change is applied on top of the rest pose, so this must run first.
            foreach (var (t, r) in rest)
                if (t != model) { t.SetLocalPositionAndRotation(r.pos, r.rot); t.localScale = r.scale; }

            var sim = Torlavex.World.SiteFrame.ToUnity(state.position.x, 0f, state.position.y);
            var simVelocity = Torlavex.World.SiteFrame.ToUnity(state.velocity.x, 0f, state.velocity.y);
            var simForward = Torlavex.World.SiteFrame.ToUnity(state.forward.x, 0f, state.forward.y);
            // Snaps on the first frame, or when the drawn bird is more than 1 m off horizontally.
            // Clearing feet.set makes them replant at rest.
            if (!started || Flat(sim - drawnPosition).sqrMagnitude > 1f)
            {
                drawnPosition = sim;
                drawnVelocity = simVelocity;
                if (simForward.sqrMagnitude > 0.01f) smoothedForward = simForward.normalized;
                turnSpeed = 0f;
                started = true;
                foreach (var f in feet) f.set = false;
            }
            else
            {
                // Velocity eases in with a 0.1 s constant, position integrates and is pulled
                // toward the sim at rate 6 per second, and lag is capped. For example, with size 1
                // a lag of 0.3 is cut to 0.2.
                drawnVelocity = Vector3.Lerp(drawnVelocity, simVelocity, 1f - Mathf.Exp(-dt / 0.1f));
                drawnPosition += drawnVelocity * dt;
                drawnPosition += (sim - drawnPosition) * (1f - Mathf.Exp(-dt * 6f));
                var lag = sim - drawnPosition;
                if (lag.magnitude > 0.2f * size) drawnPosition = sim - lag.normalized * 0.2f * size;
            }

            // The crow window runs from 1.2 s before the crow to 0.5 s after it ends. During it,
            // or while sitting, the heading holds.
            var crowing = state.crowLength > 0f && state.crowAt > -1.2f && state.crowAt < state.crowLength + 0.5f;
            var turnTarget = simForward.sqrMagnitude > 0.01f && sitting < 0.5f && !crowing
                ? Vector3.SignedAngle(smoothedForward, simForward.normalized, Vector3.up)
                : 0f;
            // The returned value is applied as this frame's turn in degrees, with turnSpeed
            // carrying the ramp between frames.
            var turn = ChickenGait.RampTo(0f, ref turnSpeed, turnTarget, 343.7747f, 3437.7468f, dt);
            if (turn != 0f) smoothedForward = (Quaternion.AngleAxis(turn, Vector3.up) * smoothedForward).normalized;
            var forward = smoothedForward;
            var right = Vector3.Cross(Vector3.up, forward).normalized;

            // The dog: a fast dog within a few metres is an event they react to once.
            if (dogPosition is { } d && dogSpeed > 2f &&
                Vector3.Distance(new Vector3(d.x, 0f, d.z), new Vector3(sim.x, 0f, sim.z)) < 2.5f &&
                startle <= 0f)
                startle = 0.55f;

            // Startle: a quick heave straight up, landing straight back down.
            var startleLift = 0f;
            // Counts down 0.55 s. The lift is a half sine, peaking at 0.22 × size halfway through,
            // when startle is 0.275. A new startle can only begin after this one has run out.
            if (startle > 0f)
            {
                startle -= dt;
                startleLift = Mathf.Sin(Mathf.Clamp01(1f - startle / 0.55f) * Mathf.PI) * 0.22f * size;
            }

            // Flying also covers a startle hop higher than 0.02.
            var flying = state.flapping || (!state.perched && state.height > 0.05f) ||
                         startleLift > 0.02f;
            // The crow sit lasts from 0.45 s before the crow to 0.1 s after it. The clap is a
            // separate earlier window and is never taken in flight.
            var wantCrowSit = state.crowLength > 0f && !flying &&
                              state.crowAt > -0.45f && state.crowAt < state.crowLength + 0.1f;
            var crowClap = state.crowLength > 0f && state.crowClap &&
                           !flying && state.crowAt > -ClapFrom && state.crowAt < -ClapTo;
            // The crow pose comes in faster (0.1 s) than it leaves (0.18 s).
            crowWeight = Ease(crowWeight, wantCrowSit ? 1f : 0f, dt, wantCrowSit ? 0.1f : 0.18f);
            crowSyllable = Ease(crowSyllable, wantCrowSit ? state.crowVoice : 0f, dt, 0.05f);
            // Sitting is wanted only when the sim velocity is zero and the bird is not flying,
            // startled, crowing or clapping. The target is then the larger of sit and drowse ×
            // night, rounded at 0.5 to 0 or 1.
            var wantSit = !flying && state.velocity.sqrMagnitude < 0.0001f && startle <= 0f &&
                          !wantCrowSit && !crowClap
                ? Mathf.Max(state.sit, state.drowse * night)
                : 0f;
            sitting = Ease(sitting, wantSit >= 0.5f ? 1f : 0f, dt, wantSit >= 0.5f ? SitDown : StandUp);
            // Even a slight squat blocks scratching, and below it blocks pecking.
            var squatted = sitting > 0.02f;
            var scratching = state.scratch > 0f && !flying && !squatted;
            // A foot of -1 marks no scratch; the scratch fields drive body slide, foot rake, peck
            // and gaze.
            var scratch = scratching ? ChickenGait.ScratchAt(state.scratch) : new ChickenGait.Scratch { foot = -1 };
            raking = scratch.foot;
            // The body slides back as the foot rakes; the feet are told the
            // same amount so the standing toes stay put.
            var scratchBack = scratch.back * size;
            // Removes the rate of the scratch slide along forward, so travel matches how the body
            // really moves. Standing feet then see no motion from the rake.
            var travel = Flat(drawnVelocity) - forward * (dt > 0f ? (scratchBack - lastBack) / dt : 0f);
            lastBack = scratchBack;
            var speed = travel.magnitude;
            var heading = speed > 0.001f ? travel / speed : forward;

            // The bird also counts as running at speeds above 1.2.
            var running = state.running || speed > 1.2f;
            var gait = ChickenGait.For(speed, running, size);
            var wasMoving = moving;
            // Hysteresis: walking starts above 0.05 and stops below 0.03. It never happens in
            // flight or during a rake.
            moving = !flying && raking < 0 && speed > (moving ? 0.03f : 0.05f);
            frequency = Ease(frequency, gait.frequency, dt, 0.05f);
            duty = Ease(duty, gait.duty, dt, 0.12f);
            // Ground covered during one stance, with frequency floored at 0.3. For example, speed
            // 0.3, duty 0.7 and frequency 1.5 give 0.14.
            stance = speed * duty / Mathf.Max(0.3f, frequency);
            clearance = Ease(clearance, gait.clearance, dt, 0.12f);
            lean = Ease(lean, moving && !scratching ? gait.lean : 0f, dt, 0.25f);
            bob = Ease(bob, moving ? gait.bob : 0f, dt, 0.2f);
            runWeight = Ease(runWeight, running && moving ? 1f : 0f, dt, 0.15f);
            var cycles = speed / (2f * Mathf.Max(0.3f, frequency)); // cycles per second
            // While travelling, hold eases toward gait.hold, capped at 0.075 × size ÷ cycles. For
            // example, size 1 at 0.5 cycles gives a cap of 0.15.
            hold = Ease(hold, cycles > 1e-4f ? Mathf.Min(gait.hold, 0.075f * size / cycles) : gait.hold, dt, 0.12f);
            if (moving && !wasMoving)
            {
                // Start the cycle with the foot that is behind.
                var firstAhead = feet[0].set && feet[1].set &&
                                 Vector3.Dot(feet[0].tip - feet[1].tip, heading) > 0f ? 1 : 0;
                // Foot i's place in the stride is Frac(phase + 0.5i), so a phase just past duty
                // lifts foot 0 next, and duty - 0.5 lifts foot 1. Clearing cycle lets either foot
                // lift at once.
                phase = duty - 0.5f * firstAhead + 0.001f;
                feet[0].cycle = feet[1].cycle = long.MinValue;
            }
            if (moving) phase += frequency * dt;
            // Wrapping keeps float precision. Stored cycle numbers shift by the same 1000, so
            // crest comparisons still match.
            if (phase > 1000f)
            {
                phase -= 1000f;
                foreach (var f in feet)
                    if (f.cycle != long.MinValue) f.cycle -= 1000;
            }
            // Head bobbing is for walking only: it fades when running, scratching or stopped.
            bobWeight = Ease(bobWeight, moving && !running && !scratching ? 1f : 0f, dt, 0.1f);

            // The peck signal counts only for an idle standing bird.
            var peck = flying || moving || state.perched || squatted || wantCrowSit || crowing
                ? 0f
                : state.peck;
            // A crow cancels any strike and moves peckSeen far back, so pecking eases to 0.
            if (crowing) (strike, peckSeen) = (-1f, -100f);
            // A strike starts when the signal rises through 0.6 and none is running; it lasts 0.19
            // s.
            if (peck >= 0.6f && lastPeckSignal < 0.6f && strike < 0f)
                (strike, peckSeen) = (0f, time);
            lastPeckSignal = peck;
            pecking = Ease(pecking, time - peckSeen < 0.6f ? 1f : 0f, dt, 0.08f);
            var strikeDip = 0f;
            if (strike >= 0f)
            {
                strikeDip = ChickenGait.Peck(strike);
                strike += dt;
                if (strike > 0.19f) strike = -1f;
            }
            // A running peck's dip is scaled by pecking, and a scratch's own peck is used when it
            // is larger.
            strikeDip = Mathf.Max(strikeDip * pecking, scratch.peck);
            var lookDown = Mathf.Max(pecking, scratch.lookDown);
            var glance = Mathf.Max(scratch.glance, Mathf.Clamp01(peck / 0.15f) * (1f - pecking));

            // Hip height over the joints by Pythagoras on a shortened leg and half the stride. For
            // example, reach 0.188 and half stride 0.05 give about 0.181 above the joint height.
            var legReach = legLength * size * (running ? 0.9f : 0.94f);
            var halfStride = Mathf.Max(0f, (moving ? gait.stanceLength : 0f) * 0.5f - 0.015f * size);
            var pelvisHeight = jointHeight * size + Mathf.Sqrt(
                Mathf.Max(0f, legReach * legReach - halfStride * halfStride));
            // Rock footing applies only while perched. rockLift is how far the lowest planted
            // foot's ground lies below last frame's base.
            var footing = state.perched ? rock : null;
            var rockLift = 0f;
            if (footing != null)
                for (var i = 0; i < 2; i++)
                    if (feet[i].set && !feet[i].swinging)
                        rockLift = Mathf.Max(rockLift, lastBase - (feet[i].tip.y - restTip[i].y * size));
            // The body drops so the hips can reach the planted feet, by at least BellyPress ×
            // size, plus a small dip while looking down and the sim's crouch.
            var belly = Mathf.Max(BellyPress * size, hipHeight * size + rockLift - pelvisHeight) +
                        0.015f * lookDown * size;
            belly += state.crouch * CrouchDepth * hipHeight * size;
            // In flight the crouch eases back to zero.
            crouch = Ease(crouch, flying ? 0f : belly, dt, state.crouch > 0f ? 0.06f : 0.15f);
            var bobOffset = 0f;
            var sway = 0f;
            if (moving || bob > 0.0001f)
            {
                // The bob repeats twice per cycle, once per step, with a different start for
                // running. The side sway repeats once per cycle.
                var start = running ? duty * 0.5f : (duty - 0.5f) * 0.5f;
                bobOffset = -bob * Mathf.Cos(4f * Mathf.PI * (phase - start));
                sway = 2f * bobWeight * Mathf.Cos(2f * Mathf.PI * (phase - duty * 0.5f));
            }
            // The body centre slides back along the scratch; ground is read under that point.
            var centre = drawnPosition - forward * (scratch.back * size);
            var baseY = groundY(centre.x, -centre.z) + state.height;
            // Off a perch this is the terrain. On a perch without rock it is flat baseY. With rock
            // it is the rock height clamped to within RockFootReach of baseY, and baseY when the
            // rock value is not finite.
            float FootGround(Vector3 wv)
            {
                if (!state.perched) return groundY(wv.x, -wv.z);
                if (footing == null) return baseY;
                var f = footing(wv.x, -wv.z);
                return float.IsFinite(f) ? Mathf.Clamp(f, baseY - RockFootReach, baseY + RockFootReach) : baseY;
            }
            // Puts a toe tip at the ground plus its standing height above it.
            Vector3 OnGround(Vector3 tipw, int side) =>
                new Vector3(tipw.x, FootGround(tipw) + restTip[side].y * size, tipw.z);
            // Pitch that follows the rock slope over FootLength behind the tip, clamped to ±30°;
            // always 0 when no rock is in use.
            float RestPitch(Vector3 tip, Vector3 towards) => footing == null ? 0f :
                Mathf.Clamp(Mathf.Atan2(FootGround(tip - Flat(towards).normalized * (FootLength * size)) -
                    FootGround(tip), FootLength * size) * Mathf.Rad2Deg, -30f, 30f);
            // Stored after rockLift has been found, so rockLift above uses the previous frame's
            // base.
            lastBase = baseY;

            // A sitting bird on rock rests its belly on the highest of a few
            // points under it.
            var bellyGround = footing != null && sitting > 0f ? float.MinValue : 0f;
            if (footing != null && sitting > 0f)
                foreach (var (along, across) in BellyPoints)
                    bellyGround = Mathf.Max(bellyGround,
                        FootGround(centre + forward * (along * size) + right * (across * size)) - baseY);
            // Lowers the body until the belly rests on its contact height, less any crouch and any
            // raised rock under it, scaled by how far the bird has sat.
            var squat = sitting * Mathf.Max(0f, (bellyHeight + BellyPress + SitSettle) * size - crouch - bellyGround);
            // The model sits on the ground plus sim height, raised by the startle hop and bob,
            // lowered by crouch and squat, and faces the smoothed heading.
            model.SetPositionAndRotation(
                new Vector3(centre.x, baseY + startleLift - crouch - squat + bobOffset, centre.z),
                Quaternion.LookRotation(forward, Vector3.up));
            model.localScale = Vector3.one * size;
            // Reports a point 0.2 × size above the model, with 0.5 × size, to the vegetation
            // occlusion system each frame.
            Torlavex.Vegetation.VegetationOcclusion.NoteMover(
                model.position + Vector3.up * (0.2f * size), 0.5f * size);
            var pelvis = model.TransformPoint(hipLocal);
            // Body pitch turns about the pelvis. Sitting removes all of it except the lean back
            // for a crow.
            body.RotateAround(pelvis, right,
                (lean + 20f * lookDown + 18f * strikeDip + 10f * scratch.glance - 6f * alertness) *
                (1f - sitting) - 14f * crowWeight);
            // The side roll uses the left rest joint's side, so its sign matches the model.
            body.RotateAround(pelvis, forward, -Mathf.Sign(restJoint[0].x) * sway);

            // # Gait
            for (var i = 0; i < 2; i++)
            {
                // Where each toe would stand under the current body. Feet are reset there when
                // unset, or on the first frame after flight.
                restTipWorld[i] = OnGround(model.TransformPoint(restTip[i]), i);
                if (!feet[i].set || wasAirborne)
                {
                    feet[i].tip = restTipWorld[i];
                    feet[i].heading = forward;
                    feet[i].swinging = false;
                    feet[i].pitch = 0f;
                    feet[i].set = true;
                }
                // Horizontal distance from rest, plus 1 when the foot heading is more than 25°
                // off. A twisted foot therefore always counts as stray.
                error[i] = Flat(restTipWorld[i] - feet[i].tip).magnitude +
                           (Vector3.Angle(feet[i].heading, forward) > 25f ? 1f : 0f);
            }
            for (var i = 0; i < 2; i++)
            {
                var f = feet[i];
                var other = feet[1 - i];
                // In flight the legs tuck to a fixed point above the rest joints. Clearing set
                // makes them replant on landing.
                if (flying)
                {
                    // Legs tucked under the body.
                    var tuck = model.TransformPoint(restJoint[i] + new Vector3(0f, hipHeight * 0.45f, -0.03f));
                    PoseLeg(i, tuck, forward, 50f, true);
                    f.set = false;
                    continue;
                }
                // tf is this foot's place in its cycle. crest is the cycle number, so each foot
                // lifts at most once per cycle.
                var tf = Frac(phase + 0.5f * i);
                var crest = (long)Mathf.Floor(phase + 0.5f * i);
                if (!f.swinging && raking != i)
                {
                    var swingTime = 0f;
                    var settle = false;
                    if (moving)
                    {
                        // When walking, a foot lifts after duty if it has not lifted this cycle
                        // and the other foot is planted (running allows both up). Otherwise it
                        // takes a catch-up step when it trails rest by more than half a stance
                        // plus 0.04 × size.
                        if (tf >= duty && f.cycle != crest && (!other.swinging || running))
                            swingTime = (1f - tf) / frequency;
                        else if (!other.swinging &&
                                 Vector3.Dot(restTipWorld[i] - f.tip, heading) > stance * 0.5f + 0.04f * size)
                            swingTime = (1f - duty) / frequency;
                        if (swingTime > 0f) f.cycle = crest;
                    }
                    else if (!other.swinging && raking < 0 && sitting < 0.3f && time - other.landed > 0.05f &&
                             error[i] > 0.018f * size && error[i] >= error[1 - i] - 0.005f)
                    {
                        // A standing bird steps a stray foot back under itself.
                        swingTime = 0.17f * Mathf.Sqrt(size);
                        settle = true;
                    }
                    if (swingTime > 0f)
                    {
                        f.swinging = true;
                        f.settle = settle;
                        f.u = 0f;
                        // Even a very short swing takes at least 0.06 s.
                        f.rate = 1f / Mathf.Max(0.06f, swingTime);
                        f.from = f.tip;
                        f.fromHeading = f.heading;
                        f.fromPitch = f.pitch;
                    }
                }

                Vector3 target, footHeading;
                float pitch;
                if (f.swinging)
                {
                    // u runs from 0 to 1. The walking landing point lies half a stance ahead of
                    // rest, plus the travel expected before touchdown.
                    f.u = Mathf.Min(1f, f.u + dt * f.rate);
                    var remaining = (1f - f.u) / f.rate;
                    var landing = OnGround(moving
                        ? restTipWorld[i] + heading * (stance * 0.5f) + travel * remaining
                        : restTipWorld[i], i);
                    var eased = ChickenGait.MinJerk(f.u);
                    // Settle steps lift only 0.015 × size. Gait steps use the eased clearance.
                    var lift = (f.settle ? 0.015f * size : clearance) * ChickenGait.SwingLift(f.u);
                    target = OnGround(Vector3.Lerp(f.from, landing, eased), i) + Vector3.up * lift;
                    pitch = f.settle ? 30f * Mathf.Sin(f.u * Mathf.PI) : ChickenGait.ToeCurl(f.u, f.fromPitch);
                    footHeading = Vector3.Slerp(f.fromHeading, forward, eased).normalized;
                    // At touchdown the foot plants exactly at the landing point, facing forward,
                    // and records the time.
                    if (f.u >= 1f)
                    {
                        f.swinging = false;
                        f.tip = landing;
                        f.heading = forward;
                        f.landed = time;
                        target = landing;
                        pitch = 0f;
                    }
                }
                else if (raking == i)
                {
                    // The raking foot moves from its planted tip by the scratch's forward and up
                    // offsets.
                    target = OnGround(f.tip + forward * (scratch.footForward * size), i) +
                             Vector3.up * (scratch.footUp * size);
                    pitch = scratch.toes;
                    footHeading = f.heading;
                }
                else
                {
                    // A planted foot keeps its x and z and is held to the ground. When walking,
                    // its pitch rolls off over the last 0.12 of stance; for example, duty 0.7 and
                    // tf 0.64 give an input of 0.5.
                    f.tip = OnGround(f.tip, i);
                    target = f.tip;
                    footHeading = f.heading;
                    pitch = moving
                        ? ChickenGait.RollOff(Mathf.Clamp01((tf - (duty - 0.12f)) / 0.12f))
                        : Ease(f.pitch, RestPitch(target, footHeading), dt, 0.05f);
                }
                f.pitch = pitch;
                PoseLeg(i, target, footHeading, pitch, false);
            }
            // Next frame, feet that were tucked in flight snap back to rest.
            wasAirborne = flying;

            // # Head
            var facing = Quaternion.LookRotation(forward, Vector3.up);
            // The head's rest point is rebuilt from centre. It takes half the crouch, the full
            // squat, and a small dip while bobbing.
            var headRest = new Vector3(centre.x, 0f, centre.z) + forward * (headLocal.z * size) +
                           right * (headLocal.x * size);
            headRest.y = baseY + startleLift - crouch * 0.5f - squat + headLocal.y * size - 0.012f * size * bobWeight;
            // The head offset from the gait applies only by bobWeight, that is, when walking.
            headPhase = ChickenGait.HeadPhase(phase, duty, hold);
            var headAt = headRest + forward * (bobWeight * ChickenGait.HeadOffset(headPhase, cycles, hold, 0.02f * size));
            headAt += runWeight * size * (forward * 0.05f - Vector3.up * 0.045f) +
                      glance * size * (forward * 0.012f - Vector3.up * 0.015f);
            // Alertness lifts the head, except while the bird is looking down.
            alertness = Ease(alertness, state.alert, dt, 0.15f);
            headAt += alertness * (1f - lookDown) * size * (Vector3.up * 0.035f + forward * 0.006f);
            // A sitting bird that is not alert drops and draws back its head, more so at night.
            var drowse = sitting * (1f - alertness) * (1f + 0.6f * night);
            headAt += size * (drowse * (-Vector3.up * 0.028f - forward * 0.018f) +
                              crowWeight * (Vector3.up * 0.055f + forward * 0.03f) +
                              crowSyllable * crowWeight * (Vector3.up * 0.012f + forward * 0.006f));
            // An idle bird turns its head to look around now and then.
            var idle = !moving && !flying && !scratching && lookDown < 0.3f && glance < 0.3f && !wantCrowSit;
            if (idle && time >= nextLook)
            {
                // Yaw goes up to ±40° or ±65° depending on alertness, halved when fully sitting;
                // tilt goes up to ±12°. An idle bird that is not alert and not sitting looks again
                // after 0.5 to 1.8 s, and looks much less often when sitting at night.
                lookYawTarget = (Random01() * 2f - 1f) * Mathf.Lerp(40f, 65f, alertness) * (1f - 0.5f * sitting);
                lookTiltTarget = (Random01() * 2f - 1f) * 12f;
                nextLook = time + Mathf.Lerp(0.5f + 1.3f * Random01(), 0.25f + 0.25f * Random01(), alertness) *
                           (1f + sitting * (1.5f + 4f * night));
            }
            // Anything that is not idle recentres the head and delays the next look by 0.3 s.
            if (!idle)
            {
                lookYawTarget = 0f;
                lookTiltTarget = 0f;
                nextLook = time + 0.3f;
            }
            lookYaw = ChickenGait.RampTo(lookYaw, ref lookYawSpeed, lookYawTarget, float.PositiveInfinity, 12000f, dt);
            lookTilt = ChickenGait.RampTo(lookTilt, ref lookTiltSpeed, lookTiltTarget, float.PositiveInfinity, 3600.0002f, dt);
            var nod = 30f * lookDown + 45f * strikeDip + 25f * glance - 10f * alertness * (1f - lookDown) -
                      (34f + 6f * crowSyllable) * crowWeight + 10f * night * sitting;
            // Applied in order: body heading, look yaw, nod, tilt, then the head's rest
            // orientation in the model.
            var headRotation = facing * Quaternion.AngleAxis(lookYaw, Vector3.up) *
                               Quaternion.AngleAxis(nod, Vector3.right) *
                               Quaternion.AngleAxis(lookTilt, Vector3.forward) * headInModel;
            if (lookDown > 0.001f)
            {
                // The beak goes down to the ground just ahead of the body.
                var peckAt = centre + forward * (0.21f * size);
                // Places the head so the beak tip sits 0.07 × size above the ground, dropping to
                // 0.003 × size at full strike. A forward arc of up to 0.05 × size peaks when
                // lookDown is 0.5.
                var onGround = new Vector3(peckAt.x,
                                   FootGround(peckAt) + Mathf.Lerp(0.07f, 0.003f, strikeDip) * size, peckAt.z) -
                               headRotation * (beakLocal * head.lossyScale.x);
                headAt = Vector3.Lerp(headAt, onGround, lookDown) +
                         forward * (0.05f * size * 4f * lookDown * (1f - lookDown));
            }
            // The neck chain reaches as far as it can, then the head is moved the rest of the way,
            // by no more than 10% of the scaled neck length.
            QuadrupedLocomotion.TwoBone(neck1, neck2, head, headAt, Vector3.up + forward * 0.3f);
            var miss = headAt - head.position;
            if (miss.sqrMagnitude > 1e-10f)
                head.position += miss.normalized * Mathf.Min(miss.magnitude, 0.1f * neckLength * size);
            head.rotation = headRotation;

            // # Wings
            var rising = state.crouch >= lastCrouch;
            lastCrouch = state.crouch;
            var spreadTarget = flying || crowClap
                ? 1f
                : 0.6f * (rising ? Mathf.Clamp01(2f * state.crouch) : state.crouch);
            // The wings open faster (0.06 s) than they close (0.12 s).
            spread = Ease(spread, spreadTarget, dt, spreadTarget > spread ? 0.06f : 0.12f);
            beat = Ease(beat, flying || crowClap ? 1f : 0f, dt, 0.06f);
            // The flap phase advances only while beating, and wraps to keep precision.
            if (beat > 0.01f) flapPhase += dt * FlapHz;
            if (flapPhase > 1000f) flapPhase -= 1000f;
            var flap = Frac(flapPhase);
            // The downstroke takes the first 55% of a beat, swinging from 1 to -1, and the
            // upstroke returns over the last 45%. Folding happens only on the upstroke.
            var stroke = flap < 0.55f
                ? Mathf.Cos(flap / 0.55f * Mathf.PI)
                : -Mathf.Cos((flap - 0.55f) / 0.45f * Mathf.PI);
            var fold = flap < 0.55f ? 0f : Mathf.Sin((flap - 0.55f) / 0.45f * Mathf.PI) * UpstrokeFold * beat;
            var raise = SpreadRaise * spread + BeatDegrees * beat * stroke;
            var crouchRaise = flying ? 0f : CrouchRaise * Mathf.Clamp01(state.crouch);
            // The beat raise fades as the wing closes or folds, and the crouch raise is added on
            // top.
            Wings?.Pose(spread, fold, raise * (1f - Mathf.Max(1f - spread, fold)) + crouchRaise);
            // The mesh wings take over as spread goes from 0.06 to 1 at 0.25, and the bone wing
            // lift below fades out the same way.
            var meshWings = Wings != null
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.06f, 0.25f, spread))
                : 0f;
            for (var i = 0; i < 2; i++)
            {
                // Folded wings lift 40° during a ground startle, or 12° scaled by runWeight
                // otherwise.
                var lift = (startle > 0f && !flying ? 40f : 12f * runWeight) * (1f - spread) * (1f - meshWings);
                if (lift < 0.01f) continue;
                wing[i].rotation = Quaternion.AngleAxis(wingSide[i] * lift, model.forward) * wing[i].rotation;
                wingTip[i].rotation = Quaternion.AngleAxis(wingSide[i] * lift * 0.6f, model.forward) * wingTip[i].rotation;
            }
            // The tail tips with running, pecking, looking down and sitting, waves slowly while
            // standing, and yaws with the sway.
            tail.rotation = Quaternion.AngleAxis(
                                -14f * runWeight - strikeDip * 8f - lookDown * 4f + 6f * sitting +
                                Mathf.Sin(time * 1.3f) * 2f * (1f - sitting), model.right) *
                            Quaternion.AngleAxis(sway * 1.5f, Vector3.up) * tail.rotation;
        }

        /// <summary>
        /// Builds the foot's rotation from its flattened heading and pitch. The IK target is the
        /// joint itself when jointGiven, otherwise the tip minus the rotated toe. The thigh is
        /// nudged a quarter of the target's forward offset, up to 0.015 × size, before the two-bone
        /// solve.
        /// </summary>
        void PoseLeg(int i, Vector3 tip, Vector3 footHeading, float pitch, bool jointGiven)
        {
            var rotation = Quaternion.LookRotation(Flat(footHeading).sqrMagnitude > 1e-6f
                ? Flat(footHeading)
                : model.forward, Vector3.up) * Quaternion.AngleAxis(pitch, Vector3.right) *
                    footInModel[i];
            // A curled foot shortens along its toe axis.
            var toeScale = Vector3.one;
            // Pitch 45° or more shortens the toe axis to 0.7. Pitch 0 or below leaves it at 1.
            toeScale[toeAxis[i]] = 1f - 0.3f * Mathf.Clamp01(pitch / 45f);
            var target = jointGiven
                ? tip
                : tip - rotation * Vector3.Scale(toeLocal[i], toeScale) * shank[i].lossyScale.x;
            var lifted = thigh[i].position;
            var clearance1 = Mathf.Clamp(Vector3.Dot(target - lifted, model.forward) * 0.25f,
                -0.015f * size, 0.015f * size);
            thigh[i].position = lifted + model.forward * clearance1;
            QuadrupedLocomotion.TwoBone(thigh[i], shank[i], foot[i], target, -model.forward);
            foot[i].rotation = rotation;
            // Scale is rebuilt from the rest scale each call, so the shortening never builds up
            // over frames.
            foot[i].localScale = Vector3.Scale(rest[foot[i]].scale, toeScale);
        }

        // # Toes
        public Vector3 ToeTip(int i) => foot[i].TransformPoint(toeLocal[i]);

        /// <summary>
        /// True for a planted foot that is neither swinging nor raking.
        /// </summary>
        public bool Standing(int i) => feet[i].set && !feet[i].swinging && raking != i;

        /// <summary>
        /// True while walking at full bob with the head in the held part of its cycle.
        /// </summary>
        public bool HeadHolding => moving && bobWeight > 0.98f && headPhase < hold;

        public Vector3 BeakTip => head.TransformPoint(beakLocal);

        /// <summary>
        /// The toe's height above the ground when standing, at this bird's size.
        /// </summary>
        public float StandingToeHeight(int i) => restTip[i].y * size;

        public float HeelHeight => jointHeight * size;

        /// <summary>
        /// baseY from the last Update: ground under the body centre plus sim height.
        /// </summary>
        public float BaseY => lastBase;

        public float Crouch => crouch;

        // Lowest body vertex above the ground, then each foot joint's height above it.
        public (float, float, float) GroundClearance(Func<float, float, float> under = null)
        {
            // Uses groundY unless another ground function is given; returns three NaNs without a
            // near renderer.
            var ground = under ?? groundY;
            if (nearRenderer == null) return (float.NaN, float.NaN, float.NaN);
            var baked = new Mesh();
            nearRenderer.BakeMesh(baked, true);
            var toWorld = nearRenderer.transform.localToWorldMatrix;
            var shankTop = Mathf.Max(shank[0].position.y, shank[1].position.y);
            var lowest = float.PositiveInfinity;
            foreach (var v in baked.vertices)
            {
                var p = toWorld.MultiplyPoint3x4(v);
                // Vertices below the higher shank are skipped, so legs and feet are left out of
                // the body value; it stays +infinity if none remain.
                if (p.y < shankTop) continue;
                lowest = Mathf.Min(lowest, p.y - ground(p.x, -p.z));
            }
            ChickenWings.Free(baked);
            return (lowest, FootClearance(0), FootClearance(1));

            float FootClearance(int i)
            {
                var p = foot[i].position;
                return p.y - ground(p.x, -p.z);
            }
        }

        /// <summary>
        /// Frees the wings first, then this bird's own material copies, then the clone; the object
        /// must not be updated afterwards.
        /// </summary>
        public void Destroy()
        {
            Wings?.Destroy();
            foreach (var m in materials) ChickenWings.Free(m);
            ChickenWings.Free(Root);
        }

        /// <summary>
        /// Per-leg state: tip is the planted toe, and from, fromHeading and fromPitch hold the
        /// start of a swing. u and rate give swing progress and its speed per second. cycle is the
        /// last gait cycle the foot lifted in, long.MinValue meaning none, and landed is the time
        /// of the last touchdown.
        /// </summary>
        sealed class Foot
        {
            public Vector3 tip;
            public bool swinging;
            public bool settle;
            public float u;
            public float rate;
            public float fromPitch;
            public float pitch;
            public Vector3 from;
            public Vector3 fromHeading;
            public bool set;
            public Vector3 heading = Vector3.forward;
            public float landed = -10f;
            public long cycle = long.MinValue;
        }
    }
}
