/*
 * Times grass rendering once the site world has loaded. For each preset and live reference view,
 * it frames the camera and renders 80 frames into an offscreen 2560x1440 target, alternating grass
 * shown and hidden. After each view it saves a screenshot with grass shown and appends a JSON row
 * of the median timings, their difference, overflow data and instance counts. It then shoots a
 * selection comparison on an open plot, writes all rows with the device name to
 * grass-benchmark.json, and quits. Attach must set bootstrap and grass before Start runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Play;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Torlavex.Grass
{
    /// <summary>Measures cost of the loaded grass cells across benchmark and live reference views. Only activated with
    /// <c>-grassBenchmark</c>; normal play never touches it.</summary>
    public sealed class GrassBenchmark : MonoBehaviour
    {
        private GrassRenderer grass;
        private SiteBootstrap bootstrap;

        /// <summary>
        /// True only when the flag is followed by another launch argument, because Argument returns
        /// the next value; a flag given as the last argument counts as absent.
        /// </summary>
        public static bool Requested => Argument("-grassBenchmark") != null;

        /// <summary>
        /// Adds the component to the grass renderer's object and wires both references; Unity runs
        /// Start on a later frame, after these assignments.
        /// </summary>
        public static void Attach(SiteBootstrap bootstrap, GrassRenderer grass)
        {
            var benchmark = grass.gameObject.AddComponent<GrassBenchmark>();
            benchmark.bootstrap = bootstrap;
            benchmark.grass = grass;
        }

        private IEnumerator Start()
        {
            string output = ShotRecord.PictureFolder("-grassBenchmark");
            Directory.CreateDirectory(output);
            // Vsync off and no target frame rate, so timings are not padded by waits for
            // presentation.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Waits at most 30 real seconds for the world, then goes on regardless; the further 3
            // seconds let loading settle.
            float deadline = Time.realtimeSinceStartup + 30f;
            while (bootstrap.View?.World == null && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(3f);

            var results = new JArray();
            var views = new System.Collections.Generic.List<(string label, float x, float z, float yaw, float pitch, float radius)>(PlayerBenchmark.Views());
            // Also the live reference views.
            views.AddRange(ReferenceViews.WithFocus("-40,25").FindAll(v => v.Item1.StartsWith("live")));
            foreach (var view in views)
            {
                // The focus point is lifted 4 units above the sampled ground height, and the 1.5
                // second wait lets the camera settle before timing.
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(view.x, bootstrap.GroundY(view.x, view.z) + 4f, view.z),
                                                view.yaw, view.pitch, view.radius);
                yield return new WaitForSecondsRealtime(1.5f);
                var camera = Camera.main;
                var target = RenderTexture.GetTemporary(2560, 1440, 24, RenderTextureFormat.ARGB32);
                var pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // The camera stays redirected until FixedCanvas.RestoreCamera after the
                // screenshot.
                camera.targetTexture = HdrCapture.For(target);
                // Same frame, toggled: alternate frames render with and without grass.
                grass.ResetOverflow();
                var on = new List<double>();
                var off = new List<double>();
                for (int frame = 0; frame < 80; frame++)
                {
                    bool withGrass = frame % 2 == 0;
                    grass.Hidden = !withGrass;
                    double begin = Time.realtimeSinceStartupAsDouble;
                    camera.Render();
                    // Measure GPU completion, not command submission.
                    RenderTexture.active = target;
                    // Reading back a single pixel blocks until the render into target is done,
                    // while keeping the copy itself small.
                    pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                    pixel.Apply();
                    // The first 10 frames are dropped as warm-up; frames 10 to 79 give 35 samples
                    // with grass (even frames) and 35 without (odd frames).
                    if (frame >= 10) (withGrass ? on : off).Add((Time.realtimeSinceStartupAsDouble - begin) * 1000.0);
                    yield return null;
                }
                // Grass is shown again so the screenshot and any later work see it.
                grass.Hidden = false;
                // One presented frame per view, with grass shown.
                camera.Render();
                RenderTexture.active = target;
                var shot = new Texture2D(2560, 1440, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, 2560, 1440), 0, 0);
                shot.Apply();
                File.WriteAllBytes(Path.Combine(output, view.label + ".png"), shot.EncodeToPNG());
                RenderTexture.active = null;
                FixedCanvas.RestoreCamera(camera);
                RenderTexture.ReleaseTemporary(target);
                Destroy(shot);
                Destroy(pixel);
                // grassMs is the difference of the two medians, e.g. 6.4 with and 5.1 without
                // gives 1.3; noise can make it negative.
                double withMs = Median(on), withoutMs = Median(off);
                var (overflow, overflowFrames) = grass.ReadOverflow();
                var row = new JObject {
                    ["view"] = view.label, ["grassMode"] = GrassRenderer.ActiveMeadowModeName,
                    ["withGrassMs"] = Math.Round(withMs, 2), ["withoutGrassMs"] = Math.Round(withoutMs, 2),
                    ["grassMs"] = Math.Round(withMs - withoutMs, 2),
                    ["overflowFrames"] = overflowFrames, ["lastOverflow"] = overflow,
                    ["instances"] = JArray.FromObject(grass.LastInstanceCounts())
                };
                results.Add(row);
                Debug.Log($"Grass benchmark {row.ToString(Formatting.None)}");
            }
            // Capture an open plot unselected and selected from the same camera.
            yield return CaptureSelection(output);
            File.WriteAllText(Path.Combine(output, "grass-benchmark.json"),
                new JObject { ["device"] = SystemInfo.graphicsDeviceName, ["views"] = results }.ToString());
            Application.Quit(0);
        }

        /// <summary>Frames the open plantable cell nearest the reference plot whose neighbours are open too, and
        /// shoots it without and with selection.</summary>
        private IEnumerator CaptureSelection(string output)
        {
            // Without a controller no selection shots are taken, but the report is still written.
            var controller = bootstrap.Controller;
            if (controller == null) yield break;
            SiteData.Cell controlled = null;
            float nearest = float.MaxValue;
            foreach (var cell in bootstrap.Site.cells)
            {
                if (!SelectionTarget(cell)) continue;
                // Rejects a cell if any neighbour index is missing from CellsByIndex or fails
                // SelectionTarget, so the whole surrounding ring is open ground.
                if (cell.neighbors.Exists(n => !bootstrap.Site.CellsByIndex.TryGetValue(n, out var neighbor) || !SelectionTarget(neighbor))) continue;
                float distance = Vector2.Distance(new Vector2(cell.x, cell.z), new Vector2(40f, 70f));
                // The strict comparison keeps the first cell found when distances tie.
                if (distance < nearest) { nearest = distance; controlled = cell; }
            }
            if (controlled == null) yield break;
            // Uses the raw ground height, without the 4-unit lift applied to the benchmark views.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(controlled.x, bootstrap.GroundY(controlled.x, controlled.z), controlled.z),
                30f, 0.55f, -1f);
            // Clearing selection first makes the before shot unselected; each 1 second wait lets
            // the view update before capture.
            controller.SelectCell(null);
            yield return new WaitForSecondsRealtime(1f);
            Shot(output, "selection-before");
            controller.SelectCell(controlled);
            yield return new WaitForSecondsRealtime(1f);
            Shot(output, "selection-after");
            controller.SelectCell(null);
            Debug.Log($"Grass selection capture at hex {controlled.index}");
        }

        /// <summary>
        /// A cell qualifies when it is bare and plantable and has no infrastructure or canopies;
        /// null lists count as empty.
        /// </summary>
        internal static bool SelectionTarget(SiteData.Cell c) =>
            SoilValue.BarePlantable(c) && (c.infrastructure?.Count ?? 0) == 0 && (c.canopies?.Count ?? 0) == 0;

        /// <summary>
        /// Same capture as the per-view screenshot: renders once into a temporary target, reads it
        /// into an RGB24 texture, writes name.png, then restores the camera and frees both
        /// textures.
        /// </summary>
        private static void Shot(string output, string name)
        {
            var camera = Camera.main;
            var target = RenderTexture.GetTemporary(2560, 1440, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = HdrCapture.For(target);
            camera.Render();
            RenderTexture.active = target;
            var shot = new Texture2D(2560, 1440, TextureFormat.RGB24, false);
            shot.ReadPixels(new Rect(0, 0, 2560, 1440), 0, 0);
            shot.Apply();
            File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
            RenderTexture.active = null;
            FixedCanvas.RestoreCamera(camera);
            RenderTexture.ReleaseTemporary(target);
            Destroy(shot);
        }

        /// <summary>
        /// Sorts the list in place and takes the upper middle for even counts, e.g. 35 samples give
        /// index 17 and four give index 2; an empty list yields 0.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values.Count == 0) return 0;
            values.Sort();
            return values[values.Count / 2];
        }

        private static string Argument(string name)
        {
            var values = LaunchArguments.All;
            int index = Array.IndexOf(values, name);
            // Returns the argument after the flag, or null when the flag is absent or last.
            return index >= 0 && index + 1 < values.Length ? values[index + 1] : null;
        }
    }
}
