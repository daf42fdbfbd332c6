/*
 * Reads where a character's eyes sit into one EyeRig in a single bind space, taken either from a
 * head mesh whose second UV set holds a face layout or from two eyeball meshes. CharacterEyes
 * keeps that rig. Once per frame, through Tick, it picks a work, camera or away look on seeded
 * random timers, eases both pupils toward the chosen point, runs blinks and writes gaze and
 * openness into the skin material. EyeLook.Apply sets the skin's fixed eye shape from the same
 * rig. SetEyeballs passes the latest gaze and openness to separate eyeball materials, so it
 * belongs after Tick in a frame. MotionFocusSpec separately describes how the head turns toward a
 * focus.
 */
using System;
using UnityEngine;

namespace Torlavex.Character
{
    /// <summary>
    /// The eyes' positions on the character's own head mesh, read once from the vertices and
    /// the face layout the mesh carries in its second UV set. Everything is in the mesh's bind
    /// space.
    /// </summary>
    [Serializable]
    public struct EyeRig
    {
        /// <summary>The two eyes' rest centres.</summary>
        public Vector3 leftCentre, rightCentre;
        /// <summary>Character right / up / facing-out, mesh space and unit length.</summary>
        public Vector3 across, up, forward;
        /// <summary>Each eye's distance across, metres.</summary>
        public float eyeX;
        /// <summary>The eye's width on the mesh.</summary>
        public float eyeWidth;

        /// <summary>Whether a rig was read.</summary>
        public bool Valid => eyeWidth > 0f && forward != Vector3.zero;

        /// <summary>Reads the rig off a mesh's vertices and UV2.</summary>
        public static EyeRig FromMesh(Mesh mesh, float eyeX, float eyeWidth)
        {
            var v = mesh.vertices;
            var uv2 = mesh.uv2;
            // Positions and layout are matched index for index, so a missing layout, or one sized
            // unlike the vertices, stops the read.
            if (uv2 == null || uv2.Length != v.Length)
            {
                throw new InvalidOperationException(mesh.name + ": no second UV set, so no face layout " +
                    "(art-pipeline/characters/test1/eyes.py writes it).");
            }

            // Over the vertices that have a place on the face: which way is across, how high
            // the layout's origin sits, and how far out the face is.
            double across = 0, upSum = 0;
            double outSum = 0;
            int faceCount = 0;
            for (int i = 0; i < v.Length; i++)
            {
                // Only vertices whose layout x and y both lie in [-1, 1] count as face; every sum
                // in this loop skips the rest.
                if (Mathf.Abs(uv2[i].x) > 1f || Mathf.Abs(uv2[i].y) > 1f) continue;
                // The sign of the summed products of layout x and mesh x decides which mesh
                // direction becomes across.
                across += uv2[i].x * v[i].x;
                // Each face vertex's height minus its layout height estimates the layout origin's
                // height; the mean becomes headY.
                upSum += v[i].y - uv2[i].y;

                outSum += v[i].z;
                faceCount++;
            }

            // Fewer than 16 face vertices are too few samples for these averages, so the mesh is
            // refused.
            if (faceCount < 16)
            {
                throw new InvalidOperationException($"{mesh.name}: only {faceCount} vertices carry a place " +
                    "on the face.");
            }

            // up is taken as mesh +Y as it stands; only across and forward are decided from the
            // data.
            var rig = new EyeRig { eyeX = eyeX, eyeWidth = eyeWidth, up = Vector3.up };
            rig.across = across >= 0 ? Vector3.right : Vector3.left;

            float headY = (float)(upSum / faceCount);
            // Gathers a slice through the whole head, front and back alike: vertices within 0.05
            // of headY and within 0.15 of the centre line.
            double outThere = 0; int lowCount = 0;
            for (int i = 0; i < v.Length; i++)
            {
                if (Mathf.Abs(v[i].y - headY) > 0.05f || Mathf.Abs(v[i].x) > 0.15f) continue;
                outThere += v[i].z;
                lowCount++;
            }
            // If the face vertices' mean z is at least the slice's, the face points toward +z.
            // With no slice vertices, Math.Max keeps the divisor at 1 and the slice mean reads as
            // 0.
            rig.forward = outSum / faceCount >= outThere / Math.Max(lowCount, 1)
                ? Vector3.forward : Vector3.back;

            for (int side = 0; side < 2; side++)
            {
                // Side 0 fills leftCentre from layout x +eyeX; side 1 fills rightCentre from
                // -eyeX.
                var centre = new Vector2(side == 0 ? eyeX : -eyeX, 0f);
                double zSum = 0, zWeight = 0; double maxMiss = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    float d = (uv2[i] - centre).magnitude;
                    // Only vertices within 0.012 layout units of this eye's layout centre take
                    // part in its depth.
                    if (d > 0.012f) continue;

                    var layout = new Vector2(Vector3.Dot(v[i], rig.across),
                                             v[i].y - headY);
                    // maxMiss records how far the layout rebuilt from a vertex's position (across,
                    // height above headY) strays from its stored UV2.
                    maxMiss = Math.Max(maxMiss, (layout - uv2[i]).magnitude);

                    // Inverse-distance weight: a vertex at the centre weighs 1000 and one at the
                    // 0.012 edge about 77, so the depth follows the closest vertices.
                    double w = 1.0 / (d + 0.001);
                    zSum += Vector3.Dot(v[i], rig.forward) * w;
                    zWeight += w;
                }

                if (zWeight <= 0)
                {
                    throw new InvalidOperationException($"{mesh.name}: no face vertex within 12 mm of the " +
                        $"eye at x {centre.x:0.000} m.");
                }

                // A mismatch over 0.002 means the layout and the vertices disagree, and the read
                // is refused rather than placing the eye wrongly.
                if (maxMiss > 0.002)
                {
                    throw new InvalidOperationException($"{mesh.name}: the face layout is {maxMiss * 1000:0.0} mm " +
                        $"off the rest positions near an eye; export the body again.");
                }

                // The centre combines the layout x along across, headY along up and the weighted
                // depth along forward.
                var ball = rig.across * centre.x + Vector3.up * headY + rig.forward * (float)(zSum / zWeight);
                if (side == 0) rig.leftCentre = ball; else rig.rightCentre = ball;
            }

