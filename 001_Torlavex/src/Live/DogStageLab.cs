/*
 * Runs a self-contained preview stage for one dog. A hidden camera renders into its own
 * RenderTexture, while a ground plinth, contact shadow, weather streaks and two lights are built
 * once by EnsureInitialized and then rewritten in place on every step. Each LateUpdate, or each
 * test step, calls StepAll, which advances the dog simulation from the active motion, eases the
 * orbit camera toward its preset or user targets, refreshes the ground, shadow and weather meshes,
 * and renders with the stage's own ambient settings swapped in and then restored. The public
 * setters only change shared fields (travelZ, groundAnchorZ, motionTime, camera targets, dirty
 * flags), and the next step reads them. Every material, mesh and texture created here is recorded,
 * so DisposeStage can destroy it and give world cameras back their culling masks.
 */
using System;
using System.Collections.Generic;
using Torlavex.Character;
using Torlavex.Play;
using Torlavex.World;
using static Torlavex.World.ModelLibrary;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Live
{
    /// <summary>
    /// Dog Lab is a product-facing turntable.  It owns a small offscreen stage: one reused
    /// RenderTexture, one interactive camera, one temporary ground plinth, one moving contact shadow,
    /// breed-sized camera framing, and a transient weather effect.  All transforms remain at an
    /// isolated far-away origin and the camera renders only into its own texture.
    /// </summary>
    public sealed class DogStageLab : MonoBehaviour
    {
        /// <summary>
        /// Every piece of stage content sits around this point. SampleGroundWorld returns Origin.y
        /// plus a local height, and the camera aim and the rest offsets are measured from it.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(0f, -4200f, 0f);
        /// <summary>
        /// Counts materials created by every live stage, since the property is static. Each owned
        /// stage material and each per-dog clone adds one, and DisposeStage and DestroyActiveDog
        /// subtract one for each material they destroy, never going below zero.
        /// </summary>
        public static int ActiveStageMaterialCount { get; private set; }
        /// <summary>
        /// The stage camera and both lights cull to this single bit, and HideLayerFromWorldCameras
        /// clears it from other cameras' masks.
        /// </summary>
        public const int Layer = 28; // Hidden from every other camera while the stage exists.
        /// <summary>
        /// Narrow vertical field of view in degrees. ApplyPreset frames the dog by placing the
        /// camera several withers heights away, so changing this angle changes the framing of every
        /// preset.
        /// </summary>
        const float FieldOfView = 24f;
        const int MaxPixels = 2048;
        /// <summary>
        /// The level plinth is a disc of 18 rings by 36 segments reaching out to 3.2 m, which gives
        /// 18 × 36 + 1 = 649 vertices counting the centre. The steps grid is clipped to the same
        /// radius.
        /// </summary>
        const int PlinthRings = 18;
        const int PlinthSegs = 36;
        const float PlinthRadius = 3.2f;
        /// <summary>
        /// Number of weather streak quads. Each quad uses 4 vertices and 6 indices, so the mesh
        /// holds 512 vertices.
        /// </summary>
        const int WeatherCount = 128;
        /// <summary>
        /// The steps grid has 41 columns and at most 160 rows, with base rows 0.1 m apart. The 6.4
        /// m disc span gives 65 base rows; about ten risers, each adding five extra rows, bring the
        /// total to roughly 115, which stays under the cap.
        /// </summary>
        const int StepCols = 41;
        const int StepRowsMax = 160;
        const float StepRowGap = 0.1f;
        /// <summary>
        /// The contact-shadow grid is 9 by 33 vertices spanning ±0.62 m before scaling. Its many z
        /// rows let the draped footprint bend over step edges.
        /// </summary>
        const int ShadowCols = 9;
        const int ShadowRows = 33;
        const float ShadowHalf = 0.62f;
        /// <summary>
        /// Global shader property ids. RenderStageNow sets them for one render and then restores
        /// their previous values.
        /// </summary>
        static readonly int VegTemporalId = Shader.PropertyToID("_VegTemporal");
        static readonly int FurNoDitheredShellsId = Shader.PropertyToID("_FurNoDitheredShells");

        /// <summary>
        /// Holds the last failure from ShowBreed. It is cleared to null only once a breed has
        /// passed every lookup and starts loading.
        /// </summary>
        public string Problem { get; private set; }
        public RenderTexture Texture => texture;
        /// <summary>
        /// Counts successful RenderStageNow calls, which includes captures of the interactive
        /// texture. A capture at a requested size renders into its own texture and does not add to it.
        /// </summary>
        public int RenderedFrames { get; private set; }
        public DogVisual ActiveDogForTest => activeDog;
        public CharacterInertializer ActiveInertializer => activeDog?.Inertializer;
        public DogLabBreedInfo ActiveBreed => activeBreed;
        public DogLabLighting Lighting => lighting;
        public DogLabWeather Weather => weather;
        public DogLabGround Ground => groundMode;
        public DogLabExpression Expression => expression;
        /// <summary>
        /// While paused, StepAll stops the motion clock and the weather time. Explicit settles such
        /// as SetMotionPose, SetGround and ShowBreed still advance the dog, because they pass
        /// allowPausedUpdate.
        /// </summary>
        public bool LabPaused { get => paused; set => paused = value; }

        /// <summary>
        /// Builds the stage object at Origin on the stage layer. Awake and this explicit call both
        /// run EnsureInitialized; whichever comes first builds the stage, and the other returns at
        /// the initialized guard. The lookup override is stored afterwards, and only ResolveModel
        /// reads it, when a breed is shown.
        /// </summary>
        public static DogStageLab Create(Func<string, AnimalModel?> modelLookupOverride = null)
        {
            var go = new GameObject("DogStageLab") { layer = Layer, transform = { position = Origin } };
            var lab = go.AddComponent<DogStageLab>();
            lab.modelLookup = modelLookupOverride;
            lab.EnsureInitialized();
            return lab;
        }

        /// <summary>
        /// Replaces the catalog that ShowBreed and TriggerMotion read. The dog already on stage
        /// stays until the next ShowBreed.
        /// </summary>
        public void SetCatalog(DogLabCatalog cat)
        {
            catalog = cat;
        }

        /// <summary>
        /// Only records the wanted size. EnsureRenderTexture reallocates the texture on the next
        /// render if the size differs.
        /// </summary>
        public void SetViewSize(Vector2Int pixels)
        {
            wantedSize = FitViewSize(pixels);
        }

        /// <summary>
        /// Keeps the whole aspect ratio, caps the larger side at 2048 px and applies a 64 px floor
        /// to the smaller side so the stage stays usable in an almost-closed panel.
        /// </summary>
        public static Vector2Int FitViewSize(Vector2Int pixels)
        {
            // Zero or negative sizes are treated as 1, so the divisions below never divide by
            // zero.
            float width = Mathf.Max(1, pixels.x);
            float height = Mathf.Max(1, pixels.y);
            const float maxPixels = 2048f;
            // This factor only ever scales down. A 4096×1024 panel gets 2048 / 4096 = 0.5.
            float upscale = Mathf.Min(1f, maxPixels / Mathf.Max(width, height));
            float scaled = Mathf.Min(width * upscale, height * upscale);
            // If the smaller side after that scale is under 64, the whole size is scaled up until
            // that side reaches 64. For 300×20, the upscale is 1 and floorScale is 3.2, which
            // gives 960×64.
            float floorScale = Mathf.Max(1f, 64f / scaled);
            float scale = upscale * floorScale;
            // The final clamp keeps both sides within 1..2048 after rounding.
            return new Vector2Int(
                Mathf.Clamp(Mathf.RoundToInt(width * scale), 1, (int)maxPixels),
                Mathf.Clamp(Mathf.RoundToInt(height * scale), 1, (int)maxPixels));
        }

        public Camera ViewForTest => view;
        public Vector3 AimForTest => aim;

        /// <summary>
        /// Checks the catalog, the breed and the model before touching the current dog, so a failed
        /// lookup leaves the previous dog on stage with Problem set. On success it resets travel,
        /// the ground anchor, the motion clock and the pose blend, spawns a new DogVisual under
        /// dogHolder, and frames it in two passes, before and after the rest measurement.
        /// </summary>
        public void ShowBreed(string breedId)
        {
            if (catalog == null || catalog.Breeds.Count == 0)
            {
                Problem = "Dog Lab catalog has no breeds.";
                return;
            }
            var info = catalog.FindBreed(breedId);
            if (info == null)
            {
                Problem = $"Unknown dog breed '{breedId}'.";
                return;
            }
            var model = ResolveModel(info.ModelId);
            if (model?.prefab == null)
            {
                Problem = $"Dog model '{info.ModelId}' is missing from the model library.";
                return;
            }
            // The old dog and its cloned materials are destroyed only after every lookup has
            // succeeded.
            DestroyActiveDog();
            Problem = null;
            // With restMeasured false, the first ApplyPreset below uses withers-scaled heights,
            // and SteadyAim uses a zero offset until MeasureRestAim runs.
            restMeasured = false;
            activeBreed = info;
            travelZ = 0f;
            groundAnchorZ = 0f;
            motionTime = 0f;
            poseBlend = 0f;
            try
            {
                // SampleGroundForDogVisual is the height callback. It negates z, because the
                // visual's frame maps stage +z to -z.
                activeDog = new DogVisual(model.Value, dogHolder, SampleGroundForDogVisual, info.ModelId)
                { Glance = true };
                // Putting every child on the stage layer makes the dog visible only to the stage
                // camera and lights. The cloned materials then let wet-coat and fur changes affect
                // only this stage's copies.
                SetLayerRecursive(activeDog.Root.transform, Layer);
                CloneDogMaterialsForStage(activeDog.Root);
                // Applies the current weather to the fresh clones, which start with the originals'
                // dry values.
                ApplyWetCoat(weather == DogLabWeather.Rain ? 1f : 0f);
                plinthDirty = true;
                // The first framing pass uses the catalog withers height, because nothing has been
                // measured yet.
                ApplyPreset(presetId, true);
                // Let the inertialised actuator settle before framing mutates the camera.
                StepSimulation(0.016f, true);
                // Records the settled pose's body and head offsets relative to the ground under
                // the spawn point. The second ApplyPreset then aims the head preset at the
                // measured head height.
                MeasureRestAim();
                // Frame the settled rest body.
                ApplyPreset(presetId, true);
                // Stores, for up to four legs, how far the foot (or the sole point when there is
                // no foot) rests above its sole, clamped at zero.
                var legsForMetrics = activeDog.Locomotion?.Legs;
                if (legsForMetrics != null)
                {
                    for (int i = 0; i < Mathf.Min(4, legsForMetrics.Count); i++)
                    {
                        var foot = legsForMetrics[i].foot != null ? legsForMetrics[i].foot.position : legsForMetrics[i].sole;
                        restFootAboveGround[i] = Mathf.Max(0f, foot.y - legsForMetrics[i].sole.y);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while the dog is built is reported through Problem and the log,
                // and the partly built dog is torn down, so the stage is left with no dog.
                Problem = $"Failed to load {info.Name}: {e.Message}";
                UnityEngine.Debug.LogError($"DogStageLab: {Problem}");
                DestroyActiveDog();
            }
        }

        /// <summary>
        /// Clamps speed to 0.25..1 and unpauses. A missing catalog or an unknown id falls back to a
        /// plain stand motion. Only a change of motion id (compared case-insensitively) restarts
        /// the clock, begins an inertial blend and may pre-settle the dog; triggering the same
        /// motion again only updates the speed.
        /// </summary>
        public void TriggerMotion(string motionId, float playbackSpeed)
        {
            speed = Mathf.Clamp(playbackSpeed, 0.25f, 1f);
            paused = false;
            var info = catalog?.FindMotion(motionId) ?? new DogLabMotionInfo
            { Id = "stand", Label = "Stand Idle", Category = "gait" };
            string previousId = activeMotion?.Id;
            bool changed = activeMotion == null || !string.Equals(previousId, info.Id, StringComparison.OrdinalIgnoreCase);
            activeMotion = info;
            if (changed)
            {
                if (activeDog != null)
                {
                    // A change into or out of a sitting or lying posture gets a longer blend
                    // value, 0.34 instead of 0.28.
                    bool posture = IsPostureMotionId(previousId) || IsPostureMotionId(info.Id);
                    activeDog.BeginInertialTransition(posture ? 0.34f : 0.28f);
                }
                motionTime = 0f;
                poseBlend = IsPostureMotionId(info.Id) ? 1f : 0f;
                // On level, slope, rough or treadmill ground, the ramp re-anchors under the
                // current travel. Steps keep their anchor, because moving it would shift the
                // flight under the dog.
                if (!IsSteps(groundMode)) groundAnchorZ = travelZ;
                plinthDirty = true;
                if (activeDog != null)
                {
                    // Pant and bark pre-run the simulation with the paused check bypassed: 24 and
                    // 20 steps of 0.2 s, each multiplied by speed. At full speed that is 4.8 s and
                    // 4 s, so the new motion starts out settled.
                    if (string.Equals(info.Id, "pant", StringComparison.OrdinalIgnoreCase))
                    {
                        // Enter the pant cycle already settled.
                        for (int i = 0; i < 24; i++) StepSimulation(0.2f, true);
                    }
                    else if (string.Equals(info.Id, "bark", StringComparison.OrdinalIgnoreCase))
                    {
                        // Bark runs 20 settle steps and then has its clock reset below.
                        for (int i = 0; i < 20; i++) StepSimulation(0.2f, true);
                        // After settling, the clock restarts at 0.14 s, inside the first mouth
                        // window (0.05..0.42 s) of the bark cycle. Phase (0.14 − 0.05) / 0.37 ≈
                        // 0.24 gives Mouth ≈ 0.69, so the first frame already shows an open mouth.
                        motionTime = 0.14f;
                    }
                    else if (string.Equals(info.Id, "scratch", StringComparison.OrdinalIgnoreCase))
                    {
                        // Turn the body so the scratch reads from the full-body framing.
                        if (presetId == "full") targetYawDeg = 92f;
                    }
                    else if (presetId == "full" && Mathf.Abs(targetYawDeg - 92f) < 1f)
                    {
                        // Leaving scratch restores the full preset's default yaw, but only while
                        // the camera is still within 1° of the scratch yaw, so an orbit the user
                        // made in between is kept.
                        targetYawDeg = -34f;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same 0.25..1 clamp as TriggerMotion and also unpauses; the motion clock is left
        /// untouched.
        /// </summary>
        public void SetSpeed(float playbackSpeed)
        {
            speed = Mathf.Clamp(playbackSpeed, 0.25f, 1f);
            paused = false;
        }

        public void Orbit(float deltaYawDegrees, float deltaPitchDegrees)
        {
            // Wraps yaw into [-180, 180). For 170 + 30: Repeat(380, 360) = 20, and 20 − 180 =
            // −160.
            yawDeg = Mathf.Repeat(yawDeg + deltaYawDegrees + 180f, 360f) - 180f;
            // Pitch stays between 12° below and 65° above the target, with positive pitch putting
            // the eye above the dog.
            pitchDeg = Mathf.Clamp(pitchDeg + deltaPitchDegrees, -12f, 65f);
            // Targets are set equal to the new values and velocities are zeroed, so dragging moves
            // the camera directly with no easing or overshoot.
            targetYawDeg = yawDeg;
            targetPitchDeg = pitchDeg;
            yawVel = pitchVel = 0f;
        }

        public void Zoom(float deltaMeters)
        {
            float withe = ActiveWithers();
            // Only the target changes, and UpdateCameraPose eases toward it. The limits scale with
            // withers height: 0.6 m withers allows 0.69..5.1 m, and very small dogs still get at
            // least 0.45..4.2 m.
            targetDistance = Mathf.Clamp(
                targetDistance + deltaMeters,
                Mathf.Max(0.45f, withe * 1.15f),
                Mathf.Max(4.2f, withe * 8.5f));
        }

        /// <summary>Raises or lowers the camera's aim height.</summary>
        public void PanHeight(float deltaMeters)
        {
            float withe = ActiveWithers();
            // Aim height runs from 0.04 m up to the larger of 0.85 m and 1.65 × withers; 0.6 m
            // withers allows up to 0.99 m.
            targetHeightOffset = Mathf.Clamp(
                targetHeightOffset + deltaMeters, 0.04f, Mathf.Max(0.85f, withe * 1.65f));
        }

        /// <summary>
        /// Sets targets only, so the camera eases there over later steps with the 0.08 s smooth
        /// time.
        /// </summary>
        public void SetPreset(string id)
        {
            ApplyPreset(id, false);
        }

        /// <summary>
        /// Snaps to the full-body preset and clears every camera velocity.
        /// </summary>
        public void ResetView() => ApplyPreset("full", true);

        /// <summary>
        /// Exact framing control.  Unspecified fields keep their present value.  The camera is applied
        /// immediately rather than left to smooth.
        /// </summary>
        public void SetCameraExact(float? yawDegVal, float? pitchDegVal, float? distanceMeters, float? heightMeters)
        {
            // Marking the view custom means SteadyAim aims at the body rather than the head. A
            // later SetPreset or ResetView leaves custom again.
            presetId = "custom";
            if (yawDegVal.HasValue)
            {
                yawDeg = Mathf.Repeat(yawDegVal.Value + 180f, 360f) - 180f;
                targetYawDeg = yawDeg;
            }
            if (pitchDegVal.HasValue)
            {
                pitchDeg = Mathf.Clamp(pitchDegVal.Value, -12f, 65f);
                targetPitchDeg = pitchDeg;
            }
            if (distanceMeters.HasValue)
            {
                float w = ActiveWithers();
                // The exact distance limits are wider than Zoom's: 0.6 m withers allows 0.54..5.7
                // m. A later Zoom call clamps the target back into its own narrower range.
                distance = Mathf.Clamp(distanceMeters.Value, Mathf.Max(0.35f, w * 0.9f), Mathf.Max(5.5f, w * 9.5f));
                targetDistance = distance;
            }
            if (heightMeters.HasValue)
            {
                float w = ActiveWithers();
                // Height runs from 0.03 m up to the larger of 1.2 m and twice the withers height.
                heightOffset = Mathf.Clamp(heightMeters.Value, 0.03f, Mathf.Max(1.2f, w * 2f));
                targetHeightOffset = heightOffset;
            }
            yawVel = pitchVel = distVel = heightVel = 0f;
            // Forces the snap branch of UpdateCameraPose right away, which also tells the camera
            // to drop its temporal history.
            cameraImmediate = true;
            UpdateCameraPose(0f);
        }

        /// <summary>
        /// Compose an exact phase of a motion for a still preview.  The motion clock is reset to zero
        /// before settling, then the stage is paused and the camera snapped.
        /// </summary>
        public void SetMotionPose(string motionId, float settleSeconds)
        {
            // TriggerMotion sets speed to 1, so each settle step advances exactly dt. It may also
            // pre-settle pant or bark. The clock is then zeroed, so settleSeconds is measured from
            // the start of the motion.
            TriggerMotion(motionId, 1f);
            motionTime = 0f;
            paused = false;
            float duration = Mathf.Max(0f, settleSeconds);
            // Settles in equal steps no longer than 1/30 s. For example, 0.25 s runs 8 steps of
            // 0.03125 s, and zero or a negative value runs a single 1/30 s step.
            int steps = Mathf.Max(1, Mathf.CeilToInt(duration / (1f / 30f)));
            float dt = duration > 0f ? duration / steps : 1f / 30f;
            // The stage is paused afterwards so the composed pose holds, while the settle loop
            // itself ignores the pause flag.
            for (int i = 0; i < steps; i++) StepSimulation(dt, true);
            paused = true;
            // Plinth, shadow and camera are refreshed here, so a capture taken before the next
            // LateUpdate already matches the pose.
            UpdateGroundPlinth();
            UpdateContactShadow();
            cameraImmediate = true;
            UpdateCameraPose(0f);
        }

        /// <summary>
        /// Unlike ResetView, also places the camera at once instead of waiting for the next step.
        /// </summary>
        public void SetPresetImmediate(string id)
        {
            ApplyPreset(id, true);
            UpdateCameraPose(0f);
        }

        /// <summary>
        /// Lights, backdrop and clear colour change here. RenderStageNow reads the ambient colours
        /// on every render, and StepSimulation reads the daylight value on every step.
        /// </summary>
        public void SetLighting(DogLabLighting mode)
        {
            lighting = mode;
            ApplyLightingSettings();
        }

        /// <summary>
        /// Only rain wets the coat and the ground; every other mode dries them. UpdateWeatherFx
        /// sets the renderer flag again on every step, and it also turns the renderer on for shake
        /// droplets.
        /// </summary>
        public void SetWeather(DogLabWeather mode)
        {
            weather = mode;
            ApplyWetCoat(mode == DogLabWeather.Rain ? 1f : 0f);
            ApplyGroundAppearance();
            if (weatherRenderer != null) weatherRenderer.enabled = mode != DogLabWeather.Clear;
        }

        /// <summary>
        /// Re-anchors the new ground under the dog's current travel and marks the plinth for
        /// rebuild. It then resets locomotion at that travel facing forward and runs one settling
        /// step, even while paused.
        /// </summary>
        public void SetGround(DogLabGround mode)
        {
            groundMode = mode;
            groundAnchorZ = travelZ;
            plinthDirty = true;
            if (activeDog?.Locomotion != null)
            {
                activeDog.Locomotion.Reset(new Vector3(0f, 0f, travelZ), Vector3.forward, activeDog.Scale);
                StepSimulation(0.016f, true);
            }
        }

        /// <summary>
        /// Applies the face override right away. StepSimulation reapplies it on every step as well.
        /// </summary>
        public void SetExpression(DogLabExpression expr)
        {
            expression = expr;
            ApplyDogFaceForced();
        }

        /// <summary>
        /// Fills and returns the same snapshot instance on every call, so a caller that keeps it
        /// sees later values. With no breed it reports breed number 1 and 47 cm withers, which
        /// matches ActiveWithers' 0.47 m fallback.
        /// </summary>
        public DogLabSnapshot GetSnapshot()
        {
            snapshot.BreedNumber = activeBreed?.Number ?? 1;
            snapshot.BreedId = activeBreed?.Id ?? "";
            snapshot.BreedName = activeBreed?.Name ?? "";
            snapshot.BodySize = activeBreed?.Body ?? "";
            snapshot.WithersCm = activeBreed?.WithersCm ?? 47;
            snapshot.MotionId = activeMotion?.Id ?? "stand";
            snapshot.MotionLabel = activeMotion?.Label ?? "Stand Idle";
            snapshot.Speed = speed;
            snapshot.Paused = paused;
            snapshot.PresetId = presetId;
            snapshot.Lighting = lighting;
            snapshot.Weather = weather;
            snapshot.Ground = groundMode;
            snapshot.Expression = expression;
            snapshot.YawDeg = yawDeg;
            snapshot.PitchDeg = pitchDeg;
            snapshot.DistanceMeters = distance;
            snapshot.TargetHeightMeters = heightOffset;
            // The dog's contact error is multiplied by 100 and reported in centimetres; with no
            // dog it is 0.
            snapshot.ContactErrorCm = activeDog != null ? activeDog.ContactError * 100f : 0f;
            snapshot.Blinks = activeDog?.FaceState.Blinks ?? 0;
            snapshot.Panting = activeDog?.Panting ?? 0f;
            return snapshot;
        }

        /// <summary>
        /// Captures the stage as a PNG without UI chrome.  Width/height request a dedicated readback
        /// at that size (clamped to 320..1920); otherwise the interactive texture is saved.
        /// </summary>
        public bool CaptureScreenshot(string outputPath, out string error, int width = 0, int height = 0)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                error = "Screenshot path is empty.";
                return false;
            }
            // Snaps the camera to its targets first, so the image never shows a half-eased frame.
            cameraImmediate = true;
            UpdateCameraPose(0f);
            // A sized request renders into a temporary texture of its own; otherwise the
            // interactive texture is read back.
            if (width > 0 && height > 0)
            {
                if (view == null)
                {
                    error = "Dog Lab stage camera is unavailable.";
                    return false;
                }
                // Scaling keeps the aspect where it can: a larger side over 1920 scales down,
                // otherwise a smaller side under 320 scales up. 3840×2160 becomes 1920×1080, and
                // 200×100 becomes 640×320.
                float upscale = 1f;
                int largest = Mathf.Max(width, height);
                int smallest = Mathf.Min(width, height);
                if (largest > 1920) upscale = 1920f / largest;
                else if (smallest < 320) upscale = 320f / smallest;
                // The clamp still applies to each side, so a very elongated request ends up inside
                // 320..1920 on both sides.
                int captureWidth = Mathf.Clamp(Mathf.RoundToInt(width * upscale), 320, 1920);
                int captureHeight = Mathf.Clamp(Mathf.RoundToInt(height * upscale), 320, 1920);
                var captureTexture = new RenderTexture(captureWidth, captureHeight, 24, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                captureTexture.Create();
                // The camera's target, its aspect and the active render texture are saved so that
                // finally can restore the interactive setup on every path.
                var previousTexture = view.targetTexture;
                float previousAspect = view.aspect;
                var previousActive = RenderTexture.active;
                Texture2D captureReadback = null;
                try
                {
                    string directory = System.IO.Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                    view.targetTexture = captureTexture;
                    view.aspect = (float)captureWidth / captureHeight;
                    // Renders through RenderStageNow with the stage lighting; a capture texture
                    // does not add to RenderedFrames.
                    RenderStageNow(captureTexture);
                    RenderTexture.active = captureTexture;
                    // RGB24 drops alpha. ReadPixels copies from RenderTexture.active, which was
                    // set just above.
                    captureReadback = new Texture2D(captureWidth, captureHeight, TextureFormat.RGB24, false, false);
                    captureReadback.ReadPixels(new Rect(0, 0, captureWidth, captureHeight), 0, 0);
                    captureReadback.Apply(false, false);
                    System.IO.File.WriteAllBytes(outputPath, captureReadback.EncodeToPNG());
                    return true;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    return false;
                }
                finally
                {
                    view.targetTexture = previousTexture;
                    view.aspect = previousAspect;
                    RenderTexture.active = previousActive;
                    // The temporary readback and the capture texture are released and destroyed
                    // whether the write succeeded or threw.
                    if (captureReadback != null) DestroyObj(captureReadback);
                    captureTexture.Release(); DestroyObj(captureTexture);
                }
            }
            // Without a size, the interactive texture is brought to the wanted size and a fresh
            // frame is rendered with the stage lighting before it is read back.
            EnsureRenderTexture();
            RenderStageNow();
            if (texture == null)
            {
                error = "Dog Lab stage render texture is unavailable.";
                return false;
            }
            var previous = RenderTexture.active;
            Texture2D capture = null;
            try
            {
                string directory = System.IO.Path.GetDirectoryName(outputPath);
                // Creates missing parent folders. A bare file name has no directory part and skips
                // this.
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
                RenderTexture.active = texture;
                capture = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false, false);
                capture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                capture.Apply(false, false);
                System.IO.File.WriteAllBytes(outputPath, capture.EncodeToPNG());
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
                if (capture != null) DestroyObj(capture);
            }
        }

        // Deterministic control: advance without depending on Unity frame deltas.
        public void StepLabForTest(float dt) => StepAll(dt, true);
        /// <summary>
        /// Both test steps run the same pipeline as LateUpdate with the given dt, still clamped to
        /// 0.1 s in StepAll. This one skips texture allocation and rendering.
        /// </summary>
        public void StepLabNoRenderForTest(float dt) => StepAll(dt, false);

        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>
        /// Runs once: the flag is set before anything is built. The order matters. The camera must
        /// exist before ApplyLightingSettings writes its clear colour, and
        /// HideLayerFromWorldCameras runs last so it can skip the stage camera.
        /// </summary>
        public void EnsureInitialized()
        {
            if (initialized) return;
            initialized = true;
            dogHolder = new GameObject("DogHolder") { layer = Layer }.transform;
            dogHolder.SetParent(transform, false);
            MakeCameraAndBackdrop();
            MakeLights();
            MakeGroundPlinth();
            MakeContactShadow();
            MakeWeatherFx();
            ApplyLightingSettings();
            ApplyGroundAppearance();
            HideLayerFromWorldCameras();
        }

        /// <summary>
        /// Uses unscaled frame time, so the stage keeps running when game time is paused or slowed.
        /// The time is capped at 0.05 s, so a hitch advances at most 50 ms.
        /// </summary>
        private void LateUpdate()
        {
            // Advance and render only from LateUpdate.
            StepAll(Mathf.Min(Time.unscaledDeltaTime, 0.05f), true);
        }

        private void OnDestroy()
        {
            DisposeStage();
        }

        /// <summary>
        /// Runs only once; later calls return. It destroys the dog and its clones, gives the stage
        /// layer back to world cameras, detaches and frees the render texture, then destroys every
        /// registered material, mesh and texture. It does not destroy this GameObject.
        /// </summary>
        public void DisposeStage()
        {
            if (disposed) return;
            disposed = true;
            DestroyActiveDog();
            RestoreWorldCameras();
            // The camera is detached before the texture is released, so it never targets a freed
            // texture.
            if (view != null) view.targetTexture = null;
            if (texture != null) { texture.Release(); DestroyObj(texture); texture = null; }
            for (int i = 0; i < stageOwnedMats.Count; i++)
            {
                if (stageOwnedMats[i] != null) { DestroyObj(stageOwnedMats[i]); ActiveStageMaterialCount = Mathf.Max(0, ActiveStageMaterialCount - 1); }
            }
            stageOwnedMats.Clear();
            for (int i = 0; i < stageOwnedMeshes.Count; i++)
                if (stageOwnedMeshes[i] != null) DestroyObj(stageOwnedMeshes[i]);
            stageOwnedMeshes.Clear();
            for (int i = 0; i < stageOwnedTextures.Count; i++)
                if (stageOwnedTextures[i] != null) DestroyObj(stageOwnedTextures[i]);
            stageOwnedTextures.Clear();
        }

        /// <summary>
        /// Clamps the step to 0.1 s. The dog moves first, so that camera aim, plinth centre, shadow
        /// and weather all read its new body position in the same step; rendering comes last.
        /// </summary>
        void StepAll(float dt, bool render)
        {
            float clamped = Mathf.Clamp(dt, 0f, 0.1f);
            StepSimulation(clamped, false);
            UpdateCameraPose(clamped);
            UpdateGroundPlinth();
            UpdateContactShadow();
            UpdateWeatherFx(clamped);
            if (render)
            {
                EnsureRenderTexture();
                RenderStageNow();
            }
        }

        void StepSimulation(float dt, bool allowPausedUpdate)
        {
            if (activeDog == null) return;
            // Effective time follows playback speed: at speed 0.5, a 0.016 s step advances 0.008
            // s. A paused step without the override contributes zero.
            float effective = paused && !allowPausedUpdate ? 0f : dt * speed;
            motionTime += effective;
            string activeId = activeMotion?.Id ?? "stand";

            // Travel speed in m/s scales with the square root of the dog's size, floored at 0.25:
            // size 1 trots at 2.4 and size 0.25 at 1.2. Every other motion stays in place.
            float desiredSpeed = activeId switch
            {
                "walk" => 1.05f * Mathf.Sqrt(Mathf.Max(0.25f, activeDog.Size)),
                "trot" => 2.4f * Mathf.Sqrt(Mathf.Max(0.25f, activeDog.Size)),
                "gallop" => 4.8f * Mathf.Sqrt(Mathf.Max(0.25f, activeDog.Size)),
                "sniff" => 0f,
                _ => 0f,
            };
            float speedMs = desiredSpeed;
            // Accumulate the commanded lab travel; the treadmill re-anchors after 16 m.
            if (speedMs > 0.01f && effective > 0f)
            {
                // Travel only accumulates while the dog is moving. On the treadmill, once travel
                // is more than 16 m from the anchor, the anchor jumps to the current travel,
                // restarting the ramp at zero height under the dog and rebuilding the plinth.
                travelZ += speedMs * effective;
                if (Mathf.Abs(travelZ - groundAnchorZ) > 16f && groundMode == DogLabGround.Slope)
                {
                    groundAnchorZ = travelZ;
                    plinthDirty = true;
                }
            }

            // The visual's frame mirrors z: stage travel along +z becomes position −travelZ with
            // forward (0, −1), and SampleGroundForDogVisual undoes that flip when it samples
            // height.
            var state = new DogState
            {
                position = new Vector2(0f, -travelZ),
                forward = new Vector2(0f, -1f),
                velocity = new Vector2(0f, -speedMs),
                activity = activeId,
            };
            DogPose intentPose = DogPose.Stand;
            float targetPoseWeight = 0f;
            // Mouth is closed and SinceOpen reset on every step. Only the bark branch opens the
            // mouth again, so no other motion keeps a leftover open mouth.
            activeDog.Mouth = 0f; activeDog.SinceOpen = -1f;
            switch (activeId)
            {
                case "stand": state.sway = 0.7f; break;
                case "walk": case "trot": state.wag = 0.35f; break;
                case "gallop": state.chasing = true; state.pant = 0.55f; state.alert = 0.8f; break;
                case "sit": intentPose = DogPose.Sit; targetPoseWeight = 1f; state.thump = 0.35f; break;
                case "lie": intentPose = DogPose.Lie; targetPoseWeight = 1f; state.sway = 0.55f; break;
                case "lie_side": intentPose = DogPose.LieSide; targetPoseWeight = 1f; break;
                case "play_bow": intentPose = DogPose.Bow; targetPoseWeight = 1f; state.playBow = true; state.wag = 0.95f; state.tailUp = 0.8f; break;
                case "sniff": state.sniff = 1f; state.wag = 0.25f; break;
                case "bark":
                    state.bark = 1f; state.alert = 1f; state.pant = 0f; state.tailUp = 0.55f;
                    // Two mouth openings per 1.05 s bark cycle.
                    float cycle = Mathf.Repeat(motionTime, 1.05f);
                    // There are two mouth windows in the 1.05 s cycle, 0.05..0.42 s and 0.5..0.85
                    // s. Mouth follows a half sine over each window, and SinceOpen counts from the
                    // window's start; at a cycle time of 0.235 s the phase is 0.5 and Mouth is 1.
                    if (cycle >= 0.05f && cycle <= 0.42f)
                    {
                        float phase = (cycle - 0.05f) / 0.37f;
                        activeDog.SinceOpen = cycle - 0.05f;
                        activeDog.Mouth = Mathf.Sin(phase * Mathf.PI);
                    }
                    else if (cycle >= 0.5f && cycle <= 0.85f)
                    {
                        float phase = (cycle - 0.5f) / 0.35f;
                        activeDog.SinceOpen = cycle - 0.5f;
                        activeDog.Mouth = Mathf.Sin(phase * Mathf.PI);
                    }
                    break;
                case "pant": state.pant = 1f; state.wag = 0.3f; state.alert = 0f; break;
                case "wag": state.wag = 1f; state.tailUp = 0.95f; break;
                case "eye":
                    state.eye = 1f; state.alert = 0.85f;
                    // The look target is the camera position in the visual's mirrored frame, (x,
                    // −z).
                    if (view != null) state.look = new Vector2(view.transform.position.x, -view.transform.position.z);
                    break;
                case "tuck": state.tuck = 1f; break;
                case "shake":
                    // Actions repeat on a period longer than the action: shake plays for 1.6 s of
                    // every 2.2 s, scratch 2.4 of 3.0, yawn 2.6 of 3.4 and stretch 3.2 of 4.0.
                    // That leaves 0.6 to 0.8 s after each action before the period restarts.
                    state.action = DogAction.Shake; state.actionLength = 1.6f;
                    state.actionTime = Mathf.Repeat(motionTime, 2.2f); break;
                case "scratch":
                    // Scratch also sits, which is why IsPostureMotionId lists it with the posture
                    // motions.
                    intentPose = DogPose.Sit; targetPoseWeight = 1f;
                    state.action = DogAction.Scratch; state.actionLength = 2.4f;
                    state.actionTime = Mathf.Repeat(motionTime, 3.0f); break;
                case "yawn":
                    state.action = DogAction.Yawn; state.actionLength = 2.6f;
                    state.actionTime = Mathf.Repeat(motionTime, 3.4f); break;
                case "stretch":
                    state.action = DogAction.Stretch; state.actionLength = 3.2f;
                    state.actionTime = Mathf.Repeat(motionTime, 4.0f); break;
            }
            // Posture motions get their full weight at once; this method has no ramp. Standing
            // motions zero poseBlend.
            if (intentPose != DogPose.Stand)
            {
                poseBlend = targetPoseWeight;
                state.pose = intentPose;
                state.poseWeight = poseBlend;
            }
            else
            {
                // Standing motions carry no hidden rest pose.
                poseBlend = 0f;
            }
            // The face override is reapplied on every step, because Auto depends on which motion
            // is active.
            ApplyDogFaceForced();
            // The camera position is passed as the lighting viewpoint. When there is no camera,
            // null is passed.
            var lightingView = view != null
                ? (Vector3?)view.transform.position
                : null;
            // A zero effective step is replaced by 0.0001 s, so the visual is still updated while
            // the stage is paused.
            activeDog.Update(state, effective > 0f ? effective : 1f / 10000f, lightingView, DaylightFor(lighting));
        }

        /// <summary>
        /// In Auto mode the expression follows the motion: bark gives Alert, pant gives Relaxed,
        /// and anything else clears the override to null. An explicit mode maps one-to-one to a
        /// face expression, and unmatched values clear it.
        /// </summary>
        void ApplyDogFaceForced()
        {
            if (activeDog == null) return;
            if (expression == DogLabExpression.Auto)
            {
                string auto = activeMotion?.Id ?? "stand";
                var faceState = activeDog.FaceState;
                faceState.Forced = auto switch
                {
                    "bark" => DogFace.Expression.Alert,
                    "pant" => DogFace.Expression.Relaxed,
                    _ => null
                };
                return;
            }
            var state = activeDog.FaceState;
            state.Forced = expression switch
            {
                DogLabExpression.Neutral => DogFace.Expression.Neutral,
                DogLabExpression.Alert => DogFace.Expression.Alert,
                DogLabExpression.Relaxed => DogFace.Expression.Relaxed,
                DogLabExpression.InnerBrow => DogFace.Expression.InnerBrow,
                DogLabExpression.Blink => DogFace.Expression.Blink,
                DogLabExpression.Sleeping => DogFace.Expression.Sleeping,
                _ => null,
            };
        }

        /// <summary>
        /// A null or empty id, or any unknown id, falls back to full. Distances and heights scale
        /// with withers: for 0.5 m withers, full sits 2.125 m away aiming 0.3 m up, side sits 2.275
        /// m away, and paws 1.425 m away at 0.12 m. Passing immediate copies the targets into the
        /// current values and makes the next UpdateCameraPose snap.
        /// </summary>
        void ApplyPreset(string id, bool immediate)
        {
            presetId = string.IsNullOrEmpty(id) ? "full" : id;
            float w = ActiveWithers();
            switch (presetId)
            {
                case "side":
                    // Yaw -90 is a true profile.
                    targetYawDeg = -90f; targetPitchDeg = 6f;
                    targetDistance = w * 4.55f;
                    targetHeightOffset = w * 0.58f;
                    break;
                case "head":
                    // Three-quarter close-up of the face.  Until the first rest measurement, aim at a
                    // withers-scaled height instead of the measured head.
                    targetYawDeg = -18f; targetPitchDeg = 7f;
                    // Head distance never drops below 0.72 m. With 0.3 m withers, 0.3 × 1.95 =
                    // 0.585, so 0.72 is used.
                    targetDistance = Mathf.Max(0.72f, w * 1.95f);
                    // restHeadOffset.y is the head's height above the ground under the spawn
                    // point. SteadyAim uses this height together with the head's x and z offsets.
                    targetHeightOffset = restMeasured
                        ? restHeadOffset.y
                        : w * 0.96f;
                    break;
                case "paws":
                    // Closer and lower so the legs and paws dominate the composition.
                    targetYawDeg = -54f; targetPitchDeg = 7f;
                    targetDistance = w * 2.85f;
                    targetHeightOffset = w * 0.24f;
                    break;
                default:
                    presetId = "full";
                    targetYawDeg = -34f; targetPitchDeg = 10f;
                    targetDistance = w * 4.25f;
                    targetHeightOffset = w * 0.6f;
                    break;
            }
            if (immediate)
            {
                yawDeg = targetYawDeg; pitchDeg = targetPitchDeg;
                distance = targetDistance; heightOffset = targetHeightOffset;
                yawVel = pitchVel = distVel = heightVel = 0f;
                cameraImmediate = true;
            }
        }

        /// <summary>
        /// Either snaps to the targets (when asked to, or when dt is near zero) or eases each value
        /// with a 0.08 s smooth time. It then places the eye on a sphere around SteadyAim's target
        /// and points the camera at that target.
        /// </summary>
        void UpdateCameraPose(float dt)
        {
            if (view == null) return;
            bool snap = cameraImmediate || dt <= 0.00001f;
            if (snap)
            {
                yawDeg = targetYawDeg; pitchDeg = targetPitchDeg;
                distance = targetDistance; heightOffset = targetHeightOffset;
                yawVel = pitchVel = distVel = heightVel = 0f;
                cameraImmediate = false;
                // A snapped camera drops its temporal history so the first composed frame is clean.
                view.GetUniversalAdditionalCameraData().resetHistory = true;
            }
            else
            {
                // SmoothDampAngle takes the short way round: going from −170 to a target of 170
                // moves 20°, not 340°.
                yawDeg = Mathf.SmoothDampAngle(yawDeg, targetYawDeg, ref yawVel, 0.08f, 720f, dt);
                pitchDeg = Mathf.SmoothDamp(pitchDeg, targetPitchDeg, ref pitchVel, 0.08f, 360f, dt);
                distance = Mathf.SmoothDamp(distance, targetDistance, ref distVel, 0.08f, 12f, dt);
                heightOffset = Mathf.SmoothDamp(heightOffset, targetHeightOffset, ref heightVel, 0.08f, 6f, dt);
            }

            Vector3 target = SteadyAim(dt, snap);
            // Yaw 0 puts the eye on the target's +z side, yaw −90 on its −x side, and positive
            // pitch raises it. For yaw −34, pitch 10 and distance 2, the direction is about
            // (−0.55, 0.17, 0.82), so the eye sits at roughly target + (−1.10, 0.35, 1.63).
            float yr = yawDeg * Mathf.Deg2Rad, pr = pitchDeg * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pr);
            var dir = new Vector3(Mathf.Sin(yr) * cp, Mathf.Sin(pr), Mathf.Cos(yr) * cp);
            Vector3 eye = target + dir * distance;
            // Keep the stage camera above its own ground; the orbit cannot look up through the plinth.
            float groundAtEye = SampleGroundWorld(eye.x, eye.z) + 0.08f;
            // Only the eye is raised; the aim point stays, so over high ground the camera looks
            // down more steeply.
            if (eye.y < groundAtEye) eye.y = groundAtEye;
            view.transform.position = eye;
            view.transform.LookAt(target, Vector3.up);
        }

        /// <summary>Records the rest body and head offsets relative to the ground below the spawn.</summary>
        void MeasureRestAim()
        {
            // aimFresh makes SteadyAim's next call jump straight to the new offsets instead of
            // easing from the previous dog's.
            restMeasured = false;
            aimFresh = true;
            if (activeDog == null) return;
            // The spawn reference is the ground height on the centre line at the current travel.
            var spawn = new Vector3(Origin.x, SampleGroundWorld(Origin.x, Origin.z + travelZ), Origin.z + travelZ);
            restBodyOffset = activeDog.BodyCentre - spawn;
            // Without a head transform, the head offset falls back to 0.96 × withers straight up.
            restHeadOffset = activeDog.Head != null ? activeDog.HeadPosition - spawn
                : new Vector3(0f, ActiveWithers() * 0.96f, 0f);
            restMeasured = true;
        }

        /// <summary>
        /// Low-pass target used by the orbit camera, built from the rest offsets and a smoothed
        /// ground height so the camera does not pump with the motion.
        /// </summary>
        Vector3 SteadyAim(float dt, bool snap)
        {
            float worldZ = Origin.z + travelZ;
            if (activeDog == null)
            {
                aim = new Vector3(Origin.x, SampleGroundWorld(Origin.x, worldZ) + heightOffset, worldZ);
                return aim;
            }
            // The head preset aims at the head, and every other preset, custom included, aims at
            // the body. Before any measurement the offset is zero, so the aim sits straight above
            // the spawn point.
            var offset = presetId == "head" ? restHeadOffset : restBodyOffset;
            if (!restMeasured) offset = Vector3.zero;
            // Only the x and z of the rest offset are used. The height comes from heightOffset,
            // which the head preset fills from restHeadOffset.y.
            Vector3 targetOffset = new Vector3(offset.x, heightOffset, offset.z);

            float desiredX = Origin.x + offset.x, desiredZ = worldZ + offset.z;
            float radius = Mathf.Max(0.3f, ActiveWithers());
            // The ground under the aim is a weighted average of five samples: the centre counted
            // twice, plus four points one withers radius (at least 0.3 m) away, all divided by 6.
            // On steps this softens each riser into a gradual change in aim height.
            float desiredGround = (SampleGroundWorld(desiredX, desiredZ) * 2f +
                SampleGroundWorld(desiredX + radius, desiredZ) +
                SampleGroundWorld(desiredX - radius, desiredZ) +
                SampleGroundWorld(desiredX, desiredZ + radius) +
                SampleGroundWorld(desiredX, desiredZ - radius)) / 6f;
            // Averaged ground that moves by more than 0.5 m, as when a treadmill re-anchors from
            // its ramp height, snaps instead of easing.
            if (snap || aimFresh || Mathf.Abs(desiredGround - aimGround) > 0.5f)
            {
                aimFresh = false;
                aimGround = desiredGround;
                aimGroundVel = 0f;
                aimOffset = targetOffset;
                aimOffsetVel = Vector3.zero;
            }
            else
            {
                // Ground height eases over 0.18 s and the horizontal offset over 0.12 s, each
                // capped at 20 m/s.
                aimGround = Mathf.SmoothDamp(aimGround, desiredGround, ref aimGroundVel, 0.18f, 20f, dt);
                aimOffset.x = Mathf.SmoothDamp(aimOffset.x, targetOffset.x, ref aimOffsetVel.x, 0.12f, 20f, dt);
                aimOffset.z = Mathf.SmoothDamp(aimOffset.z, targetOffset.z, ref aimOffsetVel.z, 0.12f, 20f, dt);
                aimOffset.y = targetOffset.y; // camera elevation follows the orbit controls immediately
            }
            aim = new Vector3(Origin.x + aimOffset.x, aimGround + aimOffset.y, worldZ + aimOffset.z);
            return aim;
        }

        /// <summary>
        /// Prefers the live dog's withers height when it is above 0.1 m, then the catalog value
        /// when it is above 10 cm (55 cm becomes 0.55 m), and otherwise 0.47 m.
        /// </summary>
        float ActiveWithers()
        {
            if (activeDog != null && activeDog.WithersHeight > 0.1f) return activeDog.WithersHeight;
            return activeBreed != null && activeBreed.WithersCm > 10
                ? activeBreed.WithersCm * 0.01f : 0.47f;
        }

        /// <summary>
        /// This is the height field for every ground mode, in metres above Origin.y. Treadmill
        /// ramps along z from the anchor and clamps at ±1.8 m, which it reaches about 8.47 m out.
        /// Left slope ramps along x and clamps at ±1.2 m. Rough adds two sine patterns with a
        /// combined peak of at most 0.087 m. Steps use StepsFlight, negated for the downward
        /// flight, and anything else is flat.
        /// </summary>
        float SampleLocalGround(float x, float z)
        {
            return groundMode switch
            {
                DogLabGround.Slope => Mathf.Clamp((z - groundAnchorZ) * 0.2125566f, -1.8f, 1.8f),
                DogLabGround.SideSlope => Mathf.Clamp(x * 0.2125566f, -1.2f, 1.2f),
                DogLabGround.Uneven => 0.055f * Mathf.Sin(x * 1.35f) * Mathf.Cos(z * 1.35f) +
                                      0.032f * Mathf.Sin((x + z) * 0.85f),
                DogLabGround.StepsUp => StepsFlight(z),
                DogLabGround.StepsDown => -StepsFlight(z),
                _ => 0f,
            };
        }
        /// <summary>
        /// Case-insensitive posture set: sit, lie, lie_side, play_bow and scratch. Null or empty
        /// returns false.
        /// </summary>
        static bool IsPostureMotionId(string id) => !string.IsNullOrEmpty(id) &&
            (string.Equals(id, "sit", StringComparison.OrdinalIgnoreCase) || string.Equals(id, "lie", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(id, "lie_side", StringComparison.OrdinalIgnoreCase) || string.Equals(id, "play_bow", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(id, "scratch", StringComparison.OrdinalIgnoreCase));
        static bool IsSteps(DogLabGround g) => g == DogLabGround.StepsUp || g == DogLabGround.StepsDown;

        /// <summary>Height of the step flight at a stage-local z, offset 0.35 m from the anchor.</summary>
        float StepsFlight(float z)
        {
            // Shifts the anchor-relative z by 0.35 m before calling LabTreadmill.Flight. The 0.7
            // passed here is the same step length StepsRiserBelow uses.
            return LabTreadmill.Flight(z - groundAnchorZ + 0.35f, 0.12f, 0.7f, 0.05f);
        }

        /// <summary>Test/measurement seam: distance from the riser below a world z.</summary>
        public float StepsRiserOffsetForTest(float worldZ) => worldZ - Origin.z - StepsRiserBelow(worldZ - Origin.z);

        /// <summary>
        /// Returns the z of the nearest riser at or below z. Risers are 0.7 m apart, starting half
        /// a step (0.35 m) behind the anchor. With anchor 0 and z 1.0: the anchor becomes −0.35,
        /// floor(1.35 / 0.7) = 1, and the result is 0.35.
        /// </summary>
        float StepsRiserBelow(float z)
        {
            const float step = 0.7f;
            float anchor = groundAnchorZ - 0.5f * step;
            return anchor + Mathf.Floor((z - anchor) / step) * step;
        }

        /// <summary>
        /// World height adds Origin.y. The visual's callback flips z back, because DogVisual's
        /// frame uses −z for stage +z.
        /// </summary>
        float SampleGroundWorld(float worldX, float worldZ) => Origin.y + SampleLocalGround(worldX, worldZ);
        float SampleGroundForDogVisual(float browserX, float browserZ) => Origin.y + SampleLocalGround(browserX, -browserZ);

        /// <summary>
        /// Uses central differences 4 cm on either side. With 0.08, twice that offset, as y, the
        /// normal is proportional to (−dh/dx, 1, −dh/dz). On a slope of 0.2 along x, left − right =
        /// −0.016, so the normal is about (−0.196, 0.981, 0).
        /// </summary>
        Vector3 SampleGroundNormal(float worldX, float worldZ)
        {
            float left = SampleLocalGround(worldX - 0.04f, worldZ);
            float right = SampleLocalGround(worldX + 0.04f, worldZ);
            float back = SampleLocalGround(worldX, worldZ - 0.04f);
            float front = SampleLocalGround(worldX, worldZ + 0.04f);
            // Normal from central differences of the height field, positive up.
            return new Vector3(left - right, 0.08f, back - front).normalized;
        }

        void MakeCameraAndBackdrop()
        {
            var cameraGo = new GameObject("DogLabCamera") { layer = Layer };
            cameraGo.transform.SetParent(transform, false);
            view = cameraGo.AddComponent<Camera>();
            // The camera is disabled so that Unity never renders it on its own. RenderStageNow
            // calls Render explicitly, for CaptureScreenshot too.
            view.enabled = false;
            view.fieldOfView = FieldOfView;
            view.nearClipPlane = 0.05f;
            view.farClipPlane = 40f;
            // Culling only the stage layer keeps world objects out of the stage image.
            view.cullingMask = 1 << Layer;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = new Color(0.84f, 0.83f, 0.78f, 1f);
            view.depth = 52f;
            view.allowHDR = true;
            view.allowMSAA = false;
            view.useOcclusionCulling = false;
            var data = view.GetUniversalAdditionalCameraData();
            // Selects renderer index 1 in the pipeline asset's renderer list.
            data.SetRenderer(1);
            data.renderPostProcessing = true;
            // Temporal AA is low quality when QualityTier.Mobile is set and high otherwise.
            // Resetting the history makes the first frame start without blending old frames.
            data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
            data.taaSettings.quality = QualityTier.Mobile
                ? TemporalAAQuality.Low : TemporalAAQuality.High;
            data.taaSettings.baseBlendFactor = 0.95f;
            data.taaSettings.varianceClampScale = 1.6f;
            data.taaSettings.jitterScale = 1f;
            data.resetHistory = true;
            data.renderShadows = true;
            data.requiresColorTexture = false;
            data.requiresDepthTexture = false;
            data.stopNaN = false;
            data.dithering = false;
            // The backdrop is optional. Without its shader, the solid clear colour from
            // ApplyLightingSettings is the background.
            var backdropShader = Resources.Load<Shader>("Characters/CharacterBackdrop");
            if (backdropShader != null && backdropShader.isSupported)
            {
                backdropMat = RegisterOwnedMaterial(new Material(backdropShader) { name = "DogLabBackdrop", hideFlags = HideFlags.DontSave });
                backdropMesh = RegisterOwnedMesh(new Mesh { name = "DogLabBackdropMesh", hideFlags = HideFlags.DontSave });
                // A −1..1 quad parented to the camera 12 m ahead. Its bounds are set to 100 m,
                // which keeps the small quad inside the camera frustum so it is not culled.
                backdropMesh.SetVertices(new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0) });
                backdropMesh.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
                backdropMesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
                backdropMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100f);
                var backdropGo = new GameObject("Backdrop") { layer = Layer };
                backdropGo.transform.SetParent(cameraGo.transform, false);
                backdropGo.transform.localPosition = new Vector3(0f, 0f, 12f);
                backdropGo.AddComponent<MeshFilter>().sharedMesh = backdropMesh;
                var mr = backdropGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = backdropMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
        }

        /// <summary>
        /// Two directional lights limited to the stage layer: a key light with soft shadows and a
        /// shadowless fill. ApplyLightingSettings sets their rotation, colour and intensity.
        /// </summary>
        void MakeLights()
        {
            var keyGo = new GameObject("DogLabKeyLight") { layer = Layer };
            keyGo.transform.SetParent(transform, false);
            keyLight = keyGo.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.cullingMask = 1 << Layer;
            keyLight.shadows = LightShadows.Soft;
            keyLight.shadowStrength = 0.65f;
            // Small biases keep the feet's shadows attached to the ground.
            keyLight.shadowBias = 0.003f;
            keyLight.shadowNormalBias = 0.03f;
            var fillGo = new GameObject("DogLabFillLight") { layer = Layer };
            fillGo.transform.SetParent(transform, false);
            fillLight = fillGo.AddComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.cullingMask = 1 << Layer;
            fillLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Creates the ground texture, a lit material and a dynamic disc mesh whose triangle
        /// indices never change. UpdateGroundPlinth later fills in positions, normals and uvs, and
        /// a copy of the material serves the step risers.
        /// </summary>
        void MakeGroundPlinth()
        {
            var texture = BuildProceduralGroundTexture();
            stageOwnedTextures.Add(texture);
            // Falls back from URP Lit to a project shader loaded from Resources, then to
            // Sprites/Default.
            var shader = Shader.Find("Universal Render Pipeline/Lit") ??
                Resources.Load<Shader>("Characters/CharacterFigureV2") ??
                Shader.Find("Sprites/Default");
            groundMat = RegisterOwnedMaterial(new Material(shader) { name = "DogLabGroundPlinth", hideFlags = HideFlags.DontSave });
            // URP Lit names its texture _BaseMap; any other shader gets the texture through
            // mainTexture.
            if (groundMat.HasProperty("_BaseMap")) groundMat.SetTexture("_BaseMap", texture);
            else groundMat.mainTexture = texture;
            // Centre vertex, then rings from 1/PlinthRings to 1 at PlinthRadius.
            int vertexCount = PlinthRings * PlinthSegs + 1;
            // 18 × 36 + 1 = 649 vertices. These arrays stay allocated and are rewritten in place
            // on every rebuild.
            plinthVerts = new Vector3[vertexCount];
            plinthNormals = new Vector3[vertexCount];
            plinthUvs = new Vector2[vertexCount];
            var tris = new List<int>((PlinthRings * PlinthSegs) * 6);
            // The inner fan joins centre vertex 0 to ring 1 (indices 1..36), and segment 35 wraps
            // back to segment 0.
            for (int s = 0; s < PlinthSegs; s++)
            {
                int next = (s + 1) % PlinthSegs;
                tris.Add(0); tris.Add(1 + next); tris.Add(1 + s);
            }
            // Each later pair of rings gets two triangles per segment, where ring r starts at
            // index 1 + (r − 1) × 36. That makes 36 + 17 × 72 = 1260 triangles.
            for (int ring = 1; ring < PlinthRings; ring++)
            {
                int a = 1 + (ring - 1) * PlinthSegs;
                int b = 1 + ring * PlinthSegs;
                for (int s = 0; s < PlinthSegs; s++)
                {
                    int next = (s + 1) % PlinthSegs;
                    tris.Add(a + s); tris.Add(a + next); tris.Add(b + next);
                    tris.Add(a + s); tris.Add(b + next); tris.Add(b + s);
                }
            }
            plinthTris = tris.ToArray();
            groundMesh = RegisterOwnedMesh(new Mesh { name = "DogLabGroundMesh", hideFlags = HideFlags.DontSave });
            // Marked dynamic because the vertices are rewritten whenever the dog moves.
            groundMesh.MarkDynamic();
            groundMesh.SetVertices(plinthVerts);
            groundMesh.SetNormals(plinthNormals);
            groundMesh.SetUVs(0, plinthUvs);
            groundMesh.SetTriangles(plinthTris, 0);
            var go = new GameObject("GroundPlinth") { layer = Layer };
            go.transform.SetParent(transform, false);
            groundFilter = go.AddComponent<MeshFilter>();
            groundFilter.sharedMesh = groundMesh;
            var groundRenderer = go.AddComponent<MeshRenderer>();
            groundRenderer.sharedMaterial = groundMat;
            this.groundRenderer = groundRenderer;
            // Submesh 0 = level/top step material, 1 = riser material (steps only).
            riserMat = RegisterOwnedMaterial(new Material(groundMat) { name = "DogLabStepRiser", hideFlags = HideFlags.DontSave });
            stepsMats = new[] { groundMat, riserMat };
            // The plinth receives shadows but casts none.
            groundRenderer.shadowCastingMode = ShadowCastingMode.Off;
            groundRenderer.receiveShadows = true;
        }

        /// <summary>
        /// Rebuilds only when marked dirty or when the centre z has moved 2 mm or more since the
        /// last build. The first call always builds, because the last centre starts as NaN. The
        /// disc stays at x 0 and follows the dog's body z, sampling the height field at every
        /// vertex.
        /// </summary>
        void UpdateGroundPlinth()
        {
            if (groundMesh == null) return;
            const float dryStillCenterX = 0f;
            float centerZ = activeDog != null ? activeDog.BodyCentre.z : travelZ;
            if (!plinthDirty && !float.IsNaN(lastPlinthCenterZ) &&
                Mathf.Abs(centerZ - lastPlinthCenterZ) < 0.002f)
            {
                return;
            }
            plinthDirty = false;
            lastPlinthCenterZ = centerZ;
            // Steps rebuild their own grid mesh and return here.
            if (IsSteps(groundMode)) { UpdateStepsGround(centerZ); return; }
            // groundIsSteps records that the mesh currently holds the two-submesh steps grid.
            if (groundIsSteps)
            {
                // Leaving the flight restores the level plinth's single submesh and material.
                groundIsSteps = false;
                // Clear drops all vertex data. The level vertices and triangles are set again
                // here, and the normals and uvs are written below.
                groundMesh.Clear();
                groundMesh.subMeshCount = 1;
                if (groundRenderer != null) groundRenderer.sharedMaterial = groundMat;
                groundMesh.SetVertices(plinthVerts);
                groundMesh.SetTriangles(plinthTris, 0);
            }

            int i = 0;
            // The plinth follows the dog's body along z.
            plinthVerts[i] = new Vector3(dryStillCenterX, SampleLocalGround(dryStillCenterX, centerZ), centerZ);
            plinthNormals[i] = SampleGroundNormal(dryStillCenterX, centerZ);
            // UVs are world x and z times 0.45, so the texture keeps its place in the world while
            // the plinth slides along under the dog.
            plinthUvs[i++] = new Vector2(dryStillCenterX * 0.45f, centerZ * 0.45f);
            for (int ring = 1; ring <= PlinthRings; ring++)
            {
                float r = PlinthRadius * ring / PlinthRings;
                // Lip at the rim keeps the plinth reading as an object.
                float edgeLip = ring / (float)PlinthRings > 0.82f ? Mathf.Pow((ring / (float)PlinthRings - 0.82f) / 0.18f, 2f) * 0.14f : 0f;
                for (int s = 0; s < PlinthSegs; s++)
                {
                    float angle = s / (float)PlinthSegs * Mathf.PI * 2f;
                    float x = dryStillCenterX + Mathf.Cos(angle) * r;
                    float z = centerZ + Mathf.Sin(angle) * r;
                    // Normals ignore the lip, so the rim is shaded like the ground beneath it.
                    plinthVerts[i] = new Vector3(x, SampleLocalGround(x, z) - edgeLip, z);
                    plinthNormals[i] = SampleGroundNormal(x, z);
                    plinthUvs[i++] = new Vector2(x * 0.45f, z * 0.45f);
                }
            }
            groundMesh.SetVertices(plinthVerts);
            groundMesh.SetNormals(plinthNormals);
            groundMesh.SetUVs(0, plinthUvs);
            // Bounds are recomputed because the disc moves along z and follows the height field.
            groundMesh.RecalculateBounds();
        }

        /// <summary>
        /// Step geometry as a disc-clipped grid: rows every 0.1 m plus extra rows at each riser,
        /// with riser quads placed in a second submesh.
        /// </summary>
        void UpdateStepsGround(float centerZ)
        {
            // The buffers are allocated the first time steps are shown and reused after that,
            // sized for 41 × 160 vertices.
            if (stepVerts == null)
            {
                stepVerts = new Vector3[StepCols * StepRowsMax];
                stepNormals = new Vector3[StepCols * StepRowsMax];
                stepUvs = new Vector2[StepCols * StepRowsMax];
                stepTris = new int[(StepCols - 1) * (StepRowsMax - 1) * 6];
                riserTris = new int[(StepCols - 1) * (StepRowsMax - 1) * 6];
            }
            const float step = 0.7f;

            float zStart = centerZ - PlinthRadius, zEnd = centerZ + PlinthRadius;
            int n = 0;
            // Base rows run every 0.1 m from the back edge of the disc, and the front edge is then
            // added as a final row.
            for (float z = zStart; z < zEnd && n < StepRowsMax; z += StepRowGap) stepRowZ[n++] = z;
            if (n < StepRowsMax) stepRowZ[n++] = zEnd;
            // Extra rows just past each riser so the step edges are sharp.
            for (float z = StepsRiserBelow(zStart); z <= zEnd; z += step)
                for (int q = 0; q <= 4 && n < StepRowsMax; q++)
                {
                    // Five rows at 0, 1.25, 2.5, 3.75 and 5 cm past each riser, starting from the
                    // riser at or behind the back edge. Rows outside the disc are dropped.
                    float r = z + 0.05f * (q * 0.25f);
                    if (r > zStart && r < zEnd) stepRowZ[n++] = r;
                }
            // Rows are sorted, and any row closer than 3 mm to the previous kept row is dropped,
            // so base rows that fall on riser rows do not make zero-height quads.
            System.Array.Sort(stepRowZ, 0, n);
            int used = 0;
            for (int k = 0; k < n; k++)
                if (used == 0 || stepRowZ[k] - stepRowZ[used - 1] >= 0.003f) stepRowZ[used++] = stepRowZ[k];
            n = used;

            for (int r = 0; r < n; r++)
            {
                float zd = stepRowZ[r];
                // Each row's width follows the circle. Halfway out (u = 0.5), the half-width is
                // 3.2 × √0.75 ≈ 2.77 m, and at the front and back edges it is zero.
                float u = (zd - centerZ) / PlinthRadius;
                float halfWidth = PlinthRadius * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                // Height and normal are sampled once per row on the centre line and used across
                // the whole row, because the flight height depends only on z.
                float h = SampleLocalGround(0f, zd);
                var normal = SampleGroundNormal(0f, zd);
                // In both directions v is z plus the flight height, since StepsDown negates h and
                // zd − h adds it back. A riser that spans only 5 cm of z therefore still spans its
                // full rise in texture space.
                float v = (groundMode == DogLabGround.StepsDown ? zd - h : zd + h) * 0.45f;
                for (int column = 0; column < StepCols; column++)
                {
                    // The 41 columns are spaced evenly across the row's width, from −halfWidth to
                    // +halfWidth.
                    float x = halfWidth * (column / (float)(StepCols - 1) * 2f - 1f);
                    // Same rim lip as UpdateGroundPlinth.
                    float ring = Mathf.Min(1f, Mathf.Sqrt(x * x + (zd - centerZ) * (zd - centerZ)) / PlinthRadius);
                    float lip = ring > 0.82f ? Mathf.Pow((ring - 0.82f) / 0.18f, 2f) * 0.14f : 0f;
                    int gi = r * StepCols + column;
                    stepVerts[gi] = new Vector3(x, h - lip, zd);
                    stepNormals[gi] = normal;
                    stepUvs[gi] = new Vector2(x * 0.45f, v);
                }
            }
            // Quads within 5 cm past a riser go to the riser submesh, the rest to the tread submesh.
            int top = 0, side = 0;
            for (int r = 0; r < n - 1; r++)
            {
                float zd = 0.5f * (stepRowZ[r] + stepRowZ[r + 1]);
                // The mid-z of each row pair picks its submesh. Because extra rows begin exactly
                // at each riser, the band up to 5 cm past it forms the riser face.
                bool front = zd - StepsRiserBelow(zd) < 0.05f;
                var idx = front ? riserTris : stepTris;
                int c = front ? side : top;
                for (int column = 0; column < StepCols - 1; column++)
                {
                    int v0 = r * StepCols + column, v1 = (r + 1) * StepCols + column;
                    idx[c++] = v0; idx[c++] = v1; idx[c++] = v1 + 1;
                    idx[c++] = v0; idx[c++] = v1 + 1; idx[c++] = v0 + 1;
                }
                // Each index list keeps its own write count, and those counts set each submesh's
                // length below.
                if (front) side = c; else top = c;
            }
            if (!groundIsSteps && groundRenderer != null) groundRenderer.sharedMaterials = stepsMats; // once, at switch-in
            groundIsSteps = true;
            groundMesh.Clear();
            // Clear is required before the submesh count changes. Only the first n rows of
            // vertices are uploaded, and each submesh takes only the indices written above.
            groundMesh.subMeshCount = 2;
            groundMesh.SetVertices(stepVerts, 0, n * StepCols);
            groundMesh.SetNormals(stepNormals, 0, n * StepCols);
            groundMesh.SetUVs(0, stepUvs, 0, n * StepCols);
            groundMesh.SetTriangles(stepTris, 0, top, 0, true, 0);
            groundMesh.SetTriangles(riserTris, 0, side, 1, true, 0);
            groundMesh.RecalculateBounds();
        }

        void MakeContactShadow()
        {
            var shader = Resources.Load<Shader>("Characters/CharacterFloorShadow");
            // With the shader missing or unsupported, no shadow object is created, and
            // UpdateContactShadow returns early because its transform stays null.
            if (shader == null || !shader.isSupported) return;
            contactShadowMat = RegisterOwnedMaterial(new Material(shader) { name = "DogLabContactShadow", hideFlags = HideFlags.DontSave });
            contactShadowMesh = RegisterOwnedMesh(new Mesh { name = "DogLabContactShadowMesh", hideFlags = HideFlags.DontSave });
            // Start as a flat footprint; on steps the per-frame update drapes it over the ground.
            shadowVerts = new Vector3[ShadowCols * ShadowRows];
            var uvs = new Vector2[shadowVerts.Length];
            // A grid of 9 × 33 vertices over ±0.62 m, with uvs running 0..1 across it.
            for (int row = 0; row < ShadowRows; row++)
                for (int column = 0; column < ShadowCols; column++)
                {
                    float x01 = column / (float)(ShadowCols - 1), z01 = row / (float)(ShadowRows - 1);
                    shadowVerts[row * ShadowCols + column] = new Vector3(
                        (x01 * 2f - 1f) * ShadowHalf, 0f, (z01 * 2f - 1f) * ShadowHalf);
                    uvs[row * ShadowCols + column] = new Vector2(x01, z01);
                }
            // 8 × 32 quads need 1536 indices.
            int[] tris = new int[(ShadowRows - 1) * (ShadowCols - 1) * 6];
            int tri = 0;
            for (int row = 0; row < ShadowRows - 1; row++)
                for (int column = 0; column < ShadowCols - 1; column++)
                {
                    int a = row * ShadowCols + column, b = a + ShadowCols;
                    tris[tri++] = a; tris[tri++] = b; tris[tri++] = b + 1;
                    tris[tri++] = a; tris[tri++] = b + 1; tris[tri++] = a + 1;
                }
            contactShadowMesh.MarkDynamic();
            contactShadowMesh.SetVertices(shadowVerts);
            contactShadowMesh.SetUVs(0, uvs);
            contactShadowMesh.SetTriangles(tris, 0);
            contactShadowMesh.RecalculateBounds();
            var go = new GameObject("ContactShadow") { layer = Layer };
            go.transform.SetParent(transform, false);
            contactShadowTransform = go.transform;
            go.AddComponent<MeshFilter>().sharedMesh = contactShadowMesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = contactShadowMat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Centres the footprint on the average foot position on every step and scales it by dog
        /// size and motion. On steps it drapes the mesh over the ground; elsewhere it lays the flat
        /// mesh along the ground normal.
        /// </summary>
        void UpdateContactShadow()
        {
            if (contactShadowTransform == null || activeDog == null) return;
            // Track the centroid of the feet rather than the body path.
            var legs = activeDog.Locomotion?.Legs;
            Vector3 foot;
            if (legs != null && legs.Count > 0)
            {
                foot = Vector3.zero;
                // Uses each foot transform when there is one, and the leg's sole point otherwise.
                // With no legs, the body centre is used.
                for (int i = 0; i < legs.Count; i++)
                    foot += legs[i].foot != null ? legs[i].foot.position : legs[i].sole;
                foot /= legs.Count;
            }
            else { foot = activeDog.BodyCentre; }

            float groundY = SampleGroundWorld(foot.x, foot.z);
            Vector3 groundNormal = SampleGroundNormal(foot.x, foot.z);
            // The size factor is dog size × 1.05, kept within 0.65..1.7, so size 1 gives 1.05.
            float size = Mathf.Clamp(activeDog.Size * 1.05f, 0.65f, 1.7f);
            // Sitting and scratching get a rounder footprint, 0.78 by 0.88 of the size factor,
            // against 0.85 by 1.25 otherwise. Standing at size 1 scales the grid by 0.89 × 1.31,
            // so it reaches about ±0.81 m along z.
            Vector3 variant = activeMotion != null && (activeMotion.Id == "sit" || activeMotion.Id == "scratch")
                ? new Vector3(size * 0.78f, 1f, size * 0.88f)
                : new Vector3(size * 0.85f, 1f, size * 1.25f);
            contactShadowTransform.localScale = variant;

            if (IsSteps(groundMode))
            {
                // Drape the footprint over the steps: each vertex takes the ground height beneath it.
                contactShadowTransform.position = new Vector3(foot.x, groundY + 0.003f, foot.z);
                contactShadowTransform.rotation = Quaternion.identity;
                // The transform is kept level, 3 mm above the ground at the feet. Each vertex's y
                // becomes the ground height under its scaled world position minus that centre
                // height, while its local x and z stay unchanged.
                for (int i = 0; i < shadowVerts.Length; i++)
                {
                    Vector3 local = shadowVerts[i];
                    float worldX = foot.x + local.x * variant.x;
                    float worldZ = foot.z + local.z * variant.z;
                    // Keeping local x and z means that returning to flat ground only needs y set
                    // back to zero.
                    shadowVerts[i] = new Vector3(local.x, SampleGroundWorld(worldX, worldZ) - groundY, local.z);
                }
                contactShadowMesh.SetVertices(shadowVerts);
                contactShadowMesh.RecalculateBounds();
                shadowDraped = true;
            }
            else
            {
                // Leaving steps flattens the draped heights once; after that the flat mesh is only
                // moved and rotated.
                if (shadowDraped)
                {
                    for (int i = 0; i < shadowVerts.Length; i++)
                        shadowVerts[i].y = 0f;
                    contactShadowMesh.SetVertices(shadowVerts);
                    contactShadowMesh.RecalculateBounds();
                    shadowDraped = false;
                }
                // On other grounds the whole mesh is tilted to the ground normal and lifted 1.5 mm
                // along it.
                contactShadowTransform.position = new Vector3(foot.x, groundY, foot.z) + groundNormal * 0.0015f;
                contactShadowTransform.rotation = Quaternion.FromToRotation(Vector3.up, groundNormal);
            }
        }
        public float SamplePlinthWorldYForTest(float worldX, float worldZ) => SampleGroundWorld(worldX, worldZ);

        /// <summary>
        /// Height of the shadow's origin above the ground directly below it, in millimetres: about
        /// 3 on steps and about 1.5 on level ground.
        /// </summary>
        public float ContactShadowGapMmForTest()
        {
            if (contactShadowTransform == null) return 0f;
            Vector3 position = contactShadowTransform.position;
            return (position.y - SampleGroundWorld(position.x, position.z)) * 1000f;
        }

        /// <summary>
        /// Bakes every active LOD0 body, fur or lid skinned mesh and finds the vertex lowest
        /// relative to the ground beneath it, recording its gap, bone, mesh and world position.
        /// Per-paw minimums come only from body vertices whose first bone is a paw bone. A value
        /// that was never set is reported as 0.
        /// </summary>
        public BodyGroundSample MeasureBodyGroundContactForTest(Mesh reusableBakeMesh = null)
        {
            var sample = new BodyGroundSample
            {
                MinGapMm = float.PositiveInfinity,
                DeepestBone = "",
                DeepestMesh = "",
                PawGapsMm = new[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity },
            };
            // With no dog, the minimum gap is 0 and the paw array is empty instead of holding four
            // entries.
            if (activeDog?.Root == null) { sample.MinGapMm = 0f; sample.PawGapsMm = Array.Empty<float>(); return sample; }

            // A caller may supply its own temporary bake mesh; otherwise one is made and destroyed here.
            bool destroyMesh = reusableBakeMesh == null;
            var baked = reusableBakeMesh ?? new Mesh();
            string[] paws = { "l_FrontLeg", "r_FrontLeg", "l_HindLeg", "r_HindLeg" };
            var uv5 = new List<Vector2>();
            try
            {
                foreach (var skinned in activeDog.Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Renderers that are disabled, inactive or have no mesh are skipped.
                    if (skinned == null || skinned.sharedMesh == null || !skinned.enabled || !skinned.gameObject.activeInHierarchy)
                        continue;
                    string meshName = skinned.name;
                    // LOD0 only.
                    if (meshName.EndsWith("LOD1", StringComparison.Ordinal) || meshName.EndsWith("LOD2", StringComparison.Ordinal))
                        continue;
                    // Only meshes named DogBody or BridgeBody, or whose names end in Fur or Lids,
                    // are measured.
                    bool isBody = meshName == "DogBody" || meshName == "BridgeBody";
                    bool isFurShell = meshName.EndsWith("Fur", StringComparison.Ordinal);
                    bool isLidShell = meshName.EndsWith("Lids", StringComparison.Ordinal);
                    if (!isBody && !isFurShell && !isLidShell)
                        continue;
                    // Bakes into the single reused mesh, which is cleared each time. Baked
                    // vertices come out in the renderer's local space.
                    baked.Clear();
                    skinned.BakeMesh(baked);
                    var positions = baked.vertices;
                    var weights = skinned.sharedMesh.boneWeights;
                    var bones = skinned.bones;
                    var renderer2World = skinned.transform.position;
                    var renderer2WorldRot = skinned.transform.rotation;
                    // Fur shells whose uv channel 5 has one entry per baked vertex use it as a
                    // mask: vertices with uv5.x above 0.0001 are left out of the measurement.
                    bool usePawMask = isFurShell && skinned.sharedMesh.HasVertexAttribute(VertexAttribute.TexCoord5);
                    if (usePawMask)
                    {
                        uv5.Clear();
                        skinned.sharedMesh.GetUVs(5, uv5);
                        usePawMask = uv5.Count == positions.Length;
                    }
                    for (int i = 0; i < positions.Length; i++)
                    {
                        if (usePawMask && uv5[i].x > 0.0001f)
                            continue;  // masked paw vertex
                        // positions[] are in the skinned renderer's local space; apply its transform.
                        var world = renderer2World + renderer2WorldRot * positions[i];
                        // Gap in millimetres against the analytic ground height; −2 means 2 mm
                        // below it.
                        float gap = (world.y - SampleGroundWorld(world.x, world.z)) * 1000f;
                        string dominantBone = null;
                        if (i < weights.Length)
                        {
                            // The first bone index is taken as the dominant bone. A vertex with no
                            // weight entry, or an index out of range, leaves the bone null, and
                            // such a vertex still counts toward the overall minimum.
                            int bIdx = weights[i].boneIndex0;
                            if (bIdx >= 0 && bIdx < bones.Length && bones[bIdx] != null)
                                dominantBone = bones[bIdx].name;
                        }
                        if (gap < sample.MinGapMm)
                        {
                            sample.MinGapMm = gap;
                            sample.DeepestBone = dominantBone ?? "";
                            sample.DeepestMesh = meshName;
                            sample.DeepestWorld = world;
                        }
                        if (isBody && dominantBone != null)
                        {
                            // Per-paw gaps come only from body vertices weighted to paw bones.
                            bool isPawBone = dominantBone.Contains("Ball") || dominantBone.Contains("Ankle") ||
                                dominantBone.Contains("Foot") || dominantBone.Contains("Toe");
                            // Names containing Ball, Ankle, Foot or Toe count as paw bones, and
                            // the first paw prefix found in the name picks the slot.
                            if (isPawBone)
                            {
                                for (int k = 0; k < paws.Length; k++)
                                {
                                    if (dominantBone.Contains(paws[k]))
                                    {
                                        if (gap < sample.PawGapsMm[k])
                                            sample.PawGapsMm[k] = gap;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Only a mesh made here is destroyed; one passed in by the caller is left for
                // reuse.
                if (destroyMesh) DestroyObj(baked);
            }
            // Infinity means no vertex was measured, and it is reported as 0.
            if (float.IsPositiveInfinity(sample.MinGapMm)) sample.MinGapMm = 0f;
            for (int i = 0; i < 4; i++)
                if (float.IsPositiveInfinity(sample.PawGapsMm[i])) sample.PawGapsMm[i] = 0f;
            return sample;
        }
        /// <summary>Per-paw sole gaps in millimetres.</summary>
        public float[] MeasurePawSoleGapsMmForTest() => MeasureBodyGroundContactForTest().PawGapsMm;
        /// <summary>
        /// Reads leg 3's foot position, or its sole point, as a height above the ground in
        /// millimetres. Returns 0 when there are fewer than four legs.
        /// </summary>
        public float MeasureHindRightPawHeightMmForTest()
        {
            var legs = activeDog?.Locomotion?.Legs;
            if (legs == null || legs.Count < 4) return 0f;
            Vector3 foot = legs[3].foot != null ? legs[3].foot.position : legs[3].sole;
            return (foot.y - SampleGroundWorld(foot.x, foot.z)) * 1000f;
        }

        /// <summary><c>none</c> turns off antialiasing and post-processing; <c>taa-low</c> uses low-quality
        /// TAA; anything else uses high-quality TAA.</summary>
        public void SetCameraAaForTest(string mode)
        {
            if (view == null) return;
            var data = view.GetUniversalAdditionalCameraData();
            if (mode == "none")
            {
                data.antialiasing = AntialiasingMode.None;
                data.renderPostProcessing = false;
            }
            else if (mode == "taa-low")
            {
                data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                data.renderPostProcessing = true;
                data.taaSettings.quality = TemporalAAQuality.Low;
            }
            else
            {
                data.antialiasing = AntialiasingMode.TemporalAntiAliasing;
                data.renderPostProcessing = true;
                data.taaSettings.quality = TemporalAAQuality.High;
            }
            // Every mode change resets temporal history, so frames rendered under the old setting
            // are not blended in.
            data.resetHistory = true;
        }

        /// <summary>
        /// Changes only cloned fur materials whose _PaintedCoat is at most 1.5. It sets density to
        /// 320 for fine and 285 otherwise, and fur scale to 0.2 in both cases. ApplyWetCoat does
        /// not touch these two properties.
        /// </summary>
        public void SetFineFurForTest(bool fine)
        {
            for (int i = 0; i < dogClonedMats.Count; i++)
            {
                var record = dogClonedMats[i];
                if (!record.IsFur || record.Material == null) continue;
                if (record.Material.HasProperty("_PaintedCoat") && record.Material.GetFloat("_PaintedCoat") > 1.5f) continue;
                if (record.Material.HasProperty("_Density")) record.Material.SetFloat("_Density", fine ? 320f : 285f);
                if (record.Material.HasProperty("_FurScale")) record.Material.SetFloat("_FurScale", 0.2f);
            }
        }

        /// <summary>
        /// Measures the wall-clock time around one RenderStageNow call in milliseconds, including
        /// the ambient swap. Passing resetHistory first clears TAA history.
        /// </summary>
        public double RenderSingleFrameTimedForTest(bool resetHistory = false)
        {
            EnsureRenderTexture();
            if (view != null && resetHistory) view.GetUniversalAdditionalCameraData().resetHistory = true;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            RenderStageNow();
            stopwatch.Stop();
            return stopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>Enables or disables the fur shell renderers of the active dog.</summary>
        public void SetFurShellsEnabledForTest(bool enabled)
        {
            if (activeDog?.Root == null) return;
            // Matches renderers whose names end in Fur, including those on inactive children.
            foreach (var skinned in activeDog.Root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (skinned.name.EndsWith("Fur", StringComparison.Ordinal)) skinned.enabled = enabled;
        }

        /// <summary>
        /// Builds 128 streak quads in one dynamic mesh, which UpdateWeatherFx rewrites on every
        /// step. Without the Sprites/Default shader there is no weather at all. The renderer starts
        /// disabled.
        /// </summary>
        void MakeWeatherFx()
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            weatherMat = RegisterOwnedMaterial(new Material(shader) { name = "DogLabWeatherFx", hideFlags = HideFlags.DontSave });
            weatherVerts = new Vector3[WeatherCount * 4];
            weatherColors = new Color32[WeatherCount * 4];
            weatherTris = new int[WeatherCount * 6];
            weatherSeeds = new Vector3[WeatherCount];
            // Deterministic seeds without UnityEngine.Random.
            uint rng = 0x51A7BEEFu;
            // A xorshift step with shifts 13, 17 and 5. The low 16 bits give a value in [0, 1).
            float Next01()
            {
                rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
                return (rng & 0xffffu) / 65536f;
            }
            for (int i = 0; i < WeatherCount; i++)
            {
                // Seeds spread x and z over ±1.9 m and y over 0..2.6 m. The sequence is the same
                // on every run, so captures of weather repeat exactly.
                weatherSeeds[i] = new Vector3((Next01() - 0.5f) * 3.8f, Next01() * 2.6f, (Next01() - 0.5f) * 3.8f);
                int vi = i * 4, ti = i * 6;
                // In each quad, vertices 0 and 1 are the head and 2 and 3 the tail, drawn as
                // triangles (0, 2, 1) and (1, 2, 3).
                weatherTris[ti] = vi; weatherTris[ti + 1] = vi + 2; weatherTris[ti + 2] = vi + 1;
                weatherTris[ti + 3] = vi + 1; weatherTris[ti + 4] = vi + 2; weatherTris[ti + 5] = vi + 3;
            }
            weatherMesh = RegisterOwnedMesh(new Mesh { name = "DogLabWeatherMesh", hideFlags = HideFlags.DontSave });
            weatherMesh.MarkDynamic();
            weatherMesh.SetVertices(weatherVerts);
            weatherMesh.SetColors(weatherColors);
            weatherMesh.SetTriangles(weatherTris, 0);
            // The bounds are set again on every update as the streaks move with the dog.
            weatherMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 20f);
            var go = new GameObject("WeatherFx") { layer = Layer };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = weatherMesh;
            weatherRenderer = go.AddComponent<MeshRenderer>();
            weatherRenderer.sharedMaterial = weatherMat;
            weatherRenderer.shadowCastingMode = ShadowCastingMode.Off;
            weatherRenderer.receiveShadows = false;
            weatherRenderer.enabled = false;
        }

        /// <summary>
        /// While the dog shakes in dry weather, it draws water droplets. When weather is set it
        /// draws rain or the other streak type, even during a shake. Otherwise it hides the
        /// renderer.
        /// </summary>
        void UpdateWeatherFx(float dt)
        {
            if (weatherRenderer == null || weatherMesh == null) return;
            bool shaking = activeMotion != null && string.Equals(activeMotion.Id, "shake", StringComparison.OrdinalIgnoreCase);
            if (weather == DogLabWeather.Clear && !shaking)
            {
                weatherRenderer.enabled = false;
                return;
            }
            weatherRenderer.enabled = true;
            // Weather time advances with playback speed and stops while paused. The shake droplets
            // use the motion clock instead.
            if (!paused) weatherTime += dt * speed;

            if (shaking && weather == DogLabWeather.Clear && activeDog != null)
            {
                // Water droplets thrown off the body while shaking.
                var side = view != null ? view.transform.right : Vector3.right;
                var center = activeDog.BodyCentre - Origin + Vector3.up * 0.04f;
                Color32 waterA = new Color32(140, 196, 248, 240), waterB = new Color32(235, 248, 255, 25);
                for (int i = 0; i < WeatherCount; i++)
                {
                    var seed = weatherSeeds[i];
                    float angle = i / (float)WeatherCount * Mathf.PI * 2f + seed.x * 0.9f;
                    // Each droplet's age runs at 2.1 × motion time, repeats every 0.34, and is
                    // offset by 0.037 per index so the droplets do not move in step.
                    float age = Mathf.Repeat(motionTime * 2.1f + i * 0.037f, 0.34f);
                    float radial = 0.14f + age * 1.15f;
                    float beside = seed.z * 0.14f;
                    // Rise follows a parabola in age. At age 0.1 the added term is 0.02 − 0.0135 =
                    // 0.0065 m, and the 1.35 × age² drop takes over after about 0.148.
                    float rise = (seed.y / 2.6f - 0.35f) * 0.38f + 0.20f * age - 1.35f * age * age;
                    var origin = center + new Vector3(Mathf.Cos(angle) * radial, rise, beside + Mathf.Sin(angle) * radial * 0.55f);
                    var velocity = new Vector3(Mathf.Cos(angle) * 1.15f, 0.2f - 2.7f * age, Mathf.Sin(angle) * 0.63f);
                    // Each streak is 4.2 cm long along its velocity and 7.6 mm wide along the
                    // camera's right axis. It fades from a nearly opaque head to a nearly clear
                    // tail.
                    var dirU = velocity.normalized * 0.042f;
                    var halfW = side * 0.0038f;
                    int v = i * 4;
                    weatherVerts[v] = origin - halfW;      weatherVerts[v + 1] = origin + halfW;
                    weatherVerts[v + 2] = origin - dirU - halfW; weatherVerts[v + 3] = origin - dirU + halfW;
                    weatherColors[v] = waterA; weatherColors[v + 1] = waterA;
                    weatherColors[v + 2] = waterB; weatherColors[v + 3] = waterB;
                }
                weatherMesh.SetVertices(weatherVerts);
                weatherMesh.SetColors(weatherColors);
                weatherMesh.bounds = new Bounds(center, new Vector3(4f, 3f, 4f));
                return;
            }

            // Streaks follow the dog along z.
            float centerZ = activeDog != null ? activeDog.BodyCentre.z : travelZ;
            var right = view != null ? view.transform.right : Vector3.right;
            bool rain = weather == DogLabWeather.Rain;
            // Rain streaks are 1.1 cm wide and 16 cm long, falling at 5.6. Other weather streaks
            // are 2.2 cm wide and 3.2 cm long, drifting down at 0.35 with more sideways speed.
            float half = rain ? 0.0055f : 0.011f;
            float dropLength = rain ? 0.16f : 0.032f;
            float fallSpeed = rain ? 5.6f : 0.35f;
            float lateralSpeed = rain ? 1.15f : 1.85f;
            Color32 bright = rain
                ? new Color32(215, 228, 245, 130)
                : new Color32(240, 232, 205, 95);
            Color32 tail = new Color32(bright.r, bright.g, bright.b, 0);
            // The tail lies along the normalized drift direction at the streak length, so it
            // trails behind each head's motion.
            Vector3 downward = new Vector3(lateralSpeed, -fallSpeed, 0.25f).normalized * dropLength;
            for (int i = 0; i < WeatherCount; i++)
            {
                var seed = weatherSeeds[i];
                // x wraps within ±1.9 m as it drifts. y wraps within 0.05..2.55 m above the local
                // ground, so streaks fall and reappear at the top.
                float x = Mathf.Repeat(seed.x + weatherTime * lateralSpeed + 1.9f, 3.8f) - 1.9f;
                float y = Mathf.Repeat(seed.y - weatherTime * fallSpeed, 2.5f) + 0.05f;
                float z = centerZ + seed.z;
                var head = new Vector3(x, SampleLocalGround(x, z) + y, z);
                var sideways = right * half;
                int v = i * 4;
                weatherVerts[v] = head - sideways;        weatherVerts[v + 1] = head + sideways;
                weatherVerts[v + 2] = head - downward - sideways; weatherVerts[v + 3] = head - downward + sideways;
                weatherColors[v] = bright; weatherColors[v + 1] = bright;
                weatherColors[v + 2] = tail; weatherColors[v + 3] = tail;
            }
            weatherMesh.SetVertices(weatherVerts);
            weatherMesh.SetColors(weatherColors);
            weatherMesh.bounds = new Bounds(new Vector3(0, 1.2f, centerZ), new Vector3(5f, 4f, 5f));
        }

        /// <summary>
        /// Each mode sets the key and fill rotation, colour and intensity, plus three backdrop
        /// colours. The default branch covers NeutralStudio and any other value. Nothing happens
        /// until both lights exist.
        /// </summary>
        void ApplyLightingSettings()
        {
            if (keyLight == null || fillLight == null) return;
            Color backdropTop, backdropBottom, glow;
            switch (lighting)
            {
                case DogLabLighting.Daylight:
                    keyLight.transform.rotation = Quaternion.Euler(46f, -38f, 0f);
                    keyLight.color = new Color(1f, 0.96f, 0.89f); keyLight.intensity = 1.65f;
                    fillLight.transform.rotation = Quaternion.Euler(22f, 145f, 0f);
                    fillLight.color = new Color(0.68f, 0.82f, 1f); fillLight.intensity = 0.52f;
                    backdropTop = new Color(0.56f, 0.74f, 0.92f, 1f); backdropBottom = new Color(0.76f, 0.82f, 0.84f, 1f);
                    glow = new Color(0.88f, 0.92f, 0.94f, 1f); break;
                case DogLabLighting.GoldenHour:
                    keyLight.transform.rotation = Quaternion.Euler(16f, -62f, 0f);
                    keyLight.color = new Color(1f, 0.72f, 0.44f); keyLight.intensity = 1.75f;
                    fillLight.transform.rotation = Quaternion.Euler(28f, 128f, 0f);
                    fillLight.color = new Color(0.54f, 0.62f, 0.88f); fillLight.intensity = 0.46f;
                    backdropTop = new Color(0.46f, 0.48f, 0.66f, 1f); backdropBottom = new Color(0.84f, 0.64f, 0.46f, 1f);
                    glow = new Color(0.95f, 0.78f, 0.54f, 1f); break;
                case DogLabLighting.Overcast:
                    keyLight.transform.rotation = Quaternion.Euler(58f, -25f, 0f);
                    keyLight.color = new Color(0.88f, 0.91f, 0.95f); keyLight.intensity = 0.85f;
                    fillLight.transform.rotation = Quaternion.Euler(35f, 155f, 0f);
                    fillLight.color = new Color(0.78f, 0.83f, 0.88f); fillLight.intensity = 0.68f;
                    backdropTop = new Color(0.64f, 0.68f, 0.72f, 1f); backdropBottom = new Color(0.74f, 0.76f, 0.78f, 1f);
                    glow = new Color(0.82f, 0.84f, 0.86f, 1f); break;
                case DogLabLighting.Shade:
                    keyLight.transform.rotation = Quaternion.Euler(52f, -45f, 0f);
                    keyLight.color = new Color(0.72f, 0.84f, 0.76f); keyLight.intensity = 0.58f;
                    fillLight.transform.rotation = Quaternion.Euler(26f, 130f, 0f);
                    fillLight.color = new Color(0.58f, 0.72f, 0.66f); fillLight.intensity = 0.52f;
                    backdropTop = new Color(0.32f, 0.42f, 0.36f, 1f); backdropBottom = new Color(0.46f, 0.52f, 0.44f, 1f);
                    glow = new Color(0.56f, 0.64f, 0.56f, 1f); break;
                case DogLabLighting.Night:
                    keyLight.transform.rotation = Quaternion.Euler(38f, -44f, 0f);
                    keyLight.color = new Color(0.74f, 0.8f, 1f); keyLight.intensity = 0.52f;
                    fillLight.transform.rotation = Quaternion.Euler(26f, 136f, 0f);
                    fillLight.color = new Color(0.56f, 0.66f, 0.88f); fillLight.intensity = 0.42f;
                    backdropTop = new Color(0.05f, 0.08f, 0.16f, 1f); backdropBottom = new Color(0.11f, 0.15f, 0.24f, 1f);
                    glow = new Color(0.17f, 0.22f, 0.34f, 1f); break;
                default:
                    keyLight.transform.rotation = Quaternion.Euler(34f, -36f, 0f);
                    keyLight.color = new Color(1f, 0.97f, 0.93f); keyLight.intensity = 1.32f;
                    fillLight.transform.rotation = Quaternion.Euler(20f, 142f, 0f);
                    fillLight.color = new Color(0.84f, 0.89f, 0.96f); fillLight.intensity = 0.58f;
                    backdropTop = new Color(0.86f, 0.85f, 0.8f, 1f); backdropBottom = new Color(0.7f, 0.69f, 0.63f, 1f);
                    glow = new Color(0.95f, 0.93f, 0.88f, 1f); break;
            }
            // The clear colour takes the bottom backdrop colour, so the background still fits the
            // mode when the backdrop shader is unavailable.
            if (view != null) view.backgroundColor = backdropBottom;
            if (backdropMat != null)
            {
                backdropMat.SetColor("_Top", backdropTop);
                backdropMat.SetColor("_Bottom", backdropBottom);
                backdropMat.SetColor("_Glow", glow);
                backdropMat.SetVector("_Center", new Vector4(0.5f, 0.52f, 0f, 0f));
            }
        }

        /// <summary>
        /// Rain darkens the tread and riser colours and raises their smoothness from 0.12 to 0.68.
        /// Each property is set only if the shader has it, so the fallback shaders still take a
        /// colour.
        /// </summary>
        void ApplyGroundAppearance()
        {
            if (groundMat == null) return;
            bool wet = weather == DogLabWeather.Rain;
            Color high = wet ? new Color(0.46f, 0.44f, 0.38f, 1f) : new Color(0.76f, 0.74f, 0.66f, 1f);
            if (groundMat.HasProperty("_BaseColor")) groundMat.SetColor("_BaseColor", high);
            else if (groundMat.HasProperty("_Color")) groundMat.SetColor("_Color", high);
            if (groundMat.HasProperty("_Smoothness")) groundMat.SetFloat("_Smoothness", wet ? 0.68f : 0.12f);
            if (groundMat.HasProperty("_Metallic")) groundMat.SetFloat("_Metallic", 0f);
            if (riserMat != null)
            {
                // Risers (submesh 1) are darker than the treads and share their wetness.
                Color riser = wet ? new Color(0.19f, 0.18f, 0.17f, 1f) : new Color(0.27f, 0.26f, 0.25f, 1f);
                if (riserMat.HasProperty("_BaseColor")) riserMat.SetColor("_BaseColor", riser);
                else if (riserMat.HasProperty("_Color")) riserMat.SetColor("_Color", riser);
                if (riserMat.HasProperty("_Smoothness")) riserMat.SetFloat("_Smoothness", wet ? 0.68f : 0.12f);
            }
        }

        /// <summary>
        /// Replaces every renderer's materials with stage clones. The dictionary makes one clone
        /// per distinct original, shared by every renderer that used it. Each clone's dry values
        /// are recorded for ApplyWetCoat, and each clone adds one to ActiveStageMaterialCount.
        /// </summary>
        void CloneDogMaterialsForStage(GameObject dogRoot)
        {
            if (dogRoot == null) return;
            var renderers = dogRoot.GetComponentsInChildren<Renderer>(true);
            var clones = new Dictionary<Material, Material>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                var skinned = renderer as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // Skinned renderers keep updating while offscreen and recompute their matrices
                    // on every render.
                    skinned.updateWhenOffscreen = true;
                    skinned.forceMatrixRecalculationPerRender = true;
                }
                var shared = renderer.sharedMaterials;
                if (shared == null || shared.Length == 0) continue;
                var replacement = new Material[shared.Length];
                for (int m = 0; m < shared.Length; m++)
                {
                    var original = shared[m];
                    // Null material slots stay null in the replacement array.
                    if (original == null) continue;
                    if (!clones.TryGetValue(original, out var clone))
                    {
                        clone = new Material(original) { name = original.name + " (DogLab)", hideFlags = HideFlags.DontSave };
                        ActiveStageMaterialCount++;
                        clones[original] = clone;
                        var record = new ClonedMatRecord
                        {
                            Material = clone,
                            IsFur = clone.shader != null && clone.shader.name == "Torlavex/Fur",
                        };
                        // Fur is recognised by its exact shader name, and its dry gravity,
                        // thickness and coat colours are stored, with fixed defaults when a
                        // property is missing. For other materials the colour property is picked
                        // in the order baseColorFactor, _BaseColor, _Color.
                        if (record.IsFur)
                        {
                            record.BaseGravity = clone.HasProperty("_Gravity") ? clone.GetFloat("_Gravity") : 0.1f;
                            record.BaseThickness = clone.HasProperty("_Thickness") ? clone.GetFloat("_Thickness") : 0.9f;
                            record.CoatBase = clone.HasProperty("_CoatBase") ? clone.GetColor("_CoatBase") : Color.gray;
                            record.CoatWhite = clone.HasProperty("_CoatWhite") ? clone.GetColor("_CoatWhite") : Color.white;
                        }
                        else
                        {
                            // Capture whichever colour/roughness properties exist so wet/dry restore is exact.
                            if (clone.HasProperty("baseColorFactor")) { record.ColorProp = "baseColorFactor"; record.BaseColor = clone.GetColor("baseColorFactor"); }
                            else if (clone.HasProperty("_BaseColor")) { record.ColorProp = "_BaseColor"; record.BaseColor = clone.GetColor("_BaseColor"); }
                            else if (clone.HasProperty("_Color")) { record.ColorProp = "_Color"; record.BaseColor = clone.GetColor("_Color"); }
                            // Roughness is picked as roughnessFactor, then _Smoothness, and the
                            // record notes which direction that value runs.
                            if (clone.HasProperty("roughnessFactor")) { record.RoughProp = "roughnessFactor"; record.BaseRoughness = clone.GetFloat("roughnessFactor"); record.RoughIsSmoothness = false; }
                            else if (clone.HasProperty("_Smoothness")) { record.RoughProp = "_Smoothness"; record.BaseRoughness = clone.GetFloat("_Smoothness"); record.RoughIsSmoothness = true; }
                        }
                        dogClonedMats.Add(record);
                    }
                    replacement[m] = clone;
                }
                // The whole material array is assigned at once, because editing the array returned
                // by sharedMaterials would not change the renderer.
                renderer.sharedMaterials = replacement;
            }
        }

        /// <summary>
        /// Lerps every clone from its recorded dry value toward a wet target, so a wetness of 0
        /// restores exactly what was recorded. Fur moves gravity toward 0.85, gets up to 15%
        /// thicker but no more than 1 (a dry 0.9 becomes 1.0), and darkens its coat colours. Other
        /// materials darken their colour by 0.74, or 0.72 for lids, while keeping alpha.
        /// </summary>
        void ApplyWetCoat(float wetness)
        {
            float wet = Mathf.Clamp01(wetness);
            for (int i = 0; i < dogClonedMats.Count; i++)
            {
                var record = dogClonedMats[i];
                if (record.Material == null) continue;
                if (record.IsFur)
                {
                    if (record.Material.HasProperty("_Gravity"))
                        record.Material.SetFloat("_Gravity", Mathf.Lerp(record.BaseGravity, 0.85f, wet));
                    if (record.Material.HasProperty("_Thickness"))
                        record.Material.SetFloat("_Thickness", Mathf.Lerp(record.BaseThickness, Mathf.Min(1f, record.BaseThickness * 1.15f), wet));
                    if (record.Material.HasProperty("_CoatBase"))
                        record.Material.SetColor("_CoatBase", Color.Lerp(record.CoatBase, record.CoatBase * 0.72f, wet));
                    if (record.Material.HasProperty("_CoatWhite"))
                        record.Material.SetColor("_CoatWhite", Color.Lerp(record.CoatWhite, record.CoatWhite * 0.78f, wet));
                    if (record.Material.HasProperty("_Wetness")) record.Material.SetFloat("_Wetness", wet);
                    continue;
                }
                bool isLids = record.Material.name.Contains("Lids");
                if (!string.IsNullOrEmpty(record.ColorProp))
                {
                    // A wet coat darkens the dog's own colour.
                    float darken = isLids ? 0.72f : 0.74f;
                    Color wetCoat = new Color(record.BaseColor.r * darken, record.BaseColor.g * darken,
                        record.BaseColor.b * darken, record.BaseColor.a);
                    record.Material.SetColor(record.ColorProp, Color.Lerp(record.BaseColor, wetCoat, wet));
                }
                // Lid materials that have specularFactor get it set to 0 at any wetness.
                if (isLids && record.Material.HasProperty("specularFactor"))
                    record.Material.SetFloat("specularFactor", 0f);
                // Lids are left out of the roughness change.
                if (!string.IsNullOrEmpty(record.RoughProp) && !record.Material.name.Contains("Lids"))
                {
                    // _Smoothness runs 0 (rough) → 1 (shiny); glTF roughnessFactor runs the other way.
                    float roughWet = record.RoughIsSmoothness
                        ? Mathf.Lerp(record.BaseRoughness, 0.76f, wet)
                        : Mathf.Lerp(record.BaseRoughness, 0.28f, wet);
                    // At full wetness, a dry smoothness of 0.3 becomes 0.76, and a dry roughness
                    // of 0.8 becomes 0.28.
                    record.Material.SetFloat(record.RoughProp, roughWet);
                }
            }
        }

        /// <summary>
        /// For one render it swaps in a trilight ambient, an ambient probe built from the same
        /// colours, no fog, the mode's reflection intensity and two shader globals. All of them are
        /// restored in finally, even if rendering throws. Nothing happens without a camera and a
        /// texture. A given target is rendered instead of the interactive texture.
        /// </summary>
        void RenderStageNow(RenderTexture target = null)
        {
            if (target == null) target = texture;
            if (view == null || target == null) return;
            var previousAmbientMode = RenderSettings.ambientMode;
            var previousSky = RenderSettings.ambientSkyColor;
            var previousEquator = RenderSettings.ambientEquatorColor;
            var previousGround = RenderSettings.ambientGroundColor;
            var previousProbe = RenderSettings.ambientProbe;
            bool previousFog = RenderSettings.fog;
            float previousReflection = RenderSettings.reflectionIntensity;
            float previousVegTemporal = Shader.GetGlobalFloat(VegTemporalId);
            float previousFurNoDither = Shader.GetGlobalFloat(FurNoDitheredShellsId);
            try
            {
                // The stage uses its own ambient light instead of the world's; settings are restored afterwards.
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                GetAmbientColors(lighting, out var sky, out var equator, out var groundAmbient, out var reflection);
                RenderSettings.ambientSkyColor = sky;
                RenderSettings.ambientEquatorColor = equator;
                RenderSettings.ambientGroundColor = groundAmbient;
                RenderSettings.reflectionIntensity = reflection;
                // The probe holds 0.65 of the equator colour all round, plus the sky colour from
                // above at 0.55 and the ground colour from below at 0.45, each converted to
                // linear.
                var probe = default(SphericalHarmonicsL2);
                probe.AddAmbientLight(equator.linear * 0.65f);
                probe.AddDirectionalLight(Vector3.up, sky.linear, 0.55f);
                probe.AddDirectionalLight(Vector3.down, groundAmbient.linear, 0.45f);
                RenderSettings.ambientProbe = probe;
                bool temporalAntialiasing = view.GetUniversalAdditionalCameraData().antialiasing ==
                    AntialiasingMode.TemporalAntiAliasing;
                // _VegTemporal follows whether the camera uses TAA; _FurNoDitheredShells is forced
                // to 0 for the stage render.
                Shader.SetGlobalFloat(VegTemporalId, temporalAntialiasing ? 1f : 0f);
                Shader.SetGlobalFloat(FurNoDitheredShellsId, 0f);
                // Retargets the camera if something else changed its target, and takes the aspect
                // from the texture so the image matches the panel size.
                if (view.targetTexture != target) view.targetTexture = target;
                view.aspect = target.width / (float)target.height;
                view.Render();
                if (target == texture) RenderedFrames++;
            }
            finally
            {
                Shader.SetGlobalFloat(VegTemporalId, previousVegTemporal);
                Shader.SetGlobalFloat(FurNoDitheredShellsId, previousFurNoDither);
                RenderSettings.ambientMode = previousAmbientMode;
                RenderSettings.ambientSkyColor = previousSky;
                RenderSettings.ambientEquatorColor = previousEquator;
                RenderSettings.ambientGroundColor = previousGround;
                RenderSettings.ambientProbe = previousProbe;
                RenderSettings.fog = previousFog;
                RenderSettings.reflectionIntensity = previousReflection;
            }
        }

        /// <summary>
        /// Ambient sky, equator and ground colours and a reflection intensity for each mode; the
        /// default branch covers NeutralStudio and anything else.
        /// </summary>
        static void GetAmbientColors(DogLabLighting mode, out Color sky, out Color eq, out Color gnd, out float refl)
        {
            switch (mode)
            {
                case DogLabLighting.Daylight: sky = new Color(0.55f, 0.70f, 0.90f); eq = new Color(0.58f, 0.60f, 0.56f); gnd = new Color(0.32f, 0.30f, 0.24f); refl = 0.65f; break;
                case DogLabLighting.GoldenHour: sky = new Color(0.45f, 0.44f, 0.62f); eq = new Color(0.66f, 0.50f, 0.38f); gnd = new Color(0.28f, 0.22f, 0.16f); refl = 0.55f; break;
                case DogLabLighting.Overcast: sky = new Color(0.62f, 0.66f, 0.70f); eq = new Color(0.56f, 0.58f, 0.60f); gnd = new Color(0.32f, 0.32f, 0.30f); refl = 0.45f; break;
                case DogLabLighting.Shade: sky = new Color(0.36f, 0.48f, 0.42f); eq = new Color(0.32f, 0.40f, 0.34f); gnd = new Color(0.20f, 0.24f, 0.18f); refl = 0.30f; break;
                case DogLabLighting.Night: sky = new Color(0.22f, 0.28f, 0.42f); eq = new Color(0.18f, 0.23f, 0.35f); gnd = new Color(0.11f, 0.14f, 0.21f); refl = 0.26f; break;
                default: sky = new Color(0.68f, 0.68f, 0.66f); eq = new Color(0.56f, 0.55f, 0.52f); gnd = new Color(0.36f, 0.34f, 0.30f); refl = 0.50f; break;
            }
        }

        /// <summary>
        /// Daylight factor from 1 for soft day down to 0.05 for night lantern, handed to the dog
        /// visual on every step.
        /// </summary>
        static float DaylightFor(DogLabLighting mode)
        {
            switch (mode)
            {
                case DogLabLighting.Daylight: return 1f;
                case DogLabLighting.Studio: return 0.85f;
                case DogLabLighting.GoldenHour: return 0.72f;
                case DogLabLighting.Overcast: return 0.58f;
                case DogLabLighting.Shade: return 0.40f;
                case DogLabLighting.Night: return 0.05f;
                default: return 0.85f;
            }
        }

        /// <summary>
        /// Reallocates only when the wanted size differs. The camera is detached before the old
        /// texture is released, and RenderStageNow attaches it again. The new texture is
        /// single-sampled with a 24-bit depth buffer.
        /// </summary>
        void EnsureRenderTexture()
        {
            if (texture != null && texture.width == wantedSize.x && texture.height == wantedSize.y) return;
            if (view != null) view.targetTexture = null;
            if (texture != null) { texture.Release(); DestroyObj(texture); }
            // Offscreen stage texture with a depth buffer and sRGB read/write.
            texture = new RenderTexture(wantedSize.x, wantedSize.y, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB)
            { name = "DogLabStageRT", antiAliasing = 1, hideFlags = HideFlags.DontSave };
            texture.Create();
        }

        /// <summary>
        /// When an override is given it is the only source of models. Otherwise the model library
        /// is loaded on first use and kept for later calls.
        /// </summary>
        AnimalModel? ResolveModel(string modelId)
        {
            if (modelLookup != null) return modelLookup(modelId);
            loadedLibrary ??= ModelLibrary.Load();
            return loadedLibrary?.Animal(modelId);
        }

        /// <summary>
        /// Destroys the cloned materials first, taking each one off the stage material count, and
        /// then the dog. With no dog it only clears the clone list.
        /// </summary>
        void DestroyActiveDog()
        {
            for (int i = 0; i < dogClonedMats.Count; i++)
                if (dogClonedMats[i].Material != null) { DestroyObj(dogClonedMats[i].Material); ActiveStageMaterialCount = Mathf.Max(0, ActiveStageMaterialCount - 1); }
            dogClonedMats.Clear();
            if (activeDog != null)
            {
                activeDog.Destroy();
                activeDog = null;
            }
        }

        /// <summary>
        /// Removes the stage bit from every other camera that currently renders it and remembers
        /// that camera's original mask. Cameras that already exclude the bit are left alone.
        /// </summary>
        void HideLayerFromWorldCameras()
        {
            int count = Camera.allCamerasCount;
            // The scratch array grows to the current camera count and is reused on later calls.
            if (cameraScratch.Length < count) cameraScratch = new Camera[count];
            count = Camera.GetAllCameras(cameraScratch);
            int bit = 1 << Layer;
            for (int i = 0; i < count; i++)
            {
                var camera = cameraScratch[i];
                if (camera == null || camera == view) continue;
                if ((camera.cullingMask & bit) == 0) continue;
                hidden.Add((camera, camera.cullingMask));
                camera.cullingMask &= ~bit;
            }
        }

        /// <summary>
        /// Writes back each saved mask as a whole and skips cameras destroyed in the meantime.
        /// </summary>
        void RestoreWorldCameras()
        {
            for (int i = 0; i < hidden.Count; i++)
                if (hidden[i].Item1 != null) hidden[i].Item1.cullingMask = hidden[i].Item2;
            hidden.Clear();
        }

        /// <summary>
        /// Every owned material adds one to ActiveStageMaterialCount, and DisposeStage destroys it.
        /// </summary>
        Material RegisterOwnedMaterial(Material m)
        {
            stageOwnedMats.Add(m);
            ActiveStageMaterialCount++;
            return m;
        }

        /// <summary>
        /// Owned meshes are destroyed by DisposeStage.
        /// </summary>
        Mesh RegisterOwnedMesh(Mesh m)
        {
            stageOwnedMeshes.Add(m);
            return m;
        }

        /// <summary>
        /// Generates a 256×256 tileable ground texture with mipmaps on the CPU. It mixes three
        /// octaves of value noise, with periods 6, 18 and 56 weighted 0.55, 0.30 and 0.15, plus
        /// grain for each texel, between two earth tones.
        /// </summary>
        static Texture2D BuildProceduralGroundTexture()
        {
            float Hash2(int ix, int iy, int period, uint seed)
            {
                // Lattice coordinates wrap by period using a positive modulo, so −1 with period 6
                // becomes 5. This wrap is what makes each octave tile.
                ix = (ix % period + period) % period;
                iy = (iy % period + period) % period;
                unchecked
                {
                    uint h = ((uint)ix * 374761393u + (uint)iy * 668265263u) ^ seed;
                    h = (h ^ (h >> 13)) * 1274126177u;
                    return ((h ^ (h >> 16)) & 0xFFFFu) / 65535f;
                }
            }
            // Tileable lattice value noise with smoothstep interpolation.
            float ValueNoise(float u, float v, int period, uint seed)
            {
                float fu = u * period, fv = v * period;
                int ix0 = Mathf.FloorToInt(fu), iy0 = Mathf.FloorToInt(fv);
                float fx = fu - ix0, fy = fv - iy0;
                // Smoothstep weights; a fraction of 0.25 gives 0.156.
                fx = fx * fx * (3f - 2f * fx);
                fy = fy * fy * (3f - 2f * fy);
                float a = Mathf.Lerp(Hash2(ix0, iy0, period, seed), Hash2(ix0 + 1, iy0, period, seed), fx);
                float b = Mathf.Lerp(Hash2(ix0, iy0 + 1, period, seed), Hash2(ix0 + 1, iy0 + 1, period, seed), fx);
                return Mathf.Lerp(a, b, fy);
            }
            var t = new Texture2D(256, 256, TextureFormat.RGBA32, true, false)
            { name = "DogLabGroundTex", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
              hideFlags = HideFlags.DontSave };
            var pixels = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Continuous toroidal UV — every octave tiles seamlessly across the wraparound.
                    float u = x / 256f;
                    float v = y / 256f;
                    // Each period divides the 0..1 uv range evenly, so the octaves repeat without
                    // seams. The grain hash wraps at 256 on pixel coordinates.
                    float coarse = ValueNoise(u, v, 6, 0x11A3u);
                    float mid = ValueNoise(u, v, 18, 0x7F4Bu);
                    float fine = ValueNoise(u, v, 56, 0xC921u);
                    float rawGrain = Hash2(x, y, 256, 0x91E7u);
                    float dirt = Mathf.Clamp01(coarse * 0.55f + mid * 0.30f + fine * 0.15f);
                    // Fine speckle from the fine octave plus per-texel grain.
                    float grain = (fine - 0.5f) * 0.055f + (rawGrain - 0.5f) * 0.03f;
                    // Dirt 0 gives the lighter tone (0.45, 0.39, 0.28) and dirt 1 the greener tone
                    // (0.34, 0.45, 0.24). Both are shifted by grain, with blue getting 0.7 of it,
                    // and then clamped.
                    float r = Mathf.Lerp(0.45f, 0.34f, dirt) + grain;
                    float g = Mathf.Lerp(0.39f, 0.45f, dirt) + grain;
                    float b = Mathf.Lerp(0.28f, 0.24f, dirt) + grain * 0.7f;
                    pixels[y * 256 + x] = (Color32)new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
                }
            t.SetPixels32(pixels);
            // Apply(true, false) builds the mipmaps and keeps the texture readable.
            t.Apply(true, false);
            return t;
        }

        /// <summary>
        /// Walks depth-first over all children, inactive ones included.
        /// </summary>
        static void SetLayerRecursive(Transform t, int layer)
        {
            if (t == null) return;
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++) SetLayerRecursive(t.GetChild(i), layer);
        }

        /// <summary>
        /// In play mode, Destroy defers removal to the end of the frame. Outside play mode,
        /// DestroyImmediate is needed.
        /// </summary>
        static void DestroyObj(UnityEngine.Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        /// <summary>
        /// Result of MeasureBodyGroundContactForTest. Gaps are in millimetres above the analytic
        /// ground and are negative below it.
        /// </summary>
        public struct BodyGroundSample
        {
            public float MinGapMm;        // deepest vertex gap across body, fur and lid meshes (LOD0)
            public string DeepestBone;
            public string DeepestMesh;
            public Vector3 DeepestWorld;
            public float[] PawGapsMm;     // [l_front, r_front, l_hind, r_hind]
        }

        /// <summary>
        /// Dry values captured when a clone is made, so ApplyWetCoat can lerp from them. ColorProp
        /// and RoughProp name whichever property the shader has and are null when it has neither.
        /// </summary>
        struct ClonedMatRecord
        {
            public Material Material;
            public bool IsFur;
            public Color BaseColor;
            public string ColorProp;
            public float BaseRoughness;
            public string RoughProp;
            public bool RoughIsSmoothness;
            public float BaseGravity;
            public float BaseThickness;
            public Color CoatBase;
            public Color CoatWhite;
        }

        DogLabCatalog catalog;
        Func<string, AnimalModel?> modelLookup;
        ModelLibrary loadedLibrary;
        Transform dogHolder;
        Camera view;
        Light keyLight;
        Light fillLight;
        RenderTexture texture;
        Material backdropMat;
        Material groundMat;
        Material contactShadowMat;
        Material weatherMat;
        Mesh backdropMesh;
        Mesh groundMesh;
        Mesh contactShadowMesh;
        Mesh weatherMesh;
        MeshFilter groundFilter;
        Transform contactShadowTransform;
        Renderer weatherRenderer;
        /// <summary>
        /// Level plinth buffers, reused on every rebuild. plinthTris keeps the fixed topology so it
        /// can be restored after steps.
        /// </summary>
        Vector3[] plinthVerts;
        Vector3[] plinthNormals;
        Vector2[] plinthUvs;
        int[] plinthTris;
        Vector3[] stepVerts;
        Vector3[] stepNormals;
        Vector2[] stepUvs;
        int[] stepTris;
        /// <summary>
        /// True while the ground mesh holds the two-submesh steps grid and the renderer uses both
        /// materials.
        /// </summary>
        bool groundIsSteps;
        Material riserMat;
        MeshRenderer groundRenderer;
        int[] riserTris;
        Material[] stepsMats;
        Vector3[] shadowVerts;
        bool shadowDraped;
        Vector3[] weatherVerts;
        Color32[] weatherColors;
        int[] weatherTris;
        Vector3[] weatherSeeds;
        DogVisual activeDog;
        DogLabBreedInfo activeBreed;
        DogLabMotionInfo activeMotion;
        DogLabLighting lighting;
        DogLabWeather weather;
        DogLabGround groundMode;
        DogLabExpression expression;
        bool paused;
        float motionTime;
        float weatherTime;
        /// <summary>
        /// How far the dog has been commanded forward along stage +z since its breed was shown.
        /// Camera aim, plinth, steps and weather all follow it.
        /// </summary>
        float travelZ;
        /// <summary>
        /// The z where the treadmill ramp is zero and the step flight is anchored. It changes on
        /// ground, motion and treadmill re-anchor events.
        /// </summary>
        float groundAnchorZ;
        float poseBlend;
        Vector3 restBodyOffset;
        Vector3 restHeadOffset;
        bool restMeasured;
        /// <summary>
        /// Easing state for SteadyAim; aimFresh or a snap resets it.
        /// </summary>
        Vector3 aimOffset;
        Vector3 aimOffsetVel;
        float aimGround;
        float aimGroundVel;
        Vector3 aim;

        readonly List<(Camera, int)> hidden = new();
        readonly List<ClonedMatRecord> dogClonedMats = new();
        readonly List<Material> stageOwnedMats = new();
        readonly List<Mesh> stageOwnedMeshes = new();
        readonly List<Texture> stageOwnedTextures = new();
        Camera[] cameraScratch = new Camera[16];
        /// <summary>
        /// Scratch rows for UpdateStepsGround, the same length as StepRowsMax.
        /// </summary>
        readonly float[] stepRowZ = new float[StepRowsMax];
        readonly float[] restFootAboveGround = new float[4];

        /// <summary>
        /// Default texture size until SetViewSize is called.
        /// </summary>
        Vector2Int wantedSize = new(960, 720);
        string presetId = "full";
        float speed = 1f;
        bool initialized, disposed, plinthDirty = true;
        /// <summary>
        /// NaN makes the first UpdateGroundPlinth build the mesh no matter where the dog is.
        /// </summary>
        float lastPlinthCenterZ = float.NaN;

        /// <summary>
        /// Current and target camera values, starting at the full preset's yaw and pitch until a
        /// breed is framed.
        /// </summary>
        float yawDeg = -34f, targetYawDeg = -34f;
        float pitchDeg = 10f, targetPitchDeg = 10f;
        float distance = 2f, targetDistance = 2f;
        float heightOffset = 0.28f, targetHeightOffset = 0.28f;
        float yawVel, pitchVel, distVel, heightVel;
        /// <summary>
        /// cameraImmediate asks the next UpdateCameraPose to snap, and aimFresh asks the next
        /// SteadyAim to jump.
        /// </summary>
        bool cameraImmediate = true;
        bool aimFresh = true;

        readonly DogLabSnapshot snapshot = new DogLabSnapshot();
    }
}
