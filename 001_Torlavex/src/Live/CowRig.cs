/*
 * Builds a cow under a root transform and animates it each frame. Without a model it hangs
 * separate procedural meshes on a transform tree laid out by CowLayout.Procedural; with a model it
 * places plain bones at CowLayout.Model positions and skins the model mesh to them. Walk must run
 * before Drive, because Drive uses the Locomotion that Walk creates. Each frame Drive restores the
 * rest pose and steps the gait, and Pose then adds kneeling, lying, startle, grazing, chewing,
 * tail and ear motion on top, all shifted by a phase taken from the seed. Pose adds to the body's
 * position and rotation, so it depends on that reset (or on its own reset when there is no
 * locomotion) having run first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex.Live
{
    /// <summary>A cow's body made of parts, with her own gait and ear flicks.</summary>
    public sealed class CowRig
    {
        public const float LieDownSeconds = 5f;
        public const float GetUpSeconds = 3.5f;
        /// <summary>
        /// How far the body sinks at the full side-lying stage.
        /// </summary>
        public const float LieDrop = 0.57f;
        /// <summary>
        /// Degrees of forward body pitch at a full kneel; also the front legs' starting fold angle.
        /// </summary>
        public const float KneelPitch = 15.5f;
        /// <summary>
        /// Height above each leg root of the swing pivot that Walk adds.
        /// </summary>
        public const float SwingPivotAbove = 0.28f;

        readonly CowLayout layout;
        Transform body, neck, head, tail, tailMid, earLeft, earRight;
        readonly Transform[] upperLegs = new Transform[4], lowerLegs = new Transform[4], hooves = new Transform[4];
        readonly Material material;
        readonly List<Mesh> meshes = new List<Mesh>();
        public readonly List<Renderer> Renderers = new List<Renderer>();
        /// <summary>
        /// Set only for a model rig. The order is the bone index order that the model mesh's
        /// weights refer to.
        /// </summary>
        Transform[] bones;
        readonly bool mirrored;
        /// <summary>
        /// Becomes true after the first Drive, which scales the root and resets locomotion only
        /// once.
        /// </summary>
        bool placed;
        /// <summary>
        /// These static accessors always read the procedural layout, even when this rig uses the
        /// model layout.
        /// </summary>
        static CowLayout P => CowLayout.Procedural;
        public static Vector3 NeckRoot => P.NeckRoot;
        public static Vector3 HeadOffset => P.HeadOffset;
        public static Vector3 TailRoot => P.TailRoot;
        public static float RestNeckPitch => P.RestNeckPitch;
        /// <summary>
        /// The head's rest position: the head offset turned by the rest neck pitch about x, added
        /// to the neck root.
        /// </summary>
        public static Vector3 HeadRest => NeckRoot + Quaternion.Euler(RestNeckPitch, 0f, 0f) * HeadOffset;
        public static Vector3 LegRoot(int leg) => P.LegRoots[leg];
        public static Vector3 KneeOffset => P.KneeOffset;
        public static Vector3 HockOffset => P.HockOffset;
        public static Vector3 JointOffset(bool hind) => P.JointOffset(hind);
        public CowModel Model { get; }
        public QuadrupedLocomotion Locomotion { get; private set; }

        /// <summary>
        /// A model rig returns early and builds only bones; the rest builds mesh parts.
        /// </summary>
        CowRig(Transform root, Material material, bool udder, CowModel model, bool mirrored)
        {
            this.material = material;
            Model = model;
            this.mirrored = mirrored;
            layout = model != null ? CowLayout.Model : CowLayout.Procedural;
            if (model != null) { BuildModel(root, udder); return; }
            body = Node("Body", root, new Vector3(0f, 0f, 0f));
            Part(body, CowMeshes.Body(), true);
            // Only dairy cows get the udder part, and it casts no shadow.
            if (udder) Part(body, CowMeshes.Udder(), false);

            neck = Node("Neck", body, layout.NeckRoot);
            Part(neck, CowMeshes.Neck(), true);
            head = Node("Head", neck, layout.HeadOffset);
            Part(head, CowMeshes.Head(), true);
            earLeft = Node("Ear left", head, CowMeshes.EarRoot(-1));
            Part(earLeft, CowMeshes.Ear(-1), false);
            earRight = Node("Ear right", head, CowMeshes.EarRoot(1));
            Part(earRight, CowMeshes.Ear(1), false);

            tail = Node("Tail", body, TailRoot);
            Part(tail, CowMeshes.TailUpper(), false);
            tailMid = Node("Tail lower", tail, layout.TailMidOffset);
            Part(tailMid, CowMeshes.TailLower(), false);

            for (int leg = 0; leg < 4; leg++)
            {
                upperLegs[leg] = Node($"Leg {leg}", body, layout.LegRoots[leg]);
                Part(upperLegs[leg], CowMeshes.UpperLeg(leg >= 2), true);
                lowerLegs[leg] = Node($"Shin {leg}", upperLegs[leg], JointOffset(leg >= 2));
                Part(lowerLegs[leg], CowMeshes.LowerLeg(leg >= 2), true);
                hooves[leg] = Node($"Hoof {leg}", lowerLegs[leg], layout.FootOffset(leg >= 2));
            }
        }

        /// <summary>
        /// The udder follows the dairy breed. Mirroring applies only when a model is given.
        /// </summary>
        public static CowRig Build(Transform root, Material material, uint seed, CowModel model = null) => new CowRig(root, material, CowLook.Dairy(CowLook.Breed(seed)), model, model != null && CowLook.Mirrored(seed));

        /// <summary>Adds a swing pivot above each leg and a fetlock pivot above each
        /// hoof, then hands the legs to the quadruped locomotion.</summary>
        public void Walk(Func<float, float, float> groundY)
        {
            // Each entry pairs a leg's transform chain with its settled hoof point in body space:
            // the leg root plus the joint and foot offsets.
            var parts = new List<(Transform[] chain, Vector3 settled)>();
            for (int leg = 0; leg < 4; leg++)
            {
                bool hind = leg >= 2;
                Vector3 pastern = layout.LegRoots[leg] + layout.JointOffset(hind) + layout.FootOffset(hind);
                var upperPivot = Node(hind ? $"Pelvis {leg}" : $"Shoulder {leg}", body, layout.LegRoots[leg] + Vector3.up * SwingPivotAbove);
                // worldPositionStays keeps the leg where it is while it moves under the new pivot.
                upperLegs[leg].SetParent(upperPivot, true);
                // The fetlock pivot sits 0.04 above the foot point, and the hoof is moved under
                // it.
                var lowerPivot = Node($"Fetlock {leg}", lowerLegs[leg], layout.FootOffset(hind) + Vector3.up * 0.04f);
                hooves[leg].SetParent(lowerPivot, true);
                parts.Add((new[] { upperPivot, upperLegs[leg], lowerLegs[leg], lowerPivot, hooves[leg] }, pastern));
            }
            // The cow's root (body.parent) is the locomotion root, and no spine transforms are
            // passed.
            Locomotion = new QuadrupedLocomotion(body.parent, body, new Transform[0], parts, QuadrupedGaits.Cow(), groundY);
            // Front poles lean toward +z and hind poles toward −z, both slightly down, so front
            // knees and hind hocks bend in opposite directions.
            Locomotion.Legs[0].pole = Locomotion.Legs[1].pole = new Vector3(0f, -0.2f, 1f);
            Locomotion.Legs[2].pole = Locomotion.Legs[3].pole = new Vector3(0f, -0.2f, -1f);
            Locomotion.Legs[2].liftAtStandingReach = Locomotion.Legs[3].liftAtStandingReach = true;
        }

        /// <summary>Walking units call this after every move, every frame.</summary>
        public void Drive(Vector3 center, Vector3 forward, Vector3 velocity, float turnRate, float size, float dt)
        {
            Locomotion.RestPose();
            // The first call sizes the root and resets the feet. Later changes to size are passed
            // to Update but do not rescale the transform.
            if (!placed) { body.parent.localScale = Vector3.one * size; Locomotion.Reset(center, forward, size); placed = true; }
            Locomotion.Update(center, forward, velocity, turnRate, size, dt);
        }

        void BuildModel(Transform root, bool udder)
        {
            /* The model is skinned to plain transforms placed where the procedural
               rig puts its parts. */
            body = Node("Body", root, Vector3.zero);
            neck = Node("Neck", body, layout.NeckRoot);
            head = Node("Head", neck, layout.HeadOffset);
            earLeft = Node("Ear left", head, Vector3.zero);
            earRight = Node("Ear right", head, Vector3.zero);
            tail = Node("Tail", body, layout.TailRoot);
            tailMid = Node("Tail lower", tail, layout.TailMidOffset);
            for (int leg = 0; leg < 4; leg++)
            {
                bool hind = leg >= 2;
                upperLegs[leg] = Node($"Leg {leg}", body, layout.LegRoots[leg]);
                lowerLegs[leg] = Node($"Shin {leg}", upperLegs[leg], layout.JointOffset(hind));
                hooves[leg] = Node($"Hoof {leg}", lowerLegs[leg], layout.FootOffset(hind));
            }
            /* The udder the model baked; shrunk on the beef breeds. */
            Transform udderO = Node("Udder", body, CowLayout.Model.UdderCenter);
            udderO.localScale = Vector3.one * (udder ? 1f : 0.3f);

            bones = new[] { body, neck, head, tail, tailMid,
                upperLegs[0], upperLegs[1], upperLegs[2], upperLegs[3],
                lowerLegs[0], lowerLegs[1], lowerLegs[2], lowerLegs[3], udderO };

            // NearFor picks the mesh to match the seed's mirroring.
            Renderers.Add(Skin(root, "Cow", Model.NearFor(mirrored), material, true));
        }

        SkinnedMeshRenderer Skin(Transform root, string name, Mesh mesh, Material skinMaterial, bool shadows)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            var skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = body;
            skin.sharedMaterial = skinMaterial;
            // Skinned meshes cull by these bounds, so they cover every pose.
            skin.localBounds = new Bounds(new Vector3(0f, 0.1f, 0.1f), new Vector3(2.2f, 2.4f, 3.2f));
            // With offscreen updates off, bounds are not recomputed from the bones, so the fixed
            // bounds above must cover every pose.
            skin.updateWhenOffscreen = false;
            skin.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            // Writes per-object motion vectors when Wildlife.MotionVectors is set, and camera-only
            // ones otherwise.
            skin.motionVectorGenerationMode = Wildlife.MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
            return skin;
        }

        /// <summary>
        /// Needs a model rig, since it reads its mesh from Model and its bones from BuildModel. It
        /// is not added to Renderers, so SetCoverage does not switch it.
        /// </summary>
        public SkinnedMeshRenderer BuildFar(Material farMaterial) => Skin(body.parent, "Far", Model.FarFor(mirrored), farMaterial, true);

        static Transform Node(string name, Transform parent, Vector3 position)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = position;
            return t;
        }

        /// <summary>
        /// Meshes are collected here so that DestroyMeshes can free them; every renderer shares the
        /// rig's material.
        /// </summary>
        void Part(Transform parent, Mesh mesh, bool shadows)
        {
            meshes.Add(mesh);
            var go = new GameObject(mesh.name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            r.motionVectorGenerationMode = Wildlife.MotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;
            Renderers.Add(r);
        }

        /// <summary>0..1 coverage of the coat; at 0 the renderers are switched off.</summary>
        public void SetCoverage(float coverage)
        {
            material.SetFloat("_Coverage", coverage);
            // Coverage at or below 0.001 counts as none and hides every renderer in Renderers.
            bool any = coverage > 0.001f;
            foreach (var r in Renderers) r.enabled = any;
        }

        /// <summary>Which side the cow lies down on. Seed-decided, so she always lies
        /// the same way.</summary>
        public static bool LiesOnLeft(uint seed) => (seed >> 3 & 1) == 0;

        /// <summary>The downed cow kneels (0-50%), then sinks the rest of the way onto
        /// her side. Returns (kneel, side).</summary>
        public static (float kneel, float side) LieStages(float progress) => (Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.5f)), Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((progress - 0.5f) / 0.5f)));

        /// <summary>
        /// The lie argument is progress from 0 to 1 through lying down, push drives the startle,
        /// and t is time in seconds.
        /// </summary>
        public void Pose(float graze, float lie, float push, float t, uint seed)
        {
            // The seed modulo 97 times 0.13 gives a phase from 0 to 12.48 radians that shifts
            // every oscillation below.
            float phase = (seed % 97) * 0.13f;
            // For example, lie 0.25 gives kneel 0.5 and side 0, and lie 0.75 gives kneel 1 and
            // side 0.5.
            var (kneel, side) = LieStages(lie);
            var down = body.parent;
            // Without locomotion nothing restores the rest pose, so the body and leg rotations are
            // cleared here before the additive steps.
            if (Locomotion == null) { body.localPosition = Vector3.zero; body.localRotation = Quaternion.identity; for (int leg = 0; leg < 4; leg++) { upperLegs[leg].localRotation = Quaternion.identity; lowerLegs[leg].localRotation = Quaternion.identity; } }
            var settled = new Vector3[4];
            // The hooves to keep planted: the gait's current foot points, or the hooves' present
            // positions when there is no locomotion.
            for (int leg = 0; leg < 4; leg++) settled[leg] = Locomotion != null ? Locomotion.Legs[leg].current : hooves[leg].position;

            /* The body pitches about the hip; the legs are then closed back onto
               their settled hooves via TwoBone. */
            float startle = push * (0.5f + 0.5f * Mathf.Sin(t * 1.4f + phase));
            float dir = LiesOnLeft(seed) ? 1f : -1f;
            var hip = new Vector3(0f, layout.LegRoots[2].y, layout.LegRoots[2].z);   // pivot at the hind leg roots
            // For example, a full kneel with no side and no startle pitches the body 15.5°. As
            // side rises to 1, the kneel pitch fades out and the body rolls up to 6° toward the
            // lying side.
            float pitch = startle * 5f + KneelPitch * kneel * (1f - side);
            var pitchRot = Quaternion.Euler(pitch, 0f, dir * 6f * side);
            var lieOffset = new Vector3(0f, -LieDrop * side, startle * 0.16f);
            if (pitch > 0.001f || side > 0.0001f || startle > 0.0001f)
            {
                // Adding hip − rot·hip keeps the hip point fixed while the body turns, and the lie
                // drop is added on top. The sum is turned into the body's current orientation.
                body.localPosition += body.localRotation * (hip - pitchRot * hip + lieOffset);
                body.localRotation *= pitchRot;
                // Each leg is re-solved back to its settled hoof. Front knees use a mostly
                // downward pole and hind legs a rearward one.
                for (int leg = 0; leg < 4; leg++) QuadrupedLocomotion.TwoBone(upperLegs[leg], lowerLegs[leg], hooves[leg], settled[leg], leg < 2 ? down.forward * 0.2f - down.up : -down.forward);
            }

            // The front legs start folding as soon as either stage begins.
            float both = Mathf.Max(kneel, side);
            if (both > 0.0001f)
            {
                for (int leg = 0; leg < 2; leg++)   // her legs fold under the kneel; for the lie they fold toward the body
                {
                    // As side goes from 0 to 1, the upper front leg swings from −15.5° to −58° and
                    // the shin from 92° to 146°.
                    var folded = Quaternion.Euler(Mathf.Lerp(-KneelPitch, -58f, side), 0f, 0f);
                    var collapsed = Quaternion.Euler(Mathf.Lerp(92f, 146f, side), 0f, 0f);
                    upperLegs[leg].localRotation = Quaternion.Slerp(upperLegs[leg].localRotation, folded, both);
                    lowerLegs[leg].localRotation = Quaternion.Slerp(lowerLegs[leg].localRotation, collapsed, both);
                }
            }
            /* Lying on her side, the hind legs either fold back along the flank or
               bow outward rather than swinging through the body. */
            if (side > 0.0001f)
            {
                for (int leg = 2; leg < 4; leg++)
                {
                    bool near = leg == 2;
                    // Leg 2 is tucked when it is on the side she lies on, and the other hind leg
                    // bows out; outward sets the direction of that roll.
                    bool tucked = near == LiesOnLeft(seed);   // own side folds back along the flank
                    float outward = near ? -1f : 1f;
                    var upper = tucked
                        ? Quaternion.Euler(-52f, 0f, 0f)
                        : Quaternion.Euler(0f, 0f, outward * 32f) * Quaternion.Euler(-22f, 0f, 0f);   // the hock bows out as the leg rides up
                    var lower = tucked ? Quaternion.Euler(-48f, 0f, 0f) : Quaternion.Euler(-82f, 0f, 0f);
                    upperLegs[leg].localRotation = Quaternion.Slerp(upperLegs[leg].localRotation, upper, side);
                    lowerLegs[leg].localRotation = Quaternion.Slerp(lowerLegs[leg].localRotation, lower, side);
                }
            }

            /* Graze lowers the head; now and then she swings her head aside instead,
               which pauses the grazing. */
            float swat = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Sin(t * 0.21f + phase) * 3f - 2.2f));
            // The swat gate opens only while the sine is above about 0.73 and peaks at
            // smoothstep(0.8) ≈ 0.90, so grazing never fully stops.
            float grazing = graze * (1f - swat);
            float nod = Locomotion != null ? Locomotion.HeadNod * Mathf.Rad2Deg : 0f;   // her gait's head bob
            // The neck pitch adds up the rest pitch, the grazing drop, the startle lift, a kneel
            // dip that fades as she rolls, a side lift, a swat lift and the gait's head bob.
            float neckPitch = layout.RestNeckPitch + grazing * layout.GrazeNeck + push * 20f + kneel * (1f - side) * 18f - side * 6f - swat * graze * 8f + nod;
            neck.localRotation = Quaternion.Euler(neckPitch, grazing * 9f * Mathf.Sin(t * 0.5f + phase), 0f);
            float chew = grazing * 3f * Mathf.Sin(t * 6f);   // chewing under the downward nod
            // Only while lying does she slowly sway her head, by up to 20°.
            float scratch = side * 20f * Mathf.Sin(t * 0.13f + phase);
            head.localRotation = Quaternion.Euler(grazing * layout.GrazeHead + push * 10f + chew, swat * 18f * Mathf.Sin(phase) + scratch, 0f);

            // The gate is open only while its sine is above 0.625, giving bursts of 32° wagging at
            // 5.2 rad/s, cut to 30% when she lies fully on her side.
            float wag = Mathf.Clamp01(Mathf.Sin(t * 0.37f + phase * 2f) * 4f - 2.5f) * 32f * (1f - 0.7f * side) * Mathf.Sin(t * 5.2f + phase);
            tail.localRotation = Quaternion.Euler(layout.TailPitch, wag, wag * 0.3f);
            tailMid.localRotation = Quaternion.Euler(layout.TailMidPitch, wag * 0.6f, 0f);

            // Ears flick in short bursts atop their canted roots
            float flickL = Mathf.Clamp01(Mathf.Sin(t * 0.9f + phase) * 8f - 7f);
            // Each gate opens only while its sine is above 0.875. The two ears run at different
            // rates, so their flicks rarely line up.
            float flickR = Mathf.Clamp01(Mathf.Sin(t * 0.73f + phase * 3f) * 8f - 7f);
            // The ears rest canted ±12° in roll; a flick adds up to 25° of pitch and 18° more
            // roll, mirrored between the ears.
            earLeft.localRotation = Quaternion.Euler(-flickL * 25f, 0f, -12f - flickL * 18f);
            earRight.localRotation = Quaternion.Euler(-flickR * 25f, 0f, 12f + flickR * 18f);
        }

        /// <summary>
        /// The hoof's world position.
        /// </summary>
        public Vector3 Hoof(int leg) => hooves[leg].position;

        /// <summary>Destroys the meshes the procedural rig created.</summary>
        public void DestroyMeshes()
        {
            // Only the procedural parts were collected, so a model rig frees nothing here.
            // Clearing the list makes a second call do nothing.
            foreach (var m in meshes) Herd.Kill(m);
            meshes.Clear();
        }
    }
}
