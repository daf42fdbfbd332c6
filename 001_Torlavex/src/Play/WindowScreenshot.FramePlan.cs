/*
 * Helpers for scripted capture runs: each helper holds the scene objects it needs in public fields
 * and runs as a coroutine or a plain call. FramePlan.Frame maps a frame number to a camera pose
 * for the chosen path. The calendar, graph, tree and soil helpers wait a number of frames (or
 * until pending work clears), then grab the canvas, write a PNG and log its name. BrushDrag drives
 * the brush through GraphShots and records one update cost per drag step. SoilCheck and TastyRun
 * send actions through the site controller and sort cells, while SoundCheck records pass or fail
 * results read from the ambience.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class WindowScreenshot : MonoBehaviour
    {
        // Poses the camera for one frame of the chosen capture path.
        sealed partial class FramePlan
        {
            public SiteBootstrap bootstrap;
            public CameraControl.SiteCameraController controller;
            public string path;
            public Vector2 focus;
            public Wildlife reviewWildlife;
            public int frames;
            public LodCheckCapture.Walk lodWalk;
            public DrivePath drive;
            public float hz, zoomNear, zoomFar, zoomPitch, zoomYaw, panMeters;
            public List<(string id, GameObject go)> cows;
            public int leaveFrame;
            public (Vector3 eye, float yaw) eyePose;
            public GameObject goat;
            public Vector3 goatStart;
            public (string name, float x, float z, float distance, float pitch, float yaw) start;

            /// The drawn ground under a site point, falling back to the site's ground.
            internal Vector3 GroundAt(float x, float z) => SiteFrame.ToUnity(x, StandingGround(x, z, bootstrap.GroundY), z);

            /// <summary>
            /// Checks in a fixed order: lodWalk first, then drive, then the path name, so a set
            /// lodWalk or drive overrides any path. Any path not matched below falls through to the
            /// peak move.
            /// </summary>
            internal void Frame(int frame)
            {
                if (lodWalk != null)
                {
                    lodWalk.Pose(frame, frames);
                    return;
                }
                // Normalises progress so the first frame gives 0 and the last gives 1; with 61
                // frames, frame 30 gives t = 0.5.
                float t = (float)frame / (frames - 1);
                // The drive is placed by elapsed seconds, not by t, with 60 per second when hz is
                // not positive; frame 120 at hz 0 gives 2 s.
                if (drive != null) { drive.Place(bootstrap, frame / (hz > 0f ? hz : 60f)); return; }
                if (path == "cow")
                {
                    // With n > 1 cows there are n + 1 equal stops and the last is the overview;
                    // one cow gets a single stop and no overview.
                    int stops = cows.Count == 1 ? 1 : cows.Count + 1;  // "all" adds an overview
                    // The Min keeps t = 1 in the last stop, and `at` is the progress inside the
                    // stop. With 3 cows (4 stops) and t = 0.6: 2.4 gives stop 2, at 0.4.
                    int stop = Mathf.Min(stops - 1, (int)(t * stops));
                    float at = t * stops - stop;
                    // Only reachable with more than one cow, since a single cow always lands on
                    // stop 0.
                    if (stop == cows.Count)
                    {
                        // The overview looks at the mean cow position, 0.9 up, while yaw sweeps
                        // from -0.4 to 0.1 over this stop.
                        Vector3 centroid = Vector3.zero;
                        foreach (var cw in cows) centroid += cw.Item2.transform.position;
                        centroid /= cows.Count;
                        controller.Frame(centroid + Vector3.up * 0.9f, 14f, 0.06f, -0.4f + 0.5f * at);
                        return;
                    }
                    // A lone cow gets one full orbit; with several, each cow gets half a turn in
                    // its stop.
                    float orbits = cows.Count == 1 ? 1 : 0.5f;
                    controller.Frame(cows[stop].Item2.transform.position + Vector3.up * 0.9f, 16f, 0.12f,
                                     Mathf.PI * 2 * orbits * at);
                }
                else if (path == "goat-eye")
                {
                    // A negative leaveFrame never leaves. From leaveFrame on, distance jumps from
                    // 3 to 25 and pitch from 0.3 to 0.6, with the same yaw.
                    bool leaving = leaveFrame >= 0 && frame >= leaveFrame;
                    controller.Frame(eyePose.Item1, leaving ? 25f : 3f, leaving ? 0.6f : 0.3f, eyePose.Item2);
                }
                else if (path == "review" && reviewWildlife != null)
                {
                    // The controller is disabled so its updates stop, and the camera transform is
                    // set directly below.
                    controller.enabled = false;
                    var eye = Camera.main;
                    eye.transform.position = GroundAt(focus.x, focus.y) + Vector3.up * 8;
                    eye.transform.rotation = Quaternion.LookRotation(new Vector3(0, LoudnessWindow, 1), Vector3.up);
                    reviewWildlife.ReviewMode = Wildlife.ReviewDraw.BySize;
                    // Marks for this frame and for the frame before are passed as two matching
                    // arrays.
                    reviewWildlife.SetReview(new[] { CrossingCreature(eye, 5, frame, 5, 8, SearchRadius), CrossingCreature(eye, 9, frame, 3, 4, 300) },
                                             new[] { CrossingCreature(eye, 5, frame - 1, 5, 8, SearchRadius), CrossingCreature(eye, 9, frame - 1, 3, 4, 300) });
                }
                else if (path == "walk" || path == "dolly")
                {
                    // The yaw argument is read with the invariant culture, so "1.5" parses the
                    // same in every locale. It falls back to 0 when missing or unparsable.
                    float heading = float.TryParse(Argument("-windowMotionYaw"), NumberStyles.Float, CultureInfo.InvariantCulture, out var a) ? a : 0f;
                    // Only a positive speed is taken; otherwise walk uses 4 and dolly 8.
                    float speed = float.TryParse(Argument("-windowMotionSpeed"), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0 ? w : (path == "walk" ? 4f : 8f);
                    // Distance assumes 60 frames a second: frame 120 at speed 4 is 8 units from
                    // focus.
                    float offset = frame / 60.0f * speed;
                    var dir = new Vector2(Mathf.Sin(heading), Mathf.Cos(heading)) * -1f;
                    // dir.x is added and dir.y subtracted. At heading 0, dir is (0, -1), so x
                    // stays at focus.x and z grows by the offset.
                    float sx = focus.x + dir.x * offset, sz = focus.y - dir.y * offset;
                    // Walk frames a point at ground height at distance 3. Dolly frames the
                    // GroundAt point at PadClearance with a steeper pitch.
                    if (path == "walk") controller.Frame(SiteFrame.ToUnity(sx, bootstrap.GroundY(sx, sz), sz), 3f, 0.12f, heading);
                    else controller.Frame(GroundAt(sx, sz), PadClearance, 0.35f, heading);
                }
                else if (path == "goat")
                {
                    // Follows the live goat 0.6 up when there is one, else holds goatStart. Yaw
                    // drifts from -2.2 to -1.9 over the run.
                    Vector3 holder = goat != null ? goat.transform.position + Vector3.up * 0.6f : goatStart;
                    controller.Frame(holder, PadClearance, 0.30f, -2.2f + 0.3f * t);
                }
                else if (path == "zoom-out")
                {
                    // Distance is blended in log space, so the zoom is geometric and eased by
                    // SmoothStep. With near 10 and far 1000, t = 0.5 gives 100.
                    controller.Frame(GroundAt(focus.x, focus.y),
                        Mathf.Exp(Mathf.Lerp(Mathf.Log(zoomNear), Mathf.Log(zoomFar), Mathf.SmoothStep(0, 1, t))),
                        zoomPitch, zoomYaw);
                }
                else if (path == "tree-zoom")
                {
                    // two dives out and back, holding at each plateau
                    float u = (t * 2) % 1f;
                    // Each half of the run is one cycle over u: dive during 0 to 0.4, hold in to
                    // 0.5, return during 0.5 to 0.9, hold out to 1. At u = 0.2 the depth is 0.5
                    // and the distance is about 62 (the geometric mean of 240 and 16).
                    float depth = u < 0.4f ? Mathf.SmoothStep(0, 1, u / 0.4f) : u < 0.5f ? 1f : u < 0.9f ? 1 - Mathf.SmoothStep(0, 1, (u - 0.5f) / 0.4f) : 0f;
                    controller.Frame(GroundAt(focus.x, focus.y),
                        Mathf.Exp(Mathf.Lerp(Mathf.Log(240f), Mathf.Log(16f), depth)), 0.45f, -2.2f + 0.5f * t);
                }
                else if (path == "still") controller.Frame(GroundAt(start.Item2, start.Item3), start.Item4, start.Item5, start.Item6);
                else if (path == "wash-zoom")
                {
                    // three dive-back-in cycles on a steep pitch
                    float depth = 0.5f - 0.5f * Mathf.Cos(t * 3 * Mathf.PI * 2);
                    // Depth follows a cosine: out (60) at t = 0, fully in (16) at t = 1/6, and
                    // back out at every third of the run.
                    controller.Frame(GroundAt(focus.x, focus.y),
                        Mathf.Exp(Mathf.Lerp(Mathf.Log(60f), Mathf.Log(16f), depth)), 0.85f, 3.3f);
                }
                else if (path == "forest")
                {
                    // Yaw drifts by 0.4 while the target slides from -120 to +120 along `ahead`.
                    float fyaw = -2.2f + 0.4f * t;
                    float along = (t - 0.5f) * 240f;
                    // Summing the vectors (-sin, -cos) and (cos, -sin) and scaling by 0.7071 gives
                    // a unit vector at 45 degrees between them.
                    var ahead = new Vector2(-Mathf.Sin(fyaw) + Mathf.Cos(fyaw), -Mathf.Cos(fyaw) - Mathf.Sin(fyaw)) * 0.7071f;
                    // Distance is 90 at both ends of the run and eases down to 40 at the middle.
                    float dist = Mathf.Lerp(90f, 40f, 0.5f - 0.5f * Mathf.Cos(t * 2 * Mathf.PI));
                    controller.Frame(GroundAt(focus.x + ahead.x * along, focus.y + ahead.y * along), dist, 0.38f, fyaw);
                }
                else // peak: a turn, a zoom in, then a slow pan
                {
                    float px = start.Item2, pz = start.Item3;
                    // Each third has one move: yaw turns by up to 0.6 in the first, distance
                    // shrinks to 55% in the second, the pan runs in the last.
                    float pyaw = start.Item6 + 0.6f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 3f));
                    float zoom = start.Item4 * Mathf.Lerp(1f, 0.55f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 3f - 1f)));
                    float pan = Mathf.Clamp01(t * 3f - 2f) * panMeters;
                    // The pan moves along (cos yaw, -sin yaw) and reaches panMeters at t = 1, so
                    // it follows the turned yaw.
                    px += Mathf.Cos(pyaw) * pan; pz -= Mathf.Sin(pyaw) * pan;
                    controller.Frame(GroundAt(px, pz), zoom, start.Item5, pyaw);
                }
            }
        }

        sealed class CalendarShots
        {
            public string output;
            public Hud hud;

            internal IEnumerator Shot(string name)
            {
                // Ten frames let the calendar lay out. Ending on WaitForEndOfFrame makes the
                // capture read a fully rendered frame.
                for (int i = 0; i < 10; i++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                // The texture is destroyed once encoded, so repeated shots do not keep textures
                // alive.
                UnityEngine.Object.Destroy(shot);
                Debug.Log("Window capture: calendar/" + name + ".png");
            }

            // Screen position of an element's centre, refined against the panel's own mapping.
            internal Vector2 ScreenPoint(VisualElement target)
            {
                // The first guess scales panel coordinates by screen width over root width, with a
                // floor of 1 to avoid dividing by zero.
                Vector2 center = target.worldBound.center;
                float scale = Screen.width / Mathf.Max(1f, hud.InterfaceRoot.worldBound.width);
                Vector2 point = center * scale;
                for (int step = 0; step < 4; step++)
                    point += (center - RuntimePanelUtils.ScreenToPanel(hud.InterfaceRoot.panel, point)) * scale;
                // The result is flipped to count y up from the bottom of the screen.
                return new Vector2(point.x, Screen.height - point.y);
            }

            internal IEnumerator Hover(VisualElement target, int frames)
            {
                // Quits at once without a target, mouse or panel, so nothing is moved.
                if (target == null || Mouse.current == null || hud.InterfaceRoot.panel == null)
                    yield break;
                Vector2 at = ScreenPoint(target);
                for (int i = 0; i < frames; i++)
                {
                    // The mouse position is written again every frame for the given number of
                    // frames, so the hover holds while the UI updates.
                    InputState.Change(Mouse.current.position, at, InputUpdateType.None);
                    yield return null;
                }
            }
        }

        sealed class GraphShots
        {
            public Hud hud;
            public string folder;
            public RangeBrush brush;

            internal IEnumerator Settle()
            {
                // Loading gets at most 15 real seconds, so a stuck flag cannot stall the run. The
                // first yield lets one frame run before GraphsLoading is read.
                float deadline = Time.realtimeSinceStartup + 15f;
                yield return null;
                while (hud.GraphsLoading && Time.realtimeSinceStartup < deadline)
                    yield return null;
                for (int frame = 0; frame < StepsBefore; frame++)
                    yield return null;
                // After the StepsBefore frames, the graph card is scrolled into view, then ten
                // more frames pass before any shot.
                ScrollView scroll = hud.SeedBankScroll;
                if (scroll != null)
                {
                    VisualElement card = hud.GraphCardForTest;
                    if (card != null) scroll.ScrollTo(card);
                }
                for (int frame = 0; frame < 10; frame++)
                    yield return null;
            }

            internal IEnumerator Shot(string name)
            {
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(folder, "graphs-" + name + ".png"), shot.EncodeToPNG());
                UnityEngine.Object.Destroy(shot);
                Debug.Log("Window capture: graphs-" + name + ".png");
            }

            internal IEnumerator Press(string control)
            {
                // Tab and range names go straight to the HUD by suffix, e.g. "graph-tab-x" chooses
                // "x". Any other name is looked up as an element and clicked.
                if (control.StartsWith("graph-tab-", StringComparison.Ordinal))
                {
                    hud.ChooseGraphTypeForTest(control.Substring("graph-tab-".Length));
                    yield return Settle();
                    yield break;
                }
                if (control.StartsWith("graph-range-", StringComparison.Ordinal))
                {
                    hud.ChooseGraphPeriodForTest(control.Substring("graph-range-".Length));
                    yield return Settle();
                    yield break;
                }
                VisualElement element = hud.GraphControlForTest(control);
                if (element == null)
                {
                    Debug.LogError("Window capture: no graph control " + control + ".");
                    yield break;
                }
                // The element is scrolled into view and given a frame before the click; a failed
                // click is logged with its reason, and the graph still settles.
                hud.SeedBankScroll?.ScrollTo(element);
                yield return null;
                if (InterfaceClick.Click(element, EventModifiers.None, 1) == null)
                    Debug.LogError("Window capture: a click does not reach " + control + ": " + InterfaceClick.WhyNot(element));
                yield return Settle();
            }
        }

        sealed class BrushDrag
        {
            public VisualElement track;
            public List<double> costs;
            public string[] parts;
            public GraphShots graphs;

            internal IEnumerator Drag(double from, double to)
            {
                // Down at `from`, eight even drag steps ending at `to`, then up. Each step yields
                // a frame before reading the update cost, so every drag adds exactly eight costs.
                // From 0.2 to 0.6 the steps are 0.25, 0.3, up to 0.6.
                InterfaceClick.Pointer(track, UnityEngine.EventType.MouseDown, graphs.brush.PointAt(from), 1);
                for (int i = 1; i <= 8; i++)
                {
                    InterfaceClick.Pointer(track, UnityEngine.EventType.MouseDrag, graphs.brush.PointAt(from + (to - from) * i / 8d), 1);
                    yield return null;
                    costs.Add(graphs.hud.GraphBrushUpdateMsForTest);
                }
                InterfaceClick.Pointer(track, UnityEngine.EventType.MouseUp, graphs.brush.PointAt(to), 1);
                yield return graphs.Settle();
            }

            internal double Fraction(int i, double fallback)
            {
                // A missing or unparsable part gives the fallback. A parsed value is clamped, so
                // "1.5" becomes 1.
                if (i >= parts.Length || !double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return fallback;
                return Math.Clamp(value, 0d, 1d);
            }
        }

        sealed class TreeShots
        {
            public SiteBootstrap bootstrap;
            public SiteCameraController controller;
            public string output;

            internal Vector3 GroundAt(float x, float z) => SiteFrame.ToUnity(x, bootstrap.GroundY(x, z), z);

            internal IEnumerator Shot(string name, float x, float z, Vector3 look)
            {
                // The eye and look point are used only to work out pitch and yaw. The framed
                // target sits 4 above ground at distance 3.
                Vector3 eye = GroundAt(x, z) + Vector3.up * CarryToleranceDb;
                (float lookX, float lookZ) = SiteFrame.FromUnity(look);
                Vector3 toward = new Vector3(lookX - x, look.y - eye.y, lookZ - z).normalized;
                // Pitch is asin of the downward part of the unit direction, and yaw is atan2 of
                // the reversed horizontal parts.
                float pitch = Mathf.Asin(-toward.y);
                float yaw = Mathf.Atan2(-toward.x, -toward.z);
                controller.Frame(SiteFrame.ToUnity(x, bootstrap.GroundY(x, z) + 4f, z), 3f, pitch, yaw);
                // Thirty frames plus half a real second let the scene settle before the
                // end-of-frame capture.
                for (int frame = 0; frame < 30; frame++)
                    yield return null;
                yield return new WaitForSecondsRealtime(0.5f);
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                UnityEngine.Object.Destroy(shot);
                Debug.Log("Window capture: trees/" + name);
            }
        }

        sealed class SoilCheck
        {
            public SiteController controller;
            public SiteData site;
            public Hud hud;
            public string output;
            public List<string> log;
            public bool debugSaved;
            public SiteData.Cell restored;
            public SiteData.Cell bare;

            internal JToken HexOf(SiteData.Cell cell) => Torlavex.Net.WorldCells.Hex(controller.World, cell.index);

            internal IEnumerator Settle(float seconds = 15f)
            {
                // Waits until no session work is pending or the limit passes, then always one more
                // real second.
                float limit = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < limit)
                    yield return null;
                yield return new WaitForSecondsRealtime(1f);
            }

            internal void ClearPlants() =>
                controller.DevAction(new JObject { ["type"] = "debug.clear.plants", ["scope"] = "all", ["wildCover"] = true, ["soilBank"] = true });

            internal void Plant(SiteData.Cell cell, string species) =>
                controller.Submit(new JObject { ["type"] = "plant", ["cell"] = cell.index, ["species"] = species, ["placement"] = "centered" }, null, true);

            internal int SoilLevel(SiteData.Cell cell) =>
                SoilValue.Level(controller.World, site, controller.Catalog, cell.index, controller.ServerNowMs);

            internal JObject Resident(SiteData.Cell cell) => SiteRules.Residents(HexOf(cell)).FirstOrDefault();

            /// <summary>
            /// Gives (0, null) with no plant. Without a readable anchor it gives the stored growth
            /// (1 if missing) and no rate. Otherwise growth is evaluated at server time, falling
            /// back to the stored value then 1, and truncated: 2.7 gives 2.
            /// </summary>
            internal (int Stage, double? Rate) AnchorGrowth(JObject plant)
            {
                if (plant == null) return (0, null);
                var anchor = default(Torlavex.Net.WorldAnchors.PlantAnchor);
                if (!Torlavex.Net.WorldAnchors.PlantAnchor.TryRead(plant, out anchor))
                    return ((int)((double?)plant["growth"] ?? 1d), null);
                double? growth = Torlavex.Net.WorldAnchors.Evaluate(ref anchor, controller.ServerNowMs).Growth;
                return ((int)(growth ?? (double?)plant["growth"] ?? 1d), anchor.Rate);
            }

            /// <summary>
            /// The stored growth field, truncated, with 0 when the hex has no resident.
            /// </summary>
            internal int Stage(SiteData.Cell cell) => (int)((double?)Resident(cell)?["growth"] ?? 0d);

            internal string Describe(string name, SiteData.Cell cell)
            {
                var (anchorStage, rate) = AnchorGrowth(Resident(cell));
                // Soil is shown out of a fixed 4. The rate keeps up to four decimals (0.12345
                // gives "0.1235"), or "none" without an anchor.
                return string.Format("{0} hex {1}: Soil {2}/{3}, tree {4} at stage {5} (anchor now {6}), anchor rate {7}",
                    name, cell.index, SoilLevel(cell), 4, (string)Resident(cell)?["species"], Stage(cell), anchorStage,
                    rate?.ToString("0.####", CultureInfo.InvariantCulture) ?? "none");
            }

            internal IEnumerator Shot(string name, string note)
            {
                // The HUD is refreshed and given three frames so the shot and the strip text
                // logged with it match the current state.
                hud.ForceRefresh();
                for (int i = 0; i < 3; i++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                Texture2D shot = CanvasShot();
                File.WriteAllBytes(Path.Combine(output, name + ".png"), shot.EncodeToPNG());
                UnityEngine.Object.Destroy(shot);
                string line = name + ": " + note + " | strip " + (hud.DebugStripShown ? "\"" + hud.DebugStripText + "\"" : "(closed)");
                log.Add(line);
                Debug.Log("Soil capture: " + line);
            }

            internal void Finish(int code)
            {
                // The saved debug preference is restored and the log written before quitting with
                // the given exit code.
                Torlavex.Presentation.DebugInfo.Preference = debugSaved;
                File.WriteAllLines(Path.Combine(output, "log.txt"), log);
                Application.Quit(code);
            }

            internal bool IsTree(string s) => s != null && controller.Catalog.Get(s)?.isGroundCover == false;

            /// <summary>
            /// A bare plot needs every listed collection to be null or empty, no exclusion, no
            /// resident, no post and a soil level of exactly 0.
            /// </summary>
            internal bool IsBarePlot(SiteData.Cell cell) =>
                SoilValue.BarePlantable(cell) && cell.pasture == null
                && (cell.infrastructure == null || cell.infrastructure.Count <= 0)
                && (cell.canopies == null || cell.canopies.Count <= 0)
                && !cell.excluded
                && (cell.exclusions == null || cell.exclusions.Count <= 0)
                && SiteRules.Residents(HexOf(cell)).Count == 0 && !controller.IsPost(cell.index)
                && SoilLevel(cell) == 0;

            /// <summary>
            /// At least seven of the cells Brush returns for radius 1 must be bare plots.
            /// </summary>
            internal bool HasBareRing(SiteData.Cell cell) => HexSelection.Brush(cell, 1, site).Count(IsBarePlot) >= 7;

            /// <summary>
            /// Cells are excluded by reference, so `restored` (and, in the next method, also
            /// `bare`) is never picked again.
            /// </summary>
            internal bool IsOtherBarePlot(SiteData.Cell c) => !ReferenceEquals(c, restored) && IsBarePlot(c);

            internal bool IsFreshBarePlot(SiteData.Cell c) => !ReferenceEquals(c, restored) && !ReferenceEquals(c, bare) && IsBarePlot(c);

            /// <summary>
            /// Gives "nothing in &lt;index&gt;" for an empty hex.
            /// </summary>
            internal string Occupant(SiteData.Cell c) => ((string)Resident(c)?["species"] ?? "nothing") + " in " + c.index;
        }

        sealed class SoundCheck
        {
            public List<(string Step, bool Passed)> checks;
            public Ambience ambience;
            public List<SoundState> states;
            public string bed;

            internal void Check(bool passed, string step)
            {
                // Every check is kept with its step name and logged as PASS or FAIL.
                checks.Add((step, passed));
                Debug.Log("Window sounds test: " + (passed ? "PASS" : "FAIL") + " " + step);
            }

            internal bool Playing(string clip)
            {
                // False when there is no ambience or no states are read. The first state with a
                // matching clip decides. A bed state must also be unmuted.
                if (ambience == null || !ambience.SoundStates(states))
                    return false;
                foreach (SoundState state in states)
                {
                    if (state.clip == clip)
                        return state.bed ? !state.muted && state.playing : state.playing;
                }
                return false;
            }

            internal bool IsBed(SoundState s) => s.clip == bed;

            internal bool IsBedClip(SoundState s) => s.clip == bed;
        }

        sealed partial class TastyRun
        {
            public List<string> log;
            public List<string> failures;
            public SiteController controller;
            public IReadOnlyDictionary<string, long> values;
            public SiteData site;
            public Vector2 focus;
            public int count;
            public string output;
            public float landingYaw;
            public SiteCameraController camera;
            public SiteBootstrap bootstrap;
            public Hud hud;
            public MixRecorder recorder;
            public int rate;
            public float tapGap;
            public float fps;
            public JObject summary;
            public bool touch;
            public List<SiteData.Cell> lastCells;
            public HashSet<string> usedHexes;
            public List<SiteData.Cell> yard;

            internal void Log(string line)
            {
                log.Add(line);
                Debug.Log("Tasty capture: " + line);
            }

            /// <summary>
            /// A failure is kept in both lists, the log copy marked FAIL.
            /// </summary>
            internal void Fail(string line)
            {
                failures.Add(line);
                Log("FAIL " + line);
            }

            internal IEnumerator Settle(float seconds = 10f)
            {
                // Unlike SoilCheck.Settle, there is no extra wait once pending work clears.
                float until = Time.realtimeSinceStartup + seconds;
                while (controller.Session.Pending.Count > 0 && Time.realtimeSinceStartup < until)
                    yield return null;
            }

            internal long Xp(JobVerb verb)
            {
                string kind = Hud.XpKind(verb);
                // Reads the value under "xp." plus the kind, and gives 0 when the verb has no
                // kind, values are missing or the key is absent.
                if (kind == null || values == null || !values.TryGetValue("xp." + kind, out long xp))
                    return 0L;
                return xp;
            }

            internal SiteData.Cell CellAt(string id) => site.CellsByIndex.TryGetValue(id, out SiteData.Cell cell) ? cell : null;

            /// <summary>
            /// Keeps cells strictly inside the radius around focus, nearest first, comparing cell x
            /// and z against focus.
            /// </summary>
            internal List<SiteData.Cell> Near(float radius) =>
                site.cells.Where(c => (new Vector2(c.x, c.z) - focus).sqrMagnitude < radius * radius)
                    .OrderBy(c => (new Vector2(c.x, c.z) - focus).sqrMagnitude)
                    .ToList();

            internal string WalkJobs()
            {
                long now = controller.ServerNowMs;
                // Lists each walk job with its flags and counts. Times are in ms relative to
                // server now, so a past time shows as negative, e.g. "id confirmed list 3 cursor 1
                // entries 2 next 250 ms".
                return "walk jobs: " + string.Join("; ", controller.Jobs.Handles.Where(h => h.IsWalk).Select(h =>
                {
                    WalkState walk = controller.Jobs.WalkOf(h);
                    if (walk == null)
                        return h.Id + " no state";
                    return string.Format("{0}{1}{2} list {3} cursor {4} entries {5}", h.Id, h.Refused ? " refused" : "", h.Confirmed ? " confirmed" : "", walk.List.Count, walk.Cursor, walk.Entries.Count)
                        + " next " + (walk.Busy ? string.Format("{0} ms", walk.NextAt - now) : "none")
                        + (walk.Released ? " released" : "")
                        + (walk.CancelledAt is long ended ? string.Format(" ended {0} ms", ended - now) : "");
                }));
            }

            internal int FirstSeedSlot()
            {
                var pouch = controller.World?["seedBank"]?["pouch"] as JArray;
                // Picks the first slot with a species that is not waiting and has at least one
                // unreserved seed, or -1 with no usable slot or no pouch.
                for (int slot = 0; slot < (pouch?.Count ?? 0); slot++)
                {
                    string species = (string)pouch[slot]?["species"];
                    if (species != null && !controller.PouchSlotWaits(slot)
                        && controller.Jobs.UnreservedSeeds(controller.World, species, controller.ServerNowMs) >= 1L)
                        return slot;
                }
                return -1;
            }

            internal bool CanApply(Verb verb, SiteData.Cell cell, int slot)
            {
                // This replaces the live selection with just this cell, so it changes controller
                // state as a side effect.
                controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace, true);
                VerbPlan plan = controller.PlanVerb(verb, slot, true);
                // The plan must raise no problem and target exactly this one cell.
                if (plan.Problem != null || plan.Targets.Count != 1)
                    return false;
                if (verb != Verb.Raze)
                    return true;
                var raze = new RazeRequest { Cells = new List<SiteData.Cell> { cell }, X = cell.x, Z = cell.z };
                // A raze must also pass the confirmation view; a null view counts as not
                // applicable.
                return Torlavex.Presentation.RazeConfirmationView.Build(controller.Catalog, controller.World, raze, controller.RazeFilter, site)?.CanApply ?? false;
            }
        }
    }
}
