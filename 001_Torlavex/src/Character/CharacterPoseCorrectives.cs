/*
 * Finds blend shapes on the character's skinned meshes whose names carry a psd. or psd_ prefix and
 * a known stem, and drives their weights from how far particular bones have rotated since bind.
 * Bind scans the renderers once, records every matching shape with its driver kind and full
 * weight, and snapshots each bone's local rotation as its rest pose. Evaluate turns the current
 * rotations into eased 0..1 drivers and scales each shape's full weight by its driver. The viewer
 * overload first checks the head's distance; when the viewer is too far, it zeroes all shapes once
 * through Rest and skips evaluation until the viewer comes back in range.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// Pose-driven corrective runtime for <c>psd.*</c> / <c>psd_*</c> blend shapes
    /// on the skinned mesh.
    ///
    /// Each evaluation computes joint-angle driver values from the animated
    /// bones and writes the matching blend-shape weights.
    ///
    /// Distance gating: beyond <see cref="MaxDistanceMeters"/> the shapes are
    /// pinned to zero (<see cref="Rest"/>) instead of being evaluated.
    /// </summary>
    public sealed class CharacterPoseCorrectives
    {
        /// <summary>
        /// Default radius for the gated Evaluate, compared squared against the head-to-viewer
        /// offset: a viewer 13 m away gives 169 &gt; 144, so the shapes rest.
        /// </summary>
        public const float MaxDistanceMeters = 12f;

        // Joint-angle drivers, captured as rest-relative rotations at bind time.
        // The angle is the rotation of a bone away from its rest pose; the driver
        // is that angle normalised through a smoothstep ramp from "no correction"
        // (a degrees) to "full correction" (b degrees), so small secondary motion
        // never flickers the corrective on and off.
        private readonly Transform head;
        private readonly Transform spine;
        private readonly Transform spine1;
        private readonly Transform leftUpLeg;
        private readonly Transform rightUpLeg;
        private readonly Transform leftLeg;
        private readonly Transform rightLeg;
        private readonly Transform leftArm;
        private readonly Transform rightArm;
        private readonly Transform leftForeArm;
        private readonly Transform rightForeArm;

        /// <summary>
        /// Each bone's localRotation at the moment of construction, or identity for a missing bone;
        /// every driver measures from this, so the correctives read zero in whatever pose the rig
        /// held when Bind ran. The head has no rest rotation because it only feeds the distance
        /// gate.
        /// </summary>
        private readonly Quaternion restSpine;
        private readonly Quaternion restSpine1;
        private readonly Quaternion restLeftUpLeg;
        private readonly Quaternion restRightUpLeg;
        private readonly Quaternion restLeftLeg;
        private readonly Quaternion restRightLeg;
        private readonly Quaternion restLeftArm;
        private readonly Quaternion restRightArm;
        private readonly Quaternion restLeftForeArm;
        private readonly Quaternion restRightForeArm;

        // blend-shape index -> driver, resolved at bind time, never per frame.
        private readonly ChannelBinding[] bindings;
        /// <summary>
        /// Set once the gated Evaluate has zeroed the shapes, so Rest runs only on the frame the
        /// viewer crosses out of range; the ungated Evaluate clears it again.
        /// </summary>
        private bool restingAtDistance;

        public int BindingCount => bindings.Length;
        /// <summary>
        /// Exposes the distance-rest flag so tests can see whether the gate is currently holding
        /// the shapes at zero.
        /// </summary>
        public bool RestingForTest => restingAtDistance;

        /// <summary>
        /// Which joint measure a binding reads; Evaluate maps each kind to one value computed once
        /// per call.
        /// </summary>
        private enum DriverKind : byte
        {
            HipFlexLeft,
            HipFlexRight,
            KneeFlexLeft,
            KneeFlexRight,
            ElbowFlexLeft,
            ElbowFlexRight,
            ArmRaiseLeft,
            ArmRaiseRight,
            TorsoLean,
            SquatDrape,
        }

        /// <summary>
        /// One writable blend shape: its renderer, its index on that renderer's shared mesh, the
        /// weight that counts as fully applied, and the driver feeding it.
        /// </summary>
        private struct ChannelBinding
        {
            public SkinnedMeshRenderer Renderer;
            public int BlendShapeIndex;
            /// <summary>
            /// Taken from the shape's last frame, so a driver of 1 lands exactly on that frame;
            /// with 100 here and a driver of 0.5, Evaluate writes 50.
            /// </summary>
            public float FullFrameWeight;
            public DriverKind Kind;
        }

        private CharacterPoseCorrectives(
            Transform head, Transform spine, Transform spine1,
            Transform leftUpLeg, Transform rightUpLeg, Transform leftLeg, Transform rightLeg,
            Transform leftArm, Transform rightArm, Transform leftForeArm, Transform rightForeArm,
            ChannelBinding[] bindings)
        {
            this.head = head;
            this.spine = spine;
            this.spine1 = spine1;
            this.leftUpLeg = leftUpLeg;
            this.rightUpLeg = rightUpLeg;
            this.leftLeg = leftLeg;
            this.rightLeg = rightLeg;
            this.leftArm = leftArm;
            this.rightArm = rightArm;
            this.leftForeArm = leftForeArm;
            this.rightForeArm = rightForeArm;
            restSpine = spine != null ? spine.localRotation : Quaternion.identity;
            restSpine1 = spine1 != null ? spine1.localRotation : Quaternion.identity;
            restLeftUpLeg = leftUpLeg != null ? leftUpLeg.localRotation : Quaternion.identity;
            restRightUpLeg = rightUpLeg != null ? rightUpLeg.localRotation : Quaternion.identity;
            restLeftLeg = leftLeg != null ? leftLeg.localRotation : Quaternion.identity;
            restRightLeg = rightLeg != null ? rightLeg.localRotation : Quaternion.identity;
            restLeftArm = leftArm != null ? leftArm.localRotation : Quaternion.identity;
            restRightArm = rightArm != null ? rightArm.localRotation : Quaternion.identity;
            restLeftForeArm = leftForeArm != null ? leftForeArm.localRotation : Quaternion.identity;
            restRightForeArm = rightForeArm != null ? rightForeArm.localRotation : Quaternion.identity;
            this.bindings = bindings;
        }

        /// <summary>
        /// Builds corrective drivers from the renderers' own blend-shape names.
        /// Returns null when the meshes carry no <c>psd.*</c> shapes.
        /// </summary>
        public static CharacterPoseCorrectives Bind(Transform[] bones, IReadOnlyList<SkinnedMeshRenderer> renderers)
        {
            // A null bone array, a null renderer list or an empty list binds nothing and yields
            // null.
            if (bones == null || renderers == null || renderers.Count == 0)
            {
                return null;
            }

            var list = new List<ChannelBinding>(16);
            for (var r = 0; r < renderers.Count; r++)
            {
                var smr = renderers[r];
                // Renderers without a shared mesh are skipped rather than failing the whole bind.
                if (smr == null || smr.sharedMesh == null)
                {
                    continue;
                }

                var mesh = smr.sharedMesh;
                var shapeCount = mesh.blendShapeCount;
                for (var i = 0; i < shapeCount; i++)
                {
                    // Unparsed names are ignored; several shapes, even on different renderers, can
                    // share one driver kind and each gets its own binding.
                    if (!TryParseDriver(mesh.GetBlendShapeName(i), out var kind))
                    {
                        continue;
                    }

                    var frames = mesh.GetBlendShapeFrameCount(i);
                    // The last frame's weight defines full strength; with no frames, or a weight
                    // at or below 1e-5, 100 is used so a driver is never scaled down to nothing.
                    var weight = frames > 0 ? mesh.GetBlendShapeFrameWeight(i, frames - 1) : 100f;
                    if (weight <= 1e-5f)
                    {
                        weight = 100f;
                    }

                    list.Add(new ChannelBinding
                    {
                        Renderer = smr,
                        BlendShapeIndex = i,
                        FullFrameWeight = weight,
                        Kind = kind,
                    });
                }
            }

            // Without any matching shape there is nothing to drive, so callers get null instead of
            // an evaluator with no bindings.
            if (list.Count == 0)
            {
                return null;
            }

            // Bones are looked up by these exact names; any that comes back null leaves its rest
            // at identity and its driver at 0, and a null head turns the distance gate off.
            return new CharacterPoseCorrectives(
                CastCharacterRig.FindBone(bones, "mixamorig:Head"),
                CastCharacterRig.FindBone(bones, "mixamorig:Spine"),
                CastCharacterRig.FindBone(bones, "mixamorig:Spine1"),
                CastCharacterRig.FindBone(bones, "mixamorig:LeftUpLeg"),
                CastCharacterRig.FindBone(bones, "mixamorig:RightUpLeg"),
                CastCharacterRig.FindBone(bones, "mixamorig:LeftLeg"),
                CastCharacterRig.FindBone(bones, "mixamorig:RightLeg"),
                CastCharacterRig.FindBone(bones, "mixamorig:LeftArm"),
                CastCharacterRig.FindBone(bones, "mixamorig:RightArm"),
                CastCharacterRig.FindBone(bones, "mixamorig:LeftForeArm"),
                CastCharacterRig.FindBone(bones, "mixamorig:RightForeArm"),
                list.ToArray());
        }

        /// <summary>
        /// Maps a shape name to a driver kind, ignoring case; returns false for anything without a
        /// known prefix and stem.
        /// </summary>
        private static bool TryParseDriver(string shapeName, out DriverKind kind)
        {
            // The out value has to be assigned even on failure; callers use kind only when the
            // method returns true.
            kind = DriverKind.HipFlexLeft;
            if (string.IsNullOrEmpty(shapeName))
            {
                return false;
            }
            var lower = shapeName.ToLowerInvariant();
            if (!lower.StartsWith("psd.", StringComparison.Ordinal) && !lower.StartsWith("psd_", StringComparison.Ordinal))
            {
                return false;
            }

            // Both prefixes are four characters, so the stem always starts at index 4; for example
            // "PSD.Knee_Flex_L" lowers to "psd.knee_flex_l", whose stem "knee_flex_l" maps to
            // KneeFlexLeft.
            var stem = lower.Substring(4);
            switch (stem)
            {
                case "hip_flex_l": kind = DriverKind.HipFlexLeft; return true;
                case "hip_flex_r": kind = DriverKind.HipFlexRight; return true;
                case "knee_flex_l": kind = DriverKind.KneeFlexLeft; return true;
                case "knee_flex_r": kind = DriverKind.KneeFlexRight; return true;
                case "elbow_flex_l": kind = DriverKind.ElbowFlexLeft; return true;
                case "elbow_flex_r": kind = DriverKind.ElbowFlexRight; return true;
                case "arm_raise_l": kind = DriverKind.ArmRaiseLeft; return true;
                case "arm_raise_r": kind = DriverKind.ArmRaiseRight; return true;
                case "torso_lean": kind = DriverKind.TorsoLean; return true;
                // Two stems share the squat driver, so shapes with either name move together.
                case "squat_drape":
                case "kneel_fold": kind = DriverKind.SquatDrape; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Smoothstep of how far <paramref name="bone"/> has rotated away from its
        /// rest pose: 0 below <paramref name="startDeg"/>, 1 at or beyond
        /// <paramref name="fullDeg"/>.
        /// </summary>
        private static float NormalizedAngle(Transform bone, in Quaternion rest, float startDeg, float fullDeg)
        {
            // A missing bone reports no bend, so its shapes stay at 0.
            if (bone == null)
            {
                return 0f;
            }
            // Quaternion.Angle is unsigned degrees from 0 to 180, so bending in any direction
            // drives the same corrective.
            var angle = Quaternion.Angle(rest, bone.localRotation);
            // The divisor is held at 1 or more so an equal or reversed range cannot divide by
            // zero; for a hip range of 8 to 92 and a 50° bend, (50-8)/84 = 0.5.
            var t = Mathf.Clamp01((angle - startDeg) / Mathf.Max(fullDeg - startDeg, 1f));
            // Smoothstep 3t²-2t³ keeps 0.5 at 0.5 but flattens both ends, so weights ease in and
            // out near the thresholds.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Zeroes every corrective. Used once the viewer leaves the distance bound.
        /// </summary>
        public void Rest()
        {
            // Writes zeros without touching restingAtDistance, so calling Rest directly does not
            // arm the distance gate.
            for (var i = 0; i < bindings.Length; i++)
            {
                var binding = bindings[i];
                if (binding.Renderer != null)
                {
                    binding.Renderer.SetBlendShapeWeight(binding.BlendShapeIndex, 0f);
                }
            }
        }

        /// <summary>
        /// Writes every corrective's blend-shape weight from its joint-angle
        /// driver. Call after the bones have been posed for the frame.
        /// </summary>
        public void Evaluate()
        {
            // Evaluating means the shapes are live again, so the next out-of-range frame has to
            // zero them once more.
            restingAtDistance = false;
            // Per-joint ramps in degrees from rest: hips 8 to 92, knees 8 to 112, elbows 10 to
            // 105, upper arms 12 to 85.
            var hipL = NormalizedAngle(leftUpLeg, in restLeftUpLeg, 8f, 92f);
            var hipR = NormalizedAngle(rightUpLeg, in restRightUpLeg, 8f, 92f);
            var kneeL = NormalizedAngle(leftLeg, in restLeftLeg, 8f, 112f);
            var kneeR = NormalizedAngle(rightLeg, in restRightLeg, 8f, 112f);
            var elbowL = NormalizedAngle(leftForeArm, in restLeftForeArm, 10f, 105f);
            var elbowR = NormalizedAngle(rightForeArm, in restRightForeArm, 10f, 105f);
            var raiseL = NormalizedAngle(leftArm, in restLeftArm, 12f, 85f);
            var raiseR = NormalizedAngle(rightArm, in restRightArm, 12f, 85f);

            // Torso lean drives from the combined bend of both spine segments.
            var spineAngle = 0f;
            if (spine != null)
            {
                spineAngle = Quaternion.Angle(restSpine, spine.localRotation);
            }
            if (spine1 != null)
            {
                spineAngle += Quaternion.Angle(restSpine1, spine1.localRotation);
            }
            // The summed spine bend ramps from 6° to 46°; 10° plus 16° gives 26°, and (26-6)/40 =
            // 0.5 smooths to 0.5.
            var lean = Mathf.Clamp01((spineAngle - 6f) / 40f);
            var torso = lean * lean * (3f - 2f * lean);
            // Squat needs both a bent hip and a bent knee: the stronger hip and the stronger knee
            // are taken, and the smaller of the two wins, so hip 0.8 with knee 0.3 gives 0.3.
            var squat = Mathf.Min(Mathf.Max(hipL, hipR), Mathf.Max(kneeL, kneeR));

            for (var i = 0; i < bindings.Length; i++)
            {
                var binding = bindings[i];
                if (binding.Renderer == null)
                {
                    continue;
                }
                var driver = binding.Kind switch
                {
                    DriverKind.HipFlexLeft => hipL,
                    DriverKind.HipFlexRight => hipR,
                    DriverKind.KneeFlexLeft => kneeL,
                    DriverKind.KneeFlexRight => kneeR,
                    DriverKind.ElbowFlexLeft => elbowL,
                    DriverKind.ElbowFlexRight => elbowR,
                    DriverKind.ArmRaiseLeft => raiseL,
                    DriverKind.ArmRaiseRight => raiseR,
                    DriverKind.TorsoLean => torso,
                    DriverKind.SquatDrape => squat,
                    _ => 0f,
                };
                // The driver is in 0..1, so the written weight runs from 0 up to the shape's
                // full-frame weight.
                binding.Renderer.SetBlendShapeWeight(binding.BlendShapeIndex, driver * binding.FullFrameWeight);
            }
        }

        /// <summary>
        /// <see cref="Evaluate()"/> with the distance gate: beyond
        /// <paramref name="maxDistance"/> of the viewer the correctives rest at
        /// rest pose instead of evaluating.
        /// </summary>
        public void Evaluate(Vector3 viewerWorldPos, float maxDistance = MaxDistanceMeters)
        {
            // Without a head bone there is nothing to measure, so the gate never applies and every
            // call evaluates.
            if (head != null)
            {
                var delta = head.position - viewerWorldPos;
                // Comparing squared lengths avoids a square root.
                if (delta.sqrMagnitude > maxDistance * maxDistance)
                {
                    // Shapes are zeroed only on the first out-of-range frame; later far frames
                    // return without writing anything.
                    if (!restingAtDistance)
                    {
                        Rest();
                        restingAtDistance = true;
                    }
                    return;
                }
            }
            Evaluate();
        }
    }
}
