/*
 * Drives a scripted timber test on a live site and ends the app with an exit code: 2 when setup
 * fails, 1 when a check fails, 0 on a pass. It waits for a connected site, picks open hexes near a
 * focus point, then seeds, plants and grows trees through controller actions. It probes how loud
 * felling clips are at several distances, records one part per tree role, and checks the part
 * results. Every step shares one TimberRun, which holds the chosen cells, their roles and plant
 * ids, the summary and the log. Index i in chosen, roles and ids always refers to the same tree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Live;
using static Torlavex.World.SiteData;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        // Grows a ring of real trees around the focus hex, probes how far the felling sounds carry,
        // records each felling part and writes summary.json and log.txt into <folder>/timber.
        private IEnumerator TimberCapture(string folder)
        {
            var run = new TimberRun { Owner = this };
            run.output = Path.Combine(folder, "timber");
            Directory.CreateDirectory(run.output);
            run.bootstrap = GetComponent<Torlavex.SiteBootstrap>();
            // Waits up to 90 real-time seconds. Each frame it re-reads the controller until the
            // session is connected, the world has a seedBank object and the view exposes its dead
            // trees.
            var deadline = Time.realtimeSinceStartup + 90f;
            run.controller = null;

            while (Time.realtimeSinceStartup < deadline)
            {
                run.controller = run.bootstrap != null ? run.bootstrap.GetComponent<SiteController>() : null;
                if (run.controller?.Session is { Connected: true } && run.controller.World?["seedBank"] is JObject && run.bootstrap.View?.DeadTrees != null)
                {
                    break;
                }
                yield return null;
            }

            run.view = run.bootstrap != null ? run.bootstrap.View : null;
            // The loop can also end on timeout, so the same conditions are checked again here,
            // along with the camera controller.
            if (run.controller?.World == null || run.view?.DeadTrees == null || run.bootstrap.CameraController == null)
            {
                Debug.LogError("Timber capture: no connected site with its dead trees.");
                Application.Quit(2);
                yield break;
            }

            run.trees = run.view.DeadTrees;
            run.site = run.bootstrap.Site;
            // The site warmup tour runs only once per bootstrap, so later captures on the same
            // site skip it.
            if (!SiteWarmup.Done(run.bootstrap))
            {
                yield return SiteWarmup.Tour(run.bootstrap);
            }
            run.camera = run.bootstrap.CameraController;

            // Tree count comes from the argument, default 8, clamped to 1..40. An unparsable value
            // falls back to the default.
            var treeCount = Mathf.Clamp((int)ParseFloat(Argument("-windowTimberTrees"), 8f), 1, 40);
            run.fps = Mathf.Max(0f, ParseFloat(Argument("-windowTimberFps"), 15f));
            run.bridgeRun = LaunchArguments.Has("-windowTimberBridge");
            // Only the first species fills the main roles. A second species, if given, adds its
            // own single and felling trees, and any further entries are listed in the summary
            // only.
            var speciesIds = (Argument("-windowTimberSpecies") ?? "kiawe").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            if (speciesIds.Count == 0)
            {
                speciesIds.Add("kiawe");
            }
            var farSpecies = speciesIds.Count > 1 ? speciesIds[1] : null;

            // Role order sets planting order: entry i is the species, whether it is grown to full
            // size, and its part name for chosen cell i. The loop adds treeCount + 1 mass entries,
            // so the default of 8 gives 9 mass trees ahead of the named ones.
            run.roles = new List<(string, bool, string)>();
            for (var i = 0; i <= treeCount; i++)
            {
                run.roles.Add((speciesIds[0], true, "mass"));
            }
            run.roles.Add((speciesIds[0], true, $"fell-{speciesIds[0]}"));
            run.roles.Add((speciesIds[0], false, "young"));
            run.roles.Add((speciesIds[0], false, "fell-young"));
            run.roles.Add((speciesIds[0], true, "fell-play"));
            run.roles.Add((speciesIds[0], true, "fell-far"));
            if (farSpecies != null)
            {
                run.roles.Add((farSpecies, true, $"single-{farSpecies}"));
                run.roles.Add((farSpecies, true, $"fell-{farSpecies}"));
            }

            var beside = (Argument("-windowTimberBeside") ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Beside trees always come last, so besideStart splits the chosen cells into the main
            // block and the beside block.
            var besideStart = run.roles.Count;
            foreach (var species in beside)
            {
                run.roles.Add((species, true, "beside"));
            }
            var needed = run.roles.Count;

            var captureFocus = Argument("-captureFocus")?.Split(',');
            // Focus must be exactly two comma-separated values, otherwise the fixed fallback point
            // is used. Each value falls back on its own if it fails to parse.
            run.focus = captureFocus != null && captureFocus.Length == 2
                ? new Vector2(ParseFloat(captureFocus[0], -13.28f), ParseFloat(captureFocus[1], 3.39f))
                : new Vector2(-13.28f, 3.39f);

            var lighting = run.bootstrap.Lighting;
            if (lighting != null)
            {
                // Lighting is frozen at one hour, default 10.5, so every part is lit the same way.
                lighting.advanceTime = false;
                lighting.hour = ParseFloat(Argument("-windowTimberHour"), 10.5f);
                lighting.Apply();
            }

            run.summary = new JObject
            {
                ["trees"] = needed,
                ["species"] = new JArray(speciesIds),
                ["fps"] = run.fps,
                ["mobileTier"] = Torlavex.QualityTier.Mobile,
                ["fallCap"] = Torlavex.QualityTier.Mobile ? 2 : 4,
            };
            run.log = new List<string>();
            run.flatRest = null;

            // a bridge run centres the trees on her, or on a stretch where she rests flat on her side
            if (run.bridgeRun && Argument("-captureFocus") == null)
            {
                var animals = SiteAnimals.Active;
                if (animals != null)
                {
                    var scene = animals.Scene;
                    if (scene != null && scene.HasDog)
                    {
                        run.herDay = animals.Schedule;
                        if (run.herDay != null)
                        {
                            run.focus = scene.Dog.position;
                            if (LaunchArguments.Has("-windowTimberBridgeFlat"))
                            {
                                // Scans the dog's schedule in 5-second steps, from 3 to 120
                                // minutes ahead. It takes the first time at which she is flat both
                                // 5 and 25 seconds later. The HasValue test in the loop condition
                                // stops the scan at that first match.
                                for (var at = animals.Now + 180d; at < animals.Now + 7200d && !run.flatRest.HasValue; at += 5d)
                                {
                                    if (run.IsFlatAt(at + 5d) && run.IsFlatAt(at + 25d))
                                    {
                                        run.flatRest = at;
                                    }
                                }
                            }
                            if (run.flatRest.HasValue)
                            {
                                // Centres on where she will be 10 seconds after the chosen time,
                                // which falls inside the flat window checked above.
                                run.focus = run.herDay.Sample(run.flatRest.Value + 10d).position;
                            }
                            run.Log(string.Format("Bridge: trees around {0:0.0},{1:0.0}{2}", run.focus.x, run.focus.y,
                                run.flatRest.HasValue ? string.Format(", her rest flat on her side {0:0} s ahead", run.flatRest - animals.Now) : ""));
                        }
                    }
                }
            }

            run.chosen = new List<Cell>();
            // Candidates are open hexes nearest the focus, at most 3000. The first needed cells
            // that pass every filter are kept in distance order.
            foreach (var cell in ActionJobs.OrderByDistance(run.site.cells.Where(run.IsOpenHex), run.focus.x, run.focus.y).Take(3000))
            {
                // A tree keeps clear of another when neither stands in or beside the other's hex.
                bool TooNear(Cell other) => other == cell || cell.neighbors.Contains(other.index);
                if (run.chosen.Count == needed)
                {
                    break;
                }
                // Bridge runs keep a 14-unit clear radius around the focus so the trees stand away
                // from the dog.
                if (run.bridgeRun && (new Vector2(cell.x, cell.z) - run.focus).magnitude < 14f)
                {
                    continue;
                }
                // Every candidate must keep clear of the main-block trees already chosen; beside
                // trees are not tested here.
                if (run.chosen.Take(Mathf.Min(besideStart, run.chosen.Count)).Any(TooNear))
                {
                    continue;
                }
                // Once the beside block has begun, a new beside cell must keep clear of the other
                // beside cells. It must also lie within 16 units of the first beside cell, since
                // 256 is 16 squared.
                if (run.chosen.Count > besideStart && (run.chosen.Skip(besideStart).Any(TooNear) || (new Vector2(cell.x, cell.z) - new Vector2(run.chosen[besideStart].x, run.chosen[besideStart].z)).sqrMagnitude > 256f))
                {
                    continue;
                }
                // A cell is taken only if at least one neighbour is open, so helpers can be
                // planted beside it.
                if (cell.neighbors.Any(run.IsOpenNeighbor))
                {
                    run.chosen.Add(cell);
                }
            }
            if (run.chosen.Count < needed)
            {
                Debug.LogError(string.Format("Timber capture: only {0} open hexes near {1:0},{2:0}.", run.chosen.Count, run.focus.x, run.focus.y));
                Application.Quit(2);
                yield break;
            }

            var helperSpecies = new[] { "ilima", "pili" }.Where(run.HasSpecies).ToList();
            foreach (var species in speciesIds.Concat(beside).Distinct().Concat(helperSpecies))
            {
                // Seeds each species twice the tree count plus six, so 20 trees gets 46 per
                // species. Distinct stops a species named both as main and beside from being
                // seeded twice.
                run.controller.DevAction(new JObject { ["type"] = "debug.seed", ["species"] = species, ["amount"] = 2 * needed + 6 });
            }
            yield return run.Settle(10f);

            // each tree gets up to two helper plants on its open neighbours, then its own centred plant
            run.used = new HashSet<string>(run.chosen.Select(c => c.index));
            var helpers = new List<string>[run.chosen.Count];
            for (var i = 0; i < run.chosen.Count; i++)
            {
                var cell = run.chosen[i];
                foreach (var helperCell in cell.neighbors.Select(run.CellAt).Where(run.CanHoldHelper).Take(2).ToList())
                {
                    run.used.Add(helperCell.index);
                    (helpers[i] ??= new List<string>()).Add(helperCell.index);
                    foreach (var species in helperSpecies)
                    {
                        run.controller.Submit(new JObject { ["type"] = "plant", ["cell"] = helperCell.index, ["species"] = species, ["placement"] = "random" }, null, true);
                    }
                }
                // The tree itself is planted centred, after its helpers, using the species from
                // its role.
                run.controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = run.roles[i].Item1, ["placement"] = "centered" }, null, true);
            }
            yield return run.Settle(10f);

            deadline = Time.realtimeSinceStartup + 10f;
            // Waits up to 10 seconds for every chosen cell to show a plant. It goes on even if
            // some never do.
            while (run.chosen.Any(run.AwaitsPlant) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            // Five grow rounds, each followed by settling and a one-second pause. Young-role trees
            // are never grown, so they stay small.
            for (var round = 0; round < 5; round++)
            {
                for (var i = 0; i < run.chosen.Count; i++)
                {
                    if (run.roles[i].Item2)
                    {
                        run.controller.DevAction(new JObject { ["type"] = "debug.grow", ["all"] = false, ["cell"] = run.chosen[i].index });
                    }
                }
                yield return run.Settle(10f);
                yield return new WaitForSecondsRealtime(1f);
            }

            // Ids are read once here, so a cell that never got a plant has a null id. It is then
            // excluded from the planted count.
            run.ids = run.chosen.Select(run.PlantIdIn).ToList();
            deadline = Time.realtimeSinceStartup + 45f;
            // Waits up to 45 seconds for every tree to be ready. The grown count is taken whatever
            // state they reached.
            while (!Enumerable.Range(0, run.ids.Count).All(run.IsReady) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            var grown = Enumerable.Range(0, run.ids.Count).Count(run.IsGrown);
            for (var i = 0; i < run.ids.Count; i++)
            {
                run.Log(string.Format("{0} {1} in {2} ({3}): growth {4}, helpers {5}", run.roles[i].Item1, run.ids[i], run.chosen[i].index, run.roles[i].Item3, run.GrowthOf(i), string.Join(",", helpers[i] ?? new List<string>())));
            }
            run.Log(string.Format("{0} trees planted, {1} at growth {2} or more", run.ids.Count(id => id != null), grown, 4));
            run.summary["grown"] = grown;

            run.effects = run.bootstrap.GetComponentInChildren<TimberEffects>();
            // Searches the 400 map cells nearest the focus for the first big kiawe. It is appended
            // to chosen, ids and roles together so the three lists stay index-aligned.
            var mapped = ActionJobs.OrderByDistance(run.site.cells.Where(run.IsMapCell), run.focus.x, run.focus.y).Take(400).FirstOrDefault(run.IsBigMapKiawe);
            if (mapped != null)
            {
                run.chosen.Add(mapped);
                run.ids.Add((string)run.PlotAt(mapped.index)["id"]);
                run.roles.Add(("kiawe", false, "mapped"));
                run.Log(string.Format("map kiawe {0} in {1}: growth {2}, {3:0} m from the focus", run.ids[run.ids.Count - 1], mapped.index, run.GrowthOf(run.ids.Count - 1), Vector2.Distance(new Vector2(mapped.x, mapped.z), run.focus)));
            }
            else
            {
                run.Log("no big map kiawe near the focus: the mapped part is skipped");
            }
            run.summary["mapped"] = mapped != null;

            var listener = FindAnyObjectByType<AudioListener>();
            // The recorder is attached to the scene's audio listener. Without one, every later
            // part runs without sound data and the carry probe is skipped.
            run.recorder = listener != null ? listener.gameObject.AddComponent<MixRecorder>() : null;
            run.rate = AudioSettings.outputSampleRate;
            run.summary["soundRecorded"] = run.recorder != null;
            if (run.recorder == null)
            {
                run.Log("no audio listener: the parts record no sound");
            }

            // the carry probe: each clip played at set distances, its loudest level read against the
            // level its gain curve wants relative to the nearest one
            if (run.recorder != null && run.effects != null)
            {
                deadline = Time.realtimeSinceStartup + 20f;
                // Plays a raze clip at 1000 m until the call reports it played, for up to 20
                // seconds. This primes the effects before any level is read.
                while (!run.effects.ProbeCarry(false, 1000f) && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(CarryProbeSeconds);

                var carry = new JArray();
                string carryFailed = null;
                foreach (var natural in new[] { true, false })
                {
                    var nearDb = 0f;
                    var distances = natural ? new[] { 5f, 10f, 40f, 130f, 165f, 250f } : new[] { 5f, 40f, 130f };
                    foreach (var meters in distances)
                    {
                        // The buffer is sized for 3.7 seconds of interleaved samples at the output
                        // rate, on at least two channels. At 48000 Hz stereo that is 355200
                        // samples.
                        run.recorder.Begin(Mathf.CeilToInt(run.rate * Mathf.Max(2, run.recorder.Channels) * 3.7f));
                        var played = run.effects.ProbeCarry(natural, meters);
                        yield return new WaitForSecondsRealtime(CarryProbeSeconds);
                        var db = LoudestDb(run.recorder.End(), run.recorder.Channels, run.rate);
                        // Five metres is always the first distance in both lists, so nearDb is set
                        // before any farther level is compared to it.
                        if (meters == 5f)
                        {
                            nearDb = db;
                        }
                        var gain = natural ? TimberEffects.NaturalGain(meters) : TimberEffects.RazeGain(meters);
                        // Expected level is the 5 m reading shifted by the gain ratio in decibels.
                        // With a 5 m reading of -20 dB and a gain ratio of 0.1, the wanted level
                        // is -20 + 20·log10(0.1) = -40 dB. Raze gain is divided by its own 5 m
                        // gain; natural gain is divided by 1. A gain of zero gives -99.
                        var wantedDb = gain > 0f ? nearDb + 20f * Mathf.Log10(gain / (natural ? 1f : TimberEffects.RazeGain(5f))) : -99f;
                        carry.Add(new JObject
                        {
                            ["carry"] = natural ? "natural" : "raze",
                            ["meters"] = meters,
                            ["gain"] = Math.Round((double)gain, 3),
                            ["db"] = Math.Round((double)db, 1),
                            ["wantedDb"] = Math.Round((double)wantedDb, 1),
                        });
                        // Only the first problem is kept. A clip that did not play counts as a
                        // failure but does not replace an earlier one.
                        if (!played)
                        {
                            carryFailed ??= "carry: no clip to play";
                        }
                        else if (Mathf.Abs(db - wantedDb) > CarryToleranceDb && carryFailed == null)
                        {
                            carryFailed = string.Format("carry: {0} at {1:0} m reads {2:0.0} dB, {3:0.0} wanted", natural ? "natural" : "raze", meters, db, wantedDb);
                        }
                    }
                }
                run.summary["carry"] = carry;
                run.summary["carryFailed"] = carryFailed;
                run.Log("carry: " + carry.ToString(Formatting.None));
            }

            // Sound is turned on through the interface toggle when it is off. The second check
            // logs the case where it stays off.
            if (!run.bootstrap.Controller.SoundOn && run.bootstrap.Interface != null)
            {
                run.bootstrap.Interface.ToggleSoundFromOutside();
            }
            if (!run.bootstrap.Controller.SoundOn)
            {
                run.Log("no interface to turn sound on: the parts play no sound");
            }
            run.summary["soundOn"] = run.bootstrap.Controller.SoundOn;

            if (LaunchArguments.Has("-windowHideInterface"))
            {
                foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                {
                    if (document.rootVisualElement != null)
                    {
                        document.rootVisualElement.style.display = DisplayStyle.None;
                    }
                }
            }

            // The single part uses the first single-role tree, or index 0 when none exists.
            run.single = Enumerable.Range(0, run.ids.Count).Where(run.IsSingleRole).DefaultIfEmpty(0).First();
            if (run.bridgeRun)
            {
                // A bridge run records only its own part and stops here. It writes no summary or
                // log file and does not quit from this method.
                yield return run.RunBarkParts();
                yield break;
            }

            // Each part is skipped when RoleIndex finds no tree for its role. The mass part,
            // recorded last, always runs, with its numeric argument growing with the tree count.
            yield return run.RecordPart("single", new List<int> { run.single }, 30f, 0.3f, 13f, false);
            var fell = run.RoleIndex($"fell-{speciesIds[0]}", true);
            if (fell >= 0)
            {
                yield return run.RecordPart($"fell-{speciesIds[0]}", new List<int> { fell }, NaturalFrame, 0.3f, 13f, true);
            }
            var young = run.RoleIndex("young", false);
            if (young >= 0)
            {
                yield return run.RecordPart("young", new List<int> { young }, 14f, 0.35f, 5f, false);
            }
            var fellYoung = run.RoleIndex("fell-young", false);
            if (fellYoung >= 0)
            {
                yield return run.RecordPart("fell-young", new List<int> { fellYoung }, 14f, 0.35f, 10f, true);
            }
            var fellPlay = run.RoleIndex("fell-play", true);
            if (fellPlay >= 0)
            {
                yield return run.RecordPart("fell-play", new List<int> { fellPlay }, 40f, 0.3f, 13f, true);
            }
            var fellFar = run.RoleIndex("fell-far", true);
            if (fellFar >= 0)
            {
                yield return run.RecordPart("fell-far", new List<int> { fellFar }, 130f, 0.3f, 13f, true);
            }
            if (farSpecies != null)
            {
                var farSingle = run.RoleIndex($"single-{farSpecies}", true);
                if (farSingle >= 0)
                {
                    yield return run.RecordPart($"single-{farSpecies}", new List<int> { farSingle }, 30f, 0.3f, 13f, false);
                }
                var farFell = run.RoleIndex($"fell-{farSpecies}", true);
                if (farFell >= 0)
                {
                    yield return run.RecordPart($"fell-{farSpecies}", new List<int> { farFell }, NaturalFrame, 0.3f, 13f, true);
                }
            }
            if (beside.Count > 0)
            {
                yield return run.RecordPart("beside", Enumerable.Range(0, run.ids.Count).Where(run.IsBesideRole).ToList(), 30f, 0.3f, 16f, false);
            }
            var mappedIndex = run.RoleIndex("mapped", true);
            if (mappedIndex >= 0)
            {
                yield return run.RecordPart("mapped", new List<int> { mappedIndex }, 34f, 0.3f, 13f, false);
            }
            yield return run.RecordPart("mass", Enumerable.Range(0, run.ids.Count).Where(run.IsMassRole).ToList(), 75f, 0.5f, treeCount + 14f, false);

            // Counts only beside trees that were actually planted, for the beside part check.
            var planted = Enumerable.Range(besideStart, beside.Count).Where(run.IsPlanted).ToList();
            // A missing young part gives null, and a null int? compared with 1 is false, so that
            // case adds no failure.
            var youngSnaps = (int?)((run.summary["young"] as JObject)?["snaps"]);
            string failure;
            if (grown >= 1)
            {
                // The first non-null result in this chain becomes the failure. Checks are ordered
                // single, main felling, young, mass, second species, beside and mapped, so later
                // problems are hidden by earlier ones.
                failure = run.CheckPartFor("single", true, speciesIds[0])
                    ?? run.CheckPartFor($"fell-{speciesIds[0]}", false, speciesIds[0])
                    ?? (youngSnaps < 1 ? "young: the razed young tree made no snap" : null)
                    ?? run.MassFailure()
                    ?? (farSpecies == null ? null : run.CheckPartFor($"single-{farSpecies}", true, farSpecies) ?? run.CheckPartFor($"fell-{farSpecies}", false, farSpecies))
                    ?? (beside.Count > 0 ? run.CheckPart("beside", true, planted.Count(run.IsGrownTrunk), planted.Count(run.IsNotTrunk)) : null)
                    ?? (mapped != null ? run.CheckPart("mapped", true, 1, 0) : null);
            }
            else
            {
                failure = "no tree reached growth 4";
            }

            run.summary["failed"] = failure;
            // Summary and log are written before the exit code is chosen, so a failed run still
            // leaves both files.
            File.WriteAllText(Path.Combine(run.output, "summary.json"), run.summary.ToString());
            File.WriteAllLines(Path.Combine(run.output, "log.txt"), run.log);
            if (failure != null)
            {
                Debug.LogError("Timber capture: FAIL: " + failure + ".");
                Application.Quit(1);
                yield break;
            }
            run.Log("done");
            Application.Quit(0);
        }
    }
}
