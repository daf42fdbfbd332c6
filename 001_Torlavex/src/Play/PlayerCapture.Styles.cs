/*
 * Renders still images of fixed reference views and of the site's named camera shots, once per
 * requested visual style and once per output size, and writes a PNG for each. After each still it
 * times a run of synced renders and adds a row to a spreadsheet. CaptureStyles is the coroutine
 * that runs all of this. It parses the styles, sizes and shots, then for each size points the
 * camera at an off-screen target and applies the render scale. It then takes every view through
 * posing, settling, per-style capture and timing. Beside it sit fixed view tables and small
 * helpers for animal camera placement, a hen motion track, planting and plant checks, and number
 * parsing and easing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Grass;
using Torlavex.Ground;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    /// Given several styles it renders one capture per style into the session output folder for each view and size:
    /// the views are the reference coordinates and the site's named camera shots. -captureSizes repeats the set at each WxH;
    /// styles.csv records render scale and a synced render cost beside the views.
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine: each yield hands control back for one engine frame, so streaming
        /// and temporal effects advance between the explicit Render calls. The style active at
        /// launch is restored only if the coroutine runs to the end.
        /// </summary>
        private IEnumerator CaptureStyles(string styleList, Camera camera, string output)
        {
            // Parse returns indices into ArtStyle.All. An empty result stops the capture before
            // the camera or the pipeline is touched.
            int[] styles = ArtStyle.Parse(styleList);
            if (styles.Length == 0) { Debug.LogError("Capture: -captureStyles " + styleList + " names no style. Use " + ArtStyle.Ids + " or all."); yield break; }
            foreach (int index in styles) Debug.Log("Capture: style " + ArtStyle.All[index].Describe());
            // Without -captureSizes the size falls back to -captureWidth×-captureHeight, or
            // 1920×1080 when those are absent. A non-numeric width or height throws here.
            List<(string name, int width, int height)> sizes = ParseSizes(Argument("-captureSizes"),
                int.Parse(Argument("-captureWidth") ?? "1920"), int.Parse(Argument("-captureHeight") ?? "1080"));
            // Unparsable or missing values give 20 timed frames, and negative ones clamp to 0.
            // With 0, the three warm-up renders still run but no samples are kept, so median and
            // p90 are written as 0.
            int timing = int.TryParse(Argument("-captureStyleTiming"), out int frames) ? Mathf.Max(0, frames) : 20;
            var controller = bootstrap.CameraController;
            // Empty when -captureShots is absent, so only the reference views are captured.
            List<SiteShots.Shot> shots = ShotsNamed(Argument("-captureShots"));
            List<(string name, float east, float north, float height, float lookEast, float lookNorth)> views =
                ReferenceViews.All(Argument("-captureFocus"), Argument("-captureOnly"));
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // The column order here must match the format string used for each row further down.
            var csv = new StringBuilder("view,size,width,height,style,renderScale,medianMs,p90Ms\n");
            // A 1×1 readback after each timed render makes the CPU wait for the GPU, so the
            // measured time includes GPU work.
            var pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // Saved so the launch style can be restored after every size and view has been
            // captured.
            int startStyle = ArtStyle.Index;
            foreach ((string sizeName, int width, int height) in sizes)
            {
                // A new colour target with a 24-bit depth buffer is made for each size and
                // released at the end of that size's pass.
                var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                var readback = new Texture2D(width, height, TextureFormat.RGB24, false);
                // The camera draws into whatever HdrCapture.For returns, while pixels are always
                // read back from target.
                camera.targetTexture = HdrCapture.For(target);
                // The aspect ratio follows the output size; for example, 1920×1080 gives about
                // 1.778.
                camera.aspect = width / (float)height;
                CaptureRenderScale(width, height, sizeName);

                // Each entry pairs an output name with a closure that poses the camera. Reference
                // views are framed 4 units above the ground height at their east/north position.
                var work = new List<(string name, System.Action pose)>();
                foreach ((string name, float east, float north, float hgt, float lookEast, float lookNorth) in views)
                    work.Add((name, () => controller.Frame(SiteFrame.ToUnity(east, bootstrap.GroundY(east, north) + 4f, north),
                        hgt, lookEast, lookNorth)));
                // Shots are posed through ShotView, using the ground-height lookup for placement.
                foreach (SiteShots.Shot shot in shots)
                    work.Add((shot.id, () => ShotView.For(controller).Show(shot, bootstrap.GroundY)));
                foreach ((string viewName, System.Action pose) in work)
                {
                    // The pose has to be applied before SettleView, so that settling and the
                    // two-second warm-up happen at the new camera position.
                    pose();
                    yield return SettleView(camera);
                    // Keeps rendering for two real-time seconds, with vegetation queued for this
                    // camera, before any style is applied.
                    float settled = Time.realtimeSinceStartup + 2f;
                    while (Time.realtimeSinceStartup < settled)
                    {
                        Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render(); yield return null;
                    }
                    foreach (int index in styles)
                    {
                        // After switching style, three frames are rendered and yielded before
                        // exposure settling begins.
                        ArtStyle.Set(index);
                        for (int i = 0; i < 3; i++)
                        {
                            Surroundings.QueueAll(); VegetationRenderer.QueueAll(null); camera.Render(); yield return null;
                        }
                        yield return ExposureSettle.Until(camera, null);
                        // This final render is the frame that goes into the PNG. ReadPixels copies
                        // from RenderTexture.active, which is why target is made active first.
                        Surroundings.QueueAll(); VegetationRenderer.QueueAll(null); camera.Render();
                        RenderTexture.active = target;
                        readback.ReadPixels(new Rect(0, 0, width, height), 0, 0); readback.Apply();
                        string style = ArtStyle.All[index].Id;
                        // File names take the form view-style-size.png, so two views or shots with
                        // the same name overwrite each other's files.
                        File.WriteAllBytes(Path.Combine(output, viewName + "-" + style + "-" + sizeName + ".png"), readback.EncodeToPNG());
                        var times = new List<double>();
                        // Runs timing + 3 renders and discards the first three; for example, a
                        // timing of 20 gives 23 renders and 20 samples.
                        for (int i = 0; i < timing + 3; i++)
                        {
                            double t0 = Time.realtimeSinceStartupAsDouble;
                            Surroundings.QueueAll(); VegetationRenderer.QueueAll(camera); camera.Render();
                            RenderTexture.active = target; pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0); pixel.Apply();
                            if (i >= 3) times.Add((Time.realtimeSinceStartupAsDouble - t0) * 1000.0);
                            yield return null;
                        }
                        times.Sort();
                        // After sorting, the median index is Count/2 and the p90 index is
                        // min(Count-1, (int)(Count*0.9)). With 20 samples these are times[10] and
                        // times[18].
                        double median = times.Count > 0 ? times[times.Count / 2] : 0, p90 = times.Count > 0 ? times[Mathf.Min(times.Count - 1, (int)(times.Count * 0.9))] : 0;
                        // Invariant culture keeps decimal points as dots, so they never clash with
                        // the comma separators. The render scale column is blank-safe: it reads 1
                        // when no URP asset is active.
                        csv.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6},{7}\n",
                            viewName, sizeName, width, height, style, (pipeline != null ? pipeline.renderScale : 1f).ToString("0.000", CultureInfo.InvariantCulture), TwoPlaces(median), TwoPlaces(p90)));
                        Debug.Log("Captured " + viewName + "-" + style + "-" + sizeName + ": synced render median " + TwoPlaces(median) + " ms, 90th percentile " + TwoPlaces(p90) + " ms.");
                    }
                    // After a shot has been shown, the shot view is left and the controller is
                    // disabled before the next pose.
                    if (ShotView.For(controller).Current != null) { ShotView.For(controller).Leave(); controller.enabled = false; }
                }
                // The target is detached from RenderTexture.active and from the camera before it
                // is released.
                RenderTexture.active = null;
                camera.targetTexture = null;
                target.Release();
                Destroy(readback);
            }
            Destroy(pixel);
            ArtStyle.Set(startStyle);  // hand the session back in the style it was launched in
            // The CSV is written only once, after all sizes have finished, so a run stopped part
            // way leaves no styles.csv.
            File.WriteAllText(Path.Combine(output, "styles.csv"), csv.ToString());
            // The view count adds the reference views and the shots together.
            Debug.Log(string.Format("Capture: styles done ({0} styles, {1} sizes, {2} views).", styles.Length, sizes.Count, views.Count + shots.Count));
        }

        /// Applies the render scale for the capture size and reports the resulting world buffer in the log,
        /// so a captured device picture names the combination it was rendered at.
        private static void CaptureRenderScale(int width, int height, string sizeName = null)
        {
            // When the active pipeline is not URP, nothing is changed and nothing is logged.
            var pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipeline == null) return;
            // The mobile tier derives its scale from QualityTier.RenderScale with a base of 1 and
            // the full size. Other tiers take FixedCanvas.RenderScaleFor, which depends on width
            // only.
            pipeline.renderScale = QualityTier.Mobile ? QualityTier.RenderScale(1f, width, height) : FixedCanvas.RenderScaleFor(width);
            TemporalAntialiasing.ApplyPipeline(pipeline);
            // The logged world buffer is the size multiplied by the scale and rounded; for
            // example, 1920×1080 at 0.750 logs 1440×810.
            Debug.Log(string.Format("Capture: size {0} {1}×{2}, render scale {3:0.000} ({4}×",
                sizeName ?? "phone", width, height, pipeline.renderScale, Mathf.RoundToInt(width * pipeline.renderScale))
                + string.Format("{0} world pixels), upscaler {1}, FSR sharpness ", Mathf.RoundToInt(height * pipeline.renderScale), pipeline.upscalingFilter)
                + (pipeline.fsrOverrideSharpness ? pipeline.fsrSharpness.ToString("0.00") : "URP default") + ".");
        }

        /// -captureSizes NAME=WxH[,NAME=WxH…] enumerates output sizes; absent, the single explicit or default -captureWidth×Height capture
        /// runs once under the name "capture". A malformed entry throws.
        private static List<(string name, int width, int height)> ParseSizes(string text, int width, int height)
        {
            var list = new List<(string name, int width, int height)>();
            // A blank or missing list yields exactly one size, named "capture".
            if (string.IsNullOrWhiteSpace(text)) { list.Add(("capture", width, height)); return list; }
            // For example, "phone=1170x2532,desk=1920x1080" yields two sizes in that order.
            foreach (string entry in text.Split(','))
            {
                // An entry with no '=' or with more than one fails. Dimensions split only on a
                // lower-case 'x', and zero or negative values also throw. Names are trimmed, and
                // int.TryParse tolerates spaces around the numbers.
                string[] parts = entry.Split('=');
                string[] dims = parts.Length == 2 ? parts[1].Split('x') : null;
                if (dims != null && dims.Length == 2 && int.TryParse(dims[0], out int w) && int.TryParse(dims[1], out int h) && w > 0 && h > 0)
                    list.Add((parts[0].Trim(), w, h));
                else throw new ArgumentException("-captureSizes: '" + entry + "' is not NAME=WxH.");
            }
            return list;
        }

        /// <summary>
        /// Returns the shots named in a comma list, or every shot for "all". A blank list returns
        /// an empty list without loading the site's shot file.
        /// </summary>
        private List<SiteShots.Shot> ShotsNamed(string list)
        {
            var chosen = new List<SiteShots.Shot>();
            if (string.IsNullOrWhiteSpace(list)) return chosen;
            SiteShots file = SiteShots.Load(bootstrap.Site?.siteId);
            if (file == null) { Debug.LogError("Capture: -captureShots " + list + ": the site " + bootstrap.Site?.siteId + " has no camera shots."); return chosen; }
            // "all" is matched only when it is the whole list; inside a comma list it is treated
            // as a shot id.
            if (list.Trim() == "all") return file.shots.ToList();
            foreach (string id in list.Split(','))
            {
                // Ids are trimmed before matching. Unknown ids are logged and skipped, and an id
                // listed twice is captured twice.
                SiteShots.Shot shot = file.shots.FirstOrDefault(s => s.id == id.Trim());
                if (shot != null) chosen.Add(shot);
                else Debug.LogError("Capture: -captureShots: no shot '" + id + "' on " + bootstrap.Site?.siteId + ".");
            }
            return chosen;
        }

        /// <summary>
        /// Each entry holds a name, an east/north camera position, a height, an east/north look-at
        /// point and a time-of-day value.
        /// </summary>
        private static readonly (string name, float x, float z, float eye, float subjectX, float subjectZ, float subjectEye)[] PhotoViews =
        {
            ("photo1-satellite-oblique", -166, 55, 180, -40, 55, 0), ("photo4-solar-drone", -45, 100, 40, -5, 25, 0),
            ("photo7-solar-ground", -28, 70, 1.7f, -40, 40, 0.5f),
            ("photo3-house-lanai", 3, 23, 1.7f, 8.5f, 4, 2.2f), ("photo5-house-bridge", -22, 34, 7, 8, 4, 2f),
            ("photo6-office-garden", -98, 114, 1.8f, -77, 93, 2f), ("barn-tank", -52, 104, 3.5f, -66, 97, 1.2f),
            ("road-drive", -70, 15, 14, -84, 55, 0), ("pad-makai", -72, 96, 7, -42, 62, 0),
            ("photo8-barn-front", -99, 101, 1.6f, -76, 93, 2.2f),
            ("photo10-barn-drive", -124, 112, 3, -77, 93, 2f), ("photo9-house-deck", 6, 24, 1.6f, 6, 3, 2.5f)
        };
        /// <summary>
        /// Shader property ids are cached once, so later lookups use integers instead of hashing
        /// strings.
        /// </summary>
        private static readonly int WorldToShadowId = Shader.PropertyToID("_MainLightWorldToShadow");
        private static readonly int ShadowmapSizeId = Shader.PropertyToID("_MainLightShadowmapSize");
        private static readonly (string name, float person, float portraitCrop, float faceDownCrop)[] PlayViews =
        {
            ("ground", 60, 0.22f, -1.2f), ("mid", 260, 0.42f, -2.2f), ("overview", 1080, 0.36f, -MathF.PI / 2)
        };
        private static readonly float[] DeadLogHeights = { 0.25f, 0.55f };
        /// <summary>
        /// Progress values run from negative, through zero at "4-over", to positive, in the same
        /// order as the phase names.
        /// </summary>
        private static readonly (string name, float progress)[] JumpPhases =
        {
            ("1-runup", -2.4f), ("2-takeoff", -1.5f), ("3-rising", -0.75f), ("4-over", 0), ("5-falling", 0.75f), ("6-landing", 1.5f), ("7-runout", 2.3f)
        };

        /// Per-site extra stills: named views keyed by site id.
        private static readonly Dictionary<string, SitePhotoView[]> SitePhotoViews = new Dictionary<string, SitePhotoView[]>
        {
            ["ohia-lani"] = new[]
            {
                new SitePhotoView("ol-photo1-pavilion", "ohia-lani-pavilion", -9, 3, 1, 1.5f, -0.5f, 1.6f, 32,
                    new[] { (-1.6f, 2.9f, 1.65f), (0.6f, 4.6f, 1.8f) }),
                new SitePhotoView("ol-pavilion-wide", "ohia-lani-pavilion", -24, 14, 1.6f, 4, -3, 1.5f, 42,
                    new[] { (-2.6f, 1f, 1.7f) }),
                new SitePhotoView("ol-photo2-windbreak", null, 600, 200, 1.6f, 760, 290, 10, 20, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-photo3-slope", null, 420, 240, 1.7f, 700, 330, 6, 34, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-photo6-wide", null, -350, -300, 1.6f, -720, -300, 14, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-photo5-sky", null, 100, 50, 1.6f, 500, -150, 40, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-windbreak-aerial", null, -600, -230, 80, -720, -300, 10, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-windbreak-eye", null, -640, -290, 1.6f, -720, -300, 14, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-grass-close", null, 0, 0, 1.3f, 4, 0, 0, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-photo7-cloudy", null, 450, 360, 1.5f, 700, 330, 8, 42, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-entrance-street", null, 646, 516, 1.7f, 594, 484, 1.5f, 50, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-entrance-aerial", null, 700, 590, 70, 585, 485, 0, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-wall-east-eye", null, 200, 150, 1.7f, 900, 300, 8, 50, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-wall-aerial", null, -700, -500, 120, 0, -300, 0, 60, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-pasture-edge", null, 430, 560, 20, 360, 400, 0, 55, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-grass-band", null, 100, 100, 2.5f, 250, 100, 0, 55, Array.Empty<(float, float, float)>()),
                new SitePhotoView("ol-04-southwest", null, -380, 330, 60, -650, -180, 0, 55, Array.Empty<(float, float, float)>())
            },
            ["pacific-flight"] = new[]
            {
                new SitePhotoView("pf-sv05-turnoff", null, -263.30f, 230.40f, 2.5f, -259.85f, 120.45f, -2.4f, 41.6f, Array.Empty<(float, float, float)>()),
                new SitePhotoView("pf-sv06-zoom", null, -263.30f, 230.40f, 2.5f, -258.9f, 120.5f, 4.6f, 10.2f, Array.Empty<(float, float, float)>()),
                new SitePhotoView("pf-junction-eye", null, -246, 124, 1.6f, -255.5f, 116.5f, 3.5f, 55, Array.Empty<(float, float, float)>()),
                new SitePhotoView("pf-plumeria-eye", null, -247, 119, 1.6f, -253, 113, 1.2f, 45, Array.Empty<(float, float, float)>())
            },
            ["hoohui"] = new[]
            {
                new SitePhotoView("hh-photo2-gate", null, 7, -241, 1.4f, 2, -200, 1, 50, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-photo4-inside-gate", null, 7, -228, 1.6f, 100, -212, 1.4f, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-photo8-track", null, -24, -150, 1.6f, -45, -50, 1, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-photo1-orchard", null, 130, -124, 1.5f, 40, -124, 2, 55, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-photo9-open", null, -100, 40, 1.5f, -100, 150, 8, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-photo5-zone1a", null, -230, 40, 1.6f, -200, 190, 3, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-tank-road", null, -30, -228, 1.7f, -86, -236, 2, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-grass-close", null, -150, 60, 1.3f, -146, 60, 0, 45, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-gully-fence", null, 110, 15, 1.6f, 170, 75, 0, 50, Array.Empty<(float, float, float)>()),
                new SitePhotoView("hh-fence-aerial", null, -330, -330, 160, 20, -60, 0, 55, Array.Empty<(float, float, float)>())
            }
        };

        /// <summary>
        /// Takes two stills of one goat's head, from the side and from the front. The head position
        /// comes from HeadForReview, or falls back to the goat's position plus 0.75 up. Cross(up,
        /// forward) gives the goat's horizontal right. The camera sits at the head plus an offset,
        /// lifted 0.05, and looks back at the head. Each still is written as
        /// goat-call-name-side.png or goat-call-name-front.png.
        /// </summary>
        private static void Goat(string name, Torlavex.Live.WorldView view, string id, GameObject goat, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            Vector3 head = view.HeadForReview(id) ?? goat.transform.position + Vector3.up * 0.75f;
            Vector3 right = Vector3.Cross(Vector3.up, goat.transform.forward).normalized;
            foreach ((string label, Vector3 offset) in new (string, Vector3)[]{ ("side", right * 1.4f), ("front", goat.transform.forward * 1.2f + right * 0.4f)})
            {
                camera.transform.position = head + offset + Vector3.up * 0.05f;
                camera.transform.LookAt(head);
                camera.Render(); RenderTexture.active = target;
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0); readback.Apply();
                File.WriteAllBytes(Path.Combine(output, "goat-call-" + name + "-" + label + ".png"), readback.EncodeToPNG());
            }
        }

        /// <summary>
        /// Maps a point through m with MultiplyPoint3x4, which skips the projective divide. It
        /// then scales x by size.z and y by size.w and rounds each to four decimals.
        /// </summary>
        private static JArray Px(Vector3 p, Vector4 size, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(p);
            return new JArray(Math.Round(c.x * size.z, 4), Math.Round(c.y * size.w, 4));
        }

        /// The offset at the given distance along the side direction (east when the side is zero), lifted to the given height.
        internal static Vector3 LandingPathPoint(Vector2 side, float distance, float height)
        {
            // For example, a side of (0,2) and a distance of 3 gives (0,3), while a zero side and
            // a distance of 3 gives (3,0).
            Vector2 horizontal = side.sqrMagnitude > 1e-6f ? side.normalized * distance : new Vector2(distance, 0);
            return SiteFrame.ToUnity(horizontal.x, height, horizontal.y);
        }

        /// <summary>
        /// Builds a hen motion track at 60 steps per second from timed parts; for example, a
        /// 0.5-second part adds 30 frames. Position, heading and speed carry over from one part to
        /// the next, and a nonzero fence value turns the heading once at the start of its part.
        /// </summary>
        private static List<ChickenState> Perimeter(Vector2 origin, Vector2 heading, (float seconds, HenAct act, float speed, float turn, float fence)[] parts)
        {
            var frames = new List<ChickenState>();
            var position = origin;
            var direction = heading.normalized;
            float speed = 0;
            foreach ((float seconds, HenAct act, float to, float turn, float fence) in parts)
            {
                if (fence != 0) direction = DogSchedule.Rotate(direction, fence);
                // The per-part time t restarts at zero, so peck and scratch cycles begin afresh in
                // every part.
                for (int count = Mathf.RoundToInt(seconds * 60), i = 0; i < count; i++)
                {
                    float t = i * (1f / 60f);
                    // The conditional applies to (Run or speed above 1). Running, or slowing down
                    // from above 1, eases toward the target speed by 8/60 per step; otherwise the
                    // speed jumps straight to the target.
                    speed = act == HenAct.Run || speed > 1 ? Mathf.MoveTowards(speed, to, 8f / 60f) : to;
                    direction = DogSchedule.Rotate(direction, turn * (1f / 60f));
                    position += direction * speed * (1f / 60f);
                    // running is set only for Run parts once the eased speed passes 0.9.
                    var f = new ChickenState { position = position, forward = direction, velocity = direction * speed, running = act == HenAct.Run && speed > 0.9f };
                    // Peck repeats 2.6 times per second: the sine of the cycle fraction is scaled
                    // by 1.6 and clamped, so it holds at 1 through the middle of each cycle.
                    if (act == HenAct.Peck) f.peck = Mathf.Clamp01(Mathf.Sin(t * 2.6f % 1 * Mathf.PI) * 1.6f);
                    if (act == HenAct.PeckLow) f.peck = 0.15f;
                    // Scratch ramps over a 2.6-second period. The floor of 0.0001 keeps it nonzero
                    // even at the start of a cycle.
                    if (act == HenAct.Scratch) f.scratch = Mathf.Max(0.0001f, t / 2.6f % 1);
                    if (act == HenAct.Alert) f.alert = 1;
                    frames.Add(f);
                }
            }
            return frames;
        }

        /// Planting goes in cells only while they are bare plantable ground: no infrastructure and no canopy overhead.
        internal static bool CanPlant(SiteData.Cell c)
        {
            // Null and empty infrastructure or canopy lists both count as none.
            return SoilValue.BarePlantable(c) && (c.infrastructure == null || c.infrastructure.Count == 0) && (c.canopies == null || c.canopies.Count == 0);
        }

        /// Writes the capture once with grass push on and once with it off, then restores the previous setting.
        internal static void ForEachGrassComparison(string name, Action<string> write)
        {
            // The finally block restores the previous setting even if write throws; the "-on"
            // still is always written before the "-off" one.
            bool wasEnabled = GrassPush.Enabled;
            try
            {
                GrassPush.Enabled = true;
                write(name + "-on");
                GrassPush.Enabled = false;
                write(name + "-off");
            }
            finally { GrassPush.Enabled = wasEnabled; }
        }

        /// Invariant-culture CLI number, falling back rather than throwing when the operator typed something unparsable.
        internal static float InvariantFloat(string text, float fallback)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;

        /// <summary>
        /// For example, "0.2,0.8,1.5" returns 0.2 and 0.8, and logs 1.5 as skipped. The values are
        /// parsed as float, so the returned doubles carry float rounding.
        /// </summary>
        internal static List<double> DyingAt(string text, string flag = "-captureDyingAt")
        {
            var values = new List<double>();
            foreach (string token in text.Split(','))
            {
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float share) && share >= 0 && share <= 1)
                    values.Add(share);
                else Debug.LogError("Dead-tree capture: " + flag + " " + text + ": '" + token + "' is not a share of the phase (0-1); skipped.");
            }
            return values;
        }

        internal static bool HasPlants(Newtonsoft.Json.Linq.JToken hex)
        {
            // A null hex, a missing plants object, or trees and groundCovers that are missing or
            // not arrays all count as no plants.
            var plants = hex?["plants"] as Newtonsoft.Json.Linq.JObject;
            return plants != null
                && (((plants["trees"] as Newtonsoft.Json.Linq.JArray)?.Count > 0) || ((plants["groundCovers"] as Newtonsoft.Json.Linq.JArray)?.Count > 0));
        }

        /// <summary>
        /// Returns -1 for an empty list. For even counts it takes the upper middle value, so
        /// [1,2,3,4] gives 3. The caller's list is left in its order.
        /// </summary>
        internal static double Median(List<double> values)
        {
            if (values.Count == 0) return -1;
            var sorted = values.OrderBy(v => v).ToList();
            return sorted[sorted.Count / 2];
        }

        /// <summary>
        /// Returns 1.3 times withers; for example, 0.6 gives 0.78.
        /// </summary>
        internal static float Ms(float withers) => 1.3f * withers;

        /// <summary>
        /// Returns 0.9 times withers.
        /// </summary>
        internal static float TailP90(float withers) => 0.9f * withers;

        /// <summary>
        /// Clamps t to 0–1 and applies 3t²−2t³; 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        internal static float Smooth01(float t) { t = Mathf.Clamp01(t); return t * t * (3 - 2 * t); }

        /// <summary>
        /// Turns forward by angle degrees about the vertical, scales it by distance times size,
        /// and adds half a size of lift above the bird.
        /// </summary>
        private static Vector3 Sun(float angle, Transform bird, Vector3 forward, float distance, float size)
            => bird.position + Quaternion.AngleAxis(angle, Vector3.up) * forward * distance * size + Vector3.up * 0.5f * size;

        /// <summary>
        /// With no active rock field the line counts as clear. Otherwise it checks nine points,
        /// from the start up to 80% of the way to the bird, each within 0.05 of a rock.
        /// </summary>
        private static bool Clear(Vector3 from, Transform bird)
        {
            RockField near = RockField.Active;
            if (near == null) return true;
            for (int s = 0; s <= 8; s++)
            {
                (float east, float north) = SiteFrame.FromUnity(Vector3.Lerp(from, bird.position, s / 10f));
                if (near.Near(east, north, 0.05f)) return false;
            }
            return true;
        }
    }
}
