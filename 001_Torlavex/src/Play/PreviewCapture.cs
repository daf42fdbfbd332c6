/*
 * Picks the open plantable hex nearest a requested point, then places each requested species there
 * and renders it at five poses from three camera framings, writing each render as a PNG. OpenCell
 * chooses the hex and Run is a coroutine that uses it. Run changes the camera,
 * Previews.CapturePose and the controller's capture plant, and restores them only after every
 * species is done.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Net;
using Torlavex.Vegetation;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
public static class PreviewCapture
{
    static SiteData.Cell OpenCell(SiteBootstrap bootstrap, SiteController controller)
    {
        // The launch argument is read as "x,z" with invariant culture, so "12.5,-3" parses the
        // same under any locale. Without it, the anchor's Item2 and Item3 are used.
        var requestedCoordinates = LaunchArguments.Value("-capturePreviewsAt")?.Split(',');
        var anchor = ReferenceViews.Site[2];
        float x = requestedCoordinates != null ? float.Parse(requestedCoordinates[0], CultureInfo.InvariantCulture) : anchor.Item2;
        float z = requestedCoordinates != null ? float.Parse(requestedCoordinates[1], CultureInfo.InvariantCulture) : anchor.Item3;
        var cells = WorldCells.Of(controller.World);
        var tree = controller.Catalog.Species.FirstOrDefault(entry => !entry.isGroundCover);
        // A cell qualifies if it has no world plant, is not a post, and does not block planting of
        // the first non-ground-cover species, if one exists. Ties on squared distance fall back to
        // ordinal index order, so the pick is repeatable. Returns null when nothing qualifies.
        return bootstrap.Site.cells.Where(cell => cells?[cell.index] == null
            && !controller.IsPost(cell.index)
            && (tree == null || SiteRules.PlantingBlocker(cell, null, false, tree) == null))
            .OrderBy(cell => (cell.x - x) * (cell.x - x) + (cell.z - z) * (cell.z - z))
            .ThenBy(cell => cell.index, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    public static IEnumerator Run(SiteBootstrap bootstrap, SiteController controller, string filter,
        Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
    {
        var outputDirectory = Path.Combine(output, "previews");
        Directory.CreateDirectory(outputDirectory);
        // An empty filter, "all", or a value starting with "-" selects every catalog species.
        string[] requestedSpecies = string.IsNullOrEmpty(filter) || filter == "all" || filter.StartsWith("-")
            ? controller.Catalog.Species.Select(entry => entry.id).ToArray() : filter.Split(',');
        var cell = OpenCell(bootstrap, controller);
        // This exit happens before the camera or capture state is touched, so nothing needs
        // restoring.
        if (cell == null) { Debug.LogError("Preview capture: no open plantable hex without plants."); yield break; }
        Debug.Log($"Preview capture: hex {cell.index} at {cell.x:0.0}, {cell.z:0.0}.");
        // These originals are put back at the end.
        float fieldOfView = camera.fieldOfView, nearClip = camera.nearClipPlane;
        Vector3 cameraPosition = camera.transform.position;
        Quaternion cameraRotation = camera.transform.rotation;
        camera.nearClipPlane = 0.05f;
        var ground = SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z);
        foreach (var speciesId in requestedSpecies)
        {
            // An unknown id is logged and skipped, and the remaining species still run.
            if (controller.Catalog.Get(speciesId) == null) { Debug.LogError($"Preview capture: species {speciesId} is not in the catalog."); continue; }
            var asset = VegetationSpecies.LoadForPreview(speciesId);
            controller.SetCapturePlant(speciesId, cell);
            for (int pose = 0; pose < 5; pose++)
            {
                Previews.CapturePose = pose;
                // Poses past the last stage reuse it, so pose 4 with three stages shows stage 2.
                // With no stages, height 3 and crown radius 1 are assumed.
                var stage = asset != null && asset.variants.Count > 0 && asset.variants[0].stages.Count > 0
                    ? asset.variants[0].stages[Mathf.Min(pose, asset.variants[0].stages.Count - 1)] : null;
                // Example: height 2 and crown radius 1.5 give treeHeight 3.
                float treeHeight = Mathf.Max(stage != null ? stage.height : 3f, 2f * (stage != null ? stage.crownRadius : 1f), 1.2f);
                var look = ground + Vector3.up * (0.4f * (stage != null ? stage.height : 3f));
                // With treeHeight 3, the distances are 7 (the 5.7 scaled value is under the
                // floor), 4.8 for close, and 25 for play.
                var framings = new (string suffix, float distance, float angle)[]
                {
                    ("", Mathf.Max(7f, 1.9f * treeHeight), 22f),
                    ("-close", Mathf.Max(4.5f, 1.6f * treeHeight), 50f),
                    ("-play", Mathf.Max(25f, 1.9f * treeHeight), 32f)
                };
                foreach (var (suffix, distance, angle) in framings)
                {
                    // The camera sits along this pitched direction, turned 35 degrees, and looks
                    // back at the point 40 percent up the plant.
                    var direction = Quaternion.Euler(angle, 35f, 0f) * Vector3.back;
                    camera.fieldOfView = 45f;
                    // Twenty frames are rendered and yielded before the captured render.
                    for (int step = 0; step < 20; step++)
                    {
                        void PointCamera()
                            => camera.transform.SetPositionAndRotation(look + direction * distance, Quaternion.LookRotation(-direction, Vector3.up));
                        PointCamera();
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(camera);
                        camera.Render();
                        yield return null;
                    }
                    {
                        void PointCamera()
                            => camera.transform.SetPositionAndRotation(look + direction * distance, Quaternion.LookRotation(-direction, Vector3.up));
                        PointCamera();
                        Surroundings.QueueAll();
                        VegetationRenderer.QueueAll(camera);
                        camera.Render();
                    }
                    // ReadPixels copies a width by height rectangle from the active render
                    // texture, which is target here.
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    readback.Apply();
                    // Files are named like oak-pose2-close.png, and a run with the same output
                    // overwrites them.
                    File.WriteAllBytes(Path.Combine(outputDirectory, $"{speciesId}-pose{pose}{suffix}.png"), readback.EncodeToPNG());
                }
            }
            Debug.Log($"Captured previews/{speciesId}");
        }
        Previews.CapturePose = null;
        controller.SetCapturePlant(null, null);
        camera.fieldOfView = fieldOfView;
        camera.nearClipPlane = nearClip;
        camera.transform.SetPositionAndRotation(cameraPosition, cameraRotation);
    }
}
}
