/*
 * Runs a timed capture pass for a site. It waits up to a minute for the site to load and fixes the
 * lighting hour. On one site it adds goats when the snapshot lists none. It then picks at most one
 * animal of each kind and saves close, far and scaled-panel shots of each through CanvasFrames and
 * SaveShot. With a dog present it records a twelve-frame JPEG sequence while steering the dog
 * round a circle, and can time frames with FollowPortrait on and off. Each stage adds one JSON
 * object line to a log that is written as portrait.json before the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using Debug = UnityEngine.Debug;
using Torlavex.Presentation;
using Torlavex.World;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        IEnumerator FollowPortraitCapture(string folder)
        {
            var output = Path.Combine(folder, "portrait");
            Directory.CreateDirectory(Path.Combine(output, "seq"));
            var bootstrap = GetComponent<SiteBootstrap>();
            // The wait loop only breaks at this 60-second deadline and never fails on its own. The
            // check after it needs only Interface and Controller, so World and CameraController
            // can still be null when it continues.
            var bootstrapBy = Time.realtimeSinceStartup + 60f;
            while (bootstrap?.Interface == null || bootstrap.View?.World == null
                || bootstrap.CameraController == null || bootstrap.Controller == null)
            {
                if (Time.realtimeSinceStartup >= bootstrapBy) break;
                yield return null;
            }
            if (bootstrap?.Interface == null || bootstrap.Controller == null)
            {
                Debug.LogError("Follow portrait capture: the site has no interface or controller.");
                Application.Quit(2);
                yield break;
            }
            var hud = bootstrap.Interface;
            var controller = bootstrap.Controller;
            var cameraController = bootstrap.CameraController;
            // The world rows, the follow and the shots with their log lines, as PortraitShots holds them.
            var shots = new PortraitShots { controller = controller, bootstrap = bootstrap, hud = hud, output = output, log = new List<string>(), cameraController = cameraController };
            SiteController.HideHover = true;
            var lighting = bootstrap.Lighting;
            if (lighting != null)
            {
                lighting.advanceTime = false;
                // Only the first comma-separated value is read, so "7,18" gives hour 7. An
                // unparsable value leaves the hour unchanged, but Apply still runs with
                // advanceTime already off.
                var hours = Argument("-windowHours") ?? "10";
                if (float.TryParse(hours.Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var at))
                    lighting.hour = at;
                lighting.Apply();
            }
            var animals = SiteAnimals.Active;
            var goats0 = shots.Rows("goats");
            // Goats are added only on the "pacific-flight" site. Three add actions are sent, the
            // snapshot is polled each frame for up to 15 seconds, and then a fixed 3-second wait
            // runs whether or not goats appeared.
            if ((goats0 == null || goats0.Count == 0) && bootstrap.Site?.siteId == "pacific-flight")
            {
                for (int added = 0; added < 3; added++)
                    controller.DevAction(new JObject { ["type"] = "debug.goat.add" });
                var goatsBy = Time.realtimeSinceStartup + 15f;
                while (true)
                {
                    goats0 = shots.Rows("goats");
                    if ((goats0 != null && goats0.Count > 0)
                        || Time.realtimeSinceStartup >= goatsBy) break;
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(3f);
            }
            // Kind becomes the file-name prefix, and Selection is the string passed to
            // SelectAnimal and Follow.
            var animals0 = new List<(string Kind, string Selection)>();
            if (animals?.Dog != null && animals.Dog.Root.activeInHierarchy)
                animals0.Add(("bridge", "bridge"));
            // Only the first chicken whose Root is active is added, so at most one chicken is
            // photographed.
            if (animals != null)
                for (int index = 0; index < animals.Chickens.Count; index++)
                    if (animals.Chickens[index].Root.activeInHierarchy)
                    {
                        animals0.Add(("chicken", $"chicken:{index}"));
                        break;
                    }
            // FirstShownPest returning null skips that kind entirely.
            var goatSelection = shots.FirstShownPest("goats");
            if (goatSelection != null) animals0.Add(("goat", goatSelection));
            var cowSelection = shots.FirstShownPest("cows");
            if (cowSelection != null) animals0.Add(("cow", cowSelection));
            Debug.Log("Follow portrait capture: "
                + string.Join(", ", animals0.Select(step => $"{step.Kind} ({step.Selection})"))
                + " on " + bootstrap.Site?.siteId + ".");
            var log = shots.log;
            // The earlier preference is kept here and put back just before the report is written.
            var showingPanelCost = DebugInfo.Preference;
            DebugInfo.Preference = true;
            // Only the first entry is selected through SelectAnimal and saved as "-selected". The
            // later loops reach the others only through Follow.
            if (animals0.Count > 0)
            {
                controller.SelectAnimal(animals0[0].Selection);
                yield return new WaitForSecondsRealtime(1f);
                yield return shots.Shoot(animals0[0].Kind + "-selected.png");
            }
            foreach (var step in animals0)
            {
                // Close and far shots call Follow with the same selection but different
                // numeric arguments (14 and 0.55 against 420 and 0.9).
                yield return shots.Follow(step.Selection, 14f, 0.55f);
                yield return shots.Shoot(step.Kind + "-close.png");
                yield return shots.Follow(step.Selection, 420f, 0.9f);
                yield return shots.Shoot(step.Kind + "-far.png");
            }
            // The panel scale follows screen width, so an 1800-pixel-wide screen gives scale 2.
            // The old value is restored after the narrow shots.
            var base0 = hud.Panel.scale;
            hud.Panel.scale = Screen.width / 900f;
            foreach (var step in animals0)
            {
                yield return shots.Follow(step.Selection, 14f, 0.55f);
                yield return shots.Shoot(step.Kind + "-narrow.png");
            }
            hud.Panel.scale = base0;
            yield return new WaitForSecondsRealtime(0.5f);
            if (animals?.Dog != null)
            {
                var (east, north) = Torlavex.World.SiteFrame.FromUnity(animals.Dog.Root.transform.position);
                var center = new Vector2(east, north);
                var t0 = animals.Now;
                // Drive replaces the dog's state with a walk round a circle about her start
                // (ReviewCircle).
                animals.Drive = new ReviewCircle { t0 = t0, center = center }.StateAt;
                yield return shots.Follow("bridge", PadClearance, 0.5f);
                // Each frame waits for WaitForEndOfFrame before CanvasShot reads it. The texture
                // is destroyed right after JPEG encoding, and the yield moves to the next frame so
                // the twelve images differ.
                for (int frame = 0; frame < 12; frame++)
                {
                    yield return new WaitForEndOfFrame();
                    var frameShape = CanvasShot();
                    File.WriteAllBytes(Path.Combine(output, "seq",
                        $"frame-{frame:00}.jpg"), frameShape.EncodeToJPG(90));
                    UnityEngine.Object.Destroy(frameShape);
                    yield return null;
                }
                // Clearing Drive hands the dog back to whatever moves it when no override is set.
                animals.Drive = null;
                log.Add(string.Format(CultureInfo.InvariantCulture,
                    "  {{\"file\": \"seq\", \"frames\": 12, \"cpuMs\": {0:0.000}, \"gpuMs\": {1:0.000}}}",
                    FollowPortrait.CpuMs, FollowPortrait.GpuMs));
            }
            // Timing runs only when the -windowPortraitCost launch argument is present and a dog
            // exists.
            if (animals?.Dog != null && LaunchArguments.Has("-windowPortraitCost"))
            {
                yield return shots.Follow("bridge", 14f, 0.55f);
                const int PortraitCostFrames = 40;
                var timings = new FrameTiming[1];
                var samples = new Dictionary<bool, List<(double Gpu, double Cpu)>>
                {
                    [true] = new List<(double Gpu, double Cpu)>(),
                    [false] = new List<(double Gpu, double Cpu)>(),
                };
                // 16 rounds alternate portrait on then off, so slow drift lands on both sets. Each
                // state first gets StepsBefore refreshed frames that are not sampled, then 40
                // sampled frames, which is up to 640 samples per state. Samples with a GPU time of
                // zero are dropped.
                for (int frame = 0; frame < 16; frame++)
                {
                    foreach (var on in new[] { true, false })
                    {
                        FollowPortrait.Enabled = on;
                        for (int pass = 0; pass < StepsBefore; pass++)
                        {
                            hud.ForceRefresh();
                            yield return null;
                        }
                        for (int pass = 0; pass < PortraitCostFrames; pass++)
                        {
                            yield return null;
                            FrameTimingManager.CaptureFrameTimings();
                            if (FrameTimingManager.GetLatestTimings(1, timings) > 0
                                && timings[0].gpuFrameTime > 0)
                            {
                                samples[on].Add((timings[0].gpuFrameTime, timings[0].cpuMainThreadFrameTime));
                            }
                        }
                    }
                }
                // The portrait is left enabled whatever state the last round ended in.
                FollowPortrait.Enabled = true;
                var gpuWith = Median(samples[true].Select(sample => sample.Gpu).ToList());
                var gpuWithout = Median(samples[false].Select(sample => sample.Gpu).ToList());
                var cpuWith = Median(samples[true].Select(sample => sample.Cpu).ToList());
                var cpuWithout = Median(samples[false].Select(sample => sample.Cpu).ToList());
                // The texture size is reported as width x height, or "none" when no texture
                // exists.
                var costShape = FollowPortrait.Texture != null
                    ? string.Format("{0}x{1}", FollowPortrait.Texture.width, FollowPortrait.Texture.height)
                    : "none";
                log.Add(string.Format(CultureInfo.InvariantCulture,
                    "  {{\"file\": \"cost\", \"texture\": \"{0}\", \"frames\": [{1}, {2}], " +
                    "\"gpuMsOn\": {3:0.000}, \"gpuMsOff\": {4:0.000}, " +
                    "\"cpuMainMsOn\": {5:0.000}, \"cpuMainMsOff\": {6:0.000}, " +
                    "\"portraitCpuMs\": {7:0.000}, \"portraitGpuMs\": {8:0.000}}}",
                    costShape, samples[true].Count, samples[false].Count,
                    gpuWith, gpuWithout, cpuWith, cpuWithout,
                    FollowPortrait.CpuMs, FollowPortrait.GpuMs));
                Debug.Log("Follow portrait capture: cost " + log[log.Count - 1].Trim());
            }
            // Three frames pass after StopFollow before the texture is checked, so the log shows
            // whether it was released along with the made and released counts.
            controller.StopFollow();
            for (int settle = 0; settle < 3; settle++) yield return null;
            log.Add($"  {{\"file\": \"stopped\", \"texture\": \"{(FollowPortrait.Texture != null ? "kept" : "released")}\", " +
                $"\"made\": {FollowPortrait.TexturesMade}, \"released\": {FollowPortrait.TexturesReleased}}}");
            DebugInfo.Preference = showingPanelCost;
            // The log lines are joined with commas inside brackets so the file is one JSON array.
            // Exit code 0 here separates success from the code 2 used when the site failed to
            // load.
            File.WriteAllText(Path.Combine(output, "portrait.json"), "[\n" + string.Join(",\n", log) + "\n]\n");
            Application.Quit(0);
        }
    }
}
