/*
 * Runs two in-game checks on a live site and writes their results under a given folder.
 * SoilCapture waits for a connected site, seeds and grows trees around a focus point, clears the
 * site twice, replants a restored hex and a bare neighbour with the same tree, and photographs
 * both with the debug strip showing. SoundsTest opens the Sounds pull-out, clicks a bird call, the
 * dog's bark series and an ambient bed, checks the playing, stopped and muted states, and writes
 * sounds.json. Both end the application with an exit code: 2 when the site is missing, and
 * otherwise a pass or fail code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;

namespace Torlavex.Play
{
    /// <summary>
    /// Writes test screenshots and checks from inside the running game. The soil capture
    /// seeds and grows trees on a connected site and photographs a restored hex beside a
    /// bare one; the sounds test clicks entries in the Sounds pull-out and records whether
    /// they play, stop and mute, then quits with a pass or fail code.
    /// </summary>
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        private IEnumerator SoilCapture(string folder)
        {
            var run = new SoilCheck();
            run.output = Path.Combine(folder, "soil");
            Directory.CreateDirectory(run.output);
            SiteBootstrap boot = GetComponent<SiteBootstrap>();
            // Polls once per frame for up to 90 seconds, until the session is connected, the world
            // holds a seedBank object and the interface exists.
            float deadline = Time.realtimeSinceStartup + 90f;
            run.controller = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                run.controller = boot != null ? boot.GetComponent<SiteController>() : null;
                WorldSession session = run.controller?.Session;
                if (session != null && session.Connected
                    && run.controller.World?["seedBank"] is JObject && boot.Interface != null)
                {
                    break;
                }
                yield return null;
            }

            // Checks again after the wait, because the loop can also end on the deadline; a
            // missing world, connection, interface, camera controller or catalog quits with code 2.
            if (run.controller?.World == null || run.controller.Session is not { Connected: true } || boot.Interface == null || boot.CameraController == null || run.controller.Catalog == null)
            {
                Debug.LogError("Soil capture: no connected site.");
                Application.Quit(2);
                yield break;
            }

            run.hud = boot.Interface;
            run.site = boot.Site;
            run.log = new List<string>();
            // Records the debug-info preference before the capture turns it on at the framing
            // step.
            run.debugSaved = DebugInfo.Preference;
            // Fixes the light at hour 10.5 with time stopped, so both shots are lit alike.
            if (boot.Lighting is SiteLighting lighting)
            {
                lighting.advanceTime = false;
                lighting.hour = 10.5f;
                lighting.Apply();
            }

            // The default focus can be overridden by "-captureFocus x,y", parsed with the
            // invariant culture. For example "2.5,-4" gives (2.5, -4). Anything without exactly
            // two parseable numbers keeps the default.
            Vector2 focus = new Vector2(-13.28f, 3.39f);
            string focusArgument = Argument("-captureFocus");
            if (focusArgument != null)
            {
                string[] parts = focusArgument.Split(',');
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float focusX)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float focusY))
                {
                    focus = new Vector2(focusX, focusY);
                }
            }

            JArray pouch = (run.controller.World["seedBank"] as JObject)?["pouch"] as JArray;
            // Takes the distinct tree species from the pouch slots. A missing pouch gives an empty
            // list, which fails the count check below.
            List<string> species = pouch?.OfType<JObject>()
                .Select(slot => (string)slot["species"])
                .Where(run.IsTree)
                .Distinct()
                .ToList() ?? new List<string>();
            // Three species are needed: one for the restored hex and species[1] and species[2] for
            // up to two neighbours.
            if (species.Count < 3)
            {
                run.log.Add(string.Format("the pouch has {0} tree species; the capture needs 3", species.Count));
                run.Finish(3);
                yield break;
            }

            string tree = species[0];
            foreach (string seed in species)
            {
                // Gives ten seeds of every tree species through the developer action, so later
                // plantings do not run out.
                run.controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = seed, ["amount"] = 10 });
            }
            yield return run.Settle(15f);

            run.ClearPlants();
            yield return run.Settle(15f);

            // Orders candidate cells by distance from the focus and takes the nearest that
            // qualifies as restored. The bare hex is then the first qualifying cell in the
            // radius-1 brush around it.
            run.restored = ActionJobs.OrderByDistance(run.site.cells.Where(run.IsBarePlot), focus.x, focus.y)
                .FirstOrDefault(run.HasBareRing);
            run.bare = run.restored == null
                ? null
                : HexSelection.Brush(run.restored, 1, run.site).FirstOrDefault(run.IsOtherBarePlot);
            // A null bare hex also covers the case of no restored candidate, since bare is left
            // null then; both end with code 3.
            if (run.bare == null)
            {
                run.log.Add("no open hex with open neighbours");
                run.Finish(3);
                yield break;
            }

            // Takes at most two neighbours, so the loop below reads species[1] and species[2] at
            // most. The count check above guarantees those exist.
            List<SiteData.Cell> neighbours = HexSelection.Brush(run.restored, 1, run.site)
                .Where(run.IsFreshBarePlot)
                .Take(2)
                .ToList();
            run.Plant(run.restored, tree);
            for (int i = 0; i < neighbours.Count; i++)
            {
                run.Plant(neighbours[i], species[1 + i]);
            }
            yield return run.Settle(15f);

            // Runs four single-cell grow actions on the restored hex (steps 1 to 4), settling
            // after each.
            for (int step = 1; step < 5; step++)
            {
                run.controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = run.restored.index });
                yield return run.Settle(15f);
            }

            // The 4 is the denominator shown beside the soil value in the log line.
            run.log.Add(string.Format("after growing a {0} in hex {1} to stage {2}, with {3}: Soil {4}/{5}",
                tree, run.restored.index, run.Stage(run.restored),
                string.Join(" and ", neighbours.Select(run.Occupant)),
                run.SoilLevel(run.restored), 4));
            // A second clear removes the grown trees. The next log line then records what soil
            // each hex keeps afterwards.
            run.ClearPlants();
            yield return run.Settle(15f);

            run.log.Add(string.Format("after the second clear: {0} Soil {1}/{2} (restored), {3} Soil {4}/{5} (bare)",
                run.restored.index, run.SoilLevel(run.restored), 4, run.bare.index, run.SoilLevel(run.bare), 4));
            // The same tree goes into both hexes, so only their soil differs between the two
            // shots.
            run.Plant(run.restored, tree);
            run.Plant(run.bare, tree);
            // Elapsed time is measured from here, so it includes the settle wait after planting.
            float plantedAt = Time.realtimeSinceStartup;
            yield return run.Settle(15f);

            // Polls every half second until the restored tree reaches stage 3 or 240 seconds pass.
            // On timeout the run still goes on and logs whatever stage was reached.
            float growDeadline = Time.realtimeSinceStartup + 240f;
            while (run.Stage(run.restored) < 3 && Time.realtimeSinceStartup < growDeadline)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }

            float elapsed = Time.realtimeSinceStartup - plantedAt;
            run.log.Add(string.Format("{0:0} s after planting: {1}; {2}", elapsed,
                run.Describe("restored", run.restored), run.Describe("bare", run.bare)));
            // Selects the restored hex and frames the camera on the midpoint of the two hexes. The
            // ground height for that point is sampled at the restored hex.
            run.controller.ApplySelection(new[] { run.restored.index }, SiteController.SelectOp.Replace, true);
            boot.CameraController.Frame(
                SiteFrame.ToUnity((run.restored.x + run.bare.x) / 2f,
                    boot.GroundY(run.restored.x, run.restored.z),
                    (run.restored.z + run.bare.z) / 2f),
                18f, 0.62f, -1.2f);
            DebugInfo.Preference = true;
            run.hud.ForceRefresh();
            yield return new WaitForSecondsRealtime(CarryToleranceDb);

            // Clicks the debug-info button only when the strip is hidden, so an already shown
            // strip is not toggled off.
            if (!run.hud.DebugStripShown && run.hud.DebugInfoButton != null)
            {
                InterfaceClick.Click(run.hud.DebugInfoButton, EventModifiers.None, 1);
            }
            yield return new WaitForSecondsRealtime(OwlLean);

            yield return run.Shot("01-restored",
                run.Describe("restored", run.restored) + "; its neighbour " + run.bare.index + " is bare");

            // Switches the selection to the bare hex, keeping the same camera framing for the
            // second shot.
            run.controller.ApplySelection(new[] { run.bare.index }, SiteController.SelectOp.Replace, true);
            run.hud.ForceRefresh();
            yield return new WaitForSecondsRealtime(1.2f);

            yield return run.Shot("02-bare", string.Format("{0}, planted with the tree in {1} {2:0} s ago",
                run.Describe("bare", run.bare), run.restored.index, elapsed));
            // Both photographs are taken, so the run ends with code 0.
            run.Finish(0);
        }

        private IEnumerator SoundsTest(string folder)
        {
            var run = new SoundCheck();
            string output = Path.Combine(folder, "sounds");
            Directory.CreateDirectory(output);
            SiteBootstrap boot = GetComponent<SiteBootstrap>();
            Hud hud = FindAnyObjectByType<Hud>();
            AudioListener listener = FindAnyObjectByType<AudioListener>();
            // Without a site, controller, HUD or audio listener the test quits with code 2 before
            // any check is recorded.
            if (boot == null || boot.Controller == null || hud == null || listener == null)
            {
                Debug.LogError("Window sounds test: no site, controller, interface or audio listener.");
                Application.Quit(2);
                yield break;
            }

            run.checks = new List<(string, bool)>();
            // Attaches MixRecorder to the listener's object before any sound is clicked.
            listener.gameObject.AddComponent<MixRecorder>();
            if (boot.Lighting != null)
            {
                boot.Lighting.hour = 13.5f;
                boot.Lighting.advanceTime = false;
                boot.Lighting.Apply();
            }

            // Frames the camera on the dog only when the scene has one and it either has a
            // schedule or an adopted scene dog.
            SiteAnimals animals = SiteAnimals.Active;
            if (animals?.Scene != null && animals.Scene.HasDog
                && (animals.Schedule != null || animals.AdoptedSceneDog.HasValue)
                && boot.CameraController != null)
            {
                Vector2 dog = animals.Scene.Dog.position;
                boot.CameraController.Frame(SiteFrame.ToUnity(dog.x, boot.GroundY(dog.x, dog.y) + 0.4f, dog.y), 10f, 0.25f, -2.2f);
            }
            if (animals?.Voice != null)
            {
                // A fresh voice log is set here and written into the report's "bridge" array at
                // the end.
                animals.Voice.Log = new List<string>();
            }

            boot.Controller.SoundOn = true;
            Ambience.Prepare();
            hud.DevPanelOpen = true;
            hud.SoundsPanelOpen = true;
            run.Check(hud.DevPanelOpen && hud.SoundsPanelOpen, "the Dev panel and the Sounds playing pull-out open");
            run.ambience = Ambience.Current;
            run.states = new List<SoundState>();
            yield return new WaitForSecondsRealtime(4f);

            yield return Shot(output, "1-idle");

            string bird = null;
            // Picks the first listed sound that is neither a bed nor the dog and whose number is
            // 3. When none qualifies, the check records a failure with empty parentheses and the
            // bird steps are skipped.
            if (run.ambience != null && run.ambience.SoundStates(run.states))
            {
                foreach (SoundState state in run.states)
                {
                    if (!state.bed && !state.dog && state.number == 3)
                    {
                        bird = state.clip;
                        break;
                    }
                }
            }
            run.Check(bird != null, "the pull-out lists a bird call to click (" + bird + ")");
            if (bird != null)
            {
                // ClickSound receives run.Check, so a failed click is recorded as a failed check
                // rather than stopping the test.
                yield return ClickSound(hud, bird, run.Check);
                yield return new WaitForSecondsRealtime(0.25f);

                // Refreshes the pull-out before reading the button, so its class and label reflect
                // the click.
                hud.RefreshSoundsNow();
                Button button = hud.SoundButton(bird);
                run.Check(run.Playing(bird), bird + " plays after its click");
                // A lit button carries the "sound-on" class, and its label must begin with the
                // stop mark.
                run.Check(button != null && button.ClassListContains("sound-on")
                    && button.Q<Label>() is Label label && label.text.StartsWith("■"),
                    bird + "'s button lights and shows the stop mark");
                run.Check(run.ambience.Last.clip == bird && run.ambience.Last.dev,
                    string.Format("the last line names {0} ({1}, {2:0} m)", bird, run.ambience.Last.from, run.ambience.Last.meters));
                yield return Shot(output, "2-bird-playing");

                // A second click on the same entry is expected to stop it within the half-second
                // wait that follows.
                yield return ClickSound(hud, bird, run.Check);
                yield return new WaitForSecondsRealtime(0.5f);

                hud.RefreshSoundsNow();
                run.Check(!run.Playing(bird), bird + " stops within half a second of its second click");
                yield return Shot(output, "3-bird-stopped");
            }

            if (animals?.Voice != null)
            {
                yield return ClickSound(hud, "bridge-series-4", run.Check);

                // Samples the dog's mouth opening every frame for 0.9 seconds and keeps the
                // largest value. It must exceed 0.5 to count as barking.
                float widest = 0f;
                float until = Time.realtimeSinceStartup + 0.9f;
                while (Time.realtimeSinceStartup < until)
                {
                    widest = Mathf.Max(widest, animals.Dog?.Mouth ?? 0f);
                    yield return null;
                }

                hud.RefreshSoundsNow();
                run.Check(animals.Saying?.Clip == "bridge-series-4", "Bridge says bridge-series-4 after its click");
                run.Check(widest > 0.5f, string.Format("her mouth opens with the barks (widest {0:0.00})", widest));
                run.Check(run.Playing("bridge-series-4"), "bridge-series-4 plays from her voice");
                yield return Shot(output, "4-bridge-barking");

                yield return ClickSound(hud, "bridge-series-4", run.Check);
                yield return new WaitForSecondsRealtime(0.5f);

                hud.RefreshSoundsNow();
                run.Check(!run.Playing("bridge-series-4") && animals.Saying?.Clip != "bridge-series-4",
                    "bridge-series-4 stops after its second click");
                yield return Shot(output, "5-bridge-stopped");
            }
            else
            {
                // Without a voice this check fails only on the pacific-flight site; anywhere else
                // it passes.
                run.Check(boot.Site?.siteId != "pacific-flight", "Bridge has a voice on Pacific Flight");
            }

            // Finds the first bed sound to test muting and unmuting.
            run.bed = null;
            if (run.ambience != null && run.ambience.SoundStates(run.states))
            {
                foreach (SoundState state in run.states)
                {
                    if (state.bed)
                    {
                        run.bed = state.clip;
                        break;
                    }
                }
            }
            if (run.bed != null)
            {
                yield return ClickSound(hud, run.bed, run.Check);
                yield return new WaitForSecondsRealtime(0.6f);

                // Re-reads the sound states after the click, because the list was filled before
                // it.
                run.ambience.SoundStates(run.states);
                SoundState muted = run.states.Find(run.IsBed);
                // Muted means the flag is set and the volume has fallen below 0.002 within 0.6
                // seconds. Three seconds after the second click, the volume must be back above
                // that threshold.
                run.Check(muted.muted && muted.volume < 0.002f,
                    string.Format("{0} mutes (volume {1:0.0000})", run.bed, muted.volume));
                yield return ClickSound(hud, run.bed, run.Check);
                yield return new WaitForSecondsRealtime(3f);

                run.ambience.SoundStates(run.states);
                SoundState playing = run.states.Find(run.IsBedClip);
                run.Check(!playing.muted && playing.volume > 0.002f,
                    string.Format("{0} plays again (volume {1:0.0000})", run.bed, playing.volume));
            }

            // Builds the JSON by hand, quoting each string with JsonConvert.ToString and placing a
            // comma after every element but the last. Two checks give {"step": "a", "passed":
            // true}, then {"step": "b", "passed": false} with no comma.
            var report = new StringBuilder("{\n \"checks\": [\n");
            for (int i = 0; i < run.checks.Count; i++)
            {
                report.Append("  {\"step\": " + JsonConvert.ToString(run.checks[i].Item1)
                    + ", \"passed\": " + (run.checks[i].Item2 ? "true" : "false") + "}"
                    + (i < run.checks.Count - 1 ? "," : "") + "\n");
            }
            report.Append(" ],\n \"bridge\": [\n");
            List<string> voiceLog = animals?.Voice?.Log ?? new List<string>();
            for (int i = 0; i < voiceLog.Count; i++)
            {
                report.Append("  " + JsonConvert.ToString(voiceLog[i]) + (i < voiceLog.Count - 1 ? "," : "") + "\n");
            }
            report.Append(" ]\n}\n");
            File.WriteAllText(Path.Combine(output, "sounds.json"), report.ToString());

            // Exits with 0 only when every recorded check passed, and with 1 otherwise.
            int failed = run.checks.FindAll(c => !c.Item2).Count;
            Debug.Log(string.Format("Window sounds test: {0} of {1} checks passed.", run.checks.Count - failed, run.checks.Count));
            Application.Quit(failed == 0 ? 0 : 1);
        }
    }
}
