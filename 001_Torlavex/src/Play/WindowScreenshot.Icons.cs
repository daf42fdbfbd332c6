/*
 * Drives an unattended capture run as a coroutine, quitting the application with code 2 when no
 * site connects, 3 when no plantable hex or action grid appears, and 0 after writing everything.
 * It waits for a connected site, fixes the light, selects and frames one hex, then saves a grid
 * screenshot and an icon sheet screenshot along with their pixel bounds. Next it hides the scene
 * from every camera and measures interface cost over three rounds of three grid states. Timings,
 * render counters and averages go to cost.json, and all the report lines go to log.txt and the
 * console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace Torlavex.Play
{

public sealed partial class WindowScreenshot : MonoBehaviour
{
    /// <summary>
    /// Everything it writes lands in an icons subfolder of the given folder, and every failure path
    /// ends the application instead of returning to a caller.
    /// </summary>
    System.Collections.IEnumerator IconsCapture(string folder)
    {
        var output = Path.Combine(folder, "icons");
        Directory.CreateDirectory(output);
        var bootstrap = GetComponent<SiteBootstrap>();

        // Wait up to 90 seconds for a connected session and the interface
        var deadline = Time.realtimeSinceStartup + 90f;
        SiteController controller = null;
        while (Time.realtimeSinceStartup < deadline)
        {
            // The controller is looked up again on every frame because it may be added or
            // connected after the capture starts.
            controller = bootstrap != null ? bootstrap.GetComponent<SiteController>() : null;
            var session = controller != null ? controller.Session : null;
            if (session != null && session.Connected && bootstrap.Interface != null)
                break;
            yield return null;
        }
        var world = controller?.World;
        // When the wait times out without a connected session, a world and the interface, the run
        // takes this exit with code 2.
        if (world == null || controller.Session == null || !controller.Session.Connected || bootstrap.Interface == null || bootstrap.CameraController == null)
        {
            Debug.LogError("Icons capture: no connected site.");
            Application.Quit(2);
            yield break;
        }
        var hud = bootstrap.Interface;
        var reports = new List<string>();

        // Fixed morning light with the clock stopped
        var lighting = bootstrap.Lighting;
        if (lighting != null)
        {
            lighting.advanceTime = false;
            lighting.hour = 10.5f;
            lighting.Apply();
        }

        // Select a plantable hex and frame it so the action grid is filled
        var cell = bootstrap.Site.cells
            .Where(c => c != null && c.plantable)
            .OrderBy(c => Mathf.Abs(SiteFrame.ToUnity(c.x, 0f, c.z).magnitude - 30f))
            .FirstOrDefault();
        if (cell == null)
        {
            Debug.LogError("Icons capture: no plantable hex.");
            Application.Quit(3);
            yield break;
        }
        controller.ApplySelection(new[] { cell.index }, SiteController.SelectOp.Replace);
        bootstrap.CameraController.Frame(SiteFrame.ToUnity(cell.x, bootstrap.GroundY(cell.x, cell.z), cell.z), 16f, 0.62f, -1.2f);
        hud.ForceRefresh();
        yield return new WaitForSecondsRealtime(2f);

        // The action grid, two levels above the Plant button; its bounds in pixels of grid.png
        var grid = hud.VerbButton(Verb.Plant)?.parent?.parent;
        if (grid == null)
        {
            Debug.LogError("Icons capture: the action grid is not shown.");
            Application.Quit(3);
            yield break;
        }
        yield return Shot(output, "grid");
        var gridBounds = grid.worldBound;
        var scale = hud.Panel.scale;
        // worldBound is in layout units, so multiplying by the panel scale gives screenshot
        // pixels; with scale 2, a 100-unit-wide grid reports w 200.
        reports.Add($"grid: x {gridBounds.x * scale:0} y {gridBounds.y * scale:0} w {gridBounds.width * scale:0} h {gridBounds.height * scale:0} (pixels in grid.png); {scale:0.###} pixels per layout unit");

        // The sheet: a row of every icon for each scale and a gray row, on a dark green panel added to the grid's panel
        var rowHolder = new VisualElement { pickingMode = PickingMode.Ignore };
        rowHolder.style.position = Position.Absolute;
        rowHolder.style.left = 8f;
        rowHolder.style.top = 60f;
        rowHolder.style.backgroundColor = new Color(0.16f, 0.24f, 0.17f);
        rowHolder.style.paddingLeft = 8f;
        rowHolder.style.paddingTop = 8f;
        rowHolder.style.paddingRight = 8f;
        rowHolder.style.paddingBottom = 8f;
        grid.panel.visualTree.Add(rowHolder);
        var rows = new List<(string Label, VisualElement Holder)>();
        // Each entry of IconSheetScales gives a coloured row, and one more row at CarryToleranceDb
        // is drawn gray.
        foreach (var (size, gray) in IconSheetScales.Select(s => (s, false)).Append((CarryToleranceDb, true)))
        {
            var holder = new VisualElement { pickingMode = PickingMode.Ignore };
            holder.style.flexDirection = FlexDirection.Row;
            // Dividing by the panel scale keeps the gap at 6 screen pixels whatever the scale is.
            holder.style.marginBottom = 6f / scale;
            foreach (var name in ActionIcon.Names)
            {
                var icon = hud.NewActionIcon(name);
                // The size is in layout units, so the icon covers 32 × size screen pixels; size
                // 1.5 at scale 2 gives 24 units, which is 48 pixels.
                var pixels = 32f * size / scale;
                icon.style.width = pixels;
                icon.style.height = pixels;
                icon.style.marginRight = 6f / scale;
                icon.Gray = gray;
                holder.Add(icon);
            }
            rowHolder.Add(holder);
            rows.Add(($"{size.ToString("0.##", CultureInfo.InvariantCulture)} px/unit{(gray ? " gray" : "")}", holder));
        }
        // The pause gives layout time to run, so the rows' worldBound values are settled before
        // they are read.
        yield return new WaitForSecondsRealtime(0.5f);
        foreach (var (label, holder) in rows)
        {
            var bounds = holder.worldBound;
            reports.Add($"sheet row {label}: x {bounds.x * scale:0} y {bounds.y * scale:0} w {bounds.width * scale:0} h {bounds.height * scale:0} (pixels in sheet.png)");
        }
        yield return Shot(output, "sheet");

        // The sheet hangs from the panel root rather than the grid, so it has to be removed here
        // to stay out of the cost frames.
        rowHolder.RemoveFromHierarchy();
        yield return new WaitForSecondsRealtime(0.5f);

        // The cost: every camera culled, the phase timer and the render counters running
        var icons = grid.Query<ActionIcon>().ToList();
        // The original masks are stored so they can be restored after the measurement.
        var cameras = Camera.allCameras.Select(c => (Cam: c, Mask: c.cullingMask)).ToList();
        foreach (var (cam, _) in cameras)
            cam.cullingMask = 0;
        var timer = PhaseTimer.Install();
        // These recorders are disposed when the coroutine ends; their Valid flag is reported below
        // as drawCallsAvailable.
        using var drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
        using var setPasses = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
        using var triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
        // Three rounds of each state, each 30 frames to settle and 240 measured; the report holds the values averaged over the rounds
        var rounds = new JObject();
        var samples = new double[timer.Names.Count];
        foreach (var run in Enumerable.Range(0, 3))
        {
            // The state of the frame: every icon shown, all hidden, all redrawn
            foreach (var state in new[] { "shown", "hidden", "redrawn" })
            {
                // Hidden removes the grid from layout, while shown and redrawn keep it displayed;
                // redrawn also forces a repaint of every icon on each measured frame.
                grid.style.display = state == "hidden" ? DisplayStyle.None : DisplayStyle.Flex;
                for (var frames = 0; frames < 30; frames++)
                    yield return null;
                var totals = new double[timer.Names.Count];
                var frameMs = 0d; var drawCallSum = 0d; var setPassSum = 0d; var triangleSum = 0d;
                for (var frames = 0; frames < 240; frames++)
                {
                    if (state == "redrawn")
                        foreach (var icon in icons)
                            icon.MarkDirtyRepaint();
                    yield return null;
                    // After each yielded frame, the timer fills samples with one value per phase
                    // name, and those values are summed into totals.
                    frameMs += timer.TakeLastFrame(samples).Item1;
                    for (var p = 0; p < samples.Length; p++)
                        totals[p] += samples[p];
                    drawCallSum += drawCalls.LastValue;
                    setPassSum += setPasses.LastValue;
                    triangleSum += triangles.LastValue;
                }
                // The first round of a state creates its entry with a round count of 0, and later
                // rounds reuse that same object.
                var state_entry = rounds[state] as JObject ?? new JObject { ["rounds"] = 0 };
                state_entry["rounds"] = (int)state_entry["rounds"] + 1;
                var entry = state_entry;
                AddAverage(entry, "frameMs", frameMs);
                AddAverage(entry, "drawCalls", drawCallSum);
                AddAverage(entry, "setPassCalls", setPassSum);
                AddAverage(entry, "triangles", triangleSum);
                for (var p = 0; p < totals.Length; p++)
                    if (totals[p] / 240d > 0.005 || timer.Names[p].Contains("UIElements") || timer.Names[p].Contains("UIR"))
                        AddAverage(entry, "ms " + timer.Names[p], totals[p]);
                rounds[state] = entry;
            }
        }
        timer.Uninstall();
        foreach (var (cam, mask) in cameras)
            cam.cullingMask = mask;
        grid.style.display = DisplayStyle.Flex;
        // This runs before the scalar keys below are added, because those keys would fail the
        // JObject cast.
        foreach (var entry in rounds.Properties().Select(p => (JObject)p.Value))
        {
            var count = (int)entry["rounds"];
            foreach (var property in entry.Properties().Where(p => p.Name != "rounds").ToList())
                entry[property.Name] = Math.Round((double)property.Value / count, 4);
        }
        rounds["drawCallsAvailable"] = drawCalls.Valid;
        rounds["icons"] = icons.Count;
        File.WriteAllText(Path.Combine(output, "cost.json"), rounds.ToString());
        foreach (var state in new[] { "shown", "hidden", "redrawn" })
        {
            var entry = (JObject)rounds[state];
            // A phase that missed the threshold is absent from its entry; the missing key reads as
            // null and prints as empty.
            reports.Add($"cost {state}: draw calls {entry["drawCalls"]}, SetPass {entry["setPassCalls"]}, triangles {entry["triangles"]}, interface update {entry["ms PreLateUpdate.UIElementsUpdatePanels"]} ms, interface repaint {entry["ms PostLateUpdate.UIElementsRepaintPanels"]} ms, finish rendering {entry["ms PostLateUpdate.FinishFrameRendering"]} ms");
        }
        File.WriteAllLines(Path.Combine(output, "log.txt"), reports);
        foreach (var line in reports)
            Debug.Log($"Icons capture: {line}");
        Application.Quit(0);
    }
}}
