/*
 * The zoom sweep (-zoomSweepTest): the camera moves from the nearest zoom to the farthest over
 * the report point and then over each patch. Every view is rendered four times at zoomSweepWidth
 * by zoomSweepHeight (the full stack, without haze, also without grass, also without plants), the
 * patches on screen are measured, and the samples go to ZoomSweepVerdicts and ZoomSweepWrite.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Grass;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Waits up to 240 s of real time for the world, site and camera controller, then freezes
        /// animals. It sweeps the report point and then each patch, and restores the aspect and the
        /// old framing. It judges the samples and writes files only when CaptureDirectory is set. A
        /// failed load stops before the freeze, so there is nothing to undo.
        /// </summary>
        IEnumerator ZoomSweepTest()
        {
            float giveUp = Time.realtimeSinceStartup + 240f;
            while ((bootstrap.View?.World == null || bootstrap.Site == null || bootstrap.CameraController == null) && Time.realtimeSinceStartup < giveUp)
            {
                yield return null;
            }
            bool loaded = bootstrap.View?.World != null && bootstrap.Site != null && bootstrap.CameraController != null;
            Check(loaded, "zoom sweep: the site and its camera loaded");
            if (!loaded)
            {
                yield break;
            }
            yield return SetAnimalsFrozen(true, "zoom sweep");
            // Mobile gives 60 report views and 30 per patch; other tiers give 120 and 60.
            int reportViews = QualityTier.Current == QualityTier.Tier.Mobile ? 60 : 120, patchViews = reportViews / 2;
            zoomSweepConfiguration = ZoomSweepConfiguration(QualityTier.Current, QualitySettings.names[QualitySettings.GetQualityLevel()],
                zoomSweepWidth, zoomSweepHeight, reportViews, patchViews);
            SiteCameraController controller = bootstrap.CameraController;
            Camera camera = controller.GetComponent<Camera>();
            Vector3 oldTarget = controller.Target;
            float oldDistance = controller.Distance, pitch = controller.Pitch, yaw = controller.Yaw;
            // Ceiling is the farthest distance any sweep reaches.
            float hour = ZoomSweepHour, far = controller.Ceiling;
            // Projection and renders share the capture's proportions until the end.
            camera.aspect = (float)zoomSweepWidth / zoomSweepHeight;

            // The patches lie around the report point; outward runs from it toward the camera.
            Vector2 report = ZoomSweepReportTarget;
            // This framing only fixes the camera position, whose ground direction from the report
            // point orients the patches.
            controller.Frame(GroundPoint(report.x, report.y), 60f, pitch, yaw);
            (float cx, float cz) = SiteFrame.FromUnity(camera.transform.position);
            List<ZoomPatch> patches = ZoomSweepPatches(report, (new Vector2(cx, cz) - report).normalized);
            var kinds = ZoomSweepKinds(report);
            // Lookup from an 8-bit channel to its linear value, so measures average linear light.
            // For example, 255 maps to 1.
            float[] linear = Enumerable.Range(0, 256).Select(v => Mathf.GammaToLinearSpace(v / 255f)).ToArray();
            List<ZoomSample> samples = new List<ZoomSample>();
            JArray kindRows = new JArray(), viewRows = new JArray();
            // Found once; the same renderers are hidden and shown again in every view.
            GrassRenderer[] grass = Object.FindObjectsByType<GrassRenderer>(FindObjectsSortMode.None);
            // The product has no haze switch: the style's haze amount is set to 0 (the far haze
            // and the volume fog stay as they are).
            ArtStyle style = ArtStyle.Current;
            float hazeAmount = style.HazeAmount;

            // The report sweep runs first, then each patch except hillside, whose samples come
            // from the report sweep.
            foreach (string sweep in new[] { "report" }.Concat(ZoomSweepPatchNames.Where(n => n != "hillside")))
            {
                Vector3? centre = sweep == "report" ? GroundPoint(report.x, report.y) : patches.FirstOrDefault(p => p.name == sweep)?.centre;
                if (centre == null)
                {
                    Debug.Log($"SelfTest: zoom sweep: the site has no {sweep} patch; its sweep is skipped.");
                    continue;
                }
                int views = sweep == "report" ? reportViews : patchViews;
                for (int view = 0; view < views; view++)
                {
                    // Even steps in the log of the distance, nearest zoom to farthest.
                    float distance = SiteCameraController.MinDistance * Mathf.Pow(far / SiteCameraController.MinDistance, view / (views - 1f));
                    controller.Frame(centre.Value, distance, pitch, yaw);
                    // The hour is set again in each view, so every render shares one light.
                    if (bootstrap.Lighting != null)
                    {
                        bootstrap.Lighting.SetHour(hour);
                        bootstrap.Lighting.Apply();
                    }
                    // Two frames pass after reframing before the first capture.
                    yield return Frames(2);
                    Color32[] full = ZoomSweepFrame(camera);
                    // Each later render removes one more layer: haze, then grass, then plants.
                    // Differences between neighbouring renders isolate one layer, which
                    // ZoomSweepLayersOf relies on.
                    style.HazeAmount = 0f;
                    bootstrap.Lighting?.Apply();
                    yield return Frames(1);
                    Color32[] noHaze = ZoomSweepFrame(camera);
                    foreach (GrassRenderer g in grass) g.Hidden = true;
                    yield return Frames(1);
                    Color32[] noGrass = ZoomSweepFrame(camera);
                    VegetationRenderer.SkipMainDraws = true;
                    yield return Frames(1);
                    Color32[] ground = ZoomSweepFrame(camera);
                    // Everything is restored before measuring, so the next view's full render has
                    // all layers again.
                    VegetationRenderer.SkipMainDraws = false;
                    foreach (GrassRenderer g in grass) g.Hidden = false;
                    style.HazeAmount = hazeAmount;
                    bootstrap.Lighting?.Apply();

                    // Exposure is stored with each sample so the verdicts can divide it out when
                    // splitting a step among layers.
                    float exposure = bootstrap.Lighting != null ? bootstrap.Lighting.Exposure : 1f;
                    foreach (ZoomPatch patch in patches)
                    {
                        // A patch that cannot be placed on screen, or that covers no pixel, gets
                        // no sample in this view. This leaves a gap in its view indices, and the
                        // step check never compares across such a gap.
                        if (!ZoomSweepScreen(camera, patch.outline, out Vector2[] polygon)) continue;
                        // Only these calls request the ground outlier share that the one-surface
                        // check reads.
                        ZoomMeasure measure = ZoomSweepMeasure(polygon, linear, full, noHaze, noGrass, ground, true);
                        if (measure.pixels == 0) continue;
                        samples.Add(new ZoomSample { sweep = sweep, patch = patch.name, view = view, cameraDistance = distance,
                            patchDistance = Vector3.Distance(camera.transform.position, patch.centre), exposure = exposure, measure = measure });
                    }
                    // Kind profiles come only from the report sweep, whose records the kind checks
                    // read.
                    if (sweep == "report")
                    {
                        kindRows.Add(ZoomSweepKindProfile(view, distance, camera, kinds, linear, full, noHaze, ground));
                    }
                    viewRows.Add(new JObject { ["sweep"] = sweep, ["view"] = view, ["distance"] = distance, ["exposure"] = exposure });
                }
            }

            camera.ResetAspect();
            // The original pitch and yaw were never changed, so only the target and distance need
            // restoring.
            controller.Frame(oldTarget, oldDistance, pitch, yaw);
            ZoomSweepVerdicts(patches, samples, kindRows);
            if (CaptureDirectory != null)
            {
                Directory.CreateDirectory(CaptureDirectory);
                ZoomSweepWrite(patches, samples, kindRows, viewRows);
            }
            yield return SetAnimalsFrozen(false, "zoom sweep");
        }

        // One render at the sweep's size, read back bottom row first.
        Color32[] ZoomSweepFrame(Camera camera)
        {
            // The camera's target and the active texture are saved here and restored below, so the
            // capture leaves the normal render path as it was.
            RenderTexture previous = camera.targetTexture, active = RenderTexture.active;
            // A temporary 24-bit-depth texture is taken for each capture and released after
            // readback, giving four per view.
            RenderTexture target = RenderTexture.GetTemporary(zoomSweepWidth, zoomSweepHeight, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
            VegetationRenderer.QueueAll(camera);
            camera.Render();
            camera.targetTexture = previous;
            // RGB24 drops alpha. The texture is destroyed once its pixels are copied, so none
            // outlive the call.
            Texture2D read = new Texture2D(zoomSweepWidth, zoomSweepHeight, TextureFormat.RGB24, false);
            RenderTexture.active = target;
            read.ReadPixels(new Rect(0, 0, zoomSweepWidth, zoomSweepHeight), 0, 0);
            read.Apply();
            RenderTexture.active = active;
            RenderTexture.ReleaseTemporary(target);
            Color32[] pixels = read.GetPixels32();
            Destroy(read);
            return pixels;
        }
    }
}
