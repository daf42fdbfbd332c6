/*
 * Runs one coroutine of the self-test that puts worker actions through three ground types, three
 * hours of light and four verbs. Each case checks that the HUD loop button and the on-site job bar
 * both show the action's palette colour, and each case is captured as a screenshot. First it finds
 * a grass, a soil and a forest cell and clears a ring around the soil cell, leaving scattered
 * "keep" cells that later Raze jobs can target. The lighting hour and the action-speed preference
 * are changed during the run and restored at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator PaletteTest()
        {
            var site = bootstrap.Site;
            var controller = bootstrap.Controller;
            var interfaceHud = bootstrap.Interface;
            yield return Frames(5);
            // A missing World or key gives an empty set. A cell counts as grass only when its
            // ContentOwnerId is in this set.
            var herbage = new HashSet<string>((World?["removedCanopyIds"] as JArray)?.Select(id => (string)id) ?? Enumerable.Empty<string>());
            var actionClock = ActionSpeed.Preference;
            var sun = bootstrap.Lighting;
            // the scene's own hour is put back at the end
            var savedHour = sun != null ? sun.hour : FootstepsWalkSeconds;
            var savedAdvance = sun != null && sun.advanceTime;
            // Sorting by squared distance from the origin makes grass and soil the qualifying
            // cells nearest the origin.
            var ground = site.ProjectCells.Where(IsFieldCell).OrderBy(c => c.x * c.x + c.z * c.z).ToList();
            var grass = ground.FirstOrDefault(c => (c.canopies?.Any(herbage.Contains) ?? false));
            var soil = ground.FirstOrDefault(c => !(c.canopies?.Any(herbage.Contains) ?? false));
            // forest floor: ground under a standing (not removed) canopy
            bool ForestFloor(SiteData.Cell c) => c.canopies?.Any(id => !herbage.Contains(id)) ?? false;
            // The forest place needs at least two ForestFloor neighbours. The most such neighbours
            // wins, and on a tie a cell that is itself ForestFloor wins.
            var forestPatch = site.ProjectCells.Where(c => !(c.canopies?.Any(herbage.Contains) ?? false) && (c.neighbors ?? new List<string>()).Where(site.CellsByIndex.ContainsKey).Select(n => site.CellsByIndex[n]).Count(ForestFloor) >= 2)
                .OrderByDescending(c => (c.neighbors ?? new List<string>()).Where(site.CellsByIndex.ContainsKey).Select(n => site.CellsByIndex[n]).Count(ForestFloor)).ThenByDescending(ForestFloor).FirstOrDefault();
            Check(grass != null && soil != null && forestPatch != null, $"found grass, soil and forest places ({grass?.index}, {soil?.index}, {forestPatch?.index})");
            // Returning here is harmless, because neither the lighting nor the speed preference
            // has been changed yet.
            if (grass == null || soil == null || forestPatch == null) yield break;
            // the run is followed on the speed this code picked, not on whatever a previous test left behind
            ActionSpeed.Preference = true;
            // Of the non-grass cells within radius 1, sorted by distance from the origin, every
            // second one is kept, along with the soil cell. These are the only cells left standing
            // for later Raze jobs.
            var keep = HexSelection.Brush(soil, 1, site).Where(c => !(c.canopies?.Any(herbage.Contains) ?? false)).OrderBy(c => c.x * c.x + c.z * c.z).Where((c, i) => i % 2 == 0).Append(soil).ToHashSet();
            // Everything within radius 3 that is not kept is razed, so the kept cells stand
            // isolated.
            var sterile = HexSelection.Brush(soil, 3, site).Where(c => !keep.Contains(c)).Select(c => c.index).ToList();
            var sterileJob = controller.StartJob(JobVerb.Raze, sterile, new JobOptions { RazeFilter = "all", Clear = true }, false);
            Check(sterileJob != null, $"a clear of the {sterile.Count} hexes around the soil place starts");
            if (sterileJob == null) { ActionSpeed.Preference = actionClock; yield break; }
            yield return WaitFor(() => sterileJob.Confirmed && sterileJob.Total > 0, 20f);
            yield return Settle();

            ActionSpeed.Preference = false;
            yield return new WaitForSecondsRealtime(HighlightPeriod);

            // Three subjects, three hours and four actions give the 36 cases named in the final
            // check.
            var times = new[] { ("day", FootstepsWalkSeconds), ("dusk", 18.4f), ("night", 21.5f) };
            var subjects = new[] { ("grass", grass), ("soil", soil), ("forest", forestPatch) };
            var actions = new[]
            {
                (JobVerb.Collect, Verb.Collect), (JobVerb.Fertilize, Verb.Fertilize), (JobVerb.Fence, Verb.Fence), (JobVerb.Raze, Verb.Raze)
            };
            var captured = 0;
            foreach (var (subjectName, subject) in subjects)
            {
                var viewCenter = subject;
                bootstrap.CameraController.Frame(SiteFrame.ToUnity(viewCenter.x, bootstrap.GroundY(viewCenter.x, viewCenter.z) + 2f, viewCenter.z), 55f, WallStartMeters, -1.2f);
                yield return Frames(20);
                // Ties in distance are broken by ordinal index, so the cell order, and therefore
                // which selection starts first, is repeatable.
                var region = HexSelection.Brush(viewCenter, 2, site)
                    .OrderBy(c => (c.x - viewCenter.x) * (c.x - viewCenter.x) + (c.z - viewCenter.z) * (c.z - viewCenter.z))
                    .ThenBy(c => c.index, StringComparer.Ordinal).ToList();
                // Each filed cell is offered alone and paired with its first neighbour. The stable
                // OrderBy puts selections with the fewest kept cells first and keeps nearest-first
                // order among equals.
                var candidates = region.Where(IsFieldCell)
                    .SelectMany(c => new[] { new[] { c }, new[] { c, (c.neighbors ?? new List<string>()).Where(site.CellsByIndex.ContainsKey).Select(n => site.CellsByIndex[n]).First() } })
                    .OrderBy(r => r.Count(c => keep.Contains(c))).Take(40).ToList();
                foreach (var (timeName, hour) in times)
                {
                    if (sun != null)
                    {
                        // Time is frozen so the hour stays fixed while exposure settles and the
                        // checks run.
                        sun.advanceTime = false;
                        sun.hour = hour;
                        sun.Apply();
                    }
                    yield return Frames(HudJobsStopAsksAbove);

                    if (sun != null)
                    {
                        var camera = bootstrap.CameraController.GetComponent<Camera>();
                        var marker = new RenderTexture(320, 240, 24);
                        var displayed = camera.targetTexture;
                        var justRead = float.NaN;
                        var steadyFrames = 0;
                        var drawn = 0;
                        // Renders go to an offscreen texture until exposure reads steady three
                        // times in a row, or for at most 40 renders. The display target is put
                        // back after each render.
                        while (drawn < 40 && steadyFrames < 3)
                        {
                            camera.targetTexture = marker;
                            camera.Render();
                            camera.targetTexture = displayed;
                            yield return null;
                            // A reading counts as steady when it moves by no more than 0.2% of the
                            // last one. For example, at exposure 1.5 the tolerance is 0.003. The
                            // 1e-4 floor keeps the tolerance from reaching zero.
                            steadyFrames = !float.IsNaN(justRead) && Mathf.Abs(sun.Exposure - justRead) <= 0.002f * Mathf.Max(1e-4f, Mathf.Abs(justRead)) ? steadyFrames + 1 : 0;
                            justRead = sun.Exposure;
                            drawn++;
                        }
                        marker.Release();
                        Destroy(marker);
                        FixedCanvas.RestoreCamera(camera);
                        Debug.Log($"SelfTest: palette {subjectName} {timeName}: exposure {sun.Exposure:0.####} ({(steadyFrames >= 3 ? "steady" : "still changing")}).");
                    }
                    var overlay = FindAnyObjectByType<SelectionOverlay>();
                    yield return Frames(2);
                    if (sun != null && overlay != null)
                    {
                        // 0.0034 is 1% of 0.34. At exposure 0.5, for example, DisplayScale must
                        // fall between 0.6732 and 0.6868.
                        Check(Mathf.Abs(overlay.DisplayScale * sun.Exposure - 0.34f) < 0.0034f,
                            $"{subjectName}, {timeName}: the overlay's marks keep their day brightness (scale {overlay.DisplayScale:0.###} at exposure {sun.Exposure:0.###})");
                    }
                    foreach (var (jobVerb, choice) in actions)
                    {
                        var name = $"palette-{subjectName}-{timeName}-{ActionJobs.VerbName(jobVerb)}";
                        // Chop and Move pass null options.
                        var options = jobVerb == JobVerb.Raze ? new JobOptions { RazeFilter = "all" }
                            : jobVerb == JobVerb.Collect ? new JobOptions { CollectFilter = "all" } : null;
                        // Raze may only target kept cells. If the region holds none, no selection
                        // exists and the case is logged and skipped.
                        var workable = region.Where(c => jobVerb != JobVerb.Raze || keep.Contains(c)).ToList();
                        // Up to eight adjacent pairs are tried first, then single cells. Move uses
                        // the prepared pair or single candidates instead. At most 24 selections
                        // are tried, and the first job that starts is used.
                        var selections = jobVerb != JobVerb.Fence
                            ? workable.Zip(workable.Skip(1), (a, b) => new List<string> { a.index, b.index }).Take(8)
                                .Concat(workable.Select(c => new List<string> { c.index })).ToList()
                            : candidates.Select(r => r.Select(c => c.index).ToList()).ToList();
                        JobHandle job = null;
                        foreach (var selection in selections.Take(24))
                        {
                            job = controller.StartJob(jobVerb, selection, options, false);
                            if (job != null) break;
                        }
                        if (job == null)
                        {
                            Debug.Log($"SelfTest: {name}: no hex here takes this action ({controller.LastProblem}); skipped.");
                            continue;
                        }
                        // Only multi-hex jobs wait, for up to 4 seconds, until progress begins.
                        if (job.Total >= 2) yield return WaitFor(() => job.DoneAt(controller.ServerNowMs) > 0, 4f);
                        yield return new WaitForSecondsRealtime(job.Total >= 2 ? 0.35f : 0.5f);

                        var loop = interfaceHud.LoopOf(choice);
                        // A bar that shows.
                        static bool IsRunningBar(VisualElement e) => e.resolvedStyle.display == DisplayStyle.Flex && !e.ClassListContains("hidden");
                        var bars = interfaceHud.InterfaceRoot.Query(className: "job-bar").Where(IsRunningBar).ToList();
                        // A bar is matched to this job by its userData holding the verb name.
                        var bar = bars.FirstOrDefault(c => c.userData is string verb && verb == ActionJobs.VerbName(jobVerb));
                        // The expected colour depends on whether a tutorial is active.
                        var colour = Torlavex.UI.ActionPalette.Of(jobVerb, controller.Tutorial != null);
                        var fill = bar?.Q(className: "job-bar-fill")?.resolvedStyle.backgroundColor;
                        Check(job != null && loop != null && loop.Busy && loop.Color == colour, $"{name}: the {choice} button loops in its action colour ({job?.Id}; {loop?.Color})");
                        Check(bar != null && fill.HasValue && Close(fill.Value, colour),
                            $"{name}: the bar over the hex shows the same colour ({bars.Count} bars; fill {fill})");
                        var place = interfaceHud.JobBarsShown.FirstOrDefault(b => b.Item1 == job.Id).Item4;
                        var button = interfaceHud.VerbButton(choice)?.worldBound ?? Rect.zero;
                        Debug.Log($"SelfTest: palette {name} bar {place.x:0.#},{place.y:0.#} button {button.x:0.#},{button.y:0.#},{button.width:0.#},{button.height:0.#} scale {bootstrap.Interface.Panel.scale:0.###}");
                        yield return Snapshot(name);
                        // Only cases where a bar was found count toward the capture total.
                        if (bar != null) captured++;
                        // Cancelling and letting the world settle means the next verb's bar query
                        // cannot pick up this job's bar.
                        controller.CancelJobs(jobVerb);
                        yield return Frames(3);
                        yield return Settle();
                        yield return new WaitForSecondsRealtime(BoulderNear);
                    }
                }
            }

            Check(captured >= SwayMaskLayer, $"captured the loop and its bar for {captured} of 36 (action, time, place) cases");
            // The hour and time advance saved before the run are restored, and the preference read
            // before the run is put back.
            if (sun != null) { sun.hour = savedHour; sun.advanceTime = savedAdvance; sun.Apply(); }
            ActionSpeed.Preference = actionClock;
            yield return Settle();
        }
    }
}