            return rig;
        }

        /// <summary>
        /// Reads the rig off the two eyeball meshes. Each ball's centre and gaze point are read
        /// from its own vertices; the right ball's are brought into the left ball's head bind
        /// space, so everything in the returned rig is in that one space.
        /// </summary>
        public static EyeRig FromEyeballs(Mesh left, Matrix4x4 leftHeadBind,
                                          Mesh right, Matrix4x4 rightHeadBind)
        {
            (Vector3 rest, Vector3 gaze, float r1) = ReadBall(left);
            (Vector3 rest2, Vector3 gaze2, float r2) = ReadBall(right);
            // The second ball's vertices live in its own bind's space.
            Matrix4x4 toLeft = leftHeadBind.inverse * rightHeadBind;
            // toLeft applies the right head bind, then the inverse of the left one, bringing both
            // the right rest point and the right gaze point into the left ball's space.
            rest2 = toLeft.MultiplyPoint3x4(rest2);
            gaze2 = toLeft.MultiplyPoint3x4(gaze2);

            // Between the two gazes; across is the eyes' spacing projected off that.
            var forward = ((gaze - rest).normalized + (gaze2 - rest2).normalized).normalized;
            // Projecting removes any forward part, so across is perpendicular to forward;
            // coincident centres give zero, which the check below rejects.
            var across = Vector3.ProjectOnPlane(rest - rest2, forward).normalized;
            var up = Vector3.Cross(forward, across).normalized;
            // Cross(forward, across) gives up, flipped where needed so its mesh y is never
            // negative.
            if (up.y < 0f) up = -up;

            float width = (r1 + r2) * 0.5f;
            var delta = rest - rest2;
            float apart = delta.magnitude;
            // A pair is accepted only with a mean radius of 4–25 mm and centres 30–120 mm apart.
            // For example, 12 mm balls 62 mm apart pass.
            if (width < 0.004f || width > 0.025f || apart < 0.03f || apart > 0.12f
                || across == Vector3.zero)
            {
                throw new InvalidOperationException(
                    $"{left.name} and {right.name}: balls of {r1 * 1000f:0.0} and {r2 * 1000f:0.0} mm, " +
                    $"{apart * 1000f:0} mm apart, are not a pair of eyes.");
            }
            // Each centre moves one radius along forward, onto the front of its ball. eyeWidth is
            // divided by BallRadius so that BallRadius × eyeWidth gives the radius back, e.g.
            // 0.012 / 0.34 ≈ 0.0353. eyeX is half the spacing.
            return new EyeRig
            {
                leftCentre = rest + forward * width, rightCentre = rest2 + forward * width,
                across = across, up = up, forward = forward, eyeX = apart * 0.5f,
                eyeWidth = width / CharacterEyes.BallRadius,
            };
        }

