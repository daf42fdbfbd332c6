/*
 * Bends a chain of rigid bones, described by exported rig JSON, so a tree model sways. The
 * constructor checks the records against the imported bone hierarchy, stores growth pivots and
 * per-joint response, fixes renderer bounds and applies a still pose. SetTree sets the per-tree
 * phase. Update samples the wind at the root and walks the joints parent-first, composing each
 * joint's swing about its growth pivot with its parent's transform before writing local bone
 * transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>
    /// A rigid-bone plant chain swayed by the wind field. Parents precede children.
    /// </summary>
    public sealed class PlantRig
    {
        /// <summary>
        /// Every joint's parent has a lower index, so Update can read values the parent already
        /// computed in the same pass.
        /// </summary>
        private readonly Joint[] joints;
        private sealed class Joint
        {
            public Transform bone;
            public int parent;
            /// <summary>
            /// Five pivots, one per growth stage 0–4, in root space; bind is the bone's rest
            /// position in root space.
            /// </summary>
            public Vector3[] pivots;
            public Vector3 bind;
            public double amplitude, frequency, phase;
            /// <summary>
            /// rotation, deformPosition and desiredPosition are rewritten on every Update and hold
            /// this joint's accumulated root-space transform, which its children read.
            /// </summary>
            public Quaternion rotation;
            public Vector3 deformPosition;
            public Vector3 desiredPosition;
        }

        public readonly Transform Root;
        public double Phase { get; private set; }
        public int JointCount => joints.Length;

        public PlantRig(JObject data, Transform model)
        {
            if ((int?)data?["version"] != 1 || !(data["joints"] is JArray records) || records.Count == 0)
                throw new InvalidOperationException("Unsupported plant rig version or missing joint records. Export the rigged plant-system level again.");
            var bones = new Dictionary<string, Transform>();
            foreach (var item in model.GetComponentsInChildren<Transform>(true))
                bones.TryAdd(item.name, item);
            joints = new Joint[records.Count];
            var names = new HashSet<string>();
            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i] as JObject;
                string name = (string)record?["name"];
                int parent = record?["parent"]?.Type == JTokenType.Integer ? (int)record["parent"] : int.MinValue;
                // Joint 0 must have parent -1 and every later joint a parent in [0, i); names must
                // be unique. A missing or non-integer parent becomes int.MinValue and fails here.
                if (name == null || !names.Add(name) || parent >= i || parent < -1 || (i > 0 && parent < 0))
                    throw new InvalidOperationException($"Invalid plant joint name or parent at {i}.");
                if (!bones.TryGetValue(name, out var bone))
                    throw new InvalidOperationException($"Missing plant bone {name}.");
                if (i > 0 && bone.parent != joints[parent].bone)
                    throw new InvalidOperationException($"Plant bone {name} is not a child of {joints[parent].bone.name}. Check the glTFast import.");
                if (!(record["pivots"] is JArray pivots) || pivots.Count != 5 || !IsVector(record["bindPivot"]) || !pivots.All(IsVector))
                    throw new InvalidOperationException($"Invalid growth pivots for {name}.");
                if (!new[] { "amplitude", "frequency", "phase" }.All(key => IsNumber(record[key])))
                    throw new InvalidOperationException($"Invalid response parameters for {name}.");
                joints[i] = new Joint
                {
                    bone = bone,
                    parent = parent,
                    pivots = pivots.Select(FromGltf).ToArray(),
                    bind = FromGltf(record["bindPivot"]),
                    amplitude = (double)record["amplitude"],
                    frequency = (double)record["frequency"],
                    phase = (double)record["phase"],
                };
            }
            Root = joints[0].bone.parent;
            if (Root == null || !Root.IsChildOf(model))
                throw new InvalidOperationException("The plant rig root joint needs a parent node inside the model.");
            for (int i = 0; i < joints.Length; i++)
            {
                var joint = joints[i];
                // Bind pivots are in root space, so a child's rest local offset is its bind minus
                // its parent's; binds (0,2,0) and (0,5,0) require localPosition (0,3,0).
                var expected = joint.parent < 0 ? joint.bind : joint.bind - joints[joint.parent].bind;
                // Tolerance is 1 mm (1e-6 squared) and 0.01°; Update assumes that bones rest
                // unrotated at their bind pivots.
                if ((joint.bone.localPosition - expected).sqrMagnitude > 1e-6f
                    || Quaternion.Angle(joint.bone.localRotation, Quaternion.identity) > 0.01f)
                    throw new InvalidOperationException($"Plant bone {joint.bone.name} rests at {joint.bone.localPosition}, not at its bind pivot {expected}. Check the glTFast axis conversion.");
            }
            SetBounds(data["bounds"]);
            // With strength 0 every swing is identity, so this places each bone exactly at its
            // bind pose before any tree is assigned.
            Update(4, 0, 0);
        }

        private static bool IsNumber(JToken value) => (value?.Type == JTokenType.Integer || value?.Type == JTokenType.Float) && double.IsFinite((double)value);
        private static bool IsVector(JToken value) => value is JArray a && a.Count == 3 && a.All(IsNumber);
        /// <summary>
        /// Negates X to move glTF coordinates into Unity's frame; the rest check below fails if the
        /// imported bones were converted differently.
        /// </summary>
        private static Vector3 FromGltf(JToken value) => new Vector3(-(float)value[0], (float)value[1], (float)value[2]);

        private void SetBounds(JToken bounds)
        {
            if (!IsVector(bounds?["min"]) || !IsVector(bounds?["max"]))
                throw new InvalidOperationException("Plant rig needs finite conservative bounds.");
            var a = FromGltf(bounds["min"]);
            var b = FromGltf(bounds["max"]);
            var min = Vector3.Min(a, b);
            var max = Vector3.Max(a, b);
            foreach (var renderer in Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var local = renderer.rootBone != null ? renderer.rootBone : renderer.transform;
                // Maps points from Root space into the space this renderer's localBounds are read
                // in: its root bone if set, otherwise its own transform.
                var toSharedBounds = local.worldToLocalMatrix * Root.localToWorldMatrix;
                var result = new Bounds(toSharedBounds.MultiplyPoint3x4(min), Vector3.zero);
                // Starts from corner 0 (min) and adds corners 1–7, whose bits pick max for x, y
                // and z; i = 5 gives (max.x, min.y, max.z).
                for (int i = 1; i < 8; i++)
                    result.Encapsulate(toSharedBounds.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                // Stops Unity from recomputing bounds from the skinned mesh, so the exported
                // conservative box stays in use.
                renderer.updateWhenOffscreen = false;
                renderer.localBounds = result;
            }
        }

        public void SetTree(string treeId) => Phase = PlantWindField.TreePhase(treeId);

        public PlantWindField.Wind Update(float pose, double seconds, double strength = 1)
        {
            if (!(float.IsFinite(pose) && double.IsFinite(seconds) && double.IsFinite(strength) && pose >= 0 && pose <= 4 && strength >= 0))
                throw new ArgumentException("Plant rig requires pose 0–4, finite time, and nonnegative breeze.");
            var (x, z) = SiteFrame.FromUnity(Root.position);
            var wind = PlantWindField.Sample(x, z, seconds, strength);
            double horizontal = Math.Sqrt(wind.Z * wind.Z + wind.X * wind.X);
            // The bend axis (Z, -X)/h is perpendicular to the horizontal wind; when h is below
            // 1e-7 there is no direction, so a fixed axis is used. The result is then put into
            // Root's local frame.
            var direction = horizontal * horizontal < 1e-14
                ? SiteFrame.ToUnity(0, 0, 1) : SiteFrame.ToUnity((float)(wind.Z / horizontal), 0, (float)(-wind.X / horizontal));
            direction = Quaternion.Inverse(Root.rotation) * direction;
            // Pose picks two neighbouring growth stages and smoothsteps between them; pose 2.5
            // gives low 2, high 3 and eased 0.5, and pose 4 gives low = high = 4.
            int low = Mathf.FloorToInt(pose), high = Mathf.Min(4, low + 1);
            float t = pose - low;
            float eased = t * t * (3 - 2 * t);
            // Per-tree factor in [0.84, 1]; per joint, local lies in [0.44, 1] and flutter within
            // ±0.13.
            double sway = 0.92 + 0.08 * Math.Sin(Phase);
            for (int i = 0; i < joints.Length; i++)
            {
                var joint = joints[i];
                var targetPivot = Vector3.Lerp(joint.pivots[low], joint.pivots[high], eased);
                double local = 0.72 + 0.28 * Math.Sin(seconds * joint.frequency + joint.phase * 0.20);
                double flutter = 0.13 * Math.Sin(seconds * joint.frequency * 2.1 + Phase + joint.phase);
                var swing = Quaternion.AngleAxis((float)(-joint.amplitude * wind.Gust * (local + flutter) * sway * (180 / Math.PI)), direction);
                // Offset that makes the swing turn about targetPivot rather than the origin: a
                // point x maps to swing*x + (p - swing*p), which leaves p fixed.
                var localRestPosition = targetPivot - swing * targetPivot;
                if (joint.parent < 0)
                {
                    joint.rotation = swing;
                    joint.deformPosition = localRestPosition;
                }
                else
                {
                    var parent = joints[joint.parent];
                    joint.rotation = parent.rotation * swing;
                    // Composes the parent's accumulated transform with this joint's pivoted swing,
                    // so the bends add up along the chain.
                    joint.deformPosition = parent.rotation * localRestPosition + parent.deformPosition;
                }
                // Where the bind point lands in Root space after all swings; growth stage moves
                // only the pivot, not the rest position.
                joint.desiredPosition = joint.rotation * joint.bind + joint.deformPosition;
                if (joint.parent < 0)
                {
                    joint.bone.SetLocalPositionAndRotation(joint.desiredPosition, joint.rotation);
                }
                else
                {
                    var parent = joints[joint.parent];
                    var inverse = Quaternion.Inverse(parent.rotation);
                    // Turns the root-space result into a transform local to the parent bone, whose
                    // root-space pose is the parent's rotation and desiredPosition.
                    joint.bone.SetLocalPositionAndRotation(inverse * (joint.desiredPosition - parent.desiredPosition), inverse * joint.rotation);
                }
            }
            return wind;
        }
    }
}
