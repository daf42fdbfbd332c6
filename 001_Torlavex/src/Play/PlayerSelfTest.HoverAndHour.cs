/*
 * Runs in-game checks as coroutines that yield frames or real-time waits, drive the camera, a
 * mouse or a virtual touchscreen, and then read back controller, ground and lighting state,
 * reporting each expectation through Check. The hover test frames the camera on a start hex,
 * hovers a ring of cells and clicks one, and HoverAt compares the hover ink written on the CPU
 * side with what the GPU draws. The hour test branches on launch arguments into a start-hour
 * check, a tutorial run or a calendar run. Those branches share the playTouch, mouse and
 * touchscreen fields set by HourDragTest, and need hourSlider and hourFreeze to be present once
 * OpenHourControls has run. WatchTutorialPile runs beside a tutorial and adds up motion and
 * closest-overlap figures in shared fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.Live;
using Torlavex.Presentation;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
        bool pileWatched;

        /// <summary>The win's film while it is being recorded, awaited before the score checks.</summary>
        Coroutine winFilm;
        string pileClosestWhere;

        private IEnumerator WatchTutorialPile(Func<bool> until)
        {
            Hud hud = bootstrap.Interface;
            // Sets the shared flag that says a pile watch has started.
            pileWatched = true;
            // Holds the previous frame's disc centres by role; it stays null until the first frame
            // is read, so movement is only counted from the second frame on.
            Dictionary<string, Vector2> before = null;
            string traced = null;
            int traceLines = 0;
            while (!until())
            {
                yield return null;
                // The flag is read again after every yield, so the watch ends as soon as it drops,
                // even if until never returns true.
                if (!Hud.Frame5) yield break;
                string line = hud.Frame5DiscsTraceForTest();
                // Short-circuiting means the counter only grows when the trace text changes, so
                // only the first PileTraceLines distinct traces are logged.
                if (line != traced && traceLines++ < PileTraceLines)
                    Debug.Log($"PileTrace step {bootstrap.Controller.Tutorial?.Step}, frame {Time.frameCount}, {Time.unscaledTime:0.000} s: {line}");
                traced = line;
                // Only back-facing discs with alpha above 0.1 count, for movement and for overlap
                // alike.
                var discs = hud.Frame5DiscsForTest.Where(disc => disc.Shown && disc.Opacity > 0.1f).ToList();
                // Role must be unique among the kept discs, because ToDictionary throws on a
                // duplicate key.
                var now = discs.ToDictionary(disc => disc.Label, disc => disc.Center);
                // A frame counts as moving when any role present in both frames shifted by more
                // than 0.1 units, since 0.01 is the squared limit. A role that appears or vanishes
                // does not count as movement.
                if (before != null && now.Any(p => before.TryGetValue(p.Key, out Vector2 was) && (was - p.Value).sqrMagnitude > 0.01f))
                    pileMovingFrames++;
                before = now;
                for (int i = 0; i < discs.Count; i++)
                    for (int j = i + 1; j < discs.Count; j++)
                    {
                        // This is the centre distance minus the mean of the two radii. For radii
                        // 10 and 20 with centres 12 apart: 12 − 15 = −3, and a negative value
                        // means closer than that mean. pileClosest keeps the smallest value over
                        // every pair and frame, along with where it happened.
                        float overlap = Vector2.Distance(discs[i].Center, discs[j].Center) - (discs[i].BandWidth + discs[j].BandWidth) / 2;
                        if (overlap < pileClosest)
                        {
                            pileClosest = overlap;
                            pileClosestWhere = $"{discs[i].Label} and {discs[j].Label} at step {bootstrap.Controller.Tutorial?.Step}, frame {Time.frameCount}";
                        }
                    }
            }
        }

        // ---------------------------------------------------------------------
        // The selection marks: one outline, drawn with the ground glow.

        private void CheckMarks(string what, int hexes)
        {
            // Checks in order the shader name, a non-empty outline mesh, every vertex within 1 cm
            // of the ground, the glow colour, and the edge count.
            SelectionOverlay marks = bootstrap.SelectionMarks;
            Check(marks.MarkShader == "Torlavex/HexGlow",
                $"{what}: the marks draw with the ground glow ({marks.MarkShader})");

            Mesh outline = marks.OutlineMesh;
            Check(outline != null && outline.vertexCount > 0,
                $"{what}: the outline has a mesh ({outline?.vertexCount ?? 0} vertices, {marks.OutlineEdges} edges)");
            // Stops here after the failed mesh check, so the vertex and colour checks never read
            // an empty mesh.
            if (outline == null || outline.vertexCount == 0) return;

            Vector3[] points = outline.vertices;
            Color[] colours = outline.colors;
            float farthest = 0;
            foreach (Vector3 p in points)
                farthest = Mathf.Max(farthest, Mathf.Abs(p.y - bootstrap.GroundY(p.x, -p.z)));
            Check(farthest < 0.01f,
                $"{what}: the outline lies on the ground, at most {farthest:0.000} m from it");

            Color glow = GroundMarks.Glow;
            // Only the first vertex colour is compared, only its RGB and not its alpha, and each
            // channel must be within 0.01.
            Check(colours.Length > 0
                  && Mathf.Abs(colours[0].r - glow.r) < 0.01f && Mathf.Abs(colours[0].g - glow.g) < 0.01f
                  && Mathf.Abs(colours[0].b - glow.b) < 0.01f,
                what + ": the outline is the glow's green (" + (colours.Length > 0 ? $"{colours[0]}" : "no colour") + ")");
            // A single hex's outline needs its six edges; a larger selection must have at least
            // PhotoGridHigh edges.
            Check(marks.OutlineEdges >= (hexes == 1 ? 6 : PhotoGridHigh),
                $"{what}: one outline around the selection ({marks.OutlineEdges} edges)");
        }

        // The selection marks of one hex and of a brush of hexes, and the glow's settings.
        private IEnumerator HexGlowTest()
        {
            SiteController controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            SelectionOverlay marks = bootstrap.SelectionMarks;
            Check(controller != null && site != null && marks != null, "the site has its controller and selection marks");
            if (controller == null || site == null || marks == null) yield break;
            SiteData.Cell center = MiddleCell(site);
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(center.x, bootstrap.GroundY(center.x, center.z), center.z),
                bootstrap.CameraController.Distance, bootstrap.CameraController.Pitch, bootstrap.CameraController.Yaw);
            yield return Frames(30);
            controller.ApplySelection(new[] { center.index }, SiteController.SelectOp.Replace);
            yield return Frames(10);
            CheckMarks("one hex", 1);
            foreach (var (name, atDesired) in HexGlowLegacy)
                Check(Mathf.Abs(marks.MarkFloat(name) - atDesired) < 0.001f, $"hex glow: {name} is {atDesired} ({marks.MarkFloat(name)})");
            var brush = HexSelection.Brush(center, 2, site).ToList();
            controller.ApplySelection(brush.Select(c => c.index), SiteController.SelectOp.Replace);
            yield return Frames(10);
            CheckMarks($"{brush.Count} hexes", brush.Count);
            controller.ClearSelection();
            controller.SelectCell(null);
            yield return Frames(2);
        }

        // A finger's tap on a hex selects that hex, with its marks.
        private IEnumerator HexTouchTest()
        {
            touchscreen ??= InputSystem.AddDevice<Touchscreen>();
            SiteController controller = bootstrap.Controller;
            SiteData site = bootstrap.Site;
            Check(controller != null && site != null && bootstrap.SelectionMarks != null, "the site has its controller and selection marks");
            if (controller == null || site == null || bootstrap.SelectionMarks == null) yield break;
            SiteData.Cell center = MiddleCell(site);
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(center.x, bootstrap.GroundY(center.x, center.z), center.z),
                bootstrap.CameraController.Distance, bootstrap.CameraController.Pitch, bootstrap.CameraController.Yaw);
            yield return Frames(30);
            var ring = HexSelection.Brush(center, 1, site).Where(HoverOnScreen).ToList();
            Check(ring.Count >= 4, $"hex touch: at least 4 hexes around the middle hex are on screen ({ring.Count} around {center.index})");
            if (ring.Count < 4) yield break;
            foreach (SiteData.Cell cell in ring.Take(4))
            {
                yield return Tap(cell);
                yield return Frames(10);
                Check(ReferenceEquals(controller.SelectedCell, cell) || controller.Selection.Contains(cell.index),
                    $"hex touch: the tap selects the hex under the finger ({cell.index}; selected {controller.SelectedCell?.index}, {controller.Selection.Count} in the selection)");
                CheckMarks($"hex touch on {cell.index}", 1);
            }
            controller.SelectCell(null);
            yield return Frames(2);
        }

        // ---------------------------------------------------------------------
        // The hex under the mouse gets the hover ink. Move the mouse over the
        // hexes around the middle hex, click one to select it, and check the
        // hover still answers when the mouse moves on.

        private IEnumerator HexHoverTest()
        {
            // Each missing piece ends the test after reporting it, so later steps never run on a
            // null ground or site.
            SiteController controller = bootstrap.Controller;
            GroundBuilder ground = bootstrap.Ground;
            SiteData site = bootstrap.Site;
            Check(ground != null && site != null, "the site has its ground");
            if (ground == null || site == null) yield break;

            Debug.Log($"SelfTest: hex hover, window {Screen.width}×{Screen.height}, {SystemInfo.graphicsDeviceType}, memory tier " +
                      $"{MemoryTier.Current}, field tiles {(GroundBuilder.TilesOnGpuOnly ? "on the GPU only" : "with CPU copies")}; {ground.TileBufferInfo()}.");

            // Uses the tutorial's start hex when there is a tutorial and its index is among the
            // site's cells; otherwise it falls back to the cell nearest the centroid.
            string start = controller.Tutorial?.Site?.startHex;
            SiteData.Cell center = start != null && site.CellsByIndex.TryGetValue(start, out SiteData.Cell here)
                ? here : MiddleCell(site);
            bootstrap.CameraController.Frame(SiteFrame.ToUnity(center.x, bootstrap.GroundY(center.x, center.z), center.z),
                bootstrap.CameraController.Distance, bootstrap.CameraController.Pitch, bootstrap.CameraController.Yaw);
            // Gives the camera 30 frames to move, then waits up to 5 s for the near ground. The
            // test continues either way, with only a log line when the ground is not settled.
            yield return Frames(30);
            yield return WaitFor(() => NearGround.Settled, seconds: 5);
            if (!NearGround.Settled)
                Debug.Log("SelfTest: hex hover: the near ground had not settled after 5 s; the test goes on.");

            // Hover the hexes around the middle hex in turn, so a hover is
            // given time and then replaced by the next.
            var ring = HexSelection.Brush(center, 2, site).Where(HoverOnScreen).ToList();
            // Needs the centre and at least six other cells of the radius-2 brush inside the
            // screen margins, or the test ends here.
            Check(ring.Count >= 7, $"at least 7 hexes around the middle hex are on screen ({ring.Count} around {center.index})");
            if (ring.Count < 7) yield break;
            var moves = 0;
            // Hovers at most HudJobsStopAsksAbove cells in brush order, saving window captures on
            // the first and fifth moves.
            foreach (SiteData.Cell cell in ring.Take(HudJobsStopAsksAbove))
                yield return HoverAt(cell, $"move {++moves}", capture: moves == 1 || moves == 5);

            // Picks the middle entry of the on-screen list; with 12 cells that is index 6.
            SiteData.Cell picked = ring[ring.Count / 2];
            yield return Click(ScreenOf(picked));
            yield return Frames(10);
            // Passes whether the click gives a single selected cell or adds the index to a
            // multi-selection.
            Check(ReferenceEquals(controller.SelectedCell, picked) || controller.Selection.Contains(picked.index),
                $"the click selects the hex under the pointer ({picked.index}; selected {controller.SelectedCell?.index}, {controller.Selection.Count} in the selection)");

            // Hovers the hex just selected, where the hover ink must now be absent.
            yield return HoverAt(picked, "after the click", capture: true);
            int after = 0;
            // Then hovers up to six other ring cells in reverse order, capturing the third of
            // them.
            foreach (SiteData.Cell cell in ring.Where(c => !ReferenceEquals(c, picked)).Reverse().Take(6))
                yield return HoverAt(cell, $"after the click, move {++after}", capture: after == 3);
        }

        private IEnumerator HoverAt(SiteData.Cell cell, string label, bool capture)
        {
            // Moves the pointer, waits up to 2 s for the controller to report that cell as
            // hovered, then waits two more frames so the ink is written and drawn. A timeout makes
            // the checks below fail rather than stop.
            SiteController controller = bootstrap.Controller;
            yield return MoveMouse(ScreenOf(cell));
            yield return WaitFor(() => ReferenceEquals(controller.HoveredCell, cell), seconds: 2);
            yield return Frames(2);

            string hovered = controller.HoveredCell?.index;
            // Returns the hexes inked on the CPU side, those the GPU draws, and how many of the
            // total hex vertices differ between the two.
            var (ink, drawn, gap, of) = bootstrap.Ground.InkedHexes();
            Debug.Log($"SelfTest: hex hover {label}: the pointer is on {cell.index}, the hovered hex is {hovered ?? "none"}; " +
                      $"ink written on {HexNames(ink)}, drawn on {HexNames(drawn)}; {gap} of {of} hex vertices differ on the GPU.");

            Check(hovered == cell.index,
                $"hex hover {label}: the hovered hex is the one under the pointer ({hovered ?? "none"}; pointer on {cell.index})");
            // The hover ink goes on the hovered hex, and on no hex when the
            // hovered hex is selected.
            bool selected = ReferenceEquals(controller.SelectedCell, cell) || controller.Selection.Contains(cell.index);
            // A selected hovered hex should carry no hover ink, so the wanted set is empty in that
            // case.
            string[] wanted = selected ? Array.Empty<string>() : new[] { cell.index };
            string where = selected ? "on no hex, the hovered hex being selected" : "on the hovered hex alone";
            // SetEquals needs an exact match, so a stale ink left on an earlier hex fails just as
            // a missing one does.
            Check(ink.SetEquals(wanted), $"hex hover {label}: the hover ink is written {where} " +
                                         $"({HexNames(ink)}; pointer on {cell.index})");
            Check(drawn.SetEquals(wanted), $"hex hover {label}: the GPU draws the hover outline {where} " +
                                           $"({HexNames(drawn)}; pointer on {cell.index})");
            // Any vertex mismatch fails, even when both sets of hexes agree.
            Check(gap == 0, $"hex hover {label}: the GPU holds what the ground wrote ({gap} of {of} hex vertices differ)");
            // Captures only in a windowed run started with -selfTestCaptures. The label becomes
            // the file name, so "after the click, move 3" gives
            // "hex-hover-after-the-click-move-3".
            if (capture && !Application.isBatchMode && LaunchArguments.Has("-selfTestCaptures"))
                yield return SaveWindow("hex-hover-" + label.Replace(' ', '-').Replace(",", ""));
        }

        private bool HoverOnScreen(SiteData.Cell cell)
        {
            // Keeps cells inside the middle 70% of the width, so on a 1920-pixel screen x runs
            // from 288 to 1632. Vertically the cell must lie above the DecorFarMostInOneBin
            // fraction of the height and below 85% of it.
            Vector2 p = ScreenOf(cell);
            return p.x > Screen.width * 0.15f && p.x < Screen.width * 0.85f
                && p.y > Screen.height * DecorFarMostInOneBin && p.y < Screen.height * 0.85f;
        }

        // The cell nearest the middle of the site's cells.
        private static SiteData.Cell MiddleCell(SiteData site)
        {
            // Averages the cell positions, then takes the cell with the smallest squared distance
            // to that point. An empty cell list makes First throw, and on a tie the earlier cell
            // in the list wins, since OrderBy is stable.
            float cx = site.cells.Average(c => c.x);
            float cz = site.cells.Average(c => c.z);
            return site.cells.OrderBy(c => (c.x - cx) * (c.x - cx) + (c.z - cz) * (c.z - cz)).First();
        }

        // A cell's circumradius: the distance to a neighbour from its brush,
        // centre to centre, over √3.
        private static float HexSize(SiteData site)
        {
            // First throws when there are no project cells. Skip(1) drops the brush's first entry,
            // and with no neighbour the size is 1; neighbours √3 apart give a size of 1 as well.
            SiteData.Cell cell = site.ProjectCells.First();
            SiteData.Cell neighbour = HexSelection.Brush(cell, 1, site).Skip(1).FirstOrDefault();
            return neighbour == null ? 1
                : Vector2.Distance(new Vector2(cell.x, cell.z), new Vector2(neighbour.x, neighbour.z)) / Mathf.Sqrt(3f);
        }

        private static void Conceal(bool conceal, bool minimize) { }

        // -------------------------------------------------------------------------
        // The day cycle's time of day, where a player may set it: the slider
        // and the freeze switch, driven by a mouse or a touch in a windowed
        // player with a running clock.

        private IEnumerator HourDragTest()
        {
            // Each unmet precondition reports a failure and ends the test before any input device
            // is touched.
            if (Application.isBatchMode)
                { Check(false, "-hourDragTest needs a windowed player (WINDOWED=1): batch mode delivers no drags to the panel"); yield break; }
            if (bootstrap.Interface == null || bootstrap.Lighting == null)
                { Check(false, "-hourDragTest needs the site interface and its lighting"); yield break; }
            if (LaunchArguments.Value("-dayCycle") != "run")
                { Check(false, "-hourDragTest needs -dayCycle run: a player's clock runs from the start, and an unattended one starts frozen"); yield break; }
            // The virtual mouse is added once and reused by later runs; MakeCurrent makes it the
            // current mouse device.
            if (mouse == null) mouse = InputSystem.AddDevice<Mouse>();
            mouse.MakeCurrent();
            // Any value of -touchLayout turns touch on; only "tablet" picks the tablet layout, and
            // any other value gives the phone layout.
            playTouch = LaunchArguments.Value("-touchLayout") != null;
            // With -hour given, only the start-hour branch runs and the slider is never opened.
            if (LaunchArguments.Value("-hour") != null) { yield return HourDragStartHour(); yield break; }
            // The touch layout is forced before the controls open, so they are found in that
            // layout.
            if (playTouch) yield return HourTouchLayout();
            yield return OpenHourControls();
            if (hourSlider == null || hourFreeze == null)
                { Check(false, $"the time of day slider and the freeze switch are there (slider {hourSlider != null}, switch {hourFreeze != null})"); yield break; }
            // A tutorial run and a calendar run use different drag sequences.
            if (bootstrap.Controller.Tutorial != null) yield return HourDragTutorial();
            else                                      yield return HourDragCalendar();
        }

        // The phone or tablet layout with a touchscreen, the panels scaled to
        // the window's width.
        private IEnumerator HourTouchLayout()
        {
            // Adds a virtual touchscreen, forces the layout, and scales every panel to the window
            // width.
            Hud hud = bootstrap.Interface;
            bool tablet = LaunchArguments.Value("-touchLayout") == "tablet";
            touchscreen = InputSystem.AddDevice<Touchscreen>();
            touchscreen.MakeCurrent();
            InterfaceLayout.Force(tablet ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
            // The scale is the window width divided by TouchPoints; a 1080-pixel window with 360
            // points gives 3.
            hud.Panel.scale = Screen.width / TouchPoints(tablet);
            // The director's overlay panels and its own panel take the same scale.
            if (bootstrap.Director is GameDirector director)
                foreach (var panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
                    panel.scale = hud.Panel.scale;
            // Gives the new layout 30 frames to take effect before checking which layout shows.
            yield return Frames(30);
            Check(tablet ? hud.TabletLayout : hud.PhoneLayout, $"the {(tablet ? "tablet" : "phone")} layout shows");
        }

        private IEnumerator HourDragCalendar()
        {
            // Needs a live SiteSeasons calendar, or the run reports a failure and ends.
            SiteLighting lighting = bootstrap.Lighting;
            if (lighting.Seasons is not SiteSeasons seasons || !seasons.Live)
                { Check(false, "the world has a live calendar: without one the clock keeps its own hour and cannot show the bug"); yield break; }
            Check(lighting.advanceTime && !HourFreezeShown(), $"-dayCycle run starts the clock (cycle {(lighting.advanceTime ? "runs" : "frozen")}, switch {(HourFreezeShown() ? "on" : "off")})");

            // Drag the slider to a set hour, while it runs.
            float ran = HourAway(lighting.Seasons.Hour, lighting.Seasons.Hour);
            yield return HourDrag(ran, "the running clock");
            Check(lighting.advanceTime && !HourFreezeShown(), $"a drag leaves the clock running (cycle {(lighting.advanceTime ? "runs" : "frozen")}, switch {(HourFreezeShown() ? "on" : "off")})");
            // The clock must be within half an hour of the target, measured around the dial.
            Check(HourGap(lighting.hour, ran) < 0.5f, $"the hour is where the drag put it ({lighting.hour:0.00} h, wanted {ran:0.00} h, world {lighting.Seasons.Hour:0.00} h)");
            yield return Snapshot("hour-drag-running");

            // The clock carries on past the set hour, and the slider follows it.
            float before = lighting.hour;
            yield return new WaitForSecondsRealtime(3);
            // Repeat wraps the advance across midnight, so 23.9 h to 0.1 h counts as 0.2 h and not
            // as −23.8 h.
            float went = Mathf.Repeat(lighting.hour - before, 24f);
            // In 3 s the clock must move forward, but by less than half an hour.
            Check(went > 0.0f && went < 0.5f, $"the clock runs on from the set hour ({before:0.00} h to {lighting.hour:0.00} h in 3 s)");
            // Still more than 2 h from the world's hour shows that the set hour was not
            // overridden.
            Check(HourGap(lighting.hour, lighting.Seasons.Hour) > 2, $"it keeps away from the world's hour ({lighting.hour:0.00} h, world {lighting.Seasons.Hour:0.00} h)");
            Check(HourGap(hourSlider.value, lighting.hour) < 0.2f, $"the slider follows the running clock ({hourSlider.value:0.00}, clock {lighting.hour:0.00} h)");

            // Freeze it, set a new hour, and check it holds.
            yield return HourFreezeClick(true, "the freeze switch on");
            // The new target keeps away from both the world's hour and the current clock, so the
            // drag visibly changes the hour.
            float held = HourAway(lighting.Seasons.Hour, lighting.hour);
            yield return HourDrag(held, "the frozen clock");
            Check(!lighting.advanceTime && HourFreezeShown(), $"a drag leaves the clock frozen (cycle {(lighting.advanceTime ? "runs" : "frozen")}, switch {(HourFreezeShown() ? "on" : "off")})");
            Check(HourGap(lighting.hour, held) < 0.5f, $"the hour is where the drag put it ({lighting.hour:0.00} h, wanted {held:0.00} h)");
            yield return Snapshot("hour-drag-frozen");
            before = lighting.hour;
            yield return new WaitForSecondsRealtime(2);
            // Approximately allows only float rounding, so any real advance in 2 s fails.
            Check(Mathf.Approximately(lighting.hour, before), $"a frozen clock holds the hour ({before:0.00} h to {lighting.hour:0.00} h in 2 s)");

            // Unfreeze it: the clock runs on from the dragged hour.
            yield return HourFreezeClick(false, "the freeze switch off again");
            // before still holds the frozen hour, so the advance is measured from the dragged
            // hour.
            yield return new WaitForSecondsRealtime(1);
            went = Mathf.Repeat(lighting.hour - before, 24f);
            Check(went > 0.0f && went < 0.5f, $"the clock runs on from the dragged hour ({before:0.00} h to {lighting.hour:0.00} h)");

            // Back to the world's hour: directly on a touch layout, through
            // Restore defaults on a desktop. Then freeze, set an hour and
            // unfreeze: the clock runs on from the hour on screen.
            if (playTouch) lighting.FollowWorldHour();
            else
            {
                // Freezes first, so that Restore defaults is seen to turn the clock back on.
                yield return HourFreezeClick(true, "the freeze switch on before Restore defaults");
                yield return HourClick(bootstrap.Interface.GraphicsRestoreButton, "Restore defaults");
                yield return new WaitForSecondsRealtime(CloseLookDown);
                Check(lighting.advanceTime && !HourFreezeShown(), $"Restore defaults starts the clock (cycle {(lighting.advanceTime ? "runs" : "frozen")}, switch {(HourFreezeShown() ? "on" : "off")})");
            }
            // After a further CloseLookDown wait, a clock with no set hour must be within 0.1 h of
            // the world's hour.
            yield return new WaitForSecondsRealtime(CloseLookDown);
            Check(HourGap(lighting.hour, lighting.Seasons.Hour) < 0.1f, $"with no hour set a running clock follows the world's hour ({lighting.hour:0.00} h, world {lighting.Seasons.Hour:0.00} h)");
            yield return HourFreezeClick(true, "the freeze switch on with no hour set");
            // The hour is written straight to the lighting while frozen, and Apply pushes it to
            // the scene, so no drag is involved.
            float shown = HourAway(lighting.Seasons.Hour, lighting.Seasons.Hour);
            lighting.hour = shown;
            lighting.Apply();
            yield return HourFreezeClick(false, "the freeze switch off with no hour set");
            // Measured just after the unfreeze click and its wait, so only a small forward step
            // from the written hour passes.
            went = Mathf.Repeat(lighting.hour - shown, 24f);
            Check(went > 0.0f && went < 0.5f, $"the clock runs on from the hour on screen ({shown:0.00} h to {lighting.hour:0.00} h, world {lighting.Seasons.Hour:0.00} h)");
            yield return Snapshot("hour-unfrozen");
            yield return new WaitForSecondsRealtime(3);
            Check(HourGap(lighting.hour, lighting.Seasons.Hour) > 2, $"it keeps away from the world's hour ({lighting.hour:0.00} h, world {lighting.Seasons.Hour:0.00} h)");
        }

        private IEnumerator HourDragStartHour()
        {
            SiteLighting lighting = bootstrap.Lighting;
            if (lighting.Seasons is not SiteSeasons seasons || !seasons.Live)
                { Check(false, "this branch needs a world with a live calendar"); yield break; }
            // Parses with the invariant culture, so "6.5" is read the same on any locale; text
            // that is not a number throws.
            float want = float.Parse(LaunchArguments.Value("-hour"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            // A -hour within 1 h of the world's hour could not tell the two clocks apart, so that
            // case is reported as a failure.
            Check(HourGap(lighting.Seasons.Hour, want) > 1f, $"-hour is away from the world's hour, or this run shows nothing (-hour {want:0.00}, world {lighting.Seasons.Hour:0.00} h)");
            Check(lighting.advanceTime, "-dayCycle run starts the clock");
            Check(HourGap(lighting.hour, lighting.Seasons.Hour) > 0.5f, $"the clock keeps away from the world's hour ({lighting.hour:0.00} h, -hour {want:0.00}, world {lighting.Seasons.Hour:0.00} h)");
            float before = lighting.hour;
            yield return new WaitForSecondsRealtime(3);
            float went = Mathf.Repeat(lighting.hour - before, 24f);
            // Same window as the running drag: forward, but by less than half an hour in 3 s.
            Check(went > 0.0f && went < 0.5f, $"and it runs on ({before:0.00} h to {lighting.hour:0.00} h in 3 s)");
        }

        private IEnumerator HourDrag(float hour, string what)
        {
            yield return ScrollIntoView(hourSlider);
            // Finds the thumb and track by the slider's USS class names, searching its
            // descendants.
            VisualElement thumb = hourSlider.Q(null, BaseSlider<float>.draggerUssClassName);
            VisualElement track = hourSlider.Q(null, BaseSlider<float>.dragContainerUssClassName);
            if (thumb == null || track == null)
                { Check(false, $"the slider's thumb and track are there, for {what}"); yield break; }
            Vector2 center = thumb.worldBound.center;
            // along is the target's fraction of the slider range. The thumb's centre can travel
            // the track width minus one thumb width, starting half a thumb in. With range 0–24,
            // hour 6, track xMin 100 and width 200, and thumb width 20: 100 + 10 + 0.25 × 180 =
            // 155.
            float along = (hour - hourSlider.lowValue) / (hourSlider.highValue - hourSlider.lowValue);
            float x = track.worldBound.xMin + thumb.worldBound.width / 2 + along * (track.worldBound.width - thumb.worldBound.width);
            UnityEngine.UIElements.IPanel panel = hourSlider.panel;
            // Panel coordinates are turned into window coordinates, which the mouse and touch
            // drags use.
            Vector2 from = PanelToWindow(panel, center);
            Vector2 to = PanelToWindow(panel, new Vector2(x, center.y));
            // On a touch layout the drag uses a new interface touch.
            if (playTouch)
                yield return Drag(NextInterfaceTouch(), from, to, 8);
            else
                yield return Drag(from, to);
            Debug.Log($"SelfTest: dragged the hour to {hour:0.00} for {what}: slider {hourSlider.value:0.00}, clock {bootstrap.Lighting.hour:0.00} h.");
        }

        private IEnumerator HourClick(VisualElement element, string what)
        {
            // On a touch layout the click is a tap.
            if (playTouch)
                { yield return TapInterface(element, what); yield break; }
            // This null check only runs for the mouse; on a touch layout TapInterface handles the
            // element as it is.
            if (element == null) { Check(false, $"{what} is there"); yield break; }
            yield return ScrollIntoView(element);
            yield return Click(PanelToWindow(element.panel, element.worldBound.center));
        }

        private IEnumerator HourFreezeClick(bool wanted, string what)
        {
            yield return HourClick(hourFreeze, what);
            yield return new WaitForSecondsRealtime(CloseLookDown);
            // Both must agree: wanted true means the cycle has stopped and the switch shows on.
            Check(bootstrap.Lighting.advanceTime != wanted && HourFreezeShown() == wanted,
                $"a click turns {what} (cycle {(bootstrap.Lighting.advanceTime ? "runs" : "frozen")}, switch {(HourFreezeShown() ? "on" : "off")})");
        }

        // The switch's state: a toggle's value, or else its "on" class.
        private bool HourFreezeShown()
            => hourFreeze is Toggle toggle ? toggle.value : hourFreeze.ClassListContains("on");

        // The circular distance between two hours of the day, in hours.
        private static float HourGap(float a, float b)
            => Mathf.Abs(Mathf.DeltaAngle(a * 15f, b * 15f)) / 15f;

        // The whole hour from 2 to 22 whose nearer distance to two others is
        // the greatest; the earliest such hour on a tie.
        private static float HourAway(float a, float b)
        {
            // Starts from 2 h and replaces it only on a strictly greater score, which is why the
            // earliest hour wins a tie.
            float best = 2, score = Mathf.Min(HourGap(2, a), HourGap(2, b));
            for (float h = 2; h <= 22; h += 1)
                if (Mathf.Min(HourGap(h, a), HourGap(h, b)) > score)
                    (best, score) = (h, Mathf.Min(HourGap(h, a), HourGap(h, b)));
            return best;
        }

        // ------------------------------------------------------------------
        // The interface's own tests; the extra debug info preference is put
        // back after its test.

        private IEnumerator InterfaceTest()
        {
            // The extra debug info preference is restored right after its own test and before the
            // pouch and row tests.
            bool debugSaved = DebugInfo.Preference;
            yield return Frames(5);

            yield return ExtraDebugInfoTest();
            DebugInfo.Preference = debugSaved;

            yield return PouchUnassignTest();
            // Clears the selection left by the pouch test, so the next test starts with none.
            bootstrap.Controller.ClearSelection();
            yield return WildRowSlotsTest();
        }

        /// <summary>A set of hexes for a message: their ids, or "no hex".</summary>
        static string HexNames(IEnumerable<string> hexes) => hexes.Any() ? string.Join(", ", hexes) : "no hex";
    }
}
