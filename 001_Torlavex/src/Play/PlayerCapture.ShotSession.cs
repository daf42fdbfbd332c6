/*
 * Three nested helpers of PlayerCapture drive scripted captures. RazeClips.Clip aims the camera at
 * one or more hexes from the least obstructed heading and takes a "before" shot. It then razes
 * them and takes shots at set moments while timing frames, and finally reports frame, dust and
 * trunk-record statistics. ShadeShot renders a camera by hand into a target texture and reads it
 * back, so shade fade-ins can be measured pixel by pixel and saved. ShotSession holds one shot's
 * state: the world camera and the interface panels render into separate targets, and Capture
 * merges the two readbacks into a PNG, plus a UI check bundle when enabled. AttachPanels and
 * AimCamera must run before Capture, and SelectCell before a "hex" Frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Torlavex.CameraControl;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.Vegetation;
using Torlavex.World;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerCapture : MonoBehaviour
    {
        sealed partial class RazeClips
        {
            /// <summary>The raze-clip capture these clips shoot and report through.</summary>
            public RazeClipCapture scene;
            public TimberEffects timber;

            /// <summary>
            /// Coroutine that does nothing unless the scene wants this clip name. It needs a
            /// non-empty cell list whose first entry is not null. The plants are recorded before
            /// the raze so that they can be checked against the cells' state afterwards.
            /// </summary>
            internal IEnumerator Clip(string name, IReadOnlyList<SiteData.Cell> cells, float seconds, float[] moments)
            {
                if (!scene.Wanted(name))
                {
                    yield break;
                }
                if (cells.Count == 0 || cells[0] == null)
                {
                    Debug.LogError("Raze clip " + name + ": found no hex for it.");
                    yield break;
                }
                // Several hexes always use a fixed 6 m height, a 60 m distance and a 0.7 pitch. A
                // single hex under 3 m is shot close: at 2 m the distance is clamp(8, 7, 12) = 8
                // with pitch 0.75, aimed at the ground. At 10 m the distance is clamp(26, 5, 40) =
                // 26 with pitch 0.2, aimed 4 m above the ground.
                var height = cells.Count > 1 ? 6f : scene.TallestOn(cells[0]);
                var close = cells.Count == 1 && height < 3f;
                var distance = cells.Count > 1 ? 60f
                    : close ? Mathf.Clamp(height * 4f, 7f, 12f) : Mathf.Clamp(height * 2.6f, 5f, 40f);
                var pitch = cells.Count > 1 ? 0.7f : close ? 0.75f : 0.2f;
                var middle = new Vector2(cells.Average(c => c.x), cells.Average(c => c.z));
                // Horizontal reach of the camera from the middle of the hexes. For the 60 m, 0.7
                // pitch case this is about 60 × 0.765 ≈ 46 m, and it is the length Clutter samples
                // along.
                var across = distance * Mathf.Cos(pitch);

                // How much stands between the camera and the hexes on a heading; infrastructure weighs most
                int Clutter(float heading)
                {
                    var score = 0;
                    // Samples five points at 0.2, 0.4 … 1.0 of the reach. The 1.01 bound keeps the
                    // last step even if float addition lands slightly above 1.0.
                    for (var step = 0.2f; step <= 1.01f; step += 0.2f)
                    {
                        var hex = scene.controller.Locator.Find(
                            middle.x + Mathf.Sin(heading) * across * step,
                            middle.y + Mathf.Cos(heading) * across * step);
                        // Points off the site (null) and the clip's own hexes add nothing, so the
                        // trees being razed never count as obstruction.
                        if (hex != null && !cells.Contains(hex))
                        {
                            if (hex.infrastructure != null && hex.infrastructure.Count > 0)
                            {
                                score += 3;
                            }
                            // && binds tighter than ||, so a hex with canopies or with residents
                            // adds 1 in either case, on top of 3 for infrastructure.
                            if (hex.canopies != null && hex.canopies.Count > 0
                                || SiteRules.Residents(scene.ConfirmedHex(hex)).Count > 0)
                            {
                                score++;
                            }
                        }
                    }
                    return score;
                }

                // Tries evenly spaced headings in radians and keeps the one with the lowest score.
                // OrderBy is stable, so on a tie the lower index wins, and heading 0 comes first.
                var yaw = Enumerable.Range(0, AdoptedChaseHeadings)
                    .Select(i => i * Mathf.PI * 2f / AdoptedChaseHeadings)
                    .OrderBy(Clutter)
                    .First();
                scene.cameraControl.Frame(
                    SiteFrame.ToUnity(middle.x,
                        scene.capture.bootstrap.GroundY(middle.x, middle.y) + (close ? 0f : height * 0.4f), middle.y),
                    distance, pitch, yaw);
                // Waits for the camera view first, then for the scene to settle, before the
                // reference shot.
                yield return SettleView(scene.camera);
                yield return scene.WaitForPending(15f);

                var plants = cells.SelectMany(scene.ResidentIds).ToList();
                scene.Shoot(name + "-before");
                // Selects exactly the clip's hexes, runs the raze verb, then clears the selection.
                // The following shots are therefore taken with nothing selected, and the moments
                // are measured from right after the verb.
                scene.controller.ApplySelection(cells.Select(c => c.index).ToList(), SiteController.SelectOp.Replace, true);
                scene.controller.RunVerb(Verb.Raze, -1, true, false);
                var start = Time.time;
                scene.controller.ApplySelection(new List<string>(), SiteController.SelectOp.Replace, true);

                // Time spent saving shots does not count towards the clip's moments
                var paused = 0f;
                var frameMs = new List<float>();
                var mostAtOnce = 0;
                // Moments are seconds after the raze. A moment already passed is captured at once,
                // so they are expected in ascending order.
                foreach (var moment in moments)
                {
                    // Subtracting paused removes capture time from the clock. If the first shot
                    // took 0.5 s, a 3 s moment is reached only once Time.time is 3.5 s past start.
                    while (Time.time - paused - start < moment)
                    {
                        yield return null;
                        // Only frames spent waiting are timed; frames inside CaptureRoutine are
                        // never added.
                        frameMs.Add(Time.unscaledDeltaTime * 1000f);
                        // Peak number of trees turning to dust plus live dust effects, sampled
                        // once per waited frame.
                        mostAtOnce = Mathf.Max(mostAtOnce,
                            scene.view.DeadTrees.RazedCount + scene.view.DeadTrees.Dusts.Count);
                    }
                    var shotAt = Time.time;
                    yield return scene.ShootHeld(
                        name + "-" + moment.ToString("00.0", CultureInfo.InvariantCulture) + "s");
                    paused += Time.time - shotAt;
                }

                // The first sample is dropped, and at least two remain for the report. The p95
                // index truncates: with 20 samples it is index 19, the same as the max, and with
                // 40 samples it is index 38.
                var timber = scene.capture.bootstrap.GetComponentInChildren<TimberEffects>();
                if (frameMs.Count > 2)
                {
                    frameMs.RemoveAt(0);
                    var sorted = frameMs.OrderBy(ms => ms).ToList();
                    scene.Note(
                        string.Format("{0}: {1} frames between shots, median {2:0.0} ms, p95 {3:0.0} ms, max {4:0.0} ms; ",
                            name, frameMs.Count, sorted[sorted.Count / 2], sorted[(int)(sorted.Count * 0.95f)],
                            sorted[sorted.Count - 1])
                        + string.Format("most turning to dust at once {0}; grains emitted {1}, most alive {2}; dust on {3}, tier {4}",
                            mostAtOnce, timber?.GrainsEmitted ?? 0, timber?.GrainsPeak ?? 0, DeadTreeView.DustOn,
                            QualityTier.Mobile ? "mobile" : "desktop"));
                }

                // Waits, capped at the given seconds of real time, for all felled trees to finish
                // before the final checks.
                var until = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < until && scene.view.DeadTrees.FelledCount > 0)
                {
                    yield return null;
                }
                yield return scene.WaitForPending(15f);

                // A plant still listed as a resident of any clip hex after the raze is reported as
                // an error with the counts.
                var stayed = plants.Where(id => cells.Any(c =>
                    SiteRules.Residents(scene.ConfirmedHex(c)).Any(p => (string)p["id"] == id))).ToList();
                if (stayed.Count > 0)
                {
                    Debug.LogError(string.Format("Raze clip {0}: {1} of {2} plants stayed in the world.",
                        name, stayed.Count, plants.Count));
                }
                // Plant ids that now appear among the hexes' dead-tree records with a raze time
                // set; each is listed via Describe.
                var razed = plants.Where(id => cells.Any(c =>
                    FallenTrees.DeadTrees(scene.ConfirmedHex(c))
                        .Any(p => (string)p["id"] == id && FallenTrees.RazedAtOf(p).HasValue))).ToList();
                scene.Note(string.Format("{0}: {1} razed trunk records ({2})",
                    name, razed.Count, string.Join(", ", razed.Select(scene.Describe))));
                var dead = scene.view.DeadTrees;
                scene.Note(string.Format(
                    "{0}: {1} plants in {2} hexes, height {3:0.0} m, yaw {4:0.00}, felled {5}, snaps {6}, capped {7}, dust {8}, dust capped {9}",
                    name, plants.Count, cells.Count, height, yaw, dead.FelledTotal, dead.Snaps, dead.FellsCapped,
                    dead.DustTotal, dead.DustsCapped));
            }
        }

        /// <summary>
        /// Per-capture state for shade shots. The camera renders into target, and readback must be
        /// width by height to receive the copy.
        /// </summary>
        sealed class ShadeShot
        {
            public Camera camera;
            public Vector3 point;
            public RenderTexture target;
            public Texture2D readback;
            public int width;
            public int height;
            public string output;
            public string name;
            public ShadeView shade;
            public int frames;

            internal Ray ToPoint()
            {
                // Direction runs from the camera towards point; Unity's Ray normalises it.
                return new Ray(camera.transform.position, point - camera.transform.position);
            }

            /// <summary>
            /// Queues surroundings and vegetation, renders the camera once by hand, then copies the
            /// active target into readback. Save and Fade both read whatever the last Render left
            /// there.
            /// </summary>
            internal void Render()
            {
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(null);
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
            }

            internal void Save(string file)
            {
                File.WriteAllBytes(Path.Combine(output, file), readback.EncodeToPNG());
            }

            /// <summary>
            /// Renders frames + 1 frames and logs the shade's strongest fade and the share of
            /// pixels that changed since the previous frame. Frame 0 always logs 0 %. Only the "in"
            /// label saves PNGs: with frames = 30 it saves frames 0, 15 and 30.
            /// </summary>
            internal IEnumerator Fade(string label)
            {
                Color32[] before = null;
                for (var k = 0; k <= frames; k++)
                {
                    Render();
                    var pixels = readback.GetPixels32();
                    var changed = 0;
                    if (before != null)
                    {
                        for (var i = 0; i < pixels.Length; i++)
                        {
                            var now = pixels[i];
                            var was = before[i];
                            // Color32 channels are promoted to int before subtraction, so the
                            // difference is never wrapped. A pixel counts only if some channel
                            // moves by more than 8.
                            if (Mathf.Abs(now.r - was.r) > 8 || Mathf.Abs(now.g - was.g) > 8 || Mathf.Abs(now.b - was.b) > 8)
                            {
                                changed++;
                            }
                        }
                    }
                    Debug.Log(string.Format(CultureInfo.InvariantCulture,
                        "Shade capture: {0} {1} frame {2}: fade {3:0.000}, changed {4:0.000} %",
                        name, label, k, shade.Strongest, before == null ? 0d : 100d * changed / pixels.Length));
                    if (label == "in" && (k == 0 || k == frames / 2 || k == frames))
                    {
                        Save(string.Format("{0}-fade-{1}.png", name, k));
                    }
                    before = pixels;
                    yield return null;
                }
            }

            /// <summary>
            /// Showing is only awaited when ShadeView.On. It waits until the shade has targets and
            /// is settled, or when hiding until it has none. The wait is capped at 5 s of real
            /// time, rendering every frame, and the camera view is settled after either outcome.
            /// </summary>
            internal IEnumerator Await(bool shown)
            {
                shown &= ShadeView.On;
                var until = Time.realtimeSinceStartup + 5f;
                while ((shown ? shade.Count == 0 || !shade.Settled : shade.Count > 0) && Time.realtimeSinceStartup < until)
                {
                    Render();
                    yield return null;
                }
                yield return SettleView(camera);
            }
        }

        sealed partial class ShotSession
        {
            public Camera camera;
            public RenderTexture target;
            public int width;
            public int height;
            public InterfaceLayout.Profile? profile;
            public Hud hud;
            public PlayerCapture owner;
            public List<PanelSettings> panels;
            public GameDirector director;
            public float scale;
            public RenderTexture interfaceTarget;
            public LoadingScreen startup;
            public Texture2D readback;
            public Texture2D interfaceReadback;
            public ShotList.Shot shot;
            public string output;
            public string cell;
            public Dictionary<string, Action> states;
            /// <summary>
            /// Distance, pitch and yaw used for "hex" framing when Frame is given no explicit view.
            /// </summary>
            public (float distance, float pitch, float yaw) nearView;
            public SiteCameraController controller;
            /// <summary>
            /// Result of the last WaitFor: true only if its condition held when it returned.
            /// </summary>
            public bool waited;

            /// <summary>
            /// Routes the camera into the HDR target for target. Without a profile, the URP asset
            /// is configured for the width and nothing else happens. With a profile, only the
            /// mobile tier changes the render scale.
            /// </summary>
            internal void AimCamera()
            {
                camera.targetTexture = HdrCapture.For(target);
                // The cast avoids integer division: 1080 by 1920 gives 0.5625, not 0.
                camera.aspect = (float)width / height;
                if (!profile.HasValue)
                {
                    FixedCanvas.ConfigurePipeline(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset, width);
                    return;
                }
                if (QualityTier.Mobile)
                {
                    CaptureRenderScale(width, height, null);
                }
            }

            /// <summary>
            /// Orders the panels into draw order: the director's panel, the HUD, then the overlay
            /// panels, or just the HUD when there is no director. All render into interfaceTarget
            /// at the capture scale. Only index 0 clears, to transparent, so the later panels draw
            /// over it.
            /// </summary>
            internal void AttachPanels()
            {
                hud = owner.bootstrap.Interface;
                panels.Clear();
                if (director != null)
                {
                    panels.Add(director.Interface.Panel);
                    panels.AddRange(director.Interface.OverlayPanels);
                }
                panels.Insert(director != null ? 1 : 0, hud.Panel);
                for (var i = 0; i < panels.Count; i++)
                {
                    panels[i].scale = scale;
                    panels[i].targetTexture = interfaceTarget;
                    panels[i].clearColor = i == 0;
                    panels[i].colorClearValue = Color.clear;
                }
            }

            /// <summary>
            /// Returns the live panels whose settings come after the element's own settings in the
            /// attached order. The list is empty when the element's document is not among the
            /// attached panels.
            /// </summary>
            internal List<IPanel> PanelsAbove(VisualElement element)
            {
                var documents = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                    .Where(d => d.rootVisualElement?.panel != null).ToList();
                var settings = documents.FirstOrDefault(d => d.rootVisualElement.panel == element.panel)?.panelSettings;
                var at = settings == null ? -1 : panels.IndexOf(settings);
                if (at < 0)
                {
                    return new List<IPanel>();
                }
                return documents.Where(d => panels.IndexOf(d.panelSettings) > at)
                    .Select(d => d.rootVisualElement.panel)
                    .Distinct()
                    .ToList();
            }

            internal void DropStartup()
            {
                if (startup != null)
                {
                    UnityEngine.Object.Destroy(startup.gameObject);
                    startup = null;
                }
            }

            /// <summary>
            /// Visual tree roots in panel order. Settings without a live document are skipped and
            /// duplicates are removed.
            /// </summary>
            internal List<VisualElement> Roots()
            {
                var documents = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)
                    .Where(d => d.rootVisualElement?.panel != null).ToList();
                return panels
                    .Select(settings => documents.FirstOrDefault(d => d.panelSettings == settings)?.rootVisualElement.panel.visualTree)
                    .Where(root => root != null)
                    .Distinct()
                    .ToList();
            }

            /// <summary>
            /// Renders the world and reads back both the world and the interface targets, then
            /// composites them. The interface target holds whatever the attached panels last drew.
            /// For UI checks, a copy gets a device frame drawn with false and is exported with the
            /// bare interface layer and the walked element tree. The saved shot gets its frame
            /// drawn with true unless the HUD is world-only, and is written as layout-name.png.
            /// </summary>
            internal void Capture(string name, JObject mutation = null)
            {
                Surroundings.QueueAll();
                camera.Render();
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                readback.Apply();
                RenderTexture.active = interfaceTarget;
                interfaceReadback.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                interfaceReadback.Apply();
                var frame = Composite(readback, interfaceReadback);
                if (UiCheck && UiCheckExport.ParseSaveName(name, out var scenario, out var state, out var variant, out _))
                {
                    // A separate RGB24 copy keeps the check bundle's framing off the saved frame.
                    // It is destroyed, with the layer texture, once the bundle is written.
                    var checkShot = new Texture2D(width, height, TextureFormat.RGB24, false);
                    checkShot.SetPixels32(frame.GetPixels32());
                    checkShot.Apply();
                    if (profile.HasValue)
                    {
                        DeviceFrame(checkShot, profile.Value, false);
                    }
                    var viewport = profile.HasValue
                        ? UiCheckExport.ForProfile(profile.Value)
                        : UiCheckExport.ForDesktop(width, height, scale);
                    var viewportId = UiCheckExport.ViewportId(shot.Layout, width, height);
                    var tree = UiCheckExport.Walk(Roots(), width, height);
                    var layer = InterfaceLayer(interfaceReadback);
                    var bundle = UiCheckExport.Write(
                        Path.Combine(output, "ui-check", shot.Layout + "-" + name),
                        UiCheckExport.BundleName(scenario, state, viewportId, variant),
                        checkShot.EncodeToPNG(), layer.EncodeToPNG(),
                        UiCheckExport.Meta(scenario, state, viewportId, variant, viewport),
                        tree, mutation);
                    UnityEngine.Object.Destroy(checkShot);
                    UnityEngine.Object.Destroy(layer);
                    Debug.Log(string.Format("UI check bundle: {0} ({1} elements{2})",
                        bundle, tree.Ids.Count, mutation != null ? ", with a mutation" : ""));
                }
                if (profile.HasValue && !hud.WorldOnlyForCapture)
                {
                    DeviceFrame(frame, profile.Value, true);
                }
                File.WriteAllBytes(Path.Combine(output, shot.Layout + "-" + name + ".png"), frame.EncodeToPNG());
                UnityEngine.Object.Destroy(frame);
                ShotRecord.Record();
                Debug.Log("Captured " + shot.Layout + "-" + name);
            }

            /// <summary>
            /// Returns null on success or a message when the shot names a hex the site lacks.
            /// "none" selects no hex. An explicit hex is used only when start is true, and every
            /// other case takes PhoneCaptureCell. ToDictionary throws if two capture states share a
            /// name.
            /// </summary>
            internal string SelectCell(bool start)
            {
                if (shot.Cell == "none")
                {
                    cell = null;
                }
                else if (start && shot.Cell != null)
                {
                    var site = owner.bootstrap.Site;
                    // != true also rejects a site whose CellsByIndex is null.
                    if (site == null || site.CellsByIndex?.ContainsKey(shot.Cell) != true)
                    {
                        return "no hex " + shot.Cell + " at " + owner.bootstrap.Site?.siteId;
                    }
                    cell = shot.Cell;
                }
                else
                {
                    cell = owner.PhoneCaptureCell();
                }
                states = (shot.Desktop ? hud.CaptureStates(cell) : hud.PhoneCaptureStates(cell))
                    .ToDictionary(x => x.Item1, x => x.Item2);
                Debug.Log(string.Format("Shot list: {0} at {1} selects {2}.", shot, owner.bootstrap.Site?.siteId, cell ?? "no hex"));
                return null;
            }

            /// <summary>
            /// A "hex" view with a selected, existing cell aims 4 m above that cell's ground. Every
            /// other case, including "hex" with no cell, uses whole-site framing for the camera's
            /// aspect and field of view.
            /// </summary>
            internal void Frame(string view, (float, float, float)? at = null)
            {
                if (view == "hex" && cell != null && owner.bootstrap.Site.CellsByIndex.TryGetValue(cell, out var hex))
                {
                    var (distance, pitch, yaw) = at ?? nearView;
                    controller.Frame(
                        SiteFrame.ToUnity(hex.x, owner.bootstrap.GroundY(hex.x, hex.z) + 4f, hex.z),
                        distance, pitch, yaw);
                    return;
                }
                var framing = SiteCameraFraming.Compute(owner.bootstrap.Site, owner.bootstrap.GroundY, camera.aspect, camera.fieldOfView);
                controller.Frame(framing.Target, framing.Distance, framing.Pitch, framing.Yaw);
            }

            /// <summary>
            /// Forces two HUD refreshes, with 8 and then 4 rendered frames after them. When the
            /// shade has targets, it steps at a fixed 1/60 until they settle, capped at
            /// AdoptedChaseFrames frames, then renders 19 more frames (CeilToInt(15) + 4). The
            /// finally block sets the step back to 0 when the iterator finishes or is disposed.
            /// </summary>
            internal IEnumerator Settle(string what)
            {
                hud.ForceRefresh();
                for (var i = 0; i < 8; i++)
                {
                    camera.Render();
                    yield return null;
                }
                hud.ForceRefresh();
                for (var i = 0; i < 4; i++)
                {
                    camera.Render();
                    yield return null;
                }
                var shade = owner.bootstrap.Vegetation?.Shade;
                if (shade != null && shade.Count > 0)
                {
                    ShadeView.CaptureStep = 1f / 60f;
                    try
                    {
                        for (var i = 0; i < AdoptedChaseFrames && !shade.Settled; i++)
                        {
                            camera.Render();
                            yield return null;
                        }
                        if (!shade.Settled)
                        {
                            Debug.LogError("Capture " + what + ": the shade view's targets did not settle in 240 frames.");
                        }
                        for (var i = 0; i < Mathf.CeilToInt(15f) + 4; i++)
                        {
                            camera.Render();
                            yield return null;
                        }
                    }
                    finally
                    {
                        ShadeView.CaptureStep = 0f;
                    }
                }
            }

            /// <summary>
            /// Polls once per frame until done or until the real-time deadline passes. done is
            /// evaluated once more at the end, so waited is false only when the condition still
            /// fails.
            /// </summary>
            internal IEnumerator WaitFor(Func<bool> done, float seconds)
            {
                var deadline = Time.realtimeSinceStartup + seconds;
                while (!done() && Time.realtimeSinceStartup < deadline)
                {
                    yield return null;
                }
                waited = done();
            }
        }
    }
}
