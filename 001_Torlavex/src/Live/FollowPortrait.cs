/*
 * Keeps a live portrait of one followed creature: callers name the subject with Follow and the
 * on-screen size with Display, and one instance, made when first needed, does the rest each
 * LateUpdate. That update moves the subject's renderers onto the portrait layer and sizes a render
 * texture. It then reads back an earlier frame to correct centring and zoom, and places a
 * dedicated camera that orbits at a fixed angle off the subject's eased heading. Framing comes
 * from the subject's bones and its rigid renderer bounds, measured along the camera's axes. The
 * render pipeline's camera callbacks wrap each render to force full resolution, set shader globals
 * and time CPU and GPU cost, and they restore all of these afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live
{
    /// <summary>
    /// Keeps one followed subject in a render texture of its own, drawn by a
    /// camera that sees only layer 30, which no other camera draws.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class FollowPortrait : MonoBehaviour
    {
        /// <summary>
        /// The subject's renderers sit on this layer while followed, and the portrait camera's
        /// culling mask holds this layer alone.
        /// </summary>
        public const int Layer = 30;
        /// <summary>
        /// Upper bound for either side of the render texture; EnsureTexture clamps the requested
        /// size to it after rounding up.
        /// </summary>
        public const int MaxPixels = 384;

        /// <summary>
        /// Fixed three-quarter angle about the subject's heading.
        /// </summary>
        public const float SideDegrees = 60f;

        /// <summary>
        /// How far the camera looks down on the subject.
        /// </summary>
        public const float AboveDegrees = 14f;
        /// <summary>
        /// Vertical field of view in degrees; Frame and Probed both derive the frustum's
        /// half-height from it, so they must agree with the camera setting made in EnsureCamera.
        /// </summary>
        public const float FieldOfView = 24f;

        /// <summary>The share of the frame the subject should fill.</summary>
        public const float Fill = 0.86f;

        /// <summary>
        /// Name of the GPU timing sample and of the render texture.
        /// </summary>
        const string GpuSample = "Follow portrait";

        /// <summary>
        /// State is static so callers need no reference; the single instance is made by Follow and
        /// clears this field in OnDestroy.
        /// </summary>
        static FollowPortrait instance;
        static GameObject subject;
        /// <summary>
        /// wanted is what callers asked for; subject is what LateUpdate has taken on, and it
        /// changes only there, through SetSubject.
        /// </summary>
        static GameObject wanted;
        static string subjectId;
        static string wantedId;
        static bool shown;
        /// <summary>
        /// Last size passed to Display while visible; a hidden call leaves it unchanged.
        /// </summary>
        static Vector2Int pixels;
        /// <summary>
        /// Margin added around the framed box on every side, set once per subject from the bone box
        /// in SetSubject.
        /// </summary>
        static float reach;
        /// <summary>
        /// Each renderer object moved onto Layer, paired with the layer it had, so it can be put
        /// back on a subject change or on destroy.
        /// </summary>
        static readonly List<(GameObject root, int layer)> moved = new List<(GameObject, int)>();
        /// <summary>
        /// Distinct bones of the subject's active skinned renderers; their positions are sampled
        /// every frame to frame the current pose.
        /// </summary>
        static readonly List<Transform> bones = new List<Transform>();
        /// <summary>
        /// Active renderers that are not skinned; their world bounds stand in for their shape.
        /// </summary>
        static readonly List<UnityEngine.Renderer> rigid = new List<UnityEngine.Renderer>();

        /// <summary>
        /// Background pixels left, right, below and above the subject in the last measured probe,
        /// counted in probe pixels.
        /// </summary>
        public static Vector4 LastMargins { get; private set; }
        public static Vector2Int ProbeSize { get; private set; }
        public static RenderTexture Texture => instance != null ? instance.texture : null;
        public static bool Rendering => instance != null && instance.view != null && instance.active;
        /// <summary>
        /// True only after at least two renders have finished since the texture was made or
        /// released or the subject changed, because each of those resets the count.
        /// </summary>
        public static bool Ready => instance != null && instance.texture != null && instance.renderedFrames >= 2;
        public static GameObject Subject => subject;

        /// <summary>True while this instance renders <paramref name="root"/>.</summary>
        public static bool Holds(GameObject root)
        {
            // Needs both the same subject and a render this frame, so a hidden portrait does not
            // hold its subject.
            return root != null && subject == root && Rendering;
        }

        public static string SubjectId => subject != null ? subjectId : null;

        /// <summary>Raised whenever the texture is made or released, so a material
        /// that was handed the last texture can take the new one.</summary>
        public static event Action TextureChanged;

        /// <summary>
        /// Read once from the launch arguments: off in any letter case turns the portrait off.
        /// LateUpdate checks this field every frame, so clearing it later drops the subject and
        /// releases the texture.
        /// </summary>
        public static bool Enabled = !string.Equals(LaunchArguments.Value("-followPortrait"), "off", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The camera clears to this colour, and Probed treats pixels close to it as empty.
        /// </summary>
        public static readonly Color Background = new Color(0.5f, 0.56f, 0.53f, 1f);

        /// <summary>
        /// Times the LateUpdate work so AfterCamera can add it to the render time.
        /// </summary>
        readonly Stopwatch watch = new Stopwatch();
        Camera view;
        RenderTexture texture;
        CommandBuffer begin;
        CommandBuffer end;
        Recorder gpuRecorder;
        /// <summary>
        /// aim, yaw and distance snap on a subject's first frame and are eased towards each frame's
        /// measured values after that.
        /// </summary>
        Vector3 aim;
        float yaw;
        float distance;
        float zoom = 1f;
        /// <summary>
        /// zoom scales the camera distance, and shift moves the aim across the screen in world
        /// units; each eases towards the goal that Probed sets.
        /// </summary>
        float zoomGoal = 1f;
        float drawnZoom = 1f;
        bool framed;
        bool active;
        int renderedFrames;
        Vector2 shift;
        Vector2 shiftGoal;
        /// <summary>
        /// The drawn values are what the last Frame placed the camera with, which is what the
        /// texture shows when the next probe copies it.
        /// </summary>
        Vector2 drawnShift;
        float drawnDistance;
        RenderTexture probe;
        bool probing;
        bool corrected;
        int probeFrame;
        /// <summary>
        /// generation changes whenever the subject or texture changes; a readback whose recorded
        /// generation differs on return is ignored.
        /// </summary>
        int probeGeneration;
        int generation;
        (Vector2 shift, float zoom, float distance) probeState;
        /// <summary>
        /// Cached so the method-group delegate is made only once.
        /// </summary>
        Action<AsyncGPUReadbackRequest> onProbe;
        long renderStart;
        long frameTicks;
        /// <summary>
        /// The pipeline asset whose render scale and upscaling filter BeforeCamera changed, with
        /// the saved values that AfterCamera puts back.
        /// </summary>
        UniversalRenderPipelineAsset swapped;
        float savedScale;
        UpscalingFilterSelection savedFilter;
        CommandBuffer temporal;

        /// <summary>
        /// Global shader property IDs overridden for this camera's render and reset afterwards.
        /// </summary>
        static readonly int TemporalId = Shader.PropertyToID("_VegTemporal");
        static readonly int NoDitheredShellsId = Shader.PropertyToID("_FurNoDitheredShells");

        /// <summary>
        /// Points expressed along the camera's right, up and look axes relative to the subject's
        /// position, with running extents on each axis.
        /// </summary>
        struct ViewBox
        {
            public Vector3 origin;
            public Vector3 right;
            public Vector3 up;
            public Vector3 look;
            public float minX;
            public float maxX;
            public float minY;
            public float maxY;
            public float minZ;
            public float maxZ;
        }

        /// <summary>
        /// Points this camera at <paramref name="root"/>. Null releases the
        /// render texture.
        /// </summary>
        public static void Follow(GameObject root, string id)
        {
            // Only records the request; the switch, the layer moves and any release all happen in
            // the next LateUpdate. An id passed with a null root is dropped.
            wanted = root;
            wantedId = root != null ? id : null;
            // The instance is made on first need, never while Enabled is false.
            if (root != null && instance == null && Enabled)
            {
                var go = new GameObject("Follow portrait");
                instance = go.AddComponent<FollowPortrait>();
            }
        }

        /// <summary>
        /// Sets whether the portrait is shown and the pixel size it is shown at.
        /// </summary>
        public static void Display(bool visible, Vector2Int size)
        {
            shown = visible;
            if (visible)
            {
                pixels = size;
            }
        }

        public static bool Owns(Camera camera)
        {
            // Lets other rendering code recognise the portrait camera; false before the camera is
            // made.
            return camera != null && instance != null && camera == instance.view;
        }

        public static int RenderedFrames => instance != null ? instance.renderedFrames : 0;
        public static int TexturesMade { get; private set; }
        public static int TexturesReleased { get; private set; }
        public static float CpuMs { get; private set; }
        public static float GpuMs { get; private set; }
        public static float CameraDistance => instance != null ? instance.distance : 0f;

        /// <summary>The layer a moved renderer used to be on.</summary>
        public static int WorldLayer(GameObject renderer)
        {
            if (renderer == null)
            {
                return 0;
            }
            // Linear search over the moved renderers; an object that was not moved reports its
            // current layer.
            foreach ((GameObject root, int layer) in moved)
            {
                if (root == renderer)
                {
                    return layer;
                }
            }
            return renderer.layer;
        }

        void LateUpdate()
        {
            using var _ = PerfMarkers.FollowPortrait.Auto();
            // A destroyed subject, one inactive in the hierarchy, or Enabled being false all count
            // as no subject, which restores the old renderers' layers through SetSubject.
            GameObject target = Enabled && wanted != null && wanted.activeInHierarchy ? wanted : null;
            if (target != subject)
            {
                SetSubject(target);
            }
            // active is what Rendering reports; it stays false on every early return.
            active = false;
            if (subject == null)
            {
                // Being off must release the picture, not keep the last one
                // rendered.
                Release();
                if (view != null)
                {
                    view.enabled = false;
                }
                return;
            }
            // Hidden or too small only stops the camera and keeps the subject and texture, so a
            // later show at the same size reuses the texture.
            if (!shown || pixels.x < 16 || pixels.y < 16)
            {
                if (view != null)
                {
                    view.enabled = false;
                }
                return;
            }
            active = true;
            watch.Restart();
            // The order matters: the camera must exist before EnsureTexture sets its target, and
            // Probe must read the drawn values of the previous Frame before Frame overwrites them.
            EnsureCamera();
            EnsureTexture(pixels);
            Probe();
            Frame(Time.unscaledDeltaTime);
            watch.Stop();
            // Held until AfterCamera adds it to the measured render time.
            frameTicks = watch.ElapsedTicks;
            // In batch mode the camera is rendered here directly and left disabled; otherwise
            // enabling it lets the pipeline draw it with the other cameras this frame.
            if (Application.isBatchMode)
            {
                view.enabled = false;
                view.Render();
            }
            else
            {
                view.enabled = true;
            }
        }

        void SetSubject(GameObject root)
        {
            // The previous subject's renderers go back first, so no object stays on Layer after
            // the switch.
            foreach ((GameObject renderer, int layer) in moved)
            {
                if (renderer != null)
                {
                    renderer.layer = layer;
                }
            }
            moved.Clear();
            bones.Clear();
            rigid.Clear();
            subject = root;
            subjectId = root != null ? wantedId : null;
            framed = false;
            // Clears any probe correction and bumps generation, so a readback of the old subject
            // still in flight is ignored.
            ResetCorrection();
            renderedFrames = 0;
            if (root == null)
            {
                return;
            }
            // A renderer's own layer decides what a culling camera draws, so every
            // renderer follows the subject onto the portrait's own layer and goes
            // back when the subject does. Outline copies and highlight beams stay
            // where they are.
            foreach (UnityEngine.Renderer part in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                if (FollowOutline.IsCopy(part) || AnimalHighlight.IsBeam(part))
                {
                    continue;
                }
                // Inactive renderers are moved too, so they are on the right layer if enabled
                // later, but only active ones feed the framing lists.
                moved.Add((part.gameObject, part.gameObject.layer));
                part.gameObject.layer = Layer;
                // Skinned renderers contribute their bones, all others their own
                // bounds.
                if (part.gameObject.activeInHierarchy)
                {
                    if (part is SkinnedMeshRenderer skinned)
                    {
                        foreach (Transform bone in skinned.bones)
                        {
                            // Renderers sharing a skeleton list the same bones, so duplicates are
                            // skipped.
                            if (bone != null && !bones.Contains(bone))
                            {
                                bones.Add(bone);
                            }
                        }
                    }
                    else
                    {
                        rigid.Add(part);
                    }
                }
            }
            BoneBox(root.transform, out Vector3 min, out Vector3 max);
            // Example: a box of 1.0 by 0.8 by 2.0 m gives a reach of 0.12 × 2.0 = 0.24 m.
            Vector3 size = max - min;
            // 0.12 of the box's largest dimension, as an isotropic allowance.
            reach = 0.12f * Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            UnityEngine.Debug.Log($"Follow portrait: {root.name}: {bones.Count} bones, {rigid.Count} rigid parts, box {size.x:0.00}×{size.y:0.00}×{size.z:0.00} m (own frame), reach {reach:0.00} m.");
        }

        /// <summary>
        /// Builds an axis box in root's local frame from the bone positions and the eight corners
        /// of each active rigid renderer's world bounds; SetSubject uses it only to set reach.
        /// </summary>
        static void BoneBox(Transform root, out Vector3 min, out Vector3 max)
        {
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            for (int i = 0; i < bones.Count; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                Vector3 p = root.InverseTransformPoint(bones[i].position);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // The bone box alone is not the silhouette: rigid parts add their
            // renderers' own bounds.
            for (int i = 0; i < rigid.Count; i++)
            {
                UnityEngine.Renderer part = rigid[i];
                if (part == null || !part.enabled || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds b = part.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = root.InverseTransformPoint(new Vector3(
                        (corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            // Nothing contributed, so min still holds +infinity; a default box of 0.6 by 0.6 by
            // 0.8 m stands in, giving a reach of 0.096 m.
            if (min.x > max.x)
            {
                min = new Vector3(-0.3f, 0f, -0.4f);
                max = new Vector3(0.3f, 0.6f, 0.4f);
            }
        }

        /// <summary>
        /// Places the camera each frame: it eases yaw towards the subject's heading, builds a
        /// camera basis, measures the pose along it, works out the distance that fits it, then
        /// applies the probe's corrections.
        /// </summary>
        void Frame(float delta)
        {
            Transform T = subject.transform;
            Vector3 body = T.forward;
            // Heading in degrees about world up, 0 along +z, taken from the subject's forward.
            float heading = Mathf.Atan2(body.x, body.z) * Mathf.Rad2Deg;
            // Eased rather than latched, so small changes of facing do not jump
            // the portrait.
            yaw = framed
                ? yaw + Mathf.DeltaAngle(yaw, heading) * (1f - Mathf.Exp(-delta * 2.2f))
                : heading;
            // Unit direction from the subject to the camera, 60 degrees round from the eased
            // heading and 14 degrees above the horizon. At 60 frames per second the yaw easing
            // closes about 3.6 percent of the remaining gap each frame.
            float a = (yaw + SideDegrees) * Mathf.Deg2Rad;
            float down = AboveDegrees * Mathf.Deg2Rad;
            Vector3 direction = new Vector3(
                Mathf.Sin(a) * Mathf.Cos(down),
                Mathf.Sin(down),
                Mathf.Cos(a) * Mathf.Cos(down));

            // look points from the camera towards the subject; right and up complete an
            // orthonormal basis with right kept horizontal. A straight-down look would make right
            // zero, which the fixed 14 degree angle rules out.
            Vector3 look = -direction, right, up;
            right = Vector3.Cross(Vector3.up, look).normalized;
            up = Vector3.Cross(look, right);
            ViewBox box = default;
            box.origin = T.position;
            box.right = right;
            box.up = up;
            box.look = look;
            // Inverted extents, so the first included point sets both ends; extents that are still
            // inverted after the loops mean nothing was included.
            box.minX = float.MaxValue;
            box.maxX = float.MinValue;
            box.minY = float.MaxValue;
            box.maxY = float.MinValue;
            box.minZ = float.MaxValue;
            box.maxZ = float.MinValue;
            for (int i = 0; i < bones.Count; i++)
            {
                if (bones[i] != null)
                {
                    Include(bones[i].position, ref box);
                }
            }
            // Rigid renderers' own world bounds, the same rule the bone box uses.
            for (int i = 0; i < rigid.Count; i++)
            {
                UnityEngine.Renderer part = rigid[i];
                if (part == null || !part.enabled || !part.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Bounds b = part.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Include(new Vector3(
                        (corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z), ref box);
                }
            }
            // Fallback of a 0.6 m cube about the subject's position when no bone or part counted.
            if (box.minX > box.maxX)
            {
                box.minX = box.minY = box.minZ = -0.3f;
                box.maxX = box.maxY = box.maxZ = 0.3f;
            }

            // The aim is the midpoint of the box's extent on every axis.
            Vector3 center = new Vector3(
                (box.minX + box.maxX) * 0.5f,
                (box.minY + box.maxY) * 0.5f,
                (box.minZ + box.maxZ) * 0.5f);
            // Width over height of the texture, or 4:3 before one exists.
            float aspectX = texture != null ? (float)texture.width / texture.height : 4f / 3f;
            // Tangent of half the vertical field of view, cut to the Fill share: about 0.2126 ×
            // 0.86 ≈ 0.183.
            float half = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad) * Fill;
            float halfX = half * aspectX;

            // How far back the camera must be for the frame's spread, the
            // isotropic allowance and the depth away from the near side.
            float w = (box.maxX - box.minX) * 0.5f + reach;
            float h = (box.maxY - box.minY) * 0.5f + reach;
            // The distance at which the padded half-width and half-height both fit. With a 208 by
            // 160 texture halfX ≈ 0.238, so w = 0.5 and h = 0.4 need 2.10 and 2.19, and 2.19 is
            // taken. The box's near side lies center.z - minZ closer to the camera than the aim,
            // so that is added, with reach again as room in front.
            float need = Mathf.Max(w / halfX, h / half) + (center.z - box.minZ) + reach;
            // Never nearer than 0.3 m.
            need = Mathf.Max(need, 0.3f);
            // The first frame for a subject snaps; later frames ease, the aim somewhat faster than
            // the distance.
            if (!framed)
            {
                aim = center;
                distance = need;
            }
            else
            {
                float slow = 1f - Mathf.Exp(-delta * 4f);
                aim = Vector3.Lerp(aim, center, slow);
                distance = Mathf.Lerp(distance, need, 1f - Mathf.Exp(-delta * 3f));
            }
            framed = true;

            // The probe's correction, eased the same way the distance is.
            float ease = 1f - Mathf.Exp(-delta * 3f);
            shift = Vector2.Lerp(shift, shiftGoal, ease);
            zoom = Mathf.Lerp(zoom, zoomGoal, ease);
            // Zoom multiplies the distance, so a zoom below 1 brings the camera closer and draws
            // the subject larger.
            float depth = distance * zoom;
            // The aim and the probe shift are in camera-axis coordinates and are turned back into
            // a world point here.
            Vector3 centre = box.origin
                    + box.right * (aim.x + shift.x)
                    + box.up * (aim.y + shift.y)
                    + box.look * aim.z;
            // Largest box side plus twice the reach, used to bound the clip planes.
            float extent = Mathf.Max(box.maxX - box.minX, Mathf.Max(box.maxY - box.minY, box.maxZ - box.minZ)) + reach * 2f;
            view.transform.SetPositionAndRotation(
                centre + direction * depth,
                Quaternion.LookRotation(box.look, box.up));
            // Near plane 1.6 extents in front of the aim but never below 0.02; far plane 2 extents
            // plus 1 m beyond it.
            view.nearClipPlane = Mathf.Max(0.02f, depth - extent * 1.6f);
            view.farClipPlane = depth + extent * 2f + 1f;
            // Recorded for Probe, which pairs them with the texture this placement produces.
            drawnShift = shift;
            drawnZoom = zoom;
            drawnDistance = distance;
        }

        /// <summary>
        /// Projects p onto the box's axes relative to its origin and widens the extents to hold it.
        /// </summary>
        static void Include(Vector3 p, ref ViewBox box)
        {
            Vector3 d = p - box.origin;
            float x = Vector3.Dot(d, box.right);
            float y = Vector3.Dot(d, box.up);
            float z = Vector3.Dot(d, box.look);
            if (x < box.minX) box.minX = x;
            if (x > box.maxX) box.maxX = x;
            if (y < box.minY) box.minY = y;
            if (y > box.maxY) box.maxY = y;
            if (z < box.minZ) box.minZ = z;
            if (z > box.maxZ) box.maxZ = z;
        }

        /// <summary>
        /// Back to no shift and unit zoom, and the next probe result snaps rather than eases.
        /// </summary>
        void ResetCorrection()
        {
            shift = shiftGoal = drawnShift = Vector2.zero;
            zoom = zoomGoal = drawnZoom = 1f;
            corrected = false;
            generation++;
        }

        /// <summary>
        /// Reads a half-size copy of the texture back and measures where the
        /// subject landed against the colour the camera clears to. The offset of
        /// the subject from the centre becomes a shift, converted to world units
        /// at the depth it was drawn at, and its share of the frame becomes a
        /// zoom.
        /// </summary>
        void Probe()
        {
            // At most one readback in flight, none until two renders have finished, and at least
            // three frames between requests.
            if (probing || renderedFrames < 2 || texture == null || Time.frameCount - probeFrame < 3)
            {
                return;
            }
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                return;
            }
            // Half the texture size, at least 16 by 12; a 208 by 160 texture gives 104 by 80.
            int width = Mathf.Max(16, texture.width / 2);
            int height = Mathf.Max(12, texture.height / 2);
            // The probe texture is remade only when its size changes.
            if (probe == null || probe.width != width || probe.height != height)
            {
                if (probe != null)
                {
                    probe.Release();
                    Destroy(probe);
                }
                probe = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "Follow portrait probe",
                    filterMode = FilterMode.Bilinear
                };
                probe.Create();
                ProbeSize = new Vector2Int(width, height);
            }
            // Copies the portrait into the smaller probe texture, so the readback moves a quarter
            // of the pixels.
            Graphics.Blit(texture, probe);
            // Snapshot of the placement the texture was drawn with, because shift, zoom and
            // distance keep moving until the result returns.
            probeState = (drawnShift, drawnZoom, drawnDistance);
            probeGeneration = generation;
            probeFrame = Time.frameCount;
            probing = true;
            onProbe ??= Probed;
            AsyncGPUReadback.Request(probe, 0, TextureFormat.RGBA32, onProbe);
        }

        /// <summary>
        /// Runs when the readback completes, possibly several frames later; probing is cleared
        /// first so a new request can follow even when this result is dropped.
        /// </summary>
        void Probed(AsyncGPUReadbackRequest request)
        {
            probing = false;
            if (this == null || request.hasError || probeGeneration != generation || subject == null)
            {
                return;
            }
            NativeArray<byte> data = request.GetData<byte>();
            int width = request.width;
            int height = request.height;
            if (data.Length < width * height * 4)
            {
                return;
            }
            // A pixel counts as subject when its red, green and blue differ from the clear colour
            // by more than 24 in total; the loop keeps the bounding rectangle of all such pixels,
            // with y counting rows as the readback lays them out.
            int thr = 24;
            int r = Mathf.RoundToInt(Background.r * 255f);
            int g = Mathf.RoundToInt(Background.g * 255f);
            int b = Mathf.RoundToInt(Background.b * 255f);
            int left = width, right = -1, bottom = height, top = -1;
            for (int y = 0; y < height; y++)
            {
                int at = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int i = at + x * 4;
                    if (Mathf.Abs(data[i] - r) + Mathf.Abs(data[i + 1] - g) + Mathf.Abs(data[i + 2] - b) <= thr)
                    {
                        continue;
                    }
                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < bottom) bottom = y;
                    if (y > top) top = y;
                }
            }
            // No subject pixel found leaves the goals unchanged.
            if (right < 0)
            {
                return;
            }
            float left2 = left;
            float right2 = width - 1 - right;
            float bottom2 = bottom;
            float top2 = height - 1 - top;
            LastMargins = new Vector4(left2, right2, bottom2, top2);

            (Vector2 shift, float zoom, float distance) c = probeState;
            Vector2 seenShift = c.shift;
            float seenZoom = c.zoom;
            float seenDistance = c.distance;
            // One probe pixel's size in world units at the depth it was drawn at.
            float pixelHeight = 2f * seenDistance * seenZoom * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad) / height;
            // Offset of the subject rectangle's centre from the frame centre in probe pixels,
            // scaled to world units. Example: width 104, left 30, right 69 gives (30 + 69 + 1) / 2
            // - 52 = -2 pixels.
            Vector2 error = new Vector2(
                 (left + right + 1) * 0.5f - width * 0.5f,
                (bottom + top + 1) * 0.5f - height * 0.5f) * pixelHeight;
            // Zoom by the share of the frame the subject fills along its wider
            // screen axis, against Fill.
            float ratio = Mathf.Max((right - left + 1f) / width, (top - bottom + 1f) / height) / Fill;
            // Touching an edge may mean cut off, so back off at least a little.
            if (left == 0 || bottom == 0 || right == width - 1 || top == height - 1)
            {
                ratio = Mathf.Max(ratio, 1.2f);
            }

            // The shift goal adds the measured error to the shift the texture was drawn with, held
            // within half the drawn distance; the zoom goal scales the drawn zoom by the ratio,
            // within 0.5 to 2. Example: spans of 40/104 ≈ 0.38 and 60/80 = 0.75 give 0.75 / 0.86 ≈
            // 0.87, moving the camera in by about 13 percent.
            shiftGoal = Vector2.ClampMagnitude(seenShift + error, seenDistance * 0.5f);
            zoomGoal = Mathf.Clamp(seenZoom * ratio, 0.5f, 2f);
            // The first result after a reset is applied at once; later ones are eased in by Frame.
            if (!corrected)
            {
                shift = shiftGoal;
                zoom = zoomGoal;
                corrected = true;
            }
        }

        /// <summary>
        /// A camera of its own, culling the portrait's layer and nothing else,
        /// with HDR off and MSAA on.
        /// </summary>
        void EnsureCamera()
        {
            // Made once and kept across subjects; the render callbacks are added only here, so
            // OnDestroy removes them only when a camera exists.
            if (view != null)
            {
                return;
            }
            var go = new GameObject("Follow portrait camera");
            go.transform.SetParent(transform, false);
            view = go.AddComponent<Camera>();
            // Starts disabled; LateUpdate turns it on only when there is something to show.
            view.enabled = false;
            view.cullingMask = 1 << Layer;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = Background;
            view.fieldOfView = FieldOfView;
            view.depth = 50f;
            view.allowHDR = false;
            view.allowMSAA = true;
            view.useOcclusionCulling = false;
            UniversalAdditionalCameraData data = view.GetUniversalAdditionalCameraData();
            data.SetRenderer(1);
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.renderShadows = false;
            data.requiresColorTexture = false;
            data.requiresDepthTexture = false;
            data.stopNaN = false;
            data.dithering = false;
            // A GPU-timed sampler whose begin and end buffers are run around this camera's render
            // by BeforeCamera and AfterCamera; its recorder supplies GpuMs.
            CustomSampler sampler = CustomSampler.Create(GpuSample, collectGpuData: true);
            begin = new CommandBuffer { name = "Follow portrait begin" };
            begin.BeginSample(sampler);
            end = new CommandBuffer { name = "Follow portrait end" };
            end.EndSample(sampler);
            gpuRecorder = sampler.GetRecorder();
            gpuRecorder.enabled = true;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            RenderPipelineManager.endCameraRendering += AfterCamera;
        }

        void EnsureTexture(Vector2Int size)
        {
            // Rounded up to a multiple of 16 and capped at MaxPixels.
            int width = Mathf.Clamp((size.x + 15) / 16 * 16, 16, MaxPixels);
            // Example: 200 by 150 becomes 208 by 160, and any side above 384 becomes 384.
            int height = Mathf.Clamp((size.y + 15) / 16 * 16, 16, MaxPixels);
            if (texture != null && texture.width == width && texture.height == height)
            {
                return;
            }
            // Release also drops the probe and bumps generation, so a readback of the old size is
            // discarded.
            Release();
            // 24-bit depth and 4x MSAA.
            texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = GpuSample,
                antiAliasing = 4,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.Create();
            TexturesMade++;
            view.targetTexture = texture;
            // Reset so Ready and Probe wait for two renders into the new texture.
            renderedFrames = 0;
            // Listeners must fetch Texture again.
            TextureChanged?.Invoke();
        }

        /// <summary>
        /// Frees the texture and the probe; it returns at once when no texture exists, so repeated
        /// calls from LateUpdate while there is no subject do nothing.
        /// </summary>
        void Release()
        {
            if (texture == null)
            {
                return;
            }
            if (view != null)
            {
                view.targetTexture = null;
            }
            // Never leave a released texture as the active target.
            if (RenderTexture.active == texture)
            {
                RenderTexture.active = null;
            }
            texture.Release();
            Destroy(texture);
            texture = null;
            if (probe != null)
            {
                probe.Release();
                Destroy(probe);
                probe = null;
            }
            generation++;
            TexturesReleased++;
            renderedFrames = 0;
            TextureChanged?.Invoke();
        }

        /// <summary>
        /// Called for every camera the pipeline renders; only the portrait camera is acted on.
        /// </summary>
        void BeforeCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view)
            {
                return;
            }
            // Start of the render time reported in CpuMs.
            renderStart = Stopwatch.GetTimestamp();
            temporal ??= new CommandBuffer { name = "Follow portrait: still dither" };
            temporal.Clear();
            // Shader globals held for the length of this render and set back in AfterCamera.
            temporal.SetGlobalFloat(TemporalId, 0f);
            temporal.SetGlobalFloat(NoDitheredShellsId, 1f);
            context.ExecuteCommandBuffer(temporal);
            // Full resolution and no upscaling for this camera; restored after it.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset)
            {
                // The asset is global to every camera, so its values are saved before the change
                // and restored after this camera alone.
                swapped = asset;
                savedScale = asset.renderScale;
                savedFilter = asset.upscalingFilter;
                asset.renderScale = 1f;
                asset.upscalingFilter = UpscalingFilterSelection.Auto;
            }
            context.ExecuteCommandBuffer(begin);
        }

        void AfterCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view)
            {
                return;
            }
            // Closes the GPU sample, then puts the shader globals back: the first takes
            // TemporalAntialiasing.TemporalDither and the second returns to 0.
            context.ExecuteCommandBuffer(end);
            temporal.Clear();
            temporal.SetGlobalFloat(TemporalId, Torlavex.World.TemporalAntialiasing.TemporalDither);
            temporal.SetGlobalFloat(NoDitheredShellsId, 0f);
            context.ExecuteCommandBuffer(temporal);
            if (swapped != null)
            {
                swapped.renderScale = savedScale;
                swapped.upscalingFilter = savedFilter;
                swapped = null;
            }
            renderedFrames++;
            // CPU cost is the LateUpdate work plus the time from BeforeCamera to here, in
            // milliseconds.
            float cpu = (float)((frameTicks + Stopwatch.GetTimestamp() - renderStart) * 1000.0 / Stopwatch.Frequency);
            // The first sample is taken as it is; later ones blend in at 5 percent each.
            CpuMs = CpuMs <= 0f ? cpu : Mathf.Lerp(CpuMs, cpu, 0.05f);
            // Zero readings are skipped and leave GpuMs unchanged.
            if (gpuRecorder != null && gpuRecorder.isValid && gpuRecorder.gpuElapsedNanoseconds > 0)
            {
                float gpu = gpuRecorder.gpuElapsedNanoseconds / 1e6f;
                GpuMs = GpuMs <= 0f ? gpu : Mathf.Lerp(GpuMs, gpu, 0.05f);
            }
        }

        /// <summary>
        /// Undoes everything the instance changed: the callbacks, the texture, the layers, the
        /// command buffers and the static instance.
        /// </summary>
        void OnDestroy()
        {
            if (view != null)
            {
                RenderPipelineManager.beginCameraRendering -= BeforeCamera;
                RenderPipelineManager.endCameraRendering -= AfterCamera;
            }
            Release();
            foreach ((GameObject renderer, int layer) in moved)
            {
                if (renderer != null)
                {
                    renderer.layer = layer;
                }
            }
            moved.Clear();
            subject = null;
            begin?.Release();
            end?.Release();
            temporal?.Release();
            // Cleared only if it still points at this component.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
