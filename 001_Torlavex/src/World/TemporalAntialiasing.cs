/*
 * Chooses the run's anti-aliasing mode from launch options and pushes it to the main camera and
 * the URP pipeline asset. Under TAA, it also eases the history blend toward moving-camera values
 * while the camera moves. Current is resolved lazily and cached. Set overwrites that cache and
 * then calls ApplyCamera and ApplyPipeline, which both read the mode back through Current.
 * AdaptToMotion is hooked to every camera render after scene load. It keeps the previous frame's
 * camera pose in static fields, so it only produces a read on consecutive frames.
 */
using System.Globalization;
using Torlavex.CameraControl;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.World
{
    /// <summary>
    /// The anti-aliasing mode of the run. It is chosen once from <c>-taa</c> and applied to the main
    /// camera and the URP pipeline asset. Under TAA, the history blend and the variance clamp follow
    /// the camera's motion.
    /// </summary>
    public static class TemporalAntialiasing
    {
        /// <summary>Anti-aliasing method.</summary>
        public enum Mode
        {
            /// <summary>SMAA, at medium quality on the mobile tier and high quality elsewhere.</summary>
            Off,
            /// <summary>Temporal anti-aliasing.</summary>
            Taa,
            /// <summary>Temporal anti-aliasing with STP upscaling, <c>-taa stp</c>.</summary>
            Stp
        }

        /// <summary>
        /// Global shader float that ApplyCamera writes with TemporalDither on every call.
        /// </summary>
        static readonly int TemporalId = Shader.PropertyToID("_TemporalIndex");
        /// <summary>
        /// Null until Current first resolves it or Set assigns it; after that it is never re-read
        /// from the launch options.
        /// </summary>
        static Mode? current;

        /// <summary>FSR's sharpness on the mobile tier where -fsrSharpness does not name one.</summary>
        public const float MobileFsrSharpness = 0.5f;

        /// <summary>
        /// The held-camera ends of the blend and clamp. ApplyCamera writes them, and AdaptToMotion
        /// lerps from them toward the moving values by Moving.
        /// </summary>
        const float StillBlend = 0.95f;
        const float StillClamp = 1.6f;
        const float MovingBlend = 0.9f;
        const float MovingClamp = 0.9f;
        /// <summary>
        /// The motion read maps per-second motion from MovingFrom to MovingFull onto 0..1. For
        /// example, a motion of 0.35 per second gives InverseLerp(0.1, 0.6, 0.35) = 0.5.
        /// </summary>
        const float MovingFrom = 0.1f;
        const float MovingFull = 0.6f;
        /// <summary>
        /// Moving falls by deltaTime / SettleTime each frame, which is 4 per second. A full 1
        /// therefore settles to 0 in 0.25 s, about 0.067 per frame at 60 fps.
        /// </summary>
        const float SettleTime = 0.25f;

        /// <summary>
        /// The mode the run uses. It comes from <c>-taa</c> (taa or on, stp, off) and otherwise
        /// from <see cref="DefaultMode"/>. It is read once and kept until <see cref="Set"/>.
        /// </summary>
        public static Mode Current
        {
            get
            {
                if (current is null)
                {
                    // The -taa value is matched exactly as given, with no lower-casing. An absent
                    // or unrecognised value falls to DefaultMode.
                    current = LaunchArguments.Value("-taa") switch
                    {
                        "taa" or "on" => Mode.Taa,
                        "stp" => Mode.Stp,
                        "off" => Mode.Off,
                        _ => DefaultMode
                    };
                }
                return (Mode)current;
            }
        }

        /// <summary>The mode a run takes when nothing asks: off in batch mode and on the lite tier, TAA otherwise.</summary>
        public static Mode DefaultMode => Application.isBatchMode || QualityTier.Lite
            ? Mode.Off : Mode.Taa;

        /// <summary>TAA's quality from <c>-taaQuality</c>; high where it names none.</summary>
        public static TemporalAAQuality Quality => LaunchArguments.Value("-taaQuality")?.ToLowerInvariant() switch
        {
            "verylow" => TemporalAAQuality.VeryLow,
            "low" => TemporalAAQuality.Low,
            "medium" => TemporalAAQuality.Medium,
            "veryhigh" => TemporalAAQuality.VeryHigh,
            _ => TemporalAAQuality.High
        };

        /// <summary>
        /// The sharpness the FSR pass takes. It is <c>-fsrSharpness</c> clamped to 0..1 where that
        /// option is given. Otherwise it is <see cref="MobileFsrSharpness"/> on the mobile tier,
        /// unless anti-aliasing is off. Otherwise it is null, and the asset's own value stands.
        /// </summary>
        public static float? FsrSharpness
        {
            get
            {
                float? value = Number("-fsrSharpness");
                if (value is null)
                {
                    // Without an explicit option, only the mobile tier with anti-aliasing on gets
                    // a value. Elsewhere null leaves the asset's sharpness alone.
                    if (!QualityTier.Mobile || Current == Mode.Off) return null;
                    value = MobileFsrSharpness;
                }
                // The explicit option is clamped as well, so -fsrSharpness 1.7 becomes 1.
                return Mathf.Clamp01((float)value);
            }
        }

        /// <summary>
        /// The plants' temporal dither strength. It is 1 when anti-aliasing is on, unless
        /// <c>-vegTemporal</c> is 0; otherwise it is 0.
        /// </summary>
        public static float TemporalDither
        {
            get
            {
                float? flag = Number("-vegTemporal");
                // Only an explicit -vegTemporal that parses to 0 turns the dither off. An absent
                // option, an unparsable one, or a value such as 0.5 keeps 1 while the mode is not
                // Off.
                return Current != Mode.Off && !(flag is 0f) ? 1f : 0f;
            }
        }

        /// <summary>Sets the mode, applies it to the pipeline and the main camera, and reports it if asked.</summary>
        public static void Set(Mode mode, bool log = true)
        {
            // Stored first, because ApplyCamera and ApplyPipeline read the mode through Current
            // rather than through the parameter.
            current = mode;
            var camera = Camera.main;
            if (camera != null) ApplyCamera(camera);
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset pipeline)
                ApplyPipeline(pipeline);
            if (log) Debug.Log($"Temporal anti-aliasing: {mode}.");
        }

        /// <summary>
        /// The camera's side of the choice: its anti-aliasing and TAA settings. It also sets the
        /// global temporal dither that the plants read.
        /// </summary>
        public static void ApplyCamera(Camera camera)
        {
            if (camera == null) return;
            var data = camera.GetUniversalAdditionalCameraData();
            if (Current == Mode.Off)
            {
                data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                data.antialiasingQuality = QualityTier.Mobile
                    ? AntialiasingQuality.Medium : AntialiasingQuality.High;
            }
            else
            {
                data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                data.taaSettings.quality = Quality;
                // The still-camera values; AdaptToMotion moves them toward the moving ones.
                data.taaSettings.baseBlendFactor = StillBlend;
                data.taaSettings.varianceClampScale = StillClamp;
                // -taaJitter overrides the jitter scale; where it is unset, the camera's own value stands.
                if (Number("-taaJitter") is float jitter) data.taaSettings.jitterScale = jitter;
                // Drops the accumulated history, so the first frame under the new settings does
                // not blend with frames rendered before them.
                data.resetHistory = true;
            }
            // Runs in both branches, so switching to Off also writes 0 for the plants.
            Shader.SetGlobalFloat(TemporalId, TemporalDither);
        }

        /// <summary>The <c>-taaMotion</c> launch choice; null where it names none.</summary>
        static readonly bool? launchFollows = ReadTaaMotion();

        /// <summary>
        /// Whether TAA's blend follows camera motion. The set value wins; otherwise
        /// <c>-taaMotion</c> decides; otherwise it is on everywhere but the mobile tier.
        /// </summary>
        public static bool FollowsMotion
        {
            // Precedence is the assigned value, then -taaMotion, then the tier. With nothing
            // assigned and no option, the mobile tier gives false.
            get => followsMotion ?? launchFollows ?? !QualityTier.Mobile;
            set => followsMotion = value;
        }
        static bool? followsMotion;

        static bool? ReadTaaMotion()
        {
            string value = LaunchArguments.Value("-taaMotion");
            if (value is not null)
            {
                switch (value.ToLowerInvariant())
                {
                    case "off": return false;
                    case "on": return true;
                }
                // Any other word only warns. It falls through to null, so the tier decides.
                Debug.LogWarning($"-taaMotion {value}: use off or on; the tier decides (moving values on the desktop, not on the mobile tier).");
            }
            return null;
        }

        /// <summary>
        /// The previous main-camera pose and the frame it was read on. AdaptToMotion needs both to
        /// turn a pose change into a per-second rate.
        /// </summary>
        static Vector3 lastPosition;
        static Quaternion lastRotation;
        static int lastFrame = -1;
        static Camera lastCamera;
        static SiteCameraController controller;

        /// <summary>
        /// Set while an animal may be moving on screen. While it is set, the motion read also asks
        /// the watched animals, and an animal that sharpens TAA and is crossing counts as full motion.
        /// </summary>
        public static bool Crossing { get; set; }
        static bool AnimalCrosses(Camera camera)
        {
            MotionWatch.Read(camera);
            for (int i = 0; i < MotionWatch.All.Count; i++)
                if (MotionWatch.All[i].SharpensTaa && MotionWatch.All[i].Crossing) return true;
            return false;
        }

        static float TurnRadians(Quaternion from, Quaternion to)
        {
            Quaternion delta = to * Quaternion.Inverse(from);
            // The rotation angle of the relative quaternion is 2·asin of its vector part's length.
            // The Min keeps rounding above 1 from making Asin return NaN.
            return 2f * Mathf.Asin(Mathf.Min(1f, new Vector3(delta.x, delta.y, delta.z).magnitude));
        }

        /// <summary>
        /// How much the camera is moving, from 0 (held) to 1 (moving fast). It rises at once and
        /// eases back down over <see cref="SettleTime"/>.
        /// </summary>
        public static float Moving { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookMotion()
        {
            // Removing first keeps exactly one subscription even if this hook runs more than once
            // in a session.
            RenderPipelineManager.beginCameraRendering -= AdaptToMotion;
            RenderPipelineManager.beginCameraRendering += AdaptToMotion;
        }

        static void AdaptToMotion(ScriptableRenderContext context, Camera camera)
        {
            // Only the main camera drives the read. It does so once a frame and only under TAA.
            if (Current != Mode.Taa || camera != Camera.main || Time.frameCount == lastFrame) return;

            float turn = 0f;

            // GetComponent walks every component on the object; the controller is stable while
            // the camera is — re-resolve only when this is a new Camera.main.
            bool switched = camera != lastCamera;
            if (switched)
            {
                lastCamera = camera;
                controller = camera.GetComponent<SiteCameraController>();
            }

            // Motion per second: the distance travelled relative to the orbit radius, plus the turn.
            Transform eye = camera.transform;
            Vector3 position = eye.position;
            Quaternion pose = eye.rotation;
            float delta = Time.deltaTime;
            // A rate can only be formed when the stored pose is from the same camera on the
            // immediately preceding frame and time has advanced.
            bool boosting = !switched && lastFrame == Time.frameCount - 1 && delta > 0f;
            // Distance is measured relative to the controller's orbit distance, floored at 1.
            // Without a controller the radius is 10.
            float radius = controller != null ? Mathf.Max(controller.Distance, 1f) : 10f;
            // For example, moving 0.5 m at radius 10 with no turn over a 0.02 s frame gives 0.05 /
            // 0.02 = 2.5 per second, which reads as full motion.
            turn = boosting ? (Vector3.Distance(position, lastPosition) / radius + TurnRadians(lastRotation, pose)) / delta : 0f;

            int frame = Time.frameCount;
            lastFrame = frame;
            lastPosition = position;
            lastRotation = pose;
            // After a gap or a camera switch, this frame only records the pose, and Moving and the
            // TAA settings stay as they were.
            if (!boosting) return;
            float read = FollowsMotion ? Mathf.InverseLerp(MovingFrom, MovingFull, turn) : 0f;
            if (Crossing && AnimalCrosses(camera)) read = 1f;
            // A higher read takes effect at once. A lower one is approached at the SettleTime
            // rate, so history sharpens immediately and recovers gradually.
            Moving = read > Moving ? read : Mathf.MoveTowards(Moving, read, delta / SettleTime);

            var data = camera.GetUniversalAdditionalCameraData();
            // With Moving = 0.5, each setting lies halfway between its still and moving value.
            data.taaSettings.baseBlendFactor = Mathf.Lerp(StillBlend, MovingBlend, Moving);
            data.taaSettings.varianceClampScale = Mathf.Lerp(StillClamp, MovingClamp, Moving);
        }

        static float? Number(string name)
        {
            string text = LaunchArguments.Value(name);
            // A null, empty or unparsable value fails TryParse and yields null. The invariant
            // culture makes "0.5" parse the same under every system locale.
            bool read = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
            return read ? value : null;
        }

        /// <summary>
        /// The pipeline's side of the choice. The upscaling filter is STP under Mode.Stp; otherwise
        /// it is FSR below full render scale and Auto at full scale. Outside the editor, the FSR
        /// sharpness override follows <see cref="FsrSharpness"/>.
        /// </summary>
        public static void ApplyPipeline(UniversalRenderPipelineAsset pipeline)
        {
            if (pipeline == null) return;

            // FSR applies only below a full render scale.
            bool fsr = pipeline.renderScale < 0.999f;
            // STP wins regardless of render scale. Otherwise a scale of 0.999 or more counts as
            // full and gets Auto.
            pipeline.upscalingFilter = Current == Mode.Stp
                ? UpscalingFilterSelection.STP
                : fsr ? UpscalingFilterSelection.FSR : UpscalingFilterSelection.Auto;

            // Outside the editor only: in the editor, a write to the pipeline asset would be saved with it.
            if (!Application.isEditor)
            {
                float? sharpness = FsrSharpness;
                // A null sharpness clears the override, so switching away from a value restores
                // the asset's own.
                pipeline.fsrOverrideSharpness = sharpness.HasValue;
                if (sharpness.HasValue) pipeline.fsrSharpness = sharpness.Value;
            }
        }
    }
}
