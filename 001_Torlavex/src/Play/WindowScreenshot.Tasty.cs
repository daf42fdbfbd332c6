/*
 * Runs a scripted capture on a live site. It waits up to 90 seconds for a connected session that
 * has a seed bank and an interface, then warms the site if it needs it. It then moves the tutorial
 * to a wanted step, closes the teach card, checks the progression record and the sound, and runs
 * one probe per chosen part over hexes picked for that verb. Every check goes through Log or Fail,
 * which share one log list and one failure list. At the end summary.json and log.txt are written,
 * and the application quits with 2 when there is no site, 1 on any failure, and normally
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using static Torlavex.World.SiteData;
using UnityEngine;

namespace Torlavex.Play
{
    /// <summary>
    /// The tasty capture, run from the live site. Once the site is connected and warmed up, it moves the
    /// tutorial to the wanted step, closes Aunty's card, turns the sound on, runs each part's round over
    /// its own hexes and then the growth. Beside the pictures it keeps the measures a shot cannot give:
    /// the toast text, the tutorial's step, whether there is a progression record and whether the sound
    /// came on. Every failure shows up as a line in log.txt and, from a shell, as an exit status.
    /// </summary>
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        /// <summary>
        /// Every wait here uses real time (realtimeSinceStartup, WaitForSecondsRealtime), so the
        /// timeouts hold whatever Time.timeScale is.
        /// </summary>
        IEnumerator TastyCapture(string folder)
        {
            var output = Path.Combine(folder, "tasty");
            Directory.CreateDirectory(output);
            var bootstrap = GetComponent<SiteBootstrap>();
            var controller = (SiteController)null;
            // boss is one real-time deadline reused by every wait below. Each loop stops when its
            // condition holds or the deadline passes, so a stuck site cannot hang the capture.
            var boss = Time.realtimeSinceStartup + 90f;
            while (Time.realtimeSinceStartup < boss)
            {
                controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
                // The seed bank entry must be a JObject, not just present, before the world counts
                // as arrived.
                if (controller?.Session is { Connected: true } && controller.World?["seedBank"] is JObject && bootstrap.Interface != null) break;
                yield return null;
            }
            var hud = bootstrap != null ? bootstrap.Interface : null;
            // Checked again because the loop may have ended by timeout. Exit status 2 keeps this
            // case apart from check failures, which quit with 1.
            if (controller?.World == null || controller.Session is not { Connected: true } || hud == null || bootstrap.CameraController == null)
            {
                Debug.LogError("Tasty capture: no connected site with its interface.");
                Application.Quit(2);
                yield break;
            }
            if (!SiteWarmup.Done(bootstrap)) yield return SiteWarmup.Tour(bootstrap);
            var site = bootstrap.Site;
            var camera = bootstrap.CameraController;
            // The value is cast to int before clamping. So 5.7 gives 5, 12 gives 8 and 1 gives 2,
            // and 5 is the default passed to Number.
            var count = Mathf.Clamp((int)ParseFloat(Argument("-windowTastyHexes"), 5), 2, 8);
            var fps = Mathf.Clamp(ParseFloat(Argument("-windowTastyFps"), 15), 0f, 30f);
            var tapGap = Mathf.Clamp(ParseFloat(Argument("-windowTastyTapGap"), 0f), 0f, 5f);
            // Names are split on commas, trimmed, and empty entries are dropped, so "raze,,plant "
            // yields raze and plant. The list order sets the probe order.
            var parts = (Argument("-windowTastyParts") ?? "raze,plant,fertilize,collect,growth").Split(',').Select(s_ => s_.Trim()).Where(s_ => s_.Length > 0).ToList();
            // Touch is on whenever -touchLayout is given with any value other than desktop.
            var touch = Argument("-touchLayout") is { } layout5 && layout5 != "desktop";
            var landingYaw = camera.Yaw;
            var lighting = bootstrap.Lighting;
            // Stops the clock and sets a fixed hour (10.5 by default), so the lighting stays the
            // same across shots.
            if (lighting != null) { lighting.advanceTime = false; lighting.hour = ParseFloat(Argument("-windowTastyHour"), 10.5f); lighting.Apply(); }
            var summary = new JObject
            {
                ["site"] = Argument("-site"), ["hexes"] = count, ["fps"] = fps, ["touch"] = touch,
                ["layout"] = Argument("-touchLayout") ?? "desktop",
            };
            var log = new List<string>();
            var failures = new List<string>();
            void Log(string line) { UnityEngine.Debug.Log("windowTasty: " + line); log.Add(line); }
            void Fail(string what) { Debug.LogError("windowTasty: FAIL: " + what); log.Add("FAIL " + what); failures.Add(what); }
            // Taken before any toast has been shown, as a baseline.
            Log("toast measures before any toast: " + ToastMeasures(hud.Toast, "Level 2."));
            var tutorial = site?.tutorial;
            var tutorialStep = (int)ParseFloat(Argument("-windowTastyStep"), 8);
            var progressionTutorial = controller.Tutorial;
            // A step of 0 or less leaves the tutorial alone. Otherwise the dev action is sent, the
            // loop waits up to 15 s for the step to arrive, and then waits 2 s more.
            if (progressionTutorial != null && tutorialStep > 0 && progressionTutorial.Step != tutorialStep)
            {
                controller.DevAction(new JObject { ["type"] = "debug.tutorial.step", ["step"] = tutorialStep });
                boss = Time.realtimeSinceStartup + 15f;
                while (controller.Tutorial?.Step != tutorialStep && Time.realtimeSinceStartup < boss) yield return null;
                yield return new WaitForSecondsRealtime(2f);
            }
            // Waits up to 5 s for the card to open and up to 3 s for it to finish growing. It then
            // presses Next and waits up to 3 s for it to shrink and close. A card that stays open
            // is only logged, not failed.
            if (controller.Tutorial != null)
            {
                boss = Time.realtimeSinceStartup + 5f;
                while (!hud.TeachCardOpenForTest && Time.realtimeSinceStartup < boss) yield return null;
                boss = Time.realtimeSinceStartup + 3f;
                while (hud.TeachGrowingForTest && Time.realtimeSinceStartup < boss) yield return null;
                if (hud.TeachCardOpenForTest)
                {
                    hud.TeachNextForTest();
                    boss = Time.realtimeSinceStartup + 3f;
                    while ((hud.TeachShrinkingForTest || hud.TeachCardOpenForTest) && Time.realtimeSinceStartup < boss) yield return null;
                    Log(hud.TeachCardOpenForTest ? "Aunty's card stayed open after Next" : "closed Aunty's card with Next");
                }
            }
            summary["tutorial"] = controller.Tutorial != null;
            summary["tutorialStep"] = controller.Tutorial?.Step ?? 0;
            Log(controller.Tutorial != null
                ? $"tutorial {tutorial?.id} at step {controller.Tutorial.Step} (won {controller.Tutorial.Won})"
                : "no tutorial on this site");
            // Judged after the card handling, so a step that arrived late during those waits still
            // passes.
            if (controller.Tutorial != null && tutorialStep > 0 && controller.Tutorial.Step != tutorialStep)
                Fail($"the tutorial stayed at step {controller.Tutorial.Step}, {tutorialStep} wanted");
            var values = GameplayConfig.WorldValues(controller.World);
            summary["progression"] = ProgressionState.Current != null;
            if (ProgressionState.Current == null) Fail("no progression record: no XP and no tallies to show");
            var listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            // Without an AudioListener nothing is recorded; this is only noted in the summary, not
            // failed.
            var recorder = listener != null ? listener.gameObject.AddComponent<MixRecorder>() : null;
            var rate = AudioSettings.outputSampleRate;
            summary["soundRecorded"] = recorder != null;
            // Toggles only when sound is off, since toggling when it is on would turn it off. Both
            // the controller and Tones must then report it on.
            if (!bootstrap.Controller.SoundOn && bootstrap.Interface != null) bootstrap.Interface.ToggleSoundFromOutside();
            summary["soundOn"] = bootstrap.Controller.SoundOn && Tones.SoundOn;
            if (!bootstrap.Controller.SoundOn || !Tones.SoundOn) Fail("the sound did not come on");
            // Yard refs that resolve to no cell are dropped. No tutorial or no yard gives an empty
            // list.
            var yard = (tutorial?.yard?.Select(ref_ => site.CellsByIndex.GetValueOrDefault(ref_)).Where(c_ => c_ != null).ToList()) ?? new List<Cell>();
            var fenv = Argument("-captureFocus");
            Vector2 focus;
            // An -captureFocus of exactly two values wins. Otherwise the focus is the yard's mean
            // x and z, so cells at x 2 and 4 and z 0 and 6 give 3,3. Otherwise a fixed point is
            // used.
            if (fenv != null && fenv.Split(',') is { Length: 2 } f)
                focus = new Vector2(ParseFloat(f[0], 0f), ParseFloat(f[1], 0f));
            else if (yard.Count > 0)
                focus = new Vector2(yard.Average(c_ => c_.x), yard.Average(c_ => c_.z));
            else
                focus = new Vector2(-13.28f, 3.39f);
            Log($"focus {focus.x:0.0},{focus.y:0.0}; {yard.Count} yard hexes");
            var usedHexes = new HashSet<string>();
            var run = new TastyRun { log = log, failures = failures, controller = controller, values = values, site = site, focus = focus, count = count, output = output, landingYaw = landingYaw,
                camera = camera, bootstrap = bootstrap, hud = hud, recorder = recorder, rate = rate, tapGap = tapGap, fps = fps, summary = summary, touch = touch, usedHexes = usedHexes, yard = yard };
            var probes = new List<(string part, Verb verb, JobVerb job)>();
            // Growth is no probe and runs last through Aim when listed. An unknown name fails, but
            // the other parts still run.
            foreach (var n_ in parts.Where(n_ => n_ != "growth"))
                switch (n_)
                {
                    case "raze": probes.Add((n_, Verb.Raze, JobVerb.Raze)); break;
                    case "plant": probes.Add((n_, Verb.Plant, JobVerb.Plant)); break;
                    case "fertilize": probes.Add((n_, Verb.Fertilize, JobVerb.Fertilize)); break;
                    case "collect": probes.Add((n_, Verb.Collect, JobVerb.Collect)); break;
                    default: Fail($"-windowTastyParts: no part {n_}"); break;
                }
            for (var pn = 0; pn < probes.Count; pn++)
            {
                var (partName, verb, job) = probes[pn];
                // Collect, and any run without a yard, starts from run.Near(50f). Other verbs use
                // yard hexes ordered by how close their height is to the site's surface altitude.
                var own = verb == Verb.Collect || yard.Count == 0 ? run.Near(50f) : yard.OrderBy(c_ => Math.Abs(bootstrap.GroundY(c_.x, c_.z))).ToList();
                if (verb == Verb.Collect && run.lastCells != null)
                {
                    // Four rounds of growing each earlier hex, each round followed by a settle of
                    // up to 10 s.
                    for (var tries = 0; tries < 4; tries++)
                    {
                        foreach (var c_ in run.lastCells)
                            controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = c_.index });
                        yield return run.Settle(10f);
                    }
                    boss = Time.realtimeSinceStartup;
                    var collectable = 0;
                    while (Time.realtimeSinceStartup - boss < 240f && (collectable = run.lastCells.Count(c_ => controller.World["cells"]?[c_.index]?["yields"] is JObject)) < Math.Min(count, run.lastCells.Count)) yield return new WaitForSecondsRealtime(5f);
                    // Selects the first hex so that PlanVerb can report a problem with collecting
                    // there; the selection is cleared right after logging.
                    controller.ApplySelection(new[] { run.lastCells[0].index }, SiteController.SelectOp.Replace, true);
                    Log($"collect: {collectable} of {run.lastCells.Count} grown hexes have seeds after {Time.realtimeSinceStartup - boss:0} s" + (collectable < run.lastCells.Count ? $" (the first: {controller.PlanVerb(Verb.Collect, -1, true).Problem ?? "no problem"})" : ""));
                    controller.Deselect();
                }
                // ActingCells gives the final hexes, and every index used is gathered in
                // usedHexes.
                own = run.ActingCells(verb, run.lastCells, own);
                Log($"{partName}: hexes {string.Join(", ", own.Select(c_ => c_.index))}");
                foreach (var c_ in own) usedHexes.Add(c_.index);
                // Only the last probe gets the touch flag, and only in a touch layout.
                yield return run.PlayPart(partName, verb, job, own, touch && pn == probes.Count - 1);
                yield return run.Settle(10f);
            }
            if (parts.Contains("growth")) yield return run.RunGrowth();
            // Null when nothing failed. The files are written before quitting, so they exist for
            // both outcomes.
            summary["failed"] = failures.Count > 0 ? new JArray(failures) : null;
            File.WriteAllText(Path.Combine(output, "summary.json"), summary.ToString());
            File.WriteAllLines(Path.Combine(output, "log.txt"), log);
            if (failures.Count > 0)
            {
                Debug.LogError("Tasty capture: FAIL: " + string.Join(" | ", failures) + ".");
                Application.Quit(1);
            }
            else
            {
                // Logged after log.txt was written, so this line reaches only the Unity log.
                Log("done");
                Application.Quit();
            }
        }
    }
}
