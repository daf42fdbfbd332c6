/*
 * Drives an unattended photo run of the garden wildlife and ends the application with a status
 * code: 2 for a missing component or a malformed roost argument, 3 when no wildlife turns up, 0
 * when finished. Creatures hides all UI, takes the camera from its controller and freezes the day,
 * then waits for the creatures and their atlas. After that it either runs the roost shots for each
 * numeric hour, or takes the creature sheet once and walks each requested hour through fixed views
 * of the tree, birds, butterflies and owl. Each hour sets lighting.hour and calls Apply before any
 * shot, and the report is written after the last hour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Torlavex;
using Torlavex.CameraControl;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private IEnumerator Creatures(string folder)
        {
            string output = Path.Combine(folder, "creatures");
            Directory.CreateDirectory(output);
            SiteBootstrap bootstrap = GetComponent<SiteBootstrap>();
            // Any one of these missing makes the run pointless, so it stops with code 2 before
            // anything is changed.
            if (bootstrap == null || bootstrap.CameraController == null || bootstrap.Lighting == null || bootstrap.Living == null)
            {
                Debug.LogError("Window creatures: no site, camera controller, lighting or living world.");
                Application.Quit(2);
                yield break;
            }
            // Every document is hidden, so no scene chrome or HUD ends up in
            // the photographs.
            foreach (UIDocument document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (document.rootVisualElement != null)
                    document.rootVisualElement.style.display = DisplayStyle.None;
            SiteCameraController controller = bootstrap.CameraController;
            Camera camera = controller.GetComponent<Camera>() ?? Camera.main;
            // Kept so every view that changes the field of view can put it back, and the run ends
            // with it restored.
            float gameFov = camera.fieldOfView;
            // The shots set the camera themselves; a live controller would
            // put its own transform over them.
            controller.enabled = false;
            camera.nearClipPlane = 0.03f;
            SiteLighting lighting = bootstrap.Lighting;
            // Every shot sets lighting.hour; the day must not roll on by itself
            // between one shot and the next.
            lighting.advanceTime = false;

            List<CreatureShot> shots = new List<CreatureShot>();

            // -windowCreaturesRoost X,Z points the framing at that part of the
            // garden (the site frame, metres) instead of the tree.
            string[] where = Argument("-windowCreaturesRoost")?.Split(',');
            // Default focus; the camera starts at (focusX - 13, focusZ - 11) at 1.7 height, so
            // -roost -0.57,-13.14 puts it at (-13.57, -24.14).
            float focusX = -13f;
            float focusZ = 3f;
            // Both parts must parse with the invariant culture, so "1,5,2" or a missing part falls
            // to the error branch instead of a silent default.
            if (where != null && where.Length == 2
                && float.TryParse(where[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float whereX)
                && float.TryParse(where[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float whereZ))
            {
                focusX = whereX;
                focusZ = whereZ;
            }
            else if (where != null)
            {
                Debug.LogError("Window creatures: -windowCreaturesRoost takes X,Z in the site frame, such as -windowCreaturesRoost -0.57,-13.14.");
                Application.Quit(2);
                yield break;
            }
            var run = new RunScope { gameFov = gameFov, bootstrap = bootstrap, camera = camera, shots = shots, output = output, focusX = focusX, focusZ = focusZ };
            camera.transform.position = run.SitePoint(focusX - 13f, focusZ - 11f, 1.7f);
            camera.transform.LookAt(run.SitePoint(focusX, focusZ, CarryToleranceDb));

            // The wildlife is built a few seconds after the scene loads. Wait
            // for it before asking anything.
            float deadline = Time.realtimeSinceStartup + 60f;
            while ((bootstrap.Living.Creatures == null || bootstrap.Living.Creatures.NearCount == 0)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            var wildlife = run.wildlife = bootstrap.Living.Creatures;
            // Checked again after the loop because it may have ended on the deadline rather than
            // on the wildlife appearing.
            if (wildlife == null || wildlife.NearCount == 0)
            {
                Debug.LogError("Window creatures: no wildlife near the seeded planting. Seed the world with seed-world.mjs.");
                Application.Quit(3);
                yield break;
            }
            // Wait until the atlas exists, so the first shots don't show an
            // empty one.
            while (!wildlife.AtlasReady && Time.realtimeSinceStartup < deadline)
                yield return null;
            // The atlas may still not be ready here if the deadline ran out; the run goes on and
            // the log shows it.
            Debug.Log($"Window creatures: {wildlife.CreatureCount} creatures, {wildlife.NearCount} near, atlas {(wildlife.AtlasReady ? "ready" : "not ready")}.");
            wildlife.SaveAtlas(Path.Combine(output, "atlas"));
            Debug.Log("Window creatures: meshes " + wildlife.MeshSizes());

            // -windowHours gives the hours, "dusk" meaning the dusk grade.
            run.hourName = "";
            // With no argument the run uses the single hour 11.
            string[] hours = Argument("-windowHours")?.Split(',') ?? new[] { "11" };

            // With a roost given, every hour only takes the roost's shots.
            if (where != null)
            {
                foreach (string hour in hours)
                {
                    if (!float.TryParse(hour, NumberStyles.Float, CultureInfo.InvariantCulture, out float roostHour))
                        continue;
                    run.hourName = hour.Trim();
                    lighting.hour = roostHour;
                    lighting.Apply();
                    yield return run.Roost();
                }
                run.WriteCreatures();
                Debug.Log($"Window creatures: done ({shots.Count} views).");
                Application.Quit(0);
                yield break;
            }

            // The creature sheet is taken once, at the first hour;
            // -windowCreaturesSheetOnly stops there.
            if (float.TryParse(hours[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float daytime))
            {
                lighting.hour = daytime;
                lighting.Apply();
            }
            yield return CreatureSheet(camera, wildlife, Path.Combine(output, "sheet"), run.SitePoint(-13f, 3f, 14f));
            Debug.Log("Window creatures: " + wildlife.SyncCheck());
            // Emptying hours skips the loop below, so the report is still written and the run
            // still exits with code 0.
            if (Array.IndexOf(LaunchArguments.All, "-windowCreaturesSheetOnly") >= 0)
                hours = Array.Empty<string>();
            camera.fieldOfView = gameFov;

            foreach (string hour in hours)
            {
                run.hourName = hour.Trim();
                // "dusk": spin the day until the daylight reaches the dusk grade.
                if (run.hourName == "dusk")
                {
                    // Steps from 17 h by LoudnessWindow and stops at the first hour whose Daylight
                    // lies strictly between 0.2 and 0.5; if none does, the last hour tried before
                    // 20 stays set.
                    for (float h = 17f; h < 20f; h += LoudnessWindow)
                    {
                        lighting.hour = h;
                        lighting.Apply();
                        if (lighting.Daylight is > 0.2f and < 0.5f)
                            break;
                    }
                }
                else if (float.TryParse(run.hourName, NumberStyles.Float, CultureInfo.InvariantCulture, out float when))
                {
                    lighting.hour = when;
                    lighting.Apply();
                }
                else
                    continue;
                Debug.Log($"Window creatures: hour {run.hourName} ({lighting.hour:0.00} h, daylight {lighting.Daylight:0.00}).");
                camera.fieldOfView = gameFov;

                // A view of the tree and its life from eye height.
                camera.transform.position = run.SitePoint(-26f, -8f, 1.7f);
                camera.transform.LookAt(run.SitePoint(-13f, 3f, CarryToleranceDb));
                // Forty frames let the new lighting and framing settle before the shot.
                for (int i = 0; i < 40; i++) yield return null;
                yield return run.Shot("life-eye", run.SitePoint(-13f, 3f, CarryToleranceDb), uint.MaxValue);

                // The ground view, framed by the orbit controller.
                controller.Frame(run.SitePoint(-13f, 3f, 0f), 60f, 0.22f, -1.2f);
                for (int i = 0; i < 40; i++) yield return null;
                yield return run.Shot("life-ground", run.SitePoint(-13f, 3f, 0f), uint.MaxValue);

                camera.transform.position = run.SitePoint(-20f, -6f, CarryToleranceDb);
                camera.transform.LookAt(run.SitePoint(-13f, 3f, CarryToleranceDb));
                for (int i = 0; i < StepsBefore; i++) yield return null;

                // A perched bird; failing that, a bird that lands at the end
                // of its flight.
                int perched = run.FindResting(true, 7f, float.MaxValue);
                if (perched < 0)
                {
                    var (landing, _, landed) = run.FindTakeoff(true, 0f, float.MaxValue);
                    if (landing >= 0)
                    {
                        // Waits until 0.3 s after the landing time so the shot finds the bird
                        // already down.
                        yield return run.WaitUntil(landed + 0.3f, null);
                        perched = landing;
                    }
                }
                if (perched >= 0)
                {
                    uint birdSalt = wildlife.SpeciesOf(perched);
                    Vector3 roost = run.PoseAt(perched, wildlife.Time);
                    // The side is worked out once from the first position and reused by every
                    // staged view, so all of them look at the bird from the same direction.
                    Vector3 roostFrom = run.AwayFromHome(perched, roost);

                    // The perched bird from far to near.
                    (string name, float distance, float height, float cameraFov)[] staged =
                    {
                        ("bird-perched-far2", 120f, 14f, gameFov),
                        ("bird-perched-far", 35f, 14f, gameFov),
                        ("bird-perched-mid", 10f, PadClearance, gameFov),
                        ("bird-perched-close", 2f, 10f, gameFov),
                        ("bird-perched-detail", CarryToleranceDb, 8f, PadClearance)
                    };
                    foreach ((string name, float distance, float height, float cameraFov) in staged)
                    {
                        // Each staged entry gives distance, height and field of view; only the
                        // detail view changes the field of view, to PadClearance.
                        run.Aim(roost, roostFrom, distance, height, cameraFov);
                        for (int i = 0; i < StepsBefore; i++) yield return null;
                        yield return run.Shot(name, run.PoseAt(perched, wildlife.Time), birdSalt);
                    }

                    // A run over the perch, a shot every 0.12 s of the
                    // wildlife's time.
                    run.Aim(roost, roostFrom, 1.6f, 8f, 30f);
                    for (int i = 0; i < 16; i++)
                    {
                        // The target time is taken before the shot, so the wait only covers what
                        // is left of the 0.12 s after Shoot returns.
                        float at = wildlife.Time + 0.12f;
                        yield return run.Shot($"bird-activity-{i:00}", run.PoseAt(perched, wildlife.Time), birdSalt);
                        yield return run.WaitUntil(at, null);
                    }

                    // Burst gets a position getter and an empty aim action, so the camera stays
                    // where the activity run left it.
                    yield return run.Motion("bird-perched-motion", 90, () => run.PoseAt(perched, wildlife.Time), () => { });

                    // The same roost at each distance, once as a mesh and once
                    // as an impostor.
                    foreach ((string name, float distance) in new (string, float)[] { ("bird-lod-2m", 2f), ("bird-lod-10m", 10f), ("bird-lod-16m", 16f) })
                    {
                        // Aimed once per distance, so the mesh and impostor frames share the same
                        // framing and differ only in the forced mode.
                        run.Aim(run.PoseAt(perched, wildlife.Time), roostFrom, distance, PadClearance, gameFov);
                        foreach (bool forced in new[] { true, false })
                        {
                            wildlife.ForceMesh = forced;
                            // Three frames let the change of ForceMesh show before the shot.
                            for (int i = 0; i < 3; i++)
                                yield return null;
                            yield return run.Shot(name + "-" + (forced ? "mesh" : "impostor"), run.PoseAt(perched, wildlife.Time), birdSalt);
                        }
                        // Reset after each distance so no later shot runs with a forced mode.
                        wildlife.ForceMesh = default;
                    }
                }
                else
                    Debug.Log("Window creatures: no perched bird.");

                // The bird in flight at three distances, shot part way into
                // its flight.
                foreach ((string name, float distance, float elevation) in new[] { ("bird-flying-close", 3f, 8f), ("bird-flying-mid", PadClearance, 10f), ("bird-flying-far", 40f, PadClearance) })
                {
                    // A fresh flight is looked up for each distance, so each one may be a
                    // different bird.
                    var (flyer, start, end) = run.FindTakeoff(true, CarryToleranceDb, float.MaxValue);
                    if (flyer < 0)
                    {
                        Debug.Log($"Window creatures: no bird flight for {name}.");
                        continue;
                    }
                    uint withBirds = wildlife.SpeciesOf(flyer);
                    // Shot 45% of the way in; a flight from 10 s to 12 s is photographed at 10.9
                    // s.
                    float at = start + (end - start) * 0.45f;
                    Vector3 side = run.FlightSide(flyer, at);
                    // The first wait keeps the camera on the bird until just before take-off, and
                    // the second follows it to the chosen moment.
                    yield return run.WaitUntil(start - CarryToleranceDb, () => run.Aim(run.PoseAt(flyer, wildlife.Time), side, distance, elevation, 30f));
                    yield return run.WaitUntil(at, () => run.Aim(run.PoseAt(flyer, wildlife.Time), side, distance, elevation, 30f));
                    yield return run.Shot(name, run.PoseAt(flyer, wildlife.Time), withBirds);
                    if (name == "bird-flying-close")
                    {
                        var (again, off2, _) = run.FindTakeoff(true, CarryToleranceDb, float.MaxValue);
                        if (again >= 0)
                        {
                            Vector3 side2 = Vector3.zero;
                            // The action refreshes side2 while waiting, so the burst takes the
                            // direction of the bird near take-off rather than the zero vector it
                            // starts as.
                            yield return run.WaitUntil(off2 - 0.3f, () => side2 = run.FlightSide(again, wildlife.Time));
                            yield return run.Motion("bird-flight-motion", 60, () => run.PoseAt(again, wildlife.Time), () => run.Aim(run.PoseAt(again, wildlife.Time), side2, distance, elevation, 30f));
                        }
                    }
                }

                // A settled butterfly, close, as a mesh and as an impostor.
                int settled = run.FindResting(false, 3f, 1.3f);
                if (settled < 0)
                    settled = run.FindResting(false, 3f, float.MaxValue);
                if (settled >= 0)
                {
                    Vector3 rest = run.PoseAt(settled, wildlife.Time);
                    run.Aim(rest, run.AwayFromHome(settled, rest), 0.6f, 35f, gameFov);
                    for (int i = 0; i < StepsBefore; i++) yield return null;
                    yield return run.Shot("butterfly-settled-close", run.PoseAt(settled, wildlife.Time), wildlife.SpeciesOf(settled));
                    foreach (bool forced in new[] { true, false })
                    {
                        wildlife.ForceMesh = forced;
                        for (int i = 0; i < 3; i++)
                            yield return null;
                        yield return run.Shot("butterfly-lod-0.6m-" + (forced ? "mesh" : "impostor"), run.PoseAt(settled, wildlife.Time), wildlife.SpeciesOf(settled));
                    }
                    wildlife.ForceMesh = default;
                }
                else
                    Debug.Log("Window creatures: no settled butterfly.");

                // The butterfly in flight at four distances.
                foreach ((string name, float distance, float elevation) in new[] { ("butterfly-flying-close", OwlLean, 25f), ("butterfly-flying-mid", 3f, 25f), ("butterfly-flying-far", 10f, 20f), ("butterfly-flying-far2", 40f, 16f) })
                {
                    // A flight under the 2.2 limit is tried first, then any flight.
                    var (flyer, start, end) = run.FindTakeoff(false, 1f, 2.2f);
                    if (flyer < 0)
                        (flyer, start, end) = run.FindTakeoff(false, 1f, float.MaxValue);
                    if (flyer < 0)
                    {
                        Debug.Log($"Window creatures: no butterfly flight for {name}.");
                        continue;
                    }
                    // Shot 40% of the way in; the view side comes from where the butterfly will be
                    // at that moment, not where it is now.
                    float at = start + (end - start) * 0.4f;
                    Vector3 side = run.AwayFromHome(flyer, run.PoseAt(flyer, at));
                    yield return run.WaitUntil(start - 1f, () => run.Aim(run.PoseAt(flyer, wildlife.Time), side, distance, elevation, 30f));
                    yield return run.WaitUntil(at, () => run.Aim(run.PoseAt(flyer, wildlife.Time), side, distance, elevation, 30f));
                    yield return run.Shot(name, run.PoseAt(flyer, wildlife.Time), wildlife.SpeciesOf(flyer));
                    if (name == "butterfly-flying-close")
                        yield return run.Motion("butterfly-flight-motion", 60, () => run.PoseAt(flyer, wildlife.Time), () => run.Aim(run.PoseAt(flyer, wildlife.Time), side, distance, elevation, 30f));
                }

                // The owl, from the side away from the orbit target, followed
                // for a few frames before each shot.
                for (int i = 0; i < 10; i++)
                    yield return null;
                if (wildlife.OwlPosition is Vector3 owl)
                {
                    foreach ((string name, float distance) in new[] { ("owl-close", 6f), ("owl-far", 40f) })
                    {
                        // Flattened to the ground plane so the camera stands beside the owl rather
                        // than above or below it; under 0.1 m from the target, forward is used.
                        Vector3 away = Vector3.ProjectOnPlane(owl - controller.Target, Vector3.up);
                        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                        for (int i = 0; i < StepsBefore; i++)
                        {
                            // The camera follows the owl each frame while it is present; if it
                            // vanishes the camera keeps its last placement.
                            if (wildlife.OwlPosition is Vector3 now)
                            {
                                camera.fieldOfView = gameFov;
                                camera.transform.position = now + away * distance + Vector3.down * CarryToleranceDb;
                                camera.transform.LookAt(now);
                            }
                            yield return null;
                        }
                        // If the owl has gone by now, its position from before the loop is used.
                        yield return run.Shot(name, wildlife.OwlPosition ?? owl, 2u);
                    }
                }
                Debug.Log($"Window creatures: {wildlife.SyncCheck()}");

                // The eye view again with only the GPU simulation drawn.
                camera.fieldOfView = gameFov;
                camera.transform.position = run.SitePoint(-26f, -8f, 1.7f);
                camera.transform.LookAt(run.SitePoint(-13f, 3f, CarryToleranceDb));
                // Switched off right after the shot so later hours and the timing below are taken
                // with everything drawn.
                wildlife.GpuOnly = true;
                for (int i = 0; i < 10; i++)
                    yield return null;
                yield return run.Shot("life-eye-gpu-only", run.SitePoint(-13f, 3f, CarryToleranceDb), uint.MaxValue);
                wildlife.GpuOnly = false;
                // The mean is reported per hour, alongside the running maximum.
                var (meanMs, frames) = wildlife.TakeUpdateMean();
                Debug.Log($"Window creatures: hour {run.hourName} done. Wildlife update: mean {meanMs:0.000} ms over {frames} frames, max so far {wildlife.UpdateMsMax:0.000} ms, {wildlife.NearCount} near, {wildlife.MeshCount} meshes.");
            }
            run.WriteCreatures();
            // Put back so the camera leaves the run with the field of view it had at the start.
            camera.fieldOfView = gameFov;
            Debug.Log($"Window creatures: done ({shots.Count} views).");
            Application.Quit(0);
        }

        /// The sheet: each kind replayed alone in front of the camera at rest and taking off.
        private IEnumerator CreatureSheet(Camera camera, Torlavex.Live.Wildlife wildlife, string folder, Vector3 at)
        {
            Directory.CreateDirectory(folder);
            var sheet = new BehaviorScope { camera = camera, wildlife = wildlife, folder = folder, at = at };
            camera.transform.position = at;
            camera.transform.rotation = Quaternion.identity;
            foreach (bool bird in new[] { true, false })
            {
                string kind = bird ? "bird" : "butterfly";
                yield return sheet.Sequence(kind + "-rest", sheet.RestingFor(bird, 3f), 3f, bird ? 2f : 0.6f, true);
                int index = sheet.TakingOff(bird, out float start);
                while (index >= 0 && wildlife.Time < start) yield return null;
                yield return sheet.Sequence(kind + "-takeoff", index, 3f, bird ? 2f : 0.6f, false);
            }
            wildlife.SetReview(Array.Empty<Torlavex.Live.Wildlife.NearCreature>());
        }
    }
}
