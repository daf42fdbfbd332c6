/*
 * Renders single stills through a disabled copy of the main camera and keeps track of the main
 * camera's motion through a URP end-of-camera hook. Create builds the copy. Take waits until the
 * main camera has stood still for QuietSeconds, or until a deadline passes. It then calls
 * Schedule, waits for the end of the frame and calls Render. Render checks that the main camera
 * has already drawn this frame, then temporarily swaps in the shot's shadow distance, cascade
 * count, cloud steps and ambient-occlusion range, renders once, and restores the settings in a
 * finally block. Current is non-null only during that render, so other render code can use IsShot
 * and IsViewer to tell the shot apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Torlavex.Play;
using Torlavex.Vegetation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using static VolumetricCloudsURP;
using Debug = UnityEngine.Debug;

namespace Torlavex.World
{
    // A separate camera that renders single stills of the main camera's view.
    public static class ShotCamera
    {
        // How long the main camera must stand still before a shot is taken.
        public const float QuietSeconds = 0.5f;

        // The main camera's last rendered pose and when it last changed.
        private static Vector3 mainPosition;
        private static Quaternion mainRotation;
        /// <summary>
        /// Unscaled time, so pausing or slowing the game does not stretch the wait for stillness.
        /// </summary>
        private static float mainStillSince;

        public static Camera Current { get; private set; }

        // The frame reserved for the shot (-1: none).
        public static int ShotFrame { get; private set; } = -1;
        /// <summary>
        /// True only during the frame in which Schedule was last called.
        /// </summary>
        public static bool InShotFrame => ShotFrame == Time.frameCount;

        public static bool IsShot(Camera camera) => camera != null && camera == Current;

        // The main camera, and the shot camera while it renders.
        public static bool IsViewer(Camera camera) => camera != null && (camera == Camera.main || camera == Current);
        /// <summary>
        /// Set in the finally block of Render, so it also records a render that threw.
        /// </summary>
        public static double LastRenderMs { get; private set; }

        public static IReadOnlyList<Camera> Cameras => cameras;
        private static readonly List<Camera> cameras = new();
        /// <summary>
        /// Until the main camera first draws, this counts from time zero.
        /// </summary>
        public static float MainStillSeconds => Time.unscaledTime - mainStillSince;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Hook()
        {
            // Removing before adding keeps a single subscription when this runs again without a
            // domain reload; the resets below clear state left over from a previous play session.
            RenderPipelineManager.endCameraRendering -= AfterCamera;
            RenderPipelineManager.endCameraRendering += AfterCamera;
            Current = null;
            ShotFrame = -1;
            mainDrawnFrame = -1;
            cameras.Clear();
        }

        private static int mainDrawnFrame = -1;

        // After the main camera has rendered: note the frame and whether it moved.
        private static void AfterCamera(ScriptableRenderContext context, Camera camera)
        {
            // Only the main game camera counts; the shot camera is untagged, so it is never
            // Camera.main and its renders do not change the pose or the drawn frame.
            if (camera == null || camera.cameraType != CameraType.Game || camera != Camera.main) return;
            mainDrawnFrame = Time.frameCount;

            Transform pose = camera.transform;
            // Any change in pose restarts the stillness clock; Unity's == on these types tolerates
            // tiny float noise.
            if (pose.position != mainPosition || pose.rotation != mainRotation)
            {
                mainPosition = pose.position;
                mainRotation = pose.rotation;
                mainStillSince = Time.unscaledTime;
            }
        }

        // A disabled copy of the main camera with the same URP settings.
        public static Camera Create(Camera main, string name = "Shot camera")
        {
            if (main == null) throw new ArgumentNullException(nameof(main));
            Camera shot = new GameObject(name).AddComponent<Camera>();
            shot.CopyFrom(main);
            shot.enabled = false;                 // renders only when told to
            shot.tag = "Untagged";                // stay out of gameplay FindWithTag
            var addData = shot.GetUniversalAdditionalCameraData();
            var gameData = main.GetUniversalAdditionalCameraData();
            addData.renderPostProcessing = gameData.renderPostProcessing;
            addData.renderShadows = gameData.renderShadows;
            addData.requiresDepthOption = gameData.requiresDepthOption;
            addData.requiresColorOption = gameData.requiresColorOption;
            addData.volumeLayerMask = gameData.volumeLayerMask;
            // Volumes are evaluated from the shot camera's own transform rather than the main
            // camera's.
            addData.volumeTrigger = shot.transform;
            addData.stopNaN = gameData.stopNaN;
            addData.dithering = gameData.dithering;
            // Antialiasing is always SMAA High for shots, whatever the main camera uses.
            addData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            addData.antialiasingQuality = AntialiasingQuality.High;
            // Destroyed cameras compare equal to null in Unity, so they are dropped from the list
            // before the new one is added.
            cameras.RemoveAll(c => c == null);
            cameras.Add(shot);
            return shot;
        }

        // A throw-away frame into a small temporary target, so shaders and
        // materials the shot touches are ready before a real shot.
        public static IEnumerator Warm(Camera camera)
        {
            RenderTexture tiny = RenderTexture.GetTemporary(64, 36, 24, UnityEngine.RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture target = camera.targetTexture;
            // The camera draws into the small target for the warm-up only; its own target is put
            // back afterwards, even when Render refuses and returns false.
            camera.targetTexture = HdrCapture.For(tiny);
            Schedule();
            yield return new WaitForEndOfFrame();
            var watch = Stopwatch.StartNew();
            Render(camera);                       // the frame is scheduled, so plants draw once
            Debug.Log($"Shot camera: {camera.name} warmed in {watch.Elapsed.TotalMilliseconds:F0} ms.");
            camera.targetTexture = target;
            RenderTexture.ReleaseTemporary(tiny);
        }

        // Waits until the main camera has stood still for QuietSeconds, or
        // until latestSeconds have passed, then renders at the end of the frame.
        public static IEnumerator Take(Camera camera, float latestSeconds = 0)
        {
            // With latestSeconds 0 the deadline is now, the loop is skipped and the shot is taken
            // at the end of this frame. With latestSeconds 3 and a camera that keeps moving, the
            // shot is taken after 3 s anyway.
            float deadline = Time.unscaledTime + latestSeconds;
            while (Time.unscaledTime < deadline && MainStillSeconds < QuietSeconds) yield return null;
            Schedule();
            yield return new WaitForEndOfFrame();
            Render(camera);
        }

        public static void Schedule() => ShotFrame = Time.frameCount;
        public static void Unschedule() => ShotFrame = -1;

        /// <summary>
        /// In a batch-mode player the main camera does not draw by itself, so the drawn-this-frame
        /// check below only applies in the editor and in normal players.
        /// </summary>
        private static bool MainDrawsByItself => Application.isEditor || !Application.isBatchMode;

        // Renders one frame through the shot camera with the shot's shadow
        // budget and cloud steps, restoring the pipeline settings afterwards.
        public static bool Render(Camera camera)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            Camera main = Camera.main;
            // Rendering before the main camera has drawn this frame is refused with false, and
            // nothing is changed.
            if (MainDrawsByItself && main != null && main.isActiveAndEnabled && mainDrawnFrame != Time.frameCount)
            {
                Debug.LogError($"Shot camera: {camera.name} must render after the main camera has drawn frame {Time.frameCount} (WaitForEndOfFrame).");
                return false;
            }
            // Warned once per session only.
            if (!InShotFrame && !warnedUnscheduled)
            {
                warnedUnscheduled = true;
                Debug.LogWarning("Shot camera: a shot rendered in a frame not scheduled for it (ShotCamera.Schedule): plants draw twice in it.");
            }
            var watch = Stopwatch.StartNew();
            Current = camera;
            VolumetricCloudsPass.ShotCamera = camera;
            VolumetricCloudsPass.ShotStepScale = CloudSteps;
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // The zero values are placeholders; they are never written back, because restoring
            // also requires a pipeline.
            var (shadowDistance, shadowCascades) = pipeline != null
                ? (pipeline.shadowDistance, pipeline.shadowCascadeCount)
                : (0f, 0);
            // Saved before any change so that the finally block can restore it even if Update or
            // the render throws.
            var ambientOcclusion = AmbientOcclusionRange.Save();
            try
            {
                if (pipeline != null) ApplyShadowBudget(pipeline);
                AmbientOcclusionRange.Update(camera);
                VegetationRenderer.QueueShot(camera);
                camera.Render();                          // one frame, at the camera's full pixel size
            }
            finally
            {
                // Everything is restored here, whether the render succeeded or threw;
                // ShotStepScale is left as it was set.
                Current = null;
                VolumetricCloudsPass.ShotCamera = null;
                if (pipeline != null)
                {
                    pipeline.shadowDistance = shadowDistance;
                    pipeline.shadowCascadeCount = shadowCascades;
                }
                AmbientOcclusionRange.Restore(ambientOcclusion);
                LastRenderMs = watch.Elapsed.TotalMilliseconds;
            }
            return true;
        }

        private static bool warnedUnscheduled;

        // Launch-argument overrides for the shot's shadows and cloud steps.
        public static float ShadowScale = ParseFloat("-shotShadowScale", 1);
        /// <summary>
        /// The default of 0 is outside 1 .. 4, so the pipeline's own cascade count is kept.
        /// </summary>
        public static int Cascades = (int)ParseFloat("-shotCascades", 0);
        /// <summary>
        /// Truncated and then clamped: "-shotCloudSteps 40" gives 16, and "2.7" gives 2.
        /// </summary>
        public static int CloudSteps = Mathf.Clamp((int)ParseFloat("-shotCloudSteps", 4), 1, 16);

        private static float ParseFloat(string name, float fallback) =>
            float.TryParse(LaunchArguments.Value(name), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

        // Shadow distance scaled by ShadowScale (0.05 .. 1); Cascades of 1 to 4
        // overrides the cascade count.
        private static void ApplyShadowBudget(UniversalRenderPipelineAsset pipeline)
        {
            // The scale is clamped to 0.05 .. 1: a ShadowScale of 0.5 halves the distance, and 0
            // or a negative value gives 5% of it.
            pipeline.shadowDistance = EyeLevelShadows.FarDistance * EyeLevelShadows.DistanceScale * Mathf.Clamp(ShadowScale, 0.05f, 1);
            if (Cascades is >= 1 and <= 4) pipeline.shadowCascadeCount = Cascades;
        }
    }
}
