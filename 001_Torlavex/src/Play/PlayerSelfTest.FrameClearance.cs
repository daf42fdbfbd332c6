/*
 * A partial share of the self-test: checks that measure the interface, coroutines that drive it,
 * and small helpers. Button height and frame clearance are measured on live UI Toolkit elements,
 * and the results go to Check and the log. The coroutines reach the graphics test map and
 * pull-outs by taps or clicks, and GestureIntroTest sets up a virtual touchscreen and panel
 * scales, then restores the scales. RecruitTakesPredictedId feeds crafted worlds through the view
 * and restores the original world afterwards. All of them read the shared bootstrap, and the
 * gesture intro also sets the playTouch and touchscreen fields.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torlavex.Globe;
using Torlavex.CameraControl;
using Torlavex.Live;
using Torlavex.Net;
using Torlavex.UI;
using Torlavex.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using ETouch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UIElements;

namespace Torlavex.Play
{
    public sealed partial class PlayerSelfTest : MonoBehaviour
    {
    /// <summary>
    /// Fails on any shown button shorter than the tablet minimum, then runs the safe-area check for
    /// the same place. The minimum always comes from the tablet layout, whichever layout is forced.
    /// </summary>
    private void CheckGraphicsMapButtons(string where)
    {
        float least = Frame5Layout.LeastButton(InterfaceLayout.Tablet);
        float scale = bootstrap.Interface.Panel.scale;
        var buttons = bootstrap.Interface.GraphicsMapPanelForTest
            .Query<Button>().ToList()
            .Where(delegate(Button b) {
                // Hidden buttons and zero-height ones are left out. The 0.5 pt allowance absorbs
                // layout rounding: with a minimum of 44, a button 43.6 high passes and one 43.4
                // high is reported as "name 43 pt".
                bool displayed = b.resolvedStyle.display != DisplayStyle.None;
                return displayed && b.worldBound.height > 0f && b.worldBound.height < least - 0.5f; })
            .Select(b => b.name + " " + b.worldBound.height.ToString("0") + " pt")
            .ToList();
        // Each failing entry reads like "name 40 pt". The panel scale is printed as well, since it
        // changes how large the points look on the device.
        Check(buttons.Count == 0,
            where + ": every button is at least " + least + " pt, the app icon ("
            + (buttons.Count == 0 ? "all are" : string.Join(", ", buttons)) + "; panel scale " + scale.ToString("0.##") + ")");
        CheckSafeArea("the graphics test map, " + where);
    }
    /// <summary>
    /// Gathers the named shapes and every pointer-hit element under the director's roots and the
    /// interface root, trims each to its shown part, and logs the elements nearest the frame in
    /// ascending order of clearance. Touch mode measures against the frame's sections, and the
    /// other mode measures against the screen's edges.
    /// </summary>
    private void FrameClearMeasure(Torlavex.Globe.GameDirector director,
        string shape, string face, bool touch, Vector2 screen)
    {
        // A null sections value is what switches FrameClearance to the screen-edge distance.
        var sections = touch ? bootstrap.Interface.FrameSections : null;
        var named = new List<(string what, Rect box)>();
        var menu = bootstrap.Interface.TouchMenuBounds;
        // TouchMenuBounds is a nullable Rect. A missing menu fails the check only in touch mode,
        // because without touch it is not expected to show.
        if (menu != null) named.Add(("Menu", (Rect)menu));
        else if (touch) Check(false, shape + " " + face + ": Menu shows (Hud.TouchMenuBounds)");
        named.Add(("card", director.Interface.CardBoxForTest.Item1));
        // The row menu is looked up by name in the first director root only. It counts as shown
        // only when visible and wider than zero.
        var picker = director.Interface.RootsForTest.First().Q("picker-menu");
        if (picker != null && InterfaceOverflow.IsVisible(picker) && picker.worldBound.width > 0)
            named.Add(("row menu", picker.worldBound));
        else if (face == "row menu") Check(false, shape + ": the row menu shows");
        // The named shapes are not the only thing on a page's frames: the big command column and its
        // headroom strand stands in the middle-right bin, and checking only the shapes passed a layout
        // with those buttons 79 pt inside the panel's strokes. Every element the pointer would hit,
        // in the layout space the shapes are in.
        const float Whole = 200000f;// the panel is never that large, and every shape's rectangle is
                                    // contained in the queried region, so a clipped bound is exact
        var whole = new Rect(-Whole / 2, -Whole / 2, Whole, Whole);
        // The elements found are kept with their descriptions so that they can be split and ranked
        // below.
        var found = new List<(string what, Rect box)>();
        foreach (var root in director.Interface.RootsForTest.Append(bootstrap.Interface.InterfaceRoot))
        {
            foreach (var item in InterfaceOverlap.Items(root))
            {
                // The walk in FrameClearUnder starts at the element itself, so an element that
                // carries the class is skipped as well as its descendants.
                if (FrameClearUnder(item.Element, "project-navigation")) continue;// choosing which device a
                    // graphics test measures, off everywhere: it answers for itself in every map-test mode (for an
                    // unchanged tree) and is not this cell's subject
                Rect part = item.Element is TextElement text && item.Element is not Button
                    ? InterfaceOverlap.Words(text) : item.Element.worldBound;
                // The huge whole rectangle stands for no outer limit, so ShownPart trims only by
                // the element's own clipping ancestors.
                part = InterfaceOverflow.ShownPart(item.Element, part, whole);
                // Anything half a point or less across, after clipping, cannot collide and is
                // dropped.
                if (part.width <= .5f || part.height <= .5f) continue;// nothing to squeeze
                found.Add((InterfaceOverlap.Describe(item.Element), part));
            }
        }
        // The columns are the elements FrameClearBelow accepts, and the intersections are those
        // FrameClearIntersects accepts. The same element may fall in both lists.
        // An element alone stands clear of every named shape; one that meets a shape lies inside it.
        bool FrameClearBelow(Rect box) => !named.Any(n => box.Overlaps(n.box));
        bool FrameClearIntersects(Rect box) => named.Any(n => box.Overlaps(n.box));
        var columns = found.Where(c => FrameClearBelow(c.box)).ToList();
        var intersections = found.Where(c => FrameClearIntersects(c.box)).ToList();
        var problems = new List<string>();
        var parts = named.Select(c => c.what + " " + FrameClearBox(c.box)).ToList();
        // Sorted ascending, the worst clearance comes first, and only the first six are printed in
        // full.
        var ranked = columns.Select(c => (c.what, c.box, ahead: FrameClearance(sections, c.box, screen)))
            .OrderBy(c => c.ahead).ToList();
        parts.AddRange(ranked.Take(6).Select(c => c.what + " " + FrameClearBox(c.box)
            + " " + c.ahead.ToString("0.#") + " pt"));
        // ranked[6] is the seventh entry, the nearest one not printed. With nine ranked elements
        // this adds "3 more, the nearest" followed by that seventh clearance.
        if (ranked.Count > 6) parts.Add((ranked.Count - 6) + " more, the nearest "
            + ranked[6].ahead.ToString("0.#") + " pt");
        // With no intersecting elements the nearest cover is positive infinity, so Min is never
        // called on an empty list.
        float deepestCover = intersections.Count == 0 ? float.PositiveInfinity
            : intersections.Min(c => FrameClearance(sections, c.box, screen));
        parts.Add(intersections.Count + " elements inside them, the nearest "
            + deepestCover.ToString("0.#") + " pt");
        float least = sections != null ? 7f : 0f;
        foreach (var c in named.Concat(columns.Union(intersections)))
        {
            float ahead = FrameClearance(sections, c.box, screen);
            if (ahead < least) problems.Add(c.what + " " + FrameClearBox(c.box) + " " + ahead.ToString("0.#") + " pt");
        }
        Debug.Log("SelfTest frame clear: " + shape + " " + face + " (" + screen.x.ToString("0") + " × "
            + screen.y.ToString("0") + " pt, " + (sections != null
                ? "clearance from the band, at least 7 pt"
                : "clearance from the screen's edges, at least 0 pt")
            + "): " + string.Join("; ", parts));
        Check(problems.Count == 0, shape + " " + face + ": every control and card stands clear of the "
            + (sections != null ? "frame's band" : "screen's edges")
            + (problems.Count == 0 ? "" : " (" + string.Join("; ", problems) + ")"));
    }private static bool FrameClearUnder(VisualElement element, string className)
    {
        // Walks from the element up through its parents, returning true at the first one carrying
        // the class and false once the root is passed.
        for (var e = element; e != null; e = e.parent) if (e.ClassListContains(className)) return true;
        return false;
    }

    /// <summary>
    /// Returns the distance in points between the box and the nearest frame section or screen edge.
    /// The value is negative when they overlap. Without sections it is the smallest gap to a screen
    /// edge: a box at x 10–110 and y 20–60 on a 400 × 300 screen gives min(10, 20, 290, 240) = 10.
    /// </summary>
    static float FrameClearance(
        IReadOnlyList<FrameOutline.Section> sections, Rect box, Vector2 screen)
    {
        if (sections == null)
            return Mathf.Min(Mathf.Min(box.xMin, box.yMin), Mathf.Min(screen.x - box.xMax, screen.y - box.yMax));
        // An overlap at zero distance is returned as its depth, negated, so a box 3 pt into a
        // section reads −3.
        var reading = FrameClear.Overlap(sections, box, gap: 0);
        if (reading != null) return -reading.Value.Item2;
        // Bisection looks for the largest distance that still finds no section, searching between
        // 0 and 256 pt. It relies on overlap growing as the distance grows.
        float low = 0, high = 256f;
        // A box still clear at 256 pt reports 256 without searching, so 256 is the largest value
        // this can return.
        if (FrameClear.Overlap(sections, box, gap: high) == null) return high;
        while (high - low > DecorFarMostInOneBin)
        {
            float mid = (low + high) / 2;
            // Low always stays a clear distance and high always an overlapping one. The result is
            // therefore a lower bound within DecorFarMostInOneBin of the true clearance.
            if (FrameClear.Overlap(sections, box, gap: mid) == null) low = mid; else high = mid;
        }
        return low;
    }

    /// <summary>
    /// Invariant culture keeps a decimal point in the log on any locale, for example "(12.5, 40,
    /// 100 × 44)".
    /// </summary>
    static string FrameClearBox(Rect r) => string.Format(CultureInfo.InvariantCulture,
        "({0:0.#}, {1:0.#}, {2:0.#} × {3:0.#})", r.x, r.y, r.width, r.height);
    /// <summary>
    /// Does nothing when the pull-out is already open, because clicking would close it. Otherwise
    /// it clicks the toggle, gives layout four frames and checks that the pull-out opened.
    /// </summary>
    private IEnumerator OpenProgressionPullOut(Hud hud, string name, string label)
    {
        if (hud.PullOutOpenForTest(name)) yield break;
        yield return PlayerClick(hud.PullOutToggleForTest(name), label);
        yield return Frames(4);
        Check(hud.PullOutOpenForTest(name), label + " opens its pull-out");
    }
    /// <summary>The gesture intro, proven end to end through played touches on the lab's own addressing.
    /// The drag is the one the device records: the second finger lands once the first has travelled,
    /// both move to the pinch, both lift together. The tap lands on the shape the swipe left: pick,
    /// pick, name. Each step's outcome is checked against a live world, because replaying a script means
    /// the server's answer to it and a server nobody proves against is how this lab has passed games
    /// that had no idea they were being watched.</summary>
    private IEnumerator GestureIntroTest()
    {
        // Any value other than "tablet", and an absent argument, selects the phone layout.
        string layout = LaunchArguments.Value("-touchLayout") ?? "phone";
        playTouch = true;
        // The added touchscreen is made current so that the played touches come from it rather
        // than from another pointer device.
        touchscreen = InputSystem.AddDevice<Touchscreen>();
        touchscreen.MakeCurrent();
        InterfaceLayout.Force(layout == "tablet" ? InterfaceLayout.Kind.Tablet : InterfaceLayout.Kind.Phone);
        float deadline = Time.realtimeSinceStartup + OfflineStartSeconds;
        // The wait uses real time, so a changed timescale does not stretch or cut it. The loop
        // ends when the world, interface and controller all exist or when the deadline passes.
        while ((bootstrap.View?.World == null || bootstrap.Interface == null || bootstrap.Controller == null)
            && Time.realtimeSinceStartup < deadline) yield return null;
        Check(bootstrap.Interface != null && bootstrap.View?.World != null, "the site and its interface loaded");
        if (bootstrap.Interface == null || bootstrap.View?.World == null) yield break;
        var hud = bootstrap.Interface;
        var controller = bootstrap.Controller;
        var orbit = bootstrap.CameraController;
        // The panel draws every length how many panel pixels it has per screen pixel: on a screen sixty
        // pixels across the style's sparse fonts measure a step wide. The device takes taps at native
        // touch coordinates, so its pixel count is obtained here instead of tapping the map seams and
        // hoping the steps stay round. The same player is on both sides, its scale raised for the run.
        var scalesBefore = new List<(PanelSettings panel, float scale)>
            { (hud.Panel, hud.Panel.scale) };
        // The panel scale is set to the batch screen's panel pixel width divided by TouchPoints,
        // so the layout is measured in the chosen device's points.
        hud.Panel.scale = Torlavex.UI.BatchDeviceScreen.PanelPixelsWide / TouchPoints(layout == "tablet");
        // Each director panel's old scale is saved before it is matched to the interface panel,
        // and the list is replayed afterwards to restore them.
        if (bootstrap.Director is { } director)
            foreach (var panel in director.Interface.OverlayPanels.Append(director.Interface.Panel))
            {
                scalesBefore.Add((panel, panel.scale));
                panel.scale = hud.Panel.scale;
            }
        // an eight-minute settle gave one stream forty-four millimetres of scroll", which the play froze
        // the fauna like the sky controls test (ANT-258), one freeze for the whole test
        yield return SetAnimalsFrozen(true, "gesture intro");
        yield return Frames(20);
        yield return GestureIntroBody(hud, controller, orbit, layout);
        // Scales are restored in the order they were saved. Panels destroyed during the run are
        // skipped.
        foreach (var (panel, scale) in scalesBefore) if (panel != null) panel.scale = scale;
        yield return SetAnimalsFrozen(false, "gesture intro");
    }
    /// <summary>
    /// Checks that a natural recruit arriving with a predicted planting's id is offered once, keeps
    /// the predicted visual, and that a recruit with no prediction is offered too. The world shown
    /// before the run is put back in all cases.
    /// </summary>
    private void RecruitTakesPredictedId(PlantGlint glint, SiteData.Cell cell, string planted, SiteData.Cell[] open)
    {
        var view = bootstrap.View;
        // Fewer than two open hexes end the test after the failure. More than two fail the count,
        // but the test still uses the first two.
        Check(open.Length == 2, $"3b: two more open hexes for the recruits ({open.Length})");
        if (open.Length < 2) return;
        string copyFault = null;
        // Once one copy has failed, every later copy returns null, so copyFault keeps the first
        // problem found.
        var copier = new CopyScope { cell = cell, planted = planted };
        JObject Copy(JObject source, SiteData.Cell c, string id, string species)
        {
            if (copyFault != null) return null;
            var made = copier.WithPlantCopied(source, c, id, species);
            copyFault = copier.copyFault;
            return made;
        }
        var world = view.World;
        // The provisional ids are copied before the test replaces them, so that finally can
        // restore them.
        var provisional = view.ProvisionalPlants.ToArray();
        // Shown is the player's prediction and taken is a natural plant with the same id in the
        // same hex. Late builds on taken, adding a second natural plant in the other hex.
        var shown = Copy(world, open[0], RecruitTakenId, "player");
        var taken = Copy(world, open[0], RecruitTakenId, "natural");
        var late = taken == null ? null : Copy(taken, open[1], RecruitLateId, "natural");
        Check(shown != null && late != null,
            "3b: the planting's hex plants copy into the open hexes (" + planted
            + (copyFault != null ? ", " + copyFault : "") + ")");
        if (late == null) return;// `plantGreeted` lives with plant-glint.cjs's PlantGlint
        // holds: a promptless worldStream kind the websocket test found, and this test is its only proof.
        int greeted = PlantGlint.Session.Greeted;
        bool fromWorld = glint.FromWorld;
        // The session count and FromWorld are forced for the run and restored in finally.
        PlantGlint.Session.Greeted = 0;
        glint.FromWorld = true;
        try
        {
            int before = glint.Offered;
            // Naming the id as provisional is what marks this planting as predicted, so it is
            // drawn without being offered.
            view.ShowWorld(shown, new[] { RecruitTakenId });
            var drawn = view.PlantOf(RecruitTakenId);
            Check(drawn != null && view.IsProvisional(RecruitTakenId) && glint.Offered == before,
                $"3b: the predicted planting is drawn and not offered (drawn {drawn != null}, offered {glint.Offered - before})");
            // Two held worlds, then the hold ends: the server does not hand over the state of every
            // change as it lands (SiteEvents.shouldHandOver), so one arrival during the hold does not
            // promise the next one is the world as well. The body is deep-cloned for each arrival, as
            // the wire gives the client its own objects every time.
            view.HoldWorlds(true);
            // While the hold is on, both arrivals are queued. Releasing the hold must apply
            // exactly one of them, so HeldApplies goes up by one.
            view.ShowWorld(taken, null);
            view.ShowWorld((JObject)taken.DeepClone(), null);
            int heldBefore = view.HeldApplies;
            view.HoldWorlds(false);
            Check(view.HeldApplies == heldBefore + 1 && !view.ShowingWorld,
                $"3b: the newest held world is applied when the hold ends ({view.HeldApplies - heldBefore})");
            Check(glint.Offered == before + 1 && glint.WaitsFor(RecruitTakenId),
                $"3b: a recruit that took the prediction's id across two held worlds is offered (offered {glint.Offered - before}, waits {glint.WaitsFor(RecruitTakenId)})");
            Check(ReferenceEquals(view.PlantOf(RecruitTakenId), drawn),
                "3b: the predicted visual stays for the recruit of its species");
            // The same world again must not offer the recruit a second time.
            view.ShowWorld((JObject)taken.DeepClone(), null);
            Check(glint.Offered == before + 1, $"3b: the recruit is offered once, not again with the next world ({glint.Offered - before})");
            view.ShowWorld(late, null);
            Check(glint.Offered == before + 2 && glint.WaitsFor(RecruitLateId),
                $"3b: a recruit with no prediction before it is offered (offered {glint.Offered - before - 1}, waits {glint.WaitsFor(RecruitLateId)})");
        }
        finally
        {
            // This runs even when a check throws, so the hold is always released and the glint's
            // waiting list, flags and world are reset.
            view.HoldWorlds(false);
            glint.ForgetWaitingForTest();
            glint.FromWorld = fromWorld;
            PlantGlint.Session.Greeted = greeted;
            view.ShowWorld(world, provisional);
        }
    }
    /// <summary>
    /// Writes mono 16-bit PCM. The header holds a RIFF size of 36 plus the data bytes, a 16-byte
    /// fmt chunk (format 1, one channel, the given rate, rate × 2 bytes per second, block align 2,
    /// 16 bits) and the data chunk. For 1000 samples the data is 2000 bytes and the RIFF size is
    /// 2036.
    /// </summary>
    private static void WriteWav(string path, float[] samples, int rate)
    {
        using var w = new System.IO.BinaryWriter(System.IO.File.Create(path));
        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length * 2);
        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
        // Samples are scaled to 16 bits and clamped, so 1.0 becomes 32767 and 1.5 becomes 32767 as
        // well.
        foreach (var s in samples) w.Write((short)Mathf.Clamp(Mathf.RoundToInt(s * 32767f), -32768, 32767));
    }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds per frame. Zero frames give 0 rather than dividing
    /// by zero. At 10,000,000 ticks per second, 50,000,000 ticks over 300 frames give about 16.7
    /// ms.
    /// </summary>
    private static double Ms(long ticks, int frames) =>
        frames == 0 ? 0 : ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / frames;
    /// <summary>
    /// Reaches the graphics test map from Dev, with taps in touch mode and clicks otherwise. Each
    /// opening step is skipped when its page or panel is already open, since pressing a toggle
    /// again would close it.
    /// </summary>
    private IEnumerator OpenGraphicsMapFromDev(bool touch)
    {
        var hud = bootstrap.Interface;
        if (touch)
        {
            if (!hud.PageOpen)
            {
                yield return TapInterface(VisibleNamed("frame-menu"), "Menu");
                yield return WaitFor(() => hud.PageOpen);
                yield return Frames(4);
                yield return TapMenuRow("menu-dev", "Dev");
                yield return Frames(4);
            }
            if (!hud.GraphicsPanelOpen)
            {
                // The Dev page is the transient page, so Graphics is keyed open and tapping it stays open:
                // press it once and confirm it opened (ANT-169; the pad's hover clearance does not shape
                // the token field's rollout yet, a verdict ANT-181 will continue).
                yield return ShowPageRow(hud.GraphicsToggleForTest);
                yield return TapInterface(hud.GraphicsToggleForTest, "Dev › Graphics");
                yield return Frames(4);
            }
            yield return ShowPageRow(hud.TestMapsEntryForTest);
            yield return TapInterface(hud.TestMapsEntryForTest, "Dev › Graphics › Test maps…");
            yield return Frames(4);
            Check(hud.TestMapsWindowForTest != null, "Test maps… opens the Test maps window");
            yield return TapInterface(hud.GraphicsMapEntryForTest, "Test maps › Graphics test map");
            yield return Frames(3);
        }
        else
        {
            if (!hud.DevPanelOpen) yield return ClickInterface(hud.DevToggleForTest);
            yield return Frames(3);
            // Dev's Graphics section is open whenever its page is (scenarios.cjs), so a state left
            // superseded in an existing save reconciles to it rather than hiding its toggle. The press
            // whose hover boundary the neighbouring entry changes while the press is in flight creates
            // Maps step list, so cadence is what reconciles the Graphics state boundary.
            if (!hud.GraphicsPanelOpen) yield return ClickInterface(hud.GraphicsToggleForTest);
            yield return Frames(3);
            yield return ClickInterface(hud.TestMapsEntryForTest);
            yield return Frames(3);
            Check(hud.TestMapsWindowForTest != null, "Test maps… opens the Test maps window");
            yield return ClickInterface(hud.GraphicsMapEntryForTest);
        }
        // Both paths end on the same rule: choosing a map must close the Test maps window.
        Check(hud.TestMapsWindowForTest == null, "a pick closes the Test maps window");
    }
    /// <summary>
    /// Counts plant entries across all cells whose establishment names the graphics-tests start
    /// map. It returns −1 when there is no world, which sets that case apart from a count of zero.
    /// </summary>
    private int MapTreeCount()
    {
        var world = bootstrap.Controller.World;
        if (world == null) return -1;
        int n = 0;
        foreach (var cell in bootstrap.Site.cells)
            foreach (var (_, entry) in SiteRules.Entries(WorldCells.Hex(world, cell.index)))
                if ((string)entry?["establishment"]?["startMap"] == "graphics-tests") n++;
        return n;
    }
}
}
