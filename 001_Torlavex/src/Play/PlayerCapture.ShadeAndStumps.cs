/*
 * Runs two capture coroutines on the live site, and both render the camera into a render target,
 * read it back and save PNGs. The shade run aims a ray at one ground point and waits for a plant
 * hover. It then shoots the hovered state, with fade frames in and out if asked, and does the same
 * with a click selection, checking after each that the shade targets clear. The stump run picks a
 * flat open hex and faces the camera relative to the sun. For each listed species it shoots the
 * plant, swaps it for a stump of the same variant, shoots again and adds a row to a tab-separated
 * table. Shared state each run changes is put back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Torlavex.Play
{
    /// <summary>
    /// Photographs the live site.
    /// </summary>
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that drives the shade view through hover, unhover, select and clear at one
        /// point, logging errors instead of stopping when a step finds nothing.
        /// </summary>
        IEnumerator CaptureShade(string name, string at, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            // The point must be exactly two invariant-culture floats, for example "12.5,-4";
            // anything else logs and ends the coroutine.
            var parts = at.Split(',');
            if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                Debug.LogError("-captureShade " + at + ": give X,Z in the browser frame.");
                yield break;
            }
            var controller = bootstrap.Controller;
            var shade = bootstrap.Vegetation?.Shade;
            if (controller == null || shade == null)
            {
                Debug.LogError("Capture: the shade view needs the site controller and the vegetation renderer.");
                yield break;
            }
            int.TryParse(Argument("-captureShadeFrames"), out var settleFrames);
            // A frame count of 1 or less, or one that does not parse, becomes 0, which skips the
            // fade sequences and the fixed fade step.
            settleFrames = settleFrames > 1 ? settleFrames : 0;
            // The target sits 0.3 above the ground height at X,Z.
            var point = SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 0.3f, z);
            // The renders, saves, fades and settles of ShadeShot.
            var shots = new ShadeShot { camera = camera, point = point, target = target, readback = readback, width = width, height = height, output = output, name = name, shade = shade, frames = settleFrames };
            // The ray is rebuilt on every call from the camera through the point's current
            // viewport position, so it still hits the point if the camera moves between polls.
            Func<Ray> ray = () => camera.ViewportPointToRay(camera.WorldToViewportPoint(point));
            if (!ShadeView.On)
            {
                Debug.Log($"Shade capture: {name}: the shade view is off (-shadeView on turns it on), so these shots are before pictures.");
            }
            if (!ShadeView.On && settleFrames > 0)
            {
                Debug.LogError($"Shade capture: {name}: -captureShadeFrames measures a fade only with -shadeView on.");
            }
            try
            {
                // The captured shade itself: while it fades the targets' alpha moves, so the fade
                // advances by a fixed step per frame.
                if (settleFrames > 0)
                {
                    // Set before any hover so the fade-in frames already use the fixed step; the
                    // finally block resets it even if the coroutine is stopped.
                    ShadeView.CaptureStep = 1f / 60f;
                }
                var hover = controller.HoverRayForTest(ray());
                // Polls once per frame, for up to 5 seconds of real time, until the ray reports a
                // plant.
                var give = Time.realtimeSinceStartup + 5f;
                while ((hover == null || hover.Kind != "plant") && Time.realtimeSinceStartup < give)
                {
                    yield return null;
                    hover = controller.HoverRayForTest(ray());
                }
                Debug.Log($"Shade capture: {name} hovers {hover?.Kind ?? "nothing"} {hover?.PlantId} ({hover?.Species}) in hex {hover?.Cell?.index}.");
                if (hover == null || hover.Kind != "plant")
                {
                    // Only logged; the shots below still run, so a wrong point yields pictures of
                    // whatever is there.
                    Debug.LogError($"Shade capture: {name}: the pointer at {at} finds {hover?.Kind ?? "nothing"}, not a plant; check -captureShade.");
                }
                // First the fade begins, then it has settled: the test compares them.
                if (settleFrames > 0)
                {
                    yield return shots.Fade("in");
                }
                // The settled hovered state is shot after any fade-in frames.
                yield return shots.Await(true);
                shots.Render();
                shots.Save(name + "-hover.png");
                Debug.Log($"Captured {name}-hover ({shade.Count} targets, fade {shade.Strongest:0.00})");
                if (ShadeView.On && shade.Count == 0)
                {
                    Debug.LogError($"Shade capture: {name}-hover has no targets: the hover did not reach the shade view.");
                }
                // The fade runs its full span after the pointer leaves, then it is gone: the test
                // checks both.
                controller.HoverRayForTest(null);
                // The hover has just been cleared, so the fade-out frames record the shade
                // leaving.
                if (settleFrames > 0)
                {
                    yield return shots.Fade("out");
                }
                // Reset before the final settle, so the check below runs at the view's normal
                // pace.
                ShadeView.CaptureStep = 0f;
                yield return shots.Await(false);
                if (shade.Count > 0)
                {
                    Debug.LogError($"Shade capture: {name}: {shade.Count} targets stay after the hover ended.");
                }
                // Waits again, up to 5 seconds, until the ray finds a plant, then clears the hover
                // and clicks along the same ray.
                var giveSelect = Time.realtimeSinceStartup + 5f;
                while (controller.HoverRayForTest(ray())?.Kind != "plant" && Time.realtimeSinceStartup < giveSelect)
                {
                    yield return null;
                }
                controller.HoverRayForTest(null);
                controller.ClickRayForTest(ray());
                Debug.Log($"Shade capture: {name} selects {controller.Selection.Count} hex(es), plant {controller.SelectedResidentId}.");
                // A click that selects nothing is logged, but the select shot is still taken.
                if (controller.Selection.Count == 0)
                {
                    Debug.LogError($"Shade capture: {name}: the click selected no hex.");
                }
                yield return shots.Await(true);
                shots.Render();
                shots.Save(name + "-select.png");
                Debug.Log($"Captured {name}-select ({shade.Count} targets, fade {shade.Strongest:0.00})");
                if (ShadeView.On && shade.Count == 0)
                {
                    Debug.LogError($"Shade capture: {name}-select has no targets: the selection did not reach the shade view.");
                }
                // Clearing the selection must leave no targets once settled, just as ending the
                // hover did.
                controller.ClearSelection();
                yield return shots.Await(false);
                if (shade.Count > 0)
                {
                    Debug.LogError($"Shade capture: {name}: {shade.Count} targets stay after the selection ended.");
                }
            }
            finally
            {
                ShadeView.CaptureStep = 0f;
            }
        }

        /// <summary>
        /// Coroutine that shoots each species in the comma-separated list as a tree and as a stump
        /// on one fixed hex, and writes a gallery.tsv table beside the images.
        /// </summary>
        IEnumerator CaptureStumpGallery(string list, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            var view = bootstrap.View;
            var site = bootstrap.Site;
            var control = bootstrap.CameraController;
            var outputDir = Path.Combine(output, "gallery");
            Directory.CreateDirectory(outputDir);
            // Header row; each species adds one row of height, cut height and the stump foot's
            // place in the image.
            var report = new List<string> { "id\theight\tcut\tfootX\tfootY" };
            if (view?.DeadTrees == null || site == null || control == null || string.IsNullOrEmpty(list))
            {
                Debug.LogError("Stump gallery: needs a loaded site and a list of species.");
                yield break;
            }
            var world = bootstrap.Controller?.World;
            // Hexes whose occupant CarriesAConiferCrown reports true; open hexes must keep more
            // than 3 hexes away from all of them.
            var crowned = site.cells.Where(c => CarriesAConiferCrown(c.index, world)).ToList();
            // A flat open hex, so nothing but the sun frame can turn the stump.
            var reach = site.cells.Max(c => new Vector2(c.x, c.z).magnitude);
            var open = site.cells.Where(c => c.plantable
                && new Vector2(c.x, c.z).magnitude <= 2 * (reach / 3)
                && !crowned.Any(q => H3Path.GridDistance(q.index, c.index) <= 3))
                .OrderByDescending(c => bootstrap.GroundY(c.x, c.z));
            var cell = open.FirstOrDefault();
            if (cell == null)
            {
                Debug.LogError("Stump gallery: no flat open hex.");
                yield break;
            }
            var point = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
            var sun = RenderSettings.sun;
            var sunFlat = sun != null
                ? new Vector3(sun.transform.forward.x, 0f, sun.transform.forward.z).normalized
                : Vector3.forward;
            // Yaw the horizontal direction toward the sun by AdoptedChaseFov degrees; with no sun
            // the base direction is Vector3.back.
            var flat = Quaternion.Euler(0f, AdoptedChaseFov, 0f) * -sunFlat;
            var shadows = sun != null ? sun.shadows : LightShadows.None;
            var parkedCamera = control.enabled;
            // The camera controller is turned off so it cannot move the camera between shots; its
            // earlier state is restored in finally.
            control.enabled = false;
            try
            {
                // Each tree from well above the crown: the model in full, its cut end, then the stump.
                var order = list.Split(',');
                for (var index = 0; index < order.Length; index++)
                {
                    var id = order[index];
                    Live.PlantVisual plant = null;
                    // Tries up to 20 times, one second apart, since a preview can return null
                    // before the model is ready.
                    for (var attempt = 0; attempt < 20 && plant == null; attempt++)
                    {
                        plant = view.DeadTrees.PreviewPlant(id, cell);
                        if (plant == null)
                        {
                            yield return new WaitForSecondsRealtime(1f);
                        }
                    }
                    if (plant == null)
                    {
                        Debug.LogError($"Stump gallery: {id} does not draw.");
                        continue;
                    }
                    // A two-second pause before the shot.
                    yield return new WaitForSecondsRealtime(2f);
                    var variant = plant.Variant;
                    var drawnHeight = plant.DrawnHeight;
                    // Frame size is at least 32 and grows with the tree: height 10 gives 32,
                    // height 25 gives 40; the aim is 0.45 of the height above ground.
                    var framed = Mathf.Max(32f, 1.6f * drawnHeight);
                    var aim = point + Vector3.up * (0.45f * drawnHeight);
                    yield return CaptureStumpPhoto(id + "-plant", framed, 0.6f, aim, flat, 0f, outputDir, camera, target, readback, width, height);
                    var cut = view.DeadTrees.PreviewCut(id);
                    // Close-up size scales with the cut height and is clamped: cut 0.2 gives 1.2,
                    // cut 0.5 gives 2.25, cut 1 gives 3. A cut below 0.3 uses centre 1, otherwise
                    // 0.5.
                    var fit = Mathf.Clamp(4.5f * cut, 1.2f, 3f);
                    var centre = cut < 0.3f ? 1f : 0.5f;
                    var cutAt = point + Vector3.up * (0.6f * cut);
                    // The bark shots: the trunk before it is cut, and the near shots once more
                    // without the sun's shadows.
                    var shadowFree = Array.IndexOf(LaunchArguments.All, "-captureStumpGalleryBark") >= 0;
                    // The bark shots run only when -captureStumpGalleryBark is among the launch
                    // arguments.
                    if (shadowFree)
                    {
                        yield return CaptureStumpPhoto(id + "-trunk", fit, centre, cutAt, flat, 0.05f, outputDir, camera, target, readback, width, height);
                    }
                    if (shadowFree && sun != null)
                    {
                        // Shadows go off only for the one shot and are set back straight after;
                        // the finally block also restores them.
                        sun.shadows = LightShadows.None;
                        yield return CaptureStumpPhoto(id + "-trunk-noshadow", fit, centre, cutAt, flat, 0.05f, outputDir, camera, target, readback, width, height);
                        sun.shadows = shadows;
                    }
                    // The tree is destroyed before the stump is requested, and the stump reuses
                    // the tree's variant.
                    plant.Destroy();
                    Live.PlantVisual stump = null;
                    for (var attempt = 0; attempt < 20 && stump == null; attempt++)
                    {
                        stump = view.DeadTrees.PreviewStump(id, cell, variant);
                        if (stump == null)
                        {
                            yield return new WaitForSecondsRealtime(1f);
                        }
                    }
                    if (stump == null)
                    {
                        Debug.LogError($"Stump gallery: {id} has no stump model.");
                        // Without a stump the row keeps height and cut but leaves both foot
                        // columns empty.
                        report.Add(string.Format(CultureInfo.InvariantCulture, "{0}\t{1:0.00}\t{2:0.00}\t\t", id, drawnHeight, cut));
                        continue;
                    }
                    yield return new WaitForSecondsRealtime(2f);
                    yield return CaptureStumpPhoto(id + "-stump", framed, 0.6f, aim, flat, 0f, outputDir, camera, target, readback, width, height);
                    // Where the stump's foot lands in the stump shot.
                    var footAt = camera.WorldToViewportPoint(point + Vector3.up * (0.5f * cut));
                    report.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}\t{1:0.00}\t{2:0.00}\t{3:0.000}\t{4:0.000}",
                        id, drawnHeight, cut, footAt.x, 1f - footAt.y));
                    yield return CaptureStumpPhoto(id + "-near", fit, centre, cutAt, flat, 0.05f, outputDir, camera, target, readback, width, height);
                    if (shadowFree && sun != null)
                    {
                        sun.shadows = LightShadows.None;
                        yield return CaptureStumpPhoto(id + "-near-noshadow", fit, centre, cutAt, flat, 0.05f, outputDir, camera, target, readback, width, height);
                        sun.shadows = shadows;
                    }
                    stump.Destroy();
                    // The table is rewritten after every species, so earlier rows are already on
                    // disk if a later one stalls.
                    File.WriteAllLines(Path.Combine(outputDir, "gallery.tsv"), report);
                }
            }
            finally
            {
                // Written once more here so rows are saved even when the loop ends early, then
                // shadows and the camera controller are put back.
                File.WriteAllLines(Path.Combine(outputDir, "gallery.tsv"), report);
                if (sun != null)
                {
                    sun.shadows = shadows;
                }
                control.enabled = parkedCamera;
            }
        }

        /// <summary>Whether a tree stands in the hex, whose crown could shade a gallery stump.</summary>
        static bool CarriesAConiferCrown(string index, Newtonsoft.Json.Linq.JObject world) =>
            SiteRules.Entries(Net.WorldCells.Hex(world, index)).Any(e => e.Item1 == "tree");

        /// <summary>
        /// Stands the camera back along flat, tilted up by tilt radians, so size metres fill the frame
        /// height with the aim at centre of it, and saves NAME.png.
        /// </summary>
        static IEnumerator CaptureStumpPhoto(string name, float size, float centre, Vector3 aim, Vector3 flat, float tilt,
            string outputDir, Camera camera, RenderTexture target, Texture2D readback, int width, int height)
        {
            var distance = size / (2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
            var back = (flat * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt)).normalized;
            var middle = aim + Vector3.up * ((centre - 0.5f) * size);
            camera.transform.SetPositionAndRotation(middle + back * distance, Quaternion.LookRotation(-back));
            yield return SettleView(camera);
            Surroundings.QueueAll();
            VegetationRenderer.QueueAll(null);
            camera.Render();
            RenderTexture.active = target;
            readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            readback.Apply();
            File.WriteAllBytes(Path.Combine(outputDir, name + ".png"), readback.EncodeToPNG());
        }
    }
}
