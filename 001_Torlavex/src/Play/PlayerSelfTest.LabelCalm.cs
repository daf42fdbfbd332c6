/*
 * Runs a coroutine self-test that returns to the planet view and frames the projects in region
 * hawaii-island. It then drives the globe along LabelCalmPath, dragging its orientation and
 * sending wheel steps frame by frame. After each frame it adds up how far every label position
 * reported by the HUD has changed since the previous frame, and checks the total against
 * LabelCalmLimit. Waits keep a fixed order before the first reading: globe mode, capture
 * readiness, the framing flight finished, pins shown, then one real second. Outside batch mode, a
 * capture directory also gets each frame as a numbered JPEG plus a CSV of elapsed times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.Globe;
using Torlavex.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        private IEnumerator LabelCalmTest()
        {
            var director = bootstrap.Director;
            {
                Check(director != null, "the travel director exists");
                // Without a director the rest cannot run, so only the failed check is recorded.
                if (director != null)
                {
                    director.ReturnToGlobe();
                    yield return WaitFor(
                        () => director.Current == global::Torlavex.Globe.GameDirector.Mode.Globe, LevelColourPlantElevation);
                    Check(director.Current == global::Torlavex.Globe.GameDirector.Mode.Globe,
                        "the planet view shows");
                    var hud = director.Interface;
                    var input = director.GlobeInput;
                    yield return WaitFor(() => hud.MarkersSettledForTest, 10f);
                    // The picker is closed so it is not on screen while labels are read and frames
                    // are captured.
                    if (hud.PickerShown) hud.ClosePickerForCapture();
                    var projects = director.Globe.Data.projects;
                    var bigIsland = projects.Where(p => p.region == "hawaii-island").ToList();
                    Check(bigIsland.Count >= 4,
                        $"the Big Island has its projects ({string.Join(", ", bigIsland.Select(p => p.id))})");
                    director.FrameProjects(bigIsland);
                    // Waits until the framing flight has ended (Flight is null), so that camera motion
                    // from FrameProjects is not counted as label drift.
                    yield return WaitFor(() => director.GlobeInput.Flight == null, 20f);
                    yield return WaitFor(() => projects.Count(p => hud.PinForTest(p.id) != null) >= 2, 5f);
                    // One real second lets the labels settle, so the starting positions read below
                    // are stable.
                    yield return new WaitForSecondsRealtime(1f);

                    var capture = CaptureDirectory;
                    if (capture != null && Application.isBatchMode)
                    {
                        Debug.Log("SelfTest: -labelCalmTest saves no film in batch mode, which draws no screen: run windowed (WINDOWED=1).");
                        // Batch mode draws no screen, so capture is switched off rather than
                        // saving empty frames.
                        capture = null;
                    }
                    if (capture != null)
                    {
                        Directory.CreateDirectory(capture);
                        // Old frames are removed so the numbered sequence from this run is not
                        // mixed with a longer earlier one.
                        foreach (var stale in Directory.GetFiles(capture, "label-calm-*.jpg"))
                            File.Delete(stale);
                    }

                    float width = input.ViewportWidth, height = input.ViewportHeight;
                    var middle = new Vector2(width / 2f, height / 2f);
                    var tags = hud.LabelPositions();
                    Debug.Log($"SelfTest: label calm: {width:0} × {height:0} pt, distance {director.Globe.Distance:0.0000}, {tags.Count} tags at the start ({string.Join(", ", tags.Keys)}).");
                    Check(tags.Count >= 2, $"the Big Island's frame shows 2 tags or more ({tags.Count})");

                    float moved = 0f;
                    int frames = 0, tagFrames = 0;
                    // worst keeps the largest single-frame shift, the tag it belongs to, and the
                    // frame it happened in.
                    var worst = (f: 0f, t: "", frame: 0);
                    var movedBy = new Dictionary<string, float>();
                    var movedIn = new Dictionary<string, float>();
                    var starts = new float[LabelCalmPath.Length];
                    // starts holds each part's start time as a running sum; for parts of 2 and 3
                    // seconds, starts is [0, 2] and duration is 5.
                    for (int i = 1; i < starts.Length; i++)
                        starts[i] = starts[i - 1] + LabelCalmPath[i - 1].seconds;
                    var duration = starts[^1] + LabelCalmPath[^1].seconds;
                    var wheels = new int[LabelCalmPath.Length];
                    var dragged = Vector2.zero;
                    var times = new List<string> { "frame,seconds" };
                    var elapsed = 0f;
                    while (true)
                    {
                        var part = LabelCalmPath[0].kind;
                        var total = Vector2.zero;
                        // Every part that has begun adds its full viewport-scaled offset times its
                        // clamped progress. total is therefore the whole displacement so far, and
                        // finished parts contribute their full offset.
                        for (int i = 0;
                             i < LabelCalmPath.Length && elapsed >= starts[i];
                             i++)
                        {
                            part = LabelCalmPath[i].kind;
                            var t = Mathf.Clamp01((elapsed - starts[i]) / LabelCalmPath[i].seconds);
                            total += new Vector2(LabelCalmPath[i].Item3.x * width,
                                                 LabelCalmPath[i].Item3.y * height) * t;
                        }
                        // Relative, so whatever the first drag did to the planet this stays calm.
                        var step = total - dragged;
                        dragged = total;
                        if (step != Vector2.zero)
                        {
                            // Input is interrupted before the orientation is set, so the drag
                            // written here is the only thing moving the globe.
                            input.Interrupt();
                            director.Globe.Orientation = GlobeMath.DragGlobe(
                                director.Globe.Orientation, step.x, step.y,
                                GlobeMath.DragRadiansPerPixel(director.Globe.Distance, height));
                        }
                        for (int i = 0;
                             i < LabelCalmPath.Length && elapsed >= starts[i];
                             i++)
                        {
                            var completion = LabelCalmPath[i];
                            // A wheel factor of 1 would not zoom, so that part sends no wheel
                            // steps.
                            if (Mathf.Approximately(completion.zoom, 1f))
                                continue;
                            // A part is split into about ten wheel steps per second, each scaled
                            // by wheel^(1/steps), so the steps multiply back to exactly wheel. For
                            // a 2-second part with wheel 0.5, that is 20 steps of about 0.966.
                            int steps = Mathf.Max(1, Mathf.RoundToInt(completion.seconds * 10f));
                            var t = Mathf.Clamp01((elapsed - starts[i]) / completion.seconds);
                            // Steps catch up to the part's progress. The first step fires at t =
                            // 0, and the count never exceeds steps even after the part is
                            // finished.
                            while (wheels[i] < steps && wheels[i] <= t * steps)
                            {
                                input.Wheel(Mathf.Pow(completion.zoom, 1f / steps), middle);
                                wheels[i]++;
                            }
                        }
                        yield return null;
                        frames++;
                        {
                            var now = hud.LabelPositions();
                            // Each value is compared with its value one frame earlier, not with
                            // its value at the start. Tags missing from the previous frame are
                            // skipped.
                            foreach (var (name, pin) in now)
                            {
                                if (!tags.TryGetValue(name, out var start))
                                    continue;
                                var shift = pin - start;
                                var f = shift.magnitude;
                                tagFrames++;
                                moved += f;
                                movedBy[name] = movedBy.GetValueOrDefault(name) + f;
                                // Movement is credited to part, the latest part that has begun
                                // this frame.
                                movedIn[part] = movedIn.GetValueOrDefault(part) + f;
                                if (f > worst.f)
                                    worst = (f, name, frames);
                            }
                            tags = now;
                        }
                        if (capture != null)
                        {
                            // The whole of a frame the engine has settled: an early read shows a half
                            // drawn one.
                            yield return new WaitForEndOfFrame();
                            var shot = ScreenCapture.CaptureScreenshotAsTexture();
                            File.WriteAllBytes(Path.Combine(
                                capture, $"label-calm-{frames:0000}.jpg"),
                                shot.EncodeToJPG(88));
                            // The screenshot texture is destroyed each frame so captures do not
                            // pile up in memory.
                            Object.Destroy(shot);
                            // The invariant culture keeps a dot as the decimal separator, so the
                            // CSV reads the same on any locale.
                            times.Add($"{frames},{elapsed.ToString("0.0000", CultureInfo.InvariantCulture)}");
                        }
                        // The check sits before the time step, so the final pass measures the path
                        // at its full extent before the loop ends.
                        if (elapsed >= duration)
                            break;
                        elapsed += Time.unscaledDeltaTime;
                    }
                    if (capture != null)
                        File.WriteAllLines(Path.Combine(capture, "label-calm-times.csv"), times);
                    Debug.Log($"SelfTest: Label movement: {Num(moved)} pt over {frames} frames");
                    Debug.Log($"SelfTest: label calm: {tagFrames} tag frames; by part {string.Join(", ", movedIn.Select(p => $"{p.Key} {Num(p.Value)}"))}; by tag {string.Join(", ", movedBy.Select(t => $"{t.Key} {Num(t.Value)}"))}; most in one frame {worst.f:0.0} pt ({worst.t}, frame {worst.frame}); distance at the end {director.Globe.Distance:0.0000}.");
                    Check(moved <= LabelCalmLimit,
                        $"the tags move {Num(moved)} pt against their pins over the pan and zoom, {Num(LabelCalmLimit)} at most");
                }
            }
        }
    }
}
