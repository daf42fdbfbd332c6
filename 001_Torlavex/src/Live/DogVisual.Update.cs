/*
 * Poses an animated dog each frame from a rig's clips and a per-frame DogState, and sets up her
 * meshes and materials. LoadClips runs first and fills loops, clipRanges and clipReference,
 * sampling each clip onto the bones and resetting them to the rest pose. BarkPeak then samples the
 * bark clip the same way. SetUpRenderers creates the materials and a three-level LODGroup. Update
 * starts every frame from the rest pose, drives locomotion, then layers pose blends, loops and
 * ground tilt before face and actions. The order of calls inside Update matters because each blend
 * lerps from whatever the previous step left on the bones.
 */
namespace Torlavex.Live
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Torlavex;
    using Torlavex.Vegetation;
    using Torlavex.World;
    using static Torlavex.World.ModelLibrary;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Serialization;

    public sealed partial class DogVisual
    {
        #region Posing her

        /// <summary>
        /// Looks up each of the rig's clips by role, falling back to the role's own name. One that is not
        /// there is logged and skipped. Each clip found then has its loop range and starting pose recorded,
        /// and the sit-down and stand-up spans are read from the rig's timing.
        /// </summary>
        private void LoadClips(AnimalModel asset, JObject rig)
        {
            (float, float)? Span(JToken value) => value is JArray array && array.Count == 2 ? ((float)array[0], (float)array[1]) : null;
            // Without a "clips" object every lookup below yields null, so every role ends up
            // logged as missing.
            var clips = rig["clips"] as JObject;

            foreach (var (role, name) in ClipRoles)
            {
                // The rig may map a role to any clip name. Otherwise the tuple's name is used, but
                // only if the rig has a key under that name. If neither exists, resolved is null
                // and the clip counts as missing.
                var resolved = (string)clips?[role] ?? (clips?[name] != null ? name : null);
                var clip = resolved != null ? asset.clips?.FirstOrDefault(c => c != null && c.name == resolved) : null;

                // A zero-length clip is treated as absent, so later code can divide by or wrap
                // around clip.length without guarding.
                if (clip == null || clip.length <= 0f)
                {
                    missingClips.Add(role);
                    Debug.LogError($"Bridge has no '{role}' clip ({resolved ?? "not in the rig metadata"}). Run unity/tools/gb.sh setup; re-export bridge-dog.glb with unity/tools/blender/bridge_acd.py if it persists.");
                    continue;
                }

                loops[role] = clip;
            }

            var timing = rig["clipTiming"] as JObject;

            foreach (var (name, clip) in loops)
            {
                (float, float) range = Span(timing?[name]?["loop"]) ?? (0f, clip.length);
                // Both ends are clamped into the clip. For example, (0.2, 5) on a 3 s clip becomes
                // (0.2, 3).
                range = (Mathf.Clamp(range.Item1, 0f, clip.length), Mathf.Clamp(range.Item2, 0f, clip.length));
                clipRanges[name] = range;

                // Sniff and bark take their reference pose from time 0. Every other clip takes it
                // from the start of its loop.
                clip.SampleAnimation(clipRoot.gameObject, name == SniffClip || name == BarkClip ? 0f : range.Item1);
                clipReference[name] = bones.Select(b => (b.localPosition, b.localRotation)).ToArray();

                // A sampled clip leaves its bones moved. Resetting before the next clip keeps one
                // clip's pose out of another's reference.
                ResetToRest();
            }

            // The sit-down and stand-up spans keep their existing values unless the timing gives a
            // valid pair.
            if (Span(timing?[SitDownClip]?["down"]) is { } down)
            {
                sitDown = down;
            }

            if (Span(timing?[SitDownClip]?["up"]) is { } up)
            {
                standUp = up;
            }
        }

        /// <summary>
        /// The moment within the bark where its jaw is widest, found by sampling the clip — the mouth wants
        /// to reach it ahead of the sound. -1 if the jaw never opens past a few degrees, or there is no bark
        /// or no jaw.
        /// </summary>
        private float BarkPeak()
        {
            // With no bark clip, a zero length or no jaw, the result is -1, which Update reads as
            // having no peak to align to.
            if (!loops.TryGetValue(BarkClip, out var bark) || bark.length <= 0f || jaw == null)
            {
                return -1f;
            }

            // The 4-degree floor means only a jaw opening wider than 4 degrees can be chosen.
            float best = -1f, widest = 4f;

            // The clip is sampled at 60 evenly spaced times. A 1.2 s bark is checked every 0.02 s,
            // and the last check falls at 1.18 s.
            for (int i = 0; i < 60; i++)
            {
                float t = bark.length * i / 60f;
                bark.SampleAnimation(clipRoot.gameObject, t);

                // Openness is measured as the angle from the jaw's rest rotation. Rest must
                // already hold the jaw.
                float open = Quaternion.Angle(jaw.localRotation, rest[jaw].Item2);

                if (open > widest)
                {
                    widest = open;
                    best = t;
                }
            }

            // Sampling left the jaw and other bones at the last sample, so they are put back
            // before returning.
            ResetToRest();
            return best;
        }

        /// <summary>Puts every bone but the model's root back into its rest pose.</summary>
        private void ResetToRest()
        {
            foreach (var (bone, pose) in rest)
            {
                // The model root is skipped so its placement in the world is never undone.
                if (bone != model)
                {
                    bone.SetLocalPositionAndRotation(pose.Item1, pose.Item2);
                }
            }
        }

        /// <summary>
        /// Searches inactive children too and returns the first transform with an exact name match,
        /// or null if there is none.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            foreach (var child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives each of her meshes its material — fur shells, painted coat skin, or the unlit coat — and
        /// sorts them into three levels of detail.
        /// </summary>
        private void SetUpRenderers(AnimalModel asset)
        {
            if (asset.material == null)
            {
                throw new InvalidOperationException("Bridge's fur material is missing from the model library. Run unity/tools/gb.sh setup.");
            }

            // Inactive renderers are included, so meshes listed by the asset are found even while
            // disabled.
            var renderers = Root.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToList();
            // These are screen-relative heights for Unity's LOD levels. LOD0 is used above 9% of
            // screen height, LOD1 down to 2.2%, LOD2 down to 0.04%, and below that she is culled.
            float[] transitions = { 0.09f, 0.022f, 0.0004f };
            var levels = new[] { new List<Renderer>(), new List<Renderer>(), new List<Renderer>() };

            for (int index = 0; index < asset.rendererNames.Length; index++)
            {
                string name = asset.rendererNames[index];
                // Every name the asset lists must exist on the model; one that doesn't exist stops
                // setup with an exception.
                var renderer = renderers.Find(r => r.name == name) ?? throw new InvalidOperationException($"Bridge's model has no mesh '{name}'. Re-export bridge-dog.glb and run setup.");

                // A replacement mesh applies only when the levels array has a non-null entry at
                // the same index.
                if (asset.levels != null && index < asset.levels.Length && asset.levels[index] != null)
                {
                    renderer.sharedMesh = asset.levels[index];
                }

                // Only lit meshes whose name ends in "Fur" take this branch. Unlit fur meshes fall
                // to the final else.
                if (lit && name.EndsWith("Fur", StringComparison.Ordinal))
                {
                    if (FurShellsOff)
                    {
                        // A disabled fur renderer is never added to any LOD level.
                        renderer.enabled = false;
                    }
                    else
                    {
                        // The fur shells reuse the body mesh's painted texture. The candidate
                        // properties are tried in a fixed order, and mainTexture is the last
                        // resort.
                        var body = renderers.Find(r => r.name == "BridgeBody")?.sharedMaterial;
                        var coat = body == null ? null : body.HasProperty("baseColorTexture") ? body.GetTexture("baseColorTexture") : body.HasProperty("_FaceMap") ? body.GetTexture("_FaceMap") : body.mainTexture;

                        if (coat == null)
                        {
                            throw new InvalidOperationException("Bridge's body material has no base colour texture for her coat. Re-export bridge-dog.glb and run setup.");
                        }

                        // Each renderer gets its own copy of the library material, so changing one
                        // never affects the others. The copies are kept in materials.
                        var material = new Material(asset.material) { name = "Bridge coat" };
                        material.SetTexture("_FaceMap", coat);
                        material.SetFloat("_Textured", 1f);
                        material.SetFloat("_PaintedCoat", 1f);
                        material.SetFloat("_AlphaCut", 0.01f);
                        // Fur length follows CoatLength linearly. For example, a CoatLength of 1.5
                        // gives a _FurScale of 0.3.
                        material.SetFloat("_FurScale", 0.2f * CoatLength);
                        material.SetFloat("_Density", 340f);
                        material.SetFloat("_Thickness", 0.98f);
                        material.SetFloat("_Comb", 0.5f);
                        material.SetFloat("_Gravity", 0.1f);
                        material.SetFloat("_Shells", 24f);
                        material.SetFloat("_Plumage", 0f);
                        SetRoan(material);
                        materials.Add(material);

                        renderer.sharedMaterials = new[] { material };
                        renderer.skinnedMotionVectors = Wildlife.MotionVectors && !SkinnedVectorsOff;
                        renderer.motionVectorGenerationMode = Wildlife.MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                        // With updateWhenOffscreen off, the fixed localBounds below are what Unity
                        // culls against, so the bounds must cover every pose.
                        renderer.updateWhenOffscreen = false;
                        renderer.localBounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(3f, 3f, 3f));
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                        // Fur shells exist only in LOD0, so they vanish at the first LOD switch.
                        levels[0].Add(renderer);
                    }
                }
                else if (lit)
                {
                    if (renderer.sharedMaterial == null)
                    {
                        throw new InvalidOperationException($"Bridge's mesh '{name}' has no material. Re-export bridge-dog.glb and run setup.");
                    }

                    // Body meshes and the lids get the painted skin only when their mesh has a
                    // TexCoord6 channel and their first material carries a texture. Otherwise they
                    // keep their imported materials.
                    if (name.StartsWith("BridgeBody", StringComparison.Ordinal) || name == "BridgeLids")
                    {
                        if (renderer.sharedMesh != null && renderer.sharedMesh.HasVertexAttribute(VertexAttribute.TexCoord6))
                        {
                            var shared = renderer.sharedMaterials;
                            var first = shared != null && shared.Length != 0 ? shared[0] : renderer.sharedMaterial;
                            var painting = first == null ? null : first.HasProperty("baseColorTexture") ? first.GetTexture("baseColorTexture") : first.mainTexture;

                            if (painting != null)
                            {
                                var skin = new Material(asset.material) { name = $"Bridge coat skin ({name})" };
                                skin.SetTexture("_FaceMap", painting);
                                skin.SetFloat("_Textured", 1f);
                                skin.SetFloat("_PaintedCoat", 2f);
                                skin.SetFloat("_AlphaCut", 0.01f);
                                skin.SetFloat("_FurScale", 0.2f * CoatLength);
                                skin.SetFloat("_Plumage", 0f);
                                skin.SetFloat("_Density", 340f);
                                SetRoan(skin);
                                // The lids are drawn double-sided, and the body is culled on one
                                // side.
                                skin.SetFloat("_Cull", name == "BridgeLids" ? 0f : 2f);
                                materials.Add(skin);

                                // Only slot 0 is replaced. Any further material slots on the mesh
                                // keep their imported materials.
                                var replaced = new Material[shared.Length];
                                Array.Copy(shared, replaced, shared.Length);
                                replaced[0] = skin;
                                renderer.sharedMaterials = replaced;
                            }
                        }
                    }

                    litRenderers.Add(renderer);
                    renderer.skinnedMotionVectors = Wildlife.MotionVectors && !SkinnedVectorsOff;
                    renderer.motionVectorGenerationMode = Wildlife.MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                    renderer.updateWhenOffscreen = false;
                    renderer.localBounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(3f, 3f, 3f));
                    renderer.shadowCastingMode = ShadowCastingMode.On;

                    // The lids cast no shadow and are shown in LOD0 and LOD1 only.
                    if (name == "BridgeLids")
                    {
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                        levels[0].Add(renderer);
                        levels[1].Add(renderer);
                    }
                    else
                    {
                        // The name suffix picks the level: "LOD2" goes to level 2, "LOD1" to level
                        // 1, and anything else to level 0.
                        levels[name.EndsWith("LOD2", StringComparison.Ordinal) ? 2 : name.EndsWith("LOD1", StringComparison.Ordinal) ? 1 : 0].Add(renderer);
                    }
                }
                else
                {
                    // Unlit meshes each get a coat material with its colours set by Coat.
                    var material = new Material(asset.material) { name = "Bridge " + name };
                    Coat(material);

                    bool face = name.EndsWith("Face", StringComparison.Ordinal);
                    bool hair = name.StartsWith("BridgeHair", StringComparison.Ordinal);
                    var texture = asset.textures != null && index < asset.textures.Length ? asset.textures[index] : null;

                    // A face with no per-mesh texture falls back to the asset's single texture.
                    if (face && texture == null)
                    {
                        texture = asset.texture;
                    }

                    // Faces and hair cannot render without a painting. Other unlit meshes simply
                    // stay untextured.
                    if ((face || hair) && texture == null)
                    {
                        throw new InvalidOperationException($"Bridge's painting for {name} is missing from the model library. Run unity/tools/gb.sh setup.");
                    }

                    if (texture != null)
                    {
                        material.SetTexture("_FaceMap", texture);
                        material.SetFloat("_Textured", 1f);
                    }

                    if (hair)
                    {
                        // Hair is double-sided and cut out at a higher alpha threshold than the
                        // coat's 0.01.
                        material.SetFloat("_Cull", 0f);
                        material.SetFloat("_AlphaCut", 0.35f);
                    }

                    materials.Add(material);
                    renderer.sharedMaterials = new[] { material };
                    renderer.skinnedMotionVectors = Wildlife.MotionVectors && !SkinnedVectorsOff;
                    renderer.motionVectorGenerationMode = Wildlife.MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
                    renderer.updateWhenOffscreen = false;
                    renderer.localBounds = new Bounds(new Vector3(0f, 0.4f, 0.05f), new Vector3(1.3f, 1.2f, 1.6f));
                    renderer.shadowCastingMode = face ? ShadowCastingMode.Off : ShadowCastingMode.On;

                    if (face)
                    {
                        levels[0].Add(renderer);
                        levels[1].Add(renderer);
                    }
                    else
                    {
                        levels[name.EndsWith("LOD2", StringComparison.Ordinal) ? 2 : name.EndsWith("LOD1", StringComparison.Ordinal) ? 1 : 0].Add(renderer);
                    }
                }
            }

            // The LODGroup is added once, so SetUpRenderers must run only once per Root.
            var lodGroup = Root.AddComponent<LODGroup>();
            lodGroup.fadeMode = LODFadeMode.CrossFade;
            lodGroup.animateCrossFading = true;
            lodGroup.SetLODs(Enumerable.Range(0, 3).Select(i => new LOD(transitions[i], levels[i].ToArray())).ToArray());
            lodGroup.RecalculateBounds();
        }

        /// <summary>The unlit coat's colours: her own merle, or the source model's plain dark coat.</summary>
        private static void Coat(Material material)
        {
            // With "-dogCoat source" only the listed properties are set. Copper colour, density,
            // thickness, comb and gravity keep the material's own values.
            if (LaunchArguments.Value("-dogCoat") == "source")
            {
                material.SetColor("_CoatBase", new Color32(16, 16, 17, 255));
                material.SetColor("_CoatDark", new Color32(16, 16, 17, 255));
                material.SetColor("_CoatWhite", new Color32(225, 222, 216, 255));
                material.SetFloat("_CopperStrength", 0f);
                material.SetVector("_Merle", new Vector4(0f, JawPanting, 3f, 0f));
                material.SetColor("_EyeColor", new Color32(96, 56, 28, 255));
                material.SetFloat("_Plumage", 0f);
                return;
            }

            material.SetColor("_CoatBase", new Color32(100, 104, 112, 255));
            material.SetColor("_CoatDark", new Color32(30, 30, 33, 255));
            material.SetColor("_CoatWhite", new Color32(218, 215, 208, 255));
            material.SetColor("_CoatCopper", new Color32(150, 92, 52, 255));
            material.SetFloat("_CopperStrength", 0.7f);
            material.SetVector("_Merle", new Vector4(0.5f, 11f, 3f, 0.06f));
            material.SetColor("_EyeColor", new Color32(96, 56, 28, 255));
            material.SetFloat("_Density", 640f);
            material.SetFloat("_Thickness", 0.9f);
            material.SetFloat("_Comb", 1.1f);
            material.SetFloat("_Gravity", 0.22f);
            material.SetFloat("_Plumage", 0f);
        }

        /// <summary>
        /// Poses her for one frame: smooths her heading, drives the legs, blends in her poses and loops,
        /// settles her onto the ground, and then her face and actions.
        /// </summary>
        public void Update(DogState state, float deltaTime, Vector3? eye, float daylight)
        {
            // Long frames are capped at 0.1 s so that heading, ramps and locomotion never jump too
            // far in one step. The raw deltaTime is still passed to the inertializer.
            float dt = Mathf.Clamp(deltaTime, 0f, 0.1f);

            // A transition queued explicitly elsewhere skips this automatic check for one frame.
            // The first frame has no previous state to compare, so it skips the check too.
            if (!explicitTransitionQueued && hasLastInertialState)
            {
                // A change of pose matters only when either the old or the new weight is above
                // 0.05. Changing pose while both weights are near zero is invisible.
                bool poseChanged = state.pose != lastInertialPose && (state.poseWeight > 0.05f || lastInertialPoseWeight > 0.05f);
                bool weightJumped = Mathf.Abs(state.poseWeight - lastInertialPoseWeight) > 0.35f;
                bool actionChanged = !(state.action == lastInertialAction);

                if (poseChanged || weightJumped || actionChanged)
                {
                    // Pose changes blend over 0.34 s and action-only changes over 0.28 s.
                    inertializer?.BeginTransition(poseChanged || weightJumped ? 0.34f : 0.28f);
                }
            }

            explicitTransitionQueued = false;
            hasLastInertialState = true;
            lastInertialPose = state.pose;
            lastInertialAction = state.action;
            lastInertialPoseWeight = state.poseWeight;
            time += dt;

            var position = SiteFrame.ToUnity(state.position.x, 0f, state.position.y);
            var forward = SiteFrame.ToUnity(state.forward.x, 0f, state.forward.y).normalized;
            var velocity = SiteFrame.ToUnity(state.velocity.x, 0f, state.velocity.y);
            // A forward vector that is near zero keeps the current heading, so she never turns
            // towards a meaningless direction.
            var wanted = forward.sqrMagnitude > 0.01f ? forward : smoothedForward;
            float maxRate = state.chasing ? 7f : 4f;
            float error = Vector3.SignedAngle(smoothedForward, wanted, Vector3.up) * Mathf.Deg2Rad;

            // The desired turn rate is the heading error divided by 0.1 s, capped at 4 rad/s, or 7
            // rad/s when chasing. headingRate approaches it with a 0.05 s time constant. For
            // example, an error of 0.3 rad asks for 3 rad/s, and at 60 fps about 28% of the gap
            // closes each frame.
            headingRate += (Mathf.Clamp(error / 0.1f, -maxRate, maxRate) - headingRate) * (1f - Mathf.Exp(-dt / 0.05f));
            smoothedForward = (Quaternion.AngleAxis(headingRate * dt * Mathf.Rad2Deg, Vector3.up) * smoothedForward).normalized;

            float turnRate = 0f;

            // The turn rate is taken from the smoothed heading rather than the raw one. It is zero
            // on the first frame and on frames with almost no time step.
            if (lastForward is Vector3 previous && dt > 0.0001f)
            {
                turnRate = Vector3.SignedAngle(previous, smoothedForward, Vector3.up) * Mathf.Deg2Rad / dt;
            }

            lastForward = smoothedForward;

            // Every frame is built up from the rest pose. Nothing from the previous frame's pose
            // carries over except the state fields.
            ResetToRest();
            Breathe();

            if (MixWalkOnly && ownJoints != null)
            {
                // When MixWalkOnly is set, each leg's joint-above-sole value moves from the mix
                // value to its own value as the walk gait's share falls.
                float own = 1f - Locomotion.Share(Locomotion.Gaits.walk);

                for (int leg = 0; leg < 4; leg++)
                {
                    Locomotion.Legs[leg].jointAboveSole = Mathf.Lerp(mixJoints[leg], ownJoints[leg], own);
                }
            }

            float spread = 0f;

            foreach (QuadrupedLocomotion.Leg leg in Locomotion.Legs)
            {
                // Each fore leg adds half of its upper joint's forward offset and each hind leg
                // subtracts half. The result is roughly the body's half-length along the model's
                // forward axis.
                spread += Vector3.Dot(leg.upper.position, model.forward) * (leg.fore ? 0.5f : -0.5f);
            }

            // The hip sway counters the tail's shift of mass. It uses standing, wagging and
            // tucking as they were left last frame, and fades out linearly between speeds 1.2 and
            // 2.2.
            Locomotion.HipSway = spread > 0.001f ? -TailMassShare / (1f - TailMassShare) * tailShift / (MassCentreFromHips * spread) * standing * (1f - Mathf.Clamp01((Locomotion.Speed - 1.2f) / 1f)) : 0f;
            wagRootTurn = -WagRootDegrees * wagging * wagging * (1f - tucking) * standing * (1f - Mathf.Clamp01((Locomotion.Speed - 1.2f) / 1f)) * Mathf.Sin(wagPhase);
            // Idle weight shifting is allowed only when she is standing plainly: both pose weights
            // below 0.05 and no action.
            Locomotion.IdleWeightShiftAllowed = state.pose == DogPose.Stand && state.poseWeight < 0.05f && state.pose2Weight < 0.05f && state.action == DogAction.None;
            Locomotion.Update(position, smoothedForward, velocity, turnRate, Scale, dt);
            VegetationOcclusion.NoteMover(new Vector3(position.x, model.position.y + 0.35f * Scale * Size, position.z), 1f * Scale * Size);
            lastTurnRate = turnRate;

            float posed = 0f;
            float groundWeight = -1f;

            // Blends each bone except the root towards the stored pose. Because each blend starts
            // from the current bones, a later Apply overrides an earlier one.
            void Apply(DogPose which, float weight)
            {
                if (weight <= 0.001f || !poses.TryGetValue(which, out var pose))
                {
                    return;
                }

                // The weight is eased with a smoothstep. A weight of 0.5 stays 0.5, while 0.25
                // becomes about 0.156.
                float eased = weight * weight * (3f - 2f * weight);

                foreach (var bone in bones)
                {
                    if (bone != model && pose.TryGetValue(bone, out var target))
                    {
                        bone.SetLocalPositionAndRotation(Vector3.Lerp(bone.localPosition, target.Item1, eased), Quaternion.Slerp(bone.localRotation, target.Item2, eased));
                    }
                }

                posed = Mathf.Max(posed, eased);
            }

            bool StandTransition()
            {
                float weight = state.poseWeight;

                // The direction is decided only when the pose or its weight changes. For the same
                // pose, a rising weight means sitting down. For a new pose, a weight below 0.5
                // means the motion is starting downward.
                if (state.pose != transitionPose || Mathf.Abs(weight - transitionWeight) > 1e-05f)
                {
                    sittingDown = state.pose == transitionPose ? weight > transitionWeight : weight < 0.5f;
                }

                transitionPose = state.pose;
                transitionWeight = weight;

                // The sit-down clip drives the change only while a sit, lie or side-lie is partway
                // in and no second pose is blending. Otherwise the plain pose blends are used.
                if (!loops.TryGetValue(SitDownClip, out var clip) || state.pose2Weight > 0.001f || weight <= 0.001f || weight >= 0.999f
                    || state.pose != DogPose.Sit && state.pose != DogPose.Lie && state.pose != DogPose.LieSide)
                {
                    return false;
                }

                bool sit = state.pose == DogPose.Sit;
                // For lying, the sit-down clip covers the first half of the weight. For example,
                // at a weight of 0.75 its progress is already 1, and the lie pose is applied at
                // 0.5.
                float progress = sit ? weight : Mathf.Clamp01(weight * 2f);
                // Sitting down plays the down span forwards. Standing up plays the up span from
                // its end back to its start as progress rises.
                float at = sittingDown ? Mathf.Lerp(sitDown.Item1, sitDown.Item2, progress) : Mathf.Lerp(standUp.Item2, standUp.Item1, progress);

                // The clip's layer weight reaches full strength once progress passes 0.15.
                Layer(clip, Mathf.SmoothStep(0f, 1f, progress / 0.15f), at);
                posed = Mathf.Max(posed, progress);

                if (!sit && weight > 0.5f)
                {
                    Apply(state.pose, (weight - 0.5f) * 2f);
                }

                // Lying gets ground contact only from a weight of 0.65 and fully at 1. For
                // example, 0.825 gives 0.5.
                groundWeight = sit ? Mathf.SmoothStep(0f, 1f, (weight - MassCentreFromHips) / 0.4f) : Mathf.SmoothStep(0f, 1f, (weight - 0.65f) / 0.35f);
                return true;
            }

            float WeightOf(DogPose which) => (state.pose == which ? state.poseWeight : 0f) + (state.pose2 == which ? state.pose2Weight * (1f - state.poseWeight) : 0f);

            float PoseWeight(DogPose which) => (state.pose == which ? state.poseWeight : 0f) + (state.pose2 == which ? state.pose2Weight * (1f - state.poseWeight) : 0f);

            // The plain blends apply pose2 first and pose second, so the primary pose wins where
            // both set the same bone.
            if (!StandTransition())
            {
                Apply(state.pose2, state.pose2Weight);
                Apply(state.pose, state.poseWeight);
            }

            // A stretch blends the bow pose in and out over 0.7 s at each end of the action.
            float stretch = state.action == DogAction.Stretch ? Envelope(state.actionTime, state.actionLength, 0.7f, 0.7f) : 0f;

            if (stretch > 0.001f)
            {
                Apply(DogPose.Bow, stretch);
            }

            if (loops.Count > 0)
            {
                // Stillness is 1 when stopped and falls linearly to 0 at 0.5 m/s, so sniffing and
                // barking fade as she moves.
                float still = 1f - Mathf.Clamp01(velocity.magnitude / 0.5f);

                AddLoop(SitLoopClip, PoseWeight(DogPose.Sit), null);
                AddLoop(LieLoopClip, PoseWeight(DogPose.Lie), null);
                AddLoop(LieRestClip, PoseWeight(DogPose.LieSide), null);

                // Sniffing starts above 0.3, reaches full at 0.7, and is suppressed by however far
                // into a pose she is.
                float sniff = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((state.sniff - 0.3f) / 0.4f)) * still * (1f - Mathf.Max(posed, 0f));
                bool pinned = sniff >= 0.01f && loops.ContainsKey(SniffClip);

                // Feet are saved and pinned only when the sniff layer will actually be added, so a
                // faint or missing sniff leaves the legs alone.
                if (pinned)
                {
                    SaveFeet(4);
                }

                AddLoop(SniffClip, sniff, null);

                if (pinned)
                {
                    PinFeet(4);
                }

                // The bark ramps fully in or out over 0.25 s, depending on whether SinceOpen is
                // non-negative.
                barking = Mathf.MoveTowards(barking, SinceOpen >= 0f ? 1f : 0f, dt / 0.25f);
                float bark = Mathf.Max(state.bark, barking) * still;

                if (bark >= 0.01f && loops.TryGetValue(BarkClip, out var barkClip))
                {
                    // Aligns the clip so that its widest jaw comes 0.06 s after SinceOpen is zero.
                    // For example, with a peak at 0.4 s on a 1 s clip and SinceOpen at 0.7, the
                    // clip plays at 0.04 s.
                    float? at = barkPeak >= 0f && SinceOpen >= 0f ? Mathf.Repeat(barkPeak - 0.06f + SinceOpen, barkClip.length) : (float?)null;
                    AddLoop(BarkClip, bark, at);
                }
            }

            // When the sit-down clip handled this pose, its ground weight shapes the sit.
            // Otherwise the eased sit weight does.
            ShapeSit(groundWeight >= 0f && state.pose == DogPose.Sit ? groundWeight : Mathf.SmoothStep(0f, 1f, WeightOf(DogPose.Sit)), dt);
            ShapeLie(groundWeight >= 0f && state.pose == DogPose.Lie ? groundWeight : Mathf.SmoothStep(0f, 1f, WeightOf(DogPose.Lie)), dt);

            float grounded = groundWeight >= 0f ? groundWeight : posed;

            if (grounded > 0.001f)
            {
                var normal = GroundNormal(position);
                // The root is tilted towards the ground normal in proportion to how grounded she
                // is, so a standing dog stays upright.
                model.rotation = Quaternion.Slerp(model.rotation, Quaternion.FromToRotation(Vector3.up, normal) * model.rotation, grounded);
            }

            ContactError = 0f;

            // The pose treated as shown is the bow during a stretch. Otherwise it is the primary
            // pose, unless that pose is under half weight and the second pose is noticeable.
            var shown = stretch > 0.001f ? DogPose.Bow : state.poseWeight >= 0.5f || state.pose2Weight < 0.01f ? state.pose : state.pose2;
            float onSide = (state.pose == DogPose.LieSide ? state.poseWeight : 0f) + (state.pose2 == DogPose.LieSide ? state.pose2Weight * (1f - state.poseWeight) : 0f);

            if (onSide > 0.01f)
            {
                float side = Mathf.Clamp01(onSide);
                // On her side, the neck and head roll about the model's forward axis and dip about
                // its right axis. Fully on her side, the head alone rolls by 46 degrees.
                neck1.rotation = Quaternion.AngleAxis(10f * side, model.right) * Quaternion.AngleAxis(-26f * side, model.forward) * neck1.rotation;
                neck2.rotation = Quaternion.AngleAxis(6f * side, model.right) * Quaternion.AngleAxis(-16f * side, model.forward) * neck2.rotation;
                head.rotation = Quaternion.AngleAxis(6f * side, model.right) * Quaternion.AngleAxis(-46f * side, head.TransformDirection(headForwardLocal)) * head.rotation;
            }

            if (grounded > 0.001f)
            {
                Ground(shown, grounded);
            }

            // These values are stored for the next frame's hip sway, wag and expression.
            standing = 1f - posed;
            lyingFlat = Mathf.Clamp01(WeightOf(DogPose.LieSide));

            Expression(state, dt, eye, daylight);
            Action(state);
            // Ground clearance runs after the actions have moved the body.
            ClearWholeBodyFromGround(state, posed, shown);

            if (inertializer != null)
            {
                // A raw deltaTime near zero is passed on as a flag so the inertializer can treat
                // the frame as paused.
                inertializer.ApplyAfterSample(dt, deltaTime <= 1e-05f);

                if (inertializer.IsActive)
                {
                    // The inertializer changes the pose after it was cleared from the ground, so
                    // clearance is applied again while a transition is running.
                    ClearWholeBodyFromGround(state, posed, shown);
                }
            }

            Face(dt, daylight);
            // The belly adjustment runs only when lieBelly exists, and it is the last step of the
            // frame.
            lieBelly?.Update(lieShaped, groundY, LieBellyClearance * Scale);
        }

        #endregion
    }
}