        // The ball: its centre (the bounds' centre), its gaze point (the mean position of the
        // vertices at the top of the UV's V range) and its mean radius.
        internal static (Vector3 rest, Vector3 gaze, float r) ReadBall(Mesh mesh)
        {
            var v = mesh.vertices; var uv = mesh.uv;
            // Both checks run before anything is read, so the loops below always have at least 16
            // vertices, each with a UV.
            if (v.Length < 16 || uv == null || uv.Length != v.Length)
            {
                throw new InvalidOperationException($"{mesh.name}: not an eyeball " +
                    "(it needs its vertices and their UVs).");
            }

            // The centre is the bounds' centre, not the vertex mean, so uneven vertex density does
            // not shift it.
            var rest = mesh.bounds.center;
            double radius = 0;
            float ring = float.MinValue;
            for (int i = 0; i < v.Length; i++)
            {
                radius += (v[i] - rest).magnitude;
                // ring ends as the highest V of any vertex.
                ring = Mathf.Max(ring, uv[i].y);
            }

            var gaze = Vector3.zero; int gazeCount = 0;
            for (int i = 0; i < v.Length; i++)
            {
                // Vertices within 0.03 of the top V form the gaze band. The vertex holding the top
                // V always passes, so gazeCount is never zero.
                if (uv[i].y < ring - 0.03f) continue;
                gaze += v[i];
                gazeCount++;
            }
            // The radius is the mean distance of all vertices from the bounds' centre.
            return (rest, gaze / gazeCount, (float)(radius / v.Length));
        }
    }

    /// <summary>
    /// The eyes' look — the values and colours the skin shader's eye layer reads.
    /// </summary>
    [Serializable]
    public struct EyeLook
    {
        /// <summary>
        /// Colours of the iris, white, lid and brow that Apply hands to the skin shader.
        /// </summary>
        public Color iris, white, lid, brow;
        /// <summary>Scales the whole eye.</summary>
        public float size;
        /// <summary>How far the upper lid opens.</summary>
        public float openAbove;
        /// <summary>How far the lower lid opens.</summary>
        public float openBelow;
        /// <summary>
        /// Shape values Apply passes through unchanged inside _EyePlace and _EyeLines.
        /// </summary>
        public float lidLine, browHalf, outerRise, browHeight, browArch;

        /// <summary>The shared default look.</summary>
        public static EyeLook Default => new EyeLook
        {
            iris = new Color(0.20f, 0.11f, 0.06f),
            white = new Color(0.90f, 0.87f, 0.83f),
            lid = new Color(0.07f, 0.045f, 0.035f),
            brow = new Color(0.08f, 0.055f, 0.045f),
            size = 1f, openAbove = 0.24f, openBelow = 0.185f, lidLine = 0.06f, browHalf = 0.18f,
            browHeight = 0.52f, browArch = 0.13f,
            outerRise = 0.05f,
        };

        /// <summary>Sets a skin material's eye uniforms from the look and the rig.</summary>
        public void Apply(Material skin, EyeRig rig)
        {
            // The shader gets the reciprocal of this radius; e.g. eyeWidth 0.02 at size 1 sends
            // 50.
            float radius = rig.eyeWidth * size;
            // Both the keyword and the _Eyes float are set, so shader variants and branches that
            // read either one see the eye layer on.
            skin.EnableKeyword("_EYES");
            skin.SetFloat("_Eyes", 1f);
            skin.SetVector("_EyePlace", new Vector4(rig.eyeX, 1f / radius, outerRise, browArch));
            // The z and w of _EyeShape, and the y of _EyeLines below, are fixed numbers rather
            // than look fields.
            skin.SetVector("_EyeShape", new Vector4(openAbove, openBelow, 0.28f, 0.45f));
            skin.SetVector("_EyeLines", new Vector4(lidLine, 0.17f, browHeight, browHalf));
            skin.SetColor("_IrisColor", iris);
            skin.SetColor("_ScleraColor", white);
            skin.SetColor("_LidColor", lid);
            skin.SetColor("_BrowColor", brow);
        }
    }

    /// <summary>
    /// The eye controller: where the eyes look, when they blink, and the gaze and openness
    /// it sends to the skin and eyeball materials each frame.
    /// </summary>
    public sealed class CharacterEyes
    {
        public const float IrisRadius = 0.28f;
        /// <summary>
        /// Pupil offsets are direction components scaled by BallRadius in IrisOffset, and Gaze
        /// divides by it again.
        /// </summary>
        public const float BallRadius = 0.34f;
        public const float HighlightRadius = 0.17f;
        /// <summary>
        /// The reach limits clamp a pupil offset to ±0.2 across, 0.09 up and 0.12 down.
        /// </summary>
        public const float ReachAcross = 0.2f;
        public const float ReachUp = 0.09f;
        public const float ReachDown = 0.12f;
        /// <summary>
        /// SeeAcrossDegrees is CanSee's default horizontal limit, and SeeUpDegrees is its only
        /// vertical one.
        /// </summary>
        public const float SeeAcrossDegrees = 26f;
        public const float SeeUpDegrees = 20f;
        public const float EyeballSeeAcrossDegrees = 34f;
        /// <summary>
        /// Pupil offset units per second that the pupils may travel, applied in Tick's easing step.
        /// </summary>
        public const float JumpSpeed = 3f;

        /// <summary>
        /// Close, shut and open add to 0.25 s, equal to BlinkSeconds, so a blink ends just as
        /// BlinkOpen returns 1.
        /// </summary>
        private const float CloseSeconds = 0.075f;
        private const float ShutSeconds = 0.035f;
        private const float OpenSeconds = 0.14f;
        public const float BlinkSeconds = 0.25f;

        /// <summary>What the character does with its eyes this beat.</summary>
        public enum Look
        {
            /// <summary>At what it is working on.</summary>
            Work,
            /// <summary>At the camera, once it has noticed it.</summary>
            Camera,
            /// <summary>Off to the side for a moment.</summary>
            Away,
        }

        /// <summary>Null lets the character pick its look; a value holds that look.</summary>
        public Look? Force;

        /// <summary>Where the character is currently looking.</summary>
        public Look Looking { get; private set; }

        /// <summary>What it looks at while working; straight ahead and down when null.</summary>
        public Transform Focus;

        /// <summary>The eyes' openness this frame.</summary>
        public float Open { get; private set; } = 1f;

        /// <summary>Each pupil's current offset from dead ahead, in the rig's across/up.</summary>
        public Vector2 Left { get; private set; }
        public Vector2 Right { get; private set; }

        /// <summary>
        /// Blinks counts blinks started in Hold; Jumps counts new glance offsets drawn in Tick.
        /// </summary>
        public int Blinks { get; private set; }
        public int Jumps { get; private set; }

        /// <summary>
        /// The rig's eye width times the size given to the constructor.
        /// </summary>
        public float EyeWidth => width;

        /// <summary>
        /// Angle limit used both for noticing the camera and for pulling work targets into view.
        /// </summary>
        public float SeeAcross = SeeAcrossDegrees;
        /// <summary>
        /// Measured in the rig's mesh space. A camera farther than this is never noticed, and the
        /// chance of turning to it falls to its lowest here.
        /// </summary>
        public float NoticeDistance = 10f;

        private readonly Transform head;
        private readonly Matrix4x4 headBind;
        private readonly EyeRig rig;
        private readonly Material skin;
        private readonly float width;

        /// <summary>
        /// Xorshift state; it must never be zero, or every later draw stays zero.
        /// </summary>
        private uint random;
        /// <summary>
        /// lookLeft, jumpLeft and blinkLeft count down in Tick. blinkAt is the time into the
        /// current blink, with -1 meaning none.
        /// </summary>
        private float lookLeft, jumpLeft, blinkLeft, blinkAt = -1f;
        /// <summary>
        /// Starting at 10 s lets a look change cause a blink from the first frames, past Tick's
        /// one-second gap rule.
        /// </summary>
        private float sinceBlink = 10f;
        /// <summary>
        /// Set when the pending blink is the scheduled repeat, so a third one does not chain on.
        /// </summary>
        private bool second;
        /// <summary>
        /// The away point, in mesh space; it is redrawn each time Away is picked.
        /// </summary>
        private Vector3 away;
        /// <summary>
        /// The current glance offset, in radians across and up.
        /// </summary>
        private Vector2 jitter;

        /// <summary>
        /// Property IDs are looked up once, so the per-frame calls skip the string lookups.
        /// </summary>
        private static readonly int GazeL = Shader.PropertyToID("_EyeGazeL");
        private static readonly int GazeR = Shader.PropertyToID("_EyeGazeR");
        private static readonly int BallGaze = Shader.PropertyToID("_EyeGaze");
        private static readonly int BallLid = Shader.PropertyToID("_EyeLid");

        /// <summary>From world space into the rig's mesh space, through the head's current pose
        /// and its bind.</summary>
        private Matrix4x4 MeshFromWorld => (head.localToWorldMatrix * headBind).inverse;

        /// <summary>Where the character is facing, world space.</summary>
        public Vector3 FaceForward => (head.localToWorldMatrix * headBind).MultiplyVector(rig.forward).normalized;

        /// <summary>The point between the two rest eye centres, world space.</summary>
        public Vector3 EyesMiddle => (head.localToWorldMatrix * headBind)
            .MultiplyPoint3x4((rig.leftCentre + rig.rightCentre) * 0.5f);

        public CharacterEyes(Transform head, Matrix4x4 headBind, EyeRig rig, Material skin,
                             int seed, float size = 1f)
        {
            // An invalid rig throws before any field is set.
            if (!rig.Valid) throw new ArgumentException("CharacterEyes: the rig is empty (EyeRig.FromMesh).");
            this.head = head;
            this.headBind = headBind;
            this.rig = rig;
            this.skin = skin;
            this.width = rig.eyeWidth * size;

            // Blinks and glances ride a random sequence of their own, from the seed.
            random = (uint)(seed * unchecked((int)0x9E3779B1) + unchecked((int)0x9E3779B9));
            // A seed that scrambles to zero is replaced, since xorshift would stay at zero
            // forever.
            if (random == 0) random = 1;
            away = (rig.leftCentre + rig.rightCentre) * 0.5f + rig.forward * 4f;
            // These draws come after seeding, so the first look, glance and blink times follow
            // from the seed.
            lookLeft = Range(0.3f, 2.5f);
            jumpLeft = Range(ReachAcross, 0.9f);
            blinkLeft = Range(0.8f, 5f);
        }

        /// <summary>
        /// Xorshift with shifts 13, 17 and 5. The low 24 bits divided by 2^24 give a value in [0,
        /// 1) with steps a float holds exactly.
        /// </summary>
        private float Next()
        {
            random ^= random << 13;
            random ^= random >> 17;
            random ^= random << 5;
            return (random & 0xFFFFFF) / (float)0x1000000;
        }

        private float Range(float a, float b) => a + (b - a) * Next();

        /// <summary>The per-frame step: pick the look, move the pupils, maybe blink, set the
        /// shader's uniforms.</summary>
        public void Tick(float dt, Vector3 camera, float eyePixels = 100f)
        {
            // All the timers run down before any early return, so blinks keep their schedule while
            // the gaze is frozen.
            sinceBlink += dt;
            lookLeft -= dt;
            jumpLeft -= dt;
            blinkLeft -= dt;

            // Too small on screen for the gaze to show: only the blinks go on.
            if (eyePixels < 2f)
            {
                // The pupils stay where they are, but Hold still runs the blink and sends the
                // uniforms.
                Hold(dt); return;
            }

            // The camera point is taken into mesh space, where the rig's centres and axes live.
            var mfw = MeshFromWorld;
            var toCamera = mfw.MultiplyPoint3x4(camera);
            var middle = (rig.leftCentre + rig.rightCentre) * 0.5f;
            // Noticing needs both: the camera must lie inside the seeing cone and within
            // NoticeDistance.
            bool noticed = CanSee(in rig, toCamera, SeeAcross) && (toCamera - middle).magnitude <= NoticeDistance;
            var was = Looking;

            // Losing sight of the camera ends a camera look at once and forces a new pick below.
            if (Looking == Look.Camera && !noticed)
            {
                lookLeft = 0;
            }

            if (Force != null)
            {
                Looking = Force.Value;
                // Holding lookLeft at least at 0.5 keeps a forced look for about half a second
                // after Force is cleared, before a new pick.
                lookLeft = Mathf.Max(lookLeft, 0.5f);
            }
            else if (lookLeft <= 0)
            {
                // Closeness is 0 at NoticeDistance and 1 at 3 or nearer; e.g. 6.5 away with the
                // default 10 gives 0.5.
                float closeness = Mathf.InverseLerp(NoticeDistance, 3f, (toCamera - middle).magnitude);

                float roll = Next();
                // One roll decides the branch. The camera wins when it is noticed and the roll is
                // under Lerp(0.35, 0.9, closeness), e.g. 0.625 at closeness 0.5. A look already on
                // the camera cannot pick the camera again, so it moves to away or work.
                if (noticed && Looking != Look.Camera && roll < Mathf.Lerp(0.35f, 0.9f, closeness))
                {
                    // It has seen the camera: take it, and hold it.
                    Looking = Look.Camera;
                    lookLeft = Range(1.8f, 5f);
                }
                else if (Looking != Look.Away && roll > 0.88f)
                {
                    // Away is a short moment of its own.
                    Looking = Look.Away;
                    lookLeft = Range(0.5f, 1.3f);
                    // The point lies 4 units ahead, up to 1.8 to either side and 0.3 below to 0.6
                    // above the eyes' middle.
                    away = middle + rig.forward * 4f + rig.across * Range(-1.8f, 1.8f) + rig.up * Range(-0.3f, 0.6f);
                }
                else
                {
                    // Work is the fallback whenever neither camera nor away is chosen.
                    Looking = Look.Work;
                    lookLeft = Range(1.2f, 4f);
                }
            }

            Vector3 target;
            if (Looking == Look.Camera)
            {
                target = toCamera;
            }
            else if (Looking == Look.Away)
            {
                target = away;
            }
            else
            {
                // With no Focus, the eyes look 3 units ahead and 0.9 below their middle.
                target = Focus != null ? mfw.MultiplyPoint3x4(Focus.position)
                    : middle + rig.forward * 3f - rig.up * 0.9f;

                // A work target out of sight is pulled in to the edge of what the eyes can reach.
                if (!CanSee(in rig, target, SeeAcross))
                {
                    var offset = target - middle;
                    // A 0.3 floor on depth gives a target beside or behind the eyes a point in
                    // front of them.
                    float far = Mathf.Max(Vector3.Dot(offset, rig.forward), 0.3f);
                    // The cone's half-sizes at that depth: at depth 2, across about 0.975 and up
                    // about 0.728.
                    float across = far * Mathf.Tan(SeeAcross * Mathf.Deg2Rad), up = far * Mathf.Tan(SeeUpDegrees * Mathf.Deg2Rad);
                    target = middle + rig.forward * far
                        + rig.across * Mathf.Clamp(Vector3.Dot(offset, rig.across), -across, across)
                        + rig.up * Mathf.Clamp(Vector3.Dot(offset, rig.up), -up, up);
                }
            }

            // Compared with the look from before this frame, so forced changes count as switches
            // too.
            bool switched = Looking != was;

            // A small glance off the target, new on a timer or whenever the look changes.
            if (jumpLeft <= 0 | switched)
            {
                // A new glance is drawn when its timer runs out or the look changes; glances at
                // the camera are 0.6 times as large.
                float scale = Looking == Look.Camera ? 0.6f : 1f;
                // Up to ±2.5° across and ±1.5° up, in radians.
                jitter = new Vector2(Range(-1f, 1f) * 2.5f, Range(-1f, 1f) * 1.5f) * (Mathf.Deg2Rad * scale);
                jumpLeft = Range(0.25f, 1.1f);
                Jumps++;
            }

            {
                // Angle times distance turns the glance into a mesh-space shift; e.g. 2.5° (0.0436
                // rad) at 3 units moves the target about 0.13. The 0.05 floor keeps a very near
                // target from losing its glance.
                var near = Mathf.Max((target - middle).magnitude, 0.05f);
                target += (rig.across * jitter.x + rig.up * jitter.y) * near;
            }

            // Both eyes aim at one point from their own centres, so near targets make them
            // converge.
            var left = IrisOffset(in rig, width, rig.leftCentre, target);
            var right = IrisOffset(in rig, width, rig.rightCentre, target);

            // A big change of look often comes with a blink.
            if (switched && sinceBlink > 1f && blinkAt < 0)
            {
                // Only a left-pupil move over 0.07 counts. Setting blinkLeft to 0 makes Hold start
                // the blink in this same frame, with a 60% chance.
                if ((left - Left).magnitude > 0.07f && Next() < 0.6f) blinkLeft = 0;
            }

            {
                // Both eyes take the same fraction, set by the larger gap, so they arrive
                // together. E.g. gap 0.2 at dt 1/60 gives a step of 0.25.
                float gap = Mathf.Max((left - Left).magnitude, (right - Right).magnitude);
                float step = gap <= 1e-6f ? 1f : Mathf.Min(1f, JumpSpeed * dt / gap);
                Left = Vector2.Lerp(Left, left, step);
                Right = Vector2.Lerp(Right, right, step);
            }
            // Hold runs last, so the uniforms carry this frame's pupils.
            Hold(dt);
        }

        /// <summary>Runs the blink timing and sends the gaze and openness to the skin.</summary>
        private void Hold(float dt)
        {
            if (blinkAt >= 0f)
            {
                blinkAt += dt;
                // Once BlinkSeconds have passed the blink ends and sinceBlink starts again from
                // zero.
                if (blinkAt >= BlinkSeconds)
                {
                    blinkAt = -1f;
                    sinceBlink = 0f;
                }
            }
            else if (blinkLeft <= 0f)
            {
                blinkAt = 0f;
                Blinks++;
                // Now and then a second blink right after the first.
                if (!second && Next() < 0.125f)
                {
                    second = true;
                    blinkLeft = BlinkSeconds + Range(0.08f, 0.2f);
                }
                else
                {
                    second = false;
                    blinkLeft = Range(2f, 6.5f);
                }
            }

            // Open is updated even without a skin material, so Gaze users and SetEyeballs still
            // see the blink.
            Open = BlinkOpen(blinkAt);
            if (skin == null) return;

            // Mean pupil height times 0.35, lowered by up to 0.02 as the eyes close. E.g. both
            // pupils at 0.09 and open gives 0.0315; fully shut and centred gives -0.02.
            float lidDrop = 0.35f * (Left.y + Right.y) * 0.5f - 0.02f * (1f - Open);
            skin.SetVector(GazeL, new Vector4(Left.x, Left.y, Open, lidDrop));
            skin.SetVector(GazeR, new Vector4(Right.x, Right.y, Open, lidDrop));
        }

        /// <summary>An eye's pupil offset when it looks at a point, in the rig's across/up,
        /// measured from a point behind the eye's centre and kept within the eye's reach.
        /// Everything is in the rig's space.</summary>
        public static Vector2 IrisOffset(in EyeRig rig, float eyeWidth, Vector3 eye, Vector3 target)
        {
            // A point one ball radius behind the eye centre. For a rig from FromEyeballs at size
            // 1, this is the ball's own centre.
            var pre = eye - rig.forward * (BallRadius * eyeWidth);
            var rayBox = (target - pre).normalized;
            // The unit direction's across and up parts are scaled by 0.34; a target 30° to the
            // right gives x = 0.5 × 0.34 = 0.17.
            var ray    = new Vector2(Vector3.Dot(rayBox, rig.across), Vector3.Dot(rayBox, rig.up)) * BallRadius;
            if (Vector3.Dot(rayBox, rig.forward) <= 0)
                ray = ray.normalized * BallRadius;    // a target behind the eye looks as far to its side as it can
            // The clamps keep the pupil within reach even when the target lies far to the side.
            ray.x = Mathf.Clamp(ray.x, -ReachAcross, ReachAcross);
            ray.y = Mathf.Clamp(ray.y, -ReachDown, ReachUp);
            return ray;
        }

        /// <summary>Whether a point, in the rig's space, is in front of the eyes and within the
        /// given angle across and <see cref="SeeUpDegrees"/> up or down.</summary>
        public static bool CanSee(in EyeRig rig, Vector3 target, float acrossLimitDegrees = SeeAcrossDegrees)
        {
            // Angles are measured from the middle between the eyes, not from each eye.
            var disp = target - (rig.leftCentre + rig.rightCentre) * 0.5f;
            var far  = Vector3.Dot(disp, rig.forward);
            // Anything less than 0.01 in front counts as unseen.
            if (far <= 0.01f) return false;
            // Absolute values make the limits the same on both sides.
            var across = Mathf.Atan2(Mathf.Abs(Vector3.Dot(disp, rig.across)), far) * Mathf.Rad2Deg;
            var up   = Mathf.Atan2(Mathf.Abs(Vector3.Dot(disp, rig.up)), far) * Mathf.Rad2Deg;
            return across <= acrossLimitDegrees && up <= SeeUpDegrees;
        }

        /// <summary>Openness over a blink at time t since it began: close, stay shut, open.
        /// A negative t is no blink.</summary>
        public static float BlinkOpen(float t)
        {
            if (t < 0f) return 1f;
            if (t < CloseSeconds)
            {
                // Smoothstep closing: at t = 0.0375, a = 0.5 and openness is 0.5.
                float a = t / CloseSeconds;
                return 1f - a * a * (3f - 2f * a);
            }
            t -= CloseSeconds;
            // Fully shut for the next 0.035 s.
            if (t < ShutSeconds) return 0f;
            t -= ShutSeconds;
            if (t < OpenSeconds)
            {
                // Smoothstep reopening over 0.14 s, reaching 1 at 0.25 s in all.
                float b = t / OpenSeconds;
                return b * b * (3f - 2f * b);
            }
            return 1f;
        }

        /// <summary>An eye's gaze direction, world space.</summary>
        public Vector3 Gaze(bool left)
        {
            // Undoes IrisOffset's scaling; the forward part restores unit length. E.g. an offset
            // of (0.17, 0) gives (0.5, 0), a forward part of 0.866, which is 30° to the side.
            var offset = (left ? Left : Right) / BallRadius;
            var dir = rig.across * offset.x + rig.up * offset.y
                + rig.forward * Mathf.Sqrt(Mathf.Max(0f, 1f - offset.sqrMagnitude));
            // The mesh-space direction goes through the bind and the head's current pose into
            // world space.
            return (head.localToWorldMatrix * headBind).MultiplyVector(dir).normalized;
        }

        /// <summary>Sends each eyeball material its gaze and the lids' up and openness.</summary>
        public void SetEyeballs(Material left, Material right)
        {
            // One lid-up vector, from the rig's up, serves both eyes.
            var lidUp = (head.localToWorldMatrix * headBind).MultiplyVector(rig.up).normalized;
            for (int side = 0; side < 2; side++)
            {
                var material = side == 0 ? left : right;
                // A null material is skipped, so a single eyeball can be driven alone.
                if (material == null) continue;
                var gaze = Gaze(side == 0);
                // w is fixed at 1 for the gaze; the lid vector's w carries the current openness.
                material.SetVector(BallGaze, new Vector4(gaze.x, gaze.y, gaze.z, 1f));
                material.SetVector(BallLid, new Vector4(lidUp.x, lidUp.y, lidUp.z, Open));
            }
        }
    }

    /// <summary>Where a character's head turns to look, and how the turn is shared and
    /// limited.</summary>
    [System.Serializable]
    public struct MotionFocusSpec
    {
        public FocusMode Mode;
        /// <summary>World offset beyond the mode's point (e.g. above the hands).</summary>
        public Vector3 Offset;
        /// <summary>The shares of the turn taken by the head and the neck.</summary>
        public float HeadShare, NeckShare;
        public float MaxYawDeg, MaxPitchUpDeg, MaxPitchDownDeg;

        /// <summary>
        /// The camera preset allows 35° of yaw, 18° up and 24° down.
        /// </summary>
        public static MotionFocusSpec DefaultCamera => new MotionFocusSpec
        {
            Mode = FocusMode.Camera, Offset = Vector3.zero,
            HeadShare = 0.45f, NeckShare = 0.35f, MaxYawDeg = 35f, MaxPitchUpDeg = 18f, MaxPitchDownDeg = 24f,
        };

        public static MotionFocusSpec ParseMode(string mode, Vector3 offset,
            float headShare = 0.45f, float neckShare = 0.35f, float maxYaw = 35f,
            float maxUp = 18f, float maxDown = 36f)
        {
            // Matching ignores case, and a null or unknown mode falls to Camera.
            var parsedMode = mode?.ToLowerInvariant() switch
            {
                "forward" => FocusMode.Forward,
                "hands" => FocusMode.Hands,
                "ground_ahead" => FocusMode.GroundAhead,
                "world_offset" => FocusMode.WorldOffset,
                _ => FocusMode.Camera,
            };
            return new MotionFocusSpec
            {
                Mode = parsedMode, Offset = offset,
                HeadShare = headShare > 0 ? Mathf.Clamp01(headShare) : 0.45f,
                NeckShare = neckShare > 0 ? Mathf.Clamp01(neckShare) : 0.35f,
                MaxYawDeg = maxYaw > 0 ? maxYaw : 35f,
                MaxPitchUpDeg = maxUp > 0 ? maxUp : 18f,
                MaxPitchDownDeg = maxDown > 0 ? maxDown : 36f,
            };
        }
    }
}
