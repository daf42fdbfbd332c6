/*
 * Keeps one structured buffer that holds a depth pyramid, and a mip table giving each level's
 * start offset and size. Prepare sizes the buffer and hands it to the caller to fill. Built then
 * records the camera, view-projection, eye, rotation and near limit of that build. Bind and
 * BindExact pass those to a cull kernel. When the pyramid is missing, stale, for another camera,
 * or the camera has moved or turned too far, a one-float empty buffer with zero info is bound
 * instead. Buffers replaced on a resize are retired with their frame number and released by a
 * later Prepare.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Torlavex.Play;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Vegetation {
    /// <summary>
    /// The hierarchical depth pyramid the vegetation culls test copies against, and the launch-argument switches
    /// that control it.
    /// </summary>
    public static class VegetationOcclusion {
        public const int MaxMips = 14;
        /// <summary>
        /// The side of a mip 0 cell in depth pixels. Anything but an integer from 1 to 8 falls back
        /// to 4.
        /// </summary>
        public static readonly int Footprint = int.TryParse(LaunchArguments.Value("-occlusionFootprint"), out int footprint) && footprint >= 1 && footprint <= 8 ? footprint : 4;
        public const float NearLimit = 5f, ExactNearLimit = 0.5f;
        /// <summary>A near limit given on the command line, replacing the computed one.</summary>
        public static float? NearLimitOverride = float.TryParse(LaunchArguments.Value("-occlusionNearLimit"), NumberStyles.Float, CultureInfo.InvariantCulture, out float nearLimit) && nearLimit > 0f ? nearLimit : (float?)null;
        /// <summary>
        /// NearLimitFor multiplies the step by 125 and clamps the result. A still camera gives 1.5,
        /// a step of 0.02 gives 2.5, and any step of 0.04 or more gives 5.
        /// </summary>
        public const float StillNearLimit = 1.5f, NearLimitPerStep = 125f;
        /// <summary>
        /// NearGrowth is OccluderStep / limit - 0.001, which is about 0 at the limit of 5. For
        /// example, a limit of 1.5 gives about 0.00233 and a limit of 2.5 gives about 0.001.
        /// </summary>
        public const float OccluderStep = 0.005f;
        /// <summary>Scale the near limit by the camera's movement since the previous build.</summary>
        public static bool NearByMotion = Argument("-occlusionNearByMotion") != "off";
        /// <summary>Push the near limit out for moving occluders noted this frame.</summary>
        public static bool NearMovers = Argument("-occlusionNearMovers") != "off";
        /// <summary>
        /// Recomputed in every Built call. BuildNearLimit reads it when NearByMotion is on.
        /// </summary>
        static float motionNearLimit = NearLimit;
        /// <summary>This frame's moving occluders: centers and radii.</summary>
        static readonly List<Vector4> movers = new List<Vector4>();
        /// <summary>
        /// Starts at -1 so that the first NoteMover call clears the list.
        /// </summary>
        static int moversFrame = -1;
        public const float MoverMargin = 0.3f;
        /// <summary>The near limit the latest build was made with.</summary>
        static float builtNearLimit = NearLimit;
        public static readonly bool CeilingCount = LaunchArguments.Has("-occlusionCeiling");
        static Vector2 projectionScale;
        /// <summary>
        /// Exact turns on both DropMargins and OnScreenPart.
        /// </summary>
        public static bool Exact = LaunchArguments.Has("-occlusionExact"), NoMargins, ScreenPart;
        /// <summary>
        /// -occlusionCheck forces this on even when -occlusion is off, but compute-shader support
        /// is always required.
        /// </summary>
        public static bool Enabled = (Argument("-occlusion") != "off" || LaunchArguments.Has("-occlusionCheck")) && SystemInfo.supportsComputeShaders;
        /// <summary>
        /// Passed to the cull as the w of the info vector.
        /// </summary>
        public static readonly bool FlipV = Argument("-hizFlip") == "1";
        static GraphicsBuffer pyramid, empty;
        /// <summary>
        /// Replaced by a new array on every resize, so a table returned by an earlier Prepare keeps
        /// the old layout.
        /// </summary>
        static Vector4[] mips = new Vector4[MaxMips];
        /// <summary>
        /// Pyramids from a previous size, kept alive until no GPU work recorded on their frame can still reach them.
        /// </summary>
        static readonly List<(GraphicsBuffer, int frame)> retired = new();

        static int mipCount, depthWidth, depthHeight;
        static Vector2 baseScale;
        static Matrix4x4 builtViewProj;
        static Vector3 builtEye;
        static Quaternion builtRotation;
        /// <summary>
        /// The -100 start makes the frame gap far larger than 2, so Bind binds nothing real until
        /// Built has run.
        /// </summary>
        static int builtFrame = -100;
        static Camera builtCamera;
        static int loggedDoubleBuilds;
        /// <summary>
        /// With -hizMatrixLag 1 each build is tested against the camera and matrix passed to the previous Built call.
        /// </summary>
        static readonly bool MatrixLag = LaunchArguments.Value("-hizMatrixLag") == "1";
        static Matrix4x4 lagViewProj;
        static Vector3 lagEye;
        static Quaternion lagRotation = Quaternion.identity;
        static string pendingDump;
        static int pendingDumpFrame = -1;

        /// <summary>
        /// The counters below are reported in the summary logged at quit.
        /// </summary>
        public static readonly bool Check = LaunchArguments.Has("-occlusionCheck");
        /// <summary>
        /// Defaults to 40; negative values are rejected.
        /// </summary>
        public static readonly int CheckLogFrames = int.TryParse(Argument("-occlusionCheckFrames"), out int checkFrames) && checkFrames >= 0 ? checkFrames : 40;
        public static long CheckedFrames, HiddenCopies, FalseCulls, FramesWithFalseCulls;
        public static long SampledFalseCulls, NearOccluderFalseCulls, UncheckedFalseCulls;
        static float previousNearLimit = NearLimit;

        /// <summary>Which culls use the pyramid: all, trees, grass or none.</summary>
        static readonly string Use = LaunchArguments.Value("-occlusionUse") ?? "all";
        /// <summary>
        /// Shared recorder for the CommandBuffer overloads. Each of them clears it, fills it and
        /// replays it in one call.
        /// </summary>
        static readonly CullCommands scratch = new();
        static bool DropMargins => Exact || NoMargins;
        static bool OnScreenPart => Exact || ScreenPart;

        /// <summary>The depth margin added for a near limit below NearLimit; 0 at or beyond it.</summary>
        public static float NearGrowth(float limit) => limit >= NearLimit ? 0f : Mathf.Max(0f, OccluderStep / limit - 0.0009999999f);

        /// <summary>The near limit for a camera step per frame, clamped between StillNearLimit and NearLimit.</summary>
        public static float NearLimitFor(float step) => Mathf.Clamp(step * NearLimitPerStep, StillNearLimit, NearLimit);

        /// <summary>Records a moving occluder's bounding sphere for this frame.</summary>
        public static void NoteMover(Vector3 center, float radius) {
            // Ignored when movers are not wanted or occlusion is off.
            if (!NearMovers || !Enabled) return;
            // The first note of a new frame drops the previous frame's movers, so the list only
            // ever holds the current frame's movers.
            if (moversFrame != Time.frameCount) { moversFrame = Time.frameCount; movers.Clear(); }
            movers.Add(new Vector4(center.x, center.y, center.z, radius));
        }

        /// <summary>
        /// The near limit this frame's movers call for at this eye position, capped at NearLimit; 0 when no mover
        /// was noted this frame.
        /// </summary>
        public static float MoverNearLimit(Vector3 eye) {
            // The list left over from an earlier frame is ignored.
            if (moversFrame != Time.frameCount) return 0f;
            return MoverNearLimit(eye, movers);
        }

        /// <summary>
        /// A mover counts only when its sphere, widened by MoverMargin, reaches within NearLimit of
        /// the eye. It then raises the limit to the far side of that sphere. For example, a mover
        /// at 3 m with radius 0.5 gives 3 + 0.8 = 3.8, while one at 6 m (6 - 0.8 = 5.2) is ignored.
        /// An empty list gives 0.
        /// </summary>
        public static float MoverNearLimit(Vector3 eye, IReadOnlyList<Vector4> movers) {
            float limit = 0f;
            for (int m = 0; m < movers.Count; m++) {
                var mover = movers[m];
                float dist = Vector3.Distance(eye, new Vector3(mover.x, mover.y, mover.z));
                float margin = mover.w + MoverMargin;
                if (dist - margin < NearLimit) limit = Mathf.Max(limit, dist + margin);
            }
            return Mathf.Min(limit, NearLimit);
        }

        /// <summary>
        /// Precedence: the command-line override, then 0.5 when Exact, then the motion limit, then
        /// 5.
        /// </summary>
        public static float BuildNearLimit =>
            NearLimitOverride ?? (Exact ? ExactNearLimit : (NearByMotion ? motionNearLimit : NearLimit));

        /// <summary>
        /// Defaults to 0.2; any value that parses is accepted, including zero or a negative.
        /// </summary>
        public static readonly float DepthMargin = float.TryParse(LaunchArguments.Value("-occlusionMargin"), NumberStyles.Float, CultureInfo.InvariantCulture, out float margin) ? margin : 0.2f;

        /// <summary>
        /// Runs once at load. It registers ReleaseAll for quit and, under -occlusionCheck, the
        /// summary log.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void ReportOnQuit() {
            GpuAllocation.ReleaseOnQuit(ReleaseAll);
            if (!Check) return;
            Application.quitting += () => Debug.Log(
                $"Occlusion check summary: {CheckedFrames} frames checked, {HiddenCopies} copies hidden, " +
                $"{FalseCulls} hidden copies were visible, in {FramesWithFalseCulls} frames; " +
                $"of the {SampledFalseCulls} read in full, {NearOccluderFalseCulls} were hidden by something nearer than {NearLimit} m, " +
                $"and {UncheckedFalseCulls} by something the checking pyramid's near limit left out, which it cannot judge.");
        }

        static string Argument(string name) => LaunchArguments.Value(name);

        /// <summary>Releases the pyramid, its empty stand-in and every retired pyramid.</summary>
        public static void ReleaseAll() {
            // Nulling the fields makes the next Prepare allocate afresh and the next BindOff
            // create a new empty buffer.
            pyramid?.Release(); empty?.Release();
            pyramid = null; empty = null;
            // int.MaxValue is past every recorded frame, so all retired buffers go.
            ReleaseRetired(int.MaxValue);
            // Keeps Bind on the empty buffer until a new Built call.
            builtFrame = -100;
        }

        /// <summary>Releases the pyramid buffers retired before the given frame.</summary>
        public static void ReleaseRetired(int frame) {
            // Walking backwards keeps RemoveAt from skipping the entry after a removed one.
            for (int i = retired.Count - 1; i >= 0; i--)
                if (retired[i].frame < frame) { retired[i].Item1.Release(); retired.RemoveAt(i); }
        }

        public static int RetiredCount => retired.Count;

        /// <summary>
        /// Allocates (or reuses) the pyramid for this camera size and returns its mip table for the build pass.
        /// </summary>
        public static GraphicsBuffer Prepare(int width, int height, out Vector4[] mipTable, out int count) {
            // Buffers retired on this frame are kept until a later frame's call.
            ReleaseRetired(Time.frameCount);
            if (pyramid == null || width != depthWidth || height != depthHeight) {
                // The old buffer is not released here but tagged with the current frame.
                if (pyramid != null) retired.Add((pyramid, Time.frameCount));
                mips = new Vector4[MaxMips];
                depthWidth = width;
                depthHeight = height;
                // Mip 0 covers the depth in Footprint×Footprint cells.
                int cellsX = Mathf.Max(1, (width + Footprint - 1) / Footprint);
                int cellsY = Mathf.Max(1, (height + Footprint - 1) / Footprint);
                // Unrounded, so it differs from the cell count when the size is not a multiple:
                // 1921 wide gives 480.25 against 481 cells.
                baseScale = new Vector2((float)width / Footprint, (float)height / Footprint); // depth pixels per base-scale texel
                int start = 0;
                mipCount = 0;
                // Each level halves and rounds up until 1×1, capped at MaxMips. For 480×270 that
                // is 240×135, 120×68, 60×34, 30×17, 15×9, 8×5, 4×3, 2×2 and 1×1, ten levels in
                // all.
                while (mipCount < MaxMips) {
                    // x is the level's offset in floats within the buffer, y and z its width and
                    // height; w is always 0.
                    mips[mipCount++] = new Vector4(start, cellsX, cellsY, 0);
                    start += cellsX * cellsY;
                    if (cellsX == 1 && cellsY == 1) break;
                    cellsX = Mathf.Max(1, (cellsX + 1) / 2);
                    cellsY = Mathf.Max(1, (cellsY + 1) / 2);
                }
                // start now equals the total of all levels' cells, one float each.
                pyramid = new GraphicsBuffer(GraphicsBuffer.Target.Structured, start, sizeof(float)) { name = "Vegetation depth pyramid" };
                builtFrame = -100; // nothing has been built into the new buffer yet
            }
            mipTable = mips;
            count = mipCount;
            return pyramid;
        }

        /// <summary>
        /// Writes the next build's mip 0 as a log-scaled grey picture under this name.
        /// </summary>
        public static void RequestDump(string name) { pendingDump = name; pendingDumpFrame = Time.frameCount; }

        static void Dump() {
            // Runs only when the latest build happened on the request frame and that frame has
            // passed; otherwise the request waits.
            if (pendingDump == null || pyramid == null || builtFrame != pendingDumpFrame || Time.frameCount == pendingDumpFrame) return;
            string name = pendingDump;
            pendingDump = null;
            var l0 = mips[0];
            // Falls back to the temporary cache folder when no picture folder is given.
            string folder = ShotRecord.PictureFolder("-windowCapture") ?? Application.temporaryCachePath;
            // Reads only mip 0, starting at offset 0. The callback uses l0 and folder as captured
            // here, so a later resize does not change its size.
            AsyncGPUReadback.Request(pyramid, (int)(l0.y * l0.z) * sizeof(float), 0, (request) => {
                if (request.hasError) return;
                var data = request.GetData<float>();
                int w = (int)l0.y, h = (int)l0.z;
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                var px = new Color32[w * h];
                for (int row = 0; row < h; row++)
                    for (int col = 0; col < w; col++) {
                        float d = data[row * w + col];
                        // log10(d × 10⁴) / 4 maps 1e-4 to black and 1 to white. For example, d =
                        // 0.01 gives 2/4 = 0.5, or 128. Values under 1e-6 are raised before the
                        // log.
                        byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * Mathf.Clamp01(Mathf.Log10(Mathf.Max(d, 1e-6f) * 1e4f) / 4f)), 0, 255);
                        // Rows are written bottom-up.
                        px[(h - 1 - row) * w + col] = new Color32(v, v, v, 255); // image convention: UV v grows upward
                    }
                tex.SetPixels32(px);
                var png = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);
                File.WriteAllBytes(Path.Combine(folder, name + ".png"), png);
            });
        }

        /// <summary>Notes the camera and view-projection the pyramid is built from, and the near limit of this build.</summary>
        public static void Built(Camera camera, Matrix4x4 viewProj) {
            // Frames since the previous build; the -100 start makes it large.
            int frames = Time.frameCount - builtFrame;
            // The camera's speed is used only for the same camera rebuilt one or two frames later,
            // averaged per frame. For example, 0.03 m in one frame gives 3.75. Otherwise the full
            // 5 is used.
            motionNearLimit = camera == builtCamera && frames >= 1 && frames <= 2
                ? NearLimitFor(Vector3.Distance(camera.transform.position, builtEye) / frames) : NearLimit;
            // Movers near the eye can only raise the limit.
            motionNearLimit = Mathf.Max(motionNearLimit, MoverNearLimit(camera.transform.position));
            builtCamera = camera;
            projectionScale = new Vector2(Mathf.Abs(camera.projectionMatrix.m00) * 0.5f, Mathf.Abs(camera.projectionMatrix.m11) * 0.5f);
            // Under lag the stored values are those from the previous call, and this call's values
            // wait for the next one.
            if (MatrixLag) {
                builtViewProj = lagViewProj; builtEye = lagEye; builtRotation = lagRotation;
                lagViewProj = viewProj; lagEye = camera.transform.position; lagRotation = camera.transform.rotation;
            } else {
                builtViewProj = viewProj; builtEye = camera.transform.position; builtRotation = camera.transform.rotation;
            }
            builtFrame = Time.frameCount;
            previousNearLimit = builtNearLimit;
            // Read after motionNearLimit is updated, so the motion and mover limits computed above
            // take effect in this build.
            builtNearLimit = BuildNearLimit;
        }

        /// <summary>The near limits of the previous and the latest build.</summary>
        public static Vector2 CheckNearLimits => new(previousNearLimit, builtNearLimit);

        public static float DepthMeters(float depth, float near, float far) {
            // Reversed Z uses depth as is. A v of 1 gives near and 0 gives far, e.g. near·far /
            // (far - near + near) = near.
            float v = SystemInfo.usesReversedZBuffer ? depth : 1f - depth;
            return near * far / (v * (far - near) + near);
        }

        public static int BuiltFrame => builtFrame;
        public static Vector2Int DepthSize => new(depthWidth, depthHeight);

        public static bool BindExact(CullCommands commands, ComputeShader shader, int kernel,
                                     Camera camera, int frame) {
            // Needs the same camera and a build on exactly the given frame, with no drift or turn
            // test. On failure nothing is bound and false is returned.
            if (!Enabled || pyramid == null || camera != builtCamera || builtFrame != frame) return false;
            commands.SetComputeBufferParam(shader, kernel, HiZId, pyramid);
            commands.SetComputeVectorArrayParam(shader, MipsId, mips);
            commands.SetComputeMatrixParam(shader, ViewProjId, builtViewProj);
            // x is 1 while a real pyramid is bound; BindOff sets it to 0.
            commands.SetComputeVectorParam(shader, InfoId,
                new Vector4(1f, mipCount, SystemInfo.usesReversedZBuffer ? 1 : 0, FlipV ? 1 : 0));
            // Margins are always dropped here: z and w are 0.
            commands.SetComputeVectorParam(shader, ScaleId, new Vector4(baseScale.x, baseScale.y, 0f, 0f));
            commands.SetComputeVectorParam(shader, EyeId, new Vector4(builtEye.x, builtEye.y, builtEye.z, 1f));
            // Motion is zeroed, so neither drift nor near growth is added.
            commands.SetComputeVectorParam(shader, MotionId, Vector4.zero);
            return true;
        }

        public static void Bind(CommandBuffer commands, ComputeShader shader, int kernel, Camera camera, bool grass = false) {
            scratch.Clear();
            Bind(scratch, shader, kernel, camera, grass);
            scratch.Replay(commands);
        }

        public static void Bind(CullCommands commands, ComputeShader shader, int kernel, Camera camera, bool grass = false) {
            // Each bind gives a pending dump request its chance to run.
            Dump();
            // -occlusionUse picks which culls get the real pyramid; the others get the empty one.
            if (Use == "none" || (Use == "trees" && grass) || (Use == "grass" && !grass)) { BindOff(commands, shader, kernel); return; }
            float drift = Vector3.Distance(camera.transform.position, builtEye);
            // The pyramid is reused for at most two frames after its build, and only while the
            // camera stays within 10 m and 15 degrees of the build pose.
            if (Enabled && pyramid != null && camera == builtCamera && Time.frameCount - builtFrame <= 2
                && drift < 10f && Quaternion.Angle(camera.transform.rotation, builtRotation) < 15f) {
                commands.SetComputeBufferParam(shader, kernel, HiZId, pyramid);
                commands.SetComputeVectorArrayParam(shader, MipsId, mips);
                commands.SetComputeMatrixParam(shader, ViewProjId, builtViewProj);
                commands.SetComputeVectorParam(shader, InfoId,
                    new Vector4(1f, mipCount, SystemInfo.usesReversedZBuffer ? 1 : 0, FlipV ? 1 : 0));
                commands.SetComputeVectorParam(shader, ScaleId,
                    new Vector4(baseScale.x, baseScale.y, DropMargins ? 0f : 1f, DropMargins ? 0f : DepthMargin));
                commands.SetComputeVectorParam(shader, MotionId,
                    new Vector4(Mathf.Min(drift / builtNearLimit, 3f) * StillNearLimit + (DropMargins ? 0f : NearGrowth(builtNearLimit)),
                        projectionScale.x, projectionScale.y, 0f));
                // w is 1 when the on-screen part is wanted.
                commands.SetComputeVectorParam(shader, EyeId, new Vector4(builtEye.x, builtEye.y, builtEye.z, OnScreenPart ? 1 : 0));
            } else {
                BindOff(commands, shader, kernel);
            }
        }

        /// <summary>
        /// Records into the shared scratch and replays it into the command buffer.
        /// </summary>
        public static void BindOff(CommandBuffer commands, ComputeShader shader, int kernel) {
            scratch.Clear();
            BindOff(scratch, shader, kernel);
            scratch.Replay(commands);
        }

        static void BindOff(CullCommands commands, ComputeShader shader, int kernel) {
            // Created once and kept until ReleaseAll, so every disabled kernel still has a buffer
            // bound.
            if (empty == null) empty = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(float)) { name = "Vegetation depth pyramid (off)" };
            commands.SetComputeBufferParam(shader, kernel, HiZId, empty);
            commands.SetComputeVectorParam(shader, InfoId, Vector4.zero);
        }

        /// <summary>
        /// Looked up once per run and shared by every bind.
        /// </summary>
        static readonly int HiZId = Shader.PropertyToID("_HiZ"), MipsId = Shader.PropertyToID("_HiZMips"),
            ViewProjId = Shader.PropertyToID("_HiZViewProj"), InfoId = Shader.PropertyToID("_HiZInfo"),
            ScaleId = Shader.PropertyToID("_HiZScale"), EyeId = Shader.PropertyToID("_HiZEye"), MotionId = Shader.PropertyToID("_HiZMotion");
    }
}
