/*
 * Register subscribes one handler to URP's beginCameraRendering, and that handler overwrites two
 * shader globals for each camera, so each draw reads the values of the camera rendering at that
 * moment.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.UI;

namespace Torlavex.Live
{
    /// Publishes the per-render-camera constants the fence's blend depends on
    /// as shader globals, once per camera, before that camera renders: its
    /// position and the view angle covered by one pixel. Only game and scene
    /// view cameras publish them. FixedCanvas's presenter camera and
    /// FollowPortrait's camera are skipped.
    public static class FenceView
    {
        /// <summary>
        /// Guards Register so repeated calls add only one handler; it is never reset.
        /// </summary>
        private static bool registered;

        private static readonly int CameraId = Shader.PropertyToID("_FenceCameraPos");
        private static readonly int PixelId = Shader.PropertyToID("_FencePixelAngle");

        public static void Register()
        {
            if (registered) return;
            registered = true;
            RenderPipelineManager.beginCameraRendering += (_, camera) =>
            {
                if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView) return;
                if (FixedCanvas.IsPresenter(camera) || FollowPortrait.Owns(camera)) return;
                Shader.SetGlobalVector(CameraId, camera.transform.position);
                // Max keeps the division finite when pixelHeight is 0.
                int pixelHeight = Mathf.Max(1, camera.pixelHeight);
                // Example: fieldOfView 60 and 1080 pixels give 2·tan(30°)/1080 ≈ 1.1547/1080 ≈
                // 0.00107 per pixel.
                Shader.SetGlobalFloat(PixelId,
                    2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / pixelHeight);
            };
        }
    }
}
