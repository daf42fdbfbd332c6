/*
 * Drives a scripted camera through fence, goat and wildlife shots as one coroutine, calling Shoot
 * with a name after each framing. Each block checks for its subject and logs a line instead of
 * failing when the subject is missing. Waits use real time, game frames or the wildlife clock,
 * depending on what the shot follows. Camera state that a block changes (field of view, the
 * lighting hour and its advance flag, the fence preview) is put back before the next block. The
 * near clip plane is set to 0.1 at the start and to 2 at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        /// <summary>Fence, goat and wildlife views: an eye on the nearest fence, the preset views
        /// over the fences and a fence preview, a walking goat, a shoo with its fading ghost, a
        /// review herd, and the wildlife near the planting from morning to dusk.</summary>
        private IEnumerator CaptureCreatures(WorldView view, Camera camera, RenderTexture target,
            Texture2D readback, int width, int height, string output)
        {
            camera.nearClipPlane = 0.1f;
            // Session holds the shot and the ground point these views use.
            var shots = new Session { capture = this, camera = camera, target = target, readback = readback, width = width, height = height, output = output };

            // Two eyes on the nearest fence segment: a low look along it, then a close one across it.
            (Vector2, Vector2)? nearest = FenceNearest(view, -34f, 0f);
            // Only when FenceNearest finds a segment near (-34, 0); otherwise both fence shots are
            // skipped.
            if (nearest.HasValue)
            {
                (Vector2 from, Vector2 to) = nearest.Value;
                Vector2 along = (to - from).normalized;
                Vector2 middle = (from + to) * 0.5f;
                Vector2 across = new(-along.y, along.x);
                // Flips the perpendicular so it points away from the site origin, putting the
                // camera on the far side of the fence. Example: from (-34,-2) and to (-34,2) give
                // along (0,1), middle (-34,0) and across (-1,0); the dot product is 34, so across
                // is kept.
                if (Vector2.Dot(across, middle) < 0f) across = -across;
                // With the example above, the camera stands at (-37.2,-2.5), 3.2 out from the
                // fence and 2.5 back along it, and aims at (-34,3).
                Vector2 center = middle + across * 3.2f - along * 2.5f;
                camera.transform.position = shots.Above(new Vector2(center.x, center.y), 1.5f);
                Vector2 aim = middle + along * 3f;
                camera.transform.LookAt(shots.Above(new Vector2(aim.x, aim.y), AdoptedChaseFit));
                // Six renders, each followed by a frame, before the shot is named.
                for (int i = 0; i < 6; i++) { camera.Render(); yield return null; }
                shots.Shoot("eye-fence");

                Vector2 near = middle + across * 1.3f - along * 1.2f;
                camera.transform.position = shots.Above(new Vector2(near.x, near.y), 1.5f);
                // The close view stands 1.3 off the fence and looks back toward the segment's
                // first end at height 1.
                camera.transform.LookAt(shots.Above(new Vector2(from.x, from.y), 1f));
                for (int i = 0; i < 4; i++) { camera.Render(); yield return null; }
                shots.Shoot("eye-fence-close");
            }
            else Debug.Log("Capture: no fence segment for the fence views.");

            // The preset views over the fences, then the same views over a fence preview.
            if (FenceCenter(view) is Vector2 lit)
            {
                foreach ((string name, float distance, float pitch, float heading) in PlayViews)
                {
                    Frame(lit, distance, pitch, heading);
                    for (int i = 0; i < 4; i++) { camera.Render(); yield return null; }
                    shots.Shoot(name + "-fence");
                }

                // The preview runs only when a controller exists and PreviewCells returns a pair
                // of cells.
                SiteController controller = bootstrap.Controller;
                (Torlavex.World.SiteData.Cell, Torlavex.World.SiteData.Cell)? pair =
                    controller != null ? PreviewCells(view) : null;
                if (pair is { } cells)
                {
                    // The preview fence stays set for every preset view and is cleared with two
                    // nulls once they are done.
                    controller.SetCaptureFence(cells.Item1, cells.Item2);
                    foreach ((string name, float distance, float pitch, _) in PlayViews)
                    {
                        // The heading is Atan2(x, z) of the direction from the fence center to the
                        // second cell, measured from +z toward +x; a direction of (1,0) gives π/2.
                        Vector2 toward = new Vector2(cells.Item2.x - lit.x, cells.Item2.z - lit.y).normalized;
                        Frame(new Vector2(cells.Item1.x, cells.Item1.z), distance, pitch, Mathf.Atan2(toward.x, toward.y));
                        for (int i = 0; i < 4; i++) { camera.Render(); yield return null; }
                        shots.Shoot(name + "-fence-preview");
                    }
                    controller.SetCaptureFence(null, null);
                }
                else Debug.Log("Capture: no post with an open neighbor for the fence preview.");
            }

            // A goat on a long walk, looked for for up to 90 s.
            GameObject walker = null;
            // Polls for up to 90 s of real time, checking again every 0.25 s.
            float deadline = Time.realtimeSinceStartup + 90f;
            while (walker == null && Time.realtimeSinceStartup < deadline)
            {
                double now = bootstrap.ServerNow;
                foreach ((string id, GameObject goat, JObject data) in view.Goats)
                {
                    // Skips goats that are destroyed, inactive, without data or carrying a deathAt
                    // entry.
                    if (goat == null || !goat.activeInHierarchy || data == null || data["deathAt"] != null) continue;
                    GoatMotion.Sample sample = GoatMotion.SampleAt(data, now);
                    // A finished or stationary motion sample cannot be a walker.
                    if (sample.Done || sample.From == sample.To) continue;
                    // The walk must still have more than 1500 left, in ServerNow's units, before
                    // its last arrival time, so that it keeps moving through the four shots.
                    if (data["motion"] is JObject motion && motion["arrivalTimes"] is JArray arrivals
                        && arrivals.Count > 0 && (double)arrivals[arrivals.Count - 1] - now > 1500d)
                    {
                        walker = goat;
                        Debug.Log("Capture: walking goat " + id);
                        break;
                    }
                }
                if (walker == null) yield return new WaitForSecondsRealtime(0.25f);
            }
            if (walker == null) Debug.Log("Capture: no walking goat within 90 s.");
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    // The goat is reframed before each shot because it keeps moving between them.
                    FrameGoat(walker, 2f, 1.7f);
                    shots.Shoot($"eye-goats-walk-{i}");
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }

            // The walker shooed: wait until it has left the world, then follow its fading ghost.
            if (walker != null && bootstrap.Controller is { } shooer)
            {
                // The GameObject's name serves as the goat id for the shoo and for the lookups
                // that follow.
                string goatId = walker.name;
                FrameGoat(walker, 2.2f, 2.4f);
                Vector3 away = camera.transform.position - walker.transform.position;
                // The camera backs off 2 units away from the goat and rises by AdoptedChaseFit,
                // and this eye stays fixed for every shoo shot.
                camera.transform.position += away.normalized * 2f + Vector3.up * AdoptedChaseFit;
                Vector3 eye = camera.transform.position;
                Vector3 look = walker.transform.position + Vector3.up * 0.45f;
                camera.transform.LookAt(look);
                shots.Shoot("shoo-0");
                // The view is given the id through ExpectShoo before the shoo is submitted.
                view.ExpectShoo(new[] { goatId });
                shooer.Submit(new JObject { ["type"] = "shoo", ["ids"] = new JArray(goatId) }, null, false);
                float until = Time.realtimeSinceStartup + 10f;
                while (Time.realtimeSinceStartup < until)
                {
                    // Waits up to 10 s for the id to leave the world's goat list; if World or its
                    // goats array is missing, the wait runs to the timeout and the shots go ahead
                    // anyway.
                    if (view.World?["goats"] is JArray goats && goats.All(goat => (string)goat["id"] != goatId)) break;
                    yield return null;
                }
                float start = Time.realtimeSinceStartup;
                // Offsets in seconds after the goat has left; each shot waits until real time has
                // passed its offset.
                float[] stamps = { 0f, 0.2f, 0.4f, 0.6f, AdoptedChaseFit, 1.05f };
                for (int i = 0; i < stamps.Length; i++)
                {
                    while (Time.realtimeSinceStartup - start < stamps[i]) yield return null;
                    (string, GameObject, float, float) ghost = view.VanishingGoats.FirstOrDefault(entry => entry.Item1 == goatId);
                    camera.transform.position = eye;
                    // Turns 60% of the way from the first aim toward the ghost.
                    camera.transform.LookAt(ghost.Item2 != null
                        ? Vector3.Lerp(look, ghost.Item2.transform.position + Vector3.up * 0.45f, 0.6f) : look);
                    Debug.Log(string.Format("Capture: shoo {0:0.0} s, ghost {1}.", stamps[i],
                        ghost.Item2 != null ? string.Format("opacity {0:0.00}", ghost.Item3) : "gone"));
                    shots.Shoot($"shoo-{i + 1}");
                }
            }

            // A small review herd grazing outside the nearest fence.
            Vector2 herdAt = FenceNearest(view, -34f, 0f) is { } segment ? OutsideFence(segment, 7f) : new Vector2(-45f, -10f);
            List<string> herdCells = HerdCells(view, herdAt, 3);
            view.AddReviewGoats(herdCells);
            // Gives the added review goats 1.5 s of real time before they are looked up.
            yield return new WaitForSecondsRealtime(1.5f);
            List<GameObject> herd = new();
            foreach (string cell in herdCells)
            {
                GameObject goat = view.ReviewGoat(cell);
                // Cells with no review goat are left out of the herd.
                if (goat is not null) herd.Add(goat);
            }
            if (herd.Count > 0)
            {
                for (int i = 0; i < 4; i++)
                {
                    FrameGoat(herd[0], 1.8f, 1.6f);
                    shots.Shoot($"eye-goats-graze-{i}");
                    yield return new WaitForSecondsRealtime(1.2f);
                }
                Vector3 centroid = Vector3.zero;
                foreach (GameObject goat in herd) centroid += goat.transform.position;
                // herd.Count is at least one here, so the average never divides by zero.
                centroid /= herd.Count;
                (float x, float z) = SiteFrame.FromUnity(centroid);
                // Stands 6.5 and 3.5 back in site coordinates from the herd's centroid and looks
                // 0.4 above it.
                camera.transform.position = shots.Above(new Vector2(x - 6.5f, z - 3.5f), 1.5f);
                camera.transform.LookAt(centroid + Vector3.up * 0.4f);
                shots.Shoot("eye-goats-herd");
                foreach ((string name, float distance, float pitch, float heading) in PlayViews)
                {
                    Frame(new Vector2(x, z), distance, pitch, heading);
                    // One extra frame passes after each framing, before the three renders.
                    yield return null;
                    for (int i = 0; i < 3; i++) { camera.Render(); yield return null; }
                    shots.Shoot(name + "-goats");
                }
            }
            else Debug.Log("Capture: no cells for the review goats.");

            // The preset views over the fence center are shot again under the "-life" names.
            if (FenceCenter(view) is Vector2 life)
                foreach ((string name, float distance, float pitch, float heading) in PlayViews)
                {
                    Frame(life, distance, pitch, heading);
                    for (int i = 0; i < 4; i++) { camera.Render(); yield return null; }
                    shots.Shoot(name + "-life");
                }

            // Wildlife around the planting.
            camera.transform.position = shots.Above(new Vector2(-20f, -6f), 1.5f);
            camera.transform.LookAt(shots.Above(new Vector2(-13f, 3f), 1.5f));
            // Waits AdoptedChaseFit seconds of real time with the camera facing the planting.
            yield return new WaitForSecondsRealtime(AdoptedChaseFit);
            Wildlife wildlife = bootstrap.Living?.Creatures;
            // Needs Living, its Creatures and a WildlifeFocus point; otherwise all wildlife and
            // dusk shots are skipped.
            if (bootstrap.Living != null && wildlife != null && bootstrap.Living.WildlifeFocus() is Vector3 focus)
            {
                Debug.Log(string.Format("Capture: wildlife {0} creatures, {1} near, update {2:0.000} ms, rebuild {3:0.000} ms in slices of at most {4:0.000} ms ({5} rebuilds).",
                    wildlife.CreatureCount, wildlife.NearCount, wildlife.UpdateMs, bootstrap.Living.WildlifeBuildMs,
                    bootstrap.Living.WildlifeSliceMs, bootstrap.Living.WildlifeBuilds));
                (float focusX, float focusZ) = SiteFrame.FromUnity(focus);
                Vector2 stand = new Vector2(focusX, focusZ) + new Vector2(-4.5f, -3.5f);
                camera.transform.position = shots.Above(new Vector2(stand.x, stand.y), 1.5f);
                camera.transform.LookAt(focus);
                for (int i = 0; i < 3; i++) { camera.Render(); yield return null; }
                shots.Shoot("eye-wildlife-0");

                // A resting bird followed through its take-off.
                int bird = wildlife.FirstNearBird();
                // A negative index means no bird is near.
                if (bird >= 0)
                {
                    float now = wildlife.Time;
                    float takeoff = -1f;
                    // Scans the wildlife clock in 0.05 steps from 1.3 to 30 ahead for a resting
                    // pose followed by a non-resting one; takeoff stays -1 if none is found.
                    for (float at = now + 1.3f; at < now + 30f; at += 0.05f)
                    {
                        if (wildlife.TryPose(bird, at, out WildlifeFlight.Pose resting) && resting.resting
                            && wildlife.TryPose(bird, at + 0.05f, out WildlifeFlight.Pose flying) && !flying.resting)
                        {
                            takeoff = at;
                            break;
                        }
                    }
                    // The watching spot comes from the bird's pose now and does not move during
                    // the shots.
                    wildlife.TryPose(bird, now, out WildlifeFlight.Pose start);
                    (float birdX, float birdZ) = SiteFrame.FromUnity(start.position);
                    Vector2 watch = new Vector2(birdX, birdZ) + new Vector2(-4f, -3.5f);
                    if (takeoff > 0f)
                    {
                        while (wildlife.Time < takeoff - 1.2f) yield return null;
                        float fieldOfView = camera.fieldOfView;
                        // A narrow field of view for the distant bird, put back after the
                        // fourteenth shot.
                        camera.fieldOfView = 24f;
                        for (int i = 0; i < 14; i++)
                        {
                            wildlife.TryPose(bird, wildlife.Time, out WildlifeFlight.Pose pose);
                            camera.transform.position = shots.Above(new Vector2(watch.x, watch.y), 1.5f);
                            camera.transform.LookAt(pose.position);
                            shots.Shoot($"eye-bird-{i}");
                            float next = wildlife.Time + 0.4f;
                            while (wildlife.Time < next) yield return null;
                        }
                        camera.fieldOfView = fieldOfView;
                    }
                    else Debug.Log("Capture: the bird does not take off within 30 s.");
                }
                else Debug.Log("Capture: no bird near the planting.");

                if (wildlife.FlyingButterfly is { } butterfly)
                {
                    // Takes the horizontal direction from Item2 to Item1; when its squared length
                    // is 0.01 or less, Vector3.forward is used instead.
                    Vector3 facing = Vector3.ProjectOnPlane(butterfly.Item1 - butterfly.Item2, Vector3.up);
                    facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
                    // Places the camera 0.32 along that direction, 0.1 up and 0.1 to the side,
                    // close to the butterfly.
                    camera.transform.position = butterfly.Item1 + facing * 0.32f + Vector3.up * 0.1f
                        + Vector3.Cross(Vector3.up, facing) * 0.1f;
                    camera.transform.LookAt(butterfly.Item1);
                    shots.Shoot("eye-wildlife-butterfly");
                }
                else Debug.Log("Capture: no butterfly in flight.");

                if (wildlife.PerchedBird is { } perched)
                {
                    Vector3 facing = Vector3.ProjectOnPlane(perched.Item1 - perched.Item2, Vector3.up);
                    facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
                    float fieldOfView = camera.fieldOfView;
                    // A narrow 18° view from 3 units out and 0.6 up, put back right after the
                    // shot.
                    camera.fieldOfView = 18f;
                    camera.transform.position = perched.Item1 + facing * 3f + Vector3.up * 0.6f;
                    camera.transform.LookAt(perched.Item1);
                    shots.Shoot("eye-wildlife-bird");
                    camera.fieldOfView = fieldOfView;
                }
                else Debug.Log("Capture: no perched bird.");

                // Dusk: the clock stepped from 17 h until the daylight is low, then restored.
                SiteLighting lighting = bootstrap.Lighting;
                if (lighting != null)
                {
                    // The hour and the advance flag are saved and restored after the dusk shot;
                    // advancing is turned off so the stepped hour stays put.
                    bool advance = lighting.advanceTime;
                    float hour = lighting.hour;
                    lighting.advanceTime = false;
                    // Steps the hour by 0.05 from 17 and stops at the first daylight strictly
                    // between 0.2 and 0.5. If none is found before AdoptedChaseField, the last
                    // step is kept.
                    for (float at = 17f; at < AdoptedChaseField; at += 0.05f)
                    {
                        lighting.hour = at;
                        lighting.Apply();
                        float daylight = lighting.Daylight;
                        if (daylight > 0.2f && daylight < 0.5f) break;
                    }
                    Debug.Log($"Capture: dusk at {lighting.hour:0.00} h, daylight {lighting.Daylight:0.00}.");
                    // One second of real time passes before the owl is looked for.
                    yield return new WaitForSecondsRealtime(1f);
                    if (wildlife.OwlPosition is Vector3 owl)
                    {
                        Vector3 aim = CameraTarget();
                        // Places the camera on the horizontal line from CameraTarget through the
                        // owl, 6 beyond it and 1.5 lower, so it looks up at the owl.
                        Vector3 away = Vector3.ProjectOnPlane(owl - aim, Vector3.up);
                        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                        camera.transform.position = owl + away * 6f + Vector3.down * 1.5f;
                        camera.transform.LookAt(owl);
                        shots.Shoot("eye-wildlife-dusk");
                    }
                    else Debug.Log("Capture: no pueo at dusk.");
                    lighting.hour = hour;
                    lighting.advanceTime = advance;
                    lighting.Apply();
                }
            }
            else Debug.Log("Capture: no wildlife habitat for the wildlife views.");

            // The grass push capture runs only when the launch arguments contain
            // "-captureGrassPush", and Shoot and Note are passed to it.
            if (Torlavex.LaunchArguments.Has("-captureGrassPush"))
                yield return CaptureGrassPush(view, camera, shots.Shoot, Note);

            // The near clip plane is set to 2 after the last shot.
            camera.nearClipPlane = 2f;
        }
    }
}
