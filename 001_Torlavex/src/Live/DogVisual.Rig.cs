/*
 * Instantiates a dog model under a parent, switches off its own animators, and binds its legs,
 * spine, neck, head, jaw, tongue, tail chain and ears from the JSON rig metadata that comes with
 * the asset. The constructor records every bone's rest transform first. It then samples each named
 * pose clip at time zero to snapshot that pose, turns the pose's ground contacts into bone space,
 * and returns the bones to rest before the next pose. It builds quadruped locomotion from the legs
 * and spine, registers the gait clips, and can hand the trunk to a clip layer. At play time
 * AddLoop layers a role's loop clip over whatever pose the bones already hold, measured against
 * that role's reference pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Torlavex.Character;
using Torlavex.World;

namespace Torlavex.Live
{
    /// <summary>The dog as it is played: the export's armature, read off the glb's <c>quadrupedRig</c>
    ///     metadata rather than guessed from node names, with quadruped locomotion and the body's
    ///     own motions on top.</summary>
    public sealed partial class DogVisual
    {
        public float Scale = 1f;

        public bool Glance = true;

        /// The ears' base and tip bones, left and right, with each one's pitch and roll and their rates.
        readonly Transform[] earBase = new Transform[2], earTip = new Transform[2];
        /// <summary>
        /// Index 0 is the left ear and 1 the right, matching how the constructor fills earBase and
        /// earTip.
        /// </summary>
        readonly float[] earBasePitch = new float[2], earBasePitchVel = new float[2], earBaseRoll = new float[2], earBaseRollVel = new float[2];
        readonly float[] earTipPitch = new float[2], earTipPitchVel = new float[2], earTipRoll = new float[2], earTipRollVel = new float[2];
        readonly List<Lid> lids = new List<Lid>();
        readonly List<(Transform bone, float sign)> brows = new List<(Transform, float)>();
        readonly List<(Transform bone, Vector3 closed)> eyeBalls = new List<(Transform, Vector3)>();
        /// <summary>
        /// Starts fully standing (1), and sitDropAt starts as NaN rather than a time.
        /// </summary>
        float standing = 1f, sitDropAt = float.NaN;
        (Quaternion, Quaternion, Quaternion, Quaternion, Vector3)[] sitSaved = Array.Empty<(Quaternion, Quaternion, Quaternion, Quaternion, Vector3)>();

        /// <summary>
        /// Filled in the constructor before any clip is sampled, so it holds the model's untouched
        /// local transforms and every later sample can be undone from it.
        /// </summary>
        readonly Dictionary<Transform, (Vector3 pos, Quaternion rot)> rest = new Dictionary<Transform, (Vector3 pos, Quaternion rot)>();
        /// Each named pose's bone transforms, sampled off the glb's own clips.
        readonly Dictionary<DogPose, Dictionary<Transform, (Vector3 position, Quaternion rotation)>> poses = new Dictionary<DogPose, Dictionary<Transform, (Vector3, Quaternion)>>();
        /// The contacts each held pose rests on: the bone, the point in its space and its height;
        ///     absent for a pose with none.
        readonly Dictionary<DogPose, Contact[]> contacts = new Dictionary<DogPose, Contact[]>();
        BoneProbe[] bodyProbes = Array.Empty<BoneProbe>(), headProbes = Array.Empty<BoneProbe>();
        /// <summary>
        /// One slot per leg, in the fl, fr, hl, hr order used for legMeta.
        /// </summary>
        readonly BoneProbe[][] pawProbes = new BoneProbe[4][];
        BoneProbe[][] tailProbes = Array.Empty<BoneProbe[]>();
        /// The rest captured through the last gait edit, which puts it back before the next;
        ///     indexed by the rig's legs (fl, fr, hl, hr).
        readonly Vector3[] savedFootPos = new Vector3[4];
        readonly Quaternion[] savedFootRot = new Quaternion[4];
        readonly Vector3[] savedMetaDir = new Vector3[4];
        readonly float[] savedMetaLen = new float[4];

        // Lit furred creatures: materials and the skinned meshes among the renderers.
        readonly List<Material> materials = new List<Material>();
        readonly List<SkinnedMeshRenderer> litRenderers = new List<SkinnedMeshRenderer>();

        // Loop clips by role, and the gait clips by gait with where the hind left lands and their
        //     stride count.
        readonly Dictionary<string, AnimationClip> loops = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// The stride count is kept at 1 or more when read, so a zero or negative value in the
        /// metadata never reaches a division by strides.
        /// </summary>
        readonly Dictionary<string, (AnimationClip clip, float round, int strides)> gaitClips = new Dictionary<string, (AnimationClip, float, int)>();
        readonly Dictionary<string, (AnimationClip clip, float lands, int strides, QuadrupedLocomotion.SwingPath[] paths)> mix =
            new Dictionary<string, (AnimationClip, float, int, QuadrupedLocomotion.SwingPath[])>();
        Transform[] gallopBack = Array.Empty<Transform>(), walkBack = Array.Empty<Transform>();
        Quaternion[] gallopBackTurn = Array.Empty<Quaternion>(), walkBackTurn = Array.Empty<Quaternion>();
        readonly Dictionary<AnimationClip, (Vector3[] pos, Quaternion[] rot)> seams =
            new Dictionary<AnimationClip, (Vector3[], Quaternion[])>();
        /// <summary>
        /// Filled from the right hind leg's bones; with only three bones the last one fills two
        /// slots (indices 0, 1, 2, 2).
        /// </summary>
        readonly Transform[] scratchLeg = new Transform[4];
        float cameraLookSince = -1f;
        int lookBout = -1;

        // The dog's face: an attention state machine and the morphs the rig's clips carry.
        public readonly DogFace FaceState = new DogFace(11672942u);
        /// Seconds the current bark has run; -1 silent, or for a bark the clips lack.
        public float SinceOpen = -1f;
        /// <summary>
        /// Left at -1 by default and set once in the constructor from BarkPeak, after the clips are
        /// loaded.
        /// </summary>
        readonly float barkPeak = -1f;

        /// Names in the rig metadata with no animation in any attached clip; a dog missing a bone is
        ///     broken, and the metadata must not list poses the body cannot strike.
        readonly List<string> missingClips = new List<string>();
        /// Each loop role's (first, last) time range and its reference pose, one entry per bone.
        readonly Dictionary<string, (float first, float last)> clipRanges = new Dictionary<string, (float, float)>();
        /// <summary>
        /// Each array is read by the same index as bones, so it must have one entry per bone, in
        /// the order GetComponentsInChildren returned them.
        /// </summary>
        readonly Dictionary<string, (Vector3 position, Quaternion rotation)[]> clipReference = new Dictionary<string, (Vector3, Quaternion)[]>();
        (float start, float end) sitDown = (0f, 0.333f), standUp = (1.067f, 1.333f);
        bool sittingDown = true;
        float swell = 1f;

        /// <summary>
        /// Throws before instantiating anything if the asset has no prefab or no rig metadata, so a
        /// broken asset fails at construction instead of leaving a half-built dog in the scene.
        /// </summary>
        public DogVisual(ModelLibrary.AnimalModel asset, Transform parent, Func<float, float, float> groundY, string rootName = "Bridge")
        {
            this.groundY = groundY;
            this.tailKey = 1 + (int)(GoatMotion.IdHash(rootName ?? "Bridge") % 1000);
            if (asset.prefab == null)
                throw new InvalidOperationException(
                    "Bridge's model is missing from the model library. Run unity/tools/gb.sh setup with Art/Dog/bridge-dog.glb present (git lfs pull).");
            if (string.IsNullOrEmpty(asset.rig))
                throw new InvalidOperationException(
                    "Bridge's model has no quadrupedRig metadata. Re-export it with unity/tools/blender/bridge_dog.py.");
            Root = UnityEngine.Object.Instantiate(asset.prefab, parent);
            Root.name = rootName;
            // The instance's own Animator and Animation components are disabled so they cannot
            // overwrite the transforms this class and the inertializer write each frame.
            foreach (var animator in Root.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var animation in Root.GetComponentsInChildren<Animation>(true)) animation.enabled = false;      // the instance's own Animation component, still playing its clip by default

            // The dog's anatomy, read off the export's own metadata rather than rebuilt.
            var rig = JObject.Parse(asset.rig);

            // The creature's joint tables, read off the export's metadata: the legs with their bones
            // and sole offsets, the spine, neck, head and jaw, tongue, tail and the tail's chain, and
            // the ears.
            var legList = rig["legs"] as JArray;
            var legMeta = new List<(Transform[] bones, Vector3 sole)>();
            // The legs are read in the fixed order fl, fr, hl, hr, whatever their order in the
            // JSON; a missing id throws instead of leaving a gap.
            foreach (var id in new[] { "fl", "fr", "hl", "hr" })
            {
                var leg = legList?.FirstOrDefault(l => (string)l["id"] == id)
                    ?? throw DiscardInstance($"quadrupedRig has no leg '{id}'. Re-export bridge-dog.glb.");
                var sole = (JArray)leg["sole"];
                // x is negated to bring the export's right-handed coordinates into Unity's
                // left-handed space; the contact points below are flipped the same way.
                legMeta.Add((((JArray)leg["bones"]).Select(b => Bone((string)b)).ToArray(),
                    new Vector3(-(float)sole[0], (float)sole[1], (float)sole[2])));
            }
            var spinePath = ((JArray)rig["spine"]).Select(b => Bone((string)b)).ToArray();
            model = Root.transform;
            spineRoot = spinePath[0];
            // Short spines fall back in place: with one bone, spineNext and spine2 are both that
            // bone; with two, spine2 reuses spineNext.
            spineNext = spinePath.Length > 1 ? spinePath[1] : spinePath[0];
            spine2 = spinePath.Length > 2 ? spinePath[2] : spineNext;
            chest = spinePath[spinePath.Length - 1];
            chestChildren = chest.Cast<Transform>().ToArray();
            neck1 = Bone((string)rig["neck"][0]); neck2 = Bone((string)rig["neck"][1]);
            head = Bone((string)rig["head"]); jaw = Bone((string)rig["jaw"]);
            tongue1 = Bone((string)rig["tongue"][0]); tongue2 = Bone((string)rig["tongue"][1]);
            tail = Bone((string)rig["tail"]);
            lit = (string)rig["shading"] == "lit";
            furTemplate = asset.material;
            WithersHeight = ((float?)rig["witherHeightMeters"]).GetValueOrDefault();
            MotionWatch.Add(Root, PantVolumeOpening * Size, "dog").SharpensTaa = true;
            hips = spinePath[0];
            spineMid = spinePath.Length > 1 ? spinePath[1] : spinePath[0];
            var hindRight = legList?.FirstOrDefault(l => (string)l["id"] == "hr")?["bones"] as JArray
                ?? throw DiscardInstance("Bridge's rig metadata has no right hind leg (legs: hr). Re-export bridge-dog.glb.");
            for (int i = 0; i < 4; i++)
                scratchLeg[i] = Bone((string)hindRight[Math.Min(i, hindRight.Count - 1)]);
            // Without a tailChain array the single tail bone becomes a one-segment chain, so
            // tailAngle and tailRate always get at least one entry.
            tailChain = rig["tailChain"] is JArray tc
                ? tc.Select(b => Bone((string)b)).ToArray()
                : new[] { tail };
            tailAngle = new Vector2[tailChain.Length];
            tailRate = new Vector2[tailChain.Length];
            earBase[0] = Bone((string)rig["ears"]["left"][0]); earTip[0] = Bone((string)rig["ears"]["left"][1]);
            earBase[1] = Bone((string)rig["ears"]["right"][0]); earTip[1] = Bone((string)rig["ears"]["right"][1]);
            bones = Root.GetComponentsInChildren<Transform>(true);
            // Taken before LoadClips and the pose sampling below, which move bones; ResetToRest
            // later restores these values.
            foreach (var b in bones) rest[b] = (b.localPosition, b.localRotation);
            // Captured at rest, so these head-space axes describe the model's forward and up with
            // no clip applied.
            headForwardLocal = head.InverseTransformDirection(model.forward);
            headUpLocal = head.InverseTransformDirection(model.up);
            // Find returns null when the named child is absent, and then the next line falls back
            // to the first Animator's transform, or to the root itself.
            clipRoot = string.IsNullOrEmpty(asset.clipRoot) ? null : Root.transform.Find(asset.clipRoot);
            clipRoot ??= Root.GetComponentInChildren<Animator>(true)?.transform ?? Root.transform;
            // Scratch space for AddLoop, sized once here so each loop blend allocates nothing.
            clipSaved = new (Vector3, Quaternion)[bones.Length];
            LoadClips(asset, rig);
            barkPeak = BarkPeak();
            SetUpFace(rig, Bone);
            // The bones a sampled clip must not overwrite: the model root, the tail chain, the ears
            // and the face's own bones.
            var excluded = new HashSet<Transform> { model };
            if (tailChain != null) foreach (var seg in tailChain) if (seg != null) excluded.Add(seg);
            for (int s = 0; s < 2; s++)
            {
                if (earBase[s] != null) excluded.Add(earBase[s]);
                if (earTip[s] != null) excluded.Add(earTip[s]);
            }
            foreach (var lid in lids) if (lid.bone != null) excluded.Add(lid.bone);
            foreach (var brow in brows) if (brow.bone != null) excluded.Add(brow.bone);
            foreach (var ball in eyeBalls) if (ball.bone != null) excluded.Add(ball.bone);
            var animated = new List<Transform>(bones.Length);
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (bone == null || excluded.Contains(bone)) continue;
                // A bone carrying a Renderer is skipped, so only pure joint transforms are
                // blended.
                if (bone.GetComponent<Renderer>() != null) continue;           // a renderer's transform carries no motion
                animated.Add(bone);
            }
            // The clips play the export's own rig, bone for bone.
            inertializer = CharacterInertializer.BindExplicit(animated.ToArray(), model, true);
            // Each named pose, sampled off the glb, with the contacts the metadata lists for it.
            foreach (var (pose, key) in new[] { (DogPose.Sit, "sit"), (DogPose.Lie, "lie"), (DogPose.LieSide, "lieSide"), (DogPose.Bow, "bow") })
            {
                var name = (string)rig["poses"]?[key];
                var clip = asset.clips?.FirstOrDefault(c => c != null && c.name == name);
                // A missing pose clip is logged and skipped, and that pose then has no entry in
                // poses or contacts.
                if (clip == null)
                {
                    Debug.LogError($"Bridge has no {key} pose clip ('{name}'). Run unity/tools/gb.sh setup; re-export bridge-dog.glb if it persists.");
                    continue;
                }
                clip.SampleAnimation(clipRoot.gameObject, 0);
                // Snapshots every bone while the clip holds the pose, including bones the clip
                // does not key, which keep their rest values.
                poses[pose] = bones.ToDictionary(b => b, b => (b.localPosition, b.localRotation));
                if (rig["contacts"]?[key] is JArray cs)
                    contacts[pose] = cs.Select(point =>
                    {
                        var bone = Bone((string)point["bone"]);
                        var at = (JArray)point["at"];
                        // Each contact is converted into its bone's local space while the bones
                        // are still in this pose, so the point follows the bone wherever the pose
                        // is later blended.
                        var world = model.TransformPoint(new Vector3(-(float)at[0], (float)at[1], (float)at[2]));
                        return new Contact { bone = bone, local = bone.InverseTransformPoint(world), height = (float)point["height"] };
                    }).ToArray();
                // Puts the skeleton back to rest so the next pose is sampled from the same
                // starting state and not on top of this one.
                ResetToRest();
            }

            // Gaits are scaled only when Size is off 1 by more than 0.001; for example, a Size of
            // 1.0005 uses the unscaled dog gaits.
            var gaits = Mathf.Abs(Size - 1f) > 0.001f ? QuadrupedGaits.Dog().Scaled(Size) : QuadrupedGaits.Dog();
            // The first spine bone drives the pelvis and the rest form the trunk chain; IdleSeed
            // comes from tailKey, which is 1 to 1000, so dogs with different root names idle out
            // of step.
            Locomotion = new QuadrupedLocomotion(Root.transform, spinePath[0], spinePath.Skip(1).ToArray(), legMeta, gaits, groundY)
            { GirdleDrop = true, IdleSeed = tailKey * 0.731f };

            if (rig["gaitClips"] is JObject gcs)
                foreach (var (gait, value) in gcs)
                {
                    var clip = asset.clips?.FirstOrDefault(c => c != null && c.name == (string)value["clip"]);
                    // A gait whose clip is absent is logged and skipped, so gaitClips holds only
                    // gaits that can actually play.
                    if (clip == null)
                    {
                        Debug.LogError($"Bridge has no gait clip '{value["clip"]}' ({gait}). Run unity/tools/gb.sh setup; re-export bridge-dog.glb if it persists.");
                        continue;
                    }
                    gaitClips[gait] = (clip, (float)value["hindLeftLands"], Math.Max(1, (int)value["strides"]));
                }

            MixWalkOnly = asset.id == "bridge-dog";
            // The mix is built only when clips are not the base layer and the -dogGait launch
            // argument is not "procedural".
            if (!GaitClipsAsBase && LaunchArguments.Value("-dogGait") != "procedural"
                && rig["gaitClips"] is JObject libraryGaits)
                SetUpMix(libraryGaits, gaits);
            // The clips as the body themselves: the locomotion's whole-body motion is switched off and
            // the clip layer plays before the trunk.
            if (GaitClipsAsBase)
            {
                // With no gait clips the locomotion is left as it is, and its own whole-body
                // motion keeps driving the body.
                if (gaitClips.Count == 0)
                    Debug.LogError("-dogGaitBase clips: Bridge's model has no gait clips (rig metadata gaitClips). Re-export bridge-dog.glb with bridge_acd.py.");
                else
                {
                    Locomotion.WholeBodyMotion = false;
                    Locomotion.BeforeTrunk = GaitClipLayer;
                }
            }

            SetUpRenderers(asset);
            BuildGroundProbes();
            // The belly helper is made only when no enabled skinned mesh's name ends in "Fur" and
            // the spine has more than three bones; it gets the middle spine bones, without the
            // first and the last.
            if (!Root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.enabled && r.name.EndsWith("Fur", StringComparison.Ordinal)) && spinePath.Length > 3)
                lieBelly = DogLieBelly.TryCreate(Root, model, spinePath.Skip(1).Take(spinePath.Length - 2).ToArray(), spinePath[spinePath.Length - 1]);
            // Seeded with the model's current forward so the first smoothing step starts from the
            // facing the dog already has.
            smoothedForward = model.forward;
        }

        /// <summary>
        /// Callers get a read-only view; the list behind it stays owned by this instance.
        /// </summary>
        public IReadOnlyList<string> MissingClips => missingClips;

        /// <summary>
        /// Removes the half-built instance from the scene and returns the exception to throw.
        /// </summary>
        InvalidOperationException DiscardInstance(string message)
        {
            UnityEngine.Object.Destroy(Root);
            return new InvalidOperationException(message);
        }

        /// <summary>Blends a role's loop clip onto the current pose by its difference from the role's
        ///     reference pose, at the given weight; the root, jaw and tongue keep their pose.</summary>
        void AddLoop(string role, float weight, float? at = null)
        {
            // Weights under 0.01 are skipped outright, and a role with no clip or no reference
            // pose adds nothing; a role with those but no entry in clipRanges throws on the next
            // line.
            if (weight < 0.01f || !loops.TryGetValue(role, out var clip) || !clipReference.TryGetValue(role, out var reference)) return;
            var (first, last) = clipRanges[role];
            // Without an explicit time the clip ping-pongs across its range: with first 1, last 3
            // and this.time 5, PingPong(5, 2) gives 1, so the clip is read at 2; a zero-length
            // range is widened to 0.01.
            float time = at ?? first + Mathf.PingPong(this.time, Mathf.Max(0.01f, last - first));
            // The pose from before the call is saved first, because the values the bones hold
            // after KeepBreath are treated as the clip's pose at that time.
            for (int i = 0; i < bones.Length; i++) clipSaved[i] = (bones[i].localPosition, bones[i].localRotation);
            KeepBreath(clip, time);
            // Weights above 1 are clamped, so the clip can at most add its full offset from the
            // reference pose.
            float blend = Mathf.Clamp01(weight);
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                var saved = clipSaved[i];
                // The jaw stays with its own cues.
                if (bone == model || bone == jaw || bone == tongue1 || bone == tongue2) { bone.SetLocalPositionAndRotation(saved.Item1, saved.Item2); continue; }
                // Only the clip's offset from the role's reference pose is applied, on top of the
                // saved pose, so at blend 0.5 a bone gets half its offset in position and half the
                // rotation by slerp.
                var rotationDelta = Quaternion.Inverse(reference[i].rotation) * bone.localRotation;
                bone.SetLocalPositionAndRotation(saved.Item1 + (bone.localPosition - reference[i].position) * blend,
                    saved.Item2 * Quaternion.Slerp(Quaternion.identity, rotationDelta, blend));
            }
        }
    }
}
