/*
 * Runs the player self-test checks that count woody plants by status from the confirmed world
 * JSON, compare every graph line's colour and dash with its legend key and with each other, check
 * that graph text fits, save fixed-size screenshots and place the camera for views. The coroutines
 * chain by yielding one another, so each step such as choosing a graph type, waiting for loading,
 * waiting frames or resizing finishes before the next starts. They share the `bootstrap`
 * references, the `graphLines` log and `CaptureDirectory`, and every capture is skipped when that
 * directory is null.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;
using Torlavex;
using Torlavex.World;
using Torlavex.CameraControl;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.Vegetation;
using Hud = Torlavex.UI.Hud;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        (int native, int invasive, int macadamiasByStatus) WoodyByStatus()
        {
            // Counts come from the confirmed world, not the live one.
            var catalog = bootstrap.Controller.Catalog; var conf = bootstrap.Controller.ConfirmedWorld;
            // Canopies cut from pre-existing plants are listed once for the whole world, so they
            // are gathered before the cell loop. A null world or a missing array gives an empty
            // set.
            var removed = new HashSet<string>(((conf?["removedCanopyIds"] as JArray)?.Select(id => (string)id)) ?? Enumerable.Empty<string>());
            int native = 0, invasive = 0, fromNative = 0;
            foreach (var cell in bootstrap.Site.cells)
            {
                foreach (var r in SiteRules.Residents(WorldCells.Hex(conf, cell.index)))
                {
                    var sp = catalog.Get((string)r["species"]);
                    // Species missing from the catalog and ground cover are not woody, so they are
                    // never counted.
                    if (sp == null || sp.isGroundCover) continue;
                    // A planted resident counts as one. A pre-existing one counts its canopies
                    // that are still standing, for example canopyIds [a, b, c] with b removed
                    // counts 2. A pre-existing resident with no canopyIds array counts 0.
                    var alive = (bool?)r["preExisting"] != true ? 1 : r["canopyIds"] is JArray c ? c.Count(id => !removed.Contains((string)id)) : 0;
                    var status = sp.Status("hawaii");
                    // Statuses other than native or invasive add to neither total.
                    if (status == "native") native += alive; else if (status == "invasive") invasive += alive;
                }
                // A cell with no plants or trees entry yields an empty array, so the loop is
                // skipped.
                foreach (var t in (WorldCells.Hex(conf, cell.index)?["plants"]?["trees"] as JArray) ?? new JArray())
                {
                    // Only trees that were not pre-existing and carry establishment version 1 are
                    // considered, and of those only ones with origin "natural" and a native status
                    // are counted.
                    if ((bool?)t["preExisting"] == true || (int?)t["establishment"]?["version"] != 1) continue;
                    if ((string)t["establishment"]?["origin"] != "natural") continue;
                    if (catalog.Get((string)t["species"])?.Status("hawaii") == "native") fromNative++;
                }
            }
            // The third element holds the count of naturally established native trees.
            return (native, invasive, fromNative);
        }

        // Every series a page draws gets its own colour, so each graph is checked.
        IEnumerator CheckGraphColours(Hud hud)
        {
            // Only one key click is tested across all tabs, so this flag stops any later toggling.
            bool toggled = false;
            foreach (var tab in hud.GraphTypeIdsForTest)
            {
                yield return ChooseType(hud, tab);
                yield return WaitFor(() => !hud.GraphsLoading, 15);
                var views = hud.GraphViewIdsForTest(tab);
                foreach (var view in views)
                {
                    // The view control is clicked only when a tab offers more than one view. A
                    // single view is already on screen.
                    if (views.Count > 1) { yield return ClickInterface(hud.GraphControlForTest("graph-view-" + tab + "-" + view)); yield return WaitFor(() => !hud.GraphsLoading, 15); }
                    yield return Frames(3);
                    CheckSeriesStyles(hud, tab + " › " + view);
                    yield return SaveGraph("graphs-colours-" + tab + "-" + view);
                    var chart = hud.GraphChartForTest;
                    // Three visible lines are required so that at least two remain to compare
                    // after one is turned off.
                    if (!toggled && chart.VisibleIds.Count >= 3)
                    {
                        var key = hud.GraphControlForTest("graph-key-" + chart.VisibleIds[0]);
                        if (key != null)
                        {
                            // Turning one line off must leave the other lines drawn
                            // and keep their colours.
                            toggled = true;
                            var off = chart.VisibleIds[0];
                            // The colour keys of the other lines are recorded before the click so
                            // they can be compared after it.
                            var before = chart.VisibleIds.Skip(1).ToDictionary(id => id, id => GraphStyles.Key(chart.ColorOf(id, 0)));
                            yield return ClickInterface(key);
                            yield return WaitFor(() => !hud.GraphsLoading && !hud.GraphChartForTest.VisibleIds.Contains(off), 15);
                            yield return Frames(3);
                            // A line counts as changed if its colour key differs or it is no
                            // longer drawn.
                            var changed = before.Where(pair => GraphStyles.Key(chart.ColorOf(pair.Key, 0)) != pair.Value || !chart.VisibleIds.Contains(pair.Key)).Select(pair => pair.Key).ToList();
                            Check(hud.GraphSeriesHiddenForTest(off) && changed.Count == 0, $"a click on a species key turns its line off and the other lines keep their colours ({tab} › {view}, {off}; off: {hud.GraphSeriesHiddenForTest(off)}; changed: {(changed.Count == 0 ? "none" : string.Join(", ", changed))})");
                            CheckSeriesStyles(hud, tab + " › " + view + ", " + off + " off");
                            yield return SaveGraph("graphs-colours-" + tab + "-" + view + "-one-off");
                            // The hidden line is turned back on and the wait lasts until it is
                            // drawn again, so later views start with every line shown.
                            yield return ClickInterface(hud.GraphControlForTest("graph-key-" + off));
                            yield return WaitFor(() => !hud.GraphsLoading && hud.GraphChartForTest.VisibleIds.Contains(off), 15);
                        }
                    }
                }
            }
            // This fails when no view of any tab had three lines with a clickable first key.
            Check(toggled, "a species view has three lines or more, so the test turned one off (the self-test world plants several species)");
        }

        void CheckSeriesStyles(Hud hud, string where)
        {
            var problems = new List<string>();
            var summary = new List<string>();
            for (int panel = 0; panel < hud.GraphPanelCountForTest; panel++)
            {
                // Panel 0 reads the main chart and every later panel reads the second chart.
                var chart = panel == 0 ? hud.GraphChartForTest : hud.SecondGraphChartForTest;
                var styles = hud.GraphStylesForTest(panel);
                var ids = styles.Keys.ToList();
                summary.Add($"{ids.Count} series, {ids.Count(id => styles[id].Dash > 0)} dashed");
                // Each unordered pair of series is compared once, since b always starts after a.
                for (int a = 0; a < ids.Count; a++)
                    for (int b = a + 1; b < ids.Count; b++)
                    {
                        var (x, y) = (styles[ids[a]], styles[ids[b]]);
                        // Lines with different dashes can be told apart by pattern, so only pairs
                        // with the same dash are compared by colour.
                        if (x.Dash != y.Dash) continue;
                        // An identical colour key is always a problem. The colour-blind distance
                        // is checked only when at least one of the pair is not a status series.
                        if (x.Key == y.Key) problems.Add($"{ids[a]} and {ids[b]} share #{x.Key:x6}");
                        else if (!hud.GraphStatusSeriesForTest(ids[a]) || !hud.GraphStatusSeriesForTest(ids[b]))
                            foreach (var v in ColorVision.All)
                            {
                                var d = ColorVision.Distance(x.Color, y.Color, v);
                                // The limit is ΔE 6 under deuteranopia and 10 under every other
                                // vision. For example, a distance of 7 passes under deuteranopia
                                // but is reported under the others.
                                if (d < (v == ColorVision.Vision.Deutan ? 6f : 10f)) problems.Add($"{ids[a]} #{x.Key:x6} and {ids[b]} #{y.Key:x6} look alike under {v} (ΔE {d:0.0})");
                            }
                    }
                // Every styled series needs a legend key. The key's colour and dash are compared
                // only while the series is not hidden.
                foreach (var id in ids)
                {
                    var style = styles[id];
                    var swatch = hud.GraphSwatchForTest(panel, id);
                    if (swatch == null) problems.Add($"{id} has no legend key");
                    else if (!hud.GraphSeriesHiddenForTest(id) && (swatch.Value.Key != style.Key || swatch.Value.Dash != style.Dash))
                        problems.Add($"{id}'s key shows #{swatch.Value.Key:x6} dash {swatch.Value.Dash}, its style is #{style.Key:x6} dash {style.Dash}");
                }
                // Every drawn line needs a style, and its colour and dash on the chart must match
                // that style.
                foreach (var id in chart.VisibleIds)
                {
                    if (!styles.TryGetValue(id, out var style)) { problems.Add($"{id} is drawn but has no key"); continue; }
                    if (GraphStyles.Key(chart.ColorOf(id, 0)) != style.Key || chart.DashOf(id) != style.Dash)
                        problems.Add($"{id}'s line is #{GraphStyles.Key(chart.ColorOf(id, 0)):x6} dash {chart.DashOf(id)}, its key #{style.Key:x6} dash {style.Dash}");
                }
            }
            graphLines.Add("colours, " + where + ": " + string.Join("; ", summary));
            // At most the first six problems are put in the message.
            Check(problems.Count == 0, "each line on a graph has its own colour, the same in its key, apart for colour-blind readers (" + where + ": " + (problems.Count == 0 ? "yes" : string.Join(" | ", problems.Take(6))) + ")");
        }

        IEnumerator CheckGraphOverflow(string where)
        {
            // The layout is refreshed and given three frames before overflow is measured.
            bootstrap.Interface.ForceRefresh();
            yield return Frames(3);
            var overflow = InterfaceOverflow.Find(bootstrap.Interface.GraphCardForTest);
            Check(overflow.Count == 0, "text fits in the graph card, " + where + ": " + (overflow.Count == 0 ? "yes" : overflow.Count + " — " + string.Join(" | ", overflow.Take(6))));
        }

        // The layout is refreshed and given a few frames before each grab, so the
        // capture shows it arranged.
        IEnumerator SaveGraph(string name)
        {
            // Every graph capture is a fixed 1280×720 footprint of the canvas,
            // whatever the screen's own resolution.
            return AtSize(1280, 720, 1f, () => CaptureGraphAfterLayout(name));
        }

        /// <summary>
        /// The graph period control is scrolled into view before the window is saved, and nothing
        /// happens when there is no capture directory.
        /// </summary>
        IEnumerator SaveGraphWindow(string name)
        {
            if (CaptureDirectory == null) yield break;
            var scroll = bootstrap.Interface.SeedBankScroll;
            if (scroll != null)
            {
                var focus = bootstrap.Interface.GraphControlForTest("graph-period");
                if (focus != null && focus.panel != null) scroll.ScrollTo(focus);
            }
            yield return Frames(4);
            yield return SaveWindow(name);
        }

        /// <summary>
        /// The wait is six frames after the refresh, then four more after scrolling the graph card
        /// into view. The scroll happens only when the card is attached to a panel.
        /// </summary>
        IEnumerator CaptureGraphAfterLayout(string name)
        {
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
            var scroll = bootstrap.Interface.SeedBankScroll;
            if (scroll != null)
            {
                var card = bootstrap.Interface.GraphCardForTest;
                if (card != null && card.panel != null) scroll.ScrollTo(card);
            }
            yield return Frames(4);
            SaveSized(name);
        }

        /// <summary>
        /// This is the same as the graph capture without the scroll, so it saves whatever the
        /// layout shows after six frames.
        /// </summary>
        IEnumerator CaptureAfterLayout(string name)
        {
            bootstrap.Interface.ForceRefresh();
            yield return Frames(6);
            SaveSized(name);
        }

        // The full graph on a simulated phone or tablet layout, captured at that
        // device's size.
        IEnumerator TouchGraphTest(bool tablet)
        {
            var hud = bootstrap.Interface;
            // Project history has to load before the graphs can show data.
            var load = hud.StartProjectHistoryForTest();
            yield return WaitFor(() => load.IsCompleted, 15);
            Check(load.IsCompleted && !load.IsFaulted, "project history starts (touch)");
            // The tablet run uses the landscape iPad Air profile and the phone run uses the
            // landscape iPhone 15 profile.
            var profile = InterfaceLayout.Find(tablet ? "ipad-air-landscape" : "iphone15-landscape").Value;
            InterfaceLayout.Simulate(profile);
            hud.OpenGraphs("overview");
            var chart = hud.GraphChartForTest;
            yield return WaitFor(() => !hud.GraphsLoading && chart.HasData, 20);
            Check(chart.HasData, "the full graph draws on a touch layout (" + chart.Message + ")");
            // The cursor is set 70% across the chart so the capture includes its readout. It is
            // cleared afterwards.
            chart.SetCursorFraction(0.7f);
            yield return AtSize(Mathf.RoundToInt(profile.Width), Mathf.RoundToInt(profile.Height), profile.Scale,
                () => GraphPage(hud, profile.Name));
            chart.SetCursorFraction(null);
            hud.CloseDialogsForTest();
            // Passing null ends the simulated layout, and the six frames let the normal layout
            // settle before the next test.
            InterfaceLayout.Simulate(null);
            yield return Frames(6);
        }

        IEnumerator GraphPage(Hud hud, string profile)
        {
            // Eight frames pass before the scroll and six after it, so the overflow check and the
            // capture see the device layout fully arranged.
            yield return Frames(8);
            var scroll = hud.SeedBankScroll;
            if (scroll != null) scroll.ScrollTo(hud.GraphCardForTest);
            yield return Frames(6);
            CheckOverflow("graphs on " + profile);
            SaveSized("graphs-" + profile);
        }

        // A pixel counts as grass where it stands well clear of the bare ground.
        // The score compares the walking frame's 4×4 block sums with the truth's,
        // over the bottom rows, and the mean difference on the grass pixels.
        static (float mean, float worst, int pixels) GrassStreakScore(float[] walking, float[] truth, float[] bare, int width, int height)
        {
            // The graded band is rounded down to whole 4-pixel blocks, for example 183 rows
            // becomes 180.
            int rows = Mathf.RoundToInt(height * GrassStreakRows) / 4 * 4;
            double sum = 0; double worst = 0; int graded = 0; int grassPixels = 0;
            // Block rows advance by a quarter of VegShadowPixelStep. Columns that do not fill a
            // full 4-pixel block at the right edge are skipped.
            for (int y = 0; y < rows; y += VegShadowPixelStep / 4)
            {
                for (int x = 0; x + 4 <= width; x += 4)
                {
                    float bladesWalking = 0, bladesTruth = 0; int grass = 0;
                    for (int yy = y; yy < y + 4; yy++)
                        for (int xx = x; xx < x + 4; xx++)
                        {
                            var i = yy * width + xx;
                            bladesWalking += walking[i]; bladesTruth += truth[i];
                            // A pixel is grass where the truth differs from the bare frame by more
                            // than 10. Each grass pixel adds its own walking-versus-truth
                            // difference to `worst`.
                            if (Mathf.Abs(truth[i] - bare[i]) > 10f) { grass++; worst += Mathf.Abs(walking[i] - truth[i]); }
                        }
                    grassPixels += grass;
                    // A block is graded only when its grass pixel count is at least half of
                    // VegShadowPixelStep.
                    if (grass * 2 >= VegShadowPixelStep)
                    {
                        // The block sums are compared and divided by 16 to give a per-pixel
                        // figure, for example sums of 160 and 128 give 2.
                        sum += Mathf.Abs(bladesWalking - bladesTruth) / 16f;
                        graded++;
                    }
                }
            }
            // Both averages are 0 when nothing was graded or no grass pixels were found, which
            // avoids dividing by zero.
            return (graded == 0 ? 0 : (float)(sum / graded),
                    grassPixels == 0 ? 0 : (float)(worst / grassPixels),
                    grassPixels);
        }

        /// <summary>
        /// Ground flowers are the catalog flowers that do not grow on trees and are not retired.
        /// </summary>
        static IEnumerable<string> GroundFlowerIds() => Decor.Catalog.Values
            .Where(e => e.IsFlower && !e.OnTree && !e.Retired).Select(e => e.Id);

        // Looks back along a direction from a little above the ground, pitched so
        // the subject sits in the middle of the view.
        void AtEye(Vector3 subject, Vector3 along, float metres, float groundY)
        {
            // The first pitch is the angle from an eye 1.5 m above the ground down to the subject
            // over the horizontal distance.
            float pitch = Mathf.Atan2(groundY + 1.5f - subject.y, metres);
            // Adding π turns the yaw to face back along the direction, toward the subject.
            float yaw = Mathf.PI - Mathf.Atan2(along.x, along.z);
            // Each pass reframes the camera and corrects the pitch by the subject's offset from
            // the view centre times the field of view. For example, a viewport y of 0.6 with a 60°
            // field of view changes the pitch by about -0.105 rad.
            for (int i = 0; i < 6; i++)
            {
                bootstrap.CameraController.Frame(subject + along * metres, 3f, pitch, yaw);
                pitch += (0.5f - Camera.main.WorldToViewportPoint(subject).y) * Camera.main.fieldOfView * Mathf.Deg2Rad;
            }
            // A last frame applies the pitch from the final correction.
            bootstrap.CameraController.Frame(subject + along * metres, 3f, pitch, yaw);
        }

        /// <summary>
        /// Decor is read from the live world, not the confirmed one. Entries that are not objects
        /// are dropped, and a missing list gives an empty array.
        /// </summary>
        JObject[] DecorItems(SiteData.Cell cell) => (WorldCells.Hex(bootstrap.Controller.World, cell.index)?["decor"]?["items"] as JArray ?? new JArray()).OfType<JObject>().ToArray();

        IEnumerator SaveFullSize(string file, float zoom = 1f)
        {
            var directory = CaptureDirectory;
            if (directory == null) yield break;
            var camera = Camera.main;
            // The capture renders off screen at 2560×1440 whatever the window size.
            var target = RenderTexture.GetTemporary(2560, 1440, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = HdrCapture.For(target);
            float restFov = camera.fieldOfView;
            // The field of view and both zoom values are saved here so they can be restored after
            // a zoomed capture.
            float restZoom = ViewZoom.Now, restZoomGlobal = Shader.GetGlobalFloat("_ViewZoom");
            // Render a few frames before reading the image, queueing the
            // surroundings and the vegetation again for every render.
            Texture2D shot;
            // Six renders are made before reading. The zoom and the queues are set again every
            // pass.
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForEndOfFrame();
                // A zoom above one narrows the field of view for the capture.
                if (zoom > 1f)
                {
                    camera.fieldOfView = ViewZoom.Narrowed(restFov, zoom);
                    ViewZoom.Now = zoom; Shader.SetGlobalFloat("_ViewZoom", zoom);
                }
                Surroundings.QueueAll();
                VegetationRenderer.QueueAll(camera);
                camera.Render();
            }
            shot = new Texture2D(2560, 1440, TextureFormat.RGB24, false);
            RenderTexture.active = target; shot.ReadPixels(new Rect(0, 0, 2560, 1440), 0, 0); shot.Apply(); RenderTexture.active = null;
            // The camera and zoom state are restored only when they were changed for a zoom above
            // one.
            if (zoom > 1f) { camera.fieldOfView = restFov; ViewZoom.Now = restZoom; Shader.SetGlobalFloat("_ViewZoom", restZoomGlobal); }
            FixedCanvas.RestoreCamera(camera);
            // The temporary texture is released only after its pixels are read and the camera is
            // restored.
            RenderTexture.ReleaseTemporary(target);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, file + ".png"), shot.EncodeToPNG());
            Debug.Log($"SelfTest: saved {file}.png ({2560}x{1440})");
            Object.Destroy(shot);
        }

        // Pitches the camera until the point sits in the middle of the view,
        // starting steeper from far away.
        void AimAt(Vector3 point, float metres, float yaw)
        {
            var camera = Camera.main;
            // The starting pitch is 0.45 rad beyond 15 m and 0.25 rad nearer.
            float pitch = metres > 15 ? 0.45f : 0.25f;
            for (int i = 0; i < 6; i++)
            {
                bootstrap.CameraController.Frame(point, metres, pitch, yaw);
                var view = camera.WorldToViewportPoint(point);
                // The pitch is kept between -0.5 and 1.4 rad while it is corrected over six
                // passes.
                pitch = Mathf.Clamp(pitch + (0.5f - view.y) * camera.fieldOfView * Mathf.Deg2Rad, -0.5f, 1.4f);
            }
            bootstrap.CameraController.Frame(point, metres, pitch, yaw);
        }

        static void LogPlace(string label, Vector3 point)
        {
            var view = Camera.main.WorldToViewportPoint(point);
            // The vertical figure is flipped so that 0 is the top of the view.
            Debug.Log($"SelfTest: {label} shows at {view.x:0.000},{1 - view.y:0.000} ({view.z:0.0} m from the camera)");
        }

        // A spot on open ground near the middle of the site, facing a direction
        // in which the camera can walk the given distance without being pushed
        // off by an obstacle or clamped by its pan bound.
        (Vector2 origin, float yaw)? WalkSpot(float meters, System.Func<Vector2, Vector2, bool> path = null)
        {
            var camera = bootstrap.CameraController;
            var cells = bootstrap.Site.cells;
            // The centre is the mean position of all cells, and only the 200 cells nearest to it
            // are tried.
            var centre = new Vector2(cells.Average(c => c.x), cells.Average(c => c.z));
            foreach (var cell in cells.OrderBy(c => Vector2.Distance(new Vector2(c.x, c.z), centre)).Take(200))
            {
                var start = new Vector2(cell.x, cell.z);
                var on = EyeLevel.PushOut(start, camera.EyeY(start.x, start.y), camera.Obstacles, 0.35f);
                // A start that an obstacle pushes more than 1 mm is inside that obstacle's 0.35 m
                // radius, so it is skipped.
                if (Vector2.Distance(on, start) > 1e-3f) continue;
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen headings are tried, 22.5° apart, starting at yaw 0.
                    float yaw = i * Mathf.PI / 8f;
                    var at = start + GroundWalk.ForwardOf(yaw) * meters;
                    // A heading is rejected when the walk ends more than 1 mm short of its target,
                    // or when the end point lies outside the pan area with its 25 m margin.
                    if (Vector2.Distance(EyeLevel.Walk(start, at, p => camera.EyeY(p.x, p.y), camera.Obstacles, 0.35f), at) > 1e-3f) continue;
                    if (Vector2.Distance(SiteCameraController.ClampToArea(at, camera.PanArea, 25f), at) > 1e-3f) continue;
                    // The optional path test can veto a route that is otherwise clear. The first
                    // accepted start and heading are returned.
                    if (path == null || path(start, at)) return (start, yaw);
                }
            }
            // Null means no open start and heading was found among the cells tried.
            return null;
        }

        void StandAt((Vector2 at, float yaw) spot, float distance)
        {
            // The view point is 4 m above the ground. Distances under 26 m get an almost level
            // pitch of 0.04 rad, and longer ones get 0.5 rad.
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(spot.at.x, bootstrap.GroundY(spot.at.x, spot.at.y) + 4f, spot.at.y), distance, distance < 26f ? 0.04f : 0.5f, spot.yaw);
        }
    }
}
