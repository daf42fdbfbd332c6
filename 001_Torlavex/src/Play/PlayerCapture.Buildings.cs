/*
 * Photographs every selected building from three computed camera positions, writes each render as
 * a PNG, and then renders the first two views again at a fixed evening hour. The CaptureBuildings
 * coroutine first builds the whole list of named views (camera point plus look target), then
 * visits them in order. The camera must render into target, and readback must be at least width by
 * height, because every view is read back from that texture. Views at the head of the list are
 * reused for the evening pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Torlavex.CameraControl;
using Torlavex.World;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        IEnumerator CaptureBuildings(string filter, SiteCameraController controller, Camera camera, RenderTexture target, Texture2D readback, int width, int height, string output)
        {
            // A null, empty, "all" or "-"-prefixed filter selects every structure and leaves ids
            // null, which also enables the overview shots further down.
            HashSet<string> ids = string.IsNullOrEmpty(filter) || filter == "all" || filter.StartsWith("-")
                ? null
                : new HashSet<string>(filter.Split(','));
            var views = new List<(string name, Vector3 point, Vector3 look)>();
            foreach (var structure in bootstrap.Site.infrastructure ?? new List<SiteData.Structure>())
            {
                if (ids != null && !ids.Contains(structure.id)) continue;
                float ground = bootstrap.GroundY(structure.center.x, structure.center.z);
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                foreach (var point in structure.footprint)
                {
                    minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                    minZ = Mathf.Min(minZ, point.z); maxZ = Mathf.Max(maxZ, point.z);
                }
                float span = Mathf.Max(maxX - minX, maxZ - minZ);
                // Distance grows with the footprint's larger side and is clamped: a span of 10
                // gives 20.5, a span of 2 gives 15, and a span of 40 gives 40.
                float distance = Mathf.Clamp(span * 1.25f + 8f, 15f, 40f);
                Vector3 center = SiteFrame.ToUnity(structure.center, ground + structure.heightMeters * 0.5f);
                // This is the flattened direction from the building centre toward the world
                // origin; within one unit of the origin it falls back to Vector3.back.
                Vector3 toStructure = -center;
                toStructure.y = 0f;
                toStructure = toStructure.sqrMagnitude > 1f ? toStructure.normalized : Vector3.back;
                (string suffix, float offset, float pitch)[] views3 = new[] { ("a", 30f, 0.22f), ("b", 200f, 0.45f) };
                foreach (var (suffix, offset, pitch) in views3)
                {
                    Vector3 direction = Quaternion.Euler(0f, offset, 0f) * toStructure;
                    // Pitch is in radians, so view "a" sits about 0.22 rad above the horizontal,
                    // and cos/sin split the distance into horizontal and vertical parts.
                    Vector3 point = center + direction * distance * Mathf.Cos(pitch) + Vector3.up * distance * Mathf.Sin(pitch);
                    float pointGround = bootstrap.GroundY(point.x, -point.z) + 1.6f;
                    // Keeps the camera at least 1.6 above the terrain under it.
                    if (point.y < pointGround) point.y = pointGround;
                    views.Add(($"building-{structure.id}-{suffix}", point, center));
                }
                Vector3 lowTarget = center + toStructure * (span * 0.35f);
                lowTarget.y = ground + Mathf.Min(1.8f, structure.heightMeters * 0.5f);
                Vector3 lowDirection = Quaternion.Euler(0f, AdoptedChaseField, 0f) * toStructure;
                Vector3 lowPoint = lowTarget + lowDirection * 12f + Vector3.up * 1.5f;
                // Steps outward by 2 up to 20 times, so a point still inside a structure after 40
                // units stays where it is.
                for (int step = 0; step < 20 && InsideAnyStructure(lowPoint); step++) lowPoint += lowDirection * 2f;
                float lowGround = bootstrap.GroundY(lowPoint.x, -lowPoint.z) + 1.6f;
                if (lowPoint.y < lowGround) lowPoint.y = lowGround;
                views.Add(($"building-{structure.id}-c", lowPoint, lowTarget));
            }
            if (ids == null && bootstrap.Site.siteId == "pacific-flight")
            {
                (string name, float lon, float lat)[] anchors = {
                    ("buildings-west", -45f, 55f),
                    ("buildings-east", 160f, -268f)
                };
                foreach (var anchor in anchors)
                {
                    Vector3 anchorTarget = SiteFrame.ToUnity(anchor.lon, bootstrap.GroundY(anchor.lon, anchor.lat) + 2f, anchor.lat);
                    Vector3 direction = new Vector3(-0.55f, 0.5f, -0.67f);
                    Vector3 point = anchorTarget + direction.normalized * 90f;
                    // Inserting at index 0 puts the overview shots first, with "buildings-east"
                    // ahead of "buildings-west", so the evening pass captures them instead of
                    // building views.
                    views.Insert(0, (anchor.name, point, anchorTarget));
                }
            }
            foreach (var view in views)
            {
                camera.transform.position = view.point;
                camera.transform.LookAt(view.look);
                ResetTemporalHistory(camera);
                // After the history reset, several frames are rendered with a yield between each,
                // so temporal effects have frames to build on before the frame that is saved.
                for (int i = 0; i < 4; i++)
                {
                    camera.Render();
                    yield return null;
                }
                camera.Render();
                RenderTexture.active = target;
                // ReadPixels copies from RenderTexture.active, which is why the target is made
                // active first.
                readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readback.Apply();
                File.WriteAllBytes(Path.Combine(output, view.name + ".png"), readback.EncodeToPNG());
            }
            var lighting = bootstrap.Lighting;
            if (lighting != null && views.Count > 0)
            {
                // Stopping time keeps the hour fixed across the yielded frames. The saved hour is
                // put back once the pass ends.
                bool originalAdvance = lighting.advanceTime;
                lighting.advanceTime = false;
                float original = lighting.hour;
                lighting.hour = 19.6f;
                lighting.Apply();
                for (int i = 0; i < Mathf.Min(2, views.Count); i++)
                {
                    camera.transform.position = views[i].point;
                    camera.transform.LookAt(views[i].look);
                    ResetTemporalHistory(camera);
                    // The evening views get six warm-up frames rather than four.
                    for (int frame = 0; frame < 6; frame++) { camera.Render(); yield return null; }
                    camera.Render();
                    RenderTexture.active = target;
                    readback.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    readback.Apply();
                    File.WriteAllBytes(Path.Combine(output, views[i].name + "-evening.png"), readback.EncodeToPNG());
                }
                lighting.hour = original;
                lighting.advanceTime = originalAdvance;
                lighting.Apply();
            }
            Debug.Log($"Captured {views.Count} building views");
        }
    }
}
