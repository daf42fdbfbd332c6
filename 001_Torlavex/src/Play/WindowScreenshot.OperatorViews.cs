/*
 * Two capture coroutines for the screenshot behaviour. OtherWalkSlip takes over the dog's motion
 * through animals.Drive and collects its leg soles with stance flags. It then waits for a goat
 * that still has enough of its walk left, collects that goat's soles, captures a named slip after
 * each animal and logs a JSON skip line when an animal is missing. OperatorViews hides all UI,
 * takes manual control of the camera and lighting, waits for wildlife, shoots wide orbit views and
 * then near views of resting creatures. Each Probe leaves its score in the shared _bestScore
 * field, and the _views buffer is opened before the shots and written out as views.json at the
 * end.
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
using Torlavex.Live;
using Torlavex.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>Foot trails of the other creatures: the dog driven east from where it
        /// stands, then the first goat still on its wander.</summary>
        IEnumerator OtherWalkSlip(WorldView view, SiteController controller, List<string> log)
        {
            // animals may be null, so the dog branch checks it with ?. before touching Dog.
            var animals = SiteAnimals.Active;
            var trails = new List<(Vector3 sole, bool stance)[]>();
            var report = new GoatTrails { trails = trails, log = log };
            if (animals?.Dog != null && animals.Dog.Root.activeInHierarchy)
            {
                // Walk east from the dog's current position.
                var (x, z) = SiteFrame.FromUnity(animals.Dog.Root.transform.position);
                var start = new Vector2(x, z);
                var t0 = animals.Now;
                Vector2 heading = new Vector2(1, 0);
                // Drive replaces the dog's own motion with a straight line that moves one unit per
                // unit of animals.Now along heading; for example, t - t0 = 2 gives start + (2, 0).
                animals.Drive = t => new DogState { position = start + heading * (float)(t - t0), forward = heading,
                    velocity = heading, activity = "review" };
                var end = Time.time + 6f;   // six seconds of walk
                while (Time.time < end)
                {
                    yield return null;
                    // Soles are recorded only once more than one second has passed, so the trail
                    // covers the last five seconds of the walk.
                    if (Time.time > end - 5f)
                        trails.Add(animals.Dog.Locomotion.Legs
                            .Select(l => (sole: l.sole, stance: l.stance && !l.settling)).ToArray());
                }
                // Clearing Drive hands the dog back to its normal behaviour before the capture.
                animals.Drive = null;
                report.Report("bridge-walk");
            }
            else log.Add("  {\"slip\": \"bridge-walk\", \"skipped\": \"no Bridge on this site\"}");
            // A goat on the wander (travelling, not resting): foot trail across the walk.
            if (!view.Goats.Any())
                for (int i = 0; i < 3; i++)
                    controller.DevAction(new JObject { ["type"] = "debug.goat.add" });
            GameObject goat = null;
            var deadline = Time.realtimeSinceStartup + 40f;
            // The loop polls every half second of real time and gives up after 40 s, which leaves
            // goat null.
            while (goat == null && Time.realtimeSinceStartup < deadline)
            {
                var set = GetComponent<SiteBootstrap>();
                // A goat qualifies when it is active, has no deathAt, and the last of its motion
                // arrivalTimes is more than 6000 ahead of ServerNow, the margin the skip message
                // reports as 6 s.
                goat = view.Goats
                    .Where(g => g.Item2 != null && g.Item2.activeInHierarchy && g.Item3?["deathAt"] == null
                        && (g.Item3?["motion"] is JObject mo
                            ? ((double?)((mo["arrivalTimes"] as JArray)?.Last) ?? 0) - set.ServerNow > 6000 : false))
                    .Select(g => g.Item2).FirstOrDefault();
                if (goat == null) yield return new WaitForSecondsRealtime(0.5f);
            }
            if (goat != null)
            {
                var id = view.Goats.First(g => g.Item2 == goat).Item1;
                var start = goat.transform.position;
                var elapsed = 0f;
                var watchUntil = Time.time + 5f;
                while (Time.time < watchUntil && goat != null && goat.activeInHierarchy)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                    var soles = view.GoatSoles(id);
                    if (soles != null) trails.Add(soles);
                }
                // A goat destroyed during the watch compares equal to null in Unity, so its walked
                // distance is reported as zero.
                var walked = goat != null ? Vector3.Distance(start, goat.transform.position) : 0f;
                report.Report($"goat-walk ({id}, {walked:0.0} m in {elapsed:0.0} s)");
            }
            else log.Add("  {\"slip\": \"goat-walk\", \"skipped\": \"no goat with 6 s of its walk left within 40 s\"}");
        }

        /// <summary>The operator views: wide shots from four points around the site centre,
        /// then a resting bird and a resting butterfly, each shot from its best probed angle
        /// at a list of distances.</summary>
        IEnumerator OperatorViews(string folder)
        {
            var bootstrap = GetComponent<SiteBootstrap>();
            var scene = new WildlifeScene { bootstrap = bootstrap, output = Path.Combine(folder, "operator") };
            Directory.CreateDirectory(scene.output);
            // Each failure quits with its own exit code: 2 for missing site parts, 3 for missing
            // wildlife and 0 on success.
            if (bootstrap == null || bootstrap.CameraController == null || bootstrap.Lighting == null
                || bootstrap.Living == null) { Debug.LogError("Operator views: no site, camera controller, lighting or living world."); Application.Quit(2); yield break; }
            // The interface stays hidden for the shots.
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (doc.rootVisualElement != null) doc.rootVisualElement.style.display = DisplayStyle.None;
            var controller = bootstrap.CameraController; var lighting = bootstrap.Lighting;
            scene.camera = controller.GetComponent<Camera>() ?? Camera.main;
            // The camera controller is switched off so that only this routine places the camera,
            // and lighting stops advancing so all shots share one hour.
            controller.enabled = false;
            scene.camera.nearClipPlane = 0.03f; scene.camera.fieldOfView = 42f;
            lighting.advanceTime = false;
            // Only the first comma-separated value of -windowHours is used, so "14.5,18" sets hour
            // 14.5; a value that fails to parse leaves the lighting as it was.
            if (float.TryParse((Argument("-windowHours") ?? "11").Split(',')[0], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var wHour)) { lighting.hour = wHour; lighting.Apply(); }
            scene.camera.transform.position = scene.AboveGround(-25.28f, -4.61f, 1.7f);
            scene.camera.transform.LookAt(scene.AboveGround(-13.28f, 3.39f, 1.5f));
            var deadline0 = Time.realtimeSinceStartup + 60f;
            // The wait lasts up to 60 s of real time for at least one nearby creature; after a
            // timeout only a null Creatures aborts the run.
            while ((bootstrap.Living.Creatures == null || bootstrap.Living.Creatures.NearCount == 0)
                && Time.realtimeSinceStartup < deadline0) yield return null;
            scene.wildlife = bootstrap.Living.Creatures;
            if (scene.wildlife == null) { Debug.LogError("Operator views: no wildlife."); Application.Quit(3); yield break; }
            yield return new WaitForSecondsRealtime(8f);
            // The handler stays subscribed for every shot and is removed just before the index is
            // written.
            RenderPipelineManager.beginCameraRendering += CalmWind;
            // The JSON array opened here is closed with "\n]\n" at the end, and scene.first is reset
            // together with it.
            scene.views = new StringBuilder("[\n"); scene.first = true;
            // Four wide views from 18 m around the site centre.
            var orbits = new[] { 200f, 290f, 20f, 110f };
            for (int orbit = 0; orbit < orbits.Length; orbit++)
            {
                var yaw = orbits[orbit] * Mathf.Deg2Rad;
                // The yaw in degrees puts the camera 18 m from the centre; 200° gives roughly
                // (-30.19, -2.77) in site x and z, at a height of 1.7.
                scene.camera.transform.position = scene.AboveGround(-13.28f + Mathf.Cos(yaw) * 18f, 3.39f + Mathf.Sin(yaw) * 18f, 1.7f);
                scene.camera.transform.LookAt(scene.AboveGround(-13.28f, 3.39f, 1.6f));
                // Forty frames pass at each new position before any shot is taken.
                for (int t = 0; t < 40; t++)
                {
                    yield return null;
                }
                for (int try_ = 0; try_ < 3; try_++)
                {
                    // Three shots are taken per orbit, 1.2 s of real time apart, and named
                    // wide-orbit-try.
                    yield return scene.Shot($"wide-{orbit}-{try_}", scene.AboveGround(-13.28f, 3.39f, 1.6f), 0xFFFFFFFF, 0f);
                    yield return new WaitForSecondsRealtime(1.2f);
                }
            }
            scene.bestScore = 0f;
            var heights = new[] { 1.6f, 2.4f };
            // When the flag is true, only birds pass the species check below and they are shot at
            // four distances; when it is false, only non-birds pass and they are shot at three.
            foreach (var resting in new[] { true, false })
            {
                var kinds = resting ? new[] { 3f, 6f, 10f, 15f } : new[] { 3f, 6f, 10f };
                int chosen = -1; float chosenDistance = -1;
                var rejected = new List<int>();
                // At most 60 scans run, and the search ends once four different candidates have
                // been probed; every scan that finds no candidate waits half a second.
                for (int scan = 0; scan < 60 && rejected.Count < 4; scan++)
                {
                    int creature = -1;
                    for (int n = 0; n < scene.wildlife.NearCount && creature < 0; n++)
                    {
                        var index = scene.wildlife.NearIndex(n);
                        // A candidate must not have been tried before, must match the species
                        // flag, must have a pose now and must lie within 3.5 ground distance.
                        if (rejected.Contains(index) || WildlifeFlight.IsBird(scene.wildlife.SpeciesOf(index)) != resting
                            || !scene.wildlife.TryPose(index, scene.wildlife.Time, out var pose) || scene.HeightAboveGround(pose.position) > 3.5f) continue;
                        // A creature held in a resting pose for five seconds, not halted for a
                        // frame.
                        bool held = true;
                        // Fifty samples at 0.1 s steps over the next five seconds must all report
                        // resting.
                        for (var sample = scene.wildlife.Time; sample < scene.wildlife.Time + 5f && held; sample += 0.1f)
                            held = scene.wildlife.TryPose(index, sample, out var ahead) && ahead.resting;
                        if (held) creature = index;
                    }
                    if (creature < 0) { yield return new WaitForSecondsRealtime(0.5f); continue; }
                    // A candidate goes on the list as soon as it is picked, whether or not it ends
                    // up chosen, so it is never probed twice.
                    rejected.Add(creature);
                    scene.wildlife.TryPose(creature, scene.wildlife.Time, out var target);
                    for (int turn = 0; turn < 6; turn++)
                        foreach (var height in heights)
                        {
                            yield return scene.Score(target.position, 6f, turn / 6f * Mathf.PI * 2f, height);
                            // After each of the 12 probes at 6 m, chosenDistance holds the highest
                            // scene.bestScore read so far and chosen the creature that gave it; because
                            // it starts at -1, the first probe always sets chosen.
                            if (scene.bestScore > chosenDistance) { chosenDistance = scene.bestScore; chosen = creature; }
                        }
                }
                // With no candidate found, this kind gets no near shots and the loop moves on to
                // the next kind.
                if (chosen < 0) { Debug.Log($"Operator views: no resting {(resting ? "bird" : "butterfly")} below 3.5 m."); continue; }
                foreach (var distance in kinds)
                {
                    // Re-pin the pose: a perched bird may resume flight between sweeps.
                    if (!scene.wildlife.TryPose(chosen, scene.wildlife.Time + 1.5f, out var still) || !still.resting)
                    {
                        var replacement = scene.FindResting(resting, 3f, chosen);
                        // When the chosen creature stops resting and FindPinned returns no
                        // replacement, the remaining distances for this kind are skipped.
                        if (replacement < 0) break;
                        chosen = replacement;
                    }
                    scene.wildlife.TryPose(chosen, scene.wildlife.Time, out var pose);
                    var center = pose.position;
                    var bestScore = -1f; var bestYaw = 0f; var bestHeight = 1.6f;
                    // Twelve turns at two heights give 24 probes; the highest score sets the yaw
                    // and height used for the shot.
                    for (var turn = 0; turn < 12; turn++)
                        foreach (var height in heights)
                        {
                            var yaw = turn / 12f * Mathf.PI * 2f;
                            yield return scene.Score(center, distance, yaw, height);
                            if (scene.bestScore > bestScore) { bestScore = scene.bestScore; bestYaw = yaw; bestHeight = height; }
                        }
                    var (px, pz) = SiteFrame.FromUnity(center);
                    // The best yaw and distance are applied in site x and z around the creature,
                    // and AboveGround converts them back to a world position at the best height.
                    scene.camera.transform.position = scene.AboveGround(px + Mathf.Cos(bestYaw) * distance, pz + Mathf.Sin(bestYaw) * distance, bestHeight);
                    scene.camera.transform.LookAt(center);
                    for (var frame = 0; frame < 3; frame++)
                        yield return null;
                    // The pose is read again after three frames so the shot aims at where the
                    // creature is now; its name reads like near-bird-10m.
                    scene.wildlife.TryPose(chosen, scene.wildlife.Time, out pose);
                    yield return scene.Shot($"near-{(resting ? "bird" : "butterfly")}-{distance:0}m", pose.position,
                        scene.wildlife.SpeciesOf(chosen), bestScore);
                }
            }
            RenderPipelineManager.beginCameraRendering -= CalmWind;
            // The array is closed and views.json is written only after every shot, so an early
            // quit leaves no index.
            File.WriteAllText(Path.Combine(scene.output, "views.json"), scene.views.Append("\n]\n").ToString());
            Debug.Log("Operator views: done.");
            Application.Quit(0);
        }
    }
}
