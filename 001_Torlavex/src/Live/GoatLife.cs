/*
 * Animates one goat's idle life by turning the bones of its rig and by writing its coat onto a
 * material. Create finds the expression bones by role and seeds a random stream from the goat's
 * id. Each frame, Tick advances a small activity machine (graze, look, chew) and damps a set of
 * motion weights toward their targets. Apply then turns those weights into bone rotations and
 * scales, so Tick must run before Apply in a frame. Speaking and Lying are set from outside and
 * only read by Tick.
 */
using System;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Torlavex.Live
{
    /// The goat's coat and horn colours written onto its material.
    public static class GoatLookMaterial
    {
        /// <summary>
        /// Packs pattern, patch, seed and pointStrength into one vector so a single property
        /// carries all four; a buck gets a horn tint lower in every channel than a doe's.
        /// </summary>
        public static void ApplyTo(this GoatLook look, Material material)
        {
            material.SetColor("_CoatA", look.coatA);
            material.SetColor("_CoatB", look.coatB);
            material.SetColor("_CoatPoints", look.points);
            material.SetColor("_CoatLight", look.light);
            material.SetVector(
                "_Pattern",
                new Vector4(look.pattern, look.patch, look.seed, look.pointStrength)
            );
            material.SetColor("_HornTint", look.buck ? new Color(0.44f, 0.38f, 0.3f) : new Color(0.52f, 0.47f, 0.38f));
        }
    }

    /// The small behaviour a flock is made of: an idle goat grazes (head down with a long neck),
    /// looks about or chews, and turns its head toward something to look at when it has one.
    ///
    /// Each goat's look bounds its own horns, beard and ears. Ears flick alone;
    /// the tail swishes, and lifts when it runs.
    public sealed class GoatLife
    {
        /// <summary>
        /// Degrees at full strength: in Apply the graze terms are scaled by the 0-1 graze weight
        /// and the call terms by the 0-1 voice weight, so a fully grazing goat bends its neck base
        /// 69 and its neck 29 while its head turns back 43.
        /// </summary>
        private const float GrazeNeckBase = 69f,
            GrazeNeck = 29f,
            GrazeHead = -43f,
            GrazeSpine = 3f,
            CallJaw = 18f,
            CallHead = 12f,
            CallNeck = 8f;

        private enum Activity
        {
            Graze,
            Look,
            Chew,
        }

        private readonly Transform neckBase,
            neck,
            head,
            jaw,
            earLeft,
            earRight,
            hornLeft,
            hornRight,
            beard,
            tail,
            spineFront;
        private readonly GoatLook look;
        private PresentationRandom random;

        private Activity activity = Activity.Graze;
        private float activityLeft;
        private float time;
        private bool wasEating;

        // The state of the motion
        private float graze,
            lookYaw,
            lookPitch,
            chew,
            alert,
            earLeft1,
            earRight1,
            tailLift,
            tailSwish,
            lookForward,
            voice;
        /// <summary>
        /// A flick time of -1 means no flick is running; otherwise it counts the seconds since the
        /// flick began, while the next times count down to the next flick.
        /// </summary>
        private float earFlickTime = -1f,
            tailFlickTime = -1f,
            targetYaw,
            targetPitch,
            nextEarFlick,
            nextTailFlick;
        private int earFlickSide;

        /// The goat is speaking: the jaw opens with the voice and the head turns up into the bleat.
        public bool Speaking;

        /// The goat is lying: it does not graze.
        public bool Lying;

        public GoatLook Look => look;

        public Transform Head => head;
        public float Graze => graze;

        /// The expression for a goat's rig, or null where the rig names no expression bones.
        public static GoatLife Create(Transform root, GoatRig rig, string id)
        {
            // With no expression roles there is nothing to move, so no GoatLife is made; a role
            // missing from the map becomes a null bone, and a missing front spine falls back to a
            // bone named thorax.
            if (rig.expression.Count == 0)
                return null;
            var spineFront = GoatGait.Find(root, "spine_front") ?? GoatGait.Find(root, "thorax");
            return new GoatLife(role =>
                rig.expression.TryGetValue(role, out var name)
                    ? GoatGait.Find(root, name)
                    : null,
                spineFront,
                id
            );
        }

        private GoatLife(Func<string, Transform> bone, Transform spineFront, string id)
        {
            this.neckBase = bone("neckBase");
            this.neck = bone("neck");
            this.head = bone("head");
            this.jaw = bone("jaw");
            this.earLeft = bone("earLeft");
            this.earRight = bone("earRight");
            this.hornLeft = bone("hornLeft");
            this.hornRight = bone("hornRight");
            this.beard = bone("beard");
            this.tail = bone("tail");
            this.spineFront = spineFront;
            this.look = GoatLook.For(id);
            this.random = new PresentationRandom(GoatLook.Hash(id) ^ 0x5BD1E995u);
            // The first activity is a graze on a draw under 0.6 and a look otherwise, and the
            // first countdowns are random, so goats with different ids start their cycles apart.
            this.activity = random.Next() < 0.6f ? Activity.Graze : Activity.Look;
            this.activityLeft = random.Range(0.5f, 4f);
            this.nextEarFlick = random.Range(1f, 4f);
            this.nextTailFlick = random.Range(2f, 6f);
        }

        /// Move toward a target without snapping; time-based so 120fps looks like 60.
        private static float Damp(float value, float target, float rate, float dt) =>
            value + (target - value) * (1f - Mathf.Exp(-rate * dt));

        /// Settle into an activity: a goat always does one of three things -
        ///
        ///  * Graze, the default - head down in a long arch;
        ///  * Look  - turns its head about, or toward `attention` where there is one;
        ///  * Chew  - the jaw movement happens here; the head stays where the goat left it.
        ///
        /// `attention` is where an idle goat looks, when it has something to look at.
        public void Tick(float dt, bool idle, bool running, bool eating, UnityEngine.Vector3 headPosition, UnityEngine.Vector3? attention, UnityEngine.Transform root, float forwardSign)
        {
            // A hitch longer than 0.1 s advances the motion as if only 0.1 s had passed, and a
            // negative step becomes zero.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            time += dt;

            if (idle && attention.HasValue)
            {
                // Something to look at: a still goat turns to it and holds the look.
                if (activity != Activity.Look)
                {
                    activity = Activity.Look;
                    targetYaw = 0f;
                    targetPitch = 0f;
                }
                // The countdown does not run while there is attention, and at least 0.5 s is kept
                // for when it goes, so the goat keeps looking briefly afterwards; the zeroed
                // targets then bring its head back to straight.
                activityLeft = Mathf.Max(activityLeft, 0.5f);
            }
            else if (idle)
            {
                // The moment a standing goat starts eating, the first thing it does is graze.
                if (eating && !wasEating)
                {
                    activity = Activity.Graze;
                    activityLeft = random.Range(3f, 6f);
                    targetYaw = random.Range(-8f, 8f);
                    targetPitch = 0f;
                }

                activityLeft -= dt;

                if (activityLeft <= 0f)
                {
                    ChooseActivity(eating, false);
                }
            }
            else if (activity != Activity.Look)
            {
                // Not standing idle: the head is the body's anyway, so an interrupted look stops looking.
                activity = Activity.Look;
                targetYaw = 0f;
                targetPitch = 0f;
            }

            // Eating counts only while idle, so a goat that walks and then stops to eat again
            // starts with a graze again.
            wasEating = eating && idle;
            var wantsGraze = idle && activity == Activity.Graze && !Lying && !Speaking;
            // Grazing rises at rate 2.2 and falls at 4.5, so the head comes up faster than it goes
            // down. Damp closes the fraction 1 - exp(-rate*dt) of the gap: at dt 0.1 and rate 2.2
            // that is about 20% a step, and two half steps land where one whole step would.
            graze = Damp(graze, wantsGraze ? 1f : 0f, wantsGraze ? 2.2f : 4.5f, dt);

            var yaw = idle ? targetYaw : 0f;
            var pitch = idle ? targetPitch : 0f;

            if (idle && activity == Activity.Look && attention.HasValue)
            {
                var toward = attention.Value - headPosition;
                var forward = root.forward * forwardSign;
                var flat = Vector3.ProjectOnPlane(toward, root.up);
                // Yaw is the signed angle about the root's up from flat forward to the flat
                // direction of the target, clamped to 75 degrees either way.
                yaw = Mathf.Clamp(
                    Vector3.SignedAngle(Vector3.ProjectOnPlane(forward, root.up), flat, root.up),
                    -75f,
                    75f
                );
                // Pitch is the target's elevation, negated so that a target above gives a negative
                // angle: a target 1 m up and 1 m out is 45 degrees above, giving -45, which is
                // clamped to -25.
                pitch = Mathf.Clamp(-Mathf.Atan2(Vector3.Dot(toward, root.up), flat.magnitude) * Mathf.Rad2Deg, -25f, 20f);
            }

            lookYaw = Damp(lookYaw, yaw, 3.5f, dt);
            lookForward = Damp(
                lookForward,
                idle && activity == Activity.Look ? 1f : 0f,
                3f,
                dt
            );
            lookPitch = Damp(lookPitch, pitch, 3.5f, dt);
            // The jaw chews while the goat is idle and not looking, or while its head is mostly
            // down, and never while it is speaking.
            var chewing = ((idle && activity != Activity.Look) || graze > 0.5f) && !Speaking;
            chew = Damp(chew, chewing ? 1f : 0f, 5f, dt);

            // Calling rides ahead of everything the idle does: the mouth opens under it and the
            // head turns up into it.
            voice = Damp(voice, Speaking ? 1f : 0f, Speaking ? 22f : 12f, dt);

            // Running pricks the ears.
            alert = Damp(alert, running ? 1f : 0f, 6f, dt);

            // Ears flick alone; the tail swishes, and lifts when it runs.
            nextEarFlick -= dt;
            if (nextEarFlick <= 0f)
            {
                earFlickTime = 0f;
                earFlickSide = random.Next() < 0.5f ? -1 : 1;
                nextEarFlick = random.Range(1.5f, 6f);
            }
            var flick = 0f;
            if (earFlickTime >= 0f)
            {
                earFlickTime += dt;
                // A half sine over 0.28 s: the ear rises to full at 0.14 s and falls back to zero,
                // and only the chosen ear receives it.
                flick = Mathf.Sin(Mathf.Clamp01(earFlickTime / 0.28f) * Mathf.PI);
                if (earFlickTime > 0.28f)
                    earFlickTime = -1f;
            }
            earLeft1 = earFlickSide < 0 ? flick : 0f;
            earRight1 = earFlickSide > 0 ? flick : 0f;

            nextTailFlick -= dt;
            if (nextTailFlick <= 0f)
            {
                tailFlickTime = 0f;
                nextTailFlick = random.Range(2f, wantsGraze ? 5f : 8f);
            }
            tailSwish = 0f;
            if (tailFlickTime >= 0f)
            {
                tailFlickTime += dt;
                // 28 rad/s over 0.45 s comes to about 12.6 rad, two full swings, fading linearly
                // to nothing at the end.
                tailSwish =
                    Mathf.Sin(tailFlickTime * 28f) * Mathf.Clamp01(1f - tailFlickTime / 0.45f);
                if (tailFlickTime > 0.45f)
                    tailFlickTime = -1f;
            }
            tailLift = Damp(tailLift, running ? 1f : wantsGraze ? 0.35f : 0.15f, 4f, dt);
        }

        /// <summary>
        /// While eating, a roll under 0.8 grazes; otherwise the rolls split 55% graze, 30% look and
        /// 15% chew. A look gets a yaw of up to 55 degrees and a pitch from -12 to 6, while graze
        /// and chew turn the head by up to 12 and keep its pitch at zero.
        /// </summary>
        private void ChooseActivity(bool eating, bool attention)
        {
            var roll = random.Next();
            if (eating && roll < 0.8f)
                activity = Activity.Graze;
            else if (attention && roll < 0.45f)
                activity = Activity.Look;
            else
                activity = roll < 0.55f ? Activity.Graze
                    : roll < 0.85f ? Activity.Look
                    : Activity.Chew;

            activityLeft = activity switch
            {
                Activity.Graze => random.Range(3f, 8f),
                Activity.Look => random.Range(1.5f, 4f),
                _ => random.Range(2f, 4f),
            };
            targetYaw = activity == Activity.Look
                ? random.Range(-55f, 55f)
                : random.Range(-12f, 12f);
            targetPitch = activity == Activity.Look ? random.Range(-12f, 6f) : 0f;
        }

        /// <summary>
        /// Each rotation is pre-multiplied in world space onto the bone's current rotation, so
        /// Apply adds to whatever pose the bone holds when it runs. Parents are turned before
        /// children, so each child is carried by its parent's turn and then adds its own.
        /// </summary>
        public void Apply(Transform root, float forwardSign)
        {
            void Rotate(Transform bone, Vector3 axis, float degrees)
            {
                if (bone != null && degrees != 0f)
                    bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
            }

            var side = root.right * forwardSign;
            var up = root.up;
            var dir = root.forward * forwardSign;

            // The grazing head bob - tiny, so the neck reads as weight, not bounce.
            var bob =
                graze * Mathf.Max(0f, Mathf.Sin(time * 3.1f)) * GrazeSpine * 2f;
            // The bob built above takes only the positive half of the sine: up to 6 degrees of dip
            // on a period of about 2 s, then a rest.
            Rotate(spineFront, side, graze * GrazeSpine);
            Rotate(neckBase, side, graze * GrazeNeckBase + lookPitch * 0.35f);
            // The look is shared down the neck: yaw weights 0.3 + 0.3 + 0.4 and pitch weights 0.35
            // + 0.3 + 0.35 both sum to 1, so the head ends at the full lookYaw and lookPitch.
            Rotate(neckBase, up, lookYaw * 0.3f);
            Rotate(neck, side, graze * GrazeNeck + lookPitch * 0.3f - voice * CallNeck);
            Rotate(neck, up, lookYaw * 0.3f);
            Rotate(head, side, graze * GrazeHead + lookPitch * 0.35f + bob - voice * CallHead);
            Rotate(head, up, lookYaw * 0.4f);
            // Chewing opens the jaw 0 to 7 degrees at 12.5 rad/s and grinds it side to side by 4
            // degrees at half that rate; the voice adds up to 18 degrees of opening.
            var chewAmount = chew * (0.5f + 0.5f * Mathf.Sin(time * 12.5f));
            Rotate(jaw, side, chewAmount * 7f + voice * CallJaw);
            Rotate(jaw, up, chew * Mathf.Sin(time * 6.25f) * 4f);

            // Ears: alertness pricks them, a look forward lays them back a little.
            // The flick is one ear only.
            var earMood = alert * 45f + earLeft1 * 25f - lookForward * 15f; // deg of pricking
            // The left ear turns by the negated mood and the right ear by the mood, so the two
            // ears mirror each other; at full alert each pricks 45 degrees, a flick adds 25 and a
            // full look forward takes away 15.
            Rotate(earLeft, up, -earMood);
            Rotate(earLeft, dir, alert * 10f - earLeft1 * 15f);
            earMood = alert * 45f + earRight1 * 25f - lookForward * 15f;
            Rotate(earRight, up, earMood);
            Rotate(earRight, dir, -alert * 10f + earRight1 * 15f);

            // Tail: lifted, and swished about the body.
            Rotate(tail, side, -tailLift * 35f);
            Rotate(tail, up, tailSwish * 30f);

            // Scales are set outright rather than multiplied, so unlike the rotations they do not
            // build up from frame to frame; the beard never goes below 0.001.
            if (hornLeft != null) hornLeft.localScale = Vector3.one * look.horns;
            if (hornRight != null) hornRight.localScale = Vector3.one * look.horns;
            if (beard != null) beard.localScale = Vector3.one * Mathf.Max(0.001f, look.beard);
            if (earLeft != null) earLeft.localScale = Vector3.one * look.ears;
            if (earRight != null) earRight.localScale = Vector3.one * look.ears;
        }
    }
}
